/*
 * Shows the detailed review of one recorded session as a main-menu page. It waits for the session
 * and its summary statistics, then chooses which measurement graphs have data. It computes
 * per-section, one-minute and two-minute statistics, legends and heart-rate spectral trends,
 * builds graph views, and draws them with notes, optional audio and a row of bottom buttons.
 * InitPage decides whether the session must be requested from the server, and PassUpdate and the
 * Loading branch of PassOnGUIPage poll until CheckSessionLoaded has picked the graphs and the
 * statistics are filled; then InitViews runs and the page switches to Main. The fields session,
 * sessionStats, measurementTypes and the three segment collections are shared by every view, while
 * LayoutPage sizes the rects that PassOnGUIPage draws into and is requested again through
 * guiNeedsLayout. Switching edit mode and opening graph-training playback each take more than one
 * frame, through delayedEditMode and waitingForSessionPlaybackControl.
 */
using UnityEngine;
using TeldeTix;
using System.Collections;
using System.Collections.Generic;
using TeldeTix.Widgets.Primitives;
using static RTLSupport;
using static TeldeTix.Math;
using TeldeTix.SessionPlayback;
using SvGUIStyle = TeldeTix.UnityEngine.GUIStyle;
using SvFont = TeldeTix.UnityEngine.Font;
using System.Linq;

/// <summary>
/// Page class driven by MMPageBase through InitPage, PassUpdate, LayoutPage, PassOnGUIPage and
/// CleanupPage. currentSection selects between the loading state machine and the graph display, and
/// guiNeedsLayout is set whenever a change made here needs LayoutPage to run again before drawing.
/// </summary>
public class MMPageDetailedSingleSession : MMPageBase
{
	/// <summary>
	/// Loading covers waiting for the session, summary statistics, the sub-session query, audio and
	/// graph-training playback. Main is entered only after InitViews has created the views, either
	/// in PassOnGUIPage or in SetSessionPlaybackControl.
	/// </summary>
	public enum PageSection
	{
		Loading,
		Main
	}
	
	/// <summary>
	/// Each value except COUNT is an index into the views array, which InitPage sizes with COUNT,
	/// so new view types must be declared before COUNT. GraphTrainingScreens never gets an entry in
	/// views; selecting it opens the separate graph-training section instead.
	/// </summary>
	public enum ViewType
	{
		LineGraphs,
		BarGraphsPerMarker,
		OneMinuteBarGraphs,
		TwoMinuteBarGraphs,
		MultilineReview,
		GraphTrainingScreens,
		
		COUNT
	}
	
	/// <summary>
	/// The chosen mode is stored in PlayerPrefs by its member name, so renaming a member makes an
	/// older stored value fail Enum.Parse; that failure is logged and the default
	/// ShowAllMarkersVertical is used. HideAllMarkersTemporarily is never stored.
	/// </summary>
	enum MarkerDisplayMode
	{
		ShowAllMarkersVertical,
		ShowAllMarkers,
		ShowSectionMarkersVertical,
		ShowSectionMarkers,
		HideMarkerText,
		HideAllMarkersTemporarily
	}
	
	/// <summary>
	/// Labels for the marker dropdown items and for its title. A mode without an entry is left out
	/// of the dropdown in InitPage, and if it is the preferred mode,
	/// ApplyUserPreferredMarkerDisplayingMode logs an error and applies nothing.
	/// </summary>
	private static readonly IDictionary<MarkerDisplayMode, string> MarkerDisplayModeItemNames = new Dictionary<MarkerDisplayMode, string>() {
		{ MarkerDisplayMode.ShowAllMarkersVertical, "show all markers (vertical)" },
		{ MarkerDisplayMode.ShowAllMarkers, "show all markers" },
		{ MarkerDisplayMode.ShowSectionMarkersVertical, "show section markers (vertical)" },
		{ MarkerDisplayMode.ShowSectionMarkers, "show section markers" },
		{ MarkerDisplayMode.HideMarkerText, "hide marker text" },
		{ MarkerDisplayMode.HideAllMarkersTemporarily, "hide all markers temporarily" },
	};
	
	/// <summary>
	/// scrollRect is the visible viewport for the graphs in page coordinates; scrollAreaRect is the
	/// scrollable content, 16 pixels narrower to leave room for the vertical scrollbar and as tall
	/// as the current view's layout result.
	/// </summary>
	Rect scrollRect = new Rect(0, 0, 0, 0);
	Rect scrollAreaRect = new Rect(0, 0, 0, 0);
	Rect titleRect = new Rect(0, 0, 0, 0);
	Rect loadingRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Holds the training and difficulty lines; it is drawn with the same titleStyle as the title,
	/// switched to upper-left alignment and word wrap.
	/// </summary>
	Rect leftSideTextRect = new Rect(0,0,0,0);
	float backButtonPercentX = 0.1f;
	float backButtonRatio = 2f;
	
	SvGUIStyle titleStyle = new SvGUIStyle();
	/// <summary>
	/// Created on the first Main layout from the skin's text area and text field styles and then
	/// reused; SetFonts only updates these two once they exist.
	/// </summary>
	SvGUIStyle notesFieldStyle;
	SvGUIStyle newMarkerTextStyle;
	string titleText;
	GUIStyle graphBGStyle = new GUIStyle();
	SvGUIStyle graphTitleStyle = new SvGUIStyle();
	SvGUIStyle graphLegendStyle = new SvGUIStyle();
	SvGUIStyle loadingTextStyle = new SvGUIStyle();
	SvGUIStyle editSessionHelpStyle = new SvGUIStyle();
	Rect notesLabelRect;
	/// <summary>
	/// notesText is the text the user edits; sessionNotesFromServer is the last text received from
	/// the server. Whenever the two differ the revert button is shown, and pressing done sends
	/// notesText to the server.
	/// </summary>
	string notesText = string.Empty;
	string sessionNotesFromServer = string.Empty;
	/// <summary>
	/// Text area control for the notes, drawn inside the notes scroll view with notesFieldRect as
	/// its full-height content rect.
	/// </summary>
	TextControl sessionNotes = TextControl.CreateTextArea("SessionNotes");
	Rect notesFieldRect;
	Rect notesFieldScrollRect;
	Vector2 notesFieldScrollPos;
	/// <summary>
	/// Line count of notesText at the last notes layout; PassOnGUIPage compares a fresh count with
	/// it to decide between a full page layout and resizing only the notes content.
	/// </summary>
	int notesTextLinesCount;
	/// <summary>
	/// Set whenever notesText changes (typing, revert, server reply); cleared by LayoutNotes, or
	/// once a recount shows that nothing about the notes size changed.
	/// </summary>
	bool needLayoutNotes;
	
	Rect editSessionHelpRect;
	SimpleButton buttonAddMarker;
	SimpleButton.LayoutDetails buttonAddMarkerLayoutDetails;
	Rect newMarkerTextRect;
	/// <summary>
	/// Text given to each new comment marker; editable in the field beside the add comment marker
	/// button in edit mode and kept between markers.
	/// </summary>
	string newMarkerText = "New Comment";
	
	/// <summary>
	/// One-shot hand-off of the view to open first: reading returns the stored value and clears it,
	/// so a second read gives LineGraphs. Code that reads it but cannot use it yet, as in the
	/// graph-training branch of PassOnGUIPage, writes the value back.
	/// </summary>
	public static ViewType InitialViewType
	{
		get
		{
			if (!initialViewType.HasValue)
			{
				return ViewType.LineGraphs;
			}
			
			ViewType ret = initialViewType.Value;
			initialViewType = null;
			return ret;
		}
		
		set
		{
			initialViewType = value;
		}
	}
	
	/// <summary>
	/// Starts as Loading because that is the enum's first value.
	/// </summary>
	PageSection currentSection;
	ViewType currentViewType;
	/// <summary>
	/// Always views[(int) currentViewType] as set by SetCurrentView, and null when that slot was
	/// never filled.
	/// </summary>
	DetailedSingleSessionView currentView;
	SVSession session;
	/// <summary>
	/// Indexed by ViewType; slots stay null for views InitViews did not add, for example every bar
	/// graph view when IsPioneerVersion is false.
	/// </summary>
	DetailedSingleSessionView[] views;
	/// <summary>
	/// Statistics shared by all views: sessionStats holds per-graph attributes, legends and
	/// whole-session spectral trends; subSessionsStats holds one segment per marked section; the
	/// minute collections hold fixed 60- and 120-second segments.
	/// </summary>
	SessionStats sessionStats;
	SessionSegments subSessionsStats;
	SessionSegments oneMinuteSegments;
	SessionSegments twoMinuteSegments;
	/// <summary>
	/// Replaced by the number of chosen graphs in CheckSessionLoaded; it is also the length of
	/// measurementTypes, and the loops over measurementTypes in this class rely on the two
	/// matching.
	/// </summary>
	int graphNum = 4;
	/// <summary>
	/// Graph margins and widths copied into every view in AddView and again on every layout;
	/// graphRectXPercent also sets the notes field width as a fraction of the scroll width.
	/// </summary>
	float graphMarginsYPercent = 0.05f;
	float graphRectXPercent = 0.75f;
	float graphMarginRight = 0.05f;
	int graphMarginsYMillis = 4;
	Texture graphBG;
	/// <summary>
	/// Base graph title size, used both for the graphTitleStyle font and as GraphTitleFontSize of
	/// every view.
	/// </summary>
	const int originalGraphTitleFontSize = 24;
	SvFont originalGraphTitleFont;
	Vector2 scrollPos = new Vector2(0, 0);
	string leftSideText = string.Empty;
	/// <summary>
	/// Whether skin conductance and blood volume pulse graphs are considered; CheckSessionLoaded
	/// sets them from the client's feedback classes, with a scan of the session's measurements as a
	/// fallback.
	/// </summary>
	bool useSCL;
	bool useBVP;
	/// <summary>
	/// Graphs in display order, filled by CheckSessionLoaded; views draw them in this order and
	/// saved multi-line graph selections are written in it.
	/// </summary>
	PlotGraph.MeasurementsType[] measurementTypes;
	/// <summary>
	/// Users whose data the plots read: reset to user 1 each time a session is accepted, and
	/// widened to users 1 and 2 when the target feedback class has more than one channel.
	/// </summary>
	PlotGraph.UserNumber[] plotGraphUsers = new PlotGraph.UserNumber[] { PlotGraph.User.Number(1) };
	
	/// <summary>
	/// Result of the sub-session query; null means no query has been started, and
	/// FillSubsessionMeasurements returns false until the result reports Ready.
	/// </summary>
	SubSessionReview.ResultSet subSessionReviewResult;
	/// <summary>
	/// SessionAudio is a struct held in a field, so calls made through this field change the page's
	/// own copy; copying it into a local and calling methods there would lose the cached player and
	/// the artifact position.
	/// </summary>
	SessionAudio AudioPlayer;
	/// <summary>
	/// Session file name from the current summary; used to match notes replies and to save notes or
	/// edits for the right file.
	/// </summary>
	string sessionFileName = string.Empty;
	
	/// <summary>
	/// Bottom row buttons for normal mode. Most of them are given a zero-size rect when not
	/// offered, and the width checks in PassOnGUIPage then ignore clicks on them.
	/// </summary>
	SimpleButton buttonDone;
	SimpleButton buttonPrint;
	SimpleButton buttonRevert;
	SimpleButton buttonAdvancedGraphing;
	SimpleButton.LayoutDetails buttonAdvancedGraphingLayoutDetails;
	/// <summary>
	/// While either flag is set the Loading section does nothing: the first waits for the client to
	/// hand over a playback control, the second stays set once the page has started opening the
	/// graph-training section.
	/// </summary>
	bool waitingForSessionPlaybackControl = false;
	bool loadingGraphTraining = false;
	SimpleButton.LayoutDetails buttonDoneLayoutDetails;
	SimpleButton.LayoutDetails buttonPrintLayoutDetails;
	SimpleButton.LayoutDetails buttonRevertLayoutDetails;
	DropdownListButton viewSelectionButton;
	DropdownListButton markerDisplayModeSelectionButton;
	
	/// <summary>
	/// Buttons shown in edit mode (revert, save, exit) or used to enter it; edit session and
	/// multi-line review appear only when IsPioneerVersion is true.
	/// </summary>
	SimpleButton buttonEditSession;
	SimpleButton buttonRevertSessionChanges;
	SimpleButton buttonSaveChanges;
	SimpleButton buttonExitWithoutSaving;
	SimpleButton buttonMultilineReview;
	SimpleButton.LayoutDetails buttonMultilineReviewLayoutDetails;
	SimpleButton.LayoutDetails buttonEditSessionLayoutDetails;
	SimpleButton.LayoutDetails buttonRevertSessionChangesLayoutDetails;
	SimpleButton.LayoutDetails buttonSaveChangesLayoutDetails;
	SimpleButton.LayoutDetails buttonExitWithoutSavingLayoutDetails;
	
	/// <summary>
	/// Current edit state; change it only through IsEditMode so the switch happens in
	/// ToggleEditMode.
	/// </summary>
	bool isEditMode;
	
	SvGUIStyle bottomButtonStyle;
	const float BottomButtonScaleFactor = 0.5555556f; // 27.0 / 48.6
	/// <summary>
	/// Horizontal gap in pixels between neighbouring bottom buttons.
	/// </summary>
	const float BottomButtonsSpacing = 2f;
	
	/// <summary>
	/// Printing state seen by the previous LayoutPage; when printing ends the default fonts are
	/// restored once instead of on every layout.
	/// </summary>
	bool wasPrinting;
	
	private static readonly string loadingText = "loading, please wait...";
	private static readonly string editSessionHelp = "Click and drag your mouse on any line graph to mark a section of data as artifact. Marking artifact data in one graph will disable the data from all graphs (and session statistics) for that time period. You can restore selected sections by pressing the \"x\" in the upper right corner of any selected data. To move a comment marker, click and drag the marker's dashed yellow line. Press \"save and recalculate\" to recalculate the length of training time and session statistics such as average smoothness.";
	/// <summary>
	/// Audio load request. Non-null means audio is loaded or loading, which also turns on the audio
	/// strip in layout and drawing; CleanupPage keeps it, SetSessionPlaybackControl disposes it.
	/// </summary>
	WWW audioResource = null;
	
	/// <summary>
	/// Open minimum-duration message box after a failed save, or null; it is closed once any of its
	/// buttons has produced a result.
	/// </summary>
	GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> sessionDurationAlert;
	
	/// <summary>
	/// Dialog for choosing the graphs of the multi-line review; its confirm action saves the choice
	/// and shows the review.
	/// </summary>
	SelectGraphsForPrintingDialog selectGraphsForMultilineReview;
	
	/// <summary>
	/// requestSessionFromServer means a session file must be asked for once the summary is ready;
	/// waitStatisticsFromServer means the summary set is still loading; waitingForSessionToLoad
	/// means the request was sent and CheckSessionLoaded must take its server path.
	/// </summary>
	bool requestSessionFromServer;
	bool waitStatisticsFromServer;
	bool waitingForSessionToLoad = false;
	/// <summary>
	/// Realtime at which the session request was sent; CheckSessionLoaded waits up to
	/// WAIT_SESSION_TIMEOUT seconds after it for SVSession.currentSession before leaving the page.
	/// </summary>
	float startWaitingSessionTime;
	const float WAIT_SESSION_TIMEOUT = 5.0f;
	/// <summary>
	/// Static so another page can set it before this page is opened; read through InitialViewType.
	/// </summary>
	static System.Nullable<ViewType> initialViewType = null;
	/// <summary>
	/// Pending edit-mode value set by IsEditMode; while it has a value the Main section shows only
	/// the loading text, and ToggleEditMode applies and clears it.
	/// </summary>
	System.Nullable<bool> delayedEditMode = null;
	/// <summary>
	/// Cache of the marker display preference; null until first read from PlayerPrefs.
	/// </summary>
	System.Nullable<MarkerDisplayMode> userPreferredMarkerDisplayMode = null;
	
	/// <summary>
	/// Set by ReloadCurrentSession just before reopening this page so the next InitPage requests
	/// the session from the server; InitPage clears it again.
	/// </summary>
	static bool reloadCurrentSession = false;
	
	/// <summary>
	/// Colour scheme forced on every view.
	/// </summary>
	public static readonly GraphColorSchemes.SchemeType? FixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;
	
	/// <summary>
	/// Polled until a session is accepted, then chooses the graphs and prepares their statistics
	/// attributes. The session is taken from SVSession.currentSession either directly (local path)
	/// or once the client reports a connected, parsed session (server path); a session whose date
	/// differs from the current summary is rejected. After acceptance it builds measurementTypes,
	/// sessionStats attributes, the title texts, the audio wrapper and the notes request; later
	/// calls return at once, so this setup runs once per accepted session.
	/// </summary>
	private void CheckSessionLoaded()
	{
		if (this.session != null)
		{
			return;
		}

		// Stays false on the server path so the checks below run.
		bool sessionReady = false;
		
		// Local path: no request in flight, not the more-info mode limited to detailed reviews,
		// and no advanced graphing.
		if ((waitingForSessionToLoad == false)
			&& (!SessionReview.IsMoreInfoEnabled() || !SVClient.instance.DetailedSessionReviewOnly)
			&& (SVClient.instance == null || SVClient.instance.mAdvancedGraphing == false))
		{
			this.session = SVSession.currentSession;
			if (this.session == null)
			{
				// Keeps waiting while realtime lies within WAIT_SESSION_TIMEOUT after
				// startWaitingSessionTime: with a start of 10.0, a time of 13.0 waits and a time
				// of 16.0 gives up and returns to the session review page.
				if (UnityEngine.Time.realtimeSinceStartup >= this.startWaitingSessionTime
					&& UnityEngine.Time.realtimeSinceStartup - this.startWaitingSessionTime <= WAIT_SESSION_TIMEOUT)
				{
					return;
				}
				
				MainMenuNav.instance.Open (MainMenuNav.MMPage.SessionReview);
				return;
			}
			
			sessionReady = true;
		}
		
		// Server path: nothing is read until the client is connected and has parsed the session it
		// received.
		if (!sessionReady)
		{
			if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			{
				return;
			}
			
			if (!SVClient.instance.IsSessionParsed())
			{
				return;
			}
			
			this.session = SVSession.currentSession;
			
			if (this.session == null)
			{
				// Gives up when the clock is before the request time or more than
				// WAIT_SESSION_TIMEOUT seconds past it, leaving for the graph-training section or
				// the multi-session page; inside that window it returns and is polled again.
				if (UnityEngine.Time.realtimeSinceStartup < this.startWaitingSessionTime
					|| UnityEngine.Time.realtimeSinceStartup - this.startWaitingSessionTime > WAIT_SESSION_TIMEOUT)
				{
					if (SVClient.instance.mAdvancedGraphing)
					{
						Nav.instance.OpenSection(Nav.Section.GraphTraining);
					}
					else
					{
						MainMenuNav.instance.Open (MainMenuNav.MMPage.MultiSession);
					}
				}
				return;
			}
		}
		
		// check if we received the session that we requested
		if (this.session.GetDate() != SessionReview.CurrentSummary.OriginalDateString)
		{
			// Dropping the mismatched session makes the early return at the top fail next time, so
			// this check repeats until the matching session arrives.
			this.session = null;
			return;
		}
		
		// The request has been answered, so the local-path condition no longer depends on it.
		waitingForSessionToLoad = false;
		
		if (SVClient.instance != null)
		{
			// Review run mode counts as simulation for the fallback below.
			bool svclientIsSimulation = SVClient.instance.IsSimulation || SVClient.instance.GetRunMode() == SVClient.RunMode.Review;
			
			this.useSCL = SVClient.instance.FeedbackClassAvailable("SCL");
			this.useBVP = SVClient.instance.FeedbackClassAvailable("BVP");
			
			
			// fix for bug: size23575 iOS bug - Skin conductance missing from Last Session Review
			// SVClient.FeedbackClassAvailable() may not always return the right result
			if (((this.useSCL == false) || (this.useBVP == false)) && svclientIsSimulation && (this.session != null))
			{
				// Fallback scan of the session's own measurement IDs, compared literally; the loop
				// stops as soon as both flags are true.
				IList<SVSession.ScalarMeasurement> measures = this.session.GetMeasurements();
				foreach (SVSession.ScalarMeasurement m in measures)
				{
					if (this.useSCL == false && m.ID == "WDSCL")
					{
						this.useSCL = true;
					}
					
					if (this.useBVP == false && m.ID == "WDZ17")
					{
						this.useBVP = true;
					}
					
					if (this.useSCL && this.useBVP)
					{
						break;
					}
				}
			}
		}
		
		// The preferred feedback of the summary decides the target class, which drives the
		// PercentToTarget graph, the EMG and temperature ordering below and the number of plotted
		// users.
		string preferredFeedbackName = SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary);

		this.plotGraphUsers = new PlotGraph.UserNumber[] { PlotGraph.User.Number(1) };
		
		FeedbackClass targetClass = SVClient.instance.FindFeedbackClass(preferredFeedbackName);
		if (targetClass != null)
		{
			// A target is kept only when it is statistical and active; otherwise targetClass
			// becomes null and no PercentToTarget graph is added.
			if (!targetClass.IsStatistical || !SVClient.instance.IsFeedbackClassActive(targetClass.Name))
			{
				targetClass = null;
			}
			else if (targetClass.ChannelCount > 1)
			{
				this.plotGraphUsers = new PlotGraph.UserNumber[] { PlotGraph.User.Number(1), PlotGraph.User.Number(2) };
			}
		}
		
		// add Graphs that are to be displayed
		
		// all trainings
		HashSet<PlotGraph.MeasurementsType> graphsToDisplay = new HashSet<PlotGraph.MeasurementsType>();
		// A set, so adding a type twice is harmless; display order is not taken from it but from
		// the fixed sequence of blocks after graphNum is set. Pacer is always included.
		graphsToDisplay.Add(PlotGraph.MeasurementsType.Pacer);
		
		// The secondary-belt graphs below need this feedback class as well as data.
		bool hasRespirationBelt = SVClient.instance.FeedbackClassAvailable("Respiration");
		
		// PlotGraph.IsEmpty decides data presence per graph for the plotted users, so graphs
		// without data never reach measurementTypes.
		if (!PlotGraph.IsEmpty (this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.Respiration, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.Respiration);
		}
		
