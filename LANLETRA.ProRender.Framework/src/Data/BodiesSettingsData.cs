/*
 * Keeps an ordered list of body states where Uid acts as the key, with upsert and removal helpers
 * and a position-by-position equality check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Data
{
    public class BodiesSettingsData : IEquatable<BodiesSettingsData>
    {
        public List<BodyStateData> BodiesData { get; } = new List<BodyStateData>();

        public BodiesSettingsData() {}

        /// <summary>
        /// Builds a separate list holding other's current entries, so later adds or removes on
        /// either list do not affect the other.
        /// </summary>
        public BodiesSettingsData(BodiesSettingsData other)
        {
            BodiesData = new List<BodyStateData>(other.BodiesData);
        }

        public void UpdateData(BodyStateData data)
        {
            // Upsert by Uid: the first entry with a matching Uid is replaced at its position;
            // otherwise data is appended at the end.
            var i = BodiesData.FindIndex(o => o.Uid == data.Uid);
            if (i < 0)
                BodiesData.Add(data);
            else
                BodiesData[i] = data;
        }

        public bool RemoveData(BodyStateData data)
        {
            return BodiesData.Remove(data);
        }

        /// <summary>
        /// Removes only the first entry the predicate matches and returns false when none does.
        /// </summary>
        public bool RemoveData(Predicate<BodyStateData> predicate)
        {
            var index = BodiesData.FindIndex(predicate);
            if (index < 0)
                return false;
            BodiesData.RemoveAt(index);
            return true;
        }

        public bool Equals(BodiesSettingsData other)
        {
            // A null other makes the right side null, which never equals an int count, so the
            // method returns false.
            if (BodiesData.Count != other?.BodiesData?.Count)
            {
                return false;
            }
            // Entries are compared by index, so the same entries in a different order are not
            // equal.
            return !BodiesData.Where((t, i) => !t.Equals(other.BodiesData[i])).Any();
        }
    }
}
