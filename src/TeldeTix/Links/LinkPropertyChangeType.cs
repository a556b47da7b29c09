/*
 * How a link property changes: linearly, logarithmically or exponentially.
 */
namespace TeldeTix.Links
{
    public enum LinkPropertyChangeType
    {
        Linear,
        Logarithmic,
        Exponential
    };
}
