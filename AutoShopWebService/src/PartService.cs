/*
 * Serves two JSON POST part lookups. Each one first checks the caller's session from the request
 * headers, then passes the search text or part number and the price type unchanged to Part's
 * static lookups.
 */
using System.Collections.Generic;
using System.ServiceModel.Web;

namespace AutoShopWebService
{
    /// <summary>
    /// Looks up inventory parts for the mobile client, priced by the caller's price type.
    /// </summary>
    public class PartService : IPartService
    {
        /// <summary>
        /// WrappedRequest means the body is one JSON object with a member per parameter, e.g.
        /// {"searchString":"filter","priceType":"R"}.
        /// </summary>
        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "parts")]
        public List<Part> GetParts(string searchString, string priceType)
        {
            // Throws a 401 fault before any database work when the SessionToken and duid headers
            // do not match a logged-in session.
            Session.Validate();
            return Part.GetParts(searchString, priceType);
        }

        [WebInvoke(Method = "POST",
                    ResponseFormat = WebMessageFormat.Json,
                    BodyStyle = WebMessageBodyStyle.WrappedRequest,
                    UriTemplate = "partbynumber")]
        public Part GetPartByPartNumber(string partNumber, string priceType)
        {
            Session.Validate();
            return Part.GetPartByNumber(partNumber, priceType);
        }
    }
}
