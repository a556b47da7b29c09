/*
 * Drives the graphing screen's numeric readouts and session review. It picks which breath-rate
 * source feeds the pacer box during a short cooldown after a source switch. It saves and restores
 * the selected graph page for each client instance, and turns user pause-request count changes
 * into pausing or resuming graphing. During playback review, a seek clamps the time to the
 * recorded range, moves the session timer, then refreshes heart rate, the level slider, the
 * running-average percent, the session label and the pacer text from recorded channels, dimming
 * values that are interpolated or missing. A nested device wrapper forwards device calls and
 * remembers manual calibration levels so they can be replayed on recalibration.
 */
using TeldeTix;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Compat.UnityEngine;
using TeldeTix.Data;
using TeldeTix.Diagnostics;
using TeldeTix.Links;
using TeldeTix.Project;
using TeldeTix.Session;
using TeldeTix.SessionPlayback;
using TeldeTix.UnityEngine;
using static RTLSupport;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;


// This is the main Graphing Screen code.
public partial class GraphTrainingLayout : MonoBehaviour
{
    public string FontName = "Arial";
    Rect bottomGraphRect = new Rect(0, 0, 0, 0);
    Rect mainGraphRect = new Rect(0, 0, 0, 0);
    Rect controlPanelRect = new Rect(0, 0, 0, 0);
    PageEnum currentPage = PageEnum.Count; // We use Count value to designate that the page has not yet been set

    // rect defining numbers area; this is a 'master rect' with area that will be evenly divided by three
    // boxes that will contain 1) heartbeat, 2) pacer hz, and 3) time left text
    Rect numbersRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Sub-rect of numbersRect for the heart-rate box; numbersPacerRect below is the matching box
    /// for the pacer value.
    /// </summary>
    Rect numbersHRRect = new Rect(0, 0, 0, 0);
    Rect numbersPacerRect = new Rect(0, 0, 0, 0);

    public float numbersRightMarginPercent = 0.1f;

    /// <summary>
    /// Shown in the numbers area; OnSessionPlaybackPositionChanged and OnUtilLinkPropertyUpdated
    /// overwrite these, formatting the pacer value with one decimal place.
    /// </summary>
    string HRText = "60",
           PacerText = "10";
    Rect HRTextRect = new Rect(0, 0, 0, 0),
         PacerTextRect = new Rect(0, 0, 0, 0);
    TeldeTix.UnityEngine.GUIStyle hrTextStyle = new TeldeTix.UnityEngine.GUIStyle();

    Color numbersTextColor = new Color(1, 1, 1);
    Rect hrvRect = new Rect(0, 0, 0, 0);
    Rect mainRect = new Rect(0, 0, 0, 0);

    public float standardRatio = 1.3333334f;
    public float numbersPercentX = 0.116f;
    public float hrvPercentX = 0.371f;
    // height of numbers box in percent, to be multiplied by an appropriate Sxreen dimension
    public float numbersPercentY = 0.182f;
    /// <summary>
    /// Captured once when the component is constructed, so these hold the screen size at that
    /// moment rather than tracking later resizes.
    /// </summary>
    int screenWidth = Screen.width;
    int screenHeight = Screen.height;

    // styles for up arrow
    TeldeTix.UnityEngine.GUIStyle plusButtonStyle = new TeldeTix.UnityEngine.GUIStyle();
    TeldeTix.UnityEngine.GUIStyle minusButtonStyle = new TeldeTix.UnityEngine.GUIStyle();

    // positions of buttons
    Rect plusRect = new Rect(0, 0, 0, 0);
    Rect minusRect = new Rect(0, 0, 0, 0);

    TeldeTix.UnityEngine.GUIStyle commentsTextInputStyle = new TeldeTix.UnityEngine.GUIStyle();
    UnityEngine.GUIStyle playButtonStyle = new UnityEngine.GUIStyle();
    UnityEngine.GUIStyle pauseButtonStyle = new UnityEngine.GUIStyle();
    UnityEngine.GUIStyle stopButtonStyle = new UnityEngine.GUIStyle();
    UnityEngine.GUIStyle addCommentButtonStyle = new UnityEngine.GUIStyle();

    // positions of elements in control panel
    Rect commentsTextInputRect = new Rect(0, 0, 0, 0);
    Rect addCommentButtonRect = new Rect(0, 0, 0, 0);


    UnityEngine.GUIStyle leftTabStyle = new UnityEngine.GUIStyle();
    UnityEngine.GUIStyle commonTabStyle = new UnityEngine.GUIStyle();
    UnityEngine.GUIStyle rightTabStyle = new UnityEngine.GUIStyle();
    // Tab rect: defined as a partition of the entire tab set area (full screen width). 
    // only the y value (height) is initialized before the first paint.

    Rect leftTabRect = new Rect(0, 0, 0, 0);
    Rect commonTabRect = new Rect(0, 0, 0, 0);
    Rect rightTabRect = new Rect(0, 0, 0, 0);

    float tabHeight = 24f;

    string commentsTextInputText = "";
    RTLSupport.TextControl commentsTextField = RTLSupport.TextControl.CreateTextField("UserCommentInput", true);

