/*
 * Integer rectangle held as two corner points, with its sizes derived from them rather than
 * stored, which is why Width, Height and Size are left out of JSON; equality and hashing go
 * through Point2's own.
 */
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// Integer pixel rectangle. Max is inclusive: the rectangle (0,0)-(99,49) is 100 wide and 50 high.
    /// </summary>
    public struct Rect2
    {
        public Point2 Min { get; set; }

        public Point2 Max { get; set; }

        public Rect2(Point2 min, Point2 max)
        {
            Min = min;
            Max = max;
        }

        public static Rect2 Zero => new Rect2(Point2.Zero, Point2.Zero);

        /// <summary>
        /// The +1 comes from the inclusive Max: Min.X 10 and Max.X 10 give width 1, so Zero is a 1
        /// by 1 rectangle.
        /// </summary>
        [JsonIgnore]
        public int Width => Max.X - Min.X + 1;

        [JsonIgnore]
        public int Height => Max.Y - Min.Y + 1;

        /// <summary>
        /// (Width, Height)
        /// </summary>
        [JsonIgnore]
        public Point2 Size => new Point2(Width, Height);

        public static bool operator ==(Rect2 a, Rect2 b)
        {
            return a.Min == b.Min && a.Max == b.Max;
        }

        public static bool operator !=(Rect2 a, Rect2 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Rect2 && this == (Rect2)obj;
        }

        public override int GetHashCode()
        {
            return (47 * 53 ^ Min.GetHashCode()) * 53 ^ Max.GetHashCode();
        }
    }
}
