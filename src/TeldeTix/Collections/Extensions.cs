/*
 * Copies every entry of a read-only dictionary into a mutable one, calling IDictionary.Add for
 * each entry. The target is either a newly created instance of the requested type or an existing
 * dictionary supplied by the caller.
 */
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    public static class Extensions
    {
        public static void AsMutable<T, TKey, TValue>(
            this IReadOnlyDictionary<TKey, TValue> readOnlyDictionary,
            out T mutableDictionary)
            where T : IDictionary<TKey, TValue>, new()
        {
            mutableDictionary = new T();
            foreach (KeyValuePair<TKey, TValue> entry in readOnlyDictionary)
            {
                mutableDictionary.Add(entry);
            }
        }

        public static void AppendSelfTo<T, TKey, TValue>(
            this IReadOnlyDictionary<TKey, TValue> readOnlyDictionary,
            T mutableDictionary)
            where T : IDictionary<TKey, TValue>
        {
            foreach (KeyValuePair<TKey, TValue> entry in readOnlyDictionary)
            {
                // With a Dictionary target, a key that is already present makes Add throw, and the
                // entries copied before it stay in the target.
                mutableDictionary.Add(entry);
            }
        }
    }
}
