/*
 * Runs a paced-breathing test that steps a breathing animation through a series of pacing rates,
 * timing each one and starting a device session for it, then works out which rate gave the best
 * heart-rate response. InitPage resets state and creates the timer, LayoutPage calls SetSection to
 * build the text, the dialog and the pacer rate for the current step, and PassUpdate starts the
 * timer and session, watches for the timer to finish and evaluates results once they arrive.
 * PassOnGUIPage reads dialog buttons to advance currentRate or switch section, then sets
 * guiNeedsLayout so that the next layout rebuilds the step. In the clinical build it also drives a
 * spectral graph and three readout labels fed from device data channels.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PagePacer : PageBase
{
 	/// <summary>
 	/// Seconds per breath for the step in progress, converted by ActiveUser when the user counts in
 	/// breaths per minute. SetSection overwrites it for each rate, and PassUpdate passes it to the
 	/// session and compares results against it.
 	/// </summary>
 	private float currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(7.5f);	

    /// <summary>
    /// One dialog is reused for every prompt; each Init and Build replaces what it showed before.
    /// </summary>
    private DialogWindow dlg = new DialogWindow();
	
	private BreathingDemo breathingDemo = null;

	/// <summary>
	/// Chooses which branch SetSection, PassOnGUIPage and PassUpdate take; InitPage may switch it
	/// to OptimalRateAlreadyFound before the first layout.
	/// </summary>
	private Section section = Section.RateSeries;

	private string captionText;
	private Rect captionRect;
	private GUIStyle captionStyle;

    /// <summary>
    /// Captured in InitPage; used to show or hide graph elements and to open the results page.
    /// </summary>
    GraphLayoutImpl mGraphLayout;

	/// <summary>
	/// Current step of the rate series; the Count member marks the end of the series rather than a
	/// real rate.
	/// </summary>
	private Rate currentRate = Rate.Rate8;
	/// <summary>
	/// Length of each step in minutes, set to 2.0 in the clinical build and 1.5 otherwise.
	/// </summary>
	private float recordTime = 1.5f;
	/// <summary>
	/// Set once the step timer has finished, and cleared again whenever any dialog button is
	/// pressed; while it is set the breathing animation is not rendered and the timer is no longer
	/// polled.
	/// </summary>
	private bool testCompleted = false;	

    /// <summary>
    /// Holds whichever GameObject was created last in InitPage: the camera object in the clinical
    /// build, otherwise the timer object. CleanupPage destroys only this one.
    /// </summary>
    GameObject go;
	private Timer timer;
    /// <summary>
    /// Text for the three readouts under the spectral graph; PassUpdate refills them every frame in
    /// the clinical build, and PassOnGUIPage draws them.
    /// </summary>
    private string LFHFRatio = "";
    private TeldeTix.UnityEngine.GUIStyle LFHFRatioStyle = new TeldeTix.UnityEngine.GUIStyle();

    private string HRRange = "";
    private string LFHighestPeak = "";

    private bool isInitRate1Minute = false;
    /// <summary>
    /// Tri-state run flag: null until the first rate step is set up, false when a step is ready and
    /// PassUpdate should start its timer and session, true while that step is running.
    /// </summary>
    private bool? isInitRateSeries = null;

    protected HRSpectralGraph FFTGraph;

    private PageNav pageNav;

    /// <summary>
    /// Breath time picked from the received session results; it is also sent to the device and
    /// stored on ActiveUser.
    /// </summary>
    private float optimalSecondsPerBreath;

    private Rect FFTGraphRect;
    private Rect LFHFRatioRect;
    private Rect HRRangeRect;
    private Rect LFHighestPeakRect;

    /// <summary>
    /// In the clinical build, reserves space at the top of the main content for the spectral graph
    /// and three stacked readout labels, and pushes the text box down below them before the base
    /// layout runs.
    /// </summary>
    public override void LayoutAll(Rect _textBoxRect, Rect _mainContentRect, Rect _titleRect, float _textMargin)
    {
        //calculate size for the FFT graph
        if (isClinical)
        {
            float graphModifier = 2;//magic number found empirically through width/2 + 20%
                Vector2 fixedGraphSize = new Vector2(_textBoxRect.width / graphModifier, (_textBoxRect.width) / graphModifier);

            // Graph starts 20% of the square side below the content top and uses 90% of that side
            // as its height; for a 400-wide text box, side = 200, so y = top + 40 and height =
            // 180.
            FFTGraphRect = new Rect(_textBoxRect.x, _mainContentRect.y + (fixedGraphSize.x * 0.2f), _textBoxRect.width, 0.9f * fixedGraphSize.y);

            //setup the calc rect for the LFHF ratio.
            LFHFRatioStyle = new TeldeTix.UnityEngine.GUIStyle();
            LFHFRatioStyle.font = Calc.DefaultFontProvider.GetFont(18);
            LFHFRatioStyle.wordWrap = true;
            LFHFRatioStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1);
            LFHFRatioStyle.clipping = TextClipping.Overflow;
            LFHFRatioStyle.alignment = TextAnchor.LowerLeft;

            // Label height is measured with the longest placeholder text at the label width, plus
            // 2 pixels, and never less than 25.
            float width = _textBoxRect.width - FFTGraphMargin.x;
            float height = (LFHFRatioStyle.CalcHeight(new GUIContent("LF / Other: N/A"), width)) + 2;
            if (height < 25) height = 25;

            // The ratio label is converted to GUI coordinates and then shifted by its own height
            // and by the graph side. The peak and range labels are each stacked one label height
            // further in the same direction.
            LFHFRatioRect = Calc.RectToGUI(new Rect(_textBoxRect.x + FFTGraphMargin.x, _mainContentRect.y, width, height));
            LFHFRatioRect.y -= LFHFRatioRect.height;
            LFHFRatioRect.y -= fixedGraphSize.y;

            LFHighestPeakRect = LFHFRatioRect;
            LFHighestPeakRect.y -= LFHFRatioRect.height;
            HRRangeRect = LFHighestPeakRect;
            HRRangeRect.y -= LFHighestPeakRect.height;

            // Total height reserved above the text box: graph side plus three labels plus 5. With
            // a 200 side and 25-pixel labels, 200 + 75 + 5 = 280.
            float hud = fixedGraphSize.y + (height * 3) + 5;
            _textBoxRect.height = _mainContentRect.height - hud;
            _textBoxRect.y = _mainContentRect.y + hud;
        }

        // Runs with the text box already adjusted in the clinical build, so the base layout places
        // the text below the graph and labels.
        base.LayoutAll(_textBoxRect, _mainContentRect, _titleRect, _textMargin);
    }

    /// <summary>
    /// Inset applied on every side of the graph rect, and also the left offset of the readout
    /// labels.
    /// </summary>
    private static Vector2 FFTGraphMargin = new Vector2(20, 5);

    /// <summary>
    /// When set, the third readout shows a raw coherence value and the LF/Other ratio label is not
    /// drawn.
    /// </summary>
    private bool usingCoherence = false;

    private bool isBreathsPerMinute = false;
    private bool isClinical = false;
    /// <summary>
    /// Resets the series to its first rate, reads user and build settings, and creates the step
    /// timer. In the clinical build it also creates a camera that clears nothing and renders no
    /// layers, plus the spectral graph attached to it. Last, it asks the device to start sending
    /// measurement data.
    /// </summary>
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy _initBy)
	{
        section = Section.RateSeries;
        currentRate = Rate.Rate8;

        LFHFRatio = "";
        HRRange = "";
        LFHighestPeak = "";

        // Breaths-per-minute users get a different rate table in SetSection and are never offered
        // the extra slower-rate steps in PassUpdate.
        isBreathsPerMinute = ActiveUser.instance.IsBreathsPerMinute;

        isClinical = false;
        // isClinical stays false when no client instance exists.
        if (SVClient.instance != null)
        {
            isClinical = SVClient.instance.IsClinicalVersion;
        }

        usingCoherence = ActiveUser.instance.IsUsingCoherence();

        if (isClinical)
        {
            recordTime = 2.0f;
        }
        else
        {
            recordTime = 1.5f;
        }
        breathingDemo = BreathingDemo.Instance();
        mGraphLayout = graphLayout;
        this.pageNav = mGraphLayout.PageNav;

        // if optimal rate is already found offer the review instead of repeating the test
        if (ActiveUser.instance != null && ActiveUser.instance.GetUserFlag("OptimalRateFound") == 1)
        {
            // A stored user flag value of 1 makes the page open by asking whether to repeat the
            // test instead of starting it.
            section = Section.OptimalRateAlreadyFound;
        }

        // The Timer is added as a component, so it lives only as long as this GameObject does.
        go = new GameObject("Timer");
        go.AddComponent<Timer>();
        timer = go.GetComponent<Timer>();

        // Asks the base page to recompute its main image; SetSection later clears mainImage for
        // both sections.
        calcMainImage = true;

        if (isClinical)
        {
            //make the camera
            go = new GameObject("FFT Spectral Graph");
            go.AddComponent<Camera>();
            Camera c = go.GetComponent<Camera>();
            if (c != null)
            {
                c.clearFlags = CameraClearFlags.Nothing;
                c.cullingMask = 0;
            }

            //create and run the FFT Spectral Graph
            FFTGraph = HRSpectralGraph.Create(go, SVClient.instance.GenericDevice);
            // A fixed bar count keeps the graph at 20 bars however much data arrives.
            FFTGraph.FixedBarCount = 20;
            FFTGraph.Run(0f);
        }

        //request measurements to figure out the optimal breath length
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // Measurement data is only requested when the client is connected; CleanupPage turns
            // the requests off the same way.
            SVClient.instance.RequestMeasurementData(true);
        }

    }

    /// <summary>
    /// Called again whenever guiNeedsLayout is set, so each button press that changes currentRate
    /// or section leads back here and into SetSection for the new step.
    /// </summary>
    public override void LayoutPage ()
    {
        GraphLayoutImpl.instance.PageNav.LayoutAll(textBoxRect, mainContentRect, titleRect, textMargin);

        if (isClinical)
        {
            this.textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(20);
        }

		// The breathing demo gets the top 80% of the main content, sized to keep its own
		// proportions.
		Rect contentRect = Calc.RectToGUI(Calc.SizeRectInRect(mainContentRect, 1f, 0.8f,
			Calc.Align.TopCenter, new Vector2(0, 0), breathingDemo.GetOriginalProportions(), false));

		//part of the interface is the breathing demo in the top of the screen
		breathingDemo.SetRect(contentRect);

        //setup the main text
        this.titleText = "Your optimal breathing speed for heart rate " + TeldeTix.Project.Config.Current.SmoothnessWording;
        this.MainText = "Click next to continue";

        // Both navigation buttons are enabled here, but SetSection disables them again for both
        // the RateSeries and OptimalRateAlreadyFound sections.
        pageNav.nextButton.active = true;
        pageNav.prevButton.active = true;
        SetSection();

        if (isClinical)
        {
            // The graph is laid out inside FFTGraphRect after the margin is taken off each side.
            FFTGraph.Layout(new Rect(FFTGraphRect.x + FFTGraphMargin.x, FFTGraphRect.y + FFTGraphMargin.y, FFTGraphRect.width - (FFTGraphMargin.x * 2), FFTGraphRect.height - (FFTGraphMargin.y * 2)));
        }
    }

    /// <summary>
    /// Sets up the current step: pacer seconds, instruction text and the dialog for the end of the
    /// step, then restarts the breathing demo. For RateSeries steps the dialog is built but not
    /// shown; PassUpdate shows it when the timer runs out. Its text announces the rate of the
    /// following step.
    /// </summary>
    private void SetSection()
    {
        breathingDemo.SetBackgroundRender(false);

        string st;
        switch (this.section)
        {
            // Clinical users see every graph element; other users see only the heart-rate line,
            // pacer number and line, and HRV.
            case (Section.RateSeries):
                {
                    this.mainImage = null;

                    if (isClinical)
                    {
                        mGraphLayout.ShowAllElements(true);
                    }
                    else
                    {
                        mGraphLayout.ShowAllElements(false);
                        mGraphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
                        mGraphLayout.ShowElement(GraphLayoutBase.Graph.PacerNumber, true);
                        mGraphLayout.ShowElement(GraphLayoutBase.Graph.PacerLine, true);
                        mGraphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);
                    }

                    // totalTime is the number of remaining fixed steps times the step length.
                    // Breaths-per-minute users get one more step. Example for a non-clinical,
                    // seconds-per-breath user: 4 × 1.5 = 6 minutes.
                    if (this.currentRate == Rate.Rate8)
                    {
                        float totalTime = 4;
                        if (isBreathsPerMinute)
                        {
                            totalTime = totalTime + 1;
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(9.23f);
                        }
                        else
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(7.5f);
                        }
                        // For a clinical user the step length is 2.0, so this gives 4 × 2 = 8
                        // minutes (5 × 2 = 10 for breaths per minute).
                        totalTime = totalTime * recordTime;

                        if (isClinical)
                        {
                            // The format arguments are the total minutes {0} and the step minutes
                            // {1}; the rate text is joined into the format string before
                            // formatting.
                            textBoxText = String.Format("Let's work together to find your optimal breathing speed. This test will take {0} minutes.\n\nBreathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for {1} minutes.", totalTime, recordTime);
                        }
                        else
                        {
                            textBoxText = String.Format("Let's work together to find your optimal breathing speed.\n\nThis test will take {0} minutes.\n\nBreathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for {1} minutes.", totalTime, recordTime);
                        }

                        // The dialog quotes the rate of the next step (10 or 8.5), which matches
                        // what the Rate7 branch sets.
                        if (isBreathsPerMinute)
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Now take a few breaths at your normal, comfortable, speed.  If you have been feeling lightheaded at all you are probably hyperventilating (breathing too deeply) and need to breathe less deeply during this slow breathing.  Press OK when you are ready to begin the next breathing rate.\n\nThe pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(10) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        else
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Now take a few breaths at your normal, comfortable, speed.  If you have been feeling lightheaded at all you are probably hyperventilating (breathing too deeply) and need to breathe less deeply during this slow breathing.  Press OK when you are ready to begin the next breathing rate.\n\nThe pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(8.5f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        dlg.Build();
                        Debug.Log("Pacer set at " + currentBreathingTime.ToString() + " Rate: " + currentRate.ToString());
                    }
                    else if (currentRate == Rate.Rate7)
                    {

                        // Same pattern as the first step, with one fewer step remaining; here the
                        // format arguments are swapped, {0} for step minutes and {1} for minutes
                        // left.
                        float totalTime = 3;
                        if (isBreathsPerMinute)
                        {
                            totalTime = totalTime + 1;
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(10f);
                        }
                        else
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(8.5f);
                        }
                        totalTime = totalTime * recordTime;

                        textBoxText = String.Format("Breathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for {0} minutes.\n\nThere are {1} minutes left in this test.", recordTime, totalTime);

                        if (isBreathsPerMinute)
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Now take a few breaths at your normal, comfortable, speed.  If you are lightheaded at all breathe less deeply.  Press OK when you are ready to begin the next breathing rate.\n\nThe pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(10.91f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        else
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Now take a few breaths at your normal, comfortable, speed.  If you are lightheaded at all breathe less deeply.  Press OK when you are ready to begin the next breathing rate.\n\nThe pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(10f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        dlg.Build();
                        Debug.Log("Pacer set at " + currentBreathingTime.ToString() + " Rate: " + currentRate.ToString());
                    }
                    else if (currentRate == Rate.Rate6)
                    {

                        // Two fixed steps remain here; a non-clinical, seconds-per-breath user
                        // sees 2 × 1.5 = 3 minutes left.
                        float totalTime = 2;
                        if (isBreathsPerMinute)
                        {
                            totalTime = totalTime + 1;
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(10.91f);
                        }
                        else
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(10f);
                        }
                        totalTime = totalTime * recordTime;

                        textBoxText = String.Format("Breathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for {0} minutes.\n\nThere are {1} minutes left in this test.", recordTime, totalTime);

                        if (isBreathsPerMinute)
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Take a few breaths at your normal, comfortable, speed before pressing OK.  The pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(12f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        else
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Take a few breaths at your normal, comfortable, speed before pressing OK.  The pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(11f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        dlg.Build();
                        Debug.Log("Pacer set at " + currentBreathingTime.ToString() + " Rate: " + currentRate.ToString());
                    }
                    else if (currentRate == Rate.Rate55)
                    {

                        // Last fixed step before the adaptive steps; its dialog announces the rate
                        // used by Rate5.
                        float totalTime = 1;
                        if (isBreathsPerMinute)
                        {
                            totalTime = totalTime + 1;
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(12f);
                        }
                        else
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(11f);
                        }
                        totalTime = totalTime * recordTime;

                        textBoxText = String.Format("Breathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for {0} minutes.\n\nThere are {1} minutes left in this test.", recordTime, totalTime);

                        if (isBreathsPerMinute)
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Take a few breaths at your normal, comfortable, speed before pressing OK.  The pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(13.33f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        else
                        {
                            dlg.Init(mainContentRect, "Breath pacer", "Take a few breaths at your normal, comfortable, speed before pressing OK.  The pacer will now be set at " + ActiveUser.instance.GetBPMStringIfNeeded(12f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.", true, DialogWindow.Type.OK);
                        }
                        dlg.Build();
                        Debug.Log("Pacer set at " + currentBreathingTime.ToString() + " Rate: " + currentRate.ToString());
                    }
                    else if (currentRate == Rate.Rate5)
                    {
                        // From Rate5 on, no dialog is built here. Once the timer ends, PassUpdate
                        // requests results and builds its own dialog from them.
                        if (isBreathsPerMinute)
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(13.33f);
                        }
                        else
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(12f);
                        }

                        textBoxText = "Breathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.";
                        Debug.Log("Pacer set at " + currentBreathingTime.ToString() + " Rate: " + currentRate.ToString());
                    }
                    else if (currentRate == Rate.Rate46)
                    {
                        if (isBreathsPerMinute)
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(13f);
                        }
                        else
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(13f);
                        }

                        textBoxText = "Breathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.";
                        Debug.Log("Pacer set at " + currentBreathingTime.ToString() + " Rate: " + currentRate.ToString());
                    }
                    else if (currentRate == Rate.Rate43)
                    {
                        if (isBreathsPerMinute)
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(15f);
                        }
                        else
                        {
                            currentBreathingTime = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(14f);
                        }

                        textBoxText = "Breathe along with the animation or pacer bar set at " + ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for " + recordTime.ToString() + " minutes.";
  
                        Debug.Log("Pacer set at " + currentBreathingTime.ToString() + " Rate: " + currentRate.ToString());
                    }
                    else if (currentRate == Rate.Count)
                    {
                        // Count ends the series: the finish dialog is shown at once, and pressing
                        // OK opens the results page.
                        dlg.Init(mainContentRect, "Breath pacer", "We have finished determining your optimal breathing speed.  Press 'OK' to see the results.", true, DialogWindow.Type.OK);
                        dlg.Build();
                        dlg.ShowWindow(true);
                    }

                    // Navigation stays disabled for the whole series; only dialog buttons move the
                    // test forward.
                    pageNav.nextButton.active = false;
                    pageNav.prevButton.active = false;
                    this.MainText = "";

                    // Setting isInitRateSeries to false, either here or from a button press, tells
                    // PassUpdate to start the timer and session for the new step. It is done for
                    // every rate except Count.
                    if (currentRate != Rate.Count)
                    {
                        if (!isInitRateSeries.HasValue)
                        {
                            isInitRateSeries = false;
                        }
                        breathingDemo.Init(currentBreathingTime);
                    }
                    
                }
                break;
            // Asks whether to repeat: Yes restarts the series and No loads the earlier results.
            case (Section.OptimalRateAlreadyFound):
                {
                        this.mainImage = null;
                        st = String.Format("Would you like to determine your optimal breathing speed again?  Press NO to review your prior optimal breathing speed results.");
                        dlg.Init(mainContentRect, "Breath pacer", st, true, DialogWindow.Type.YesNo);
                        dlg.Build();
                        dlg.ShowWindow(true);

                        pageNav.nextButton.active = false;
                        pageNav.prevButton.active = false;
                        this.MainText = "";
                    
                }
                break;
            default:
                break;
        }
	}

	/// <summary>
	/// Draws the dialog and the breathing animation, then acts on the button pressed. Yes and OK
	/// move currentRate forward or change section, and No skips to results or ends the series. Each
	/// of these sets guiNeedsLayout, so the new state is built on the next layout.
	/// </summary>
	public override void PassOnGUIPage()
	{
        //render the main dialog box
		DialogWindow.ButtonType buttonType = dlg.GUIWindow();

		// render the breathing bubble
		if (buttonType != DialogWindow.ButtonType.Unknown)testCompleted = false;
		// testCompleted has just been cleared if any button was pressed, so the animation is drawn
		// again from the frame a step is accepted.
		if (section == Section.RateSeries && testCompleted == false)
		{
			breathingDemo.Render();
		}
        //User wants to repeat the optimal rate finder
		if (buttonType == DialogWindow.ButtonType.Yes)
		{
            // Yes here restarts the test from the current rate, which InitPage left at Rate8.
            if (section == Section.OptimalRateAlreadyFound)//taking the test over and skipping review
            {
				section = Section.RateSeries;
            }
            else if (section == Section.RateSeries)
			{
				// During the series, Yes answers the Rate5 prompt asking to try slower breathing;
				// it moves one step along the adaptive chain.
				this.isInitRate1Minute = false;
				this.isInitRateSeries = false;

				// Only these three rates are advanced by Yes; at any other rate currentRate stays
				// the same and only the layout is redone.
				if (currentRate == Rate.Rate55)
				{
					currentRate = Rate.Rate5;
				}
				else if (currentRate == Rate.Rate5)
				{
					currentRate = Rate.Rate46;
				}
				else if (currentRate == Rate.Rate46)
				{
					currentRate = Rate.Rate43;
				}
			}
            // Makes LayoutPage run again, which re-enters SetSection for the new section or rate.
            guiNeedsLayout = true;
		}

        //User wants to end the test early, either showing prior results or ends procedure. Currently this means skipping the review.
		else if (buttonType == DialogWindow.ButtonType.No)
		{
            // No at the repeat prompt requests the earlier results and waits in Review; PassUpdate
            // opens the results page once they arrive.
            if (section == Section.OptimalRateAlreadyFound)
            {
                textBoxText = "We are generating your optimal breathing speed results. \n\nPlease wait...";


                //request the data in the background
                ActiveUser.instance.RequestBreathRateInfo();

                section = Section.Review;
            }
            else if (section == Section.RateSeries)
			{
                Debug.Log("test is over voluntarily");
				// No during the series ends it early: Count makes the next layout show the finish
				// dialog.
				currentRate = Rate.Count;
                guiNeedsLayout = true;
            }
        }

        //Info dialog boxess and results where the user can continue through them when ready.
        else if (buttonType == DialogWindow.ButtonType.OK || buttonType == DialogWindow.ButtonType.Third)
        {

            // Clearing the run flags stops the timer polling until SetSection marks the new step
            // ready.
            this.isInitRate1Minute = false;
			this.isInitRateSeries = false;

			// OK moves one step along the full chain Rate8 → Rate7 → Rate6 → Rate55 → Rate5 →
			// Rate46 → Rate43; at Count it opens the results page as a new result rather than a
			// review.
			if (currentRate == Rate.Rate8)
			{
				currentRate = Rate.Rate7;
			}
			else if (currentRate == Rate.Rate7)
			{
				currentRate = Rate.Rate6;
			}
			else if (currentRate == Rate.Rate6)
			{
				currentRate = Rate.Rate55;
			}
			else if (currentRate == Rate.Rate55)
			{
				currentRate = Rate.Rate5;
			}
			else if (currentRate == Rate.Rate5)
			{
				currentRate = Rate.Rate46;
			}
			else if (currentRate == Rate.Rate46)
			{
				currentRate = Rate.Rate43;
			}
			else if (currentRate == Rate.Count)
			{
                PageOptimalBreathRate.isReview = false;

				mGraphLayout.PageNav.Open(PageNav.Page.OptimalBreathRate, PageNav.InitBy.Next);
            }
            
            // Also set for Count, even though the page is being switched.
            guiNeedsLayout = true;
        }


        //draw the values below the graph
        GUI.Label(HRRangeRect, HRRange, LFHFRatioStyle.Internal);
        // The three readouts are drawn every GUI pass; outside the clinical build their strings
        // are empty, so nothing appears.
        GUI.Label(LFHighestPeakRect, LFHighestPeak, LFHFRatioStyle.Internal);
        if (!usingCoherence)
        {
            GUI.Label(LFHFRatioRect, LFHFRatio, LFHFRatioStyle.Internal);
        }
    }

    /// <summary>
    /// Each frame it refreshes the clinical readouts, starts a pending step, handles result arrival
    /// in the Review and RateSeries sections, and polls the step timer. In the clinical build it
    /// also restarts the spectral graph if it has stopped.
    /// </summary>
    public override void PassUpdate()
    {
        if (isClinical)
        {
            //update the LFHF Ratio based off of the data channel
            if (SVClient.instance != null &&
                SVClient.instance.IsConnected())
            {
                // Three device channels are read in turn; the null check applies only to the first
                // one.
                TeldeTix.Data.IDataChannel d = SVClient.instance.GenericDevice.GetDataChannel("WDHRVLFPABS");
                if (d != null)
                {
                    if (d.Value.IsSet)
                    {
                        // Values are shown to two decimals, for example 1.2345 becomes "LF /
                        // Other: 1.23".
                        LFHFRatio = String.Format("LF / Other: {0:0.00}", d.Value.Get(0));
                    }
                    else
                    {
                        LFHFRatio = "LF / Other: N/A";
                    }

                    d = SVClient.instance.GenericDevice.GetDataChannel("WDHRR");
                    if (d.Value.IsSet)
                    {
                        HRRange = String.Format("HR Max-Min: {0:0.0} bpm", d.Value.Get(0));
                    }
                    else
                    {
                        HRRange = "HR Max-Min: N/A";
                    }

                    d = SVClient.instance.GenericDevice.GetDataChannel("WDZ42");
                    if (d.Value.IsSet)
                    {
                        if (usingCoherence)
                        {
                            LFHighestPeak = String.Format("Raw Coherence Value: {0:0.00}", d.Value.Get(0));
                        }
                        else
                        {
                            // The channel value is scaled to a percent, so 0.345 is shown as
                            // "Highest LF Peak Power: 34.5%".
                            LFHighestPeak = String.Format("Highest LF Peak Power: {0:0.0}%", d.Value.Get(0) * 100);
                        }
                    }
                    else
                    {
                        if (usingCoherence)
                        {
                            LFHighestPeak = "Raw Coherence Value: N/A";
                        }
                        else
                        {
                            LFHighestPeak = "Highest LF Peak Power: N/A";
                        }
                    }

                }
            }
        }

        // Runs once per step: when isInitRateSeries is false, this starts the timer and, if
        // connected, a device session at the step's breath time, then sets the flag to true.
        if (section == Section.RateSeries && isInitRateSeries.HasValue && isInitRateSeries == false)
		{
			// The timer is resumed first and paused again after Go when the page is disabled, so a
			// hidden page starts the step paused; the Enabled setter resumes it later.
			if (Enabled == true)
			{
				timer.Resume();
			}
			// Duration in seconds is the step minutes × 60 divided by the client time scale; 1.5
			// minutes gives 90 / TIME_SCALE.
			timer.Init(recordTime * 60f / SVClient.TIME_SCALE);
			timer.Go();
			if (Enabled == false)
			{
				timer.Pause();
			}

			if (SVClient.instance != null && SVClient.instance.IsConnected())
			{
                SVClient.instance.SetBreathTime(this.currentBreathingTime, false);
				SVClient.instance.SVSetBreathPercent(0f);
                SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "OptimalBreathing");
                Debug.Log("starting session " + this.currentBreathingTime.ToString());
                SVClient.instance.SVSessionStart();
			}

			isInitRateSeries = true;
		}

        //If the technique test had already been performed before we get the results after user clicks No.
        else if (section == Section.Review && ActiveUser.instance.IsBreathRateInfoReceived())
        {
            // The results page is opened in review mode for earlier results.
            PageOptimalBreathRate.isReview = true;
            mGraphLayout.PageNav.Open(PageNav.Page.OptimalBreathRate, PageNav.InitBy.Next);
        }

        //If the technique test just ended we calculated the results and determine if the user needs another run at a more optimal rate or is done.
        else if (section == Section.RateSeries && ActiveUser.instance.IsBreathRateInfoReceived() && ActiveUser.instance.breathSessionInfoArray != null && ActiveUser.instance.breathSessionInfoArray.Count > 0)
        {
            // Picks the best result in order: an entry replaces the current best only if its value
            // (HR range for clinical, HRV otherwise) is at least the best so far, its breath time
            // is no longer than the current step's, and its breath time is at least the best time
            // so far. Example with a current time of 10: (7.5 s, 40) then (8.5 s, 50) then (10 s,
            // 45) gives 8.5 s, because 45 < 50.
            float maxHrRangeFound = 0;
            optimalSecondsPerBreath = 0;

            foreach (ActiveUser.BreathSessionInfo breathSessinInfo in ActiveUser.instance.breathSessionInfoArray)
            {
                if (isClinical)
                {
                    if (breathSessinInfo.hrrange >= maxHrRangeFound &&
                        breathSessinInfo.secondsPerBreath <= currentBreathingTime &&
                        breathSessinInfo.secondsPerBreath >= optimalSecondsPerBreath)
                    {
                        maxHrRangeFound = breathSessinInfo.hrrange;
                        optimalSecondsPerBreath = breathSessinInfo.secondsPerBreath;
                    }
                }
                else
                {
                    if (breathSessinInfo.hrv >= maxHrRangeFound &&
                        breathSessinInfo.secondsPerBreath <= currentBreathingTime &&
                        breathSessinInfo.secondsPerBreath >= optimalSecondsPerBreath)
                    {
                        maxHrRangeFound = breathSessinInfo.hrv;
                        optimalSecondsPerBreath = breathSessinInfo.secondsPerBreath;
                    }
                }
            }
            // The chosen breath time is sent to the device and stored on the user whether or not
            // the test continues.
            SVClient.instance.SetBreathTime(optimalSecondsPerBreath, true);

            ActiveUser.instance.OptimalBreathTime = this.optimalSecondsPerBreath;

            // The current rate counts as optimal when the best result is its own breath time,
            // within float tolerance.
            bool isOptimal = Mathf.Approximately(optimalSecondsPerBreath, currentBreathingTime);
            Debug.Log("checking optimal for rate: " + currentRate.ToString() + " is optimal: " + isOptimal.ToString());
            // Only seconds-per-breath users whose latest step was best, and who are not already at
            // Rate43, get another step; all other cases end the series.
            if (!isBreathsPerMinute &&
                isOptimal && currentRate != Rate.Rate43)
            {
                Debug.Log("is test over? " + currentRate.ToString());
                //if we are set to 5 then we recommend slower breathing to see if we can stay in that range or go slower
                if (currentRate == Rate.Rate5)
                {
                    // At Rate5 the user is asked whether to go on: Yes moves to Rate46 in
                    // PassOnGUIPage, and No ends the series.
                    dlg.Init(mainContentRect, "Breath pacer", ActiveUser.instance.GetBPMStringIfNeeded(currentBreathingTime) + " " + ActiveUser.instance.SecondsPerBreathLabel + " is your optimal breathing speed so far, but may indicate a longer breath is even more optimal.  Would you like to continue and check even slower breathing?", true, DialogWindow.Type.YesNo);
                }
                else
                {
                    Debug.Log("test isn't over");
                    // The next step is announced as one second per breath longer than the current
                    // one; OK then moves currentRate along the chain.
                    float nextTestLength = ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(this.currentBreathingTime + 1);
                    dlg.Init(mainContentRect, "Breath pacer", "Take a few breaths at your normal, comfortable, speed before pressing OK.  We will now breathe at " + ActiveUser.instance.GetBPMStringIfNeeded(nextTestLength) + " " + ActiveUser.instance.SecondsPerBreathLabel + ".", true, DialogWindow.Type.OK);
                }
                dlg.Build();
                dlg.ShowWindow(true);
            }
            else
            {
                // Count plus a new layout makes SetSection show the finish dialog.
                Debug.Log("test is over");
                currentRate = Rate.Count;
                guiNeedsLayout = true;
            }
        }

        // Polls the timer only while a step is running and not yet finished, and pushes the
        // seconds left to the graph layout.
        if (isInitRate1Minute == true || (isInitRateSeries.HasValue && isInitRateSeries == true))
		{
			if (testCompleted == false)
			{

                GraphLayoutImpl.instance.SetSessionTimeRemain(timer.GetSecondsRemain());
                if (timer.IsFinished() == true)
				{
                    Debug.Log("timer finished");
                    testCompleted = true;
                    bool showPopups = true;

					if (section == Section.RateSeries)
					{
						if (SVClient.instance != null && SVClient.instance.IsConnected())
						{
                            Debug.Log("stopping session");
							SVClient.instance.SVSessionStop();
						}

                        // The adaptive rates do not show the pre-built dialog when the timer ends.
                        // They request the session results instead, and the dialog is built once
                        // the results have been checked.
                        if (currentRate == Rate.Rate5 || currentRate == Rate.Rate46 || currentRate == Rate.Rate43)
                        {
                            showPopups = false;

                            Debug.Log("Requesting the breath series info...");
                            textBoxText = "We are determining your optimal breathing speed. \n\n Please wait...";

                            //request the data in the background
                            ActiveUser.instance.RequestBreathRateInfo();
                        }
                    }
                    // For Rate8 through Rate55 this shows the dialog SetSection built, which
                    // announces the next rate.
                    if (showPopups)
                    {
    					dlg.ShowWindow(true);
                    }
				}
			}
		}

        // Restarts the spectral graph if it has stopped running.
        if (isClinical && !FFTGraph.IsRunning)
        {
            FFTGraph.Run(0f);
        }
	}

	/// <summary>
	/// Next only does anything during the rate series, where it just asks for a new layout.
	/// </summary>
	public override bool NavNext()
	{
        if (section != Section.RateSeries)
        {
            return false;
        }

        guiNeedsLayout = true;
        return true;
	}

    public override bool NavPrev()
	{
		return false;
	}
	

	/// <summary>
	/// Destroys the spectral graph and the GameObject held in go, stops any running session, clears
	/// the remaining-time display and stops the measurement requests.
	/// </summary>
	public override void CleanupPage()
	{
        base.CleanupPage();

        //cleanup the fft spectral graph
        GameObject.Destroy(FFTGraph);
        GameObject.Destroy(go);

        if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
            SVClient.instance.SVSessionStop();
        }

        GraphLayoutImpl.instance.SetSessionTimeRemain(0);

        //stop full measurement requests 
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.RequestMeasurementData(false);
        }
    }

    /// <summary>
    /// Passes the new state to the spectral graph in the clinical build. It also pauses or resumes
    /// the step timer on a real change, as long as a step is running and not yet finished.
    /// </summary>
    public override bool Enabled
    {
        get
        {
            return base.Enabled;
        }
        set
        {
            bool previous = base.Enabled;
            base.Enabled = value;

            if (isClinical)
            {
                FFTGraph.GUIEnabled = value;
            }

            // Setting the same value twice does nothing to the timer, so pauses and resumes are
            // not repeated.
            if (Enabled != previous)
            {
                if (isInitRate1Minute == true || (isInitRateSeries.HasValue && isInitRateSeries == true))
                {
                    if (!testCompleted && !timer.IsFinished())
                    {
                        if (!Enabled)
                        {
                            timer.Pause();
                        }
                        else
                        {
                            timer.Resume();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Steps of the rate series in the order the dialogs advance them; Count is the end state and
    /// is not a real rate.
    /// </summary>
    enum Rate
	{
		Rate8,
		Rate75,
		Rate7,
		Rate6,
		Rate55,
		Rate5,
		Rate46,
		Rate43,
		Count,
	}

    /// <summary>
    /// Page modes: running the series, asking whether to repeat an earlier result, and waiting for
    /// earlier results to load.
    /// </summary>
    public enum Section
    {
        RateSeries,
        OptimalRateAlreadyFound,
        Review,
    }
}
