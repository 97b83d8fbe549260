/*
 * Short-backed color spaces; SRGB and AdobeRGB are aliases sharing SRgb's and AdobeRgb's values.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum ColorSpace : short
    {
        SRgb = 0x1,
        SRGB = SRgb,
        AdobeRgb = 0x2,
        AdobeRGB = AdobeRgb,
        Rec2020 = 0x3,
        DciP3 = 0x4
    }
}
