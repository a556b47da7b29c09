/*
 * Which rounding applies to a link result: up, nearest or down.
 */
namespace TeldeTix.Links
{
    public enum LinkPropertyResultRoundingOperation
    {
        Ceil,
        Round,
        Floor
    };
}
