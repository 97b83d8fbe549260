/*
 * Base wrapper that owns one native ProRender handle. Dispose deletes the handle once and zeroes
 * the pointer, so repeated calls do nothing.
 */
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public class RprObject : IRprObject, IDisposable
    {
        public virtual IntPtr Ptr
        {
            get { return _ptr; }
        }

        protected IntPtr _ptr = IntPtr.Zero;

        public virtual void Dispose()
        {
            if (_ptr == IntPtr.Zero) return;

            Rpr.ObjectDelete(ref _ptr);

            _ptr = IntPtr.Zero;
        }
    }
}
