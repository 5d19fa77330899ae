/*
 * Declares a WCF contract for client connection. LoginLite, Connect and ConnectV2 each take
 * username, password, duid and appid, and return a string, a string dictionary and a
 * ServerSettings object respectively.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceContract]
    public interface IServerService
    {
        [OperationContract]
        string LoginLite(string username, string password, string duid, string appid);

        [OperationContract]
        Dictionary<string, string> Connect(string username, string password, string duid, string appid);

        [OperationContract]
        ServerSettings ConnectV2(string username, string password, string duid, string appid);

        /// <summary>
        /// The remaining operations return a string and take no arguments, except Test5, which
        /// takes an app id.
        /// </summary>
        [OperationContract]
        string Test();

        [OperationContract]
        string Test2();

        [OperationContract]
        string Test3();

        [OperationContract]
        string Test4();

        [OperationContract]
        string Test5(string appId);

        [OperationContract]
        string Wakeup();
    }
}
