/*
 * Wraps a native arithmetic composite whose operator and two color inputs are set by name through
 * the native API. The constructors chain, so the four-argument form creates the composite, then
 * sets the operator, then color0, then color1.
 */
using LANLETRA.ProRender.Engine.Core;



namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprArithmeticComposite : RprComposite
    {

        public RprArithmeticComposite(IRprContext context) : base(context, Rpr.CompositeType.ARITHMETIC)
        {

        }

        /// <summary>
        /// Chains to the context-only constructor first, so the native composite exists before the
        /// operator is set.
        /// </summary>
        public RprArithmeticComposite(IRprContext context, Rpr.MaterialNodeOp op) : this(context)
        {
            this.SetOperator(op);
        }

        public RprArithmeticComposite(IRprContext context, Rpr.MaterialNodeOp op, RprComposite color0) : this(context, op)
        {
            this.SetColor0(color0);
        }

        public RprArithmeticComposite(IRprContext context, Rpr.MaterialNodeOp op, RprComposite color0, RprComposite color1) : this(context, op, color0)
        {
            this.SetColor1(color1);
        }

        public void SetColor0(RprComposite composite)
        {
            // The argument's Ptr is read here, so composite must not be null.
            Rpr.CompositeSetInputC(this.Ptr, "arithmetic.color0", composite.Ptr);
        }

        public void SetColor1(RprComposite composite)
        {
            Rpr.CompositeSetInputC(this.Ptr, "arithmetic.color1", composite.Ptr);
        }

        public void SetOperator(Rpr.MaterialNodeOp op)
        {
            Rpr.CompositeSetInputOp(this.Ptr, "arithmetic.op", op);
        }
    }
}
