/*
 * Draws an emotion chart on a QuadrantGraph. Dot 0 is placed by adjusted valence (x) and arousal
 * (y) over named rectangular areas, dot 11 does the same for a second user, and small side dots
 * follow other ranged measures. In live mode each PassUpdate reads the connected SVClient device.
 * In playback mode InitEmotion first fills the dot history from every recorded sample, and a
 * private StopWatch, moved by the playback control's position and pause events, picks the history
 * index to show. PassUpdate must be called repeatedly, since it also rebuilds areas and dots
 * whenever the calibration state changes. Destroy unhooks the playback events.
 */
using System.Collections.Generic;
using System.Text;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using UnityEngine;
using TeldeTix.Data;
using TeldeTix.SessionPlayback;
using TeldeTix.Diagnostics;

/*******************************************************************************
 ** QuadrantGraphEmotion.
 ** Simpler wrapper for DotTracker image that tracks ValenceAdjusted and Arousal
 *******************************************************************************/
public class QuadrantGraphEmotion : QuadrantGraph
{
    /// <summary>
    /// The state whose areas and dots were last built. Starting at -1 makes the first PassUpdate
    /// differ from calibration and build the layout.
    /// </summary>
    private int lastCalibration;
    /// <summary>
    /// 0 builds the high calibration area, 1 the low one, and any other value the full emotion
    /// layout. The constructors start it at 2, so the emotion layout is built first.
    /// </summary>
    private int calibration;
    /// <summary>
    /// Holds the area index with the highest strength found by the last UpdateReadings, or -1 when
    /// no strength was above zero.
    /// </summary>
    public int quadrantIndexMostActive;
    private readonly ISessionPlaybackDataProvider playbackDataProvider;
    private readonly ISessionPlaybackControl playbackControl;
    private readonly SVSession session;
    /// <summary>
    /// Reused playback buffer of (area index, strength) pairs. It is cleared before each fill so
    /// pairs from an earlier time never mix in.
    /// </summary>
    private readonly List<Vector2> playbackDataBuffer;
    private StopWatch playbackTimer;
    /// <summary>
    /// Created lazily and paused, so playback time does not advance until Resume or a pause-state
    /// event starts it.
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

    //mat
    protected Color defaultColor = new Color(1f, 1f, 1f, 0.3f);
    /// <summary>
    /// Passed to SetArea as the second colour of every area, alongside defaultColor.
    /// </summary>
    protected Color defaultColorChange = new Color(0, 0, 0, 0.7f);

    //change size/position/color of dots
    protected Color dotColor = new Color(1f, 0.5f, 0f, 1f);
    /// <summary>
    /// Used only for dot 11, and only once a second-user sample is present. Until then InitDots
    /// leaves dot 11 as Color.clear.
    /// </summary>
    protected Color dotColor2 = new Color(0.541f, 0.819f, 0.933f, 1f);
    protected Rect dotSize = new Rect(0f, 0f, 0.1f, 0.1f);

    //change size/position of permanent different dots
    protected Color blackDotColor = new Color(0.15f, 0f, 0f, 0.5f);
    protected Color whiteDotColor = new Color(0f, 0f, 0.15f, 0.5f);
    /// <summary>
    /// The size for the eight side dots, 3 to 10, set in InitDots.
    /// </summary>
    protected Rect smallDotSize = new Rect(0f, 0f, 0.04f, 0.04f);

    /// <summary>
    /// The small dots should have letters, if HasSmallDots == true
    /// </summary>
    public bool SmallDotsHaveLetters
    {
        get { return smallDotsHaveLetters; }
        // Rebuilds the dots at once only when the current calibration layout is already built.
        // Otherwise the rebuild in the next PassUpdate calls InitDots and picks up the new value.
        set
        {
            smallDotsHaveLetters = value;
            // Only update dots if in the right state
            if (lastCalibration == calibration)
            {
                InitDots(hasSmallDots);
            }
        }
    }

