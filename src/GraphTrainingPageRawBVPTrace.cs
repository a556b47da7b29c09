/*
 * Runs a pulse-trace page that shows a heart rate graph and a raw BVP trace, plus a processed ECG
 * graph holding filtered, baseline and threshold lines when GP8 ECG applies. The parameterless
 * constructor serves live data: it detects a connected GP8 whose HR source is set to its
 * electrodes. The other constructor serves session playback and decides on GP8 from the recorded
 * channels. Both paths then run DoInitialize, which binds every graph to the live device or to the
 * playback provider. LayoutPage stacks the graphs vertically. Live mode subscribes to heart beat
 * events to label the traces with beats per minute. Review mode refuses Reset and Stop and does
 * not Run the graphs in Start.
 */
using UnityEngine;

using static LineGraphTraining;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;

[PrimaryFeedbackChannelAttribute("HRV")]
[FeedbackChannelAttribute("BVP",NeedsLoading=false)]
public class GraphTrainingPageRawBVPTrace: GraphTrainingPageBase {

	/// <summary>
	/// Fraction of the content height used both as the outer margin and as the gap between stacked
	/// graphs.
	/// </summary>
	static readonly float graphSpacingPercent=0.02f;
	protected AdvancedLineGraph absHRGraph;
	protected AdvancedLineGraph rawBVPTraceGraph;
	protected AdvancedLineGraph processedBVPGraph;
	/// <summary>
	/// When true, a third graph (processedBVPGraph) is created, laid out, driven and destroyed
	/// alongside the other two.
	/// </summary>
	private readonly bool gp8Device;
	private readonly TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider;
	private readonly TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl;
	private readonly SVSession session;

