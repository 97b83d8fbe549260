/*
 * Exposes the scene's environment and emissive multipliers as properties over the LightingData of
 * the current SceneData. When the scene changes, it raises a null-named property change and
 * publishes LightingDataChanged with Data.Copy(), but only when the lighting data differ or no
 * scene was set before.
 */
using Microsoft.Scripting.Utils;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.CADKit.Commands;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class LightingModel : SceneDataModel
    {
        public double EnvironmentMultiplier
        {
            get { return Data.EnvironmentMultiplier; }
            set { SetProperty(ref Data.EnvironmentMultiplier, value); }
        }

        public double EmissiveMultiplier
        {
            get { return Data.EmissiveMultiplier; }
            set { SetProperty(ref Data.EmissiveMultiplier, value); }
        }
        
        /// <summary>
        /// Private here, so outside code reaches lighting values only through the two multiplier
        /// properties. Each read follows the current SceneData.
        /// </summary>
        private new LightingData Data
        {
            get { return SceneData.Lighting; }
            set { SceneData.Lighting = value; }
        }

        public LightingModel(ICommandService commands, IScriptEngine scripting, IEventAggregator events) :
            base("Lighting", commands, scripting, events, true)
        {
        }

        public override void SetSceneData(SceneData sceneData)
        {   
            // Evaluated before the base call swaps SceneData; otherwise the comparison would be
            // between the new lighting data and itself.
            var notify = SceneData == null || !Data.Equals(sceneData.Lighting);

            base.SetSceneData(sceneData);

            if (!notify)
                return;

            NotifyPropertyChanged(null);
            Changed();
        }

        protected override void Changed()
        {
            base.Changed();
            Events.Publish(new LightingDataChanged(Data.Copy()));
        }
    }
}
