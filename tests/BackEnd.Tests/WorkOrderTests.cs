/*
 * Drives WorkOrderService and its helpers against the shared test databases, building orders and
 * vehicles from JSON strings. Each test signs in with its own device id, because order locks
 * belong to a device and a later read or save depends on which device holds them. Saves return ids
 * that later calls use to read orders back, list them, look up jobs or build history. Raw SQL
 * seeds rows and checks the results directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, so these tests do not race on the
    /// shared data folder.
    /// </summary>
    [Collection("Data")]
    public class WorkOrderTests
    {
        private readonly WorkOrderService service = new WorkOrderService();
        /// <summary>
        /// These are the job types the deserializer may pick through the "__type" hints in a Jobs
        /// array.
        /// </summary>
        private static readonly Type[] Known = { typeof(Task), typeof(Sublet) };

        /// <summary>
        /// The task carries one part, OF-100 with Qty "2", and most labor fields as strings. The
        /// first test checks that saving it lowers that part's stock by 2.
        /// </summary>
        private const string TaskJson = "{\"__type\":\"Task:#AutoShopWebService\",\"Name\":\"Brakes\",\"JobId\":1,\"DetailedDesc\":\"Pads\",\"LaborTaxable\":\"0\",\"LaborHours\":\"1.5\",\"LaborRate\":\"95\",\"PartGroup\":\"\"," +
            "\"Parts\":[{\"PartNumber\":\"OF-100\",\"Description\":\"Oil filter\",\"Cost\":\"3.5\",\"Price\":\"9.95\",\"Qty\":\"2\",\"PartCondition\":\"New\",\"PartBrand\":\"Fram\",\"Taxable\":true,\"SuppID\":\"NAPA001\",\"DeptID\":1}]}";
        /// <summary>
        /// The sublet gives Price and Cost as numbers and LaborTaxable "N". One test changes that
        /// value to "L" to check that the update is stored.
        /// </summary>
        private const string SubletJson = "{\"__type\":\"Sublet:#AutoShopWebService\",\"Name\":\"Alignment\",\"JobId\":2,\"Price\":60,\"Cost\":40,\"SuppID\":\"NAPA001\",\"LaborTaxable\":\"N\"}";

        /// <summary>
        /// WONumber "-1" asks for a new number. The job JSON strings are joined with commas into
        /// the Jobs array, so passing no jobs gives an empty array.
        /// </summary>
        private static WorkOrder Order(string woNumber, int mobileInt, params string[] jobs)
        {
            return DataFolder.Json<WorkOrder>("{\"WONumber\":\"" + woNumber + "\",\"MobileInt\":" + mobileInt + ",\"Status\":1,\"RepairInstructions\":\"Squeal\",\"Jobs\":[" + string.Join(",", jobs) + "]}", Known);
        }

        /// <summary>
        /// The all-zero VehicleId and CustomerId send a vehicle and customer with no existing
        /// record. The first test checks that the save gives them ids made from the plate and the
        /// name.
        /// </summary>
        private static Vehicle NewVehicle(string plate, string customer)
        {
            return DataFolder.Json<Vehicle>("{\"VehicleId\":\"0000000\",\"LicPlate\":\"" + plate + "\",\"Year\":\"2015\",\"Make\":\"Ford\",\"Model\":\"Focus\",\"Odometer\":\"1200\"," +
                "\"Customer\":{\"CustomerId\":\"0000000\",\"Name\":\"" + customer + "\",\"Phone\":\"555-0500\",\"PriceType\":\"R\",\"City\":\"Springfield\",\"State\":\"IL\",\"Zip\":\"62701\"}}");
        }

        [Fact]
        public void NewOrderWithNewVehicleAndCustomerIsSavedAndReadBackLocked()
        {
            DataFolder.SignIn(duid: "wo-device-1");
            // Stock is read before the save so the deduction for the task's part can be checked
            // against it.
            double stock = Convert.ToDouble(DataFolder.Scalar("ShopData", "SELECT InvStock FROM Inventory WHERE InvPartNo = 'OF-100'"));
            Vehicle vehicle = NewVehicle("WO1", "Brown");
            // The V2 save returns the order, vehicle and customer ids joined by
            // Globals.IdDelimiter, in that order.
            string[] ids = service.SaveWorkOrderV2(Order("-1", 1, TaskJson, SubletJson), vehicle).Split(Globals.IdDelimiter);

            Assert.Equal("WO1X001", ids[1]);
            Assert.Equal("BROW001", ids[2]);
            WorkOrder saved = service.GetWorkOrder(ids[0]);
            Task task = saved.Jobs.OfType<Task>().Single();
            Assert.Equal("Brakes", task.Name);
            Assert.Equal("OF-100", task.Parts.Single().PartNumber);
            Assert.Equal("Alignment", saved.Jobs.OfType<Sublet>().Single().Name);
            // 1 is the status a device sees when it holds the lock. The lock test shows a second
            // device seeing 2.
            Assert.Equal(1, saved.LockedStatus);
            // The stock falls by the part's Qty of 2.
            Assert.Equal(stock - 2, Convert.ToDouble(DataFolder.Scalar("ShopData", "SELECT InvStock FROM Inventory WHERE InvPartNo = 'OF-100'")));
            // The same upload again answers the number already given to it.
            Assert.Equal(ids[0], service.SaveWorkOrder(Order("-1", 1, TaskJson), vehicle));
        }

        [Fact]
        public void IncompleteNewVehicleIsLeftInPremiumWithTheCustomersEmail()
        {
            DataFolder.SignIn(duid: "wo-device-7");
            // The vehicle has no plate, year or model, and its customer has an email address but
            // no phone or address.
            Vehicle vehicle = DataFolder.Json<Vehicle>("{\"VehicleId\":\"0000000\",\"Vin\":\"1HGVIN77\",\"Make\":\"Honda\",\"Odometer\":\"5\"," +
                "\"Customer\":{\"CustomerId\":\"0000000\",\"Name\":\"Walk In\",\"Email\":\"walk@in.example\",\"PriceType\":\"R\"}}");
            string woNumber = service.SaveWorkOrder(Order("-1", 1, TaskJson), vehicle);

            // The ? placeholder takes the order number, so the row is looked up by order and VIN.
            Assert.Equal("walk@in.example", DataFolder.Scalar("Premium", "SELECT CustEmail FROM Autos WHERE WONumber = ? AND VIN = '1HGVIN77'", woNumber));
        }

        [Fact]
        public void ExistingOrderSavesChangedJobs()
        {
            DataFolder.SignIn(duid: "wo-device-2");
            string woNumber = service.SaveWorkOrder(Order("-1", 1, TaskJson, SubletJson), NewVehicle("WO2", "Green"));
            WorkOrder loaded = service.GetWorkOrder(woNumber);

            // The task comes without its detailed description, the order without repair instructions.
            string changedTask = TaskJson.Replace("\"LaborHours\":\"1.5\"", "\"LaborHours\":\"2\"").Replace("\"DetailedDesc\":\"Pads\",", "");
            // The added job gets JobId 9 and a new name. Renaming its "Parts" key to "X" means it
            // is sent without parts.
            string added = TaskJson.Replace("\"JobId\":1", "\"JobId\":9").Replace("Brakes", "Rotate tires").Replace(",\"Parts\":[{", ",\"X\":[{");
            WorkOrder order = Order(woNumber, 2, changedTask, SubletJson.Replace("\"LaborTaxable\":\"N\"", "\"LaborTaxable\":\"L\""), added);
            order.RepairInstructions = null;
            // The vehicle is taken from index 1 of the order-with-vehicle pair.
            Assert.Equal(woNumber, service.SaveWorkOrder(order, service.GetWorkOrderWithVehicle(woNumber)[1] as Vehicle));

            WorkOrder saved = service.GetWorkOrder(woNumber);
            // The jobs come back in the order they were sent, with the new job last.
            Assert.Equal(new[] { "Brakes", "Alignment", "Rotate tires" }, saved.Jobs.Select(j => j.Name));
            Assert.Equal("2", ((Task)saved.Jobs[0]).LaborHours);
            Assert.Equal("L", ((Sublet)saved.Jobs[1]).LaborTaxable);
            // The saved total is asserted to be zero.
            Assert.Equal(0m, saved.Total);
        }

        [Fact]
        public void NextNumbersFollowTheHighestOrder()
        {
            WorkOrderDBWorker worker = new WorkOrderDBWorker();
            // Adding 1000 puts the seeded numbers above every existing nine-digit order. For
            // example, if "000000042" comes back, rows "000001042" and "000001041" are inserted
            // and "000001043" is expected next.
            int highest = int.Parse(worker.GetNextWorkOrderNumber(true)) + 1000;
            DataFolder.Sql("W_Orders", "INSERT INTO Orders (OrderNumber, Status) VALUES (?, '1'), (?, '1'), ('/00000007', '0'), ('/00000005', '0')", highest.ToString("D9"), (highest - 1).ToString("D9"));

            // The slash-prefixed series follows its highest row, /00000007, and not the count of
            // rows, so /00000008 is expected.
            Assert.Equal("/00000008", worker.GetNextWorkOrderNumber(false));
            Assert.Equal((highest + 1).ToString("D9"), worker.GetNextWorkOrderNumber(true));
        }

        [Fact]
        public void OrderSaveFailingMidwayLeavesNoRow()
        {
            DataFolder.SignIn(duid: "device-rollback");
            // The vehicle is an existing one. Clearing its customer makes the save fail partway
            // through.
            Vehicle vehicle = new VehicleService().GetVehicles("VIN0000000001", null, null, null, null)[0];
            vehicle.Customer = null;
            // This is the number the failing save would have taken.
            string next = new WorkOrderDBWorker().GetNextWorkOrderNumber(true);

            Assert.Equal(HttpStatusCode.InternalServerError, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.SaveWorkOrder(Order("-1", 7), vehicle)).StatusCode);
            // COUNT comes back as a long, so the comparison uses 0L. No rows may remain in either
            // database after the failure.
            Assert.Equal(0L, DataFolder.Scalar("W_Orders", "SELECT COUNT(*) FROM Orders WHERE OrderNumber = ?", next));
            Assert.Equal(0L, DataFolder.Scalar("Premium", "SELECT COUNT(*) FROM MobileWorkOrders WHERE WOMobileNumber = 'device-rollback'"));
        }

        [Fact]
        public void OrderWithVehicleAndItsFaults()
        {
            DataFolder.SignIn(duid: "wo-device-3");
            string woNumber = service.SaveWorkOrder(Order("-1", 1, TaskJson), NewVehicle("WO3", "White"));

            // The number is passed without leading zeros, and the returned order still carries the
            // padded number.
            var both = service.GetWorkOrderWithVehicle(woNumber.TrimStart('0'));
            Assert.Equal(woNumber, ((WorkOrder)both[0]).WONumber);
            Assert.Equal("White", ((Vehicle)both[1]).Customer.Name);

            // Returns the status code of the fault thrown for a given order number.
            Func<string, HttpStatusCode> fault = wo => Assert.Throws<WebFaultException<WinMobileFault>>(() => service.GetWorkOrderWithVehicle(wo)).StatusCode;
            Assert.Equal(HttpStatusCode.Forbidden, fault("777777777"));
            // One order points at the all-zero auto id and the other at an auto id with no
            // vehicle. Both must be refused with Forbidden, like an unknown number.
            DataFolder.Sql("W_Orders", "INSERT INTO Orders (OrderNumber, AutoID, Status) VALUES ('000009001', '0000000', '1'), ('000009002', 'GONE001', '1')");
            Assert.Equal(HttpStatusCode.Forbidden, fault("9001"));
            Assert.Equal(HttpStatusCode.Forbidden, fault("9002"));
            // For an unknown number, these reads return null instead of faulting.
            Assert.Null(service.GetWorkOrder("777777777"));
            Assert.Null(service.GetWorkOrderWithInspection("777777777"));
        }

        [Fact]
        public void OpenOrderListSummarisesEachOrder()
        {
            DataFolder.SignIn(duid: "wo-device-4");
            string woNumber = service.SaveWorkOrder(Order("-1", 1, TaskJson), NewVehicle("WO4", "Black"));

            WorkOrderSummary summary = service.GetOpenWorkOrderList(new WOListOptions()).Single(s => s.WONumber == woNumber);
            Assert.Equal("Black", summary.CustomerName);
            // The description is the two-digit year followed by the make and model in upper case,
            // here from "2015", "Ford" and "Focus".
            Assert.Equal("15 FORD FOCUS", summary.VehicleDescription);
        }

        [Fact]
        public void LockIsSeenOverriddenAndReleasedByAnotherDevice()
        {
            DataFolder.SignIn(duid: "lock-a");
            string woNumber = service.SaveWorkOrder(Order("-1", 1, TaskJson), NewVehicle("WO5", "Gray"));
            // Reading the order gives lock-a the lock.
            service.GetWorkOrder(woNumber);

            DataFolder.SignIn(duid: "lock-b");
            Assert.Equal(2, service.GetWorkOrder(woNumber).LockedStatus);
            // The override moves the lock to lock-b, so lock-b's next read reports 1.
            service.OverwriteWorkOrderLock(woNumber);
            Assert.Equal(1, service.GetWorkOrder(woNumber).LockedStatus);

            DataFolder.SignIn(duid: "lock-a");
            // lock-a lost the lock, so its save fails with Conflict.
            Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.SaveWorkOrder(Order(woNumber, 2, TaskJson), null)).StatusCode);

            DataFolder.SignIn(duid: "lock-b");
            // After lock-b releases the lock, lock-a's next read takes it again and reports 1.
            service.ReleaseWorkOrderLock(woNumber);
            DataFolder.SignIn(duid: "lock-a");
            Assert.Equal(1, service.GetWorkOrder(woNumber).LockedStatus);

            // An employee whose name is not plain ASCII overrides the lock and saves.
            DataFolder.Sql("AutoShop", "INSERT INTO Employees (NickName, Name, IDNumber, Password, Security, Status) VALUES ('rené', 'René', '555-55-5555', 'pw', 4, '1')");
            // The vehicle is read before signing in as the new employee.
            Vehicle vehicle = service.GetWorkOrderWithVehicle(woNumber)[1] as Vehicle;
            // The first two arguments give the nickname and password of the employee inserted
            // above.
            DataFolder.SignIn("rené", "pw", "lock-c");
            service.OverwriteWorkOrderLock(woNumber);
            Assert.Equal(woNumber, service.SaveWorkOrder(Order(woNumber, 3, TaskJson), vehicle));
        }

        [Fact]
        public void OpeningAnOrderReleasesTheDevicesLockOnAnEstimate()
        {
            DataFolder.SignIn(duid: "lock-d");
            string woNumber = service.SaveWorkOrder(Order("-1", 1, TaskJson), NewVehicle("WO7", "Teal"));
            WorkOrder estimate = Order("-1", 2, TaskJson);
            estimate.Status = WorkOrder.EstimateStatus;
            string estimateNumber = service.SaveWorkOrder(estimate, NewVehicle("WO8", "Plum"));
            service.GetWorkOrder(estimateNumber);
            // Opening the work order drops this device's lock on the estimate, so another device
            // gets the estimate unlocked.
            service.GetWorkOrder(woNumber);

            DataFolder.SignIn(duid: "lock-e");
            Assert.Equal(1, service.GetWorkOrder(estimateNumber).LockedStatus);
        }

        [Fact]
        public void StandardTasksSubletsAndEarlierJobsOfTheVehicle()
        {
            DataFolder.SignIn(duid: "wo-device-6");
            // Exactly one standard task must match "oil" with "R" as the second argument.
            Task oil = (Task)Assert.Single(service.GetStandardTasks("oil", "R"));
            Assert.Equal("Drain and fill", oil.DetailedDesc);
            Sublet alignment = (Sublet)Assert.Single(service.GetStandardSublets("align"));
            Assert.Equal("Napa", alignment.LinkedVendor.Name);

            string[] ids = service.SaveWorkOrderV2(Order("-1", 1, TaskJson, SubletJson), NewVehicle("WO6", "Blue")).Split(Globals.IdDelimiter);
            // With a null job type, only the task comes back for this vehicle. "Sublet" gives the
            // sublet, and the all-zero vehicle id gives nothing.
            Assert.Equal("Brakes", Assert.Single(service.GetWOEstJobs(ids[1], null)).Name);
            Assert.Equal("Alignment", Assert.Single(service.GetWOEstJobs(ids[1], "Sublet")).Name);
            Assert.Empty(service.GetWOEstJobs("0000000", "Task"));
        }

        [Fact]
        public void HistoryListsOpenAndArchivedOrdersAndRecommendations()
        {
            DataFolder.SignIn(duid: "history-1");
            string[] ids = service.SaveWorkOrderV2(Order("-1", 1, TaskJson), NewVehicle("HIS1", "Gold")).Split(Globals.IdDelimiter);
            // The archive file is deleted and rebuilt from the order schema script, so no rows
            // from an earlier run stay in it.
            File.Delete(Path.Combine(DataFolder.FullPath, "ARC2025.arc"));
            DataFolder.Sql("ARC2025.arc", File.ReadAllText(Path.Combine(DataFolder.Root, "AutoShopWebService", "Data", "W_Orders.sql")));
            // Archived order 500 belongs to the new vehicle and has one sublet, "Tow", with a
            // total of 120.5.
            DataFolder.Sql("ARC2025.arc", "INSERT INTO Orders (OrderNumber, AutoID, EstWODate, Status, Total) VALUES ('000000500', ?, '2025-06-01 08:00:00', '4', 120.5);" +
                "INSERT INTO Subs (OrderNumber, SuppID, Description, Amount, TaskID, Cost, Tax) VALUES ('000000500', 'NAPA001', 'Tow', 80, 2, 50, 'N')", ids[1]);
            // This row points order 500 at the archive. The archive name is stored with a trailing
            // space, as shown.
            DataFolder.Sql("MgmtData", "INSERT INTO Orders (OrderNumber, AutoID, Archive) VALUES ('000000500', ?, 'ARC2025 ')", ids[1]);
            // The vehicle gets a recommendation text and two history rows with the same service
            // number but different due dates.
            DataFolder.Sql("AutoShop", "UPDATE Automobile SET Recommendations = 'Replace wipers' WHERE AutoID = ?;" +
                "INSERT INTO History (AutoID, ServiceNo, DueDate) VALUES (?, 12, '2026-01-01 00:00:00'), (?, 12, '2099-01-01 00:00:00')", ids[1], ids[1], ids[1]);

            var history = new HistoryService().GetHistory(ids[1]);

            // The open order is listed before the archived one.
            Assert.Equal(new[] { ids[0], "000000500" }, history.OfType<WorkOrder>().Select(w => w.WONumber));
            Assert.Equal("Brakes", history.OfType<WorkOrder>().First().Jobs.Single().Name);
            Assert.Equal(120.5m, history.OfType<WorkOrder>().Last().Total);
            Assert.Equal("Tow", history.OfType<WorkOrder>().Last().Jobs.OfType<Sublet>().Single().Name);
            // The history gives the recommendations "Oil change" and "Replace wipers", in that
            // order.
            Assert.Equal(new[] { "Oil change", "Replace wipers" }, history.OfType<Recommendation>().Select(r => r.Description));
            // A vehicle id with no orders yields an empty history.
            Assert.Empty(new HistoryService().GetHistory(Globals.New7CharObjectId));
        }
    }
}