    TeldeTix.UnityEngine.GUIStyle addCommentLabelStyle = new TeldeTix.UnityEngine.GUIStyle();

    Rect addCommentLabelRect = new Rect(0, 0, 0, 0);

    // Leave space for 'play'-take recorded message at bottom of screen
    Rect playMessageRect = new Rect(0, 0, 0, 0);
    float cpButtonsHeightPercent = 0.8f;
    /// <summary>
    /// Uses the same Count sentinel as currentPage, meaning no page is held here.
    /// </summary>
    PageEnum nextPage = PageEnum.Count;



    string sessionTime = string.Empty;
    string hrvAverage = string.Empty;
    float hrvAverageOpacity = 1f;

    /// <summary>
    /// Static, so the value is shared by every GraphTrainingLayout instance and survives the screen
    /// being recreated.
    /// </summary>
    private static bool hasRecordedSession = false;
    private static string feedbackToCalibrate = null;

    /// <summary>
    /// Static handle to the live screen; RestoreUserPreferredGraphLayout checks it to decide
    /// between applying a layout now or deferring it.
    /// </summary>
    public static GraphTrainingLayout instance = null;
    public static PageEnum startPage = PageEnum.Count;

    private int lastStatus = 1;
    private StatusAlert.StatusIgnoreFlags lastStatusIgnoreMask = StatusAlert.StatusIgnoreFlags.IgnoreAll;
    private float bottomGraphsVisibilityPercent = 1.0f;
    private bool isCheckingRegistrationSilently = true; // check registration silently during the first check

    private string userName = string.Empty;

    // For in session messages.
    private string suggestionText = "";

    // Set of iFeel Bluetooth specific code that displays a message if a bluetooth connection is required but not available.
    private IFeelBluetoothConnectionDialog iFeelBluetoothConnectionDialog = new IFeelBluetoothConnectionDialog();
    private HashSet<PageEnum> alreadyTriedPages = new HashSet<PageEnum>();
    private readonly GP8BVPSensitivityDialogWindow gp8BVPSensitivityDialogWindow = new GP8BVPSensitivityDialogWindow();
    private readonly EmWaveAdapterExtraSignalQualityCheckDialogWindow emWaveAdapterExtraSignalQualityCheckDialogWindow = new EmWaveAdapterExtraSignalQualityCheckDialogWindow();


    private static readonly float itemsBackgroundThumbHeight = 13f;
    public static float FontLineSpacingAdjust = 0.85f;

    public static readonly float controlPanelPercentY = 0.1f;
    private static readonly float commentsTextInputMarginPercentX = 0.02f;

    private static float commentsTextInputHeight = 36f;

    private static readonly float controlPanelContentMarginPercent = 0.01f;

    private static readonly string addCommentLabelText = "Add comment:";

    private static readonly float bottomGraphsSlidingAccelerationPercent = 1.1f;
    private static readonly float toggleBottomGraphsVisibilityButtonPercentHeight = 0.16f;

    /// <summary>
    /// Empty constructor; the field initializers above run here, including the Screen size capture.
    /// </summary>
    public GraphTrainingLayout() { }

    /// <summary>
    /// Called with force=false, this does nothing until the 4 second cooldown ends, then pauses the
    /// timer and switches the pacer box to BreathRate. With force=true during the cooldown, it
    /// refreshes from BreathPacerRate at once. If the timer is already paused it always returns,
    /// even when forced.
    /// </summary>
    private void UpdateBreathRateSection(bool force=false)
    {
        // timer can be null if OnStartedSession did not yet get called
        if (breathRateModeSwitchTimer == null)
            return;

        // a paused timer means no breath rate value source switch cooldown is running
        if (breathRateModeSwitchTimer.IsPaused)
            return;

        // stop timer if it exceeds the value source cooldown interval
        if (breathRateModeSwitchTimer.Time >= 4f)
        {
            // Resetting to zero before pausing leaves the paused timer ready for the next source
            // switch; being paused is what later selects BreathRate below.
            breathRateModeSwitchTimer.Start(0);
            breathRateModeSwitchTimer.Pause();
        }
        // Timer did not reach 4 seconds - cooldown still ongoing. Exit this method now, unless force = TRUE is set
        else if (!force)
        {
            return;
        }

        SVClient sv = SVClient.instance;

        // force a refresh of pacer rate display according to whether or not timer is active
        // note, we pause the timer only after the cooldown elapsed

        UtilLinkProperty llb = breathRateModeSwitchTimer.IsPaused ? UtilLinkProperty.BreathRate : UtilLinkProperty.BreathPacerRate;
        ILinkProperty lp = ((ILinkPropertyProvider<UtilLinkProperty>)sv).FindLinkProperty(llb);

        if (lp != null)
        {
            // Pushes the current property through the normal update handler with all flags set, so
            // the value and the units label refresh together as if the property had just changed.
            OnUtilLinkPropertyUpdated(llb, lp, LinkPropertyUpdateFlags.All);
        }
    }

