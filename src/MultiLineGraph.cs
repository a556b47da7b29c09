/*
 * Draws several measurement lines on one scrolling line graph, fed either by a live device or by a
 * recorded session, with an optional column of current-value cells at its left. A factory creates
 * the GameObject, builds the base graph and copies ConfigSettings into it through SetupGraph.
 * Graph lines are created lazily: TryCreateGraphLines runs from CanRun or from each update until
 * at least one configured measurement has a data source. A Run call that comes too early is
 * remembered and completed in OnGraphUpdate. Layout reserves the cell column only while running,
 * so Run, Stop and line creation set needsLayout and the next update lays out again from the
 * stored frame.
 */
using System.Collections.Generic;
using System.Linq;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;
using TeldeTix.Data;
using static TeldeTix.Math;
using TeldeTix.SessionPlayback;
using UnityEngine;
using static LineGraphTraining;

/// <summary>
/// Subclass of AdvancedLineGraph whose lines, cells and axis settings all come from one
/// ConfigSettings value held in config.
/// </summary>
public class MultiLineGraph : AdvancedLineGraph
{
    /// <summary>
    /// Copy of the ConfigSettings passed to Create; as a struct it no longer follows the caller's
    /// value, though its Lines array is the same array object.
    /// </summary>
    private ConfigSettings config;
    /// <summary>
    /// Set when Run is called before any graph line could be created; OnGraphUpdate then starts the
    /// graph once lines exist and clears it.
    /// </summary>
    private bool shouldBeRunning;
    /// <summary>
    /// Starts true and stays true until TryCreateGraphLines finds at least one measurement with a
    /// data source; while true, CanRun is false and each update retries line creation.
    /// </summary>
    private bool allLineMeasurementsMissing = true;
    /// <summary>
    /// Asks OnGraphUpdate to lay out thisGraphFrame again, because whether the cell column is
    /// reserved depends on the graph running and on the table existing.
    /// </summary>
    private bool needsLayout = true;

    /// <summary>
    /// One entry per created line whose CurrentValueTextBarFlags is not None, in config order;
    /// stays null when no created line has flags.
    /// </summary>
    private TableEntry[] table;
    /// <summary>
    /// Last rectangle given to Layout, reused by OnGraphUpdate when needsLayout is set; it has zero
    /// size until Layout is first called, which holds back any relayout.
    /// </summary>
    private Rect thisGraphFrame;
    /// <summary>
    /// Copies of the LineConfig values whose measurements were found, in config order; null until
    /// lines are created, which LineCount reports as 0.
    /// </summary>
    private LineConfig[] lines;

    /// <summary>
    /// Names the object after the label plus " Graph" and parents it under the scene path "/GUI
    /// Layout/Line Graphs", which must exist for the parent assignment to succeed.
    /// </summary>
    private static GameObject CreateGameObject(ConfigSettings config)
    {
        GameObject graphGo = new GameObject(config.Label + " Graph");

        var graphs = GameObject.Find("/GUI Layout/Line Graphs");

        graphGo.transform.parent = graphs.transform;

        // The camera clears nothing and has a culling mask of 0, so it renders no scene layers and
        // leaves what is already on screen untouched.
        Camera camera = graphGo.AddComponent<Camera>();
        if (camera != null)
        {
            camera.clearFlags = CameraClearFlags.Nothing;
            camera.cullingMask = 0;
        }

        return graphGo;
    }

    /// <summary>
    /// Live-device factory: the base Create binds the device, then SetupGraph copies the settings;
    /// no lines are created yet, only on the first CanRun or update.
    /// </summary>
    public static MultiLineGraph Create(IDevice genericDevice, ConfigSettings config)
    {
        MultiLineGraph graph = Create<MultiLineGraph>(CreateGameObject(config), genericDevice);

        SetupGraph(graph, config);

        return graph;
    }

    /// <summary>
    /// Session-review factory: the base graph receives a LineGraphTraining.ConfigSettings built
    /// from this config, then SetupGraph applies the rest exactly as for live data.
    /// </summary>
    public static MultiLineGraph Create(ISessionPlaybackDataProvider playbackDataProvider,
                                        ISessionPlaybackControl playbackControl,
                                        ConfigSettings config)
    {
        // A null NumDataPointsPerSecond falls back to the LineGraphTraining default rate; the
        // comment settings copy through from config.
        var reviewConfig = new LineGraphTraining.ConfigSettings
        {
            AllowComments = config.AllowComments,
            NumDataPointsPerSecond = config.NumDataPointsPerSecond ?? LineGraphTraining.ConfigSettings.Default.NumDataPointsPerSecond,
            CommentsMinIntervalSeconds = Mathf.Max(config.CommentsMinIntervalSeconds)
        };

        MultiLineGraph graph = Create<MultiLineGraph>(CreateGameObject(config), playbackDataProvider, playbackControl, reviewConfig);

        SetupGraph(graph, config);

        return graph;
    }

