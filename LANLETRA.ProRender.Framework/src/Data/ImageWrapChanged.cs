namespace LANLETRA.ProRender.Framework.Data
{
    /// <summary>
    /// Represents an image wrap change event.
    /// </summary>
    public class ImageWrapChanged
    {
        /// <summary>
        /// The image ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// A value indicating whether to repeat on the U axis.
        /// </summary>
        public bool RepeatU { get; set; }

        /// <summary>
        /// A value indicating whether to repeat on the V axis.
        /// </summary>
        public bool RepeatV { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageWrapChanged"/> class.
        /// </summary>
        /// <param name="id">The image ID.</param>
        /// <param name="repeatU">A value indicating whether to repeat on the U axis.</param>
        /// <param name="repeatV">A value indicating whether to repeat on the V axis.</param>
        public ImageWrapChanged(string id, bool repeatU, bool repeatV)
        {
            // The Id is stored as given, including a null value; RepeatU and RepeatV set the
            // wrapping for each texture axis on their own.
            Id = id;
            RepeatU = repeatU;
            RepeatV = repeatV;
        }
    }
}
