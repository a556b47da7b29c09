/*
 * Configures a spectral bar graph for the WDHRSPECTRAL measurement and colours each bar by whether
 * its x value lies inside a target band. The band is not fixed. After each base graph update,
 * FindTargetZoneFrequencyRange takes the lowest and highest x of the non-null bins in the device's
 * WDHRLF spectral channel. GetColorsForBar reads that cached band, scanning first if none is
 * cached, picks the target or other palette, and shades toward the second colour by rangedY.
 * ResetAll drops the cached band unless it refuses in playback.
 */
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.SessionPlayback;
using static TeldeTix.Math;
using TeldeTix.Biofeedback.Extensions;
using UnityEngine;

public class HRSpectralGraph : SpectralGraph {
    /// <summary>
    /// Inclusive x bounds of the target band, held in a nullable field where null means no band has
    /// been found.
    /// </summary>
    private struct TargetZoneFrequencyRange {
        public float Low { get; set; }

        public float High { get; set; }

        /// <summary>
        /// Copy constructor used with an object initializer to change one bound, since a property
        /// of a nullable struct's Value cannot be assigned in place.
        /// </summary>
        public TargetZoneFrequencyRange(TargetZoneFrequencyRange other) {
            Low = other.Low;
            
            High = other.High;
        }
    }

    // Consts
    private readonly Color targetBarsFromColor;
    private readonly Color targetBarsToColor;
    private readonly Color otherBarsFromColor;
    private readonly Color otherBarsToColor;

    // Fields
    private TargetZoneFrequencyRange? targetZoneFrequencyRange;

    public static HRSpectralGraph Create(GameObject go, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl) {
        return Create<HRSpectralGraph>(go, playbackDataProvider, playbackControl);
    }

    // Legacy sv-client version
    public static HRSpectralGraph Create(GameObject go, IDevice device) {
        return Create<HRSpectralGraph>(go, device);
    }

    public HRSpectralGraph()
        : base() {
        PreRangedY = true;
        LabelText = "Frequency Spectrum";
        DrawBorder = true;
        XAxisLabelInterval = 0.1f;
        AxisLabelPrecision = new Vector2(1f, 1f);
        MeasurementID = "WDHRSPECTRAL";
        ShowAxisLabelsX = true;
        ShowAxisLabelsY = true;
        ShowBarBorders = false;
        BarSpacing = 3f;
        TimeX = false;
        XAxisUnits = "Hz";
        NoDataMessage = "Frequency Spectrum Not Available";
        showLeftmostXAxisLabel = false;

        // Y is pinned to 0..256 on both the axis and the measurement range, while the x limits
        // keep whatever the base constructor set.
        AxisMin = new Vector2(AxisMin.x, 0f);
        AxisMax = new Vector2(AxisMax.x, 256f);
        MeasurementMin = 0f;
        MeasurementMax = 256f;

        // SVClient.instance must exist when the graph is constructed. Only the high-contrast
        // scheme gets the darker palette; every other scheme gets the default colours.
        if (SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast) {
            
            targetBarsFromColor = new Color(0.312f, 0.478f, 0.149f, 1f);
            targetBarsToColor = new Color(0.002f, 0.279f, 0.087f, 1f);
            otherBarsFromColor = new Color(1f, 0.75f, 0f, 1f);
            otherBarsToColor = new Color(0.847f, 0.239f, 0f, 1f);
        }
        else {
            
            targetBarsFromColor = new Color(0.624f, 0.957f, 0.298f, 1f);
            targetBarsToColor = new Color(0.003f, 0.557f, 0.173f, 1f);
            otherBarsFromColor = new Color(1f, 1f, 0f, 1f);
            otherBarsToColor = new Color(0.847f, 0.239f, 0f, 1f);
        }
    }

