using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Engine.Composites
{
    /// <summary>
    /// A composite composition node for FILTER_YFLIP operation
    /// </summary>
    public class RprYFlipComposite : RprComposite
    {
        /// <summary>
        /// Construct a YfLip node with optional input color
        /// </summary>
        /// <param name="context"></param>
        /// <param name="color"></param>
        /// <param name="name"></param>
        public RprYFlipComposite(IRprContext context, RprComposite color = null, string name = null)
            : base(context, RifComposite.CompositeType.FILTER_YFLIP, name)
        {
            // With no color given, the input is left for SetInput.
            if (color != null)
            {
                RifComposite.InputC("color0", color.RifComposite);
            }
        }

        /// <summary>
        /// Set the color from output of another composite node
        /// </summary>
        /// <param name="color"></param>
        public void SetInput(RprComposite color)
        {
            // Replaces any earlier color0 input.
            RifComposite.InputC("color0", color.RifComposite);
        }
    }
}
