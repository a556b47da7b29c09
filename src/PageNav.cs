/*
 * Drives the coach's page-by-page flow. Open tears down the current page and builds the page
 * object for the requested Page value. It links that page to a next and a previous Page, then
 * rewrites those links for server-directed or main-menu-directed sessions using the lastPage
 * boundary set when a section is entered. Init must run first, because graphLayout, the roll
 * buttons and the audio components it sets up are used by every later call. Each frame the host
 * calls PassUpdate and PassOnGUI: they show server suggestion dialogs, forward work to the page,
 * draw the voice toggles and nav buttons, and open the linked page on a click or when the page
 * reports itself complete.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.Biofeedback.Extensions;

public class PageNav : MonoBehaviour {
	/// <summary>
	/// FirstPage casts the stored coach page number to this enum, and Open reports pages by name
	/// through ToString, so renumbering or renaming members changes how pages map to those values.
	/// </summary>
	public enum Page {
		Unknown = 0,
		Level1Start = 1,
		WhatIsStress = 2,
		EffectsOfStressBody = 3,
		EffectsOfStressMind = 4,
		WhatCausesStress = 5,
		AmIStressed = 6,
		Level1Complete = 7,
		IntroVideo = 8,
		PsychTest = 9,
		IntroAverageHR = 10,
		IntroECG = 11,
		HRLineGraph = 12,
		WhyHRChanges = 13,
		IntroHRV = 14,
		IntroHRV1 = 15,
		IntroHRV2 = 16,
		IntroHRV3 = 17,
		MeaningHRV = 18,
		IntroRelax = 19,
		Breathing = 20,
		BreathingLoading = 21,
		Video = 22,
		SpoonBending = 23,
		BaselineAndPostMiniGame = 24,
		Pacer = 25,
		BodyScan = 26,
		ProgressiveMuscleRelaxation = 27,
		TryingTooHard = 28,
		MainMenu = 29,
		AskServer = 30,
		SlowBreathing = 31,
		OptimalBreathRate = 32,
		Grounding = 33,
		MuscleRelaxation = 34,
		MultiSessionReview = 35,
		PacedBreathing = 36,
		AdvancedBreathing = 37,
		LettingGo = 38,
		MindfulnessOfBreath = 39,
		MindfulnessOfThoughts = 40,
		ExtendedMindfulness = 41,
		MindfulnessDaily = 42,
		SafePlace = 43,
		ZoomOut = 44,
		FindingGratitude = 45,
		MentalImagery = 46,
		RemedialClinic = 47,
		Level1IntroVideo = 48,
		SpoonBendingGame = 49,
		CustomWorkshop = 50,
		GoNogoTest = 51,
		SenseOfSafety = 52,
		AssessmentPacedBreathing = 53,
		Count = 54
	}

	/// <summary>
	/// Tells the page how it was reached. Only Unknown makes Open call SetSubSectionBoundaries, so
	/// entering a section directly sets lastPage, while Next and Prev moves keep it.
	/// </summary>
	public enum InitBy {
		Unknown = 0,
		Next = 1,
		Prev = 2
	}

	/// <summary>
	/// The live page; Open and JumpTo replace it, and CleanupCurrentPage nulls it.
	/// </summary>
	private PageBase currentPageObject = null;

	private Page currentPage = Page.Unknown;
	/// <summary>
	/// Links followed by the next and previous buttons. Unknown hides the matching button, and
	/// AskServer means asking the SV client for the next section instead of opening a page.
	/// </summary>
	private Page nextPage = Page.Unknown;
	private Page prevPage = Page.Unknown;
	/// <summary>
	/// Last page of the section entered with InitBy.Unknown; reaching it rewrites nextPage to
	/// AskServer or MainMenu. Only SetSubSectionBoundaries changes it, so it keeps its value across
	/// later pages.
	/// </summary>
	private Page lastPage = Page.Unknown;
	/// <summary>
	/// Button width as a share of the content width on screens narrower than 1500 pixels (LayoutAll
	/// uses 0.125 on wider ones); buttonRatio is width over height.
	/// </summary>
	private const float buttonPercentWidth = 0.165f;
	private const float buttonRatio = 3f;
	public Rect nextButtonRect = new Rect(0, 0, 0, 0);
	public Rect prevButtonRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Layout kept from the last LayoutAll call, so Open and JumpTo can lay out a new page with the
	/// same geometry.
	/// </summary>
	private Rect textBoxRect = new Rect(0, 0, 0, 0);
	private Rect mainContentRect = new Rect(0, 0, 0, 0);
	private Rect titleRect = new Rect(0, 0, 0, 0);
	private float textMargin;

	private GraphLayoutImpl graphLayout;

	public PulseAudio pulseAudio = null;
	/// <summary>
	/// Static, so the component fetched in Init is shared by every PageNav instance.
	/// </summary>
	public static AudioPlayer audioPlayer = null;

	/// <summary>
	/// Immediate-mode buttons drawn in PassOnGUI. On some pages Open replaces nextButton with one
	/// labelled Main Menu, and the LayoutAll call at the end of Open gives the replacement its
	/// rect.
	/// </summary>
	public RollButton nextButton;
	public RollButton prevButton;

	/// <summary>
	/// Stage name and flag read by AwardBonusIfNecessary; TryingTooHard and menu-directed
	/// MuscleRelaxation set them.
	/// </summary>
	private string stageToCompleteToGetPoints = "";
	private bool shouldAwardBonus = false;

	public bool SingleSectionMode = false;

	/// <summary>
	/// Current server suggestion dialog. suggestionDlgHasButtons tells PassUpdate whether to wait
	/// for an answer or to close the dialog at hideSuggestionTime, which is a
	/// Time.realtimeSinceStartup value.
	/// </summary>
	private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> suggestionDlg = null;
	private bool suggestionDlgHasButtons = false;
	private float hideSuggestionTime = 0f;

	/// <summary>
	/// Applied to each new page in Open and pushed to the current page by BehaviourEnabled.
	/// </summary>
	private bool behaviourEnabled = true;

	/// <summary>
	/// Voice choice toggles, present only for pages playing a playlist item; the flag defers their
	/// layout until the audio player has a real rect.
	/// </summary>
	private ToggleButton maleVoiceOptionToggleButton = null;
	private ToggleButton femaleVoiceOptionToggleButton = null;
	private bool voiceOptionButtonsNeedLayout = false;

	/// <summary>
	/// Control panel push button handles used instead of the roll buttons on custom workshop pages.
	/// The Enabled flags cache the last state sent to the panel, so the panel is reconfigured only
	/// when that state changes.
	/// </summary>
	private object prevPageButton = null;
	private bool prevPageButtonEnabled = true;
	private object nextPageButton = null;
	private bool nextPageButtonEnabled = true;

	/// <summary>
	/// Set through NextPageButtonDisabled; while it is true, PassOnGUI draws the next button with
	/// GUI.enabled false and disables the panel button.
	/// </summary>
	private bool nextPageButtonDisabledExternaly = false;

	public bool NextPageButtonDisabled
	{
		get => nextPageButtonDisabledExternaly;
		set => nextPageButtonDisabledExternaly = value;
	}

	// Use this for initialization
	void Start()
	{
	}

	/// <summary>
	/// The pulse sound plays only while not paused; a missing component is ignored.
	/// </summary>
	private void PlayPulseAudio(bool play)
	{
		if (pulseAudio != null) {
			pulseAudio.paused = !play;
		}
	}

	private void StopAudioPlayer()
    {
		if (audioPlayer != null)
		{
			audioPlayer.Stop();
		}
	}

	/// <summary>
	/// Must run before Open, JumpTo or LayoutAll, since they use graphLayout, both roll buttons and
	/// audioPlayer. Pulse audio starts paused, and only IntroECG resumes it.
	/// </summary>
	public void Init(GraphLayoutImpl _graphLayout)
	{
		graphLayout = _graphLayout;

		PageSpoonBendingBase.StaticActivateSpoon(false);

		pulseAudio = gameObject.GetComponent<PulseAudio>();
		pulseAudio.paused = true;

		nextButton = new RollButton(RollButton.Type.Default, "Next");
		prevButton = new RollButton(RollButton.Type.Default, "Prev");

		audioPlayer = gameObject.GetComponent<AudioPlayer>();
		audioPlayer.Init();
		Debug.Log("Init Audio Player");
	}

	/// <summary>
	/// Picks the entry page. In single-section mode, or when the user is mid-coach, directed by the
	/// server or coming from the main menu, the stored coach page is resumed. On a first run with
	/// no baseline and an unfinished coach, baseline recording and an SV baseline session start,
	/// and the page falls back to Level1IntroVideo.
	/// </summary>
	public void FirstPage()
	{
		Page page = Page.Unknown;
		if (SingleSectionMode || !ActiveUser.instance.IsCompletedCoach() ||
			ActiveUser.instance.IsDirectedByServer() || ActiveUser.instance.IsDirectedFromMMenu()) {
			page = (Page) ActiveUser.instance.GetCoachPage();

			// Each resume onto SpoonBending counts as another try.
			if (!SingleSectionMode && page == Page.SpoonBending)
				ActiveUser.instance.IncSpoonBendingTryCounter();
		}

		if (!SingleSectionMode && !ActiveUser.instance.IsBaselineRecorded() && !ActiveUser.instance.IsCompletedCoach())	// do it at the first time only
		{
			ActiveUser.instance.SetRecordingBaseline(true);
			/// start SV session here
			if (SVClient.instance != null && SVClient.instance.IsConnected()) {
				SVClient.instance.SVSetSessionType(SVClient.SessionType.BaseLine, "");
				SVClient.instance.SVSessionStart();
			}
			page = Page.Unknown; // do it by default as before
		}
		else {
			ActiveUser.instance.SetRecordingBaseline(false);
		}

		// The intro video opens with InitBy.Next, so lastPage is not set; a resumed page opens
		// with InitBy.Unknown, which sets the section boundaries.
		if (page == Page.Unknown)
		{
			page = Page.Level1IntroVideo;
			if (ActiveUser.instance.IsBaselineRecorded() && ActiveUser.instance.IsPsychTestCompleted()) {
				Open(page, InitBy.Next);
			} else {
				Open(page, InitBy.Next);
			}
		} else {
			Open(page, InitBy.Unknown);
		}
	}

	/// <summary>
	/// True only on SpoonBending; Open copies it to graphLayout.
	/// </summary>
	public bool MovementErrorAlertAllowed
	{
		get => currentPage == Page.SpoonBending;
	}

	/// <summary>
	/// Switches to a page, and the order of steps matters. The old page is cleaned up first so its
	/// audio and panel buttons are gone. The links are reset to Unknown so only the switch case
	/// sets them, and the lastPage rules then rewrite nextPage. The page is initialised, given
	/// audio and laid out last, after InitBreathing.
	/// </summary>
	public void Open(Page page, InitBy initBy)
    {
		Debug.Log("Open " + page);

		CleanupCurrentPage();

		// The main menu and multi-session review are whole sections handled by Nav, so no page
		// object is built; any pending bonus is paid before leaving for the main menu.
		if (page == Page.MainMenu)
		{
			AwardBonusIfNecessary();

			Nav.instance.OpenSection(Nav.Section.MainMenu);
			return;
		}

		if (page == Page.MultiSessionReview)
		{
			Nav.instance.OpenSection(Nav.Section.MultiSessionReview);
			return;
		}

		if (!SingleSectionMode) {
			if (SVClient.instance != null && SVClient.instance.IsConnected()) {
				SVClient.instance.SVSendCoachStatus(page.ToString());
			}
		}

		currentPage = page;
		nextPage = Page.Unknown;
		prevPage = Page.Unknown;
		nextButton.active = true;
		prevButton.active = true;
		graphLayout.ShowAllElements(true);
		// Every page starts silent; the switch below turns pulse audio back on only for IntroECG.
		PlayPulseAudio(false);
		StopAudioPlayer();

		// Set by Pacer, SlowBreathing and OptimalBreathRate to use the regular pacer for that
		// page; every other page restores the preferred pacer after the switch.
		bool paceOption = false;
		switch (currentPage)
		{
			case Page.Level1IntroVideo:
				currentPageObject = new PageLevel1IntroVideo();
				nextPage = Page.Level1Start;
				break;
			case Page.Level1Start:
				currentPageObject = new PageLevel1Start();
				nextPage = Page.WhatIsStress;
				prevPage = Page.Level1IntroVideo;
				break;
			case Page.WhatIsStress:
				currentPageObject = new PageWhatIsStress();
				nextPage = Page.EffectsOfStressBody;
				prevPage = Page.Level1Start;
				break;
			case Page.EffectsOfStressBody:
				currentPageObject = new PageEffectsOfStressBody();
				prevPage = Page.WhatIsStress;
				nextPage = Page.EffectsOfStressMind;
				break;
			case Page.EffectsOfStressMind:
				currentPageObject = new PageEffectsOfStressMind();
				prevPage = Page.EffectsOfStressBody;
				nextPage = Page.WhatCausesStress;
				break;
			case Page.WhatCausesStress:
				currentPageObject = new PageWhatCausesStress();
				prevPage = Page.EffectsOfStressMind;
				nextPage = Page.AmIStressed;
				break;
			case Page.AmIStressed:
				currentPageObject = new PageAmIStressed();
				prevPage = Page.WhatCausesStress;
				nextPage = Page.PsychTest;
				break;
			case Page.Level1Complete:
				currentPageObject = new PageLevel1Complete();
				prevPage = Page.PsychTest;
				nextPage = Page.IntroAverageHR;
				break;

			case Page.IntroVideo:
				currentPageObject = new PageIntroVideo();
				// Users with a baseline and a finished psych test skip straight to the heart rate
				// intro.
				if (ActiveUser.instance.IsBaselineRecorded() && ActiveUser.instance.IsPsychTestCompleted()) {
					nextPage = Page.IntroAverageHR;
				} else {
					nextPage = Page.PsychTest;
				}
				break;
			case Page.PsychTest:
				currentPageObject = new PagePsychTest();
				// When reached from the main menu, the test has no previous link and returns to
				// multi-session review.
				if (!ActiveUser.instance.IsDirectedFromMMenu()) {
					prevPage = Page.AmIStressed;
					if (!ActiveUser.instance.IsPsychTestCompleted()) {
						nextPage = Page.Level1Complete;
					} else {
						nextPage = Page.IntroAverageHR;
					}
					Debug.Log(ActiveUser.instance.GetAge() + " - " + ActiveUser.instance.GetSex());
				} else {
					nextPage = Page.MultiSessionReview;
            }
				break;
			case Page.IntroAverageHR:
				currentPageObject = new PageIntroAverageHR();
				if (!ActiveUser.instance.IsDirectedFromMMenu()) {
					prevPage = Page.PsychTest;
				}
				nextPage = Page.IntroECG;
				// The first-run baseline started in FirstPage ends here, when the two flags flip.
				// The SV session is stopped whenever this page opens with a connected client.
				if (ActiveUser.instance.IsRecordingBaseline()) {
					ActiveUser.instance.SetRecordingBaseline(false);
					ActiveUser.instance.SetBaselineRecorded(true);
				}
				/// Stop SV session here.
				if (SVClient.instance != null && SVClient.instance.IsConnected()) {
					SVClient.instance.SVSessionStop();
				}

				break;
			case Page.IntroECG:
				currentPageObject = new PageIntroECG();
				prevPage = Page.IntroAverageHR;
				nextPage = Page.HRLineGraph;
				PlayPulseAudio(true);
				break;
			case Page.HRLineGraph:
				currentPageObject = new PageHRLineGraph();
				prevPage = Page.IntroECG;
				nextPage = Page.WhyHRChanges;
				break;
			case Page.WhyHRChanges:
				currentPageObject = new PageWhyHRChanges();
				prevPage = Page.HRLineGraph;
				nextPage = Page.IntroHRV;
				break;
			case Page.IntroHRV:
				currentPageObject = new PageIntroHRV();
				prevPage = Page.WhyHRChanges;
				nextPage = Page.IntroHRV1;
				break;
			case Page.IntroHRV1:
				currentPageObject = new PageIntroHRV1();
				prevPage = Page.IntroHRV;
				nextPage = Page.IntroHRV2;
				break;
			case Page.IntroHRV2:
				currentPageObject = new PageIntroHRV2();
				prevPage = Page.IntroHRV1;
				nextPage = Page.IntroHRV3;
				break;
			case Page.IntroHRV3:
				currentPageObject = new PageIntroHRV3();
				prevPage = Page.IntroHRV2;
				nextPage = Page.IntroRelax;
				break;
			case Page.MeaningHRV:
				currentPageObject = new PageMeaningHRV();
				prevPage = Page.IntroHRV3;
				nextPage = Page.IntroRelax;
				break;
			case Page.IntroRelax:
				currentPageObject = new PageIntroRelax();
				prevPage = Page.IntroHRV3;
				nextPage = Page.Breathing;
				break;
			case Page.Breathing:
				// Single-section mode uses the animation-only variant with no links, so neither
				// nav button is drawn.
				if (!SingleSectionMode) {
					currentPageObject = new PageBreathing();
					prevPage = Page.IntroRelax;
					nextPage = Page.SpoonBending;
				} else {
					currentPageObject = new PageBreathingAnimation();
				}
				break;
			case Page.Pacer:
				paceOption = true;
				currentPageObject = new PagePacer();
				prevPage = Page.Unknown;
				nextPage = Page.SpoonBending;
				break;
			case Page.SlowBreathing:
				paceOption = true;
				currentPageObject = new PageSlowBreathing();
				if (ActiveUser.instance.IsDirectedFromMMenu()) {
					nextPage = Page.MainMenu;
				} else {
					// Outside the main menu flow, the next button reopens this same page.
					nextPage = Page.SlowBreathing;
				}
				break;
			case Page.TryingTooHard:
				currentPageObject = new PageTryingTooHard();
				if (ActiveUser.instance.IsDirectedByServer()) {
					nextPage = Page.AskServer;
				} else {
					nextPage = Page.MainMenu;
					nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				}
				// The bonus is paid later by AwardBonusIfNecessary, when the user moves on to the
				// main menu or asks the server for the next section.
				shouldAwardBonus = true;
				stageToCompleteToGetPoints = "Trying Too Hard";
				break;
			case Page.Video:
				currentPageObject = new PageVideo();
				prevPage = Page.Breathing;
				break;
			case Page.SpoonBending:
				if (!SingleSectionMode) {
					currentPageObject = new PageSpoonBending();
					prevPage = Page.Breathing;
					// Without a server link the flow continues to the post-game summary. With one,
					// an Intermediate bonus is awarded and nextPage stays Unknown, so no next
					// button is drawn.
					if (SVClient.instance == null || !SVClient.instance.IsConnected()) {
						nextPage = Page.BaselineAndPostMiniGame;
					} else {
						SVClient.instance.SVAwardBonus("Intermediate", 100);
					}
				} else {
					currentPageObject = new PageSpoonBendingStandalone();
				}

				break;
			case Page.BaselineAndPostMiniGame:
				currentPageObject = new PageBaselineAndPostMiniGame();
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");

				// Coach completion is recorded and reported once, and only while connected.
				if (SVClient.instance != null && SVClient.instance.IsConnected() && !ActiveUser.instance.IsCompletedCoach()) {
					ActiveUser.instance.SetCompletedCoach(true);
					SVClient.instance.SVSendCoachCompleted();
				}

				break;
			case Page.OptimalBreathRate:
				paceOption = true;
				currentPageObject = new PageOptimalBreathRate();
				nextPage = Page.SpoonBending;
				break;
			case Page.Grounding:
				currentPageObject = new PageGrounding();
				if (ActiveUser.instance.IsDirectedByServer()) {
					nextPage = Page.AskServer;
				} else {
					nextPage = Page.MuscleRelaxation;
				}

				break;
			case Page.PacedBreathing:
				currentPageObject = new PagePacedBreathing();
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				nextPage = Page.MainMenu;
				break;
			case Page.BreathingLoading:
				currentPageObject = new PageBreathingLoading();
				break;
			case Page.MuscleRelaxation:
				currentPageObject = new PageMuscleRelaxation();
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				nextPage = Page.MainMenu;
				break;
			case Page.SpoonBendingGame:
				currentPageObject = new PageSpoonBendingGame();
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				nextPage = Page.MainMenu;
				break;
			case Page.AdvancedBreathing:
				currentPageObject = new PageAdvancedBreathing();
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				nextPage = Page.MainMenu;
				break;
			case Page.ProgressiveMuscleRelaxation:
				currentPageObject = new PageProgressiveMuscleRelaxation();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.LettingGo:
				currentPageObject = new PageLettingGo();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.MindfulnessOfBreath:
				currentPageObject = new PageMindfulnessOfBreath();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.MindfulnessOfThoughts:
				currentPageObject = new PageMindfulnessOfThoughts();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.ExtendedMindfulness:
				currentPageObject = new PageExtendedMindfulness();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.MindfulnessDaily:
				currentPageObject = new PageMindfulnessDaily();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.SafePlace:
				currentPageObject = new PageSafePlace();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.BodyScan:
				currentPageObject = new PageBodyScan();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.ZoomOut:
				currentPageObject = new PageZoomOut();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.FindingGratitude:
				currentPageObject = new PageFindingGratitude();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.MentalImagery:
				currentPageObject = new PageMentalImagery();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			case Page.RemedialClinic:
				currentPageObject = new PageRemedialClinic();
				nextPage = Page.MainMenu;
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");
				break;
			// Custom workshop pages hide the roll button and point both links at AskServer, so
			// either panel button asks the SV client for the next section.
			case Page.CustomWorkshop:
				currentPageObject = new PageCustomWorkshop();
				nextButton.active = false;
				prevPage = Page.AskServer;
				nextPage = Page.AskServer;
				break;
			case Page.GoNogoTest:
				currentPageObject = new PageGoNogoTest();
				nextButton.active = false;
				prevPage = Page.AskServer;
				nextPage = Page.AskServer;
				break;
			case Page.SenseOfSafety:
				currentPageObject = new PageSenseOfSafety();
				nextButton.active = false;
				prevPage = Page.AskServer;
				nextPage = Page.AskServer;
				break;
			case Page.AssessmentPacedBreathing:
				currentPageObject = new PageAssessmentPacedBreathing();
				nextButton.active = false;
				prevPage = Page.AskServer;
				nextPage = Page.AskServer;
				break;
			default:
				break;
		}

		// Only SpoonBending allows movement error alerts; CleanupCurrentPage resets the flag to
		// true between pages.
		graphLayout.AllowMovementErrorAlert = MovementErrorAlertAllowed;

		// page pacer option
		if (paceOption) {
			ActiveUser.instance.UseRegularPacerTemporarily();
		} else {
			ActiveUser.instance.UsePreferredPacer();
		}

		// An open suggestion dialog takes the new page's title.
		if (currentPageObject != null)
		{
			if (suggestionDlg != null)
			{
				suggestionDlg.Title = currentPageObject.SuggestionDlgTitle;
			}
		}

		// Only entering a section sets lastPage; moving within it keeps the earlier boundary.
		if (initBy == InitBy.Unknown) {
			SetSubSectionBoundaries(page, "", ActiveUser.instance.IsDirectedByServer(), ActiveUser.instance.IsDirectedFromMMenu());
		}

		/// Custom page navigation
		if (!SingleSectionMode && ActiveUser.instance.IsDirectedByServer()) {
			if (page == Page.BaselineAndPostMiniGame) {
				ActiveUser.instance.SetDirectedByServer(false);
			} else {
				if (page == lastPage) {
					nextPage = (nextPage != Page.Unknown) ? Page.AskServer : Page.Unknown;
				}
			}
		}

		// Example: entering IntroAverageHR from the menu sets lastPage to IntroHRV3. Stepping next
		// until IntroHRV3 turns its IntroRelax link into MainMenu, with a Main Menu label.
		if (!SingleSectionMode && ActiveUser.instance.IsDirectedFromMMenu()) {
			if (page == lastPage) {
				nextButton = new RollButton(RollButton.Type.Default, "Main Menu");	
				nextPage = (nextPage != Page.Unknown) ? Page.MainMenu : Page.Unknown;
				if (nextPageButton != null) {
					graphLayout.ControlPanelConfigureElement(nextPageButton,
						new TeldeTix.Widgets.Primitives.PushButton.Parameters() { Text = nextButton.text });
				}
			}

			// Finishing menu-directed MuscleRelaxation earns a bonus on the way back to the menu.
			if (currentPage == Page.MuscleRelaxation) {
				shouldAwardBonus = true;
				stageToCompleteToGetPoints = "Muscle Relaxation";
			}
		}

		Nav.instance.StoreCurrentCoachSection(currentPage);

		// May open the breathing loading page when no BreathingDemo instance exists; see
		// InitBreathing.
		InitBreathing();

		currentPageObject.InitPage(graphLayout, initBy);
		currentPageObject.ResetScroll();

		currentPageObject.Enabled = behaviourEnabled;

		// Playlist pages select their item in the shared playlist, which lets the voice toggles
		// restart it in the other voice; other audio pages load a single file.
		if (currentPageObject.playAudio)
		{
			if (currentPageObject.AudioPlaylistItem.HasValue) {
				CoachAudioPlaylist.Instance.Select(currentPageObject.AudioPlaylistItem.Value);
				audioPlayer.LoadPlayList(CoachAudioPlaylist.Instance);
			} else {
				audioPlayer.LoadFile(currentPageObject.audioFile);
			}
			audioPlayer.Play();
		}

		// Called after audio is loaded, so it can see whether a playlist item is in use.
		CreateVoiceOptionButtons();

		// Reuses the last rects, so new roll buttons, including a replaced Main Menu one, get
		// positions and the page lays itself out.
		LayoutAll(textBoxRect, mainContentRect, titleRect, textMargin);
	}

	/// <summary>
	/// Keeps existing toggles between pages that use playlists, and creates missing ones with their
	/// state taken from the playlist's current voice. Any other page drops the toggles.
	/// </summary>
	private void CreateVoiceOptionButtons()
	{
		if (currentPageObject == null || audioPlayer == null) {
			maleVoiceOptionToggleButton = null;
			femaleVoiceOptionToggleButton = null;
			return;
		}

		if (!currentPageObject.playAudio || !currentPageObject.AudioPlaylistItem.HasValue) {
			maleVoiceOptionToggleButton = null;
			femaleVoiceOptionToggleButton = null;
			return;
		}

		if (maleVoiceOptionToggleButton == null) {
			maleVoiceOptionToggleButton = new ToggleButton(CoachAudioPlaylist.Instance.SelectedItemVoiceOption == VoiceOption.Male);
			maleVoiceOptionToggleButton.Title = "Male voice";
			maleVoiceOptionToggleButton.ButtonKind = ToggleButton.Kind.Bulb;
			maleVoiceOptionToggleButton.FontSize = 13;
			voiceOptionButtonsNeedLayout = true;
		}

		if (femaleVoiceOptionToggleButton == null) {
			femaleVoiceOptionToggleButton = new ToggleButton(CoachAudioPlaylist.Instance.SelectedItemVoiceOption == VoiceOption.Female);
			femaleVoiceOptionToggleButton.Title = "Female voice";
			femaleVoiceOptionToggleButton.ButtonKind = ToggleButton.Kind.Bulb;
			femaleVoiceOptionToggleButton.FontSize = 13;
			voiceOptionButtonsNeedLayout = true;
		}
	}

	/// <summary>
	/// Places the toggles in a row just below the audio player. Frames are assigned from the right:
	/// for a 300 wide player with both toggles, each slot is (300 - 2) / 2 = 149, with female at x
	/// + 151. The male slot then takes the width the female button's bounds leave. The final pass
	/// sets positions from the left edge, male first, 2 units apart.
	/// </summary>
	private void LayoutVoiceOptionButtons()
	{
		int count = 0;
		if (maleVoiceOptionToggleButton != null) count++;
		if (femaleVoiceOptionToggleButton != null) count++;
		if (count == 0) return;

		var parentRect = audioPlayer.Rect;
		// 2 units below the player.
		parentRect.y += parentRect.height + 2;
		var itemRect = parentRect;
		itemRect.width = (parentRect.width - 2 * (count-1)) / count;
		itemRect.x = parentRect.x + parentRect.width - itemRect.width;

		if (femaleVoiceOptionToggleButton != null) {
			--count;
			femaleVoiceOptionToggleButton.Frame = itemRect;
			femaleVoiceOptionToggleButton.Position = new Vector2(itemRect.x + itemRect.width - femaleVoiceOptionToggleButton.Bounds.width, itemRect.y);
			if (count > 0) {
				parentRect.width -= femaleVoiceOptionToggleButton.Bounds.width + 2;
				itemRect.width = (parentRect.width - 2 * (count - 1)) / count;
				itemRect.x = parentRect.x + parentRect.width - itemRect.width;
			}
		}
		if (maleVoiceOptionToggleButton != null) {
			--count;
			maleVoiceOptionToggleButton.Frame = itemRect;
			maleVoiceOptionToggleButton.Position = new Vector2(itemRect.x + itemRect.width - maleVoiceOptionToggleButton.Bounds.width, itemRect.y);
			if (count > 0) {
				parentRect.width -= maleVoiceOptionToggleButton.Bounds.width + 2;
				itemRect.width = (parentRect.width - 2 * (count - 1)) / count;
				itemRect.x = parentRect.x + parentRect.width - itemRect.width;
			}
		}

		var position = parentRect.position;
		if (maleVoiceOptionToggleButton != null) {
			maleVoiceOptionToggleButton.Position = position;
			position.x += maleVoiceOptionToggleButton.Bounds.width + 2;
		}
		if (femaleVoiceOptionToggleButton != null) {
			femaleVoiceOptionToggleButton.Position = position;
			position.x += femaleVoiceOptionToggleButton.Bounds.width + 2;
		}
	}

	/// <summary>
	/// Per-frame work: replace any server suggestion dialog, watch the open one for an answer or a
	/// timeout, then update the page.
	/// </summary>
	public void PassUpdate()
	{
		ControlPanelsManager.PassUpdate();

		var svClientIsConnected = SVClient.instance != null && SVClient.instance.IsConnected();
		if (svClientIsConnected && SVClient.instance.IsSuggestionReceived()) {
			// pauseSession records whether the old dialog had buttons, and resumeSession whether
			// the new one does. Going from a button dialog to none resumes the SV session, going
			// from none to a button dialog pauses it, and other pairs leave it as it is.
			bool pauseSession = false;
			bool resumeSession = false;
			if (suggestionDlg != null) {
				pauseSession = suggestionDlgHasButtons;
				suggestionDlg.Close();
				suggestionDlg = null;
			}

			var suggestionType = SVClient.instance.GetSuggestionType();
			var suggestionTime = SVClient.instance.GetSuggestionTime();
			// BreathFaster and YesNo get button dialogs that stay until answered, and NoButtons
			// gets a timed one. A NoButtons suggestion without a positive time only closes the old
			// dialog.
			if (suggestionType == SVClient.SuggestionType.BreathFaster || suggestionType == SVClient.SuggestionType.YesNo) {
				suggestionDlg = GUIUtilities.Instance.MessageBox(
					currentPageObject != null ? currentPageObject.SuggestionDlgTitle : string.Empty,
					SVClient.instance.GetSuggestionText(),
					suggestionType == SVClient.SuggestionType.YesNo ? DialogWindow.Type.YesNo : DialogWindow.Type.OK,
					GUIUtilities.DialogWindowModalityClass.Low,
					false);
				if (suggestionDlg != null) {
					suggestionDlgHasButtons = true;
					resumeSession = true;
					suggestionDlg.ParentRect = mainContentRect;
				}
			} else if (suggestionType == SVClient.SuggestionType.NoButtons && suggestionTime > 0) {
				suggestionDlg = GUIUtilities.Instance.MessageBox(
					currentPageObject != null ? currentPageObject.SuggestionDlgTitle : string.Empty,
					SVClient.instance.GetSuggestionText(),
					DialogWindow.Type.NoButtons,
					GUIUtilities.DialogWindowModalityClass.Low,
					false);
				if (suggestionDlg != null) {
					suggestionDlgHasButtons = false;
					resumeSession = false;
					suggestionDlg.ParentRect = mainContentRect;
					// Example: a 5 second suggestion at realtime 100 closes on the first frame
					// after 105.
					hideSuggestionTime = Time.realtimeSinceStartup + suggestionTime;
				}
			}

			if (pauseSession && !resumeSession) {
				SVClient.instance.SVSessionResume();
			} else if (!pauseSession && resumeSession) {
				SVClient.instance.SVSessionPause();
			}
		}

		if (suggestionDlg != null) {
			if (suggestionDlgHasButtons) {
				var buttonType = suggestionDlg.Value;
				// Unknown means not answered yet. An answer resumes the session and is sent as 1
				// for Yes, 2 for No and 3 for OK; it is dropped if the client was disconnected at
				// the start of this frame.
				if (buttonType != DialogWindow.ButtonType.Unknown) {
					suggestionDlg = null;
					if (svClientIsConnected) {
						SVClient.instance.SVSessionResume();

						if (buttonType == DialogWindow.ButtonType.Yes) {
							SVClient.instance.SVSendSuggestionResponse(1);
						} else if (buttonType == DialogWindow.ButtonType.No) {
							SVClient.instance.SVSendSuggestionResponse(2);
						} else if (buttonType == DialogWindow.ButtonType.OK) {
							SVClient.instance.SVSendSuggestionResponse(3);
						}
					}
				}
			} else if (hideSuggestionTime < Time.realtimeSinceStartup) {
				suggestionDlg.Close();
				suggestionDlg = null;
			}
		}

		if (currentPageObject != null)
		{
			if (currentPageObject.playAudio && audioPlayer != null)
			{
				// Shows Loading... over the main image until the player can start.
				currentPageObject.MainImageText = (audioPlayer.IsReadyToPlay) ? null : "Loading...";
			}

			currentPageObject.PassUpdate();
		}
	}

	/// <summary>
	/// Draws the frame's GUI and reports through userInputCaptured whether the page took the input.
	/// Navigation happens here, so Open can run from inside a GUI event.
	/// </summary>
	public void PassOnGUI(out bool userInputCaptured)
	{
		userInputCaptured = false;

		// Control Panel
		ControlPanelsManager.PassOnGUI();

		Vector2? originalMousePos = null;
		if (currentPageObject != null)
		{
			currentPageObject.PassOnGUI();

			userInputCaptured = currentPageObject.UserInputCaptured;

			// When the page has captured input, the mouse is moved to the screen's far corner for
			// the rest of this pass, so later controls don't see the pointer over them; it is
			// restored before PostOnGUI.
			if (Event.current.type != EventType.Used && (Event.current.isMouse || Event.current.type == EventType.Repaint) && userInputCaptured) {
				originalMousePos = Event.current.mousePosition;
				Event.current.mousePosition = new Vector2(Screen.width, Screen.height);
			}

			if (currentPageObject.playAudio) {
				// -1 pauses coach audio and 1 resumes it; other values leave it as it is.
				int pausing = StatusAlert.GetStatusAsPausing();
				if (pausing == -1) {
					audioPlayer.Pause();
				} else if (pausing == 1) {
					audioPlayer.Resume();
				}

				audioPlayer.PassOnGUI();
			}
		}

		// Layout waits until the player has drawn a non-empty rect, so toggles made in Open or
		// marked by LayoutAll are placed on a later pass.
		if (voiceOptionButtonsNeedLayout && audioPlayer != null) {
			if (audioPlayer.Rect.height > 0 && audioPlayer.Rect.width > 0) {
				voiceOptionButtonsNeedLayout = false;
				LayoutVoiceOptionButtons();
			}
		}

		// The two toggles act as one choice. Switching one off turns the other on and the reverse,
		// the playlist's voice follows, and the audio restarts in the new voice.
		if (maleVoiceOptionToggleButton != null) {
			maleVoiceOptionToggleButton.OnGUI();
			var state = maleVoiceOptionToggleButton.ToggleState;
			if (state == ToggleButton.ToggleStateType.FromOnToOff) {
				CoachAudioPlaylist.Instance.SelectedItemVoiceOption = VoiceOption.Female;
				if (femaleVoiceOptionToggleButton != null) femaleVoiceOptionToggleButton.ToggleState = ToggleButton.ToggleStateType.On;
				audioPlayer.Restart();
			} else if (state == ToggleButton.ToggleStateType.FromOffToOn) {
				CoachAudioPlaylist.Instance.SelectedItemVoiceOption = VoiceOption.Male;
				if (femaleVoiceOptionToggleButton != null) femaleVoiceOptionToggleButton.ToggleState = ToggleButton.ToggleStateType.Off;
				audioPlayer.Restart();
			}
		}

		if (femaleVoiceOptionToggleButton != null) {
			femaleVoiceOptionToggleButton.OnGUI();
			var state = femaleVoiceOptionToggleButton.ToggleState;
			if (state == ToggleButton.ToggleStateType.FromOnToOff) {
				CoachAudioPlaylist.Instance.SelectedItemVoiceOption = VoiceOption.Male;
				if (maleVoiceOptionToggleButton != null) maleVoiceOptionToggleButton.ToggleState = ToggleButton.ToggleStateType.On;
				audioPlayer.Restart();
			} else if (state == ToggleButton.ToggleStateType.FromOffToOn) {
				CoachAudioPlaylist.Instance.SelectedItemVoiceOption = VoiceOption.Female;
				if (maleVoiceOptionToggleButton != null) maleVoiceOptionToggleButton.ToggleState = ToggleButton.ToggleStateType.Off;
				audioPlayer.Restart();
			}
		}

		// Paging
		if (nextPage != Page.Unknown)
		{
			// GUI.enabled is changed only for the next button and then restored, so later controls
			// see the caller's state.
			bool prevGuiEnabled = GUI.enabled;
            bool changedGuiEnabled = false;

			// Main Menu links stay enabled when a GP8 or IFEEL device exists, even if the caller
			// disabled the GUI; an external disable overrides this.
			bool nextForWorkshopWithDevice = (nextPage == Page.MainMenu && SVClient.instance != null &&
					(SVClient.instance.DeviceExists("GP8") || SVClient.instance.DeviceExists("IFEEL")));
			var _nextPageButtonEnabled = !nextPageButtonDisabledExternaly && (nextForWorkshopWithDevice || GUI.enabled);
			if (nextPageButtonEnabled != _nextPageButtonEnabled)
			{
				nextPageButtonEnabled = _nextPageButtonEnabled;
				if (nextPageButton != null) {
					graphLayout.ControlPanelConfigureElement(nextPageButton,
						new TeldeTix.Widgets.Primitives.PushButton.Parameters() { Enabled = nextPageButtonEnabled });
				}
			}

			if (nextPageButtonDisabledExternaly) {
				GUI.enabled = false;
				changedGuiEnabled = true;
			} else if (nextForWorkshopWithDevice) {
				GUI.enabled = true;
				changedGuiEnabled = true;
			}

			if (nextButton.active) {
				// A page reporting IsComplete advances as if next were clicked.
				if (nextButton.GUIButton() || ((currentPageObject != null) && currentPageObject.IsComplete)) {
					ClickNextPageButton();
				}
			}

			if (changedGuiEnabled) {
				GUI.enabled = prevGuiEnabled;
			}
		}

		if (prevPage != Page.Unknown)
		{
			// The previous button follows the caller's GUI.enabled with no overrides.
			if (prevPageButtonEnabled != GUI.enabled) {
				prevPageButtonEnabled = GUI.enabled;
				if (prevPageButton != null) {
					graphLayout.ControlPanelConfigureElement(prevPageButton,
						new TeldeTix.Widgets.Primitives.PushButton.Parameters() { Enabled = prevPageButtonEnabled });
				}
			}

			if (prevButton.active && prevButton.GUIButton()) {
				ClickPrevPageButton();
			}
		}

		if (originalMousePos.HasValue) {
			Event.current.mousePosition = originalMousePos.Value;
		}

		if (currentPageObject != null) currentPageObject.PostOnGUI();
	}

	/// <summary>
	/// NavPrev returning true means the page handled the step itself. On AskServer pages the
	/// previous button also asks the server for the next section rather than opening prevPage.
	/// </summary>
	private void ClickPrevPageButton()
	{
		if (currentPageObject != null && !currentPageObject.NavPrev()) {
			if (nextPage != Page.AskServer) {
				Open(prevPage, InitBy.Prev);
			} else {
				if (SVClient.instance != null && SVClient.instance.IsConnected()) {
					SVClient.instance.SVRequestNextSection();
				}
			}
		}
	}

	/// <summary>
	/// NavNext returning true keeps the user on the page. Opening a page returns at once, and
	/// Open(MainMenu) pays any bonus itself; when asking the server, the bonus is paid here.
	/// </summary>
	private void ClickNextPageButton()
	{
		if (currentPageObject.NavNext()) {
			// suspended
		} else {
			if (nextPage != Page.AskServer) {
				Open(nextPage, InitBy.Next);
				return;
			} else {
				if (SVClient.instance != null && SVClient.instance.IsConnected()) {
					SVClient.instance.SVRequestNextSection();
				}
			}

			AwardBonusIfNecessary();
		}
	}

	/// <summary>
	/// Also run from Open, JumpTo and OnDisable. The panel buttons are removed, so
	/// PrevPageButtonShown or NextPageButtonShown must be set again for a new custom workshop page.
	/// </summary>
	public void CleanupCurrentPage()
	{
		StopAudioPlayer();

		if (currentPageObject != null)
		{
			currentPageObject.CleanupPage();
            currentPageObject = null;
			CoachAudioPlaylist.Instance.ClearSelection();
		}

		graphLayout.AllowMovementErrorAlert = true;

		if (prevPageButton != null) {
			graphLayout.ControlPanelRemoveElement(prevPageButton);
			prevPageButton = null;
		}
		if (nextPageButton != null) {
			graphLayout.ControlPanelRemoveElement(nextPageButton);
			nextPageButton = null;
		}
	}

	/// <summary>
	/// Outside custom workshop pages, this only toggles the roll button. On them, the roll button
	/// is hidden and a control panel button is created once, wired to ClickPrevPageButton and given
	/// its text and icons, then configured again with the black background parameters. Setting
	/// false removes it, and the getter is true if either kind of button is shown.
	/// </summary>
	public bool PrevPageButtonShown
	{
		get => prevButton.active || (prevPageButton != null);
		set
		{
			if (!CustomWorkshops.IsCustomWorkshopPage(currentPage)) {
				prevButton.active = value;
				return;
			}

			prevButton.active = false;
			if (value) {
				if (prevPageButton == null) {
					prevPageButton = graphLayout.ControlPanelPrependElement<TeldeTix.Widgets.Primitives.PushButtonElement>();
					var prevPageButtonParameters = new TeldeTix.Widgets.Primitives.PushButtonElement.Parameters() {
						extra = new TeldeTix.Widgets.Primitives.PushButtonElement.Parameters.Extra() {
							Click = delegate { ClickPrevPageButton(); }
						},
						main = new TeldeTix.Widgets.Primitives.PushButton.Parameters() {
							Text = prevButton.text,
							NormalIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretLeft"),
							HoverIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretLeftOver"),
							Enabled = prevPageButtonEnabled,
							ScaleFactor = 0.777777778f
						}
					};
					graphLayout.ControlPanelConfigureElement(prevPageButton, prevPageButtonParameters);
					prevPageButtonParameters = GraphLayoutBase.GetPushButtonElementParametersByBackgroundType(PushButton.BackgroundType.Black);
					graphLayout.ControlPanelConfigureElement(prevPageButton, prevPageButtonParameters);
				}
			} else {
				if (prevPageButton != null) {
					graphLayout.ControlPanelRemoveElement(prevPageButton);
					prevPageButton = null;
				}
			}
		}
	}

	/// <summary>
	/// Same scheme as PrevPageButtonShown, but the button is appended to the panel and wired to
	/// ClickNextPageButton.
	/// </summary>
	public bool NextPageButtonShown
	{
		get => nextButton.active || (nextPageButton != null);
		set
		{
			if (!CustomWorkshops.IsCustomWorkshopPage(currentPage)) {
				nextButton.active = value;
				return;
			}

			nextButton.active = false;
			if (value) {
				if (nextPageButton == null) {
					nextPageButton = graphLayout.ControlPanelAppendElement<TeldeTix.Widgets.Primitives.PushButtonElement>();
					var nextPageButtonParameters = new TeldeTix.Widgets.Primitives.PushButtonElement.Parameters() {
						extra = new TeldeTix.Widgets.Primitives.PushButtonElement.Parameters.Extra() {
							Click = delegate { ClickNextPageButton(); }
						},
						main = new TeldeTix.Widgets.Primitives.PushButton.Parameters() {
							Text = nextButton.text,
							NormalIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaret"),
							HoverIcon = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretOver"),
							Enabled = nextPageButtonEnabled,
							ScaleFactor = 0.777777778f
						}
					};
					graphLayout.ControlPanelConfigureElement(nextPageButton, nextPageButtonParameters);
					nextPageButtonParameters = GraphLayoutBase.GetPushButtonElementParametersByBackgroundType(PushButton.BackgroundType.Black);
					graphLayout.ControlPanelConfigureElement(nextPageButton, nextPageButtonParameters);
				}
			} else {
				if (nextPageButton != null) {
					graphLayout.ControlPanelRemoveElement(nextPageButton);
					nextPageButton = null;
				}
			}
		}
	}

	/// <summary>
	/// Example: content 1000 wide on a 1280 wide screen gives buttons 165 by 55. With large fonts
	/// the next button is 1.15 times as wide, 189.75, and keeps its right edge at the content's
	/// right. Both buttons sit at the bottom of the content, the voice toggles are marked for
	/// relayout and the dialog is re-parented.
	/// </summary>
	public void LayoutAll(Rect _textBoxRect, Rect _mainContentRect, Rect _titleRect, float _textMargin)
	{
		textBoxRect = _textBoxRect;
		mainContentRect = _mainContentRect;
		textMargin = _textMargin;
		titleRect = _titleRect;

		Rect mainContentRectInGUI = Calc.RectToGUI(mainContentRect);
		float buttonWidth = (Screen.width < 1500 ? buttonPercentWidth : 0.125f) * mainContentRectInGUI.width;
		float buttonHeight = buttonWidth / buttonRatio;

		float defaultFontProviderCoefficient = Calc.DefaultFontProvider.UseLargeFonts ? 1.15f : 1.0f;
		nextButton.rect = new Rect(
			mainContentRectInGUI.x + mainContentRectInGUI.width - buttonWidth*defaultFontProviderCoefficient, 
			mainContentRectInGUI.y + mainContentRectInGUI.height - buttonHeight, 
			buttonWidth*defaultFontProviderCoefficient,
			buttonHeight);
		nextButton.Build();

		prevButton.rect = new Rect(mainContentRectInGUI.x, 
			mainContentRectInGUI.y + mainContentRectInGUI.height - buttonHeight, 
			buttonWidth, buttonHeight);
		prevButton.Build();
		prevButton.ShowCaretLeft();

		if (currentPageObject != null)
		{
			currentPageObject.LayoutAll(textBoxRect, mainContentRect, titleRect, textMargin);
		}

		voiceOptionButtonsNeedLayout = true;

		if (suggestionDlg != null) suggestionDlg.ParentRect = mainContentRect;
	}

	/// <summary>
	/// A narrower Open for jumping into a Breathing section by name. Only Breathing builds a page
	/// here, no lastPage, pacer, audio or voice toggle steps run, and the page is initialised as
	/// reached by Next. Going to the main menu also ends main-menu direction.
	/// </summary>
	public void JumpTo(Page page, string _section)
	{
		Debug.Log("Open " + page);

		CleanupCurrentPage();

		if (page == Page.MainMenu)
		{
			ActiveUser.instance.SetDirectedFromMMenu(false);
			Nav.instance.OpenSection(Nav.Section.MainMenu);
			return;
		}

		if (!SingleSectionMode) {
			if (SVClient.instance != null && SVClient.instance.IsConnected())
			{
				SVClient.instance.SVSendCoachStatus(page.ToString());
			}
		}

		currentPage = page;
		nextPage = Page.Unknown;
		prevPage = Page.Unknown;
		nextButton.active = true;
		prevButton.active = true;
		graphLayout.ShowAllElements(true);
		PlayPulseAudio(false);
		StopAudioPlayer();

		if (currentPage == Page.Breathing) {
			currentPageObject = new PageBreathing(_section);
			if (!SingleSectionMode) {
				nextPage = Page.SpoonBending;
				prevPage = Page.IntroRelax;
			}
		}

		Nav.instance.StoreCurrentCoachSection(currentPage);

		InitBreathing();

		currentPageObject.InitPage(graphLayout, InitBy.Next);

		LayoutAll(textBoxRect, mainContentRect, titleRect, textMargin);
	}

	/// <summary>
	/// Lets the Sense of Safety page react before the main menu opens; on other pages the call does
	/// nothing.
	/// </summary>
	public void UpdateSenseOfSafetyMenuState()
	{
		if (currentPage == Page.SenseOfSafety) {
			var coachPageObject = currentPageObject as PageSenseOfSafety;
			if (coachPageObject != null) {
				coachPageObject.OnMainMenuNavigating();
			}
		}
	}

	/// <summary>
	/// Breathing variant for single-section mode. It uses the paced section, blanks text and title
	/// on every layout while showing all graph elements, and its cleanup destroys go instead of
	/// running the base cleanup.
	/// </summary>
	private class PageBreathingAnimation : PageBreathing
	{
		public PageBreathingAnimation() : base(Section.Paced.ToString())
		{ }

		public override void LayoutPage()
		{
			base.LayoutPage();

			// hide the text
			textBoxText = string.Empty;
			if (pGraphLayout) pGraphLayout.ShowAllElements(true);

			// hide the title
			titleText = string.Empty;
		}

		public override void CleanupPage()
		{
			UnityEngine.Object.Destroy(go);
		}
	}

	/// <summary>
	/// Public lookups; nothing in this class reads these sets.
	/// </summary>
	static readonly ICollection<Page> pagesThatHaveAudio =
		new HashSet<Page>()
		{
			Page.AdvancedBreathing,
			Page.BodyScan,
			Page.FindingGratitude,
			Page.LettingGo,
			Page.MindfulnessDaily,
			Page.MindfulnessOfBreath,
			Page.MindfulnessOfThoughts,
			Page.MuscleRelaxation,
			Page.ProgressiveMuscleRelaxation,
			Page.SafePlace,
			Page.ZoomOut
		};

	static readonly ICollection<Page> pagesUsesAlternativeCoachScene =
		new HashSet<Page>()
		{
			Page.MuscleRelaxation,
			Page.TryingTooHard,
			Page.PacedBreathing,
			Page.AdvancedBreathing,
			Page.ProgressiveMuscleRelaxation,
			Page.LettingGo,
			Page.BodyScan,
			Page.MindfulnessOfBreath,
			Page.MindfulnessOfThoughts,
			Page.MindfulnessDaily,
			Page.SafePlace,
			Page.ZoomOut,
			Page.FindingGratitude,
			Page.MentalImagery,
			Page.RemedialClinic
		};

	public static bool PageHasAudio(Page page) => pagesThatHaveAudio.Contains(page);
	public static bool PageUsesAlternativeCoachScene(Page page) => pagesUsesAlternativeCoachScene.Contains(page);

	/// <summary>
	/// Sets lastPage for the section being entered, with server and menu entries each mapping a few
	/// pages. Pages not listed, and Breathing or Pacer in single-section mode, keep the previous
	/// lastPage. Example: a menu entry at Pacer ends the section at OptimalBreathRate.
	/// </summary>
	private void SetSubSectionBoundaries(Page page, string _section, bool byServer, bool fromMMenu)
    {
		if (byServer) {
			switch (page)
			{
				case Page.Breathing: {
						if (!SingleSectionMode) {
							lastPage = Page.OptimalBreathRate;
						}
					} break;
				case Page.Grounding: {
						lastPage = Page.Breathing;
					} break;
				case Page.TryingTooHard: {
						lastPage = Page.TryingTooHard;
					} break;
				case Page.MuscleRelaxation: {
						lastPage = Page.MuscleRelaxation;
					} break;
			}
		}

		if (fromMMenu) {
			switch (page) {
				case Page.IntroAverageHR: {
						lastPage = Page.IntroHRV3;
					}
					break;
				case Page.Breathing:
				case Page.Pacer: {
						if (!SingleSectionMode) {
							lastPage = Page.OptimalBreathRate;
						}
					}
					break;
				case Page.TryingTooHard: {
						lastPage = Page.TryingTooHard;
					}
					break;
				case Page.MuscleRelaxation: {
						lastPage = Page.MuscleRelaxation;
					}
					break;
			}
		}
	}

	/// <summary>
	/// Unity calls this when the component is disabled; the page, its audio and its panel buttons
	/// are cleaned up.
	/// </summary>
	void OnDisable()
	{
		CleanupCurrentPage();
	}

	/// <summary>
	/// Pays 100 points once for the recorded stage. The flag clears even when no client is
	/// connected, and the bonus is not retried.
	/// </summary>
	private void AwardBonusIfNecessary()
    {
		if (shouldAwardBonus)
        {
			if (SVClient.instance != null && SVClient.instance.IsConnected())
			{
				SVClient.instance.SVAwardBonus(stageToCompleteToGetPoints, 100);
			}

			shouldAwardBonus = false;
		}
	}

	/// <summary>
	/// Returns at once for BreathingLoading, so the nested Open below does not recurse. With a
	/// BreathingDemo, it is initialised once with the user's seconds per breath and the GUI is
	/// re-enabled. Without one, menu- or server-directed BodyScan, MuscleRelaxation, TryingTooHard
	/// and PsychTest go on as they are, and any other page opens the loading page and leaves
	/// GUI.enabled false.
	/// </summary>
	private void InitBreathing() {
		if (currentPage == Page.BreathingLoading) return;

		if (BreathingDemo.instance != null) {
			if (!BreathingDemo.instance.IsInit()) {
				BreathingDemo.instance.Init( ActiveUser.instance.GetSecondsPerBreath() );
				Debug.Log("just init");
				GUI.enabled = true;
			}
		} else {
			if (ActiveUser.instance.IsDirectedFromMMenu() || ActiveUser.instance.IsDirectedByServer()) {
				if (currentPage == Page.BodyScan || currentPage == Page.MuscleRelaxation || currentPage == Page.TryingTooHard ||
					currentPage == Page.MuscleRelaxation || currentPage == Page.PsychTest)
				{
					return;
				}
			}

			Debug.Log("open loading");
			Open(Page.BreathingLoading, InitBy.Unknown);
			GUI.enabled = false;
		}
	}

	/// <summary>
	/// Only a change is pushed to the current page; Open applies the stored value to each new page.
	/// </summary>
	public bool BehaviourEnabled
    {
		get => behaviourEnabled;
		set
        {
			if (behaviourEnabled != value)
            {
				if (currentPageObject != null)
				{
					currentPageObject.Enabled = value;
				}

				behaviourEnabled = value;
			}
		}
    }
}
