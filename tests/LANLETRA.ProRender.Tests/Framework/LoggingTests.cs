/*
 * These xUnit tests call the framework's logging, profiling, command recording and localization
 * through their static entry points. They check the logging results by reading the written log
 * files back from the local application data folder, and the localization results by asking for
 * resource strings. Each log test tags its messages with a fresh GUID, so the assertions match
 * only this run's entries in the shared log files.
 */
using System;
using System.IO;
using System.Resources;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Localization;
using LANLETRA.ProRender.Framework.Logging;
using Xunit;

namespace LANLETRA.ProRender.Tests.Framework
{
    public class LoggingTests
    {
        private static string ReadLog(string name)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANLETRA ProRender", "Logs", name);
            // The ReadWrite and Delete share flags let the file open while the logger still holds
            // it for writing; a plain read open could fail with a sharing violation.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void Log_Profiler_And_CommandLog_WriteTheirFiles()
        {
            // The "N" format gives 32 hex digits without hyphens, so Contains cannot match lines
            // left by earlier runs.
            var id = Guid.NewGuid().ToString("N");
            Log.Warning("warn " + id, new InvalidOperationException("boom " + id));
            Log.DetailedInfo("hidden " + id);
            Profiler.Instance.Begin("profiled " + id);
            Profiler.Instance.End("profiled " + id);
            Profiler.Instance.Print();
            CommandLog.Record("scene.Render(" + id + ")");

            var log = ReadLog("ProRender.log");
            Assert.Contains("WARN  warn " + id, log);
            Assert.Contains("boom " + id, log);
            Assert.Contains("profiled " + id, log);
            // The DetailedInfo message must not reach the log under the settings this test runs
            // with.
            Assert.DoesNotContain("hidden " + id, log);
            Assert.Contains("scene.Render(" + id + ")" + Environment.NewLine, ReadLog("Commands.log"));
        }

        [Fact]
        public void Localize_ReadsShippedResources()
        {
            Localize.Initialize(new ResourceManager("LANLETRA.ProRender.Framework.Localization.Strings", typeof(Localize).Assembly));

            Assert.Equal("Undo Move", Localize.Format("UndoMenuItem", "Move"));
            Assert.True(Localize.Has("TurntableDescription"));
            // With the second argument true, a missing key comes back as the key itself; without
            // it, a missing key gives an empty string.
            Assert.Equal("NoSuchKey", Localize.Get("NoSuchKey", true));
            Assert.Equal("", Localize.Get("NoSuchKey"));
            Assert.True(EnumExtensions.GetValueFromDescription("rotate model", out TurntableType type));
            Assert.Equal(TurntableType.RotateModel, type);
        }
    }
}
