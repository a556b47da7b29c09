/*
 * One link value with labels, string data, and nullable ranged and unranged results.
 */
namespace TeldeTix.Links
{
    public interface ILinkProperty
    {
        string Label { get; }
        string ShortLabel { get; }

        string Data { get; }

        float? RangedResult { get; }
        float? NonRangedResult { get; }

    }
}
