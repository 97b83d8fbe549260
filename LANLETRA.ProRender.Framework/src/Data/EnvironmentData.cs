/*
 * Holds one scene's environment and background settings and turns them into the BackgroundData the
 * renderer reads. Each image is stored as a relative path plus an AssetLocation.
 * UpdateAssetLocations resolves any location that is still Unknown through SceneData.GetAssetData.
 * The two Full path properties join each pair back into one path through
 * SceneData.GetFullAssetPath. Copy goes through the copy constructor, and Equals compares every
 * stored field one by one.
 */
using LANLETRA.ProRender.Framework.Maths;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    using Newtonsoft.Json;

    /// <summary>
    /// Scene environment and background settings. Image paths are kept relative to an
    /// AssetLocation.
    /// </summary>
    public class EnvironmentData : IEquatable<EnvironmentData>
    {
        /// <summary>
        /// Environment overriden by user for this scene.
        /// </summary>
        public bool OverrideEnvironment;
        
        /// <summary>
        /// Each image is a location and path pair, and the two must change together because the
        /// full path is built from both.
        /// </summary>
        public AssetLocation BackgroundImageLocation;
        public string BackgroundImagePath;

        public AssetLocation EnvironmentImageLocation;
        public string EnvironmentImagePath;
        public float EnvironmentRotation;
        public EnvironmentType EnvironmentType;
        public BackgroundType BackgroundType;
        
        public bool CustomSettingsSet;
        public Color TopGradientColor = Color.White;
        public Color BottomGradientColor = Color.Black;

        /// <summary>
        /// The defaults are no override, an image-based lighting environment, no background, empty
        /// image paths and zero rotation. The locations are left at the enum's zero value.
        /// </summary>
        public EnvironmentData()
        {
            OverrideEnvironment = false;
            CustomSettingsSet = false;
            BackgroundImagePath = "";
            EnvironmentImagePath = "";
            EnvironmentRotation = 0f;

            EnvironmentType = EnvironmentType.Ibl;
            BackgroundType = BackgroundType.None;
            TopGradientColor = Color.White;
            BottomGradientColor = Color.Black;
        }

        public EnvironmentData(EnvironmentData other)
        {
            // Null paths in the source are set to empty on the source object as well, so the
            // Equals call on these strings cannot meet null.
            if (other.BackgroundImagePath == null)
                other.BackgroundImagePath = "";

            if (other.EnvironmentImagePath == null)
                other.EnvironmentImagePath = "";

            OverrideEnvironment = other.OverrideEnvironment;
            CustomSettingsSet = other.CustomSettingsSet;

            BackgroundImageLocation = other.BackgroundImageLocation;
            BackgroundImagePath = other.BackgroundImagePath;

            EnvironmentImageLocation = other.EnvironmentImageLocation;
            EnvironmentImagePath = other.EnvironmentImagePath;
            EnvironmentRotation = other.EnvironmentRotation;

            EnvironmentType = other.EnvironmentType;
            BackgroundType = other.BackgroundType;

            TopGradientColor = other.TopGradientColor;
            BottomGradientColor = other.BottomGradientColor;
        }

        /// <summary>
        /// Only locations still Unknown are resolved, and the path may be rewritten to match the
        /// resolved location.
        /// </summary>
        public void UpdateAssetLocations()
        {
            // A location that is no longer Unknown is left alone, so running this again does not
            // change a pair that is already resolved.
            if (BackgroundImageLocation == AssetLocation.Unknown)
            {
                // Location and path come from the same lookup result, so they stay a matching
                // pair.
                var backgroundAssetData = SceneData.GetAssetData(BackgroundImagePath);
                BackgroundImageLocation = backgroundAssetData.Location;
                BackgroundImagePath = backgroundAssetData.Path;
            }

            if (EnvironmentImageLocation == AssetLocation.Unknown)
            {
                var environmentAssetData = SceneData.GetAssetData(EnvironmentImagePath);
                EnvironmentImageLocation = environmentAssetData.Location;
                EnvironmentImagePath = environmentAssetData.Path;
            }
        }

        /// <summary>
        /// This is not serialised. It is rebuilt from the stored pair on each read, so it follows
        /// any later change to the path or the location.
        /// </summary>
        [JsonIgnore]
        public string FullBackgroundImagePath => SceneData.GetFullAssetPath(BackgroundImagePath, BackgroundImageLocation);

        [JsonIgnore]
        public string FullEnvironmentImagePath => SceneData.GetFullAssetPath(EnvironmentImagePath, EnvironmentImageLocation);

        /// <summary>
        /// Image paths are made full and lower-cased here. EnvironmentColor is taken from
        /// TopGradientColor, so the environment colour and the gradient top share one value; a
        /// white top gradient gives a white environment colour.
        /// </summary>
        public BackgroundData GetBackgroundData()
        {
            return new BackgroundData
            {
                EnvironmentImagePath = FullEnvironmentImagePath.ToLower(),
                BackgroundImagePath = FullBackgroundImagePath.ToLower(),
                BackgroundType = BackgroundType,
                EnvironmentType = EnvironmentType,
                EnvironmentColor = TopGradientColor,
                TopGradientColor = TopGradientColor,
                BottomGradientColor = BottomGradientColor,
                EnvironmentRotation = EnvironmentRotation,
            };
        }

        /// <summary>
        /// Paths are compared case-sensitively, even though GetBackgroundData lower-cases them. Two
        /// settings whose paths differ only in case are unequal here but give the same
        /// BackgroundData paths. This object's own paths must be non-null, because Equals is called
        /// on them.
        /// </summary>
        public bool Equals(EnvironmentData other)
        {
            return other != null
                && OverrideEnvironment.Equals(other.OverrideEnvironment)
                && BackgroundImageLocation.Equals(other.BackgroundImageLocation)
                && BackgroundImagePath.Equals(other.BackgroundImagePath)
                && EnvironmentImageLocation.Equals(other.EnvironmentImageLocation)
                && EnvironmentImagePath.Equals(other.EnvironmentImagePath)
                && EnvironmentRotation.Equals(other.EnvironmentRotation)
                && TopGradientColor.Equals(other.TopGradientColor)
                && BottomGradientColor.Equals(other.BottomGradientColor)
                && CustomSettingsSet.Equals(other.CustomSettingsSet)
                && EnvironmentType.Equals(other.EnvironmentType)
                && BackgroundType.Equals(other.BackgroundType);
        }

        /// <summary>
        /// This runs the copy constructor, which also replaces null paths on this object with empty
        /// strings.
        /// </summary>
        public EnvironmentData Copy()
        {
            return new EnvironmentData(this);
        }

        /// <summary>
        /// Write-only aliases of existing fields, used for binding.
        /// </summary>
        public bool OverrideSwEnvironment
        {
            // Each alias has no getter, so setting it is the same as setting the field it names,
            // and reads go through that field.
            set { OverrideEnvironment = value; }
        }

        public BackgroundType SelectedBackgroundOption
        {
            set { BackgroundType = value; }
        }

        public EnvironmentType SelectedEnvironmentType
        {
            set { EnvironmentType = value; }
        }
    }
}
