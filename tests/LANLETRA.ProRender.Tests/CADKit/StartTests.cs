/*
 * Starts the kit from a config file and a scene with one colour frame buffer, hands it a
 * one-triangle model and a 4 x 4 camera, starts rendering and waits for finished iterations. It
 * then checks that the model, mesh group, frame buffer size and the context's maxRecursion all
 * follow what was handed over, and that a quality change reaches the context as an undoable
 * command. Handle and WaitForIterations share _iterations under a lock on the test instance.
 */
using System;
using System.IO;
using System.Threading;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;

namespace LANLETRA.ProRender.Tests.CADKit
{
    /// <summary>
    /// The kit's start as a host calls it. CadKit is static: its tests share one collection and
    /// each ends the kit.
    /// </summary>
    [Collection("CadKit")]
    public class StartTests : IEventHandler<RenderIterationComplete>
    {
        /// <summary>
        /// Count of RenderIterationComplete events, read and written only under lock(this).
        /// </summary>
        private int _iterations;

        public void Handle(RenderIterationComplete message)
        {
            lock (this)
            {
                _iterations++;
                // Wakes a waiting WaitForIterations so it checks the new count.
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Monitor.Wait gives up the lock so Handle can count; each wake recomputes the time left.
        /// For example, a wake at 1.2 s leaves 3.8 s of the 5 s deadline.
        /// </summary>
        private void WaitForIterations(int count)
        {
            lock (this)
            {
                var deadline = DateTime.Now.AddSeconds(5);
                while (_iterations < count)
                {
                    var left = deadline - DateTime.Now;
                    // Once the deadline has passed, this fails with the message.
                    Assert.True(left > TimeSpan.Zero, $"timed out waiting for {count} iterations");
                    Monitor.Wait(this, left);
                }
            }
        }

        /// <summary>
        /// Reads the parameter count into a stack local, which is why the method is unsafe. It
        /// returns the uint value of the first parameter with a matching name and throws for an
        /// unknown name.
        /// </summary>
        private static unsafe uint ContextUint(IntPtr context, string name)
        {
            long count;
            Rpr.ContextGetInfo(context, Rpr.ContextInfo.PARAMETER_COUNT, sizeof(long), (IntPtr)(&count), out _);
            for (int i = 0; i < count; i++)
            {
                if (RprContext.ContextGetStringParameterInfo(context, i, Rpr.Parameter.NAME_STRING) == name)
                    return RprContext.ContextGetUintParameterInfo(context, i, Rpr.Parameter.VALUE);
            }

            throw new ArgumentException(name);
        }

        [Fact]
        public void Start_RendersTheHandedOverModel_AndASettingReachesTheRenderer()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var scene = new SceneData();
            scene.FrameBuffers.Add(new FrameBufferData(FrameBufferType.Color, true));

            CadKit.Start(Path.Combine(directory, "ProRenderConfig.json"), scene, directory, directory);
            try
            {
                // Subscribed before Renderer.Start, so the first iterations are counted.
                CadKit.Events.Subscribe(this);

                var root = new ComponentData { Uid = "root" };
                root.AddBody(new BodyData { Uid = "triangle", Parent = root, Visible = true });
                var model = new ModelData { Root = root };
                var shapes = CadKit.Renderer.Systems.Model;
                shapes.BeginUpdate();
                // The groupId matches the body's Uid, so the mesh becomes the "triangle" shape
                // group checked below.
                shapes.AddMesh(new MeshData(groupId: "triangle", vertices: new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, normals: new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 },
                    indices: new[] { 0, 1, 2 }, vertexCount: 3, faceCount: 1));
                shapes.EndUpdate();
                CadKit.Events.Publish(new ModelDataChanged(model));
                // This 4 x 4 resolution is the frame buffer size asserted below.
                CadKit.Events.Publish(new CameraDataChanged(new CameraData { Resolution = new Point2(4, 4), Tile = new Rect2(Point2.Zero, new Point2(3, 3)), Transform = Matrix.Identity }));

                CadKit.Renderer.Start();
                WaitForIterations(2);

                Assert.Same(model, CadKit.Data.IntermediateData.ActiveModelData);
                Assert.True(shapes.ShapeGroups.ContainsKey("triangle"));
                Assert.Equal(new Point2(4, 4), CadKit.Renderer.Systems.FrameBuffers.Size);
                Assert.Equal(scene.Quality.MaxRayBounces, ContextUint(CadKit.Renderer.Context.Ptr, "maxRecursion"));

                CadKit.Data.GetModel<QualityModel>().MaxRayBounces = 3;
                // Waits relative to the current count, so the new bounce setting has two
                // iterations to reach the context.
                WaitForIterations(_iterations + 2);

                Assert.Equal(3u, ContextUint(CadKit.Renderer.Context.Ptr, "maxRecursion"));
                Assert.True(CadKit.Commands.CanUndo);
            }
            finally
            {
                // Ends the kit even when an assertion fails, so the next test in the collection
                // can start it.
                CadKit.End();
            }
        }
    }
}
