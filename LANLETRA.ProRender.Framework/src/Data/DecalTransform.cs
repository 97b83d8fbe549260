/*
 * Stores a target transform as a 12-float array M, which is the serialized form, and builds a
 * Matrix from it on first read.
 */
using LANLETRA.ProRender.Framework.Extensions;
using LANLETRA.ProRender.Framework.Maths;
using Newtonsoft.Json;
using System;

namespace LANLETRA.ProRender.Framework.Data
{
    public class DecalTransform : IEquatable<DecalTransform>
    {
        [JsonIgnore]
        private Matrix _matrix;

        public float[] M { get; set; }

        [JsonIgnore]
        public Matrix Matrix
        {
            get
            {
                // Built lazily from M, for example after deserialization has filled M. Later
                // assignments to M do not reset the cache. Only SetMatrix updates both.
                if (_matrix == null)
                {
                    _matrix = Matrix.From4x3(M);
                }

                return _matrix;
            }
        }

        public DecalTransform()
        {
            // The identity values in the 12-float layout that From4x3 reads.
            M = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
        }

        public DecalTransform(Matrix matrix)
        {
            SetMatrix(matrix);
        }

        public DecalTransform(DecalTransform other) : this(other.Matrix)
        {
        }

        /// <summary>
        /// Keeps M and the cached matrix consistent by setting both together.
        /// </summary>
        public void SetMatrix(Matrix matrix)
        {
            M = matrix.To4x3();
            _matrix = new Matrix(matrix);
        }

        public bool Equals(DecalTransform other)
        {
            // Compares only the float arrays, using the null-aware sequence helper, so two
            // transforms with equal M values are equal.
            return other != null
                && M.IsNullSafeSequenceEqual(other.M);
        }
    }
}
