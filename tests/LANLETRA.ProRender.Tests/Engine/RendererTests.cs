/*
 * Runs an RprRenderer end to end through RendererRig, which builds it the way the program does and
 * collects the events the render thread publishes. Each test starts the renderer, blocks in
 * WaitFor until enough events have arrived, and then checks iteration numbers, progress,
 * autosaves, cancellation, and that terminating makes the native context invalid. The event list
 * is shared between the render thread, which appends in Add, and the test thread, which reads it,
 * so every access locks the list. Disposing the rig calls Terminate, so the renderer is ended even
 * when an assertion throws inside a using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Config;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;

namespace LANLETRA.ProRender.Tests.Engine
{
    /// <summary>
    /// A renderer on the stand-in joined as the program joins it: the shipped config, a scene with
    /// a resolved COLOR buffer, Initialize, then the scene data published. It records the events
    /// the render thread publishes; Dispose terminates the renderer.
    /// </summary>
    internal sealed class RendererRig : IDisposable,
        IEventHandler<RenderIterationComplete>, IEventHandler<RenderIterationCancelled>, IEventHandler<RenderComplete>,
        IEventHandler<RenderAutoSave>, IEventHandler<RenderError>
    {
        public readonly EventAggregator Events = new EventAggregator();
        public readonly IConfig Config = LoadConfig();
        public readonly SceneData Scene = new SceneData();
        public readonly RprRenderer Renderer;
        /// <summary>
        /// Written by the event handlers and read by All and WaitFor; the list object itself is the
        /// lock and the monitor those methods wait and pulse on.
        /// </summary>
        public readonly List<object> Received = new List<object>();

        public RendererRig(Action<SceneData> setup = null, uint deviceFlags = 0)
        {
            // Initialize receives Config, so the device flags must be set before that call for
            // them to take effect.
            Config.Renderer.DeviceFlags = deviceFlags;
            // The COLOR buffer is added before setup runs, so setup can change it or add further
            // buffers.
            Scene.FrameBuffers.Add(new FrameBufferData(FrameBufferType.Color, true));
            setup?.Invoke(Scene);
            // The rig subscribes before the renderer exists, so no event the renderer publishes
            // can arrive without a handler.
            Events.Subscribe(this);
            Renderer = new RprRenderer(Events);
            Renderer.Initialize(Scene, Config);
            Events.Publish(new SceneDataChanged(Scene));
        }

        public void Dispose() => Renderer.Terminate(Config.Renderer.TerminateTimeout);

        public static IConfig LoadConfig() => JsonConfig.CreateFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProRenderConfig.json"));

        /// <summary>
        /// The stand-in's object behind a handle, for what the API has no Get call for (a camera's
        /// look-at, a light's parameters).
        /// </summary>
        public static T StandIn<T>(IntPtr handle) where T : RprStandIn.StandInObject
        {
            // Reads go through RprStandIn.Sync, the lock that RprStandIn's own object table is
            // accessed under.
            lock (RprStandIn.Sync)
            {
                return RprStandIn.Get<T>(handle, "test");
            }
        }

        /// <summary>A float parameter of the context, read back by name through ContextGetParameterInfo.</summary>
        public static unsafe float ContextFloat(IntPtr context, string name)
        {
            long count;
            // ContextGetInfo writes sizeof(long) bytes to the given address, which is why the
            // method is unsafe and count is a stack long.
            Rpr.ContextGetInfo(context, Rpr.ContextInfo.PARAMETER_COUNT, sizeof(long), (IntPtr)(&count), out _);
            // Parameters are scanned by index, and the first one whose name matches is returned.
            for (int i = 0; i < count; i++)
            {
                if (RprContext.ContextGetStringParameterInfo(context, i, Rpr.Parameter.NAME_STRING) == name)
                    return RprContext.ContextGetFloatParameterInfo(context, i, Rpr.Parameter.VALUE);
            }

            // Reached only when no parameter of the context has this name.
            throw new KeyNotFoundException(name);
        }

        public T[] All<T>()
        {
            lock (Received)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while the
                // render thread keeps appending.
                return Received.OfType<T>().ToArray();
            }
        }

        /// <summary>Waits until count events of type T have arrived (fails after 30 s, a guard only).</summary>
        public T[] WaitFor<T>(int count = 1)
        {
            lock (Received)
            {
                // The deadline is fixed once per call, so spurious wakeups cannot stretch the
                // total wait past 30 s.
                var deadline = DateTime.Now.AddSeconds(30);
                while (Received.OfType<T>().Count() < count)
                {
                    var left = deadline - DateTime.Now;
                    // On timeout the message reports the renderer's state and any RenderError
                    // names to show why the events never came.
                    Assert.True(left > TimeSpan.Zero, $"timed out waiting for {count} {typeof(T).Name}: " +
                        $"iteration {Renderer.Iteration}, started {Renderer.IsStarted}, complete {Renderer.IsComplete}, " +
                        $"{Received.OfType<RenderIterationComplete>().Count()} passes, errors: " +
                        string.Join("; ", Received.OfType<RenderError>().Select(e => e.Name)));
                    // Wait releases the lock so Add can append from the render thread; it returns
                    // on a pulse or at the deadline, and the loop checks the count again.
                    Monitor.Wait(Received, left);
                }

                return Received.OfType<T>().ToArray();
            }
        }

        private void Add(object message)
        {
            lock (Received)
            {
                Received.Add(message);
                // Wakes every WaitFor blocked on the list so each can recount its type.
                Monitor.PulseAll(Received);
            }
        }

        /// <summary>
        /// These handlers run on whichever thread publishes the event, usually the render thread.
        /// </summary>
        public void Handle(RenderIterationComplete message) => Add(message);
        public void Handle(RenderIterationCancelled message) => Add(message);
        public void Handle(RenderComplete message) => Add(message);
        public void Handle(RenderAutoSave message) => Add(message);
        public void Handle(RenderError message) => Add(message);
    }

    public class RendererTests
    {
        [Fact]
        public void Start_PublishesIterations_UntilThePassLimit()
        {
            using (var rig = new RendererRig(s =>
            {
                s.RenderCompletion.Type = CompletionType.Iterations;
                s.RenderCompletion.PassLimit.LimitCount = 3;
            }))
            {
                rig.Renderer.Start();
                rig.WaitFor<RenderComplete>();

                var iterations = rig.All<RenderIterationComplete>();
                // With a limit of 3, the iterations are numbered 1, 2, 3, and progress is
                // iteration divided by the limit: 1/3, 2/3, then 1.
                Assert.Equal(new[] { 1, 2, 3 }, iterations.Select(i => i.Iteration));
                Assert.Equal(new[] { 1 / 3f, 2 / 3f, 1f }, iterations.Select(i => i.Progress));
                Assert.True(rig.Renderer.IsComplete);
                Assert.False(rig.Renderer.IsRendering);
                Assert.Empty(rig.All<RenderAutoSave>());
                Assert.Empty(rig.All<RenderError>());
            }
        }

        [Fact]
        public void TimeLimit_CompletesTheRender_AtTheLimit()
        {
            using (var rig = new RendererRig(s =>
            {
                s.RenderCompletion.Type = CompletionType.Time;
                s.RenderCompletion.TimeLimit.TimeSpan = TimeSpan.FromMilliseconds(300);
            }))
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                rig.Renderer.Start();
                rig.WaitFor<RenderComplete>();

                // The limit counts one average pass ahead, so after n passes the render ends once
                // n / (n + 1) of it has passed: at half of it at the earliest.
                Assert.True(rig.Renderer.Iteration > 0);
                // With the 300 ms limit, the earliest possible end is at half of it, 150 ms.
                Assert.True(clock.ElapsedMilliseconds >= 150);
                // The bound sits just under 0.5 to leave room for timing and float error around
                // that halfway point.
                Assert.True(rig.All<RenderIterationComplete>().Last().Progress > 0.45f);
            }
        }

        [Fact]
        public void AutoSave_EachCycle_AndAtCompletion()
        {
            using (var rig = new RendererRig(s =>
            {
                s.RenderCompletion.Type = CompletionType.Iterations;
                s.RenderCompletion.PassLimit.LimitCount = 2;
                s.RenderCompletion.AutoSave.Enabled = true;
                s.RenderCompletion.AutoSave.MinuteCycle = 0;
                s.RenderCompletion.AutoSave.AutoSavePath = "autosave";
            }))
            {
                rig.Renderer.Start();
                rig.WaitFor<RenderComplete>();

                // A zero-minute cycle saves after pass 1; pass 2 completes the render and saves again.
                var saves = rig.WaitFor<RenderAutoSave>(2);
                // The count is checked again because WaitFor returns every save received by then,
                // which may be more than two.
                Assert.Equal(2, saves.Length);
                Assert.All(saves, save => Assert.Equal("autosave", save.SaveData.AutoSavePath));
            }
        }

        [Fact]
        public void Abort_CancelsThePassInFlight_WithoutError_AndCountsAgainFromOne()
        {
            using (var rig = new RendererRig())
            {
                // A 400x400 frame keeps the render thread inside its passes most of the time.
                rig.Events.Publish(new CameraDataChanged(new CameraData
                {
                    Resolution = new Point2(400, 400),
                    Tile = new Rect2(Point2.Zero, new Point2(399, 399)),
                    Transform = Matrix.Identity,
                }));
                rig.Renderer.Start();
                rig.WaitFor<RenderIterationComplete>();

                // An abort between two passes does nothing: repeat it until one lands in a pass.
                var deadline = DateTime.Now.AddSeconds(30);
                // Abort is repeated without pause until a cancellation is recorded; if none comes
                // within 30 s, WaitFor below fails with its diagnostic.
                while (rig.All<RenderIterationCancelled>().Length == 0 && DateTime.Now < deadline)
                {
                    rig.Renderer.Abort();
                }

                rig.WaitFor<RenderIterationCancelled>();
                // This counts the passes that completed before the first cancellation. For
                // example, if 3 passes finished and then one was cancelled, before is 3, and the
                // fourth completion, at index 3, must be iteration 1.
                var before = rig.All<object>().TakeWhile(e => !(e is RenderIterationCancelled)).OfType<RenderIterationComplete>().Count();
                Assert.Equal(1, rig.WaitFor<RenderIterationComplete>(before + 1)[before].Iteration);
                Assert.Empty(rig.All<RenderError>());
            }
        }

        [Fact]
        public void Stop_HaltsThePasses_StartCountsFromOne_TerminateDeletesTheContext()
        {
            using (var rig = new RendererRig())
            {
                rig.Renderer.Start();
                rig.WaitFor<RenderIterationComplete>(2);

                rig.Renderer.Stop();
                lock (rig.Renderer.RenderLock)
                {
                    // A pass in flight has ended once the render lock is free.
                }

                // The count is taken after the pass in flight has ended; if it is unchanged after
                // 100 ms, no new pass started.
                int stopped = rig.All<RenderIterationComplete>().Length;
                Thread.Sleep(100);
                Assert.Equal(stopped, rig.All<RenderIterationComplete>().Length);
                Assert.False(rig.Renderer.IsRendering);

                rig.Renderer.Start();
                // The first completion after the restart sits at index stopped and must be
                // numbered from 1 again.
                Assert.Equal(1, rig.WaitFor<RenderIterationComplete>(stopped + 1)[stopped].Iteration);

                // Terminate; the using's second Terminate does nothing.
                var context = rig.Renderer.Context.Ptr;
                // The pointer was captured first because Terminate deletes the context behind it.
                rig.Dispose();

                Assert.False(rig.Renderer.IsInitialized);
                // Rendering on the deleted context must fail with a non-critical invalid-object
                // status, not crash.
                var e = Assert.Throws<RprException>(() => Rpr.ContextRender(context));
                Assert.Equal(Rpr.Status.ERROR_INVALID_OBJECT, e.Status);
                Assert.False(e.IsCritical);
                Assert.Equal("Invalid object", e.ErrorName);
            }
        }
    }
}
