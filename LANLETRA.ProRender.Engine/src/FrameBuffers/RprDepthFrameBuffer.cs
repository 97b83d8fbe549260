using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    /// <summary>
    /// Composite output holding the depth channel normalised by the sample count, so each pixel
    /// is the average depth of its samples.
    /// </summary>
    public class RprDepthFrameBuffer : RprCompositeFrameBuffer
    {
        public const string CompositeName = "depth";

        private RprFrameBufferComposite Depth;
        private RprNormalizeComposite Final;

        public RprDepthFrameBuffer(IRprRenderer renderer) : base(renderer, CompositeName, false)
        {
            Depth = FrameBuffer();
            Final = Normalize(Depth, Core.Rpr.Aov.DEPTH);
        }

        /// <summary>
        /// Throws KeyNotFoundException unless the depth channel is present in aovs.
        /// </summary>
        public override void Update(Dictionary<Core.Rpr.Aov, RprAovFrameBuffer> aovs, RprAovFrameBuffer prepass)
        {
            base.Update(aovs, prepass);

            Depth.SetFrameBuffer(aovs[Core.Rpr.Aov.DEPTH]);
        }

        public override void Compute()
        {
            Final.Compute(this);
        }
    }
}