    /// <summary>
    /// Copies every graph-wide setting into base-graph properties; it runs once per factory call,
    /// before any line exists, and registers only marker attributes per line.
    /// </summary>
    private static void SetupGraph(MultiLineGraph graph, ConfigSettings config)
    {
        graph.config = config;

        // The x axis spans 0 to XAxisLength and the y axis spans YAxisRange; with the default
        // XAxisLength of 180 the axis maximum is (180, YAxisRange.Max).
        graph.AxisMin = new Vector2(0, config.YAxisRange.Min);
        graph.AxisMax = new Vector2(config.XAxisLength, config.YAxisRange.Max);

        graph.XAxisMinRange = config.XAxisMinRange;
        graph.XAxisZoomControlIsRanged = config.XAxisZoomControlIsRanged;

        graph.LabelText = config.Label;
        graph.DrawBorder = true;

        graph.AxisLabelPrecision = new Vector2(config.XAxisLabelPrecision,
                                               config.YAxisLabelPrecision);
        graph.ShowYAxisLabelsOnTheRight = true;

        graph.YAxisRangeMode = config.AutoAdjustsYAxisRange ? AxisRangeMode.Auto : AxisRangeMode.Fixed;

        // Only a rate given in config overrides the base update interval; for example 20 points
        // per second gives an interval of 0.05.
        if (config.NumDataPointsPerSecond != null)
        {
            graph.UpdateInterval = 1.0f / config.NumDataPointsPerSecond;
        }

        if (config.YAxisZoomMaxLevel != null)
        {
            graph.YAxisZoomMaxLevel = config.YAxisZoomMaxLevel.Value;
        }

        graph.HasYAxisControls = config.HasYAxisControls;

        // The base comment spacing is fixed here at 1 in relative terms;
        // config.CommentsMinIntervalSeconds reaches only the review config built in Create.
        graph.CommentsMinimalInterval = 1;
        graph.CommentsMinimalIntervalIsAbsolute = false;

        graph.AutoAddsPauseMarkers = config.AutoAddsPauseMarkers;

        graph.YAxisLabelsAllowNegativeValues = config.YAxisLabelsAllowNegativeValues;
        graph.YAxisUttermostLabelsShown = config.YAxisUttermostLabelsShown;

        graph.YAxisRangeMidpoint = config.YAxisRangeMidpoint;


        // Maps this class's LegendLayoutType onto the base enum of the same names; any value other
        // than HorizontalGroup becomes VerticalGroup.
        graph.LegendLayout = config.LegendLayoutType == LegendLayoutType.HorizontalGroup
                             ? LineGraphTraining.LegendLayoutType.HorizontalGroup
                             : LineGraphTraining.LegendLayoutType.VerticalGroup;


        graph.HasToggleAutoRangeButton = config.HasToggleAutoRangeButton;

        // Both borders of the selection band start at the bottom of the y axis.
        if (config.YAxisRangeSelection != null)
        {
            graph.YAxisSelectionFirstBorder = graph.AxisMin.y;
            graph.YAxisSelectionSecondBorder = graph.AxisMin.y;

            graph.YAxisSelectionBorderLineWidth = config.YAxisRangeSelection.Value.BorderLineWidth;

            // Color is a struct, so changing color.a after assigning the border colour leaves the
            // border at the configured alpha, while the two fills get alpha 0.1 and 0.6.
            Color color = config.YAxisRangeSelection.Value.SelectionColor;
            graph.YAxisSelectionBorderColor = color;
            color.a = 0.1f;
            graph.YAxisSelectionFirstColor = color;
            color.a = 0.6f;
            graph.YAxisSelectionSecondColor = color;

            graph.YAxisSelectionFirstBorderTitle = config.YAxisRangeSelection.Value.StartingLevelTitle;
            graph.YAxisSelectionSecondBorderTitle = config.YAxisRangeSelection.Value.TargetLevelTitle;

            graph.YAxisSelectionBorderTitleTextColor = config.YAxisRangeSelection.Value.LevelTitleTextColor;
            graph.YAxisSelectionBorderTitleFontSize = config.YAxisRangeSelection.Value.LevelTitleTextFontSize;
        }

        // The baseline also starts at the y axis minimum; its colours fall back to the current
        // colour scheme when BaseLineConfig has none set.
        if (config.BaseLine != null)
        {
            graph.BaseLine = graph.AxisMin.y;
            graph.BaseLineWidth = config.BaseLine.Value.Width;
            graph.BaseLineColor = config.BaseLine.Value.Color;
            graph.BaseLineTitle = config.BaseLine.Value.Title;
            graph.BaseLineTitleTextColor = config.BaseLine.Value.TitleTextColor;
            graph.BaseLineTitleFontSize = config.BaseLine.Value.TitleTextFontSize;
        }

        if (config.YScrollGraphToCenterAfterCalibration != null)
        {
            graph.YScrollGraphToCenterAfterCalibration = config.YScrollGraphToCenterAfterCalibration.Value;
        }

        graph.FlatLineRangeMinFixMultiplier = config.FlatLineRangeMinFixMultiplier;
        graph.FlatLineRangeMaxFixMultiplier = config.FlatLineRangeMaxFixMultiplier;

        graph.YAxisFlipped = config.YAxisFlipped;

        // Registers marker attributes for every configured line, including lines whose measurement
        // may later be missing; MarkersAllowed ensures MarkerAttributes has a value for the Value
        // access.
        for (int li = 0; li < config.Lines.Length; ++li)
        {
            LineConfig lineConfig = config.Lines[li];

            if (lineConfig.MarkersAllowed)
            {
                MarkerAttributes markerAttributes = lineConfig.MarkerAttributes.Value;
                graph.SetMarkerAttributes(lineConfig.MeasurementId, markerAttributes);
            }
        }
    }

    /// <summary>
    /// Gives a segment the line's ErrorColor and flags it when the line's error measurement reads
    /// above zero. Lines without an ErrorMeasurementId leave segColor and error as the base passed
    /// them; otherwise both are first reset to the line colour and no error. Live data reads the
    /// channel's current value whatever the point, whereas playback reads the error channel at
    /// point.x, so recorded segments keep the state of their own position.
    /// </summary>
    protected override void CheckGraphLineSegment(CustomGraphLine graphLine,
                                                  Vector2 point,
                                                  ref Color segColor,
                                                  ref bool error)
    {
        if (string.IsNullOrEmpty(config.Lines[graphLine.Index].ErrorMeasurementId))
        {
            return;
        }

        error = false;
        segColor = graphLine.LineColor;

        if (GenericDevice != null)
        {
            var channel = GenericDevice.GetDataChannel(config.Lines[graphLine.Index].ErrorMeasurementId);
            // A null channel also returns here, because channel?.Value.IsSet then yields null,
            // which is not true; the segment stays in the normal colour.
            if (channel?.Value.IsSet != true)
            {
                return;
            }


            var dataValue = channel.Value;
            // Any positive reading, such as 1, marks an error; zero or a negative value keeps the
            // normal colour.
            if (dataValue.Get(0f) > 0f)
            {
                error = true;

                segColor = config.Lines[graphLine.Index].ErrorColor;
            }
        }
        else if (PlaybackDataProvider != null)
        {
            // Looks the error value up at the segment's x position, the same coordinate
            // OnGraphUpdate passes as CurrentTime.
            var channelValue = GetScalarDataChannelValueStrict(PlaybackDataProvider,
                config.Lines[graphLine.Index].ErrorMeasurementId, point.x);


            if (channelValue.Get(0f) > 0f)
            {
                error = true;
                segColor = config.Lines[graphLine.Index].ErrorColor;
            }
        }
    }


    /// <summary>
    /// Draws the current-value cells after the base graph, and only while running and visible,
    /// matching the times when Layout gives them rectangles.
    /// </summary>
    protected override void OnGraphGUI()
    {
        base.OnGraphGUI();

        if (table != null && IsRunning && Visible)
        {
            for (int ci = 0; ci < table.Length; ++ci)
            {
                table[ci].Cell.OnGUI();
            }
        }
    }

