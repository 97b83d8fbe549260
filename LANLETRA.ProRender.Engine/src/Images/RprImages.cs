using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using static LANLETRA.ProRender.Engine.Core.Rpr;
using ImageFormat = LANLETRA.ProRender.Engine.Core.Rpr.ImageFormat;

namespace LANLETRA.ProRender.Engine.Images
{
    /// <summary>
    /// Owns the images that materials and decals use, and caches them by source and wrap type: a
    /// file by its path, in-memory data by its Id, a plain colour by its size and value. A source
    /// that cannot be loaded gives an image that is not loaded (IsLoaded false) and is not cached,
    /// so the next request tries again. Images are deleted only when the system is disposed,
    /// since materials keep referring to them.
    /// </summary>
    public class RprImages : RprSystem
    {
        private static readonly RprImageUtil ImageUtil = new RprImageUtil();

        private readonly Dictionary<(string source, ImageWrapType wrap), RprImage> _cache = new Dictionary<(string, ImageWrapType), RprImage>();
        private readonly Dictionary<string, ImageData> _dataSources = new Dictionary<string, ImageData>();
        private readonly List<RprImage> _images = new List<RprImage>();

        public RprImages(IRprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
        }

        public override void Dispose()
        {
            lock (Lock)
            {
                foreach (var image in _images)
                {
                    image.Dispose();
                }

                _images.Clear();
                _cache.Clear();
                _dataSources.Clear();
            }

            base.Dispose();
        }

        /// <summary>
        /// Loads an image file; a missing or unreadable file gives an image that is not loaded.
        /// </summary>
        public RprImage GetImage(string path, ImageWrapType wrap)
        {
            return GetImage(path, wrap, () => ImageUtil.CreateImage(Context.Ptr, path));
        }

        public RprImage GetImage(ImageData data)
        {
            return GetImage(data, ImageWrapType.REPEAT, false);
        }

        /// <summary>
        /// An image with a path is loaded from its file; one without is built from ImageLdr or
        /// ImageHdr and can later be found by GetCachedImage under its Id. New data under a known
        /// Id (other pixel arrays) replaces the older images of that Id in the cache. When loadData is set, the pixels
        /// of a file image are read back into data (ImageLdr for 8-bit, ImageHdr for float),
        /// unless it already holds pixels. Invert flips the rows of in-memory data.
        /// </summary>
        public RprImage GetImage(ImageData data, ImageWrapType wrap, bool loadData)
        {
            if (data == null || !data.HasImage)
            {
                return new RprImage(IntPtr.Zero);
            }

            if (!string.IsNullOrEmpty(data.Path))
            {
                var image = GetImage(data.Path, wrap);

                if (loadData && image.IsLoaded && data.ImageLdr == null && data.ImageHdr == null)
                {
                    LoadPixels(image, data);
                }

                return image;
            }

            lock (Lock)
            {
                if (data.Id != null)
                {
                    if (_dataSources.TryGetValue(data.Id, out var known) && (known.ImageLdr != data.ImageLdr || known.ImageHdr != data.ImageHdr || known.Invert != data.Invert))
                    {
                        foreach (var key in _cache.Keys.Where(k => k.source == data.Id).ToList())
                        {
                            _cache.Remove(key);
                        }
                    }

                    _dataSources[data.Id] = data;
                }

                return GetImage(data.Id, wrap, () => CreateImage(data));
            }
        }

        /// <summary>
        /// A width x height image filled with one colour, 8 bits per channel.
        /// </summary>
        public RprImage GetImage(uint width, uint height, Color color, ImageWrapType wrap)
        {
            var source = $"#{width}x{height}:{color.r},{color.g},{color.b},{color.a}";

            return GetImage(source, wrap, () =>
            {
                var rgba = color.To32BitRGBA();
                var pixels = new byte[width * height * 4];
                for (var i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = rgba[i % 4];
                }

                var format = new ImageFormat { NumComponents = 4, Type = (uint)ImageComponentType.UInt8 };
                return RprImageUtil.CreateImage(Context.Ptr, format, width, height, pixels);
            });
        }

        /// <summary>
        /// Returns the image for an in-memory source registered under this Id, or for this image
        /// file. Null when neither is known.
        /// </summary>
        public RprImage GetCachedImage(string path, ImageWrapType wrap)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            lock (Lock)
            {
                if (_cache.TryGetValue((path, wrap), out var image))
                {
                    return image;
                }

                if (_dataSources.TryGetValue(path, out var data))
                {
                    return GetImage(path, wrap, () => CreateImage(data));
                }
            }

            if (!File.Exists(path))
            {
                return null;
            }

            return GetImage(path, wrap);
        }

        private RprImage GetImage(string source, ImageWrapType wrap, Func<IntPtr> create)
        {
            lock (Lock)
            {
                if (source != null && _cache.TryGetValue((source, wrap), out var image))
                {
                    return image;
                }

                var ptr = IntPtr.Zero;
                try
                {
                    ptr = create();
                }
                catch (Exception e)
                {
                    Log.Error($"Unable to create image {source}", e);
                }

                image = new RprImage(ptr);
                if (!image.IsLoaded)
                {
                    return image;
                }

                image.SetWrap(wrap);
                _images.Add(image);

                if (source != null)
                {
                    _cache[(source, wrap)] = image;
                }

                return image;
            }
        }

        /// <summary>
        /// The component count follows from the array length, as width * height * components.
        /// The caller's array is copied before it is flipped.
        /// </summary>
        private IntPtr CreateImage(ImageData data)
        {
            var isHdr = data.ImageLdr == null;
            var length = isHdr ? data.ImageHdr.Length : data.ImageLdr.Length;
            var format = new ImageFormat
            {
                NumComponents = (uint)(length / (data.Width * data.Height)),
                Type = (uint)(isHdr ? ImageComponentType.Float32 : ImageComponentType.UInt8)
            };

            var pixels = new byte[isHdr ? length * 4 : length];
            Buffer.BlockCopy(isHdr ? (Array)data.ImageHdr : data.ImageLdr, 0, pixels, 0, pixels.Length);

            if (data.Invert)
            {
                var rowBytes = (uint)(pixels.Length / data.Height);
                RprImageUtil.InvertImageParallel(Environment.ProcessorCount, rowBytes, data.Height, 1, false, true, pixels, 1);
            }

            return RprImageUtil.CreateImage(Context.Ptr, format, data.Width, data.Height, pixels);
        }

        private static void LoadPixels(RprImage image, ImageData data)
        {
            var pixels = RprImageUtil.GetPixels(image.Ptr, out var format, out var desc);

            data.Width = desc.Width;
            data.Height = desc.Height;
            data.Channels = format.NumComponents;

            if (format.Type == (uint)ImageComponentType.Float32)
            {
                var hdr = new float[pixels.Length / 4];
                Buffer.BlockCopy(pixels, 0, hdr, 0, hdr.Length * 4);
                data.ImageHdr = hdr;
            }
            else
            {
                data.ImageLdr = pixels;
            }
        }
    }
}
