/*
 * Three link properties, implicitly numbered 0, 1 and 2 in order.
 */
namespace TeldeTix.Alive.Links.Enumeration {
    public enum UtilLinkProperty {
        BreathRate,
        HeartRatePercent,
        BreathPacerRate,
    }
}
