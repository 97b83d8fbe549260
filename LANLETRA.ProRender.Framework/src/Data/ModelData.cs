using System.Collections.Generic;
using System.IO;

using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// The ModelData stores all of the information that describes a loaded Model.
	/// This does not contain the rendering engine specific object representations.
	/// </summary>
	public class ModelData : IBodyTrackerSource
	{
		/// <summary>
		/// The directory that the model is stored in (if any file or archive was loaded at all).
		/// </summary>
		public string Directory { get; set; } = "";
		/// <summary>
		/// All of the describable entities in a tree structure.
		/// </summary>
		public ComponentData Root { get; set; }

		/// <summary>
		/// The complete axis aligned bounding box for all of the stuff in the model.
		/// </summary>
		public BoundingBox Bounds { get; set; }

		/// <summary>
		/// This is a collection of scene data that belongs to the model.
		/// </summary>
		public List<SceneData> ChildSceneData { get; } = new List<SceneData>();

		/// <summary>
		/// Duplicates are allowed. Every entry receives the tracker updates.
		/// </summary>
		public void AddChildSceneData( SceneData data )
		{
			ChildSceneData.Add( data );
		}

		/// <summary>
		/// Attempts to get a ComponentData from the Root in the model.
		/// </summary>
		/// <param name="uid">The unique ID of the ComponentData to find.</param>
		/// <returns>ComponentData with the given Uid or null if it cannot be found.</returns>
		public ComponentData GetComponentByUid( string uid )
		{
			if( string.IsNullOrEmpty( uid ) )
			{
				return null;
			}
			// Like the Body lookups, this returns null when Root is not set.
			return Root?.GetComponentByUid( uid );
		}

		/// <summary>
		/// Attempts to find a BodyData object in the Root (the entire Model) with a matching Uid.
		/// </summary>
		/// <param name="uid">The unique ID of the BodyData to find.</param>
		/// <returns>BodyData with the given Uid or null if it cannot be found.</returns>
		public BodyData GetBodyByUid(string uid)
		{
			if( Root != null )
			{
				return Root.GetBodyByUid( uid );
			}
			return null;
		}

		/// <summary>
		/// Attempts to find a BodyData object in the Root (the entire Model) with a matching Rpr Id.
		/// </summary>
		/// <param name="rprId">The ID to find.</param>
		/// <returns>BodyData with the given RPR Id or null if it cannot be found.</returns>
		public BodyData GetBodyByRprId( uint rprId )
		{
			if( Root != null )
			{
				return Root.GetBodyByRprId( rprId );
			}
			return null;
		}

		/// <summary>
		/// Attempts to find a BodyData from the Root using a BodyTrackerData object
		/// </summary>
		/// <param name="tracker">The tracker object storing the Uid of the BodyData.</param>
		/// <returns>The corresponding BodyData or null if it cannot be found.</returns>
		public BodyData GetBodyByTracker( BodyTrackerData tracker )
		{
			// The lookup goes through the parent component, so a tracker with a missing or unknown
			// ParentUid returns null.
			ComponentData parentComponent = GetComponentByUid( tracker.ParentUid );
			if( parentComponent == null )
			{
				return null;
			}

			return parentComponent.GetBodyByTracker( tracker );
		}

		/// <summary>
		/// Attempts to find a FaceData object in a BodyData, which is also stored in the Root.
		/// Search the Root for the BodyData, and once found, search that body for the Rpr Id.
		/// </summary>
		public FaceData GetFaceByRprId( uint rprId )
		{
			// A face's RprId is used to find its body first, and then again inside that body.
			BodyData body = GetBodyByRprId( rprId );
			if( body != null )
			{
				return body.GetFaceByRprId( rprId );
			}

			return null;
		}

		public void UpdateBodyTrackers()
		{
			ChildSceneData.ForEach( d => d.UpdateBodyTrackers( this ) );
		}

		/// <summary>
		/// When the body cannot be found the tracker is left unchanged. Otherwise it takes its
		/// values from the body's tracker.
		/// </summary>
		public void UpdateBodyTracker( BodyTrackerData tracker )
		{
			BodyData data = GetBodyByTracker( tracker );
			if( data == null )
			{
				return;
			}

			tracker.Set( data.Tracker );
		}
	}
}
