/*
 * Exposes the scene's animation settings for binding and editing. It reads and writes straight
 * through to SceneData.Animation, so each setter goes through the undoable SetProperty path. The
 * frame time limit is held as separate hour, minute and second fields; PostSetProperty folds them
 * back into one TimeSpan, and InitializeFromData splits it out again whenever new scene data
 * arrives. A change publishes AnimationDataChanged with a copy of the data, and every set through
 * PostSetProperty clears the turntable's default flag.
 */
using System.IO;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class AnimationModel : SceneDataModel
    {
        /// <summary>
        /// Editable parts of the frame time limit, kept here rather than in Data and combined in
        /// PostSetProperty.
        /// </summary>
        private int _completionHours;
        private int _completionMinutes;
        private int _completionSeconds;

        public AnimationType Type
        {
            get { return Data.Type; }
            set { SetProperty(ref Data.Type, value); }
        }

        public string OutputPath
        {
            get { return Data.OutputPath; }
            // The stored path always ends in .avi, so clip.mp4 is stored as clip.avi.
            set { SetProperty(ref Data.OutputPath, Path.ChangeExtension(value, "avi")); }
        }

        public double FramesPerSecond
        {
            get { return Data.FramesPerSecond; }
            set { SetDouble(ref Data.FramesPerSecond, value, 8); }
        }

        public bool KeepFrames
        {
            get { return Data.KeepFrames; }
            set { SetProperty(ref Data.KeepFrames, value); }
        }

        public FrameCompletionType FrameCompletionType
        {
            get { return Data.FrameCompletion.Type; }
            set { SetProperty(ref Data.FrameCompletion.Type, value); }
        }

        public int CompletionHours
        {
            get { return _completionHours; }
            set { SetProperty(ref _completionHours, value); }
        }

        public int CompletionMinutes
        {
            get { return _completionMinutes; }
            set { SetProperty(ref _completionMinutes, value); }
        }

        public int CompletionSeconds
        {
            get { return _completionSeconds; }
            set { SetProperty(ref _completionSeconds, value); }
        }

        public uint CompletionIterations
        {
            get { return Data.FrameCompletion.Iterations; }
            set { SetProperty(ref Data.FrameCompletion.Iterations, value); }
        }

        public TurntableType TurntableType
        {
            get { return Data.Turntable.Type; }
            set { SetProperty(ref Data.Turntable.Type, value); }
        }

        public double TurntableStartAngle
        {
            get { return Data.Turntable.StartAngle; }
            set { SetDouble(ref Data.Turntable.StartAngle, value, 8); }
        }

        public double TurntableEndAngle
        {
            get { return Data.Turntable.EndAngle; }
            set { SetDouble(ref Data.Turntable.EndAngle, value, 8); }
        }

        public double TurntableElevation
        {
            get { return Data.Turntable.Elevation; }
            set { SetDouble(ref Data.Turntable.Elevation, value, 8); }
        }

        public double TurntableHeight
        {
            get { return Data.Turntable.Height; }
            set { SetDouble(ref Data.Turntable.Height, value, 8); }
        }

        public double TurntableDistance
        {
            get { return Data.Turntable.Distance; }
            set { SetDouble(ref Data.Turntable.Distance, value, 8); }
        }

        public double TurntableFocalLength
        {
            get { return Data.Turntable.FocalLength; }
            set { SetDouble(ref Data.Turntable.FocalLength, value, 8); }
        }

        public double TurntableDuration
        {
            get { return Data.Turntable.Duration; }
            set { SetDouble(ref Data.Turntable.Duration, value, 8); }
        }

        /// <summary>
        /// Backed by the current scene data rather than a field, so replacing SceneData switches
        /// what every property above reads and writes.
        /// </summary>
        public AnimationData Data
        {
            get { return SceneData.Animation; }
            set { SceneData.Animation = value; }
        }

        public AnimationModel(ICommandService commands, IScriptEngine scripting, IEventAggregator events)
            : base("Animation", commands, scripting, events, true)
        {
        }

        public void SetOutputPath(string path)
        {
            // Resolves the path into a location and an asset path, then sets both inside one batch
            // so EndBatchUpdate records a single step that re-runs SetOutputPath with the same
            // path.
            var assetData = SceneData.GetAssetData(path);

            BeginBatchUpdate();

            Data.OutputLocation = assetData.Location;
            OutputPath = assetData.Path;

            EndBatchUpdate(nameof(SetOutputPath), path);
        }

        public override void SetSceneData(SceneData sceneData)
        {
            // Compared before the base call replaces SceneData; the first assignment always counts
            // as a change.
            bool changed = SceneData == null || !Data.Equals(sceneData.Animation);

            base.SetSceneData(sceneData);

            // The split time fields are refreshed even when nothing changed, so they always match
            // the new data.
            InitializeFromData();

            if (!changed)
            {
                return;
            }

            // A null name tells bindings that all properties changed.
            NotifyPropertyChanged(null);
            Changed();
        }

        protected override void PostSetProperty<T>(string propertyName, T newValue, T oldValue)
        {
            if (propertyName == nameof(CompletionHours) || 
                propertyName == nameof(CompletionMinutes) || 
                propertyName == nameof(CompletionSeconds))
            {
                // Example: setting CompletionMinutes to 5 while hours is 1 and seconds is 30
                // stores 01:05:30; TimeSpan also normalises out-of-range parts, so 90 seconds
                // becomes 1 minute 30 seconds.
                Data.FrameCompletion.Time = new System.TimeSpan(CompletionHours, CompletionMinutes, CompletionSeconds);
            }

            // Any edit, not only a turntable one, marks the turntable settings as no longer
            // default.
            Data.Turntable.IsDefault = false;

            base.PostSetProperty(propertyName, newValue, oldValue);
        }

        protected override void Changed()
        {
            base.Changed();

            Events.Publish(new AnimationDataChanged(Data.Copy()));
        }

        private void InitializeFromData()
        {
            // Only the hour, minute and second parts are kept, so any days or fractions of a
            // second in the stored limit are not shown in these fields.
            _completionHours = Data.FrameCompletion.Time.Hours;
            _completionMinutes = Data.FrameCompletion.Time.Minutes;
            _completionSeconds = Data.FrameCompletion.Time.Seconds;
        }
    }
}
