using System;
using System.Collections.Generic;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data.Intermediate;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.CADKit.Data.Scene;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data
{
    /// <summary>
    /// Holds the scene data and the intermediate data, and the scene data models over them. The
    /// models register themselves in the script engine under their identifiers ("Animation",
    /// "Completion", "Debug", "Decals", "Environment", "Floor", "Lighting", "Quality", "Render",
    /// "Resolution"). SetSceneData must be called before the models are read.
    ///
    /// It turns model changes into the messages the engine handles: each DataModelChanged gives a
    /// SceneDataChanged with a copy of the scene data (the engine reads resolution, frame buffers
    /// and completion from it) and a StoreSceneData for the host; environment and lighting changes
    /// give the BackgroundDataChanged the engine renders with. A new scene's post effects and
    /// filters, which no model holds, are sent from SetSceneData; the models publish the other
    /// data messages themselves (decals, floor, quality).
    /// </summary>
    public class DataService : IDataService,
        IEventHandler<DataModelChanged>,
        IEventHandler<ModelDataChanged>,
        IEventHandler<BackgroundDataChanged>,
        IEventHandler<UnitsChanged>,
        IEventHandler<EnvironmentDataChanged>,
        IEventHandler<LightingDataChanged>
    {
        private readonly IEventAggregator _events;
        private readonly Dictionary<Type, SceneDataModel> _models = new Dictionary<Type, SceneDataModel>();

        /// <summary>
        /// Set while SetSceneData hands the new data to the models, whose change messages are then
        /// answered once, at the end.
        /// </summary>
        private bool _settingSceneData;

        /// <summary>
        /// The background message this service is publishing, which must not be taken for the
        /// host's background.
        /// </summary>
        private BackgroundDataChanged _publishedBackground;

        public SceneData SceneData { get; private set; }

        public IntermediateData IntermediateData { get; }

        public DataService(ICommandService commands, IScriptEngine scripting, IEventAggregator events)
        {
            _events = events;

            IntermediateData = new IntermediateData();

            // Subscribed before the models are built, so this service handles every message before
            // the panels do (CadKit.Start subscribes it again after the engine).
            events.Subscribe(this);

            Add(new AnimationModel(commands, scripting, events));
            Add(new CompletionModel(commands, scripting, events));
            Add(new DebugModel(commands, scripting, events));
            Add(new DecalsModel(IntermediateData, commands, scripting, events));
            Add(new EnvironmentModel(commands, scripting, events));
            Add(new FloorModel(commands, scripting, events));
            Add(new LightingModel(commands, scripting, events));
            Add(new QualityModel(commands, scripting, events));
            Add(new RenderModel(commands, scripting, events));
            Add(new ResolutionModel(commands, scripting, events));
        }

        /// <summary>
        /// The data object is kept, not copied: the models edit it in place and the host reads it
        /// back through SceneData. Listeners get one SceneDataChanged, the post effects, the filters and one background at the end.
        /// </summary>
        public void SetSceneData(SceneData data)
        {
            SceneData = data;

            _settingSceneData = true;
            try
            {
                foreach (var model in _models.Values)
                {
                    model.SetSceneData(data);
                }
            }
            finally
            {
                _settingSceneData = false;
            }

            _events.Publish(new SceneDataChanged(SceneData.Copy()));
            // No data model holds these sections; the engine takes them from their own messages.
            _events.Publish(new PostEffectsDataChanged(SceneData.PostProcess.Copy()));
            _events.Publish(new FiltersDataChanged(SceneData.Filters.Copy()));
            PublishBackground();
        }

        /// <summary>
        /// Re-links the decal targets to the bodies of the given model and sends the decals again.
        /// </summary>
        public void UpdateBodyTrackers(ModelData model)
        {
            SceneData.UpdateBodyTrackers(model);

            _events.Publish(new DecalsDataChanged(SceneData.Decals.Copy()));
        }

        public T GetModel<T>() where T : DataModel
        {
            if (!_models.TryGetValue(typeof(T), out SceneDataModel model))
            {
                throw new ArgumentException($"DataService::GetModel(): no data model of type '{typeof(T).Name}'.");
            }

            return (T)(DataModel)model;
        }

        public void Handle(DataModelChanged message)
        {
            if (_settingSceneData || SceneData == null)
            {
                return;
            }

            _events.Publish(new SceneDataChanged(SceneData.Copy()));
            _events.Publish(new StoreSceneData());
        }

        public void Handle(ModelDataChanged message)
        {
            IntermediateData.ActiveModelData = message.Data;
        }

        /// <summary>
        /// Keeps the host's background. When the environment is overridden or the lighting scales
        /// it, the background the engine should render differs, so that one is sent too.
        /// </summary>
        public void Handle(BackgroundDataChanged message)
        {
            if (message == _publishedBackground)
            {
                return;
            }

            IntermediateData.ActiveBackgroundData = message.Data;

            if (SceneData != null &&
                (SceneData.Environment.OverrideEnvironment || SceneData.Lighting.EnvironmentMultiplier != 1.0))
            {
                PublishBackground();
            }
        }

        public void Handle(UnitsChanged message)
        {
            IntermediateData.Units = message.Units;
        }

        public void Handle(EnvironmentDataChanged message)
        {
            if (!_settingSceneData)
            {
                PublishBackground();
            }
        }

        public void Handle(LightingDataChanged message)
        {
            if (!_settingSceneData)
            {
                PublishBackground();
            }
        }

        private void Add(SceneDataModel model)
        {
            _models.Add(model.GetType(), model);
        }

        /// <summary>
        /// The background the engine renders: the environment settings while they override the
        /// document, otherwise the host's background; its environment brightness is scaled by the
        /// lighting's environment multiplier. Nothing is sent while neither exists.
        /// </summary>
        private void PublishBackground()
        {
            if (SceneData == null)
            {
                return;
            }

            var environment = SceneData.Environment;
            var background = environment.OverrideEnvironment
                ? environment.GetBackgroundData()
                : IntermediateData.ActiveBackgroundData?.Copy();

            if (background == null)
            {
                return;
            }

            background.EnvironmentBrightness *= (float)SceneData.Lighting.EnvironmentMultiplier;

            var message = new BackgroundDataChanged(background);

            _publishedBackground = message;
            try
            {
                _events.Publish(message);
            }
            finally
            {
                _publishedBackground = null;
            }
        }
    }
}
