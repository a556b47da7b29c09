/*
 * Shows a training page with four parts: an accumulated score line graph, three number boxes, a
 * low/medium/high zone bar graph and a heart rate graph below them. The number boxes show the
 * longest, total and average time spent above half smoothness. The constructor sets the mode, and
 * every method branches on whether playbackDataProvider is null. In live mode PassUpdate reads the
 * "WDHRVLFP" channel each frame, moves the score, writes it to the "WDACSC" override channel and
 * updates the zone statistics. In session review mode GetSessionReviewData precomputes running
 * statistics per recorded sample, and OnPlaybackPositionChange looks them up at the PlaybackTimer
 * position. Playback control events keep that timer in step with seeking and pausing, and
 * PassOnGUIPage draws at the rects that LayoutPage computes.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using TeldeTix.Biofeedback;
using TeldeTix.Data;
using TeldeTix.SessionPlayback;
using TeldeTix.Project;
using TeldeTix.Diagnostics;
using TeldeTix.UnityEngine;
using UnityEngine.Serialization;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;

[PrimaryFeedbackChannelAttribute("HRV")]
public class GraphTrainingPageAccumulatedScore : GraphTrainingPageBase
{
    protected HeartRateGraph absHRGraph;
    protected AccumulatedScoreGraph accumulatedScoreGraph;
    protected BarGraphTraining smoothnessRatioBarGraph;
    /// <summary>
    /// Opaque handles returned by AddBar; they are the only way to address a bar in SetBarValue and
    /// SetBarValueIsError.
    /// </summary>
    protected object lowSmoothnessRatioBar, mediumSmoothnessRatioBar, highSmoothnessRatioBar;

    protected float accumulatedScore;
    private string timeZoneNumber1Descr = string.Empty;
    /// <summary>
    /// The three number strings are rebuilt by GetTimeZoneNumbers from the float statistics below;
    /// the Descr strings are the captions drawn above them.
    /// </summary>
    protected string timeZoneFirstNumber = null;
    private string timeZoneNumber2Descr = string.Empty;
    protected string timeZoneSecondNumber = null;
    private string timeZoneNumber3Descr = string.Empty;
    protected string timeZoneThirdNumber = null;
    protected float totalTime;
    /// <summary>
    /// Live statistics: totalTimeAbove50Percent sums every frame with smoothness above 0.5,
    /// currentTimePeriodAbout50Percent is the running streak, lastTimePeriodAbout50Percent keeps
    /// the longest streak, and highSmoothnessTimePeriodCount counts streaks started.
    /// </summary>
    protected float totalTimeAbove50Percent;
    protected float currentTimePeriodAbout50Percent;
    protected float lastTimePeriodAbout50Percent;
    protected int highSmoothnessTimePeriodCount;
    protected float averageTimeSmooth;
    protected float lowSmoothnessTime, middleSmoothnessTime, highSmoothnessTime;
    protected float updateTimer = 0f;

    protected Rect
        timeZoneNumber1Rect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber2Rect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber3Rect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber1BgTextureRect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber2BgTextureRect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber3BgTextureRect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber1DescrRect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber2DescrRect = new Rect(0f, 0f, 0f, 0f),
        timeZoneNumber3DescrRect = new Rect(0f, 0f, 0f, 0f);

    protected Texture numbersBackground;
    protected float maxDescrWidth;
    protected GUIStyle numbersTextStyle = new GUIStyle(), numbersDescrTextStyle = new GUIStyle();

    /// <summary>
    /// Set only by the parameterless live constructor; it carries the "WDACSC" measurement override
    /// that the score graph reads, so it stays null in review mode.
    /// </summary>
    private readonly DeviceDecorator genericDevice;

    private readonly ISessionPlaybackDataProvider playbackDataProvider;
    private readonly ISessionPlaybackControl playbackControl;

    /// <summary>
    /// Per-sample running statistics from GetSessionReviewData; they are looked up together with
    /// the index ranges and the provider time stamps in the parameterless OnPlaybackPositionChange.
    /// </summary>
    private readonly SessionReviewDataSample[] sessionReviewData;
    private readonly IndexRange[] sessionReviewDataIndexRanges;
    private readonly float[] sessionReviewTimeStamps;
    private StopWatch playbackTimer;
    /// <summary>
    /// Created lazily and paused at once, so review time advances only after an explicit Resume.
    /// </summary>
    private StopWatch PlaybackTimer
    {
        get
        {
            if (playbackTimer != null)
            {
                return playbackTimer;
            }

            playbackTimer = new StopWatch();
            playbackTimer.Pause();
            return playbackTimer;
        }
    }

    /// <summary>
    /// Fractions of the content rect: the score graph takes 49% of its height and 48% of its width,
    /// and the gap between graphs is 2% of its height.
    /// </summary>
    private static readonly float accumulatedScoreGraphPercentY = 0.49f;
    private static readonly float accumulatedScoreGraphPercentX = 0.48f;
    private static readonly float graphSpacingPercent = 0.02f;

    private static readonly float numbersLeftPaddingPercent = 0.01f, numbersRightPaddingPercent = 0.01f;

    public GraphTrainingPageAccumulatedScore(
        ISessionPlaybackDataProvider playbackDataProvider,
        ISessionPlaybackControl playbackControl)
        : base(true)
    {
        this.playbackDataProvider = playbackDataProvider;
        this.playbackControl = playbackControl;

        // Precomputes all statistics once, so a seek later becomes a lookup instead of a replay of
        // the session.
        sessionReviewData = GetSessionReviewData(playbackDataProvider);

        var indexRanges = new List<IndexRange>();
        // Collects index ranges of the samples using the same not-set predicate that
        // Utils.TryGetValue later receives, so the lookup and the ranges agree on which samples
        // are empty.
        Utils.CollectIndexRanges(sessionReviewData, v => !v.isSet, ref indexRanges);
        sessionReviewDataIndexRanges = indexRanges.ToArray();

        sessionReviewTimeStamps = playbackDataProvider.TimeStamps.ToArray();

        DoInitialize();
        // Forces the page to the current playback position before subscribing, so the bars and
        // numbers are filled even if no event ever fires.
        OnPlaybackPositionChange(playbackControl.PlaybackPosition, true);
        playbackControl.PlaybackPositionChanged += OnPlaybackPositionChange;
        playbackControl.PauseStateChanged += OnPlaybackPauseStateChange;
    }

    /// <summary>
    /// Live mode: no playback provider, so every mode check below takes the live branch.
    /// </summary>
    public GraphTrainingPageAccumulatedScore()
    {
        genericDevice = new DeviceDecorator(
            SVClient.instance.GenericDevice,
            SVClient.instance);

        // Registers the "WDACSC" override with range 0 to float.MaxValue, the channel that
        // PassUpdate later writes the score into.
        genericDevice.SetMeasurementOverride(new MeasurementInfo
        {
            Id = "WDACSC",
            Name = "Accumulated Score",
            Range = new TeldeTix.Math.Range(0f, float.MaxValue), 
            Units = "points",
            ShortUnits = "pts",
        });

        DoInitialize();
    }

    /// <summary>
    /// In review mode the page is left started but paused; the timer then runs only once Resume is
    /// called and playback is not paused.
    /// </summary>
    protected override void OnInitialize()
    {
        if (playbackDataProvider != null)
        {
            Start();
            Pause();
        }
    }

    /// <summary>
    /// Builds the child graphs under "/GUI Layout/Line Graphs" and the text styles; each graph
    /// binds either to the playback provider and control or to the live device, depending on the
    /// mode.
    /// </summary>
    private void DoInitialize()
    {
        // Captions use the configured smoothness adjective, so they must be built before
        // LayoutPage measures their widths.
        timeZoneNumber1Descr = "Longest Time " + Config.Current.SmoothnessWordingAsAdjective + ", sec";
        timeZoneNumber2Descr = "Total Time " + Config.Current.SmoothnessWordingAsAdjective + ", sec";
        timeZoneNumber3Descr = "Average Time " + Config.Current.SmoothnessWordingAsAdjective + ", sec";

        const bool hideMouseCursorInFullscreen = false;
        if (playbackDataProvider != null)
        {
            absHRGraph = HeartRateGraph.Create(
                GameObject.Find("/GUI Layout/Line Graphs"),
                "Main HR Line Graph",
                HeartRateGraph.Measurement.Smooth,
                playbackDataProvider,
                playbackControl,
                new LineGraphTraining.ConfigSettings(LineGraphTraining.ConfigSettings.Default)
                {
                    AllowComments = true
                },
                hideMouseCursorInFullscreen);
        }
        else
        {
            absHRGraph = HeartRateGraph.Create(
                GameObject.Find("/GUI Layout/Line Graphs"),
                "Main HR Line Graph",
                HeartRateGraph.Measurement.Smooth,
                SVClient.instance.GenericDevice,
                hideMouseCursorInFullscreen);
        }

        // The heart rate graph shows x from 0 to 120 and y from 50 to 90.
        absHRGraph.AxisMin = new Vector2(0, 50);
        absHRGraph.AxisMax = new Vector2(120, 90);

        absHRGraph.LabelText = "Heart Rate";
        absHRGraph.DrawBorder = true;
        absHRGraph.AxisLabelPrecision = new Vector2(2, 0);
        absHRGraph.ShowYAxisLabelsOnTheRight = true;
        // Add comments
        absHRGraph.CommentsMinimalInterval = 1.0f;
        absHRGraph.CommentsMinimalIntervalIsAbsolute = false;

        // The score graph gets its own GameObject and camera under the shared graphs parent, the
        // same way the bar graph does below.
        var lineGo = new GameObject("Accumulated Score Line Graph");
        var graphsGo = GameObject.Find("/GUI Layout/Line Graphs");
        lineGo.transform.parent = graphsGo.transform;
        CreateCameraForTheGraph(lineGo);
        if (playbackDataProvider != null)
        {
            accumulatedScoreGraph = AccumulatedScoreGraph.Create(
                lineGo,
                playbackDataProvider,
                playbackControl,
                LineGraphTraining.ConfigSettings.Default);
        }
        else
        {
            accumulatedScoreGraph = AccumulatedScoreGraph.Create(
                lineGo,
                genericDevice);
        }

        var smoothnessBarGo = new GameObject(Config.Current.SmoothnessWordingCapitalized + " Bar Graph");
        var graphs2Go = GameObject.Find("/GUI Layout/Line Graphs");
        smoothnessBarGo.transform.parent = graphs2Go.transform;
        CreateCameraForTheGraph(smoothnessBarGo);
        smoothnessBarGo.AddComponent<BarGraphTraining>();
        smoothnessRatioBarGraph = smoothnessBarGo.GetComponent<BarGraphTraining>();
        smoothnessRatioBarGraph.AxisMin = new Vector2(0f, 0f);
        smoothnessRatioBarGraph.AxisMax = new Vector2(1.0f, 100f);
        smoothnessRatioBarGraph.LabelText = "Your Time in Different Zones of " + Config.Current.SmoothnessWordingCapitalized;
        smoothnessRatioBarGraph.DrawBorder = true;
        smoothnessRatioBarGraph.XAxisLabelInterval = 1.0f;
        smoothnessRatioBarGraph.AxisLabelPrecision = new Vector2(0, 0);
        smoothnessRatioBarGraph.YAxisUnits = "%";
        smoothnessRatioBarGraph.BarSpacingPercent = 0.183f;
        smoothnessRatioBarGraph.ShowXGrid = false;
        // Bars are created low, medium, high; the returned handles are stored because
        // BarGraphTraining exposes bars only through them.
        lowSmoothnessRatioBar = smoothnessRatioBarGraph.AddBar(
            "Low", string.Empty,
            new Color(1.0f, 1.000f, 0.000f, 1.0f),
            new Color(0.847f, 0.239f, 0.000f, 1.0f));
        mediumSmoothnessRatioBar = smoothnessRatioBarGraph.AddBar(
            "Medium", "Med.",
            new Color(0.325f, 0.890f, 0.957f, 1.0f),
            new Color(0.039f, 0.000f, 0.698f, 1.0f));
        highSmoothnessRatioBar = smoothnessRatioBarGraph.AddBar(
            "High", string.Empty,
            new Color(0.624f, 0.957f, 0.298f, 1.0f),
            new Color(0.003f, 0.557f, 0.173f, 1.0f));

        // In review mode the bar graph is run and then paused, so values pushed by
        // OnPlaybackPositionChange are shown without live advancing.
        if (playbackDataProvider != null)
        {
            smoothnessRatioBarGraph.Run();
            smoothnessRatioBarGraph.Pause();
        }

        // High contrast switches the number text to black and loads the matching background
        // texture; the description text is black in both schemes.
        var highContrast = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast;
        numbersTextStyle.font = Calc.DefaultFontProvider.GetFont(30);
        numbersTextStyle.normal.textColor = highContrast ? Color.black : Color.white;
        numbersTextStyle.clipping = TextClipping.Overflow;
        numbersTextStyle.alignment = TextAnchor.LowerRight;

        numbersDescrTextStyle.font = Calc.DefaultFontProvider.GetFont(10);
        numbersDescrTextStyle.normal.textColor = Color.black;
        numbersDescrTextStyle.clipping = TextClipping.Overflow;
        numbersDescrTextStyle.alignment = TextAnchor.UpperRight;

        // Fills the number strings with "0" before the first update so the labels never draw null.
        GetTimeZoneNumbers();

        numbersBackground = highContrast
            ? TeldeTix.Resources.Load<Texture>("gui/ColorSchemes/HighContrast/single_number_bg")
            : TeldeTix.Resources.Load<Texture>("gui/ColorSchemes/Standard/single_number_bg");
    }

    /// <summary>
    /// Lays out, left to right, the score graph, a column of three number boxes and the bar graph,
    /// with the heart rate graph filling the space below.
    /// </summary>
    protected override void LayoutPage()
    {
        // Padding is cleared before measuring so CalcSize returns the bare text width and padding
        // from an earlier layout is not counted twice when it is added back below.
        numbersDescrTextStyle.padding.left = 0;
        numbersDescrTextStyle.padding.right = 0;

        maxDescrWidth = Mathf.Max(
            numbersDescrTextStyle.CalcSize(new GUIContent(timeZoneNumber3Descr)).x,
            Mathf.Max(
                numbersDescrTextStyle.CalcSize(new GUIContent(timeZoneNumber1Descr)).x,
                numbersDescrTextStyle.CalcSize(new GUIContent(timeZoneNumber2Descr)).x));

        // Spacing is 2% of the unshrunk content height, applied on all sides: with height 500 the
        // gap is 10, so content shrinks by 20 in each direction.
        var graphSpacing = graphSpacingPercent * contentRect.height;
        contentRect.x += graphSpacing;
        contentRect.y += graphSpacing;
        contentRect.width -= 2 * graphSpacing;
        contentRect.height -= 2 * graphSpacing;

        var accumulatedScoreGraphRect = new Rect(contentRect);
        accumulatedScoreGraphRect.height = accumulatedScoreGraphPercentY * contentRect.height;
        accumulatedScoreGraphRect.width = contentRect.width * accumulatedScoreGraphPercentX;
        accumulatedScoreGraph.Layout(accumulatedScoreGraphRect);

        timeZoneNumber3BgTextureRect.x = accumulatedScoreGraph.Frame.x + accumulatedScoreGraph.Frame.width + graphSpacing;
        timeZoneNumber3BgTextureRect.y = accumulatedScoreGraph.GraphRect.y;
        // Each number box is a third of the score graph's plot height, so the three stacked boxes
        // match it exactly.
        timeZoneNumber3BgTextureRect.height = accumulatedScoreGraph.GraphRect.height / 3;

        numbersDescrTextStyle.padding.right = (int)(numbersRightPaddingPercent * contentRect.width);
        numbersTextStyle.padding.right = numbersDescrTextStyle.padding.right;

        numbersDescrTextStyle.padding.left = (int)(numbersLeftPaddingPercent * contentRect.width);
        numbersTextStyle.padding.left = numbersDescrTextStyle.padding.left;

        // Box width is the widest caption plus left and right padding of 1% of content width each,
        // so all three captions fit without clipping.
        timeZoneNumber3BgTextureRect.width =
            maxDescrWidth + numbersTextStyle.padding.left + numbersTextStyle.padding.right;

        // Backgrounds are stacked from box 3 upward by one box height: box 3 at offset 0, box 1 at
        // offset h and box 2 at offset 2h.
        timeZoneNumber1BgTextureRect = timeZoneNumber3BgTextureRect;
        timeZoneNumber1BgTextureRect.y += timeZoneNumber1BgTextureRect.height;

        timeZoneNumber2BgTextureRect = timeZoneNumber1BgTextureRect;
        timeZoneNumber2BgTextureRect.y += timeZoneNumber2BgTextureRect.height;

        timeZoneNumber3DescrRect = timeZoneNumber3BgTextureRect;
        var middle = timeZoneNumber3DescrRect.y + timeZoneNumber3DescrRect.height / 2;
        var totalHeight = numbersDescrTextStyle.lineHeight + numbersTextStyle.lineHeight;
        var descrHeight = middle - totalHeight / 2 + numbersDescrTextStyle.lineHeight;
        timeZoneNumber3DescrRect.height = descrHeight - timeZoneNumber3DescrRect.y;
        timeZoneNumber3Rect = timeZoneNumber3BgTextureRect;
        timeZoneNumber3Rect.y = timeZoneNumber3DescrRect.y + timeZoneNumber3DescrRect.height;
        timeZoneNumber3Rect.height -= timeZoneNumber3DescrRect.height;

        // Labels are stacked separately from the backgrounds: set 3 at offset 0, set 2 at h and
        // set 1 at 2h. All backgrounds use the same texture, so each label still lands on a
        // background.
        timeZoneNumber2DescrRect = timeZoneNumber3DescrRect;
        timeZoneNumber2DescrRect.y += timeZoneNumber3BgTextureRect.height;
        timeZoneNumber2Rect = timeZoneNumber3Rect;
        timeZoneNumber2Rect.y += timeZoneNumber3BgTextureRect.height;

        timeZoneNumber1DescrRect = timeZoneNumber2DescrRect;
        timeZoneNumber1DescrRect.y += timeZoneNumber3BgTextureRect.height;
        timeZoneNumber1Rect = timeZoneNumber2Rect;
        timeZoneNumber1Rect.y += timeZoneNumber3BgTextureRect.height;

        // All rects are converted with Calc.RectToGUI only after every relative offset is done,
        // because the offsets above are computed in the pre-conversion space.
        timeZoneNumber1Rect = Calc.RectToGUI(timeZoneNumber1Rect);
        timeZoneNumber2Rect = Calc.RectToGUI(timeZoneNumber2Rect);
        timeZoneNumber1DescrRect = Calc.RectToGUI(timeZoneNumber1DescrRect);
        timeZoneNumber2DescrRect = Calc.RectToGUI(timeZoneNumber2DescrRect);
        timeZoneNumber3Rect = Calc.RectToGUI(timeZoneNumber3Rect);
        timeZoneNumber3DescrRect = Calc.RectToGUI(timeZoneNumber3DescrRect);
        timeZoneNumber1BgTextureRect = Calc.RectToGUI(timeZoneNumber1BgTextureRect);
        timeZoneNumber2BgTextureRect = Calc.RectToGUI(timeZoneNumber2BgTextureRect);
        timeZoneNumber3BgTextureRect = Calc.RectToGUI(timeZoneNumber3BgTextureRect);

        // The bar graph copies the score graph's frame height and y, starts one gap to the right
        // of the number boxes and stretches to the content's right edge.
        var smoothnessRatioBarRect = accumulatedScoreGraph.Frame;
        smoothnessRatioBarRect.x = timeZoneNumber3BgTextureRect.x + timeZoneNumber3BgTextureRect.width + graphSpacing;
        smoothnessRatioBarRect.width = contentRect.x + contentRect.width - smoothnessRatioBarRect.x;
        smoothnessRatioBarGraph.Layout(smoothnessRatioBarRect);

        // The heart rate graph spans the full content width from one gap below the score graph
        // down to the content's bottom edge.
        var absLFHFGraphsRect = contentRect;
        absLFHFGraphsRect.y = accumulatedScoreGraph.Frame.y + accumulatedScoreGraph.Frame.height + graphSpacing;
        absLFHFGraphsRect.height = contentRect.y + contentRect.height - absLFHFGraphsRect.y;
        absHRGraph.Layout(absLFHFGraphsRect);
    }

    protected override void PassOnGUIPage()
    {
        GUI.DrawTexture(timeZoneNumber1BgTextureRect, numbersBackground);
        GUI.DrawTexture(timeZoneNumber2BgTextureRect, numbersBackground);
        GUI.DrawTexture(timeZoneNumber3BgTextureRect, numbersBackground);

        GUI.Label(timeZoneNumber1Rect, timeZoneFirstNumber, numbersTextStyle.Internal);
        GUI.Label(timeZoneNumber1DescrRect, timeZoneNumber1Descr, numbersDescrTextStyle.Internal);

        GUI.Label(timeZoneNumber2Rect, timeZoneSecondNumber, numbersTextStyle.Internal);
        GUI.Label(timeZoneNumber2DescrRect, timeZoneNumber2Descr, numbersDescrTextStyle.Internal);

        GUI.Label(timeZoneNumber3Rect, timeZoneThirdNumber, numbersTextStyle.Internal);
        GUI.Label(timeZoneNumber3DescrRect, timeZoneNumber3Descr, numbersDescrTextStyle.Internal);
    }

    public override void PassUpdate()
    {
        // In review mode the frame update only feeds the timer position back in with force, so the
        // numbers and bars follow playback while it runs; the timer is clamped to the recorded
        // range there.
        if (playbackDataProvider != null)
        {
            if (isRunning && !IsPaused)
            {
                OnPlaybackPositionChange(PlaybackTimer.Time, true);
            }

            return;
        }

        // Live mode updates only when connected, when the measurement and channel exist, when the
        // value is set and when the page is running and not paused. Otherwise the score and
        // statistics stay frozen.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            var measurement = SVClient.instance.FindMeasurement("WDHRVLFP");
            var dataChannel = SVClient.instance.GenericDevice.GetDataChannel("WDHRVLFP");
            if (genericDevice != null && dataChannel != null && measurement != null)
            {
                if (dataChannel.Value.IsSet && isRunning && !isPaused)
                {
                    // Smoothness is the raw value mapped to 0..1 through the measurement range,
                    // and every threshold below uses this fraction.
                    var smoothness = measurement.Range.InverseLerp(dataChannel.Value.Get(0f));
                    // The score moves by (axis range) x dt / 300 x (2 x smoothness - 1). With
                    // range 100 and dt 0.02 that is ±0.0067 per frame at smoothness 1 or 0, and
                    // zero at 0.5. Full smoothness for 300 seconds climbs the whole axis range.
                    const float steepnessMultiplier = 300;
                    var scoreDeltaRange = accumulatedScoreGraph.AxisMax[1] - accumulatedScoreGraph.AxisMin[1];
                    var scoreDelta = scoreDeltaRange * Time.deltaTime / steepnessMultiplier;
                    scoreDelta *= (smoothness - 0.5f) * 2;
                    accumulatedScore += scoreDelta;
                    // The score is clamped at zero, so long low smoothness cannot drive it
                    // negative.
                    if (accumulatedScore < 0)
                    {
                        accumulatedScore = 0;
                    }

                    genericDevice.SetScalarDataChannelValue(
                        "WDACSC",
                        accumulatedScore);

                    totalTime += Time.deltaTime;
                    // Zones: below 0.5 is low, from 0.5 up to but not including 0.75 is medium,
                    // and 0.75 or more is high. Each bar is that zone's share of totalTime.
                    if (smoothness < 0.5f)
                    {
                        lowSmoothnessTime += Time.deltaTime;
                    }
                    else if (smoothness < 0.75f)
                    {
                        middleSmoothnessTime += Time.deltaTime;
                    }
                    else
                    {
                        highSmoothnessTime += Time.deltaTime;
                    }

                    smoothnessRatioBarGraph.SetBarValue(
                        lowSmoothnessRatioBar,
                        lowSmoothnessTime / totalTime,
                        false);
                    smoothnessRatioBarGraph.SetBarValue(
                        mediumSmoothnessRatioBar,
                        middleSmoothnessTime / totalTime,
                        false);
                    smoothnessRatioBarGraph.SetBarValue(
                        highSmoothnessRatioBar,
                        highSmoothnessTime / totalTime,
                        false);

                    // Streaks need strictly more than 0.5, so exactly 0.5 counts as medium yet
                    // ends the streak. A streak that starts from zero bumps the count: streaks of
                    // 4 s and 6 s give total 10, longest 6 and average 5.
                    if (smoothness > 0.5f)
                    {
                        totalTimeAbove50Percent += Time.deltaTime;

                        if (currentTimePeriodAbout50Percent == 0)
                        {
                            highSmoothnessTimePeriodCount++;
                        }

                        currentTimePeriodAbout50Percent += Time.deltaTime;

                        if (currentTimePeriodAbout50Percent > lastTimePeriodAbout50Percent)
                        {
                            lastTimePeriodAbout50Percent = currentTimePeriodAbout50Percent;
                        }

                        averageTimeSmooth = totalTimeAbove50Percent / highSmoothnessTimePeriodCount;
                    }
                    else
                    {
                        currentTimePeriodAbout50Percent = 0f;
                    }

                    GetTimeZoneNumbers();
                }
            }
        }
    }

    /// <summary>
    /// Only in live mode are the line graphs run here; in review mode they follow the playback
    /// control they were created with.
    /// </summary>
    public override bool Start(float startTime = 0f)
    {
        var result = base.Start(startTime);
        if (result && playbackDataProvider == null)
        {
            absHRGraph.Run(startTime);
            accumulatedScoreGraph.Run(startTime);
        }

        return result;
    }

    /// <summary>
    /// Reset and Stop are refused in review mode with a logged error, because the statistics there
    /// come from the precomputed session data.
    /// </summary>
    public override void Reset()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        // Live statistics and all three graphs are cleared together, and the numbers are rebuilt
        // so the boxes show "0" again.
        base.Reset();
        absHRGraph.ResetAll();
        accumulatedScoreGraph.ResetAll();
        smoothnessRatioBarGraph.ResetAll();
        totalTime = 0;
        lowSmoothnessTime = middleSmoothnessTime = highSmoothnessTime = 0;
        accumulatedScore = 0;
        currentTimePeriodAbout50Percent = 0f;
        lastTimePeriodAbout50Percent = 0f;
        totalTimeAbove50Percent = 0f;
        highSmoothnessTimePeriodCount = 0;
        averageTimeSmooth = 0f;
        GetTimeZoneNumbers();
    }

    public override bool Stop()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        var result = base.Stop();
        if (result)
        {
            absHRGraph.Stop();
            accumulatedScoreGraph.Stop();
            smoothnessRatioBarGraph.Stop();
        }

        return result;
    }

    /// <summary>
    /// In review mode pausing the page also pauses the playback timer, so PassUpdate stops moving
    /// the position.
    /// </summary>
    public override bool Pause()
    {
        var result = base.Pause();
        if (result)
        {
            if (playbackDataProvider != null)
            {
                PlaybackTimer.Pause();
            }

            absHRGraph.Pause();
            accumulatedScoreGraph.Pause();
        }
        return result;
    }

    public override bool Resume()
    {
        var result = base.Resume();
        if (result)
        {
            if (playbackDataProvider != null)
            {
                // The timer resumes only if the playback control is not paused as well, which
                // matches the rule in OnPlaybackPauseStateChange.
                var playbackPaused = playbackControl != null && playbackControl.IsPlaybackPaused;
                if (!playbackPaused)
                {
                    PlaybackTimer.Resume();
                }
            }

            absHRGraph.Resume();
            accumulatedScoreGraph.Resume();
        }

        return result;
    }

    public override void AddComment(string commentText)
    {
        absHRGraph.AddComment(commentText, -1f);
    }

    public override void PassOnPostRenderPage()
    { }

    /// <summary>
    /// Unsubscribes from the playback events before destroying the graph GameObjects, so no handler
    /// runs against destroyed graphs.
    /// </summary>
    public override void Destroy()
    {
        if (playbackControl != null)
        {
            playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
            playbackControl.PauseStateChanged -= OnPlaybackPauseStateChange;
        }

        base.Destroy();
        UnityEngine.Object.Destroy(absHRGraph.gameObject);
        UnityEngine.Object.Destroy(accumulatedScoreGraph.gameObject);
        UnityEngine.Object.Destroy(smoothnessRatioBarGraph.gameObject);
    }

    /// <summary>
    /// Values are floored to whole seconds before display: 6.9 shows as "6".
    /// </summary>
    protected void GetTimeZoneNumbers()
    {
        timeZoneFirstNumber = Mathf.FloorToInt(lastTimePeriodAbout50Percent).ToString();
        timeZoneSecondNumber = Mathf.FloorToInt(totalTimeAbove50Percent).ToString();
        timeZoneThirdNumber = Mathf.FloorToInt(averageTimeSmooth).ToString();
    }

    /// <summary>
    /// Child graphs are toggled only when the value actually changes; the base value is set every
    /// time.
    /// </summary>
    public override bool Enabled
    {
        set
        {
            if (base.Enabled != value)
            {
                absHRGraph.GUIEnabled = value;
                accumulatedScoreGraph.GUIEnabled = value;
                smoothnessRatioBarGraph.GUIEnabled = value;
            }

            base.Enabled = value;
        }
    }

    /// <summary>
    /// Running totals up to and including one recorded sample; the zone fields are fractions of the
    /// elapsed time, and isSet marks samples that were computed.
    /// </summary>
    public struct SessionReviewDataSample
    {
        public float lowSmoothnessTimePercent;
        public float mediumSmoothnessTimePercent;
        public float highSmoothnessTimePercent;
        public float longestTimeSmooth;
        public float totalTimeSmooth;
        public float averageTimeSmooth;

        public bool isSet;
    }

    /// <summary>
    /// Walks the "WDHRVLFP" channel once and stores cumulative statistics per index, using the same
    /// zone and streak rules as live PassUpdate.
    /// </summary>
    public static SessionReviewDataSample[] GetSessionReviewData(
        ISessionPlaybackDataProvider playbackDataProvider)
    {
        var channel = playbackDataProvider.GetScalarDataChannel("WDHRVLFP");
        if (channel == null)
        {
            // Should not happen
            return Array.Empty<SessionReviewDataSample>();
        }

        // The array is allocated lazily at the second sample, so a channel with zero or one value
        // yields an empty array.
        var result = Array.Empty<SessionReviewDataSample>();
        var previousTimeStamp = float.NaN;
        float
            totalTime = 0f,
            totalLowSmoothnessTime = 0f,
            totalMiddleSmoothnessTime = 0f,
            totalHighSmoothnessTime = 0f,
            totalTimeSmooth = 0f,
            currentTimeAboveHalf = 0f,
            longestTimeSmooth = 0f;
        var highSmoothnessTimePeriodCount = 0;
        for (var idx = 0; idx < channel.NumValuesTotal; ++idx)
        {
            float timeStamp;
            var smoothness = channel.GetValue(idx, out timeStamp);
            // The first sample only supplies the starting time stamp, and its slot keeps the
            // default with isSet false.
            if (float.IsNaN(previousTimeStamp))
            {
                previousTimeStamp = timeStamp;
                continue;
            }

            // Each interval is credited to the value at its end. With stamps 0, 1, 2, 3 and values
            // 0.9, 0.9, 0.3, 0.8, index 1 adds one high second, index 2 one low second and index 3
            // a new high streak. That gives high 2/3, low 1/3, total smooth 2, longest 1 and
            // average 1.
            var timeDelta = timeStamp - previousTimeStamp;
            totalTime += timeDelta;
            var smoothnessValue = smoothness.Get(0f);
            if (smoothnessValue < 0.5f)
            {
                totalLowSmoothnessTime += timeDelta;
            }
            else if (smoothnessValue < 0.75f)
            {
                totalMiddleSmoothnessTime += timeDelta;
            }
            else
            {
                totalHighSmoothnessTime += timeDelta;
            }

            if (smoothnessValue > 0.5f)
            {
                totalTimeSmooth += timeDelta;
                if (currentTimeAboveHalf == 0)
                {
                    highSmoothnessTimePeriodCount++;
                }

                currentTimeAboveHalf += timeDelta;
                if (currentTimeAboveHalf > longestTimeSmooth)
                {
                    longestTimeSmooth = currentTimeAboveHalf;
                }
            }
            else
            {
                currentTimeAboveHalf = 0f;
            }

            if (result.Length == 0)
            {
                result = new SessionReviewDataSample[channel.NumValuesTotal];
            }

            var sessionReviewDataSample = new SessionReviewDataSample
            {
                isSet = true, 
                lowSmoothnessTimePercent = totalLowSmoothnessTime / totalTime,
                mediumSmoothnessTimePercent = totalMiddleSmoothnessTime / totalTime,
                highSmoothnessTimePercent = totalHighSmoothnessTime / totalTime,
                totalTimeSmooth = totalTimeSmooth,
                longestTimeSmooth = longestTimeSmooth
            };
            // With no streak yet, averageTimeSmooth keeps its default of zero.
            if (highSmoothnessTimePeriodCount != 0)
            {
                sessionReviewDataSample.averageTimeSmooth = totalTimeSmooth / highSmoothnessTimePeriodCount;
            }

            result[idx] = sessionReviewDataSample;

            previousTimeStamp = timeStamp;
        }

        return result;
    }

    /// <summary>
    /// Looks up the sample at the timer position and pushes it to the bars and numbers;
    /// interpolated or missing data is shown with half-alpha numbers.
    /// </summary>
    private void OnPlaybackPositionChange()
    {
        bool interpolated;
        SessionReviewDataSample v;
        var color = numbersTextStyle.normal.textColor;
        if (
            !Utils.TryGetValue(
                PlaybackTimer.Time,
                sessionReviewData,
                sessionReviewTimeStamps,
                sessionReviewDataIndexRanges,
                r => !r.isSet,
                out v,
                out interpolated))
        {
            // On a failed lookup the bars are marked as errors and the numbers keep their previous
            // values, drawn at half alpha.
            smoothnessRatioBarGraph.SetBarValueIsError(lowSmoothnessRatioBar, true);
            smoothnessRatioBarGraph.SetBarValueIsError(mediumSmoothnessRatioBar, true);
            smoothnessRatioBarGraph.SetBarValueIsError(highSmoothnessRatioBar, true);

            color.a = 0.5f;
            numbersTextStyle.normal.textColor = color;
            return;
        }

        smoothnessRatioBarGraph.SetBarValue(lowSmoothnessRatioBar, v.lowSmoothnessTimePercent, interpolated);
        smoothnessRatioBarGraph.SetBarValue(mediumSmoothnessRatioBar, v.mediumSmoothnessTimePercent, interpolated);
        smoothnessRatioBarGraph.SetBarValue(highSmoothnessRatioBar, v.highSmoothnessTimePercent, interpolated);

        totalTimeAbove50Percent = v.totalTimeSmooth;
        averageTimeSmooth = v.averageTimeSmooth;
        lastTimePeriodAbout50Percent = v.longestTimeSmooth;
        GetTimeZoneNumbers();

        // Numbers are fully opaque only for an exact, non-interpolated sample.
        color.a = !interpolated ? 1f : 0.5f;
        numbersTextStyle.normal.textColor = color;
    }

    /// <summary>
    /// Clamps the requested time to the first and last provider time stamps and restarts the timer
    /// there. Without force, a position that matches the timer approximately is ignored, and an
    /// empty time stamp list does nothing.
    /// </summary>
    private void OnPlaybackPositionChange(float currentTime, bool force = false)
    {
        if (playbackDataProvider.TimeStamps.Count == 0)
        {
            return;
        }

        var first = playbackDataProvider.TimeStamps[0];
        if (currentTime < first)
        {
            currentTime = first;
        }

        var last = playbackDataProvider.TimeStamps[playbackDataProvider.TimeStamps.Count - 1];
        if (currentTime > last)
        {
            currentTime = last;
        }

        if (!force && Mathf.Approximately(currentTime, PlaybackTimer.Time))
        {
            return;
        }

        // The timer's pause state is saved and restored around Start, so a seek never pauses or
        // resumes playback on its own.
        var isPaused = PlaybackTimer.IsPaused;
        PlaybackTimer.Start(currentTime);
        if (isPaused)
        {
            PlaybackTimer.Pause();
        }

        OnPlaybackPositionChange();
    }

    private void OnPlaybackPositionChange(ISessionPlaybackControl playbackControl)
    { OnPlaybackPositionChange(playbackControl.PlaybackPosition); }

    /// <summary>
    /// The page counts as paused if either it or the playback control is paused.
    /// </summary>
    public bool IsPaused =>
        isPaused || (playbackControl != null && playbackControl.IsPlaybackPaused);

    /// <summary>
    /// Pausing playback always pauses the timer, while unpausing resumes it only if the page itself
    /// is not paused.
    /// </summary>
    private void OnPlaybackPauseStateChange(ISessionPlaybackControl playbackControl)
    {
        if (playbackControl.IsPlaybackPaused)
        {
            PlaybackTimer.Pause();
            return;
        }

        if (!isPaused)
        {
            PlaybackTimer.Resume();
        }
    }
}
