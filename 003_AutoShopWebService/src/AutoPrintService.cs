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
            throw new NotSupportedException("Work order printing is not supported by this service.");
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "processinspection")]
        public int ProcessInspection(string woNumber, string cmd, int inspectionNumber, string emailAddress, string emailText)
        {
            throw new NotSupportedException("Inspection printing is not supported by this service.");
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "checkstatus")]
        public string CheckStatus(string woNumber)
        {
            throw new NotSupportedException("Print status is not supported by this service.");
        }
    } // end class
} // end namespace
