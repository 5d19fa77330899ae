// Stand-in for WCF's WebOperationContext (System.ServiceModel.Web): the web host stand-in
// (stubs/WebHost) sets Current for the request it is serving, on that request's thread.
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebOperationContext
    {
        [ThreadStatic]
        private static WebOperationContext current;

        public static WebOperationContext Current
        {
            get { return current; }
            set { current = value; }
        }

        public IncomingWebRequestContext IncomingRequest { get; private set; }

        public WebOperationContext(WebHeaderCollection headers)
        {
            IncomingRequest = new IncomingWebRequestContext(headers);
        }
    }

    public class IncomingWebRequestContext
    {
        public WebHeaderCollection Headers { get; private set; }

        internal IncomingWebRequestContext(WebHeaderCollection headers)
        {
            Headers = headers;
        }
    }
}
