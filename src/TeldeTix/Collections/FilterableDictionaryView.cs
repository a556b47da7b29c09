/*
 * Wraps a mutable dictionary, without copying it, behind an interface that allows lookups,
 * enumeration and removal but no insertion. Every call forwards to the wrapped dictionary, so
 * removals made here are seen by anyone else holding that dictionary, and their changes show up
 * here.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    /// <summary>
    /// A dictionary which provides read-only access and can be filtered to remove existing elements.
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    public class FilterableDictionaryView<TKey, TValue> : IFilterableDictionary<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> dictionary;

        public FilterableDictionaryView(IDictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.dictionary.GetEnumerator();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return this.dictionary.GetEnumerator();
        }

        public int Count
        {
            get { return this.dictionary.Count; }
        }

        public TValue this[TKey key]
        {
            // A missing key raises whatever the wrapped dictionary's indexer raises; TryGetValue
            // is the lookup that does not throw.
            get { return this.dictionary[key]; }
        }

        public IEnumerable<TKey> Keys
        {
            get { return this.dictionary.Keys; }
        }

        public IEnumerable<TValue> Values
        {
            get { return this.dictionary.Values; }
        }

        public bool ContainsKey(TKey key)
        {
            return this.dictionary.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return this.dictionary.TryGetValue(key, out value);
        }

        public void Remove(TKey key)
        {
            // The wrapped dictionary's removed flag is dropped, so removing a missing key is
            // silently ignored.
            this.dictionary.Remove(key);
        }

        public void Clear()
        {
            this.dictionary.Clear();
        }

        public void RemoveAll(Func<TKey, TValue, bool> pred)
        {
            // Keys are copied first because removing from a Dictionary while enumerating its Keys
            // invalidates the enumerator. The predicate receives each key together with its
            // current value.
            var keysList = new List<TKey>(this.dictionary.Keys);
            for (int i = 0; i < keysList.Count; i++)
            {
                if (pred(keysList[i], this.dictionary[keysList[i]]))
                {
                    this.dictionary.Remove(keysList[i]);
                }
            }
        }
    }
}
