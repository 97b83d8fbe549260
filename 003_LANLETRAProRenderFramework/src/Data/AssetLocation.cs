namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Base location used to resolve an asset path.
    /// </summary>
    public enum AssetLocation
    {
        Absolute = 0,
        ModelDirectory = 1,
        PlatformDirectory = 2
    }
}
