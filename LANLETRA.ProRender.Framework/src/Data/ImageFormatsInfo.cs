using System;
using System.Collections.Generic;
using System.IO;
using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Logging;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Contains information about image formats.
    /// </summary>
    public class ImageFormatsInfo
    {
        #region Private Properties
        private List<ImageFormatInfo> _formats;
        private ImageFormatInfo _defaultFormat;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the indexed list of formats.
        /// </summary>
        public List<ImageFormatInfo> Formats => _formats;

        /// <summary>
        /// Gets the default format.
        /// </summary>
        public ImageFormatInfo DefaultFormat => _defaultFormat;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance of <see cref="ImageFormatsInfo"/>.
        /// </summary>
        public ImageFormatsInfo()
        {
            // The default is stored first, at index 0, so index lookups and fallbacks return it.
            _defaultFormat = new ImageFormatInfo("PNG Image", "png", ImageFileFlags.None, ImageFileWriter.PNG);
            // The order of this list defines the format indices used by GetFormatForIndex and
            // GetFormatInfo, so new entries belong at the end. Extensions repeat, with PNG and
            // TIFF each having an SDR and an HDR entry.
            _formats = new List<ImageFormatInfo>
            {
                _defaultFormat,
                new ImageFormatInfo("BMP Image", "bmp", ImageFileFlags.None, ImageFileWriter.BMP),
                new ImageFormatInfo("JPEG Image", "jpg", ImageFileFlags.None, ImageFileWriter.Jpeg),
                new ImageFormatInfo("TIFF Image", "tiff", ImageFileFlags.None, ImageFileWriter.TIFF),
                new ImageFormatInfo("64bpp PNG Image", "png", ImageFileFlags.HDR, ImageFileWriter.PNG),
                new ImageFormatInfo("64bpp TIFF Image", "tiff", ImageFileFlags.HDR, ImageFileWriter.TIFF)
            };
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Get the format for a specific file path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public ImageFormatInfo GetFormatForFilePath(string filePath)
        {
            ImageFormatInfo format = null;
            string extension = "";

            try
            {
                // Path.GetExtension on .NET Framework throws for invalid path characters, and a
                // null path yields null, so TrimStart then throws; both cases land in the catch
                // and fall back to the default.
                extension = Path.GetExtension(filePath).TrimStart('.').ToLower();
            }
            catch (Exception)
            {
                Log.Debug(
                    "ImageFormatsInfo::GetFormatForFilePath(): Failed to get extension for " + filePath, true);
                return DefaultFormat;
            }

            foreach (ImageFormatInfo info in _formats)
            {
                if (info.Extension == extension)
                {
                    // When an extension matches several formats, the first match wins, so
                    // "x.png" maps to PNG and "x.tiff" to TIFF.
                    if (format == null)
                    {
                        format = info;
                    }
                }
            }

            if (format == null)
            {
                // Unknown extensions and paths without one give PNG and never null.
                format = DefaultFormat;
            }

            return format;
        }

        /// <summary>
        /// Gets the format info from the format.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <returns>The format info.</returns>
        public ImageFormatInfo GetFormatInfo(ImageFormat format)
        {
            // The ImageFormat value is used directly as a list index, so its values must stay in
            // step with the order of the list.
            return GetFormatForIndex((int)format.ToUInt());
        }

        /// <summary>
        /// Gets the format index of the format info.
        /// </summary>
        /// <param name="format">The format info.</param>
        /// <returns>The index.</returns>
        public int GetFormatIndex(ImageFormatInfo format)
        {
            // Contains relies on ImageFormatInfo.Equals, so an equal copy that is not the same
            // reference is still found.
            if (_formats.Contains(format))
            {
                return _formats.IndexOf(format);
            }

            throw new ArgumentException(string.Format("ImageFormatsInfo::GetFormatIndex(): Format '{0}' not in list.", format));
        }

        /// <summary>
        /// Gets the format in the given index.
        /// </summary>
        /// <param name="index">The index.</param>
        public ImageFormatInfo GetFormatForIndex(int index)
        {
            try
            {
                // Any exception from the indexer, such as a negative or too large index, is turned
                // into an ArgumentException.
                return _formats[index];
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format("ImageFormatsInfo::GetFormatForIndex(): Index '{0}' out of bounds.", index));
            }            
        }
        #endregion
    }
}
