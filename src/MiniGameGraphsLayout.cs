/*
 * Graph-screen layout built on GraphLayoutBase. It keeps one instance and adds a Main Menu button
 * to the control panel, plus a Next button for non-required custom workshop pages. Every update it
 * polls the status alert and skin-conductance dialogs and acts on the user's answer. Bottom-graph
 * visibility is saved in PlayerPrefs and taken out of the main content height in LayoutAll. The
 * Main Menu button is disabled while GUI is disabled or a movement error alert is shown.
 */
using System;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using static TeldeTix.Biofeedback.GenericDevice;
using TeldeTix.Widgets.Primitives;
using UnityEngine;

public class MiniGameGraphsLayout : GraphLayoutBase
{
	public bool IsSkipButtonVisible { get { return skipButtonElement != null; } }
	public Rect SkipButtonRect { get { return skipButtonElement == null ? new Rect() : ControlPanelGetElementFrame(skipButtonElement); } }
	private object mainMenuButtonElement;
	private object skipButtonElement;
	private bool mainMenuButtonElementEnabled = true;
    public static MiniGameGraphsLayout instance { get; private set; }

    /// <summary>
    /// Any later copy destroys only its own component. The first copy stays registered as both
    /// instance and GraphLayoutBase.instance.
    /// </summary>
    protected override void OnWake() {
        if (instance != null && this != instance)
        {
            Destroy(this);
            return;
        }
        instance = this;
        GraphLayoutBase.instance = this;
    }

    protected override void OnStart()
	{
		base.OnStart();
		if(Singleton<CustomWorkshops>.IsAlive)
		{
			var state = Singleton<CustomWorkshops>.Instance.CurrentState;
			// In any workshop state except Stopped, the bottom-graph toggle is offered and
			// restored from PlayerPrefs. When no value is saved, the default of 1 means shown.
			if(state != CustomWorkshops.State.Stopped)
			{
				var shown = PlayerPrefs.GetInt("CustomWorkshops.BottomGraphs.Shown", 1) != 0;
				HasBottomGraphsVisibilityToggleButton = true;
				BottomGraphsVisibilityToggleButtonStyle = PushButton.BackgroundType.LightBlue;
				BottomGraphsShown = shown;
			}
			// A freshly received page is confirmed as loaded first. In both this state and
			// Working, the Next button is added only if the current page is not required.
			if(state == CustomWorkshops.State.ReceivedPage)
			{
				Singleton<CustomWorkshops>.Instance.ConfirmCurrentPageLoaded();
				if(!Singleton<CustomWorkshops>.Instance.GetCurrentPage().IsRequired)
				{
					skipButtonElement = ControlPanelAppendElement<PushButtonElement>();
				}
			}
			else if(state == CustomWorkshops.State.Working && !Singleton<CustomWorkshops>.Instance.GetCurrentPage().IsRequired)
			{
				skipButtonElement = ControlPanelAppendElement<PushButtonElement>();
			}
		}
		if(skipButtonElement != null)
		{
			var parameters = new PushButtonElement.Parameters
			{
				extra = new PushButtonElement.Parameters.Extra()
				{
					Click = () => Singleton<CustomWorkshops>.Instance.LoadNextPage(),
				},
				main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
				{
					Text = "Next",
					NormalIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaret"),
					HoverIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretOver"),
				},
			};
			// The element is configured in two passes: text, icons and click handler first, then
			// the light-blue background parameters.
			ControlPanelConfigureElement(skipButtonElement, parameters);

			parameters = GetPushButtonElementParametersByBackgroundType(PushButton.BackgroundType.LightBlue);
			ControlPanelConfigureElement(skipButtonElement, parameters);
		}
		// Prepended, so it sits ahead of any appended Next button in the panel.
		mainMenuButtonElement = ControlPanelPrependElement<PushButtonElement>();
		{
			var parameters = new PushButtonElement.Parameters
			{
				extra = new PushButtonElement.Parameters.Extra()
				{
					Click = OnMainMenuButtonClicked,
				},
				main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
				{
					Text = "Main Menu",
					NormalIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaret"),
					HoverIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretOver"),
				},
			};
			ControlPanelConfigureElement(mainMenuButtonElement, parameters);

			parameters = GetPushButtonElementParametersByBackgroundType(PushButton.BackgroundType.LightBlue);
			ControlPanelConfigureElement(mainMenuButtonElement, parameters);
		}
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if(statusAlertWnd != null)
		{
			// Unknown means the user has not answered yet. ValueId is read before Close, and the
			// field is cleared so each answer is handled once.
			var userAnswer = statusAlertWnd.Value;
			if(userAnswer != DialogWindow.ButtonType.Unknown)
			{
				var userAnswerId = (string)statusAlertWnd.ValueId;
				statusAlertWnd.Close();
				statusAlertWnd = null;
				// Main Menu, the third button or the "Main Menu" id go to the main menu. OK shuts
				// the client down. The restart id restarts the device, and the disable-SCL id
				// opens the confirmation dialog. Any other answer only closes the window.
				if(userAnswer == DialogWindow.ButtonType.MainMenu || userAnswer == DialogWindow.ButtonType.Third || userAnswerId == ("Main Menu"))
				{
					OnMainMenuButtonClicked();
				}
				else if(userAnswer == DialogWindow.ButtonType.OK)
				{
					SVClient.ShutDown();
				}
				else if(userAnswerId == DeviceStatusExtras.RestartOption)
				{
					SVClient.instance.GenericDevice.TryRestart();
				}
				else if(userAnswerId == DeviceStatusExtras.DisableSCLOption)
				{
					ShowDisableSCLDlg();
				}
			}
		}
		if(disableSCLCheckDlg != null)
		{
			var dlgAnswer = disableSCLCheckDlg.Value;
			if(dlgAnswer != DialogWindow.ButtonType.Unknown)
			{
				disableSCLCheckDlg.Close();
				disableSCLCheckDlg = null;
				// The buttons are titled Cancel and OK in ShowDisableSCLDlg, so Second is OK. Both
				// answers force a status refresh.
				if(dlgAnswer == DialogWindow.ButtonType.Second)
				{
					SVClient.instance.GenericDevice.SetConfigurationOption("SCLCheckEnabledness", "DisabledLocally");
				}
				forceUpdateStatus = true;
			}
		}
	}

