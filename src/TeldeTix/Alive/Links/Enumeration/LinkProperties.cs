namespace TeldeTix.Alive.Links.Enumeration {
    /// <summary>
    /// Properties that a feedback link can carry.
    /// </summary>
    public enum FeedbackLinkProperty {
        Reward,
        Inhibit,
    }

    public enum UtilLinkProperty {
        BreathRate,
        HeartRatePercent,
        BreathPacerRate,
    }
}
