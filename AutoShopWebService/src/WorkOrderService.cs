using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel.Web;
using System.Net;
using System.Linq;

namespace AutoShopWebService
{
    /// <summary>
    /// Every endpoint first calls Session.Validate(). Lock handling is done per session through the
    /// WorkOrder methods.
    /// </summary>
    public class WorkOrderService : IWorkOrderService
    {
        private static readonly log4net.ILog log = Logger.GetLog(typeof(WorkOrderService));
        // Saves running side by side take turns at Mobile.log and Mobile.LastChange.
        private static readonly object saveLogLock = new object();
        
        /// <summary>
        /// Releases any locks this session holds on the specified work order.
        /// </summary>
        /// <param name="woNumber">Work order number.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "releasewolock")]
        public void ReleaseWorkOrderLock(string woNumber)
        {
            // A new WorkOrder is built from the number only, to release this session's lock
            // without loading the record.
            Session session = Session.Validate();
            WorkOrder workOrder = new WorkOrder(woNumber);
            workOrder.ReleaseLock(session);
        }
        
        /// <summary>
        /// Overrides the lock on the specified work order.
        /// </summary>
        /// <param name="woNumber">Work order number.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "overridewolock")]
        public void OverwriteWorkOrderLock(string woNumber)
        {
            Session session = Session.Validate();
            // This replaces another session's lock with this session's lock and loads no order
            // data.
            WorkOrder workOrder = new WorkOrder(woNumber);
            workOrder.OverwriteLock(session);
        }

        /// <summary>
        /// Gets a work order matching the specified identification number.
        /// </summary>
        /// <returns>Work order matching the specified identification number.</returns>
        /// <param name="woNumber">Work order number.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "getwo")]
        public WorkOrder GetWorkOrder(string woNumber)
        {
            Session session = Session.Validate();
            WorkOrderDBWorker dataWorker = new WorkOrderDBWorker();
            WorkOrder workOrder = dataWorker.GetWorkOrder(woNumber);
            //Populate the tasks and sublets associated with this work order.
            if (workOrder != null)
            {
                // The argument passed here is false, while the vehicle history search passes true.
                workOrder.PopulateJobs(false);
                // The lock is attempted only after the order is loaded, and only when it was
                // found. A missing order returns null instead of a fault.
                workOrder.AttemptLock(session, false);
            }
            return workOrder;
        }

        /// <summary>
        /// Gets a work order matching the specified identification number.
        /// </summary>
        /// <returns>Work order matching the specified identification number.</returns>
        /// <param name="woNumber">Work order number.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "getwowithinspection")]
        public WorkOrder GetWorkOrderWithInspection(string woNumber)
        {
            Session session = Session.Validate();
            // Work order numbers are looked up as 9-character, zero-padded strings, e.g. "1234"
            // becomes "000001234". A value already 9 or more characters long is left unchanged.
            woNumber = woNumber.PadLeft(9, '0');
            WorkOrderDBWorker dataWorker = new WorkOrderDBWorker();
            WorkOrder workOrder = dataWorker.GetWorkOrder(woNumber);
            // A missing order returns null, as GetWorkOrder does.
            if (workOrder != null)
                workOrder.LinkedInspection = Inspection.GetLinkedWOInspections(woNumber, session).FirstOrDefault();
            return workOrder;
        }

