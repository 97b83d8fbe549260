/*
 * Owns a native handle in _ptr; Dispose passes it to Rif.ObjectDelete and then zeroes it, so Ptr
 * reads zero afterwards.
 */
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RifObject : IDisposable
    {
        protected IntPtr _ptr = IntPtr.Zero;

        public virtual IntPtr Ptr { get { return _ptr; } }

        public virtual void Dispose()
        {
            Rif.ObjectDelete(_ptr);
            _ptr = IntPtr.Zero;
        }
    }
}
