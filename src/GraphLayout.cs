/*
 * A Unity GUI component that keeps a single live instance, connects a PageNav page navigator to
 * the shared layout base, and each frame polls its open dialog windows for a button result before
 * acting on it. Left-button navigation reports the current coach page to SVClient and stops any
 * recording in progress, then opens the chosen section. LayoutGUI passes the computed rects to
 * pageNav and the background texture, and OnDrawGUI forwards the GUI pass to pageNav. OnStart must
 * run before the update and layout methods, because pageNav and mainBackgroundTexture are fetched
 * there and used without checks.
 */
using UnityEngine;
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.Biofeedback.Extensions;

public class GraphLayout : GraphLayoutImpl
{
	/// <summary>
	/// Set in OnWake; any later copy of the component destroys itself, so this always refers to the
	/// first one to wake.
	/// </summary>
	public static GraphLayout instance;

	/// <summary>
	/// Rebuilt in LayoutAll to span the main content width at the logo's height, then handed to
	/// pageNav in LayoutGUI.
	/// </summary>
	protected Rect titleRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// LayoutGUI sets only x and y, so width and height stay 0; the Overflow clipping and
	/// UpperRight alignment in OnStart let the label draw outside this empty rect.
	/// </summary>
	protected Rect usernameRect = new Rect(0, 0, 0, 0);
	protected TeldeTix.UnityEngine.GUIStyle usernameStyle = new TeldeTix.UnityEngine.GUIStyle();

	protected TeldeTix.Compat.UnityEngine.GUITexture mainBackgroundTexture;

	protected PageNav pageNav;
	private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> unlockMainMenuDlg;
	/// <summary>
	/// Records that a status alert was answered, so a No on the skip-orientation dialog can request
	/// a status refresh; it is reset whenever that dialog closes.
	/// </summary>
	private bool needForceUpdateStatus;

	// --------------------------------

	protected override void OnWake()
	{
		if (GraphLayout.instance != null)
		{
			Debug.Log("Destroying duplicate GraphLayout");
			// Destroy(this) removes only this component, not its GameObject, and the return leaves
			// the static fields pointing at the first instance.
			Destroy(this);
			return;
		}

		// All three static fields are set to this object, so code going through any of the base
		// types reaches the same instance.
		instance = this;
		GraphLayoutImpl.instance = this;
		GraphLayoutBase.instance = this;
	}

	protected override void OnStart()
	{
		base.OnStart();

		pageNav = gameObject.GetComponent<PageNav>();
		// Init is called with no null check, so a PageNav must be on the same GameObject.
		pageNav.Init(this);
		pageNav.FirstPage();

		usernameStyle.font = Calc.DefaultFontProvider.GetFont(16);
		usernameStyle.normal.textColor = new Color(0.071f, 0.612f, 0.78f);
		usernameStyle.clipping = TextClipping.Overflow;
		usernameStyle.alignment = TextAnchor.UpperRight;
		logo = TeldeTix.Resources.Load<Texture>("gui/sv_logo");

		GameObject

			mainBackgroundTextureObject = GameObject.Find("/Texture Objects/Main Background");
		mainBackgroundTexture = mainBackgroundTextureObject.GetComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
		// The texture moves to the GUITexture, and mainBackground is cleared after the hand-off.
		mainBackgroundTexture.texture = mainBackground;
		mainBackground = null;
		mainBackgroundTexture.enabled = drawMainBackground;

		if (pageNav == null || pageNav.SingleSectionMode)
		{
			for (int i = 0; i < 3; i++)
				leftButton[i].active = false;
		}
	}

