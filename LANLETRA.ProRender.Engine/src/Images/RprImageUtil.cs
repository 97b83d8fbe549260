using System;
using System.Threading.Tasks;
using LANLETRA.ProRender.Framework.Maths;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Images
{
    /// <summary>
    /// Loads native images from files and applies the pixel operations of TypeOfPixelOperation:
    /// mirror (swap by X), flip (swap by Y) and brightness. An operation on a native image reads
    /// its pixels, changes them and replaces the image with a new one; the old one is deleted.
    /// </summary>
    public class RprImageUtil
    {
        /// <summary>
        /// Throws RprException when the file cannot be loaded.
        /// </summary>
        public IntPtr CreateImage(IntPtr context, string path)
        {
            ContextCreateImageFromFile(context, path, out IntPtr image);
            return image;
        }

        /// <summary>
        /// Scales the colour channels and keeps alpha; 8-bit values are capped at 255. A
        /// brightness of 1 leaves the image untouched.
        /// </summary>
        public void SetBrightness(IntPtr context, float brightness, ref IntPtr image)
        {
            if (brightness == 1.0f)
            {
                return;
            }

            Apply(context, ref image, brightness, TypeOfPixelOperation.PO_SET_BRIGHTNESS);
        }

        /// <summary>
        /// Mirror swaps the columns (left to right), invert swaps the rows (top to bottom).
        /// </summary>
        public void InvertImage(IntPtr context, bool mirror, bool invert, ref IntPtr image)
        {
            if (mirror && invert)
            {
                Apply(context, ref image, 1.0f, TypeOfPixelOperation.PO_SWAP_BY_X, TypeOfPixelOperation.PO_SWAP_BY_Y);
            }
            else if (mirror)
            {
                Apply(context, ref image, 1.0f, TypeOfPixelOperation.PO_SWAP_BY_X);
            }
            else if (invert)
            {
                Apply(context, ref image, 1.0f, TypeOfPixelOperation.PO_SWAP_BY_Y);
            }
        }

        /// <summary>
        /// Decodes RGBE pixels (4 bytes each) into packed RGB floats (3 per pixel).
        /// </summary>
        public static float[] RgbeToFloat(byte[] rgbe)
        {
            var pixels = rgbe.Length / 4;
            var result = new float[pixels * 3];

            for (var i = 0; i < pixels; i++)
            {
                var v = RgbeToFloat(rgbe[i * 4], rgbe[i * 4 + 1], rgbe[i * 4 + 2], rgbe[i * 4 + 3]);
                result[i * 3] = v.X;
                result[i * 3 + 1] = v.Y;
                result[i * 3 + 2] = v.Z;
            }

            return result;
        }

        /// <summary>
        /// The shared exponent scales the three 8-bit mantissas: value = m * 2^(e - 136), that is
        /// m / 256 * 2^(e - 128). An exponent of 0 is black. Example: (128, 64, 0, 129) gives
        /// (1, 0.5, 0).
        /// </summary>
        public static Vector3 RgbeToFloat(byte r, byte g, byte b, byte e)
        {
            if (e == 0)
            {
                return Vector3.Zero;
            }

            var f = (float)Math.Pow(2.0, e - 136);
            return new Vector3(r * f, g * f, b * f);
        }

        /// <summary>
        /// Flips (invert) and/or mirrors the pixels in place, splitting the rows over at least
        /// minThreads and at most max(threads, minThreads) threads.
        /// </summary>
        public static void InvertImageParallel<T>(int threads, uint width, uint height, uint numComponents, bool mirror, bool invert, T[] data, int minThreads)
        {
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Max(threads, minThreads)) };
            var rowLength = (int)(width * numComponents);
            var components = (int)numComponents;

            if (invert)
            {
                Parallel.For(0, (int)height / 2, options, y =>
                {
                    var top = y * rowLength;
                    var bottom = ((int)height - 1 - y) * rowLength;
                    for (var i = 0; i < rowLength; i++)
                    {
                        var t = data[top + i];
                        data[top + i] = data[bottom + i];
                        data[bottom + i] = t;
                    }
                });
            }

            if (mirror)
            {
                Parallel.For(0, (int)height, options, y =>
                {
                    var row = y * rowLength;
                    for (var x = 0; x < (int)width / 2; x++)
                    {
                        var left = row + x * components;
                        var right = row + ((int)width - 1 - x) * components;
                        for (var c = 0; c < components; c++)
                        {
                            var t = data[left + c];
                            data[left + c] = data[right + c];
                            data[right + c] = t;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Reads the format, size and tightly packed pixel bytes of a native image.
        /// </summary>
        internal static unsafe byte[] GetPixels(IntPtr image, out ImageFormat format, out ImageDesc desc)
        {
            ImageFormat f;
            ImageDesc d;
            ImageGetInfo(image, ImageInfo.FORMAT, sizeof(ImageFormat), (IntPtr)(&f), out _);
            ImageGetInfo(image, ImageInfo.DESC, sizeof(ImageDesc), (IntPtr)(&d), out _);
            ImageGetInfo(image, ImageInfo.DATA, 0, IntPtr.Zero, out long size);

            var pixels = new byte[size];
            fixed (byte* p = pixels)
            {
                ImageGetInfo(image, ImageInfo.DATA, size, (IntPtr)p, out _);
            }

            format = f;
            desc = d;
            return pixels;
        }

        /// <summary>
        /// Creates an image from tightly packed pixels; the row pitch is worked out from the
        /// format. Pixels are in bytes whatever the component type.
        /// </summary>
        internal static unsafe IntPtr CreateImage(IntPtr context, ImageFormat format, uint width, uint height, byte[] pixels)
        {
            var componentSize = format.Type == (uint)ImageComponentType.Float32 ? 4u : 1u;
            var desc = new ImageDesc
            {
                Width = width,
                Height = height,
                Depth = 0,
                RowPitch = width * format.NumComponents * componentSize,
                SlicePitch = 0
            };

            IntPtr image;
            fixed (byte* p = pixels)
            {
                ContextCreateImage(context, format, desc, (IntPtr)p, out image);
            }

            return image;
        }

        private static void Apply(IntPtr context, ref IntPtr image, float brightness, params TypeOfPixelOperation[] operations)
        {
            if (image == IntPtr.Zero)
            {
                return;
            }

            var pixels = GetPixels(image, out var format, out var desc);
            var isFloat = format.Type == (uint)ImageComponentType.Float32;
            var floats = isFloat ? new float[pixels.Length / 4] : null;
            if (isFloat)
            {
                Buffer.BlockCopy(pixels, 0, floats, 0, floats.Length * 4);
            }

            foreach (var operation in operations)
            {
                switch (operation)
                {
                    case TypeOfPixelOperation.PO_SWAP_BY_X:
                    case TypeOfPixelOperation.PO_SWAP_BY_Y:
                        var mirror = operation == TypeOfPixelOperation.PO_SWAP_BY_X;
                        if (isFloat)
                            InvertImageParallel(Environment.ProcessorCount, desc.Width, desc.Height, format.NumComponents, mirror, !mirror, floats, 1);
                        else
                            InvertImageParallel(Environment.ProcessorCount, desc.Width, desc.Height, format.NumComponents, mirror, !mirror, pixels, 1);
                        break;
                    case TypeOfPixelOperation.PO_SET_BRIGHTNESS:
                        var colorComponents = Math.Min(3u, format.NumComponents);
                        var length = isFloat ? floats.Length : pixels.Length;
                        for (var i = 0; i < length; i++)
                        {
                            if (i % format.NumComponents >= colorComponents)
                                continue;
                            if (isFloat)
                                floats[i] *= brightness;
                            else
                                pixels[i] = (byte)Math.Min(pixels[i] * brightness, 255);
                        }
                        break;
                }
            }

            if (isFloat)
            {
                Buffer.BlockCopy(floats, 0, pixels, 0, floats.Length * 4);
            }

            var result = CreateImage(context, format, desc.Width, desc.Height, pixels);
            ObjectDelete(ref image);
            image = result;
        }
    }
}
