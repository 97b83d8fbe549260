/*
 * Holds the settings of one decal: how it is projected, the paths of its colour, mask and bump
 * images, where it sits and how big it is, its material values, and the bodies and faces it is
 * applied to. The colour and mask images are resolved on demand through
 * SceneData.GetFullAssetPath, and one ImageData per image is kept until that full path changes.
 * Targets are keyed by body id and managed through the AddTarget and RemoveTarget overloads. Each
 * target holds an optional list of face ids, and an empty list stands for the whole body. Set
 * copies another decal field by field and rebuilds its target list. Equals checks identity and
 * image paths, then hands the rest to RenderEquals.
 */
using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Maths;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Data
{
    public class DecalData : IEquatable<DecalData>
    {
        public string Id;
        public string Name;

        public DecalProjectionType ProjectionType;

        /// <summary>
        /// Image paths, each relative to its location (see SceneData.GetAssetData).
        /// </summary>
        public string ColorImagePath;
        public AssetLocation ColorImageLocation;
        public string MaskImagePath;
        public AssetLocation MaskImageLocation;
        public string BumpImagePath;
        public AssetLocation BumpImageLocation;

        /// <summary>
        /// Cached image objects that GetImage reuses or replaces each time ColorImage or MaskImage
        /// is read. Set copies them from the other decal.
        /// </summary>
        private ImageData _colorImage;
        private ImageData _maskImage;

        /// <summary>
        /// The colour and mask images at the full paths the fields above give. The same object is
        /// returned until the full path changes, so data loaded into it is kept.
        /// </summary>
        [JsonIgnore]
        public ImageData ColorImage => _colorImage = GetImage(_colorImage, ColorImagePath, ColorImageLocation);

        [JsonIgnore]
        public ImageData MaskImage => _maskImage = GetImage(_maskImage, MaskImagePath, MaskImageLocation);

        public bool Repeat;
        public bool MirrorX;
        public bool MirrorY;
        public bool UseMaskAlpha;
        public bool InvertMask;
        public bool BumpIsNormal;

        public double PositionX;
        public double PositionY;
        public double PositionZ;
        public double NormalX;
        public double NormalY;
        public double NormalZ;
        public double TangentX;
        public double TangentY;
        public double TangentZ;
        public bool AxisAlign;

        public double Width;
        public double Height;
        public bool LockRatio;
        /// <summary>
        /// Defaults to 1 in the parameterless constructor.
        /// </summary>
        public double BaseSize;

        public double Scale;
        public double OffsetX;
        public double OffsetY;
        public double Angle;
        public double Depth;

        public double Opacity;
        public double Reflectivity;
        public double Roughness;
        public double Emissive;
        public double BumpScale;

        public Matrix UvTransform;

        public MaterialData Material;

        /// <summary>
        /// The list object itself is never replaced. Set and RemoveAllTargets clear it and refill
        /// it in place.
        /// </summary>
        public List<DecalTarget> Targets { get; } = new List<DecalTarget>();

        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                // Uv decals need nothing else, Spherical decals need a size, and Project and
                // Cylindrical decals need both a size and a normal. Any other enum value is
                // invalid. For example, a Project decal with Width 2, Height 0 and normal (0,0,1)
                // is invalid until Height becomes nonzero.
                switch (ProjectionType)
                {
                    case DecalProjectionType.Uv:
                        return true;
                    case DecalProjectionType.Project:
                        return HasSize && HasNormal;
                    case DecalProjectionType.Spherical:
                        return HasSize;
                    case DecalProjectionType.Cylindrical:
                        return HasSize && HasNormal;
                    default:
                        return false;
                }
            }
        }

        [JsonIgnore]
        public bool HasSize => Width != 0 && Height != 0;

        /// <summary>
        /// True if any component is nonzero. DecalMapping uses a stored tangent when this holds,
        /// and otherwise derives one from the normal and Angle.
        /// </summary>
        [JsonIgnore]
        public bool HasTangent => TangentX != 0 || TangentY != 0 || TangentZ != 0;

        [JsonIgnore]
        public bool HasNormal => NormalX != 0 || NormalY != 0 || NormalZ != 0;

        [JsonIgnore]
        public bool HasSolidMask
        {
            get
            {
                // A decal whose MaskImage reports no image counts as having a solid mask.
                if (!MaskImage.HasImage)
                {
                    return true;
                }

                // Solid only if every LDR byte is at 255. Empty data also passes, because All is
                // true on an empty sequence.
                return MaskImage.ImageLdr.All(c => c >= 255);
            }
        }

        /// <summary>
        /// Id is left null, and Width and Height stay 0, so a new Project decal fails IsValid until
        /// it is given a size and a normal.
        /// </summary>
        public DecalData()
        {
            Name = "";
            ProjectionType = DecalProjectionType.Project;
            ColorImagePath = "";
            MaskImagePath = "";
            BumpImagePath = "";
            BumpIsNormal = true;
            LockRatio = true;
            BaseSize = 1;
            Scale = 1;
            Depth = 1;
            Opacity = 1;
            BumpScale = 1;
            UvTransform = Matrix.Identity;
        }

        /// <summary>
        /// Runs the parameterless constructor first, so every other default still applies.
        /// </summary>
        public DecalData(string colorImagePath, AssetLocation colorImageLocation) : this()
        {
            ColorImagePath = colorImagePath;
            ColorImageLocation = colorImageLocation;
        }

        /// <summary>
        /// Does not chain to this(). Set assigns every field, and Targets already exists from its
        /// initializer.
        /// </summary>
        public DecalData(DecalData other)
        {
            Set(other);
        }

        public DecalData Copy()
        {
            return new DecalData(this);
        }

        /// <summary>
        /// Targets are rebuilt with DecalTarget's copy constructor, so adding or removing faces on
        /// this decal's targets does not touch the other decal's targets. Material and the cached
        /// images are assigned directly from the other decal.
        /// </summary>
        public void Set(DecalData other)
        {
            Id = other.Id;
            Name = other.Name;

            ProjectionType = other.ProjectionType;

            ColorImagePath = other.ColorImagePath;
            ColorImageLocation = other.ColorImageLocation;
            MaskImagePath = other.MaskImagePath;
            MaskImageLocation = other.MaskImageLocation;
            BumpImagePath = other.BumpImagePath;
            BumpImageLocation = other.BumpImageLocation;
            _colorImage = other._colorImage;
            _maskImage = other._maskImage;
            Repeat = other.Repeat;
            MirrorX = other.MirrorX;
            MirrorY = other.MirrorY;
            UseMaskAlpha = other.UseMaskAlpha;
            InvertMask = other.InvertMask;
            BumpIsNormal = other.BumpIsNormal;

            PositionX = other.PositionX;
            PositionY = other.PositionY;
            PositionZ = other.PositionZ;
            NormalX = other.NormalX;
            NormalY = other.NormalY;
            NormalZ = other.NormalZ;
            TangentX = other.TangentX;
            TangentY = other.TangentY;
            TangentZ = other.TangentZ;
            AxisAlign = other.AxisAlign;

            Width = other.Width;
            Height = other.Height;
            LockRatio = other.LockRatio;
            BaseSize = other.BaseSize;

            Scale = other.Scale;
            OffsetX = other.OffsetX;
            OffsetY = other.OffsetY;
            Angle = other.Angle;
            Depth = other.Depth;

            Opacity = other.Opacity;
            Reflectivity = other.Reflectivity;
            Roughness = other.Roughness;
            Emissive = other.Emissive;
            BumpScale = other.BumpScale;

            UvTransform = other.UvTransform;

            Material = other.Material;

            Targets.Clear();
            foreach (var target in other.Targets)
            {
                Targets.Add(new DecalTarget(target));
            }
        }

        public void UpdateBodyTrackers(IBodyTrackerSource trackerSource)
        {
            // Each target may adopt a new Id from the tracker source, so ids can change after this
            // call.
            Targets.ForEach(t => t.UpdateBodyTracker(trackerSource));
        }

        public void UpdateTargetIds(string parentId)
        {
            // Each call prefixes the target ids again. Calling it twice with "P" turns "B" into
            // "P_P_B".
            Targets.ForEach(t => t.UpdateId(parentId));
        }

        public bool HasTarget(string bodyId)
        {
            return Targets.Any(t => t.Id == bodyId);
        }

        public bool HasTarget(string bodyId, int faceId)
        {
            // A body id with no target gives false for any face.
            var target = GetTarget(bodyId);
            if (target == null)
            {
                return false;
            }

            return target.HasFace(faceId);
        }

        public bool AddTarget(string componentId, BodyTrackerData tracker, string bodyName, Matrix transform)
        {
            // Whole-body add. It returns false for a missing tracker or Uid, or when a target with
            // that Uid already exists. Existing face lists are never changed here.
            if (tracker == null || tracker.Uid == null || Targets.Any(t => t.Id == tracker.Uid))
            {
                return false;
            }

            // GetTargetTransform reuses the stored transform of any existing target from the same
            // component, so bodies of one component share one reference transform.
            Targets.Add(new DecalTarget(componentId, tracker.Uid, tracker, bodyName, GetTargetTransform(componentId, transform)));

            return true;
        }

        public bool AddTarget(string uid)
        {
            if (uid == null || Targets.Any(t => t.Id == uid))
            {
                return false;
            }

            // The uid serves as both Id and Name, with an identity transform and an empty tracker.
            Targets.Add(new DecalTarget(uid, uid));

            return true;
        }

        /// <summary>
        /// Face add. It creates the body's target if it is missing, with the face as its first
        /// entry. It returns false if the face is already listed.
        /// </summary>
        public bool AddTarget(string componentId, BodyTrackerData tracker, string bodyName, int faceId, Matrix transform)
        {
            if (tracker == null || tracker.Uid == null)
            {
                return false;
            }

            var target = GetTarget(tracker.Uid);

            if (target == null)
            {
                target = new DecalTarget(componentId, tracker.Uid, tracker, bodyName, GetTargetTransform(componentId, transform));
                Targets.Add(target);
            }
            else if (target.HasFace(faceId))
            {
                return false;
            }

            return target.AddFace(faceId);
        }

        public bool IsAppliedToFace(string bodyId, int faceId)
        {
            var target = GetTarget(bodyId);
            if (target == null)
            {
                return false;
            }

            // A target with no faces covers the whole body. So body "B" with an empty face list
            // reports true for face 7, while a list of {3} reports false.
            return !target.HasFaces || target.HasFace(faceId);
        }

        public void RemoveTarget(string bodyId)
        {
            // Removes every target with that id, not just the first.
            Targets.RemoveAll(t => t.Id == bodyId);
        }

        public void RemoveTarget(string bodyId, int faceId)
        {
            // Only the first target with this id is changed.
            var target = Targets.FirstOrDefault(t => t.Id == bodyId);
            if (target == null)
            {
                return;
            }

            target.RemoveFace(faceId);

            // Once the last face is gone, the target is removed rather than left as a whole-body
            // target. A whole-body target has no faces to start with, so it is removed by this
            // overload for any faceId.
            if (!target.HasFaces)
            {
                Targets.Remove(target);
            }
        }

        public void RemoveAllTargets()
        {
            Targets.Clear();
        }

        public DecalTarget GetTarget(string id)
        {
            // Returns null when no target has this id.
            return Targets.FirstOrDefault(t => t.Id == id);
        }

        /// <summary>
        /// Equals adds identity, LockRatio and the image paths and locations on top of RenderEquals
        /// (which compares the images at their full paths), so a change that leaves RenderEquals
        /// true does not alter the render.
        /// </summary>
        public bool Equals(DecalData other)
        {
            // Id and Name are checked here and not in RenderEquals.
            return other != null
                && Id == other.Id
                && Name == other.Name
                && LockRatio == other.LockRatio
                && ColorImagePath == other.ColorImagePath
                && ColorImageLocation == other.ColorImageLocation
                && MaskImagePath == other.MaskImagePath
                && MaskImageLocation == other.MaskImageLocation
                && BumpImagePath == other.BumpImagePath
                && BumpImageLocation == other.BumpImageLocation
                && RenderEquals(other);
        }

        /// <summary>
        /// Reading ColorImage and MaskImage here refreshes both decals' cached images. Targets must
        /// match in the same order.
        /// </summary>
        public bool RenderEquals(DecalData other)
        {
            return other != null
                 && ProjectionType == other.ProjectionType
                 && ColorImage == other.ColorImage
                 && MaskImage == other.MaskImage
                 && Repeat == other.Repeat
                 && MirrorX == other.MirrorX
                 && MirrorY == other.MirrorY
                 && UseMaskAlpha == other.UseMaskAlpha
                 && InvertMask == other.InvertMask
                 && BumpIsNormal == other.BumpIsNormal
                 && PositionX == other.PositionX
                 && PositionY == other.PositionY
                 && PositionZ == other.PositionZ
                 && NormalX == other.NormalX
                 && NormalY == other.NormalY
                 && NormalZ == other.NormalZ
                 && TangentX == other.TangentX
                 && TangentY == other.TangentY
                 && TangentZ == other.TangentZ
                 && AxisAlign == other.AxisAlign
                 && Width == other.Width
                 && Height == other.Height
                 && BaseSize.Equals(other.BaseSize)
                 && Scale == other.Scale
                 && OffsetX == other.OffsetX
                 && OffsetY == other.OffsetY
                 && Angle == other.Angle
                 && Depth == other.Depth
                 && Opacity == other.Opacity
                 && Reflectivity == other.Reflectivity
                 && Roughness == other.Roughness
                 && Emissive == other.Emissive
                 && BumpScale == other.BumpScale
                 && UvTransform == other.UvTransform
                 && Material == other.Material
                 && Targets.SequenceEqual(other.Targets);
        }

        private static ImageData GetImage(ImageData image, string path, AssetLocation location)
        {
            // Reuses the cached object only when its Path equals the newly resolved full path.
            // Otherwise it returns a fresh ImageData holding just that path, and anything loaded
            // into the old one is dropped.
            string fullPath = SceneData.GetFullAssetPath(path, location);
            if (image != null && image.Path == fullPath)
            {
                return image;
            }

            return new ImageData { Path = fullPath };
        }

        private Matrix GetTargetTransform(string componentId, Matrix transform)
        {
            // Matches on ComponentId, not body id. The first target from the same component wins,
            // and the given transform is used only when none exists.
            var target =  Targets.FirstOrDefault(t => t.ComponentId == componentId);
            if (target == null)
            {
                return transform;
            }

            return target.Transform.Matrix;
        }
    }
}
