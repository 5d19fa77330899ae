/*
 * Calls ServerService's login variants and diagnostic methods in-process. Connect answers a flat
 * string dictionary holding the token and shop settings, ConnectV2 answers typed ServerSettings,
 * and LoginLite answers only the token, which Session.Validate accepts once it is on a request.
 */
using System.Collections.Generic;
using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Data")]
    public class ServerServiceTests
    {
        private readonly ServerService service = new ServerService();

        [Fact]
        public void LoginAnswersTokenWithShopSettingsAndAutoText()
        {
            // An empty app id is passed, in contrast to the "MOB" that LoginLite gets below.
            Dictionary<string, string> settings = service.Connect("tech", "secret", "device-1", "");

            Assert.False(string.IsNullOrEmpty(settings["SessionToken"]));
            Assert.Equal("Sample Auto Repair", settings["ShopName"]);
            Assert.Equal("95.00", settings["Retail"]);
            Assert.Equal("5555550100", settings["CarfaxLocCode"]);
            Assert.Equal("True", settings["AreInspectionsAuthorized"]);
            Assert.Equal("7.2", settings["DataVersion"]);
            Assert.Equal("Change oil and filter", settings["OIL"]);
        }

        [Fact]
        public void LoginV2AnswersTypedSettingsWithDefaultDepartmentAndVendor()
        {
            ServerSettings settings = service.ConnectV2("tech", "secret", "device-1", null);

            Assert.Equal("Service", settings.DefaultDepartment.DepartmentName);
            Assert.Equal(Globals.CompanyVendorId, settings.DefaultVendor.VendorId);
            Assert.Equal("80.00", settings.LaborRates["Wholesale"]);
            Assert.True(settings.AutoDash);
            Assert.True(settings.PartsTaxable);
            Assert.Equal("Inspect brakes", settings.AutoText["BRK"]);
            // A wrong password fails as Unauthorized instead of returning empty settings.
            Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<WebFaultException<WinMobileFault>>(() => service.ConnectV2("tech", "nope", "device-1", null)).StatusCode);
        }

        [Fact]
        public void LoginLiteAnswersOnlyTheToken()
        {
            string token = service.LoginLite("tech", "secret", "device-1", "MOB");
            // Places the token and device on the current request so Session.Validate can find
            // them.
            DataFolder.Request(token, "device-1");
            Assert.Equal("111-11-1111", Session.Validate().EmplId);
        }

        [Fact]
        public void DiagnosticCallsReadEachDatabaseAndSetting()
        {
            Assert.Equal("Test Successful", service.Test());
            // The expected value is the two sample device ids run together.
            Assert.Equal("device-1tablet-9", service.Test2());
            Assert.Equal("SMIT002", service.Test3());
            Assert.Contains("[startNumber: 1000]", service.Test4());
            Assert.Contains("[uses Access 97: True]", service.Test4());
            Assert.Equal("[INS] [tablet-9]", service.Test5("INS"));
            // An empty app id is reported as MOB with device-1, while "INS" maps to tablet-9.
            Assert.Equal("[MOB] [device-1]", service.Test5(""));
            Assert.StartsWith("I'm awake... ", service.Wakeup());
        }
    }
}
