/*
 * Hands print and email requests for a work order or inspection to a separate agent through files
 * in the data directory. WriteCmdFile checks the request, builds a line-based command text headed
 * by a day-derived AUTH code, writes it as the work order number plus .do, and returns a poll
 * interval in milliseconds. The client then calls CheckStatus repeatedly. While the .do file still
 * exists, it gets the interval back. Once that file no longer exists, the .rc result file is read
 * and its outcome returned. Both file names go through GetDataFilePath, and every failure reaches
 * the client as a WebFaultException carrying a WinMobileFault.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.ServiceModel.Web;
using System.Web.Configuration;

namespace AutoShopWebService
{
    /// <summary>
    /// functionality for optional "auto-printing".
    /// will generate a cmd file in a shared location on the server.  
    /// </summary>
    public class AutoPrinter
    {        
        /// <summary>
        /// Fallback poll interval sent to the client when the AutoPrinterPollTime app setting is
        /// missing or is not an integer.
        /// </summary>
        const int DEFAULT_POLL_TIME = 5000;//in ms
        /// <summary>
        /// Result file text that means the command completed; it is compared ignoring case and
        /// turned into an empty string for the caller.
        /// </summary>
        const string RESULT_SUCCESS = "success";
        const string RESULT_FILE_EXT = ".rc";
        const string CMD_FILE_EXT = ".do";

        #region Static methods

        #region CMD Requests
        internal static int WriteCmdFile(
            string woNumber,
            bool isWO,
            string cmd,
            string emailAddress,
            string emailText,
            int inspNum = 0)
        {
            bool isPrintRequest = cmd.Equals("print", StringComparison.InvariantCultureIgnoreCase);
            // Both checks run before anything is built or written, so a rejected request leaves no
            // command file behind.
            ReadyCheck(woNumber);
            CheckCmdReady(isPrintRequest, emailAddress);
            string recType = isWO ? "" : "INSP";

            StringBuilder sb = new StringBuilder();
            // The AUTH line always comes first in the command text.
            sb.Append(GetDayCodeLine());
            if (!isPrintRequest)
            {                                
                sb.Append("EMAIL").Append(recType).Append("=").Append(OneLine(emailAddress)).Append(Environment.NewLine);
                sb.Append("EMAIL").Append(recType).Append("MSG=").Append(OneLine(emailText)).Append(Environment.NewLine);                
            }
            else
            {
                sb.Append("PRINT").Append(recType).Append(Environment.NewLine);                
            }

            // INSPNUM is written only for inspections numbered above 1; work orders and inspection
            // 1 leave it out.
            if (!isWO && inspNum > 1)
            {
                sb.Append("INSPNUM=").Append(inspNum.ToString()).Append(Environment.NewLine);
            }

            if (RequestLog())
            {
                sb.Append("LOG").Append(Environment.NewLine);
            }

            if (RequestDiagnostics())
            {
                sb.Append("DIAG").Append(Environment.NewLine);
            }

            // Replaces any command file already present for the same work order number.
            WriteCmdFile(woNumber, sb.ToString());
            return GetDefaultPollTime();
        }

        /// <summary>
        /// The agent reads the file a line at a time, so each line break in a value becomes a space.
        /// </summary>
        private static string OneLine(string value)
        {
            // Handles \r\n, a lone \r and a lone \n; e.g. "Hi\r\nthere" becomes "Hi there". A null
            // value stays null, which StringBuilder.Append writes as nothing.
            return value == null ? null : System.Text.RegularExpressions.Regex.Replace(value, @"\r\n?|\n", " ");
        }

        /// <summary>
        /// Any I/O error, such as a missing directory or a locked file, reaches the client as a 500
        /// fault with a generic message.
        /// </summary>
        static void WriteCmdFile(string woNumber, string contents)
        {
            string cmdFilePath = GetCmdFilePath(woNumber);
            try
            {
                File.WriteAllText(cmdFilePath, contents);
            }
            catch
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to write cmd file."), HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Print requests need no address. For email the only format check is an '@' somewhere, so
        /// "a@" passes while "ab.com" gets a 400.
        /// </summary>
        private static void CheckCmdReady(bool isPrintRequest, string emailAddress)
        {
            if (!isPrintRequest)
            {                
                if (string.IsNullOrWhiteSpace(emailAddress))
                {
                    throw new WebFaultException<WinMobileFault>(new WinMobileFault("Email address required."), HttpStatusCode.BadRequest);
                }

                if (!emailAddress.Contains('@'))
                {
                    throw new WebFaultException<WinMobileFault>(new WinMobileFault("Invalid email."), HttpStatusCode.BadRequest);
                }
            }
        }
        #endregion CMD Requests

        #region Result Requests
        /// <summary>
        /// Returns the poll interval as a string while the command file still exists. Otherwise it
        /// returns "" on success or the raw result text, so the caller tells the three cases apart
        /// by the string it receives.
        /// </summary>
        internal static string CheckStatus(string woNumber)
        {
            if (File.Exists(GetCmdFilePath(woNumber)))
            {
                return GetDefaultPollTime().ToString();                
            }

            return ProcessResultFile(woNumber);
        }

        static string ProcessResultFile(string woNumber)
        {
            // Short pause before the read. A result file that is missing or still locked makes
            // ReadAllText throw, which becomes the 400 fault below.
            System.Threading.Thread.Sleep(100);
            string resultFile = GetResultFilePath(woNumber);
            try
            {                               
                string result = File.ReadAllText(resultFile);
                if (result.Equals(RESULT_SUCCESS, StringComparison.InvariantCultureIgnoreCase))
                {
                    return "";
                }
                else
                {
                    return result;
                }
            }
            catch                                
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to verify process result. The result file was not found or was locked."), HttpStatusCode.BadRequest);
            }
        }
        #endregion Result Requests

        static string GetResultFilePath(string woNumber)
        {
            return GetDataFilePath(woNumber, RESULT_FILE_EXT);
        }

        private static string GetCmdFilePath(string woNumber)
        {            
            return GetDataFilePath(woNumber, CMD_FILE_EXT);            
        }

        private static string GetDataFilePath(string woNumber, string extension)
        {
            // An empty or null DataPath falls back to the process working directory; GetFullPath
            // resolves relative paths and .. segments.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(Globals.DataPath) ? "." : Globals.DataPath);
            // The trailing separator makes the prefix test below match whole directory names, so
            // C:\Data2\x.do is not taken as inside C:\Data.
            string root = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(baseDir, woNumber + extension));
            // Rejects numbers that resolve outside the data directory. With DataPath C:\Data,
            // "..\x" resolves to C:\x.do and gets a 400, while "1234" gives C:\Data\1234.do.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Invalid Work Order number."), HttpStatusCode.BadRequest);
            }
            return path;
        }

        /// <summary>
        /// Rejects blank numbers and the value in Globals.NewWONumber, which the fault message ties
        /// to work orders not yet uploaded.
        /// </summary>
        private static void ReadyCheck(string woNumber)
        {
            if (String.IsNullOrWhiteSpace(woNumber))
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Work Order number is required."), HttpStatusCode.BadRequest);
            }
            if (woNumber == Globals.NewWONumber)
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Cannot process new Work Orders. Upload the Work Order first."), HttpStatusCode.BadRequest);
            }            
        }

        #region Web Config Settings
        /// <summary>
        /// Any integer in the setting is returned as is, including zero or a negative value.
        /// </summary>
        private static int GetDefaultPollTime()
        {   
            string pollTimeSetting = WebConfigurationManager.AppSettings["AutoPrinterPollTime"];
            int val;
            if (int.TryParse(pollTimeSetting, out val))
            {
                return val;
            }

            return DEFAULT_POLL_TIME;
        }

        private static bool RequestDiagnostics()
        {
            return GetBoolSetting("AutoPrinterDiag", false);
        }

        private static bool RequestLog()
        {
            return GetBoolSetting("AutoPrinterLog", false);
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false" in any case; any other text, or a missing
        /// key, yields defaultVal.
        /// </summary>
        private static bool GetBoolSetting(string name, bool defaultVal)
        {
            string setting = WebConfigurationManager.AppSettings[name];
            bool val;
            if (bool.TryParse(setting, out val))
            {
                return val;
            }

            return defaultVal;
        }
        #endregion Web Config Settings

        #region DayCode
        static string GetDayCodeLine()
        {
            //get day code
            return "AUTH=" + GetDayCode() + Environment.NewLine;
        }

        /// <summary>
        /// Seeds VBMath.Rnd with the negated count of whole days since a fixed base date, so every
        /// call on the same local day gives the same code. The random value in [0,1) times 8998,
        /// rounded, plus 1001 gives 1001 to 9999, always four digits. A third digit of 0 becomes 1,
        /// then the digits are reordered third, first, fourth, second. For example, 4507 becomes
        /// 4517 and then "1475".
        /// </summary>
        private static string GetDayCode()
        {
            float fRandVal;
            int intCode;
            char[] arrVals;
            TimeSpan ts = DateTime.Now.Subtract(new DateTime(1899, 12, 30));

            float fDays = ts.Days;

            fRandVal = Microsoft.VisualBasic.VBMath.Rnd(-fDays);
            fRandVal = 8998 * fRandVal;
            intCode = Convert.ToInt32(fRandVal);
            intCode = intCode + 1001;

            arrVals = intCode.ToString().ToCharArray();

            if (arrVals[2] == '0')
            {
                arrVals[2] = '1';
            }

            return arrVals[2].ToString() + arrVals[0].ToString() + arrVals[3].ToString() + arrVals[1].ToString();
        }
        #endregion DayCode
        #endregion Static methods
    }
}