	protected override void OnMainMenuButtonClick()
	{
		LeftButtonClicked(LeftButtonEnum.MainMenu);
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		pageNav.PassUpdate();

		// The flag changes only when it disagrees with IsBlockingGUI, so pageNav behaviour is off
		// exactly while the GUI is blocking.
		if (pageNav.BehaviourEnabled && IsBlockingGUI)
		{
			pageNav.BehaviourEnabled = false;
		}
		else if (!pageNav.BehaviourEnabled && !IsBlockingGUI)
		{
			pageNav.BehaviourEnabled = true;
		}

		if (statusAlertWnd != null)
		{
			var result = statusAlertWnd.Value;
			// Unknown means the dialog is still unanswered, so it is polled again next frame.
			if (result != DialogWindow.ButtonType.Unknown)
			{
				string fixOption = (string) statusAlertWnd.ValueId;
				statusAlertWnd.Close();
				statusAlertWnd = null;

				needForceUpdateStatus = true;
				// Checks run in order, and the first match wins: a main-menu answer or option,
				// then restart, then disable SCL, and only then OK shuts down. For example, OK
				// pressed with the restart option retries the device instead of shutting down.
				if (result == DialogWindow.ButtonType.MainMenu || result == DialogWindow.ButtonType.Third || fixOption == "Main Menu")
				{
					LeftButtonClicked(LeftButtonEnum.MainMenu);
				}
				else if (fixOption == GraphLayoutBase.DeviceStatusExtras.RestartOption)
				{
					// Retry GenericDevice.
					SVClient.instance.GenericDevice.TryRestart();
				} else if (fixOption == DeviceStatusExtras.DisableSCLOption)
				{
					ShowDisableSCLDlg();
				}
				else if (result == DialogWindow.ButtonType.OK)
				{
					SVClient.ShutDown();
				}
			}
		}

		if (unlockMainMenuDlg != null)
		{
			var result = unlockMainMenuDlg.Value;
			if (result != DialogWindow.ButtonType.Unknown)
			{
				unlockMainMenuDlg = null;
				// Yes marks the orientation complete, tells the server and opens the main menu. No
				// requests a status refresh only if a status alert was answered meanwhile.
				if (result == DialogWindow.ButtonType.Yes)
				{
					ActiveUser.instance.SetCompletedCoach(true);
					if (SVClient.instance != null)
					{
						SVClient.instance.SVSendCoachCompleted();
					}
					Nav.instance.OpenSection(Nav.Section.MainMenu);
				}
				else if (result == DialogWindow.ButtonType.No)
				{
					forceUpdateStatus = needForceUpdateStatus;
				}

				// Restores the movement-error alerts that were turned off when this dialog opened
				// in LeftButtonClicked.
				needForceUpdateStatus = false;
				if (pageNav != null)
				{
					AllowMovementErrorAlert = pageNav.MovementErrorAlertAllowed;
				}
				else
				{
					AllowMovementErrorAlert = true;
				}
			}
		}


		// Process disable SCL check message.
		if (disableSCLCheckDlg != null)
		{
			var result = disableSCLCheckDlg.Value;
			if (result != DialogWindow.ButtonType.Unknown)
			{
				disableSCLCheckDlg.Close();
				disableSCLCheckDlg = null;
				// Second is the button titled "OK" by ShowDisableSCLDlg; Cancel leaves the
				// configuration unchanged.
				if (result == DialogWindow.ButtonType.Second)
				{
					SVClient.instance.GenericDevice.SetConfigurationOption("SCLCheckEnabledness", "DisabledLocally");
				}
				// Get updated device status straight away.
				forceUpdateStatus = true;
			}
		}
	}

	protected override void LayoutGUI()
	{
		base.LayoutGUI();

		Rect dialogGuideRect = Calc.GUIToRect(mainContentRect);
		if (unlockMainMenuDlg != null)
		{
			// Dialog parent rects are refreshed on every layout pass, so they follow resizes.
			unlockMainMenuDlg.ParentRect = dialogGuideRect;
		}

		if (disableSCLCheckDlg != null)
		{
			disableSCLCheckDlg.ParentRect = dialogGuideRect;
		}

		if (pageNav != null)
		{
			// The nav area is the dialog rect with the control panel's height removed from the
			// top. Example: y 50 and height 600 with a panel 80 high gives y 130 and height 520.
			Rect navContentRect = dialogGuideRect;
			Rect cpRect = ControlPanelRect;
			navContentRect.height -= cpRect.height;
			navContentRect.y += cpRect.height;

			pageNav.LayoutAll(Calc.GUIToRect(textBoxRect), navContentRect, titleRect, textMargin);
		}
		usernameRect.x = mainRect.x + mainRect.width - 10;
		usernameRect.y = 10;

		mainBackgroundTexture.pixelInset = Calc.GUIToRect(mainBackgroundRect);
	}

