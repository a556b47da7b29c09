/*
 * Plots one line per measurement against a time x axis. In live mode the data comes from an
 * IDevice, either sampled on a timer or pushed as urgent readings through SVClient; in playback
 * mode it comes from an ISessionPlaybackDataProvider, which loads every point in Start and draws a
 * playback position line. Adding points or changing axes only sets CalcFlags and LayoutFlags:
 * OnGraphUpdate later works off the calc flags (visible point ranges, transformed data, y auto
 * range) and OnGraphGUI the layout flags (comments, rects, legend, no-data message, playback line)
 * before drawing. currentTime, totalPauseDuration, timeBase and each line's XAxisOffset together
 * turn device or channel timestamps into graph x values, and markers are placed in that same time
 * space. Instances come from Create, which selects live or playback mode before Start runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;
using TeldeTix.Data;
using static TeldeTix.Math;
using TeldeTix.SessionPlayback;
using UnityEngine;
using Debug = UnityEngine.Debug;
using GUI = UnityEngine.GUI;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Input = UnityEngine.Input;
using Time = UnityEngine.Time;

/// <summary>
/// Run sets recording and Stop clears it; paused only matters while recording. Stopping a live
/// recording sets reviewMode, so later markers are ignored until ResetAll clears it. Most members
/// branch on playbackDataProvider: when it is null the graph is live and every line is a
/// LiveDataGraphLine, otherwise every line is a PlaybackDataGraphLine, and the casts throughout
/// rely on that.
/// </summary>
public class LineGraphTraining : GraphSite, IRunnableGraph
{
    /// <summary>
    /// Read-only view passed to GraphLineEventHandler. Each line owns a single mutable instance and
    /// overwrites it in place before every call, so a handler receives the same object for every
    /// event of that line and must copy any value it wants to keep. Values start as NaN, so the
    /// first real value never compares as equal and always raises an event.
    /// </summary>
    public class GraphLineEventArgs : EventArgs
    {
        protected string measurementID = string.Empty;

        protected EventType eventType = EventType.None;

        protected float averageValue = float.NaN;

        protected float minValue = float.NaN;

        protected float maxValue = float.NaN;

        public string MeasurementID
        {
            get
            {
                return measurementID;
            }
            private set { }
        }

        public EventType TypeOfEvent
        {
            get
            {
                return eventType;
            }
            private set { }
        }

        public float MaxValue
        {
            get
            {
                return maxValue;
            }
            private set { }
        }

        public float MinValue
        {
            get
            {
                return minValue;
            }
            private set { }
        }

        public float AverageValue
        {
            get
            {
                return averageValue;
            }
            private set { }
        }

        /// <summary>
        /// Names the one field that changed. A single added point can raise up to three events,
        /// always in the order min, max, average.
        /// </summary>
        public enum EventType
        {
            None,

            MinValueChange,

            MaxValueChange,

            AverageValueChange
        }
    }

    /// <summary>
    /// Hides the base getters with `new` settable properties that work on the same protected
    /// fields. Code that holds the object as GraphLineEventArgs still sees only the getters.
    /// </summary>
    protected class MutableGraphLineEventArgs : GraphLineEventArgs
    {
        public new string MeasurementID
        {
            get
            {
                return measurementID;
            }
            set
            {
                measurementID = value;
            }
        }

        public new EventType TypeOfEvent
        {
            get
            {
                return eventType;
            }
            set
            {
                eventType = value;
            }
        }

        public new float MaxValue
        {
            get
            {
                return maxValue;
            }
            set
            {
                maxValue = value;
            }
        }

        public new float MinValue
        {
            get
            {
                return minValue;
            }
            set
            {
                minValue = value;
            }
        }

        public new float AverageValue
        {
            get
            {
                return averageValue;
            }
            set
            {
                averageValue = value;
            }
        }
    }

    public delegate void GraphLineEventDelegate(LineGraphTraining sender, GraphLineEventArgs args);

    public delegate void GraphLineVisibilityChangedDelegate(LineGraphTraining sender, string measurementId, bool graphLineVisible);

    /// <summary>
    /// Running statistics for a whole recorded channel, precomputed once so playback can look up
    /// min, max and average at any sample index in constant time instead of rescanning the data up
    /// to the playback position.
    /// </summary>
    protected struct PlaybackDataStatistics
    {
        public struct Statistic
        {
            public float[] values;
        }

        public readonly Statistic min;

        public readonly Statistic max;

        public readonly Statistic average;

        /// <summary>
        /// Walks every sample in index order and keeps cumulative min, max and sum. Each slot i
        /// holds the statistics of all accepted values up to and including i. Example for values 3,
        /// 5, unset, 1: min 3,3,3,1; max 3,5,5,5; average 3,4,4,3. Slots before the first accepted
        /// value are NaN, and samples that are unset or flagged by the error channel repeat the
        /// previous slot.
        /// </summary>
        public PlaybackDataStatistics(CustomGraphLine graphLine, ISessionPlaybackDataProvider playbackDataProvider)
        {
            min = new Statistic
            {
                values = Array.Empty<float>()
            };
            max = new Statistic
            {
                values = Array.Empty<float>()
            };
            average = new Statistic
            {
                values = Array.Empty<float>()
            };
            // A missing or empty channel leaves all three arrays empty, not null. Initialized then
            // reports true, so Stats does not retry, and SendGraphLineEventsForPlayback skips
            // lines whose arrays have length 0.
            IScalarDataChannel scalarDataChannel = playbackDataProvider.GetScalarDataChannel(graphLine.MeasurementID);
            if (scalarDataChannel == null || scalarDataChannel.NumValuesTotal == 0)
            {
                return;
            }
            TeldeTix.Math.Range measurementRange = playbackDataProvider.GetMeasurementRange(graphLine.MeasurementID);
            // The error channel is read at the same index i as the value channel. A negative error
            // value excludes that sample from the statistics.
            IScalarDataChannel errorDataChannel = (string.IsNullOrEmpty(graphLine.ErrorID) ? null : playbackDataProvider.GetScalarDataChannel(graphLine.ErrorID));
            float minValue = float.NaN;
            float maxValue = float.NaN;
            float sum = float.NaN;
            int count = 0;
            for (int i = 0; i < scalarDataChannel.NumValuesTotal; i++)
            {
                if (errorDataChannel != null)
                {
                    // An excluded sample before the first accepted value is skipped without
                    // writing, because the arrays are still empty at that point. After the first
                    // value it copies the running statistics forward.
                    if (errorDataChannel.GetValue(i, out var _).IsSet && errorDataChannel.GetValue(i, out var _).Get() < 0f)
                    {
                        if (count != 0)
                        {
                            min.values[i] = minValue;
                            max.values[i] = maxValue;
                            average.values[i] = sum / (float)count;
                        }
                        continue;
                    }
                }
                DataChannelValue channelValue = scalarDataChannel.GetValue(i, out var _);
                if (channelValue.IsSet)
                {
                    // Ranged axes map the raw value into 0..1 through the measurement range,
                    // reverse-ranged axes use 1 minus that, and any other axis keeps the raw
                    // value. Example with range 0..200 and value 50: Ranged gives 0.25,
                    // ReverseRanged gives 0.75. The statistics are therefore in the same space as
                    // the plotted y values.
                    float pointValue = ((graphLine.YAxis == GraphLineBase.Axis.Ranged || graphLine.YAxis == GraphLineBase.Axis.RangedNoScale || graphLine.YAxis == GraphLineBase.Axis.RangedNoScaleAutorange) ? measurementRange.InverseLerp(channelValue.Get()) : ((graphLine.YAxis != GraphLineBase.Axis.ReverseRanged && graphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScale && graphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScaleAutorange) ? channelValue.Get() : (1f - measurementRange.InverseLerp(channelValue.Get()))));
                    if (count != 0)
                    {
                        if (minValue > pointValue)
                        {
                            minValue = pointValue;
                        }
                        if (maxValue < pointValue)
                        {
                            maxValue = pointValue;
                        }
                        sum += pointValue;
                    }
                    else
                    {
                        // On the first accepted value the full-size arrays are allocated. Every
                        // slot before it is then filled with NaN so lookups there report "no
                        // statistic yet" rather than 0.
                        minValue = pointValue;
                        maxValue = pointValue;
                        sum = pointValue;
                        min = new Statistic
                        {
                            values = new float[scalarDataChannel.NumValuesTotal]
                        };
                        max = new Statistic
                        {
                            values = new float[scalarDataChannel.NumValuesTotal]
                        };
                        average = new Statistic
                        {
                            values = new float[scalarDataChannel.NumValuesTotal]
                        };
                        for (int j = 0; j < i; j++)
                        {
                            min.values[j] = float.NaN;
                            max.values[j] = float.NaN;
                            average.values[j] = float.NaN;
                        }
                    }
                    count++;
                    min.values[i] = minValue;
                    max.values[i] = maxValue;
                    average.values[i] = sum / (float)count;
                }
                else if (count != 0)
                {
                    min.values[i] = minValue;
                    max.values[i] = maxValue;
                    average.values[i] = sum / (float)count;
                }
            }
        }

        /// <summary>
        /// A default-constructed struct has null arrays and reports false. Any constructed instance
        /// reports true, even when the channel had no data.
        /// </summary>
        public bool Initialized
        {
            get
            {
                if (min.values != null && max.values != null)
                {
                    return average.values != null;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Graph line with hide/show handling driven by an error channel, a per-line x offset, event
    /// args and a custom legend layout (dot plus label or toggle) that the group legend layouts
    /// use.
    /// </summary>
    protected class CustomGraphLine : global::GraphLine
    {
        /// <summary>
        /// Hidden is separate from Visible. While hidden, Visible is forced to false and WasVisible
        /// remembers what Visible should return to once the line is shown again, including user
        /// changes that SetGraphLineShown writes into WasVisible meanwhile.
        /// </summary>
        public bool Hidden { get; private set; }

        public bool WasVisible { get; set; }

        protected static readonly UnityEngine.GUIStyle dotStyle;

        /// <summary>
        /// WasVisible is captured only on the first Hide, so repeated calls keep the original
        /// state. Returns true only when the line went from visible to invisible, which is what
        /// callers use to decide whether to report a visibility change.
        /// </summary>
        public bool Hide()
        {
            if (!Hidden)
            {
                WasVisible = Visible;
            }
            bool visible = Visible;
            Visible = false;
            Hidden = true;
            if (visible)
            {
                return !Visible;
            }
            return false;
        }

        /// <summary>
        /// Restores the remembered visibility only when hidden. Returns true only when the line was
        /// invisible before and is visible now; showing a line that was never hidden returns false.
        /// </summary>
        public bool Show()
        {
            bool visible = Visible;
            if (Hidden)
            {
                Visible = WasVisible;
                Hidden = false;
            }
            if (visible)
            {
                return false;
            }
            return Visible;
        }

        /// <summary>
        /// Offset subtracted from point x when drawing. A change requests rebuilding transformed
        /// data only while the line is visible, and always requests recalculating the visible point
        /// range.
        /// </summary>
        public float XAxisOffset
        {
            get
            {
                return xAxisOffset;
            }
            set
            {
                if (!Mathf.Approximately(xAxisOffset, value))
                {
                    xAxisOffset = value;
                    rebuildTransformedData = Visible;
                    calcVisiblePointRange = true;
                }
            }
        }

        /// <summary>
        /// The settings the line was created with. DoAddLine applies only the flagged entries to
        /// the line; MarkersAllowed and MarkerAttributes are read from here.
        /// </summary>
        public readonly GraphLine.ConfigSettings Config;

        public string NoDataMessage
        {
            get
            {
                return noDataMessage;
            }
            private set { }
        }

        /// <summary>
        /// True for the vertical and horizontal group legends, where this class lays out and draws
        /// the legend itself. Changing it marks the legend for layout on the next GetSizeThatFits
        /// or DrawLegend.
        /// </summary>
        public bool OverrideDefaultLegendBehaviour
        {
            get
            {
                return overrideDefaultLegendBehaviour;
            }
            set
            {
                if (overrideDefaultLegendBehaviour != value)
                {
                    overrideDefaultLegendBehaviour = value;
                    legendNeedsLayout = true;
                }
            }
        }

        public string ErrorID
        {
            get
            {
                return errorID;
            }
            set
            {
                errorID = value;
            }
        }

        /// <summary>
        /// The dot texture is plain white so GUI.color or GUI.backgroundColor can tint it to the
        /// legend colour at draw time.
        /// </summary>
        static CustomGraphLine()
        {
            dotStyle = new UnityEngine.GUIStyle();
            dotStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/white");
        }

        protected string measurementID = string.Empty;

        protected string errorID = string.Empty;

        /// <summary>
        /// Position in the owning graph's graphLines list. It is -1 after RemoveLine, and
        /// MeasurementOfInterest compares it with graphLineIndexOfInterest.
        /// </summary>
        protected int index = -1;

        /// <summary>
        /// One instance per line, reused for every event of this line.
        /// </summary>
        protected MutableGraphLineEventArgs eventArgs = new MutableGraphLineEventArgs();

        private Rect dotRect = new Rect(0f, 0f, 0f, 0f);

        protected bool overrideDefaultLegendBehaviour = false;

        protected string noDataMessage = string.Empty;

        protected const float interSpacing = 2f;

        /// <summary>
        /// Range of all real (non-fake) y values ever added to this line.
        /// GraphLineVisibilityChangedInternal merges these to rebuild the graph-wide total range.
        /// </summary>
        public DataRange YAxisTotalDataRange = DataRange.Default;

        public CustomGraphLine(string _measurementID, GraphLine.ConfigSettings config)
        {
            measurementID = _measurementID;
            eventArgs.MeasurementID = measurementID;
            Config = config;
        }

        public CustomGraphLine(string measurementID, string noDataMessage, GraphLine.ConfigSettings config)
        {
            this.measurementID = measurementID;
            this.noDataMessage = noDataMessage;
            eventArgs.MeasurementID = measurementID;
            Config = config;
        }

        public bool DataPointsSorted
        {
            get
            {
                return dataPointsSorted;
            }
            set
            {
                dataPointsSorted = value;
            }
        }

        public string MeasurementID
        {
            get
            {
                return measurementID;
            }
            private set { }
        }

        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }

        public MutableGraphLineEventArgs EventArgs
        {
            get
            {
                return eventArgs;
            }
            private set { }
        }

        /// <summary>
        /// Width spans from the dot's left edge to the label's right edge, and height is the taller
        /// of label and dot. A pending legend layout is done first so the size is current.
        /// </summary>
        public Vector2 GetSizeThatFits()
        {
            if (overrideDefaultLegendBehaviour && legendNeedsLayout)
            {
                LayoutLegend();
                legendNeedsLayout = false;
            }
            return new Vector2(legendRect.xMax - dotRect.x, Mathf.Max(legendRect.height, dotRect.height));
        }

        /// <summary>
        /// Sizes the dot from the label height and places the label beside it. Example without
        /// toggle, label 60x16: the dot becomes 8x8, the label rect grows to 60+2+16 = 78 wide and
        /// is placed 2 px right of the dot, and its y is 8 px above the dot so both bottoms line
        /// up. An empty legend leaves height 0, which DrawLegend treats as nothing to draw.
        /// </summary>
        protected void LayoutLegend()
        {
            legendRect.height = 0f;
            if (!(legend != String.Empty))
            {
                return;
            }
            GUIStyle legendStyle = LegendStyle;
            legendStyle.contentOffset = Vector2.zero;
            Vector2 textSize = legendStyle.CalcSize(new GUIContent(legend));
            legendRect.width = textSize.x;
            legendRect.height = textSize.y;
            dotRect.width = Mathf.Round(legendRect.height / 2f);
            Vector2 toggleSize = Vector2.zero;
            // With a toggle, the dot must be wider than the toggle's box texture. Example with a
            // 14x14 box: dot width is max(8, 15) = 15, and contentOffset.y = ceil((14-16)/2) = -1
            // pulls the text up to centre it on the box.
            if (LegendIsVisibilityToggle)
            {
                toggleSize = new Vector2
                {
                    x = legendStyle.normal.background.width,
                    y = legendStyle.normal.background.height
                };
                toggleSize.x = Mathf.Round(toggleSize.x);
                toggleSize.y = Mathf.Round(toggleSize.y);
                dotRect.width = Mathf.Max(dotRect.width, Mathf.Max(toggleSize.x, toggleSize.y) + 1f);
                Vector2 contentOffset = legendStyle.contentOffset;
                contentOffset.y = Mathf.Ceil((toggleSize.y - legendRect.height) / 2f);
                legendStyle.contentOffset = contentOffset;
            }
            dotRect.height = dotRect.width;
            legendRect.width += 2f + legendRect.height;
            // In toggle mode the label rect starts under the dot so the toggle's box overlaps the
            // dot, and it is shifted up by the style's top padding so the box centre lines up with
            // the dot centre.
            if (LegendIsVisibilityToggle)
            {
                legendRect.x = dotRect.x + dotRect.width - toggleSize.x - 1f;
                legendRect.y = dotRect.y + (dotRect.height - toggleSize.y) / 2f - legendStyle.padding.top;
                return;
            }
            legendRect.x = dotRect.x + dotRect.width + 2f;
            legendRect.y = dotRect.y + (dotRect.height - legendRect.height);
        }

        /// <summary>
        /// In override mode the legend is laid out lazily and drawn here. A hidden line draws no
        /// legend at all, in both modes.
        /// </summary>
        public override void DrawLegend()
        {
            if (overrideDefaultLegendBehaviour)
            {
                if (legendNeedsLayout)
                {
                    LayoutLegend();
                    legendNeedsLayout = false;
                }
                if (Hidden)
                {
                    return;
                }
                if (legendRect.height > 0f)
                {
                    if (LegendIsVisibilityToggle)
                    {
                        // GUI.color tints both the white dot and the toggle in the legend text
                        // colour. It is restored afterwards so later GUI drawing is not tinted.
                        GUIStyle legendStyle = LegendStyle;
                        Color color = GUI.color;
                        GUI.color = legendStyle.normal.textColor;
                        GUI.Box(dotRect, String.Empty, dotStyle);
                        // The toggle writes straight into Visible. OnGraphGUI compares Visible
                        // before and after DrawLegend to detect the user's click.
                        Visible = GUI.Toggle(legendRect, Visible, legend, legendStyle.Internal);
                        GUI.color = color;
                    }
                    else
                    {
                        Color backgroundColor = GUI.backgroundColor;
                        GUIStyle legendStyle2 = LegendStyle;
                        GUI.backgroundColor = legendStyle2.normal.textColor;
                        GUI.Box(dotRect, String.Empty, dotStyle);
                        GUI.backgroundColor = backgroundColor;
                        GUI.Label(legendRect, legend, legendStyle2.Internal);
                    }
                }
            }
            else
            {
                if (!Hidden)
                {
                    base.DrawLegend();
                }
            }
        }

        /// <summary>
        /// Moving the origin moves the dot and, in override mode, the label with it. Reading it
        /// returns the dot's top-left corner.
        /// </summary>
        public Vector2 LegendOrigin
        {
            get
            {
                return new Vector2(dotRect.x, dotRect.y);
            }
            set
            {
                Rect previousDotRect = dotRect;
                dotRect.x = value.x;
                if (LegendIsVisibilityToggle)
                {
                    GUIStyle legendStyle = LegendStyle;
                    Vector2 toggleSize = new Vector2
                    {
                        x = legendStyle.normal.background.width,
                        y = legendStyle.normal.background.height
                    };
                    toggleSize.x = Mathf.Round(toggleSize.x);
                    toggleSize.y = Mathf.Round(toggleSize.y);
                    // Toggle case: the dot is centred vertically on the toggle box, allowing for
                    // the style's top padding.
                    dotRect.y = value.y + legendStyle.padding.top - (dotRect.height - toggleSize.y) / 2f;
                }
                else
                {
                    // Plain case: the dot's bottom is aligned with the label's bottom, which sits
                    // at value.y.
                    dotRect.y = value.y + (legendRect.height - dotRect.height);
                }
                if (overrideDefaultLegendBehaviour)
                {
                    if (LegendIsVisibilityToggle)
                    {
                        // Keeps the label's distance from the dot's right edge that LayoutLegend
                        // set, so a wider toggle dot does not change the overlap.
                        legendRect.x = dotRect.xMax - (previousDotRect.xMax - legendRect.x);
                    }
                    else
                    {
                        legendRect.x = dotRect.x + dotRect.width + 2f;
                    }
                    legendRect.y = value.y;
                }
            }
        }
    }

    /// <summary>
    /// Live line bound to one device. Its data channel, error channel and measurement are looked up
    /// by id on first use and looked up again whenever the cached object stops reporting IsActual.
    /// </summary>
    protected sealed class LiveDataGraphLine : CustomGraphLine
    {
        private readonly IDevice device;

        private IDataChannel dataChannel;

        private IDataChannel errorDataChannel;

        private Measurement measurement;

        public LiveDataGraphLine(string measurementID, GraphLine.ConfigSettings config, IDevice device)
            : base(measurementID, config)
        {
            this.device = device;
        }

        public LiveDataGraphLine(string measurementID, string noDataMessage, GraphLine.ConfigSettings config, IDevice device)
            : base(measurementID, noDataMessage, config)
        {
            this.device = device;
        }

        public IDevice Device
        {
            get
            {
                return device;
            }
        }

        public IDataChannel DataChannel
        {
            get
            {
                if (dataChannel == null || !dataChannel.IsActual)
                {
                    dataChannel = device.GetDataChannel(measurementID);
                }
                return dataChannel;
            }
        }

        public IDataChannel ErrorDataChannel
        {
            get
            {
                if (errorDataChannel == null || !errorDataChannel.IsActual)
                {
                    errorDataChannel = device.GetDataChannel(errorID);
                }
                return errorDataChannel;
            }
        }

        /// <summary>
        /// True when the error channel holds a set, negative value. Live updates then Hide the
        /// line, and Show it again once this turns false.
        /// </summary>
        public bool NeedsHiding
        {
            get
            {
                if (ErrorDataChannel != null && ErrorDataChannel.Value.IsSet)
                {
                    return ErrorDataChannel.Value.Get() < 0f;
                }
                return false;
            }
        }

        public Measurement Measurement
        {
            get
            {
                if (measurement == null || !measurement.IsActual)
                {
                    measurement = device.MeasurementRegistry.FindMeasurement(measurementID);
                }
                return measurement;
            }
        }
    }

    /// <summary>
    /// Playback line whose statistics are computed from the provider the first time they are read.
    /// </summary>
    protected sealed class PlaybackDataGraphLine : CustomGraphLine
    {
        private readonly ISessionPlaybackDataProvider dataProvider;

        private PlaybackDataStatistics stats;

        public PlaybackDataGraphLine(string measurementID, GraphLine.ConfigSettings config, ISessionPlaybackDataProvider dataProvider)
            : base(measurementID, config)
        {
            this.dataProvider = dataProvider;
        }

        public PlaybackDataGraphLine(string measurementID, string noDataMessage, GraphLine.ConfigSettings config, ISessionPlaybackDataProvider dataProvider)
            : base(measurementID, noDataMessage, config)
        {
            this.dataProvider = dataProvider;
        }

        /// <summary>
        /// Computed on first access and cached, because the constructor scans the whole channel.
        /// Once built, even with empty arrays, it is never rebuilt.
        /// </summary>
        public PlaybackDataStatistics Stats
        {
            get
            {
                if (!stats.Initialized)
                {
                    stats = new PlaybackDataStatistics(this, dataProvider);
                }
                return stats;
            }
        }
    }

    /// <summary>
    /// Pairs a device clock reading with the graph x time it corresponded to. DoLiveGraphUpdate
    /// records one per device per sample, and AddMarker uses the pairs to convert device timestamps
    /// to graph time.
    /// </summary>
    private struct DeviceTimeLinePoint : ITimeLinePoint
    {
        public float TimeLineTime { get; set; }

        public float GraphTime { get; set; }

        public override string ToString()
        {
            return $"{{ TimeLineTime: {TimeLineTime}, GraphTime: {GraphTime} }}";
        }
    }

    /// <summary>
    /// Optional marker settings. Every setter also records its flag, so SetMarkerAttributes can
    /// tell "set to null" apart from "not given" and merge only the attributes that were assigned.
    /// </summary>
    public struct MarkerAttributes
    {
        [Flags]
        public enum Flag : uint
        {
            None = 0u,
            TextFormatString = 1u,
            TransformValue = 2u,
            TextColor = 4u,
            LineColor = 8u,
            MeasurementId = 0x10u,
            MinIntervalSeconds = 0x20u,
            All = 0xFFFFFFFFu
        }

        private string textFormatString;

        private Func<float, float> transformValue;

        private Color? textColor;

        private Color? lineColor;

        private string measurementId;

        private float minIntervalSeconds;

        public Flag Flags { get; private set; }

        public string TextFormatString
        {
            get
            {
                return textFormatString;
            }
            set
            {
                textFormatString = value;
                Flags |= Flag.TextFormatString;
            }
        }

        public Func<float, float> TransformValue
        {
            get
            {
                return transformValue;
            }
            set
            {
                transformValue = value;
                Flags |= Flag.TransformValue;
            }
        }

        public Color? TextColor
        {
            get
            {
                return textColor;
            }
            set
            {
                textColor = value;
                Flags |= Flag.TextColor;
            }
        }

        public Color? LineColor
        {
            get
            {
                return lineColor;
            }
            set
            {
                lineColor = value;
                Flags |= Flag.LineColor;
            }
        }

        public string MeasurementId
        {
            get
            {
                return measurementId;
            }
            set
            {
                measurementId = value;
                Flags |= Flag.MeasurementId;
            }
        }

        public float MinIntervalSeconds
        {
            get
            {
                return minIntervalSeconds;
            }
            set
            {
                // Negative intervals are clamped to 0, which means no spacing filter.
                minIntervalSeconds = Mathf.Max(value, 0f);
                Flags |= Flag.MinIntervalSeconds;
            }
        }
    }

    /// <summary>
    /// This nested GraphLine shadows the global GraphLine type inside the class, which is why line
    /// code elsewhere spells global::GraphLine.
    /// </summary>
    public static class GraphLine
    {
        /// <summary>
        /// Carries whether a line allows markers. NotAllowed has no attributes; Allowed has
        /// attributes with no flags set, so defaults apply.
        /// </summary>
        public struct Markers
        {
            public static readonly Markers NotAllowed = default(Markers);

            public static readonly Markers Allowed = new Markers(default(MarkerAttributes));

            public readonly MarkerAttributes? MarkerAttributes;

            /// <summary>
            /// attributes must have a value: Nullable.Value throws InvalidOperationException on
            /// null.
            /// </summary>
            public static Markers AllowedWith(MarkerAttributes? attributes)
            {
                return new Markers(attributes.Value);
            }

            private Markers(MarkerAttributes attributes)
            {
                MarkerAttributes = attributes;
            }

            public static implicit operator MarkerAttributes?(Markers markers)
            {
                return markers.MarkerAttributes;
            }
        }

        /// <summary>
        /// Per-line creation options. Each setter records a flag, and DoAddLine copies only flagged
        /// settings onto the new line, so unset ones keep the line's own defaults.
        /// </summary>
        public struct ConfigSettings
        {
            [Flags]
            public enum Flag : uint
            {
                None = 0u,
                LineWidth = 1u,
                DisabledLineTintColor = 2u,
                YAxis = 4u,
                LineRenderMode = 8u,
                LineColor = 0x10u,
                LegendText = 0x20u,
                LegendIsVisibilityToggle = 0x40u,
                LegendColor = 0x80u,
                LegendFontSize = 0x100u,
                ErrorId = 0x200u,
                All = 0xFFFFFFFFu
            }

            public Flag Flags { get; private set; }

            private int lineWidth;

            private Color disabledLineTintColor;

            private GraphLineBase.Axis yAxis;

            private GraphLineBase.RenderMode lineRenderMode;

            private Color lineColor;

            private string legendText;

            private bool legendIsVisibilityToggle;

            private Color legendColor;

            private int legendFontSize;

            private string errorId;

            public MarkerAttributes? MarkerAttributes { get; private set; }

            public int LineWidth
            {
                get
                {
                    return lineWidth;
                }
                set
                {
                    lineWidth = value;
                    Flags |= Flag.LineWidth;
                }
            }

            public Color DisabledLineTintColor
            {
                get
                {
                    return disabledLineTintColor;
                }
                set
                {
                    disabledLineTintColor = value;
                    Flags |= Flag.DisabledLineTintColor;
                }
            }

            public GraphLineBase.Axis YAxis
            {
                get
                {
                    return yAxis;
                }
                set
                {
                    yAxis = value;
                    Flags |= Flag.YAxis;
                }
            }

            public GraphLineBase.RenderMode LineRenderMode
            {
                get
                {
                    return lineRenderMode;
                }
                set
                {
                    lineRenderMode = value;
                    Flags |= Flag.LineRenderMode;
                }
            }

            public Color LineColor
            {
                get
                {
                    return lineColor;
                }
                set
                {
                    lineColor = value;
                    Flags |= Flag.LineColor;
                }
            }

            public string LegendText
            {
                get
                {
                    return legendText;
                }
                set
                {
                    legendText = value;
                    Flags |= Flag.LegendText;
                }
            }

            public bool LegendIsVisibilityToggle
            {
                get
                {
                    return legendIsVisibilityToggle;
                }
                set
                {
                    legendIsVisibilityToggle = value;
                    Flags |= Flag.LegendIsVisibilityToggle;
                }
            }

            public Color LegendColor
            {
                get
                {
                    return legendColor;
                }
                set
                {
                    legendColor = value;
                    Flags |= Flag.LegendColor;
                }
            }

            public int LegendFontSize
            {
                get
                {
                    return legendFontSize;
                }
                set
                {
                    legendFontSize = value;
                    Flags |= Flag.LegendFontSize;
                }
            }

            public string ErrorId
            {
                get
                {
                    return errorId;
                }
                set
                {
                    errorId = value;
                    Flags |= Flag.ErrorId;
                }
            }

            /// <summary>
            /// Write-only: stores the marker attributes, or null for NotAllowed, through the
            /// implicit conversion. MarkersAllowed then reports whether attributes are present.
            /// </summary>
            public Markers Markers
            {
                set
                {
                    MarkerAttributes = (MarkerAttributes?)value;
                }
            }

            public bool MarkersAllowed => MarkerAttributes.HasValue;
        }
    }

    public static class UrgentMeasurementReading
    {
        /// <summary>
        /// None samples every line on the update timer. The other two modes receive readings pushed
        /// through SVClient and take point x from the channel's own clock or from the device clock.
        /// </summary>
        public enum Mode
        {
            None,

            UseDeviceTime,

            UseChannelOwnTime
        }
    }

    /// <summary>
    /// Returns the value at x between point1 and point2, each given as (time, value).
    /// </summary>
    public delegate float ScalarDataChannelValueInterpolationFunction(float x, Vector2 point1, Vector2 point2);

    public enum AxisRangeMode
    {
        Fixed,

        Auto
    }

    /// <summary>
    /// Min/max accumulator. Reset puts Min above Max so that the first TryAdd sets both bounds.
    /// </summary>
    public struct DataRange
    {
        public float Min { get; private set; }

        public float Max { get; private set; }

        /// <summary>
        /// Empty when no value was added (Max below Min) or when the span is narrower than MinSize.
        /// Example with MinSize 0.01: values 5.000 and 5.005 count as empty. With MinSize left at
        /// 0, a single added value already makes the range non-empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (Max >= Min)
                {
                    return Max - Min < MinSize;
                }
                return true;
            }
        }

        public float MinSize { get; set; }

        /// <summary>
        /// Leaves MinSize unchanged.
        /// </summary>
        public void Reset()
        {
            Min = float.MaxValue;
            Max = float.MinValue;
        }

        /// <summary>
        /// Returns true when either bound widened. Callers use that to decide whether the y axis
        /// range must be recalculated.
        /// </summary>
        public bool TryAdd(float value)
        {
            bool result = false;
            if (value < Min)
            {
                Min = value;
                result = true;
            }
            if (value > Max)
            {
                Max = value;
                result = true;
            }
            return result;
        }

        public static DataRange Default
        {
            get
            {
                DataRange result = default(DataRange);
                result.Reset();
                return result;
            }
        }
    }

    /// <summary>
    /// Deferred recalculations, worked off in ProcessCalcFlags during OnGraphUpdate. All covers
    /// only VisiblePointRange and TransformedData; the y-range bits are set separately where data
    /// changes.
    /// </summary>
    [Flags]
    private enum CalcFlags
    {
        None = 0,
        VisiblePointRange = 1,
        TransformedData = 2,
        YAxisRangeMode = 4,
        YAxisTotalDataRange = 8,
        All = 3
    }

    /// <summary>
    /// Deferred layout steps, worked off in ProcessLayoutFlags during OnGraphGUI. AllComments is 3
    /// and so includes the LastComment bit: a test for AllComments needs both bits, and clearing it
    /// clears LastComment too.
    /// </summary>
    [Flags]
    private enum LayoutFlags
    {
        None = 0,
        LastComment = 1,
        AllComments = 3,
        CommentsMinimalAbsoluteInterval = 4,
        LineGraphRect = 8,
        Legend = 0x10,
        NoDataMessage = 0x20,
        PlaybackPosition = 0x40,
        All = 0x7F
    }

    public enum LegendLayoutType
    {
        Simple,
        VerticalGroup,
        HorizontalGroup
    }

    /// <summary>
    /// Device shared by one or more live lines. numGraphLines counts the lines using it, and
    /// RemoveLine drops the entry together with its time line when the count reaches 0.
    /// </summary>
    private struct Device
    {
        public IDevice instance;

        public TimeLine<DeviceTimeLinePoint> timeLine;

        public int numGraphLines;
    }

    /// <summary>
    /// A laid-out comment label. rangedPosition.x is the 0..1 position along the x axis. rawIndex
    /// points into markers for a single marker and is null once several markers have been combined
    /// into one label.
    /// </summary>
    private struct DisplayedMarker
    {
        public string text;

        public Vector2 rangedPosition;

        public Rect rect;

        public int? rawIndex;
    }

    /// <summary>
    /// Marker settings for one graph line. The dictionary key is the measurement whose markers are
    /// shown, which can differ from graphLineMeasurementId.
    /// </summary>
    private struct GraphLineMarkerConfigSettings
    {
        public bool hideMarkers;

        public string graphLineMeasurementId;

        public MarkerAttributes markerAttributes;
    }

    /// <summary>
    /// Entry in items. visible remembers a requested visibility even while graphLine is null, so a
    /// line added later starts in that state.
    /// </summary>
    private struct Item
    {
        public CustomGraphLine graphLine;

        public bool visible;
    }

    /// <summary>
    /// Stored in graph time once added. A negative or NaN TimeStamp given to AddMarker means "now".
    /// A set MeasurementId ties the marker to that measurement's marker config and its hide
    /// setting.
    /// </summary>
    public struct Marker
    {
        public float TimeStamp;

        public string Text;

        public string MeasurementId;

        public Color? TextColor;

        public Color? LineColor;
    }

    /// <summary>
    /// Playback options. NumDataPointsPerSecond of int.MaxValue means every recorded sample is
    /// plotted; any other value resamples at that rate. CommentsMinIntervalSeconds drops session
    /// comments closer than that to the previous kept one.
    /// </summary>
    public struct ConfigSettings
    {
        public static readonly ConfigSettings Default = new ConfigSettings
        {
            AllowComments = false,
            NumDataPointsPerSecond = int.MaxValue,
            CommentsMinIntervalSeconds = 0f
        };

        public bool AllowComments;

        public int NumDataPointsPerSecond;

        public float CommentsMinIntervalSeconds;

        public ConfigSettings(ConfigSettings other)
        {
            AllowComments = other.AllowComments;
            NumDataPointsPerSecond = other.NumDataPointsPerSecond;
            CommentsMinIntervalSeconds = other.CommentsMinIntervalSeconds;
        }
    }

    /// <summary>
    /// All markers in insertion order, including hidden ones. displayedMarkers is rebuilt from this
    /// list.
    /// </summary>
    private readonly List<Marker> markers = new List<Marker>();

    /// <summary>
    /// Keyed by the measurement that supplies marker values; see TryGetGraphLineMarkerConfig for
    /// the lookup by graph line id.
    /// </summary>
    private readonly Dictionary<string, GraphLineMarkerConfigSettings> graphLineMarkerConfig = new Dictionary<string, GraphLineMarkerConfigSettings>();

    private readonly List<DisplayedMarker> displayedMarkers = new List<DisplayedMarker>();

    /// <summary>
    /// Parallel to displayedMarkers: entry i lists the marker indexes merged into label i.
    /// LayoutComment uses it to avoid adding the same text twice.
    /// </summary>
    protected List<List<int>> combinedStringsIndexes = new List<List<int>>();

    private readonly GUIStyle commentsTextStyle = new GUIStyle();

    private static readonly float commentLineSegmentSize = 5f;

    private static readonly float commentLineSegmentSpacing = 3f;

    /// <summary>
    /// Graph x of the newest live sample, or the clamped playback position. Null before the first
    /// sample, and cleared on pause in urgent mode so the next reading can account for the pause.
    /// </summary>
    private float? currentTime;

    protected const int originalNoDataMessageFontSize = 20;

    protected const float noDataMessagePercentWidth = 0.7f;

    private CalcFlags calcFlags = CalcFlags.All;

    private LayoutFlags layoutFlags = LayoutFlags.All;

    /// <summary>
    /// commentsMinimalInterval is in seconds or pixels depending on
    /// commentsMinimalIntervalIsAbsolute; commentsMinimalAbsoluteInterval is always pixels and is
    /// what LayoutComment compares against.
    /// </summary>
    protected float commentsMinimalInterval = 0f;

    protected float commentsMinimalAbsoluteInterval = 0f;

    private Color? commentLineColor = null;

    protected bool commentsMinimalIntervalIsAbsolute = true;

    protected bool canCombineComments = true;

    protected bool autoAddsPauseMarkers = true;

    /// <summary>
    /// Graph time of the last sampled point. DoResume measures the pause from it, and markers added
    /// while paused are placed there.
    /// </summary>
    protected float? lastAutoAddTime = null;

    protected bool multilineCombinedComments = false;

    /// <summary>
    /// lineGraphRect is in screen pixel space, as used by GL drawing and mouse hit tests;
    /// lineGraphGUIRect is the same area converted to GUI space by Calc.RectToGUI.
    /// </summary>
    protected Rect lineGraphRect = new Rect(0f, 0f, 0f, 0f);

    protected Rect lineGraphGUIRect = new Rect(0f, 0f, 0f, 0f);

    /// <summary>
    /// Index of the line whose newest point makes the live x axis scroll; see
    /// OnGraphLinePointAdded.
    /// </summary>
    protected int graphLineIndexOfInterest = 0;

    protected GraphLineEventDelegate graphLineEventHandler = null;

    private UrgentMeasurementReading.Mode urgentMeasurementReadingMode = UrgentMeasurementReading.Mode.None;

    /// <summary>
    /// Smallest line XAxisOffset seen in urgent mode. It is subtracted from absolute marker
    /// timestamps in AddMarker.
    /// </summary>
    private float? timeBase = null;

    /// <summary>
    /// Real time of the first urgent reading. Lines whose first reading arrives later are offset by
    /// the time elapsed since then, so all lines share one x origin.
    /// </summary>
    protected float? firstUrgentDataTime = null;

    private LegendLayoutType lineLegendLayoutType = LegendLayoutType.VerticalGroup;

    /// <summary>
    /// Sum of live pauses. It is subtracted from timestamps so time spent paused leaves no gap on
    /// the x axis.
    /// </summary>
    private float totalPauseDuration = 0f;

    /// <summary>
    /// Static, so all instances share the left-button state that OnGraphGUI last saw.
    /// </summary>
    protected static bool guiIsLeftMouseButtonDown = false;

    protected GUIStyle noDataMessageStyle = new GUIStyle();

    protected TeldeTix.UnityEngine.Font originalNoDataMessageFont = null;

    protected int noDataMessageFontSize = 20;

    protected Rect noDataMessageRect = new Rect(0f, 0f, 0f, 0f);

    protected string combinedNoDataMessage = string.Empty;

    /// <summary>
    /// null means no recording state yet (shows nothing), true means waiting for the first data,
    /// false means data has arrived. IsReceivingData reads it.
    /// </summary>
    protected bool? isNoDataMessageVisible = null;

    /// <summary>
    /// Minimum pixel margin the y auto range reserves; the larger of this and the label height is
    /// used.
    /// </summary>
    private float yAxisPixelMargin = 32f;

    private readonly List<Device> devices = new List<Device>();

    /// <summary>
    /// currentYAxisDataRange covers values inside the visible x window, and yAxisTotalDataRange
    /// covers all values of visible scaled lines. Both leave out NoScale axis kinds, which are
    /// driven by these ranges instead.
    /// </summary>
    private DataRange currentYAxisDataRange = DataRange.Default;

    private DataRange yAxisTotalDataRange = DataRange.Default;

    private AxisRangeMode yAxisRangeMode = AxisRangeMode.Fixed;

    private Rect playbackPositionLineRect = Rect.zero;

    private float playbackPositionLineWidth = 3f;

    /// <summary>
    /// Graph-wide x offset passed to Run. In playback it shifts the initial axis to the first
    /// recorded timestamp.
    /// </summary>
    private float xAxisOffset = 0f;

    protected readonly List<CustomGraphLine> graphLines = new List<CustomGraphLine>();

    /// <summary>
    /// Keyed by measurement id. It can hold entries without a line that only remember visibility.
    /// </summary>
    private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();

    protected bool paused = false;

    protected bool recording = false;

    /// <summary>
    /// Set by Create for playback; Pause and Resume before Start change it, and Start pauses right
    /// after Run when it is set.
    /// </summary>
    private bool pauseOnStart = false;

    private bool reviewMode = false;

    /// <summary>
    /// null samples once per rendered frame in OnGraphUpdate; a value samples in FixedUpdate when
    /// the accumulated time exceeds it.
    /// </summary>
    private float? updateInterval = null;

    private float updateTimer = 0f;

    /// <summary>
    /// Lets a playback seek happen on button release rather than on every frame the button is held.
    /// </summary>
    private bool checkPlaybackPositionOnMouseButtonUp = false;

    private ConfigSettings config = ConfigSettings.Default;

    private ISessionPlaybackDataProvider playbackDataProvider = null;

    private ISessionPlaybackControl playbackControl = null;

    private IDevice device = null;

    private Rect legendTableRect = default(Rect);

    /// <summary>
    /// Multipliers applied to a flat line's value to give it a visible y span; see
    /// InternalTryCalculateVisibleYAxisAutoRange.
    /// </summary>
    private float flatLineRangeMinFixMultiplier = 1f;

    private float flatLineRangeMaxFixMultiplier = 1f;

    private bool? yAxisLabelsAllowNegativeValues = null;

    /// <summary>
    /// True after a live recording stops, and for any playback graph.
    /// </summary>
    public bool ReviewMode
    {
        get
        {
            if (!reviewMode)
            {
                return playbackDataProvider != null;
            }
            return true;
        }
    }

    /// <summary>
    /// Changing the margin changes the padded y range, so a y range recalculation is requested.
    /// </summary>
    public float YAxisPixelMargin
    {
        get
        {
            return yAxisPixelMargin;
        }
        set
        {
            if (!Mathf.Approximately(yAxisPixelMargin, value))
            {
                yAxisPixelMargin = value;
                calcFlags |= CalcFlags.YAxisRangeMode;
            }
        }
    }

    public Color NoDataMessageTextColor
    {
        get
        {
            return noDataMessageStyle.normal.textColor;
        }
        set
        {
            noDataMessageStyle.normal.textColor = value;
        }
    }

    /// <summary>
    /// Without a device the mode is only stored, and Run subscribes later. With a device,
    /// DataPointsSorted is turned off in urgent modes, where point x comes from channel timestamps.
    /// </summary>
    public UrgentMeasurementReading.Mode UrgentMeasurementReadingMode
    {
        get
        {
            return urgentMeasurementReadingMode;
        }
        set
        {
            if (GenericDevice == null)
            {
                urgentMeasurementReadingMode = value;
            }
            else
            {
                if (urgentMeasurementReadingMode == value)
                {
                    return;
                }
                UrgentMeasurementReading.Mode previousMode = urgentMeasurementReadingMode;
                urgentMeasurementReadingMode = value;
                // While recording and connected, the subscriptions are swapped immediately.
                // Leaving None subscribes to urgent readings. Leaving UseDeviceTime removes the
                // Updated handler, and entering UseDeviceTime adds it; a switch between the two
                // urgent modes keeps the urgent subscription.
                if (recording && SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    if (urgentMeasurementReadingMode != 0)
                    {
                        if (!isNoDataMessageVisible.HasValue)
                        {
                            // Shows the no-data message until the first urgent reading arrives,
                            // unless a state is already recorded.
                            isNoDataMessageVisible = true;
                        }
                        for (int i = 0; i < graphLines.Count; i++)
                        {
                            LiveDataGraphLine liveDataGraphLine = (LiveDataGraphLine)graphLines[i];
                            graphLines[i].DataPointsSorted = false;
                            if (previousMode == UrgentMeasurementReading.Mode.None)
                            {
                                SVClient.instance.SubscribeToUrgentMeasurement(graphLines[i].MeasurementID, OnUrgentMeasurement);
                            }
                            else if (previousMode == UrgentMeasurementReading.Mode.UseDeviceTime)
                            {
                                liveDataGraphLine.Device.ScalarDataChannelEvents[graphLines[i].MeasurementID].Updated -= OnDataChannelUpdate;
                            }
                            if (urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.UseDeviceTime)
                            {
                                liveDataGraphLine.Device.ScalarDataChannelEvents[graphLines[i].MeasurementID].Updated += OnDataChannelUpdate;
                            }
                        }
                    }
                    else
                    {
                        // Returning to None clears a message that was still waiting, and
                        // unsubscribes every line from urgent readings.
                        if (isNoDataMessageVisible.HasValue && isNoDataMessageVisible.Value)
                        {
                            isNoDataMessageVisible = null;
                        }
                        for (int j = 0; j < graphLines.Count; j++)
                        {
                            LiveDataGraphLine liveDataGraphLine = (LiveDataGraphLine)graphLines[j];
                            graphLines[j].DataPointsSorted = true;
                            SVClient.instance.UnsubscribeToUrgentMeasurement(graphLines[j].MeasurementID, OnUrgentMeasurement);
                            if (previousMode == UrgentMeasurementReading.Mode.UseDeviceTime)
                            {
                                liveDataGraphLine.Device.ScalarDataChannelEvents[graphLines[j].MeasurementID].Updated -= OnDataChannelUpdate;
                            }
                        }
                    }
                    return;
                }
                // Not recording: only the sort flag is updated; the subscriptions are made by Run.
                for (int k = 0; k < graphLines.Count; k++)
                {
                    graphLines[k].DataPointsSorted = urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.None;
                }
            }
        }
    }

    /// <summary>
    /// The two group layouts make lines draw their own legends, and a relayout is forced so sizes
    /// and positions are computed again.
    /// </summary>
    public LegendLayoutType LegendLayout
    {
        get
        {
            return lineLegendLayoutType;
        }
        set
        {
            if (lineLegendLayoutType != value)
            {
                lineLegendLayoutType = value;
                layoutFlags |= LayoutFlags.Legend;
                for (int i = 0; i < graphLines.Count; i++)
                {
                    graphLines[i].OverrideDefaultLegendBehaviour = lineLegendLayoutType != LegendLayoutType.Simple;
                }
                ForceRelayout();
            }
        }
    }

    public GraphLineEventDelegate GraphLineEventHandler
    {
        get
        {
            return graphLineEventHandler;
        }
        set
        {
            graphLineEventHandler = value;
        }
    }

    /// <summary>
    /// Reads empty when the index is past the end of graphLines. Setting an unknown id or a
    /// line-less entry leaves the index unchanged.
    /// </summary>
    public string MeasurementOfInterest
    {
        get
        {
            if (graphLineIndexOfInterest >= graphLines.Count)
            {
                return string.Empty;
            }
            return graphLines[graphLineIndexOfInterest].MeasurementID;
        }
        set
        {
            if (items.TryGetValue(value, out var item) && item.graphLine != null)
            {
                graphLineIndexOfInterest = item.graphLine.Index;
            }
        }
    }

    public virtual bool HasGraphLine(string measurementId)
    {
        if (!items.TryGetValue(measurementId, out var item))
        {
            return false;
        }
        return item.graphLine != null;
    }

    /// <summary>
    /// Top offset for comment labels that have text; subclasses can push labels down.
    /// </summary>
    protected virtual float CommentVerticalMargin
    {
        get
        {
            return 0f;
        }
        private set { }
    }

    /// <summary>
    /// Either setting requests converting the interval to pixels again on the next layout.
    /// </summary>
    public float CommentsMinimalInterval
    {
        get
        {
            return commentsMinimalInterval;
        }
        set
        {
            commentsMinimalInterval = value;
            layoutFlags |= LayoutFlags.CommentsMinimalAbsoluteInterval;
        }
    }

    public bool CommentsMinimalIntervalIsAbsolute
    {
        get
        {
            return commentsMinimalIntervalIsAbsolute;
        }
        set
        {
            commentsMinimalIntervalIsAbsolute = value;
            layoutFlags |= LayoutFlags.CommentsMinimalAbsoluteInterval;
        }
    }

    public bool CanCombineComments
    {
        get
        {
            return canCombineComments;
        }
        set
        {
            canCombineComments = value;
        }
    }

    /// <summary>
    /// Falls back to the colour scheme's comment line colour until a colour is set.
    /// </summary>
    public Color CommentLineColor
    {
        get
        {
            Color? color = commentLineColor;
            if (!color.HasValue)
            {
                return ColorScheme.CommentLineColor;
            }
            return color.GetValueOrDefault();
        }
        set
        {
            commentLineColor = value;
        }
    }

    public bool AutoAddsPauseMarkers
    {
        get
        {
            return autoAddsPauseMarkers;
        }
        set
        {
            autoAddsPauseMarkers = value;
        }
    }

    public float? UpdateInterval
    {
        get
        {
            return updateInterval;
        }
        set
        {
            updateInterval = value;
        }
    }

    protected override void OnAwake()
    {
        base.OnAwake();
        noDataMessageStyle.normal.textColor = Color.white;
        // Smallest meaningful y span at the label precision. Example: a precision of 2 decimals
        // gives 10^-2 = 0.01.
        currentYAxisDataRange.MinSize = 1f / Mathf.Pow(10f, Mathf.Floor(base.AxisLabelPrecision.y));
        commentsTextStyle.font = Calc.DefaultFontProvider.GetFont(16);
        commentsTextStyle.normal.textColor = ColorScheme.CommentTextColor;
        commentsTextStyle.clipping = TextClipping.Overflow;
        commentsTextStyle.alignment = TextAnchor.LowerCenter;
        commentsTextStyle.wordWrap = true;
        // Lines created before OnAwake get a width of at least 1.
        for (int i = 0; i < graphLines.Count; i++)
        {
            if (graphLines[i].LineWidth < 1)
            {
                graphLines[i].LineWidth = 1;
            }
        }
        // The base font is kept so LayoutNoDataMessage can start fitting from it again on every
        // layout.
        noDataMessageFontSize = 20;
        noDataMessageStyle.font = Calc.DefaultFontProvider.GetFont(noDataMessageFontSize);
        originalNoDataMessageFont = noDataMessageStyle.font;
        noDataMessageStyle.wordWrap = true;
        noDataMessageStyle.alignment = TextAnchor.MiddleCenter;
    }

    /// <summary>
    /// Hook for subclasses; returning true consumes the input and skips the playback seek logic.
    /// </summary>
    protected virtual bool HandleMouseInput(Vector2 mousePosition, bool mouseButtonDown)
    {
        return false;
    }

    protected virtual void OnLineGraphUpdate()
    {
        if (!visible || HandleMouseInput(Input.mousePosition, guiIsLeftMouseButtonDown))
        {
            return;
        }
        // While the left button is held in playback, the seek waits for the release so dragging
        // does not scrub on every frame.
        if (guiIsLeftMouseButtonDown && playbackDataProvider != null)
        {
            checkPlaybackPositionOnMouseButtonUp = true;
            return;
        }
        // On release the mouse position is mapped to graph x; the position is sent to the playback
        // control and also applied here immediately.
        if (checkPlaybackPositionOnMouseButtonUp)
        {
            if (playbackDataProvider != null && GUIEnabled)
            {
                Vector2? graphPoint = GetGraphPoint(Input.mousePosition);
                if (graphPoint.HasValue)
                {
                    playbackControl.PlaybackPosition = graphPoint.Value.x;
                    OnPlaybackPositionChange(graphPoint.Value.x, issuedByExternalCommand: true);
                }
            }
            checkPlaybackPositionOnMouseButtonUp = false;
        }
    }

    protected virtual void OnLineGraphGUI()
    {
    }

    protected virtual void OnLineGraphPostRender()
    {
    }

    protected virtual void OnLineGraphPrePostRender()
    {
    }

    /// <summary>
    /// With a fixed UpdateInterval, live sampling runs on the physics step, where Unity reports the
    /// fixed step as Time.deltaTime.
    /// </summary>
    private void FixedUpdate()
    {
        if (playbackDataProvider == null && updateInterval.HasValue)
        {
            DoLiveGraphUpdate();
        }
    }

    /// <summary>
    /// Recalculation runs before sampling, so flags set by this frame's new points are handled on
    /// the next update.
    /// </summary>
    protected override void OnGraphUpdate()
    {
        base.OnGraphUpdate();
        if (calcFlags != 0)
        {
            ProcessCalcFlags();
        }
        if (playbackDataProvider == null)
        {
            if (!updateInterval.HasValue)
            {
                DoLiveGraphUpdate();
            }
            return;
        }
        // Playback advances on its own by frame time while running and not paused, including when
        // the playback control reports a pause.
        if (recording && !IsPaused && currentTime.HasValue)
        {
            OnPlaybackPositionChange(currentTime.Value + Time.deltaTime, issuedByExternalCommand: false);
        }
        OnLineGraphUpdate();
    }

    /// <summary>
    /// Reports the precomputed running min, max and average at the sample under the playback
    /// position. An event fires only for values that are not NaN and differ from the line's last
    /// reported value, so scrubbing back and forth raises events again.
    /// </summary>
    private void SendGraphLineEventsForPlayback()
    {
        if (!currentTime.HasValue || graphLineEventHandler == null)
        {
            return;
        }
        IndexRange indexRange = playbackDataProvider.GetIndexRange(currentTime.Value);
        if (indexRange.IsEmpty)
        {
            return;
        }
        for (int i = 0; i < graphLines.Count; i++)
        {
            PlaybackDataGraphLine playbackDataGraphLine = (PlaybackDataGraphLine)graphLines[i];
            PlaybackDataStatistics stats = playbackDataGraphLine.Stats;
            if (stats.min.values.Length != 0)
            {
                float minValue = stats.min.values[indexRange.Start];
                if (!float.IsNaN(minValue) && !Mathf.Approximately(minValue, playbackDataGraphLine.EventArgs.MinValue))
                {
                    playbackDataGraphLine.EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.MinValueChange;
                    playbackDataGraphLine.EventArgs.MinValue = minValue;
                    graphLineEventHandler(this, playbackDataGraphLine.EventArgs);
                }
            }
            if (stats.max.values.Length != 0)
            {
                float maxValue = stats.max.values[indexRange.Start];
                if (!float.IsNaN(maxValue) && !Mathf.Approximately(maxValue, playbackDataGraphLine.EventArgs.MaxValue))
                {
                    playbackDataGraphLine.EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.MaxValueChange;
                    playbackDataGraphLine.EventArgs.MaxValue = maxValue;
                    graphLineEventHandler(this, playbackDataGraphLine.EventArgs);
                }
            }
            if (stats.average.values.Length != 0)
            {
                float averageValue = stats.average.values[indexRange.Start];
                if (!float.IsNaN(averageValue) && !Mathf.Approximately(averageValue, playbackDataGraphLine.EventArgs.AverageValue))
                {
                    playbackDataGraphLine.EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.AverageValueChange;
                    playbackDataGraphLine.EventArgs.AverageValue = averageValue;
                    graphLineEventHandler(this, playbackDataGraphLine.EventArgs);
                }
            }
        }
    }

    /// <summary>
    /// Timer-driven live sampling, used only in mode None; urgent modes add points as readings
    /// arrive. Every line is read once per tick at the shared currentTime.
    /// </summary>
    private void DoLiveGraphUpdate()
    {
        if (urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.None)
        {
            // currentTime keeps advancing while paused, so DoResume can measure the pause as
            // currentTime minus lastAutoAddTime.
            if (recording)
            {
                if (currentTime.HasValue)
                {
                    currentTime += Time.deltaTime;
                }
                updateTimer += Time.deltaTime;
            }
            // Samples once the timer passes the interval; with no interval the threshold is 0, so
            // any positive frame time samples.
            if (!(updateTimer > (updateInterval ?? 0f)) || paused || !recording)
            {
                return;
            }
            Vector2 point = new Vector2(0f, 0f);
            if (!isNoDataMessageVisible.HasValue)
            {
                isNoDataMessageVisible = true;
            }
            // Lines with the reverse no-scale flags but not the autorange flags need a y range
            // recalculation whenever the total range grows in auto mode.
            bool hasReverseRangedNoScaleLines = HasGraphLinesWithYAxisFlags(GraphLineBase.AxisFlags.ReverseRangedNoScale, GraphLineBase.AxisFlags.ReverseRangedNoScaleAutorange);
            for (int i = 0; i < graphLines.Count; i++)
            {
                LiveDataGraphLine liveDataGraphLine = (LiveDataGraphLine)graphLines[i];
                bool visibilityChanged = false;
                // Hides a line whose error channel is negative and shows it otherwise; the result
                // says whether visibility flipped, so the change can be reported even on paths
                // that add no point.
                visibilityChanged = (liveDataGraphLine.NeedsHiding ? graphLines[i].Hide() : graphLines[i].Show());
                float yValue;
                Color color = graphLines[i].LineColor;
                global::GraphLine.PointType pointType = global::GraphLine.PointType.Normal;
                // With no channel or measurement yet, a line that has samples repeats its last y
                // as a clear fake point, so the line's timeline keeps moving without drawing a
                // segment. A line without samples is skipped.
                if (liveDataGraphLine.DataChannel == null || liveDataGraphLine.Measurement == null)
                {
                    if (graphLines[i].GetDataSampleCount() == 0)
                    {
                        if (visibilityChanged)
                        {
                            GraphLineVisibilityChangedInternal(graphLines[i], userAction: false);
                        }
                        continue;
                    }
                    yValue = graphLines[i].GetDataSampleOriginalValue(graphLines[i].GetDataSampleCount() - 1).y;
                    color = Color.clear;
                    pointType = global::GraphLine.PointType.Fake;
                }
                else if (liveDataGraphLine.DataChannel.Value.IsSet)
                {
                    DataChannelValue channelValue = liveDataGraphLine.DataChannel.Value;
                    if (graphLines[i].YAxis == GraphLineBase.Axis.Ranged || graphLines[i].YAxis == GraphLineBase.Axis.RangedNoScale || graphLines[i].YAxis == GraphLineBase.Axis.RangedNoScaleAutorange)
                    {
                        yValue = liveDataGraphLine.Measurement.Range.InverseLerp(channelValue.Get());
                    }
                    else if (graphLines[i].YAxis == GraphLineBase.Axis.ReverseRanged || graphLines[i].YAxis == GraphLineBase.Axis.ReverseRangedNoScale || graphLines[i].YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
                    {
                        yValue = 1f - liveDataGraphLine.Measurement.Range.InverseLerp(channelValue.Get());
                    }
                    else
                    {
                        yValue = channelValue.Get();
                    }
                    // A value flagged as an error is drawn as an error point, in ErrorColor unless
                    // the channel has its own colour.
                    if (channelValue.IsError.GetValueOrDefault())
                    {
                        pointType = global::GraphLine.PointType.Error;
                    }
                    if (liveDataGraphLine.DataChannel.Color.HasValue)
                    {
                        color = liveDataGraphLine.DataChannel.Color.Value;
                    }
                    else if (pointType == global::GraphLine.PointType.Error)
                    {
                        color = graphLines[i].ErrorColor;
                    }
                }
                else
                {
                    if (visibilityChanged)
                    {
                        GraphLineVisibilityChangedInternal(graphLines[i], userAction: false);
                    }
                    continue;
                }
                // The first real point fixes currentTime at the graph x offset, so time starts
                // there.
                currentTime = currentTime ?? xAxisOffset;
                isNoDataMessageVisible = false;
                point.x = currentTime.Value;
                point.y = yValue;
                // The data box and average are captured before AddPoint; comparing them afterwards
                // tells which events to raise.
                Rect actualDataBox = graphLines[i].ActualDataBox;
                float averageYValue = graphLines[i].AverageYValue;
                if (pointType != global::GraphLine.PointType.Fake)
                {
                    bool error = pointType == global::GraphLine.PointType.Error;
                    // Subclasses may recolour the segment or clear the error; an error point whose
                    // flag was cleared becomes Normal.
                    CheckGraphLineSegment(graphLines[i], point, ref color, ref error);
                    if (!error)
                    {
                        pointType = global::GraphLine.PointType.Normal;
                    }
                }
                graphLines[i].AddPoint(point, color, pointType);
                if (pointType != global::GraphLine.PointType.Fake)
                {
                    // Fake points stay out of every range and the x-scroll check, because they
                    // repeat an old value.
                    graphLines[i].YAxisTotalDataRange.TryAdd(point.y);
                    OnGraphLinePointAdded(graphLines[i]);
                }
                if (graphLineEventHandler != null)
                {
                    if (!Mathf.Approximately(graphLines[i].ActualDataBox.y, actualDataBox.y))
                    {
                        graphLines[i].EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.MinValueChange;
                        graphLines[i].EventArgs.MinValue = graphLines[i].ActualDataBox.y;
                        graphLineEventHandler(this, graphLines[i].EventArgs);
                    }
                    if (!Mathf.Approximately(graphLines[i].ActualDataBox.y + graphLines[i].ActualDataBox.height, actualDataBox.y + actualDataBox.height))
                    {
                        graphLines[i].EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.MaxValueChange;
                        graphLines[i].EventArgs.MaxValue = graphLines[i].ActualDataBox.y + graphLines[i].ActualDataBox.height;
                        graphLineEventHandler(this, graphLines[i].EventArgs);
                    }
                    if (!Mathf.Approximately(graphLines[i].AverageYValue, averageYValue))
                    {
                        graphLines[i].EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.AverageValueChange;
                        graphLines[i].EventArgs.AverageValue = graphLines[i].AverageYValue;
                        graphLineEventHandler(this, graphLines[i].EventArgs);
                    }
                }
                // Only visible lines on scaled axes feed the graph-wide ranges; NoScale lines are
                // fitted to these ranges instead.
                if (graphLines[i].Visible && pointType != global::GraphLine.PointType.Fake && graphLines[i].YAxis != GraphLineBase.Axis.RangedNoScale && graphLines[i].YAxis != GraphLineBase.Axis.ReverseRangedNoScale && graphLines[i].YAxis != GraphLineBase.Axis.RangedNoScaleAutorange && graphLines[i].YAxis != GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
                {
                    if (yAxisTotalDataRange.TryAdd(point.y) && !yAxisTotalDataRange.IsEmpty)
                    {
                        calcFlags |= CalcFlags.YAxisTotalDataRange;
                        if (hasReverseRangedNoScaleLines && yAxisRangeMode == AxisRangeMode.Auto)
                        {
                            calcFlags |= CalcFlags.YAxisRangeMode;
                        }
                    }
                    // currentYAxisDataRange only takes points inside the visible x window (after
                    // removing the line's offset). Growth triggers a y recalculation when the
                    // range is wide enough, or when the flat-line multipliers differ and can widen
                    // a flat range.
                    if (point.x - graphLines[i].XAxisOffset >= base.AxisMin.x && point.x - graphLines[i].XAxisOffset <= base.AxisMax.x && currentYAxisDataRange.TryAdd(point.y) && (!currentYAxisDataRange.IsEmpty || !Mathf.Approximately(flatLineRangeMinFixMultiplier, flatLineRangeMaxFixMultiplier)))
                    {
                        calcFlags |= CalcFlags.YAxisRangeMode;
                    }
                }
                if (visibilityChanged)
                {
                    GraphLineVisibilityChangedInternal(graphLines[i], userAction: false);
                }
            }
            // Each device gets a point pairing its clock with currentTime, letting AddMarker map
            // device timestamps onto graph time.
            lastAutoAddTime = currentTime;
            if (currentTime.HasValue)
            {
                for (int j = 0; j < devices.Count; j++)
                {
                    Device deviceEntry = devices[j];
                    deviceEntry.timeLine.AddPoint(new DeviceTimeLinePoint
                    {
                        TimeLineTime = deviceEntry.instance.Time,
                        GraphTime = currentTime.Value
                    });
                }
            }
            updateTimer = 0f;
        }
        OnLineGraphUpdate();
    }

    /// <summary>
    /// Live capacity is the number of samples that fit one axis width, plus 10. Example: a 60 s
    /// axis with no interval uses 0.033 s, so ceil(1818.2) + 10 = 1829. Every line is also
    /// un-hidden and its total range cleared.
    /// </summary>
    private void resetData()
    {
        int numEntries = ((playbackDataProvider == null) ? (Mathf.CeilToInt((base.AxisMax.x - base.AxisMin.x) / (updateInterval ?? 0.033f)) + 10) : 0);
        for (int i = 0; i < graphLines.Count; i++)
        {
            if (playbackDataProvider == null)
            {
                graphLines[i].DefaultCapacity = numEntries;
            }
            graphLines[i].Reset();
            graphLines[i].YAxisTotalDataRange.Reset();
            graphLines[i].Show();
        }
        currentYAxisDataRange.Reset();
    }

    /// <summary>
    /// Refused while a playback graph is running. A live recording that stops enters review mode.
    /// Event args go back to NaN so the next run raises fresh events.
    /// </summary>
    public virtual void Stop()
    {
        if (playbackDataProvider != null && recording)
        {
            Debug.LogError("Stop method not available for session review mode");
            return;
        }
        if (playbackDataProvider == null)
        {
            isNoDataMessageVisible = null;
        }
        // Urgent subscriptions and device Updated handlers made by Run or DoAddLine are removed
        // here.
        if (recording && urgentMeasurementReadingMode != 0 && SVClient.instance != null && SVClient.instance.IsConnected() && GenericDevice != null)
        {
            for (int i = 0; i < graphLines.Count; i++)
            {
                LiveDataGraphLine liveDataGraphLine = (LiveDataGraphLine)graphLines[i];
                SVClient.instance.UnsubscribeToUrgentMeasurement(graphLines[i].MeasurementID, OnUrgentMeasurement);
                if (urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.UseDeviceTime)
                {
                    liveDataGraphLine.Device.ScalarDataChannelEvents[graphLines[i].MeasurementID].Updated -= OnDataChannelUpdate;
                }
            }
        }
        if (recording)
        {
            reviewMode = true;
        }
        paused = false;
        recording = false;
        updateTimer = 0f;
        for (int j = 0; j < graphLines.Count; j++)
        {
            MutableGraphLineEventArgs eventArgs = graphLines[j].EventArgs;
            eventArgs.MinValue = float.NaN;
            eventArgs.MaxValue = float.NaN;
            eventArgs.AverageValue = float.NaN;
        }
    }

    /// <summary>
    /// Stop runs first because it sets reviewMode, which is then cleared. Afterwards lines, time
    /// bases, pause accounting, markers and device time lines are all empty, ready for a new Run.
    /// </summary>
    public override void ResetAll()
    {
        if (playbackDataProvider != null && recording)
        {
            Debug.LogError("ResetAll method not available for session review mode");
            return;
        }
        Stop();
        reviewMode = false;
        base.ResetAll();
        resetData();
        currentTime = null;
        timeBase = null;
        firstUrgentDataTime = null;
        lastAutoAddTime = null;
        xAxisOffset = 0f;
        ResetComments();
        for (int i = 0; i < devices.Count; i++)
        {
            devices[i].timeLine.Reset();
        }
        yAxisTotalDataRange.Reset();
    }

    private void ResetComments()
    {
        displayedMarkers.Clear();
        combinedStringsIndexes.Clear();
        markers.Clear();
    }

    /// <summary>
    /// Rebuilds all labels from scratch in marker order, so earlier markers claim space first.
    /// </summary>
    private void LayoutComments()
    {
        displayedMarkers.Clear();
        combinedStringsIndexes.Clear();
        for (int i = 0; i < markers.Count; i++)
        {
            LayoutComment(i);
        }
    }

    /// <summary>
    /// The pixel area labels must stay inside, and the current window position within it;
    /// subclasses with a scrolling view override both. By default it is the plot area at offset
    /// zero.
    /// </summary>
    protected virtual Rect VirtualGraphPixelExtent
    {
        get
        {
            return new Rect(0f, 0f, lineGraphGUIRect.width, lineGraphGUIRect.height);
        }
    }

    protected virtual Vector2 VirtualGraphWindowPixelPosition => Vector2.zero;

    /// <summary>
    /// Places one marker label near the top of the plot. Close overlapping labels are merged, other
    /// overlaps are pushed downward, and the label is dropped when there is no room or its text is
    /// already in the merged label.
    /// </summary>
    private void LayoutComment(int commentIndex)
    {
        Marker marker = markers[commentIndex];
        // A measurement marker is laid out only when its measurement has a marker config that is
        // not hidden.
        if (!string.IsNullOrEmpty(marker.MeasurementId) && (!graphLineMarkerConfig.TryGetValue(marker.MeasurementId, out var markerConfig) || markerConfig.hideMarkers))
        {
            return;
        }
        // Example: axis 0..60 with a timestamp of 15 gives 0.25; on an 800 px wide plot the label
        // is centred at pixel 200. Markers outside the x window, or NaN, are skipped.
        float rangedX = (marker.TimeStamp - base.AxisMin.x) / (base.AxisMax.x - base.AxisMin.x);
        if (!(rangedX >= 0f) || !(rangedX <= 1f))
        {
            return;
        }
        bool combined = false;
        float pixelX = rangedX * lineGraphGUIRect.width;
        Vector2 textSize = new Vector2(0f, 0f);
        float commentVerticalMargin = 0f;
        if (!string.IsNullOrEmpty(marker.Text))
        {
            commentVerticalMargin = CommentVerticalMargin;
            textSize = commentsTextStyle.CalcSize(new GUIContent(marker.Text));
        }
        Rect rect = new Rect(pixelX - textSize.x / 2f, commentVerticalMargin, textSize.x, textSize.y);
        bool canDisplay = true;
        int combinedIndex = 0;
        // Each overlap either merges or moves rect, after which the scan restarts at i = -1, so
        // the final position is checked against every label again.
        for (int i = 0; i < displayedMarkers.Count; i++)
        {
            DisplayedMarker displayedMarker = displayedMarkers[i];
            if (!Calc.RectsIntersect(displayedMarker.rect, rect))
            {
                continue;
            }
            float otherPixelX = displayedMarker.rangedPosition.x * lineGraphGUIRect.width;
            // Merging happens once per marker, and only when the two centres are closer than the
            // minimum pixel interval.
            if (canCombineComments && !combined && Mathf.Abs(pixelX - otherPixelX) < commentsMinimalAbsoluteInterval)
            {
                bool isNewText = true;
                List<int> indexes = combinedStringsIndexes[i];
                for (int j = 0; j < indexes.Count; j++)
                {
                    int markerIndex = indexes[j];
                    if (markers[markerIndex].Text == marker.Text)
                    {
                        isNewText = false;
                        break;
                    }
                }
                // The text is appended to the existing label, the combined rect is resized around
                // its old centre, and the scan restarts with that rect. Multi-line labels get one
                // line height per merged marker.
                if (isNewText)
                {
                    combinedStringsIndexes[i].Add(commentIndex);
                    if (!string.IsNullOrEmpty(marker.Text))
                    {
                        displayedMarker.text = displayedMarker.text + (multilineCombinedComments ? ";\r\n" : "; ") + marker.Text;
                    }
                    combined = true;
                    Vector2 combinedTextSize = commentsTextStyle.CalcSize(new GUIContent(displayedMarker.text));
                    if (multilineCombinedComments)
                    {
                        float height = commentsTextStyle.lineHeight * (float)combinedStringsIndexes[i].Count;
                        displayedMarker.rect.y = commentVerticalMargin;
                        displayedMarker.rect.height = height;
                    }
                    else
                    {
                        displayedMarker.rect.height = combinedTextSize.y;
                    }
                    displayedMarker.rect.x -= (combinedTextSize.x - displayedMarker.rect.width) / 2f;
                    displayedMarker.rect.width = combinedTextSize.x;
                    rect = displayedMarker.rect;
                    combinedIndex = i;
                    displayedMarker.rawIndex = null;
                    displayedMarkers[i] = displayedMarker;
                    i = -1;
                    continue;
                }
                // The same text is already shown at this spot, so the marker is not displayed.
                canDisplay = false;
                break;
            }
            // After a merge the combined rect overlaps its own label, which is ignored.
            if (combined && i == combinedIndex)
            {
                continue;
            }
            // Moves the label just below the overlapping one. If that reaches into the bottom half
            // of the x axis label height, the marker is dropped.
            rect.y = Mathf.Ceil(displayedMarker.rect.y + displayedMarker.rect.height);
            if (!(rect.y + rect.height > lineGraphGUIRect.height - xAxisMaxLabelSize.y / 2f))
            {
                i = -1;
                continue;
            }
            canDisplay = false;
            break;
        }
        Rect virtualGraphPixelExtent = VirtualGraphPixelExtent;
        Vector2 virtualGraphWindowPixelPosition = VirtualGraphWindowPixelPosition;
        // Keeps the label horizontally inside the virtual extent, shifting it right or left as a
        // whole.
        if (virtualGraphWindowPixelPosition.x + rect.x < virtualGraphPixelExtent.x)
        {
            rect.x = virtualGraphPixelExtent.x - virtualGraphWindowPixelPosition.x;
        }
        else if (virtualGraphWindowPixelPosition.x + rect.xMax > virtualGraphPixelExtent.xMax)
        {
            rect.x = virtualGraphPixelExtent.xMax - virtualGraphWindowPixelPosition.x - rect.width;
        }
        if (!combined && canDisplay)
        {
            displayedMarkers.Add(new DisplayedMarker
            {
                rect = rect,
                rangedPosition = new Vector2(rangedX, 0f),
                text = marker.Text,
                rawIndex = commentIndex
            });
            List<int> indexList = new List<int> { commentIndex };
            combinedStringsIndexes.Add(indexList);
        }
        else if (combined)
        {
            DisplayedMarker combinedMarker = displayedMarkers[combinedIndex];
            combinedMarker.rect = rect;
            combinedMarker.rawIndex = null;
            displayedMarkers[combinedIndex] = combinedMarker;
        }
    }

    /// <summary>
    /// Labels are drawn in a group on the plot's GUI rect, so their rects are relative to it.
    /// Single markers use their own text colour; merged ones use the default colour.
    /// </summary>
    private void DrawCommentStrings()
    {
        GUI.BeginGroup(lineGraphGUIRect);
        Color textColor = commentsTextStyle.normal.textColor;
        for (int i = 0; i < displayedMarkers.Count; i++)
        {
            DisplayedMarker displayedMarker = displayedMarkers[i];
            if (displayedMarker.rawIndex.HasValue)
            {
                GUIStyleState normal = commentsTextStyle.normal;
                Marker marker = markers[displayedMarker.rawIndex.Value];
                normal.textColor = marker.TextColor ?? textColor;
            }
            else
            {
                commentsTextStyle.normal.textColor = textColor;
            }
            TextAnchor alignment = commentsTextStyle.alignment;
            // A label clamped to either edge of the plot is aligned to that edge, so its text does
            // not overflow the plot.
            if (Mathf.Approximately(displayedMarker.rect.x, lineGraphRect.x))
            {
                commentsTextStyle.alignment = TextAnchor.LowerLeft;
            }
            else if (Mathf.Approximately(displayedMarker.rect.x + displayedMarker.rect.width, lineGraphRect.x + lineGraphRect.width))
            {
                commentsTextStyle.alignment = TextAnchor.LowerRight;
            }
            GUI.Label(displayedMarker.rect, displayedMarker.text, commentsTextStyle.Internal);
            commentsTextStyle.alignment = alignment;
        }
        commentsTextStyle.normal.textColor = textColor;
        GUI.EndGroup();
    }

    /// <summary>
    /// Draws a dashed vertical line at each label's x, from the plot's lower edge in pixel space up
    /// to the label's bottom, in the marker's line colour or the default.
    /// </summary>
    private void DrawCommentLines()
    {
        Color commentLineColor = CommentLineColor;
        for (int i = 0; i < displayedMarkers.Count; i++)
        {
            DisplayedMarker displayedMarker = displayedMarkers[i];
            Color lineColor;
            if (displayedMarker.rawIndex.HasValue)
            {
                Marker marker = markers[displayedMarker.rawIndex.Value];
                lineColor = marker.LineColor ?? commentLineColor;
            }
            else
            {
                lineColor = commentLineColor;
            }
            Vector2 rangedPosition = displayedMarker.rangedPosition;
            Rect rect = displayedMarker.rect;
            float x = rangedPosition.x;
            DrawVerticalDashedLine(lineGraphRect.x + lineGraphRect.width * x, lineGraphRect.y, lineGraphRect.y + lineGraphRect.height - (rect.y + rect.height), commentLineSegmentSize, commentLineSegmentSpacing, lineColor, true);
        }
    }

    /// <summary>
    /// The default of -1 places the comment at the current time.
    /// </summary>
    public void AddComment(string commentText, float timeStamp = -1f)
    {
        AddMarker(new Marker
        {
            Text = commentText,
            TimeStamp = timeStamp
        });
    }

    /// <summary>
    /// Converts the marker's timestamp to graph time, stores it, and asks for a layout of just this
    /// marker or of all markers. Review and playback graphs do not accept markers, and a graph
    /// without a time x axis ignores them.
    /// </summary>
    public void AddMarker(Marker marker)
    {
        if (reviewMode)
        {
            return;
        }
        if (playbackDataProvider != null)
        {
            Debug.LogError("Adding markers not allowed in playback mode");
        }
        else
        {
            if (!timeX)
            {
                return;
            }
            bool timeStampResolved = true;
            // A measurement marker with a valid timestamp in mode None carries device time. It is
            // translated through the device's time line, and is dropped when the time falls in a
            // pause or cannot be matched.
            if (!string.IsNullOrEmpty(marker.MeasurementId) && urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.None && !float.IsNaN(marker.TimeStamp) && marker.TimeStamp >= 0f)
            {
                timeStampResolved = false;
                if (items.TryGetValue(marker.MeasurementId, out var item) && item.graphLine != null)
                {
                    TimeLine<DeviceTimeLinePoint> timeLine = null;
                    for (int i = 0; i < devices.Count; i++)
                    {
                        Device deviceEntry = devices[i];
                        LiveDataGraphLine liveDataGraphLine = (LiveDataGraphLine)item.graphLine;
                        if (deviceEntry.instance == liveDataGraphLine.Device)
                        {
                            timeLine = deviceEntry.timeLine;
                            break;
                        }
                    }
                    if (timeLine != null && !timeLine.IsPause(marker.TimeStamp))
                    {
                        DeviceTimeLinePoint targetPoint = new DeviceTimeLinePoint
                        {
                            TimeLineTime = marker.TimeStamp
                        };
                        if (timeLine.TryGetPoint(ref targetPoint, out var nextPoint))
                        {
                            if (!nextPoint.HasValue)
                            {
                                marker.TimeStamp = targetPoint.GraphTime;
                            }
                            else
                            {
                                // Between two recorded pairs the marker goes to the midpoint of
                                // their graph times.
                                marker.TimeStamp = (targetPoint.GraphTime + nextPoint.Value.GraphTime) / 2f;
                            }
                            timeStampResolved = true;
                        }
                    }
                }
            }
            else if (paused)
            {
                if (!lastAutoAddTime.HasValue)
                {
                    return;
                }
                marker.TimeStamp = lastAutoAddTime.Value;
            }
            else if (float.IsNaN(marker.TimeStamp) || !(marker.TimeStamp >= 0f))
            {
                float? time = currentTime;
                if (!time.HasValue)
                {
                    return;
                }
                marker.TimeStamp = time.GetValueOrDefault();
            }
            else
            {
                // Any other explicit timestamp is absolute, and the time base, pauses and offset
                // are removed. Example: timeBase 100, 5 s paused, offset 0: a timestamp of 130
                // becomes 25.
                marker.TimeStamp -= (timeBase ?? 0f) + totalPauseDuration - xAxisOffset;
            }
            if (!timeStampResolved)
            {
                return;
            }
            // Hidden measurement markers are still stored, so showing them later only needs a
            // relayout.
            markers.Add(marker);
            bool markerShown = true;
            if (!string.IsNullOrEmpty(marker.MeasurementId))
            {
                markerShown = false;
                if (graphLineMarkerConfig.TryGetValue(marker.MeasurementId, out var markerConfig))
                {
                    markerShown = !markerConfig.hideMarkers;
                }
            }
            if (!markerShown)
            {
                return;
            }
            // One pending marker asks for a layout of the last marker only; a second one before
            // the next GUI pass escalates to a full comment relayout, because LastComment would
            // place only the newest.
            if (IsLayoutFlagSet(LayoutFlags.LastComment))
            {
                ClearLayoutFlag(LayoutFlags.LastComment);
                layoutFlags |= LayoutFlags.AllComments;
            }
            else if (!IsLayoutFlagSet(LayoutFlags.AllComments))
            {
                layoutFlags |= LayoutFlags.LastComment;
            }
        }
    }

    /// <summary>
    /// Draws in pixel space: first the playback position (a quad when wider than 1 px, else a
    /// single line), then lines using GL rendering, then the comment lines, so comment lines are
    /// drawn over the data.
    /// </summary>
    protected override void OnGraphPostRender()
    {
        base.OnGraphPostRender();
        OnLineGraphPrePostRender();
        if (visible)
        {
            GL.PushMatrix();
            GL.LoadPixelMatrix();
            Color color = new Color(0.153f, 0.694f, 0.867f, 1f);
            if (playbackPositionLineRect.width > 1f)
            {
                GL.Begin(GL.QUADS);
                GL.Color(guiEnabled ? color : (disabledGUITintColor * color));
                GL.Vertex3(playbackPositionLineRect.x, playbackPositionLineRect.y + playbackPositionLineRect.height, 0f);
                GL.Vertex3(playbackPositionLineRect.x + playbackPositionLineRect.width, playbackPositionLineRect.y + playbackPositionLineRect.height, 0f);
                GL.Vertex3(playbackPositionLineRect.x + playbackPositionLineRect.width, playbackPositionLineRect.y, 0f);
                GL.Vertex3(playbackPositionLineRect.x, playbackPositionLineRect.y, 0f);
                GL.End();
            }
            else if (playbackPositionLineRect.width > 0f)
            {
                GL.Begin(GL.LINES);
                GL.Color(guiEnabled ? color : (disabledGUITintColor * color));
                GL.Vertex3(playbackPositionLineRect.x, playbackPositionLineRect.y, 0f);
                GL.Vertex3(playbackPositionLineRect.x, playbackPositionLineRect.y + playbackPositionLineRect.height, 0f);
                GL.End();
            }
            GL.PopMatrix();
            for (int i = 0; i < graphLines.Count; i++)
            {
                if (graphLines[i].LineRenderMode == GraphLineBase.RenderMode.GL)
                {
                    graphLines[i].RenderUsingGL();
                }
            }
            GL.PushMatrix();
            GL.LoadPixelMatrix();
            DrawCommentLines();
            GL.PopMatrix();
        }
        OnLineGraphPostRender();
    }

    /// <summary>
    /// A border insets the plot by 1 px on each side. A height change of a pixel or more changes
    /// the padded y range, which depends on pixel height, so it is recalculated.
    /// </summary>
    protected void CalcLineGraphRect()
    {
        Rect rect = lineGraphRect;
        lineGraphRect = graphRect;
        if (drawBorder)
        {
            lineGraphRect.y += 1f;
            lineGraphRect.height -= 2f;
            lineGraphRect.x += 1f;
            lineGraphRect.width -= 2f;
            lineGraphGUIRect = Calc.RectToGUI(lineGraphRect);
        }
        else
        {
            lineGraphGUIRect = guiGraphRect;
        }
        if (Mathf.Abs(rect.height - lineGraphRect.height) >= 1f)
        {
            calcFlags |= CalcFlags.YAxisRangeMode;
        }
    }

    /// <summary>
    /// Layout flags are handled before drawing so rects are current. The static mouse flag tracks
    /// the left button from GUI events for OnLineGraphUpdate.
    /// </summary>
    protected override void OnGraphGUI()
    {
        base.OnGraphGUI();
        if (layoutFlags != 0)
        {
            ProcessLayoutFlags();
        }
        if (Event.current.isMouse && Event.current.button == 0)
        {
            if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseDrag)
            {
                guiIsLeftMouseButtonDown = true;
            }
            else if (Event.current.type == EventType.MouseUp)
            {
                guiIsLeftMouseButtonDown = false;
            }
        }
        bool enabled = GUI.enabled;
        // A disabled graph draws with GUI.enabled false and restores it at the end.
        if (enabled && !guiEnabled)
        {
            GUI.enabled = false;
        }
        if (visible)
        {
            // The no-data message shows in playback, or while recording unpaused, and only when a
            // state says data is still missing and the message has a height.
            if ((playbackDataProvider != null || (recording && !paused)) && isNoDataMessageVisible.HasValue && isNoDataMessageVisible.Value && noDataMessageRect.height > 0f)
            {
                GUI.Label(noDataMessageRect, combinedNoDataMessage, noDataMessageStyle.Internal);
            }
            // The vertical legend is drawn inside the plot's GUI rect and the horizontal one
            // inside the boxed legend table; the simple layout uses no group.
            if (lineLegendLayoutType == LegendLayoutType.VerticalGroup)
            {
                GUI.BeginGroup(lineGraphGUIRect);
            }
            else if (lineLegendLayoutType == LegendLayoutType.HorizontalGroup)
            {
                GUI.BeginGroup(legendTableRect, GUIContent.none, GUI.skin.box);
            }
            for (int i = 0; i < graphLines.Count; i++)
            {
                if (graphLines[i].LineRenderMode == GraphLineBase.RenderMode.GUI)
                {
                    graphLines[i].RenderUsingGUI();
                }
                // A legend toggle can change Visible inside DrawLegend; the change is reported as
                // a user action.
                bool visible = graphLines[i].Visible;
                graphLines[i].DrawLegend();
                if (visible != graphLines[i].Visible)
                {
                    GraphLineVisibilityChangedInternal(graphLines[i], userAction: true);
                }
            }
            if (lineLegendLayoutType != 0)
            {
                GUI.EndGroup();
            }
            DrawCommentStrings();
        }
        OnLineGraphGUI();
        OnPostGUI();
        if (enabled && !guiEnabled)
        {
            GUI.enabled = true;
        }
    }

    /// <summary>
    /// Measures the pause as currentTime minus lastAutoAddTime, optionally marks it, then rewinds
    /// currentTime so plotting continues without a gap. The marker is passed in absolute time;
    /// AddMarker subtracts the same terms again, so it lands at lastAutoAddTime. Pauses shorter
    /// than a second get no marker.
    /// </summary>
    private void DoResume()
    {
        if (!lastAutoAddTime.HasValue)
        {
            return;
        }
        if (!currentTime.HasValue)
        {
            return;
        }
        float pauseDuration = currentTime.Value - lastAutoAddTime.Value;
        if (AutoAddsPauseMarkers)
        {
            int pauseSeconds = Mathf.FloorToInt(pauseDuration);
            if (pauseSeconds > 0)
            {
                string timeLabel = Calc.GetTimeLabel(pauseSeconds);
                AddComment("Paused " + timeLabel, lastAutoAddTime.Value + (timeBase ?? 0f) + totalPauseDuration - xAxisOffset);
            }
        }
        currentTime = lastAutoAddTime;
        // Later timestamps subtract this growing sum, which closes the gap.
        totalPauseDuration += pauseDuration;
    }

    /// <summary>
    /// Before Start, a playback graph only cancels the pause Start would apply. Live mode None
    /// resumes through DoResume here; urgent modes do it on the next reading.
    /// </summary>
    public virtual bool Resume()
    {
        if (!BehaviourStarted && playbackDataProvider != null)
        {
            pauseOnStart = false;
        }
        if (!recording || !paused)
        {
            return false;
        }
        paused = false;
        if (playbackDataProvider == null && urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.None)
        {
            DoResume();
        }
        return true;
    }

    public override void Layout(Rect rect)
    {
        base.Layout(rect);
        calcFlags |= CalcFlags.TransformedData;
        layoutFlags |= LayoutFlags.All;
    }

    /// <summary>
    /// In relative mode the interval in seconds becomes pixels. Example: 2 s on a 60 s axis drawn
    /// 600 px wide gives 20 px.
    /// </summary>
    private void AdjustCommentsMinimalAbsoluteInterval()
    {
        if (!commentsMinimalIntervalIsAbsolute)
        {
            commentsMinimalAbsoluteInterval = commentsMinimalInterval / (base.AxisMax.x - base.AxisMin.x) * lineGraphRect.width;
        }
        else
        {
            commentsMinimalAbsoluteInterval = commentsMinimalInterval;
        }
    }

    /// <summary>
    /// Applies a new y range. It lays out everything else but keeps the comment flags as they were,
    /// since a y change does not move labels. NoScale lines get data boxes forced to the range with
    /// the margin removed, or NaN when too narrow.
    /// </summary>
    private void SetYAxisRange(float yAxisMin, float yAxisMax)
    {
        Vector2 axisMin = base.AxisMin;
        Vector2 axisMax = base.AxisMax;
        axisMin.y = yAxisMin;
        axisMax.y = yAxisMax;
        LayoutFlags previousLayoutFlags = layoutFlags;
        layoutFlags |= LayoutFlags.All;
        if ((previousLayoutFlags & LayoutFlags.AllComments) != LayoutFlags.AllComments)
        {
            ClearLayoutFlag(LayoutFlags.AllComments);
        }
        if ((previousLayoutFlags & LayoutFlags.LastComment) == LayoutFlags.LastComment)
        {
            layoutFlags |= LayoutFlags.LastComment;
        }
        base.AxisMin = axisMin;
        base.AxisMax = axisMax;
        float forcedYMin = base.AxisMin.y;
        float forcedYMax = base.AxisMax.y;
        bool adjusted = TryReverseAdjustYAxisAutoRange(lineGraphRect.height, ref forcedYMin, ref forcedYMax);
        for (int i = 0; i < graphLines.Count; i++)
        {
            graphLines[i].AxisMin = base.AxisMin;
            graphLines[i].AxisMax = base.AxisMax;
            if (CanForceDataBoxYMin(graphLines[i]))
            {
                graphLines[i].DataBoxForcedYMin = (adjusted ? forcedYMin : float.NaN);
            }
            if (CanForceDataBoxYMax(graphLines[i]))
            {
                graphLines[i].DataBoxForcedYMax = (adjusted ? forcedYMax : float.NaN);
            }
        }
    }

    /// <summary>
    /// An x change needs visible point ranges, a y recalculation and a full comment relayout. A
    /// y-only change leaves the comment flags as they were. The new minimum is then copied to every
    /// line, with forced data box minimums for eligible lines.
    /// </summary>
    public override Vector2 AxisMin
    {
        get
        {
            return base.AxisMin;
        }
        set
        {
            bool xChanged = !Mathf.Approximately(base.AxisMin.x, value.x);
            calcFlags |= CalcFlags.TransformedData;
            if (xChanged)
            {
                calcFlags |= CalcFlags.VisiblePointRange | CalcFlags.YAxisRangeMode;
            }
            LayoutFlags previousLayoutFlags = layoutFlags;
            layoutFlags |= LayoutFlags.All;
            if (!xChanged)
            {
                if ((previousLayoutFlags & LayoutFlags.AllComments) != LayoutFlags.AllComments)
                {
                    ClearLayoutFlag(LayoutFlags.AllComments);
                }
                if ((previousLayoutFlags & LayoutFlags.LastComment) == LayoutFlags.LastComment)
                {
                    layoutFlags |= LayoutFlags.LastComment;
                }
            }
            base.AxisMin = value;
            float forcedYMin = base.AxisMin.y;
            float forcedYMax = base.AxisMax.y;
            bool adjusted = TryReverseAdjustYAxisAutoRange(lineGraphRect.height, ref forcedYMin, ref forcedYMax);
            for (int i = 0; i < graphLines.Count; i++)
            {
                graphLines[i].AxisMin = base.AxisMin;
                if (CanForceDataBoxYMin(graphLines[i]))
                {
                    graphLines[i].DataBoxForcedYMin = (adjusted ? forcedYMin : float.NaN);
                }
            }
        }
    }

    /// <summary>
    /// Mirror of the AxisMin setter for the upper bound.
    /// </summary>
    public override Vector2 AxisMax
    {
        get
        {
            return base.AxisMax;
        }
        set
        {
            bool xChanged = !Mathf.Approximately(base.AxisMax.x, value.x);
            calcFlags |= CalcFlags.TransformedData;
            if (xChanged)
            {
                calcFlags |= CalcFlags.VisiblePointRange | CalcFlags.YAxisRangeMode;
            }
            LayoutFlags previousLayoutFlags = layoutFlags;
            layoutFlags |= LayoutFlags.All;
            if (!xChanged)
            {
                if ((previousLayoutFlags & LayoutFlags.AllComments) != LayoutFlags.AllComments)
                {
                    ClearLayoutFlag(LayoutFlags.AllComments);
                }
                if ((previousLayoutFlags & LayoutFlags.LastComment) == LayoutFlags.LastComment)
                {
                    layoutFlags |= LayoutFlags.LastComment;
                }
            }
            base.AxisMax = value;
            float forcedYMin = base.AxisMin.y;
            float forcedYMax = base.AxisMax.y;
            bool adjusted = TryReverseAdjustYAxisAutoRange(lineGraphRect.height, ref forcedYMin, ref forcedYMax);
            for (int i = 0; i < graphLines.Count; i++)
            {
                graphLines[i].AxisMax = base.AxisMax;
                if (CanForceDataBoxYMax(graphLines[i]))
                {
                    graphLines[i].DataBoxForcedYMax = (adjusted ? forcedYMax : float.NaN);
                }
            }
        }
    }

    private bool IsCalcFlagSet(CalcFlags flag)
    {
        return (calcFlags & flag) == flag;
    }

    private void ClearCalcFlag(CalcFlags flag)
    {
        calcFlags &= ~flag;
    }

    private bool IsLayoutFlagSet(LayoutFlags flag)
    {
        return (layoutFlags & flag) == flag;
    }

    private void ClearLayoutFlag(LayoutFlags flag)
    {
        layoutFlags &= ~flag;
    }

    /// <summary>
    /// Visible point ranges are computed before transformed data is rebuilt, and the y range last,
    /// since it reads the visible ranges.
    /// </summary>
    private void ProcessCalcFlags()
    {
        if (IsCalcFlagSet(CalcFlags.VisiblePointRange))
        {
            for (int i = 0; i < graphLines.Count; i++)
            {
                graphLines[i].CalculateVisiblePointRange();
            }
            ClearCalcFlag(CalcFlags.VisiblePointRange);
        }
        if (IsCalcFlagSet(CalcFlags.TransformedData))
        {
            for (int j = 0; j < graphLines.Count; j++)
            {
                graphLines[j].RebuildTransformedData();
            }
            ClearCalcFlag(CalcFlags.TransformedData);
        }
        ProcessYAxisRangeCalcFlags();
    }

    /// <summary>
    /// Computes the auto range for another pixel height without applying it. As a side effect it
    /// clears the pending y-range flag and updates currentYAxisDataRange.
    /// </summary>
    protected bool TryCalculateVisibleYAxisAutoRange(float yAxisPixelHeight, out float yAxisMin, out float yAxisMax)
    {
        calcFlags |= CalcFlags.YAxisRangeMode;
        return ProcessYAxisRangeCalcFlags(ref calcFlags, yAxisPixelHeight, out yAxisMin, out yAxisMax, false);
    }

    private void ProcessYAxisRangeCalcFlags()
    {
        ProcessYAxisRangeCalcFlags(ref calcFlags, lineGraphRect.height, out var _, out var _);
    }

    /// <summary>
    /// In auto mode a grown total range first refits NoScale lines. A pending y recalculation then
    /// computes the visible range, refits autorange lines and, unless a subclass handles the
    /// values, applies it, or the default y axis when nothing usable was found. Both flags are
    /// cleared at the end.
    /// </summary>
    private bool ProcessYAxisRangeCalcFlags(ref CalcFlags calcFlags, float yAxisPixelHeight, out float yAxisMin, out float yAxisMax, bool canSetYAxisRange = true)
    {
        bool result = false;
        yAxisMin = 0f;
        yAxisMax = 0f;
        if ((calcFlags & CalcFlags.YAxisTotalDataRange) == CalcFlags.YAxisTotalDataRange && yAxisRangeMode == AxisRangeMode.Auto)
        {
            calcFlags &= ~CalcFlags.YAxisTotalDataRange;
            HandleNoScaleGraphLines(CalcFlags.YAxisTotalDataRange);
        }
        if ((calcFlags & CalcFlags.YAxisRangeMode) == CalcFlags.YAxisRangeMode)
        {
            result = InternalTryCalculateVisibleYAxisAutoRange(yAxisPixelHeight, out yAxisMin, out yAxisMax, out currentYAxisDataRange);
            HandleNoScaleGraphLines(calcFlags);
            if (yAxisRangeMode == AxisRangeMode.Auto && canSetYAxisRange && !WillSetYAxisMinMax(yAxisMin, yAxisMax))
            {
                if (result)
                {
                    SetYAxisRange(yAxisMin, yAxisMax);
                }
                else
                {
                    SetYAxisRange(DefaultAxisMin.y, DefaultAxisMax.y);
                }
            }
            calcFlags &= ~CalcFlags.YAxisRangeMode;
        }
        else
        {
            HandleNoScaleGraphLines(calcFlags);
        }
        calcFlags &= ~CalcFlags.YAxisTotalDataRange;
        return result;
    }

    /// <summary>
    /// Comment work runs first and uses the previous rects; the rect, legend, message and playback
    /// line follow in that order.
    /// </summary>
    private void ProcessLayoutFlags()
    {
        if (IsLayoutFlagSet(LayoutFlags.AllComments))
        {
            LayoutComments();
            ClearLayoutFlag(LayoutFlags.AllComments);
        }
        if (IsLayoutFlagSet(LayoutFlags.LastComment))
        {
            if (markers.Count > 0)
            {
                LayoutComment(markers.Count - 1);
            }
            ClearLayoutFlag(LayoutFlags.LastComment);
        }
        if (IsLayoutFlagSet(LayoutFlags.CommentsMinimalAbsoluteInterval))
        {
            AdjustCommentsMinimalAbsoluteInterval();
            ClearLayoutFlag(LayoutFlags.CommentsMinimalAbsoluteInterval);
        }
        if (IsLayoutFlagSet(LayoutFlags.LineGraphRect))
        {
            CalcLineGraphRect();
            ClearLayoutFlag(LayoutFlags.LineGraphRect);
        }
        if (IsLayoutFlagSet(LayoutFlags.Legend))
        {
            LayoutLegend();
            ClearLayoutFlag(LayoutFlags.Legend);
        }
        if (IsLayoutFlagSet(LayoutFlags.NoDataMessage))
        {
            LayoutNoDataMessage();
            ClearLayoutFlag(LayoutFlags.NoDataMessage);
        }
        if (IsLayoutFlagSet(LayoutFlags.PlaybackPosition))
        {
            LayoutPlaybackPositionLine();
            ClearLayoutFlag(LayoutFlags.PlaybackPosition);
        }
    }

    /// <summary>
    /// The message takes 70% of the plot width and is centred. Calc.CalcSize receives that width,
    /// the plot height and 20 and reports a font size into noDataMessageFontSize, and its returned
    /// height is used; starting from the original font each time keeps the fit from drifting. An
    /// empty message gets height 0, which disables drawing.
    /// </summary>
    protected void LayoutNoDataMessage()
    {
        if (isNoDataMessageVisible.HasValue && isNoDataMessageVisible.Value)
        {
            if (string.IsNullOrEmpty(combinedNoDataMessage))
            {
                noDataMessageRect.height = 0f;
                return;
            }
            noDataMessageRect = lineGraphGUIRect;
            noDataMessageRect.width *= 0.7f;
            noDataMessageStyle.font = originalNoDataMessageFont;
            noDataMessageRect.height = Calc.CalcSize(noDataMessageStyle, combinedNoDataMessage, new Vector2(noDataMessageRect.width, noDataMessageRect.height), 20, out noDataMessageFontSize).y;
            noDataMessageRect.x = lineGraphGUIRect.x + lineGraphGUIRect.width / 2f - noDataMessageRect.width / 2f;
            noDataMessageRect.y = lineGraphGUIRect.y + lineGraphGUIRect.height / 2f - noDataMessageRect.height / 2f;
        }
    }

    /// <summary>
    /// True if any visible line has every flag in flagsIncluded and none in flagsExcluded.
    /// </summary>
    protected bool HasGraphLinesWithYAxisFlags(GraphLineBase.AxisFlags flagsIncluded, GraphLineBase.AxisFlags flagsExcluded = 0)
    {
        for (int i = 0; i < graphLines.Count; i++)
        {
            if (!graphLines[i].Visible)
            {
                continue;
            }
            GraphLineBase.AxisFlags yAxisFlags = graphLines[i].YAxisFlags;
            if ((yAxisFlags & flagsExcluded) == 0 && (yAxisFlags & flagsIncluded) == flagsIncluded)
            {
                return true;
            }
        }
        return false;
    }

    private void HandleNoScaleGraphLines()
    {
        HandleNoScaleGraphLines(calcFlags);
    }

    /// <summary>
    /// Forces the data box of NoScale lines. Plain NoScale lines follow the total data range.
    /// Autorange lines follow the visible range in auto mode and the total range otherwise. When
    /// the chosen range is empty, the padded axis range is used, or NaN if the axis span is too
    /// small.
    /// </summary>
    private void HandleNoScaleGraphLines(CalcFlags calcFlags)
    {
        if ((calcFlags & (CalcFlags.YAxisRangeMode | CalcFlags.YAxisTotalDataRange)) == 0)
        {
            return;
        }
        float yAxisMin = AxisMin.y;
        float yAxisMax = AxisMax.y;
        bool adjusted = TryReverseAdjustYAxisAutoRange(lineGraphRect.height, ref yAxisMin, ref yAxisMax);
        for (int i = 0; i < graphLines.Count; i++)
        {
            if (graphLines[i].YAxis == GraphLineBase.Axis.RangedNoScale || graphLines[i].YAxis == GraphLineBase.Axis.ReverseRangedNoScale)
            {
                if ((calcFlags & CalcFlags.YAxisTotalDataRange) == 0)
                {
                    continue;
                }
                if (!yAxisTotalDataRange.IsEmpty)
                {
                    graphLines[i].DataBoxForcedYMin = yAxisTotalDataRange.Min;
                    graphLines[i].DataBoxForcedYMax = yAxisTotalDataRange.Max;
                    continue;
                }
            }
            else if (graphLines[i].YAxis == GraphLineBase.Axis.RangedNoScaleAutorange || graphLines[i].YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
            {
                if (yAxisRangeMode == AxisRangeMode.Auto)
                {
                    if ((calcFlags & CalcFlags.YAxisRangeMode) == 0)
                    {
                        continue;
                    }
                    if (!currentYAxisDataRange.IsEmpty)
                    {
                        graphLines[i].DataBoxForcedYMin = currentYAxisDataRange.Min;
                        graphLines[i].DataBoxForcedYMax = currentYAxisDataRange.Max;
                        continue;
                    }
                }
                else
                {
                    if ((calcFlags & CalcFlags.YAxisTotalDataRange) == 0)
                    {
                        continue;
                    }
                    if (!yAxisTotalDataRange.IsEmpty)
                    {
                        graphLines[i].DataBoxForcedYMin = yAxisTotalDataRange.Min;
                        graphLines[i].DataBoxForcedYMax = yAxisTotalDataRange.Max;
                        continue;
                    }
                }
            }
            else
            {
                continue;
            }
            if (adjusted)
            {
                graphLines[i].DataBoxForcedYMin = yAxisMin;
                graphLines[i].DataBoxForcedYMax = yAxisMax;
            }
            else
            {
                graphLines[i].DataBoxForcedYMin = float.NaN;
                graphLines[i].DataBoxForcedYMax = float.NaN;
            }
        }
    }

    /// <summary>
    /// Subclasses return true to apply the computed y range themselves; the default lets this class
    /// apply it.
    /// </summary>
    protected virtual bool WillSetYAxisMinMax(float yAxisMin, float yAxisMax)
    {
        return false;
    }

    /// <summary>
    /// Moving the frame moves the plot rect, so each line's drawing origin follows at once.
    /// </summary>
    public override Vector2 FrameOrigin
    {
        get
        {
            return base.FrameOrigin;
        }
        set
        {
            base.FrameOrigin = value;
            CalcLineGraphRect();
            Vector2 drawingOrigin = new Vector2(lineGraphRect.x, lineGraphRect.y);
            for (int i = 0; i < graphLines.Count; i++)
            {
                graphLines[i].DrawingOrigin = drawingOrigin;
            }
        }
    }

    protected IDevice GenericDevice
    {
        get
        {
            return device;
        }
    }

    protected ISessionPlaybackDataProvider PlaybackDataProvider
    {
        get
        {
            return playbackDataProvider;
        }
    }

    protected float? CurrentTime
    {
        get
        {
            return currentTime;
        }
    }

    /// <summary>
    /// Returns null for unknown ids and for entries without a line.
    /// </summary>
    protected CustomGraphLine GetLineByMeasurementId(string measurementID)
    {
        items.TryGetValue(measurementID, out var item);
        return item.graphLine;
    }

    /// <summary>
    /// Unity runs Awake during AddComponent on an active object, so OnAwake sees no provider; these
    /// fields are set before OnAfterAwake and Start. A playback graph starts paused unless Resume
    /// is called before Start.
    /// </summary>
    public static T Create<T>(GameObject go, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, ConfigSettings config) where T : LineGraphTraining
    {
        T result = go.AddComponent<T>();
        result.playbackDataProvider = playbackDataProvider;
        result.playbackControl = playbackControl;
        result.pauseOnStart = true;
        result.config = config;
        result.OnAfterAwake();
        return result;
    }

    /// <summary>
    /// Live counterpart: only the device is set, and Run must be called to start sampling.
    /// </summary>
    public static T Create<T>(GameObject go, IDevice device) where T : LineGraphTraining
    {
        T result = go.AddComponent<T>();
        result.device = device;
        result.OnAfterAwake();
        return result;
    }

    protected virtual void OnAfterAwake()
    {
    }

    public void AddLine(string measurementId, GraphLine.ConfigSettings config = default)
    {
        AddLine(measurementId, string.Empty, config);
    }

    public void AddLine(string measurementId, string noDataMessage, GraphLine.ConfigSettings config = default)
    {
        DoAddLine(measurementId, noDataMessage, config);
    }

    /// <summary>
    /// Creates the line for the current mode, applies flagged settings, registers it and fits it
    /// into the current axes, recording state and playback data. A second add for the same id logs
    /// an error and returns null.
    /// </summary>
    protected virtual CustomGraphLine DoAddLine(string measurementId, string noDataMessage, GraphLine.ConfigSettings config = default)
    {
        CustomGraphLine result = null;
        // An entry without a prior SetGraphLineShown call starts visible.
        if (!items.TryGetValue(measurementId, out var item))
        {
            item.visible = true;
        }
        if (item.graphLine == null)
        {
            PlaybackDataGraphLine playbackDataGraphLine = ((playbackDataProvider != null) ? new PlaybackDataGraphLine(measurementId, noDataMessage, config, playbackDataProvider) : null);
            LiveDataGraphLine liveDataGraphLine = ((GenericDevice != null) ? new LiveDataGraphLine(measurementId, noDataMessage, config, GenericDevice) : null);
            // A live line is chosen whenever a device exists; otherwise the playback line is used.
            result = ((liveDataGraphLine == null) ? ((CustomGraphLine)playbackDataGraphLine) : ((CustomGraphLine)liveDataGraphLine));
            if ((config.Flags & GraphLine.ConfigSettings.Flag.LineWidth) == GraphLine.ConfigSettings.Flag.LineWidth)
            {
                result.LineWidth = config.LineWidth;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.DisabledLineTintColor) == GraphLine.ConfigSettings.Flag.DisabledLineTintColor)
            {
                result.DisabledLineTintColor = config.DisabledLineTintColor;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.YAxis) == GraphLine.ConfigSettings.Flag.YAxis)
            {
                result.YAxis = config.YAxis;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.LineRenderMode) == GraphLine.ConfigSettings.Flag.LineRenderMode)
            {
                result.LineRenderMode = config.LineRenderMode;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.LineColor) == GraphLine.ConfigSettings.Flag.LineColor)
            {
                result.LineColor = config.LineColor;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.LegendText) == GraphLine.ConfigSettings.Flag.LegendText)
            {
                result.Legend = config.LegendText;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.LegendIsVisibilityToggle) == GraphLine.ConfigSettings.Flag.LegendIsVisibilityToggle)
            {
                result.LegendIsVisibilityToggle = config.LegendIsVisibilityToggle;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.LegendColor) == GraphLine.ConfigSettings.Flag.LegendColor)
            {
                result.LegendColor = config.LegendColor;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.LegendFontSize) == GraphLine.ConfigSettings.Flag.LegendFontSize)
            {
                result.LegendFontSize = config.LegendFontSize;
            }
            if ((config.Flags & GraphLine.ConfigSettings.Flag.ErrorId) == GraphLine.ConfigSettings.Flag.ErrorId)
            {
                result.ErrorID = config.ErrorId;
            }
            // No-data messages from all lines are joined with newlines into one centred message.
            if (!string.IsNullOrEmpty(result.NoDataMessage))
            {
                if (!string.IsNullOrEmpty(combinedNoDataMessage))
                {
                    combinedNoDataMessage += '\n';
                }
                combinedNoDataMessage += result.NoDataMessage;
                layoutFlags |= LayoutFlags.NoDataMessage;
            }
            if (result.Config.MarkersAllowed)
            {
                SetMarkerAttributes(result.MeasurementID, result.Config.MarkerAttributes.Value);
                // After Start, a playback line loads its markers and points here; before Start,
                // Start loads them for every line.
                if (BehaviourStarted && playbackDataProvider != null)
                {
                    PlaybackAddMarkers(result.MeasurementID);
                }
            }
            item.graphLine = result;
            items[result.MeasurementID] = item;
            graphLines.Add(result);
            // Live lines share one device entry, counted per line, which holds the device time
            // line used for markers.
            if (liveDataGraphLine != null)
            {
                bool deviceFound = false;
                for (int i = 0; i < devices.Count; i++)
                {
                    Device deviceEntry = devices[i];
                    if (deviceEntry.instance == liveDataGraphLine.Device)
                    {
                        deviceFound = true;
                        deviceEntry.numGraphLines++;
                        devices[i] = deviceEntry;
                        break;
                    }
                }
                if (!deviceFound)
                {
                    devices.Add(new Device
                    {
                        instance = liveDataGraphLine.Device,
                        numGraphLines = 1,
                        timeLine = new TimeLine<DeviceTimeLinePoint>()
                    });
                }
            }
            result.Index = graphLines.Count - 1;
            result.AxisMin = AxisMin;
            result.AxisMax = AxisMax;
            // The line's data box is forced only for NoScale kinds; see CanForceDataBoxYMin.
            float forcedYMin = AxisMin.y;
            float forcedYMax = AxisMax.y;
            bool adjusted = TryReverseAdjustYAxisAutoRange(lineGraphRect.height, ref forcedYMin, ref forcedYMax);
            if (CanForceDataBoxYMin(result))
            {
                result.DataBoxForcedYMin = (adjusted ? forcedYMin : float.NaN);
            }
            if (CanForceDataBoxYMax(result))
            {
                result.DataBoxForcedYMax = (adjusted ? forcedYMax : float.NaN);
            }
            result.DrawingRect = lineGraphRect;
            if (playbackDataProvider == null)
            {
                result.DefaultCapacity = Mathf.CeilToInt((base.AxisMax.x - base.AxisMin.x) / (updateInterval ?? 0.033f)) + 10;
            }
            result.OverrideDefaultLegendBehaviour = lineLegendLayoutType != LegendLayoutType.Simple;
            result.DataPointsSorted = GenericDevice == null || urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.None;
            result.YAxisAutoRangeEnabled = yAxisRangeMode == AxisRangeMode.Auto;
            result.YAxisFlipped = YAxisFlipped;
            // A line added during an urgent recording subscribes at once; otherwise Run does it.
            if (recording && urgentMeasurementReadingMode != 0 && SVClient.instance != null && SVClient.instance.IsConnected() && liveDataGraphLine != null)
            {
                if (!isNoDataMessageVisible.HasValue)
                {
                    isNoDataMessageVisible = true;
                }
                SVClient.instance.SubscribeToUrgentMeasurement(result.MeasurementID, OnUrgentMeasurement);
                if (urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.UseDeviceTime)
                {
                    liveDataGraphLine.Device.ScalarDataChannelEvents[result.MeasurementID].Updated += OnDataChannelUpdate;
                }
            }
            if (BehaviourStarted && playbackDataProvider != null)
            {
                PlaybackAddPointsToGraphLine(result);
                if (result.GetDataSampleCount() != 0)
                {
                    isNoDataMessageVisible = false;
                }
            }
            // Applies the visibility remembered in items. A line hidden by its error channel gets
            // it as the visibility to restore.
            if (result.Hidden)
            {
                result.WasVisible = item.visible;
            }
            else if (result.Visible != item.visible)
            {
                result.Visible = item.visible;
                GraphLineVisibilityChangedInternal(result, userAction: false);
            }
        }
        else
        {
            Debug.LogError("This graph line object is already being used by the graph!");
        }
        return result;
    }

    /// <summary>
    /// Lowers the device's line count and drops the device when it reaches 0, then renumbers the
    /// remaining lines so Index matches their list position. The items entry goes too, so
    /// remembered visibility is lost.
    /// </summary>
    public void RemoveLine(string measurementID)
    {
        if (!items.TryGetValue(measurementID, out var item))
        {
            return;
        }
        if (item.graphLine != null)
        {
            item.graphLine.Index = -1;
            int removeIndex = devices.Count;
            for (int i = 0; i < devices.Count; i++)
            {
                Device deviceEntry = devices[i];
                LiveDataGraphLine liveDataGraphLine = (LiveDataGraphLine)item.graphLine;
                if (deviceEntry.instance == liveDataGraphLine.Device)
                {
                    deviceEntry.numGraphLines--;
                    if (deviceEntry.numGraphLines == 0)
                    {
                        removeIndex = i;
                    }
                    devices[i] = deviceEntry;
                    break;
                }
            }
            if (removeIndex < devices.Count)
            {
                devices.RemoveAt(removeIndex);
            }
            graphLines.Remove(item.graphLine);
            for (int j = 0; j < graphLines.Count; j++)
            {
                graphLines[j].Index = j;
            }
            calcFlags |= CalcFlags.YAxisRangeMode;
        }
        items.Remove(measurementID);
    }

    /// <summary>
    /// In live mode, when the line of interest gets a point past the right edge, the x window moves
    /// forward by one full width. Example: 0..60 with a point at 61 becomes 60..120.
    /// </summary>
    protected virtual void OnGraphLinePointAdded(CustomGraphLine destinationGraphLine)
    {
        if (playbackDataProvider == null && destinationGraphLine.Index == graphLineIndexOfInterest && destinationGraphLine.Visible)
        {
            Vector2 dataSampleOriginalValue = destinationGraphLine.GetDataSampleOriginalValue(destinationGraphLine.GetDataSampleCount() - 1);
            dataSampleOriginalValue.x -= destinationGraphLine.XAxisOffset;
            Vector2 axisMin = base.AxisMin;
            Vector2 axisMax = base.AxisMax;
            if (!(dataSampleOriginalValue.x <= axisMax.x))
            {
                float axisWidth = axisMax.x - axisMin.x;
                axisMin.x += axisWidth;
                AxisMin = axisMin;
                axisMax.x += axisWidth;
                AxisMax = axisMax;
            }
        }
    }

    public static float ScalarDataChannelValueLinearInterpolate(float x, Vector2 point1, Vector2 point2)
    {
        Line line = new Line(point1, point2);
        return line[x];
    }

    /// <summary>
    /// Returns the y of the nearer point, point1 on ties. Example: x = 2 between (1, 10) and (4,
    /// 20) gives 10.
    /// </summary>
    public static float ScalarDataChannelValueStairStepInterpolate(float x, Vector2 point1, Vector2 point2)
    {
        if (x - point1.x <= point2.x - x)
        {
            return point1.y;
        }
        return point2.y;
    }

    public static DataChannelValue GetScalarDataChannelValueStrict(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp)
    {
        return GetScalarDataChannelValueStrict(playbackDataProvider.GetScalarDataChannel(measurementId), timeStamp, null);
    }

    public static DataChannelValue GetScalarDataChannelValueStrict(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp, ScalarDataChannelValueInterpolationFunction interpolationFunction)
    {
        return GetScalarDataChannelValueStrict(playbackDataProvider.GetScalarDataChannel(measurementId), timeStamp, interpolationFunction);
    }

    /// <summary>
    /// Returns a value only when the timestamp lies between two samples; outside the recording, or
    /// for a null channel, it returns the default, unset value. An exact sample is returned as is;
    /// otherwise the value is interpolated, stair-step by default.
    /// </summary>
    public static DataChannelValue GetScalarDataChannelValueStrict(IScalarDataChannel dataChannel, float timeStamp, ScalarDataChannelValueInterpolationFunction interpolationFunction)
    {
        if (dataChannel == null)
        {
            return default(DataChannelValue);
        }
        IndexRangeComplex indexRangeComplex = dataChannel.GetIndexRangeComplex(timeStamp);
        if (indexRangeComplex.IsEmpty || !indexRangeComplex.Center.IsBounded)
        {
            return default(DataChannelValue);
        }
        if (indexRangeComplex.Center.Start == indexRangeComplex.Center.End)
        {
            return dataChannel.GetValue(indexRangeComplex.Center.Start, out float _);
        }
        DataChannelValue startValue = dataChannel.GetValue(indexRangeComplex.Center.Start, out var startTime);
        DataChannelValue endValue = dataChannel.GetValue(indexRangeComplex.Center.End, out var endTime);
        if (startValue.IsSet && endValue.IsSet)
        {
            if (interpolationFunction == null)
            {
                interpolationFunction = ScalarDataChannelValueStairStepInterpolate;
            }
            DataChannelValue result = (DataChannelValue)interpolationFunction(timeStamp, new Vector2(startTime, startValue.Get()), new Vector2(endTime, endValue.Get()));
            bool? startIsError = startValue.IsError;
            bool? endIsError = endValue.IsError;
            // If both samples agree on the error flag, including both unset, it is kept; otherwise
            // the nearer sample's flag is used.
            if (startIsError.GetValueOrDefault() == endIsError.GetValueOrDefault() && startIsError.HasValue == endIsError.HasValue)
            {
                result.IsError = startValue.IsError;
            }
            else
            {
                result.IsError = ((timeStamp - startTime <= endTime - timeStamp) ? startValue.IsError : endValue.IsError);
            }
            return result;
        }
        // With only one side set, that value is returned; with neither, the unset end value is
        // returned.
        if (startValue.IsSet)
        {
            return startValue;
        }
        return endValue;
    }

    /// <summary>
    /// Like the strict version, but before or after the recording and across gaps it falls back to
    /// the nearest sample. fallbackValueReturned is true when the value comes from a later sample.
    /// </summary>
    public static DataChannelValue GetScalarDataChannelValue(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp, ScalarDataChannelValueInterpolationFunction interpolationFunction, out bool fallbackValueReturned)
    {
        fallbackValueReturned = false;
        IScalarDataChannel scalarDataChannel = playbackDataProvider.GetScalarDataChannel(measurementId);
        if (scalarDataChannel == null)
        {
            return default(DataChannelValue);
        }
        IndexRangeComplex indexRangeComplex = scalarDataChannel.GetIndexRangeComplex(timeStamp);
        if (indexRangeComplex.IsEmpty)
        {
            return default(DataChannelValue);
        }
        if (indexRangeComplex.Center.IsLeftUnbounded)
        {
            fallbackValueReturned = true;
            return scalarDataChannel.GetValue(indexRangeComplex.Center.End, out float _);
        }
        // After the last sample, the last value is returned without the fallback flag.
        if (indexRangeComplex.Center.IsRightUnbounded)
        {
            return scalarDataChannel.GetValue(indexRangeComplex.Center.Start, out float _);
        }
        // In a gap, the following sample is preferred (flagged as fallback), then the preceding
        // one.
        if (indexRangeComplex.Center.NoData)
        {
            if (!indexRangeComplex.Right.IsEmpty)
            {
                fallbackValueReturned = true;
                return scalarDataChannel.GetValue(indexRangeComplex.Right.Start, out float _);
            }
            if (!indexRangeComplex.Left.IsEmpty)
            {
                return scalarDataChannel.GetValue(indexRangeComplex.Left.End, out float _);
            }
            return default(DataChannelValue);
        }
        if (indexRangeComplex.Center.Start == indexRangeComplex.Center.End)
        {
            return scalarDataChannel.GetValue(indexRangeComplex.Center.Start, out float _);
        }
        DataChannelValue startValue = scalarDataChannel.GetValue(indexRangeComplex.Center.Start, out var startTime);
        DataChannelValue endValue = scalarDataChannel.GetValue(indexRangeComplex.Center.End, out var endTime);
        if (startValue.IsSet && endValue.IsSet)
        {
            if (interpolationFunction == null)
            {
                interpolationFunction = ScalarDataChannelValueStairStepInterpolate;
            }
            DataChannelValue result = (DataChannelValue)interpolationFunction(timeStamp, new Vector2(startTime, startValue.Get()), new Vector2(endTime, endValue.Get()));
            bool? startIsError = startValue.IsError;
            bool? endIsError = endValue.IsError;
            if (startIsError.GetValueOrDefault() == endIsError.GetValueOrDefault() && startIsError.HasValue == endIsError.HasValue)
            {
                result.IsError = startValue.IsError;
            }
            else
            {
                result.IsError = ((timeStamp - startTime <= endTime - timeStamp) ? startValue.IsError : endValue.IsError);
            }
            return result;
        }
        if (startValue.IsSet)
        {
            return startValue;
        }
        return endValue;
    }

    public static DataChannelValue GetScalarDataChannelValue(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp, out bool fallbackValueReturned)
    {
        return GetScalarDataChannelValue(playbackDataProvider, measurementId, timeStamp, null, out fallbackValueReturned);
    }

    public static DataChannelValue GetScalarDataChannelValue(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp, ScalarDataChannelValueInterpolationFunction interpolationFunction)
    {
        return GetScalarDataChannelValue(playbackDataProvider, measurementId, timeStamp, interpolationFunction, out var _);
    }

    public static DataChannelValue GetScalarDataChannelValue(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, float timeStamp)
    {
        return GetScalarDataChannelValue(playbackDataProvider, measurementId, timeStamp, null, out var _);
    }

    /// <summary>
    /// Hook called for every real point before it is added; subclasses may change its colour or
    /// error state.
    /// </summary>
    protected virtual void CheckGraphLineSegment(CustomGraphLine graphLine, Vector2 point, ref Color segColor, ref bool error)
    {
    }

    /// <summary>
    /// Lines follow the enabled state only when it actually changes.
    /// </summary>
    public override bool GUIEnabled
    {
        get
        {
            return base.GUIEnabled;
        }
        set
        {
            bool wasEnabled = base.GUIEnabled;
            base.GUIEnabled = value;
            if (base.GUIEnabled == wasEnabled)
            {
                return;
            }
            for (int i = 0; i < graphLines.Count; i++)
            {
                graphLines[i].Enabled = base.GUIEnabled;
            }
        }
    }

    /// <summary>
    /// Vertical: legends stack in columns starting below the label and wrap to a new column when
    /// the plot height is reached, and each column is as wide as its widest entry. Horizontal: the
    /// table is moved to the bottom of the control panel; its size comes from
    /// GetControlPanelExtraSizeForWidth. Every layout also gives lines the current plot rect.
    /// </summary>
    protected void LayoutLegend()
    {
        if (lineLegendLayoutType == LegendLayoutType.VerticalGroup)
        {
            float legendTop = LabelRect.y + LabelRect.height + 2f;
            Vector2 legendOrigin = new Vector2(LabelRect.x, legendTop);
            float columnWidth = 0f;
            for (int i = 0; i < graphLines.Count; i++)
            {
                Vector2 sizeThatFits = graphLines[i].GetSizeThatFits();
                if (legendOrigin.y + sizeThatFits.y > lineGraphGUIRect.height)
                {
                    legendOrigin.x += columnWidth;
                    columnWidth = 0f;
                    legendOrigin.y = legendTop;
                }
                if (sizeThatFits.x > columnWidth)
                {
                    columnWidth = sizeThatFits.x;
                }
                graphLines[i].LegendOrigin = legendOrigin;
                legendOrigin.y += sizeThatFits.y;
                graphLines[i].DrawingRect = lineGraphRect;
            }
        }
        else if (lineLegendLayoutType == LegendLayoutType.Simple)
        {
            for (int j = 0; j < graphLines.Count; j++)
            {
                graphLines[j].DrawingRect = lineGraphRect;
            }
        }
        else if (lineLegendLayoutType == LegendLayoutType.HorizontalGroup)
        {
            Rect controlPanelRect = Calc.RectToGUI(ControlPanelRect);
            controlPanelRect.y = controlPanelRect.yMax - legendTableRect.height;
            legendTableRect.position = controlPanelRect.position;
            for (int k = 0; k < graphLines.Count; k++)
            {
                graphLines[k].DrawingRect = lineGraphRect;
            }
        }
    }

    /// <summary>
    /// Adds a point to one line right now, at the current graph time, outside the timer. It is
    /// ignored while paused or before the first sample.
    /// </summary>
    public void UpdateGraphLineManually(string measurementId)
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Calling UpdateGraphLineManually not allowed in playback mode");
            return;
        }
        if (!items.TryGetValue(measurementId, out var item) || item.graphLine == null)
        {
            return;
        }
        LiveDataGraphLine graphLine = (LiveDataGraphLine)item.graphLine;
        if (!paused && currentTime.HasValue)
        {
            // The value is built so UpdateGraphLine's conversion gives point x = currentTime + the
            // line's XAxisOffset.
            float time = totalPauseDuration + item.graphLine.XAxisOffset + currentTime.Value - xAxisOffset;
            UpdateGraphLine(graphLine, time);
        }
    }

    /// <summary>
    /// Adds one point to a single line. It uses the given time when one is passed, otherwise the
    /// channel or device time for the urgent mode; without any time the point is skipped. Value
    /// mapping, fake points, events and range updates follow DoLiveGraphUpdate.
    /// </summary>
    private void UpdateGraphLine(LiveDataGraphLine graphLine, float? time = null)
    {
        Vector2 point = new Vector2(0f, 0f);
        bool visibilityChanged = false;
        visibilityChanged = (graphLine.NeedsHiding ? graphLine.Hide() : graphLine.Show());
        float yValue;
        Color color = graphLine.LineColor;
        global::GraphLine.PointType pointType = global::GraphLine.PointType.Normal;
        if (graphLine.DataChannel == null || graphLine.Measurement == null)
        {
            if (graphLine.GetDataSampleCount() == 0)
            {
                if (visibilityChanged)
                {
                    GraphLineVisibilityChangedInternal(graphLine, userAction: false);
                }
                return;
            }
            yValue = graphLine.GetDataSampleOriginalValue(graphLine.GetDataSampleCount() - 1).y;
            color = Color.clear;
            pointType = global::GraphLine.PointType.Fake;
        }
        else if (graphLine.DataChannel.Value.IsSet)
        {
            DataChannelValue channelValue = graphLine.DataChannel.Value;
            if (graphLine.YAxis == GraphLineBase.Axis.Ranged || graphLine.YAxis == GraphLineBase.Axis.RangedNoScale || graphLine.YAxis == GraphLineBase.Axis.RangedNoScaleAutorange)
            {
                yValue = graphLine.Measurement.Range.InverseLerp(channelValue.Get());
            }
            else if (graphLine.YAxis == GraphLineBase.Axis.ReverseRanged || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScale || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
            {
                yValue = 1f - graphLine.Measurement.Range.InverseLerp(channelValue.Get());
            }
            else
            {
                yValue = channelValue.Get();
            }
            if (channelValue.IsError.GetValueOrDefault())
            {
                pointType = global::GraphLine.PointType.Error;
            }
            if (graphLine.DataChannel.Color.HasValue)
            {
                color = graphLine.DataChannel.Color.Value;
            }
            else if (pointType == global::GraphLine.PointType.Error)
            {
                color = graphLine.ErrorColor;
            }
        }
        else
        {
            if (visibilityChanged)
            {
                GraphLineVisibilityChangedInternal(graphLine, userAction: false);
            }
            return;
        }
        float pointTime = 0f;
        float? channelTime = null;
        if (urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.UseChannelOwnTime)
        {
            channelTime = graphLine.DataChannel.OwnTime;
        }
        else if (urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.UseDeviceTime)
        {
            channelTime = graphLine.DataChannel.DeviceTime;
        }
        if (time.HasValue)
        {
            pointTime = time.Value;
        }
        else
        {
            if (!channelTime.HasValue)
            {
                if (visibilityChanged)
                {
                    GraphLineVisibilityChangedInternal(graphLine, userAction: false);
                }
                return;
            }
            pointTime = channelTime.Value;
        }
        point.y = yValue;
        // Pauses are removed and the graph offset added. The line's own XAxisOffset is not
        // subtracted here; it is applied when the line is drawn.
        point.x = pointTime - totalPauseDuration + xAxisOffset;
        Rect actualDataBox = graphLine.ActualDataBox;
        float averageYValue = graphLine.AverageYValue;
        if (pointType != global::GraphLine.PointType.Fake)
        {
            bool error = pointType == global::GraphLine.PointType.Error;
            CheckGraphLineSegment(graphLine, point, ref color, ref error);
            if (!error)
            {
                pointType = global::GraphLine.PointType.Normal;
            }
        }
        graphLine.AddPoint(point, color, pointType);
        if (pointType != global::GraphLine.PointType.Fake)
        {
            graphLine.YAxisTotalDataRange.TryAdd(point.y);
            OnGraphLinePointAdded(graphLine);
        }
        if (graphLineEventHandler != null)
        {
            if (!Mathf.Approximately(graphLine.ActualDataBox.y, actualDataBox.y))
            {
                graphLine.EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.MinValueChange;
                graphLine.EventArgs.MinValue = graphLine.ActualDataBox.y;
                graphLineEventHandler(this, graphLine.EventArgs);
            }
            if (!Mathf.Approximately(graphLine.ActualDataBox.y + graphLine.ActualDataBox.height, actualDataBox.y + actualDataBox.height))
            {
                graphLine.EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.MaxValueChange;
                graphLine.EventArgs.MaxValue = graphLine.ActualDataBox.y + graphLine.ActualDataBox.height;
                graphLineEventHandler(this, graphLine.EventArgs);
            }
            if (!Mathf.Approximately(graphLine.AverageYValue, averageYValue))
            {
                graphLine.EventArgs.TypeOfEvent = GraphLineEventArgs.EventType.AverageValueChange;
                graphLine.EventArgs.AverageValue = graphLine.AverageYValue;
                graphLineEventHandler(this, graphLine.EventArgs);
            }
        }
        if (graphLine.Visible && pointType != global::GraphLine.PointType.Fake && graphLine.YAxis != GraphLineBase.Axis.RangedNoScale && graphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScale && graphLine.YAxis != GraphLineBase.Axis.RangedNoScaleAutorange && graphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
        {
            if (yAxisTotalDataRange.TryAdd(point.y) && !yAxisTotalDataRange.IsEmpty)
            {
                calcFlags |= CalcFlags.YAxisTotalDataRange;
                if (HasGraphLinesWithYAxisFlags(GraphLineBase.AxisFlags.ReverseRangedNoScale, GraphLineBase.AxisFlags.ReverseRangedNoScaleAutorange) && yAxisRangeMode == AxisRangeMode.Auto)
                {
                    calcFlags |= CalcFlags.YAxisRangeMode;
                }
            }
            if (point.x - graphLine.XAxisOffset >= base.AxisMin.x && point.x - graphLine.XAxisOffset <= base.AxisMax.x && currentYAxisDataRange.TryAdd(point.y) && (!currentYAxisDataRange.IsEmpty || !Mathf.Approximately(flatLineRangeMinFixMultiplier, flatLineRangeMaxFixMultiplier)))
            {
                calcFlags |= CalcFlags.YAxisRangeMode;
            }
        }
        if (visibilityChanged)
        {
            GraphLineVisibilityChangedInternal(graphLine, userAction: false);
        }
    }

    /// <summary>
    /// In UseDeviceTime mode only readings whose channel reports IsPaused explicitly false are
    /// handled here. Readings that are paused or have no state come through OnDataChannelUpdate
    /// instead, so each reading is handled on exactly one path.
    /// </summary>
    protected void OnUrgentMeasurement(Measurement measurement, IDataChannel dataChannel)
    {
        if (urgentMeasurementReadingMode != UrgentMeasurementReading.Mode.UseDeviceTime || !dataChannel.IsPaused.GetValueOrDefault(defaultValue: true))
        {
            OnUrgentMeasurementReadingUpdate(measurement.Id, dataChannel);
        }
    }

    /// <summary>
    /// Handles one urgent reading: aligns the line's x offset on its first reading, advances
    /// currentTime, resumes pause accounting after a pause, then plots the point.
    /// </summary>
    private void OnUrgentMeasurementReadingUpdate(string measurementId, IDataChannel dataChannel)
    {
        if (!recording || !items.TryGetValue(measurementId, out var item) || item.graphLine == null)
        {
            return;
        }
        LiveDataGraphLine graphLine = (LiveDataGraphLine)item.graphLine;
        isNoDataMessageVisible = false;
        float? channelTime = null;
        switch (urgentMeasurementReadingMode)
        {
            default:
                return;
            case UrgentMeasurementReading.Mode.UseChannelOwnTime:
                channelTime = dataChannel.OwnTime;
                break;
            case UrgentMeasurementReading.Mode.UseDeviceTime:
                channelTime = dataChannel.DeviceTime;
                break;
        }
        if (!paused && channelTime.HasValue)
        {
            // The first reading of a line, or one earlier than its offset, sets the offset. The
            // first line overall takes its own time; later lines subtract the real time elapsed
            // since then. Example: line A first at channel time 1000 gets offset 1000; line B
            // first at 503, 3 s later, gets offset 500 and plots at x 3.
            if (item.graphLine.GetDataSampleCount() == 0 || item.graphLine.XAxisOffset > channelTime)
            {
                if (!firstUrgentDataTime.HasValue)
                {
                    item.graphLine.XAxisOffset = channelTime.Value;
                    firstUrgentDataTime = Time.realtimeSinceStartup;
                }
                else
                {
                    item.graphLine.XAxisOffset = channelTime.Value - (Time.realtimeSinceStartup - firstUrgentDataTime.Value);
                    // If the elapsed time would make the offset negative, the line falls back to
                    // its own time.
                    if (item.graphLine.XAxisOffset < 0f)
                    {
                        item.graphLine.XAxisOffset = channelTime.Value;
                    }
                }
                if (!timeBase.HasValue || timeBase > item.graphLine.XAxisOffset)
                {
                    timeBase = item.graphLine.XAxisOffset;
                }
            }
            bool firstUpdate = !currentTime.HasValue;
            // currentTime only moves forward, whichever line reports the latest time.
            if (!currentTime.HasValue || currentTime.Value < channelTime.Value - totalPauseDuration - item.graphLine.XAxisOffset + xAxisOffset)
            {
                currentTime = channelTime.Value - totalPauseDuration - item.graphLine.XAxisOffset + xAxisOffset;
            }
            // The first reading after a start or pause, when currentTime was null, runs DoResume
            // to account for the gap.
            if (firstUpdate)
            {
                DoResume();
            }
            lastAutoAddTime = currentTime;
            UpdateGraphLine(graphLine);
        }
    }

    /// <summary>
    /// Starts recording. A review graph is reset first. A non-zero offset shifts the x axis by that
    /// amount, and urgent subscriptions are made for every line when connected. It returns false
    /// when already recording, or in playback before Start.
    /// </summary>
    public virtual bool Run(float xAxisOffset = 0f)
    {
        if (!BehaviourStarted && playbackDataProvider != null)
        {
            Debug.LogError("Run method not available for session review mode");
            return false;
        }
        if (recording)
        {
            return false;
        }
        if (reviewMode)
        {
            ResetAll();
        }
        this.xAxisOffset = xAxisOffset;
        if (!Mathf.Approximately(this.xAxisOffset, 0f))
        {
            Vector2 axisMin = base.AxisMin;
            Vector2 axisMax = base.AxisMax;
            axisMin.x += this.xAxisOffset;
            axisMax.x += this.xAxisOffset;
            AxisMin = axisMin;
            AxisMax = axisMax;
        }
        recording = true;
        totalPauseDuration = 0f;
        if (urgentMeasurementReadingMode != 0 && SVClient.instance != null && SVClient.instance.IsConnected() && GenericDevice != null)
        {
            isNoDataMessageVisible = true;
            for (int i = 0; i < graphLines.Count; i++)
            {
                LiveDataGraphLine liveDataGraphLine = (LiveDataGraphLine)graphLines[i];
                SVClient.instance.SubscribeToUrgentMeasurement(graphLines[i].MeasurementID, OnUrgentMeasurement);
                if (urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.UseDeviceTime)
                {
                    liveDataGraphLine.Device.ScalarDataChannelEvents[graphLines[i].MeasurementID].Updated += OnDataChannelUpdate;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// True only for a live recording that has received data since the message state was set.
    /// </summary>
    public bool IsReceivingData
    {
        get
        {
            if (recording && playbackDataProvider == null && isNoDataMessageVisible.HasValue)
            {
                return !isNoDataMessageVisible.Value;
            }
            return false;
        }
        private set { }
    }

    /// <summary>
    /// Clamped to 0..1, so a flat positive line's lower bound can only move down.
    /// </summary>
    public float FlatLineRangeMinFixMultiplier
    {
        get
        {
            return flatLineRangeMinFixMultiplier;
        }
        set
        {
            float multiplier = Mathf.Clamp01(value);
            if (!Mathf.Approximately(flatLineRangeMinFixMultiplier, multiplier))
            {
                flatLineRangeMinFixMultiplier = multiplier;
                calcFlags |= CalcFlags.YAxisRangeMode;
            }
        }
    }

    /// <summary>
    /// At least 1, so a flat positive line's upper bound can only move up.
    /// </summary>
    public float FlatLineRangeMaxFixMultiplier
    {
        get
        {
            return flatLineRangeMaxFixMultiplier;
        }
        set
        {
            float multiplier = value;
            if (multiplier < 1f)
            {
                multiplier = 1f;
            }
            if (!Mathf.Approximately(flatLineRangeMaxFixMultiplier, multiplier))
            {
                flatLineRangeMaxFixMultiplier = multiplier;
                calcFlags |= CalcFlags.YAxisRangeMode;
            }
        }
    }

    /// <summary>
    /// Widens the range so the data fills the height minus the margin. Example: height 232 and
    /// margin 32 leave 200 px; for 0..10 the minimum drops by 32*10/200 = 1.6 to -1.6, and the
    /// maximum then rises by 32*11.6/200 = 1.856 to 11.856. Returns false when the span is below
    /// the label precision step.
    /// </summary>
    protected bool TryAdjustYAxisAutoRange(float yAxisPixelHeight, ref float yAxisMin, ref float yAxisMax)
    {
        float margin = Mathf.Max(LabelRect.height, yAxisPixelMargin);
        float availableHeight = yAxisPixelHeight - margin;
        if (availableHeight > 1E-05f)
        {
            float range = yAxisMax - yAxisMin;
            float extension = margin * range / availableHeight;
            yAxisMin -= extension;
            range = yAxisMax - yAxisMin;
            extension = margin * range / availableHeight;
            yAxisMax += extension;
        }
        if (yAxisMax - yAxisMin < Mathf.Pow(10f, -Mathf.Floor(base.AxisLabelPrecision.y)))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reverses TryAdjustYAxisAutoRange. With ratio 32/200 = 0.16: max = (11.856 - 1.6*0.16)/1.16 =
    /// 10, then min = (-1.6 + 10*0.16)/1.16 = 0. Returns false when the span is too small; when the
    /// height is too small it returns true unchanged.
    /// </summary>
    protected bool TryReverseAdjustYAxisAutoRange(float yAxisPixelHeight, ref float yAxisMin, ref float yAxisMax)
    {
        if (yAxisMax - yAxisMin < Mathf.Pow(10f, -Mathf.Floor(base.AxisLabelPrecision.y)))
        {
            return false;
        }
        float margin = Mathf.Max(LabelRect.height, yAxisPixelMargin);
        float availableHeight = yAxisPixelHeight - margin;
        if (availableHeight > 1E-05f)
        {
            float ratio = margin / availableHeight;
            yAxisMax = (yAxisMax + yAxisMin * ratio) / (1f + ratio);
            yAxisMin = (yAxisMin + yAxisMax * ratio) / (1f + ratio);
        }
        return true;
    }

    /// <summary>
    /// NoScale lines may be forced while the total range is empty, or when no minimum is forced
    /// yet. Autorange lines may be forced when not yet forced, or while the range that would
    /// normally drive them is empty. Other axis kinds are never forced.
    /// </summary>
    private bool CanForceDataBoxYMin(global::GraphLine graphLine)
    {
        if (graphLine.YAxis == GraphLineBase.Axis.RangedNoScale || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScale)
        {
            if (!yAxisTotalDataRange.IsEmpty)
            {
                return float.IsNaN(graphLine.DataBoxForcedYMin);
            }
            return true;
        }
        if (graphLine.YAxis == GraphLineBase.Axis.RangedNoScaleAutorange || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
        {
            if (float.IsNaN(graphLine.DataBoxForcedYMin))
            {
                return true;
            }
            if (yAxisRangeMode != AxisRangeMode.Auto)
            {
                return yAxisTotalDataRange.IsEmpty;
            }
            return currentYAxisDataRange.IsEmpty;
        }
        return false;
    }

    private bool CanForceDataBoxYMax(global::GraphLine graphLine)
    {
        if (graphLine.YAxis == GraphLineBase.Axis.RangedNoScale || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScale)
        {
            if (!yAxisTotalDataRange.IsEmpty)
            {
                return float.IsNaN(graphLine.DataBoxForcedYMax);
            }
            return true;
        }
        if (graphLine.YAxis == GraphLineBase.Axis.RangedNoScaleAutorange || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
        {
            if (float.IsNaN(graphLine.DataBoxForcedYMax))
            {
                return true;
            }
            if (yAxisRangeMode != AxisRangeMode.Auto)
            {
                return yAxisTotalDataRange.IsEmpty;
            }
            return currentYAxisDataRange.IsEmpty;
        }
        return false;
    }

    /// <summary>
    /// Merges the visible y ranges of lines that share the scaled axis. Autorange NoScale lines are
    /// always left out, and plain NoScale lines are left out unless auto mode has total data, since
    /// they are fitted to the result.
    /// </summary>
    private bool InternalTryCalculateVisibleYAxisAutoRange(float yAxisPixelHeight, out float yAxisMin, out float yAxisMax, out DataRange yAxisStrictDataRange)
    {
        yAxisStrictDataRange = DataRange.Default;
        yAxisStrictDataRange.MinSize = 1f / Mathf.Pow(10f, Mathf.Floor(base.AxisLabelPrecision.y));
        bool result = false;
        for (int i = 0; i < graphLines.Count; i++)
        {
            if (graphLines[i].YAxis == GraphLineBase.Axis.RangedNoScaleAutorange || graphLines[i].YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange || ((graphLines[i].YAxis == GraphLineBase.Axis.RangedNoScale || graphLines[i].YAxis == GraphLineBase.Axis.ReverseRangedNoScale) && (yAxisRangeMode != AxisRangeMode.Auto || yAxisTotalDataRange.IsEmpty)) || !graphLines[i].TryGetVisibleYAxisRange(out var lineYMin, out var lineYMax))
            {
                continue;
            }
            result = true;
            yAxisStrictDataRange.TryAdd(lineYMin);
            yAxisStrictDataRange.TryAdd(lineYMax);
        }
        yAxisMin = yAxisStrictDataRange.Min;
        yAxisMax = yAxisStrictDataRange.Max;
        // A range narrower than MinSize is stretched by the flat-line multipliers. Example: a flat
        // line at 50 with multipliers 0.9 and 1.1 gets 45..55. With no values at all it returns
        // false.
        if (yAxisStrictDataRange.IsEmpty)
        {
            if (yAxisMax < yAxisMin)
            {
                return false;
            }
            yAxisMin *= FlatLineRangeMinFixMultiplier;
            yAxisMax *= FlatLineRangeMaxFixMultiplier;
        }
        if (result)
        {
            return TryAdjustYAxisAutoRange(yAxisPixelHeight, ref yAxisMin, ref yAxisMax);
        }
        return false;
    }

    /// <summary>
    /// Lazily filtered; it reflects items at the time of enumeration.
    /// </summary>
    public IEnumerable<string> PlottedMeasurements
    {
        get
        {
            return items.Where((KeyValuePair<string, Item> kvp) => kvp.Value.graphLine != null).Select((KeyValuePair<string, Item> kvp) => kvp.Key);
        }
    }

    /// <summary>
    /// Precision defines the smallest meaningful y span, so MinSize and the y range are updated
    /// with it.
    /// </summary>
    public override Vector2 AxisLabelPrecision
    {
        get
        {
            return base.AxisLabelPrecision;
        }
        set
        {
            base.AxisLabelPrecision = value;
            currentYAxisDataRange.MinSize = 1f / Mathf.Pow(10f, Mathf.Floor(base.AxisLabelPrecision.y));
            calcFlags |= CalcFlags.YAxisRangeMode;
        }
    }

    /// <summary>
    /// Keeps the auto-range button and every line's auto-range flag in step with the mode.
    /// </summary>
    public virtual AxisRangeMode YAxisRangeMode
    {
        get
        {
            return yAxisRangeMode;
        }
        set
        {
            if (yAxisRangeMode != value)
            {
                yAxisRangeMode = value;
                IsToggleAutoRangeButtonOn = yAxisRangeMode == AxisRangeMode.Auto;
                calcFlags |= CalcFlags.YAxisRangeMode;
                for (int i = 0; i < graphLines.Count; i++)
                {
                    graphLines[i].YAxisAutoRangeEnabled = yAxisRangeMode == AxisRangeMode.Auto;
                }
            }
        }
    }

    protected sealed override void OnToggleAutoRangeButtonPressed()
    {
        base.OnToggleAutoRangeButtonPressed();
        YAxisRangeMode = (IsToggleAutoRangeButtonOn ? AxisRangeMode.Auto : AxisRangeMode.Fixed);
    }

    public bool? YAxisLabelsAllowNegativeValues
    {
        get
        {
            return yAxisLabelsAllowNegativeValues;
        }
        set
        {
            bool? previous = yAxisLabelsAllowNegativeValues;
            bool? next = value;
            if (!(previous.GetValueOrDefault() == next.GetValueOrDefault() && previous.HasValue == next.HasValue))
            {
                yAxisLabelsAllowNegativeValues = value;
                LayoutEntireGraph();
            }
        }
    }

    /// <summary>
    /// Positive and zero labels are always allowed. Negative ones follow the explicit setting;
    /// otherwise auto mode allows them only while visible data goes below 0, and fixed mode allows
    /// them.
    /// </summary>
    protected override bool CanShowYAxisLabel(float labelValue)
    {
        if (!base.CanShowYAxisLabel(labelValue))
        {
            return false;
        }
        if (labelValue >= 0f)
        {
            return true;
        }
        if (yAxisLabelsAllowNegativeValues.HasValue)
        {
            return yAxisLabelsAllowNegativeValues.Value;
        }
        if (yAxisRangeMode != 0)
        {
            if (!currentYAxisDataRange.IsEmpty)
            {
                return currentYAxisDataRange.Min < 0f;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Before Start a playback graph records that it should start paused. In urgent live modes
    /// currentTime is cleared so the next reading measures the pause. Each device time line records
    /// the pause, so device timestamps inside it are rejected as marker times.
    /// </summary>
    public virtual bool Pause()
    {
        if (!BehaviourStarted && playbackDataProvider != null)
        {
            pauseOnStart = true;
        }
        if (!recording || paused)
        {
            return false;
        }
        paused = true;
        if (playbackDataProvider == null && urgentMeasurementReadingMode != 0)
        {
            currentTime = null;
        }
        for (int i = 0; i < devices.Count; i++)
        {
            devices[i].timeLine.InsertPause();
        }
        return true;
    }

    public bool IsRunning
    {
        get
        {
            return recording;
        }
        private set { }
    }

    /// <summary>
    /// Includes a pause reported by the playback control.
    /// </summary>
    public bool IsPaused
    {
        get
        {
            if (!paused)
            {
                if (playbackControl != null)
                {
                    return playbackControl.IsPlaybackPaused;
                }
                return false;
            }
            return true;
        }
        private set { }
    }

    public virtual bool CanRun
    {
        get
        {
            return true;
        }
    }

    public bool XAxisIsTime
    {
        get
        {
            return timeX;
        }
    }

    /// <summary>
    /// The total range is rebuilt from each visible scaled line's own range, since hiding a line
    /// can shrink it. Both y recalculations are requested, and only user actions raise the public
    /// event.
    /// </summary>
    private void GraphLineVisibilityChangedInternal(CustomGraphLine graphLine, bool userAction)
    {
        yAxisTotalDataRange.Reset();
        for (int i = 0; i < graphLines.Count; i++)
        {
            if (graphLines[i].Visible && graphLines[i].YAxis != GraphLineBase.Axis.RangedNoScale && graphLines[i].YAxis != GraphLineBase.Axis.ReverseRangedNoScale && graphLines[i].YAxis != GraphLineBase.Axis.RangedNoScaleAutorange && graphLines[i].YAxis != GraphLineBase.Axis.ReverseRangedNoScaleAutorange && !graphLines[i].YAxisTotalDataRange.IsEmpty)
            {
                yAxisTotalDataRange.TryAdd(graphLines[i].YAxisTotalDataRange.Min);
                yAxisTotalDataRange.TryAdd(graphLines[i].YAxisTotalDataRange.Max);
            }
        }
        calcFlags |= CalcFlags.YAxisRangeMode | CalcFlags.YAxisTotalDataRange;
        OnGraphLineVisibilityChanged(graphLine);
        if (userAction && GraphLineVisibilityChanged != null)
        {
            GraphLineVisibilityChanged(this, graphLine.MeasurementID, graphLine.Visible);
        }
    }

    /// <summary>
    /// Raised only for user actions: legend toggles, or SetGraphLineShown with userAction true.
    /// </summary>
    public event GraphLineVisibilityChangedDelegate GraphLineVisibilityChanged;

    protected virtual void OnGraphLineVisibilityChanged(CustomGraphLine graphLine)
    {
    }

    public void SetGraphLineShown(string graphLineMeasurement, bool shown)
    {
        SetGraphLineShown(graphLineMeasurement, shown, false);
    }

    /// <summary>
    /// Without a line the wish is stored for DoAddLine; for a hidden line it becomes the visibility
    /// restored on Show; otherwise it is applied and reported only when it changes.
    /// </summary>
    protected void SetGraphLineShown(string graphLineMeasurement, bool shown, bool userAction)
    {
        items.TryGetValue(graphLineMeasurement, out var item);
        if (item.graphLine == null)
        {
            item.visible = shown;
            items[graphLineMeasurement] = item;
        }
        else if (item.graphLine.Hidden)
        {
            item.graphLine.WasVisible = shown;
        }
        else if (item.graphLine.Visible != shown)
        {
            item.graphLine.Visible = shown;
            GraphLineVisibilityChangedInternal(item.graphLine, userAction);
        }
    }

    /// <summary>
    /// Lays out the horizontal legend as wrapping rows and returns the table size to reserve. A row
    /// wraps when the next entry would pass width, but only if the row already has content.
    /// Example: width 200 and entries 120 and 100 wide give two rows; the table is 200 wide because
    /// the width clamp is applied.
    /// </summary>
    protected override Vector2 GetControlPanelExtraSizeForWidth(float width)
    {
        if (lineLegendLayoutType != LegendLayoutType.HorizontalGroup)
        {
            return Vector2.zero;
        }
        float padding = 4f;
        Vector2 origin = Vector2.zero;
        origin.x = padding;
        float rowHeight = 0f;
        float tableWidth = 0f;
        for (int i = 0; i < graphLines.Count; i++)
        {
            Vector2 sizeThatFits = graphLines[i].GetSizeThatFits();
            if (origin.x + sizeThatFits.x > width && rowHeight != 0f)
            {
                origin.y += rowHeight;
                rowHeight = 0f;
                origin.x = padding;
            }
            if (sizeThatFits.y > rowHeight)
            {
                rowHeight = sizeThatFits.y;
            }
            graphLines[i].LegendOrigin = origin;
            origin.x += sizeThatFits.x;
            if (origin.x > tableWidth)
            {
                tableWidth = Mathf.Min(origin.x, width);
            }
        }
        layoutFlags |= LayoutFlags.Legend;
        legendTableRect.size = new Vector2(tableWidth, origin.y + rowHeight);
        return legendTableRect.size;
    }

    /// <summary>
    /// Takes the graph line id and updates the config under its marker key. A full comment relayout
    /// is requested only when some stored marker belongs to that key.
    /// </summary>
    public void SetMarkersForMeasurementShown(string graphLineMeasurementId, bool shown)
    {
        if (string.IsNullOrEmpty(graphLineMeasurementId))
        {
            return;
        }
        if (!TryGetGraphLineMarkerConfig(graphLineMeasurementId, out var existingConfig))
        {
            Debug.LogError("Markers are not allowed for measurement " + graphLineMeasurementId);
        }
        else if (existingConfig.hideMarkers != !shown)
        {
            existingConfig.hideMarkers = !shown;
            graphLineMarkerConfig[existingConfig.markerAttributes.MeasurementId] = existingConfig;
            for (int i = 0; i < markers.Count; i++)
            {
                if (markers[i].MeasurementId == existingConfig.markerAttributes.MeasurementId)
                {
                    layoutFlags |= LayoutFlags.AllComments;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Tries a direct key match first, which works when markers come from the line's own
    /// measurement. Otherwise it scans for the entry owned by this graph line; a second match logs
    /// an error and the first is kept.
    /// </summary>
    private bool TryGetGraphLineMarkerConfig(string graphLineMeasurementId, out GraphLineMarkerConfigSettings existingConfig)
    {
        bool found = graphLineMarkerConfig.TryGetValue(graphLineMeasurementId, out existingConfig);
        if (!found || existingConfig.graphLineMeasurementId != graphLineMeasurementId)
        {
            found = false;
            existingConfig = default(GraphLineMarkerConfigSettings);
            foreach (KeyValuePair<string, GraphLineMarkerConfigSettings> item in graphLineMarkerConfig)
            {
                if (item.Value.graphLineMeasurementId == graphLineMeasurementId)
                {
                    if (!found)
                    {
                        existingConfig = item.Value;
                        found = true;
                        continue;
                    }
                    Debug.LogError("Ambiguity error");
                    break;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Stores merged marker settings for a graph line. The key becomes the marker measurement id,
    /// moving an existing entry when that id changes. Without a MeasurementId flag the key stays as
    /// it was, which is the line's own id for a new entry.
    /// </summary>
    protected void SetMarkerAttributes(string graphLineMeasurementId, MarkerAttributes attributes)
    {
        bool hasConfig = TryGetGraphLineMarkerConfig(graphLineMeasurementId, out var existingConfig);
        string oldKey = (hasConfig ? existingConfig.markerAttributes.MeasurementId : graphLineMeasurementId);
        if ((attributes.Flags & MarkerAttributes.Flag.MeasurementId) != MarkerAttributes.Flag.MeasurementId)
        {
            if (!hasConfig)
            {
                existingConfig.graphLineMeasurementId = graphLineMeasurementId;
                existingConfig.markerAttributes.MeasurementId = graphLineMeasurementId;
            }
        }
        else if (string.IsNullOrEmpty(attributes.MeasurementId) || attributes.MeasurementId == graphLineMeasurementId)
        {
            if (!hasConfig)
            {
                existingConfig.graphLineMeasurementId = graphLineMeasurementId;
            }
            else if (oldKey != graphLineMeasurementId)
            {
                graphLineMarkerConfig.Remove(oldKey);
                oldKey = graphLineMeasurementId;
            }
            attributes.MeasurementId = graphLineMeasurementId;
        }
        else if (!hasConfig)
        {
            existingConfig.graphLineMeasurementId = graphLineMeasurementId;
            oldKey = attributes.MeasurementId;
        }
        else if (oldKey != attributes.MeasurementId)
        {
            graphLineMarkerConfig.Remove(oldKey);
            oldKey = attributes.MeasurementId;
        }
        // For each attribute a flagged new value wins when it is non-null, non-empty or non-zero;
        // a flagged empty value clears it; an unflagged one keeps the previous value.
        GraphLineMarkerConfigSettings newConfig = existingConfig;
        newConfig.markerAttributes = default(MarkerAttributes);
        if ((attributes.Flags & MarkerAttributes.Flag.LineColor) == MarkerAttributes.Flag.LineColor)
        {
            if (attributes.LineColor.HasValue)
            {
                newConfig.markerAttributes.LineColor = attributes.LineColor;
            }
        }
        else if ((existingConfig.markerAttributes.Flags & MarkerAttributes.Flag.LineColor) == MarkerAttributes.Flag.LineColor)
        {
            newConfig.markerAttributes.LineColor = existingConfig.markerAttributes.LineColor;
        }
        if ((attributes.Flags & MarkerAttributes.Flag.TextColor) == MarkerAttributes.Flag.TextColor)
        {
            if (attributes.TextColor.HasValue)
            {
                newConfig.markerAttributes.TextColor = attributes.TextColor;
            }
        }
        else if ((existingConfig.markerAttributes.Flags & MarkerAttributes.Flag.TextColor) == MarkerAttributes.Flag.TextColor)
        {
            newConfig.markerAttributes.TextColor = existingConfig.markerAttributes.TextColor;
        }
        if ((attributes.Flags & MarkerAttributes.Flag.TextFormatString) == MarkerAttributes.Flag.TextFormatString)
        {
            if (!string.IsNullOrEmpty(attributes.TextFormatString))
            {
                newConfig.markerAttributes.TextFormatString = attributes.TextFormatString;
            }
        }
        else if ((existingConfig.markerAttributes.Flags & MarkerAttributes.Flag.TextFormatString) == MarkerAttributes.Flag.TextFormatString)
        {
            newConfig.markerAttributes.TextFormatString = existingConfig.markerAttributes.TextFormatString;
        }
        if ((attributes.Flags & MarkerAttributes.Flag.TransformValue) == MarkerAttributes.Flag.TransformValue)
        {
            if (attributes.TransformValue != null)
            {
                newConfig.markerAttributes.TransformValue = attributes.TransformValue;
            }
        }
        else if ((existingConfig.markerAttributes.Flags & MarkerAttributes.Flag.TransformValue) == MarkerAttributes.Flag.TransformValue)
        {
            newConfig.markerAttributes.TransformValue = existingConfig.markerAttributes.TransformValue;
        }
        if ((attributes.Flags & MarkerAttributes.Flag.MeasurementId) == MarkerAttributes.Flag.MeasurementId)
        {
            if (!string.IsNullOrEmpty(attributes.MeasurementId))
            {
                newConfig.markerAttributes.MeasurementId = attributes.MeasurementId;
            }
        }
        else if ((existingConfig.markerAttributes.Flags & MarkerAttributes.Flag.MeasurementId) == MarkerAttributes.Flag.MeasurementId)
        {
            newConfig.markerAttributes.MeasurementId = existingConfig.markerAttributes.MeasurementId;
        }
        if ((attributes.Flags & MarkerAttributes.Flag.MinIntervalSeconds) == MarkerAttributes.Flag.MinIntervalSeconds)
        {
            if (attributes.MinIntervalSeconds != 0f)
            {
                newConfig.markerAttributes.MinIntervalSeconds = attributes.MinIntervalSeconds;
            }
        }
        else if ((existingConfig.markerAttributes.Flags & MarkerAttributes.Flag.MinIntervalSeconds) == MarkerAttributes.Flag.MinIntervalSeconds)
        {
            newConfig.markerAttributes.MinIntervalSeconds = existingConfig.markerAttributes.MinIntervalSeconds;
        }
        graphLineMarkerConfig[oldKey] = newConfig;
    }

    /// <summary>
    /// Device updates are ignored during a pausing error. Only device-time updates in UseDeviceTime
    /// mode on channels reporting paused, or no pause state, are passed on, the complement of
    /// OnUrgentMeasurement.
    /// </summary>
    private void OnDataChannelUpdate(IDevice device, string measurementId, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags)
    {
        if (device.LastErrorKind == DeviceErrorKind.PausingError)
        {
            return;
        }
        if ((flags & ScalarDataChannelUpdateFlag.DeviceTime) == ScalarDataChannelUpdateFlag.DeviceTime && urgentMeasurementReadingMode == UrgentMeasurementReading.Mode.UseDeviceTime && dataChannel.IsPaused.GetValueOrDefault(defaultValue: true))
        {
            OnUrgentMeasurementReadingUpdate(measurementId, dataChannel);
        }
    }

    /// <summary>
    /// Flipping is applied to every line so they draw like the axis.
    /// </summary>
    public override bool YAxisFlipped
    {
        get
        {
            return base.YAxisFlipped;
        }
        set
        {
            base.YAxisFlipped = value;
            for (int i = 0; i < graphLines.Count; i++)
            {
                graphLines[i].YAxisFlipped = base.YAxisFlipped;
            }
        }
    }

    /// <summary>
    /// Set first thing in Start; Run, Pause, Resume and DoAddLine read it to tell whether playback
    /// data is loaded yet.
    /// </summary>
    protected bool BehaviourStarted { get; private set; }

    protected virtual void OnStart()
    {
    }

    /// <summary>
    /// Checks that the graph has a device or both playback objects, then in playback loads
    /// comments, markers and points, hooks the position events and finally runs the recording,
    /// paused when requested.
    /// </summary>
    private void Start()
    {
        BehaviourStarted = true;
        if (device == null && (playbackDataProvider == null || playbackControl == null))
        {
            Debug.LogError(base.gameObject.name + " line graph initialization error");
        }
        if (playbackDataProvider != null)
        {
            isNoDataMessageVisible = true;
            if (config.AllowComments)
            {
                TeldeTix.Collections.IReadOnlyList<SessionComment> comments = playbackDataProvider.Comments;
                float lastCommentTime = float.NaN;
                for (int i = 0; i < comments.Count; i++)
                {
                    SessionComment sessionComment = comments[i];
                    // Session comments closer than CommentsMinIntervalSeconds to the last kept one
                    // are skipped. Example: comments at 0, 1 and 3 with a 2 s minimum keep 0 and
                    // 3.
                    if (float.IsNaN(lastCommentTime) || !(sessionComment.TimeStamp - lastCommentTime < config.CommentsMinIntervalSeconds))
                    {
                        markers.Add(new Marker
                        {
                            TimeStamp = sessionComment.TimeStamp,
                            Text = sessionComment.Text
                        });
                        lastCommentTime = sessionComment.TimeStamp;
                    }
                }
            }
            for (int j = 0; j < graphLines.Count; j++)
            {
                PlaybackAddMarkers(graphLines[j].MeasurementID);
                PlaybackAddPointsToGraphLine(graphLines[j]);
                if (graphLines[j].GetDataSampleCount() != 0)
                {
                    isNoDataMessageVisible = false;
                }
            }
        }
        // The current position is applied once before hooking the event, so the graph starts at
        // it.
        if (playbackControl != null)
        {
            OnPlaybackPositionChange(playbackControl.PlaybackPosition, issuedByExternalCommand: true);
            playbackControl.PlaybackPositionChanged += OnPlaybackPositionChange;
        }
        OnStart();
        if (playbackDataProvider != null)
        {
            // Shifts the axis so it starts at the first recorded timestamp. Example: AxisMin.x 0
            // and first timestamp 12.5 give an offset of 12.5.
            float xAxisOffset = 0f;
            if (playbackDataProvider.TimeStamps.Count != 0)
            {
                xAxisOffset = playbackDataProvider.TimeStamps[0] - base.AxisMin.x;
            }
            Run(xAxisOffset);
            if (pauseOnStart)
            {
                Pause();
            }
        }
    }

    /// <summary>
    /// Scrolls the x window just far enough to contain currentTime, keeping the window width and
    /// staying inside the recording. Example: window 0..60 and time 90 on a 100 s recording give
    /// 40..100. Subclasses override it; currentTime has a value whenever it is called.
    /// </summary>
    protected virtual void OnPlaybackPositionChange(bool issuedByExternalCommand)
    {
        if (playbackDataProvider.TimeStamps.Count == 0)
        {
            return;
        }
        Vector2 axisMin = base.AxisMin;
        Vector2 axisMax = base.AxisMax;
        if (currentTime.Value >= axisMin.x && currentTime.Value <= axisMax.x)
        {
            return;
        }
        float firstTime = playbackDataProvider.TimeStamps[0];
        float lastTime = playbackDataProvider.TimeStamps[playbackDataProvider.TimeStamps.Count - 1];
        float axisWidth = axisMax.x - axisMin.x;
        // Moving back, the window ends at the position but is not allowed to start before the
        // recording.
        if (currentTime.Value < axisMin.x)
        {
            axisMax.x = currentTime.Value;
            axisMin.x = axisMax.x - axisWidth;
            if (axisMin.x < firstTime)
            {
                axisMin.x = firstTime;
                axisMax.x = axisMin.x + axisWidth;
            }
            AxisMin = axisMin;
            AxisMax = axisMax;
        }
        else if (currentTime.Value > axisMax.x)
        {
            axisMin.x = currentTime.Value;
            axisMax.x = axisMin.x + axisWidth;
            if (axisMax.x > lastTime)
            {
                axisMax.x = lastTime;
                axisMin.x = axisMax.x - axisWidth;
                if (axisMin.x < firstTime)
                {
                    axisMin.x = firstTime;
                    axisMax.x = axisMin.x + axisWidth;
                }
            }
            AxisMin = axisMin;
            AxisMax = axisMax;
        }
    }

    private void OnPlaybackPositionChange(ISessionPlaybackControl playbackControl)
    {
        OnPlaybackPositionChange(playbackControl.PlaybackPosition, issuedByExternalCommand: true);
    }

    /// <summary>
    /// Clamps the position to the recording, then on a real change scrolls the window, raises
    /// statistic events and relayouts the playback line.
    /// </summary>
    private void OnPlaybackPositionChange(float currentTime, bool issuedByExternalCommand)
    {
        if (playbackDataProvider.TimeStamps.Count == 0)
        {
            return;
        }
        float firstTime = playbackDataProvider.TimeStamps[0];
        if (currentTime < firstTime)
        {
            currentTime = firstTime;
        }
        float lastTime = playbackDataProvider.TimeStamps[playbackDataProvider.TimeStamps.Count - 1];
        if (currentTime > lastTime)
        {
            currentTime = lastTime;
        }
        if (!this.currentTime.HasValue || !Mathf.Approximately(currentTime, this.currentTime.Value))
        {
            this.currentTime = currentTime;
            OnPlaybackPositionChange(issuedByExternalCommand);
            SendGraphLineEventsForPlayback();
            layoutFlags |= LayoutFlags.PlaybackPosition;
        }
    }

    /// <summary>
    /// A position outside the x window gives width 0, which hides the line in OnGraphPostRender.
    /// </summary>
    private void LayoutPlaybackPositionLine()
    {
        float position = -1f;
        if (playbackDataProvider != null && currentTime.HasValue)
        {
            position = (currentTime.Value - AxisMin.x) / (AxisMax.x - AxisMin.x);
        }
        if (position >= 0f && position <= 1f)
        {
            playbackPositionLineRect = new Rect
            {
                y = lineGraphRect.y,
                height = lineGraphRect.height,
                width = playbackPositionLineWidth,
                x = lineGraphRect.x + lineGraphRect.width * position - playbackPositionLineWidth / 2f
            };
        }
        else
        {
            playbackPositionLineRect.width = 0f;
        }
    }

    /// <summary>
    /// Turns the session's recorded markers for this line's marker measurement into graph markers.
    /// Invalid markers, and markers closer than MinIntervalSeconds to the last kept one, are
    /// skipped. Text is the value, optionally transformed and formatted.
    /// </summary>
    private void PlaybackAddMarkers(string graphLineMeasurementId)
    {
        if (!TryGetGraphLineMarkerConfig(graphLineMeasurementId, out var existingConfig))
        {
            return;
        }
        TeldeTix.Collections.IReadOnlyList<SessionMarker> sessionMarkers = playbackDataProvider.GetMarkers(existingConfig.markerAttributes.MeasurementId);
        if (sessionMarkers.Count == 0)
        {
            return;
        }
        float lastMarkerTime = float.NaN;
        for (int i = 0; i < sessionMarkers.Count; i++)
        {
            SessionMarker sessionMarker = sessionMarkers[i];
            if (!sessionMarker.IsValid || (!float.IsNaN(lastMarkerTime) && sessionMarker.TimeStamp - lastMarkerTime < existingConfig.markerAttributes.MinIntervalSeconds))
            {
                continue;
            }
            Marker marker = new Marker
            {
                TimeStamp = sessionMarker.TimeStamp,
                MeasurementId = existingConfig.markerAttributes.MeasurementId,
                TextColor = existingConfig.markerAttributes.TextColor,
                LineColor = existingConfig.markerAttributes.LineColor
            };
            float markerValue = ((existingConfig.markerAttributes.TransformValue != null) ? existingConfig.markerAttributes.TransformValue(sessionMarker.Value) : sessionMarker.Value);
            if (!string.IsNullOrEmpty(existingConfig.markerAttributes.TextFormatString))
            {
                marker.Text = string.Format(existingConfig.markerAttributes.TextFormatString, markerValue);
            }
            else
            {
                marker.Text = markerValue.ToString();
            }
            markers.Add(marker);
            lastMarkerTime = sessionMarker.TimeStamp;
        }
    }

    /// <summary>
    /// Loads a recorded channel into a line, plotting every sample or resampling at
    /// NumDataPointsPerSecond, and feeds the y ranges. A line where no visited sample is error-free
    /// is hidden.
    /// </summary>
    private void PlaybackAddPointsToGraphLine(CustomGraphLine graphLine)
    {
        IScalarDataChannel scalarDataChannel = playbackDataProvider.GetScalarDataChannel(graphLine.MeasurementID);
        if (scalarDataChannel == null || scalarDataChannel.NumValuesTotal == 0)
        {
            return;
        }
        bool hasReverseRangedNoScaleLines = HasGraphLinesWithYAxisFlags(GraphLineBase.AxisFlags.ReverseRangedNoScale, GraphLineBase.AxisFlags.ReverseRangedNoScaleAutorange);
        TeldeTix.Math.Range measurementRange = playbackDataProvider.GetMeasurementRange(graphLine.MeasurementID);
        IScalarDataChannel errorDataChannel = (string.IsNullOrEmpty(graphLine.ErrorID) ? null : playbackDataProvider.GetScalarDataChannel(graphLine.ErrorID));
        bool hideLine = true;
        int index = -1;
        int lastIndex = 0;
        // In resampling mode, time steps from the first recorded timestamp by 1/rate; example: 10
        // per second gives 0.1 s steps.
        float timeStep = ((config.NumDataPointsPerSecond != int.MaxValue) ? (1f / (float)config.NumDataPointsPerSecond) : 0f);
        float sampleTime = ((config.NumDataPointsPerSecond != int.MaxValue) ? playbackDataProvider.TimeStamps[0] : 0f);
        while (true)
        {
            if (config.NumDataPointsPerSecond != int.MaxValue)
            {
                if (index >= 0)
                {
                    sampleTime += timeStep;
                    IndexRangeComplex indexRangeComplex = scalarDataChannel.GetIndexRangeComplex(sampleTime);
                    if (indexRangeComplex.IsEmpty)
                    {
                        break;
                    }
                    // Steps landing on the same sample are skipped; sampling ends past the
                    // recording, or when a repeated sample lies beyond the last one.
                    index = indexRangeComplex.Center.Start;
                    if (index == lastIndex)
                    {
                        if (indexRangeComplex.Center.IsRightUnbounded)
                        {
                            break;
                        }
                        continue;
                    }
                }
                else
                {
                    index = 0;
                }
            }
            else
            {
                // In every-sample mode the index runs up to the provider's timestamp count.
                index++;
                if (index == playbackDataProvider.TimeStamps.Count)
                {
                    break;
                }
            }
            lastIndex = index;
            bool errorFree = true;
            if (errorDataChannel != null)
            {
                DataChannelValue errorValue = errorDataChannel.GetValue(index, out var _);
                errorFree = !errorValue.IsSet || !(errorValue.Get() < 0f);
            }
            if (hideLine)
            {
                // Stays true only while all visited samples are flagged by the error channel; the
                // first clean one makes the line visible for good.
                hideLine = !errorFree;
            }
            Color color = graphLine.LineColor;
            global::GraphLine.PointType pointType = global::GraphLine.PointType.Normal;
            DataChannelValue channelValue = scalarDataChannel.GetValue(index, out var timeStamp);
            float yValue;
            if (channelValue.IsSet)
            {
                if (graphLine.YAxis == GraphLineBase.Axis.Ranged || graphLine.YAxis == GraphLineBase.Axis.RangedNoScale || graphLine.YAxis == GraphLineBase.Axis.RangedNoScaleAutorange)
                {
                    yValue = measurementRange.InverseLerp(channelValue.Get());
                }
                else if (graphLine.YAxis == GraphLineBase.Axis.ReverseRanged || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScale || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
                {
                    yValue = 1f - measurementRange.InverseLerp(channelValue.Get());
                }
                else
                {
                    yValue = channelValue.Get();
                }
                // Flagged samples are added as clear fake points, so the time line continues
                // without drawing them.
                if (!errorFree)
                {
                    color = Color.clear;
                    pointType = global::GraphLine.PointType.Fake;
                }
                else
                {
                    if (channelValue.IsError.GetValueOrDefault())
                    {
                        pointType = global::GraphLine.PointType.Error;
                    }
                    if (pointType == global::GraphLine.PointType.Error)
                    {
                        color = graphLine.ErrorColor;
                    }
                }
            }
            else
            {
                // Unset samples repeat the last y as a fake point; before the first sample they
                // are skipped.
                if (graphLine.GetDataSampleCount() == 0)
                {
                    continue;
                }
                yValue = graphLine.GetDataSampleOriginalValue(graphLine.GetDataSampleCount() - 1).y;
                color = Color.clear;
                pointType = global::GraphLine.PointType.Fake;
            }
            Vector2 point = new Vector2(timeStamp, yValue);
            if (pointType != global::GraphLine.PointType.Fake)
            {
                bool error = pointType == global::GraphLine.PointType.Error;
                CheckGraphLineSegment(graphLine, point, ref color, ref error);
                if (!error)
                {
                    pointType = global::GraphLine.PointType.Normal;
                }
            }
            graphLine.AddPoint(point, color, pointType);
            if (pointType != global::GraphLine.PointType.Fake)
            {
                graphLine.YAxisTotalDataRange.TryAdd(point.y);
                OnGraphLinePointAdded(graphLine);
            }
            // Only real points of visible scaled lines grow the total range; growth in auto mode
            // with reverse no-scale lines also requests a y recalculation.
            if (!graphLine.Visible || pointType == global::GraphLine.PointType.Fake || graphLine.YAxis == GraphLineBase.Axis.RangedNoScale || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScale || graphLine.YAxis == GraphLineBase.Axis.RangedNoScaleAutorange || graphLine.YAxis == GraphLineBase.Axis.ReverseRangedNoScaleAutorange || !yAxisTotalDataRange.TryAdd(point.y) || yAxisTotalDataRange.IsEmpty)
            {
                continue;
            }
            calcFlags |= CalcFlags.YAxisTotalDataRange;
            if (hasReverseRangedNoScaleLines && yAxisRangeMode == AxisRangeMode.Auto)
            {
                calcFlags |= CalcFlags.YAxisRangeMode;
            }
        }
        if (hideLine)
        {
            graphLine.Hide();
        }
    }

    /// <summary>
    /// Removes the position handler that Start added to the playback control.
    /// </summary>
    private void OnDestroy()
    {
        if (playbackControl != null)
        {
            playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
        }
    }

    /// <summary>
    /// A measurement qualifies when the session has a channel for it and its sensor types are among
    /// the available live types.
    /// </summary>
    public static bool IsMeasurementAllowedForReview(string measurementId, ISessionPlaybackDataProvider sessionPlaybackDataProvider, AvailableLiveSensorTypes availableLiveSensorTypes)
    {
        if (string.IsNullOrEmpty(measurementId))
        {
            return false;
        }
        if (sessionPlaybackDataProvider == null)
        {
            return false;
        }
        if (sessionPlaybackDataProvider.GetScalarDataChannel(measurementId) == null)
        {
            return false;
        }
        TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> measurementSensorTypes = sessionPlaybackDataProvider.GetMeasurementSensorTypes(measurementId);
        return availableLiveSensorTypes.Include(measurementSensorTypes);
    }

    /// <summary>
    /// Maps a screen point inside the plot linearly onto axis values. Example: plot x 100 and width
    /// 400 with axis 0..60: screen x 300 gives 30. Points outside return null.
    /// </summary>
    protected virtual Vector2? GetGraphPoint(Vector2 screenPos)
    {
        if (lineGraphRect.Contains(screenPos))
        {
            return new Vector2
            {
                x = AxisMin.x + (AxisMax.x - AxisMin.x) * (screenPos.x - lineGraphRect.x) / lineGraphRect.width,
                y = AxisMin.y + (AxisMax.y - AxisMin.y) * (screenPos.y - lineGraphRect.y) / lineGraphRect.height
            };
        }
        return null;
    }
}
