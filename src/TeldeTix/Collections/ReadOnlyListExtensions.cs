/*
 * Adds array copying and a first-or-default lookup to IReadOnlyList, both working only through
 * Count and the indexer.
 */
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    public static class ReadOnlyListExtensions
    {
        public static T[] ToArray<T>(this IReadOnlyList<T> readOnlyList)
        {
            T[] array = new T[readOnlyList.Count];
            for (int i = 0; i < array.Length; ++i)
            {
                array[i] = readOnlyList[i];
            }

            return array;
        }

        public static T FirstOrDefault<T>(this IReadOnlyList<T> readOnlyList, T defaultResult = default(T))
        {
            if (readOnlyList.Count == 0)
            {
                return defaultResult;
            }

            // A default element stored at index 0 is returned as it is; defaultResult applies only
            // to an empty list.
            return readOnlyList[0];
        }
    }
}
