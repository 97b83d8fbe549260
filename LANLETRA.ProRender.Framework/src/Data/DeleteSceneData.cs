namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This event is published every time the scene data is deleted.
	/// </summary>
	public class DeleteSceneData
	{
		/// <summary>
		/// Carries no payload; its arrival is the whole message.
		/// </summary>
		public DeleteSceneData()
		{
		}
	}
}
