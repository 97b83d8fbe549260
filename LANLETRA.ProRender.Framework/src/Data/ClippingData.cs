/*
 * Holds an ordered list of clipping planes, with copying through Set and an order-sensitive
 * equality check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Data
{
    public class ClippingData : IEquatable<ClippingData>
    {
        public List<ClippingPlaneData>  Planes;

        public ClippingData()
        {
            Planes = new List<ClippingPlaneData>();
        }

        public ClippingData(ClippingData other) : this()
        {
            Set(other);
        }
                
        /// <summary>
        /// Keeps this list object but clears it, then appends a new ClippingPlaneData built from
        /// each of other's planes in order.
        /// </summary>
        public void Set(ClippingData other)
        {
            Planes.Clear();
            foreach (var p in other.Planes)
            {
                Planes.Add(new ClippingPlaneData(p));
            }
        }

        /// <summary>
        /// Stores the given instance itself, not a copy.
        /// </summary>
        public void AddPlane(ClippingPlaneData plane)
        {
            Planes.Add(plane);
        }

        /// <summary>
        /// Planes are compared index by index, so equal planes in a different order compare
        /// unequal.
        /// </summary>
        public bool Equals(ClippingData other)
        {
            if (other == null)
            {
                return false;
            }
            if (Planes.Count != other.Planes.Count)
            {
                return false;
            }
            for (var i = 0; i < Planes.Count; i++)
            {
                if (!Planes[i].Equals(other.Planes[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
