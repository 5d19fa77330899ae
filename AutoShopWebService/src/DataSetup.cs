/*
 * Central source of database file paths and OLE DB connection strings under Globals.DataPath. The
 * file format is chosen by UsesLegacyDBVersion, which reads the DatabaseVersion value from
 * DataAccess.ini and caches the result. The value "97", a missing key or a missing ini file
 * selects .mdb names and the Jet provider; any other value selects .accdb names and the ACE
 * provider. Every path and connection-string property runs that check again on each access, so a
 * change to the ini file applies on the next call. Archive (.arc) files and the two
 * password-protected read-only databases always use Jet.
 */
using System;
using System.IO;
using System.Web.Configuration;
using System.Threading;

namespace AutoShopWebService
{
    public static class DataSetup
    {
        /// <summary>
        /// Holds the time of the last ini read, not the file's own write time; the file is read
        /// again only when its write time is later than this.
        /// </summary>
        public static DateTime LastIniReadTime = DateTime.MinValue;
        /// <summary>
        /// Serialises the ini check so the cached flag and the read time are updated together
        /// across concurrent requests.
        /// </summary>
        static object _fileLock = new object();

        public static string DBFilenameEnd
        {
            // Gives .mdb for the legacy format and .accdb otherwise; e.g. ShopDataDBFilename
            // becomes ShopData.mdb or ShopData.accdb.
            get { return UsesLegacyDBVersion() ? ".mdb" : ".accdb"; }
        }

        public static string CurrentManagementDatabase
        {
            get { return Path.Combine(Globals.DataPath, "MgmtData" + DBFilenameEnd); }
        }

        public static string ArcManagementDatabase
        {
            // The archive name differs by format, not only by extension: MgmtData.arc for legacy
            // and MgmtArc.accdb otherwise.
            get { return UsesLegacyDBVersion() ? Path.Combine(Globals.DataPath, "MgmtData.arc") : Path.Combine(Globals.DataPath, "MgmtArc.accdb"); }
        }

        public static string ShopDataDBFilename
        {
            get { return Path.Combine(Globals.DataPath, "ShopData" + DBFilenameEnd); }
        }

        public static string AutoShopDBFilename
        {
            get { return Path.Combine(Globals.DataPath, "AutoShop" + DBFilenameEnd); }
        }

        public static string WODatabaseFilename
        {
            get { return Path.Combine(Globals.DataPath, "W_Orders" + DBFilenameEnd); }
        }

        public static string PremiumDBFilename
        {
            get { return Path.Combine(Globals.DataPath, "Premium" + DBFilenameEnd); }
        }

        public static string ShopDataConnString
        {
            // Each connection string is the provider root plus the full path plus ";". In the
            // current format this gives, for example, PROVIDER=Microsoft.ACE.OLEDB.12.0;DATA
            // SOURCE=C:\Data\ShopData.accdb;
            get { return ConnectionStringRoot + ShopDataDBFilename + ";"; }
        }

        public static string AutoShopConnString
        {
            get { return ConnectionStringRoot + AutoShopDBFilename + ";"; }
        }

        public static string WOConnString
        {
            get { return ConnectionStringRoot + WODatabaseFilename + ";"; }
        }

        public static string PremiumConnString
        {
            get { return ConnectionStringRoot + PremiumDBFilename + ";"; }
        }

        private static string ConnectionStringRoot
        {
            get { return UsesLegacyDBVersion() ? LEGACY_CONNECTION_STRING_ROOT : NEW_CONNECTION_STRING_ROOT; }
        }

        /// <summary>
        /// Returns the appropriate connection string to the filename passed in.
        /// Archive (.arc) files are connected using Jet; other files use the
        /// provider for the current database version.
        /// </summary>
        /// <param name="filename">the MS Access database file being connected to.</param>
        /// <returns>ConnectionString appropriate to the version of database</returns>
        public static string GetWOConnString(string filename)
        {
            // The suffix test is case-sensitive, so only names ending in lower-case .arc go to
            // Jet. For example, C:\Data\Old.arc gets the Jet root even when the ini selects ACE.
            string root = filename.EndsWith(ARC_FILENAME_END) ? LEGACY_CONNECTION_STRING_ROOT : ConnectionStringRoot;
            return root + filename + ";";
        }

