/*
 * Backs the environment panel of the render window. It shows previews of the background (image or
 * gradient) and of the environment image, opens file and colour dialogs, and flags image paths
 * whose files are missing. It listens to EnvironmentModel.PropertyChanged to rebuild previews, and
 * to BackgroundDataChanged to copy background settings in as defaults while the user has not set
 * custom ones. Initialize must run after construction: it attaches the environment effect,
 * captures the active background data and then loads defaults and previews. Image previews are
 * decoded with Magick.NET and cached by full path, so an unchanged path is not reloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Utilities;
using LANLETRA.ProRender.Framework.Maths;
using Microsoft.Win32;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects;
using LANLETRA.ProRender.CADKit.Commands;
using PixelFormat = System.Windows.Media.PixelFormat;
using Color = LANLETRA.ProRender.Framework.Maths.Color;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    class EnvironmentViewModel : ControlViewModel,
        IEventHandler<BackgroundDataChanged>
    {
        private readonly EnvironmentView _view;

        /// <summary>
        /// Source of default background and environment values for LoadDefaults. It is captured in
        /// Initialize from the active background data and replaced by Handle; when null,
        /// LoadDefaults falls back to a new BackgroundData.
        /// </summary>
        private BackgroundData _backgroundData;
        
        private bool _environmentImageError;
        private bool _backgroundImageError;

        /// <summary>
        /// Full path last loaded into the background preview, used to skip reloading the same file.
        /// The gradient branch sets it to null so that leaving gradient mode reloads a non-null
        /// path.
        /// </summary>
        private string _backgroundImagePath;
        /// <summary>
        /// Full path last loaded into the environment preview; a matching path makes
        /// UpdateEnvironmentPreview return at once.
        /// </summary>
        private string _environmentImagePath;

        /// <summary>
        /// A 2x2 one-bit image whose every pixel is palette entry 0, which is transparent. It gives
        /// the preview Image a source to render so the gradient shader effect has an area to draw
        /// on.
        /// </summary>
        private BitmapSource _backgroundBitmapPlaceHolderForGradient;

        private BitmapSource _backgroundImage;
        private BitmapSource _environmentImage;
        
        public IList<BackgroundType> BackgroundOptions { get; }
        public IList<EnvironmentType> EnvironmentTypes { get; }

        public bool EnvironmentImageError
        {
            get { return _environmentImageError; }
            set { SetProperty(ref _environmentImageError, value); }
        }

        public bool BackgroundImageError
        {
            get { return _backgroundImageError; }
            set { SetProperty(ref _backgroundImageError, value); }
        }

        public BitmapSource BackgroundImage
        {
            get { return _backgroundImage; }
            set { SetProperty(ref _backgroundImage, value); }
        }

        public BitmapSource EnvironmentImage
        {
            get { return _environmentImage; }
            set { SetProperty(ref _environmentImage, value); }
        }

        /// <summary>
        /// Each get creates a new DelegateCommand; the commands hold no state of their own.
        /// </summary>
        public ICommand SelectImagePathCommand => new DelegateCommand(SelectEnvironmentImagePath);
        public ICommand SelectBackgroundImagePathCommand => new DelegateCommand(SelectBackgroundImagePath);
        /// <summary>
        /// A cancelled dialog returns the current colour, which is still assigned back through the
        /// model setter.
        /// </summary>
        public ICommand SelectTopGradientColorCommand => new DelegateCommand(() => Model.TopGradientColor = SelectColor(Model.TopGradientColor));
        public ICommand SelectBottomGradientColorCommand => new DelegateCommand(() => Model.BottomGradientColor = SelectColor(Model.BottomGradientColor));
        public EnvironmentModel Model { get; private set; }
        /// <summary>
        /// Reads Model.Data on every access, so it always refers to the current scene's
        /// environment.
        /// </summary>
        public EnvironmentData EnvironmentData => Model.Data;
        public ModelData ModelData => Data.IntermediateData.ActiveModelData;
        public LightingModel LightingModel { get; private set; }

        public EnvironmentViewModel(EnvironmentView view, IDataService data, ICommandService commands, IEventAggregator events)
            : base(data, commands, events)
        {
            _view = view;

            // Only three background types are offered, and the environment list holds the single
            // Ibl entry.
            BackgroundOptions = new List<BackgroundType>
            {
                BackgroundType.Color, BackgroundType.Image, BackgroundType.Gradient
            };

            EnvironmentTypes = new List<EnvironmentType>
            {
                EnvironmentType.Ibl
            };
            
            _backgroundBitmapPlaceHolderForGradient = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Indexed1,
                new BitmapPalette(new List<System.Windows.Media.Color> { System.Windows.Media.Colors.Transparent }),
                new byte[4], 1);

            Model = data.GetModel<EnvironmentModel>();
            LightingModel = data.GetModel<LightingModel>();
            // The handler is removed again in Dispose, after the base disposal.
            Model.PropertyChanged += OnModelPropertyChanged;
        }

        public override void Dispose()
        {
            base.Dispose();
            Model.PropertyChanged -= OnModelPropertyChanged;
        }

        public void Initialize()
        {
            // Snapshot of the lighting multiplier, rotation and override flag at initialization.
            // The effect is built once and assigned to the environment preview.
            var fx = new EnvironmentPreviewEffect();
            fx.Multiplier = (float)LightingModel.EnvironmentMultiplier;
            fx.Rotation = Model.EnvironmentRotation;
            fx.IsEnabled = Model.OverrideEnvironment;
            _view.EnvironmentImagePreview.Effect = fx;

            // Must be set before LoadDefaults, which reads it.
            _backgroundData = Data.IntermediateData.ActiveBackgroundData;

            // Flags missing files first. A later preview load clears the flag and sets it again
            // only if loading throws.
            UpdateImageStatus();
            LoadDefaults();
            UpdateBackgroundImagePreview();
            UpdateEnvironmentPreview();
        }

        public void Handle(BackgroundDataChanged message)
        {
            // New background settings are taken only while the override is off and nothing custom
            // is saved. Once OverrideEnvironment has been set to true, CustomSettingsSet stays
            // true and these messages are ignored.
            if (!Model.OverrideEnvironment && !EnvironmentData.CustomSettingsSet)
            {
                _backgroundData = message.Data;
                LoadDefaults();
            }
        }
        
        public void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Two separate switches let one name trigger both previews. A null name, sent by
            // EnvironmentModel.SetSceneData for a scene change, and EnvironmentType hit both.
            switch (e.PropertyName)
            {
                case null:
                case nameof(EnvironmentModel.EnvironmentType):
                case nameof(EnvironmentModel.BackgroundType):
                case nameof(EnvironmentModel.BackgroundImagePath):
                case nameof(EnvironmentModel.TopGradientColor):
                case nameof(EnvironmentModel.BottomGradientColor):
                    UpdateBackgroundImagePreview();
                    break;
            }

            switch (e.PropertyName)
            {
                case null:
                case nameof(EnvironmentModel.EnvironmentType):
                case nameof(EnvironmentModel.EnvironmentImagePath):
                    UpdateEnvironmentPreview();
                    break;
            }
        }

        private void UpdateImageStatus()
        {
            BackgroundImageError = IsImageError(EnvironmentData.FullBackgroundImagePath);
            EnvironmentImageError = IsImageError(EnvironmentData.FullEnvironmentImagePath);
        }

        private bool IsImageError(string path)
        {
            // An empty or null path means no image was chosen and is not an error. For example, ""
            // gives false, while a non-empty path to a file that does not exist gives true.
            return !string.IsNullOrEmpty(path) && !File.Exists(path);
        }

        private void LoadDefaults()
        {
            // CustomSettingsSet is checked on the current data, so saved custom settings are never
            // overwritten with background defaults.
            if (EnvironmentData.CustomSettingsSet)
            {
                // Use existing saved settings
                return;
            }

            var backgroundData = _backgroundData ?? new BackgroundData();

            // Writes go straight to the EnvironmentData fields rather than through the model's
            // property setters. That is why the previews are refreshed and RefreshProperties is
            // called explicitly at the end.
            var asset = SceneData.GetAssetData(backgroundData.BackgroundImagePath);
            EnvironmentData.BackgroundImageLocation = asset.Location;
            EnvironmentData.BackgroundImagePath = asset.Path;
            EnvironmentData.BackgroundType = backgroundData.BackgroundType;
            EnvironmentData.TopGradientColor = backgroundData.TopGradientColor;
            EnvironmentData.BottomGradientColor = backgroundData.BottomGradientColor;
            
            // The environment image path is resolved the same way, into a location and path pair,
            // as in EnvironmentModel.SetEnvironmentImage.
            asset = SceneData.GetAssetData(backgroundData.EnvironmentImagePath);
            EnvironmentData.EnvironmentImageLocation = asset.Location;
            EnvironmentData.EnvironmentImagePath = asset.Path;
            EnvironmentData.EnvironmentRotation = backgroundData.EnvironmentRotation;
            
            UpdateBackgroundImagePreview();
            UpdateEnvironmentPreview();
            Model.RefreshProperties();
        }

        private void SelectEnvironmentImagePath()
        {
            // Starts in the folder of the current environment image if there is one, otherwise in
            // the remembered directory for the model's folder. This dialog comes from the HDR
            // variant of the file dialog helper.
            var dialog = ImageFileUtility.GetFileOpenDialogHdr(
                string.IsNullOrEmpty(EnvironmentData.FullEnvironmentImagePath)
                    ? GetCurrentDirectory(ModelData.Directory)
                    : Path.GetDirectoryName(EnvironmentData.FullEnvironmentImagePath));

            dialog.RestoreDirectory = true;

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no selection.
            if (dialog.ShowDialog() == true)
            {
                // The model resolves the path and batches the change. The folder of the chosen
                // file is then stored as the starting point for the next dialog.
                Model.SetEnvironmentImage(dialog.FileName);
                SetCurrentDirectory(Path.GetDirectoryName(dialog.FileName));
            }
        }

        private void SelectBackgroundImagePath()
        {
            // Same choice of starting folder as for the environment image, but using the
            // background image path and the plain image dialog.
            var dialog = ImageFileUtility.GetFileOpenDialog(
                string.IsNullOrEmpty(EnvironmentData.FullBackgroundImagePath)
                    ? GetCurrentDirectory(ModelData.Directory)
                    : Path.GetDirectoryName(EnvironmentData.FullBackgroundImagePath));

            dialog.RestoreDirectory = true;

            if (dialog.ShowDialog() == true)
            {
                Model.SetBackgroundImage(dialog.FileName);
                SetCurrentDirectory(Path.GetDirectoryName(dialog.FileName));
            }
        }
        
        /// <summary>
        /// The colour chosen in the colour dialog, or the given one when the dialog is cancelled.
        /// </summary>
        private static Color SelectColor(Color color)
        {
            // The dialog edits only red, green and blue, so the alpha of the incoming colour is
            // carried over to the result.
            using (var dialog = new System.Windows.Forms.ColorDialog { Color = System.Drawing.Color.FromArgb(color.R, color.G, color.B), FullOpen = true })
            {
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    ? new Color(dialog.Color.R, dialog.Color.G, dialog.Color.B, color.A)
                    : color;
            }
        }

        private void UpdateBackgroundImagePreview()
        {
            // Gradient mode needs no file: a fresh shader effect paints the two model colours over
            // the transparent placeholder, and the method returns before the path cache is
            // checked.
            if (Model.BackgroundType == BackgroundType.Gradient)
            {
                var fx = new BackgroundPreviewEffect();
                // Each framework colour component is cast to byte for the WPF colour.
                fx.TopColor = new System.Windows.Media.Color
                {
                    R = (byte) Model.TopGradientColor.R,
                    G = (byte) Model.TopGradientColor.G,
                    B = (byte) Model.TopGradientColor.B,
                    A = (byte) Model.TopGradientColor.A
                };
                fx.BottomColor = new System.Windows.Media.Color
                {
                    R = (byte) Model.BottomGradientColor.R,
                    G = (byte) Model.BottomGradientColor.G,
                    B = (byte) Model.BottomGradientColor.B,
                    A = (byte) Model.BottomGradientColor.A
                };
                _view.BackgroundImagePreview.Effect = fx;
                // Fill stretches the 2x2 placeholder over the whole preview, so the gradient
                // covers it. Image mode switches back to Uniform and removes the effect.
                _view.BackgroundImagePreview.Stretch = Stretch.Fill;
                BackgroundImage = _backgroundBitmapPlaceHolderForGradient;
                _backgroundImagePath = null;
                return;
            }
            else
            {
                _view.BackgroundImagePreview.Stretch = Stretch.Uniform;
                if(_view.BackgroundImagePreview.Effect != null)
                _view.BackgroundImagePreview.Effect = null;
            }

            var path = EnvironmentData.FullBackgroundImagePath;

            // Skips decoding when the same full path is already shown. The previous image and
            // error state are kept.
            if(path == _backgroundImagePath)
                return;
            
            try
            {
                // The error flag is cleared before loading and set again only in the catch block.
                BackgroundImageError = false;

                if (string.IsNullOrEmpty(path))
                {
                    BackgroundImage = null;
                    _backgroundImagePath = path;
                }
                else
                {
                    var image = new ImageMagick.MagickImage(path);
                    // The cache is updated before conversion. If ToBitmapSource then throws, a
                    // later call with the same path returns early and keeps the null image and
                    // error flag.
                    _backgroundImagePath = path;
                    BackgroundImage = image.ToBitmapSource();
                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
                BackgroundImage = null;
                BackgroundImageError = true;
                // Load failures are logged with the path; no exception leaves the method.
                Log.Error("Unable to load preview image " + path, ex, writeToOutput: true);
            }
        }

        private void UpdateEnvironmentPreview()
        {
            // Same caching and error handling as the background preview, without a gradient case.
            // An EnvironmentType change reloads nothing unless the full path differs.
            var path = EnvironmentData.FullEnvironmentImagePath;

            if (path == _environmentImagePath)
                return;

            try
            {
                EnvironmentImageError = false;

                if (string.IsNullOrEmpty(path))
                {
                    EnvironmentImage = null;
                    _environmentImagePath = path;
                }
                else
                {
                    var image = new ImageMagick.MagickImage(path);
                    _environmentImagePath = path;
                    EnvironmentImage = image.ToBitmapSource();
                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
                EnvironmentImage = null;
                EnvironmentImageError = true;
                Log.Error("Unable to load preview image " + path, ex, writeToOutput: true);
            }
        }
    }
}
