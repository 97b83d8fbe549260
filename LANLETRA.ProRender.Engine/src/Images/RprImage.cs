using System;
using LANLETRA.ProRender.Engine.Core;
using static LANLETRA.ProRender.Engine.Core.Rpr;

namespace LANLETRA.ProRender.Engine.Images
{
    /// <summary>
    /// A native image handle. A zero handle is a valid object that is simply not loaded, so
    /// callers test IsLoaded rather than null. Disposing deletes the native image; wrappers made
    /// over an image that another owner keeps (RprEnvironmentMaterial) are never disposed.
    /// </summary>
    public class RprImage : RprObject, IRprImage
    {
        public RprImage(IntPtr nativeImage)
        {
            _ptr = nativeImage;
        }

        public bool IsLoaded => Ptr != IntPtr.Zero;

        /// <summary>
        /// Width and height are read from the native image, and are zero when nothing is loaded.
        /// </summary>
        public uint Width => IsLoaded ? GetDesc().Width : 0;

        public uint Height => IsLoaded ? GetDesc().Height : 0;

        public void SetWrap(ImageWrapType type)
        {
            ImageSetWrap(Ptr, type);
        }

        public void SetFilter(ImageFilterType type)
        {
            ImageSetFilter(Ptr, type);
        }

        private unsafe ImageDesc GetDesc()
        {
            ImageDesc desc;
            ImageGetInfo(Ptr, ImageInfo.DESC, sizeof(ImageDesc), (IntPtr)(&desc), out _);
            return desc;
        }
    }
}
