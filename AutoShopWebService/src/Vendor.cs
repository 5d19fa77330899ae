/*
 * Maps Supplier rows to a data-contract vendor record and writes it back. The shop itself appears
 * as a vendor under Globals.CompanyVendorId. A vendor's e-mail has no column of its own: it is
 * appended to Comments after a "]eMail:" marker on save and split off again on load. Warranty tax
 * status lives in the taxable field of a customer record linked by CustID, so a save may create or
 * link that customer through SetTaxStatus and then write CustID back to the supplier. Save and
 * Update both validate the session, normalize the fields and reject a duplicate name before
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using log4net;

namespace AutoShopWebService
{
	/// <summary>
	/// Supplier record sent to and from the service. The id "COMPANY" stands for the shop itself.
	/// It is built from GARSAVOIniFile.ShopName and has no Supplier row.
	/// </summary>
	[DataContract]
	public class Vendor
	{
      private static readonly ILog log =
       LogManager.GetLogger(typeof(Vendor));

      // taxStatus values
      // 0 = taxable
      // 3 = not specified
      private const int WARRANTY_STATUS_TAXABLE = 0;
      /// <summary>
      /// Statuses 0 through 2 are pushed to the linked customer. A status of 3 means none, and it
      /// is also the fallback for unparsable or out-of-range values.
      /// </summary>
      private const int WARRANTY_STATUS_NOT_SPECIFIED = 3;

		[DataMember]
		public string Name
		{
			get;
			set;
		}

		[DataMember]
		public string VendorId
		{
			get;
			set;
		}

		[DataMember]
		public string Address1
		{
			get;
			set;
		}

		[DataMember]
		public string Address2
		{
			get;
			set;
		}

		[DataMember]
		public string City
		{
			get;
			set;
		}

		[DataMember]
		public string State
		{
			get;
			set;
		}

		[DataMember]
		public string Zip
		{
			get;
			set;
		}

		[DataMember]
		public string Phone
		{
			get;
			set;
		}

		[DataMember]
		public string Contact
		{
			get;
			set;
		}

		[DataMember]
		public string Fax
		{
			get;
			set;
		}

		[DataMember]
		public string Email
		{
			get;
			set;
		}

		[DataMember]
		public string Comments
		{
			get;
			set;
		}

		[DataMember]
		public string CustId
		{
			get;
			set;
		}

		[DataMember]
		public string AccountNumber
		{
			get;
			set;
		}

		[DataMember]
		public int WarrantyTaxStatus
		{
			get;
			set;
		}

		/// <summary>
		/// A row with a null SuppID or the company id yields the company vendor, and its other
		/// columns are not read.
		/// </summary>
		public static Vendor VendorFromReader(OleDbDataReader reader)
		{
			if(reader["SuppID"] == DBNull.Value || (string)reader["SuppID"] == Globals.CompanyVendorId)
			{
				return CompanyAsVendor();
			}

			return new Vendor(reader);
		}

		public Vendor() { } // has to exist for binding

		/// <summary>
		/// Columns read with a cast must not be null. Those read with 'as' fall back to empty
		/// strings.
		/// </summary>
		private Vendor(OleDbDataReader reader)
		{
			VendorId = (string)reader["SuppID"];
			Name = (string)reader["SupplierName"];
			Address1 = reader["Address1"] as string ?? "";
			Address2 = reader["Address2"] as string ?? "";
			City = (string)reader["City"];
			State = (string)reader["State"];
			Zip = (string)reader["Zip"];
			Phone = (string)reader["Phone"];
			Contact = (string)reader["Contact"];
			Fax = reader["FAX"] as string ?? "";
			Comments = reader["Comments"] as string ?? "";
			// For example, Comments "Net 30 ]eMail:orders" gives Email "orders" and Comments "Net
			// 30". The 7 skipped characters are the length of the marker.
			int eMailIdx = Comments.IndexOf("]eMail:");
			if(eMailIdx >= 0)
			{
				Email = Comments.Substring(eMailIdx + 7).Trim();
				Comments = Comments.Substring(0, eMailIdx).Trim();
			}
			AccountNumber = reader["AcctNo"] as string ?? "";
			CustId = reader["CustID"] as string ?? ""; // this is address to custMaster
         if(!string.IsNullOrEmpty(CustId))
         {
            // The status is read from the linked customer via Customer.GetTaxableFieldFromCustId
            // and limited to the range 0 to 3.
            WarrantyTaxStatus = ParseWarrantyTaxStatus(Customer.GetTaxableFieldFromCustId(CustId));
         }
         else
         {
            WarrantyTaxStatus = WARRANTY_STATUS_NOT_SPECIFIED;
         }
		}

      /// <summary>
      /// saves vendor and returns vendorId and custId as string
      /// </summary>
      public string Save(Session session)
      {
         // validate session
			session.ValidateAction(GARSAVORequestCode.ShopSettings);

			// update information
			PrepareInfoForSave();

			using(OleDbConnection shopDataConn = new OleDbConnection(DataSetup.ShopDataConnString))
			{
				shopDataConn.Open();

				// Throws a BadRequest fault if any supplier already has this name. The id is left
				// out because the new vendor has none yet.
				TestVendorName(shopDataConn, false);

				// in general, we need to use a transaction when working w/2 ADO Connections
				OleDbTransaction trans = shopDataConn.BeginTransaction();

            // get the new vendor id
            DBContext dbContext = new DBContext(null, null, null, null, shopDataConn, trans, null, null);

            // The id is chosen inside the transaction, so GetIdPostfix runs its lookup on the same
            // connection and transaction as the insert.
            VendorId = GetNewSuppId(dbContext);

				// CustID is inserted as given. For a vendor with no customer yet, SetTaxStatus links
				// the new one afterwards through UpdateCustId, on a separate connection after this
				// commit.
				string query = @"INSERT INTO Supplier (SupplierName,SuppID,Address1,Address2,City,State,Zip,Phone,Contact,FAX,Comments,AcctNo,CustID)
                                    VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?)";

				using(OleDbCommand cmd = new OleDbCommand(query, shopDataConn, trans))
				{
					cmd.CommandType = System.Data.CommandType.Text;
					cmd.Parameters.AddWithValue("SupplierName", Name);
					cmd.Parameters.AddWithValue("SuppID", VendorId);
					cmd.Parameters.AddWithValue("Address1", Address1);
					cmd.Parameters.AddWithValue("Address2", Address2);
					cmd.Parameters.AddWithValue("City", City);
					cmd.Parameters.AddWithValue("State", State);
					cmd.Parameters.AddWithValue("Zip", Zip);
					cmd.Parameters.AddWithValue("Phone", Phone);
					cmd.Parameters.AddWithValue("Contact", Contact);
					cmd.Parameters.AddWithValue("FAX", Fax);
					cmd.Parameters.AddWithValue("Comments", Comments);
					cmd.Parameters.AddWithValue("AcctNo", AccountNumber ?? "");
					cmd.Parameters.AddWithValue("CustID", CustId ?? "");

					cmd.ExecuteNonQuery();
					// The transaction is committed through dbContext, which holds it.
					dbContext.Commit();
				}
            }
         // SetTaxStatus runs after the commit, so if it throws its Conflict fault, the supplier
         // row is already saved. The result joins VendorId and a CustId that SetTaxStatus may have
         // just set.
         if(WarrantyTaxStatus < WARRANTY_STATUS_NOT_SPECIFIED && WarrantyTaxStatus >= WARRANTY_STATUS_TAXABLE)
         {
				SetTaxStatus(session);
         }
         return VendorId + Globals.IdDelimiter + CustId;
      }

		/// <summary>
		/// Updates the row matching SuppID. When no row matches, it falls back to Save, which
		/// prepares the fields again and assigns a new id.
		/// </summary>
		public string Update(Session session)
		{
			session.ValidateAction(GARSAVORequestCode.ShopSettings);

			// update information
			PrepareInfoForSave();

         int rowCount = 0;

			using(OleDbConnection shopDataConn = new OleDbConnection(DataSetup.ShopDataConnString))
            {
				shopDataConn.Open();

				// Passing true excludes the vendor's own row from the duplicate-name count.
				TestVendorName(shopDataConn, true);

				string query = @"UPDATE Supplier SET SupplierName = ?, Address1 = ?, Address2 = ?, City = ?, State= ?, Zip = ?, Phone = ?, Contact = ?, FAX = ?, Comments = ?, AcctNo = ?, CustID = ?
                            WHERE SuppID = ?";

				using(OleDbCommand cmd = new OleDbCommand(query, shopDataConn))
				{
					cmd.CommandType = System.Data.CommandType.Text;
					cmd.Parameters.AddWithValue("SupplierName", Name);
					cmd.Parameters.AddWithValue("Address1", Address1);
					cmd.Parameters.AddWithValue("Address2", Address2);
					cmd.Parameters.AddWithValue("City", City);
					cmd.Parameters.AddWithValue("State", State);
					cmd.Parameters.AddWithValue("Zip", Zip);
					cmd.Parameters.AddWithValue("Phone", Phone);
					cmd.Parameters.AddWithValue("Contact", Contact);
					cmd.Parameters.AddWithValue("FAX", Fax);
					cmd.Parameters.AddWithValue("Comments", Comments);
					cmd.Parameters.AddWithValue("AcctNo", AccountNumber ?? "");
					cmd.Parameters.AddWithValue("CustID", CustId ?? "");
					cmd.Parameters.AddWithValue("SuppID", VendorId);

               rowCount = cmd.ExecuteNonQuery();
				}
			}

         if(rowCount > 0)
         {
            // Unlike Save, this also runs for status 3 when a CustId exists, so the linked
            // customer receives the not-specified value.
            if(!string.IsNullOrEmpty(CustId) || (WarrantyTaxStatus < WARRANTY_STATUS_NOT_SPECIFIED && WarrantyTaxStatus >= WARRANTY_STATUS_TAXABLE))
            {
               SetTaxStatus(session);
            }
            return VendorId + Globals.IdDelimiter + CustId;
         }
         else
         {
         return Save(session);
      }
		}

      /// <summary>
      /// Set the warranty tax status of the vendor.  
      /// This is accomplished by setting the taxable field in the master customer, linked to the vendor via CustID.
      /// </summary>
      internal void SetTaxStatus(Session session, bool forceWriteCustId = false)
      {
         string cust;
         string city;
         string state;
         session.ValidateAction(GARSAVORequestCode.ShopSettings);

         // Set the customer master record associated with the vendor
         if(!string.IsNullOrEmpty(CustId) && CustId != Globals.New7CharObjectId)
         {
            Customer.SetTaxableFieldForCustId(CustId, WarrantyTaxStatus.ToString());
            // forceWriteCustId also writes an already known CustId back to the Supplier row.
            if(forceWriteCustId)
            {
               UpdateCustId();
            }
         }
         else if(Customer.SetTaxableFieldForNewCustomer(this, out cust, out city, out state))
         {
            CustId = cust;
            UpdateCustId();
         }
         else
         {
            throw new WebFaultException<WinMobileFault>(new WinMobileFault(CreateVendorCustomerQuery(VendorId, cust, city, state)), HttpStatusCode.Conflict);
         }
      }

      /// <summary>
      /// Follows the .NET collection design pattern, GetAll may return an empty list,
      /// it will, however, never return null.
      /// </summary>
		internal static List<Vendor> GetAll()
		{
			List<Vendor> vendors = new List<Vendor>();

			string cmdText = @"SELECT SupplierName, SuppID, Address1, Address2, City, State, Zip, Phone, Contact, FAX, Comments, AcctNo, CustID
                            FROM Supplier
                            ORDER BY SupplierName";

			using(OleDbConnection conn = new OleDbConnection(DataSetup.ShopDataConnString))
			{
				conn.Open();
				using(OleDbCommand cmd = new OleDbCommand(cmdText, conn))
				{
					cmd.CommandType = System.Data.CommandType.Text;
					using(OleDbDataReader reader = cmd.ExecuteReader())
					{
						while(reader.Read())
						{
                     // The constructor is called directly, so a Supplier row carrying the company
                     // id is read as an ordinary vendor.
                     vendors.Add(new Vendor(reader));
                  }

                  // check for company and add if not present
                  // include company as a default supplier
                  if(!vendors.Select(v => v.Name).Contains(GARSAVOIniFile.ShopName))
                  {
                     vendors.Add(CompanyAsVendor());
                     return vendors.OrderBy(v => v.Name).ToList();
                  }
						return vendors;
					}
				}
			}
		}

		/// <summary>
		/// Logs an error and returns null when no row matches.
		/// </summary>
		internal static Vendor GetVendorById(string suppId)
		{
         if(suppId == Globals.CompanyVendorId)
         {
            return CompanyAsVendor();
         }

			string cmdText = @"SELECT SupplierName, SuppID, Address1, Address2, City, State, Zip, Phone, Contact, FAX, Comments, AcctNo, CustID
                            FROM Supplier
                            WHERE SuppID = ?";

			using(OleDbConnection conn = new OleDbConnection(DataSetup.ShopDataConnString))
			{
				conn.Open();
				using(OleDbCommand cmd = new OleDbCommand(cmdText, conn))
				{
					cmd.CommandType = System.Data.CommandType.Text;
					cmd.Parameters.AddWithValue("SuppID", suppId);
					using(OleDbDataReader reader = cmd.ExecuteReader())
					{
						if(reader.Read())
						{
							return new Vendor(reader);
						}
						else
						{
							log.Error("No vendor found for [" + suppId +"]");
							return null;
						}
					}
				}
			}
		}

		private void TestVendorName(OleDbConnection shopDataConn, bool inclId)
		{
         string queryText = "SELECT COUNT(SupplierName) FROM Supplier WHERE SupplierName = ?";
         if(inclId)
         {
            queryText = queryText + " AND SuppID <> ?";
         }
			using(OleDbCommand chkCmd = new OleDbCommand(queryText, shopDataConn))
			{
				chkCmd.CommandType = CommandType.Text;
				chkCmd.Parameters.AddWithValue("SupplierName", Name);
            if(inclId)
         {
				   chkCmd.Parameters.AddWithValue("SuppID", VendorId);
         }
				int count = (int)chkCmd.ExecuteScalar();
				if(count > 0)
				{
					throw new WebFaultException<WinMobileFault>(new WinMobileFault("Vendor name already in use"), HttpStatusCode.BadRequest);
				}
			}
		}

      /// <summary>
      /// Truncates each field to its column width through Utils.TruncateString; Email and
      /// AccountNumber are not truncated here. Line breaks in Comments are normalized to CRLF: for
      /// example, "a\nb\rc" becomes "a\r\nb\r\nc", while an existing "\r\n" is left alone.
      /// </summary>
      private void PrepareInfoForSave()
      {
         // Make sure that fields are correct
         Name = Utils.TruncateString(Name, 26, "Vendor", "Name");
         Address1 = Utils.TruncateString(Address1, 32, "Vendor", "Address1");
         Address2 = Utils.TruncateString(Address2, 16, "Vendor", "Address2");
         City = Utils.TruncateString(City, 16, "Vendor", "City");
         State = Utils.TruncateString(State, 2, "Vendor", "State");
         Zip = Utils.TruncateString(Zip, 10, "Vendor", "Zip");
         Phone = Utils.TruncateString(Phone, 18, "Vendor", "Phone");
         Contact = Utils.TruncateString(Contact, 16, "Vendor", "Contact");
         Fax = Utils.TruncateString(Fax, 12, "Vendor", "Fax");
			if(Comments == null)
			{
				Comments = "";
			}
			else
			{
				Comments = Comments.Trim();
				// don't double hard return
				Comments = Regex.Replace(Comments, @"(?<!\r)\n", "\r\n");   // for \n (if it's not already \r\n)
				Comments = Regex.Replace(Comments, @"\r(?!\n)", "\r\n");    // for \r (if it's not already \r\n)
			}
			// An Update that falls back to Save prepares twice; the marker is attached only once.
			if(!string.IsNullOrEmpty(Email) && Email.Trim().Length > 0 && !Comments.EndsWith("]eMail:" + Email.Trim()))
			{
				Comments = Comments + "]eMail:" + Email.Trim();
			}
      }

      /// <summary>
      /// Determines the next SuppID for this vendor, using the upper-cased vendor name as the prefix.
      /// </summary>
      private string GetNewSuppId(DBContext dbContext)
      {
         // this is the prefix for the ID
         string seed = Name.ToUpper();

         // The upper-cased name is only a seed; Utils.GetNew7CharId picks the prefix and calls
         // GetIdPostfix for the number.
         return Utils.GetNew7CharId(dbContext, seed, GetIdPostfix);
      }

		/// <summary>
		/// Method is a helper method for GetNew7CharId.  Attempts to find matching prefixes, 
		/// and assigns the postfix as instructed in the spec. 
		/// </summary>
      private int GetIdPostfix(string prefix, DBContext dbContext)
      {
         // Matching ids are scanned in descending text order. The first one whose text after the
         // fourth character parses as an int gives that number plus one: for example, "ACME012"
         // gives 13. With no parsable match, the postfix is 1.
         string cmdText = @"SELECT SuppID FROM Supplier WHERE SuppID LIKE ? order by SuppID desc";

         using(OleDbCommand cmd = new OleDbCommand(cmdText, dbContext.ShopConn, dbContext.ShopTrans))
         {
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("SuppID", prefix + "%");
            using(OleDbDataReader reader = cmd.ExecuteReader())
            {
               //use the first one found
               while(reader.Read())
               {
                  string s = ((string)reader["SuppID"]).Substring(4);
                  int i;
                  if(int.TryParse(s, out i))
                  {
                     return i + 1;
                  }
               }
            }
         }
         return 1;
      }

      /// <summary>
      /// For example, "1" gives 1, while "7", "-1" or "x" give 3.
      /// </summary>
      private int ParseWarrantyTaxStatus(string taxable)
      {
         int taxStatus;
         if(!int.TryParse(taxable, out taxStatus))
         {
            taxStatus = WARRANTY_STATUS_NOT_SPECIFIED;
         }
         if(taxStatus > WARRANTY_STATUS_NOT_SPECIFIED || taxStatus < WARRANTY_STATUS_TAXABLE)
         {
            taxStatus = WARRANTY_STATUS_NOT_SPECIFIED;
         }
         return taxStatus;
      }

      /// <summary>
      /// Runs on its own connection outside any transaction, after the supplier row was written.
      /// </summary>
      private void UpdateCustId()
      {
         string queryText = @"UPDATE Supplier SET CustID = ?
                           WHERE SuppID = ?";

         using(OleDbConnection shopDataConn = new OleDbConnection(DataSetup.ShopDataConnString))
         {
            shopDataConn.Open();

         using(OleDbCommand cmd = new OleDbCommand(queryText, shopDataConn))
         {
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.AddWithValue("CustID", CustId);
            cmd.Parameters.AddWithValue("SuppID", VendorId);

            cmd.ExecuteNonQuery();
         }
      }
      }

      /// <summary>
      /// The question and the two ids are joined with Globals.IdDelimiter so the client can split
      /// them apart.
      /// </summary>
      private string CreateVendorCustomerQuery(string vendorId, string custId, string city, string state)
      {
         return "To record the vendor tax status (and track vendor receivables), a vendor is also listed as a customer.  An existing customer in " + city + ", " + state + " with the same name is already in the customer list.  Do you want to link that customer with this vendor?" + Globals.IdDelimiter + VendorId + Globals.IdDelimiter + custId;
      }

      /// <summary>
      /// Only Name and VendorId are set; the other strings are null and WarrantyTaxStatus is 0.
      /// </summary>
      private static Vendor CompanyAsVendor()
      {
         return new Vendor() { Name = GARSAVOIniFile.ShopName, VendorId = Globals.CompanyVendorId };
      }
   }
}
