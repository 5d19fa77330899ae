/*
 * Exercises InspectionService directly against the shared sample databases. A template is filled
 * in for a work order, saved through the V1, V2 and V3 calls, read back, changed and deleted.
 * Refusals surface as WebFaultException status codes. NewOrder creates a fresh work order for the
 * first vehicle found by the sample VIN under its own device id, and FilledTemplate turns the
 * single template into an inspection for a given work order number. Each test writes to the
 * databases, which is why the class sits in the "Data" collection.
 */
using System.IO;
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
        /// <summary>
        /// xUnit builds a new class instance per fact, so each fact gets its own service object.
        /// </summary>
        private readonly InspectionService service = new InspectionService();

        private static string NewOrder(string duid)
        {
            DataFolder.SignIn(duid: duid);
            Vehicle vehicle = new VehicleService().GetVehicles("VIN0000000001", null, null, null, null)[0];
            // The string SaveWorkOrder returns is the work order number the tests then pass
            // around.
            return new WorkOrderService().SaveWorkOrder(DataFolder.Json<WorkOrder>("{\"WONumber\":\"-1\",\"MobileInt\":1,\"Status\":1,\"Jobs\":[]}"), vehicle);
        }

        private Inspection FilledTemplate(string woNumber)
        {
            // Single throws unless exactly one template exists, which the sample data provides.
            Inspection inspection = service.GetInspectionTemplates().Single();
            inspection.WONumber = woNumber;
            inspection.WasAdded = true;
            // Item 0 is set to status 2 with a comment so reads can be checked against these
            // values.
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
            // A new order already lists one inspection, numbered STD01, before anything is saved.
            Assert.Equal("STD01", Assert.Single(service.GetInspectionsByWONumber(woNumber)).StdInspectionNumber);

            // SaveInspectionV3 answers the order number and the inspection number joined by
            // Globals.IdDelimiter. The first one saved on a new order is number 1.
            string[] saved = service.SaveInspectionV3(FilledTemplate(woNumber)).Split(Globals.IdDelimiter);
            Assert.Equal(new[] { woNumber, "1" }, saved);
            Inspection read = service.GetInspectionByWONumberAndInspectNum(woNumber, 1);
            Assert.Equal(2, read.Items[0].Status);
            Assert.Equal("Pads worn", read.Items[0].Comments);
            Assert.Equal(woNumber, new WorkOrderService().GetWorkOrderWithInspection(woNumber).LinkedInspection.WONumber);

            read.Items[1].Status = 1;
            Assert.True(service.SaveInspection(read));
            // The update through SaveInspection is seen when the order's inspections are listed
            // again.
            Assert.Equal(1, Assert.Single(service.GetInspectionsByWONumber(woNumber)).Items[1].Status);

            // SaveInspectionV2 answers only the order number.
            Assert.Equal(woNumber, service.SaveInspectionV2(FilledTemplate(woNumber)));
            Assert.True(service.DeleteInspectionV2(woNumber, 1));
            // Once number 1 is deleted, reading it is a NotFound fault rather than a null result.
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.GetInspectionByWONumberAndInspectNum(woNumber, 1)).StatusCode);
            Assert.True(service.DeleteInspection(woNumber));
            // An empty order number is refused as BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.DeleteInspection("")).StatusCode);
        }

        [Fact]
        public void VehicleInspectionsAndTheirFaults()
        {
            DataFolder.SignIn();
            Assert.Equal("STD01", Assert.Single(service.GetInspectionsByVehicleId("SMIT002")).StdInspectionNumber);
            service.SaveInspection(FilledTemplate("SMIT002"));
            // After a save whose WONumber is the vehicle id, the vehicle still lists one
            // inspection, now with WONumber SMIT002A1.
            Assert.Equal("SMIT002A1", Assert.Single(service.GetInspectionsByVehicleId("SMIT002")).WONumber);

            // An unknown vehicle, an unknown order and a null inspection all give BadRequest, not
            // NotFound.
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.GetInspectionsByVehicleId("NONE000")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.GetInspectionsByWONumber("777777777")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.SaveInspection(null)).StatusCode);
        }

        [Fact]
        public void SavingOrRemovingAnInspectionNeedsTheInspectionRight()
        {
            string woNumber = NewOrder("insp-2");
            service.SaveInspection(FilledTemplate(woNumber));
            // Signs in again on the same device as a user whose saves and deletes the asserts
            // below expect to be refused.
            DataFolder.SignIn("writer", "pw", "insp-2");
            Inspection inspection = FilledTemplate("SMIT002");
            Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.SaveInspection(inspection)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.DeleteInspection(woNumber)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.DeleteInspectionV2(woNumber, 1)).StatusCode);
            // Reading is still allowed, and the inspection saved earlier survived the refused
            // deletes.
            Assert.NotNull(service.GetInspectionByWONumberAndInspectNum(woNumber, 1));
        }

        [Fact]
        public void AddingTheOrdersInspectionAgainKeepsItsPictures()
        {
            string woNumber = NewOrder("insp-3");
            Inspection inspection = FilledTemplate(woNumber);
            // The chained assignment gives each item, its file and its icon the same order number.
            inspection.Items.ForEach(i => i.WONumber = i.ItemFile.WONumber = i.Icon.WONumber = woNumber);
            inspection.Items[0].WasFileAdded = true;
            inspection.Items[0].ItemFile.IsEmpty = false;
            service.SaveInspection(inspection);
            // The picture path joins the attachments folder with the file name stored on the saved
            // item.
            string picture = Path.Combine(Globals.AttachmentsPath, service.GetInspectionByWONumberAndInspectNum(woNumber, 1).Items[0].ItemFile.Filename);
            Assert.True(File.Exists(picture));

            // The device sends the same inspection again, say after a timeout, its picture already uploaded.
            inspection.Items[0].WasFileAdded = false;
            // Saving again with WasFileAdded false must leave the stored picture in place.
            service.SaveInspection(inspection);
            Assert.True(File.Exists(picture));
        }

        [Fact]
        public void InspectionIsReadFromAnOrderDatabaseWithoutInspectionNumbers()
        {
            string woNumber = NewOrder("insp-4");
            service.SaveInspection(FilledTemplate(woNumber));
            string database = Path.Combine(DataFolder.FullPath, "W_Orders.mdb");
            // The database is backed up because the test drops a column. The finally block
            // restores it so later tests see the full schema.
            File.Copy(database, database + ".bak", true);
            try
            {
                DataFolder.Sql("W_Orders", "ALTER TABLE Inspection DROP COLUMN InspectNum");
                // With InspectNum gone, the inspection is still read and item 0 keeps status 2.
                Assert.Equal(2, service.GetInspectionByWONumberAndInspectNum(woNumber, 1).Items[0].Status);
            }
            finally
            {
                File.Copy(database + ".bak", database, true);
            }
        }
    }
}
