/*
 * Carries one history entry for the mobile client: number, date, status text and type, built from
 * a database row, with customer name and vehicle description added afterwards through
 * AddCustAutoInfo. AutoID and CustID are kept from the row but not serialized, so callers can look
 * up those summaries. The status column chooses the entry type and a status line that includes the
 * relevant date.
 */
using System;
using System.Data.OleDb;
using System.Runtime.Serialization;
using System.Globalization;

namespace AutoShopWebService
{
    [DataContract]
    public class WorkOrderSummary
    {
        [DataMember]
        public string HistoryItemType { get; set; }         //WO, EST, AR, ['PUR' - not implemented]
        [DataMember]
        public string WONumber { get; set; }                //OrderOut
        [DataMember]
        public string Date { get; set; }                    //'2013-02-20 00:00:00'

        [DataMember]
        public string StatusLine { get; set; }              //PPP
        [DataMember]
        public string VehicleDescription { get; set; }      //OME
        [DataMember]
        public string CustomerName { get; set; }     
        public string AutoID { get; private set; }  //not sent in JSON, but needed to get auto info
        public string CustID { get; private set; }  //not sent in JSON, but needed to get cust included

        /// <summary>
        /// Sets only type, number and date; status, vehicle and customer stay null.
        /// </summary>
        public WorkOrderSummary(string historyItemType, string woNumber, string date)
        {
            this.HistoryItemType = historyItemType;
            this.WONumber = woNumber;
            this.Date = date;
        }

        public WorkOrderSummary(OleDbDataReader reader)
        {
            WONumber = (string) reader["OrderNumber"];
            // The as cast yields null for a database null, which becomes an empty Date rather than
            // an error.
            DateTime? dateValue = reader["EstWODate"] as DateTime?;
            Date = (dateValue == null) ? string.Empty : ((DateTime) dateValue).ToString(Globals.JsonDateFormat);
            AutoID = (string) reader["AutoID"];
            CustID = (string) reader["CustID"];

            //requested by WinMobile that content be assembled here
            SetStatusLineAndHistoryType(reader);
        }
        /// <summary>
        /// Must run before serialization for CustomerName and VehicleDescription to be filled.
        /// </summary>
        public void AddCustAutoInfo(AutoSummary autoSummary, CustomerSummary custSummary)
        {
            this.CustomerName = custSummary.CustomerName;
            this.VehicleDescription = autoSummary.FullVehicleDescription;  
        }

        private void SetStatusLineAndHistoryType(OleDbDataReader reader)
        {
            // Defaults to work order; only status 0 makes it an estimate. Statuses outside 0 to 4
            // leave StatusLine null.
            this.HistoryItemType = Globals.WorkOrder;
            string historyType = (string)reader["Status"];
            if (historyType == "0")
            {
                StatusLine = "Estimate";
                HistoryItemType = Globals.Estimate;
            }
            else
            if (historyType == "1")
            {
                DateTime? startDate = (reader["StartDate"] as DateTime?);
                // Unset start dates, including either default date, show Not Started.
                if (Utils.IsDateSet(startDate) == false)
                {
                    StatusLine = "Not Started";
                }
                else
                {
                    StatusLine = "Scheduled: " + ((DateTime)startDate).ToString(Globals.DateFormat_WOList);
                }
            }
            else
            if (historyType == "2")
            {
                DateTime? startDate = (reader["StartDate"] as DateTime?);
                // Without a start date the line reads Started: plus the promised date when set; a
                // set start date shows Scheduled: instead.
                if (Utils.IsDateSet(startDate) == false)
                {
                    StatusLine = "Started:";
                    DateTime? promiseDate = (reader["PromisedDate"] as DateTime?);
                    if (Utils.IsDateSet(promiseDate))
                    {
                        StatusLine += " " + ((DateTime)promiseDate).ToString(Globals.DateFormat_WOList);
                    } 
                }
                else
                {
                    StatusLine = "Scheduled: " + ((DateTime) startDate).ToString(Globals.DateFormat_WOList);
                }
            }
            else
            if (historyType == "3")
            {
                StatusLine = "Completed:";
                DateTime? completeDate = (reader["CompleteDate"] as DateTime?);
                if (Utils.IsDateSet(completeDate))
                {
                    StatusLine += " " + ((DateTime) completeDate).ToString(Globals.DateFormat_WOList);
                }
            }
            else
            if (historyType == "4")
            {
                // A paid date on the fixed day checked here means on account and ends the method
                // before the total is read.
                DateTime? paidDate = (reader["PaidDate"] as DateTime?);
                if (paidDate != null)
                {
                    DateTime dt = (DateTime) paidDate;
                    if (dt.Date == DateTime.ParseExact("07/10/1961","MM/dd/yyyy", CultureInfo.InvariantCulture).Date)
                    {
                        StatusLine = "*On Acct*";
                        return;
                    }
                }
                // A null total leaves an empty status line, a zero total shows Zero Total, and
                // otherwise Paid: is followed by the paid date when it is set.
                if (reader["Total"] != DBNull.Value)
                {
                    decimal woTotal = Convert.ToDecimal(reader["Total"]);
                    if (woTotal == 0)
                    {
                        StatusLine = "Zero Total";
                    }
                    else
                    {
                        StatusLine = "Paid:";
                        if (Utils.IsDateSet(paidDate))
                        {
                            StatusLine = "Paid: " + ((DateTime)paidDate).ToString(Globals.DateFormat_WOList);
                        }
                    }
                }
                else
                {
                    StatusLine = "";
                }
            }
        }
    }
}
