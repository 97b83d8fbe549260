/*
 * Shows the renderer's output in a WPF image by drawing a stack of OpenGL layers into an offscreen
 * context and copying the result into a WriteableBitmap. Once frame buffers are available, the
 * constructor adds the layers in drawing order: the render output with an optional depth texture,
 * a highlight layer and an axis layer. Each completed render iteration captures the active camera
 * and the frame size, then queues Render on the UI dispatcher. ContinueRender runs only after that
 * drawing finishes, or at once when the update is skipped. Size changes and layer-invalid events
 * redraw directly with the last captured camera.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports.Layers;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using SharpGL;
using SharpGL.RenderContextProviders;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports
{
    using Point = System.Windows.Point;
    using Rect = System.Windows.Rect;

    internal class GLViewport : Viewport,
        IEventHandler<RenderIterationComplete>,
        IEventHandler<GLLayerInvalid>
    {
        /// <summary>
        /// Layers are drawn in insertion order, so later layers paint over earlier ones.
        /// </summary>
        private List<GLLayer> _layers = new List<GLLayer>();

        /// <summary>
        /// Copy buffer reused across frames and reallocated only when the bitmap size changes, at
        /// width * height * 4 bytes for Bgra32.
        /// </summary>
        private byte[] _pixels;
        /// <summary>
        /// Target rectangle from GetViewportRect for the current frame size; its width and height
        /// set the GL context size, the GL viewport and the bitmap size.
        /// </summary>
        private Int32Rect _rect;
        private int _frameWidth;
        private int _frameHeight;
        /// <summary>
        /// Stays null until the first handled iteration, and Render returns early while it is null.
        /// </summary>
        private RprCamera _camera;

        private RprGLContext Context { get; }

        private bool HasSize => ElementWidth > 0 && ElementHeight > 0;

        public GLViewport(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            Context = renderer.Context.GLContext;

            // reverse around the Y axis
            RenderTransform = new ScaleTransform(1, -1);
            // With the origin at half the height, the vertical flip mirrors the image in place
            // instead of moving it above the element.
            RenderTransformOrigin = new Point(0, 0.5);

            renderer.Systems.FrameBuffers.Acquire(frameBuffers =>
            {
                _frameWidth = frameBuffers.Size.X;
                _frameHeight = frameBuffers.Size.Y;

                UpdateRect();

                // The output composite is used without a null check, while the depth composite may
                // be absent, in which case texture id 0 goes to the layer.
                var outputFrameBuffer = (RprOutputFrameBuffer)frameBuffers.GetComposite(RprOutputFrameBuffer.CompositeName);
                var depthFrameBuffer = frameBuffers.GetComposite(RprDepthFrameBuffer.CompositeName);
                outputFrameBuffer.UseGLTexture();
                depthFrameBuffer?.UseGLTexture();
                AddLayer(new RprGLLayer(Renderer, outputFrameBuffer.GLTextureId, depthFrameBuffer?.GLTextureId ?? 0));

                AddLayer(new HighlightGLLayer(Renderer, Events));
                AddLayer(new AxisGLLayer(100));
            });

            // Paired with RemoveRenderSync in Dispose.
            renderer.AddRenderSync();

            SizeChanged += OnSizeChanged;

            Log.Info($"OpenGL viewport created");
        }

        public override void Dispose()
        {
            base.Dispose();

            // Layer resources are released while the GL context is acquired, since each layer's
            // Dispose needs the gl instance.
            Renderer.Context.AcquireGL(gl =>
            {
                foreach (var layer in _layers)
                {
                    layer.Dispose(gl);
                }
            });

            Renderer.RemoveRenderSync();
        }

        public void AddLayer(GLLayer layer)
        {
            _layers.Add(layer);
        }

        void IEventHandler<RenderIterationComplete>.Handle(RenderIterationComplete message)
        {
            // Even when the update is skipped (renderer not started, an update already queued, or
            // zero width or height), ContinueRender is still called so the renderer proceeds.
            if (!Renderer.IsStarted || _updateInvoked || !HasSize)
            {
                // skip this update but continue the render on the renderer's thread
                Renderer.ContinueRender();
                return;
            }

            _updateInvoked = true;
            // The camera is captured here, so Render does nothing if it runs before the first
            // completed iteration.
            _camera = Renderer.Systems.Cameras.ActiveCamera;

            // The frame size is re-read on each iteration so that resized frame buffers change the
            // viewport rectangle.
            Renderer.Systems.FrameBuffers.Acquire(frameBuffers =>
            {
                _frameWidth = frameBuffers.Size.X;
                _frameHeight = frameBuffers.Size.Y;

                UpdateRect();
            });

            Dispatcher.InvokeAsync(() =>
            {
                Render();

                // continue the render on the renderer's thread
                Renderer.ContinueRender();
                ResetSize();

                // Cleared last, so iterations arriving before the image is updated are skipped
                // rather than queued.
                _updateInvoked = false;
            }, DispatcherPriority.Normal);
        }

        void IEventHandler<GLLayerInvalid>.Handle(GLLayerInvalid message)
        {
            // Redraws immediately with the last captured camera, without waiting for a render
            // iteration.
            Render();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRect();
            Render();
        }

        private void Render()
        {
            if (!Renderer.IsInitialized || !Context.IsFrameReady || _camera == null || !_camera.IsValid || _disposed)
            {
                return;
            }

            Renderer.Context.AcquireGL(gl =>
            {
                // The context is resized to the viewport rectangle before the layers draw into it.
                Context.SetSize(_rect.Width, _rect.Height);

                RenderLayers(gl, _rect);
                UpdateImage(gl, _rect);
            });
        }

        private void RenderLayers(OpenGL gl, Int32Rect rect)
        {
            // Layers start from a state with texturing and depth testing off.
            gl.Disable(OpenGL.GL_TEXTURE_2D);
            gl.Disable(OpenGL.GL_DEPTH_TEST);

            gl.Viewport(0, 0, rect.Width, rect.Height);
            gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT | OpenGL.GL_DEPTH_BUFFER_BIT);

            foreach (var layer in _layers)
            {
                if (layer.IsVisible)
                {
                    layer.Render(gl, rect, _camera);
                }
            }

            gl.Flush();
            // Finish blocks until all GL commands complete, so the blit and the pixel copy in
            // UpdateImage read a finished frame.
            gl.Finish();

            // blit the frame buffer to the OpenGL device context
            gl.Blit(gl.RenderContextProvider.DeviceContextHandle);
        }

        private void UpdateImage(OpenGL gl, Int32Rect rect)
        {
            var width = rect.Width;
            var height = rect.Height;
            var pixelsPerInch = 96d; // this is a ratio so no need to adjust to system

            var format = PixelFormats.Bgra32;
            // For example, a width of 800 gives 800 * 32 / 8 = 3200 bytes per row.
            var stride = width * (format.BitsPerPixel / 8);

            // Pixels come from the FBO provider's DIB section after the blit in RenderLayers.
            var provider = gl.RenderContextProvider as FBORenderContextProvider;
            var dataBuffer = provider.InternalDIBSection.Bits;

            // resize
            var bitmap = Source as WriteableBitmap;
            // A new bitmap and buffer are made only on a size change; an 800 by 600 rect allocates
            // 1,920,000 bytes.
            if (bitmap == null || bitmap.Width != width || bitmap.Height != height)
            {
                var sizeInBytes = width * height * 4;
                _pixels = new byte[sizeInBytes];
                bitmap = new WriteableBitmap(width, height, pixelsPerInch, pixelsPerInch, format, null);
            }

            // Copies exactly _pixels.Length bytes, so the DIB section must hold at least width *
            // height * 4 bytes.
            Marshal.Copy(dataBuffer, _pixels, 0, _pixels.Length);
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), _pixels, stride, 0);
            Source = bitmap;
        }

        private void UpdateRect()
        {
            // Recomputed whenever the frame size or the element size changes.
            _rect = GetViewportRect(_frameWidth, _frameHeight);
        }
    }
}
