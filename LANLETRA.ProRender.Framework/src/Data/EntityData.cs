using System.Linq;

using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// This is the most basic kind of data node. It has a name and a parent.
	/// All of the Entity nodes inherit from this.
	/// </summary>
	public class EntityData
	{
		/// <summary>
		/// Plain data with no validation, and Parent can be null.
		/// </summary>
		public string Name { get; set; }
		public ComponentData Parent { get; set; }
	}
}
