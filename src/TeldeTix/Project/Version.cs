/*
 * Named project versions; members take implicit values from zero upward in order.
 */
namespace TeldeTix.Project
{
    public enum Version
    {
        Alive,
        AdvancedGraphing,
        Ease,
        PPZ,
        ZALRIRA,
        SoldeTo,
        AdvancedGraphingSoldeTo
    }
}
