using System;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// Comparisons of floating point values with a tolerance
    /// </summary>
    public static class Compare
    {
        /// <summary>
        /// Are both values equal within the tolerance ?
        /// </summary>
        /// <param name="a">Value A</param>
        /// <param name="b">Value B</param>
        /// <param name="epsilon">The largest difference still counted as equal</param>
        /// <returns>True if |a - b| &lt;= epsilon</returns>
        public static bool IsEqual(float a, float b, float epsilon)
        {
            return Math.Abs(a - b) <= epsilon;
        }
    }
}
