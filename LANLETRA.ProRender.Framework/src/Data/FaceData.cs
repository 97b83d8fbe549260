/*
 * Describes a face as entity data with two ids, its owning body and its local bounds; WorldBounds
 * maps those bounds through the parent's transform whenever a parent with a transform exists.
 */
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
    public class FaceData : EntityData
    {
        public int Id { get; set; }
        public uint RprId { get; set; }

        public BodyData Body { get; set; }
        public BoundingBox Bounds { get; set; }
        public BoundingBox WorldBounds
        {
            get
            {
                // Without a parent or a parent transform the local bounds are returned as they
                // are, so world and local bounds coincide.
                return (Parent != null && Parent.Transform != null) ?
                    Bounds.Transform(Parent.Transform) : Bounds;
            }
        }
    }
}
