/*
 * Dialog for editing decals: it sets its owner and icon, forwards initialization to the view model
 * in its DataContext, and hides rather than closes so the same window can be shown again.
 */
using System.ComponentModel;
using System.Windows;
using LANLETRA.ProRender.CADKit.UI.Utilities;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    public partial class EditDecalsView
    {
        private EditDecalsViewModel ViewModel
        {
            get { return (EditDecalsViewModel)DataContext; }
        }

        public EditDecalsView(Window owner) : base()
        {
            InitializeComponent();

            Owner = owner;
            Icon = UiUtilities.ImageFromBitmap(Properties.Resources.ProRenderIcon);
        }

        internal void Initialize(DecalsViewModel parent, DecalsData decalsData, DecalViewModel selected)
        {
            // Calling this before the XAML sets DataContext leaves the view model null here.
            ViewModel.Initialize(parent, decalsData, selected);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps this window and its view model alive for reuse.
            e.Cancel = true;
            Hide();
        }
    }
}
