/*
 * Builds a fresh data folder for the back-end tests by running the shipped make-data.sh and then
 * seeding its SQLite databases with employees, devices, a customer with a vehicle and an
 * attachment, departments, inventory, tasks, an inspection template, vehicle models and zip codes.
 * xUnit makes one DataFolder for the "Data" collection, so every test class in it shares these
 * rows. The static helpers let tests run processes, read or change a database by name, make
 * scripts that record their arguments, copy the site, and parse JSON as the host does. They also
 * put a device's headers on WebOperationContext.Current before a service is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Mono.Data.Sqlite;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// A data folder made by the shipped make-data.sh at the DataPath of App.config, with an
    /// employee of each kind and a registered device.
    /// </summary>
    public class DataFolder
    {
        /// <summary>
        /// Root is the nearest folder at or above the test binaries that holds BackEnd.sln.
        /// FullPath is DataPath resolved against the current directory when it is relative.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string FullPath = Path.GetFullPath(Globals.DataPath);

        /// <summary>
        /// The order matters: the old folder goes first, make-data.sh then creates the databases,
        /// and only after that can the inserts find their tables. The seeded keys are linked across
        /// databases: vehicle SMIT002 belongs to customer SMIT001, and service 12 is shared by
        /// History, task 1 and inspection row 1.
        /// </summary>
        public DataFolder()
        {
            // A new folder, without the lock and request files of an earlier run.
            if (Directory.Exists(FullPath))
                Directory.Delete(FullPath, true);
            // The full path is wrapped in double quotes so a path with spaces reaches the script
            // as one argument. Run fails the test if the script exits with a nonzero code.
            Run("bash", Path.Combine(Root, "AutoShopWebService", "Data", "make-data.sh") + " \"" + FullPath + "\"");
            // The shop program's executable tells the database version (7.2: files on vehicles).
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "garsavo1024.exe"), Path.Combine(FullPath, "garsavo1024.exe"), true);
            // SignIn's defaults, 'tech' and 'secret', match the first employee here. The two
            // employees differ in Security, 4 against 3.
            Sql("AutoShop", "INSERT INTO Employees (NickName, Name, IDNumber, Password, Security, Status) VALUES " +
                "('tech', 'Tom Tech', '111-11-1111', 'secret', 4, '1'), ('writer', 'Wes Writer', '333-33-3333', 'pw', 3, '1')");
            // device-1 is SignIn's default device.
            Sql("Premium", "INSERT INTO Devices (DeviceId, AppId) VALUES ('device-1', 'MOB'), ('tablet-9', 'INS')");
            // The statements are separated by semicolons and sent as one command. SMIT002 is the
            // vehicle that the file tests upload to and list.
            Sql("AutoShop", "INSERT INTO Customer (CustID, Name, HomePhone, Type, City, State, ZipCode) VALUES ('SMIT001', 'Smith', '555-0100', 'R', 'Springfield', 'IL', '62701');" +
                "INSERT INTO Automobile (AutoID, CustID, AutoVIN, AutoLicPlate, AutoMake, AutoModel, AutoYear, AutoLastIn, AutoMileage, ProdDate, State, ProfileType, Recommendations) " +
                "VALUES ('SMIT002', 'SMIT001', '1FTVIN0000000001', 'ABC123', 'Ford', 'Focus', '15', '2026-01-05 00:00:00', '42000', '2015-03-01 00:00:00', 'IL', '1', 'Check brakes');" +
                "INSERT INTO Attachments (DateAdded, [Description], Reference, AttachType, UserId, FileName) VALUES ('2026-01-05 10:00:00', 'Front', 'AUSMIT002', 'JPG', '111-11-1111', 'front.jpg');" +
                "INSERT INTO Services (ServiceNo, ServiceDesc) VALUES (12, 'Oil change');" +
                "INSERT INTO History (AutoID, ServiceNo, DueDate) VALUES ('SMIT002', 12, '2026-01-01 00:00:00')");
            // Exactly one department is the default and one is Inactive. Task 2 leaves out
            // PartGroup and FlatRate, so those columns take their table defaults.
            Sql("ShopData", "INSERT INTO Departments (DeptID, DeptName, Status, DefaultDept) VALUES (1, 'Service', 'Active', 1), (2, 'Body', 'Active', 0), (3, 'Old', 'Inactive', 0);" +
                "INSERT INTO Supplier (SuppID, SupplierName, City, State, Zip, Phone, Contact) VALUES ('NAPA001', 'Napa', 'Springfield', 'IL', '62701', '555-0200', 'Ned');" +
                "INSERT INTO Inventory (InvPartNo, InvPartDesc, InvBrand, InvCondition, InvAvgCost, InvPrice, InvPriceW, InvStock, SuppID, HazWaste, Taxable, InvSuggList, DeptID) " +
                "VALUES ('OF-100', 'Oil filter', 'Fram', 'New', 3.5, 9.95, 7.5, 10, 'NAPA001', 0, 1, 0, 1);" +
                "INSERT INTO Tasks (TaskID, TaskDescription, ServiceNo, DetailedDesc, EstHours, Rate, LaborTaxable, PartGroup, FlatRate, VendID) VALUES (1, 'Oil change', 12, 'Drain and fill', 0.5, 95, 0, '', 0, 'STDTASK');" +
                "INSERT INTO Tasks (TaskID, TaskDescription, ServiceNo, DetailedDesc, EstHours, Rate, LaborTaxable, VendID) VALUES (2, 'Alignment', 0, 'Four wheel', 40, 60, 0, 'NAPA001')");
            // Template STD01 has rows 0 to 2, and only row 1 points at service 12.
            Sql("ShopData", "INSERT INTO Inspection (OrderNumber, InspectNo, InspectIcon, [Description], Urgency, ServiceNo, Comments, InspectPic) VALUES " +
                "('STD01', 0, '', '', 0, 0, 'Safety check|Every visit', ''), ('STD01', 1, '', 'Brakes', 0, 12, '', ''), ('STD01', 2, '', 'Tires', 0, 0, 'Tread depth', '')");
            // Database names that contain a dot are opened as given; see Open.
            Sql("vehicles.dat", "INSERT INTO Vehicles_List (VTYPE, [YEAR], MAKE, MODEL) VALUES (0, '2015', 'Ford', 'Focus'), (0, '2015', 'Ford', 'Fiesta'), (0, '2016', 'Honda', 'Civic'), (1, '2015', 'Yamaha', 'R1')");
            // Zip 62701 is listed twice with two different cities.
            Sql("locality.mdb", "INSERT INTO ZipCodes (Zip, City, State) VALUES ('62701', 'Springfield', 'IL'), ('62701', 'Capital City', 'IL')");
            // The entries are separated by CRLF line endings.
            File.WriteAllText(Path.Combine(FullPath, "autotext.asd"), "OILChange oil and filter\r\nBRKInspect brakes\r\n");
        }

        /// <summary>
        /// Walks up one folder at a time until BackEnd.sln is found. If it is never found,
        /// GetDirectoryName eventually returns null, and Path.Combine then throws.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BackEnd.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        /// <summary>
        /// Runs the command and returns its standard output, failing the test on a nonzero exit
        /// code. Standard error is not captured.
        /// </summary>
        public static string Run(string file, string arguments, string workingDirectory = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory };
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a process that fills the pipe
                // cannot block while waiting to be read.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + " failed: " + output);
                return output;
            }
        }

        /// <summary>An executable script that prints the given text and records its arguments, one a line.</summary>
        public static string Script(string folder, string name, string output)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The quoted 'END' heredoc prints the output literally, with no shell expansion,
            // unless the output contains a line that is just END. Each call appends its arguments
            // to path + ".args", so records from several calls build up in one file.
            File.WriteAllText(path, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\" >> \"" + path + ".args\"; done\ncat <<'END'\n" + output + "\nEND\n");
            Run("chmod", "+x \"" + path + "\"");
            return path;
        }

        private static SqliteConnection Open(string database)
        {
            // "AutoShop" opens AutoShop.mdb, while "vehicles.dat" is opened as it stands. The
            // caller owns the open connection and must dispose it.
            SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(FullPath, database.Contains(".") ? database : database + ".mdb"));
            conn.Open();
            return conn;
        }

        /// <summary>Runs the SQL with the values bound to its ? parameters in order.</summary>
        public static void Sql(string database, string sql, params object[] values)
        {
            // Each call opens and closes its own connection.
            using (SqliteConnection conn = Open(database))
                Command(conn, sql, values).ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows.
        /// </summary>
        public static object Scalar(string database, string sql, params object[] values)
        {
            using (SqliteConnection conn = Open(database))
                return Command(conn, sql, values).ExecuteScalar();
        }

        /// <summary>
        /// Parameters are added without names, in the order given, so they fill the ? placeholders
        /// from left to right.
        /// </summary>
        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] values)
        {
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            foreach (object value in values)
                cmd.Parameters.Add(new SqliteParameter { Value = value });
            return cmd;
        }

        /// <summary>A copy of the shipped ServerFiles site in the folder, its DataPath set to dataPath.</summary>
        public static void CopySite(string folder, string dataPath)
        {
            // cp -r puts the site under folder/ServerFiles, which is why web.config is looked for
            // there.
            Run("cp", "-r \"" + Path.Combine(Root, "AutoShopWebService", "ServerFiles") + "\" \"" + folder + "\"");
            string config = Path.Combine(folder, "ServerFiles", "web.config");
            // Every occurrence of the shipped data path in web.config is replaced, not just the
            // first.
            File.WriteAllText(config, File.ReadAllText(config).Replace("/srv/autoshop-data", dataPath));
        }

        /// <summary>An object as the host reads it from a request's JSON.</summary>
        public static T Json<T>(string json, params Type[] knownTypes)
        {
            // knownTypes lists the concrete types that polymorphic members may hold. The JSON is
            // read as UTF-8.
            return (T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T), knownTypes).ReadObject(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>The request headers of a device, as the host hands them to the service.</summary>
        public static void Request(string token, string duid)
        {
            // A null token sends no SessionToken header, as for a request made before sign-in. The
            // DUID header is always set. Each call replaces the whole context, so headers from an
            // earlier call do not carry over.
            WebHeaderCollection headers = new WebHeaderCollection();
            if (token != null)
                headers[Globals.SessionToken] = token;
            headers[Globals.DUID] = duid;
            WebOperationContext.Current = new WebOperationContext(headers);
        }

        /// <summary>Signs in and makes the following calls come from that device with the token.</summary>
        public static Session SignIn(string user = "tech", string password = "secret", string duid = "device-1")
        {
            string firstName;
            bool isTechnician;
            // The token from Login must be put in the headers before Validate, because Validate
            // reads the session from the current request. The name and technician outputs are not
            // used.
            Request(Session.Login(user, password, duid, Globals.AppIdMobile, out firstName, out isTechnician), duid);
            return Session.Validate();
        }
    }

    /// <summary>
    /// The name "Data" must match the [Collection("Data")] on the test classes. xUnit builds
    /// DataFolder once for the collection and runs the tests in it one after another, not in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Data")]
    public class DataCollection : ICollectionFixture<DataFolder>
    {
    }
}