    /// <summary>
    /// Rebuilds the band from scratch. The previous value is kept only for logging. The field stays
    /// null if there is no device, no WDHRLF channel or no non-null bin. Example: bins with x 0.05,
    /// 0.12 and 0.08 give 0.05..0.12.
    /// </summary>
    private void FindTargetZoneFrequencyRange() {

        TargetZoneFrequencyRange? prevFrequencyRange = targetZoneFrequencyRange;
        targetZoneFrequencyRange = null;

        if (GenericDevice != null) {
            
            var dataChannel = GenericDevice.GetSpectralDataChannel("WDHRLF");

            if (dataChannel != null) {
                
                for (var i = 0; i < dataChannel.BinCount; ++i) {
                    
                    if (!dataChannel[i].HasValue) {
                
                        // A null bin is logged and skipped, so it neither widens nor blocks the
                        // band.
                        Debug.LogWarning("null bin detected");
                    }
                    else {
                        
                        var bin = dataChannel[i].Value;
                        if (!targetZoneFrequencyRange.HasValue) {
                            
                            targetZoneFrequencyRange = new TargetZoneFrequencyRange { Low = bin.x, High = bin.x };
                        }
                        else {
                           
                           if (bin.x > targetZoneFrequencyRange.Value.High) targetZoneFrequencyRange = new TargetZoneFrequencyRange(targetZoneFrequencyRange.Value) { High = bin.x };
                           if (bin.x < targetZoneFrequencyRange.Value.Low) targetZoneFrequencyRange = new TargetZoneFrequencyRange(targetZoneFrequencyRange.Value) { Low = bin.x };
                        }
                    }
                }
            }
        }

        // Logging happens only when a band first appears or its bounds differ from the last one;
        // losing the band is not logged.
        if (!prevFrequencyRange.HasValue && targetZoneFrequencyRange.HasValue) {
            
            Debug.Log("FFT target zone " + targetZoneFrequencyRange.Value.Low + ".." + targetZoneFrequencyRange.Value.High + " Hz");
        }
        else if (prevFrequencyRange.HasValue && targetZoneFrequencyRange.HasValue) {
            
            if (prevFrequencyRange.Value.Low != targetZoneFrequencyRange.Value.Low ||
                prevFrequencyRange.Value.High != targetZoneFrequencyRange.Value.High) {

                Debug.Log("FFT target zone changed from " + prevFrequencyRange.Value.Low + ".." + prevFrequencyRange.Value.High + " Hz to " +
                        targetZoneFrequencyRange.Value.Low + ".." + targetZoneFrequencyRange.Value.High + " Hz");
            }
        }
    }

    protected override void OnGraphUpdate() {

        base.OnGraphUpdate();
        FindTargetZoneFrequencyRange();
    }

    public override void ResetAll() {

        // In playback with recording set, the reset is refused and the cached band is kept.
        if (PlaybackDataProvider != null && recording) {

            Debug.LogError("ResetAll method not available for session review mode");
            return;
        }

        base.ResetAll();
        targetZoneFrequencyRange = null;
    }

    protected override void GetColorsForBar(int index, float x, float rangedY, float bottomPercent, float topPercent,
                                            out Color fromColor, out Color toColor) {

        // While no band is found, every bar triggers a fresh scan, so colouring picks up the band
        // as soon as data arrives.
        if (!targetZoneFrequencyRange.HasValue) FindTargetZoneFrequencyRange();

        // Bounds are inclusive: x equal to Low or High is coloured as target.
        if (targetZoneFrequencyRange.HasValue && x >= targetZoneFrequencyRange.Value.Low && x <= targetZoneFrequencyRange.Value.High) {

            fromColor = targetBarsFromColor;
            toColor = targetBarsToColor;
        }
        else {

            fromColor = otherBarsFromColor;
            toColor = otherBarsToColor;
        }

        // Unity's Color.Lerp clamps rangedY to 0..1, so 0.5 gives the midpoint of the pair and 0
        // makes toColor equal fromColor, a flat bar.
        toColor = Color.Lerp(fromColor, toColor, rangedY);
    }
}
