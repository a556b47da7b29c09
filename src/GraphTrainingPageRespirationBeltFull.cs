/*
 * Defines four sealed page variants that each pass one fixed Setting to
 * GraphTrainingPageRelativeChange, and a page that shows respiration, an HRV spectrum, raw
 * ECG/BVP, temperature and SCL graphs together. That page runs in live mode, fed through
 * SVClient.instance and an optional generic device, or in review mode, driven by a playback data
 * provider and control for a recorded session. DoInitialize builds every graph at construction; in
 * live mode it also subscribes to heartbeat and marker events that annotate the respiration graph,
 * and Destroy unsubscribes. Lifecycle calls go to the base class first and then to each graph that
 * exists, though Stop and Reset refuse to run in review mode. A belt calibration and a sensor hint
 * are static, so all instances share them.
 */
using UnityEngine;
using System;
using TeldeTix;
using TeldeTix.SessionPlayback;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Collections;
using Activation = TeldeTix.Activation;

[ArbitraryFeedback]
public sealed class GraphTrainingPageFullMonitoringRelativeChange : GraphTrainingPageRelativeChange
{
	public GraphTrainingPageFullMonitoringRelativeChange() : base(Setting.DefaultRelativeChange)
	{
	}

	public GraphTrainingPageFullMonitoringRelativeChange(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base(Setting.DefaultRelativeChange, playbackDataProvider, playbackControl, session)
	{
	}
}

[ArbitraryFeedback]
public sealed class GraphTrainingPageFullMonitoringAbsoluteValues : GraphTrainingPageRelativeChange
{
	public GraphTrainingPageFullMonitoringAbsoluteValues() : base(Setting.AbsoluteValues)
	{
	}

	/// <summary>
	/// Like the AbsoluteChange variant and unlike the other two, this constructor wraps the
	/// provider with ExtendSessionPlaybackDataProvider before the base class receives it.
	/// </summary>
	public GraphTrainingPageFullMonitoringAbsoluteValues(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base(Setting.AbsoluteValues, GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session), playbackControl, session)
	{
	}
}

[ArbitraryFeedback]
public sealed class GraphTrainingPageFullMonitoringAutomaticRanging : GraphTrainingPageRelativeChange
{
	public GraphTrainingPageFullMonitoringAutomaticRanging() : base(Setting.AutomaticRanging)
	{
	}

	public GraphTrainingPageFullMonitoringAutomaticRanging(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base(Setting.AutomaticRanging, playbackDataProvider, playbackControl, session)
	{
	}
}

[ArbitraryFeedback]
public sealed class GraphTrainingPageFullMonitoringAbsoluteChange : GraphTrainingPageRelativeChange
{
	public GraphTrainingPageFullMonitoringAbsoluteChange() : base(Setting.AbsoluteChange)
	{
	}

	public GraphTrainingPageFullMonitoringAbsoluteChange(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base(Setting.AbsoluteChange, GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session), playbackControl, session)
	{
	}
}

/// <summary>
/// Optional graphs (ECG/BVP, temperature, SCL) are null when not built, so every method that
/// touches them checks for null first.
/// </summary>
[PrimaryFeedbackChannel("HRV")]
public class GraphTrainingPageRespirationBeltFull : GraphTrainingPageBase
{
	private MultiLineGraph respirationGraph;
	private HRWelchPeriodogramGraph HRVFFTGraph;
	private MultiLineGraph rawECGBVPGraph;
	private MultiLineGraph temperatureGraph;
	private MultiLineGraph SCLGraph;
	/// <summary>
	/// Together with addHeartBeatInterval, this limits heart-rate comments to one per 5 units of
	/// the heartbeat timestamps.
	/// </summary>
	float lastAddedHeartBeatTime;
	float addHeartBeatInterval = 5;
	/// <summary>
	/// Persisted in PlayerPrefs under the concrete type's full name plus ".ShowBreathTimes".
	/// </summary>
	bool showBreathTimes = false;
	/// <summary>
	/// A non-null value means review mode; it is readonly and set only by the playback constructor,
	/// so the mode never changes for an instance.
	/// </summary>
	private readonly ISessionPlaybackDataProvider playbackDataProvider;
	private readonly ISessionPlaybackControl playbackControl;
	private readonly SVSession session;
	/// <summary>
	/// Set only when the setup object implements IGraphTrainingPageSetupWithGenericDevice;
	/// otherwise it stays null and is passed on as null to the graph and config factories.
	/// </summary>
	private readonly IDevice genericDevice;

