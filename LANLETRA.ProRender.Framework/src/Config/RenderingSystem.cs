namespace LANLETRA.ProRender.Framework.Config
{
    /// <summary>
    /// Rendering system enumeration
    /// </summary>
    public enum RenderingSystem
    {
        /// <summary>
        /// TAHOE render backend
        /// </summary>
        TAHOE,

        /// <summary>
        /// NORTHSTAR render backend
        /// </summary>
        NORTHSTAR,

        /// <summary>
        /// HYBRID render backend
        /// </summary>
        HYBRID
    }
}
