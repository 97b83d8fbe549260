namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Stored as short; values start at one, so zero is no defined member.
    /// </summary>
    public enum ColorSpace : short
    {
        SRgb = 0x1,
        AdobeRgb = 0x2,
        Rec2020 = 0x3,
        DciP3 = 0x4
    }
}
