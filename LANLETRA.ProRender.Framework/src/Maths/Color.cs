using System;
using Newtonsoft.Json;
using Bunkspeed.Common.Base.Types;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// 4 component RGBA color with factory methods.
    /// </summary>
    public struct Color
    {
        /// <summary>
        /// Red channel.
        /// Range 0 to 1.
        /// </summary>
        [JsonIgnore]
        public float r { get; set; }

        /// <summary>
        /// Green channel.
        /// Range 0 to 1.
        /// </summary>
        [JsonIgnore]
        public float g { get; set; }

        /// <summary>
        /// Blue channel.
        /// Range 0 to 1.
        /// </summary>
        [JsonIgnore]
        public float b { get; set; }

        /// <summary>
        /// Alpha channel.
        /// Range 0 to 1.
        /// </summary>
        [JsonIgnore]
        public float a { get; set; }

        public int R
        {
            // The getter truncates, so 0.999 gives 254, not 255. The setter divides by 255 without
            // clamping.
            get { return (int)(r * 255.0f); }

            set
            {
                r = value / 255.0f;
            }
        }

        public int G
        {
            get { return (int)(g * 255.0f); }

            set
            {
                g = value / 255.0f;
            }
        }

        public int B
        {
            get { return (int)(b * 255.0f); }

            set
            {
                b = value / 255.0f;
            }
        }

        public int A
        {
            get { return (int)(a * 255.0f); }

            set
            {
                a = value / 255.0f;
            }
        }

        #region CTOR
        public Color(float r, float g, float b, float a = 1.0f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(int r, int g, int b, int a = 255)
        {
            // A struct constructor must assign every field before it can call property setters, so
            // all channels are preset to 1 and then overwritten.
            this.r = this.g = this.b = this.a = 1.0f;
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public Color(double r, double g, double b, double a = 1.0f)
            : this((float)r, (float)g, (float)b, (float)a)
        { }

        /// <summary>
        /// The array needs at least three elements. A fourth element, when present, is alpha;
        /// otherwise alpha is 1.
        /// </summary>
        public Color(double[] array)
            : this(array[0], array[1], array[2], array.Length > 3 ? array[3] : 1.0f)
        { }

        /// <summary>
        /// The array needs at least three elements; a fourth element, when present, is used as
        /// alpha, otherwise alpha is 255.
        /// </summary>
        public Color(int[] array)
            : this(array[0], array[1], array[2], array.Length > 3 ? array[3] : 255)
        { }

        /// <summary>
        /// The lowest byte is red, then green, then blue, and the highest byte is alpha. For
        /// example, 0x000000FF gives red 1 with alpha 0.
        /// </summary>
        public Color(int abgr)
        {
            r = (byte)(abgr) / 255.0f;
            g = (byte)(abgr >> 8) / 255.0f;
            b = (byte)(abgr >> 16) / 255.0f;
            a = (byte)(abgr >> 24) / 255.0f;
        }
        #endregion

        /// <summary>
        /// Convert from value.
        /// </summary>
        /// <param name="value">Assign value to r, g, b, a.</param>
        /// <returns>Result.</returns>
        public static implicit operator Color(float value)
        {
            // Alpha gets the value too, so 0.5f becomes (0.5, 0.5, 0.5, 0.5).
            return new Color(value, value, value, value);
        }

        /// <summary>
        /// Get the array of RGB elements.
        /// </summary>
        public float[] RGB()
        {
            return new float[] { r, g, b };
        }

        /// <summary>
        /// Get the array of RGBA elements.
        /// </summary>
        public float[] RGBA()
        {
            return new float[] { r, g, b, a };
        }

        /// <summary>
        /// Get the array of ARGB elements.
        /// </summary>
        public float[] ARGB()
        {
            return new float[] { a, r, g, b };
        }

        /// <summary>
        /// Convert color to a 24bit color int
        /// </summary>
        /// <returns>The int value</returns>
        public int ToIntRGB()
        {
            // The channels go through the truncating R, G and B getters.
            return ToIntRGB((byte)R, (byte)G, (byte)B);
        }

        /// <summary>
        /// Pow each component part
        /// </summary>
        /// <param name="e">The power</param>
        /// <param name="alpha">Should alpha also be set to pow?</param>
        /// <returns>The result</returns>
        public Color Pow(float e, bool alpha = true)
        {
            // No channel is clamped before or after. Alpha is raised too unless alpha is false.
            return new Color(
                System.Math.Pow(r, e),
                System.Math.Pow(g, e),
                System.Math.Pow(b, e),
                alpha ?
                System.Math.Pow(a, e) :
                a);
        }

        /// <summary>
        /// Inverts the gamma correction on a colour.  Essential when converting
        /// a colour from textures (exps_viz as create within RED) into linear
        /// colour space for the rendering engine
        /// </summary>
        /// <param name="gamma">The gamma correction of the input data</param>
        /// <returns>The result</returns>
        public Color InvertGamma(float gamma = 2.2f)
        {
            // Alpha is left unchanged. Example: a channel of 0.5 with gamma 2.2 becomes about
            // 0.218.
            return Pow(gamma, false);
        }

        /// <summary>
        /// From int rgb value
        /// </summary>
        /// <param name="rgb">24 bit representation of color value</param>
        /// <returns></returns>
        public static Color FromIntRGB(int rgb)
        {
            // Red is in the lowest byte, as in ToIntRGB. The top byte is ignored and alpha is
            // always 1.
            return new Color(
                (byte)rgb,
                (byte)(rgb >> 8),
                (byte)(rgb >> 16),
                 255);
        }

        /// <summary>
        /// Create a 24bit color int from the rgb values
        /// </summary>
        /// <param name="r">Red channel</param>
        /// <param name="g">Green channel</param>
        /// <param name="b">Blue channel</param>
        /// <returns>The int value</returns>
        public static int ToIntRGB(byte r, byte g, byte b)
        {
            // BitConverter follows machine byte order, so on little-endian machines r is the
            // lowest byte, matching FromIntRGB. The top byte is always zero.
            return BitConverter.ToInt32(new byte[] { r, g, b, 0 }, 0);
        }

        /// <summary>
        /// Converts RDK colour type (range 0 to 1) to Playblast Colour (range 0 to 255)
        /// </summary>
        /// <param name="c">The RDK colour</param>
        /// <returns>The Playblast colour</returns>
        /// <remarks>Don't invert gamma correction as this is a display colour</remarks>
        public static Color FromViz(Color3F c)
        {
            // Alpha is always 1 for the three-channel type.
            return new Color(c.R, c.G, c.B, 1.0f);
        }

        /// <summary>
        /// Converts RDK colour type (range 0 to 1) to Playblast Colour (range 0 to 255)
        /// </summary>
        /// <param name="c">The RDK colour</param>
        /// <returns>The Playblast colour</returns>
        /// <remarks>Don't invert gamma correction as this is a display colour</remarks>
        public static Color FromViz(Color4F c)
        {
            return new Color(c.R, c.G, c.B, c.A);
        }

        /// <summary>
        /// Create a color based around the specified temperature.
        /// </summary>
        /// <param name="k">The Kelvin temperature</param>
        /// <returns>The result</returns>
        public static Color FromKelvin(float k)
        {
            // The input is clamped to 100..40000 K and then scaled to hundreds of Kelvin, so 6500
            // K becomes 65. Every branch below works on that scale.
            k = Math.Min(Math.Max(k, 100.0f), 40000.0f);
            k *= 0.01f;

            float r, g, b;

            // Red is full at or below 66. Above that the power curve applies; for example, k 100
            // gives about 202/255 = 0.79.
            if (k <= 66.0f) // optimization
                r = 1.0f;
            else
            {
                var red = k - 60.0f;
                red = 329.698727446f * (float)Math.Pow(red, -0.1332047592f);
                // Each curve result is divided by 255 and clamped to 0..1.
                r = red * 1.0f / 255.0f;
                if (r < 0.0f) r = 0.0f;
                if (r > 1.0f) r = 1.0f;
            }

            // Green switches formula at 66. Above that point k - 60 exceeds 6, so the power never
            // sees a zero or negative base. Example: k 65 gives 99.47 * ln 65 - 161.12, about
            // 254/255 = 0.997.
            if (k <= 66.0f)
            {
                var green = k;
                green = 99.4708025861f * (float)Math.Log(green) - 161.1195681661f;
                g = green * 1.0f / 255.0f;
                if (g < 0.0f) g = 0.0f;
                if (g > 1.0f) g = 1.0f;
            }
            else
            {
                var green = k - 60.0f;
                green = 288.1221695283f * (float)Math.Pow(green, -0.0755148492f);
                g = green * 1.0f / 255.0f;
                if (g < 0.0f) g = 0.0f;
                if (g > 1.0f) g = 1.0f;
            }

            // Blue is full from 66 and zero at or below 19. Between those points k - 10 is above
            // 9, so the logarithm stays positive. Example: k 65 gives about 250/255 = 0.98.
            if (k >= 66.0f) // optimization
                b = 1.0f;
            else if (k <= 19.0f) // optimization
                b = 0.0f;
            else
            {
                var blue = k - 10.0f;
                blue = 138.5177312231f * (float)Math.Log(blue) - 305.0447927307f;
                b = blue * 1.0f / 255.0f;
                if (b < 0.0f) b = 0.0f;
                if (b > 1.0f) b = 1.0f;
            }

            return new Color(r, g, b, 1.0f);
        }

        /// <summary>
        /// Multiply by value.
        /// </summary>
        /// <param name="c">Color to multiply.</param>
        /// <param name="value">Value.</param>
        /// <returns>Result.</returns>
        public static Color operator *(Color c, float value)
        {
            // Alpha is kept from c.
            return new Color(c.r * value, c.g * value, c.b * value, c.a);
        }

        /// <summary>
        /// Multiply colors.
        /// </summary>
        /// <param name="a">Color A.</param>
        /// <param name="b">Color B.</param>
        /// <returns>Result.</returns>
        public static Color operator *(Color a, Color b)
        {
            // Alpha of the product is always 1, whatever the inputs.
            return new Color(a.r * b.r, a.g * b.g, a.b * b.b, 1.0f);
        }

        /// <summary>
        /// Divide by value.
        /// </summary>
        /// <param name="c">Color to multiply.</param>
        /// <param name="value">Value.</param>
        /// <returns>Result.</returns>
        public static Color operator /(Color c, float value)
        {
            // Alpha is kept from c. Dividing by zero gives infinite or NaN channels.
            return new Color(c.r / value, c.g / value, c.b / value, c.a);
        }

        /// <summary>
        /// Subtract colors.
        /// </summary>
        /// <param name="a">Color a.</param>
        /// <param name="b">Color b.</param>
        /// <returns>Sum of a + b.</returns>
        public static Color operator -(Color a, Color b)
        {
            // Alpha is subtracted too, and no channel is clamped, so results can leave 0..1.
            return new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        }

        /// <summary>
        /// Add colors.
        /// </summary>
        /// <param name="a">Color a.</param>
        /// <param name="b">Color b.</param>
        /// <returns>Sum of a + b.</returns>
        public static Color operator +(Color a, Color b)
        {
            // Alpha is added too, and no channel is clamped, so results can exceed 1.
            return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        }

        /// <summary>
        /// Are both equal ?
        /// </summary>
        /// <param name="a">Color A</param>
        /// <param name="b">Color B</param>
        /// <returns>True if A == B</returns>
        public static bool operator ==(Color a, Color b)
        {
            // This is an exact float comparison; NearlyEquals allows a tolerance.
            return (a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a);
        }

        /// <summary>
        /// Are not equal ?
        /// </summary>
        /// <param name="a">Color A</param>
        /// <param name="b">Color B</param>
        /// <returns>True if A != B</returns>
        public static bool operator !=(Color a, Color b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Are they nearly equal ?
        /// </summary>
        /// <param name="a">Color A</param>
        /// <param name="b">Color B</param>
        /// <returns>True if they are nearly equal</returns>
        public static bool NearlyEquals(Color a, Color b)
        {
            // Every channel, alpha included, must match within 1e-05.
            return
                Compare.IsEqual(a.r, b.r, 1e-05f) &&
                Compare.IsEqual(a.g, b.g, 1e-05f) &&
                Compare.IsEqual(a.b, b.b, 1e-05f) &&
                Compare.IsEqual(a.a, b.a, 1e-05f);
        }

        /// <summary>
        /// The 32 bit color representation.
        /// </summary>
        /// <returns>Result.</returns>
        public byte[] To32BitRGBA()
        {
            // Values are truncated, so 0.5 gives 127.
            return new byte[4] { (byte)(r * 255.0f), (byte)(g * 255.0f), (byte)(b * 255.0f), (byte)(a * 255.0f) };
        }

        /// <summary>
        /// Equatable comparer.
        /// </summary>
        /// <param name="obj">Object.</param>
        /// <returns>Is equal.</returns>
        public override bool Equals(object obj)
        {
            // Uses the same exact comparison as ==.
            return obj is Color && this == (Color)obj;
        }

        /// <summary>
        /// Custom hash.
        /// </summary>
        /// <returns>Result.</returns>
        public override int GetHashCode()
        {
            return (((47 * 53 ^ r.GetHashCode()) * 53 ^ g.GetHashCode()) * 53 ^ b.GetHashCode()) * 53 ^ a.GetHashCode();
        }

        /// <summary>
        /// Convert to HsvColor.
        /// </summary>
        /// <returns>Hsv colour.</returns>
        public HsvColor ToHsv()
        {
            return new HsvColor(this);
        }

        /// <summary>
        /// Range based max for Red Green and Blue components
        /// </summary>
        /// <returns>The max value of the color either R, G, or B</returns>
        public float Max()
        {
            // Alpha is not considered.
            return Math.Max(this.r, Math.Max(this.g, this.b));
        }

        /// <summary>
        /// Clamps each color between values
        /// </summary>
        /// <param name="min">Min value</param>
        /// <param name="max">Max value</param>
        /// <returns>Color each value inclusive of min and max</returns>
        public Color Clamp(float min, float max)
        {
            // Alpha is kept as is.
            return new Color(Maths.Clamp(r, min, max), Maths.Clamp(g, min, max), Maths.Clamp(b, min, max), a);
        }

        /// <summary>
        /// Returns a string representation of the color
        /// </summary>
        /// <returns>The string representation</returns>
        public override string ToString()
        {
            return string.Format("({0}, {1}, {2}, {3})", r, g, b, a);
        }

        /// <summary>
        /// Returns a python string representation of the color.
        /// 
        /// You can paste this output straight into a python cmd line or editor and it will parse into the Color type
        /// 
        ///  e.g.
        /// 
        ///  c1 = Color(0.122331, 0.554, 0.0, 1.0) 
        /// </summary>
        /// <returns>String of python code</returns>
        public string ToPython()
        {
            // The format writes at least one and at most seven decimals, so 1 becomes 1.0.
            return "Color(" + r.ToString("0.0######") + ", " + g.ToString("0.0######") + ", " + b.ToString("0.0######") + ", " + a.ToString("0.0######") + ")";
        }

        /// <summary>
        /// Returns a string representation of the 32 bit color
        /// </summary>
        /// <returns>The string representation</returns>
        public string ToString32BitRgba()
        {
            var c = To32BitRGBA();
            return string.Format("({0}, {1}, {2}, {3})", c[0], c[1], c[2], c[3]);
        }

        /// <summary>
        /// Returns a string in sorted order, with R G and B
        /// </summary>
        /// <returns></returns>
        public string ToNormalizedColorString()
        {
            // Uses invariant culture with six decimals, in r, g, b order and without alpha, e.g.
            // "1.000000,0.500000,0.000000".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F6},{1:F6},{2:F6}", this.r, this.g, this.b);
        }

        #region Predefined colors

        /// <summary>
        /// Predefine black color.
        /// </summary>
        public static Color Black = new Color(0f, 0f, 0f, 1f);

        /// <summary>
        /// Predefine White color.
        /// </summary>
        public static Color White = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Predefine red color.
        /// </summary>
        public static Color Red = new Color(1f, 0f, 0f, 1f);

        /// <summary>
        /// Predefine green color.
        /// </summary>
        public static Color Green = new Color(0f, 1f, 0f, 1f);

        /// <summary>
        /// Predefine blue color.
        /// </summary>
        public static Color Blue = new Color(0f, 0f, 1f, 1f);
        #endregion // Predefined colors
    }
}
