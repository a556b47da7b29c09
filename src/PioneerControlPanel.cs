/*
 * Builds the product-specific section of a control panel and applies the user's picks to SVClient
 * and ActiveUser. It shows choice buttons for pacer and reward sounds, graph colors, microphone
 * recording, the adaptive breath pacer, ignoring the start of a session and a custom breath pacer.
 * A static constructor builds lookup tables that pair each enum value with its display text.
 * createButtons turns each table into a choice list in table order, and performAction maps the
 * chosen index straight back into the same table, so the two must stay in the same order. The
 * returned Button list is appended in step with each dlg.AddButton call, one Button per dialog
 * row.
 */
using TeldeTix.Activation.Extensions;
using TeldeTix.Biofeedback.Extensions;

public class PioneerControlPanel : ControlPanelBase
{
	#region Private Structs

	/// <summary>
	/// Each Info struct pairs an enum value with the text shown for it. The arrays of these structs
	/// define both the choice labels and the mapping from index to value.
	/// </summary>
	private struct SessionAudioModeInfo
	{
		public string Text { get; set; }
		public TeldeTix.Session.SessionAudioMode Value { get; set; }
	}

	private struct BackgroundSoundInfo
	{
		public string Text { get; set; }
		public SVClient.BackgroundSoundType Value { get; set; }
	}

	private struct ColorSchemeInfo
	{
		public string Text { get; set; }
		public GraphColorSchemes.SchemeType Value { get; set; }
	}

	#endregion

	#region Private Members

	private static readonly SessionAudioModeInfo[] sessionAudioModeInfoArray;
	private static readonly BackgroundSoundInfo[] backgroundSoundInfoArray;
	private static readonly ColorSchemeInfo[] colorSchemesInfo;
	/// <summary>
	/// Created the first time the custom breath pacer button is pressed and reused afterwards.
	/// onClose hides it if it exists.
	/// </summary>
	private CustomBreathPacerDialog customBreathPacerDialog;

	#endregion

	#region Static Constructor

	static PioneerControlPanel()
	{
		// The listed order sets the order of choices in the dialog, so a choice index from
		// dlgRes.Second indexes this array directly.
		sessionAudioModeInfoArray = new SessionAudioModeInfo[]
		{
			new SessionAudioModeInfo { Value = TeldeTix.Session.SessionAudioMode.AlwaysRecordAudio, Text = "Always" },
			new SessionAudioModeInfo { Value = TeldeTix.Session.SessionAudioMode.NeverRecordAudio, Text = "Never" },
			new SessionAudioModeInfo { Value = TeldeTix.Session.SessionAudioMode.AskUser, Text = "Ask Each Time" }
		};

		backgroundSoundInfoArray = new BackgroundSoundInfo[]
		{
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.Off, Text = "Off" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.RewardBeep, Text = "Reward Beep (slider above 80%)" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.RewardBeep_BreathPacer, Text = "Reward Beep + Breath Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.BreathPacer, Text = "Breath Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.RewardBeep_GentlePacer, Text = "Reward Beep + Gentle Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.GentlePacer, Text = "Gentle Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.RewardBeep_FlowingPacer, Text = "Reward Beep + Flowing Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.FlowingPacer, Text = "Flowing Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.RewardBeep_FuturisticPacer, Text = "Reward Beep + Futuristic Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.FuturisticPacer, Text = "Futuristic Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.RewardBeep_QuietPacer, Text = "Reward Beep + Quiet Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.QuietPacer, Text = "Quiet Pacer Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.RewardBeep_Breathing, Text = "Reward Beep + Breathing Sounds" },
			new BackgroundSoundInfo{ Value = SVClient.BackgroundSoundType.Breathing, Text = "Breathing Sounds" }
		};

		colorSchemesInfo = new ColorSchemeInfo[]
		{
			new ColorSchemeInfo{ Value = GraphColorSchemes.SchemeType.Standard, Text = "Standard (Orange / Grey)" },
			new ColorSchemeInfo{ Value = GraphColorSchemes.SchemeType.HighContrast, Text = "High Contrast (Blue / White)" }
		};

