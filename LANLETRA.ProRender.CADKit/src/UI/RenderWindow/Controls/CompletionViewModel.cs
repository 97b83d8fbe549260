/*
 * View model for render completion settings: it offers the completion type choices, a
 * notify-on-completion flag stored in the registry, and an error flag for the auto-save path. The
 * flag is read from the registry at construction, written back when SetProperty reports a change,
 * and updated from GlobalDataChanged messages. The auto-save path is checked at construction and
 * whenever the model reports an AutoSavePath change or an unnamed property change. The save-file
 * command validates the chosen file before passing it to the model. Dispose detaches the model
 * handler attached in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Framework;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    class CompletionViewModel : ControlViewModel, IEventHandler<GlobalDataChanged>
    {

        #region Data Members

        private bool _notifyOnCompletion;

        #endregion

        #region Public Members

        public IList<CompletionType> CompletionTypes { get; }

        public bool NotifyOnCompletion
        {
            get { return _notifyOnCompletion; }
            set
            {
                // The registry is written only when the value actually changes; loading first and
                // writing the whole object back keeps the other stored GlobalData fields as they
                // were.
                if (SetProperty(ref _notifyOnCompletion, value))
                {
                    var data = GlobalData.LoadFromRegistry();
                    data.NotifyOnRenderCompletion = _notifyOnCompletion;
                    GlobalData.WriteToRegistry(data);
                }
            }
        }

        private bool _autoSavePathError;
        /// <summary>
        /// Determines if there's an error in writing to the path specified in the textbox
        /// </summary>
        public bool AutoSavePathError
        {
            get { return _autoSavePathError; }
            set { SetProperty(ref _autoSavePathError, value); }
        }

        public System.Windows.Input.ICommand SelectAutoSaveFileCommand
        {
            // Each read of this property builds a new DelegateCommand.
            get { return new DelegateCommand(SelectAutoSaveFile); }
        }

        public CompletionModel Model { get; private set; }

        #endregion

        #region Constructor / Dispose

        public CompletionViewModel(IDataService data, ICommandService commands, IEventAggregator events) : base(data, commands, events)
        {
            CompletionTypes = new List<CompletionType>();
            CompletionTypes.Add(CompletionType.Unlimited);
            CompletionTypes.Add(CompletionType.Time);
            CompletionTypes.Add(CompletionType.Iterations);

            // Assigned through the property, so a stored value of true differs from the default
            // false and is written back to the registry once.
            NotifyOnCompletion = GlobalData.LoadFromRegistry().NotifyOnRenderCompletion;

            // Model must be set before CheckAutoSavePath runs, because that check reads
            // Model.AutoSavePath.
            Model = data.GetModel<CompletionModel>();
            Model.PropertyChanged += OnModelPropertyChanged;

            CheckAutoSavePath();
        }

        public override void Dispose()
        {
            base.Dispose();

            // Removing the handler stops the model from holding a reference to this view model
            // after disposal.
            Model.PropertyChanged -= OnModelPropertyChanged;
        }

        #endregion

        #region Public Methods

        // Implementation of: IEventHandler<GlobalDataChanged>
        public void Handle(GlobalDataChanged message)
        {
            NotifyOnCompletion = message.Data.NotifyOnRenderCompletion;
        }

        #endregion

        #region Event Handlers

        public void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var propName = e.PropertyName;

            // Handle Auto Save File Path changes
            if (propName == null || propName == "AutoSavePath") {
                CheckAutoSavePath();
            }
        }

        #region ICommand Handlers

        private void SelectAutoSaveFile() {

            try {

                ImageFileUtility imageFileUtility = new ImageFileUtility();
                SaveFileDialog dialog = imageFileUtility.GetFileSaveDialog(Model.AutoSavePath, Model.AutoSaveImageFormatInfo);

                if (dialog.ShowDialog() != true) {
                    return;
                }

                // Set the file extension of the selected format
                ImageFormatInfo format = new ImageFormatsInfo().GetFormatForIndex(dialog.FilterIndex - 1);
                // Any extension typed by the user is replaced with the extension of the selected
                // format.
                string fileName = Path.ChangeExtension(dialog.FileName, format.Extension);
                // An invalid path throws here, so the model is left unchanged and the catch block
                // logs the error and shows it.
                AutoSaveData.ValidatePath(fileName);

                Model.SetAutoSaveFile(fileName, format.LongName, format.Extension, format.Flags, format.FileWriter);
            
            } catch (Exception ex) {
                Log.Debug($"SelectAutoSaveFile: Failure '{ex.Message}'.", true);
                MessageBox.Show(ex.Message);
            }
            
        }

        /// <summary>
        /// Validates the textbox for auto save path.
        /// NOTE: does not guarantee that the file exists. Sets an error for invalid characters.
        /// </summary>
        private void CheckAutoSavePath () {
            try {
                // An invalid path sets the error and returns early, so TestAutoSavePath is not
                // called. Otherwise, the error flag is the inverse of TestAutoSavePath's result.
                AutoSaveData.ValidatePath(Model.AutoSavePath);
            } catch {
                AutoSavePathError = true;
                return;
            }

            AutoSavePathError = !Model.TestAutoSavePath();
        }

        #endregion

        #endregion
    }
}
