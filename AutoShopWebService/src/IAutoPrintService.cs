/*
 * Declares a WCF service contract with three operations: two take a work-order number, a command
 * and email fields and return an int, one returns a status string.
 */
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceContract]
    public interface IAutoPrintService
    {
        [OperationContract]
        int ProcessWO(string woNumber, string cmd, string emailAddress, string emailText);

        [OperationContract]
        int ProcessInspection(string woNumber, string cmd, int inspectionNumber, string emailAddress, string emailText);

        [OperationContract]
        string CheckStatus(string woNumber);
    }
}