	/// <summary>
	/// Saved immediately so OnStart restores the choice the next time this layout starts.
	/// </summary>
	protected override void OnUserChangedBottomGraphsVisibility()
	{
		PlayerPrefs.SetInt("CustomWorkshops.BottomGraphs.Shown", BottomGraphsShown ? 1 : 0);
		PlayerPrefs.Save();
	}

	protected override void LayoutGUI()
	{
		base.LayoutGUI();
		if(disableSCLCheckDlg != null)
		{
			// Keeps the dialog over the content area on each layout pass. At creation it is
			// parented to the full mainRect.
			disableSCLCheckDlg.ParentRect = mainContentRect;
		}
	}

	public override void LayoutAll()
	{
		base.LayoutAll();
		mainRect = new Rect(0, 0, Screen.width, Screen.height);
		// Content fills the screen, minus the bottom graphs' height when they are shown. That
		// height comes from bottomGraphsManager if it exists, otherwise from hrvRect.
		mainContentRect = mainRect;
		if(BottomGraphsShown)
		{
			if(bottomGraphsManager != null)
			{
				mainContentRect.height -= bottomGraphsManager.GUIRect.height;
			}
			else
			{
				mainContentRect.height -= hrvRect.height;
			}
		}
	}

	protected override void OnDrawGUI()
	{
		base.OnDrawGUI();

		var mainMenuButtonElementTargetEnabled = GUI.enabled && !MovementErrorAlert.IsShown;
		// The button is reconfigured only when its target enabled state changes, not on every GUI
		// call.
		if(mainMenuButtonElementTargetEnabled != mainMenuButtonElementEnabled)
		{
			mainMenuButtonElementEnabled = mainMenuButtonElementTargetEnabled;
			if(mainMenuButtonElement != null)
			{
				ControlPanelConfigureElement(mainMenuButtonElement, new TeldeTix.Widgets.Primitives.PushButton.Parameters
				{
					Enabled = mainMenuButtonElementTargetEnabled,
				});
			}
		}
	}

	private void OnMainMenuButtonClicked()
	{
		// Workshops are notified only when their singleton is alive. Navigation to the main menu
		// always happens.
		if(Singleton<CustomWorkshops>.IsAlive)
		{
			Singleton<CustomWorkshops>.Instance.OnMainMenuButtonClicked(false);
		}

		Nav.instance.OpenSection(Nav.Section.MainMenu);
	}

	private void ShowDisableSCLDlg()
	{
		// Any open dialog is closed first, so only one is tracked in disableSCLCheckDlg.
		if(disableSCLCheckDlg != null)
		{
			disableSCLCheckDlg.Close();
		}
		var commonMessage = "If you disable skin conductance Alive will not know if any of the IOM sensors are attached.\n\n" +
			"If you have low skin conductance try adding moisturizer to the fingers connected to the two finger sensors with the thinner cords.\n\n" +
			"If your skin conductance sensors are broken, or you want to train only with heart rate, press OK to disable skin conductance readings until Alive is restarted.";
		// When a GP8 device is present, the shorter GP8 message replaces the default one.
		if(SVClient.instance.DeviceExists("GP8"))
		{
			commonMessage = "If you disable skin conductance Alive will not know if any of the GP8 sensors are attached.\n\n" +
				"If your skin conductance sensors are broken, or you want to train only with heart rate, press OK to disable skin conductance readings until Alive is restarted.";
		}
		disableSCLCheckDlg = GUIUtilities.Instance.MessageBox(
			StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), commonMessage, 0.95f, DialogWindow.Type.CustomButtons,
			GUIUtilities.DialogWindowModalityClass.Normal, true);
		disableSCLCheckDlg.SetButtonsTitles(new[]{"Cancel", "OK"});
		disableSCLCheckDlg.ParentRect = mainRect;
	}
}
