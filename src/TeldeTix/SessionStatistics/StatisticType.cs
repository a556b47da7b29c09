/*
 * Identifiers for session statistics on heart rate, HR average, SCL, BVP amplitude, breathing,
 * duration, SpO2, EMG, smoothness, valence, arousal and percent to target, mostly as average, min,
 * max, change or percent change variants.
 */
namespace TeldeTix.SessionStatistics
{
    public enum StatisticType
    {
        /// <summary>
        /// Members take implicit values from zero in declaration order, so inserting one shifts the
        /// numeric value of every later member.
        /// </summary>
        HRMax,
        HRMin,
        HRAverage,
        HRChange,
        HRPercentChange,
        HRAverageMax,
        HRAverageMin,
        HRAverageChange,
        HRAveragePercentChange,
        SCLChange,
        SCLPercentChange,
        SCLSTAverage,
        BVPAmplitudeAverage,
        BVPAmplitudeChange,
        BVPAmplitudePercentChange,
        BreathTime,
        Duration,
        SpO2Average,
        HRRangeAverage,
        SCLAverage,
        LFHFRatio,
        rMSSD,
        TempCAverage,
        TempFAverage,
        SmoothnessDifficultyPercent,
        RawSmoothnessAverage,
        ValenceAverage,
        ArousalAverage,
        RespirationRateFromBeltSPBAverage,
        RespirationRateFromBeltBPMAverage,
        EMGAverage,
        SmoothnessAverage,
        PercentToTargetMax,
        PercentToTargetMin,
        PercentToTargetAverage,
        PercentToTargetChange,
        PercentToTargetAverageFirst15,
        PercentToTargetAverageLast15,
        PercentToTargetAverageFirstThird,
        PercentToTargetAverageMiddleThird,
        PercentToTargetAverageLastThird
    }
}
