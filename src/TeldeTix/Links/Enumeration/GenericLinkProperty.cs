/*
 * Names generic link properties: progress and levels, session figures, and top and bottom graph
 * lines, numbers and their error variants.
 */
namespace TeldeTix.Links.Enumeration
{
    public enum GenericLinkProperty
    {
        PercentToTarget,

        StartingLevel,
        TargetLevel,

        TopGraphLine,
        TopGraphLineError,
        TopGraphNumber,

        SessionLength,
        SessionAveragePercentSuccess,

        BottomGraphLine,
        BottomGraphLineError,
        BottomGraphNumber,

        BottomGraphLineSecondary,
        BottomGraphLineSecondaryError,

    }
}
