/*
 * Presents an IDictionary as an IReadOnlyDictionary without copying it, forwarding every read to
 * the wrapped dictionary so later changes by its owner are visible here. Keys and Values are
 * wrapped in a new ReadOnlyCollectionView on each access, over the dictionary's live key and value
 * collections.
 */
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    /// <summary>
    /// An immutable view to a dictionary.
    /// If the underlying dictionary keeps changing while being iterated by the caller then undefined
    /// behaviour will most likely occur.
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    public class ReadOnlyDictionaryView<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// Shared by all callers for this key and value type pair; the view has no mutators, so it
        /// stays empty.
        /// </summary>
        public static readonly ReadOnlyDictionaryView<TKey, TValue> Empty =
            new ReadOnlyDictionaryView<TKey, TValue>(new Dictionary<TKey, TValue>());

        private readonly IDictionary<TKey, TValue> dictionary;

        public ReadOnlyDictionaryView(IDictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<TKey, TValue>>) this.dictionary).GetEnumerator();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<TKey, TValue>>) this.dictionary).GetEnumerator();
        }

        public int Count
        {
            get { return this.dictionary.Count; }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // Matches on the whole key and value pair, not on the key alone; ContainsKey is the
            // key-only test.
            return this.dictionary.Contains(item);
        }

        public KeyValuePair<TKey, TValue> First
        {
            get
            {
                // A new enumerator is taken each time, so First returns whichever entry comes
                // first in the wrapped dictionary's enumeration order. For Dictionary, that order
                // is not defined as insertion order.
                var e = ((IEnumerable<KeyValuePair<TKey, TValue>>) this.dictionary).GetEnumerator();
                e.MoveNext();
                return e.Current;
            }
        }

        public TValue this[TKey key]
        {
            get { return this.dictionary[key]; }
        }

        public IReadOnlyCollection<TKey> Keys
        {
            get { return new ReadOnlyCollectionView<TKey>(dictionary.Keys); }
        }

        public IReadOnlyCollection<TValue> Values
        {
            get { return new ReadOnlyCollectionView<TValue>(dictionary.Values); }
        }

        public bool ContainsKey(TKey key)
        {
            return this.dictionary.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return this.dictionary.TryGetValue(key, out value);
        }
    }
}
