/*
 * Publishes background, environment, scene, camera and floor messages to a renderer rig and
 * renders after each one. It then reads the results back from the scene: the background image, the
 * environment light and the catcher shapes. Most steps go through Publish. Where two messages must
 * both be handled before a single render, the test publishes them directly and renders once.
 */
using System;
using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;
using static LANLETRA.ProRender.Engine.Core.RprStandIn;

namespace LANLETRA.ProRender.Tests.Engine
{
    public class BackgroundFloorTests
    {
        /// <summary>
        /// Renders synchronously after publishing, so the assertions that follow see the handled
        /// message.
        /// </summary>
        private static void Publish(RendererRig rig, object message)
        {
            rig.Events.Publish(message);
            rig.Renderer.RenderImmediate(true);
        }

        private static IntPtr Background(RendererRig rig)
        {
            Rpr.SceneGetBackgroundImage(rig.Renderer.Context.Scene.Ptr, out var image);
            return image;
        }

        /// <summary>Each pixel of an 8-bit RGBA image, as four bytes.</summary>
        private static byte[][] Pixels(IntPtr image)
        {
            var data = Host.ImageData(image);
            // Integer division drops a trailing partial pixel. For example, 16 bytes give 4
            // pixels. Float images are read with Host.Floats instead.
            return Enumerable.Range(0, data.Length / 4).Select(i => data.Skip(i * 4).Take(4).ToArray()).ToArray();
        }

        private static ShapeObject[] Shapes(RendererRig rig, Func<ShapeObject, bool> which) =>
            RendererRig.StandIn<SceneObject>(rig.Renderer.Context.Scene.Ptr).Shapes.Where(which).ToArray();

        [Fact]
        public void ColorBackground_AndSingleColorEnvironment_ReachTheScene()
        {
            using (var rig = new RendererRig())
            {
                // With a Color background, TopGradientColor is the colour used. 0.5 × 255 = 127.5
                // is expected as 127.
                var data = new BackgroundData
                {
                    BackgroundType = BackgroundType.Color,
                    TopGradientColor = new Color(1f, 0.5f, 0f),
                    EnvironmentType = EnvironmentType.SingleColor,
                    EnvironmentColor = new Color(0f, 0f, 1f),
                    EnvironmentBrightness = 2f,
                };
                Publish(rig, new BackgroundDataChanged(data));

                var background = Background(rig);
                Assert.Equal(new uint[] { 2, 2 }, new[] { Host.ImageDesc(background).Width, Host.ImageDesc(background).Height });
                Assert.All(Pixels(background), p => Assert.Equal(new byte[] { 255, 127, 0, 255 }, p));

                // The environment colour becomes the light's image, and the brightness becomes its
                // IntensityScale.
                var light = RendererRig.StandIn<SceneObject>(rig.Renderer.Context.Scene.Ptr).Lights.Single(l => l.Kind == LightKind.Environment);
                Assert.All(Pixels(light.Image.Handle), p => Assert.Equal(new byte[] { 0, 0, 255, 255 }, p));
                Assert.Equal(2f, light.IntensityScale);

                // A new brightness alone is set on the light in place, without a rebuild.
                var brighter = data.Copy();
                brighter.EnvironmentBrightness = 3f;
                Publish(rig, new BackgroundDataChanged(brighter));

                Assert.Same(light, RendererRig.StandIn<SceneObject>(rig.Renderer.Context.Scene.Ptr).Lights.Single(l => l.Kind == LightKind.Environment));
                Assert.Equal(3f, light.IntensityScale);
                Assert.Equal(background, Background(rig));

                // A new colour followed by a camera change before the next render is still built.
                var red = data.Copy();
                red.TopGradientColor = new Color(1f, 0f, 0f);
                // Holding RenderLock keeps a render from running between the two messages. The red
                // check shows the background change survives the camera change that follows it.
                lock (rig.Renderer.RenderLock)
                {
                    rig.Events.Publish(new BackgroundDataChanged(red));
                    rig.Events.Publish(new CameraDataChanged(new CameraData { Resolution = new Point2(8, 4), Tile = new Rect2(Point2.Zero, new Point2(3, 3)) }));
                }
                rig.Renderer.RenderImmediate(true);
                Assert.All(Pixels(Background(rig)), p => Assert.Equal(new byte[] { 255, 0, 0, 255 }, p));
            }
        }

