using System;

namespace LANLETRA.ProRender.Framework.Maths
{
    /// <summary>
    /// General maths function
    /// </summary>
    public static class Maths
    {
        public const float PI = 3.14159265f;
        public const float TwoPI = 6.28318531f;

        /// <summary>
        /// Converts degrees into radians
        /// </summary>
        /// <param name="degrees">The degrees</param>
        /// <returns>The radians</returns>
        public static double ToRadians(this double degrees)
        {
            // The float PI is widened to double here, so results carry the float's rounding of pi
            // rather than Math.PI.
            return degrees * (PI / 180.0);
        }

        /// <summary>
        /// Converts radians into degrees
        /// </summary>
        /// <param name="radians">The radians</param>
        /// <returns>The degress</returns>
        public static double ToDegrees(this double radians)
        {
            return radians * (180.0 / PI);
        }

        /// <summary>
        /// Converts degrees into radians
        /// </summary>
        /// <param name="degrees">The degrees</param>
        /// <returns>The radians</returns>
        public static float ToRadians(this float degrees)
        {
            return (float)(degrees * (PI / 180.0));
        }

        /// <summary>
        /// Converts radians into degrees
        /// </summary>
        /// <param name="radians">The radians</param>
        /// <returns>The degress</returns>
        public static float ToDegrees(this float radians)
        {
            return (float)(radians * (180.0 / PI));
        }

        /// <summary>
        /// Linear interpolation
        /// </summary>
        /// <param name="a">Start value</param>
        /// <param name="b">End value</param>
        /// <param name="t">Interpolation value (0 to 1)</param>
        /// <returns>Interpolated value</returns>
        public static float Lerp(float a, float b, float t)
        {
            // This form returns exactly b at t = 1. t is not clamped, so values outside 0..1
            // extrapolate; for example, Lerp(2, 4, 1.5) is 5.
            return (1.0f - t) * a + t * b;
        }

        /// <summary>
        /// Clamps a number between the min and max values
        /// </summary>
        /// <param name="v">The value to clamp</param>
        /// <param name="min">Minimum value</param>
        /// <param name="max">Maximum value</param>
        /// <returns>The clamped value</returns>
        public static float Clamp(this float v, float min, float max)
        {
            // When min exceeds max, the result is always max.
            return Math.Min(Math.Max(v, min), max);
        }

        /// <summary>
        /// Wraps the value between min and max.  
        /// If for example max is greater than the v then it wraps to the min.  
        /// On the contrary when min is less than v it wraps it to max.  A handy method for looping values.
        /// </summary>
        /// <param name="v">The value to wrap</param>
        /// <param name="min">Minimum</param>
        /// <param name="max">Maximum</param>
        /// <returns>The wrapped value</returns>
        public static float Wrap(this float v, float min, float max)
        {
            // The value shifts by one range width only, and max itself maps to min. With 0..360:
            // 360 gives 0, 370 gives 10 and -10 gives 350, but 730 gives 370.
            if (v >= max)
            {
                return min + (v - max);
            }
            if (v < min)
            {
                return max + (v - min);
            }
            return v;
        }

        /// <summary>
        /// Are both values equal within 1e-05 ?
        /// </summary>
        /// <param name="a">Value A</param>
        /// <param name="b">Value B</param>
        /// <returns>True if they are nearly equal</returns>
        public static bool IsEqual(this float a, float b)
        {
            return Compare.IsEqual(a, b, 1e-05f);
        }
    }
}