		if (hasRespirationBelt && !PlotGraph.IsEmpty (this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.RespirationSecondaryBelt, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.RespirationSecondaryBelt);
		}
		
		// The respiration-rate graph follows the user's unit preference, breaths per minute or
		// seconds per breath, never both.
		if (ActiveUser.instance.IsBreathsPerMinute)
		{
			if (!PlotGraph.IsEmpty (this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute);
			}
			
			if (hasRespirationBelt && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt);
			}
		}
		else
		{
			if (!PlotGraph.IsEmpty (this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.RealSecondsPerBreath, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.RealSecondsPerBreath);
			}
			
			if (hasRespirationBelt && !PlotGraph.IsEmpty (this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt);
			}
		}
		
		// Heart-rate graphs are added unconditionally; only an EMG target removes the empty ones
		// below, so for other targets they stay even without data.
		graphsToDisplay.Add(PlotGraph.MeasurementsType.HeartRateSmoothness);
		graphsToDisplay.Add(PlotGraph.MeasurementsType.HeartRate);
		graphsToDisplay.Add(PlotGraph.MeasurementsType.AverageHeartRate);
		graphsToDisplay.Add(PlotGraph.MeasurementsType.HeartRateRange);
		graphsToDisplay.Add(PlotGraph.MeasurementsType.RawSmoothness);
		
		// target specific graphs
		string targetTrainingMeasurementId = targetClass != null ? PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.PercentToTarget) : null;
		string emgAbsolute = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMGAbsolute);
		string emgAbsoluteChannel2 = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMGAbsoluteChannel2);
		string emgRaw = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMGRaw);
		string emg = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMG);
		string emgAuto = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMGAuto);
		string emgAutoTensing = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMGAutoTensing);
		string emgSum = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMGSum);
		string emgDiff = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.EMGDiff);
		string spO2 = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.SpO2);
		
		// True when the target is one of the eight EMG measurement types. It puts EMG graphs first
		// in display order and keeps the target's own EMG type out of the list, since
		// PercentToTarget already shows it.
		bool isEmgTarget = (targetTrainingMeasurementId == emgAbsolute) || (targetTrainingMeasurementId == emgAbsoluteChannel2) || (targetTrainingMeasurementId == emgRaw) || (targetTrainingMeasurementId == emg) || (targetTrainingMeasurementId == emgAuto) || (targetTrainingMeasurementId == emgAutoTensing) || (targetTrainingMeasurementId == emgSum) || (targetTrainingMeasurementId == emgDiff);
		
		if (isEmgTarget) // EMG target
		{
			// if ECG signal is low then hide plots with heart rate data
			if (PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.HeartRateSmoothness, plotGraphUsers))
			{
				graphsToDisplay.Remove(PlotGraph.MeasurementsType.HeartRateSmoothness);
			}
			if (PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.HeartRate, plotGraphUsers))
			{
				graphsToDisplay.Remove(PlotGraph.MeasurementsType.HeartRate);
			}
			if (PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.AverageHeartRate, plotGraphUsers))
			{
				graphsToDisplay.Remove(PlotGraph.MeasurementsType.AverageHeartRate);
			}
			if (PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.HeartRateRange, plotGraphUsers))
			{
				graphsToDisplay.Remove(PlotGraph.MeasurementsType.HeartRateRange);
			}
			if (PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.RawSmoothness, plotGraphUsers))
			{
				graphsToDisplay.Remove(PlotGraph.MeasurementsType.RawSmoothness);
			}
		}
		
		// Only one skin conductance graph is added: when both SCL and the raw unitless series have
		// data, SVClient.RawSCLUnits picks SCL for microsiemens and the raw series otherwise; when
		// only SCL has data, SCL is used.
		if (this.useSCL)
		{
			if (!PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.SCL, plotGraphUsers))
			{
				if (!PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.SCLRawUnitless, plotGraphUsers))
				{
					// this is while we transition from the mode for which SCL is displayed as raw
					if (SVClient.RawSCLUnits == SVClient.SCLUnits.Microsiemens)
					{
						graphsToDisplay.Add(PlotGraph.MeasurementsType.SCL);
					}
					else
					{
						graphsToDisplay.Add(PlotGraph.MeasurementsType.SCLRawUnitless);
					}
				}
				else
				{
					graphsToDisplay.Add(PlotGraph.MeasurementsType.SCL);
				}
			}
			if (!PlotGraph.IsEmpty (this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.SCLST, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.SCLST);
			}
		}
		
		if (this.useBVP && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.BVPAmplitude, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.BVPAmplitude);
		}
		
		// Collects the first three characters of each feedback class name; the EMG channel 2 and
		// raw graphs below require an entry equal to EMG.
		HashSet<string> feedbackTypes = new HashSet<string>();
		this.session.GetFeedbacks (SVClient.instance, feedbackTypes, fc => fc.Name.Substring(0, 3));
		
		string heartRateSmoothnessId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.HeartRateSmoothness);
		string valenceId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.Valence);
		string arousalRelaxationId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.ArousalRelaxation);
		string relaxationId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.Relaxation);
		string tempAbsoluteFId = null;
		string tempAbsoluteCId = null;
		string tempId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.Temp);
		string tempAutoId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.TempAuto);
		bool isTempTarget = (targetTrainingMeasurementId == tempId) || (targetTrainingMeasurementId == tempAutoId);
		
		// Only the absolute temperature type for the client's current scale gets an ID; the other
		// stays null and its graph is skipped below.
		if ((tempId != null) || (tempAutoId != null))
		{
			if (SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius)
			{
				tempAbsoluteCId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.TempAbsoluteC);
			}
			else
			{
				tempAbsoluteFId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.TempAbsoluteF);
			}
		}
		
		// Any target except heart rate smoothness gets a PercentToTarget graph; a smoothness
		// target is already shown by the HeartRateSmoothness graph.
		if (targetTrainingMeasurementId != null && targetTrainingMeasurementId != heartRateSmoothnessId)
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.PercentToTarget);
		}
		
		// EMG target: the target's own EMG type is skipped because PercentToTarget shows it, while
		// valence and relaxation graphs are added whenever they have data.
		if ((targetTrainingMeasurementId == emgAbsolute) || (targetTrainingMeasurementId == emgAbsoluteChannel2) || (targetTrainingMeasurementId == emgRaw) || (targetTrainingMeasurementId == emg) || (targetTrainingMeasurementId == emgAuto) || (targetTrainingMeasurementId == emgAutoTensing) || (targetTrainingMeasurementId == emgSum) || (targetTrainingMeasurementId == emgDiff))
		{
			if ((valenceId != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.Valence, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.Valence);
			}
			
			if ((arousalRelaxationId != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.ArousalRelaxation, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.ArousalRelaxation);
			}
			
			if ((relaxationId != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.Relaxation, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.Relaxation);
			}
			
			if ((emgAbsolute != null) && (emgAbsolute != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAbsolute, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAbsolute);
			}

			if ((emgAbsoluteChannel2 != null) && (emgAbsoluteChannel2 != targetTrainingMeasurementId) && feedbackTypes.Contains("EMG") && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAbsoluteChannel2, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAbsoluteChannel2);
			}
			
			if ((emgRaw != null) && (emgRaw != targetTrainingMeasurementId) && (feedbackTypes.Contains("EMG") && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGRaw, plotGraphUsers)))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGRaw);
			}

			if ((emg != null) && (emg != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMG, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMG);
			}

			if ((emgAuto != null) && (emgAuto != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAuto, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAuto);
			}
			
			if ((emgAutoTensing != null) && (emgAutoTensing != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAutoTensing, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAutoTensing);
			}
			
			if ((emgSum != null) && (emgSum != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGSum, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGSum);
			}

			if ((emgDiff != null) && (emgDiff != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGDiff, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGDiff);
			}
		}
		else
		{
			// Non-EMG target: every EMG graph with data is added, and the valence and relaxation
			// types are skipped only when one of them is the target.
			if ((valenceId != null) && (valenceId != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.Valence, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.Valence);
			}
			
			if ((arousalRelaxationId != null) && (arousalRelaxationId != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.ArousalRelaxation, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.ArousalRelaxation);
			}
			
			if ((relaxationId != null) && (relaxationId != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.Relaxation, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.Relaxation);
			}

			if ((emgAbsolute != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAbsolute, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAbsolute);
			}

			if (emgAbsoluteChannel2 != null && feedbackTypes.Contains("EMG") && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAbsoluteChannel2, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAbsoluteChannel2);
			}
			
			if (emgRaw != null && feedbackTypes.Contains("EMG") && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGRaw, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGRaw);
			}
			
			if ((emg != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMG, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMG);
			}

			if ((emgAuto != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAuto, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAuto);
			}
			
			if ((emgAutoTensing != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGAutoTensing, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGAutoTensing);
			}
			
			if ((emgSum != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGSum, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGSum);
			}

			if ((emgDiff != null) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.EMGDiff, plotGraphUsers))
			{
				graphsToDisplay.Add(PlotGraph.MeasurementsType.EMGDiff);
			}
		}
		
		// Temperature and SpO2 graphs are skipped when they are the target, in either branch.
		if ((tempAbsoluteFId != null) && (tempAbsoluteFId != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.TempAbsoluteF, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.TempAbsoluteF);
		}
		
		if ((tempAbsoluteCId != null) && (tempAbsoluteCId != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.TempAbsoluteC, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.TempAbsoluteC);
		}

		if ((tempId != null) && (tempId != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.Temp, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.Temp);
		}

		if ((tempAutoId != null) && (tempAutoId != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.TempAuto, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.TempAuto);
		}
		
		if ((spO2 != null) && (spO2 != targetTrainingMeasurementId) && !PlotGraph.IsEmpty(this.session, SessionReview.CurrentSummary, PlotGraph.MeasurementsType.SpO2, plotGraphUsers))
		{
			graphsToDisplay.Add(PlotGraph.MeasurementsType.SpO2);
		}
		
		// The title has three lines: user name, session date and time, and duration; LayoutPage
		// measures it unwrapped and it is drawn right-aligned.
		titleText = string.Format("Detailed Session Review for {0}\r\n", ActiveUser.instance.NameToDisplay);
		
		// Parsed with Convert.ToDateTime under the current culture; a date string it cannot read
		// throws FormatException here.
		System.DateTime dt = System.Convert.ToDateTime(this.session.GetDate());
		titleText += string.Format("Session on {0} at {1}\r\n", dt.ToShortDateString(), dt.ToShortTimeString());
		
		// Duration text such as 1 hour 2 minutes 5 seconds for 3725; see SecondsToLongTimeString.
		titleText += this.SecondsToLongTimeString(this.session.GetDuration());

        // Feedback names with the configured smoothness wording swapped in, matched
        // case-sensitively for the capitalised and the lower-case form.
        string feedbackString = this.session.GetFeedbackString();
		
		Debug.Log(feedbackString);			
				
        if(feedbackString.IndexOf("Smoothness") >= 0)
        {
			Debug.Log("has Smoothness");			
			feedbackString = feedbackString.Replace("Smoothness", TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized);
        }
        if(feedbackString.IndexOf("smoothness") >= 0)
        {
			Debug.Log("has smoothness");			
			feedbackString = feedbackString.Replace("smoothness", TeldeTix.Project.Config.Current.SmoothnessWording);
        }
        
        Debug.Log(feedbackString);			
			
		// Reset before rebuilding, so an empty feedback string leaves no left-side text.
		leftSideText = string.Empty;		
		
		if (feedbackString != "")  // no text if no features
		{
			leftSideText = "Training: ";
			leftSideText = leftSideText  +  feedbackString;
		}
		
		// The difficulty line is added only when the feedback string, after the wording
		// replacement above, still contains Heart Rate Smoothness; it goes on its own line after
		// the training line.
		if (feedbackString.IndexOf("Heart Rate Smoothness") >= 0) 
		{
			string difficultyText = this.session.GetDifficultyLevelsString();
			if (difficultyText != "") // no text if no features
			{
				if (leftSideText != "")
					leftSideText = leftSideText + "\r\n";
				
				leftSideText = leftSideText + "Difficulty: ";
				leftSideText = leftSideText + difficultyText;
			}
		}
		
		// From here graphs are placed into measurementTypes in a fixed order while their titles
		// and units are registered. Every type in graphsToDisplay must be placed exactly once: the
		// array has exactly graphsToDisplay.Count slots, so placing a type twice would run past
		// the end and a type with no block would leave a trailing slot at the enum's default. The
		// EMG and temperature blocks appear twice under opposite conditions, putting a target
		// group first and otherwise after the other graphs.
		this.graphNum = graphsToDisplay.Count;
		this.measurementTypes = new PlotGraph.MeasurementsType[this.graphNum];
		this.sessionStats = new SessionStats();
		this.subSessionsStats = new SessionSegments();
		this.oneMinuteSegments = new SessionSegments();
		this.twoMinuteSegments = new SessionSegments();
		int j = 0;
		
		// EMG target: EMG graphs lead the order. EMGAbsolute also registers attributes for EMGRMS,
		// and EMGRaw for its channel 2 type; those two get attributes here but no slot of their
		// own.
		if (isEmgTarget)
		{
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAbsolute))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAbsolute, new SessionStats.MeasurementAttributes(){Title="EMG (Absolute value)"});
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGRMS, new SessionStats.MeasurementAttributes(){Title="EMG RMS"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAbsolute;
				j++;
			}

			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAbsoluteChannel2))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAbsoluteChannel2, new SessionStats.MeasurementAttributes(){Title="EMG Channel 2 (Absolute value)"});
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAbsolute, new SessionStats.MeasurementAttributes(){Title="EMG (Absolute value)"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAbsoluteChannel2;
				j++;
			}

			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGRaw))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGRaw, new SessionStats.MeasurementAttributes(){Title="EMG Raw"});
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGRawChannel2, new SessionStats.MeasurementAttributes(){Title="EMG Raw (Channel 2)"});
				
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGRaw;
				j++;
			}

			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMG))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMG, new SessionStats.MeasurementAttributes(){Title="EMG (rectified)"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMG;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAuto))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAuto, new SessionStats.MeasurementAttributes(){Title="EMG Relaxation - Automatic", Units="%"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAuto;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAutoTensing))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAutoTensing, new SessionStats.MeasurementAttributes(){Title="EMG Tension - Automatic", Units="%"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAutoTensing;
				j++;
			}

			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGSum))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGSum, new SessionStats.MeasurementAttributes(){Title="2 Channel EMG SUM 1 + 2"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGSum;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGDiff))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGDiff, new SessionStats.MeasurementAttributes(){Title="2 Channel EMG DIFF 1 - 2"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGDiff;
				j++;
			}
		}
		
		// Temperature target: temperature graphs follow right after the EMG block.
		if (isTempTarget)
		{
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.TempAbsoluteF))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.TempAbsoluteF, new SessionStats.MeasurementAttributes(){Title="Temperature (Absolute value)", Units="\u00BAF"});
				measurementTypes[j] = PlotGraph.MeasurementsType.TempAbsoluteF;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.TempAbsoluteC))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.TempAbsoluteC, new SessionStats.MeasurementAttributes(){Title="Temperature (Absolute value)", Units="\u00BAC"});
				measurementTypes[j] = PlotGraph.MeasurementsType.TempAbsoluteC;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.Temp))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.Temp, new SessionStats.MeasurementAttributes(){Title="Temperature"});
				measurementTypes[j] = PlotGraph.MeasurementsType.Temp;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.TempAuto))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.TempAuto, new SessionStats.MeasurementAttributes(){Title="Temperature - Automatic", Units="%"});
				measurementTypes[j] = PlotGraph.MeasurementsType.TempAuto;
				j++;
			}
		}
		
		// Common graphs in their fixed order from here on; the titles and units registered here
		// feed both the views and the multi-line dialog item names.
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.HeartRateSmoothness))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.HeartRateSmoothness, new SessionStats.MeasurementAttributes(){Title="Smoothness", Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.HeartRateSmoothness;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.HeartRate))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.HeartRate, new SessionStats.MeasurementAttributes(){Title="Heart Rate", Units="bpm"});
			measurementTypes[j] = PlotGraph.MeasurementsType.HeartRate;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.RealSecondsPerBreath))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.RealSecondsPerBreath, new SessionStats.MeasurementAttributes(){Title="Respiration Rate", Units="sec. / breath", ShortUnits="sec/br"});
			measurementTypes[j] = PlotGraph.MeasurementsType.RealSecondsPerBreath;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute, new SessionStats.MeasurementAttributes(){Title="Respiration Rate", Units="breaths / min.", ShortUnits="br/min"});
			measurementTypes[j] = PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.Respiration))
		{
			// Respiration, secondary belt and pacer units follow the user's breaths-per-minute
			// preference, with a matching short form.
			string respirationUnits = ActiveUser.instance.IsBreathsPerMinute ? "breaths / min." : "sec. / breath";
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.Respiration, new SessionStats.MeasurementAttributes(){Title="Respiration", Units=respirationUnits, ShortUnits=ActiveUser.instance.IsBreathsPerMinute ? "br/min" : "sec/br"});
			measurementTypes[j] = PlotGraph.MeasurementsType.Respiration;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt, new SessionStats.MeasurementAttributes(){Title="Respiration Rate (Secondary Belt)", Units="sec. / breath", ShortUnits="sec/br"});
			measurementTypes[j] = PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt, new SessionStats.MeasurementAttributes(){Title="Respiration Rate (Secondary Belt)", Units="breaths / min.", ShortUnits="br/min"});
			measurementTypes[j] = PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.RespirationSecondaryBelt))
		{
			string respirationSecondaryBeltUnits = ActiveUser.instance.IsBreathsPerMinute ? "breaths / min." : "sec. / breath";
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.RespirationSecondaryBelt, new SessionStats.MeasurementAttributes(){Title="Respiration (Secondary Belt)", Units=respirationSecondaryBeltUnits, ShortUnits=ActiveUser.instance.IsBreathsPerMinute ? "br/min" : "sec/br"});
			measurementTypes[j] = PlotGraph.MeasurementsType.RespirationSecondaryBelt;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.Pacer))
		{
			string pacerUnits = ActiveUser.instance.IsBreathsPerMinute ? "breaths / min." : "sec. / breath";
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.Pacer, new SessionStats.MeasurementAttributes(){Title="Pacer", Units=pacerUnits, ShortUnits=ActiveUser.instance.IsBreathsPerMinute ? "br/min" : "sec/br"});
			measurementTypes[j] = PlotGraph.MeasurementsType.Pacer;
			j++;
		}

		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.AverageHeartRate))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.AverageHeartRate, new SessionStats.MeasurementAttributes(){Title="Avg. Heart Rate", Units="bpm"});
			measurementTypes[j] = PlotGraph.MeasurementsType.AverageHeartRate;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.BVPAmplitude))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.BVPAmplitude, new SessionStats.MeasurementAttributes(){Title="BVP Amplitude"});
			measurementTypes[j] = PlotGraph.MeasurementsType.BVPAmplitude;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.SCL))
		{
			// ArbitraryUnits of the looked-up SCL measurement decides whether units are shown.
			// With a units factor of 1 the label is uSiemens; otherwise the factor is written in
			// front, e.g. a factor of 0.1 gives 0.1 uSiemens and 0.1 uS.
			string sclMeasurementId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.SCL);
			SVSession.ScalarMeasurement sclMeasurement;
			session.TryGetMeasurement(sclMeasurementId, out sclMeasurement);
			
			SessionStats.MeasurementAttributes sclAttr = new SessionStats.MeasurementAttributes(){Title="Skin Conductance"};
			if (sclMeasurement.ArbitraryUnits == false)
			{
				float skinConductanceUnits = SVClient.SkinConductanceUnits;
				sclAttr.Units = Mathf.Approximately(skinConductanceUnits, 1f) ? "uSiemens" : skinConductanceUnits + " uSiemens";
				sclAttr.ShortUnits = Mathf.Approximately(skinConductanceUnits, 1f) ? "uS" : skinConductanceUnits + " uS";
			}
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.SCL, sclAttr);
			measurementTypes[j] = PlotGraph.MeasurementsType.SCL;
			++j;
		}
		else if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.SCLRawUnitless))
		{
			// this is while we transition from the mode for which SCL is displayed as raw
			SessionStats.MeasurementAttributes sclAttr = new SessionStats.MeasurementAttributes(){Title="Skin Conductance"};
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.SCLRawUnitless, sclAttr);
			measurementTypes[j] = PlotGraph.MeasurementsType.SCLRawUnitless;
			++j;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.SCLST))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.SCLST, new SessionStats.MeasurementAttributes(){Title="Sweat Stability", Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.SCLST;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.HeartRateRange))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.HeartRateRange, new SessionStats.MeasurementAttributes(){Title="Heart Rate Range", Units="bpm"});
			measurementTypes[j] = PlotGraph.MeasurementsType.HeartRateRange;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.RawSmoothness))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.RawSmoothness, new SessionStats.MeasurementAttributes(){Title="Raw Smoothness"});
			measurementTypes[j] = PlotGraph.MeasurementsType.RawSmoothness;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.Valence))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.Valence, new SessionStats.MeasurementAttributes(){Title="Valence (Happiness)", Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.Valence;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.Relaxation))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.Relaxation, new SessionStats.MeasurementAttributes(){Title="Relaxation", Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.Relaxation;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.ArousalRelaxation))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.ArousalRelaxation, new SessionStats.MeasurementAttributes(){Title="Arousal (Target Relaxation)", Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.ArousalRelaxation;
			j++;
		}
		
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.ArousalActivation))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.ArousalActivation, new SessionStats.MeasurementAttributes(){Title="Arousal (Target Activation)", Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.ArousalActivation;
			j++;
		}

		// Non-EMG target: EMG graphs follow the heart, respiration, skin conductance and affect
		// graphs, in the same inner order as the EMG-target block.
		if (!isEmgTarget)
		{
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAbsolute))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAbsolute, new SessionStats.MeasurementAttributes(){Title="EMG (Absolute value)"});
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGRMS, new SessionStats.MeasurementAttributes(){Title="EMG RMS"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAbsolute;
				j++;
			}

			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAbsoluteChannel2))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAbsoluteChannel2, new SessionStats.MeasurementAttributes(){Title="EMG Channel 2 (Absolute value)"});
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAbsolute, new SessionStats.MeasurementAttributes(){Title="EMG (Absolute value)"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAbsoluteChannel2;
				j++;
			}

			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGRaw))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGRaw, new SessionStats.MeasurementAttributes(){Title="EMG Raw"});
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGRawChannel2, new SessionStats.MeasurementAttributes(){Title="EMG Raw (Channel 2)"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGRaw;
				j++;
			}

			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMG))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMG, new SessionStats.MeasurementAttributes(){Title="EMG (rectified)"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMG;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAuto))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAuto, new SessionStats.MeasurementAttributes(){Title="EMG Relaxation - Automatic", Units="%"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAuto;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGAutoTensing))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGAutoTensing, new SessionStats.MeasurementAttributes(){Title="EMG Tension - Automatic", Units="%"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGAutoTensing;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGSum))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGSum, new SessionStats.MeasurementAttributes(){Title="2 Channel EMG SUM 1 + 2"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGSum;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.EMGDiff))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.EMGDiff, new SessionStats.MeasurementAttributes(){Title="2 Channel EMG DIFF 1 - 2"});
				measurementTypes[j] = PlotGraph.MeasurementsType.EMGDiff;
				j++;
			}
		}
		
		// Non-temperature target: temperature graphs come after the EMG graphs.
		if (!isTempTarget)
		{
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.TempAbsoluteF))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.TempAbsoluteF, new SessionStats.MeasurementAttributes(){Title="Temperature (Absolute value)", Units="\u00BAF"});
				measurementTypes[j] = PlotGraph.MeasurementsType.TempAbsoluteF;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.TempAbsoluteC))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.TempAbsoluteC, new SessionStats.MeasurementAttributes(){Title="Temperature (Absolute value)", Units="\u00BAC"});
				measurementTypes[j] = PlotGraph.MeasurementsType.TempAbsoluteC;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.Temp))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.Temp, new SessionStats.MeasurementAttributes(){Title="Temperature"});
				measurementTypes[j] = PlotGraph.MeasurementsType.Temp;
				j++;
			}
			
			if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.TempAuto))
			{
				sessionStats.SetAttributes(PlotGraph.MeasurementsType.TempAuto, new SessionStats.MeasurementAttributes(){Title="Temperature - Automatic", Units="%"});
				measurementTypes[j] = PlotGraph.MeasurementsType.TempAuto;
				j++;
			}
		}

		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.SpO2))
		{
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.SpO2, new SessionStats.MeasurementAttributes(){Title="SpO2", Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.SpO2;
			j++;
		}

		// PercentToTarget is always last. targetClass is non-null here because the type is only
		// added when targetTrainingMeasurementId was set from a non-null targetClass. When
		// Characteristic and ShortCharacteristic differ ignoring case, the title is the
		// user-friendly name, a comma and line break, then the short characteristic;
		// LoadMultilineReviewGraphSelection turns that break into a space.
		if (graphsToDisplay.Contains(PlotGraph.MeasurementsType.PercentToTarget))
		{
			string title;
			if (string.Compare(targetClass.Characteristic, targetClass.ShortCharacteristic, System.StringComparison.OrdinalIgnoreCase) != 0)
			{
				title = targetClass.UserFriendlyName + ",\n" + targetClass.ShortCharacteristicCapitalized;
			}
			else
			{
				title = targetClass.ShortCharacteristicCapitalized;
			}
			
			sessionStats.SetAttributes(PlotGraph.MeasurementsType.PercentToTarget, new SessionStats.MeasurementAttributes(){Title=title, Units="%"});
			measurementTypes[j] = PlotGraph.MeasurementsType.PercentToTarget;
			j++;
		}

		
		// Final setup: an audio wrapper bound to this session's artifacts, the notes handler
		// (removed in CleanupPage) and a notes request whose reply arrives through OnSessionNotes.
		this.AudioPlayer = new SessionAudio(this.session);
		SVClient.instance.OnSessionNotesEventHandler += this.OnSessionNotes;
		this.sessionFileName = SessionReview.CurrentSummary.FileName;
		SVClient.instance.SVRequestSessionNotes(this.sessionFileName);
	}
	
	/// <summary>
	/// Server reply for session notes. Replies for other files are ignored. A reply replaces both
	/// the server copy and the edited text, discarding local edits with a warning, and asks for a
	/// notes relayout.
	/// </summary>
	void OnSessionNotes(string sessionFile, string notes)
	{
		if (sessionFile == this.sessionFileName)
		{
			if (this.sessionNotesFromServer != this.notesText)
			{
				Debug.LogWarning("Skip local changes in session notes");
			}
			
			this.sessionNotesFromServer = notes;
			this.notesText = notes;
			
			this.needLayoutNotes = true;
		}
	}
	
	/// <summary>
	/// Builds the page's controls and styles, then decides how the session will arrive:
	/// requestSessionFromServer is true in the more-info cases, when statistics must be awaited, or
	/// after ReloadCurrentSession; otherwise CheckSessionLoaded is tried at once. The views
	/// themselves are created later by InitViews.
	/// </summary>
	public override void InitPage(MainMenuNav.MMPage page)
	{
		// One slot per ViewType; COUNT gives the length.
		views = new DetailedSingleSessionView[(int) ViewType.COUNT];
		
		Texture caret = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
		Texture caret_Hover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
		
		// All bottom buttons share the caret icons, the scale factor and centred text; their rects
		// are set later by LayoutBottomButtons and PositionBottomButtons.
		buttonDone = new SimpleButton();
		buttonDone.text = "done";
		buttonDone.iconNormal = caret;
		buttonDone.iconHover = caret_Hover;
		buttonDone.scaleFactor = BottomButtonScaleFactor;
		buttonDone.enabled = true;
		buttonDone.alignment = TextAnchor.MiddleCenter;
		buttonDone.acceptsUserInput = true;
		
		
		buttonPrint = new SimpleButton();
		buttonPrint.text = "print";
		buttonPrint.iconNormal = caret;
		buttonPrint.iconHover = caret_Hover;
		buttonPrint.scaleFactor = BottomButtonScaleFactor;
		buttonPrint.enabled = true;
		buttonPrint.alignment = TextAnchor.MiddleCenter;
		buttonPrint.acceptsUserInput = true;
		
		buttonRevert = new SimpleButton();
		buttonRevert.text = "revert";
		buttonRevert.iconNormal = caret;
		buttonRevert.iconHover = caret_Hover;
		buttonRevert.scaleFactor = BottomButtonScaleFactor;
		buttonRevert.enabled = true;
		buttonRevert.alignment = TextAnchor.MiddleCenter;
		buttonRevert.acceptsUserInput = true;
		
		buttonAdvancedGraphing = new SimpleButton();
		buttonAdvancedGraphing.text = "graph training screens";
		buttonAdvancedGraphing.iconNormal = caret;
		buttonAdvancedGraphing.iconHover = caret_Hover;
		buttonAdvancedGraphing.scaleFactor = BottomButtonScaleFactor;
		buttonAdvancedGraphing.enabled = true;
		buttonAdvancedGraphing.alignment = TextAnchor.MiddleCenter;
		buttonAdvancedGraphing.acceptsUserInput = true;
		
		buttonEditSession = new SimpleButton();
		buttonEditSession.text = "edit session";
		buttonEditSession.iconNormal = caret;
		buttonEditSession.iconHover = caret_Hover;
		buttonEditSession.scaleFactor = BottomButtonScaleFactor;
		buttonEditSession.enabled = true;
		buttonEditSession.alignment = TextAnchor.MiddleCenter;
		buttonEditSession.acceptsUserInput = true;
		
		buttonRevertSessionChanges = new SimpleButton();
		buttonRevertSessionChanges.text = "revert to original data";
		buttonRevertSessionChanges.iconNormal = caret;
		buttonRevertSessionChanges.iconHover = caret_Hover;
		buttonRevertSessionChanges.scaleFactor = BottomButtonScaleFactor;
		buttonRevertSessionChanges.enabled = true;
		buttonRevertSessionChanges.alignment = TextAnchor.MiddleCenter;
		buttonRevertSessionChanges.acceptsUserInput = true;
		
		buttonSaveChanges = new SimpleButton();
		buttonSaveChanges.text = "save and recalculate";
		buttonSaveChanges.iconNormal = caret;
		buttonSaveChanges.iconHover = caret_Hover;
		buttonSaveChanges.scaleFactor = BottomButtonScaleFactor;
		buttonSaveChanges.enabled = true;
		buttonSaveChanges.alignment = TextAnchor.MiddleCenter;
		buttonSaveChanges.acceptsUserInput = true;
		
		buttonExitWithoutSaving = new SimpleButton();
		buttonExitWithoutSaving.text = "don't save changes";
		buttonExitWithoutSaving.iconNormal = caret;
		buttonExitWithoutSaving.iconHover = caret_Hover;
		buttonExitWithoutSaving.scaleFactor = BottomButtonScaleFactor;
		buttonExitWithoutSaving.enabled = true;
		buttonExitWithoutSaving.alignment = TextAnchor.MiddleCenter;
		buttonExitWithoutSaving.acceptsUserInput = true;
		
		buttonAddMarker = new SimpleButton();
		buttonAddMarker.text = "add comment marker";
		buttonAddMarker.iconNormal = caret;
		buttonAddMarker.iconHover = caret_Hover;
		buttonAddMarker.scaleFactor = BottomButtonScaleFactor;
		buttonAddMarker.enabled = true;
		buttonAddMarker.alignment = TextAnchor.MiddleCenter;
		buttonAddMarker.acceptsUserInput = true;
		
		buttonMultilineReview = new SimpleButton();
		buttonMultilineReview.text = "multi-line review";
		buttonMultilineReview.iconNormal = caret;
		buttonMultilineReview.iconHover = caret_Hover;
		buttonMultilineReview.scaleFactor = BottomButtonScaleFactor;
		buttonMultilineReview.enabled = true;
		buttonMultilineReview.alignment = TextAnchor.MiddleCenter;
		buttonMultilineReview.acceptsUserInput = true;
		
		// Creates an empty view dropdown so layout and drawing code can use it before InitViews
		// recreates and fills it.
		CreateViewSelectionButton();

		// marker display mode selection
		markerDisplayModeSelectionButton = new DropdownListButton();
		markerDisplayModeSelectionButton.Visible = true;
		markerDisplayModeSelectionButton.Background = PushButton.BackgroundType.Black;
		markerDisplayModeSelectionButton.Icon = caret;
		markerDisplayModeSelectionButton.IconHover = caret_Hover;
		markerDisplayModeSelectionButton.DropdownListScrollable = false;
		markerDisplayModeSelectionButton.ButtonFontSize = 15;
		markerDisplayModeSelectionButton.DropdownListFontSize = 15;
		markerDisplayModeSelectionButton.AutoFitsByWidth = false;
		markerDisplayModeSelectionButton.AutoFitsByHeight = true;
		
		// Items are added in enum declaration order, which is the order shown in the list; each
		// item carries its mode as value.
		foreach (MarkerDisplayMode mode in (MarkerDisplayMode[]) System.Enum.GetValues(typeof(MarkerDisplayMode)))
		{
			string name;
			if (!MarkerDisplayModeItemNames.TryGetValue(mode, out name))
			{
				Debug.LogError("no item name found for " + mode);
				continue;
			}
			
			markerDisplayModeSelectionButton.AddItem(name, mode);
		}
		
		// Shared by every bottom button: grey text normally, white on hover, with its own
		// background textures.
		bottomButtonStyle = new SvGUIStyle();
		
		bottomButtonStyle.clipping = UnityEngine.TextClipping.Overflow;		// do this so we can set button widths programmatically (in code) instead of needing individual styles for each (in the editor)
		
		bottomButtonStyle.hover.textColor = new Color(1, 1, 1);
		bottomButtonStyle.alignment = TextAnchor.MiddleLeft;
		bottomButtonStyle.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1.0f);
		bottomButtonStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
		bottomButtonStyle.hover.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
		
		// Entering from the last-session bar graphs section opens the per-marker bar graphs,
		// unless the value is read before the views are built.
		if (Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReviewBarGraphs)
		{
			MMPageDetailedSingleSession.InitialViewType = MMPageDetailedSingleSession.ViewType.BarGraphsPerMarker;
		}
		
		// Statistics of the last session must be fetched first when more info is enabled and the
		// page was opened from a last-session review section.
		waitStatisticsFromServer = SessionReview.IsMoreInfoEnabled() && (Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReview || Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReviewBarGraphs);
		
		string preferredFeedbackName = SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary);
		
		FeedbackClass targetClass = !string.IsNullOrEmpty(preferredFeedbackName) ? SVClient.instance.FindFeedbackClass(preferredFeedbackName) : null;
		
		// && binds tighter than ||, so the more-info condition is one alternative, and awaiting
		// statistics or a pending reload each force a server request on their own.
		this.requestSessionFromServer = SessionReview.IsMoreInfoEnabled()
			&& ((SVClient.instance.DetailedSessionReviewOnly)
				|| (string.IsNullOrEmpty(preferredFeedbackName))
				|| ((targetClass != null) && !targetClass.IsStatistical))
			|| this.waitStatisticsFromServer
			|| reloadCurrentSession;
		// Consumed here so only the first InitPage after ReloadCurrentSession forces a request.
		reloadCurrentSession = false;
		
		// Starts loading the summary set whose last entry PassUpdate later selects.
		if (waitStatisticsFromServer)
		{
			MMPageMultiSession.BeginReview(true);
		}
		
		// No request needed: the current session may already be usable, so graphs are chosen now
		// instead of on the first update.
		if (!this.requestSessionFromServer)
		{
			CheckSessionLoaded();
		}
		
		titleStyle.normal.textColor = new Color (0.247f, 0.247f, 0.247f, 0.8f);
		titleStyle.clipping = UnityEngine.TextClipping.Overflow;		// do this so we can set button widths programmatically (in code) instead of needing individual styles for each (in the editor)
		titleStyle.alignment = TextAnchor.UpperRight;
		
		graphTitleStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 0.8f);
		graphTitleStyle.clipping = UnityEngine.TextClipping.Overflow;	// do this so we can set button widths programmatically (in code) instead of needing individual styles for each (in the editor)
		graphTitleStyle.alignment = TextAnchor.LowerRight;
		graphTitleStyle.wordWrap = true;
		
		graphLegendStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 0.8f);
		graphLegendStyle.clipping = UnityEngine.TextClipping.Overflow;	// do this so we can set button widths programmatically (in code) instead of needing individual styles for each (in the editor)
		graphLegendStyle.alignment = TextAnchor.UpperRight;
		graphLegendStyle.wordWrap = true;
		
		this.graphBG = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMGraphBG");
		this.graphBGStyle.normal.background = (Texture2D)this.graphBG;
		
		loadingTextStyle.normal.textColor = new Color (0.247f, 0.247f, 0.247f, 1f);
		loadingTextStyle.clipping = UnityEngine.TextClipping.Overflow;
		loadingTextStyle.alignment = TextAnchor.MiddleLeft;
		loadingTextStyle.wordWrap = true;
		
		editSessionHelpStyle.normal.textColor = new Color (0.247f, 0.247f, 0.247f, 0.8f);
		editSessionHelpStyle.clipping = UnityEngine.TextClipping.Overflow;
		editSessionHelpStyle.alignment = TextAnchor.UpperLeft;
		editSessionHelpStyle.wordWrap = true;
		
		// Fonts are applied after the styles exist; LayoutPage swaps in print fonts while
		// printing.
		SetFonts (Calc.DefaultFontProvider);
		
		// The confirm action saves the selection before showing it, so the next review starts with
		// the same graphs; there is no limit on the number of selected graphs.
		selectGraphsForMultilineReview = new SelectGraphsForPrintingDialog("Review");
		selectGraphsForMultilineReview.PrintClick = () => {
			SaveMultilineReviewGraphSelection();
			ShowMultilineReview();
		};
		selectGraphsForMultilineReview.MaxNumSelectedGraphOptions = null;
	}
	
	/// <summary>
	/// Per-frame driver of loading. In Loading it fetches the last summary of the set when
	/// statistics are awaited, sends the session request once that summary is ready, and polls
	/// CheckSessionLoaded. In Main it keeps the view dropdown disabled during print options and
	/// fills heart-rate spectral trends once they appear.
	/// </summary>
	public override void PassUpdate()
	{
		if (currentSection == PageSection.Loading)
		{
			if (waitingForSessionPlaybackControl || loadingGraphTraining)
			{
				return;
			}
		
			if (waitStatisticsFromServer && SessionReview.IsReadyForUse())
			{
				// The last summary in the current set is the one under review, e.g. index 11 in a
				// set of 12.
				int i = SessionReview.GetCurrentSummarySetSize() - 1;

				// True means the summary must be fetched and OnSummaryBecomeAvailable will select
				// it; false means it is available and is selected now.
				if (SessionReview.RequestSummaryFromCurrentSet(i))
				{
					SessionReview.OnSummaryBecomeAvailable += this.OnSummaryBecomeAvailable;
				}
				else
				{
					SessionReview.SetCurrentSummary(i);
					waitStatisticsFromServer = false;
				}
			}

			if (!waitStatisticsFromServer)
			{
				SessionReview.Summary sum = SessionReview.CurrentSummary;

				// Sent once: the flag is cleared in the same step, and the realtime is recorded
				// for CheckSessionLoaded's timeout.
				if (this.requestSessionFromServer && sum != null && sum.CurrentState == SessionReview.Summary.State.Ready && SVClient.instance != null && SVClient.instance.IsConnected())
				{
					SVClient.instance.RequestSessionFromServer(sum.FileName);
					waitingForSessionToLoad = true;
					this.requestSessionFromServer = false;
					startWaitingSessionTime = UnityEngine.Time.realtimeSinceStartup;
				}

				// Polled every frame until the session is accepted.
				if (!requestSessionFromServer)
				{
					CheckSessionLoaded();
				}
			}
		}
		else
		{
			// Disabled while the print options dialog is open.
			viewSelectionButton.Enabled = !MainMenuNav.instance.IsPrintOptionsDialogShown;
			
			// Spectral data can arrive after the views were built; the HRFFT lookup repeats each
			// frame until bars exist, then the views are rebuilt for the current view type so they
			// see the spectral trends.
			if (this.sessionStats.SpectrumBars == null)
			{
				TeldeTix.SessionReview.SpectralMeasurement hrFFT = this.session.SpectralMeasurements["HRFFT"];
				if (hrFFT != null)
				{
					this.FillSpectralTrends(hrFFT);
					InitViews(currentViewType);
				}
			}
		}
	}

	/// <summary>
	/// Selects the fetched summary and unsubscribes, so the handler acts once per request.
	/// </summary>
	private void OnSummaryBecomeAvailable(int summaryIndexWithinCurrentSet, SessionReview.Summary summary)
	{
		SessionReview.SetCurrentSummary(summaryIndexWithinCurrentSet);
		waitStatisticsFromServer = false;
		SessionReview.OnSummaryBecomeAvailable -= this.OnSummaryBecomeAvailable;
	}
	
	/// <summary>
	/// Applies font sizes from the given provider: 15 for bottom buttons, 18 for the title and text
	/// fields, 24 for graph titles, 14 for legends and 16 for loading and help text. The text-field
	/// styles exist only after the first Main layout, and the current view receives the provider
	/// too.
	/// </summary>
	void SetFonts(FontProvider fontProvider)
	{
		this.bottomButtonStyle.font = fontProvider.GetFont(15);
		
		this.titleStyle.font = fontProvider.GetFont(18);

		this.originalGraphTitleFont = fontProvider.GetFont(originalGraphTitleFontSize);
		this.graphTitleStyle.font = this.originalGraphTitleFont;

		this.graphLegendStyle.font = fontProvider.GetFont(14);

		this.loadingTextStyle.font = fontProvider.GetFont(16);
		
		this.editSessionHelpStyle.font = fontProvider.GetFont(16);
		
		if (notesFieldStyle != null)
		{
			notesFieldStyle.font = fontProvider.GetFont(18);
		}
		
		if (newMarkerTextStyle != null)
		{
			newMarkerTextStyle.font = fontProvider.GetFont(18);
		}
		
		if (currentView != null)
		{
			currentView.FontProvider = fontProvider;
		}
	}
		
	/// <summary>
	/// Computes all rects for the current section. For Main it lays out, top to bottom, the title
	/// row, an optional audio strip, the notes or edit-mode help, the graph scroll area and the
	/// bottom button row, then lets the current view lay out its graphs within the scroll width and
	/// uses the returned height as scroll content.
	/// </summary>
	public override void LayoutPage()
	{
		mainContentRect = mainBackgroundRect;
		bool isPrinting = MainMenuNav.instance.IsPrinting;
		
		FontProvider fontProviderToUse = Calc.DefaultFontProvider;
		
		// Default fonts are restored only on the layout where printing stops; while printing,
		// print fonts are set on every layout.
		if (isPrinting != wasPrinting)
		{
			wasPrinting = isPrinting;
			if (!isPrinting)
			{
				SetFonts(Calc.DefaultFontProvider);
			}
		}
		
		// Printing scales fonts for a fixed landscape size: the longer side of the background
		// becomes the width and the shorter the height, so 800 by 1100 becomes 1100 by 800.
		if (isPrinting)
		{
			int newWidth = Mathf.FloorToInt(mainBackgroundRect.width);
			int newHeight = Mathf.FloorToInt(mainBackgroundRect.height);
			FontProvider.ScreenFixedSize printerFixedScreenSize = new FontProvider.ScreenFixedSize()
			{
				Width = System.Math.Max(newWidth, newHeight),
				Height = System.Math.Min(newWidth, newHeight)
			};
			fontProviderToUse = new DinFontProvider(printerFixedScreenSize);
			SetFonts(fontProviderToUse);
		}
		
		switch (currentSection)
		{
			case PageSection.Loading:
				LayoutLoadingText();
				break;
			
			case PageSection.Main:
				if (NeedToggleEditMode)
				{
					// Main section with the actual graphs gets initialized in one
					// step so its views are hidden when we switch to edit mode
					LayoutLoadingText();
					break;
				}
				
				// Title row: 98% of the width and 10% of the height at the top; the title is
				// measured on one line to size the text beside it.
				titleRect = Calc.SizeRectInRect (mainContentRect, 0.98f, 0.1f, Calc.Align.TopLeft, new Vector2 (0f, 0f), 0f, true);
				titleStyle.wordWrap = false;
				Vector2 titleSize = titleStyle.CalcSize(new GUIContent(titleText));

				leftSideTextRect = Calc.SizeRectInRect (mainContentRect, 0.98f, 0.1f, Calc.Align.TopRight, new Vector2 (0f, 0f), 0f, true);
				// The left text gets what the title leaves but at most half the row: with a
				// 1000-pixel row and a 600-pixel title the width is min(400, 500) = 400, and its
				// height is then measured wrapped.
				leftSideTextRect.width = Mathf.Min(leftSideTextRect.width - titleSize.x, leftSideTextRect.width / 2);
				titleStyle.wordWrap = true;
				leftSideTextRect.height = titleStyle.CalcHeight(new GUIContent(leftSideText), leftSideTextRect.width);
				
				// row of text on top of graph, needed for scrollable editor
				float scrollYOffset = Mathf.Max(titleSize.y, leftSideTextRect.height) + titleStyle.lineHeight;
				
				// The multi-line review uses the full width; other views leave 2%.
				float scrollRectWidthPercent = currentViewType != ViewType.MultilineReview ? 0.98f : 1f;
				scrollRect = Calc.SizeRectInRect(mainContentRect, scrollRectWidthPercent, 1f, Calc.Align.CenterLeft, new Vector2(0f, 0f), 0f, true);
				scrollRect.y += scrollYOffset;
				scrollRect.height -= scrollYOffset;
				
				Vector2 bottomButtonsSize = LayoutBottomButtons();
				
				// On screen 2.2 button heights stay free below the graphs; PositionBottomButtons
				// later puts the row one height below the scroll area, inside this band. Printouts
				// have no button row.
				if (!isPrinting)
				{
					scrollRect.height -= bottomButtonsSize.y * 2.2f;
				}
				
				// Audio strip: 50 pixels high, centred, at most 540 pixels wide and no wider than
				// the content minus the right margin on both sides, followed by a 16-pixel gap.
				if (audioResource != null && !isPrinting)
				{
                    Rect audioSection = scrollRect;
                    audioSection.height = 50;
                    float marginRight = (mainContentRect.x + mainContentRect.width) - (scrollRect.x + scrollRect.width);
                    audioSection.width = Mathf.Min(mainContentRect.width - 2.0f*marginRight, 540);
                    audioSection.x = mainContentRect.x + (mainContentRect.width / 2f) - (audioSection.width / 2f);
					
					scrollRect.y += audioSection.height + 16f;
					scrollRect.height -= audioSection.height + 16f;
                    
					AudioPlayer.Build(audioSection);
				}
				
				// Created on the first Main layout from the current skin and kept; every
				// background state uses the same texture, so the field does not change look when
				// focused or hovered.
				if (notesFieldStyle == null)
				{
					notesFieldStyle = new SvGUIStyle(GUI.skin.textArea);
					notesFieldStyle.normal.textColor = Color.black;
					notesFieldStyle.wordWrap = true;
					notesFieldStyle.clipping = UnityEngine.TextClipping.Clip;
					notesFieldStyle.alignment = TextAnchor.UpperLeft;
					// black background is not in HighContrast color scheme, we don't want to make a separate
					// HighContrast skin just because of this black background
					notesFieldStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
					notesFieldStyle.focused.background = notesFieldStyle.normal.background;
					notesFieldStyle.active.background = notesFieldStyle.normal.background;
					notesFieldStyle.onActive.background = notesFieldStyle.normal.background;
					notesFieldStyle.onFocused.background = notesFieldStyle.normal.background;
					notesFieldStyle.onHover.background = notesFieldStyle.normal.background;
					notesFieldStyle.hover.background = notesFieldStyle.normal.background;
					notesFieldStyle.font = fontProviderToUse.GetFont(18);
				}
				
				if (newMarkerTextStyle == null)
				{
					newMarkerTextStyle = new SvGUIStyle(GUI.skin.textField);
					newMarkerTextStyle.clipping = UnityEngine.TextClipping.Clip;
					newMarkerTextStyle.alignment = TextAnchor.MiddleLeft;
					newMarkerTextStyle.normal.textColor = Color.black;
					newMarkerTextStyle.focused.textColor = newMarkerTextStyle.normal.textColor;
					newMarkerTextStyle.hover.textColor = newMarkerTextStyle.normal.textColor;
					newMarkerTextStyle.active.textColor = newMarkerTextStyle.normal.textColor;
					// black background is not in HighContrast color scheme, we don't want to make a separate
					// HighContrast skin just because of this black background
					newMarkerTextStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
					newMarkerTextStyle.focused.background = newMarkerTextStyle.normal.background;
					newMarkerTextStyle.active.background = newMarkerTextStyle.normal.background;
					newMarkerTextStyle.onActive.background = newMarkerTextStyle.normal.background;
					newMarkerTextStyle.onFocused.background = newMarkerTextStyle.normal.background;
					newMarkerTextStyle.onHover.background = newMarkerTextStyle.normal.background;
					newMarkerTextStyle.hover.background = newMarkerTextStyle.normal.background;
					newMarkerTextStyle.font = fontProviderToUse.GetFont(18);
				}
				
				// Edit mode replaces the notes with the help text and an add-marker row, button on
				// the left and text field filling the rest with 16-pixel gaps; the graph area
				// moves down by both rows.
				if (IsEditMode)
				{
					editSessionHelpRect.x = leftSideTextRect.xMin;
					editSessionHelpRect.y = this.scrollRect.y;
					editSessionHelpRect.width = this.titleRect.xMax - editSessionHelpRect.x;
					editSessionHelpRect.height = editSessionHelpStyle.CalcHeight(new GUIContent(editSessionHelp), editSessionHelpRect.width);
					
					buttonAddMarkerLayoutDetails = buttonAddMarker.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
					buttonAddMarker.rect = new Rect()
					{
						x = editSessionHelpRect.x,
						y = editSessionHelpRect.yMax + 16,
						size = buttonAddMarkerLayoutDetails.contentIntrinsicSize
					};
					
					newMarkerTextRect.x = buttonAddMarker.rect.xMax + 16f;
					newMarkerTextRect.y = buttonAddMarker.rect.y;
					newMarkerTextRect.width = editSessionHelpRect.xMax - newMarkerTextRect.x;
					float newMarkerHeight = newMarkerTextStyle.CalcHeight(new GUIContent(newMarkerText), newMarkerTextRect.width);
					// The row is as tall as the taller of the button and the text field.
					newMarkerTextRect.height = Mathf.Max(newMarkerHeight, buttonAddMarker.rect.height);
					
					float editSessionHelpOffsetY = editSessionHelpRect.height + 16 + Mathf.Max(buttonAddMarker.rect.height, newMarkerTextRect.height) + 16;
					scrollRect.y += editSessionHelpOffsetY;
					scrollRect.height -= editSessionHelpOffsetY;
				}
				else
				{
					// Notes take room above the graphs except in the multi-line review, where they
					// are not drawn.
					Vector2 notesSize = LayoutNotes();
					
					// bottom buttons are already layed out
					if (currentViewType != ViewType.MultilineReview)
					{
						scrollRect.y += notesSize.y;
						scrollRect.height -= notesSize.y;
					}
				}
				
				// Buttons are positioned only now, after scrollRect has its final position and
				// height.
				PositionBottomButtons();
				scrollAreaRect.width = this.scrollRect.width - 16f;
				Vector2 graphsArea = Vector2.zero;
				
				// View settings are re-applied on every layout so a view rebuilt by InitViews gets
				// the current styles; the returned height becomes the scroll content height, and
				// stays zero when there is no view.
				if (currentView != null)
				{
					currentView.GraphBGStyle = this.graphBGStyle;
					currentView.GraphTitleStyle = this.graphTitleStyle;
					currentView.GraphLegendStyle = this.graphLegendStyle;
					currentView.GraphTitleFontSize = originalGraphTitleFontSize;
					currentView.FixedColorScheme = FixedColorScheme;
					currentView.GraphMarginsYPercent = this.graphMarginsYPercent;
					currentView.GraphMarginsYMillis = this.graphMarginsYMillis;
					currentView.GraphRectXPercent = this.graphRectXPercent;
					currentView.GraphMarginRight = this.graphMarginRight;
					
					graphsArea = currentView.Layout(new Vector2(this.scrollAreaRect.width, this.scrollRect.height), isPrinting, isPrinting, MainMenuNav.instance.CurrentDPI);
				}
				
				this.scrollAreaRect.height = graphsArea.y;
				
				// Keeps an open duration alert tied to the current content area.
				if (sessionDurationAlert != null)
				{
					sessionDurationAlert.ParentRect = mainContentRect;
				}
				
				FireOneShotLayoutEvent();
				break;
		}
	}
	
	/// <summary>
	/// Centres the loading text in the content area at its natural single-line size.
	/// </summary>
	void LayoutLoadingText()
	{
		Vector2 loadingTextSize = loadingTextStyle.CalcSize(new GUIContent(loadingText));
		loadingRect.width = loadingTextSize.x;
		loadingRect.height = loadingTextSize.y;
		
		loadingRect = Calc.AlignRectInRect (loadingRect, mainContentRect, Calc.Align.CenterCenter, new Vector2 (0f, 0f), true);
	}
	
	/// <summary>
	/// Places the notes label and field above the graphs and returns the space they use, or zero
	/// when notes are hidden (style not yet created, or printing empty notes). The field is
	/// right-aligned with the graphs: with a scroll width of 1016 the usable width is 1000, the
	/// text width 750, so x = 1000 × 0.95 − 750 = 200. The visible height holds 1 to 5 lines plus
	/// padding, and the label fills 95% of the space to its left.
	/// </summary>
	Vector2 LayoutNotes()
	{
		Vector2 ret = Vector2.zero;
		
		Vector2 notesTextSize = CalcNotesTextSize(out notesTextLinesCount);
		if (notesTextSize != Vector2.zero)
		{
			int notesFieldVisibleLinesCount = GetNotesFieldVisibleLinesCount(notesTextLinesCount);
			notesFieldScrollRect = new Rect()
			{
				x = (scrollRect.width - 16f) * (1.0f - graphMarginRight) - notesTextSize.x,
				y = scrollRect.y,
				width = notesTextSize.x + 16f,
				height = notesFieldVisibleLinesCount * notesFieldStyle.lineHeight +
					notesFieldStyle.padding.top + notesFieldStyle.padding.bottom,
			};
			
			// The content rect inside the scroll view is as tall as the whole text, so lines
			// beyond the visible ones are reached by scrolling.
			notesFieldRect = CalcNotesFieldRect(notesTextSize);
			
			float notesLabelWidth = notesFieldScrollRect.x * 0.95f;
			notesLabelRect = new Rect()
			{
				y = scrollRect.y,
				width = notesLabelWidth,
				height = graphTitleStyle.CalcHeight(new GUIContent("Notes"), notesLabelWidth),
			};
			// A one-line field centres the label vertically on it; taller fields keep the label at
			// the top.
			if (notesTextLinesCount < 2)
			{
				notesLabelRect.y = notesFieldScrollRect.center.y - notesLabelRect.height * 0.5f;
			}
			
			ret.x = notesFieldScrollRect.width + notesFieldScrollRect.x - notesLabelRect.x;
			ret.y = Mathf.Max(notesFieldScrollRect.height, notesLabelRect.height) + 16;
		}
		
		needLayoutNotes = false;
		
		return ret;
	}

	/// <summary>
	/// Content rect of the notes text area: same origin as the scroll view, the text width, and the
	/// full text height plus top and bottom padding.
	/// </summary>
	Rect CalcNotesFieldRect(Vector2 notesTextSize)
	{
		float notesFieldHeight = notesTextSize.y + notesFieldStyle.padding.top + notesFieldStyle.padding.bottom;
		Rect notesFieldRect = new Rect()
		{
			x = notesFieldScrollRect.x,
			y = notesFieldScrollRect.y,
			width = notesTextSize.x,
			height = notesFieldHeight,
		};
		
		return notesFieldRect;
	}
	
	/// <summary>
	/// On screen the field shows 1 to 5 lines, so 8 lines of text show 5 and empty text shows 1;
	/// when printing every line is shown so the printout holds the whole note.
	/// </summary>
	int GetNotesFieldVisibleLinesCount(int linesCount)
	{
		int notesFieldVisibleLinesCount = Mathf.Max(linesCount, 1);
		if (!MainMenuNav.instance.IsPrinting)
		{
			notesFieldVisibleLinesCount = Mathf.Min(notesFieldVisibleLinesCount, 5);
		}
		return notesFieldVisibleLinesCount;
	}
	
	/// <summary>
	/// Line count of the current notes text as measured by CalcNotesTextSize.
	/// </summary>
	int CalcNotesTextLinesCount()
	{
		int notesTextLinesCount = 0;
		CalcNotesTextSize(out notesTextLinesCount);
		return notesTextLinesCount;
	}
	
	/// <summary>
	/// Measures the notes wrapped to the field's inner width, (scrollRect.width − 16) ×
	/// graphRectXPercent minus left and right padding. The returned x is the full width before
	/// padding and y the wrapped height. Returns zero size and zero lines before the notes style
	/// exists and while printing empty notes.
	/// </summary>
	Vector2 CalcNotesTextSize(out int linesCount)
	{
		linesCount = 0;
		
		Vector2 notesTextSize = Vector2.zero;
		
		bool isPrinting = MainMenuNav.instance.IsPrinting;
		
		if (notesFieldStyle != null)
		{
			if (isPrinting == false || string.IsNullOrEmpty(notesText) == false)
			{
				float notesTextWidth = (scrollRect.width - 16f) * graphRectXPercent;
				float notesFieldWidth = notesTextWidth - notesFieldStyle.padding.left - notesFieldStyle.padding.right;
				
				notesTextSize = Calc.CalcSize(notesText, notesFieldStyle, notesFieldWidth, out linesCount);
				notesTextSize.x = notesTextWidth;
			}
		}
		
		return notesTextSize;
	}
	
	/// <summary>
	/// Stores one section's stats for one graph. With a usable y-axis range the values are
	/// fractions of that range, and an inverted axis can leave Max below Min, so they are swapped
	/// to keep Max the larger. The stats are a value copy, so writing them back into the segment is
	/// what keeps them; a null segment stores nothing.
	/// </summary>
	private void AddMeasurmentStats(SegmentStats segment, PlotGraph.MeasurementsType measurement, ref SegmentMeasurementStats stats, System.Nullable<Range> yAxisRange)
	{
		if (segment != null)
		{
			if (stats.Max.HasValue && stats.Min.HasValue && yAxisRange.HasValue && yAxisRange.Value.Type != RangeType.Empty && stats.Max.Value < stats.Min.Value)
			{
				float swap = stats.Min.Value;
				stats.Min = stats.Max.Value;
				stats.Max = swap;
			}
			stats.isValuesInPercent = yAxisRange.HasValue && yAxisRange.Value.Type != RangeType.Empty;
			segment[measurement] = stats;
		}
	}
	
	/// <summary>
	/// Asks the client to prepare graph-training playback for the current summary's file. The
	/// receiver is registered and the flag set first, so a control delivered during
	/// InitializeAdvancedGraphingSessionReview is accepted; if that call throws, both are undone
	/// and the page stays as it was. If still waiting afterwards, the page returns to Loading until
	/// SetSessionPlaybackControl runs.
	/// </summary>
	void OpenGraphTrainingReview()
	{
		waitingForSessionPlaybackControl = true;
		SVClient.instance.SessionPlaybackControlReceivers += SetSessionPlaybackControl;
		
		try
		{
			SVClient.instance.InitializeAdvancedGraphingSessionReview(SessionReview.CurrentSummary.FileName, GetSessionPlaybackStartEndTime);
		}
		catch (System.Exception e)
		{
			waitingForSessionPlaybackControl = false;
			SVClient.instance.SessionPlaybackControlReceivers -= SetSessionPlaybackControl;
			Debug.LogException(e);
		}
		
		if (waitingForSessionPlaybackControl)
		{
			currentSection = PageSection.Loading;
			guiNeedsLayout = true;
		}
	}
	
	/// <summary>
	/// Draws the current section and handles its input. In Loading it runs the remaining load
	/// steps, spread over frames, once the session and summary are ready. In Main it draws the
	/// title, audio, notes or edit controls, the scrolled view and the bottom buttons, then decides
	/// whether notes changes need a full layout.
	/// </summary>
	public override void PassOnGUIPage()
	{
		bool isPrinting = MainMenuNav.instance.IsPrinting;
		
		switch (currentSection)
		{
			case PageSection.Loading:
				GUI.Label(loadingRect, loadingText, loadingTextStyle.Internal);
				
				// Nothing progresses while graph-training playback is pending or already opening.
				if (!waitingForSessionPlaybackControl && !loadingGraphTraining)
				{
					SessionReview.Summary sum = SessionReview.CurrentSummary;

					if (session != null && sum.CurrentState == SessionReview.Summary.State.Ready)
					{
						bool done = true;
						
						// Load steps across frames: first the sub-session query is started with
						// done false, then FillSubsessionMeasurements is polled until the result
						// is ready, and on that frame legends, minute segments and spectral trends
						// are filled. Once audio loading has begun these steps are skipped because
						// they have completed. Without a connected client no query is made and the
						// statistics steps are skipped.
						if (audioResource == null && subSessionReviewResult != null)
						{
							done = FillSubsessionMeasurements(sum);
							if (done)
							{
								FillGraphLegends();
								FillSegmentsStats(oneMinuteSegments, 60);
								FillSegmentsStats(twoMinuteSegments, 120);
								FillSpectralTrends(this.session.SpectralMeasurements["HRFFT"]);
							}
						}
					    else if (audioResource == null)
					    {
					        if (SVClient.instance != null && SVClient.instance.IsConnected())
				            {
					            SubSessionReview review = SVClient.instance.GetSubSessionReview(sum, session);
						
					            // A null review leaves done true, so loading continues without
					            // section statistics.
					            if (review != null)
					            {
					                done = false;
					                subSessionReviewResult = review.ProcessQuery (string.Empty, string.Empty);
					            }
				            }
					    }
						
						if (done)
						{
							// we have to load audio before the initie other parts, otherwise in iOS v1.113 the session is
							// not loaded properly and doesn't have smoothness statistics, so that graphs are not shown in editor
							if (SVClient.instance.IsPioneerVersion)
							{
								// Audio is an .ogg file beside the session file in the user
								// sessions directory, read through a file URL and polled each
								// frame. A failed load is logged, audioResource goes back to null
								// and loading continues without audio in the same frame.
								done = false;
								if (audioResource == null)
								{
									string audioPath = System.IO.Path.Combine(SVClient.instance.UserSessionsDirectoryPath, sum.FileName);
									audioPath = System.IO.Path.ChangeExtension(audioPath, ".ogg");
									
									Debug.Log("Path to audio: " + audioPath);
									
									string url = "file://" + audioPath;
									
									Debug.Log("Audio URL: " + url);
									
									audioResource = new WWW(url);
								}
								
								if (audioResource.isDone)
								{
									done = true;
									if (string.IsNullOrEmpty(audioResource.error))
									{
										Debug.Log("Done downloading audio resource");
										AudioPlayer.LoadClip(audioResource.GetAudioClip(false, false, AudioType.OGGVORBIS));
									}
									else
									{
										Debug.Log("Cannot load audio: " + audioResource.error);
										audioResource = null;
									}
								}
							}
							
							if (done)
							{
								// Reading consumes the one-shot value. For GraphTrainingScreens it
								// is written back while playback control is awaited so
								// SetSessionPlaybackControl can read it again; if the request
								// could not start, line graphs are shown.
								ViewType initView = InitialViewType;
								if (initView == ViewType.GraphTrainingScreens)
								{
									OpenGraphTrainingReview();
									if (waitingForSessionPlaybackControl)
									{
										InitialViewType = initView;
										// Leaves the switch while staying in Loading.
										break;
									}
									else
									{
										InitViews(ViewType.LineGraphs);
									}
								}
								else
								{
									InitViews(initView);
								}
						
								// Switches to Main; PostInitMainSection needs the views created
								// above.
								currentSection = PageSection.Main;
								guiNeedsLayout = true;
								PostInitMainSection();
							}
						}
					}
				}
				break;
				
			case PageSection.Main:
				
				// Edit-mode switch frame: LayoutPage laid out only the loading text, which is
				// drawn while the views change mode.
				if (NeedToggleEditMode)
				{
					GUI.Label(loadingRect, loadingText, loadingTextStyle.Internal);
					ToggleEditMode();
					break;
				}
				
				// titleStyle is shared by both labels, so wrap and alignment are set before each
				// one.
				titleStyle.wordWrap = false;
				titleStyle.alignment = TextAnchor.UpperRight;
				GUI.Label(titleRect, titleText, titleStyle.Internal);
				titleStyle.wordWrap = true;
				
				titleStyle.alignment = TextAnchor.UpperLeft;
				GUI.Label(leftSideTextRect, leftSideText, titleStyle.Internal);

				if (!isPrinting && audioResource != null)
				{
					AudioPlayer.PassOnGUI();
				}
				
				if (!IsEditMode && notesFieldStyle != null)
				{
					if (!isPrinting || string.IsNullOrEmpty(notesText) == false)
					{
						if (currentViewType != ViewType.MultilineReview)
						{
							// Captured before drawing so a revert-button change caused by this
							// frame's typing can re-lay out just the button row.
							bool oldIsRevertButtonVisible = IsRevertButtonVisible;
							
							GUI.Label(notesLabelRect, "Notes", graphTitleStyle.Internal);
							
							notesFieldScrollPos = GUI.BeginScrollView(notesFieldScrollRect, notesFieldScrollPos, notesFieldRect);
							
							// The caret colour is changed only for the notes field and restored
							// afterwards.
							Color oldCursorColor = GUI.skin.settings.cursorColor;
							GUI.skin.settings.cursorColor = Color.black; // black background is not in HighContrast color scheme
							
							bool isKeyDown = Event.current.isKey && Event.current.type == UnityEngine.EventType.KeyDown;
							string resultNotes = sessionNotes.Render(notesFieldRect, notesText, notesFieldStyle.Internal);
							
							// After a key press the field consumed, the scroll view follows the
							// caret: when its line lies above or below the visible part, the
							// offset becomes the caret's y minus the top padding. The edited text
							// is taken over only on such key events.
							if (isKeyDown && Event.current.type == UnityEngine.EventType.Used && sessionNotes.IsFocused)
							{
								TextEditor editor = (TextEditor) GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
								
								if (editor.graphicalCursorPos.y < notesFieldScrollPos.y ||
									editor.graphicalCursorPos.y + notesFieldStyle.lineHeight > notesFieldScrollPos.y + notesFieldScrollRect.height)
								{
									// use equation for graphicalCursorPos: .graphicalCursorPos.y = textOffset.y + contentOffset.y + style.padding.top;
									notesFieldScrollPos.y = editor.graphicalCursorPos.y - notesFieldStyle.padding.top;
								}
								
								if (resultNotes != notesText)
								{
									notesText = resultNotes;
									needLayoutNotes = true;
								}
							}
							
							GUI.skin.settings.cursorColor = oldCursorColor;
							
							GUI.EndScrollView();
							
							// Skipped when a full layout is already pending.
							if ((oldIsRevertButtonVisible != IsRevertButtonVisible) && (!guiNeedsLayout))
							{
								LayoutBottomButtons();
								PositionBottomButtons();
							}
						}
					}
				}
				
				if (IsEditMode)
				{
					GUI.Label(editSessionHelpRect, editSessionHelp, editSessionHelpStyle.Internal);
					if (newMarkerTextStyle != null)
					{
						// A new marker takes the current text of the field next to the button.
						if (buttonAddMarker.Click(bottomButtonStyle.Internal, buttonAddMarkerLayoutDetails))
						{
							if (currentView != null)
							{
								currentView.AddMarker(newMarkerText);
							}
						}
						
						Color oldCursorColor2 = GUI.skin.settings.cursorColor;
						GUI.skin.settings.cursorColor = Color.black; // black background is not in HighContrast color scheme
						
						newMarkerText = GUI.TextField(newMarkerTextRect, newMarkerText, newMarkerTextStyle.Internal);
						
						GUI.skin.settings.cursorColor = oldCursorColor2;
					}
				}
				
				// Wheel deltas are added by hand to the graph scroll position.
				if (Event.current.type == UnityEngine.EventType.ScrollWheel)
				{
					scrollPos.y += Event.current.delta.y;
				}
				
				// While a dropdown list is open the graphs get no mouse input, so clicks on the
				// list do not reach graphs underneath it.
				bool dropDownShown = !isPrinting && ((markerDisplayModeSelectionButton.Visible && markerDisplayModeSelectionButton.DropdownListVisible) || (!IsEditMode && viewSelectionButton.DropdownListVisible));
				// Audio time on the artifact-free timeline, or null when printing or without
				// audio, passed to the view each frame.
				float? audioPosition = (isPrinting || audioResource == null) ? (float?) null : AudioPlayer.Time;
				
				scrollPos = GUI.BeginScrollView(scrollRect, scrollPos, scrollAreaRect);  
				{
					if (currentView != null)
					{
						// Mouse input goes to the view only when no dropdown list is open and the
						// pointer is inside the viewport; the last argument is false while the
						// marker list is open.
						currentView.PassOnGUI(scrollPos, audioPosition, dropDownShown == false && scrollRect.Contains(Calc.PointToGUI(UnityEngine.Input.mousePosition)), markerDisplayModeSelectionButton.Visible == false || markerDisplayModeSelectionButton.DropdownListVisible == false);
					}
				}
				GUI.EndScrollView();
				
				if (!isPrinting)
				{
					if (IsEditMode)
					{
						// Leaving without saving drops the view's local changes. Saving requires
						// at least 5 seconds of data not marked as artifact, the limit the alert
						// names; success reloads the session, failure shows the alert. Reverting
						// restores the original file and reloads.
						if (buttonExitWithoutSaving.Click(bottomButtonStyle.Internal, buttonExitWithoutSavingLayoutDetails))
						{
							currentView.SkipLocalSessionChanges();
							IsEditMode = false;
						}
						
						if (buttonSaveChanges.Click(bottomButtonStyle.Internal, buttonSaveChangesLayoutDetails))
						{
							if (currentView.SaveSessionChanges(this.sessionFileName, 5))
							{
								IsEditMode = false;
								ReloadCurrentSession();
							}
							else
							{
								ShowSessionDurationAlert();
							}
						}
						
						if (buttonRevertSessionChanges.Click(bottomButtonStyle.Internal, buttonRevertSessionChangesLayoutDetails))
						{
							currentView.RestoreOriginalSession(this.sessionFileName);
							IsEditMode = false;
							ReloadCurrentSession();
						}
						
						// The alert is closed once any of its buttons has produced a result.
						if (sessionDurationAlert != null && sessionDurationAlert.Value != DialogWindow.ButtonType.Unknown)
						{
							CloseSessionDurationAlert();
						}
					}
					else
					{
						// Done leaves the multi-line review for line graphs. Otherwise it sends
						// changed notes while connected and navigates away: to graph training with
						// advanced graphing, else to the multi-session page under the same
						// more-info condition InitPage uses to request the session, else to the
						// session review page.
						if (buttonDone.Click(bottomButtonStyle.Internal, buttonDoneLayoutDetails))
						{
							if (currentViewType == ViewType.MultilineReview)
							{
								SetCurrentView(ViewType.LineGraphs);
							}
							else
							{
								if (SVClient.instance != null && SVClient.instance.IsConnected() && notesText != this.sessionNotesFromServer)
								{
									SVClient.instance.SVSetSessionNotes(this.sessionFileName, notesText);
								}
								
								string preferredFeedbackName = SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary);
		
								FeedbackClass targetClass = !string.IsNullOrEmpty(preferredFeedbackName) ? SVClient.instance.FindFeedbackClass(preferredFeedbackName) : null;
								
								if (SVClient.instance != null && SVClient.instance.mAdvancedGraphing)
								{
									// Open graph training dashboard
									Nav.instance.OpenSection(Nav.Section.GraphTraining);
								}
								else
								{
									// check if we should display detailed or "more info" session reviews
									if (SessionReview.IsMoreInfoEnabled()
										&& ((SVClient.instance.DetailedSessionReviewOnly)
											|| (string.IsNullOrEmpty(preferredFeedbackName))
											|| ((targetClass != null) && !targetClass.IsStatistical)))
									{
										MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
									}
									else
									{
										MainMenuNav.instance.Open(MainMenuNav.MMPage.SessionReview);
									}
								}
							}
						}
						
						// Buttons that are not offered have zero width, so these checks ignore
						// clicks on them.
						if (buttonAdvancedGraphing.rect.width > 0 && buttonAdvancedGraphing.Click(bottomButtonStyle.Internal, buttonAdvancedGraphingLayoutDetails))
						{
							OpenGraphTrainingReview();
						}
						
						if (buttonPrint.rect.width > 0 && buttonPrint.Click(bottomButtonStyle.Internal, buttonPrintLayoutDetails))
						{
							MainMenuNav.instance.Print();
						}
						
						// Revert restores the server's notes and re-lays out the bottom row, which
						// then drops the revert button.
						if (IsRevertButtonVisible && buttonRevert.Click(bottomButtonStyle.Internal, buttonRevertLayoutDetails))
						{
							notesText = this.sessionNotesFromServer;
							needLayoutNotes = true;
							
							if (!guiNeedsLayout)
							{
								LayoutBottomButtons();
								PositionBottomButtons();
							}
						}
						
						// The dropdown is drawn only when there is more than one view; picking a
						// different view switches to it.
						if (viewSelectionButton.ListItemCount > 1)
						{
							object selectedSelectionItem = viewSelectionButton.Render().AsActiveItem();
							if (selectedSelectionItem != null && (ViewType) selectedSelectionItem != currentViewType)
							{
								SetCurrentView((ViewType) selectedSelectionItem);
							}
						}
						
						if (SVClient.instance != null && SVClient.instance.IsPioneerVersion)
						{
							// Edit mode is not offered in the multi-line review and closes the
							// graph selection dialog; the multi-line review is offered only from a
							// line-graph view.
							if (currentViewType != ViewType.MultilineReview && buttonEditSession.Click(this.bottomButtonStyle.Internal, buttonEditSessionLayoutDetails))
							{
								IsEditMode = true;
								selectGraphsForMultilineReview.Hide();
							}
							
							if (currentView != null && currentView is IDetailedSingleSessionViewLineGraphs)
							{
								if (buttonMultilineReview.Click(bottomButtonStyle.Internal, buttonMultilineReviewLayoutDetails))
								{
									selectGraphsForMultilineReview.Show();
								}
							}
						}
					}
					
					// A marker mode change is saved, applied to both line-graph views, and may
					// change the dropdown's size, so the button row is laid out again.
					object selectedMarkerDisplayModeItem = markerDisplayModeSelectionButton.Render().AsActiveItem();
					if (selectedMarkerDisplayModeItem != null)
					{
						MarkerDisplayMode newUserPreferredMarkerDisplayModeItem = (MarkerDisplayMode) selectedMarkerDisplayModeItem;
						if (newUserPreferredMarkerDisplayModeItem != UserPreferredMarkerDisplayMode)
						{
							UserPreferredMarkerDisplayMode = newUserPreferredMarkerDisplayModeItem;
							ApplyUserPreferredMarkerDisplayingMode();
							
							LayoutBottomButtons();
							PositionBottomButtons();
						}
					}
				}
				
				// A view can also request layout itself.
				guiNeedsLayout = guiNeedsLayout || (currentView != null && currentView.NeedLayout);
				
				// Notes relayout check: when the visible line count changes, e.g. 3 to 4 lines,
				// the whole page must be laid out again; when only hidden lines change, e.g. 7 to
				// 8 with 5 visible either way, only the content rect is resized and the flag stays
				// for one more check; otherwise the flag is cleared.
				if (!guiNeedsLayout && needLayoutNotes)
				{
					int notesTextLinesCountOut;
					Vector2 notesTextSize = CalcNotesTextSize(out notesTextLinesCountOut);
					if (GetNotesFieldVisibleLinesCount(notesTextLinesCountOut) != GetNotesFieldVisibleLinesCount(notesTextLinesCount))
					{
						notesTextLinesCount = notesTextLinesCountOut;
						guiNeedsLayout = true;
					}
					else if (notesTextLinesCountOut != notesTextLinesCount)
					{
						notesFieldRect = CalcNotesFieldRect(notesTextSize);
						notesTextLinesCount = notesTextLinesCountOut;
					}
					else
					{
						needLayoutNotes = false;
					}
				}
				
				// The selection dialog is rendered every frame in Main.
				selectGraphsForMultilineReview.Render();
				
				break;
		}
	}
	
	/// <summary>
	/// Final Main setup after InitViews: the marker mode needs the views, and the saved graph
	/// selection key needs the Tag that SetCurrentView set.
	/// </summary>
	void PostInitMainSection()
	{
		ApplyUserPreferredMarkerDisplayingMode();
		LoadMultilineReviewGraphSelection();
		FireOneShotReadyEvent();
	}
	
	/// <summary>
	/// Callback for the client: reports the first and last playback timestamps of the session, or 0
	/// and 0 with an error log when there are none. The provider is disposed on both paths.
	/// </summary>
	static void GetSessionPlaybackStartEndTime(string fullPathToSession, string fullPathToSessionPlaybackData, out float sessionStartTime, out float sessionEndTime)
	{
		sessionStartTime = 0;
		sessionEndTime = 0;
		
		DefaultSessionPlaybackDataProvider sessionPlaybackDataProvider = new DefaultSessionPlaybackDataProvider(fullPathToSession, fullPathToSessionPlaybackData);
		if (sessionPlaybackDataProvider.TimeStamps.Count == 0)
		{
			sessionPlaybackDataProvider.Dispose();
			Debug.LogError("Empty session?");
			return;
		}
		
		sessionStartTime = sessionPlaybackDataProvider.TimeStamps[0];
		sessionEndTime = sessionPlaybackDataProvider.TimeStamps[sessionPlaybackDataProvider.TimeStamps.Count - 1];
		
		sessionPlaybackDataProvider.Dispose();
	}
	
	/// <summary>
	/// Receives the playback control requested by OpenGraphTrainingReview; calls not expected are
	/// logged and ignored. A null control means graph training cannot open: the page goes to Main
	/// and, if graph training was the initial view, builds line graphs. Otherwise a path mismatch
	/// is only logged, audio is released because the page is being left, and loadingGraphTraining
	/// keeps Loading idle while the graph-training section opens.
	/// </summary>
	void SetSessionPlaybackControl(string fullPathToSession, string fullPathToSessionPlaybackData, ISessionPlaybackControl playbackControl)
	{
		if (!waitingForSessionPlaybackControl)
		{
			Debug.LogError("Not waiting for session playback control");
			return;
		}
		
		waitingForSessionPlaybackControl = false;
		SVClient.instance.SessionPlaybackControlReceivers -= SetSessionPlaybackControl;
		
		ViewType initView = InitialViewType;
		
		if (playbackControl == null)
		{
			currentSection = PageSection.Main;
			guiNeedsLayout = true;
			if (initView == ViewType.GraphTrainingScreens)
			{
				InitViews(ViewType.LineGraphs);
				PostInitMainSection();
			}
			return;
		}
		
		if (session == null)
		{
			Debug.LogError("Session object is null");
		}
		else if (string.Compare(session.FullPath, fullPathToSession, System.StringComparison.InvariantCultureIgnoreCase) != 0)
		{
			Debug.LogError("Expected " + session.FullPath + ", got " + fullPathToSession);
		}
		
		if (audioResource != null)
		{
			AudioPlayer.Unload();
			audioResource.Dispose();
			audioResource = null;
		}
		
		loadingGraphTraining = true;
		Nav.instance.OpenSection(Nav.Section.GraphTraining);
	}
	
	/// <summary>
	/// Closes any earlier alert first so only one is open.
	/// </summary>
	private void ShowSessionDurationAlert()
	{
		CloseSessionDurationAlert();
		sessionDurationAlert = GUIUtilities.Instance.MessageBox("Save session", "The session must have a minimum of 5 seconds of data not marked as artifact.", 0.95f, DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.Low, false);
		sessionDurationAlert.ParentRect = mainContentRect;
	}
	
	void CloseSessionDurationAlert()
	{
		if (sessionDurationAlert != null)
		{
			sessionDurationAlert.Close();
			sessionDurationAlert = null;
		}
	}
	
	/// <summary>
	/// True while the edited notes differ from the server copy.
	/// </summary>
	bool IsRevertButtonVisible
	{
		get { return notesText != sessionNotesFromServer; }
	}
	
	/// <summary>
	/// Setting a different value does not switch at once: it stores the value in delayedEditMode
	/// and requests layout, so the next layout shows only the loading text and the following
	/// PassOnGUIPage calls ToggleEditMode. Setting the current value does nothing.
	/// </summary>
	bool IsEditMode
	{
		get { return isEditMode; }
		set
		{
			if (isEditMode != value)
			{
				delayedEditMode = value;
				guiNeedsLayout = true;
			}
		}
	}
	
	bool NeedToggleEditMode
	{
		get { return delayedEditMode.HasValue; } 
	}
	
	/// <summary>
	/// Applies the pending edit mode. Edit mode always uses line graphs. Every created view and the
	/// audio wrapper receive the new state, so audio skips artifacts only outside edit mode.
	/// </summary>
	void ToggleEditMode()
	{
		isEditMode = delayedEditMode.Value;
		if (isEditMode && currentViewType != ViewType.LineGraphs)
		{
			// our bar graphs views were not designed to show track changes
			SetCurrentView(ViewType.LineGraphs);
		}
		foreach (DetailedSingleSessionView view in views)
		{
			if (view != null)
			{
				view.IsEditMode = isEditMode;
			}
		}
		AudioPlayer.IsEditMode = isEditMode;
		guiNeedsLayout = true;
		
		delayedEditMode = null;
	}
	
	/// <summary>
	/// Read lazily from PlayerPrefs under a key built from the class's full name; a missing or
	/// unparsable value gives ShowAllMarkersVertical, and a parse error is logged. The setter
	/// ignores unchanged values, stores the name, and deletes the key for HideAllMarkersTemporarily
	/// so the next load falls back to the default.
	/// </summary>
	MarkerDisplayMode UserPreferredMarkerDisplayMode
	{
		get
		{
			if (userPreferredMarkerDisplayMode == null)
			{
				userPreferredMarkerDisplayMode = MarkerDisplayMode.ShowAllMarkersVertical;
				string name = PlayerPrefs.GetString(this.GetType().FullName + ".UserPreferredMarkerDisplayMode");
				if (!string.IsNullOrEmpty(name))
				{
					try
					{
						userPreferredMarkerDisplayMode = (MarkerDisplayMode) System.Enum.Parse(typeof(MarkerDisplayMode), name);
					}
					catch (System.Exception e)
					{
						Debug.LogException(e);
					}
				}
			}
			return (MarkerDisplayMode) userPreferredMarkerDisplayMode;
		}
		set
		{
			if (userPreferredMarkerDisplayMode != null && userPreferredMarkerDisplayMode == value)
			{
				return;
			}
			
			userPreferredMarkerDisplayMode = value;
			
			if (value != MarkerDisplayMode.HideAllMarkersTemporarily)
			{
				PlayerPrefs.SetString(this.GetType().FullName + ".UserPreferredMarkerDisplayMode", value.ToString());
			}
			else
			{
				PlayerPrefs.DeleteKey(this.GetType().FullName + ".UserPreferredMarkerDisplayMode");
			}
			
			PlayerPrefs.Save();
		}
	}
	
	/// <summary>
	/// Shows the preferred mode's label as the dropdown title and applies the mode to the
	/// line-graph and multi-line views; other views are not line-graph views and are skipped.
	/// </summary>
	void ApplyUserPreferredMarkerDisplayingMode()
	{
		MarkerDisplayMode userPreferredMarkerDisplayMode = UserPreferredMarkerDisplayMode;
		
		string name;
		if (!MarkerDisplayModeItemNames.TryGetValue(userPreferredMarkerDisplayMode, out name))
		{
			Debug.LogError("no item name found for " + userPreferredMarkerDisplayMode);
			return;
		}
		
		markerDisplayModeSelectionButton.Title = name;
		ApplyUserPreferredMarkerDisplayingMode(views[(int) ViewType.LineGraphs] as IDetailedSingleSessionViewLineGraphs, userPreferredMarkerDisplayMode);
		ApplyUserPreferredMarkerDisplayingMode(views[(int) ViewType.MultilineReview] as IDetailedSingleSessionViewLineGraphs, userPreferredMarkerDisplayMode);
	}
	
	/// <summary>
	/// Maps a mode to view settings. Hiding all markers calls HideMarkers and leaves the other
	/// settings as they were; hiding marker text keeps all markers without text; the show modes
	/// pick all markers or only section markers, laid out horizontally or vertically.
	/// </summary>
	void ApplyUserPreferredMarkerDisplayingMode(IDetailedSingleSessionViewLineGraphs view, MarkerDisplayMode userPreferredMarkerDisplayMode)
	{
		if (view == null)
		{
			return;
		}
		
		if (userPreferredMarkerDisplayMode == MarkerDisplayMode.HideAllMarkersTemporarily)
		{
			view.HideMarkers(PlotGraph.MarkerType.Any);
		}
		else if (userPreferredMarkerDisplayMode == MarkerDisplayMode.HideMarkerText)
		{
			view.ShownMarkerTypes = PlotGraph.MarkerType.Any;
			view.ShowMarkerText = false;
		}
		else if (userPreferredMarkerDisplayMode == MarkerDisplayMode.ShowAllMarkers)
		{
			view.ShownMarkerTypes = PlotGraph.MarkerType.Any;
			view.ShowMarkerText = true;
			view.MarkerPlacement = PlotGraph.MarkerPlacement.Horizontal;
		}
		else if (userPreferredMarkerDisplayMode == MarkerDisplayMode.ShowAllMarkersVertical)
		{
			view.ShownMarkerTypes = PlotGraph.MarkerType.Any;
			view.ShowMarkerText = true;
			view.MarkerPlacement = PlotGraph.MarkerPlacement.Vertical;
		}
		else if (userPreferredMarkerDisplayMode == MarkerDisplayMode.ShowSectionMarkers)
		{
			view.ShownMarkerTypes = PlotGraph.MarkerType.Section;
			view.ShowMarkerText = true;
			view.MarkerPlacement = PlotGraph.MarkerPlacement.Horizontal;
		}
		else if (userPreferredMarkerDisplayMode == MarkerDisplayMode.ShowSectionMarkersVertical)
		{
			view.ShownMarkerTypes = PlotGraph.MarkerType.Section;
			view.ShowMarkerText = true;
			view.MarkerPlacement = PlotGraph.MarkerPlacement.Vertical;
		}
	}
	
	/// <summary>
	/// Forces a full reload after edits: clears the cached sub-session review and the current
	/// session, reloads the summary and its set statistics, sets the static flag so the next
	/// InitPage requests the session from the server, and reopens this page.
	/// </summary>
	void ReloadCurrentSession()
	{
		if (SVClient.instance != null)
		{
			SVClient.instance.ClearSubSessionReview();
		}
		SVSession.currentSession = null;
		SessionReview.ReloadCurrentSummary();
		SessionReview.ReloadCurrentSummarySetStatistics();
	    reloadCurrentSession = true;
		MainMenuNav.instance.Open(MainMenuNav.MMPage.DetailedSingleSession);
	}
	
	/// <summary>
	/// Turns the sub-session query result into per-section statistics and returns false until the
	/// result is ready. Rows are read in order; when the measurement or section changes, the stats
	/// gathered so far are stored, the graph for the new measurement is found, and that section's
	/// existing stats are loaded so rows arriving later still add to them. Sections are then moved
	/// onto a timeline without artifact time, and some types get locally computed stats.
	/// </summary>
	private bool FillSubsessionMeasurements(SessionReview.Summary sum)
	{
		if (subSessionReviewResult == null || !subSessionReviewResult.Ready)
		{
			return false;
		}
		
		bool done = true;
		
		SubSessionReview review =
			SVClient.instance.GetSubSessionReview(sum, session);
			
		if (review != null)
		{
			// PercentToTarget's y-axis range is computed once; percent-like and smoothness graphs
			// get their own ranges below, and other graphs keep raw values.
			System.Nullable<Range> csdYAxisRange = new System.Nullable<Range>(
				PlotGraph.CalculateYAxisRange(session, PlotGraph.MeasurementsType.PercentToTarget, SessionReview.CurrentSummary, !IsEditMode));
			
			string prevMeasurementID = string.Empty;
			System.Nullable<Range> yAxisRange = null;
			
			int graphIndex = -1;
			int segmentIndex = -1;
			SegmentMeasurementStats stats = new SegmentMeasurementStats();
			SegmentStats segment = null;

			while (review.Advance(subSessionReviewResult))
			{
				// A change in measurement or section closes the current group and starts a new
				// one.
				if (subSessionReviewResult.MeasurementID != prevMeasurementID || subSessionReviewResult.SubSessionIndex != segmentIndex)
				{
					if (graphIndex >= 0 && graphIndex < graphNum)
					{
						AddMeasurmentStats(segment, this.measurementTypes[graphIndex], ref stats, yAxisRange);
					}
				
					if (subSessionReviewResult.MeasurementID != prevMeasurementID)
					{
						graphIndex = 0;
						// Linear search; a measurement with no graph ends with graphIndex equal to
						// graphNum, and its rows are not stored.
						for (; graphIndex < graphNum; ++graphIndex)
						{
							if (PlotGraph.GetMeasurementId(this.measurementTypes[graphIndex]) == subSessionReviewResult.MeasurementID)
							{
								break;
							}
						}
						
						if (graphIndex >= 0 && graphIndex < graphNum)
						{
							if (this.measurementTypes[graphIndex] == PlotGraph.MeasurementsType.PercentToTarget)
							{
								yAxisRange = csdYAxisRange;
							}
							else if (PlotGraph.IsPercentToTargetLikeMeasurement(this.measurementTypes[graphIndex])
								|| this.measurementTypes[graphIndex] == PlotGraph.MeasurementsType.HeartRateSmoothness)
							{
								yAxisRange = new System.Nullable<Range>(PlotGraph.CalculateYAxisRange(session, this.measurementTypes[graphIndex], SessionReview.CurrentSummary, !IsEditMode));
							}
							else
							{
								yAxisRange = null;
							}
						}

						prevMeasurementID = subSessionReviewResult.MeasurementID;
					}
					
					if (graphIndex < 0 || graphIndex >= graphNum)
					{
						continue;
					}
					
					if (segmentIndex != subSessionReviewResult.SubSessionIndex)
					{
						// Sections are found by name and start time, so rows of the same section
						// from different measurements share one SegmentStats.
						segment = this.subSessionsStats.GetSegment(subSessionReviewResult.SubSessionName, subSessionReviewResult.SubSessionStartTime);
						if (segment == null)
						{
							segment = new SegmentStats(subSessionReviewResult.SubSessionName, subSessionReviewResult.SubSessionStartTime, subSessionReviewResult.SubSessionEndTime);
							this.subSessionsStats.AddSegment(segment);
						}
						
						segmentIndex = subSessionReviewResult.SubSessionIndex;
					}
					
					stats = segment[this.measurementTypes[graphIndex]] ?? new SegmentMeasurementStats();
				}
				
				float value = subSessionReviewResult.StatisticValue;
				
				// NaN statistics are ignored, leaving that field unset.
				if (!float.IsNaN(value))
				{
					// With a usable range values become fractions of it; Change uses
					// InverseLerpDelta because it is a difference rather than a position on the
					// axis.
					if (yAxisRange != null && yAxisRange.Value.Type != RangeType.Empty)
					{
						if (subSessionReviewResult.Statistic == SubSessionReview.SubSession.Measurement.Statistic.Change)
						{
							value = yAxisRange.Value.InverseLerpDelta(value);
						}
						else
						{
							value = yAxisRange.Value.InverseLerp(value);
						}
					}
					
					// Each row carries one statistic, which fills the matching field of the
					// group's stats.
					switch (subSessionReviewResult.Statistic)
					{
						case SubSessionReview.SubSession.Measurement.Statistic.Average:
							stats.Average = value;
							break;
						
						case SubSessionReview.SubSession.Measurement.Statistic.Max:
							stats.Max = value;
							break;

						case SubSessionReview.SubSession.Measurement.Statistic.Min:
							stats.Min = value;
							break;
						
						case SubSessionReview.SubSession.Measurement.Statistic.Start:
							stats.Start = value;
							break;

						case SubSessionReview.SubSession.Measurement.Statistic.End:
							stats.End = value;
							break;

						case SubSessionReview.SubSession.Measurement.Statistic.Change:
							stats.Change = value;
							break;
					}
				}
			}
			
			// Stores the last group, which no later change would flush.
			if (graphIndex >= 0 && graphIndex < graphNum)
			{
				AddMeasurmentStats(segment, this.measurementTypes[graphIndex], ref stats, yAxisRange);
			}
		}
		
		if (done && subSessionsStats.Count > 0)
		{
			// Artifact time is removed from the timeline: each section moves back by the artifact
			// time before it, and parts covered by artifacts are cut. The walk stops at the first
			// artifact starting at or after the section end, so artifacts must be ordered by start
			// time. Example: a section from 100 to 200 with artifacts 20 to 30 and 150 to 160
			// becomes 90 to 180.
			if (this.session.GetArtifactsDuration() > 0)
			{
				SessionSegments withoutArtifacts = subSessionsStats;
				subSessionsStats = new SessionSegments();
				
				foreach (SegmentStats subSession in withoutArtifacts)
				{
					float artifactsDuration = 0;
					float startTime = subSession.StartTime;
					float endTime = subSession.EndTime;
					IEnumerator<SVSession.ArtifactDataSection> artifactsEnumerator = this.session.ArtifactSections.GetEnumerator();
					if (!artifactsEnumerator.MoveNext())
					{
						artifactsEnumerator = null;
					}
					
					while (artifactsEnumerator != null && artifactsEnumerator.Current.StartTime < subSession.EndTime)
					{
						SVSession.ArtifactDataSection currentArtifact = artifactsEnumerator.Current;
						if (currentArtifact.EndTime <= subSession.StartTime)
						{
							startTime -= currentArtifact.Duration;
							endTime -= currentArtifact.Duration;
							artifactsDuration += currentArtifact.Duration;
						}
						else if (currentArtifact.StartTime <= subSession.StartTime && subSession.EndTime <= currentArtifact.EndTime)
						{
							// Covered entirely: start and end become equal, so the section is
							// dropped below.
							startTime = endTime = 0;
							break;
						}
						else if (subSession.EndTime <= currentArtifact.EndTime)
						{
							// The artifact runs past the section end, so the end is cut at the
							// artifact start shifted by earlier artifacts; a section 100 to 200
							// with artifact 180 to 250 and nothing earlier ends at 180.
							endTime = currentArtifact.StartTime - artifactsDuration;
						}
						else
						{
							// The artifact ends inside the section: its duration comes off the
							// end, and if it began before the section the start moves to the
							// artifact start on the shortened timeline.
							if (currentArtifact.StartTime < subSession.StartTime)
							{
								startTime = currentArtifact.StartTime - artifactsDuration;
							}
							endTime -= currentArtifact.Duration;
							artifactsDuration += currentArtifact.Duration;
						}
						
						if (!artifactsEnumerator.MoveNext())
						{
							artifactsEnumerator = null;
						}
					}
					
					// Sections with nothing left are dropped; the others keep their stats.
					if (startTime < endTime)
					{
						SegmentStats segment = new SegmentStats(subSession.Name, startTime, endTime);
						segment.CopyStatsFrom(subSession);
						subSessionsStats.AddSegment(segment);
					}
				}
			}
			
			{
				// Measurement types whose statistics are computed locally when the server left the
				// first section without them.
				PlotGraph.MeasurementsType[] measureTypes = new PlotGraph.MeasurementsType[] {
					PlotGraph.MeasurementsType.Pacer,
					PlotGraph.MeasurementsType.SpO2,
					PlotGraph.MeasurementsType.RealSecondsPerBreath,
					PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt,
					PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute,
					PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt,
					PlotGraph.MeasurementsType.TempAbsoluteF,
					PlotGraph.MeasurementsType.TempAbsoluteC,
					PlotGraph.MeasurementsType.Respiration,
					PlotGraph.MeasurementsType.RespirationSecondaryBelt,
				};
				foreach (PlotGraph.MeasurementsType measureType in measureTypes)
				{
					// First() needs at least one segment, so an empty set is skipped. Only the
					// first segment is checked; when it lacks a value, the
					// statistics for that measurement are recomputed locally for every segment.
					if (subSessionsStats.Count > 0 && !subSessionsStats.First()[measureType].HasValue)
					{
						FillSegmentsStats(this.subSessionsStats, measureType);
					}
				}
			}
		}
		
		return done;
	}
	
	/// <summary>
	/// Splits the session into back-to-back segments of segmentDuration seconds starting at 0, then
	/// fills every graph's stats for them. The last segment keeps its full length past the end: 150
	/// seconds in 60-second segments gives 0 to 60, 60 to 120 and 120 to 180. A zero duration adds
	/// no segments.
	/// </summary>
	void FillSegmentsStats(SessionSegments segments, float segmentDuration)
	{
		float durationInSeconds = session.GetFixedDuration();
		
		float segmentStartTime = 0;
		float segmentEndTime = segmentStartTime + segmentDuration;
		
		while (segmentStartTime < durationInSeconds)
		{
			segments.AddSegment(new SegmentStats(string.Empty, segmentStartTime, segmentEndTime));
			
			segmentStartTime = segmentEndTime;
			segmentEndTime = segmentStartTime + segmentDuration;
		}
		
		for (int i = 0; i < this.measurementTypes.Length; ++i)
		{
			FillSegmentsStats(segments, this.measurementTypes[i]);
		}
	}
	
	/// <summary>
	/// Computes stats for one graph over the given segments from the session's raw samples; Pacer
	/// reads the seconds-per-breath measurement. A type without an ID or a session without that
	/// measurement is skipped. One enumerator moves forward across all segments, so segments must
	/// be ordered by start time and not overlap; each takes the samples with start ≤ timestamp &lt;
	/// end.
	/// </summary>
	void FillSegmentsStats(IEnumerable<SegmentStats> segments, PlotGraph.MeasurementsType measureType)
	{
		string measureId = string.Empty;
		if (measureType == PlotGraph.MeasurementsType.Pacer)
		{
			measureId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.SecondsPerBreath);
		}
		else
		{
			measureId = PlotGraph.GetMeasurementId(measureType);
		}
		
		if (string.IsNullOrEmpty(measureId))
		{
			return;
		}
		
		// Casting to a nullable lets SingleOrDefault return null for a missing measurement; it
		// throws when two measurements share the ID.
		System.Nullable<SVSession.ScalarMeasurement> measure = session.GetMeasurements()
			.Where(m => m.ID == measureId)
			.Cast<System.Nullable<SVSession.ScalarMeasurement>>()
			.SingleOrDefault();
		
		if (measure == null)
		{
			return;
		}
		
		// Only percent-like graphs, smoothness and PercentToTarget are converted into fractions of
		// their y-axis range.
		System.Nullable<Range> yAxisRange = null;
		if (PlotGraph.IsPercentToTargetLikeMeasurement(measureType)
			|| measureType == PlotGraph.MeasurementsType.HeartRateSmoothness
			|| measureType == PlotGraph.MeasurementsType.PercentToTarget)
		{
			yAxisRange = new System.Nullable<Range>(PlotGraph.CalculateYAxisRange(session, measureType, SessionReview.CurrentSummary, !IsEditMode));
		}
		
		List<float> segmentSamples = new List<float>();
		SVSession.MeasurementDataEnumerator measurementDataEnumerator = new SVSession.MeasurementDataEnumerator(session, measure.Value.RawData, false);
		
		if (!measurementDataEnumerator.MoveNext())
		{
			measurementDataEnumerator = null;
		}
		
		foreach (var segment in segments)
		{
			// skip values before the segment start
			while (measurementDataEnumerator != null && measurementDataEnumerator.Current.timestamp < segment.StartTime)
			{
				if (!measurementDataEnumerator.MoveNext())
				{
					measurementDataEnumerator = null;
				}
			}
			
			// collect values within the segment
			while (measurementDataEnumerator != null && measurementDataEnumerator.Current.timestamp < segment.EndTime)
			{
				segmentSamples.Add(measurementDataEnumerator.Current.sample.value);
				
				if (!measurementDataEnumerator.MoveNext())
				{
					measurementDataEnumerator = null;
				}
			}
			
			AddSegmentStats(segment, measureType, segmentSamples, yAxisRange);
			// The list is reused for the next segment.
			segmentSamples.Clear();
		}
	}
	
	/// <summary>
	/// Writes summary stats of the collected samples into the segment, and writes back the existing
	/// stats unchanged when there are no samples. Change is End − Start of the raw values, e.g. 62
	/// and 70 give 8; with a usable range it is converted with InverseLerpDelta while the other
	/// values use InverseLerp.
	/// </summary>
	void AddSegmentStats(SegmentStats segment, PlotGraph.MeasurementsType measureType, List<float> segmentSamples, System.Nullable<Range> yAxisRange)
	{
		SegmentMeasurementStats stats = segment[measureType] ?? new SegmentMeasurementStats();

		if (segmentSamples.Count > 0)
		{
			stats.Average = segmentSamples.Average();
			stats.Max = segmentSamples.Max();
			stats.Min = segmentSamples.Min();
			stats.Start = segmentSamples.First();
			stats.End = segmentSamples.Last();
			stats.Change = (stats.End - stats.Start);
			
			stats.isValuesInPercent = yAxisRange != null && yAxisRange.Value.Type != RangeType.Empty;
			
			if (stats.isValuesInPercent)
			{
				stats.Average = yAxisRange.Value.InverseLerp(stats.Average.Value);
				stats.Max = yAxisRange.Value.InverseLerp(stats.Max.Value);
				stats.Min = yAxisRange.Value.InverseLerp(stats.Min.Value);
				stats.Start = yAxisRange.Value.InverseLerp(stats.Start.Value);
				stats.End = yAxisRange.Value.InverseLerp(stats.End.Value);
				stats.Change = yAxisRange.Value.InverseLerpDelta(stats.Change.Value);
			}
		}

		segment[measureType] = stats;
	}

	/// <summary>
	/// Builds each graph's legend from whole-session trends: Average, Max, Min, Session Start,
	/// Session End and Change lines, each formatted for that graph. PercentToTarget reads the
	/// summary's statistics, percent-like graphs turn trends into fractions of their y-axis range,
	/// and other graphs use the session's trend values; missing or NaN values give no line. The two
	/// respiration graph types get no legend.
	/// </summary>
	void FillGraphLegends()
	{
		System.Nullable<float> prevTrendValue = null;
		// Trend keys in the first array paired with legend labels in the second; FixTrendId may
		// change the key per graph type before lookup.
		int numTrends = 7;
		string[] graphLegendString1 = new string[numTrends];
		string[] graphLegendString2 = new string[numTrends];

		graphLegendString1[0] = "Avg";
		graphLegendString2[0] = "Average";
		graphLegendString1[1] = "Max";
		graphLegendString2[1] = "Max";
		graphLegendString1[2] = "Min";
		graphLegendString2[2] = "Min";
		graphLegendString1[3] = "First15";
		graphLegendString2[3] = "Session Start";
		graphLegendString1[4] = "Last15";
		graphLegendString2[4] = "Session End";
		graphLegendString1[5] = "Change";
		graphLegendString2[5] = "Change";
		graphLegendString1[6] = "PercentChange";
		graphLegendString2[6] = "Percent Change";

		// arrays for formatting
		string[] standardGraphLegendStringFormat = new string[graphNum];
		// Per-graph settings: graphIsPercentage multiplies by 100 and rounds, shouldRoundToInt
		// rounds to whole units, and the format string carries the units and precision.
		bool[] graphIsPercentage = new bool[graphNum];
		bool[] shouldRoundToInt = new bool[graphNum];

		for (int i = 0; i < graphNum; ++i)
		{
			if (this.measurementTypes[i] == PlotGraph.MeasurementsType.PercentToTarget)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.HeartRateSmoothness)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.HeartRate)
			{
				standardGraphLegendStringFormat[i] = "{0} bpm";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.Respiration ||
				this.measurementTypes[i] == PlotGraph.MeasurementsType.RespirationSecondaryBelt)
			{
				string respirationUnits = ActiveUser.instance.IsBreathsPerMinute ? "breaths / min." : "sec. / breath";
				standardGraphLegendStringFormat[i] = "{0} " + respirationUnits;
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.RealSecondsPerBreath ||
				this.measurementTypes[i] == PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt)
			{
				standardGraphLegendStringFormat[i] = "{0:0.0} sec. / breath";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute
				|| this.measurementTypes[i] == PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt)
			{
				standardGraphLegendStringFormat[i] = "{0:0.0} breaths / min.";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.Pacer)
			{
				string pacerUnits = ActiveUser.instance.IsBreathsPerMinute ? "breaths / min." : "sec. / breath";
				standardGraphLegendStringFormat[i] = "{0} " + pacerUnits;
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.AverageHeartRate)
			{
				standardGraphLegendStringFormat[i] = "{0} bpm";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.BVPAmplitude)
			{
				standardGraphLegendStringFormat[i] = "{0}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.SCL)
			{
				standardGraphLegendStringFormat[i] = "{0:0.0}";
				SVSession.ScalarMeasurement m;
				session.TryGetMeasurement(PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.SCL), out m);
				if (!m.ArbitraryUnits)
				{
					standardGraphLegendStringFormat[i] += ", " + SVClient.SkinConductanceUnitsLabel;
				}
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.SCLRawUnitless)
			{
				// this is while we transition from the mode for which SCL is displayed as raw
				standardGraphLegendStringFormat[i] = "{0:0.0}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.SCLST)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.HeartRateRange)
			{
				standardGraphLegendStringFormat[i] = "{0} bpm";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.RawSmoothness)
			{
				standardGraphLegendStringFormat[i] = "{0}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.Valence)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.Relaxation)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.ArousalRelaxation)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.ArousalActivation)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMGAbsolute)
			{
				standardGraphLegendStringFormat[i] = "{0:0.00}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}

			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMGAbsoluteChannel2)
			{
				standardGraphLegendStringFormat[i] = "{0:0.00}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMGRaw)
			{
				standardGraphLegendStringFormat[i] = "{0:0.00}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}

			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMG)
			{
				standardGraphLegendStringFormat[i] = "{0:0.00}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.TempAbsoluteF)
			{
				standardGraphLegendStringFormat[i] = "{0:0.000} \u00BAF";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.TempAbsoluteC)
			{
				standardGraphLegendStringFormat[i] = "{0:0.000} \u00BAC";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.Temp)
			{
				standardGraphLegendStringFormat[i] = "{0:0.000}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMGAuto)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMGAutoTensing)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.TempAuto)
			{
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMGSum)
			{
				standardGraphLegendStringFormat[i] = "{0:0.00}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			}
			else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.EMGDiff)
			{
				standardGraphLegendStringFormat[i] = "{0:0.00}";
				graphIsPercentage[i] = false;
				shouldRoundToInt[i] = false;
			} else if (this.measurementTypes[i] == PlotGraph.MeasurementsType.SpO2) {
				standardGraphLegendStringFormat[i] = "{0}%";
				graphIsPercentage[i] = true;
				shouldRoundToInt[i] = true;
			}
		}

		string graphLegend1format = "";

		for (int j = 0; j < graphNum; ++j)
		{
			string graphLegend = string.Empty;

			// Respiration and secondary-belt respiration are skipped, so no legend is set for
			// them.
			if (this.measurementTypes[j] != PlotGraph.MeasurementsType.Respiration &&
				this.measurementTypes[j] != PlotGraph.MeasurementsType.RespirationSecondaryBelt)
			{
				string measureId = null;
				
				if (this.measurementTypes[j] == PlotGraph.MeasurementsType.Pacer)
				{
					measureId = PlotGraph.GetMeasurementId(PlotGraph.MeasurementsType.SecondsPerBreath);
				}
				else
				{
					measureId = PlotGraph.GetMeasurementId(this.measurementTypes[j]);
				}

				for (int i = 0; i < numTrends; ++i)
				{
					string trendName = PlotGraph.FixTrendId(this.measurementTypes[j], graphLegendString1[i]);
					
					if (trendName == "PercentChange")
					{
						// "PercentChange" is not shown in the legend
					}
					else
					{
						// PercentToTarget uses the summary's own statistics instead of session
						// trends.
						if (this.measurementTypes[j] == PlotGraph.MeasurementsType.PercentToTarget)
						{
							prevTrendValue = null;
							if (trendName == "Avg")
							{
								prevTrendValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverage];
							}
							else if (trendName == "Max")
							{
								prevTrendValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetMax];
							}
							else if (trendName == "Min")
							{
								prevTrendValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetMin];
							}
							else if (trendName == "First15")
							{
								prevTrendValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverageFirst15];
							}
							else if (trendName == "Last15")
							{
								prevTrendValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverageLast15];
							}
							else if (trendName == "Change")
							{
								prevTrendValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetChange];

								// A missing or zero change is replaced by Last15 − First15 when
								// both exist, e.g. 0.62 − 0.48 = 0.14, shown as Change 14%.
								if (prevTrendValue == null || prevTrendValue.Value == 0)
								{
									// Try calculating the change based on the avg values in first and last 15
									System.Nullable<float> firstValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverageFirst15];
									System.Nullable<float> lastValue = SessionReview.CurrentSummary[TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverageLast15];

									if (firstValue != null && lastValue != null)
									{
										prevTrendValue = lastValue.Value - firstValue.Value;
									}
								}
							}
						}
						else if (PlotGraph.IsPercentToTargetLikeMeasurement(this.measurementTypes[j]))
						{
							Range yAxisRange = PlotGraph.CalculateYAxisRange(session, this.measurementTypes[j], SessionReview.CurrentSummary, !IsEditMode);

							string fixedTrendName = trendName;
							// On a negative range the axis is inverted, so the raw minimum sits at
							// the top of the percentage scale; the Min and Max keys are swapped so
							// each label gets the matching value.
							if (yAxisRange.Type == RangeType.Negative)
							{
								if (trendName == "Min")
								{
									fixedTrendName = "Max";
								}
								else if (trendName == "Max")
								{
									fixedTrendName = "Min";
								}
							}

							prevTrendValue = session.GetTrendValue(measureId, fixedTrendName);

							// The sensor with the intermittent problem might return 0 instead of NaN for the Change statistic
							if (!float.IsNaN(prevTrendValue.Value))
							{
								// A zero change is recomputed from the First15 and Last15
								// fractions; a non-zero change is converted as a difference with
								// InverseLerpDelta.
								if (fixedTrendName == "Change")
								{
									if (Mathf.Approximately(prevTrendValue.Value, 0f))
									{
										// Try calculating the change based on the avg values in first and last 15
										System.Nullable<float> firstValue = yAxisRange.InverseLerp(session.GetTrendValue(measureId, "First15"));
										System.Nullable<float> lastValue = yAxisRange.InverseLerp(session.GetTrendValue(measureId, "Last15"));

										if (!float.IsNaN(firstValue.Value) && !float.IsNaN(lastValue.Value))
										{
											prevTrendValue = lastValue.Value - firstValue.Value;
										}
									}
									else
									{
									prevTrendValue = yAxisRange.InverseLerpDelta(prevTrendValue.Value);
									}
								}
								else
								{
									prevTrendValue = yAxisRange.InverseLerp(prevTrendValue.Value);
								}
							}
							else
							{
								prevTrendValue = null;
							}
						}
						else
						{
							prevTrendValue = session.GetTrendValue(measureId, trendName);
						}
						
						// NaN trend values count as missing.
						if (prevTrendValue != null && float.IsNaN(prevTrendValue.Value))
						{
							prevTrendValue = null;
						}

						// FixTrendValue receives NaN for a missing value and may adjust the value
						// per graph type; a NaN result means no line.
						prevTrendValue = PlotGraph.FixTrendValue(session, this.measurementTypes[j], trendName, prevTrendValue ?? float.NaN, measureId);
						
						if (float.IsNaN(prevTrendValue.Value))
						{
							prevTrendValue = null;
						}

						if (prevTrendValue != null)
						{
							// Pacer and respiration values are converted to breaths per minute
							// when the user prefers that, else rounded to tenths;
							// breaths-per-minute rates are rounded to halves and
							// seconds-per-breath rates to tenths.
							if (this.measurementTypes[j] == PlotGraph.MeasurementsType.Pacer ||
								this.measurementTypes[j] == PlotGraph.MeasurementsType.Respiration ||
								this.measurementTypes[j] == PlotGraph.MeasurementsType.RespirationSecondaryBelt)
							{
								if (ActiveUser.instance.IsBreathsPerMinute)
								{
									prevTrendValue = ActiveUser.instance.GetBPMIfNeeded(prevTrendValue.Value);
								}
								else
								{
									prevTrendValue = Calc.RoundTenths(prevTrendValue.Value);
								}
							}
							else if (this.measurementTypes[j] == PlotGraph.MeasurementsType.RespirationRateBreathsPerMinute
								|| this.measurementTypes[j] == PlotGraph.MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt)
							{
								prevTrendValue = Calc.RoundToPoint5(prevTrendValue.Value);
							}
							else if (this.measurementTypes[j] == PlotGraph.MeasurementsType.RealSecondsPerBreath
								|| this.measurementTypes[j] == PlotGraph.MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt)
							{
								prevTrendValue = Calc.RoundTenths(prevTrendValue.Value);
							}
						}

						if (prevTrendValue != null)
						{
							graphLegend1format = graphLegendString2[i] + " " + standardGraphLegendStringFormat[j] + "\r\n";

							// Percentage graphs show value × 100 rounded, so 0.734 gives Average
							// 73%; whole-unit graphs are rounded, so 72.6 gives Average 73 bpm;
							// the rest use the precision of their format.
							if (graphIsPercentage[j] || trendName == "PercentChange")
							{
								graphLegend += string.Format(graphLegend1format, Mathf.RoundToInt(prevTrendValue.Value * 100.0f));
							}
							else if (shouldRoundToInt[j])
							{
								int asInt = Mathf.RoundToInt(prevTrendValue.Value);
								float asFloatRounded = Mathf.Round(prevTrendValue.Value);
								
								if (Mathf.Abs(asFloatRounded - asInt) < 0.001f)
								{
									graphLegend += string.Format(graphLegend1format, asFloatRounded);
								}
							}
							else
							{
								graphLegend += string.Format(graphLegend1format, prevTrendValue.Value);
							}
						}
					}
				}
				// The legend is stored even when it is empty.
				sessionStats.SetLegend(this.measurementTypes[j], graphLegend);
			}
		}
	}

	/// <summary>
	/// Copies the heart-rate spectral trends and spectrum bars into sessionStats, then per-segment
	/// trends into the marker, one-minute and two-minute segments. A null measurement changes
	/// nothing, so PassUpdate keeps looking for it while SpectrumBars stays null.
	/// </summary>
	void FillSpectralTrends(TeldeTix.SessionReview.SpectralMeasurement hrFFT)
	{
		if (hrFFT != null)
		{
			SpectralTrends spectralTrends = new SpectralTrends();
			spectralTrends.AVNN = hrFFT.Trends["AVNN"];
			spectralTrends.SDNN = hrFFT.Trends["SDNN"];
			spectralTrends.rMSSD = hrFFT.Trends["rMSSD"];
			spectralTrends.NN50 = hrFFT.Trends["NN50"];
			spectralTrends.pNN50 = hrFFT.Trends["pNN50"];
			spectralTrends.TotalPower = hrFFT.Trends["TOTPWR"];
			spectralTrends.VLFPower = hrFFT.Trends["VLF"];
			spectralTrends.LFPower = hrFFT.Trends["LF"];
			spectralTrends.HFPower = hrFFT.Trends["HF"];
			spectralTrends.WindowSize = hrFFT.Trends["WINDOWSIZE"];
			spectralTrends.WindowOverlap = hrFFT.Trends["WINDOWOVERLAP"];
			spectralTrends.SmoothnessLambda = hrFFT.Trends["SMOOTHNESSLAMBDA"];
			
			sessionStats.SpectralTrends = spectralTrends;
			sessionStats.SpectrumBars = hrFFT.SpectrumBars;
			
			this.FillSegmentsSpectralTrends(hrFFT.SegmentsPerMarker, this.subSessionsStats);
			this.FillSegmentsSpectralTrends(hrFFT.OneMinuteSegments, this.oneMinuteSegments);
			this.FillSegmentsSpectralTrends(hrFFT.TwoMinuteSegments, this.twoMinuteSegments);
		}
	}
	
	/// <summary>
	/// Matches each spectral segment to a statistics segment by name and start time. An unmatched
	/// one is added and gets stats for every graph computed from raw samples. Each segment's heart
	/// rate range is max minus min heart rate, e.g. 58 to 74 gives 16; a segment without heart rate
	/// stats logs a warning and gets no range.
	/// </summary>
	void FillSegmentsSpectralTrends(TeldeTix.SessionReview.SpectralMeasurementSegments src, SessionSegments dst)
	{
		if (src != null && src.Count > 0)
		{
			foreach (var srcSegment in src)
			{
				SegmentStats dstSegment = dst.GetSegment(srcSegment.Name, srcSegment.StartTime);
				
				if (dstSegment == null)
				{
					// missing stats that we'd normally get from PlotGraph for x-minute graphs
					dstSegment = new SegmentStats(srcSegment.Name, srcSegment.StartTime, srcSegment.EndTime);
					dst.AddSegment(dstSegment);
					
					SegmentStats[] segListOfOne = new SegmentStats[] { dstSegment };
					for (int i = 0; i < this.measurementTypes.Length; ++i)
					{
						FillSegmentsStats(segListOfOne, this.measurementTypes[i]);
					}
				}
				
				SpectralTrends spectralTrends = new SpectralTrends();
				spectralTrends.AVNN = srcSegment.Trends["AVNN"];
				spectralTrends.SDNN = srcSegment.Trends["SDNN"];
				spectralTrends.rMSSD = srcSegment.Trends["rMSSD"];
				spectralTrends.NN50 = srcSegment.Trends["NN50"];
				spectralTrends.TotalPower = srcSegment.Trends["TOTPWR"];
				spectralTrends.VLFPower = srcSegment.Trends["VLF"];
				spectralTrends.LFPower = srcSegment.Trends["LF"];
				spectralTrends.HFPower = srcSegment.Trends["HF"];
				spectralTrends.WindowSize = srcSegment.Trends["WINDOWSIZE"];

				SegmentMeasurementStats? heartRateMeasurementStats = dstSegment[PlotGraph.MeasurementsType.HeartRate];
				if (heartRateMeasurementStats == null)
				{
					Debug.LogWarning("Can't find heart rate data for " + srcSegment.Name + " from " + srcSegment.StartTime + " to " + srcSegment.EndTime);
				}
				if (heartRateMeasurementStats != null && heartRateMeasurementStats.Value.Min != null && heartRateMeasurementStats.Value.Max != null)
				{
					spectralTrends.HeartRateRange = heartRateMeasurementStats.Value.Max.Value - heartRateMeasurementStats.Value.Min.Value;
				}
				dstSegment.SpectralTrends = spectralTrends;
			}
		}
	}
	
	/// <summary>
	/// Parses the duration with float.Parse under the current culture, which throws on text it
	/// cannot read, and writes it out in words. 3725.4 gives 1 hour, then 125.4 gives 2 minutes,
	/// and 5.4 rounds to 5: 1 hour 2 minutes 5 seconds. Minutes are written whenever there are
	/// hours, so 3605 gives 1 hour 0 minutes 5 seconds, and 0 gives an empty string.
	/// </summary>
	string SecondsToLongTimeString(string seconds)
	{
		float sec = float.Parse(seconds);
		float mins = 0;
		float hours = 0;
		
		string minutesString = string.Empty;
		
		if (sec >= 3600)
		{
			hours = (int)(sec / 3600);
			sec -= hours * 3600;
		}
		
		if (sec >= 60)
		{
			mins = (int)(sec / 60);
			sec -= mins * 60;
		}
		
		if (sec < 60)
		{
			sec = Mathf.RoundToInt(sec);
		}
		
		if (hours > 0)
			minutesString = hours > 1 ? string.Format("{0} hours ", hours) : string.Format("{0} hour ", hours);
		
		if (mins > 0 || hours > 0)
			minutesString += mins != 1 ? string.Format("{0} minutes ", mins) : string.Format("{0} minute ", mins);
			
		if (sec > 0 || mins > 0 || hours > 0)
			minutesString += sec != 1 ? string.Format("{0} seconds", sec) : string.Format("{0} second", sec);
		
		return minutesString;
	}

	/// <summary>
	/// Builds the views for the current statistics and selects initView. A fresh view dropdown
	/// replaces the old one so repeated calls, as after spectral data arrives, do not duplicate
	/// items. Line graphs always exist; with IsPioneerVersion the multi-line view (not listed in
	/// the dropdown), per-marker bar graphs when sections exist, and both minute bar graphs are
	/// added. A missing initView falls back to line graphs, and force makes currentView point at
	/// the new instance.
	/// </summary>
	void InitViews(ViewType initView)
	{
		CreateViewSelectionButton();
		AddView(ViewType.LineGraphs, subSessionsStats);
		
		if (SVClient.instance != null && SVClient.instance.IsPioneerVersion)
		{
			AddView(ViewType.MultilineReview, subSessionsStats, false, false);
			
			// hide sections related views if there are no sections
			if (subSessionsStats.Count > 0)
			{
				AddView(ViewType.BarGraphsPerMarker, subSessionsStats);
			}
			AddView(ViewType.OneMinuteBarGraphs, oneMinuteSegments);
			AddView(ViewType.TwoMinuteBarGraphs, twoMinuteSegments);
		}
		
		if (views[(int) initView] == null)
		{
			initView = ViewType.LineGraphs;
		}
		
		SetCurrentView(initView, true);
	}

	/// <summary>
	/// Creates and configures one view and stores it in views. One- and two-minute bar graphs share
	/// the default branch, while BarGraphsPerMarker passes the per-marker flag. The multi-line view
	/// is added without Init because ShowMultilineReview initialises it with the chosen graphs.
	/// </summary>
	void AddView(ViewType viewType, SessionSegments segments, bool initViewAtOnce = true, bool addToViewSelectionDropdown = true)
	{
		DetailedSingleSessionView newView;
		
		switch (viewType)
		{
			case ViewType.LineGraphs:
				newView = new DetailedSingleSessionLineGraphs();
				break;

			case ViewType.MultilineReview:
				newView = new DetailedSingleSessionMultilineReview();
				break;

			case ViewType.BarGraphsPerMarker:
				newView = new DetailedSingleSessionBarGraphs(true);
				break;
				
			default:
				newView = new DetailedSingleSessionBarGraphs(false);
				break;
		}
		
		newView.Session = session;
		newView.GraphBGStyle = this.graphBGStyle;
		newView.GraphTitleStyle = this.graphTitleStyle;
		newView.GraphLegendStyle = this.graphLegendStyle;
		newView.GraphTitleFontSize = originalGraphTitleFontSize;
		newView.FixedColorScheme = FixedColorScheme;
		newView.GraphMarginsYPercent = this.graphMarginsYPercent;
		newView.GraphMarginsYMillis = this.graphMarginsYMillis;
		newView.GraphRectXPercent = this.graphRectXPercent;
		newView.GraphMarginRight = this.graphMarginRight;

		if (initViewAtOnce)
		{
			newView.Init(sessionStats, segments, this.measurementTypes, this.plotGraphUsers);
		}
		
		views[(int) viewType] = newView;
		if (addToViewSelectionDropdown)
		{
			viewSelectionButton.AddItem(GetViewButtonText(viewType), viewType);
		}
	}
	
	/// <summary>
	/// Switches currentView unless the type is unchanged and force is false. Leaving the multi-line
	/// review cleans that view up. Tag becomes the view name, with multi-line counting as
	/// LineGraphs so graph selections are saved under one key; scrolling resets, layout is
	/// requested, and the dropdowns and selection dialog are updated.
	/// </summary>
	void SetCurrentView(ViewType viewType, bool force = false)
	{
		if (force || currentViewType != viewType)
		{
			if (currentViewType != viewType && currentViewType == ViewType.MultilineReview && currentView != null)
			{
				currentView.Cleanup();
			}
			currentViewType = viewType;
			currentView = views[(int) currentViewType];
			Tag = (currentViewType == ViewType.MultilineReview ? ViewType.LineGraphs : currentViewType).ToString();
			PreferredOrientation = currentView != null ? currentView.PreferredOrientation : MMPageBase.Orientation.Portrait;
			scrollPos = Vector2.zero;
			guiNeedsLayout = true;
			markerDisplayModeSelectionButton.Visible = currentView != null && currentView is IDetailedSingleSessionViewLineGraphs;
			viewSelectionButton.Visible = viewSelectionButton.ListItemCount > 1 && !(currentViewType == ViewType.MultilineReview);
			
			selectGraphsForMultilineReview.Hide();
		}
	}
	
	/// <summary>
	/// Dropdown label per view; MultilineReview and COUNT give an empty string.
	/// </summary>
	public static string GetViewButtonText(ViewType viewType)
	{
		switch (viewType)
		{
			case ViewType.LineGraphs:
				return "line graphs";
				
			case ViewType.BarGraphsPerMarker:
				return "marked section bar graphs";
				
			case ViewType.OneMinuteBarGraphs:
				return "1-minute bar graphs";
				
			case ViewType.TwoMinuteBarGraphs:
				return "2-minute bar graphs";
			
			case ViewType.GraphTrainingScreens:
				return "graph training screens";
				
			default:
				return string.Empty;
		}
	}
	
	/// <summary>
	/// Releases the page's resources on leaving: audio data is unloaded while audioResource is
	/// kept, a last-session review is ended as described below, event handlers are removed, all
	/// views are cleaned up, and a pending playback request is finalized unless it is still
	/// initializing, with any exception logged.
	/// </summary>
	public override void CleanupPage()
	{
		if (audioResource != null)
		{
			AudioPlayer.Unload();
			// don't dispose audioResource because we may want to use it without reloading audio
		}
		
		// We may (re)load last session after the first timestamp is recorded, so
		// we have to reload the last session in this case (return from FEEL)
		if ((Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReview || Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReviewBarGraphs) && MainMenuNav.instance.GetCurrentPage() != MainMenuNav.MMPage.SessionReview)
		{
			if (SVClient.instance == null || !SVClient.instance.mAdvancedGraphing)
			{
				Nav.instance.SetCurrentSection(Nav.Section.MainMenu);
			}
			// graph training dashboard is an exception, we want the session to remain loaded because we 
			// probably opened this review from the graph training dashboard
			SessionReview.EndReview();
		}

		SessionReview.OnSummaryBecomeAvailable -= this.OnSummaryBecomeAvailable;
		
		for (int i = 0; i < views.Length; ++i)
		{
			if (views[i] != null)
			{
				views[i].Cleanup();
			}
		}

		if (SVClient.instance != null)
		{
			SVClient.instance.OnSessionNotesEventHandler -= this.OnSessionNotes;
		}

		if (waitingForSessionPlaybackControl)
		{
			waitingForSessionPlaybackControl = false;
			SVClient.instance.SessionPlaybackControlReceivers -= SetSessionPlaybackControl;
			if (!SVClient.instance.AdvancedGraphingSessionReview.IsInitializing)
			{
				try
				{
					SVClient.instance.FinalizeAdvancedGraphingSessionReview();
				}
				catch (System.Exception e)
				{
					Debug.LogException(e);
				}
			}
		}
	}
	
	/// <summary>
	/// The page counts as ready while playback control is awaited, not only in Main.
	/// </summary>
	public override bool Ready
	{
		get
		{
			return waitingForSessionPlaybackControl || this.currentSection == PageSection.Main;
		}
	}
	
	/// <summary>
	/// Part queries are forwarded to the current view; with no view there are none.
	/// </summary>
	public override int GetAllParts(ICollection<Part> parts)
	{
		if (currentView == null)
		{
			return 0;
		}
		
		return currentView.GetAllParts(parts);
	}
	
	public override int GetShownParts(ICollection<object> parts)
	{
		if (currentView == null)
		{
			return 0;
		}
		
		return currentView.GetShownParts(parts);
	}
	
	/// <summary>
	/// Applies the shown parts; the content height is updated directly unless the view needs a full
	/// layout, and scrolling goes back to the top.
	/// </summary>
	public override void SetShownParts(IEnumerable<object> parts)
	{
		if (currentView != null)
		{
			currentView.SetShownParts(parts);
			
			if (currentView.NeedLayout)
			{
				guiNeedsLayout = true;
			}
			else
			{
				scrollAreaRect.height = currentView.IntrinsicContentSize.y;
			}
			
			scrollPos = Vector2.zero;
		}
	}
	
	public override bool IsPartEntirelyVisible(object part)
	{
		if (currentView == null)
		{
			return false;
		}
		
		// Visible area in content coordinates: the scroll offset with the viewport size.
		Rect visibleRect = new Rect(scrollPos.x, scrollPos.y, scrollAreaRect.width, scrollRect.height);
		return currentView.IsPartEntirelyVisibleInRect(part, visibleRect);
	}

	// returns reserved layout space
	Vector2 LayoutBottomButtons()
	{
		// Buttons are laid out right to left from the scroll area's right edge with
		// BottomButtonsSpacing between them; most buttons not offered get zero size at the current
		// position so clicks and PositionBottomButtons skip them. Reserved width sums visible
		// widths and gaps, e.g. done 80 and revert 90 give 80 + 2 + 90 = 172; reserved height is
		// the tallest control.
		Vector2 markerDisplayModeSize = markerDisplayModeSelectionButton.Visible ? markerDisplayModeSelectionButton.GetSizeThatFits(new Vector2(mainContentRect.width, 0.0f)) : Vector2.zero;
		Vector2 reservedLayoutSpace = Vector2.zero;
		
		if (IsEditMode)
		{
			buttonRevertSessionChangesLayoutDetails = buttonRevertSessionChanges.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
			buttonSaveChangesLayoutDetails = buttonSaveChanges.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
			buttonExitWithoutSavingLayoutDetails = buttonExitWithoutSaving.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
			
			reservedLayoutSpace.y = Mathf.Max(
				buttonRevertSessionChangesLayoutDetails.contentIntrinsicSize.y,
				buttonSaveChangesLayoutDetails.contentIntrinsicSize.y,
				buttonExitWithoutSavingLayoutDetails.contentIntrinsicSize.y,
				markerDisplayModeSize.y);
			
			reservedLayoutSpace.x += buttonRevertSessionChangesLayoutDetails.contentIntrinsicSize.x + BottomButtonsSpacing;
			reservedLayoutSpace.x += buttonSaveChangesLayoutDetails.contentIntrinsicSize.x + BottomButtonsSpacing;
			reservedLayoutSpace.x += buttonExitWithoutSavingLayoutDetails.contentIntrinsicSize.x;
			if (markerDisplayModeSize.x > 0)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + markerDisplayModeSize.x;
			}
			
			// The row starts 1.2 heights above the scroll area's bottom; PositionBottomButtons
			// moves it once scrollRect is final.
			Rect bottomButtonRect = new Rect()
			{
				x = scrollRect.x + scrollRect.width,
				y = scrollRect.y + scrollRect.height - reservedLayoutSpace.y * 1.2f,
				height = reservedLayoutSpace.y,
			};
			
			// Edit order from the right: exit, save, revert, marker dropdown.
			bottomButtonRect.width = buttonExitWithoutSavingLayoutDetails.contentIntrinsicSize.x;
			bottomButtonRect.x -= bottomButtonRect.width;
			buttonExitWithoutSaving.rect = bottomButtonRect;
			
			bottomButtonRect.width = buttonSaveChangesLayoutDetails.contentIntrinsicSize.x;
			bottomButtonRect.x -= bottomButtonRect.width + BottomButtonsSpacing;
			buttonSaveChanges.rect = bottomButtonRect;
			
			bottomButtonRect.width = buttonRevertSessionChangesLayoutDetails.contentIntrinsicSize.x;
			bottomButtonRect.x -= bottomButtonRect.width + BottomButtonsSpacing;
			buttonRevertSessionChanges.rect = bottomButtonRect;
			
			if (markerDisplayModeSize.x > 0)
			{
				bottomButtonRect.width = markerDisplayModeSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + bottomButtonRect.width;
				markerDisplayModeSelectionButton.Frame = bottomButtonRect;
			}
		}
		else
		{
			// Normal order from the right: done, print, revert, edit, view dropdown, marker
			// dropdown, multi-line review, graph training. Print is sized only when printing is
			// supported.
			buttonDoneLayoutDetails = buttonDone.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
			buttonPrintLayoutDetails = ScreenCapture.IsPrintingSupported ? buttonPrint.CalculateContentIntrinsicSize(bottomButtonStyle.Internal) : new SimpleButton.LayoutDetails();
			buttonRevertLayoutDetails = buttonRevert.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
			
			Vector2 viewSelectionSize = viewSelectionButton.Visible ? viewSelectionButton.GetSizeThatFits(new Vector2(mainContentRect.width, 0.0f)) : Vector2.zero;
			
			buttonAdvancedGraphingLayoutDetails = new SimpleButton.LayoutDetails();
			if (SVClient.instance != null && SVClient.instance.IsPioneerVersion)
			{
				if (currentViewType != ViewType.MultilineReview)
				{
					buttonEditSessionLayoutDetails = buttonEditSession.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
				}
				else
				{
					buttonEditSessionLayoutDetails = new SimpleButton.LayoutDetails();
				}
				
				if (currentView != null && currentView is IDetailedSingleSessionViewLineGraphs)
				{
					buttonMultilineReviewLayoutDetails = buttonMultilineReview.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
				}
				else
				{
					buttonMultilineReviewLayoutDetails = new SimpleButton.LayoutDetails();
				}
			}
			else
			{
				buttonEditSessionLayoutDetails = new SimpleButton.LayoutDetails();
				buttonMultilineReviewLayoutDetails = new SimpleButton.LayoutDetails();
			}
			
			// Graph training is offered only when the session file may have playback data.
			if (session != null && DefaultSessionPlaybackDataProvider.SessionMayHavePlaybackData(session.FullPath))
			{
				buttonAdvancedGraphingLayoutDetails = buttonAdvancedGraphing.CalculateContentIntrinsicSize(bottomButtonStyle.Internal);
			}
			
			reservedLayoutSpace.y = Mathf.Max(
				buttonDoneLayoutDetails.contentIntrinsicSize.y,
				buttonAdvancedGraphingLayoutDetails.contentIntrinsicSize.y,
				buttonPrintLayoutDetails.contentIntrinsicSize.y,
				buttonRevertLayoutDetails.contentIntrinsicSize.y,
				buttonEditSessionLayoutDetails.contentIntrinsicSize.y,
				viewSelectionSize.y,
				markerDisplayModeSize.y,
				buttonMultilineReviewLayoutDetails.contentIntrinsicSize.y);
			
			reservedLayoutSpace.x += buttonDoneLayoutDetails.contentIntrinsicSize.x;
			
			if (buttonEditSessionLayoutDetails.contentIntrinsicSize.x > 0)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + buttonEditSessionLayoutDetails.contentIntrinsicSize.x;
			}
			
			if (viewSelectionSize.x > 0)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + viewSelectionSize.x;
			}
			
			// Hide revert button if both source and sessions notes are the same
			bool isRevertButtonVisible = this.IsRevertButtonVisible;
			if (isRevertButtonVisible)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + buttonRevertLayoutDetails.contentIntrinsicSize.x;
			}
			
			if (buttonAdvancedGraphingLayoutDetails.contentIntrinsicSize.x > 0)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + buttonAdvancedGraphingLayoutDetails.contentIntrinsicSize.x;
			}
			
			if (buttonPrintLayoutDetails.contentIntrinsicSize.x > 0)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + buttonPrintLayoutDetails.contentIntrinsicSize.x;
			}
			
			if (markerDisplayModeSize.x > 0)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + markerDisplayModeSize.x;
			}
			
			if (buttonMultilineReviewLayoutDetails.contentIntrinsicSize.x > 0)
			{
				reservedLayoutSpace.x += BottomButtonsSpacing + buttonMultilineReviewLayoutDetails.contentIntrinsicSize.x;
			}
			
			Rect bottomButtonRect = new Rect()
			{
				x = scrollRect.x + scrollRect.width,
				y = scrollRect.y + scrollRect.height - reservedLayoutSpace.y * 1.2f,
				height = reservedLayoutSpace.y,
			};
			
			bottomButtonRect.width = buttonDoneLayoutDetails.contentIntrinsicSize.x;
			bottomButtonRect.x -= buttonDoneLayoutDetails.contentIntrinsicSize.x;
			buttonDone.rect = bottomButtonRect;
			
			
			if (buttonPrintLayoutDetails.contentIntrinsicSize.x > 0)
			{
				bottomButtonRect.width = buttonPrintLayoutDetails.contentIntrinsicSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + buttonPrintLayoutDetails.contentIntrinsicSize.x;
				buttonPrint.rect = bottomButtonRect;
			}
			else
			{
				buttonPrint.rect.size = buttonPrintLayoutDetails.contentIntrinsicSize;
				buttonPrint.rect.position = bottomButtonRect.position;
			}
			
			if (isRevertButtonVisible)
			{
				bottomButtonRect.width = buttonRevertLayoutDetails.contentIntrinsicSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + buttonRevertLayoutDetails.contentIntrinsicSize.x;
				buttonRevert.rect = bottomButtonRect;
			}
			
			if (buttonEditSessionLayoutDetails.contentIntrinsicSize.x > 0)
			{
				bottomButtonRect.width = buttonEditSessionLayoutDetails.contentIntrinsicSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + bottomButtonRect.width;
				buttonEditSession.rect = bottomButtonRect;
			}
			else
			{
				buttonEditSession.rect.size = buttonEditSessionLayoutDetails.contentIntrinsicSize;
				buttonEditSession.rect.position = bottomButtonRect.position;
			}
			
			if (viewSelectionSize.x > 0)
			{
				bottomButtonRect.width = viewSelectionSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + bottomButtonRect.width;
				viewSelectionButton.Frame = bottomButtonRect;
			}
			
			if (markerDisplayModeSize.x > 0)
			{
				bottomButtonRect.width = markerDisplayModeSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + bottomButtonRect.width;
				markerDisplayModeSelectionButton.Frame = bottomButtonRect;
			}
			
			if (buttonMultilineReviewLayoutDetails.contentIntrinsicSize.x > 0)
			{
				bottomButtonRect.width = buttonMultilineReviewLayoutDetails.contentIntrinsicSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + bottomButtonRect.width;
				buttonMultilineReview.rect = bottomButtonRect;
			}
			else
			{
				buttonMultilineReview.rect.size = buttonMultilineReviewLayoutDetails.contentIntrinsicSize;
				buttonMultilineReview.rect.position = bottomButtonRect.position;
			}
			
			if (buttonAdvancedGraphingLayoutDetails.contentIntrinsicSize.x > 0)
			{
				bottomButtonRect.width = buttonAdvancedGraphingLayoutDetails.contentIntrinsicSize.x;
				bottomButtonRect.x -= BottomButtonsSpacing + buttonAdvancedGraphingLayoutDetails.contentIntrinsicSize.x;
				buttonAdvancedGraphing.rect = bottomButtonRect;
			}
			else
			{
				buttonAdvancedGraphing.rect.size = buttonAdvancedGraphingLayoutDetails.contentIntrinsicSize;
				buttonAdvancedGraphing.rect.position = bottomButtonRect.position;
			}
		}
		
		return reservedLayoutSpace;
	}
	
	/// <summary>
	/// Moves the laid-out buttons below the graph area, right to left, keeping their sizes. The
	/// row's top is one row height below the scroll area, inside the 2.2-height band LayoutPage
	/// keeps free: with a scroll bottom at 600 and 30-pixel buttons the row spans 630 to 660.
	/// Zero-width buttons are placed without taking space.
	/// </summary>
	void PositionBottomButtons()
	{
		Vector2 topLeft = new Vector2(scrollRect.x + scrollRect.width, scrollRect.y + scrollRect.height);
		
		Vector2 markerDisplayModeSize = markerDisplayModeSelectionButton.Visible ? markerDisplayModeSelectionButton.Bounds.size : Vector2.zero;
		Vector2 viewSelectionSize = viewSelectionButton.Visible ? viewSelectionButton.Bounds.size : Vector2.zero;
		float usedHeight = 0;
		
		if (IsEditMode)
		{
			usedHeight = Mathf.Max(
				buttonExitWithoutSaving.rect.height,
				buttonSaveChanges.rect.height,
				buttonRevertSessionChanges.rect.height,
				markerDisplayModeSize.y);

			topLeft.x -= buttonExitWithoutSaving.rect.width;
			buttonExitWithoutSaving.rect.x = topLeft.x;
			buttonExitWithoutSaving.rect.y = topLeft.y + usedHeight;
			
			topLeft.x -= buttonSaveChanges.rect.width + BottomButtonsSpacing;
			buttonSaveChanges.rect.x = topLeft.x;
			buttonSaveChanges.rect.y = topLeft.y + usedHeight;
			
			topLeft.x -= buttonRevertSessionChanges.rect.width + BottomButtonsSpacing;
			buttonRevertSessionChanges.rect.x = topLeft.x;
			buttonRevertSessionChanges.rect.y = topLeft.y + usedHeight;
		}
		else
		{
			usedHeight = Mathf.Max(
				buttonDone.rect.height,
				buttonAdvancedGraphing.rect.height,
				buttonPrint.rect.height,
				buttonRevert.rect.height,
				buttonEditSession.rect.height,
				viewSelectionSize.y,
				markerDisplayModeSize.y,
				buttonMultilineReview.rect.height);

			topLeft.x -= buttonDone.rect.width;
			buttonDone.rect.x = topLeft.x;
			buttonDone.rect.y = topLeft.y + usedHeight;
			
			if (buttonPrint.rect.width > 0)
			{
				topLeft.x -= BottomButtonsSpacing + buttonPrint.rect.width;
			}
			buttonPrint.rect.x = topLeft.x;
			buttonPrint.rect.y = topLeft.y + usedHeight;
			
			// Hide revert button if both source and sessions notes are the same
			if (IsRevertButtonVisible)
			{
				topLeft.x -= BottomButtonsSpacing + buttonRevert.rect.width;
				buttonRevert.rect.x = topLeft.x;
				buttonRevert.rect.y = topLeft.y + usedHeight;
			}
			
			if (buttonEditSession.rect.width > 0)
			{
				topLeft.x -= BottomButtonsSpacing + buttonEditSession.rect.width;
			}
			buttonEditSession.rect.x = topLeft.x;
			buttonEditSession.rect.y = topLeft.y + usedHeight;
			
			if (viewSelectionSize.x > 0)
			{
				topLeft.x -= BottomButtonsSpacing + viewSelectionSize.x;
				viewSelectionButton.Position = new Vector2(topLeft.x, topLeft.y + usedHeight);
			}
		}
		
		// The marker dropdown is placed in both modes, left of the mode-specific buttons.
		if (markerDisplayModeSize.x > 0)
		{
			topLeft.x -= markerDisplayModeSize.x + BottomButtonsSpacing;
			markerDisplayModeSelectionButton.Position = new Vector2(topLeft.x, topLeft.y + usedHeight);
		}
		
		if (!IsEditMode)
		{
			if (buttonMultilineReview.rect.width > 0)
			{
				topLeft.x -= BottomButtonsSpacing + buttonMultilineReview.rect.width;
			}
			buttonMultilineReview.rect.x = topLeft.x;
			buttonMultilineReview.rect.y = topLeft.y + usedHeight;
			
			if (buttonAdvancedGraphing.rect.width > 0)
			{
				topLeft.x -= BottomButtonsSpacing + buttonAdvancedGraphing.rect.width;
			}
			buttonAdvancedGraphing.rect.x = topLeft.x;
			buttonAdvancedGraphing.rect.y = topLeft.y + usedHeight;
		}
	}
	
	/// <summary>
	/// Creates a fresh, empty view dropdown; its items come from AddView.
	/// </summary>
	void CreateViewSelectionButton()
	{
		Texture caret = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
		Texture caret_Hover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
		
		viewSelectionButton = new DropdownListButton();
		viewSelectionButton.Visible = true;
		viewSelectionButton.Title = "change graph view";
		viewSelectionButton.Background = PushButton.BackgroundType.Black;
		viewSelectionButton.Icon = caret;
		viewSelectionButton.IconHover = caret_Hover;
		viewSelectionButton.DropdownListScrollable = false;
		viewSelectionButton.ButtonFontSize = 15;
		viewSelectionButton.DropdownListFontSize = 15;
		
		// do not make the button wider when long names are used for item
		viewSelectionButton.AutoFitsByWidth = false;
		// make the button lower when list is shown
		viewSelectionButton.AutoFitsByHeight = true;
	}
	
	/// <summary>
	/// Shows the multi-line review for the graphs ticked in the dialog, in the dialog's order; with
	/// none ticked nothing changes. The view is selected with force and initialised with the chosen
	/// graphs even when it is already current.
	/// </summary>
	void ShowMultilineReview()
	{
		List<object> selectedGraphs = new List<object>();
		selectGraphsForMultilineReview.GetSelectedGraphOptions(selectedGraphs);
		
		if (selectedGraphs.Count == 0)
		{
			return;
		}
		
		PlotGraph.MeasurementsType[] multilineGraphsTypes = new PlotGraph.MeasurementsType[selectedGraphs.Count];
		for (int i = 0; i < selectedGraphs.Count; ++i)
		{
			multilineGraphsTypes[i] = (PlotGraph.MeasurementsType) selectedGraphs[i];
		}
		
		SetCurrentView(ViewType.MultilineReview, true);
		
		if (currentView != null)
		{
			currentView.Init(sessionStats, subSessionsStats, multilineGraphsTypes, this.plotGraphUsers);
		}
	}
	
	/// <summary>
	/// Stores ticked graphs in PlayerPrefs under DetailedSingleSession.&lt;Tag&gt;.SelectedGraphs,
	/// ordered as in measurementTypes and joined with ';'. Nothing is stored when none is ticked,
	/// when no ticked graph is in measurementTypes, or when serialising fails.
	/// </summary>
	void SaveMultilineReviewGraphSelection()
	{
		// don't forget current selection
		if (selectGraphsForMultilineReview.GetSelectedGraphOptions(null) <= 0)
		{
			return;
		}
		
		HashSet<object> selectedGraphsHashSet = new HashSet<object>();
		selectGraphsForMultilineReview.GetSelectedGraphOptions(selectedGraphsHashSet);
		
		List<string> selectedGraphsList = null;
		for (int i = 0; i < measurementTypes.Length; ++i)
		{
			object measurementType = measurementTypes[i];
			if (selectedGraphsHashSet.Contains(measurementType))
			{
				if (selectedGraphsList == null)
				{
					selectedGraphsList = new List<string>();
				}
				selectedGraphsList.Add(measurementType.ToString());
			}
		}
		
		if (selectedGraphsList != null)
		{
			string graphsStr = null;
			try
			{
				graphsStr = ActiveUser.Serialize(selectedGraphsList, ';');
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
			}
			
			if (!string.IsNullOrEmpty(graphsStr))
			{
				string keyName = "DetailedSingleSession";
				if (!string.IsNullOrEmpty(Tag))
				{
					keyName += ".";
					keyName += Tag;
				}
				PlayerPrefs.SetString(keyName + ".SelectedGraphs", graphsStr);
				PlayerPrefs.Save();
			}
		}
	}
	
	/// <summary>
	/// Refills the dialog with the graphs that have data, named from their attributes, and ticks
	/// those found by enum name in the saved list. When none match, the dialog keeps the selection
	/// Reset gave it.
	/// </summary>
	void LoadMultilineReviewGraphSelection()
	{
		// forget everything, count available graphs and select all of them
		selectGraphsForMultilineReview.Reset();
		
		// apply previously selected graphs if any
		string keyName = "DetailedSingleSession";
		if (!string.IsNullOrEmpty(Tag))
		{
			keyName += ".";
			keyName += Tag;
		}
		IList<string> loadedSelectedGraphsList = null;
		string graphsStr = PlayerPrefs.GetString(keyName + ".SelectedGraphs");
		if (!string.IsNullOrEmpty(graphsStr))
		{
			try
			{
				loadedSelectedGraphsList = ActiveUser.Parse(graphsStr, ';');
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
			}
		}
		
		HashSet<object> selectedGraphsHashSet = null;
		for (int i = 0; i < measurementTypes.Length; ++i)
		{
			if (PlotGraph.IsEmpty(session, SessionReview.CurrentSummary, measurementTypes[i], plotGraphUsers))
			{
				continue;
			}

			string itemName = sessionStats.GetAttributes(measurementTypes[i]).Title;
			if (!string.IsNullOrEmpty(itemName))
			{
				// The two-line PercentToTarget title becomes a single line.
				itemName = itemName.Replace(",\n", ", ");
			}

			object measurementType = measurementTypes[i];
			selectGraphsForMultilineReview.AddGraphOption(measurementType, itemName);
			if (loadedSelectedGraphsList != null && loadedSelectedGraphsList.Contains(measurementType.ToString()))
			{
				if (selectedGraphsHashSet == null)
				{
					selectedGraphsHashSet = new HashSet<object>();
				}
				selectedGraphsHashSet.Add(measurementType);
			}
		}
		
		if (selectedGraphsHashSet != null)
		{
			selectGraphsForMultilineReview.SetSelectedGraphOptions(selectedGraphsHashSet);
		}
	}
	
	/// <summary>
	/// Wraps the scene's audio player for one session. Outside edit mode artifact sections are
	/// skipped while playing, and Time is reported on the same artifact-free timeline as the graphs
	/// by subtracting the artifact time already passed.
	/// </summary>
	private struct SessionAudio
	{
		AudioPlayer audioPlayer;
		float timeOffset;
		IEnumerable<SVSession.ArtifactDataSection> artifacts;
		IEnumerator<SVSession.ArtifactDataSection> currentArtifact;
		float prevArtifactEndTime;
		AudioClip audioClip;
		
		/// <summary>
		/// Finds or creates the Audio Player object and its component on first use and initialises
		/// it; the cached reference lives in this struct copy.
		/// </summary>
		AudioPlayer AudioPlayer
		{
			get
			{
				if (audioPlayer != null)
				{
					return audioPlayer;
				}
				
				GameObject audioPlayerObject = GameObject.Find("Audio Player");
				if (audioPlayerObject != null)
				{
					audioPlayer = audioPlayerObject.GetComponent<AudioPlayer>();
				}
				else
				{
					audioPlayerObject = new GameObject("Audio Player");
				}
				
				if (audioPlayer == null)
				{
					audioPlayer = audioPlayerObject.AddComponent<AudioPlayer>();
				}
				
				audioPlayer.Init();
				return audioPlayer;
			}
		}
		
		/// <summary>
		/// this() zeroes every field first, which a struct constructor needs before it may set the
		/// auto-property IsEditMode.
		/// </summary>
		public SessionAudio(SVSession session) : this()
		{
			audioPlayer = null;
			timeOffset = 0f;
			artifacts = session.ArtifactSections;
			currentArtifact = null;
			prevArtifactEndTime = 0f;
			IsEditMode = false;
			audioClip = null;
			Reset();
		}
		
		/// <summary>
		/// Restarts the artifact walk at the first section with no time removed; an empty list
		/// leaves currentArtifact null.
		/// </summary>
		void Reset()
		{
			timeOffset = 0f;
			prevArtifactEndTime = 0f;
			if (artifacts != null)
			{
				currentArtifact = artifacts.GetEnumerator();
				if (!currentArtifact.MoveNext())
				{
					currentArtifact = null;
				}
			}
		}
		
		public void LoadClip(AudioClip clip)
		{
			audioClip = clip;
			AudioPlayer.LoadClip(clip);
		}
		
		public void Unload()
		{
			AudioPlayer.Unload();
			if (audioClip != null)
			{
				audioClip.UnloadAudioData();
				audioClip = null;
			}
		}
		
		public void Build(Rect rect)
		{
			AudioPlayer.Build(rect, false);
		}
		
		public void PassOnGUI()
		{
			FixPlayerPosition();
			AudioPlayer.PassOnGUI();
		}
		
		// skip the artifact sections while playing
		void FixPlayerPosition()
		{
			// A seek back before the last passed artifact restarts the walk; artifacts already
			// over are then passed, adding their durations. Outside edit mode a position inside an
			// artifact jumps 0.1 seconds past its end: artifact 30 to 40 and position 32 give
			// 40.1, with 10 seconds added to the offset.
			float position = AudioPlayer.Position;
			if (position < prevArtifactEndTime)
			{
				Reset();
			}
			
			while (currentArtifact != null && currentArtifact.Current.EndTime < position)
			{
				MoveToNextArtifact();
			}
			
			if (!IsEditMode && currentArtifact != null)
			{
				if (currentArtifact.Current.Contains(position))
				{
					AudioPlayer.Position = currentArtifact.Current.EndTime + 0.1f;
					MoveToNextArtifact();
				}
			}
		}
		
		/// <summary>
		/// Adds the artifact's duration to the offset, remembers its end for seek-back detection,
		/// and moves on, leaving null after the last one.
		/// </summary>
		void MoveToNextArtifact()
		{
			timeOffset += currentArtifact.Current.Duration;
			prevArtifactEndTime = currentArtifact.Current.EndTime;
			if (!currentArtifact.MoveNext())
			{
				currentArtifact = null;
			}
		}
		
		/// <summary>
		/// Player time minus skipped artifact time, so 50 seconds after a 10-second artifact
		/// reports 40; in edit mode the raw time is returned.
		/// </summary>
		public float? Time
		{
			get
			{
				float? time = AudioPlayer.Time;
				if (time.HasValue && !IsEditMode)
				{
					time = time - timeOffset;
				}
				return time;
			}
		}
		
		/// <summary>
		/// When true, artifacts are played through and Time is not shifted.
		/// </summary>
		public bool IsEditMode { get; set; }
	}
}
