/*
 * Read-only dictionary built on TeldeTix's own IReadOnlyCollection, so Keys and Values are that
 * collection type too.
 */
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    public interface IReadOnlyDictionary<TKey, TValue> : IReadOnlyCollection<KeyValuePair<TKey, TValue>>
    {
        TValue this[TKey key] { get; }

        IReadOnlyCollection<TKey> Keys { get; }
        IReadOnlyCollection<TValue> Values { get; }

        bool ContainsKey(TKey key);
        bool TryGetValue(TKey key, out TValue value);
    }
}
