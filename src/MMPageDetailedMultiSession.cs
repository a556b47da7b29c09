/*
 * Builds a scrolling page of bar graphs that compare session statistics across several sessions,
 * with a title, legend text, an empty-data note per graph and done, zoom in and zoom out buttons.
 * InitPage decides which statistics to show and sizes a set of parallel arrays, all indexed by
 * position in graphStatisticTypes. While in the Loading section, PassOnGUIPage waits for
 * SessionReview to be ready and then calls CreateGraphs once per pass, which adds one SRBarGraph
 * at a time and, after the last, calls DefineGraphs and sets isLoaded. The page then switches to
 * Main, LayoutPage positions every graph inside a vertical scroll view, and PassOnGUIPage draws
 * them and handles scrolling and zoom. CleanupPage destroys the graph components and their shared
 * game object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.Widgets.Primitives;
using Font = TeldeTix.UnityEngine.Font;
using TextStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;
using SessionStatistics = TeldeTix.SessionStatistics;


//  This plugin shows multiple session's bar graphs of measurement data

public partial class MMPageDetailedMultiSession : MMPageBase
{
    public MMPageDetailedMultiSession() : base()
    {
    }

    /// <summary>
    /// Visible viewport of the scroll view; after layout it spans 95% of screen width, below the
    /// title and above the bottom button strip.
    /// </summary>
    private Rect scrollRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Full scrollable content size: tall enough for every graph plus the gaps between them.
    /// </summary>
    private Rect scrollAreaRect = new Rect(0, 0, 0, 0);
    private Rect titleRect = new Rect(0, 0, 0, 0);
    private Rect loadingRect = new Rect(0, 0, 0, 0);

    private float backButtonPercentX = 0.1f;
    private float backButtonRatio = 2.0f;

    TextStyle titleStyle = new TextStyle();
    GUIStyle graphBGStyle = new GUIStyle();
    TextStyle graphTitleStyle = new TextStyle();
    TextStyle graphLegendStyle = new TextStyle();
    TextStyle suggestionTextStyle = new TextStyle();

    /// <summary>
    /// Number of graphs that together fill the scroll viewport's height; graphRectHeight is the
    /// viewport height divided by this.
    /// </summary>
    int graphNumPerScroll = 2;
    /// <summary>
    /// Vertical gap between graphs, as a fraction of one graph's height.
    /// </summary>
    float graphMarginsYPercent = 0.1f;
    /// <summary>
    /// Width of each graph background as a fraction of the scroll content width; the space to its
    /// left holds the title and legend text.
    /// </summary>
    float graphRectXPercent = 0.75f;
    /// <summary>
    /// Gap kept at the right of each graph, as a fraction of the scroll content width.
    /// </summary>
    float graphMarginRight = 0.05f;

    private PageSection currentSection;
    private string loadingText;
    private bool isLoaded;

    private Vector2 scrollPos = new Vector2(0, 0);

    private bool creatingGraphs;
    private string titleText;

    // different graphs to show at different resolution of the unity content
    List<SessionStatistics.StatisticType> graphStatisticTypes = new List<SessionStatistics.StatisticType>() {
            SessionStatistics.StatisticType.PercentToTargetAverage,
            SessionStatistics.StatisticType.PercentToTargetAverageFirstThird,
            SessionStatistics.StatisticType.PercentToTargetAverageLastThird
        };

    // these are fixed as textures can't be loaded outside of a main thread call (in this case, InitPage(MainMenuNav.MMPage))
    private Texture graphBG;

    private Rect[] graphRects;
    private Rect[] graphTitleRect;
    private Rect[] graphStatsRect;

    /// <summary>
    /// Row 0 holds each graph's title text and row 1 its statistics text, drawn in graphTitleRect
    /// and graphStatsRect respectively.
    /// </summary>
    private string[,] graphLegend;

    private float graphRectHeight;
    private float graphMarginY;

    bool useSCL;
    bool useBVP;

    private SRBarGraph[] barGraph;
    /// <summary>
    /// How many slots of barGraph CreateGraphs has filled so far; slots at or beyond this index are
    /// still null.
    /// </summary>
    int createdBarGraphCount;

    /// <summary>
    /// Per-graph message shown when a graph has no data; graphStatusRect height 0 means no message
    /// is drawn.
    /// </summary>
    string[] graphStatus;
    Rect[] graphStatusRect;

    GameObject go;

    TextStyle graphStatusStyle;

    // define graph titles, stats, status messages, etc.
    const int originalGraphTitleFontSize = 18;
    Font originalGraphTitleFont;

    /// <summary>
    /// Scroll wheel delta of the most recent ScrollWheel event, used on the next Layout event to
    /// decide the direction to move.
    /// </summary>
    float eventCurrentDeltaY = 0.0f;

    /// <summary>
    /// Set by a ScrollWheel event and cleared on the following Layout event, once the scroll
    /// position has been checked.
    /// </summary>
    bool possibleNeedScroll = false;
    float prevScrollViewY = 0;
    /// <summary>
    /// Smallest observed per-event scroll step in pixels; -1 means no step has been measured yet.
    /// </summary>
    int deltaY = -1;

    // these are fixed as textures can't be loaded outside of a main thread call (in this case, InitPage(MainMenuNav.MMPage))
    SimpleButton buttonDone;
    SimpleButton buttonZoomIn;
    SimpleButton buttonZoomOut;
    SimpleButton.LayoutDetails buttonDoneLayoutDetails;
    SimpleButton.LayoutDetails buttonZoomInLayoutDetails;
    SimpleButton.LayoutDetails buttonZoomOutLayoutDetails;

    TextStyle bottomButtonStyle;

    /// <summary>
    /// Passed as scaleFactor to all three bottom buttons.
    /// </summary>
    private const float BottomButtonScaleFactor = 0.5555556f;
    private const bool LegacyMeasurementList = false;

    /// <summary>
    /// Runs once when the page is set up: loads button and background textures, builds the
    /// statistic list from the current filter and available feedback classes, sets up text styles,
    /// then sizes every per-graph array to the final list length.
    /// </summary>
    public override void InitPage(MainMenuNav.MMPage page)
    {
        Texture iconHoverTexture = Resources.Load<Texture>("gui/MainMenu/MMCaret");
        Texture iconTexture = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");

        buttonDone = new SimpleButton() { text = "done", iconNormal = iconHoverTexture, iconHover = iconTexture, scaleFactor = BottomButtonScaleFactor, enabled = true, alignment = TextAnchor.MiddleCenter, acceptsUserInput = true};
        buttonZoomIn = new SimpleButton() { text = "zoom in", scaleFactor = BottomButtonScaleFactor, enabled = true, alignment = TextAnchor.MiddleCenter, acceptsUserInput = true };
        buttonZoomOut = new SimpleButton() { text = "zoom out", scaleFactor = BottomButtonScaleFactor, enabled = true, alignment = TextAnchor.MiddleCenter, acceptsUserInput = true };

        bottomButtonStyle = new TextStyle();
        bottomButtonStyle.clipping = TextClipping.Overflow;
        bottomButtonStyle.hover.textColor = new Color(1f, 1f, 1f, 1f);
        bottomButtonStyle.alignment = TextAnchor.MiddleLeft;
        bottomButtonStyle.font = Calc.DefaultFontProvider.GetFont(15);
        bottomButtonStyle.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);
        bottomButtonStyle.normal.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
        bottomButtonStyle.hover.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");

        // With no SVClient instance, useSCL and useBVP stay at their default false, so BVP and SCL
        // graphs are left out.
        if(SVClient.instance != null)
        {
            // In simulation or review runs the BVP and SCL graphs are shown even when those
            // feedback classes are not available.
            bool simulationOrReview = (SVClient.instance.IsSimulation || SVClient.instance.GetRunMode() == SVClient.RunMode.Review);
            useSCL = SVClient.instance.FeedbackClassAvailable("SCL") || simulationOrReview;
            useBVP = SVClient.instance.FeedbackClassAvailable("BVP") || simulationOrReview;
        }

        // procedure for multi-session graphs
        {
            string feedbackStatisticMeasurementId = PlotGraph.GetFeedbackClassPrimaryMeasurementId(SessionReview.CurrentFilter.StatisticFeedback);
            // Smoothness average is skipped when the filter's feedback statistic already uses the
            // heart rate smoothness measurement.
            if (feedbackStatisticMeasurementId != PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.HeartRateSmoothness))
            {
                graphStatisticTypes.Add(SessionStatistics.StatisticType.SmoothnessAverage);
            }
            graphStatisticTypes.Add(SessionStatistics.StatisticType.SmoothnessDifficultyPercent);

            if (SVClient.instance != null && SVClient.instance.IsPioneerVersion)
            {
                graphStatisticTypes.Add(SessionStatistics.StatisticType.LFHFRatio);
                graphStatisticTypes.Add(SessionStatistics.StatisticType.rMSSD);
            }

            graphStatisticTypes.Add(SessionStatistics.StatisticType.RawSmoothnessAverage);

            graphStatisticTypes.Add(SessionStatistics.StatisticType.HRAverage);
            graphStatisticTypes.Add(SessionStatistics.StatisticType.HRAverageChange);
            graphStatisticTypes.Add(SessionStatistics.StatisticType.HRRangeAverage);

            graphStatisticTypes.Add(SessionStatistics.StatisticType.BreathTime);

            if (useBVP)
            {
                graphStatisticTypes.Add(SessionStatistics.StatisticType.BVPAmplitudeAverage);
                graphStatisticTypes.Add(SessionStatistics.StatisticType.BVPAmplitudeChange);
            }

            if (useSCL)
            {
                graphStatisticTypes.Add(SessionStatistics.StatisticType.SCLAverage);
            }

            string valenceType = PlotGraph.GetFeedbackClassPrimaryMeasurementId("Valence");
            // Valence is added only when it has a primary measurement and that measurement is not
            // the one the filter's feedback statistic already uses; arousal below follows the same
            // rule.
            if (valenceType != null && valenceType != feedbackStatisticMeasurementId)
            {
                graphStatisticTypes.Add(SessionStatistics.StatisticType.ValenceAverage);
            }
            string arousalType = PlotGraph.GetFeedbackClassPrimaryMeasurementId("Arousal");
            if (arousalType != null && arousalType != feedbackStatisticMeasurementId)
            {
                graphStatisticTypes.Add(SessionStatistics.StatisticType.ArousalAverage);
            }

            string spO2Type = PlotGraph.GetFeedbackClassPrimaryMeasurementId("SpO2");
            // SpO2 is added when it has a primary measurement and the filter's feedback statistic
            // is not the SpO2 measurement.
            if (spO2Type != null && feedbackStatisticMeasurementId != PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.SpO2))
            {
                graphStatisticTypes.Add(SessionStatistics.StatisticType.SpO2Average);
            }
            if (SVClient.instance != null)
            {
                if (SVClient.instance.FeedbackClassAvailable("Temp"))
                {
                    // Only one temperature graph is added, in the scale the client currently uses.
                    if (SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius)
                    {
                        graphStatisticTypes.Add(SessionStatistics.StatisticType.TempCAverage);
                    }
                    else
                    {
                        graphStatisticTypes.Add(SessionStatistics.StatisticType.TempFAverage);
                    }
                }

                if (SVClient.instance.FeedbackClassAvailable("Respiration"))
                {
                    // Respiration is graphed either in breaths per minute or in the other belt
                    // unit, following the active user's setting.
                    if (ActiveUser.instance.IsBreathsPerMinute)
                    {
                        graphStatisticTypes.Add(SessionStatistics.StatisticType.RespirationRateFromBeltBPMAverage);
                    }
                    else
                    {
                        graphStatisticTypes.Add(SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage);
                    }
                }
                if (SVClient.instance.FeedbackClassAvailable("EMG"))
                {
                    graphStatisticTypes.Add(SessionStatistics.StatisticType.EMGAverage);
                }
            }

            // setup styles and textures
            titleStyle.font = Calc.DefaultFontProvider.GetFont(20);
            titleStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
            titleStyle.clipping = TextClipping.Overflow;
            titleStyle.alignment = TextAnchor.UpperRight;

            // Create the unzoomed bar graph title fonts for the time being
            originalGraphTitleFont = Calc.DefaultFontProvider.GetFont(originalGraphTitleFontSize);

            graphTitleStyle.font = originalGraphTitleFont;
            graphTitleStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 0.8f);
            graphTitleStyle.clipping = TextClipping.Overflow;
            graphTitleStyle.alignment = TextAnchor.LowerRight;
            graphTitleStyle.wordWrap = true;

            graphLegendStyle.font = Calc.DefaultFontProvider.GetFont(14);
            graphLegendStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 0.8f);
            graphLegendStyle.clipping = TextClipping.Overflow;
            graphLegendStyle.alignment = TextAnchor.UpperRight;
            graphLegendStyle.wordWrap = true;

            suggestionTextStyle.font = Calc.DefaultFontProvider.GetFont(16);
            suggestionTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
            suggestionTextStyle.clipping = TextClipping.Overflow;
            suggestionTextStyle.alignment = TextAnchor.MiddleLeft;
            suggestionTextStyle.wordWrap = true;

            graphBG = Resources.Load<Texture>("gui/MainMenu/MMGraphBG");
            graphBGStyle.normal.background = (Texture2D)graphBG;

            // Two-line page title; the category name is passed through RTLSupport.FixTextDirection
            // before formatting.
            titleText = string.Format("{0} Multi Session Review\r\nfor {1}", RTLSupport.FixTextDirection(SessionReview.CurrentTrainingCategoryDisplayName), ActiveUser.instance.NameToDisplay);
        }

        // initialize data
        graphRects = new Rect[graphStatisticTypes.Count];

        graphTitleRect = new Rect[graphStatisticTypes.Count];
        graphStatsRect = new Rect[graphStatisticTypes.Count];

        graphLegend = new string[2, graphStatisticTypes.Count];

        barGraph = new SRBarGraph[graphStatisticTypes.Count];

        graphStatusRect = new Rect[graphStatisticTypes.Count];
        graphStatus = new string[graphStatisticTypes.Count];
        // Status text starts as a copy of the graph title style but without wrapping and centred
        // in its rect.
        graphStatusStyle = new TextStyle(graphTitleStyle);
        graphStatusStyle.wordWrap = false;
        graphStatusStyle.alignment = TextAnchor.MiddleCenter;
    }

    /// <summary>
    /// Places the three bottom buttons right-aligned against the right edge of scrollRect, from
    /// right to left zoom out, zoom in, done, with 2-pixel gaps, and returns their total width and
    /// tallest height. It reads scrollRect before LayoutPage shrinks it for the buttons, so the
    /// buttons land in the strip that is then cut off the scroll view.
    /// </summary>
    private Vector2 LayoutBottomButtons()
    {
        buttonDoneLayoutDetails = buttonDone.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);

        buttonZoomInLayoutDetails = buttonZoomIn.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
        buttonZoomOutLayoutDetails = buttonZoomOut.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);

        // Height shared by all three buttons is the tallest of their intrinsic heights.
        float contentHeight = Mathf.Max(new float[] { buttonDoneLayoutDetails.contentIntrinsicSize.y,
                                                      buttonZoomInLayoutDetails.contentIntrinsicSize.y,
                                                      buttonZoomOutLayoutDetails.contentIntrinsicSize.y });

        float contentWidth = buttonDoneLayoutDetails.contentIntrinsicSize.x + 2.0f + buttonZoomInLayoutDetails.contentIntrinsicSize.x + 2.0f + buttonZoomOutLayoutDetails.contentIntrinsicSize.x;

        // Starts at the right edge; the top sits 1.2 button heights above the current scrollRect
        // bottom, e.g. height 20 puts the top 24 pixels above it.
        Rect buttonRect = new Rect() { x = this.scrollRect.x + this.scrollRect.width, y = this.scrollRect.y + this.scrollRect.height - 1.2f * contentHeight, height = contentHeight };

        buttonRect.width = buttonZoomOutLayoutDetails.contentIntrinsicSize.x;
        buttonRect.x -= buttonZoomOutLayoutDetails.contentIntrinsicSize.x;
        buttonZoomOut.rect = buttonRect;

        buttonRect.width = buttonZoomInLayoutDetails.contentIntrinsicSize.x;
        buttonRect.x -= 2.0f + buttonZoomInLayoutDetails.contentIntrinsicSize.x;
        buttonZoomIn.rect = buttonRect;

        buttonRect.width = buttonDoneLayoutDetails.contentIntrinsicSize.x;
        buttonRect.x -= 2.0f + buttonDoneLayoutDetails.contentIntrinsicSize.x;
        buttonDone.rect = buttonRect;

        return new Vector2(contentWidth, contentHeight);
    }

    /// <summary>
    /// Recomputes rects for the current section. For Main it needs every barGraph slot filled,
    /// which holds because Main is entered only after CreateGraphs reports isLoaded.
    /// </summary>
    public override void LayoutPage()
    {
        mainContentRect = new Rect(0f, 0f, Screen.width, Screen.height);
        // Reset on each layout; the Loading section sets it again through CreateGraphs.
        isLoaded = false;

        switch (currentSection)
        {
            case PageSection.Loading:
                loadingText = "loading, please wait...";
                Vector2 loadingSize = suggestionTextStyle.CalcSize(new GUIContent(loadingText));
                loadingRect.width = loadingSize.x;
                loadingRect.height = loadingSize.y;
                // Centres the loading message on the screen at its measured text size.
                loadingRect = Calc.AlignRectInRect(loadingRect, mainContentRect, Calc.Align.CenterCenter, new Vector2(0f, 0f), true);
                break;
            case PageSection.Main:

                // reserved page areas
                titleRect = Calc.SizeRectInRect(mainContentRect, 0.95f, 0.08f, Calc.Align.TopLeft, new Vector2(0f, 0f), 0f, true);

                scrollRect = Calc.SizeRectInRect(mainContentRect, 0.95f, 1.0f, Calc.Align.CenterLeft, new Vector2(0f, 0f), 0f, true);
                // Scroll view starts under the title and loses the title's height so it still ends
                // at the screen bottom.
                scrollRect.y += titleRect.height;
                scrollRect.height -= titleRect.height;

                Vector2 buttonLayoutDetails = LayoutBottomButtons();

                // Removes 2.2 button heights from the bottom; e.g. with button height 20 the
                // scroll view shrinks by 44 while the buttons occupy the lower 24 to 4 pixels of
                // that strip.
                scrollRect.height -= (buttonLayoutDetails.y * 2.2f);

                // Example: a 600-pixel viewport gives 300-pixel graphs and 30-pixel gaps; nine
                // graphs then need 9 × 300 + 8 × 30 = 2940 pixels of content.
                graphRectHeight = scrollRect.height / graphNumPerScroll;
                graphMarginY = graphRectHeight * graphMarginsYPercent;

                scrollAreaRect.height = graphRectHeight * graphStatisticTypes.Count + graphMarginY * (graphStatisticTypes.Count - 1);
                
                // vertical scroll prevent left and right scroll
                scrollAreaRect.width = scrollRect.width - 16;

                // Both zoom buttons start disabled and are enabled below if any graph can zoom
                // that way.
                buttonZoomIn.enabled = false;
                buttonZoomOut.enabled = false;

                for ( int i = 0; i < graphStatisticTypes.Count; i++)
                {
                    graphRects[i].y = i * (graphRectHeight + graphMarginY);
                    graphRects[i].height = graphRectHeight;

                    graphRects[i].width = scrollAreaRect.width * graphRectXPercent;
                    // Places the graph's right edge at 95% of the content width; with width W the
                    // graph spans 0.2W to 0.95W.
                    graphRects[i].x = scrollAreaRect.width * (1.0f - graphMarginRight) - graphRects[i].width;

                    // Title and stats text fill 95% of the space left of the graph; their x stays
                    // at 0 since it is never set.
                    graphTitleRect[i].width = graphRects[i].x * 0.95f;
                    graphTitleRect[i].y = graphRects[i].y;
                    // Title takes the top 20% of the graph's height and the statistics text the
                    // remaining 80% beneath it.
                    graphTitleRect[i].height =  graphRectHeight * 0.2f;

                    graphStatsRect[i].width = graphTitleRect[i].width;
                    graphStatsRect[i].y = graphTitleRect[i].y + graphTitleRect[i].height;
                    graphStatsRect[i].height = graphRectHeight - graphTitleRect[i].height;

                    barGraph[i].showAxisXLabels = false;
                    barGraph[i].showAxisYLabels = true;
                    barGraph[i].axisYLabelsManual = false;

                    // Plot area is 90% by 80% of the graph rect, centred, leaving a margin for
                    // axis labels.
                    barGraph[i].mainRect = Calc.SizeRectInRect(graphRects[i], 0.9f, 0.8f, Calc.Align.CenterCenter, new Vector2(0f, 0f), 0f, true); ;

                    barGraph[i].layout();

                    if (!barGraph[i].Empty)
                    {
                        // A zero height tells PassOnGUIPage not to draw a status message for this
                        // graph.
                        graphStatusRect[i].height = 0.0f;
                    }
                    else
                    {
                        graphStatus[i] = "No data were recorded for this channel";

                        // The message sits in the band between the bottom of the plot area and the
                        // bottom of the graph rect, about the lower 10% of the graph.
                        graphStatusRect[i] = barGraph[i].mainRect;
                        graphStatusRect[i].y += graphStatusRect[i].height;
                        graphStatusRect[i].height = graphRects[i].y + graphRects[i].height - graphStatusRect[i].y;

                        // Resets the font to the unzoomed title font before sizing the message to
                        // its band.
                        graphStatusStyle.font = originalGraphTitleFont;

                        int fontSize;
                        Calc.CalcSize(graphStatusStyle, graphStatus[i], new Vector2(graphStatusRect[i].width, graphStatusRect[i].height), originalGraphTitleFontSize, out fontSize);
                    }

                    if (barGraph[i].CanZoomIn)
                    {
                        buttonZoomIn.enabled = true;
                    }

                    if (barGraph[i].CanZoomOut)
                    {
                        buttonZoomOut.enabled = true;
                    }
                }
                break;
            default:
                break;
        }
    }

    // only need to make once for all the textures, which will be used when scrolling
    private void CreateGraphs()
    {
        if (!creatingGraphs)
        {
            // All bar graph components live on this one game object; its camera has clear flags
            // set to Nothing, so it does not clear what is already on screen.
            go = new GameObject("ECGGraph");
            go.AddComponent<Camera>();
            go.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;

            creatingGraphs = true;
        }

        if (createdBarGraphCount < graphStatisticTypes.Count)
        {
            barGraph[createdBarGraphCount] = go.AddComponent<SRBarGraph>();
            barGraph[createdBarGraphCount].SetDataType(graphStatisticTypes[createdBarGraphCount]);
            // Each graph starts fully zoomed out, before its zoom handler is attached.
            barGraph[createdBarGraphCount].ZoomOutMax();

            barGraph[createdBarGraphCount].ZoomLevelChange += new System.Action<SRBarGraph>(OnZoomLevelChanged);

            createdBarGraphCount++;
        }
        else if (!isLoaded)
        {
            DefineGraphs();
            isLoaded = true;
        }
    }

    /// <summary>
    /// Draws the page for the current section on every GUI event; the Loading branch also drives
    /// graph creation and the switch to Main.
    /// </summary>
    public override void PassOnGUIPage()
    {
        switch (currentSection)
        {
            case PageSection.Loading:

                // Graph creation and the loading message wait until SessionReview reports the data
                // for every listed statistic is ready for use.
                if (!isLoaded && SessionReview.IsReadyForUse(graphStatisticTypes))
                {
                    GUI.Label(loadingRect, loadingText, suggestionTextStyle.Internal);
                    CreateGraphs();
                }

                if (isLoaded)
                {
                    currentSection = PageSection.Main;
                    // Set because the Main rects and graph positions are computed only in the Main
                    // branch of LayoutPage.
                    guiNeedsLayout = true;

                    FireOneShotReadyEvent();
                }
                break;

            case PageSection.Main:

                GUI.Label(titleRect, titleText, titleStyle.Internal);

                EventType currentEventType = Event.current.type;

                // Remembers the position at the start of the Layout event that follows a scroll
                // wheel event, so movement during this pass can be measured.
                if(possibleNeedScroll && currentEventType == EventType.Layout)
                {
                    prevScrollViewY = scrollPos.y;
                }

                scrollPos = GUI.BeginScrollView(scrollRect, scrollPos, scrollAreaRect);
                for ( int i = 0; i < graphStatisticTypes.Count; i++)
                {
                    GUI.Label(graphRects[i], "", graphBGStyle);

                    // Each graph receives the current scroll offset and the viewport rect for its
                    // drawing.
                    barGraph[i].Render(this.scrollPos, ref this.scrollRect);

                    GUI.Label(graphTitleRect[i], this.graphLegend[0, i], graphTitleStyle.Internal);
                    GUI.Label(graphStatsRect[i], this.graphLegend[1, i], graphLegendStyle.Internal);

                    if (graphStatusRect[i].height > 0.0f)
                    {
                        GUI.Label(graphStatusRect[i], graphStatus[i], graphStatusStyle.Internal);
                    }
                }
                GUI.EndScrollView();

                // Scroll wheel correction: if the view moved, the smallest move seen becomes the
                // step, e.g. moves of 30 then 20 pixels leave deltaY at 20. If it did not move,
                // the view is moved by the raw wheel delta until a step has been measured, then by
                // deltaY in the wheel's direction.
                if (currentEventType == EventType.Layout && possibleNeedScroll)
                {
                    // If the view has moved since the scroll wheel event, keep the smallest distance it moved.
                    // Otherwise move it by that distance in the direction of the scroll wheel event.
                    if (prevScrollViewY != scrollPos.y)
                    {
                        if( deltaY < 0)
                        {
                            // The difference is truncated to an int before taking its size, e.g. a
                            // move from 100 to 130.4 records 30.
                            deltaY = Math.Abs((int)(prevScrollViewY - scrollPos.y));
                        }
                        else
                        {
                            deltaY = Math.Min(deltaY, Math.Abs((int)(prevScrollViewY - scrollPos.y)));
                        }
                    }
                    else if(deltaY < 0)
                    {
                        scrollPos.y += eventCurrentDeltaY;
                    }
                    else
                    {
                        if (eventCurrentDeltaY > 0.0f)
                        {
                            scrollPos.y += deltaY;
                        }
                        else
                        {
                            scrollPos.y -= deltaY;
                        }
                    }

                    possibleNeedScroll = false;
                    prevScrollViewY = scrollPos.y;
                }

                // Only records the wheel event; the correction happens on the next Layout event.
                if (currentEventType == EventType.ScrollWheel)
                {
                    possibleNeedScroll = true;
                    prevScrollViewY = scrollPos.y;
                    eventCurrentDeltaY = Event.current.delta.y;
                }

                // completion button
                if (buttonDone.Click(bottomButtonStyle.Internal, buttonDoneLayoutDetails))
                {
                    MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
                }

                bool zoomLevelChanged = false;
                // Zoom applies to every graph at once; the enabled state of both buttons is
                // recomputed below from all graphs.
                if (buttonZoomIn.Click(bottomButtonStyle.Internal, buttonZoomInLayoutDetails))
                {
                    zoomLevelChanged = true;

                    for (int i = 0; i < graphStatisticTypes.Count; i++)
                    {
                        barGraph[i].ZoomIn();
                    }
                }

                if (buttonZoomOut.Click(bottomButtonStyle.Internal, buttonZoomOutLayoutDetails))
                {
                    zoomLevelChanged = true;

                    for (int i = 0; i < graphStatisticTypes.Count; i++)
                    {
                        barGraph[i].ZoomOut();
                    }
                }

                if(zoomLevelChanged)
                {
                    buttonZoomIn.enabled = false;
                    buttonZoomOut.enabled = false;

                    for (int i = 0; i < graphStatisticTypes.Count; i++)
                    {
                        if (barGraph[i].CanZoomIn)
                        {
                            buttonZoomIn.enabled = true;
                        }

                        if (barGraph[i].CanZoomOut)
                        {
                            buttonZoomOut.enabled = true;
                        }
                    }
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Destroys each bar graph component, then the game object that holds them.
    /// </summary>
    public override void CleanupPage()
    {
        for (int i = 0; i < graphStatisticTypes.Count; i++)
        {
            UnityEngine.Object.Destroy(barGraph[i]);
        }

        UnityEngine.GameObject.Destroy(go);
    }

    /// <summary>
    /// Reports ready once loading has finished and the Main section is active.
    /// </summary>
    public override bool Ready
    {
        get { return currentSection == PageSection.Main; }
    }

    public enum PageSection
    {
        Loading = 0,
        Main = 1
    };

    /// <summary>
    /// Handler attached to every graph's ZoomLevelChange event; enables each zoom button if any
    /// graph can still zoom that way. Null slots, which CreateGraphs has not filled yet, are
    /// skipped.
    /// </summary>
    private void OnZoomLevelChanged(SRBarGraph sender)
    {
        buttonZoomIn.enabled = false;
        buttonZoomOut.enabled = false;

        for (int i = 0; i < graphStatisticTypes.Count; i++)
        {
            if (barGraph[i] == null)
            {
                continue;
            }
            if (barGraph[i].CanZoomIn)
            {
                buttonZoomIn.enabled = true;
            }
            if (barGraph[i].CanZoomOut)
            {
                buttonZoomOut.enabled = true;
            }
        }
    }
}
