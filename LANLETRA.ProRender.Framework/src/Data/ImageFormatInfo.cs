using System;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents an image format.
    /// </summary>
    public class ImageFormatInfo : IEquatable<ImageFormatInfo>
    {
        /// <summary>
        /// The name of the image format.
        /// </summary>
        public string LongName { get; set; }

        /// <summary>
        /// The file extension.
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// The image file flags.
        /// </summary>
        public ImageFileFlags Flags { get; set; }

        /// <summary>
        /// The image file writer.
        /// </summary>
        public ImageFileWriter FileWriter { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance represents an HDR format.
        /// </summary>
        public bool IsHDR => (Flags & ImageFileFlags.HDR) != 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageFormatInfo"/> class.
        /// </summary>
        /// <param name="longName">The long name.</param>
        /// <param name="extension">The extension.</param>
        /// <param name="flags">The flags.</param>
        /// <param name="fileWriter">The file writer.</param>
        public ImageFormatInfo(string longName, string extension, ImageFileFlags flags, ImageFileWriter fileWriter)
        {
            LongName = longName;
            // The extension is lowercased, so lookups must lowercase their input to match; a null
            // extension throws here.
            Extension = extension.ToLower();
            Flags = flags;
            FileWriter = fileWriter;
        }

        /// <summary>
        /// Creates a new instance of <see cref="ImageFormatInfo"/>.
        /// </summary>
        /// <param name="other">The other to clone.</param>
        public ImageFormatInfo(ImageFormatInfo other) : this(other.LongName, other.Extension, other.Flags, other.FileWriter)
        {

        }

        /// <summary>
        /// Returns a string representation of this instance.
        /// </summary>
        /// <returns>A string representing this instance.</returns>
        public override string ToString()
        {
            // Flags are left out, so the PNG and 64bpp PNG entries differ only by LongName.
            return "LongName: " + LongName + ", Extension: " + Extension;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="other">The other <see cref="object" /> to compare.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(ImageFormatInfo other)
        {
            // A null LongName or Extension on this instance throws here instead of returning
            // false.
            return other != null &&
                   LongName.Equals(other.LongName) &&
                   Extension.Equals(other.Extension) &&
                   Flags.Equals(other.Flags) &&
                   FileWriter.Equals(other.FileWriter);
        }
    }
}
