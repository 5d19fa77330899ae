/*
 * Carries a message as the detail of the service's WebFaultException responses.
 */
using System;

namespace AutoShopWebService
{
   [Serializable]
   internal class WinMobileFault
   {
      public string Message { get; set; }

      public WinMobileFault(string message)
      {
         Message = message;
      }
   }
}
