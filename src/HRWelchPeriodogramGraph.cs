/*
 * Configures a spectral bar graph for the WDHRWELCH measurement with a settable target band,
 * 0.04..0.15 Hz by default. GetColorsForBar tests each bar's x against TargetZoneFrequency, picks
 * the target or other palette, and shades toward the second colour by rangedY. OnAwake adds a
 * background texture behind the y axis labels.
 */
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.SessionPlayback;
using System;
using UnityEngine;



public class HRWelchPeriodogramGraph : SpectralGraph {
    // Consts
    private readonly Color targetBarsFromColor;
    private readonly Color targetBarsToColor;
    private readonly Color otherBarsFromColor;
    private readonly Color otherBarsToColor;

    // Properties
    public TeldeTix.Math.Range TargetZoneFrequency { get; set; }

    public static HRWelchPeriodogramGraph Create(GameObject go, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl) {
        return Create<HRWelchPeriodogramGraph>(go, playbackDataProvider, playbackControl);
    }

    // Legacy sv-client version
    public static HRWelchPeriodogramGraph Create(GameObject go, IDevice device) {
        return Create<HRWelchPeriodogramGraph>(go, device);
    }

    public HRWelchPeriodogramGraph()
        : base() {
        PreRangedY = true;
        LabelText = "Frequency Spectrum (64 Second Welch Method)";
        DrawBorder = true;
        XAxisLabelInterval = 0.1f;
        AxisLabelPrecision = new Vector2(1f, 3f);
        MeasurementID = "WDHRWELCH";
        ShowAxisLabelsX = true;
        ShowAxisLabelsY = true;
        ShowBarBorders = false;
        BarSpacing = 3f;
        TimeX = false;
        YAxisUnits = "s2/Hz";
        XAxisUnits = "Hz";
        NoDataMessage = "Collecting Frequency Spectrum Data";
        TargetZoneFrequency = new TeldeTix.Math.Range(0.04f, 0.15f);
        showLeftmostXAxisLabel = false;
        // The y axis spans 0..0.05, while the x limits stay as the base constructor left them.
        AxisMin = new Vector2(AxisMin.x, 0f);
        AxisMax = new Vector2(AxisMax.x, 0.05f);

        // SVClient.instance must exist here. The high-contrast scheme gets the darker palette and
        // every other scheme the default one.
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

    protected override void GetColorsForBar(int index, float x, float rangedY, float bottomPercent, float topPercent,
                                            out Color fromColor, out Color toColor) {
        if (TargetZoneFrequency.Contains(x)) {

            fromColor = targetBarsFromColor;
            toColor = targetBarsToColor;
        }
        else {
            
            fromColor = otherBarsFromColor;
            toColor = otherBarsToColor;
        }

        // A rangedY of 0.25 yields a colour a quarter of the way from fromColor to the pair's
        // second colour; Color.Lerp clamps values outside 0..1.
        toColor = Color.Lerp(fromColor, toColor, rangedY);
    }

    protected override void OnAwake() {
        
        base.OnAwake();
        // The texture is loaded by resource path after the base awake step has run.
        YAxisLabelsBackgroundTexture = TeldeTix.Resources.Load<Texture2D>("gui/zone_mark");
    }
}
