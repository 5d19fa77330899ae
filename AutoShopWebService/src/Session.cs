/*
 * Keeps signed-in employees in a process-wide, in-memory table keyed by random tokens. Login fills
 * the table after checking the Employees table, and Validate finds the entry again from the
 * request headers. Operations call Validate first and, where rights matter, ValidateAction with
 * one of the permission constants below, compared against the employee's Security value. Nothing
 * in this class removes a token, so a session lasts as long as the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Net;
using System.ServiceModel.Web;

namespace AutoShopWebService
{
    /// <summary>
    /// A signed-in employee on one device. The token handed out by Login comes back in the
    /// SessionToken header, with the device id in the duid header.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Concurrent because requests run on several threads at once. Static, so every service
        /// instance in the process sees the same sessions, and all of them are lost on restart.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();

        public static class Action
        {
            /// <summary>
            /// Both actions need the same level, so an employee who may complete may also upload.
            /// </summary>
            public const int COMPLETE = Globals.WritePermission;
            public const int UPLOAD = Globals.WritePermission;
        }

        public string EmplId { get; private set; }
        public string Duid { get; private set; }
        private string _emplName;
        /// <summary>
        /// The Security column as an int. It is 0 when that column is null or not a number.
        /// </summary>
        private int _rights;

        public string GetEmplName()
        {
            return _emplName;
        }

        /// <summary>
        /// Checks the user against the Employees table and returns a new session token. A wrong
        /// or unknown user answers 401.
        /// </summary>
        public static string Login(string username, string password, string duid, string appid, out string firstName, out bool isTechnician)
        {
            Session session = null;
            using (OleDbConnection conn = new OleDbConnection(DataSetup.AutoShopConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT NickName, IDNumber, Password, Security FROM Employees WHERE NickName = ?", conn))
                {
                    cmd.CommandType = CommandType.Text;
                    // A null parameter value fails the OleDb query, so a missing user name is sent
                    // as an empty string, which simply finds no employee.
                    cmd.Parameters.AddWithValue("NickName", username ?? "");
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row with this nick name is checked. The comparison is
                        // exact and case-sensitive, and a null Password column matches an empty or
                        // null password, e.g. NULL vs "" gives "" == "".
                        if (reader.Read() && (reader["Password"] as string ?? "") == (password ?? ""))
                        {
                            int rights;
                            // Convert.ToString turns DBNull into "", so TryParse leaves rights at
                            // 0, and such an employee passes only codes of 0, like ViewWO.
                            int.TryParse(Convert.ToString(reader["Security"]), out rights);
                            session = new Session { EmplId = reader["IDNumber"] as string, _emplName = reader["NickName"] as string, _rights = rights, Duid = duid };
                        }
                    }
                }
            }
            // The same 401 answers an unknown name and a wrong password, so the caller cannot tell
            // the two apart.
            if (session == null)
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Invalid user name or password."), HttpStatusCode.Unauthorized);

            // A new 32-hex-digit token is made on each login. Logging in again adds another entry,
            // and earlier tokens stay valid.
            string token = Guid.NewGuid().ToString("N");
            _sessions[token] = session;
            firstName = session._emplName;
            // The employee counts as a technician when Security is at or above the inspection
            // level.
            isTechnician = session._rights >= Globals.InspectionPermission;
            return token;
        }

        /// <summary>
        /// Behaves exactly as Login and returns the same kind of token.
        /// </summary>
        public static string LoginLite(string username, string password, string duid, string appid, out string firstName, out bool isTechnician)
        {
            return Login(username, password, duid, appid, out firstName, out isTechnician);
        }

        /// <summary>
        /// Finds the caller's session from the request headers; 401 when there is none or it was
        /// opened on another device.
        /// </summary>
        public static Session Validate()
        {
            // WebOperationContext.Current exists only while a web request is being served, so
            // Validate works only from inside an operation.
            WebHeaderCollection headers = WebOperationContext.Current.IncomingRequest.Headers;
            Session session;
            string token = headers[Globals.SessionToken];
            // A missing token or an unknown token is refused. So is a valid token sent with
            // another device's duid. A missing duid header is null, so it matches only a session
            // logged in with a null duid.
            if (token == null || !_sessions.TryGetValue(token, out session) || session.Duid != headers[Globals.DUID])
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Session is not valid. Please log in."), HttpStatusCode.Unauthorized);
            return session;
        }

        /// <summary>
        /// Answers 403 when the employee's rights are below the code.
        /// </summary>
        public void ValidateAction(int code)
        {
            // Rights and codes are plain ints compared with <. For example, rights 0 pass ViewWO
            // (0) but fail any code above 0.
            if (_rights < code)
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("You do not have permission to do this."), HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// The device ids registered in the Devices table for the app id (MOB when empty).
        /// </summary>
        public static List<string> GetDuids(string appId, ref string appType)
        {
            // appType is set before the query, so the caller learns which app id was used even
            // when no device is found.
            appType = string.IsNullOrEmpty(appId) ? Globals.AppIdMobile : appId;
            List<string> duids = new List<string>();
            // Devices live in the premium database, not in the shop database that Login reads.
            using (OleDbConnection conn = new OleDbConnection(DataSetup.PremiumConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand("SELECT DeviceId FROM Devices WHERE AppId = ?", conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("AppId", appType);
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            duids.Add((string)reader["DeviceId"]);
                    }
                }
            }
            return duids;
        }
    }

    /// <summary>
    /// These are permission levels for ValidateAction. Several names share one value: EditWO,
    /// WO_WRITE, ReadWrite and ShopSettings all equal Globals.WritePermission.
    /// </summary>
    public static class SecurityCodes
    {
        public const int ViewWO = 0;
        public const int EditWO = Globals.WritePermission;
    }

    public static class SecurityWorker
    {
        public static class ActionType
        {
            public const int ReadWrite = Globals.WritePermission;
            public const int Modify = Globals.InspectionPermission;
        }
    }

    public static class SessionCheck
    {
        public const int WO_WRITE = Globals.WritePermission;
        public const int WO_DELETE = Globals.DeletePermission;
    }

    public static class GARSAVORequestCode
    {
        public const int ShopSettings = Globals.WritePermission;
    }
}
