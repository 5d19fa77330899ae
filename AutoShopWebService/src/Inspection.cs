/*
 * Loads, saves and deletes inspections stored as rows of an Inspection table. Each inspection is a
 * header row with InspectNo 0, followed by item rows that share its OrderNumber and, when the
 * table has that column, its InspectNum. The static Get methods run one ordered query and chain
 * constructors over a single reader: each constructor takes the header row the reader is on,
 * consumes the item rows behind it and reports through didRead whether it stopped on the next
 * header. Save checks the work order's status, opens transactions on the work order and shop data
 * databases, and picks delete, insert or update from the WasDeleted and WasAdded flags. Whether
 * the InspectNum column exists is probed at runtime, and a null InspectNum is treated as
 * inspection 1 in reads, matches and deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;
using System.Runtime.Serialization;
using System.Net;
using System.ServiceModel.Web;
using System.Data;

namespace AutoShopWebService
{
    /// <summary>
    /// Serialized as a data contract, so only the [DataMember] properties are exchanged with
    /// clients; the private fields and the logger stay on the server.
    /// </summary>
    [DataContract]
    public class Inspection
    {
        #region Private Fields

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Inspection));
        private int _inspectNum;
        /// <summary>
        /// Ordered symbol set for the two-character order number suffix: digits 0-9 at indexes 0-9,
        /// then A-Z at 10-35. GetNext2CharWONumberEnding steps through it like a two-digit counter.
        /// </summary>
        private static List<char> alphaNumerics = new List<char>()
            {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J',
            'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T',
            'U', 'V', 'W', 'X', 'Y', 'Z'};
        #endregion

        #region Data Members

        [DataMember]
        public bool IsTemplate { get; set; }
        [DataMember]
        public string WONumber { get; set; }
        [DataMember]
        public List<InspectionItem> Items { get; set; }
        [DataMember]
        public string Date { get; set; }
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// Order number of the template inspection in the shop data database; SaveAsNew copies that
        /// template header's Comments. The constructor fills it from the same OrderNumber column as
        /// WONumber.
        /// </summary>
        [DataMember]
        public string StdInspectionNumber { get; set; }
        /// <summary>
        /// WasDeleted and WasAdded are set by the client and choose the branch in Save; WasDeleted
        /// is tested first, so it wins when both are set.
        /// </summary>
        [DataMember]
        public bool WasDeleted { get; set; }
        [DataMember]
        public bool WasAdded { get; set; }
        /// <summary>
        /// Sequence number of the inspection within one order. The unset default 0 reads as 1 and
        /// the getter stores that back, so a fresh instance acts as inspection 1 in every query
        /// that filters on the number.
        /// </summary>
        [DataMember]
        public int InspectNum 
        { 
            get 
            {
                _inspectNum = _inspectNum == 0 ? 1 : _inspectNum;
                return _inspectNum;
            } 
            set
            {
                _inspectNum = value;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Expects the reader to be positioned on a header row, with rows sorted so that an
        /// inspection's items follow its header. After the header it advances over item rows until
        /// one belongs elsewhere; then didRead is true and the reader stays on that row for the
        /// next constructor. When the reader runs out, didRead is false. Example: rows H1, I1, I1,
        /// H2 give this instance two items and leave the reader on H2.
        /// </summary>
        public Inspection(OleDbDataReader reader, bool isTemplate, bool useInspectNum, out bool didRead)
        {
            IsTemplate = isTemplate;
            StdInspectionNumber = (string)reader["OrderNumber"];
            WONumber = (string)reader["OrderNumber"];
            // The header's Description holds the time of the last save. It is reformatted to
            // Globals.JsonDateFormat when it parses, and kept as read otherwise.
            Date = (string)reader["Description"];
            DateTime dt;
            if(DateTime.TryParse(Date, out dt)){
                Date = dt.ToString(Globals.JsonDateFormat);
            }
            var comments = (string)reader["Comments"];
            // Comments is '|'-separated and only the first piece becomes Name; a value with no '|'
            // becomes the whole name.
            var splitArr = comments.Split('|');
            Name = splitArr[0];
            if (useInspectNum)
            {
                // A null column value reads as 1, the same rule IsChildInspectionItem and the
                // delete and update filters use.
                InspectNum = reader["InspectNum"] == DBNull.Value ? 1 : Convert.ToInt32(reader["InspectNum"]);
            }
            didRead = false;
            Items = new List<InspectionItem>();
            while (reader.Read())
            {
                if (IsChildInspectionItem(reader, useInspectNum))
                {
                    // Item rows are built with this inspection's number, so they carry the same
                    // key as their header.
                    var newItem = new InspectionItem(reader, isTemplate, InspectNum);
                    Items.Add(newItem);
                }
                else
                {    // we're done
                    // The reader now sits on a row of another inspection, so the caller must build
                    // the next instance from it without calling Read first.
                    didRead = true;
                    return;
                }
            }
        }
        #endregion

        #region Save
        /// <summary>
        /// Owns the transactions. It checks the closed work order rule before any connection opens,
        /// then runs the context overload inside transactions on both databases and commits through
        /// DBContext. Any exception rolls back both once the context exists and is rethrown, so a
        /// failure part-way through the items leaves no new inspection rows.
        /// </summary>
        internal void Save(Session session, bool genNewInspectNum)
        {
            if (IsLinkedToClosedWO())
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("This inspection is linked to a closed work order and cannot be saved."), HttpStatusCode.BadRequest);
            }

            OleDbTransaction workOrderTransaction = null;
            OleDbTransaction shopDataTransaction = null;
            DBContext dbContext = null;
            using (var workOrderConn = new OleDbConnection(DataSetup.WOConnString))
            {
                using (var shopDataConn = new OleDbConnection(DataSetup.ShopDataConnString))
                {
                    try
                    {
                        workOrderConn.Open();
                        workOrderTransaction = workOrderConn.BeginTransaction();
                        shopDataConn.Open();
                        shopDataTransaction = shopDataConn.BeginTransaction();

                        dbContext = new DBContext(null,null,workOrderConn,workOrderTransaction, shopDataConn, shopDataTransaction, null, null);

                        Save(session,dbContext, genNewInspectNum);
                        dbContext.Commit();
                    }
                    catch
                    {
                        if (dbContext != null)
                        {
                            dbContext.Rollback();
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Probes for the InspectNum column inside the transaction and passes the answer down, so
        /// every statement in this save uses the same shape. Requires EditWO permission. An update
        /// of an inspection that is no longer in the table fails with 404 instead of being inserted
        /// again.
        /// </summary>
        internal void Save(Session session, DBContext dbContext, bool genNewInspectNum)
        {
            bool dbHasInspectNum = DBHasInspectNum(dbContext.WOConn, dbContext.WOTrans);

            session.ValidateAction(SecurityCodes.EditWO);

            if (WasDeleted)
            {
                Delete(session, dbContext, dbHasInspectNum);
            }
            else if (WasAdded)
            {
                // When only one inspection per order is allowed, an existing one's rows are deleted
                // before the insert so that a repeated add replaces it. Its files stay: the new
                // items take them over.
                if (GARSAVOIniFile.MultiWOInsp == false && AlreadyInDB(dbContext, dbHasInspectNum))
                {
                    log.Info("An inspection has already been added with this OrderNumber, replacing that on the 'last write wins' principle and since it might have been from a previous timeout.");
                    Delete(session, dbContext, dbHasInspectNum, false);
                }
                SaveAsNew(session, dbContext, dbHasInspectNum, genNewInspectNum);
            }
            else
            {
                if (AlreadyInDB(dbContext, dbHasInspectNum))
                {
                    Update(session, dbContext, dbHasInspectNum);
                }
                else
                {
                    throw new WebFaultException<WinMobileFault>(new WinMobileFault("The inspection to update has been removed!"), HttpStatusCode.NotFound);
                }
            }
        }
        /// <summary>
        /// Deletes the item files first, unless deleteFiles is false, then all rows of this
        /// inspection in one statement. Deleting no rows is only logged, not an error.
        /// </summary>
        internal void Delete(Session session, DBContext dbContext, bool dbHasInspectNum, bool deleteFiles = true)
        {
            session.ValidateAction(SecurityCodes.EditWO);

            // before we delete the db rows lets delete any file based items
            foreach (var inspFile in Items.Select(f=>f.ItemFile).Where(f=> deleteFiles && !string.IsNullOrEmpty(f.Filename)))
            {
                inspFile.Delete();
            }
            string deleteCmdTxt = GetDeleteCommand(dbHasInspectNum);

            int rows = 0;
            using (var cmd = new OleDbCommand(deleteCmdTxt, dbContext.WOConn, dbContext.WOTrans))
            {
                 // OLE DB binds ? placeholders by position, not by name, so parameters must be
                 // added in the order their placeholders appear; the names are only labels. The
                 // same holds for every command in this class.
                 cmd.Parameters.AddWithValue("OrderNumber", WONumber);
                 if(dbHasInspectNum){
                    cmd.Parameters.AddWithValue("InspectNum", InspectNum);
                 }
			     cmd.CommandType = CommandType.Text;
                 rows = cmd.ExecuteNonQuery();
            }
            if (rows == 0)
            {
                log.Info("0 rows deleted when attempting to delete inspection for WO [" + WONumber + "]. InspectNum = [" + InspectNum + "]");
            }
        }

        /// <summary>
        /// Builds the delete statement. For inspection 1 it also matches rows whose InspectNum is
        /// null, so rows without a number go with the first inspection. Without the column, every
        /// row of the order is deleted.
        /// </summary>
        private string GetDeleteCommand(bool dbHasInspectNum)
        {
            if (dbHasInspectNum)
            {
                if (InspectNum == 1)
                {
                    return "DELETE FROM Inspection WHERE OrderNumber = ? AND (InspectNum = ? OR InspectNum IS NULL)";
                }
                else
                {
                    return "DELETE FROM Inspection WHERE OrderNumber = ? AND InspectNUm = ?";
                }
            }
            else
            {
                return "DELETE FROM Inspection WHERE OrderNumber = ?";
            }
        }

        /// <summary>
        /// Updates the header's author and time, then each item, all in dbContext's transaction,
        /// so a rollback undoes the header too.
        /// </summary>
        private void Update(Session session, DBContext dbContext, bool dbHasInspectNum)
        {
            // Only the header row (InspectNo 0) is changed here. InspectIcon gets the saving
            // employee's id and Description gets the current local time, which the constructor
            // later reads back as Date.
            var cmdText = @"UPDATE Inspection SET InspectIcon = ?, [Description] = ?
                           WHERE OrderNumber = ? AND InspectNo = 0";
            if (dbHasInspectNum)
            {
                var ending = "";
                if (InspectNum == 1)
                {
                    ending = " AND (InspectNum = ? OR InspectNum IS NULL)";
                }
                else
                {
                    ending = " AND InspectNum = ?";
                }
                cmdText += ending;
            }

            int rows = 0;
            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.Parameters.AddWithValue("InspectIcon", session.EmplId);
                cmd.Parameters.AddWithValue("Description", DateTime.Now.ToString());
                cmd.Parameters.AddWithValue("OrderNumber", WONumber);
                if (dbHasInspectNum)
                {
                    cmd.Parameters.AddWithValue("InspectNum", InspectNum);
                }
		        cmd.CommandType = CommandType.Text;
                rows = cmd.ExecuteNonQuery();
            }
            // Exactly one header must match. Zero or several matches mean the key does not
            // identify one inspection, so no item is written and the thrown fault lets the
            // surrounding transaction roll back.
            if (rows == 1)
            {
                foreach (var item in Items)
                {
                    item.Update(dbContext, dbHasInspectNum, InspectNum);
                }
            }
            else
            {
                log.Error("Failed to update the inspection data row for wo [" + WONumber + "] and inspectNum [" + InspectNum + "].");
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to update the inspection Data Row."), HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Inserts a header row with InspectNo 0, then every item. A seven-character WONumber gets
        /// a two-character suffix and is written without InspectNum, so those inspections are told
        /// apart by order number. Otherwise, when the column exists, InspectNum is kept as is, or
        /// replaced by the next free number when genNewInspectNum is set.
        /// </summary>
        private void SaveAsNew(Session session, DBContext dbContext, bool dbHasInspectionNum, bool genNewInspectNum)
        {
            // The template header is read from the shop data database through its own transaction;
            // its Comments become the new header's Comments.
            string comments = GetDefaultCommentsForStdInspection(StdInspectionNumber, dbContext);
            bool useInspectNum = dbHasInspectionNum;

            string cmdText = "INSERT INTO Inspection(OrderNumber,InspectNo,InspectIcon,[Description],Comments";
            string middlePart = ") VALUES(?,0,?,?,?";
            string endingPart = ")";

            // Example: WONumber 1234567, with 1234567A3 already stored, becomes 1234567A4; with no
            // earlier rows it becomes 1234567A1.
            if (WONumber.Length == 7)
            {
                WONumber = WONumber + GetOrderNumberEnding(dbContext);
                useInspectNum = false;
            }
            else if (dbHasInspectionNum)
            {
                if (genNewInspectNum)
                {
                    InspectNum = GetNextInspectNum(dbContext);
                }
            }

            // With the column, the statement becomes INSERT INTO
            // Inspection(OrderNumber,InspectNo,InspectIcon,[Description],Comments,InspectNum)
            // VALUES(?,0,?,?,?,?). Without it, the last column and its placeholder are left off.
            // The literal 0 marks the row as the header.
            if (useInspectNum)
            {
                cmdText = cmdText + ",InspectNum" + middlePart + ",?" + endingPart;
            }
            else
            {
                cmdText = cmdText + middlePart + endingPart;
            }

            int rows = 0;
            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.Parameters.AddWithValue("OrderNumber", WONumber);
                cmd.Parameters.AddWithValue("InspectIcon", session.EmplId);
                cmd.Parameters.AddWithValue("Description", DateTime.Now.ToString());
                cmd.Parameters.AddWithValue("Comments", comments);
                if (useInspectNum)
                {
                    cmd.Parameters.AddWithValue("InspectNum", InspectNum);
                }
			    cmd.CommandType = CommandType.Text;
                rows = cmd.ExecuteNonQuery();
            }
            
            if (rows == 1)
            {
                
                foreach (var item in Items)
                {
                    // Items take the possibly suffixed order number before saving, so they are
                    // stored under the same key as the header.
                    item.WONumber = WONumber;
                    item.SaveNew(dbContext, StdInspectionNumber, useInspectNum, InspectNum);
                }
            }
            else
            {
                log.Error("Failed to add first row for new inspection for wo [" + WONumber + "] and inspectNum [" + InspectNum + "].");
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to save the inspection Data Row."), HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Returns one more than the highest InspectNum of this order, read inside the transaction.
        /// Example: stored numbers 1, 2 and 3 give 4. A null top value counts as 1 and gives 2; an
        /// order with no rows gives 1.
        /// </summary>
        private int GetNextInspectNum(DBContext dbContext)
        {
            var getMaxInspectNumCmd = "SELECT Top 1 InspectNum FROM Inspection WHERE OrderNumber = ? ORDER BY InspectNum DESC";
            using (var cmd = new OleDbCommand(getMaxInspectNumCmd, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.Parameters.AddWithValue("OrderNumber", WONumber);
			    cmd.CommandType = CommandType.Text;
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader["InspectNum"] == DBNull.Value ? 2 : Convert.ToInt32(reader["InspectNum"]) + 1;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
        }
        private bool AlreadyInDB(DBContext dbContext, bool dbHasInspectNum)
        {
            var cmdText = "SELECT TOP 1 OrderNumber FROM Inspection WHERE OrderNumber = ?";
            if (dbHasInspectNum)
            {
                if (InspectNum == 1)
                {
                    // Inspection 1 is matched with a literal 1 plus nulls, so no parameter is
                    // bound. Clearing the local flag keeps the parameter list in step with the
                    // placeholders.
                    dbHasInspectNum = false;
                    cmdText += " AND (InspectNum = 1 OR InspectNum IS NULL)";
                }
                else
                {
                    cmdText += " AND InspectNum = ?";
                }
            }

            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.Parameters.AddWithValue("OrderNumber", WONumber);
                if(dbHasInspectNum){
                    cmd.Parameters.AddWithValue("InspectNum", InspectNum);
                }
			    cmd.CommandType = CommandType.Text;
                using (var reader = cmd.ExecuteReader())
                {
                    // True as soon as one matching row exists; the row's content is not used.
                    return reader.Read();
                }
            }
        }
        /// <summary>
        /// Reads the first header row of the template order from the shop data database and returns
        /// its Comments.
        /// </summary>
        private string GetDefaultCommentsForStdInspection(string stdInspectionNumber, DBContext dbContext)
        {
            var cmdText = "SELECT Comments FROM Inspection WHERE InspectNo = 0 AND OrderNumber = ?";
            using (var cmd = new OleDbCommand(cmdText, dbContext.ShopConn, dbContext.ShopTrans))
            {
                cmd.Parameters.AddWithValue("OrderNumber", stdInspectionNumber);
			    cmd.CommandType = CommandType.Text;
                using (var reader = cmd.ExecuteReader())
                {
			        reader.Read();
                    return (string)reader["Comments"];
                }
            }
        }

        /// <summary>
        /// Takes the first order number, in descending order, that starts with the seven-character
        /// WONumber, and returns the suffix that follows its characters 8 and 9. "A1" is the
        /// starting suffix when no such order exists.
        /// </summary>
        private string GetOrderNumberEnding(DBContext dbContext)
        {
            var cmdText = "SELECT OrderNumber FROM Inspection WHERE LEFT(OrderNumber,7) = ? ORDER BY OrderNumber DESC";
			using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
			{
			    cmd.Parameters.AddWithValue("OrderNumber", WONumber);
			    cmd.CommandType = CommandType.Text;
                using (var reader = cmd.ExecuteReader())
                {
			        if (reader.Read())
			        {
                        string currentEnding =((string)reader["OrderNumber"]).Substring(7,2);
                        return GetNext2CharWONumberEnding(currentEnding);
			        }
			        else
			        {
				        return "A1";
			        }
                }
			}
        }
        
        /// <summary>
        /// Only a fully numeric WONumber is looked up as a work order; a suffixed number or an
        /// unknown order counts as not closed. The status is compared as text with "4", so status 5
        /// blocks the save and status 4 does not.
        /// </summary>
        private bool IsLinkedToClosedWO()
        {
            int woNum;
            if (Int32.TryParse(WONumber, out woNum))
            {
                var woWorker = new WorkOrderDBWorker();
                var wo = woWorker.GetWorkOrder(WONumber);
                if (wo != null)
                {
                    return (wo.Status.ToString().CompareTo("4") > 0); // Only status < 5 is ok to edit
                }
            }
            return false;
        }
        /// <summary>
        /// A row belongs to this inspection when its OrderNumber equals WONumber and, if numbers
        /// are used, its InspectNum (null read as 1) equals this one's. The first row that fails
        /// this test ends the constructor's loop.
        /// </summary>
        private bool IsChildInspectionItem(OleDbDataReader reader, bool useInspectNum)
        {
            var isValid = false;
            if ((string)reader["OrderNumber"] == WONumber)
            {
                isValid = true;
                if (useInspectNum)
                {
                    var dbInspectNum = reader["InspectNum"] == DBNull.Value ? 1 : Convert.ToInt32(reader["InspectNum"]);
                    if (InspectNum != dbInspectNum) isValid = false;
                }
            }
            return isValid;
        }
       
        /// <summary>
        /// Advances a two-character suffix by one step in alphaNumerics order, carrying from the
        /// second character into the first. Examples: A1 gives A2, A9 gives AA, AZ gives B0. The
        /// first character must be a letter and the second a listed symbol, otherwise a fault is
        /// thrown; ZZ is the last suffix and also throws.
        /// </summary>
        private string GetNext2CharWONumberEnding(string currentEnding)
        {
            int idx1 = alphaNumerics.IndexOf(currentEnding[0]);
            int idx2 = alphaNumerics.IndexOf(currentEnding[1]);

            if ( idx1 < alphaNumerics.IndexOf('A') || idx2 < 0)
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Invalid input. Unable to generate new inspection number."), HttpStatusCode.InternalServerError);
            }

            if (idx1 == alphaNumerics.Count - 1 && idx2 == alphaNumerics.Count - 1)
            {
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("Unable to generate new inspection number."), HttpStatusCode.InternalServerError);
            }
            else if (idx2 < alphaNumerics.Count() - 1)
            {
                return alphaNumerics[idx1].ToString() + alphaNumerics[(idx2 + 1)].ToString();
            }
            else
            {
                return alphaNumerics[idx1 + 1].ToString() + alphaNumerics[0].ToString();
            }
        }
        #endregion

        #region Client Methods

        /// <summary>
        /// Returns all inspections of one order. The TOP 1 * query is only used to read column
        /// names and learn whether InspectNum exists. Sorting by InspectNum and then InspectNo puts
        /// each header first with its items behind it, which the chained constructor loop needs. A
        /// null or empty woNumber, or an order without rows, gives an empty list.
        /// </summary>
        public static List<Inspection> GetLinkedWOInspections(string woNumber, Session session)
        {
            session.ValidateAction(SecurityCodes.ViewWO);

			if(string.IsNullOrEmpty(woNumber)){
				return new List<Inspection>();
			}

            var inspList = new List<Inspection>();
            bool useInspectNum = false;

            var cmdText = "SELECT TOP 1 * FROM Inspection";
            using (var conn = new OleDbConnection(DataSetup.WOConnString))
            {
                conn.Open();
                using (var cmd = new OleDbCommand(cmdText, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        for (int i = reader.FieldCount - 1; i >= 0; i--)
                        {
                            if (reader.GetName(i) == "InspectNum")
                            {
                                useInspectNum = true;
                                break;
                            }
                        }
                    }
                }

                cmdText = @"SELECT *
                                FROM Inspection
                                WHERE OrderNumber = ?
                                ORDER BY ";
                if (useInspectNum)
                {
                    cmdText += "InspectNum,";
                }
                cmdText += "InspectNo";

                using (var cmd = new OleDbCommand(cmdText, conn))
                {
                    cmd.Parameters.AddWithValue("OrderNumber", woNumber);
			        cmd.CommandType = CommandType.Text;
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // The first Read places the reader on the first header. Each
                            // constructor leaves it on the next header, and the loop ends when a
                            // constructor exhausts the reader.
                            bool didRead = true;
                            while(didRead)
                            {
                                var inspection = new Inspection(reader, false, useInspectNum, out didRead);
                                inspList.Add(inspection);
                            }
                        }
                    }
                }
            }
            return inspList;
        }

        /// <summary>
        /// Returns the inspections of every order number that starts with vehicleId, highest order
        /// number first. An empty vehicleId gives null, not an empty list. Inspections are
        /// separated by order number alone, which is why the column list can leave out InspectNum.
        /// </summary>
        public static List<Inspection> GetLinkedVehicleInspections(string vehicleId, Session session)
        {
            session.ValidateAction(SecurityCodes.ViewWO);
			
			if(string.IsNullOrEmpty(vehicleId)){
				return null;
			}
		
            var list = new List<Inspection>();

			var cmdText = @"SELECT OrderNumber, InspectNo, InspectIcon, [Description], Urgency, ServiceNo, Comments, ID, InspectPic
                           FROM Inspection
                           WHERE OrderNumber LIKE ? ORDER BY OrderNumber DESC, InspectNo";
            using (var conn = new OleDbConnection(DataSetup.WOConnString))
            {
                conn.Open();
                using (var cmd = new OleDbCommand(cmdText, conn))
                {
			        cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("OrderNumber", vehicleId + "%");
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            bool didRead = true;
                            while (didRead)
                            {
                                bool useInspectNum = false;
                                var isTemplate = false;
                                var item = new Inspection(reader, isTemplate, useInspectNum, out didRead);
                                list.Add(item);
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns one inspection of an order. It returns null for an empty woNumber, a number
        /// below 1, or no matching rows. For number 1, rows with a null InspectNum also match.
        /// Without the column the number is ignored, and the order's rows are read as one
        /// inspection.
        /// </summary>
        public static Inspection GetLinkedWOInspection(string woNumber, int inspectNum, Session session)
        {
            session.ValidateAction(SecurityCodes.ViewWO);

			if(string.IsNullOrEmpty(woNumber) || inspectNum < 1){
				return null;
			}

            var useInspectNum = false;

            var cmdText = "SELECT TOP 1 * FROM Inspection";
            using (var conn = new OleDbConnection(DataSetup.WOConnString))
            {
                conn.Open();
                using (var cmd = new OleDbCommand(cmdText, conn))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        for (int i = reader.FieldCount - 1; i >= 0; i--)
                        {
                            if (reader.GetName(i) == "InspectNum")
                            {
                                useInspectNum = true;
                                break;
                            }
                        }
                    }
                }

                if (useInspectNum)
                {
                    if (inspectNum == 1)
                    {
                        cmdText = @"SELECT *
                                FROM Inspection
                                WHERE OrderNumber = ? AND (InspectNum = ? OR InspectNum IS NULL)
                                ORDER BY InspectNo";
                    }
                    else
                    {
                        cmdText = @"SELECT *
                                FROM Inspection
                                WHERE OrderNumber = ? AND InspectNum = ?
                                ORDER BY InspectNo";
                    }
                }
                else
                {
                    cmdText = @"SELECT *
                            FROM Inspection
                            WHERE OrderNumber = ?
                            ORDER BY InspectNo";
                }
                using (var cmd = new OleDbCommand(cmdText, conn))
                {
                    cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                    if (useInspectNum)
                    {
                        cmd.Parameters.AddWithValue("InspectNum", inspectNum);
                    }
			        cmd.CommandType = CommandType.Text;
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            bool didRead = true;
                            // The number is read only where the column exists; the SQL already
                            // filters by it.
                            var inspection = new Inspection(reader, false, useInspectNum, out didRead);
                            return inspection;
                        }
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Deletes the first inspection of an order in InspectNum order, and only when its number
        /// is 1. Any other first number, or an order with no inspections, leaves the table
        /// unchanged. Loading it first supplies the items whose files Delete removes.
        /// </summary>
        internal static void DeleteInspection(string woNumber, Session session)
        {
            session.ValidateAction(SecurityCodes.EditWO);

            var insps = GetLinkedWOInspections(woNumber, session);
            if (insps == null || insps.Count == 0) return;

            var insp = insps.First();
            if (insp.InspectNum == 1)
            {
                DeleteInspection(session, insp);
            }
        }

        /// <summary>
        /// Loads the given numbered inspection and deletes it; if it is missing, the method returns
        /// without error.
        /// </summary>
        internal static void DeleteInspection(string woNumber, int inspectNum, Session session)
        {
            session.ValidateAction(SecurityCodes.EditWO);

            var inspection = GetLinkedWOInspection(woNumber, inspectNum, session);
            if (inspection == null) return;

            DeleteInspection(session, inspection);
        }

        /// <summary>
        /// Same commit-or-rollback pattern as Save, but only on the work order database; the
        /// DBContext gets null for the shop data connection and transaction, which Delete does not
        /// use.
        /// </summary>
        private static void DeleteInspection(Session session, Inspection inspection)
        {
            OleDbTransaction workOrderTransaction = null;
            DBContext dbContext = null;
            using (var workOrderConn = new OleDbConnection(DataSetup.WOConnString))
            {
                try
                {
                    workOrderConn.Open();
                    workOrderTransaction = workOrderConn.BeginTransaction();
                    dbContext = new DBContext(null, null, workOrderConn, workOrderTransaction, null, null,null, null);

                    inspection.Delete(session, dbContext, DBHasInspectNum(dbContext.WOConn, dbContext.WOTrans));
                    dbContext.Commit();
                }
                catch
                {
                    if (dbContext != null)
                    {
                        dbContext.Rollback();
                    }
                    throw;
                }
            }

        }
        #endregion

        #region Static Helpers

        /// <summary>
        /// Learns whether the InspectNum column exists from the field names of a one-row query, so
        /// the answer depends on the table's columns, not its rows. The command takes the open
        /// transaction because an OLE DB connection with a pending transaction rejects commands
        /// that are not enlisted in it.
        /// </summary>
        private static bool DBHasInspectNum(OleDbConnection conn, OleDbTransaction trans)
        {
            var cmdText = "SELECT TOP 1 * FROM Inspection";
            using (var cmd = new OleDbCommand(cmdText, conn, trans))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = reader.FieldCount - 1; i >= 0; i--)
                    {
                        if (reader.GetName(i) == "InspectNum")
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
        #endregion
    }
}
