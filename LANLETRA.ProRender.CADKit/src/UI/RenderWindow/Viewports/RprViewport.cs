/*
 * Shows the render output by copying each completed iteration's pixels into a shared 32-bit frame,
 * then pushing that frame into a WriteableBitmap on the UI dispatcher. _frameLock guards _frame
 * across the iteration handler, the dispatched update and Dispose. Dispose sets the frame to null,
 * which stops later iterations. While one dispatched update is pending, new iterations still
 * refresh the frame but queue nothing, so the pending update shows the latest pixels when it runs.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports
{
    internal class RprViewport : Viewport,
        IDisposable,
        IEventHandler<RenderIterationComplete>
    {
        /// <summary>
        /// Composite name read on the non-CPU path of GetFrameData32.
        /// </summary>
        private const string OutputFrameBufferName = "output";
        private object _frameLock = new object();
        private RprFrameBufferData32 _frame = new RprFrameBufferData32();

        public RprViewport(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            ResetSize();

            Log.Info("RPR Viewport Created");
        }

        public override void Dispose()
        {
            base.Dispose();

            lock (_frameLock)
            {
                _frame.Dispose();
                // Setting the frame to null under the lock lets the iteration handler detect
                // disposal and return without reading pixels.
                _frame = null;
            }
        }

        void IEventHandler<RenderIterationComplete>.Handle(RenderIterationComplete message)
        {
            if (!Renderer.IsStarted || _disposed)
            {
                return;
            }

            Renderer.Systems.FrameBuffers.Acquire(frameBuffers =>
            {
                lock (_frameLock)
                {
                    if (_frame == null)
                    {
                        return;
                    }

                    // The current pixel array is passed as the destination so it can be reused,
                    // and the returned frame replaces the old one.
                    _frame = GetFrameData32(Renderer, frameBuffers, _frame.Pixels);
                }

                // Only queues a UI update when none is pending; otherwise the fresh frame waits
                // for the pending one.
                if (!_updateInvoked)
                {
                    _updateInvoked = true;

                    Dispatcher.InvokeAsync(() =>
                    {
                        if (_disposed)
                        {
                            return;
                        }

                        // Holding the lock keeps the handler from replacing the frame while its
                        // pixels are copied into the bitmap.
                        lock (_frameLock)
                        {
                            UpdateImage(_frame.Width, _frame.Height, _frame.Pixels);
                        }

                        ResetSize();

                        _updateInvoked = false;
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
            });
        }

        private void UpdateImage(int width, int height, byte[] pixels)
        {
            if (pixels == null)
            {
                return;
            }

            var pixelsPerInch = 96d; // this is a ratio so no need to adjust to system

            var format = PixelFormats.Bgra32;
            var stride = width * (format.BitsPerPixel / 8);

            WriteableBitmap bitmap = null;

            if (Source is WriteableBitmap)
            {
                bitmap = (WriteableBitmap)Source;
            }

            // The existing bitmap is written in place when the size matches; otherwise a new
            // bitmap is built from the pixels.
            if (bitmap == null || bitmap.Width != width || bitmap.Height != height)
            {
                bitmap = new WriteableBitmap(BitmapSource.Create(
                    width,
                    height,
                    pixelsPerInch,
                    pixelsPerInch,
                    format,
                    null,
                    pixels,
                    stride));
            }
            else
            {
                bitmap.WritePixels(new Int32Rect(0, 0, width, height), _frame.Pixels, stride, 0);
            }

            Source = bitmap;
        }

        private RprFrameBufferData32 GetFrameData32(
            RprRenderer renderer,
            RprFrameBufferAccessor frameBuffers,
            byte[] dest = null)
        {
            // if using the cpu then get the color aov directly
            if (renderer.IsUsingCpu)
            {
                // On the CPU path, the color AOV is read directly instead of the resolved output
                // composite.
                return frameBuffers.GetAovData32(Aov.COLOR, dest);
            }

            // otherwise get the fully resolved buffer
            return frameBuffers.GetCompositeData32(OutputFrameBufferName, dest);
        }
    }
}
