// Stand-in for WCF's WebFaultException<T> (System.ServiceModel.Web), which Mono lacks. The web host
// stand-in (stubs/WebHost) answers it with StatusCode and Detail as the body.
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebFaultException<T> : Exception
    {
        public T Detail { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }

        public WebFaultException(T detail, HttpStatusCode statusCode)
            : base(statusCode.ToString())
        {
            Detail = detail;
            StatusCode = statusCode;
        }
    }
}
