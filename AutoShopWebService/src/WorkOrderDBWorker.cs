/*
 * Reads, numbers and saves shop work orders and estimates through OLE DB connections to several
 * database files. A save first checks the utilities database for a work order already linked to
 * the session's Duid. Otherwise it runs the work order and vehicle saves inside one transaction
 * per database, bundled in a DBContext that commits or rolls back all of them. Lookups try the
 * current work order file first, then find closed orders through the current and archive
 * management databases, whose Archive column names the file that holds the order. New numbers are
 * taken from the highest stored number and stepped up until no database uses them.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.ServiceModel;
using log4net;

namespace AutoShopWebService
{
	public class WorkOrderDBWorker
	{
		/// <summary>
		/// Shared by every instance; only GetWorkOrderFromFile writes to it, when a lookup fails.
		/// </summary>
		private static readonly ILog log = Logger.GetLog(typeof(WorkOrderDBWorker));

		/// <summary>
		/// Returns the linked work order number unchanged when one exists, so a repeated upload
		/// does not create a second order. The utilities connection stays open for the whole save,
		/// and its transaction starts last, after the other three.
		/// </summary>
		public static string SaveUploadedWorkOrder(Session session, WorkOrder workOrder, Vehicle vehicle)
		{
			OleDbTransaction dbUtilTrans = null;
			OleDbTransaction woTrans = null;
			OleDbTransaction shopDataTrans = null;
			OleDbTransaction autoShopTrans = null;
			DBContext dbContext = null;
			using (OleDbConnection dbUtilitiesConn = new OleDbConnection(DataSetup.PremiumConnString))
			{
				dbUtilitiesConn.Open();
				string linkedWO = workOrder.GetLinkedWONumber(session.Duid, dbUtilitiesConn);
				if (linkedWO != "")
				{
					return linkedWO;
				}
				using (OleDbConnection woConn = new OleDbConnection(DataSetup.WOConnString))
				using (OleDbConnection shopDataConn = new OleDbConnection(DataSetup.ShopDataConnString))
				using (OleDbConnection autoShopConn = new OleDbConnection(DataSetup.AutoShopConnString))
				{
					try
					{
						woConn.Open();
						woTrans = woConn.BeginTransaction();
						shopDataConn.Open();
						shopDataTrans = shopDataConn.BeginTransaction();
						autoShopConn.Open();
						autoShopTrans = autoShopConn.BeginTransaction();
						dbUtilTrans = dbUtilitiesConn.BeginTransaction();

						// The order matters: workOrder.Save must run first, because vehicle.Save
						// is keyed by the WONumber that the work order holds afterwards.
						dbContext = new DBContext(
							dbUtilitiesConn, dbUtilTrans,
							woConn, woTrans,
							shopDataConn, shopDataTrans,
							autoShopConn, autoShopTrans);
						workOrder.Save(session, vehicle, dbContext);
						vehicle.Save(workOrder.WONumber, dbContext);
						dbContext.Commit();
						return workOrder.WONumber;
					}
					catch
					{
						// dbContext is null if opening a connection or starting a transaction
						// fails. In that case nothing is rolled back here and the exception is
						// simply rethrown.
						if (dbContext != null)
						{
							dbContext.Rollback();
						}
						throw;
					}
				}
			}
		}

		/// <summary>
		/// An order counts as found only if GetWorkOrder returns non-null. Orders outside status
		/// '0'..'5', and lookups that fail and are logged, therefore report false.
		/// </summary>
		public bool IsWorkOrderFound(string woNumber)
		{
			return (GetWorkOrder(woNumber) != null);
		}

		public WorkOrder GetWorkOrder(string woNumber)
		{
			string autoID;
			return GetWorkOrder(woNumber, out autoID);
		}

		/// <summary>
		/// autoID ends as "" when neither the current work order file nor the closed-order lookup
		/// finds the order.
		/// </summary>
		public WorkOrder GetWorkOrder(string woNumber, out string autoID)
		{
			WorkOrder workOrder = GetWorkOrderFromFile(woNumber, DataSetup.WODatabaseFilename, out autoID);
			if (workOrder == null) workOrder = GetClosedWorkOrder(woNumber, out autoID);
			return workOrder;
		}

		/// <summary>
		/// Looks up vehicles and customers once per distinct ID rather than once per order. Any
		/// order whose AutoID or CustID has no match gets the error vehicle description or the
		/// not-found customer name. Entries appended by the two summary helpers are matched like
		/// any fetched row.
		/// </summary>
		public List<WorkOrderSummary> GetOpenWorkOrdersList(WOListOptions options)
		{
			List<WorkOrderSummary> workOrders = GetWOSummaries(options);
			string[] autoIDs = workOrders.Select(w => w.AutoID).Distinct().ToArray();
			List<AutoSummary> autoSummaries = GetAutoSummaries(autoIDs);
			AutoSummary errorAuto = AutoSummary.GetErrorAutoSummary();
			string[] custIds = workOrders.Select(w => w.CustID).Distinct().ToArray();
			List<CustomerSummary> customerSummaries = GetCustomerSummaries(custIds);
			CustomerSummary notFoundCustomer = CustomerSummary.GetNotFoundCustomerSummary();

			foreach (WorkOrderSummary wo in workOrders)
			{
				AutoSummary autoSummary = autoSummaries.FirstOrDefault(a => a.AutoID == wo.AutoID);
				wo.VehicleDescription = (autoSummary != null) ? autoSummary.FullVehicleDescription : errorAuto.FullVehicleDescription;
				CustomerSummary customer = customerSummaries.FirstOrDefault(c => c.CustID == wo.CustID);
				wo.CustomerName = customer != null ? customer.CustomerName : notFoundCustomer.CustomerName;
			}
			return workOrders.ToList();
		}

		/// <summary>
		/// Status is compared as text, so the '0'..'4' range is a string range. Newest order
		/// numbers come first.
		/// </summary>
		public List<WorkOrder> GetOpenWorkOrders(string vehicleId)
		{
			List<WorkOrder> workOrders = new List<WorkOrder>();
			string query = @"SELECT OrderNumber, AutoID, EstWODate, RepairInst, Total, Status, Recommendations
                            FROM Orders WHERE AutoID = ? AND (Status >= '0' AND Status <= '4') ORDER BY OrderNumber DESC";
			using (OleDbConnection dbConn = new OleDbConnection(DataSetup.WOConnString))
			{
				dbConn.Open();
				using (OleDbCommand command = new OleDbCommand(query, dbConn))
				{
					command.CommandType = System.Data.CommandType.Text;
					command.Parameters.AddWithValue("AutoID", vehicleId);
					using (OleDbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							WorkOrder wo = new WorkOrder(reader, DataSetup.WODatabaseFilename, null);
							workOrders.Add(wo);
						}
					}
				}
			}
			return workOrders;
		}

		/// <summary>
		/// currCount is how many orders the caller already holds, and 25 is the cap across both
		/// databases. For example, currCount 20 plus 5 orders from the current database passes 25
		/// to the archive call, which then returns nothing.
		/// </summary>
		public List<WorkOrder> GetClosedWorkOrders(string vehicleId, int currCount)
		{
			List<WorkOrder> workOrders = new List<WorkOrder>();
			workOrders.AddRange(GetClosedWorkOrders(vehicleId, DataSetup.CurrentManagementDatabase, currCount));
			workOrders.AddRange(GetClosedWorkOrders(vehicleId, DataSetup.ArcManagementDatabase, currCount + workOrders.Count));
			return workOrders;
		}

		public string GetNextWorkOrderNumber(bool isWO)
		{
			if (isWO)
			{
				// Any setting other than "STANDARD" selects numeric numbering from WOStartNumber.
				return (GARSAVOIniFile.WONumberingMethod == "STANDARD") ?
					NextStandardNumber() :
					NextNumericNumber(GARSAVOIniFile.WOStartNumber);
			}
			else
			{
				return NextEstNumber();
			}
		}

		private WorkOrder GetWorkOrderFromFile(string woNumber, string dbName)
		{
			string autoID;
			return GetWorkOrderFromFile(woNumber, dbName, out autoID);
		}

		/// <summary>
		/// Returns null, with autoID "", when the file is missing, no row has status '0'..'5', or
		/// any exception occurs. Errors are logged, not thrown.
		/// </summary>
		private WorkOrder GetWorkOrderFromFile(string woNumber, string dbName, out string autoID)
		{
			autoID = "";
			if (File.Exists(dbName))
			{
				string query = @"SELECT OrderNumber, AutoID, EstWODate, RepairInst, Total, Status, Recommendations
                            FROM Orders WHERE OrderNumber = ? AND Status >= '0' AND Status <= '5'";

				string dbConnString = DataSetup.GetWOConnString(dbName);
				try
				{
					using (OleDbConnection dbConn = new OleDbConnection(dbConnString))
					{
						dbConn.Open();
						using (OleDbCommand command = new OleDbCommand(query, dbConn))
						{
							command.CommandType = System.Data.CommandType.Text;
							command.Parameters.AddWithValue("OrderNumber", woNumber);
							using (OleDbDataReader reader = command.ExecuteReader())
							{
								if (reader.Read())
								{
									// A null AutoID column becomes "" instead of null.
									autoID = (reader["AutoID"] as string ?? "");
									return new WorkOrder(reader, dbName, null);
								}
								return null;
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.Error("Failed to retrieved WO [" + woNumber + "] from [" + dbName + "].");
					log.Debug(ex.Message + ex.StackTrace);
					return null;
				}
			}
			log.Debug("Failed to find db [" + dbName + "]. Which should have wo [" + woNumber + "]");
			return null;
		}

		/// <summary>
		/// Stops reading management rows once the running total reaches 25. A row whose order is
		/// not found in its archive file is skipped and does not count toward the limit.
		/// </summary>
		private List<WorkOrder> GetClosedWorkOrders(string vehicleId, string dbFilename, int currCount)
		{
			List<WorkOrder> workOrders = new List<WorkOrder>();
			if (!File.Exists(dbFilename) || currCount >= 25)
			{
				return workOrders;
			}
			string managementQuery = @"SELECT OrderNumber, AutoID, Archive FROM Orders WHERE AutoID = ? ORDER BY OrderNumber DESC";

			string dbConnString = DataSetup.GetWOConnString(dbFilename);
			using (OleDbConnection dbConn = new OleDbConnection(dbConnString))
			{
				dbConn.Open();
				using (OleDbCommand command = new OleDbCommand(managementQuery, dbConn))
				{
					command.CommandType = System.Data.CommandType.Text;
					command.Parameters.AddWithValue("AutoID", vehicleId);
					using (OleDbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read() && (workOrders.Count + currCount < 25))
						{
							// A non-string Archive value, such as DBNull, is passed to
							// GetArchiveFilename as null.
							string archive = ((reader["Archive"] is String) ? ((String)reader["Archive"]).Trim() : null);
							WorkOrder wo = GetWorkOrderFromFile((string)reader["OrderNumber"], DataSetup.GetArchiveFilename(archive));
							if (wo != null)
							{
								workOrders.Add(wo);
							}
						}
					}
				}
			}
			return workOrders;
		}

		/// <summary>
		/// Searches the current management database and, only if that misses, the archive
		/// management database. autoID comes from whichever call ran last.
		/// </summary>
		private WorkOrder GetClosedWorkOrder(string woNumber, out string autoID)
		{
			WorkOrder wo = GetClosedWorkOrder(woNumber, DataSetup.CurrentManagementDatabase, out autoID);
			if (wo == null)
			{
				wo = GetClosedWorkOrder(woNumber, DataSetup.ArcManagementDatabase, out autoID);
			}
			return wo;
		}

		private WorkOrder GetClosedWorkOrder(string woNumber, string dbFilename, out string autoID)
		{
			// Unlike the list lookup above, this method resolves the file name against
			// Globals.DataPath before checking that it exists.
			string dbPath = Path.Combine(Globals.DataPath, dbFilename);
			autoID = "";
			if (!File.Exists(dbPath))
			{
				return null;
			}
			string managementQuery = @"SELECT OrderNumber, Archive FROM Orders WHERE OrderNumber = ?";

			string dbConnString = DataSetup.GetWOConnString(dbPath);
			using (OleDbConnection dbConn = new OleDbConnection(dbConnString))
			{
				dbConn.Open();
				using (OleDbCommand command = new OleDbCommand(managementQuery, dbConn))
				{
					command.CommandType = System.Data.CommandType.Text;
					command.Parameters.AddWithValue("OrderNumber", woNumber);
					using (OleDbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							string archive = ((reader["Archive"] is String) ? ((String)reader["Archive"]).Trim() : null);
							return GetWorkOrderFromFile((string)reader["OrderNumber"], DataSetup.GetArchiveFilename(archive), out autoID);
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The prefix is the year minus 1990, followed by the two-digit month and the two-digit
		/// day. Numbers for one day run from prefix+"001" up to prefix+"999"; for example, a prefix
		/// of 123456 gives a cap of 123456999.
		/// </summary>
		private string NextStandardNumber()
		{
			string prefix;
			string nextNumber;
			int prefixInt;

			prefix = ((DateTime.Now.Year - 1990)).ToString();
			prefix += DateTime.Now.Month.ToString().PadLeft(2, '0');
			prefix += DateTime.Now.Day.ToString().PadLeft(2, '0');
			nextNumber = GetNextStandardNumber(prefix);

			prefixInt = Int32.Parse(prefix + "999");
			if (Int32.Parse(nextNumber) > prefixInt)
			{
				throw (new Exception("Unable to save the new work order.  There were no more available numbers in the standard schema"));
			}

			//The work order is not strictly guarenteed to be free, but is extremely likely that this work order number is available
			while (!VerifyNumberIsFree(nextNumber))
			{
				// Steps up by one until VerifyNumberIsFree finds no order or invoice using the
				// number in any of the three databases.
				nextNumber = (Int32.Parse(nextNumber) + 1).ToString();
				if (Int32.Parse(nextNumber) > prefixInt)
				{
					throw (new Exception("Unable to save the new work order.  There were no more available numbers in the standard schema"));
				}
			}

			return (nextNumber);
		}

		/// <summary>
		/// Returns the highest order number that matches the prefix parameter plus one, or
		/// prefix+"001" when no row matches.
		/// </summary>
		private string GetNextStandardNumber(string prefix)
		{
			string query = @"SELECT Top 1 OrderNumber FROM Orders WHERE OrderNumber LIKE ? order by OrderNumber Desc";
			using (OleDbConnection dbConn = new OleDbConnection(DataSetup.WOConnString))
			{
				dbConn.Open();
				using (OleDbCommand command = new OleDbCommand(query, dbConn))
				{
					command.CommandType = System.Data.CommandType.Text;
					command.Parameters.AddWithValue("OrderNumber", prefix);
					using (OleDbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							return (Int32.Parse(((String)reader["OrderNumber"])) + 1).ToString();
						}
						return prefix + "001";
					}
				}
			}
		}

		/// <summary>
		/// The candidate is checked and returned padded to nine digits, so 1234 becomes
		/// "000001234".
		/// </summary>
		private string NextNumericNumber(string startNumber)
		{
			string nextNumber = GetNextNumericNumber(startNumber);

			if (Int32.Parse(nextNumber) > GARSAVOCmdLine.UpperWOLimit)
			{
				throw (new Exception("Unable to save the new work order.  There were no more available numbers in the numeric schema"));
			}

			//The work order is not strictly guarenteed to be free, but is extremely likely that this work order number is available
			while (!VerifyNumberIsFree(nextNumber.PadLeft(9, '0')))
			{
				nextNumber = (Int32.Parse(nextNumber) + 1).ToString();
				if (Int32.Parse(nextNumber) > GARSAVOCmdLine.UpperWOLimit)
				{
					throw (new Exception("Unable to save the new work order.  There were no more available numbers in the numeric schema"));
				}
			}

			return (nextNumber.PadLeft(9, '0'));
		}

		/// <summary>
		/// Returns the larger of the highest non-estimate order number below UpperWOLimit and
		/// startNumber. This is the existing number itself, not the one after it; the caller's
		/// free-number loop steps past it.
		/// </summary>
		private string GetNextNumericNumber(string startNumber)
		{
			string query = @"SELECT Top 1 OrderNumber FROM Orders WHERE OrderNumber NOT LIKE '/%' AND OrderNUmber < ?  order by OrderNumber Desc";
			using (OleDbConnection dbConn = new OleDbConnection(DataSetup.WOConnString))
			{
				dbConn.Open();
				using (OleDbCommand command = new OleDbCommand(query, dbConn))
				{
					command.CommandType = System.Data.CommandType.Text;
					command.Parameters.AddWithValue("OrderNumber", GARSAVOCmdLine.UpperWOLimit);
					using (OleDbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							Int64 largestNonPaddedNumber = Int32.Parse(((String)reader["OrderNumber"]));
							return Math.Max(largestNonPaddedNumber, Int32.Parse(startNumber)).ToString();
						}
						return startNumber;
					}
				}
			}
		}

		/// <summary>
		/// Estimate numbers are '/' followed by eight zero-padded digits. For example, a largest
		/// value of "/00000123" yields "/00000124", and "/0" from an empty table yields
		/// "/00000001".
		/// </summary>
		private string NextEstNumber()
		{
			string prefix = GetLargestEstNumber();
			prefix = prefix.Substring(1);

			int upperLimit = 999999999;

			int nextNumberInt = Int32.Parse(prefix) + 1;
			prefix = nextNumberInt.ToString();

			if (Int32.Parse(prefix) > upperLimit)
			{
				throw (new Exception("Unable to save the new estimate.  There were no more available numbers in the numeric schema"));
			}

			string nextNumber = '/' + prefix.PadLeft(8, '0');

			// Unlike work order numbers, estimates are checked only against the current work order
			// file, not against the management databases.
			while (IsUsedInCurrentWOs(nextNumber, DataSetup.WODatabaseFilename, false))
			{
				prefix = (Int32.Parse(prefix) + 1).ToString();
				if (Int32.Parse(prefix) > upperLimit)
				{
					throw (new Exception("Unable to save the new estimate.  There were no more available numbers in the numeric schema"));
				}

				nextNumber = '/' + prefix.PadLeft(8, '0');
			}

			return (nextNumber);
		}

		/// <summary>
		/// "/0" stands in when no estimate exists, so that the caller's Substring(1) still leaves a
		/// parseable "0".
		/// </summary>
		private string GetLargestEstNumber()
		{
			string query = @"SELECT Top 1 OrderNumber FROM Orders WHERE OrderNumber LIKE '/%' order by OrderNumber Desc";
			using (OleDbConnection dbConn = new OleDbConnection(DataSetup.WOConnString))
			{
				dbConn.Open();
				using (OleDbCommand command = new OleDbCommand(query, dbConn))
				{
					command.CommandType = System.Data.CommandType.Text;
					using (OleDbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							return (String)reader["OrderNumber"];
						}
						return "/0";
					}
				}
			}
		}

		/// <summary>
		/// A number counts as free only if it is absent from the current work order file and from
		/// both management databases. In the management databases it must also be absent from the
		/// invoice numbers.
		/// </summary>
		private bool VerifyNumberIsFree(string woNumber)
		{
			return (!IsUsedInCurrentWOs(woNumber, DataSetup.WODatabaseFilename, false) &&
				!IsUsedInCurrentWOs(woNumber, DataSetup.CurrentManagementDatabase, true) &&
				!IsUsedInCurrentWOs(woNumber, DataSetup.ArcManagementDatabase, true));
		}

		/// <summary>
		/// A missing database file counts as "not used", so it never blocks a number.
		/// </summary>
		private bool IsUsedInCurrentWOs(string woNumber, string dbFileName, bool checkInvoices)
		{
			if (!File.Exists(dbFileName))
			{
				return false;
			}
			string dbConnString = DataSetup.GetWOConnString(dbFileName);
			using (OleDbConnection dbConn = new OleDbConnection(dbConnString))
			{
				dbConn.Open();
				string woQuery = @"SELECT OrderNumber FROM Orders WHERE OrderNumber = ?";
				using (OleDbCommand wocmd = new OleDbCommand(woQuery, dbConn))
				{
					wocmd.CommandType = System.Data.CommandType.Text;
					wocmd.Parameters.AddWithValue("OrderNumber", woNumber);
					using (OleDbDataReader wordr = wocmd.ExecuteReader())
					{
						if (wordr.Read())
						{
							return true;
						}
					}
				}
				// Invoices are checked only when the caller asks; the current work order file is
				// queried without this check.
				if (checkInvoices)
				{
					string invQuery = @"SELECT InvoiceNumber FROM Invoices WHERE InvoiceNumber = ?";
					using (OleDbCommand invcmd = new OleDbCommand(invQuery, dbConn))
					{
						invcmd.CommandType = System.Data.CommandType.Text;
						invcmd.Parameters.AddWithValue("InvoiceNumber", woNumber);
						using (OleDbDataReader invdr = invcmd.ExecuteReader())
						{
							if (invdr.Read())
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The status bounds are written into the SQL text rather than passed as parameters. A null
		/// options value includes status '0'; setting IncludeEstimates to false raises the lower
		/// bound to '1'. Rows with a null OrderNumber, CustID or AutoID are excluded.
		/// </summary>
		private List<WorkOrderSummary> GetWOSummaries(WOListOptions options)
		{
			List<WorkOrderSummary> workOrders = new List<WorkOrderSummary>();
			string query = @"SELECT OrderNumber, CustID, AutoID, EstWODate, PromisedDate, CompleteDate, PaidDate, Status, Total, StartDate 
                            FROM Orders 
                            WHERE OrderNumber IS NOT NULL 
                            AND CustID IS NOT NULL 
                            AND AutoID IS NOT NULL 
                            AND (Status >= '";
			string includeEstimates = ((options == null) || options.IncludeEstimates) ? "0" : "1";
			query = query + includeEstimates + @"' AND Status <= '4')
                            ORDER BY EstWODate DESC";
			using (OleDbConnection dbConn = new OleDbConnection(DataSetup.WOConnString))
			{
				dbConn.Open();
				using (OleDbCommand command = new OleDbCommand(query, dbConn))
				{
					command.CommandType = System.Data.CommandType.Text;
					using (OleDbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							workOrders.Add(new WorkOrderSummary(reader));
						}
					}
				}
			}
			return workOrders;
		}

		private List<AutoSummary> GetAutoSummaries(string[] autoIDs)
		{
			List<AutoSummary> autoSummaries = new List<AutoSummary>();
			if (autoIDs.Length > 0)
			{
				// Builds one positional placeholder per ID, so three IDs give "IN (?, ?, ?)".
				// Parameters are then added in the same array order, because OLE DB binds them by
				// position, not by name.
				string query = @"SELECT AutoMake, AutoModel, AutoYear, AutoID
                            FROM Automobile WHERE AutoID IN (?";
				for (int i = 1; i < autoIDs.Length; i++)
				{
					query += ", ?";
				}
				query += ")";
				using (OleDbConnection dbConn = new OleDbConnection(DataSetup.AutoShopConnString))
				{
					dbConn.Open();
					using (OleDbCommand command = new OleDbCommand(query, dbConn))
					{
						command.CommandType = System.Data.CommandType.Text;
						for (int i = 0; i < autoIDs.Length; i++)
						{
							command.Parameters.AddWithValue("AutoID" + i, autoIDs[i]);
						}
						using (OleDbDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								AutoSummary autoSummary = new AutoSummary(reader);
								autoSummaries.Add(autoSummary);
							}
						}
					}
				}
			}
			// The empty summary is appended even when no IDs were passed, so the returned list is
			// never empty.
			autoSummaries.Add(AutoSummary.GetEmptyAutoSummary());
			return autoSummaries;
		}

		private List<CustomerSummary> GetCustomerSummaries(string[] custIDs)
		{
			List<CustomerSummary> customerSummaries = new List<CustomerSummary>();
			if (custIDs.Length > 0)
			{
				// Uses the same one-placeholder-per-ID construction as GetAutoSummaries, against
				// the Customer table on the same connection string.
				string query = @"SELECT CustID, Name, CustID
                            FROM Customer WHERE CustID IN (?";
				for (int i = 1; i < custIDs.Length; i++)
				{
					query += ", ?";
				}
				query += ")";
				using (OleDbConnection dbConn = new OleDbConnection(DataSetup.AutoShopConnString))
				{
					dbConn.Open();
					using (OleDbCommand command = new OleDbCommand(query, dbConn))
					{
						command.CommandType = System.Data.CommandType.Text;
						for (int i = 0; i < custIDs.Length; i++)
						{
							command.Parameters.AddWithValue("CustID" + i, custIDs[i]);
						}
						using (OleDbDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								CustomerSummary customerSummary = new CustomerSummary(reader);
								customerSummaries.Add(customerSummary);
							}
						}
					}
				}
			}
			// These two fixed entries are added after the fetched rows. The FirstOrDefault lookup
			// in GetOpenWorkOrdersList can therefore match them when their CustID equals an
			// order's.
			customerSummaries.Add(CustomerSummary.GetNewCustomerSummary());
			customerSummaries.Add(CustomerSummary.GetInvoiceCustomerSummary());
			return customerSummaries;
		}
	}
}
