/*
 * Accepts a parameters object of type P through one Configure call.
 */
namespace TeldeTix.Widgets.Primitives
{
    public interface IConfigurable<P>
    {
        void Configure(P parameters);
    }
}
