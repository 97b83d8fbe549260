/*
 * Base for RIF handle wrappers. Derived constructors fill _ptr, and Dispose deletes a non-zero
 * handle, then zeroes it so a second Dispose does nothing.
 */
using System;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    public class RifObject : IDisposable
    {
        protected IntPtr _ptr = IntPtr.Zero;

        public virtual IntPtr Ptr
        {
            get
            {
                return this._ptr;
            }
        }
            
        public virtual void Dispose()
        {
            if (_ptr != IntPtr.Zero)
            {
                Rif.ObjectDelete(_ptr);
                _ptr = IntPtr.Zero;
            }
        }
    }
}
