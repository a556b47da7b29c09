using System.Collections.Generic;

namespace TeldeTix.Collections
{
    /// <summary>
    /// Same name as the System.Collections.Generic interface; code inside TeldeTix.Collections
    /// resolves to this one first.
    /// </summary>
    public interface IReadOnlyCollection<T> : IEnumerable<T>
    {
        int Count { get; }

        bool Contains(T item);

        T First { get; }
    }
}
