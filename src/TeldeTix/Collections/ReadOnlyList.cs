/*
 * Extends the single-value collection with an indexer so one value can be handed out as an
 * IReadOnlyList; ReadOnlyList.Make returns it behind that interface.
 */
using System;
using System.Collections.Generic;

namespace TeldeTix.Collections
{
    public static class ReadOnlyList
    {
        public static IReadOnlyList<T> Make<T>(T singleValue)
        {
            return new ReadOnlyList1<T>(singleValue);
        }
    }

    public sealed class ReadOnlyList1<T> : ReadOnlyCollection1<T>, IReadOnlyList<T>
    {
        public ReadOnlyList1(T singleValue)
            : base(singleValue)
        {
        }

        public T this[int index]
        {
            get
            {
                // Only index 0 exists, so for example index 1 or -1 throws
                // IndexOutOfRangeException.
                if (index != 0)
                {
                    throw new IndexOutOfRangeException();
                }

                return singleValue;
            }
        }

        public static implicit operator ReadOnlyList1<T>(T singleValue)
        {
            return new ReadOnlyList1<T>(singleValue);
        }
    }
}
