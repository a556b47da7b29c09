/*
 * Builds the graph training screen's menus and, when a session is being reviewed, links the layout
 * to session playback. Awake keeps one instance, loads the session and the playback data, and
 * removes the real pacer graph when no breathing source exists. The screen selector is built from
 * Submenus and GroupOrdering. PopulateDropdownList places the pages and
 * AddItemToScreenSelectorButton creates each item inactive with a "(checking registration)" title
 * while it requests product status. CheckFeedbackAvailable, UpdateDropdownList and
 * RefreshDropdownList then walk the items and their children. They use each item's NeedsUpdating
 * flag to switch between the checking state and a final title and state taken from the page's
 * ProductStatus.
 */
using TeldeTix.Activation;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Collections;
using TeldeTix.Project;
using TeldeTix.SessionPlayback;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Version = TeldeTix.Project.Version;

// Summary:
//     This script initializes all the default graph training pages.
//     It Creates a structure to list all the pages and their properties and
//     then uses that structure to build up the graph training interface.
public partial class GraphTrainingLayout : MonoBehaviour
{
    // Start doing stuff in the Awake
    private void Awake()
    {
        // A second copy removes only this component, not its GameObject, and returns before any
        // setup, so instance keeps pointing at the first copy.
        if (instance != null)
        {
            Debug.Log("Destroying duplicate GraphTrainingLayout");
            Destroy(this);
            return;
        }
        if (SVClient.instance != null)
        {
            // A playback control exists only while a session is reviewed, so all playback state
            // below is set up only in that case.
            sessionPlaybackControl = SVClient.instance.SessionPlaybackControl;
            if (sessionPlaybackControl != null)
            {
                string sessionPlaybackFileName;

                sessionPlaybackFileName = SVClient.instance.AdvancedGraphingSessionReview.SessionPlaybackDataFileName;
                // The provider reads both the session file and the separate playback data file
                // named by the review settings.
                sessionPlaybackDataProvider = new DefaultSessionPlaybackDataProvider(SVClient.instance.AdvancedGraphingSessionReview.SessionFileName, sessionPlaybackFileName);
                // These handlers are not removed in this code, so the control keeps calling this
                // component for as long as the control lives.
                sessionPlaybackControl.PauseStateChanged += OnSessionPlaybackPauseStateChanged;
                sessionPlaybackControl.PlaybackPositionChanged += OnSessionPlaybackPositionChanged;
                sessionPlaybackControl.PauseRequestCountChanged += OnSessionPlaybackPauseRequestCountChanged;
                sessionPlaybackControl.Closed += OnSessionPlaybackControlClosed;
                if (SVSession.currentSession != null)
                {
                    // The path comparison ignores case, so the already loaded session is reused
                    // only when it is the same file as the reviewed one; otherwise the mismatch is
                    // logged and the file is parsed below.
                    if (string.Compare(SVClient.instance.AdvancedGraphingSessionReview.SessionFileName, SVSession.currentSession.FullPath, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        session = SVSession.currentSession;
                    }
                    else
                    {
                        Debug.LogError("SVClient.instance.AdvancedGraphingSessionReview.SessionFileName is " + SVClient.instance.AdvancedGraphingSessionReview.SessionFileName + " whereas SVSession.currentSession.FullPath is " + SVSession.currentSession.FullPath);
                    }
                }
                // Session is still null here either because there was no current session or
                // because the paths differed.
                if (session == null)
                {
                    session = new SVSession();
                    session.ParseXMLFromFile(SVClient.instance.AdvancedGraphingSessionReview.SessionFileName);
                }
                sessionReviewAverageSmoothnessData = GetSessionReviewAverageSmoothnessData(sessionPlaybackDataProvider);
                // The timestamps are copied into an array here, so later changes to the provider's
                // sequence do not change this snapshot.
                sessionReviewTimeStamps = sessionPlaybackDataProvider.TimeStamps.ToArray();
            }
            else if (SVClient.instance.AdvancedGraphingSessionReview.IsInitializing)
            {
                // Review initialization without a playback control is logged, and the layout falls
                // through to live mode.
                Debug.LogError("SVClient.instance.SessionPlaybackControl is null whereas SVClient.instance.AdvancedGraphingSessionReview.IsInitializing is true");
            }
        }
        // Only live mode, with no playback provider, gets the breath rate switch timer, and it
        // starts paused.
        if (sessionPlaybackDataProvider == null)
        {
            breathRateModeSwitchTimer = new TeldeTix.Diagnostics.StopWatch();
            breathRateModeSwitchTimer.Pause();
        }

        // Check to see if any bottom features that require special device / resources are present
        if (bottomGraphRealPacer != null)
        {
            bool deviceExists = false;

            // We need a Protrain corespirometer to be attached, otherwise, we will not show this treatment,
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                // A connected client with a BR or GP8 device, or with the Respiration feedback
                // class, is enough for live mode.
                if (SVClient.instance.DeviceExists("BR") || SVClient.instance.DeviceExists("GP8") || SVClient.instance.FeedbackClassAvailable("Respiration"))
                {
                    deviceExists = true;
                }
            }


            // In review the device check must already pass and the playback data must also hold a
            // REALBREATHPACER channel; a missing channel removes the pacer even when a device is
            // connected.
            if (deviceExists && sessionPlaybackDataProvider != null)
            {
                deviceExists = (sessionPlaybackDataProvider.GetScalarDataChannel("REALBREATHPACER") != null);
            }

            // If the above checks fail, we should destroy the bottomGraphRealPacer as it won't work without a device,
            if (!deviceExists)
            {
                // The whole pacer GameObject is destroyed and the field is cleared, so later code
                // can test the field for null to see that the feature is absent.
                Destroy(bottomGraphRealPacer.gameObject);
                bottomGraphRealPacer = null;
            }
        }

        // Instance is set only after all setup has finished.
        instance = this;
    }

