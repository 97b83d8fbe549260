namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This event is published every time the scene data causes to be stored to file.
	/// </summary>
	public class StoreSceneData
	{
		/// <summary>
		/// Carries no payload; its arrival is the whole message.
		/// </summary>
		public StoreSceneData()
		{
		}
	}
}
