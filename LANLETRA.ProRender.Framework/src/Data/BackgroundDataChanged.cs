namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This event is published every time the background data changes.
	/// </summary>
	public class BackgroundDataChanged
	{
		/// <summary>
		/// Holds the reference passed in, not a copy, so later changes to that object show through.
		/// </summary>
		public BackgroundData Data { get; }

		public BackgroundDataChanged(BackgroundData backgroundData)
		{
			Data = backgroundData;
		}
	}
}
