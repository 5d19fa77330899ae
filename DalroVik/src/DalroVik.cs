/*
 * Checks a remote versions file for a newer build, downloads the matching installer and launches
 * it, and separately checks that the OLE DB provider, three Access databases and the IIS manager
 * are present on this machine. SetupUtilities works through an AutoUpdate folder under the current
 * directory: the version check creates it, and Update writes the installer into it. TestUtilities
 * picks the Jet or ACE provider from an optional DataAccess.ini file. It then runs one query
 * against each database and turns any failure into a numeric code. RunInstallTests combines the
 * database result and the IIS result into bit flags.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using log4net;
using System.Security;
using Microsoft.Win32;

namespace DalroVik
{
    internal class SetupUtilities
    {
        /// <summary>
        /// Log entries go to a logger keyed on this class's type.
        /// </summary>
        private static readonly ILog log = Logger.GetLog(typeof(SetupUtilities));
        private const string VersionsFilename = "MobileVersions.txt";
        private const string UpdaterFilesHttpBase = "https://www.updates.example/UserFiles/";
        /// <summary>
        /// A relative path, so it resolves against the process's current directory, not the
        /// executable's folder.
        /// </summary>
        private const string AutoUpdateFilesPath = "AutoUpdate";

        // Update installer to latest version if different
        internal static void UpdateIfAvailable(Boolean silently)
        {
            Version latestVersion;
            if (IsUpdateAvailable(silently, out latestVersion))//Version is different (probably greater)
                Update(silently, latestVersion);
        }
        /// <summary>
        /// Returns true only when the downloaded version is strictly newer; updaterVersion is set
        /// before the comparison whether or not an update is found.
        /// </summary>
        internal static Boolean IsUpdateAvailable(Boolean silently, out Version updaterVersion)
        {
            Version currentVersion = Assembly.GetEntryAssembly().GetName().Version;
            log.Info("Checking for update. Current version is " + currentVersion.ToString());
            updaterVersion = GetLatestVersion(silently);
            if (currentVersion.CompareTo(updaterVersion) < 0)//Version is lower than Latest
                return true;
            else
                return false;
        }

        /// <summary>
        /// Downloads MobileVersions.txt and returns the version from its first line starting with
        /// "svr=". It returns 0.0 when no such line exists, so no update is found, and returns null
        /// after any exception.
        /// </summary>
        private static Version GetLatestVersion(Boolean silently)
        {
            try
            {
                // The folder must exist before the download, and Update later saves the installer
                // into the same folder.
                if (!Directory.Exists(AutoUpdateFilesPath))
                    Directory.CreateDirectory(AutoUpdateFilesPath);

                String autoUpdateFilePath = Path.Combine(AutoUpdateFilesPath, VersionsFilename);
                using (WebClient webClient = new WebClient())
                    webClient.DownloadFile(UpdaterFilesHttpBase + VersionsFilename, autoUpdateFilePath);
                using (StreamReader sr = new StreamReader(autoUpdateFilePath))
                {
                    while (!sr.EndOfStream)
                    {
                        String line = sr.ReadLine();
                        if (line.StartsWith("svr="))
                        {
                            log.Info("Checking for update. New version string is " + line);
                            return new Version(line.Substring(4));
                        }
                    }
                }
                return new Version(0, 0);
            }
            catch (Exception ex)
            {
                log.Fatal("Failed to GetLatestVersion " + ex.Message + ex.StackTrace);
                if (!silently)
                    MessageBox.Show("Check for update failed with error: " + ex.Message, "Error");
                return null;
            }
        }

        // Download latest installer and run
        internal static Boolean Update(Boolean silently, Version updaterVersion)
        {
            try
            {
                String installerName = "Svr_Typical." + updaterVersion.ToString() + ".exe";
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(UpdaterFilesHttpBase + installerName, Path.Combine(AutoUpdateFilesPath, installerName));
                    log.Info("Downloaded new installer");
                }


                if (!silently)
                    MessageBox.Show("Update was downloaded and will be run. Exiting Web Server Setup.", "Download Succeeded");

                // Silent runs pass switches for an unattended, non-cancellable install that closes
                // running applications and writes AutoUpdate.log. Interactive runs pass no
                // arguments and leave the choices to the user.
                String arguments = (silently ?
                    "/VERYSILENT "
                    + "/SUPPRESSMSGBOXES "
                    + "/NORESTART "
                    + "/NOCANCEL "
                    + "/NORESTARTAPPLICATIONS "
                    + "/LOG=\"AutoUpdate.log\" "
                    + "/CLOSEAPPLICATIONS "
                    + "/FORCECLOSEAPPLICATIONS"
                    : "");


                // The full path is resolved before the working directory is changed, so the
                // executable is still found relative to the original current directory.
                ProcessStartInfo installerStartInfo = new ProcessStartInfo(Path.GetFullPath(Path.Combine(AutoUpdateFilesPath, installerName)), arguments);
                installerStartInfo.WorkingDirectory = "AutoUpdate";
                installerStartInfo.UseShellExecute = true;
                installerStartInfo.CreateNoWindow = true;
                log.Info("Launching new installer");
                // Only the process handle is released here; the installer keeps running and this
                // method does not wait for it.
                using (Process.Start(installerStartInfo)) { }
                return true;
            }
            catch (Exception ex)
            {
                log.Fatal("Failed to Update " + ex.Message + ex.StackTrace);
                if (!silently)
                    MessageBox.Show("Update failed with error: " + ex.Message, "Error");
                return false;
            }
        }
    }

    
    internal class TestUtilities
    {
        private const string LEGACY_CONNECTION_STRING_ROOT = "PROVIDER=MICROSOFT.JET.OLEDB.4.0;DATA SOURCE=";
        private const string NEW_CONNECTION_STRING_ROOT = "PROVIDER=Microsoft.ACE.OLEDB.12.0;DATA SOURCE=";
        private const string DATA_INI_FILENAME = "DataAccess.ini";
        private const string DATA_VERSION_SECTION_KEY = "Ixdera Software";
        private const string DATA_VERSION_KEY = "DatabaseVersion";
        private const string DATA_FORMAT_LEGACY = "97";

        /// <summary>
        /// Returns 0 when all three databases answer. On failure it returns a code taken from the
        /// exception text: 1 if the provider is missing, 2 if something was not found, 3 if a table
        /// is missing and 4 otherwise. A null path is read from the web config first.
        /// </summary>
        internal static int TestDBConnection(Boolean silently, String path)
        {
            try
            {
                if (path == null)
                    path = ConfigUtilities.GetPathFromWebConfig(silently);

                return (RunTestQuery(path));

            }
            catch (Exception ex)
            {
                if (!silently)
                    MessageBox.Show(ex.Message + ex.StackTrace, "Test Failed");
                // The checks run in this order and the first match wins. A missing Premium file
                // ("...not found.  Path used...") gives 2, while "No employees found" has no
                // trailing period and gives 4.
                if (ex.Message.Contains("provider is not registered on the local machine"))
                    return 1;
                if (ex.Message.Contains("not found."))
                    return 2;
                if (ex.Message.Contains("The Microsoft Jet database engine cannot find the input table"))
                    return 3;
                else
                    return 4;
            }
        }

        private static int RunTestQuery(String path)
        {
            // The first query sets this to 0 as soon as its reader opens, and later steps either
            // keep 0 or throw. A normal return is therefore always 0.
            Int32 isSuccess = -1;

            Boolean legacy = IsLegacyDB(path);
            String rootString = (legacy ? LEGACY_CONNECTION_STRING_ROOT : NEW_CONNECTION_STRING_ROOT);
            String extension = (legacy ? ".mdb" : ".accdb");

            //Check Access files
            String filePath = Path.Combine(path, "Premium" + extension);
            // The file is checked before connecting so a missing database gives a message that
            // maps to code 2.
            if (!File.Exists(filePath))
                throw new Exception("Premium DB not found.  Path used was: " + filePath );

            String queryString = "SELECT COUNT(1) FROM Devices";
            String connectionString = rootString + filePath + ";";
            using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(connectionString))
            {
                connection.Open();

                using (System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(queryString,connection))
                {
                    command.CommandType = CommandType.Text;
                    using (System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader())
                    {
                        isSuccess = 0;
                    }
                }
            }

            queryString = "SELECT NickName, IDNumber, Password, Security FROM Employees";
            filePath = Path.Combine(path, "AutoShop" + extension);
            connectionString = rootString + filePath + ";";
            using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(connectionString))
            {
                connection.Open();

                using (System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(queryString, connection))
                {
                    command.CommandType = CommandType.Text;
                    using (System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader())
                    {
                        // An empty Employees table counts as a failure.
                        if (reader.Read())
                        {
                            isSuccess = 0;
                        }
                        else
                        {
                            throw new Exception("No employees found");
                        }
                    }
                }
            }

            queryString = @"SELECT p.TaskID, p.PartNo, p.Quantity, i.InvBrand, i.InvCondition, i.InvPartNo, i.InvPartDesc, i.InvAvgCost, i.SuppID,i.HazWaste,i.Taxable,i.InvSuggList,
                        i.DeptID FROM Parts p INNER JOIN Inventory i ON p.PartNo = i.InvPartNo WHERE p.TaskID = ?";
            filePath = Path.Combine(path, "ShopData" + extension);
            connectionString = rootString + filePath + ";";
            using (System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(connectionString))
            {
                connection.Open();

                using (System.Data.OleDb.OleDbCommand command = new System.Data.OleDb.OleDbCommand(queryString, connection))
                {
                    command.CommandType = CommandType.Text;
                    command.Parameters.AddWithValue("p.TaskID", 1);
                    using (System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            isSuccess = 0;
                        }
                    }
                }
            }
            return (isSuccess);
        }

        /// <summary>
        /// Reads DatabaseVersion from the "Ixdera Software" section, passing "97" as the default,
        /// so a missing key also counts as legacy. Legacy means the Jet provider and .mdb files.
        /// Any other value, such as 2007, means ACE and .accdb files.
        /// </summary>
        private static Boolean IsLegacyDB(String path)
        {
            String iniPath = System.IO.Path.Combine(path, DATA_INI_FILENAME);
            if (File.Exists(iniPath))
            {
                IniFileReader dataReader = new IniFileReader(iniPath);
                return (dataReader.ReadSetting(DATA_VERSION_SECTION_KEY, DATA_VERSION_KEY, DATA_FORMAT_LEGACY) == DATA_FORMAT_LEGACY);
            }

            //If DataAccess.ini does not exist, it indicates an old version of GARSAVO without .ini support
            return true;
        }

        /// <summary>
        /// The result is a bit set: 1 if IIS is missing, 2 if the provider is missing. For example,
        /// both missing gives 1 | 2 = 3. Database errors other than code 1 add nothing, and
        /// failures show a message box because silently is false.
        /// </summary>
        internal static int RunInstallTests(String path)
        {

            Int32 errorCode = TestDBConnection(false, path) == 1 ? 2 : 0;
            return (NeedsIIS() | errorCode);
        }

        /// <summary>
        /// Returns 1 when inetmgr.exe is absent from Sysnative\inetsrv under the Windows folder,
        /// and 0 when it is present.
        /// </summary>
        private static Int32 NeedsIIS()
        {
            String iisPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative\\inetsrv\\inetmgr.exe");
            Boolean needsIIS = !File.Exists(iisPath);
            if (needsIIS)
                return 1;
            else
                return 0;        }
    }

    
}
