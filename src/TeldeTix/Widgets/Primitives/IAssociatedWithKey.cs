/*
 * Untyped read-only key, plus a typed variant that also lets the key be set.
 */
namespace TeldeTix.Widgets.Primitives
{
    public interface IAssociatedWithKey
    {
        object Key { get; }
    }

    public interface IAssociatedWithKey<K> : IAssociatedWithKey
    {
        new K Key { get; set; }
    }
}
