/*
 * Keeps the ordered decal models of the current scene in step with the scene's DecalsData. Each
 * DecalData in Data.Decals gets one DecalModel, held in _decals at the same index and in _decalMap
 * under its id. Adding, deleting and reordering edit both sides together inside a batch and then
 * publish DecalsModelChanged, while loading new scene data or restoring an undo snapshot rebuilds
 * every model. It also hands out unique decal ids and names, and republishes any single decal's
 * DecalDataChanged as DecalsDataChanged.
 */
using System.Collections.Generic;
using System.Linq;
using LANLETRA.ProRender.CADKit.Data.Intermediate;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.CADKit.Scripting;
using LANLETRA.ProRender.CADKit.Commands;
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Framework.Events;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.CADKit.Data.Scene
{
    public class DecalsModel : SceneDataModel, IEventHandler<DecalDataChanged>
    {
        private IntermediateData _intermediateData;

        /// <summary>
        /// _decals and Data.Decals must list the same decals in the same order, because RemoveDecal
        /// and AddDecal use one index for both.
        /// </summary>
        private List<DecalModel> _decals;
        private Dictionary<string, DecalModel> _decalMap;

        private DecalsData Data { get { return SceneData.Decals; } set { SceneData.Decals = value; } }

        public List<DecalModel> Decals { get { return _decals; } }

        /// <summary>
        /// Reading a key that is not in the map throws KeyNotFoundException.
        /// </summary>
        public DecalModel this[string key] { get { return _decalMap[key]; } set { _decalMap[key] = value; } }

        public DecalsModel(IntermediateData intermediateData, ICommandService commands, IScriptEngine scripting, IEventAggregator events) : base("Decals", commands, scripting, events, false)
        {
            _intermediateData = intermediateData;

            _decalMap = new Dictionary<string, DecalModel>();
            _decals = new List<DecalModel>();

            events.Subscribe(this);
        }

        /// <summary>
        /// Appends 2, 3 and so on with no separator until no decal in the scene data has that id:
        /// if "Logo" is taken the result is "Logo2", then "Logo3".
        /// </summary>
        public string GetDecalId(string id)
        {
            int count = 2;
            string decalId = id;
            while (Data.Decals.Any(d => d.Id == decalId))
            {
                decalId = id + (count++);
            }
            return decalId;
        }
        public string GetDecalName(string name)
        {
            int count = 2;
            string decalName = name;
            while (Data.Decals.Any(d => d.Name == decalName))
            {
                decalName = name + " " + (count++);
            }
            return decalName;
        }
        /// <summary>
        /// The data record joins the scene list before its model is built, and the model's
        /// constructor fills in any missing id and name; ModelChanged is published after the batch
        /// ends.
        /// </summary>
        public void NewDecal(string colorImagePath)
        {
            AssetData asset = SceneData.GetAssetData(colorImagePath);
            BeginBatchUpdate();

            DecalData decal = new DecalData(asset.Path, asset.Location);
            Data.Decals.Add(decal);

            DecalModel decalModel = new DecalModel(decal, this, _intermediateData, Commands, Scripting, Events);
            _decalMap.Add(decal.Id, decalModel);
            _decals.Add(decalModel);

            EndBatchUpdate(nameof(NewDecal), colorImagePath);

            ModelChanged(addedDecal: decalModel);
        }
        /// <summary>
        /// An unknown id still opens and closes a batch and publishes ModelChanged with a null
        /// removed decal.
        /// </summary>
        public void DeleteDecal(string decalId)
        {
            BeginBatchUpdate();

            DecalModel decalModel = null;
            if (_decalMap.TryGetValue(decalId, out decalModel))
            {
                Data.Decals.Remove(decalModel.Data);
                _decalMap.Remove(decalId);
                _decals.Remove(decalModel);
            }

            EndBatchUpdate(nameof(DeleteDecal), decalId);
            ModelChanged(removedDecal: decalModel);
        }
        /// <summary>
        /// Moves the decal one index later in the list; the last decal, or one not in the list,
        /// stays where it is. An id missing from the map throws before that check.
        /// </summary>
        public void MoveDecalUp(string decalId)
        {
            DecalModel decal = _decalMap[decalId];
            int index = _decals.IndexOf(decal);
            if (index < 0 || index >= _decals.Count - 1) return;
            BeginBatchUpdate(nameof(MoveDecalDown), decalId);
            AddDecal(index + 1, RemoveDecal(index));
            EndBatchUpdate(nameof(MoveDecalUp), decalId);
            ModelChanged(reordered: true);
        }
        public void MoveDecalDown(string decalId)
        {
            DecalModel decal = _decalMap[decalId];
            int index = _decals.IndexOf(decal);
            // The first decal cannot move any further forward.
            if (index <= 0) return;
            BeginBatchUpdate(nameof(MoveDecalUp), decalId);
            AddDecal(index - 1, RemoveDecal(index));
            EndBatchUpdate(nameof(MoveDecalDown), decalId);
            ModelChanged(reordered: true);
        }

        public override void SetSceneData(SceneData sceneData)
        {
            // The comparison reads the old Data, so it has to run before the base replaces
            // SceneData; models are rebuilt only on first load or when the decal data differs.
            bool init = SceneData == null || !Data.Equals(sceneData.Decals);
            base.SetSceneData(sceneData);

            if (!init)
                return;

            PopulateDecals();
        }

        public override object GetMementoData()
        {
            return Data.Copy();
        }
        /// <summary>
        /// Loads a copy of the snapshot into the current DecalsData and rebuilds every DecalModel,
        /// so model instances held elsewhere are replaced.
        /// </summary>
        public override void SetMementoData(object mementoData)
        {
            DecalsData data = mementoData as DecalsData;
            if (Data.Equals(data)) return;
            Data.Set(data.Copy());
            PopulateDecals();
        }
        public override bool CompareMementoData(object mementoData)
        {
            DecalsData data = mementoData as DecalsData;
            return !Data.Equals(data);
        }

        protected override void Changed()
        {
            base.Changed();
            Events.Publish(new DecalsDataChanged(Data.Copy()));
        }

        /// <summary>
        /// Relays a change to any single decal as a change of the whole collection.
        /// </summary>
        void IEventHandler<DecalDataChanged>.Handle(DecalDataChanged message)
        {
            Events.Publish(new DecalsDataChanged(Data.Copy()));
        }

        private void ModelChanged(DecalModel addedDecal = null, DecalModel removedDecal = null, bool reordered = false)
        {
            Events.Publish(new DecalsModelChanged(addedDecal, removedDecal, reordered));
        }

        /// <summary>
        /// Discards all models and creates one per data record in list order, then raises a
        /// nameless property change, Changed, and a ModelChanged with no added or removed decal.
        /// </summary>
        private void PopulateDecals()
        {
            _decalMap.Clear();
            _decals.Clear();
            foreach (DecalData decal in Data.Decals)
            {
                DecalModel decalModel = new DecalModel(decal, this, _intermediateData, Commands, Scripting, Events);
                _decalMap.Add(decal.Id, decalModel);
                _decals.Add(decalModel);
            }
            NotifyPropertyChanged(null);
            Changed();

            ModelChanged();
        }

        private DecalModel RemoveDecal(int index)
        {
            DecalModel decal = _decals[index];
            _decals.RemoveAt(index);
            Data.Decals.RemoveAt(index);
            return decal;
        }
        private void AddDecal(int index, DecalModel decal)
        {
            _decals.Insert(index, decal);
            Data.Decals.Insert(index, decal.Data);
        }

        private DecalData CreateDecalP2D(string fileName)
        {
            return new DecalData();
        }
    }
}
