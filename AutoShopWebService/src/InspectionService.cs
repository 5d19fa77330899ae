using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using log4net;
using log4net.Config;

namespace AutoShopWebService {
  /// <summary>
  /// Web HTTP endpoints for inspections. Each public call starts with Session.Validate(); rights
  /// checks happen in the private helpers, or just after Validate() in the remove calls.
  /// </summary>
  public class InspectionService : IInspectionService {
    /// <summary>
    /// UI: setup inspection page when creating a new WO.
    /// </summary>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "templates")]
    public List<Inspection> GetInspectionTemplates() {
      Session session = Session.Validate();
      return GetTemplates(session);
    }

    /// <summary>
    /// UI: loads the inspection page.
    /// 1. Have inspections already started so return those.
    /// 2. If the requested WO inspections haven't been created yet.
    /// </summary>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inpectionsbywo")]
    public List<Inspection> GetInspectionsByWONumber(string woNumber) {
      Session session = Session.Validate();
      // The list starts with capacity 1 because the single-inspection case is common. Nothing
      // depends on that number.
      List<Inspection> inspections = new List<Inspection>(1);
      List<Inspection> woInspections = Inspection.GetLinkedWOInspections(woNumber, session);
      if (woInspections != null && woInspections.Count > 0) {
        // With MultiWOInsp set, every inspection on the WO is returned newest first. Otherwise
        // only the one with the lowest InspectNum is returned, even when more exist.
        if (GARSAVOIniFile.MultiWOInsp)
          inspections.AddRange(woInspections.OrderByDescending(i => i.Date)); else
          inspections.Add(woInspections.OrderBy(i => i.InspectNum).First());
      } else {
        // If no inspections created and an invalid WO number is passed just return templates.
        CheckIsValidWONumberForNewInspections(woNumber);
        // Templates are returned only after the WO check passes. A closed or unknown WO raises a
        // 400 fault instead.
        inspections.AddRange(GetTemplates(session));
      }
      return inspections;
    }

    /// <summary>
    /// UI: unknown. Return a single inspection for the given WO number and inspect-num.
    /// 1. Return inspections that exist for the WO number and inspect-num with or without a corresponding documents rec.
    /// </summary>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inpectionbywoandinspectnum")]
    public Inspection GetInspectionByWONumberAndInspectNum(string woNumber, int inspectNum) {
      Session session = Session.Validate();
      Inspection inspection = Inspection.GetLinkedWOInspection(woNumber, inspectNum, session);
      if (inspection == null) {
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("The requested inspection is no longer available on the server."),
                                                    HttpStatusCode.NotFound);
      }
      return inspection;
    }

    /// <summary>
    /// UI: setup inspection page when vehicle associated with WO has been changed and there are still 
    /// no inspections associated with the WO.
    /// 1. Return linked inspections to vehicle id otherwise return templates.
    /// </summary>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inpectionsbyvehicle")]
    public List<Inspection> GetInspectionsByVehicleId(string vehicleId) {
      Session session = Session.Validate();
      // The vehicle id is checked before any lookup, so an unknown id gives a 400 fault rather
      // than templates.
      CheckIsValidVehicleId(vehicleId);
      List<Inspection> inspections = new List<Inspection>(1);
      List<Inspection> vehicleInspections = Inspection.GetLinkedVehicleInspections(vehicleId, session);
      if (vehicleInspections != null && vehicleInspections.Count > 0) {
        inspections.AddRange(vehicleInspections.OrderByDescending(i => i.Date));
      } else {
        inspections.AddRange(GetTemplates(session));
      }
      return inspections;
    }

