using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.UI.Controls;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls.Effects;
using LANLETRA.ProRender.CADKit.UI.RenderWindow.Viewports;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Engine.Cameras;
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.FrameBuffers;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Logging;
using LANLETRA.ProRender.Framework.Maths;
using Model = LANLETRA.ProRender.CADKit.Data.Model.Model;

namespace LANLETRA.ProRender.CADKit.UI.RenderWindow.Controls
{
    /// <summary>
    /// One entry of the decals panel. While it is the selected decal it drives the panel's preview
    /// image, and clicks on the render viewport pick its position and its target bodies or faces:
    /// the object under the mouse is read from the "objectId" frame buffer, the surface point from
    /// the depth AOV and the camera, and the surface normal from the geometric normal AOV.
    /// </summary>
    internal class DecalViewModel : Model, IDisposable, IEventHandler<DecalDataTargetsChanged>
    {
        /// <summary>
        /// One line of the target list: a whole body (FaceId -1) or one face of a body.
        /// </summary>
        public class TargetObject
        {
            public string BodyId { get; }
            public int FaceId { get; }
            public string Name { get; }

            public TargetObject(string bodyId, int faceId, string name)
            {
                BodyId = bodyId;
                FaceId = faceId;
                Name = name;
            }
        }

        /// <summary>
        /// What lies under one pixel of the viewport.
        /// </summary>
        private class PickResult
        {
            public FaceData Face;
            public Vector3 Position;
            public Vector3 Normal;
        }

        private const string ObjectIdFrameBufferName = "objectId";

        private readonly DecalsViewModel _parent;
        private readonly DecalsView _view;
        private readonly RprRenderer _renderer;
        private readonly FrameBuffers _frameBuffers;
        private readonly IDataService _data;
        private readonly ICommandService _commands;
        private readonly IEventAggregator _events;

        private bool _selectingPosition;
        private bool _selectingTargetBodies;
        private bool _selectingTargetFaces;
        private bool _isSelected;
        private TargetObject _selectedTargetObject;

        // Highlight last published while hovering, so moves over the same object publish nothing.
        private string _hoverBodyId;
        private int _hoverFaceId = -1;

        // Preview images, reloaded only when their full paths change.
        private string _colorImagePath;
        private string _maskImagePath;
        private string _bumpImagePath;
        private BitmapSource _colorImage;
        private BitmapSource _maskImage;
        private BitmapSource _bumpImage;

        public DecalModel Model { get; }

        public DecalData DecalData => Model.Data;

        public ObservableCollection<TargetObject> TargetObjects { get; } = new ObservableCollection<TargetObject>();

        public TargetObject SelectedTargetObject
        {
            get { return _selectedTargetObject; }
            set { SetProperty(ref _selectedTargetObject, value); }
        }

        /// <summary>
        /// The three picking modes exclude each other: turning one on turns the other two off.
        /// </summary>
        public bool SelectingPosition
        {
            get { return _selectingPosition; }
            set { SetSelecting(ref _selectingPosition, value, nameof(SelectingPosition)); }
        }

        public bool SelectingTargetBodies
        {
            get { return _selectingTargetBodies; }
            set { SetSelecting(ref _selectingTargetBodies, value, nameof(SelectingTargetBodies)); }
        }

        public bool SelectingTargetFaces
        {
            get { return _selectingTargetFaces; }
            set { SetSelecting(ref _selectingTargetFaces, value, nameof(SelectingTargetFaces)); }
        }

        public bool IsSelecting => _selectingPosition || _selectingTargetBodies || _selectingTargetFaces;

        public string FullColorImagePath => SceneData.GetFullAssetPath(DecalData.ColorImagePath, DecalData.ColorImageLocation);
        public string FullMaskImagePath => SceneData.GetFullAssetPath(DecalData.MaskImagePath, DecalData.MaskImageLocation);
        public string FullBumpImagePath => SceneData.GetFullAssetPath(DecalData.BumpImagePath, DecalData.BumpImageLocation);

