/*
 * Runs the graph-training screen's per-frame work and the status-alert dialogs it raises. Update
 * polls the client for suggestions, advances playback, reacts to user and screen-size changes,
 * works out the current device or licence status, animates the bottom graphs and keeps the
 * suggestion window in step. In live mode a status change calls ShowStatusAlert or
 * HideStatusAlert. These open or close one dialog and pause or resume the page, bottom graphs,
 * slider and session timer together. In playback mode a single message box blocks the page and
 * pauses playback instead. Both modes share lastStatus, lastStatusDescription,
 * lastStatusIgnoreMask and forceStatusCheck, which decide when status is evaluated again.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Project;
using static GUIUtilities;
using static DialogWindowUtils;
using KeyValuePair = System.Collections.Generic.KeyValuePair<string, string>;
using DeviceStatusExtras = GraphLayoutBase.DeviceStatusExtras;


public partial class GraphTrainingLayout : MonoBehaviour
{
	private void Update()
	{
		if (SVClient.instance != null && SVClient.instance.IsConnected ())
		{
			if (SVClient.instance.IsSuggestionReceived())
			{
				// Only button-less suggestions with a positive display time are stored. The
				// response below is sent for every received suggestion, stored or not.
				if (SVClient.instance.GetSuggestionType () == SVClient.SuggestionType.NoButtons && SVClient.instance.GetSuggestionTime () > 0f
				) {
					// A null text becomes empty so the suggestionText.Length check near the end of
					// Update cannot throw.
					suggestionText = SVClient.instance.GetSuggestionText () ?? "";
					suggestionShowDuration = SVClient.instance.GetSuggestionTime ();
				}
				SVClient.instance.SVSendSuggestionResponse (string.Empty);
			}
		}

		if (sessionPlaybackDataProvider != null && !paused) {
			// During unpaused playback, the playback position follows sessionTimer.Time on every
			// frame.
			OnSessionPlaybackPositionChanged (sessionTimer.Time, false, true);
		}

		ProcessLayoutFlags();

		SelectPage(nextPage);

		// dropdown menu
		if(screenSelectorButton != null) {
			CheckFeedbackAvailable(screenSelectorButton);

			RefreshDropdownList(screenSelectorButton);
		}

		if(newGraphButton != null) {
			CheckFeedbackAvailable(newGraphButton);

			RefreshDropdownList(newGraphButton);
		}

		if (sessionPlaybackDataProvider == null) {
			// The int cast truncates, so a rate of 72.9 is shown as "72".
			HRText = "" + (int)ServerData.GetNonRangedProp (ServerData.LinkProperty.ABS_HEART_RATE);
		}

		UpdateBreathRateSection (false);

		// userChanged also feeds the resize block below, so the buttons are rebuilt with the new
		// user name even when the screen size is unchanged.
		bool userChanged = false;
		if (sessionPlaybackDataProvider == null)
		{
			string newUserName = ActiveUser.instance.NameToDisplay;
			if (userName != newUserName)
			{
				userChanged = true;
				userName = newUserName;
				// A new user leaves review mode and starts with empty bottom graphs, session time
				// and HRV average.
				reviewMode = false;

				if(pageNeedsReloading) {
					ReloadCurrentPage();
				}
				else if (currentPageObject != null) {
					currentPageObject.Reset();
				}

				bottomGraphHR.resetData();
				bottomGraphPacer.resetData();
				if (bottomGraphRealPacer != null)
					bottomGraphRealPacer.resetData();

				SessionTime = "";
				HRVAverage = "";

				bool oldRecording = recording;
				// recording is forced to true only for this ProcessLayoutFlags call and then
				// restored, so the rest of the frame sees the real value.
				recording = true;
				ProcessLayoutFlags();
				recording = oldRecording;
			}
		}

		// handle second monitor feedback channel set update
		if (secondScreenMode && sessionPlaybackDataProvider == null)
		{
			FeedbackChannelHandleSet fcSet = SVClient.instance.LoadedFeedbackChannelSet;
			if (fcSet != null || loadedFeedbackChannelSet != null)
			{
				// Both null skips the update. One null, or two unequal sets, stores the client's
				// set. For example, the client dropping its set (fcSet null) clears
				// loadedFeedbackChannelSet.
				if (fcSet == null || loadedFeedbackChannelSet == null || !(loadedFeedbackChannelSet.Equals (fcSet)))
				{
					loadedFeedbackChannelSet = fcSet;

					// The default page is switched only while fewer than two secondary graphing
					// screens exist.
					if (Singleton<SecondaryGraphingScreen>.Instance.Count < 2)
						SelectPage (GetFeedbackDefaultPage(GetSecondaryScreenFeedback(SVClient.instance, loadedFeedbackChannelSet)));
				}
			}
		}

		// screen resize handling
		if (Screen.width >= minScreenWidth && Screen.height >= minScreenHeight && (userChanged ||
		    screenWidth != Screen.width || screenHeight != Screen.height))
		{
			// Buttons are rebuilt only when the width crosses 1024 in either direction, or when
			// the user changed. For example, 900 to 1280 takes this large branch, while 1280 to
			// 1440 only lays out again. If the screen is below the minimum size, the whole block
			// is skipped and screenWidth is not updated, so the change is still seen once the
			// screen is large enough.
			if((userChanged || screenWidth < 1024) && Screen.width >= 1024)	// width to large
			{
				KeyValuePair mainMenuButtonTitle = GetMainMenuButtonTitle();
				mainmenuButton = CreateMainMenuButton(mainMenuButtonTitle.Key, mainMenuButtonTitle.Value);

				if (CalibrationScreenMode)
				{
					playButton = new RollButton(RollButton.Type.Default, "continue to training");
					userNameButton = new RollButton(RollButton.Type.UserNameNoHighlight, userName);
				}
				else if(EmptyPageScreenMode)
				{
					userNameButton = new RollButton(RollButton.Type.UserNameNoHighlight, userName);
				}
				else
				{
					playButton = new RollButton(RollButton.Type.Start, "play");
					pauseButton = new RollButton(RollButton.Type.Pause, "pause");
					stopButton = new RollButton(RollButton.Type.Stop, "stop");
					userNameButton = new RollButton(RollButton.Type.UserNameNoHighlight, userName);

					openSessionReviewButton = CreateOpenSessionReviewButton();

					// Large layout uses size 15 for labels and play messages and size 16 for
					// comment input. The small branch uses 12 for all three.
					addCommentLabelStyle.font = Calc.DefaultFontProvider.GetFont(15);
					playMessageStyle.font = addCommentLabelStyle.font;
					commentsTextInputStyle.font = Calc.DefaultFontProvider.GetFont(16);
				}

				if (screenSelectorButton != null)
				{
					screenSelectorButton.ButtonFontSize = 15;
				}
				if (newGraphButton != null)
				{
					newGraphButton.ButtonFontSize = 15;
				}
			}
			else if((userChanged || screenWidth >= 1024) && Screen.width < 1024)	// width to small
			{
				KeyValuePair mainMenuButtonTitle = GetMainMenuButtonTitle();
				mainmenuButton = CreateMainMenuButton(mainMenuButtonTitle.Key, mainMenuButtonTitle.Value);

				if (CalibrationScreenMode)
				{
					playButton = new RollButton(RollButton.Type.DefaultSmall, "continue to training");
					userNameButton = new RollButton(RollButton.Type.UserNameSmallNoHighlight, userName);
				}
				else if(EmptyPageScreenMode)
				{
					userNameButton = new RollButton(RollButton.Type.UserNameSmallNoHighlight, userName);
				}
				else
				{
					playButton = new RollButton(RollButton.Type.StartSmall, "play");
					pauseButton = new RollButton(RollButton.Type.PauseSmall, "pause");
					stopButton = new RollButton(RollButton.Type.StopSmall, "stop");
					userNameButton = new RollButton(RollButton.Type.UserNameSmallNoHighlight, userName);

					openSessionReviewButton = CreateOpenSessionReviewButton();

					addCommentLabelStyle.font = Calc.DefaultFontProvider.GetFont(12);
					playMessageStyle.font = addCommentLabelStyle.font;
					commentsTextInputStyle.font = addCommentLabelStyle.font;
				}

				if (screenSelectorButton != null)
				{
					screenSelectorButton.ButtonFontSize = 12;
				}
				if (newGraphButton != null)
				{
					newGraphButton.ButtonFontSize = 12;
				}
			}

			// The size is stored after rebuilding so the next frame sees no change unless the
			// screen moves again.
			screenWidth = Screen.width;
			screenHeight = Screen.height;
			LayoutAll();
		}


		// check experience measurement types list
		if (!measurementTypesListReceived && sessionPlaybackDataProvider == null)
		{
			if (SVClient.instance && SVClient.instance.IsConnected ())
				measurementTypesListReceived = SVClient.instance.IsReady;

			if (measurementTypesListReceived && currentPageObject != null && recording)
			{
				// restart measurements to avoid short recording issue caused by a possible slow RPC call
				currentPageObject.Restart ();
				// After Restart, the page is paused again so it matches the paused state this
				// layout holds.
				if (paused)
					currentPageObject.Pause ();
			}
		}

		if (currentPageObject != null)
			currentPageObject.PassUpdate();

		if (sessionPlaybackDataProvider == null)
		{
			// check status
			StatusAlert.StatusIgnoreFlags si_flags = StatusAlert.StatusIgnoreFlags.None;
			if (recording) {
				if (IgnoreStatusAlerts) {
					// OR-ing the complement of these two flags sets every other ignore bit, so
					// during a recording with alerts ignored only licence and online-service
					// problems still count.
					si_flags |= ~(StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus | StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError);
				}
				// An active session pause handle also ignores session-related status.
				if (sessionPauseHandle != null) {
					si_flags |= StatusAlert.StatusIgnoreFlags.IgnoreSession;
				}
			}
			else {
				// When not recording, every ignore bit except IgnoreAliveOnlineError is set,
				// so only online-service status is reported.
				si_flags = ~StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError;
			}

			StatusAlert.StatusIgnoreFlags mask = StatusAlert.GetStatusIgnoreMask (si_flags);
			bool resumingFromMovementAlert = false;
			// While none of these dialogs is open, forceStatusCheck is set on every frame, so
			// status is evaluated every frame. HideStatusAlert is then called with force false.
			// When one of them is open, it gets force true.
			if (!iFeelBluetoothConnectionDialog.IsShown() && confirmationWnd == null && statusAlertWnd == null
				&& !gp8BVPSensitivityDialogWindow.IsShown && openReviewConfirmationDlg == null
				&& !emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown && !MovementErrorAlert.IsShown)
			{
				forceStatusCheck = true;
				resumingFromMovementAlert = true;
			}
			// Status is evaluated again when forced, when the pausing status changes, or when its
			// description text changes.
			if (forceStatusCheck || StatusAlert.GetStatusAsPausing (si_flags) != lastStatus || lastStatusDescription != StatusAlert.GetStatusString (si_flags)) {
				forceStatusCheck = false;

				// ErrorStatus opens an alert and OK closes it. Any other value leaves the windows
				// as they are, but the new status is still recorded below.
				if (StatusAlert.GetStatusAsPausing (si_flags) == (int)ClientBase.SessionTimerPauseType.ErrorStatus)
				{
					ShowStatusAlert (si_flags);
				} else if (StatusAlert.GetStatusAsPausing (si_flags) == (int)ClientBase.SessionTimerPauseType.OK)
				{
					HideStatusAlert (!resumingFromMovementAlert);
				}

				lastStatus = StatusAlert.GetStatusAsPausing (si_flags);
				lastStatusDescription = StatusAlert.GetStatusString (si_flags);
				lastStatusIgnoreMask = mask;
			}

			// In empty-page mode the layout leaves on the first frame where status is OK and the
			// iFeel dialog is closed.
			if (EmptyPageScreenMode && StatusAlert.GetStatusAsPausing (si_flags) == (int)ClientBase.SessionTimerPauseType.OK && !iFeelBluetoothConnectionDialog.IsShown())
			{
				Leave();
			}
		}
		else
		{
			// playback sessionPlaybackDataProvider
			StatusAlert.StatusIgnoreFlags si_flags = ~(StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus | StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError);
			// Playback uses the same flags as a recording with alerts ignored, but reads GetStatus
			// rather than GetStatusAsPausing.
			int status = StatusAlert.GetStatus(si_flags);
			string statusDesc = StatusAlert.GetStatusString(si_flags);
			StatusAlert.StatusIgnoreFlags ignoreMask = StatusAlert.GetStatusIgnoreMask (si_flags);

			if (forceStatusCheck || status != lastStatus || statusDesc != lastStatusDescription)
			{
				forceStatusCheck = false;

				// License violation
				bool licenseStatusAlert_WasShown = (licenseStatusAlert != null);
				// Any existing box is closed and rebuilt on every status change, so its text
				// follows the latest description. licenseStatusAlert_WasShown keeps the earlier
				// state for the pause and resume decision below.
				if (licenseStatusAlert != null)
				{
					licenseStatusAlert.Hide();
					licenseStatusAlert = null;
				}

				if (status != (int)ClientBase.SessionTimerPauseType.OK)
				{
					DialogWindow.Type licenseMessageBoxType;
					// An OK-only box is used when the mask is exactly the complement of
					// IgnoreLicenseStatus. Every other mask gets Yes/No.
					if (ignoreMask == ~StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus)
						licenseMessageBoxType = DialogWindow.Type.OK;
					else
						licenseMessageBoxType = DialogWindow.Type.YesNo;
					
					licenseStatusAlert = new MessageBox(new MessageBoxParameters() { Caption = StatusAlert.GetDeviceString(si_flags), Text = statusDesc,
						DialogWindowType = licenseMessageBoxType, TextAlignment = TextAnchor.MiddleCenter, Action = (DialogWindow.ButtonType btn) => {
							// The field is cleared inside the callback because the box has closed.
							// OK or Yes shuts the application down, and any other button returns
							// to the main menu.
							licenseStatusAlert = null;
							if(btn == DialogWindow.ButtonType.OK || btn == DialogWindow.ButtonType.Yes) {
								// OK - shut down application
								SVClient.ShutDown();
							}
							else {
								// Cancel - return to main menu
								OnMainMenuButtonClick(MainMenuEnum.MainMenu);
							}
						}});

					licenseStatusAlert.Show();
				}

				lastStatus = status;
				lastStatusDescription = statusDesc;
				lastStatusIgnoreMask = ignoreMask;

				if (currentPageObject != null)
				{
					// The page and both selector buttons are usable only while no licence box is
					// open.
					currentPageObject.Enabled = (licenseStatusAlert == null);
				}
				if(screenSelectorButton != null)
				{
					screenSelectorButton.Enabled = (licenseStatusAlert == null);
				}
				if(newGraphButton != null)
				{
					newGraphButton.Enabled = (licenseStatusAlert == null);
				}

				if (licenseStatusAlert != null)
				{
					// Playback is paused only on the change from no box to a box, and only if it
					// was not already paused. licenseStatusAlertPausedSessionPlayback records
					// whether this code did the pausing.
					if (!licenseStatusAlert_WasShown)
					{
						// pause session playback
						if (sessionPlaybackPauseHandle == null)
						{
							licenseStatusAlertPausedSessionPlayback = true;
							PauseGraphing();
						}
						else
							licenseStatusAlertPausedSessionPlayback = false;
					}
				}
				else if (licenseStatusAlert_WasShown)
				{
					// Resume session playback
					if (sessionPlaybackPauseHandle != null && licenseStatusAlertPausedSessionPlayback)
					{
						// Resume undoes only this code's own pause. If the user had already paused
						// before the box appeared, the flag is false and playback stays paused.
						ResumeGraphing();
					}

					licenseStatusAlertPausedSessionPlayback = false;
				}
			}
		}

		// animate bottom graph collapsing
		if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Appearing)
		{
			// Appearing adds speed times frame time to the percent while the speed decays. For
			// example, speed 2, acceleration 4 and a 0.1 s frame give percent +0.2 and a new speed
			// of 1.6.
			bottomGraphsVisibilityPercent += bottomGraphsSlidingSpeedPercent * UnityEngine.Time.deltaTime;
			
			bottomGraphsSlidingSpeedPercent -= bottomGraphsSlidingAccelerationPercent * UnityEngine.Time.deltaTime;
			
			// The animation ends when the speed runs out or the graphs are fully shown. Either way
			// it snaps to exactly 1.
			if (bottomGraphsSlidingSpeedPercent <= 0f || bottomGraphsVisibilityPercent >= 1f)
			{
				bottomGraphsSlidingSpeedPercent = 0f;
				bottomGraphsVisibilityState = BottomGraphsVisibilityState.Normal;
				bottomGraphsVisibilityPercent = 1f;
			}
			
			// The bottom-graph GUI flag is raised on every animating frame.
			guiFlags |= GUIFlags.BottomGraphs;
		}
		else if (bottomGraphsVisibilityState == BottomGraphsVisibilityState.Disappearing)
		{
			// Disappearing speeds up as it goes. For example, percent 0.5, speed 1, acceleration 2
			// and a 0.1 s frame give percent 0.4 and speed 1.2.
			bottomGraphsVisibilityPercent -= bottomGraphsSlidingSpeedPercent * UnityEngine.Time.deltaTime;
			
			bottomGraphsSlidingSpeedPercent += bottomGraphsSlidingAccelerationPercent * UnityEngine.Time.deltaTime;
			
			// Components are disabled only once the percent reaches 0. RestoreBottomGraphs turns
			// them back on.
			if (bottomGraphsVisibilityPercent <= 0f)
			{
				bottomGraphsSlidingSpeedPercent = 0f;
				bottomGraphsVisibilityState = BottomGraphsVisibilityState.Hidden;
				bottomGraphsVisibilityPercent = 0f;
				
				hrvSlider.Visible = false;
				
				numbersBackground.enabled = false;
				numbersHRUnitsText.enabled = false;
				numbersPacerUnitsText.enabled = false;
				
				bottomGraphBackground.enabled = false;
				bottomGraphGrid.enabled = false;
				bottomGraphPacer.enabled = false;
				if (bottomGraphRealPacer != null)
					bottomGraphRealPacer.enabled = false;
				bottomGraphHR.enabled = false;
			}
			
			guiFlags |= GUIFlags.BottomGraphs;
		}

		// check iFeel Device status (and update device link if active)
		if (iFeelBluetoothConnectionDialog.IsShown())
		{
			// The iFeel dialog is updated only while it is shown.
			iFeelBluetoothConnectionDialog.Update();
		}

		// check difficulty levels
		if (sessionPlaybackDataProvider == null && mainmenuButton != null && SVClient.instance != null && SVClient.instance.IsClinicalVersion &&
			ActiveUser.DifficultyLevel.Count > 0 && lastDifficultyLevel != ActiveUser.instance.CurrentDifficultyLevel &&
			lastDifficultyLevel != ActiveUser.instance.CurrentDifficultyLevel)
		{
			// Only the first menu item containing "<wording> Difficulty:" is rewritten with the
			// current level's name.
			for(int i = 0; i < mainmenuButton.ListItemCount; i++)
			{
				if (mainmenuButton.GetListItemAt(i).Text.Contains(Config.Current.SmoothnessWordingCapitalized + " Difficulty:"))
				{
					mainmenuButton.GetListItemAt(i).Text = Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
					break;
				}
			}

			// lastDifficultyLevel is updated even when no item matched, so the search is not
			// repeated until the level changes again.
			lastDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;
			guiNeedsLayout = true;
		}

		if (sessionPlaybackDataProvider == null)
		{
			// Suggestions use the same no-open-dialog test as the status check above.
			bool showSuggestion = !iFeelBluetoothConnectionDialog.IsShown() && confirmationWnd == null && statusAlertWnd == null
				&& !gp8BVPSensitivityDialogWindow.IsShown && openReviewConfirmationDlg == null
				&& !emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown && !MovementErrorAlert.IsShown;

			// ShowSuggestion is called on every qualifying frame while suggestionText is
			// non-empty.
			if (showSuggestion && suggestionText.Length != 0) {
				ShowSuggestion();
			} else if (suggestionWnd != null) {
				// An open suggestion closes when a dialog appears or when hideSuggestionTime has
				// passed on the real-time clock.
				if (!showSuggestion || hideSuggestionTime < UnityEngine.Time.realtimeSinceStartup) {
					HideSuggestion();
				}
			}
		}
	}


	private bool UserInitiatedPause
	{
		get
		{
			// In playback, a pause handle or any pending user-initiated playback pause counts as
			// paused. Live mode checks the session pause handle, then the current session's
			// user-initiated count, but only when a session exists.
			bool pausedStatus = false;

			if (sessionPlaybackDataProvider != null)
			{
				pausedStatus = sessionPlaybackPauseHandle != null ||
					sessionPlaybackControl.PauseRequestCount [TeldeTix.SessionPlayback.SessionPlaybackPauseType.UserInitiated] > 0;
			}
			else
			{
				pausedStatus = sessionPauseHandle != null;

				if (!pausedStatus && SVClient.instance.CurrentSession != null)
					pausedStatus = SVClient.instance.CurrentSession.PauseRequestCount [TeldeTix.Session.SessionPauseType.UserInitiated] > 0;
			}

			return pausedStatus;
		}
	}


	/// <summary>
	/// Returns at once while a confirmation or review dialog is open, so nothing is shown or
	/// paused. Otherwise it closes any existing alert, hides the other dialogs and the suggestion,
	/// opens at most one new dialog for the mask, and then pauses through OnStatusAlertShown.
	/// </summary>
	void ShowStatusAlert (StatusAlert.StatusIgnoreFlags statusIgnoreFlags)
	{
		if (confirmationWnd != null || openReviewConfirmationDlg != null) {
			return;
		}

		bool userInitiatedPause = UserInitiatedPause;

		if (statusAlertWnd != null)
		{
			statusAlertWnd.Close ();
			statusAlertWnd = null;
		}

		gp8BVPSensitivityDialogWindow.Hide();
		emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
		HideSuggestion();

		StatusAlert.StatusIgnoreFlags mask = StatusAlert.GetStatusIgnoreMask (statusIgnoreFlags);
		// While the movement alert is up, only the iFeel dialog is closed and the session is
		// paused. No other dialog is opened.
		if (MovementErrorAlert.IsShown)
		{
			//ignore other alert boxes when already movement focused alerted (it should be shown over GraphTraining).
			iFeelBluetoothConnectionDialog.Close ();
			OnStatusAlertShown (userInitiatedPause, mask);
			return;
		}
			
		// Each flag is true only when the mask equals exactly the complement of that one ignore
		// bit.
		bool ignoreMovements = (mask == ~StatusAlert.StatusIgnoreFlags.IgnoreDevice);
		bool ignoreStatusMessages = (mask == ~StatusAlert.StatusIgnoreFlags.IgnoreLicenseStatus);
		bool ignoreCoherenceMessages = (mask == ~StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError);
		bool ignoreInvalidDataMessages = (mask == ~StatusAlert.StatusIgnoreFlags.IgnoreSession);

		DialogWindow.Type dlgType = DialogWindow.Type.NoButtons;
		string statusText = StatusAlert.GetStatusString(statusIgnoreFlags);
															 
		if (ignoreMovements)
		{
			string currentHRSource = String.Empty;
			string currentHRSourceUser2 = String.Empty;

			// Without option objects, the saved HR sources stay empty strings when passed to
			// NeedToShow.
			if (gp8HRSourceOptions != null)
			{
				currentHRSource = gp8HRSourceOptions.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
			}

			if (gp8User2HRSourceOptions != null)
			{
				currentHRSourceUser2 = gp8User2HRSourceOptions.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
			}

			if (iFeelBluetoothConnectionDialog.NeedToShow(currentHRSource, currentHRSourceUser2) && !iFeelBluetoothConnectionDialog.IsShown ())
			{
				iFeelBluetoothConnectionDialog.Show();
			}
		}

		// While the iFeel dialog is shown, no other dialog opens, but the session is still paused
		// below.
		if (!iFeelBluetoothConnectionDialog.IsShown())
		{
			// The BVP sensitivity dialog needs a GP8 device whose sensor type is "BVP" and which
			// is not calibrating, with no user pause.
			if (ignoreMovements && !userInitiatedPause && SVClient.instance.DeviceExists("GP8") &&
				SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.SensorType].Value == "BVP" &&
				SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.IsCalibrating].Value != "Yes")
			{
				gp8BVPSensitivityDialogWindow.Show (StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), statusText, DialogWindowModalityClass.Normal, false);
				gp8BVPSensitivityDialogWindow.LayoutInRect(mainRect);
			}
			else if (ignoreMovements && !userInitiatedPause && SVClient.instance.DeviceExists("HMD"))
			{
				emWaveAdapterExtraSignalQualityCheckDialogWindow.Show (StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), statusText, DialogWindowModalityClass.Normal, false);

				string restartButtonText = SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.RestartOption].Value;
				// A restart button is added only for a pausing error with a non-empty restart
				// label. Clicking it closes the alerts and then asks the device to restart.
				if (SVClient.instance.GenericDevice.LastErrorKind == DeviceErrorKind.PausingError && !string.IsNullOrEmpty(restartButtonText))
				{
					emWaveAdapterExtraSignalQualityCheckDialogWindow.AddExtraButton (restartButtonText,
						() => {
							HideStatusAlert();
							SVClient.instance.GenericDevice.TryRestart();
						});
				}
				emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(mainRect);
			}
			else if (ignoreStatusMessages | ignoreCoherenceMessages ||
				(!userInitiatedPause && (ignoreMovements | ignoreInvalidDataMessages)) || (userInitiatedPause & ignoreInvalidDataMessages))
			{
				string disableSCLButtonText = "";
				string restartButtonText = "";

				// A licence problem gets an OK button. A device pausing error with a restart or
				// disable-SCL label gets custom buttons. Anything else stays button-less.
				if (ignoreStatusMessages)
				{
					dlgType = DialogWindow.Type.OK;
				}
				else if (ignoreMovements && SVClient.instance.GenericDevice.LastErrorKind == DeviceErrorKind.PausingError)
				{
					disableSCLButtonText = SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.DisableSCLOption].Value;
					restartButtonText = SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.RestartOption].Value;
					if (!String.IsNullOrEmpty(restartButtonText) || !String.IsNullOrEmpty(disableSCLButtonText))
					{
						dlgType = DialogWindow.Type.CustomButtons;
					}
				}

				// Session-mask alerts use Normal modality and all others use High.
				statusAlertWnd = GUIUtilities.Instance.MessageBox (StatusAlert.GetDeviceString(statusIgnoreFlags), statusText, dlgType, ignoreInvalidDataMessages ? DialogWindowModalityClass.Normal : DialogWindowModalityClass.High, false);
				if (dlgType == DialogWindow.Type.CustomButtons) {
					// Each custom button's Id is the matching DeviceStatusExtras key. The last
					// branch is reached only when just the disable-SCL label is non-empty, because
					// custom buttons need at least one label.
					if (!String.IsNullOrEmpty(restartButtonText) && !String.IsNullOrEmpty(disableSCLButtonText)) {
						statusAlertWnd.SetButtons(new ButtonAttributes[] {new ButtonAttributes {Text = restartButtonText, Id = DeviceStatusExtras.RestartOption},
							new ButtonAttributes {Text = disableSCLButtonText, Id = DeviceStatusExtras.DisableSCLOption}
						});
					}
					else if(!String.IsNullOrEmpty(restartButtonText)) {
						statusAlertWnd.SetButtons(new ButtonAttributes[] {
						new ButtonAttributes {Text = restartButtonText, Id = DeviceStatusExtras.RestartOption}
						});
					}
					else {
						statusAlertWnd.SetButtons(new ButtonAttributes[] {
						new ButtonAttributes {Text = disableSCLButtonText, Id = DeviceStatusExtras.DisableSCLOption}
						});
					}
				}
				// The maximum button height scales with layout, so a ratio of 0.8 gives 28.
				statusAlertWnd.SetButtonMaxHeight (35f * FontProvider.LayoutVerticalRatio);

				statusAlertWnd.ParentRect = mainRect;
			}
		}

		OnStatusAlertShown (userInitiatedPause, mask);
	}

	void OnStatusAlertShown(bool userInitiatedPause, StatusAlert.StatusIgnoreFlags statusIgnoreMask)
	{
		// Page enablement is left alone while the difficulties dialog is open. Otherwise the page
		// stays usable only with no movement alert, a mask other than the online-error one, and
		// either a user pause or the session mask.
		if (currentPageObject != null && smoothnessDifficultiesDlg == null)
		{
			currentPageObject.Enabled = !MovementErrorAlert.IsShown &&
				(statusIgnoreMask != ~StatusAlert.StatusIgnoreFlags.IgnoreAliveOnlineError) &&
				(userInitiatedPause || statusIgnoreMask == ~StatusAlert.StatusIgnoreFlags.IgnoreSession);
		}

		// pause game
		if (recording && !paused) {
			paused = true;
			if (currentPageObject != null)
				currentPageObject.Pause ();
			bottomGraphHR.Pause();
			bottomGraphPacer.Pause();
			if (bottomGraphRealPacer != null)
				bottomGraphRealPacer.Pause ();
			hrvSlider.Pause ();
			sessionTimer.Pause ();
		}
	}

	/// <summary>
	/// Closes every other alert, dialog and suggestion before opening the two-button Cancel/OK
	/// confirmation. Its caption comes from the lastStatusIgnoreMask that Update stored. While
	/// confirmationWnd is set, ShowStatusAlert and HideStatusAlert return early and Update stops
	/// forcing status checks.
	/// </summary>
	void ShowConfirmation ()
	{
		if (statusAlertWnd != null)
		{
			statusAlertWnd.Close ();
			statusAlertWnd = null;
		}

		gp8BVPSensitivityDialogWindow.Hide();
		emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
		HideSuggestion();

		if (iFeelBluetoothConnectionDialog.IsShown())
		{
			iFeelBluetoothConnectionDialog.Close();
		}
		CloseOpenSessionReviewDialog ();

		if (confirmationWnd != null)
		{
			confirmationWnd.Close ();
			confirmationWnd = null;
		}

		string message = "If you disable skin conductance Alive will not know if any of the IOM sensors are attached.\n\nIf you have low skin conductance try adding moisturizer to the fingers connected to the two finger sensors with the thinner cords.\n\nIf your skin conductance sensors are broken, or you want to train only with heart rate, press OK to disable skin conductance readings until Alive is restarted.";
		// When a GP8 device exists, its wording replaces the default message.
		if (SVClient.instance.DeviceExists("GP8"))
		{
			message = "If you disable skin conductance Alive will not know if any of the GP8 sensors are attached.\n\nIf your skin conductance sensors are broken, or you want to train only with heart rate, press OK to disable skin conductance readings until Alive is restarted.";
		}

		confirmationWnd = GUIUtilities.Instance.MessageBox (StatusAlert.GetDeviceString(lastStatusIgnoreMask),
			message,
			0.95f, DialogWindow.Type.CustomButtons, DialogWindowModalityClass.Normal, false);
		confirmationWnd.SetButtonsTitles (new string[] { "Cancel", "OK" });
		confirmationWnd.SetButtonMaxHeight (35f * FontProvider.LayoutVerticalRatio);

		confirmationWnd.ParentRect = mainRect;
		// The movement alert is disabled while the confirmation is up.
		MovementErrorAlert.Enabled = false;
	}

	void HideStatusAlert(bool force = false)
	{
		// Same guard as ShowStatusAlert: an open confirmation or review dialog keeps the current
		// alert state.
		if (confirmationWnd != null || openReviewConfirmationDlg != null) {
			return;
		}
		if (statusAlertWnd != null || iFeelBluetoothConnectionDialog.IsShown() || gp8BVPSensitivityDialogWindow.IsShown || emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown)
		{
			if (statusAlertWnd != null)
			{
				statusAlertWnd.Close ();
				statusAlertWnd = null;
			}

			gp8BVPSensitivityDialogWindow.Hide();
			emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
			// The iFeel dialog closes only when forced, for example when status returned to OK
			// while that dialog was open.
			if (force && iFeelBluetoothConnectionDialog.IsShown())	// if dialog is no longer relevant
				iFeelBluetoothConnectionDialog.Close();

			// Recalibration uses only feedback channels that exist for the current page's type. It
			// runs after any dialog was closed, or when forced even if none was open.
			if (genericDevice != null && currentPageObject != null)
			{
				// GP8, etc devices
				genericDevice.Recalibrate(GraphTrainingPageBase.GetFeedbackChannelSet(currentPageObject.GetType(), new GraphTrainingPageBase.FeedbackChannelFilter { VerifyChannelsExist = true, ActivationManager = SVClient.instance }));
			}
		}
		else if (force && genericDevice != null && currentPageObject != null)
		{
			// GP8, etc devices
			genericDevice.Recalibrate(GraphTrainingPageBase.GetFeedbackChannelSet(currentPageObject.GetType(), new GraphTrainingPageBase.FeedbackChannelFilter { VerifyChannelsExist = true, ActivationManager = SVClient.instance }));
		}

		if (currentPageObject != null && smoothnessDifficultiesDlg == null)
		{
			currentPageObject.Enabled = true;
		}

		// resume game
		if (recording && paused && sessionPauseHandle == null && sessionPlaybackPauseHandle == null) {
			paused = false;
			if (currentPageObject != null)
				currentPageObject.Resume ();
			bottomGraphHR.Resume ();
			bottomGraphPacer.Resume ();
			if (bottomGraphRealPacer != null)
				bottomGraphRealPacer.Resume ();
			hrvSlider.Resume ();
			sessionTimer.Resume ();
		}
	}


	void LayoutGUI ()
	{
		// Either dimension below 1024x768 selects the small fonts, so 1280x720 is laid out small.
		if (Screen.width < 1024 || Screen.height < 768)
		{
			minusButtonStyle.font = Calc.DefaultFontProvider.GetFont(16);
			plusButtonStyle.font = Calc.DefaultFontProvider.GetFont(16);
			hrTextStyle.font = Calc.DefaultFontProvider.GetFont(30);
			pacerTextStyle.font = hrTextStyle.font;
		}
		else
		{
			minusButtonStyle.font = Calc.DefaultFontProvider.GetFont(24);
			plusButtonStyle.font = Calc.DefaultFontProvider.GetFont(24);
			hrTextStyle.font = Calc.DefaultFontProvider.GetFont(42);
			pacerTextStyle.font = hrTextStyle.font;
		}
	}

	void HideBottomGraphs()
	{
		toggleBottomGraphsVisibilityButton.Title = "Show";
		
		bottomGraphsVisibilityState = BottomGraphsVisibilityState.Disappearing;
		// The percent starts at 0, so Update's Disappearing step reaches the hidden state and
		// disables the components.
		bottomGraphsVisibilityPercent = 0f;
	}

	void RestoreBottomGraphs ()
	{
		toggleBottomGraphsVisibilityButton.Title = "Hide";

		// Components are enabled first and the percent is set to 1, so Update's Appearing step
		// completes on its next frame.
		bottomGraphsVisibilityPercent = 1f;

		hrvSlider.Visible = true;
		numbersBackground.enabled = true;
		numbersHRUnitsText.enabled = true;
		numbersPacerUnitsText.enabled = true;

		bottomGraphBackground.enabled = true;
		bottomGraphGrid.enabled = true;
		bottomGraphPacer.enabled = true;
		if (bottomGraphRealPacer != null)
			bottomGraphRealPacer.enabled = true;
		bottomGraphHR.enabled = true;

		bottomGraphsVisibilityState = BottomGraphsVisibilityState.Appearing;
	}

	void SetMainMenuCurrentFeedback()
	{
		// These pages, and the Count sentinel, never change the user's feedback setting.
		if (currentPage == PageEnum.Count || currentPage == PageEnum.PagePacer || currentPage == PageEnum.PageRawBVPTrace || currentPage == PageEnum.PageEmotionQuadrants || currentPage == PageEnum.PageMoodMe || 
			currentPage == PageEnum.PageSimpleAutomaticFeedback || currentPage == PageEnum.PageFullMonitoringSmoothness)
			return;

		PageDataEntry pageData = FindPageDataEntry(currentPage);
		if (pageData.PageRuntimeType == null)
			return;
		
		FeedbackChannelHandleSet handleSet = GraphTrainingPageBase.GetFeedbackChannelSet(pageData.PageRuntimeType);
		if (handleSet == null)
			return;
		
		// Feedback is assigned only when the primary channel class is "HRV", or when the current
		// page is that class's calibration page. For example, "HRV" on any eligible page is
		// stored.
		if (handleSet.PrimaryFeedbackChannelHandle.ClassName != "HRV" && currentPage != GetFeedbackCalibrationPage(handleSet.PrimaryFeedbackChannelHandle.ClassName))
			return;

		ActiveUser.instance.Feedback = handleSet.PrimaryFeedbackChannelHandle.ClassName;
	}
}
