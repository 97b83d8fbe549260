/*
 * Adds two library entry points that build on existing OpenCL objects. One creates a RIF context
 * from an OpenCL context, device and queue; the other wraps OpenCL memory as a RIF image described
 * by a RifImageDesc. Both report failures through Rif.Check.
 */
namespace LANLETRA.ProRender.Engine.Core
{
    using System;
    using System.Runtime.InteropServices;

    using static LANLETRA.ProRender.Engine.Core.Rif;

    /// <summary> OpenCL imports RadeonImageFilter.dll library. </summary>
    public static class RifCL
    {
        // RIF OPENCL LIBRARY NAME
        const string DllName = "RadeonImageFilters64";

        [DllImport(DllName)]
        static extern Status rifCreateContextFromOpenClContext(int api_version, IntPtr context, IntPtr device, IntPtr queue, string cache_path, out IntPtr out_context);

        [DllImport(DllName)]
        static extern Status rifContextCreateImageFromOpenClMemory(IntPtr context, ref RifImageDesc image_desc, IntPtr mem, bool isImage, out IntPtr out_image);
        
        public static void CreateContextFromOpenClContext(int api_version, IntPtr context, IntPtr device, IntPtr queue, string cache_path, out IntPtr out_context)
        {
            Check(rifCreateContextFromOpenClContext(api_version, context, device, queue, cache_path, out out_context));
        }

        /// <summary>
        /// isImage is forwarded unchanged; RifImage.RifImageFromCL passes false.
        /// </summary>
        public static void CreateImageFromOpenClTexture(IntPtr context, ref RifImageDesc image_desc, IntPtr mem, bool isImage, out IntPtr out_image)
        {
            Check(rifContextCreateImageFromOpenClMemory(context, ref image_desc, mem, isImage, out out_image));
        }
    }
}
