namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// One of these is published on every change in global state (global settings updated).
    /// </summary>
    public class GlobalDataChanged
    {
        /// <summary>
        /// Holds the instance passed in, not a copy.
        /// </summary>
        public GlobalData Data { get; }

        public GlobalDataChanged(GlobalData data)
        {
            this.Data = data;
        }
    }
}
