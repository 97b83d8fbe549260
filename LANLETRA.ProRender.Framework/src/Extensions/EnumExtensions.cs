/*
 * Converts an enum value to uint, and finds an enum member whose Description attribute contains
 * the given text.
 */
using System;

namespace LANLETRA.ProRender.Framework.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Convert.ToUInt32 throws OverflowException when the underlying value is negative or above
        /// uint.MaxValue.
        /// </summary>
        public static uint ToUInt(this Enum enumValue) => Convert.ToUInt32(enumValue);

        /// <summary>
        /// Returns the corresponding enum value from its description.
        /// </summary>
        public static bool GetValueFromDescription<T>(string description, out T value)
        {
            var type = typeof(T);
            value = default(T);
            if (!type.IsEnum)
            {
                // Throws when T is not an enum type.
                throw new InvalidOperationException();
            }
            foreach (var field in type.GetFields())
            {
                if (Attribute.GetCustomAttribute(field,
                    typeof(System.ComponentModel.DescriptionAttribute)) is System.ComponentModel.DescriptionAttribute attribute)
                {
                    // The match is a case-insensitive substring test, not equality, and the first
                    // matching field returned by GetFields wins, so "red" matches a description
                    // "Dark Red".
                    if (attribute.Description.IndexOf(description, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        value = (T)field.GetValue(null);
                        return true;
                    }
                }
            }
            // value is still default(T) when no description matches.
            return false;
        }
    }
}
