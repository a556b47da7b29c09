/*
 * Prepares the main menu page and its three content sections. InitPage resets and stops any
 * running session, chooses the review start-up section for review or simulation runs, and loads
 * the menu textures. It then derives scaled sizes from the layout ratio and builds every text
 * style from those sizes. It also draws a small separator texture in code, creates the feedback,
 * difficulty and heart-rate-source dropdowns, and subscribes to training-category events. Order
 * matters inside InitPage: the background sizes must exist before the item styles and separator
 * width are computed from them. CreateSections later fills the section array with a button,
 * thumbnail, sized popup item array and statistics for each section.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TeldeTix;
using TeldeTix.Project;
using TeldeTix.UnityEngine;
using SV = TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;

public partial class MMPageMainMenu : MMPageBase
{

	/// <summary>
	/// Filled by CreateSections with three entries: Techniques at 0, Alive at 1, Games at 2. Each
	/// element's fields are written straight after the array is allocated, with no per-entry object
	/// created.
	/// </summary>
	Section[] section;

	GUIStyle sectionHRVStyle = new GUIStyle();
	GUIStyle sectionHRVLast3Style = new GUIStyle();
	GUIStyle sectionItemPostfixStyle;
	GUIStyle sectionUsageStyle = new GUIStyle();
	GUIStyle sectionItemsStyle = new GUIStyle();
	GUIStyle sectionItemsHistoryHRVStyle = new GUIStyle();
	GUIStyle sectionItemsHistoryHRVLast3Style = new GUIStyle();
	GUIStyle sectionItemsHistoryUsageStyle = new GUIStyle();
	GUIStyle sectionInactiveItemsStyle = new GUIStyle();
	GUIStyle sectionSlightlyDisabledItemsStyle = new GUIStyle();

	float sectionThumbPercentX = 0.315f;
	float sectionLabelPercentY = 0.075f;
	float sectionHRVPercentY = 0.049f;
	float sectionUsagePercentY = 0.047f;
	float sectionTopPercentY = 0.057f;
	float sectionMarginPercentX = 0.0084f;
	/// <summary>
	/// Unscaled pixel values; InitPage multiplies itemsPaddingX by itemsBackgroundScale and puts
	/// half of itemsSpacingY into the item style's bottom padding.
	/// </summary>
	int itemsPaddingX = 9;
	float itemsSpacingY = 7.0f;

	Texture sectionHRV, sectionUsage;

	public Texture historyButton;

	Texture itemsBackground;
	Texture itemsBackgroundTop;
	Texture itemsHistoryBackground;
	Texture itemsOver; // overall "top" state instead of "over" state of one button...

	Vector2 itemsBackgroundSize;
	Vector2 itemsBackgroundTopSize;
	float itemsBackgroundScale;
	float itemsBackgroundOffsetY;

	Vector2 itemsHistoryBackgroundSize;
	float itemsHistoryBackgroundScale;
	float itemsHistoryBackgroundOffsetY;
	float itemsHistoryBackgroundOffsetX;

	/// <summary>
	/// Unscaled as well; scaled by itemsBackgroundScale, not by the history scale, when the history
	/// styles are built.
	/// </summary>
	int itemsHistoryPaddingX = 25;
	float itemsHistorySpacingY = 5.0f;

	GUIStyle encouragementStyle = new GUIStyle();
	Rect encouragementLabelRect = new Rect(0f, 0f, 0f, 0f);

	string encouragementText;

	Texture2D blueBackGround;

	GUIStyle chooserModeTextStyle = new GUIStyle();
	Rect chooserModeTextRect = new Rect(0f, 0f, 0f, 0f);

	Rect loadingMessageRect = new Rect(0f, 0f, 0f, 0f);

	string chooserModeText;

	PushButton showSuggestionButton = new PushButton();
	const float showSuggestionButtonPercentHeight = 0.05f;

	Texture2D separatorTexture;
	const float separatorHorizontalPadding = 4.0f;
	const int minSeparatorHeight = 6;
	float separatorHeight, separatorVOffset;

	FeedbackMenu feedbackButton;
	int screenHeight;
	DropdownListButton difficultyLevelsButton;

	ActiveUser.DifficultyLevel lastDifficultyLevel;

	DropdownListButton heartRateSourceButton;
	DropdownListButton user2HeartRateSourceButton; // GP-8 only
	GP8HRSourceOptions gp8HRSourceOptions;
	GP8User2HRSourceOptions gp8User2HRSourceOptions;

	CygnetCombiSensorOptions cygnetCombiSensorOptions;

	BioSignalsOptions bioSignalsOptions;

	Nullable<SVClient.RunMode> oldRunMode;

	GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> purchaseDlg;
	GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> downloadDlg;
	GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> browserOpenedDlg;

	IGameEntry selectedGameEntry;

	YouTubeWorkshopCreatorDialog youTubeWorkshopCreatorDialog;

	PageSection currentSection = PageSection.InitializingGameEntries;

	DialogWindow currentDialogWindow = null;

	/// <summary>
	/// Starts as every DialogWindowType value except FirstFeedbackChange, which the constructor
	/// removes.
	/// </summary>
	HashSet<DialogWindowType> dialogWindowsToShow;

	const string AddOnsGroupTitle = "Add-ons";
	const string CustomWorkshopsGroupTitle = "Custom Workshops";

	/// <summary>
	/// -1 lies outside the section indices 0 to 2.
	/// </summary>
	int shownPopupIndex = -1;

	string statisticsFeedback;

	public MMPageMainMenu()
	{
		// Enum.GetValues returns an array of the enum type, which implements the generic
		// IEnumerable, so this cast yields the values rather than null.
		var allValues = Enum.GetValues(typeof(DialogWindowType)) as System.Collections.Generic.IEnumerable<DialogWindowType>;
		dialogWindowsToShow = new HashSet<DialogWindowType>(allValues);

		dialogWindowsToShow.Remove(DialogWindowType.FirstFeedbackChange);
	}

	/// <summary>
	/// Resets the time scale to 1 so the menu is not left paused or slowed by a previous scene.
	/// </summary>
	public override void InitPage(MainMenuNav.MMPage page)
	{
		Debug.Log("InitPage MainMenu");
		TeldeTix.Time.timeScale = 1.0f;

		if (SVClient.instance != null)
		{
			SVClient.instance.ResetSessionStatistics();
		}

		var runMode = SVClient.RunMode.Normal;
		bool isSimulation = false;

		// The session is stopped and the run mode read only while connected; without a connection
		// runMode stays Normal and isSimulation false.
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			SVClient.instance.SVSessionStop();

			runMode = SVClient.instance.GetRunMode();
			isSimulation = SVClient.instance.IsSimulation;
		}

		// Review or simulation runs start in the review start-up section; every other run keeps
		// the field default InitializingGameEntries.
		if (runMode == SVClient.RunMode.Review || isSimulation)
		{
			currentSection = PageSection.InitializingReview;
		}

		sectionHRV = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMHRV");
		sectionUsage = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMUsage");
		itemsBackground = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMOverSection");
		itemsBackgroundTop = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMOverSectionTop");
		itemsHistoryBackground = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMOverItem");
		itemsOver = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMLeftButtonOver");
		blueBackGround = TeldeTix.Resources.Load<Texture2D>("gui/BlueBackground");

		// With a layout ratio of 1.0 the scale is 0.82, so a 300 pixel wide background is laid out
		// 246 pixels wide.
		itemsBackgroundScale = 0.82f*FontProvider.LayoutVerticalRatio;
		itemsBackgroundOffsetY = 6;
		itemsBackgroundSize = new Vector2((float)itemsBackground.width * itemsBackgroundScale, (float)itemsBackground.height * itemsBackgroundScale);
		itemsBackgroundTopSize = new Vector2((float)itemsBackgroundTop.width * itemsBackgroundScale, (float)itemsBackgroundTop.height * itemsBackgroundScale);

		itemsHistoryBackgroundScale = 0.91f*FontProvider.LayoutVerticalRatio;
		// These offsets use the item background scale rather than itemsHistoryBackgroundScale, so
		// they follow the item size.
		itemsHistoryBackgroundOffsetY = 12.0f * itemsBackgroundScale;
		itemsHistoryBackgroundOffsetX = 25.0f * itemsBackgroundScale;
		itemsHistoryBackgroundSize = new Vector2((float)itemsHistoryBackground.width * itemsHistoryBackgroundScale, (float)itemsHistoryBackground.height * itemsHistoryBackgroundScale);

		// styles
		sectionHRVStyle.font = Calc.DefaultFontProvider.GetFont(14);
		sectionHRVStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);
		sectionHRVLast3Style.font = Calc.DefaultFontProvider.GetFont(14);
		sectionHRVLast3Style.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);
		sectionUsageStyle.font = Calc.DefaultFontProvider.GetFont(12);
		sectionUsageStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);

		sectionItemsStyle.font = Calc.DefaultFontProvider.GetFont(13);  
		sectionItemsStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);
		sectionItemsStyle.hover.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f); // this does not make sense, but keeping it here for now...
		// 9 times 0.82 is 7.38, truncated to 7 pixels.
		sectionItemsStyle.padding.left = (int)(itemsPaddingX*itemsBackgroundScale);
		sectionItemsStyle.hover.background = (Texture2D)itemsOver;
		sectionItemsStyle.alignment = TextAnchor.MiddleLeft;
		// Half of the 7 pixel spacing is 3.5, rounded up to 4.
		sectionItemsStyle.padding.bottom = (Mathf.CeilToInt(itemsSpacingY/2f));

		sectionItemPostfixStyle = new GUIStyle();
		sectionItemPostfixStyle.font = Calc.DefaultFontProvider.GetFont(10);
		sectionItemPostfixStyle.normal.textColor = Color.black;
		sectionItemPostfixStyle.hover.textColor = Color.black;
		sectionItemPostfixStyle.alignment = TextAnchor.MiddleRight;
		// Copies the item padding to the opposite side so the right-aligned postfix sits inside
		// the same margins as the left-aligned label.
		sectionItemPostfixStyle.padding.bottom = sectionItemsStyle.padding.bottom;
		sectionItemPostfixStyle.padding.right = sectionItemsStyle.padding.left;

		// Cloned from the item style; clearing the hover background and matching hover to normal
		// text makes inactive items show no hover change.
		sectionInactiveItemsStyle = new GUIStyle(sectionItemsStyle);
		sectionInactiveItemsStyle.hover.background = null;
		sectionInactiveItemsStyle.normal.textColor = new Color(0.447f, 0.447f, 0.447f, 1.0f);
		sectionInactiveItemsStyle.hover.textColor = sectionInactiveItemsStyle.normal.textColor;

		// Same as the item style except the normal text alpha of 0.8, so it still highlights on
		// hover.
		sectionSlightlyDisabledItemsStyle = new GUIStyle(sectionItemsStyle);
		sectionSlightlyDisabledItemsStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 0.8f);
		sectionSlightlyDisabledItemsStyle.hover.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);

		sectionItemsHistoryHRVStyle.font = Calc.DefaultFontProvider.GetFont(14);
		sectionItemsHistoryHRVStyle.normal.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		sectionItemsHistoryHRVStyle.padding.left = (int)(itemsHistoryPaddingX*itemsBackgroundScale);
		sectionItemsHistoryHRVStyle.alignment = TextAnchor.MiddleLeft;
		sectionItemsHistoryHRVLast3Style.font = Calc.DefaultFontProvider.GetFont(14);
		sectionItemsHistoryHRVLast3Style.normal.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		sectionItemsHistoryHRVLast3Style.padding.left = (int)(itemsHistoryPaddingX*itemsBackgroundScale);
		sectionItemsHistoryHRVLast3Style.alignment = TextAnchor.MiddleLeft;
		sectionItemsHistoryUsageStyle.font = Calc.DefaultFontProvider.GetFont(12);
		sectionItemsHistoryUsageStyle.normal.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		sectionItemsHistoryUsageStyle.padding.left = (int)(itemsHistoryPaddingX*itemsBackgroundScale);
		sectionItemsHistoryUsageStyle.alignment = TextAnchor.MiddleLeft;

		encouragementStyle.font = Calc.DefaultFontProvider.GetFont(14);
		encouragementStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);
		encouragementStyle.alignment = TextAnchor.MiddleLeft;
		encouragementStyle.wordWrap = true;
		encouragementStyle.normal.background = blueBackGround;
		encouragementStyle.clipping = TextClipping.Overflow;

		chooserModeTextStyle.font = Calc.DefaultFontProvider.GetFont(24);
		chooserModeTextStyle.normal.textColor = MMComponentFactory.Instance.BaseColor;
		chooserModeTextStyle.clipping = TextClipping.Overflow;
		chooserModeTextStyle.alignment = TextAnchor.MiddleCenter;

		showSuggestionButton.Title = "Show suggestion";
		showSuggestionButton.Background = PushButton.BackgroundType.Blue;
		showSuggestionButton.Icon    = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
		showSuggestionButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
		// Hidden in review mode; when shown here, it is narrowed again after the feedback channel
		// set is loaded.
		showSuggestionButton.Visible   = runMode != SVClient.RunMode.Review;

		// Width is the scaled item background width minus 4 pixels on each side, floored: a 246
		// pixel background gives 238. The texture is two rows high.
		separatorTexture = new Texture2D(Mathf.FloorToInt(itemsBackgroundSize.x - 2 * separatorHorizontalPadding), 2, TextureFormat.ARGB32, false);

		var underColor = new Color(0.258f, 0.262f, 0.266f, 1.0f);
		underColor.a = 0.75f;

		// Inner pixels get alpha 0.75. The left column is then set to 0.3 and the right column to
		// 0.6, so the line fades at its ends.
		for (int x = 1; x < separatorTexture.width - 1; ++x)
		{
			separatorTexture.SetPixel(x, 0, underColor);
			separatorTexture.SetPixel(x, 1, underColor);
		}

		underColor.a = 0.3f;
		separatorTexture.SetPixel(0, 0, underColor);
		separatorTexture.SetPixel(0, 1, underColor);

		underColor.a = 0.6f;
		separatorTexture.SetPixel(separatorTexture.width - 1, 0, underColor);
		separatorTexture.SetPixel(separatorTexture.width - 1, 1, underColor);

		// Apply pushes the SetPixel changes to the texture; without it the pixels would not show.
		separatorTexture.Apply();

		// With a 2 pixel texture, h starts at 6 + 2 = 8.
		int h = minSeparatorHeight + separatorTexture.height;

		bool separatorNativeHeightIsEven = (separatorTexture.height & 0x1) == 0;
		bool separatorFinalHeightIsEven = (h & 0x1) == 0;

		// Forces h to have the same parity as the texture height so the texture centres on a whole
		// pixel. For 2 and 8 both are even, so h stays 8.
		if (separatorTexture.height > 1)
		{
			if ((separatorNativeHeightIsEven && !separatorFinalHeightIsEven) ||
			    (!separatorNativeHeightIsEven && separatorFinalHeightIsEven))
				h += 1;
		}

		// Integer division: 8/2 - 2/2 gives a vertical offset of 3.
		separatorVOffset = h/2 - separatorTexture.height/2;
		separatorHeight = h;

		// The active user's feedback channel is loaded first so the suggestion check below sees
		// it.
		SVClient.instance.LoadFeedbackChannelSet(new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback)));

		if (showSuggestionButton.Visible) {
			showSuggestionButton.Visible = FeedbackAllowsSuggestions(ActiveUser.instance.Feedback);
		}

		CreateFeedbackButton();
		CreateDifficultyLevelsButton();

		// A null result means the generic source button was not created, and the two GP-8 specific
		// buttons are tried instead.
		heartRateSourceButton = CreateHeartRateSourceButton(out bioSignalsOptions);

		if (heartRateSourceButton == null)
		{
			heartRateSourceButton = CreateHeartRateSourceButton<GP8HRSourceOptions>(out gp8HRSourceOptions);
			user2HeartRateSourceButton = CreateHeartRateSourceButton<GP8User2HRSourceOptions>(out gp8User2HRSourceOptions);
		}

		ActiveUser.instance.UsePreferredPacer();

		if (SessionReview.IsActive())
		{
			MMPageMultiSession.BeginReviewIgnoreCurrentFilter(force: true);

			// this will potentially (likely) change statistics, so need to force refresh the statistics...
			// as a shortcut, do this here, so the main update can do its work (e.g. push feedback changes...)
			SessionReview.EndReview();
		}

		if (SVClient.instance != null)
		{
			// Both events rebuild through the same handler, whether categories were added or
			// changed.
			SVClient.instance.OnTrainingCategoriesAdded += UpdateTrainingCategories;
			SVClient.instance.OnTrainingCategoriesChanged += UpdateTrainingCategories;
		}
	}

	/// <summary>
	/// Does nothing when not connected or when the menu already exists, so repeated calls create at
	/// most one feedback menu.
	/// </summary>
	void CreateFeedbackButton()
	{
		if (SVClient.instance == null || !SVClient.instance.IsConnected())
			return;

		if (feedbackButton != null)
			return;

		feedbackButton = new FeedbackMenu();
		feedbackButton.ActivationManager = SVClient.instance;
		feedbackButton.FeedbackClassRegistry = SVClient.instance;
		feedbackButton.StatisticProvider = SVClient.instance;
		// Review and simulation runs hide feedbacks that were never trained.
		feedbackButton.IgnoreNeverTrainedFeedbacks =
			SVClient.instance.GetRunMode() == SVClient.RunMode.Review || SVClient.instance.IsSimulation;

		// The GP8 device gets two ordered groups; every other setup gets a single HRV and SCL
		// group.
		if (SVClient.instance.DeviceExists("GP8"))
		{
			string[] GP8group0 = new string[] {"HRV", "SCL", "SCLAuto"};
			string[] GP8group1 = new string[] {"Temp", "TempAuto", "EMG", "EMGAuto", "EMGAutoTensing", "EMGSum", "EMGDiff"};

			feedbackButton.GroupOrdering = new string[][] { GP8group0, GP8group1 };
		}
		else
		{
			string[] Cygnetgroup0 = new string[] {"HRV", "SCL"};

			feedbackButton.GroupOrdering = new string[][] { Cygnetgroup0 };
		}

		feedbackButton.IgnoredFeedbacks = new string[] { "SpO2", "EMGCH2" };
	
		feedbackButton.DifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;

		// Flags the page for a new layout pass so the new menu gets its position.
		guiNeedsLayout = true;
	}

	/// <summary>
	/// Each section's popup array is sized by EstimateSectionItemCount before
	/// FillinSectionStatisticsFields runs for that section.
	/// </summary>
	void CreateSections()
	{
		section = new Section[3];

		section[0].button = new RollButton(RollButton.Type.DefaultLarge, Config.Current.ProductName + " Workshops");
		section[0].thumb = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMTechniquesIcon");

		section[0].style = new UnityEngine.GUIStyle();
		section[0].style.normal.background = (Texture2D)section[0].thumb;

		section[0].popup.items = new SectionItem[EstimateSectionItemCount(SectionEnum.Techniques, false)];
		// One past the last index, which matches no item, so nothing starts highlighted.
		section[0].popup.highlightedItemIndex = section[0].popup.items.Length;

		// Runs only after the section's items array exists, since that array is allocated on the
		// line above.
		FillinSectionStatisticsFields(SectionEnum.Techniques);

		section[1].button = new RollButton(RollButton.Type.DefaultLarge, Config.Current.ProductName + " Environments");
		section[1].thumb = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMAliveIcon");

		section[1].style = new UnityEngine.GUIStyle();
		section[1].style.normal.background = (Texture2D)section[1].thumb;

		section[1].popup.items = new SectionItem[EstimateSectionItemCount(SectionEnum.Alive, false)];
		section[1].popup.highlightedItemIndex = section[1].popup.items.Length;

		FillinSectionStatisticsFields(SectionEnum.Alive);

		section[2].button = new RollButton(RollButton.Type.DefaultLarge, Config.Current.ProductName + " Games");
		section[2].thumb = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMGameIcon");

		section[2].style = new UnityEngine.GUIStyle();
		section[2].style.normal.background = (Texture2D)section[2].thumb;

		section[2].popup.items = new SectionItem[EstimateSectionItemCount(SectionEnum.Games, false)];
		section[2].popup.highlightedItemIndex = section[2].popup.items.Length;

		FillinSectionStatisticsFields(SectionEnum.Games);
	}
}
