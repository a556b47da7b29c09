/*
 * Dictionary contract that allows lookups and removal but no insertion; RemoveAll takes a
 * key-value predicate to choose which entries go.
 */
using System;
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    public interface IFilterableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        int Count { get; }

        TValue this[TKey key] { get; }

        IEnumerable<TKey> Keys { get; }
        IEnumerable<TValue> Values { get; }

        bool ContainsKey(TKey key);
        bool TryGetValue(TKey key, out TValue value);

        void Remove(TKey key);
        void RemoveAll(Func<TKey, TValue, bool> pred);
        void Clear();
    }
}
