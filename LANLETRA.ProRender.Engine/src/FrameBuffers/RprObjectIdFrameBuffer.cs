using LANLETRA.ProRender.Engine.Composites;
using LANLETRA.ProRender.Engine.Core;
using System.Collections.Generic;

namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    /// <summary>
    /// Composite output holding the object group id channel normalised by the sample count; the
    /// id is read back as r + g * 256 (RprFrameBufferData128.GetUint).
    /// </summary>
    public class RprObjectIdFrameBuffer : RprCompositeFrameBuffer
    {
        public const string CompositeName = "objectId";

        private RprFrameBufferComposite ObjectId;
        private RprNormalizeComposite Final;

        public RprObjectIdFrameBuffer(IRprRenderer renderer) : base(renderer, CompositeName, false)
        {
            ObjectId = FrameBuffer();
            Final = Normalize(ObjectId, Core.Rpr.Aov.OBJECT_GROUP_ID);
        }

        /// <summary>
        /// Throws KeyNotFoundException unless the object group id channel is present in aovs.
        /// </summary>
        public override void Update(Dictionary<Core.Rpr.Aov, RprAovFrameBuffer> aovs, RprAovFrameBuffer prepass)
        {
            base.Update(aovs, prepass);

            ObjectId.SetFrameBuffer(aovs[Core.Rpr.Aov.OBJECT_GROUP_ID]);
        }

        public override void Compute()
        {
            Final.Compute(this);
        }
    }
}
