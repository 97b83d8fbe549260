using System;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Class to store Image Data. It can contain the path to the image file and the image stored in an array
    /// of bytes if the image is a 32 bit LDR one, or an array of floats is the image is HDR. Those arrays stored
    /// the decompressed image data.
    /// </summary>
    public class ImageData : IEquatable<ImageData>
    {
        /// <summary>
        /// Identifier of the image
        /// </summary>
        public string Id { get; set; }

        // Image data start

        /// <summary>
        /// Absolute path to the image
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Array of bytes containing the decompressed LDR image (from JPG or PNG for example)
        /// </summary>
        public byte[] ImageLdr { get; set; }

        /// <summary>
        /// Array of float containing the decompressed HDR image (from EXR or HDR for example)
        /// </summary>
        public float[] ImageHdr { get; set; }

        /// <summary>
        /// Width of the image in pixels
        /// </summary>
        public uint Width { get; set; }

        /// <summary>
        /// Height of the image in pixels
        /// </summary>
        public uint Height { get; set; }

        /// <summary>
        /// The flag indicating whether the image should be inverted or not
        /// </summary>
        public bool Invert { get; set; }

        /// <summary>
        /// Number of channels in the image: 3 for RGB or 4 for RGBA
        /// </summary>
        public uint Channels { get; set; } = 4;

        /// <summary>
        /// The flag indicating whether the image color should be inverted or not
        /// </summary>
        public bool InvertColor { get; set; }

        /// <summary>
        /// The flag indicating whether the image gamma should be inverted or not
        /// </summary>
        public bool InvertGamma { get; set; } = true;

        /// <summary>
        /// A value used to multiply the ImageHdr color of the pixels
        /// </summary>
        public float Multiplier { get; set; } = 1.0f;

        /// <summary>
        /// The flag indicating whether modulation is enabled
        /// </summary>
        public bool EnableModulation { get; set; }

        /// <summary>
        /// The flag indicating whether addition is enabled
        /// </summary>
        public bool EnableAddition { get; set; }

        /// <summary>
        /// The flag indicating whether subtraction is enabled
        /// </summary>
        public bool EnableSubtraction { get; set; }

        /// <summary>
        /// Checks whether an image is defined, either as a path or as an array of data
        /// </summary>
        public bool HasImage
        {
            get
            {
                // A non-empty Path is enough on its own. The arrays and the size are looked at
                // only when there is no path.
                if (string.IsNullOrEmpty(Path))
                {
                    if (ImageLdr == null && ImageHdr == null)
                    {
                        return false;
                    }
                    else if (Width == 0 || Height == 0)
                    {
                        // In-memory data counts only when both sides are non-zero. For example, a
                        // 512 x 0 buffer is reported as no image even though ImageLdr is set.
                        return false;
                    }
                    return true;
                }
                return true;
            }
        }

        /// <summary>
        /// Checks whether an LDR file is defined
        /// </summary>
        public bool HasLdrImage => HasImage && ImageLdr != null;

        /// <summary>
        /// Checks whether an HDR file is defined
        /// </summary>
        public bool HasHdrImage => HasImage && ImageHdr != null;

        // Image data end

        // UV data start

        /// <summary>
        /// Scale of UV values
        /// </summary>
        public Vector2 UvScale { get; set; } = Vector2.One;

        /// <summary>
        /// Offset for UV values
        /// </summary>
        public Vector2 UvOffset { get; set; } = Vector2.Zero;

        /// <summary>
        /// Matrix applied to UV values
        /// </summary>
        public Matrix UvMatrix { get; set; }

        /// <summary>
        /// Checks if the UV matrix is defined
        /// </summary>
        public bool HasUvMatrix => UvMatrix != null;

        /// <summary>
        /// Rotation of UV values
        /// </summary>
        public float UvRotation { get; set; }

        /// <summary>
        /// Flag indicating whether triplanar UV mapping is used
        /// </summary>
        public bool UvTriplanar { get; set; }

        // UV data end

        /// <summary>
        /// Checks if the two images passed in are equal, this allows the use of == and != for images
        /// </summary>
        /// <param name="first"> First image </param>
        /// <param name="second"> Second image </param>
        /// <returns> Boolean indicating if the two images are the equal or not </returns>
        public static bool operator ==(ImageData first, ImageData second)
        {
            // The cast to object keeps this null test from calling the operator again, which would
            // recurse without end.
            if ((object)first == null)
            {
                return (object)second == null;
            }

            // A null second is handled by Equals, which returns false.
            return first.Equals(second);
        }

        /// <summary>
        /// Checks if the two images passed in are not equal, this allows the use of == and != for images
        /// </summary>
        /// <param name="first"> First image </param>
        /// <param name="second"> Second image </param>
        /// <returns> Boolean indicating if the two images are NOT the equal or not </returns>
        public static bool operator !=(ImageData first, ImageData second)
        {
            return !(first == second);
        }

        /// <summary>
        /// Overridden Object equality, returns whether or not the 'other' object is the same as this one.
        /// NOTE: Because the object parameter is generic, this method will do more checks but in general you want
        /// to use the specific implementation like Equals(ImageData) instead.
        /// </summary>
        /// <param name="obj">Object parameter that should be an ImageData to compare against this one.</param>
        /// <returns>Whether or not obj is the same as this ImageData</returns>
        public override bool Equals(object obj)
        {
            if (obj is ImageData)
            {
                return this.Equals((ImageData)obj);
            }

            // The argument is not an ImageData here, so reference equality is false for it, and
            // for null.
            return base.Equals(obj);
        }

        /// <summary>
        /// Describes if this image data is considered equal to 'other'. Two images are equal
        /// if every field in the ImageData class is equal. ID's differing will result in a failure as well.
        /// </summary>
        /// <param name="other">The other ImageData to compare to* this one.</param>
        /// <returns>If the two images are considered equal.</returns>
        public bool Equals(ImageData other)
        {
            // This goes through the overloaded ==. For a non-null other that calls
            // other.Equals(null), which stops at this same check, so the recursion is only one
            // level deep.
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // ImageLdr goes through object.Equals, which for arrays is reference equality. Two
            // buffers with identical pixels in different arrays compare unequal. Channels takes no
            // part in equality or in the hash.
            return other != null
                && this.Id == other.Id
                && object.Equals(this.Path, other.Path)
                && object.Equals(this.ImageLdr, other.ImageLdr)
                // Hdr checks are skipped as this would be really expensive as image data evaluates to 16k float arrays at least.
                // Ldr images stored in arrays are definitely more samller, any image is fine to check really.
                && this.Width == other.Width
                && this.Height == other.Height
                && this.Invert == other.Invert
                && this.InvertColor == other.InvertColor
                && this.InvertGamma == other.InvertGamma
                && this.Multiplier == other.Multiplier
                && this.EnableModulation == other.EnableModulation
                && this.EnableAddition == other.EnableAddition
                && this.EnableSubtraction == other.EnableSubtraction
                && this.UvScale.Equals(other.UvScale)
                && this.UvOffset.Equals(other.UvOffset)
                && this.UvRotation.Equals(other.UvRotation)
                && object.Equals(this.UvMatrix, other.UvMatrix)
                && this.UvTriplanar == other.UvTriplanar;
        }

        /// <summary>
        /// Unity prefers if you override the GetHashCode when you override equals
        /// </summary>
        public override int GetHashCode()
        {
            // 47 and 53 are chosen because the're prime numbers
            int hash = 47;
            // Unchecked lets the multiplications wrap instead of throwing OverflowException in a
            // checked build. The multiplication binds tighter than ^, so each step is (hash * 53)
            // ^ value. The first step is 47 * 53 = 2491, which is then XORed with the next field's
            // hash.
            unchecked
            {
                // Null fields are skipped rather than hashed. Equal images have the same fields
                // null, so their hashes still agree.
                if (this.Id != null)
                {
                    hash = hash * 53 ^ this.Id.GetHashCode();
                }
                hash = hash * 53 ^ this.Width.GetHashCode();
                hash = hash * 53 ^ this.Height.GetHashCode();
                hash = hash * 53 ^ this.Invert.GetHashCode();
                hash = hash * 53 ^ this.InvertColor.GetHashCode();
                hash = hash * 53 ^ this.InvertGamma.GetHashCode();
                hash = hash * 53 ^ this.Multiplier.GetHashCode();
                hash = hash * 53 ^ this.EnableModulation.GetHashCode();
                hash = hash * 53 ^ this.EnableAddition.GetHashCode();
                hash = hash * 53 ^ this.EnableSubtraction.GetHashCode();
                hash = hash * 53 ^ this.UvScale.GetHashCode();
                hash = hash * 53 ^ this.UvOffset.GetHashCode();
                hash = hash * 53 ^ this.UvRotation.GetHashCode();
                hash = hash * 53 ^ this.UvTriplanar.GetHashCode();

                if (this.UvMatrix != null)
                {
                    hash = hash * 53 ^ this.UvMatrix.GetHashCode();
                }
                if (this.Path != null)
                {
                    hash = hash * 53 ^ this.Path.GetHashCode();
                }
                if (this.ImageLdr != null)
                {
                    // Array GetHashCode is identity-based, which matches the reference comparison
                    // in Equals. The bytes inside the array never affect the hash.
                    hash = hash * 53 ^ this.ImageLdr.GetHashCode();
                }
            }
            return hash;
        }
    }
}
