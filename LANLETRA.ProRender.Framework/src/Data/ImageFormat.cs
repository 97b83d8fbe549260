/*
 * Image formats 0 to 5; values 0 to 3 line up with ImageFileWriter, followed by Png64 and Tiff64.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum ImageFormat
    {
        Png = 0,

        Bmp = 1,

        Jpeg = 2,

        Tiff = 3,

        Png64 = 4,

        Tiff64 = 5
    }
}
