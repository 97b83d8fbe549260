/*
 * Owns a RIF context handle: one constructor creates a context on GPU device 0 with the OpenCL
 * backend and no cache path, and the other adopts a given handle.
 */
using LANLETRA.ProRender.Engine.Core.Rif;
using System;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    public class RifContext : RifObject
    {
        public RifContext()
        {
            Rif.CreateContext(Rif.RIF_API_VERSION, Rif.BackendType.RIF_BACKEND_API_OPENCL, Rif.ProcType.RIF_PROCESSOR_GPU, 0, null, out _ptr);
        }

        public RifContext(IntPtr ptr)
        {
            this._ptr = ptr;
        }
    }
}
