/*
 * Integer point with value equality: == compares X and Y, != and Equals reuse it, and the hash
 * mixes both coordinates so equal points hash alike.
 */
namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// Integer 2D point, e.g. a pixel position or an image size
    /// </summary>
    public struct Point2
    {
        public int X { get; set; }

        public int Y { get; set; }

        public Point2(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static Point2 Zero => new Point2(0, 0);

        public static bool operator ==(Point2 a, Point2 b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(Point2 a, Point2 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point2 && this == (Point2)obj;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so this is ((2491 ^ X) * 53) ^ Y; for (2, 3) that
            // gives 131918.
            return (47 * 53 ^ X) * 53 ^ Y;
        }
    }
}