        [Fact]
        public void GradientBackground_RunsTopToBottom_OverTheOutputHeight()
        {
            // The background is two pixels wide, so every other pixel is the first one of a row.
            using (var rig = new RendererRig(s => s.Resolution.Height = 4))
            {
                Publish(rig, new BackgroundDataChanged(new BackgroundData
                {
                    BackgroundType = BackgroundType.Gradient,
                    TopGradientColor = new Color(1f, 0f, 0f),
                    BottomGradientColor = new Color(0f, 0f, 1f),
                }));

                var rows = Pixels(Background(rig)).Where((p, i) => i % 2 == 0).Select(p => new[] { p[0], p[2] });
                // Row r is top × (1 − r/4) + bottom × r/4. For example, row 1 gives 0.75 × 255 =
                // 191.25, shown as 191. The last row stops at 3/4 and is not full blue.
                Assert.Equal(new[] { new byte[] { 255, 0 }, new byte[] { 191, 63 }, new byte[] { 127, 127 }, new byte[] { 63, 191 } }, rows);

                // A new output height builds the gradient again.
                rig.Scene.Resolution.Height = 2;
                // The height comes only through SceneDataChanged, and the image follows it to 2
                // rows.
                Publish(rig, new SceneDataChanged(rig.Scene));

                Assert.Equal(2u, Host.ImageDesc(Background(rig)).Height);
            }
        }

        [Fact]
        public void ImageBackground_IsPaddedToTheOutputAspect_UnlessItFills()
        {
            // An 800 x 400 output has aspect 2, so a 1 x 1 image must gain a column.
            using (var rig = new RendererRig(s => { s.Resolution.Width = 800; s.Resolution.Height = 400; }))
            {
                var data = new BackgroundData
                {
                    BackgroundType = BackgroundType.Image,
                    BackgroundImageHdr = new[] { 0.25f, 0.5f, 1f, 1f },
                    BackgroundImageWidth = 1,
                    BackgroundImageHeight = 1,
                };
                Publish(rig, new BackgroundDataChanged(data));

                // One pixel at aspect 2: a blank column beside it. Its values are kept as they are
                // (the aspect ratio is not taken for a brightness).
                var image = Background(rig);
                Assert.Equal(new uint[] { 2, 1 }, new[] { Host.ImageDesc(image).Width, Host.ImageDesc(image).Height });
                // The zero padding comes first in the data, and the pixel follows it.
                Assert.Equal(new[] { 0f, 0f, 0f, 0f, 0.25f, 0.5f, 1f, 1f }, Host.Floats(Host.ImageData(image)));

                var fill = data.Copy();
                fill.FillBackground = true;
                Publish(rig, new BackgroundDataChanged(fill));

                // With FillBackground set, the single pixel is kept without padding.
                Assert.Equal(new[] { 0.25f, 0.5f, 1f, 1f }, Host.Floats(Host.ImageData(Background(rig))));
            }
        }

        [Fact]
        public void ImageBackground_ShowsTheEnvironmentImageFile_WhenThereIsOne()
        {
            using (var rig = new RendererRig())
            using (var temp = new TempFolder())
            {
                Publish(rig, new BackgroundDataChanged(new BackgroundData
                {
                    BackgroundType = BackgroundType.Image,
                    BackgroundImagePath = temp.Png("backplate.png", 5, 4),
                    EnvironmentImagePath = temp.Png("studio.png", 3, 2),
                }));

                var desc = Host.ImageDesc(Background(rig));
                // The image takes the environment file's 3 x 2 size, not the backplate's 5 x 4.
                Assert.Equal(new uint[] { 3, 2 }, new[] { desc.Width, desc.Height });
            }
        }

