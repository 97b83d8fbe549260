/*
 * Builds file dialogs and writes or creates bitmaps for saving rendered images. The save filter
 * comes from ImageFormatsInfo and is built once per instance, with filter positions matching the
 * format order. The open dialogs come from static extension lists. CreateBitmapSource turns a
 * float RGBA frame buffer into a WPF bitmap, and WriteBitmapSource picks an encoder from the
 * format's FileWriter.
 */
using Microsoft.Win32;
using System;
using System.Windows.Media.Imaging;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.Utilities
{
    internal class ImageFileUtility
    {
        /// <summary>
        /// The default extension list for GetFileOpenDialog when the caller passes none.
        /// </summary>
        public static readonly string[] ImageExtentions = { ".png", ".jpg", ".jpeg", ".dds", ".tga", ".tif", ".tiff", ".bmp" };

        #region Private data members

        private ImageFormatsInfo _formats;

        private string _dialogFilter;
        public string DialogFilter
        {
            get
            {
                return _dialogFilter;
            }
        }

        #endregion

        #region Constructor

        public ImageFileUtility()
        {
            _formats = new ImageFormatsInfo();
            _dialogFilter = "";

            foreach (var format in _formats.Formats)
            {
                // For a format with LongName "PNG" and Extension "png", this appends "PNG
                // (*.png)|*.png|". The trailing pipe is trimmed below, because a filter must not
                // end with an empty pair.
                _dialogFilter += String.Format("{0} (*.{1})|*.{2}|", format.LongName, format.Extension, format.Extension);
            }

            _dialogFilter = _dialogFilter.TrimEnd('|');
        }

        #endregion

        #region Public functions and properties
        
        public SaveFileDialog GetFileSaveDialog(string initialFileName, ImageFormatInfo format = null)
        {
            SaveFileDialog sfd = new SaveFileDialog();

            sfd.Filter = DialogFilter;
            sfd.FileName = System.IO.Path.GetFileNameWithoutExtension(initialFileName);

            if (format == null)
            {
                // With no explicit format, the format is inferred from the extension of
                // initialFileName.
                format = _formats.GetFormatForFilePath(initialFileName);
            }

            sfd.DefaultExt = "." + format.Extension;
            // FilterIndex is 1-based while the filter order follows _formats.Formats, hence the
            // +1.
            sfd.FilterIndex = _formats.GetFormatIndex(format) + 1;
            sfd.OverwritePrompt = true;

            return sfd;
        }

        /// <summary>
        /// For "Image files" with {".png", ".jpg"}, this returns "Image files
        /// (*.png;*.jpg)|*.png;*.jpg". An empty array gives "Image files(*.*)|*.*". The separator
        /// test compares values, so an earlier entry equal to the last one gets no ';' after it.
        /// </summary>
        public static string GenerateFilterByExtArray(string text, string[] extentions)
        {
            if (extentions.Length == 0) { return $"{text}(*.*)|*.*"; }

            string ext = "";
            string last = extentions[extentions.Length - 1];

            foreach (string s in extentions)
            {
                ext += "*" + s;
                if(!last.Equals(s)) { ext += ";"; }
            }

            return String.Format("{0} ({1})|{2}", text, ext, ext);
        }

        public static OpenFileDialog GetFileOpenDialog(string initialDirectory = null, String[] extentions = null)
        {
            // A null list falls back to ImageExtentions, and the first extension becomes
            // DefaultExt.
            String[] dialogExtentions = extentions ?? ImageExtentions;

            OpenFileDialog ofd = new OpenFileDialog();

            ofd.Filter = GenerateFilterByExtArray("Image files", dialogExtentions);
            ofd.DefaultExt = dialogExtentions.Length > 0 ? dialogExtentions[0] : "";
            ofd.FilterIndex = 1;

            if (initialDirectory != null)
            {
                ofd.InitialDirectory = initialDirectory;
            }

            return ofd;
        }

        public static OpenFileDialog GetFileOpenDialogHdr(string initialDirectory = null)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            // A fixed filter with the same extensions as ImageExtentions plus .hdr.
            ofd.Filter = "Image files (*.png,*.jpg,*.jpeg,*.dds,*.tga,*.tif,*.tiff,*.bmp,*.hdr)|*.png;*.jpg;*.jpeg;*.dds;*.tga;*.tif;*.tiff;*.bmp;*.hdr";
            ofd.DefaultExt = ".png";
            ofd.FilterIndex = 1;

            if (initialDirectory != null)
            {
                ofd.InitialDirectory = initialDirectory;
            }

            return ofd;
        }

        public void WriteBitmapSource(BitmapSource bitmapsource, string outputpath, ImageFormatInfo format)
        {
            // Any FileWriter other than PNG, BMP, Jpeg or TIFF throws ArgumentException.
            switch (format.FileWriter)
            {
                case ImageFileWriter.PNG:
                    BitmapFileUtilities.PNGWriteFile(bitmapsource, outputpath);
                    break;
                case ImageFileWriter.BMP:
                    BitmapFileUtilities.BmpWriteFile(bitmapsource, outputpath);
                    break;
                case ImageFileWriter.Jpeg:
                    // JPEG output always uses the fixed value 90 for the writer's extra argument.
                    BitmapFileUtilities.JpegWriteFile(bitmapsource, outputpath, 90);
                    break;
                case ImageFileWriter.TIFF:
                    BitmapFileUtilities.TiffWriteFile(bitmapsource, outputpath);
                    break;
                default:
                    throw new ArgumentException(String.Format("ImageFormatsInfo::WriteBitmapSource(): Unsupported format '{0}'.", format));
            }
        }

        #endregion

        #region Public functions

        public BitmapSource CreateBitmapSource(RprFrameBufferData128 frameBuffer, ImageFormatInfo format)
        {
            BitmapSource source = null;

            if (format.IsHDR)
            {
                // The HDR path keeps 16 bits per channel in RGBA order. The stride is Width*8 (4
                // channels × 2 bytes), for example 1920 × 8 = 15360 bytes per row.
                ushort[] data = BitmapConversionUtilities.FloatRGBAToUShortRGBA(frameBuffer.Pixels, frameBuffer.Width, frameBuffer.Height);
                source = BitmapSource.Create(frameBuffer.Width, frameBuffer.Height, 96, 96, System.Windows.Media.PixelFormats.Rgba64, null, data, frameBuffer.Width * 8);
            }
            else
            {
                // The other path uses 8-bit BGRA with a stride of Width*4, for example 1920 × 4 =
                // 7680 bytes. Both paths use 96 DPI.
                byte[] data = BitmapConversionUtilities.FloatRGBAToUByteBGRA(frameBuffer.Pixels, frameBuffer.Width, frameBuffer.Height);
                source = BitmapSource.Create(frameBuffer.Width, frameBuffer.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, data, frameBuffer.Width * 4);
            }

            return source;
        }

        #endregion
    }
}
