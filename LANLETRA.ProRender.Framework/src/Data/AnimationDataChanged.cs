namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Data changed message broadcasted when animation data has been changed.
    /// </summary>
    public class AnimationDataChanged
    {
        /// <summary>
        /// Holds the instance passed in, not a copy, so later edits to it are seen by receivers.
        /// </summary>
        public AnimationData Data { get; }

        public AnimationDataChanged(AnimationData data)
        {
            this.Data = data;
        }
    }
}
