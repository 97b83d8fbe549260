/*
 * Base for disposable wrappers that expose a native handle through Ptr.
 */
using System;

namespace LANLETRA.ProRender.Engine.Core
{
    public interface IRprObject : IDisposable
    {
        IntPtr Ptr { get; }
    }
}
