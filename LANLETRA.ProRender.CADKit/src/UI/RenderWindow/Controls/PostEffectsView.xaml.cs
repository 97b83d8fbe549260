using System.Windows.Controls;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Interaction logic for PostEffectsView.xaml
    /// </summary>
    public partial class PostEffectsView : UserControl
    {
        private PostEffectsViewModel ViewModel => (PostEffectsViewModel)DataContext;

        private CommandBatcher CommandBatcher { get; set; }

        public PostEffectsView()
        {
            // Set before InitializeComponent so XAML bindings resolve against this view model.
            DataContext = new PostEffectsViewModel(CadKit.Data, CadKit.Commands, CadKit.Events);
            CommandBatcher = new CommandBatcher(this, CadKit.Commands);

            InitializeComponent();
        }

        /// <summary>
        /// The owner (RightPanelView) must call this to detach the view model.
        /// </summary>
        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }
    }
}
