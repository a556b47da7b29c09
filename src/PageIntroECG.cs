/*
 * Shows a live pulse waveform under explanatory text. InitPage builds a new GameObject holding a
 * camera, a grid and a LineGraphTraining with one pulse line. The line's channel is picked from
 * the device name and its heart-rate source option. LayoutPage pins the graph to the bottom 150
 * units of the content area and places the text above it. The first GUI pass starts the graph, the
 * Enabled setter pauses and resumes it, and CleanupPage destroys its object.
 */
using UnityEngine;
using TeldeTix.Biofeedback.Extensions;

public class PageIntroECG : PageBase {

	/// <summary>
	/// Selects the text in SetSectionText; InitPage sets it to IntroECG.
	/// </summary>
	Section section;
	private LineGraphTraining ecgGraph;
	/// <summary>
	/// Both graph fields point at components on the same GameObject, and CleanupPage nulls both of
	/// them.
	/// </summary>
	private LineGraphGrid lineGraphGrid;
	public enum Section {
		IntroECG,
		HRChanging
	}

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {

		PageSpoonBendingBase.StaticActivateSpoon(false);

		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRNumber, true);


		section = Section.IntroECG;

		var graphObject = new GameObject("ECGGraph");
		graphObject.AddComponent<Camera>();

		Camera camera = graphObject.GetComponent<Camera>();

		if (camera != null)
		{
			camera.clearFlags = CameraClearFlags.Depth;
			// GetMask with no names returns 0, so this camera renders no scene layers, and
			// clearing only depth keeps what earlier cameras drew.
			camera.cullingMask = LayerMask.GetMask();
		}

		lineGraphGrid = (LineGraphGrid)graphObject.AddComponent<LineGraphGrid>();
		lineGraphGrid.drawBorder = true;

		lineGraphGrid.opacityCover = TeldeTix.Resources.Load<Texture>("gui/black");

		TeldeTix.Biofeedback.IDevice deviceInfo = SVClient.instance.GenericDevice;

		ecgGraph = LineGraphTraining.Create<LineGraphTraining>(graphObject, deviceInfo);

		LineGraphTraining.GraphLine.ConfigSettings cSettings = new LineGraphTraining.GraphLine.ConfigSettings()
		{
			LineWidth = 2,
			LineRenderMode = GraphLineBase.RenderMode.GL,
			DisabledLineTintColor = ecgGraph.DisabledGUITintColor,
			LineColor = new Color(0.4f, 0.2f, 1, 1),
		};

		// Channel choice, traced: for the first named device, WDRAWBVP is used if HRSource equals
		// the beat-detection string and WDBVP otherwise. The second named device does the same
		// with its legacy string, and every other device reads WDBVP.
		if (deviceInfo.Name == "CygnetCombiSensor")
		{
			CygnetCombiSensorOptions options = new CygnetCombiSensorOptions(false);

			bool isBeatDetectionMode = (options.GetCurrentOptionValue(
					CygnetCombiSensorOptions.Options.HRSource.ToString()) == "Cygnet Beat Detection");

			ecgGraph.AddLine(isBeatDetectionMode ? "WDRAWBVP" : "WDBVP", "Raw Pulse Data Not Available", cSettings);
		}
		else if (deviceInfo.Name == "BioSignals")
		{
			BioSignalsOptions options = new BioSignalsOptions(false);

			bool isLegacyBeatDetectionMode = (options.GetCurrentOptionValue(
				BioSignalsOptions.Options.HRSource.ToString()) == "Legacy Beat Detection");
			
			ecgGraph.AddLine(isLegacyBeatDetectionMode ? "WDRAWBVP" : "WDBVP", "Raw Pulse Data Not Available", cSettings);
		}
		else {
			ecgGraph.AddLine("WDBVP", "Raw Pulse Data Not Available", cSettings);			
		}


		// X spans 0 to 20 with 2-digit labels; both Y limits are 100 while the Y range mode is
		// Auto.
		ecgGraph.AxisMin = new Vector2(0f, 100f);
		ecgGraph.AxisMax = new Vector2(20f, 100f);
		ecgGraph.LabelText = "Pulse";
		ecgGraph.DrawBorder = true;
		ecgGraph.AxisLabelPrecision = new Vector2(2f, 0f);
		ecgGraph.YAxisRangeMode = LineGraphTraining.AxisRangeMode.Auto;
		ecgGraph.AutoAddsPauseMarkers = false;
		ecgGraph.UpdateInterval = 0.02f;
		ecgGraph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseChannelOwnTime;

