/*
 * The material system interface. It creates decal materials and looks up standard, uber or general
 * materials from MaterialData, with an optional UV source or a shape. It also handles model and
 * decal change messages and updates decals for a group id.
 */
using LANLETRA.ProRender.Engine.Core;
using LANLETRA.ProRender.Engine.Materials.Decals;
using LANLETRA.ProRender.Engine.Materials.Nodes.Values;
using LANLETRA.ProRender.Engine.Shapes;
using LANLETRA.ProRender.Framework.Data;

namespace LANLETRA.ProRender.Engine.Materials
{
    public interface IRprMaterials : IRprSystem
    {
        RprMaterialSystem System { get; }

        RprDecalMaterial CreateDecalMaterial();

        RprMaterial GetMaterial(MaterialData data, RprValue uvSource = null);

        RprMaterial GetMaterial(MaterialData data, RprShape shape);

        RprStandardMaterial GetStandardMaterial(MaterialData data, RprValue uvSource = null);

        RprUberMaterial GetUberMaterial(MaterialData data, RprValue uvSource = null);

        void Handle(ModelDataChanged message);

        void Handle(DecalsDataChanged message);

        void UpdateDecals(string groupId);
    }
}
