/*
 * Holds a native RIF context handle, either created for the OpenCL backend on GPU device 0 with no
 * cache path, or adopted from an existing pointer.
 */
namespace LANLETRA.ProRender.Engine.Core
{
    using System;

    using static Rif;

    public class RifContext : RifObject {
        /// <summary> 
        /// Constructor.
        /// </summary>
        public RifContext() {
            CreateContext(RIF_API_VERSION, BackendType.RIF_BACKEND_API_OPENCL, ProcType.RIF_PROCESSOR_GPU, 0, null, out _ptr);
        }

        public RifContext(IntPtr ptr) {
            _ptr = ptr;
        }
    }
}
