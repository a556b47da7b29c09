/*
 * Shows two four-channel graph panels beside a webcam facial-expression view taken from the
 * "MoodMe" resource prefab. While the page runs and is not paused, each detected expression is
 * logged as a session comment. The constructor builds the graphs, reads the camera-image
 * preference and instantiates the prefab, then finds its canvas, UI and emotions panel. Outside
 * advanced graphing, it also sets the connected device's ignored-sensor-errors option and may show
 * an instruction dialog. LayoutPage splits the content rect between the graphs and the canvas and
 * camera image, while LayoutCanvas scales the Unity UI canvas to fit and is retried from
 * PassUpdate until the panel has a height. Destroy restores the device option and the status-alert
 * setting saved by the constructor.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using MoodMe;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using System;

public class GraphTrainingPageMoodMe : GraphTrainingPageBase
{
	public GraphTrainingPageMoodMe()
	{
		bounds = new Rect(0f, 0f, 0f, 0f);
		cameraImageRect = Rect.zero;
		ignoreErrorsOptionName = string.Empty;
		ignoreErrorsOptionUserValue = string.Empty;
		showContents = true;

		// Both graphs use the temperature graph type that matches the client's current scale.
		var fbIDString = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ?
			MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary;
		var layoutCalled = false;

		topGraph = new CustomGraph(new CustomGraph.GraphConfig[]
		{
			MultiUserGraphConfig.Type.SCLSecondary, //Skin Conductance Level
			MultiUserGraphConfig.Type.SmoothnessSecondary,
			MultiUserGraphConfig.Type.BVPAmplitudeSecondary,
			fbIDString
		}, "EmotionDetectionMoodMeTopGraph", ref layoutCalled, CustomGraph.BVPGraphType.PerBeat);
		// Neither graph shows its hide item.
		topGraph.SetHideItemVisible(false);

		bottomGraph = new CustomGraph(new CustomGraph.GraphConfig[]
		{
			MultiUserGraphConfig.Type.HeartRateSecondary,
			MultiUserGraphConfig.Type.ValenceSecondary,
			MultiUserGraphConfig.Type.BVPAmplitudeSecondary,
			fbIDString
		}, "EmotionDetectionMoodMeBottomGraph", ref layoutCalled, CustomGraph.BVPGraphType.PerBeat);
		bottomGraph.SetHideItemVisible(false);
		// layoutCalled is shared by ref with both CustomGraph constructors. The scale is recorded
		// only if either of them set it.
		temperatureScale = layoutCalled ? (SVClient.TemperatureScale?)SVClient.instance.CurrentTemperatureScale : null;

		showCameraImage = true;
		// The image shows by default and stays shown when the property is missing. Once stored,
		// the image shows only for the value 1.
		int showCameraImageFlag = 1;
		if (ActiveUser.instance.GetProperty(ShowCameraImageUserFlag, ref showCameraImageFlag))
			showCameraImage = showCameraImageFlag == 1;
		// The toggle starts on when the image is hidden, so "on" means hidden; PassOnGUIPage
		// relies on this mapping.
		toggleCameraImageVisibility = new ToggleButton(!showCameraImage);
		toggleCameraImageVisibility.Title = ShowCameraImageToggleTitle;
		toggleCameraImageVisibility.ButtonKind = ToggleButton.Kind.UpDown;
		toggleCameraImageVisibility.AutoFitsByWidth = false;
		toggleCameraImageVisibility.AutoFitsByHeight = true;

		moodMeGO = (GameObject)UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("MoodMe"));
		if (moodMeGO != null)
		{
			// The prefab's own EventSystem child is activated only when the scene has none, so two
			// event systems are never active from this path.
			if (EventSystem.current == null)
			{
				var eventSystem = moodMeGO.GetComponentInChildren<EventSystem>();
				if (eventSystem != null)
				{
					eventSystem.gameObject.SetActive(true);
				}
			}

			cameraManager = moodMeGO.GetComponentInChildren<CameraManager>();
			emotionsManager = moodMeGO.GetComponentInChildren<EmotionsManager>();

			canvas = moodMeGO.GetComponentInChildren<Canvas>();
			var ui = canvas.transform.Find("UI");
			if (ui != null)
			{
				this.ui = ui.GetComponent<RectTransform>();
				var emotionsTransform = ui.Find("Emotions Panel");
				if (emotionsTransform != null)
				{
					emotionsPanel = emotionsTransform.GetComponent<RectTransform>();
					var getLastEmotion = emotionsTransform.GetComponent<GetLastEmotion>();
					if (getLastEmotion != null)
					{
						// Each emotion the panel's GetLastEmotion component reports reaches
						// OnEmotionDetected.
						getLastEmotion.OnEmotionDetected += OnEmotionDetected;
					}
				}
			}
		}

		// The first matching device in this order wins. Its current ignored-errors value is saved
		// in ignoreErrorsOptionUserValue so Destroy can restore it, and a per-device value is
		// sent. For example, a WD device with no GP8, IFEEL or earlier match gets "Heart Rate".
		if (!SVClient.instance.mAdvancedGraphing)
		{
			var ignoreErrorsOptionValue = string.Empty;

			if (SVClient.instance.DeviceExists("GP8"))
			{
				deviceOptions = new GP8Options(true);
				ignoreErrorsOptionName = GP8Options.Options.IgnoredSensorErrors.ToString();
				ignoreErrorsOptionUserValue = deviceOptions.GetCurrentOptionValue(ignoreErrorsOptionName);
				ignoreErrorsOptionValue = "All";
			}
			else if (SVClient.instance.DeviceExists("IFEEL"))
			{
				deviceOptions = new IFeelOptions(true);
				ignoreErrorsOptionName = IFeelOptions.Options.IgnoredSensorErrors.ToString();
				ignoreErrorsOptionUserValue = deviceOptions.GetCurrentOptionValue(ignoreErrorsOptionName);
				ignoreErrorsOptionValue = "BVP";
			}
			else if (SVClient.instance.DeviceExists("WD"))
			{
				deviceOptions = new WDOptions(true);
				ignoreErrorsOptionName = WDOptions.Options.IgnoredSensorErrors.ToString();
				ignoreErrorsOptionUserValue = deviceOptions.GetCurrentOptionValue(ignoreErrorsOptionName);
				ignoreErrorsOptionValue = "Heart Rate";
			}
			else if (SVClient.instance.DeviceExists("BioSignals"))
			{
				deviceOptions = new BioSignalsOptions(true);
				ignoreErrorsOptionName = BioSignalsOptions.Options.IgnoredSensorErrors.ToString();
				ignoreErrorsOptionUserValue = deviceOptions.GetCurrentOptionValue(ignoreErrorsOptionName);
				ignoreErrorsOptionValue = "All";
			}
			else if (SVClient.instance.DeviceExists("CygnetCombiSensor"))
			{
				deviceOptions = new CygnetCombiSensorOptions(true);
				ignoreErrorsOptionName = CygnetCombiSensorOptions.Options.IgnoredSensorErrors.ToString();
				ignoreErrorsOptionUserValue = deviceOptions.GetCurrentOptionValue(ignoreErrorsOptionName);
				ignoreErrorsOptionValue = "All";
			}
			else if (SVClient.instance.DeviceExists("HMD") || SVClient.instance.DeviceExists("HM"))
			{
				deviceOptions = new HMDOptions(true);
				ignoreErrorsOptionName = HMDOptions.Options.IgnoredSensorErrors.ToString();
				ignoreErrorsOptionUserValue = deviceOptions.GetCurrentOptionValue(ignoreErrorsOptionName);
				ignoreErrorsOptionValue = "On";
			}
			else if (SVClient.instance.DeviceExists("Iom2"))
			{
				deviceOptions = new Iom2Options(true);
				ignoreErrorsOptionName = Iom2Options.Options.IgnoredSensorErrors.ToString();
				ignoreErrorsOptionUserValue = deviceOptions.GetCurrentOptionValue(ignoreErrorsOptionName);
				ignoreErrorsOptionValue = "Heart Rate";
			}

			// With no matching device the value stays empty and no command is sent. deviceOptions
			// also stays null, so Destroy skips the restore too.
			if (!string.IsNullOrEmpty(ignoreErrorsOptionValue))
			{
				DeviceOptions.SendCommand(deviceOptions, ignoreErrorsOptionName, ignoreErrorsOptionValue);
			}

			// On a home version only the user flag decides. Otherwise the PlayerPrefs key must
			// still be 0, and a positive user flag then also sets that key to 1 so later checks
			// stop early. Example: non-home, key 0, user flag 1 → key set to 1, no dialog.
			var instructionWasShown = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt(InstructionWasShownFlagName, 0) == 0;
			if (instructionWasShown)
			{
				if (ActiveUser.instance.GetUserFlag(InstructionWasShownFlagName) > 0)
				{
					if (!SVClient.instance.IsHomeVersion)
						PlayerPrefs.SetInt(InstructionWasShownFlagName, 1);
					instructionWasShown = false;
				}
			}
			if (instructionWasShown)
			{
				var text =
					"To detect facial expressions you must be LOOKING TOWARDS the camera and have GOOD LIGHTING on your face. " +
					"Wearing glasses greatly reduces the accuracy of the detected facial expression. " +
					"For improved accuracy bring your face close to the camera, so your face fills around half of the camera image.\n\n" +
					"Not all expressions will be detected. Facial expression detection isn't always accurate, and a happy expression " +
					"doesn't mean that you are experiencing deep happiness. It can be useful to record what expressions are made, and " +
					"you will see a marker in the review each time an emotion is detected and lasts for at least 1/2 a second.\n\n" +
					"If you are seeing too much detection of one expression, drag the vertical yellow bar for that emotion to the right.";
				// The dialog's button handler clears instructionWnd, which ends rendering in
				// PassOnGUIPage.
				instructionWnd = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters
				{
					Caption = "Webcam Facial Expression",
					Text = text,
					DialogWindowType = DialogWindow.Type.ShowAgainButtons,
					Action = OnInstructionMessageAction,
				});
				instructionWnd.Show();
			}
		}

		// Saved before Start forces IgnoreStatusAlerts to true, so Destroy can put the earlier
		// value back.
		prevIgnoreStatusAlertsValue = GraphTrainingLayout.instance.IgnoreStatusAlerts;
	}

	Rect bounds;
	Rect cameraImageRect;
	string ignoreErrorsOptionName;
	string ignoreErrorsOptionUserValue;
	bool showContents;

	private void OnEmotionDetected(string emotionName)
	{
		if (isRunning && !isPaused && SVClient.instance != null)
		{
			SVClient.instance.SVSessionComment("Expression: " + emotionName, false);
		}
	}

	/// <summary>
	/// Any button drops the dialog. "Don't show again" sets the PlayerPrefs key and, on a home
	/// version, also the user flag, which are the two values the constructor checks.
	/// </summary>
	private void OnInstructionMessageAction(DialogWindow.ButtonType btn)
	{
		instructionWnd = null;
		if (btn == DialogWindow.ButtonType.DontShowAgain)
		{
			if (SVClient.instance.IsHomeVersion)
			{
				ActiveUser.instance.SetUserFlag(InstructionWasShownFlagName, 1);
			}
			PlayerPrefs.SetInt(InstructionWasShownFlagName, 1);
		}
	}

	/// <summary>
	/// Example: a content rect of 1000×500 gives a spacing of 10, so bounds become 980 wide, inset
	/// 10 on each side. The graph rect is then one third of that width and half the remaining
	/// height. The top graph is laid out one row height further along y than the bottom graph. Each
	/// graph also gets a tenth of the rect width as its second argument.
	/// </summary>
	protected override void LayoutPage()
	{
		bounds = contentRect; //full page

		graphSpacing = graphSpacingPercent * bounds.height; //spacing between items

		bounds.x += graphSpacing;
		bounds.width -= 2 * graphSpacing;

		var layoutBounds = Calc.RectToGUI(bounds);
		layoutBounds.y += graphSpacing;
		layoutBounds.height -= graphSpacing;

		var rect = Calc.GUIToRect(layoutBounds);
		rect.height -= graphSpacing;
		rect.width /= 3; //3 columns
		rect.height /= 2; //2 rows
		rect.y += rect.height;

		topGraph.Layout(rect, rect.width * 0.1f);

		rect.y -= rect.height;

		bottomGraph.Layout(rect, rect.width * 0.1f);

		var canvasSize = LayoutCanvas();

		// The toggle sits just past the canvas area, right-aligned, as wide as the canvas and
		// toggleHeight tall. The camera image, when shown, fills the height that remains after the
		// canvas, half a spacing and the toggle.
		layoutBounds = Calc.RectToGUI(bounds);
		layoutBounds.y += canvasSize.y + graphSpacing / 2;
		layoutBounds.height = toggleHeight;
		layoutBounds.width = canvasSize.x;
		layoutBounds.x = bounds.xMax - layoutBounds.width;
		toggleCameraImageVisibility.Frame = layoutBounds;
		if (showCameraImage)
		{
			layoutBounds.y += toggleCameraImageVisibility.Bounds.height;
			layoutBounds.height = bounds.height - canvasSize.y - graphSpacing / 2 - toggleCameraImageVisibility.Bounds.height;
			cameraImageRect = layoutBounds;
		}
	}

	/// <summary>
	/// needLayoutCanvas is cleared only once the emotions panel has a positive height. Until then
	/// PassUpdate calls this method again each frame, and the returned size is still valid for
	/// LayoutPage.
	/// </summary>
	private Vector2 LayoutCanvas()
	{
		needLayoutCanvas = true;

		var size = Vector2.zero;
		// The canvas takes two thirds of the width minus one spacing. Its height is half the
		// bounds when the image is shown, otherwise everything above the toggle.
		size.x = bounds.width * 2 / 3 - graphSpacing;
		size.y = showCameraImage ? bounds.height / 2 : bounds.height - graphSpacing / 2 - toggleHeight;
		if (emotionsPanel.sizeDelta.y > 0f)
		{
			emotionsPanel.anchorMin = new Vector2(0f, 1f);
			emotionsPanel.anchorMax = new Vector2(0f, 1f);
			emotionsPanel.pivot = new Vector2(0f, 1f);
			// The scale factor makes the panel's own height fill size.y. Example: size.y 250 and a
			// panel height of 500 give 0.5, and the panel width is then set to size.x / 0.5 in
			// unscaled units.
			var scaleFactor = size.y / emotionsPanel.sizeDelta.y;
			var currentScaleFactor = canvas.GetComponent<UnityEngine.UI.CanvasScaler>().scaleFactor;
			canvas.GetComponent<UnityEngine.UI.CanvasScaler>().scaleFactor = scaleFactor;
			emotionsPanel.sizeDelta = new Vector2(size.x / scaleFactor, emotionsPanel.sizeDelta.y);
			// The canvas width is multiplied by the old scale factor and divided by the new one.
			// The panel's right edge then sits one spacing inside that width.
			var panelRightX = canvas.GetComponent<RectTransform>().sizeDelta.x * currentScaleFactor / scaleFactor;
			emotionsPanel.anchoredPosition = new Vector2(panelRightX - emotionsPanel.sizeDelta.x - graphSpacing, 0f);

			// The UI is stretched over the whole canvas with a top-left pivot. Its position and
			// size offsets move it from the full screen to the page bounds, with the vertical
			// values divided by the scale factor.
			ui.anchorMin = new Vector2(0f, 0f);
			ui.anchorMax = new Vector2(1f, 1f);
			ui.pivot = new Vector2(0f, 1f);
			var topOffset = (bounds.y + bounds.height - Screen.height) / scaleFactor;
			ui.anchoredPosition = new Vector2(bounds.x, topOffset);
			ui.sizeDelta = new Vector2(
				bounds.width - Screen.width,
				(bounds.height - Screen.height) / scaleFactor);

			needLayoutCanvas = false;
		}
		return size;
	}

	protected override void PassOnGUIPage()
	{
		if (instructionWnd != null)
		{
			instructionWnd.Render();
		}

		topGraph.PassOnGUI();
		bottomGraph.PassOnGUI();
		toggleCameraImageVisibility.OnGUI();
		// ToggleState reports a transition only on the frame the user clicks. The new state is
		// stored as user property 0 or 1, the title is refreshed after the flag changes, and the
		// page is laid out again. On those frames the camera texture is not drawn.
		var action = toggleCameraImageVisibility.ToggleState;

		if (action == ToggleButton.ToggleStateType.FromOffToOn)
		{
			showCameraImage = false;
			ActiveUser.instance.SetProperty(ShowCameraImageUserFlag, 0);
			toggleCameraImageVisibility.Title = ShowCameraImageToggleTitle;
			LayoutPage();
		}
		else if (action == ToggleButton.ToggleStateType.FromOnToOff)
		{
			showCameraImage = true;
			ActiveUser.instance.SetProperty(ShowCameraImageUserFlag, 1);
			toggleCameraImageVisibility.Title = ShowCameraImageToggleTitle;
			LayoutPage();
		}
		else if (showContents && showCameraImage && CameraManager.WebcamReady && CameraManager.GetTexture != null)
		{
			GUI.DrawTexture(cameraImageRect, CameraManager.GetTexture, ScaleMode.ScaleToFit);
		}
	}

	public override void PassOnPostRenderPage()
	{
	}

	/// <summary>
	/// A full layout already calls LayoutCanvas, so the canvas-only pass runs only when no full
	/// layout is pending.
	/// </summary>
	public override void PassUpdate()
	{
		base.PassUpdate();
		topGraph.PassUpdate();
		bottomGraph.PassUpdate();
		if (NeedsLayout)
		{
			NeedsLayout = false;
			LayoutPage();
		}
		else if (needLayoutCanvas)
		{
			LayoutCanvas();
		}
	}

	/// <summary>
	/// Runs only if the base page started. The graphs start at time 0, and status alerts are
	/// ignored until Destroy restores them. When connected and outside advanced graphing, the
	/// primary feedback channel has auto-recalibration turned off and is recalibrated
	/// programmatically.
	/// </summary>
	public override bool Start(float startTime = 0)
	{
		var ok = base.Start(startTime);
		if (ok)
		{
			GraphTrainingLayout.instance.IgnoreStatusAlerts = true;

			topGraph.Start(0f);
			bottomGraph.Start(0f);
			if (SVClient.instance != null && SVClient.instance.IsConnected() && !SVClient.instance.mAdvancedGraphing)
			{
				var feedbackChannels = SVClient.instance.LoadedFeedbackChannelSet;
				if (feedbackChannels != null)
				{
					var feedbackChannelClassName = feedbackChannels.PrimaryFeedbackChannelHandle.ClassName;
					SVClient.instance.GenericDevice.DisableAutoRecalibrate(feedbackChannelClassName);
					SVClient.instance.GenericDevice.Recalibrate(feedbackChannelClassName, CalibrationMode.Programmatic);
				}
			}
		}
		return ok;
	}

	public override void Reset()
	{
		base.Reset();
		topGraph.Reset();
		bottomGraph.Reset();
	}

	/// <summary>
	/// Stop, Pause and Resume reach the graphs only when the base call succeeds; Reset forwards
	/// unconditionally.
	/// </summary>
	public override bool Stop()
	{
		var ok = base.Stop();
		if (ok)
		{
			topGraph.Stop();
			bottomGraph.Stop();
		}
		return ok;
	}

	public override bool Pause()
	{
		var ok = base.Pause();
		if (ok)
		{
			topGraph.Pause();
			bottomGraph.Pause();
		}
		return ok;
	}

	public override bool Resume()
	{
		var ok = base.Resume();
		if (ok)
		{
			topGraph.Resume();
			bottomGraph.Resume();
		}
		return ok;
	}

	/// <summary>
	/// The comment goes to both graphs and not to the base page.
	/// </summary>
	public override void AddComment(string commentText)
	{
		topGraph.AddComment(commentText);
		bottomGraph.AddComment(commentText);
	}

	/// <summary>
	/// The device option is restored under the same conditions that set it. The graphs are
	/// destroyed before the prefab, and the base page last.
	/// </summary>
	public override void Destroy()
	{
		if (!SVClient.instance.mAdvancedGraphing && deviceOptions != null)
		{
			DeviceOptions.SendCommand(deviceOptions, ignoreErrorsOptionName, ignoreErrorsOptionUserValue);
		}
		// Restore status alert setting from the value stored before Page was started
		GraphTrainingLayout.instance.IgnoreStatusAlerts = prevIgnoreStatusAlertsValue;

		topGraph.Destroy();
		bottomGraph.Destroy();
		UnityEngine.Object.Destroy(moodMeGO);
		base.Destroy();
	}

	public override bool Enabled
	{
		// Nothing happens unless the value changes.
		set
		{
			if (base.Enabled != value)
			{
				// Disabling hides the contents only when every status alert except the licence one is
				// ignored; otherwise the page stays visible and only passes the disabled state on.
				if (!value && StatusAlert.GetStatusIgnoreMask(StatusAlert.StatusIgnoreFlags.IgnoreAll ^ StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus) == (StatusAlert.StatusIgnoreFlags.IgnoreAll ^ StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus))
				{
					showContents = false;
					toggleCameraImageVisibility.Visible = false;
					topGraph.SetVisible(false, false);
					bottomGraph.SetVisible(false, false);
					canvas.gameObject.SetActive(false);
					if (instructionWnd != null)
					{
						instructionWnd.Hide();
					}
				}
				else
				{
					// Coming back from the hidden state requests a full layout. When disabled
					// without hiding, the graphs stay visible but get Enabled false and the canvas
					// is deactivated.
					if (!showContents)
					{
						showContents = true;
						NeedsLayout = true;
					}
					toggleCameraImageVisibility.Visible = true;
					topGraph.SetVisible(true, false);
					bottomGraph.SetVisible(true, false);
					topGraph.Enabled = value;
					bottomGraph.Enabled = value;
					canvas.gameObject.SetActive(value);
					if (instructionWnd != null)
					{
						instructionWnd.Show();
					}
				}
				base.Enabled = value;
			}
		}
	}

	private string ShowCameraImageToggleTitle => showCameraImage ? "Hide Facial Image" : "Show Facial Image";

	protected override void OnAcceptUserInputPropertyChange()
	{
		topGraph.AcceptUserInput = AcceptUserInput;
		bottomGraph.AcceptUserInput = AcceptUserInput;
	}

	/// <summary>
	/// InstructionWasShownFlagName keys both the PlayerPrefs entry and the user flag.
	/// </summary>
	const string ShowCameraImageUserFlag = "EmotionDetectionShowCameraImage";
	const string InstructionWasShownFlagName = "WebcamFacialExpressionInstructionWasShown";
	/// <summary>
	/// Spacing is 2% of the bounds height, and the toggle is 28 units tall.
	/// </summary>
	const float graphSpacingPercent = 0.02f;
	const float toggleHeight = 28;

	float graphSpacing;
	GameObject moodMeGO;
	CameraManager cameraManager;
	EmotionsManager emotionsManager;
	Canvas canvas;
	RectTransform ui;
	RectTransform emotionsPanel;
	bool needsLayout;
	bool needLayoutCanvas;
	ToggleButton toggleCameraImageVisibility;
	bool showCameraImage;
	CustomGraph topGraph;
	CustomGraph bottomGraph;
	DeviceOptions deviceOptions;
	bool prevIgnoreStatusAlertsValue;
	readonly SVClient.TemperatureScale? temperatureScale;
	DialogWindowUtils.MessageBox instructionWnd;

	/// <summary>
	/// Reading ORs this page's flag with both graphs' flags, while setting changes only the page's
	/// own flag.
	/// </summary>
	private bool NeedsLayout
	{
		get { return needsLayout || topGraph.NeedsLayout || bottomGraph.NeedsLayout; }
		set { needsLayout = value; }
	}

	/// <summary>
	/// False when no scale was recorded; otherwise true once the client's scale differs from the
	/// recorded one.
	/// </summary>
	public override bool NeedsReload => (temperatureScale != null) && (temperatureScale != SVClient.instance.CurrentTemperatureScale);
}
