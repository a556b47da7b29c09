/*
 * Builds a table of MultiLineGraph settings keyed by the nested Type enum and hands out copies of
 * its entries. Most two-line entries pair a first user's measurement id with the same id suffixed
 * "_D2" for a second user. The static constructor first creates a primary and a secondary default,
 * copies one of them for each entry, and only then publishes the finished table in configList. The
 * public Get overloads look up an entry and copy it. The device-aware overloads then swap SCL and
 * BVP channel ids, units and marker sources based on the device name, the channels in a recording
 * and the client's options. GetGraphLineYAxis scans the stored table, not those adjusted copies,
 * to report which Y-axis modes a measurement id is drawn with, and keeps each answer in a per-id
 * cache.
 */
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.Biofeedback;
using static LineGraphTraining;
using TeldeTix.SessionPlayback;
using TeldeTix.Collections;
using static TeldeTix.Math;

/// <summary>
/// Static class, so all of its state lives in static fields set by the static constructor, which
/// runs before any member is first used. An exception thrown while building the table would surface
/// as a TypeInitializationException on every later access to the class.
/// </summary>
public static class MultiUserGraphConfig
{
    /// <summary>
    /// Keys of configList. Because configList is a SortedList, its entries are kept and iterated in
    /// the order of these values, not the order in which the constructor adds them. Names ending in
    /// Primary are built from DefaultPrimaryConfig and names ending in Secondary from
    /// DefaultSecondaryConfig. Some keys, such as Relaxation, SimpleHRV and the
    /// DifferenceFromAverage ones, carry neither suffix but are built from the secondary default.
    /// </summary>
    public enum Type
    {
        SCLSecondary,
        SCLStabilitySecondary,
        BVPSecondary,
        BVPAmplitudeSecondary,
        HeartRateSecondary,
        AverageHeartRateSecondary,
        RawSmoothnessSecondary,
        SmoothnessSecondary,
        BVPRangeAutoSecondary,
        AverageHeartRateAutoSecondary,
        HeartRateRangeAutoSecondary,
        SCLStabilityAutoSecondary,
        SmoothnessAutoSecondary,
        BVPAmplitudePrimary,
        SCLPrimary,
        AverageHeartRatePrimary,
        HeartRateRangePrimary,
        RawSmoothnessPrimary,
        SCLStabilityPrimary,
        ValenceSecondary,
        SCLAutoSecondary,
        ArousalRelaxationSecondary,
        ArousalActivationSecondary,
        TemperatureFahrenheitPrimary,
        TemperatureCelsiusPrimary,
        TemperatureAutoSecondary,
        TemperatureFahrenheitSecondary,
        TemperatureCelsiusSecondary,
        EMGPrimary,
        EMGAutoSecondary,
        EMGAutoTenseSecondary,
        EMGRawSecondary,
        EMGSecondary,
        /// <summary>
        /// Each of these two keys holds a single-line primary graph for one EMG channel: GP8EMGS
        /// for channel 1 and GP8EMGS_CH2 for channel 2.
        /// </summary>
        EMGPrimary_2Channels_Ch1,
        EMGPrimary_2Channels_Ch2,
        EMGAutoSecondary_2Channels,
        EMGAutoTenseSecondary_2Channels,
        EMGRawSecondary_2Channels,
        EMGSecondary_2Channels,
        /// <summary>
        /// The sum and difference keys each hold one line, reading GP8EMG2CHSUM and GP8EMG2CHDIFF
        /// respectively, with the same Y range and level titles as the single-channel EMG
        /// primaries.
        /// </summary>
        EMGPrimarySum,
        EMGPrimaryDiff,
        /// <summary>
        /// The breath pacer and respiration keys mostly use fixed line colors instead of the
        /// color-scheme getters, so those lines do not change color when GraphColorScheme changes.
        /// </summary>
        BreathPacerSecondary,
        BreathPacerWithRealPacerSecondary,
        RespirationPrimary,
        RespirationRawPrimary,
        RespirationFullPrimary,
        RespirationSecondaryBeltRawPrimary,
        RespirationSecondary,
        Relaxation,
        SimpleHRV,
        SpO2Secondary,
        BVPToHRDataRate,
        /// <summary>
        /// Each measure has an Absolute and a Ranged key. The Absolute entries keep the secondary
        /// default's automatic Y range around a symmetric window. The Ranged entries fix the range
        /// at -1 to 1 and turn both auto-range and its toggle off.
        /// </summary>
        AverageHeartRate_AbsoluteDifferenceFromAverage,
        AverageHeartRate_RangedDifferenceFromAverage,
        SCL_AbsoluteDifferenceFromAverage,
        SCL_RangedDifferenceFromAverage,
        BVPAmplitude_AbsoluteDifferenceFromAverage,
        BVPAmplitude_RangedDifferenceFromAverage,
        TemperatureFahrenheit_AbsoluteDifferenceFromAverage,
        TemperatureFahrenheit_RangedDifferenceFromAverage,
        TemperatureCelsius_AbsoluteDifferenceFromAverage,
        TemperatureCelsius_RangedDifferenceFromAverage,
        EMGAmplitude_AbsoluteDifferenceFromAverage,
        EMGAmplitude_RangedDifferenceFromAverage,
        CurrentRespirationRateSecondsPerBreath_AbsoluteDifferenceFromAverage,
        CurrentRespirationRateSecondsPerBreath_RangedDifferenceFromAverage,
        CurrentRespirationRateBreathsPerMinute_AbsoluteDifferenceFromAverage,
        CurrentRespirationRateBreathsPerMinute_RangedDifferenceFromAverage,
        CurrentRespirationRateSecondsPerBreath,
        CurrentRespirationRateBreathsPerMinute,
        /// <summary>
        /// LFOverHFPrimary is declared before LFOverHFSecondary, but the constructor adds the
        /// Secondary entry first; the SortedList reorders them by enum value, so insertion order
        /// has no effect on lookups or iteration.
        /// </summary>
        LFOverHFPrimary,
        LFOverHFSecondary,
        HFOverOtherPrimary,
        HFOverOtherSecondary,
    }

    /// <summary>
    /// Base for every primary entry: a copy of ConfigSettings.Default with pause markers, a fixed Y
    /// range, the auto-range toggle, Y-axis controls and a baseline turned on. Only the static
    /// constructor reads it.
    /// </summary>
    private static readonly MultiLineGraph.ConfigSettings DefaultPrimaryConfig;
    /// <summary>
    /// Base for every secondary entry: auto-range is on by default. Many secondary entries turn
    /// both AutoAdjustsYAxisRange and HasToggleAutoRangeButton back off to keep a fixed band.
    /// </summary>
    private static readonly MultiLineGraph.ConfigSettings DefaultSecondaryConfig;
    /// <summary>
    /// The finished table. It is assigned once, at the end of the static constructor, and read by
    /// the Get overloads and by GetGraphLineYAxis.
    /// </summary>
    private static readonly SortedList<Type, MultiLineGraph.ConfigSettings> configList;

