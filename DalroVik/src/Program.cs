/*
 * Entry point of the setup tool. With no arguments it shows UserSelectionForm, given the service's
 * local HTTPS test URL. With a verb it runs that one task and returns its result as the process
 * exit code, where 0 means success.
 */
using System;
using System.Windows.Forms;

namespace DalroVik
{
    static class Program
    {
        /// <summary>
        /// With no argument, opens the app pool identity dialog; an argument names one utility to
        /// run, and its result is the exit code.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                Application.Run(new UserSelectionForm("https://localhost:" + ConfigUtilities.GetSSLPort() + "/ServerService.svc/ServerService/test"));
                return 0;
            }
            switch (args[0])
            {
                case "update":
                    SetupUtilities.UpdateIfAvailable(true);
                    return 0;
                case "test":
                    // The optional second argument goes to the tests, and null is passed when it
                    // is absent.
                    return TestUtilities.RunInstallTests(args.Length > 1 ? args[1] : null);
                case "setpath":
                    // setpath needs the path as the second argument, and the exit code is whatever
                    // SetPathInWebConfig returns.
                    return ConfigUtilities.SetPathInWebConfig(args[1]);
                case "mobileserver":
                    ConfigUtilities.WriteMobileServerFile(true);
                    return 0;
                case "sslcheck":
                    int port = ConfigUtilities.GetSSLPort();
                    bool usesCert = ConfigUtilities.IsPortUsingCert(port);
                    Console.WriteLine("Port " + port + (usesCert ? " uses" : " does not use") + " the certificate.");
                    // Exit code 1 means no certificate is bound to the port, so a script can test
                    // for it.
                    return usesCert ? 0 : 1;
            }
            // An unknown verb also exits with 1.
            return 1;
        }
    }
}
