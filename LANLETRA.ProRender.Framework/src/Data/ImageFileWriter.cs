/*
 * Four writer kinds with values 0 to 3, matching ImageFormat's first four values.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum ImageFileWriter
    {
        PNG = 0,

        BMP = 1,

        Jpeg = 2,

        TIFF = 3
    }
}
