/*
 * Finds the property for a link and exposes per-link update events.
 */
namespace TeldeTix.Links
{
    public interface ILinkPropertyProvider<T>
    {
        ILinkProperty FindLinkProperty(T link);

        ILinkPropertyProviderEvents<T> Events { get; }
    }
}
