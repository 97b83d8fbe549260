/*
 * Holds one eye's position, look target and tile rectangle as plain settable properties.
 */
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Engine.Cameras
{
    /// <summary>
    /// Eye info data
    /// </summary>
    public class EyeInfo
    {
        public Vector3 Position { get; set; }
        public Vector3 Target { get; set; }
        public Rect2 Tile { get; set; }
    }
}
