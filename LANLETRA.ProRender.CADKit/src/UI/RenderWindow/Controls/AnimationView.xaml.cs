/*
 * Hosts the animation panel: it builds its AnimationViewModel from the shared CadKit services,
 * attaches a CommandBatcher so slider drags form single batches, and releases both in Dispose.
 */
using System.Windows;
using System.Windows.Controls;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.UI.Controls;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.Framework.Logging;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Interaction logic for AnimationView.xaml
    /// </summary>
    public partial class AnimationView : UserControl
    {
        private AnimationViewModel ViewModel
        {
            get
            {
                return (AnimationViewModel)this.DataContext;
            }
        }

        private CommandBatcher CommandBatcher { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnimationView" /> class.
        /// </summary>
        public AnimationView()
        {
            // The DataContext is set before InitializeComponent so the XAML bindings resolve
            // against the view model while the tree is built; Initialize runs only after the
            // controls exist.
            this.DataContext = new AnimationViewModel(this, CadKit.Renderer, CadKit.FrameBuffer, CadKit.Data, CadKit.Commands, CadKit.Events);
            CommandBatcher = new CommandBatcher(this, CadKit.Commands);
            InitializeComponent();
            ViewModel.Initialize();
        }

        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }
    }
}