    /// <summary>
    /// Runs in a fixed order each update: retry line creation, finish a deferred Run, lay out again
    /// if asked, then refresh the numbers in the cells. Line creation sets needsLayout, so the cell
    /// column appears in the same update that a deferred start takes effect.
    /// </summary>
    protected override void OnGraphUpdate()
    {
        base.OnGraphUpdate();

        if (allLineMeasurementsMissing)
        {
            // Retried on every update until at least one configured measurement has a data source.
            allLineMeasurementsMissing = !TryCreateGraphLines();
        }

        if (!allLineMeasurementsMissing && shouldBeRunning)
        {
            shouldBeRunning = false;
            ActivateTable(true);
            base.Run();
        }

        // A zero-sized frame means Layout has never been called, so the request waits until a real
        // frame is known.
        if (needsLayout && thisGraphFrame.width > 0 && thisGraphFrame.height > 0)
        {
            Layout(thisGraphFrame);
        }


        // Cells are refreshed only while running and not paused, so a paused graph keeps showing
        // the last values.
        if (table != null && IsRunning && !IsPaused)
        {
            // In playback without a current time there is nothing to read, so the refresh is
            // skipped for this update.
            if (GenericDevice == null)
            {
                if (!CurrentTime.HasValue)
                {
                    return;
                }
            }

            // ti walks the table in step with config.Lines. Lines without a channel or measurement
            // have no table entry and do not advance it; a line whose value is unset keeps its
            // cell and does.
            int ti = 0;
            for (int li = 0; li < config.Lines.Length; ++li)
            {
                // True only when ShowNumber is among the flags, since OR-ing it in leaves the
                // flags unchanged exactly then: flags 3 (background and number) pass, flags 1
                // (background only) do not.
                if ((config.Lines[li].CurrentValueTextBarFlags |
                     LineConfig.CurrentValueTextBarFlag.ShowNumber) ==
                    config.Lines[li].CurrentValueTextBarFlags)
                {
                    if (GenericDevice != null)
                    {
                        var dataChannel = GenericDevice.GetDataChannel(config.Lines[li].MeasurementId);
                        var measurement = GenericDevice.MeasurementRegistry.FindMeasurement(config.Lines[li].MeasurementId);

                        // TryCreateGraphLines made no line or cell for this measurement, so ti
                        // stays where it is.
                        if (dataChannel == null || measurement == null)
                        {
                            continue;
                        }

                        // The cell exists but keeps its previous number.
                        if (!dataChannel.Value.IsSet)
                        {
                            ti++;
                            continue;
                        }

                        Range measurementRange = measurement.Range;

                        float value = dataChannel.Value.Get();

                        // Ranged axes show the value as a position within the measurement range
                        // instead of the raw reading.
                        table[ti].Cell.NumericValue = GetNumericValueSuitableForShowing(value, config.Lines[li].YAxis, measurementRange);
                    }
                    else if (PlaybackDataProvider != null)
                    {
                        // Playback reads the value at CurrentTime; when it is unset the cell keeps
                        // its last number, and ti still advances below.
                        DataChannelValue dataValue =
                            GetScalarDataChannelValueStrict(PlaybackDataProvider, config.Lines[li].MeasurementId,
                                                                                 (float)CurrentTime);
                        Range measurementRange = PlaybackDataProvider.GetMeasurementRange(
                            config.Lines[li].MeasurementId);
                        if (dataValue.IsSet)
                        {
                            table[ti].Cell.NumericValue = GetNumericValueSuitableForShowing(dataValue.Get(), config.Lines[li].YAxis, measurementRange);
                        }
                    }

                    ti++;
                }
            }
        }
    }

    private static float GetNumericValueSuitableForShowing(float dataChannelValue, Axis yAxis, Range measurementRange)
    {
        switch (yAxis)
        {
        case  Axis.Ranged:
        case  Axis.RangedNoScale:
        case  Axis.RangedNoScaleAutorange: return        measurementRange.InverseLerp(dataChannelValue);
        case  Axis.ReverseRanged:
        case  Axis.ReverseRangedNoScale:
        case  Axis.ReverseRangedNoScaleAutorange: return 1.0f - measurementRange.InverseLerp(dataChannelValue);
        default:                         return dataChannelValue;
        }
    }

