/*
 * Draws a spectrum as vertical bars, with x as frequency and y as amplitude, reading bins either
 * from a live device channel or from a recorded session through a playback provider and control.
 * Each frame OnGraphUpdate pulls fresh bins into originalData at most every 33 ms and raises the
 * DataRanges flag. ProcessCalcFlags then recomputes the data ranges and y axis, the zoom level and
 * the per-bin RangedValue array, in that order. Any of these raises the Bars layout flag, which
 * OnGraphGUI consumes to build bar rectangles and colours that OnGraphPostRender draws with GL
 * quads. Property setters and GUI controls never recompute directly; they only set calcFlags or
 * layoutFlags, and the next update or GUI pass handles the work.
 */
using TeldeTix.Biofeedback;
using TeldeTix.SessionPlayback;
using TeldeTix.UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SpectralGraph : GraphBase
{
    /// <summary>
    /// Per-bin result of MakeRangedValue. percent is the value's position within the builder data
    /// range, clamped to 0..1. barHeight is the fraction of graph height after vertScale.
    /// bottomPercent and topPercent give where the axis minimum and maximum fall, relative to the
    /// value's distance from the data range minimum. All four go to GetColorsForBar.
    /// </summary>
    protected struct RangedValue
    {
        public float percent;
        public float barHeight;
        public float topPercent;
        public float bottomPercent;
    }


    /// <summary>
    /// Fixed pins y to initialAxisMin/Max. LegacyAuto follows yAxisTotalDataRange, which only
    /// widens between resets. FullAuto widens at once to the current frame's range and shrinks to
    /// it only after the data has stayed inside the axis for 2.5 seconds.
    /// </summary>
    public enum AxisRangeMode {
        Fixed,
        LegacyAuto,
        FullAuto,
    }

    /// <summary>
    /// Modes picked while the auto-range toggle is on. Values are cast straight to AxisRangeMode,
    /// so they must keep the same numbers.
    /// </summary>
    public enum AxisAutoRangeOnMode
    {
        LegacyAuto = (int)AxisRangeMode.LegacyAuto,
        FullAuto = (int)AxisRangeMode.FullAuto,
    }

    /// <summary>
    /// Modes picked while the auto-range toggle is off, cast straight to AxisRangeMode like the
    /// on-set.
    /// </summary>
    public enum AxisAutoRangeOffMode
    {
        Fixed = (int)AxisRangeMode.Fixed,
        LegacyAuto = (int)AxisRangeMode.LegacyAuto,
    }

    /// <summary>
    /// On a real change the total range is reseeded from the current frame, so LegacyAuto restarts
    /// from what is on screen now. Zoom is reset, and the toggle button is synced to Fixed versus
    /// auto. The on/off mode fields are left untouched, so the next toggle press selects from them
    /// again.
    /// </summary>
    public AxisRangeMode YAxisRangeMode
    {
        get { return yAxisRangeMode; }
        set
        {
            if (yAxisRangeMode != value)
            {
                yAxisRangeMode = value;
                yAxisTotalDataRange = yAxisCurrentDataRange;
                yAxisZoomLevel = 0f;
                IsToggleAutoRangeButtonOn = yAxisRangeMode != AxisRangeMode.Fixed;
                YAxisRangeModeApply();
            }
        }
    }

    /// <summary>
    /// Takes effect at once only while the toggle is on; otherwise it is just stored for the next
    /// press handled in OnToggleAutoRangeButtonPressed.
    /// </summary>
    public AxisAutoRangeOnMode YAxisAutoRangeOnMode {
        get { return yAxisAutoRangeOnMode; }
        set
        {
            if (yAxisAutoRangeOnMode != value)
            {
                yAxisAutoRangeOnMode = value;
                if (IsToggleAutoRangeButtonOn)
                {
                    yAxisRangeMode = (AxisRangeMode)yAxisAutoRangeOnMode;
                    yAxisTotalDataRange = yAxisCurrentDataRange;
                    yAxisZoomLevel = 0f;
                    YAxisRangeModeApply();
                }
            }
        }
    }

    /// <summary>
    /// Takes effect at once only while the toggle is off; otherwise it waits for the next toggle
    /// press.
    /// </summary>
    public AxisAutoRangeOffMode YAxisAutoRangeOffMode
    {
        get { return yAxisAutoRangeOffMode; }
        set
        {
            if (yAxisAutoRangeOffMode != value)
            {
                yAxisAutoRangeOffMode = value;
                if (!IsToggleAutoRangeButtonOn)
                {
                    yAxisRangeMode = (AxisRangeMode)yAxisAutoRangeOffMode;
                    yAxisTotalDataRange = yAxisCurrentDataRange;
                    yAxisZoomLevel = 0f;
                    YAxisRangeModeApply();
                }
            }
        }
    }

    public bool HasYAxisControls
    {
        get { return hasYAxisControls; }
        set
        {
            if (hasYAxisControls != value)
            {
                hasYAxisControls = value;
                // FullAuto ignores the zoom bar and scrollbar: CalcYAxisZoomLevel and
                // DrawYAxisControls bail out for it. So switching the controls on or off needs no
                // axis reset in that mode.
                if (yAxisRangeMode != AxisRangeMode.FullAuto)
                {
                    yAxisTotalDataRange = yAxisCurrentDataRange;
                    yAxisZoomLevel = 0f;
                    YAxisRangeModeApply();
                }
            }
        }
    }

    /// <summary>
    /// minimum size for y axis vertical visible range. The default value is NaN which means the axis automatically determine its value based on its precision. 
    /// </summary>
    public float YAxisMinRangeSize {
        get
        {
            // With no explicit size, the smallest visible y span is the reciprocal of
            // GetPowerOfTen for the floored y label precision, so it follows the label precision.
            if (float.IsNaN(yAxisMinRangeSize))
            {
                int powerOfTen = GetPowerOfTen(Mathf.FloorToInt(axisLabelPrecision.y));
                return 1f / powerOfTen;
            }

            return yAxisMinRangeSize;
        }
        set
        {
            // NaN never equals NaN, so a plain comparison cannot be used. The first test catches a
            // switch between NaN and a number; the second compares two real numbers approximately.
            // Assigning NaN over NaN changes nothing.
            if (float.IsNaN(yAxisMinRangeSize) != float.IsNaN(value) || (!float.IsNaN(yAxisMinRangeSize) && !Mathf.Approximately(yAxisMinRangeSize, value)))
            {
                yAxisMinRangeSize = value;
                yAxisTotalDataRange = yAxisCurrentDataRange;
                yAxisZoomLevel = 0f;
                YAxisRangeModeApply();
            }
        }
    }

    public override Vector2 AxisLabelPrecision {
        get
        {
            return base.AxisLabelPrecision;
        }
        set
        {
            base.AxisLabelPrecision = value;
            // Only a derived (NaN) minimum span depends on label precision, so only then does a
            // precision change need the axis reapplied.
            if (float.IsNaN(yAxisMinRangeSize))
            {
                yAxisTotalDataRange = yAxisCurrentDataRange;
                yAxisZoomLevel = 0f;
                YAxisRangeModeApply();
            }
        }
    }

    public sealed override Vector2 AxisMin {
        get
        {
            return base.AxisMin;
        }
        set
        {
            // Callers may always set x. y is taken from the caller only in Fixed mode without
            // controls; otherwise auto-range or the zoom/scroll controls own y and write through
            // base.AxisMin directly.
            Vector2 axisRange = base.AxisMin;
            axisRange.x = value.x;
            if (yAxisRangeMode == AxisRangeMode.Fixed && !hasYAxisControls)
                axisRange.y = value.y;

            base.AxisMin = axisRange;

            // Bar heights are computed against the axis, so any axis change must rebuild the
            // ranged values.
            calcFlags |= CalcFlag.RangedData;
        }
    }

    public sealed override Vector2 AxisMax {
        get
        {
            return base.AxisMax;
        }
        set
        {
            // Same ownership rule as AxisMin: x always follows the caller, y only in Fixed mode
            // without controls.
            Vector2 axisRange = base.AxisMax;
            axisRange.x = value.x;
            if (yAxisRangeMode == AxisRangeMode.Fixed && !hasYAxisControls)
                axisRange.y = value.y;
            
            base.AxisMax = axisRange;
            calcFlags |= CalcFlag.RangedData;
        }
    }


    /// <summary>
    /// Treats overlapping or touching ranges as equal. BinarySearch over the sorted filter list
    /// therefore returns any stored range that intersects the query.
    /// </summary>
    private static readonly IComparer<FrequencyRange> FrequencyRangeComparer = new FrequencyRangeComparerImpl();

    /// <summary>
    /// Closed interval [Start, End]. Empty has Start above End, so the first TryAdd on it sets both
    /// ends.
    /// </summary>
    protected struct FrequencyRange
    {
        public static readonly FrequencyRange Empty = new FrequencyRange {
            Start = float.MaxValue,
            End = float.MinValue,
        };

        public float Start;
        public float End;

        public static FrequencyRange SingleValue(float freq)
        {
            return new FrequencyRange {
                Start = freq,
                End = freq,
            };
        }
        /// <summary>
        /// A single value (Start equal to End) is not empty; only an inverted interval is.
        /// </summary>
        public bool IsEmpty { get { return End < Start; } }

        /// <summary>
        /// Widens the interval to include freq and reports whether either end moved. Example:
        /// Empty.TryAdd(5) sets Start to 5 (below MaxValue) and End to 5 (above MinValue), and
        /// returns true.
        /// </summary>
        public bool TryAdd(float freq)
        {
            bool modified = false;
            if (freq < Start)
            {
                Start = freq;
                modified = true;
            }

            if (freq > End)
            {
                End = freq;
                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Adding both endpoints of a contiguous range covers its whole span. An empty other is
        /// ignored because its inverted ends would otherwise stretch this range.
        /// </summary>
        public bool TryAdd(FrequencyRange other)
        {
            if (other.IsEmpty)
                return false;
            bool modified = TryAdd(other.Start);
            modified |= TryAdd(other.End);
            return modified;
        }
    }


    private class FrequencyRangeComparerImpl : IComparer<FrequencyRange>
    {
        /// <summary>
        /// Example: [1,3] against [3,5] returns 0 because they touch. [1,2] against [3,5] returns
        /// -1, and [6,7] against [3,5] returns 1.
        /// </summary>
        public int Compare(FrequencyRange x, FrequencyRange y)
        {
            if (x.End >= y.Start && x.Start <= y.End)
                return 0;
            if (x.End < y.Start)
                return -1;
            return 1;
        }
    }

    /// <summary>
    /// Only used when preRangedY is set, where stored 0..1 values are scaled into min..max. So only
    /// then does a change require ranges to be recomputed.
    /// </summary>
    public float MeasurementMax {
        get { return measurementMax; }
        set
        {
            if (!Mathf.Approximately(measurementMax, value))
            {
                measurementMax = value;
                if (preRangedY)
                {
                    calcFlags |= CalcFlag.DataRanges;
                }
            }
        }
    }

    /// <summary>
    /// Lower end of the preRangedY scaling; like MeasurementMax, it triggers a range recalculation
    /// only when preRangedY is set.
    /// </summary>
    public float MeasurementMin {
        get { return measurementMin; }
        set
        {
            if (!Mathf.Approximately(measurementMin, value))
            {
                measurementMin = value;
                if (preRangedY)
                {
                    calcFlags |= CalcFlag.DataRanges;
                }
            }
        }
    }


    public string NoDataMessage {
        get { return noDataMessage; }
        set
        {
            // A changed text needs its wrapped size and centred rect recomputed in the next GUI
            // pass.
            if (noDataMessage != value)
            {
                noDataMessage = value;
                layoutFlags |= LayoutFlags.NoDataMessage;
            }
        }
    }

    /// <summary>
    /// convenience property for getting/setting the color of the 'no data' message text.
    /// This just sets/gets the textColor of the style, since the message style can already be 
    /// set independently (a user could theoretically just set the whole style to something new)
    /// </summary>
    public Color NoDataMessageTextColor {
        get { return noDataMessageStyle.normal.textColor; }
        set { noDataMessageStyle.normal.textColor = value; }
    }

    /// <summary>
    /// when enabled, measurement is preRange/scaled before other calculations are done on it
    /// from min -> max to equal 0 -> 1, and then when it comes out when its ready for display
    /// it is scaled from 0 -> 1 to min -> max.
    /// if you prefer to get the measurement w/o scaling to 0 -> 1, set this to true
    /// </summary>
    public bool PreRangedY {
        get { return preRangedY; }
        set
        {
            // Toggling changes how every stored y is read, raw or scaled from 0..1, so all ranges
            // are recomputed.
            if (preRangedY != value)
            {
                calcFlags |= CalcFlag.DataRanges;
                preRangedY = value;
            }
        }
    }

    /// <summary>
    /// Selects the spectral channel read by both the device and the playback path. Nothing is
    /// recalculated here; the next fetch in OnGraphUpdate simply reads the new channel.
    /// </summary>
    public string MeasurementID {
        get { return measurementID; }
        set
        {
            measurementID = value;
        }
    }


    public Color BarColor {
        get { return barColor; }
        set { barColor = value; }
    }

    public Color BarBorderColor {
        get { return barBorderColor; }
        set { barBorderColor = value; }
    }

    public bool ShowBarBorders {
        get { return showBarBorders; }
        set { showBarBorders = value; }
    }

    public float BarSpacing {
        get { return barSpacing; }
        set { barSpacing = value; }
    }

    /// <summary>
    /// When using setting FixedBarCount != 0, Bars eat data points. The higher the bar count,
    /// the more data points each bar uses to determine its height (i.e. 1 bar(fixed count = 1) will use all data points for its
    /// height, 2 bars will use 1/2 the data points for each bar, 4 bars uses 1/4 of the data Points
    /// for each bar)
    /// </summary>
    public int FixedBarCount {
        get { return fixedBarCount; }
        // Zero means one bar per data point; negative input is clamped to zero. Any change
        // rebuilds the bar rectangles and colour arrays.
        set
        {
            if (fixedBarCount != value)
            {
                fixedBarCount = value;
                if (fixedBarCount < 0)
                    fixedBarCount = 0;
                layoutFlags |= LayoutFlags.Bars;
            }
        }
    }

    /// <summary>
    /// AddComponent runs Awake before the dependencies are assigned. OnAfterAwake is therefore
    /// called afterwards so subclasses can use them. pauseOnStart makes Start leave a playback
    /// graph paused unless Resume is called first.
    /// </summary>
    public static T Create<T>(GameObject go, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl) where T : SpectralGraph
    {
        var self = go.AddComponent<T>();
        self.playbackDataProvider = playbackDataProvider;
        self.playbackControl = playbackControl;
        self.pauseOnStart = true;
        self.OnAfterAwake();
        return self;
    }

    /// <summary>
    /// Live mode: only a device is set, so OnGraphUpdate reads its channel instead of playback
    /// data.
    /// </summary>
    public static T Create<T>(GameObject go, IDevice device) where T : SpectralGraph
    {
        var self = go.AddComponent<T>();
        self.device = device;
        self.OnAfterAwake();
        return self;
    }
    
    protected IDevice GenericDevice { get { return device; } }
    protected ISessionPlaybackDataProvider PlaybackDataProvider { get { return playbackDataProvider; } }
    /// <summary>
    /// Starting font size handed to Calc.CalcSize each time the no-data message is measured.
    /// </summary>
    protected const int originalNoDataMessageFontSize = 20;
    /// <summary>
    /// The no-data message box spans this fraction of the graph width and is centred in it.
    /// </summary>
    protected const float noDataMessagePercentWidth = 0.7f;
    protected float barSpacing;
    /// <summary>
    /// One point per bin: x is frequency, y is amplitude, possibly normalised to 0..1 when
    /// preRangedY is set. Whenever it is reallocated, rangedYData is reallocated to the same
    /// length, because both are indexed in parallel.
    /// </summary>
    protected Vector2[] originalData;
    protected RangedValue[] rangedYData;
    /// <summary>
    /// Bar rectangles relative to graphRect, with y measured up from the graph bottom in GL pixel
    /// space. Length is fixedBarCount, or originalData length when that is zero.
    /// </summary>
    protected Rect[] transformedData;
    /// <summary>
    /// Parallel to transformedData. From colours go on the bottom vertices of each quad, To colours
    /// on the top ones.
    /// </summary>
    protected Color[] gradientFromColors;
    protected Color[] gradientToColors;
    protected int fixedBarCount;
    protected Color barColor = new Color(1f, 0.5f, 0f, 1f);
    protected Color barBorderColor = Color.clear;
    protected bool showBarBorders = true;
    protected float vertScale = 1f; //how tall a bar can grow, 0.8 = 80%, 1.0 = 100%
    /// <summary>
    /// Set when Stop ends a live recording; the next Run then calls ResetAll so the old spectrum
    /// does not carry over.
    /// </summary>
    private bool reviewMode = false;
    private IDevice device;
    private ISessionPlaybackDataProvider playbackDataProvider;
    private ISessionPlaybackControl playbackControl;
    /// <summary>
    /// True when the playback lookup had to assume a sample; bars, colours and borders are then
    /// drawn at half alpha.
    /// </summary>
    private bool usingFallbackData = false;
    /// <summary>
    /// Accumulates frame time only while recording, and is compared against updateInterval to
    /// throttle fetches.
    /// </summary>
    private float updateTimer = 0f;
    private bool pauseOnStart;
    /// <summary>
    /// Starts as All so the first GUI pass lays out bars, message and controls.
    /// </summary>
    protected LayoutFlags layoutFlags = LayoutFlags.All;

    protected bool preRangedY = true;
    protected string measurementID = string.Empty;
    protected TeldeTix.UnityEngine.Font originalNoDataMessageFont;
    protected TeldeTix.UnityEngine.GUIStyle noDataMessageStyle = new TeldeTix.UnityEngine.GUIStyle();
    protected int noDataMessageFontSize = originalNoDataMessageFontSize;
    protected Rect noDataMessageRect = new Rect(0, 0, 0, 0);
    protected string noDataMessage = string.Empty;
    protected float measurementMax = 1f;
    protected float measurementMin = 0f;
    /// <summary>
    /// null until the first fetch (or Start in playback mode), true while waiting for data, false
    /// once a frame with data arrives.
    /// </summary>
    protected bool? isNoDataMessageVisible = null;

    /// <summary>
    /// Roughly 30 fetches per second at most.
    /// </summary>
    private const float updateInterval = 0.033f;

    /// <summary>
    /// Min and max of the latest frame's unfiltered y values, in display units, after any
    /// preRangedY scaling.
    /// </summary>
    private LineGraphTraining.DataRange yAxisCurrentDataRange = LineGraphTraining.DataRange.Default;

    /// <summary>
    /// Min and max x of the latest frame, filtered bins included.
    /// </summary>
    private LineGraphTraining.DataRange xAxisCurrentDataRange = LineGraphTraining.DataRange.Default;
    private float yAxisMinRangeSize = float.NaN;

    // Unlike XAxis range, which follows roll, YAxis range works back and forth, either shrinking or extending
    // 'total' is what keeps track of the min/max range established so far.
    private LineGraphTraining.DataRange yAxisTotalDataRange = LineGraphTraining.DataRange.Default;
    /// <summary>
    /// Runs while FullAuto data sits strictly inside the axis. OnGraphUpdate shrinks the axis once
    /// it reaches 2.5 seconds.
    /// </summary>
    private TeldeTix.Diagnostics.StopWatch yAxisFullAutoRangeTimer; // Time from detecting value above max to actually increasing value.
    private bool hasYAxisControls = false;
    /// <summary>
    /// 0 shows the whole reference range; 1 shows only the minimum span. It mirrors the zoom slider
    /// position.
    /// </summary>
    private float yAxisZoomLevel = 0f;
    private Rect yAxisScrollbarRect;
    private Rect yAxisZoombarRect;
    /// <summary>
    /// Kept sorted by AddFilteredFrequencyRange and searched with FrequencyRangeComparer; stays
    /// null until the first range is added.
    /// </summary>
    private List<FrequencyRange> filteredFrequencies;
    /// <summary>
    /// In fixed-bar mode, true averages the points in each bar's span and false takes the tallest
    /// one.
    /// </summary>
    protected bool findAverageAmplitude = true;
    private AxisRangeMode yAxisRangeMode;
    private AxisAutoRangeOnMode yAxisAutoRangeOnMode = AxisAutoRangeOnMode.LegacyAuto;
    private AxisAutoRangeOffMode yAxisAutoRangeOffMode;
    /// <summary>
    /// Pending recalculation bits, consumed in a fixed order by ProcessCalcFlags.
    /// </summary>
    private CalcFlag calcFlags = CalcFlag.None;

    protected override void OnGraphUpdate()
    {
        // The throttled fetch runs only while recording and not paused. Flag processing and the
        // FullAuto check below run every frame, so setter and control changes apply even when the
        // graph is stopped.
        base.OnGraphUpdate();
        
        if (recording)
            updateTimer += Time.deltaTime;

        // If session playback graph already paused, don't needless update and unpause it
        if (updateTimer > updateInterval && !IsPaused && recording)
        {
            // The first fetch shows the message until a frame with data clears
            // isNoDataMessageVisible.
            if (!isNoDataMessageVisible.HasValue)
            {
                isNoDataMessageVisible = true;
                if (!string.IsNullOrEmpty(NoDataMessage))
                    layoutFlags |= LayoutFlags.NoDataMessage;
            }
            
            if (playbackDataProvider != null)
            {
                // Forced so the buffer is re-read at the playback timer's current time, clamped to
                // the recorded span, even when that time has not moved.
                OnPlaybackPositionChange(PlaybackTimer.Time, true);
            }
            else if (GenericDevice != null)
            {
                TeldeTix.Data.ISpectralDataChannel data = GenericDevice.GetSpectralDataChannel(measurementID);
                if (data != null)
                {
                    if (data.BinCount > 0)
                    {
                        isNoDataMessageVisible = false;

                        // Reallocates only when the bin count changes, keeping rangedYData the
                        // same length as originalData.
                        if (originalData == null || originalData.Length != data.BinCount)
                        {
                            originalData = new Vector2[data.BinCount];
                            rangedYData = new RangedValue[originalData.Length];
                        }
                        for (int i = 0; i < data.BinCount; ++i)
                            originalData[i] = data[i].Value;

                        // The range work is deferred to ProcessCalcFlags, which runs later in this
                        // same call.
                        calcFlags |= CalcFlag.DataRanges;
                    }
                    else
                    {
                        originalData = null;
                        rangedYData = null;
                    }
                }
            }

            // Restarts from zero after every fetch attempt, whether or not data arrived.
            updateTimer = 0f; //reset
        }

        ProcessCalcFlags();

        // CalcDataRanges starts this timer when the data is narrower than the axis. A playback
        // jump starts it at 2.5, making this fire at once. YAxisRangeModeApply rewinds and pauses
        // it, so it fires once per wait.
        if (yAxisRangeMode == AxisRangeMode.FullAuto && yAxisFullAutoRangeTimer.Time >= 2.5f)
            YAxisRangeModeApply();
    }

    /// <summary>
    /// Snaps y to the current data range in the auto modes, or to the initial axis in Fixed mode or
    /// when there is no data. It first rewinds the FullAuto timer so a pending shrink is dropped.
    /// </summary>
    private void YAxisRangeModeApply() {
        if (yAxisFullAutoRangeTimer != null)
        {
            yAxisFullAutoRangeTimer.Start(0f);
            yAxisFullAutoRangeTimer.Pause();
        }

        // LegacyAuto also starts from the current range here. The setters that call this copy the
        // current range into the total just before, so the two agree.
        if (yAxisRangeMode != AxisRangeMode.Fixed && !yAxisCurrentDataRange.IsEmpty) {
            float yAxisMin = yAxisCurrentDataRange.Min;
            float yAxisMax = yAxisCurrentDataRange.Max;
            if (yAxisRangeMode == AxisRangeMode.FullAuto)
                TryAdjustYAxisAutoRange(ref yAxisMin, ref yAxisMax);

            float minRangeSize = YAxisMinRangeSize;
            // Example: data 0.2..0.25 with a minimum span of 0.1 lifts the maximum to 0.3. The
            // minimum stays put.
            if (yAxisMax - yAxisMin < minRangeSize)
                yAxisMax = yAxisMin + minRangeSize;

            var axisRange = AxisMin;
            axisRange.y = yAxisMin;
            base.AxisMin = axisRange;

            axisRange = AxisMax;
            axisRange.y = yAxisMax;
            base.AxisMax = axisRange;

            calcFlags |= CalcFlag.RangedData;
        } else {
            float minRangeSize = YAxisMinRangeSize;
            var axisRange = AxisMin;
            axisRange.y = initialAxisMin.y;

            var axisRange2 = AxisMax;
            axisRange2.y = initialAxisMax.y;

            // Plain Fixed without controls keeps the configured span even when it is below the
            // minimum; otherwise the maximum is lifted to reach it.
            if (yAxisRangeMode != AxisRangeMode.Fixed || hasYAxisControls) {
                if (axisRange2.y - axisRange.y < minRangeSize)
                    axisRange2.y = axisRange.y + minRangeSize;
            }

            base.AxisMin = axisRange;
            base.AxisMax = axisRange2;

            calcFlags |= CalcFlag.RangedData;
        }
    }

    public override void Layout(Rect rect)
    {
        base.Layout(rect);
        // A new rect changes every pixel position, so bars, message and control rects are all
        // rebuilt in the next GUI pass.
        layoutFlags |= LayoutFlags.All;
    }

    /// <summary>
    /// Draws each bar of non-zero height as one quad in pixel space with the origin at bottom-left,
    /// shading from the bottom colour up to the top colour. When borders are on it then adds an
    /// outline of four line segments given as vertex pairs. Fallback data halves alpha, and a
    /// disabled GUI tints every colour.
    /// </summary>
    protected override void OnGraphPostRender()
    {
        base.OnGraphPostRender();

        if (visible)
        {
            if (transformedData != null)
            {
                GL.PushMatrix();
                GL.LoadPixelMatrix();

                for (int i = 0; i < transformedData.Length; ++i)
                {
                    Rect tData = transformedData[i];
                    if (tData.height != 0)
                    {
                        GL.Begin(GL.QUADS);
                        Color color2 = gradientToColors[i];
                        if (usingFallbackData)
                            color2.a = 0.5f;
                        
                        if (!guiEnabled)
                            color2 *= disabledGUITintColor;

                        GL.Color(color2);
                        GL.Vertex3(graphRect.x + tData.x, graphRect.y + tData.y + tData.height, 0);
                        GL.Vertex3(graphRect.x + tData.x + tData.width, graphRect.y + tData.y + tData.height, 0);
                        Color color1 = gradientFromColors[i];
                        if (usingFallbackData)
                            color1.a = 0.5f;
                        
                        if (!guiEnabled)
                            color1 *= disabledGUITintColor;

                        GL.Color(color1);
                        GL.Vertex3(graphRect.x + tData.x + tData.width, graphRect.y + tData.y, 0);
                        GL.Vertex3(graphRect.x + tData.x, graphRect.y + tData.y, 0);
                        GL.End();

                        if (showBarBorders)
                        {
                            GL.Begin(GL.LINES);
                            Color color = barBorderColor;
                            if (usingFallbackData)
                                color.a = 0.5f;
                            
                            if (!guiEnabled)
                                color *= disabledGUITintColor;

                            GL.Color(color);
                            GL.Vertex3(graphRect.x + tData.x, graphRect.y + tData.y + tData.height, 0);
                            GL.Vertex3(graphRect.x + tData.x, graphRect.y + tData.y, 0);
                            GL.Vertex3(graphRect.x + tData.x, graphRect.y + tData.y, 0);
                            GL.Vertex3(graphRect.x + tData.x + tData.width, graphRect.y + tData.y, 0);
                            GL.Vertex3(graphRect.x + tData.x + tData.width, graphRect.y + tData.y, 0);
                            GL.Vertex3(graphRect.x + tData.x + tData.width, graphRect.y + tData.y + tData.height, 0);
                            GL.Vertex3(graphRect.x + tData.x + tData.width, graphRect.y + tData.y + tData.height, 0);
                            GL.Vertex3(graphRect.x + tData.x, graphRect.y + tData.y + tData.height, 0);
                            GL.End();
                        }
                    }
                }

                GL.PopMatrix();
            }
        }
    }


    protected override void OnGraphGUI()
    {
        base.OnGraphGUI();

        // Layout runs in the GUI pass because bar rectangles and control rects depend on
        // graphRect, guiGraphRect and the label sizes.
        if (layoutFlags != 0)
            ProcessLayoutFlags();

        bool guiWasEnabled = GUI.enabled;
        // GUI.enabled is turned off only if this graph is disabled while the global flag was on;
        // the check after OnPostGUI restores it in exactly that case.
        if (GUI.enabled && !guiEnabled)
            GUI.enabled = false;
        
        if (visible)
        {
            DrawYAxisControls();

            if (isNoDataMessageVisible.HasValue && isNoDataMessageVisible.Value && (noDataMessageRect.height > 0))
                GUI.Label(noDataMessageRect, noDataMessage, noDataMessageStyle.Internal);
        }

        base.OnPostGUI();

        if (guiWasEnabled && !guiEnabled)
            GUI.enabled = true;
    }


    /// <summary>
    /// Recomputes the frame's x and y ranges, then moves the axis according to the y mode. Bins in
    /// filtered frequencies are left out of the y ranges but still count for x. FullAuto widens the
    /// axis at once but only schedules a shrink. Example: axis 0..10 with data 1..8 changes nothing
    /// and starts the timer, and after 2.5 seconds the axis becomes 1..8.
    /// </summary>
    private void CalcDataRanges()
    {
        if (originalData == null || rangedYData == null) {
            return;
        }

        xAxisCurrentDataRange.Reset();
        yAxisCurrentDataRange.Reset();

        bool newYMaxReceived = false;

        for (int i = 0; i < originalData.Length; i++)
        {
            Vector2 v = originalData[i];

            var value = v.y;
            // Same scaling as MakeRangedValue. Example: min 0, max 50 and stored y 0.4 give 20.
            if (preRangedY)
                value = measurementMin + (measurementMax - measurementMin) * v.y;

            if (!IsFrequencyFiltered(v.x)) {
                yAxisCurrentDataRange.TryAdd(value);

                // The total range feeds LegacyAuto. The flag is set when it widens at either end,
                // and later triggers a zoom-level refresh.
                if (yAxisTotalDataRange.TryAdd(value))
                    newYMaxReceived = true;
            }

            xAxisCurrentDataRange.TryAdd(v.x);
        }

        float? xAxisMinRange = null;
        float? xAxisMaxRange = null;

        if (!xAxisCurrentDataRange.IsEmpty)
        {
            xAxisMinRange = xAxisCurrentDataRange.Min;
            xAxisMaxRange = xAxisCurrentDataRange.Max;
        }
        
        // xAxis range should always be bigger than any measurement because it helps 
        // determine appropriate distribution of x axis labels.
        // This same idea probably works for the y axis, but where we currently use measurementMax, 
        // or measurementMax - measurementMin, there's the possibility of roll off a value slightly greater than
        // either of those numbers and be left out of the range (thus causing bars that go off of the graph).
        if (xAxisMaxRange != null)
            xAxisMaxRange += XAxisLabelInterval;

        // With a zero label interval and a single distinct x, the span would be zero. The x axis
        // is then left unchanged, since BuildTransformedData divides by its length.
        if (xAxisMinRange.HasValue && xAxisMaxRange.HasValue && Mathf.Approximately(xAxisMaxRange.Value - xAxisMinRange.Value, 0)) {
            xAxisMaxRange = null;
            xAxisMinRange = null;
        }

        float? yAxisMinRange = null;
        float? yAxisMaxRange = null;

        if (yAxisRangeMode == AxisRangeMode.FullAuto) {
            if (!yAxisCurrentDataRange.IsEmpty) {
                float yAxisMin = yAxisCurrentDataRange.Min;
                float yAxisMax = yAxisCurrentDataRange.Max;
                TryAdjustYAxisAutoRange(ref yAxisMin, ref yAxisMax);

                yAxisMinRange = yAxisMin;
                yAxisMaxRange = yAxisMax;
            }
        } else if (yAxisRangeMode == AxisRangeMode.LegacyAuto) {
            // With controls on in LegacyAuto, y belongs to the user's zoom and scroll. Only the
            // total range grows, and the zoom level is refreshed below.
            if (!yAxisTotalDataRange.IsEmpty && !hasYAxisControls) {
                yAxisMinRange = yAxisTotalDataRange.Min;
                yAxisMaxRange = yAxisTotalDataRange.Max;
            }
        }

        if (yAxisMinRange.HasValue && yAxisMaxRange.HasValue) {
            float minRangeSize = YAxisMinRangeSize;
            if (yAxisMaxRange.Value - yAxisMinRange.Value < minRangeSize)
                yAxisMaxRange = yAxisMinRange.Value + minRangeSize;
        }

        bool prerequestAutoRangeRecalc = false;

        if (xAxisMinRange.HasValue || (yAxisMinRange.HasValue)) {
            Vector2 axisRange = AxisMin;
            bool axisRangeChanged = false;

            if (xAxisMinRange.HasValue && !Mathf.Approximately(axisRange.x, xAxisMinRange.Value)) {
                axisRange.x = xAxisMinRange.Value;
                axisRangeChanged = true;
            }
            if (yAxisMinRange.HasValue) {
                bool isAutoYAxisRange = yAxisRangeMode == AxisRangeMode.FullAuto;
                // FullAuto lowers the minimum only when data goes below it; higher data just
                // requests a delayed shrink. Other modes set y whenever it differs.
                if ((isAutoYAxisRange && yAxisMinRange.Value < axisRange.y) || (!isAutoYAxisRange && !Mathf.Approximately(axisRange.y, yAxisMinRange.Value))) {
                    axisRange.y = yAxisMinRange.Value;
                    axisRangeChanged = true;
                }
                else if (isAutoYAxisRange && yAxisMinRange.Value > axisRange.y)
                    prerequestAutoRangeRecalc = true;
            }

            if (axisRangeChanged)
                base.AxisMin = axisRange;
        }

        if (xAxisMaxRange.HasValue || yAxisMaxRange.HasValue) {
            Vector2 axisRange = AxisMax;
            bool axisRangeChanged = false;

            if (xAxisMaxRange.HasValue && !Mathf.Approximately(axisRange.x, xAxisMaxRange.Value)) {
                axisRange.x = xAxisMaxRange.Value;
                axisRangeChanged = true;
            }
            if (yAxisMaxRange.HasValue) {
                bool isAutoYAxisRange = yAxisRangeMode == AxisRangeMode.FullAuto;
                if ((isAutoYAxisRange && yAxisMaxRange.Value > axisRange.y) || (!isAutoYAxisRange && !Mathf.Approximately(axisRange.y, yAxisMaxRange.Value))) {
                    axisRange.y = yAxisMaxRange.Value;
                    axisRangeChanged = true;
                }
                else if (isAutoYAxisRange && yAxisMaxRange.Value < axisRange.y)
                    prerequestAutoRangeRecalc = true;
            }

                if (axisRangeChanged)
                    base.AxisMax = axisRange;
            }

        // The timer is started from zero only when it is paused, so consecutive narrower frames
        // let it keep counting toward 2.5 seconds. Any frame that meets or exceeds the axis, or
        // any mode other than FullAuto, rewinds and pauses it.
        if (prerequestAutoRangeRecalc) {
            if (yAxisFullAutoRangeTimer.IsPaused)
                yAxisFullAutoRangeTimer.Start(0f);
        } else {
            if (!yAxisFullAutoRangeTimer.IsPaused) {
                yAxisFullAutoRangeTimer.Start(0f);
                yAxisFullAutoRangeTimer.Pause();
            }
        }

        // The total range grew, so the slider must be recomputed against the larger reference
        // span.
        if (newYMaxReceived && yAxisRangeMode == AxisRangeMode.LegacyAuto && hasYAxisControls)
            calcFlags |= CalcFlag.YAxisZoomLevel;

        calcFlags |= CalcFlag.RangedData;
    }

    /// <summary>
    /// Range against which percent is measured for every bar. FullAuto uses the current range
    /// extended down to the axis minimum. LegacyAuto uses the total range. Fixed uses the initial
    /// axis, widened to the minimum span when controls are on and extended down to the current data
    /// minimum.
    /// </summary>
    private LineGraphTraining.DataRange RangedDataBuilderDataRange {
        get {
            LineGraphTraining.DataRange range = yAxisCurrentDataRange;

            if (yAxisRangeMode == AxisRangeMode.FullAuto)
                range.TryAdd(AxisMin.y);
            else if (yAxisRangeMode == AxisRangeMode.LegacyAuto)
                range = yAxisTotalDataRange;
            else if (yAxisRangeMode == AxisRangeMode.Fixed) {
                range.Reset();
                range.TryAdd(initialAxisMin.y);
                range.TryAdd(initialAxisMax.y);
                if (hasYAxisControls) {
                    float minRangeSize = YAxisMinRangeSize;
                    if (range.Max - range.Min < minRangeSize) {
                        float val = range.Min;
                        range.Reset();
                        range.TryAdd(val);
                        range.TryAdd(val + minRangeSize);
                    }
                }

                range.TryAdd(yAxisCurrentDataRange.Min);
            }

            return range;
        }
    }

    /// <summary>
    /// Stored y values are turned back into display units here, so the float overload always works
    /// in display units.
    /// </summary>
    private RangedValue MakeRangedValue(LineGraphTraining.DataRange dataRange, Vector2 dataPoint) {
        float value = dataPoint.y;
        if (preRangedY) 
            value = measurementMin + (measurementMax - measurementMin) * dataPoint.y;

        return MakeRangedValue(dataRange, value);
    }

    /// <summary>
    /// Example: data range 0..10, axis 2..8, value 5 and vertScale 1 give bottomPercent 0.4,
    /// percent 0.5, barHeight 0.5 and topPercent 1.6. With vertScale 0.8, a value of 8 gives
    /// barHeight 1*0.8+0.1, which is 0.9, so bars stay centred inside the scaled band.
    /// </summary>
    private RangedValue MakeRangedValue(LineGraphTraining.DataRange dataRange, float nonRangedMsrValue) {
        Vector2 yAxis = AxisMin;
        Vector2 yAxisMax = AxisMax;

        // bottomPercent is adjusted to bottom yAxis.min
        var rangedValue = new RangedValue {bottomPercent = (yAxis.y - dataRange.Min) / (nonRangedMsrValue - dataRange.Min)};
        
        rangedValue.percent = Mathf.Clamp01((nonRangedMsrValue - dataRange.Min) / (dataRange.Max - dataRange.Min));
        rangedValue.barHeight = (nonRangedMsrValue - yAxis.y) / (yAxisMax.y - yAxis.y);
        rangedValue.barHeight = Mathf.Clamp01(rangedValue.barHeight);
        rangedValue.barHeight = rangedValue.barHeight * vertScale + (1f - vertScale) / 2f;
        
        // topPercent is adjusted to top yAxis.max
        rangedValue.topPercent = (yAxisMax.y - dataRange.Min) / (nonRangedMsrValue - dataRange.Min);
        // For a value below dataRange.Min both denominators are negative and the ratios swap
        // order; this keeps topPercent at or above bottomPercent.
        if (rangedValue.topPercent < rangedValue.bottomPercent)
            rangedValue.topPercent = rangedValue.bottomPercent;

        return rangedValue;
    }

    private void RebuildRangedData()
    {
        if (originalData == null || rangedYData == null)
            return;
        
        // rangedYData has to be in expected order before this call is made
        layoutFlags |= LayoutFlags.Bars;

        // Every bin uses one range snapshot, so colours stay comparable across bars. The Bars flag
        // set above makes the next GUI pass rebuild the rectangles.
        LineGraphTraining.DataRange dataRange = RangedDataBuilderDataRange;
        for (int i = 0; i < originalData.Length; ++i)
        {
            Vector2 v = originalData[i];
            rangedYData[i] = MakeRangedValue(dataRange, v);
        }
    }

    public override void Stop()
    {
        // While a playback graph is running it cannot be stopped from here; it follows the
        // playback control instead.
        if (playbackDataProvider != null && recording)
        {
            Debug.LogError("Stop method not available for session review mode");
            return;
        }

        updateTimer = 0f;

        // Only stopping a running recording marks review mode; a second Stop leaves the flag as it
        // is.
        if (recording)
            reviewMode = true;
        paused = false; //Reset paused state
        recording = false;

        if (yAxisFullAutoRangeTimer != null) {
            yAxisFullAutoRangeTimer.Start(0f);
            yAxisFullAutoRangeTimer.Pause();
        }
    }

    public override void ResetAll()
    {
        // Blocked for a running playback graph for the same reason as Stop.
        if (playbackDataProvider != null && recording)
        {
            Debug.LogError("ResetAll method not available for session review mode");
            return;
        }

        // Stop runs first so the timers are rewound, and then all data, arrays and ranges are
        // dropped. isNoDataMessageVisible returns to null until the next fetch.
        Stop();
        reviewMode = false;
        base.ResetAll();
        isNoDataMessageVisible = null;
        originalData = null;
        rangedYData = null;
        transformedData = null;
        gradientFromColors = null;
        gradientToColors = null;

        xAxisCurrentDataRange.Reset();
        yAxisCurrentDataRange.Reset();
        yAxisTotalDataRange.Reset();
        yAxisZoomLevel = 0f;
    }

    /// <summary>
    /// The default paints each bar in a solid barColor. Subclasses can use index, x, percent and
    /// the bottom/top ratios to shade a gradient.
    /// </summary>
    protected virtual void GetColorsForBar(int index, float x, float rangedY, float bottomPercent, float topPercent, out Color fromColor, out Color toColor)
    {
        fromColor = barColor;
        toColor = barColor;
    }

    /// <summary>
    /// Fills transformedData and the colour arrays, reallocating them when the bar count changes.
    /// With fixedBarCount set, each bar covers an equal x span and samples the points inside it.
    /// Otherwise there is one bar per point, all sharing the narrowest gap as width.
    /// </summary>
    private void BuildTransformedData()
    {
        if (originalData != null && rangedYData != null) {
            if (transformedData == null) {
                if (fixedBarCount > 0) {
                    transformedData = new Rect[fixedBarCount];
                    gradientFromColors = new Color[fixedBarCount];
                    gradientToColors = new Color[fixedBarCount];
                } else {
                    transformedData = new Rect[originalData.Length];
                    gradientFromColors = new Color[originalData.Length];
                    gradientToColors = new Color[originalData.Length];
                }
            } else {
                if (fixedBarCount > 0 && transformedData.Length != fixedBarCount) {
                    transformedData = new Rect[fixedBarCount];
                    gradientFromColors = new Color[fixedBarCount];
                    gradientToColors = new Color[fixedBarCount];
                } else if (fixedBarCount == 0 && transformedData.Length != originalData.Length) {
                    transformedData = new Rect[originalData.Length];
                    gradientFromColors = new Color[originalData.Length];
                    gradientToColors = new Color[originalData.Length];
                }
            }

            if (fixedBarCount > 0) {
                float axisRangeLength = AxisMax.x - AxisMin.x;
                // Spacing sits at both outer edges and between bars. Example: width 400, spacing
                // 10 and 4 bars give (400-20-30)/4, which is 87.5 px per bar.
                float barWidth = (graphRect.width - barSpacing * 2 - (fixedBarCount - 1) * barSpacing) / fixedBarCount;
                // The pixel width and spacing are converted to axis units, so each bar's x span
                // can be compared with point frequencies.
                float rangedWidth = barWidth / graphRect.width * axisRangeLength;
                float rangedBarSpacing = barSpacing / graphRect.width * axisRangeLength;

                float startingRangeValue = AxisMin.x + rangedBarSpacing;
                
                LineGraphTraining.DataRange dataRange = RangedDataBuilderDataRange;

                for (int tD = 0; tD < fixedBarCount; ++tD) {
                    Rect barRect = new Rect(barSpacing + (barWidth + barSpacing) * tD, 0, barWidth, 0);
                    if (hasYAxisControls) {
                        gradientFromColors[tD] = Color.clear;
                        gradientToColors[tD] = Color.clear;

                        transformedData[tD] = barRect;

                        startingRangeValue += rangedBarSpacing + rangedWidth;
                    } else {
                        // One pass over all points collects the points inside the bar's span and
                        // the nearest points just left and right of it, for interpolation.
                        int aroundLeft = -1;
                        int aroundRight = -1;
                        int inside = -1;

                        RangedValue tempRV = new RangedValue {percent = float.MinValue};
                        float aroundLeftRange = float.MinValue;
                        float aroundRightRange = float.MaxValue;

                        RangedValue averageRV = new RangedValue {percent = 0}; // Actually holds average values for percent
                        int averageSamples = 0;

                        for (int c = 0; c < originalData.Length; ++c) {
                            Vector2 v = originalData[c];
                            if (v.x >= startingRangeValue && v.x <= (startingRangeValue + rangedWidth)) {
                                var value = v.y;
                                if (preRangedY)
                                    value = measurementMin + (measurementMax - measurementMin) * (v.y);

                                if (findAverageAmplitude) {
                                        averageRV.percent += value;
                                        ++averageSamples;
                                }
                                else {
                                    if (tempRV.percent < value) {
                                        tempRV.percent = value;
                                        inside = c;
                                    }
                                }
                            }

                            if (v.x > aroundLeftRange && v.x < startingRangeValue) {
                                aroundLeftRange = v.x;
                                aroundLeft = c;
                            }

                            if (v.x < aroundRightRange && v.x > (startingRangeValue + rangedWidth)) {
                                aroundRightRange = v.x;
                                aroundRight = c;
                            }
                        }

                        // use point interpolation if there's no point inside current range.
                        if (inside < 0 && averageSamples == 0) {
                            // With no point anywhere there is nothing to interpolate, so the bar
                            // is empty and has zero height.
                            if (!(inside < 0 && aroundLeft < 0 && aroundRight < 0)) {
                                Vector2 pointLeft, pointRight;
                                pointLeft = new Vector2();
                                pointRight = new Vector2();
                                // A missing neighbour is replaced by the axis end at y 0. Example:
                                // left point x=4, y=0.2, right point x=8, y=0.6 and bar centre 5
                                // give delta 0.25 and y 0.3.
                                if (aroundLeft < 0)
                                {
                                    aroundLeftRange = AxisMin.x;
                                    pointRight = originalData[aroundRight];
                                }
                                else if (aroundRight < 0)
                                {
                                    pointLeft = originalData[aroundLeft];
                                    aroundRightRange = AxisMax.x;
                                }
                                else
                                {
                                    pointLeft = originalData[aroundLeft];
                                    pointRight = originalData[aroundRight];
                                }
                                float delta = ((startingRangeValue + (rangedWidth / 2.0f)) - aroundLeftRange) / (aroundRightRange - aroundLeftRange);
                                tempRV = MakeRangedValue(dataRange, new Vector2((startingRangeValue + rangedWidth / 2.0f),
                                    ((1f - delta) * pointLeft.y + delta * pointRight.y)));
                            } else {
                                tempRV = new RangedValue();
                            }
                        } else if (inside >= 0) {
                            // Reuses the value RebuildRangedData computed for that bin with the
                            // same data range.
                            tempRV = rangedYData[inside];
                        } else {
                            // The sum was built from display-unit values, so it goes to the float
                            // overload and is not rescaled.
                            tempRV = MakeRangedValue(dataRange, averageRV.percent / averageSamples);
                        }

                        barRect.height = graphRect.height * tempRV.barHeight;
                        transformedData[tD] = barRect;

                        float rangedX = (startingRangeValue + rangedWidth / 2.0f);

                        GetColorsForBar(
                            tD,
                            rangedX,
                            tempRV.percent,
                            tempRV.bottomPercent,
                            tempRV.topPercent,
                            out gradientFromColors[tD],
                            out gradientToColors[tD]
                        );

                        // Bars in filtered frequencies are dimmed to alpha 0.4, overriding
                        // whatever alpha GetColorsForBar returned.
                        if (IsFrequencyFiltered(rangedX))
                        {
                            gradientFromColors[tD].a = 0.4f;
                            gradientToColors[tD].a = 0.4f;
                        }

                        startingRangeValue += rangedBarSpacing + rangedWidth;
                    }
                }
            } else {
                // With x ascending, width is the smallest gap between neighbouring points minus
                // spacing. Example: gaps of 2 on an axis of length 10 with 500 px and spacing 4
                // give 96 px.
                float axisRangeLength = AxisMax.x - AxisMin.x;
                float barWidth = float.MaxValue; //small bars by default
                for (int i = 0; i < originalData.Length - 1; ++i) {
                    Vector2 v = originalData[i];
                    float width = ((originalData[i + 1].x - v.x) / axisRangeLength) * graphRect.width - barSpacing;
                    if (width < barWidth)
                        barWidth = width;
                }

                for (int i = 0; i < originalData.Length; ++i) {
                    Vector2 v = originalData[i];
                    // A bar's left edge sits at its frequency, and the bar extends to the right.
                    Rect temp = new Rect(((v.x - AxisMin.x) / axisRangeLength) * graphRect.width, 0,
                    barWidth, rangedYData[i].barHeight * graphRect.height);

                    GetColorsForBar(
                        i,
                        v.x,
                        rangedYData[i].percent,
                        rangedYData[i].bottomPercent,
                        rangedYData[i].topPercent,
                        out gradientFromColors[i],
                        out gradientToColors[i]
                    );

                    if (IsFrequencyFiltered(v.x))
                    {
                        gradientFromColors[i].a = 0.4f;
                        gradientToColors[i].a = 0.4f;
                    }

                    transformedData[i] = temp;
                }
            }
        }
    }

    /// <summary>
    /// Recalculation requests. ProcessCalcFlags handles them in a fixed order, regardless of bit
    /// value.
    /// </summary>
    [System.Flags]
    private enum CalcFlag {
        None = 0,
        RangedData = 1,
        DataRanges = 2,
        YAxisZoomLevel = 4,
        All = -1,
    }

    /// <summary>
    /// GUI-pass layout requests; All covers the three real bits.
    /// </summary>
    [System.Flags]
    protected enum LayoutFlags
    {
        None = 0,
        Bars = 1,
        NoDataMessage = 2,
        YAxisControls = 4,
        All = Bars | NoDataMessage | YAxisControls,
    }

    protected bool IsLayoutFlagSet(LayoutFlags flag) {
        // True only when every bit of flag is set.
        return (layoutFlags | flag) == layoutFlags;
    }

    protected void ClearLayoutFlag(LayoutFlags flag) {
        layoutFlags &= ~flag;
    }

    /// <summary>
    /// Order matters. Data ranges move the axis, zoom reads the axis, and ranged data reads both.
    /// Each flag is cleared before its step, so bits a step raises for later steps, such as
    /// RangedData from CalcDataRanges, are handled in this same call.
    /// </summary>
    private void ProcessCalcFlags() {
        if ((calcFlags | CalcFlag.DataRanges) == calcFlags) {
            calcFlags &= ~CalcFlag.DataRanges;
            CalcDataRanges();
        }

        if ((calcFlags | CalcFlag.YAxisZoomLevel) == calcFlags) {
            calcFlags &= ~CalcFlag.YAxisZoomLevel;
            CalcYAxisZoomLevel();
        }

        if ((calcFlags | CalcFlag.RangedData) == calcFlags) {
            calcFlags &= ~CalcFlag.RangedData;
            RebuildRangedData();
        }
    }

    protected void ProcessLayoutFlags()
    {
        // The no-data message is laid out after the bars and before the controls; each flag is
        // cleared only after its step has run.
        if (IsLayoutFlagSet(LayoutFlags.Bars))
        {
            BuildTransformedData();
            ClearLayoutFlag(LayoutFlags.Bars);
        }

        if (IsLayoutFlagSet(LayoutFlags.NoDataMessage))
        {
            LayoutNoDataMessage();
            ClearLayoutFlag(LayoutFlags.NoDataMessage);
        }

        if (IsLayoutFlagSet(LayoutFlags.YAxisControls)) {
            LayoutYAxisControls();
            ClearLayoutFlag(LayoutFlags.YAxisControls);
        }
    }

    protected override void OnAwake()
    {
        base.OnAwake();

        // The FullAuto timer starts paused and runs only when CalcDataRanges detects data narrower
        // than the axis.
        yAxisFullAutoRangeTimer = new TeldeTix.Diagnostics.StopWatch();
        yAxisFullAutoRangeTimer.Pause();

        // x collapses to 0..0 until the first data frame sets it from the bins.
        var axisRange = AxisMin;
        axisRange.x = 0f;
        base.AxisMin = axisRange;

        axisRange = AxisMax;
        axisRange.x = 0f;
        base.AxisMax = axisRange;

        hasInitialAxisMax = false;
        hasInitialAxisMin = false;
        noDataMessageStyle.normal.textColor = Color.white;
        noDataMessageFontSize = originalNoDataMessageFontSize;
        noDataMessageStyle.font = Calc.DefaultFontProvider.GetFont(noDataMessageFontSize);
        originalNoDataMessageFont = noDataMessageStyle.font;
        noDataMessageStyle.wordWrap = true;
        noDataMessageStyle.alignment = TextAnchor.MiddleCenter;
    }

    /// <summary>
    /// Centres a box 70% of the graph width. Its height comes from Calc.CalcSize, which also writes
    /// the chosen font size into noDataMessageFontSize. An empty message gets zero height, and
    /// OnGraphGUI skips drawing it.
    /// </summary>
    protected void LayoutNoDataMessage()
    {
        if (isNoDataMessageVisible.HasValue && isNoDataMessageVisible.Value)
        {
            if(string.IsNullOrEmpty(noDataMessage))
            {
                noDataMessageRect.height = 0f;
                return;
            }
            
            noDataMessageRect = guiGraphRect;
            noDataMessageRect.width *= noDataMessagePercentWidth;
            // The font is reset to the one captured in OnAwake before every measurement.
            noDataMessageStyle.font = originalNoDataMessageFont;
		        noDataMessageRect.height = Calc.CalcSize(noDataMessageStyle, noDataMessage, new Vector2(noDataMessageRect.width, noDataMessageRect.height), originalNoDataMessageFontSize, out noDataMessageFontSize).y;
            noDataMessageRect.x = guiGraphRect.x + guiGraphRect.width / 2 - noDataMessageRect.width / 2;
            noDataMessageRect.y = guiGraphRect.y + guiGraphRect.height / 2 - noDataMessageRect.height / 2;
        }
    }

    /// <summary>
    /// Will NOT continue if run is called when in review mode
    /// </summary>
    /// <param name="xAxisOffset">ignored for spectral graph</param>
    public override bool Run(float xAxisOffset = 0)
    {
        // A playback graph calls Run from its own Start, so an earlier external Run is refused.
        // After a live Stop, review data is cleared before recording again, and the x offset is
        // always passed as 0.
        if (!BehaviourStarted && playbackDataProvider != null)
        {
            Debug.LogError("Run method not available for session review mode");
            return false;
        }

        if (!recording && reviewMode)
            ResetAll();

        return base.Run(0);
    }


    protected sealed override void OnToggleAutoRangeButtonPressed()
    {
        base.OnToggleAutoRangeButtonPressed();

        // The mode is taken from the on or off subset, whichever matches the button state after
        // the base class has handled the press.
        yAxisRangeMode = IsToggleAutoRangeButtonOn ? (AxisRangeMode)yAxisAutoRangeOnMode : (AxisRangeMode)yAxisAutoRangeOffMode;
        yAxisTotalDataRange = yAxisCurrentDataRange;
        yAxisZoomLevel = 0f;
        YAxisRangeModeApply();
    }

    /// <summary>
    /// Returns the point of nearest time stamp in a spectral data channel.
    /// If the time stamp is out side the data channel, att his function will 
    /// try to find out a point by assuming new data.
    /// </summary>
    /// <param name="playbackDataProvider">A session playback data provider</param>
    /// <param name="measurementId">The spectral data channel to search in</param>
    /// <param name="timeStamp">The time stamp to be aligned</param>
    /// <param name="value">The container for output</param>
    /// <param name="fallbackValueReturned">true if the point was found by assumption, false otherwise</param>
    /// <returns>number of item returned</returns>
    private static int GetSpectralDataChannelValue<T>(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp, T value, out bool fallbackValueReturned) where T : class, ICollection<Vector2>
    {
        fallbackValueReturned = false;

        ISpectralDataChannel dataChannel = playbackDataProvider.GetSpectralDataChannel(measurementId);
        if (dataChannel == null)
            return 0;

        IndexRangeComplex rangeComplex = dataChannel.GetIndexRangeComplex(timeStamp);
        if (rangeComplex.IsEmpty)
            return 0;

        float outTimeStamp;
        // A center range unbounded on the left uses its End index and counts as an assumed value.
        if (rangeComplex.Center.IsLeftUnbounded) {
            fallbackValueReturned = true;
            return dataChannel.GetValue(rangeComplex.Center.End, out outTimeStamp, value);
        }

        float outTimeStamp2;
        // A center range unbounded on the right uses its Start index and is not flagged as
        // assumed.
        if (rangeComplex.Center.IsRightUnbounded)
            return dataChannel.GetValue(rangeComplex.Center.Start, out outTimeStamp2, value);

        // For a gap without data, the next range's start is preferred and flagged as assumed;
        // otherwise the previous range's end is used; with neither, nothing is returned.
        if (rangeComplex.Center.NoData) {
            float outTimeStamp3;
            if (!rangeComplex.Right.IsEmpty) {
                fallbackValueReturned = true;
                return dataChannel.GetValue(rangeComplex.Right.Start, out outTimeStamp3, value);
            }
            else if (!rangeComplex.Left.IsEmpty)
                return dataChannel.GetValue(rangeComplex.Left.End, out outTimeStamp3, value);
            else
                return 0;
        }

        float outTimeStamp4;
        if (rangeComplex.Center.Start == rangeComplex.Center.End)
            return dataChannel.GetValue(rangeComplex.Center.Start, out outTimeStamp4, value);

        // Passing null only probes each candidate for its time stamp, and the nearer one is then
        // fetched into value. Ties go to End. Example: 1.04 between 1.0 and 1.1 picks Start.
        float startTimeStamp;
        int startCount = dataChannel.GetValue<T>(rangeComplex.Center.Start, out startTimeStamp, null);
        float endTimeStamp;
        int endCount = dataChannel.GetValue<T>(rangeComplex.Center.End, out endTimeStamp, null);
        if (startCount != 0 && endCount != 0)
        {
            if (Mathf.Abs(timeStamp - startTimeStamp) < Mathf.Abs(endTimeStamp - timeStamp))
                return dataChannel.GetValue(rangeComplex.Center.Start, out startTimeStamp, value);
            else
                return dataChannel.GetValue(rangeComplex.Center.End, out endTimeStamp, value);
        }
        else if (startCount != 0)
            return dataChannel.GetValue(rangeComplex.Center.Start, out startTimeStamp, value);
        else
            return dataChannel.GetValue(rangeComplex.Center.End, out endTimeStamp, value);
    }

    private static int GetSpectralDataChannelValue<T>(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp, T value) where T : class, ICollection<Vector2>
    {
        // Same lookup with the assumed-value flag discarded.
        bool stub;
        return GetSpectralDataChannelValue(playbackDataProvider, measurementId, timeStamp, value, out stub);
    }

    /// <summary>
    /// Returns the point of nearest time stamp in a spectral data channel.
    /// Unlike the overloaded function, this method will not return the nearest point,
    /// if the time stamps is outside of the data channel.
    /// </summary>
    /// <param name="playbackDataProvider">A session playback data provider</param>
    /// <param name="measurementId">The spectral data channel to search in</param>
    /// <param name="timeStamp">The time stamp to be aligned</param>
    /// <param name="value">The container for output</param>
    /// <returns>number of item returned, 0 if nothing or timeStamp is out of the range of the channel.</returns>
    public static int GetSpectralDataChannelValueStrict<T>(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp, T value) where T : class, ICollection<Vector2>
    {
        // Resolves the channel and defers to the channel overload; a missing channel yields 0.
        return GetSpectralDataChannelValueStrict(playbackDataProvider.GetSpectralDataChannel(measurementId), timeStamp, value);
    }

    /// <summary>
    /// Returns the point of nearest time stamp in a spectral data channel.
    /// Unlike the overloaded function, this method will not return the nearest point,
    /// if the time stamps is outside of the data channel.
    /// </summary>
    /// <param name="dataChannel">The spectral data channel to search in</param>
    /// <param name="timeStamp">The time stamp to be aligned</param>
    /// <param name="value">The container for output</param>
    /// <returns>number of item returned, 0 if nothing or timeStamp is out of the range of the channel.</returns>
    public static int GetSpectralDataChannelValueStrict<T>(ISpectralDataChannel dataChannel, float timeStamp, T value) where T : class, ICollection<Vector2>
    {
        if (dataChannel == null)
            return 0;

        IndexRangeComplex rangeComplex = dataChannel.GetIndexRangeComplex(timeStamp);
        // Any center range open on either side is rejected, so time stamps outside the recording
        // return nothing instead of a nearby sample.
        if (rangeComplex.IsEmpty || !rangeComplex.Center.IsBounded)
            return 0;

        float outTimeStamp;
        if (rangeComplex.Center.Start == rangeComplex.Center.End)
            return dataChannel.GetValue(rangeComplex.Center.Start, out outTimeStamp, value);

        float startTimeStamp;
        int startCount = dataChannel.GetValue<T>(rangeComplex.Center.Start, out startTimeStamp, null);
        float endTimeStamp;
        int endCount = dataChannel.GetValue<T>(rangeComplex.Center.End, out endTimeStamp, null);
        if (startCount != 0 && endCount != 0)
        {
            if (Mathf.Abs(timeStamp - startTimeStamp) < Mathf.Abs(endTimeStamp - timeStamp))
                return dataChannel.GetValue(rangeComplex.Center.Start, out startTimeStamp, value);
            else
                return dataChannel.GetValue(rangeComplex.Center.End, out endTimeStamp, value);
        }
        else if (startCount != 0)
            return dataChannel.GetValue(rangeComplex.Center.Start, out startTimeStamp, value);
        else
            return dataChannel.GetValue(rangeComplex.Center.End, out endTimeStamp, value);
    }
    

    /// <summary>
    /// Set by Start. Run, Pause and Resume use it to tell calls made before Start in playback mode.
    /// </summary>
    protected bool BehaviourStarted { get; private set; }


    private void Start()
    {
        BehaviourStarted = true;

        // Live mode needs a device; playback mode needs both a provider and a control.
        if (device == null && (playbackDataProvider == null || playbackControl == null))
            Debug.LogError(gameObject.name + " spectral graph initialization error");

        if (playbackDataProvider != null)
        {
            isNoDataMessageVisible = true;
            // The playback buffer exists only from here on, so playback reads must wait until
            // Start has run.
            playbackDataBuffer = new List<Vector2>();
        }

        if (playbackControl != null)
        {
            // Loads the frame at the control's current position before subscribing, so the first
            // draw matches the playback position.
            OnPlaybackPositionChange(playbackControl.PlaybackPosition, true);
            playbackControl.PlaybackPositionChanged += OnPlaybackPositionChange;
            playbackControl.PauseStateChanged += OnPlaybackPauseStateChange;
        }

        if (playbackDataProvider != null)
        {
            // All playback graphs have been re-written to use the timer in IsPaused.
            // So, keep playbackTimer running, even if the graph is paused.
            // and resume it if pause was requested before Start() has been run.
            Run();
            if (pauseOnStart)
            {
                Pause();
            }
            else
            {
                if (playbackControl == null || !playbackControl.IsPlaybackPaused)
                    PlaybackTimer.Resume();
            }
        }
    }
    
    private TeldeTix.Diagnostics.StopWatch playbackTimer;
    /// <summary>
    /// Created lazily and paused. Its Time is the session time at which playback frames are read.
    /// </summary>
    private TeldeTix.Diagnostics.StopWatch PlaybackTimer {
        get
        {
            if (playbackTimer == null) {
                playbackTimer = new TeldeTix.Diagnostics.StopWatch();
                playbackTimer.Pause();
            }

            return playbackTimer;
        }
    }

    /// <summary>
    /// Reused for every playback read. It is cleared before each lookup, then copied into
    /// originalData.
    /// </summary>
    List<Vector2> playbackDataBuffer;

    // Returns whether playback data was updated
    private bool OnPlaybackPositionChange(float currentTime, bool force = false)
    {
        if (playbackDataProvider.TimeStamps.Count == 0)
            return false;

        var firstPoint = playbackDataProvider.TimeStamps[0];
        if (currentTime < firstPoint)
            currentTime = firstPoint;

        var lastPoint = playbackDataProvider.TimeStamps[playbackDataProvider.TimeStamps.Count - 1];
        if (currentTime > lastPoint)
            currentTime = lastPoint;

        if(force || !Mathf.Approximately(currentTime, PlaybackTimer.Time))
        {
            bool paused = PlaybackTimer.IsPaused;
            PlaybackTimer.Start(currentTime);
            if (paused) PlaybackTimer.Pause();
            return OnPlaybackPositionChange();
        }
        return false;
    }

    // Returns whether playback data was updated
    private bool OnPlaybackPositionChange()
    {
        // An empty result drops the data so the calc steps return early, and marks it as assumed.
        playbackDataBuffer.Clear();
        GetSpectralDataChannelValue(playbackDataProvider, measurementID, PlaybackTimer.Time, playbackDataBuffer, out usingFallbackData);

        if (playbackDataBuffer.Count == 0)
        {
            originalData = null;
            rangedYData = null;
            usingFallbackData = true;
            return false;
        }

        isNoDataMessageVisible = false;

        if (originalData == null || originalData.Length != playbackDataBuffer.Count)
        {
            originalData = new Vector2[playbackDataBuffer.Count];
            rangedYData = new RangedValue[originalData.Length];
        }

        for (int i = 0; i < playbackDataBuffer.Count; ++i)
            originalData[i] = playbackDataBuffer[i];

        // Range and bar work is deferred to the next ProcessCalcFlags.
        calcFlags |= CalcFlag.DataRanges;

        return true;
    }

    private void OnPlaybackPositionChange(ISessionPlaybackControl playbackControl)
    {
        // Starting the timer at 2.5 makes the next OnGraphUpdate snap a FullAuto axis straight to
        // the new frame, instead of waiting for the shrink delay.
        if (OnPlaybackPositionChange(playbackControl.PlaybackPosition) && yAxisRangeMode == AxisRangeMode.FullAuto) {
            yAxisFullAutoRangeTimer.Start(2.5f);
        }
    }

    private void OnPlaybackPauseStateChange(ISessionPlaybackControl playbackControl)
    {
        // Playback resumes the timer only if the graph itself is not paused as well.
        if (playbackControl.IsPlaybackPaused)
            PlaybackTimer.Pause();
        else if (!paused)
            PlaybackTimer.Resume();
    }

    protected virtual void OnDestroy()
    {
        // Unsubscribes, so the control no longer calls into a destroyed component.
        if (playbackControl != null)
        {
            playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
            playbackControl.PauseStateChanged -= OnPlaybackPauseStateChange;
        }
    }

    /// <summary>
    /// Paused if either the graph or its playback control is paused.
    /// </summary>
    public override bool IsPaused { get { return paused || (playbackControl != null && playbackControl.IsPlaybackPaused); } }

    public override bool Pause()
    {
        // Before Start, a playback pause request is stored in pauseOnStart, which Start then
        // applies.
        if (!BehaviourStarted && playbackDataProvider != null)
            pauseOnStart = true;

        if (!base.Pause())
            return false;

        // The playback timer is paused only when the base class accepted the pause.
        if (playbackDataProvider != null)
            PlaybackTimer.Pause();

        return true;
    }

    public override bool Resume()
    {
        // Before Start, a playback resume clears pauseOnStart so Start leaves the timer running.
        if (!BehaviourStarted && playbackDataProvider != null)
            pauseOnStart = false;

        if (!base.Resume())
            return false;

        if (playbackDataProvider != null)
        {
            // The timer resumes only if the playback control is not paused too.
            if (playbackControl == null || !playbackControl.IsPlaybackPaused)
                PlaybackTimer.Resume();
        }

        return true;
    }

    /// <summary>
    /// Lets a subclass adjust the FullAuto bounds before the minimum span is enforced; the base
    /// leaves them unchanged.
    /// </summary>
    protected virtual void TryAdjustYAxisAutoRange(ref float yAxisMin, ref float yAxisMax) { }

    /// <summary>
    /// Maps the current visible span onto the slider. Example: reference range 0..10, minimum span
    /// 1 and visible span 5.5 give InverseLerp 0.5, so zoom is 0.5. Without controls, or in
    /// FullAuto, the level is 0.
    /// </summary>
    private void CalcYAxisZoomLevel() {
        if (!hasYAxisControls || yAxisRangeMode == AxisRangeMode.FullAuto) {
            yAxisZoomLevel = 0f;
        } else {
            LineGraphTraining.DataRange yAxisTotalDataRange = this.yAxisTotalDataRange;
            if (yAxisRangeMode == AxisRangeMode.Fixed || this.yAxisTotalDataRange.IsEmpty) {
                yAxisTotalDataRange.Reset();
                yAxisTotalDataRange.TryAdd(initialAxisMin.y);
                yAxisTotalDataRange.TryAdd(initialAxisMax.y);
            }

            float minRangeSize = YAxisMinRangeSize;
            float range = yAxisTotalDataRange.Max - yAxisTotalDataRange.Min;
            if (range < minRangeSize)
                range = minRangeSize;

            Vector2 axisRange = AxisMin;
            float curAxisRange = AxisMax.y - axisRange.y;
            yAxisZoomLevel = 1f - Mathf.InverseLerp(minRangeSize, range, curAxisRange);
        }
    }

    /// <summary>
    /// Draws the zoom slider and the scrollbar and writes any user change straight to the y axis.
    /// The reference range is the total range, or the initial axis in Fixed mode or when no data
    /// exists, widened to the minimum span.
    /// </summary>
    private void DrawYAxisControls() {
        if (!hasYAxisControls || yAxisRangeMode == AxisRangeMode.FullAuto)
            return;

        float minRangeSize = YAxisMinRangeSize;
        LineGraphTraining.DataRange yAxisTotalDataRange = this.yAxisTotalDataRange;
        if (yAxisRangeMode == AxisRangeMode.Fixed || this.yAxisTotalDataRange.IsEmpty) {
            yAxisTotalDataRange.Reset();
            yAxisTotalDataRange.TryAdd(initialAxisMin.y);
            yAxisTotalDataRange.TryAdd(initialAxisMax.y);
        }

        if (yAxisTotalDataRange.Max - yAxisTotalDataRange.Min < minRangeSize) // Expand total data range to allow for expected min size range for the current axis range
        {
            float val = yAxisTotalDataRange.Min;
            yAxisTotalDataRange.Reset();
            yAxisTotalDataRange.TryAdd(val);
            yAxisTotalDataRange.TryAdd(val + minRangeSize);
        }

        var axisRange = AxisMin;
        var axisRangeMax = AxisMax;
        float curAxisRange = axisRangeMax.y - axisRange.y;
        Color? oldBackColor = null;

        // The translucent background is used for repaint and whenever the pointer is off the
        // control. oldBackColor holds the colour to restore.
        if (Event.current.type == EventType.Repaint || !yAxisZoombarRect.Contains(Event.current.mousePosition))
        {
            oldBackColor = GUI.backgroundColor;
            GUI.backgroundColor = new Color(1f, 1f, 1f, 0.6f);
        }

        bool rangeChanged = false;
        // Top of the slider is 1, fully zoomed in, and bottom is 0.
        float newYAxisZoomLevel = GUI.VerticalSlider(yAxisZoombarRect, yAxisZoomLevel, 1f, 0f);
        if (!Mathf.Approximately(yAxisZoomLevel, newYAxisZoomLevel)) {
            yAxisZoomLevel = newYAxisZoomLevel;
            float range = yAxisTotalDataRange.Max - yAxisTotalDataRange.Min;
            // Example: reference 0..10, minimum span 1 and zoom 0.5 give a span of 5.5. An axis
            // minimum of 6 would overshoot 10, so it becomes 4.5 and the maximum 10.
            curAxisRange = Mathf.Lerp(minRangeSize, range, 1f - yAxisZoomLevel);
            if ((axisRange.y + curAxisRange) > yAxisTotalDataRange.Max)
                axisRange.y = yAxisTotalDataRange.Max - curAxisRange;
            
            axisRangeMax.y = axisRange.y + curAxisRange;
            rangeChanged = true;
        }

        if (Event.current.type == EventType.Repaint || !yAxisScrollbarRect.Contains(Event.current.mousePosition)) {
            if (oldBackColor == null) {
                oldBackColor = GUI.backgroundColor;
                GUI.backgroundColor = new Color(1f, 1f, 1f, 0.6f);
            }
        } else {
            if (oldBackColor != null) {
                GUI.backgroundColor = oldBackColor.Value;
                oldBackColor = null;
            }
        }

        // Value is the axis minimum and thumb size is the visible span. The top end is the
        // reference maximum and the bottom end the reference minimum.
        float newAxisRange = GUI.VerticalScrollbar(yAxisScrollbarRect, axisRange.y, curAxisRange, yAxisTotalDataRange.Max, yAxisTotalDataRange.Min);

        if (oldBackColor != null)
            GUI.backgroundColor = oldBackColor.Value;

        if (!Mathf.Approximately(axisRange.y, newAxisRange)) {
            rangeChanged = true;
            axisRange.y = newAxisRange;
            axisRangeMax.y = axisRange.y + curAxisRange;
        }

        if (rangeChanged) {
            // Written through base because the public setters ignore y outside Fixed mode without
            // controls.
            base.AxisMin = axisRange;
            base.AxisMax = axisRangeMax;
            calcFlags |= CalcFlag.RangedData;
        }
    }

    /// <summary>
    /// Stacks both controls in one column near the right edge, separated by 10 px margins. The
    /// slider takes the top 30% of the usable height and the scrollbar the rest. Example:
    /// guiGraphRect y 0, height 300 and x label height 20 put the bottom at 280. The slider is then
    /// 81 tall at y 10, and the scrollbar 179 tall at y 101.
    /// </summary>
    private void LayoutYAxisControls() {
        float marginBetweenScrollbarAndElement = 10f;
        float yAxisZoombarPercentRange = 0.3f;

        float yAxisZoombarBottomRange = (guiGraphRect.y + guiGraphRect.height) - marginBetweenScrollbarAndElement - xAxisMaxLabelSize.y / 2f;
        float yAxisZoombarRange = yAxisZoombarBottomRange - (guiGraphRect.y + marginBetweenScrollbarAndElement);

        yAxisZoombarRect.height = yAxisZoombarPercentRange * yAxisZoombarRange;
        yAxisZoombarRect.width = GUI.skin.verticalSlider.fixedWidth;

        float maxScrollbarWidth = Mathf.Max(GUI.skin.verticalScrollbar.fixedWidth, yAxisZoombarRect.width);
        yAxisZoombarRect.x = (graphRect.x + graphRect.width) - yAxisMaxLabelSize.x / 2f - marginBetweenScrollbarAndElement - (maxScrollbarWidth / 2f) -
            (yAxisZoombarRect.width / 2f);

        yAxisZoombarRect.y = guiGraphRect.y + marginBetweenScrollbarAndElement;

        yAxisScrollbarRect.width = GUI.skin.verticalScrollbar.fixedWidth;
        yAxisScrollbarRect.x = (graphRect.x + graphRect.width) - yAxisMaxLabelSize.x / 2f - marginBetweenScrollbarAndElement - (maxScrollbarWidth / 2f) - (yAxisScrollbarRect.width / 2f);
        yAxisScrollbarRect.height = (yAxisZoombarBottomRange) - (yAxisZoombarRect.y + yAxisZoombarRect.height + marginBetweenScrollbarAndElement);
        yAxisScrollbarRect.y = yAxisZoombarBottomRange - yAxisScrollbarRect.height;
    }

    public override Vector2 FrameOrigin {
        get { return base.FrameOrigin; }
        set {
            // Keeps each control's x offset from the old frame. y is converted through
            // Screen.height minus y minus height before the new origin is added.
            yAxisScrollbarRect.x = value.x + (yAxisScrollbarRect.x - frame.x);
            yAxisScrollbarRect.y = value.y + (Screen.height - yAxisScrollbarRect.y - yAxisScrollbarRect.height - frame.y);

            yAxisZoombarRect.x = value.x + (yAxisZoombarRect.x - frame.x);
            yAxisZoombarRect.y = value.y + (Screen.height - yAxisZoombarRect.y - yAxisZoombarRect.height - frame.y);

            base.FrameOrigin = value;
        }
    }

    /// <summary>
    /// Keeps the list sorted. An overlapping range merges into the entry BinarySearch found;
    /// otherwise the new range is inserted at the complement index. Example: [[8,12]] plus [10,14]
    /// gives [[8,14]], and then [20,25] is inserted at index 1. Any change requests a range
    /// recalculation so filtered bins leave the y range.
    /// </summary>
    protected void AddFilteredFrequencyRange(FrequencyRange freqRange) {
        if (freqRange.IsEmpty)
            return;

        if (filteredFrequencies == null) {
            filteredFrequencies = new List<FrequencyRange>();
            filteredFrequencies.Add(freqRange);

            calcFlags |= CalcFlag.DataRanges;

            return;
        }

        int idx = filteredFrequencies.BinarySearch(freqRange, FrequencyRangeComparer);
        if (idx >= 0) {
            FrequencyRange reg = filteredFrequencies[idx];
            if (reg.TryAdd(freqRange)) {
                filteredFrequencies[idx] = reg;
                calcFlags |= CalcFlag.DataRanges;
            }
        } else {
            idx = ~idx;
            filteredFrequencies.Insert(idx, freqRange);
            calcFlags |= CalcFlag.DataRanges;
        }
    }

    protected bool IsFrequencyRangeFiltered(FrequencyRange freqRange) {
        // True when the query overlaps or touches any stored range; with no list yet, nothing is
        // filtered.
        return filteredFrequencies != null && filteredFrequencies.BinarySearch(freqRange, FrequencyRangeComparer) >= 0;
    }

    protected bool IsFrequencyFiltered(float freq) {
        // A single frequency is the interval [f,f], so values on a stored boundary count as
        // filtered.
        return IsFrequencyRangeFiltered(FrequencyRange.SingleValue(freq));
    }

    protected void ClearFilteredFrequencyRanges() {
        // Clearing an already empty list triggers no recalculation.
        if (filteredFrequencies != null && filteredFrequencies.Count != 0)
        {
            filteredFrequencies.Clear();
            calcFlags |= CalcFlag.DataRanges;
        }
    }

    /// <summary>
    /// Called by Create after the device or playback dependencies are assigned; the base does
    /// nothing.
    /// </summary>
    protected virtual void OnAfterAwake()
    {
    }
}
