/*
 * Wraps one DecalData record as an editable, undoable scene model. Property setters write straight
 * into the shared DecalData fields through SetProperty or SetDouble, and grouped edits run between
 * BeginBatchUpdate and EndBatchUpdate. Target selection looks up bodies and faces in the active
 * model data, edits the target list and publishes DecalDataTargetsChanged. On a first or replacing
 * selection it also refits the decal to the targets' bounds and moves it to the picked point. Undo
 * snapshots are DecalData copies, and each Changed call publishes a DecalDataChanged copy that the
 * parent DecalsModel relays; that parent also supplies ids, names and reordering.
 */
using System;
using LANLETRA.ProRender.CADKit.Data.Intermediate;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Utilities;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;
using System.Linq;
using System.IO;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class DecalModel : IndexedDataModel
    {
        #region Properties

        /// <summary>
        /// Source of ActiveModelData, read again at every body lookup, so lookups always use
        /// whichever model is active at call time.
        /// </summary>
        private IntermediateData _intermediateData;

        public DecalData Data { get; set; }

        public string Name { get { return Data.Name; } set { SetProperty(ref Data.Name, value); } }
        public string ColorImagePath { get { return Data.ColorImagePath; } set { SetProperty(ref Data.ColorImagePath, value); } }
        public string MaskImagePath { get { return Data.MaskImagePath; } set { SetProperty(ref Data.MaskImagePath, value); } }
        public string BumpImagePath { get { return Data.BumpImagePath; } set { SetProperty(ref Data.BumpImagePath, value); } }
        public bool MirrorX { get { return Data.MirrorX; } set { SetProperty(ref Data.MirrorX, value); } }
        public bool MirrorY { get { return Data.MirrorY; } set { SetProperty(ref Data.MirrorY, value); } }
        public bool UseMaskAlpha { get { return Data.UseMaskAlpha; } set { SetProperty(ref Data.UseMaskAlpha, value); } }
        public bool InvertMask { get { return Data.InvertMask; } set { SetProperty(ref Data.InvertMask, value); } }
        public bool BumpIsNormal { get { return Data.BumpIsNormal; } set { SetProperty(ref Data.BumpIsNormal, value); } }
        public bool AxisAlign { get { return Data.AxisAlign; } set { SetProperty(ref Data.AxisAlign, value); } }
        public bool Repeat { get { return Data.Repeat; } set { SetProperty(ref Data.Repeat, value); } }
        public double OffsetX { get { return Data.OffsetX; } set { SetDouble(ref Data.OffsetX, value, 8); } }
        public double OffsetY { get { return Data.OffsetY; } set { SetDouble(ref Data.OffsetY, value, 8); } }
        public double Angle { get { return Data.Angle; } set { SetDouble(ref Data.Angle, value, 8); } }
        public double Depth { get { return Data.Depth; } set { SetDouble(ref Data.Depth, value, 8); } }
        /// <summary>
        /// With LockRatio on, width and height change together through SetSize using the stored
        /// ratio: with _aspectRatio 2, setting Width to 10 gives height 5, and setting Height to 5
        /// gives width 10. SetSize also resets Scale to 1.
        /// </summary>
        public double Width { get { return Data.Width; } set { if (LockRatio) SetSize(value, value / _aspectRatio); else SetDouble(ref Data.Width, value, 8); } }
        public double Height { get { return Data.Height; } set { if (LockRatio) SetSize(value * _aspectRatio, value); else SetDouble(ref Data.Height, value, 8); } }
        /// <summary>
        /// Width divided by height; starts at 1 and is replaced by FitToObjects, SetAspectRatio,
        /// SelectTargetBody and by switching LockRatio on.
        /// </summary>
        private double _aspectRatio = 1.0;
        /// <summary>
        /// Only a change that turns the lock on, and only when the decal already has a size,
        /// recaptures the ratio from the current size, e.g. 12 by 4 gives 3; turning it off leaves
        /// the ratio as it was.
        /// </summary>
        public bool LockRatio { get { return Data.LockRatio; } set { if(SetProperty(ref Data.LockRatio, value) && LockRatio && Data.HasSize) _aspectRatio = Data.Width / Data.Height; } }
        public double BaseSize { get { return Data.BaseSize; } set { SetDouble(ref Data.BaseSize, value, 8); } }
        public double Scale { get { return Data.Scale; } set { SetDouble(ref Data.Scale, value, 8); } }
        public double Opacity { get { return Data.Opacity; } set { SetDouble(ref Data.Opacity, value, 8); } }
        public double Reflectivity { get { return Data.Reflectivity; } set { SetDouble(ref Data.Reflectivity, value, 8); } }
        public double Roughness { get { return Data.Roughness; } set { SetDouble(ref Data.Roughness, value, 8); } }
        public double Emissive { get { return Data.Emissive; } set { SetDouble(ref Data.Emissive, value, 8); } }
        public double BumpScale { get { return Data.BumpScale; } set { SetDouble(ref Data.BumpScale, value, 8); } }

        /// <summary>
        /// Null if Parent is not a DecalsModel; MoveUp, MoveDown and id and name generation all go
        /// through it.
        /// </summary>
        private DecalsModel DecalsModel { get { return Parent as DecalsModel; } }
        private ModelData ModelData { get { return _intermediateData.ActiveModelData; } }

        #endregion

        #region Construction

        /// <summary>
        /// Data must be assigned before UpdateId and UpdateName, because both read ColorImagePath
        /// from it and write a missing Id or Name back into it.
        /// </summary>
        public DecalModel(DecalData data, DecalsModel parent, IntermediateData intermediateData, ICommandService commands, IScriptEngine scripting, IEventAggregator events) : base(null, parent, commands, scripting, events, "Decal")
        {
            _intermediateData = intermediateData;

            Data = data;
            UpdateId();
            UpdateName();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes both dimensions straight to Data, bypassing the Width and Height setters so the
        /// aspect lock does not call back into SetSize, and passes the old size when the batch
        /// begins and the new size when it ends.
        /// </summary>
        public void SetSize(double width, double height)
        {
            BeginBatchUpdate(nameof(SetSize), Width, Height);
            Data.Width = width;
            Data.Height = height;
            Scale = 1.0;
            EndBatchUpdate(nameof(SetSize), width, height);
        }

        /// <summary>
        /// Places the decal at a surface point with its normal, clears both offsets, and copies
        /// each identified target body's current transform into its target, all within one batch.
        /// </summary>
        public void SetPosition(Vector3 position, Vector3 normal)
        {
            BeginBatchUpdate();
            Data.PositionX = position.X;
            Data.PositionY = position.Y;
            Data.PositionZ = position.Z;
            Data.NormalX = normal.X;
            Data.NormalY = normal.Y;
            Data.NormalZ = normal.Z;
            OffsetX = 0;
            OffsetY = 0;

            // Update targets
            foreach (DecalTarget target in Data.Targets)
            {
                // Targets with no Id have no body to look up and keep their stored transform.
                if (target.Id == null) continue;
                BodyData body = ModelData.GetBodyByUid(target.Id);
                target.SetTransform(body.Transform);
            }
            EndBatchUpdate(nameof(SetPosition), position, normal);
        }

        /// <summary>
        /// Picks a body as target, either toggling it in or out of the current set or making it the
        /// sole target, then refits and repositions when needed. Example: with no targets yet, a
        /// plain pick adds the body and updateFit is true, so the decal is sized to the body and
        /// placed at position. Toggling never sets update, so it refits only when the list was
        /// empty or the decal has no size yet.
        /// </summary>
        public void SelectTargetBody(string bodyId, Vector3 position, Vector3 normal, double aspectRatio, bool toggle)
        {
            BodyData body = ModelData.GetBodyByUid(bodyId);
            // An unknown body id returns before any batch begins, so nothing is recorded.
            if (body == null) return;
            _aspectRatio = aspectRatio;

            bool updateFit = Data.Targets.Count <= 0;

            bool update = false;

            BeginBatchUpdate();

            if (toggle)
            {
                ToggleTargetBody(body);
            }
            else
            {
                update = SetTargetBody(body);
            }

            // FitToObjects runs before SetPosition, and each opens its own batch nested inside
            // this one.
            if ((updateFit || update) || !Data.HasSize)
            {
                FitToObjects(aspectRatio);
                SetPosition(position, normal);
            }

            EndBatchUpdate(nameof(SelectTargetBody), bodyId, position, normal, aspectRatio, toggle);
        }

        /// <summary>
        /// Same flow as SelectTargetBody for one face of a body; both the body id and the face id
        /// must resolve or the call does nothing. Here _aspectRatio changes only through
        /// FitToObjects, which skips the update when the targets have no positive size.
        /// </summary>
        public void SelectTargetFace(string bodyId, int faceId, Vector3 position, Vector3 normal, double aspectRatio, bool toggle)
        {
            BodyData body = ModelData.GetBodyByUid(bodyId);
            if (body == null) return;
            FaceData face = body.GetFaceById(faceId);
            if (face == null) return;

            bool updateFit = Data.Targets.Count <= 0;

            bool update = false;

            BeginBatchUpdate();

            if (toggle)
            {
                ToggleTargetFace(face);
            }
            else
            {
                update = SetTargetFace(face);
            }

            if ((updateFit || update) || !Data.HasSize)
            {
                FitToObjects(aspectRatio);
                SetPosition(position, normal);
            }

            EndBatchUpdate(nameof(SelectTargetFace), bodyId, faceId, position, normal, aspectRatio, toggle);
        }

        /// <summary>
        /// Drops the body's whole target entry; an unknown id records no batch and leaves size and
        /// position alone.
        /// </summary>
        public void RemoveTargetBody(string bodyId)
        {
            BodyData body = ModelData.GetBodyByUid(bodyId);
            if (body == null) return;

            BeginBatchUpdate();

            RemoveTargetBody(body);

            EndBatchUpdate(nameof(RemoveTargetBody), bodyId);
        }

        /// <summary>
        /// Drops a single face from its body's target; an unknown body or face id does nothing, and
        /// size and position stay as they are.
        /// </summary>
        public void RemoveTargetFace(string bodyId, int faceId)
        {
            BodyData body = ModelData.GetBodyByUid(bodyId);
            if (body == null) return;
            FaceData face = body.GetFaceById(faceId);
            if (face == null) return;

            BeginBatchUpdate();

            RemoveTargetFace(face);

            EndBatchUpdate(nameof(RemoveTargetFace), bodyId, faceId);
        }

        /// <summary>
        /// Sizes the decal so its longer side equals the targets' bounding size. With size 10 and
        /// ratio 2 the width is 10 and the height 5; with ratio 0.5 the height is 10 and the width
        /// 5; a ratio of exactly 1 takes the else branch and gives 10 by 10. Base size takes that
        /// bounding size and scale and depth reset to 1, all written to Data directly so the
        /// LockRatio setters play no part.
        /// </summary>
        public void FitToObjects(double aspectRatio)
        {
            BoundingBox bounds = GetTargetBounds();
            float size = bounds.Size;
            // Non-positive bounds leave the decal untouched and open no batch.
            if (size <= 0.0f) return;

            BeginBatchUpdate();

            if (aspectRatio > 1)
            {
                Data.Width = size;
                // Width here reads back the Data.Width just assigned.
                Data.Height = Width / aspectRatio;
            }
            else
            {
                Data.Height = size;
                Data.Width = Height * aspectRatio;
            }
            Data.BaseSize = size;
            Data.Scale = 1.0;
            Data.Depth = 1.0;

            _aspectRatio = aspectRatio;

            EndBatchUpdate(nameof(FitToObjects), aspectRatio);
        }

        /// <summary>
        /// Keeps the current width and derives the height from the new ratio, e.g. width 10 with
        /// ratio 4 gives height 2.5, then stores the ratio for later locked edits.
        /// </summary>
        public void SetAspectRatio(double aspectRatio)
        {
            BeginBatchUpdate();

            SetSize(Width, Width / aspectRatio);

            Scale = 1.0;

            _aspectRatio = aspectRatio;

            EndBatchUpdate(nameof(SetAspectRatio), aspectRatio);
        }

        /// <summary>
        /// Resolves the path to an asset, stores its location directly and its path through the
        /// notifying setter, then reshapes the decal to the image's ratio, all in one batch.
        /// </summary>
        public void SetColorImage(string path, double aspectRatio)
        {
            AssetData asset = SceneData.GetAssetData(path);
            BeginBatchUpdate();

            Data.ColorImageLocation = asset.Location;
            ColorImagePath = asset.Path;

            SetAspectRatio(aspectRatio);

            EndBatchUpdate(nameof(SetColorImage), path, aspectRatio);
        }

        /// <summary>
        /// Like SetColorImage, but the decal's size is left unchanged.
        /// </summary>
        public void SetMaskImage(string path)
        {
            AssetData asset = SceneData.GetAssetData(path);
            BeginBatchUpdate();

            Data.MaskImageLocation = asset.Location;
            MaskImagePath = asset.Path;

            EndBatchUpdate(nameof(SetMaskImage), path);
        }

        public void SetBumpImage(string path)
        {
            AssetData asset = SceneData.GetAssetData(path);
            BeginBatchUpdate();

            Data.BumpImageLocation = asset.Location;
            BumpImagePath = asset.Path;

            EndBatchUpdate(nameof(SetBumpImage), path);
        }

        /// <summary>
        /// Raising and lowering delegate to the parent, which shifts this decal by one slot in its
        /// list.
        /// </summary>
        public void MoveUp()
        {
            DecalsModel.MoveDecalUp(Data.Id);
        }
        public void MoveDown()
        {
            DecalsModel.MoveDecalDown(Data.Id);
        }

        #endregion

        #region Implementation Details

        public override object GetMementoData()
        {
            return Data.Copy();
        }

        /// <summary>
        /// Equal data is ignored; otherwise a copy of the snapshot is loaded into the existing Data
        /// object, a nameless property change refreshes every binding, and Changed publishes the
        /// restored state.
        /// </summary>
        public override void SetMementoData(object mementoData)
        {
            DecalData data = mementoData as DecalData;
            if (Data.Equals(data)) return;
            Data.Set(data.Copy());

            NotifyPropertyChanged(null);
            Changed();
        }

        /// <summary>
        /// True when the snapshot differs from the current data.
        /// </summary>
        public override bool CompareMementoData(object mementoData)
        {
            DecalData data = mementoData as DecalData;
            return !Data.Equals(data);
        }

        /// <summary>
        /// Each change publishes a copy of the data, which DecalsModel relays as a
        /// DecalsDataChanged.
        /// </summary>
        protected override void Changed()
        {
            base.Changed();
            Events.Publish(new DecalDataChanged(Data.Copy()));
        }

        /// <summary>
        /// Publishes the live Data rather than a copy, along with the added body and face; null and
        /// -1 mean nothing was added.
        /// </summary>
        private void TargetsChanged(string addedBodyId = null, int addedFaceId = -1)
        {
            Events.Publish(new DecalDataTargetsChanged(Data, addedBodyId, addedFaceId));
        }

        /// <summary>
        /// Assigns a unique id only when none is set, then mirrors it into Index.
        /// </summary>
        private void UpdateId()
        {
            if (string.IsNullOrEmpty(Data.Id))
                Data.Id = GenerateId();

            Index = Data.Id;
        }

        /// <summary>
        /// Builds the id from the color image file name: a path ending in "My Logo.png" gives
        /// "My_Logo", which the parent makes unique as "My_Logo2" and so on; with no file name the
        /// base is "Decal".
        /// </summary>
        private string GenerateId()
        {
            string name = Path.GetFileNameWithoutExtension(ColorImagePath);
            if (string.IsNullOrEmpty(name))
                name = "Decal";
            name = name.Trim().Replace(" ", "_");
            return DecalsModel.GetDecalId(name);
        }
        private void UpdateName()
        {
            if (string.IsNullOrEmpty(Data.Name))
                Data.Name = GenerateName();
        }
        /// <summary>
        /// Same base as the id, but spaces are kept and the parent adds uniqueness suffixes after a
        /// space, e.g. "My Logo 2".
        /// </summary>
        private string GenerateName()
        {
            string name = Path.GetFileNameWithoutExtension(ColorImagePath);
            if (string.IsNullOrEmpty(name))
                name = "Decal";
            return DecalsModel.GetDecalName(name.Trim());
        }

        /// <summary>
        /// Merges into one box the bounds of each whole-body target, or of each listed face for
        /// face targets, looked up in the active model.
        /// </summary>
        private BoundingBox GetTargetBounds()
        {
            BoundingBox box = new BoundingBox();
            foreach (DecalTarget target in Data.Targets)
            {
                BodyData body = ModelData.GetBodyByUid(target.Id);
                if (!target.HasFaces)
                {
                    box.Add(body.Bounds);
                    continue;
                }
                foreach (int id in target.FaceIds)
                {
                    FaceData face = body.GetFaceById(id);
                    box.Add(face.Bounds);
                }
            }
            return box;
        }

        /// <summary>
        /// Removes the body if it is already a target, otherwise adds it.
        /// </summary>
        private void ToggleTargetBody(BodyData body)
        {
            if (Data.HasTarget(body.Uid))
            {
                RemoveTargetBody(body);
                return;
            }
            AddTargetBody(body);
        }

        /// <summary>
        /// If the body is already a target, clears its face list so the whole body is targeted and
        /// returns false, which skips refitting; otherwise replaces every target with this body and
        /// returns true.
        /// </summary>
        private bool SetTargetBody(BodyData body)
        {
            DecalTarget target = Data.GetTarget(body.Uid);
            if (target != null)
            {
                target.RemoveAllFaces();
                TargetsChanged();
                return false;
            }
            Data.RemoveAllTargets();
            AddTargetBody(body);
            return true;
        }

        /// <summary>
        /// Uses the body's tracker or, when it has none, a new one carrying only its Uid. The
        /// target is filed under the body's parent Uid, and the change event fires only when
        /// AddTarget reports the target was added.
        /// </summary>
        private void AddTargetBody(BodyData body)
        {
            if (Data.HasTarget(body.Uid)) return;
            BodyTrackerData track = body.Tracker;
            if (track == null)
            {
                track = new BodyTrackerData() { Uid = body.Uid };
            }
            if (Data.AddTarget(body.Parent.Uid, track, body.Name, body.Transform))
                TargetsChanged(body.Uid);
        }

        private void RemoveTargetBody(BodyData body)
        {
            Data.RemoveTarget(body.Uid);
            TargetsChanged();
        }

        private void ToggleTargetFace(FaceData face)
        {
            BodyData body = face.Body;
            if (Data.HasTarget(body.Uid, face.Id))
            {
                RemoveTargetFace(face);
                return;
            }
            AddTargetFace(face);
        }

        /// <summary>
        /// Returns false without changes if that exact face is already targeted; otherwise the face
        /// becomes the only target.
        /// </summary>
        private bool SetTargetFace(FaceData face)
        {
            if (Data.HasTarget(face.Body.Uid, face.Id)) return false;
            Data.RemoveAllTargets();
            AddTargetFace(face);
            return true;
        }

        /// <summary>
        /// Unlike AddTargetBody there is no HasTarget check first; AddTarget's result alone decides
        /// whether the event fires.
        /// </summary>
        private void AddTargetFace(FaceData face)
        {
            BodyData body = face.Body;
            BodyTrackerData track = body.Tracker;
            if (track == null)
            {
                track = new BodyTrackerData() { Uid = body.Uid };
            }
            if (Data.AddTarget(body.Parent.Uid, track, body.Name, face.Id, body.Transform))
                TargetsChanged(body.Uid, face.Id);
        }

        private void RemoveTargetFace(FaceData face)
        {
            BodyData body = face.Body;
            Data.RemoveTarget(body.Uid, face.Id);
            TargetsChanged();
        }

        #endregion
    }
}
