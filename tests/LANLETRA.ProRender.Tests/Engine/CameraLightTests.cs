/*
 * Drives the renderer's camera and light systems through a RendererRig and checks the native
 * objects that result. Each test publishes data or moves a camera, then calls
 * RenderImmediate(true) so the change is applied. It then maps handles back to objects with
 * RendererRig.StandIn and compares their fields. On a new rig the orbit camera is the active one,
 * and the data camera takes over only after SetActiveCameraType or ActivateDataCamera. Light tests
 * publish a whole LightsData each time and compare the scene's light list after each pass.
 */
using System;
using System.Linq;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;
using static LANLETRA.ProRender.Engine.Core.RprStandIn;

namespace LANLETRA.ProRender.Tests.Engine
{
    public class CameraLightTests
    {
        /// <summary>
        /// Reads one float camera property through the native getter by passing the address of a
        /// stack local with sizeof(float) as its size, so it only suits properties stored as a
        /// single float.
        /// </summary>
        private static unsafe float CameraInfo(IntPtr camera, Rpr.CameraInfo info)
        {
            float value;
            Rpr.CameraGetInfo(camera, info, sizeof(float), (IntPtr)(&value), out _);
            return value;
        }

        /// <summary>
        /// Camera data whose numbers the data-camera tests trace. The position lies sqrt(3000² +
        /// 4000²) = 5000 from the origin. Aspect 2 gives a sensor 24 x 2 = 48 wide, and the tile
        /// covers half the 8 columns, so 24 of that width is used.
        /// </summary>
        private static CameraData Data(CameraMode mode) => new CameraData
        {
            Mode = mode,
            Position = new Vector3(0, 3000, 4000),
            Target = new Vector3(0, 0, 0),
            UpDirection = Vector3.YAxis,
            FocalLength = 50,
            NearZ = 0.5f,
            FarZ = 500,
            OrthoWidth = 10,
            AspectRatio = 2,
            Resolution = new Point2(8, 4),
            Tile = new Rect2(Point2.Zero, new Point2(3, 3)),
            Transform = Matrix.Identity,
        };

        [Fact]
        public void OrbitCamera_LooksAtItsTarget()
        {
            using (var rig = new RendererRig())
            {
                var cameras = rig.Renderer.Systems.Cameras;
                var orbit = cameras.OrbitCamera;
                Assert.Same(orbit, cameras.ActiveCamera);

                // The box spans (9,-1,-1) to (11,1,1), so its centre (10,0,0) becomes the look-at
                // target checked below; the render pass that follows is what carries the new pose
                // to the native camera.
                orbit.LookAt(new BoundingBox(new Vector3(9, -1, -1), new Vector3(11, 1, 1)), 0.0f, true, true);
                rig.Renderer.RenderImmediate(true);

                var camera = RendererRig.StandIn<CameraObject>(orbit.Ptr);
                var p = orbit.Position;
                // LookAt holds nine floats: eye position, then target, then up vector.
                Assert.Equal(new[] { p.X, p.Y, p.Z, 10, 0, 0, orbit.Up.X, orbit.Up.Y, orbit.Up.Z }, camera.LookAt);
                Assert.Equal(4.0f, (p - orbit.Target).Length, 4);
                Assert.Equal(Rpr.CameraMode.PERSPECTIVE, camera.Mode);
                // The orbit camera keeps its own focal length of 35, not the 50 that CameraData
                // carries in the other tests.
                Assert.Equal(35.0f, camera.FocalLength);
                Assert.Same(camera, RendererRig.StandIn<SceneObject>(rig.Renderer.Context.Scene.Ptr).Camera);
                // Near and far as read back by the camera (GetFloatParameter) are the renderer's.
                Assert.Equal(CameraInfo(orbit.Ptr, Rpr.CameraInfo.NEAR_PLANE), orbit.NearZ);
                Assert.Equal(CameraInfo(orbit.Ptr, Rpr.CameraInfo.FAR_PLANE), orbit.FarZ);
            }
        }

        [Fact]
        public void DataCamera_HandsTheCameraDataOn()
        {
            using (var rig = new RendererRig())
            {
                var cameras = rig.Renderer.Systems.Cameras;
                // Here the data is published before the data camera is made active, and the next
                // test does the reverse; in both cases the native camera changes only on the
                // following render pass.
                rig.Events.Publish(new CameraDataChanged(Data(CameraMode.Perspective)));
                cameras.SetActiveCameraType(CameraType.DataCamera);
                rig.Renderer.RenderImmediate(true);

                var data = cameras.DataCamera;
                var camera = RendererRig.StandIn<CameraObject>(data.Ptr);
                Assert.Same(data, cameras.ActiveCamera);
                // The nine values are Data's position, target and Y-axis up vector, passed on
                // unchanged.
                Assert.Equal(new float[] { 0, 3000, 4000, 0, 0, 0, 0, 1, 0 }, camera.LookAt);
                Assert.Equal(Rpr.CameraMode.PERSPECTIVE, camera.Mode);
                Assert.Equal(50.0f, camera.FocalLength);
                Assert.Equal(0.5f, CameraInfo(data.Ptr, Rpr.CameraInfo.NEAR_PLANE));
                Assert.Equal(500.0f, CameraInfo(data.Ptr, Rpr.CameraInfo.FAR_PLANE));
                // The sensor is 24 high and 24 * aspect wide; the 4x4 tile takes half its width.
                Assert.Equal(new[] { 24.0f, 24.0f }, camera.SensorSize);
                Assert.Same(camera, RendererRig.StandIn<SceneObject>(rig.Renderer.Context.Scene.Ptr).Camera);
                // The ray-cast epsilon grows with the camera's distance from the origin: 5000 of 10000 here.
                Assert.Equal(0.005f, RendererRig.ContextFloat(rig.Renderer.Context.Ptr, "raycastepsilon"), 4);
            }
        }

