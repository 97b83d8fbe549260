// Stand-in for the outside library Bunkspeed.Common.Base (not served): written from its callers,
// only the members they use.

namespace Bunkspeed.Common.Base.Types
{
    /// <summary>
    /// RGBA colour of the host, each channel a float in the range 0 to 1.
    /// </summary>
    public struct Color4F
    {
        public float R;
        public float G;
        public float B;
        public float A;
    }
}