    /// <summary>
    /// Use dots on the left and right sides
    /// </summary>
    public bool HasSmallDots
    {
        get { return hasSmallDots; }
        // Uses the same rule as SmallDotsHaveLetters: it rebuilds now only if the layout for the
        // current calibration state exists.
        set
        {
            hasSmallDots = value;
            // Only update dots if in the right state
            if (lastCalibration == calibration)
            {
                InitDots(hasSmallDots);
            }
        }
    }

    private bool smallDotsHaveLetters = true;
    private bool hasSmallDots = true;

    /// <summary>
    /// This local pause flag starts true, so the Resume inside Start actually runs. IsPaused
    /// combines it with the playback control's own pause.
    /// </summary>
    private bool paused = true;

    /// <summary>
    /// Builds the playback form and subscribes to the control's events. Start calls Resume, which
    /// clears paused and resumes the timer only if playback is running. Pause then sets the flag
    /// again and pauses the timer. The graph therefore starts paused, and it has no areas until the
    /// first PassUpdate.
    /// </summary>
    public QuadrantGraphEmotion(
        ISessionPlaybackDataProvider playbackDataProvider,
        ISessionPlaybackControl playbackControl,
        SVSession session)
    {
        this.playbackDataProvider = playbackDataProvider;
        this.playbackControl = playbackControl;
        this.session = session;

        playbackDataBuffer = new List<Vector2>();

        quadrantIndexMostActive = -1; // -1 indicates that there are no active quadrants

        lastCalibration = -1;
        calibration = 2;

        // The warning is worked out from the devices recorded in the session, because no live
        // device status exists here.
        UpdateArousalDataWarning(session);

        playbackControl.PlaybackPositionChanged += OnPlaybackPositionChange;
        playbackControl.PauseStateChanged += OnPlaybackPauseStateChange;

        Start();
        Pause();
    }

    /// <summary>
    /// Create a purely abstract dot tracker (without a data provider).
    /// </summary>
    public QuadrantGraphEmotion() : base()
    {
        // This form leaves the data provider and playback control null, so PassUpdate takes the
        // live path and no events are subscribed. Start is not called, so paused stays true and
        // live dots stay still until Start or Resume.
        quadrantIndexMostActive = -1; // -1 indicates that there are no active quadrants

        lastCalibration = -1;
        calibration = 2;
    }

    /// <summary>
    /// Initialize graph's dots.
    /// </summary>
    /// <param name="smallDots"></param>
    private void InitDots(bool smallDots)
    {
        // Dots 0 and 11 belong to the two users. Dot 11 starts as Color.clear and becomes visible
        // only when second-user data arrives.
        SetDotWithColor(0, "", dotSize, dotColor, 0, true);
        SetDotWithColor(11, "", dotSize, Color.clear, 0, true);

        if (smallDots)
        {
            //add small dots on left and right
            SetDotWithColor(1, "", new Rect(0, 0, 0.07f, 0.06f), whiteDotColor, 3, false); //bottom left (off screen)
            SetDotWithColor(2, "", new Rect(0, 0, 0.07f, 0.06f), whiteDotColor, 3, false); //bottom right (off screen)

            SetDotWithColor(3, (smallDotsHaveLetters) ? "A" : "", smallDotSize, blackDotColor, 1, false);
            SetDotWithColor(4, (smallDotsHaveLetters) ? "S" : "", smallDotSize, blackDotColor, 1, false);
            SetDotWithColor(5, (smallDotsHaveLetters) ? "R" : "", smallDotSize, blackDotColor, 1, false);
            SetDotWithColor(6, (smallDotsHaveLetters) ? "H" : "", smallDotSize, blackDotColor, 1, false);
            SetDotWithColor(7, (smallDotsHaveLetters) ? "R" : "", smallDotSize, whiteDotColor, 2, false);
            SetDotWithColor(8, (smallDotsHaveLetters) ? "L" : "", smallDotSize, whiteDotColor, 2, false);
            SetDotWithColor(9, (smallDotsHaveLetters) ? "S" : "", smallDotSize, whiteDotColor, 2, false);
            SetDotWithColor(10, (smallDotsHaveLetters) ? "P" : "", smallDotSize, whiteDotColor, 2, false);

            SetGroupEnabled(3, false);
        }
    }

