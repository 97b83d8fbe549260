using System;
using LANLETRA.ProRender.Engine.FrameBuffers;
using static LANLETRA.ProRender.Engine.Core.Rif.Rif;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using RprFrameBuffer = LANLETRA.ProRender.Engine.FrameBuffers.RprFrameBuffer;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    /// <summary>
    /// A frame buffer image in Rif
    /// </summary>
    public class RifFrameBufferImage : RifImage
    {
        int _resizeCount = 0;
        IntPtr _frameBufferPtr = IntPtr.Zero;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="context">The rif context</param>
        /// <exception cref="ArgumentNullException"></exception>
        public RifFrameBufferImage(IRprContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Setup the frame buffer image
        /// </summary>
        /// <param name="frameBuffer">The frame buffer to use</param>
        public void SetFrameBuffer(RprFrameBuffer frameBuffer)
        {
            // Skips all work when the same frame buffer is passed again unchanged and the image
            // shares its GPU memory; a resize, a new resolved pointer or a host copy rebuilds it.
            if (frameBuffer == null || (frameBuffer.ResizeCount == _resizeCount && frameBuffer.ResolvedPtr == _frameBufferPtr && frameBuffer.GetCLMem() != IntPtr.Zero))
                return;

            // Record the resize count and pointer before rebuilding, so the next call with the
            // same GPU buffer returns early.
            _resizeCount = frameBuffer.ResizeCount;
            _frameBufferPtr = frameBuffer.ResolvedPtr;

            uint width = (uint)frameBuffer.Width;
            uint height = (uint)frameBuffer.Height;

            // Width and height come from the frame buffer; depth and pitches stay zero, with 4
            // components of type 3, the float type that GetBuffer128bpp reads directly.
            rif_image_desc imgDesc = new rif_image_desc(width, height, 0, 0, 0, 4, 3);

            // Check if we can use memory that is in GPU already
            var fbPtr = frameBuffer.GetCLMem();
            // A non-zero CL handle lets the image share the buffer's GPU memory, so nothing is
            // copied here.
            if (fbPtr != IntPtr.Zero)
            {
                FromCl(ref imgDesc, fbPtr);
            }
            else
            {
                var data = IntPtr.Zero;
                long size = 0;

                // Without GPU memory, an empty host image is made and the frame buffer data is
                // copied into it.
                FromMemory(ref imgDesc);

                ImageMap(_ptr, ImageMapType.IMAGE_MAP_WRITE, out data);
                // The first query passes a null buffer to learn the byte size; the second fills
                // the mapped image with that many bytes.
                FrameBufferGetInfo(frameBuffer.Ptr, FrameBuffer.DATA, 0, IntPtr.Zero, out size);
                FrameBufferGetInfo(frameBuffer.Ptr, FrameBuffer.DATA, size, data, out size);
                // Unmap must follow every map so the written data reaches the image.
                ImageUnmap(_ptr, data);
            }
        }
    }
}
