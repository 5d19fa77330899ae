/*
 * Loads, saves and locks a work order or estimate in the shop's OleDb databases. Save inserts the
 * Orders row for a new order or updates an existing one, then reconciles the uploaded Jobs against
 * the stored Tasks and Subs rows. It also saves linked inspections and records the device-to-order
 * link in MobileWorkOrders, queuing undo commands for that link. Writes use the DBContext
 * connections and transactions, but job reads open their own connection from _dbFilename. Locks
 * are 8.3-named files in Globals.DataPath holding "employee name|duid", and a desktop lock file
 * outranks a device lock file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;

namespace AutoShopWebService
{
    [DataContract()]
    public class WorkOrder : HistoryItem
    {
        /// <summary>
        /// A Status at or below this makes the reader constructor classify the row as an estimate,
        /// while job saves pass Status == EstimateStatus as their estimate flag.
        /// </summary>
        public const int EstimateStatus = 0;
        /// <summary>
        /// Kept as a string because Update compares it with Status.ToString().
        /// </summary>
        public const string PaidStatus = "4";
        private static readonly log4net.ILog log = Logger.GetLog(typeof(WorkOrder));

        /// <summary>
        /// Separates the employee name from the duid inside a mobile lock file.
        /// </summary>
        private const char LockFileDelimiter = '|';

        [DataMember()]
        public string WONumber { get; set; }

        [DataMember()]
        public int MobileInt { get; set; }

        [DataMember()]
        public string RepairInstructions { get; set; }

        [DataMember()]
        public List<Job> Jobs { get; set; }

        [DataMember()]
        public decimal Total { get; set; }

        [DataMember()]
        public int Status { get; set; }

        [DataMember()]
        public bool WasProcessedByServer { get; set; }

        [DataMember()]
        public Inspection LinkedInspection { get; set; }

        [DataMember()]
        public List<Inspection> LinkedInspections { get; set; }

        private string priceType;
	    /// <summary>
	    /// Database file that GetTasks and GetSublets connect to; the reader constructor sets it
	    /// and SaveJobs replaces it with DataSetup.WODatabaseFilename for existing orders.
	    /// </summary>
	    private string _dbFilename;
	    private LockedType _lockedStatus;
        [DataMember()]
        public int LockedStatus
        {
            get { return (int)_lockedStatus; }
            private set { _lockedStatus = (LockedType)value; }
        }

        /// <summary>
        /// Trimmed text of the lock file found by AttemptLock or SetMobileLockFile; it is not
        /// updated when this session creates a fresh lock.
        /// </summary>
        [DataMember()]
        public string LockedBy { get; private set; }
        
        /// <summary>
        /// Declaration order fixes the ints clients receive through LockedStatus: UnLocked 0,
        /// SelfLocked 1, MobileLocked 2, GARSAVOLocked 3.
        /// </summary>
        enum LockedType
		{
			UnLocked,
			SelfLocked,
			MobileLocked,
			GARSAVOLocked,
		}

        /// <summary>
        /// OrderNumber and Status must be non-null strings and Status must parse as an int, or
        /// construction throws.
        /// </summary>
        public WorkOrder(OleDbDataReader reader, string filename, string priceType = null)
        {
            this.priceType = priceType;
            this.WONumber = (string)reader["OrderNumber"];
            this.RepairInstructions = reader["RepairInst"] as string;
            this.Total = reader["Total"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Total"]);
            DateTime? estWorkOrderDate = reader["EstWODate"] as DateTime?;
            this.Date = !estWorkOrderDate.HasValue ? String.Empty : estWorkOrderDate.Value.ToString(Globals.JsonDateFormat);
            this.Status = Int32.Parse((string)reader["Status"]);
            // Example: Status 0 yields Globals.Estimate and Status 2 yields Globals.WorkOrder.
            this.HistoryItemType = (Status <= WorkOrder.EstimateStatus) ? Globals.Estimate : Globals.WorkOrder;
            this._dbFilename = filename;
            // Only a Recommendations value equal to Globals.ProcessWOTrigger marks the order as
            // not yet processed; null is compared as an empty string.
            this.WasProcessedByServer = (reader["Recommendations"] as string ?? "") != Globals.ProcessWOTrigger;
        }


        /// <summary>
        /// Sets only the number, so _dbFilename stays null until SaveJobs assigns it on the
        /// existing-order path.
        /// </summary>
        public WorkOrder(string woNumber)
        {
            this.WONumber = woNumber;
        }
        
        /// <summary>
        /// Rebuilds Jobs from the stored Tasks and Subs rows, merged and ordered by JobId. With
        /// addSummary, each job gets a WorkOrderSummary of this order's type, number and date.
        /// </summary>
        public void PopulateJobs(bool addSummary = false)
        {
            Jobs = new List<Job>();
            Jobs.AddRange(GetTasks(addSummary));
            Jobs.AddRange(GetSublets(addSummary));
            Jobs = Jobs.OrderBy(x => x.JobId).ToList();
        }

        /// <summary>
        /// Checks the session for the COMPLETE action before any write and returns the order
        /// number, which for a new order is the one SaveAsNew just drew.
        /// </summary>
        public string Save(Session session, Vehicle vehicle, DBContext dbContext)
        {
            session.ValidateAction(Session.Action.COMPLETE);

            bool isNew = WONumber == Globals.NewWONumber;

            CleanupRepairInstructions();

            if (isNew)
            {
                // SaveAsNew must run first because it replaces WONumber, and the jobs and
                // inspections below are written under that number.
                SaveAsNew(session, vehicle, dbContext);
                SaveJobs(session, dbContext, isNew);
                // Merging happens only on this branch, so linked inspections on an existing order
                // are not saved by this method.
                MergeInspections();
                if (LinkedInspections != null && LinkedInspections.Count > 0) {
                    foreach (Inspection inspection in LinkedInspections) {
                        inspection.WONumber = WONumber;
                        inspection.Save(session, dbContext, !isNew);
                    }
                }
            }
            else
            {
                // Jobs are saved before Update because their result decides whether Update zeroes
                // the total.
                bool changedJobs = SaveJobs(session, dbContext, isNew);
                Update(session, vehicle, dbContext, changedJobs);
            }

            // Runs for new and existing orders alike, pointing this device's MobileWorkOrders row
            // at the saved number.
            LinkWO(session.Duid, dbContext);

            return this.WONumber;
        }

        /// <summary>
        /// Moves LinkedInspection into LinkedInspections only when that list is null or empty; a
        /// non-empty list leaves LinkedInspection untouched.
        /// </summary>
        private void MergeInspections() {
            if (LinkedInspection != null) {
                if (LinkedInspections == null || LinkedInspections.Count == 0) {
                    LinkedInspections = new List<Inspection>(1);
                    LinkedInspections.Add(LinkedInspection);
                    LinkedInspection = null;
                }
            }
        }

        /// <summary>
        /// Upserts the MobileWorkOrders row keyed by the device duid inside the premium
        /// transaction. Only the first matching row is read, and its old values feed the rollback
        /// queued by UpdateLinkWO.
        /// </summary>
        private void LinkWO(string duid, DBContext dbContext)
        {
            using (var comm = new OleDbCommand(
                "SELECT WONumber, MobileInt FROM MobileWorkOrders WHERE WOMobileNumber = ?",
                dbContext.PremConn, dbContext.PremTrans))
            {
                comm.CommandType = CommandType.Text;
                // OleDb binds parameters by position, so the names given to AddWithValue are only
                // labels and the order must match the ? placeholders.
                comm.Parameters.AddWithValue("WOMobileNumber", duid);

                using (var reader = comm.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string woNumber = (string)reader["WONumber"];
                        int? mobileInt = (int?)reader["MobileInt"];
                        UpdateLinkWO(duid, woNumber, (int)mobileInt, dbContext);
                    }
                    else
                    {
                        CreateLinkWO(duid, dbContext);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a link row for the duid with this order's number and MobileInt, then queues its
        /// undo.
        /// </summary>
        private void CreateLinkWO(string duid, DBContext dbContext)
        {
            string query = "INSERT INTO MobileWorkOrders (WOMobileNumber, WONumber, MobileInt) VALUES (?,?,?)";
            using (var comm = new OleDbCommand(query, dbContext.PremConn, dbContext.PremTrans))
            {
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("WOMobileNumber", duid);
                comm.Parameters.AddWithValue("WONumber", this.WONumber);
                comm.Parameters.AddWithValue("MobileInt", this.MobileInt);
                comm.ExecuteNonQuery();
            }

            {
                // This command is queued, not executed, and has no connection or transaction
                // attached here; it removes the row just inserted when the rollback list is run.
                var comm = new OleDbCommand("DELETE FROM MobileWorkOrders WHERE WOMobileNumber = ?");
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("WOMobileNumber", duid);
                dbContext.PremRollbackCommands.Add(comm);
            }
        }

        private void UpdateLinkWO(string duid, string woNumber, int mobileInt, DBContext dbContext)
        {
            // The undo is queued before the update runs and carries the previous values read in
            // LinkWO.
            AddPremiumUpdateRollbackCommand(duid, woNumber, mobileInt, dbContext);

            string query = "UPDATE MobileWorkOrders SET WONumber = ?, MobileInt = ? WHERE WOMobileNumber = ?";
            using (var comm = new OleDbCommand(query, dbContext.PremConn, dbContext.PremTrans))
            {
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("WONumber", this.WONumber);
                comm.Parameters.AddWithValue("MobileInt", this.MobileInt);
                comm.Parameters.AddWithValue("WOMobileNumber", duid);
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads on the given connection outside any transaction, and returns an empty string when
        /// no row matches the duid and MobileInt.
        /// </summary>
        internal string GetLinkedWONumber(string duid, OleDbConnection premConn) {
            string woNumber = "";
            string query = "SELECT WONumber FROM MobileWorkOrders WHERE WOMobileNumber = ? AND MobileInt = ?";
            using (var comm = new OleDbCommand(query, premConn)) {
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("WOMobileNumber", duid);
                comm.Parameters.AddWithValue("MobileInt", this.MobileInt);

                using (var reader = comm.ExecuteReader()) {
                    if (reader.Read()) {
                        woNumber = (string)reader["WONumber"];
                    }
                }
            }
            return woNumber;
        }
        
        /// <summary>
        /// Normalizes line breaks to CRLF: "a\nb\rc\r\nd" becomes "a\r\nb\r\nc\r\nd", and existing
        /// CRLF pairs are left alone by both lookarounds.
        /// </summary>
        private void CleanupRepairInstructions()
        {
            if (!String.IsNullOrEmpty(RepairInstructions))
            {
                RepairInstructions = Regex.Replace(RepairInstructions, "(?<!\r)\n", "\r\n");
                RepairInstructions = Regex.Replace(RepairInstructions, "\r(?!\n)", "\r\n");
            }
        }

        /// <summary>
        /// Draws the next number, then inserts the Orders row in the work-order transaction with
        /// literal values for total, discount and archive, and tax rates from GARSAVOIniFile.
        /// </summary>
        private void SaveAsNew(Session session, Vehicle vehicle, DBContext dbContext)
        {
            WorkOrderDBWorker dbWorker = new WorkOrderDBWorker();
            // Passes true for a work order and false for an estimate.
            WONumber = dbWorker.GetNextWorkOrderNumber(Status > EstimateStatus);

            // The eleven placeholders are filled in the order of the AddWithValue calls below.
            string query = @"INSERT INTO Orders (OrderNumber,CustID,AutoID,EstWODate, Mileage,Status,RepairInst,Recommendations, DiagScan,Discount,DiscType, EmplID, Total,PartsTaxRate,LaborTaxRate,Archive)
                                           VALUES (?,?,?,?, ?,?,?,'**mobile**', 'XCD2',0,0,?,0,?,?, 0)";
            using(var comm = new OleDbCommand(query, dbContext.WOConn, dbContext.WOTrans))
            {
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("OrderNumber", WONumber);
                comm.Parameters.AddWithValue("CustID", vehicle.Customer.CustomerId);
                comm.Parameters.AddWithValue("AutoID", vehicle.VehicleId);
                // Stores the server's local time as text formatted by the current culture.
                comm.Parameters.AddWithValue("EstWODate", DateTime.Now.ToString());
                comm.Parameters.AddWithValue("Mileage", vehicle.Odometer);
                comm.Parameters.AddWithValue("Status", Status);
                comm.Parameters.AddWithValue("RepairInst", RepairInstructions ?? string.Empty);
                comm.Parameters.AddWithValue("EmplID", session.EmplId);
                comm.Parameters.AddWithValue("PartsTaxRate", GARSAVOIniFile.PartsTaxRate);
                comm.Parameters.AddWithValue("LaborTaxRate", GARSAVOIniFile.LaborTaxRate);

                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Always writes mileage and repair instructions. When jobs changed, it also zeroes Total,
        /// and a paid order (status 4) is set to status 3.
        /// </summary>
        private void Update(Session session, Vehicle vehicle, DBContext dbContext, bool shouldZeroTotal)
        {
            string query = "UPDATE Orders SET Mileage = ?, RepairInst = ?";
            if (shouldZeroTotal)
            {
                // These clauses are literals, so the three parameters keep their order: Mileage,
                // RepairInst, OrderNumber.
                query += ", Total = '0'";
                if (this.Status.ToString() == PaidStatus)
                {
                    query += ", Status = '3'";
                }
            }
            query += " WHERE OrderNumber = ?";
            var comm = new OleDbCommand(query, dbContext.WOConn, dbContext.WOTrans);
            try
            { 
                comm.CommandType = CommandType.Text;
                comm.Parameters.AddWithValue("Mileage", vehicle.Odometer);
                comm.Parameters.AddWithValue("RepairInst", RepairInstructions ?? string.Empty);
                comm.Parameters.AddWithValue("OrderNumber", WONumber);
                comm.ExecuteNonQuery();
            }
            finally
            {
                if (comm != null)
                    comm.Dispose();
            }
        }

        /// <summary>
        /// New orders start job numbering at 1, while existing ones first reconcile the stored jobs
        /// and then add any uploaded jobs left over. Returns true if either step changed something.
        /// </summary>
        private bool SaveJobs(Session session, DBContext dbContext, bool isNew)
        {
            bool currentJobsChanged = false;

            int nextJobId = 1;
            if (!isNew)
            {
                // Points the job readers at the current work-order database, since an order built
                // from a number alone has no filename.
                this._dbFilename = DataSetup.WODatabaseFilename;
                nextJobId = UpdateCurrentJobsInDB(session, dbContext, out currentJobsChanged);
            }

            bool newJobsChanged = AddNewJobsToDB(session, nextJobId, dbContext);
            if (currentJobsChanged)
                return true;

            return newJobsChanged;
        }

        /// <summary>
        /// Matches each stored job to the uploaded job with the same JobId. Unmatched stored jobs
        /// are deleted, while matched ones are updated and removed from Jobs, leaving Jobs holding
        /// only new jobs.
        /// </summary>
        private int UpdateCurrentJobsInDB(Session session, DBContext dbContext, out bool changedCurrentJobs)
        {
            changedCurrentJobs = false;

            List<Job> currentJobs = new List<Job>();
            currentJobs.AddRange(GetTasks(false));
            currentJobs.AddRange(GetSublets());
            currentJobs = currentJobs.OrderBy(x => x.JobId).ToList();

            int nextJobId = 1;
            foreach (Job job in currentJobs)
            {
                // A null Jobs matches nothing, so every stored job is deleted.
                Job uploadedJob = Jobs != null
                    ? Jobs.FirstOrDefault(x => x.JobId == job.JobId) : null;

                // job was deleted
                if (uploadedJob == null)
                {
                    job.Delete(session, WONumber, dbContext, Status == EstimateStatus);
                    changedCurrentJobs = true;
                }
                // job exists locally and remotely
                else
                {
                    // A stored task and an uploaded sublet (or the reverse) with the same JobId
                    // abort the whole save.
                    if (uploadedJob.GetType() != job.GetType())
                        throw new Exception("Swapped a task type...something got crossed on the device. [" + uploadedJob.JobId + "]");

                    // Each job is renumbered to its position, and |= keeps the flag true once any
                    // update reports a change.
                    changedCurrentJobs |= job.Update(session, WONumber, uploadedJob, nextJobId, dbContext, Status == EstimateStatus);

                    Jobs.Remove(uploadedJob);
                }

                // The counter also advances for deleted jobs. Stored jobs 1, 2 and 3 with 2
                // missing update as 1 and 3, return 4, and new jobs start at 4.
                nextJobId++;
            }

            return nextJobId;
        }

        /// <summary>
        /// Saves every job still in Jobs under consecutive ids starting at nextJobId, and returns
        /// false without touching the database only when there are none.
        /// </summary>
        private bool AddNewJobsToDB(Session session, int nextJobId, DBContext dbContext)
        {
            if (Jobs == null || Jobs.Count == 0)
                return false;

            TaskDataWorker.SetNewTaskDefaults(dbContext);

            // new jobs so add them
            foreach (Job job in Jobs)
            {
                job.Save(session, WONumber, nextJobId, dbContext, Status == EstimateStatus);
                nextJobId++;
            }

            return true;
        }

        private List<Task> GetTasks()
        {
            return GetTasks(false);
        }

        /// <summary>
        /// Reads this order's Tasks rows through a separate connection built from _dbFilename
        /// rather than through dbContext, and loads each task's parts.
        /// </summary>
        private List<Task> GetTasks(bool addSummary)
        {
            List<Task> tasks = new List<Task>();

            string query = "SELECT OrderNumber, TaskID, TaskDescription, ServiceNo, DetailedDesc, EstHours, Rate, LaborTaxable, PartGroup FROM Tasks WHERE OrderNumber = ?";

            string woConnString = DataSetup.GetWOConnString(this._dbFilename);
            using (OleDbConnection taskConn = new OleDbConnection(woConnString))
            {
                taskConn.Open();

                using (OleDbCommand taskComm = new OleDbCommand(query, taskConn))
                {
                    taskComm.CommandType = CommandType.Text;
                    taskComm.Parameters.AddWithValue("OrderNumber", WONumber);

                    using (OleDbDataReader taskReader = taskComm.ExecuteReader())
                    {
                        // Reading stops at the first row Task.IsValidReader rejects, so later rows
                        // are not returned.
                        while (taskReader.Read() && Task.IsValidReader(taskReader))
                        {
                            Task task = new Task(taskReader, "R");
                            task.PopulateParts(WONumber, this._dbFilename);
                            if (addSummary)
                                task.SrcWorkOrderSummary = new WorkOrderSummary(HistoryItemType, WONumber, Date);
                            tasks.Add(task);
                        }
                    }
                }
            }

            return tasks;
        }

        private List<Sublet> GetSublets()
        {
            return GetSublets(false);
        }

        /// <summary>
        /// Works like GetTasks for Subs rows, except that every row is kept and no parts are
        /// loaded.
        /// </summary>
        private List<Sublet> GetSublets(bool addSummary)
        {
            List<Sublet> sublets = new List<Sublet>();

            string query = @"SELECT OrderNumber, SuppID, Description, Amount, TaskID, DetailedDesc, ServiceNo, Cost, Tax FROM Subs WHERE OrderNumber = ?";

            using (OleDbConnection subConn = new OleDbConnection(DataSetup.GetWOConnString(this._dbFilename)))
            {
                subConn.Open();

                using (OleDbCommand subComm = new OleDbCommand(query, subConn))
                {
                    subComm.CommandType = CommandType.Text;
                    subComm.Parameters.AddWithValue("OrderNumber", WONumber);

                    using (OleDbDataReader subReader = subComm.ExecuteReader())
                    {
                        while (subReader.Read())
                        {
                            Sublet sublet = new Sublet(subReader, false);
                            if (addSummary)
                                sublet.SrcWorkOrderSummary = new WorkOrderSummary(HistoryItemType, WONumber, Date);
                            sublets.Add(sublet);
                        }
                    }
                }
            }

            return sublets;
        }

        /// <summary>
        /// Builds an UPDATE that restores the given previous values for the duid and queues it,
        /// unexecuted, in PremRollbackCommands.
        /// </summary>
        private void AddPremiumUpdateRollbackCommand(string duid, string woNumber, int mobileInt, DBContext dbContext)
        {
            var comm = new OleDbCommand("UPDATE MobileWorkOrders SET WONumber = ?, MobileInt = ? WHERE WOMobileNumber = ?");
            comm.CommandType = CommandType.Text;
            comm.Parameters.AddWithValue("WONumber", woNumber);
            comm.Parameters.AddWithValue("MobileInt", mobileInt);
            comm.Parameters.AddWithValue("WOMobileNumber", duid);
            dbContext.PremRollbackCommands.Add(comm);
        }

        /// <summary>
        /// Deletes the mobile lock only if the file still holds exactly this session's text, so
        /// another session's lock is left in place.
        /// </summary>
        internal void ReleaseLock(Session session)
        {
            var lockFilePath = GetLockFilePath(mobile: true);
            if (File.Exists(lockFilePath) && GetOurLockFileText(session).Equals(GetCurrentLockFileText(lockFilePath)))
                File.Delete(GetLockFilePath(mobile: true));
        }

        /// <summary>
        /// Forces a mobile lock for this session. A desktop lock makes AttemptLock throw, and any
        /// outcome other than SelfLocked is reported as HTTP 409.
        /// </summary>
        internal void OverwriteLock(Session session)
        {
            AttemptLock(session, shouldAttemptOverride: true);
            if (_lockedStatus != LockedType.SelfLocked)
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to obtain lock. An unspecified error occured."), HttpStatusCode.Conflict);
        }

        /// <summary>
        /// Sets _lockedStatus and LockedBy by checking the desktop lock, then a mobile lock, and
        /// otherwise creating this session's own lock.
        /// </summary>
        internal void AttemptLock(Session session, bool shouldAttemptOverride)
        {
            // Clears this duid's mobile lock files first, so a device normally holds one lock at a
            // time; if it already held this order's lock under an all-digit number, that lock is
            // recreated below.
            ReleaseAllDuidLocks(session.Duid);

            var dktFilePath = GetLockFilePath(mobile: false);
		    if (File.Exists(dktFilePath))
		    {
                // A desktop lock always wins; it is reported as GARSAVOLocked and can never be
                // overridden from a device.
                LockedBy = File.ReadAllText(dktFilePath).Trim();
				if (shouldAttemptOverride)
                    throw new WebFaultException<WinMobileFault>(new WinMobileFault("This work order has been locked on a desktop by " + LockedBy + " and the lock cannot be overwritten"), HttpStatusCode.Conflict);

                _lockedStatus = LockedType.GARSAVOLocked;
                return;
            }

            var lockFilePath = GetLockFilePath(mobile: true);

            if (File.Exists(lockFilePath))
            {
                SetMobileLockFile(lockFilePath, session, shouldAttemptOverride);
                return;
            }

            // With no lock of either kind, this session writes and holds its own lock, and
            // LockedBy is left unchanged.
            WriteCurrentLockFile(lockFilePath, GetOurLockFileText(session));
            _lockedStatus = LockedType.SelfLocked;
        }

        /// <summary>
        /// Passes silently only when there is no desktop lock and the mobile lock file holds
        /// exactly this session's text; every other state throws HTTP 409.
        /// </summary>
        internal void VerifyLock(Session session)
        {
            var dktFilePath = GetLockFilePath(mobile: false);
            if (File.Exists(dktFilePath))
            {
                //Lock can be in use by GARSAVO
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("This work order is locked on a PC by " + File.ReadAllText(dktFilePath) + " and cannot be saved. You must re-load the work order to make changes."), HttpStatusCode.Conflict);
            }

            var lockFilePath = GetLockFilePath(mobile: true);

            if (File.Exists(lockFilePath))
            {
                string current = GetCurrentLockFileText(lockFilePath);
                string ours = GetOurLockFileText(session);
                if(!current.Equals(ours))
                    throw new WebFaultException<WinMobileFault>(new WinMobileFault(GetLostLockExceptionText(current)), HttpStatusCode.Conflict);
            }
            else
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Since you opened this work order, your lock has been overwritten. You must re-load the work order to make changes."), HttpStatusCode.Conflict);
            }
        }

        private string GetLostLockExceptionText(string cur)
        {
            var curArr = cur.Split(LockFileDelimiter);
            return "This work order is locked by " + curArr[0] + " on " + curArr[1] + " and cannot be saved. You must re-load the work order to make changes.";
        }

        /// <summary>
        /// Builds an 8.3 name from the order number's letters and digits, cut to 11 and padded with
        /// &amp; for devices or $ for the desktop. For example, 12345 gives
        /// 12345&amp;&amp;&amp;.&amp;&amp;&amp; or 12345$$$.$$$.
        /// </summary>
        private string GetLockFilePath(bool mobile)
        {
            var padString = new string(WONumber.ToCharArray().Where(c => Char.IsLetterOrDigit(c)).ToArray());
            if (padString.Length > 11) { padString = padString.Substring(0, 11); }//limit num chars

            Char padChar = mobile? '&' : '$';

            padString = padString.PadRight(11, padChar); //pad to 11 chars
            // Example: A-1234567890123 keeps A1234567890 and becomes A1234567.890.
            padString = padString.Substring(0, 8) + "." + padString.Substring(8, 3);//add the ext seperator

            return Path.Combine(Globals.DataPath, padString);
        }

        /// <summary>
        /// Reads the existing holder into LockedBy. With override, this session takes the lock;
        /// otherwise it is SelfLocked only if the trimmed text equals this session's text.
        /// </summary>
        private void SetMobileLockFile(string filePath, Session session, bool shouldOverride)
        {
            // LockedBy keeps the previous holder even when the lock is then taken over.
            LockedBy = GetCurrentLockFileText(filePath).Trim();
            if (shouldOverride)
            {
                var ours = GetOurLockFileText(session);
                // The file is rewritten only when another session holds the lock, in code page
                // 1252 like a new lock; either way this session holds it afterwards.
                if (!LockedBy.Equals(ours))
                {
                    WriteCurrentLockFile(filePath, ours);
                }
                _lockedStatus = LockedType.SelfLocked;
            }
            else
            {
                _lockedStatus = LockedBy.Equals(GetOurLockFileText(session)) ? LockedType.SelfLocked : LockedType.MobileLocked;
            }
        }

        /// <summary>
        /// The text a mobile lock holds; the other methods recognise this session's lock by exact
        /// equality with it.
        /// </summary>
        private string GetOurLockFileText(Session session)
        {
            return session.GetEmplName() + LockFileDelimiter + session.Duid;
        }

        /// <summary>
        /// Reads and writes both use code page 1252, so a name written here reads back as an
        /// identical string for comparison.
        /// </summary>
        private string GetCurrentLockFileText(string filePath)
        {
            return File.ReadAllText(filePath, System.Text.Encoding.GetEncoding(1252));
        }

        private void WriteCurrentLockFile(string filePath, string text)
        {
            File.WriteAllText(filePath, text, System.Text.Encoding.GetEncoding(1252));
        }

        /// <summary>
        /// Deletes every mobile lock file in Globals.DataPath whose stored duid equals the given
        /// one. A file that fails to be read or deleted is logged and skipped.
        /// </summary>
        private void ReleaseAllDuidLocks(string duid)//cleans up lock files left by disappeared devices
        {
	        //Mobile lock file name is 12 chars: padded wo number, ext separator, padded ext
		    var filePaths = Directory.EnumerateFiles(Globals.DataPath, "*.?&&")
                .Select(f => Path.GetFileName(f))
                .Where(f => f.Length == 12) //Mobile filename length
                .Where(f => decimal.TryParse(f.Remove(8, 1).TrimEnd('&'), out var dummy)) //the wo number without its separator and padding
                .ToList(); //take any because of rules above will only be our lock files
            // Example: 12345&&&.&&& loses its dot and trailing &, leaving 12345, which parses.
            // Order numbers containing letters never pass, so their lock files are not cleared
            // here.
            foreach (var filePath in filePaths.Select(f => Path.Combine(Globals.DataPath, f)))
            {
                try
                {
                    if (duid == GetDuidFromLockFile(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    log.Info("Failed to check/clear lock file. " + ex.Message);
                }
            }
	    }

        /// <summary>
        /// Returns the part after "|" when the text splits into exactly two parts, and otherwise an
        /// empty string.
        /// </summary>
        private string GetDuidFromLockFile(string filePath)
        {
            var fileText = GetCurrentLockFileText(filePath);
            var arr = fileText.Split(LockFileDelimiter);
            if (arr.Length == 2)
            {
                return arr[1];
            }

            return "";
        }
    }
}
