/*
 * Exposes three JSON POST endpoints for printing: each one validates the caller's session, then
 * hands the work-order or inspection request to AutoPrinter and returns its result unchanged.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.OleDb;
using System.ServiceModel.Activation;

namespace AutoShopWebService
{
    public class AutoPrintService : IAutoPrintService
    {
        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "processwo")]
        public int ProcessWO(string woNumber, string cmd, string emailAddress, string emailText)
        {
            // Session.Validate runs before the AutoPrinter call, so the print command is reached
            // only after validation returns.
            Session.Validate();
            return AutoPrinter.WriteCmdFile(woNumber, true, cmd, emailAddress, emailText);
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "processinspection")]
        public int ProcessInspection(string woNumber, string cmd, int inspectionNumber, string emailAddress, string emailText)
        {
            Session.Validate();
            // This is the same call as ProcessWO, except that it passes false in place of true and
            // appends the inspection number as an extra argument.
            return AutoPrinter.WriteCmdFile(woNumber, false, cmd, emailAddress, emailText, inspectionNumber);
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "checkstatus")]
        public string CheckStatus(string woNumber)
        {
            Session.Validate();
            // Returns AutoPrinter's status string for the work order as it is.
            return AutoPrinter.CheckStatus(woNumber);
        }
    } // end class
} // end namespace
