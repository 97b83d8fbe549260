using System;
using Newtonsoft.Json;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// 4x4 float matrix for column vectors: a point p is transformed as M * p, so in A * B the
    /// matrix B is applied first. Stored row by row: M14, M24, M34 hold the translation, and the
    /// cast to float[] gives the 16 values in that order (translation at 3, 7 and 11).
    /// Rotations are right-handed and take degrees.
    /// A class, so it can be null; every factory returns a new object, as matrices are changed
    /// in place (SetTranslation) and filled in place when read from JSON.
    /// </summary>
    public class Matrix
    {
        /// <summary>
        /// Row-major values, index = row * 4 + column
        /// </summary>
        private readonly float[] _m = new float[16];

        /// <summary>
        /// Identity matrix
        /// </summary>
        public Matrix()
        {
            _m[0] = _m[5] = _m[10] = _m[15] = 1f;
        }

        /// <summary>
        /// Copy of another matrix; null gives the identity
        /// </summary>
        public Matrix(Matrix other) : this()
        {
            if ((object)other != null)
                Array.Copy(other._m, _m, 16);
        }

        /// <summary>
        /// From 16 row-major values
        /// </summary>
        public Matrix(float[] m)
        {
            Array.Copy(m, _m, 16);
        }

        public float M11 { get { return _m[0]; } set { _m[0] = value; } }
        public float M12 { get { return _m[1]; } set { _m[1] = value; } }
        public float M13 { get { return _m[2]; } set { _m[2] = value; } }
        public float M14 { get { return _m[3]; } set { _m[3] = value; } }
        public float M21 { get { return _m[4]; } set { _m[4] = value; } }
        public float M22 { get { return _m[5]; } set { _m[5] = value; } }
        public float M23 { get { return _m[6]; } set { _m[6] = value; } }
        public float M24 { get { return _m[7]; } set { _m[7] = value; } }
        public float M31 { get { return _m[8]; } set { _m[8] = value; } }
        public float M32 { get { return _m[9]; } set { _m[9] = value; } }
        public float M33 { get { return _m[10]; } set { _m[10] = value; } }
        public float M34 { get { return _m[11]; } set { _m[11] = value; } }
        public float M41 { get { return _m[12]; } set { _m[12] = value; } }
        public float M42 { get { return _m[13]; } set { _m[13] = value; } }
        public float M43 { get { return _m[14]; } set { _m[14] = value; } }
        public float M44 { get { return _m[15]; } set { _m[15] = value; } }

        /// <summary>
        /// First row (M11, M12, M13)
        /// </summary>
        [JsonIgnore]
        public Vector3 XBasis => new Vector3(_m[0], _m[1], _m[2]);

        /// <summary>
        /// Second row (M21, M22, M23)
        /// </summary>
        [JsonIgnore]
        public Vector3 YBasis => new Vector3(_m[4], _m[5], _m[6]);

        /// <summary>
        /// Per-axis scale: the lengths of the images of the X, Y and Z axes (the first three
        /// columns of the 3x3 part)
        /// </summary>
        [JsonIgnore]
        public Vector3 Scale => new Vector3(ColumnLength(0), ColumnLength(1), ColumnLength(2));

        private float ColumnLength(int c)
        {
            return (float)Math.Sqrt(_m[c] * _m[c] + _m[4 + c] * _m[4 + c] + _m[8 + c] * _m[8 + c]);
        }

        #region Factories

        public static Matrix Identity => new Matrix();

        public static Matrix Translation(Vector3 t)
        {
            return Translation(t.X, t.Y, t.Z);
        }

        public static Matrix Translation(float x, float y, float z)
        {
            var m = new Matrix();
            m.SetTranslation(x, y, z);
            return m;
        }

        public static Matrix Scaling(double x, double y, double z)
        {
            var m = new Matrix();
            m._m[0] = (float)x;
            m._m[5] = (float)y;
            m._m[10] = (float)z;
            return m;
        }

        /// <summary>
        /// Rotation about X; (0, 0, 1) goes to (0, -sin a, cos a)
        /// </summary>
        public static Matrix RotationByXGenerate(float degrees)
        {
            var a = degrees * Math.PI / 180.0;
            var c = (float)Math.Cos(a);
            var s = (float)Math.Sin(a);
            var m = new Matrix();
            m._m[5] = c; m._m[6] = -s;
            m._m[9] = s; m._m[10] = c;
            return m;
        }

        /// <summary>
        /// Rotation about Y; (0, 0, 1) goes to (sin a, 0, cos a)
        /// </summary>
        public static Matrix RotationByYGenerate(float degrees)
        {
            var a = degrees * Math.PI / 180.0;
            var c = (float)Math.Cos(a);
            var s = (float)Math.Sin(a);
            var m = new Matrix();
            m._m[0] = c; m._m[2] = s;
            m._m[8] = -s; m._m[10] = c;
            return m;
        }

        /// <summary>
        /// Right-handed rotation about an axis through the origin
        /// </summary>
        public static Matrix RotationAxisAngle(Vector3 axis, float degrees)
        {
            var m = new Matrix();
            m.SetRotationAxisAngle(axis.X, axis.Y, axis.Z, degrees);
            return m;
        }

        /// <summary>
        /// Right-handed view matrix (world to eye space) of an eye at position (default origin)
        /// looking along direction, with up (default Y) giving the vertical. The eye looks down its
        /// -Z; rows 0 and 1 are the eye's right and up axes, row 2 is minus the direction.
        /// When direction and up are parallel, Z (or X) is used as up instead.
        /// </summary>
        public static Matrix LookAt(Vector3 direction, Vector3? position = null, Vector3? up = null)
        {
            var f = direction.Normalized;
            var eye = position ?? Vector3.Zero;
            var u = (up ?? Vector3.YAxis).Normalized;

            var s = Vector3.Cross(f, u);
            if (s.Length < 1e-6f)
            {
                s = Vector3.Cross(f, Vector3.ZAxis);
                if (s.Length < 1e-6f)
                    s = Vector3.Cross(f, Vector3.XAxis);
            }
            s = s.Normalized;
            u = Vector3.Cross(s, f);

            var m = new Matrix();
            m._m[0] = s.X; m._m[1] = s.Y; m._m[2] = s.Z; m._m[3] = -Vector3.Dot(s, eye);
            m._m[4] = u.X; m._m[5] = u.Y; m._m[6] = u.Z; m._m[7] = -Vector3.Dot(u, eye);
            m._m[8] = -f.X; m._m[9] = -f.Y; m._m[10] = -f.Z; m._m[11] = Vector3.Dot(f, eye);
            return m;
        }

        /// <summary>
        /// Right-handed perspective projection to clip space (OpenGL style, depth -1 to 1)
        /// </summary>
        /// <param name="fovY">Vertical field of view in radians</param>
        /// <param name="aspect">Width / height</param>
        /// <param name="near">Near plane distance</param>
        /// <param name="far">Far plane distance</param>
        public static Matrix PerspectiveFov(float fovY, float aspect, float near, float far)
        {
            var f = (float)(1.0 / Math.Tan(fovY / 2.0));
            var m = new Matrix();
            m._m[0] = f / aspect;
            m._m[5] = f;
            m._m[10] = (far + near) / (near - far);
            m._m[11] = 2f * far * near / (near - far);
            m._m[14] = -1f;
            m._m[15] = 0f;
            return m;
        }

        /// <summary>
        /// Orthographic projection of the box left..right, bottom..top, near..far to clip space
        /// (OpenGL style, depth -1 to 1)
        /// </summary>
        public static Matrix Orthographic(float top, float left, float bottom, float right, float near, float far)
        {
            var m = new Matrix();
            m._m[0] = 2f / (right - left);
            m._m[3] = -(right + left) / (right - left);
            m._m[5] = 2f / (top - bottom);
            m._m[7] = -(top + bottom) / (top - bottom);
            m._m[10] = -2f / (far - near);
            m._m[11] = -(far + near) / (far - near);
            return m;
        }

        /// <summary>
        /// Product a * b of two row-major 4x4 matrices given as 16 floats, as operator *
        /// </summary>
        public static float[] Matrix4x4Multiply(float[] a, float[] b)
        {
            var r = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                        sum += a[row * 4 + k] * b[k * 4 + col];
                    r[row * 4 + col] = sum;
                }
            }
            return r;
        }

        /// <summary>
        /// From three rows of four values (the 3x4 [R|t] part); the last row is 0, 0, 0, 1
        /// </summary>
        public static Matrix From4x3(float[] m)
        {
            var r = new Matrix();
            Array.Copy(m, r._m, 12);
            return r;
        }

        /// <summary>
        /// From the host's 3x4 affine transform: its three rows [R|t], the last row 0, 0, 0, 1
        /// </summary>
        public static Matrix FromViz(Bunkspeed.Common.Base.Types.Matrix34 m)
        {
            return From4x3(new float[]
            {
                m.M11, m.M12, m.M13, m.M14,
                m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34
            });
        }

        #endregion

        /// <summary>
        /// The first three rows as 12 values; the identity gives { 1,0,0,0, 0,1,0,0, 0,0,1,0 }
        /// </summary>
        public float[] To4x3()
        {
            var r = new float[12];
            Array.Copy(_m, r, 12);
            return r;
        }

        /// <summary>
        /// Overwrites the translation and keeps the rest
        /// </summary>
        public void SetTranslation(double x, double y, double z)
        {
            _m[3] = (float)x;
            _m[7] = (float)y;
            _m[11] = (float)z;
        }

        public Vector3 GetTranslation()
        {
            return new Vector3(_m[3], _m[7], _m[11]);
        }

        /// <summary>
        /// Overwrites the 3x3 part with a right-handed rotation about the axis (normalised here);
        /// a zero axis gives no rotation
        /// </summary>
        public void SetRotationAxisAngle(double ax, double ay, double az, double degrees)
        {
            var length = Math.Sqrt(ax * ax + ay * ay + az * az);
            double x = 0, y = 0, z = 0, a = 0;
            if (length > 0)
            {
                x = ax / length;
                y = ay / length;
                z = az / length;
                a = degrees * Math.PI / 180.0;
            }
            var c = Math.Cos(a);
            var s = Math.Sin(a);
            var t = 1.0 - c;

            _m[0] = (float)(t * x * x + c);
            _m[1] = (float)(t * x * y - s * z);
            _m[2] = (float)(t * x * z + s * y);
            _m[4] = (float)(t * x * y + s * z);
            _m[5] = (float)(t * y * y + c);
            _m[6] = (float)(t * y * z - s * x);
            _m[8] = (float)(t * x * z - s * y);
            _m[9] = (float)(t * y * z + s * x);
            _m[10] = (float)(t * z * z + c);
        }

        public Matrix Copy()
        {
            return new Matrix(this);
        }

        public Matrix Transposed()
        {
            var r = new Matrix();
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    r._m[col * 4 + row] = _m[row * 4 + col];
            return r;
        }

        /// <summary>
        /// General 4x4 inverse (cofactors); a singular matrix gives non-finite values
        /// </summary>
        public Matrix Inverse()
        {
            var m = _m;
            var inv = new float[16];

            inv[0] = m[5] * m[10] * m[15] - m[5] * m[11] * m[14] - m[9] * m[6] * m[15] + m[9] * m[7] * m[14] + m[13] * m[6] * m[11] - m[13] * m[7] * m[10];
            inv[4] = -m[4] * m[10] * m[15] + m[4] * m[11] * m[14] + m[8] * m[6] * m[15] - m[8] * m[7] * m[14] - m[12] * m[6] * m[11] + m[12] * m[7] * m[10];
            inv[8] = m[4] * m[9] * m[15] - m[4] * m[11] * m[13] - m[8] * m[5] * m[15] + m[8] * m[7] * m[13] + m[12] * m[5] * m[11] - m[12] * m[7] * m[9];
            inv[12] = -m[4] * m[9] * m[14] + m[4] * m[10] * m[13] + m[8] * m[5] * m[14] - m[8] * m[6] * m[13] - m[12] * m[5] * m[10] + m[12] * m[6] * m[9];
            inv[1] = -m[1] * m[10] * m[15] + m[1] * m[11] * m[14] + m[9] * m[2] * m[15] - m[9] * m[3] * m[14] - m[13] * m[2] * m[11] + m[13] * m[3] * m[10];
            inv[5] = m[0] * m[10] * m[15] - m[0] * m[11] * m[14] - m[8] * m[2] * m[15] + m[8] * m[3] * m[14] + m[12] * m[2] * m[11] - m[12] * m[3] * m[10];
            inv[9] = -m[0] * m[9] * m[15] + m[0] * m[11] * m[13] + m[8] * m[1] * m[15] - m[8] * m[3] * m[13] - m[12] * m[1] * m[11] + m[12] * m[3] * m[9];
            inv[13] = m[0] * m[9] * m[14] - m[0] * m[10] * m[13] - m[8] * m[1] * m[14] + m[8] * m[2] * m[13] + m[12] * m[1] * m[10] - m[12] * m[2] * m[9];
            inv[2] = m[1] * m[6] * m[15] - m[1] * m[7] * m[14] - m[5] * m[2] * m[15] + m[5] * m[3] * m[14] + m[13] * m[2] * m[7] - m[13] * m[3] * m[6];
            inv[6] = -m[0] * m[6] * m[15] + m[0] * m[7] * m[14] + m[4] * m[2] * m[15] - m[4] * m[3] * m[14] - m[12] * m[2] * m[7] + m[12] * m[3] * m[6];
            inv[10] = m[0] * m[5] * m[15] - m[0] * m[7] * m[13] - m[4] * m[1] * m[15] + m[4] * m[3] * m[13] + m[12] * m[1] * m[7] - m[12] * m[3] * m[5];
            inv[14] = -m[0] * m[5] * m[14] + m[0] * m[6] * m[13] + m[4] * m[1] * m[14] - m[4] * m[2] * m[13] - m[12] * m[1] * m[6] + m[12] * m[2] * m[5];
            inv[3] = -m[1] * m[6] * m[11] + m[1] * m[7] * m[10] + m[5] * m[2] * m[11] - m[5] * m[3] * m[10] - m[9] * m[2] * m[7] + m[9] * m[3] * m[6];
            inv[7] = m[0] * m[6] * m[11] - m[0] * m[7] * m[10] - m[4] * m[2] * m[11] + m[4] * m[3] * m[10] + m[8] * m[2] * m[7] - m[8] * m[3] * m[6];
            inv[11] = -m[0] * m[5] * m[11] + m[0] * m[7] * m[9] + m[4] * m[1] * m[11] - m[4] * m[3] * m[9] - m[8] * m[1] * m[7] + m[8] * m[3] * m[5];
            inv[15] = m[0] * m[5] * m[10] - m[0] * m[6] * m[9] - m[4] * m[1] * m[10] + m[4] * m[2] * m[9] + m[8] * m[1] * m[6] - m[8] * m[2] * m[5];

            var det = m[0] * inv[0] + m[1] * inv[4] + m[2] * inv[8] + m[3] * inv[12];
            var invDet = 1.0f / det;
            for (int i = 0; i < 16; i++)
                inv[i] *= invDet;

            return new Matrix(inv);
        }

        /// <summary>
        /// The rotation of the 3x3 part, with the per-axis scale taken out
        /// </summary>
        public Quaternion ToQuaternion()
        {
            var scale = Scale;
            var sc = new double[] { scale.X, scale.Y, scale.Z };
            var r = new double[3, 3];
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    r[row, col] = sc[col] > 0 ? _m[row * 4 + col] / sc[col] : _m[row * 4 + col];

            double x, y, z, w;
            var trace = r[0, 0] + r[1, 1] + r[2, 2];
            if (trace > 0)
            {
                var s = 0.5 / Math.Sqrt(trace + 1.0);
                w = 0.25 / s;
                x = (r[2, 1] - r[1, 2]) * s;
                y = (r[0, 2] - r[2, 0]) * s;
                z = (r[1, 0] - r[0, 1]) * s;
            }
            else if (r[0, 0] > r[1, 1] && r[0, 0] > r[2, 2])
            {
                var s = 2.0 * Math.Sqrt(1.0 + r[0, 0] - r[1, 1] - r[2, 2]);
                w = (r[2, 1] - r[1, 2]) / s;
                x = 0.25 * s;
                y = (r[0, 1] + r[1, 0]) / s;
                z = (r[0, 2] + r[2, 0]) / s;
            }
            else if (r[1, 1] > r[2, 2])
            {
                var s = 2.0 * Math.Sqrt(1.0 + r[1, 1] - r[0, 0] - r[2, 2]);
                w = (r[0, 2] - r[2, 0]) / s;
                x = (r[0, 1] + r[1, 0]) / s;
                y = 0.25 * s;
                z = (r[1, 2] + r[2, 1]) / s;
            }
            else
            {
                var s = 2.0 * Math.Sqrt(1.0 + r[2, 2] - r[0, 0] - r[1, 1]);
                w = (r[1, 0] - r[0, 1]) / s;
                x = (r[0, 2] + r[2, 0]) / s;
                y = (r[1, 2] + r[2, 1]) / s;
                z = 0.25 * s;
            }

            return new Quaternion((float)x, (float)y, (float)z, (float)w);
        }

        /// <summary>
        /// M * (p, 1): with translation
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            return new Vector3(
                _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3],
                _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7],
                _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11]);
        }

        /// <summary>
        /// M * (v, 0): without translation
        /// </summary>
        public Vector3 TransformVector(Vector3 v)
        {
            return new Vector3(
                _m[0] * v.X + _m[1] * v.Y + _m[2] * v.Z,
                _m[4] * v.X + _m[5] * v.Y + _m[6] * v.Z,
                _m[8] * v.X + _m[9] * v.Y + _m[10] * v.Z);
        }

        /// <summary>
        /// Product a * b: b is applied first
        /// </summary>
        public static Matrix operator *(Matrix a, Matrix b)
        {
            return new Matrix(Matrix4x4Multiply(a._m, b._m));
        }

        /// <summary>
        /// The 16 values row by row (translation at 3, 7 and 11); null gives null
        /// </summary>
        public static implicit operator float[](Matrix m)
        {
            if ((object)m == null)
                return null;
            var r = new float[16];
            Array.Copy(m._m, r, 16);
            return r;
        }

        /// <summary>
        /// Value equality; two nulls are equal
        /// </summary>
        public static bool operator ==(Matrix a, Matrix b)
        {
            if ((object)a == null)
                return (object)b == null;
            return a.Equals(b);
        }

        public static bool operator !=(Matrix a, Matrix b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Exact comparison of all 16 values
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Matrix;
            if ((object)other == null)
                return false;
            for (int i = 0; i < 16; i++)
            {
                if (_m[i] != other._m[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 47;
            unchecked
            {
                foreach (var x in _m)
                    hash = (hash * 53) ^ x.GetHashCode();
            }
            return hash;
        }
    }
}