	public GraphTrainingPageRawBVPTrace () {
		gp8Device=
			SVClient.instance != null &&
			SVClient.instance.IsConnected() &&
			SVClient.instance.DeviceExists("GP8");
		if (gp8Device) {
			GP8HRSourceOptions gp8Options=new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing,false);
			// A connected GP8 counts only when its HR source option is exactly "ECG - GP8
			// Electrodes"; otherwise the page falls back to two graphs.
			if (gp8Options.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString())!="ECG - GP8 Electrodes") {
				gp8Device=false;
			}
		}
		DoInitialize();
	}

	public GraphTrainingPageRawBVPTrace (TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider,
			TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl,SVSession session):base(true) {
		this.playbackDataProvider=playbackDataProvider;
		this.playbackControl=playbackControl;
		this.session=session;
		gp8Device=WillReviewECG(playbackDataProvider,session);
		DoInitialize();
	}
	
	public static bool WillReviewECG(TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider,SVSession session) {
		// True only for a session that recorded a GP8 and that has at least one of the three
		// filtered ECG channels. It is false for a null provider or session.
		return
			playbackDataProvider!=null &&
			session!=null &&
			session.DeviceExists("GP8") &&
			(playbackDataProvider.GetScalarDataChannel("GP8ECGFILTERED") != null ||
			playbackDataProvider.GetScalarDataChannel("GP8ECGFILTERED_BASELINE") != null ||
			playbackDataProvider.GetScalarDataChannel("GP8ECGFILTERED_QRSPEAKDETECTIONTHRESHOLD") != null);
	}
	
	protected override void OnInitialize () {
		if (playbackDataProvider!=null) {
			// This is the only way we can get graphs to show data at the correct start offset into a session.
			Start(0);
			// In review mode Start only reaches base.Start, because the graphs are not Run there.
			Pause();
		}
	}
	
	private void DoInitialize () {
		if (playbackDataProvider==null) {
			// Only live mode subscribes. Destroy unsubscribes under the same condition, so each
			// subscription is paired with its removal.
			if (SVClient.instance!=null) SVClient.instance.HeartBeatEventHandler+=this.OnHeartBeat;
		}
		GameObject graphGameObject;
		GameObject container;

		// Process the GP8 data.
		if (gp8Device) {
			graphGameObject=new GameObject("GP8 Filtered ECG Trace Line Graph");
			container=GameObject.Find("/GUI Layout/Line Graphs");
			graphGameObject.transform.parent=container.transform;
			CreateCameraForTheGraph(graphGameObject);
			if (playbackDataProvider!=null) {
				processedBVPGraph=AdvancedLineGraph.Create(graphGameObject,
						playbackDataProvider,
						playbackControl,LineGraphTraining.ConfigSettings.Default);
			} else {
				processedBVPGraph=AdvancedLineGraph.Create(graphGameObject,SVClient.instance.GenericDevice);
			}
			LineGraphTraining.GraphLine.ConfigSettings ecgFilteredSettings=
					new LineGraphTraining.GraphLine.ConfigSettings() {
						Markers=LineGraphTraining.GraphLine.Markers.AllowedWith(new MarkerAttributes() {
								TransformValue=((v) => (Mathf.Round(60f/v))),
							}),
						LineWidth=3,
						LineRenderMode=GraphLineBase.RenderMode.GL,
						LineColor=new Color(0.541f,0.819f,0.933f,1f),
						DisabledLineTintColor=processedBVPGraph.DisabledGUITintColor
					};			
			processedBVPGraph.AddLine("GP8ECGFILTERED","Raw Pulse Data Not Available",ecgFilteredSettings);
			processedBVPGraph.AxisMin=new Vector2(0f,1900);
			processedBVPGraph.AxisMax=new Vector2(40f,2000f);
			processedBVPGraph.LabelText="Processed ECG";
			processedBVPGraph.DrawBorder=true;
			processedBVPGraph.AxisLabelPrecision=new Vector2(2,0);
			processedBVPGraph.ShowYAxisLabelsOnTheRight=true;
			processedBVPGraph.AutoAddsPauseMarkers=false;
			processedBVPGraph.UpdateInterval=0.01f;
			processedBVPGraph.UrgentMeasurementReadingMode=UrgentMeasurementReading.Mode.UseChannelOwnTime;
			processedBVPGraph.XAxisMinRange=5f;
			processedBVPGraph.HasYAxisControls=true;
			// We don't cache the low quality source ECG data, so currently
			// offline zoom to read data works well either for filtered or for
			// raw data. For live we say that otherwise filtered and baseline
			// filtered would get out of synch and would render differently from
			// raw data.
			processedBVPGraph.YAxisRangeMode=AxisRangeMode.Auto;
			processedBVPGraph.HasToggleAutoRangeButton=true;
			processedBVPGraph.YAxisZoomMaxLevel=0.1f;
			
			// The same settings object is edited and passed again, so the baseline and threshold
			// lines are added magenta and yellow without markers, keeping width 3 and GL
			// rendering.
			ecgFilteredSettings.LineColor=Color.magenta;
			ecgFilteredSettings.Markers=LineGraphTraining.GraphLine.Markers.NotAllowed;
			processedBVPGraph.AddLine("GP8ECGFILTERED_BASELINE","Raw Pulse Data Not Available",ecgFilteredSettings);

			ecgFilteredSettings.LineColor=Color.yellow;
			processedBVPGraph.AddLine("GP8ECGFILTERED_QRSPEAKDETECTIONTHRESHOLD","Raw Pulse Data Not Available",ecgFilteredSettings);
		}
		
		// Process BVP data. HRV MUST BE HERE BECAUSE IT MAY BE PROVIDING HR
		// WHEN GP8 IS NOT USED, IF NOT, THE GP8 WOULD BE DOING THIS.
		if (playbackDataProvider!=null) {
			// Both branches create the heart rate graph under the same container with smooth
			// measurement; only the review branch binds it to playback and allows comments.
			absHRGraph=HeartRateGraph.Create(GameObject.Find("/GUI Layout/Line Graphs"),
					"Main HR Line Graph",
					HeartRateGraph.Measurement.Smooth,
					playbackDataProvider,
					playbackControl,
					// Show correct translation for comments when measurement view is saved
					new LineGraphTraining.ConfigSettings(LineGraphTraining.ConfigSettings.Default) {
						AllowComments=true
					},
					false);
		} else {
			absHRGraph=HeartRateGraph.Create(GameObject.Find("/GUI Layout/Line Graphs"),
					"Main HR Line Graph",
					HeartRateGraph.Measurement.Smooth,
					SVClient.instance.GenericDevice,
					false);
		}
		
    	absHRGraph.AxisMin=new Vector2(0f,50f);
		absHRGraph.AxisMax=new Vector2(120,90f);
		absHRGraph.LabelText="Heart Rate";
		absHRGraph.DrawBorder=true;
		absHRGraph.AxisLabelPrecision=new Vector2(2,0);
		absHRGraph.ShowYAxisLabelsOnTheRight=true;
		absHRGraph.CommentsMinimalInterval=1f;
		absHRGraph.CommentsMinimalIntervalIsAbsolute=false;

		// Configure the raw BVP graph.
		graphGameObject=new GameObject("Raw BVP Trace Line Graph");
		container=GameObject.Find("/GUI Layout/Line Graphs");
		graphGameObject.transform.parent=container.transform;
		CreateCameraForTheGraph(graphGameObject);
		if (playbackDataProvider!=null) {
			rawBVPTraceGraph=AdvancedLineGraph.Create<BVPTraceGraph>(graphGameObject,
					playbackDataProvider,
					playbackControl,LineGraphTraining.ConfigSettings.Default);
		} else {
			rawBVPTraceGraph=AdvancedLineGraph.Create<BVPTraceGraph>(graphGameObject,SVClient.instance.GenericDevice);
		}
		LineGraphTraining.GraphLine.ConfigSettings rawBVPSettings=
				new LineGraphTraining.GraphLine.ConfigSettings() {
					LineWidth=3,
					LineRenderMode=GraphLineBase.RenderMode.GL,
					DisabledLineTintColor=rawBVPTraceGraph.DisabledGUITintColor,
					Markers=LineGraphTraining.GraphLine.Markers.AllowedWith(new MarkerAttributes() {
								TransformValue=((v) => (Mathf.Round(60f/v))),
							})
				};
		// With the introduction of signal quality feedback (to support sample
		// and hold based on signal quality), the Cygnet may be able to provide
		// the raw signal graphable in a profile other than High Pass. Even in
		// simple operation, where the data is using the legacy AGC algorithm,
		// we may still want to see the raw signal for the situations where the
		// user is trying to use HRV Swiss mode. The data channel to graph is
		// now dependent on the HR Source, if it's not specified, graph the BVP.
		if (playbackDataProvider!=null) {
			// Review older sessions recorded for Cygnet or BioSignals.
			// Newer sessions may have the data point WDRAWBVP alwayss recorded.
			// Default HR source was assumed to be the classical for these modes.
			if (session!=null && session.DeviceExists("CygnetCombiSensor")) {
				// For recorded Cygnet and BioSignals sessions, WDRAWBVP is graphed when that
				// channel was recorded, and WDBVP otherwise.
				bool useRawBVP=playbackDataProvider.GetScalarDataChannel("WDRAWBVP") != null;
				rawBVPTraceGraph.AddLine(useRawBVP ? "WDRAWBVP" : "WDBVP",
					"Raw Pulse Data Not Available",rawBVPSettings);
			} else if (session!=null && session.DeviceExists("BioSignals")) {
				bool useRawBVP=playbackDataProvider.GetScalarDataChannel("WDRAWBVP") != null;
				rawBVPTraceGraph.AddLine(useRawBVP ? "WDRAWBVP" : "WDBVP",
					"Raw Pulse Data Not Available",rawBVPSettings);
			} else {
				rawBVPTraceGraph.AddLine("WDBVP","Raw Pulse Data Not Available",rawBVPSettings);
			}
		} else {
			IDevice genericDevice=SVClient.instance.GenericDevice;
			// The getting of default values should be cleaned up but this works ok for now.
			if (genericDevice.Name=="CygnetCombiSensor") {
				CygnetCombiSensorOptions cygnetOptions=new CygnetCombiSensorOptions(SVClient.instance.mAdvancedGraphing);
				// In live mode the channel follows the device option: WDRAWBVP when the Cygnet HR
				// source is "Cygnet Beat Detection", WDBVP otherwise.
				bool useRawBVP=(cygnetOptions.GetCurrentOptionValue(
						CygnetCombiSensorOptions.Options.HRSource.ToString())=="Cygnet Beat Detection");
				rawBVPTraceGraph.AddLine(useRawBVP ? "WDRAWBVP" : "WDBVP",
					"Raw Pulse Data Not Available",rawBVPSettings);
			} else if (genericDevice.Name=="BioSignals") {
				BioSignalsOptions bioSignalsOptions=new BioSignalsOptions(SVClient.instance.mAdvancedGraphing);
				bool useRawBVP=(bioSignalsOptions.GetCurrentOptionValue(
						BioSignalsOptions.Options.HRSource.ToString())=="Legacy Beat Detection");
				rawBVPTraceGraph.AddLine(useRawBVP ? "WDRAWBVP" : "WDBVP",
					"Raw Pulse Data Not Available",rawBVPSettings);
			} else {
				rawBVPTraceGraph.AddLine("WDBVP","Raw Pulse Data Not Available",rawBVPSettings);
			}
			// In the clinical version with PPG LED power available, a control panel button is
			// added. A pending OpenPPGControlPanel request is consumed once here by opening the
			// panel and clearing the flag.
			if (SVClient.instance.IsClinicalVersion) {
				if (BioSignalsOptions.IsOptionAvailable(BioSignalsOptions.Options.PPGLEDPower.ToString())) {
					rawBVPTraceGraph.AddPushButton("BioSignals Control Panel",
						() => {ControlPanelsManager.ShowControlPanel(ControlPanelsManager.ControlPanel.BioSignals,
						true);},true);
					if (openPPGControlPanel) {
						openPPGControlPanel=false;
						ControlPanelsManager.ShowControlPanel(
							ControlPanelsManager.ControlPanel.BioSignals,true);
					}
				}
			}
		}
		if (gp8Device) {
			// The GP8 case starts the trace on the same 1900–2000 range as the processed graph;
			// other devices start at 900–1000. Both then auto-range.
			rawBVPTraceGraph.AxisMin=new Vector2(0f,1900);
			rawBVPTraceGraph.AxisMax=new Vector2(40f,2000f);
		} else {
			rawBVPTraceGraph.AxisMin=new Vector2(0f,900);
			rawBVPTraceGraph.AxisMax=new Vector2(40f,1000f);
		}
		if (gp8Device) {
			rawBVPTraceGraph.LabelText="BVP/ECG";
		} else {
			rawBVPTraceGraph.LabelText="Blood Volume Pulse";
		}
		rawBVPTraceGraph.DrawBorder=true;
		rawBVPTraceGraph.AxisLabelPrecision=new Vector2(2,0);
		rawBVPTraceGraph.ShowYAxisLabelsOnTheRight=true;
		rawBVPTraceGraph.AutoAddsPauseMarkers=false;
		
		rawBVPTraceGraph.UpdateInterval=0.01f;
		rawBVPTraceGraph.UrgentMeasurementReadingMode=
				UrgentMeasurementReading.Mode.UseChannelOwnTime;
		rawBVPTraceGraph.XAxisMinRange=5f;
		rawBVPTraceGraph.HasYAxisControls=true;
		rawBVPTraceGraph.YAxisRangeMode=AxisRangeMode.Auto;
		rawBVPTraceGraph.HasToggleAutoRangeButton=true;
		// This allows finer Y zoom than the processed graph, which is limited to 0.1.
		rawBVPTraceGraph.YAxisZoomMaxLevel=0.01f;
	}


	protected override void LayoutPage () {
		float graphSpacing=graphSpacingPercent*contentRect.height;
		contentRect.x+=graphSpacing;
		contentRect.y+=graphSpacing;
		contentRect.width-=2f*graphSpacing;
		// For a content height of 600, spacing is 12 and the inset area is 576 high. Each graph
		// then gets (576-12)/2 = 282, or (576-12)/3 = 188 with GP8.
		contentRect.height-=2f*graphSpacing;

		Rect graphRect=new Rect(contentRect);
		if (gp8Device) {
			graphRect.height=(contentRect.height-graphSpacing)/3f;
		} else {
			graphRect.height=(contentRect.height-graphSpacing)/2f;
		}
			
		absHRGraph.Layout(graphRect);
		if (absHRGraph.HasToggleAutoRangeButton) {
			Rect toggleButtonFrame=absHRGraph.ToggleAutoRangeButtonFrame;
			// With a toggle button, the next graph starts one spacing below the button frame.
			// Without GP8 the raw trace then stretches to the bottom of the inset area.
			graphRect.y=toggleButtonFrame.y+toggleButtonFrame.height+graphSpacing;
			if (!gp8Device) {
				graphRect.height=(contentRect.y+contentRect.height-graphRect.y);
			}
		} else {
			graphRect.y+=(graphRect.height+graphSpacing);
		}
		
		if (gp8Device) {
			processedBVPGraph.Layout(graphRect);
			graphRect.y+=(graphRect.height+graphSpacing);
		}
		rawBVPTraceGraph.Layout(graphRect);
	}
	
	protected override void PassOnGUIPage () {
	}
	
	public override bool Start (float startTime=0f) {
		bool success=base.Start(startTime);
		// In review mode only the base state changes here; the playback-bound graphs are not Run.
		if (success && (playbackDataProvider==null)) {
			absHRGraph.Run(startTime);
			if (gp8Device) {
				processedBVPGraph.Run(startTime);
			}
			rawBVPTraceGraph.Run(startTime);
		}
		return success;
	}
	
    public override void Reset () {
		// Review mode logs an error and leaves the graphs untouched.
		if (playbackDataProvider!=null) {
			Debug.LogError("Reset method not supported in session review mode");
			return;
		}
		base.Reset();
		absHRGraph.ResetAll();
		if (gp8Device) {
			processedBVPGraph.ResetAll();
		}
		rawBVPTraceGraph.ResetAll();
	}

    public override bool Stop () {
		if (playbackDataProvider!=null) {
			Debug.LogError("Stop method not supported in session review mode");
			// Returns false in review mode, so callers see the stop as failed.
			return false;
		}
		bool success=base.Stop();
		if (success) {
			absHRGraph.Stop();
			if (gp8Device) {
				processedBVPGraph.Stop();
			}
			rawBVPTraceGraph.Stop();
		}
		return success;
	}
	
    public override bool Pause () {
		bool success=base.Pause();
		if (success) {
			absHRGraph.Pause();
			if (gp8Device) {
				processedBVPGraph.Pause();
			}
			rawBVPTraceGraph.Pause();
		}
		return success;
	}
	
    public override bool Resume () {
		bool success=base.Resume();
		if (success) {
			absHRGraph.Resume();
			if (gp8Device) {
				processedBVPGraph.Resume();
			}		
			rawBVPTraceGraph.Resume();
		}
		return success;
	}

	public override void AddComment(string commentText) {
		absHRGraph.AddComment(commentText,-1f);
	}
	
	public override void PassOnPostRenderPage () {
	}
	
	public override void Destroy () {
		base.Destroy();
		// Hides the panel under the same option check that added its button, even on pages built
		// for review.
		if (BioSignalsOptions.IsOptionAvailable(BioSignalsOptions.Options.PPGLEDPower.ToString())) {
			ControlPanelsManager.HideControlPanel(ControlPanelsManager.ControlPanel.BioSignals);
		}
		UnityEngine.GameObject.Destroy(this.absHRGraph.gameObject);
		if (gp8Device) {
			UnityEngine.GameObject.Destroy(this.processedBVPGraph.gameObject);
		}
		UnityEngine.GameObject.Destroy(this.rawBVPTraceGraph.gameObject);
		if (playbackDataProvider==null) {
			if (SVClient.instance!=null) SVClient.instance.HeartBeatEventHandler-=this.OnHeartBeat;
		}
	}
	
	public override bool Enabled {
		set {
			if (this.Enabled != value) {
				absHRGraph.GUIEnabled=value;
				if (gp8Device) {
					processedBVPGraph.GUIEnabled=value;
				}
				rawBVPTraceGraph.GUIEnabled=value;
			}
			base.Enabled=value;
		}
	}
	
	// MOST CYGNET METHODOLOGIES USE PROVIDED HR, NOT HEART BEAT EVENT
	protected void OnHeartBeat(float interBeatInterval,float timeStamp,string measurementId) {
		// For an inter-beat interval of 0.75 s, heartRate is 80.
		int heartRate=Mathf.RoundToInt(60.0f/interBeatInterval);
		// Labels appear only while running, not paused, and while the raw trace is receiving data.
		// GP8ECGFILTERED beats go to the processed graph when it exists, and all other beats go to
		// the raw trace.
		if (isRunning && !isPaused && rawBVPTraceGraph.IsReceivingData) {
			if ("GP8ECGFILTERED" != measurementId) {
				rawBVPTraceGraph.AddComment(heartRate.ToString(),timeStamp);
			} else {
				if (gp8Device) {
					processedBVPGraph.AddComment(heartRate.ToString(),timeStamp);
				}
			}
		}
	}
	
	/// <summary>
	/// Static, so a request made before the page exists carries over to the next live DoInitialize.
	/// </summary>
	static private bool openPPGControlPanel=false;
	/// <summary>
	/// Sets the pending panel request, selects this page as the start page and opens graph
	/// training.
	/// </summary>
	static public void OpenPPGControlPanel() {
		openPPGControlPanel=true;
		GraphTrainingLayout.startPage=GraphTrainingLayout.PageEnum.PageRawBVPTrace;
		Nav.instance.OpenSection(Nav.Section.GraphTraining);
	}
}