    /// <summary>
    /// Holds one memoized GetGraphLineYAxis result. Because it is a struct, a default instance has
    /// a null yAxis, which is why the cache lookup falls back to an empty collection.
    /// </summary>
    private struct LineConfigCacheEntry
    {
        /// <summary>
        /// Distinct Y-axis modes found for one measurement id across configList: empty, one
        /// element, or several.
        /// </summary>
        public TeldeTix.Collections.IReadOnlyCollection<MultiLineGraph.Axis> yAxis;
    }

    /// <summary>
    /// Keyed by measurement id. It gains one entry for each distinct id passed to
    /// GetGraphLineYAxis, and nothing in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, LineConfigCacheEntry> lineConfigCache;

    /// <summary>
    /// Looks up the current scheme each time it is called. Entries store this method group as
    /// GetNormalColor, not its result, so SVClient.instance is only read when the delegate is
    /// invoked, never while the table is built.
    /// </summary>
    public static Color GetPrimaryLineColor()
    {
        return GraphColorSchemes.get(SVClient.instance.GraphColorScheme).PrimaryUserLineColor;
    }

    /// <summary>
    /// Assigned to the second line of each two-user or two-channel entry. Like the primary getter,
    /// it reads the active scheme on every call.
    /// </summary>
    public static Color GetSecondaryLineColor()
    {
        return GraphColorSchemes.get(SVClient.instance.GraphColorScheme).SecondaryUserLineColor;
    }

    /// <summary>
    /// Private because it is only wired in here as GetErrorColor. Every line that uses it also
    /// names an ErrorMeasurementId.
    /// </summary>
    private static Color GetErrorLineColor()
    {
        return GraphColorSchemes.get(SVClient.instance.GraphColorScheme).ErrorLineColor;
    }
    
