using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace AutoShopWebService {
  /// <summary>
  /// Web HTTP endpoints for parts suppliers. Every call validates the session first.
  /// </summary>
  public class VendorService : IVendorService {
    /// <summary>
    /// UI: get all vendors.
    /// </summary>
    /// <returns></returns>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
              UriTemplate = "vendors")]
    public List<Vendor> GetVendors() {
      Session.Validate();
      return Vendor.GetAll();
    }

    /// <summary>
    /// UI: unknown. Not sure why this is not called when the page is switched to order page on customer selection.
    /// </summary>
    /// <param name="vendorId"></param>
    /// <returns></returns>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "vendorbyid")]
    public Vendor GetVendorById(string vendorId) {
      Session.Validate();
      return Vendor.GetVendorById(vendorId);
    }

    /// <summary>
    /// UI: invoked when an invoice is checked in.
    /// </summary>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
              UriTemplate = "vendorsave")]
    public string UploadVendor(Vendor vendor) {
      Session session = Session.Validate();
      // The id "0000000" marks a new vendor. Save assigns an id and returns its result; any other
      // id updates the existing record. A null vendor or VendorId throws here.
      if (vendor.VendorId.Equals(Globals.New7CharObjectId)) {
        // New one. Need to get a new vendor id.
        return vendor.Save(session);
      }
      // Existing, update it.
      return vendor.Update(session);
    }

    /// <summary>
    /// UI: invoked when an exemption is made for an invoice check in. Shame on you for 
    /// naming this call for something it does not do.
    /// </summary>
    /// <param name="vendor"></param>
    /// <returns></returns>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "vendortaxstatussave")]
    public string SetTaxStatus(Vendor vendor) {
      Session session = Session.Validate();
      vendor.SetTaxStatus(session, true);
      // The reply joins VendorId and CustId with '╕'. Clients split on that character.
      return vendor.VendorId + Globals.IdDelimiter + vendor.CustId;
    }
  }
}