    /// <summary>
    /// Runs when the review window's playback control closes, which only second screen mode
    /// expects. Each resource is released and its field cleared before the client is shut down, so
    /// nothing holds a released handle.
    /// </summary>
    private void OnSessionPlaybackControlClosed(ISessionPlaybackControl sessionPlaybackControl)
    {
        if (secondScreenMode == false)
        {
            Debug.LogError("Unexpected behaviour!");
            return;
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
        if (sessionPlaybackPauseHandle != null)
        {
            sessionPlaybackPauseHandle.Detach();
            sessionPlaybackPauseHandle = null;
        }
        SVClient.ShutDown();
    }

    private void OnSessionPlaybackPositionChanged(ISessionPlaybackControl playbackControl)
    {
        // Forwards the control's current position to the overload with fixed flag values of true
        // and false.
        OnSessionPlaybackPositionChanged(playbackControl.PlaybackPosition, true, false);
    }

    private void OnSessionPlaybackPauseStateChanged(ISessionPlaybackControl playbackControl)
    {
    }

    /// <summary>
    /// Returns null for PageEmpty, and callers check for null before they collect submenus. When
    /// the page's feedback description cannot be found, the item is added inactive and hidden with
    /// NeedsUpdating cleared, so only CheckFeedbackAvailable can reveal it later. Otherwise the
    /// item starts inactive with a checking title, and product status is requested once when it is
    /// still unknown.
    /// </summary>
    private DropdownList.Item AddItemToScreenSelectorButton(AddItemToDropdownList addItemToDropdownList, PageEnum pe)
    {
        if (pe == PageEnum.PageEmpty)
        {
            return null;
        }
        PageDataEntry pageDataEntry = FindPageDataEntry(pe);
        DropdownListItemData data = new DropdownListItemData()
        {
            NeedsUpdating = true,
            PageId = pe
        };
        string description;

        if (!TryGetFeedbackDescription(pageDataEntry.PageRuntimeType, out description, true))
        {
            data.NeedsUpdating = false;

            DropdownList.Item item = addItemToDropdownList(pageDataEntry.Title, pageDataEntry.Description, data);

            item.Active = false;
            item.Visible = false;

            return item;
        }
        else
        {
            // The page entry's own description wins, and the feedback description is used only
            // when the entry has none.
            DropdownList.Item item = addItemToDropdownList(pageDataEntry.Title + " (checking registration)", pageDataEntry.Description ?? description, data);

            item.Active = false;

            if (pageDataEntry.ProductStatus == null)
            {
                // Silent checking and subscription features only ask for product information,
                // while other features request activation.
                if (isCheckingRegistrationSilently || pageDataEntry.RequiredFeatureIsSubscription)
                {
                    SVClient.instance.RequestProductInformation(pageDataEntry.RequiredFeatureName);
                }
                else
                {
                    SVClient.instance.RequestProductActivation(pageDataEntry.RequiredFeatureName);
                }
            }

            return item;
        }
    }


    /// <summary>
    /// Returns two titles as a pair. In second screen mode with a new graph button, the clinical
    /// version gets a pair such as ("close / options", "close"); every other case returns two equal
    /// strings.
    /// </summary>
    private KeyValuePair<string, string> GetMainMenuButtonTitle()
    {
        // get the proper title for top button.
        string[] buttonTitle = new string[2];
        if (secondScreenMode)
        {
            if (newGraphButton != null)
            {
                buttonTitle[0] = "close";
                buttonTitle[1] = "close";
                if (SVClient.instance != null && SVClient.instance.IsClinicalVersion)
                {
                    buttonTitle[0] = "close / options";
                }
            }
            else
            {
                buttonTitle[0] = "close this window";
                buttonTitle[1] = buttonTitle[0];
            }
        } //close this window
        else
        {
            buttonTitle[0] = (newGraphButton != null) ? "main menu" : "back to main menu";
            buttonTitle[1] = buttonTitle[0];
        }
        return new KeyValuePair<string, string>(buttonTitle[0], buttonTitle[1]);
    }

    /// <summary>
    /// Non-clinical versions, or a missing client, get a button with no items. Clinical versions
    /// get the first item plus one extra item, and the extra item is added only when no session is
    /// being reviewed.
    /// </summary>
    private DropdownListButton CreateMainMenuButton(string buttonTitle, string firstItemTitle)
    {
        DropdownListButton dropdownButton = new DropdownListButton();
        dropdownButton.Title = buttonTitle;
        dropdownButton.Background = PushButton.BackgroundType.Black;
        dropdownButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
        dropdownButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
        dropdownButton.DropdownListScrollable = true;
        if (SVClient.instance != null && SVClient.instance.IsClinicalVersion && secondScreenMode)
        {
            MainMenuItemData data = new MainMenuItemData
            {
                PageId = MainMenuEnum.MainMenu
            };
            dropdownButton.AddItem(firstItemTitle, data);

            // Since we have a static line graph (for now), we should not allow any "Therapy Guidance" on a session review graph - disable this
            if (sessionPlaybackDataProvider == null)
            {
                MainMenuItemData data1 = new MainMenuItemData
                {
                    PageId = MainMenuEnum.SmoothnessDifficultyLevels
                };

                string difficultyItem = Config.Current.SmoothnessWordingCapitalized+" Difficulty: " + ActiveUser.instance.CurrentDifficultyLevel.Name;
                dropdownButton.AddItem(difficultyItem, data1);
            }
        }
        else if (secondScreenMode == false && SVClient.instance != null && SVClient.instance.IsClinicalVersion)
        {
            MainMenuItemData data = new MainMenuItemData
            {
                PageId = MainMenuEnum.MainMenu
            };
            dropdownButton.AddItem(firstItemTitle, data);

            if (sessionPlaybackDataProvider == null)
            {
                MainMenuItemData data2 = new MainMenuItemData
                {
                    PageId = MainMenuEnum.ReviewLastSession
                };
                dropdownButton.AddItem("review last session", data2);
            }
        }
        return dropdownButton;
    }

    /// <summary>
    /// Submenus[PageEnum.None] holds the root pages, and the indexer throws when that key is
    /// missing. The first pass fills the root list and collects the items whose pages have their
    /// own submenu lists.
    /// </summary>
    private DropdownListButton CreateScreenSelectorButton(string buttonTitle, ICollection<PageEnum> ignoredPages = null)
    {
        DropdownListButton dropdownButton = new DropdownListButton();
        dropdownButton.Title = buttonTitle;
        dropdownButton.Background = PushButton.BackgroundType.Black;
        dropdownButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
        dropdownButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
        dropdownButton.DropdownListScrollable = true;

        IEnumerable<PageGroup> groupOrdering = GroupOrdering;
        Dictionary<PageEnum, List<PageEnum>> submenus = Submenus;

        List<PageEnum> rootPages = submenus[PageEnum.None];
        Dictionary<PageEnum, DropdownList.Item> submenuItems = new Dictionary<PageEnum, DropdownList.Item>();

        PopulateDropdownList(dropdownButton.AddItem, dropdownButton.AddSeparatorItem, groupOrdering, rootPages, submenuItems, ignoredPages);

        // Now populate the submenus
        DropdownList.Item submenu = null;
        // Both lambdas capture the submenu variable rather than its value, so assigning it in the
        // loop sends each child item and separator to the current parent.
        AddItemToDropdownList addChildItem = (text, description, data) => dropdownButton.AddSubmenuItem(submenu, text, description, data);
        Action addChildSeparatorItem = () => dropdownButton.AddSubmenuSeparator(submenu);

        foreach (KeyValuePair<PageEnum, DropdownList.Item> submenuItem in submenuItems)
        {
            submenu = submenuItem.Value;
            rootPages = submenus[submenuItem.Key];
            // Null is passed for collectedSubmenus, so submenus go only one level deep.
            PopulateDropdownList(addChildItem, addChildSeparatorItem, groupOrdering, rootPages, null, ignoredPages);
        }
        return dropdownButton;
    }

    /// <summary>
    /// Without a group ordering, pages are added in their given order. With one, Top groups come
    /// first, each between separators, then the remaining pages that no Bottom group lists, then
    /// the Bottom groups between separators. Example: pages [A,B,C], Top [B] and Bottom [C] give
    /// separator, B, separator, A, separator, C, separator. Group pages that are not in pagesToAdd,
    /// and ignored pages, are never added.
    /// </summary>
    private void PopulateDropdownList(AddItemToDropdownList addItem, Action addSeparatorItem, IEnumerable<PageGroup> groupOrdering, IEnumerable<PageEnum> pagesToAdd, IDictionary<PageEnum, DropdownList.Item> collectedSubmenus, ICollection<PageEnum> ignoredPages = null)
    {
        Dictionary<PageEnum, List<PageEnum>> submenus = Submenus;

        if (groupOrdering == null)
        {
            foreach (PageEnum p in pagesToAdd)
            {
                if (ignoredPages == null || !ignoredPages.Contains(p))
                {
                    DropdownList.Item addedListItem = AddItemToScreenSelectorButton(addItem, p);
                    if (addedListItem != null && collectedSubmenus != null && submenus.ContainsKey(p))
                    {
                        collectedSubmenus.Add(p, addedListItem);
                    }
                }
            }
        }
        else
        {
            // Matched pages are removed from this working copy, so a page listed in several groups
            // is added only once, in the first group that matches it.
            List<PageEnum> pagesRemaining = new List<PageEnum>(pagesToAdd);
            foreach (PageGroup grp in groupOrdering)
            {
                if (grp.alignment == PageGroup.Alignment.Top)
                {
                    addSeparatorItem();
                    foreach (PageEnum pg in grp.pages)
                    {
                        if (ignoredPages == null || !ignoredPages.Contains(pg))
                        {
                            // The group's order decides the item order, and each page's position
                            // in pagesToAdd only decides whether it is present.
                            for (int idx = 0; idx < pagesRemaining.Count; idx++)
                            {
                                if (pagesRemaining[idx] == pg)
                                {
                                    DropdownList.Item addedListItem = AddItemToScreenSelectorButton(addItem, pg);
                                    if (addedListItem != null && collectedSubmenus != null && submenus.ContainsKey(pg))
                                    {
                                        collectedSubmenus.Add(pg, addedListItem);
                                    }
                                    pagesRemaining.RemoveAt(idx);
                                    break;
                                }
                            }
                            // Ignored pages are never removed from the list, so this early exit
                            // happens only when every page not ignored has been placed.
                            if (pagesRemaining.Count == 0)
                            { break; }
                        }
                    }
                    addSeparatorItem();
                    if (pagesRemaining.Count == 0)
                    {
                        break;
                    }
                }
            }

            // Pages held back here for a Bottom group stay in the list until the final loop.
            for (int idx = 0; idx < pagesRemaining.Count; idx++)
            {
                if (ignoredPages == null || !ignoredPages.Contains(pagesRemaining[idx]))
                {
                    bool found = false;
                    foreach (PageGroup grp in groupOrdering)
                    {
                        if (grp.alignment == PageGroup.Alignment.Bottom)
                        {
                            found = grp.pages.Contains(pagesRemaining[idx]);
                            if (found)
                            {
                                break;
                            }
                        }
                    }

                    if (!found)
                    {
                        DropdownList.Item addedListItem = AddItemToScreenSelectorButton(addItem, pagesRemaining[idx]);
                        if (addedListItem != null && collectedSubmenus != null && submenus.ContainsKey(pagesRemaining[idx]))
                        {
                            collectedSubmenus.Add(pagesRemaining[idx], addedListItem);
                        }

                        pagesRemaining.RemoveAt(idx);
                        // Moving the index back keeps the loop on the element that shifted into
                        // the removed slot.
                        idx--;
                    }
                }
            }

            foreach (PageGroup grp in groupOrdering)
            {
                if (grp.alignment == PageGroup.Alignment.Bottom)
                {
                    addSeparatorItem();
                    foreach (PageEnum pg in grp.pages)
                    {
                        if (ignoredPages == null || !ignoredPages.Contains(pg))
                        {
                            for (int idx = 0; idx < pagesRemaining.Count; idx++)
                            {
                                if (pagesRemaining[idx] == pg)
                                {
                                    DropdownList.Item addedListItem = AddItemToScreenSelectorButton(addItem, pg);
                                    if (addedListItem != null && collectedSubmenus != null && submenus.ContainsKey(pg))
                                    {
                                        collectedSubmenus.Add(pg, addedListItem);
                                    }

                                    pagesRemaining.RemoveAt(idx);
                                    break;
                                }
                            }
                            if (pagesRemaining.Count == 0)
                            { break; }
                        }
                    }
                    addSeparatorItem();
                    if (pagesRemaining.Count == 0)
                    {
                        // The method returns once every page is placed, which skips any later
                        // Bottom groups and their separators.
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks top-level items and their direct children, matching the one level of nesting that
    /// CreateScreenSelectorButton builds.
    /// </summary>
    private void CheckFeedbackAvailable(DropdownListButton dropdownListButton)
    {
        for (int idx = 0; idx < dropdownListButton.ListItemCount; idx++)
        {
            DropdownList.Item item = dropdownListButton.GetListItemAt(idx);
            CheckFeedbackAvailable(item);
            for (int idx2 = 0; idx2 < item.ChildCount; idx2++)
            {
                DropdownList.Item childItem = item.GetChildAt(idx2);
                CheckFeedbackAvailable(childItem);
            }
        }
    }

    /// <summary>
    /// Only hidden items are reconsidered, such as those added hidden because their feedback
    /// description was missing.
    /// </summary>
    private void CheckFeedbackAvailable(DropdownList.Item item)
    {
        if (item.Visible)
        {
            return;
        }

        DropdownListItemData listItemData = (DropdownListItemData)item.Data;
        PageEnum pageId = listItemData.PageId;
        PageDataEntry pageDataEntry = FindPageDataEntry(pageId);
        string description;

        // A page RefreshDropdownItem hid for its unregistered feature stays hidden (shown again, it was hidden again: a relayout every frame).
        if (pageDataEntry.HidePageIfFeatureNotRegistered && pageDataEntry.ProductStatus != null && pageDataEntry.ProductStatus != ProductStatus.Pending && pageDataEntry.ProductStatus != ProductStatus.Registered && pageDataEntry.ProductStatus != ProductStatus.Trial)
        {
            return;
        }

        if (!TryGetFeedbackDescription(pageDataEntry.PageRuntimeType, out description, true))
        {
            return;
        }

        // The feedback is available (it might still not exist in the session file), so make it visible and ask for registration status
        item.Visible = true;
        item.Text = pageDataEntry.Title + " (checking registration)";
        item.Active = false;
        listItemData.NeedsUpdating = true;

        // A custom entry description set at creation is kept, and only entries without one take
        // the feedback description.
        if (pageDataEntry.Description == null)
        {
            item.Description = description;
        }
    }

    private void RefreshDropdownList(DropdownListButton dropdownListButton)
    {
        for (int idx = 0; idx < dropdownListButton.ListItemCount; idx++)
        {
            DropdownList.Item item = dropdownListButton.GetListItemAt(idx);
            RefreshDropdownItem(item);
            for (int idx2 = 0; idx2 < item.ChildCount; idx2++)
            {
                DropdownList.Item childItem = item.GetChildAt(idx2);
                RefreshDropdownItem(childItem);
            }
        }
    }

    /// <summary>
    /// Acts only on visible items that still need updating and whose status is final, not null or
    /// Pending. Because &amp;&amp; binds tighter than ||, the second branch means Trial, or
    /// UnusedTrial when the page may be shown. Example: UnusedTrial with
    /// HidePageIfFeatureNotRegistered set skips it and is hidden. Any status outside these branches
    /// returns early with NeedsUpdating still set, so a later refresh can try again.
    /// </summary>
    private void RefreshDropdownItem(DropdownList.Item item)
    {
        bool isEasePrototype = (Config.CurrentVersion.Value == Version.Ease);

        if (!item.Visible)
        {
            return;
        }
        DropdownListItemData listItemData = (DropdownListItemData)item.Data;
        if (!listItemData.NeedsUpdating)
        {
            return;
        }
        PageEnum pageId = listItemData.PageId;
        PageDataEntry pageDataEntry = FindPageDataEntry(pageId);
        if (pageDataEntry.ProductStatus == null || pageDataEntry.ProductStatus == ProductStatus.Pending)
        {
            return;
        }
        if (pageDataEntry.ProductStatus == ProductStatus.Registered)
        {
            item.Active = true;
            item.Text = pageDataEntry.Title;
        }
        else if (pageDataEntry.ProductStatus == ProductStatus.Trial || !pageDataEntry.HidePageIfFeatureNotRegistered && (pageDataEntry.ProductStatus == ProductStatus.UnusedTrial))
        {
            item.Active = (pageDataEntry.ProductStatus == ProductStatus.Trial);
            item.Text = pageDataEntry.Title + " (trial)";
        }
        else if (pageDataEntry.HidePageIfFeatureNotRegistered || isEasePrototype)
        {
            // The Ease version hides every page that is not registered or on trial, even when the
            // page itself allows showing.
            item.Visible = false;
        }
        else if ((pageDataEntry.ProductStatus == ProductStatus.NotRegistered))
        {
            item.Active = false;
            item.Text = pageDataEntry.Title + " (register)";
        }
        else
        {
            return;
        }
        // Clearing the flag settles the item until UpdateDropdownItem sets the flag again.
        listItemData.NeedsUpdating = false;
    }

    private void UpdateDropdownList(DropdownListButton dropdownListButton)
    {
        for (int idx = 0; idx < dropdownListButton.ListItemCount; idx++)
        {
            DropdownList.Item item = dropdownListButton.GetListItemAt(idx);
            UpdateDropdownItem(item);

            for (int idx2 = 0; idx2 < item.ChildCount; idx2++)
            {
                DropdownList.Item childItem = item.GetChildAt(idx2);
                UpdateDropdownItem(childItem);
            }
        }
    }

    /// <summary>
    /// Does the opposite of RefreshDropdownItem. A settled visible item whose status has gone back
    /// to null or Pending returns to the checking title, becomes inactive and is marked for refresh
    /// again. Example: a registered page whose status turns Pending shows "(checking registration)"
    /// until RefreshDropdownItem sees a final status.
    /// </summary>
    private void UpdateDropdownItem(DropdownList.Item item)
    {
        if (!item.Visible)
        {
            return;
        }

        DropdownListItemData listItemData = (DropdownListItemData)item.Data;
        if (listItemData.NeedsUpdating)
        {
            return;
        }
        PageEnum pageId = listItemData.PageId;
        PageDataEntry pageDataEntry = FindPageDataEntry(pageId);
        if (pageDataEntry.ProductStatus != null)
        {
            if (pageDataEntry.ProductStatus != ProductStatus.Pending)
            {
                return;
            }
        }
        item.Text = pageDataEntry.Title + " (checking registration)";
        item.Active = false;
        listItemData.NeedsUpdating = true;
    }

    /// <summary>
    /// Static, so the result depends only on the given session. A null or empty PrimaryFeedback
    /// both fall through to the fixed default.
    /// </summary>
    private static string SessionReviewDefaultFeedback(SVSession session)
    {
        if (!String.IsNullOrEmpty(session.PrimaryFeedback)) // consider the primary feedback saved in the session summary file first
        {
            return session.PrimaryFeedback;
        }
        return "HRV"; // return HRV as a final resort.
    }
}
