/*
 * Draws and drives the graph training screen each Unity OnGUI pass: the tab backgrounds, heart
 * rate and pacer readouts, pacer +/- controls, play/pause/stop, the comment box, dropdown menus
 * and the modal dialogs whose answers are polled every frame. Buttons lead to StartGraphing,
 * PauseGraphing, ResumeGraphing and StopGraphing, which keep the page object, the bottom graphs,
 * the HRV slider, the session timer and the server or playback session in step through the
 * recording and paused flags and the pause handles. OnMainMenuButtonClick tears the screen down
 * before navigating away, and UpdateBottomGraphsPosition slides the bottom graph strip and re-lays
 * out the rectangles that depend on it.
 */
using System;
using UnityEngine;
using VacuumShaders.Fragmentum;
using TeldeTix;
using TeldeTix.Project;
using Event = UnityEngine.Event;
using System.Collections.Generic;
using TeldeTix.SessionPlayback;

public partial class GraphTrainingLayout : MonoBehaviour {


	/// <summary>
	/// Leaves the graphing screen for the main menu or the last session review. On the second
	/// screen it only releases the page, drops pause handles and shuts down the client, with no
	/// navigation. On the main screen it ends the playback review or stops the live session,
	/// destroys the page and then opens the chosen section.
	/// </summary>
	private void OnMainMenuButtonClick(MainMenuEnum buttonEnum)
	{
		// The second screen only tears down its own page and client connection and never opens
		// another section.
		if (secondScreenMode)
		{
			if (currentPageRequiredFeatureSubscriptionScopeHandle != null)
			{
				currentPageRequiredFeatureSubscriptionScopeHandle.Release();
				currentPageRequiredFeatureSubscriptionScopeHandle = null;
			}
			if (currentPageObject != null)
			{
				currentPageObject.Destroy();
				currentPageObject = null;
			}

			if (sessionPlaybackDataProvider != null) {
				//NOTE: when switching to session playback, when switching back recording
				//it's possible that the main screen is still open on the "Start Recording" button

				if (sessionPlaybackPauseHandle != null)
				{
					sessionPlaybackPauseHandle.Detach();
					sessionPlaybackPauseHandle = null;
				}

				// Playback is on, so there is no live session to stop here and the client
				// connection is simply shut down.
				SVClient.ShutDown();
			} else if (SVClient.instance != null)
			{
				if (SVClient.instance.IsConnected())
				{
					if (recording)
					{
						// Stop requesting measurement data while we're not on the first training page
						paused = false;
						SVClient.instance.RequestMeasurementData(false);
						measurementTypesListReceived = false;
					}
					if (sessionPauseHandle != null)
					{
						sessionPauseHandle.Detach();
						sessionPauseHandle = null;
					}
				}
				SVClient.ShutDown();
			}
		}
		else
		{
			// On these two pages a pending user action is cancelled before leaving.
			if (CalibrationScreenMode || EmptyPageScreenMode)
			{
				ActiveUser.instance.NextAction.Cancel();
			}

			if (sessionPlaybackDataProvider != null) {
				//NOTE: when switching to session playback, when switching back recording
				//it's possible that the main screen is still open on the "Start Recording" button

				if (sessionPlaybackPauseHandle != null)
				{
					sessionPlaybackPauseHandle.Detach();
					sessionPlaybackPauseHandle = null;
				}

				// The page subscription is released and the page destroyed before the playback
				// provider is disposed and the review is finalized.
				if (currentPageRequiredFeatureSubscriptionScopeHandle != null)
				{
					currentPageRequiredFeatureSubscriptionScopeHandle.Release();
					currentPageRequiredFeatureSubscriptionScopeHandle = null;
				}
				if (currentPageObject != null)
				{
					currentPageObject.Destroy();
					currentPageObject = null;
				}

				sessionPlaybackDataProvider.Dispose();
				// A failure while finalizing the review is only logged, so the user still reaches
				// the main menu below.
				try
				{
					SVClient.instance.FinalizeAdvancedGraphingSessionReview();
				}
				catch (Exception x)
				{
					Debug.LogException(x);
				}


			} else if (SVClient.instance != null && SVClient.instance.IsConnected()) {


				// The page is stopped before it is destroyed further down, and measurement data
				// stops flowing even on pages where the server session is left running.
				if (recording) {
					// The session is not stopped on the server from the CalibrationScreen and EmptyPageScreen pages
					if (!CalibrationScreenMode && !EmptyPageScreenMode)
					{
						if (sessionPauseHandle != null)
						{
							sessionPauseHandle.Detach();
							sessionPauseHandle = null;
						}

						Debug.Log("GraphTrainingLayout Stopping Session");
						SVClient.instance.SVSessionStop();
					}
					// Stop requesting measurement data while we're not on the first training page
					SVClient.instance.RequestMeasurementData(false);
					measurementTypesListReceived = false;
					if (currentPageObject != null)
					{
						currentPageObject.Stop();
					}
				}
				// Don't show the main menu on the pages like CalibrationScreen and EmptyPageScreen
				if (!CalibrationScreenMode && !EmptyPageScreenMode)
				{
					SetMainMenuCurrentFeedback();
				}
				if (currentPageRequiredFeatureSubscriptionScopeHandle != null)
				{
					currentPageRequiredFeatureSubscriptionScopeHandle.Release();
					currentPageRequiredFeatureSubscriptionScopeHandle = null;
				}
				if (currentPageObject != null)
				{
					currentPageObject.Destroy();
					currentPageObject = null;
				}
			}


			// ReviewLastSession goes to the review section; every other value falls through to the
			// main menu.
			if (buttonEnum == MainMenuEnum.ReviewLastSession)
			{
				// This will open the session review screen
				Nav.instance.OpenSection(Nav.Section.LastSessionReview);
				return;
			}

			// This will open the main menu
			Nav.instance.OpenSection(Nav.Section.MainMenu);
		}
	}

