/*
 * Provides fixed-size read-only collections holding either zero items or exactly one item. The
 * static ReadOnlyCollection class and ReadOnlyCollectionOf<T> hand out shared empty instances and
 * wrap single values in ReadOnlyCollection1<T>. ReadOnlyCollection0<T> reuses one static
 * enumerator because it never yields anything. ReadOnlyCollection1<T> gives each GetEnumerator
 * call its own enumerator with its own position.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    public static class ReadOnlyCollection
    {
        public static IReadOnlyCollection<T> Make<T>(T singleValue)
        {
            return new ReadOnlyCollection1<T>(singleValue);
        }

        public static class Of<T>
        {
            /// <summary>
            /// Each closed generic type holds its own instance, separate from the one in
            /// ReadOnlyCollectionOf&lt;T&gt;, so the two Empty fields are distinct objects.
            /// </summary>
            public static readonly IReadOnlyCollection<T> Empty = new ReadOnlyCollection0<T>();
        }
    }

    public static class ReadOnlyCollectionOf<T>
    {
        public static readonly IReadOnlyCollection<T> Empty = new ReadOnlyCollection0<T>();
    }

    public class ReadOnlyCollection0<T> : IReadOnlyCollection<T>
    {
        /// <summary>
        /// Sharing one instance works because MoveNext always returns false and the enumerator
        /// keeps no position.
        /// </summary>
        private static readonly Enumerator enumerator = new Enumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return enumerator;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return enumerator;
        }

        public int Count
        {
            get { return 0; }
        }

        public bool Contains(T item)
        {
            return false;
        }

        public T First
        {
            // The collection never has an element, so First always throws.
            get { throw new InvalidOperationException(); }
        }

        private sealed class Enumerator : IEnumerator<T>
        {
            public T Current
            {
                get { throw new InvalidOperationException(); }
            }

            object IEnumerator.Current
            {
                get { throw new InvalidOperationException(); }
            }

            public bool MoveNext()
            {
                return false;
            }

            public void Reset()
            {
            }

            public void Dispose()
            {
            }
        }
    }

    public class ReadOnlyCollection1<T> : IReadOnlyCollection<T>
    {
        protected readonly T singleValue;

        public ReadOnlyCollection1(T singleValue)
        {
            this.singleValue = singleValue;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this.singleValue);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this.singleValue);
        }

        public int Count
        {
            get { return 1; }
        }

        public bool Contains(T item)
        {
            // For a value type T this null test is always false and the comparer below decides.
            // For a reference type, a null item matches only a null stored value.
            if (item == null)
            {
                return this.singleValue == null;
            }

            return EqualityComparer<T>.Default.Equals(this.singleValue, item);
        }

        public T First
        {
            get { return this.singleValue; }
        }

        private sealed class Enumerator : IEnumerator<T>
        {
            private readonly T singleValue;
            /// <summary>
            /// A position of -1 is before the element, 0 is on it, and any higher value is past the
            /// end; Current is readable only at 0.
            /// </summary>
            private int pos = -1;

            public Enumerator(T singleValue)
            {
                this.singleValue = singleValue;
            }

            public T Current
            {
                get
                {
                    if (this.pos != 0)
                    {
                        throw new InvalidOperationException();
                    }

                    return this.singleValue;
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    if (this.pos != 0)
                    {
                        throw new InvalidOperationException();
                    }

                    return this.singleValue;
                }
            }

            public bool MoveNext()
            {
                // The first call moves to 0 and returns true; every later call moves past the
                // element and returns false until Reset sets the position back to -1.
                this.pos++;
                return this.pos == 0;
            }

            public void Reset()
            {
                this.pos = -1;
            }

            public void Dispose()
            {
            }
        }

        public static implicit operator ReadOnlyCollection1<T>(T singleValue)
        {
            return new ReadOnlyCollection1<T>(singleValue);
        }
    }
}
