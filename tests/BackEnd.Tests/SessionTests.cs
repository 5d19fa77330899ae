/*
 * Checks that Session.Validate fails with 401 both for an unknown token and for no token, even
 * under a known device id.
 */
using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Data")]
    public class SessionTests
    {
        [Fact]
        public void ValidateRefusesAMissingOrUnknownToken()
        {
            DataFolder.Request("unknown-token", "device-1");
            Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<WebFaultException<WinMobileFault>>(() => Session.Validate()).StatusCode);
            DataFolder.Request(null, "device-1");
            Assert.Equal(HttpStatusCode.Unauthorized, Assert.Throws<WebFaultException<WinMobileFault>>(() => Session.Validate()).StatusCode);
        }
    }
}
