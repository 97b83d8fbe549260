/*
 * Starts the kit with the scene settings stored beside the program, or with a fresh set, and
 * subscribes the single held instance to the kit's events. It then builds two box meshes and hands
 * them to the engine's model system. The document's model, units, background, light and camera are
 * published as events, and the window opens on a WPF dispatcher loop that runs until the
 * window-closed event ends the kit and shuts the loop down. If the window throws on opening, the
 * renderer is started directly and the thread waits under a monitor for iterations counted by the
 * iteration handler. The other handlers write or delete the settings file, rebuild the model on a
 * reload and re-send the camera when the resolution changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.RenderWindow;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Examples.Host
{
    /// <summary>
    /// The CAD host's part and no more: starts the kit with the document's scene settings, hands
    /// over a model of two boxes, opens the render window and ends the kit when it closes. It keeps
    /// the settings as the document would (a file beside the program), deletes them on request,
    /// hands the model over again on a reload and follows the render resolution with its camera.
    /// Where WPF is absent (Mono) the window cannot open: it renders a few iterations without it.
    /// </summary>
    internal sealed class Program :
        IEventHandler<StoreSceneData>, IEventHandler<DeleteSceneData>, IEventHandler<SceneReloadRequired>,
        IEventHandler<ResolutionDataChanged>, IEventHandler<RenderWindowClosed>, IEventHandler<RenderIterationComplete>
    {
        /// <summary>
        /// Number of RenderIterationComplete events RenderWithoutWindow waits for; once the count
        /// reaches it, the handler ignores further iterations.
        /// </summary>
        private const int IterationsWithoutWindow = 5;

        // Held here: the event aggregator holds its handlers weakly.
        private static readonly Program Host = new Program();

        /// <summary>
        /// The config file, the document file and both directories passed to CadKit.Start all
        /// resolve here, so every file sits beside the executable.
        /// </summary>
        private readonly string _directory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Set only in RenderWithoutWindow. While it is false, the iteration handler returns at
        /// once, so windowed runs count nothing.
        /// </summary>
        private bool _counting;
        /// <summary>
        /// Read by the waiting loop and incremented by the iteration handler, both under
        /// lock(this).
        /// </summary>
        private int _iterations;

        /// <summary>
        /// Whether this file exists at start decides between importing stored settings and
        /// NewSceneData. StoreSceneData writes it and DeleteSceneData removes it.
        /// </summary>
        private string DocumentFile => Path.Combine(_directory, "Boxes.prorender.json");

        /// <summary>
        /// WPF windows and Dispatcher.Run need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        private static void Main() => Host.Run();

        private void Run()
        {
            var stored = File.Exists(DocumentFile);
            // The config path comes first; the same program directory is passed for both directory
            // arguments.
            CadKit.Start(Path.Combine(_directory, "ProRenderConfig.json"), stored ? SceneData.ImportFromFile(DocumentFile) : NewSceneData(), _directory, _directory);
            // Passing this works only because the static Host field keeps the instance alive for
            // the weakly holding aggregator.
            CadKit.Events.Subscribe(this);
            Console.WriteLine($"Kit started ({(stored ? "stored" : "new")} scene settings, {(CadKit.Renderer.IsUsingCpu ? "CPU" : "GPU")} rendering)");
            // Handed over before the window opens, so the window shows a populated scene and the
            // fallback renders it.
            HandOverModel();

            try
            {
                CadKit.OpenRenderWindow();
            }
            catch (Exception e)
            {
                Console.WriteLine($"The render window can't open here: {e.Message}");
                // Any exception from opening takes this path; returning skips the message loop,
                // which no window would ever close.
                RenderWithoutWindow();
                return;
            }

            // Blocks until the RenderWindowClosed handler calls InvokeShutdown.
            RunMessageLoop();
        }

        /// <summary>
        /// The frame buffers the window reads: the output image, depth and object ids (picking).
        /// </summary>
        private static SceneData NewSceneData()
        {
            var data = new SceneData();
            // Each listed buffer type is added once; the second argument is true only for Color.
            foreach (var type in new[] { FrameBufferType.Color, FrameBufferType.Background, FrameBufferType.Opacity, FrameBufferType.ShadowCatcher, FrameBufferType.ReflectionCatcher, FrameBufferType.Depth,
                FrameBufferType.GeometricNormal, FrameBufferType.ObjectGroupId, FrameBufferType.OutputComposite, FrameBufferType.DepthComposite, FrameBufferType.ObjectIdComposite })
                data.FrameBuffers.Add(new FrameBufferData(type, type == FrameBufferType.Color));
            return data;
        }

        /// <summary>
        /// The geometry to the engine's model system, then the document's model, units, background,
        /// light and camera to whoever listens (data service, panels, engine).
        /// </summary>
        private void HandOverModel()
        {
            var root = new ComponentData { Uid = "boxes", Name = "Boxes" };
            // Bounds start empty and are grown by each Box call to enclose every body.
            var model = new ModelData { Root = root, Directory = _directory, Bounds = new BoundingBox() };
            // Box 1 spans (0,0,0)–(1,1,1) and box 2 spans (1.5,0,-0.5)–(2,2,0), with ids 1 and 2
            // and their own diffuse colours.
            var meshes = new List<MeshData> { Box(model, 1, new[] { 0f, 0f, 0f }, new[] { 1f, 1f, 1f }, new Color(0.8f, 0.2f, 0.1f)), Box(model, 2, new[] { 1.5f, 0f, -0.5f }, new[] { 2f, 2f, 0f }, new Color(0.1f, 0.3f, 0.8f)) };

            var shapes = CadKit.Renderer.Systems.Model;
            // Both meshes are added as one batch between BeginUpdate and EndUpdate.
            shapes.BeginUpdate();
            meshes.ForEach(shapes.AddMesh);
            shapes.EndUpdate();
            // Each body is one face, under the object id the engine gave its mesh (picking).
            foreach (var mesh in meshes)
            {
                // mesh.GroupId was set to body.Uid in Box, so this finds the body Box added under
                // root.
                var body = model.GetBodyByUid(mesh.GroupId);
                // Reads mesh.RprId after the batch, where the engine has given each mesh its
                // object id.
                body.AddFace(new FaceData { Name = body.Name, RprId = mesh.RprId, Body = body, Parent = root, Bounds = body.Bounds });
            }

            CadKit.Events.Publish(new UnitsChanged(new UnitsData { Type = UnitType.Millimeters }));
            CadKit.Events.Publish(new ModelDataChanged(model));
            CadKit.Data.UpdateBodyTrackers(model);
            CadKit.Events.Publish(new BackgroundDataChanged(new BackgroundData { BackgroundType = BackgroundType.Gradient, TopGradientColor = new Color(0.6f, 0.7f, 0.9f), BottomGradientColor = Color.White, EnvironmentType = EnvironmentType.SingleColor }));
            var lights = new LightsData();
            lights.AddLight(new LightData { Id = "sun", Type = LightType.Directional, Intensity = 3, Direction = new Vector3(-1, -2, -1) });
            CadKit.Events.Publish(new LightsDataChanged(lights));
            // The camera is sized to the resolution the kit's current scene data holds.
            SendCamera(CadKit.Data.SceneData.Resolution);

            // Reads back from the kit's data to show the events reached it, e.g. 'Boxes' with 2
            // bodies.
            var taken = CadKit.Data.IntermediateData;
            Console.WriteLine($"Model handed over: {meshes.Count} meshes; the kit holds '{taken.ActiveModelData.Root.Name}' with {taken.ActiveModelData.Root.Bodies.Count} bodies, in {taken.Units.Name}");
        }

        /// <summary>
        /// A body of the model and its mesh: four corners per side, each side with its own normal.
        /// </summary>
        private static MeshData Box(ModelData model, int id, float[] min, float[] max, Color color)
        {
            var body = new BodyData { Uid = $"box-{id}", Name = $"Box {id}", Parent = model.Root, Visible = true, Bounds = new BoundingBox(new Vector3(min[0], min[1], min[2]), new Vector3(max[0], max[1], max[2])) };
            // The tracker's primary heuristic is the body's Uid.
            body.SetTracker(new BodyTrackerData { PrimaryHeuristic = body.Uid });
            model.Root.AddBody(body);
            model.Bounds.Add(body.Bounds);

            var vertices = new List<float>();
            var normals = new List<float>();
            var uvs = new List<float>();
            var indices = new List<int>();
            for (int side = 0; side < 6; side++)
            {
                // Sides 0–5 pair up per axis: axis = side/2, so sides 0–1 are x, 2–3 are y and 4–5
                // are z. u and v are the other two axes in cyclic order; for axis 1, u=2 and v=0.
                // first is the index of the side's first vertex, three floats each; side 2 gives
                // 24/3 = 8.
                int axis = side / 2, u = (axis + 1) % 3, v = (axis + 2) % 3, first = vertices.Count / 3;
                // Odd sides lie on the max plane of their axis, even sides on the min plane.
                bool positive = side % 2 == 1;
                for (int corner = 0; corner < 4; corner++)
                {
                    // The corners walk around the quad: 0 at (min u, min v), 1 at (max u, min v),
                    // 2 at (max u, max v), 3 at (min u, max v).
                    bool atU = corner == 1 || corner == 2, atV = corner >= 2;
                    var p = new float[3];
                    var n = new float[3];
                    p[axis] = positive ? max[axis] : min[axis];
                    p[u] = atU ? max[u] : min[u];
                    p[v] = atV ? max[v] : min[v];
                    // New float arrays are zero, so only the side's axis component of the normal
                    // is set, to +1 or -1.
                    n[axis] = positive ? 1 : -1;
                    vertices.AddRange(p);
                    normals.AddRange(n);
                    // UVs use the same corner flags, so each side maps the full 0–1 square.
                    uvs.AddRange(new[] { atU ? 1f : 0f, atV ? 1f : 0f });
                }

                // Counter-clockwise seen from outside.
                indices.AddRange(positive ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 } : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }

            // 24 vertices = 6 sides × 4 corners and 12 faces = 6 sides × 2 triangles. The material
            // Id is the body's Uid, so each box has its own material.
            return new MeshData(id: id, groupId: body.Uid, name: body.Name, vertices: vertices.ToArray(), normals: normals.ToArray(), uvs: uvs.ToArray(), indices: indices.ToArray(),
                vertexCount: 24, faceCount: 12, uvLayers: 1, transform: Matrix.Identity, material: new MaterialData { Id = body.Uid, Name = body.Name, DiffuseColor = color });
        }

        private static void SendCamera(ResolutionData resolution)
        {
            // Width and height are truncated to whole pixels.
            var size = new Point2((int)resolution.Width, (int)resolution.Height);
            // AspectRatio is X/Y, e.g. 800×600 gives 1.333. The tile runs from (0,0) to (799,599)
            // inclusive, the whole image.
            CadKit.Events.Publish(new CameraDataChanged(new CameraData
            {
                Mode = CameraMode.Perspective, Position = new Vector3(4, 3, 5), Target = new Vector3(1, 0.5f, 0), UpDirection = Vector3.YAxis,
                AspectRatio = (float)size.X / size.Y, Resolution = size, Tile = new Rect2(Point2.Zero, new Point2(size.X - 1, size.Y - 1)), Transform = Matrix.Identity,
            }));
        }

        /// <summary>
        /// What runs for real without the window: the renderer renders the handed-over model.
        /// </summary>
        private void RenderWithoutWindow()
        {
            Console.WriteLine($"Rendering {IterationsWithoutWindow} iterations without the window");
            // The renderer is started while the lock is held, so the handler cannot count or pulse
            // before Wait releases the lock and no pulse is lost.
            lock (this)
            {
                _counting = true;
                CadKit.Renderer.Start();
                // Wait releases the lock until a pulse. It returns false after 10 seconds without
                // one, which ends the loop even if fewer than five iterations arrived.
                while (_iterations < IterationsWithoutWindow && Monitor.Wait(this, 10000))
                {
                }
            }

            // Read after the wait and before End, while the renderer's systems still hold the
            // model.
            var size = CadKit.Renderer.Systems.FrameBuffers.Size;
            Console.WriteLine($"The renderer holds {CadKit.Renderer.Systems.Model.ShapeGroups.Count} shape groups; output image {size.X}x{size.Y}");
            CadKit.End();
            Console.WriteLine("Kit ended");
        }

        /// <summary>
        /// Keeping the Dispatcher reference out of Run lets Run compile and take the fallback path
        /// where WPF is absent; the JIT resolves WPF only when this method first runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunMessageLoop() => Dispatcher.Run();

        public void Handle(RenderIterationComplete message)
        {
            lock (this)
            {
                // Ignored in windowed runs and after the fifth iteration, so the count never
                // exceeds IterationsWithoutWindow.
                if (!_counting || _iterations >= IterationsWithoutWindow)
                    return;
                _iterations++;
                Console.WriteLine($"Iteration {message.Iteration} rendered");
                // Wakes the waiting loop so it re-checks the count.
                Monitor.PulseAll(this);
            }
        }

        /// <summary>
        /// Writes the kit's current scene settings, so the next start imports them.
        /// </summary>
        public void Handle(StoreSceneData message) => CadKit.Data.SceneData.ExportToFile(DocumentFile);

        public void Handle(DeleteSceneData message)
        {
            // File.Delete raises no error when the file is already absent; resetting to
            // NewSceneData makes the running kit match a fresh start.
            File.Delete(DocumentFile);
            CadKit.Data.SetSceneData(NewSceneData());
        }

        public void Handle(SceneReloadRequired message)
        {
            // Empties the model system so HandOverModel adds the two meshes again without the old
            // ones.
            CadKit.Renderer.Systems.Model.ResetModel();
            HandOverModel();
        }

        /// <summary>
        /// Re-sends the fixed camera with the new resolution, so aspect ratio and tile follow it.
        /// </summary>
        public void Handle(ResolutionDataChanged message) => SendCamera(message.Data);

        public void Handle(RenderWindowClosed message)
        {
            // The kit ends first; shutting the dispatcher down then returns Dispatcher.Run and
            // lets Main finish.
            CadKit.End();
            Dispatcher.CurrentDispatcher.InvokeShutdown();
        }
    }
}
