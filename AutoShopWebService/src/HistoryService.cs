using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.OleDb;
using System.Data;
using System.ServiceModel.Activation;

namespace AutoShopWebService
{
    public class HistoryService : IHistoryService
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(HistoryService));

        /// <summary>
        /// Given a vehicle ID, returns a list of work order and recommendation (history) items.
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <returns></returns>
        [WebInvoke( Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "history")]
        public List<HistoryItem> GetHistory(string vehicleId)
        {
            Session.Validate();

            List<HistoryItem> historySummary = new List<HistoryItem>();
            if (String.IsNullOrEmpty(vehicleId) || vehicleId == Globals.New7CharObjectId)
            {
                return historySummary;
            }

            WorkOrderDBWorker woWorker = new WorkOrderDBWorker();

            historySummary.AddRange(woWorker.GetOpenWorkOrders(vehicleId));
            historySummary.AddRange(woWorker.GetClosedWorkOrders(vehicleId, historySummary.Count));

            // Recommendations
            GetFreeformRecommendation(vehicleId, historySummary);
            GetStandardizedRecommendations(vehicleId, historySummary);

            // populate all work orders with jobs
            foreach (WorkOrder wo in historySummary.OfType<WorkOrder>())
            {
                wo.PopulateJobs(false);
            }

            //sort list by date descending
            return historySummary.OrderByDescending(x => x.Date).ToList();
        }

        /// <summary>
        /// Fills the passed-in History List with Recommendation instances built with data represented in
        /// the History table that has a due date in the next 21 days.
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <param name="historySummary"></param>
        private void GetStandardizedRecommendations(string vehicleId, List<HistoryItem> historySummary)
        {
            // get data from History table with a due date in the near future
            string connString = DataSetup.AutoShopConnString;

            string strSQL = "SELECT h.AutoID, h.ServiceNo, h.ReminderDate, h.LastDate, h.DueDate, s.ServiceNo, s.ServiceDesc "
                + "FROM History h INNER JOIN Services s ON h.ServiceNo = s.ServiceNo "
                + "WHERE h.AutoID = ? AND h.DueDate < ?";


            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(strSQL, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("h.AutoID", vehicleId);
                    cmd.Parameters.AddWithValue("h.DueDate", DateTime.Now.AddDays(21).ToString());

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        Recommendation rec;
                        while (rdr.Read())
                        {
                            rec = new Recommendation(rdr);
                            historySummary.Add(rec);
                        }
                    }
                }
            } // close using
        }

        /// <summary>
        /// Fills the passed-in History List with Recommendation instances built with data represented in
        /// the Recommendations field in the Automobile table.
        /// </summary>
        /// <param name="vehicleId"></param>
        /// <param name="historySummary"></param>
        private void GetFreeformRecommendation(string vehicleId, List<HistoryItem> historySummary)
        {
            // get the free-form recommendations from the Automobile table
            string connString = DataSetup.AutoShopConnString;

            string strSQL = "SELECT AutoID, Recommendations FROM Automobile WHERE AutoID = ? AND Recommendations IS NOT NULL";

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                using (OleDbCommand cmd = new OleDbCommand(strSQL, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("AutoID", vehicleId);

                    using (OleDbDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read() && ((string)rdr["Recommendations"]).Trim() != "")
                        {
                            Recommendation rec = new Recommendation(((string)rdr["Recommendations"]).Trim());
                            historySummary.Add(rec);
                        }
                    }
                }
            } // close using
        }
        
    } // end class
} // end namespace
