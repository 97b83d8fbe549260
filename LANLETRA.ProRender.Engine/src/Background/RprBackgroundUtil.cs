/*
 * Turns solid colors, gradients, raw pixel arrays and image files into renderer image handles and
 * attaches them to a scene. Each one becomes either the background image or the image of an
 * environment light. Pixel arrays are padded to an aspect ratio, cropped to a tile, optionally
 * gamma-linearized and flipped before Rpr.ContextCreateImage turns them into a handle; RGBE bytes
 * are first converted to floats. Handles are tracked in an RprObjectList so a later call can
 * destroy the old background image before the new one is set. Solid and gradient images read the
 * static Width and Height, so callers set those right before building one, and AttachLightToScene
 * must be assigned before any environment light is applied.
 */
using System;
using System.IO;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Images;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using ImageFormat = LANLETRA.ProRender.Engine.Core.Rpr.ImageFormat;

namespace LANLETRA.ProRender.Engine.Background
{
    public static class RprBackgroundUtil
    {
        /// <summary>
        /// Shared instance used to load images from file, scale their brightness and flip them when
        /// no ready-made handle is passed in.
        /// </summary>
        private static readonly RprImageUtil ImageUtil = new RprImageUtil();
        private static readonly float[] GradientScalingValues = { 10, 30, 60, 120, 160, 200 };

        /// <summary>
        /// Bytes per float component; turns a float count into the byte count that Buffer.BlockCopy
        /// expects.
        /// </summary>
        private const int ImageComponentSize = 4; // float
        private const int NumComponents = 4;
        private const int Depth = 0;
        private const int SlicePitch = 0; // RowPitch * NumRows * Depth
        /// <summary>
        /// Two by two pixels suffice for a solid color, since every pixel holds the same value.
        /// </summary>
        private const uint DefImageWidth = 2;
        private const uint DefImageHeight = 2;

        /// <summary>
        /// Size of the images built by CreateBackgroundImage; this is shared static state, so each
        /// caller sets it right before building, and the gradient path keeps whatever Height was
        /// last set.
        /// </summary>
        public static uint Width { get; set; }
        public static uint Height { get; set; }

        public static Vector3 ENVIRONMENT_DEFAULT_Z_DIRECTION = new Vector3(-1, 0, 0);
        /// <summary>
        /// Callback that adds a finished environment light to a scene; ApplyEnvironmentImage
        /// invokes it without a check, so if it is unassigned the call throws, the error is logged
        /// and the new light and image are destroyed.
        /// </summary>
        public static Action<IntPtr, IntPtr> AttachLightToScene { get; set; }

        /// <summary>
        /// Pairs an image handle with the light built from it; zero handles mean nothing was
        /// created or setup failed.
        /// </summary>
        public struct EnvironmentLight
        {
            public IntPtr Image;
            public IntPtr Light;

            public EnvironmentLight(IntPtr image, IntPtr light)
            {
                Image = image;
                Light = light;
            }
        }

