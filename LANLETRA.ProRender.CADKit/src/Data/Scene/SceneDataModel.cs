using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    /// <summary>
    /// A root property model that gets its scene data after construction. It always passes a null
    /// parent, so it registers itself with the script engine and resolves to itself.
    /// </summary>
    public class SceneDataModel : PropertyDataModel
    {
        protected SceneData SceneData { get; private set; }

        public SceneDataModel(string identifier, ICommandService commands, IScriptEngine scripting, IEventAggregator events, bool useIdentifierAsCommandPrefix = false) :
            base(identifier, null, commands, scripting, events, useIdentifierAsCommandPrefix ? identifier : "")
        { }

        /// <summary>
        /// This is virtual, so derived models can react when the scene data is replaced.
        /// </summary>
        public virtual void SetSceneData(SceneData sceneData)
        {
            SceneData = sceneData;
        }
    }
}
