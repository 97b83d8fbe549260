namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This event is published every time the scene data changes.
	/// The event may cause reloads or different rendering engines pick up the new settings,
	/// whatever is implemented at each step of isolation.
	/// </summary>
	public class SceneDataChanged
	{
		/// <summary>
		/// Holds the same SceneData instance the publisher passed in. Changes made to it later are
		/// visible to subscribers.
		/// </summary>
		public SceneData Data { get; }

		public SceneDataChanged(SceneData data)
		{
			Data = data;
		}
	}
}
