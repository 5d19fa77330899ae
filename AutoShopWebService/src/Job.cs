/*
 * Holds the shared data of a work-order job, filled from a database row and carried over a data
 * contract. Subclasses such as Sublet override Save, Update and Delete, and call
 * PrepareInfoForSave before they write.
 */
using System;
using System.Data.OleDb;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Web.Security;
using log4net;

namespace AutoShopWebService
{
    [DataContract]
    public class Job
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Job));

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int JobId { get; set; }

        [DataMember]
        public string DetailedDesc { get; set; }

        [DataMember] public int ServiceNo { get; set; }

        [DataMember] public string LaborTaxable { get; set; }

        [DataMember]
        public WorkOrderSummary SrcWorkOrderSummary { get; set; }

        /// <summary>
        /// Reads only the task id, detailed description and service number, and a null ServiceNo
        /// becomes 0. Name is left for subclasses to fill from their own columns.
        /// </summary>
        public Job(OleDbDataReader reader)
        {
            JobId = Convert.ToInt32(reader["TaskID"]);
            DetailedDesc = reader["DetailedDesc"] as string;
            ServiceNo = reader["ServiceNo"] == DBNull.Value ? 0 : Convert.ToInt32(reader["ServiceNo"]);
        }

        protected virtual void PrepareInfoForSave()
        { //for Job type, truncate the name to 32 characters, which is the max defined for the field
            if (Name.Length > 32)
            {
                log.Error("Truncating job name [" + Name + "]");
                Name = Name.Substring(0, 32);
            }

            // Two passes turn every line break into CRLF. First each \n without a \r before it
            // gets one, then each \r without a \n after it gets one, so a\nb\rc becomes
            // a\r\nb\r\nc and existing pairs stay as they are.
            if (!string.IsNullOrEmpty(DetailedDesc))
            { // make sure the details contain proper crlf combos

// ReSharper disable RedundantStringFormatCall
                var t = Regex.Replace(DetailedDesc, "(?<!\r)\n", "\r\n");
                DetailedDesc = Regex.Replace(t, "\r(?!\n)", "\r\n");
// ReSharper restore RedundantStringFormatCall
            }
        }

        /// <summary>
        /// The base versions write nothing, and Update reports no change.
        /// </summary>
        public virtual void Save(Session session, string newWONumber, int newJobId, DBContext dbContext, bool isEstimate) { }
        public virtual bool Update(Session session, string woNumber, Job newJob, int newJobId, DBContext dbContext, bool isEstimate) { return false; }
        public virtual void Delete(Session session, string woNumber, DBContext dbContext, bool isEstimate) { }
    }
}
