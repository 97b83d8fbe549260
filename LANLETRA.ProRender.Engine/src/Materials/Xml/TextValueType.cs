/*
 * Value kinds that text values can hold, from None to Color.
 */
namespace LANLETRA.ProRender.Engine.Materials.Xml
{
    public enum TextValueType
    {
        None,
        String,
        StringPath,
        Float,
        Float4,
        Int,
        Bool,
        Color
    }
}
