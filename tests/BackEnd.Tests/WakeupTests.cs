/*
 * Runs the wakeup executable under mono in a throwaway folder, with an appcmd script that prints
 * the given site line, and checks which https port it writes to its log.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The wakeup tool reading the https port from what appcmd lists for the site, with an appcmd
    /// that prints a given line.
    /// </summary>
    public class WakeupTests
    {
        /// <summary>
        /// Each call gets its own GUID-named root, and systemroot points the tool there so it runs
        /// the scripted appcmd and writes its log into that root. Each log line is cut after its
        /// first " : ", so "x : Start wakeup." becomes "Start wakeup.".
        /// </summary>
        private static string[] LoggedLines(string appcmdOutput)
        {
            string root = Path.Combine(Path.GetTempPath(), "wakeup-" + Guid.NewGuid().ToString("N"));
            DataFolder.Script(root, "System32/inetsrv/appcmd.exe", appcmdOutput);
            File.WriteAllText(Path.Combine(root, "LogServerWakeup.cmd.txt"), "");

            DataFolder.Run("env", "systemroot=\"" + root + "\" mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlmeLix.exe") + "\"", root);
            return File.ReadAllLines(Path.Combine(root, "ServerWakeup.log")).Select(l => l.Substring(l.IndexOf(" : ") + 3)).ToArray();
        }

        [Fact]
        public void HttpsBindingGivesItsPortWhereverItIsListed()
        {
            // Index 1 is the line after "Start wakeup.". Here https comes after the http binding,
            // so only the https port may be logged there.
            Assert.Equal("8443", LoggedLines("SITE \"Winworks\" (id:1,bindings:http/*:80:,https/*:8443:,state:Started)")[1]);
        }

        [Fact]
        public void NoHttpsBindingLogsNoPort()
        {
            string[] lines = LoggedLines("SITE \"Winworks\" (id:1,bindings:http/*:80:,state:Started)");
            Assert.Equal("Start wakeup.", lines[0]);
            // The http port 80 must not be logged as if it were the https port.
            Assert.DoesNotContain(lines, l => l == "80");
            Assert.Equal("Finish wakeup.", lines.Last());
        }
    }
}