		// add any un-mapped SessionAudioModes to the end of array
		{
			// Enlarges the mapped audio-mode table to one entry per enum value. Mapped entries
			// keep their place and text, and each enum value with no mapped entry is appended with
			// its enum name as its text. For example, with four enum values of which three are
			// mapped, the new array has length 4: the three mapped entries are copied to slots 0
			// to 2 and the unmapped value goes into slot 3.
			SessionAudioModeInfo[] prevArray = sessionAudioModeInfoArray;
			{
				System.Array enumValues = System.Enum.GetValues(typeof(TeldeTix.Session.SessionAudioMode));
				sessionAudioModeInfoArray = new SessionAudioModeInfo[enumValues.Length];
				System.Array.Copy(prevArray, sessionAudioModeInfoArray, prevArray.Length);
				// Next free slot after the copied mapped entries.
				int sessionAudioModeInfoArrayIterator = prevArray.Length;
				for (int i = 0; i < enumValues.Length; ++i)
				{
					TeldeTix.Session.SessionAudioMode mode = (TeldeTix.Session.SessionAudioMode)enumValues.GetValue(i);
					bool bModeFoundInMappedArray = false;
					for (int j = 0; j < prevArray.Length; ++j)
					{
						if (prevArray[j].Value == mode)
						{
							bModeFoundInMappedArray = true;
							break;
						}
					}
					if (!bModeFoundInMappedArray)
					{
						sessionAudioModeInfoArray[sessionAudioModeInfoArrayIterator] = new SessionAudioModeInfo { Value = mode, Text = enumValues.GetValue(i).ToString() };
						++sessionAudioModeInfoArrayIterator;
					}
				}
			}
		}
	}

	#endregion

	#region Control Panel

	public PioneerControlPanel()
	{
		Title = "Pioneer Control Panel";
		ProductVersionName = "Pioneer Version";
	}

	/// <summary>
	/// Shown only for the Pioneer version, and only when the base checks also allow it.
	/// </summary>
	protected override bool canShowPanel()
	{
		return SVClient.instance.IsPioneerVersion && base.canShowPanel();
	}

	/// <summary>
	/// Each block adds one dialog button and then appends the matching Button value, which keeps
	/// each index in the returned list equal to its dialog button index.
	/// </summary>
	protected override System.Collections.Generic.List<Button> createButtons(ref GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg)
	{
		var buttons = new System.Collections.Generic.List<Button>();

		// PACER/REWARD SOUNDS
		{
			// add enum labels for displaying in UI choice lists
			string[] backgroundSoundChoices = new string[backgroundSoundInfoArray.Length];
			for (int i = 0; i < backgroundSoundChoices.Length; ++i)
			{
				backgroundSoundChoices[i] = backgroundSoundInfoArray[i].Text;
			}
			// When no entry matches the current setting, Array.Find returns a default struct whose
			// Text is null, so the title then shows only its prefix.
			BackgroundSoundInfo currentValue = System.Array.Find(backgroundSoundInfoArray, delegate (BackgroundSoundInfo item) { return item.Value == SVClient.instance.BackgroundSound; });
			dlg.AddButton("Pacer/Reward Sounds: " + currentValue.Text, backgroundSoundChoices, true, PromptDialog.ButtonAnchor.Top);
			buttons.Add(Button.BackgroundSounds);
		}

		// GRAPH COLOR SCHEME
		{
			// add enum labels for displaying in UI choice lists
			string[] graphColorSchemeChoices = new string[colorSchemesInfo.Length];
			for (int i = 0; i < graphColorSchemeChoices.Length; ++i)
			{
				graphColorSchemeChoices[i] = colorSchemesInfo[i].Text;
			}
			ColorSchemeInfo currentValue = System.Array.Find(colorSchemesInfo, delegate (ColorSchemeInfo item) { return item.Value == SVClient.instance.GraphColorScheme; });
			dlg.AddButton("Graph Color Scheme: " + currentValue.Text, graphColorSchemeChoices, false, PromptDialog.ButtonAnchor.Top);
			buttons.Add(Button.GraphColorScheme);
		}

		// RECORD MICROPHONE AUDIO
		{
			// add enum labels for displaying in UI choice lists
			string[] sessionAudioModeChoices = new string[sessionAudioModeInfoArray.Length];
			for (int i = 0; i < sessionAudioModeChoices.Length; ++i)
			{
				sessionAudioModeChoices[i] = sessionAudioModeInfoArray[i].Text;
			}
			SessionAudioModeInfo sessionAudioModeValue = System.Array.Find(sessionAudioModeInfoArray, delegate (SessionAudioModeInfo item) { return item.Value == SVClient.instance.SessionAudioModePreference; });
			dlg.AddButton("Record Microphone Audio: " + sessionAudioModeValue.Text, sessionAudioModeChoices, false, PromptDialog.ButtonAnchor.Top);
			buttons.Add(Button.RecordAudio);
		}

		// ADAPTIVE BREATH PACER
		if (SVClient.instance.DeviceExists("GP8"))
		{
			// With a GP8 device present, the On label adds that pacing follows heart rate only
			// when heart rate is available. In both variants index 0 is On and 1 is Off, which
			// onAdaptiveBreathPacer relies on.
			dlg.AddButton("Adaptive Breath Pacer: " + (ActiveUser.instance.WantsAdaptiveBreathPacer ? "On, when heart rate is available" : "Off"),
				new string[] { "On, when heart rate is available", "Off" }, false, PromptDialog.ButtonAnchor.Top);
		}
		else
		{
			dlg.AddButton("Adaptive Breath Pacer: " + (ActiveUser.instance.WantsAdaptiveBreathPacer ? "On" : "Off"),
				new string[] { "On", "Off" }, false, PromptDialog.ButtonAnchor.Top);
		}
		buttons.Add(Button.AdaptiveBreathPacer);

		// IGNORE FIRST X SECONDS OF SESSION
		dlg.AddButton("Ignore First 30 Seconds of Session: " + (SVClient.instance.IgnoreFirstXSecondsOfSession > 0f ? "On" : "Off"),
			new string[] { "On", "Off" }, false, PromptDialog.ButtonAnchor.Top);
		buttons.Add(Button.IgnoreFirstXSecondsOfSession);

		// CUSTOM BREATH PACER
		dlg.AddButton("Set Custom Breath Pacer (Currently " + (ActiveUser.instance.WantsCustomBreathPacer ? "On)" : "Off)"), null, false, PromptDialog.ButtonAnchor.Top);
		// This button gets no choice list (null). Pressing it opens CustomBreathPacerDialog from
		// performAction.
		buttons.Add(Button.CustomBreathPacer);

		return buttons;
	}

	protected override void requestActivation()
	{
		SVClient.instance.RequestPioneerVersionActivation();
	}

	protected override TeldeTix.Activation.IProduct getProduct()
	{
		return SVClient.instance.GetPioneerVersionProduct();
	}

	/// <summary>
	/// Besides the base close steps, hides the custom breath pacer dialog if one was created. It
	/// also stops the background sound when connected, in the Pioneer version and with a sound
	/// other than Off selected.
	/// </summary>
	protected override void onClose()
	{
		base.onClose();

		if (null != customBreathPacerDialog)
		{
			customBreathPacerDialog.Hide();
		}

		// if background sound is on, stop running the sound
		if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsPioneerVersion && SVClient.instance.BackgroundSound != SVClient.BackgroundSoundType.Off)
		{
			SVClient.instance.SVStopBackgroundSound();
		}
	}

	/// <summary>
	/// dlgRes.First is the dialog button index used for retitling. dlgRes.Second is the index of
	/// the choice picked in that button's list, and it indexes the matching Info array.
	/// </summary>
	protected override void performAction(Button button, Util.Pair<int, int> dlgRes, ref GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg)
	{
		switch (button)
		{
			case Button.AdaptiveBreathPacer:
				onAdaptiveBreathPacer(dlgRes, dlg);
				break;
			case Button.RecordAudio:
				{
					// Sets both the stored preference and the current session's mode, so the
					// choice applies now as well as later.
					SessionAudioModeInfo sessionAudioModeValue = sessionAudioModeInfoArray[dlgRes.Second];
					SVClient.instance.SessionAudioModePreference = sessionAudioModeValue.Value;
					SVClient.instance.CurrentSessionAudioMode = sessionAudioModeValue.Value;
					dlg.SetButtonTitle(dlgRes.First, "Record Microphone Audio: " + sessionAudioModeValue.Text);
				}
				break;
			case Button.BackgroundSounds:
				{
					BackgroundSoundInfo choice = backgroundSoundInfoArray[dlgRes.Second];

					// avoid restarting the sound when sliding the onscreen thumb without movement
					if (prevDlgRes.First != dlgRes.First || prevDlgRes.Second != dlgRes.Second)
					{
						SVClient.instance.BackgroundSound = choice.Value;
					}

					dlg.SetButtonTitle(dlgRes.First, "Pacer/Reward Sounds: " + choice.Text);
				}
				break;
			case Button.GraphColorScheme:
				{
					ColorSchemeInfo chosenColorScheme = colorSchemesInfo[dlgRes.Second];
					SVClient.instance.GraphColorScheme = chosenColorScheme.Value;
					dlg.SetButtonTitle(dlgRes.First, "Graph Color Scheme: " + chosenColorScheme.Text);
				}
				break;
			case Button.IgnoreFirstXSecondsOfSession:
				// set to 30 seconds if the On button was pressed. Set to 0 seconds if the Off button was pressed.
				bool bChoseOn = (0 == dlgRes.Second);
				// Choice 0 is On (30 seconds) and any other choice is Off (0 seconds). The setting
				// and title change only when the stored value differs; for example, picking On
				// while it is already 30 does nothing.
				if ((bChoseOn && SVClient.instance.IgnoreFirstXSecondsOfSession != 30f) || (!bChoseOn && SVClient.instance.IgnoreFirstXSecondsOfSession > 0f))
				{
					SVClient.instance.IgnoreFirstXSecondsOfSession = bChoseOn ? 30 : 0;
					dlg.SetButtonTitle(dlg.Value.First, "Ignore First 30 Seconds of Session: " + (SVClient.instance.IgnoreFirstXSecondsOfSession > 0f ? "On" : "Off"));
				}
				break;
			case Button.CustomBreathPacer:
				if (null == customBreathPacerDialog)
				{
					customBreathPacerDialog = new CustomBreathPacerDialog();
				}
				// ParentRect is set on every press so the reused dialog is placed relative to the
				// current parent dialog.
				customBreathPacerDialog.ParentRect = dlg.ParentRect;
				customBreathPacerDialog.Show();
				break;
			// Any other Button value is handled by the base implementation.
			default:
				base.performAction(button, dlgRes, ref dlg);
				break;
		}
	}

	/// <summary>
	/// Index 0 means On. Titles change only when the wanted value differs, using the same label
	/// variants as createButtons. The custom breath pacer button title is also rebuilt from
	/// WantsCustomBreathPacer when GetButtonIndex finds that button (index 0 or more).
	/// </summary>
	private void onAdaptiveBreathPacer(Util.Pair<int, int> dlgRes, GUIUtilities.DialogWindowWithPopupsResult<Util.Pair<int, int>> dlg)
	{
		bool bDesiredValue = (0 == dlgRes.Second);
		if (ActiveUser.instance.WantsAdaptiveBreathPacer != bDesiredValue)
		{
			ActiveUser.instance.WantsAdaptiveBreathPacer = bDesiredValue;
			if (SVClient.instance.DeviceExists("GP8"))
			{
				dlg.SetButtonTitle(dlg.Value.First, "Adaptive Breath Pacer: " + (ActiveUser.instance.WantsAdaptiveBreathPacer ? "On, when heart rate is available" : "Off"));
			}
			else
			{
				dlg.SetButtonTitle(dlg.Value.First, "Adaptive Breath Pacer: " + (ActiveUser.instance.WantsAdaptiveBreathPacer ? "On" : "Off"));
			}

			int customBreathPacerButtonIndex = GetButtonIndex(Button.CustomBreathPacer);
			if (customBreathPacerButtonIndex >= 0)
			{
				dlg.SetButtonTitle(customBreathPacerButtonIndex, "Set Custom Breath Pacer (Currently " + (ActiveUser.instance.WantsCustomBreathPacer ? "On)" : "Off)"));
			}
		}
	}

	#endregion
}