        public ICommand SelectColorImageCommand => new DelegateCommand(SelectColorImage);
        public ICommand SelectMaskImageCommand => new DelegateCommand(SelectMaskImage);
        public ICommand ClearMaskImageCommand => new DelegateCommand(() => Model.SetMaskImage(string.Empty));
        public ICommand SelectBumpImageCommand => new DelegateCommand(SelectBumpImage);
        public ICommand ClearBumpImageCommand => new DelegateCommand(() => Model.SetBumpImage(string.Empty));
        public ICommand FitToObjectsCommand => new DelegateCommand(() => Model.FitToObjects(GetAspectRatio()));

        private ModelData ModelData => _data.IntermediateData.ActiveModelData;

        public DecalViewModel(
            DecalsViewModel parent,
            DecalsView view,
            RprRenderer renderer,
            FrameBuffers frameBuffers,
            DecalModel model,
            IDataService data,
            ICommandService commands,
            IEventAggregator events)
        {
            _parent = parent;
            _view = view;
            _renderer = renderer;
            _frameBuffers = frameBuffers;
            _data = data;
            _commands = commands;
            _events = events;

            Model = model;
            Model.PropertyChanged += OnModelPropertyChanged;

            UpdateTargetObjects();

            // Subscribed last, once every field is set.
            _events.Subscribe(this);
        }

        public void Dispose()
        {
            _events.Unsubscribe(this);
            Model.PropertyChanged -= OnModelPropertyChanged;

            if (_isSelected)
            {
                Deselected();
            }
        }

        /// <summary>
        /// Called by the panel when this decal becomes the selected one: the preview shows it.
        /// </summary>
        public void Selected()
        {
            _isSelected = true;
            UpdatePreview(true);
        }

        /// <summary>
        /// Called by the panel when another decal is selected: picking stops and the highlight is
        /// cleared.
        /// </summary>
        public void Deselected()
        {
            _isSelected = false;

            SelectingPosition = false;
            SelectingTargetBodies = false;
            SelectingTargetFaces = false;

            ClearHover();
        }

        /// <summary>
        /// Lengths are shown through the view's UnitsConverter, so every bound value is read again.
        /// </summary>
        public void UnitsChanged()
        {
            Model.RefreshProperties();
        }

        public void RemoveSelectedTargetObject()
        {
            var target = SelectedTargetObject;
            if (target == null)
            {
                return;
            }

            if (target.FaceId < 0)
            {
                Model.RemoveTargetBody(target.BodyId);
            }
            else
            {
                Model.RemoveTargetFace(target.BodyId, target.FaceId);
            }
        }

        public void Handle(ControlSurfaceEvent message)
        {
            if (!IsSelecting || ModelData == null)
            {
                return;
            }

            switch (message.Type)
            {
                case ControlSurfaceEvent.EventType.MouseMove:
                    Hover(message);
                    break;

                case ControlSurfaceEvent.EventType.MouseLeave:
                    ClearHover();
                    break;

                case ControlSurfaceEvent.EventType.MouseLeftClick:
                    Pick(message);
                    break;
            }
        }

        public void Handle(DecalDataTargetsChanged message)
        {
            if (message.DecalData != DecalData)
            {
                return;
            }

            UpdateTargetObjects();
        }

        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Null comes after a batch or an undo, which may have changed the targets too.
                case null:
                    UpdateTargetObjects();
                    UpdatePreview(true);
                    break;

                case nameof(DecalModel.ColorImagePath):
                case nameof(DecalModel.MaskImagePath):
                case nameof(DecalModel.BumpImagePath):
                    UpdatePreview(true);
                    break;

