using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;

namespace LANLETRA.ProRender.CADKit.Utilities
{
    /// <summary>
    /// WPF conversion of Magick.NET images (Magick.NET 15 has no ToBitmapSource of its own in the
    /// packages served here).
    /// </summary>
    internal static class MagickImageExtensions
    {
        /// <summary>
        /// Copies the image's pixels, as 8-bit BGRA, into a WPF bitmap of the same size.
        /// </summary>
        public static BitmapSource ToBitmapSource(this MagickImage image)
        {
            int width = (int)image.Width;
            int height = (int)image.Height;
            // Read from the 8-bit pixel cache: a raw Bgra export would follow the file's bit depth.
            using (var pixels = image.GetPixels())
            {
                return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels.ToByteArray(PixelMapping.BGRA), width * 4);
            }
        }
    }
}
