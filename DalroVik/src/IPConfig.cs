using System.Collections.Generic;

namespace DalroVik
{
    /// <summary>
    /// One IPv4 address of this machine with its interface's settings, as GetLocalIPs finds it.
    /// </summary>
    internal class IPConfig
    {
        public string Address { get; set; }
        public string SubnetMask { get; set; }
        public string Name { get; set; }
        public List<string> DnsServers { get; set; }
        public string DefaultGateway { get; set; }
        public bool AlreadyStatic { get; set; }
        public string Description { get; set; }
    }
}
