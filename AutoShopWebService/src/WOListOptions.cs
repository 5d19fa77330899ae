/*
 * Serializable option telling whether work-order lists include estimates.
 */
using System;
using System.Runtime.Serialization;


namespace AutoShopWebService
{
    [DataContract]
    public class WOListOptions
    {
        [DataMember]
        public Boolean IncludeEstimates { get; set; }
    }
}
