/*
 * Represents one node in a tree of components, each holding its own bodies and child components.
 * The lookups search depth-first, checking the current node before descending into children in
 * list order, and return the first match. Tracker lookup tries an exact uid first and falls back
 * to heuristic matching only among this node's direct bodies.
 */
using System;
using System.Collections.Generic;
using LANLETRA.ProRender.Framework.Maths;

namespace LANLETRA.ProRender.Framework.Data
{
	public class ComponentData : EntityData
	{
		public string Uid { get; set; }
		public Matrix Transform { get; private set; }

		public List<ComponentData> Children { get; } = new List<ComponentData>();

		public List<BodyData> Bodies { get; } = new List<BodyData>();

		public void AddChild(ComponentData child)
		{
			Children.Add(child);
		}

		public void AddBody(BodyData body)
		{
			Bodies.Add(body);
		}

		/// <summary>
		/// A null uid matches the first component whose Uid is also null.
		/// </summary>
		public ComponentData GetComponentByUid(string uid)
		{
			if (Uid == uid)
			{
				return this;
			}

			foreach (var child in Children)
			{
				var comp = child.GetComponentByUid(uid);
				if (comp != null)
				{
					return comp;
				}
			}

			return null;
		}

		public BodyData GetBodyByUid(string uid)
		{
			// A null uid returns null straight away, so it never matches a body whose Uid is null.
			if (uid == null)
			{
				return null;
			}

			foreach (var body in Bodies)
			{
				if (body.Uid == uid)
				{
					return body;
				}
			}

			foreach (var child in Children)
			{
				var targetBody = child.GetBodyByUid(uid);
				if (targetBody != null)
				{
					return targetBody;
				}
			}

			return null;
		}

		public BodyData GetBodyByRprId(uint rprId)
		{
			// Zero is treated as "no id" and never matches.
			if (rprId == 0)
			{
				return null;
			}

			foreach (var body in Bodies)
			{
				if (body.HasRprId(rprId))
				{
					return body;
				}
			}

			foreach (var child in Children)
			{
				var targetBody = child.GetBodyByRprId(rprId);
				if (targetBody != null)
				{
					return targetBody;
				}
			}

			return null;
		}

		public BodyData GetBodyByTracker(BodyTrackerData tracker)
		{
			var body = GetBodyByUid(tracker.Uid);
			// A uid match is used only if the body is visible; a hidden match falls through to the
			// heuristic search.
			if (body != null && body.Visible)
			{
				return body;
			}

			return FindTrackedBody(tracker);
		}

		private BodyData FindTrackedBody(BodyTrackerData tracker)
		{
			// Only this component's own Bodies are searched, not its children.
			var foundBodies = GetBodiesByPrimaryHeuristic(tracker);

			if (foundBodies.Count <= 0)
			{
				return null;
			}

			if (foundBodies.Count == 1)
			{
				return foundBodies[0];
			}

			//multiple bodies alike
			foreach (var body in foundBodies)
			{
				// When several bodies pass the primary check, the first one that also passes the
				// secondary check wins; if none does, the result is null.
				if (tracker.CompareSecondaryHeuristic(body.Tracker))
				{
					return body;
				}
			}

			return null;
		}

		private List<BodyData> GetBodiesByPrimaryHeuristic(BodyTrackerData tracker)
		{
			var bodies = new List<BodyData>();

			foreach (var body in Bodies)
			{
				if (body.Visible && body.Tracker.ComparePrimaryHeuristic(tracker))
				{
					bodies.Add(body);
				}
			}

			return bodies;
		}
	}
}
