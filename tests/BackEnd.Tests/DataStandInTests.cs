using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The Jet behaviours of the data stand-in, each through the service code that needs it.
    /// </summary>
    [Collection("Data")]
    public class DataStandInTests
    {
        [Fact]
        public void NextNumbersFollowTheHighestOrderTakenByTopAndOrderBy()
        {
            WorkOrderDBWorker worker = new WorkOrderDBWorker();
            int highest = int.Parse(worker.GetNextWorkOrderNumber(true)) + 1000;
            DataFolder.Sql("W_Orders", "INSERT INTO Orders (OrderNumber, Status) VALUES (?, '1'), (?, '1'), ('/00000007', '0'), ('/00000005', '0')", highest.ToString("D9"), (highest - 1).ToString("D9"));

            Assert.Equal("/00000008", worker.GetNextWorkOrderNumber(false));
            Assert.Equal((highest + 1).ToString("D9"), worker.GetNextWorkOrderNumber(true));
        }

        [Fact]
        public void VehicleLookupReadsTheCustomerAndTheFilesJoinedByAutoId()
        {
            DataFolder.SignIn();
            Vehicle vehicle = Assert.Single(new VehicleService().GetVehicles("VIN0000000001", null, null, null, null));

            Assert.Equal("SMIT002", vehicle.VehicleId);
            Assert.Equal("SMIT001", vehicle.Customer.CustomerId);
            Assert.Equal("Smith", vehicle.Customer.Name);
            Assert.Equal("0315", vehicle.ProdDate);
            Assert.Equal("Front", Assert.Single(vehicle.Files).FileDescription);
        }

        private static WorkOrder NewOrder(int mobileInt)
        {
            return new WorkOrder("-1") { MobileInt = mobileInt, Status = 1, RepairInstructions = "Noise\nfront left", Jobs = new List<Job>() };
        }

        [Fact]
        public void SavedOrderIsReadBackWithTodaysDate()
        {
            DataFolder.SignIn();
            Vehicle vehicle = new VehicleService().GetVehicles("VIN0000000001", null, null, null, null)[0];
            string woNumber = new WorkOrderService().SaveWorkOrder(NewOrder(1), vehicle);

            WorkOrder saved = new WorkOrderService().GetWorkOrder(woNumber);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), saved.Date.Substring(0, 10));
            Assert.Equal("Noise\r\nfront left", saved.RepairInstructions);
        }

        [Fact]
        public void OrderSaveFailingMidwayLeavesNoRow()
        {
            DataFolder.SignIn(duid: "device-rollback");
            Vehicle vehicle = new VehicleService().GetVehicles("VIN0000000001", null, null, null, null)[0];
            vehicle.Customer = null;
            string next = new WorkOrderDBWorker().GetNextWorkOrderNumber(true);

            WebFaultException<WinMobileFault> fault = Assert.Throws<WebFaultException<WinMobileFault>>(() => new WorkOrderService().SaveWorkOrder(NewOrder(7), vehicle));
            Assert.Equal(HttpStatusCode.InternalServerError, fault.StatusCode);
            Assert.Equal(0L, DataFolder.Scalar("W_Orders", "SELECT COUNT(*) FROM Orders WHERE OrderNumber = ?", next));
            Assert.Equal(0L, DataFolder.Scalar("Premium", "SELECT COUNT(*) FROM MobileWorkOrders WHERE WOMobileNumber = 'device-rollback'"));
        }
    }
}
