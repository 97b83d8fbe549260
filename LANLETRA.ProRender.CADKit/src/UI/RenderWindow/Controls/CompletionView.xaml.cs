/*
 * Gives this WPF control a CompletionViewModel as DataContext, built from the shared CadKit data,
 * commands and events, and a CommandBatcher for this control and those commands; Dispose releases
 * both.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Interaction logic for CompletionView.xaml
    /// </summary>
    public partial class CompletionView : UserControl
    {
        /// <summary>
        /// Hard cast, which throws if DataContext is later replaced by another type.
        /// </summary>
        CompletionViewModel ViewModel => (CompletionViewModel) DataContext;

        private CommandBatcher CommandBatcher { get; set; }

        public CompletionView()
        {
            // Set before InitializeComponent so XAML bindings resolve against the view model.
            DataContext = new CompletionViewModel(CadKit.Data, CadKit.Commands, CadKit.Events);
            CommandBatcher = new CommandBatcher(this, CadKit.Commands);

            InitializeComponent();
        }

        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }
    }
}
