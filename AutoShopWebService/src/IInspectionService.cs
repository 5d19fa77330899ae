/*
 * Declares a WCF contract for inspections: listing templates, fetching by work-order number, by
 * number and inspection number, or by vehicle, then saving and deleting. Save and delete come in
 * several numbered forms. SaveInspection returns a bool while V2 and V3 return a string, and
 * DeleteInspectionV2 also takes an inspection number.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace AutoShopWebService
{
    [ServiceKnownType(typeof(Inspection))]
    [ServiceKnownType(typeof(InspectionItem))]
    [ServiceKnownType(typeof(InspectionFileHandler))]
    [ServiceContract]
    public interface IInspectionService
    {
        [OperationContract]
        List<Inspection> GetInspectionTemplates();

        [OperationContract]
        List<Inspection> GetInspectionsByWONumber(string woNumber);
        
        [OperationContract]
        Inspection GetInspectionByWONumberAndInspectNum(string woNumber, int inspectNum);

        [OperationContract]
        List<Inspection> GetInspectionsByVehicleId(string vehicleId);

        [OperationContract]
        bool SaveInspection(Inspection inspection);

        [OperationContract]
        string SaveInspectionV2(Inspection inspection);

        [OperationContract]
        string SaveInspectionV3(Inspection inspection);

        [OperationContract]
        bool DeleteInspection(string woNumber);

        [OperationContract]
        bool DeleteInspectionV2(string woNumber, int inspectNum);
    }
}
