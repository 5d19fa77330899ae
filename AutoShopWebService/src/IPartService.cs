/*
 * Declares a WCF contract for looking up parts, either by search string or by part number, with
 * each call also taking a price type.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceKnownType(typeof(Part))]
    [ServiceContract()]
    public interface IPartService
    {
        [OperationContract()]
        List<Part> GetParts(string searchString, string priceType);

        [OperationContract()]
        Part GetPartByPartNumber(string partNumber, string priceType);
    }
}
