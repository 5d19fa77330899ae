/*
 * Represents a part line on a work order or estimate, along with its inventory item. It keeps the
 * Parts, Inventory and premium order tables in step when a part is added, changed or removed.
 * Write methods run on the connections and transactions carried by DBContext. Inventory updates,
 * and premium deletes whose row is found, first queue a command that restores the prior values in
 * DBContext's rollback lists. Non-estimate saves, updates and deletes shift inventory stock
 * through UpdateInventory. The static lookups open their own shop connection, build one joined
 * inventory query with a price column chosen from the price type, and map each row through the
 * three-argument constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Runtime.Serialization;

namespace AutoShopWebService
{
    [DataContract]
    public class Part
    {
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string Cost { get; set; }
        [DataMember] public string Price { get; set; }
// ReSharper disable once InconsistentNaming
        [DataMember] public string Qty { get { return Convert.ToString(QtyAsDecimal); } set { QtyAsDecimal = Convert.ToDecimal(value); } }
        /// <summary>
        /// Holds the actual quantity. The serialized Qty string above only formats and parses this
        /// value, so setting Qty to "2.5" stores 2.5.
        /// </summary>
        public decimal QtyAsDecimal { get; set; }
        [DataMember] public string PartCondition { get; set; }
        [DataMember] public decimal HazWaste { get; set; }
        [DataMember] public string PartBrand { get; set; }
        [DataMember] public bool Taxable { get; set; }
        [DataMember] public string SuppID { get; set; }
        [DataMember] public bool NonInventory { get; set; }
        [DataMember] public int SuggList { get; set; }
        [DataMember] public int DeptID { get; set; }

        [DataMember] public Vendor LinkedVendor { get; set; }
        [DataMember] public Department LinkedDepartment { get; set; }

        [DataMember] public int PremiumId { get; set; } //ex. "2" is from Epicor, "23" is record #23 from Epicor
        [DataMember] public int HazWasteType { get; set; }

        /// <summary>
        /// Builds a part from a saved work-order Parts row. Null Quantity, HazWaste, HazWasteType
        /// and SuggList become 0, and a null SuppID falls back to the company vendor id. PartNo,
        /// PartCondition, PartBrand, NonInventory and Taxable are cast directly.
        /// </summary>
        public Part(OleDbDataReader reader)
        {
            PartNumber = (string)reader["PartNo"];
            Description = reader["PartDesc"] as string;
            NonInventory = (bool)reader["NonInventory"];
            QtyAsDecimal = reader["Quantity"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Quantity"]);
            PartCondition = (string)reader["PartCondition"];
            PartBrand = (string)reader["PartBrand"];
            Price = Convert.ToString(reader["UnitPrice"]);
            Cost = Convert.ToString(reader["Cost"]);
            HazWaste = reader["HazWaste"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["HazWaste"]);
            HazWasteType = reader["HazWasteType"] == DBNull.Value ? 0 : Convert.ToInt32(reader["HazWasteType"]);
            Taxable = (bool)reader["Taxable"];
            SuppID = reader["SuppID"] == DBNull.Value ? Globals.CompanyVendorId : (string)reader["SuppID"];
            SuggList = reader["SuggList"] == DBNull.Value ? 0 : Convert.ToInt32(reader["SuggList"]);

            // DeptID and PremiumID may or may not be in the reader, so the columns are scanned
            // from the last one back and each match is read by name. The first match of either
            // name sets the flag, and the second match ends the scan. With both present, both are
            // read and the loop stops. With neither present, both stay 0.
            var skipOneRedundant = false;
            for (var i = reader.FieldCount - 1; i >= 0; i--)
            {
                if (reader.GetName(i) == "DeptID")
                {
                    DeptID = reader["DeptID"] == DBNull.Value ? 0 : Convert.ToInt32(reader["DeptID"]);
                    if (skipOneRedundant) break;
                    skipOneRedundant = true;
                }
                else if (reader.GetName(i) == "PremiumID")
                {
                    PremiumId = reader["PremiumID"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PremiumID"]);
                    if (skipOneRedundant) break;
                    skipOneRedundant = true;
                }
            }

            // Vendor and department are looked up by the ids just read, so these lookups see the
            // fallback values when the columns were null.
            LinkedVendor = Vendor.GetVendorById(SuppID);
            LinkedDepartment = Department.GetDepartmentById(DeptID, true);
        }

        /// <summary>
        /// Builds a part from an inventory row shaped by GetSelectCmd, where priceField names the
        /// price column chosen there. The quantity is read only when inclQty is true; otherwise it
        /// stays 0.
        /// </summary>
        public Part(OleDbDataReader reader, string priceField, bool inclQty)
        {
            PartNumber = (string)reader["InvPartNo"];
            Description = reader["InvPartDesc"] as string;
            Price = Convert.ToString(reader[priceField]);
            if (inclQty) {
                QtyAsDecimal = reader["Quantity"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Quantity"]);
            }
            NonInventory = false;
            PartBrand = (string)reader["InvBrand"];
            PartCondition = (string)reader["InvCondition"];
            Cost = Convert.ToString(reader["InvAvgCost"]);
            Price = Convert.ToString(reader[priceField]);
            SuppID = (string)reader["i.SuppID"];
            HazWaste = reader["HazWaste"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["HazWaste"]);
            // The hazardous-waste type comes from the ini settings rather than from the row.
            HazWasteType = GARSAVOIniFile.HazWasteType;
            Taxable = (bool)reader["Taxable"];
            SuggList = reader["InvSuggList"] == DBNull.Value ? 0 : Convert.ToInt32(reader["InvSuggList"]);
            // The department object is built only when the joined department row exists. Otherwise
            // DeptID stays 0 and LinkedDepartment stays null.
            if (reader["DeptID"] != DBNull.Value && reader["DeptName"] != DBNull.Value)
            {
                DeptID = Convert.ToInt32(reader["DeptID"]);
                LinkedDepartment = new Department(reader);
            }

            // The vendor is built from the joined supplier columns of the same row, not by a
            // separate lookup.
            LinkedVendor = Vendor.VendorFromReader(reader);
        }

        /// <summary>
        /// Only the part number and the formatted quantity are compared, so price and description
        /// differences still count as a match. A null argument returns false.
        /// </summary>
        public bool Matches(Part part)
        {
            if (part == null) return false;
            if (part.PartNumber == null || part.Qty == null) return false;

            return part.PartNumber == PartNumber && part.Qty == Qty;
        }

        /// <summary>
        /// Inserts a new Parts row inside the work-order transaction. For non-estimates it then
        /// takes the quantity out of inventory, so a quantity of 3 against stock of 10 leaves 7.
        /// NonInventory and Archive are written as literal 0, and a null brand is stored as
        /// "Brand".
        /// </summary>
        public void SaveNew(Session session, string newWONumber, int newJobId, int position, int hazWasteType, DBContext dbContext, bool isEstimate)
        { //we are creating a part where none existed before
            session.ValidateAction(Globals.WritePermission);
            // Must run before the parameters are bound, because it swaps in the linked vendor and
            // department ids, truncates the text and rounds the quantity that gets inserted.
            PrepareForSave();

            const string cmdText = "INSERT INTO Parts (OrderNumber,TaskID,PartNo,PartDesc,PartCondition,PartBrand,Quantity,UnitPrice,Cost,HazWaste,Taxable,\r\n" +
                                "                                SuppID,NonInventory,Archive,SuggList,HazWasteType,DeptID,[Position]) \r\n" +
                                "                                VALUES (?,?,?,?,?,?,?,?,?,?,?,?,0,0,?,?,?,?)";
            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                // OleDb binds ? placeholders by position, not by name, so these additions must
                // follow the column order of the VALUES list.
                cmd.Parameters.AddWithValue("OrderNumber", newWONumber);
                cmd.Parameters.AddWithValue("TaskID", newJobId);
                cmd.Parameters.AddWithValue("PartNo", PartNumber);
                cmd.Parameters.AddWithValue("PartDesc", Description);
                cmd.Parameters.AddWithValue("PartCondition", PartCondition);
                cmd.Parameters.AddWithValue("PartBrand", PartBrand ?? "Brand");
                cmd.Parameters.AddWithValue("Quantity", Qty);
                cmd.Parameters.AddWithValue("UnitPrice", Price);
                cmd.Parameters.AddWithValue("Cost", Cost);
                cmd.Parameters.AddWithValue("HazWaste", HazWaste);
                cmd.Parameters.AddWithValue("Taxable", Taxable);
                cmd.Parameters.AddWithValue("SuppID", SuppID);
                cmd.Parameters.AddWithValue("SuggList", SuggList);
                cmd.Parameters.AddWithValue("HazWasteType", hazWasteType);
                cmd.Parameters.AddWithValue("DeptID", DeptID);
                cmd.Parameters.AddWithValue("[Position]", position);

                cmd.ExecuteNonQuery();
            }

            if (!isEstimate) {
                UpdateInventory(QtyAsDecimal, dbContext);
            }
        }

        /// <summary>
        /// Rewrites an existing part row, found by work order, old job id and this part's number,
        /// using the values in newPart, and moves it to newJobId. Returns true when a row was
        /// modified.
        /// </summary>
        public bool UpdateByPartNumber(Session session, string woNumber, int jobId, int newJobId, Part newPart, int position, DBContext dbContext, bool isEstimate)
        { //the part number can't change, we use it to find the part in the DB
            session.ValidateAction(Globals.WritePermission);
            PrepareForSave();

            var cmdText = "UPDATE Parts SET TaskID = ?, PartDesc = ?, PartCondition = ?, Quantity = ?, UnitPrice = ?, Cost = ?, HazWaste = ?, Taxable = ?, SuppID = ?, DeptID = ?, [Position] = ? \r\n" +
                            "                            WHERE OrderNumber = ? AND TaskID = ? AND PartNo = ?";
            // When the job is unchanged, the extra clause lets the UPDATE touch the row only if
            // some field differs, so an identical save returns false.
            if (newJobId == jobId) { //if we aren't changing jobs, don't update the fields unless changed
                cmdText += "AND (PartDesc <> ? OR PartCondition <> ? OR Quantity <> ? OR UnitPrice <> ? OR Cost <> ? OR HazWaste <> ? OR Taxable <> ? OR SuppID <> ? OR DeptID <> ? OR [Position] <> ?)";
            }
            //if we are editing qty, we must process the changes
            if (!isEstimate) {
                // The stored quantity has to be read with the old job id before the UPDATE moves
                // the row. Stock then moves by the difference: stored 2 and new 5 takes 3 more
                // out, while new 1 puts 1 back.
                var curPartQty = GetCurrentQty(woNumber, jobId, dbContext);
                UpdateInventory(newPart.QtyAsDecimal - curPartQty, dbContext);
            }
            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                cmd.Parameters.AddWithValue("TaskID", newJobId);
                cmd.Parameters.AddWithValue("PartDesc", newPart.Description);
                cmd.Parameters.AddWithValue("PartCondition", newPart.PartCondition);
                cmd.Parameters.AddWithValue("Quantity", newPart.Qty);
                cmd.Parameters.AddWithValue("UnitPrice", newPart.Price);
                cmd.Parameters.AddWithValue("Cost", newPart.Cost);
                cmd.Parameters.AddWithValue("HazWaste", newPart.HazWaste);
                cmd.Parameters.AddWithValue("Taxable", newPart.Taxable);
                cmd.Parameters.AddWithValue("SuppID", newPart.SuppID);
                cmd.Parameters.AddWithValue("DeptID", newPart.DeptID);
                cmd.Parameters.AddWithValue("[Position]", position);

                // These fill the WHERE keys and come after the SET values because placeholders
                // bind in order. The row is found by this part's number, so newPart's number is
                // never written. The block below repeats the SET values for the inequality test.
                cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                cmd.Parameters.AddWithValue("TaskID", jobId);
                cmd.Parameters.AddWithValue("PartNo", PartNumber);
                if (newJobId == jobId) {
                    cmd.Parameters.AddWithValue("PartDesc", newPart.Description);
                    cmd.Parameters.AddWithValue("PartCondition", newPart.PartCondition);
                    cmd.Parameters.AddWithValue("Quantity", newPart.Qty);
                    cmd.Parameters.AddWithValue("UnitPrice", newPart.Price);
                    cmd.Parameters.AddWithValue("Cost", newPart.Cost);
                    cmd.Parameters.AddWithValue("HazWaste", newPart.HazWaste);
                    cmd.Parameters.AddWithValue("Taxable", newPart.Taxable);
                    cmd.Parameters.AddWithValue("SuppID", newPart.SuppID);
                    cmd.Parameters.AddWithValue("DeptID", newPart.DeptID);
                    cmd.Parameters.AddWithValue("[Position]", position);
                }

                return cmd.ExecuteNonQuery() > 0; //true if we modified something
            }
        }

        /// <summary>
        /// Removes this part's row from the given work order and job. For non-estimates it puts the
        /// quantity back into stock, and when PremiumId is above 10 it also removes the premium
        /// order row.
        /// </summary>
        public void Delete(Session session, string woNumber, int jobId, DBContext dbContext, bool isEstimate)
        {
            session.ValidateAction(Globals.DeletePermission);

            const string cmdText = "DELETE FROM Parts WHERE OrderNumber = ? AND TaskID = ? AND PartNo = ?";

            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                cmd.Parameters.AddWithValue("TaskID", jobId);
                cmd.Parameters.AddWithValue("PartNo", PartNumber);
                cmd.ExecuteNonQuery();
            }

            //the removed quantity goes back into inventory
            if (!isEstimate) {
                UpdateInventory(-QtyAsDecimal, dbContext);
            }
            if (PremiumId > 10) {
                DeleteFromPremiumInterfaceTable(dbContext);
            }
        }

        /// <summary>
        /// Passes the negated quantity, so stock rises by QtyAsDecimal, the same adjustment Delete
        /// applies.
        /// </summary>
        public void DropQtyFromInv(DBContext dbContext)
        { //this is used when changing a part from check out the warehouse to customer-pay parts or something
            UpdateInventory(-QtyAsDecimal, dbContext);
        }

        /// <summary>
        /// Returns 0 when no saved row matches or the stored quantity is null, so a part not yet
        /// saved counts as nothing already taken.
        /// </summary>
        private decimal GetCurrentQty(string woNumber, int jobId, DBContext dbContext)
        { //Gets the current quantity in the Parts table for an already-saved part
            const string cmdText = "SELECT Quantity FROM Parts WHERE OrderNumber = ? AND TaskID = ? AND PartNo = ?";

            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                cmd.Parameters.AddWithValue("TaskID", jobId);
                cmd.Parameters.AddWithValue("PartNo", PartNumber);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? (reader["Quantity"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Quantity"])) : 0;

                }
            }
        }

        /// <summary>
        /// Moves Inventory stock by the change in quantity used: new stock is current stock minus
        /// the change, so 10 with a change of 3 gives 7, and a change of -2 gives 12. A zero
        /// change, or a part number with no Inventory row, leaves everything untouched.
        /// </summary>
        public void UpdateInventory(decimal changeInQtyBeingUsed, DBContext dbContext) {
            decimal curQty;
            int partEdit = 0;
            if (changeInQtyBeingUsed == 0)
                return;
            {

                const string selectCmdText = "SELECT InvStock, PartEdit FROM Inventory WHERE InvPartNo = ?";
                using (var cmd = new OleDbCommand(selectCmdText, dbContext.ShopConn, dbContext.ShopTrans))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("InvPartNo", PartNumber);
                    using (var reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            curQty = reader["InvStock"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["InvStock"]);
                            partEdit = reader["PartEdit"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PartEdit"]);
                        }
                        else {
                            return;
                        }
                    }
                }
            }
            var newQty = curQty - changeInQtyBeingUsed;
            // The prior stock and PartEdit value are queued for restoring before the update runs,
            // so the restoring command holds the values read above.
            AddUpdateRollbackCommand(curQty, partEdit, dbContext);

            // A PartEdit of 1 is raised to 2 along with the stock change; any other value is left
            // as it is.
            var updateCommandString = partEdit == 1 ? "UPDATE Inventory SET InvStock = ?, PartEdit = 2 WHERE InvPartNo = ?" : "UPDATE Inventory SET InvStock = ? WHERE InvPartNo = ?";

            using (var cmd = new OleDbCommand(updateCommandString, dbContext.ShopConn, dbContext.ShopTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("InvStock", newQty);
                cmd.Parameters.AddWithValue("InvPartNo", PartNumber);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The command gets no connection or transaction and is only added to ShopRollbackCommands.
        /// It sets stock back to curQty, and sets PartEdit back to 1 when it was 1.
        /// </summary>
        private void AddUpdateRollbackCommand(decimal curQty, int partEdit, DBContext dbContext)
        {
            var cmdString = partEdit == 1 ? "UPDATE Inventory SET InvStock = ?, PartEdit = 1 WHERE InvPartNo = ?" : "UPDATE Inventory SET InvStock = ? WHERE InvPartNo = ?";

            var rollbackCmd = new OleDbCommand(cmdString);
            rollbackCmd.CommandType = System.Data.CommandType.Text;
            rollbackCmd.Parameters.AddWithValue("InvStock", curQty);
            rollbackCmd.Parameters.AddWithValue("InvPartNo", PartNumber);
            dbContext.ShopRollbackCommands.Add(rollbackCmd);
        }

        /// <summary>
        /// Linked vendor and department take priority over the plain ids. The part number is cut to
        /// 16 characters and the description to 24. The quantity is rounded to one decimal and
        /// written back through Qty, so 2.46 becomes "2.5". Math.Round rounds halves to even, so
        /// 2.25 becomes 2.2.
        /// </summary>
        private void PrepareForSave()
        { //make sure everything will fit into the DB
            if (LinkedVendor != null) { SuppID = LinkedVendor.VendorId; }
            if (LinkedDepartment != null) { DeptID = LinkedDepartment.DeptId; }
            PartNumber = Utils.TruncateString(PartNumber, 16, "Part", "PartNumber");
            Description = Utils.TruncateString(Description, 24, "Part", "PartDescription");
            Qty = Math.Round(QtyAsDecimal, 1).ToString();     //since QTY is a string type in the DB, round it off now
        }

        /// <summary>
        /// The first digit of PremiumId picks the table and the remaining digits give the row ID.
        /// So 223 gives EpicorOrder row 23, and 15 gives CarquestOrder row 5. Any other leading
        /// digit matches no table, and nothing is deleted.
        /// </summary>
        private void DeleteFromPremiumInterfaceTable(DBContext dbContext)
        {
            var premIdVal = PremiumId;
            var tableId = int.Parse(premIdVal.ToString().Substring(0, 1));
            string tableName = null;
            var premId = PremiumId.ToString().Substring(1);
            switch (tableId)
            {
                case 1:
                    tableName = "CarquestOrder";
                    break;
                case 2:
                    tableName = "EpicorOrder";
                    break;
            }

            if (tableName != null)
            {
                // The restoring insert can only be captured while the row still exists, so it is
                // built before the DELETE.
                AddPremiumDeleteCommandRollbackCommand(dbContext, tableName, tableId, premId);

                var cmdText = "DELETE FROM " + tableName + " WHERE ID = ?";
                using (var cmd = new OleDbCommand(cmdText, dbContext.PremConn, dbContext.PremTrans))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.AddWithValue("ID", premId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads the premium row about to be deleted and queues an INSERT that recreates it with
        /// the same ID. If no row is found, nothing is queued.
        /// </summary>
        private void AddPremiumDeleteCommandRollbackCommand(DBContext dbContext, string tableName, int tableId, string premId)
        {
            var selectCmd = GetPremiumSelectCommand(tableName, tableId, premId);
            using (var command = new OleDbCommand(selectCmd, dbContext.PremConn, dbContext.PremTrans))
            {
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var insertCmd = GetPremiumInsertCommand(tableName, tableId, premId);

                        var rollbackCmd = new OleDbCommand(insertCmd);
                        rollbackCmd.CommandType = System.Data.CommandType.Text;
                        // The parameter order is Status, Manufacturer, the XML column for table 2,
                        // then Quan. This matches the placeholders of GetPremiumInsertCommand,
                        // whose ID is written into the text itself.
                        rollbackCmd.Parameters.AddWithValue("Status", reader["Status"]);
                        rollbackCmd.Parameters.AddWithValue("Manufacturer", reader["Manufacturer"]);
                        if (tableId == 2)
                            rollbackCmd.Parameters.AddWithValue("InquiryRequestPartXml", reader["InquiryRequestPartXml"]);
                        rollbackCmd.Parameters.AddWithValue("Quan", reader["Quan"]);

                        dbContext.PremRollbackCommands.Add(rollbackCmd);
                    }
                }
            }
        }

        /// <summary>
        /// For table 1 and ID 5 this yields SELECT Status, Manufacturer,Quan FROM CarquestOrder
        /// WHERE ID = 5. Table 2 adds the InquiryRequestPartXml column.
        /// </summary>
        private string GetPremiumSelectCommand(string tableName, int tableId, string premId)
        {
            var selectCmd = "SELECT Status, Manufacturer,";

            if (tableId == 2)
                selectCmd = selectCmd + "InquiryRequestPartXml,";

            selectCmd = selectCmd + "Quan FROM " + tableName + " WHERE ID = " + premId; 

            return selectCmd;
        }

        /// <summary>
        /// For table 2 and ID 23 this yields INSERT INTO EpicorOrder (Status, Manufacturer,
        /// ID,InquiryRequestPartXml,Quan) VALUES (?,?,23,?,?). Table 1 drops the XML column and one
        /// placeholder.
        /// </summary>
        private string GetPremiumInsertCommand(string tableName, int tableId, string premId)
        {
            var insertCmd = "INSERT INTO " + tableName + " (Status, Manufacturer, ID,";

            if (tableId == 2)
                insertCmd = insertCmd + "InquiryRequestPartXml,";

            insertCmd = insertCmd + "Quan) VALUES (?,?," + premId + ",?";

            if (tableId == 2)
                insertCmd = insertCmd + ",?";

            insertCmd = insertCmd + ")";

            return insertCmd;
        }

        /// <summary>
        /// Searches inventory for the text anywhere in the part number or description, on its own
        /// connection outside any DBContext transaction. A null or empty search returns an empty
        /// list. At most 26 parts are returned, and quantity is not read.
        /// </summary>
        public static List<Part> GetParts(string searchString, string priceType)
        {
            var parts = new List<Part>();

            if (String.IsNullOrEmpty(searchString)) { return parts; }

            var matchStrCmdEnd = " WHERE i.InvPartNo LIKE ? OR i.InvPartDesc LIKE ?";
            string priceField;

            var sqlSelectCmd = GetSelectCmd(priceType, matchStrCmdEnd, out priceField);

            using (var conn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (var cmd = new OleDbCommand(sqlSelectCmd, conn))
                {
                    cmd.Parameters.AddWithValue("InvPartNo", "%" + searchString + "%");
                    cmd.Parameters.AddWithValue("InvPartDesc", "%" + searchString + "%");
                    cmd.CommandType = System.Data.CommandType.Text;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read() && parts.Count < 26)
                        {
                            var part = new Part(reader, priceField, false);
                            parts.Add(part);
                        }
                    }
                }
            }

            return parts;
        }

        /// <summary>
        /// Finds one inventory part by exact number on its own connection. Returns the first row,
        /// or null when the number is empty or not found.
        /// </summary>
        public static Part GetPartByNumber(string partNumber, string priceType)
        {
            if (String.IsNullOrEmpty(partNumber)) { return null; }

            string priceField;
            var matchStrCmdEnd = " WHERE InvPartNo = ?";
            var sqlSelectCmd = GetSelectCmd(priceType, matchStrCmdEnd, out priceField);

            using (var conn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
                conn.Open();
                using (var cmd = new OleDbCommand(sqlSelectCmd, conn))
                {
                    cmd.Parameters.AddWithValue("InvPartNo", partNumber);
                    cmd.CommandType = System.Data.CommandType.Text;

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) { return new Part(reader, priceField, false); }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only the first letter of the price type counts. "W", "S" and "C" each pick their own
        /// price column, so "Wholesale" gives InvPriceW; any other letter gives InvPrice.
        /// </summary>
        public static string GetPriceField(string priceType)
        {
            if (priceType.Length > 1) { priceType = priceType.Substring(0, 1); }

            return priceType == "W" ? "InvPriceW" : priceType == "S" ? "InvPriceS" : priceType == "C" ? "InvPriceC" : "InvPrice";
        }

        /// <summary>
        /// Builds one query for both lookups. The chosen price column is spliced in after i., and
        /// departments and suppliers are left-joined so parts without them still come back. The
        /// supplier columns feed Vendor.VendorFromReader. priceField is passed back so the
        /// constructor reads the same column.
        /// </summary>
        private static string GetSelectCmd(string priceType, string cmdEnd, out string priceField)
        {
            var cmdBegin = "SELECT i.InvBrand, i.InvCondition, i.InvPartNo, i.InvPartDesc, i.InvAvgCost, i.";
            priceField = GetPriceField(priceType);
            var cmdMiddle = ", i.SuppID, i.HazWaste, i.Taxable, i.InvSuggList, i.DeptID,\r\n" +
                                "                                d.DeptID AS DeptID, d.DeptName,\r\n" +
                                "                                s.SupplierName, s.SuppID AS SuppID, s.Address1, s.Address2, s.City, s.State, s.Zip, s.Phone, s.Contact, s.FAX, s.Comments, s.AcctNo, s.CustID\r\n" +
                                "                                FROM (Inventory i\r\n" +
                                "                                LEFT OUTER JOIN Departments d on d.DeptID = i.DeptID)\r\n" +
                                "                                LEFT OUTER JOIN Supplier s on s.SuppID = i.SuppID";

            return cmdBegin + priceField + cmdMiddle + cmdEnd;
        }
    }
}
