using System.IO;
using System.Windows.Media.Imaging;

namespace LANLETRA.ProRender.CADKit.Utilities
{
    /// <summary>
    /// Writes a bitmap to a file with one of the WPF encoders. An existing file is replaced.
    /// </summary>
    internal static class BitmapFileUtilities
    {
        public static void PNGWriteFile(BitmapSource source, string path)
        {
            WriteFile(new PngBitmapEncoder(), source, path);
        }

        public static void BmpWriteFile(BitmapSource source, string path)
        {
            WriteFile(new BmpBitmapEncoder(), source, path);
        }

        /// <summary>
        /// Quality runs from 1 (smallest file) to 100 (best image).
        /// </summary>
        public static void JpegWriteFile(BitmapSource source, string path, int quality)
        {
            WriteFile(new JpegBitmapEncoder { QualityLevel = quality }, source, path);
        }

        public static void TiffWriteFile(BitmapSource source, string path)
        {
            WriteFile(new TiffBitmapEncoder(), source, path);
        }

        private static void WriteFile(BitmapEncoder encoder, BitmapSource source, string path)
        {
            encoder.Frames.Add(BitmapFrame.Create(source));

            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }
        }
    }
}