                case nameof(DecalModel.UseMaskAlpha):
                case nameof(DecalModel.InvertMask):
                case nameof(DecalModel.Opacity):
                case nameof(DecalModel.MirrorX):
                case nameof(DecalModel.MirrorY):
                case nameof(DecalModel.BumpIsNormal):
                case nameof(DecalModel.BumpScale):
                    UpdatePreview(false);
                    break;
            }
        }

        private void SetSelecting(ref bool field, bool value, string propertyName)
        {
            bool wasSelecting = IsSelecting;

            if (value)
            {
                // Only one mode at a time; the others are switched off without a state message of
                // their own.
                if (propertyName != nameof(SelectingPosition) && _selectingPosition)
                {
                    _selectingPosition = false;
                    NotifyPropertyChanged(nameof(SelectingPosition));
                }
                if (propertyName != nameof(SelectingTargetBodies) && _selectingTargetBodies)
                {
                    _selectingTargetBodies = false;
                    NotifyPropertyChanged(nameof(SelectingTargetBodies));
                }
                if (propertyName != nameof(SelectingTargetFaces) && _selectingTargetFaces)
                {
                    _selectingTargetFaces = false;
                    NotifyPropertyChanged(nameof(SelectingTargetFaces));
                }
            }

            if (!SetProperty(ref field, value, propertyName))
            {
                return;
            }

            // A highlight of bodies means nothing once faces are picked, and none is kept when
            // picking ends.
            ClearHover();

            if (wasSelecting != IsSelecting)
            {
                NotifyPropertyChanged(nameof(IsSelecting));
                _events.Publish(new DecalSelectionStateChanged(IsSelecting));
            }
        }

        private void UpdateTargetObjects()
        {
            var selected = SelectedTargetObject;
            TargetObjects.Clear();

            foreach (DecalTarget target in DecalData.Targets)
            {
                if (!target.HasFaces)
                {
                    TargetObjects.Add(new TargetObject(target.Id, -1, target.Name));
                    continue;
                }

                foreach (int faceId in target.FaceIds)
                {
                    TargetObjects.Add(new TargetObject(target.Id, faceId, $"{target.Name} (face {faceId})"));
                }
            }

            // The same body or face stays selected when it is still a target.
            TargetObject reselect = null;
            if (selected != null)
            {
                foreach (var target in TargetObjects)
                {
                    if (target.BodyId == selected.BodyId && target.FaceId == selected.FaceId)
                    {
                        reselect = target;
                        break;
                    }
                }
            }

            SelectedTargetObject = reselect;
        }

        #region Picking

        /// <summary>
        /// Highlights the body or face a click would pick; placing the position highlights nothing.
        /// </summary>
        private void Hover(ControlSurfaceEvent message)
        {
            if (SelectingPosition)
            {
                return;
            }

            var pick = PickAt(message.MousePositionNormalized, false);
            if (pick == null)
            {
                ClearHover();
                return;
            }

            string bodyId = pick.Face.Body.Uid;
            int faceId = SelectingTargetFaces ? pick.Face.Id : -1;

            if (bodyId == _hoverBodyId && faceId == _hoverFaceId)
            {
                return;
            }

            _hoverBodyId = bodyId;
            _hoverFaceId = faceId;
            _events.Publish(new HighlightMeshes(bodyId, faceId));
        }

        private void ClearHover()
        {
            if (_hoverBodyId == null)
            {
                return;
            }

            _hoverBodyId = null;
            _hoverFaceId = -1;
            _events.Publish(new HighlightMeshes(null, -1));
        }

        /// <summary>
        /// A click with CTRL adds or removes the body or face and leaves picking on; a plain click
        /// replaces the targets (or places the decal) and ends picking.
        /// </summary>
        private void Pick(ControlSurfaceEvent message)
        {
            var pick = PickAt(message.MousePositionNormalized, true);
            if (pick == null)
            {
                return;
            }

            bool toggle = message.ControlModifier;
            BodyData body = pick.Face.Body;

            if (SelectingPosition)
            {
                Model.SetPosition(pick.Position, pick.Normal);
                SelectingPosition = false;
            }
            else if (SelectingTargetBodies)
            {
                Model.SelectTargetBody(body.Uid, pick.Position, pick.Normal, GetAspectRatio(), toggle);
                if (!toggle)
                {
                    SelectingTargetBodies = false;
                }
            }
            else if (SelectingTargetFaces)
            {
                Model.SelectTargetFace(body.Uid, pick.Face.Id, pick.Position, pick.Normal, GetAspectRatio(), toggle);
                if (!toggle)
                {
                    SelectingTargetFaces = false;
                }
            }
        }

        /// <summary>
        /// Returns null outside the frame, over the background, or when the frame buffers needed
        /// are not there. Position and normal are read only when asked for.
        /// </summary>
        private PickResult PickAt(System.Windows.Point normalized, bool withSurface)
        {
            double nx = normalized.X;
            double ny = normalized.Y;

            if (double.IsNaN(nx) || double.IsNaN(ny) || nx < 0.0 || nx >= 1.0 || ny < 0.0 || ny >= 1.0)
            {
                return null;
            }

            // The panel hands the frame buffers over once the render window is initialized.
            if (_frameBuffers == null)
            {
                return null;
            }

            var modelData = ModelData;
            var camera = _renderer.Systems.Cameras.ActiveCamera;
            PickResult result = null;

            _frameBuffers.Acquire(frameBuffers =>
            {
                if (!frameBuffers.HasComposite(ObjectIdFrameBufferName))
                {
                    return;
                }

                uint rprId;
                using (var ids = frameBuffers.GetCompositeData128(ObjectIdFrameBufferName))
                {
                    if (!ids.IsValid)
                    {
                        return;
                    }

                    rprId = ids.GetUintN(nx, ny);
                }

                // Id 0 is never handed out to a shape, so it stands for the background.
                var face = rprId == 0 ? null : modelData.GetFaceByRprId(rprId);
                if (face == null || face.Body == null)
                {
                    return;
                }

                result = new PickResult { Face = face };

                if (!withSurface)
                {
                    return;
                }

                result.Position = face.WorldBounds.Center;
                result.Normal = Vector3.ZAxis;

                if (frameBuffers.GetAov(Rpr.Aov.DEPTH) != null && camera != null && camera.IsValid)
                {
                    using (var depth = frameBuffers.GetAovData128(Rpr.Aov.DEPTH))
                    {
                        if (depth.IsValid)
                        {
                            var distance = depth.GetValueN(nx, ny).X;
                            var aspectRatio = depth.Height > 0 ? (float)depth.Width / depth.Height : 1.0f;
                            result.Position = GetWorldPosition(camera, nx, ny, aspectRatio, distance);
                        }
                    }
                }

                if (frameBuffers.GetAov(Rpr.Aov.GEOMETRIC_NORMAL) != null)
                {
                    using (var normals = frameBuffers.GetAovData128(Rpr.Aov.GEOMETRIC_NORMAL))
                    {
                        if (normals.IsValid)
                        {
                            var normal = normals.GetNormalN(nx, ny);
                            if (normal.Length > 0.0f)
                            {
                                result.Normal = normal;
                            }
                        }
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// The point at view depth <paramref name="depth"/> on the camera ray through the pixel.
        /// The ray is built in camera space (looking down -Z, vertical field of view FoV) and taken
        /// to world space with the inverse of the camera's view matrix.
        /// </summary>
        private static Vector3 GetWorldPosition(RprCamera camera, double nx, double ny, float aspectRatio, float depth)
        {
            var tanHalfFov = (float)Math.Tan(camera.FoV / 2.0);
            var x = (float)(nx * 2.0 - 1.0) * tanHalfFov * aspectRatio;
            var y = (float)(1.0 - ny * 2.0) * tanHalfFov;

            var ray = camera.View.Inverse().TransformVector(new Vector3(x, y, -1.0f));

            return camera.Position + ray * depth;
        }

        #endregion

        #region Images

        private void SelectColorImage()
        {
            var path = ShowOpenDialog(FullColorImagePath);
            if (path == null)
            {
                return;
            }

            var image = LoadImage(path);
            if (image == null)
            {
                return;
            }

            Model.SetColorImage(path, (double)image.PixelWidth / image.PixelHeight);
        }

        private void SelectMaskImage()
        {
            var path = ShowOpenDialog(FullMaskImagePath);
            if (path != null)
            {
                Model.SetMaskImage(path);
            }
        }

        private void SelectBumpImage()
        {
            var path = ShowOpenDialog(FullBumpImagePath);
            if (path != null)
            {
                Model.SetBumpImage(path);
            }
        }

        /// <summary>
        /// Opens in the folder of the current image, else in the folder the panel remembers.
        /// </summary>
        private string ShowOpenDialog(string currentPath)
        {
            var directory = string.IsNullOrEmpty(currentPath)
                ? _parent.GetCurrentDirectory(ModelData?.Directory)
                : Path.GetDirectoryName(currentPath);

            var dialog = ImageFileUtility.GetFileOpenDialog(directory, null);
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            _parent.SetCurrentDirectory(Path.GetDirectoryName(dialog.FileName));
            return dialog.FileName;
        }

        /// <summary>
        /// Width over height of the colour image; 1 while there is none.
        /// </summary>
        private double GetAspectRatio()
        {
            var image = _colorImage ?? LoadImage(FullColorImagePath);
            return image == null || image.PixelHeight == 0 ? 1.0 : (double)image.PixelWidth / image.PixelHeight;
        }

        /// <summary>
        /// Only the selected decal owns the preview. Images are decoded again only when
        /// <paramref name="reload"/> is set and their path changed.
        /// </summary>
        private void UpdatePreview(bool reload)
        {
            if (!_isSelected)
            {
                return;
            }

            if (reload)
            {
                ReloadImage(FullColorImagePath, ref _colorImagePath, ref _colorImage);
                ReloadImage(FullMaskImagePath, ref _maskImagePath, ref _maskImage);
                ReloadImage(FullBumpImagePath, ref _bumpImagePath, ref _bumpImage);
            }

            // Shader model 3 adds the bump preview; older hardware gets the variant without it.
            DecalPreviewEffect effect = _view.PreviewImage.Effect as DecalPreviewEffect;
            if (effect == null)
            {
                effect = RenderCapability.IsPixelShaderVersionSupported(3, 0)
                    ? (DecalPreviewEffect)new DecalPreviewEffectPs3()
                    : new DecalPreviewEffectPs2();
            }

            effect.Mask = _maskImage != null ? new ImageBrush(_maskImage) : null;
            effect.HasMask = _maskImage != null ? 1.0 : 0.0;
            effect.UseMaskAlpha = Model.UseMaskAlpha ? 1.0 : 0.0;
            effect.InvertMask = Model.InvertMask ? 1.0 : 0.0;
            effect.Opacity = Model.Opacity;
            effect.ScaleU = Model.MirrorX ? -1.0 : 1.0;
            effect.ScaleV = Model.MirrorY ? -1.0 : 1.0;
            effect.Bump = _bumpImage != null ? new ImageBrush(_bumpImage) : null;
            effect.HasBump = _bumpImage != null ? 1.0 : 0.0;
            effect.BumpIsNormal = Model.BumpIsNormal ? 1.0 : 0.0;
            if (_bumpImage != null)
            {
                effect.BumpWidth = _bumpImage.PixelWidth;
                effect.BumpHeight = _bumpImage.PixelHeight;
            }
            effect.BumpScale = Model.BumpScale;

            _view.PreviewImage.Source = _colorImage;
            _view.PreviewImage.Effect = effect;
        }

        private void ReloadImage(string path, ref string loadedPath, ref BitmapSource image)
        {
            if (path == loadedPath)
            {
                return;
            }

            loadedPath = path;
            image = string.IsNullOrEmpty(path) ? null : LoadImage(path);
        }

        /// <summary>
        /// ImageMagick reads every format the file dialog offers (including .dds and .tga); the
        /// image reaches WPF as PNG. A file that cannot be read is logged and gives null.
        /// </summary>
        private static BitmapSource LoadImage(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            try
            {
                byte[] png;
                using (var image = new ImageMagick.MagickImage(path))
                {
                    png = image.ToByteArray(ImageMagick.MagickFormat.Png);
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(png);
                bitmap.EndInit();
                bitmap.Freeze();

                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to load decal image " + path, ex);
                return null;
            }
        }

        #endregion
    }
}
