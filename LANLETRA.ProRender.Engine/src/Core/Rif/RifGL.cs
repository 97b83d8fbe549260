/*
 * Declares P/Invoke bindings to the RadeonImageFilters library. One binding creates a RIF context
 * from an API version, device id and cache path; the other creates a RIF image from an OpenGL
 * texture target, mip level and texture id. The public wrappers forward their arguments unchanged,
 * pass each native status to Rif.Check and return the created handle through the out parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    public static class RifGL
    {
        private const string DllName = "RadeonImageFilters";

        [DllImport(DllName, EntryPoint = "rifCreateContextSharedWithOpenGl")]
        private static extern Rif.Status rifCreateContextSharedWithOpenGl(ulong api_version, int device_id, string cache_path, out IntPtr out_context);

        [DllImport(DllName, EntryPoint = "rifContextCreateImageFromOpenGlTexture")]
        private static extern Rif.Status rifContextCreateImageFromOpenGlTexture(IntPtr context, uint target, int miplevel, uint texture, out IntPtr out_image);

        public static void CreateContextSharedWithOpenGl(ulong api_version, int device_id, string cache_path, out IntPtr out_context)
        {
            Rif.Check(rifCreateContextSharedWithOpenGl(api_version, device_id, cache_path, out out_context));
        }

        public static void ContextCreateImageFromOpenGlTexture(IntPtr context, uint target, int miplevel, uint texture, out IntPtr out_image)
        {
            Rif.Check(rifContextCreateImageFromOpenGlTexture(context, target, miplevel, texture, out out_image));
        }
    }
}
