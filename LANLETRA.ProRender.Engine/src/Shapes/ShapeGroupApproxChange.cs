/*
 * Sets the maximum edge length used for approximating a named shape group. A group missing from
 * the model is silently skipped.
 */
using LANLETRA.ProRender.Framework.Data;
using LANLETRA.ProRender.Engine;
using LANLETRA.ProRender.Engine.Shapes;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public class ShapeGroupApproxChange : BaseChange
    {
        public string GroupId { get; }
        public float MaxEdgeLength { get; }
        public ShapeGroupApproxChange(string groupId, float maxEdgeLength)
        {
            GroupId = groupId;
            MaxEdgeLength = maxEdgeLength;
        }

        public override void Apply(RprModel model)
        {
            RprShapeGroup shapeGroup;
            if (model.ShapeGroups.TryGetValue(GroupId, out shapeGroup))
            {
                shapeGroup.SetApprox(MaxEdgeLength);
            }
        }
    }
}
