using System;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// Bounding box or Axis Aligned Bounding Box (AABB), of shapes
    /// </summary>
    public class BoundingBox
    {
        /// <summary>
        /// Defalt CTOR
        /// </summary>
        public BoundingBox()
        {
            // The box starts empty; the first Add sets it.
        }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="bounds">Initial min and max points of the box</param>
        public BoundingBox(double[] bounds)
        {
            Add(bounds);
        }

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="min">Initial min point of the box</param>
        /// <param name="max">Initial max point of the box</param>
        public BoundingBox(Vector3 min, Vector3 max)
        {
            Add(new double[] { min.X, min.Y, min.Z, max.X, max.Y, max.Z });
        }

        /// <summary>
        /// Minimum and maximum points
        /// </summary>
        double[] _bounds;
        /// <summary>
        /// Minimum and maximum points
        /// </summary>
        public double[] Bounds
        {
            // When the field is unset, a fresh zeroed array is returned, so writes into that array
            // are not kept.
            get { return _bounds != null ? _bounds : new double[6]; }
            set { _bounds = value; }
        }

        /// <summary>
        /// Center point
        /// </summary>
        public Vector3 Center { get; private set; }

        /// <summary>
        /// Size of the bounding box (if cube, this is the side, if not, the biggest side)
        /// </summary>
        public float Size { get; private set; }

        /// <summary>
        /// Width of the bounding box
        /// </summary>
        public float Width { get; private set; }

        /// <summary>
        /// Height of the bounding box
        /// </summary>
        public float Height { get; private set; }

        /// <summary>
        /// Depth/length of the bounding box
        /// </summary>
        public float Depth { get; private set; }

        /// <summary>
        /// Volume amount
        /// </summary>
        public float Volume { get; private set; }

        /// <summary>
        /// The minimum
        /// </summary>
        public Vector3 Min
        {
            get
            {
                return new Vector3(_bounds[0], _bounds[1], _bounds[2]);
            }
        }

        /// <summary>
        /// The maximum
        /// </summary>
        public Vector3 Max
        {
            get
            {
                return new Vector3(_bounds[3], _bounds[4], _bounds[5]);
            }
        }

        /// <summary>
        /// Enlarge the box so it also encolsses another box
        /// </summary>
        /// <param name="other">The other box</param>
        public void Add(BoundingBox other)
        {
            Add(other.Bounds);
        }

        /// <summary>
        /// Enlarge the box with the specified bounds
        /// </summary>
        /// <param name="bounds">The bounds</param>
        public void Add(double[] bounds)
        {
            // The first call copies the first six values as given. Later calls take the minimum of
            // indices 0 to 2 and the maximum of indices 3 to 5. The array must hold at least six
            // values.
            if (_bounds == null)
            {
                _bounds = new double[6];
                Array.Copy(bounds, _bounds, 6);
            }
            else
            {
                _bounds[0] = Math.Min(_bounds[0], bounds[0]);
                _bounds[1] = Math.Min(_bounds[1], bounds[1]);
                _bounds[2] = Math.Min(_bounds[2], bounds[2]);
                _bounds[3] = Math.Max(_bounds[3], bounds[3]);
                _bounds[4] = Math.Max(_bounds[4], bounds[4]);
                _bounds[5] = Math.Max(_bounds[5], bounds[5]);
            }

            // calc size
            var w = _bounds[3] - _bounds[0];
            var h = _bounds[4] - _bounds[1];
            var d = _bounds[5] - _bounds[2];

            // These values are recomputed on every Add. Example: min (0,0,0) and max (2,5,1) give
            // Center (1,2.5,0.5), Size 5 and Volume 10.
            Center = new Vector3(_bounds[0] + (w / 2), _bounds[1] + (h / 2), _bounds[2] + (d / 2));
            Size = (float)Math.Max(w, Math.Max(h, d));
            Width = (float)w;
            Height = (float)h;
            Depth = (float)d;
            Volume = (float)(w * h * d);
        }

        /// <summary>
        /// If the box contains a point
        /// </summary>
        /// <param name="p">The point</param>
        /// <returns>True if the box contains the point</returns>
        public bool Contains(Vector3 p)
        {
            // Points on a face or an edge count as inside.
            return
                p.X >= _bounds[0] && p.X <= _bounds[3] &&
                p.Y >= _bounds[1] && p.Y <= _bounds[4] &&
                p.Z >= _bounds[2] && p.Z <= _bounds[5];
        }

        /// <summary>
        /// If the box contains a point within a tolerance
        /// </summary>
        /// <param name="p">The point</param>
        /// <param name="tolerance">The tolerance</param>
        /// <returns>True if the box contains the point</returns>
        public bool Contains(Vector3 p, double tolerance)
        {
            // The tolerance moves every face outward by the same amount; a negative tolerance
            // shrinks the box instead.
            return
                p.X >= _bounds[0] - tolerance && p.X <= _bounds[3] + tolerance &&
                p.Y >= _bounds[1] - tolerance && p.Y <= _bounds[4] + tolerance &&
                p.Z >= _bounds[2] - tolerance && p.Z <= _bounds[5] + tolerance;
        }

        /// <summary>
        /// Transform the box
        /// </summary>
        /// <param name="m">The transformation matrix</param>
        /// <returns>The transformed box</returns>
        public BoundingBox Transform(Matrix m)
        {
            // All eight corners are transformed, since under a rotation the images of the two
            // stored corners do not span the box; the result is the box that spans all images.
            var b = Bounds;
            var box = new BoundingBox();
            for (int i = 0; i < 8; i++)
            {
                var p = m.TransformPoint(new Vector3(b[(i & 1) * 3], b[1 + (i & 2) / 2 * 3], b[2 + (i & 4) / 4 * 3]));
                box.Add(new double[] { p.X, p.Y, p.Z, p.X, p.Y, p.Z });
            }
            return box;
        }

        /// <summary>
        /// Are both equal ?
        /// </summary>
        /// <param name="a">Box A</param>
        /// <param name="b">Box B</param>
        /// <returns>True if A == B</returns>
        public static bool operator ==(BoundingBox a, BoundingBox b)
        {
            // Two null boxes compare equal; a null box and a non-null box do not.
            if ((object)a == null)
                return ((object)b == null) ? true : false;
            return a.Equals(b);
        }

        /// <summary>
        /// Are not equal ?
        /// </summary>
        /// <param name="a">Box A</param>
        /// <param name="b">Box B</param>
        /// <returns>True if A != B</returns>
        public static bool operator !=(BoundingBox a, BoundingBox b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Are they equal ?
        /// </summary>
        /// <param name="o">Another Box</param>
        /// <returns>True if they are equal</returns>
        public override bool Equals(object o)
        {
            var other = o as BoundingBox;
            if ((object)other == null) return false;
            if (_bounds == null && other._bounds == null) return true;
            if (_bounds == null && other._bounds != null) return false;
            if (_bounds != null && other._bounds == null) return false;

            // All six values are compared exactly, so boxes that differ only by rounding are
            // unequal.
            for (int i = 0; i < 6; i++)
            {
                if (_bounds[i] != other.Bounds[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Hash code of the box
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            // This is the same fold as Color.GetHashCode: start at 47, then for each value
            // multiply by 53 and XOR.
            int hash = 47;
            foreach (var x in Bounds)
                hash = (hash * 53) ^ x.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Returns the min and max of the box as string
        /// </summary>
        /// <returns>The string representation</returns>
        public override string ToString()
        {
            return
                string.Format("\nmin ( {0}, {1}, {2} )", _bounds[0], _bounds[1], _bounds[2]) +
                string.Format("\nmax ( {0}, {1}, {2} )", _bounds[3], _bounds[4], _bounds[5]);
        }
    }
}
