/*
 * Declares a WCF contract to list vendors, fetch one by id, upload a vendor and set its tax
 * status, with the last two returning strings.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceContract]
    public interface IVendorService
    {
        [OperationContract]
        List<Vendor> GetVendors();

        [OperationContract]
        Vendor GetVendorById(string vendorId);

        [OperationContract]
        string UploadVendor(Vendor vendor);

        [OperationContract]
        string SetTaxStatus(Vendor vendor);
    }
}
