using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    /// <summary>
    /// An immutable view to a collection.
    /// If the underlying collection keeps changing while being iterated by the caller then undefined
    /// behaviour will most likely occur.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ReadOnlyCollectionView<T> : IReadOnlyCollection<T>
    {
        /// <summary>
        /// Shared empty view over an empty list.
        /// </summary>
        public static readonly ReadOnlyCollectionView<T> Empty = new ReadOnlyCollectionView<T>(new List<T>());

        private readonly ICollection<T> collection;

        /// <summary>
        /// Does not copy the collection; Count and contents follow the wrapped one.
        /// </summary>
        public ReadOnlyCollectionView(ICollection<T> collection)
        {
            this.collection = collection;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<T>) this.collection).GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>) this.collection).GetEnumerator();
        }

        public int Count
        {
            get { return this.collection.Count; }
        }

        public bool Contains(T item)
        {
            return this.collection.Contains(item);
        }

        public T First
        {
            get
            {
                // On an empty collection MoveNext fails and Current is whatever the underlying
                // enumerator yields, which may be default(T) or an exception.
                IEnumerator<T> e = ((IEnumerable<T>) this.collection).GetEnumerator();
                e.MoveNext();
                return e.Current;
            }
        }
    }
}
