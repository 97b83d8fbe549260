/*
 * Wraps a native RIF image handle made from a descriptor and data pointer, from an OpenGL texture,
 * or from OpenCL memory. The factories get the handle from the static wrappers and adopt it
 * through the private constructor. Upload and Download move float data by mapping the image,
 * copying with Marshal.Copy, then unmapping.
 */
namespace LANLETRA.ProRender.Engine.Core
{
    using System;
    using System.Runtime.InteropServices;

    using static Rif;

    public class RifImage : RifObject
    {
        /// <summary>
        /// Constructir.
        /// </summary>
        public RifImage(RifContext context, ref RifImageDesc imgDesc, IntPtr data) { 
            CreateImage(context.Ptr, ref imgDesc, data, out _ptr); 
        }

        /// <summary>
        /// Constructir.
        /// </summary>
        private RifImage(IntPtr ptr) { 
            _ptr = ptr; 
        }

        /// <summary>
        /// Radeon ImageFilter Library method to create input/output compatible image from given OpenGL texture.
        /// </summary>
        public static RifImage RifImageFromGL(RifContext context, uint target, int miplevel, uint texture) {
            IntPtr image;
            RifGL.CreateImageFromOpenGlTexture(context.Ptr, target, miplevel, texture, out image);
            return new RifImage(image);
        }

        public static RifImage RifImageFromCL(RifContext context, ref RifImageDesc imgDesc, IntPtr data) { 
            IntPtr image;
            RifCL.CreateImageFromOpenClTexture(context.Ptr, ref imgDesc, data, false, out image); 
            return new RifImage(image); 
        }

        public IntPtr Map(MapType mapType) {
            IntPtr data;
            ImageMap(Ptr, mapType, out data);
            return data;
        }

        public void Unmap(IntPtr ptr) {
            ImageUnmap(Ptr, ptr);
        }

        /// <summary>
        /// Here size counts floats, not bytes: a 2x2 RGBA image needs size 16 taken from source at
        /// startIndex, and the mapped region must hold that many floats.
        /// </summary>
        public void Upload(float[] source, int startIndex, int size) {
            var data = Map(MapType.RIF_IMAGE_MAP_WRITE);
            Marshal.Copy(source, startIndex, data, size);
            Unmap(data);
        }

        public void Download(float[] dest, int index, int size) {
            var data = Map(MapType.RIF_IMAGE_MAP_READ);
            Marshal.Copy(data, dest, index, size);
            Unmap(data);
        }
    }
}
