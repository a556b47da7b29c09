/*
 * Lets the user pick a breathing speed in seconds per breath with a slider and plays an animated
 * breathing demo at that pace. When the server reports an adaptive or custom pacer behaviour, a
 * label takes the slider's place and the page follows the user's stored pace instead. InitPage
 * builds the button strip, reads the slider bounds and the starting pace, and starts a recording
 * session when connected. LayoutPage positions the slider, labels, demo and buttons. The static
 * pace fields and the two refresh flags are shared state: SetSecondsPerBreath sets them,
 * PassOnGUIPage consumes them, and CleanupPage cancels the recording InitPage started.
 */
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;
using UnityEngine;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;

[PrimaryFeedbackChannel("HRV")]
public class MMPageSetPacer : MMPageBase
{
	/// <summary>
	/// Tags that identify buttons in the strip; Count is never added as a button.
	/// </summary>
	public enum PacerButtonEnum
	{
		Back,
		AdaptivePacer,
		CustomPacer,
		OptimizeBreathPacer,
		Count
	}

	/// <summary>
	/// Shown and hidden by repeated clicks on the custom pacer button.
	/// </summary>
	private CustomBreathPacerDialog customBreathPacerDialog = new CustomBreathPacerDialog();

	/// <summary>
	/// Static, so every instance of this page drives the same demo: LayoutPage sizes it,
	/// PassOnGUIPage restarts it through Init when refreshBreathingSpeed is set and renders it each
	/// pass.
	/// </summary>
	private static BreathingDemo breathingDemo = BreathingDemo.Instance();

	private float sliderWidth = 300f;

	private float sliderHeight = 25f;

	private Rect sliderRect = new Rect(0f, 0f, 0f, 0f);

	/// <summary>
	/// Defaults only; InitPage replaces both bounds with the user's minimum and maximum seconds per
	/// breath.
	/// </summary>
	private float sliderMin = 7.5f;

	private float sliderMax = 15f;

	private Rect sliderLabelRect = new Rect(0f, 0f, 0f, 0f);

	private GUIStyle sliderLabelStyle = new GUIStyle();

	/// <summary>
	/// Read once when the page object is created and measured in LayoutPage to place the units
	/// label.
	/// </summary>
	private string sliderLabelUnits = ActiveUser.instance.SecondsPerBreathLabel;

	private Rect sliderLabelUnitsRect = new Rect(0f, 0f, 0f, 0f);

	private GUIStyle sliderLabelUnitsStyle = new GUIStyle();

	private HorizontalTaggedButtonStrip<PacerButtonEnum> pacerButtons;

	/// <summary>
	/// Custom-pacer setting as it was when the button title was last built; PassOnGUIPage compares
	/// it with the user's current setting to know when to retitle.
	/// </summary>
	private bool wantsCustomBreathPacer;

	/// <summary>
	/// Pace currently shown by the label and the demo, compared each pass against the slider value
	/// or the user's stored pace.
	/// </summary>
	private static float breathTime = 7.5f;

	private static string breathTimeText = "7.5";

	/// <summary>
	/// Set whenever breathTime changes and cleared in PassOnGUIPage after the value label has been
	/// re-measured.
	/// </summary>
	private static bool refreshSliderLabel = false;

	/// <summary>
	/// Set by SetSecondsPerBreath and cleared in PassOnGUIPage after the demo is restarted at
	/// breathTime.
	/// </summary>
	private static bool refreshBreathingSpeed = false;

	/// <summary>
	/// Server behaviour seen on the previous GUI pass; PassOnGUIPage compares it with the current
	/// behaviour to detect a switch.
	/// </summary>
	private static BreathPacerBehaviour breathPacerBehaviour = BreathPacerBehaviour.Adaptive;

