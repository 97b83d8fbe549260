/*
 * Holds a native image filter of a chosen type created in a RIF context and sets named float or
 * image parameters on it. The parameter names go to the native library as given and are only
 * checked there.
 */
namespace LANLETRA.ProRender.Engine.FrameBuffers
{
    using LANLETRA.ProRender.Engine.Core;

    using static LANLETRA.ProRender.Engine.Core.Rif;

    public class RifFilter : RifObject
    {
        public RifFilter(RifContext context, ImageFilterType type)
        {
            CreateImageFilter(context.Ptr, type, out _ptr);
        }

        public void SetParameter1f(string name, float x)
        {
            ImageFilterSetParameter1f(Ptr, name, x);
        }

        public void SetParameterImage(string name, RifImage imgLibImage)
        {
            ImageFilterSetParameterImage(Ptr, name, imgLibImage.Ptr);
        }
    }
}
