/*
 * Wraps a native AxF converter library through P/Invoke and turns what it writes into managed
 * strings, XML text and image arrays. The second ConvertFile overload makes two native calls in
 * order. getAxfFileImageInfo first fills image descriptors and their name buffers. The method then
 * allocates one unmanaged pixel buffer per image, and convertAxfFileTo fills the XML and those
 * buffers. Pixels are copied into float or byte arrays, float normal maps are reduced to bytes,
 * and a layered flakes image is split into separate per-level images.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LANLETRA.ProRender.Engine.Materials.Axf
{
    public static class AxfConverter
    {
        public const string dllName = "AxfConverter.dll";

        [DllImport(dllName, EntryPoint = "convertAxFFile")]
        private static extern void convertAxFFile(string filePath, StringBuilder outXmlFilePath);

        [DllImport(dllName, EntryPoint = "getAxfFileImageInfo")]
        private static extern int getAxfFileImageInfo(string filePath, [In, Out] ImageInfo[] outImageInfos, int infoCount);

        [DllImport(dllName, EntryPoint = "convertAxfFileTo")]
        private static extern void convertAxfFileTo(string filePath, StringBuilder outXmlData, int xmlDataCount, int xmlLightsCount, [In, Out] IntPtr[] outImagesData);

        public static void ConvertFile(string filePath, out string outXmlFilePath)
        {
            // Capacity 255 is the only room given for the string the native call writes back.
            StringBuilder outXmlFilePathBuffer = new StringBuilder(255);

            convertAxFFile(filePath, outXmlFilePathBuffer);
            outXmlFilePath = outXmlFilePathBuffer.ToString();
        }

        public static void ConvertFile(string filePath, int xmlLightsCount, out string outXmlData, out Image[] outImages)
        {
            // Up to 15 descriptors are requested, each with its own 256-byte unmanaged buffer
            // where the native side writes the image name as ANSI text.
            ImageInfo[] info = new ImageInfo[15];
            for (int i = 0; i < info.Length; i++)
            {
                info[i].name = Marshal.AllocHGlobal(256);
            }

            int foundImagesCount = getAxfFileImageInfo(filePath, info, info.Length);
            // Clamps the native count to 0..15 so it cannot index past the descriptor array.
            foundImagesCount = Math.Max(0, Math.Min(foundImagesCount, info.Length));

            IntPtr[] imagePtrs = new IntPtr[foundImagesCount];

            outImages = new Image[foundImagesCount];
            for (int i = 0; i < foundImagesCount; i++)
            {
                // The name is copied to a managed string and its buffer released at once; zeroing
                // the pointer keeps the copied info from holding a freed address.
                outImages[i].name = Marshal.PtrToStringAnsi(info[i].name);
                Marshal.FreeHGlobal(info[i].name);
                info[i].name = IntPtr.Zero;

                outImages[i].info = info[i];

                // Every pixel buffer must exist before convertAxfFileTo, which writes into these
                // addresses.
                int imageSize = getImageSizeBytes(info[i]);
                imagePtrs[i] = Marshal.AllocHGlobal(imageSize);
            }

            StringBuilder outXmlDataBuffer = new StringBuilder(128 * 1024);
            convertAxfFileTo(filePath, outXmlDataBuffer, outXmlDataBuffer.Capacity, xmlLightsCount, imagePtrs);

            outXmlData = outXmlDataBuffer.ToString();

            int dataIndex = -1;

            for (int i = 0; i < foundImagesCount; i++)
            {
                ImageInfo imageInfo = info[i];
                string name = outImages[i].name.ToLower();

                // A flakes image with more than one layer stays in its unmanaged buffer to be
                // split after this loop; if several match, the last one wins.
                if (name.Contains("btfflakes") && imageInfo.depth > 1)
                {
                    dataIndex = i;
                    continue;
                }

                // Counts values, not bytes: 256 x 256 x 1 x 3 gives 196608.
                int elementCount = imageInfo.width * imageInfo.height * imageInfo.depth * imageInfo.channelCount;

                if (imageInfo.type == ImageType.Float)
                {
                    // Float normal and clear-coat normal maps are stored as 8-bit, so their
                    // reported type becomes Byte.
                    if (name.Contains("_normal") || name.Contains("_clearcoatnormal"))
                    {
                        outImages[i].info.type = ImageType.Byte;

                        outImages[i].dataLdr = new byte[elementCount];
                        convertImageLdr(imagePtrs[i], 0, imageInfo.channelCount, elementCount / imageInfo.channelCount, outImages[i].dataLdr);
                    }
                    else
                    {
                        outImages[i].data = new float[elementCount];
                        Marshal.Copy(imagePtrs[i], outImages[i].data, 0, elementCount);
                    }
                }
                else if (imageInfo.type == ImageType.Byte)
                {
                    outImages[i].dataLdr = new byte[elementCount];
                    Marshal.Copy(imagePtrs[i], outImages[i].dataLdr, 0, elementCount);
                }

                Marshal.FreeHGlobal(imagePtrs[i]);
            }

            if (dataIndex != -1)
            {
                ImageInfo flakesInfo = info[dataIndex];

                // At most five layers are kept, each becoming a byte image named with a _0, _1,
                // ... suffix.
                int flakeLevelsCount = Math.Min(5, flakesInfo.depth);

                Image[] newImages = new Image[flakeLevelsCount];

                int flakeElementCount = flakesInfo.width * flakesInfo.height * flakesInfo.channelCount;

                for (int j = 0; j < flakeLevelsCount; j++)
                {
                    newImages[j].name = outImages[dataIndex].name + "_" + j;
                    newImages[j].info = flakesInfo;
                    newImages[j].info.type = ImageType.Byte;

                    newImages[j].dataLdr = new byte[flakeElementCount];
                    // Offset is in floats: layer j starts j * width * height * channels values in,
                    // so layer 2 of a 64 x 64 x 3 image starts at 24576.
                    convertImageLdr(imagePtrs[dataIndex], j * flakeElementCount, flakesInfo.channelCount, flakeElementCount / flakesInfo.channelCount, newImages[j].dataLdr);
                }

                Marshal.FreeHGlobal(imagePtrs[dataIndex]);

                // Flakes layers go first and other images keep their index shifted by the layer
                // count, so the flakes image's old slot stays a default Image with a null name,
                // which RprAxfMaterial.CreateImages skips.
                Image[] newImagesFull = new Image[outImages.Length + newImages.Length];
                for (int j = 0; j < flakeLevelsCount; j++)
                {
                    newImagesFull[j] = newImages[j];
                }
                for (int j = 0; j < foundImagesCount; j++)
                {
                    if (j != dataIndex)
                    {
                        newImagesFull[flakeLevelsCount + j] = outImages[j];
                    }
                }

                outImages = newImagesFull;
            }
        }

        private static int getImageSizeBytes(ImageInfo info)
        {
            if (info.width < 0 || info.height < 0 || info.channelCount < 0 || info.depth < 0)
            {
                throw new InvalidDataException("Invalid image dimensions in AxF file.");
            }

            try
            {
                // Floats take 4 bytes, so 512 x 512 x 3 floats needs 3145728 bytes; a product
                // beyond int range becomes InvalidDataException instead of wrapping.
                return checked(info.width * info.height * info.channelCount * info.depth * (info.type == ImageType.Float ? 4 : 1));
            }
            catch (OverflowException)
            {
                throw new InvalidDataException("Image size in AxF file is too large.");
            }
        }

        /// <summary>
        /// Reads channelCount floats per pixel for size pixels, starting offset floats into
        /// srcData, scales by 255 and clamps to 0..255: 0.5 gives 127 (truncated), -0.2 gives 0,
        /// 1.3 gives 255.
        /// </summary>
        private unsafe static void convertImageLdr(IntPtr srcData, int offset, int channelCount, int size, byte[] dstData)
        {
            for (int i = 0; i < size; i++)
            {
                float* srcPixel = (float*)(srcData + i * channelCount * 4 + offset * 4);
                int dstIndex = i * channelCount;
                
                for (int c = 0; c < channelCount; c++)
                {
                    float channel = (*(srcPixel + c));
                    channel = channel <= 0.0f ? 0.0f : (channel * 255.0f);
                    dstData[dstIndex + c] = channel > 255 ? (byte)255 : (byte)channel;
                }
            }
        }
    }
}
