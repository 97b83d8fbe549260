/*
 * Uses an RprFrameBuffer as a composite input. It remembers the framebuffer even when that
 * framebuffer cannot be bound yet.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.FrameBuffers;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprFrameBufferComposite : RprComposite
    {
        public RprFrameBuffer _frameBuffer;

        public RprFrameBufferComposite(IRprContext context)
            : base(context, CompositeType.FRAMEBUFFER)
        {
        }

        public void SetFrameBuffer(RprFrameBuffer frameBuffer)
        {
            _frameBuffer = frameBuffer;
            // The framebuffer is always stored, but it is bound to the native input, through its
            // resolved pointer, only when it is non-null and enabled.
            if (frameBuffer != null && frameBuffer.IsEnabled)
                CompositeSetInputFb(Ptr, "framebuffer.input", frameBuffer.ResolvedPtr);
        }

        public RprFrameBuffer GetFrameBuffer()
        {
            // Returns the stored framebuffer even when it was never bound.
            return _frameBuffer;
        }
    }
}
