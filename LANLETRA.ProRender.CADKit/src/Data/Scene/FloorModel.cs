/*
 * Exposes the floor's shadow, reflection and roughness values as bindable properties that read and
 * write the FloorSceneData held in the current SceneData. Each write goes through SetProperty on a
 * field of that shared object. When new SceneData arrives, the model compares the old and new
 * floors first, then refreshes bindings and announces the change with a FloorSceneDataChanged
 * event.
 */
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    /// <summary>
    /// Represents the floor
    /// </summary>
    public class FloorModel : SceneDataModel
    {
        /// <summary>
        /// Gets or sets the shadow.
        /// </summary>
        public double ShadowIntensity
        {
            get
            {
                return Data.ShadowIntensity;
            }

            set
            {
                // Passing the field by ref writes straight into the object held by
                // SceneData.Floor, so the edit lands in the scene data itself rather than in a
                // local value.
                SetProperty(ref Data.ShadowIntensity, value);
            }
        }

        /// <summary>
        /// Gets or sets the reflection.
        /// </summary>
        public double ReflectionIntensity
        {
            get
            {
                return Data.ReflectionIntensity;
            }

            set
            {
                SetProperty(ref Data.ReflectionIntensity, value);
            }
        }

        /// <summary>
        /// Gets or sets the roughness of the reflection
        /// </summary>
        public double Roughness
        {
            get
            {
                return Data.Roughness;
            }

            set
            {
                SetProperty(ref Data.Roughness, value);
            }
        }

        private FloorSceneData Data
        {
            get
            {
                return SceneData.Floor;
            }

            set
            {
                SceneData.Floor = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FloorModel"/> class.
        /// </summary>
        /// <param name="commands">The commands.</param>
        public FloorModel(
            ICommandService commands,
            IScriptEngine scripting,
            IEventAggregator events)
            : base("Floor", commands, scripting, events, true)
        {
        }

        public override void SetSceneData(SceneData sceneData)
        {
            // The comparison is made before base.SetSceneData replaces SceneData, because
            // afterwards Data would already return the new floor. The null check comes first
            // because Data reads SceneData.Floor.
            bool changed = SceneData == null || !Data.Equals(sceneData.Floor);
            base.SetSceneData(sceneData);

            if (!changed)
            {
                return;
            }

            // A null name is used because any of the three floor values may differ in the new
            // data.
            NotifyPropertyChanged(null);
            Changed();
        }

        protected override void Changed()
        {
            base.Changed();

            Events.Publish(new FloorSceneDataChanged(Data.Copy()));
        }
    }
}
