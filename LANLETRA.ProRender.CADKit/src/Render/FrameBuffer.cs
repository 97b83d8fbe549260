using System;
using System.Windows.Media.Imaging;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.Render
{
    /// <summary>
    /// The rendered image as the user saves it: a copy of the engine's "output" composite, taken
    /// by Update, written to image files in the formats of ImageFormatsInfo (8 bits per channel,
    /// or 16 for the HDR formats).
    /// </summary>
    public class FrameBuffer
    {
        private const string OutputFrameBufferName = "output";

        private readonly RprRenderer _renderer;
        private readonly ImageFormatsInfo _formats = new ImageFormatsInfo();
        private readonly ImageFileUtility _imageFiles = new ImageFileUtility();
        private readonly object _lock = new object();

        private RprFrameBufferData128 _frame;

        /// <summary>
        /// The frame buffers are looked up on the renderer at every use, so they may be rebuilt
        /// by a reload.
        /// </summary>
        public FrameBuffer(RprRenderer renderer)
        {
            _renderer = renderer;
        }

        /// <summary>
        /// Takes a copy of the current output image, replacing the previous copy. The copy is
        /// empty while the engine has no output image.
        /// </summary>
        public void Update()
        {
            RprFrameBufferData128 frame = null;

            // Not under _lock: Acquire waits for the render thread, which may be writing a frame.
            _renderer.Systems.FrameBuffers.Acquire(frameBuffers =>
            {
                if (frameBuffers.HasComposite(OutputFrameBufferName))
                {
                    // A new array each time, since WriteToFile may still be reading the previous one.
                    frame = frameBuffers.GetCompositeData128(OutputFrameBufferName);
                }
            });

            lock (_lock)
            {
                _frame = frame;
            }
        }

        /// <summary>
        /// Writes the image taken by the last Update. Throws InvalidOperationException when there
        /// is none.
        /// </summary>
        public void WriteToFile(string path, ImageFormatInfo format)
        {
            lock (_lock)
            {
                if (_frame == null || !_frame.IsValid)
                {
                    throw new InvalidOperationException("FrameBuffer::WriteToFile(): there is no rendered image to write.");
                }

                BitmapSource bitmap = _imageFiles.CreateBitmapSource(_frame, format);
                _imageFiles.WriteBitmapSource(bitmap, path, format);
            }
        }

        /// <summary>
        /// Takes the current output image and writes it: the form used for each completed frame
        /// of an animation.
        /// </summary>
        public void WriteToFile(string path, ImageFormat format)
        {
            Update();
            WriteToFile(path, _formats.GetFormatInfo(format));
        }
    }
}
