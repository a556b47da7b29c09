/*
 * Turns a section's game entries into the item arrays that the main menu popups render, and
 * handles what happens when an entry is picked. UpdateSectionItems walks the entries once. Add-ons
 * go into one final sub-popup, custom workshops into one sorted sub-popup headed by a
 * workshop-creator entry, and each group title into its own sub-popup, while plain entries go
 * through UpdateSectionItem, which sets style, NEW postfix and statistics text. Items and
 * separators are written by index, and EstimateSectionItemCount counts ahead the slots this fill
 * uses. HandleGameEntrySelection chooses a purchase or download dialog or navigation, sharing the
 * dialog and selectedGameEntry fields, and AllStatisticResponsesReturned reports whether the
 * statistics queries those items read are complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Project;
using TeldeTix.SessionStatistics;

public partial class MMPageMainMenu : MMPageBase
{
    /// <summary>
    /// True only for entries whose training-category filter is a custom workshop and whose item
    /// name differs, ignoring case, from the one named below; the name is read only after the first
    /// test passes, through short-circuit evaluation. UpdateSectionItems and
    /// EstimateSectionItemCount both use this test, so they agree on which entries are folded into
    /// the custom-workshops group.
    /// </summary>
    private static bool GameEntryBelongsInCustomWorkshopsGroup(IGameEntry ge)
    {
        return
            CustomWorkshops.IsCustomWorkshop(ge.TrainingCategoryFilter) &&
            // the following is to prevent breaking the EFT popup: we do not want there to be an empty "SENSE OF SAFETY" group
            // since our batch loader misses this kludge, we need to remove SofS sub-popup from our popup
            // if (that popup's only member is SofS) (Ah, the evils of special casing...)
            !string.Equals(ge.TrainingCategoryFilter.TrainingCategoryItem.Name, "SENSE OF SAFETY™", StringComparison.OrdinalIgnoreCase);
    }

    // fills popups' items with data required for their rendering
    // basically: takes contents of popups and converts them to popups that consist solely of items that have no popup-member
    private int UpdateSectionItems(SectionEnum section, int startIndex)
    {
        // A section with no entry list leaves the popup untouched and hands startIndex back, so
        // the caller's next free slot does not move.
        List<IGameEntry> entries = GameEntries.GetBySection(section);
        if (entries == null)
            return startIndex;

        // Changes to this copy itself reach this.section only through the store after the loop.
        PopupMenu secPopup = this.section[(int)section].popup; // editing copy and writing back because struct could be immutable object
        List<IGameEntry> groupOfGameEntriesWithTheSameStrGroupTitle = null;
        HashSet<string> encounteredStrGroupTitles = null; // references to strings in IGameEntry! Do not alter their values.
        // Add-on entries are only gathered here, wherever they appear; they are emitted as one
        // sub-popup after the loop, so that group always comes last in the section.
        List<IGameEntry> groupOfHrvGames = null;
        // Besides holding the group, this list acts as a once-only flag: the first custom workshop
        // builds the whole group, and any custom workshop the outer loop meets later finds the
        // list non-null and is passed over.
        List<IGameEntry> groupOfCustomWorkshops = null;

        // Set after a sub-popup header is written, so the next plain entry first gets a separator
        // slot; cleared once that separator is written.
        bool needsDividingLine = false;
        for (int j = 0; j < entries.Count; ++j)
        {
            IGameEntry ge = entries[j];
            // The add-on test comes first, so an add-on entry is never placed in the
            // custom-workshops group or a titled group, even if it would qualify.
            bool maybeCollectThisGame = ge.BelongsInAddOns || AddOnsGroupTitle.Equals(ge.GroupTitle, StringComparison.OrdinalIgnoreCase);
            if (maybeCollectThisGame)
            {
                // collect group of HRV games - will put them all in this sub-popup:
                if (groupOfHrvGames == null)
                    groupOfHrvGames = new List<IGameEntry>();

                groupOfHrvGames.Add(ge);
            }
            else if (GameEntryBelongsInCustomWorkshopsGroup(ge))
            {
                // do the same that we do for HRV Add-ons games, but for custom made workshops
                if (groupOfCustomWorkshops == null)
                {
                    groupOfCustomWorkshops = new List<IGameEntry>();
                    groupOfCustomWorkshops.Add(ge);

                    bool firstNonCustomWorkshopGEFound = false;
                    // Scans every later entry, not only adjacent ones, so all custom workshops of
                    // the section land in one group. Example: for [W1, W2, X, W3], W2 and W3 are
                    // both collected; j moves to W2 only, because X stops the advance, so the
                    // outer loop still handles X as usual and later passes over W3 through the
                    // non-null list.
                    for (int k = j + 1; k < entries.Count; ++k)
                    {
                        if (entries[k].BelongsInAddOns || AddOnsGroupTitle.Equals(entries[k].GroupTitle, StringComparison.OrdinalIgnoreCase) ||
                            !GameEntryBelongsInCustomWorkshopsGroup(entries[k]))
                            firstNonCustomWorkshopGEFound = true;
                        else
                        {
                            groupOfCustomWorkshops.Add(entries[k]);
                            if (!firstNonCustomWorkshopGEFound)
                                j = k;
                        }
                    }

                    // Sorting happens before the creator entry is inserted, so that entry stays at
                    // the top of the sub-popup whatever order the comparer gives.
                    GameEntryComparer cmp = new GameEntryComparer();
                    groupOfCustomWorkshops.Sort(cmp);

                    // insert YouTube Workshop Creator
                    groupOfCustomWorkshops.Insert(0, new YouTubeWorkshopCreator(section));

                    // Writes an optional separator and the group header into the parent popup at
                    // startIndex and advances startIndex past them.
                    AddCustomWorkshopsSubPopup(section, ref secPopup, groupOfCustomWorkshops, ref startIndex);

                    needsDividingLine = true;
                }   
            }
            else if (!string.IsNullOrEmpty(ge.GroupTitle))
            {
                // subpopup generation logic

                string groupTitle = ge.GroupTitle;

                // collect off games that are in the parent popup and have the same titled group, adding them as subpopup
                if (encounteredStrGroupTitles == null)
                    encounteredStrGroupTitles = new HashSet<string>();
                else if (encounteredStrGroupTitles.Contains(groupTitle))
                    continue; // do that only once, no matter how many games with the same group title are in this category
                                            
                // One list is reused for every titled group; it only needs to live through the
                // AddSubPopup call, which copies its entries into the sub-popup's items.
                if (groupOfGameEntriesWithTheSameStrGroupTitle == null)
                    groupOfGameEntriesWithTheSameStrGroupTitle = new List<IGameEntry>();
                else
                    groupOfGameEntriesWithTheSameStrGroupTitle.Clear();
                    
                // The title is marked before the scan, so later entries with this exact title hit
                // the continue above instead of opening a second group.
                encounteredStrGroupTitles.Add(groupTitle);
                groupOfGameEntriesWithTheSameStrGroupTitle.Add(ge);

                // O(n^2) loop
                bool firstNonSubpopupEntryFound = false;
                // Picks up later entries with the same title, compared ignoring case, leaving out
                // add-ons and custom workshops since those have their own groups. Example: for
                // [A(g), B(g), C, D(g)], B and D join A's group; j advances to B only, C is then
                // handled as a plain item, and D is skipped when reached.
                for (int k = j + 1; k < entries.Count; ++k)
                {
                    if (groupTitle.Equals(entries[k].GroupTitle, StringComparison.OrdinalIgnoreCase) &&
                        !entries[k].BelongsInAddOns && !AddOnsGroupTitle.Equals(entries[k].GroupTitle, StringComparison.OrdinalIgnoreCase) &&
                        !GameEntryBelongsInCustomWorkshopsGroup(entries[k]))
                    {
                        groupOfGameEntriesWithTheSameStrGroupTitle.Add(entries[k]);
                        // avoid iterating over collected games
                        if (!firstNonSubpopupEntryFound)
                            j = k;
                    }
                    else
                        firstNonSubpopupEntryFound = true;
                }

                // The header shows the first entry's title as written; startIndex moves past it
                // and any separator placed before it.
                AddSubPopup(section, ref secPopup, groupOfGameEntriesWithTheSameStrGroupTitle, groupTitle, ref startIndex);
                groupOfGameEntriesWithTheSameStrGroupTitle.Clear();

                needsDividingLine = true;
            }
            else
            {
                // A plain entry right after a sub-popup header gets an empty separator item first.
                // These writes index the items array without a bounds check, so the array needs
                // room for the slot; EstimateSectionItemCount with ignoreGroups false counts it.
                if (needsDividingLine)
                {
                    secPopup.items[startIndex].style = ItemStyle.Active;
                    secPopup.items[startIndex].visible = true;
                    secPopup.items[startIndex].text = string.Empty;
                    secPopup.items[startIndex].postfix = string.Empty;
                    secPopup.items[startIndex].stat.avgHRVAverage = string.Empty;
                    secPopup.items[startIndex].stat.avgLast3HRVAverage = string.Empty;
                    secPopup.items[startIndex].isSeparator = true;
                    secPopup.items[startIndex].rtl = false;

                    ++startIndex;
                    needsDividingLine = false;
                }

                // May itself add a separator before the item, and returns the next free slot; if
                // startIndex is already out of range, nothing is written and startIndex comes back
                // unchanged.
                startIndex = UpdateSectionItem(section, ref secPopup, startIndex, ge);
            }
        }

        // if HRV games were found - gave them their own sub-popup
        if (groupOfHrvGames != null)
            AddSubPopup(section, ref secPopup, groupOfHrvGames, AddOnsGroupTitle, ref startIndex);

        this.section[(int)section].popup = secPopup;

        // The first unused slot after everything written for this section.
        return startIndex;
    }

    /// <summary>
    /// Builds the custom-workshops sub-popup from the sorted list, then appends its header to the
    /// parent popup at currentPos. The header gets a NEW postfix when at least one child reported
    /// its category item as new; a child whose state is unknown (null) does not count.
    /// </summary>
    private void AddCustomWorkshopsSubPopup(SectionEnum section, ref PopupMenu sectionPopup, IList<IGameEntry> customWorkshops, ref int currentPos)
    {
        PopupMenu custWorkshopsPopup = new PopupMenu();
        // Sized from the list itself with groups ignored, so each entry and the separators it asks
        // for get slots; this includes the creator entry inserted at the front.
        custWorkshopsPopup.items = new SectionItem[EstimateSectionItemCount(customWorkshops)];
        // An index one past the last item, so it refers to no item.
        custWorkshopsPopup.highlightedItemIndex = custWorkshopsPopup.items.Length;

        int j = 0;
        int numNewItems = 0;
        for (int i = 0; i < customWorkshops.Count; ++i)
        {
            bool? isNewItem;
            j = UpdateSectionItem(section, ref custWorkshopsPopup, j, customWorkshops[i], out isNewItem);
            if (isNewItem == true)
                ++numNewItems;
        }

        bool needDividingLine = false;
        // Walks back past invisible slots to the last visible item; a separator is added only if
        // that item is not already one, and never when currentPos is 0 or no earlier item is
        // visible.
        for (int k = currentPos - 1; k >= 0; --k)
        {
            if (sectionPopup.items[k].visible)
            {
                needDividingLine = !sectionPopup.items[k].isSeparator;
                break;
            }
        }

        if (needDividingLine)
        {
            sectionPopup.items[currentPos].style = ItemStyle.Active;
            sectionPopup.items[currentPos].visible = true;
            sectionPopup.items[currentPos].text = string.Empty;
            sectionPopup.items[currentPos].postfix = string.Empty;
            sectionPopup.items[currentPos].stat.avgHRVAverage = string.Empty;
            sectionPopup.items[currentPos].stat.avgLast3HRVAverage = string.Empty;
            sectionPopup.items[currentPos].isSeparator = true;
            sectionPopup.items[currentPos].rtl = false;

            ++currentPos;
        }

        // The header slot carries the child popup instead of statistics, so both average strings
        // are emptied.
        sectionPopup.items[currentPos].visible = true;
        sectionPopup.items[currentPos].style = ItemStyle.Active;
        sectionPopup.items[currentPos].text = CustomWorkshopsGroupTitle;
        sectionPopup.items[currentPos].postfix = (numNewItems != 0) ? " (NEW)" : string.Empty;

        sectionPopup.items[currentPos].popup = custWorkshopsPopup; // overwrites the whole struct!
        sectionPopup.items[currentPos].stat.avgHRVAverage = string.Empty;
        sectionPopup.items[currentPos].stat.avgLast3HRVAverage = string.Empty;
        sectionPopup.items[currentPos].rtl = false;

        ++currentPos;
    }

    // fills items of a sub-popup
    private void AddSubPopup(SectionEnum section, ref PopupMenu sectionPopup, IList<IGameEntry> subPopupItems, string subPopupName, ref int currentPos, bool subPopupNameIsRTL = false)
    {
        // Same layout as AddCustomWorkshopsSubPopup, but the header postfix is always empty and
        // the header's right-to-left flag comes from the caller instead of being fixed to false.
        // The list is only read here, so callers may clear or reuse it afterwards.
        PopupMenu subPopup = new PopupMenu();
        subPopup.items = new SectionItem[EstimateSectionItemCount(subPopupItems)];
        subPopup.highlightedItemIndex = subPopup.items.Length;

        int j = 0;
        // Each call returns the next free slot, which threads through the loop; it runs ahead of i
        // + 1 whenever separators are inserted.
        for (int i = 0; i < subPopupItems.Count; ++i)
            j = UpdateSectionItem(section, ref subPopup, j, subPopupItems[i]);

        bool needDividingLine = false;
        for (int k = currentPos - 1; k >= 0; --k)
        {
            if (sectionPopup.items[k].visible)
            {
                needDividingLine = !sectionPopup.items[k].isSeparator;
                break;
            }
        }

        if (needDividingLine)
        {
            sectionPopup.items[currentPos].style = ItemStyle.Active;
            sectionPopup.items[currentPos].visible = true;
            sectionPopup.items[currentPos].text = string.Empty;
            sectionPopup.items[currentPos].postfix = string.Empty;
            sectionPopup.items[currentPos].stat.avgHRVAverage = string.Empty;
            sectionPopup.items[currentPos].stat.avgLast3HRVAverage = string.Empty;
            sectionPopup.items[currentPos].isSeparator = true;
            sectionPopup.items[currentPos].rtl = false;

            ++currentPos;
        }

        sectionPopup.items[currentPos].visible = true;
        sectionPopup.items[currentPos].style = ItemStyle.Active;
        sectionPopup.items[currentPos].text = subPopupName;
        sectionPopup.items[currentPos].postfix = string.Empty;

        sectionPopup.items[currentPos].popup = subPopup; // overwrites the whole struct!
        sectionPopup.items[currentPos].stat.avgHRVAverage = string.Empty;
        sectionPopup.items[currentPos].stat.avgLast3HRVAverage = string.Empty;
        sectionPopup.items[currentPos].rtl = subPopupNameIsRTL;

        ++currentPos;
    }

    // fills section and popups items with data required for rendering, returns index of next free item
    private int UpdateSectionItem(SectionEnum section, ref PopupMenu popup, int index, IGameEntry gd)
    {
        bool? isNewItem;
        // The newness result is dropped; the custom-workshops builder uses the overload below to
        // count NEW children.
        return UpdateSectionItem(section, ref popup, index, gd, out isNewItem);
    }

    // fills section and popups items with data required for rendering
    // isNewItem is true if ge's training category is flagged as new (when no network connection, it's impossible to say so)
    private int UpdateSectionItem(SectionEnum section, ref PopupMenu popup, int index, IGameEntry gd, out bool? isNewItem)
    {
        // Stays null for an out-of-range index and when newness cannot be determined; becomes
        // false or true only once the check below runs.
        isNewItem = null;

        // An index outside the array writes nothing and returns the index unchanged, so an entry
        // that does not fit is dropped.
        if (index < 0 || index >= popup.items.Length)
            return index;

        ItemStyle style = gd.Style;

        // determine whether element should be disabled for being still irrelevant in current context
        string usageState = null;
        // Rollover text applies only to entries whose own style is Disabled; an empty string is
        // treated like no text.
        if (style == ItemStyle.Disabled)
        {
            usageState = gd.RolloverTextForWhenDisabled;
            if (usageState != null && usageState.Length == 0)
                usageState = null;
        }
        // Without a client instance the run-mode and feedback checks are skipped and the entry
        // keeps its own style.
        if (SVClient.instance != null)
        {
            var manager = SVClient.instance as ITrainingCategoryManager;
            var envsCategory = manager.FindCategory("Environments");
            var minigamesCategory = manager.FindCategory("MiniGames");
            // In the mini-games chooser anything outside the MiniGames category is disabled, in
            // the environments chooser anything outside Environments; the usage text from above is
            // kept, so it is null unless the entry itself was Disabled.
            if ((SVClient.instance.GetRunMode() == SVClient.RunMode.MiniGamesChooser &&
                    gd.TrainingCategoryFilter.TrainingCategory != minigamesCategory) ||
                (SVClient.instance.GetRunMode() == SVClient.RunMode.EnvironmentsChooser &&
                    gd.TrainingCategoryFilter.TrainingCategory != envsCategory))
            {
                // mini games in envs mode (or vice versa) or TAC or HRV unavalable as something other than HRV games
                style = ItemStyle.Disabled;
            }
            else if (!gd.SupportsFeedback(ActiveUser.instance.Feedback))
            {
                // HRV games in non-HRV mode or non-TAC environments or minigames
                style = ItemStyle.Disabled;
                // This message replaces any rollover text taken from the entry.
                usageState = "not available for\nthis feedback";
            }
        }

        // kludge to make dividing line appear in place of the ordinary stat. block is there's already a dividing line between displayed items
        bool needDividingLine = false;
        // Looks back to the last visible item. A separator is needed only if that item is not a
        // separator and either this entry wants one above it or the previous item's entry wants
        // one below it. Example: the previous entry has HasLowerSeparator true and this one has no
        // upper flag, so the separator goes into index and the entry into index + 1.
        for (int k = index - 1; k >= 0; --k)
        {
            if (popup.items[k].visible)
            {
                needDividingLine = !popup.items[k].isSeparator &&
                                    (gd.HasUpperSeparator ||
                                    (popup.items[k].gameEntry != null &&
                                    popup.items[k].gameEntry.HasLowerSeparator));
                break;
            }
        }
        // Only index itself was checked against the array length; the entry after this separator
        // lands at index + 1, which needs the array to have been counted with these separators.
        if (needDividingLine)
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

        // The entry's own style, unless one of the checks above forced Disabled.
        popup.items[index].style = style;
        popup.items[index].visible = true;
        popup.items[index].text = gd.UserFriendlyName;
        popup.items[index].postfix = "";
        // The right-to-left flag follows the characters of the displayed name.
        popup.items[index].rtl = RTLSupport.IsAnyCharacterRTL(popup.items[index].text);

        try
        {
            // NEW is shown only when the filter names a specific item (IsFull) and its category
            // reports that item's name as new. The postfix is set only after IsNewItem returns
            // true, so on either exception it stays empty.
            isNewItem = false;
            if (gd.TrainingCategoryFilter.IsFull &&
                gd.TrainingCategoryFilter.TrainingCategory.IsNewItem(gd.TrainingCategoryFilter.TrainingCategoryItem.Name))
            {
                popup.items[index].postfix = " (NEW)";
                isNewItem = true;
            }
        }
        catch (NotImplementedException) // we get this exception if we've not yet requested lists of new IAPs
        {
            // NotImplementedException leaves newness unknown without logging; any other exception
            // is logged and also leaves it null.
            isNewItem = null;
        }
        catch (Exception e)
        {
            isNewItem = null;
            Debug.LogException(e);
        }

        // Clears any separator flag this slot may still hold.
        popup.items[index].isSeparator = false;

        popup.items[index].usageText = usageState;
        // Keeping the entry on the item lets the look-back above read its HasLowerSeparator when
        // the next entry is placed.
        popup.items[index].gameEntry = gd;

        // The three queries share one filter: the duration-weighted average of percent-to-target
        // over all sessions, the total duration with its sample count as session count, and the
        // same average over the last 3 sessions. Sessions with null feedback count only in the
        // Techniques section. SVClient.instance is used directly here, so an entry that uses
        // statistics needs a client instance.
        if (gd.UsesStatistics)
        {
            var durStatParams = new StatisticParameter(StatisticType.Duration, StatisticMethod.Total);
            var avgHRVStatParams = new StatisticParameter(StatisticType.PercentToTargetAverage, StatisticMethod.AverageWeightedByDuration);
            var last3avgHRVStatParams = new StatisticParameter(StatisticType.PercentToTargetAverage, StatisticMethod.AverageWeightedByDuration, StatisticOrderModifier.Last, 3);
            var trnCatFilteringParams = new TrainingCategoryFilteringParameters
            {
                SessionFeedback = this.StatisticsFeedback,
                TrainingCategoryFilter = gd.TrainingCategoryFilter,
                IncludeSessionsWithNullFeedback = section == SectionEnum.Techniques
            };

            TeldeTix.SessionStatistics.Statistic res = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(trnCatFilteringParams, avgHRVStatParams);
            popup.items[index].stat.avgHRVAverage = GetPercent(res.Data.Value);
            res = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(trnCatFilteringParams, durStatParams);
            popup.items[index].stat.totalDuration = GetRoundedTime(res.Data.Value);
            popup.items[index].stat.sessionCount = res.Data.SampleCount;
            res = (TeldeTix.SessionStatistics.Statistic)SVClient.instance.GetStatistic(trnCatFilteringParams, last3avgHRVStatParams);
            popup.items[index].stat.avgLast3HRVAverage = GetPercent(res.Data.Value);
        }
        else
        {
            popup.items[index].stat.avgHRVAverage = string.Empty;
            popup.items[index].stat.avgLast3HRVAverage = string.Empty;
        }

        ++index;

        return index;
    }

    private void ShowDownloadDialog(IGameEntry gameEntry)
    {
        // Any open download dialog is closed and the selection cleared first, even when no new
        // dialog follows, as for a null entry or one without a download URL; an open purchase
        // dialog is not touched.
        if (downloadDlg != null)
        {
            downloadDlg.Close();
            downloadDlg = null;
            selectedGameEntry = null;
        }

        if (gameEntry != null && gameEntry.HasDownloadURL)
        {
            var appName = gameEntry.ProductTitle;

            Debug.Log("Ask to download " + appName);
            // Yes/No box with low modality; selectedGameEntry keeps the entry alongside the
            // dialog, and the dialog's parent rectangle is the main content area.
            downloadDlg = GUIUtilities.Instance.MessageBox(string.Empty, appName + " is not yet installed. " +
                    "While " + appName + " is downloading, you can continue to use " +
                    TeldeTix.Project.Config.Current.ProductName + " normally.\n\nWould you like to download and install " + appName + "?",
                global::DialogWindow.Type.YesNo, GUIUtilities.DialogWindowModalityClass.Low, true);
            selectedGameEntry = gameEntry;
            downloadDlg.ParentRect = this.mainContentRect;
        }
    }

    private void ShowPurchaseDialog(IGameEntry gameEntry)
    {
        // Same pattern as ShowDownloadDialog: the old purchase dialog is closed and the selection
        // cleared even when no new dialog is opened.
        if (purchaseDlg != null)
        {
            purchaseDlg.Close();
            purchaseDlg = null;
            selectedGameEntry = null;
        }

        if (gameEntry != null && gameEntry.HasPurchaseURL)
        {
            var appName = gameEntry.ProductTitle;

            Debug.Log("Ask to purchase " + appName);

            purchaseDlg = GUIUtilities.Instance.MessageBox(string.Empty, "Would you like to purchase " + appName +
                " or open " + appName + "?", global::DialogWindow.Type.CustomButtons, GUIUtilities.DialogWindowModalityClass.Low, true);
            // Two custom buttons, in this order: the purchase page first, then opening the app.
            purchaseDlg.SetButtonsTitles(new[] { "Open Purchase Page", "Open " + appName });
            selectedGameEntry = gameEntry;
            purchaseDlg.ParentRect = this.mainContentRect;
        }
    }

    // button callback
    private void OnYouTubeWorkshopCreated()
    {
        // Re-enables the control panels that Navigate disabled while the creator dialog was shown.
        youTubeWorkshopCreatorDialog.Hide();
        ControlPanelsManager.Enabled = true;
    }

    private void Navigate(IGameEntry ge)
    {
        // The creator pseudo-entry opens a dialog instead of navigating. The dialog is made once
        // and its handlers are attached only then, so repeated selections do not stack handlers; a
        // reused dialog is cleared before it is shown again.
        if (ge is YouTubeWorkshopCreator)
        {
            if (youTubeWorkshopCreatorDialog == null)
            {
                youTubeWorkshopCreatorDialog = new YouTubeWorkshopCreatorDialog();
                youTubeWorkshopCreatorDialog.WorkshopCreated += OnYouTubeWorkshopCreated;
                youTubeWorkshopCreatorDialog.WorkshopCreationCanceled += () => { ControlPanelsManager.Enabled = true; };
            }
            else
                youTubeWorkshopCreatorDialog.Clear();

            youTubeWorkshopCreatorDialog.Show();
            // Control panels stay disabled until the dialog raises its created or its canceled
            // event, both of which re-enable them.
            ControlPanelsManager.Enabled = false;
        }
        else
            ge.Navigate();
    }

    private void HandleGameEntrySelection(IGameEntry ge, bool checkRegStatus)
    {
        var gameTrnCatFilter = ge.TrainingCategoryFilter;
        // The offline branch runs only when a client exists and reports internet access off; with
        // no client the online rules below apply.
        if (SVClient.instance != null && !SVClient.instance.InternetAccessEnabled)
        {
            // if there's no internet - just run whatever mode user selected

            if (purchaseDlg != null)
            {
                purchaseDlg.Close();
                purchaseDlg = null;
            }

            if (downloadDlg != null)
            {
                downloadDlg.Close();
                downloadDlg = null;
            }

            selectedGameEntry = null;

            // Offline, an entry whose filter names a specific but inactive item is ignored rather
            // than offered for download; everything else navigates.
            if (!gameTrnCatFilter.IsFull || gameTrnCatFilter.TrainingCategoryItem.IsActive)
                Navigate(ge);
            return;
        }

        // The purchase prompt comes first and needs the registration check requested, a status
        // other than Registered and a purchase URL. Otherwise a named but inactive item leads to
        // the download prompt, which opens only if the entry has a download URL.
        if (checkRegStatus && ge.ProductStatus != ProductStatus.Registered &&
            ge.HasPurchaseURL)
        {
            // if the selected game is one of the "IAP" options then
            // we display a dialog which will explain the lock icon
            // and ask the user to confirm if they'd like help
            // purchasing the game.

            ShowPurchaseDialog(ge);
        }
        else if (gameTrnCatFilter.IsFull && !gameTrnCatFilter.TrainingCategoryItem.IsActive)
        {
            ShowDownloadDialog(ge);
        }
        else
            Navigate(ge);
    }

    // this is used by Technique/Statistics/Alive sections, but not Games and Courses ones
    private static int EstimateSectionItemCount(SectionEnum section, bool ignoreGroups = true)
    {
        // A section without an entry list needs no slots.
        List<IGameEntry> entries = GameEntries.GetBySection(section);
        if (entries == null)
            return 0;

        // ignoreGroups defaults to true here, so every entry counts as its own item.
        return EstimateSectionItemCount(entries, ignoreGroups);
    }

    // returns a conservative value of count of a section's items count if dividing lines are estimated for every item
    private static int EstimateSectionItemCount(IList<IGameEntry> entries, bool ignoreGroups = true)
    {
        // Walks the entries in order, the way UpdateSectionItems and UpdateSectionItem place items
        // and separators. needDividingLine means the last counted item ended with a separator
        // below it, which the next item's upper separator can share.
        int itemCount = 0;
        bool needDividingLine = false;
        HashSet<string> encounteredStrGroupTitles = null; // references into entries[i].GroupTitle
        bool foundHrvGames = false;
        bool foundCustomWorkshops = false;
        for (int i = 0; i < entries.Count; ++i)
        {
            var gd = entries[i];

            bool needupperDividingLine = gd.HasUpperSeparator;
            bool needLowerDividingLine = gd.HasLowerSeparator;

            // With ignoreGroups false, add-ons are left out and counted once at the end, while the
            // custom-workshops group and each distinct titled group count as one header with a
            // separator on either side. Example: [P, G1(g), G2(g), Q] gives P 1, G1 header plus
            // separators above and below 3, G2 skipped, Q 1, total 5, matching what
            // UpdateSectionItems writes.
            if (!ignoreGroups)
            {
                if (gd.BelongsInAddOns || AddOnsGroupTitle.Equals(gd.GroupTitle, StringComparison.OrdinalIgnoreCase))
                {
                    foundHrvGames = true;
                    continue;
                }
                else if (GameEntryBelongsInCustomWorkshopsGroup(gd))
                {
                    if (foundCustomWorkshops)
                        continue;

                    foundCustomWorkshops = true;
                    // to make that 1-item subpopup look cool with empty dividing lines above/below it
                    needupperDividingLine = true;
                    needLowerDividingLine = true;
                }
                else if (!string.IsNullOrEmpty(gd.GroupTitle))
                {
                    string groupTitle = gd.GroupTitle;
                    if (encounteredStrGroupTitles == null)
                        encounteredStrGroupTitles = new HashSet<string>();
                    else if (encounteredStrGroupTitles.Contains(groupTitle))
                        continue;

                    encounteredStrGroupTitles.Add(groupTitle);

                    needupperDividingLine = true;
                    needLowerDividingLine = true;
                }
            }

            ++itemCount;
            // An upper separator is counted only when the previous counted item did not already
            // end with one and this is not the first entry; i also counts skipped entries.
            if (needupperDividingLine && !needDividingLine && i > 0)
                ++itemCount;

            if (needLowerDividingLine)
            {
                ++itemCount;
                needDividingLine = true;
            }
            else
                needDividingLine = false;
        }

        // The add-ons header comes last, with a separator before it unless the last item already
        // ended with one; the flag is reset so the trailing adjustment below does not apply.
        if (foundHrvGames)
        {
            if (!needDividingLine) { ++itemCount; }
            ++itemCount;
            needDividingLine = false;
        }

        // A separator wanted below the final item is never written, since separators are only
        // placed in front of a following item, so it is taken back off.
        if (needDividingLine)
            --itemCount;

        return itemCount;
    }
    
    private bool AllStatisticResponsesReturned()
    {
        // Without a connected client, statistics count as not yet available.
        if (SVClient.instance == null || !SVClient.instance.IsConnected())
            return false;

        // Same parameter sets as UpdateSectionItem, so the checks cover the same queries the item
        // fill makes.
        var durStatParams = new StatisticParameter(StatisticType.Duration, StatisticMethod.Total);
        var avgHRVStatParams = new StatisticParameter(StatisticType.PercentToTargetAverage, StatisticMethod.AverageWeightedByDuration);
        var last3avgHRVStatParams = new StatisticParameter(StatisticType.PercentToTargetAverage, StatisticMethod.AverageWeightedByDuration,
            StatisticOrderModifier.Last, 3);
        // Same values as the last-3 parameters above, used for the combined query at the end of
        // each section.
        var last3avgHRVComplexStatParams = new StatisticParameter(StatisticType.PercentToTargetAverage, StatisticMethod.AverageWeightedByDuration,
            StatisticOrderModifier.Last, 3);

        RequestResult<TeldeTix.SessionStatistics.Statistic> statRes;

        // checking if training categories/items whose items are displayed in Techniques are fully loaded

        var partiallyIncludedCategories = new List<ITrainingCategory>();
        var fullyIncludedCategories = new List<ITrainingCategoryItem>();

        // Techniques entries include sessions with null feedback, matching the Techniques case in
        // UpdateSectionItem; Alive and Games entries below do not.
        var mmGames = GameEntries.GetBySection(SectionEnum.Techniques);
        if (mmGames != null)
        {
            for (int i = 0; i < mmGames.Count; ++i)
            {
                if (!mmGames[i].UsesStatistics)
                    continue;

                TrainingCategoryFilter tcFilteringParams = mmGames[i].TrainingCategoryFilter;
                var trnCatFilteringParams = new TrainingCategoryFilteringParameters
                {
                    SessionFeedback = this.StatisticsFeedback,
                    TrainingCategoryFilter = tcFilteringParams,
                    IncludeSessionsWithNullFeedback = true
                };

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, avgHRVStatParams);
                // Returns at the first incomplete result, so true needs every query of all three
                // sections to be complete.
                if (!statRes.IsComplete)
                    return false;

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, durStatParams);
                if (!statRes.IsComplete)
                    return false;

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, last3avgHRVStatParams);
                if (!statRes.IsComplete)
                    return false;

                // A filter naming a specific item adds that item to the combined query; a partial
                // filter adds its whole category.
                if (tcFilteringParams.IsFull)
                    fullyIncludedCategories.Add(tcFilteringParams.TrainingCategoryItem);
                else if (tcFilteringParams.IsPartial)
                    partiallyIncludedCategories.Add(tcFilteringParams.TrainingCategory);
            }

            // grouped into a single request to the server so not testing the avgHRVStatParams response
            statRes = SVClient.instance.GetStatistic(
                new TrainingCategoryComplexFilteringParameters
                {
                    SessionFeedback = this.StatisticsFeedback,
                    TrainingCategories = partiallyIncludedCategories,
                    TrainingCategoryItems = fullyIncludedCategories,
                    IncludeSessionsWithNullFeedback = true
                }, last3avgHRVComplexStatParams);
            if (!statRes.IsComplete)
                return false;
        }

        // checking game controls

        mmGames = GameEntries.GetBySection(SectionEnum.Alive);
        if (mmGames != null)
        {
            // The two lists are shared by all sections, so they are emptied before the Alive
            // entries are collected, and again before the Games entries.
            partiallyIncludedCategories.Clear();
            fullyIncludedCategories.Clear();

            for (int i = 0; i < mmGames.Count; ++i)
            {
                if (!mmGames[i].UsesStatistics)
                    continue;

                TrainingCategoryFilter tcFilteringParams = mmGames[i].TrainingCategoryFilter;
                var trnCatFilteringParams = new TrainingCategoryFilteringParameters
                {
                    SessionFeedback = this.StatisticsFeedback,
                    TrainingCategoryFilter = tcFilteringParams
                };

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, avgHRVStatParams);
                if (!statRes.IsComplete)
                    return false;

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, durStatParams);
                if (!statRes.IsComplete)
                    return false;

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, last3avgHRVStatParams);
                if (!statRes.IsComplete)
                    return false;

                if (tcFilteringParams.IsFull)
                    fullyIncludedCategories.Add(tcFilteringParams.TrainingCategoryItem);
                else if (tcFilteringParams.IsPartial)
                    partiallyIncludedCategories.Add(tcFilteringParams.TrainingCategory);
            }

            statRes = SVClient.instance.GetStatistic(
                new TrainingCategoryComplexFilteringParameters
                {
                    SessionFeedback = this.StatisticsFeedback,
                    TrainingCategories = partiallyIncludedCategories,
                    TrainingCategoryItems = fullyIncludedCategories
                }, last3avgHRVComplexStatParams);
            if (!statRes.IsComplete)
                return false;
        }

        // checking minigames

        mmGames = GameEntries.GetBySection(SectionEnum.Games);
        if (mmGames != null)
        {
            partiallyIncludedCategories.Clear();
            fullyIncludedCategories.Clear();

            for (int i = 0; i < mmGames.Count; ++i)
            {
                if (!mmGames[i].UsesStatistics)
                    continue;

                TrainingCategoryFilter tcFilteringParams = mmGames[i].TrainingCategoryFilter;
                var trnCatFilteringParams = new TrainingCategoryFilteringParameters
                {
                    SessionFeedback = this.StatisticsFeedback,
                    TrainingCategoryFilter = tcFilteringParams
                };

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, avgHRVStatParams);
                if (!statRes.IsComplete)
                    return false;

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, durStatParams);
                if (!statRes.IsComplete)
                    return false;

                statRes = SVClient.instance.GetStatistic(trnCatFilteringParams, last3avgHRVStatParams);
                if (!statRes.IsComplete)
                    return false;

                if (tcFilteringParams.IsFull)
                    fullyIncludedCategories.Add(tcFilteringParams.TrainingCategoryItem);
                else if (tcFilteringParams.IsPartial)
                    partiallyIncludedCategories.Add(tcFilteringParams.TrainingCategory);
            }

            statRes = SVClient.instance.GetStatistic(
                new TrainingCategoryComplexFilteringParameters
                {
                    SessionFeedback = this.StatisticsFeedback,
                    TrainingCategories = partiallyIncludedCategories,
                    TrainingCategoryItems = fullyIncludedCategories
                }, last3avgHRVComplexStatParams);
            if (!statRes.IsComplete)
                return false;
        }

        // Reached only when every section either had no entry list or had all its queries
        // complete.
        return true;
    }

    private static string GetRoundedTime(float seconds)
    {
        // Seconds are rounded once to pick the unit, then the raw value is rounded again in that
        // unit. Examples: 45.4 gives 45 seconds; 59.6 rounds to 60 and so gives 1 minute; 200
        // gives 3.33 and 3 minutes; 3599 gives 59.98 and 60 minutes; 7000 gives 1.94 and 2 hours.
        var rounded = Mathf.RoundToInt(seconds);
        if (rounded >= 0 && rounded < 60)
            return string.Format("{0} seconds", rounded);
        else if (rounded >= 60 && rounded < 3600)
        {
            rounded = Mathf.RoundToInt(seconds / 60f);
            switch (rounded)
            {
                case 1:
                    return "1 minute";
                default:
                    return string.Format("{0} minutes", rounded);
            }
        }
        else if (rounded >= 3600)
        {
            rounded = Mathf.RoundToInt(seconds / 3600f);
            switch (rounded)
            {
                case 1:
                    return "1 hour";
                default:
                    return string.Format("{0} hours", rounded);
            }
        }

        // Only a negative rounded value gets here, giving an empty string.
        return string.Empty;
    }

    private static string GetPercent(float value)
    {
        // Clamps to 0..1 before scaling, so 0.456 gives 46%, 1.3 gives 100% and any negative value
        // 0%.
        return string.Format("{0}%", Mathf.RoundToInt(Mathf.Clamp01(value) * 100f));
    }
}
