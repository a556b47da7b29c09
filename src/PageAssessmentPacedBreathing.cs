/*
 * Runs a custom workshop page that steps the breath pacer through a list of breath times, each
 * held for an equal share of the page time, while showing a breathing animation and a
 * remaining-time label. InitPage hides navigation and the bottom graphs, saves their earlier state
 * and listens for CustomWorkshops page content. SetCurrentPage accepts only assessment paced
 * breathing pages that have matching custom settings, then InitCurrentPage pushes the pacer mode,
 * starts a segment stopwatch and starts the demo. PassUpdate moves to the next breath time
 * whenever a segment runs out and pops the pacer mode after the last one. The Enabled setter
 * pauses or resumes the stopwatch and demo together, and CleanupPage restores the saved state.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using TeldeTix;
using TeldeTix.UnityEngine;
using TeldeTix.Diagnostics;


public sealed class PageAssessmentPacedBreathing : PageBase
{
    /// <summary>
    /// Shown, centred in the content area, until a workshop page has been loaded.
    /// </summary>
    private readonly GUIContent loadingTextContent = new GUIContent("loading, please wait...");
    private readonly TeldeTix.UnityEngine.GUIStyle loadingTextStyle = new TeldeTix.UnityEngine.GUIStyle();
    private const int DefaultFontSize = 18;
    /// <summary>
    /// False until InitCurrentPage runs; it switches both LayoutPage and PassOnGUIPage between the
    /// loading label and the breathing demo.
    /// </summary>
    private bool pageLoaded;
    private Rect loadingRect;

    /// <summary>
    /// Holds the accepted page with its own BreathTimes array, and the custom settings entry whose
    /// PageNumber matched it.
    /// </summary>
    private CustomWorkshops.Page currentPage;
    private CustomWorkshops.PageSettings currentPageCustomSettings;

    /// <summary>
    /// Graph state captured in InitPage and written back in CleanupPage.
    /// </summary>
    private bool bottomGraphsWereShownBefore;
    private bool bottomGraphsManagerWasUsedBefore;

    private BreathingDemo breathingDemo;

    /// <summary>
    /// Index into currentPage.BreathTimes for the segment now running.
    /// </summary>
    private int currentBreathTimeIndex;
    /// <summary>
    /// Non-null only while timed segments remain, and only then is a pacer mode pushed; both pop
    /// sites rely on this pairing.
    /// </summary>
    private StopWatch segmentStopWatch;
    private float numSecondsPerSegment;
    /// <summary>
    /// NaN until the first label update; used to throttle label refreshes.
    /// </summary>
    private float segmentStopWatchLastTime = float.NaN;

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
	{
        pageLoaded = false;

        loadingTextStyle.font = Calc.DefaultFontProvider.GetFont(DefaultFontSize);
        loadingTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);  // 63/255
        loadingTextStyle.clipping = TextClipping.Overflow;
        loadingTextStyle.alignment = TextAnchor.MiddleLeft;
        loadingTextStyle.wordWrap = true;

        CustomWorkshops.Instance.OnPageContent += SetCurrentPage;

        // Navigation is hidden while waiting for content, and the status alert is suppressed until
        // a page loads.
        GraphLayoutImpl.instance.PageNav.prevButton.active = false;
        GraphLayoutImpl.instance.PageNav.NextPageButtonShown = false;

        GraphLayoutImpl.instance.AllowStatusAlert = false; // breath pacer message is ignored (potentially avoid confusion with the following page)

        // bottom graphs are not shown initially

        bottomGraphsWereShownBefore = GraphLayoutImpl.instance.BottomGraphsShown;
        bottomGraphsManagerWasUsedBefore = GraphLayoutImpl.instance.UseBottomGraphsManager;

        // Bottom graphs are hidden while loading, with their toggle button removed until a page
        // arrives.
        GraphLayoutImpl.instance.UseBottomGraphsManager = true; // use "GraphLayoutImpl.instance.BottomGraphsShown" instead of "PlayerPrefs.GetInt('ShowMiniGraphs')"
        GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = false;
        GraphLayoutImpl.instance.BottomGraphsShown = false;

        GraphLayoutImpl.instance.UserChangedBottomGraphsVisibility += OnBottomGraphsVisibilityChanged;

        // If a page is already available, it is applied at once; otherwise the page waits for
        // OnPageContent to call SetCurrentPage.
        switch (CustomWorkshops.Instance.CurrentState)
        {
            case CustomWorkshops.State.ReceivedPage:
            case CustomWorkshops.State.Working:
                SetCurrentPage(CustomWorkshops.Instance.GetCurrentPage());
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Saves the user's choice as 1 or 0 under a preference key; InitCurrentPage reads that key
    /// back with a default of 1, so graphs are shown when no choice has been saved yet.
    /// </summary>
    private void OnBottomGraphsVisibilityChanged()
    {
        // remember bottom graphs visibility (across workshops and application instances)

        PlayerPrefs.SetInt("CustomWorkshops.BottomGraphs.Shown", GraphLayoutImpl.instance.BottomGraphsShown ? 1 : 0);
        PlayerPrefs.Save();
    }

	public override void CleanupPage()
	{
        pageLoaded = false;

        // The pacer mode is popped only when a stopwatch exists, matching the push in
        // InitCurrentPage; after the last segment PassUpdate has already popped it and cleared the
        // stopwatch.
        if (segmentStopWatch != null)
        {
            SVClient.instance.PopPreviousBreathPacerMode();
        }

        segmentStopWatch = null;

        if (breathingDemo != null)
        {
            breathingDemo.Pause();
        }

        breathingDemo = null;

        // With the stopwatch cleared, this sets the remaining-time value to -1.
        UpdateRemainingTimeLabel(force: false);

        if (CustomWorkshops.IsAlive)
        {
            CustomWorkshops.Instance.OnPageContent -= SetCurrentPage;
        }

        GraphLayoutImpl.instance.UserChangedBottomGraphsVisibility -= OnBottomGraphsVisibilityChanged;
        
        // restore previous bottom graphs state (preference)

        GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = false;
        // The toggle button is removed and the graph state saved in InitPage is restored.
        GraphLayoutImpl.instance.BottomGraphsShown = bottomGraphsWereShownBefore;
        GraphLayoutImpl.instance.UseBottomGraphsManager = bottomGraphsManagerWasUsedBefore;
    }

	public override void PassOnGUIPage()
	{
		if (!pageLoaded)
		{
            GUI.Label(loadingRect, loadingTextContent, loadingTextStyle.Internal);
			return;
		}

        if (breathingDemo != null)
        {
            breathingDemo.Render();
        }
    }

    /// <summary>
    /// While loading, only the label rectangle is computed. Once loaded, the demo gets the full
    /// content width and 80% of its height, top-centred and held to the demo's own proportions.
    /// </summary>
    public override void LayoutPage()
    {
        if (!pageLoaded)
        {
            Rect rect = Calc.RectToGUI(mainContentRect);

            loadingRect.size = loadingTextStyle.CalcSize(loadingTextContent);
            loadingRect = Calc.AlignRectInRect(loadingRect, rect, Calc.Align.CenterCenter);

            return;
        }

        if (breathingDemo != null)
        {
            Rect rect = Calc.RectToGUI(
                Calc.SizeRectInRect(
                    mainContentRect,
                    percentWidth: 1f, // NOTE: 'Calc.SizeRectInRect' is better at resizing to a rectangle with the same proportions as the initial rectangle of the object being resized
                    percentHeight: 0.8f,
                    Calc.Align.TopCenter,
                    Vector2.zero,
                    ratio: breathingDemo.GetOriginalProportions(),
                    guiRect: false
                )
            );

            breathingDemo.SetRect(rect);
        }
    }

    /// <summary>
    /// Ignores pages of any other kind and pages with no settings entry whose PageNumber matches;
    /// the first matching entry wins, and an ignored page leaves the current state unchanged.
    /// </summary>
    private void SetCurrentPage(CustomWorkshops.Page page)
    {
        if (!CustomWorkshops.IsAssessmentPacedBreathingPage(page))
        {
            return;
        }

        List<CustomWorkshops.PageSettings> customSettings = CustomWorkshops.Instance.GetCustomSettings();

        bool pageWasFound = false;

        for (int i = 0; i < customSettings.Count; i++)
        {
            if (customSettings[i].PageNumber == page.PageNumber)
            {
                pageWasFound = true;
                currentPageCustomSettings = customSettings[i];
                break;
            }
        }

        if (pageWasFound)
        {
            currentPage = page;

            if (page.BreathTimes != null)
            {
                // Gives currentPage a separate array holding the same breath times.
                currentPage.BreathTimes = new float[page.BreathTimes.Length];

                Array.Copy(page.BreathTimes, currentPage.BreathTimes, page.BreathTimes.Length); // just in case
            }

            InitCurrentPage();
        }
    }

    private static string BreathPacerRateUnitsString
    {
        get
        {
            // The unit label follows the user's rate preference, so the same stored value is shown
            // as breaths per minute or as seconds per breath.
            return ActiveUser.instance.IsBreathsPerMinute ? "breaths / min." : "sec. / breath";
        }
    }

    /// <summary>
    /// Converts seconds per breath through GetBPMIfNeeded only when the user prefers breaths per
    /// minute. The "0.#" format keeps at most one decimal, so 10 gives "10" and 12.5 gives "12.5".
    /// </summary>
    private static string BreathPacerRateValueString(float spb)
    {
        // assume a regular breath pacer

        float displayValue = ActiveUser.instance.IsBreathsPerMinute ? ActiveUser.instance.GetBPMIfNeeded(spb) : spb;

        return $"{displayValue:0.#}";
    }

    private void InitCurrentPage()
    {
        // notify ui

        CustomWorkshops.Instance.ConfirmCurrentPageLoaded();

        // A stopwatch left over from an earlier page means its pushed pacer mode is still active,
        // so it is popped before a new one can be pushed.
        if (segmentStopWatch != null)
        {
            SVClient.instance.PopPreviousBreathPacerMode();
        }

        pageLoaded = true;
        guiNeedsLayout = true;

        titleText = currentPage.Name;

        textBoxText = currentPage.LeftText + "\n";

        // prepare view

        GraphLayoutImpl.instance.PageNav.PrevPageButtonShown = false;
        GraphLayoutImpl.instance.PageNav.NextPageButtonShown = false;

        GraphLayoutImpl.instance.AllowStatusAlert = true;

        // bring back bottom graphs (as per user preference)

        GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = true;
        GraphLayoutImpl.instance.BottomGraphsShown = PlayerPrefs.GetInt("CustomWorkshops.BottomGraphs.Shown", 1) != 0;

        GraphLayoutImpl.instance.LayoutAll();

        // prepare state

        breathingDemo = BreathingDemo.Instance();

        currentBreathTimeIndex = 0;
        segmentStopWatch = null;
        numSecondsPerSegment = 0f;
        segmentStopWatchLastTime = float.NaN;

        if (currentPage.BreathTimes != null)
        {
            // PageTime from the custom settings takes precedence over the page's Timer. If both
            // are null, the value defaults to 0, no stopwatch is made and the preferred pacer is
            // used instead.
            float? pageTime = currentPageCustomSettings.PageTime ?? currentPage.Timer;

            if (!float.IsNaN(pageTime.GetValueOrDefault()))
            {
                // Each breath time gets an equal share: a 120-second page with 4 breath times
                // gives 30 seconds per segment. The stopwatch is started with -30; PassUpdate
                // treats a negative Time as a segment still running, and the label shows -Time as
                // the seconds remaining.
                numSecondsPerSegment = pageTime.GetValueOrDefault() / currentPage.BreathTimes.Length;

                if (numSecondsPerSegment > 0f)
                {
                    segmentStopWatch = new StopWatch();
                    segmentStopWatch.Start(-numSecondsPerSegment);

                    // A page loaded while disabled starts with its stopwatch paused; the Enabled
                    // setter resumes it later.
                    if (!base.Enabled)
                    {
                        segmentStopWatch.Pause();
                    }

                    // just in case the next 'UpdateRemainingTimeLabel' is a no-op
                    segmentStopWatchLastTime = segmentStopWatch.Time;
                }
            }
        }

        if (segmentStopWatch != null)
        {
            // The first breath time is applied through a temporary regular pacer, after saving the
            // current mode; later segments change it with SetBreathTime instead.
            SVClient.instance.PushCurrentBreathPacerMode();

            // visual cue is important, but immediate breath compliance is preferable; therefore, if compliance is adverse at first, more elaborate animations can be used

            ActiveUser.instance.UseRegularPacerTemporarily(currentPage.BreathTimes[currentBreathTimeIndex], force: true);

            if (breathingDemo != null)
            {
                breathingDemo.Init(
                    secondsPerBreath: currentPage.BreathTimes[currentBreathTimeIndex]
                );
            }

            // The first comment opens a subsession named after the page, and the rate comment is
            // added to it without opening another.
            SVClient.instance.SVSessionComment(currentPage.Name, startSubsession: true);

            string breathPacerRate = $"{BreathPacerRateValueString(currentPage.BreathTimes[currentBreathTimeIndex])} {BreathPacerRateUnitsString}";

            SVClient.instance.SVSessionComment(breathPacerRate, startSubsession: false);

            // Shown as the title, for example "Name\n10 sec. / breath"; with an empty or null
            // name, only the rate is shown.
            string breathPacerUserMessage = currentPage.Name ?? "";

            if (breathPacerUserMessage.Length != 0)
            {
                breathPacerUserMessage += "\n";
            }

            breathPacerUserMessage += breathPacerRate;

            titleText = breathPacerUserMessage;
        }
        else
        {
            // Without timed segments the user's preferred pacer drives the demo, and no pacer mode
            // is pushed.
            ActiveUser.instance.UsePreferredPacer();

            if (breathingDemo != null)
            {
                breathingDemo.Init(secondsPerBreath: ActiveUser.instance.GetSecondsPerBreath());
            }
        }

        if (breathingDemo != null)
        {
            breathingDemo.SetBackgroundRender(false); // may be useful when "grabbing at pixels" (e.g.: for screenshots)

            if (base.Enabled)
            {
                breathingDemo.Play();
            }
            else
            {
                breathingDemo.Pause();
            }
        }

        // Forced so the label shows the full segment length at once, or -1 when there is no
        // stopwatch.
        UpdateRemainingTimeLabel(force: true);
    }

    /// <summary>
    /// Unless forced, the label refreshes only after the stopwatch has moved at least 0.25 s since
    /// the last refresh: going from -30 to -29.9 skips the update, while reaching -29.75 refreshes
    /// it.
    /// </summary>
    private void UpdateRemainingTimeLabel(bool force = false)
    {
        if (segmentStopWatch != null)
        {
            if (force || (segmentStopWatch.Time - segmentStopWatchLastTime >= 0.25f))
            {
                segmentStopWatchLastTime = segmentStopWatch.Time; 

                GraphLayoutImpl.instance.SetSessionTimeRemain(-segmentStopWatch.Time);
            }
        }
        else
        {
            GraphLayoutImpl.instance.SetSessionTimeRemain(-1f);
        }
    }

    /// <summary>
    /// Runs each update: while the segment's Time is negative it only refreshes the label. Once
    /// Time reaches zero it advances one breath time, restarts the stopwatch and updates the pacer,
    /// demo, session comment and title.
    /// </summary>
    public override void PassUpdate()
    {
        if (segmentStopWatch != null)
        {
            if (segmentStopWatch.Time < 0f)
            {
                UpdateRemainingTimeLabel(force: false);
                return;
            }

            // With 4 breath times, index 0 is applied in InitCurrentPage, indices 1 to 3 are
            // applied here, and reaching 4 ends the sequence.
            ++currentBreathTimeIndex;

            // After the last segment the stopwatch is dropped, which clears the label and stops
            // any further stepping. The pacer mode is popped here, because cleanup only pops it
            // when the stopwatch is non-null.
            if (currentBreathTimeIndex == currentPage.BreathTimes.Length)
            {
                SVClient.instance.PopPreviousBreathPacerMode();

                segmentStopWatch = null; // stop further processing

                UpdateRemainingTimeLabel(force: false);

                return;
            }

            // Each later segment restarts with the same length, stays paused if the page is
            // disabled, and sets the new breath time without saving it.
            segmentStopWatch.Start(-numSecondsPerSegment);

            if (!base.Enabled)
            {
                segmentStopWatch.Pause();
            }

            SVClient.instance.SetBreathTime(currentPage.BreathTimes[currentBreathTimeIndex], save: false);

            segmentStopWatchLastTime = segmentStopWatch.Time; // not necessary

            UpdateRemainingTimeLabel(force: true);

            if (breathingDemo != null)
            {
                breathingDemo.Init(
                    secondsPerBreath: currentPage.BreathTimes[currentBreathTimeIndex]
                );

                if (base.Enabled)
                {
                    breathingDemo.Play();
                }
                else
                {
                    breathingDemo.Pause();
                }
            }

            string breathPacerRate = $"{BreathPacerRateValueString(currentPage.BreathTimes[currentBreathTimeIndex])} {BreathPacerRateUnitsString}";

            SVClient.instance.SVSessionComment(breathPacerRate, startSubsession: false);

            string breathPacerUserMessage = currentPage.Name ?? "";

            if (breathPacerUserMessage.Length != 0)
            {
                breathPacerUserMessage += "\n";
            }

            breathPacerUserMessage += breathPacerRate;

            titleText = breathPacerUserMessage;
        }
    }

    public override bool Enabled
    {
        get
        {
            return base.Enabled;
        }
        // Acts only when the value actually changes, so repeated sets with the same value never
        // pause or resume twice; the stopwatch and demo follow the new state together.
        set
        {
            bool wasEnabled = base.Enabled;

            base.Enabled = value;

            if (base.Enabled != wasEnabled)
            {
                if (segmentStopWatch != null)
                {
                    if (base.Enabled)
                    {
                        segmentStopWatch.Resume();
                    }
                    else
                    {
                        segmentStopWatch.Pause();
                    }
                }

                if (breathingDemo != null)
                {
                    if (base.Enabled)
                    {
                        breathingDemo.Play();
                    }
                    else
                    {
                        breathingDemo.Pause();
                    }
                }
            }
        }
    }
}
