/*
 * Builds the environment settings panel. The constructor binds a new view model, fed from the
 * shared CadKit data, commands and events, as the DataContext, creates a command batcher, loads
 * the XAML and then initializes the view model. Dispose releases both helpers. Two handlers copy
 * an expander's enabled state onto the shader effect of the matching preview image.
 */
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.UI.Controls;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects;
using Newtonsoft.Json;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Drawing.Color;
using ListView = System.Windows.Controls.ListView;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Interaction logic for EnvironmentView.xaml
    /// </summary>
    public partial class EnvironmentView : UserControl
    {
        EnvironmentViewModel ViewModel
        {
            get
            {
                // A direct cast, so replacing DataContext with any other type makes this throw
                // InvalidCastException.
                return (EnvironmentViewModel)DataContext;
            }
        }

        CommandBatcher CommandBatcher { get; set; }

        public EnvironmentView()
        {
            // must set up view model before initializing components or the ui
            // doesn't get the right values
            DataContext = new EnvironmentViewModel(
                this,
                CadKit.Data,
                CadKit.Commands,
                CadKit.Events);
            
            CommandBatcher = new CommandBatcher(this, CadKit.Commands);

            InitializeComponent();

            // Runs after InitializeComponent, once the named XAML elements exist.
            ViewModel.Initialize();
        }

        /// <summary>
        /// Releases the batcher first, then the view model.
        /// </summary>
        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }

        private void EnvironmentPreviewDisableEnable(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Both the preview image and its effect may be absent, so a missing one is skipped
            // instead of failing.
            var effect = EnvironmentImagePreview?.Effect as EnvironmentPreviewEffect;
            if (effect != null)
                effect.IsEnabled = (sender as Expander).IsEnabled;
        }

        private void BackgroundPreviewDisableEnable(object sender, DependencyPropertyChangedEventArgs e)
        {
            var effect = BackgroundImagePreview?.Effect as BackgroundPreviewEffect;
            if (effect != null)
                effect.IsEnabled = (sender as Expander).IsEnabled;
        }
    }
}
