/*
 * Small setup interfaces for graph pages, a time-line point contract and two structs that carry
 * per-segment statistics and session trend results.
 */
using TeldeTix.SessionReview;

public interface IGraphTrainingPageSetupWithGenericDevice {
    TeldeTix.Biofeedback.IDevice GenericDevice { get; set; }
}

public interface IGraphTrainingPageWithAudioOptionsSetup {
    bool AudioOptionsEnabled { get; set; }
}

public interface ITimeLinePoint {
    float TimeLineTime { get; }
}

/// <summary>
/// Each statistic is a nullable float, so any of them can be missing on its own. A default instance
/// has every value null and isValuesInPercent false.
/// </summary>
public struct SegmentMeasurementStats {
    public bool isValuesInPercent;
    public float? Average;
    public float? Max;
    public float? Min;
    public float? Start;
    public float? End;
    public float? Change;
}

/// <summary>
/// Every trend is optional. HeartRateRange is a plain nullable float rather than a SessionTrend, so
/// it carries a single value only.
/// </summary>
public struct SpectralTrends {
    public SessionTrend? AVNN;
    public SessionTrend? SDNN;
    public SessionTrend? rMSSD;
    public SessionTrend? NN50;
    public SessionTrend? pNN50;
    public SessionTrend? TotalPower;
    public SessionTrend? VLFPower;
    public SessionTrend? LFPower;
    public SessionTrend? HFPower;
    public SessionTrend? WindowSize;
    public SessionTrend? WindowOverlap;
    public SessionTrend? SmoothnessLambda;
    public float? HeartRateRange;
}
