/*
 * Material file kinds: None is 0 and AxF takes the implicit value 1.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum MaterialFileType
    {
        None = 0,
        AxF,
    }
}
