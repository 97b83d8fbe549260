using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    /// <summary>
    /// Exposes the stop criterion and the auto-save settings of SceneData.RenderCompletion.
    /// </summary>
    public class CompletionModel : SceneDataModel
    {
        /// <summary>
        /// Editable whole minutes of Data.TimeLimit; PostSetProperty writes them back.
        /// </summary>
        private uint _timeLimitMinutes;

        public CompletionType Type
        {
            get { return Data.Type; }
            set { SetProperty(ref Data.Type, value); }
        }

        /// <summary>
        /// The number of passes when Type is Iterations.
        /// </summary>
        public uint PassLimit
        {
            get { return Data.PassLimit.LimitCount; }
            set { SetProperty(ref Data.PassLimit.LimitCount, value); }
        }

        /// <summary>
        /// The render time when Type is Time.
        /// </summary>
        public uint TimeLimitMinutes
        {
            get { return _timeLimitMinutes; }
            set { SetProperty(ref _timeLimitMinutes, value); }
        }

        /// <summary>
        /// The stored path, relative to its asset location unless it is absolute.
        /// </summary>
        public string AutoSavePath
        {
            get { return Data.AutoSave.AutoSavePath; }
            set { SetProperty(ref Data.AutoSave.AutoSavePath, value); }
        }

        public ImageFormatInfo AutoSaveImageFormatInfo
        {
            get { return Data.AutoSave.ImageFormatInfo; }
        }

        /// <summary>
        /// Read through SceneData on every access, so replacing the scene data retargets every
        /// property.
        /// </summary>
        private CompletionData Data
        {
            get { return SceneData.RenderCompletion; }
            set { SceneData.RenderCompletion = value; }
        }

        public CompletionModel(ICommandService commands, IScriptEngine scripting, IEventAggregator events)
            : base("Completion", commands, scripting, events, false)
        {
        }

        /// <summary>
        /// Sets the file and its image format and turns auto-save on, in one batch. The path is
        /// split into an asset location and a path under it, as the other models store their files.
        /// </summary>
        public void SetAutoSaveFile(string path, string longName, string extension, ImageFileFlags flags, ImageFileWriter writer)
        {
            var asset = SceneData.GetAssetData(path);

            BeginBatchUpdate();

            Data.AutoSave.AutoSaveLocation = asset.Location;
            AutoSavePath = asset.Path;
            Data.AutoSave.ImageFormatInfo = new ImageFormatInfo(longName, extension, flags, writer);
            Data.AutoSave.Enabled = true;

            EndBatchUpdate(nameof(SetAutoSaveFile), path, longName, extension, flags, writer);
        }

        /// <summary>
        /// Whether the full auto-save path, location taken into account, can be written.
        /// </summary>
        public bool TestAutoSavePath()
        {
            return Data.AutoSave.TestPath();
        }

        public override void SetSceneData(SceneData sceneData)
        {
            // Compared before the base call, while Data still reads the previous settings.
            bool changed = SceneData == null || !Data.Equals(sceneData.RenderCompletion);

            base.SetSceneData(sceneData);
            _timeLimitMinutes = (uint)Data.TimeLimit.TimeSpan.TotalMinutes;

            if (!changed)
            {
                return;
            }

            NotifyPropertyChanged(null);
            Changed();
        }

        protected override void PostSetProperty<T>(string propertyName, T newValue, T oldValue)
        {
            if (propertyName == nameof(TimeLimitMinutes))
            {
                Data.TimeLimit.TimeSpan = System.TimeSpan.FromMinutes(_timeLimitMinutes);
            }

            base.PostSetProperty(propertyName, newValue, oldValue);
        }

        protected override void Changed()
        {
            base.Changed();
            Events.Publish(new CompletionDataChanged(Data.Copy()));
        }
    }
}
