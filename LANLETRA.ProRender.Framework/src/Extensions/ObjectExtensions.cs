/*
 * Tests whether a boxed value is one of eleven built-in numeric types.
 */
namespace LANLETRA.ProRender.Framework.Extensions
{
    public static class ObjectExtensions
    {
        public static bool IsNumber(this object value)
        {
            // Null, bool, char and numeric strings all yield false.
            return value is sbyte || value is byte || 
                value is short || value is ushort || 
                value is int || value is uint || 
                value is long || value is ulong || 
                value is float || value is double || value is decimal;
        }
    }
}
