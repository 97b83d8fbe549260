namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Windows;
    using System.Windows.Input;
    using Animations;
    using Commands;
    using Data;
    using Data.Scene;
    using Engine.Cameras;
    using Engine.Core;
    using Framework.Data;
    using Framework.Events;
    using Framework.Logging;
    using Framework.Maths;
    using Framework.Utilities;
    using Microsoft.Win32;
    using Mvvm;
    using Mvvm.Converters;
    using Render;
    using AnimationDialog;
    using Utilities;

    /// <summary>
    /// View model class for animations.
    /// </summary>
    internal class AnimationViewModel
        : ControlViewModel
        , IEventHandler<RprCameraChanged>
        , IEventHandler<UnitsChanged>
    {
        #region Properties

        /// <summary>
        /// view ref
        /// </summary>
        private AnimationView _view;

        /// <summary>
        /// Gets the list of completion types.
        /// </summary>
        public IList<FrameCompletionType> FrameCompletionTypes { get; }

        /// <summary>
        /// Gets the list of turntable types.
        /// </summary>
        public IList<TurntableType> TurntableTypes { get; }

        /// <summary>
        /// Current state of output path
        /// </summary>
        private bool _outputPathError;
        /// <summary>
        /// CheckOutputPath sets this true only for a non-empty path that fails validation or the
        /// write test.
        /// </summary>
        public bool OutputPathError
        {
            get { return _outputPathError; }
            set { this.SetProperty(ref _outputPathError, value); }
        }

        /// <summary>
        /// Model units.
        /// </summary>
        private UnitsData _units;

        /// <summary>
        /// Current state of output path.
        /// </summary>
        private bool _outputPathValid;
        /// <summary>
        /// This is false whenever the path is empty, fails validation or cannot be written.
        /// </summary>
        public bool OutputPathValid
        {
            get { return _outputPathValid; }
            set { this.SetProperty(ref _outputPathValid, value); }
        }

        /// <summary>
        /// Gets model units.
        /// </summary>
        public UnitsData Units
        {
            get { return _units;  }
            set
            {
                // The shared converter resource only gets the new units when the value actually
                // changed. FindResource throws if the view declares no UnitsConverter resource,
                // and _view must already be set.
                if (this.SetProperty(ref _units, value))
                {
                    ((UnitsConverter)_view.FindResource("UnitsConverter")).Units = _units;
                }
            }
        }

        /// <summary>
        /// Gets the command invoked when the user selects the output path.
        /// </summary>
        public ICommand SelectOutputPathCommand
        {
            // A new command instance is created on each read, and bindings normally read it once.
            get { return new DelegateCommand(this.SelectOutputPath); }
        }

        /// <summary>
        /// Gets the command invoked when the user starts a render.
        /// </summary>
        public ICommand StartRenderCommand
        {
            get { return new DelegateCommand(this.StartRender); }
        }

        /// <summary>
        /// Gets the command invoked when the user wants to preview the start camera.
        /// </summary>
        public ICommand PreviewStartCommand
        {
            get { return new DelegateCommand(this.PreviewStart); }
        }

        /// <summary>
        /// Gets the command invoked when the user wants to preview the end camera.
        /// </summary>
        public ICommand PreviewEndCommand
        {
            get { return new DelegateCommand(this.PreviewEnd); }
        }

        /// <summary>
        /// Gets the model.
        /// </summary>
        public AnimationModel Model { get; }

        /// <summary>
        /// Gets the renderer.
        /// </summary>
        private RprRenderer Renderer { get; }

        /// <summary>
        /// Gets the frame buffer.
        /// </summary>
        private FrameBuffer FrameBuffer { get; }

        /// <summary>
        /// Gets the active model data.
        /// </summary>
        private ModelData ModelData
        {
            // This can be null when no model is active. PreviewTurntable reads the same value and
            // falls back to an empty bounding box in that case.
            get { return this.Data.IntermediateData.ActiveModelData; }
        }

        /// <summary>
        /// Gets the camera.
        /// </summary>
        private RprOrbitCamera Camera
        {
            // This is read through the renderer each time, so it follows whatever orbit camera the
            // camera system currently holds.
            get { return this.Renderer.Systems.Cameras.OrbitCamera; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AnimationViewModel" /> class.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="renderer">The renderer.</param>
        /// <param name="frameBuffer">The frame buffer.</param>
        /// <param name="data">The data service instance.</param>
        /// <param name="commands">The command service instance.</param>
        /// <param name="events">The event aggregator.</param>
        public AnimationViewModel(AnimationView view, RprRenderer renderer, FrameBuffer frameBuffer, IDataService data, ICommandService commands, IEventAggregator events)
            : base(data, commands, events)
        {
            /// set local refs
            this._view = view;
            // Renderer must be assigned before InitializeTurntableCameraDistance below, which
            // reads the orbit camera through it.
            this.Renderer = renderer;
            this.FrameBuffer = frameBuffer;

            /// init lists
            this.FrameCompletionTypes = new List<FrameCompletionType> { FrameCompletionType.Time, FrameCompletionType.Iterations };
            this.TurntableTypes = new List<TurntableType> { TurntableType.RotateCamera, TurntableType.RotateModel };

            /// setup model/descriptor
            this.Model = data.GetModel<AnimationModel>();
            // This handler is removed again in Dispose. While subscribed, the model holds a
            // reference to this view model and keeps calling CheckOutputPath.
            this.Model.PropertyChanged += this.OnModelPropertyChanged;

            /// init some descriptor values
            this.InitializeTurntableCameraDistance();

            /// check output path
            this.CheckOutputPath();
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Cleans up the view model.
        /// </summary>
        public override void Dispose()
        {
            /// call base
            base.Dispose();

            /// unhook property changed event
            this.Model.PropertyChanged -= this.OnModelPropertyChanged;
        }

        #endregion Overrides

        #region Methods

        /// <summary>
        /// Initializes the model.
        /// </summary>
        public void Initialize()
        {
            /// init units
            this.Units = this.Data.IntermediateData.Units;

            /// update property bindings
            this.Model.RefreshProperties();
        }

        /// <summary>
        /// Model property changed event
        /// </summary>
        /// <param name="sender">object that fired the event</param>
        /// <param name="e">property change data</param>
        public void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            /// react to changes in model
            switch (e.PropertyName)
            {
                // A null property name means all properties changed, so the path is rechecked then
                // too, not only when OutputPath itself changes.
                case null:
                case "OutputPath":
                    {
                        /// check output path
                        this.CheckOutputPath();

                        /// break
                        break;
                    }
            }
        }

        #endregion Methods

        #region IEventHandler

        /// <summary>
        /// Handles a units change.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Handle(UnitsChanged message)
        {
            this.Units = message.Units;

            /// refresh model values
            this.Model.RefreshProperties();

            /// notify
            this.NotifyPropertyChanged("Units");
        }

        /// <summary>
        /// Handles a camera change.
        /// </summary>
        /// <param name="message">The message.</param>
        public void Handle(RprCameraChanged message)
        {
            /// just handle orbit cameras for now.
            if (message.Camera.Type != CameraType.OrbitCamera)
            {
                // Only orbit camera changes can seed the turntable distance, since it is copied
                // from the orbit camera.
                return;
            }

            /// if the distance is default, then init
            this.InitializeTurntableCameraDistance();
        }
        #endregion

        #region Private

        /// <summary>
        /// Selects the output path.
        /// </summary>
        private void SelectOutputPath()
        {
            // Path.GetDirectoryName and Path.GetFileName throw on a path with invalid characters.
            // Any failure here is logged and shown to the user instead of escaping the command.
            try
            {
                /// get the current directory
                var directory = string.IsNullOrEmpty(this.Model.Data.FullOutputPath)
                    ? this.GetCurrentDirectory(this.ModelData.Directory)
                    : Path.GetDirectoryName(this.Model.Data.FullOutputPath);

                /// set defaults for the save file dialog
                var dialog = new SaveFileDialog()
                {
                    Filter = "AVI Video (*.avi)|*.avi",
                    FileName = Path.GetFileName(this.Model.Data.FullOutputPath),
                };
                // InitialDirectory is only set for a non-empty directory. GetDirectoryName returns
                // null for a root path such as C:\, which leaves the dialog's own starting folder.
                if (!string.IsNullOrEmpty(directory))
                {
                    dialog.InitialDirectory = directory;
                }
                // DefaultExt appends .avi when the user types a name without an extension.
                dialog.DefaultExt = ".avi";
                // FilterIndex is 1-based, so this selects the AVI filter.
                dialog.FilterIndex = 1;
                // The dialog asks before an existing file is replaced.
                dialog.OverwritePrompt = true;

                /// show the dialog, check result/set output path.
                if (dialog.ShowDialog() == true)
                {
                    this.Model.SetOutputPath(dialog.FileName);
                    // This scrolls to the end so the file name stays visible when the path is
                    // longer than the box.
                    UiUtilities.ScrollToEndOfTextBox(this._view.AnimationOutputTextBox);
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug($"SelectOutputPath: Failure '{ex.Message}'.", true);
                // Only the exception message is shown, while the details go to the debug log.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Starts the render.
        /// </summary>
        private void StartRender()
        {
            /// create an animation
            using (var turntable = new TurntableAnimation(this.Renderer, this.FrameBuffer, this.Data, this.Events))
            {
                /// create a dialog
                var dialog = new AnimationDialogView(turntable, Window.GetWindow(this._view), this.Events);

                /// start the animation
                turntable.Start();

                /// show the dialog
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Previews the start.
        /// </summary>
        private void PreviewStart()
        {
            // Start and end previews differ only in azimuth, and all other camera settings come
            // from the model.
            this.PreviewTurntable((float)this.Model.TurntableStartAngle);
        }

        /// <summary>
        /// Previews the end.
        /// </summary>
        private void PreviewEnd()
        {
            this.PreviewTurntable((float)this.Model.TurntableEndAngle);
        }

        /// <summary>
        /// Previews the turntable at the specified azimuth.
        /// </summary>
        /// <param name="azimuth">The azimuth.</param>
        private void PreviewTurntable(float azimuth)
        {
            /// update the camera
            this.Camera.Azimuth = azimuth;
            // The camera's elevation sign is opposite to the model's: a model elevation of 30
            // gives Elevation -30.
            this.Camera.Elevation = -(float)this.Model.TurntableElevation;
            this.Camera.Distance = (float)this.Model.TurntableDistance;
            this.Camera.FocalLength = (float)this.Model.TurntableFocalLength;

            /// get the active model
            var modelData = this.Data.IntermediateData.ActiveModelData;
            
            /// get the bounds
            var bounds = modelData == null || modelData.Bounds == null
                ? new BoundingBox() : modelData.Bounds;

            /// move to target
            this.Camera.LookAt(bounds, (float)this.Model.TurntableHeight, false, false);

            /// activate the orbit camera
            this.Renderer.Systems.Cameras.ActivateOrbitCamera();
        }

        /// <summary>
        /// If the turntable distance property is not set, 
        /// initializes it with the camera's distance.
        /// </summary>
        private void InitializeTurntableCameraDistance()
        {
            /// if the distance is not at a default, then we're done
            if (!this.Model.Data.Turntable.IsDefault)
            {
                /// return
                return;
            }

            /// init the distance
            this.Model.Data.Turntable.Distance = this.Camera.Distance;

            /// refresh property
            this.Model.RefreshProperty("TurntableDistance");
        }

        /// <summary>
        /// Check the output path.
        /// </summary>
        private void CheckOutputPath()
        {
            /// get the path
            var outputPath = this.Model.Data.FullOutputPath;

            /// check if empty
            if (string.IsNullOrEmpty(outputPath))
            {
                /// invalid, but nothing to report
                this.OutputPathError = false;
                this.OutputPathValid = false;

                /// done
                return;
            }

            // ValidatePath reports a bad path by throwing, and any exception marks the path both
            // erroneous and invalid. Past this point OutputPathValid is always the inverse of
            // OutputPathError.
            try
            {
                /// validate
                IoUtilities.ValidatePath(this.Model.Data.FullOutputPath);
            }
            catch 
            {
                /// set error state
                this.OutputPathError = true;

                /// set as invalid
                this.OutputPathValid = false;

                /// done
                return;
            }

            /// try out the path
            this.OutputPathError = !IoUtilities.TestPathWrite(this.Model.Data.FullOutputPath);

            /// update validity
            this.OutputPathValid = !this.OutputPathError;
        }
        #endregion
    }
}
