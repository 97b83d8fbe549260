/*
 * Normalizes a colour composite against an AOV type. The constructor wires both inputs, and the
 * setters can change them later.
 */
using LANLETRA.ProRender.Engine.Core;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprNormalizeComposite : RprComposite
    {
        public RprNormalizeComposite(IRprContext context)
            : base(context, CompositeType.NORMALIZE)
        {
        }

        public RprNormalizeComposite(IRprContext context, RprComposite color, Aov aov)
            : this(context)
        {
            SetColor(color);
            SetAov(aov);
        }

        public void SetColor(RprComposite composite)
        {
            CompositeSetInputC(Ptr, "normalize.color", composite.Ptr);
        }

        public void SetAov(Aov aov)
        {
            // Aov.NONE sets nothing, so an AOV type set earlier stays in place.
            if (aov == Aov.NONE)
                return;
            CompositeSetInput1u(Ptr, "normalize.aovtype", (uint)aov);
        }
    }
}
