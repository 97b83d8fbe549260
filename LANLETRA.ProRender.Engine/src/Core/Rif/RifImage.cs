/*
 * Wraps a native RIF image handle and caches its width, height, component count and type in
 * fields. Constructors, FromMemory and FromCl create the native image from a descriptor, a
 * constant color, frame buffer data or OpenCL memory, and refresh the cached fields.
 * CopyFramebuffer copies in place when a frame buffer's size and format still match and rebuilds
 * otherwise. Readers map the image, copy out with Marshal.Copy and unmap, treating type 3 as
 * floats and type 1 as bytes. Save turns the byte view into a bitmap file.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Bunkspeed.Common.Base;
using Bunkspeed.Common.Base.Types;
using static LANLETRA.ProRender.Engine.Core.Rif.Rif;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    /// <summary>
    /// An image in RIF
    /// </summary>
    public class RifImage : RifObject
    {
        /// <summary>
        /// Cached description of the native image, set each time a constructor or rebuild assigns
        /// _ptr; CopyFramebuffer compares these fields with the frame buffer to decide whether to
        /// rebuild.
        /// </summary>
        private uint _width;
        private uint _height;
        private uint _numComponents;
        /// <summary>
        /// Starts at 4 and stays so for images made by the protected constructors, which never set
        /// it.
        /// </summary>
        private uint _type = 4;

        /// <summary>
        /// C runtime memcpy, used by CopyFramebuffer to block-copy frame buffer bytes into mapped
        /// image memory without a managed array.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, UIntPtr count);

        /// <summary>
        /// Image width 
        /// </summary>
        public uint Width
        {
            get { return _width; }
        }

        /// <summary>
        /// Image height 
        /// </summary>
        public uint Height
        {
            get { return _height; }
        }

        /// <summary>
        /// Image num components
        /// </summary>
        public uint NumComponents
        {
            get { return _numComponents; }
        }

        public uint Type { get { return _type; } }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="context">The rif context</param>
        /// <exception cref="ArgumentNullException"></exception>
        protected RifImage(IRprContext context)
            : base(context)
        {
        }
        /// <summary>
        /// Adopts an existing native handle without querying it, so Width, Height and NumComponents
        /// stay zero and Type stays 4; RifImageFromCl builds images this way.
        /// </summary>
        protected RifImage(IRprContext context, IntPtr ptr)
            : base(context)
        {
            _ptr = ptr;
        }
        /// <summary>
        /// Create RifImage with specified parameters
        /// </summary>
        /// <param name="context">The rif context</param>
        /// <param name="width">Width</param>
        /// <param name="height">Height</param>
        /// <param name="type">Type format</param>
        /// <param name="numComponents">Components count</param>
        public RifImage(IRprContext context, uint width, uint height, uint type, uint numComponents)
            : base(context)
        {
            Rif.rif_image_desc desc = new Rif.rif_image_desc()
            {
                image_width = width,
                image_height = height,
                num_components = numComponents,
                type = type,
                image_depth = 0,
                image_row_pitch = 0,
                image_slice_pitch = 0
            };

            // IntPtr.Zero is passed as the source data. The cached fields are assigned only after
            // the native call.
            Rif.ContextCreateImage(context.RifContext.Ptr, desc, IntPtr.Zero, out _ptr);

            _width = width;
            _height = height;
            _numComponents = numComponents;
            _type = type;
        }

        /// <summary>
        /// Creates an image filled with one value per component, building the whole pixel buffer on
        /// the host first.
        /// </summary>
        public unsafe RifImage(IRprContext context, uint width, uint height, uint type, uint numComponents, float[] constantValue)
            : base(context)
        {
            Rif.rif_image_desc desc = new Rif.rif_image_desc()
            {
                image_width = width,
                image_height = height,
                num_components = numComponents,
                type = type,
                image_depth = 0,
                image_row_pitch = 0,
                image_slice_pitch = 0
            };

            // One float per component per pixel; for example 2×2 pixels with 4 components gives 16
            // floats. constantValue needs at least numComponents entries because component c reads
            // constantValue[c].
            float[] buffer = new float[width * height * numComponents];

            // Rows are filled in parallel and each row writes its own index range, so no locking
            // is needed. Pixel (x, y) starts at (y*width + x)*numComponents; for width 2 and 4
            // components, pixel (1, 1) starts at 12.
            Parallel.For(0, height, y =>
            {
                int offset = (int)(y * width);
                for (int x = 0; x < width; x++)
                {
                    int pixel = (int)((offset + x) * numComponents);
                    for (int c = 0; c < numComponents; c++)
                    {
                        buffer[pixel + c] = constantValue[c];
                    }
                }
            });

            // The buffer is pinned only for the native create call. A zero width, height or
            // component count leaves the buffer empty, and &buffer[0] then throws
            // IndexOutOfRangeException.
            fixed (float* ptr = &buffer[0])
            {
                Rif.ContextCreateImage(context.RifContext.Ptr, desc, new IntPtr(ptr), out _ptr);
            }

            _width = width;
            _height = height;
            _numComponents = numComponents;
            _type = type;

        }
        /// <summary>
        /// Create RifImage with RPR framebuffer data
        /// </summary>
        /// <param name="context">The rif context</param>
        /// <param name="fb">Framebuffer instance</param>
        public unsafe RifImage(IRprContext context, LANLETRA.ProRender.Engine.FrameBuffers.RprFrameBuffer fb)
            : base(context)
        {
            // Reads the resolved frame buffer's description and format first, so the RIF image
            // takes the same size, component count and type as the data it receives.
            IntPtr rprImage = fb.ResolvedPtr;

            Rpr.FrameBufferDesc desc = new Rpr.FrameBufferDesc();

            long written = 0;
            Rpr.FrameBufferGetInfo(rprImage, Rpr.FrameBuffer.DESC, (uint)sizeof(Rpr.FrameBufferDesc), new IntPtr(&desc), out written);

            Rpr.FramebufferFormat frameBufferFormat = new Rpr.FramebufferFormat();

            written = 0L;
            Rpr.FrameBufferGetInfo(rprImage, Rpr.FrameBuffer.FORMAT, (uint)sizeof(Rpr.FramebufferFormat), new IntPtr(&frameBufferFormat), out written);

            Rif.rif_image_desc imgDesc = new Rif.rif_image_desc()
            {
                image_width = desc.FbWidth,
                image_height = desc.FbHeight,
                num_components = frameBufferFormat.NumComponents,
                type = frameBufferFormat.Type,
                image_depth = 0,
                image_row_pitch = 0,
                image_slice_pitch = 0
            };
            long size = 0;
            long res = 0;


            // Two-call pattern: the first call, with a null buffer, reports the byte size; the
            // second fills an unmanaged block of that size.
            Rpr.FrameBufferGetInfo(rprImage, Rpr.FrameBuffer.DATA, 0, IntPtr.Zero, out size);

            // The size is narrowed to int for the allocation. The block is freed right after
            // ContextCreateImage returns.
            var data = Marshal.AllocHGlobal((int)size);

            Rpr.FrameBufferGetInfo(rprImage, Rpr.FrameBuffer.DATA, size, data, out res);

            Rif.ContextCreateImage(context.RifContext.Ptr, imgDesc, data, out _ptr);

            Marshal.FreeHGlobal(data);

            _width = imgDesc.image_width;
            _height = imgDesc.image_height;
            _numComponents = imgDesc.num_components;
            _type = imgDesc.type;
        }

        /// <summary>
        /// Keeps this image in step with a frame buffer. When the cached size, component count or
        /// type differ, it releases the old native image and creates a new one from the frame
        /// buffer data. Otherwise it maps the existing image for writing and copies the bytes in
        /// place. New images are created in the rifContext argument, not this object's Context.
        /// </summary>
        unsafe public void CopyFramebuffer(RifContext rifContext, LANLETRA.ProRender.Engine.FrameBuffers.RprFrameBuffer fb)
        {
            IntPtr rprFrameBuffer = fb.ResolvedPtr;

            Rpr.FrameBufferDesc desc = new Rpr.FrameBufferDesc();

            long written = 0;
            Rpr.FrameBufferGetInfo(rprFrameBuffer, Rpr.FrameBuffer.DESC, (uint)sizeof(Rpr.FrameBufferDesc), new IntPtr(&desc), out written);

            Rpr.FramebufferFormat frameBufferFormat = new Rpr.FramebufferFormat();

            written = 0L;
            Rpr.FrameBufferGetInfo(rprFrameBuffer, Rpr.FrameBuffer.FORMAT, (uint)sizeof(Rpr.FramebufferFormat), new IntPtr(&frameBufferFormat), out written);

            // For example, an 800×600 image whose frame buffer was resized to 1024×768 fails this
            // test and is rebuilt; an unchanged frame buffer goes on to the in-place copy.
            if (_width != desc.FbWidth || _height != desc.FbHeight || _numComponents != frameBufferFormat.NumComponents || _type != frameBufferFormat.Type)
            {
                // CleanResources is called before ContextCreateImage overwrites _ptr with the new
                // handle.
                CleanResources();
                Rif.rif_image_desc imgDesc = new Rif.rif_image_desc()
                {
                    image_width = desc.FbWidth,
                    image_height = desc.FbHeight,
                    num_components = frameBufferFormat.NumComponents,
                    type = frameBufferFormat.Type,
                    image_depth = 0,
                    image_row_pitch = 0,
                    image_slice_pitch = 0
                };
                long size = 0;
                long res = 0;

                Rpr.FrameBufferGetInfo(rprFrameBuffer, Rpr.FrameBuffer.DATA, 0, IntPtr.Zero, out size);

                var data = Marshal.AllocHGlobal((int)size);

                Rpr.FrameBufferGetInfo(rprFrameBuffer, Rpr.FrameBuffer.DATA, size, data, out res);

                Rif.ContextCreateImage(rifContext.Ptr, imgDesc, data, out _ptr);

                Marshal.FreeHGlobal(data);

                _width = imgDesc.image_width;
                _height = imgDesc.image_height;
                _numComponents = imgDesc.num_components;
                _type = imgDesc.type;
                // The new image was created with the data already, so the map-and-copy path is
                // skipped.
                return;
            }
            long size1 = 0;
            long res1 = 0;


            Rpr.FrameBufferGetInfo(rprFrameBuffer, Rpr.FrameBuffer.DATA, 0, IntPtr.Zero, out size1);

            var data1 = Marshal.AllocHGlobal((int)size1);

            Rpr.FrameBufferGetInfo(rprFrameBuffer, Rpr.FrameBuffer.DATA, size1, data1, out res1);

            var ptr = IntPtr.Zero;

            // memcpy copies size1 bytes into the mapped image. The size and format check above
            // keeps that byte count matched to the existing image. If mapping yields a null
            // pointer, the copy is skipped but the temporary block is still freed.
            ImageMap(_ptr, ImageMapType.IMAGE_MAP_WRITE, out ptr);

            if (ptr != IntPtr.Zero)
            {
                memcpy(ptr, data1, (UIntPtr)(ulong)size1);
                ImageUnmap(_ptr, ptr);
            }

            Marshal.FreeHGlobal(data1);
        }

        /// <summary>
        /// Queries the native description rather than the cached fields, so the count is what RIF
        /// reports: width*height*components floats, e.g. 4×2×4 = 32. If mapping returns null, the
        /// array comes back zero-filled.
        /// </summary>
        private unsafe float[] GetBuffer128()
        {
            long size = 0;

            Rif.rif_image_desc imgDesc = new Rif.rif_image_desc();

            ImageGetInfo(_ptr, ImageDesc.IMAGE_DESC, (uint)sizeof(Rif.rif_image_desc), new IntPtr(&imgDesc), out size);

            size = imgDesc.image_width * imgDesc.image_height * imgDesc.num_components;

            float[] fb128 = new float[size];

            IntPtr data = IntPtr.Zero;
            ImageMap(_ptr, ImageMapType.IMAGE_MAP_READ, out data);

            if (data != IntPtr.Zero)
            {
                Marshal.Copy(data, fb128, 0, (int)size);
                ImageUnmap(_ptr, data);
            }
            return fb128;
        }

        /// <summary>
        /// Get 128 bpp buffer
        /// </summary>
        /// <returns></returns>
        private unsafe void GetBuffer128(float[] fb128)
        {
            // Same read as the parameterless overload but into the caller's array, which needs at
            // least width*height*components floats or Marshal.Copy throws.
            long size = 0;

            Rif.rif_image_desc imgDesc = new Rif.rif_image_desc();

            ImageGetInfo(_ptr, ImageDesc.IMAGE_DESC, (uint)sizeof(Rif.rif_image_desc), new IntPtr(&imgDesc), out size);

            size = imgDesc.image_width * imgDesc.image_height * imgDesc.num_components;

            IntPtr data = IntPtr.Zero;
            ImageMap(_ptr, ImageMapType.IMAGE_MAP_READ, out data);

            if (data != IntPtr.Zero)
            {
                Marshal.Copy(data, fb128, 0, (int)size);
                ImageUnmap(_ptr, data);
            }
        }

        /// <summary>
        /// Get 32 bpp buffer
        /// </summary>
        /// <returns></returns>
        private unsafe byte[] GetBuffer32()
        {
            // Copies width*height*components bytes, one per component; a failed map returns a
            // zero-filled array.
            long size = 0;

            Rif.rif_image_desc imgDesc = new Rif.rif_image_desc();

            ImageGetInfo(_ptr, ImageDesc.IMAGE_DESC, (uint)sizeof(Rif.rif_image_desc), new IntPtr(&imgDesc), out size);

            size = imgDesc.image_width * imgDesc.image_height * imgDesc.num_components;

            byte[] fb32 = new byte[size];

            IntPtr data = IntPtr.Zero;
            ImageMap(_ptr, ImageMapType.IMAGE_MAP_READ, out data);

            if (data != IntPtr.Zero)
            {
                Marshal.Copy(data, fb32, 0, (int)size);
                ImageUnmap(_ptr, data);
            }
            return fb32;
        }


        /// <summary>
        /// Fills res with the image as floats. res is kept when its length already equals
        /// width*height*components and reallocated otherwise. Type 3 data is copied directly. Type
        /// 1 bytes are widened to floats with their values unchanged (0..255), always into a
        /// freshly assigned array. A zero handle leaves res untouched.
        /// </summary>
        public unsafe void GetBuffer128bpp(ref float[] res)
        {
            if (_ptr != IntPtr.Zero)
            {
                Rif.rif_image_desc rifDesc = new Rif.rif_image_desc();

                float[] result;

                long size = 0L;
                Rif.rif_image_desc data = new Rif.rif_image_desc();

                ImageGetInfo(_ptr, ImageDesc.IMAGE_DESC, (uint)sizeof(Rif.rif_image_desc), new IntPtr(&data), out size);
                rifDesc = data;

                if (res == null || res.Length != rifDesc.image_height * rifDesc.image_width * rifDesc.num_components)
                {
                    res = new float[rifDesc.image_height * rifDesc.image_width * rifDesc.num_components];
                }

                if (rifDesc.type == 3)
                {
                    GetBuffer128(res);
                }
                else if (rifDesc.type == 1)
                {
                    var fb32 = GetBuffer32();
                    res = new float[rifDesc.image_height * rifDesc.image_width * rifDesc.num_components];
                    // The lambda uses result, a local copy of the reference, because C# does not
                    // allow a ref parameter inside a lambda.
                    result = res;
                    Parallel.For(0, rifDesc.image_height, y =>
                    {
                        // offset is the start of row y, and pixel is the position within that row;
                        // row 2 of a 10-wide, 4-component image starts at 80.
                        uint offset = (uint)y * rifDesc.image_width * rifDesc.num_components;
                        for (uint x = 0; x < rifDesc.image_width; x++)
                        {
                            uint pixel = x * rifDesc.num_components;
                            for (int c = 0; c < rifDesc.num_components; c++)
                            {
                                result[offset + pixel + c] = fb32[offset + pixel + c];
                            }
                        }
                    });
                }
            }
        }


        /// <summary>
        /// Get buffer in 128 bpp format
        /// </summary>
        /// <returns></returns>

        public unsafe float[] GetBuffer128bpp()
        {
            // Returns null when there is no native image or its type is neither 3 nor 1; type 1
            // bytes become floats without scaling.
            Rif.rif_image_desc rifDesc = new Rif.rif_image_desc();
            float[] res = null;
            if (_ptr != IntPtr.Zero)
            {
                long size = 0;
                Rif.rif_image_desc data = new Rif.rif_image_desc();

                ImageGetInfo(_ptr, ImageDesc.IMAGE_DESC, (uint)sizeof(Rif.rif_image_desc), new IntPtr(&data), out size);
                rifDesc = data;

                if (rifDesc.type == 3)
                {
                    res = GetBuffer128();

                }
                else if (rifDesc.type == 1)
                {
                    var fb32 = GetBuffer32();
                    res = new float[rifDesc.image_height * rifDesc.image_width * rifDesc.num_components];
                    Parallel.For(0, rifDesc.image_height, y =>
                    {
                        uint offset = (uint)y * rifDesc.image_width * rifDesc.num_components;
                        for (uint x = 0; x < rifDesc.image_width; x++)
                        {
                            uint pixel = x * rifDesc.num_components;
                            for (int c = 0; c < rifDesc.num_components; c++)
                            {
                                res[offset + pixel + c] = fb32[offset + pixel + c];
                            }
                        }
                    });

                }


            }
            return res;
        }

        /// <summary>
        /// Return the result in 32 bits Format
        /// </summary>
        /// <param name="convert">BGI Convert usage</param>
        /// <param name="yflip">Y inversion usage</param>
        /// <returns></returns>
        public unsafe byte[] GetBuffer32bpp(bool convert = false, bool yflip = false)
        {
            // Returns null when there is no handle or the type is neither 1 nor 3. Type 1 bytes
            // are returned as read, so convert and yflip only affect type 3 images.
            Rif.rif_image_desc rifDesc = new Rif.rif_image_desc();
            byte[] res = null;
            if (_ptr != IntPtr.Zero)
            {
                long size = 0;
                Rif.rif_image_desc data = new Rif.rif_image_desc();

                ImageGetInfo(_ptr, ImageDesc.IMAGE_DESC, (uint)sizeof(Rif.rif_image_desc), new IntPtr(&data), out size);
                rifDesc = data;

                if (rifDesc.type == 1)
                {
                    res = GetBuffer32();

                }
                else if (rifDesc.type == 3)
                {

                    var fb128 = GetBuffer128();
                    res = new byte[rifDesc.image_height * rifDesc.image_width * rifDesc.num_components];
                    Parallel.For(0, rifDesc.image_height, y =>
                    {
                        uint offset = (uint)y * rifDesc.image_width * rifDesc.num_components;
                        // yb is the destination row. With yflip, source row y lands in row
                        // height-1-y, so row 0 of a 600-row image goes to row 599.
                        uint yb = (uint)((yflip) ? (rifDesc.image_height - 1 - y) : y) * rifDesc.image_width * rifDesc.num_components;
                        for (uint x = 0; x < rifDesc.image_width; x++)
                        {
                            uint pixel = x * rifDesc.num_components;
                            for (int c = 0; c < rifDesc.num_components; c++)
                            {
                                // With convert, 0..1 floats are scaled to 0..255; results are
                                // clamped to 0..255 before the cast.
                                res[yb + pixel + c] = (byte)Math.Max(0f, Math.Min(255f, fb128[offset + pixel + c] * (convert ? 255 : 1)));
                            }
                        }
                    });


                }
            }
            return res;

        }

        /// <summary>
        /// Save the image
        /// </summary>
        /// <param name="path">The target to save</param>
        public void Save(string path, bool invert = false)
        {
            // Asks for scaled, clamped bytes so float images come out in 0..255; invert flips the
            // rows through yflip.
            byte[] data = GetBuffer32bpp(true, invert);

            // Three-component data is widened to four bytes per pixel in BGR order.
            if (NumComponents == 3)
            {
                byte[] expanded = new byte[Width * Height * 4];
                for (uint p = 0; p < Width * Height; ++p)
                {
                    // An RGB pixel 10, 20, 30 becomes the bytes 30, 20, 10, 255.
                    expanded[p * 4] = data[p * 3 + 2];
                    expanded[p * 4 + 1] = data[p * 3 + 1];
                    expanded[p * 4 + 2] = data[p * 3];
                    expanded[p * 4 + 3] = 255;
                }
                data = expanded;
            }

            // Four-component pixels swap their first and third bytes in place, so R,G,B,A becomes
            // B,G,R,A. Widened three-component data skips this branch because NumComponents is
            // still 3 and its bytes are already BGR.
            if (NumComponents == 4)
            {
                Parallel.For(0, Height, y =>
                {
                    uint offset = (uint)y * Width * NumComponents;
                    // Each row gets its own scratch array, so parallel rows share no state.
                    byte[] x = new byte[4];
                    for (uint i = 0; i < Width; ++i)
                    {
                        uint index = i * NumComponents;

                        x[0] = data[offset + index];
                        x[1] = data[offset + index + 1];
                        x[2] = data[offset + index + 2];
                        x[3] = data[offset + index + 3];

                        data[offset + index] = x[2];
                        data[offset + index + 1] = x[1];
                        data[offset + index + 2] = x[0];
                        data[offset + index + 3] = x[3];
                    }
                });
            }

            uint w = Width;
            int h = (int)Height;
            // The stride assumes 4 bytes per pixel; three-component data was widened above.
            int stride = (int)(w * 4);

            // Pins data so its address stays fixed while the Bitmap built on that pointer uses it;
            // the handle is freed only after the bitmaps are disposed.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // Format32bppRgb ignores the fourth byte of each pixel, so alpha does not reach
                // the file.
                using (Bitmap image = new Bitmap((int)w, h, stride, System.Drawing.Imaging.PixelFormat.Format32bppRgb, handle.AddrOfPinnedObject()))
                {
                    using (Bitmap copy = new Bitmap(image.Width, image.Height))
                    {
                        using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(copy))
                        {
                            gr.DrawImage(image, new System.Drawing.Point(0, 0));
                            image.Save(path);
                        }
                    }
                }
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Setup the rif image from memory
        /// </summary>
        /// <param name="imgDesc">The rif image desc</param>
        public void FromMemory(ref Rif.rif_image_desc imgDesc)
        {
            // Releases any current native image, then creates one from the descriptor with no
            // source data and caches its dimensions. Callers fill it afterwards through mapping,
            // as RifFrameBufferImage does.
            CleanResources();

            Rif.ContextCreateImage(Context.RifContext.Ptr, imgDesc, IntPtr.Zero, out _ptr);

            _width = imgDesc.image_width;
            _height = imgDesc.image_height;
            _numComponents = imgDesc.num_components;
            _type = imgDesc.type;
        }

        /// <summary>
        /// Setup the rif image from GPU memory
        /// </summary>
        /// <param name="imgDesc">The rif image desc</param>
        /// <param name="data">The GL data</param>
        public void FromCl(ref Rif.rif_image_desc imgDesc, IntPtr data)
        {
            // Releases any current native image, then creates one over the OpenCL memory handle in
            // data, passing false where RifImageFromCl passes true.
            CleanResources();

            RifCL.CreateImageFromOpenClTexture(Context.RifContext.Ptr, ref imgDesc, data, false, out _ptr);

            _width = imgDesc.image_width;
            _height = imgDesc.image_height;
            _numComponents = imgDesc.num_components;
            _type = imgDesc.type;
        }

        /// <summary>
        /// Builds the result through the handle-adopting constructor, so its cached Width, Height
        /// and NumComponents are not filled from imgDesc.
        /// </summary>
        public static RifImage RifImageFromCl(IRprContext context, ref Rif.rif_image_desc imgDesc, IntPtr data)
        {
            IntPtr ptr;
            RifCL.CreateImageFromOpenClTexture(context.RifContext.Ptr, ref imgDesc, data, true, out ptr);

            RifImage img = new RifImage(context, ptr);

            return img;
        }

        /// <summary>
        /// Returns the raw pointer from ImageMap; each Map is paired with an Unmap on the same
        /// pointer, as Write and Read do.
        /// </summary>
        public IntPtr Map(ImageMapType mapType)
        {
            IntPtr data;
            ImageMap(Ptr, mapType, out data);
            return data;
        }

        public void Unmap(IntPtr ptr)
        {
            ImageUnmap(Ptr, ptr);
        }

        /// <summary>
        /// size counts floats, not bytes, and startIndex indexes source. Marshal.Copy throws if
        /// startIndex+size exceeds source.Length, and the caller keeps size within the image's
        /// float count.
        /// </summary>
        public void Write(float[] source, int startIndex, int size)
        {
            IntPtr raw = Map(ImageMapType.IMAGE_MAP_WRITE);

            Marshal.Copy(source, startIndex, raw, size);

            Unmap(raw);
        }

        /// <summary>
        /// Mirrors Write: size floats are copied from the mapped image into dest starting at index,
        /// and dest needs room for them.
        /// </summary>
        public void Read(float[] dest, int index, int size)
        {
            IntPtr raw = Map(ImageMapType.IMAGE_MAP_READ);

            Marshal.Copy(raw, dest, index, size);

            Unmap(raw);
        }
    }
}