	/// <summary>
	/// Sensor errors are allowed only while GetStatusAsPausing, with no ignore flags, returns -1.
	/// </summary>
	public override bool SensorErrorShowingAllowed => StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) == -1;

	/// <summary>
	/// Changes only local state; sending the pace to the server is SendSecondsPerBreath's job. The
	/// label text comes from GetBPMStringIfNeeded, and both flags make the next GUI pass re-measure
	/// the label and restart the demo.
	/// </summary>
	private static void SetSecondsPerBreath(float secondsPerBreath)
	{
		Debug.Log("MMPageSetPacer.SetSecondsPerBreath(" + secondsPerBreath + ")");
		breathTime = secondsPerBreath;
		breathTimeText = ActiveUser.instance.GetBPMStringIfNeeded(breathTime);
		refreshSliderLabel = true;
		refreshBreathingSpeed = true;
	}

	public override void InitPage(MainMenuNav.MMPage page)
	{
		// Loads the HRV channel set only when connected and the GP8 device exists.
		if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.DeviceExists("GP8"))
		{
			FeedbackChannelHandleSet channels = new FeedbackChannelHandleSet(new FeedbackChannelHandle("HRV"));
			SVClient.instance.LoadFeedbackChannelSet(channels);
		}
		sliderMin = ActiveUser.instance.MinSecondsPerBreath;
		sliderMax = ActiveUser.instance.MaxSecondsPerBreath;
		pacerButtons = new HorizontalTaggedButtonStrip<PacerButtonEnum>();
		Texture icon = Resources.Load<Texture>("gui/MainMenu/MMCaretLeft");
		Texture iconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretLeftOver");
		// Back is always added, and so is the optimize button below, but the adaptive and custom
		// buttons are added only in the branch that follows. GetButton can therefore return null
		// for those two, which the later lookups check for.
		PushButton pushButton = pacerButtons.AddButton("back", PacerButtonEnum.Back);
		pushButton.Icon = icon;
		pushButton.IconHover = iconHover;
		// Defaults to Adaptive when the server reports no behaviour, the same default used in
		// every later comparison.
		breathPacerBehaviour = SVClient.instance.CurrentBehaviour.GetValueOrDefault(BreathPacerBehaviour.Adaptive);
		if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsPioneerVersion)
		{
			pacerButtons.AddButton(GetAdaptivePacerTitle(), PacerButtonEnum.AdaptivePacer);
			pacerButtons.AddButton(GetCustomPacerTitle(), PacerButtonEnum.CustomPacer);
		}
		pacerButtons.AddButton("optimize breath pacer", PacerButtonEnum.OptimizeBreathPacer);
		sliderLabelStyle.font = Calc.DefaultFontProvider.GetFont(24);
		sliderLabelUnitsStyle.font = Calc.DefaultFontProvider.GetFont(12);
		sliderLabelUnitsStyle.alignment = TextAnchor.UpperCenter;
		breathingDemo.SetBackgroundRender(false);
		// Seeds the pace from the user and raises both refresh flags, so the first GUI pass
		// measures the label and starts the demo.
		SetSecondsPerBreath(ActiveUser.instance.GetSecondsPerBreath());
		// Recording starts only when connected; CleanupPage stops it under the same condition.
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Set Pacer");
			SVClient.instance.SVSessionStart();
			ActiveUser.instance.SetRecordingSession(true);
		}
	}

	public override void LayoutPage()
	{
		string str = "Set the pacer to the breathing speed you would like to breathe at, then press \"back\" to return to the main menu.\n\n" + "Click the Adaptive Breath Pacer button to toggle between the Adaptive Pacer and Regular Pacer.\n\n" + "The Adaptive Pacer continuously optimizes based on your heart rate changes. As you breathe the adaptive pacer compares your heart rate changes to expected changes based on your breathing and adjusts the pacer as needed for comfort and optimal breathing.";
		MainMenuLayout.instance.SetLeftBarLabel(str);
		// The slider is centred horizontally, with its top a quarter of the free vertical space
		// down. For example, a background at y 0 with height 625 and a slider height of 25 gives y
		// = 600 × 0.25 = 150.
		float x = mainBackgroundRect.x + (mainBackgroundRect.width - sliderWidth) / 2f;
		float num = mainBackgroundRect.y + (mainBackgroundRect.height - sliderHeight) * 0.25f;
		sliderRect = new Rect(x, num, sliderWidth, sliderHeight);
		Vector2 vector = sliderLabelUnitsStyle.CalcSize(new GUIContent(sliderLabelUnits));
		float x2 = mainBackgroundRect.x + (mainBackgroundRect.width - vector.x) / 2f;
		// The units label sits 10 px above the slider; the value label is later stacked directly
		// above the units label.
		float y = sliderRect.y - vector.y - 10f;
		sliderLabelUnitsRect = new Rect(x2, y, vector.x, vector.y);
		float num2 = sliderRect.y + sliderRect.height;
		float num3 = 30f;
		// The demo gets the band from the slider's bottom edge down to 30 px above the
		// background's bottom.
		Rect frame = new Rect(mainBackgroundRect.x, num2, mainBackgroundRect.width, mainBackgroundRect.y + mainBackgroundRect.height - num2 - num3);
		breathingDemo.SizeInRect(frame, 1f, 1f);
		// The slider widens to the demo's animation width minus 133, never narrower than its
		// current width, and is then re-centred. An animation 533 wide gives 400.
		sliderRect.width = Mathf.Max(sliderRect.width, breathingDemo.AnimRect.width - 133f);
		sliderRect.x = mainBackgroundRect.x + (mainBackgroundRect.width - sliderRect.width) / 2f;
		// The button strip fills the full background width from the bottom of the animation to the
		// bottom of the background.
		Rect frame2 = breathingDemo.AnimRect;
		frame2.y += frame2.height;
		frame2.height = mainBackgroundRect.y + mainBackgroundRect.height - frame2.y;
		frame2.x = mainBackgroundRect.x;
		frame2.width = mainBackgroundRect.width;
		pacerButtons.Frame = frame2;
		// The units label may have moved, so the value label must be re-placed on the next pass.
		refreshSliderLabel = true;
	}

	public override void PassOnGUIPage()
	{
		// Forces controls on for this page, and restores the caller's value before the demo
		// renders.
		bool enabled = GUI.enabled;
		GUI.enabled = true;
		// Retitles when the setting has changed since the title was built; GetCustomPacerTitle
		// updates the cached value, so this runs once per change.
		if (wantsCustomBreathPacer != ActiveUser.instance.WantsCustomBreathPacer)
		{
			PushButton button = pacerButtons.GetButton(PacerButtonEnum.CustomPacer);
			if (button != null)
			{
				button.Title = GetCustomPacerTitle();
			}
		}
		// Captured before OnGUI so the button offsets in LayoutPacerButtons are applied in the
		// same pass that the strip needed layout.
		bool needsLayout = pacerButtons.NeedsLayout;
		if (pacerButtons.OnGUI() == SVGUIElement.State.Active && pacerButtons.LastClickedButton != null)
		{
			PacerButtonClicked(pacerButtons.LastClickedButtonTag);
		}
		// Optimize shows only when neither adaptive nor custom is wanted, and the adaptive and
		// custom buttons hide each other while the other is on.
		pacerButtons.GetButton(PacerButtonEnum.OptimizeBreathPacer).Visible = (!ActiveUser.instance.WantsAdaptiveBreathPacer && !ActiveUser.instance.WantsCustomBreathPacer);
		PushButton button2 = pacerButtons.GetButton(PacerButtonEnum.AdaptivePacer);
		if (button2 != null)
		{
			button2.Visible = !ActiveUser.instance.WantsCustomBreathPacer;
		}
		PushButton button3 = pacerButtons.GetButton(PacerButtonEnum.CustomPacer);
		if (button3 != null)
		{
			button3.Visible = !ActiveUser.instance.WantsAdaptiveBreathPacer;
		}
		// On a change of server behaviour away from a cached behaviour that is not the enum's zero
		// value, the page adopts the stored optimal time if one exists.
		if (SVClient.instance.CurrentBehaviour.GetValueOrDefault(BreathPacerBehaviour.Adaptive) != breathPacerBehaviour && breathPacerBehaviour != 0 && ActiveUser.instance.OptimalBreathTime.HasValue)
		{
			SetSecondsPerBreath(ActiveUser.instance.OptimalBreathTime.Value);
		}
		if (needsLayout)
		{
			LayoutPacerButtons();
		}
		// In the Custom and Adaptive cases the slider is replaced by a label and breathTime
		// follows the user's stored pace. Only the label refresh is flagged here.
		switch (SVClient.instance.CurrentBehaviour.GetValueOrDefault(BreathPacerBehaviour.Adaptive))
		{
		case BreathPacerBehaviour.Custom:
			breathPacerBehaviour = BreathPacerBehaviour.Custom;
			GUI.Label(sliderRect, "Custom Pacer Enabled", sliderLabelUnitsStyle.Internal);
			if (ActiveUser.instance.GetSecondsPerBreath() != breathTime)
			{
				breathTime = ActiveUser.instance.GetSecondsPerBreath();
				breathTimeText = ActiveUser.instance.GetBPMStringIfNeeded(breathTime);
				refreshSliderLabel = true;
			}
			break;
		case BreathPacerBehaviour.Adaptive:
			breathPacerBehaviour = BreathPacerBehaviour.Adaptive;
			GUI.Label(sliderRect, "Adaptive Pacer Enabled - Breathing Speed Optimizes After Each Breath", sliderLabelUnitsStyle.Internal);
			if (ActiveUser.instance.GetSecondsPerBreath() != breathTime)
			{
				breathTime = ActiveUser.instance.GetSecondsPerBreath();
				breathTimeText = ActiveUser.instance.GetBPMStringIfNeeded(breathTime);
				refreshSliderLabel = true;
			}
			break;
		default:
		{
			float num = GUI.HorizontalSlider(sliderRect, breathTime, sliderMin, sliderMax);
			// The block also runs once after leaving Adaptive, because the cached behaviour still
			// reads Adaptive; the assignment at the end then resyncs the cache.
			if (num != breathTime || breathPacerBehaviour == BreathPacerBehaviour.Adaptive)
			{
				Debug.Log("newSliderVal: " + num + ", breathTime: " + breathTime);
				// Rounded before comparing, so a drag that rounds back to the current pace sends
				// nothing.
				float num2 = Calc.RoundTenthsToHalf(num);
				if (num2 != breathTime)
				{
					SendSecondsPerBreath(num2);
				}
				breathPacerBehaviour = SVClient.instance.CurrentBehaviour.GetValueOrDefault(BreathPacerBehaviour.Adaptive);
			}
			break;
		}
		}
		// Re-centres the value label horizontally and places it directly above the units label.
		if (refreshSliderLabel)
		{
			Vector2 vector = sliderLabelStyle.CalcSize(new GUIContent(breathTimeText));
			float x = mainBackgroundRect.x + (mainBackgroundRect.width - vector.x) / 2f;
			float y = sliderLabelUnitsRect.y - vector.y;
			sliderLabelRect = new Rect(x, y, vector.x, vector.y);
			refreshSliderLabel = false;
		}
		GUI.Label(sliderLabelUnitsRect, sliderLabelUnits, sliderLabelUnitsStyle.Internal);
		GUI.Label(sliderLabelRect, breathTimeText, sliderLabelStyle.Internal);
		// The demo is reinitialised only when the pace changes, not on every frame.
		if (refreshBreathingSpeed)
		{
			breathingDemo.Init(breathTime);
			refreshBreathingSpeed = false;
		}
		GUI.enabled = enabled;
		breathingDemo.Render();
	}

	/// <summary>
	/// Halves Back's width (floored) and shifts it right by the floored half of that new width,
	/// while the other three shift left by the ceiling. For example, width 101 becomes 50 and every
	/// shift is 25. This runs only when all four buttons exist.
	/// </summary>
	private void LayoutPacerButtons()
	{
		PushButton button = pacerButtons.GetButton(PacerButtonEnum.Back);
		PushButton button2 = pacerButtons.GetButton(PacerButtonEnum.AdaptivePacer);
		PushButton button3 = pacerButtons.GetButton(PacerButtonEnum.CustomPacer);
		PushButton button4 = pacerButtons.GetButton(PacerButtonEnum.OptimizeBreathPacer);
		if (button != null && button2 != null && button3 != null && button4 != null)
		{
			Rect rect = button.Frame;
			Rect rect2 = button2.Frame;
			Rect rect3 = button3.Frame;
			Rect rect4 = button4.Frame;
			rect.width = Mathf.Floor(rect.width / 2f);
			float num = rect.width / 2f;
			rect.x += Mathf.Floor(num);
			rect2.x -= Mathf.Ceil(num);
			rect3.x -= Mathf.Ceil(num);
			rect4.x -= Mathf.Ceil(num);
			button.Frame = rect;
			button2.Frame = rect2;
			button3.Frame = rect3;
			button4.Frame = rect4;
		}
	}

	/// <summary>
	/// Also stores the pace as the user's optimal time; the server is told only when connected.
	/// </summary>
	private void SendSecondsPerBreath(float secondsPerBreath)
	{
		Debug.Log("SendSecondsPerBreath: " + secondsPerBreath);
		SetSecondsPerBreath(secondsPerBreath);
		ActiveUser.instance.OptimalBreathTime = secondsPerBreath;
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			SVClient.instance.SetBreathTime(breathTime, true);
		}
	}

	private void PacerButtonClicked(PacerButtonEnum button)
	{
		switch (button)
		{
		case PacerButtonEnum.Back:
			MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
			break;
		case PacerButtonEnum.OptimizeBreathPacer:
			// Hands off to the coach section, marked as coming from the main menu.
			ActiveUser.instance.SetCoachPage(25);
			ActiveUser.instance.SetDirectedFromMMenu(true);
			Nav.instance.OpenSection(Nav.Section.Coach);
			break;
		case PacerButtonEnum.AdaptivePacer:
			// Toggles the setting and retitles at once; the other buttons' visibility follows on
			// the next GUI pass.
			ActiveUser.instance.WantsAdaptiveBreathPacer = !ActiveUser.instance.WantsAdaptiveBreathPacer;
			pacerButtons.GetButton(PacerButtonEnum.AdaptivePacer).Title = GetAdaptivePacerTitle();
			break;
		case PacerButtonEnum.CustomPacer:
			// A second click closes the dialog; otherwise it opens against a full-screen parent
			// rect.
			if (customBreathPacerDialog.IsVisible)
			{
				customBreathPacerDialog.Hide();
				break;
			}
			customBreathPacerDialog.ParentRect = new Rect(0f, 0f, Screen.width, Screen.height);
			customBreathPacerDialog.Show();
			break;
		}
	}

	private string GetAdaptivePacerTitle()
	{
		// The "On" wording depends on whether the GP8 device exists.
		if (SVClient.instance != null && SVClient.instance.DeviceExists("GP8"))
		{
			return "Adaptive Breath Pacer: " + ((!ActiveUser.instance.WantsAdaptiveBreathPacer) ? "Off" : "On, when heart rate is available");
		}
		return "Adaptive Breath Pacer: " + ((!ActiveUser.instance.WantsAdaptiveBreathPacer) ? "Off" : "On");
	}

	private string GetCustomPacerTitle()
	{
		// Also refreshes the cached value that PassOnGUIPage compares against.
		wantsCustomBreathPacer = ActiveUser.instance.WantsCustomBreathPacer;
		return "Custom Breath Pacer: " + ((!wantsCustomBreathPacer) ? "Off" : "On");
	}

	public override void CleanupPage()
	{
		base.CleanupPage();
		// Ends the recording started in InitPage, under the same connection test.
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			SVClient.instance.SVSessionCancelRecording();
			ActiveUser.instance.SetRecordingSession(false);
		}
	}
}
