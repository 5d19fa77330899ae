/*
 * Holds a customer's id and display name. It is filled either from a database row or from factory
 * methods that build placeholder summaries for a customer not yet set up, an invoice, or a
 * customer that was not found.
 */
using System.Data.OleDb;

namespace AutoShopWebService
{
   public class CustomerSummary
   {
      public string CustID
      {
         get;
         private set;
      }
      public string CustomerName
      {
         get;
         private set;
      }

      /// <summary>
      /// The parameterless constructor stays private so that only the factory methods below can
      /// build a summary without a reader.
      /// </summary>
      private CustomerSummary() { } // to remove default constructor

      public CustomerSummary(OleDbDataReader reader)
      {
         // CustID is cast, so a null column throws here. Name uses 'as', so a null Name simply
         // yields null.
         CustID = (string)reader["CustID"];
         CustomerName = reader["Name"] as string;
      }

      internal static CustomerSummary GetNewCustomerSummary()
      {
         return new CustomerSummary() { CustID = Globals.New7CharObjectId, CustomerName = "Customer not fully configured" };
      }
      internal static CustomerSummary GetInvoiceCustomerSummary()
      {
         return new CustomerSummary() { CustID = "INVOICE", CustomerName = "*Invoice*" };
      }
      internal static CustomerSummary GetNotFoundCustomerSummary()
      {
         return new CustomerSummary() { CustID = "", CustomerName = "*Unknown*" };
      }

   }
}
