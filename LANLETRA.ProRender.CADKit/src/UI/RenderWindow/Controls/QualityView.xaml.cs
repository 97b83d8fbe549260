/*
 * Builds a view model and a command batcher for this control from Api.CadKit's data, commands and
 * events, and releases both together in Dispose.
 */
using LANLETRA.ProRender.CADKit.UI.Controls;
using System.Windows;
using System.Windows.Controls;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Interaction logic for QualityView.xaml
    /// </summary>
    public partial class QualityView : UserControl
    {
        private QualityViewModel ViewModel
        {
            // A hard cast, so it yields null when DataContext is null and throws if DataContext is
            // replaced by an object of another type.
            get { return (QualityViewModel)DataContext; }
        }

        private CommandBatcher CommandBatcher { get; set; }

        public QualityView()
        {
            // The view model is assigned before InitializeComponent, so bindings created while the
            // XAML loads already find it as their source.
            DataContext = new QualityViewModel(this, Api.CadKit.Data, Api.CadKit.Commands, Api.CadKit.Events);

            CommandBatcher = new CommandBatcher(this, Api.CadKit.Commands);

            InitializeComponent();
        }

        public void Dispose()
        {
            // The batcher is released before the view model.
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }
    }
}
