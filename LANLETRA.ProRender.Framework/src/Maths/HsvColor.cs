using System;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// A colour as hue (degrees, 0 to 360), saturation and value (0 to 1), with alpha kept from the
    /// RGBA colour it was made from. Kept beside the other colour code rather than with the host
    /// types, because it is built from Color.
    /// </summary>
    public struct HsvColor
    {
        public float H;
        public float S;
        public float V;
        public float A;

        public HsvColor(Color color)
        {
            float max = Math.Max(color.r, Math.Max(color.g, color.b));
            float min = Math.Min(color.r, Math.Min(color.g, color.b));
            float delta = max - min;

            float hue = 0.0f;
            if (delta > 0.0f)
            {
                if (max == color.r)
                {
                    hue = 60.0f * (((color.g - color.b) / delta) % 6.0f);
                }
                else if (max == color.g)
                {
                    hue = 60.0f * ((color.b - color.r) / delta + 2.0f);
                }
                else
                {
                    hue = 60.0f * ((color.r - color.g) / delta + 4.0f);
                }

                if (hue < 0.0f)
                {
                    hue += 360.0f;
                }
            }

            H = hue;
            S = max > 0.0f ? delta / max : 0.0f;
            V = max;
            A = color.a;
        }
    }
}
