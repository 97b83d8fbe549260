/*
 * Holds the settings for rendering an animation: its type, where output goes, frame rate, whether
 * frames are kept, and nested frame-completion and turntable settings. The copy constructor and
 * Copy build new FrameCompletionData and TurntableData objects instead of sharing the other
 * instance's, so editing a copy leaves the source unchanged. Equals compares every field and also
 * compares both nested objects.
 */
using LANLETRA.ProRender.Framework.Localization;
using Newtonsoft.Json;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public enum AnimationType
    {
        [LocalizedDescription("TurntableDescription")]
        Turntable
    }

    public class AnimationData : IEquatable<AnimationData>
    {
        public AnimationType Type;

        public AssetLocation OutputLocation;
        public string OutputPath;

        public double FramesPerSecond;
        public bool KeepFrames;

        public FrameCompletionData FrameCompletion;

        public TurntableData Turntable;

        /// <summary>
        /// Computed from OutputPath and OutputLocation on every read, so Json.NET skips it and it
        /// is never stored.
        /// </summary>
        [JsonIgnore]
        public string FullOutputPath
        {
            get { return SceneData.GetFullAssetPath(OutputPath, OutputLocation); }
        }

        public AnimationData()
        {
            Type = AnimationType.Turntable;
            OutputPath = "";
            FramesPerSecond = 30;
            KeepFrames = true;

            FrameCompletion = new FrameCompletionData();

            Turntable = new TurntableData();
        }

        public AnimationData(AnimationData other)
        {
            Type = other.Type;
            OutputLocation = other.OutputLocation;
            OutputPath = other.OutputPath;
            FramesPerSecond = other.FramesPerSecond;
            KeepFrames = other.KeepFrames;

            // Nested objects go through their own copy constructors, because a plain assignment
            // would let both instances share and change one object.
            FrameCompletion = new FrameCompletionData(other.FrameCompletion);

            Turntable = new TurntableData(other.Turntable);
        }

        public AnimationData Copy()
        {
            return new AnimationData(this);
        }

        public void UpdateAssetLocations() 
        {
            // Only a path with no resolved location is looked up, and then both the location and
            // the path are replaced from the returned asset data.
            if (OutputLocation == AssetLocation.None)
            {
                var outputAssetData = SceneData.GetAssetData(OutputPath);
                OutputLocation = outputAssetData.Location;
                OutputPath = outputAssetData.Path;
            }
        }

        public bool Equals(AnimationData other)
        {
            return Type == other.Type &&
                   OutputLocation == other.OutputLocation &&
                   OutputPath == other.OutputPath &&
                   FramesPerSecond == other.FramesPerSecond &&
                   KeepFrames == other.KeepFrames &&
                   FrameCompletion.Equals(other.FrameCompletion) &&
                   Turntable.Equals(other.Turntable);
        }
    }
}
