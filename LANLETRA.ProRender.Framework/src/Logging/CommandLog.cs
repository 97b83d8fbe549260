/*
 * Records command text at Info level through its own NLog LogFactory, separate from the global
 * LogManager configuration. The factory reads NLogCommands.config from the executing assembly's
 * folder. The static constructor builds the factory and logger once, on first use.
 */
using NLog;
using NLog.Config;
using System;
using System.IO;
using System.Reflection;

namespace LANLETRA.ProRender.Framework.Logging
{
    public class CommandLog
    {
        static LogFactory _factory;
        static Logger     _logger;

        static CommandLog()
        {
            _factory = new LogFactory(new XmlLoggingConfiguration(GetNLogConfigFilePath()));
            _logger = _factory.GetCurrentClassLogger();
        }

        public static void Record(string command)
        {
            _logger.Info(command);
        }

        static String GetNLogConfigFilePath()
        {
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(directory, "NLogCommands.config");
        }
    }
}
