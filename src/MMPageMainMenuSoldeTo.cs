/*
 * Builds and lays out the main menu page. InitPage loads the textures, derives scale factors from
 * FontProvider.LayoutVerticalRatio, configures the GUI styles, draws a separator texture and
 * creates the feedback, difficulty and heart-rate source dropdowns from the SVClient state.
 * CreateSections allocates three sections, each with a roll button, a thumbnail and a popup item
 * array. LayoutSection then places one section's thumbnail, label, HRV and usage text and popup
 * items relative to mainContentRect. The side sections read the centre section's button position,
 * so AllergyTreatment must be laid out before the other two in a pass.
 */
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using TeldeTix.Biofeedback.Extensions;

public partial class MMPageMainMenuSoldeTo : MMPageBase 
{ 

    /// <summary>
    /// Indexed by (int)SectionEnum; CreateSections fills entries 0 to 2 in RelaxationPractice,
    /// AllergyTreatment, TrainingGames order.
    /// </summary>
    MMPageMainMenuSoldeTo.Section[] section;
    TeldeTix.UnityEngine.GUIStyle sectionItemPostfixStyle;
    UnityEngine.Texture sectionHRV;
    UnityEngine.Texture sectionUsage;
    public UnityEngine.Texture historyButton;
    UnityEngine.Texture itemsBackground;
    UnityEngine.Texture itemsBackgroundTop;
    UnityEngine.Texture itemsHistoryBackground;
    UnityEngine.Texture itemsOver;

    /// <summary>
    /// These sizes are texture pixel sizes multiplied by the scale factors computed in InitPage, so
    /// they are valid only after InitPage has run.
    /// </summary>
    UnityEngine.Vector2 itemsBackgroundSize;
    UnityEngine.Vector2 itemsBackgroundTopSize;
    float itemsBackgroundScale;
    float itemsBackgroundOffsetY;
    UnityEngine.Vector2 itemsHistoryBackgroundSize;
    float itemsHistoryBackgroundScale;
    float itemsHistoryBackgroundOffsetY;
    float itemsHistoryBackgroundOffsetX;

    private UnityEngine.Texture2D blueBackGround;
    private Nullable<SVClient.RunMode> oldRunMode;

    /// <summary>
    /// Starts at -1, which is not an index into section.
    /// </summary>
    int shownPopupIndex = -1;
    /// <summary>
    /// InitPage replaces this with InitializingReview when the client runs in review mode or
    /// simulation.
    /// </summary>
    MMPageMainMenuSoldeTo.PageSection currentSection = MMPageMainMenuSoldeTo.PageSection.InitializingGameEntries;

    TeldeTix.UnityEngine.GUIStyle sectionHRVStyle = new TeldeTix.UnityEngine.GUIStyle();	
    TeldeTix.UnityEngine.GUIStyle sectionHRVLast3Style = new TeldeTix.UnityEngine.GUIStyle();		
    TeldeTix.UnityEngine.GUIStyle sectionUsageStyle = new TeldeTix.UnityEngine.GUIStyle();	
    TeldeTix.UnityEngine.GUIStyle sectionItemsStyle = new TeldeTix.UnityEngine.GUIStyle();		
    TeldeTix.UnityEngine.GUIStyle sectionItemsHistoryHRVStyle = new TeldeTix.UnityEngine.GUIStyle();	
    TeldeTix.UnityEngine.GUIStyle sectionItemsHistoryHRVLast3Style = new TeldeTix.UnityEngine.GUIStyle();		
    TeldeTix.UnityEngine.GUIStyle sectionItemsHistoryUsageStyle = new TeldeTix.UnityEngine.GUIStyle();
    TeldeTix.UnityEngine.GUIStyle sectionInactiveItemsStyle = new TeldeTix.UnityEngine.GUIStyle();
    TeldeTix.UnityEngine.GUIStyle sectionSlightlyDisabledItemsStyle = new TeldeTix.UnityEngine.GUIStyle();