    /// <summary>
    /// Creates one graph line per configured measurement that currently has a data source, plus its
    /// cell, and reports whether at least one line exists. Two passes apply the same filter: the
    /// first counts lines and cells to size the arrays, the second fills them, so both filters must
    /// stay identical or the indexes overrun or leave gaps. After a success it returns true at once
    /// on later calls, so lines are not added twice.
    /// </summary>
    private bool TryCreateGraphLines()
    {
        if (!allLineMeasurementsMissing)
        {
            return true;
        }

        // With no device and no playback provider, or a device without a measurement registry,
        // nothing can be checked yet and the caller retries later.
        if (GenericDevice == null)
        {
            if (PlaybackDataProvider == null)
            {
                return false;
            }
        }
        else if (GenericDevice.MeasurementRegistry == null)
        {
            return false;
        }

        int verifiedLinesCount = 0;
        int verifiedTableEntries = 0;
        // Live lines need both a data channel and a registered measurement; playback lines need a
        // scalar channel in the recording.
        for (int li = 0; li < config.Lines.Length; ++li)
        {
            if (GenericDevice != null)
            {
                var dataChannel = GenericDevice.GetDataChannel(config.Lines[li].MeasurementId);
                var measurement = GenericDevice.MeasurementRegistry.FindMeasurement(config.Lines[li].MeasurementId);

                if (dataChannel == null)
                {
                    continue;
                }

                if (measurement == null)
                {
                    continue;
                }
            }
            else if (PlaybackDataProvider.GetScalarDataChannel(config.Lines[li].MeasurementId) == null)
            {
                continue;
            }

            verifiedLinesCount++;

            // Any flags other than None earn a cell, including background-only flags.
            if (config.Lines[li].CurrentValueTextBarFlags != LineConfig.CurrentValueTextBarFlag.None)
            {
                verifiedTableEntries++;
            }
        }

        // With no verified line nothing is allocated, and the next attempt starts again from the
        // beginning.
        allLineMeasurementsMissing = verifiedLinesCount == 0;

        if (allLineMeasurementsMissing)
        {
            return false;
        }

        // The table stays null rather than empty when no verified line asks for a cell; every user
        // of table checks for null.
        if (verifiedTableEntries > 0)
        {
            table = new TableEntry[verifiedTableEntries];
        }

        lines = new LineConfig[verifiedLinesCount];

        // ti indexes table and li_verified indexes lines; both advance only for lines that pass
        // the filter, keeping both arrays dense and in config order.
        int ti = 0;
        int numVisibleGraphLines = 0;
        CustomGraphLine firstPossiblyVisibleLine = null;
        CustomGraphLine firstHiddenLine = null;
        int li_verified = 0;

        for (int li = 0; li < config.Lines.Length; ++li)
        {
            if (GenericDevice != null)
            {
                var dataChannel = GenericDevice.GetDataChannel(config.Lines[li].MeasurementId);
                var measurement = GenericDevice.MeasurementRegistry.FindMeasurement(config.Lines[li].MeasurementId);

                if (dataChannel == null)
                {
                    continue;
                }

                if (measurement == null)
                {
                    continue;
                }
            }
            else if (PlaybackDataProvider.GetScalarDataChannel(config.Lines[li].MeasurementId) == null)
            {
                continue;
            }

            // Markers are allowed only with the line's own attributes, matching what SetupGraph
            // registered.
            GraphLine.ConfigSettings gcfg = new GraphLine.ConfigSettings
            {
                Markers = (config.Lines[li].MarkersAllowed
                           ? GraphLine.Markers.AllowedWith(config.Lines[li].MarkerAttributes)
                           : GraphLine.Markers.NotAllowed)
            };

            // Axis values map one-to-one onto GraphLineBase.Axis; Standard matches no branch and
            // leaves gcfg.YAxis at its default.
            if (config.Lines[li].YAxis == Axis.Ranged)
            {
                gcfg.YAxis = GraphLineBase.Axis.Ranged;
            }
            else if (config.Lines[li].YAxis == Axis.ReverseRanged)
            {
                gcfg.YAxis = GraphLineBase.Axis.ReverseRanged;
            }
            else if (config.Lines[li].YAxis == Axis.RangedNoScale)
            {
                gcfg.YAxis = GraphLineBase.Axis.RangedNoScale;
            }
            else if (config.Lines[li].YAxis == Axis.ReverseRangedNoScale)
            {
                gcfg.YAxis = GraphLineBase.Axis.ReverseRangedNoScale;
            }
            else if (config.Lines[li].YAxis == Axis.RangedNoScaleAutorange)
            {
                gcfg.YAxis = GraphLineBase.Axis.RangedNoScaleAutorange;
            }
            else if (config.Lines[li].YAxis == Axis.ReverseRangedNoScaleAutorange)
            {
                gcfg.YAxis = GraphLineBase.Axis.ReverseRangedNoScaleAutorange;
            }

            gcfg.LineWidth = config.LineWidth;

            gcfg.LineRenderMode = GraphLineBase.RenderMode.GL;
            gcfg.DisabledLineTintColor = DisabledGUITintColor;

            // With several lines each uses its own NormalColor; a single line uses
            // SingleLineColor, which falls back to the first configured line's colour when unset.
            if (verifiedLinesCount > 1)
            {
                gcfg.LineColor = config.Lines[li].NormalColor;
            }
            else
            {
                gcfg.LineColor = config.SingleLineColor;
            }

            // A graph-level Never hides every legend. Otherwise a line gets one when the graph or
            // the line says Always or when more than one line exists, which is how WhenApplicable
            // behaves; an empty LegendText still suppresses it.
            if (config.LegendShown != Legend.Shown.Never)
            {
                if (config.LegendShown is Legend.Shown.Always ||
                    config.Lines[li].LegendShown is LineConfig.Legend.Shown.Always ||
                    verifiedLinesCount > 1)
                {
                    if (!string.IsNullOrEmpty(config.Lines[li].LegendText))
                    {
                        gcfg.LegendText = config.Lines[li].LegendText;
                        // A single line never gets a visibility toggle, even if its config asks
                        // for one.
                        gcfg.LegendIsVisibilityToggle = verifiedLinesCount > 1 && config.Lines[li].LegendIsVisibilityToggle;

                        // The legend colour starts from the line colour chosen above, so it
                        // follows the per-line or single-line choice.
                        Color legendColor = gcfg.LineColor;
                        if (config.LegendLayoutType != LegendLayoutType.HorizontalGroup)
                        {
                            legendColor.a = noDataMessagePercentWidth;
                        }
                        else
                        {
                            legendColor.a = 1.0f;
                        }

                        gcfg.LegendColor = legendColor;

                        // A font size of 0 means unset and keeps the default legend size.
                        if (config.Lines[li].LegendFontSize != 0)
                        {
                            gcfg.LegendFontSize = config.Lines[li].LegendFontSize;
                        }
                    }
                }
            }

            // The line is keyed by its measurement id, the key SetGraphLineShown uses below.
            CustomGraphLine graphLine = DoAddLine(config.Lines[li].MeasurementId, "", gcfg);

            lines[li_verified] = config.Lines[li];

            if (table != null)
            {
                if (config.Lines[li].CurrentValueTextBarFlags != LineConfig.CurrentValueTextBarFlag.None)
                {
                    // A lone line labels its cell with its units alone; with several lines the
                    // label is a 1-based user number plus units, e.g. the second verified line
                    // with units "bpm" gets "User 2, bpm", or "User 2" with no units. The
                    // numbering counts every verified line, including those without a cell.
                    string labelText = config.Lines[li].Units;

                    if (verifiedLinesCount > 1)
                    {
                        labelText = "User ";
                        labelText += (li_verified + 1);
                        if (!string.IsNullOrEmpty(config.Lines[li].Units))
                        {
                            labelText += ", ";
                            labelText += config.Lines[li].Units;
                        }
                    }

                    table[ti] = new TableEntry
                    {
                        Cell = new DisplayCell(labelText, "",
                                               DisplayCell.Flags.ReserveSpaceForButton),
                        LineConfig = config.Lines[li]
                    };

                    // Cell numbers use the same digit count as the y axis labels.
                    table[ti].Cell.FixedFractionDigitCount = config.YAxisLabelPrecision;

                    ++ti;
                }
            }

            ++li_verified;

            // Tracks visibility so that, if every created line starts out not visible, one can be
            // forced on afterwards; lines that are merely not visible are preferred to hidden
            // ones.
            if (graphLine.Visible)
            {
                numVisibleGraphLines++;
            }
            else
            {
                if (!graphLine.Hidden)
                {
                    if (firstPossiblyVisibleLine == null)
                    {
                        firstPossiblyVisibleLine = graphLine;
                    }
                }
                else
                {
                    if (firstHiddenLine == null)
                    {
                        firstHiddenLine = graphLine;
                    }
                }
            }
        }

        // At least one line must show: the first line that is merely not visible is shown,
        // otherwise the first hidden one.
        if (numVisibleGraphLines == 0)
        {
            Debug.LogError("numVisibleGraphLines = 0");

            if (firstPossiblyVisibleLine != null)
            {
                SetGraphLineShown(firstPossiblyVisibleLine.MeasurementID, true, true);
            }
            else if (firstHiddenLine != null)
            {
                SetGraphLineShown(firstHiddenLine.MeasurementID, true, true);
            }
        }

        // New lines and cells change the layout, so the next update lays out again from the stored
        // frame.
        needsLayout = true;

        return true;
    }

