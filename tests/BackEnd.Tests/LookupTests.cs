/*
 * Covers the lookups and uploads of DepartmentService, VehicleService, VendorService and
 * PartService as the mobile client calls them. The constructor signs in before every fact, since
 * xUnit creates one instance per fact. Several tests add rows with DataFolder.Sql or upload
 * records, so expected ids and counts depend on the sample data plus what earlier steps in the
 * same test wrote.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Departments, vehicles, customers, vendors and parts, as the mobile client looks them up.</summary>
    [Collection("Data")]
    public class LookupTests
    {
        public LookupTests()
        {
            DataFolder.SignIn();
        }

        [Fact]
        public void ActiveDepartmentsByName()
        {
            // Expects exactly these two departments, in name order.
            Assert.Equal(new[] { "Body", "Service" }, new DepartmentService().GetDepartmentsOrderByName().Select(d => d.DepartmentName));
        }

        [Fact]
        public void VehiclesFoundByPlateNamePhoneOrFleet()
        {
            VehicleService service = new VehicleService();
            // Plate, part of the name and part of the phone each find the sample vehicle on their
            // own.
            Assert.Equal("SMIT002", Assert.Single(service.GetVehicles(null, "abc1", null, null, null)).VehicleId);
            Assert.Equal("SMIT002", Assert.Single(service.GetVehicles(null, null, "smi", null, null)).VehicleId);
            Assert.Equal("SMIT002", Assert.Single(service.GetVehicles(null, null, null, "0100", null)).VehicleId);
            Assert.Empty(service.GetVehicles(null, null, null, null, "FLEET9"));
            // Passing no search value at all returns an empty list, not every vehicle.
            Assert.Empty(service.GetVehicles(null, null, null, null, null));

            // A customer with two vehicles whose attachments were added turn about.
            DataFolder.Sql("AutoShop", "INSERT INTO Customer (CustID, Name, HomePhone, Type) VALUES ('QUIL001', 'Quill', '555-0900', 'R');" +
                "INSERT INTO Automobile (AutoID, CustID, AutoVIN, AutoMake, ProfileType) VALUES ('QUIL002', 'QUIL001', 'Q1', 'Ford', '1'), ('QUIL003', 'QUIL001', 'Q2', 'Kia', '1');" +
                "INSERT INTO Attachments (DateAdded, [Description], Reference, AttachType, FileName) VALUES ('2026-02-03 00:00:00', 'a', 'AUQUIL002', 'JPG', 'q1.jpg'), " +
                "('2026-02-02 00:00:00', 'b', 'AUQUIL003', 'JPG', 'q2.jpg'), ('2026-02-01 00:00:00', 'c', 'AUQUIL002', 'JPG', 'q3.jpg')");
            // Each vehicle gets only its own files, newest first. QUIL002 holds a before c, and
            // QUIL003 holds b.
            Assert.Equal(new[] { "QUIL002:a,c", "QUIL003:b" }, service.GetVehicles(null, null, "Quill", null, null).Select(v => v.VehicleId + ":" + string.Join(",", v.Files.Select(f => f.FileDescription))));
        }

        [Fact]
        public void CustomersByName()
        {
            Customer customer = Assert.Single(new VehicleService().GetCustomers("mit"));
            Assert.Equal("SMIT001", customer.CustomerId);
            // An empty name finds no customers.
            Assert.Empty(new VehicleService().GetCustomers(""));
        }

        [Fact]
        public void YearsMakesAndModelsOfCars()
        {
            VehicleService service = new VehicleService();
            // Years are listed newest first.
            Assert.Equal(new[] { "2016", "2015" }, service.GetVehicleYears());
            Assert.Equal(new[] { "Ford" }, service.GetVehicleMakes("2015"));
            // The test sorts the models itself, so it does not depend on the order the service
            // returns them in.
            Assert.Equal(new[] { "Fiesta", "Focus" }, service.GetVehicleModels("2015", "Ford").OrderBy(m => m));
        }

        [Fact]
        public void VinDecodeIsIgnoredWithoutACarfaxUpload()
        {
            Assert.Equal((int)ShowCarfaxResult.Ignore, new VehicleService().AllowVinDecode());
        }

        [Fact]
        public void CitiesForZipComeAfterTheState()
        {
            // The state code comes first, followed by the cities for the zip.
            Assert.Equal(new[] { "IL", "Springfield", "Capital City" }, new VehicleService().GetCitiesState("62701"));
            // The shop program's command line ends with the store-id switch.
            string commandLine = Path.Combine(DataFolder.FullPath, "lastCmd.dat");
            // A command-line file whose store-id switch has no value must give the same answer as
            // having no file. The file is deleted in finally.
            File.WriteAllText(commandLine, "GARSAVO.EXE /S:\r\n");
            try { Assert.Equal(new[] { "IL", "Springfield", "Capital City" }, new VehicleService().GetCitiesState("62701")); }
            finally { File.Delete(commandLine); }
        }

        [Fact]
        public void UploadedVehicleWithNewCustomerGetsNewIds()
        {
            // Ids of "0000000" mark both the vehicle and its customer as new.
            Vehicle vehicle = DataFolder.Json<Vehicle>("{\"VehicleId\":\"0000000\",\"LicPlate\":\"new 77\",\"Year\":\"2016\",\"Make\":\"honda\",\"Model\":\"civic\",\"ProdDate\":\"0416\"," +
                "\"Customer\":{\"CustomerId\":\"0000000\",\"Name\":\"Jones\",\"Phone\":\"555-0300\",\"PriceType\":\"R\",\"City\":\"springfield\",\"State\":\"il\",\"Zip\":\"62701\"}}");

            string[] ids = new VehicleService().UploadVehicle(vehicle).Split(Globals.IdDelimiter);

            // The expected ids pair four leading characters with a three-digit counter, for
            // example "new 77" gives NEW7 plus 001 and "Jones" gives JONE plus 001.
            Assert.Equal("NEW7001", ids[0]);
            Assert.Equal("JONE001", ids[1]);
            // The make is stored upper-cased, and the upper-cased plate finds the vehicle.
            Assert.Equal("HONDA", new VehicleService().GetVehicles(null, "NEW 77", null, null, null)[0].Make);

            // Dropping the token from the request makes the same upload fail as Unauthorized.
            DataFolder.Request(null, "device-1");
            Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<WebFaultException<WinMobileFault>>(() => new VehicleService().UploadVehicle(vehicle)).StatusCode);
        }

        [Fact]
        public void VendorsListedAndFoundById()
        {
            Assert.Contains(new VendorService().GetVendors(), v => v.VendorId == "NAPA001");
            Assert.Equal("Napa", new VendorService().GetVendorById("NAPA001").Name);
            // Asking for Globals.CompanyVendorId returns a vendor carrying that id.
            Assert.Equal(Globals.CompanyVendorId, new VendorService().GetVendorById(Globals.CompanyVendorId).VendorId);
        }

        [Fact]
        public void NewVendorIsSavedThenUpdatedAndLinkedToACustomer()
        {
            VendorService service = new VendorService();
            Vendor vendor = DataFolder.Json<Vendor>("{\"VendorId\":\"0000000\",\"Name\":\"Acme Glass\",\"City\":\"Springfield\",\"State\":\"IL\",\"Zip\":\"62701\",\"Phone\":\"555-0400\",\"Contact\":\"Al\",\"WarrantyTaxStatus\":3}");
            string vendorId = service.UploadVendor(vendor).Split(Globals.IdDelimiter)[0];
            Assert.Equal("ACME001", vendorId);
            // Uploading a second new vendor with the same name is refused as BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.UploadVendor(DataFolder.Json<Vendor>("{\"VendorId\":\"0000000\",\"Name\":\"Acme Glass\",\"City\":\"X\",\"State\":\"IL\",\"Zip\":\"1\",\"Phone\":\"1\",\"Contact\":\"A\"}"))).StatusCode);

            vendor = service.GetVendorById(vendorId);
            vendor.Phone = "555-0401";
            vendor.WarrantyTaxStatus = 1;
            service.UploadVendor(vendor);
            Assert.Equal("555-0401", service.GetVendorById(vendorId).Phone);

            // SetTaxStatus answers the vendor id and a customer id, and the vendor then carries
            // that customer id as CustId.
            string[] ids = service.SetTaxStatus(service.GetVendorById(vendorId)).Split(Globals.IdDelimiter);
            Assert.Equal(vendorId, ids[0]);
            Assert.Equal(ids[1], service.GetVendorById(vendorId).CustId);

            // A new vendor that is already a customer keeps that link.
            vendorId = service.UploadVendor(DataFolder.Json<Vendor>("{\"VendorId\":\"0000000\",\"Name\":\"Smith Tow\",\"City\":\"X\",\"State\":\"IL\",\"Zip\":\"1\",\"Phone\":\"1\",\"Contact\":\"S\",\"CustId\":\"SMIT001\",\"WarrantyTaxStatus\":3}")).Split(Globals.IdDelimiter)[0];
            Assert.Equal("SMIT001", service.GetVendorById(vendorId).CustId);
            // An update of a vendor that is no longer there saves it as new, with its email once.
            vendorId = service.UploadVendor(DataFolder.Json<Vendor>("{\"VendorId\":\"GONE001\",\"Name\":\"Bolt\",\"City\":\"X\",\"State\":\"IL\",\"Zip\":\"1\",\"Phone\":\"1\",\"Contact\":\"B\",\"Comments\":\"Call first\",\"Email\":\"bolt@shop.example\",\"WarrantyTaxStatus\":3}")).Split(Globals.IdDelimiter)[0];
            Assert.Equal("bolt@shop.example", service.GetVendorById(vendorId).Email);
        }

        [Fact]
        public void PartsFoundBySearchAndNumberWithThePriceOfTheType()
        {
            PartService service = new PartService();
            Part part = Assert.Single(service.GetParts("filter", "R"));
            Assert.Equal("OF-100", part.PartNumber);
            Assert.Equal("Service", part.LinkedDepartment.DepartmentName);
            Assert.Equal("Napa", part.LinkedVendor.Name);
            // Price is a string, so it is parsed before comparing; type "W" prices the filter at
            // 7.5.
            Assert.Equal(7.5m, decimal.Parse(service.GetPartByPartNumber("OF-100", "W").Price));
            // An unknown part number gives null, not a fault.
            Assert.Null(service.GetPartByPartNumber("NOPE", "R"));
        }
    }
}
