// Stand-in for the maker's TraditionGame.Utilities NLogManager: static logging through NLog, configured in code,
// to logs/app.log under the application's base directory.
using System;
using System.IO;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace TraditionGame.Utilities
{
    public static class NLogManager
    {
        private static readonly Logger Log = Create();

        private static Logger Create()
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "app.log"),
                Layout = "${longdate} ${level:uppercase=true} ${message}",
                Encoding = Encoding.UTF8
            };
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            return new LogFactory(config).GetLogger("app");
        }

        public static void PublishException(Exception ex) { Log.Error(ex == null ? "(null exception)" : ex.ToString()); }
        public static void LogMessage(string message) { Log.Info(message); }
        public static void Debug(string message) { Log.Debug(message); }
    }
}