    /// <summary>
    /// 0 until lines have been created.
    /// </summary>
    public int LineCount => lines?.Length ?? 0;

    /// <summary>
    /// The index runs over created lines only, 0 to LineCount - 1, so it can differ from the index
    /// in config.Lines when lines were skipped; lines is null before creation.
    /// </summary>
    public LineConfig GetLine(int index) => lines[index];

    /// <summary>
    /// Starts the graph or, when no line can be created yet, leaves the request in shouldBeRunning
    /// for OnGraphUpdate to finish. With a playback provider it returns false before the behaviour
    /// has started or while recording. Review mode without a provider resets everything first. On
    /// success the cells are activated with their numbers zeroed and a relayout reserves the cell
    /// column.
    /// </summary>
    public override bool Run(float xAxisOffset = 0)
    {
        if (!BehaviourStarted)
        {
            if (PlaybackDataProvider != null)
            {
                Debug.LogError("Run method not available for session review mode");
                return false;
            }
        }

        if (recording)
        {
            if (PlaybackDataProvider != null)
            {
                Debug.LogError("Run method not available for session review mode");
                return false;
            }
        }

        // Set before the CanRun check so that a false result leaves the start pending instead of
        // lost.
        shouldBeRunning = true;

        if (ReviewMode)
        {
            if (PlaybackDataProvider == null)
            {
                ResetAll();
            }
        }

        if (!CanRun)
        {
            return false;
        }

        // Cleared again because the start happens now, which keeps OnGraphUpdate from running it a
        // second time.
        shouldBeRunning = false;
        ActivateTable(true);
        needsLayout = true;
        return base.Run(xAxisOffset);
    }

    /// <summary>
    /// When recording is still set after the base Stop, the cells stay active; otherwise any
    /// pending start is dropped, the cells are deactivated and a relayout removes the cell column.
    /// </summary>
    public override void Stop()
    {
        base.Stop();

        if (!recording)
        {
            shouldBeRunning = false;
            needsLayout = true;
            ActivateTable(false);
        }
    }

    /// <summary>
    /// Requests a relayout after the base reset so the next update lays out again from the stored
    /// frame.
    /// </summary>
    public override void ResetAll()
    {
        base.ResetAll();

        needsLayout = true;
    }

    /// <summary>
    /// Splits rect into a cell column on the left and the graph on the right, only while running
    /// with a table; otherwise the graph takes all of rect. The rect is stored so OnGraphUpdate can
    /// call this again when needsLayout is set.
    /// </summary>
    public override void Layout(Rect rect)
    {
        thisGraphFrame = rect;
        needsLayout = false;

        Rect graphRect = rect;
        Rect tablePosition = default;
        tablePosition.width = 0;

        if (table != null && IsRunning)
        {
            // With rect width 1000 and the defaults 0.09 and 0.01, the column is 90 wide unless
            // TableOfCellsMaxWidth is smaller, the gap is 90 + 10 = 100, and the graph starts 100
            // further right and is 900 wide.
            tablePosition.width = rect.width * config.TableOfCellsPercentWidth;

            if (config.TableOfCellsMaxWidth != null)
            {
                tablePosition.width = Mathf.Min(tablePosition.width, config.TableOfCellsMaxWidth.Value);
            }

            float screenGraphGap = tablePosition.width +
                                   config.GraphSpacingPercent *
                                   rect.width;
            graphRect.width -= screenGraphGap;
            graphRect.x += screenGraphGap;
        }

        base.Layout(graphRect);

        if (table != null && IsRunning)
        {
            // Cells are placed after the base layout because they align with GraphRect, the final
            // plot area, not with rect.
            Rect thisGraphRect = GraphRect;

            // Converts GraphRect's y, counted from the screen bottom, into a top-down GUI y for
            // the column's top edge.
            tablePosition.y = Screen.height - (thisGraphRect.y + thisGraphRect.height);
            tablePosition.height = thisGraphRect.height;
            tablePosition.x = rect.x;

            Rect cellPosition = tablePosition;
            // Cells share the column height equally after spacing: height 400, 3 cells and
            // CellSpacing 10 give (400 - 20) / 3 ≈ 126.7 each. table.Length is positive here
            // because the table is only allocated with a positive length.
            cellPosition.height = (tablePosition.height - config.CellSpacing * (table.Length - 1)) / table.Length;

            // Starting at int.MaxValue makes the first cell's sizes the initial minimum.
            int tableRowMinLabelHeight = int.MaxValue;
            int tableRowMinValueHeight = int.MaxValue;

            for (int ci = 0; ci < table.Length; ++ci)
            {
                table[ci].Cell.LabelFontSize = config.CellLabelFontSize;
                table[ci].Cell.ValueFontSize = config.CellValueFontSize;

                table[ci].Cell.Rect = cellPosition;

                if (table[ci].Cell.LabelFontSize < tableRowMinLabelHeight)
                {
                    tableRowMinLabelHeight = table[ci].Cell.LabelFontSize;
                }

                if (table[ci].Cell.ValueFontSize < tableRowMinValueHeight)
                {
                    tableRowMinValueHeight = table[ci].Cell.ValueFontSize;
                }

                cellPosition.y += cellPosition.height + config.CellSpacing;
            }

            // equalize font sizes
            for (int ci = 0; ci < table.Length; ++ci)
            {
                table[ci].Cell.LabelFontSize = tableRowMinLabelHeight;
                table[ci].Cell.ValueFontSize = tableRowMinValueHeight;
            }
        }
    }

