using System.Drawing;

namespace LANLETRA.ProRender.CADKit.Properties
{
    /// <summary>
    /// Resources of the CAD kit: the window icon. Its texts are the Framework's, read through
    /// Localize.
    /// </summary>
    internal class Resources
    {
        private const string ProRenderIconName = "LANLETRA.ProRender.CADKit.Properties.ProRenderIcon.png";

        /// <summary>
        /// A new bitmap on every read; the caller owns it.
        /// </summary>
        internal static Bitmap ProRenderIcon
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(ProRenderIconName))
                using (var bitmap = new Bitmap(stream))
                {
                    // GDI+ keeps reading from the stream a bitmap was made from, so a copy is
                    // returned.
                    return new Bitmap(bitmap);
                }
            }
        }
    }
}