        [Fact]
        public void DataCamera_Orthographic_UsesItsOwnCamera_ScaledToTheTile()
        {
            using (var rig = new RendererRig())
            {
                var cameras = rig.Renderer.Systems.Cameras;
                // The data camera is activated first and then given data twice; the mode change on
                // the second publish yields a new native handle, which the NotEqual below checks.
                cameras.ActivateDataCamera();
                rig.Events.Publish(new CameraDataChanged(Data(CameraMode.Perspective)));
                rig.Renderer.RenderImmediate(true);
                var perspective = cameras.DataCamera.Ptr;

                rig.Events.Publish(new CameraDataChanged(Data(CameraMode.Orthographic)));
                rig.Renderer.RenderImmediate(true);

                var ortho = cameras.DataCamera.Ptr;
                var camera = RendererRig.StandIn<CameraObject>(ortho);
                Assert.NotEqual(perspective, ortho);
                Assert.Equal(Rpr.CameraMode.ORTHOGRAPHIC, camera.Mode);
                // OrthoWidth 10 is halved to 5 because the tile covers 4 of the 8 columns; the
                // height, 10 over aspect 2, is 5 and keeps all 4 of 4 rows.
                Assert.Equal(5.0f, camera.OrthoWidth);
                Assert.Equal(5.0f, camera.OrthoHeight);
                Assert.Same(camera, RendererRig.StandIn<SceneObject>(rig.Renderer.Context.Scene.Ptr).Camera);
                Assert.Equal(0.01f, RendererRig.ContextFloat(rig.Renderer.Context.Ptr, "raycastepsilon"));
            }
        }

        [Fact]
        public void Lights_FollowTheLightsData()
        {
            using (var rig = new RendererRig())
            {
                var lights = new LightsData();
                // Point power is colour times intensity: (1, 0.5, 0) x 4 = (4, 2, 0). The
                // directional light's 2 in every channel comes from its default colour times
                // intensity 2.
                lights.AddLight(new LightData { Id = "p", Type = LightType.Point, Color = new Color(1.0f, 0.5f, 0.0f), Intensity = 4, Position = new Vector3(1, 2, 3) });
                lights.AddLight(new LightData { Id = "s", Type = LightType.Spot, SpotAngleInner = 0.2f, SpotAngleOuter = 0.4f, Position = new Vector3(0, 5, 0), Direction = new Vector3(0, -1, 0) });
                lights.AddLight(new LightData { Id = "d", Type = LightType.Directional, Intensity = 2, Direction = new Vector3(0, -1, 0) });
                rig.Events.Publish(new LightsDataChanged(lights));
                rig.Renderer.RenderImmediate(true);

                var scene = RendererRig.StandIn<SceneObject>(rig.Renderer.Context.Scene.Ptr);
                // Scene lights keep the order in which they were added to LightsData.
                Assert.Equal(new[] { "Point", "Spot", "Directional" }, scene.Lights.Select(l => l.Kind.ToString()));
                var point = scene.Lights[0];
                Assert.Equal(new[] { 4.0f, 2.0f, 0.0f }, point.RadiantPower);
                // Elements 12 to 14 of the light transform hold the translation, here the point
                // light's position.
                Assert.Equal(new[] { 1.0f, 2.0f, 3.0f }, point.Transform.Skip(12).Take(3));
                Assert.Equal(new[] { 0.2f, 0.4f }, scene.Lights[1].Cone);
                Assert.Equal(new[] { 2.0f, 2.0f, 2.0f }, scene.Lights[2].RadiantPower);

                // A light gone from the data is removed; one whose type changed is made anew.
                var next = lights.Copy();
                // The edits go to a copy, so the lights already published stay as they were.
                next.Lights.RemoveAt(2);
                next.Lights[1].Type = LightType.Point;
                rig.Events.Publish(new LightsDataChanged(next));
                rig.Renderer.RenderImmediate(true);

                Assert.Equal(new[] { "Point", "Point" }, scene.Lights.Select(l => l.Kind.ToString()));
                // The unchanged point light keeps its native object across the update instead of
                // being rebuilt.
                Assert.Same(point, scene.Lights[0]);
            }
        }
    }
}
