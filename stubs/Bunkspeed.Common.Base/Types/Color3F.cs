// Stand-in for the outside library Bunkspeed.Common.Base (not served): written from its callers,
// only the members they use.

namespace Bunkspeed.Common.Base.Types
{
    /// <summary>
    /// RGB colour of the host, each channel a float in the range 0 to 1.
    /// </summary>
    public struct Color3F
    {
        public float R;
        public float G;
        public float B;

        public Color3F(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static Color3F White => new Color3F(1.0f, 1.0f, 1.0f);

        public static Color3F Black => new Color3F(0.0f, 0.0f, 0.0f);

        public static bool operator ==(Color3F a, Color3F b)
        {
            return a.R == b.R && a.G == b.G && a.B == b.B;
        }

        public static bool operator !=(Color3F a, Color3F b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Color3F other && this == other;
        }

        public override int GetHashCode()
        {
            return ((R.GetHashCode() * 397) ^ G.GetHashCode()) * 397 ^ B.GetHashCode();
        }
    }
}