	protected override void OnDrawGUI()
	{
		base.OnDrawGUI();

		if (pageNav != null)
		{
			bool ignoreUserInput;

			// pageNav decides during its own GUI pass whether user input is ignored, and the
			// result is copied into IgnoreUserInput.
			pageNav.PassOnGUI(out ignoreUserInput);
			IgnoreUserInput = ignoreUserInput;
			if (!pageNav.SingleSectionMode)
				GUI.Label(usernameRect, ActiveUser.instance.GetUserStatus(), usernameStyle.Internal);
		}
	}

	protected override void LeftButtonClicked(LeftButtonEnum button)
	{
		// Page reporting and stopping recordings happen only while connected; the direction flags
		// are cleared afterwards either way.
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			// Before any navigation the current page is stored locally and sent to the device
			// service. When the server directs the session, MainMenu is sent instead.
			PageNav.Page coach = Nav.instance.GetCurrentCoachSection();

			ActiveUser.instance.SetCoachPage((int)coach);
			if (!ActiveUser.instance.IsDirectedByServer())
			{
				SVClient.instance.SVSendCoachPageIndex((int)coach);
			}
			else
			{
				SVClient.instance.SVSendCoachPageIndex((int)global::PageNav.Page.MainMenu);
			}

			// A baseline recording stops only on pages before BaselineAndPostMiniGame and only for
			// buttons other than MainMenu, while spoon-bending and session recordings stop for any
			// button.
			if ((int)coach < (int)global::PageNav.Page.BaselineAndPostMiniGame && button != LeftButtonEnum.MainMenu)
			{
				if (ActiveUser.instance.IsRecordingBaseline())
				{
					SVClient.instance.SVSessionStop();
					ActiveUser.instance.SetRecordingBaseline(false);
				}
			}

			if (ActiveUser.instance.IsRecordingSpoonBending())
			{
				SVClient.instance.SVSessionStop();
				ActiveUser.instance.SetRecordingSpoonBending(false);
			}

			if (ActiveUser.instance.IsSessionRecording())
			{
				SVClient.instance.SVSessionStop();
				ActiveUser.instance.SetRecordingSession(false);
			}
		}
		ActiveUser.instance.SetDirectedByServer(false);
		ActiveUser.instance.SetDirectedFromMMenu(false);

		if (CustomWorkshops.IsAlive)
			CustomWorkshops.Instance.OnMainMenuButtonClicked(button == LeftButtonEnum.NewUser);

