/*
 * A rectangle kept as its Min and Max corners. Width and Height are derived as Max minus Min and
 * marked JsonIgnore, so JSON carries only the corners. Equality compares just the two corners.
 */
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// Float rectangle, e.g. an image tile in normalised 0 to 1 image coordinates
    /// </summary>
    public struct BoundingRect
    {
        public Vector2 Min { get; set; }

        public Vector2 Max { get; set; }

        public BoundingRect(Vector2 min, Vector2 max)
        {
            Min = min;
            Max = max;
        }

        public static BoundingRect Zero => new BoundingRect(Vector2.Zero, Vector2.Zero);

        /// <summary>
        /// Nothing orders the corners, so a Min above Max gives a negative width. Example: Min
        /// (0.25, 0) and Max (0.75, 1) give width 0.5.
        /// </summary>
        [JsonIgnore]
        public float Width => Max.X - Min.X;

        [JsonIgnore]
        public float Height => Max.Y - Min.Y;

        public static bool operator ==(BoundingRect a, BoundingRect b)
        {
            return a.Min.Equals(b.Min) && a.Max.Equals(b.Max);
        }

        public static bool operator !=(BoundingRect a, BoundingRect b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is BoundingRect && this == (BoundingRect)obj;
        }

        public override int GetHashCode()
        {
            // Min and Max are mixed in separate steps, so Min feeds the multiply by 53 and Max
            // does not.
            return (47 * 53 ^ Min.GetHashCode()) * 53 ^ Max.GetHashCode();
        }
    }
}
