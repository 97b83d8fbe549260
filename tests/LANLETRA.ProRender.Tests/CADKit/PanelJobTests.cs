/*
 * Starts the kit as a host does, through Kit, and drives each settings panel's data model the way
 * its view calls it. The tests then check where each change arrived: the registry under a per-test
 * key, the render context's parameters read back by Kit.Parameter, the first and last pixels of a
 * rendered pass, objects inside the renderer, and the undo history. Recorder collects messages
 * published on the kit's aggregator, including those from other threads, and WaitFor blocks until
 * one matches. Each test wraps its Kit in a using block, so Dispose ends the kit and removes the
 * folder and the key even when an assert fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LANLETRA.ProRender.CADKit.Animations;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Framework.Utilities;
using LANLETRA.ProRender.Tests.Engine;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LANLETRA.ProRender.Tests.CADKit
{
    /// <summary>
    /// The kit as a host starts it: the shipped config copied with a test registry key and a
    /// shader cache in a temporary folder, a scene with a COLOR buffer, then a small model (body
    /// "box", 2 x 2 x 1, faces 0 and 1 at z 0 and 1) and a 4x4 camera handed over. Dispose ends
    /// the kit and removes the folder and the key.
    /// </summary>
    internal sealed class Kit : IDisposable
    {
        /// <summary>
        /// A unique temporary folder per kit; it holds the config copy, the shader cache and any
        /// files a test writes, and Dispose deletes it.
        /// </summary>
        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kit-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// A unique subkey under the current user's hive, so settings stored in the registry do not
        /// touch other runs; Dispose removes it.
        /// </summary>
        public readonly string Key = @"Software\LANLETRA\ProRender.Tests." + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Path of the written config copy, kept so Start can reuse it at a reload.
        /// </summary>
        private readonly string _config;

        public Kit(Action<SceneData> setup = null)
        {
            // The shipped config beside the test binaries is parsed and changed only in the
            // registry key and the cache path.
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProRenderConfig.json")));
            config["Product"]["RegistryKey"] = Key;
            config["Renderer"]["ShaderCachePath"] = Path.Combine(Dir, "cache");
            File.WriteAllText(_config = Path.Combine(Dir, "config.json"), config.ToString());

            var scene = new SceneData();
            scene.FrameBuffers.Add(new FrameBufferData(FrameBufferType.Color, true));
            // The optional setup edits the scene before the kit starts, so the first render
            // already sees its values.
            setup?.Invoke(scene);
            Start(scene);

            var root = new ComponentData { Uid = "root" };
            // The body spans -1 to 1 in x and y and 0 to 1 in z.
            var box = new BodyData { Uid = "box", Name = "Box", Parent = root, Visible = true, Bounds = new BoundingBox(new Vector3(-1, -1, 0), new Vector3(1, 1, 1)) };
            for (int id = 0; id < 2; id++)
            {
                // Face 0 lies flat at z 0 and face 1 at z 1; their RprId values are 1 and 2.
                box.AddFace(new FaceData { Id = id, RprId = (uint)id + 1, Body = box, Parent = root, Bounds = new BoundingBox(new Vector3(-1, -1, id), new Vector3(1, 1, id)) });
            }

            root.AddBody(box);
            CadKit.Events.Publish(new ModelDataChanged(new ModelData { Root = root, Bounds = box.Bounds }));
        }

        /// <summary>Starts the kit on the scene, as at first and at a reload, with a 4x4 camera.</summary>
        public void Start(SceneData scene)
        {
            // The kit's folder is passed for both of the last two paths.
            CadKit.Start(_config, scene, Dir, Dir);
            // The camera is published after each start, including the one inside Reload; its tile
            // from (0, 0) to (3, 3) covers the whole 4 x 4 image.
            CadKit.Events.Publish(new CameraDataChanged(new CameraData
            {
                Resolution = new Point2(4, 4),
                Tile = new Rect2(Point2.Zero, new Point2(3, 3)),
                Transform = Matrix.Identity,
            }));
        }

        /// <summary>What the host does on SceneReloadRequired: ends the kit and starts it again on its scene data.</summary>
        public void Reload()
        {
            // The same scene data object is carried over, so changes made before the reload
            // survive it.
            var scene = CadKit.Data.SceneData;
            CadKit.End();
            Start(scene);
        }

        public T Get<T>() where T : LANLETRA.ProRender.CADKit.Data.Model.DataModel => CadKit.Data.GetModel<T>();

        /// <summary>Applies what the renderer has pending, renders one pass and returns the first (or last) pixel of COLOR.</summary>
        public float[] Pixel(bool last = false)
        {
            float[] pixels = null;
            CadKit.Renderer.RenderImmediate(true);
            // The callback copies the COLOR pixels out while the frame buffers are acquired.
            CadKit.Renderer.Systems.FrameBuffers.Acquire(fb => pixels = fb.GetAovData128(Rpr.Aov.COLOR).Pixels);
            // Four floats per pixel, so at 4 x 4 the last pixel starts at 64 - 4 = 60; taking
            // three drops the fourth component.
            return pixels.Skip(last ? pixels.Length - 4 : 0).Take(3).ToArray();
        }

        /// <summary>A context parameter, read back by name through ContextGetParameterInfo.</summary>
        public static unsafe object Parameter(string name)
        {
            var context = CadKit.Renderer.Context.Ptr;
            long count;
            // The count is written through a pointer to the local, which is why the method is
            // unsafe.
            Rpr.ContextGetInfo(context, Rpr.ContextInfo.PARAMETER_COUNT, sizeof(long), (IntPtr)(&count), out _);
            // Parameters are searched one by one by name.
            for (int i = 0; i < count; i++)
            {
                if (RprContext.ContextGetStringParameterInfo(context, i, Rpr.Parameter.NAME_STRING) != name)
                    continue;
                // A UINT parameter comes back as a boxed uint and any other as a float, so callers
                // compare with 1u or 2.2f.
                return (Rpr.ParameterType)RprContext.ContextGetUintParameterInfo(context, i, Rpr.Parameter.TYPE) == Rpr.ParameterType.UINT
                    ? (object)RprContext.ContextGetUintParameterInfo(context, i, Rpr.Parameter.VALUE)
                    : RprContext.ContextGetFloatParameterInfo(context, i, Rpr.Parameter.VALUE);
            }

            // A name not found among the parameters throws.
            throw new KeyNotFoundException(name);
        }

        public void Dispose()
        {
            // The kit ends before its folder and key go; the false argument lets the key removal
            // pass quietly when the key was never created.
            CadKit.End();
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>Keeps the messages of one type published on the kit's aggregator, as a host handler would.</summary>
    internal sealed class Recorder<T> : IEventHandler<T>
    {
        /// <summary>
        /// Messages in arrival order; the list is also the lock and monitor that Handle and WaitFor
        /// share.
        /// </summary>
        private readonly List<T> _all = new List<T>();

        /// <summary>
        /// Subscribes on construction, so only messages published after it are kept.
        /// </summary>
        public Recorder() => CadKit.Events.Subscribe(this);

        /// <summary>
        /// A copy taken under the lock, since handlers may add from another thread.
        /// </summary>
        public T[] All { get { lock (_all) return _all.ToArray(); } }

        public void Handle(T message)
        {
            lock (_all)
            {
                _all.Add(message);
                // Wakes any WaitFor blocked on the list.
                Monitor.PulseAll(_all);
            }
        }

        /// <summary>Waits until a message matches (fails after 30 s) and returns it.</summary>
        public T WaitFor(Func<T, bool> match = null)
        {
            // Matches are sought among every message kept so far, so one that arrived before the
            // call is returned at once.
            lock (_all)
            {
                var deadline = DateTime.Now.AddSeconds(30);
                T found;
                // The first matching message wins; with no match given, the first message of any
                // kind does.
                while ((found = _all.FirstOrDefault(match ?? (_ => true))) == null)
                {
                    Assert.True(deadline > DateTime.Now, "timed out waiting for " + typeof(T).Name);
                    // Wait releases the lock for up to 100 ms so Handle can add, then the list is
                    // searched again.
                    Monitor.Wait(_all, TimeSpan.FromMilliseconds(100));
                }

                return found;
            }
        }
    }

    [Collection("CadKit")]
    public class PanelJobTests
    {
        [Fact]
        public void Render_DeviceAndUncertifiedDevices_InTheRegistry_TakeEffectWithTextureCompressionAtReload()
        {
            using (var kit = new Kit())
            {
                var render = kit.Get<RenderModel>();
                var changed = new List<string>();
                // Records, in order, the names of the properties the model raises.
                render.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

                // The stand-in GPU is uncertified: listed only once uncertified devices are allowed.
                Assert.Empty(RprDevices.GetRenderDevices(render.AllowUncertifiedDevices));
                render.AllowUncertifiedDevices = true;
                Assert.Equal("Stand-in GPU 0", RprDevices.GetRenderDevices(render.AllowUncertifiedDevices).Single().Name);
                // The device choice, like the uncertified flag, is stored in the registry under
                // the kit's key.
                render.Device = RenderType.CPU;
                var stored = GlobalData.LoadFromRegistry();
                Assert.True(stored.AllowUncertifiedDevices);
                Assert.Equal(RenderType.CPU, stored.RenderingType);
                // Device settings are not undo steps.
                Assert.False(CadKit.Commands.CanUndo);

                render.TextureCompressionEnabled = true;
                CadKit.Commands.Undo();
                Assert.False(render.TextureCompressionEnabled);
                // The set, the undo and the redo each raise TextureCompressionEnabled, three
                // entries in the list below.
                CadKit.Commands.Redo();
                // The names the panel asks for a reload on; the host reloads.
                Assert.Equal(new[] { "AllowUncertifiedDevices", "Device", "TextureCompressionEnabled", "TextureCompressionEnabled", "TextureCompressionEnabled" }, changed);
                // The stored device takes effect only when the kit restarts.
                Assert.False(CadKit.Renderer.IsUsingCpu);
                kit.Reload();
                // The reload and one pass bring both the CPU device and texture compression to the
                // new context.
                kit.Pixel();

                Assert.True(CadKit.Renderer.IsUsingCpu);
                // Compression on reads back as 1.
                Assert.Equal(1u, Kit.Parameter("texturecompression"));
            }
        }

        [Fact]
        public void Resolution_PresetThenLockedWidthAndHeight_KeepTheRatio_AndReachTheEngine()
        {
            using (var kit = new Kit())
            {
                var resolution = kit.Get<ResolutionModel>();
                // Records every SceneDataChanged from here on.
                var sent = new Recorder<SceneDataChanged>();

                resolution.SetResolution(1920, 1080); // what choosing the 1920x1080 preset does
                resolution.AspectRatioLock = true;
                resolution.Width = 1000;
                // With the ratio locked, 1000 x 1080 / 1920 = 562.5, stored as 562.
                Assert.Equal(562u, resolution.Height);
                // The ratio comes from the unrounded 562.5, not from 1000x562.
                resolution.Height = 540;
                // 540 x 1920 / 1080 = 960.
                Assert.Equal(960u, resolution.Width);
                // The last SceneDataChanged carries the new size to the engine.
                var engine = sent.All.Last().Data.Resolution;
                Assert.Equal(new[] { 960u, 540u }, new[] { engine.Width, engine.Height });

                // Undoing the height restores 1000 x 562.
                CadKit.Commands.Undo();
                Assert.Equal(new[] { 1000u, 562u }, new[] { resolution.Width, resolution.Height });
                // These two undo the width and the lock.
                CadKit.Commands.Undo();
                CadKit.Commands.Undo();
                Assert.False(resolution.AspectRatioLock);
                // Unlocked, a width change leaves the height at 1080.
                resolution.Width = 800;
                Assert.Equal(new[] { 800u, 1080u }, new[] { CadKit.Data.SceneData.Resolution.Width, CadKit.Data.SceneData.Resolution.Height });
            }
        }

        [Fact]
        public void Quality_PresetBounces_ReachTheContext_RayEpsilonAndMeshQualityAreUndone()
        {
            using (var kit = new Kit())
            {
                kit.Pixel(); // the camera first, which sets its own epsilon from its distance
                var quality = kit.Get<QualityModel>();
                var changed = new List<string>();
                // Records changed property names; only the last one is checked, after all three
                // sets.
                quality.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

                quality.MaxRayBounces = QualityData.DefaultMaxRayBounces[(int)RenderQuality.High]; // the High preset
                quality.RayEpsilon = 0.005f;
                quality.MeshQuality = MeshQuality.High;
                kit.Pixel();
                // The High preset gives 25 bounces, read back as maxRecursion.
                Assert.Equal(25u, Kit.Parameter("maxRecursion"));
                Assert.Equal(0.005f, Kit.Parameter("raycastepsilon"));
                Assert.Equal("MeshQuality", changed.Last()); // the panel prompts for a reload on it

                // Three undos, one per change.
                CadKit.Commands.Undo();
                CadKit.Commands.Undo();
                CadKit.Commands.Undo();
                kit.Pixel();
                // 15 bounces and an epsilon of 0.02 are the values from before the changes.
                Assert.Equal(15u, Kit.Parameter("maxRecursion"));
                Assert.Equal(0.02f, Kit.Parameter("raycastepsilon"));
                Assert.Equal(MeshQuality.Scene, CadKit.Data.SceneData.Quality.MeshQuality);
            }
        }

        [Fact]
        public void Completion_AutoSaveFile_IsChecked_AndSavedAtTheIterationLimit()
        {
            using (var kit = new Kit())
            {
                var completion = kit.Get<CompletionModel>();
                // The panel's stop criterion; the time limit is kept in whole minutes and undone.
                completion.Type = CompletionType.Iterations;
                // The pass limit of 2 is where the render further down stops.
                completion.PassLimit = 2;
                completion.TimeLimitMinutes = 3;
                // Undoes only the time limit, the last change.
                CadKit.Commands.Undo();
                // The default is kept in whole minutes: the default seconds divided by 60 as
                // integers.
                Assert.Equal(TimeSpan.FromMinutes(TimeLimitData.DefaultTimeLimitSeconds / 60), CadKit.Data.SceneData.RenderCompletion.TimeLimit.TimeSpan);
                // The PNG entry of the format table, whose parts SetAutoSaveFile takes one by one.
                var png = new ImageFormatsInfo().GetFormatInfo(ImageFormat.Png);
                var path = Path.Combine(kit.Dir, "renders", "final.png");

                // The panel's checks: a folder names no file; a file is writable once its folder exists.
                Assert.Throws<ArgumentException>(() => AutoSaveData.ValidatePath(kit.Dir + Path.DirectorySeparatorChar));
                completion.SetAutoSaveFile(path, png.LongName, png.Extension, png.Flags, png.FileWriter);
                // The path is shown relative to the kit's folder.
                Assert.Equal(Path.Combine("renders", "final.png"), completion.AutoSavePath);
                // The renders folder does not exist yet.
                Assert.False(completion.TestAutoSavePath());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Assert.True(completion.TestAutoSavePath());

                var saves = new Recorder<RenderAutoSave>();
                // Renders in the background; the recorder waits for the auto-save message it
                // publishes.
                CadKit.Renderer.Start();
                var save = saves.WaitFor();
                // The save came at the pass limit of 2 set above.
                Assert.Equal(2, CadKit.Renderer.Iteration);
                Assert.Equal(path, save.SaveData.FullAutoSavePath);
                Assert.Equal(png, save.SaveData.ImageFormatInfo);
            }
        }

        [Fact]
        public void Debug_LoggingTraceShaderCacheAndSceneData_AreNoUndoSteps()
        {
            using (var kit = new Kit())
            {
                var debug = kit.Get<DebugModel>();
                // Counts DeleteSceneData messages.
                var deleted = new Recorder<DeleteSceneData>();

                debug.DetailedLoggingEnabled = true;
                // The setter changes the static logging flag at once.
                Assert.True(Log.DetailedLogging);
                debug.DetailedLoggingEnabled = false;
                debug.RprTracePath = Path.Combine(kit.Dir, "trace");
                debug.RprTraceEnabled = true;
                // Changing the path while tracing is on moves the trace to trace2 and stores the
                // new path in the registry.
                debug.RprTracePath = Path.Combine(kit.Dir, "trace2");
                Assert.Equal(debug.RprTracePath, GlobalData.LoadFromRegistry().TraceOutputPath);
                // The engine traces into the folder while tracing is on, and stops when it is off.
                Assert.Equal(debug.RprTracePath, RprContext.GetTracePath());
                Assert.True(Directory.Exists(debug.RprTracePath));
                debug.RprTraceEnabled = false;
                Assert.Null(RprContext.GetTracePath());

                // As the panel clears the cache: the renderer stops, the cache folder goes.
                Assert.True(Directory.Exists(Path.Combine(kit.Dir, "cache")));
                // The renderer is stopped first, as the panel does, before the cache folder is
                // removed.
                CadKit.Renderer.Stop();
                debug.ClearShaderCache();
                Assert.False(Directory.Exists(Path.Combine(kit.Dir, "cache")));

                // Publishes one DeleteSceneData and turns off detailed logging and tracing.
                debug.DeleteSceneData();
                Assert.Single(deleted.All);
                Assert.False(Log.DetailedLogging);
                Assert.False(debug.RprTraceEnabled);
                // No debug setting became an undo step.
                Assert.False(CadKit.Commands.CanUndo);
            }
        }

        [Fact]
        public void Environment_OverrideTypeColoursAndLighting_ReachTheBackground_AndOutliveTheHostBackground()
        {
            using (var kit = new Kit())
            {
                var environment = kit.Get<EnvironmentModel>();
                var lighting = kit.Get<LightingModel>();
                // The host's blue single colour is what renders before any override.
                CadKit.Events.Publish(new BackgroundDataChanged(new BackgroundData { EnvironmentType = EnvironmentType.SingleColor, EnvironmentColor = Color.Blue }));
                Assert.Equal(new[] { 0f, 0f, 1f }, kit.Pixel());

                // With the override on, the panel's colours replace the host's.
                environment.OverrideEnvironment = true;
                environment.EnvironmentType = EnvironmentType.SingleColor;
                // For a single colour, the top gradient colour is the one that shows.
                environment.TopGradientColor = Color.Red;
                Assert.Equal(new[] { 1f, 0f, 0f }, kit.Pixel());
                // The host sends its background again (a document change): the override stays.
                CadKit.Events.Publish(new BackgroundDataChanged(new BackgroundData { EnvironmentType = EnvironmentType.SingleColor, EnvironmentColor = Color.Green }));
                Assert.Equal(new[] { 1f, 0f, 0f }, kit.Pixel());
                // Half the environment light halves the red.
                lighting.EnvironmentMultiplier = 0.5;
                Assert.Equal(new[] { 0.5f, 0f, 0f }, kit.Pixel());

                environment.BackgroundType = BackgroundType.Gradient;
                environment.BottomGradientColor = Color.Blue;
                var top = kit.Pixel();
                var bottom = kit.Pixel(last: true);
                // The first pixel leans to red and the last to blue, from the top and bottom
                // colours.
                Assert.True(top[0] > top[2] && bottom[2] > bottom[0]);
                // Eight bytes are written so the image file exists.
                File.WriteAllBytes(Path.Combine(kit.Dir, "sky.png"), new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
                environment.SetEnvironmentImage(Path.Combine(kit.Dir, "sky.png"));
                environment.SetBackgroundImage(Path.Combine(kit.Dir, "sky.png"));
                // The image path is kept relative to the kit's folder.
                Assert.Equal("sky.png", environment.BackgroundImagePath);
                environment.BackgroundType = BackgroundType.Image;
                Assert.Equal(Enumerable.Repeat(128 / 255f, 3), kit.Pixel()); // the stand-in reads image files as mid grey
                var scene = RendererRig.StandIn<RprStandIn.SceneObject>(CadKit.Renderer.Context.Scene.Ptr);
                // The environment light's transform, copied to an array to compare after the
                // rotation.
                var turned = scene.Lights.Single(l => l.Kind == RprStandIn.LightKind.Environment).Transform.ToArray();
                environment.EnvironmentRotation = 90;
                kit.Pixel();
                Assert.NotEqual(turned, scene.Lights.Single(l => l.Kind == RprStandIn.LightKind.Environment).Transform);

                // Eight undos reach back past the override.
                for (int i = 0; i < 8; i++)
                {
                    CadKit.Commands.Undo();
                }

                Assert.False(environment.OverrideEnvironment);
                // Without the override, the host's last background, green, shows again.
                Assert.Equal(new[] { 0f, 1f, 0f }, kit.Pixel());
            }
        }

        [Fact]
        public void Lighting_EmissiveMultiplier_ScalesTheEmissionOfTheMaterialsOnTheShapes()
        {
            using (var kit = new Kit())
            {
                var model = CadKit.Renderer.Systems.Model;
                // A one-triangle mesh whose material emits white at intensity 2.
                model.AddMesh(new MeshData(0, groupId: "box", vertices: new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, normals: new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 },
                    indices: new[] { 0, 1, 2 }, vertexCount: 3, faceCount: 1, transform: Matrix.Identity,
                    material: new MaterialData { Id = "lamp", EmissionWeight = 1, EmissionColor = Color.White, EmissionIntensity = 2 }));
                kit.Pixel();
                var uber = RendererRig.StandIn<RprStandIn.ShapeObject>(model.ShapeGroups["box"].GetShape(0).Ptr).UberMaterial;
                // Reads the color1 input of the node on the uber material's emission colour.
                float[] Intensity() => (float[])Host.Inputs(((RprStandIn.MaterialNodeObject)uber.Parameters[Rprx.UberParameter.EMISSION_COLOR].Value).Handle)["color1"];
                Assert.Equal(2f, Intensity()[0]);

                kit.Get<LightingModel>().EmissiveMultiplier = 3;
                kit.Pixel();
                // 2 x 3 = 6.
                Assert.Equal(6f, Intensity()[0]);
                CadKit.Commands.Undo();
                kit.Pixel();
                // Undo brings the multiplier back, and with it the emission of 2.
                Assert.Equal(2f, Intensity()[0]);
            }
        }

        [Fact]
        public void Floor_ShadowReflectionAndRoughness_SetTheCatcherPlanes()
        {
            using (var kit = new Kit())
            {
                // The host's 4 x 4 floor, which the catcher planes are built for.
                CadKit.Events.Publish(new FloorDataChanged(new FloorData { Width = 4, Depth = 4 })); // the host's floor
                var floor = kit.Get<FloorModel>();
                var shapes = RendererRig.StandIn<RprStandIn.SceneObject>(CadKit.Renderer.Context.Scene.Ptr).Shapes;
                // Roughness is looked up among the inputs of the reflection catcher's material and
                // the nodes linked to it.
                float[] Roughness() => (float[])Inputs(shapes.Single(s => s.ReflectionCatcher).Material).First(i => i.Name == "roughness").Value;

                // No shadow means no shadow catcher shape.
                floor.ShadowIntensity = 0;
                floor.ReflectionIntensity = 0.5;
                floor.Roughness = 0.25;
                kit.Pixel();
                Assert.DoesNotContain(shapes, s => s.ShadowCatcher);
                // The roughness is sent as four components, the last one 1.
                Assert.Equal(new[] { 0.25f, 0.25f, 0.25f, 1f }, Roughness());

                // Three undos give back the default shadow, the default reflection and roughness
                // 0.
                CadKit.Commands.Undo();
                CadKit.Commands.Undo();
                CadKit.Commands.Undo();
                kit.Pixel();
                Assert.Single(shapes, s => s.ShadowCatcher);
                Assert.Equal(new[] { 0f, 0f, 0f, 1f }, Roughness());
                // Without reflection, the reflection catcher shape is dropped.
                floor.ReflectionIntensity = 0;
                kit.Pixel();
                Assert.DoesNotContain(shapes, s => s.ReflectionCatcher);
            }
        }

        /// <summary>The inputs of a material node and of the nodes connected to it.</summary>
        private static IEnumerable<RprStandIn.NamedValue> Inputs(RprStandIn.MaterialNodeObject node) =>
            node.Inputs.Concat(node.Inputs.Select(i => i.Value).OfType<RprStandIn.MaterialNodeObject>().SelectMany(Inputs));

        [Fact]
        public void PostEffects_FromTheStoredScene_AndAsThePanelSendsThem_SetTheContext()
        {
            // The stored scene carries a display gamma of 2.2 before the kit starts.
            using (var kit = new Kit(s => s.PostProcess.GammaCorrection.DisplayGamma = 2.2))
            {
                kit.Pixel();
                // The first pass hands it to the context.
                Assert.Equal(2.2f, Kit.Parameter("displaygamma"));

                // What the panel does on an edit: the scene's post effects change in place and are sent.
                var stored = new Recorder<StoreSceneData>();
                var effects = CadKit.Data.SceneData.PostProcess;
                effects.ToneMapping.Type = ToneMappingType.Photolinear;
                effects.ToneMapping.Photolinear.Exposure = 0.5;
                // A copy is sent, so the message's data is not the scene's own object.
                CadKit.Events.Publish(new PostEffectsDataChanged(effects.Copy()));
                // Tells the kit the data changed, which is followed by exactly one StoreSceneData.
                CadKit.Events.Publish(new LANLETRA.ProRender.CADKit.Data.Model.DataModelChanged());
                kit.Pixel();
                // The tone mapping type reads back as its uint value.
                Assert.Equal((uint)ToneMappingType.Photolinear, Kit.Parameter("tonemapping.type"));
                Assert.Equal(0.5f, Kit.Parameter("tonemapping.photolinear.exposure"));
                Assert.Single(stored.All);
            }
        }

        [Fact]
        public void Animation_Turntable_CountsItsFrames_AndFfmpegBesideTheKitBuildsTheVideo()
        {
            using (var kit = new Kit())
            {
                var animation = kit.Get<AnimationModel>();
                animation.SetOutputPath(Path.Combine(kit.Dir, "spin.mp4"));
                // The video is written as AVI, whatever extension the panel was given.
                Assert.Equal(Path.Combine(kit.Dir, "spin.avi"), animation.Data.FullOutputPath);
                Assert.True(IoUtilities.TestPathWrite(animation.Data.FullOutputPath)); // the panel's check
                animation.FramesPerSecond = 12;
                animation.TurntableDuration = 0.2; // 2.4 frames
                animation.FrameCompletionType = FrameCompletionType.Iterations;
                animation.CompletionIterations = 1;
                // Undone and then redone, so KeepFrames ends false and the frames folder goes
                // after encoding.
                animation.KeepFrames = false;
                CadKit.Commands.Undo();
                Assert.True(animation.KeepFrames);
                CadKit.Commands.Redo();

                var status = new Recorder<AnimationStatusChanged>();
                // Frames go to a folder beside the video, named after it.
                var frames = Path.Combine(kit.Dir, "spin_frames");
                using (var turntable = new TurntableAnimation(CadKit.Renderer, CadKit.FrameBuffer, CadKit.Data, CadKit.Events))
                {
                    turntable.Start();
                    Assert.True(Directory.Exists(frames));
                    // Writing the rendered frame needs WPF imaging; where it is absent (Mono) the run stops there.
                    Assert.Equal(3, status.WaitFor(s => s.RenderedFrames == 1).TotalFrames);

                    // The frames under the names the encoder reads, made by ffmpeg; then the video from them.
                    Ffmpeg($"-f lavfi -i color=c=red:s=8x8 -frames:v 3 \"{Path.Combine(frames, "spin_%04d.png")}\"");
                    // Encodes again from the frames now in the folder.
                    turntable.RetryEncode();
                    status.WaitFor(s => s.Status == AnimationStatus.Complete);
                }

                Assert.True(new FileInfo(Path.Combine(kit.Dir, "spin.avi")).Length > 0);
                // KeepFrames is false, so the frames folder is gone.
                Assert.False(Directory.Exists(frames));
                // Only the cache, the config and the video remain in the kit's folder.
                Assert.Equal(new[] { "cache", "config.json", "spin.avi" }, Directory.GetFileSystemEntries(kit.Dir).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        /// <summary>
        /// Runs ffmpeg from the kit's folder, where the kit looks for it (the product ships it
        /// there); the system's ffmpeg is linked there first.
        /// </summary>
        private static void Ffmpeg(string arguments)
        {
            // The kit looks for ffmpeg in the executing directory.
            var beside = Path.Combine(IoUtilities.GetExecutingDirectory(), "ffmpeg");
            if (!File.Exists(beside))
            {
                // The first PATH folder that holds ffmpeg; First throws if none does.
                var system = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(d => Path.Combine(d, "ffmpeg")).First(File.Exists);
                // ln -sf links it beside the kit, replacing any older link.
                Process.Start("ln", $"-sf \"{system}\" \"{beside}\"").WaitForExit();
            }

            // -y overwrites existing files, and -loglevel error limits the output to errors.
            using (var ffmpeg = Process.Start(new ProcessStartInfo(beside, "-loglevel error -y " + arguments) { UseShellExecute = false }))
            {
                ffmpeg.WaitForExit();
                // A nonzero exit code fails the test.
                Assert.Equal(0, ffmpeg.ExitCode);
            }
        }
    }
}
