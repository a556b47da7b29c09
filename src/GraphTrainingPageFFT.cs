/*
 * Builds a heart-rate-variability training page that runs either live, against the connected
 * client's generic device, or in session review, against a playback data provider and control;
 * whether playbackDataProvider is null picks the mode in almost every method. DoInitialize creates
 * a heart-rate line graph, a set of bottom-left graphs shown one at a time through a dropdown, a
 * Welch periodogram graph, a three-bar zone graph and numeric readouts. LayoutPage places them
 * whenever visibility toggles or the dropdown selection change, and PassOnGUIPage handles those
 * controls and draws the readouts. PassUpdate feeds data: live mode integrates a score and zone
 * times every frame, while review mode moves a stopwatch to the playback position and reads
 * precomputed samples.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TeldeTix.Biofeedback.Extensions;

using GUI = UnityEngine.GUI;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Colorx = UnityEngine.Color;
using Vector2x = UnityEngine.Vector2;
using Rangex = TeldeTix.Math.Range;
using Time = UnityEngine.Time;
using IDataChannel = TeldeTix.Data.IDataChannel;

[PrimaryFeedbackChannel ("HRV")]
public class GraphTrainingPageFFT : GraphTrainingPageBase {
	/// <summary>
	/// The gap between graphs is a fraction of the content height, so a 500-pixel-high content area
	/// gets 10-pixel gaps, used for the outer inset and between stacked parts.
	/// </summary>
	private static readonly float graphSpacingPercent = 0.02f;

	protected HeartRateGraph absHRGraph;
	protected AccumulatedScoreGraph accumulatedScoreGraph;

	/// <summary>
	/// Only this graph from bottomLeftGraphs is visible at a time. It starts as the accumulated
	/// score graph, and the dropdown swaps it in PassOnGUIPage.
	/// </summary>
	protected IGraphSite activeBottomLeftGraph;

    protected HRWelchPeriodogramGraph FFTGraph;
    protected BarGraphTraining smoothnessRatioBarGraph;

	/// <summary>
	/// Both toggles start in the false state. A state of Off or FromOnToOff means the panel is
	/// shown and the button reads "Hide", so the "on" state hides the graphs.
	/// </summary>
	private ToggleButton toggleBottomRightGraphsVisibilityButton = new ToggleButton(false);
	private ToggleButton toggleLeftGraphsVisibilityButton = new ToggleButton(false);
	/// <summary>
	/// Holds every bottom-left graph that could run, with the accumulated score graph first.
	/// Layout, run state, depth and destruction are applied to all of them, whether visible or not.
	/// </summary>
	private GraphSite[] bottomLeftGraphs;
	private DropdownListButton bottomLeftGraphSelectionButton;

	private MultiLineGraph bvpPerBeatGraph, bvpOverTimeGraph;

	#region HF / Other ratio and Time Zone Numbers

	/// <summary>
	/// Opaque handles returned by AddBar. They are passed back to SetBarValue and
	/// SetBarValueIsError to address each zone bar.
	/// </summary>
	protected object lowSmoothnessRatioBar;
	protected object mediumSmoothnessRatioBar;
	protected object highSmoothnessRatioBar;	

	private string timeZoneNumber1Descr = string.Empty;
	private string timeZoneNumber2Descr = string.Empty;
	private string LFHFRatioDescr = "LF / HF";
	/// <summary>
	/// Chooses between the raw coherence channel and the LF/HF channel, and between their captions.
	/// It is recomputed on every PassUpdate because the coherence state can change during a
	/// session.
	/// </summary>
	private bool usingCoherence = false;
	/// <summary>
	/// When true, a fourth readout cell is laid out and drawn, and the number font shrinks to fit
	/// four cells.
	/// </summary>
	private bool hasHFOtherRatio = false;

	/// <summary>
	/// These readout rectangles are built in LayoutPage in the graphs' bottom-origin space and
	/// stored after Calc.RectToGUI, ready for GUI.DrawTexture and GUI.Label.
	/// </summary>
	protected Rect timeZoneNumber1Rect = new Rect (0, 0, 0, 0);
	protected Rect timeZoneNumber2Rect = new Rect (0, 0, 0, 0);
	protected Rect timeZoneNumber1BgTextureRect = new Rect (0, 0, 0, 0);
	protected Rect timeZoneNumber2BgTextureRect = new Rect (0, 0, 0, 0);
	protected Rect timeZoneNumber1DescrRect = new Rect (0, 0, 0, 0);
	protected Rect timeZoneNumber2DescrRect = new Rect (0, 0, 0, 0);
	protected Rect LFHFRatioRect = new Rect (0, 0, 0, 0);
	protected Rect LFHFRatioDescrRect = new Rect (0, 0, 0, 0);
	protected Rect LFHFRatioBgTextureRect = new Rect (0, 0, 0, 0);
	protected Rect HFOtherRatioRect = new Rect (0, 0, 0, 0);
	protected Rect HFOtherRatioDescrRect = new Rect (0, 0, 0, 0);
	protected Rect HFOtherRatioBgTextureRect = new Rect (0, 0, 0, 0);

	/// <summary>
	/// These accumulators are advanced only by the live branch of PassUpdate and cleared by Reset.
	/// In review mode, OnPlaybackPositionChange overwrites the two that feed the readouts from
	/// recorded samples.
	/// </summary>
	protected float accumulatedScore = 0;
	protected float totalTime = 0;
	protected float totalTimeAbove50Percent = 0;
	/// <summary>
	/// Length of the current run of readings above one half; it returns to zero on the first
	/// reading at or below one half.
	/// </summary>
	protected float currentTimePeriodAbout50Percent = 0;
	/// <summary>
	/// Longest such run seen so far, despite the name; it only ever grows, apart from Reset and
	/// review overwrites.
	/// </summary>
	protected float lastTimePeriodAbout50Percent = 0;
	protected float lowSmoothnessTime = 0;
	protected float middleSmoothnessTime = 0;
	protected float highSmoothnessTime = 0;

	protected float updateTimer = 0;

	protected GUIStyle lfhfRatioTextStyle = new GUIStyle();
	protected GUIStyle hfOtherRatioTextStyle = new GUIStyle();

	/// <summary>
	/// These hold the last formatted values, so when a channel has no value the old text stays on
	/// screen and is only dimmed.
	/// </summary>
	protected string LFHFRatio = "0.00";
	protected string HFOtherRatio = "0.00";
	protected string timeZoneFirstNumber;
	protected string timeZoneSecondNumber;
	protected Texture numbersBackground;
	protected GUIStyle numbersTextStyle = new GUIStyle ();
	protected GUIStyle numbersDescrTextStyle = new GUIStyle ();
	/// <summary>
	/// Width of the widest caption, measured in LayoutPage; it fixes the width of the readout
	/// column so all cells line up.
	/// </summary>
	protected float maxDescrWidth;

	private static readonly float numbersLeftPaddingPercent = 0.01f,
	numbersRightPaddingPercent = 0.01f;

	/// <summary>
	/// The bottom-right part takes this share of the inset content height, and the left part takes
	/// LeftPartPercentX of its width.
	/// </summary>
	private static readonly float BottomPartPercentY = 0.49f;
	private static readonly float LeftPartPercentX = 0.48f;
	private static readonly float TogglePagePartVisibilityButtonPercentHeight = 0.04f;

	private const string RawCoherenceDescr = "Raw Coherence Value";

	#endregion

	/// <summary>
	/// Decides coherence mode from the devices in a session. A session with device "HM" always
	/// counts as coherence; one with "HMD" counts only when its difficulty level contains
	/// "coherence" in any letter case; anything else, including a null session or a null or empty
	/// level, does not.
	/// </summary>
	public static bool IsCoherence (SVSession session, string difficultyLevel) {
		if (session == null)
			return false;

		if (session.DeviceExists ("HM"))
			return true;

		if (session.DeviceExists ("HMD")) {
			if (string.IsNullOrEmpty (difficultyLevel))
				return false;

			return (difficultyLevel.IndexOf ("coherence", StringComparison.OrdinalIgnoreCase) >= 0);
		}

		return false;
	}

	/// <summary>
	/// Looks up the difficulty level active at the given time, so a session whose level changes
	/// mid-recording can switch modes while it is reviewed.
	/// </summary>
	public static bool IsCoherence (SVSession session, float timeStamp) {
		if (session == null)
			return false;

		string difficultyLevel = session.GetActualDifficultyLevelAt (timeStamp);

		return IsCoherence (session, difficultyLevel);
	}


	/// <summary>
	/// Review-mode constructor. The provider, control and session are stored before DoInitialize
	/// because that method branches on them to create playback-bound graphs instead of live ones.
	/// </summary>
	public GraphTrainingPageFFT (TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider,
		TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl,
		SVSession session) : base (true) {
		this.playbackDataProvider = playbackDataProvider;
		this.playbackControl = playbackControl;
		this.session = session;

		// Precomputed per-timestamp samples of zone percentages and smooth times;
		// OnPlaybackPositionChange reads them by the stopwatch time.
		sessionReviewData = GraphTrainingPageAccumulatedScore.GetSessionReviewData (playbackDataProvider);
		var sessionReviewDataIndexRanges = new List<TeldeTix.SessionPlayback.IndexRange> ();

		// The predicate marks samples whose isSet flag is false, and the resulting ranges are
		// handed to TryGetValue later, which uses the same predicate.
		TeldeTix.SessionPlayback.Utils
			.CollectIndexRanges
			(sessionReviewData, v => {
				return !v.isSet;
			}, ref sessionReviewDataIndexRanges);

		this.sessionReviewDataIndexRanges = sessionReviewDataIndexRanges.ToArray ();
		// Copies the provider's timestamps into an array that lines up with sessionReviewData for
		// the per-position lookups.
		sessionReviewTimeStamps = playbackDataProvider.TimeStamps.ToArray ();

		DoInitialize ();

		// Forces a first refresh at the current playback position so the readouts and bars show
		// data before any position event has fired.
		OnPlaybackPositionChange (playbackControl.PlaybackPosition, force: true);

		// The handlers are subscribed only after initialization and the first refresh; Destroy
		// removes them.
		playbackControl.PlaybackPositionChanged += OnPlaybackPositionChange;
		playbackControl.PauseStateChanged += OnPlaybackPauseStateChange;
	}

	public GraphTrainingPageFFT () {
		// Wraps the generic device so the page can add its own measurement and write values into
		// it without a recorded session.
		genericDevice = new TeldeTix.Biofeedback.DeviceDecorator (SVClient.instance.GenericDevice, SVClient.instance);

		// Declares the accumulated score channel, open-ended above zero, so the accumulated score
		// graph can plot the value PassUpdate writes to "WDACSC".
		var info = new TeldeTix.Biofeedback.MeasurementInfo {
			Id = "WDACSC",
			Name = "Accumulated Score",
			Range = new Rangex (0, float.MaxValue),
			Units = "points",
			ShortUnits = "pts"
		};

		genericDevice.SetMeasurementOverride (info);

		DoInitialize ();
	}

	/// <summary>
	/// In review mode the page is started and immediately paused; Start does not run the graphs
	/// there, and Pause stops the playback stopwatch until the playback control resumes it.
	/// </summary>
	protected override void OnInitialize () {
		if (playbackDataProvider != null) {
			Start (0f);
			Pause ();
		}
	}

	/// <summary>
	/// Builds every graph and style. It must run after the mode fields are set, and it may replace
	/// playbackDataProvider in the pioneer branch, so later checks in this method see the replaced
	/// value.
	/// </summary>
	private void DoInitialize () {
		if (session != null)
			usingCoherence = session != null && IsCoherence (session, PlaybackTimer.Time);
		else
			usingCoherence = ActiveUser.instance.IsUsingCoherence ();

		LFHFRatioDescr = usingCoherence ? RawCoherenceDescr : "LF / HF";

		// The HF/Other readout exists only when its source is present: a recorded channel in
		// review mode, or an available feedback class in live mode.
		if (playbackDataProvider != null)
			hasHFOtherRatio = playbackDataProvider.GetScalarDataChannel ("HR_HF_TO_OTHER_RATIO") != null;
		else
			hasHFOtherRatio = SVClient.instance.FeedbackClassAvailable ("HRHFOverOther");

		timeZoneNumber1Descr = "Longest Time " + TeldeTix.Project.Config.Current.SmoothnessWordingAsAdjective + ", sec";
		timeZoneNumber2Descr = "Total Time " + TeldeTix.Project.Config.Current.SmoothnessWordingAsAdjective + ", sec";

		// The heart-rate graph is bound either to the playback provider and control, with comments
		// allowed, or to the live generic device.
		if (playbackDataProvider != null)
			absHRGraph = HeartRateGraph.Create (GameObject.Find ("/GUI Layout/Line Graphs"), "Main HR Line Graph",
				HeartRateGraph.Measurement.Smooth,
				playbackDataProvider, playbackControl,
				new LineGraphTraining.ConfigSettings (LineGraphTraining.ConfigSettings.Default) { AllowComments = true },
				false);
		else
			absHRGraph = HeartRateGraph.Create (GameObject.Find ("/GUI Layout/Line Graphs"), "Main HR Line Graph",
				HeartRateGraph.Measurement.Smooth,
				SVClient.instance.GenericDevice, false);

		absHRGraph.AxisMin = new Vector2x (0, 50);
		absHRGraph.AxisMax = new Vector2x (120, 90);

		absHRGraph.LabelText = "Heart Rate";
		absHRGraph.DrawBorder = true;

		absHRGraph.AxisLabelPrecision = new Vector2x (2, 0);
		absHRGraph.ShowYAxisLabelsOnTheRight = true;
		absHRGraph.CommentsMinimalInterval = 1f;
		absHRGraph.CommentsMinimalIntervalIsAbsolute = false;

		// Each graph gets its own game object under the shared line-graph container, plus a camera
		// from CreateCameraForTheGraph.
		GameObject container = new GameObject ("Accumulated Score Line Graph");
		GameObject parentContainer = GameObject.Find ("/GUI Layout/Line Graphs");
		container.transform.parent = parentContainer.transform;
		CreateCameraForTheGraph (container);

		if (playbackDataProvider != null)
			accumulatedScoreGraph = AccumulatedScoreGraph.Create (container, playbackDataProvider, playbackControl,
				LineGraphTraining.ConfigSettings.Default);
		else
			accumulatedScoreGraph = AccumulatedScoreGraph.Create (container, genericDevice);

		// The accumulated score graph goes in first, so it is the first dropdown entry and the
		// initially active bottom-left graph.
		var graphsList = new List<GraphSite> ();

		graphsList.Add (accumulatedScoreGraph);

		activeBottomLeftGraph = accumulatedScoreGraph;

		bool hasTemperatureGraph = false;

		// The pioneer build adds secondary graphs chosen from a fixed list. The temperature graph
		// type follows the client's current scale, which NeedsReload later compares against.
		if (SVClient.instance.IsPioneerVersion) {
			var liveSensors = TeldeTix.Biofeedback.AvailableLiveSensorTypes.Collect (SVClient.instance as TeldeTix.Activation.IFeedbackActivationManager);
			// The provider field is reassigned here, and the assignment persists for the whole
			// page, so AddGraph, the FFT graph and the update methods all use the returned
			// provider.
			playbackDataProvider = GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider (playbackDataProvider, session);

			var multiUserGraphTypes = new[] {
				MultiUserGraphConfig.Type.BreathPacerSecondary,
				MultiUserGraphConfig.Type.RawSmoothnessSecondary,
				MultiUserGraphConfig.Type.AverageHeartRateSecondary,
				MultiUserGraphConfig.Type.BVPSecondary,
				MultiUserGraphConfig.Type.SCLSecondary,
				SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius
				? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary
				: MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary
			};

			foreach (var multiUserGraphType in multiUserGraphTypes) {
				var graphConfig = playbackDataProvider == null ?
				MultiUserGraphConfig.Get (multiUserGraphType, SVClient.instance.GenericDevice).Value :
				MultiUserGraphConfig.Get (multiUserGraphType, playbackDataProvider, session).Value;

				// In review, lines that the live sensor set does not allow are stripped, and a
				// graph left with no lines is skipped rather than created empty.
				if (playbackDataProvider != null) {
					MultiLineGraph.RemoveGraphLinesNotAllowedForReview (ref graphConfig, playbackDataProvider, liveSensors);
					if (graphConfig.Lines.Length == 0)
						continue;
				}

				graphConfig.SingleLineColor = new Colorx (0.541f, 0.819f, 0.933f, 1);

				// Creates two graphs from one config: a per-beat view with a 300-unit x-axis, a
				// minimum x range of 10 and thick lines, then an over-time view with its own
				// label, thinner lines, no minimum range and markers disabled.
				if (multiUserGraphType == MultiUserGraphConfig.Type.BVPSecondary) {
					graphConfig.XAxisLength = 300f;

					bool isGP8 = false;

					if (session != null)
						isGP8 = session.DeviceExists ("GP8");
					else if (playbackDataProvider == null)
						isGP8 = SVClient.instance.DeviceExists ("GP8");

					// With device "GP8" present, the y-axis gets a fixed range of 1900 to 2000.
					// The session decides this in review; the live client decides it only when
					// there is no provider.
					if (isGP8)
						graphConfig.YAxisRange = new Rangex (1900f, 2000f);

					var graphLabel = graphConfig.Label;
					graphConfig.Label = graphLabel + " (per beat)";
					graphConfig.LineWidth = 3;
					graphConfig.XAxisMinRange = 10f;
					bvpPerBeatGraph = AddGraph (graphConfig, graphsList);
					if (bvpPerBeatGraph != null) {
						// Reads every 0.1 time units and uses each channel's own timestamps, and
						// OnHeartBeat attaches heart-rate comments to this graph.
						bvpPerBeatGraph.UpdateInterval = 0.1f;
						bvpPerBeatGraph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseChannelOwnTime;
					}

					graphConfig.Label = graphLabel + " (over time)";
					graphConfig.LineWidth = 2;
					graphConfig.XAxisMinRange = null;
					for (int i = 0; i < graphConfig.Lines.Length; ++i)
						graphConfig.Lines[i].Markers = LineGraphTraining.GraphLine.Markers.NotAllowed;

					bvpOverTimeGraph = AddGraph (graphConfig, graphsList);

					// Applies the default zoom levels to both graphs; Reset calls this again.
					SetBVPGraphDefaultXAxisZoomLevel ();
				} else {
					var graph = AddGraph (graphConfig, graphsList);
					if (graph != null) {
						if (multiUserGraphType == MultiUserGraphConfig.Type.BreathPacerSecondary)
							graph.ShowAxisLabelsY = false;
						else if (multiUserGraphType == MultiUserGraphConfig.Type.TemperatureCelsiusSecondary
							|| multiUserGraphType == MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary)
							hasTemperatureGraph = true;
					}
				}
			}
		}

		// Set only when a temperature graph was actually created, so NeedsReload stays false on
		// pages without one.
		temperatureScale = hasTemperatureGraph ? SVClient.instance.CurrentTemperatureScale : (SVClient.TemperatureScale?)null;

		bottomLeftGraphs = graphsList.ToArray ();

		// The dropdown exists only with two or more graphs; with just the score graph it stays
		// null, and every use of it is guarded.
		if (bottomLeftGraphs.Length > 1) {
			bottomLeftGraphSelectionButton = new DropdownListButton ();
			bottomLeftGraphSelectionButton.Title = activeBottomLeftGraph.LabelText;
			bottomLeftGraphSelectionButton.Background = PushButton.BackgroundType.Black;
			bottomLeftGraphSelectionButton.Icon = TeldeTix.Resources.Load<Texture> ("gui/MainMenu/MMCaret");
			bottomLeftGraphSelectionButton.IconHover = TeldeTix.Resources.Load<Texture> ("gui/MainMenu/MMCaretOver");
			bottomLeftGraphSelectionButton.DropdownListScrollable = false;
			bottomLeftGraphSelectionButton.AutoFitsByHeight = false;
			bottomLeftGraphSelectionButton.AutoFitsByWidth = false;
			bottomLeftGraphSelectionButton.ButtonFontSize = 10;
			for (int i = 0; i < bottomLeftGraphs.Length; ++i) {
				bottomLeftGraphSelectionButton.AddItem (bottomLeftGraphs [i].LabelText, bottomLeftGraphs [i]);
				// Each graph reports its own bounds changes, and GraphBoundsChanged ignores all
				// but the active one.
				bottomLeftGraphs [i].BoundsChanged += GraphBoundsChanged;
			}
		}		

		//FFT ----------------------------------------------------------------
		container = new GameObject ("FFT Spectral Graph");
		parentContainer = GameObject.Find ("/GUI Layout/Line Graphs");
		container.transform.parent = parentContainer.transform;
		CreateCameraForTheGraph (container);

		if (playbackDataProvider != null)
			FFTGraph = HRWelchPeriodogramGraph.Create (container, playbackDataProvider, playbackControl);
		else
			FFTGraph = HRWelchPeriodogramGraph.Create (container, SVClient.instance.GenericDevice);

		FFTGraph.FixedBarCount = 30;
		FFTGraph.HasToggleAutoRangeButton = true;

		container = new GameObject (TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Bar Graph");
		parentContainer = GameObject.Find ("/GUI Layout/Line Graphs");
		container.transform.parent = parentContainer.transform;
		CreateCameraForTheGraph (container);

		// The bar graph is a component added to its container, then fetched back to be configured.
		container.AddComponent<BarGraphTraining> ();
		smoothnessRatioBarGraph = container.GetComponent<BarGraphTraining> ();
		smoothnessRatioBarGraph.AxisMin = new Vector2x (0, 0);
		smoothnessRatioBarGraph.AxisMax = new Vector2x (1, 100);
		smoothnessRatioBarGraph.LabelText = "Your Time in Different Zones of " + TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized;
		smoothnessRatioBarGraph.DrawBorder = true;
		smoothnessRatioBarGraph.XAxisLabelInterval = 1.0f;
		smoothnessRatioBarGraph.AxisLabelPrecision = new Vector2x (0, 0);
		smoothnessRatioBarGraph.YAxisUnits = "%";
		smoothnessRatioBarGraph.BarSpacingPercent = 0.183f;
		smoothnessRatioBarGraph.ShowXGrid = false;

		// Zone bars, left to right: low, medium with the short label "Med.", and high. Each takes
		// two colours.
		lowSmoothnessRatioBar = smoothnessRatioBarGraph.AddBar ("Low", string.Empty,
			new Colorx (1.0f, 1.0f, 0.0f, 1), new Colorx (0.847f, 0.239f, 0.0f, 1));
		mediumSmoothnessRatioBar = smoothnessRatioBarGraph.AddBar ("Medium", "Med.",
			new Colorx (0.325f, 0.89f, 0.957f, 1), new Colorx (0.039f, 0.0f, 0.698f, 1));
		highSmoothnessRatioBar = smoothnessRatioBarGraph.AddBar ("High", string.Empty,
			new Colorx (0.624f, 0.957f, 0.298f, 1), new Colorx (0.003f, 0.557f, 0.173f, 1));

		// In review the bar graph is run at zero and paused, and its values come only from
		// recorded samples via SetBarValue.
		if (playbackDataProvider != null) {
			smoothnessRatioBarGraph.Run (0);
			smoothnessRatioBarGraph.Pause ();
		}

		bool isHighContrast = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast;

		// A 24-point font is used when four readout cells share the column height, 30-point when
		// there are three.
		numbersTextStyle.font = Calc.DefaultFontProvider.GetFont (hasHFOtherRatio ? 24 : 30);
		numbersTextStyle.normal.textColor = isHighContrast ? Colorx.black : Colorx.white;
		numbersTextStyle.clipping = TextClipping.Overflow;
		numbersTextStyle.alignment = TextAnchor.LowerRight;

		// Separate copies let UpdateLFHFRatio and UpdateHFOtherRatio dim their own text alpha
		// without changing the other readouts.
		lfhfRatioTextStyle = new GUIStyle (numbersTextStyle);
		hfOtherRatioTextStyle = new GUIStyle (numbersTextStyle);

		numbersDescrTextStyle.font = Calc.DefaultFontProvider.GetFont (12);
		numbersDescrTextStyle.normal.textColor = Colorx.black;
		numbersDescrTextStyle.clipping = TextClipping.Overflow;
		numbersDescrTextStyle.alignment = TextAnchor.UpperRight;

		// Formats the zeroed counters so the readouts show "0" before the first update.
		GetTimeZoneNumbers ();

		numbersBackground = isHighContrast ?
			TeldeTix.Resources.Load<Texture> ("gui/ColorSchemes/HighContrast/single_number_bg") :
			TeldeTix.Resources.Load<Texture> ("gui/ColorSchemes/Standard/single_number_bg");

		toggleLeftGraphsVisibilityButton.Title = "Hide";
		toggleLeftGraphsVisibilityButton.ButtonKind = ToggleButton.Kind.LeftRight;

		toggleBottomRightGraphsVisibilityButton.Title = "Hide";
		toggleBottomRightGraphsVisibilityButton.ButtonKind = ToggleButton.Kind.UpDown;
	}

	/// <summary>
	/// Creates a multi-line graph bound to the current mode's data source. A graph that reports it
	/// cannot run is destroyed and null is returned, so callers must check the result; graphs that
	/// can run are added hidden, because only the active bottom-left graph is shown.
	/// </summary>
	private MultiLineGraph AddGraph (MultiLineGraph.ConfigSettings graphConfig, ICollection<GraphSite> graphsList) {
		var graph = playbackDataProvider != null ?
			MultiLineGraph.Create (playbackDataProvider, playbackControl, graphConfig) :
			MultiLineGraph.Create (SVClient.instance.GenericDevice, graphConfig);


		if (graph.CanRun) {
			graphsList.Add (graph);

			graph.Visible = false;

			return graph;
		} else {
			UnityEngine.Object.Destroy (graph.gameObject);

			return null;
		}
	}

	/// <summary>
	/// Keeps the dropdown pinned to the top-left corner of the active graph's plot area. The y
	/// value flips the bottom-origin rect into GUI space, for example with Screen.height 800 and a
	/// rect at y 100 and height 200 it gives 500. The one-pixel offset clears a drawn border.
	/// </summary>
	private void GraphBoundsChanged (IGraphSite sender) {
		if (sender != activeBottomLeftGraph)
			return;

		Vector2x pos = new Vector2x ();
		pos.x = Mathf.Round (activeBottomLeftGraph.GraphRect.x);
		pos.y = Mathf.Round (Screen.height - (activeBottomLeftGraph.GraphRect.y + activeBottomLeftGraph.GraphRect.height));

		if (activeBottomLeftGraph.DrawBorder)
			pos += Vector2x.one;

		bottomLeftGraphSelectionButton.Position = pos;
	}

	/// <summary>
	/// External control is switched on only long enough to set the zoom, then handed back so the
	/// user can zoom again.
	/// </summary>
	private void SetBVPGraphDefaultXAxisZoomLevel () {
		if (bvpPerBeatGraph != null) {
			bvpPerBeatGraph.ControllXAxisExternally = true;
			bvpPerBeatGraph.SetXAxisZoomLevelExternally (0.35f);
			bvpPerBeatGraph.ControllXAxisExternally = false;
		}

		if (bvpOverTimeGraph != null) {
			bvpOverTimeGraph.ControllXAxisExternally = true;
			bvpOverTimeGraph.SetXAxisZoomLevelExternally (0f);
			bvpOverTimeGraph.ControllXAxisExternally = false;
		}
	}

	/// <summary>
	/// Lays out every part in bottom-origin coordinates, converting the readout rects to GUI space
	/// at the end. The order matters: the bar graph and the active bottom-left graph must be laid
	/// out before the rects derived from their GraphRect, and any graph whose auto-range button is
	/// used as an anchor must be laid out before the toggle buttons.
	/// </summary>
	protected override void LayoutPage () {
		// Padding is cleared before measuring so the caption width is not inflated by padding left
		// over from the previous layout.
		numbersDescrTextStyle.padding.left = 0;
		numbersDescrTextStyle.padding.right = 0;
		maxDescrWidth = Mathf.Max (numbersDescrTextStyle.CalcSize (new UnityEngine.GUIContent (RawCoherenceDescr)).x,
									Mathf.Max (numbersDescrTextStyle.CalcSize (new UnityEngine.GUIContent (timeZoneNumber1Descr)).x,
											numbersDescrTextStyle.CalcSize (new UnityEngine.GUIContent (timeZoneNumber2Descr)).x));

		// Insets the content by the spacing on every side, for example a 500-high area gives 10
		// pixels each side and 480 usable.
		var graphContentRect = contentRect;
		var spacing = graphSpacingPercent * graphContentRect.height;

		graphContentRect.x += spacing;
		graphContentRect.y += spacing;
		graphContentRect.width -= 2.0f * spacing;
		graphContentRect.height -= 2.0f * spacing;

		// A panel is treated as visible when its toggle is Off or is just leaving On, matching the
		// title logic in PassOnGUIPage.
		var toggleLeftGraphsVisibility =
			toggleLeftGraphsVisibilityButton.ToggleState == ToggleButton.ToggleStateType.FromOnToOff
			|| toggleLeftGraphsVisibilityButton.ToggleState == ToggleButton.ToggleStateType.Off;

		var toggleBottomRightGraphsVisibility =
			toggleBottomRightGraphsVisibilityButton.ToggleState == ToggleButton.ToggleStateType.FromOnToOff
			|| toggleBottomRightGraphsVisibilityButton.ToggleState == ToggleButton.ToggleStateType.Off;

		var leftPartRect = graphContentRect;
		leftPartRect.width = LeftPartPercentX * graphContentRect.width;

		// The bottom-right part fills the remaining width right of the left part and the gap, or
		// the full width when the left part is hidden, and is right-aligned either way.
		var bottomRightPartRect = graphContentRect;
		bottomRightPartRect.height = BottomPartPercentY * graphContentRect.height;
		if (toggleLeftGraphsVisibility)
			bottomRightPartRect.width = graphContentRect.width - (leftPartRect.width + spacing);
		bottomRightPartRect.x = graphContentRect.x + graphContentRect.width - bottomRightPartRect.width;

		// Defaults to the whole bottom-right part; it shrinks to the bar graph's plot height once
		// the bar graph is laid out.
		var timeZoneAreaRect = bottomRightPartRect;

		var cumulativeScoreAreaRect = bottomRightPartRect;

		if (toggleBottomRightGraphsVisibility) {
			// Horizontal padding is 1% of the content width on each side, shared by all number and
			// caption styles.
			numbersDescrTextStyle.padding.right = (int)(numbersRightPaddingPercent * graphContentRect.width);
			numbersTextStyle.padding.right = numbersDescrTextStyle.padding.right;
			lfhfRatioTextStyle.padding.right = numbersTextStyle.padding.right;
			hfOtherRatioTextStyle.padding.right = numbersTextStyle.padding.right;

			numbersDescrTextStyle.padding.left = (int)(numbersLeftPaddingPercent * graphContentRect.width);
			numbersTextStyle.padding.left = numbersDescrTextStyle.padding.left;
			lfhfRatioTextStyle.padding.left = numbersTextStyle.padding.left;
			hfOtherRatioTextStyle.padding.left = numbersTextStyle.padding.left;

			timeZoneNumber2BgTextureRect.x = bottomRightPartRect.x;
			// The readout column is as wide as the widest caption plus padding and sits at the
			// left edge of the bottom-right part.
			timeZoneNumber2BgTextureRect.width = maxDescrWidth + numbersTextStyle.padding.left + numbersTextStyle.padding.right;

			// Exactly one of the two bar-graph layout blocks runs whenever the right panel is
			// shown. This one runs when the left part is hidden or the active graph has no
			// auto-range button; the other handles the opposite case after the left graphs are
			// laid out.
			if (!toggleLeftGraphsVisibility || !activeBottomLeftGraph.HasToggleAutoRangeButton) {
				var smoothnessRatioBarGraphRect = bottomRightPartRect;

				smoothnessRatioBarGraphRect.x = timeZoneNumber2BgTextureRect.x + timeZoneNumber2BgTextureRect.width + spacing;
				smoothnessRatioBarGraphRect.width = bottomRightPartRect.x + bottomRightPartRect.width - smoothnessRatioBarGraphRect.x;

				smoothnessRatioBarGraph.Layout (smoothnessRatioBarGraphRect);

				// The readout area takes its vertical extent from the bar graph's plot, so the
				// number cells line up with the plotted bars rather than the axis labels.
				timeZoneAreaRect = smoothnessRatioBarGraph.GraphRect;
				timeZoneAreaRect.x = bottomRightPartRect.x;
				timeZoneAreaRect.width = bottomRightPartRect.width;
			}
		}

		if (toggleLeftGraphsVisibility) {
			var lowerLeftSubPartRect = leftPartRect;

			// When the readout area is known, the bottom-left graph reaches up to its top edge so
			// both parts end level; otherwise it takes the bottom-right part's height.
			if (toggleBottomRightGraphsVisibility && !activeBottomLeftGraph.HasToggleAutoRangeButton)
				lowerLeftSubPartRect.height = timeZoneAreaRect.y + timeZoneAreaRect.height - lowerLeftSubPartRect.y;

			else
				lowerLeftSubPartRect.height = bottomRightPartRect.height;

			if (bottomLeftGraphSelectionButton != null) {
				bottomLeftGraphSelectionButton.Frame = Calc.RectToGUI (lowerLeftSubPartRect);
				// Reserves room for the dropdown so the active graph's own label does not overlap
				// it.
				activeBottomLeftGraph.ReserveSpaceForLabel (bottomLeftGraphSelectionButton.Bounds.size);
			}

			// All bottom-left graphs get the same rect, including hidden ones.
			for (int i = 0; i < bottomLeftGraphs.Length; ++i)
				bottomLeftGraphs [i].Layout (lowerLeftSubPartRect);

			if (bottomLeftGraphSelectionButton != null) {
				Vector2x pos = new Vector2x ();

				pos.x = Mathf.Round (activeBottomLeftGraph.GraphRect.x);
				pos.y = Mathf.Round (Screen.height - (activeBottomLeftGraph.GraphRect.y + activeBottomLeftGraph.GraphRect.height));

				if (activeBottomLeftGraph.DrawBorder)
					pos += Vector2x.one;

				bottomLeftGraphSelectionButton.Position = pos;
			}

			if (!toggleBottomRightGraphsVisibility || activeBottomLeftGraph.HasToggleAutoRangeButton) {
				cumulativeScoreAreaRect = activeBottomLeftGraph.Frame;
				cumulativeScoreAreaRect.x = bottomRightPartRect.x;
				cumulativeScoreAreaRect.width = bottomRightPartRect.width;
			}
		}

		if (toggleBottomRightGraphsVisibility) {
			// The second bar-graph layout case, for when the active graph has an auto-range
			// button.
			if (toggleLeftGraphsVisibility && activeBottomLeftGraph.HasToggleAutoRangeButton) {
				var smoothnessRatioBarGraphRect = bottomRightPartRect;

				smoothnessRatioBarGraphRect.x = timeZoneNumber2BgTextureRect.x + timeZoneNumber2BgTextureRect.width + spacing;
				smoothnessRatioBarGraphRect.width = bottomRightPartRect.x + bottomRightPartRect.width - smoothnessRatioBarGraphRect.x;
				smoothnessRatioBarGraphRect.height = timeZoneAreaRect.y + timeZoneAreaRect.height - smoothnessRatioBarGraphRect.y;

				smoothnessRatioBarGraph.Layout (smoothnessRatioBarGraphRect);

				timeZoneAreaRect = smoothnessRatioBarGraph.GraphRect;
				timeZoneAreaRect.x = bottomRightPartRect.x;
				timeZoneAreaRect.width = bottomRightPartRect.width;
			}

			timeZoneNumber2BgTextureRect.y = timeZoneAreaRect.y;
			// The readout area is split into equal cells, a quarter each with HF/Other or a third
			// without; for example 240 pixels gives four 60-pixel cells. Because y grows upward
			// here, the stack from bottom to top is total time, longest time, the LF/HF or
			// coherence value, then HF/Other.
			timeZoneNumber2BgTextureRect.height = hasHFOtherRatio ? timeZoneAreaRect.height / 4 : timeZoneAreaRect.height / 3;

			timeZoneNumber1BgTextureRect = timeZoneNumber2BgTextureRect;
			timeZoneNumber1BgTextureRect.y += timeZoneNumber1BgTextureRect.height;

			LFHFRatioBgTextureRect = timeZoneNumber1BgTextureRect;
			LFHFRatioBgTextureRect.y += LFHFRatioBgTextureRect.height;

			timeZoneNumber2DescrRect = timeZoneNumber2BgTextureRect;

			// Splits each cell so that the caption and value, taken as one block, are centred
			// vertically. With a 90-pixel cell, a 15-pixel caption line and a 35-pixel number
			// line: 45 − 25 + 15 = 35, so the caption gets the lower 35 pixels, aligned to its
			// top, and the value gets the upper 55, aligned to its bottom, and the two meet at the
			// split.
			float calculatedZoneNum2LabelAndValueHeight =
				timeZoneNumber2DescrRect.y + timeZoneNumber2DescrRect.height / 2 - (numbersDescrTextStyle.lineHeight + numbersTextStyle.lineHeight) / 2 + numbersDescrTextStyle.lineHeight;

			timeZoneNumber2DescrRect.height = calculatedZoneNum2LabelAndValueHeight - timeZoneNumber2DescrRect.y;

			timeZoneNumber2Rect = timeZoneNumber2BgTextureRect;
			timeZoneNumber2Rect.y = timeZoneNumber2DescrRect.y + timeZoneNumber2DescrRect.height;
			timeZoneNumber2Rect.height -= timeZoneNumber2DescrRect.height;

			timeZoneNumber1DescrRect = timeZoneNumber2DescrRect;
			// The other cells reuse the first cell's split, shifted up by one cell height each
			// time.
			timeZoneNumber1DescrRect.y += timeZoneNumber2BgTextureRect.height;

			timeZoneNumber1Rect = timeZoneNumber2Rect;
			timeZoneNumber1Rect.y += timeZoneNumber2BgTextureRect.height;

			LFHFRatioDescrRect = timeZoneNumber1DescrRect;
			LFHFRatioDescrRect.y += timeZoneNumber2BgTextureRect.height;

			LFHFRatioRect = timeZoneNumber1Rect;
			LFHFRatioRect.y += timeZoneNumber2BgTextureRect.height;

			// The HF/Other rects are converted here because only they depend on the flag; the
			// shared rects are converted just below.
			if (hasHFOtherRatio) {
				HFOtherRatioRect = LFHFRatioRect;
				HFOtherRatioRect.y += timeZoneNumber2BgTextureRect.height;
				HFOtherRatioRect = Calc.RectToGUI (HFOtherRatioRect);

				HFOtherRatioDescrRect = LFHFRatioDescrRect;
				HFOtherRatioDescrRect.y += timeZoneNumber2BgTextureRect.height;
				HFOtherRatioDescrRect = Calc.RectToGUI (HFOtherRatioDescrRect);

				HFOtherRatioBgTextureRect = LFHFRatioBgTextureRect;
				HFOtherRatioBgTextureRect.y += HFOtherRatioBgTextureRect.height;
				HFOtherRatioBgTextureRect = Calc.RectToGUI (HFOtherRatioBgTextureRect);
			}

			timeZoneNumber1Rect = Calc.RectToGUI (timeZoneNumber1Rect);
			timeZoneNumber2Rect = Calc.RectToGUI (timeZoneNumber2Rect);
			timeZoneNumber1DescrRect = Calc.RectToGUI (timeZoneNumber1DescrRect);
			timeZoneNumber2DescrRect = Calc.RectToGUI (timeZoneNumber2DescrRect);
			LFHFRatioRect = Calc.RectToGUI (LFHFRatioRect);
			LFHFRatioDescrRect = Calc.RectToGUI (LFHFRatioDescrRect);
			timeZoneNumber1BgTextureRect = Calc.RectToGUI (timeZoneNumber1BgTextureRect);
			timeZoneNumber2BgTextureRect = Calc.RectToGUI (timeZoneNumber2BgTextureRect);
			LFHFRatioBgTextureRect = Calc.RectToGUI (LFHFRatioBgTextureRect);
		}

		var toggleBottomRightGraphsVisibilityButtonFrame = new Rect ();

		toggleBottomRightGraphsVisibilityButtonFrame.width = bottomRightPartRect.width;

		// When the left part is visible and the active bottom-left graph has an auto-range button,
		// that button's frame supplies the height and row for the bottom-right toggle so both sit
		// in one line.
		var internalButtonFrame = toggleLeftGraphsVisibility && activeBottomLeftGraph.HasToggleAutoRangeButton ? Calc.RectToGUI (activeBottomLeftGraph.ToggleAutoRangeButtonFrame) : (Rect?)null;

		if (internalButtonFrame != null) {
			toggleBottomRightGraphsVisibilityButtonFrame.height = internalButtonFrame.Value.height;
			toggleBottomRightGraphsVisibilityButton.AutoFitsByHeight = true;
		} else {
			toggleBottomRightGraphsVisibilityButtonFrame.height = TogglePagePartVisibilityButtonPercentHeight * graphContentRect.height;
			toggleBottomRightGraphsVisibilityButton.AutoFitsByHeight = false;
		}

		toggleBottomRightGraphsVisibilityButton.Frame = toggleBottomRightGraphsVisibilityButtonFrame;

		var toggleBottomRightGraphsVisibilityButtonPosition = new Vector2x ();
		toggleBottomRightGraphsVisibilityButtonPosition.x = timeZoneAreaRect.x;
		// When shown, the toggle sits one spacing above the readout area, or on the borrowed
		// button row. When hidden, its bottom edge rests on the bottom of the part, since the area
		// then equals the whole bottom-right part.
		if (toggleBottomRightGraphsVisibility) {
			if (internalButtonFrame != null)
				toggleBottomRightGraphsVisibilityButtonPosition.y = internalButtonFrame.Value.y;
			else
				toggleBottomRightGraphsVisibilityButtonPosition.y = Screen.height - (timeZoneAreaRect.y + timeZoneAreaRect.height + spacing) - toggleBottomRightGraphsVisibilityButton.Bounds.height;
		} else
			toggleBottomRightGraphsVisibilityButtonPosition.y = Screen.height - timeZoneAreaRect.y - toggleBottomRightGraphsVisibilityButton.Bounds.height;
		toggleBottomRightGraphsVisibilityButton.Position = toggleBottomRightGraphsVisibilityButtonPosition;

		// The FFT area starts at the toggle button's top edge, converted back from GUI y, and runs
		// to the top of the content.
		var lowerRightPartRect = bottomRightPartRect;
		lowerRightPartRect.y = Screen.height - toggleBottomRightGraphsVisibilityButtonPosition.y;
		lowerRightPartRect.height = graphContentRect.y + graphContentRect.height - lowerRightPartRect.y;

		Rect? internalRectForButton = null;

		// The HR graph is laid out early only when its auto-range button is needed as an anchor
		// for the left toggle. It sits one spacing above the active graph, measured from the full
		// frame when y-axis labels show and from the plot otherwise.
		if (toggleLeftGraphsVisibility && absHRGraph.HasToggleAutoRangeButton) {
			var absHRGraphRect = leftPartRect;

			if (activeBottomLeftGraph.ShowAxisLabelsY)
				absHRGraphRect.y = activeBottomLeftGraph.Frame.yMax + spacing;
			else
				absHRGraphRect.y = activeBottomLeftGraph.GraphRect.yMax + spacing;

			absHRGraphRect.height = leftPartRect.y + leftPartRect.height - absHRGraphRect.y;

			absHRGraph.Layout (absHRGraphRect);
			internalRectForButton = Calc.RectToGUI (absHRGraph.ToggleAutoRangeButtonFrame);
		}

		// Likewise the FFT graph is laid out early when it has an auto-range button, and it
		// supplies the anchor if the HR graph did not.
		if (FFTGraph.HasToggleAutoRangeButton) {
			FFTGraph.Layout (lowerRightPartRect);

			if (internalRectForButton == null)
				internalRectForButton = Calc.RectToGUI (FFTGraph.ToggleAutoRangeButtonFrame);
		}

		var toggleLeftGraphsVisibilityButtonFrame = new Rect ();

		// With an anchor, the left toggle runs from the left edge up to that button and shares its
		// height and row; without one it spans the whole content width at a fixed 4% height.
		if (internalRectForButton != null) {
			toggleLeftGraphsVisibilityButtonFrame.width = internalRectForButton.Value.x - leftPartRect.x;
			toggleLeftGraphsVisibilityButtonFrame.height = internalRectForButton.Value.height;

			toggleLeftGraphsVisibilityButton.AutoFitsByHeight = true;
		} else {
			toggleLeftGraphsVisibilityButtonFrame.width = graphContentRect.width;
			toggleLeftGraphsVisibilityButtonFrame.height = TogglePagePartVisibilityButtonPercentHeight * graphContentRect.height;

			toggleLeftGraphsVisibilityButton.AutoFitsByHeight = false;
		}

		toggleLeftGraphsVisibilityButtonFrame.x = toggleLeftGraphsVisibility ? leftPartRect.x : lowerRightPartRect.x;

		if (internalRectForButton != null)
			toggleLeftGraphsVisibilityButtonFrame.y = internalRectForButton.Value.y;
		else if (toggleLeftGraphsVisibility)
			toggleLeftGraphsVisibilityButtonFrame.y = Screen.height - (leftPartRect.y + leftPartRect.height);
		else
			toggleLeftGraphsVisibilityButtonFrame.y = Screen.height - (lowerRightPartRect.y + lowerRightPartRect.height);

		toggleLeftGraphsVisibilityButton.Frame = toggleLeftGraphsVisibilityButtonFrame;

		// Trims the FFT area so its top ends one spacing below the left toggle button.
		lowerRightPartRect.height = Screen.height - (toggleLeftGraphsVisibilityButtonFrame.y + toggleLeftGraphsVisibilityButtonFrame.height + spacing) - lowerRightPartRect.y;

		// Without an anchor button, the HR graph is laid out only now, ending one spacing below
		// the left toggle.
		if (toggleLeftGraphsVisibility && !absHRGraph.HasToggleAutoRangeButton) {
			var absHRGraphRect = leftPartRect;

			if (activeBottomLeftGraph.ShowAxisLabelsY)
				absHRGraphRect.y = activeBottomLeftGraph.Frame.yMax + spacing;
			else
				absHRGraphRect.y = activeBottomLeftGraph.GraphRect.yMax + spacing;

			absHRGraphRect.height = Screen.height - (toggleLeftGraphsVisibilityButtonFrame.y + toggleLeftGraphsVisibilityButtonFrame.height + spacing) - absHRGraphRect.y;

			absHRGraph.Layout (absHRGraphRect);
		}

		// An FFT graph without an auto-range button gets the trimmed area; one with the button
		// keeps the earlier, untrimmed layout.
		if (!FFTGraph.HasToggleAutoRangeButton)
			FFTGraph.Layout (lowerRightPartRect);
	}

	/// <summary>
	/// Processes both toggles and the dropdown first, lays the page out again if any of them
	/// changed, and only then draws the readouts, so a change is drawn with the new layout in the
	/// same pass.
	/// </summary>
	protected override void PassOnGUIPage () {
		bool pageNeedsLayout = false;

		toggleBottomRightGraphsVisibilityButton.OnGUI ();

		var toggleState = toggleBottomRightGraphsVisibilityButton.ToggleState;

		// Transition states flip the title and the bar graph's visibility once. Steady states
		// change nothing but still count toward visibility below.
		if (toggleState == ToggleButton.ToggleStateType.FromOnToOff) {
			pageNeedsLayout = true;

			toggleBottomRightGraphsVisibilityButton.Title = "Hide";

			smoothnessRatioBarGraph.Visible = true;
		} else if (toggleState == ToggleButton.ToggleStateType.FromOffToOn) {
			pageNeedsLayout = true;

			toggleBottomRightGraphsVisibilityButton.Title = "Show";

			smoothnessRatioBarGraph.Visible = false;
		}

		bool toggleBottomRightGraphsVisibility = toggleState == ToggleButton.ToggleStateType.FromOnToOff || toggleState == ToggleButton.ToggleStateType.Off;

		toggleLeftGraphsVisibilityButton.OnGUI ();

		toggleState = toggleLeftGraphsVisibilityButton.ToggleState;

		// Hiding the left part hides the HR graph, the active bottom-left graph and the dropdown
		// together; showing it restores all three.
		if (toggleState == ToggleButton.ToggleStateType.FromOnToOff) {
			pageNeedsLayout = true;

			toggleLeftGraphsVisibilityButton.Title = "Hide";

			absHRGraph.Visible = true;
			activeBottomLeftGraph.Visible = true;
			if (bottomLeftGraphSelectionButton != null)
				bottomLeftGraphSelectionButton.Visible = true;
		} else if (toggleState == ToggleButton.ToggleStateType.FromOffToOn) {
			pageNeedsLayout = true;

			toggleLeftGraphsVisibilityButton.Title = "Show";

			absHRGraph.Visible = false;
			activeBottomLeftGraph.Visible = false;
			if (bottomLeftGraphSelectionButton != null)
				bottomLeftGraphSelectionButton.Visible = false;
		}

		if (bottomLeftGraphSelectionButton != null) {
			// While the list is closed, the GUI background alpha is lowered, to 0.8 for high
			// contrast and 0.52 otherwise, and restored right after Render so no other control
			// inherits it. An open list keeps the normal background.
			var prevBackgroundColor = bottomLeftGraphSelectionButton.DropdownListVisible ? (Colorx?)null : GUI.backgroundColor;

			if (prevBackgroundColor != null) {
				var adjustedBackgroundColor = prevBackgroundColor.Value;
				adjustedBackgroundColor.a = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast ? 0.8f : 0.52f;
				GUI.backgroundColor = adjustedBackgroundColor;
			}

			var activeItem = bottomLeftGraphSelectionButton.Render ().AsActiveItem ();

			if (prevBackgroundColor != null)
				GUI.backgroundColor = prevBackgroundColor.Value;

			if (activeItem != null) {
				var newActiveBottomLeftGraph = (IGraphSite)activeItem;

				// Selecting the current graph again does nothing; a different one swaps
				// visibility, retitles the dropdown and triggers a new layout, because auto-range
				// buttons and label space differ between graphs.
				if (activeBottomLeftGraph != newActiveBottomLeftGraph) {
					activeBottomLeftGraph.Visible = false;
					activeBottomLeftGraph = newActiveBottomLeftGraph;
					activeBottomLeftGraph.Visible = true;

					bottomLeftGraphSelectionButton.Title = activeBottomLeftGraph.LabelText;

					pageNeedsLayout = true;
				}
			}
		}

		if (pageNeedsLayout)
			LayoutPage ();

		// HF/Other is drawn only when the channel exists, with a fixed caption.
		if (toggleBottomRightGraphsVisibility) {
			// Drawing / Placing texture and labels in the numbers style with ratio numbers
			GUI.DrawTexture (timeZoneNumber1BgTextureRect, numbersBackground);
			GUI.DrawTexture (timeZoneNumber2BgTextureRect, numbersBackground);
			GUI.DrawTexture (LFHFRatioBgTextureRect, numbersBackground);

			GUI.Label (timeZoneNumber1Rect, timeZoneFirstNumber, numbersTextStyle.Internal);
			GUI.Label (timeZoneNumber1DescrRect, timeZoneNumber1Descr, numbersDescrTextStyle.Internal);
			GUI.Label (timeZoneNumber2Rect, timeZoneSecondNumber, numbersTextStyle.Internal);
			GUI.Label (timeZoneNumber2DescrRect, timeZoneNumber2Descr, numbersDescrTextStyle.Internal);
			GUI.Label (LFHFRatioRect, LFHFRatio, lfhfRatioTextStyle.Internal);
			GUI.Label (LFHFRatioDescrRect, LFHFRatioDescr, numbersDescrTextStyle.Internal);

			if (hasHFOtherRatio) {
				GUI.DrawTexture (HFOtherRatioBgTextureRect, numbersBackground);
				GUI.Label (HFOtherRatioRect, HFOtherRatio, hfOtherRatioTextStyle.Internal);
				GUI.Label (HFOtherRatioDescrRect, "HF / Other", numbersDescrTextStyle.Internal);
			}
		}
	}

	/// <summary>
	/// Refreshes coherence mode every frame, then either follows playback, in review, or integrates
	/// live readings. The ratio readouts update only while the page runs and is not paused.
	/// </summary>
	public override void PassUpdate () {
		if (session != null)
			usingCoherence = IsCoherence (session, PlaybackTimer.Time);
		else
			usingCoherence = ActiveUser.instance.IsUsingCoherence ();

		LFHFRatioDescr = usingCoherence ? RawCoherenceDescr : "LF / HF";

		// While running, each frame forces a refresh at the stopwatch time, so readouts follow
		// ongoing playback; the live code below is skipped.
		if (playbackDataProvider != null) {
			if (isRunning && !IsPaused)
				OnPlaybackPositionChange (PlaybackTimer.Time, force: true);
			return;
		}
		
		if (SVClient.instance != null && SVClient.instance.IsConnected ()) {
			var measurement = SVClient.instance.FindMeasurement ("WDHRVLFP");
			var dataChannel = SVClient.instance.GenericDevice.GetDataChannel ("WDHRVLFP");

			if (genericDevice != null && dataChannel != null && measurement != null) {
				if (dataChannel.Value.IsSet) {
					if (isRunning && !isPaused) {
						// The reading is turned into a fraction of the measurement's range, with
						// one half as the neutral point that separates gaining from losing score.
						var val = measurement.Range.InverseLerp (dataChannel.Value.Get ());
						// At a fraction of 1 the score rises by one full axis span of the score
						// graph every 300 seconds; at 0 it falls at that rate; at 0.5 it stays
						// flat. For example, a fraction of 0.75 over 0.02 seconds adds span/300 ×
						// 0.02 × 0.5.
						var deltaVal = (accumulatedScoreGraph.AxisMax.y - accumulatedScoreGraph.AxisMin.y) / 300 * Time.deltaTime;

						deltaVal *= (val - 0.5f) * 2;

						accumulatedScore += deltaVal;

						// The score never drops below zero, so a long poor stretch cannot leave a
						// deficit to climb out of.
						if (accumulatedScore < 0)
							accumulatedScore = 0;

						genericDevice.SetScalarDataChannelValue ("WDACSC", accumulatedScore);

						totalTime += Time.deltaTime;

						// Zones: below 0.5 is low, from 0.5 to below 0.75 is medium, and 0.75 and
						// above is high. A reading of exactly 0.5 counts as low and also ends the
						// current run below.
						if (val < 0.5f)
							lowSmoothnessTime += Time.deltaTime;
						else if (val < 0.75f)
							middleSmoothnessTime += Time.deltaTime;
						else
							highSmoothnessTime += Time.deltaTime;

						// Bars receive each zone's share of the total elapsed time, as fractions
						// that add up to 1, for example 30, 50 and 20 seconds out of 100 give 0.3,
						// 0.5 and 0.2.
						smoothnessRatioBarGraph.SetBarValue (lowSmoothnessRatioBar, lowSmoothnessTime / totalTime);
						smoothnessRatioBarGraph.SetBarValue (mediumSmoothnessRatioBar, middleSmoothnessTime / totalTime);
						smoothnessRatioBarGraph.SetBarValue (highSmoothnessRatioBar, highSmoothnessTime / totalTime);

						// Only readings strictly above one half extend the total and the current
						// run; the longest run is raised whenever the current one passes it.
						if (val > 0.5f) {
							totalTimeAbove50Percent += Time.deltaTime;

							currentTimePeriodAbout50Percent += Time.deltaTime;

							if (currentTimePeriodAbout50Percent > lastTimePeriodAbout50Percent)
								lastTimePeriodAbout50Percent = currentTimePeriodAbout50Percent;
						} else
							currentTimePeriodAbout50Percent = 0;

						GetTimeZoneNumbers ();
					}
				}
			}

			// Runs whenever the client is connected and the page is active, even when the score
			// reading was missing this frame.
			if (isRunning && !isPaused) {
				UpdateLFHFRatio ();

				if (hasHFOtherRatio)
					UpdateHFOtherRatio ();
			}
		}
	}

	/// <summary>
	/// Refreshes the LF/HF readout, or the raw coherence readout in coherence mode. In review the
	/// value is read at the stopwatch time along with an outdated flag; live, it is the channel's
	/// current value. A missing value keeps the previous text and is treated as outdated.
	/// </summary>
	private void UpdateLFHFRatio () {
		string lfhfRatioChannel = usingCoherence ? "WDZ42" : "WDHRVLFHFRATIO";
		bool isOutdated = false;
		TeldeTix.Data.DataChannelValue lfFhfRatio = new TeldeTix.Data.DataChannelValue ();
		
		if (playbackDataProvider != null)
			lfFhfRatio = LineGraphTraining.GetScalarDataChannelValue (playbackDataProvider, lfhfRatioChannel, PlaybackTimer.Time, out isOutdated);
		else {
			var dataChannel = SVClient.instance.GenericDevice.GetDataChannel (lfhfRatioChannel);

			if (dataChannel != null)
				lfFhfRatio = dataChannel.Value;
		}

		if (lfFhfRatio.IsSet) {
			// Builds a composite format from Calc.GetPrecisionString(2) and applies it to the
			// channel value.
			string precisionString = Calc.GetPrecisionString (2);
			precisionString = "{0" + precisionString + "}";

			LFHFRatio = string.Format (precisionString, lfFhfRatio.Get ());
		} else
			isOutdated = true;

		// Outdated or missing values are drawn at half alpha and fresh ones at full, on this
		// readout's own style copy.
		var textColor = lfhfRatioTextStyle.normal.textColor;
		textColor.a = isOutdated ? 0.5f : 1.0f;
		lfhfRatioTextStyle.normal.textColor = textColor;
	}

	/// <summary>
	/// Same flow as UpdateLFHFRatio for the single HF-to-other channel, dimming its own style copy.
	/// </summary>
	private void UpdateHFOtherRatio () {
		string hfOtherRatioChannel = "HR_HF_TO_OTHER_RATIO";
		bool isOutdated = false;
		TeldeTix.Data.DataChannelValue hfOtherRatio = new TeldeTix.Data.DataChannelValue ();

		if (playbackDataProvider != null)
			hfOtherRatio = LineGraphTraining.GetScalarDataChannelValue (playbackDataProvider, hfOtherRatioChannel, PlaybackTimer.Time, out isOutdated);
		else {
			var dataChannel = SVClient.instance.GenericDevice.GetDataChannel (hfOtherRatioChannel);

			if (dataChannel != null)
				hfOtherRatio = dataChannel.Value;
		}

		if (hfOtherRatio.IsSet) {
			string precisionString = Calc.GetPrecisionString (2);
			precisionString = "{0" + precisionString + "}";

			HFOtherRatio = string.Format (precisionString, hfOtherRatio.Get ());
		} else
			isOutdated = true;

		var textColor = hfOtherRatioTextStyle.normal.textColor;
		textColor.a = isOutdated ? 0.5f : 1.0f;
		hfOtherRatioTextStyle.normal.textColor = textColor;
	}

	#region Running, Pausing, etc

	/// <summary>
	/// In review mode only the base start runs; the graphs follow the playback control instead.
	/// Live, the graphs start and, if the per-beat BVP graph exists, heartbeats are subscribed;
	/// Stop removes that subscription.
	/// </summary>
	public override bool Start (float startTime = 0f) {
		bool ok = base.Start (startTime);

		if (ok && playbackDataProvider == null) {
			absHRGraph.Run (startTime);
			FFTGraph.Run (0);
			for (int i = 0; i < bottomLeftGraphs.Length; ++i)
				(bottomLeftGraphs [i] as IRunnableGraph).Run (startTime);
			if (bvpPerBeatGraph != null)
				SVClient.instance.HeartBeatEventHandler += OnHeartBeat;
		}

		return ok;
	}

	/// <summary>
	/// Live only: clears every graph, the zoom, all accumulators and the ratio texts, then
	/// reformats the readouts to "0". In review mode it logs an error and does nothing.
	/// </summary>
	public override void Reset () {
		if (playbackDataProvider != null) {
			Debug.LogError ("Reset method not supported in session review mode");
			return;
		}

		base.Reset ();

		absHRGraph.ResetAll ();
		FFTGraph.ResetAll ();
		smoothnessRatioBarGraph.ResetAll ();
		for (int i = 0; i < bottomLeftGraphs.Length; ++i)
			bottomLeftGraphs [i].ResetAll ();

		SetBVPGraphDefaultXAxisZoomLevel ();

		totalTime = 0f;
		lowSmoothnessTime = 0f;
		middleSmoothnessTime = 0f;
		highSmoothnessTime = 0f;

		accumulatedScore = 0f;
		currentTimePeriodAbout50Percent = 0f;
		lastTimePeriodAbout50Percent = 0f;
		totalTimeAbove50Percent = 0f;

		LFHFRatio = "0.00";
		HFOtherRatio = "0.00";

		GetTimeZoneNumbers ();
	}

	/// <summary>
	/// Live only. Bottom-left graphs that are not runnable are cleared instead of stopped; the
	/// heartbeat subscription made in Start is removed.
	/// </summary>
	public override bool Stop () {
		if (playbackDataProvider != null) {
			Debug.LogError ("Stop method not supported in session review mode");
			return false;
		}
		bool ok = base.Stop ();

		if (ok) {
			absHRGraph.Stop ();
			FFTGraph.Stop ();
			smoothnessRatioBarGraph.Stop ();
			for (int i = 0; i < bottomLeftGraphs.Length; ++i)
				if (bottomLeftGraphs [i] is IRunnableGraph)
					(bottomLeftGraphs [i] as IRunnableGraph).Stop ();
				else
					bottomLeftGraphs [i].ResetAll ();
			if (bvpPerBeatGraph != null)
				SVClient.instance.HeartBeatEventHandler -= OnHeartBeat;
		}

		return ok;
	}

	public override bool Pause () {
		bool ok = base.Pause ();

		if (ok) {
			// The playback stopwatch is paused along with the page, so review readouts freeze too.
			if (playbackDataProvider != null)
				PlaybackTimer.Pause ();
			
			absHRGraph.Pause ();
			FFTGraph.Pause ();
			for (int i = 0; i < bottomLeftGraphs.Length; ++i)
				(bottomLeftGraphs [i] as IRunnableGraph).Pause ();
		}

		return ok;
	}

	public override bool Resume () {
		bool ok = base.Resume ();

		if (ok) {
			// The stopwatch resumes only if the playback control is not itself paused, so a page
			// resume cannot override a paused playback.
			if (playbackDataProvider != null) {
				if (playbackControl == null || !playbackControl.IsPlaybackPaused)
					PlaybackTimer.Resume ();
			}

			absHRGraph.Resume ();
			FFTGraph.Resume ();
			for (int i = 0; i < bottomLeftGraphs.Length; ++i)
				(bottomLeftGraphs [i] as IRunnableGraph).Resume ();
		}

		return ok;
	}

	/// <summary>
	/// Comments go only to the heart-rate graph.
	/// </summary>
	public override void AddComment (string commentText) {
		absHRGraph.AddComment (commentText);
	}

	#endregion

	public override void PassOnPostRenderPage () {
	}

	#region Destruction

	/// <summary>
	/// Unsubscribes from the playback control before destroying anything, so a late event cannot
	/// reach destroyed graphs. The graph game objects are then destroyed, including hidden
	/// bottom-left graphs.
	/// </summary>
	public override void Destroy () {
		if (playbackControl != null) {
			playbackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
			playbackControl.PauseStateChanged -= OnPlaybackPauseStateChange;
		}

		base.Destroy ();

		GameObject.Destroy (absHRGraph.gameObject);
		GameObject.Destroy(FFTGraph.gameObject);
        GameObject.Destroy(smoothnessRatioBarGraph.gameObject);
        for (int i = 0; i < bottomLeftGraphs.Length; ++i)
			GameObject.Destroy (bottomLeftGraphs [i].GameObject);
	}

	#endregion

	#region Time Zone Number Operations

	/// <summary>
	/// Turns the two run timers into whole seconds for display, dropping the fraction, for example
	/// 12.9 gives "12".
	/// </summary>
	protected void GetTimeZoneNumbers () {
		timeZoneFirstNumber = Mathf.FloorToInt (lastTimePeriodAbout50Percent).ToString ();

		timeZoneSecondNumber = Mathf.FloorToInt (totalTimeAbove50Percent).ToString ();
	}

	#endregion 

	public override bool Enabled {
		set {
			// The graphs are updated only when the value actually changes, while the base setter
			// always runs.
			if (Enabled != value) {
				absHRGraph.GUIEnabled = value;
				FFTGraph.GUIEnabled = value;
				smoothnessRatioBarGraph.GUIEnabled = value;
				for (int i = 0; i < bottomLeftGraphs.Length; ++i)
					bottomLeftGraphs [i].GUIEnabled = value;
			}
			base.Enabled = value;
		}
	}

	public override float CameraDepth {
		get { return base.CameraDepth; }
		set {
			base.CameraDepth = value;
			// Only the bottom-left graphs' cameras are updated here; graphs without a Camera
			// component are skipped.
			for (int i = 0; i < bottomLeftGraphs.Length; ++i) {
				var graphCamera = bottomLeftGraphs [i].GameObject.GetComponent<Camera> ();
				if (graphCamera != null)
					graphCamera.depth = value;
			}
		}
	}

	public override int GUIDepth {
		get { return base.GUIDepth; }
		set {
			base.GUIDepth = value;
			for (int i = 0; i < bottomLeftGraphs.Length; ++i)
				bottomLeftGraphs [i].GUIDepth = value;
		}
	}

	/// <summary>
	/// Converts the inter-beat interval in seconds to beats per minute, for example 0.8 gives 75,
	/// and labels the per-beat BVP graph only while it is running, unpaused and receiving data.
	/// </summary>
	private void OnHeartBeat (float interBeatInterval, float timeStamp, string measurementId) {
		var hr = Mathf.RoundToInt (60f / interBeatInterval);

		if (bvpPerBeatGraph != null &&
			bvpPerBeatGraph.IsRunning && !bvpPerBeatGraph.IsPaused && bvpPerBeatGraph.IsReceivingData)
			bvpPerBeatGraph.AddComment (hr.ToString (), timeStamp);
	}

	#region Supporting Session Review Mode

	/// <summary>
	/// Not readonly because DoInitialize may replace it with an extended provider.
	/// </summary>
	private TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider;
	private readonly TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl;
	private readonly SVSession session;

	private readonly GraphTrainingPageAccumulatedScore.SessionReviewDataSample[] sessionReviewData;
	private readonly TeldeTix.SessionPlayback.IndexRange[] sessionReviewDataIndexRanges;
	private readonly float[] sessionReviewTimeStamps;

	/// <summary>
	/// Remembers the scale used when the temperature graph was created; null means no temperature
	/// graph.
	/// </summary>
	private SVClient.TemperatureScale? temperatureScale;
	private TeldeTix.Biofeedback.DeviceDecorator genericDevice;
	private TeldeTix.Diagnostics.StopWatch playbackTimer;

	/// <summary>
	/// Created lazily and paused, so review time advances only after an explicit resume. Live mode
	/// reads it in the coherence check, where it stays at its initial time.
	/// </summary>
	private TeldeTix.Diagnostics.StopWatch PlaybackTimer {
		get {
			if (playbackTimer == null) {
				playbackTimer = new TeldeTix.Diagnostics.StopWatch ();
				playbackTimer.Pause ();
			}
			return playbackTimer;
		}
	}

	/// <summary>
	/// True once the user switches temperature scale, since the temperature graph type was fixed at
	/// creation.
	/// </summary>
	public override bool NeedsReload {
		get { return temperatureScale != null && temperatureScale != SVClient.instance.CurrentTemperatureScale; }
	}

	#region Events

	/// <summary>
	/// Refreshes the ratio readouts and reads the recorded sample at the stopwatch time into the
	/// zone bars and time readouts.
	/// </summary>
	private void OnPlaybackPositionChange () {
		UpdateLFHFRatio ();

		if (hasHFOtherRatio)
			UpdateHFOtherRatio ();

		bool sessionReviewDataIsOutdated;

		var sessionReviewDataSample = default (GraphTrainingPageAccumulatedScore.SessionReviewDataSample);

		var numbersTextStyle_normalTextColor = numbersTextStyle.normal.textColor;

		// When no sample can be found, the bars are flagged as errors and the time readouts dim to
		// half alpha but keep their previous numbers.
		if (!TeldeTix.SessionPlayback.Utils
				.TryGetValue (PlaybackTimer.Time, sessionReviewData, sessionReviewTimeStamps, sessionReviewDataIndexRanges,
						v => {
							return !v.isSet;
						}, out sessionReviewDataSample, out sessionReviewDataIsOutdated)) {
			smoothnessRatioBarGraph.SetBarValueIsError (lowSmoothnessRatioBar, true);
			smoothnessRatioBarGraph.SetBarValueIsError (mediumSmoothnessRatioBar, true);
			smoothnessRatioBarGraph.SetBarValueIsError (highSmoothnessRatioBar, true);

			numbersTextStyle_normalTextColor.a = 0.5f;
			numbersTextStyle.normal.textColor = numbersTextStyle_normalTextColor;

			return;
		}

		var scoreDataSample = sessionReviewDataSample;

		// Recorded zone percentages go straight to the bars, with the outdated flag passed along
		// for display.
		smoothnessRatioBarGraph.SetBarValue (lowSmoothnessRatioBar, scoreDataSample.lowSmoothnessTimePercent, sessionReviewDataIsOutdated);
		smoothnessRatioBarGraph.SetBarValue (mediumSmoothnessRatioBar, scoreDataSample.mediumSmoothnessTimePercent, sessionReviewDataIsOutdated);
		smoothnessRatioBarGraph.SetBarValue (highSmoothnessRatioBar, scoreDataSample.highSmoothnessTimePercent, sessionReviewDataIsOutdated);

		// Overwrites the live accumulators with recorded totals so GetTimeZoneNumbers formats them
		// the same way.
		totalTimeAbove50Percent = scoreDataSample.totalTimeSmooth;
		lastTimePeriodAbout50Percent = scoreDataSample.longestTimeSmooth;

		GetTimeZoneNumbers ();

		// Full alpha is restored only by a fresh sample; an outdated one stays dimmed.
		numbersTextStyle_normalTextColor.a = sessionReviewDataIsOutdated ? 0.5f : 1.0f;
		numbersTextStyle.normal.textColor = numbersTextStyle_normalTextColor;
	}

	/// <summary>
	/// Clamps the requested time into the recorded range, for example 130 with timestamps from 0 to
	/// 120 becomes 120. An empty recording is ignored.
	/// </summary>
	private void OnPlaybackPositionChange (float currentTime, bool force = false) {
		if (playbackDataProvider.TimeStamps.Count == 0)
			return;

		var playbackMinTimeStamp = playbackDataProvider.TimeStamps [0];
		if (currentTime < playbackMinTimeStamp)
			currentTime = playbackMinTimeStamp;

		var playbackMaxTimeStamp = playbackDataProvider.TimeStamps [playbackDataProvider.TimeStamps.Count - 1];
		if (currentTime > playbackMaxTimeStamp)
			currentTime = playbackMaxTimeStamp;

		// Unless forced, a position that matches the stopwatch within float tolerance skips the
		// restart and the data refresh.
		if (force || !Mathf.Approximately (currentTime, PlaybackTimer.Time)) {
			var isPaused = PlaybackTimer.IsPaused;

			// Restarting sets the stopwatch time; re-pausing afterwards keeps a seek made while
			// paused from starting playback.
			PlaybackTimer.Start (currentTime);

			if (isPaused)
				PlaybackTimer.Pause ();

			OnPlaybackPositionChange ();
		}
	}

	/// <summary>
	/// Event handler form: follows the control's position without forcing, so repeated events at
	/// the same time do nothing.
	/// </summary>
	private void OnPlaybackPositionChange (TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl) {
		OnPlaybackPositionChange (playbackControl.PlaybackPosition, force: false);
	}

	/// <summary>
	/// Paused if either the page or the playback control is paused; review-mode PassUpdate checks
	/// this before following playback.
	/// </summary>
	public bool IsPaused {
		get { return isPaused || (playbackControl != null && playbackControl.IsPlaybackPaused); }
	}

	/// <summary>
	/// Mirrors Resume: the stopwatch restarts only when neither the playback control nor the page
	/// is paused.
	/// </summary>
	private void OnPlaybackPauseStateChange (TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl) {
		if (playbackControl.IsPlaybackPaused)
			PlaybackTimer.Pause ();
		else if (!isPaused)
			PlaybackTimer.Resume ();
	}

	#endregion

	#endregion
}
