namespace LANLETRA.ProRender.Engine.Core
{
    using System;
    using System.Runtime.InteropServices;

    using static LANLETRA.ProRender.Engine.Core.Rif;

    /// <summary> RadeonImageFilter.dll import for OpenGL. </summary>
    public static class RifGL
    {
        // RIF OPENGL LIBRARY NAME
        const string DllName = "RadeonImageFilters64";

        /// <summary>
        /// The texture must already have storage before the call, since the image is created from
        /// it.
        /// </summary>
        [DllImport(DllName)]
        static extern Status rifContextCreateImageFromOpenGlTexture(IntPtr context, uint target, int miplevel, uint texture, out IntPtr out_image);

        /// <summary> Image from OpenGL texture. </summary>
        public static void CreateImageFromOpenGlTexture(IntPtr context, uint target, int miplevel, uint texture, out IntPtr out_image)
        {
            // Throws on failure, and then out_image should not be used.
            Check(rifContextCreateImageFromOpenGlTexture(context, target, miplevel, texture, out out_image));
        }
    }
}
