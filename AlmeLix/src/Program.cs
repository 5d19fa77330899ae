/*
 * Calls a local web service's HTTPS wakeup endpoint and logs the reply. Main runs WakeupServer,
 * which gets the port from GetPort, builds the URL and logs the response; failures are logged, not
 * thrown. Nothing is logged unless the trigger file exists in the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace AlmeLix
{
	class Program
	{
		#region Constants

		// Logging
		private const string LOG_FILE = "ServerWakeup.log";
		private const string LOG_TRIGGER_FILE = "LogServerWakeup.cmd.txt";

		// Wakeup URL
		private const string WAKEUP_URL_START = "https://localhost";
		private const string WAKEUP_URL_END = "/ServerService.svc/ServerService/wakeup";

		#endregion


		#region Main Method

		static void Main(string[] args)
		{
			LogIt("Start wakeup.");

			// Wakeup the server service
			WakeupServer(); 

			LogIt("Finish wakeup.");
		}

		#endregion


		#region Operational Methods

		static void WakeupServer()
		{
			try
			{
				// The callback is set process-wide before DownloadString, so it covers that
				// request: certificates with errors are still accepted when the request URI is
				// loopback, such as localhost.
				ServicePointManager.ServerCertificateValidationCallback = 
					delegate(Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
				{
					// Valid certificates pass; otherwise only the local server is trusted
					if (errors == SslPolicyErrors.None)
					{
						return (true);
					}
					HttpWebRequest request = obj as HttpWebRequest;
					return (request != null && request.RequestUri != null && request.RequestUri.IsLoopback);
				};

				using (WebClient wc = new WebClient())
				{
					string port = GetPort();

					// Assemble URL
					string url = WAKEUP_URL_START + port + WAKEUP_URL_END;

					// Issue Wakeup
					string response = wc.DownloadString(url);
					LogIt(response);
				}
			}
			catch (Exception ex)
			{
				LogIt(ex.Message);
			}
		}

		/// <summary>
		/// Returns a URL port suffix: empty when the port is 443, when no https binding is found or
		/// when appcmd fails to start; otherwise ":" plus the port.
		/// </summary>
		static string GetPort()
		{
			string output;
			using (Process proc = new Process())
			{
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.RedirectStandardOutput = true;
				proc.StartInfo.FileName = Environment.ExpandEnvironmentVariables("%systemroot%\\System32\\inetsrv\\appcmd.exe");
				proc.StartInfo.Arguments = "list sites \"Winworks\"";

				try
				{
					proc.Start();
				}
				catch (Exception ex)
				{
					LogIt(ex.Message);
					return "";
				}		

				// Reading all output before WaitForExit keeps the child from blocking on a full
				// redirected pipe.
				output = proc.StandardOutput.ReadToEnd();
				proc.WaitForExit();
			}

			// binding all in one line, comma separate list
			// e.g.  netPipe/*, https/*:6544 (mapped)
			string[] tokens = output.Split(new Char[] { ',' });
			foreach (string token in tokens)
			{
				if (token.Contains("https"))
				{
					string[] subTokens = token.Split(new Char[] {':'});
					for (int i = 0; i < subTokens.Length - 1; i++)
					{
						if (subTokens[i].Contains("https"))
						{
							string port = subTokens[i + 1];
							LogIt(port);
							return port == "443" ? "" : ":" + port;
						}
					}
				}
			}

			return "";
		}

		#endregion


		#region Logging
		static void LogIt(string message)
		{
			try
			{
				// Logging is opt-in through the trigger file's presence.
				if (File.Exists(LOG_TRIGGER_FILE))
				{
					File.AppendAllText(LOG_FILE, DateTime.Now.ToString() + " : " + message + Environment.NewLine);
				}
			}
			catch 
			{
				// Nothing, logging should not kill others

			}
		}
		#endregion
	}
}
