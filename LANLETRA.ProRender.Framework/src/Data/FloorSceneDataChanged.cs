namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents a floor scene data changed event.
    /// </summary>
    public class FloorSceneDataChanged
    {
        /// <summary>
        /// The floor scene data.
        /// </summary>
        public FloorSceneData Data { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="FloorSceneDataChanged"/> class.
        /// </summary>
        /// <param name="data">The floor scene data.</param>
        public FloorSceneDataChanged(FloorSceneData data)
        {
            // The event holds the reference it is given, so later edits to that instance show
            // through it; pass a Copy to keep a snapshot.
            Data = data;
        }
    }
}
