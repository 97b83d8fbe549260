/*
 * Wraps one native image filter handle, created against a RifContext, and forwards typed parameter
 * setters to the matching Rif calls using that handle.
 */
using System;
using LANLETRA.ProRender.Engine.Core.Rif;
using LANLETRA.ProRender.Engine.Images;

namespace LANLETRA.ProRender.Engine.Core.Rif
{
    public class RifFilter : RifObject
    {
        public RifFilter(RifContext context, Rif.ImageFilterType type)
        {
            // Writes the new handle straight into the base class's _ptr field, so Ptr is usable as
            // soon as the constructor returns.
            Rif.CreateImageFilter(context.Ptr, type, out this._ptr);
        }

        public void SetParameter1u(String name, int x)
        {
            Rif.ImageFilterSetParameter1u(this.Ptr, name, x);
        }

        public void SetParameter1f(String name, float x)
        {
            Rif.ImageFilterSetParameter1f(this.Ptr, name, x);
        }

        public void SetParameter3f(String name, float x, float y, float z)
        {
            Rif.ImageFilterSetParameter3f(this.Ptr, name, x, y, z);
        }

        public void SetParameter4f(String name, float x, float y, float z, float w)
        {
            Rif.ImageFilterSetParameter4f(this.Ptr, name, x, y, z, w);
        }

        public void SetParameterString(String name, String value)
        {
            Rif.ImageFilterSetParameterString(this.Ptr, name, value);
        }

        /// <summary>
        /// Passes only the image's handle, so a null image throws NullReferenceException before any
        /// native call is made.
        /// </summary>
        public void SetParameterImage(String name, RifImage image)
        {
            Rif.ImageFilterSetParameterImage(this.Ptr, name, image.Ptr);
        }
    }
}
