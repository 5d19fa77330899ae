/*
 * Tests the setup tool's utilities for web.config, database checks, the mobile server file, SSL
 * lookup, updating and app-pool identity. InSite and WithVariable change process-wide state, the
 * working directory and environment variables, and restore it in finally blocks. Several tests
 * stand in for appcmd and netsh with scripts made by DataFolder.Script, which print fixed text and
 * record their arguments in a file named after the script plus ".args". The update test serves
 * files through a local TLS-tunnelling proxy thread. The timer and STA thread let the form test
 * run without anyone clicking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DalroVik;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>The setup tool's utilities, run from a folder that holds ServerFiles\web.config.</summary>
    [Collection("Data")]
    public class SetupToolTests
    {
        /// <summary>
        /// A GUID-named folder, so every call gets a new, empty one.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs the call from a folder with the shipped site, its web.config naming the data path.</summary>
        private static T InSite<T>(string dataPath, Func<T> call, bool withConfig = true)
        {
            string folder = NewFolder();
            if (withConfig)
            {
                DataFolder.CopySite(folder, dataPath);
                // A link whose name holds a literal backslash points at the real file. A path
                // built as ServerFiles\web.config then resolves on a Unix file system.
                DataFolder.Run("ln", "-s ServerFiles/web.config \"ServerFiles\\web.config\"", folder);
            }
            string before = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try { return call(); }
            finally { Environment.CurrentDirectory = before; }
        }

        private static T WithVariable<T>(string name, string value, Func<T> call)
        {
            // The old value may be null; setting null again in finally removes the variable.
            string before = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            try { return call(); }
            finally { Environment.SetEnvironmentVariable(name, before); }
        }

        [Fact]
        public void DataPathIsSetInAndReadFromWebConfig()
        {
            // SetPathInWebConfig returns 0 on success, and only then is the path read back.
            Assert.Equal("/data/shop", InSite("/old", () => ConfigUtilities.SetPathInWebConfig("/data/shop") == 0 ? ConfigUtilities.GetPathFromWebConfig(false) : "not set"));
            Assert.Equal(1, InSite("/old", () =>
            {
                // A web.config with no data path setting makes the set call return 1.
                File.WriteAllText(Path.Combine("ServerFiles", "web.config"), "<configuration><appSettings /></configuration>");
                return ConfigUtilities.SetPathInWebConfig("/data/shop");
            }));
            // Without any web.config the set call returns 4 and the read returns an empty string.
            Assert.Equal(4, InSite("", () => ConfigUtilities.SetPathInWebConfig("/data/shop"), false));
            Assert.Equal("", InSite("", () => ConfigUtilities.GetPathFromWebConfig(true), false));
        }

        [Fact]
        public void ConnectionTestReadsTheDatabasesOfThePath()
        {
            Assert.Equal(0, TestUtilities.TestDBConnection(true, DataFolder.FullPath));
            // An empty folder without the databases makes the connection test return 2.
            Assert.Equal(2, TestUtilities.TestDBConnection(true, NewFolder()));
        }

        [Fact]
        public void MobileServerFileHasThisMachinesNameAndFirstAddressAndIsLeftAloneWhenUnchanged()
        {
            string data = NewFolder();
            string file = Path.Combine(data, "Mobile.Server");
            List<IPConfig> addresses = ConfigUtilities.GetLocalIPs();

            // The site's data path is the new folder, so Mobile.Server is written there. It holds
            // the machine name, a colon and the first local address, and no file is written when
            // no address exists.
            InSite(data, () => { ConfigUtilities.WriteMobileServerFile(true); return 0; });
            if (addresses.Count > 0)
                Assert.Equal(Environment.MachineName + ":" + addresses[0].Address, File.ReadAllText(file));
            else
                Assert.False(File.Exists(file));

            // Writes the file, backdates it, and writes identical content again. The unchanged
            // write time shows an unchanged file is not rewritten.
            ConfigUtilities.WriteMobileServerFile(data, new IPConfig { Address = "192.0.2.7" });
            DateTime old = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(file, old);
            ConfigUtilities.WriteMobileServerFile(data, new IPConfig { Address = "192.0.2.7" });
            Assert.Equal(old, File.GetLastWriteTime(file));
        }

        [Fact]
        public void SslPortIsReadFromAppcmdAndItsCertificateFromNetsh()
        {
            string root = NewFolder();
            // The fake appcmd prints a site whose https binding uses 8443. Pointing systemroot at
            // the temp root makes the tool run it.
            DataFolder.Script(root, "System32/inetsrv/appcmd.exe", "SITE \"Ixdera\" (id:1,bindings:https/*:8443:,state:Started)");
            Assert.Equal(8443, WithVariable("systemroot", root, () => ConfigUtilities.GetSSLPort()));
            // The record shows the fake appcmd was asked for this site by name.
            Assert.Equal(new[] { "list", "sites", "Ixdera" }, File.ReadAllLines(Path.Combine(root, "System32/inetsrv/appcmd.exe.args")));

            string other = NewFolder();
            DataFolder.Script(other, "System32/inetsrv/appcmd.exe", "SITE \"Ixdera\" (id:1,bindings:http/*:80:,state:Started)");
            // A site with only an http binding makes GetSSLPort return -1.
            Assert.Equal(-1, WithVariable("systemroot", other, () => ConfigUtilities.GetSSLPort()));

            string path = Environment.GetEnvironmentVariable("PATH");
            DataFolder.Script(root, "netsh", "    Certificate Hash             : 21793321024cc74bc1dd9f7f7b9feabf3a47930f");
            // Prepending the temp folder to PATH, with a Unix colon, makes the fake netsh run
            // first. IsPortUsingCert is true for this reported hash and false for the one below,
            // so the result follows the hash netsh prints.
            Assert.True(WithVariable("PATH", root + ":" + path, () => ConfigUtilities.IsPortUsingCert(8443)));
            DataFolder.Script(other, "netsh", "    Certificate Hash             : fefc33a5084a2c01e04d8b107fbbf621a6ecd4e5");
            Assert.False(WithVariable("PATH", other + ":" + path, () => ConfigUtilities.IsPortUsingCert(8443)));
            Assert.Equal(new[] { "http", "show", "sslcert", "ipport=0.0.0.0:8443" }, File.ReadAllLines(Path.Combine(other, "netsh.args")));
        }

        [Fact]
        public void UpdateDownloadsTheInstallerOfANewerVersionInMobileVersions()
        {
            // The update server over https, reached through a proxy on this machine that answers from a
            // folder, with a certificate for the server's name in the tool's own trust store.
            string served = NewFolder();
            // Holds a separate trust store, so cert-sync adds the test certificate there and not
            // to the real user store.
            string trust = NewFolder();
            // The served installer name carries version 2.0, the one the newer version file
            // announces.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Svr_Typical.exe"), Path.Combine(served, "Svr_Typical.2.0.exe"));
            // A self-signed certificate for the update host name, valid for one day, that the
            // proxy uses to impersonate the server.
            DataFolder.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=www.updates.example -addext subjectAltName=DNS:www.updates.example", served);
            // Exported with an empty password to match the empty password given to
            // X509Certificate2 below.
            DataFolder.Run("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in cert.pem -inkey key.pem -out cert.pfx -passout pass:", served);
            DataFolder.Run("env", "XDG_CONFIG_HOME=" + trust + " cert-sync --user cert.pem", served);
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(served, "cert.pfx"), "");
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            new Thread(() =>
            {
                // Ends when the proxy is stopped.
                try
                {
                    while (true)
                    {
                        using (TcpClient client = proxy.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            try
                            {
                                StreamReader connect = new StreamReader(stream);
                                // Only a CONNECT line opens a tunnel. The loop after it reads
                                // header lines up to the blank line ending the request.
                                bool tunnel = (connect.ReadLine() ?? "").StartsWith("CONNECT ");
                                while (!string.IsNullOrEmpty(connect.ReadLine())) { }
                                // A request that is not a tunnel is dropped; continue still
                                // disposes the client through the using blocks.
                                if (!tunnel)
                                    continue;
                                // After the 200 reply, TLS runs over the same stream as the server
                                // for the tunnelled name.
                                byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                                stream.Write(established, 0, established.Length);
                                using (SslStream tls = new SslStream(stream))
                                {
                                    tls.AuthenticateAsServer(certificate);
                                    // Keeps the last segment of the request line's path, so "GET
                                    // /a/MobileVersions.txt HTTP/1.1" serves MobileVersions.txt
                                    // from the served folder.
                                    string file = Path.Combine(served, (new StreamReader(tls).ReadLine() ?? "").Split(' ')[1].Split('/').Last());
                                    byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                                    // Content-Length and Connection: close let the client read
                                    // exactly the body, and a missing file gets 404 with an empty
                                    // body.
                                    byte[] head = Encoding.ASCII.GetBytes((File.Exists(file) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                                    tls.Write(head, 0, head.Length);
                                    tls.Write(body, 0, body.Length);
                                }
                            }
                            // A request that is no TLS tunnel, such as a plain http one, is closed unanswered.
                            catch (IOException) { }
                            catch (AuthenticationException) { }
                        }
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            // The tool runs under mono with the update argument, the test trust store, and
            // http_proxy aimed at the local proxy.
            string update = "XDG_CONFIG_HOME=" + trust + " http_proxy=http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + " mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalroVik.exe") + "\" update";

            string older = NewFolder();
            File.WriteAllText(Path.Combine(served, "MobileVersions.txt"), "svr=1.0.0.0\r\n");
            DataFolder.Run("env", update, older);
            Assert.Empty(Directory.GetFiles(Path.Combine(older, "AutoUpdate"), "*.exe"));

            string newer = NewFolder();
            // With svr=2.0 the tool downloads Svr_Typical.2.0.exe into AutoUpdate.
            File.WriteAllText(Path.Combine(served, "MobileVersions.txt"), "mob=1.0\r\nsvr=2.0\r\n");
            DataFolder.Run("env", update, newer);
            Assert.True(File.Exists(Path.Combine(newer, "AutoUpdate", "Svr_Typical.2.0.exe")));
            // The installer, started by the tool, logs in its working folder.
            string log = Path.Combine(newer, "AutoUpdate", "AutoUpdate.log");
            // Waits up to about ten seconds for the started installer to write its log.
            for (int i = 0; i < 100 && !File.Exists(log); i++)
                Thread.Sleep(100);
            // The installer's log must begin with the /VERYSILENT switch.
            Assert.StartsWith("/VERYSILENT", File.ReadAllText(log));
            // Stopping the listener makes AcceptTcpClient throw, which ends the proxy thread.
            proxy.Stop();
        }

        [Fact]
        public void SetUserAndRestoreDefaultSendTheirAppcmdCommands()
        {
            string root = NewFolder();
            string appcmd = DataFolder.Script(root, "System32/inetsrv/appcmd.exe", "");
            string[] args = WithVariable("systemroot", root, () =>
            {
                Exception error = null;
                // The form runs on its own STA thread, as WinForms needs. Any exception is kept
                // and rethrown on the test thread after Join.
                Thread ui = new Thread(() =>
                {
                    try
                    {
                        using (UserSelectionForm form = new UserSelectionForm("https://localhost/test"))
                        {
                            // Each appcmd answer is shown in a message box; close them as they open.
                            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
                            // Closes every open form except the one under test.
                            closer.Tick += (s, e) => { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) open.Close(); };
                            closer.Start();
                            form.Controls["cmboUser"].Text = "Bob Smith";
                            // The password holds a quote and a backslash, and the asserts expect
                            // it to reach appcmd unchanged as one argument.
                            form.Controls["txtPassword"].Text = "pa\"ss\\";
                            // The private click handlers are called through reflection with a null
                            // sender, assign first and then restore.
                            typeof(UserSelectionForm).GetMethod("btnAssignId_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                            typeof(UserSelectionForm).GetMethod("btnRestoreDefault_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
                            closer.Stop();
                        }
                    }
                    catch (Exception ex) { error = ex; }
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                ui.Join();
                if (error != null) throw error;
                // The recorded lines span several appcmd calls in order, as the indexes asserted
                // below show.
                return File.ReadAllLines(appcmd + ".args");
            });

            Assert.Equal("set", args[0]);
            Assert.EndsWith("processModel.identityType:SpecificUser", args[3]);
            Assert.EndsWith("processModel.userName:Bob Smith", args[4]);
            Assert.EndsWith("processModel.password:pa\"ss\\", args[5]);
            // After the set call, the pool is stopped and started again.
            Assert.Equal(new[] { "stop", "apppool", "/apppool.name:WinworksAppPool", "start", "apppool", "/apppool.name:WinworksAppPool" }, args.Skip(6).Take(6));
            // The restore call puts the pool back on ApplicationPoolIdentity.
            Assert.EndsWith("processModel.identityType:ApplicationPoolIdentity", args[15]);
        }
    }
}
