/*
 * Wraps a RIF AI-denoise filter node whose color0 input is linked at construction or later through
 * SetInput. SetModelsPath and SetUseHDRParam pass a string and an unsigned value to the filter's
 * modelPath and useHDR inputs without checking them.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprDenoiserComposite : RprComposite
    {
        public RprDenoiserComposite(IRprContext context, RprComposite color = null, string name = null)
            : base(context, RifComposite.CompositeType.FILTER_AI_DENOISE, name)
        {
            if (color != null)
            {
                RifComposite.InputC("color0", color.RifComposite);
            }
        }

        public void SetInput(RprComposite color)
        {
            RifComposite.InputC("color0", color.RifComposite);
        }

        public void SetModelsPath(string path)
        {
            RifComposite.SetInputString("modelPath", path);
        }

        public void SetUseHDRParam(uint use)
        {
            RifComposite.SetInput1u("useHDR", use);
        }
    }
}