        const string INI_FILENAME = "DataAccess.ini";
        const string DATA_VERSION_SECTION_KEY = "Ixdera Software";
        const string DATA_VERSION_KEY = "DatabaseVersion";
        const string DATA_FORMAT_LEGACY = "97";

        const string LEGACY_CONNECTION_STRING_ROOT = "PROVIDER=MICROSOFT.JET.OLEDB.4.0;DATA SOURCE=";
        const string NEW_CONNECTION_STRING_ROOT = "PROVIDER=Microsoft.ACE.OLEDB.12.0;DATA SOURCE=";
        const string ARC_FILENAME_END = ".arc";
        const string VEHICLES_INFO = "DATABASE_PASSWORD_PLACEHOLDER";

        private static bool _usesLegacyDBVersion;
        /// <summary>
        /// A static field initialiser, so the path is fixed from Globals.DataPath when the class is
        /// first initialised.
        /// </summary>
        public static string IniFileFullName = Path.Combine(Globals.DataPath, INI_FILENAME);
        public static bool UsesLegacyDBVersion()
        {
            bool lockTaken = false;
            try
            {
                // lockTaken lets the finally block release the lock only if it was actually
                // acquired.
                Monitor.Enter(_fileLock, ref lockTaken);
                if (File.Exists(IniFileFullName))
                {
                    // Reads the file again only when it changed after the last read. A missing
                    // DatabaseVersion key defaults to "97" and so counts as legacy.
                    if (LastIniReadTime < File.GetLastWriteTime(IniFileFullName))
                    {
                        LastIniReadTime = DateTime.Now;
                        IniFileReader fileReader = new IniFileReader(IniFileFullName);
                        _usesLegacyDBVersion = fileReader.ReadSetting(DATA_VERSION_SECTION_KEY, DATA_VERSION_KEY, DATA_FORMAT_LEGACY) == DATA_FORMAT_LEGACY;
                    }
                }
                else
                {
                    // With no ini file the legacy format is assumed. Resetting the read time makes
                    // a file that reappears be read on the next call.
                    LastIniReadTime = DateTime.MinValue;
                    _usesLegacyDBVersion = true;
                }
                return _usesLegacyDBVersion;
            }
            finally
            {
                if (lockTaken) { Monitor.Exit(_fileLock); }
            }
        }

        public static string VehiclesDatConnString
        {
            #region sensitive info -- making this non-editable for a reason
            //******* Do not modify these connection strings and do not break them up
            get 
            {
                // Always Jet and opened read-only, whatever the ini format setting, with a
                // database password appended.
                return LEGACY_CONNECTION_STRING_ROOT + Path.Combine(Globals.DataPath, "vehicles.dat") + ";Jet OLEDB:Database Password=" + VEHICLES_INFO + ";Mode=Read";
            }            
            #endregion sensitive info
        }

        public static string LocalitiesConnString
        {
            get
            {
                return LEGACY_CONNECTION_STRING_ROOT + Path.Combine(Globals.DataPath, "locality.mdb") + ";Jet OLEDB:Database Password=" + VEHICLES_INFO + ";Mode=Read";
            }
        }

        /// <summary>
        /// A null or empty archive name means the live work order database. Otherwise the name gets
        /// the .arc suffix under DataPath, e.g. "Old" becomes C:\Data\Old.arc, which
        /// GetWOConnString then opens with Jet.
        /// </summary>
        public static string GetArchiveFilename(string archive)
        {        
            if(!string.IsNullOrEmpty(archive))
                return Path.Combine(Globals.DataPath, archive + ARC_FILENAME_END);
            return WODatabaseFilename;
        }
    }
}