		switch (button)
		{
			case LeftButtonEnum.Quit:
				CleanUp();
				SVClient.ShutDown();

				break;
			case LeftButtonEnum.MainMenu:
			{
				// Before the orientation is completed, MainMenu shows a skip prompt instead,
				// created only if one is not already open.
				if (ActiveUser.instance.IsCompletedCoach())
				{
					Nav.instance.OpenSection(Nav.Section.MainMenu);
				}
				else
				{
					if (unlockMainMenuDlg == null)
					{
						unlockMainMenuDlg = GUIUtilities.Instance.MessageBox(string.Empty,
							"This orientation teaches you how to breathe and smooth your heart rate. The main menu lets you play a variety of games and enjoy relaxing environments that respond to your stress levels. You can return to this orientation from the main menu by pressing repeat orientation. Would you like to skip the orientation and open the main menu?",
							DialogWindow.Type.YesNo, GUIUtilities.DialogWindowModalityClass.High);

						unlockMainMenuDlg.ParentRect = Calc.GUIToRect(mainContentRect);
						AllowMovementErrorAlert = false;
					}
				}

				break;
			}
			case LeftButtonEnum.NewUser:
				Nav.instance.OpenSection(Nav.Section.ChooseUser);
				break;
		}
	}

	public override void LayoutAll()
	{
		if (pageNav != null && !pageNav.SingleSectionMode)
		{
			// Button 1 is re-enabled on each layout pass and then disabled on the Breathing,
			// SpoonBending and BaselineAndPostMiniGame pages while the server directs the session.
			// This happens before base.LayoutAll runs.
			leftButton[1].active = true;

			PageNav.Page coach = Nav.instance.GetCurrentCoachSection();
			if (coach == global::PageNav.Page.Breathing ||
				coach == global::PageNav.Page.SpoonBending ||
				coach == global::PageNav.Page.BaselineAndPostMiniGame)
			{
				leftButton[1].active = !ActiveUser.instance.IsDirectedByServer();
			}
		}

		base.LayoutAll();
		// Built after base.LayoutAll, from the mainContentRect and logoRect values present at that
		// point.
		titleRect = new Rect(mainContentRect.x, 0, mainContentRect.width, logoRect.height);
	}

	protected override void OnAppQuit()
	{
		base.OnAppQuit();
		// Outside the Preparation shutdown stage, this returns before the page report and CleanUp.
		if (SVClient.ShutdownStage != SVClient.Shutdown.Stage.Preparation)
			return;

		if (pageNav != null && !pageNav.SingleSectionMode)
		{
			PageNav.Page coach = Nav.instance.GetCurrentCoachSection();
			if (SVClient.instance != null && SVClient.instance.IsConnected())
			{
				if (!ActiveUser.instance.IsDirectedByServer())
				{
					SVClient.instance.SVSendCoachPageIndex((int)coach);
				}
				else
				{
					SVClient.instance.SVSendCoachPageIndex((int)global::PageNav.Page.MainMenu);
				}
			}
		}
		CleanUp();
	}

	public override bool DrawMainBackground
	{
		get { return base.DrawMainBackground; }
		set
		{
			base.DrawMainBackground = value;
			// The GUITexture exists only after OnStart, so an earlier set changes only the base
			// value.
			if (mainBackgroundTexture != null)
				mainBackgroundTexture.enabled = drawMainBackground;
		}
	}

	public override PageNav PageNav { get { return pageNav; } }

	protected override void OnDisableBehaviour()
	{
		CleanUp();
	}

	/// <summary>
	/// Shared by Quit, application quit and behaviour disable, so the current page is cleaned up on
	/// each of these exits.
	/// </summary>
	protected void CleanUp()
	{
		if (pageNav != null) pageNav.CleanupCurrentPage();
	}

	// This makes a device status modal dialog for the user to disable 
	// SCL checks if the message is there and the user agrees.
	private void ShowDisableSCLDlg()
	{
		// Any open SCL dialog is closed first, so only one exists at a time.
		if (disableSCLCheckDlg != null)
		{
			disableSCLCheckDlg.Close();
		}

		string msg = $"If you disable skin conductance {Project.Config.Current.ProductName} will not know if any of the IOM sensors are attached.\n\nIf you have low skin conductance try adding moisturizer to the fingers connected to the two finger sensors with the thinner cords.\n\nIf your skin conductance sensors are broken, or you want to train only with heart rate, press OK to disable skin conductance readings until {Project.Config.Current.ProductName} is restarted.";
		if (SVClient.instance.DeviceExists("GP8")) {
			msg = $"If you disable skin conductance {Project.Config.Current.ProductName} will not know if any of the GP8 sensors are attached.\n\nIf your skin conductance sensors are broken, or you want to train only with heart rate, press OK to disable skin conductance readings until {Project.Config.Current.ProductName} is restarted.";
		}
		disableSCLCheckDlg = GUIUtilities.Instance.MessageBox(StatusAlert.GetDeviceString(), msg, 0.95f, DialogWindow.Type.CustomButtons, GUIUtilities.DialogWindowModalityClass.Normal, true);
		disableSCLCheckDlg.SetButtonsTitles(new []{"Cancel", "OK"});
		// Parented to mainRect here; the next LayoutGUI pass replaces this with the dialog guide
		// rect.
		disableSCLCheckDlg.ParentRect = mainRect;
	}
}
