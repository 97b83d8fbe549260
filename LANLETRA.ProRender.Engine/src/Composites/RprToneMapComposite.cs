/*
 * Wraps a RIF photographic tone-map filter node. The source composite is linked as color0, either
 * in the constructor or through SetInput. Each setter forwards one camera-style parameter to the
 * filter under a fixed input name: gamma, exposure time, sensitivity, f-stop, focal length,
 * vignette, saturation, lighten and darken as floats, and ISO, useISO and clampN as unsigned
 * integers. None of the values is checked or clamped here. Every call writes straight to the
 * native node.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Core.Rif;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Engine.Composites
{
    public class RprToneMapComposite : RprComposite
    {
        public RprToneMapComposite(IRprContext context, RprComposite color = null, string name = null)
            : base(context, RifComposite.CompositeType.FILTER_PHOTO_TONEMAP, name)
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

        public void SetGamma(float gamma)
        {
            RifComposite.SetInput1f("gamma", gamma);
        }
        public void SetExposureTime(float exposureTime)
        {
            RifComposite.SetInput1f("exposureTime", exposureTime);
        }
        public void SetSensitivity(float sensitivity)
        {
            RifComposite.SetInput1f("sensitivity", sensitivity);
        }
        public void SetFstop(float fstop)
        {
            RifComposite.SetInput1f("fstop", fstop);
        }
        public void SetFocalL(float focalL)
        {
            RifComposite.SetInput1f("focalL", focalL);
        }
        public void SetVignette(float vignette)
        {
            RifComposite.SetInput1f("vignette", vignette);
        }
        public void SetSaturation(float saturation)
        {
            RifComposite.SetInput1f("saturation", saturation);
        }
        public void SetLighten(float lighten)
        {
            RifComposite.SetInput1f("lighten", lighten);
        }
        public void SetDarken(float darken)
        {
            RifComposite.SetInput1f("darken", darken);
        }
        /// <summary>
        /// ISO, useISO and clampN go through SetInput1u, so callers pass unsigned values; the
        /// filter reads any flag meaning from them.
        /// </summary>
        public void SetISO(uint ISO)
        {
            RifComposite.SetInput1u("ISO", ISO);
        }
        public void SetUseISO(uint useISO)
        {
            RifComposite.SetInput1u("useISO", useISO);
        }
        public void SetClampN(uint clampN)
        {
            RifComposite.SetInput1u("clampN", clampN);
        }
        /// <summary>
        /// Only RGB is taken from the caller; the fourth component is always sent as 1.0.
        /// </summary>
        public void SetWhitepoint(float r, float g, float b)
        {
            RifComposite.SetInput4f("whitepoint", r, g, b, 1.0f);
        }

    }
}
