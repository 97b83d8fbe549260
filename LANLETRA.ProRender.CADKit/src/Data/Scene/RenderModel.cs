/*
 * Exposes render settings from two sources: texture compression comes from the Render section of
 * the current scene, while the device type and the uncertified-device switch live in a GlobalData
 * object kept in the registry and not tied to any scene. The registry-backed setters reload,
 * compare, and only on a real change write back, notify and call Changed.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class RenderModel : SceneDataModel
    {
        public bool AllowUncertifiedDevices
        {
            get { return GlobalData.AllowUncertifiedDevices; }
            set
            {
                // Reloading first means the whole object passed to WriteToRegistry is based on
                // current registry contents rather than the copy cached earlier.
                GlobalData = GlobalData.LoadFromRegistry();

                if (GlobalData.AllowUncertifiedDevices != value)
                {
                    GlobalData.AllowUncertifiedDevices = value;
                    GlobalData.WriteToRegistry(GlobalData);
                    NotifyPropertyChanged(nameof(AllowUncertifiedDevices));
                    Changed();
                }
            }
        }

        public RenderType Device
        {
            get { return GlobalData.RenderingType; }
            set
            {
                GlobalData = GlobalData.LoadFromRegistry();

                if (GlobalData.RenderingType != value)
                {
                    GlobalData.RenderingType = value;
                    GlobalData.WriteToRegistry(GlobalData);
                    NotifyPropertyChanged("Device");
                    Changed();
                }
            }
        }

        public bool TextureCompressionEnabled
        {
            get { return Data.TextureCompressionEnabled; }
            set { SetProperty(ref Data.TextureCompressionEnabled, value); }
        }

        private RenderData Data
        {
            get { return SceneData.Render; }
            set { SceneData.Render = value; }
        }


        /// <summary>
        /// This holds the cached registry settings, so getters return the copy from construction or
        /// from the last setter call, not a fresh read.
        /// </summary>
        private GlobalData GlobalData { get; set; }

        public RenderModel(
            ICommandService commands,
            IScriptEngine scripting,
            IEventAggregator events)
            : base("Render", commands, scripting, events, false)
        {
            GlobalData = GlobalData.LoadFromRegistry();
        }

        public override void SetSceneData(SceneData sceneData)
        {
            // This is evaluated before base.SetSceneData swaps the scene; otherwise Data would
            // compare the new section with itself.
            var isDirty = SceneData == null || !Data.Equals(sceneData.Render);
            base.SetSceneData(sceneData);

            if (!isDirty)
                return;

            NotifyPropertyChanged(null);
            Changed();
        }
    }
}
