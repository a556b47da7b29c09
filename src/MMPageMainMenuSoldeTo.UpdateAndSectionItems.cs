/*
 * Drives the main menu page's loading and its per-frame behaviour, and fills each section's popup
 * menu from game entries and server statistics. PassUpdate moves the page through Initializing,
 * InitializingGameEntries, Loading and Main. On the way it waits for the feedback menu and the
 * game entries, settles the user's feedback, and sends statistics requests through
 * RequestStatisticsFromServer. Once every response is back and no entry is pending, it builds the
 * sections and fills them through UpdateSectionsItems; UpdateSectionItems lays out one section's
 * popup and UpdateSectionItem writes each row, reading back statistics requested with the same
 * parameters. In Main, PassUpdate polls the download and purchase dialogs, which share
 * selectedGameEntry with ShowDownloadDialog, ShowPurchaseDialog and HandleGameEntrySelection.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TeldeTix;
using Project = TeldeTix.Project;
using SessionStatistics = TeldeTix.SessionStatistics;
using TeldeTix.UnityEngine;
using TeldeTix.Biofeedback.Extensions;


public partial class MMPageMainMenuSoldeTo : MMPageBase
{
    /// <summary>
    /// For each of RelaxationPractice, AllergyTreatment and TrainingGames, sends one basic request
    /// per entry that uses statistics and then one combined request for the section. Returns false
    /// without sending anything when there is no connected client, and true otherwise, even if no
    /// section has entries. Requests only go out here; UpdateSectionItem later reads the results
    /// with GetStatistic.
    /// </summary>
    protected bool RequestStatisticsFromServer()
    {
        bool answer = false;

        SVClient svClient = SVClient.instance;
        if (svClient != null && svClient.IsConnected())
        {
            // These are the weighted average percent-to-target, the total duration, and the
            // weighted average over the last 3 sessions. UpdateSectionItem asks GetStatistic for
            // these same three parameters per entry, so a change here has to be matched there.
            SessionStatistics.StatisticParameter[] basicStatisticParameters =
                new SessionStatistics.StatisticParameter[]
                {
                    new SessionStatistics.StatisticParameter(
                        SessionStatistics.StatisticType.PercentToTargetAverage,
                        SessionStatistics.StatisticMethod.AverageWeightedByDuration),

                    new SessionStatistics.StatisticParameter(
                        SessionStatistics.StatisticType.Duration,
                        SessionStatistics.StatisticMethod.Total),

                    new SessionStatistics.StatisticParameter(
                        SessionStatistics.StatisticType.PercentToTargetAverage,
                        SessionStatistics.StatisticMethod.AverageWeightedByDuration,
                        SessionStatistics.StatisticOrderModifier.Last,
                        3)
                };

            // The combined request carries only the last-3 average, taken over all of a section's
            // filters at once.
            SessionStatistics.StatisticParameter[] complexStatisticParameters =
                new SessionStatistics.StatisticParameter[]
                {
                    new SessionStatistics.StatisticParameter(
                        SessionStatistics.StatisticType.PercentToTargetAverage,
                        SessionStatistics.StatisticMethod.AverageWeightedByDuration,
                        SessionStatistics.StatisticOrderModifier.Last,
                        3)
                };

            List<IGameEntry> currentSectionGameEntries = GameEntries.GetBySection(SectionEnum.RelaxationPractice);

            // These lists collect the filters that are merged into a section's combined request: a
            // full filter contributes its item and a partial filter its whole category. The same
            // two lists are reused, after clearing, for the next sections.
            List<ITrainingCategory> complexFilterPartialTrainingCategoryList = new List<ITrainingCategory>();
            List<ITrainingCategoryItem> complexFilterFullTrainingCategoryItemList = new List<ITrainingCategoryItem>();
            
            if (currentSectionGameEntries != null)
            {
                for (int i = 0; i < currentSectionGameEntries.Count; i++)
                {
                    if (currentSectionGameEntries[i].UsesStatistics)
                    {
                        TrainingCategoryFilter trainingCategoryFilter = currentSectionGameEntries[i].TrainingCategoryFilter;
                        svClient.RequestStatistics(
                            new SessionStatistics.TrainingCategoryFilteringParameters
                            {
                                SessionFeedback = StatisticsFeedback,
                                TrainingCategoryFilter = trainingCategoryFilter
                            },
                            basicStatisticParameters);

                        // A filter that is neither full nor partial still gets its basic request
                        // but adds nothing to the combined one.
                        if (trainingCategoryFilter.IsFull)
                        {
                            complexFilterFullTrainingCategoryItemList.Add(trainingCategoryFilter.TrainingCategoryItem);
                        }
                        else if (trainingCategoryFilter.IsPartial)
                        {
                            complexFilterPartialTrainingCategoryList.Add(trainingCategoryFilter.TrainingCategory);
                        }
                    }
                }

                // The combined request is sent even when both lists are empty, for example when no
                // entry in the section uses statistics.
                svClient.RequestStatistics(
                    new SessionStatistics.TrainingCategoryComplexFilteringParameters
                    {
                        SessionFeedback = StatisticsFeedback,
                        TrainingCategories = complexFilterPartialTrainingCategoryList,
                        TrainingCategoryItems = complexFilterFullTrainingCategoryItemList
                    },
                    complexStatisticParameters);
            }

            currentSectionGameEntries = GameEntries.GetBySection(SectionEnum.AllergyTreatment);
            if (currentSectionGameEntries != null)
            {
                // Clearing keeps the previous section's filters out of this section's combined
                // request.
                complexFilterPartialTrainingCategoryList.Clear();
                complexFilterFullTrainingCategoryItemList.Clear();
                for (int i = 0; i < currentSectionGameEntries.Count; i++)
                {
                    if (currentSectionGameEntries[i].UsesStatistics)
                    {
                        TrainingCategoryFilter trainingCategoryFilter = currentSectionGameEntries[i].TrainingCategoryFilter;
                        svClient.RequestStatistics(
                            new SessionStatistics.TrainingCategoryFilteringParameters
                            {
                                SessionFeedback = StatisticsFeedback,
                                TrainingCategoryFilter = trainingCategoryFilter
                            },
                            basicStatisticParameters);

                        if (trainingCategoryFilter.IsFull)
                        {
                            complexFilterFullTrainingCategoryItemList.Add(trainingCategoryFilter.TrainingCategoryItem);
                        }
                        else if (trainingCategoryFilter.IsPartial)
                        {
                            complexFilterPartialTrainingCategoryList.Add(trainingCategoryFilter.TrainingCategory);
                        }
                    }
                }

                svClient.RequestStatistics(
                    new SessionStatistics.TrainingCategoryComplexFilteringParameters
                    {
                        SessionFeedback = StatisticsFeedback,
                        TrainingCategories = complexFilterPartialTrainingCategoryList,
                        TrainingCategoryItems = complexFilterFullTrainingCategoryItemList
                    },
                    complexStatisticParameters);
            }

            currentSectionGameEntries = GameEntries.GetBySection(SectionEnum.TrainingGames);
            if (currentSectionGameEntries != null)
            {
                // The lists are cleared again so that only TrainingGames filters go into this
                // combined request.
                complexFilterPartialTrainingCategoryList.Clear();
                complexFilterFullTrainingCategoryItemList.Clear();
                for (int i = 0; i < currentSectionGameEntries.Count; i++)
                {
                    if (currentSectionGameEntries[i].UsesStatistics)
                    {
                        TrainingCategoryFilter trainingCategoryFilter = currentSectionGameEntries[i].TrainingCategoryFilter;
                        svClient.RequestStatistics(
                            new SessionStatistics.TrainingCategoryFilteringParameters
                            {
                                SessionFeedback = StatisticsFeedback,
                                TrainingCategoryFilter = trainingCategoryFilter
                            },
                            basicStatisticParameters);

                        if (trainingCategoryFilter.IsFull)
                        {
                            complexFilterFullTrainingCategoryItemList.Add(trainingCategoryFilter.TrainingCategoryItem);
                        }
                        else if (trainingCategoryFilter.IsPartial)
                        {
                            complexFilterPartialTrainingCategoryList.Add(trainingCategoryFilter.TrainingCategory);
                        }
                    }
                }

                svClient.RequestStatistics(
                    new SessionStatistics.TrainingCategoryComplexFilteringParameters
                    {
                        SessionFeedback = StatisticsFeedback,
                        TrainingCategories = complexFilterPartialTrainingCategoryList,
                        TrainingCategoryItems = complexFilterFullTrainingCategoryItemList
                    },
                    complexStatisticParameters);
            }


            // This is reached only while the client is connected.
            answer = true;
        }

        return answer;
    }

    /// <summary>
    /// Each section starts filling at popup index 0, and the returned next index is not used. This
    /// must run after CreateSections, because UpdateSectionItems reads and writes
    /// this.section[...].popup.
    /// </summary>
    protected void UpdateSectionsItems()
    {
        UpdateSectionItems(SectionEnum.RelaxationPractice, 0);
        UpdateSectionItems(SectionEnum.AllergyTreatment, 0);
        UpdateSectionItems(SectionEnum.TrainingGames, 0);
    }

    /// <summary>
    /// Advances the page's state machine at most one state per call. Initializing waits for the
    /// feedback button, InitializingGameEntries waits for the game entries and sends the statistics
    /// requests, and Loading waits for the answers; every other state is handled as Main.
    /// </summary>
    public override void PassUpdate()
    {
        switch (currentSection)
        {
        case PageSection.Initializing:
            if (feedbackButton.IsReady)
            {
                currentSection = PageSection.InitializingGameEntries;
            }
            break;
        case PageSection.InitializingGameEntries:
            if (GameEntries.IsReady && feedbackButton.IsReady)
            {
                currentSection = PageSection.Loading;
                // Shows the user's stored feedback as selected before the code decides whether it
                // has to change.
                feedbackButton.SelectItem(FeedbackMenu.Item.SpecificFeedback(ActiveUser.instance.Feedback).Shown);
                #region Set initial feedback 
                // Coherence training holds only for a user who uses coherence and whose feedback
                // is Valence, HRVAutoRanged or HRVRaw. Such a user is always switched to another
                // feedback below, even when the menu lists the current one.
                bool coherenceTraining = false;
                if (ActiveUser.instance != null && ActiveUser.instance.IsUsingCoherence())
                {
                    if (ActiveUser.instance.Feedback == "Valence" || ActiveUser.instance.Feedback == "HRVAutoRanged" || ActiveUser.instance.Feedback == "HRVRaw")
                    {
                        coherenceTraining = true;
                    }
                }

                if (feedbackButton.IgnoreNeverTrainedFeedbacks || coherenceTraining)
                {
                    // Example: with IgnoreNeverTrainedFeedbacks set and the user's feedback
                    // missing from the menu, a change is needed. The default feedback class is
                    // chosen if the menu has it; otherwise the item the menu currently has
                    // selected is used.
                    bool feedbackNeedsToBeChanged = !(feedbackButton.Contains(ActiveUser.instance.Feedback)) || coherenceTraining;
                    bool hasDefaultFeedbackClassInList = feedbackButton.Contains(SVClient.instance.DefaultFeedbackClass.Name);

                    if (feedbackNeedsToBeChanged)
                    {
                        if (hasDefaultFeedbackClassInList)
                        {
                            ActiveUser.instance.Feedback = SVClient.instance.DefaultFeedbackClass.Name;
                            // The chosen feedback is loaded on the server as a set with one
                            // channel, and the difficulty button is made visible if it exists; the
                            // else branch does the same for the menu's selection.
                            SVClient.instance.LoadFeedbackChannelSet(
                                new FeedbackChannelHandleSet(
                                new FeedbackChannelHandle(ActiveUser.instance.Feedback)));
                            if (difficultyLevelsButton != null)
                            {
                                difficultyLevelsButton.Visible = true;
                            }
                            feedbackButton.SelectItem(FeedbackMenu.Item.SpecificFeedback(ActiveUser.instance.Feedback).Shown);
                        }
                        else
                        {
                            ActiveUser.instance.Feedback = feedbackButton.SelectedItem.AsSpecificFeedback();
                            SVClient.instance.LoadFeedbackChannelSet(
                                new FeedbackChannelHandleSet(
                                new FeedbackChannelHandle(ActiveUser.instance.Feedback)));
                            if (difficultyLevelsButton != null)
                            {
                                difficultyLevelsButton.Visible = true;
                            }
                        }

                        // Cleared after the feedback change and before RequestStatisticsFromServer
                        // below, which sends StatisticsFeedback with every request.
                        statisticsFeedback = null;

                    } //end if (needsChange)
                }
                #endregion
                // The menu is dropped when it offers no real choice: with never-trained feedbacks
                // ignored it must keep at least 1 item, otherwise at least 2. Example: ignoring
                // with 0 items, or not ignoring with 1 item, both set feedbackButton to null.
                if ((feedbackButton.IgnoreNeverTrainedFeedbacks && feedbackButton.ItemCount < 1) || (!feedbackButton.IgnoreNeverTrainedFeedbacks && feedbackButton.ItemCount < 2))
                {
                    // No more feedbacks in the feedback menu. Remove it.
                    feedbackButton = null;
                }
                // The result is ignored. If the client is not connected, no requests go out, and
                // Loading then waits on AllStatisticResponsesReturned.
                RequestStatisticsFromServer();
            }
            break;
        
        case PageSection.Loading:
            // Any entry whose product status is still Pending keeps the page in Loading.
            bool gameEntriesAreReady = true;
            for (int i = 0; i < GameEntries.Count; i++)
            {
                if (GameEntries.Get(i).ProductStatus == TeldeTix.Activation.ProductStatus.Pending)
                {
                    gameEntriesAreReady = false;
                    break;
                }
            }
            if (AllStatisticResponsesReturned() && gameEntriesAreReady) // Loaded.
            {
                currentSection = PageSection.Main;
                // Sections are created before their items are filled. From here on, Ready returns
                // true, because currentSection is Main.
                CreateSections();
                UpdateSectionsItems();
                guiNeedsLayout = true;
                FireOneShotReadyEvent();
            }
            break;
        default: // Main
            #region Check for difficulty level change
            // The title is rebuilt only when the current difficulty level differs from the one
            // last shown, so a layout pass is not requested on every frame.
            if (difficultyLevelsButton != null && lastDifficultyLevel != ActiveUser.instance.CurrentDifficultyLevel)
            {
                difficultyLevelsButton.Title = Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
                lastDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;
                guiNeedsLayout = true;
            }
            #endregion

            // Without a connected client, the run mode counts as Normal.
            SVClient.RunMode runMode = SVClient.RunMode.Normal;

            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                runMode = SVClient.instance.GetRunMode();
            }

            // The suggestion button is shown only outside Review mode and only when the current
            // feedback allows suggestions. It is assigned only when that value changes.
            if (showSuggestionButton.Visible != 
                ((runMode != SVClient.RunMode.Review) && FeedbackAllowsSuggestions(ActiveUser.instance.Feedback)))
            {
                showSuggestionButton.Visible =
                    ((runMode != SVClient.RunMode.Review) && FeedbackAllowsSuggestions(ActiveUser.instance.Feedback));
            }

            CheckCurrentDialogWindow();

            // Unknown means no button has been pressed yet; once any button is pressed, the
            // informational box is closed and released.
            if (browserOpenedDlg != null && browserOpenedDlg.Value != global::DialogWindow.ButtonType.Unknown)
            {
                browserOpenedDlg.Close();
                browserOpenedDlg = null;
            }

            // A pending download dialog is handled first. The purchase dialog is checked only on
            // updates when no download dialog is open.
            if (downloadDlg != null)
            {
                global::DialogWindow.ButtonType result = downloadDlg.Value;
                if (result != global::DialogWindow.ButtonType.Unknown)
                {
                    // A Yes answer opens the download page only while connected. Any answer,
                    // including No, clears the selected entry and closes the dialog.
                    if (result == global::DialogWindow.ButtonType.Yes
                        && SVClient.instance != null && SVClient.instance.IsConnected())
                    {
                        // DownloadURL holds "&amp;" entities, which are turned back into "&" only
                        // for the text shown in the message.
                        SVClient.instance.SVOpenUrl(selectedGameEntry.DownloadURL);

                        string gameName = selectedGameEntry.ProductTitle;
                        browserOpenedDlg = GUIUtilities.Instance.MessageBox("Web Browser Opened", "To install " + gameName
                            + " click the download link at:\n" + selectedGameEntry.DownloadURL.Replace("&amp;", "&") + "\n\nAfter you download "
                            + gameName + ", make sure to open the " + gameName + " setup file to start installation."
                            , global::DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.High, true);
                        browserOpenedDlg.ParentRect = mainContentRect;
                    }

                    selectedGameEntry = null;
                    downloadDlg.Close();
                    downloadDlg = null;
                }
            }
            else if (purchaseDlg != null)
            {
                global::DialogWindow.ButtonType result = purchaseDlg.Value;
                if (result != global::DialogWindow.ButtonType.Unknown)
                {
                    purchaseDlg.Close();
                    purchaseDlg = null;
                    // First is the "Open Purchase Page" button set in ShowPurchaseDialog; the
                    // other button opens the game instead.
                    if (result == global::DialogWindow.ButtonType.First)
                    {
                        if (SVClient.instance != null && SVClient.instance.IsConnected())
                        {
                            SVClient.instance.SVOpenUrl(selectedGameEntry.PurchaseURL);

                            string gameName = selectedGameEntry.ProductTitle;
                            browserOpenedDlg = GUIUtilities.Instance.MessageBox("Web Browser Opened", gameName + " can be purchased online at:\n" + selectedGameEntry.PurchaseURL.Replace("&amp;", "&"),
                                global::DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.High, true);
                            browserOpenedDlg.ParentRect = mainContentRect;
                        }
                        selectedGameEntry = null;
                    }
                    else
                    {
                        // selectedGameEntry is cleared before the call because
                        // HandleGameEntrySelection can open a download dialog that sets it again,
                        // and clearing it afterwards would drop that new value. checkRegStatus is
                        // false so that the purchase dialog does not reappear for the same entry.
                        IGameEntry temp = selectedGameEntry;
                        selectedGameEntry = null; 
                        HandleGameEntrySelection(temp, false);
                    }
                }
            }

            if (currentDialogWindow != null)
            {
                currentDialogWindow.Update();
            }
            break;
        }
    }

    public override bool Ready
    {
        get
        {
            return (currentSection == PageSection.Main);
        }
    }

    /// <summary>
    /// Hides any open dialog and detaches UpdateTrainingCategories from both client events, so the
    /// page no longer receives them after cleanup.
    /// </summary>
    public override void CleanupPage()
    {
        if (currentDialogWindow != null)
        {
            currentDialogWindow.Hide();
            currentDialogWindow = null;
        }

        SVClient svClient = SVClient.instance;
        if (svClient != null)
        {
            svClient.OnTrainingCategoriesAdded -= UpdateTrainingCategories;
            svClient.OnTrainingCategoriesChanged -= UpdateTrainingCategories;
        }
    }

    /// <summary>
    /// Builds the button at most once. It does so only when difficulty levels exist, no button has
    /// been made yet, and the client is connected; otherwise the method does nothing.
    /// </summary>
    private void CreateDifficultyLevelsButton()
    {
        if (ActiveUser.DifficultyLevel.Count > 0 && difficultyLevelsButton == null && SVClient.instance != null && SVClient.instance.IsConnected())
        {
            difficultyLevelsButton = new DropdownListButton();
            difficultyLevelsButton.Title = Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
            difficultyLevelsButton.Background = PushButton.BackgroundType.Black;
            difficultyLevelsButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
            difficultyLevelsButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            difficultyLevelsButton.DropdownListScrollable = true;

            foreach (var d in ActiveUser.DifficultyLevels)
            {
                // Each level is added with its name as both arguments of AddItem.
                difficultyLevelsButton.AddItem(d.Name, d.Name);
            }
            // Recording the level here keeps the Main update from rebuilding the title on its
            // first pass.
            lastDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel; 
            difficultyLevelsButton.Visible = true;
        }
    }

    /// <summary>
    /// Returns a null button and null options when no CygnetCombiSensor device exists. Otherwise it
    /// returns a visible dropdown listing every HRSource value, titled with the current value, and
    /// the caller gets the options object through the out parameter.
    /// </summary>
    private DropdownListButton CreateHeartRateSourceButton(out CygnetCombiSensorOptions options)
    {
        DropdownListButton button = null;
        options = null;

        if (SVClient.instance != null && SVClient.instance.DeviceExists("CygnetCombiSensor"))
        {
            button = new DropdownListButton();
            options = new CygnetCombiSensorOptions(false);
            
            foreach (var op in options.GetOptionValues(CygnetCombiSensorOptions.Options.HRSource.ToString()))
            {
                button.AddItem(op);
            }
            button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(CygnetCombiSensorOptions.Options.HRSource.ToString());
            button.Background = PushButton.BackgroundType.Black;
            button.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
            button.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");

            button.Visible = true;
        }

        return button;
    }

    /// <summary>
    /// The GP8 heart-rate source dropdown of one user: T is GP8HRSourceOptions for user 1 or
    /// GP8User2HRSourceOptions for user 2. Without a GP8 device there is no button and options is null.
    /// </summary>
    private DropdownListButton CreateHeartRateSourceButton<T>(out T options) where T : GP8HRSourceOptions
    {
        DropdownListButton button = null;
        options = null;

        if (SVClient.instance != null && SVClient.instance.DeviceExists("GP8"))
        {
            button = new DropdownListButton();
            // T is built through reflection with two false arguments, so any T used here needs a
            // public constructor that takes two bool parameters.
            options = (T)System.Activator.CreateInstance(typeof(T), false, false);

            foreach (var op in options.GetOptionValues(GP8HRSourceOptions.Options.GP8HRSource.ToString()))
            {
                button.AddItem(op);
            }
            // The title comes from the options object, not from the fixed "Heart Rate Source"
            // prefix that the other two overloads use.
            button.Title = options.GetTitleString();
            button.Background = PushButton.BackgroundType.Black;
            button.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
            button.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");

            button.Visible = true;
        }

        return button;
    }

    /// <summary>
    /// Returns null for both the button and the options when there is no BioSignals device, or when
    /// the device offers fewer than two HRSource values.
    /// </summary>
    private DropdownListButton CreateHeartRateSourceButton(out BioSignalsOptions options)
    {
        DropdownListButton button = null;
        options = null;

        if (SVClient.instance != null && SVClient.instance.DeviceExists("BioSignals"))
        {
            options = new BioSignalsOptions(false);

            List<string> freqoptions = options.GetOptionValues(BioSignalsOptions.Options.HRSource.ToString());
            if (freqoptions.Count  < 2)
            {
                // No need to add the button
                options = null;
                return button;

            }

            button = new DropdownListButton();
            foreach (var op in freqoptions)
            {
                button.AddItem(op);
            }
            button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(BioSignalsOptions.Options.HRSource.ToString());
            button.Background = PushButton.BackgroundType.Black;
            button.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
            button.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");

            button.Visible = true;
        }

        return button;
    }

    /// <summary>
    /// Maps an item style to its GUIStyle. Any value other than Disabled or SlightlyDisabled,
    /// including values not named in the switch, gets the active style.
    /// </summary>
    private TeldeTix.UnityEngine.GUIStyle GetItemStyle(ItemStyle itemStyleEnum)
    {
        TeldeTix.UnityEngine.GUIStyle answer = sectionItemsStyle;

        switch (itemStyleEnum)
        {
        case ItemStyle.Active:
            answer = sectionItemsStyle;
            break;
        case ItemStyle.Disabled:
            answer = sectionInactiveItemsStyle;
            break;
        case ItemStyle.SlightlyDisabled:
            answer = sectionSlightlyDisabledItemsStyle;
            break;
        }

        return answer;
    }

    /// <summary>
    /// Goes over all items in the given section and updates its item list according to the 
    /// statistics received from the core.
    /// Start index is the first position used in the section's popup item list.
    /// </summary>
    private int UpdateSectionItems(SectionEnum section, int startIndex)
    {
        List<IGameEntry> gameEntries = GameEntries.GetBySection(section);
        if (gameEntries == null)
        {
            return startIndex;
        }

        PopupMenu popup = this.section[(int)section].popup;
        List<IGameEntry> addonEntriesToInitialize = null;
        List<IGameEntry> customSessionEntriesToInitialize = null;

        for (int i = 0; i < gameEntries.Count; i++)
        {
            IGameEntry currentGameEntry = gameEntries[i];

            // The add-on test comes first, so an add-on entry never lands in the custom-workshop
            // list, even if its filter is a custom workshop.
            if (currentGameEntry.BelongsInAddOns)
            {
                if (addonEntriesToInitialize == null)
                {
                    addonEntriesToInitialize = new List<IGameEntry>();
                }
                addonEntriesToInitialize.Add(currentGameEntry);
            }
            else if (CustomWorkshops.IsCustomWorkshop(currentGameEntry.TrainingCategoryFilter))
            {
                if (customSessionEntriesToInitialize == null)
                {
                    customSessionEntriesToInitialize = new List<IGameEntry>();
                }
                customSessionEntriesToInitialize.Add(currentGameEntry);
            }
        }
        if (customSessionEntriesToInitialize != null)
        {
            GameEntryComparer comparer = new GameEntryComparer();
            // Only the custom-workshop list is sorted; gameEntries keeps its original order for
            // the second pass.
            customSessionEntriesToInitialize.Sort(comparer);
            for (int i = 0; i < customSessionEntriesToInitialize.Count; i++)
            {
                startIndex = UpdateSectionItem(section, ref popup, startIndex, customSessionEntriesToInitialize[i]);
            }
        }
        // The second pass applies the same two tests, so each entry is written in exactly one of
        // the three groups.
        for (int i = 0; i < gameEntries.Count; i++)
        {
            IGameEntry currentGameEntry = gameEntries[i];

            if (!currentGameEntry.BelongsInAddOns && !CustomWorkshops.IsCustomWorkshop(currentGameEntry.TrainingCategoryFilter))
            {
                startIndex = UpdateSectionItem(section, ref popup, startIndex, currentGameEntry);
            }
        }

        if (addonEntriesToInitialize != null)
        {
            PopupMenu addons = new PopupMenu();
            // The submenu is sized by EstimateSectionItemCount over the add-on entries alone,
            // which counts their rows plus the separators between them.
            addons.items = new SectionItem[EstimateSectionItemCount(addonEntriesToInitialize)];
            // highlightedItemIndex is set to items.Length, one past the last valid index.
            addons.highlightedItemIndex = addons.items.Length;

            int indexInPopup = 0;

            for (int i = 0; i < addonEntriesToInitialize.Count; i++)
            {
                indexInPopup = UpdateSectionItem(section, ref addons, indexInPopup, addonEntriesToInitialize[i]);
            }

            bool needSeparator = true;

            // The last two slots of the section popup are reserved for a separator and the Add-ons
            // entry, so the search for the last visible row starts at Length - 3. If no earlier
            // row is visible, or the last visible row is not a separator, a separator goes into
            // Length - 2.
            for (int i = popup.items.Length - 3; i >= 0; i--)
            {
                if (popup.items[i].visible)
                {
                    needSeparator = !popup.items[i].isSeparator;
                    break;
                }
            }
            if (needSeparator)
            {
                popup.items[popup.items.Length - 2].style = ItemStyle.Active;
                popup.items[popup.items.Length - 2].visible = true;
                popup.items[popup.items.Length - 2].text = string.Empty;
                popup.items[popup.items.Length - 2].postfix = string.Empty;
                popup.items[popup.items.Length - 2].stat.avgHRVAverage = string.Empty;
                popup.items[popup.items.Length - 2].stat.avgLast3HRVAverage = string.Empty;
                popup.items[popup.items.Length - 2].isSeparator = true;
                popup.items[popup.items.Length - 2].rtl = false;                
            }

            // The final slot becomes the Add-ons item that opens the submenu, with no statistics
            // text.
            popup.items[popup.items.Length - 1].visible = true;
            popup.items[popup.items.Length - 1].style = ItemStyle.Active;
            popup.items[popup.items.Length - 1].text = "Add-ons";
            popup.items[popup.items.Length - 1].postfix = string.Empty;
            popup.items[popup.items.Length - 1].popup = addons;
            popup.items[popup.items.Length - 1].stat.avgHRVAverage = string.Empty;
            popup.items[popup.items.Length - 1].stat.avgLast3HRVAverage = string.Empty;
            popup.items[popup.items.Length - 1].rtl = false;
        }

        // Stores the filled popup back into the section entry it was read from.
        this.section[(int)section].popup = popup;

        return startIndex;
    }

    /// <summary>
    /// Same as the overload below, for callers that don't need to know whether the entry is new.
    /// </summary>
    private int UpdateSectionItem(SectionEnum section, ref PopupMenu popup, int index, IGameEntry gd)
    {
        bool? dummy;
        return UpdateSectionItem(section, ref popup, index, gd, out dummy);
    }

    /// <summary>
    /// Writes gd into popup.items at index, preceded by a separator row when one is needed, and
    /// returns the slot after the last one written: index + 1, or index + 2 with a separator. An
    /// index outside the array changes nothing and is returned as is. isNewItem is true when the
    /// row got the NEW tag, false when it did not, and null when the check failed or was not
    /// reached.
    /// </summary>
    private int UpdateSectionItem(SectionEnum section, ref PopupMenu popup, int index, IGameEntry gd, out bool? isNewItem)
    {
        isNewItem = null;
        if ((index >= popup.items.Length) || (index < 0))
        {
            return index;
        }

        ItemStyle style = gd.Style;
        string usageText = null;
        // An entry that does not support the user's current feedback is shown disabled, with an
        // explanation, whatever its own style.
        if (!gd.SupportsFeedback(ActiveUser.instance.Feedback))
        {
            style = ItemStyle.Disabled;
            usageText = "not available for\nthis feedback";
        }

        bool needSeparator = false;
        // Looks back for the nearest visible row. A separator is inserted only if that row is not
        // itself a separator and either this entry wants one above it or that row's entry wants
        // one below it. Example: A with HasLowerSeparator followed by B gives A, separator, B; if
        // B also has HasUpperSeparator there is still only one separator. With no visible row
        // before index, no separator is added.
        for (int i = index - 1; i >= 0; i--)
        {
            if (popup.items[i].visible)
            {
                needSeparator = (!popup.items[i].isSeparator && (gd.HasUpperSeparator || ((popup.items[i].gameEntry != null) && popup.items[i].gameEntry.HasLowerSeparator)));
                break;
            }
        }
        if (needSeparator)
        {
            popup.items[index].style = ItemStyle.Active;
            popup.items[index].visible = true;
            popup.items[index].text = string.Empty;
            popup.items[index].postfix = string.Empty;
            popup.items[index].stat.avgHRVAverage = string.Empty;
            popup.items[index].stat.avgLast3HRVAverage = string.Empty;
            popup.items[index].isSeparator = true;
            popup.items[index].rtl = false;
            ++index;
        }

        popup.items[index].style = style;
        popup.items[index].visible = true;
        popup.items[index].text = gd.UserFriendlyName;
        popup.items[index].postfix = "";
        // rtl is set when any character of the displayed name is right-to-left.
        popup.items[index].rtl = RTLSupport.IsAnyCharacterRTL(popup.items[index].text);
        try
        {
            isNewItem = false;
            // Only full filters are checked for the NEW tag, by asking the filter's category
            // whether its item name is new.
            if (gd.TrainingCategoryFilter.IsFull && gd.TrainingCategoryFilter.TrainingCategory.IsNewItem(gd.TrainingCategoryFilter.TrainingCategoryItem.Name))
            {
                popup.items[index].postfix = " (NEW)";
                isNewItem = true;
            }
        }
        catch(System.NotImplementedException)
        {
            // A NotImplementedException from the NEW check is treated as unknown: isNewItem
            // becomes null, the postfix stays empty, and nothing is logged. Any other exception
            // has the same effect but is also logged.
            isNewItem = null;
        }
        catch (Exception e)
        {
            isNewItem = null;
            Debug.LogException(e);
        }
        popup.items[index].isSeparator = false;
        popup.items[index].usageText = usageText;
        popup.items[index].gameEntry = gd;

        if (gd.UsesStatistics)
        {
            // These three parameters, together with the entry's filter, match the basic request
            // that RequestStatisticsFromServer sent for this entry, which is how GetStatistic
            // finds those results. A change has to be made in both places.
            SessionStatistics.StatisticParameter durationStatisticParameter =
                new SessionStatistics.StatisticParameter(
                    SessionStatistics.StatisticType.Duration,
                    SessionStatistics.StatisticMethod.Total);

            SessionStatistics.StatisticParameter hrvStatisticParameter =
                new SessionStatistics.StatisticParameter(
                    SessionStatistics.StatisticType.PercentToTargetAverage,
                    SessionStatistics.StatisticMethod.AverageWeightedByDuration);

            SessionStatistics.StatisticParameter complexHRVStatisticParameter =
                new SessionStatistics.StatisticParameter(
                    SessionStatistics.StatisticType.PercentToTargetAverage,
                    SessionStatistics.StatisticMethod.AverageWeightedByDuration,
                    SessionStatistics.StatisticOrderModifier.Last,
                    3);

            SessionStatistics.TrainingCategoryFilteringParameters trainingCategoryFilterParams =
                new SessionStatistics.TrainingCategoryFilteringParameters
                {
                    SessionFeedback = StatisticsFeedback,
                    TrainingCategoryFilter = gd.TrainingCategoryFilter
                };

            SessionStatistics.Statistic gcStatistic;
            // Each GetStatistic result is cast to SessionStatistics.Statistic and its Data is read
            // directly. The session count is the sample count of the duration total.
            gcStatistic = (SessionStatistics.Statistic)SVClient.instance.GetStatistic(trainingCategoryFilterParams, hrvStatisticParameter);
            popup.items[index].stat.avgHRVAverage = GetPercent(gcStatistic.Data.Value);
            
            gcStatistic = (SessionStatistics.Statistic)SVClient.instance.GetStatistic(trainingCategoryFilterParams, durationStatisticParameter);
            popup.items[index].stat.totalDuration = GetRoundedTime(gcStatistic.Data.Value);
            popup.items[index].stat.sessionCount = gcStatistic.Data.SampleCount;

            gcStatistic = (SessionStatistics.Statistic)SVClient.instance.GetStatistic(trainingCategoryFilterParams, complexHRVStatisticParameter);
            popup.items[index].stat.avgLast3HRVAverage = GetPercent(gcStatistic.Data.Value);
        }
        else
        {
            // Entries without statistics show empty averages; totalDuration and sessionCount are
            // left as they were.
            popup.items[index].stat.avgHRVAverage = string.Empty;
            popup.items[index].stat.avgLast3HRVAverage = string.Empty;
        }

        index++;

        return index;
    }

    /// <summary>
    /// Closes any download dialog already open and forgets its entry, then opens a Yes/No dialog
    /// only if the new entry has a download URL. Otherwise the call just leaves no download dialog
    /// open. PassUpdate handles the answer through downloadDlg and selectedGameEntry.
    /// </summary>
    private void ShowDownloadDialog(IGameEntry gameEntry)
    {
        if (downloadDlg != null)
        {
            downloadDlg.Close();
            downloadDlg = null;
            selectedGameEntry = null;
        }

        if (gameEntry != null && gameEntry.HasDownloadURL)
        {
            string gameName = gameEntry.ProductTitle;

            Debug.Log("Ask to download "+gameName);
            downloadDlg = GUIUtilities.Instance.MessageBox(string.Empty,
                gameName + " is not yet installed. While " + gameName + " is downloading, you can continue to use "
                + Project.Config.Current.ProductName + " normally.\n\nWould you like to download and install " + gameName + "?",
                global::DialogWindow.Type.YesNo, GUIUtilities.DialogWindowModalityClass.Low, true);
            selectedGameEntry = gameEntry;
            downloadDlg.ParentRect = mainContentRect;
        }
    }

    /// <summary>
    /// Follows the same pattern for purchases, with two custom buttons; "Open Purchase Page" comes
    /// first, and PassUpdate reads it as ButtonType.First.
    /// </summary>
    private void ShowPurchaseDialog(IGameEntry gameEntry)
    {
        if (purchaseDlg != null)
        {
            purchaseDlg.Close();
            purchaseDlg = null;
            selectedGameEntry = null;
        }

        if (gameEntry != null && gameEntry.HasPurchaseURL)
        {
            string gameName = gameEntry.ProductTitle;

            Debug.Log("Ask to purchase " + gameName);
            purchaseDlg = GUIUtilities.Instance.MessageBox(string.Empty,
                "Would you like to purchase " + gameName + " or open " + gameName + "?",
                global::DialogWindow.Type.CustomButtons, GUIUtilities.DialogWindowModalityClass.Low, true);
            purchaseDlg.SetButtonsTitles(new[] { "Open Purchase Page", "Open " + gameName });
            selectedGameEntry = gameEntry;
            purchaseDlg.ParentRect = mainContentRect;
        }
    }

    /// <summary>
    /// Handles the navigation into a game entry page.
    /// </summary>
    /// <param name="ge">The GameEntry</param>
    /// <param name="checkRegStatus">true if we want to create a purchase dialog if appropriate for registration status</param>
    private void HandleGameEntrySelection(IGameEntry ge, bool checkRegStatus)
    {
        TrainingCategoryFilter trainingCategoryFilter = ge.TrainingCategoryFilter;
        // Checks in order. When checkRegStatus is set, an entry that is not Registered and has a
        // purchase URL asks to purchase. Next, a full filter whose item is inactive asks to
        // download. Everything else navigates directly.
        if (checkRegStatus && (ge.ProductStatus != TeldeTix.Activation.ProductStatus.Registered) && ge.HasPurchaseURL)
        {
            ShowPurchaseDialog(ge);
        }
        else if (trainingCategoryFilter.IsFull && (!(trainingCategoryFilter.TrainingCategoryItem.IsActive)))
        {
            ShowDownloadDialog(ge);
        }
        else
        {
            ge.Navigate();
        }
    }

    /// <summary>
    /// Returns 0 when the section has no entry list; otherwise it counts the rows the same way as
    /// the list overload.
    /// </summary>
    private static int EstimateSectionItemCount(SectionEnum section, Func<IGameEntry, bool> filter = null)
    {
        List<IGameEntry> gd = GameEntries.GetBySection(section);
        if (gd == null)
        {
            return 0;
        }
        return EstimateSectionItemCount(gd, filter);
    }

    /// <summary>
    /// Counts popup rows for the entries that pass filter: one per entry, plus separators. An upper
    /// separator adds one only when the entry is not at index 0 and the previous counted entry did
    /// not already end with a separator; a lower separator always adds one. Example: A plain, B
    /// upper, C lower, D upper gives A, separator, B, C, separator, D, which is 6.
    /// </summary>
    private static int EstimateSectionItemCount(IList<IGameEntry> entries, Func<IGameEntry, bool> filter = null)
    {
        int items = 0;
        bool previousEndedWithASeparator = false;
        for (int i = 0; i < entries.Count; i++)
        {
            IGameEntry gd = entries[i];
            if ((filter == null) || filter(gd))
            {
                ++items;
                if (gd.HasUpperSeparator && !previousEndedWithASeparator && (i > 0))
                {
                    ++items;
                }
                if (gd.HasLowerSeparator)
                {
                    ++items;
                    previousEndedWithASeparator = true;
                }
                else
                {
                    previousEndedWithASeparator = false;
                }
            }
        }

        // UpdateSectionItem writes a separator only before a following row, so a lower separator
        // on the last counted entry is taken back out of the count.
        if (previousEndedWithASeparator)
        {
            --items;
        }

        return items;
    }
}
