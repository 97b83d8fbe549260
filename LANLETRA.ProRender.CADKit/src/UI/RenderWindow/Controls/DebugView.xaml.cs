/*
 * Provides the debug panel: DebugView builds a DebugViewModel from the CadKit services, and the
 * view model turns button commands into confirmed actions on the DebugModel. Clearing the shader
 * cache first asks the user, then lets CheckRenderInProgress either abort or close the render
 * window, stops the renderer and deletes the cache folder. Deleting scene data is confirmed and
 * then published through the model. Picking a trace folder hands the chosen path to DebugModel,
 * which stores it in the registry and reapplies tracing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LANLETRA.ProRender.CADKit.Api;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.CADKit.UI.Controls;
using System;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// Interaction logic for DebugView.xaml
    /// </summary>
    public partial class DebugView : UserControl
    {
        private DebugViewModel ViewModel
        {
            get
            {
                return (DebugViewModel)DataContext;
            }
        }

        private CommandBatcher CommandBatcher { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DebugView"/> class.
        /// </summary>
        public DebugView()
        {
            // The view model is assigned before InitializeComponent so bindings find it when the
            // XAML loads.
            DataContext = new DebugViewModel(CadKit.Data, CadKit.Commands, CadKit.Events);
            CommandBatcher = new CommandBatcher(this, CadKit.Commands);
            InitializeComponent();
        }

        public void Dispose()
        {
            CommandBatcher.Dispose();
            ViewModel.Dispose();
        }
    }

    internal class DebugViewModel : ControlViewModel
    {
        public ICommand ClearShaderCacheCommand
        {
            get
            {
                // Each read of the property returns a new DelegateCommand; the command keeps no
                // state of its own.
                return new DelegateCommand(() =>
                {
                    ClearShaderCache();
                });
            }
        }

        public ICommand DeleteSceneDataCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    DeleteSceneData();
                });
            }
        }

        public ICommand SelectedRprTracePathCommand
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    SelectRprTracePath();
                });
            }
        }

        public DebugModel Model { get; private set; }

        public DebugViewModel(
            Data.IDataService data,
            Commands.ICommandService commands,
            Framework.Events.IEventAggregator events)
            : base(data, commands, events)
        {
            // Settings bound through Model take effect at once, since DebugModel's setters act on
            // each change.
            Model = data.GetModel<DebugModel>();
        }

        private void ClearShaderCache()
        {
            // No is the default button, so pressing Enter does not clear the cache.
            if (MessageBox.Show(
                "Are you sure you want to clear shader cache? This will have an impact on performance next time you render.", 
                "Radeon ProRender", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Question, 
                MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // True means a render is running and the user declined to stop it, so nothing is
                // cleared.
                if (CheckRenderInProgress("There is a render in progress. Do you want to stop rendering and continue with clearing the shader cache?"))
                {
                    return;
                }

                // Reached when no render was running or the user agreed to close the render
                // window; the renderer is stopped before the cache folder is deleted.
                CadKit.Renderer.Stop();

                Model.ClearShaderCache();
                MessageBox.Show("Shader cache has been successfully cleared", "Radeon ProRender");
            }
        }

        private void DeleteSceneData()
        {
            if (MessageBox.Show(
                "Are you sure you want to delete ProRender scene data? This will remove all ProRender data from the model, including post effects and decals.",
                 "Delete ProRender Scene Data",
                 MessageBoxButton.YesNo,
                 MessageBoxImage.Question,
                 MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                Model.DeleteSceneData();
            }
        }

        private void SelectRprTracePath()
        {
            try
            {
                // Create the folder browser and show a button for creating new folders.
                System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowser.Description = "Please select location where Radeon ProRender Trace files will be generated.";
                // The dialog starts at the current trace folder; on Cancel the path stays
                // unchanged.
                folderBrowser.SelectedPath = Model.RprTracePath;
                folderBrowser.ShowNewFolderButton = true;

                // Show the dialog to the user and let them pick a folder
                if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Model.RprTracePath = folderBrowser.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                // Any failure while showing the dialog or applying the path is reported in a
                // message box instead of escaping the command.
                MessageBox.Show(ex.Message, "Radeon ProRender", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true to abort, which happens only when a render is started and the user answers
        /// No (the default). Answering Yes closes the render window and returns false, as does the
        /// case with no render running.
        /// </summary>
        private bool CheckRenderInProgress(string message)
        {
            if (CadKit.Renderer.IsStarted)
            {
                if (MessageBox.Show(
                    message, 
                    "Radeon ProRender", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.Question, 
                    MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    Events.Publish(new CloseRenderWindow());

                    return false;
                }

                return true;
            }

            return false;
        }
    }
}
