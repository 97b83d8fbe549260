/*
 * Represents one body a decal is applied to. It holds the owning component id, the body id and
 * name, an optional list of face ids, the body transform at the time of application, and a body
 * tracker. GetMapping pairs that stored transform with the body's current transform to produce a
 * DecalMapping. UpdateBodyTracker and UpdateId keep Id and ComponentId in step with the tracker's
 * Uid and ParentUid.
 */
using LANLETRA.ProRender.Framework.Maths;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Data
{
    public class DecalTarget : IEquatable<DecalTarget>
    {
        public string ComponentId { get; set; }

        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// An empty list means the whole body is targeted.
        /// </summary>
        public List<int> FaceIds { get; } = new List<int>();

        /// <summary>
        /// GetMapping treats this as the original transform. It is replaced only through
        /// SetTransform.
        /// </summary>
        public DecalTransform Transform { get; }

        public BodyTrackerData Tracker { get; set; }
		
		[JsonIgnore]
        public bool HasFaces => FaceIds.Count > 0;

        /// <summary>
        /// Starts with the identity 4x3 transform and an empty tracker, with no ids.
        /// </summary>
        public DecalTarget()
        {
            Transform = new DecalTransform();
            Tracker = new BodyTrackerData();
        }

        public DecalTarget(string id, string name)
        {
            Id = id;
            Name = name;
            Transform = new DecalTransform(Matrix.Identity);
            Tracker = new BodyTrackerData();
        }

        public DecalTarget(string componentId, string id, BodyTrackerData tracker, string name, Matrix transform)
        {
            ComponentId = componentId;
            Id = id;
            Name = name;
            Transform = new DecalTransform(transform);
            Tracker = new BodyTrackerData(tracker);
        }

        /// <summary>
        /// Copies the tracker through the chained constructor, and copies the face ids into a new
        /// list, so the two targets can be changed independently.
        /// </summary>
        public DecalTarget(DecalTarget other)
            : this(other.ComponentId, other.Id, other.Tracker, other.Name, other.Transform.Matrix)
        {
            FaceIds = new List<int>(other.FaceIds);
        }

        public DecalMapping GetMapping(DecalData decal, Matrix transform)
        {
            return new DecalMapping(decal, Transform.Matrix, transform);
        }

        public bool AddFace(int id)
        {
            if (FaceIds.Contains(id))
            {
                return false;
            }

            FaceIds.Add(id);

            return true;
        }

        public void RemoveFace(int id)
        {
            FaceIds.Remove(id);
        }

        public void RemoveAllFaces()
        {
            FaceIds.Clear();
        }

        public bool HasFace(int id)
        {
            return FaceIds.Contains(id);
        }

        public void SetTransform(Matrix transform)
        {
            Transform.SetMatrix(transform);
        }

        public void UpdateBodyTracker(IBodyTrackerSource trackerSource)
        {
            // Missing tracker ids are filled from this target before the source sees them.
            if (Tracker.Uid == null)
            {
                Tracker.Uid = Id;
            }

            if (Tracker.ParentUid == null)
            {
                Tracker.ParentUid = ComponentId;
            }

            trackerSource.UpdateBodyTracker(Tracker);
            // Takes back whatever Uid the source left on the tracker, so the target's Id can
            // change here.
            Id = Tracker.Uid;
        }

        public void UpdateId(string parentId)
        {
            // For example, with parentId "P": ComponentId "-1" becomes "P", ComponentId "C"
            // becomes "P_C", and Id "B" becomes "P_B".
            ComponentId = ComponentId == "-1" ? parentId : parentId + "_" + ComponentId;
            Id = parentId + "_" + Id;
            Tracker.Uid = Id;
            Tracker.ParentUid = ComponentId;
        }

        public bool Equals(DecalTarget other)
        {
            // ComponentId, Name and Tracker are ignored. Face ids must match in the same order.
            return other != null
                && Id == other.Id
                && Transform.Equals(other.Transform)
                && FaceIds.SequenceEqual(other.FaceIds);
        }
    }
}
