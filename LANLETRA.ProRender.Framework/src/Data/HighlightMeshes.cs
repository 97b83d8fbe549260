namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Event broadcast to highlight a group or shape of meshes.
    /// </summary>
    public class HighlightMeshes
    {
        /// <summary>
        /// The Id of the currently highlighted group.
        /// </summary>
        public string GroupId { get; }

        /// <summary>
        /// The Id of the currently selected shape.
        /// </summary>
        public int ShapeId { get; }

        /// <summary>
        /// With no arguments the message carries a null group and a shape id of -1.
        /// </summary>
        public HighlightMeshes(string groupId = null, int shapeId = -1)
        {
            GroupId = groupId;
            ShapeId = shapeId;
        }
    }
}
