/*
 * Code-behind for the resolution panel. It builds its view model and a CommandBatcher from CadKit
 * services before XAML loads. Dispose releases the batcher, then the view model.
 */
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;
using System.Windows.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// ResolutionView.xaml 的交互逻辑
    /// </summary>
    public partial class ResolutionView : UserControl
    {
        private ResolutionViewModel ViewModel => (ResolutionViewModel)DataContext;
        private CommandBatcher CommandBatcher { get; set; }

        public ResolutionView()
        {
            DataContext = new ResolutionViewModel(CadKit.Data, CadKit.Commands, CadKit.Events);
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
