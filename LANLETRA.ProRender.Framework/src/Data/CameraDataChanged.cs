namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This event is published every time the camera data changes.
	/// </summary>
	public class CameraDataChanged
	{
		/// <summary>
		/// Holds the instance that was published, not a copy.
		/// </summary>
		public CameraData Data { get; }

		public CameraDataChanged(CameraData cameraData)
		{
			Data = cameraData;
		}
	}
}
