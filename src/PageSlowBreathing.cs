/*
 * Runs a guided exercise that steps the breathing pacer through breath lengths. Each time the user
 * says the last length did not feel too slow, it moves to a longer one, and it stores the length
 * reached as the optimal breath time. Setting CurrentSection only marks a change. LayoutPage
 * applies that change through SetSection, which sets texts, the pacer and the server breath time,
 * then starts a timed section or opens a dialog. PassOnGUIPage draws the demo, reads dialog
 * answers and the timer, picks the next section and asks for a layout so the change takes effect.
 */
using System;
using UnityEngine;

public class PageSlowBreathing : PageBase
{
    private BreathingDemo breathingDemo = BreathingDemo.Instance();
    private DialogWindow questionDlg;
    /// <summary>
    /// Length of each timed pacer section: 120 seconds divided by SVClient.TIME_SCALE, so with a
    /// scale of 1 it is the two minutes the texts state.
    /// </summary>
    private float timePerSection = 120f / SVClient.TIME_SCALE;
    /// <summary>
    /// Breath lengths in seconds, from shortest to longest, indexed by currentSpeedIndex. Pacer12
    /// is at 0 (5 s), Pacer11 at 1 (5.5 s), Pacer10 at 2 (6 s), Pacer9 at 3 (6.5 s) and Pacer8 at 4
    /// (7.5 s).
    /// </summary>
    private float[] speed = {5f, 5.5f, 6f, 6.5f, 7.5f};
    /// <summary>
    /// Starts at 2, the 6-second entry used by Pacer10, which is the first timed section.
    /// </summary>
    private int currentSpeedIndex = 2;

    PushButton comfortableButton = new PushButton();

    public enum Section
    {
        Unknown,
        Instructions,
        Pacer10,
        Pacer9,
        Pacer12,
        Pacer8,
        Pacer11,
        TryAgain,
        TryNextSpeed,
        IsTooSlow,
        ReturnToBreathing,
    };

    /// <summary>
    /// section is written only through CurrentSection. prevSection holds the pacer section that was
    /// running when its timer finished, so dialog answers know where to go next.
    /// </summary>
    private Section section;
    private Section prevSection;
    /// <summary>
    /// checkTime is true only while a pacer section's timer runs. PassOnGUIPage and the Enabled
    /// setter both consult it.
    /// </summary>
    private bool checkTime;
    /// <summary>
    /// Lets the 5-second Pacer12 section be offered once. A Yes to "too slow" after Pacer10 goes to
    /// Pacer12 the first time and to TryAgain afterwards.
    /// </summary>
    private bool neverTried12;
    private GameObject go;
    private Timer timer;
    /// <summary>
    /// Set in InitPage when the user already had an optimal breath rate, so CleanupPage writes a
    /// value back after InitPage cleared it.
    /// </summary>
    private bool optimalBreathTimeWasFound;
    private PageNav pageNav;
    /// <summary>
    /// needsLayout carries a layout request raised inside SetSection over to the next
    /// PassOnGUIPage. setSection marks a section change that LayoutPage has not applied yet.
    /// </summary>
    private bool needsLayout;
    private bool setSection;

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // Remaining time is set to -1 here. Timed sections later overwrite it with the timer's
        // seconds remaining, and CleanupPage sets it to 0.
        GraphLayoutImpl.instance.SetSessionTimeRemain(-1f);

        pageNav = graphLayout.PageNav;
        // Changing from the default Unknown marks the section as pending, so the first LayoutPage
        // shows the instructions.
        CurrentSection = Section.Instructions;

        // Without a page navigator there is no Next button, so the instructions are skipped and
        // Pacer10 starts at once. This also keeps SetSection from reaching the Instructions case,
        // which uses pageNav.
        if (pageNav == null)
        {
            NavNext();
        }

        Debug.Log("Init slow breathing.");

        questionDlg = new DialogWindow();

        neverTried12 = true;

        calcMainImage = true;

        // All graph elements are hidden first, then only the pacer number, the pacer line and the
        // HRV graph are shown.
        graphLayout.ShowAllElements(false);

