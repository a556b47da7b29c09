/*
 * Makes State writable by hiding the read-only property with a get-set one.
 */
namespace TeldeTix.Widgets.Primitives
{
    public interface IHavingState<S> : IHavingReadonlyState<S>
    {
        new S State { get; set; }
    }
}
