/*
 * Checks reading frame buffers back after a render and writing renderer output to disk as PNG, FRS
 * and glTF files. Each test instance gets its own temporary folder, which Dispose deletes
 * recursively after the test. RenderedRig supplies an 8x6 renderer after one pass. Each export is
 * expected to raise an RprException with an IO-error status when the target folder does not exist.
 */
using System;
using System.IO;
using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Maths;
using Xunit;

namespace LANLETRA.ProRender.Tests.Engine
{
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Compared against the first eight bytes of every written image file.
        /// </summary>
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "engine-export-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Removes the folder together with everything written into it.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>A renderer whose frame buffers follow an 8x6 camera, after one pass.</summary>
        private static RendererRig RenderedRig()
        {
            // The caller owns the returned rig and must dispose it.
            var rig = new RendererRig();
            // The tile from (0,0) to (7,5) spans the whole 8x6 resolution, so the frame buffers
            // take that size.
            rig.Events.Publish(new CameraDataChanged(new CameraData
            {
                Resolution = new Point2(8, 6),
                Tile = new Rect2(Point2.Zero, new Point2(7, 5)),
                Transform = Matrix.Identity,
            }));
            rig.Renderer.RenderImmediate(true);
            return rig;
        }

        private static unsafe Rpr.FrameBufferDesc Desc(IntPtr frameBuffer)
        {
            Rpr.FrameBufferDesc desc;
            // Copies the native descriptor into a stack struct, passing the struct's size as the
            // number of bytes the getter may write.
            Rpr.FrameBufferGetInfo(frameBuffer, Rpr.FrameBuffer.DESC, sizeof(Rpr.FrameBufferDesc), (IntPtr)(&desc), out _);
            return desc;
        }

        [Fact]
        public void FrameBuffers_ReadBackTheResolvedPass()
        {
            using (var rig = RenderedRig())
            {
                rig.Renderer.Systems.FrameBuffers.Acquire(frameBuffers =>
                {
                    var color = frameBuffers.GetAov(Rpr.Aov.COLOR);
                    Assert.Equal(8u, Desc(color.Ptr).FbWidth);
                    Assert.Equal(6u, Desc(color.Ptr).FbHeight);

                    // One sample on a black background, normalized: (0, 0, 0, 1) in every pixel.
                    var frame = frameBuffers.GetAovData128(Rpr.Aov.COLOR);
                    var data = frame.Pixels;
                    Assert.Equal(new Point2(8, 6), frame.Size);
                    Assert.Equal(8 * 6 * 4, data.Length);
                    // Each pixel is four floats, checked one group at a time by skipping i*4
                    // values.
                    Assert.All(Enumerable.Range(0, 8 * 6), i => Assert.Equal(new[] { 0f, 0f, 0f, 1f }, data.Skip(i * 4).Take(4)));
                    // In the 32-bit read every fourth byte is alpha and must be 255.
                    Assert.All(frameBuffers.GetAovData32(Rpr.Aov.COLOR).Pixels.Where((b, i) => i % 4 == 3), a => Assert.Equal(255, a));
                    // No depth buffer was set up, so none is returned for it.
                    Assert.Null(frameBuffers.GetAov(Rpr.Aov.DEPTH));
                });
            }
        }

        [Fact]
        public void WriteFrameBuffers_WritesPngFiles()
        {
            using (var rig = RenderedRig())
            {
                rig.Renderer.Systems.FrameBuffers.WriteFrameBuffers(_dir);
                // With an index the file name gets a _3 suffix, so the two calls leave separate
                // files.
                rig.Renderer.Systems.FrameBuffers.WriteFrameBuffers(_dir, 3);
            }

            foreach (var name in new[] { "COLOR.png", "COLOR_3.png" })
            {
                var bytes = File.ReadAllBytes(Path.Combine(_dir, name));
                Assert.Equal(PngSignature, bytes.Take(8));
            }
        }

        [Fact]
        public void ExportScene_AndGltf_WriteTheirFiles()
        {
            using (var rig = new RendererRig())
            {
                var frs = Path.Combine(_dir, "scene.frs");
                var gltf = Path.Combine(_dir, "scene.gltf");

                rig.Renderer.Context.ExportScene(frs);
                rig.Renderer.ExportSceneAsGltf(gltf);

                // The FRS text names the scene by its native handle value.
                Assert.Contains("scene " + rig.Renderer.Context.Scene.Ptr.ToInt64(), File.ReadAllText(frs));
                Assert.Contains("\"asset\"", File.ReadAllText(gltf));
            }
        }

        [Fact]
        public void Export_IntoAMissingFolder_ThrowsIoError()
        {
            using (var rig = RenderedRig())
            {
                var missing = Path.Combine(_dir, "missing");

                var frs = Assert.Throws<RprException>(() => rig.Renderer.Context.ExportScene(Path.Combine(missing, "scene.frs")));
                var gltf = Assert.Throws<RprException>(() => rig.Renderer.ExportSceneAsGltf(Path.Combine(missing, "scene.gltf")));
                var png = Assert.Throws<RprException>(() => rig.Renderer.Systems.FrameBuffers.WriteFrameBuffers(missing));

                // All three exports report the same non-critical IO-error status and name.
                Assert.All(new[] { frs, gltf, png }, e =>
                {
                    Assert.Equal(Rpr.Status.ERROR_IO_ERROR, e.Status);
                    Assert.False(e.IsCritical);
                    Assert.Equal("IO error", e.ErrorName);
                });
            }
        }
    }
}
