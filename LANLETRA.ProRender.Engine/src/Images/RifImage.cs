/*
 * Wraps a native filter image handle that is created from host data, OpenCL memory or an OpenGL
 * texture. Reads and writes map the image, copy floats and then unmap it.
 */
using LANLETRA.ProRender.Engine.Core.Rif;
using System;
using System.Runtime.InteropServices;
using static LANLETRA.ProRender.Engine.Core.Rif.Rif;

namespace LANLETRA.ProRender.Engine.Images
{
    public class RifImage : RifObject
    {
        private RifContext Context { get; set; }

        public RifImage(RifContext context)
        {
            Context = context;
        }

        public RifImage(RifContext context, ref RifImageDesc imgDesc, IntPtr data) : this(context)
        {
            CreateImage(context.Ptr, ref imgDesc, data, out _ptr);
        }

        /// <summary>
        /// Adopts a handle that the static factories have already created.
        /// </summary>
        private RifImage(RifContext context, IntPtr ptr) : this(context)
        {
            _ptr = ptr;
        }

        public void FromCl(ref RifImageDesc imgDesc, IntPtr data)
        {
            // Dispose runs before _ptr is overwritten with the new OpenCL image handle.
            Dispose();
            RifCL.CreateImageFromOpenClTexture(Context.Ptr, ref imgDesc, data, false, out _ptr);
        }

        /// <summary>
        /// Unlike FromCl, this returns a separate object and leaves any existing image alone.
        /// </summary>
        public static RifImage RifImageFromCl(RifContext context, ref RifImageDesc imgDesc, IntPtr data)
        {
            RifCL.CreateImageFromOpenClTexture(context.Ptr, ref imgDesc, data, false, out IntPtr ptr);
            return new RifImage(context, ptr);
        }

        /// <summary>
        /// Wraps an OpenGL texture in a new image without disposing any existing one.
        /// </summary>
        public static RifImage RifImageFromGL(RifContext context, uint target, int mipLevel, uint texture)
        {
            RifGL.ContextCreateImageFromOpenGlTexture(context.Ptr, target, mipLevel, texture, out IntPtr ptr);
            return new RifImage(context, ptr);
        }

        public IntPtr Map(MapType mapType)
        {
            ImageMap(Ptr, mapType, out IntPtr output);
            return output;
        }

        public void Unmap(IntPtr ptr)
        {
            ImageUnmap(Ptr, ptr);
        }

        /// <summary>
        /// size counts floats. They are copied from source starting at startIndex into the mapped
        /// image, and the image is unmapped after the copy.
        /// </summary>
        public void Write(float[] source, int startIndex, int size)
        {
            IntPtr p = Map(MapType.RIF_IMAGE_MAP_WRITE);
            Marshal.Copy(source, startIndex, p, size);
            Unmap(p);
        }

        /// <summary>
        /// Maps the image for reading and copies size floats into dest starting at index.
        /// </summary>
        public void Read(float[] dest, int index, int size)
        {
            IntPtr p = Map(MapType.RIF_IMAGE_MAP_READ);
            Marshal.Copy(p, dest, index, size);
            Unmap(p);
        }
    }
}
