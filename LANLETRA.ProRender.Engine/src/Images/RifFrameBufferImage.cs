/*
 * Keeps a filter image that wraps a frame buffer's OpenCL memory, and rebuilds it only when the
 * buffer is resized or resolves to a new pointer.
 */
using LANLETRA.ProRender.Engine.Core.Rif;
using LANLETRA.ProRender.Engine.FrameBuffers;
using System;

namespace LANLETRA.ProRender.Engine.Images
{
    public class RifFrameBufferImage : RifImage
    {
        private int _resizeCount;
        private IntPtr _frameBufferPtr = IntPtr.Zero;

        public RifFrameBufferImage(RifContext context) : base(context) { }

        public void SetFrameBuffer(RprFrameBuffer frameBuffer)
        {
            // A null buffer is ignored and the current image is kept.
            if (frameBuffer == null || (frameBuffer.ResizeCount == _resizeCount && frameBuffer.ResolvedPtr == _frameBufferPtr))
                return;

            _resizeCount = frameBuffer.ResizeCount;
            _frameBufferPtr = frameBuffer.ResolvedPtr;

            uint w = (uint)frameBuffer.Width;
            uint h = (uint)frameBuffer.Height;

            // Each pixel has four float32 components, sized from the buffer's width and height.
            Core.Rif.Rif.RifImageDesc imageDesc = new Core.Rif.Rif.RifImageDesc(w, h, 0, 0, 0, 4, Core.Rif.Rif.ComponentType.RIF_COMPONENT_TYPE_FLOAT32);
            FromCl(ref imageDesc, frameBuffer.GetCLMem());
        }
    }
}