	public GraphTrainingPageRespirationBeltFull(object setup)
	{
		if (setup is IGraphTrainingPageSetupWithGenericDevice)
		{
			genericDevice = (setup as IGraphTrainingPageSetupWithGenericDevice).GenericDevice;
		}

		DoInitialize();
	}

	public GraphTrainingPageRespirationBeltFull(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base(true)
	{
		// The provider is wrapped and stored, along with session, before DoInitialize runs,
		// because every graph and config built there reads these fields.
		this.playbackDataProvider = GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session);
		this.playbackControl = playbackControl;
		this.session = session;

		DoInitialize();
	}

	/// <summary>
	/// In review mode this leaves the page started and then paused; Start does not run graphs when
	/// a provider exists, so the graphs only see Pause here.
	/// </summary>
	protected override void OnInitialize()
	{
		if (playbackDataProvider != null)
		{
			Start();
			Pause();
		}
	}

	private void DoInitialize()
	{
		// Decides whether the breath-times toggle is added and whether the live ECG/BVP and SCL
		// graphs are kept even when they cannot run.
		var hasRealBreathPacer = false;

		// Any stored value above zero counts as on; a missing key reads as 0, which means off.
		showBreathTimes = PlayerPrefs.GetInt(GetType().FullName + ".ShowBreathTimes", 0) > 0;

		if (playbackDataProvider == null && SVClient.instance != null)
		{
			hasRealBreathPacer = SVClient.instance.FeedbackClassAvailable("Respiration");

			// The hint is static, so the null check lets only the first instance acquire it; later
			// instances reuse it until Destroy releases it.
			if (hasRealBreathPacer && secondaryRespirationBeltWantedHint == null)
			{
				var gp8Device = SVClient.instance.FindDevice("GP8");
				if (gp8Device != null)
				{
					secondaryRespirationBeltWantedHint = gp8Device.Sensor[(DeviceTargetSensorType)DeviceSensorType.RespirationSecondary].Channel[FeedbackChannelNumber.OneBased(1)]
						.AcquireHint(DeviceSensorHint.SensorWanted);
				}
			}

			// Removed again in Destroy under the same live-mode condition.
			SVClient.instance.HeartBeatEventHandler += OnHeartBeat;
			SVClient.instance.MarkerAdd += OnMarkerAdd;

			// Calibration is offered only when a BioSignals device exists and respiration feedback
			// is available; the static instance outlives any single page.
			if (SVClient.instance.DeviceExists("BioSignals"))
			{
				if (hasRealBreathPacer && beltCalibration == null)
				{
					beltCalibration = new RespirationBeltCalibration();
				}
			}
		}

		var availableSensorTypes = AvailableLiveSensorTypes.Collect(SVClient.instance);

		MultiLineGraph.ConfigSettings respirationGraphConfig = playbackDataProvider != null
			? MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.RespirationFullPrimary, playbackDataProvider, session).Value
			: MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.RespirationFullPrimary, genericDevice).Value;
		if (playbackDataProvider != null)
		{
			// In review mode, lines that may not be reviewed are dropped from the config before
			// the graph is created.
			MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref respirationGraphConfig, playbackDataProvider, availableSensorTypes);
		}
		respirationGraphConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
		respirationGraphConfig.XAxisLength = 90;
		respirationGraphConfig.AllowComments = true;

		respirationGraph = playbackDataProvider != null
			? MultiLineGraph.Create(playbackDataProvider, playbackControl, respirationGraphConfig)
			: MultiLineGraph.Create(genericDevice, respirationGraphConfig);
		if (playbackDataProvider != null)
		{
			// Review mode ignores the client and decides breath-pacer support by whether the
			// recorded config kept a REALBREATHPACER line.
			hasRealBreathPacer = respirationGraph.HasGraphLine("REALBREATHPACER");
		}
		respirationGraph.AutoAddsPauseMarkers = false;
		respirationGraph.CommentLineColor = new Color(1.0f, 0.5f, 0, 1);
		// Applies the saved preference before the toggle exists, so the initial marker state
		// matches the toggle's initial state.
		respirationGraph.SetMarkersForMeasurementShown("REALBREATHPACER", showBreathTimes);

		if (beltCalibration != null)
		{
			respirationGraph.AddPushButton("Calibrate respiration belt", () => beltCalibration.Start(), false);
		}

