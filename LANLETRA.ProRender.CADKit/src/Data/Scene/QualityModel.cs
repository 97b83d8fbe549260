/*
 * Exposes the scene's mesh quality, maximum ray bounces and ray epsilon as bindable properties
 * over the Quality section of the current SceneData. It also publishes a QualityDataChanged event
 * carrying the result of Data.Copy() whenever Changed runs, including when a scene with different
 * quality values is attached.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class QualityModel : SceneDataModel
    {
        public MeshQuality MeshQuality
        {
            get { return Data.MeshQuality; }
            set { SetProperty(ref Data.MeshQuality, value); }
        }

        public uint MaxRayBounces
        {
            get { return Data.MaxRayBounces; }
            set { SetProperty(ref Data.MaxRayBounces, value); }
        }

        public float RayEpsilon
        {
            get { return Data.RayEpsilon; }
            set { SetProperty(ref Data.RayEpsilon, value); }
        }

        private QualityData Data
        {
            get { return SceneData.Quality; }
            set { SceneData.Quality = value; }
        }

        public QualityModel(
            ICommandService commands,
            IScriptEngine scripting,
            IEventAggregator events)
            : base("Quality", commands, scripting, events, false)
        { }

        public override void SetSceneData(SceneData sceneData)
        {
            // This is computed before the base call replaces SceneData, because afterwards Data
            // would point at the new section and compare it with itself; with no previous scene
            // the data counts as changed.
            var isDirty = SceneData == null || !Data.Equals(sceneData.Quality);
            base.SetSceneData(sceneData);

            if (!isDirty)
                return;

            // A null name tells listeners that every property may have changed.
            NotifyPropertyChanged(null);
            Changed();
        }

        protected override void Changed()
        {
            base.Changed();
            Events.Publish(new QualityDataChanged(Data.Copy()));
        }
    }
}