    /// <summary>
    /// Fractions of mainContentRect.height that LayoutSection uses for the label row, the HRV row
    /// (further scaled by 1.2) and the usage row.
    /// </summary>
    float sectionLabelPercentY = 0.075f;
    float sectionHRVPercentY = 0.049f;
    float sectionUsagePercentY = 0.047f;

    /// <summary>
    /// Unscaled pixel values; InitPage multiplies the paddings by itemsBackgroundScale when
    /// building styles, while the spacings are used unscaled in layout.
    /// </summary>
    int itemsPaddingX = 9;
    float itemsSpacingY = 7;

    int itemsHistoryPaddingX = 25;
    float itemsHistorySpacingY = 5;

    private const float showSuggestionButtonPercentHeight = 0.05f;

    UnityEngine.Texture2D separatorTexture;
    /// <summary>
    /// The separator texture is narrower than the item background by this amount on each side, and
    /// text widths get this much slack in LayoutSection.
    /// </summary>
    private const float separatorHorizontalPadding = 4f;
    private const int minSeparatorHeight = 6;
    /// <summary>
    /// Both are set once in InitPage from the separator texture height and minSeparatorHeight.
    /// </summary>
    float separatorHeight;
    float separatorVOffset;

    FeedbackMenu feedbackButton;
    int screenHeight;
    DropdownListButton difficultyLevelsButton;
    ActiveUser.DifficultyLevel lastDifficultyLevel;

    DropdownListButton heartRateSourceButton;
    DropdownListButton user2HeartRateSourceButton;
    GP8HRSourceOptions gp8HRSourceOptions;
    GP8User2HRSourceOptions gp8User2HRSourceOptions;
    CygnetCombiSensorOptions cygnetCombiSensorOptions;
    BioSignalsOptions bioSignalsOptions;

    GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> purchaseDlg;

    GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> downloadDlg;

    GUIUtilities.DialogWindowResult<global::DialogWindow.ButtonType> browserOpenedDlg;

    IGameEntry selectedGameEntry;

    DialogWindow currentDialogWindow;
    /// <summary>
    /// Holds the dialog types still eligible to be shown; the constructor fills it.
    /// </summary>
    HashSet<DialogWindowType> dialogWindowsToShow;

    string statisticsFeedback;

    PushButton showSuggestionButton = new PushButton();

    public MMPageMainMenuSoldeTo()
    {
        // The set starts with every DialogWindowType value, then FirstFeedbackChange is removed,
        // so that one type is not in the set from the start.
        var validDialogTypes = System.Enum.GetValues(typeof(DialogWindowType)) as IEnumerable<DialogWindowType>;
        dialogWindowsToShow = new HashSet<DialogWindowType>(validDialogTypes);

        dialogWindowsToShow.Remove(DialogWindowType.FirstFeedbackChange);
    }


    TeldeTix.UnityEngine.GUIStyle encouragementStyle = new TeldeTix.UnityEngine.GUIStyle();
    UnityEngine.Rect encouragementLabelRect = new UnityEngine.Rect(0, 0, 0, 0);
    TeldeTix.UnityEngine.GUIStyle chooserModeTextStyle = new TeldeTix.UnityEngine.GUIStyle();
    UnityEngine.Rect loadingMessageRect = new UnityEngine.Rect(0, 0, 0, 0);
    #region public functions