		if (hasRealBreathPacer)
		{
			// The callback always updates the graph, but writes and saves the preference only when
			// the value actually changed.
			respirationGraph.AddToggleButton("Show breath times", (isOn) =>
			{
				respirationGraph.SetMarkersForMeasurementShown("REALBREATHPACER", isOn);

				if (showBreathTimes != isOn)
				{
					showBreathTimes = isOn;
					PlayerPrefs.SetInt(GetType().FullName + ".ShowBreathTimes", showBreathTimes ? 1 : 0);
					PlayerPrefs.Save();
				}
			}, showBreathTimes);
		}

		var HRVFFTGraphGO = new GameObject("FFT Spectral Graph");
		// The scene must contain /GUI Layout/Line Graphs, because the result of Find is used
		// without a check.
		var lineGraphHolderGO = GameObject.Find("/GUI Layout/Line Graphs");
		HRVFFTGraphGO.transform.parent = lineGraphHolderGO.transform;
		CreateCameraForTheGraph(HRVFFTGraphGO);

		HRVFFTGraph = playbackDataProvider != null 
			? HRWelchPeriodogramGraph.Create(HRVFFTGraphGO, playbackDataProvider, playbackControl)
			: HRWelchPeriodogramGraph.Create(HRVFFTGraphGO, genericDevice);

		HRVFFTGraph.FixedBarCount = 30;
		HRVFFTGraph.HasToggleAutoRangeButton = true;
		HRVFFTGraph.ShowAxisLabelsX = true;