    /// <summary>
    /// Ignores every property except the two breath-rate ones. This handler assumes
    /// breathRateModeSwitchTimer is set before it runs.
    /// </summary>
    private void OnUtilLinkPropertyUpdated(UtilLinkProperty link, ILinkProperty linkProperty, LinkPropertyUpdateFlags flags)
    {
        if (link != UtilLinkProperty.BreathPacerRate && link != UtilLinkProperty.BreathRate)
            return;

        // Only one source drives the pacer box at a time: the pacer rate while the cooldown timer
        // runs, BreathRate once it is paused. Updates from the other source are ignored so the
        // two never fight over PacerText.
        if (breathRateModeSwitchTimer.IsPaused && link == UtilLinkProperty.BreathPacerRate)
            return;
        if (!breathRateModeSwitchTimer.IsPaused && link == UtilLinkProperty.BreathRate)
            return;

        // The value and the label are updated separately by flag, so a label-only update keeps the
        // last PacerText. A result without a value also leaves the old text in place.
        if ((flags & LinkPropertyUpdateFlags.Result) != 0)
        {
            if (linkProperty.NonRangedResult.HasValue)
            {
                PacerText = string.Format("{0:0.0}", linkProperty.NonRangedResult.Value);
            }
        }
        if ((flags & LinkPropertyUpdateFlags.Label) != 0)
        {
            numbersPacerUnitsText.text = linkProperty.Label;
        }
    }

    // Unique string for the user preference
    private static string UserPreferredGraphLayoutPrefName
    {
        get
        {
            // The first client instance uses the bare key and later ones add a suffix: instance 1
            // gives the base name, instance 3 gives the base name followed by 2. Returns null when
            // no instance number is known, and callers then skip both saving and restoring.
            int? instanceNumber = SVClient.instance.InstanceNumber;
            if (!instanceNumber.HasValue)
            {
                Debug.LogError("Client instance number not set");
                return null;
            }
            string name = "UserPreferredGraphingScreenLayout_SelectedPage";
            if (instanceNumber.Value > 1)
                name += (instanceNumber.Value - 1).ToString();
            return name;
        }
    }

    /// <summary>
    /// Stores the page as its enum name, so a renamed or removed PageEnum member would later fail
    /// to parse in DoRestoreUserPreferredGraphLayout.
    /// </summary>
    public void SaveCurrentGraphLayoutAsUserPreference()
    {
        // Excludes calibration and empty-page modes and the Count sentinel, so only a real
        // selected page is persisted.
        if (!CalibrationScreenMode && !EmptyPageScreenMode && (currentPage < PageEnum.Count))
        {
            string name = UserPreferredGraphLayoutPrefName;
            if (!string.IsNullOrEmpty(name))
            {
                PlayerPrefs.SetString(name, currentPage.ToString());
                // Forces a write to disk right away instead of waiting for PlayerPrefs to save on
                // exit.
                PlayerPrefs.Save();
            }
        }
    }

    // Applies the stored layout right away if the screen has already started; otherwise
    // flags it so that the user preference value stored in restoreUserPreferredGraphLayout is applied later.
    public static void RestoreUserPreferredGraphLayout()
    {
        // Applies the layout immediately only once the behaviour has started. Otherwise it sets
        // the static flag, and only when advanced graphing is on or an instance already exists; in
        // any other case the request is dropped.
        if (instance != null && instance.behaviourStarted)
        {
            instance.DoRestoreUserPreferredGraphLayout();
        }
        else
        {
            if (SVClient.instance.mAdvancedGraphing || instance != null)
                restoreUserPreferredGraphLayout = true;
        }
    }

    /// <summary>
    /// Deferred restore request; it is static so it can be set before any screen instance exists.
    /// </summary>
    private static bool restoreUserPreferredGraphLayout = false;