        /// <summary>
        /// Builds an RGBA8 image of Width by Height pixels, filled from TopGradientColor, or shaded
        /// row by row toward BottomGradientColor when isGradient is set, then scaled by brightness.
        /// Any exception is logged and IntPtr.Zero is returned.
        /// </summary>
        private static IntPtr CreateBackgroundImage(IntPtr context, BackgroundData background, bool isGradient = false, float brightness = 1.0f)
        {
            var backgroundImage = IntPtr.Zero;
            var topColor = background.TopGradientColor;
            var bottomColor = background.BottomGradientColor;
            // Change per row for each channel. Example: top R 200, bottom R 100, Height 2 gives a
            // step of 50, so the rows are 200 and 150.
            var deltaR = (double)(topColor.R - bottomColor.R) / Height;
            var deltaG = (double)(topColor.G - bottomColor.G) / Height;
            var deltaB = (double)(topColor.B - bottomColor.B) / Height;
            var backgroundFormat = new ImageFormat();
            var backgroundImageDesc = new ImageDesc();

            try
            {
                backgroundFormat.NumComponents = NumComponents;
                backgroundFormat.Type = (uint)ImageComponentType.UInt8;

                backgroundImageDesc.Width = Width;
                backgroundImageDesc.Height = Height;
                backgroundImageDesc.Depth = Depth; // must be zero if ComponentType is UInt8.
                backgroundImageDesc.RowPitch = backgroundImageDesc.Width * NumComponents;
                backgroundImageDesc.SlicePitch = SlicePitch;

                var imgData = new byte[Width * Height * NumComponents];
                for (uint j = 0; j < backgroundImageDesc.Height; j++)
                {
                    // Row 0 gets the top color exactly and each later row drops by one delta, so
                    // the bottom color itself would only be reached one row past the last. Without
                    // the gradient flag every row is the top color.
                    byte r = isGradient ? (byte)(topColor.R - (deltaR * j)) : (byte)topColor.R;
                    byte g = isGradient ? (byte)(topColor.G - (deltaG * j)) : (byte)topColor.G;
                    byte b = isGradient ? (byte)(topColor.B - (deltaB * j)) : (byte)topColor.B;

                    // Brightness is applied after the byte cast and clamped to 255; for example
                    // 200 at brightness 1.5 gives 300, stored as 255. The product is truncated,
                    // not rounded.
                    r = (byte)Math.Min(r * brightness, 255);
                    g = (byte)Math.Min(g * brightness, 255);
                    b = (byte)Math.Min(b * brightness, 255);

                    for (uint i = 0; i < backgroundImageDesc.Width; i++)
                    {
                        // Pixels are packed row-major at four bytes each, so pixel (1,1) in a
                        // 2-wide image starts at byte 12. Alpha is fully opaque.
                        var idx = ((j * Width) + i) * NumComponents;
                        imgData[idx] = r;
                        imgData[idx + 1] = g;
                        imgData[idx + 2] = b;
                        imgData[idx + 3] = 255;
                    }
                }

                unsafe
                {
                    // fixed pins the managed array so its address stays valid while the native
                    // call reads the pixels.
                    fixed (byte* ptr = &imgData[0])
                        Core.Rpr.ContextCreateImage(context, backgroundFormat, backgroundImageDesc, (IntPtr)ptr, out backgroundImage);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to create background image", ex);
            }

            return backgroundImage;
        }

        /// <summary>
        /// Converts RGBE bytes to float pixels with RprImageUtil.RgbeToFloat and hands them to the
        /// float overload, so aspect, tile and flip handling match the HDR path.
        /// </summary>
        private static IntPtr CreateImageFromRgbeData(IntPtr context, uint width, uint height, byte[] data, float aspectRatio, bool invert = false, bool mirror = false, BoundingRect? tile = null)
        {
            var floatPixels = RprImageUtil.RgbeToFloat(data);
            return CreateImageFromData(context, width, height, floatPixels, aspectRatio, invert, mirror, tile);
        }

        /// <summary>
        /// Pads the image with default-valued pixels (zero for byte or float) so that width over
        /// height matches aspectRatio, keeping the original centered, and updates width or height
        /// in place. Example: a 4x2 image at ratio 3 becomes 6x2 with columns shifted right by 6/2
        /// - 4/2 = 1; the same image at ratio 1 becomes 4x4 with rows shifted down by 1. A ratio of
        /// zero or below, or one within 0.0001 of the current ratio, returns the input array
        /// unchanged.
        /// </summary>
        private static T[] AdjustImageAspect<T>(ref uint width, ref uint height, T[] data, float aspectRatio)
        {
            var imageAspectRatio = (float)width / height;
            if (aspectRatio <= 0 || Compare.IsEqual(aspectRatio, imageAspectRatio, 0.0001f))
            {
                return data; //no need to create a new image, we can use the existing one
            }

            // Components per pixel are inferred from the array length, so data must hold exactly
            // width*height whole pixels.
            var numComponents = (uint)(data.Length / (width * height));

            //determine what is the limiting size and extend the other size according to the aspect ratio
            if (aspectRatio > imageAspectRatio)
            {
                // The target is wider, so the height stays and the width grows; the cast
                // truncates, so height 3 at ratio 1.5 gives width 4.
                var adjustedWidth = (uint)(height * aspectRatio);
                var newData = new T[adjustedWidth * height * numComponents];

                for (uint imgY = 0; imgY < height; imgY++)
                {
                    for (uint imgX = 0; imgX < width; imgX++)
                    {
                        var srcIdx = (imgY * width + imgX) * numComponents;
                        var dstIdx = (imgY * adjustedWidth + imgX + (adjustedWidth / 2) - (width / 2)) * numComponents;
                        for (var i = 0u; i < numComponents; i++)
                        {
                            newData[dstIdx + i] = data[srcIdx + i];
                        }
                    }
                }

                width = adjustedWidth;
                return newData;
            }

            // Otherwise the target is taller or equal, so the width stays and the height grows,
            // again truncated.
            var adjustedHeight = (uint)(width / aspectRatio);
            var newDataArray = new T[width * adjustedHeight * numComponents];

            for (uint imgY = 0; imgY < height; imgY++)
            {
                for (uint imgX = 0; imgX < width; imgX++)
                {
                    var srcIdx = (imgY * width + imgX) * numComponents;
                    var dstIdx = ((imgY + ((adjustedHeight / 2) - (height / 2))) * width + imgX) * numComponents;
                    for (var i = 0u; i < numComponents; i++)
                    {
                        newDataArray[dstIdx + i] = data[srcIdx + i];
                    }
                }
            }

            height = adjustedHeight;
            return newDataArray;
        }

        /// <summary>
        /// Linearizes 8-bit color by raising each RGB value over 255 to the power 2.2 and rounding
        /// back to a byte; 128 becomes about 0.2195, stored as 56. Alpha, when present, is copied
        /// unchanged.
        /// </summary>
        private static byte[] InvertImageGamma(uint width, uint height, byte[] data)
        {
            var numComponents = (uint)(data.Length / (width * height));
            var hasAlpha = numComponents > 3;
            var newData = new byte[data.Length];
            var length = width * height * numComponents;

            for (var i = 0u; i < length; i += numComponents)
            {
                newData[i] = (byte)Math.Floor(Math.Pow(data[i] / 255d, 2.2d) * 255d + 0.5d);
                newData[i + 1] = (byte)Math.Floor(Math.Pow(data[i + 1] / 255d, 2.2d) * 255d + 0.5d);
                newData[i + 2] = (byte)Math.Floor(Math.Pow(data[i + 2] / 255d, 2.2d) * 255d + 0.5d);

                if (hasAlpha)
                    newData[i + 3] = data[i + 3];
            }

            return newData;
        }

        /// <summary>
        /// Uses the same curve as InvertImageGamma but keeps full precision as floats in 0..1;
        /// alpha is only rescaled by 1/255, not curved. The result has the same element count as
        /// the input, so the float overload infers the same components per pixel.
        /// </summary>
        private static float[] InvertImageGammaFloat(uint width, uint height, byte[] data)
        {
            var numComponents = (uint)(data.Length / (width * height));
            var hasAlpha = numComponents > 3;
            var newData = new float[data.Length];
            var length = width * height * numComponents;

            for (var i = 0u; i < length; i += numComponents)
            {
                newData[i] = (float)Math.Pow(data[i] / 255d, 2.2d);
                newData[i + 1] = (float)Math.Pow(data[i + 1] / 255d, 2.2d);
                newData[i + 2] = (float)Math.Pow(data[i + 2] / 255d, 2.2d);

                if (hasAlpha)
                    newData[i + 3] = (float)(data[i + 3] / 255d);
            }

            return newData;
        }

        /// <summary>
        /// Crops a sub-rectangle given by tile in fractions of the image and updates width and
        /// height to the tile size. Tile Y runs upward while pixel rows run downward, so the start
        /// row is measured from Max.Y. Example: a 100x50 image with Min.X 0.25, Max.Y 0.8 and a
        /// tile size of 0.5 by 0.4 gives a 50x20 tile starting at column 25, row 10. dataSize is
        /// bytes per element, because Buffer.BlockCopy counts offsets and lengths in bytes.
        /// </summary>
        private static T[] GetImageTile<T>(ref uint width, ref uint height, T[] data, int dataSize, BoundingRect? tile)
        {
            if (!tile.HasValue)
                return data;

            var tileWidth = (int)Math.Round(tile.Value.Width * width);
            var tileHeight = (int)Math.Round(tile.Value.Height * height);
            var xOffset = (int)Math.Round(tile.Value.Min.X * width);
            var yOffset = (int)height - (int)Math.Round(tile.Value.Max.Y * height); // needs flipping Y

            // prevent overflow of the tile
            if (xOffset + tileWidth > width)
                tileWidth = (int)width - xOffset;
            if (yOffset + tileHeight > height)
                tileHeight = (int)height - yOffset;

            var numComponents = (int)(data.Length / (width * height));

            var tileData = new T[tileWidth * tileHeight * numComponents];
            for (var y = 0; y < tileHeight; y++)
            {
                var imgIdx = ((y + yOffset) * (int)width * numComponents + xOffset * numComponents) * dataSize;
                var tileIdx = y * tileWidth * numComponents * dataSize;
                // Each tile row is contiguous in the source, so one block copy per row suffices.
                Buffer.BlockCopy(data, imgIdx, tileData, tileIdx, tileWidth * numComponents * dataSize);
            }

            width = (uint)tileWidth;
            height = (uint)tileHeight;

            return tileData;
        }

        /// <summary>
        /// Builds a UInt8 image handle from raw bytes. The steps run in a fixed order: pad to
        /// aspectRatio, crop the tile (so tile fractions refer to the padded image), optionally
        /// linearize gamma, flip and mirror, then upload. Null data returns IntPtr.Zero at once,
        /// and any exception is logged and also yields IntPtr.Zero.
        /// </summary>
        private static IntPtr CreateImageFromData(IntPtr context, uint width, uint height, byte[] data, float aspectRatio, bool invert = false, bool mirror = false, bool invertGamma = false, BoundingRect? tile = null)
        {
            var image = IntPtr.Zero;
            if (data == null)
            {
                return image;
            }

            try
            {
                //adjust data and width/height if need to
                if (aspectRatio > 0)
                {
                    data = AdjustImageAspect(ref width, ref height, data, aspectRatio);
                }

                //extract tile from image
                if (tile != null)
                {
                    data = GetImageTile(ref width, ref height, data, 1, tile);
                }

                if (invertGamma)
                {
                    //RIF does not support invert gamma in 8 bit images
                    //for smaller images convert to float and invert it
                    if (width <= 512 || height <= 512)
                    {
                        // Small images go to the float overload with the tile set to null, because
                        // the tile has already been cut from data.
                        var floatData = InvertImageGammaFloat(width, height, data);
                        return CreateImageFromData(context, width, height, floatData, aspectRatio, invert, mirror, null);
                    }
                    data = InvertImageGamma(width, height, data);
                }

                // Components come from the length after all reshaping, for example 3 for RGB or 4
                // for RGBA.
                var numComponents = (uint)(data.Length / (width * height));

                var imageFormat = new ImageFormat
                {
                    NumComponents = numComponents,
                    Type = (uint)ImageComponentType.UInt8
                };

                var imageDesc = new ImageDesc
                {
                    Width = width,
                    Height = height,
                    Depth = Depth, // must be zero if ComponentType is UInt8.
                    RowPitch = width * numComponents,
                    SlicePitch = SlicePitch
                };

                // Flips and mirrors the pixels according to invert and mirror before upload, so
                // the handle already has its final orientation.
                RprImageUtil.InvertImageParallel(Environment.ProcessorCount / 4, width, height, numComponents, mirror, invert, data, 2);

                unsafe
                {
                    fixed (byte* dataPtr = &data[0])
                        Core.Rpr.ContextCreateImage(context, imageFormat, imageDesc, (IntPtr)dataPtr, out image);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to create image from data", ex);
            }

            return image;
        }

        /// <summary>
        /// Float counterpart of the byte overload: the same pad, crop, flip and upload order, but
        /// without a gamma step and with Float32 components.
        /// </summary>
        private static IntPtr CreateImageFromData(IntPtr context, uint width, uint height, float[] data, float aspectRatio = 0, bool invert = false, bool mirror = false, BoundingRect? tile = null)
        {
            var image = IntPtr.Zero;
            if (data == null)
            {
                return image;
            }

            try
            {
                //adjust data and width/height if need to
                if (aspectRatio > 0)
                {
                    data = AdjustImageAspect(ref width, ref height, data, aspectRatio);
                }

                //extract tile from image
                if (tile != null)
                {
                    data = GetImageTile(ref width, ref height, data, sizeof(float), tile);
                }

                var numComponents = (uint)(data.Length / (width * height));

                var imageFormat = new ImageFormat
                {
                    NumComponents = numComponents,
                    Type = (uint)ImageComponentType.Float32
                };

                // RowPitch is in bytes, so a 100-pixel RGBA float row takes 100*4*4 = 1600.
                var imageDesc = new ImageDesc
                {
                    Width = width,
                    Height = height,
                    Depth = Depth, // must be zero if ComponentType is UInt8.
                    RowPitch = width * sizeof(float) * numComponents,
                    SlicePitch = SlicePitch
                };

                RprImageUtil.InvertImageParallel(Environment.ProcessorCount / 4, width, height, numComponents, mirror, invert, data, 2);

                unsafe
                {
                    fixed (float* dataPtr = &data[0])
                        Core.Rpr.ContextCreateImage(context, imageFormat, imageDesc, (IntPtr)dataPtr, out image);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to create image from data", ex);
            }

            return image;
        }

        /// <summary>
        /// Returns a 2x2 solid image of color; it overwrites the shared Width and Height first,
        /// since CreateBackgroundImage reads them.
        /// </summary>
        public static IntPtr GenerateColorImage(IntPtr context, Color color)
        {
            var background = new BackgroundData();

            Width = DefImageWidth;
            Height = DefImageHeight;

            background.TopGradientColor = color;
            return CreateBackgroundImage(context, background);
        }

        /// <summary>
        /// Builds the background from RGBE bytes and makes it the scene background at brightness 1.
        /// </summary>
        public static EnvironmentLight ApplyBackgroundImageRgbe(IntPtr context, IntPtr scene, byte[] data, uint width, uint height, float aspectRatio, RprObjectList imageList, BackgroundData background, bool invert, bool mirror, BoundingRect? tile = null)
        {
            var backgroundImage = CreateImageFromRgbeData(context, width, height, data, aspectRatio, invert, mirror, tile);
            return ApplyBackgroundImage(context, scene, backgroundImage, imageList, background, "", 1);
        }

        /// <summary>
        /// Picks one source from data in this order: an existing environment image file, HDR
        /// floats, LDR bytes, then RGBE bytes; the first one present wins. LDR bytes are always
        /// gamma-linearized. With no source, a zero EnvironmentLight is returned and the scene is
        /// left untouched.
        /// </summary>
        public static EnvironmentLight ApplyBackgroundImage(IntPtr context, IntPtr scene, RprObjectList imageList, BackgroundData data, float aspectRatio, bool invert, bool mirror, BoundingRect? tile)
        {
            //if environment image is set use it for both env light and background
            if (!string.IsNullOrEmpty(data.EnvironmentImagePath) && File.Exists(data.EnvironmentImagePath))
            {
                // Passing a zero image makes the handle-taking overload load the file itself.
                return ApplyBackgroundImage(context, scene, IntPtr.Zero, imageList, data, data.EnvironmentImagePath);
            }

            if (data.BackgroundImageHdr != null)
            {
                //calculated aspect ratio for the background image
                return ApplyBackgroundImage(context, scene, data.BackgroundImageHdr, data.BackgroundImageWidth, data.BackgroundImageHeight, aspectRatio, imageList, data, invert, mirror, tile);
            }

            if (data.BackgroundImageLdr != null)
            {
                //calculated aspect ratio for the background image
                return ApplyBackgroundImage(context, scene, data.BackgroundImageLdr, data.BackgroundImageWidth, data.BackgroundImageHeight, aspectRatio, imageList, data, invert, mirror, true, tile);
            }

            if (data.BackgroundImageRgbe != null)
            {
                //calculated aspect ratio for the background image
                return ApplyBackgroundImageRgbe(context, scene, data.BackgroundImageRgbe, data.BackgroundImageWidth, data.BackgroundImageHeight, aspectRatio, imageList, data, invert, mirror, tile);
            }

            return new EnvironmentLight();
        }

        /// <summary>
        /// HDR float path: the image is built here and then attached by the handle-taking overload.
        /// </summary>
        public static EnvironmentLight ApplyBackgroundImage(IntPtr context, IntPtr scene, float[] data, uint width, uint height, float aspectRatio, RprObjectList imageList, BackgroundData background, bool invert, bool mirror, BoundingRect? tile = null)
        {
            var backgroundImage = CreateImageFromData(context, width, height, data, aspectRatio, invert, mirror, tile);
            return ApplyBackgroundImage(context, scene, backgroundImage, imageList, background, "", aspectRatio);
        }

        public static EnvironmentLight ApplyBackgroundImage(IntPtr context, IntPtr scene, byte[] data, uint width, uint height, float aspectRatio, RprObjectList imageList, BackgroundData background, bool invert, bool mirror, bool invertGamma, BoundingRect? tile = null)
        {
            var backgroundImage = CreateImageFromData(context, width, height, data, aspectRatio, invert, mirror, invertGamma, tile);
            return ApplyBackgroundImage(context, scene, backgroundImage, imageList, background, "", aspectRatio);
        }

        /// <summary>
        /// Makes image the scene background, first loading fileName and applying brightness when
        /// image is zero. The current background image is fetched from the scene and destroyed
        /// through imageList before the new one is set, so the list must be tracking it. The
        /// returned EnvironmentLight always carries zero handles, since no light is created here.
        /// </summary>
        public static EnvironmentLight ApplyBackgroundImage(IntPtr context, IntPtr scene, IntPtr image, RprObjectList imageList, BackgroundData background, string fileName, float brightness = 1)
        {
            var light = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            try
            {
                if (image == IntPtr.Zero)
                {
                    image = ImageUtil.CreateImage(context, fileName);

                    ImageUtil.SetBrightness(context, brightness, ref image);

                    //don't destroy background image when solid color, gradient or custom image is set
                    imageList.Add(image);
                }

                //remove old background image
                Core.Rpr.SceneGetBackgroundImage(scene, out var oldImage);
                if (oldImage != IntPtr.Zero)
                {
                    imageList.DestroyRemove(oldImage);
                }

                //attach background image to scene
                Core.Rpr.SceneSetBackgroundImage(scene, image);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to apply background image", ex);
            }

            return light;
        }

        /// <summary>
        /// Destroys the scene's current background image through imageList. It then clears the
        /// background and both the background and reflection environment overrides. Errors are
        /// logged, not thrown.
        /// </summary>
        public static void ClearBackgroundImage(IntPtr scene, RprObjectList imageList)
        {
            try
            {
                Core.Rpr.SceneGetBackgroundImage(scene, out var image);
                if (image != IntPtr.Zero)
                {
                    imageList.DestroyRemove(image);
                }

                Core.Rpr.SceneSetBackgroundImage(scene, IntPtr.Zero);
                Core.Rpr.SceneSetEnvironmentOverride(scene, (uint)EnvironmentOverride.Background, IntPtr.Zero);
                Core.Rpr.SceneSetEnvironmentOverride(scene, (uint)EnvironmentOverride.Reflection, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to clear background image", ex);
            }
        }

        /// <summary>
        /// No aspect padding (ratio 0) is applied to environment maps. ApplyEnvironmentImage only
        /// uses its invert and mirror flags when loading from file, so false is passed; the flip
        /// has already been done while building the image here.
        /// </summary>
        public static EnvironmentLight ApplyEnvironmentImageRgbe(IntPtr context, IntPtr scene, RprObjectList imageList, BackgroundData background, byte[] data, uint width, uint height, bool invert, bool mirror)
        {
            var image = CreateImageFromRgbeData(context, width, height, data, 0, invert, mirror);
            if (image == IntPtr.Zero)
                return new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);

            // Added before the light is built so the failure path in ApplyEnvironmentImage can
            // destroy it through the list.
            imageList.Add(image);

            return ApplyEnvironmentImage(context, scene, image, imageList, background, "", false, false);
        }

        public static EnvironmentLight ApplyEnvironmentImage(IntPtr context, IntPtr scene, RprObjectList imageList, BackgroundData background, float[] data, uint width, uint height, bool invert, bool mirror, float brightness)
        {
            // Works on a copy, so the caller's array is never handed to the reshaping and flipping
            // in CreateImageFromData. The byte count is the float count times 4, so 1024 floats
            // copy 4096 bytes.
            var dataCopy = new float[data.Length];
            Buffer.BlockCopy(data, 0, dataCopy, 0, data.Length * ImageComponentSize);

            var image = CreateImageFromData(context, width, height, dataCopy, 0, invert, mirror);
            if (image == IntPtr.Zero)
                return new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);

            imageList.Add(image);

            return ApplyEnvironmentImage(context, scene, image, imageList, background, "", false, false);
        }

        public static EnvironmentLight ApplyEnvironmentImage(IntPtr context, IntPtr scene, RprObjectList imageList, BackgroundData background, byte[] data, uint width, uint height, bool invert, bool mirror)
        {
            // Same copy step for bytes, where element and byte counts match.
            var dataCopy = new byte[data.Length];
            Buffer.BlockCopy(data, 0, dataCopy, 0, data.Length);

            var image = CreateImageFromData(context, width, height, dataCopy, 0, invert, mirror);
            if (image == IntPtr.Zero)
                return new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);

            imageList.Add(image);

            return ApplyEnvironmentImage(context, scene, image, imageList, background, "", false, false);
        }
        /// <summary>
        /// Method to apply env image to given scene
        /// </summary>
        /// <param name="context"></param>
        /// <param name="scene"></param>
        /// <param name="image"></param>
        /// <param name="imageList"></param>
        /// <param name="invert"></param>
        /// <param name="mirror"></param>
        /// <returns></returns>
        public static EnvironmentLight ApplyEnvironmentImage(
            IntPtr context,
            IntPtr scene,
            IntPtr image,
            RprObjectList imageList,
            BackgroundData background,
            string fileName,
            bool invert,
            bool mirror)
        {
            // Creates an environment light from image, first loading and flipping fileName when
            // image is zero. It then sets intensity and orientation from background and hands the
            // light to AttachLightToScene. On any exception the light is deleted, the image is
            // destroyed and removed from imageList, and a zero EnvironmentLight is returned, so
            // callers can test Light for zero.
            var light = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            try
            {
                if (image == IntPtr.Zero)
                {
                    image = ImageUtil.CreateImage(context, fileName);

                    ImageUtil.InvertImage(context, mirror, invert, ref image);

                    // Loading can yield a zero handle; only real handles go into the list.
                    if (image != IntPtr.Zero)
                    {
                        imageList.Add(image);
                    }
                }

                // Stored before the light is created so the catch block knows which image to clean
                // up.
                light.Image = image;

                //create and fill environment light object
                Core.Rpr.ContextCreateEnvironmentLight(context, out light.Light);
                Core.Rpr.EnvironmentLightSetImage(light.Light, image);

                UpdateEnvironmentBrightness(light.Light, background);

                UpdateEnvironmentTransform(light.Light, background);

                //attach environment light to scene
                AttachLightToScene(scene, light.Light);
            }
            catch (Exception ex)
            {
                Log.Error("Unable to apply environment image", ex);

                if (light.Light != IntPtr.Zero)
                {
                    Core.Rpr.ObjectDelete(ref light.Light);
                }

                if (light.Image != IntPtr.Zero)
                {
                    imageList.DestroyRemove(light.Image);
                }

                light = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            }

            return light;
        }

        /// <summary>
        /// Sets the light's intensity scale to background.EnvironmentBrightness; a zero handle is
        /// ignored.
        /// </summary>
        public static void UpdateEnvironmentBrightness(IntPtr light, BackgroundData background)
        {
            if (light == IntPtr.Zero)
                return;

            Core.Rpr.EnvironmentLightSetIntensityScale(light, background.EnvironmentBrightness);
        }

        /// <summary>
        /// Orients the light. When ZDirection is set, a look-at matrix toward it with YDirection as
        /// up is multiplied by a rotation about Y of EnvironmentRotation; otherwise the rotation
        /// alone is used. The matrix is passed to LightSetTransform with true as the flag argument.
        /// </summary>
        public static void UpdateEnvironmentTransform(IntPtr light, BackgroundData background)
        {
            if (light == IntPtr.Zero)
                return;

            float[] lookAtMatrix = null;

            if (background.ZDirection != null)
            {
                var zDirection = background.ZDirection.Value;
                lookAtMatrix = Matrix.LookAt(zDirection, null, background.YDirection);
            }

            var lightRotation = Matrix.RotationByYGenerate(background.EnvironmentRotation);
            // Multiplication order matters here: look-at first, then the Y rotation.
            lookAtMatrix = lookAtMatrix == null ? lightRotation : Matrix.Matrix4x4Multiply(lookAtMatrix, lightRotation);

            if (lookAtMatrix != null)
            {
                Core.Rpr.LightSetTransform(light, true, lookAtMatrix);
            }
        }

        /// <summary>
        /// Solid color background: a 2x2 image of TopGradientColor is set as the scene background
        /// and then added to images. Because the handle is non-zero, BackgroundImagePath is not
        /// loaded. If image creation fails, the scene is not changed.
        /// </summary>
        public static EnvironmentLight ApplyBackgroundColor(IntPtr context, IntPtr scene, BackgroundData background, RprObjectList images)
        {
            Width = DefImageWidth;
            Height = DefImageHeight;
            var backgroundImage = CreateBackgroundImage(context, background);
            var light = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            if (backgroundImage != IntPtr.Zero)
            {
                light = ApplyBackgroundImage(context, scene, backgroundImage, images, background, background.BackgroundImagePath);
                // Added only after it is attached, since ApplyBackgroundImage adds only images it
                // loads itself.
                images.Add(backgroundImage);
            }

            return light;
        }

        public static EnvironmentLight ApplyBackgroundGradient(IntPtr context, IntPtr scene, BackgroundData background, RprObjectList images)
        {
            // Only Width is fixed here; Height keeps its current value and sets the number of
            // gradient rows, so more rows give a finer ramp.
            Width = DefImageWidth;
            var backgroundImage = CreateBackgroundImage(context, background, true);
            var light = new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);
            if (backgroundImage != IntPtr.Zero)
            {
                light = ApplyBackgroundImage(context, scene, backgroundImage, images, background, background.BackgroundImagePath);
                images.Add(backgroundImage);
            }

            return light;
        }

        /// <summary>
        /// Environment light of a single color, built from a 2x2 image; the image is added to
        /// images before the light is created.
        /// </summary>
        public static EnvironmentLight ApplyColorEnvLight(IntPtr context, IntPtr scene, Color color, BackgroundData background, RprObjectList images)
        {
            var image = GenerateColorImage(context, color);
            images.Add(image);
            return ApplyEnvironmentImage(context, scene, image, images, background, "", false, false);
        }

        /// <summary>
        /// Environment light from float sky pixels, used as given: no copy, no aspect padding and
        /// no flip.
        /// </summary>
        public static EnvironmentLight ApplySkyImage(IntPtr context, IntPtr scene, RprObjectList imageList, BackgroundData background, float[] data, uint width, uint height)
        {
            var image = CreateImageFromData(context, width, height, data, 0, false, false);
            if (image == IntPtr.Zero)
                return new EnvironmentLight(IntPtr.Zero, IntPtr.Zero);

            imageList.Add(image);

            return ApplyEnvironmentImage(context, scene, image, imageList, background, "", false, false);
        }
    }
}
