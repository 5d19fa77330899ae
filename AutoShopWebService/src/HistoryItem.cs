using System;
using System.Data.OleDb;
using System.Runtime.Serialization;

namespace AutoShopWebService
{
    /// <summary>
    /// One entry of a vehicle's history: a work order, an estimate or a recommendation.
    /// </summary>
    [DataContract]
    public class HistoryItem
    {
        [DataMember]
        public string HistoryItemType { get; set; }     //WO, EST, REC

        [DataMember]
        public string Date { get; set; }                //'2013-02-20 00:00:00'
    }

    [DataContract]
    public class Recommendation : HistoryItem
    {
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// A History row joined to its Services row: the service's description, due on DueDate.
        /// </summary>
        public Recommendation(OleDbDataReader reader)
        {
            HistoryItemType = Globals.Recommendation;
            DateTime? dueDate = reader["DueDate"] as DateTime?;
            Date = dueDate.HasValue ? dueDate.Value.ToString(Globals.JsonDateFormat) : String.Empty;
            Description = reader["ServiceDesc"] as string;
        }

        /// <summary>
        /// The free-form recommendations text of the vehicle, which has no date.
        /// </summary>
        public Recommendation(string description)
        {
            HistoryItemType = Globals.Recommendation;
            Date = String.Empty;
            Description = description;
        }
    }
}
