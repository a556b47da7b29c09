/*
 * Per-link event lookup: indexing by link gives an event source whose handlers receive the link,
 * its property, and flags naming which parts changed.
 */
using TeldeTix;

namespace TeldeTix.Links
{
    public delegate void LinkPropertyEventHandler<T>(T link,
                                                     ILinkProperty linkProperty,
                                                     LinkPropertyUpdateFlags flags);

    public interface ILinkPropertyProviderEvents<T>
    {
        ILinkPropertyEvents<T> this[T link] { get; }
    }

    public interface ILinkPropertyEvents<T>
    {
        event LinkPropertyEventHandler<T> LinkPropertyUpdated;
    }
}
