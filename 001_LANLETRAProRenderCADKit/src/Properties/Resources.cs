using System.Drawing;
using System.Resources;

namespace LANLETRA.ProRender.CADKit.Properties
{
    /// <summary>
    /// Resources of the CAD kit: the strings of Resources.resx (menu labels, undo/redo command
    /// names, enum descriptions, read through Localize) and the window icon.
    /// </summary>
    internal class Resources
    {
        private const string ResourcesName = "LANLETRA.ProRender.CADKit.Properties.Resources";
        private const string ProRenderIconName = "LANLETRA.ProRender.CADKit.Properties.ProRenderIcon.png";

        private static ResourceManager _resourceManager;

        /// <summary>
        /// The manager over Resources.resx; hand it to Localize.Initialize.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager(ResourcesName, typeof(Resources).Assembly);
                }

                return _resourceManager;
            }
        }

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
