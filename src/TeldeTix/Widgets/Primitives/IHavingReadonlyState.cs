/*
 * Exposes a readable State of any type S.
 */
namespace TeldeTix.Widgets.Primitives
{
    public interface IHavingReadonlyState<S>
    {
        S State { get; }
    }
}
