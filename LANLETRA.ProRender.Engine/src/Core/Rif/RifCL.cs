/*
 * Wraps two Radeon Image Filters native entry points that build a filter context and images on top
 * of existing OpenCL objects, passing each returned status to Rif.Check instead of handing it back
 * to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    public static class RifCL
    {
        /// <summary>
        /// Library name that the platform loader resolves for both imports below.
        /// </summary>
        private const string DllName = "RadeonImageFilters64";

        [DllImport(DllName, EntryPoint = "rifCreateContextFromOpenClContext")]
        private static extern Rif.Status rifCreateContextFromOpenClContext(UInt64 api_version, IntPtr context, IntPtr device, IntPtr queue, String cache_path, out IntPtr out_context);

        [DllImport(DllName, EntryPoint = "rifContextCreateImageFromOpenClMemory")]
        private static extern Rif.Status rifContextCreateImageFromOpenClMemory(IntPtr context, ref Rif.RifImageDesc image_desc, IntPtr mem, Boolean isImage, out IntPtr out_image);

        public static void CreateContextFromOpenClContext(UInt64 api_version, IntPtr context, IntPtr device, IntPtr queue, String cache_path, out IntPtr out_context)
        {
            Rif.Check(rifCreateContextFromOpenClContext(api_version, context, device, queue, cache_path, out out_context));
        }

        /// <summary>
        /// On return, out_image holds whatever handle the native call wrote, and image_desc is
        /// passed to that call by reference.
        /// </summary>
        public static void CreateImageFromOpenClTexture(IntPtr context, ref Rif.RifImageDesc image_desc, IntPtr mem, Boolean isImage, out IntPtr out_image)
        {
            Rif.Check(rifContextCreateImageFromOpenClMemory(context, ref image_desc, mem, isImage, out out_image));
        }
    }
}
