/*
 * Draws a breath-pacer line graph with a fixed Y range and hidden Y labels and Y-axis controls.
 * After awake it adds a light blue pacer line and stores its index. It then tries to add a second,
 * yellow line, which needs a connected server client that reports a matching device or feedback
 * class, plus a server property. That attempt runs once after awake and again on the first GUI
 * pass while running, after which it is not retried.
 */
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionPlayback;
using UnityEngine;

public class PacerGraph : AdvancedLineGraph
{
	/// <summary>
	/// Stays -1 until OnAfterAwake adds the pacer line; while negative, HeartRateGraphLine returns
	/// null.
	/// </summary>
	protected int heartRateGraphLineIndex = -1;
	/// <summary>
	/// Cleared when the second line is added, or after the first GUI pass while running whatever
	/// the outcome, so the check runs at most twice.
	/// </summary>
	private bool addRealBreathPacerLine = true;

	public static PacerGraph Create(GameObject go, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, LineGraphTraining.ConfigSettings config)
	{
		return AdvancedLineGraph.Create<PacerGraph>(go, playbackDataProvider, playbackControl, config);
	}

	public static PacerGraph Create(GameObject go, IDevice device)
	{
		return AdvancedLineGraph.Create<PacerGraph>(go, device);
	}

	protected override void OnAwake()
	{
		base.OnAwake();
		AxisLabelPrecision = new Vector2(2f, 1f);
		ShowAxisLabelsY = false;
		HasToggleAutoRangeButton = false;
		YAxisRangeMode = LineGraphTraining.AxisRangeMode.Fixed;
		HasYAxisControls = false;
		AxisMin = new Vector2(0f, -0.15f);
		AxisMax = new Vector2(60f, 1.25f);
	}

	protected override void OnAfterAwake()
	{
		base.OnAfterAwake();
		LineGraphTraining.GraphLine.ConfigSettings lineConfig = new LineGraphTraining.GraphLine.ConfigSettings
		{
			LineWidth = 3,
			DisabledLineTintColor = DisabledGUITintColor,
			LineColor = new Color(0.553f, 0.843f, 0.961f)
		};
		// The legend swatch reuses the line color at half alpha.
		Color legendColor = lineConfig.LineColor;
		legendColor.a = 0.5f;
		lineConfig.LegendColor = legendColor;
		inactiveControlBkColor = new Color(1f, 1f, 1f, 0.3f);
		LineGraphTraining.CustomGraphLine pacerLine = DoAddLine("BREATHPACER", "", lineConfig);
		// HeartRateGraphLine reads graphLines at this index, so it returns this BREATHPACER line.
		heartRateGraphLineIndex = pacerLine.Index;
		// If the conditions fail here, OnLineGraphGUI gives it one more try once IsRunning is
		// true.
		TryAddRealBreathPacerLine();
	}

	protected override void OnLineGraphGUI()
	{
		if (IsRunning && addRealBreathPacerLine)
		{
			TryAddRealBreathPacerLine();
			// Cleared even when TryAddRealBreathPacerLine added nothing, so later frames skip the
			// server queries.
			addRealBreathPacerLine = false;
		}
		base.OnLineGraphGUI();
	}

	public GraphLineBase HeartRateGraphLine
	{
		get
		{
			GraphLineBase line = null;
			if (heartRateGraphLineIndex >= 0)
			{
				line = graphLines[heartRateGraphLineIndex];
			}
			return line;
		}
		private set { }
	}

	private void TryAddRealBreathPacerLine()
	{
		bool canAdd = false;
		// All three nested checks must pass: the client exists and is connected, one of the named
		// devices or the feedback class is present, and the BREATH_PACER_REAL property is set.
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			if (SVClient.instance.DeviceExists("BR") || SVClient.instance.DeviceExists("GP8") || SVClient.instance.FeedbackClassAvailable("Respiration"))
			{
				if (ServerData.HasPropValue(ServerData.LinkProperty.BREATH_PACER_REAL))
				{
					canAdd = true;
				}
			}
		}

		if (canAdd)
		{
			LineGraphTraining.GraphLine.ConfigSettings lineConfig = new LineGraphTraining.GraphLine.ConfigSettings
			{
				LineWidth = 3,
				DisabledLineTintColor = DisabledGUITintColor,
				LineColor = new Color(1f, 1f, 0f, noDataMessagePercentWidth)
			};
			// An error id is attached only when the server also has the BREATH_PACER_REAL_ERROR
			// property.
			if (ServerData.HasPropValue(ServerData.LinkProperty.BREATH_PACER_REAL_ERROR))
			{
				lineConfig.ErrorId = "WDZ55";
			}
			AddLine("REALBREATHPACER", lineConfig);
			addRealBreathPacerLine = false;
		}
	}
}
