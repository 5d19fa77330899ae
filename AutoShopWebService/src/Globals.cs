/*
 * Holds shared constants and process-wide settings: identifiers exchanged with clients, date
 * formats, permission codes, file extensions and INI section names, plus data paths read once from
 * web.config. Static fields are initialized in textual order when the class is first used, so the
 * paths derived from DataPath depend on it being declared above them. GetAutoShopIniFilename both
 * chooses an INI file and sets MainSectionName as a side effect. The version values come from file
 * version resources on disk.
 */
using System;
using System.Linq;
using System.Data.OleDb;
using System.Web.Configuration;
using System.IO;
using System.Reflection;
using System.Diagnostics;
namespace AutoShopWebService
{
    public class Globals
    {
        // Header for cookies
        public const string SessionToken = "SessionToken";
        public const string DUID = "duid";

        // object identifiers for those that are passed back and forth between the client and server
        public const string WorkOrder = "WO";
        public const string Estimate = "EST";
        public const string Recommendation = "REC";
        public const string JsonDateFormat = "yyyy-MM-dd HH:mm:ss";
        public const string JsonProdDateFormat = "MMyy";
        public const string DateFormat_WOList = "MM/dd/yy";
        public const string MiscSectionName = "Miscellaneous";
        public const string PricingSectionName = "Shop Pricing";
        public const string DataSectionName = "Data Settings";
        public const string ProcessWOTrigger = "**mobile**";

        // session permission constants
        public const int DeletePermission = 3;
        /// <summary>
        /// Permission codes are plain integers passed to Session.ValidateAction; FileService uses
        /// WritePermission for metadata updates and deletes.
        /// </summary>
        public const int WritePermission = 1;
        public const int InspectionPermission = 4;
        /// <summary>
        /// The all-zero seven-character id stands for an object that has not been saved yet;
        /// HistoryService returns an empty history for it.
        /// </summary>
        public const string New7CharObjectId = "0000000";
        public const string NewWONumber = "-1";
        // From GARSAVO
        public const string DefaultDateFormat = "M/d/yyyy h:m:ss tt";
        public const string DefaultDate = "12/30/1899 12:00:00 AM";
        // This is the older default date used by ixdeRa and must also be rejected as a blank date.
        public const string OldDefaultDate = "12/1/1899 12:00:00 AM";
        public const string MSAccessDefaultDate = "12:00:00 AM";

        // File Extensions
        public const string PdfExt = "PDF";
        public const string JpgExt = "JPG";
        public const string MovExt = "MOV";
        public const string BmpExt = "BMP";
        public const string Mp4Ext = "MP4";

        // general purpose string delimiter (to be used when returning a string from a service call)
        // Unicode is U+2555
        public const char IdDelimiter = '╕';

        // A present reference will always be a vehicle reference
        public const string VehicleReferencePrefix = "AU";    // AUTOID

        // This is present when the audit file is populated for reporting
        public const string AppId = "appid";
        public const string AppIdMobile = "MOB";
        public const string AppIdInspect = "INS";
        public const string AppIdKiosk = "KIO";
        public const string AppIdTech = "TEC";

        // vendor ID for comany
        public const string CompanyVendorId = "COMPANY";
        
        // By default, the data directory we are running against comes from the web.config
        public static string DataPath = WebConfigurationManager.AppSettings["DataPath"];
        /// <summary>
        /// This is combined at type initialization; if the DataPath setting is missing, DataPath is
        /// null and Path.Combine throws, which makes initialization of the whole class fail.
        /// </summary>
        public static string AttachmentsPath = Path.Combine(DataPath, "Attachments");
        public static string WinworksSysPath = Path.Combine(DataPath, @"Sys");
        private static string _motorSD = "motorsd.ini";
        private static string _autoShop = "autoshop.ini";
        private static string _autoShopMainSectionName = "Ixdera AutoShop";
        private static string _motorSDMainSectionName = "MOTOR Shop Director";
        /// <summary>
        /// Holds the AutoShop section name until GetAutoShopIniFilename runs and possibly changes
        /// it.
        /// </summary>
        public static string MainSectionName = _autoShopMainSectionName;
        

        /// <summary>
        /// Returns motorsd.ini when that file exists and autoshop.ini is either absent or not
        /// strictly newer; otherwise it returns autoshop.ini. It also sets MainSectionName to the
        /// matching section name, so callers that read MainSectionName should call this first.
        /// Example: with both files present and autoshop.ini written later than motorsd.ini, the
        /// result is autoshop.ini.
        /// </summary>
        public static string GetAutoShopIniFilename()
        {
            string iniFileMotorSDFilePath = Path.Combine(DataPath, _motorSD);
            string iniFileAutoShopFilePath = Path.Combine(DataPath, _autoShop);
            if (File.Exists(iniFileMotorSDFilePath))
            {
                // The comparison is strict, so equal write times keep motorsd.ini.
                if (File.Exists(iniFileAutoShopFilePath) && File.GetLastWriteTime(iniFileAutoShopFilePath) > File.GetLastWriteTime(iniFileMotorSDFilePath))
                {
                    MainSectionName = _autoShopMainSectionName;
                    return _autoShop;
                }
                MainSectionName = _motorSDMainSectionName;
                return _motorSD;
            }
            MainSectionName = _autoShopMainSectionName;
            return _autoShop;
        }

        private static Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        private static FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
        /// <summary>
        /// Version is the file version of the executing assembly, read once at type initialization.
        /// </summary>
        public static string Version = fvi.FileVersion;

        /// <summary>
        /// Probes four executables in DataPath in a fixed order and returns the file version of the
        /// first one found, or an empty string if none exists; the disk is checked again on every
        /// read.
        /// </summary>
        public static string GarsavoVersion 
        { 
            get 
            {
                if (File.Exists(Path.Combine(Globals.DataPath, "garsavo10247.exe"))) 
                {
                    return System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Globals.DataPath, "garsavo10247.exe")).FileVersion;
                }
                if (File.Exists(Path.Combine(Globals.DataPath, "garsavo10248.exe"))) 
                {
                    return System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Globals.DataPath, "garsavo10248.exe")).FileVersion;
                }
                if (File.Exists(Path.Combine(Globals.DataPath, "garsavo1024.exe"))) 
                {
                    return System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Globals.DataPath, "garsavo1024.exe")).FileVersion;
                }
                if (File.Exists(Path.Combine(Globals.DataPath, "msd1024.exe"))) 
                {
                    return System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(Globals.DataPath, "msd1024.exe")).FileVersion;
                }
                return ""; 
            }
        }
    }
}
