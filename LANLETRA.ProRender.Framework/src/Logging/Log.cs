/*
 * Sends log messages to one named logger, which the static constructor gets once. The Error,
 * Warning, Info and Debug methods pass each message to that logger and, when writeToOutput is set,
 * also hand WriteToOutput a copy with a six-character level prefix. DetailedInfo and DetailedDebug
 * first check the DetailedLogging flag that EnableDetailedLogging sets. Start writes a header
 * block that ends with a memory reading. MemoryUsage keeps its last reading in static state, so
 * each later call also reports the change since the call before it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using LANLETRA.ProRender.Framework.Config;
using Bunkspeed.Common.Base.Diagnostics;

namespace LANLETRA.ProRender.Framework.Logging
{
    public class Log
    {
        private static readonly ILog _log;
        /// <summary>
        /// Private byte count from the last MemoryUsage call. It stays zero until the first call,
        /// and MemoryUsage reads zero as meaning there is no earlier reading to take a delta from.
        /// </summary>
        private static long _lastMemoryUsage;
        private const string Name = "ProRender";
        private const long BytesPerMegabyte = 1024 * 1024;

        #region Properties

        public static bool DetailedLogging { get; private set; } = false;

        #endregion

        static Log()
        {
            _log = LogManager.GetLogger(Name);
        }

        public static void Start(IConfig config, int rprVersion)
        {
            Info($"{config.Product.Name} Log", true);
            Info($"-----------------------------------------------------------------------------", true);
            Info($"Version: {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion}", true);
            Info($"Date: {DateTime.Now.ToString("MM/dd/yyyy")}", true);
            Info($".NET Version: {Environment.Version}", true);
            // The version is printed in hexadecimal, so 4096 is written as "1000".
            Info($"ProRender Version: {rprVersion.ToString("X")}", true);
            Info($"OS Version: {Environment.OSVersion}", true);
            // If MemoryUsage has not run before, this first reading has no delta because
            // _lastMemoryUsage is still zero.
            MemoryUsage(true);
            Info($"-----------------------------------------------------------------------------", true);
        }

        public static void End()
        {
            _log.Info("End of log");
        }

        public static void EnableDetailedLogging(bool enabled)
        {
            DetailedLogging = enabled;
        }

        public static void Error(string message, bool writeToOutput = true)
        {
            Error(message, null, writeToOutput);
        }

        public static void Error(string message, Exception ex, bool writeToOutput = true)
        {
            // A null or empty message is kept out of the logger but still goes into the output
            // line below.
            if (!string.IsNullOrEmpty(message))
            {
                _log.Error(message);
            }

            if (ex != null)
            {
                _log.Error(ex);
            }

            if (writeToOutput)
            {
		        // "ERROR " and "WARN  " are both six characters, as are "INFO  " and "DEBUG ", so
		        // messages line up after the prefix, e.g. "ERROR Load failed, Exception: x".
		        WriteToOutput(string.Concat("ERROR ", message, ex == null ? "" : ", Exception: " + ex.Message));
            }
        }

        public static void Warning(string message, bool writeToOutput = true)
        {
            Warning(message, null, writeToOutput);
        }

        public static void Warning(string message, Exception ex, bool writeToOutput = true)
        {
            // Unlike Error, the message goes to the logger even when it is null or empty.
            _log.Warn(message);
            if (ex != null)
            {
                _log.Warn(ex);
            }

            if (writeToOutput)
            {
		        WriteToOutput(string.Concat("WARN  ", message, ex == null ? "" : ", Exception: " + ex.Message));
            }
        }

        public static void DetailedInfo(string message, bool writeToOutput = true)
        {
            // The flag is checked first, so when it is off neither the logger nor the output gets
            // the message.
            if (!DetailedLogging)
            {
                return;
            }

            Info(message, writeToOutput);
        }

        public static void Info(string message, bool writeToOutput = true)
        {
            _log.Info(message);
            if (writeToOutput)
            {
                WriteToOutput("INFO  " + message);
            }
        }

        public static void DetailedDebug(string message, bool writeToOutput = true)
        {
            if (!DetailedLogging)
            {
                return;
            }

            Debug(message, writeToOutput);
        }

        public static void Debug(string message, bool writeToOutput = true)
        {
            _log.Debug(message);
            if (writeToOutput)
            {
                WriteToOutput("DEBUG " + message);
            }
        }

        public static void MemoryUsage(bool writeToOutput = true)
        {
            using (var proc = Process.GetCurrentProcess())
            {
                proc.Refresh();
                var bytes = proc.PrivateMemorySize64;
                // The delta is negative when private memory has shrunk since the last reading.
                var delta = bytes - _lastMemoryUsage;
                var hasDelta = _lastMemoryUsage > 0;
                Info("Memory usage: " + ToMegabytes(bytes) + (hasDelta ? ", delta = " + ToMegabytes(delta) : ""), true);
                // The reading is stored only after it has been logged, so the next call measures
                // its delta from this one.
                _lastMemoryUsage = bytes;
            }
        }

        private static void WriteToOutput(string message)
        {
        }

        private static string ToMegabytes(long bytes)
        {
            // 1572864 bytes / 1048576 = 1.5, which is formatted as "1.50 MB"; the n2 format also
            // adds culture-specific group separators to large values.
            var megaBytes = (double)bytes / BytesPerMegabyte;
            return String.Format("{0:n2}", Math.Round(megaBytes, 2)) + " MB";
        }
    }
}
