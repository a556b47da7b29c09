/*
 * Adds positional indexing to TeldeTix's read-only collection.
 */
namespace TeldeTix.Collections
{
    public interface IReadOnlyList<T> : IReadOnlyCollection<T>
    {
        T this[int index] { get; }
    }
}
