/*
 * Exposes an array through IReadOnlyList with no mutating members, and adds value equality against
 * another view or a bare array. The array is stored by reference, so writes made through the
 * caller's array remain visible through the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    /// <summary>
    /// An immutable array which can be empty and provides equality comparison
    /// </summary>
    /// <typeparam name="T">Element type</typeparam>
    public class ReadOnlyArrayView<T> : IReadOnlyList<T>, IEquatable<T[]>, IEquatable<ReadOnlyArrayView<T>>
    {
        /// <summary>
        /// One shared zero-length instance per element type.
        /// </summary>
        public static readonly ReadOnlyArrayView<T> Empty = new ReadOnlyArrayView<T>(new T [] {});

        private readonly T[] array;

        public ReadOnlyArrayView(T[] array)
        {
            this.array = array;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.array.GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>) this.array).GetEnumerator();
        }

        public int Count
        {
            get { return this.array.Length; }
        }

        public bool Contains(T item)
        {
            return Array.IndexOf(this.array, item) >= 0;
        }

        public T First
        {
            // Throws IndexOutOfRangeException when the array is empty.
            get { return this.array[0]; }
        }

        public T this[int index]
        {
            get { return this.array[index]; }
        }

        public bool Equals(ReadOnlyArrayView<T> other)
        {
            return ArraysEqual(this.array, other.array);
        }

        public bool Equals(T[] other)
        {
            return ArraysEqual(this.array, other);
        }

        /// <summary>
        /// The arrays are equal when both references are the same (including both null), or when
        /// their lengths match and every pair of elements is equal under
        /// EqualityComparer&lt;T&gt;.Default. For example, two distinct arrays {1, 2} and {1, 2}
        /// compare equal, while {1, 2} and {1, 2, 3} do not.
        /// </summary>
        public static bool ArraysEqual(T[] a1, T[] a2)
        {
            if (a1 == a2)
            {
                return true;
            }

            if (a1 == null || a2 == null)
            {
                return false;
            }

            if (a1.Length != a2.Length)
            {
                return false;
            }

            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a1.Length; i++)
            {
                if (!comparer.Equals(a1[i], a2[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