        [Fact]
        public void Floor_PutsShadowAndReflectionCatchers_AtTheFloor()
        {
            using (var rig = new RendererRig())
            {
                // Published without a render, so both floor messages are handled before the single
                // render in the next step.
                rig.Events.Publish(new FloorDataChanged(new FloorData { Origin = new Vector3(0, -1, 0), Width = 4, Depth = 2 }));
                Publish(rig, new FloorSceneDataChanged(new FloorSceneData { ShadowIntensity = 1, ReflectionIntensity = 1, Roughness = 0.3 }));

                var shadow = Shapes(rig, s => s.ShadowCatcher).Single();
                var reflection = Shapes(rig, s => s.ReflectionCatcher).Single();
                // Four corners of a 4 x 2 quad, the shadow one separation and the reflection two
                // separations below the floor.
                var corners = Host.MeshVertices(shadow.Handle);
                // A width of 4 around the origin gives x at ±2, and a depth of 2 gives z at ±1.
                Assert.Equal(new[] { -2f, 2f, 2f, -2f }, Enumerable.Range(0, 4).Select(i => corners[i * 3]));
                Assert.Equal(new[] { -1f, -1f, 1f, 1f }, Enumerable.Range(0, 4).Select(i => corners[i * 3 + 2]));
                // The floor is at y = −1. The shadow plane sits 0.00005 below it and the
                // reflection plane 0.0001 below, compared to 5 decimals.
                Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(-1.00005f, corners[i * 3 + 1], 5));
                Assert.All(Enumerable.Range(0, 4), i => Assert.Equal(-1.0001f, Host.MeshVertices(reflection.Handle)[i * 3 + 1], 5));
                // The reflection catcher is hidden from reflection rays. The shadow catcher is
                // visible to the primary-only flag.
                Assert.False(reflection.IsVisibleFor(Rpr.ShapeInfo.VISIBILITY_REFLECTION));
                Assert.True(shadow.IsVisibleFor(Rpr.ShapeInfo.VISIBILITY_PRIMARY_ONLY_FLAG));

                // Without shadow intensity the shadow plane leaves the scene.
                Publish(rig, new FloorSceneDataChanged(new FloorSceneData { ShadowIntensity = 0, ReflectionIntensity = 1 }));

                Assert.Empty(Shapes(rig, s => s.ShadowCatcher));
                Assert.Single(Shapes(rig, s => s.ReflectionCatcher));
            }
        }

        [Fact]
        public void Floor_RebuiltWhileTheCameraIsBelowIt_StaysHidden_WithItsSettings()
        {
            using (var rig = new RendererRig())
            {
                var orbit = rig.Renderer.Systems.Cameras.OrbitCamera;
                orbit.Target = new Vector3(0, 10, 0);
                var floor = new FloorData { Width = 4, Depth = 4 };
                // Shadow intensity 0 means only a reflection catcher is built.
                rig.Events.Publish(new FloorSceneDataChanged(new FloorSceneData { ShadowIntensity = 0, ReflectionIntensity = 1 }));
                Publish(rig, new FloorDataChanged(floor));
                var catcher = Shapes(rig, s => s.ReflectionCatcher).Single();
                // While the target is above the floor, the plane is not moved down.
                Assert.DoesNotContain(-1000000f, Host.ShapeTransform(catcher.Handle));

                // The camera comes to rest below the floor: the planes are moved far down.
                orbit.Target = new Vector3(0, -10, 0);
                // A render with the target below the floor is enough to move the plane, with no
                // floor message.
                rig.Renderer.RenderImmediate(true);
                Assert.Contains(-1000000f, Host.ShapeTransform(catcher.Handle));

                var wider = floor.Copy();
                wider.Width = 8;
                Publish(rig, new FloorDataChanged(wider));

                var rebuilt = Shapes(rig, s => s.ReflectionCatcher).Single();
                // The wider floor produces a new shape. It is still moved down and still has no
                // shadow catcher, because the floor scene settings are kept.
                Assert.NotSame(catcher, rebuilt);
                Assert.Contains(-1000000f, Host.ShapeTransform(rebuilt.Handle));
                Assert.Empty(Shapes(rig, s => s.ShadowCatcher));
            }
        }
    }
}
