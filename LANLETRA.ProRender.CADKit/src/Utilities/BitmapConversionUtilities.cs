using System;

namespace LANLETRA.ProRender.CADKit.Utilities
{
    /// <summary>
    /// Converts frame buffer pixels (four floats per pixel, R G B A, rows from the top) to integer
    /// pixels for the image encoders. Channels are clamped to 0..1 and rounded.
    /// </summary>
    internal static class BitmapConversionUtilities
    {
        /// <summary>
        /// 16 bits per channel in R G B A order, as PixelFormats.Rgba64 reads them.
        /// </summary>
        public static ushort[] FloatRGBAToUShortRGBA(float[] pixels, int width, int height)
        {
            int count = width * height * 4;
            var result = new ushort[count];

            for (int i = 0; i < count; i++)
            {
                result[i] = (ushort)Math.Round(Clamp(pixels[i]) * ushort.MaxValue);
            }

            return result;
        }

        /// <summary>
        /// 8 bits per channel, each RGBA pixel stored in the byte order B G R A, as 32-bit WPF
        /// formats (Bgr32, Bgra32) read it and as the engine's own 32-bit frame data is laid out.
        /// </summary>
        public static byte[] FloatRGBAToUByteBGRA(float[] pixels, int width, int height)
        {
            int count = width * height * 4;
            var result = new byte[count];

            for (int i = 0; i < count; i += 4)
            {
                result[i] = ToByte(pixels[i + 2]);
                result[i + 1] = ToByte(pixels[i + 1]);
                result[i + 2] = ToByte(pixels[i]);
                result[i + 3] = ToByte(pixels[i + 3]);
            }

            return result;
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Round(Clamp(value) * byte.MaxValue);
        }

        /// <summary>
        /// NaN counts as 0.
        /// </summary>
        private static float Clamp(float value)
        {
            return value > 1.0f ? 1.0f : (value > 0.0f ? value : 0.0f);
        }
    }
}
