/*
 * Builds and draws a vertical stack of bar graphs for one session, one bar per segment, using
 * Unity's immediate-mode GUI. Init filters the requested measurement types and, when the client
 * supports it, creates an extra array of heart-rate-variability graphs. InitGraphs then fills
 * every BarGraphComponent with its title, value format, y range, per-segment values (NaN where
 * data is missing) and quartile-based outlier colours. Layout and DoLayout pick one shared graph
 * height, stack the visible graphs in the order GraphsEnumerator yields (GraphOrder entries first,
 * then remaining HR graphs, then remaining measurements) and report the stacked size; PassOnGUI
 * draws them on each GUI pass. The part methods identify a graph by its position in that same
 * enumeration, so visibility, ordering and part ids all depend on it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;
using static TeldeTix.Math;
using TeldeTix.UnityEngine;
using TeldeTix.SessionReview;
using Range = TeldeTix.Math.Range;
using MeasurementsType = PlotGraph.MeasurementsType;

/// <summary>
/// Init must run before Layout, FontProvider or any part method, because all of them read the
/// graphs array that Init allocates; the arrays are never reallocated afterwards.
/// </summary>
public class DetailedSingleSessionBarGraphs : DetailedSingleSessionView
{
    /// <summary>
    /// Segments whose Duration is below this value produce no VLF value (see GetTrendValue), and
    /// the VLF graph is hidden when fewer than two segments have one.
    /// </summary>
    private const float MinimalVLFSegmentLength = 270;
    /// <summary>
    /// Aspect ratios are bar-area width over graph height: in expanded layout a graph starts at
    /// width / GraphMaxAspectRatio tall and may grow no taller than width / GraphMinAspectRatio,
    /// e.g. 700 px wide gives 200 px, at most 280 px.
    /// </summary>
    public const float GraphMinAspectRatio = 2.5f;
    public const float GraphMaxAspectRatio = 3.5f;

    private SVSession session;
    public SVSession Session
    {
        get { return session; }
        // InitGraphs passes Session to the PlotGraph unit and y-range lookups, so the value
        // present when Init runs is the one those graphs are built with; setting it later only
        // flags a relayout.
        set
        {
            session = value;
            NeedLayout = true;
        }
    }

    private UnityEngine.GUIStyle graphBGStyle;
    public UnityEngine.GUIStyle GraphBGStyle
    {
        get { return graphBGStyle; }
        set
        {
            // Like every setter below, this only stores the value and raises NeedLayout; the
            // style, title font size and legend style reach the individual graphs during the next
            // full DoLayout pass.
            graphBGStyle = value;
            NeedLayout = true;
        }
    }

    private TeldeTix.UnityEngine.GUIStyle graphTitleStyle;
    public TeldeTix.UnityEngine.GUIStyle GraphTitleStyle
    {
        get { return graphTitleStyle; }
        set
        {
            graphTitleStyle = value;
            NeedLayout = true;
        }
    }

    private TeldeTix.UnityEngine.GUIStyle graphLegendStyle;
    public TeldeTix.UnityEngine.GUIStyle GraphLegendStyle
    {
        get { return graphLegendStyle; }
        set
        {
            graphLegendStyle = value;
            NeedLayout = true;
        }
    }
    private int graphTitleFontSize = 14;
    public int GraphTitleFontSize
    {
        get { return graphTitleFontSize; }
        set
        {
            graphTitleFontSize = value;
            NeedLayout = true;
        }
    }
    private GraphColorSchemes.SchemeType? fixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;
    public GraphColorSchemes.SchemeType? FixedColorScheme
    {
        get { return fixedColorScheme; }
        set
        {
            fixedColorScheme = value;
            NeedLayout = true;
        }
    }

    /// <summary>
    /// Vertical gap between stacked graphs as a fraction of the window height, used only when
    /// Layout received no dpi.
    /// </summary>
    private float graphMarginsYPercent;
    public float GraphMarginsYPercent
    {
        get { return graphMarginsYPercent; }
        set
        {
            graphMarginsYPercent = value;
            NeedLayout = true;
        }
    }
    /// <summary>
    /// Vertical gap between graphs in millimetres, used instead of the percentage when Layout
    /// receives a dpi; DoLayout converts it to whole pixels.
    /// </summary>
    private int graphMarginsYMillis;
    public int GraphMarginsYMillis
    {
        get { return graphMarginsYMillis; }
        set
        {
            graphMarginsYMillis = value;
            NeedLayout = true;
        }
    }

    /// <summary>
    /// Fraction of the window width given to each graph's rectangle.
    /// </summary>
    private float graphRectXPercent;
    public float GraphRectXPercent
    {
        get { return graphRectXPercent; }
        set
        {
            graphRectXPercent = value;
            NeedLayout = true;
        }
    }

    /// <summary>
    /// Fraction of the window width kept free on the right; together with GraphRectXPercent it
    /// fixes each graph's left edge.
    /// </summary>
    private float graphMarginRight;
    public float GraphMarginRight
    {
        get { return graphMarginRight; }
        set
        {
            graphMarginRight = value;
            NeedLayout = true;
        }
    }

    /// <summary>
    /// Chosen once in the constructor: true gives one labelled bar per marker segment, false gives
    /// a time axis with equal-duration bars.
    /// </summary>
    private readonly bool IsPerMarkerGraphs;
    /// <summary>
    /// Null unless Init created HR-analysis graphs; when present its length is
    /// HRAnalysisTrend.COUNT and each index is the numeric value of the trend it shows.
    /// </summary>
    private BarGraphComponent[] hrAnalysisGraphs;
    /// <summary>
    /// Parallel to measurementTypes: graphs[i] always shows measurementTypes[i].
    /// </summary>
    private BarGraphComponent[] graphs;
    private MeasurementsType[] measurementTypes;
    /// <summary>
    /// Graphs listed here are never yielded by GraphsEnumerator, so they take no layout space and
    /// get no part id; InitGraphs adds the VLF graph here when it has too few values. The list is
    /// handed to each enumerator by reference, so later additions are seen at once.
    /// </summary>
    private List<GraphType> disabledGraphs = new List<GraphType>();

    /// <summary>
    /// Set by Init and by any property change, cleared only when DoLayout does a full (not
    /// reposition-only) pass.
    /// </summary>
    public bool NeedLayout { get; private set; }
    /// <summary>
    /// Holds the camera created in Init; Cleanup destroys it.
    /// </summary>
    private UnityEngine.GameObject go;

    /// <summary>
    /// Stored by Layout and read by DoLayout, so the reposition-only DoLayout started from
    /// SetShownParts reuses the last values given to Layout.
    /// </summary>
    private bool expandScrollableContent;
    private int? dpi;
    /// <summary>
    /// Last floored graph height; DoLayout compares against it to turn a reposition-only pass into
    /// a full one when the height changes.
    /// </summary>
    private float actualGraphHeight;

    /// <summary>
    /// The numeric order matters: each value is used directly as an index into hrAnalysisGraphs,
    /// AVNN must stay at 0 because InitGraphs builds an AVNNBarGraph there, and COUNT sizes the
    /// array.
    /// </summary>
    private enum HRAnalysisTrend
    {
        AVNN,
        SDNN,
        rMSSD,
        NN50,
        HEART_RATE_RANGE,
        TOTAL_POWER,
        VLF,
        LF,
        HF,
        NATURAL_LOG_HF,
        LF_HF_RATIO,
        CHANGE_IN_HEART_RATE,
        COUNT
    }

    /// <summary>
    /// Identifies a graph either by HR trend or by measurement type; every instance built here sets
    /// exactly one field. Lookups such as GraphOrder.Contains rely on the default struct equality,
    /// which compares both fields by value.
    /// </summary>
    private struct GraphType
    {
        public HRAnalysisTrend? hrAnalysisGraph;
        public MeasurementsType? measurementGraph;
    }

    /// <summary>
    /// Order of graphs which should be displayed in the first place. All other graphs will be displayed in the following
    /// order: HRAnalysisGraphs -> other measurements.
    /// </summary>
    private static readonly GraphType[] GraphOrder = new GraphType[]
    {
        new GraphType { measurementGraph = MeasurementsType.HeartRateSmoothness } ,
        new GraphType { hrAnalysisGraph = HRAnalysisTrend.LF_HF_RATIO },
        new GraphType { hrAnalysisGraph = HRAnalysisTrend.AVNN },
        new GraphType { measurementGraph = MeasurementsType.AverageHeartRate },
        new GraphType { hrAnalysisGraph = HRAnalysisTrend.SDNN },
        new GraphType { measurementGraph = MeasurementsType.SCL },
        new GraphType { measurementGraph = MeasurementsType.SCLRawUnitless },
        new GraphType { measurementGraph = MeasurementsType.RealSecondsPerBreath },
        new GraphType { measurementGraph = MeasurementsType.RespirationRateBreathsPerMinute },
        new GraphType { measurementGraph = MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt },
        new GraphType { measurementGraph = MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt },
        new GraphType { measurementGraph = MeasurementsType.TempAbsoluteC },
        new GraphType { measurementGraph = MeasurementsType.TempAbsoluteF },
        new GraphType { measurementGraph = MeasurementsType.Temp },
        new GraphType { measurementGraph = MeasurementsType.EMGAbsolute },
        new GraphType { measurementGraph = MeasurementsType.EMG },
    };

    /// <summary>
    /// Builds a fresh enumerable on each access, so every loop sees the current disabled list and
    /// restarts at the first graph in display order.
    /// </summary>
    private GraphComponents AllGraphs
    {
        get
        {
            return new GraphComponents(hrAnalysisGraphs, graphs, measurementTypes, disabledGraphs.AsEnumerable());
        }
    }

    /// <summary>
    /// The size last passed to DoLayout, kept so SetShownParts can reposition graphs without a new
    /// size from the host.
    /// </summary>
    private Vector2 windowSize = Vector2.zero;
    /// <summary>
    /// Picks a bar's fill and value-label colours: normal values cycle through four default
    /// colours, keyed by marker name so a marker keeps its colour, and values outside the fences
    /// take a colour from the outlier array.
    /// </summary>
    public class BarColors
    {
        /// <summary>
        /// Normal bars cycle through these four in order; with five unnamed bars the fifth reuses
        /// the first colour.
        /// </summary>
        public static readonly Color[] DefaultBarColors = new Color[] {
            new Color(0.153f, 0.40f, 0.396f),
            new Color(0.643f, 0.486f, 0.00f),
            new Color(0.129f, 0.141f, 0.376f),
            new Color(0.267f, 0.110f, 0.341f),
        };
        /// <summary>
        /// Indexed by the integer value of Fences.ValueType: entries 0 and 1 are the low major and
        /// minor outliers, 2 and 3 the high minor and major ones. This array runs from green for
        /// low values to red for high values.
        /// </summary>
        public static readonly Color[] LowIsGoodOutlierColors = new Color[] {
            new Color(0.102f, 1f, 0.102f),
            new Color(0.537f, 1f, 0.537f),
            new Color(1f, 0.537f, 0.537f),
            new Color(1f, 0.106f, 0.102f),
        };
        /// <summary>
        /// Same indexing as LowIsGoodOutlierColors but reversed, so low outliers are red and high
        /// outliers green.
        /// </summary>
        public static readonly Color[] HighIsGoodOutlierColors = new Color[] {
            new Color(1f, 0.106f, 0.102f),
            new Color(1f, 0.537f, 0.537f),
            new Color(0.537f, 1f, 0.537f),
            new Color(0.102f, 1f, 0.102f),
        };
        public static readonly Color DefaultLabelColor = new Color(0.745f, 0.745f, 0.745f);
        public static readonly Color OutlierLabelColor = Color.black;

        /// <summary>
        /// Remembers which default colour each non-empty marker received, so a repeated marker gets
        /// the same colour across bars and across layouts; NewCycle does not clear it.
        /// </summary>
        private Dictionary<string, int> markerColors;
        private int colorIndex;
        private Fences fences;
        private Color[] outlierColors;

        /// <summary>
        /// Used as the initial value of BarGraphComponent.barColors; with no outlier colours every
        /// non-NaN value takes the normal path.
        /// </summary>
        public BarColors()
        {
            markerColors = new Dictionary<string, int>();
            fences = new Fences(default(Range), default(Range));
        }

        public BarColors(Fences fences, Color[] outlierColors)
        {
            markerColors = new Dictionary<string, int>();
            this.fences = fences;
            this.outlierColors = outlierColors;
        }

        /// <summary>
        /// Called by PlaceBars before colouring a graph so unnamed bars restart at the first
        /// default colour on every layout, giving the same colours each time.
        /// </summary>
        public void NewCycle()
        {
            colorIndex = 0;
        }

        /// <summary>
        /// NaN bars (segments without data) get the first default colour with a black label.
        /// Otherwise a value classed Normal, or any value when no outlier colours were given, gets
        /// a marker or cycling colour with a grey label, and an outlier gets the matching outlier
        /// colour with a black label.
        /// </summary>
        public void GetColors(string marker, float barValue, out Color barColor, out Color labelColor)
        {
            if (float.IsNaN(barValue))
            {
                barColor = DefaultBarColors[0];
                labelColor = OutlierLabelColor;
                return;
            }

            Fences.ValueType valueType = fences.GetValueType(barValue);
            if (valueType == Fences.ValueType.Normal || outlierColors == null)
            {
                int i;
                if (string.IsNullOrEmpty(marker) || !markerColors.TryGetValue(marker, out i))
                {
                    // An empty marker (time-axis mode passes string.Empty) always advances the
                    // cycle; a new marker advances it once and is then remembered. Example:
                    // markers A, B, A get colours 0, 1, 0.
                    i = (colorIndex++ % DefaultBarColors.Length);
                    if (!string.IsNullOrEmpty(marker))
                    {
                        markerColors.Add(marker, i);
                    }
                }

                barColor = DefaultBarColors[i];
                labelColor = DefaultLabelColor;
            }
            else
            {
                // The enum's integer value selects the entry, so the four outlier members of
                // ValueType must stay in the same order as the colour arrays.
                barColor = (Color)outlierColors.GetValue((int)valueType);
                labelColor = OutlierLabelColor;
            }
        }

        /// <summary>
        /// Two nested ranges around the data: values inside inner are normal, values between inner
        /// and outer are minor outliers, and values beyond outer are major outliers, split by side.
        /// </summary>
        public struct Fences
        {
            public enum ValueType
            {
                LowMajorOutlier,
                LowMinorOutlier,
                HighMinorOutlier,
                HighMajorOutlier,
                Normal
            }

            public readonly Range outer;
            public readonly Range inner;

            public Fences(Range outer, Range inner)
            {
                this.outer = outer;
                this.inner = inner;
            }

            /// <summary>
            /// When either range has Type Empty, GetValueType treats every value as normal.
            /// </summary>
            public bool IsEmpty()
            {
                return inner.Type == RangeType.Empty || outer.Type == RangeType.Empty;
            }

            /// <summary>
            /// Example with inner 0.15..5.85 and outer -3..9: 4 is Normal, 7 is HighMinorOutlier,
            /// -1 is LowMinorOutlier (inside outer, below inner.Min), and 12 is HighMajorOutlier.
            /// </summary>
            public ValueType GetValueType(float value)
            {
                if (IsEmpty() || inner.Contains(value))
                {
                    return ValueType.Normal;
                }
                else if (outer.Contains(value))
                {
                    if (value < inner.Min)
                    {
                        return ValueType.LowMinorOutlier;
                    }
                    else
                    {
                        return ValueType.HighMinorOutlier;
                    }
                }
                else
                {
                    if (value < outer.Min)
                    {
                        return ValueType.LowMajorOutlier;
                    }
                    else
                    {
                        return ValueType.HighMajorOutlier;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills all graphs in three passes: per-graph setup, then one bar per segment on every graph,
    /// then legends, y ranges and outlier colours, which need all bar values. Missing values are
    /// stored as NaN so each graph keeps one bar per segment and the bars line up with the x-axis
    /// labels.
    /// </summary>
    private void InitGraphs(SessionStats session, SessionSegments segments, params PlotGraph.UserNumber[] users)
    {
        int hrAnalysisGraphsCount = hrAnalysisGraphs != null ? hrAnalysisGraphs.Length : 0;
        for (int i = 0; i < hrAnalysisGraphsCount; ++i)
        {
            // Index 0 is HRAnalysisTrend.AVNN, which needs the subclass that stores milliseconds
            // but shows heart rate in bpm.
            if (i == 0)
            {
                hrAnalysisGraphs[i] = new AVNNBarGraph();
            }
            else
            {
                hrAnalysisGraphs[i] = new BarGraphComponent();
            }
            InitGraph(hrAnalysisGraphs[i], segments);
            // The loop index is cast to the trend, which is why the array order must match the
            // enum order.
            hrAnalysisGraphs[i].Title = GetHRAnalysisGraphTitle((HRAnalysisTrend)i);
            hrAnalysisGraphs[i].ValueFormat = GetValueFormat((HRAnalysisTrend)i);
            hrAnalysisGraphs[i].YAxisUnits = GetYAxisUnits((HRAnalysisTrend)i);
        }
        for (int i = 0; i < graphs.Length; ++i)
        {
            graphs[i] = new BarGraphComponent();
            InitGraph(graphs[i], segments);
            graphs[i].Title = session.GetAttributes(measurementTypes[i]).Title;
            graphs[i].Legend = session.GetLegend(measurementTypes[i]);
            var measureType = measurementTypes[i];
            // Pacer graphs take their units, value format and y range from SecondsPerBreath; the
            // bar values themselves are still read from the Pacer measurement further down.
            if(measureType == MeasurementsType.Pacer)
                measureType = MeasurementsType.SecondsPerBreath;
            string measurementUnits = PlotGraph.GetMeasurementUnits(measureType, Session);
            // Percentage measurements skip the PlotGraph range lookup: they are drawn on a fixed
            // 0..1 axis with P0 format, so 0.42 is shown as 42.
            if (IsPercentageValue(measureType) || measurementUnits == "%")
            {
                graphs[i].ValueFormat = "P0";
                graphs[i].YAxisRange = new Range(0, 1);
            }
            else
            {
                graphs[i].GraphLine.MeasurementType = measureType;
                graphs[i].ValueFormat = GetValueFormat(measureType);
                // Only the first user is passed on; when users is null or empty it is passed
                // unchanged.
                PlotGraph.UserNumber[] usr = (users != null && users.Length > 0) ? new PlotGraph.UserNumber[] { users[0] } : users;
                bool fixedRange;
                Range r = PlotGraph.CalculateYAxisRange(Session, measureType, SessionReview.CurrentSummary, !IsEditMode, out fixedRange, usr);
                graphs[i].YAxisRange = r;
                // The same range is stored on GraphLine, which GetMeasurementAverage hands to
                // PlotGraph.TransformY, so bar values go through the same transform as the axis.
                graphs[i].GraphLine.DataRange = r;
                graphs[i].GraphLine.DataRangeFixed = fixedRange;
                bool percented;
                PlotGraph.GetYAxisCharacteristics(Session, measureType, usr, out percented, out measurementUnits);
                graphs[i].GraphLine.DataPercented = percented;
                graphs[i].YAxisUnits = measurementUnits;
            }
        }

        foreach (SegmentStats segment in segments)
        {
            // Each bar label is the segment name (text direction fixed for right-to-left scripts)
            // over its rounded duration; in per-marker mode these labels become the x-axis labels
            // and the colour keys.
            string timeStr = Calc.GetTimeLabel(Mathf.RoundToInt(segment.EndTime - segment.StartTime));
            string barLabel = RTLSupport.FixTextDirection(segment.Name) + "\n" + timeStr;
            for (int i = 0; i < hrAnalysisGraphsCount; ++i)
            {
                float? value = null;
                HRAnalysisTrend trend = (HRAnalysisTrend)i;
                // Change in heart rate comes from the segment's HeartRate statistics rather than
                // its spectral trends; a segment without HeartRate stats leaves the value null.
                if (trend == HRAnalysisTrend.CHANGE_IN_HEART_RATE)
                {
                    SegmentMeasurementStats? hrStats = segment[MeasurementsType.HeartRate];
                    if (hrStats.HasValue)
                    {
                        value = hrStats.Value.Change;
                    }
                }
                else
                {
                    value = GetTrendValue(segment, trend);
                }
                // A null value becomes NaN so the bar still exists; PlaceBars gives it zero height
                // and GetBarLabel shows "no data".
                hrAnalysisGraphs[i].AddBar(value ?? float.NaN, barLabel);
            }
            for (int i = 0; i < graphs.Length; ++i)
            {
                float? value = GetMeasurementAverage(graphs[i].GraphLine, segment, measurementTypes[i]);
                graphs[i].AddBar(value ?? float.NaN, barLabel);
            }
        }
        for (int i = 0; i < hrAnalysisGraphsCount; ++i)
        {
            var trend = (HRAnalysisTrend)i;
            hrAnalysisGraphs[i].Legend = GetHRAnalysisGraphLegend(trend, hrAnalysisGraphs[i].AllBars);
            // AVNN and ln(HF) keep no preset range; their YAxisRange is computed lazily by the
            // component from the bar values, AVNN with its own rounding in bpm.
            switch (trend)
            {
                case HRAnalysisTrend.AVNN:
                case HRAnalysisTrend.NATURAL_LOG_HF:
                    break;

                default:
                    hrAnalysisGraphs[i].YAxisRange = CalculateYAxisRange(trend, hrAnalysisGraphs[i].AllBars);
                    break;
            }

            IEnumerable<float> values = hrAnalysisGraphs[i].AllBars;
            // AVNN bars store milliseconds but display bpm, so the fences are computed on bpm
            // values to match what GetBarValue returns when colours are chosen.
            if (trend == HRAnalysisTrend.AVNN)
            {
                values = values.Select(v => AVNNBarGraph.ConvertMsToBpm(v));
            }
            var fences = CalculateFences(values);
            hrAnalysisGraphs[i].barColors = new BarColors(fences, GetOutlierColors(trend));

            // Hidden graphs are also listed as disabled so the enumerator never yields them, which
            // keeps them out of layout and the parts lists.
            if (trend == HRAnalysisTrend.VLF)
            {
                // At least two bars are required to display VLF graph.
                if (values.Where(v => !float.IsNaN(v)).Count() < 2)
                {
                    hrAnalysisGraphs[i].Visible = false;
                    disabledGraphs.Add(new GraphType { hrAnalysisGraph = trend });
                }
            }
        }
        // Measurement graphs use the stored bar values directly; a type without outlier colours
        // gets null, so all its bars take normal colours.
        for (int i = 0; i < graphs.Length; ++i)
        {
            var fences = CalculateFences(graphs[i].AllBars);
            graphs[i].barColors = new BarColors(fences, GetOutlierColors(measurementTypes[i]));
        }
    }

    /// <summary>
    /// Resets visibility and layout flags and creates the component's styles; Init is what
    /// allocates the bar and label lists, so it must run before any AddBar.
    /// </summary>
    private void InitGraph(BarGraphComponent graph, SessionSegments segments)
    {
        graph.Visible = true;
        graph.NeedsLayout = true;

        // Tweak the graph for per-marker version.
        graph.ShowXAxisLabels = true;
        graph.ShowYAxisLabels = true;
        if (IsPerMarkerGraphs)
        {
            graph.ShowTimelineOnXAxis = false;
        }
        else
        {
            graph.ShowTimelineOnXAxis = true;
            SegmentStats first = segments.FirstOrDefault();
            // Every bar is drawn as lasting the first segment's Duration (60 when there is none);
            // the time axis assumes all segments are equally long.
            graph.BarDuration = first != null ? first.Duration : 60;
        }

        graph.Init(GraphTitleStyle);
    }

    /// <summary>
    /// Values of these types are fractions shown as percentages on a 0..1 axis.
    /// </summary>
    private bool IsPercentageValue(MeasurementsType measureType)
    {

        return PlotGraph.IsPercentToTargetLikeMeasurement(measureType) ||
            measureType == MeasurementsType.HeartRateSmoothness ||
            measureType == MeasurementsType.SCLST ||
            measureType == MeasurementsType.Respiration ||
            measureType == MeasurementsType.RespirationSecondaryBelt;
    }

    private bool IsPercentageValue(HRAnalysisTrend trend)
    {
        return trend == HRAnalysisTrend.VLF ||
            trend == HRAnalysisTrend.LF ||
            trend == HRAnalysisTrend.HF;
    }

    /// <summary>
    /// Returns the value for one bar of an HR-analysis graph, or null when the segment lacks the
    /// data; VLF, LF and HF are returned as fractions of total power, and ratios return null rather
    /// than divide by a near-zero value.
    /// </summary>
    private float? GetTrendValue(SegmentStats segment, HRAnalysisTrend trendType)
    {
        SpectralTrends trends = segment.SpectralTrends;
        switch (trendType)
        {
            case HRAnalysisTrend.AVNN:
            case HRAnalysisTrend.SDNN:
            case HRAnalysisTrend.rMSSD:
                {
                    var trend = GetTrend(trends, trendType);
                    if (trend.HasValue)
                    {
                        // These trends are scaled by 1000 to match the ms units used by their
                        // labels and by AVNNBarGraph.ConvertMsToBpm.
                        return trend.Value.Value * 1000;
                    }
                    return null;
                }
            case HRAnalysisTrend.NN50:
                {
                    if (trends.NN50.HasValue)
                    {
                        return trends.NN50.Value.Value;
                    }
                    return null;
                }
            case HRAnalysisTrend.HEART_RATE_RANGE:
                return trends.HeartRateRange;

            case HRAnalysisTrend.TOTAL_POWER:
                {
                    var trend = GetTrend(trends, trendType);
                    if (trend.HasValue)
                    {
                        return trend.Value.Value;
                    }
                    return null;
                }
            case HRAnalysisTrend.VLF:
                // A segment shorter than MinimalVLFSegmentLength gives no VLF value, which can end
                // with the whole VLF graph hidden.
                if (segment.Duration >= MinimalVLFSegmentLength)
                {
                    return GetPowerRatio(segment, trendType);
                }
                else
                {
                    return null;
                }
            case HRAnalysisTrend.LF:
            case HRAnalysisTrend.HF:
                return GetPowerRatio(segment, trendType);

            case HRAnalysisTrend.LF_HF_RATIO:
                {
                    var tLF = GetTrend(trends, HRAnalysisTrend.LF);
                    var tHF = GetTrend(trends, HRAnalysisTrend.HF);

                    var lf = tLF.HasValue ? tLF.Value.Value : (float?)null;
                    var hf = tHF.HasValue ? tHF.Value.Value : (float?)null;

                    // Example: LF 600 and HF 300 give a ratio of 2; an HF near zero yields null so
                    // the bar shows "no data".
                    if (!lf.HasValue || !hf.HasValue || Mathf.Approximately(hf.Value, 0))
                    {
                        return null;
                    }

                    return lf / hf;
                }

            case HRAnalysisTrend.NATURAL_LOG_HF:
                var trendHF = GetTrend(trends, HRAnalysisTrend.HF);
                if (!trendHF.HasValue)
                {
                    return null;
                }
                // Mathf.Log is the natural logarithm, so an HF power of 100 gives about 4.605,
                // shown with F3 format.
                return Mathf.Log(trendHF.Value.Value);

            default:
                return null;
        }
    }

    /// <summary>
    /// Returns one band's share of total power. Example: LF 400 with total power 1000 gives 0.4,
    /// shown on the bar as 40. Total power is read unscaled, so both numbers share the trend's
    /// units.
    /// </summary>
    private float? GetPowerRatio(SegmentStats segment, HRAnalysisTrend powerType)
    {
        var ttp = GetTrendValue(segment, HRAnalysisTrend.TOTAL_POWER);
        var t = GetTrend(segment.SpectralTrends, powerType);
        if (!t.HasValue || !ttp.HasValue || Mathf.Approximately(ttp.Value, 0))
        {
            return null;
        }

        return t.Value.Value / ttp;
    }

    /// <summary>
    /// Maps a trend to its raw SpectralTrends entry; the derived trends (range, ratio, ln(HF),
    /// change) have none and get null.
    /// </summary>
    private SessionTrend? GetTrend(SpectralTrends trends, HRAnalysisTrend trendType)
    {
        switch(trendType)
        {
            case HRAnalysisTrend.AVNN:
                return trends.AVNN;
            case HRAnalysisTrend.SDNN:
                return trends.SDNN;
            case HRAnalysisTrend.rMSSD:
                return trends.rMSSD;
            case HRAnalysisTrend.NN50:
                return trends.NN50;
            case HRAnalysisTrend.TOTAL_POWER:
                return trends.TotalPower;
            case HRAnalysisTrend.VLF:
                return trends.VLFPower;
            case HRAnalysisTrend.LF:
                return trends.LFPower;
            case HRAnalysisTrend.HF:
                return trends.HFPower;
            default:
                return null;
        }
    }
    /// <summary>
    /// Returns the segment's average for the measurement, passed through PlotGraph.TransformY with
    /// the graph's line settings, or null when the segment lacks the measurement or its average.
    /// </summary>
    private static float? GetMeasurementAverage(BarGraphComponent.PlotGraphLine graphLine, SegmentStats measurement, MeasurementsType measurementType)
    {
        var data = measurement[measurementType];
        float? value = null;
        if (data.HasValue)
        {
            var stats = data.Value;
            if (stats.Average.HasValue)
            {
                value = PlotGraph.TransformY(graphLine, stats.Average.Value);

            }
        }

        return value;
    }

    private string GetHRAnalysisGraphTitle(HRAnalysisTrend trend)
    {
        switch (trend)
        {
            case HRAnalysisTrend.AVNN:
                return "Average Heart Rate (AVNN)";
            case HRAnalysisTrend.SDNN:
                return "SDNN";
            case HRAnalysisTrend.rMSSD:
                return "rMSSD";
            case HRAnalysisTrend.NN50:
                return "NN50";
            case HRAnalysisTrend.HEART_RATE_RANGE:
                return "Max-Min Heart Rate";
            case HRAnalysisTrend.TOTAL_POWER:
                return "Total Power";
            case HRAnalysisTrend.VLF:
                return "VLF Power";
            case HRAnalysisTrend.LF:
                return "LF Power";
            case HRAnalysisTrend.HF:
                return "HF Power";
            case HRAnalysisTrend.LF_HF_RATIO:
                return "LF/HF Ratio";
            case HRAnalysisTrend.CHANGE_IN_HEART_RATE:
                return "Change in Heart Rate";
            case HRAnalysisTrend.NATURAL_LOG_HF:
                return "ln(HF)";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// NaN bars are dropped before averaging; with no real values the legend is empty. AVNN
    /// averages the stored milliseconds before converting, so bars of 600 and 1000 ms give 800 ms,
    /// shown as 75.0 bpm.
    /// </summary>
    private string GetHRAnalysisGraphLegend(HRAnalysisTrend trend, IEnumerable<float> values)
    {
        if (values != null)
        {
            values = values.Where(val => !float.IsNaN(val));
        }

        if (values == null || !values.Any())
        {
            return string.Empty;
        }

        var value = values.Average();

        var res = new StringBuilder();
        res.AppendLine("Average of Sections");
        if (trend == HRAnalysisTrend.AVNN)
        {
            res.AppendLine(AVNNBarGraph.GetValueLabel(value));
        }
        else
        {
            res.AppendLine(value.ToString(GetValueFormat(trend)) + " " + GetYAxisUnits(trend));
        }
        return res.ToString();
    }

    /// <summary>
    /// Trends without a case here (NN50, LF/HF ratio) have no units; VLF, LF and HF are fractions,
    /// so the percent sign from P0 formatting stands in for a unit on the axis.
    /// </summary>
    private string GetYAxisUnits(HRAnalysisTrend trend)
    {
        string units = string.Empty;
        switch (trend)
        {
            case HRAnalysisTrend.TOTAL_POWER:
                units = "ms\xB2";
                break;
            case HRAnalysisTrend.VLF:
            case HRAnalysisTrend.LF:
            case HRAnalysisTrend.HF:
            case HRAnalysisTrend.NATURAL_LOG_HF:
                units = string.Empty;
                break;
            case HRAnalysisTrend.SDNN:
            case HRAnalysisTrend.rMSSD:
                units = "ms";
                break;
            case HRAnalysisTrend.AVNN:
            case HRAnalysisTrend.HEART_RATE_RANGE:
            case HRAnalysisTrend.CHANGE_IN_HEART_RATE:
                units = "bpm";
                break;
        }

        return units;
    }

    /// <summary>
    /// AVNN gets no format here because AVNNBarGraph formats its own bar and legend text.
    /// </summary>
    private string GetValueFormat(HRAnalysisTrend trend)
    {
        string format = string.Empty;
        switch (trend)
        {
            case HRAnalysisTrend.SDNN:
            case HRAnalysisTrend.rMSSD:
            case HRAnalysisTrend.NN50:
            case HRAnalysisTrend.HEART_RATE_RANGE:
            case HRAnalysisTrend.TOTAL_POWER:
            case HRAnalysisTrend.CHANGE_IN_HEART_RATE:
                format = "F0";
                break;
            case HRAnalysisTrend.VLF:
            case HRAnalysisTrend.LF:
            case HRAnalysisTrend.HF:
                format = "P0";
                break;
            case HRAnalysisTrend.NATURAL_LOG_HF:
            case HRAnalysisTrend.LF_HF_RATIO:
                format = "F3";
                break;
        }

        return format;
    }

    /// <summary>
    /// Percentage types always use P0; types not listed get an empty format, which is the default
    /// numeric formatting.
    /// </summary>
    private string GetValueFormat(PlotGraph.MeasurementsType measureType)
    {
        if(IsPercentageValue(measureType))
        {
           return "P0";
        }
 
        switch(measureType)
        {
            case PlotGraph.MeasurementsType.HeartRate:
            case PlotGraph.MeasurementsType.AverageHeartRate:
            case PlotGraph.MeasurementsType.HeartRateRange:
            case PlotGraph.MeasurementsType.BVPAmplitude:
            case PlotGraph.MeasurementsType.EMG:
            case PlotGraph.MeasurementsType.EMGAbsolute:
                return "F0";
 
            case PlotGraph.MeasurementsType.SecondsPerBreath:
            case PlotGraph.MeasurementsType.Temp:
            case PlotGraph.MeasurementsType.RealSecondsPerBreath:
            case PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute:
            case PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt:
            case PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt:
                return "F1";

            case PlotGraph.MeasurementsType.RawSmoothness:
            case PlotGraph.MeasurementsType.SCL:
            case PlotGraph.MeasurementsType.SCLRawUnitless:
            case PlotGraph.MeasurementsType.Respiration:
            case PlotGraph.MeasurementsType.RespirationSecondaryBelt:
                return "F2";
 
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Builds a zero-based y range per trend, rounding the largest non-NaN value up to a tidy step
    /// that grows with the value and enforcing a minimum top. With no values, min and max default
    /// to 0 and 1.
    /// </summary>
    private Range CalculateYAxisRange(HRAnalysisTrend trend, IEnumerable<float> values)
    {
        values = values.Where(v => !float.IsNaN(v));
        float min = values.DefaultIfEmpty(0).Min();
        float max = values.DefaultIfEmpty(1).Max();
        
        switch (trend)
        {
            case HRAnalysisTrend.SDNN:
            case HRAnalysisTrend.rMSSD:
                // Example: a largest SDNN of 43 rounds up to 50 and 87 to 90; the top is never
                // below 50.
                max = Mathf.CeilToInt(max / 10) * 10;
                return new Range(0, Mathf.Max(50, max));

            case HRAnalysisTrend.NN50:
                // Coarser steps for larger counts: 37 rounds to 40 (step 10), 63 to 80 (step 20),
                // 8 stays 8 and is then raised to the minimum of 10.
                if (max > 50)
                {
                    max = Mathf.CeilToInt(max / 20) * 20;
                }
                else if (max > 25)
                {
                    max = Mathf.CeilToInt(max / 10) * 10;
                }
                else if (max > 10)
                {
                    max = Mathf.CeilToInt(max / 5) * 5;
                }
                return new Range(0, Mathf.Max(10, max));

            case HRAnalysisTrend.HEART_RATE_RANGE:
                if (max > 25)
                {
                    max = Mathf.CeilToInt(max / 10) * 10;
                }
                else if (max > 10)
                {
                    max = Mathf.CeilToInt(max / 5) * 5;
                }
                return new Range(0, Mathf.Max(10, max));

            case HRAnalysisTrend.TOTAL_POWER:
                // Example: 3700 takes step 1000 and becomes 4000, 180 takes step 50 and becomes
                // 200, and anything up to 50 is raised to the 50 minimum.
                if (max > 5000)
                {
                    max = Mathf.CeilToInt(max / 2000) * 2000;
                }
                else if (max > 2500)
                {
                    max = Mathf.CeilToInt(max / 1000) * 1000;
                }
                else if (max > 1000)
                {
                    max = Mathf.CeilToInt(max / 500) * 500;
                }
                else if (max > 250)
                {
                    max = Mathf.CeilToInt(max / 100) * 100;
                }
                else if (max > 100)
                {
                    max = Mathf.CeilToInt(max / 50) * 50;
                }
                else if (max > 50)
                {
                    max = Mathf.CeilToInt(max / 20) * 20;
                }
                return new Range(0, Mathf.Max(50, max));

            case HRAnalysisTrend.VLF:
            case HRAnalysisTrend.LF:
            case HRAnalysisTrend.HF:
                return new Range(0, 1);

            // Example: a largest ratio of 3.3 rounds to 4 (step 2), 12 rounds to 15 (step 5);
            // ratios up to 1 give the range 0..1.
            case HRAnalysisTrend.LF_HF_RATIO:
                if (max > 10)
                {
                    max = Mathf.CeilToInt(max / 5) * 5;
                }
                else if (max > 1)
                {
                    max = Mathf.CeilToInt(max / 2) * 2;
                }
                return new Range(0, Mathf.Max(1, max));

            // Heart-rate change can be negative, so both ends are rounded outward and the range
            // always covers at least -10..10. Example: max 12 becomes 15 and min -30 stays -30
            // (step 10).
            case HRAnalysisTrend.CHANGE_IN_HEART_RATE:
                if (max > 25)
                {
                    max = Mathf.CeilToInt(max / 10) * 10;
                }
                else if (max > 10)
                {
                    max = Mathf.CeilToInt(max / 5) * 5;
                }
                else
                {
                    max = 10;
                }

                if (min < -25)
                {
                    min = Mathf.FloorToInt(min / 10) * 10;
                }
                else if (min < -10)
                {
                    min = Mathf.FloorToInt(min / 5) * 5;
                }
                else
                {
                    min = -10;
                }
                return new Range(min, max);

            default:
                return new Range();
        }
    }

    /// <summary>
    /// Computes quartiles of the non-NaN values and places the inner fence 0.45 times the
    /// interquartile range beyond them and the outer fence 1.5 times beyond them. Fewer than five
    /// real values return default fences.
    /// </summary>
    public static BarColors.Fences CalculateFences(IEnumerable<float> values)
    {
        if (values == null)
        {
            return default(BarColors.Fences);
        }

        float[] sorted = values.Where(v => !float.IsNaN(v)).OrderBy(v => v).ToArray();
        if (sorted.Length < 5)
        {
            return default(BarColors.Fences);
        }

        int lowerHalfEnd, upperHalfStart;
        // For an odd count the median itself is left out of both halves. Example with 1..5: the
        // lower half is {1,2} and the upper half {4,5}, so Q1 = 1.5 and Q3 = 4.5; with 1..6 the
        // halves are {1,2,3} and {4,5,6}.
        if (sorted.Length % 2 == 0)
        {
            lowerHalfEnd = upperHalfStart = sorted.Length / 2;
        }
        else
        {
            lowerHalfEnd = (sorted.Length - 1) / 2;
            upperHalfStart = (sorted.Length + 1) / 2;
        }

        float firstQuartile = CalculateMedian(sorted, 0, lowerHalfEnd);
        float thirdQuartile = CalculateMedian(sorted, upperHalfStart, sorted.Length);
        float interquartileRange = thirdQuartile - firstQuartile;
        // Continuing the 1..5 example: IQR 3 gives inner 0.15..5.85 and outer -3..9, so all five
        // values are normal.
        Range inner = new Range(firstQuartile - 0.45f * interquartileRange, thirdQuartile + 0.45f * interquartileRange);
        return new BarColors.Fences(new Range(firstQuartile - 1.5f * interquartileRange, thirdQuartile + 1.5f * interquartileRange), inner);
    }

    /// <summary>
    /// Median of the sorted slice from start up to, but not including, end. Example: start 0, end 2
    /// averages elements 0 and 1; start 3, end 6 returns element 4.
    /// </summary>
    private static float CalculateMedian(float[] values, int start, int end)
    {
        int count = end - start;
        if (count % 2 == 0)
        {
            int upper = start + count / 2;
            return (values[upper - 1] + values[upper]) / 2;
        }

        return values[start + (count - 1) / 2];
    }

    /// <summary>
    /// Selects which end of the scale is good for each trend, which decides whether low or high
    /// outliers are coloured red; trends without a case get null and are never coloured as
    /// outliers.
    /// </summary>
    private Color[] GetOutlierColors(HRAnalysisTrend trend)
    {
        switch (trend)
        {
            case HRAnalysisTrend.SDNN:
            case HRAnalysisTrend.rMSSD:
            case HRAnalysisTrend.NN50:
            case HRAnalysisTrend.HEART_RATE_RANGE:
            case HRAnalysisTrend.TOTAL_POWER:
            case HRAnalysisTrend.LF:
            case HRAnalysisTrend.LF_HF_RATIO:
                return BarColors.HighIsGoodOutlierColors;

            case HRAnalysisTrend.AVNN:
            case HRAnalysisTrend.HF:
            case HRAnalysisTrend.NATURAL_LOG_HF:
            case HRAnalysisTrend.CHANGE_IN_HEART_RATE:
                return BarColors.LowIsGoodOutlierColors;

            default:
                return null;
        }
    }

    /// <summary>
    /// Same choice for measurement types; any type not listed gets null and only normal colours.
    /// </summary>
    private Color[] GetOutlierColors(MeasurementsType measurement)
    {
        switch (measurement)
        {
            case MeasurementsType.Pacer:
            case MeasurementsType.SecondsPerBreath:
            case MeasurementsType.BVPAmplitude:
            case MeasurementsType.SCLST:
            case MeasurementsType.HeartRateRange:
            case MeasurementsType.HeartRateSmoothness:
            case MeasurementsType.RawSmoothness:
            case MeasurementsType.Valence:
            case MeasurementsType.ArousalRelaxation:
            case MeasurementsType.ArousalActivation:
            case MeasurementsType.Temp:
            case MeasurementsType.TempAuto:
            case MeasurementsType.TempAbsoluteF:
            case MeasurementsType.TempAbsoluteC:
            case MeasurementsType.RealSecondsPerBreath:
            case MeasurementsType.SpO2:
            case MeasurementsType.Relaxation:
            case MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt:
                return BarColors.HighIsGoodOutlierColors;

            case MeasurementsType.AverageHeartRate:
            case MeasurementsType.SCL:
            case MeasurementsType.EMG:
            case MeasurementsType.EMGAuto:
            case MeasurementsType.EMGAutoTensing:
            case MeasurementsType.EMGSum:
            case MeasurementsType.EMGDiff:
            case MeasurementsType.EMGAbsolute:
            case MeasurementsType.RespirationRateBreathsPerMinute:
            case MeasurementsType.SCLRawUnitless:
            case MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt:
                return BarColors.LowIsGoodOutlierColors;

            default:
                return null;
        }
    }
    
    /// <summary>
    /// Marks every graph for a full relayout, stores the DPI and expand flag for later
    /// reposition-only passes, and returns the total content size. The printJobInProgress argument
    /// is not read here.
    /// </summary>
    public Vector2 Layout(Vector2 windowSize, bool expandScrollableContent, bool printJobInProgress, int? dpi = null)
    {
        for (int i = 0; i < graphs.Length; ++i)
        {
            graphs[i].NeedsLayout = true;
        }

        if (hrAnalysisGraphs != null)
        {
            for (int i = 0; i < hrAnalysisGraphs.Length; ++i)
            {
                hrAnalysisGraphs[i].NeedsLayout = true;
            }
        }

        this.expandScrollableContent = expandScrollableContent;
        this.dpi = dpi;
        return DoLayout(windowSize);
    }

    /// <summary>
    /// Chooses one height for all graphs, then stacks the visible graphs top to bottom in
    /// enumeration order, separated by margins. With repositionOnly set, graphs that do not need
    /// layout are only moved, unless the computed height changed.
    /// </summary>
    private Vector2 DoLayout(Vector2 windowSize, bool repositionOnly = false)
    {
        float margins;
        if (dpi != null)
        {
            // Converts millimetres to pixels at 25.4 mm per inch. Example: 300 dpi and 5 mm give
            // floor(59.05) = 59 px.
            margins = Mathf.Floor(dpi.Value / 25.4f * GraphMarginsYMillis);
        }
        else
        {
            margins = windowSize.y * GraphMarginsYPercent;
        }

        var newWindowSize = windowSize;

        float barsWidth = newWindowSize.x * GraphRectXPercent;
        // Left offset that makes each graph end GraphMarginRight from the right edge. Example:
        // width 1000, GraphRectXPercent 0.7 and GraphMarginRight 0.05 give a width of 700 starting
        // at 250.
        float barsMargin = newWindowSize.x * (1f - GraphMarginRight) - barsWidth;

        if (expandScrollableContent)
        {
            // Expanded mode starts at the widest aspect ratio, counts how many graphs fit
            // completely in one window height, and shares the leftover height among them.
            newWindowSize.y = barsWidth / GraphMaxAspectRatio;

            // Optimize count of displayed graphs to avoid cut-off one in the middle.
            // With new value og graphs height try to display all graphs without cut-off
            float graphsHeight = 0;
            float requiredHeightForGraphs = 0;
            int numFullyVisibleGraphs = 0;
            if (hrAnalysisGraphs != null)
            {
                for (int i = 0; i < hrAnalysisGraphs.Length; ++i)
                {
                    if (hrAnalysisGraphs[i].Visible)
                    {
                        graphsHeight += newWindowSize.y;
                        if (graphsHeight <= windowSize.y)
                        {
                            ++numFullyVisibleGraphs;
                            requiredHeightForGraphs = graphsHeight;
                        }
                        graphsHeight += margins;
                    }
                }
            }
            for (int i = 0; i < graphs.Length; ++i)
            {
                if (graphs[i].Visible)
                {
                    graphsHeight += newWindowSize.y;
                    if (graphsHeight <= windowSize.y)
                    {
                        ++numFullyVisibleGraphs;
                        requiredHeightForGraphs = graphsHeight;
                    }
                    graphsHeight += margins;
                }
            }

            // Remove margins after the last graph.
            if (graphsHeight > 0)
            {
                graphsHeight -= margins;
            }

            // Example: window 900 tall, graphs 200 tall, margins 20: four graphs end at 860, so
            // the 40 left over adds 10 to each graph, giving 210, but never more than width /
            // GraphMinAspectRatio.
            if (numFullyVisibleGraphs > 0)
            {
                float availableHeight = windowSize.y - requiredHeightForGraphs;
                if (availableHeight > 0)
                {
                    newWindowSize.y += availableHeight / numFullyVisibleGraphs;

                    // But drop this change if it make graphs height more then required max aspect ratio.
                    float maxHeight = barsWidth / GraphMinAspectRatio;
                    if (newWindowSize.y > maxHeight)
                    {
                        newWindowSize.y = maxHeight;
                    }
                }
            }
        }
        else
        {
            // Only two graphs always is displayed.
            newWindowSize.y = (windowSize.y - margins) / 2;
            // The two-graph height is capped at a third of the window width so graphs on tall,
            // narrow windows do not become too tall.
            if (newWindowSize.y > windowSize.x / 3)
            {
                newWindowSize.y = windowSize.x / 3;
            }
        }

        // Align to pixels.
        newWindowSize.y = Mathf.Floor(newWindowSize.y);

        // A changed height invalidates every graph's internal layout, so the pass is forced to be
        // a full one.
        if (actualGraphHeight != newWindowSize.y)
        {
            actualGraphHeight = newWindowSize.y;
            repositionOnly = false;
        }

        // Only a full pass satisfies the request; a reposition-only pass leaves NeedLayout set.
        if (!repositionOnly)
        {
            NeedLayout = false;
        }

        Rect r = new Rect();
        r.x = barsMargin;
        r.width = barsWidth;
        r.height = newWindowSize.y;
        // Hidden graphs take no space. A graph that still needs layout gets a full Layout even in
        // a reposition-only pass, because moving it alone would keep stale internal rectangles.
        foreach (var graph in AllGraphs)
        {
            if (graph.Visible)
            {
                if (!repositionOnly || graph.NeedsLayout)
                {
                    graph.GraphBGStyle = GraphBGStyle;
                    graph.GraphTitleStyle = GraphTitleStyle;
                    graph.GraphTitleFontSize = GraphTitleFontSize;
                    graph.GraphLegendStyle = GraphLegendStyle;
                    graph.Layout(r);
                }
                else
                {
                    graph.Position = r.position;
                }

                if (!repositionOnly || graph.NeedsLayout)
                {
                    graph.NeedsLayout = false;
                }
                r.y += r.height + margins;
            }
        }
        // Remove margins after the last visible graph.
        if (r.y > 0)
        {
            r.y -= margins;
        }

        // The returned height is the stacked graph heights plus the margins between them; it is
        // zero when no graph is visible.
        intrinsicContentSize = new Vector2(newWindowSize.x, r.y);

        this.windowSize = windowSize;
        return intrinsicContentSize;
    }

    /// <summary>
    /// The offset, time, mouse and input arguments are not read; each graph skips drawing itself
    /// when it is hidden.
    /// </summary>
    public void PassOnGUI(Vector2 offset, float? markTime, bool isMouseOverView, bool acceptUserInput)
    {
        foreach (var graph in AllGraphs)
        {
            graph.PassOnGUI();
        }
    }

    public UnityEngine.Vector2 IntrinsicContentSize
    {
        get
        {
            return intrinsicContentSize;
        }
    }

    /// <summary>
    /// One bar graph: it collects bar values and labels, computes its own rectangles, labels,
    /// colours and grid texture in Layout, and draws them with GUI.Label in PassOnGUI. Init must be
    /// called before AddBar or Layout.
    /// </summary>
    private class BarGraphComponent
    {
        protected class Bar
        {
            public float Value;
            public Rect Rect;
            public UnityEngine.Color Color;
            public string Label;
            public Rect LabelRect;
            public UnityEngine.Color LabelColor;
        }

        private class AxisLabel
        {
            public Rect Rect;
            public string Label;
        }
        
        /// <summary>
        /// Carries the y-axis settings for a measurement graph to PlotGraph.TransformY; being a
        /// struct, assigning its properties through the GraphLine field changes the component's own
        /// copy.
        /// </summary>
        public struct PlotGraphLine : PlotGraph.ILine
        {
            public MeasurementsType MeasurementType { get; set; }
            public Range DataRange { get; set; }
            public bool DataRangeFixed { get; set; }
            public bool DataPercented { get; set; }
        }
        
        public PlotGraphLine GraphLine;

        private static readonly GraphColorSchemes.SchemeType? FixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;
        /// <summary>
        /// Replaced by InitGraphs once all values are known; PlaceBars reads it during each Layout.
        /// </summary>
        public BarColors barColors = new BarColors();
        private int barValuesFontSize = 12;
        private Vector2 axisLabelMargin = new Vector2(4, 4);

        protected List<Bar> bars;
        private List<AxisLabel> xAxisLabels;
        private List<AxisLabel> yAxisLabels;
        private int numGridLinesY;

        private Rect mainRect;
        public Rect Rect { get { return mainRect; } }
        private Rect graphRect;
        private Rect titleRect;
        private Rect legendRect;
        private UnityEngine.GUIStyle barStyle;
        private TeldeTix.UnityEngine.GUIStyle xAxisLablesStyle;
        private TeldeTix.UnityEngine.GUIStyle yAxisLablesStyle;
        private TeldeTix.UnityEngine.GUIStyle barValueStyle;
        private UnityEngine.Texture2D gridTexture;
        private UnityEngine.Texture2D whiteTexture;

        private float barOffsetInPercent = 0.003f;
        private float barWidth;
        private float barsMargin;

        private Rect statusRect;
        private string status;
        private TeldeTix.UnityEngine.GUIStyle statusStyle;

        public bool Visible { get; set; }
        public string Title { get; set; }
        public string Legend { get; set; }
        public float BarDuration { get; set; }
        /// <summary>
        /// Nominal length of the timeline: all bars count as BarDuration long, so 10 bars of 60
        /// give 600.
        /// </summary>
        private float SessionDuration
        {
            get
            {
                return BarDuration * bars.Count;
            }
        }
        public UnityEngine.GUIStyle GraphBGStyle { get; set; }
        public TeldeTix.UnityEngine.GUIStyle GraphTitleStyle { get; set; }
        public TeldeTix.UnityEngine.GUIStyle GraphLegendStyle { get; set; }
        public int GraphTitleFontSize { get; set; }
        public bool ShowXAxisLabels { get; set; }
        public bool ShowTimelineOnXAxis { get; set; }
        public bool ShowYAxisLabels { get; set; }
        public string YAxisUnits { get; set; }
        public bool NeedsLayout { get; set; }

        private string valueFormat = string.Empty;
        public string ValueFormat
        {
            get
            {
                return valueFormat;
            }
            set
            {
                valueFormat = value;
            }
        }

        private Range? calculatedYAxisRange;
        private Range? drawedYAxisRange;
        /// <summary>
        /// Reads prefer the range of the drawn axis, which GenerateYAxisLabels rounds to the label
        /// steps, so bars are scaled to the visible labels. Writes go only to the calculated range
        /// that the labels are generated from.
        /// </summary>
        public Range YAxisRange
        {
            get
            {
                if (drawedYAxisRange.HasValue)
                {
                    return drawedYAxisRange.Value;
                }
                else
                {
                    return CalculatedYAxisRange;
                }
            }
            set
            {
                calculatedYAxisRange = value;
            }
        }

        /// <summary>
        /// Uses the assigned range, or computes one from the bars and caches it only when it is not
        /// empty, so an empty result is computed again on the next read.
        /// </summary>
        private Range CalculatedYAxisRange
        {
            get
            {
                if (calculatedYAxisRange.HasValue)
                {
                    return calculatedYAxisRange.Value;
                }

                Range r = CalcYAxisRange();
                if (r.Type != RangeType.Empty)
                {
                    calculatedYAxisRange = r;
                }

                return r;
            }
        }

        private FontProvider fontProvider;
        public FontProvider FontProvider
        {
            get
            {
                return fontProvider;
            }
            set
            {
                // A null provider falls back to Calc.DefaultFontProvider; styles that already
                // exist get new fonts at once, and NeedsLayout is set because text sizes change.
                fontProvider = value ?? Calc.DefaultFontProvider;
                if (xAxisLablesStyle != null)
                {
                    xAxisLablesStyle.font = fontProvider.GetFont(12);
                }
                if (yAxisLablesStyle != null)
                {
                    yAxisLablesStyle.font = fontProvider.GetFont(12);
                }
                if (barValueStyle != null)
                {
                    barValueStyle.font = fontProvider.GetFont(barValuesFontSize);
                }
                NeedsLayout = true;
            }
        }

        private Color? gridColor;
        public Color GridColor
        {
            get
            {
                if (gridColor.HasValue)
                {
                    return gridColor.Value;
                }

                // Because FixedColorScheme is set to HighContrast, the grey colour is returned
                // unless GridColor was assigned.
                return FixedColorScheme.GetValueOrDefault(SVClient.instance.GraphColorScheme) != GraphColorSchemes.SchemeType.HighContrast ?
                    new Color(1f, 1f, 1f, 0.6f) :
                    new Color(0.5f, 0.5f, 0.5f, 0.6f);
            }
            set
            {
                gridColor = value;
            }
        }

        /// <summary>
        /// Each bar gets a matching x-axis label entry at the same index; per-marker mode depends
        /// on this pairing when colouring and placing labels.
        /// </summary>
        public void AddBar(float value, string label)
        {
            bars.Add(new Bar { Value = value });
            xAxisLabels.Add(new AxisLabel { Label = label });
        }
        public IEnumerable<float> AllBars
        {
            get
            {
                return bars.Select(b => b.Value);
            }
        }

        /// <summary>
        /// Creates the bar and label lists and the styles; calling it again discards any bars
        /// already added. The status style is copied from the given style so changes here do not
        /// touch the caller's style.
        /// </summary>
        public void Init(TeldeTix.UnityEngine.GUIStyle statusStyle)
        {
            bars = new List<Bar>();
            xAxisLabels = new List<AxisLabel>();

            fontProvider = Calc.DefaultFontProvider;
            barStyle = new UnityEngine.GUIStyle();
            barStyle.normal.background = (Texture2D)PlotGraph.BackgroundTexture;

            whiteTexture = Resources.Load<Texture2D>("gui/white");

            xAxisLablesStyle = new TeldeTix.UnityEngine.GUIStyle();
            xAxisLablesStyle.font = fontProvider.GetFont(12);
            xAxisLablesStyle.wordWrap = true;
            xAxisLablesStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1);
            xAxisLablesStyle.clipping = TextClipping.Overflow;
            xAxisLablesStyle.alignment = TextAnchor.UpperCenter;

            yAxisLablesStyle = new TeldeTix.UnityEngine.GUIStyle();
            yAxisLablesStyle.font = fontProvider.GetFont(12);
            yAxisLablesStyle.wordWrap = false;
            yAxisLablesStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1);
            yAxisLablesStyle.clipping = TextClipping.Overflow;
            yAxisLablesStyle.alignment = TextAnchor.MiddleCenter;

            barValuesFontSize = 12;
            barValueStyle = new TeldeTix.UnityEngine.GUIStyle();
            barValueStyle.font = fontProvider.GetFont(barValuesFontSize);
            barValueStyle.wordWrap = false;
            barValueStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1);
            barValueStyle.clipping = TextClipping.Overflow;
            barValueStyle.alignment = TextAnchor.LowerCenter;
            barValueStyle.padding = new RectOffset(4, 4, 4, 4);

            this.statusStyle = new TeldeTix.UnityEngine.GUIStyle(statusStyle);
            this.statusStyle.wordWrap = false;
            this.statusStyle.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Order matters: the y labels decide how much width is left, the bar width and gap come
        /// from that width, the x labels (which in per-marker mode wrap to the bar width) decide
        /// how much height is left, and only then are labels and bars placed and the grid texture
        /// drawn.
        /// </summary>
        public void Layout(Rect rect)
        {
            int fontSize = 12;
            // Bar value text grows to 14 on screens at least 1000 pixels tall; the font is
            // reloaded only when the size changes.
            if (UnityEngine.Screen.height >= 1000)
            {
                fontSize = 14;
            }
            if (fontSize != barValuesFontSize)
            {
                barValuesFontSize = fontSize;
                barValueStyle.font = fontProvider.GetFont(barValuesFontSize);
            }

            mainRect = rect;

            graphRect = Calc.SizeRectInRect(mainRect, 0.9f, 0.9f, Calc.Align.CenterCenter);
            float labelsWidth = 0;
            GenerateYAxisLabels(out labelsWidth);
            graphRect.width -= labelsWidth;
            graphRect.x += labelsWidth;

            // Calculate values required to bars locations: their width and distance between them.
            // Margin is adjusted to made distance between two bars equal to OffsetBuWidth of bar plot graph.
            float minBarMargin = Mathf.Ceil(graphRect.width * barOffsetInPercent);
            // The gap is 0.3% of the plot width, rounded up. Example: a width of 600 with 5 bars
            // gives a gap of 2 and bars 118.4 wide; the barsMargin formula then comes back to the
            // same gap, and a single bar fills the width with no gap.
            barWidth = (graphRect.width - minBarMargin * (bars.Count - 1)) / bars.Count;
            barsMargin = bars.Count > 1 ? (graphRect.width - bars.Count * barWidth) / (bars.Count - 1) : 0;

            float labelsHeight = 0;
            GenerateXAxisLables(out labelsHeight);
            graphRect.height -= labelsHeight;

            PlaceXAxisLabels();
            PlaceYAxisLabels();
            PlaceBars();

            // Align positions and sizes to pixel.
            graphRect.x = Mathf.Floor(graphRect.x);
            graphRect.y = Mathf.Floor(graphRect.y);
            graphRect.width = Mathf.Floor(graphRect.width);
            graphRect.height = Mathf.Floor(graphRect.height);

            GenerateGridTexture();

            // Title and legend sit in the strip left of the graph, from x = 0 to 95% of the
            // graph's left offset; the legend takes whatever height the title leaves.
            float titlesWidth = mainRect.x * 0.95f;
            titleRect = new Rect();
            titleRect.y = mainRect.y;
            titleRect.width = titlesWidth;
            titleRect.height = Mathf.Max(mainRect.height * 0.2f, GraphTitleStyle.CalcHeight(new GUIContent(Title), titlesWidth));

            legendRect = new Rect();
            legendRect.y = titleRect.yMax;
            legendRect.width = titleRect.width;
            legendRect.height = mainRect.height - titleRect.height;

            // A graph with no bars shows a status message in the area below the plot instead; a
            // zero status height elsewhere means no message.
            if (bars.Count <= 0)
            {
                status = "No data were recorded for this channel";
                statusRect = graphRect;
                statusRect.y += statusRect.height;
                statusRect.height = mainRect.yMax - statusRect.y;

                statusStyle.font = GraphTitleStyle.font;
                int sizeAdjusted;
                Calc.CalcSize(statusStyle, status, statusRect.size, GraphTitleFontSize, out sizeAdjusted);
            }
            else
            {
                statusRect.height = 0;
            }
        }

        /// <summary>
        /// Moving a laid-out graph shifts every stored rectangle by the same offset instead of
        /// recomputing the layout. mainRect is updated last because every offset is measured from
        /// its old position.
        /// </summary>
        public Vector2 Position
        {
            get
            {
                return mainRect.position;
            }
            set
            {
                graphRect.x = Mathf.Floor(value.x + (graphRect.x - mainRect.x));
                graphRect.y = Mathf.Floor(value.y + (graphRect.y - mainRect.y));

                if (ShowXAxisLabels)
                {
                    for (int i = 0; i < xAxisLabels.Count; i++)
                    {
                        xAxisLabels[i].Rect.x = value.x + (xAxisLabels[i].Rect.x - mainRect.x);
                        xAxisLabels[i].Rect.y = value.y + (xAxisLabels[i].Rect.y - mainRect.y);
                    }
                }
                if (ShowYAxisLabels)
                {
                    for (int i = 0; i < yAxisLabels.Count; i++)
                    {
                        yAxisLabels[i].Rect.x = value.x + (yAxisLabels[i].Rect.x - mainRect.x);
                        yAxisLabels[i].Rect.y = value.y + (yAxisLabels[i].Rect.y - mainRect.y);
                    }
                }
                for (int i = 0; i < bars.Count; i++)
                {
                    bars[i].Rect.x = value.x + (bars[i].Rect.x - mainRect.x);
                    bars[i].Rect.y = value.y + (bars[i].Rect.y - mainRect.y);
                    bars[i].LabelRect.x = value.x + (bars[i].LabelRect.x - mainRect.x);
                    bars[i].LabelRect.y = value.y + (bars[i].LabelRect.y - mainRect.y);
                }

                titleRect.x = value.x + (titleRect.x - mainRect.x);
                titleRect.y = value.y + (titleRect.y - mainRect.y);
                legendRect.x = value.x + (legendRect.x - mainRect.x);
                legendRect.y = value.y + (legendRect.y - mainRect.y);


                if (statusRect.height > 0)
                {
                    statusRect.x = value.x + (statusRect.x - mainRect.x);
                    statusRect.y = value.y + (statusRect.y - mainRect.y);
                }

                mainRect.position = value;
            }
        }

        /// <summary>
        /// Draw order sets the stacking: panel background, plot background and grid, axis labels,
        /// bars, value labels, then title, legend and status on top.
        /// </summary>
        public void PassOnGUI()
        {
            if (!Visible)
            {
                return;
            }

            GUI.Label(mainRect, string.Empty, GraphBGStyle);
            // barStyle is shared by the plot background, the grid and the bars, so its background
            // texture is set again before each use on every pass.
            barStyle.normal.background = (Texture2D)PlotGraph.BackgroundTexture;
            GUI.Label(graphRect, string.Empty, barStyle);
            barStyle.normal.background = gridTexture;
            GUI.Label(graphRect, string.Empty, barStyle);

            if (ShowXAxisLabels)
            {
                for (int i = 0; i < xAxisLabels.Count; ++i)
                {
                    GUI.Label(xAxisLabels[i].Rect, xAxisLabels[i].Label, xAxisLablesStyle.Internal);
                }
            }
            if (ShowYAxisLabels)
            {
                for (int i = 0; i < yAxisLabels.Count; ++i)
                {
                    GUI.Label(yAxisLabels[i].Rect, yAxisLabels[i].Label, yAxisLablesStyle.Internal);
                }
            }

            barStyle.normal.background = whiteTexture;
            // Bars use a white texture tinted through GUI.backgroundColor; the previous colour is
            // restored so other GUI code is not tinted.
            var oldColor = GUI.backgroundColor;
            for (int i = 0; i < bars.Count; ++i)
            {
                GUI.backgroundColor = bars[i].Color;
                GUI.Label(bars[i].Rect, string.Empty, barStyle);
            }
            GUI.backgroundColor = oldColor;

            for (int i = 0; i < bars.Count; ++i)
            {
                barValueStyle.normal.textColor = bars[i].LabelColor;
                GUI.Label(bars[i].LabelRect, bars[i].Label, barValueStyle.Internal);
            }

            GUI.Label(titleRect, Title, GraphTitleStyle.Internal);
            GUI.Label(legendRect, Legend, GraphLegendStyle.Internal);

            if (statusRect.height > 0)
            {
                GUI.Label(statusRect, status, statusStyle.Internal);
            }
        }

        /// <summary>
        /// Returns the smallest and largest finite bar values from GetBarValue, so a subclass's
        /// converted values are used. With no finite values the range is 0..0.
        /// </summary>
        protected virtual Range CalcYAxisRange()
        {
            float minYValue = 0;
            float maxYValue = 0;

            if (bars.Count > 0)
            {
                bool hasValue = false;
                for (int i = 0; i < bars.Count; i++)
                {
                    float value = GetBarValue(i);
                    if(!float.IsNaN(value) && !float.IsInfinity(value))
                    {
                        if (!hasValue)
                        {
                            minYValue = maxYValue = value;
                            hasValue = true;
                        }
                        else if (value < minYValue)
                        {
                            minYValue = value;
                        }
                        else if (value > maxYValue)
                        {
                            maxYValue = value;
                        }
                    }
                }
            }

            return new Range(minYValue, maxYValue);
        }

        /// <summary>
        /// Builds evenly spaced y labels from the axis parameters (five are requested), records the
        /// drawn range they span, and returns the widest label plus a margin so the plot can make
        /// room. With no usable range no labels are made.
        /// </summary>
        private void GenerateYAxisLabels(out float labelsWidth)
        {
            labelsWidth = 0;
            numGridLinesY = 0;

            if (ShowYAxisLabels)
            {
                yAxisLabels = new List<AxisLabel>();

                float max = 1;
                float increment = 0.25f;
                int numLabels = 0;

                if (CalculatedYAxisRange.Type != RangeType.Empty)
                {
                    bool isNegative = calculatedYAxisRange.Value.Type == RangeType.Negative;
                    float min = Mathf.Min(calculatedYAxisRange.Value.Min, calculatedYAxisRange.Value.Max);
                    max = Mathf.Max(calculatedYAxisRange.Value.Min, calculatedYAxisRange.Value.Max);

                    Calc.GraphAxis axisParams = Calc.GetGraphAxisParams(min, max, 5);
                    numLabels = axisParams.numLabels;
                    // When the range's Type is Negative the labels start at the axis minimum at
                    // the top and increase downward, by negating the increment.
                    if (isNegative)
                    {
                        max = axisParams.min;
                        increment = -axisParams.increment;
                    }
                    else
                    {
                        max = axisParams.max;
                        increment = axisParams.increment;
                    }
                }

                float labelHeight = yAxisLablesStyle.CalcSize(new GUIContent("Aypqj")).y;
                float maxLabelWidth = 0;
                for (int i = 0; i < numLabels; ++i)
                {
                    float value = max - increment * i;
                    string label = value.ToString(ValueFormat) + " " + YAxisUnits;
                    Vector2 size = yAxisLablesStyle.CalcSize(new GUIContent(label));
                    yAxisLabels.Add(new AxisLabel { Label = label, Rect = new Rect { width = size.x, height = labelHeight } });
                    if (maxLabelWidth < size.x)
                    {
                        maxLabelWidth = size.x;
                    }
                }
                // Example: axis parameters with max 60, increment 10 and five labels give labels
                // 60, 50, 40, 30, 20 and a drawn range of 20..60, which YAxisRange then uses to
                // scale the bars.
                drawedYAxisRange = new Range(max - increment * (numLabels - 1), max);

                // Top and bottom labels fall on the plot edges, so only the inner labels get grid
                // lines: five labels give three lines.
                numGridLinesY = Mathf.Max(yAxisLabels.Count - 2, 0);
                labelsWidth = maxLabelWidth + axisLabelMargin.x;
            }
        }

        /// <summary>
        /// Time-axis mode replaces the segment labels with time ticks, whose spacing is snapped to
        /// whole bars or to even fractions of a bar; per-marker mode keeps the segment labels and
        /// wraps each to the bar width.
        /// </summary>
        private void GenerateXAxisLables(out float labelsHeight)
        {
            labelsHeight = 0;

            if (ShowXAxisLabels)
            {
                if (ShowTimelineOnXAxis)
                {
                    xAxisLabels = new List<AxisLabel>();

                    // Calculate label width, at least 3 should looks good in graph rect.
                    float labelHeight = xAxisLablesStyle.CalcSize(new GUIContent("Abqjig")).y;
                    labelsHeight = labelHeight + axisLabelMargin.x * 2;
                    // This value is used as a target pixel width per label, so numLabels is
                    // roughly the plot width divided by it, plus one.
                    int maxLabels = (int)((graphRect.height - labelsHeight) / 3 * 0.7f);
                    int numLabels = Mathf.RoundToInt(graphRect.width / maxLabels) + 1;

                    // Calculate time range per bar and distance between bars.
                    var graphAxis = Calc.GetGraphAxisParams(0, SessionDuration, numLabels, 0);
                    if (graphAxis.increment < 1)
                    {
                        graphAxis = Calc.GetGraphAxisParams(0, SessionDuration, numLabels, 1);
                    }
                    float labelWidth = 0;
                    float timeRange = graphAxis.increment;
                    // Example with BarDuration 60: an axis step of 55 snaps to one label per bar;
                    // 150 becomes 120, one label per two bars; 20 stays 20, one label per third of
                    // a bar.
                    if (Mathf.Abs(timeRange - BarDuration) < 10)
                    {
                        timeRange = BarDuration;
                        labelWidth = barWidth + barsMargin;
                    }
                    else if (timeRange < BarDuration)
                    {
                        int divider = Mathf.FloorToInt(BarDuration / timeRange);
                        timeRange = (BarDuration / divider);
                        labelWidth = (barWidth + barsMargin) / divider;
                    }
                    else
                    {
                        int divider = Mathf.FloorToInt(timeRange / BarDuration);
                        timeRange = BarDuration * divider;
                        labelWidth = (barWidth + barsMargin) * divider;
                    }

                    // Ticks start at the first step and stop before the session end, so neither
                    // zero nor the final time gets a label.
                    for (float time = timeRange; time < SessionDuration; time += timeRange)
                    {
                        string timeLabel = PlotGraph.GetTimeStringFromTimeStamp(time);
                        xAxisLabels.Add(new AxisLabel { Label = timeLabel, Rect = new Rect { width = labelWidth, height = labelHeight } });
                    }
                }
                else
                {
                    if (xAxisLabels.Count > 0)
                    {
                        float labelHeight = 0;
                        for (int i = 0; i < xAxisLabels.Count; ++i)
                        {
                            float height = xAxisLablesStyle.CalcHeight(new GUIContent(xAxisLabels[i].Label), barWidth);
                            xAxisLabels[i].Rect = new Rect { width = barWidth, height = height };
                            if (height > labelHeight)
                            {
                                labelHeight = height;
                            }
                        }
                        labelsHeight = labelHeight + axisLabelMargin.y;
                    }
                }
            }
        }

        private void PlaceXAxisLabels()
        {
            if (ShowXAxisLabels)
            {
                // Place labels under bars and center them.
                if (ShowTimelineOnXAxis)
                {
                    for (int i = 0; i < xAxisLabels.Count; ++i)
                    {
                        // Label i begins half a label width past its slot, which centres it on the
                        // boundary at (i + 1) label widths, the point whose time it shows.
                        xAxisLabels[i].Rect.x = graphRect.x + i * xAxisLabels[i].Rect.width + xAxisLabels[i].Rect.width / 2;
                        xAxisLabels[i].Rect.y = graphRect.yMax + axisLabelMargin.y;
                    }
                }
                else
                {
                    // Mimic placing of bars.
                    float labelX = graphRect.x;
                    for (int i = 0; i < xAxisLabels.Count; ++i)
                    {
                        xAxisLabels[i].Rect.x = labelX;
                        xAxisLabels[i].Rect.y = graphRect.yMax + axisLabelMargin.y;
                        labelX += xAxisLabels[i].Rect.width + barsMargin;
                    }
                }
            }
        }

        private void PlaceYAxisLabels()
        {
            if (ShowYAxisLabels)
            {
                for (int i = 0; i < yAxisLabels.Count; ++i)
                {
                    yAxisLabels[i].Rect.x = graphRect.x - yAxisLabels[i].Rect.width - axisLabelMargin.x;
                    // Labels are spread evenly from the top edge (i = 0) to the bottom edge and
                    // centred vertically on their positions, which the grid lines in
                    // GenerateGridTexture match.
                    yAxisLabels[i].Rect.y = graphRect.y - yAxisLabels[i].Rect.height / 2 + ((float)i) / (yAxisLabels.Count - 1) * graphRect.height;
                }
            }
        }

        /// <summary>
        /// Places bars left to right with the computed width and gap, colours them, sizes each one
        /// by its value's position in YAxisRange, and sets its value text; a NaN value gives a
        /// zero-height bar.
        /// </summary>
        private void PlaceBars()
        {
            if (bars.Count > 0)
            {
                Rect barRect = new Rect();
                barRect.x = graphRect.x;
                barRect.y = graphRect.y;
                barRect.width = barWidth;
                barRect.height = graphRect.height;

                float totalMaxLabelWidth = 0;
                barColors.NewCycle();
                for (int i = 0; i < bars.Count; ++i)
                {
                    bars[i].LabelRect = barRect;

                    // In time-axis mode the colour key is empty, so colours cycle; in per-marker
                    // mode the segment label is the key, and its index matches the bar because
                    // AddBar added both together.
                    barColors.GetColors(
                        ShowTimelineOnXAxis ? string.Empty : xAxisLabels[i].Label,
                        GetBarValue(i),
                        out bars[i].Color,
                        out bars[i].LabelColor);

                    // InverseLerp maps the value to 0..1 within the axis range; for example 45 on
                    // a 20..60 axis gives 0.625 of the plot height.
                    float percentValue = !float.IsNaN(GetBarValue(i)) ? YAxisRange.InverseLerp(GetBarValue(i)) : 0;
                    bars[i].Rect = Calc.SizeRectInRect(barRect, 1, percentValue, Calc.Align.BottomCenter);

                    bars[i].Label = GetBarLabel(i);
                    float maxLabelWidth = barValueStyle.CalcSize(new GUIContent(bars[i].Label)).x;
                    if (maxLabelWidth > totalMaxLabelWidth)
                    {
                        totalMaxLabelWidth = maxLabelWidth;
                    }

                    barRect.x += barRect.width + barsMargin;
                }

                float height = barValueStyle.CalcHeight(new GUIContent("Abqjig"), totalMaxLabelWidth);
                // Each value-label rectangle spans the full bar column and the text sits at its
                // bottom. When the widest label is wider than a bar, odd-indexed labels are raised
                // by one text height so neighbouring labels do not overlap.
                if (totalMaxLabelWidth > barWidth)
                {
                    // Shift text label in each alternate bar up.
                    for (int i = 0; i < bars.Count; ++i)
                    {
                        bars[i].LabelRect.height -= height * (i % 2);
                    }
                }
            }
        }

        protected virtual float GetBarValue(int barIndex)
        {
            return bars[barIndex].Value;
        }
        /// <summary>
        /// NaN shows as "no data". For P formats the percent sign is removed so a bar reads 40
        /// rather than 40 %; the y-axis labels keep it.
        /// </summary>
        protected virtual string GetBarLabel(int barIndex)
        {
            float value = GetBarValue(barIndex);
            if (float.IsNaN(value))
            {
                return "no data";
            }

            var res = value.ToString(ValueFormat);
            if (!string.IsNullOrEmpty(ValueFormat) && ValueFormat.StartsWith("P"))
            {
                res = res.Replace("%", "").Trim();
            }

            return res;
        }

        /// <summary>
        /// Draws the horizontal grid lines into a transparent texture the size of the plot. The
        /// texture is reused by resizing it rather than creating a new one on every layout.
        /// </summary>
        private void GenerateGridTexture()
        {
            if (graphRect.width < 1 || graphRect.height < 1)
            {
                return;
            }

            if (gridTexture != null)
            {
                gridTexture.Reinitialize((int)graphRect.width, (int)graphRect.height, TextureFormat.ARGB32, false);
            }
            else
            {
                gridTexture = new Texture2D((int)graphRect.width, (int)graphRect.height, TextureFormat.ARGB32, false);
            }

            // Do fill only on small textures as Apply is so slow.
            int pixelsCount = gridTexture.GetPixels().Length;
            if (pixelsCount > 0 && pixelsCount < 4096 * 4096)
            {
                var pixels = new Color[pixelsCount];
                for (int i = 0; i < pixelsCount; ++i)
                {
                    pixels[i].r = 0;
                    pixels[i].g = 0;
                    pixels[i].b = 0;
                    pixels[i].a = 0;
                }
                gridTexture.SetPixels(pixels, 0);
            }

            for (int i = 0; i < numGridLinesY; ++i)
            {
                // Line i sits at (i + 1) / (lines + 1) of the height. Example: three lines on a
                // 200-pixel texture fall at rows 50, 100 and 150.
                int yLine = gridTexture.height * (i + 1) / (numGridLinesY + 1);
                for (int j = 0; j < gridTexture.width; j++)
                {
                    gridTexture.SetPixel(j, yLine, GridColor);
                    gridTexture.SetPixel(j, yLine, GridColor);
                }
            }

            gridTexture.Apply(false);
        }
    }

    /// <summary>
    /// Bars store AVNN in milliseconds, but values, range and colours work in bpm through the
    /// GetBarValue override, while the label shows both units.
    /// </summary>
    private class AVNNBarGraph : BarGraphComponent
    {
        public static float ConvertMsToBpm(float ms)
        {
            if (float.IsNaN(ms) || Mathf.Approximately(ms, 0))
            {
                return float.NaN;
            }
            // Example: 800 ms gives 60000 / 800 = 75 bpm; NaN or zero milliseconds gives NaN,
            // which is drawn as a "no data" bar.
            return 60000f / ms;
        }
        public static string GetValueLabel(float ms)
        {
            if (float.IsNaN(ms) || Mathf.Approximately(ms, 0))
            {
                return "no data";
            }
            var bpm = ConvertMsToBpm(ms);
            // Example: 800 ms is labelled "75.0 bpm" with "(800 ms)" on the next line.
            return string.Format("{0} bpm\n({1} ms)",
                bpm.ToString("F1"),
                ms.ToString("F0"));
        }

        protected override float GetBarValue(int barIndex)
        {
            return ConvertMsToBpm(bars[barIndex].Value);
        }
        protected override string GetBarLabel(int barIndex)
        {
            return GetValueLabel(bars[barIndex].Value);
        }

        /// <summary>
        /// Widens the bpm range to multiples of 5 with at least 5 below the lowest value. Example:
        /// 62.3..78 becomes floor(57.3 / 5) * 5 = 55 to 80.
        /// </summary>
        protected override Range CalcYAxisRange()
        {
            Range r = base.CalcYAxisRange();
            if (r.Type != RangeType.Empty)
            {
                var min = Mathf.Floor((r.Min - 5) / 5) * 5;
                var max = Mathf.Ceil(r.Max / 5) * 5;
                r = new Range(min, max);
            }
            return r;
        }
    }

    /// <summary>
    /// Yields graphs in display order in three phases: the GraphOrder entries that exist and are
    /// not disabled, then HR graphs not in GraphOrder, then measurement graphs not in GraphOrder,
    /// so no graph appears twice. Each phase keeps its own position, so the next MoveNext continues
    /// where the last one stopped.
    /// </summary>
    private class GraphsEnumerator : IEnumerator<BarGraphComponent>
    {
        private BarGraphComponent[] hrAnalysisGraphs;
        private BarGraphComponent[] graphs;
        private MeasurementsType[] availableMeasurements;
        private IEnumerable<GraphType> disabledGraphs;

        private BarGraphComponent currentGraph = null;
        private int orderedPosition = -1;
        private int hrGraphsPosition = -1;
        private int graphsPosition = -1;

        public GraphsEnumerator(
            BarGraphComponent[] hrAnalysisGraphs,
            BarGraphComponent[] graphs,
            MeasurementsType[] availableMeasurements,
            IEnumerable<GraphType> disabledGraphs)
        {
            this.hrAnalysisGraphs = hrAnalysisGraphs;
            this.graphs = graphs;
            this.availableMeasurements = availableMeasurements;
            this.disabledGraphs = disabledGraphs;

            Reset();
        }

        /// <summary>
        /// Each phase runs only after the one before it is exhausted; entries whose graph is
        /// missing or disabled are skipped without ending the enumeration.
        /// </summary>
        public bool MoveNext()
        {
            currentGraph = null;
            while (++orderedPosition < GraphOrder.Length)
            {
                currentGraph = TryGetOrderedGraph(GraphOrder[orderedPosition]);
                if (currentGraph != null)
                {
                    return true;
                }
            }

            if (hrAnalysisGraphs != null)
            {
                while (++hrGraphsPosition < hrAnalysisGraphs.Length)
                {
                    currentGraph = TryGetHrAnalysisGraph(hrGraphsPosition);
                    if (currentGraph != null)
                    {
                        return true;
                    }
                }
            }

            if (graphs != null && availableMeasurements != null)
            {
                while (++graphsPosition < availableMeasurements.Length)
                {
                    currentGraph = TryGetMeasurementGraph(graphsPosition);
                    if (currentGraph != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private BarGraphComponent TryGetOrderedGraph(GraphType graphType)
        {
            BarGraphComponent graph = null;
            if (!IsGraphsDisabled(graphType))
            {
                if (graphType.hrAnalysisGraph.HasValue && hrAnalysisGraphs != null)
                {
                    // An HR trend in GraphOrder is found by its enum value as an array index; when
                    // there are no HR graphs, the entry yields nothing.
                    graph = hrAnalysisGraphs[(int)graphType.hrAnalysisGraph.Value];
                }
                else if (graphType.measurementGraph.HasValue && graphs != null && availableMeasurements != null)
                {
                    // Finds the position of the requested measurement in availableMeasurements, or
                    // null when it is absent; SingleOrDefault throws if the type is listed twice.
                    // When HR graphs exist Init removes AverageHeartRate, so that GraphOrder entry
                    // finds nothing.
                    var measIndex = availableMeasurements
                        .Select((meas, index) => new { measurement = meas, index = index })
                        .Where(item => item.measurement == graphType.measurementGraph.Value)
                        .Select(item => (int?)item.index)
                        .SingleOrDefault();
                    if (measIndex.HasValue && graphs[measIndex.Value] != null)
                    {
                        graph = graphs[measIndex.Value];
                    }
                }
            }

            return graph;
        }

        private BarGraphComponent TryGetHrAnalysisGraph(int index)
        {
            BarGraphComponent graph = null;

            // Do not add explicitly defined graphs one more time.
            var graphType = new GraphType { hrAnalysisGraph = (HRAnalysisTrend)index };
            // Graphs listed in GraphOrder were already yielded in the first phase, so they are
            // skipped here.
            if (!GraphOrder.Contains(graphType) && !IsGraphsDisabled(graphType))
            {
                graph = hrAnalysisGraphs[index];
            }

            return graph;
        }
        private BarGraphComponent TryGetMeasurementGraph(int index)
        {
            BarGraphComponent graph = null;

            // Do not add explicitly defined graphs one more time.
            var graphType = new GraphType { measurementGraph = availableMeasurements[index] };
            if (!GraphOrder.Contains(graphType) && !IsGraphsDisabled(graphType))
            {
                graph = graphs[index];
            }

            return graph;
        }

        private bool IsGraphsDisabled(GraphType graphType)
        {
            // Matches by value through GraphType equality, so a newly built GraphType with the
            // same trend or measurement counts as disabled.
            return disabledGraphs != null && disabledGraphs.Contains(graphType);
        }

        public void Reset()
        {
            orderedPosition = -1;
            hrGraphsPosition = -1;
            graphsPosition = -1;
            currentGraph = null;
        }

        public void Dispose()
        {
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Throws before the first MoveNext and once the measurement phase has run past the last
        /// graph, which is where a finished enumeration ends.
        /// </summary>
        public BarGraphComponent Current
        {
            get
            {
                if ((hrAnalysisGraphs == null && (graphs == null || availableMeasurements == null)) ||
                    orderedPosition < 0 || graphsPosition >= graphs.Length)
                {
                    throw new InvalidOperationException();
                }

                return currentGraph;
            }
        }
    }

    /// <summary>
    /// A re-enumerable view over the graph arrays: each GetEnumerator starts a new GraphsEnumerator
    /// from the beginning.
    /// </summary>
    private class GraphComponents : IEnumerable<BarGraphComponent>
    {
        private BarGraphComponent[] hrAnalysisGraphs;
        private BarGraphComponent[] graphs;
        private MeasurementsType[] availableMeasurements;
        private IEnumerable<GraphType> disabledGraphs;

        public GraphComponents(
            BarGraphComponent[] hrAnalysisGraphs,
            BarGraphComponent[] graphs,
            MeasurementsType[] availableMeasurements,
            IEnumerable<GraphType> disabledGraphs)
        {
            this.hrAnalysisGraphs = hrAnalysisGraphs;
            this.graphs = graphs;
            this.availableMeasurements = availableMeasurements;
            this.disabledGraphs = disabledGraphs;
        }

        public IEnumerator<BarGraphComponent> GetEnumerator()
        {
            return new GraphsEnumerator(hrAnalysisGraphs, graphs, availableMeasurements, disabledGraphs);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public bool IsEditMode { get; set; }
    public bool SaveSessionChanges(string sessionFileName, float minSessionDuration) { return true; }
    public void RestoreOriginalSession(string sessionFileName) { }
    public void SkipLocalSessionChanges() { }
    public void AddMarker(string markerText) { }

    private Vector2 intrinsicContentSize = Vector2.zero;

    public MMPageBase.Orientation PreferredOrientation
    {
        get { return MMPageBase.Orientation.Portrait; }
    }

    /// <summary>
    /// Forwards the provider to every graph, which reloads fonts and marks each one for relayout;
    /// graphs must already exist from Init.
    /// </summary>
    public FontProvider FontProvider
    {
        set
        {
            for (int i = 0; i < graphs.Length; i++)
            {
                graphs[i].FontProvider = value;
            }
            if (hrAnalysisGraphs != null)
            {
                for (int i = 0; i < hrAnalysisGraphs.Length; i++)
                {
                    hrAnalysisGraphs[i].FontProvider = value;
                }
            }
        }
    }

    public DetailedSingleSessionBarGraphs(bool isPerMarkerGraphs)
    {
        this.IsPerMarkerGraphs = isPerMarkerGraphs;
    }

    /// <summary>
    /// Order matters: the type list is filtered first, HR graphs are created only when the client
    /// is a Pioneer version and spectrum data exists, and graphs is sized from the final list
    /// before InitGraphs fills it. HeartRate never gets its own graph.
    /// </summary>
    public void Init(SessionStats stats, SessionSegments segments, MeasurementsType[] measurementTypes, params PlotGraph.UserNumber[] users)
    {
        this.measurementTypes = measurementTypes.Where(t => t != MeasurementsType.HeartRate).ToArray();

        if (SVClient.instance != null && SVClient.instance.IsPioneerVersion && stats.SpectrumBars != null)
        {
            this.hrAnalysisGraphs = new BarGraphComponent[(int)HRAnalysisTrend.COUNT];
            // With HR graphs present, AverageHeartRate gets no measurement graph.
            this.measurementTypes = this.measurementTypes.Where(t => t != MeasurementsType.AverageHeartRate).ToArray();
        }
        graphs = new BarGraphComponent[this.measurementTypes.Length];
        
        // The camera on this object clears nothing, so it does not paint over what is already on
        // screen; Cleanup destroys the object.
        go = new GameObject("BarGraphs");
        Camera cm = go.AddComponent<Camera>();
        cm.clearFlags = CameraClearFlags.Nothing; // Make graph transparent.
        InitGraphs(stats, segments, users);

        NeedLayout = true;
    }

    public void Cleanup()
    {
        if (go != null)
        {
            GameObject.Destroy(go);
        }
    }

    /// <summary>
    /// Part ids are positions in AllGraphs order, including hidden graphs but not disabled ones, so
    /// they match the ids used by the other part methods. With a null collection only the count is
    /// returned.
    /// </summary>
    public int GetAllParts(ICollection<MMPageBase.Part> parts)
    {
        int count = 0;

        var listOfParts = AllGraphs.Select(
                (graph, index) => new MMPageBase.Part 
                {
                    Id = index,
                    Description = graph.Title != null ? graph.Title.Replace(",\n", ", ") : null
                });
        if (parts != null)
        {
            foreach (var part in listOfParts)
            {
                parts.Add(part);
                count += 1;
            }
        }
        else
        {
            count = listOfParts.Count();
        }
        
        return count;
    }

    /// <summary>
    /// The index is taken before hidden graphs are filtered out, so returned ids stay aligned with
    /// GetAllParts.
    /// </summary>
    public int GetShownParts(ICollection<object> parts)
    {
        int count = 0;

        // Precalculate to items value to avoid making foreach twice.
        var listOfParts = AllGraphs
            .Select((graph, index) => new { index = index, visible = graph.Visible })
            .Where(part => part.visible);
        if (parts != null)
        {
            foreach (var part in listOfParts)
            {
                parts.Add(part.index);
                count += 1;
            }
        }
        else
        {
            count = listOfParts.Count();
        }

        return count;
    }

    /// <summary>
    /// Shows exactly the graphs whose ids are listed and hides all others; ids must be boxed ints.
    /// When no newly shown graph needs a full layout and no layout is pending, the graphs are only
    /// moved using the last window size.
    /// </summary>
    public void SetShownParts(IEnumerable<object> parts)
    {
        foreach (var graphPart in AllGraphs.Select((graph, index) => new { Id = index, graph = graph }))
        {
            graphPart.graph.Visible = parts.Cast<int>().Any(id => graphPart.Id == id);
            if (graphPart.graph.Visible && graphPart.graph.NeedsLayout)
            {
                NeedLayout = true;
            }
        }
        if (!NeedLayout)
        {
            DoLayout(windowSize, true);
        }
    }

    /// <summary>
    /// A part counts as entirely visible only when its graph is shown and both corners of its outer
    /// rectangle lie in the given rect; unknown ids return false.
    /// </summary>
    public bool IsPartEntirelyVisibleInRect(object part, Rect rect)
    {
        var allParts = AllGraphs.Select((graph, index) => new { Id = index, graph = graph });
        int partId = (int)part;
        var graphPart = allParts.Where(p => p.Id == partId).Select(p => p.graph).SingleOrDefault();
        if (graphPart != null && graphPart.Visible)
        {
            return rect.Contains(graphPart.Rect.min) && rect.Contains(graphPart.Rect.max);
        }
        else
        {
            return false;
        }
    }
}
