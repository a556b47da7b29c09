/*
 * Sets up the graph training screen once, when Unity calls Start. It picks colour-scheme textures
 * and text colours, builds GUI styles and buttons, subscribes to client and user events, chooses
 * the page to show, and then starts, pauses or resumes graphing. Most branches depend on
 * sessionPlaybackDataProvider. When it is null, the screen follows the live client and device.
 * Otherwise it replays a stored session and skips the live-only subscriptions. Calibration,
 * empty-page and normal modes decide which page and buttons are created, and behaviourStarted is
 * set only after all of this has run.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using static DialogWindowUtils;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Alive.Links;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Compat.UnityEngine;
using TeldeTix.Diagnostics;
using TeldeTix.Links;
using TeldeTix.Project;
using TeldeTix.Session;
using TeldeTix.SessionPlayback;
using static Calc;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;

public partial class GraphTrainingLayout : MonoBehaviour
{
	private void Start()
	{
		// Computed once and reused below, both for texture paths and for the graph line colours.
		var highContrast = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast;

		// Textures are loaded only when none is already assigned. An assigned texture is kept, and
		// the matching text colours are then left as they were.
		if (bottomGraphBackground.texture == null)
		{
			bottomGraphBackground.texture = highContrast ? Resources.Load<Texture>("gui/ColorSchemes/HighContrast/graph_bg") :
				Resources.Load<Texture>("gui/ColorSchemes/Standard/graph_bg");
		}

		if (numbersBackground.texture == null)
		{
			numbersBackground.texture = highContrast ? Resources.Load<Texture>("gui/ColorSchemes/HighContrast/numbers_bg") :
				Resources.Load<Texture>("gui/ColorSchemes/Standard/numbers_bg");
			// numbersTextColor is later copied into the minus, plus and heart rate text styles, so
			// it must be settled before those styles are built.
			numbersTextColor = highContrast ? Color.black : Color.white;
		}

		if (hrvSlider.hrvBackground.texture == null)
		{
			hrvSlider.hrvBackground.texture = highContrast ? Resources.Load<Texture>("gui/ColorSchemes/HighContrast/hrv_bg") :
				Resources.Load<Texture>("gui/ColorSchemes/Standard/hrv_bg");
			// The five HRV labels share one colour: black on the high contrast background, white
			// otherwise.
			var textColor = highContrast ? Color.black : Color.white;
			hrvSlider.hrvMin.color = textColor;
			hrvSlider.hrvMax.color = textColor;
			hrvSlider.hrvAverage.color = textColor;
			hrvSlider.hrvSessionTime.color = textColor;
			hrvSlider.sessionTimeRemain.color = textColor;
		}

		// The movement error alert is enabled only for live sessions. CloseOpenSessionReviewDialog
		// recomputes the same flag with extra dialog conditions.
		MovementErrorAlert.Enabled = sessionPlaybackDataProvider == null;

		//This little hack makes sure we at least record all of the data from the alive.
		TeldeTix.Time.fixedDeltaTime = 0.0166f;

		// A fresh stopwatch is created on every Start.
		sessionTimer = new StopWatch();

		// Live device objects are created only when nothing is being replayed. The two GP8 option
		// objects exist only when the client reports a device named "GP8", so they may stay unset.
		if (sessionPlaybackDataProvider == null)
		{
		    genericDevice = new GenericDevice(SVClient.instance.GenericDevice);

			if (SVClient.instance != null && SVClient.instance.DeviceExists("GP8"))
			{
				gp8HRSourceOptions = new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing, false);
                gp8User2HRSourceOptions = new GP8User2HRSourceOptions(SVClient.instance.mAdvancedGraphing, false);
			}			
		}

		WindowLayout.Instance.OnWindowResize();

        minusButtonStyle.font = DefaultFontProvider.GetFont(24);
        minusButtonStyle.normal.textColor = numbersTextColor;
        minusButtonStyle.alignment = TextAnchor.LowerCenter;

        plusButtonStyle.font = DefaultFontProvider.GetFont(24);
        plusButtonStyle.normal.textColor = numbersTextColor;
        plusButtonStyle.alignment = TextAnchor.LowerCenter;

        hrTextStyle.font = DefaultFontProvider.GetFont(36);
        hrTextStyle.normal.textColor = numbersTextColor;
        hrTextStyle.alignment = TextAnchor.LowerRight;
		hrTextStyle.clipping = TextClipping.Overflow;

        // Built from hrTextStyle only after its font, colour, alignment and clipping are set, so
        // it starts from those settings.
        pacerTextStyle = new GUIStyle(hrTextStyle);

		numbersHRUnitsText.font = NumbersHRUnitsTextFont.Resource;
		numbersPacerUnitsText.font = NumbersPacerUnitsTextFont.Resource;

        playButtonStyle.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/playbutton_normal");
        pauseButtonStyle.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/pausebutton_normal");
        stopButtonStyle.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/stopbutton_normal");
        addCommentButtonStyle.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/plus");
        addCommentButtonStyle.hover.background = Resources.Load<Texture2D>("gui/GraphTraining/plus_active");

		// Start relies on an object existing at this exact hierarchy path. Find returns null
		// otherwise, and the GetComponent call on the next line would then throw.
		var mainBackgroundGameObject = GameObject.Find ("/GUI Layout/Main Background");
		mainBackground = (GUITexture)mainBackgroundGameObject.GetComponent (typeof(GUITexture));
		mainBackground.texture = Resources.Load<Texture>("gui/main_bg");
        
		// 178/255 is about 0.698 on all three channels, giving an opaque mid grey.
		addCommentLabelStyle.normal.textColor = new Color (178.0f / 255.0f, 178.0f / 255.0f, 178.0f / 255.0f, 1.0f);

		addCommentLabelStyle.clipping = TextClipping.Overflow;
		addCommentLabelStyle.alignment = TextAnchor.MiddleLeft;
		addCommentLabelStyle.normal.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");

		// Population changes are followed only for live sessions. The unit-change subscriptions
		// below are made in both cases.
		if (sessionPlaybackDataProvider == null)
			SVClient.instance.PopulationChanged += OnMeasurementRegistryPopulationChanged;

        SVClient.instance.CurrentTemperatureScaleChanged += OnCurrentTemperatureScaleChanged;

        ActiveUser.instance.BreathPacerUnitsChange += OnBreathPacerUnitsChanged;
        // Both skin conductance unit events share one handler. It reloads the page only when the
        // page reports NeedsReload.
        SVClient.instance.SkinConductanceUnitsChange += OnSkinConductanceUnitsChange;
        SVClient.instance.RawSCLUnitsChange += OnSkinConductanceUnitsChange;

		if (sessionPlaybackDataProvider == null)
		{
			// The client is used through its link-property interface to reach the Events indexer
			// and FindLinkProperty. Breath rate and pacer rate updates share one handler. Only
			// breath rate is then pushed through it once by hand with LinkPropertyUpdateFlags.All,
			// so its current value shows without waiting for the next update. That call is skipped
			// when FindLinkProperty returns null.
			ILinkPropertyProvider<UtilLinkProperty> utilLinkPropertiesRegistry = SVClient.instance;
			utilLinkPropertiesRegistry.Events[UtilLinkProperty.BreathRate].LinkPropertyUpdated += OnUtilLinkPropertyUpdated;
			utilLinkPropertiesRegistry.Events[UtilLinkProperty.BreathPacerRate].LinkPropertyUpdated += OnUtilLinkPropertyUpdated;

			var linkProperty = utilLinkPropertiesRegistry.FindLinkProperty(UtilLinkProperty.BreathRate);
			if (linkProperty != null)
			{
				OnUtilLinkPropertyUpdated(UtilLinkProperty.BreathRate, linkProperty, LinkPropertyUpdateFlags.All);
			}
		}

        // Advanced graphing only switches second screen mode on; nothing here switches it off.
        if (SVClient.instance.mAdvancedGraphing)
        {
            secondScreenMode = true;
        }

		// Playback forces both calibration and empty-page modes off. In live use, second screen
		// mode overrides either mode. If both modes stay on, the calibration branch below wins.
		if (sessionPlaybackDataProvider != null)
		{
			CalibrationScreenMode = false;
			EmptyPageScreenMode = false;

            aliveMembershipScopeHandle = SVClient.instance.AcquireSubscriptionScopeHandle("AlivePioneerPlus");
		}
		else
		{
			if (secondScreenMode && CalibrationScreenMode)
				CalibrationScreenMode = false;

			if (secondScreenMode && EmptyPageScreenMode)
				EmptyPageScreenMode = false;
		}
		// The add graph button exists only when multiple secondary screens are allowed and the
		// empty page is not shown. Whether it exists decides the selector title further down:
		// "change graph" or "choose graphs".
		if (Singleton<SecondaryGraphingScreen>.Instance.MultipleInstancesAllowed && !EmptyPageScreenMode)
		{
			newGraphButton =
				CreateScreenSelectorButton("add graph", new HashSet<PageEnum>() { PageEnum.PageSaveGraphLayout, PageEnum.PageRestoreGraphLayout });
			newGraphButton.Enabled = !MovementErrorAlert.IsShown;
		}

		loadedFeedbackChannelSet = SVClient.instance.LoadedFeedbackChannelSet;

		if (CalibrationScreenMode)
		{
			// PageEnum.Count acts as the "no page" value, so a calibration page of Count falls
			// back to the absolute heart rate page and calls Leave().
			nextPage = FeedbackCalibrationPage;

			// may have been disco'ed, if so go to hr
			if (nextPage == PageEnum.Count)
			{
				nextPage = PageEnum.PageAbsoluteHeartRate;
				Leave();
			}
		}
		else if (EmptyPageScreenMode)
		{
			nextPage = PageEnum.PageEmpty;

			// may have been disco'ed, if so go to hr
			if (nextPage == PageEnum.Count)
			{
				nextPage = PageEnum.PageAbsoluteHeartRate;
				Leave();
			}
		}
		else
		{
			screenSelectorButton = CreateScreenSelectorButton(newGraphButton != null ? "change graph" : "choose graphs", null);
			screenSelectorButton.Enabled = !MovementErrorAlert.IsShown;

			// Count marks that no page has been chosen yet. Each later step fills it in only while
			// it is still Count.
			nextPage = PageEnum.Count;

			if (secondScreenMode)
			{
			    // The saved page is read only in second screen mode and only when the property is
			    // complete. It is parsed by enum member name, so "PageAbsoluteHeartRate" gives
			    // that member. An unknown name makes Enum.Parse throw ArgumentException, which is
			    // logged, and nextPage stays Count.
			    var graph = SVClient.instance.SVGetProperty("GraphingScreen");
			    if (graph.IsComplete)
			    {
                    try
                    {
                        nextPage = (PageEnum)Enum.Parse(typeof(PageEnum), (string)graph);
                    }
                    catch (ArgumentException e)
                    {
                        Debug.Log(e.Message);
                    }
			    }

				if (nextPage == PageEnum.Count)
				{
					// no saved graph layout, so use feedback channel default
				    string characteristicName = sessionPlaybackDataProvider != null ? SessionReviewDefaultFeedback(this.session) :
				        GetSecondaryScreenFeedback(SVClient.instance, this.loadedFeedbackChannelSet);

					nextPage = GetFeedbackDefaultPage(characteristicName);
				}
			}
			else if (GraphTrainingLayout.startPage == PageEnum.Count)
			{
			    string characteristicName = sessionPlaybackDataProvider != null ? SessionReviewDefaultFeedback(
			        this.session) :
			        ActiveUser.instance.Feedback;

                nextPage = GetFeedbackDefaultPage(characteristicName);
			}

            if (nextPage == PageEnum.Count)
            {
                GuessNextSuitablePage();
            }
		}

		// Created unpressed, as an up/down toggle titled "Hide".
		toggleBottomGraphsVisibilityButton = new ToggleButton(false);
		toggleBottomGraphsVisibilityButton.ButtonKind = ToggleButton.Kind.UpDown;
		toggleBottomGraphsVisibilityButton.Title = "Hide";

		// A one-shot flag: it is cleared before the attempt, so a failed restore is not retried.
		// When DoRestoreUserPreferredGraphLayout returns false, the page chosen above is selected
		// instead.
		if (restoreUserPreferredGraphLayout)
		{
			restoreUserPreferredGraphLayout = false;

			if (!DoRestoreUserPreferredGraphLayout())
			{
				SelectPage(nextPage, false);
			}
		}
		else
		{
			SelectPage(nextPage, false);
		}

		userName = ActiveUser.instance.NameToDisplay;

		// A screen width of 1024 or more gets the regular button types and 15/16-point comment
		// fonts. At 800 pixels wide, for example, the Small types and 12-point fonts are used.
		if (Screen.width >= 1024)
		{
			var entry = GetMainMenuButtonTitle();
			mainmenuButton = CreateMainMenuButton(entry.Key, entry.Value);

			// Calibration gets a "continue to training" button and no pause, stop or review
			// buttons. The empty page gets only the user name button. The normal mode gets all of
			// them.
			if (CalibrationScreenMode)
			{
				playButton = new RollButton(RollButton.Type.Default, "continue to training");
				userNameButton = new RollButton(RollButton.Type.UserNameNoHighlight, userName);
			}
			else if (EmptyPageScreenMode)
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

				addCommentLabelStyle.font = DefaultFontProvider.GetFont(15);
				commentsTextInputStyle.font = DefaultFontProvider.GetFont(16);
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
		else
		{
			var entry = GetMainMenuButtonTitle();
			mainmenuButton = CreateMainMenuButton(entry.Key, entry.Value);

			if (CalibrationScreenMode)
			{
				playButton = new RollButton(RollButton.Type.DefaultSmall, "continue to training");
				userNameButton = new RollButton(RollButton.Type.UserNameSmallNoHighlight, userName);
			}
			else if (EmptyPageScreenMode)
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

				addCommentLabelStyle.font = DefaultFontProvider.GetFont(12);
				// On small screens the comment input reuses the label font instead of getting its
				// own size.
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


		// Built from addCommentLabelStyle after the width branch has set its font, so it follows
		// the same size.
		playMessageStyle = new GUIStyle(addCommentLabelStyle);
		playMessageStyle.alignment = TextAnchor.MiddleLeft;

		commentsTextInputStyle.alignment = TextAnchor.MiddleLeft;
		commentsTextInputStyle.clipping = TextClipping.Clip;
        // Every state uses the same texture, so the text field looks the same whether normal,
        // hovered, focused or active.
        commentsTextInputStyle.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/textfield");
        commentsTextInputStyle.focused.background = commentsTextInputStyle.normal.background;
        commentsTextInputStyle.active.background = commentsTextInputStyle.normal.background;
        commentsTextInputStyle.onActive.background = commentsTextInputStyle.normal.background;
        commentsTextInputStyle.onFocused.background = commentsTextInputStyle.normal.background;
        commentsTextInputStyle.onHover.background = commentsTextInputStyle.normal.background;
        commentsTextInputStyle.hover.background = commentsTextInputStyle.normal.background;

		leftTabStyle.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/tab_01");
		rightTabStyle.normal.background = Resources.Load<Texture2D>("gui/GraphTraining/tab_03");


		// Graphs are wired to the playback provider only when replaying, using the channel
		// identifiers given here. Every graph is paused and drawn at GUI depth 2 whether replaying
		// or live.
		if (sessionPlaybackDataProvider != null)
		{
			bottomGraphHR.Configure(sessionPlaybackDataProvider, sessionPlaybackControl, "WDHRPA", "WDZ41");
		}
        bottomGraphHR.Pause();
        bottomGraphHR.GUIDepth = 2;
		bottomGraphHR.lineColor = highContrast ? new Color(0.9f, 0.45f, 0.0f, 1.0f) :
			new Color(1.0f, 0.5f, 0.0f, 1.0f);

		bottomGraphHR.lineErrorColor = highContrast ? new Color(0.66f, 0.14f, 0.14f, 1.0f) :
			 new Color(0.82f, 0.18f, 0.18f, 1.0f);

		if (sessionPlaybackDataProvider != null)
		{
			bottomGraphPacer.Configure(sessionPlaybackDataProvider, sessionPlaybackControl, "BREATHPACER", null);
		}
        bottomGraphPacer.Pause();
        bottomGraphPacer.GUIDepth = 2;
		bottomGraphPacer.lineColor = highContrast ? new Color(0.16f, 0.51f, 0.80f, 1.0f) :
			new Color(0.55f, 0.84f, 0.96f, 1.0f);

		// This graph is optional and is skipped when not present. Its error colour equals its line
		// colour, so error segments look the same as normal ones. Both colours are 70% opaque, and
		// its label is hidden.
		if (bottomGraphRealPacer != null)
		{
			if (sessionPlaybackDataProvider != null)
			{
				bottomGraphRealPacer.Configure(sessionPlaybackDataProvider, sessionPlaybackControl, "REALBREATHPACER", "WDZ55");
			}
            bottomGraphRealPacer.Pause();
            bottomGraphRealPacer.GUIDepth = 2;
			bottomGraphRealPacer.lineColor = highContrast ? new Color(0.7f, 0.7f, 0.0f, 0.7f) :
				new Color(1.0f, 1.0f, 0.0f, 0.7f);
			bottomGraphRealPacer.lineErrorColor = bottomGraphRealPacer.lineColor;
			bottomGraphRealPacer.ShowLabel = false;
		}
		if (sessionPlaybackDataProvider != null)
		{
			// When replaying, the HRV slider is pointed at the MAX link property before being
			// paused.
			hrvSlider.linkProp = ServerData.LinkProperty.MAX;
		}
		hrvSlider.Pause();

		// Runs only after every style, button and graph above is configured.
		LayoutAll();


		if (sessionPlaybackDataProvider == null)
		{
			// All four device status extras report to one handler. These subscriptions, the
			// movement alert show/hide events and the pause-request count are hooked only for live
			// sessions. The pause-request count is skipped in calibration and empty-page modes.
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.DisableSCLOption].Updated +=
				DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.IsCalibrating].Updated +=
				DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.RestartOption].Updated +=
				DeviceStatusExtraUpdated;
			SVClient.instance.GenericDevice.StatusExtras[GraphLayoutBase.DeviceStatusExtras.SensorType].Updated +=
				DeviceStatusExtraUpdated;
		    MovementErrorAlert.Shown += OnMovementErrorAlertShown;
		    MovementErrorAlert.Hidden += OnMovementErrorAlertHidden;

			if (!(CalibrationScreenMode || EmptyPageScreenMode))
				SVClient.instance.SessionPauseRequestCountChange += OnSessionPauseRequestCountChange;
		}

		if (CalibrationScreenMode || EmptyPageScreenMode)
		{
			var pageEnum = CalibrationScreenMode ? FeedbackCalibrationPage : PageEnum.PageEmpty;

			// A calibration page of Count starts no graphing at all. The raw BVP trace page starts
			// graphing without any welcome message.
			if (pageEnum != PageEnum.Count && pageEnum != PageEnum.PageRawBVPTrace)
			{
				bool showMessage = CalibrationScreenMode;
				if (showMessage)
				{
					// In the home version the message is always a candidate. Otherwise it shows
					// only while the PlayerPrefs key is still 0. A user whose FirstSettingUp flag
					// is above 0 suppresses it, and outside the home version the key is set to 1
					// so later visits skip the message too.
					showMessage = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstTimeFeedbackCalibrationScreen", 0) == 0;
					if (showMessage && ActiveUser.instance.GetUserFlag("FirstSettingUp") > 0)
					{
						if (!SVClient.instance.IsHomeVersion)
							PlayerPrefs.SetInt("FirstTimeFeedbackCalibrationScreen", 1);
						showMessage = false;
					}
				}
				if (showMessage)
				{
					// The same suppression applies when any feedback class has its own flag set,
					// for a class named X the key "FirstXSettingUp". The loop stops at the first
					// match.
					for (var i = 0; i < SVClient.instance.FeedbackClassCount; i++)
					{
						var feedback = SVClient.instance.GetFeedbackClassAt(i);
						if (ActiveUser.instance.GetUserFlag("First" + feedback.Name + "SettingUp") > 0)
						{
							if (!SVClient.instance.IsHomeVersion)
								PlayerPrefs.SetInt("FirstTimeFeedbackCalibrationScreen", 1);
							showMessage = false;
							break;
						}
					}
				}

				if (showMessage)
				{
					// The feedback to name is feedbackToCalibrate when it is non-empty, otherwise
					// the active user's feedback. Any earlier welcome window is hidden before it
					// is replaced.
					var theFeedback = SVClient.instance.FindFeedbackClass(string.IsNullOrEmpty(feedbackToCalibrate) ? ActiveUser.instance.Feedback : feedbackToCalibrate);
					if (welcomeWnd != null)
						welcomeWnd.Hide();
					welcomeWnd = new MessageBox(new MessageBoxParameters
					{
						Caption = "Welcome to the " + theFeedback.UserFriendlyName + " Settings Screen",
						Text = "Please set the starting and target " + theFeedback.UserFriendlyName + " values, then press 'Continue to training'",
						DialogWindowType = DialogWindow.Type.ShowAgainButtons,
						Action = OnWelcomeMessageBoxAction,
					});
					welcomeWnd.Show();
				}

				// Graphing starts from time 0 whether or not the message was shown.
				StartGraphing(false, 0);
			}
			else if (pageEnum == PageEnum.PageRawBVPTrace)
				StartGraphing(false, 0);
		}
		else if (sessionPlaybackDataProvider == null)
		{
			// If a session is already running, graphing resumes at the client's current
			// SessionTime. It is then paused again only when the user paused and no pause handle
			// is held.
			if (StatusAlert.GetSessionStarted())
			{
			    Debug.Log("Primary display started session.");
                StartGraphing(false, SVClient.instance.SessionTime);

				if (sessionPauseHandle == null && UserInitiatedPause)
					PauseGraphing();
			}

			// The welcome text is never shown on the second screen. Its show-once rule mirrors the
			// calibration one, using the FirstGraphTraining key and flag.
			var showMessage = !secondScreenMode;
			if (showMessage)
			{
				showMessage = SVClient.instance.IsHomeVersion || (PlayerPrefs.GetInt("FirstGraphTraining", 0) == 0);
				if (showMessage && ActiveUser.instance.GetUserFlag("FirstGraphTraining") > 0)
				{
					if (!SVClient.instance.IsHomeVersion)
						PlayerPrefs.SetInt("FirstGraphTraining", 1);
					showMessage = false;
				}
			}
			if (showMessage)
			{
				var msg = "Press \"play\" to begin recording a graph training session.\n\n";

        			// The printing paragraph is added only where screen capture printing is
        			// supported.
        			if (ScreenCapture.IsPrintingSupported)
					{
						msg += "Press \"p\" on your keyboard during graph training to print and save a screen capture to your \"Documents/" +
							$"{Config.Current.ProductName} Image Capture\" folder. If you wish to save " +
							"(and not print) the image press cancel when the print dialog appears.\n\n" +
							"The image is saved regardless of whether you choose 'OK' to print or 'Cancel' to not print.\n\n";
					}

				msg += "While training you can enter text in the add comment box, then press the \"+\" symbol " +
					$"to add a comment to the graph.\n\nBy adding comments you can note as you do various relaxation or " +
					$"stress-inducing exercises, then review the session to view the effects of each exercise on measurements " +
					$"such as your heart rate {Config.Current.SmoothnessWording}.\n\n";
				msg += "To review a session go back to the main menu, press \"progress review\" then choose a session.";

				if (welcomeWnd != null)
					welcomeWnd.Hide();
				welcomeWnd = new MessageBox(new MessageBoxParameters
				{
					Caption = "Welcome to Graph Training",
					Text = msg,
					DialogWindowType = DialogWindow.Type.ShowAgainButtons,
					Action = OnWelcomeMessageBoxAction,
				});
				welcomeWnd.Show();
			}
		}
		else
		{
			// Replay marks the screen as recording and follows the stored pause choice. Session
			// audio is loaded by coroutine only on the main screen.
			recording = true;

			if (UserInitiatedPause)
				PauseGraphing();
			else
				ResumeGraphing();

			if (!secondScreenMode)
			{
				StartCoroutine(LoadSessionReviewAudioByWebRequest());
			}
		}

		// Set only after setup completes, including any graphing started above.
		behaviourStarted = true;

		// Pushes the current playback position through the handler once, so the view matches the
		// position before the first change event arrives.
		if (sessionPlaybackControl != null)
		    OnSessionPlaybackPositionChanged(sessionPlaybackControl.PlaybackPosition, true, true);
	}

	/// <summary>
	/// Reloads only when a page is shown and that page reports it depends on the changed units.
	/// </summary>
	private void OnBreathPacerUnitsChanged()
	{
	    if (currentPageObject != null && currentPageObject.NeedsReload)
        {
            ReloadCurrentPage();
        }
	}

	private void OnSkinConductanceUnitsChange()
	{
	    if (currentPageObject != null && currentPageObject.NeedsReload)
	    {
	        ReloadCurrentPage();
	    }
	}

	#region openSessionReview
	/// <summary>
	/// Only created in normal mode, for both screen sizes.
	/// </summary>
	private DropdownListButton CreateOpenSessionReviewButton()
	{
		return new DropdownListButton
		{
			Title = "open detailed session review for last session",
			Background = PushButton.BackgroundType.Black,
			Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret"),
			IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver"),
		};
	}

	public void CloseOpenSessionReviewDialog()
	{
		// The dialog is closed and its reference cleared, so a second call does nothing.
		if (openReviewConfirmationDlg != null)
		{
			openReviewConfirmationDlg.Close();
			openReviewConfirmationDlg = null;
		}
		// The alert is re-enabled only for live sessions with neither the smoothness difficulties
		// dialog nor the confirmation window open.
		MovementErrorAlert.Enabled = sessionPlaybackDataProvider == null && smoothnessDifficultiesDlg == null && confirmationWnd == null;
	}
	#endregion
}
