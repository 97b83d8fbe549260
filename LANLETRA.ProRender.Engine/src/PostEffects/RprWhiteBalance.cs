/*
 * Applies white balance when it is switched on in the settings. Enable converts the settings'
 * color space to the matching Rpr color space and writes it, together with the color temperature,
 * onto this effect's handle.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.Engine.PostEffects
{
    public class RprWhiteBalance : RprPostEffect
    {
        public RprWhiteBalance(IRprContext context) : base(context, Rpr.PostEffectType.WHITE_BALANCE)
        {
        }

        public override bool FromData(PostEffectsData data)
        {
            if (data.WhiteBalance.Enabled)
            {
                Enable(data);
                return true;
            }
            return false;
        }

        protected override void Enable(PostEffectsData data)
        {
            base.Enable(data);

            var wbData = data.WhiteBalance;
            // The color space is converted first because the handle takes the Rpr enumeration,
            // sent as an unsigned integer.
            var colorSpace = GetRprColorSpace(wbData.ColorSpace);

            Rpr.PostEffectSetParameter1u(Ptr, "colorspace", (uint)colorSpace);
            Rpr.PostEffectSetParameter1f(Ptr, "colortemp", (float)wbData.ColorTemperature);
        }

        /// <summary>
        /// Maps the four known color spaces one to one. Any other value falls back to SRGB, so the
        /// setter always receives a mapped value.
        /// </summary>
        private Rpr.ColorSpace GetRprColorSpace(ColorSpace colorSpace)
        {
            switch (colorSpace)
            {
                case ColorSpace.AdobeRGB:
                    return Rpr.ColorSpace.ADOBE_RGB;
                case ColorSpace.DciP3:
                    return Rpr.ColorSpace.DCIP3;
                case ColorSpace.Rec2020:
                    return Rpr.ColorSpace.REC2020;
                case ColorSpace.SRGB:
                    return Rpr.ColorSpace.SRGB;
                default:
                    return Rpr.ColorSpace.SRGB;
            }
        }
    }
}
