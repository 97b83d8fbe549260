// Stand-in for the outside library Bunkspeed.Common.Base (not served): written from its callers,
// only the members they use. Hands every message on to NLog.

using System;
using System.IO;
using NLog;
using NLog.Config;

namespace Bunkspeed.Common.Base.Diagnostics
{
    /// <summary>
    /// Gives out loggers backed by NLog. When NLog has found no configuration of its own, the
    /// NLog.config beside this assembly is loaded.
    /// </summary>
    public static class LogManager
    {
        private const string ConfigFileName = "NLog.config";

        static LogManager()
        {
            if (NLog.LogManager.Configuration == null)
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(LogManager).Assembly.Location), ConfigFileName);
                if (File.Exists(path))
                {
                    NLog.LogManager.Configuration = new XmlLoggingConfiguration(path);
                }
            }
        }

        public static ILog GetLogger(string name)
        {
            return new NLogLog(NLog.LogManager.GetLogger(name));
        }

        private class NLogLog : ILog
        {
            private readonly Logger _logger;

            public NLogLog(Logger logger)
            {
                _logger = logger;
            }

            public void Debug(object message) => Write(LogLevel.Debug, message);
            public void Info(object message) => Write(LogLevel.Info, message);
            public void Warn(object message) => Write(LogLevel.Warn, message);
            public void Error(object message) => Write(LogLevel.Error, message);

            private void Write(LogLevel level, object message)
            {
                if (message is Exception ex)
                {
                    _logger.Log(level, ex, "{0}", ex.Message);
                }
                else
                {
                    _logger.Log(level, "{0}", message);
                }
            }
        }
    }
}
