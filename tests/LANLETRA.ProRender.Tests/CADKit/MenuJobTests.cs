/*
 * Runs what the render window's menu calls, on a fresh kit for each test. The constructor starts
 * CadKit on an 8 x 6 scene with six frame buffers, subscribes this class to four message types,
 * and publishes a model and a camera as a host would. Dispose ends the kit and removes the
 * temporary folder. The handlers only collect messages into _received, which the tests filter by
 * type to count what was sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.Render;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;

namespace LANLETRA.ProRender.Tests.CADKit
{
    /// <summary>
    /// The render window menu's jobs below WPF: what MenuViewModel calls, called as it calls it, on
    /// the kit started with an 8x6 scene, the output image and the buffers it is made of (as the host asks), a model with bounds (-1, 0, 2) to
    /// (3, 2, 4) and the host's 8x6 camera.
    /// </summary>
    [Collection("CadKit")]
    public class MenuJobTests : IDisposable, IEventHandler<SceneDataChanged>, IEventHandler<PostEffectsDataChanged>, IEventHandler<FiltersDataChanged>, IEventHandler<RprActiveCameraChanged>
    {
        /// <summary>
        /// A folder per test instance for exported files, deleted with its contents by Dispose.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "menu-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Every message the four handlers get, in arrival order.
        /// </summary>
        private readonly List<object> _received = new List<object>();

        public MenuJobTests()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var scene = new SceneData();
            scene.Resolution.Width = 8;
            scene.Resolution.Height = 6;
            // Color is the only buffer made with true as its second argument.
            foreach (var type in new[] { FrameBufferType.Color, FrameBufferType.Background, FrameBufferType.Opacity, FrameBufferType.ShadowCatcher, FrameBufferType.ReflectionCatcher, FrameBufferType.OutputComposite })
                scene.FrameBuffers.Add(new FrameBufferData(type, type == FrameBufferType.Color));
            CadKit.Start(Path.Combine(directory, "ProRenderConfig.json"), scene, directory, directory);
            CadKit.Events.Subscribe(this);

            // Bounds centred on (1, 1, 3), which the orbit camera reset aims at.
            var model = new ModelData { Root = new ComponentData { Uid = "root" }, Bounds = new BoundingBox(new Vector3(-1, 0, 2), new Vector3(3, 2, 4)) };
            CadKit.Events.Publish(new ModelDataChanged(model));
            // The tile runs from (0, 0) to (7, 5), the whole 8 x 6 image.
            CadKit.Events.Publish(new CameraDataChanged(new CameraData { Resolution = new Point2(8, 6), Tile = new Rect2(Point2.Zero, new Point2(7, 5)), Transform = Matrix.Identity }));
        }

        public void Dispose()
        {
            CadKit.End();
            Directory.Delete(_dir, true);
        }

        public void Handle(SceneDataChanged message) => _received.Add(message);

        public void Handle(PostEffectsDataChanged message) => _received.Add(message);

        public void Handle(FiltersDataChanged message) => _received.Add(message);

        public void Handle(RprActiveCameraChanged message) => _received.Add(message);

        [Fact]
        public void SceneSettings_ExportedThenImported_SwapInThePostEffectsAndFilters_AndKeepTheRest()
        {
            var data = CadKit.Data;
            var file = Path.Combine(_dir, "look.settings");
            // Bloom on and an exposure of 2 are what the file carries.
            data.SceneData.PostProcess.Bloom.Enabled = true;
            data.SceneData.Filters.ToneMapper.Exposure = 2.0f;
            data.SceneData.ExportShareable(file);
            // A copy of the scene as exported, to compare with what the import sends.
            var exported = data.SceneData.Copy();

            data.SceneData.PostProcess.Bloom.Enabled = false;
            data.SceneData.Filters.ToneMapper.Exposure = 1.0f;
            // The floor is no part of the shared settings, so this change must outlive the import.
            data.GetModel<FloorModel>().ShadowIntensity = 0.25;
            // Cleared so only messages from the import are counted.
            _received.Clear();

            // ImportSceneSettings: a copy imports the file, then replaces the scene data.
            var sceneData = data.SceneData.Copy();
            sceneData.ImportShareable(file);
            data.SetSceneData(sceneData);

            // SetSceneData keeps the given object, not a copy.
            Assert.Same(sceneData, data.SceneData);
            // Exactly one SceneDataChanged, whose post effects and filters are those of the file.
            var sent = Assert.Single(_received.OfType<SceneDataChanged>()).Data;
            Assert.True(exported.PostProcess.Equals(sent.PostProcess));
            Assert.True(exported.Filters.Equals(sent.Filters));
            Assert.Equal(0.25, sent.Floor.ShadowIntensity);
            // The engine's post effects and frame buffers take them from their own messages.
            Assert.True(exported.PostProcess.Equals(Assert.Single(_received.OfType<PostEffectsDataChanged>()).Data));
            Assert.True(exported.Filters.Equals(Assert.Single(_received.OfType<FiltersDataChanged>()).Data));
        }

        [Fact]
        public void ProRenderScene_AndGltf_AreExported_IntoTheFilesTheMenuNames()
        {
            // ExportProRenderScene: the chosen file; ExportSceneAsGltf: "<dir>/view.gltf" goes to "<dir>/view/view.gltf".
            var frs = Path.Combine(_dir, "view.frs");
            CadKit.Renderer.Context.ExportScene(frs);

            var chosen = Path.Combine(_dir, "view.gltf");
            // For "<dir>/view.gltf" this is "<dir>/view"; it is created before the export writes
            // into it.
            var dirPath = Path.Combine(Path.GetDirectoryName(chosen), Path.GetFileNameWithoutExtension(chosen));
            Directory.CreateDirectory(dirPath);
            CadKit.Renderer.ExportSceneAsGltf(Path.Combine(dirPath, Path.GetFileName(chosen)));

            // The exported text names the scene by the numeric value of its handle.
            Assert.Contains("scene " + CadKit.Renderer.Context.Scene.Ptr.ToInt64(), File.ReadAllText(frs));
            Assert.Contains("\"scenes\"", File.ReadAllText(Path.Combine(_dir, "view", "view.gltf")));
        }

        [Fact]
        public void DataAndOrbitCamera_AreActivated_AndTheOrbitCameraResetsToTheModelsBounds()
        {
            var cameras = CadKit.Renderer.Systems.Cameras;
            // The camera message from the constructor filled the data camera.
            Assert.True(cameras.DataCamera.HasData);

            cameras.ActivateDataCamera();
            Assert.Equal(CameraType.DataCamera, cameras.ActiveCamera.Type);
            cameras.ActivateOrbitCamera();
            Assert.Equal(CameraType.OrbitCamera, cameras.ActiveCamera.Type);
            // One RprActiveCameraChanged for each activation.
            Assert.Equal(2, _received.OfType<RprActiveCameraChanged>().Count());

            // ResetOrbitCamera, after the user has turned and panned the camera.
            var orbit = cameras.OrbitCamera;
            orbit.Azimuth = 10;
            orbit.Pan(1, 1);
            // LookAt on the model's bounds replaces the turn and the pan.
            orbit.LookAt(CadKit.Data.IntermediateData.ActiveModelData.Bounds, 0.0f, true, true);

            // The target is the centre of the bounds: ((-1 + 3) / 2, (0 + 2) / 2, (2 + 4) / 2) =
            // (1, 1, 3).
            Assert.Equal(new Vector3(1, 1, 3), orbit.Target);
            Assert.Equal(8.0f, orbit.Distance);
            // The azimuth of 10 set above is replaced by 45.
            Assert.Equal(new[] { -30.0f, 45.0f }, new[] { orbit.Elevation, orbit.Azimuth });
        }

        [Fact]
        public void FrameBuffer_Update_TakesTheRenderedImage_AtTheScenesResolution()
        {
            // One pass is rendered, and Update copies its image into the kit's FrameBuffer.
            CadKit.Renderer.RenderImmediate(true);
            CadKit.FrameBuffer.Update();

            // What WriteToFile would write (it needs WPF imaging, which does not run here).
            var frame = (RprFrameBufferData128)typeof(FrameBuffer).GetField("_frame", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CadKit.FrameBuffer);
            Assert.Equal(new Point2(8, 6), frame.Size);
            // Four floats per pixel: 8 x 6 x 4 = 192 values.
            Assert.Equal(8 * 6 * 4, frame.Pixels.Length);
        }
    }
}