		ecgGraph.ShowBackground = false;
		ecgGraph.ShowAxisLabelsX = false;
		ecgGraph.ShowAxisLabelsY = false;
		ecgGraph.ShowXGrid = false;
		ecgGraph.ShowYGrid = false;


		ecgGraph.NoDataMessageTextColor = new Color(0.4f, 0.2f, 1, 1);


		Transform t = graphObject.GetComponent<Transform>();
		t.localPosition = new Vector3(0, 0f, 0f);
		t.localScale = new Vector3(0f, 0f, 1f);

		// The object survives scene loads, so only the Destroy in CleanupPage removes it. Calling
		// InitPage again before CleanupPage leaves the earlier object behind.
		GameObject.DontDestroyOnLoad(graphObject);
	}


	public override void LayoutPage() {

		float graphHeight = 150f;

		// The graph takes the bottom strip. For example, content at y 20 with height 600 gives a
		// graph starting at 470 that is 150 tall.
		Rect graphRect = new Rect(mainContentRect.x, mainContentRect.y + mainContentRect.height - graphHeight,
			mainContentRect.width, graphHeight);

		if (lineGraphGrid != null) {
			lineGraphGrid.graphRect = graphRect;
		}

		if (ecgGraph != null)
		{
			ecgGraph.Layout(graphRect);
		}

		// The text gets the area above the graph, inset by textMargin, then passed through
		// Calc.RectToGUI.
		mainTextRect = Calc.RectToGUI(Calc.ShrinkRect(Calc.ShrinkRectToFitBelow(
				mainContentRect, graphRect), textMargin));

		// Section text is rebuilt on every layout pass.
		SetSectionText();

		titleText = "Your heart beat";

		MainText = "";
	}


	/// <summary>
	/// Run is called on any GUI pass that finds the graph existing but not running.
	/// </summary>
	public override void PassOnGUIPage() {
		if (ecgGraph != null && !ecgGraph.IsRunning) {
			ecgGraph.Run();
		}
	}

	public override void CleanupPage() {

		//---------------------------------
		// Base Clean up - Call First
		//---------------------------------
		base.CleanupPage();

		//---------------------------------
		// Local Clean up - Call Second
		//---------------------------------
		if (ecgGraph != null) {
			ecgGraph.ResetAll();

			// Destroying the GameObject also removes the camera and grid on it. Nulling the fields
			// afterwards makes LayoutPage, PassOnGUIPage and Enabled skip the graph.
			GameObject.Destroy(ecgGraph.gameObject);
			ecgGraph = null;
		}
		lineGraphGrid = null;

	}


	/// <summary>
	/// Configures the text for the current section.
	/// </summary>
	private void SetSectionText() {

		switch (section) {
			case Section.IntroECG:
				textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

				textBoxText = "This is your heart beating.\n\n" +

					"Each spike is a single heart beat.\n\n";

				string extraText = string.Empty;

				if (SVClient.instance != null && SVClient.instance.IsConnected())
				{
					if (SVClient.instance.DeviceExists("HMD") || SVClient.instance.DeviceExists("HM")) {
						extraText = "Keep the emWave sensor as still as possible. Notice what happens to the pulse " +
						"graph if you move or tap the emWave sensor.";
					}
				}

				if (extraText == string.Empty) {
					extraText = "Keep the hand with the finger sensors on it as still and relaxed as possible " +
						"to avoid errors reading your heart rate. Notice what happens to the pulse " +
					"graph if you move your hand.";
				}

				textBoxText += extraText;

				textBoxText += "\n\n" +

					"To watch your average heart rate change, stand up and wait " +
					"for 10 to 15 seconds. Your average heart rate, shown in the bottom left, may rise " +
					"from the effort of standing.\n\n" +

					"When you sit down your heart rate may lower.\n\n" +

					"Your heart rate often rises based on the effort of standing up.";

				break;

			// Covers HRChanging and any other value.
			default:
				textBoxText = "As you can probably see and hear your heart rate is constantly changing.";
				break;
		}
	}


	/// <summary>
	/// Both navigation overrides always return false; how the caller treats that is decided outside
	/// this class.
	/// </summary>
	public override bool NavNext() {
		return false;
	}

	public override bool NavPrev() {
		return false;
	}

	public override bool Enabled {
		get {
			return base.Enabled;
		}
		set {
			bool old = base.Enabled;
			base.Enabled = value;
			// Pause or Resume runs only when the value read back actually changes, so setting the
			// same value twice leaves the graph alone.
			if (base.Enabled != old && ecgGraph != null)
			{
				if (base.Enabled)
				{
					ecgGraph.Resume();
				}
				else
				{
					ecgGraph.Pause();
				}
			}
		}
	}
}