		MultiLineGraph.ConfigSettings rawECGBVPGraphConfig = playbackDataProvider != null
			? MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BVPSecondary, playbackDataProvider, session).Value
			: MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BVPSecondary, genericDevice).Value;
		// A 20-unit window, and the ranged zoom keeps its minimum range at that same 20, unlike
		// the 90-unit windows of the other graphs.
		rawECGBVPGraphConfig.XAxisLength = 20;
		rawECGBVPGraphConfig.XAxisZoomControlIsRanged = true;
		rawECGBVPGraphConfig.XAxisMinRange = 20;

		// No markers are allowed on the raw ECG/BVP lines
		for (int i = 0; i < rawECGBVPGraphConfig.Lines.Length; i++)
		{
			rawECGBVPGraphConfig.Lines[i].Markers = LineGraphTraining.GraphLine.Markers.NotAllowed;
		}

		if (playbackDataProvider != null)
		{
			MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref rawECGBVPGraphConfig, playbackDataProvider, availableSensorTypes);

			// In review mode the graph is built only if lines remain after filtering, and it is
			// discarded if it cannot run.
			if (rawECGBVPGraphConfig.Lines.Length > 0)
			{
				rawECGBVPGraph = MultiLineGraph.Create(playbackDataProvider, playbackControl, rawECGBVPGraphConfig);

				if (!rawECGBVPGraph.CanRun)
				{
					UnityEngine.Object.Destroy(rawECGBVPGraph.gameObject);
					rawECGBVPGraph = null;
				}
			}
		}
		else
		{
			rawECGBVPGraph = MultiLineGraph.Create(genericDevice, rawECGBVPGraphConfig);

			if (!hasRealBreathPacer && !rawECGBVPGraph.CanRun)
			{ // Only remove if we don't need it for FFT
				UnityEngine.Object.Destroy(rawECGBVPGraph.gameObject);
				rawECGBVPGraph = null;
			}
		}

		// Fixed axes: x from 0 to 20, y from 1900 to 2000.
		if (rawECGBVPGraph != null)
		{
			rawECGBVPGraph.AxisMin = new Vector2(0.0f, 1900.0f);
			rawECGBVPGraph.AxisMax = new Vector2(20, 2000.0f);
			rawECGBVPGraph.LabelText = "BVP/ECG";
		}

		// The temperature config is chosen only by the client's scale and is not tied to the
		// playback provider or the generic device.
		var temperatureGraphConfig = MultiUserGraphConfig.Get(SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary).Value;
		temperatureGraphConfig.XAxisLength = 90;

		if (playbackDataProvider != null)
		{
			MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref temperatureGraphConfig, playbackDataProvider, availableSensorTypes);

			if (temperatureGraphConfig.Lines.Length > 0)
			{
				temperatureGraph = MultiLineGraph.Create(playbackDataProvider, playbackControl, temperatureGraphConfig);

				if (!temperatureGraph.CanRun)
				{
					UnityEngine.Object.Destroy(temperatureGraph.gameObject);
					temperatureGraph = null;
				}
			}
		}
		else
		{
			temperatureGraph = MultiLineGraph.Create(genericDevice, temperatureGraphConfig);

			if (!temperatureGraph.CanRun)
			{
				UnityEngine.Object.Destroy(temperatureGraph.gameObject);
				temperatureGraph = null;
			}
		}

		// The scale is recorded only when a temperature graph exists; NeedsReload compares against
		// it later.
		this.temperatureScale = temperatureGraph != null ? SVClient.instance.CurrentTemperatureScale : (SVClient.TemperatureScale?)null;

		var SCLGraphConfig = playbackDataProvider != null
			? MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLSecondary, playbackDataProvider, session).Value
			: MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLSecondary, genericDevice).Value;
		SCLGraphConfig.XAxisLength = 90;

		if (playbackDataProvider != null)
		{
			MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref SCLGraphConfig, playbackDataProvider, availableSensorTypes);

			if (SCLGraphConfig.Lines.Length > 0)
			{
				SCLGraph = MultiLineGraph.Create(playbackDataProvider, playbackControl, SCLGraphConfig);

				if (!SCLGraph.CanRun)
				{
					UnityEngine.Object.Destroy(SCLGraph.gameObject);
					SCLGraph = null;
				}
			}
		}
		else
		{
			SCLGraph = MultiLineGraph.Create(genericDevice, SCLGraphConfig);

			// As with ECG/BVP, a live SCL graph that cannot run is still kept when a breath pacer
			// is available.
			if (!hasRealBreathPacer && !SCLGraph.CanRun)
			{
				UnityEngine.Object.Destroy(SCLGraph.gameObject);
				SCLGraph = null;
			}
		}
	}

	/// <summary>
	/// Example with a 1000-high content rect: gridSize is 15, the inset rect is 970 high, and with
	/// any top-left graph the respiration graph gets the bottom 339.5 (otherwise 504.4).
	/// </summary>
	protected override void LayoutPage()
	{
		var rect = contentRect;
		var gridSize = 0.015f * rect.height;
		rect.x += gridSize;
		rect.y += gridSize;
		rect.width -= 2 * gridSize;
		rect.height -= 2 * gridSize;

		int rightGraphCount = 0;
		if (temperatureGraph != null)
		{
			++rightGraphCount;
		}

		if (rawECGBVPGraph != null)
		{
			++rightGraphCount;
		}

		var respirationRect = rect;
		respirationRect.height = rightGraphCount > 0 ? rect.height * 0.35f : rect.height * 0.52f;
		respirationRect.y = rect.yMax - respirationRect.height;
		respirationGraph.Layout(respirationRect);

		respirationRect.y = rect.y;
		// The remaining upper band is 970 − 339.5 − 15 = 615.5 high; when ECG/BVP or temperature
		// exists, HRV takes its lower half, (615.5 − 15) / 2 = 300.25.
		respirationRect.height = rect.height - respirationRect.height - gridSize;
		var HRVRect = new Rect(respirationRect);

		if (rawECGBVPGraph != null || temperatureGraph != null)
		{
			HRVRect.height = (respirationRect.height - gridSize) * 0.5f;
		}

		var oldX = HRVRect.x;
		// Aligns the spectrum's left edge with the respiration plot area rather than with the
		// outer rect.
		HRVRect.x = respirationGraph.GraphRect.x;
		HRVRect.width = rect.width - (HRVRect.x - oldX);
		if (SCLGraph != null)
		{
			// SCL reserves a third of the full width at the right of the upper band.
			HRVRect.width = HRVRect.width - rect.width / 3;
		}
		HRVRect.y = respirationRect.yMax - HRVRect.height;
		HRVFFTGraph.Layout(HRVRect);

		if (rightGraphCount > 0)
		{
			var rightRect = new Rect(HRVRect);
			rightRect.x = rect.x;
			rightRect.y = rect.y;
			// The ECG/BVP and temperature graphs sit at the top, spanning rect.x to HRV's right
			// edge and split evenly with gaps; a 600-wide span with two graphs and a 15 gap gives
			// 292.5 each.
			rightRect.width = (HRVRect.xMax - rect.x - (rightGraphCount - 1) * gridSize) / rightGraphCount;
			if (rawECGBVPGraph != null)
			{
				rawECGBVPGraph.Layout(rightRect);

				rightRect.x = rightRect.x + rightRect.width + gridSize;
			}
			if (temperatureGraph != null)
			{
				temperatureGraph.Layout(rightRect);

				rightRect.x = rightRect.x + rightRect.width + gridSize;
			}
		}

		if (SCLGraph != null)
		{
			// SCL fills the whole height of the upper band, to the right of HRV.
			var SCLRect = new Rect(respirationRect);

			SCLRect.x = HRVRect.xMax + gridSize;
			SCLRect.width = rect.xMax - SCLRect.x;

			SCLGraph.Layout(SCLRect);
		}
	}

	/// <summary>
	/// Static and shared by all instances; released by Destroy unless DestroyBeforeReCreate shields
	/// it.
	/// </summary>
	static private IDeviceSensorHint secondaryRespirationBeltWantedHint;

	static private RespirationBeltCalibration beltCalibration = null;

	protected override void PassOnGUIPage()
	{
		if (beltCalibration != null)
		{
			beltCalibration.PassOnGUI();
		}
	}

	public override void PassUpdate()
	{
	}

	/// <summary>
	/// The base class must succeed first; the graphs are run only in live mode.
	/// </summary>
	public override bool Start(float startTime = 0)
	{
		var ok = base.Start(startTime);

		if (ok && playbackDataProvider == null)
		{
			respirationGraph.Run(startTime);
			HRVFFTGraph.Run(startTime);

			if (rawECGBVPGraph != null)
			{
				rawECGBVPGraph.Run(startTime);
			}
			if (temperatureGraph != null)
			{
				temperatureGraph.Run(startTime);
			}
			if (SCLGraph != null)
			{
				SCLGraph.Run(startTime);
			}
		}

		return ok;
	}
	/// <summary>
	/// Logs an error and does nothing in review mode.
	/// </summary>
	public override void Reset()
	{
		if (playbackDataProvider != null)
		{
			Debug.LogError("Reset method not supported in session review mode");
			return;
		}

		base.Reset();

		respirationGraph.ResetAll();
		HRVFFTGraph.ResetAll();

		if (rawECGBVPGraph != null)
		{
			rawECGBVPGraph.ResetAll();
		}
		if (temperatureGraph != null)
		{
			temperatureGraph.ResetAll();
		}
		if (SCLGraph != null)
		{
			SCLGraph.ResetAll();
		}
	}

	/// <summary>
	/// Returns false without touching the base class or the graphs in review mode.
	/// </summary>
	public override bool Stop()
	{
		if (playbackDataProvider != null)
		{
			Debug.LogError("Stop method not supported in session review mode");
			return false;
		}

		var ok = base.Stop();

		if (ok)
		{
			respirationGraph.Stop();
			HRVFFTGraph.Stop();
			if (rawECGBVPGraph != null)
			{
				rawECGBVPGraph.Stop();
			}
			if (temperatureGraph != null)
			{
				temperatureGraph.Stop();
			}
			if (SCLGraph != null)
			{
				SCLGraph.Stop();
			}
		}

		return ok;
	}

	/// <summary>
	/// Unlike Stop, this works in both modes, and the graphs pause only if the base pause succeeds.
	/// </summary>
	public override bool Pause()
	{
		var ok = base.Pause();

		if (ok)
		{
			respirationGraph.Pause();
			HRVFFTGraph.Pause();
			if (rawECGBVPGraph != null)
			{
				rawECGBVPGraph.Pause();
			}
			if (temperatureGraph != null)
			{
				temperatureGraph.Pause();
			}
			if (SCLGraph != null)
			{
				SCLGraph.Pause();
			}
		}

		return ok;
	}

	public override bool Resume()
	{
		var ok = base.Resume();

		if (ok)
		{
			respirationGraph.Resume();
			HRVFFTGraph.Resume();
			if (rawECGBVPGraph != null)
			{
				rawECGBVPGraph.Resume();
			}
			if (temperatureGraph != null)
			{
				temperatureGraph.Resume();
			}
			if (SCLGraph != null)
			{
				SCLGraph.Resume();
			}
		}

		return ok;
	}

	public override void AddComment(string commentText)
	{
		respirationGraph.AddComment(commentText);
	}

	public override void PassOnPostRenderPage()
	{
	}

	/// <summary>
	/// Because the calibration and hint are static, destroying any instance stops and releases them
	/// for every other instance.
	/// </summary>
	public override void Destroy()
	{
		if (beltCalibration != null)
		{
			beltCalibration.Stop();
			beltCalibration = null;
		}

		if (secondaryRespirationBeltWantedHint != null)
		{
			secondaryRespirationBeltWantedHint.Release();
			secondaryRespirationBeltWantedHint = null;
		}

		base.Destroy();
		UnityEngine.Object.Destroy(respirationGraph.gameObject);
		UnityEngine.Object.Destroy(HRVFFTGraph.gameObject);
		if (rawECGBVPGraph != null)
		{
			UnityEngine.Object.Destroy(rawECGBVPGraph.gameObject);
		}
		if (temperatureGraph != null)
		{
			UnityEngine.Object.Destroy(temperatureGraph.gameObject);
		}
		if (SCLGraph != null)
		{
			UnityEngine.Object.Destroy(SCLGraph.gameObject);
		}

		if (playbackDataProvider == null && SVClient.instance != null)
		{
			SVClient.instance.HeartBeatEventHandler -= OnHeartBeat;
			SVClient.instance.MarkerAdd -= OnMarkerAdd;
		}
	}

	public override void DestroyBeforeReCreate()
	{
		// Hack: We need to preserve our helper static fields when they
		// are about to be set to null.

		var tempbeltCalibration = beltCalibration;
		var tempsecondaryRespirationBeltWantedHint = secondaryRespirationBeltWantedHint;

		// With the statics set to null, Destroy's null checks skip Stop and Release; the finally
		// block restores them even if Destroy throws.
		beltCalibration = null;
		secondaryRespirationBeltWantedHint = null;

		try
		{
			Destroy();
		}
		finally
		{
			beltCalibration = tempbeltCalibration;
			secondaryRespirationBeltWantedHint = tempsecondaryRespirationBeltWantedHint;
		}
	}

	public override bool Enabled
	{
		set
		{
			// GUIEnabled changes on the graphs only when the value differs, while the base
			// property is always assigned.
			if (Enabled != value)
			{
				respirationGraph.GUIEnabled = value;
				HRVFFTGraph.GUIEnabled = value;
				if (rawECGBVPGraph != null)
				{
					rawECGBVPGraph.GUIEnabled = value;
				}
				if (temperatureGraph != null)
				{
					temperatureGraph.GUIEnabled = value;
				}
				if (SCLGraph != null)
				{
					SCLGraph.GUIEnabled = value;
				}
			}
			base.Enabled = value;
		}
	}

	protected void OnHeartBeat(float interBeatInterval, float timeStamp, string measurementId)
	{
		// Converts the inter-beat interval to beats per minute, e.g. 0.8 gives 60 / 0.8 = 75.
		int heartRate = Mathf.RoundToInt(60 / interBeatInterval);

		if (isRunning && !isPaused && respirationGraph.IsReceivingData)
		{
			// Example: comments at timestamps 10 and 15, while a beat at 13 is skipped because
			// only 3 units have passed.
			if (timeStamp - lastAddedHeartBeatTime >= addHeartBeatInterval)
			{
				respirationGraph.AddComment(heartRate.ToString());

				lastAddedHeartBeatTime = timeStamp;
			}
		}
		else
		{
			// While stopped, paused or not receiving data, the reference time keeps moving, so the
			// first comment after resuming waits a full interval.
			lastAddedHeartBeatTime = timeStamp;
		}
	}

	private void OnMarkerAdd(float timeStamp, float value, string measurementId)
	{
		// Only breath-pacer markers are drawn, and only while the page runs unpaused and the graph
		// is receiving data.
		if (isRunning && !isPaused && respirationGraph.IsReceivingData && measurementId == "REALBREATHPACER")
		{
			// The value is shown with one decimal place through the "0.0" format.
			respirationGraph.AddMarker(new LineGraphTraining.Marker
			{
				MeasurementId = measurementId,
				Text = string.Format("{0:0.0}", Calc.RoundTenths(value)),
				TimeStamp = timeStamp,
				LineColor = Color.yellow
			});
		}
	}

	public override void FilterOutMeasurementsOfInterest(TeldeTix.Collections.IFilterableDictionary<string, Measurement> measurements)
	{
		// Empties the dictionary, so this page reports no measurements of interest.
		measurements.Clear();
	}

	public override bool NeedsReload
	{
		// True only when a temperature graph was built and the client's scale has changed since,
		// which makes the config chosen during initialization outdated.
		get { return temperatureScale != null && temperatureScale.Value != SVClient.instance.CurrentTemperatureScale; }
	}

	SVClient.TemperatureScale? temperatureScale;
}
