using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;

namespace AutoShopWebService
{
    public class Logger
    {
        private static bool _isInited = false;
        private static readonly object _initLock = new object();

        public static ILog GetLog(Type type)
        {
            lock (_initLock)
            {
                if (!_isInited)
                {
                    InitializeLogger();
                }
            }
            return LogManager.GetLogger(type);
        }

        private static void InitializeLogger()
        {
            // Set before configuring so repeated calls skip initialisation; GetLog holds the lock
            // until the appender is attached.
            _isInited = true;
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            PatternLayout patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = "%d [%c] %-5p %m%n";
            patternLayout.ActivateOptions();

            RollingFileAppender roller = new RollingFileAppender();
            roller.Layout = patternLayout;
            roller.AppendToFile = true;
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.MaxSizeRollBackups = 5; //max of 5 log files created when the log hits its max size
            roller.MaximumFileSize = "10MB"; //max file size for active log
            roller.StaticLogFileName = true;
            roller.File = "GARSAVOServer.log";
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);

            // The root logs every level, so all logging goes to GARSAVOServer.log, rolling at 10MB and
            // keeping 5 backups.
            hierarchy.Root.Level = log4net.Core.Level.All;

            hierarchy.Configured = true;
        }
    }
}
