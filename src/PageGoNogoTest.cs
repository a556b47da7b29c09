/*
 * Runs a go/no-go reaction test as one page of a workshop. The page moves from a five-signal
 * practice to a 50-signal test (40 GO and 10 NOGO), then to an analysis view that shows this run's
 * results and a history of past sessions fetched through the server client. Stage changes are
 * queued in delayedState and applied by PassUpdate only while the product status is Registered.
 * Applying a stage also sets the page text, the navigation buttons and the session pause or
 * resume. Each frame PassUpdate scores the current Element on a timeout or on a fresh press.
 * LayoutPage and the Layout methods of ResultTable and History compute the rects that
 * PassOnGUIPage and the Render methods then draw with. CleanupPage undoes the graph-layout and
 * subscription changes made in InitPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using static DialogWindowUtils;
using TeldeTix;
using TeldeTix.Activation;
using UnityEngine;
using TeldeTix.UnityEngine;
using TeldeTix.Widgets.Primitives;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;

public class PageGoNogoTest : PageBase
{
    /// <summary>
    /// Stages of the page. Loading covers two waits: the wait for the workshop page content and the
    /// wait for prior results after a test.
    /// </summary>
    private enum PageState
    {
        Loading,
        PracticeIntro,
        Practice,
        TestIntro,
        Test,
        Analyze
    }

    /// <summary>
    /// Chooses where a newly opened page starts: the practice intro, the test intro, or only the
    /// stored results. A PriorResults value is turned back into ShortPractice by CleanupPage.
    /// </summary>
    public enum StartState
    {
        ShortPractice,
        Test,
        PriorResults
    }

    private enum ElementType
    {
        Go,
        Nogo
    }

    /// <summary>
    /// The missed-GO and missed-NOGO fractions divide by these two counts. They must stay equal to
    /// the numbers of elements InitElements creates for each type.
    /// </summary>
    private const int testGoElementsCount = 40;
    private const int testNogoElementsCount = 10;

    /// <summary>
    /// Width-to-height ratio used when sizing elementRect in LayoutPage.
    /// </summary>
    private const float goNogoImageAspectRation = 2.0f;
    /// <summary>
    /// Seconds counted down before the first element appears. The label shows the rounded-up value,
    /// so 3.0 is shown as 3, then 2, then 1.
    /// </summary>
    private const float countDownInterval = 3.0f;
    
    /// <summary>
    /// An element with no press after this many seconds times out. Element.Timeout records 2000 ms,
    /// which is the same limit in milliseconds.
    /// </summary>
    private const float maxReactionTimeInSeconds = 2.0f;
    /// <summary>
    /// Blank gap before the next element appears. During it nothing is drawn and presses are not
    /// scored.
    /// </summary>
    private const float switchElementTimeout = 0.25f;

    /// <summary>
    /// Layout sizes in GUI units. In History.Layout, verticalMargin also serves as the horizontal
    /// gap between columns, and horizontalMargin as the vertical gap above the graphs.
    /// </summary>
    private const float scrollBarWidth = 16f;
    private const float verticalMargin = 5.0f;
    private const float horizontalMargin = 15f;

    /// <summary>
    /// Caption and text of the status alert now shown. PassUpdate builds a new alert only when the
    /// current strings differ from these.
    /// </summary>
    private string lastLicenseStatusName = "";
    private string lastLicenseStatusDescription = "";

    private const int defaultFontSize = 18;
    private const int tableFontSize = 14;
    private const int countDownLabelFontSize = 24;

    private GUIStyle elementStyle = new GUIStyle();
    private readonly string loadingText = "loading, please wait...";
    private GUIStyle loadingTextStyle = new GUIStyle();
    private readonly string analyzeLeftText = "When finished, press the main menu button below or press the repeat test button to the right to restart the Go No-go Test.\n";


    /// <summary>
    /// Static so it can be set before the page instance is created, and so it lasts across
    /// instances until CleanupPage resets it.
    /// </summary>
    public static StartState startState;

    private PageState currentState;
    /// <summary>
    /// Pending stage change. PassUpdate applies it only when the product status is Registered, so a
    /// queued stage waits for as long as the status is anything else.
    /// </summary>
    private PageState? delayedState;

    private MessageBox licenseStatusAlert;
    /// <summary>
    /// Cached product status. Null means not yet read. Pending makes PassUpdate read the status
    /// again every frame until it changes.
    /// </summary>
    private ProductStatus? alivePioneerPlusStatus;

    private Element[] practiceElements;
    private Element[] testElements;

    /// <summary>
    /// Index into the active sequence returned by GetCurrentSequence.
    /// </summary>
    private int currentElementIndex;
    /// <summary>
    /// Game time at which the current element becomes visible and scorable. It is set into the
    /// future by the countdown or by the gap between elements.
    /// </summary>
    private float currentElementStartTime;

    private Texture goImage;
    private Texture nogoImage;

    /// <summary>
    /// Test start as local time in year-month-day hour:minute:second form. It is sent as the Date
    /// attribute of the stored session.
    /// </summary>
    private string startTestTime;

    private Rect elementRect;

    private GUIStyle bottomButtonStyle;

    private Rect loadingRect;


    private CustomWorkshops.Page currentPage;
    /// <summary>
    /// These two values are saved in InitPage and written back in CleanupPage, so the page's
    /// changes to the bottom graphs do not outlive it.
    /// </summary>
    private bool bottomGraphsWereShownBefore;
    private bool bottomGraphsManagerWasUsedBefore;

    /// <summary>
    /// Set when the page starts in PriorResults mode. The first PassUpdate clears it by calling
    /// RequestPriorResults.
    /// </summary>
    private bool needRequestPriorResults;
    /// <summary>
    /// True while the Loading stage polls the client for the requested session history.
    /// </summary>
    private bool isWaitingPriorResults;

    /// <summary>
    /// Latch for the press edge detection in CheckInput. It stays true while a button is held.
    /// </summary>
    private bool isInputProcessed;


    /// <summary>
    /// Scroll offset of the Analyze view. It is kept between GUI passes.
    /// </summary>
    private Vector2 scrollPos = Vector2.zero;

    private object disableSensorErrorsButton;

    private object repeatTestButton;

    /// <summary>
    /// scrollRect is the visible viewport. scrollAreaRect is the full content area, whose height
    /// comes from the results table and history layouts.
    /// </summary>
    private Rect scrollRect;
    private Rect scrollAreaRect;

    /// <summary>
    /// Holds the SimplePlotGraph components that History adds. It is destroyed in CleanupPage.
    /// </summary>
    private GameObject go;
    /// <summary>
    /// Acquired once in InitCurrentPage and released in CleanupPage.
    /// </summary>
    private ISubscriptionScopeHandle aliveMembershipScopeHandle;
    private ResultTable resultTable;
    
    private History history;


    /// <summary>
    /// Seconds left in the countdown. PassUpdate decreases it by frame time, and it can end
    /// slightly below zero, which hides the label.
    /// </summary>
    private float countDownTimer;

    private GUIStyle countDownLabelStyle = new GUIStyle();
    private Rect countDownLabelRect;

    
    public PageGoNogoTest()
        : base(null)
    {
  
    }

    /// <summary>
    /// Sets up the page: builds the element sequences and text styles, subscribes to page content
    /// and hides the page navigation. It also saves and then overrides the bottom-graph settings,
    /// and applies the current workshop page at once if one has already arrived.
    /// </summary>
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        base.InitPage(graphLayout, initBy);

        // Must run before ResultTable is created, because the table keeps a reference to the
        // testElements array that this call builds.
        InitElements();

        elementStyle.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
        elementStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
        elementStyle.clipping = TextClipping.Overflow;
        elementStyle.alignment = TextAnchor.MiddleLeft;
        elementStyle.wordWrap = true;

        loadingTextStyle.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
        loadingTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
        loadingTextStyle.clipping = TextClipping.Overflow;
        loadingTextStyle.alignment = TextAnchor.MiddleLeft;
        loadingTextStyle.wordWrap = true;

        bottomButtonStyle = new GUIStyle();
        bottomButtonStyle.clipping = TextClipping.Overflow;
        bottomButtonStyle.hover.textColor = new Color(1f, 1f, 1f, 1f);
        bottomButtonStyle.alignment = TextAnchor.MiddleLeft;
        bottomButtonStyle.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);
        bottomButtonStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
        bottomButtonStyle.hover.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
        bottomButtonStyle.font = Calc.DefaultFontProvider.GetFont(15);
        
        countDownLabelStyle.font = Calc.DefaultFontProvider.GetFont(countDownLabelFontSize);
        countDownLabelStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
        countDownLabelStyle.clipping = TextClipping.Overflow;
        countDownLabelStyle.alignment = TextAnchor.MiddleLeft;
        countDownLabelStyle.wordWrap = true;

        var tableTextStyle = new GUIStyle();
        tableTextStyle.font = Calc.DefaultFontProvider.GetFont(tableFontSize);
        tableTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
        tableTextStyle.clipping = TextClipping.Overflow;
        tableTextStyle.alignment = TextAnchor.MiddleLeft;
        tableTextStyle.wordWrap = false;

        // The table shares the same Element objects that the test updates, so its rows show each
        // element's recorded reaction time and result.
        resultTable = new ResultTable(testElements, tableTextStyle);

        var tableTitleStyle = new GUIStyle();
        tableTitleStyle.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
        tableTitleStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
        tableTitleStyle.clipping = TextClipping.Overflow;
        tableTitleStyle.alignment = TextAnchor.MiddleLeft;
        tableTitleStyle.wordWrap = false;

        // History adds one graph component per graph type to this object.
        go = new GameObject("Go Nogo History");
        history = new History(go, tableTitleStyle, tableTextStyle);


        Texture arrow = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
        Texture arrowOver = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");

        // Pages delivered later also reach SetCurrentPage through this handler. CleanupPage
        // removes it.
        Singleton<CustomWorkshops>.Instance.OnPageContent += SetCurrentPage;

        // The request is not made here. The first PassUpdate makes it.
        needRequestPriorResults = startState == StartState.PriorResults;
        isWaitingPriorResults = false;

        // The page stays in Loading until SetCurrentPage queues an intro stage or prior results
        // arrive.
        currentState = PageState.Loading;

        graphLayout.PageNav.prevButton.active = false;
        graphLayout.PageNav.nextButton.active = false;
        GraphLayoutImpl.instance.AllowStatusAlert = false;


        // The previous values are saved before being overridden. While in Loading, the bottom
        // graphs are hidden and their toggle button is removed.
        bottomGraphsWereShownBefore = GraphLayoutImpl.instance.BottomGraphsShown;
        bottomGraphsManagerWasUsedBefore = GraphLayoutImpl.instance.UseBottomGraphsManager;
        GraphLayoutImpl.instance.UseBottomGraphsManager = true;
        GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = false;
        GraphLayoutImpl.instance.BottomGraphsShown = false;
        GraphLayoutImpl.instance.UserChangedBottomGraphsVisibility += OnBottomGraphsVisibilityChanged;

        // If the workshop already holds a page, its content event has already fired. The page is
        // therefore applied directly here instead of waiting for the event.
        switch (Singleton<CustomWorkshops>.Instance.CurrentState)
        {
            case CustomWorkshops.State.ReceivedPage:
            case CustomWorkshops.State.Working:
                SetCurrentPage(Singleton<CustomWorkshops>.Instance.GetCurrentPage());
                break;
        }

        MainTextColor = new Color(0.247f, 0.247f, 0.247f, 1f);
        isMainTextAboveImage = true;
        canScrollMainText = true;
        isInputProcessed = false;
    }

    /// <summary>
    /// Loads the two signal textures and builds both sequences. The practice order is fixed at GO,
    /// GO, NOGO, GO, NOGO. The test list holds 40 GO and then 10 NOGO elements before Shuffle
    /// reorders them.
    /// </summary>
    private void InitElements()
    {
        goImage = TeldeTix.Resources.Load<Texture>("gui/gosignal");
        nogoImage = TeldeTix.Resources.Load<Texture>("gui/nogosignal");
        
        practiceElements = new[]
        {
            new Element(ElementType.Go, goImage),
            new Element(ElementType.Go, goImage),
            new Element(ElementType.Nogo, nogoImage),
            new Element(ElementType.Go, goImage),
            new Element(ElementType.Nogo, nogoImage)
        };

        var testElementsList = new List<Element>();

        for (int i = 0; i < testGoElementsCount; i++)
        {
            testElementsList.Add(new Element(ElementType.Go, goImage));
        }

        for (int i = 0; i < testNogoElementsCount; i++)
        {
            testElementsList.Add(new Element(ElementType.Nogo, nogoImage));
        }

        testElementsList.Shuffle();

        // A new array is built on each InitPage call. ResultTable is constructed after this line
        // so that it holds this exact array.
        testElements = testElementsList.ToArray();
    }
    
    /// <summary>
    /// Positions the content for the current stage inside the main content rect, converted to GUI
    /// coordinates. The intro stages need nothing here because they show only the base page's main
    /// text and image.
    /// </summary>
    public override void LayoutPage()
    {
        Rect rectGUI = Calc.RectToGUI(mainContentRect);

        switch (currentState)
        {
            case PageState.Loading:
                // The loading text is centered at its natural single-line size.
                loadingRect.size = loadingTextStyle.CalcSize(new GUIContent(loadingText));
                loadingRect = Calc.AlignRectInRect(loadingRect, rectGUI, Calc.Align.CenterCenter, Vector2.zero, true);
                break;
            case PageState.Practice:
            case PageState.Test:
                // The label is sized for "3", the largest number the countdown shows, and centered
                // in the content area.
                countDownLabelRect.size = countDownLabelStyle.CalcSize(new GUIContent("3"));
                countDownLabelRect = Calc.AlignRectInRect(countDownLabelRect, rectGUI, Calc.Align.CenterCenter, Vector2.zero, true);
                // The element takes half the width and half the height of the content area,
                // centered, with a 2:1 aspect ratio.
                elementRect = Calc.SizeRectInRect(rectGUI, 0.5f, 0.5f, Calc.Align.CenterCenter, Vector2.zero, goNogoImageAspectRation, true);
                break;
            case PageState.Analyze:
                LayoutAnalyzePage(rectGUI);
                break;
        }
    }

    /// <summary>
    /// Lays out the Analyze view as a scroll view. The viewport is 90 percent of the content width
    /// at full height minus a margin. The content width leaves room for the scrollbar and a margin.
    /// The content height is found by stacking the results table and the history.
    /// </summary>
    private void LayoutAnalyzePage(Rect mainContentRectGUI)
    {
        scrollRect = Calc.SizeRectInRect(mainContentRectGUI, 0.9f, 1.0f, Calc.Align.TopCenter, Vector2.zero, 0f, true);
        scrollRect.height -= verticalMargin;
        scrollAreaRect.width = scrollRect.width - scrollBarWidth - horizontalMargin;

        var windowSize = new Vector2(scrollAreaRect.width, scrollRect.height);
        // scrollAreaRect's position is never assigned, so it stays at (0,0). Offsets below are
        // therefore relative to the top of the scroll content.
        var offset = scrollAreaRect.position;

        // In PriorResults mode no test has run, so the results table is left out and the history
        // starts at the top.
        if (startState != StartState.PriorResults)
        {
            var tableSize = resultTable.Layout(offset, windowSize);
            // The history starts 25 units below the table.
            offset.y += tableSize.y + 25;
        }

        var historySize = history.Layout(offset, windowSize);

        offset.y += historySize.y;

        // Total content height. For example, a table 300 high plus the 25 gap plus a history 400
        // high gives 725, which decides how far the view can scroll.
        scrollAreaRect.height = offset.y - scrollAreaRect.y;
    }

    /// <summary>
    /// Draws one GUI pass. The status alert is rendered first, then the content for the current
    /// stage, using rects that LayoutPage computed earlier.
    /// </summary>
    public override void PassOnGUIPage()
    {
        if (licenseStatusAlert != null)
        {
            licenseStatusAlert.Render();
        }

        switch (currentState)
        {
            case PageState.Loading:
                GUI.Label(loadingRect, loadingText, loadingTextStyle.Internal);
                break;

            case PageState.Practice:
            case PageState.Test:

                // The countdown number is drawn only while the timer is positive. It uses the
                // rounded-up value, so 2.4 seconds left shows "2"...
                if (countDownTimer > 0)
                {
                    GUI.Label(countDownLabelRect, Mathf.CeilToInt(countDownTimer).ToString(), countDownLabelStyle.Internal);
                }

                // Before the element's start time, during the countdown and the gap between
                // elements, the content area stays blank.
                if (currentElementStartTime < UnityEngine.Time.time)
                {
                    var element = GetCurrentSequence()[currentElementIndex];

                    element.Render(elementRect, elementStyle);

                }
                break;
            case PageState.Analyze:

                // The Render calls below place their content with the positions computed by
                // LayoutAnalyzePage relative to the scroll content. They must therefore run
                // between BeginScrollView and EndScrollView.
                scrollPos = GUI.BeginScrollView(scrollRect, scrollPos, scrollAreaRect);

                if (startState != StartState.PriorResults)
                {
                    resultTable.Render();
                }

                history.Render();

                GUI.EndScrollView();

                break;
        }
    }

    /// <summary>
    /// Saves the user's bottom-graph visibility choice. PassUpdate reads it back, defaulting to
    /// shown, when the page leaves Loading.
    /// </summary>
    private void OnBottomGraphsVisibilityChanged()
    {
        PlayerPrefs.SetInt("CustomWorkshops.BottomGraphs.Shown", GraphLayoutImpl.instance.BottomGraphsShown ? 1 : 0);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Runs once per frame, in this order: a pending prior-results request, the product status
    /// check, applying a queued stage, reading input, handling the current stage, and finally the
    /// base update.
    /// </summary>
    public override void PassUpdate()
    {
        if (needRequestPriorResults)
        {
            RequestPriorResults();
        }

        // A null (never read) status is treated as Pending, which forces the read below.
        var aliveStatus = alivePioneerPlusStatus ?? ProductStatus.Pending;
        
        if (aliveStatus == ProductStatus.Pending)
        {
            var aliveProduct = SVClient.instance.GetProduct("AlivePioneerPlus");
            aliveStatus = aliveProduct.Status;
            alivePioneerPlusStatus = aliveProduct.Status;
        }

        // A status other than Registered or Pending asks StatusAlert whether to pause. A result of
        // -1 shows or refreshes the alert.
        if (aliveStatus != ProductStatus.Registered &&
            aliveStatus != ProductStatus.Pending)
        {
            int shouldPauseParam = StatusAlert.GetStatusAsPausing((StatusAlert.StatusIgnoreFlags)(-5));

            if (shouldPauseParam == -1)
            {
                string textName = StatusAlert.GetDeviceString((StatusAlert.StatusIgnoreFlags)(-5));
                string textDesc = StatusAlert.GetStatusString((StatusAlert.StatusIgnoreFlags)(-5));
                
                // The alert is rebuilt only when none is showing or its caption or text has
                // changed, so a steady status does not create a new dialog every frame.
                if (licenseStatusAlert == null || lastLicenseStatusName != textName || lastLicenseStatusDescription != textDesc)
                {
                    // Clear if necessary
                    if (licenseStatusAlert != null)
                    {
                        licenseStatusAlert.Hide();
                        licenseStatusAlert = null;
                    }

                    // Create a new Status Alert
                    licenseStatusAlert = new MessageBox(new MessageBoxParameters
                    {
                        Caption = textName,
                        Text = textDesc,
                        DialogWindowType = DialogWindow.Type.NoButtons,
                        TextAlignment = TextAnchor.MiddleCenter,
                        Action = (btn) =>
                        {
                            // Clearing the field when the dialog's action runs lets the next frame
                            // build a new alert if the status still requires one.
                            licenseStatusAlert = null;
                        }
                    });

                    licenseStatusAlert.Show();
                    lastLicenseStatusName = textName;
                    lastLicenseStatusDescription = textDesc;

                }
            }
            else if (licenseStatusAlert != null)
            {
                licenseStatusAlert.Hide();
                licenseStatusAlert = null;
                aliveStatus = ProductStatus.Registered;
                alivePioneerPlusStatus = ProductStatus.Registered;
            }
        }

        // Stage transitions happen only here. They need both a queued stage and a Registered
        // status.
        if (delayedState != null && aliveStatus == ProductStatus.Registered)
        {
            currentState = delayedState.Value;
            delayedState = null;
            // Makes LayoutPage run again, so the rects for the new stage get computed before they
            // are drawn.
            guiNeedsLayout = true;

            if (currentState != PageState.Loading)
            {
                GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = true;
                // The saved choice defaults to 1, so the bottom graphs are shown unless the user
                // hid them earlier.
                GraphLayoutImpl.instance.BottomGraphsShown = PlayerPrefs.GetInt("CustomWorkshops.BottomGraphs.Shown", 1) != 0;
            }

            // The repeat button belongs only to the Analyze stage. It is removed as soon as any
            // other stage is applied.
            if (currentState != PageState.Analyze && repeatTestButton != null)
            {
                GraphLayoutImpl.instance.ControlPanelRemoveElement(repeatTestButton);
                repeatTestButton = null;
            }

            // The intro stages show instructions and the page image, and pause the server session.
            // The session is resumed when Practice or Test starts below.
            if (currentState == PageState.PracticeIntro)
            {
                MainText = "First we will do a short practice that is not analyzed.\n\nPress a gamepad button or the spacebar each time you see GO. If you see NOGO wait and press nothing.\n\nPress Next to begin.\n";
              
                LoadImage();
                
                if (SVClient.instance != null)
                {
                    SVClient.instance.SVSessionPause();
                }
            }
            else if (currentState == PageState.TestIntro)
            {
                MainText = "Now we will do the full, longer, test.\n\nPress a gamepad button or the spacebar each time you see GO. If you see NOGO wait and press nothing.\n\nPress Next to begin.\n";
                LoadImage();
                
                if (SVClient.instance != null)
                {
                    SVClient.instance.SVSessionPause();
                }
            }
            else
            {
                // Practice, Test, Analyze and Loading show no main text or image, because they
                // draw their own content in PassOnGUIPage.
                MainText = string.Empty;
                mainImage = null;

                if (currentState == PageState.Analyze)
                {
                    textBoxText = analyzeLeftText;

                    if (repeatTestButton == null)
                    {
                        // The button is created only once per stay in Analyze. It is configured
                        // twice: first with its text, enabled state, scale and click handler, then
                        // with the parameters for the black background type.
                        repeatTestButton = GraphLayoutImpl.instance.ControlPanelInsertBeforeGraphsVisibilityToggleButton<PushButtonElement>();

                        var pushButtonParameters = new PushButtonElement.Parameters
                        {
                            main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
                            {
                                Text = RTLSupport.FixTextDirection("repeat test"),
                                Enabled = true,
                                ScaleFactor = 0.7777778f,
                            },
                            extra = new PushButtonElement.Parameters.Extra
                            {
                                Click = () =>
                                {
                                    OnRepeatTestButtonClick();
                                }
                            }
                        };

                        GraphLayoutImpl.instance.ControlPanelConfigureElement(repeatTestButton, pushButtonParameters);

                        pushButtonParameters = GraphLayoutImpl.GetPushButtonElementParametersByBackgroundType(PushButton.BackgroundType.Black);

                        GraphLayoutImpl.instance.ControlPanelConfigureElement(repeatTestButton, pushButtonParameters);
                    }
                }
            }

            if (currentState == PageState.Practice || currentState == PageState.Test)
            {
                if (SVClient.instance != null)
                {
                    SVClient.instance.SVSessionResume();
                }
                
                if (currentState == PageState.Test)
                {
                    // The "u" format ends with a literal Z. Removing the last character leaves the
                    // plain year-month-day hour:minute:second text that is stored with the
                    // session.
                    startTestTime = DateTime.Now.ToString("u");
                    startTestTime = startTestTime.Substring(0, startTestTime.Length - 1);
                }

                // Restarts the countdown and the sequence at index 0. Re-entering Practice or Test
                // therefore always begins with a fresh countdown.
                SelectFirstElement();
            }

            // Next is shown in both intro stages, and in Analyze unless the workshop has exactly
            // one page.
            GraphLayoutImpl.instance.PageNav.NextPageButtonShown = currentState == PageState.PracticeIntro || currentState == PageState.TestIntro ||
                                 (currentState == PageState.Analyze && Singleton<CustomWorkshops>.Instance.PageCount != 1);

            // Status alerts are allowed only while signals are being shown.
            GraphLayoutImpl.instance.AllowStatusAlert = currentState == PageState.Practice || currentState == PageState.Test;
        }

        // CheckInput runs every frame, whatever the stage, so the latch notices releases. A press
        // made during the countdown or gap uses up its edge. Holding it into the element's start
        // time does not score a reaction.
        var isReactionReceived = CheckInput();

        if (currentState == PageState.Loading)
        {
            if (isWaitingPriorResults && SVClient.instance != null)
            {
                // Polled each frame until the result is complete. It is then parsed into the
                // history and Analyze is queued.
                var result = SVClient.instance.SVGetGoNogoSessions();

                if ((string)result != null && result.IsComplete)
                {
                    history.Parse(result);

                    delayedState = PageState.Analyze;
                }
            }
        }
        else if (currentState == PageState.PracticeIntro || currentState == PageState.TestIntro || currentState == PageState.Analyze)
        {
            // In the intro and Analyze stages, releasing the spacebar acts as Next. This works
            // only when the page is not required and allows spacebar navigation.
            if (!currentPage.IsRequired && currentPage.SpaceBarNext && Input.GetKeyUp(KeyCode.Space))
            {
                NavNext();
            }
        }
        else if (currentState == PageState.Practice || currentState == PageState.Test)
        {
            if (countDownTimer > 0)
            {
                countDownTimer -= UnityEngine.Time.deltaTime;
            }

            // Scoring starts only once the element is visible.
            if (currentElementStartTime < UnityEngine.Time.time)
            {
                // The timeout is checked before input. A press in the same frame that passes 2
                // seconds still records a timeout. For example, shown at 10.0 and checked at 12.01
                // means Timeout.
                if (UnityEngine.Time.time - currentElementStartTime > maxReactionTimeInSeconds)
                {
                    GetCurrentSequence()[currentElementIndex].Timeout();
                    SelectNextElement();

                }
                else if (isReactionReceived)
                {
                    // Elapsed seconds are passed in, and React converts them to milliseconds. For
                    // example, 0.35 seconds after the start time is recorded as 350.
                    GetCurrentSequence()[currentElementIndex].React(UnityEngine.Time.time - currentElementStartTime);
                    SelectNextElement();
                }
            }
        }

        base.PassUpdate();
    }

    /// <summary>
    /// Detects the moment a press begins, from the spacebar or any main gamepad button. It returns
    /// true only on the first frame of a press. Holding the button returns false until it is
    /// released and pressed again.
    /// </summary>
    private bool CheckInput()
    {
        bool reactionReceived = false;

        bool axisDown = Input.GetKey(KeyCode.Space) || SVInput.IsAnyMainGamepadButtonPressed();

        if (isInputProcessed && !axisDown)
        {
            isInputProcessed = false;
        }

        if (!isInputProcessed && axisDown)
        {
            isInputProcessed = true;
            reactionReceived = true;
        }

        return reactionReceived;
    }

    /// <summary>
    /// Undoes what InitPage and the stages set up. It releases the subscription handle, hides any
    /// alert and forgets the cached status. It also unsubscribes, restores the bottom-graph
    /// settings, destroys the graph object and removes control panel buttons.
    /// </summary>
    public override void CleanupPage()
    {
        if (aliveMembershipScopeHandle != null)
        {
            aliveMembershipScopeHandle.Release();
            aliveMembershipScopeHandle = null;
        }

        if (licenseStatusAlert != null)
        {
            licenseStatusAlert.Hide();
            licenseStatusAlert = null;
        }

        alivePioneerPlusStatus = null;

        // Because startState is static, PriorResults would otherwise last into the next opening of
        // the page. Resetting it makes that opening start with the practice.
        if (startState == StartState.PriorResults)
        {
            // forget it was prior results
            startState = StartState.ShortPractice;
        }

        // The singleton is checked first because it may already be gone during shutdown.
        if (Singleton<CustomWorkshops>.IsAlive)
        {
            Singleton<CustomWorkshops>.Instance.OnPageContent -= SetCurrentPage;
        }
        GraphLayoutImpl.instance.UserChangedBottomGraphsVisibility -= OnBottomGraphsVisibilityChanged;
        GraphLayoutImpl.instance.HasBottomGraphsVisibilityToggleButton = false;
        GraphLayoutImpl.instance.BottomGraphsShown = bottomGraphsWereShownBefore;
        GraphLayoutImpl.instance.UseBottomGraphsManager = bottomGraphsManagerWasUsedBefore;

        UnityEngine.Object.Destroy(go);

        if (disableSensorErrorsButton != null)
        {
            GraphLayoutImpl.instance.ControlPanelRemoveElement(disableSensorErrorsButton);
            disableSensorErrorsButton = null;
        }

        if (repeatTestButton != null)
        {
            GraphLayoutImpl.instance.ControlPanelRemoveElement(repeatTestButton);
            repeatTestButton = null;
        }
        
        base.CleanupPage();
    }

    /// <summary>
    /// In an intro stage, Next queues the matching practice or test stage. In Analyze, it resumes
    /// the session and moves the workshop to its next page. Other stages ignore it. It always
    /// returns true.
    /// </summary>
    public override bool NavNext()
    {
        switch (currentState)
        {
            case PageState.PracticeIntro:
                delayedState = PageState.Practice;
                break;
            case PageState.TestIntro:
                delayedState = PageState.Test;
                break;
            case PageState.Analyze:
                if (SVClient.instance != null)
                {
                    SVClient.instance.SVSessionResume();
                }
                Singleton<CustomWorkshops>.Instance.LoadNextPage();
                break;
        }

        return true;
    }

    /// <summary>
    /// Does nothing and returns true. The previous-page button is hidden in InitCurrentPage.
    /// </summary>
    public override bool NavPrev()
    {
        return true;
    }

    /// <summary>
    /// Handles page content from the workshop. Pages that are not go/no-go test pages are ignored.
    /// The page is set up before the workshop is told it has loaded.
    /// </summary>
    private void SetCurrentPage(CustomWorkshops.Page page)
    {
        if (!CustomWorkshops.IsGoNogoTestPage(page))
        {
            return;
        }

        currentPage = page;
        
        InitCurrentPage();

        Singleton<CustomWorkshops>.Instance.ConfirmCurrentPageLoaded();
    }

    /// <summary>
    /// Acquires the subscription handle once and, if the status is unknown, requests product
    /// information and caches the status. It then shows the page's title and left text, hides
    /// navigation and lays everything out. Unless only prior results are wanted, it queues the
    /// intro stage chosen by startState.
    /// </summary>
    private void InitCurrentPage()
    {
        if (aliveMembershipScopeHandle == null)
        {
            aliveMembershipScopeHandle = SVClient.instance.AcquireSubscriptionScopeHandle("AlivePioneerPlus");
        }

        if (alivePioneerPlusStatus == null)
        {
            SVClient.instance.RequestProductInformation("AlivePioneerPlus");
            var aliveProduct = SVClient.instance.GetProduct("AlivePioneerPlus");
            alivePioneerPlusStatus = aliveProduct.Status;
        }

        titleText = currentPage.Name;
        textBoxText = currentPage.LeftText + "\n";

        GraphLayoutImpl.instance.PageNav.PrevPageButtonShown = false;
        GraphLayoutImpl.instance.PageNav.NextPageButtonShown = false;
        GraphLayoutImpl.instance.PageNav.NextPageButtonDisabled = false;
        GraphLayoutImpl.instance.AllowStatusAlert = false;
        
        GraphLayoutImpl.instance.LayoutAll();

        if (startState != StartState.PriorResults)
        {
            delayedState = startState == StartState.ShortPractice ? PageState.PracticeIntro : PageState.TestIntro;
        }
    }

    /// <summary>
    /// Sets mainImage from the current page. An empty path clears the image, and a resource path is
    /// loaded through the resources loader.
    /// </summary>
    private void LoadImage()
    {
        if (string.IsNullOrEmpty(currentPage.ImageFilePath))
        {
            mainImage = null;
            return;
        }

        if (currentPage.IsImageFromResources)
        {
            mainImage = TeldeTix.Resources.Load<Texture>(currentPage.ImageFilePath);
        }
        else
        {
            // A non-resource path is read from disk. A decode failure is logged and leaves the
            // previous image in place, as does a missing file.
            var bytes = System.IO.File.Exists(currentPage.ImageFilePath) ? System.IO.File.ReadAllBytes(currentPage.ImageFilePath) : null;
            // A 2x2 placeholder texture. Texture2D.LoadImage replaces its size and contents with
            // the decoded image.
            var tex = new Texture2D(2,2);
            if (bytes == null || !tex.LoadImage(bytes))
            {
                Debug.LogError("Can't load image file " + currentPage.ImageFilePath);
            }
            else
            {
                mainImage = tex;
            }
        }
    }

    /// <summary>
    /// Returns the practice sequence only in the Practice stage. Every other stage, Test included,
    /// gets the test elements.
    /// </summary>
    private Element[] GetCurrentSequence()
    {
        return currentState == PageState.Practice ? practiceElements : testElements;
    }

    /// <summary>
    /// Starts a sequence. For example, called at time 100, the countdown runs until 103, when the
    /// first element appears.
    /// </summary>
    private void SelectFirstElement()
    {
        countDownTimer = countDownInterval;
        currentElementIndex = 0;
        currentElementStartTime = UnityEngine.Time.time + countDownInterval;
    }

    /// <summary>
    /// Logs the current element's result to the session, then either shows the next element after
    /// the gap or finishes the sequence. Finishing practice queues the test intro. Finishing the
    /// test computes and sends the statistics and then asks for prior results.
    /// </summary>
    private void SelectNextElement()
    {
        var sequence = GetCurrentSequence();

        if (SVClient.instance != null)
        {
            SVClient.instance.SVSessionComment(sequence[currentElementIndex].GetSessionComment(), false);
        }
        
        // Each element after the first appears 0.25 seconds after the previous one was answered or
        // timed out.
        if (currentElementIndex < sequence.Length - 1)
        {
            currentElementIndex += 1;
            currentElementStartTime = UnityEngine.Time.time + switchElementTimeout;
        }
        else
        {
            if (currentState == PageState.Practice)
            {
                delayedState = PageState.TestIntro;
            }
            else if (currentState == PageState.Test)
            {
                if (SVClient.instance != null)
                {
                    // Only GO elements count toward reaction time and its spread. Timed-out GO
                    // elements are included at 2000 ms.
                    var goStatistics = testElements.Where(e => e.Type == ElementType.Go);
                    var reactionTime = goStatistics.Average(e => e.ReactionTime);
                    // The square root of the summed squared deviations from the mean, divided by
                    // count minus one. With 40 GO elements, the divisor is 39.
                    var variance = Mathf.Sqrt(goStatistics.Sum(e => Mathf.Pow(e.ReactionTime - reactionTime, 2)) / (goStatistics.Count() - 1));
                    // Fraction of GO elements with errors. For example, 4 missed out of 40 gives
                    // 0.1, which the P2 format shows as 10.00%. NOGO works the same over 10, so 1
                    // press gives 0.1.
                    var missedGo = testElements.Count(e => e.Type == ElementType.Go && e.IsError) * 1.0f / testGoElementsCount;
                    var missedNogo = testElements.Count(e => e.Type == ElementType.Nogo && e.IsError) * 1.0f / testNogoElementsCount;

                    // The results table text is filled in only when a client is present. Without
                    // one, the table shows an empty summary.
                    resultTable.UpdateResultText(
                        reactionTime,
                        variance,
                        missedGo,
                        missedNogo
                    );

                    SVClient.instance.SVSessionComment(string.Format(
                        "Reaction time: {0:F0}ms. Variance: {1:F0}ms. Missed GO: {2:P2}. Missed NOGO: {3:P2}",
                        reactionTime,
                        variance,
                        missedGo,
                        missedNogo), false);

                    // One self-closing command element sent to the server. It carries the start
                    // time, whole-millisecond values and fractions to four decimals.
                    string xmlString = string.Format("<{0} {1}='AddGoNogoSession' Date='{2}' ReactionTime='{3:F0}' Variance='{4:F0}' MissedGO='{5:F4}' MissedNOGO='{6:F4}' />",
                        RenviTor.TYPE_CMD,
                        RenviTor.ATT_CMD,
                        startTestTime,
                        reactionTime,
                        variance,
                        missedGo,
                        missedNogo);

                    SVClient.instance.Send(xmlString, true);
                }

                // After the test, the page goes through Loading to fetch stored sessions and then
                // shows Analyze.
                RequestPriorResults();
            }
        }
    }

    /// <summary>
    /// Clears the pending flag. With a client, it pauses the session, sends the request and queues
    /// Loading so the response can be polled. Without a client, it goes straight to Analyze.
    /// </summary>
    private void RequestPriorResults()
    {
        needRequestPriorResults = false;

        if (SVClient.instance != null)
        {
            SVClient.instance.SVSessionPause();
            SVClient.instance.SVRequestGoNogoSessions();

            isWaitingPriorResults = true;
            delayedState = PageState.Loading;
        }
        else {
            delayedState = PageState.Analyze;
        }
    }

    /// <summary>
    /// Adjusts the layout rects before the base layout uses them. For example, with HideLeftText, a
    /// text box at x=20 and main content from 300 to 1000 gives main content x=20, width 980, and
    /// an empty text box.
    /// </summary>
    public override void LayoutAll(Rect _textBoxRect, Rect _mainContentRect, Rect _titleRect, float _textMargin)
    {
        if (currentPage.HideLeftText)
        {
            _mainContentRect.width = _mainContentRect.xMax - _textBoxRect.xMin;
            _mainContentRect.x = _textBoxRect.x;
            _textBoxRect.size = Vector2.zero;
        }

        if (currentPage.MainContentOverlapsButtons)
        {
            // Stretches the main content down to the bottom edge of the Next button.
            _mainContentRect.height = GraphLayoutImpl.instance.PageNav.nextButton.rect.yMax - _mainContentRect.yMin;
        }

        base.LayoutAll(_textBoxRect, _mainContentRect, _titleRect, _textMargin);
    }
    
    /// <summary>
    /// One signal in a sequence and the result of showing it. ReactionTime is in milliseconds and
    /// stays 0 until the element has been answered or timed out.
    /// </summary>
    private class Element
    {
        public ElementType Type;
        public float ReactionTime;
        public bool IsError;
        private Texture image;

        public Element(ElementType type, Texture image)
        {
            Type = type;
            this.image = image;
        }

        /// <summary>
        /// A press on a GO element is correct, and a press on a NOGO element is an error.
        /// </summary>
        public void React(float time)
        {
            ReactionTime = time * 1000;
            IsError = Type == ElementType.Nogo;
        }

        /// <summary>
        /// No press within the limit is recorded as 2000 ms. It is an error for GO and correct for
        /// NOGO.
        /// </summary>
        public void Timeout()
        {
            ReactionTime = 2000;
            IsError = Type == ElementType.Go;
        }

        private string LabelText
        {
            get { return Type == ElementType.Go ? "GO" : "NOGO"; }
        }

        /// <summary>
        /// Draws the signal texture scaled to fit. If the texture failed to load, it draws the GO
        /// or NOGO text instead.
        /// </summary>
        public void Render(Rect rect, GUIStyle style)
        {
            if (image != null)
            {
                GUI.DrawTexture(rect, image, ScaleMode.ScaleToFit);
            }
            else
            {
                GUI.Label(rect, LabelText, style.Internal);
            }
        }

        /// <summary>
        /// Result line for the session log, for example "go 350ms correct" or "nogo 2000ms
        /// correct".
        /// </summary>
        public string GetSessionComment()
        {
            return string.Format("{0} {1:F0}ms {2}",
                Type == ElementType.Go ? "go" : "nogo",
                ReactionTime,
                IsError ? "incorrect" : "correct");
        }
    }

    /// <summary>
    /// Analyze-view table for the run just finished: a summary text, an explanation, and one row
    /// per test element. Layout must run before Render, because Render places its rows from the
    /// rects that Layout sized.
    /// </summary>
    private class ResultTable
    {
        private readonly Element[] elements;

        private GUIStyle resultTextStyle = new GUIStyle();
        private string resultText = string.Empty;

        private Rect resultTextRect;

        private readonly string explanationText = "The Second column contains your reaction time in milliseconds (a smaller number indicates a quicker reaction). The ideal reaction time for NOGO is 2000 as this means you didn't press while NOGO was shown.\n\nThe third column shows if you pressed correctly. An incorrect for NOGO means you pressed. An incorrect for GO means you didn't press at all while GO was shown.\n\n";
        private GUIStyle explanationStyle = new GUIStyle();
        private Rect explanationRect;

        private GUIStyle tableTextStyle = new GUIStyle();
        private GUIStyle tableTimeStyle = new GUIStyle();
        private Rect nameColumnRect;
        private Rect timeColumnRect;
        private Rect errorColumnRect;

        public ResultTable(Element[] elements, GUIStyle tableTextStyle)
        {
            this.elements = elements;

            resultTextStyle.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
            resultTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
            resultTextStyle.clipping = TextClipping.Overflow;
            resultTextStyle.alignment = TextAnchor.MiddleLeft;
            resultTextStyle.wordWrap = true;

            explanationStyle.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
            explanationStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
            explanationStyle.clipping = TextClipping.Overflow;
            explanationStyle.alignment = TextAnchor.MiddleLeft;
            explanationStyle.wordWrap = true;

            // Copies of the given style are kept, and the time column is right-aligned so the
            // numbers line up.
            this.tableTextStyle = new GUIStyle(tableTextStyle);
            tableTimeStyle = new GUIStyle(tableTextStyle);
            tableTimeStyle.alignment = TextAnchor.MiddleRight;
        }

        /// <summary>
        /// Stores the formatted summary. The P2 format turns a fraction such as 0.1 into 10.00%.
        /// </summary>
        public void UpdateResultText(float reactionTime, float variance, float missedGo, float missedNogo)
        {
            resultText = string.Format(
                "Reaction Time: {0:F0}ms.\nVariation: {1:F0}ms.\nMissed GO: {2:P2}.\nMissed NOGO: {3:P2}.\n\n",
                reactionTime,
                variance,
                missedGo,
                missedNogo
                );
        }

        /// <summary>
        /// Places the summary and the explanation at full width. It sizes three columns: the name
        /// column fits "nogo", the error column fits "incorrect", and the time column fits the
        /// widest reaction time across all elements. It returns the width and total height the
        /// table needs.
        /// </summary>
        public Vector2 Layout(Vector2 pos, Vector2 windowSize)
        {
            resultTextRect.position = pos;
            resultTextRect.width = windowSize.x;
            resultTextRect.height = resultTextStyle.CalcHeight(new GUIContent(resultText), resultTextRect.width);

            explanationRect.x = resultTextRect.x;
            explanationRect.y = resultTextRect.yMax + 5;
            explanationRect.width = windowSize.x;
            explanationRect.height = explanationStyle.CalcHeight(new GUIContent(explanationText), explanationRect.width);
            
            Vector2 timeColumnMaxSize = Vector2.zero;

            foreach (var element in elements)
            {
                var timeSize = tableTimeStyle.CalcSize(new GUIContent(element.ReactionTime.ToString("F0")));

                if (timeColumnMaxSize.x < timeSize.x)
                {
                    timeColumnMaxSize.x = timeSize.x;
                }

                if (timeColumnMaxSize.y < timeSize.y)
                {
                    timeColumnMaxSize.y = timeSize.y;
                }
            }

            nameColumnRect.x = pos.x;
            nameColumnRect.size = tableTextStyle.CalcSize(new GUIContent("nogo"));
            timeColumnRect.x = nameColumnRect.xMax + horizontalMargin;
            timeColumnRect.size = timeColumnMaxSize;
            errorColumnRect.x = timeColumnRect.xMax + horizontalMargin;
            errorColumnRect.size = tableTextStyle.CalcSize(new GUIContent("incorrect"));

            // All three columns share the tallest cell height, so rows line up.
            var lineHeight = Mathf.Max(nameColumnRect.height, timeColumnRect.height, errorColumnRect.height);
            nameColumnRect.height = timeColumnRect.height = errorColumnRect.height = lineHeight;

            // For example, 50 rows 20 high with 5 between them give 1000 + 245 = 1245.
            var tableHeight = lineHeight * elements.Length + verticalMargin * (elements.Length - 1);

            return new Vector2(
                Mathf.Max(explanationRect.width, errorColumnRect.xMax - nameColumnRect.xMin),
                resultTextRect.height + verticalMargin + explanationRect.height + verticalMargin + tableHeight);
        }

        public void Render()
        {
            GUI.Label(resultTextRect, resultText, resultTextStyle.Internal);
            GUI.Label(explanationRect, explanationText, explanationStyle.Internal);

            // Rows start just below the explanation. The column rects are moved down while drawing
            // and reset here on each call.
            nameColumnRect.y = timeColumnRect.y = errorColumnRect.y = explanationRect.yMax + verticalMargin;

            foreach (var element in elements)
            {
                GUI.Label(nameColumnRect, element.Type == ElementType.Go ? "go" : "nogo", tableTextStyle.Internal);
                GUI.Label(timeColumnRect, element.ReactionTime.ToString("F0"), tableTimeStyle.Internal);
                GUI.Label(errorColumnRect, element.IsError ? "incorrect" : "correct", tableTextStyle.Internal);

                nameColumnRect.y += nameColumnRect.height + verticalMargin;
                timeColumnRect.y += timeColumnRect.height + verticalMargin;
                errorColumnRect.y += errorColumnRect.height + verticalMargin;
            }
        }
    }

    /// <summary>
    /// Table and graphs of stored sessions in the Analyze view. Parse fills the items and graph
    /// values, Layout sizes the table and graphs, and Render draws them at those positions.
    /// </summary>
    private class History
    {
        private enum GraphType
        {
            ReactionTime,
            Variance,
            MissedNOGO,
            MissedGO,
            /// <summary>
            /// COUNT is the number of graph types and sizes the graph arrays.
            /// </summary>
            COUNT
        }

        /// <summary>
        /// One stored session as parsed from the history XML.
        /// </summary>
        private struct Item
        {
            public string sessionDate;
            public float reactionTime;
            public float variance;
            public float missedGo;
            public float missedNogo;
        }

        private const float graphMarginY = 10f;

        private List<Item> items = new List<Item>();

        private GUIStyle titleStyle;
        private GUIStyle tableTextStyle;
        private GUIStyle tableTimeStyle;

        private GUIStyle graphTitleStyle;
        private GUIStyle emptyGraphsLabelStyle;

        private Rect sessionDateColumnRect;
        private Rect reactionTimeColumnRect;
        private Rect varianceColumnRect;
        private Rect missedGoColumnRect;
        private Rect missedNogoColumnRect;
        private float titleY;

        private SimplePlotGraph[] graphs;
        private Rect[] graphTitleRect;
        
        private string[] graphTitles;

        private Rect emptyGraphsLabelRect;
        private readonly string emptyGraphsText = "Graphs showing your change in performance over time will be shown here once you have done more than one test.\n";

        /// <summary>
        /// A trend needs at least two sessions. With one or none, a text label takes the graphs'
        /// place.
        /// </summary>
        private bool CanShowGraphs
        {
            get { return items.Count > 1; }
        }

        /// <summary>
        /// Copies the given styles and adds one graph component per graph type to the shared
        /// object. It sets the y-axis units for each graph, and a y step for the two
        /// missed-fraction graphs.
        /// </summary>
        public History(GameObject go, GUIStyle graphTitleStyle, GUIStyle tableTextStyle)
        {
            titleStyle = new GUIStyle(tableTextStyle);
            this.tableTextStyle = new GUIStyle(tableTextStyle);
            tableTimeStyle = new GUIStyle(tableTextStyle);
            tableTimeStyle.alignment = TextAnchor.MiddleRight;

            this.graphTitleStyle = new GUIStyle(graphTitleStyle);
            this.emptyGraphsLabelStyle = new GUIStyle(graphTitleStyle);
            emptyGraphsLabelStyle.wordWrap = true;

            graphs = new SimplePlotGraph[(int)GraphType.COUNT];

            for (int i = 0; i < (int)GraphType.COUNT; i++)
            {
                graphs[i] = go.AddComponent<SimplePlotGraph>();
                graphs[i].showAxisXLabels = false;
                graphs[i].init();
            }

            graphTitleRect = new Rect[(int)GraphType.COUNT];
            graphTitles = new string[(int)GraphType.COUNT];
            
            graphTitles[(int)GraphType.ReactionTime] = GetGraphTitle(GraphType.ReactionTime);
            graphs[(int)GraphType.ReactionTime].axisYUnits = "ms";

            graphTitles[(int)GraphType.Variance] = GetGraphTitle(GraphType.Variance);
            graphs[(int)GraphType.Variance].axisYUnits = "ms";

            graphTitles[(int)GraphType.MissedGO] = GetGraphTitle(GraphType.MissedGO);
            graphs[(int)GraphType.MissedGO].axisYUnits = "%";
            graphs[(int)GraphType.MissedGO].YAxisRangeStep = 0.1f;

            graphTitles[(int)GraphType.MissedNOGO] = GetGraphTitle(GraphType.MissedNOGO);
            graphs[(int)GraphType.MissedNOGO].axisYUnits = "%";
            graphs[(int)GraphType.MissedNOGO].YAxisRangeStep = 0.5f;
        }

        /// <summary>
        /// Title drawn above each graph. COUNT and any other value get an empty string.
        /// </summary>
        private static string GetGraphTitle(GraphType graphType)
        {
            switch (graphType)
            {
                case GraphType.ReactionTime:
                    return "Reaction Time";

                case GraphType.Variance:
                    return "Variance";

                case GraphType.MissedGO:
                    return "Incorrect GO";

                case GraphType.MissedNOGO:
                    return "Incorrect NOGO";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Lays out a header row plus one row per session. The date column fits the header or the
        /// widest date, and the other columns fit their headers. The graphs are stacked below, or
        /// the empty-graphs label when fewer than two sessions exist. It returns the table width
        /// and the total height.
        /// </summary>
        public Vector2 Layout(Vector2 pos, Vector2 windowSize)
        {
            titleY = pos.y;

            sessionDateColumnRect.x = pos.x;
            sessionDateColumnRect.size = titleStyle.CalcSize(new GUIContent("Session Date"));

            foreach (var item in items)
            {
                var dateSize = tableTextStyle.CalcSize(new GUIContent(item.sessionDate));

                if (sessionDateColumnRect.width < dateSize.x)
                {
                    sessionDateColumnRect.width = dateSize.x;
                }
            }

            reactionTimeColumnRect.x = sessionDateColumnRect.xMax + verticalMargin;
            reactionTimeColumnRect.size = titleStyle.CalcSize(new GUIContent("Reaction Time"));

            varianceColumnRect.x = reactionTimeColumnRect.xMax + verticalMargin;
            varianceColumnRect.size = titleStyle.CalcSize(new GUIContent("Variance"));

            missedGoColumnRect.x = varianceColumnRect.xMax + verticalMargin;
            missedGoColumnRect.size = titleStyle.CalcSize(new GUIContent("Missed GO"));

            missedNogoColumnRect.x = missedGoColumnRect.xMax + verticalMargin;
            missedNogoColumnRect.size = titleStyle.CalcSize(new GUIContent("Missed NOGO"));

            var lineHeight = Mathf.Max(
                sessionDateColumnRect.height,
                reactionTimeColumnRect.height,
                varianceColumnRect.height,
                missedGoColumnRect.height,
                missedNogoColumnRect.height);

            sessionDateColumnRect.height = 
                reactionTimeColumnRect.height = 
                varianceColumnRect.height =
                missedGoColumnRect.height =
                missedNogoColumnRect.height = lineHeight;

            // Header plus item rows. For example, 3 sessions with 20-high lines give 20*4 + 5*3 =
            // 95.
            float tableHeight = lineHeight * (items.Count + 1) + verticalMargin * items.Count;

            if (CanShowGraphs)
            {
                // Each graph is half the window height minus a margin, capped at a third of the
                // width. For example, a window of 900 by 600 gives (600-5)/2 = 297.5, which is
                // under the 300 cap.
                var graphWidth = (windowSize.y - verticalMargin) / 2;

                if (graphWidth > windowSize.x / 3.0f)
                {
                    graphWidth = windowSize.x / 3f;
                }

                var graphRect = new Rect(pos.x, pos.y + tableHeight + horizontalMargin, windowSize.x, graphWidth);

                for (int i = 0; i < graphs.Length; i++)
                {
                    var graph = graphs[i];
                    graph.pointSize = 5;
                    graph.AAsize = 1.5f;
                    graph.showAxisXLabels = false;

                    // Each graph block is a margin, then its title, a gap and the graph itself.
                    graphRect.y += graphMarginY;
                    graphTitleRect[i].position = graphRect.position;
                    graphTitleRect[i].size = graphTitleStyle.CalcSize(new GUIContent(graphTitles[i]));
                    graphRect.y += graphTitleRect[i].height + verticalMargin;

                    graph.Frame = graphRect;
                    graphRect.y += graphWidth;
                }

                // The returned height now reaches the bottom of the last graph.
                tableHeight = graphRect.y - pos.y;
            }
            else
            {
                emptyGraphsLabelRect.position = new Vector2(pos.x, pos.y + tableHeight + horizontalMargin);
                emptyGraphsLabelRect.width = windowSize.x;
                emptyGraphsLabelRect.height = emptyGraphsLabelStyle.CalcHeight(new GUIContent(emptyGraphsText), emptyGraphsLabelRect.width);
                tableHeight = emptyGraphsLabelRect.yMax - pos.y;
            }

            return new Vector2(missedNogoColumnRect.xMax - sessionDateColumnRect.xMin, tableHeight);
        }

        /// <summary>
        /// Draws the header row at the y saved by Layout, then one row per session. Each column
        /// rect is moved down by its height plus the margin. The graphs or the empty-graphs label
        /// follow.
        /// </summary>
        public void Render()
        {
            sessionDateColumnRect.y = reactionTimeColumnRect.y = varianceColumnRect.y = missedGoColumnRect.y = missedNogoColumnRect.y = titleY;

            GUI.Label(sessionDateColumnRect, "Session Date", titleStyle.Internal);
            GUI.Label(reactionTimeColumnRect, "Reaction Time", titleStyle.Internal);
            GUI.Label(varianceColumnRect, "Variance", titleStyle.Internal);
            GUI.Label(missedGoColumnRect, "Missed GO", titleStyle.Internal);
            GUI.Label(missedNogoColumnRect, "Missed NOGO", titleStyle.Internal);

            sessionDateColumnRect.y = reactionTimeColumnRect.y = varianceColumnRect.y = missedGoColumnRect.y = missedNogoColumnRect.y = sessionDateColumnRect.yMax + verticalMargin;

            foreach (var item in items)
            {

                var currentItem = item;

                GUI.Label(sessionDateColumnRect, currentItem.sessionDate, tableTextStyle.Internal);
                GUI.Label(reactionTimeColumnRect, string.Format("{0:F0}ms", currentItem.reactionTime), tableTimeStyle.Internal);
                GUI.Label(varianceColumnRect, string.Format("{0:F0}ms", currentItem.variance), tableTimeStyle.Internal);
                GUI.Label(missedGoColumnRect, currentItem.missedGo.ToString("P2"), tableTimeStyle.Internal);
                GUI.Label(missedNogoColumnRect, currentItem.missedNogo.ToString("P2"), tableTimeStyle.Internal);

                sessionDateColumnRect.y += sessionDateColumnRect.height + verticalMargin;
                reactionTimeColumnRect.y += reactionTimeColumnRect.height + verticalMargin;
                varianceColumnRect.y += varianceColumnRect.height + verticalMargin;
                missedGoColumnRect.y += missedGoColumnRect.height + verticalMargin;
                missedNogoColumnRect.y += missedNogoColumnRect.height + verticalMargin;
            }

            if (CanShowGraphs)
            {
                for (int i = 0; i < graphs.Length; i++)
                {
                    var graph = graphs[i];
                    GUI.Label(graphTitleRect[i], graphTitles[i], graphTitleStyle.Internal);
                    graph.render();
                }
            }
            else
            {
                GUI.Label(emptyGraphsLabelRect, emptyGraphsText, emptyGraphsLabelStyle.Internal);
            }
        }

        /// <summary>
        /// Replaces the items with the sessions found in the XML. The root is either a Sessions
        /// element or an element with a Sessions child. It returns false when neither exists. A
        /// session missing any of the five attributes, or with a value that does not parse as a
        /// float, is skipped.
        /// </summary>
        public bool Parse(string xml)
        {
            items = new List<Item>();

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            if (doc.DocumentElement == null)
            {
                return false;
            }

            var sessionsList = doc.DocumentElement.Name.Equals("Sessions") ? doc.DocumentElement : doc.DocumentElement.SelectSingleNode("Sessions");

            if (sessionsList == null)
            {
                return false;
            }

            foreach (XmlNode sessionNode in sessionsList.ChildNodes)
            {
                if (sessionNode.Attributes["Date"] != null &&
                    sessionNode.Attributes["ReactionTime"] != null &&
                    sessionNode.Attributes["Variance"] != null &&
                    sessionNode.Attributes["MissedGO"] != null &&
                    sessionNode.Attributes["MissedNOGO"] != null)
                {
                    var item = new Item();

                    item.sessionDate = sessionNode.Attributes["Date"].Value;

                    if (float.TryParse(sessionNode.Attributes["ReactionTime"].Value, out item.reactionTime) &&
                        float.TryParse(sessionNode.Attributes["Variance"].Value, out item.variance) &&
                        float.TryParse(sessionNode.Attributes["MissedGO"].Value, out item.missedGo) &&
                        float.TryParse(sessionNode.Attributes["MissedNOGO"].Value, out item.missedNogo))
                    {
                        items.Add(item);
                    }
                }
            }

            // Each graph gets one value per kept session, in document order, and is marked to lay
            // out again.
            graphs[(int)GraphType.ReactionTime].values = items.Select(i => i.reactionTime).ToArray();
            graphs[(int)GraphType.Variance].values = items.Select(i => i.variance).ToArray();
            graphs[(int)GraphType.MissedGO].values = items.Select(i => i.missedGo).ToArray();
            graphs[(int)GraphType.MissedNOGO].values = items.Select(i => i.missedNogo).ToArray();

            foreach (var graph in graphs)
            {
                graph.NeedLayout = true;
            }

            return true;
        }
    }

    /// <summary>
    /// Resumes the session, then reloads the current workshop so the test runs again.
    /// </summary>
    private void OnRepeatTestButtonClick()
    {
        if (SVClient.instance != null)
        {
            SVClient.instance.SVSessionResume();
        }
        Singleton<CustomWorkshops>.Instance.ReloadCurrentWorkshop();
    }
}