	/// <summary>
	/// Handles one frame of the main menu dropdown. Render().AsActiveItem() gives the picked list
	/// item or null, and CheckAndResetIsButtonClicked reports a click on the button itself, which
	/// counts as a MainMenu choice.
	/// </summary>
	private void RenderMainMenuButton()
	{
		object buttonResult = mainmenuButton.Render().AsActiveItem();
		bool buttonClickResult = mainmenuButton.CheckAndResetIsButtonClicked();
		if (buttonResult != null || buttonClickResult) {
			// The cast is only used behind null checks, because a plain button click can leave
			// buttonResult null.
			MainMenuItemData buttonClickData = (MainMenuItemData)buttonResult;

			if (buttonClickResult || (buttonClickData != null && buttonClickData.PageId == MainMenuEnum.MainMenu) || (buttonClickData != null && buttonClickData.PageId == MainMenuEnum.ReviewLastSession)) {
				OnMainMenuButtonClick(buttonClickResult ? MainMenuEnum.MainMenu : buttonClickData.PageId);
			} else if (buttonClickData != null && buttonClickData.PageId == MainMenuEnum.ClinicalControlPanel) {
				ControlPanelsManager.ShowControlPanel(ControlPanelsManager.ControlPanel.Clinical, true);
			} else if (buttonClickData != null && buttonClickData.PageId == MainMenuEnum.SmoothnessDifficultyLevels) {
				// The difficulty dialog is built only once; its answer is read in OnGUI, which
				// sets smoothnessDifficultiesDlg back to null.
				if (smoothnessDifficultiesDlg == null) {
					string DifficultyLevelWording = TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty";

					smoothnessDifficultiesDlg = GUIUtilities.Instance.PromptDialog(DifficultyLevelWording, "Choose " + DifficultyLevelWording, GUIUtilities.DialogWindowModalityClass.High, true);
					List<string> difficulyOptions = new List<string>();
					// Button titles follow the order of ActiveUser.DifficultyLevels, and OnGUI
					// casts the chosen button index back to a DifficultyLevel.
					foreach(ActiveUser.DifficultyLevel diff in ActiveUser.DifficultyLevels) {
						difficulyOptions.Add(diff.Name);
					}
					smoothnessDifficultiesDlg.SetButtonsTitles(difficulyOptions.ToArray());

					lastDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;

					// The page and the movement error alert stay disabled while the dialog is
					// open; OnGUI turns them back on once a choice is made.
					if (currentPageObject != null) {
						currentPageObject.Enabled = false;
					}

					MovementErrorAlert.Enabled = false;
				}
			}
		}
	}

	/// <summary>
	/// Called when the welcome message box is answered. Clearing welcomeWnd stops OnGUI from
	/// rendering it.
	/// </summary>
	private void OnWelcomeMessageBoxAction(DialogWindow.ButtonType btn)
	{
		welcomeWnd = null;

		// Only DontShowAgain stores flags; on the calibration screen a separate flag is stored and
		// the method returns, and on the empty page screen nothing is stored.
		if (btn == DialogWindow.ButtonType.DontShowAgain)
		{
			Debug.Log ("Don't Show Graph Training Message Again");
			if (CalibrationScreenMode) {
				// We are on the Feedback Calibration screen
				if (SVClient.instance.IsHomeVersion) {
					// Mark this flag on the server
					ActiveUser.instance.SetUserFlag ("FirstSettingUp", 1);
				}
				// Mark this flag locally
				PlayerPrefs.SetInt ("FirstTimeFeedbackCalibrationScreen", 1);
				return;
			}
			if (!EmptyPageScreenMode) {
				if (SVClient.instance.IsHomeVersion) {
					// Mark this flag on the server
					ActiveUser.instance.SetUserFlag ("FirstGraphTraining", 1);
				}
				// Mark this flag locally
				PlayerPrefs.SetInt ("FirstGraphTraining", 1);
			}
		}
	}

