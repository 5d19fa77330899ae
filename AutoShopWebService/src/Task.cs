/*
 * Represents one labor task of a work order or estimate, sent to the mobile client by data
 * contract serialisation together with its labor fields and parts. A task is built from an OleDb
 * row. It then gets its parts either from a work order database (PopulateParts) or from the shop
 * inventory tables with price adjustments (PopulatePartsForStandardTask). Save, Update and Delete
 * check session rights, then write through the caller's DBContext connection and transaction.
 * Update compares the stored task with the incoming one to decide which part rows to update,
 * delete or add. A flat rate captured in the constructor is applied to part prices only after
 * standard parts are loaded.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Runtime.Serialization;

namespace AutoShopWebService
{
    [DataContract]
    public class Task : Job
    {
        [DataMember]
        public string LaborHours { get; set; }

        [DataMember]
        public string LaborRate { get; set; }
        
        //LaborTaxable is on Job class        

        [DataMember]
        public List<Part> Parts { get; set; }

        [DataMember]
        public string PartGroup { get; set; }

        [DataMember]
        public string DisplayMsg { get; set; }

        /// <summary>
        /// Set in the constructor only when standard pricing moved the labor rate off retail and no
        /// price lock applies. Zero means SetPartPricing leaves part prices alone.
        /// </summary>
        private decimal _flatRate;

        /// <summary>
        /// The casts need non-null TaskDescription, LaborTaxable and PartGroup, which IsValidReader
        /// checks beforehand. LaborTaxable is kept as "-1" or "0", the Access convention for true
        /// and false.
        /// </summary>
        public Task(OleDbDataReader reader, string priceType, bool setStdPricing = false) : base(reader)
        {
            Name = (string)reader["TaskDescription"];
            LaborHours = Convert.ToString(reader["EstHours"]);
            LaborRate = Convert.ToString(reader["Rate"]);
            LaborTaxable = (bool)reader["LaborTaxable"] ? "-1" : "0";
            PartGroup = (string)reader["PartGroup"];

            if (setStdPricing)
            {
                decimal priceLock;
                // PriceLock is read with as string, so a value that is not a string, or not a
                // number, counts as no lock (0). A positive lock only sets DisplayMsg and does not
                // fix the price.
                if (decimal.TryParse(reader["PriceLock"] as string, out priceLock))
                {
                    if (priceLock > 0)
                    {
                        DisplayMsg = "This task was configured to have a locked price of " + priceLock.ToString() + ", but Price Locking is not supported on mobile devices and will be ignored.";
                    }
                }
                else
                    priceLock = 0;

                // SetLaborPricing runs even when a lock exists, so the labor rate can still
                // change; only capturing the flat rate depends on there being no lock.
                if (SetLaborPricing(priceType) && priceLock == 0)
                {
                    _flatRate = reader["FlatRate"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["FlatRate"]);
                }
            }
        }                

        /// <summary>
        /// Replaces Parts with the rows for this order and task. dbName may name an archive, which
        /// GetWOConnString opens with Jet. OleDb binds ? parameters by position, so the
        /// AddWithValue order must match the query.
        /// </summary>
        public void PopulateParts(string woNumber, string dbName)
        {
            Parts = new List<Part>();
            string partsSelect = "SELECT * FROM Parts WHERE OrderNumber = ? AND TaskID = ?";            
            string connString = DataSetup.GetWOConnString(dbName);            
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(partsSelect, conn))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                    cmd.Parameters.AddWithValue("TaskID", JobId);
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            try
                            {         
                                Part part = new Part(reader);
                                Parts.Add(part);
                            }
                            catch(Exception ex)
                            {
                                // Rethrowing aborts the whole load, so the client never receives a
                                // partial or empty part list for this task.
                                log.Error("Failed to add part for task [" + JobId + "] for woNumber [" + woNumber + "]. " + ex.Message );
                                // if an error occurs, the mobile device will remove any existing local info for this work order if we send 
                                // a blank set of parts, so re-throw the exception and abort the opening of the work order
                                throw;
                            }
                        }
                    }
                }
            }            
        }

        public void PopulatePartsForStandardTask(string priceField)
        {
            // The column name is pasted into the SQL text, so only letters, digits and underscores
            // are allowed; e.g. "Col_1" passes, while "a b" throws ArgumentException.
            if (priceField != null && !priceField.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            {
                throw new ArgumentException("Invalid price field.", "priceField");
            }

            Parts = new List<Part>();
            string partsSelect = "SELECT p.TaskID, p.PartNo, p.Quantity, p.SuppID,\r\n" +
                                "i.InvBrand, i.InvCondition, i.InvPartNo, i.InvPartDesc, i.InvAvgCost, i." +
                                priceField +
                                " ,i.SuppID,i.HazWaste,i.Taxable,i.InvSuggList,i.DeptID,\r\n" +
                                "d.DeptID AS DeptID, d.DeptName,\r\n" +
                                "s.SupplierName, s.SuppID AS SuppID, s.Address1, s.Address2, s.City, s.State, s.Zip, s.Phone, s.Contact, s.FAX, s.Comments, s.AcctNo, s.CustID\r\n" +
                                "FROM ((Parts p \r\n" +
                                "INNER JOIN Inventory i ON p.PartNo = i.InvPartNo)\r\n" +
                                "LEFT OUTER JOIN Departments d on d.DeptID = i.DeptID)\r\n" +
                                "LEFT OUTER JOIN Supplier s on s.SuppID = p.SuppID\r\n" +
                                "WHERE p.TaskID = ?";
                                
            // Standard parts come from the shop data database, not the work order database, joined
            // to inventory, department and supplier rows.
            using (OleDbConnection conn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(partsSelect, conn))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("p.TaskID", JobId);
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Part part = new Part(reader, priceField, true);
                            Parts.Add(part);
                        }
                    }
                }
            }
            // Must run after Parts is filled, because it rescales their prices against the flat
            // rate.
            SetPartPricing();
        }

        /// <summary>
        /// Inserts the task row, then each part numbered from position 1. Warranty, WarrSuppID,
        /// Schedule and Archive are fixed in the SQL text, so only 12 placeholders are bound, in
        /// query order.
        /// </summary>
        public override void Save(Session session, string newWONumber, int newJobId, DBContext dbContext, bool isEstimate)
        {
            session.ValidateAction(SessionCheck.WO_WRITE);
            // Fills defaults such as LaborTaxable before the values are bound.
            PrepareInfoForSave();
            string insertQuery = "INSERT INTO Tasks (OrderNumber,TaskID,TaskDescription,Status,ServiceNo,DetailedDesc,EstHours,\r\n" +
                                                "Rate,Tech,LaborTaxable,PartGroup,Warranty,WarrSuppID,Schedule,Source,Archive)\r\n" +
                                                "VALUES (?,?,?,?,?,?,?, ?,?,?,?,0,'COMPANY',0,?,0)";

            using (OleDbCommand cmd = new OleDbCommand(insertQuery, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("OrderNumber", newWONumber);
                cmd.Parameters.AddWithValue("TaskID", newJobId);
                cmd.Parameters.AddWithValue("TaskDescription", Name);
                // status = "0" if estimate, "1" if workorder
                cmd.Parameters.AddWithValue("Status", isEstimate ? "0" : "1");
                cmd.Parameters.AddWithValue("ServiceNo", ServiceNo);
                cmd.Parameters.AddWithValue("DetailedDesc", DetailedDesc ?? "");
                cmd.Parameters.AddWithValue("EstHours", LaborHours);
                cmd.Parameters.AddWithValue("Rate", LaborRate);
                // Tech and Source come from TaskDataWorker rather than from this task's own
                // fields.
                cmd.Parameters.AddWithValue("Tech", TaskDataWorker.DefaultTechID);                
                cmd.Parameters.AddWithValue("LaborTaxable", LaborTaxable);
                cmd.Parameters.AddWithValue("PartGroup", PartGroup);
                cmd.Parameters.AddWithValue("Source", TaskDataWorker.MenuPricingSourceField);                
                cmd.ExecuteNonQuery();
            }

            if (Parts != null && Parts.Count > 0)
            {
                int partInitialPosition = 1;
                foreach (Part p in Parts)
                {
                    p.SaveNew(session, newWONumber, newJobId, partInitialPosition++, TaskDataWorker.DefaultHazWasteType, dbContext, isEstimate);
                }
            }
        }

        /// <summary>
        /// Compares this stored task with newJob, the incoming version, and returns true when any
        /// task or part row changed. newJob must be a Task, or the cast throws.
        /// </summary>
        public override bool Update(Session session, string woNumber, Job newJob, int newJobId, DBContext dbContext, bool isEstimate)
        {
            bool changes = false;            
            session.ValidateAction(SessionCheck.WO_WRITE);

            Task newTask = (Task)newJob;
            newTask.PrepareInfoForSave();

            string updateQuery = "UPDATE Tasks SET TaskID = ?, TaskDescription = ?, DetailedDesc = ?, EstHours = ?, Rate = ? WHERE OrderNumber = ? AND TaskID = ?";
            // With an unchanged id, the extra condition makes the UPDATE match only if a field
            // differs, so a row count above zero means a real change. With a new id, the row is
            // always rewritten to renumber it.
            if (newJobId == JobId) 
            {
                updateQuery += " AND (TaskDescription <> ? OR DetailedDesc <> ? OR EstHours <> ? OR Rate <> ?)";
            }

            using (OleDbCommand cmd = new OleDbCommand(updateQuery, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("TaskID", newJobId);
                cmd.Parameters.AddWithValue("TaskDescription", newTask.Name);
                cmd.Parameters.AddWithValue("DetailedDesc", newTask.DetailedDesc ?? "");
                cmd.Parameters.AddWithValue("EstHours", newTask.LaborHours);
                cmd.Parameters.AddWithValue("Rate", newTask.LaborRate);                                
                cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                // This second TaskID binds the old id in the WHERE clause; with positional binding
                // the repeated name does no harm.
                cmd.Parameters.AddWithValue("TaskID", JobId);
                if (newJobId == JobId) 
                {  
                    cmd.Parameters.AddWithValue("TaskDescription", newTask.Name);                    
                    cmd.Parameters.AddWithValue("DetailedDesc", newTask.DetailedDesc ?? "");                    
                    cmd.Parameters.AddWithValue("EstHours", newTask.LaborHours);
                    cmd.Parameters.AddWithValue("Rate", newTask.LaborRate);
                }

                changes |= cmd.ExecuteNonQuery() > 0;
            }

            // Parts are reconciled even when the task row itself had no changes.
            changes |= UpdateParts(session, woNumber, newJobId, dbContext, isEstimate, newTask);                                

            return changes;
        }

        protected override void PrepareInfoForSave()
        {
            base.PrepareInfoForSave();
            
            if (String.IsNullOrEmpty(LaborTaxable))
            {
                LaborTaxable = GARSAVOIniFile.DefLaborTaxable;
            }
        }

        /// <summary>
        /// Handles four cases. No stored parts means all new parts are added. No new parts means
        /// all stored parts are deleted. A repeated part number on either side means the lists are
        /// compared in order and everything is replaced. Otherwise parts are matched by part
        /// number.
        /// </summary>
        private bool UpdateParts(Session session, string woNumber, int newJobId, DBContext dbContext, bool isEstimate, Task newTask)
        {
            if (Parts == null || Parts.Count == 0)
            {
                return AddParts(session, woNumber, newJobId, 1, dbContext, isEstimate, newTask.Parts);
            }
            else if (newTask.Parts == null || newTask.Parts.Count == 0)
            {
                return RemoveAllParts(session, woNumber, dbContext, isEstimate);
            }
            else if (HasDuplicatePartNumbers() || newTask.HasDuplicatePartNumbers())
            {
                return UpdatePartsWithDuplicatePartNumber(session, woNumber, newJobId, dbContext, isEstimate, newTask);
            }
            else
            {
                return UpdatePartsNoDuplicatePartNumber(session, woNumber, newJobId, dbContext, isEstimate, newTask);
            }
        }

        private bool AddParts(Session session, string woNumber, int newJobId, int initialPosition, DBContext dbContext, bool isEstimate, List<Part> newParts)
        {
            //holder for changes as they should always be marked
            if (newParts == null || newParts.Count == 0)
                return false;

            foreach (Part p in newParts)
            {
                p.SaveNew(session, woNumber, newJobId, initialPosition++, TaskDataWorker.DefaultHazWasteType, dbContext, isEstimate);
            }
            return true;
        }

        private bool RemoveAllParts(Session session, string woNumber, DBContext dbContext, bool isEstimate)
        {
            //holder for changes as they should always be marked
            if (Parts == null || Parts.Count == 0)
                return false;

            foreach (Part p in Parts)
            {                
                p.Delete(session, woNumber, JobId, dbContext, isEstimate);
            }
            return true;
        }

        private bool HasDuplicatePartNumbers()
        {
            // True when any part number occurs more than once, e.g. parts A, B, A.
            return Parts.GroupBy(part => part.PartNumber)
                   .Count(group => group.Count() > 1) > 0;
        }

        /// <summary>
        /// With duplicates a part number cannot identify a row, so the lists are compared position
        /// by position with Part.Matches. A different count or any mismatch replaces every stored
        /// part; equal lists write nothing.
        /// </summary>
        private bool UpdatePartsWithDuplicatePartNumber(Session session, string woNumber, int newJobId, DBContext dbContext, bool isEstimate, Task newTask)
        {
            bool changesFound = Parts.Count != newTask.Parts.Count;

            if (!changesFound)
            {
                for (int i = 0; i < newTask.Parts.Count; i++)
                {
                    if (!Parts[i].Matches(newTask.Parts[i]))
                    {
                        changesFound = true;
                        break;
                    }
                }
            }

            if (!changesFound)
                return false;

            return UpdatePartsReplaceAll(session, woNumber, newJobId, dbContext, isEstimate, newTask);
        }

        private bool UpdatePartsReplaceAll(Session session, string woNumber, int newJobId, DBContext dbContext, bool isEstimate, Task newTask)
        {
            bool changes = RemoveAllParts(session, woNumber, dbContext, isEstimate);
            changes |= AddParts(session, woNumber, newJobId, 1, dbContext, isEstimate, newTask.Parts);
            return changes;
        }

        /// <summary>
        /// Matches stored parts to new ones by part number. Matched parts are updated, renumbered
        /// in stored order and removed from newTask.Parts, so whatever remains there is appended
        /// after them. For example, stored A, B and new B, C delete A, update B at position 1 and
        /// add C at position 2. This call changes the contents of newTask.Parts.
        /// </summary>
        private bool UpdatePartsNoDuplicatePartNumber(Session session, string woNumber, int newJobId, DBContext dbContext, bool isEstimate, Task newTask)
        {
            bool changes = false;
            int newPosition = 1;
            foreach (Part oldPart in Parts)
            {
                Part newPart = newTask.Parts.FirstOrDefault(x => x.PartNumber == oldPart.PartNumber);
                if (newPart == null)
                {
                    oldPart.Delete(session, woNumber, JobId, dbContext, isEstimate);
                    changes |= true;
                }
                else
                {
                    changes |= oldPart.UpdateByPartNumber(session, woNumber, JobId, newJobId, newPart, newPosition++, dbContext, isEstimate);
                    newTask.Parts.Remove(newPart);
                }
            }
            // newPosition already holds the next free position; the post-increment has no further
            // effect.
            changes |= AddParts(session, woNumber, newJobId, newPosition++, dbContext, isEstimate, newTask.Parts);
            return changes;
        }

        /// <summary>
        /// For work orders (not estimates), each part's DropQtyFromInv runs before any rows are
        /// removed. Then the task row and its part rows are deleted inside the caller's
        /// transaction.
        /// </summary>
        public override void Delete(Session session, string woNumber, DBContext dbContext, bool isEstimate)
        {
            session.ValidateAction(SessionCheck.WO_DELETE);
            if (!isEstimate)
            {
                foreach (Part part in Parts)
                {
                    part.DropQtyFromInv(dbContext);
                }
            }
            string taskDelete = "DELETE FROM Tasks WHERE OrderNumber = ? AND TaskID = ?";
            string partsDelete = "DELETE FROM Parts WHERE OrderNumber = ? AND TaskID = ?";
            string[] queries = new string[] { taskDelete, partsDelete };

            foreach (string q in queries)
            {
                using (OleDbCommand cmd = new OleDbCommand(q, dbContext.WOConn, dbContext.WOTrans))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                    cmd.Parameters.AddWithValue("TaskID", JobId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #region Save/Update Helper Methods
        /// <summary>
        /// Checks the five columns the constructor reads, so rows with nulls there can be skipped
        /// before the constructor throws.
        /// </summary>
        public static bool IsValidReader(OleDbDataReader reader)
        {
            return reader["TaskDescription"] != DBNull.Value
                && reader["EstHours"] != DBNull.Value
                && reader["Rate"] != DBNull.Value
                && reader["LaborTaxable"] != DBNull.Value
                && reader["PartGroup"] != DBNull.Value;
        }
        #endregion Save/Update Helper Methods

        /// <summary>
        /// Replaces a retail labor rate with a GARSAVOIniFile rate: W selects WholesaleRate, C
        /// CommercialRate and S SpecialRate. This happens only when priceType is not R and the
        /// current rate equals RetailRate. Returns true only when the rate was switched; an unknown
        /// type is logged and leaves the rate as it was.
        /// </summary>
        private bool SetLaborPricing(string priceType)
        {
            bool result = true;
            if (priceType != "R" && LaborRate == GARSAVOIniFile.RetailRate)
            {
                if (priceType == "W")
                {
                    LaborRate = GARSAVOIniFile.WholesaleRate;
                }
                else if (priceType == "C")
                {
                    LaborRate = GARSAVOIniFile.CommercialRate;
                }
                else if (priceType == "S")
                {
                    LaborRate = GARSAVOIniFile.SpecialRate;
                }
                else
                {
                    log.Error("Invalid price type [" + priceType + "] sent to Task constructor, defaulting to retail rate");
                    result = false;
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Spreads the flat rate minus the labor total across the parts. If labor equals the flat
        /// rate, every part price becomes 0. If labor is higher, only a message is set. Otherwise
        /// each price is scaled by (flat rate minus labor) divided by the current part total.
        /// </summary>
        void SetPartPricing()
        {
            if (_flatRate != 0)
            {
                //get labor amt
                decimal rate = Convert.ToDecimal(LaborRate);
                decimal hours = Convert.ToDecimal(LaborHours);
                decimal laborTotal = rate * hours;

                if (laborTotal == _flatRate)
                {
                    foreach (Part p in Parts)
                    {
                        p.Price = "0";
                    }
                }
                else if (laborTotal > _flatRate)
                {
                    DisplayMsg = "This task was configured to have a flat rate but the labor total is higher than the configured flat rate so part prices were not adjusted.";
                }
                else
                {
                    // Each line is price times quantity, rounded to cents before summing.
                    decimal partTotal = Parts.Sum(p => decimal.Round(decimal.Parse(p.Price) * p.QtyAsDecimal, 2));

                    if (partTotal == 0)
                    {
                        DisplayMsg = "This task has a flat rate, but the total part cost is zero so no part prices were adjusted.";
                        return;
                    }

                    // Example: flat rate 250, rate 100 and hours 1.5 give labor 150 and diff 100.
                    // Three quantity-1 parts at 10 give partTotal 30 and a factor of about 3.3333.
                    decimal diff = _flatRate - laborTotal;
                    decimal percentDiff = diff / partTotal;
                    int bigPartIndex = -1;
                    decimal bigPriceVal = 0;
                    for (int i = 0; i < Parts.Count; i++)
                    {
                        decimal priceVal = decimal.Parse(Parts[i].Price);
                        Parts[i].Price = ((priceVal * percentDiff)).ToString("F");
                        priceVal = decimal.Parse(Parts[i].Price);
                        // Tracks the highest-priced part with quantity exactly 1, the first one
                        // winning ties, to absorb rounding. A change to a multi-quantity part
                        // would move the total by a multiple.
                        if (Parts[i].QtyAsDecimal == 1 && priceVal > bigPriceVal)
                        {
                            bigPartIndex = i;
                            bigPriceVal = priceVal;
                        }
                    }
                    partTotal = Parts.Sum(p => decimal.Round(decimal.Parse(p.Price) * p.QtyAsDecimal, 2));
                    // In the example each part becomes 33.33, for a total of 99.99. The first part
                    // then gets 33.33 + 0.01 = 33.34, and the parts sum to exactly 100. With no
                    // quantity-1 part the gap stays and a message explains it.
                    if (partTotal != diff)
                    {
                        if (bigPartIndex > -1)
                        {
                            Parts[bigPartIndex].Price = (bigPriceVal + (diff - partTotal)).ToString("F");
                        }
                        else
                        {
                            DisplayMsg = "We were unable to match your flat rate exactly due to rounding.  You can edit a part or the labor amount to adjust the total accordingly.";
                        }
                    }
                }
            }
        }
    }
}
