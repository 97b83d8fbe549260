/*
 * User control for render settings that builds its own RenderViewModel and a CommandBatcher over
 * the shared command service. Its Dispose releases both, the batcher first.
 */
using LANLETRA.ProRender.CADKit.UI.Controls;
using System.Windows.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    public partial class RenderView : UserControl
    {
        private RenderViewModel ViewModel => (RenderViewModel)DataContext;

        private CommandBatcher CommandBatcher { get; set; }
        
        public RenderView()
        {
            DataContext = new RenderViewModel(this, Api.CadKit.Data, Api.CadKit.Commands, Api.CadKit.Events);
            CommandBatcher = new CommandBatcher(this, Api.CadKit.Commands);

            InitializeComponent();
        }

        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }

    }
}
