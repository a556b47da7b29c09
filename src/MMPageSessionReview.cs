/*
 * Shows the review page for one session: a title, user and history roll buttons, a
 * percent-to-target plot of the session, an average line under the graph and a suggestion message
 * built from three summary statistics. InitPage builds styles, controls and a camera object that
 * carries the PlotGraph, then starts in HistorySectionInit or Loading depending on whether history
 * statistics have arrived. PassUpdate moves the page through its states: it fills the history
 * dropdown once statistics arrive, fetches the last summary of the current set and asks the client
 * for the session file. When the client reports the session parsed, it sets up the graph and the
 * Detailed View menu and switches to Main. LayoutPage computes rects for the current state,
 * PassOnGUIPage draws them and opens other pages on clicks, and CleanupPage closes the alert, may
 * end the review and destroys the graph object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using static Calc;
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.GUI;
using TeldeTix.SessionPlayback;
using TeldeTix.SessionStatistics;
using TeldeTix.UnityEngine;

using Application = UnityEngine.Application;
using Object = System.Object;
using TextAlignment = UnityEngine.TextAlignment;
using TextAnchor = UnityEngine.TextAnchor;
using Rect = UnityEngine.Rect;
using Texture = UnityEngine.Texture;
using Time = UnityEngine.Time;
using Color = UnityEngine.Color;
using Random = System.Random;
using FontStyle = UnityEngine.FontStyle;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;

public class MMPageSessionReview : MMPageBase
{
    private Texture reviewBGImage;
    private Texture graphBGImage;
    private Rect reviewBGRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Width and height fractions of mainContentRect taken by the review background in Main layout.
    /// </summary>
    float backgroundPercentX = 0.9f;
    float backgroundPercentY = 0.77f;
    private Rect graphBGRect = new Rect(0, 0, 0, 0);
    private string multiSessionTitle = "Session Review";
    /// <summary>
    /// Appended to the title after ": " only when not empty.
    /// </summary>
    private string sessionNameTitle = "";
    private string titleText;
    private string suggestionText = "";
    /// <summary>
    /// Label under the graph: category name or session type, optionally followed by the rounded
    /// average percent.
    /// </summary>
    private string textAvgSmothness;
    private Rect titleRect = new Rect(0, 0, 0, 0);
    private Rect reviewRect = new Rect(0, 0, 0, 0);
    private Rect suggestionRect = new Rect(0, 0, 0, 0);
    private Rect avgTextRect = new Rect(0, 0, 0, 0);
    private MMReviewNavigationBar navBar = new MMReviewNavigationBar();
    /// <summary>
    /// The back button width is mainContentRect.width * 0.1 / 2, e.g. 1000 px gives 50 px; that
    /// width also bounds the nav bar height.
    /// </summary>
    float backButtonPercentX = 0.1f;
    float backButtonRatio = 2f;
    private RollButton userButton = new RollButton();
    private DropdownListButton moreInfoButton = new DropdownListButton();
    /// <summary>
    /// HistorySectionInit waits for history statistics, Loading waits for the summary and parsed
    /// session, Main draws the review.
    /// </summary>
    private enum Page { HistorySectionInit, Loading, Main }
    private Page currentPage = Page.Loading;
    private Rect loadingRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Fraction of the review background height used for the user and history buttons.
    /// </summary>
    float upperButtonsPercentY = 0.10f;
    private GUIStyle titleStyle = new GUIStyle();
    private GUIStyle suggestionTextStyle = new GUIStyle();
    private GUIStyle avgTextStyle = new GUIStyle();
    private string loadingText;
    /// <summary>
    /// Cleared after the first request so the session file is requested only once per page
    /// instance.
    /// </summary>
    private bool requestSessionFromServer = true;
    /// <summary>
    /// Groups the history roll button, its dropdown and the items; each item's array index is the
    /// data given to the dropdown, so a selection maps straight back into itemData.
    /// </summary>
    struct Section
    {
        public RollButton button;
        public DropdownList popUp;
        public MMPageMultiSession.SectionItem[] itemData;
    }

    /// <summary>
    /// Held as a struct field and always accessed through the field, so assignments to its members
    /// change the stored value rather than a copy.
    /// </summary>
    private Section historySection;
    private PlotGraph plotGraph;
    /// <summary>
    /// Carries the Camera and PlotGraph; destroyed in CleanupPage.
    /// </summary>
    private GameObject go;
    private Rect graphRect;
    /// <summary>
    /// Starts as an empty SVSession and is replaced by SVSession.currentSession once the client
    /// reports the session parsed.
    /// </summary>
    private SVSession session;
    /// <summary>
    /// Non-null only while the first-time Detailed View hint is open.
    /// </summary>
    private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> firstTimeOpenAlert;

    /// <summary>
    /// Given to plotGraph.CommentsToIgnore in InitPage.
    /// </summary>
    static readonly string[] commentsToIgnore = new string[] { "Error measuring heart rate (movement error)" };

    /// <summary>
    /// While this holds a value it takes precedence over the client's GraphColorScheme in the `??`
    /// in PassUpdate.
    /// </summary>
    public static readonly GraphColorSchemes.SchemeType? FixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;

    /// <summary>
    /// Passes SVClient.instance in both client roles, with the configured interesting training
    /// categories.
    /// </summary>
    private static bool CheckAllHistorySectionStatisticsReceived()
    {
        return MMPageMultiSession.CheckAllHistorySectionStatisticsReceived(
            Project.Config.Current.InterestingTrainingCategories, SVClient.instance, SVClient.instance);
    }

    /// <summary>
    /// Collects training category filters, turns them into section items, sorts them and adds each
    /// item's RTL-fixed text to the dropdown, keeping the handle returned by Add in the item's self
    /// field. Runs only once the history statistics are all received, so the items reflect them.
    /// </summary>
    private void InitHistorySection()
    {
        List<TrainingCategoryFilter> tcFilters = new List<TrainingCategoryFilter>();

        MMPageMultiSession.CollectHistorySectionItems(
            Project.Config.Current.InterestingTrainingCategories, SVClient.instance, SVClient.instance, tcFilters, x => x);

        List<MMPageMultiSession.SectionItem> itemsToDisplay = MMPageMultiSession.PopulateHistorySectionItemsList<TrainingCategoryFilter, MMPageMultiSession.SectionItem,
            List<MMPageMultiSession.SectionItem>>(tcFilters, x => x, true);

        historySection.itemData = itemsToDisplay.ToArray();
        // Sorting happens before the Add loop so the index passed as item data matches the sorted
        // position that SectionButtonClicked reads.
        Array.Sort(historySection.itemData, new MMPageMultiSession.SectionItemComparer(default(TrainingCategoryFilterComparer)));

        for (int x = 0; x < historySection.itemData.Length; ++x)
        {
            historySection.itemData[x].self = historySection.popUp.Add(RTLSupport.FixTextDirection(historySection.itemData[x].text), x);
        }
    }

    /// <summary>
    /// Loads textures, configures styles and controls, creates the graph object and chooses the
    /// starting state.
    /// </summary>
    public override void InitPage(MainMenuNav.MMPage page)
    {
        reviewBGImage = Resources.Load<Texture>("gui/MainMenu/UserBackground");
        graphBGImage = Resources.Load<Texture>("gui/MainMenu/MMHistoryLighten");


        titleStyle.font = Calc.DefaultFontProvider.GetFont(26);
        titleStyle.normal.textColor = new Color(1, 1, 1, 1);
        titleStyle.clipping = TextClipping.Overflow;
        titleStyle.alignment = TextAnchor.UpperLeft;

        avgTextStyle.font = Calc.DefaultFontProvider.GetFont(20);
        avgTextStyle.normal.textColor = MMComponentFactory.Instance.BaseColor;
        avgTextStyle.clipping = TextClipping.Overflow;
        avgTextStyle.alignment = TextAnchor.MiddleLeft;

        historySection.button = new RollButton();
        historySection.popUp = new DropdownList();
        historySection.popUp.TipIsAtBottom = false;
        historySection.popUp.IsScrollable = true;

        // Kept hidden until PassOnGUIPage shows it on hover over the history button.
        historySection.popUp.Visible = false;
        suggestionTextStyle.font = Calc.DefaultFontProvider.GetFont(14);
        suggestionTextStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1);
        suggestionTextStyle.clipping = TextClipping.Overflow;
        suggestionTextStyle.alignment = TextAnchor.MiddleLeft;
        suggestionTextStyle.wordWrap = true;
        // Replaced by GetTotalsSuggestion whenever LayoutPage runs in Main.
        suggestionText = "You're getting better with these techniques. Keep challenge yourself with different games. It's OK to revisit \"the coach\" for refreshers on techniques." +
                         "Keep it up, you're doing really well!";

        go = new GameObject("ECGGraph");
        go.AddComponent<Camera>();
        // CameraClearFlags.Nothing keeps this camera from clearing what other cameras drew.
        go.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
        plotGraph = go.AddComponent<PlotGraph>();
        plotGraph.showAxisXLabels = true;
        plotGraph.showAxisYLabels = true;
        plotGraph.typeAxisX = PlotGraph.AxisXLabelType.AutoSessionDateAndDuration;
        plotGraph.SetMeasurementTypes(PlotGraph.MeasurementsType.PercentToTarget);
        plotGraph.pointSize = 5;
        plotGraph.AAsize = 1.5f;
        // Placeholder until PassUpdate takes the parsed current session.
        session = new SVSession();

        moreInfoButton = new DropdownListButton();
        moreInfoButton.Visible = true;
        moreInfoButton.Background = PushButton.BackgroundType.Black;
        moreInfoButton.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
        moreInfoButton.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
        moreInfoButton.DropdownListScrollable = false;
        moreInfoButton.ButtonFontSize = 14;
        moreInfoButton.AutoFitsByWidth = false;
        moreInfoButton.AutoFitsByHeight = true;
        moreInfoButton.Title = "Detailed View";
        // Initial state; when more info is disabled PassUpdate later sets it from playback
        // availability.
        moreInfoButton.Enabled = SessionReview.IsMoreInfoEnabled();

        plotGraph.CommentsToIgnore = commentsToIgnore;

        // If history statistics are already here the dropdown is filled now and loading begins;
        // otherwise PassUpdate polls in HistorySectionInit.
        if (CheckAllHistorySectionStatisticsReceived())
        {
            InitHistorySection();
            SetCurrentPage(Page.Loading);
        }
        else
            SetCurrentPage(Page.HistorySectionInit);
    }
  

    /// <summary>
    /// Computes every rect for the current state from mainContentRect; SetCurrentPage(Main) and a
    /// failing plotGraph.layout() set guiNeedsLayout to request another pass.
    /// </summary>
    public override void LayoutPage()
    {
        if (firstTimeOpenAlert != null)
        {
            // Keeps the alert centered on the whole screen if the screen size changed.
            firstTimeOpenAlert.ParentRect = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
        }

        switch (currentPage)
        {
            // Any state other than Main, including HistorySectionInit, lays out the loading text.
            default:
            case Page.Loading:
                loadingText = "loading, please wait...";

                Vector2 loadingTextSize = suggestionTextStyle.CalcSize(new GUIContent(loadingText));
                loadingRect.width = loadingTextSize.x;
                loadingRect.height = loadingTextSize.y;
                // Sized to the measured text and centered in mainContentRect.
                loadingRect = loadingRect.AlignRectInRect(mainContentRect, Align.CenterCenter, new Vector2(0, 0), true);

                break;

            case Page.Main:
                FeedbackClass feedback = SVClient.instance.FindFeedbackClass(SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary));


                reviewBGRect = mainContentRect.SizeRectInRect(backgroundPercentX, backgroundPercentY, Align.CenterCenter, new Vector2(0, 20), 0, guiRect: true);
                // margin is 3% of the background width, rounded: a width of 900 gives 27, so
                // reviewRect is inset by 54 left, 32.4 top, and shrinks by 81 in width and 59.4 in
                // height.
                int margin = Mathf.RoundToInt((reviewBGRect.width - (reviewBGRect.width * 0.97f)));
                reviewRect.x = reviewBGRect.x + (margin * 2);
                reviewRect.y = reviewBGRect.y + (margin * 1.2f);
                reviewRect.width = reviewBGRect.width - (margin * 3);
                reviewRect.height = reviewBGRect.height - (margin * 2.2f);


                titleText = multiSessionTitle;

                if(sessionNameTitle != "")
                    titleText = titleText + ": " + sessionNameTitle;

                Vector2 titleTextSize = titleStyle.CalcSize(new GUIContent(titleText));

                titleRect.x = reviewRect.x;
                titleRect.y = reviewRect.y;
                titleRect.width = titleTextSize.x;
                titleRect.height = titleTextSize.y;

                // Buttons start one margin below the title.
                float buttonYCord = reviewRect.y + titleRect.height + margin;
                // The buttons share 90% of reviewRect width after a 5.5% left offset: for width
                // 819 that is 737.1, giving about 444.5 for the user button and 294.8 for history.
                float useableReviewRectWidth = reviewRect.width - (reviewRect.width * 0.10f);

                userButton.Init(RollButton.Type.UserName, ActiveUser.instance.NameToDisplay);
                userButton.rect = new Rect(reviewRect.x + (reviewRect.width * 0.055f), buttonYCord, useableReviewRectWidth * 0.603f, upperButtonsPercentY * reviewBGRect.height);
                userButton.Build();

                historySection.button.Init(RollButton.Type.History, "history");
                // Placed immediately right of the user button, same row and height.
                historySection.button.rect = new Rect(userButton.rect.x + userButton.rect.width, buttonYCord, useableReviewRectWidth * 0.4f, upperButtonsPercentY * reviewBGRect.height);
                historySection.button.Build();


                graphBGRect.x = reviewRect.x;
                // Graph background starts under the button row and is 35% of mainContentRect
                // height tall.
                graphBGRect.y = userButton.rect.y + userButton.rect.height;
                graphBGRect.width = useableReviewRectWidth + (reviewRect.width * 0.055f);
                graphBGRect.height = mainContentRect.height * 0.35f;
               
                historySection.popUp.Frame = mainBackgroundRect;
                // Offset is zeroed before TipRect is read, then replaced by the computed position.
                historySection.popUp.Offset = new Vector2(0, 0);
                Rect tipRect = historySection.popUp.TipRect;
                // Position is relative to the dropdown frame: x centers the tip on the button's
                // left edge plus the tip's own x and half width, y puts the tip at the button's
                // bottom minus the tip height and 2 px.
                Vector2 dropdownPosition = new Vector2(historySection.button.rect.x - mainBackgroundRect.x + tipRect.x + tipRect.width / 2f, historySection.button.rect.y - mainBackgroundRect.y + historySection.button.rect.height -
                                                                                                                                            tipRect.height - 2);
                historySection.popUp.Offset = dropdownPosition;

                // Suggestion text occupies the bottom-left 65% by 30% of reviewRect.
                suggestionRect = reviewRect.SizeRectInRect(0.65f, 0.3f, Align.BottomLeft, new Vector2(0, 0), guiRect: true);

                suggestionText = GetTotalsSuggestion();



                // The nav bar's top sits backButtonWidth above the bottom of reviewRect, sized to
                // fit that height.
                float backButtonWidth = (mainContentRect.width * backButtonPercentX) / backButtonRatio;
                Vector2 s = navBar.GetSizeThatFits(new Vector2(reviewRect.width, backButtonWidth));
                navBar.Frame = new Rect(reviewRect.x,
                    reviewRect.y + reviewRect.height - backButtonWidth, s.x, s.y);

                // Graph takes 94% by 60% of the graph background, top-centered and pushed down by
                // 15% of the background height.
                graphRect = graphBGRect.SizeRectInRect(0.94f, 0.6f, Align.TopCenter,
                    new Vector2(0, Mathf.RoundToInt(graphBGRect.height * 0.15f)),
                    guiRect: true);
                // If plotGraph.layout() fails, another layout pass is requested.
                plotGraph.Frame = graphRect;
                // user graph
                if (!plotGraph.layout())
                    guiNeedsLayout = true;

                // Detailed View button is 16% of content width with a 5:1 aspect, e.g. 1000 px
                // gives 160 by 32, placed just above the plot area's top-left corner.
                var dropdownButtonWidth = mainContentRect.width * 0.16f;
                var dropdownButtonHeight = dropdownButtonWidth / 5;
                moreInfoButton.Frame = new Rect(plotGraph.GetGraphRect().x, plotGraph.GetGraphRect().y - dropdownButtonHeight,
                    dropdownButtonWidth, dropdownButtonHeight);

                float? avgSmoothness = SessionReview.CurrentSummary[StatisticType.PercentToTargetAverage];
                // A full training category filter shows the category's friendly name; otherwise
                // the session's own type is used.
                if (SessionReview.CurrentSummary.TrainingCategoryFilter.IsFull)
                    textAvgSmothness = SessionReview.CurrentSummary.TrainingCategoryFilter.TrainingCategoryItem.UserFriendlyName;
                else
                    textAvgSmothness = session.GetSessionType();

                textAvgSmothness = RTLSupport.FixTextDirection(textAvgSmothness);
                // The average is added only when both the statistic and feedback class exist;
                // 0.734 becomes " - Avg. <characteristic>: 73%".
                if (avgSmoothness != null && feedback != null)
                {
                    textAvgSmothness += string.Format(" - Avg. " + feedback.ShortCharacteristicCapitalized + ": {0}%", Mathf.RoundToInt((float)avgSmoothness * 100));
                }


                avgTextRect.x = graphRect.x;
                avgTextRect.y = graphRect.y + graphRect.height;
                avgTextRect.width = graphRect.width;
                // Average text fills the space from the graph's bottom to the graph background's
                // bottom.
                avgTextRect.height = (graphBGRect.height + graphBGRect.y) - avgTextRect.y;
                break;
        }
    }

    /// <summary>
    /// Returns an empty string if the overall, first-15 or last-third percent-to-target value or
    /// the feedback class is missing. Picks a band (&gt;= 0.7, &lt; 0.3, otherwise middle), then a
    /// trend: stable if last third and first 15 differ by at most 0.05, improved if the last third
    /// is higher, else dropped. {0:0} rounds percents to whole numbers.
    /// </summary>
    string GetTotalsSuggestion()
    {
        SessionReview.Summary summary = SessionReview.CurrentSummary;
        float? percentToTarget = summary[StatisticType.PercentToTargetAverage];
        if (percentToTarget == null)
            return string.Empty;

        float? first15PercentToTarget = summary[StatisticType.PercentToTargetAverageFirst15];
        if (first15PercentToTarget == null)
            return string.Empty;

        float? lastThirdPercentToTarget = summary[StatisticType.PercentToTargetAverageLastThird];
        if (lastThirdPercentToTarget == null)
            return string.Empty;

        FeedbackClass feedback = SVClient.instance.FindFeedbackClass(SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary));
        if (feedback == null)
            return string.Empty;

        string shortCharacteristic = feedback.ShortCharacteristic;

        if (percentToTarget >= 0.7f)
        {
            // 70% or more of your respiration was smooth
            if (Mathf.Abs(lastThirdPercentToTarget.Value - first15PercentToTarget.Value) <= 0.05f)
                return string.Format("You're doing great!  \r\nYour average " + shortCharacteristic + " stayed around {0:0}% during the session. " , percentToTarget.Value * 100);

            // Example: average 0.75, first 0.60, last third 0.80 differ by 0.20, so the text reads
            // 75%, improved from 60% to 80%.
            if (lastThirdPercentToTarget - first15PercentToTarget > 0)
                return string.Format("You're doing great!  \r\nYour average " + shortCharacteristic + " is {0:0}%, which improved from {1:0}% in the beginning of the session to {2:0}% at the end of the session.",
                    percentToTarget.Value * 100, first15PercentToTarget.Value * 100, lastThirdPercentToTarget.Value * 100);
            return
                string.Format("You're doing great!  \r\nYour average " + shortCharacteristic + " is {0:0}%, but dropped from {1:0}% at the beginning to {2:0}% at the end of the session.  If this happens often you may be trying too hard or need a break.",
                    percentToTarget.Value * 100, first15PercentToTarget.Value * 100, lastThirdPercentToTarget.Value * 100);
        }
        else if (percentToTarget < 0.3f)
        {
            // Low band uses the same three trend tests with wording that points back to the coach.
            if (Mathf.Abs(lastThirdPercentToTarget.Value - first15PercentToTarget.Value) <= 0.05f)
                return
                    string.Format("Your average " + shortCharacteristic + " indicates that it may be useful to return to the coach or techniques.  \r\nYour average stayed around {0:0}% during the session.",
                        percentToTarget.Value * 100);
            if (lastThirdPercentToTarget - first15PercentToTarget > 0)
                return
                    string.Format("Your average " + shortCharacteristic + " is {0:0}%, but improved during the session from from {1:0}% at the beginning of the session to {2:0}% at the end of the session.  \r\nYou're on the right track.  Keep training!",
                        percentToTarget.Value * 100, first15PercentToTarget.Value * 100,
                        lastThirdPercentToTarget.Value * 100);

            return
                string.Format("Your average " + shortCharacteristic + " indicates that it may be useful to return to the coach or techniques.  \r\nYour average " + shortCharacteristic + " is {0:0}%, but dropped from {1:0}% at the beginning to {2:0}% at the end of the session.",
                    percentToTarget.Value * 100, first15PercentToTarget.Value * 100,
                    lastThirdPercentToTarget.Value * 100);
        }
        else
        {
            //Between 30% and 70%
            if (Mathf.Abs(lastThirdPercentToTarget.Value - first15PercentToTarget.Value) <= 0.05f)
                return
                    string.Format("You're doing good!  \r\nYour average " + shortCharacteristic + " stayed around {0:0}% during the session. ", percentToTarget.Value * 100);
            // Middle band, 0.3 up to but not including 0.7.
            if (lastThirdPercentToTarget - first15PercentToTarget > 0)
                return
                    string.Format("You're doing good!  \r\nYour average " + shortCharacteristic + " is {0:0}%, which improved from {1:0}% in the beginning of the session to {2:0}% at the end of the session.",
                        percentToTarget.Value * 100, first15PercentToTarget.Value * 100, lastThirdPercentToTarget.Value * 100);
            return
                string.Format("You're doing good!  \r\nYour average " + shortCharacteristic + " is {0:0}%, but dropped from {1:0}% at the beginning to {2:0}% at the end of the session.  If this happens often you may be trying too hard or need a break.",
                    percentToTarget.Value * 100, first15PercentToTarget.Value * 100, lastThirdPercentToTarget.Value * 100);
        }

    }
    /// <summary>
    /// Moves the page between states and finishes setup once the session is parsed.
    /// </summary>
    public override void PassUpdate()
    {
        if (currentPage == Page.HistorySectionInit)
        {
            // While statistics are pending the rest of the update, including alert handling, is
            // skipped.
            if (!CheckAllHistorySectionStatisticsReceived())
                return;
            InitHistorySection();
            SetCurrentPage(Page.Loading);
        }

        // Once the user answers, the preference is set to 0 so SetCurrentPage does not show the
        // hint again.
        if (firstTimeOpenAlert != null && firstTimeOpenAlert.Value != DialogWindow.ButtonType.Unknown)
        {
            PlayerPrefs.SetInt("FirstSimpleSingleSessionReview", 0);
            firstTimeOpenAlert.Close();
            firstTimeOpenAlert = null;
        }

        if (currentPage == Page.Loading)
        {
            // Asks for the last summary in the current set; a true result means the reply comes
            // through OnSummaryBecomeAvailable, otherwise the summary is set directly and waiting
            // ends. With a set size of 5 the index is 4.
            if (waitStatisticsFromServer && SessionReview.IsReadyForUse())
            {
                int indexLast = SessionReview.GetCurrentSummarySetSize() - 1;
                if (SessionReview.RequestSummaryFromCurrentSet(indexLast)) //Send request for statistics and await response
                {
                    SessionReview.OnSummaryBecomeAvailable += OnSummaryBecomeAvailable;
                }
                else
                {
                    SessionReview.SetCurrentSummary(indexLast);
                    waitStatisticsFromServer = false;
                }
            }

            if(!waitStatisticsFromServer)
            {
                SessionReview.Summary summary = SessionReview.CurrentSummary;
                // Requests the session file once, only after the summary is Ready and the client
                // is connected.
                if (requestSessionFromServer && summary.CurrentState == SessionReview.Summary.State.Ready && SVClient.instance != null &&
                    SVClient.instance.IsConnected()) 
                {
                    SVClient.instance.RequestSessionFromServer(summary.FileName);
                    requestSessionFromServer = false;
                }
            }
        }

        // The parsed session is the signal that completes setup and switches to Main.
        if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsSessionParsed())
        {
            FeedbackClass feedback = ((IFeedbackClassRegistry)SVClient.instance).FindFeedbackClass(SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary));
            if (feedback != null)
            {
                // Two users are plotted only when the feedback class is active and has more than
                // one channel.
                if (SVClient.instance.IsFeedbackClassActive(feedback.Name) && feedback.ChannelCount > 1)
                {
                    plotGraph.SetWantedUsers(PlotGraph.User.Number(1), PlotGraph.User.Number(2));
                }
            }

            session = SVSession.currentSession;
            plotGraph.init(session, SessionReview.CurrentSummary);
            // With a second user, its line takes the secondary color of the fixed scheme, or of
            // the client's scheme when no fixed scheme is set.
            if (plotGraph.ActualUsers.Count > 1)
            {
                var colorScheme = GraphColorSchemes.@get(FixedColorScheme ?? SVClient.instance.GraphColorScheme);
                var secondaryUserLineColor = colorScheme.SecondaryUserLineColor;
                plotGraph.SetUserAttributes(PlotGraph.MeasurementsType.PercentToTarget, PlotGraph.User.Index(1), secondaryUserLineColor);
            }

            // This client build flag adds line graphs plus per-marker bar graphs when sub-sessions
            // exist, or one-minute bar graphs otherwise.
            bool doShowLineGraph = SVClient.instance != null && SVClient.instance.IsPioneerVersion;
            if (doShowLineGraph)
            {
                moreInfoButton.AddItem(MMPageDetailedSingleSession.GetViewButtonText(MMPageDetailedSingleSession.ViewType.LineGraphs), MMPageDetailedSingleSession.ViewType.LineGraphs);
                moreInfoButton.AddItem(SessionReview.CurrentSummary.SubSessionCount > 0 ?
                    MMPageDetailedSingleSession.GetViewButtonText(MMPageDetailedSingleSession.ViewType.BarGraphsPerMarker) :
                    MMPageDetailedSingleSession.GetViewButtonText(MMPageDetailedSingleSession.ViewType.OneMinuteBarGraphs),
                    SessionReview.CurrentSummary.SubSessionCount > 0 ?
                    MMPageDetailedSingleSession.ViewType.BarGraphsPerMarker :
                    MMPageDetailedSingleSession.ViewType.OneMinuteBarGraphs);

            }

            // Graph views need a session whose path may have playback data.
            bool doEnableGraphs = session != null && DefaultSessionPlaybackDataProvider.SessionMayHavePlaybackData(session.FullPath);

            // With more info enabled, the menu gains line graphs (unless already added) and
            // training screens; otherwise the button acts alone, enabled only with playback data
            // and retitled.
            if (SessionReview.IsMoreInfoEnabled())
            {
                if (doEnableGraphs)
                {
                    if (!doShowLineGraph)
                        moreInfoButton.AddItem(MMPageDetailedSingleSession.GetViewButtonText(MMPageDetailedSingleSession.ViewType.LineGraphs), MMPageDetailedSingleSession.ViewType.LineGraphs);
                    moreInfoButton.AddItem(MMPageDetailedSingleSession.GetViewButtonText(MMPageDetailedSingleSession.ViewType.GraphTrainingScreens), MMPageDetailedSingleSession.ViewType.GraphTrainingScreens);
                }
            }
            else
            {
                moreInfoButton.Enabled = doEnableGraphs;
                if (doEnableGraphs)
                    moreInfoButton.Title = "Graph Training Screens";
            }

            SetCurrentPage(Page.Main);
        }
    }

    /// <summary>
    /// Applies the arrived summary, stops waiting and unsubscribes so the handler runs once per
    /// request.
    /// </summary>
    private void OnSummaryBecomeAvailable(int summaryIndexWithinCurrentSet, SessionReview.Summary summary)
    {
        SessionReview.SetCurrentSummary(summaryIndexWithinCurrentSet);
        waitStatisticsFromServer = false;
        SessionReview.OnSummaryBecomeAvailable -= OnSummaryBecomeAvailable;
    }

    /// <summary>
    /// Draws the current state and handles the Detailed View, history dropdown and back clicks.
    /// </summary>
    public override void PassOnGUIPage()
    {
        bool historyOver;
        switch (currentPage)
        {
            default:
            case Page.Loading:
                GUI.Label(loadingRect, loadingText, suggestionTextStyle.Internal);
                break;
            case Page.Main:
                GUI.DrawTexture(reviewBGRect, reviewBGImage);
                GUI.DrawTexture(graphBGRect, graphBGImage);
                GUI.Label(titleRect, titleText, titleStyle.Internal);
                userButton.GUIButton();
                // While the dropdown is open the history button is drawn as a box.
                if (!historySection.popUp.Visible)
                    historySection.button.GUIButton();
                else
                    historySection.button.GUIButtonAsBox();
                // Drawn here without input so later elements draw over it; the input-taking pass
                // happens at the end only when the dropdown is hidden.
                navBar.AcceptsUserInput = false;
                navBar.OnGUI();

                GUI.Label(suggestionRect, suggestionText, suggestionTextStyle.Internal);

                // The graph gets the input flag false while the dropdown is visible.
                plotGraph.render(new Rect(0, 0, 1, 1), !historySection.popUp.Visible);

                GUI.Label(avgTextRect, textAvgSmothness, avgTextStyle.Internal);

                if (moreInfoButton.Enabled)
                {
                    // evt is the chosen menu item's data; a plain click or a chosen item opens the
                    // detailed page. A ViewType item sets the initial view, and with more info
                    // disabled a plain click defaults to GraphTrainingScreens.
                    Object evt = moreInfoButton.Render().AsActiveItem();
                    if (moreInfoButton.CheckAndResetIsButtonClicked() || evt != null)
                    {
                        if (evt is MMPageDetailedSingleSession.ViewType)
                            MMPageDetailedSingleSession.InitialViewType = (MMPageDetailedSingleSession.ViewType)evt;
                        else if (!SessionReview.IsMoreInfoEnabled())
                            MMPageDetailedSingleSession.InitialViewType = MMPageDetailedSingleSession.ViewType.GraphTrainingScreens;
                        MainMenuNav.instance.Open(MainMenuNav.MMPage.DetailedSingleSession);
                    }
                }

                historyOver = historySection.button.Over();

                // The dropdown is used only when there is more than one item; hovering the history
                // button opens it.
                if (historyOver && historySection.popUp.ItemCount > 1)
                {
                    historySection.popUp.Visible = true;
                }

                if (historySection.popUp.ItemCount > 1)
                {
                    SVGUIElement.State popupState = historySection.popUp.OnGUI();

                    // A selection closes the dropdown and passes the stored item index on.
                    if (historySection.popUp.Visible && historySection.popUp.LastSelectedItemData != null)
                    {
                        historySection.popUp.Visible = false;
                        SectionButtonClicked((int)historySection.popUp.LastSelectedItemData);
                    }
                    else
                    {
                        // Away from the button, the dropdown stays open only while its own state
                        // is Hover.
                        if (!historyOver)
                        {
                            historySection.popUp.Visible = (popupState == SVGUIElement.State.Hover);
                        }
                    }
                }

                if (!historySection.popUp.Visible)
                {
                    navBar.AcceptsUserInput = true;
                    navBar.OnGUI();
                    // Back returns to the multi-session page.
                    if (navBar.LastClickedButton == MMReviewNavigationBar.ButtonEnum.Back)
                    {
                        MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Closes the alert, may end the review, unsubscribes and destroys the graph object.
    /// </summary>
    public override void CleanupPage()
    {
        if (firstTimeOpenAlert != null)
        {
            firstTimeOpenAlert.Close();
            firstTimeOpenAlert = null;
        }

        // The review ends only for last-session review sections and not when the menu's current
        // page is DetailedSingleSession, so the review carries into the detailed view.
        if ((Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReview || Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReviewBarGraphs) && MainMenuNav.instance.GetCurrentPage() != MainMenuNav.MMPage.DetailedSingleSession)
        {
            Nav.instance.SetCurrentSection(Nav.Section.MainMenu);
            SessionReview.EndReview();
        }

        // Unsubscribes in case the page is left while still waiting for a summary.
        SessionReview.OnSummaryBecomeAvailable -= OnSummaryBecomeAvailable;
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// True while the last summary of the set is awaited; set in SetCurrentPage(Loading) and
    /// cleared in PassUpdate or the summary handler.
    /// </summary>
    private bool waitStatisticsFromServer = false;
    /// <summary>
    /// btn is the item's array index; a valid one restarts the review with a copy of the current
    /// filter using that category and including sessions with null feedback. The multi-session page
    /// opens whether or not the index is valid.
    /// </summary>
    private void SectionButtonClicked(int btn)
    {
        Debug.Log("Button clicked: " + btn + "; MaxButton: " + historySection.itemData.Length + ";");
        if (btn >= 0 && btn < historySection.itemData.Length)
        {
            SessionReview.EndReview();
            SessionReview.BeginReview(new SessionReview.Filter(SessionReview.CurrentFilter) { TrainingCategoryFilter = historySection.itemData[btn].trainingCategoryFilter, IncludeSessionsWithNullFeedback = true });
        }

        MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
    }

    /// <summary>
    /// True only in Main.
    /// </summary>
    public override bool Ready
    {
        get { return currentPage == Page.Main; }
    }

    #region Private methods

    /// <summary>
    /// Stores the state and runs that state's entry actions.
    /// </summary>
    private void SetCurrentPage(Page page)
    {
        currentPage = page;
        switch (page)
        {
            case Page.Loading:
                // Waiting applies only when more info is disabled and the section is a
                // last-session review; MMPageMultiSession.BeginReview(true) is then called.
                waitStatisticsFromServer = !SessionReview.IsMoreInfoEnabled() && (Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReview || Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReviewBarGraphs);
                if (waitStatisticsFromServer)
                    MMPageMultiSession.BeginReview(true);
                break;
            case Page.Main:
                guiNeedsLayout = true;

                // The preference defaults to 1 when absent, so the hint shows until the user
                // answers it.
                if (SessionReview.IsMoreInfoEnabled() && UnityEngine.PlayerPrefs.GetInt("FirstSimpleSingleSessionReview", 1) == 1)
                {
                    string message = "To see additional measurements, click Detailed View. If you would like to open the Detailed View by default, turn on \"Detailed Session Review Only\" in the Clinical Control Panel. The Clinical Control Panel can be opened by clicking the \"control panels\" button on the left side of the screen.";
                    firstTimeOpenAlert = GUIUtilities.Instance.MessageBox(string.Empty, message, DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.Low, false);
                    firstTimeOpenAlert.ParentRect = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);
                }

                // Signals readiness on entering Main.
                FireOneShotReadyEvent();
                break;
        }

    }

    #endregion
}