    private void InitEmotion()
    {
        // The counts match the 14 areas set below and the dot indices 0 to 11 used in this class.
        Init(14, 12);

        // Each Rect is (x, y, width, height) on axes that run from -1 to 1. For example, Pleasant
        // covers x 0.1 to 1.0 and y -0.2 to 0.5. The areas may overlap.
        SetArea(0, "Pleasant", new Rect(0.1f, -0.2f, 0.9f, 0.7f), defaultColor, defaultColorChange);
        SetArea(1, "Alert", new Rect(-0.5f, 0.5f, 0.8f, 0.4f), defaultColor, defaultColorChange);
        SetArea(2, "Elated", new Rect(0.6f, 0.85f, 0.4f, 0.15f), defaultColor, defaultColorChange);
        SetArea(3, "Calm", new Rect(-0.35f, -0.8f, 0.95f, 0.6f), defaultColor, defaultColorChange);
        SetArea(4, "Peaceful", new Rect(0.7f, -1f, 0.3f, 0.6f), defaultColor, defaultColorChange);
        SetArea(5, "Relaxed", new Rect(-0.5f, -0.9f, 1.1f, 0.1f), defaultColor, defaultColorChange);
        SetArea(6, "Anxious", new Rect(-1f, 0.5f, 0.5f, 0.4f), defaultColor, defaultColorChange);
        SetArea(7, "Scared", new Rect(-1f, 0.9f, 0.2f, 0.1f), defaultColor, defaultColorChange);
        SetArea(8, "Angry", new Rect(-0.8f, 0.95f, 0.65f, 0.05f), defaultColor, defaultColorChange);
        SetArea(9, "Unhappy", new Rect(-1f, -1f, 0.1f, 1.5f), defaultColor, defaultColorChange);
        SetArea(10, "Very Excited", new Rect(-0.05f, 0.9f, 0.65f, 0.1f), defaultColor, defaultColorChange);
        SetArea(11, "Happy", new Rect(0.4f, 0.5f, 0.6f, 0.35f), defaultColor, defaultColorChange);
        SetArea(12, "Deeply Relaxed", new Rect(-0.8f, -1f, 1.4f, 0.1f), defaultColor, defaultColorChange);
        SetArea(13, "Uncomfortable", new Rect(-0.9f, 0.075f, 0.3f, 0.425f), defaultColor, defaultColorChange);

        InitDots(hasSmallDots);

        // In playback every sample is replayed into the dot history up front. Later updates then
        // only choose a history index and fraction through SetDotCurrentPositionIndex.
        if (playbackDataProvider != null)
        {
            var considerPrimaryUser = playbackDataProvider.GetScalarDataChannel(Measurements.ID_VALENCEADJUSTED);
            var considerPrimaryUserArousal = playbackDataProvider.GetScalarDataChannel(Measurements.ID_AROUSAL);
            var considerSecondaryUser =
                playbackDataProvider.GetScalarDataChannel(Measurements.ID_VALENCEADJUSTED_USER2);
            var considerSecondaryUserArousal = playbackDataProvider.GetScalarDataChannel(Measurements.ID_AROUSAL_USER2);

            // Each user needs both a valence channel and an arousal channel. Either user having
            // both is enough to run the loop.
            if ((considerPrimaryUser != null && considerPrimaryUserArousal != null) ||
                (considerSecondaryUser != null && considerSecondaryUserArousal != null))
            {
                // Every sample index adds one history step per dot. When a sample is missing, the
                // last position is repeated, which keeps history positions in step with TimeStamps
                // indices.
                for (var dataIndex = 0; dataIndex < playbackDataProvider.TimeStamps.Count; ++dataIndex)
                {
                    float derivedTime;

                    if (considerPrimaryUser != null && considerPrimaryUserArousal != null)
                    {
                        var valueSet = considerPrimaryUser.GetValue(dataIndex, out derivedTime);

                        var arousalValueSet = considerPrimaryUserArousal.GetValue(dataIndex, out derivedTime);

                        if (valueSet.IsSet && arousalValueSet.IsSet)
                        {
                            var valueAdjusted = valueSet.Get(0.0f);
                            var arousalValue = arousalValueSet.Get(0.0f);

                            // A disabled group pins that axis at zero. With group 1 off, for
                            // example, the dot slides along the horizontal axis only.
                            if (!GetGroupEnabled(1))
                            {
                                arousalValue = 0.0f;
                            }

                            if (!GetGroupEnabled(2))
                            {
                                valueAdjusted = 0.0f;
                            }

                            MoveDotTo(0, valueAdjusted, arousalValue);
                        }
                        else
                        {
                            DotPositionHistoryDuplicateLast(0);
                        }
                    }

                    if (considerSecondaryUser != null && considerSecondaryUserArousal != null)
                    {
                        var valueSet = considerSecondaryUser.GetValue(dataIndex, out derivedTime);
                        var arousalValueSet = considerSecondaryUserArousal.GetValue(dataIndex, out derivedTime);

                        if (valueSet.IsSet && arousalValueSet.IsSet)
                        {
                            // Dot 11 is recoloured from Color.clear only when a second-user sample
                            // is actually set.
                            dot[11].color = dotColor2;

                            var valueAdjusted = valueSet.Get(0.0f);
                            var arousalValue = arousalValueSet.Get(0.0f);

                            if (!GetGroupEnabled(1))
                            {
                                arousalValue = 0.0f;
                            }

                            if (!GetGroupEnabled(2))
                            {
                                valueAdjusted = 0.0f;
                            }

                            MoveDotTo(11, valueAdjusted, arousalValue);
                        }
                        else
                        {
                            DotPositionHistoryDuplicateLast(11);
                        }
                    }
                }
            }

            // force makes the readings and timer refresh even when the timer already sits at the
            // playback position.
            OnPlaybackPositionChange(playbackControl.PlaybackPosition, force: true);
        }
    }

