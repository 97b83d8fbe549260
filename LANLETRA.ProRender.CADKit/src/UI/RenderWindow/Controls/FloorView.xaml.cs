/*
 * Code-behind for a floor panel: the constructor creates its view model and a command batcher from
 * the shared CadKit services, and Dispose releases both.
 */
using System.Windows.Controls;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    public partial class FloorView : UserControl
    {
        private FloorViewModel ViewModel => (FloorViewModel)DataContext;
        private CommandBatcher CommandBatcher { get; set; }

        /// <summary>
        /// Initializes a new instance of the FloorView class.
        /// </summary>
        public FloorView()
        {
            // Assigned before InitializeComponent so the markup's bindings find this view model
            // when it loads; the ViewModel property casts it back.
            DataContext = new FloorViewModel(CadKit.Data, CadKit.Commands, CadKit.Events);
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
