/*
 * Binds the rprsExport function in RprLoadStore64.dll, which writes a render context and scene to
 * an rprs file under the given name.
 */
using System;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Core
{
    public static class RprLoadStore
    {
        private const string DllName = "RprLoadStore64.dll";

        /// <summary>
        /// These are the type tags for custom export parameters: undefined, integer or float.
        /// </summary>
        public const Int32 RPRLOADSTORE_PARAMETER_TYPE_UNDEF = 0;
        public const Int32 RPRLOADSTORE_PARAMETER_TYPE_INT = 1;
        public const Int32 RPRLOADSTORE_PARAMETER_TYPE_FLOAT = 2;


        [System.Runtime.InteropServices.DllImport(DllName, EntryPoint = "rprsExport")]
        private static extern Int32 rprsExport(string rprsFileName, IntPtr context, IntPtr scene, Int32 extraCustomParam_int_number, string[] extraCustomParam_int_names, IntPtr extraCustomParam_int_values, Int32 extraCustomParam_float_number, string[] extraCustomParam_float_names, IntPtr extraCustomParam_float_values);


        public static Int32 Export(string filename, IntPtr context, IntPtr scene, Int32 extraCustomParam_int_number, string[] extraCustomParam_int_names, IntPtr extraCustomParam_int_values)
        {
            // Only integer custom parameters are forwarded; the float count is 0, with null names
            // and a zero pointer for the values. The native status code is returned unchanged.
            return rprsExport(filename, context, scene, extraCustomParam_int_number, extraCustomParam_int_names, extraCustomParam_int_values, 0, null, IntPtr.Zero);
        }
    }
}
