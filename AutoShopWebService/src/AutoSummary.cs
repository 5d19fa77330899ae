/*
 * Builds short vehicle summaries: one from a reader row, with year, make and model joined by
 * spaces, and two fixed placeholders for a vehicle that is not fully configured or is unknown.
 */
using System.Data.OleDb;
using System.ServiceModel;

namespace AutoShopWebService
{
    public class AutoSummary
    {
        public string AutoID { get; private set; }
        public string FullVehicleDescription { get; private set; }

        private AutoSummary()
        {

        }
        public AutoSummary(OleDbDataReader reader)
        {
            this.AutoID = (string)reader["AutoID"];
            // A DBNull year becomes null through as and adds nothing, which leaves a leading space
            // before the make.
            this.FullVehicleDescription = (reader["AutoYear"] as string) + " " + reader["AutoMake"] + " " + reader["AutoModel"];
        }

        internal static AutoSummary GetEmptyAutoSummary()
        {
            return new AutoSummary() { AutoID = Globals.New7CharObjectId, FullVehicleDescription = "Vehicle not fully configured" };
        }

        internal static AutoSummary GetErrorAutoSummary()
        {
            return new AutoSummary() { AutoID = "", FullVehicleDescription = "*Vehicle Unknown*" };
        }
    }

}
