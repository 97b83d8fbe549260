/*
 * Window that shows a running animation through AnimationDialogViewModel. It centres itself on its
 * screen when loaded, lets the view model refuse to close, and disposes the view model once
 * closed.
 */
using System.ComponentModel;
using System.Windows;
using LANLETRA.ProRender.CADKit.Animations;
using LANLETRA.ProRender.CADKit.UI.Utilities;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.UI.AnimationDialog
{
    public partial class AnimationDialogView : Window
    {
        private readonly AnimationDialogViewModel _viewModel;

        public AnimationDialogView(Animation animation, Window owner, IEventAggregator events)
        {
            // The DataContext is set before InitializeComponent, so the XAML bindings find the
            // view model from the start.
            DataContext = new AnimationDialogViewModel(this, animation, Api.CadKit.Data, Api.CadKit.Events);

            InitializeComponent();

            Icon = UiUtilities.ImageFromBitmap(Properties.Resources.ProRenderIcon);
            Owner = owner;

            _viewModel = (AnimationDialogViewModel) DataContext;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_viewModel.Close())
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Centres on the working area of the monitor that holds the window.
            var screen = WpfScreen.GetScreenFrom(this);
            UiUtilities.CenterWindow(this, screen.WorkingArea);
        }

        private void OnClosed(object sender, System.EventArgs e)
        {
            // Disposal waits until the window has really closed, after any refusal in OnClosing
            // has been settled.
            _viewModel.Dispose();
        }
    }
}
