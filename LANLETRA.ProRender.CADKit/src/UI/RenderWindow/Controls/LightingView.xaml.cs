/*
 * Gives this WPF control a LightingViewModel as DataContext, built from the CadKit data, commands
 * and events, and a CommandBatcher for this control and those commands.
 */
using System.Windows;
using System.Windows.Controls;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Interaction logic for LightingView.xaml
    /// </summary>
    public partial class LightingView : UserControl
    {
        LightingViewModel ViewModel => (LightingViewModel) DataContext;

        private CommandBatcher CommandBatcher { get; set; }

        public LightingView()
        {
            // The view model is assigned before InitializeComponent so bindings in the XAML find
            // it.
            DataContext = new LightingViewModel(CadKit.Data, CadKit.Commands, CadKit.Events);
            CommandBatcher = new CommandBatcher(this, CadKit.Commands);

            InitializeComponent();
        }

        /// <summary>
        /// WPF never calls this for a UserControl, so the owner must call it; the batcher is
        /// released before the view model.
        /// </summary>
        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }
    }
}
