namespace LANLETRA.ProRender.CADKit.Animations 
{
	/// <summary>
	/// Job lifecycle: rendering, then encoding, then complete. The two error values tell which
	/// stage failed.
	/// </summary>
	public enum AnimationStatus
    {
        /// <summary>
        /// Animation is not running.
        /// </summary>
        None,
        /// <summary>
        /// Error in animation IO.
        /// </summary>
        IoError,
        /// <summary>
        /// Animation is running.
        /// </summary>
        Rendering,
        /// <summary>
        /// Animation frames are being encoded.
        /// </summary>
        Encoding,
        /// <summary>
        /// Error in encoding animation.
        /// </summary>
        EncodeError,
        /// <summary>
        /// Animation and encoding is complete.
        /// </summary>
        Complete
    }
}
