namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Base location used to resolve an asset path. Unknown (also named None and Unspecified) marks
    /// a location not yet resolved from its path.
    /// </summary>
    public enum AssetLocation
    {
        Absolute = 0,
        ModelDirectory = 1,
        PlatformDirectory = 2,
        Unknown = 3,
        None = Unknown,
        Unspecified = Unknown
    }
}
