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
        public static readonly string Root = FindRoot();
        public static readonly string FullPath = Path.GetFullPath(Globals.DataPath);

        public DataFolder()
        {
            Run("bash", Path.Combine(Root, "003_AutoShopWebService", "Data", "make-data.sh") + " \"" + FullPath + "\"");
            // The shop program's executable tells the database version (7.2: files on vehicles).
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "garsavo1024.exe"), Path.Combine(FullPath, "garsavo1024.exe"), true);
            Sql("AutoShop", "INSERT INTO Employees (NickName, Name, IDNumber, Password, Security, Status) VALUES " +
                "('tech', 'Tom Tech', '111-11-1111', 'secret', 4, '1'), ('viewer', 'Val Viewer', '222-22-2222', 'pw', 0, '1')");
            Sql("Premium", "INSERT INTO Devices (DeviceId, AppId) VALUES ('device-1', 'MOB'), ('tablet-9', 'INS')");
            Sql("AutoShop", "INSERT INTO Customer (CustID, Name, HomePhone, Type, City, State, ZipCode) VALUES ('SMIT001', 'Smith', '555-0100', 'R', 'Springfield', 'IL', '62701');" +
                "INSERT INTO Automobile (AutoID, CustID, AutoVIN, AutoLicPlate, AutoMake, AutoModel, AutoYear, AutoLastIn, AutoMileage, ProdDate, State, ProfileType, Recommendations) " +
                "VALUES ('SMIT002', 'SMIT001', '1FTVIN0000000001', 'ABC123', 'Ford', 'Focus', '15', '2026-01-05 00:00:00', '42000', '2015-03-01 00:00:00', 'IL', '1', 'Check brakes');" +
                "INSERT INTO Attachments (DateAdded, [Description], Reference, AttachType, UserId, FileName) VALUES ('2026-01-05 10:00:00', 'Front', 'AUSMIT002', 'JPG', '111-11-1111', 'front.jpg')");
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BackEnd.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public static string Run(string file, string arguments, string workingDirectory = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + " failed: " + output);
                return output;
            }
        }

        public static void Sql(string database, string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(FullPath, database + ".mdb")))
            {
                conn.Open();
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string database, string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(FullPath, database + ".mdb")))
            {
                conn.Open();
                using (SqliteCommand cmd = new SqliteCommand(sql, conn))
                    return cmd.ExecuteScalar();
            }
        }

        /// <summary>The request headers of a device, as the host hands them to the service.</summary>
        public static void Request(string token, string duid)
        {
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
            Request(Session.Login(user, password, duid, Globals.AppIdMobile, out firstName, out isTechnician), duid);
            return Session.Validate();
        }
    }

    [CollectionDefinition("Data")]
    public class DataCollection : ICollectionFixture<DataFolder>
    {
    }
}
