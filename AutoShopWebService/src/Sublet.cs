/*
 * Represents a sublet job stored in the Subs table, with its vendor, price and cost. It builds
 * from either a standard-job row or a saved Subs row. It overrides Save, Update and Delete to
 * write Subs rows inside the work-order transaction of DBContext after a permission check.
 * Truncation, line-break fixes and a default tax flag are applied through PrepareInfoForSave
 * before each insert or update.
 */
using System;
using System.Data.OleDb;
using System.Runtime.Serialization;

namespace AutoShopWebService
{
    [DataContract]
    public class Sublet: Job
    {
        [DataMember]
        public decimal Price { get; set; }

        [DataMember]
        public decimal Cost { get; set; }

        [DataMember]
        public string SuppID { get; set; }

        [DataMember]
        public Vendor LinkedVendor { get; set; }

        /// <summary>
        /// With std set, the row is a standard-job record: EstHours is read as Cost, Rate as Price,
        /// and the boolean LaborTaxable becomes "L" or "N". In that case the vendor comes from the
        /// row's own columns. Otherwise the row is a Subs record whose columns match what Save
        /// writes, and the vendor is looked up by SuppID. Null amounts become 0.
        /// </summary>
        public Sublet(OleDbDataReader reader, bool std) : base(reader)
        {
            if (std) {
                Name = reader["TaskDescription"] as string;
                Cost = reader["EstHours"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["EstHours"]);
                Price = reader["Rate"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Rate"]);
                LaborTaxable = (bool)reader["LaborTaxable"] ? "L" : "N";
                SuppID = (string)reader["VendID"];
                LinkedVendor = Vendor.VendorFromReader(reader);
            }
            else {
                SuppID = (string)reader["SuppID"];
                Name = reader["Description"] as string;
                Price = reader["Amount"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Amount"]);
                Cost = reader["Cost"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Cost"]);
                LaborTaxable = reader["Tax"] as string;
                LinkedVendor = Vendor.GetVendorById(SuppID);
            }
        }

        public override void Save(Session session, string newWONumber, int newJobId, DBContext dbContext, bool isEstimate)
        {
            // Write permission is checked for both inserts and updates; deletes check delete permission.
            session.ValidateAction(Globals.WritePermission);

            // Truncates Name, normalizes line breaks and fills a missing tax flag before the
            // values are bound.
            PrepareInfoForSave();
            const string cmdText = "INSERT INTO Subs (OrderNumber,SuppID,Description,Amount,TaskID,DetailedDesc,ServiceNo,Status,Cost,Archive,Tax)\r\n" +
                                            "                                            VALUES (?,?,?,?,?,?,?,?,?,0,?)";

            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;

                cmd.Parameters.AddWithValue("OrderNumber", newWONumber);
                // A linked vendor's id takes priority over SuppID. Status is 0 for estimates and 1
                // otherwise, and Archive is inserted as literal 0.
                cmd.Parameters.AddWithValue("SuppID", LinkedVendor == null ? SuppID : LinkedVendor.VendorId);
                cmd.Parameters.AddWithValue("Description", Name);
                cmd.Parameters.AddWithValue("Amount", Price);
                cmd.Parameters.AddWithValue("TaskID", newJobId);
                cmd.Parameters.AddWithValue("DetailedDesc", DetailedDesc ?? "");
                cmd.Parameters.AddWithValue("ServiceNo", ServiceNo);
                cmd.Parameters.AddWithValue("Status", isEstimate ? "0" : "1");
                cmd.Parameters.AddWithValue("Cost", Cost);
                cmd.Parameters.AddWithValue("Tax", LaborTaxable);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes newJob's values into the Subs row and moves it to newJobId; newJob must be a
        /// Sublet or the cast throws. The row is found by work order and newSublet.JobId. When the
        /// job id is unchanged, the added inequality clause means a save with no differences
        /// touches no row and returns false.
        /// </summary>
        public override bool Update(Session session, string woNumber, Job newJob, int newJobId, DBContext dbContext, bool isEstimate = false)
        {
            var hasChangedSublet = false;

            session.ValidateAction(Globals.WritePermission);

            var newSublet = (Sublet)newJob;
            // The defaults are applied to the incoming sublet because its values are the ones
            // written.
            newSublet.PrepareInfoForSave();

            var cmdText = "UPDATE Subs SET SuppID = ?, Description = ?, Amount = ?, TaskID = ?, DetailedDesc = ?, Cost = ?, Tax = ? WHERE OrderNumber = ? AND TaskID = ?";
            if (newJobId == JobId) {
                cmdText += " AND (SuppID <> ? OR Description <> ? OR Amount <> ? OR DetailedDesc <> ? OR Cost <> ? OR Tax <> ?)";
            }

            using (var cmd = new OleDbCommand(cmdText, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.Parameters.AddWithValue("SuppID", newSublet.LinkedVendor == null ? newSublet.SuppID : newSublet.LinkedVendor.VendorId);
                cmd.Parameters.AddWithValue("Description", newSublet.Name);
                cmd.Parameters.AddWithValue("Amount", newSublet.Price);
                cmd.Parameters.AddWithValue("TaskID", newJobId);
                cmd.Parameters.AddWithValue("DetailedDesc", newSublet.DetailedDesc ?? "");
                cmd.Parameters.AddWithValue("Cost", newSublet.Cost);
                cmd.Parameters.AddWithValue("Tax", newSublet.LaborTaxable);
                cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                cmd.Parameters.AddWithValue("TaskID", newSublet.JobId);
                // These six repeat the SET values for the inequality test and must match the
                // order of the added clause.
                if (newJobId == JobId) {
                    cmd.Parameters.AddWithValue("SuppID", newSublet.LinkedVendor == null ? newSublet.SuppID : newSublet.LinkedVendor.VendorId);
                    cmd.Parameters.AddWithValue("Description", newSublet.Name);
                    cmd.Parameters.AddWithValue("Amount", newSublet.Price);
                    cmd.Parameters.AddWithValue("DetailedDesc", newSublet.DetailedDesc ?? "");
                    cmd.Parameters.AddWithValue("Cost", newSublet.Cost);    //just test for these
                    cmd.Parameters.AddWithValue("Tax", newSublet.LaborTaxable);
                }
                hasChangedSublet |= cmd.ExecuteNonQuery() > 0;
            }

            return hasChangedSublet;
        }

        /// <summary>
        /// Deletes every Subs row for this work order that carries this sublet's job id.
        /// </summary>
        public override void Delete(Session session, string woNumber, DBContext dbContext, bool isEstimate = false)
        {
            session.ValidateAction(Globals.DeletePermission);

            const string cmdStr = "DELETE FROM Subs WHERE OrderNumber = ? AND TaskID = ?";

            using (var cmd = new OleDbCommand(cmdStr, dbContext.WOConn, dbContext.WOTrans))
            {
                cmd.CommandType = System.Data.CommandType.Text;
                cmd.Parameters.AddWithValue("OrderNumber", woNumber);
                cmd.Parameters.AddWithValue("TaskID", JobId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// After the base truncation and line-break fixes, an empty tax flag takes the configured
        /// default: "L" when DefLaborTaxable is "-1", otherwise "N".
        /// </summary>
        protected override void PrepareInfoForSave()
        {
            base.PrepareInfoForSave();

            if (String.IsNullOrEmpty(LaborTaxable)) {
                LaborTaxable = GARSAVOIniFile.DefLaborTaxable == "-1" ? "L" : "N";
            }
        }
    }
}