    /// <summary>
    /// UI: save inspections.
    /// 1. Validate inspection.
    /// 2. Save inspection.
    /// </summary>
    /// <param name="inspection"></param>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inspectionsave")]
    public bool SaveInspection(Inspection inspection) {
      Session session = Session.Validate();
      if (inspection == null) {
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("Cannot save null inspection."), HttpStatusCode.BadRequest);
      }
      // genNewInspectNum is always true from this endpoint. Inspection.Save decides what that
      // means for the number.
      SaveInspection(inspection, session, true);
      return true;
    }

    /// <summary>
    /// This method returns the wo number whereas our normal save method returns bool.
    /// Used by the WS Radio Win (or anyone whose not expecting a bool to be returned).
    /// </summary>
    /// <param name="inspection"></param>
    /// <returns></returns>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inspectionsaveV2")]
    public string SaveInspectionV2(Inspection inspection) {
      // This goes through the public overload, so the session check and the null check come first.
      // The inspection must still be non-null here, because WONumber is read after the save.
      SaveInspection(inspection);
      return inspection.WONumber;
    }

    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inspectionsaveV3")]
    public string SaveInspectionV3(Inspection inspection) {
      SaveInspection(inspection);
      // The WO number and the inspection number are joined by a single '╕' separator character.
      // Clients split the reply on it, so it must not change.
      return inspection.WONumber + Globals.IdDelimiter + inspection.InspectNum.ToString();
    }

    /// <summary>
    /// UI: delete inspections.
    /// 1. Validate wo number.
    /// 2. Delete existing inspection by wo number.
    /// </summary>
    /// <param name="woNumber"></param>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inspectionremove")]
    public bool DeleteInspection(string woNumber) {
      Session session = Session.Validate();
      session.ValidateAction(SecurityWorker.ActionType.Modify);
      if (String.IsNullOrEmpty(woNumber)) {
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("Cannot remove inspection without a number."), HttpStatusCode.BadRequest);
      }
      Inspection.DeleteInspection(woNumber, session);
      return true;
    }

    /// <summary>
    /// Deletes the inspection for the work order and inspectNumber passed. Does not delete
    /// if the DB does not have InspectNum.
    /// </summary>
    /// <param name="woNumber"></param>
    /// <param name="inspectNum"></param>
    /// <returns></returns>
    [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest,
               UriTemplate = "inspectionremoveV2")]
    public bool DeleteInspectionV2(string woNumber, int inspectNum) {
      Session session = Session.Validate();
      session.ValidateAction(SecurityWorker.ActionType.Modify);
      if (String.IsNullOrEmpty(woNumber)) {
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("Cannot remove inspection without a number."),
          HttpStatusCode.BadRequest);
      }
      // Unlike DeleteInspection(woNumber), this removes only the inspection with the given number.
      Inspection.DeleteInspection(woNumber, inspectNum, session);
      return true;
    }

    private List<Inspection> GetTemplates(Session session) {
      // ReadWrite rights are checked before any query. Every template path, including the ones
      // reached from the lookup endpoints, passes through this check.
      session.ValidateAction(SecurityWorker.ActionType.ReadWrite);
      List<Inspection> inspections = new List<Inspection>();
      string sql = @"SELECT OrderNumber, InspectNo, InspectIcon, [Description], ServiceNo, ID, Comments, InspectPic
                           FROM Inspection
                           order by OrderNumber, InspectNo";
      using (OleDbConnection conn = new OleDbConnection(DataSetup.ShopDataConnString)) {
        conn.Open();
        using (OleDbCommand cmd = new OleDbCommand(sql, conn)) {
          cmd.CommandType = CommandType.Text;
          using (OleDbDataReader reader = cmd.ExecuteReader()) {
            // The Inspection constructor reads ahead and reports through read whether rows remain.
            // One inspection can therefore consume several rows; the rows are ordered by
            // OrderNumber so one template's items stay together. The first Read only guards an
            // empty table.
            if (reader.Read()) {
              bool read = true;
              while (read) {
                Inspection inspection = new Inspection(reader, true, false, out read);
                inspections.Add(inspection);
              }
            }
          }
        }
      }
      // The final order is by Name, not by the SQL order.
      return inspections.OrderBy(i => i.Name).ToList();
    }

    private void SaveInspection(Inspection inspection, Session session, bool genNewInspectNum) {
      session.ValidateAction(SecurityWorker.ActionType.Modify);
      inspection.Save(session, genNewInspectNum);
    }

    private void CheckIsValidWONumberForNewInspections(string woNumber) {
      // "-1" skips the WO checks entirely, so templates come back without a work order existing.
      if (woNumber == Globals.NewWONumber)
        return; // This must be for setup only.
      WorkOrderDBWorker dbw = new WorkOrderDBWorker();
      WorkOrder wo = dbw.GetWorkOrder(woNumber);
      if (wo == null) {
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("No work order was found with number [" + woNumber + "]."),
                                                    HttpStatusCode.BadRequest);
      }
      // This is an ordinal string comparison of the status text. Any status whose string sorts
      // after "4" counts as closed; with multi-digit values, for example, "10" sorts before "4".
      if (wo.Status.ToString().CompareTo("4") > 0) {
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("Work order [" + woNumber + "] is closed and has no linked inspections."),
                                                    HttpStatusCode.BadRequest);
      }
    }

    private void CheckIsValidVehicleId(string vehicleId) {
      VehicleDBWorker dbw = new VehicleDBWorker();
      if (!dbw.IsVehicleFound(vehicleId)) {
        throw new WebFaultException<WinMobileFault>(new WinMobileFault("No vehicle was found with id [" + vehicleId + "]."), 
                                                    HttpStatusCode.BadRequest);
      }
    }
  }
}
