using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Engine.Composites
{
    /// <summary>
    /// A composite composition node for FILTER_CONTOUR operation
    /// </summary>
    public class RprContourComposite : RprComposite
    {
        /// <summary>
        /// With no color given, input color0 is left unset until SetColor is called.
        /// </summary>
        public RprContourComposite(IRprContext context, RprComposite color = null, string name = null)
            : base(context, RifComposite.CompositeType.FILTER_CONTOUR, name)
        {
            if (color != null)
            {
                // color0 is the image to be contoured.
                RifComposite.InputC("color0", color.RifComposite);
            }
        }

        /// <summary>
        /// Set the color from output of another composite node
        /// </summary>
        /// <param name="color"></param>
        public void SetColor(RprComposite color)
        {
            RifComposite.InputC("color0", color.RifComposite);
        }

        /// <summary>
        /// Set the contour from output of another composite node
        /// </summary>
        /// <param name="contour"></param>
        public void SetContour(RprComposite contour)
        {
            // color1 holds the contour source input.
            RifComposite.InputC("color1", contour.RifComposite);
        }

        /// <summary>
        /// Set edge color from an endge color
        /// </summary>
        /// <param name="edgeColor"></param>
        public void SetEdgeColor(Color3F edgeColor)
        {
            // Alpha is fixed at 1, so the edge color is always opaque.
            RifComposite.SetInput4f("edgeColor", edgeColor.R, edgeColor.G, edgeColor.B, 1.0f);
        }


    }
}