    //This applies to the main Menu page.
    public override void InitPage(MainMenuNav.MMPage page)
    {
        UnityEngine.Debug.Log("InitPage MainMenu");
        // Resets the time scale so the menu runs at normal speed.
        UnityEngine.Time.timeScale = 1;

        // These defaults apply when there is no client or it is disconnected, which leaves the
        // page in normal, non-simulated mode.
        SVClient.RunMode runMode = SVClient.RunMode.Normal;
        bool simulation = false;
        if ((SVClient.instance != null) && SVClient.instance.IsConnected())
        {
            // The running session is stopped before the run mode is read.
            SVClient.instance.SVSessionStop();
            runMode = SVClient.instance.GetRunMode();
            simulation = SVClient.instance.IsSimulation;
        }

        if (runMode == SVClient.RunMode.Review || simulation)
        {
            currentSection = PageSection.InitializingReview;
        }

        sectionHRV = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMHRV");
        sectionUsage = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMUsage");
        itemsBackground = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMOverSection");
        itemsBackgroundTop = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMOverSectionTop");
        itemsHistoryBackground = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMOverItem");
        itemsOver = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMLeftButtonOver");
        blueBackGround = TeldeTix.Resources.Load<UnityEngine.Texture2D>("gui/BlueBackground");

        // Example: with a layout ratio of 1 the scale is 0.82, so a 200×50 background texture
        // becomes 164×41 on screen.
        itemsBackgroundScale = 0.82f * FontProvider.LayoutVerticalRatio;
        itemsBackgroundOffsetY = 6;
        itemsBackgroundSize = new UnityEngine.Vector2(itemsBackground.width * itemsBackgroundScale, itemsBackground.height * itemsBackgroundScale);
        itemsBackgroundTopSize = new UnityEngine.Vector2(itemsBackgroundTop.width * itemsBackgroundScale, itemsBackgroundTop.height * itemsBackgroundScale);

        itemsHistoryBackgroundScale = 0.91f * FontProvider.LayoutVerticalRatio;
        // The history offsets are scaled by itemsBackgroundScale, not by
        // itemsHistoryBackgroundScale.
        itemsHistoryBackgroundOffsetY = 12 * itemsBackgroundScale;
        itemsHistoryBackgroundOffsetX = 25 * itemsBackgroundScale;
        itemsHistoryBackgroundSize = new UnityEngine.Vector2(itemsHistoryBackground.width * itemsHistoryBackgroundScale, itemsHistoryBackground.height * itemsHistoryBackgroundScale);

        sectionHRVStyle.font = Calc.DefaultFontProvider.GetFont(14);
        sectionHRVStyle.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1.0f);
        sectionHRVLast3Style.font = Calc.DefaultFontProvider.GetFont(14);
        sectionHRVLast3Style.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1.0f);
        sectionUsageStyle.font = Calc.DefaultFontProvider.GetFont(12);
        sectionUsageStyle.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1.0f);
        sectionItemsStyle.font = Calc.DefaultFontProvider.GetFont(13);
        sectionItemsStyle.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1.0f);
        sectionItemsStyle.hover.textColor = new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f);
        // Example: 9 × 0.82 = 7.38, truncated to a left padding of 7 pixels.
        sectionItemsStyle.padding.left = (int)(itemsPaddingX * itemsBackgroundScale);
        sectionItemsStyle.hover.background = (UnityEngine.Texture2D)itemsOver;
        sectionItemsStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
        // Half the item spacing, rounded up: 7 / 2 = 3.5 gives 4 pixels.
        sectionItemsStyle.padding.bottom = UnityEngine.Mathf.CeilToInt(itemsSpacingY / 2);

        sectionItemPostfixStyle = new TeldeTix.UnityEngine.GUIStyle();
        sectionItemPostfixStyle.font = Calc.DefaultFontProvider.GetFont(10);
        sectionItemPostfixStyle.normal.textColor = UnityEngine.Color.black;
        sectionItemPostfixStyle.hover.textColor = UnityEngine.Color.black;
        sectionItemPostfixStyle.alignment = UnityEngine.TextAnchor.MiddleRight;
        // The postfix copies the item's bottom padding and mirrors its left padding on the right,
        // so a right-aligned postfix sits as far from the right edge as the text sits from the
        // left.
        sectionItemPostfixStyle.padding.bottom = sectionItemsStyle.padding.bottom;
        sectionItemPostfixStyle.padding.right = sectionItemsStyle.padding.left;

        // A copy of the item style with no hover background and hover text equal to the normal
        // text, so hovering an inactive item changes nothing visible.
        sectionInactiveItemsStyle = new TeldeTix.UnityEngine.GUIStyle(sectionItemsStyle);
        sectionInactiveItemsStyle.hover.background = null;
        sectionInactiveItemsStyle.normal.textColor = new UnityEngine.Color(0.447f, 0.447f, 0.447f, 1.0f);
        sectionInactiveItemsStyle.hover.textColor = sectionInactiveItemsStyle.normal.textColor;

        // Same as an item but with 0.8 alpha text at rest, still turning white on hover.
        sectionSlightlyDisabledItemsStyle = new TeldeTix.UnityEngine.GUIStyle(sectionItemsStyle);
        sectionSlightlyDisabledItemsStyle.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 0.8f);
        sectionSlightlyDisabledItemsStyle.hover.textColor = new UnityEngine.Color(1f, 1f, 1f, 1f);


        sectionItemsHistoryHRVStyle.font = Calc.DefaultFontProvider.GetFont(14);
        sectionItemsHistoryHRVStyle.normal.textColor = new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f);
        sectionItemsHistoryHRVStyle.padding.left = (int)(itemsHistoryPaddingX * itemsBackgroundScale);
        sectionItemsHistoryHRVStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
        sectionItemsHistoryHRVLast3Style.font = Calc.DefaultFontProvider.GetFont(14);
        sectionItemsHistoryHRVLast3Style.normal.textColor = new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f);
        sectionItemsHistoryHRVLast3Style.padding.left = (int)(itemsHistoryPaddingX * itemsBackgroundScale);
        sectionItemsHistoryHRVLast3Style.alignment = UnityEngine.TextAnchor.MiddleLeft;
        sectionItemsHistoryUsageStyle.font = Calc.DefaultFontProvider.GetFont(12);
        sectionItemsHistoryUsageStyle.normal.textColor = new UnityEngine.Color(1.0f, 1.0f, 1.0f, 1.0f);
        sectionItemsHistoryUsageStyle.padding.left = (int)(itemsHistoryPaddingX * itemsBackgroundScale);
        sectionItemsHistoryUsageStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;

        encouragementStyle.font = Calc.DefaultFontProvider.GetFont(14);
        encouragementStyle.normal.textColor = new UnityEngine.Color(0.247f, 0.247f, 0.247f, 1.0f);
        encouragementStyle.alignment = UnityEngine.TextAnchor.MiddleLeft;
        encouragementStyle.wordWrap = true;
        encouragementStyle.normal.background = blueBackGround;
        encouragementStyle.clipping = UnityEngine.TextClipping.Overflow;

        chooserModeTextStyle.font = Calc.DefaultFontProvider.GetFont(24);
        chooserModeTextStyle.normal.textColor = MMComponentFactory.Instance.BaseColor;
        chooserModeTextStyle.clipping = UnityEngine.TextClipping.Overflow;
        chooserModeTextStyle.alignment = UnityEngine.TextAnchor.MiddleCenter;

        showSuggestionButton.Title = "Show suggestion";
        showSuggestionButton.Background = PushButton.BackgroundType.Blue;
        showSuggestionButton.Icon = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMCaret");
        showSuggestionButton.IconHover = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/MainMenu/MMCaretOver");
        showSuggestionButton.Visible = !(runMode == SVClient.RunMode.Review);

        // Width follows the item background less the padding on both sides, e.g. 164 − 8 = 156
        // pixels, with two rows of alpha-only pixels.
        separatorTexture = new UnityEngine.Texture2D((int)UnityEngine.Mathf.FloorToInt(itemsBackgroundSize.x - 2 * separatorHorizontalPadding), 2, UnityEngine.TextureFormat.Alpha8, false);
        UnityEngine.Color separatorColor = new UnityEngine.Color(0.258f, 0.262f, 0.266f, 1.0f);

        // Interior columns get 0.75 alpha; the first and last columns are set after the loop to
        // 0.3 and 0.6.
        for (int i = 1; i < separatorTexture.width - 1; ++i)
        {
            //middle
            separatorColor.a = 0.75f;
            separatorTexture.SetPixel(i, 0, separatorColor);
            separatorTexture.SetPixel(i, 1, separatorColor);
        }
        //smoothe the endings
        separatorColor.a = 0.3f;
        separatorTexture.SetPixel(0, 0, separatorColor);
        separatorTexture.SetPixel(0, 1, separatorColor);
        separatorColor.a = 0.6f;
        separatorTexture.SetPixel(separatorTexture.width - 1, 0, separatorColor);
        separatorTexture.SetPixel(separatorTexture.width - 1, 1, separatorColor);
        // Apply uploads the SetPixel changes to the texture.
        separatorTexture.Apply();
        int newHeight = minSeparatorHeight + separatorTexture.height;
        //guarantee that texture height is smaller than hr separator without having to look complex
        bool oddSeparator = (separatorTexture.height & 1) == 0;
        bool oddNewHeight = (newHeight & 1) == 0;
        if (separatorTexture.height > 1)
        {
            // With the 2-pixel texture, newHeight is 6 + 2 = 8; both heights are even, so no
            // increment happens.
            if (oddSeparator && !oddNewHeight || !oddSeparator && oddNewHeight)
            {
                newHeight++;
            }
        }
        // Integer division: 8 / 2 − 2 / 2 = 3 pixels above the texture.
        separatorVOffset = newHeight / 2 - separatorTexture.height / 2;
        separatorHeight = newHeight;

        // Loads the active user's feedback into the client as a one-handle channel set before the
        // feedback menu is built.
        SVClient.instance.LoadFeedbackChannelSet(new TeldeTix.FeedbackChannelHandleSet(new TeldeTix.FeedbackChannelHandle(ActiveUser.instance.Feedback)));
        if (showSuggestionButton.Visible)
        {
            // The button stays visible only when the run mode allowed it and the active feedback
            // also allows suggestions.
            showSuggestionButton.Visible = FeedbackAllowsSuggestions(ActiveUser.instance.Feedback);
        }
        //It provides a dropdown button to configure the feedbacks in use by the client.

        CreateFeedbackButton();

        //It provides a dropdown button to configure the game difficulty (pacer completion level)

        CreateDifficultyLevelsButton();


        //Attempt to find bioSignals sensors
        heartRateSourceButton = CreateHeartRateSourceButton(out bioSignalsOptions);
        // BioSignals sensors are tried first. Only when none is found are the GP8 buttons created,
        // so user2HeartRateSourceButton is set only on that path.
        if (heartRateSourceButton == null)
        {
            //if not found, attempt to find GP8 sensor
            heartRateSourceButton = CreateHeartRateSourceButton(out gp8HRSourceOptions);
            user2HeartRateSourceButton = CreateHeartRateSourceButton(out gp8User2HRSourceOptions);
        }


        ActiveUser.instance.UsePreferredPacer();
        if (SVClient.instance != null)
        {
            // UpdateTrainingCategories handles both added and changed categories.
            SVClient.instance.OnTrainingCategoriesAdded += UpdateTrainingCategories;
            SVClient.instance.OnTrainingCategoriesChanged += UpdateTrainingCategories;

        }

    }


    //This module builds the dropdown button. It passes the instance of the client to the dropdown so that it can update the client with changes
    //and receive changes from feedbacks and sensors.
    void CreateFeedbackButton()
    {
        // A missing or disconnected client leaves feedbackButton null and creates no menu.
        if (SVClient.instance == null || !SVClient.instance.IsConnected())
        {
            return;
        }

        // A menu built earlier is kept, so repeated calls do not replace it.
        if (feedbackButton != null)
        {
            return;
        }

        feedbackButton = new FeedbackMenu();
        // The client serves as activation manager, class registry and statistic provider for the
        // menu.
        feedbackButton.ActivationManager = SVClient.instance;
        feedbackButton.FeedbackClassRegistry = SVClient.instance;
        feedbackButton.StatisticProvider = SVClient.instance;
        // Feedbacks that have never been trained are hidden in review mode and in simulation.
        feedbackButton.IgnoreNeverTrainedFeedbacks = (SVClient.instance.GetRunMode() == SVClient.RunMode.Review) || SVClient.instance.IsSimulation;
        // With a GP8 device the menu gets a second group with temperature and EMG feedbacks;
        // otherwise only HRV and SCL are ordered.
        if (SVClient.instance.DeviceExists("GP8"))
        {
            feedbackButton.GroupOrdering = new string[][]{
                new string[] { "HRV", "SCL", "SCLAuto" },
                new string[] { "Temp", "TempAuto", "EMG", "EMGAuto", "EMGAutoTensing", "EMGSum", "EMGDiff" }
	        };
        }
        else
        {
            feedbackButton.GroupOrdering = new string[][]{
                new string[] { "HRV", "SCL" }
	        };
        }
        feedbackButton.IgnoredFeedbacks = new string[] { "SpO2", "EMGCH2", "Relaxation" };
        feedbackButton.DifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;

        // guiNeedsLayout is raised only after a new menu has been built.
        guiNeedsLayout = true;
    }

    void CreateSections()
    {
        /////Section 1

        section = new Section[3];
        section[0].button = new RollButton(RollButton.Type.DefaultLarge, "Relaxation Practice");
        section[0].thumb = TeldeTix.Resources.Load<UnityEngine.Texture>("SoldeTo/Main Menu/Relaxation Practice Section Icon");
        section[0].style = new UnityEngine.GUIStyle();
        section[0].style.normal.background = (UnityEngine.Texture2D)section[0].thumb;
        // The array has room for the estimated item count plus 4 more slots.
        section[0].popup.items = new SectionItem[EstimateSectionItemCount(MMPageMainMenuSoldeTo.SectionEnum.RelaxationPractice, null) + 4];
        // The highlight index equals the array length, one past the last item, so it matches no
        // item.
        section[0].popup.highlightedItemIndex = section[0].popup.items.Length;
        FillinSectionStatisticsFields(SectionEnum.RelaxationPractice);

        /////Section 2
        section[1].button = new RollButton(RollButton.Type.DefaultLarge, "Allergy Treatment");
        section[1].thumb = TeldeTix.Resources.Load<UnityEngine.Texture>("SoldeTo/Main Menu/Allergy Treatment Section Icon");
        section[1].style = new UnityEngine.GUIStyle();
        section[1].style.normal.background = (UnityEngine.Texture2D)section[1].thumb;
        section[1].popup.items = new SectionItem[EstimateSectionItemCount(MMPageMainMenuSoldeTo.SectionEnum.AllergyTreatment, null) + 4];
        section[1].popup.highlightedItemIndex = section[1].popup.items.Length;
        FillinSectionStatisticsFields(SectionEnum.AllergyTreatment);

        /////Section 3
        section[2].button = new RollButton(RollButton.Type.DefaultLarge, "Training Games");
        section[2].thumb = TeldeTix.Resources.Load<UnityEngine.Texture>("SoldeTo/Main Menu/Training Games Section Icon");
        section[2].style = new UnityEngine.GUIStyle();
        section[2].style.normal.background = (UnityEngine.Texture2D)section[2].thumb;
        section[2].popup.items = new SectionItem[EstimateSectionItemCount(MMPageMainMenuSoldeTo.SectionEnum.TrainingGames, null) + 4];
        section[2].popup.highlightedItemIndex = section[2].popup.items.Length;
        FillinSectionStatisticsFields(SectionEnum.TrainingGames);

    }


    void LayoutSection(SectionEnum sectionEnum)
    {
        // Works on a copy of the struct, which is stored back into the array at the end.
        Section section = this.section[(int)sectionEnum];

        // Stays zero, so y starts at the top of mainContentRect.
        float buttonWidthPixels = 0.0f;
        // Example: with mainContentRect 1000 wide, paddingX is 32, the centre thumbnail is 330
        // wide and the side ones are 220 wide.
        float paddingX = UnityEngine.Mathf.Ceil(0.032f * mainContentRect.width);
        float stepPadding = UnityEngine.Mathf.Ceil(0.33f * mainContentRect.width);
        float conceptPadding = UnityEngine.Mathf.Ceil(0.22f * mainContentRect.width);
        float aspectRatio = ((float)(section.thumb.width)) / ((float)(section.thumb.height));
        float thumbWidthPixels = sectionEnum == SectionEnum.AllergyTreatment ? stepPadding : conceptPadding;
        // Keeps the thumbnail's aspect ratio: a 400×200 image at 220 wide becomes 110 high.
        float thumbHeightPixels = thumbWidthPixels / aspectRatio;
        float rollButtonLeftCaretPadding = Caret.instance.GetCaretLeft(thumbWidthPixels);
        float x = mainContentRect.x + paddingX;
        float y = mainContentRect.y + buttonWidthPixels;
        // AllergyTreatment is centred, TrainingGames is right-aligned and RelaxationPractice keeps
        // the left padding.
        if (sectionEnum == SectionEnum.AllergyTreatment)
        {
            x = mainContentRect.center.x - thumbWidthPixels / 2;
        }
        else if (sectionEnum == SectionEnum.TrainingGames)
        {
            x = mainContentRect.xMax - paddingX - thumbWidthPixels;
        }
        if (sectionEnum != SectionEnum.AllergyTreatment)
        {
            // Side thumbnails start at the top of the centre section's label button, not at its
            // thumbnail, and use whatever rect section[1] has at the time of the call.
            y = this.section[1].button.rect.y;
        }
        section.thumbRect = new UnityEngine.Rect(x, y, thumbWidthPixels, thumbHeightPixels);
        // The label button sits directly below the thumbnail, with the same width.
        section.button.rect = new UnityEngine.Rect(
            section.thumbRect.x,
            section.thumbRect.y + section.thumbRect.height,
            thumbWidthPixels,
            sectionLabelPercentY * mainContentRect.height);
        section.button.Build();

        // The HRV row is 1.2 times its base fraction of the content height. Its two lines are
        // centred on the quarter and three-quarter heights of the row.
        section.hrvRect = new UnityEngine.Rect(section.button.rect.x, section.button.rect.y + section.button.rect.height, thumbWidthPixels, sectionHRVPercentY * mainContentRect.height * 1.2f);
        UnityEngine.Vector2 textSize = sectionHRVStyle.CalcSize(new UnityEngine.GUIContent(section.hrvText));
        // Text is indented by the caret offset the roll button leaves on the left.
        section.hrvTextRect = new UnityEngine.Rect(
            section.hrvRect.x + rollButtonLeftCaretPadding,
            section.hrvRect.y + section.hrvRect.height / 4 - textSize.y / 2,
            textSize.x,
            textSize.y);
        textSize = sectionHRVLast3Style.CalcSize(new UnityEngine.GUIContent(section.hrvLast3Text));
        section.hrvLast3TextRect = new UnityEngine.Rect(
            section.hrvRect.x + rollButtonLeftCaretPadding,
            section.hrvRect.y + (3 * section.hrvRect.height / 4) - textSize.y / 2,
            textSize.x,
            textSize.y);

        section.usageRect = new UnityEngine.Rect(section.hrvRect.x, section.hrvRect.y + section.hrvRect.height, thumbWidthPixels, sectionUsagePercentY * mainContentRect.height);
        textSize = sectionUsageStyle.CalcSize(new UnityEngine.GUIContent(section.usageText));
        // The usage text is centred vertically in its row.
        section.usageTextRect = new UnityEngine.Rect(
            section.usageRect.x + rollButtonLeftCaretPadding,
            section.usageRect.y + (section.usageRect.height - textSize.y) / 2,
            textSize.x,
            textSize.y);

        //layout items

        float itemsRectWidth = itemsBackgroundSize.x;

        for (int i = 0; i < section.popup.items.Length; ++i)
        {
            // Hidden items and separators do not affect the width.
            if (!section.popup.items[i].visible || section.popup.items[i].isSeparator)
            {
                continue;
            }
            float textWidth = sectionItemsStyle.CalcSize(new UnityEngine.GUIContent(section.popup.items[i].text)).x;
            if (!string.IsNullOrEmpty(section.popup.items[i].postfix))
            {
                textWidth += sectionItemPostfixStyle.CalcSize(new UnityEngine.GUIContent(section.popup.items[i].postfix)).x;
            }
            // add padding so default items look similar to text items
            itemsRectWidth = UnityEngine.Mathf.Max(itemsRectWidth, textWidth + separatorHorizontalPadding);
        }

        // The popup overlaps the bottom of the label button by itemsBackgroundOffsetY. Its width
        // includes the history offset, and its height is summed below.
        section.popup.itemsRect = new UnityEngine.Rect(
            section.button.rect.x,
            section.button.rect.y + section.button.rect.height - itemsBackgroundOffsetY,
            itemsRectWidth + itemsHistoryBackgroundOffsetX,
            0 //this is incremented per item
            );

        // Second pass: each visible item gets its height, and the total is added to the popup
        // height. Hidden items keep their old rect.
        for (int i = 0; i < section.popup.items.Length; ++i)
        {
            if (section.popup.items[i].visible)
            {
                if (!section.popup.items[i].isSeparator)
                {
                    float textHeight = sectionItemsStyle.CalcSize(new UnityEngine.GUIContent(section.popup.items[i].text)).y;
                    if (!string.IsNullOrEmpty(section.popup.items[i].postfix))
                    {
                        textHeight = UnityEngine.Mathf.Max(textHeight, sectionItemPostfixStyle.CalcSize(new UnityEngine.GUIContent(section.popup.items[i].postfix)).y);
                    }
                    // Row height is the taller of text and postfix plus the spacing, e.g. 16 + 7 =
                    // 23 pixels.
                    section.popup.items[i].rect = new UnityEngine.Rect(
                        section.popup.itemsRect.x,
                        0, //will be adjusted later
                        section.popup.itemsRect.width,
                        textHeight + itemsSpacingY
                        );
                }
                else
                {

                    // A separator row uses the fixed separatorHeight computed in InitPage, 8
                    // pixels with the current constants.
                    section.popup.items[i].rect = new UnityEngine.Rect(
                        section.popup.itemsRect.x,
                        0, //will be adjusted later
                        section.popup.itemsRect.width,
                        separatorHeight
                        );
                }
                section.popup.itemsRect.height += section.popup.items[i].rect.height;
            }
        }
        // Spacing is added once above the items and once below them.
        section.popup.itemsRect.height += itemsSpacingY;//top padding
        section.popup.itemsRect.height += itemsSpacingY;//bottom padding

        //As list grows downwards, at some point the items rect will surpass the visible portion of the screen. Limiting its height
        //may be another possibility if the list to show gets too large.
        if (section.popup.itemsRect.yMax > UnityEngine.Screen.height)
        {
            // The popup is shifted up so its bottom meets the screen bottom. A popup taller than
            // the screen gets a negative y.
            section.popup.itemsRect.y = UnityEngine.Screen.height - section.popup.itemsRect.height;
            section.itemsRectAdjusted = true;
        }
        else
        {
            section.itemsRectAdjusted = false;
        }

        // The top cap image sits directly above the items rect, so it follows any upward shift.
        section.itemsTopRect = new UnityEngine.Rect(
            section.popup.itemsRect.x,
            section.popup.itemsRect.y - itemsBackgroundTopSize.y,
            itemsBackgroundTopSize.x,
            itemsBackgroundTopSize.y);

        // Third pass: visible items are stacked from just below the top padding, each starting
        // where the previous one ended.
        float itemY = section.popup.itemsRect.y + itemsSpacingY;

        for (int i = 0; i < section.popup.items.Length; ++i)
        {
            if (section.popup.items[i].visible)
            {
                section.popup.items[i].rect.y = itemY;
                itemY += section.popup.items[i].rect.height;
            }
        }

        // Runs on the copy's popup by reference before the write-back, so its changes are kept.
        LayoutSubpopups(ref section.popup);

        this.section[(int)sectionEnum] = section;
    }
    #endregion

}
