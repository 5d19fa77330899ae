using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Data")]
    public class InspectionTests
    {
        private readonly InspectionService service = new InspectionService();

        private static string NewOrder(string duid)
        {
            DataFolder.SignIn(duid: duid);
            Vehicle vehicle = new VehicleService().GetVehicles("VIN0000000001", null, null, null, null)[0];
            return new WorkOrderService().SaveWorkOrder(DataFolder.Json<WorkOrder>("{\"WONumber\":\"-1\",\"MobileInt\":1,\"Status\":1,\"Jobs\":[]}"), vehicle);
        }

        private Inspection FilledTemplate(string woNumber)
        {
            Inspection inspection = service.GetInspectionTemplates().Single();
            inspection.WONumber = woNumber;
            inspection.WasAdded = true;
            inspection.Items[0].Status = 2;
            inspection.Items[0].Comments = "Pads worn";
            return inspection;
        }

        [Fact]
        public void TemplatesAreReadWithTheirItems()
        {
            DataFolder.SignIn();
            Inspection template = Assert.Single(service.GetInspectionTemplates());
            Assert.Equal("Safety check", template.Name);
            Assert.Equal(new[] { "Brakes", "Tires" }, template.Items.Select(i => i.ItemDescription));
        }

        [Fact]
        public void OrderInspectionIsSavedReadUpdatedAndRemoved()
        {
            string woNumber = NewOrder("insp-1");
            Assert.Equal("STD01", Assert.Single(service.GetInspectionsByWONumber(woNumber)).StdInspectionNumber);

            string[] saved = service.SaveInspectionV3(FilledTemplate(woNumber)).Split(Globals.IdDelimiter);
            Assert.Equal(new[] { woNumber, "1" }, saved);
            Inspection read = service.GetInspectionByWONumberAndInspectNum(woNumber, 1);
            Assert.Equal(2, read.Items[0].Status);
            Assert.Equal("Pads worn", read.Items[0].Comments);
            Assert.Equal(woNumber, new WorkOrderService().GetWorkOrderWithInspection(woNumber).LinkedInspection.WONumber);

            read.Items[1].Status = 1;
            Assert.True(service.SaveInspection(read));
            Assert.Equal(1, Assert.Single(service.GetInspectionsByWONumber(woNumber)).Items[1].Status);

            Assert.Equal(woNumber, service.SaveInspectionV2(FilledTemplate(woNumber)));
            Assert.True(service.DeleteInspectionV2(woNumber, 1));
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.GetInspectionByWONumberAndInspectNum(woNumber, 1)).StatusCode);
            Assert.True(service.DeleteInspection(woNumber));
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.DeleteInspection("")).StatusCode);
        }

        [Fact]
        public void VehicleInspectionsAndTheirFaults()
        {
            DataFolder.SignIn();
            Assert.Equal("STD01", Assert.Single(service.GetInspectionsByVehicleId("SMIT002")).StdInspectionNumber);
            service.SaveInspection(FilledTemplate("SMIT002"));
            Assert.Equal("SMIT002A1", Assert.Single(service.GetInspectionsByVehicleId("SMIT002")).WONumber);

            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.GetInspectionsByVehicleId("NONE000")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.GetInspectionsByWONumber("777777777")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.SaveInspection(null)).StatusCode);
        }

        [Fact]
        public void SavingAnInspectionNeedsTheInspectionRight()
        {
            DataFolder.SignIn("writer", "pw");
            Inspection inspection = FilledTemplate("SMIT002");
            Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.SaveInspection(inspection)).StatusCode);
        }
    }
}
