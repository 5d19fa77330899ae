/*
 * Declares a WCF contract that returns the history list for a vehicle id. The known-type
 * attributes register WorkOrder, Job, Task, Sublet and Recommendation so the serializer can send
 * them inside that list.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceKnownType(typeof(HistoryItem))]
    [ServiceKnownType(typeof(WorkOrder))]
    [ServiceKnownType(typeof(Job))]
    [ServiceKnownType(typeof(Task))]
    [ServiceKnownType(typeof(Sublet))]
    [ServiceKnownType(typeof(Recommendation))]
    [ServiceContract]
    public interface IHistoryService
    {
        [OperationContract]
        List<HistoryItem> GetHistory(string vehicleId);
    }
}