    /// <summary>
    /// Returns the name of the area at the given index.
    /// </summary>
    /// <param name="areaIndex"></param>
    /// <returns></returns>
    public string GetAreaName(int areaIndex)
    {
        // There is no bounds check. The index must lie within the current layout, which has 14
        // areas in the emotion state and 1 in either calibration state.
        return area[areaIndex].name;
    }

    private void InitCalibrationHigh()
    {
        // This single target area covers x 0.5 to 1.0. PassUpdate moves on once dot 0 enters it.
        Init(1, 12);
        SetArea(0, "Happy", new Rect(0.5f, -0.8f, 0.5f, 1.8f), defaultColor, defaultColorChange);

        InitDots(hasSmallDots);
    }

    private void InitCalibrationLow()
    {
        // This single target area covers x -1.0 to -0.8 and is reached after the high calibration
        // step.
        Init(1, 12);
        SetArea(0, "Sad", new Rect(-1f, -0.8f, 0.2f, 1.3f), defaultColor, defaultColorChange);

        InitDots(hasSmallDots);
    }

    public void PassUpdate()
    {
        // In the calibration states, dot 0 entering area 0 advances the state: 0 becomes 1 (high
        // to low) and 1 becomes 2 (the emotion layout).
        if (calibration == 0 || calibration == 1)
        {
            if (DotOverSquare(0, 0))
            {
                calibration++;
            }
        }

        // Negative states are clamped to 0, which starts the high calibration step.
        if (calibration < 0)
        {
            calibration = 0;
        }

        // The layout is rebuilt only on a state change. For example, on a fresh graph
        // lastCalibration is -1 and calibration is 2, so InitEmotion runs once and lastCalibration
        // becomes 2.
        if (lastCalibration != calibration)
        {
            lastCalibration = calibration;
            if (calibration == 0)
            {
                InitCalibrationHigh();
            }
            else if (calibration == 1)
            {
                InitCalibrationLow();
            }
            else
            {
                InitEmotion();
            }
        }

        // During playback, readings refresh each call only while playing, using the timer's time.
        // While paused they refresh through the position-change event instead.
        if (playbackDataProvider != null)
        {
            // Only when playing back
            if (!IsPaused)
            {
                OnPlaybackPositionChange(PlaybackTimer.Time, force: true);
            }
        }
        else
        {
            // In live mode the readings are polled on every call.
            UpdateReadings();
        }
    }