    /// <summary>
    /// Returns true only when a stored page name was parsed and passed to SelectPage. It returns
    /// false in calibration or empty-page mode, with no instance number, with an empty stored
    /// value, or when parsing or selecting throws.
    /// </summary>
    private bool DoRestoreUserPreferredGraphLayout()
    {
        if (CalibrationScreenMode || EmptyPageScreenMode)
            return false;

        string name = UserPreferredGraphLayoutPrefName;
        if (string.IsNullOrEmpty(name))
            return false;

        string pageInStr = PlayerPrefs.GetString(name, "");
        if (pageInStr.Length == 0)
            return false;

        try
        {
            // Enum.Parse throws on a name that is not a PageEnum member; the catch logs it and
            // reports failure instead of letting a stale preference break the screen.
            PageEnum page = (PageEnum)Enum.Parse(typeof(PageEnum), pageInStr);
            SelectPage(page, false);
        }
        catch(Exception e)
        {
            Debug.LogException(e);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reacts only to user-initiated pause requests and compares the new count with the old one. A
    /// rise pauses graphing if recording is on and no pause handle is held yet; a fall resumes
    /// graphing only when a handle is held. A status check is also forced on each such change.
    /// </summary>
    private void OnSessionPauseRequestCountChange(ISessionManager sessionManager, ISession session, SessionPauseType pauseRequestType, int oldCountValue)
    {
        if (pauseRequestType != SessionPauseType.UserInitiated)
        {
            return;
        }

        forceStatusCheck = true;

        // Read after the change, so for example 0 then 1 means a new pause request and 1 then 0
        // means the last one was released.
        int newCountValue = session.PauseRequestCount[SessionPauseType.UserInitiated];
        if (newCountValue > oldCountValue)
        {
            if (recording && sessionPauseHandle == null)
            {
                PauseGraphing();
            }
        }
        else if (newCountValue < oldCountValue)
        {
            if (sessionPauseHandle != null)
            {
                ResumeGraphing();
            }
        }
    }

    /// <summary>
    /// Same count comparison as the session handler, but for playback pause requests and the
    /// playback pause handle. Unlike the session handler, it does not force a status check.
    /// </summary>
    private void OnSessionPlaybackPauseRequestCountChanged(ISessionPlaybackControl playbackControl, SessionPlaybackPauseType pauseRequestType, int oldCountValue)
    {
        if (pauseRequestType != SessionPlaybackPauseType.UserInitiated)
        {
            return;
        }

        int newCountValue = playbackControl.PauseRequestCount[SessionPlaybackPauseType.UserInitiated];
        if (newCountValue > oldCountValue)
        {
            if (recording && sessionPlaybackPauseHandle == null)
            {
                PauseGraphing();
            }
        }
        else if (newCountValue < oldCountValue)
        {
            if (sessionPlaybackPauseHandle != null)
            {
                ResumeGraphing();
            }
        }
    }

    /// <summary>
    /// Consumes the pending text and duration: after a box is shown both are reset, so the same
    /// suggestion is not shown twice. With empty text, this only closes any open box.
    /// </summary>
    private void ShowSuggestion()
    {
        HideSuggestion();       // Hide old one. Don't know if this is necessary. Can't see why we'd get two at the same time.

        if (suggestionText.Length != 0)
        {
            // Measured in real time, so the hide deadline is not affected by Time.timeScale.
            hideSuggestionTime = UnityEngine.Time.realtimeSinceStartup + suggestionShowDuration;
            suggestionWnd = GUIUtilities.Instance.MessageBox(string.Empty, suggestionText, DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Low, false);
            suggestionText = "";
            suggestionShowDuration = 0.0f;
        }
    }

    /// <summary>
    /// Clearing the reference keeps a repeated call from closing the same window twice.
    /// </summary>
    private void HideSuggestion()
    {
        if (suggestionWnd != null)
        {
            suggestionWnd.Close();
            suggestionWnd = null;
        }
    }

    /// <summary>
    /// Hides the current alert first, then asks the device to restart through SVClient's
    /// GenericDevice, which forwards the request to the wrapped device.
    /// </summary>
    private void RestartDevice()
    {
        HideStatusAlert(false);
        SVClient.instance.GenericDevice.TryRestart();
    }

    /// <summary>
    /// Acts only when the value changes. Turning alerts off hides any showing alert at once;
    /// turning them back on forces a fresh status check so a still-present problem reappears.
    /// </summary>
    public bool IgnoreStatusAlerts
    {
        get
        {
            return ignoreStatusAlerts;
        }

        set
        {
            if (ignoreStatusAlerts != value)
            {
                ignoreStatusAlerts = value;

                if (ignoreStatusAlerts)
                {
                    HideStatusAlert(true);
                }
                else
                {
                    forceStatusCheck = true;
                }
            }
        }
    }

    /// <summary>
    /// Seeks review playback. With no recorded timestamps it does nothing. Otherwise the time is
    /// clamped to the first and last timestamps; with stamps from 0.5 to 300, a request for 310
    /// becomes 300 and one for 0 becomes 0.5.
    /// </summary>
    private void OnSessionPlaybackPositionChanged(float currentTime, bool externalNotification, bool force = false)
    {
        if (sessionPlaybackDataProvider.TimeStamps.Count == 0)
            return;

        float minTime = sessionPlaybackDataProvider.TimeStamps[0];
        if (currentTime < minTime)
        {
            currentTime = minTime;
        }

        float maxTime = sessionPlaybackDataProvider.TimeStamps[sessionPlaybackDataProvider.TimeStamps.Count - 1];
        if (currentTime > maxTime)
        {
            currentTime = maxTime;
        }

        // Skips the refresh when the time has not really moved, unless forced; a forced call still
        // re-runs the refresh for an unchanged position.
        if (force || !Mathf.Approximately(currentTime, sessionTimer.Time))
        {
            // Start resumes the timer, so the paused state is saved and reapplied to keep a seek
            // from unpausing review.
            bool isPaused = sessionTimer.IsPaused;
            sessionTimer.Start(currentTime);
            if (isPaused)
            {
                sessionTimer.Pause();
            }

            OnSessionPlaybackPositionChanged(externalNotification);
        }
    }

    /// <summary>
    /// Builds a running mean for each recorded sample: values 0.2, 0.4 and 0.9 give 0.2, 0.3 and
    /// 0.5. A sample with no value counts as 0 and still adds to the divisor. It returns an empty
    /// array when the channel is absent.
    /// </summary>
    private static float[] GetSessionReviewAverageSmoothnessData(ISessionPlaybackDataProvider playbackDataProvider)
    {
        IScalarDataChannel dataChannel = playbackDataProvider.GetScalarDataChannel("WDHRVLFP");
        if (dataChannel == null)
        {
            return Array.Empty<float>();
        }

        float[] aggregatedValues = new float[dataChannel.NumValuesTotal];
        float currentAggregate = 0.0f;
        int numRecords = 0;
        for (int i = 0; i < dataChannel.NumValuesTotal; i++)
        {
            float timeStamp;
            DataChannelValue dataValue = dataChannel.GetValue(i, out timeStamp);
            currentAggregate += dataValue.Get(0.0f);
            numRecords++;
            aggregatedValues[i] = currentAggregate / numRecords;
        }

        return aggregatedValues;
    }

    /// <summary>
    /// Refreshes every review readout for the current timer time. Values that are interpolated or
    /// missing are drawn at half opacity instead of being hidden.
    /// </summary>
    private void OnSessionPlaybackPositionChanged(bool externalNotification)
    {
        // update title for HR
        bool hrValueIsInterpolated;
        DataChannelValue hrValue = LineGraphTraining.GetScalarDataChannelValue(sessionPlaybackDataProvider, "WDHRA", sessionTimer.Time, out hrValueIsInterpolated);
        // A missing heart-rate sample keeps the previous HRText but marks it as interpolated, so
        // the stale number is dimmed.
        if (hrValue.IsSet)
            HRText = Mathf.RoundToInt(hrValue.Get()).ToString();
        else
            hrValueIsInterpolated = true;
        Color color = hrTextStyle.normal.textColor;
        color.a = hrValueIsInterpolated ? 0.5f : 1.0f;
        hrTextStyle.normal.textColor = color;

        // HRV level slider
        DataChannelValue value = LineGraphTraining.GetScalarDataChannelValueStrict(sessionPlaybackDataProvider, "WDHRVLFP", sessionTimer.Time, LineGraphTraining.ScalarDataChannelValueLinearInterpolate);
        hrvSlider.CurrentValue = value.Get();

        // ratio average
        float averageSmoothness;
        bool smoothnessIsInterpolated;
        // Looks up the precomputed running average at the current time; a failed lookup is treated
        // like interpolation, keeping the last text but dimmed.
        if (!Utils.TryGetValue<float>(sessionTimer.Time, sessionReviewAverageSmoothnessData, sessionReviewTimeStamps, null, (float v) => false, out averageSmoothness, out smoothnessIsInterpolated))
        {
            smoothnessIsInterpolated = true;
        }
        if (!smoothnessIsInterpolated)
        {
            // Rounds a fraction to a whole percent, for example 0.734 becomes 73%.
            hrvAverage = Mathf.RoundToInt(averageSmoothness * 100.0f).ToString() + "%";
            hrvAverageOpacity = 1.0f;
        }
        else
        {
            hrvAverageOpacity = 0.5f;
        }
        // Sets a layout flag bit so the average label is laid out again on a later pass.
        layoutFlags |= LayoutFlags.HRVAverage;

        // left label
        StringBuilder sessionTimeStrBuilder = new StringBuilder();
        sessionTimeStrBuilder.Append("Average ");
        sessionTimeStrBuilder.Append(Config.Current.SmoothnessWordingCapitalized);
        sessionTimeStrBuilder.Append(" (");
        // Whole minutes elapsed, rounded down: at 150 seconds the label reads 2 minute session.
        sessionTimeStrBuilder.Append(Mathf.FloorToInt(sessionTimer.Time / 60.0f));
        sessionTimeStrBuilder.Append(" minute session)");

        // The SpO2 part is added only when that device exists and a value is set at this time; a
        // value of 0.97 is shown as 97%.
        if (SVClient.instance.DeviceExists("IFEEL"))
        {
            DataChannelValue dataValue = LineGraphTraining.GetScalarDataChannelValue(sessionPlaybackDataProvider, "SPO2", sessionTimer.Time);
            if (dataValue.IsSet)
            {
                sessionTimeStrBuilder.Append(" SpO2: ");
                sessionTimeStrBuilder.Append(Mathf.RoundToInt(dataValue.Get() * 100));
                sessionTimeStrBuilder.Append('%');
            }
        }

        sessionTime = sessionTimeStrBuilder.ToString();
        layoutFlags |= LayoutFlags.SessionTime;

        // pacer label
        bool pacerValueIsInterpolated = false;
        bool isBreathsPerMinute = ActiveUser.instance.IsBreathsPerMinute;
        // Prefers the average respiration channel, but only when the real-pacer bottom graph
        // exists and is visible and the channel was recorded; otherwise it falls back to the
        // seconds-per-breath channel below.
        if (bottomGraphRealPacer != null && bottomGraphRealPacer.GraphLineVisible && sessionPlaybackDataProvider.GetScalarDataChannel("AVERAGE_RESPIRATION_RATE_SPB") != null) // Check for average respiration rate data
        {
            DataChannelValue pacerValue = LineGraphTraining.GetScalarDataChannelValue(sessionPlaybackDataProvider, "AVERAGE_RESPIRATION_RATE_SPB", sessionTimer.Time, out pacerValueIsInterpolated);
            if (pacerValue.IsSet)
            {
                // Channel values are seconds per breath; when the user prefers breaths per minute
                // they are converted before formatting, and the units label is changed to match.
                PacerText = string.Format("{0:0.0}", isBreathsPerMinute ? MeditationBell.SecondsPerBreathToBreathsPerMinute(pacerValue.Get()) : pacerValue.Get());
                numbersPacerUnitsText.text = isBreathsPerMinute ? "avg. resp. rate (b/m)" : "avg. resp. rate (s)";
            }
            else
            {
                pacerValueIsInterpolated = true;
            }
        }
        else // Fall back to seconds per breath data when no average respiration rate data is available
        {
            DataChannelValue pacerValue = LineGraphTraining.GetScalarDataChannelValue(sessionPlaybackDataProvider, "WDZ00SECONDSPERBREATH", sessionTimer.Time, out pacerValueIsInterpolated);
            if (pacerValue.IsSet)
            {
                PacerText = string.Format("{0:0.0}", isBreathsPerMinute ? MeditationBell.SecondsPerBreathToBreathsPerMinute(pacerValue.Get()) : pacerValue.Get());
                numbersPacerUnitsText.text = isBreathsPerMinute ? "breaths per minute" : "seconds per breath";
            }
            else
            {
                pacerValueIsInterpolated = true;
            }
        }
        color = pacerTextStyle.normal.textColor;
        color.a = pacerValueIsInterpolated ? 0.5f : 1.0f;
        pacerTextStyle.normal.textColor = color;

        // sync playback audio
        if (externalNotification && sessionReviewAudioPlayer != null)
        {
            sessionReviewAudioPlayer.Position = sessionTimer.Time;
            if (!paused)
            {
                sessionReviewAudioPlayer.Play();
            }
        }
    }

    /// <summary>
    /// Coroutine that loads an ogg file with the same base name as the reviewed session file, for
    /// example session.dat becomes session.ogg. It waits one frame before starting. It stops
    /// quietly if the file is absent, and logs and stops if the request fails or no clip comes
    /// back.
    /// </summary>
    private IEnumerator LoadSessionReviewAudioByWebRequest()
    {
        yield return null;

        // Determine the audio file URL
        string audioClipUrl;

        string audioFileName = Path.ChangeExtension(SVClient.instance.AdvancedGraphingSessionReview.SessionFileName, ".ogg");
        if (!File.Exists(audioFileName))
        {
            // No audio file exists - nothing to do now!
            yield break;
        }

        audioClipUrl = @"file://" + audioFileName;
        Debug.Log(@"Audio URL: " + audioClipUrl);

        // The using block disposes the request after the clip is taken from it, including on early
        // yield break exits.
        using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip(audioClipUrl, AudioType.OGGVORBIS))
        {
            yield return uwr.SendWebRequest();

            if (uwr.isNetworkError)
            {
                Debug.LogError(uwr.error);
                yield break;
            }

            AudioClip audioClip = DownloadHandlerAudioClip.GetContent(uwr);
            if (audioClip == null)
            {
                Debug.LogError("Audio clip is null");
                yield break;
            }

            // The player is created only after a clip has loaded, so a session without audio never
            // gets a player.
            CreateSessionReviewAudioPlayer();
            sessionReviewAudioPlayer.LoadClip(audioClip);
            sessionReviewAudioPlayer.Play();
            // Playing and then pausing at once loads the clip while keeping audio in step with a
            // review that is already paused.
            if (paused)
            {
                sessionReviewAudioPlayer.Pause();
            }
        }
    }

    /// <summary>
    /// Same flow as LoadSessionReviewAudioByWebRequest but using the WWW API; a non-empty error
    /// string ends the coroutine after logging.
    /// </summary>
    private IEnumerator LoadSessionReviewAudioByWWW()
    {
        yield return null;

        // Determine the audio file URL
        string audioClipUrl;

        string audioFileName = Path.ChangeExtension(SVClient.instance.AdvancedGraphingSessionReview.SessionFileName, ".ogg");
        if (!File.Exists(audioFileName))
        {
            // No audio file exists - nothing to do now!
            yield break;
        }

        audioClipUrl = @"file://" + audioFileName;
        Debug.Log(@"Audio URL: " + audioClipUrl);

        using (WWW www = new WWW(audioClipUrl))
        {
            yield return www;

            if (!string.IsNullOrEmpty(www.error))
            {
                Debug.LogError(www.error);
                yield break;
            }

            AudioClip audioClip = www.GetAudioClip(false, false, AudioType.OGGVORBIS);
            if (audioClip == null)
            {
                Debug.LogError("Audio clip is null");
                yield break;
            }

            CreateSessionReviewAudioPlayer();
            sessionReviewAudioPlayer.LoadClip(audioClip);
            sessionReviewAudioPlayer.Play();
            if (paused)
            {
                sessionReviewAudioPlayer.Pause();
            }
        }
    }

    /// <summary>
    /// Idempotent: it returns at once when a player is already held. Otherwise it reuses a scene
    /// object with the player's name, or creates one, and adds an AudioPlayer component only if
    /// none is present. Init and Build run only on this first setup.
    /// </summary>
    private void CreateSessionReviewAudioPlayer()
    {
        if (sessionReviewAudioPlayer != null)
        {
            return;
        }

        GameObject go = GameObject.Find("Session Review Audio Player");
        if (go != null)
        {
            sessionReviewAudioPlayer = go.GetComponent<AudioPlayer>();
        }
        else
        {
            go = new GameObject("Session Review Audio Player");
        }

        if (sessionReviewAudioPlayer == null)
        {
            sessionReviewAudioPlayer = go.AddComponent<AudioPlayer>();
        }

        sessionReviewAudioPlayer.Init();
        sessionReviewAudioPlayer.ShowOnlyVolumeControls();
        sessionReviewAudioPlayer.Build(sessionReviewAudioPlayerRect, true);
    }

    // Pluggable internal device that also caches manual calibration settings, which are persisted across sessions
    private partial class GenericDevice : IDevice
    {
        private IDevice realDevice;
        /// <summary>
        /// Keyed by feedback name. An entry may hold a manual starting level, a manual target
        /// level, both, or neither; a null level means that level is automatic.
        /// </summary>
        private IDictionary<string, FeedbackManualCalibrationSettings> feedbackManualCalibrationSettings = new Dictionary<string, FeedbackManualCalibrationSettings>();

        public GenericDevice(IDevice realDevice)
        {
            this.realDevice = realDevice;
        }

        public string Name { get { return realDevice.Name; } }
        public string UserFriendlyName { get { return realDevice.UserFriendlyName; } }
        public DeviceErrorKind LastErrorKind { get { return realDevice.LastErrorKind; } }
        public string LastErrorMessage { get { return realDevice.LastErrorMessage; } }
        public string ConnectionString { get { return realDevice.ConnectionString; } }
        public string FirmwareVersion { get { return realDevice.FirmwareVersion; } }

        /// <summary>
        /// Only Manual mode is recorded; other modes just pass through. On a first manual call the
        /// entry starts as default, so the other level stays unset, and the updated settings are
        /// written back into the dictionary.
        /// </summary>
        public void SetTargetLevel(string feedback, float targetLevel, CalibrationMode calibrationMode)
        {
            if (calibrationMode == CalibrationMode.Manual)
            {
                var feedbackCalibrationSettings = default(FeedbackManualCalibrationSettings);
                feedbackManualCalibrationSettings.TryGetValue(feedback, out feedbackCalibrationSettings);
                feedbackCalibrationSettings.TargetLevel = targetLevel;
                feedbackManualCalibrationSettings[feedback] = feedbackCalibrationSettings;
            }

            realDevice.SetTargetLevel(feedback, targetLevel, calibrationMode);
        }

        /// <summary>
        /// Mirror of SetTargetLevel for the starting level: a manual value is recorded and other
        /// modes pass through untouched.
        /// </summary>
        public void SetStartingLevel(string feedback, float startingLevel, CalibrationMode calibrationMode)
        {
            if (calibrationMode == CalibrationMode.Manual)
            {
                var feedbackCalibrationSettings = default(FeedbackManualCalibrationSettings);
                feedbackManualCalibrationSettings.TryGetValue(feedback, out feedbackCalibrationSettings);
                feedbackCalibrationSettings.StartingLevel = startingLevel;
                feedbackManualCalibrationSettings[feedback] = feedbackCalibrationSettings;
            }

            realDevice.SetStartingLevel(feedback, startingLevel, calibrationMode);
        }

        /// <summary>
        /// Reads come from the real device rather than the cache, so they reflect whatever level
        /// the device is using now.
        /// </summary>
        public bool TryGetTargetLevel(string feedback, out float targetLevel)
        {
            return realDevice.TryGetTargetLevel(feedback, out targetLevel);
        }

        public bool TryGetStartingLevel(string feedback, out float startingLevel)
        {
            return realDevice.TryGetStartingLevel(feedback, out startingLevel);
        }

        /// <summary>
        /// Drops the whole cached entry, so a later channel-set recalibration treats this feedback
        /// as fully automatic.
        /// </summary>
        public void Recalibrate(string feedback, CalibrationMode calibrationMode)
        {
            feedbackManualCalibrationSettings.Remove(feedback);
            realDevice.Recalibrate(feedback, calibrationMode);
        }

        /// <summary>
        /// Clears only the starting level and keeps a manual target level; a feedback without an
        /// entry is simply forwarded.
        /// </summary>
        public void RecalibrateStartingLevel(string feedback, CalibrationMode calibrationMode)
        {
            FeedbackManualCalibrationSettings feedbackCalibrationSettings;
            if (feedbackManualCalibrationSettings.TryGetValue(feedback, out feedbackCalibrationSettings))
            {
                feedbackCalibrationSettings.StartingLevel = null;
                feedbackManualCalibrationSettings[feedback] = feedbackCalibrationSettings;
            }

            realDevice.RecalibrateStartingLevel(feedback, calibrationMode);
        }

        /// <summary>
        /// Clears only the target level and keeps a manual starting level.
        /// </summary>
        public void RecalibrateTargetLevel(string feedback, CalibrationMode calibrationMode)
        {
            FeedbackManualCalibrationSettings feedbackCalibrationSettings;
            if (feedbackManualCalibrationSettings.TryGetValue(feedback, out feedbackCalibrationSettings))
            {
                feedbackCalibrationSettings.TargetLevel = null;
                feedbackManualCalibrationSettings[feedback] = feedbackCalibrationSettings;
            }

            realDevice.RecalibrateTargetLevel(feedback, calibrationMode);
        }

        public void JoinStartingLevelLockGroup(string feedback)
        {
            realDevice.JoinStartingLevelLockGroup(feedback);
        }

        public void JoinTargetLevelLockGroup(string feedback)
        {
            realDevice.JoinTargetLevelLockGroup(feedback);
        }

        public void LeaveStartingLevelLockGroup(string feedback)
        {
            realDevice.LeaveStartingLevelLockGroup(feedback);
        }

        public void LeaveTargetLevelLockGroup(string feedback)
        {
            realDevice.LeaveTargetLevelLockGroup(feedback);
        }

        public void EnableAutoRecalibrate(string feedback)
        {
            realDevice.EnableAutoRecalibrate(feedback);
        }

        public void DisableAutoRecalibrate(string feedback)
        {
            realDevice.DisableAutoRecalibrate(feedback);
        }

        public IDataChannel GetDataChannel(string measurementId)
        {
            return realDevice.GetDataChannel(measurementId);
        }

        public TeldeTix.Data.ISpectralDataChannel GetSpectralDataChannel(string measurementId)
        {
            return realDevice.GetSpectralDataChannel(measurementId);
        }

        public IMeasurementRegistry MeasurementRegistry { get { return realDevice.MeasurementRegistry; } }

        public void TryRestart()
        {
            realDevice.TryRestart();
        }

        public void BeginConfigurationOptionsGroup()
        {
            realDevice.BeginConfigurationOptionsGroup();
        }

        public void EndConfigurationOptionsGroup()
        {
            realDevice.EndConfigurationOptionsGroup();
        }

        public void SetConfigurationOption(string optionName, string optionValue)
        {
            realDevice.SetConfigurationOption(optionName, optionValue);
        }

        public void ExecuteCommand(string commandName, IDictionary<string, string> commandArgs = null)
        {
            realDevice.ExecuteCommand(commandName, commandArgs);
        }

        public IDeviceStatusExtras StatusExtras { get { return realDevice.StatusExtras; } }

        /// <summary>
        /// Clears the cache only; levels already applied on the real device are left alone until
        /// the next recalibration.
        /// </summary>
        public void ResetManualCalibrationSettings()
        {
            feedbackManualCalibrationSettings.Clear();
        }

        /// <summary>
        /// Replays calibration for each channel in the set. Every feedback first joins both lock
        /// groups. Without cached manual levels, it uses the channel's own settings if present,
        /// otherwise full programmatic recalibration. With at least one manual level, that level is
        /// reapplied and the other one is recalibrated programmatically. A null set does nothing.
        /// </summary>
        public void Recalibrate(FeedbackChannelHandleSet feedbackChannelSet)
        {
            if (feedbackChannelSet == null)
                return;

            foreach (var fch in feedbackChannelSet)
            {
                // These calls go to realDevice directly, so replaying levels here never rewrites
                // the manual cache.
                realDevice.JoinStartingLevelLockGroup(fch.ClassName);
                realDevice.JoinTargetLevelLockGroup(fch.ClassName);

                FeedbackManualCalibrationSettings feedbackCalibrationSettings;
                if (!feedbackManualCalibrationSettings.TryGetValue(fch.ClassName, out feedbackCalibrationSettings) ||
                    (!feedbackCalibrationSettings.StartingLevel.HasValue && !feedbackCalibrationSettings.TargetLevel.HasValue)
                   )
                {
                    // 1. No manual calibration settings for this feedback, or
                    // 2. both starting and target level are automatic.
                    // Apply FVC overrides, and return to automatic calibration

                    if (fch.CalibrationSettings.HasValue)
                    {
                        // Applied in Programmatic mode, so even going through the wrapper would
                        // not record them as manual.
                        realDevice.SetStartingLevel(fch.ClassName, fch.CalibrationSettings.Value.StartingLevel, CalibrationMode.Programmatic);
                        realDevice.SetTargetLevel(fch.ClassName, fch.CalibrationSettings.Value.TargetLevel, CalibrationMode.Programmatic);
                    }
                    else
                    {
                        realDevice.Recalibrate(fch.ClassName, CalibrationMode.Programmatic);
                    }

                    continue;
                }

                // One is manual

                if (feedbackCalibrationSettings.StartingLevel.HasValue)
                {
                    // starting level is manual
                    realDevice.SetStartingLevel(fch.ClassName, feedbackCalibrationSettings.StartingLevel.Value, CalibrationMode.Manual);
                }
                else
                {
                   // starting level is automatic
                    realDevice.RecalibrateStartingLevel(fch.ClassName, CalibrationMode.Programmatic); 
                }

                // The target level is decided on its own, so a manual starting level can be paired
                // with an automatic target, and the reverse.
                if (feedbackCalibrationSettings.TargetLevel.HasValue)
                {
                    // target level is manual
                    realDevice.SetTargetLevel(fch.ClassName, feedbackCalibrationSettings.TargetLevel.Value, CalibrationMode.Manual);
                }
                else
                {
                    // target level is automatic
                    realDevice.RecalibrateTargetLevel(fch.ClassName, CalibrationMode.Programmatic);
                }
            }
        }
    }
}
