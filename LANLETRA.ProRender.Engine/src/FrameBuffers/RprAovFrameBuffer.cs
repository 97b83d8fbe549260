/*
 * Frame buffer bound to one AOV: it attaches itself to the render context each time its buffers
 * are created, and SetActive(false) detaches it.
 */
using LANLETRA.ProRender.Engine.Core;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    public class RprAovFrameBuffer : RprFrameBuffer
    {
        public Core.Rpr.Aov Aov { get; }

        public RprAovFrameBuffer(IRprRenderer renderer, Core.Rpr.Aov aov, bool requiresResolve, bool normalizeOnly) : base(renderer, requiresResolve, normalizeOnly)
        {
            Aov = aov;
        }

        public void SetActive(bool active)
        {
            // Passing a zero pointer unbinds the AOV from the context.
            Core.Rpr.ContextSetAOV(Context.Ptr, Aov, active ? Ptr : System.IntPtr.Zero);
        }

        protected override void CreateBuffers()
        {
            base.CreateBuffers();
            // Recreating the buffers yields a new Ptr, so the context must be pointed at it again.
            SetActive(true);
        }
    }
}
