/*
 * Builds a saturation adjustment as a small graph of arithmetic nodes and clamps the result with
 * its own MIN operation against a constant 1. The graph computes p as the square root of the
 * luma-weighted dot product of the squared colour, then p + (colour − p) · saturation. At
 * saturation 1 the first input of the MIN node skips the graph and takes the colour directly.
 * SetColor rewires every node that reads the colour, and SetSaturation switches between the graph
 * and the pass-through.
 */
using LANLETRA.ProRender.Engine.Core;

using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprSaturationComposite : RprArithmeticComposite
    {
        private RprComposite Color { get; set; }
        private bool PassThrough { get; set; }
        private RprConstantComposite Saturation { get; }
        private RprArithmeticComposite ColorSquared { get; }
        private RprArithmeticComposite ColorMinusP { get; }
        private RprArithmeticComposite AddP { get; }
        
        public RprSaturationComposite(IRprContext context, RprComposite color, float saturation = 1.0f)
            : base(context, MaterialNodeOp.MIN)
        {
            Color = color;
            Saturation = Constant(saturation);

            ColorSquared = Mul(color, color);
            var luma = Constant(0.299f, 0.587f, 0.114f, 1.0f);
            var weightedSum = Dot3(ColorSquared, luma);
            var half = Constant(0.5f);
            var p = Pow(weightedSum, half);
            ColorMinusP = Sub(color, p);
            
            var k = Mul(ColorMinusP, Saturation);
            // Example: with a channel of 0.8, p = 0.5 and saturation 2, AddP = 0.5 + 0.3 · 2 =
            // 1.1, which the MIN clamps to 1.0. Saturation 0 gives p, a grey value.
            AddP = Add(p, k);
            
            var max = Constant(1.0f);

            SetColor1(max);
            SetSaturation(saturation);
        }
 
        /// <summary>
        /// Sets the new colour on the graph inputs and on the pass-through path used at
        /// saturation 1.
        /// </summary>
        public void SetColor(RprComposite color)
        {
            Color = color;
            ColorSquared.SetColor0(color);
            ColorSquared.SetColor1(color);
            ColorMinusP.SetColor0(color);
            if (PassThrough)
            {
                // Only in pass-through does the MIN node read the colour directly; otherwise it
                // reads AddP, which already follows the rewired nodes.
                SetColor0(Color);
            }
        }

        public void SetSaturation(float saturation)
        {
            Saturation.SetValue(saturation);

            // Exact comparison: only exactly 1.0 takes the pass-through path, and any other value
            // routes the graph result into the MIN node.
            PassThrough = saturation == 1.0f;
            if (PassThrough)
            {
                SetColor0(Color);
            }
            else
            {
                SetColor0(AddP);
            }
        }
    }
}
