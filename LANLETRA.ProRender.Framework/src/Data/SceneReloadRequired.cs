namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This event is published when the scene data changes in a way that can only be applied
	/// to the model by reloading the model from the ModelSource file.
	/// </summary>
	public class SceneReloadRequired
	{
		/// <summary>
		/// Carries no data. The event itself is the whole signal.
		/// </summary>
		public SceneReloadRequired()
		{

		}
	}
}
