/*
 * Declares access to the current scene data and intermediate data, replacing the scene data,
 * updating body trackers from a model, and getting a data model by type.
 */
using LANLETRA.ProRender.CADKit.Data.Intermediate;
using LANLETRA.ProRender.CADKit.Data.Model;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.CADKit.Data
{
    public interface IDataService
    {
        SceneData SceneData { get; }

        IntermediateData IntermediateData { get; }

        void SetSceneData(SceneData data);

        void UpdateBodyTrackers(ModelData model);

        T GetModel<T>() where T : DataModel;
    }
}
