namespace AutoShopWebService
{
  using System.Collections.Generic;
  using System.ServiceModel;

  /// <summary>
  /// Web service for work order data access.
  /// </summary>
  [ServiceKnownTypeAttribute(typeof(Task))]
  [ServiceContract]
  [ServiceKnownTypeAttribute(typeof(Vehicle))]
  [ServiceKnownTypeAttribute(typeof(Vendor))]
  [ServiceKnownTypeAttribute(typeof(Job))]
  [ServiceKnownTypeAttribute(typeof(WorkOrder))]
  [ServiceKnownTypeAttribute(typeof(Part))]
  [ServiceKnownTypeAttribute(typeof(Customer))]
  [ServiceKnownTypeAttribute(typeof(WorkOrderSummary))]
  [ServiceKnownTypeAttribute(typeof(Sublet))]
  [ServiceKnownTypeAttribute(typeof(WOListOptions))]
  [ServiceKnownTypeAttribute(typeof(Inspection))]
  [ServiceKnownTypeAttribute(typeof(InspectionItem))]
  public interface IWorkOrderService
  {
    /// <summary>
    /// Release lock on work order
    /// </summary>
    /// <param name="woNumber">
    /// Work order number
    /// </param>
    [OperationContract]
    void ReleaseWorkOrderLock(string woNumber);

    /// <summary>
    /// Overwrite lock on given work order
    /// </summary>
    /// <param name="woNumber">
    /// Work order number
    /// </param>
    [OperationContract]
    void OverwriteWorkOrderLock(string woNumber);

    /// <summary>
    /// Retrieve work order data from datasource
    /// </summary>
    /// <param name="woNumber">
    /// Work order to retrieve
    /// </param>
    /// <returns>
    /// Work order requested
    /// </returns>
    [OperationContract]
    WorkOrder GetWorkOrder(string woNumber);

    /// <summary>
    /// Returns a WorkOrder like GetWorkOrder. Any inspection data carried as object or base-typed
    /// members can only be sent because Inspection and InspectionItem are declared as known types
    /// above.
    /// </summary>
    [OperationContract]
    WorkOrder GetWorkOrderWithInspection(string woNumber);

    /// <summary>Get a work order with vehicle.</summary>
    /// <param name="woNumber">Work order number</param>
    /// <returns>WorkOrder and Vehicle objects packed in a list.</returns>
    [OperationContract]
    List<object> GetWorkOrderWithVehicle(string woNumber);

    /// <summary>
    /// Get a list of open work orders on the server.
    /// </summary>
    /// <param name="options">
    /// Options for filtering the list</param>
    /// <returns>
    /// List of work orders accessible to user name in calling service request
    /// </returns>
    [OperationContract]
    List<WorkOrderSummary> GetOpenWorkOrderList(WOListOptions options);

    /// <summary>
    /// Operation names form the WCF contract, so renaming or removing this or SaveWorkOrderV2
    /// breaks clients generated against it. The vehicle travels as a separate argument, not inside
    /// the work order.
    /// </summary>
    [OperationContract]
    string SaveWorkOrder(WorkOrder workOrder, Vehicle vehicle);

    /// <summary>
    /// Kept as its own operation with the same signature, so existing callers of SaveWorkOrder keep
    /// working.
    /// </summary>
    [OperationContract]
    string SaveWorkOrderV2(WorkOrder workOrder, Vehicle vehicle);

    /// <summary>
    /// The price type is a free string. The contract does not limit its values, so callers must
    /// match whatever the service expects.
    /// </summary>
    [OperationContract]
    List<Job> GetStandardTasks(string description, string priceType);

    [OperationContract]
    List<Job> GetStandardSublets(string description);

    /// <summary>
    /// The vehicle id and job type are plain strings, not typed keys.
    /// </summary>
    [OperationContract]
    List<Job> GetWOEstJobs(string vehicleId, string jobType);
  }
}
