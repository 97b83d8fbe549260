/*
 * Blends two colour composites by a weight composite. The value constructor wires all three
 * inputs, and the setters can rewire any of them later.
 */
using LANLETRA.ProRender.Engine.Core;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprLerpValueComposite : RprComposite
    {
        public RprLerpValueComposite(IRprContext context)
            : base(context, CompositeType.LERP_VALUE)
        {
        }

        public RprLerpValueComposite(IRprContext context, RprComposite color0, RprComposite color1, RprComposite weight)
            : this(context)
        {
            // All three inputs must be non-null, because the Ptr of each is read.
            SetColor0(color0);
            SetColor1(color1);
            SetWeight(weight);
        }

        public void SetColor0(RprComposite composite)
        {
            CompositeSetInputC(Ptr, "lerp.color0", composite.Ptr);
        }

        public void SetColor1(RprComposite composite)
        {
            CompositeSetInputC(Ptr, "lerp.color1", composite.Ptr);
        }

        public void SetWeight(RprComposite composite)
        {
            CompositeSetInputC(Ptr, "lerp.weight", composite.Ptr);
        }
    }
}