        /// <summary>
        /// Gets a work order with associated vehicle matching the specified identification number.
        /// </summary>
        /// <returns>Work order and vehicle matching the specified identification number.</returns>
        /// <param name="woNumber">Work order number.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "getwowithvehicle")]
        public List<Object> GetWorkOrderWithVehicle(string woNumber)
        {
            Session session = Session.Validate();

            woNumber = woNumber.PadLeft(9, '0');
            string vehicleId;
            WorkOrderDBWorker workOrderWorker = new WorkOrderDBWorker();
            WorkOrder workOrder = workOrderWorker.GetWorkOrder(woNumber, out vehicleId);

            // Each missing link is reported as a 403 with its own message. These checks run before
            // jobs are populated and before any lock is taken, so a rejected request never locks
            // the order.
            if(workOrder == null)
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("The work order was not found."), HttpStatusCode.Forbidden);
            if(vehicleId == "")
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("The work order was not linked to a vehicle."), HttpStatusCode.Forbidden);
            // A vehicle ID of "0000000" is rejected separately from an empty one and is reported
            // as a vehicle that has not been configured yet.
            if(vehicleId == Globals.New7CharObjectId)
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("The linked vehicle has not been configured yet."), HttpStatusCode.Forbidden);

            workOrder.PopulateJobs(false);

            VehicleDBWorker vehicleWorker = new VehicleDBWorker();
            Vehicle vehicle = vehicleWorker.GetVehicleByID(vehicleId);
            if (vehicle == null)
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("The linked vehicle was not found."), HttpStatusCode.Forbidden);
            if(vehicle.Customer == null)
                throw new WebFaultException<WinMobileFault>(new WinMobileFault("The linked customer was not found."), HttpStatusCode.Forbidden);

            // The lock is taken last, only after the order, vehicle and customer have all been
            // checked.
            workOrder.AttemptLock(session, false);
            // The result is an untyped list holding two items, the work order first and the
            // vehicle second. Clients depend on this order.
            return new List<Object>() { workOrder, vehicle };
        }

        /// <summary>
        /// Gets the open work order list.
        /// </summary>
        /// <returns>List of open work orders.</returns>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "openwolist")]
        public List<WorkOrderSummary> GetOpenWorkOrderList(WOListOptions options)
        {
            Session.Validate();
            WorkOrderDBWorker dataWorker = new WorkOrderDBWorker();
            return dataWorker.GetOpenWorkOrdersList(options);
        }

        /// <summary>
        /// Saves the work order and vehicle information.
        /// </summary>
        /// <returns>-1 if successful; otherwise, an error message.</returns>
        /// <param name="workOrder">Work order.</param>
        /// <param name="vehicle">Vehicle.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "savewo")]
        public string SaveWorkOrder(WorkOrder workOrder, Vehicle vehicle)
        {
            return SaveWO(workOrder, vehicle);
        }

        /// <summary>
        /// Saves the work order and vehicle information.
        /// </summary>
        /// <returns>-1 if successful; otherwise, an error message.</returns>
        /// <param name="workOrder">Work order.</param>
        /// <param name="vehicle">Vehicle.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "savewoV2")]
        public string SaveWorkOrderV2(WorkOrder workOrder, Vehicle vehicle)
        {
            // The save result, vehicle ID and customer ID are joined with the '╕' character so the
            // client can split one string into three fields. The ID values are read after the
            // save, so they reflect whatever the save left on the passed vehicle and customer
            // objects.
            return SaveWorkOrder(workOrder, vehicle) + Globals.IdDelimiter + vehicle.VehicleId + Globals.IdDelimiter + vehicle.Customer.CustomerId;
        }

        /// <summary>
        /// Gets the tasks stored in standards matching the specified description and price code.
        /// </summary>
        /// <param name="description">Description of the task to look for.</param>
        /// <param name="priceType">Determines the price type of the tasks to search.</param>
        /// <returns>List of standard tasks.</returns>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "stdtasks")]
        public List<Job> GetStandardTasks(string description, string priceType)
        {
            Session.Validate();

            TaskDataWorker dataWorker = new TaskDataWorker();
            return dataWorker.GetStandardTasks(description, priceType);
        }

        /// <summary>
        /// Gets the sublets stored in standards matching the specified description.
        /// </summary>
        /// <param name="description">Description of the task to look for.</param>
        /// <returns>List of standard sublets.</returns>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "stdsublets")]
        public List<Job> GetStandardSublets(string description)
        {
            Session.Validate();

            TaskDataWorker dataWorker = new TaskDataWorker();
            return dataWorker.GetStandardSublets(description);
        }

        /// <summary>
        /// Gets the complete list of work orders jobs for the specified vehicle.
        /// </summary>
        /// <returns>List of tasks or sublets from the vehicle's work orders, newest first.</returns>
        /// <param name="vehicleId">Vehicle identifier.</param>
        /// <param name="jobType">Selects whether tasks or sublets are returned.</param>
        [WebInvoke(
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            UriTemplate = "woestjobs")]
        public List<Job> GetWOEstJobs(string vehicleId, string jobType)
        {
            Session.Validate();
                    
            List<Job> previousJobs = new List<Job>();
            
            // An empty vehicle ID or "0000000" returns an empty list without querying the
            // database.
            if (string.IsNullOrEmpty(vehicleId) || vehicleId == Globals.New7CharObjectId)
                return previousJobs;
            
            // A missing jobType defaults to tasks. Any value containing "Task" selects tasks, and
            // any other value selects sublets.
            if (string.IsNullOrEmpty(jobType))
                jobType = "Task";
            
            //Compile a list of all work orders to walk through.
            List<WorkOrder> workOrders = new List<WorkOrder>();
            WorkOrderDBWorker workOrderWorker = new WorkOrderDBWorker();
            workOrders.AddRange(workOrderWorker.GetOpenWorkOrders(vehicleId));
            // The open order count is passed to the closed order query, so that query can take
            // into account how many orders were already collected.
            workOrders.AddRange(workOrderWorker.GetClosedWorkOrders(vehicleId, workOrders.Count));
            
            //Populate the tasks and sublets associated with each individual work order.
            foreach (WorkOrder workOrder in workOrders)
                workOrder.PopulateJobs(true);
            
            //Extract the data we want out of each work order.
            if (jobType.Contains("Task"))
            {
                foreach(WorkOrder workOrder in workOrders)
                    previousJobs.AddRange(workOrder.Jobs.OfType<Task>());
            }
            else
            {
                foreach(WorkOrder workOrder in workOrders)
                    previousJobs.AddRange(workOrder.Jobs.OfType<Sublet>());
            }
            
            // Jobs from open and closed orders are merged and sorted newest first by their source
            // order's date. A job with a null SrcWorkOrderSummary would throw here.
            return previousJobs.OrderByDescending(j => j.SrcWorkOrderSummary.Date).ToList();
        }

        #region Workers

        /// <summary>
        /// Saves the work order and vehicle information.
        /// </summary>
        /// <returns>-1 if successful; otherwise, an error message.</returns>
        /// <param name="workOrder">Work order.</param>
        /// <param name="vehicle">Vehicle.</param>
        private string SaveWO(WorkOrder workOrder, Vehicle vehicle)
        {
            Session session = Session.Validate();
            // The session must have write permission before any lock check or save runs.
            session.ValidateAction(Globals.WritePermission);

            // A WONumber of "-1" skips the lock check, so a record with that number is saved
            // without a held lock.
            if (workOrder.WONumber != Globals.NewWONumber)
                workOrder.VerifyLock(session);
            
            //Determine metrics being logged.
            int taskCount = 0, partCount = 0, subletCount = 0;
            // The counts stay zero when Jobs is null or empty. They are taken before saving, so
            // they describe the uploaded request.
            if(workOrder.Jobs != null && workOrder.Jobs.Count > 0)
            {
                taskCount = workOrder.Jobs.OfType<Task>().Count();
                // Tasks whose Parts list is null are skipped. For example, tasks with 3 parts, 2
                // parts and null Parts give a partCount of 5.
                partCount = workOrder.Jobs.OfType<Task>().Where(t => t.Parts != null).Sum(t => t.Parts.Count);
                subletCount = workOrder.Jobs.OfType<Sublet>().Count();
            }
            
            // Exceptions from the save propagate from here, so neither the log line nor the marker
            // file is written for a failed save.
            string result = SaveWO(session, workOrder, vehicle);
            
            lock (saveLogLock)
            {
                using (StreamWriter sw = File.AppendText(Path.Combine(Globals.DataPath, "Mobile.log")))
                {
                    // One line is appended per save that returns a result. It holds the local time,
                    // the device's Duid, the save result and the job counts. A save that throws writes
                    // nothing here.
                    string record = DateTime.Now.ToString() + " - " + session.Duid + " - " + result + " - " + taskCount + " task(s) - " + partCount + " part(s) - " + subletCount + " sublet(s)";
                    sw.WriteLine(record);
                }
            
                // Creating the file with an empty using block leaves an empty Mobile.LastChange
                // marker. File.Create truncates an existing file, so it is rewritten after every save
                // attempt that returns.
                using (File.Create(Path.Combine(Globals.DataPath, "Mobile.LastChange"))) {}
            }
            return result;
        }

        /// <summary>
        /// Saves the work order and vehicle information.
        /// </summary>
        /// <returns>-1 if successful; otherwise, an error message.</returns>
        /// <param name="workOrder">Work order.</param>
        /// <param name="vehicle">Vehicle.</param>
        private string SaveWO(Session session, WorkOrder workOrder, Vehicle vehicle)
        {
            string result = "";

            try
            {
                // The result is returned as is. The documented success value is "-1"; any other
                // text is an error message for the client.
                result = WorkOrderDBWorker.SaveUploadedWorkOrder(session, workOrder, vehicle);
            }
            catch (Exception ex)
            {
                // An exact type check is used, so only a WebFaultException<WinMobileFault> passes
                // through unchanged with its own status code. Every other exception is logged and
                // rewrapped as a 500 whose fault message is the original exception message.
                if (ex.GetType() != typeof(WebFaultException<WinMobileFault>))
                {
                    log.Error("Failed to save workorder [" + workOrder.WONumber + "] and vehicle [" + vehicle.VehicleId + "].");
                    log.Debug(ex.Message + ex.StackTrace);
                    throw new WebFaultException<WinMobileFault>(new WinMobileFault(ex.Message), HttpStatusCode.InternalServerError);
                }
                throw;
            }
            
            return result;
        }

        #endregion
    }
}