	/// <summary>
	/// Runs once per GUI event. Dialog answers are polled before the buttons are drawn, so a dialog
	/// closed in this pass no longer disables the controls drawn after it.
	/// </summary>
	void OnGUI()
	{
		UnityEngine.GUI.Box (leftTabRect, "", leftTabStyle);
		UnityEngine.GUI.Box (commonTabRect, "", commonTabStyle);
		UnityEngine.GUI.Box (rightTabRect, "", rightTabStyle);
		// The three tab boxes are drawn before GUI.depth is set.
		GUI.depth = 1;

		// Layout is deferred to here and runs once per request, such as the one set after a
		// difficulty change.
		if (guiNeedsLayout) {
			LayoutGUI ();
			guiNeedsLayout = false;
		}

		if (guiFlags != 0) {
			ProcessGUIFlags ();
		}

		// The second screen follows the session state of the primary display. tellServer is false
		// because the primary display already controls the server session.
		if (secondScreenMode && sessionPlaybackDataProvider == null) {
			if (StatusAlert.GetSessionStarted()) {
				if (!recording) {
					Debug.Log("Primary display started session.");
					StartGraphing(false, 0);
				}
			} else {
				if (recording) {
					Debug.Log("Primary display stopped session.");
					StopGraphing(false);
				}
			}
		}

		if (welcomeWnd != null) {
			welcomeWnd.Render();
		}

		if (licenseStatusAlert != null) {
			licenseStatusAlert.Render();
		}

		GUI.Label(Calc.RectToGUI(HRTextRect), HRText, hrTextStyle.Internal);
		GUI.Label(Calc.RectToGUI(PacerTextRect), PacerText, pacerTextStyle.Internal);

		// The pacer buttons appear only for a live, connected session once an optimal breath rate
		// is known; a null CurrentBehaviour counts as Adaptive.
		if (sessionPlaybackDataProvider == null && SVClient.instance != null && SVClient.instance.IsConnected() && ActiveUser.instance.IsOptimalBreathRateFound) {

			BreathPacerBehaviour behaviour = SVClient.instance.CurrentBehaviour.GetValueOrDefault(BreathPacerBehaviour.Adaptive);
			if (behaviour == BreathPacerBehaviour.Adaptive) {
				if (GUI.Button(minusRect, "-", minusButtonStyle.Internal)) {

					SVClient.instance.DecreaseBreathTime();
					// Restarting the timer from 0 after each step resets the breath rate mode
					// switch countdown.
					breathRateModeSwitchTimer.Start(0f);
					UpdateBreathRateSection(true); //user presses this button
				}
				if (GUI.Button(plusRect, "+", plusButtonStyle.Internal)) {
					SVClient.instance.IncreaseBreathTime();
					breathRateModeSwitchTimer.Start(0f);
					UpdateBreathRateSection(true); //user presses this button
				}
			} else if (behaviour == BreathPacerBehaviour.Custom) {

				// With a custom pacer, either button opens the custom pacer dialog instead of
				// changing the rate directly; the dialog is created once and reused.
				bool ppmDecreaseClicked = false, ppmIncreaseClicked = false;

				ppmDecreaseClicked = GUI.Button(minusRect, "-", minusButtonStyle.Internal) || ppmDecreaseClicked;
				ppmIncreaseClicked = GUI.Button(plusRect, "+", plusButtonStyle.Internal) || ppmIncreaseClicked;
				if(ppmDecreaseClicked || ppmIncreaseClicked) {
					if (customBreathPacerDialog == null) {
						customBreathPacerDialog = new CustomBreathPacerDialog();
					}

					customBreathPacerDialog.ParentRect = mainRect;
					customBreathPacerDialog.Show();
				}
			}
		}

		GUIStyle stl = new GUIStyle(GUI.skin.label);
		stl.normal.textColor = new UnityEngine.Color(0f, 0f, 0f, 1f);

		if (statusAlertWnd != null) {
			DialogWindow.ButtonType result = statusAlertWnd.Value;

			// Unknown means the alert has not been answered yet, so it is checked again on the
			// next GUI pass.
			if (result != DialogWindow.ButtonType.Unknown) {
				string statusAlertWndValueId = (string)statusAlertWnd.ValueId;

				// OK leaves playback through the main menu path; for a live session it shuts the
				// client down.
				if (result == DialogWindow.ButtonType.OK)
				{
					if (sessionPlaybackDataProvider != null) {
						OnMainMenuButtonClick (MainMenuEnum.MainMenu);
					} else {
						SVClient.ShutDown ();
					}
				}
				// The extra option id picks a follow-up: a confirmation about disabling the SCL
				// check, or a device restart after the alert is hidden.
				if (statusAlertWndValueId == GraphLayoutBase.DeviceStatusExtras.DisableSCLOption) {
					ShowConfirmation();
				} else if (statusAlertWndValueId == GraphLayoutBase.DeviceStatusExtras.RestartOption) {
					HideStatusAlert (false);
					SVClient.instance.GenericDevice.TryRestart ();
				}
			}
		}

		if(iFeelBluetoothConnectionDialog.IsShown()) {
			iFeelBluetoothConnectionDialog.Render();
		}

		if(confirmationWnd != null) {
			DialogWindow.ButtonType result = confirmationWnd.Value;
			if (result != DialogWindow.ButtonType.Unknown) {
				confirmationWnd.Close();
				confirmationWnd = null;
				HideStatusAlert(false);
				// Only the Second button disables the SCL check locally; any answer hides the
				// alert and forces a status check.
				if (result == DialogWindow.ButtonType.Second) {
					SVClient.instance.GenericDevice.SetConfigurationOption("SCLCheckEnabledness", "DisabledLocally");
				}

				forceStatusCheck = true;
				// The movement error alert returns only when no playback is running and no other
				// modal dialog is open.
				MovementErrorAlert.Enabled = sessionPlaybackDataProvider == null && smoothnessDifficultiesDlg == null && openReviewConfirmationDlg == null;
			}
		}

		if(openReviewConfirmationDlg != null) {
			DialogWindow.ButtonType result = openReviewConfirmationDlg.Value;
			if (result != DialogWindow.ButtonType.Unknown) {
				CloseOpenSessionReviewDialog();

				// The server is told the review dialog closed only when a client is connected; a
				// Yes answer then opens the review section.
				if(SVClient.instance != null && SVClient.instance.IsConnected()) {
					SVClient.instance.SVSendCloseOpenSessionReviewDialog();
				}

				HideStatusAlert(false);

				if (result == DialogWindow.ButtonType.Yes) {
					Nav.instance.OpenSection(Nav.Section.LastSessionReview);
				}

				forceStatusCheck = true;
			}
		}

		if(smoothnessDifficultiesDlg != null) {
			int valueIndex = smoothnessDifficultiesDlg.Value;
			// A negative Value means no choice yet. Picking the current level changes nothing but
			// still closes the dialog.
			if (valueIndex >= 0) {
				if (((ActiveUser.DifficultyLevel)valueIndex) != ActiveUser.instance.CurrentDifficultyLevel) {
					ActiveUser.instance.CurrentDifficultyLevel = (ActiveUser.DifficultyLevel)valueIndex;

					// The menu item whose text contains the difficulty label is renamed to show
					// the new level name; only the first match is changed.
					for (int i = 0; i < mainmenuButton.ListItemCount; i++) {
						if(mainmenuButton.GetListItemAt(i).Text.Contains(TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty:")) {
							mainmenuButton.GetListItemAt(i).Text = TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
							break;
						}
					}

					lastDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;

					guiNeedsLayout = true;
				}

				smoothnessDifficultiesDlg = null;
				MovementErrorAlert.Enabled = sessionPlaybackDataProvider == null && openReviewConfirmationDlg == null && confirmationWnd == null;
				if (currentPageObject != null) {
					// With no blocking dialog the page is simply re-enabled. Otherwise it is
					// enabled only when lastStatusIgnoreMask is not (StatusIgnoreFlags)(-5) and
					// either the pause was user-initiated or the mask equals
					// (StatusIgnoreFlags)(-2).
					if (statusAlertWnd == null && !iFeelBluetoothConnectionDialog.IsShown() && !gp8BVPSensitivityDialogWindow.IsShown && !emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown) {
						currentPageObject.Enabled = true;
					} else {
						currentPageObject.Enabled = lastStatusIgnoreMask != (StatusAlert.StatusIgnoreFlags) (-5) && (UserInitiatedPause || lastStatusIgnoreMask == (StatusAlert.StatusIgnoreFlags)(-2));
					}
				}
			}
		}

		// The Leave button stays usable behind a status alert only when the ignore mask equals
		// (StatusIgnoreFlags)(-2); otherwise every dialog and alert must be closed.
		if (CalibrationScreenMode && !EmptyPageScreenMode) {
			// On the CalibrationScreen we only need to provide the Leave button
			GUI.enabled = (statusAlertWnd != null && lastStatusIgnoreMask == (StatusAlert.StatusIgnoreFlags) (-2))
				|| (statusAlertWnd == null && confirmationWnd == null && smoothnessDifficultiesDlg == null
					&& !iFeelBluetoothConnectionDialog.IsShown() && !gp8BVPSensitivityDialogWindow.IsShown && !emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown && !MovementErrorAlert.IsShown);
			if (playButton.GUIButton()) {
				Leave ();
			}
			GUI.enabled = true;
		} else if (!EmptyPageScreenMode) {
			// Before recording, the main screen shows a Play button that starts a session and
			// tells the server; the second screen only draws a grayed-out copy.
			if (!recording) {
				if (secondScreenMode) {
					// We are on the secondary screen -> the Play button should be grayed out

					// Play/BD button
					GUI.enabled = false;
					playButton.GUIButtonAsBox();
					GUI.enabled = true;
				}
				else {
					GUI.enabled = !MovementErrorAlert.IsShown;
					if (playButton.GUIButton())
					{
						StartGraphing(true);
					}
					GUI.enabled = true;
				}
			}

			if (recording) {
				// Holding either pause handle means the session is paused, so the same slot shows
				// Resume instead of Pause.
				if(sessionPauseHandle != null || sessionPlaybackPauseHandle != null) {
					GUI.enabled = licenseStatusAlert == null && confirmationWnd == null && smoothnessDifficultiesDlg == null && !MovementErrorAlert.IsShown;
					if (playButton.GUIButton())
					{
						ResumeGraphing();
					}
					GUI.enabled = true;
				} else {
					GUI.enabled = licenseStatusAlert == null && confirmationWnd == null && smoothnessDifficultiesDlg == null && !MovementErrorAlert.IsShown;
					if (pauseButton.GUIButton())
					{
						PauseGraphing();
					}
					GUI.enabled = true;
				}
			}

			// Stop exists only on the main screen of a live session and is enabled only while
			// recording.
			if (!secondScreenMode && sessionPlaybackDataProvider == null) {
				// Stop button
				GUI.enabled = recording && !MovementErrorAlert.IsShown;
				if (stopButton.GUIButton())
				{
					StopGraphing(true);
				}
				GUI.enabled = true;
			}

			// add comment	
			// Commenting is disabled unless a recording is underway
			if(recording && sessionPlaybackDataProvider == null) {
				GUI.enabled = confirmationWnd == null && smoothnessDifficultiesDlg == null;
				GUI.Label (addCommentLabelRect, addCommentLabelText, addCommentLabelStyle.Internal);

				// Pressing Return adds the comment just like the add button does.
				bool isEnterKeyDown = Event.current.isKey &&
					Event.current.type == EventType.KeyDown &&
					Event.current.keyCode == KeyCode.Return;

				GUI.skin.settings.cursorColor = Color.black;
				// get input from commentsField
				commentsTextInputText = commentsTextField.Render (commentsTextInputRect, commentsTextInputText, commentsTextInputStyle.Internal);
				// The comment goes to the page object, and to the server when a live connection is
				// open; the text field keeps its contents afterwards.
				if (GUI.Button (addCommentButtonRect, "", addCommentButtonStyle) || isEnterKeyDown) {
					if (currentPageObject != null)
					{
						currentPageObject.AddComment(commentsTextInputText);
					}
                    if (recording && SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVSessionComment(commentsTextInputText, true);
					}
				}
				GUI.enabled = true;
			}

			// When idle, the second screen offers the review of a session it has recorded, or
			// otherwise tells the user to start one in the main window.
			if (!recording) {
				if (secondScreenMode) {
					if (hasRecordedSession) {
						openSessionReviewButton.Render ();
						if (openSessionReviewButton.CheckAndResetIsButtonClicked ()) {
							Nav.instance.OpenSection (Nav.Section.LastSessionReview);
						}

					} else {
						GUI.Label (playMessageRect, "Start a session in the main " + TeldeTix.Project.Config.Current.ProductName + " window", playMessageStyle.Internal);
					}
				} else {
					GUI.Label (playMessageRect, "Press play to start a session", playMessageStyle.Internal);
				}
			}
		}

		// The page's own GUI is drawn with the same dialog-based enabling rules as the buttons
		// above, and GUI.enabled is set back to true afterwards.
		if(currentPageObject != null) {
			if(!CalibrationScreenMode && !EmptyPageScreenMode) {
				GUI.enabled = confirmationWnd == null && smoothnessDifficultiesDlg == null && !MovementErrorAlert.IsShown;
			} else {
				GUI.enabled = (statusAlertWnd != null && lastStatusIgnoreMask == (StatusAlert.StatusIgnoreFlags) (-2))
					|| (statusAlertWnd == null && confirmationWnd == null && smoothnessDifficultiesDlg == null
						&& !gp8BVPSensitivityDialogWindow.IsShown  && !emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown && !MovementErrorAlert.IsShown);
			}
			currentPageObject.PassOnGUI();
			GUI.enabled = true;
		}

		// Don't allow the main menu to be used while the movement error alert is shown
		bool isMainMenuCurrentlyDisabled = MovementErrorAlert.IsShown;
		
		// GUI.enabled is restored after the menu is drawn, so the disabled state does not leak
		// into the controls drawn after it.
		if(isMainMenuCurrentlyDisabled) {
			GUI.enabled = false;
		}
		RenderMainMenuButton ();
		if(isMainMenuCurrentlyDisabled) {
			GUI.enabled = true;
		}

		userNameButton.GUIButton();

		toggleBottomGraphsVisibilityButton.OnGUI();
		ToggleButton.ToggleStateType toggleBottomGraphsVisibilityButtonState = toggleBottomGraphsVisibilityButton.ToggleState;
		// Switching from on to off brings the bottom graphs back, and switching from off to on
		// hides them; the user's choice is kept in userChoseToHideBottomGraphs.
		if (toggleBottomGraphsVisibilityButtonState == ToggleButton.ToggleStateType.FromOnToOff) {
			userChoseToHideBottomGraphs = false;
			RestoreBottomGraphs();
		} else if (toggleBottomGraphsVisibilityButtonState == ToggleButton.ToggleStateType.FromOffToOn) {
			userChoseToHideBottomGraphs = true;
			HideBottomGraphs();
		}
		// Becomes false once any of the main menu, new graph or screen selector dropdown lists is
		// visible, and at the end it sets the page's AcceptUserInput.
		bool userClickedCurrentDropdownButton = mainmenuButton == null || !mainmenuButton.DropdownListVisible;
		if(newGraphButton != null) {
			// The new graph dropdown is disabled while the secondary graphing screen is still
			// opening.
			GUI.enabled = !Singleton<SecondaryGraphingScreen>.Instance.IsOpening;
			object result = newGraphButton.Render().AsActiveItem();
			if(result != null) {
				DropdownListItemData buttonClickData = (DropdownListItemData)result;

				//This cancels .CheckForSilentRegistration() in SelectPage() in the first screen if we're opening the new graph screen, because
				//it's workable only in the main graphing screen for now
				isCheckingRegistrationSilently = false;

				UpdateDropdownList(newGraphButton);
				// The chosen page id is passed to the secondary screen as its GraphingScreen
				// parameter.
				Singleton<SecondaryGraphingScreen>.Instance.Open(new Dictionary<string, string>() {{"GraphingScreen", buttonClickData.PageId.ToString()}});
			}
			GUI.enabled = true;
			if(userClickedCurrentDropdownButton) {
				userClickedCurrentDropdownButton = !newGraphButton.DropdownListVisible;
			}
		}
		if(screenSelectorButton != null) {
			//As any button with a dropdown list, the user's click only should register when only one button's dropdown list is shown
			//(in theory they're render-locked, but let's keep it cleaner this way)
			screenSelectorButton.CanShowDropdownList = newGraphButton == null || !newGraphButton.DropdownListVisible;
			object result = screenSelectorButton.Render().AsActiveItem();
			if(result != null) {
				DropdownListItemData buttonClickData = (DropdownListItemData)result;

				//This cancels .CheckForSilentRegistration() in SelectPage() in the first screen if we're opening the new graph screen, because
				//it's workable only in the main graphing screen for now
				isCheckingRegistrationSilently = false;
				// Selecting a page here counts as user-triggered, and the selector's dropdown list
				// is updated afterwards.
				SelectPage(buttonClickData.PageId, false); //user-triggered
				UpdateDropdownList(screenSelectorButton);
			}
			if(userClickedCurrentDropdownButton) {
				userClickedCurrentDropdownButton = !screenSelectorButton.DropdownListVisible;
			}
		}

		if(sessionReviewAudioPlayer != null) {
			sessionReviewAudioPlayer.PassOnGUI();
		}

		if(currentPageObject != null) {
			// Clicks aimed at an open dropdown list are kept from reaching the page underneath.
			currentPageObject.AcceptUserInput = userClickedCurrentDropdownButton;
		}

		ControlPanelsManager.PassOnGUI();
	}

	/// <summary>
	/// Pauses every graph, the timer and the audio player, then pauses either the playback or the
	/// live server session. A pause handle is taken only when none is held, so repeated calls never
	/// take a second one; ResumeGraphing closes it.
	/// </summary>
	void PauseGraphing()
	{
		paused = true;
		if(currentPageObject != null)
		{
			currentPageObject.Pause();
		}
		bottomGraphHR.Pause();
		bottomGraphPacer.Pause();
		if(bottomGraphRealPacer != null) {
			bottomGraphRealPacer.Pause();
		}
		hrvSlider.Pause();

		if(sessionPlaybackDataProvider != null) {
			if (sessionPlaybackPauseHandle == null) {
				sessionPlaybackPauseHandle = sessionPlaybackControl.AcquirePauseHandle(SessionPlaybackPauseType.UserInitiated);
			}
		} else if(SVClient.instance != null && SVClient.instance.IsConnected()) {
			Debug.Log("GraphTrainingLayout Pausing Session");
			if (sessionPauseHandle == null) {
				sessionPauseHandle = SVClient.instance.AcquireCurrentSessionPauseHandle(TeldeTix.Session.SessionPauseType.UserInitiated);
			}
		}
		sessionTimer.Pause();
		// Setting forceStatusCheck makes the status be checked again after the pause.
		forceStatusCheck = true;
		if(sessionReviewAudioPlayer != null) {
			sessionReviewAudioPlayer.Pause();
		}
	}

	/// <summary>
	/// Undoes PauseGraphing in the same order: the graphs, then the session pause handle is closed
	/// and set back to null, then the timer and audio resume.
	/// </summary>
	void ResumeGraphing()
	{
		if(currentPageObject != null)
		{
			currentPageObject.Resume();
		}
		bottomGraphHR.Resume();
		bottomGraphPacer.Resume();
		if(bottomGraphRealPacer != null) {
			bottomGraphRealPacer.Resume();
		}
		hrvSlider.Resume();
		paused = false;

		if(sessionPlaybackDataProvider != null) {
			if (sessionPlaybackPauseHandle != null) {
				sessionPlaybackPauseHandle.Close();
				sessionPlaybackPauseHandle = null;
			}
		} else if(SVClient.instance != null && SVClient.instance.IsConnected()) {
			Debug.Log("GraphTrainingLayout Resuming Session");
			if (sessionPauseHandle != null) {
				sessionPauseHandle.Close();
				sessionPauseHandle = null;
			}
		}
		sessionTimer.Resume();
		forceStatusCheck = true;
		if(sessionReviewAudioPlayer != null) {
			sessionReviewAudioPlayer.Play();
		}
	}

	 /// <summary>
	 /// Starts or restarts graphing at startTime. tellServer is true for the local Play button and
	 /// false when the second screen follows the primary display. Graph data is reset and a full
	 /// layout requested only if not already recording.
	 /// </summary>
	 void StartGraphing(bool tellServer, float startTime = 0)
	{
		Debug.Log("StartGraphing tellServer:" + tellServer + ", start time: " + startTime);
		CloseOpenSessionReviewDialog();
		if(!recording) {
			bottomGraphHR.resetData();
			bottomGraphPacer.resetData();
			if(bottomGraphRealPacer != null) {
				bottomGraphRealPacer.resetData();
			}
			layoutFlags = LayoutFlags.All;
		}
		recording = true;
		paused = false;
		forceStatusCheck = true;
		reviewMode = false;

		sessionTimer.Start(startTime);
		
		// If the page was switched (differently enabled devices, movement usage, whatever) allow it to recalculate things now
		if (pageNeedsReloading) {
			ReloadCurrentPage();
		} else {
			// As this is not the first start of this page object and so who knows what its graphs have been through
			// recalibrate them now
			if (currentPageObject != null) {
				if(genericDevice != null) {
					// The channel set comes from the page's type, limited to channels that exist
					// and are active on the client.
					genericDevice.Recalibrate(GraphTrainingPageBase.GetFeedbackChannelSet(currentPageObject.GetType(), new GraphTrainingPageBase.FeedbackChannelFilter() { VerifyChannelsExist = true, ActivationManager = SVClient.instance }));
				}
				currentPageObject.Start(startTime);
			}
		}
		bottomGraphHR.Resume();
		bottomGraphPacer.Resume();
		if(bottomGraphRealPacer != null) {
			bottomGraphRealPacer.Resume();
		}
		hrvSlider.Resume();

		// Tell the SV server to start recording
		if(SVClient.instance != null && SVClient.instance.IsConnected()) {
			if (tellServer) {
				SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Graph Training");
				Debug.Log("GraphTrainingLayout Starting Session");
				SVClient.instance.SVSessionStart();
			}
			SVClient.instance.RequestMeasurementData(true);
		}
	}

	/// <summary>
	/// Ends recording; a call while not recording does nothing. Review mode follows only for a real
	/// training page, and the status alert and stored status are reset.
	/// </summary>
	void StopGraphing(bool tellServer)
	{
		if(recording) {
			recording = false;
			reviewMode = currentPageObject != null && !CalibrationScreenMode && !EmptyPageScreenMode;

			if(currentPageObject != null)
			{
				currentPageObject.Stop();
			}
			bottomGraphHR.Pause();
			bottomGraphPacer.Pause();
			if(bottomGraphRealPacer != null) {
				bottomGraphRealPacer.Pause();
			}
			hrvSlider.Pause();
			HideStatusAlert(true);
			lastStatus = 1;
			lastStatusDescription = string.Empty;
			lastStatusIgnoreMask = StatusAlert.StatusIgnoreFlags.IgnoreAll;

			// Tell the SV server to stop recording
			if(SVClient.instance != null && SVClient.instance.IsConnected()) {
				// The pause handle is closed before the stop, so a session stopped while paused
				// leaves no handle held.
				if (sessionPauseHandle != null) {
					sessionPauseHandle.Close();
					sessionPauseHandle = null;
				}

				if (tellServer) {
					Debug.Log ("GraphTrainingLayout Stopping Session");
					SVClient.instance.SVSessionStop(); //inform server that a session has been stopped
				}

				SVClient.instance.RequestMeasurementData(false);
				measurementTypesListReceived = false;
			}

			// Only a second screen run whose timer passed 2 counts as a recorded session, which
			// makes the review button appear when idle.
			if(secondScreenMode && sessionTimer.Time > 2) {
				hasRecordedSession = true;
			}
		}
	}

	/// <summary>
	/// Closes every other dialog and alert, plus any earlier review prompt, so only the Yes/No
	/// review prompt is shown; its answer is handled in OnGUI.
	/// </summary>
	void ShowOpenReviewConfirmation() {
		if(statusAlertWnd != null) {
			statusAlertWnd.Close();
			statusAlertWnd = null;
		}

		gp8BVPSensitivityDialogWindow.Hide();
		emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
		HideSuggestion();

		if(iFeelBluetoothConnectionDialog.IsShown()) {
			iFeelBluetoothConnectionDialog.Close();
		}

		if(confirmationWnd != null) {
			confirmationWnd.Close();
			confirmationWnd = null;
		}
		if(openReviewConfirmationDlg != null) {
			openReviewConfirmationDlg.Close();
			openReviewConfirmationDlg = null;
		}

		string openSessionReviewDialogMessage = "Would you like to open Detailed Session Review for the last recorded session?";
		openReviewConfirmationDlg = GUIUtilities.Instance.MessageBox("Open Session Review", openSessionReviewDialogMessage, 0.95f, DialogWindow.Type.YesNo, GUIUtilities.DialogWindowModalityClass.Normal, false);
		openReviewConfirmationDlg.ParentRect = mainRect;

		// The movement error alert is turned off while the review prompt is open.
		MovementErrorAlert.Enabled = false;

	}

	/// <summary>
	/// Slides the strip with the numbers, bottom graph and HRV slider by
	/// bottomGraphsVisibilityPercent and moves the rects that depend on it. With a height of 100,
	/// percent 1 gives y = 0 and percent 0 gives y = -100; from y = 0, percent 0.5 gives yOffset =
	/// -50.
	/// </summary>
	void UpdateBottomGraphsPosition() {
        float y = bottomGraphsVisibilityPercent * numbersRect.height - numbersRect.height;
        float yOffset = y - numbersRect.y;
        // Offsets under one pixel are skipped, so nothing is re-laid out for subpixel steps.
        if (Mathf.Abs(yOffset) >= 1) {
            Vector2 offsetVector = new Vector2(0, yOffset);

            // Update the y coordinate first starting from numbersRect
            // and then set it for bottomGraphRect and hrvRect
            numbersRect.y = y;
            bottomGraphRect.y = numbersRect.y;
            hrvRect.y = numbersRect.y;

            hrvSlider.ApplyOffset(offsetVector); // Moves everything inside the hrv slider (no need to perform this very cheap operation at once)

            // Numbers
            numbersBackground.pixelInset = numbersRect;
            // The readouts and text rects move by the same offset, so they keep their places
            // within the strip.
            numbersHRRect.y += yOffset;
            numbersPacerRect.y = numbersRect.y;
            // minusRect and plusRect are GUI.Button rectangles, whose y grows downward, so they
            // move by the negated offset.
            minusRect.y -= yOffset;
            plusRect.y = minusRect.y;
            Vector2 pixelOffset = numbersHRUnitsText.pixelOffset;
            pixelOffset.y += yOffset;
            numbersHRUnitsText.pixelOffset = pixelOffset;
            HRTextRect.y += yOffset;
            pixelOffset = numbersPacerUnitsText.pixelOffset;
            pixelOffset.y += yOffset;
            numbersPacerUnitsText.pixelOffset = pixelOffset;
            PacerTextRect.y += yOffset;

            // Bottom graph
            bottomGraphBackground.pixelInset = bottomGraphRect;
            bottomGraphGrid.graphRect = bottomGraphRect;

            bottomGraphPacer.graphRect.y = bottomGraphRect.y;
            bottomGraphPacer.LayoutAll();

            if(bottomGraphRealPacer != null) {
                bottomGraphRealPacer.graphRect.y = bottomGraphRect.y;
                bottomGraphRealPacer.LayoutAll();
            }

            // The heart rate graph sits directly above the pacer graph inside the bottom graph
            // rect.
            bottomGraphHR.graphRect.y = bottomGraphPacer.graphRect.y + bottomGraphPacer.graphRect.height;
            bottomGraphHR.LayoutAll();

            // Toggle bottom graphs visibility button
            PositionToggleBottomGraphsVisibilityButton();
            
            // The toggle button was just placed, so its pending layout flag is cleared and
            // ProcessGUIFlags will not place it again.
            ClearGUIFlag(GUIFlags.ToggleBottomGraphsVisibilityButton);

            // Position of the toggle bottom graphs visibility button and the corresponding (common for all pages) state UI element (bg, text etc.)
            // Usually it is covered by the bottom graph, so we'll cut mainGraphRect a little

            // But if the user opts to hide the bottom graphs we'll make graph page's bg fill up the vertical space
            float mainGraphOldTopY = mainGraphRect.y;

            // The top of the toggle button frame is turned into a bottom edge for the main graph,
            // with a 5 pixel gap.
            float mainGraphNewTopY = Screen.height - toggleBottomGraphsVisibilityButton.Frame.y + 5;
            mainGraphRect.y = mainGraphNewTopY;
            // Changing y and height by opposite amounts keeps the top edge fixed: y 200 and height
            // 500 moved to y 150 give height 550, so the top stays at 700.
            mainGraphRect.height += mainGraphOldTopY - mainGraphRect.y;

            // The page is laid out again only if its rect really moved.
            if (currentPageObject != null && !Mathf.Approximately(mainGraphRect.y, mainGraphOldTopY)) {
                tabBGTex.pixelInset = mainGraphRect;
                currentPageObject.Layout(mainGraphRect);
            }

            Rect newMainBackgroundPixelInset = mainRect;
            newMainBackgroundPixelInset.y = numbersRect.y + numbersRect.height;
            // The main background starts just above the numbers strip and keeps the top edge of
            // mainRect.
            newMainBackgroundPixelInset.height = mainRect.y + mainRect.height - newMainBackgroundPixelInset.y;
            mainBackground.pixelInset = newMainBackgroundPixelInset;
        }
	}
}
