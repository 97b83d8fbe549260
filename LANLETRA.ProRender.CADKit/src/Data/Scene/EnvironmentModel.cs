/*
 * Exposes the scene's environment settings (override flag, IBL image and rotation, background
 * type, background image and gradient colours) as properties that read and write the
 * EnvironmentData held by the current SceneData. Single-field writes go through SetProperty, while
 * the two image setters resolve a path into an asset location and path and make both writes inside
 * one batch update. When a new SceneData arrives, the old and new environment are compared. Only
 * if they differ, or no scene was set before, does the model raise a null-named property change
 * and publish an EnvironmentDataChanged event built from Data.Copy().
 */
using LANLETRA.ProRender.Framework.Maths;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.CADKit.Commands;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class EnvironmentModel : SceneDataModel
    {
        public bool OverrideEnvironment
        {
            get { return Data.OverrideEnvironment; }
            set
            {
                // Turning the override on also marks the settings as custom, so
                // EnvironmentViewModel stops copying background defaults over them. Turning it off
                // leaves CustomSettingsSet as it is.
                if (value)
                {
                    Data.CustomSettingsSet = true;
                }
                SetProperty(ref Data.OverrideEnvironment, value);
            }
        }

        public EnvironmentType EnvironmentType
        {
            get { return Data.EnvironmentType; }
            set { SetProperty(ref Data.EnvironmentType, value); }
        }

        public BackgroundType BackgroundType
        {
            get { return Data.BackgroundType; }
            set { SetProperty(ref Data.BackgroundType, value); }
        }

        public string EnvironmentImagePath
        {
            get { return Data.EnvironmentImagePath; }
            set { SetProperty(ref Data.EnvironmentImagePath, value); }
        }

        public float EnvironmentRotation
        {
            get { return Data.EnvironmentRotation; }
            set { SetProperty(ref Data.EnvironmentRotation, value); }
        }

        public string BackgroundImagePath
        {
            get { return Data.BackgroundImagePath; }
            set { SetProperty(ref Data.BackgroundImagePath, value); }
        }

        public Color TopGradientColor
        {
            get { return Data.TopGradientColor; }
            set { SetProperty(ref Data.TopGradientColor, value); }
        }

        public Color BottomGradientColor
        {
            get { return Data.BottomGradientColor; }
            set { SetProperty(ref Data.BottomGradientColor, value); }
        }
        
        /// <summary>
        /// Hides the base Data with the typed environment of the current SceneData, read afresh on
        /// each access, so after SetSceneData every property follows the new scene's object.
        /// </summary>
        public new EnvironmentData Data
        {
            get { return SceneData.Environment; }
            set { SceneData.Environment = value; }
        }

        public EnvironmentModel(ICommandService commands, IScriptEngine scripting, IEventAggregator events) :
            base("Environment", commands, scripting, events, false)
        {
        }

        /// <summary>
        /// Stores the resolved location straight on Data and the resolved path through the
        /// property. Both writes sit between BeginBatchUpdate and EndBatchUpdate, which receives
        /// the method name and the unresolved path as given.
        /// </summary>
        public void SetEnvironmentImage(string path)
        {
            var asset = SceneData.GetAssetData(path);
            BeginBatchUpdate();
            Data.EnvironmentImageLocation = asset.Location;
            EnvironmentImagePath = asset.Path;
            EndBatchUpdate(nameof(SetEnvironmentImage), path);
        }

        public void SetBackgroundImage(string path)
        {
            var asset = SceneData.GetAssetData(path);
            BeginBatchUpdate();
            Data.BackgroundImageLocation = asset.Location;
            BackgroundImagePath = asset.Path;
            EndBatchUpdate(nameof(SetBackgroundImage), path);
        }
        
        public override void SetSceneData(SceneData sceneData)
        {
            // Must be computed before base.SetSceneData: afterwards Data points at
            // sceneData.Environment and would only be compared with itself. The null check
            // short-circuits the first call, where Data cannot be read, and forces a notification.
            var notify = SceneData == null || !Data.Equals(sceneData.Environment);

            base.SetSceneData(sceneData);

            if (!notify)
                return;

            // A null property name reaches EnvironmentViewModel.OnModelPropertyChanged as the null
            // case, which refreshes both previews.
            NotifyPropertyChanged(null);
            Changed();
        }

        /// <summary>
        /// Runs the base handling first, then publishes the result of Data.Copy() rather than the
        /// live Data object.
        /// </summary>
        protected override void Changed()
        {
            base.Changed();
            Events.Publish(new EnvironmentDataChanged(Data.Copy()));
        }
    }
}
