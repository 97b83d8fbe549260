using System.Collections.Generic;

using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
	/// <summary>
	/// The BodyData object stores the data of a single body of the loaded model.
	/// </summary>
	public class BodyData : EntityData
	{

		/// <summary>
		/// The complete list of faces that this body contains.
		/// </summary>
		public List<FaceData> Faces { get; } = new List<FaceData>();


		/// <summary>
		/// A unique identifier for BodyData
		/// </summary>
		public string Uid { get; set; }

		/// <summary>
		/// If the body is visible or not.
		/// </summary>
		public bool Visible { get; set; }
		/// <summary>
		/// The axis aligned bounding box for the body - in local space.
		/// </summary>
		public BoundingBox Bounds { get; set; }
		/// <summary>
		/// Tracker data if there is any for the body.
		/// </summary>
		public BodyTrackerData Tracker { get; set; }

		/// <summary>
		/// Kept in step with Faces only through AddFace. Adding straight to Faces bypasses this
		/// lookup.
		/// </summary>
		private Dictionary<uint, FaceData> _rprMappedFaces = new Dictionary<uint, FaceData>();

		/// <summary>
		/// The axis aligned bounding box for the body transformed into world space.
		/// </summary>
		public BoundingBox WorldBounds =>
			Parent?.Transform == null
				? Bounds
				: Bounds.Transform( Parent.Transform );

		/// <summary>
		/// The body's local transform, inherited from its parent.
		/// </summary>
		public Matrix Transform =>
			Parent?.Transform == null
				? Matrix.Identity
				: Parent.Transform;


		/// <summary>
		/// Adds a face to the body's list of faces.
		/// </summary>
		public void AddFace(FaceData face)
		{
			Faces.Add( face );
			// Throws on a duplicate RprId, and by then the face is already in Faces.
			_rprMappedFaces.Add(face.RprId, face);
		}

		/// <summary>
		/// Attemps to get a FaceData object by its index in the Faces collection.
		/// </summary>
		public FaceData GetFaceById(int id)
		{
			// Negative ids are not checked, and the indexer throws for them.
			if (Faces.Count <= id)
			{
				return null;
			}
			return Faces[id];
		}

		/// <summary>
		/// Gets a face by its RprId - the integer Id which the faces can receive
		/// when the model is loaded.
		/// </summary>
		public FaceData GetFaceByRprId(uint rprId)
		{
			FaceData resFace = null;
			_rprMappedFaces.TryGetValue(rprId, out resFace);
			return resFace;
		}


		/// <summary>
		/// Checks if a RprId exists in this body.
		/// </summary>
		public bool HasRprId(uint rprId)
		{
			return _rprMappedFaces.ContainsKey(rprId);
		}

		/// <summary>
		/// Sets a body tracker on this body. This set the Uid and the ParentUid
		/// field in the body tracker data automatically.
		/// </summary>
		public void SetTracker( BodyTrackerData tracker )
		{
			// Needs a non-null Parent. The tracker is stored by reference and not copied.
			tracker.Uid = Uid;
			tracker.ParentUid = Parent.Uid;

			Tracker = tracker;
		}
	}
}
