using System.Windows;
using LANLETRA.ProRender.CADKit.UI.Utilities;
using LANLETRA.ProRender.Framework.Config;

namespace LANLETRA.ProRender.CADKit.UI.AboutDialog
{
    /// <summary>
    /// Shows the product data of the configuration and one button per configured About link.
    /// </summary>
    public partial class AboutDialogView : Window
    {
        public AboutDialogView(Window owner, IConfig config)
        {
            // The configuration is bound directly: Product.* for the texts, About.Buttons for the
            // links.
            DataContext = config;

            InitializeComponent();

            Icon = UiUtilities.ImageFromBitmap(Properties.Resources.ProRenderIcon);
            Owner = owner;
        }

        private void OnLinkButtonClick(object sender, RoutedEventArgs e)
        {
            var target = (sender as FrameworkElement)?.Tag as string;
            if (target == null)
            {
                return;
            }

            UiUtilities.OpenUrlInBrowser(target);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
