namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents a lights data changed event.
    /// </summary>
    public class LightsDataChanged
    {
        /// <summary>
        /// The light data.
        /// </summary>
        public LightsData Data { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="LightsDataChanged"/> class.
        /// </summary>
        /// <param name="data">The light data.</param>
        public LightsDataChanged(LightsData data)
        {
            // The event holds the reference it is given, not a copy, so later edits to that
            // LightsData show through it.
            Data = data;
        }
    }
}