    /// <summary>
    /// The order of steps matters. Both defaults must exist before any entry is copied from them,
    /// and configList and the cache are assigned only after the whole table is filled. Entries
    /// added through the indexer silently replace an earlier entry with the same key, while entries
    /// added through list.Add throw ArgumentException on a duplicate key, which would abort type
    /// initialization.
    /// </summary>
    static MultiUserGraphConfig()
    {
        // The object initializer runs after the copy constructor, so these properties override the
        // values copied from ConfigSettings.Default. AutoAdjustsYAxisRange false means a primary
        // graph starts on its configured YAxisRange.
        DefaultPrimaryConfig = new MultiLineGraph.ConfigSettings(MultiLineGraph.ConfigSettings.Default)
        {
            AutoAddsPauseMarkers = true,
            AutoAdjustsYAxisRange = false,
            HasToggleAutoRangeButton = true,
            HasYAxisControls = true,
            BaseLine = new MultiLineGraph.BaseLineConfig(MultiLineGraph.BaseLineConfig.Default)
        };

        // Unlike the primary default, this turns auto-range on and sets no pause markers or
        // baseline beyond what ConfigSettings.Default already holds.
        DefaultSecondaryConfig = new MultiLineGraph.ConfigSettings(MultiLineGraph.ConfigSettings.Default)
        {
            HasToggleAutoRangeButton = true,
            AutoAdjustsYAxisRange = true,
            HasYAxisControls = true
        };

        MultiLineGraph.ConfigSettings config;

        // Lookups on a SortedList binary-search the enum keys, so the order in which entries are
        // added below does not matter.
        var list = new SortedList<Type, MultiLineGraph.ConfigSettings>();
        var line = list[Type.SCLSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    // In playback with raw unitless SCL, the private Get may replace this with
                    // WDSCLRAWX and the second line with WDSCLRAWX_D2, but only if the recording
                    // has the first of those channels.
                    MeasurementId = "WDSCL",
                    GetNormalColor = GetPrimaryLineColor,
                    Units = "uSiemens",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSCL_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    Units = "uSiemens",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(2, 4),
            YAxisZoomMaxLevel = 0.5f,
            Label = "SCL",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
        };

        // Both lines share the WDZ41 error channel naming scheme (WDZ41 and WDZ41_D2) and the
        // scheme's error color. A YAxisLabelPrecision of 0 prints whole numbers on the 60 to 90
        // axis.
        config = list[Type.AverageHeartRateSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRA",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRA_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(60, 90),
            Label = "Average Heart Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0
        };

        // Same layout, range and precision as the average heart rate entry above; only the ids
        // (WDHRS, WDHRS_D2) and the label differ.
        config = list[Type.HeartRateSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRS",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRS_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(60, 90),
            Label = "Heart Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0
        };

        // Turns auto-range and its toggle off, overriding the secondary default, so the axis stays
        // on a band from 0.1 below 0 to 0.15 above 1, a span of 1.25.
        config = list[Type.SmoothnessSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    // Compare with the Raw Smoothness entries, which read WDHRVLFPABS with units,
                    // and the automatic entry, which reads WDHRVLFPRANGED on a Ranged axis.
                    MeasurementId = "WDHRVLFP",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFP_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Smoothness",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Same fixed band as Smoothness, but with no error channel, so these lines have neither an
        // ErrorMeasurementId nor an error color.
        config = list[Type.SCLStabilitySecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSCLST",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSCLST_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "SCL Stability",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Raw BVP for two users, with a longer X axis (420), a 45 minimum X range, a small zoom
        // limit (0.01) and line width 2. The private Get can point both lines, and the marker
        // source, at WDRAWBVP channels for CygnetCombiSensor or BioSignals.
        config = list[Type.BVPSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    // Only this line allows markers. Its MarkerAttributes leave MeasurementId
                    // unset, so the private Get recognizes it by the line's own id, WDBVP. The
                    // transform maps 0.8 to 60/0.8 = 75 and 0.75 to 80. For 0.96, 60/0.96 = 62.5,
                    // which Mathf.Round sends to the even neighbour, 62. A zero input gives float
                    // infinity rather than an exception.
                    MeasurementId = "WDBVP",
                    ErrorMeasurementId = "WDBVPERROR",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1",
                    Markers = LineGraphTraining.GraphLine.Markers.AllowedWith(new MarkerAttributes()
                    {
                        TransformValue = (v) => Mathf.Round(60f / v)
                    })
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDBVP_D2",
                    ErrorMeasurementId = "WDBVPERROR_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(900f, 1000f),
            XAxisLength = 420,
            YAxisZoomMaxLevel = 0.01f,
            Label = "BVP",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0,
            XAxisMinRange = 45f,
            LineWidth = 2
        };

        // Uses the same 900 to 1000 Y range as the BVP entry, while the primary BVP amplitude
        // entry below starts at 200 to 500. Auto-range stays on from the secondary default.
        config = list[Type.BVPAmplitudeSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ17",
                    ErrorMeasurementId = "WDBVPERROR",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ17_D2",
                    ErrorMeasurementId = "WDBVPERROR_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(900f, 1000f),
            Label = "BVP Amplitude",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0
        };

        // Unlike the Smoothness entry, this keeps the secondary default's auto-range and toggle,
        // starting from 0 to 1 with "LF / Other" units.
        config = list[Type.RawSmoothnessSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFPABS",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / Other",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFPABS_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / Other",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0, 1),
            Label = "Raw Smoothness",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2
        };

        // Both lines use Axis.ReverseRanged, so GetGraphLineYAxis reports that single axis for
        // WDZ28 and WDZ28_D2. Auto-range is off, keeping the fixed band.
        config = list[Type.BVPRangeAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ28",
                    ErrorMeasurementId = "WDBVPERROR",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ28_D2",
                    ErrorMeasurementId = "WDBVPERROR_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "BVP Amplitude - Automatic (Target is a Higher Amplitude)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Same fixed band and ReverseRanged axis as the BVP automatic entry, fed by WDHRAR and
        // WDHRAR_D2 with the WDZ41 error channels.
        config = list[Type.AverageHeartRateAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRAR",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRAR_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Average Heart Rate - Automatic (Lower the Heart Rate Line)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Uses Axis.Ranged, not ReverseRanged, on both lines; otherwise the same fixed-band
        // settings as the other automatic entries.
        config = list[Type.HeartRateRangeAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ32",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.Ranged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ32_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.Ranged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Heart Rate Range - Automatic (Target is a Higher Range)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // No error channel here. ReverseRanged axis on both lines with the fixed band.
        config = list[Type.SCLStabilityAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ27",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ27_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "SCL Stability - Automatic (Target is a Higher Stability)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Ranged axis on the WDHRVLFPRANGED channels, with WDZ41 error channels and the fixed
        // band.
        config = list[Type.SmoothnessAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFPRANGED",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.Ranged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFPRANGED_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.Ranged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Smoothness - Automatic (Target is a Higher Smoothness)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Same ids as the secondary BVP amplitude entry, but built from the primary default with a
        // 200 to 500 range. YAxisRangeSelection supplies the titles for the starting and target
        // levels.
        config = list[Type.BVPAmplitudePrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ17",
                    ErrorMeasurementId = "WDBVPERROR",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ17_D2",
                    ErrorMeasurementId = "WDBVPERROR_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(200f, 500f),
            Label = "BVP Amplitude",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting BVP Amplitude",
                TargetLevelTitle = "Target BVP Amplitude"
            }
        };

        // Same lines as SCLSecondary, plus level titles and YScrollGraphToCenterAfterCalibration.
        // The device-aware Get applies the same BioSignals id and unit swaps as for the secondary
        // entry.
        config = list[Type.SCLPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSCL",
                    GetNormalColor = GetPrimaryLineColor,
                    Units = "uSiemens",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSCL_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    Units = "uSiemens",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(2, 4),
            YAxisZoomMaxLevel = 0.5f,
            Label = "SCL",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting SCL",
                TargetLevelTitle = "Target SCL"
            },
            YScrollGraphToCenterAfterCalibration = true
        };

        // Primary version of the average heart rate graph, keeping the 60 to 90 range and
        // whole-number labels, with level-selection titles added.
        config = list[Type.AverageHeartRatePrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRA",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRA_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(60, 90),
            Label = "Average Heart Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting Average Heart Rate",
                TargetLevelTitle = "Target Average Heart Rate"
            }
        };

        // Reads WDHRR and WDHRR_D2 on a 0 to 30 bpm range; no secondary counterpart uses these
        // ids.
        config = list[Type.HeartRateRangePrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRR",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRR_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0, 30),
            Label = "Heart Rate Range",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting HR Range",
                TargetLevelTitle = "Target HR Range"
            }
        };

        // Primary version of Raw Smoothness, with the same ids, units and 0 to 1 start range, plus
        // level titles.
        config = list[Type.RawSmoothnessPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFPABS",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / Other",
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFPABS_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / Other",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0, 1),
            Label = "Raw Smoothness",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting Raw Smoothness",
                TargetLevelTitle = "Target Raw Smoothness"
            }
        };

        // Starts at 0 rather than the -0.1 used by the secondary SCL Stability entry; the upper
        // bound is the same 1.15.
        config = list[Type.SCLStabilityPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSCLST",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSCLST_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0f, 1.15f),
            Label = "SCL Stability",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting SCL Stability",
                TargetLevelTitle = "Target SCL Stability"
            }
        };

        // Ranged axis on WDZ18 and WDZ18_D2 with the fixed band.
        config = list[Type.ValenceSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ18",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.Ranged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ18_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.Ranged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Valence (Target Happiness)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Ranged axis on WDZ29 and WDZ29_D2. This is a separate id from WDSCL, so the SCL swaps in
        // the private Get do not apply to this key.
        config = list[Type.SCLAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ29",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.Ranged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ29_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.Ranged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "SCL - Automatic (Lower the SCL Line)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // ReverseRanged on WDZ19, while the activation entry below uses Ranged on a different
        // channel.
        config = list[Type.ArousalRelaxationSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ19",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDZ19_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.ReverseRanged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Arousal (Target Relaxation)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Ranged axis on WDAROUSALEXCITEMENT and its "_D2" partner, with the fixed band.
        config = list[Type.ArousalActivationSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDAROUSALEXCITEMENT",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.Ranged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDAROUSALEXCITEMENT_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.Ranged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Arousal (Target Activation)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Fahrenheit temperature starting at 90 to 100, with three-decimal Y labels and no Units
        // on the lines, unlike the secondary Fahrenheit entry. It re-centers after calibration
        // like SCLPrimary.
        config = list[Type.TemperatureFahrenheitPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(90f, 100f),
            YAxisZoomMaxLevel = 1f,
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 3,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting Temp",
                TargetLevelTitle = "Target Temp"
            },
            YScrollGraphToCenterAfterCalibration = true
        };

        // Celsius version with a 32 to 37 range. For comparison, 90 °F is about 32.2 °C and 100 °F
        // about 37.8 °C.
        config = list[Type.TemperatureCelsiusPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP_CELSIUS",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP_CELSIUS_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(32f, 37f),
            YAxisZoomMaxLevel = 1f,
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 3,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting Temp",
                TargetLevelTitle = "Target Temp"
            },
            YScrollGraphToCenterAfterCalibration = true
        };

        // Uses the fixed band with auto-range off but sets no YAxis on its lines, so GP8TEMPR
        // keeps the LineConfig default axis.
        config = list[Type.TemperatureAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMPR",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMPR_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Temperature - Automatic",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Sets "ºF" Units on each line and uses two-decimal labels, unlike the primary entry on
        // the same ids.
        config = list[Type.TemperatureFahrenheitSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    Units = "ºF"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    Units = "ºF"
                }
            },
            YAxisRange = new Range(90f, 100f),
            YAxisZoomMaxLevel = 1f,
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
        };

        // Celsius counterpart with "ºC" units and the same 32 to 37 range as the primary Celsius
        // entry.
        config = list[Type.TemperatureCelsiusSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP_CELSIUS",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    Units = "ºC"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8TEMP_CELSIUS_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    Units = "ºC"
                }
            },
            YAxisRange = new Range(32f, 37f),
            YAxisZoomMaxLevel = 1f,
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2
        };

        // Single user with two different signals, GP8EMGS and GP8EMGRMS. Both legends act as
        // visibility toggles, and the RMS legend is always shown. The RMS line uses a fixed
        // Color32 that RespirationSecondaryBeltRawPrimary also uses, so it ignores the color
        // scheme.
        config = list[Type.EMGPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    // The first line takes the scheme's primary color, while the second has a
                    // fixed NormalColor; only this first line follows scheme changes.
                    MeasurementId = "GP8EMGS",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "EMG",
                    LegendIsVisibilityToggle = true,
                    LegendFontSize = 15
                },
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGRMS",
                    NormalColor = new Color32(135, 218, 96, 255),
                    LegendText = "EMG RMS",
                    LegendIsVisibilityToggle = true,
                    LegendFontSize = 15,
                    LegendShown = MultiLineGraph.LineConfig.Legend.Shown.Always
                 }
            },
            YAxisRange = new Range(0f, 200f),
            YAxisZoomMaxLevel = .25f,
            XAxisLength = 120f,
            Label = "EMG",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting EMG",
                TargetLevelTitle = "Target EMG"
            },
            LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable,
            LegendLayoutType = MultiLineGraph.LegendLayoutType.VerticalGroup
        };

        // Single line on GP8EMGSR over a 120-unit X axis, with one-decimal labels and the fixed
        // band.
        config = list[Type.EMGAutoSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGSR",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            XAxisLength = 120f,
            Label = "EMG Relaxation - Automatic",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 1,
            YAxisLabelPrecision = 1,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Same layout as the EMG relaxation entry, reading GP8EMGSRR instead.
        config = list[Type.EMGAutoTenseSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGSRR",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            XAxisLength = 120f,
            Label = "EMG Tension - Automatic",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 1,
            YAxisLabelPrecision = 1,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Raw EMG on the fixed band with a 0.05 zoom limit and a 120-unit X axis.
        config = list[Type.EMGRawSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGRAW",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-0.1f, 1.15f),
            YAxisZoomMaxLevel = .05f,
            XAxisLength = 120f,
            Label = "EMG - Raw",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Single line on GP8EMGS starting at 0 to 200. Auto-range stays on from the secondary
        // default, and unlike EMGPrimary no X axis length is set.
        config = list[Type.EMGSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGS",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(0f, 200f),
            YAxisZoomMaxLevel = .25f,
            Label = "EMG",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0
        };

        // Uses the primary scheme color although it is channel 1, because each channel gets its
        // own graph here.
        config = list[Type.EMGPrimary_2Channels_Ch1] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGS",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "Channel 1"
                }
            },
            YAxisRange = new Range(0f, 200f),
            YAxisZoomMaxLevel = .25f,
            XAxisLength = 120f,
            Label = "EMG Channel 1",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting EMG",
                TargetLevelTitle = "Target EMG"
            }
        };

        // The second channel's id uses the "_CH2" suffix, not the "_D2" user suffix, and it still
        // takes the primary color since it is alone on its graph.
        config = list[Type.EMGPrimary_2Channels_Ch2] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGS_CH2",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "Channel 2"
                }
            },
            YAxisRange = new Range(0f, 200f),
            YAxisZoomMaxLevel = .25f,
            XAxisLength = 120f,
            Label = "EMG Channel 2",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting EMG",
                TargetLevelTitle = "Target EMG"
            }
        };

        // Two channels on one graph, so the second line takes the secondary color. The X axis is
        // 60 here against 120 for the single-channel entry, and the line width is 2.
        config = list[Type.EMGAutoSecondary_2Channels] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGSR",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "Channel 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGSR_CH2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "Channel 2"
                }
            },
            LineWidth = 2,
            YAxisRange = new Range(-.1f, 1.15f),
            XAxisLength = 60f,
            Label = "EMG Relaxation - Automatic",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 1,
            YAxisLabelPrecision = 1,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Two-channel version of the tension graph, with GP8EMGSRR and GP8EMGSRR_CH2 on a 60-unit
        // X axis.
        config = list[Type.EMGAutoTenseSecondary_2Channels] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGSRR",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "Channel 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGSRR_CH2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "Channel 2"
                }
            },
            LineWidth = 2,
            YAxisRange = new Range(-.1f, 1.15f),
            XAxisLength = 60f,
            Label = "EMG Tension - Automatic",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 1,
            YAxisLabelPrecision = 1,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Two-channel raw EMG with the same fixed band and 0.05 zoom limit as the single-channel
        // raw entry.
        config = list[Type.EMGRawSecondary_2Channels] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGRAW",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "Channel 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGRAW_CH2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "Channel 2"
                }
            },
            LineWidth = 2,
            YAxisRange = new Range(-0.1f, 1.15f),
            YAxisZoomMaxLevel = .05f,
            XAxisLength = 60f,
            Label = "EMG - Raw",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Two-channel EMG with auto-range left on, line width 2 and no X axis length set.
        config = list[Type.EMGSecondary_2Channels] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGS",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "Channel 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMGS_CH2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "Channel 2"
                }
            },
            LineWidth = 2,
            YAxisRange = new Range(0f, 200f),
            YAxisZoomMaxLevel = .25f,
            Label = "EMG",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0
        };

        // Single line on the channel sum with an empty legend text. It uses the same range, zoom
        // and level titles as the per-channel primaries.
        config = list[Type.EMGPrimarySum] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMG2CHSUM",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = ""
                }
            },
            YAxisRange = new Range(0f, 200f),
            YAxisZoomMaxLevel = .25f,
            XAxisLength = 120f,
            Label = "EMG SUM",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting EMG",
                TargetLevelTitle = "Target EMG"
            }
        };

        // Same settings as the sum entry, reading GP8EMG2CHDIFF.
        config = list[Type.EMGPrimaryDiff] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "GP8EMG2CHDIFF",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = ""
                }
            },
            YAxisRange = new Range(0f, 200f),
            YAxisZoomMaxLevel = .25f,
            XAxisLength = 120f,
            Label = "EMG DIFF",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting EMG",
                TargetLevelTitle = "Target EMG"
            }
        };

        // From here some entries use list.Add, which throws ArgumentException if the key already
        // exists, whereas the indexer form above would overwrite silently.
        list.Add(Type.BreathPacerSecondary, new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    // This fixed NormalColor differs from the color given to BREATHPACER in
                    // RespirationFullPrimary, so the same channel is drawn in different colors on
                    // the two graphs.
                    MeasurementId = "BREATHPACER",
                    NormalColor = new Color(1f, 0.5f, 0f, 1),
                    LegendText = "Pacer",
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Breath Pacer",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false,
        });

        // Adds REALBREATHPACER in the fixed color that RespirationPrimary and RespirationSecondary
        // also give it.
        list.Add(Type.BreathPacerWithRealPacerSecondary, new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "BREATHPACER",
                    NormalColor = new Color(1f, 0.5f, 0f, 1),
                    LegendText = "Pacer",
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "REALBREATHPACER",
                    NormalColor = new Color(0.541f, 0.819f, 0.933f, 1),
                    LegendText = "Real Pacer",
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Breath Pacer",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false,
        });

        // Single REALBREATHPACER line. It turns off the toggle that the primary default enables,
        // and auto-range is already off there.
        list.Add(Type.RespirationPrimary, new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {                
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "REALBREATHPACER",
                    NormalColor = new Color(0.541f, 0.819f, 0.933f, 1),
                    LegendText = "Real Pacer",
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Breathing",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false,
        });

        // Turns auto-range and its toggle on, unlike the other primary entries, starting at 500 to
        // 1000. Both error colors are fully transparent (all four components 0, the same value as
        // Color.clear).
        line = list[Type.RespirationRawPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    // A fixed yellow line flagged as GraphColorSchemeAware. Markers format with
                    // one decimal, so 12.34 would print as "12.3". The second line, BPSD, uses
                    // Axis.RangedNoScaleAutorange, which no other entry in the table uses.
                    MeasurementId = "REALBREATHPACERRAW",
                    NormalColor = Color.yellow,
                    ErrorMeasurementId = "BPDRD",
                    ErrorColor = new Color(0f,0f,0f,0f),
                    GraphColorSchemeAware = true,
                    Markers = LineGraphTraining.GraphLine.Markers.AllowedWith(new MarkerAttributes()
                     {
                       TextFormatString = "{0:0.0}",
                       LineColor=Color.yellow,
                       TransformValue=Calc.RoundTenths
                   })

                },                
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "BPSD", NormalColor = new Color(0.541f, 0.819f, 0.933f, 1),
                    ErrorMeasurementId = "BPDSD", ErrorColor = new Color(0f,0f,0f,0f),
                    YAxis = MultiLineGraph.Axis.RangedNoScaleAutorange                    
                }
            },
            YAxisRange = new Range(500f, 1000f),
            Label = "Breathing",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = true,
            AutoAdjustsYAxisRange = true
        };

        // Raw second-belt respiration on 0 to 1000 with auto-range and its toggle on. Its fixed
        // Color32 matches the EMG RMS line.
        list.Add(Type.RespirationSecondaryBeltRawPrimary, new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "REALBREATHPACERRAW_CH2",
                    NormalColor = new Color32(135, 218, 96, 255),
                    ErrorMeasurementId = "BPDRD_CH2",
                    ErrorColor = new Color(0f,0f,0f,0f)
                }                
            },
            YAxisRange = new Range(0f, 1000f),
            Label = "Breathing (Secondary Belt)",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = true,
            AutoAdjustsYAxisRange = true
        });

        // Four toggleable lines on one graph with a horizontal legend and auto-range on but no
        // toggle. The device-aware Get may move the HR line's marker source from WDBVP to
        // WDRAWBVP; this entry's measurement ids are never changed.
        line = list[Type.RespirationFullPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {

                new MultiLineGraph.LineConfig
                {
                    // BREATHPACER takes the color that the pacer graphs give REALBREATHPACER,
                    // while the belt line here is yellow at 0.8 alpha. The HR line reads WDHRPA
                    // but takes its markers from WDBVP, spaced at least 5 seconds apart. The last
                    // line's Color32 alpha of 232/255 is about 0.91.
                    MeasurementId = "BREATHPACER",
                    NormalColor = new Color(0.541f, 0.819f, 0.933f, 1),
                    LegendText = "Pacer",
                    LegendIsVisibilityToggle = true,
                    LegendFontSize = 15
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "REALBREATHPACER",
                    NormalColor = new Color(Color.yellow.r, Color.yellow.g, Color.yellow.b, 0.8f),
                    LegendText = "Respiration Belt",
                    LegendIsVisibilityToggle = true,
                    LegendFontSize = 15,
                    GraphColorSchemeAware=true,
                    Markers = LineGraphTraining.GraphLine.Markers.AllowedWith(new MarkerAttributes()
                     {
                      TextFormatString = "{0:0.0}",
                      LineColor=Color.yellow,
                      TransformValue=Calc.RoundTenths
                   })
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRPA",
                    ErrorMeasurementId = "WDZ41",
                    NormalColor = new Color(1f, 0.5f, 0f, .8f),
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "HR",
                    LegendIsVisibilityToggle = true,
                    LegendFontSize = 15,
                    Markers = LineGraphTraining.GraphLine.Markers.AllowedWith(new MarkerAttributes()
                    {
                        TransformValue = (v) => Mathf.Round(60f / v),
                        MeasurementId = "WDBVP",
                        MinIntervalSeconds = 5f
                    })
                },
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "REALBREATHPACER_CH2",
                    NormalColor = new Color32(135, 218, 96, 232),
                    LegendText = "Secondary Respiration Belt",
                    LegendIsVisibilityToggle = true,
                    LegendFontSize = 15
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Breathing",
            LineWidth = 2,
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = true,
            LegendLayoutType = MultiLineGraph.LegendLayoutType.HorizontalGroup
        };

        // Single REALBREATHPACER line on the fixed band, with a toggleable legend.
        config = list[Type.RespirationSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "REALBREATHPACER",
                    NormalColor = new Color(0.541f, 0.819f, 0.933f, 1),
                    LegendText = "Respiration Belt",
                    LegendIsVisibilityToggle = true,
                    LegendFontSize = 15
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Respiration",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Ranged axis on RELAXATION and RELAXATION_D2 with the fixed band; the label differs from
        // the key name.
        config = list[Type.Relaxation] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "RELAXATION",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    YAxis = MultiLineGraph.Axis.Ranged
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "RELAXATION_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    LegendText = "User 2",
                    YAxis = MultiLineGraph.Axis.Ranged
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Stress Relief",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Reads WDSIMPLEHRV and its "_D2" partner with WDZ41 error channels, on the fixed band.
        config = list[Type.SimpleHRV] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSIMPLEHRV",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1"
                },

                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDSIMPLEHRV_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(-.1f, 1.15f),
            Label = "Alternate Smoothness Algorithm",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // Single line with no legend text, starting at 0.9 to 1.0 with two-decimal labels and
        // auto-range on.
        config = list[Type.SpO2Secondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "SPO2",
                    GetNormalColor = GetPrimaryLineColor
                }
            },
            YAxisRange = new Range(.9f, 1.00f),
            Label = "SpO2",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2
        };

        // Single line on an asymmetric range from -0.2 to 0.1, with a 5 minimum X range.
        config = list[Type.BVPToHRDataRate] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDBVPDATARATE",
                    GetNormalColor = GetPrimaryLineColor
                }
            },
            YAxisRange = new Range(-.2f, .1f),
            Label = "BVP To HR Data Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            XAxisMinRange = 5f,
        };

        // Single user only, as are all the DifferenceFromAverage entries. A ±1 bpm window with
        // auto-range on from the secondary default.
        config = list[Type.AverageHeartRate_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "AVG_HR_ABS_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "bpm",
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "Average Heart Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0
        };

        // Fixed at -1 to 1 with no units, sharing the WDZ41 error channel with the absolute entry.
        config = list[Type.AverageHeartRate_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "AVG_HR_PCT_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "Average Heart Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // For BioSignals, the device-aware Get can rename this to SCLRAWX_ABS_DIFF_FROM_AVG in raw
        // unitless playback and recomputes its "uSiemens" units.
        config = list[Type.SCL_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "SCL_ABS_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    Units = "uSiemens",
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            YAxisZoomMaxLevel = 0.5f,
            Label = "Skin Conductance",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
        };

        // The private Get touches this key only when a playback provider is given, and then only
        // its id, never its units or flat-line multipliers.
        config = list[Type.SCL_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "SCL_PCT_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "Skin Conductance",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // A ±50 window with auto-range on, using the WDBVPERROR error channel.
        config = list[Type.BVPAmplitude_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "BVP_AMPLITUDE_ABS_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDBVPERROR",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-50, 50),
            Label = "BVP Amplitude",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 0
        };

        // Fixed -1 to 1 band with the WDBVPERROR error channel.
        config = list[Type.BVPAmplitude_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "BVP_AMPLITUDE_PCT_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDBVPERROR",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "BVP Amplitude",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // A ±2.5 °F window with a 0.1 zoom limit.
        config = list[Type.TemperatureFahrenheit_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "TEMP_F_ABS_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    Units = "ºF"
                }
            },
            YAxisRange = new Range(-2.5f, 2.5f),
            YAxisZoomMaxLevel = .1f,
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2
        };

        // Fixed -1 to 1 band without units.
        config = list[Type.TemperatureFahrenheit_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "TEMP_F_PCT_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // ±1.4 °C is close to the ±2.5 °F of the Fahrenheit entry, since 2.5 × 5/9 ≈ 1.39.
        config = list[Type.TemperatureCelsius_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "TEMP_C_ABS_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1",
                    Units = "ºC"
                }
            },
            YAxisRange = new Range(-1.4f, 1.4f),
            YAxisZoomMaxLevel = .1f,
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2
        };

        // Fixed -1 to 1 band without units.
        config = list[Type.TemperatureCelsius_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "TEMP_C_PCT_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "Temperature",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // A ±100 window with whole-number labels and a 0.25 zoom limit, like the other EMG graphs.
        config = list[Type.EMGAmplitude_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "EMG_AMPLITUDE_ABS_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-100, 100),
            YAxisZoomMaxLevel = .25f,
            Label = "EMG",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 0,
            YAxisLabelPrecision = 0
        };

        // Fixed -1 to 1 band with two-decimal labels.
        config = list[Type.EMGAmplitude_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "EMG_AMPLITUDE_PCT_DIFF_FROM_AVG",
                    GetNormalColor = GetPrimaryLineColor,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "EMG",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // This and the other respiration-rate entries use WDZ55 as the error channel with
        // Color.clear, so error segments get a fully transparent color. The window here is ±5.
        config = list[Type.CurrentRespirationRateSecondsPerBreath_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "CURRENT_RESPIRATION_RATE_SPB_ABS_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDZ55",
                    GetNormalColor = GetPrimaryLineColor,
                    ErrorColor = Color.clear,
                    Units = "seconds per breath",
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-5, 5),
            Label = "Respiration Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 1
        };

        // Fixed -1 to 1 band with the transparent WDZ55 error color.
        config = list[Type.CurrentRespirationRateSecondsPerBreath_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "CURRENT_RESPIRATION_RATE_SPB_PCT_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDZ55",
                    GetNormalColor = GetPrimaryLineColor,
                    ErrorColor = Color.clear,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "Respiration Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // A ±4 window with one-decimal labels.
        config = list[Type.CurrentRespirationRateBreathsPerMinute_AbsoluteDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "CURRENT_RESPIRATION_RATE_BPM_ABS_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDZ55",
                    GetNormalColor = GetPrimaryLineColor,
                    ErrorColor = Color.clear,
                    Units = "breaths per minute",
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-4, 4),
            Label = "Respiration Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 1
        };

        // Fixed -1 to 1 band.
        config = list[Type.CurrentRespirationRateBreathsPerMinute_RangedDifferenceFromAverage] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "CURRENT_RESPIRATION_RATE_BPM_PCT_DIFF_FROM_AVG",
                    ErrorMeasurementId = "WDZ55",
                    GetNormalColor = GetPrimaryLineColor,
                    ErrorColor = Color.clear,
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(-1, 1),
            Label = "Respiration Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            HasToggleAutoRangeButton = false,
            AutoAdjustsYAxisRange = false
        };

        // A range of 5 to 15 seconds per breath. This matches the breaths-per-minute entry below,
        // since 60/15 = 4 and 60/5 = 12.
        config = list[Type.CurrentRespirationRateSecondsPerBreath] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "REALSECONDSPERBREATH",
                    ErrorMeasurementId = "WDZ55",
                    GetNormalColor = GetPrimaryLineColor,
                    ErrorColor = Color.clear,
                    Units = "seconds per breath",
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(5, 15),
            Label = "Respiration Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 1
        };

        // A range of 4 to 12, the inverse of the seconds-per-breath range above (60/4 = 15, 60/12
        // = 5).
        config = list[Type.CurrentRespirationRateBreathsPerMinute] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "CURRENT_RESPIRATION_RATE_BPM",
                    ErrorMeasurementId = "WDZ55",
                    GetNormalColor = GetPrimaryLineColor,
                    ErrorColor = Color.clear,
                    Units = "breaths per minute",
                    LegendText = "User 1"
                }
            },
            YAxisRange = new Range(4, 12),
            Label = "Respiration Rate",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 1
        };

        // Two users on 0 to 1 with auto-range on. It is added before the primary entry, which the
        // SortedList reorders.
        config = list[Type.LFOverHFSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFHFRATIO",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / HF",
                    LegendText = "User 1"
                },
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFHFRATIO_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / HF",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0, 1),
            Label = "LF / HF",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2
        };

        // Primary LF/HF with the same lines as the secondary entry, plus level titles.
        config = list[Type.LFOverHFPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFHFRATIO",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / HF",
                    LegendText = "User 1"
                },
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "WDHRVLFHFRATIO_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "LF / HF",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0, 1),
            Label = "LF / HF",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting LF / HF",
                TargetLevelTitle = "Target LF / HF"
            }
        };

        // Two users on 0 to 1 with "HF / Other" units and auto-range on.
        config = list[Type.HFOverOtherSecondary] = new MultiLineGraph.ConfigSettings(DefaultSecondaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "HR_HF_TO_OTHER_RATIO",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "HF / Other",
                    LegendText = "User 1"
                },
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "HR_HF_TO_OTHER_RATIO_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "HF / Other",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0, 1),
            Label = "HF / Other",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2
        };

        // Primary version with level titles.
        config = list[Type.HFOverOtherPrimary] = new MultiLineGraph.ConfigSettings(DefaultPrimaryConfig)
        {
            Lines = new[]
            {
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "HR_HF_TO_OTHER_RATIO",
                    ErrorMeasurementId = "WDZ41",
                    GetNormalColor = GetPrimaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "HF / Other",
                    LegendText = "User 1"
                },
                new MultiLineGraph.LineConfig
                {
                    MeasurementId = "HR_HF_TO_OTHER_RATIO_D2",
                    ErrorMeasurementId = "WDZ41_D2",
                    GetNormalColor = GetSecondaryLineColor,
                    GetErrorColor = GetErrorLineColor,
                    Units = "HF / Other",
                    LegendText = "User 2"
                }
            },
            YAxisRange = new Range(0, 1),
            Label = "HF / Other",
            XAxisLabelInterval = 15,
            XAxisLabelPrecision = 2,
            YAxisLabelPrecision = 2,
            YAxisRangeSelection = new MultiLineGraph.YAxisRangeSelectionConfig(MultiLineGraph.YAxisRangeSelectionConfig.Default)
            {
                StartingLevelTitle = "Starting HF / Other",
                TargetLevelTitle = "Target HF / Other"
            }
        };

        // Published only after every entry is in place, so readers never see a partly filled
        // table.
        configList = list;
        // Starts empty and fills lazily in GetGraphLineYAxis.
        lineConfigCache = new Dictionary<string, LineConfigCacheEntry>();
    }

    /// <summary>
    /// Plain lookup with no device adjustments. It returns null when the key has no entry.
    /// </summary>
    public static MultiLineGraph.ConfigSettings? Get(Type type)
    {
        if (configList.TryGetValue(type, out var config))
        {
            // Returns the result of the ConfigSettings copy constructor rather than the stored
            // table entry.
            return new MultiLineGraph.ConfigSettings(config);
        }
        return null;
    }

    /// <summary>
    /// Live-graph path: no playback provider or session is passed. A null device gives a null name,
    /// which matches neither device branch, so the result is an unadjusted copy.
    /// </summary>
    public static MultiLineGraph.ConfigSettings? Get(Type type, IDevice device)
    {
        return Get(type, device?.Name, null, null);
    }
    
    /// <summary>
    /// Playback path: the device name comes from the devices recorded in the session, not from a
    /// connected device.
    /// </summary>
    public static MultiLineGraph.ConfigSettings? Get(Type type, ISessionPlaybackDataProvider playbackDataProvider, SVSession session)
    {
        string deviceName = null;
        if (session != null)
        {
            // BioSignals is checked first, so it wins when a session contains both devices. A null
            // session, or one with neither device, leaves deviceName null.
            if (session.DeviceExists("BioSignals"))
            {
                deviceName = "BioSignals";
            }
            else if (session.DeviceExists("CygnetCombiSensor"))
            {                
                deviceName = "CygnetCombiSensor";
            }
        }
        // Passes on both the provider and the session, so the units step can consult the session's
        // recorded measurements.
        return Get(type, deviceName, playbackDataProvider, session);
    }

    /// <summary>
    /// Core of the device-aware lookup. It copies the entry, then for SCL types on BioSignals
    /// rewrites ids, units and flat-line multipliers, and for BVPSecondary or
    /// RespirationFullPrimary on CygnetCombiSensor or BioSignals may switch to raw BVP channels.
    /// Other types and devices get an unmodified copy, and a missing key gives null.
    /// </summary>
    private static MultiLineGraph.ConfigSettings? Get(
        Type type, string deviceName, ISessionPlaybackDataProvider playbackDataProvider, SVSession session)
    {        
        if (configList.TryGetValue(type, out var retVal))
        {                   
            // Every change below is made on this copy's Lines array.
            retVal = new MultiLineGraph.ConfigSettings(retVal);
            // SCL_RangedDifferenceFromAverage qualifies only in playback; for live graphs it falls
            // through unchanged.
            if (type == Type.SCLPrimary || type == Type.SCLSecondary || type == Type.SCL_AbsoluteDifferenceFromAverage || 
                ((type == Type.SCL_RangedDifferenceFromAverage) && (null != playbackDataProvider)))
            {
                // Only BioSignals gets SCL changes; CygnetCombiSensor and unknown devices keep the
                // table's SCL settings.
                if (deviceName == "BioSignals")
                {
                    if (null != retVal.Lines)
                    {
                        // Read once per call. It decides both whether raw channels are substituted
                        // and whether live lines get a units label.
                        var sclUnits = SVClient.RawSCLUnits;
                        bool haveFirstLine=false;
                        for (int i = 0; i < retVal.Lines.Length; i++)
                        {                           
                            // The id rewrite happens only for recordings; live SCL lines keep
                            // their ids and only get units below.
                            if (null != playbackDataProvider)
                            {
                                if (haveFirstLine || (0 == i))
                                {
                                    // The swap to raw channels happens only when the client's SCL
                                    // units are raw unitless.
                                    if (sclUnits == SVClient.SCLUnits.RawUnitless)
                                    {
                                        // The outer condition limits type to the four SCL keys
                                        // handled by this switch, so the candidate is always
                                        // replaced by one of the raw ids.
                                        string candidateChannelId = retVal.Lines[i].MeasurementId;
                                        switch(type)
                                        {
                                            case Type.SCLSecondary:
                                            case Type.SCLPrimary:
                                                candidateChannelId = "WDSCLRAWX";
                                                break;
                                            case Type.SCL_AbsoluteDifferenceFromAverage:
                                                candidateChannelId = "SCLRAWX_ABS_DIFF_FROM_AVG";
                                                break;
                                            case Type.SCL_RangedDifferenceFromAverage:
                                                candidateChannelId = "SCLRAWX_PCT_DIFF_FROM_AVG";
                                                break;
                                        }
                                        // Rebuilds the per-user suffix from the index, e.g. index
                                        // 1 gives "WDSCLRAWX_D2", matching the "_D2" ids in the
                                        // table.
                                        if (0 != i)
                                        {
                                            candidateChannelId += "_D";
                                            candidateChannelId += (i+1).ToString();
                                        }
                                        if (haveFirstLine || (null != playbackDataProvider.GetScalarDataChannel(candidateChannelId)))
                                        {
                                            retVal.Lines[i].MeasurementId = candidateChannelId;
                                            haveFirstLine = true;
                                        }
                                    }
                                }
                                // The ranged SCL graph keeps its table units (none), so the units
                                // step is skipped for it.
                                if (type == Type.SCL_RangedDifferenceFromAverage)
                                {
                                    continue;
                                }
                            }                            
                            var units = ""; // since Raw Unitless is unitless, have to put something other than acceptable conversions here to make explicit no units.                           
                            // Playback: whether a units label is shown depends on the recorded
                            // measurement for the line's current id, which may just have been
                            // renamed.
                            if (null != playbackDataProvider)
                            {
                                if (null != session)
                                {                                    
                                    // The boolean result is not checked; the code goes on to read
                                    // ArbitraryUnits from the out value.
                                    session.TryGetMeasurement(retVal.Lines[i].MeasurementId, out var currentScalarMeasurement);
                                    // Recorded measurements flagged with arbitrary units keep the
                                    // empty label.
                                    if (!currentScalarMeasurement.ArbitraryUnits)
                                    {
                                        units = SVClient.SkinConductanceUnitsLabel;  
                                    }
                                }                               
                            }
                            else 
                            {   // don't take the normal path of conversion for live graphs here.  Conversions also don't exist for playback scalar data so that would break. 
                                //Recording conversions are handled by the data provider, so just set the units here and let the conversion process happen where it is supported.
                                if (sclUnits != SVClient.SCLUnits.RawUnitless)
                                {
                                    units = SVClient.SkinConductanceUnitsLabel;
                                }
                            }
                            // Overwrites the table's "uSiemens" on every line that reaches this
                            // point, so a line can end with an empty units label.
                            retVal.Lines[i].Units = units;
                        }
                        
                    }
                    
                    // Applied to SCLPrimary, SCLSecondary and the absolute SCL difference on
                    // BioSignals, whether the graph is live or playback. The ranged difference
                    // keeps its table values.
                    if (type != Type.SCL_RangedDifferenceFromAverage)                        
                    {
                        retVal.FlatLineRangeMinFixMultiplier = 0.75f;
                        retVal.FlatLineRangeMaxFixMultiplier = 1.50f; 
                    }                       
                }
            }
            else if (type==Type.BVPSecondary || type == Type.RespirationFullPrimary)
            {
                // This branch changes settings only for these two devices.
                if (deviceName == "CygnetCombiSensor" || deviceName == "BioSignals")
                {
                    // Empty or missing Lines leave the copy as it is.
                    if ( null != retVal.Lines && (0 != retVal.Lines.Length))
                    {
                        // Decides whether lines and markers move from the processed BVP channels
                        // to the raw ones.
                        bool useRawBVP = false;
                        if (null != playbackDataProvider)
                        {
                            // In playback, the presence of a WDRAWBVP channel in the recording
                            // decides, whatever the client options say now.
                            useRawBVP = null != playbackDataProvider.GetScalarDataChannel("WDRAWBVP");
                        }
                        else if (deviceName == "CygnetCombiSensor")
                        {
                            // Live CygnetCombiSensor: the current heart-rate source option is read
                            // from the client's advanced graphing settings each call.
                            CygnetCombiSensorOptions cygnetOptions = new CygnetCombiSensorOptions(SVClient.instance.mAdvancedGraphing);
                            // An exact string comparison, so any other option value keeps the
                            // processed channels.
                            useRawBVP = cygnetOptions.GetCurrentOptionValue(CygnetCombiSensorOptions.Options.HRSource.ToString()) == "Cygnet Beat Detection";
                        }
                        else
                        {
                            // Live BioSignals: the same check against BioSignals' own option set
                            // and value.
                            BioSignalsOptions bioOptions = new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
                            useRawBVP = bioOptions.GetCurrentOptionValue(BioSignalsOptions.Options.HRSource.ToString()) == "Legacy Beat Detection";
                        }
                        if ( useRawBVP )
                        {
                            // Each line is visited. For RespirationFullPrimary only marker sources
                            // change; for BVPSecondary the line ids change too.
                            for (int i = 0; i < retVal.Lines.Length; i++)
                            {
                                // Reset on each pass so the "_D" suffix below never accumulates
                                // across lines.
                                var candidateChannelId = "WDRAWBVP";
                                // Lines without markers skip straight to the id rewrite.
                                if (retVal.Lines[i].MarkersAllowed)
                                {
                                    // Relies on lines that allow markers carrying
                                    // MarkerAttributes, since reading Value on an empty nullable
                                    // throws InvalidOperationException.
                                    var markerAttributes = retVal.Lines[i].MarkerAttributes.Value;
                                    if ((markerAttributes.MeasurementId == "WDBVP") ||
                                        (retVal.Lines[i].MeasurementId == "WDBVP"))
                                    {
                                        // Done before any suffix is appended, so markers always
                                        // point at the unsuffixed "WDRAWBVP".
                                        markerAttributes.MeasurementId = candidateChannelId;
                                        // The attributes were edited on a local copy, so they are
                                        // wrapped again and stored back on the line.
                                        retVal.Lines[i].Markers = LineGraphTraining.GraphLine.Markers.AllowedWith(markerAttributes);                                        
                                    }
                                }
                                // Only BVPSecondary's lines are renamed; RespirationFullPrimary
                                // keeps WDHRPA and its other ids.
                                if (type == Type.BVPSecondary)
                                {                                    
                                    var candidateErrorChannelId = "WDRAWBVPERROR";
                                    // Index 1 yields "WDRAWBVP_D2" and "WDRAWBVPERROR_D2", keeping
                                    // the second user's ids parallel to the first.
                                    if (0 != i)
                                    {
                                        candidateChannelId += "_D";
                                        candidateChannelId += (i+1).ToString();
                                        candidateErrorChannelId += "_D";
                                        candidateErrorChannelId += (i + 1).ToString();
                                    }
                                    retVal.Lines[i].MeasurementId = candidateChannelId;
                                    // Only CygnetCombiSensor gets the raw error channels; on
                                    // BioSignals the lines keep WDBVPERROR and WDBVPERROR_D2.
                                    if (deviceName == "CygnetCombiSensor")
                                    {
                                        retVal.Lines[i].ErrorMeasurementId = candidateErrorChannelId;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return retVal;
        }
        // The key has no entry in configList.
        return null;
    }

    /// <summary>
    /// Reports every Y-axis mode a measurement id is drawn with across the stored table. It scans
    /// the table only once per id and returns the cached collection afterwards. Ids that exist only
    /// after the device-aware Get rewrites them, such as WDSCLRAWX or WDRAWBVP, match no stored
    /// line and yield an empty collection.
    /// </summary>
    public static TeldeTix.Collections.IReadOnlyCollection<MultiLineGraph.Axis> GetGraphLineYAxis(string measurementId)
    {
        // A null measurementId makes Dictionary.TryGetValue throw ArgumentNullException.
        if (lineConfigCache.TryGetValue(measurementId, out var cacheEntry))
        {
            // Falls back to an empty view in case a cached entry's yAxis is null.
            return cacheEntry.yAxis ?? ReadOnlyCollectionView<MultiLineGraph.Axis>.Empty;
        }
                
        MultiLineGraph.Axis? singleResult = null; // null if no line, or more than one line, or multiple lines with different axis
        HashSet<MultiLineGraph.Axis> multipleResult = null; // null if no line or only one line or multiple lines with the same axis
        // Scans every entry and every line, so the first query for an id costs time in proportion
        // to the total number of lines in the table.
        foreach (var kvp in configList)
        {
            var config = kvp.Value;
            if (config.Lines != null)
            {
                for (int i = 0; i < config.Lines.Length; ++i)
                {
                    // Only MeasurementId is compared; ids used only as ErrorMeasurementId or as a
                    // marker source, such as WDZ41, never match.
                    if (config.Lines[i].MeasurementId != measurementId)
                    {
                        continue;
                    }
                    // Once two different axes have been seen, every further match is added to the
                    // set.
                    if (multipleResult != null)
                    {
                        multipleResult.Add(config.Lines[i].YAxis);                        
                    } 
                    else if (singleResult == null)
                    {
                        // First match. For example, WDZ28 appears only on ReverseRanged lines, so
                        // it stays single and returns one element.
                        singleResult = config.Lines[i].YAxis;
                    }
                    else if (singleResult.Value != config.Lines[i].YAxis)
                    {
                        // Switches from the single value to a set when a second, different axis
                        // shows up, carrying over the first one.
                        multipleResult = new HashSet<MultiLineGraph.Axis>();
                        multipleResult.Add(singleResult.Value);                            
                        multipleResult.Add(config.Lines[i].YAxis);
                        singleResult = null;
                    }
                }
            }
        }
        // Default when no line matched; this empty answer is cached too, so later calls for the
        // same id do not rescan.
        cacheEntry.yAxis = ReadOnlyCollectionView<MultiLineGraph.Axis>.Empty;
        if (multipleResult != null)
        {
            // Several distinct axes: the set is wrapped in a read-only view.
            cacheEntry.yAxis = new ReadOnlyCollectionView<MultiLineGraph.Axis>(multipleResult);            
        }
        else if (singleResult != null)
        {
            // All matches shared one axis: a one-element read-only collection is returned.
            cacheEntry.yAxis = ReadOnlyCollection.Make(singleResult.Value);
        }
        // Add cannot hit a duplicate key here because this point is reached only after TryGetValue
        // missed for the same id.
        lineConfigCache.Add(measurementId, cacheEntry);
        return cacheEntry.yAxis;        
    }
}
