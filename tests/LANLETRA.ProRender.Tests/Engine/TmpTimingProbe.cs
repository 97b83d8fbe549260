using System;
using System.Diagnostics;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using Xunit;
namespace LANLETRA.ProRender.Tests.Engine
{
    public class TmpTimingProbe
    {
        [Fact]
        public void Probe()
        {
            var msg = "";
            for (int i = 0; i < 3; i++)
            {
                var w = Stopwatch.StartNew();
                var ctx = new RprContext(new SceneData(), RendererRig.LoadConfig());
                msg += $"ctx {w.ElapsedMilliseconds} ";
                w.Restart();
                var rig = new RendererRig();
                msg += $"rig {w.ElapsedMilliseconds} ";
                rig.Dispose(); ctx.Dispose();
                w.Restart();
                LANLETRA.ProRender.Framework.Logging.Log.Info("x");
                msg += $"log {w.ElapsedMilliseconds}; ";
            }
            throw new Exception(msg);
        }
    }
}
