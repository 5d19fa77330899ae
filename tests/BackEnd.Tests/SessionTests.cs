using System.Net;
using System.ServiceModel.Web;
using AutoShopWebService;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("Data")]
    public class SessionTests
    {
        private static HttpStatusCode Fault(System.Action call)
        {
            return Assert.Throws<WebFaultException<WinMobileFault>>(call).StatusCode;
        }

        [Fact]
        public void LoginGivesTokenNameAndTechnicianRight()
        {
            string firstName;
            bool isTechnician;
            string token = Session.Login("tech", "secret", "device-1", "MOB", out firstName, out isTechnician);

            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal("tech", firstName);
            Assert.True(isTechnician);
            Session.Login("viewer", "pw", "device-1", "MOB", out firstName, out isTechnician);
            Assert.False(isTechnician);
        }

        [Fact]
        public void WrongPasswordOrUnknownUserIs401()
        {
            string firstName;
            bool isTechnician;
            Assert.Equal(HttpStatusCode.Unauthorized, Fault(() => Session.Login("tech", "wrong", "device-1", "MOB", out firstName, out isTechnician)));
            Assert.Equal(HttpStatusCode.Unauthorized, Fault(() => Session.LoginLite("nobody", "secret", "device-1", "MOB", out firstName, out isTechnician)));
        }

        [Fact]
        public void ValidateFindsTheSessionOnlyFromItsOwnDevice()
        {
            Session session = DataFolder.SignIn();
            Assert.Equal("111-11-1111", session.EmplId);
            Assert.Equal("device-1", session.Duid);
            string token = WebOperationContext.Current.IncomingRequest.Headers[Globals.SessionToken];

            DataFolder.Request(token, "device-2");
            Assert.Equal(HttpStatusCode.Unauthorized, Fault(() => Session.Validate()));
            DataFolder.Request("unknown-token", "device-1");
            Assert.Equal(HttpStatusCode.Unauthorized, Fault(() => Session.Validate()));
            DataFolder.Request(null, "device-1");
            Assert.Equal(HttpStatusCode.Unauthorized, Fault(() => Session.Validate()));
        }

        [Fact]
        public void ValidateActionRefusesRightsBelowTheCode()
        {
            Session viewer = DataFolder.SignIn("viewer", "pw");
            viewer.ValidateAction(SecurityCodes.ViewWO);
            Assert.Equal(HttpStatusCode.Forbidden, Fault(() => viewer.ValidateAction(Globals.WritePermission)));

            Session tech = DataFolder.SignIn();
            tech.ValidateAction(Globals.InspectionPermission);
        }

        [Fact]
        public void GetDuidsListsTheDevicesOfTheAppId()
        {
            string appType = "";
            Assert.Equal(new[] { "device-1" }, Session.GetDuids("", ref appType));
            Assert.Equal("MOB", appType);
            Assert.Equal(new[] { "tablet-9" }, Session.GetDuids("INS", ref appType));
        }
    }
}
