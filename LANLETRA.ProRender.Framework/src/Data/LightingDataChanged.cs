namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Data changed message broadcasted when lighting data has been changed.
    /// </summary>
    public class LightingDataChanged
    {
        /// <summary>
        /// Holds the instance passed in, not a copy.
        /// </summary>
        public LightingData Data { get; }

        public LightingDataChanged(LightingData data)
        {
            this.Data = data;
        }
    }
}
