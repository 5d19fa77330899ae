/*
 * RunningHost is an xUnit class fixture that starts the web host as a separate process and lets
 * tests reach it over HTTP. The constructor copies the site into a fresh temp folder and picks a
 * free loopback port. It then starts WebHost.exe under mono with the site folder and base URL, and
 * polls the test endpoint until it answers 200. Call turns any reply, success or HTTP error, into
 * a status and body pair, and SignIn builds on it to get a session token. HostTests shares one
 * host across its facts, and disposing the fixture kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The web host stand-in serving a copy of the shipped ServerFiles site, with DataPath set to
    /// the fixture's data folder, on 127.0.0.1.
    /// </summary>
    public class RunningHost : IDisposable
    {
        /// <summary>
        /// Ends with a slash, so paths passed to Call are appended without a leading one.
        /// </summary>
        public readonly string BaseUrl;
        private readonly Process process;

        public RunningHost()
        {
            // A GUID-named folder gives each fixture its own copy of the site.
            string folder = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            DataFolder.CopySite(folder, DataFolder.FullPath);
            string site = Path.Combine(folder, "ServerFiles");

            // Binding to port 0 makes the OS choose a free port. The listener is stopped at once
            // so the host can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            // The exe and site paths are quoted so spaces in them stay inside one argument.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebHost.exe") + "\" \"" + site + "\" " + BaseUrl) { UseShellExecute = false });
            // Up to 100 tries 100 ms apart, about ten seconds. Call returns status 0 while nothing
            // listens yet, which keeps the loop going.
            for (int i = 0; i < 100 && Call("GET", "ServerService.svc/ServerService/test", null).Status != 200; i++)
                Thread.Sleep(100);
        }

        public struct Answer
        {
            public int Status;
            public string Body;
        }

        /// <summary>
        /// Sends one request to BaseUrl plus path. The optional token and duid go out as the
        /// SessionToken and duid headers.
        /// </summary>
        public Answer Call(string method, string path, string json, string token = null, string duid = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            if (token != null)
                request.Headers["SessionToken"] = token;
            if (duid != null)
                request.Headers["duid"] = duid;
            try
            {
                // A null json sends no body and no content type, as the GET in the constructor
                // needs.
                if (json != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    request.ContentType = "application/json";
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return Read(response);
            }
            catch (WebException ex)
            {
                // A WebException with no response, such as a refused connection, becomes status 0
                // with the message as body. HTTP error replies like 401 are read like successes so
                // tests can assert on them.
                if (ex.Response == null)
                    return new Answer { Status = 0, Body = ex.Message };
                return Read((HttpWebResponse)ex.Response);
            }
        }

        private static Answer Read(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return new Answer { Status = (int)response.StatusCode, Body = reader.ReadToEnd() };
        }

        public string SignIn()
        {
            // Signs in as the sample technician on device-1, the same duid the vehicle call below
            // sends.
            Answer answer = Call("POST", "ServerService.svc/ServerService/loginlite", "{\"username\":\"tech\",\"password\":\"secret\",\"duid\":\"device-1\",\"appid\":\"MOB\"}");
            Assert.Equal(200, answer.Status);
            // The reply body is a JSON string, so trimming the quotes leaves the bare token.
            return answer.Body.Trim('"');
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    /// <summary>
    /// Being in the same xUnit collection as the other data tests keeps them from running in
    /// parallel with this one.
    /// </summary>
    [Collection("Data")]
    public class HostTests : IClassFixture<RunningHost>
    {
        private readonly RunningHost host;

        public HostTests(RunningHost host)
        {
            this.host = host;
        }

        [Fact]
        public void SignInWithWrappedBodyThenCallWithTokenHeaders()
        {
            string token = host.SignIn();

            RunningHost.Answer answer = host.Call("POST", "VehicleService.svc/VehicleService/vehicles", "{\"vin\":\"VIN0000000001\"}", token, "device-1");
            Assert.Equal(200, answer.Status);
            Assert.Contains("\"VehicleId\":\"SMIT002\"", answer.Body);
            // The same token sent with another duid gets 401, so a token is only accepted with the
            // device it was issued for.
            Assert.Equal(401, host.Call("POST", "VehicleService.svc/VehicleService/vehicles", "{\"vin\":\"VIN0000000001\"}", token, "other-device").Status);
        }
    }
}
