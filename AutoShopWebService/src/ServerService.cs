/*
 * Implements the IServerService REST endpoints: login calls that delegate to Session and return
 * shop settings, diagnostic test endpoints, and a wakeup ping. Connect merges settings from
 * GARSAVOIniFile with three-character autotext entries read from autotext.asd. The VIN-decode URL
 * is given out only when ShouldAllowCarfax returns Allow. That result depends on a command-line
 * flag and on a last-upload date from carfax.dat, cached in static fields shared by every request
 * and reread only when the file changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using log4net;
using System.IO;
using System.Data.OleDb;

namespace AutoShopWebService
{
    public class ServerService : IServerService
    {
        private static readonly ILog log = Logger.GetLog(typeof(ServerService));
        /// <summary>
        /// Starts at MinValue, so the first check always reads carfax.dat. Later it holds the time
        /// of the last read, not the file's own write time.
        /// </summary>
        private static DateTime lastCarfaxDatReadTime = DateTime.MinValue;
        /// <summary>
        /// Null means the last-upload date is unknown, either because carfax.dat is missing or
        /// because its date would not parse; ShouldAllowCarfax then returns Ignore.
        /// </summary>
        private static DateTime? _lastUpload = null;

        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, UriTemplate = "loginlite")]
        public string LoginLite(string username, string password, string duid, string appid)
        {
            // Session.LoginLite requires these out arguments, but this endpoint returns only the
            // session token.
            string firstName;
            bool isTechnician;
            return Session.LoginLite(username, password, duid, appid, out firstName, out isTechnician);
        }

        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, UriTemplate = "login")]
        public Dictionary<string, string> Connect(string username, string password, string duid, string appid)
        {
            // Only this endpoint falls back to Globals.AppIdMobile for a missing appid; LoginLite
            // passes its appid through unchanged.
            if (string.IsNullOrEmpty(appid))
                appid = Globals.AppIdMobile;
            var dict = new Dictionary<string, string>();
            bool isTechnician;
            string firstName;
            string s = Session.Login(username, password, duid, appid, out firstName, out isTechnician);
            dict.Add("SessionToken", s);
            dict.Add("ShopName", GARSAVOIniFile.ShopName);
            dict.Add("Retail", GARSAVOIniFile.RetailRate);
            dict.Add("Wholesale", GARSAVOIniFile.WholesaleRate);
            dict.Add("Commercial", GARSAVOIniFile.CommercialRate);
            dict.Add("Special", GARSAVOIniFile.SpecialRate);
            dict.Add("AutoDash", GARSAVOIniFile.AutoDash);
            dict.Add("DefAC", GARSAVOIniFile.DefAC);
            dict.Add("CarfaxLocCode", GARSAVOIniFile.CarfaxLocCode);
            dict.Add("CarfaxUrl", GetCarfaxURL());
            dict.Add("DefCity", GARSAVOIniFile.DefCity);
            dict.Add("DefState", GARSAVOIniFile.DefState);
            dict.Add("DefZip", GARSAVOIniFile.DefZip);
            // The technician flag is sent as the text "True" or "False", because every value in
            // the dictionary is a string.
            dict.Add("AreInspectionsAuthorized", isTechnician.ToString());
            dict.Add("DataVersion", Globals.GarsavoVersion);

            // Each line of autotext.asd longer than three characters becomes an entry keyed by its
            // first three characters in upper case. For example, "abcHello" adds key "ABC" with
            // value "Hello". Lines of three characters or fewer are skipped. For a repeated key
            // the first line wins, so "abc…" and "ABC…" lines collide.
            string fullname = Path.Combine(Globals.DataPath, "autotext.asd");
            if (File.Exists(fullname))
            {
                string str;
                using (StreamReader str_read = new StreamReader(fullname, Encoding.GetEncoding(1252)))
                {
                    while ((str = str_read.ReadLine()) != null)
                    {
                        // The character that byte 182 maps to in code page 1252 is replaced by
                        // "\n", which lets one stored line carry multi-line autotext.
                        string str_crlf = Encoding.GetEncoding(1252).GetString(new byte[] { 182 });
                        if (str.Contains(str_crlf))
                            str = str.Replace(str_crlf, "\n");
                        if (str.Length > 3)
                        {
                            string autotextKey = str.Substring(0, 3).ToUpper();
                            if (!dict.ContainsKey(autotextKey))
                                dict.Add(autotextKey, str.Substring(3));
                        }
                    }
                }
            }

            return dict;
        }

        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest, UriTemplate = "loginV2")]
        public ServerSettings ConnectV2(string username, string password, string duid, string appid)
        {
            // All login and settings work for this version happens inside the ServerSettings
            // constructor.
            return new ServerSettings(username, password, duid, appid);
        }

        [WebInvoke(Method = "GET", UriTemplate = "test")]
        public string Test()
        {
            log.Debug("Tested :)");
            return "Test Successful";
        }

        [WebInvoke(Method = "GET", UriTemplate = "test2")]
        public string Test2()
        {
            log.Debug("Test 2 start");
            try
            {
                // Joins every DeviceId with no separator. Any failure, including a failed
                // connection, is returned as a WinMobileFault carrying the exception message with
                // HTTP 403.
                using (OleDbConnection conn = new OleDbConnection(DataSetup.PremiumConnString))
                {
                    string sql = "SELECT DeviceId FROM Devices";

                    conn.Open();
                    using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        using (OleDbDataReader dataReader = cmd.ExecuteReader())
                        {
                            string s = "";
                            while (dataReader.Read())
                                s += (string)dataReader["DeviceId"];
                            log.Debug("Test 2 success");
                            return s;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault(ex.Message), System.Net.HttpStatusCode.Forbidden);
            }
        }

        [WebInvoke(Method = "GET", UriTemplate = "test3")]
        public string Test3()
        {
            log.Debug("Test 3 start");
            // "Test 3 success" is logged only if RunTest3 returns; its fault passes straight
            // through to the caller.
            string rval = RunTest3();
            log.Debug("Test 3 success");
            return rval;
        }

        private static string RunTest3()
        {
            try
            {
                using (OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
                {
                    // TOP 1 limits the result to at most one AutoID, so the loop appends a single
                    // value or nothing.
                    string sql = "SELECT top 1 AutoID FROM Automobile WHERE AutoID IS NOT NULL";

                    conn.Open();
                    using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        using (OleDbDataReader dataReader = cmd.ExecuteReader())
                        {
                            string s = "";
                            while (dataReader.Read())
                                s += (string)dataReader["AutoID"];
                            return s;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault(ex.Message), System.Net.HttpStatusCode.Forbidden);
            }
        }

        [WebInvoke(Method = "GET", UriTemplate = "test4")]
        public string Test4()
        {
            log.Debug("Test 4 start");
            try
            {
                string rval = "[startNumber: " + GARSAVOIniFile.WOStartNumber;
                rval += "] [GARSAVO ini filename: " + GARSAVOIniFile.IniFileFullName;
                rval += "] [read date stamp: " + GARSAVOIniFile.LastIniReadTime;
                rval += "] [Data ini filename: " + DataSetup.IniFileFullName;
                rval += "] [uses Access 97: " + DataSetup.UsesLegacyDBVersion();
                // The DataSetup read time is reported only when its ini file exists; otherwise a
                // not-found marker is added.
                if (File.Exists(DataSetup.IniFileFullName))
                    rval += "] [read date stamp: " + DataSetup.LastIniReadTime;
                else
                    rval += "] [DATA INI FILE NOT FOUND";

                log.Debug(rval);
                return rval;
            }
            catch (Exception ex)
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault(ex.Message), System.Net.HttpStatusCode.Forbidden);
            }
        }

        [WebInvoke(Method = "GET", UriTemplate = "test5?appid={appId}")]
        public string Test5(string appId)
        {
            log.Debug("Test 5 start");
            try
            {
                string appType = "";
                // Session.GetDuids fills appType through the ref argument, and the result lists
                // that type followed by each device ID in brackets.
                var duids = Session.GetDuids(appId, ref appType);
                string rval = "[" + appType + "]";
                foreach (string d in duids)
                    rval += " [" + d + "]";
                log.Debug(rval);
                return rval;
            }
            catch (Exception ex)
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault(ex.Message), System.Net.HttpStatusCode.Forbidden);
            }
        }

        [WebInvoke(Method = "GET", UriTemplate = "wakeup")]
        public string Wakeup()
        {
            return "I'm awake... " + DateTime.Now.ToString();
        }

        /// <summary>
        /// Returns "" unless ShouldAllowCarfax gives Allow, so NeedsReminder also yields an empty
        /// URL. The full trimmed content of QuickVIN.ini is used as the URL, and a missing or blank
        /// file falls back to the built-in default.
        /// </summary>
        public static string GetCarfaxURL()
        {
            var rval = "";
            if (ShouldAllowCarfax() == ShowCarfaxResult.Allow)
            {
                string fullname = Path.Combine(Globals.DataPath, "QuickVIN.ini");
                if (File.Exists(fullname))
                {
                    using (StreamReader sr = new StreamReader(fullname))
                    {
                        rval = sr.ReadToEnd().Trim();
                        log.Info("Found carfax url [" + rval + "] from QuickVIN.ini");
                    }
                }

                // the standard carfax url
                if (string.IsNullOrEmpty(rval))
                {
                    rval = "https://quickvin.carfax.com/1";
                    log.Info("Returning standard carfax url");
                }
            }
            else
                log.Info("Returning empty carfax url");

            return rval;
        }

        /// <summary>
        /// The flag is checked first, so carfax.dat is not read at all when VIN decoding is turned
        /// off. A last upload 29 days ago gives Allow, while 31 days ago gives NeedsReminder.
        /// </summary>
        public static ShowCarfaxResult ShouldAllowCarfax()
        {
            if (!GARSAVOCmdLine.AllowVinDecode)
                return ShowCarfaxResult.Ignore;
            UpdateLastUpload();
            if (!_lastUpload.HasValue)
                return ShowCarfaxResult.Ignore;

            var cutoff = _lastUpload.Value;
            if (cutoff.AddDays(30).CompareTo(DateTime.Now) < 0)
                return ShowCarfaxResult.NeedsReminder;
            return ShowCarfaxResult.Allow;
        }

        /// <summary>
        /// Runs each line through Utils.Decode and looks for LASTUPLOAD=, ignoring case, taking the
        /// text after the first '='. If several lines match, the last one wins. If none match,
        /// _lastUpload keeps its earlier value.
        /// </summary>
        private static void UpdateLastUpload()
        {
            string fullname = Path.Combine(Globals.DataPath, "carfax.dat");
            if (File.Exists(fullname))
            {
                if (lastCarfaxDatReadTime < File.GetLastWriteTime(fullname))
                {
                    using (StreamReader sr = new StreamReader(fullname, Encoding.GetEncoding(1252)))
                    {
                        // The read time is stamped with the current time before parsing. Any later
                        // write to carfax.dat makes its write time newer, which triggers a reread
                        // on the next call.
                        lastCarfaxDatReadTime = DateTime.Now;
                        while (!sr.EndOfStream)
                        {
                            var line = sr.ReadLine();
                            var uline = Utils.Decode(line);
                            if (!string.IsNullOrEmpty(uline) && uline.ToUpper().Contains("LASTUPLOAD="))
                            {
                                var dt = uline.Substring(uline.IndexOf('=') + 1);
                                DateTime theDate;
                                if (DateTime.TryParse(dt, out theDate))
                                {
                                    log.Info("Returning last carfax update: " + theDate.ToShortDateString());
                                    _lastUpload = theDate;
                                }
                                else
                                {
                                    log.Error("Returning null for last carfax update because parse failed for [" + dt + "]");
                                    _lastUpload = null;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // A missing file clears the cached date on every call, so ShouldAllowCarfax falls
                // back to Ignore.
                log.Info("carfax.dat not found. Returning null for last carfax update");
                _lastUpload = null;
            }
        }
    }
}
