namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This event is published every time the resolution data changes.
	/// </summary>
	public class ResolutionDataChanged
	{
		public ResolutionData Data { get; }

		/// <summary>
		/// Stores the reference as given; subscribers see the same ResolutionData instance.
		/// </summary>
		public ResolutionDataChanged(ResolutionData data)
		{
			Data = data;
		}
	}
}
