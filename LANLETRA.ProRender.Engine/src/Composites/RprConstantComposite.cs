/*
 * Holds a four-component constant value as a composite input. Both the value constructor and the
 * SetValue overloads write the native input, so the value can be changed after creation.
 * Single-value and two-value forms spread their arguments across the components.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Maths;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprConstantComposite : RprComposite
    {
        public RprConstantComposite(IRprContext context)
            : base(context, CompositeType.CONSTANT)
        {
        }

        public RprConstantComposite(IRprContext context, float x, float y, float z, float w)
            : this(context)
        {
            SetValue(x, y, z, w);
        }

        public void SetValue(float x)
        {
            // Broadcasts x to all four components.
            CompositeSetInput4f(Ptr, "constant.input", x, x, x, x);
        }

        public void SetValue(float v, float w)
        {
            // v fills the first three components and w the fourth.
            CompositeSetInput4f(Ptr, "constant.input", v, v, v, w);
        }

        public void SetValue(float x, float y, float z, float w)
        {
            CompositeSetInput4f(Ptr, "constant.input", x, y, z, w);
        }
    }
}
