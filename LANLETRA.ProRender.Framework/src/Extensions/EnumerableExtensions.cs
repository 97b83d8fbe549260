using System.Collections.Generic;
using System.Linq;

namespace LANLETRA.ProRender.Framework.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Two nulls are equal, one null is not; otherwise elements are compared in order.
        /// </summary>
        public static bool IsNullSafeSequenceEqual<T>(this IEnumerable<T> a, IEnumerable<T> b) =>
            a == null && b == null || a != null && b != null && a.SequenceEqual(b);

        /// <summary>
        /// Returns the zero-based index of the first match, or null, not -1, when nothing matches.
        /// </summary>
        internal static int? FindIndex<T>(this IEnumerable<T> collection, System.Predicate<T> predicate)
        {
            int i = 0;
            foreach (T item in collection)
            {
                if (predicate(item))
                    return i;
                i++;
            }
            return null;
        }

    }
}