    private void UpdateReadings()
    {
        // Calibration pending
        if (calibration < 0)
        {
            return;
        }

        IDevice device = null;

        if (playbackDataProvider == null)
        {
            // Live mode needs a connected client device. Without one the method returns before any
            // area or dot changes.
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                device = SVClient.instance.GenericDevice;
            }

            if (device == null)
            {
                return;
            }

            // In live mode the warning is refreshed on every call from the device's current
            // status.
            UpdateArousalDataWarning(device);
        }

        var numBins = 0;
        TeldeTix.Data.ISpectralDataChannel emotionStrengths = null;

        if (playbackDataProvider != null)
        {
            playbackDataBuffer.Clear();

            // Fills the buffer with (area index in x, strength in y) pairs for the timer's current
            // time.
            SpectralGraph.GetSpectralDataChannelValueStrict(playbackDataProvider,
                                                            Measurements.ID_EMOTIONSTRENGTHSARRAY,
                                                            PlaybackTimer.Time,
                                                            playbackDataBuffer);

            numBins = playbackDataBuffer.Count;
        }
        else
        {
            emotionStrengths = device.GetSpectralDataChannel(Measurements.ID_EMOTIONSTRENGTHSARRAY);

            if (emotionStrengths != null)
            {
                numBins = emotionStrengths.BinCount;
            }
        }

        // The reset runs on every call. A strength counts only if it is above zero, and a tie does
        // not replace an earlier bin. For bins (3, 0.2), (5, 0.6) and (11, 0.6), area 5 wins.
        quadrantIndexMostActive = -1;
        var quadrantHighestStrengthValue = 0f;

        for (var b = 0; b < numBins; ++b)
        {
            var c = playbackDataProvider != null
                        ? playbackDataBuffer[b]
                        : emotionStrengths[b].Value;

            var strengthValue = c.y;

            if (strengthValue > quadrantHighestStrengthValue)
            {
                quadrantIndexMostActive = (int)c.x;
                quadrantHighestStrengthValue = strengthValue;
            }

            // Red and blue fall as strength rises, while green and alpha keep defaultColor's 1 and
            // 0.3. A strength of 0.6 gives (0.4, 1, 0.4, 0.3).
            var color = defaultColor;
            color.r = 1 - strengthValue;
            color.b = 1 - strengthValue;

            SetAreaColor((int)c.x, color);
            // Every area that has a bin is cleared to 0 here, so after the loop only the most
            // active area is marked as 1.
            SetAreaAmountActive((int)c.x, 0.0f);
        }

        if (quadrantIndexMostActive != -1)
        {
            SetAreaAmountActive(quadrantIndexMostActive, 1.0f);
        }

        // A paused live graph still recolours its areas, but its dots stay where they were.
        if (playbackDataProvider == null && IsPaused)
        {
            return;
        }

        var valueAdjusted = new DataChannelValue();
        var arousalValue = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            // The playback dots are placed from the precomputed history. At a single matching
            // index or past the last sample they use Start, and before the first sample they use
            // End.
            var indexRange = playbackDataProvider.GetIndexRange(PlaybackTimer.Time);

