/*
 * Frame buffer kinds with explicit, contiguous values 0 to 14; Color is value 0 and so the default
 * of an unset field.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum FrameBufferType
    {
        Color = 0,

        Opacity = 1,

        Background = 2,

        Depth = 3,

        ShadowCatcher = 4,

        ReflectionCatcher = 5,

        ShadingNormal = 6,

        GeometricNormal = 7,

        DiffuseAlbedo = 8,

        ObjectGroupId = 9,

        OutputComposite = 10,

        AlphaComposite = 11,

        DepthComposite = 12,

        ObjectIdComposite = 13,

        BackgroundPrepass = 14
    }
}
