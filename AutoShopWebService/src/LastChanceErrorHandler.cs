/*
 * Logs any exception that reaches the WCF dispatcher unhandled and, unless it is already a
 * FaultException, swaps the outgoing reply for a fault that carries only the exception's message.
 * WCF calls ProvideFault before the reply is sent and HandleError after it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using log4net;

namespace AutoShopWebService
{
    /// <summary>
    /// Logs every exception that no operation handled, and turns it into a fault for the caller.
    /// </summary>
    public class LastChanceErrorHandler : IErrorHandler
    {
        private static readonly ILog log = Logger.GetLog(typeof(LastChanceErrorHandler));

        public bool HandleError(Exception error)
        {
            log.Error("Unhandled exception: " + error.Message + error.StackTrace);
            // Returning true tells WCF the error is dealt with, so it does not abort the session
            // and instance context.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // A FaultException already carries a fault that WCF builds itself, so the prepared
            // reply is left unchanged.
            if (error is FaultException)
                return;
            FaultException faultException = new FaultException(error.Message);
            fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
        }
    }
}