            if (!indexRange.IsEmpty)
            {
                if (indexRange.Start == indexRange.End || indexRange.IsRightUnbounded)
                {
                    SetDotCurrentPositionIndex(0, indexRange.Start, 0f);
                    SetDotCurrentPositionIndex(11, indexRange.Start, 0f);
                }
                else if (indexRange.IsLeftUnbounded)
                {
                    SetDotCurrentPositionIndex(0, indexRange.End, 0f);
                    SetDotCurrentPositionIndex(11, indexRange.End, 0f);
                }
                else
                {
                    // Between two samples the fraction is linear in time. With timestamps 10 and
                    // 12 and a timer at 10.5, the proportion is 0.25.
                    var leftTime = playbackDataProvider.TimeStamps[indexRange.Start];
                    var rightTime = playbackDataProvider.TimeStamps[indexRange.End];
                    var proportion = (PlaybackTimer.Time - leftTime) / (rightTime - leftTime);
                    SetDotCurrentPositionIndex(0, indexRange.Start, proportion);
                    SetDotCurrentPositionIndex(11, indexRange.Start, proportion);
                }
            }
        }
        else
        {
            // In live mode the values come straight from the device's current channel values. A
            // missing channel leaves its value in the default state.
            var valueAdjustedChannel = device.GetDataChannel(Measurements.ID_VALENCEADJUSTED);

            if (valueAdjustedChannel != null)
            {
                valueAdjusted = valueAdjustedChannel.Value;
            }

            var arousalValueChannel = device.GetDataChannel(Measurements.ID_AROUSAL);

            if (arousalValueChannel != null)
            {
                arousalValue = arousalValueChannel.Value;
            }
        }

        // In playback both values are still the newly constructed defaults here, and dot 0 has
        // already been placed from the history index above.
        if (valueAdjusted.IsSet && arousalValue.IsSet)
        {
            var valAdjusted = valueAdjusted.Get(0.0f);
            var arousal = arousalValue.Get(0.0f);

            if (!GetGroupEnabled(1))
            {
                arousal = 0.0f;
            }

            if (!GetGroupEnabled(2))
            {
                valAdjusted = 0.0f;
            }

            MoveDotTo(0, valAdjusted, arousal);
        }

        // Both values are reset so that primary-user readings cannot reach dot 11.
        valueAdjusted = new DataChannelValue();
        arousalValue = new DataChannelValue();

        if (playbackDataProvider == null)
        {
            var valueAdjustedDataChannel = device.GetDataChannel(Measurements.ID_VALENCEADJUSTED_USER2);

            if (valueAdjustedDataChannel != null)
            {
                valueAdjusted = valueAdjustedDataChannel.Value;
            }

            var arousalValueDataChannel = device.GetDataChannel(Measurements.ID_AROUSAL_USER2);

            if (arousalValueDataChannel != null)
            {
                arousalValue = arousalValueDataChannel.Value;
            }
        }

        if (valueAdjusted.IsSet && arousalValue.IsSet)
        {
            // Dot 11 is recoloured only when both second-user values are set.
            dot[11].color = dotColor2;

            var valAdjusted = valueAdjusted.Get(0.0f);
            var arousal = arousalValue.Get(0.0f);

            if (!GetGroupEnabled(1))
            {
                arousal = 0.0f;
            }

            if (!GetGroupEnabled(2))
            {
                valAdjusted = 0.0f;
            }

            MoveDotTo(11, valAdjusted, arousal);
        }

        // Each side dot follows one ranged channel, read from the provider at the timer's time or
        // from the device. Dots 3–6 move only vertically, with x at 0. An unset value leaves its
        // dot where it was.
        var scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_SCLABOVEAVERAGERANGED, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_SCLABOVEAVERAGERANGED);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            MoveDotTo(3, 0f, scl.Get(0f));
        }

        scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_SCLSTABILITYRANGED, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_SCLSTABILITYRANGED);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            MoveDotTo(4, 0f, scl.Get(0f));
        }

        scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_SCLRANGED, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_SCLRANGED);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            MoveDotTo(5, 0f, scl.Get(0f));
        }

        scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_ACTIVITY, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_ACTIVITY);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            MoveDotTo(6, 0f, scl.Get(0f));
        }

        scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_HRRANGERANGED, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_HRRANGERANGED);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            // Dots 7–10 move only horizontally, with y fixed at 0.
            MoveDotTo(7, scl.Get(0f), 0f);
        }

        scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_HRVRANGED, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_HRVRANGED);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            MoveDotTo(8, scl.Get(0f), 0f);
        }

        scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_HRSMOOTH, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_HRSMOOTH);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            MoveDotTo(9, scl.Get(0f), 0f);
        }

        scl = new DataChannelValue();

        if (playbackDataProvider != null)
        {
            scl = LineGraphTraining.GetScalarDataChannelValueStrict(playbackDataProvider, Measurements.ID_VALENCE, PlaybackTimer.Time);
        }
        else
        {
            var channel = device.GetDataChannel(Measurements.ID_VALENCE);

            if (channel != null)
            {
                scl = channel.Value;
            }
        }

        if (scl.IsSet)
        {
            MoveDotTo(10, scl.Get(0f), 0f);
        }
    }

    /// <summary>
    /// Each status extra whose value is "1" adds one sentence. When both are set the text reads "No
    /// skin conductance data. No blood volume pulse data. Arousal is less precise without this
    /// data." When neither is set the text is empty.
    /// </summary>
    private void UpdateArousalDataWarning(IDevice device)
    {
        var text = new StringBuilder();
        var needsWarning = false;

        var noSclStatus = device.StatusExtras["EmotionNoSCL"];

        if (noSclStatus.Value == "1")
        {
            text.Append("No skin conductance data. ");
            needsWarning = true;
        }

        var noBvpStatus = device.StatusExtras["EmotionNoBVPForArousal"];

        if (noBvpStatus.Value == "1")
        {
            text.Append("No blood volume pulse data. ");
            needsWarning = true;
        }

        if (needsWarning)
        {
            text.Append("Arousal is less precise without this data.");
        }

        ArousalWarning = text.ToString();
    }

    /// <summary>
    /// Without live status, the missing data is inferred from the devices recorded in the session.
    /// "BLEHR" or "HMD" add both sentences, while "IFEEL" or "Iom2" add only the skin conductance
    /// one. A null session gives an empty warning.
    /// </summary>
    private void UpdateArousalDataWarning(SVSession session)
    {
        if (session == null)
        {
            ArousalWarning = "";
            return;
        }

        var text = new StringBuilder();
        var needsWarning = false;

        // If these devices exist no SCL information will be available
        if (session.DeviceExists("BLEHR") ||
            session.DeviceExists("HMD") ||
            session.DeviceExists("IFEEL") ||
            session.DeviceExists("Iom2"))
        {
            text.Append("No skin conductance data. ");
            needsWarning = true;
        }

        // If these devices exist no BVP information will be available
        if (session.DeviceExists("BLEHR") ||
            session.DeviceExists("HMD"))
        {
            text.Append("No blood volume pulse data. ");
            needsWarning = true;
        }

        if (needsWarning)
        {
            text.Append("Arousal is less precise without this data.");
        }

        ArousalWarning = text.ToString();
    }

    public void Start()
    {
        //is live
        if (playbackDataProvider == null)
        {
            // Reset these lines
            foreach (var item in historyLines)
            {
                item.Value.currentPosIndex = 0;
                item.Value.currentPosIndexProgress = 0.0f;
                item.Value.lastDrawnPos = new DotPosition();
                item.Value.history.Clear();
            }
        }

        Resume();
    }

    public void Stop()
    {
        Pause();
    }
    public void Pause()
    {
        // A repeated call does nothing. The timer exists to be paused only in playback mode.
        if (paused)
            return;

        paused = true;

        if (playbackDataProvider != null)
        {
            PlaybackTimer.Pause();
        }
    }

    public void Resume()
    {
        // A repeated call does nothing. When the playback control is paused, the timer stays
        // paused and OnPlaybackPauseStateChange resumes it later.
        if (!paused)
            return;

        paused = false;

        if (playbackDataProvider != null)
        {
            if (playbackControl == null || !playbackControl.IsPlaybackPaused)
            {
                PlaybackTimer.Resume();
            }
        }
    }

    public void Destroy()
    {
        // Without this, the playback control keeps calling this graph's handlers after it is
        // discarded.
        if (playbackControl != null)
        {
            playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
            playbackControl.PauseStateChanged -= OnPlaybackPauseStateChange;
        }
    }

    private void OnPlaybackPositionChange(float currentTime, bool force = false)
    {
        // With no samples there is no time range to clamp to, so nothing changes.
        if (playbackDataProvider.TimeStamps.Count == 0)
        {
            return;
        }

        // The requested time is clamped to the recorded range. With samples from 0 to 60, a
        // request for 75 becomes 60.
        var startTime = playbackDataProvider.TimeStamps[0];
        if (currentTime < startTime)
        {
            currentTime = startTime;
        }

        var endTime = playbackDataProvider.TimeStamps[playbackDataProvider.TimeStamps.Count - 1];
        if (currentTime > endTime)
        {
            currentTime = endTime;
        }

        // Without force, a change too small for Mathf.Approximately to notice leaves the timer and
        // readings as they are.
        if (force || !Mathf.Approximately(currentTime, PlaybackTimer.Time))
        {
            var wasPausedBeforeCall = PlaybackTimer.IsPaused;

            // Start jumps to the new time, and the Pause that follows restores a paused timer, so
            // seeking keeps the timer's run state.
            PlaybackTimer.Start(currentTime);

            if (wasPausedBeforeCall)
            {
                PlaybackTimer.Pause();
            }

            UpdateReadings();
        }
    }

    /// <summary>
    /// The adapter for the control's position event. It does not force an update.
    /// </summary>
    private void OnPlaybackPositionChange(ISessionPlaybackControl playbackControl) => OnPlaybackPositionChange(playbackControl.PlaybackPosition);

    public bool IsPaused
    {
        get
        {
            // The graph is paused when either its own flag or the playback control says so.
            return paused || (playbackControl != null && playbackControl.IsPlaybackPaused);
        }
    }

    private void OnPlaybackPauseStateChange(ISessionPlaybackControl playbackControl)
    {
        // The timer resumes only when the graph itself is not paused, so a paused graph ignores
        // playback resuming.
        if (playbackControl.IsPlaybackPaused)
        {
            PlaybackTimer.Pause();
        }
        else if (!paused)
        {
            PlaybackTimer.Resume();
        }
    }
}

/// <summary>
/// QuadrantGraph for Emotion that gets rid of the dots.
/// </summary>
public class QuadrantGraphEmotionNoDots : QuadrantGraphEmotion
{
    /// <summary>
    /// The parameterless base constructor runs first. Setting alpha to 0 on the main and side dot
    /// colours hides those dots, and because InitDots runs only later in PassUpdate, these values
    /// are the ones applied.
    /// </summary>
    public QuadrantGraphEmotionNoDots() : base()
    {
        dotColor = new Color(1f, 0.5f, 0f, 0f);
        dotSize = new Rect(0f, 0f, 0.1f, 0.1f);

        blackDotColor = new Color(0.15f, 0f, 0f, 0f);
        whiteDotColor = new Color(0f, 0f, 0.15f, 0f);
        smallDotSize = new Rect(0f, 0f, 0.04f, 0.04f);

        showAxes = false;
    }
}
