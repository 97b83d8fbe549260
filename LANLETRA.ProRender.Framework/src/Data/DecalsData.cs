/*
 * Holds an ordered list of decals and offers copying, diffing against another list, bulk updates
 * forwarded to each decal, and two index-wise comparisons. Copy and Set build new DecalData
 * objects through its copy constructor, while AddDecal stores the caller's instance. Equals and
 * RenderEquals follow the same steps and differ only in which per-decal comparison they call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Data
{
    public class DecalsData : IEquatable<DecalsData>
    {
        public List<DecalData> Decals = new List<DecalData>();

        public DecalsData()
        {
        }

        public DecalsData(DecalsData other)
        {
            Set(other);
        }

        public DecalsData Copy()
        {
            return new DecalsData(this);
        }

        /// <summary>
        /// Clearing first makes the result hold exactly other's decals, in other's order.
        /// </summary>
        public void Set(DecalsData other)
        {
            Decals.Clear();
            foreach(var d in other.Decals)
            {
                Decals.Add(new DecalData(d));
            }
        }

        public void AddDecal(DecalData decal)
        {
            Decals.Add(decal);
        }

        //get new or changed decals in comparison to other decals
        public List<DecalData> GetChanged(DecalsData other)
        {
            List<DecalData> ret = new List<DecalData>();
            // Matching is by position: with this = [A, B, C] and other = [A, X], the result is [B,
            // C], since B differs from X and C has no counterpart. Decals present only in other
            // are never reported.
            for (int i=0; i<Decals.Count;++i)
            {
                if (i >= other.Decals.Count || !Decals[i].Equals(other.Decals[i]))
                {
                    ret.Add(Decals[i]);
                }
            }

            return ret;
        }

        /// <summary>
        /// Forwards the same tracker source to each decal in list order.
        /// </summary>
        public void UpdateBodyTrackers(IBodyTrackerSource trackerSource)
        {
            foreach (var d in Decals)
            {
                d.UpdateBodyTrackers(trackerSource);
            }
        }

        /// <summary>
        /// Passes the same parentId to every decal.
        /// </summary>
        public void UpdateTargetIds(string parentId)
        {
            Decals.ForEach(d => d.UpdateTargetIds(parentId));
        }

        public bool Equals(DecalsData other)
        {
            if (other == null)
            {
                return false;
            }
            if(Decals.Count != other.Decals.Count)
            {
                return false;
            }
            for(int i=0; i<Decals.Count; ++i)
            {
                if( !Decals[i].Equals( other.Decals[i] ) )
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same count and index checks as Equals, but each pair is compared with the decal's
        /// RenderEquals instead of Equals.
        /// </summary>
        public bool RenderEquals(DecalsData other)
        {
            if (other == null)
            {
                return false;
            }

            if (Decals.Count != other.Decals.Count)
            {
                return false;
            }
            for (int i = 0; i < Decals.Count; ++i)
            {
                if (!Decals[i].RenderEquals(other.Decals[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