    /// <summary>
    /// Passes the state to the cells only when the effective value changes; GUIEnabled is read
    /// again after assignment, so the cells receive whatever the base actually kept.
    /// </summary>
    public override bool GUIEnabled
    {
        set
        {
            bool previous = GUIEnabled;

            base.GUIEnabled = value;

            if (previous != GUIEnabled)
            {
                if (table != null)
                {
                    for (int ci = 0; ci < table.Length; ++ci)
                    {
                        table[ci].Cell.Active = GUIEnabled;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns every cell on or off; cells that show a number restart from 0, so an old value is not
    /// shown when the graph starts again or after it stops.
    /// </summary>
    private void ActivateTable(bool activate)
    {
        if (table == null)
            return;

        for (int ci = 0; ci < table.Length; ++ci)
        {
            table[ci].Cell.Active = activate;

            // Same ShowNumber test as in OnGraphUpdate, with the operands swapped.
            if ((LineConfig.CurrentValueTextBarFlag.ShowNumber | table[ci].LineConfig.CurrentValueTextBarFlags) ==
                table[ci].LineConfig.CurrentValueTextBarFlags)
            {
                table[ci].Cell.NumericValue = 0;
            }
        }
    }

    /// <summary>
    /// Adds lazy line creation to the base check, so reading this property can create the graph
    /// lines and table as a side effect.
    /// </summary>
    public override bool CanRun
    {
        get
        {
            if (!base.CanRun)
            {
                return false;
            }

            if (allLineMeasurementsMissing)
            {
                allLineMeasurementsMissing = !TryCreateGraphLines();

                if (allLineMeasurementsMissing)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Goes through CanRun first, so asking can trigger line creation, and reports false while no
    /// line can be made.
    /// </summary>
    public override bool HasGraphLine(string measurementId)
    {
        if (!CanRun)
        {
            return false;
        }

        return base.HasGraphLine(measurementId);
    }

    /// <summary>
    /// Returns a copy of the struct; its Lines array is still the one this graph holds.
    /// </summary>
    public ConfigSettings Config => config;

    /// <summary>
    /// 0 when no table exists.
    /// </summary>
    public int CurrentValueBarsCount => table?.Length ?? 0;

    /// <summary>
    /// The rectangles are those set by the last Layout while running; returns null rather than an
    /// empty array when there is no table.
    /// </summary>
    public Rect[] GetCurentValueBarRects()
    {
        Rect[] rects = null;

        if (table != null)
        {
            rects = table.Select(e => e.Cell.Rect).ToArray();
        }

        return rects;
    }

    /// <summary>
    /// Writes into this graph's own config copy; it takes effect on the next Layout and does not
    /// request one.
    /// </summary>
    public void SetTableOfCellsMaxWidth(float maxWidth)
    {
        config.TableOfCellsMaxWidth = maxWidth;
    }

    /// <summary>
    /// Collects the sensor types needed by the graph lines; with a playback provider no live
    /// sensors are needed and the result is empty. Each graph line is cast to LiveDataGraphLine.
    /// The set is created only for the first non-empty contribution, so a graph with no lines or no
    /// sensor types returns the shared empty collection, and duplicates across lines merge into one
    /// set.
    /// </summary>
    public TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> WantedSensorTypes
    {
        get
        {
            if (PlaybackDataProvider != null)
            {
                return ReadOnlyCollectionOf<DeviceSensorType>.Empty;
            }

            HashSet<DeviceSensorType> hs = null;

            for (int gli = 0; gli < graphLines.Count; ++gli)
            {
                var measurement = ((LiveDataGraphLine)graphLines[gli]).Measurement;
                if (measurement != null)
                {
                    {
                        TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> sensorTypes = measurement.SensorTypes;
                        if (sensorTypes.Count > 0)
                        {
                            hs ??= new HashSet<DeviceSensorType>();

                            hs.UnionWith(sensorTypes);
                        }
                    }
                }
            }

            if (hs == null)
            {
                return ReadOnlyCollectionOf<DeviceSensorType>.Empty;
            }
            else
            {
                return new ReadOnlyCollectionView<DeviceSensorType>(hs);
            }
        }
    }

    /// <summary>
    /// Drops every line whose measurement IsMeasurementAllowedForReview rejects, keeping the order
    /// of the rest. It changes the caller's struct through ref, replacing Lines with a new array,
    /// or with an empty one when none remain; null or empty Lines and a null provider leave config
    /// untouched.
    /// </summary>
    public static void RemoveGraphLinesNotAllowedForReview(
        ref ConfigSettings config,
        ISessionPlaybackDataProvider sessionPlaybackDataProvider,
        AvailableLiveSensorTypes availableLiveSensorTypes)
    {
        if (config.Lines == null || config.Lines.Length == 0)
        {
            return;
        }

        if (sessionPlaybackDataProvider == null)
        {
            return;
        }

        List<LineConfig> list = null;

        for (int i = 0; i < config.Lines.Length; ++i)
        {
            LineConfig modeConfig = config.Lines[i];

            string measurementId = modeConfig.MeasurementId;

            if (!IsMeasurementAllowedForReview(measurementId, sessionPlaybackDataProvider,
                                               availableLiveSensorTypes))
            {
                continue;
            }

            // The list is created only once a line is kept.
            list ??= new List<LineConfig>();

            list.Add(modeConfig);
        }

        if (list != null)
        {
            config.Lines = list.ToArray();
        }
        else
        {
            config.Lines = System.Array.Empty<LineConfig>();
        }
    }

    /// <summary>
    /// Pairs a cell with a copy of its line's config, which ActivateTable reads to know whether the
    /// cell shows a number.
    /// </summary>
    private struct TableEntry
    {
        public DisplayCell Cell { get; set; }
        public LineConfig LineConfig { get; set; }
    }

    /// <summary>
    /// Standard plots raw values; the Ranged variants show cell values as a fraction of the
    /// measurement range and the Reverse variants as its complement, each mapping to the
    /// GraphLineBase.Axis of the same name.
    /// </summary>
    public enum Axis
    {
        Standard,
        Ranged,
        ReverseRanged,
        RangedNoScale,
        ReverseRangedNoScale,
        RangedNoScaleAutorange,
        ReverseRangedNoScaleAutorange
    }

    /// <summary>
    /// Graph-level legend policy; WhenApplicable shows a legend only when more than one line was
    /// created.
    /// </summary>
    public struct Legend
    {
        public enum Shown
        {
            Never,
            Always,
            WhenApplicable
        }
    }

    /// <summary>
    /// Mapped onto LineGraphTraining.LegendLayoutType in SetupGraph and also consulted for the
    /// legend colour in TryCreateGraphLines.
    /// </summary>
    public enum LegendLayoutType
    {
        VerticalGroup,
        HorizontalGroup
    }

    /// <summary>
    /// Per-line settings; as a struct, the graph's lines and table hold independent copies taken
    /// when lines are created.
    /// </summary>
    public struct LineConfig
    {
        /// <summary>
        /// Bits for the cell beside the graph: any value other than None creates a cell, and
        /// ShowNumber decides whether it shows a number; All sets every bit.
        /// </summary>
        [System.Flags]
        public enum CurrentValueTextBarFlag : uint
        {
            None = 0,
            ShowBackground = 1 << 0,
            ShowNumber = 1 << 1,
            All = unchecked((uint)~0)
        }

        public CurrentValueTextBarFlag CurrentValueTextBarFlags { readonly get; set; }

        public string MeasurementId { readonly get; set; }
        public string ErrorMeasurementId { readonly get; set; }

        /// <summary>
        /// The delegates serve only as fallbacks when no explicit colour is set.
        /// </summary>
        public delegate Color ColorGetter();

        public ColorGetter GetNormalColor;

        /// <summary>
        /// Resolution order: an explicit colour mapped through the current colour scheme when
        /// GraphColorSchemeAware is set; else the explicit colour as is; else GetNormalColor; else
        /// the scheme's primary user line colour. The scheme is read on each get, so fallback
        /// colours follow scheme changes.
        /// </summary>
        public Color NormalColor
        {
            get
            {
                if (GraphColorSchemeAware)
                {
                    if (normalColor != null)
                    {
                        return GraphColorSchemes.MapColor(SVClient.instance.GraphColorScheme, normalColor.Value);
                    }
                }

                return normalColor ??
                       GetNormalColor?.Invoke() ??
                       GraphColorSchemes
                           .get(SVClient.instance.GraphColorScheme).PrimaryUserLineColor;
            }
            set
            {
                normalColor = value;
            }
        }

        public bool GraphColorSchemeAware
        {
            get => graphColorSchemeAware;
            set => graphColorSchemeAware = value;
        }

        public ColorGetter GetErrorColor;

        /// <summary>
        /// Same order as NormalColor without scheme mapping: explicit colour, then GetErrorColor,
        /// then the scheme's error line colour.
        /// </summary>
        public Color ErrorColor
        {
            get => errorColor ??
                   GetErrorColor?.Invoke() ??
                   GraphColorSchemes
                       .get(SVClient.instance.GraphColorScheme).ErrorLineColor;
            set => errorColor = value;
        }

        public string Units { readonly get; set; }

        /// <summary>
        /// Per-line legend policy; Always forces a legend even for a single line, while
        /// WhenApplicable defers to the graph-level rule.
        /// </summary>
        public struct Legend
        {
            public enum Shown
            {
                WhenApplicable,
                Always
            }
        }

        public Legend.Shown LegendShown { readonly get; set; }
        public string LegendText { readonly get; set; }

        public Axis YAxis { readonly get; set; }

        public bool LegendIsVisibilityToggle { readonly get; set; }

        public int LegendFontSize { readonly get; set; }

        private Color? normalColor;

        private Color? errorColor;

        private bool graphColorSchemeAware;

        /// <summary>
        /// Null means markers are not allowed; outside the struct it can only be set through
        /// Markers.
        /// </summary>
        public MarkerAttributes? MarkerAttributes { readonly get; private set; }

        public GraphLine.Markers Markers
        {
            set => MarkerAttributes = value;
        }

        public bool MarkersAllowed
        {
            get => MarkerAttributes != null;
        }
    }

    /// <summary>
    /// Settings for the two-border y selection band applied in SetupGraph. The copy constructor
    /// copies the backing field of LevelTitleTextColor, so an unset colour stays unset and keeps
    /// resolving from the colour scheme.
    /// </summary>
    public struct YAxisRangeSelectionConfig
    {
        public int BorderLineWidth { readonly get; set; }

        public string TargetLevelTitle { readonly get; set; }
        public string StartingLevelTitle { readonly get; set; }

        public Color LevelTitleTextColor
        {
            readonly get => levelTitleTextColor ?? GraphColorSchemes.get(SVClient.instance.GraphColorScheme).BaseLineColor;
            set => levelTitleTextColor = value;
        }
        public int LevelTitleTextFontSize { readonly get; set; }

        public Color SelectionColor { readonly get; set; }

        private Color? levelTitleTextColor;

        /// <summary>
        /// Default: border width 3, title font size 14 and a fixed selection colour; titles and
        /// title colour are unset.
        /// </summary>
        public static readonly YAxisRangeSelectionConfig Default = new YAxisRangeSelectionConfig(true);

        private YAxisRangeSelectionConfig(bool isDefault)
        {
            this = default;

            BorderLineWidth = 3;

            LevelTitleTextFontSize = 14;

            SelectionColor = new Color(0.153f, 0.694f, 0.867f);
        }

        public YAxisRangeSelectionConfig(YAxisRangeSelectionConfig other)
        {
            this = default;

            BorderLineWidth = other.BorderLineWidth;

            TargetLevelTitle = other.TargetLevelTitle;
            StartingLevelTitle = other.StartingLevelTitle;

            levelTitleTextColor = other.levelTitleTextColor;
            LevelTitleTextFontSize = other.LevelTitleTextFontSize;

            SelectionColor = other.SelectionColor;
        }
    }

    /// <summary>
    /// Baseline settings; as with the selection config, copying keeps unset colours null so they
    /// keep resolving from the current colour scheme.
    /// </summary>
    public struct BaseLineConfig
    {
        public int Width { readonly get; set; }
        public Color Color
        {
            readonly get => color ?? GraphColorSchemes.get(SVClient.instance.GraphColorScheme).BaseLineColor;
            set => color = value;
        }
        public string Title { readonly get; set; }
        public Color TitleTextColor
        {
            readonly get => titleTextColor ?? GraphColorSchemes.get(SVClient.instance.GraphColorScheme).BaseLineColor;
            set => titleTextColor = value;
        }
        public int TitleTextFontSize { readonly get; set; }

        private Color? color;

        private Color? titleTextColor;

        /// <summary>
        /// Default: width 3, title "Baseline", title font size 14, colours taken from the scheme.
        /// </summary>
        public static readonly BaseLineConfig Default = new BaseLineConfig(true);

        private BaseLineConfig(bool isDefault)
        {
            this = default;

            Width = 3;
            Title = "Baseline";

            TitleTextFontSize = 14;
        }

        public BaseLineConfig(BaseLineConfig other)
        {
            this = default;

            Width = other.Width;

            color = other.color;

            Title = other.Title;

            titleTextColor = other.titleTextColor;
            TitleTextFontSize = other.TitleTextFontSize;
        }
    }

    /// <summary>
    /// All settings for one graph. The copy constructor duplicates a non-empty Lines array, so the
    /// copy's line entries can change without touching the source.
    /// </summary>
    public struct ConfigSettings
    {
        public LineConfig[] Lines { readonly get; set; }

        public Range YAxisRange { readonly get; set; }

        public float? YAxisZoomMaxLevel { readonly get; set; }

        public string Label { readonly get; set; }
        public float XAxisLabelInterval { readonly get; set; }
        public int XAxisLabelPrecision { readonly get; set; }
        public int YAxisLabelPrecision { readonly get; set; }
        public float GraphSpacingPercent { readonly get; set; }
        public float TableOfCellsPercentWidth { readonly get; set; }
        public float? TableOfCellsMaxWidth { readonly get; set; }
        public int CellSpacing { readonly get; set; }
        public int CellValueFontSize { readonly get; set; }
        public int CellLabelFontSize { readonly get; set; }

        public Legend.Shown LegendShown { readonly get; set; }
        public float XAxisLength { readonly get; set; }

        public bool AutoAddsPauseMarkers { readonly get; set; }

        public bool AutoAdjustsYAxisRange { readonly get; set; }

        public bool HasYAxisControls { readonly get; set; }

        public bool HasToggleAutoRangeButton { readonly get; set; }

        public bool? YAxisLabelsAllowNegativeValues { readonly get; set; }

        public bool YAxisUttermostLabelsShown { readonly get; set; }

        public float? YAxisRangeMidpoint { readonly get; set; }

        public YAxisRangeSelectionConfig? YAxisRangeSelection { readonly get; set; }

        public BaseLineConfig? BaseLine { readonly get; set; }

        /// <summary>
        /// Null unless set, letting SingleLineColor fall back to the first line's colour.
        /// </summary>
        private Color? singleLineColor;

        /// <summary>
        /// Explicit colour first; else the first line's NormalColor; else, with no lines, the
        /// scheme's primary user line colour.
        /// </summary>
        public Color SingleLineColor
        {
            readonly get
            {
                if (singleLineColor != null)
                {
                    return singleLineColor.Value;
                }

                if (Lines == null || Lines.Length == 0)
                {
                    return GraphColorSchemes
                        .get(SVClient.instance.GraphColorScheme).PrimaryUserLineColor;
                }

                return Lines[0].NormalColor;
            }
            set => singleLineColor = value;
        }

        public bool XAxisZoomControlIsRanged { readonly get; set; }
        public float? XAxisMinRange { readonly get; set; }

        public bool? YScrollGraphToCenterAfterCalibration { readonly get; set; }

        public int LineWidth { readonly get; set; }

        public LegendLayoutType LegendLayoutType { readonly get; set; }

        public float FlatLineRangeMinFixMultiplier { readonly get; set; }
        public float FlatLineRangeMaxFixMultiplier { readonly get; set; }

        public bool YAxisFlipped { readonly get; set; }

        public bool AllowComments { readonly get; set; }
        /// <summary>
        /// Null keeps the base graph's update interval and uses the LineGraphTraining default rate
        /// in review.
        /// </summary>
        public int? NumDataPointsPerSecond { readonly get; set; }
        public float CommentsMinIntervalSeconds { readonly get; set; }

        /// <summary>
        /// Default: 1 % graph spacing, a 9 % cell column without spacing, cell font sizes 36 for
        /// values and 11 for labels, no legend, x axis length 180, line width 3, ranged x zoom and
        /// extreme y labels shown; other values keep their type defaults.
        /// </summary>
        public static readonly ConfigSettings Default = new ConfigSettings(true);

        private ConfigSettings(bool isDefault)
        {
            this = default;

            GraphSpacingPercent = 0.01f;
            TableOfCellsPercentWidth = 0.09f;
            CellSpacing = 0;
            CellValueFontSize = 36;
            CellLabelFontSize = 11;
            LegendShown = Legend.Shown.Never;

            XAxisLength = 180.0f;

            AutoAdjustsYAxisRange = false;
            HasYAxisControls = false;

            XAxisZoomControlIsRanged = true;

            LineWidth = 3;

            FlatLineRangeMinFixMultiplier = 1.0f;
            FlatLineRangeMaxFixMultiplier = 1.0f;

            YAxisUttermostLabelsShown = true;

            AllowComments = false;
            CommentsMinIntervalSeconds = 0;
        }

        public ConfigSettings(ConfigSettings other)
        {
            this = default;

            // A new array holds copies of each LineConfig struct; a null or empty array is passed
            // on as is.
            if (other.Lines != null && other.Lines.Length > 0)
            {
                Lines = new LineConfig[other.Lines.Length];

                for (int i = 0; i < other.Lines.Length; ++i)
                {
                    Lines[i] = other.Lines[i];
                }
            }
            else
            {
                Lines = other.Lines;
            }

            YAxisRange = other.YAxisRange;
            YAxisZoomMaxLevel = other.YAxisZoomMaxLevel;

            Label = other.Label;
            XAxisLabelInterval = other.XAxisLabelInterval;
            XAxisLabelPrecision = other.XAxisLabelPrecision;
            YAxisLabelPrecision = other.YAxisLabelPrecision;
            GraphSpacingPercent = other.GraphSpacingPercent;
            TableOfCellsPercentWidth = other.TableOfCellsPercentWidth;
            TableOfCellsMaxWidth = other.TableOfCellsMaxWidth;
            CellSpacing = other.CellSpacing;
            CellValueFontSize = other.CellValueFontSize;
            CellLabelFontSize = other.CellLabelFontSize;
            LegendShown = other.LegendShown;
            XAxisLength = other.XAxisLength;
            singleLineColor = other.singleLineColor;
            AutoAddsPauseMarkers = other.AutoAddsPauseMarkers;
            AutoAdjustsYAxisRange = other.AutoAdjustsYAxisRange;

            HasToggleAutoRangeButton = other.HasToggleAutoRangeButton;

            YAxisLabelsAllowNegativeValues = other.YAxisLabelsAllowNegativeValues;

            YAxisUttermostLabelsShown = other.YAxisUttermostLabelsShown;

            YAxisRangeMidpoint = other.YAxisRangeMidpoint;

            YAxisRangeSelection = other.YAxisRangeSelection;

            BaseLine = other.BaseLine;

            HasYAxisControls = other.HasYAxisControls;
            XAxisZoomControlIsRanged = other.XAxisZoomControlIsRanged;
            XAxisMinRange = other.XAxisMinRange;

            YScrollGraphToCenterAfterCalibration = other.YScrollGraphToCenterAfterCalibration;

            LineWidth = other.LineWidth;

            LegendLayoutType = other.LegendLayoutType;

            FlatLineRangeMinFixMultiplier = other.FlatLineRangeMinFixMultiplier;

            FlatLineRangeMaxFixMultiplier = other.FlatLineRangeMaxFixMultiplier;

            YAxisFlipped = other.YAxisFlipped;

            AllowComments = other.AllowComments;
            NumDataPointsPerSecond = other.NumDataPointsPerSecond;
            CommentsMinIntervalSeconds = other.CommentsMinIntervalSeconds;
        }

        /// <summary>
        /// Sets the same flags on every line, writing to the array elements in place; does nothing
        /// when Lines is null. Other ConfigSettings values that share this array see the change
        /// too.
        /// </summary>
        public LineConfig.CurrentValueTextBarFlag LineCurrentValueTextBarFlags
        {
            set
            {
                if (Lines == null)
                    return;

                for (int i = 0; i < Lines.Length; ++i)
                {
                    Lines[i].CurrentValueTextBarFlags = value;
                }
            }
        }
    }
}
