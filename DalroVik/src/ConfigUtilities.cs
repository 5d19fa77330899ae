/*
 * Reads and updates the DataPath setting in ServerFiles\web.config, gathers this machine's IPv4
 * network details, and records machine name plus address in a Mobile.Server file under that data
 * path. It also queries IIS and the HTTP SSL configuration through external command-line tools.
 * WriteMobileServerFile(bool) ties these together: GetLocalIPs supplies the address, and
 * GetPathFromWebConfig supplies the folder. Every web.config path is relative, so results depend
 * on the process's current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;

using log4net;


namespace DalroVik
{
    class ConfigUtilities
    {

        private static readonly log4net.ILog log = DalroVik.Logger.GetLog(typeof(ConfigUtilities));

        /// <summary>
        /// Returns 0 when the first appSettings add element with key DataPath gets the new value
        /// and the file is saved. Returns 1 when no such key exists, and the file is left unsaved.
        /// Returns 4 when web.config is missing.
        /// </summary>
        internal static int SetPathInWebConfig(string garsavoMainPath)
        {
            if (File.Exists("ServerFiles\\web.config"))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load("ServerFiles\\web.config");

                XmlNodeList nodes = xmlDoc.GetElementsByTagName("appSettings");

                // GetElementsByTagName searches all descendants, so add elements nested anywhere
                // below appSettings are matched too.
                foreach (XmlElement element in nodes)
                {
                    XmlNodeList addNodes = element.GetElementsByTagName("add");

                    // Cast each child node as an XmlElement
                    foreach (XmlElement childElement in addNodes)
                    {
                        if (childElement.GetAttribute("key") == "DataPath")
                        {
                            childElement.SetAttribute("value", garsavoMainPath);
                            xmlDoc.Save("ServerFiles\\web.config");
                            return 0;
                        }
                    }
                }
                return 1;
            }

            return 4;
        }

        /// <summary>
        /// Returns the value of the first DataPath key, or an empty string when the key is absent.
        /// A missing file is logged and yields an empty string when silently is true; otherwise it
        /// throws IOException.
        /// </summary>
        internal static string GetPathFromWebConfig(bool silently)
        {
            if (File.Exists("ServerFiles\\web.config"))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load("ServerFiles\\web.config");
                XmlNodeList nodes = xmlDoc.GetElementsByTagName("appSettings");
                foreach (XmlElement element in nodes)
                {
                    XmlNodeList addNodes = element.GetElementsByTagName("add");
                    foreach (XmlElement childElement in addNodes)
                    {
                        if (childElement.GetAttribute("key") == "DataPath")
                        {
                            return childElement.GetAttribute("value");
                        }
                    }
                }

                return "";
            }
            else
            {
                if (silently)
                {
                    log.Error("Web.config not found");
                    return "";
                }
                else throw new IOException("Web.config not found");
            }

        }
        /// <summary>
        /// Builds the list in two passes. First it takes the non-loopback IPv4 addresses from the
        /// DNS entry for the host name. Then it walks the network interfaces and keeps only unicast
        /// addresses found in that first set, so IPv6 addresses never reach the result.
        /// </summary>
        internal static List<IPConfig> GetLocalIPs()
        {
            List<IPConfig> iplist = new List<IPConfig>();
            try
            {
                List<string> prelims = new List<string>();
                IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());

                foreach (IPAddress addr in ipEntry.AddressList)
                {
                    if (addr.ToString() != "127.0.0.1" && addr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        prelims.Add(addr.ToString());
                        log.Info("Adding " + addr.ToString() + " to preliminary address list;");
                    }
                }
                log.Info("Finished preliminary list.");
                // With no candidate addresses, the interface scan is skipped and an empty list is
                // returned.
                if (prelims.Count == 0)
                    return iplist;

                foreach (NetworkInterface netif in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties props = netif.GetIPProperties();
                    if (props == null)
                    {
                        log.Info("Found netif without properties: [" + netif.Name + "]. Skipping.");
                        break;
                    }
                    foreach (UnicastIPAddressInformation address in props.UnicastAddresses)
                    {
                        log.Info("\tUniCast: " + address.Address);
                        // A failure on one address is logged and only that address is dropped; the
                        // scan continues with the next one.
                        try
                        {
                            if (prelims.Contains(address.Address.ToString()))
                            {
                                log.Info("Attempting to add [" + address.Address.ToString() + "] to final list.");
                                IPConfig ic = new IPConfig();
                                ic.Address = address.Address.ToString();
                                ic.SubnetMask = address.IPv4Mask.ToString();
                                ic.Name = netif.Name;
                                ic.DnsServers = props.DnsAddresses.Select(x => x.ToString()).ToList();
                                // Only the first gateway is kept; with none, DefaultGateway is
                                // null.
                                ic.DefaultGateway = props.GatewayAddresses.Count > 0 ? props.GatewayAddresses[0].Address.ToString() : null;
                                // AlreadyStatic is true when DHCP is off for the interface's IPv4
                                // settings.
                                ic.AlreadyStatic = !props.GetIPv4Properties().IsDhcpEnabled;
                                ic.Description = ic.Address + " - " + ic.Name + " - " + netif.NetworkInterfaceType.ToString();
                                iplist.Add(ic);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex.Message + ex.StackTrace);
                        }
                    }

                }
            }

            catch (Exception ex2)
            {
                log.Error("IP lookup failed " + ex2.Message + ex2.StackTrace);
            }
            return iplist;
        }

        /// <summary>
        /// Uses only the first collected address. If none was found, nothing is written. With
        /// silently set and web.config missing, filePath is empty, so Path.Combine gives the bare
        /// name Mobile.Server in the current directory.
        /// </summary>
        internal static void WriteMobileServerFile(bool silently)
        {
            List<IPConfig> iplist = GetLocalIPs();
            string filePath = GetPathFromWebConfig(silently);
            if (iplist.Count > 0)
                WriteMobileServerFile(filePath, iplist[0]);
        }

        internal static void WriteMobileServerFile(string filePath, IPConfig ipConfig)

        {
            if (ipConfig == null)
                return;

            if (string.IsNullOrEmpty(ipConfig.Address))
                return;

            string mobileServerPath = Path.Combine(filePath, "Mobile.Server");
            string serverData = Environment.MachineName + ":" + ipConfig.Address;
            bool needOverwrite = false;
            if (File.Exists(mobileServerPath))
            {
                // Read errors are not caught here and reach the caller; only write errors below
                // are logged.
                using (StreamReader sr = new StreamReader(mobileServerPath))
                {
                    if (sr.ReadLine() != serverData)
                        needOverwrite = true;
                }
            }
            else
                needOverwrite = true;
            
            if (needOverwrite)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(mobileServerPath, false))
                    {
                        sw.Write(serverData);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Mobile.Server write failed: " + ex.Message + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Output is read to the end before WaitForExit. Waiting first could block if the child
        /// filled the redirected output buffer. A start failure comes back as the exception text in
        /// place of output.
        /// </summary>
        internal static string RunProc(string filename, string command)
        {
            using (Process proc = new Process())
            {
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.FileName = filename;
                proc.StartInfo.Arguments = command;
                try { proc.Start(); }
                catch (Exception ex) { return ex.Message + ex.StackTrace; }
                string result = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return result;
            }
        }

        /// <summary>
        /// Any text that does not parse as an integer, including the error messages from
        /// GetSSLPortFromIIS, becomes -1.
        /// </summary>
        internal static int GetSSLPort()
        {
            string port = ConfigUtilities.GetSSLPortFromIIS();
            int iPort;
            if (int.TryParse(port, out iPort))
                return iPort;
            return -1;
        }
        
        /// <summary>
        /// Lists one named IIS site with appcmd and picks the port from its bindings. A start
        /// failure shows a message box and returns an empty string.
        /// </summary>
        internal static string GetSSLPortFromIIS()
        {
            string result;
            using (Process proc = new Process())
            {
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.FileName = Environment.ExpandEnvironmentVariables(@"%systemroot%\System32\inetsrv\appcmd.exe");
                proc.StartInfo.Arguments = @"list sites ""Ixdera""";
                try { proc.Start(); }
                catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message + ex.StackTrace); return ""; }
                result = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
            }
            
            if (result.Contains("bindings"))
            {
                string[] sites = result.Split(':');
                for (int i = 0; i < sites.Length-1; i++)
                {
                    if (sites[i].Contains("https") && i < sites.Length)
                    {
                        return sites[i+1];
                    }
                }
            }

            // When no https segment is found, this text is returned in place of a port.
            return "Error: https binding was not found for Ixdera site";
        }

        /// <summary>
        /// Asks netsh for the SSL binding on all addresses at the given port. Returns true only if
        /// the first line mentioning Certificate Hash also contains the fixed hash value below, and
        /// false when no such line appears.
        /// </summary>
        internal static bool IsPortUsingCert(int port)
        {
            var startInfo = new ProcessStartInfo("netsh", "http show sslcert ipport=0.0.0.0:" + port);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;            

            string result;
            using (var proc = Process.Start(startInfo))
            {
                result = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
            }

            string[] output = result.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            foreach (string line in output)
            {
                if (line.Contains("Certificate Hash"))
                {
                    return line.Contains("21793321024cc74bc1dd9f7f7b9feabf3a47930f");
                }
            }

            return false;
        }
    }
}