        graphLayout.ShowElement(GraphLayoutBase.Graph.PacerNumber, true);

        graphLayout.ShowElement(GraphLayoutBase.Graph.PacerLine, true);

        graphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);

        breathingDemo.SetBackgroundRender(false);

        // An existing optimal breath time is cleared for the length of the exercise. The flag
        // makes CleanupPage store the current seconds per breath again, even if the user leaves
        // early.
        if (ActiveUser.instance.IsOptimalBreathRateFound)
        {
            optimalBreathTimeWasFound = true;

            ActiveUser.instance.OptimalBreathTime = null;
        }

        // The Timer component needs a GameObject to live on, and CleanupPage destroys this object.
        go = new GameObject("Timer");

        go.AddComponent<Timer>();

        timer = go.GetComponent<Timer>();


        Texture texCaretNormal = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");

        Texture texCaretHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");

        // The button is set up once here. LayoutPage places it, and PassOnGUIPage draws it only
        // during pacer sections.
        comfortableButton.Title = "I am comfortable at this speed";

        comfortableButton.Background = PushButton.BackgroundType.Black;

        comfortableButton.Icon = texCaretNormal;

        comfortableButton.IconHover = texCaretHover;

        comfortableButton.AutoFitsByWidth = true;
    }

    public override void LayoutPage()
    {
        // Navigation is laid out through GraphLayoutImpl.instance.PageNav, not through the stored
        // pageNav field.
        GraphLayoutImpl.instance.PageNav.LayoutAll(textBoxRect, mainContentRect,
                titleRect, textMargin);

        // Fitted into mainContentRect with factors 0.9 and 0.6, aligned top centre, offset down by
        // textMargin and given the demo's own proportions, then converted to GUI coordinates.
        Rect breathingDemoRect = Calc.RectToGUI(Calc.SizeRectInRect(
                    mainContentRect, 0.9f, 0.6f, Calc.Align.TopCenter, 
                    new Vector2(0.0f, textMargin),
        breathingDemo.GetOriginalProportions(), false));

        breathingDemo.SetRect(breathingDemoRect);

        // A pending section change is applied here, after the layout calls above, so SetSection
        // uses the fresh rects. The flag is cleared afterwards.
        if (setSection)
        {
            SetSection();
            setSection = false;
        }

        // A dialog already on screen is rebuilt with its own title, message, modality and type but
        // the current mainContentRect, so it follows size changes.
        if (questionDlg.IsShown())
        {
            questionDlg.Init(mainContentRect, questionDlg.Title, questionDlg.Message, questionDlg.IsModal, questionDlg.DialogType);
            questionDlg.Build();
            questionDlg.ShowWindow(true);
        }

        // The frame is sized to 0.35 by 0.07 of mainTextRect at the bottom right. The position is
        // then recomputed from Bounds so the button's bottom-right corner meets the rect's. For
        // example, a button 300 wide in a rect at x 100 with width 800 is placed at x 600.
        var comfortableFrame = Calc.SizeRectInRect(mainTextRect, 0.35f, 0.07f, Calc.Align.BottomRight, new Vector2(0.0f, 0.0f), 0.0f, true);
        
        comfortableButton.Frame = comfortableFrame;

        comfortableButton.Position = new Vector2(
            mainTextRect.x + mainTextRect.width - comfortableButton.Bounds.width,
            mainTextRect.y + mainTextRect.height - comfortableButton.Bounds.height
        );

        this.titleText = "Slow your Breathing to Smooth your Heart Rate";
    }

    private void SetSection()
    {
        Debug.Log("Open slow breathing section: " + CurrentSection);
        switch(CurrentSection)
        {
            // Shows the instructions with a 6-second pacer and no timer. checkTime is false, so
            // only Next leaves this section.
            case Section.Instructions:
                textBoxText = "Notice if you are breathing with a shallow inhale and a fast exhale. " +
                 "This way of breathing increases your respiration rate and causes a stress response: an alarm signal is immediately sent to your body putting you into a state of \"fight or flight\"; a release of stress chemicals gets activated into your bloodstream; you get tense; your heart rate smoothness lowers.\n\n" +
                 "When you relax your inhale and slow down your exhale, the \"threat level\" drops. A signal is sent to your body that all is well. You then begin to relax and your heart rate smoothness rises." +
                 "\n\nFollowing your pacer line graph will help you slow down your breathing.\n\n" +
                 "The " + ActiveUser.instance.GetBPMStringIfNeeded(6) + ", noted to the left of the pacer below, indicates that when you breathe with the pacer you will be breathing at the rate of " 
                    + ActiveUser.instance.GetBPMStringIfNeeded(6) + " " + ActiveUser.instance.SecondsPerBreathLabel + ". " +
                 "This means that each breath cycle (inhale and exhale together) lasts for 6.0 seconds.\n\n" +
                 "The next exercise will help you learn how to slow down your breathing to smooth your heart rate. " +
                 "During the following 2 minute intervals you will be gradually increasing the length of each breath to at least " 
                 + ActiveUser.instance.GetBPMStringIfNeeded(7.5f) + " " + ActiveUser.instance.SecondsPerBreathLabel + ".\n\n" +
                 "When you start this exercise, count to 3 as you slowly breathe in and the pacer line rises. Then count to 4 as you slowly breathe out, with pursed lips, and the pacer line gently falls.\n\n" +
                 "Press Next to begin.\n\n"; 
                pageNav.nextButton.active = true;
                // Breath lengths pass through GetBPMRoundedInSPBIfNeeded before reaching the
                // server and the demo, while the texts use GetBPMStringIfNeeded for display.
                SetBreathTime(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(6));

                breathingDemo.Init(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(6));
                checkTime = false;
                break;
            // Each pacer case follows one pattern. It sets currentSpeedIndex and the texts, sends
            // the length to the server and restarts the demo at it. It then starts a timer of
            // timePerSection and sets checkTime so PassOnGUIPage watches it.
            case Section.Pacer10:
                currentSpeedIndex = 2;
                this.MainText = "Count to 3 as you breathe in and 4 as you breathe out.";
                textBoxText = "Breathe with the pacer at the speed of " + ActiveUser.instance.GetBPMStringIfNeeded(6) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for two minutes.";
                SetBreathTime(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(6));

                breathingDemo.Init(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(6));
                timer.Init(timePerSection);
                timer.Go();
                checkTime = true;
                break;
            case Section.Pacer11:
                currentSpeedIndex = 1;
                this.MainText = "Count to 2 as you breathe in and 3 as you breathe out.";
                textBoxText = "Breathe with the pacer at the speed of " + ActiveUser.instance.GetBPMStringIfNeeded(5.5f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for two minutes.";
                SetBreathTime(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(5.5f));

                breathingDemo.Init(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(5.5f));
                timer.Init(timePerSection);
                timer.Go();
                checkTime = true;
                break;
            case Section.Pacer12:
                currentSpeedIndex = 0;
                this.MainText = "Count to 2 as you breathe in and 3 as you breathe out.";
                textBoxText = "Breathe with the pacer at the speed of " + ActiveUser.instance.GetBPMStringIfNeeded(5) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for two minutes.";
                SetBreathTime(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(5));

                breathingDemo.Init(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(5));
                timer.Init(timePerSection);
                timer.Go();
                checkTime = true;
                // Marked after the first visit, so later Yes answers after Pacer10 go to TryAgain.
                neverTried12 = false;
                break;
            case Section.Pacer8:
                currentSpeedIndex = 4;
                this.MainText = "Count to 4 as you breathe in and 6 as you breathe out.";
                textBoxText = "Breathe with the pacer at the speed of " + ActiveUser.instance.GetBPMStringIfNeeded(7.5f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for two minutes.";
                SetBreathTime(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(7.5f));

                breathingDemo.Init(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(7.5f));

                timer.Init(timePerSection);
                timer.Go();
                checkTime = true;
                break;
            case Section.Pacer9:
                currentSpeedIndex = 3;
                this.MainText = "Count to 4 as you breathe in and 5 as you breathe out.";
                textBoxText = "Breathe with the pacer at the speed of " + ActiveUser.instance.GetBPMStringIfNeeded(6.5f) + " " + ActiveUser.instance.SecondsPerBreathLabel + " for two minutes.";
                SetBreathTime(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(6.5f));

                breathingDemo.Init(ActiveUser.instance.GetBPMRoundedInSPBIfNeeded(6.5f));
                timer.Init(timePerSection);
                timer.Go();
                checkTime = true;
                break;
            // A Yes/No dialog, whose answer PassOnGUIPage reads together with prevSection.
            case Section.IsTooSlow:
                string tempText1 = "Did that feel too slow?";
                questionDlg.offset = new Vector2(0.5f, 0.1f);
                questionDlg.Init(mainContentRect,
                        "Slow breathing",
                        tempText1,
                        true, DialogWindow.Type.YesNo
                    );
                questionDlg.Build();
                questionDlg.ShowWindow(true);
                break;
            case Section.TryNextSpeed:
                string tempText2;
                // Uses the speed entry after currentSpeedIndex, the next longer breath length.
                tempText2 = string.Format(
                    "Now we will breathe at {0} {1}.",
                    ActiveUser.instance.GetBPMStringIfNeeded(speed[currentSpeedIndex + 1]), ActiveUser.instance.SecondsPerBreathLabel
                );
                questionDlg.offset = new Vector2(0.5f, 0.1f);
                questionDlg.Init(mainContentRect,
                        "SlowBreathing",
                        tempText2,
                        true,
                        DialogWindow.Type.OK
                    );
                questionDlg.Build();
                questionDlg.ShowWindow(true);
                break;
            // The OK answer returns to prevSection, which reruns the same pacer section.
            case Section.TryAgain:
                textBoxText = "Let's try again at this breathing speed.";
                string tempText3;
                tempText3 = "Try again at this breathing speed.";
                questionDlg.offset = new Vector2(0.5f, 0.1f);
                questionDlg.Init(mainContentRect,
                        "Slow breathing",
                        tempText3,
                        true,
                        DialogWindow.Type.OK
                    );
                questionDlg.Build();
                questionDlg.ShowWindow(true);
                break;
            // Reached after a No following Pacer8, the 7.5-second section.
            case Section.ReturnToBreathing:
                textBoxText = "";
                this.MainText = "Well done! You are now breathing to smooth your heart rate.";
                // When arriving from the main menu with a navigator present, the Next button
                // becomes a Main Menu button instead of a dialog being shown.
                if (ActiveUser.instance.IsDirectedFromMMenu() && pageNav != null)
                {
                    // A new RollButton is made only when the button does not already read Main
                    // Menu. needsLayout then asks the next GUI pass for a layout so the new button
                    // gets placed.
                    if (pageNav.nextButton.text != "Main Menu")
                    {
                        pageNav.nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
                        this.needsLayout = true;
                    }
                    else
                    {
                        pageNav.nextButton.active = true;
                    }
                }
                else
                {
                    // Otherwise an OK dialog is shown, and its OK opens the Pacer page.
                    string tempText4;
                    tempText4 = "You are now breathing at the quickest speed that can smooth your heart rate.  " +
                                "We will now find your optimal breathing speed.";
                    questionDlg.offset = new Vector2(0.5f, 0.1f);
                    questionDlg.Init(mainContentRect,
                            "Slow breathing",
                            tempText4,
                            true, DialogWindow.Type.OK
                        );
                    questionDlg.Build();
                    questionDlg.ShowWindow(true);
                }
                // In both branches the current seconds per breath become the optimal breath time.
                // That value is sent to the server, and any recording session is stopped.
                ActiveUser.instance.OptimalBreathTime = ActiveUser.instance.GetSecondsPerBreath();
                if (SVClient.instance != null && SVClient.instance.IsConnected())
                {
                    SVClient.instance.SetBreathTime(ActiveUser.instance.GetSecondsPerBreath(), false);
                    if (ActiveUser.instance.IsSessionRecording())
                    {
                        SVClient.instance.SVSessionStop();

                        ActiveUser.instance.SetRecordingSession(false);
                    }
                }
                break;
        }

    }

    /// <summary>
    /// Sends a breath length to the server only when a client exists and is connected; otherwise it
    /// does nothing.
    /// </summary>
    void SetBreathTime(float val)
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SetBreathTime(val, false);
        }
    }

    public override void PassOnGUIPage()
    {
        // A layout request queued in SetSection is passed on here as guiNeedsLayout.
        if (needsLayout)
        {
            guiNeedsLayout = true;
            needsLayout = false;
        }

        // The dialog is drawn first on every pass. Its result drives the section changes below,
        // and when no button was pressed the timer is checked instead.
        DialogWindow.ButtonType result = questionDlg.GUIWindow();

        // The breathing demo is drawn only in the instructions and pacer sections, not while a
        // dialog section is active.
        switch(CurrentSection)
        {
            case Section.Instructions:
            case Section.Pacer8:
            case Section.Pacer9:
            case Section.Pacer10:
            case Section.Pacer11:
            case Section.Pacer12:
                breathingDemo.Render();
                break;
        }

        switch (CurrentSection)
        {
            case Section.Pacer8:
            case Section.Pacer9:
            case Section.Pacer10:
            case Section.Pacer11:
            case Section.Pacer12:
                // Pressing the button stops the section timer; no section change happens here.
                if (comfortableButton.OnGUI() == SVGUIElement.State.Active)
                {
                    timer.Stop();
                }
                break;
        }

        if (result == DialogWindow.ButtonType.Yes)
        {
            Debug.Log("yes pressed.");

            // A Yes to "too slow" after Pacer10 tries the 5-second Pacer12 once; otherwise the
            // same length is retried through TryAgain. Example: Pacer10 Yes leads to Pacer12, No
            // leads to Pacer11, No leads to Pacer10, and Yes then leads to TryAgain.
            if (CurrentSection == Section.IsTooSlow)
            {
                switch(prevSection)
                {
                    case Section.Pacer10:
                        if (neverTried12)
                        {
                            CurrentSection = Section.Pacer12;
                        }
                        else
                        {
                            CurrentSection = Section.TryAgain;
                        }
                        break;
                    case Section.Pacer12:
                    case Section.Pacer11:
                    case Section.Pacer9:
                    case Section.Pacer8:
                        CurrentSection = Section.TryAgain;
                        break;
                }
            }

            // Every answered branch asks for a layout so LayoutPage applies the new section.
            guiNeedsLayout = true;
        }
        else if (result == DialogWindow.ButtonType.No)
        {
            Debug.Log("no pressed.");

            // A No moves to the next longer breath: 5 to 5.5, 5.5 to 6, 6 to 6.5 and 6.5 to 7.5
            // seconds, and after 7.5 seconds the exercise ends in ReturnToBreathing. From the
            // start, three No answers run 6, 6.5 and 7.5 seconds and finish.
            if (CurrentSection == Section.IsTooSlow)
            {
                switch(prevSection)
                {
                    case Section.Pacer10:
                        CurrentSection = Section.Pacer9;
                        break;
                    case Section.Pacer12:
                        CurrentSection = Section.Pacer11;
                        break;
                    case Section.Pacer11:
                        CurrentSection = Section.Pacer10;
                        break;
                    case Section.Pacer9:
                        CurrentSection = Section.Pacer8;
                        break;
                    case Section.Pacer8:
                        CurrentSection = Section.ReturnToBreathing;
                        break;
                }
            }

            guiNeedsLayout = true;
        }
        else if (result == DialogWindow.ButtonType.OK)
        {
            Debug.Log("OK pressed");
            if (CurrentSection == Section.TryAgain)
            {
                // prevSection still holds the pacer section, so the same setting runs again. The
                // setter marks it pending because it differs from TryAgain.
                CurrentSection = prevSection;
            }
            else if (CurrentSection == Section.ReturnToBreathing)
            {
                // OK on the closing dialog leaves for the Pacer page.
                GraphLayoutImpl.instance.PageNav.Open(PageNav.Page.Pacer, PageNav.InitBy.Unknown);
            }
            else if (CurrentSection == Section.TryNextSpeed)
            {
                // Uses the same longer-breath mapping as a No answer for Pacer12, Pacer11, Pacer10
                // and Pacer9.
                switch(prevSection)
                {
                    case Section.Pacer10:
                        CurrentSection = Section.Pacer9;
                        break;
                    case Section.Pacer12:
                        CurrentSection = Section.Pacer11;
                        break;
                    case Section.Pacer11:
                        CurrentSection = Section.Pacer10;
                        break;
                    case Section.Pacer9:
                        CurrentSection = Section.Pacer8;
                        break;
                }
            }

            guiNeedsLayout = true;
        }
        else
        {
            // With no dialog answer, a running section updates the remaining time in the graph
            // layout. Once the timer finishes, it stores the pacer section in prevSection and asks
            // whether that pace felt too slow.
            if (checkTime)
            {
                GraphLayoutImpl.instance.SetSessionTimeRemain(timer.GetSecondsRemain());

                if (timer.IsFinished())
                {
                    // checkTime is cleared first so the finish is handled only once.
                    checkTime = false;

                    switch(CurrentSection)
                    {
                        case Section.Pacer8:
                        case Section.Pacer9:
                        case Section.Pacer10:
                        case Section.Pacer11:
                        case Section.Pacer12:
                            prevSection = CurrentSection;
                            CurrentSection = Section.IsTooSlow;
                            break;
                    }

                    guiNeedsLayout = true;
                }
            }
        }
    }

    public override void CleanupPage()
    {
        // Base cleanup runs first, and the directed-from-main-menu mark is cleared on every exit.
        base.CleanupPage();

        ActiveUser.instance.SetDirectedFromMMenu(false);

        // Writes back an optimal breath time that InitPage cleared, using the current seconds per
        // breath.
        if (optimalBreathTimeWasFound)
        {
            ActiveUser.instance.OptimalBreathTime = ActiveUser.instance.GetSecondsPerBreath();
        }

        // The session is stopped only if one is still recording, since ReturnToBreathing may
        // already have stopped it.
        if (SVClient.instance != null && SVClient.instance.IsConnected() && ActiveUser.instance.IsSessionRecording())
        {
            SVClient.instance.SVSessionStop();
            
            ActiveUser.instance.SetRecordingSession(false);
        }

        // Destroying the GameObject removes the Timer with it, and the remaining time is reset to
        // 0.
        UnityEngine.Object.Destroy(go);
        GraphLayoutImpl.instance.SetSessionTimeRemain(0f);
    }

    public override bool NavNext()
    {
        // Only the instructions section handles Next. Any other section returns false, leaving the
        // press to the caller.
        bool wasNavHandled = true;

        if (CurrentSection == Section.Instructions)
        {
            CurrentSection = Section.Pacer10;

            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                // The recorded session starts here rather than in InitPage, so reading the
                // instructions is not recorded.
                SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Slow Breathing");
                SVClient.instance.SVSessionStart();

                ActiveUser.instance.SetRecordingSession(true);
            }

            guiNeedsLayout = true;

            if (pageNav != null)
            {
                // Next is disabled during the timed sections. ReturnToBreathing enables it again
                // or replaces it.
                pageNav.nextButton.active = false;
            }
        }
        else
        {
            wasNavHandled = false;
        }

        return wasNavHandled;
    }

    protected Section CurrentSection
    {
        get { return section; }
        set
        {
            // Only a real change marks the section as pending, so setting the current value again
            // does not rerun SetSection.
            if (section != value)
            {
                section = value;
                setSection = true;
            }
        }
    }

    /// <summary>
    /// Disabling the page pauses the section timer and enabling it resumes the timer. This happens
    /// only when Enabled actually changes and a timed section is still running.
    /// </summary>
    public override bool Enabled
    {
        get
        {
            return base.Enabled;
        }
        set
        {
            bool originalEnabled = base.Enabled;

            base.Enabled = value;

            if (base.Enabled != originalEnabled)
            {
                if (checkTime && !timer.IsFinished())
                {
                    if (!base.Enabled)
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
