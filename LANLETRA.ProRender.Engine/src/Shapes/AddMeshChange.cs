/*
 * Applies a queued mesh change to the model. It can add a new base shape to a group, update the
 * first shape of an existing group, or add an instance of another group's first shape.
 * Unrecognized mesh types are ignored.
 */
using LANLETRA.ProRender.Framework.Data;
using System;
using LANLETRA.ProRender.Engine;
using LANLETRA.ProRender.Engine.Shapes;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class AddMeshChange : BaseChange
    {
        public MeshData Data { get; }
        public AddMeshChange(MeshData data)
        {
            Data = data;
        }

        public override void Apply(RprModel model)
        {
            var materialSystem = model.Renderer.Systems.Materials;
            var shapeGroup = model.GetShapeGroup(Data.GroupId, true);

            switch (Data.Type)
            {
                case MeshDataType.BaseMesh:
                    shapeGroup.Add(new RprShape(model.Context, materialSystem, Data));
                    break;
                case MeshDataType.BaseMeshUpdate:
                    // An update replaces data on shape 0 of the group, which is treated as that
                    // group's base mesh.
                    model.GetShapeGroup(Data.GroupId, false).GetShape(0).Update(Data);
                    break;
                case MeshDataType.MeshInstance:
                    // An instance reuses shape 0 of the group named by BaseMeshId, so that base
                    // mesh must already have been added.
                    var baseMesh = model.GetShapeGroup(Data.BaseMeshId, false).GetShape(0);
                    shapeGroup.Add(new RprShapeInstance(model.Context, materialSystem, baseMesh, Data));
                    break;
                default:
                    break;
            }
        }
    }
}
