/*
 * Builds the main menu's per-section statistics text, lays out, draws and hit-tests nested popup
 * menus, and picks which modal dialog to show. Each frame, PrerenderPopup settles which popups
 * stay open and which item is highlighted, then RenderPopup draws them recursively and returns the
 * clicked game entry. RenderStatsRollover draws the hover history box from text that
 * FillinSectionStatisticsFields writes into the section array. CheckCurrentDialogWindow keeps at
 * most one dialog in currentDialogWindow, chosen by a fixed priority from dialogWindowsToShow and
 * the client's pending requests. OnMessageBoxAction and OnPromptDialogWindowAction clear that
 * field when a button is pressed, which lets the next dialog be chosen. The drawing code changes
 * shared GUIStyle fields for one draw call and then puts them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.UnityEngine;
using PlayerPrefs = UnityEngine.PlayerPrefs;
using Color     = UnityEngine.Color;
using Event     = UnityEngine.Event;
using EventType = UnityEngine.EventType;
using GUIStyle  = TeldeTix.UnityEngine.GUIStyle;

using SessionStatistics = TeldeTix.SessionStatistics;

public partial class MMPageMainMenu : MMPageBase
{
	/// <summary>
	/// Input counts as locked when the base page locks it or when the top-level popup of any
	/// section is open. A null section array means no popup can be open, so only the base decides.
	/// </summary>
	public override bool UserInputLocked {
        get {
            if (base.UserInputLocked)
                return true;

            if (section == null)
                return false;

            for (int i = 0; i < section.Length; i++)
                if (section[i].popup.visible)
                    return true;

            return false;
        }
    }

    /// <summary>
    /// Fills the hrvText, hrvLast3Text and usageText fields of one section from client statistics.
    /// Each distinct training-category filter of the section's statistics-using entries is queried
    /// for total duration and for duration-weighted average percent to target. The score is summed
    /// as percent times duration and then divided by the summed duration. For example, 100 s at 50%
    /// and 300 s at 90% give (5000 + 27000) / 400 = 80%. One more combined query over all collected
    /// categories and items gives the last-three-sessions score.
    /// </summary>
    private void FillinSectionStatisticsFields(SectionEnum sectionEnum)
    {
        var feedbackInfo        = SVClient.instance.FindFeedbackClass(StatisticsFeedback);
        var statDurationTotal   = new SessionStatistics.StatisticParameter(
            SessionStatistics.StatisticType.Duration,
            SessionStatistics.StatisticMethod.Total);
        var statPercentAvgWgth  = new SessionStatistics.StatisticParameter(
            SessionStatistics.StatisticType.PercentToTargetAverage,
            SessionStatistics.StatisticMethod.AverageWeightedByDuration);
        // Same type and method as the previous parameter, but with the Last order modifier and a
        // count of 3, which limits it to the newest three sessions.
        var statPercentAvgWgthL3 = new SessionStatistics.StatisticParameter(
            SessionStatistics.StatisticType.PercentToTargetAverage,
            SessionStatistics.StatisticMethod.AverageWeightedByDuration,
            SessionStatistics.StatisticOrderModifier.Last,
            3);
        RequestResult<SessionStatistics.Statistic> rr;
        SessionStatistics.Statistic statResult;
        var gameEntries         = GameEntries.GetBySection(sectionEnum);
        float durationTotal     = 0;
        float score             = 0;
        float scoreL3           = 0;
        int sampleCountTotal    = 0;
        bool retryNeeded        = false;

        // With no entries for the section, every total stays zero and the fields below still get
        // written, with zeros.
        if (gameEntries != null) {
            var partials        = new List<ITrainingCategory>();
            var fulls           = new List<ITrainingCategoryItem>();
            var TrainingCategoryFilters = new HashSet<TrainingCategoryFilter>();

            for (int i = 0; i < gameEntries.Count; i++) {
                if (gameEntries[i].UsesStatistics) {
                    var trainingCategoryFilter = gameEntries[i].TrainingCategoryFilter;
                    // HashSet.Add returns false for a filter already seen, so entries that share a
                    // filter are queried and counted once, not once per entry.
                    if (TrainingCategoryFilters.Add(trainingCategoryFilter)) {
                        // Sessions with null feedback are included only for the Techniques
                        // section. The combined query below follows the same rule.
                        var filteringParameters = new SessionStatistics.TrainingCategoryFilteringParameters(){
                            SessionFeedback = StatisticsFeedback,
                            TrainingCategoryFilter = trainingCategoryFilter,
                            IncludeSessionsWithNullFeedback =
                                sectionEnum == SectionEnum.Techniques};

                        rr = SVClient.instance.GetStatistic(filteringParameters, statDurationTotal);
                        // A request that isn't complete stops the whole loop. The combined query
                        // below still runs, but the retry flag set here zeroes all results
                        // afterwards.
                        if (!rr.IsComplete) {
                            retryNeeded = true;
                            break;
                        }
                        statResult = (SessionStatistics.Statistic)rr;
                        // This filter's duration is kept in value because the average percent
                        // fetched next is weighted by it.
                        float value = statResult.Data.Value;
                        durationTotal += value;
                        sampleCountTotal += statResult.Data.SampleCount;

                        rr = SVClient.instance.GetStatistic(filteringParameters, statPercentAvgWgth);
                        if (!rr.IsComplete) {
                            retryNeeded = true;
                            break;
                        }
                        statResult = (SessionStatistics.Statistic)rr;
                        score += statResult.Data.Value * value;

                        // Full filters add a category item and partial filters add a whole
                        // category to the combined last-three query. A filter that is neither
                        // still counts towards the totals but is left out of that query.
                        if (trainingCategoryFilter.IsFull)
                            fulls.Add(trainingCategoryFilter.TrainingCategoryItem);
                        else if (trainingCategoryFilter.IsPartial)
                            partials.Add(trainingCategoryFilter.TrainingCategory);
                    }
                }
            }

            var complexFilteringParameters = new SessionStatistics.TrainingCategoryComplexFilteringParameters(){
                SessionFeedback = StatisticsFeedback,
                TrainingCategories = partials,
                TrainingCategoryItems = fulls,
                IncludeSessionsWithNullFeedback =
                    sectionEnum == SectionEnum.Techniques
            };

            rr = SVClient.instance.GetStatistic(complexFilteringParameters, statPercentAvgWgthL3);
            if (!rr.IsComplete)
                retryNeeded = true;
            else {
                statResult = (SessionStatistics.Statistic)rr;
                scoreL3 = statResult.Data.Value;
            }
        }

        // After any incomplete request, all four figures are reset. The section then shows zeros
        // rather than a mix of fetched and missing figures.
        if (retryNeeded) {
            durationTotal    = 0;
            score            = 0;
            sampleCountTotal = 0;
            scoreL3          = 0;
        }

        // Turns the sum of percent times duration into a weighted average. With zero total
        // duration every weighted term was zero too, so skipping the division leaves the score at
        // 0 and avoids dividing by zero.
        if (durationTotal > 0)
            score /= durationTotal;

        section[(int)sectionEnum].hrvText = string.Format(
            "{0} {1}",
            GetPercent(score),
            feedbackInfo.ShortCharacteristic);

        // One sample gets the singular wording. Otherwise the count is capped at 3: 7 samples read
        // "last 3 sessions", 2 read "last 2 sessions" and 0 reads "last 0 sessions".
        if (sampleCountTotal == 1)
            section[(int)sectionEnum].hrvLast3Text = string.Format(
                "{0} last 1 session",
                GetPercent(scoreL3));
        else
            section[(int)sectionEnum].hrvLast3Text = string.Format(
                "{0} last {1} sessions",
                GetPercent(scoreL3),
                System.Math.Min(sampleCountTotal, 3));

        section[(int)sectionEnum].usageText = string.Format(
            "used {0} times for {1}",
            sampleCountTotal,
            GetRoundedTime(durationTotal));
    }

    /// <summary>
    /// Exact, case-sensitive comparison: only the string "HRV" allows suggestions, and any other
    /// value, including null, returns false.
    /// </summary>
    private static bool FeedbackAllowsSuggestions(string feedback)
    {
        if (feedback == "HRV")
            return true;
        return false;
    }

    /// <summary>
    /// Draws the history box for the item under the mouse, and only while the mouse is inside this
    /// popup's item area. Disabled items that have usage text get a box with just the usage line.
    /// Visible Active or SlightlyDisabled items get the percent line, the last-three line and the
    /// usage line.
    /// </summary>
    private void RenderStatsRollover(ref PopupMenu popup)
    {
        if (!Calc.MouseInRect(popup.itemsRect))
            return;

        for (int i = 0; i < popup.items.Length; i++) {
            // Unlike the branch below, this one does not check the item's visible flag. A disabled
            // item with usage text only needs the mouse over its rect.
            if (popup.items[i].style == MMPageMainMenu.ItemStyle.Disabled &&
                !string.IsNullOrEmpty(popup.items[i].usageText) )
            {
                if (Calc.MouseInRect(popup.items[i].rect)) {
                    // The history rects are computed on demand for the hovered item only, before
                    // any of them is read below.
                    CalculateItemHistoryRects(ref popup, i);

                    Matrix4x4? backupMatrix = null;
                    float? xScale = null;
                    float? yScale = null;

                    // The background texture is mirrored horizontally when the popup opens
                    // leftwards or the box sits left of the item. It is mirrored vertically when
                    // the box's top is at least 1 pixel above the item top minus the background
                    // offset, so the box flips to the side where it was placed.
                    if (popup.rightLeftOriented || popup.items[i].historyRect.x < popup.items[i].rect.x)
                        xScale = -1;

                    if (popup.items[i].rect.y - itemsHistoryBackgroundOffsetY - popup.items[i].historyRect.y >= 1)
                        yScale = -1;

                    // ScaleAroundPivot with -1 around the box centre mirrors it in place. The
                    // matrix is saved first and restored right after the texture, so the labels
                    // are drawn unmirrored.
                    if (xScale.HasValue || yScale.HasValue) {
                        backupMatrix = GUI.matrix;
                        GUIUtility.ScaleAroundPivot(new Vector2(xScale.HasValue?xScale.Value:1, yScale.HasValue?yScale.Value:1), popup.items[i].historyRect.center);
                    }

                    GUI.DrawTexture(popup.items[i].historyRect, itemsHistoryBackground);

                    if (backupMatrix.HasValue)
                        GUI.matrix = backupMatrix.Value;

                    // The usage style borrows the percent style's font for this label only, and
                    // the old font is put back afterwards. wordWrap is set in both branches
                    // because they share the style and want opposite values.
                    var oldFont = sectionItemsHistoryUsageStyle.font;
                    sectionItemsHistoryUsageStyle.font = sectionItemsHistoryHRVStyle.font;
                    sectionItemsHistoryUsageStyle.wordWrap = true;
                    GUI.Label(popup.items[i].usageRect, popup.items[i].usageText, sectionItemsHistoryUsageStyle.Internal);
                    sectionItemsHistoryUsageStyle.font = oldFont;
                }
            } else if (popup.items[i].style == MMPageMainMenu.ItemStyle.Active ||
                       popup.items[i].style == MMPageMainMenu.ItemStyle.SlightlyDisabled)
            {
                if (popup.items[i].visible &&
                    Calc.MouseInRect(popup.items[i].rect))
                {
                    CalculateItemHistoryRects(ref popup, i);
                    // Items whose average text is empty draw no box, even though their rects were
                    // computed above.
                    if (popup.items[i].stat.avgHRVAverage != "") {
                        Matrix4x4? backupMatrix = null;
                        float? xScale = null;
                        float? yScale = null;

                        if (popup.rightLeftOriented || popup.items[i].historyRect.x < popup.items[i].rect.x)
                            xScale = -1;

                        if (popup.items[i].rect.y - itemsHistoryBackgroundOffsetY - popup.items[i].historyRect.y >= 1)
                            yScale = -1;

                        if (xScale.HasValue || yScale.HasValue) {
                            backupMatrix = GUI.matrix;
                            GUIUtility.ScaleAroundPivot(new Vector2(xScale.HasValue?xScale.Value:1, yScale.HasValue?yScale.Value:1), popup.items[i].historyRect.center);
                        }

                        GUI.DrawTexture(popup.items[i].historyRect, itemsHistoryBackground);

                        if (backupMatrix.HasValue)
                            GUI.matrix = backupMatrix.Value;

                        GUI.Label(popup.items[i].hrvRect, popup.items[i].hrvText, sectionItemsHistoryHRVStyle.Internal);
                        GUI.Label(popup.items[i].hrvLast3TextRect, popup.items[i].hrvLast3Text, sectionItemsHistoryHRVLast3Style.Internal);

                        // The usage line stays on one line here; the disabled branch turns
                        // wrapping on for the same style.
                        sectionItemsHistoryUsageStyle.wordWrap = false;
                        GUI.Label(popup.items[i].usageRect, popup.items[i].usageText, sectionItemsHistoryUsageStyle.Internal);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sizes and places the submenu of every visible item that has child items, then recurses into
    /// it. The width is the larger of the background width and the widest visible child's text plus
    /// postfix plus 4, plus room for the history box. The submenu opens to the right, overlapping
    /// its parent by 4 pixels, and flips to the left when it would run past the screen edge.
    /// </summary>
    private void LayoutSubpopups(ref PopupMenu popup)
    {
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible && popup.items[i].popup.items != null) {
                float itemsWidth = itemsBackgroundSize.x;

                for (int j = 0; j < popup.items[i].popup.items.Length; j++) {
                    if (popup.items[i].popup.items[j].visible &&
                        !popup.items[i].popup.items[j].isSeparator)
                    {
                        float itemWidth = sectionItemsStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].text)).x;
                        if (!string.IsNullOrEmpty(popup.items[i].popup.items[j].postfix))
                            itemWidth += sectionItemPostfixStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].postfix)).x;
                        itemsWidth = Mathf.Max(itemsWidth, itemWidth+4);
                    }
                }

                // make room for the history popup
                itemsWidth += itemsHistoryBackgroundOffsetX;

                Rect popupRect = popup.itemsRect;
                // Example: a parent at x 300 with width 200 puts the child at x 496. With
                // itemsWidth 300 and a 700-pixel-wide screen, 796 > 700, so x becomes 496 - 196 =
                // 300 and then 300 - 296 = 4, left of the parent.
                popupRect.x += popupRect.width - 4;

                // Reset on every layout, so a submenu that fits again opens rightwards. The flag
                // also drives right alignment in RenderPopup and mirroring in RenderStatsRollover.
                popup.items[i].popup.rightLeftOriented = false;
                if (popupRect.x + itemsWidth > Screen.width) {
                    popupRect.x -= popupRect.width - 4;
                    popupRect.x -= itemsWidth - 4;
                    popup.items[i].popup.rightLeftOriented = true;
                }

                popupRect.width  = itemsWidth;
                popupRect.height = 0;

                // The top padding is subtracted here and added back for the first row, so the
                // first child lines up with the hovered parent item.
                popupRect.y = popup.items[i].rect.y - itemsSpacingY;

                Rect rect = popupRect;
                rect.y += itemsSpacingY;

                // Rows stack downwards from that point. A text row is as tall as the taller of its
                // text and postfix, plus the spacing; a separator uses separatorHeight. Hidden
                // children get no rect and take no space.
                for (int j = 0; j < popup.items[i].popup.items.Length; j++) {
                    if (popup.items[i].popup.items[j].visible) {
                        if (!popup.items[i].popup.items[j].isSeparator) {
                            float height = sectionItemsStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].text)).y;
                            if (!string.IsNullOrEmpty(popup.items[i].popup.items[j].postfix))
                                height = Mathf.Max(height, sectionItemPostfixStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].postfix)).y);
                            rect.height = height + itemsSpacingY;
                        } else
                            rect.height = separatorHeight;

                        popup.items[i].popup.items[j].rect = rect;
                        rect.y += rect.height;

                        popupRect.height += rect.height;
                    }
                }
                // Adds the spacing once above and once below the rows.
                popupRect.height += itemsSpacingY*2;

                // A submenu that would pass the screen bottom is moved up so it ends at the bottom
                // edge. The rows are then stacked again from the new top with their heights
                // unchanged.
                if (popupRect.y + popupRect.height > Screen.height) {
                    popupRect.y = Screen.height - popupRect.height;

                    rect = popupRect;
                    rect.y += itemsSpacingY;

                    for (int j = 0; j < popup.items[i].popup.items.Length; j++) {
                        if (popup.items[i].popup.items[j].visible) {
                            popup.items[i].popup.items[j].rect.y = rect.y;
                            rect.y += popup.items[i].popup.items[j].rect.height;
                        }
                    }
                }

                // itemsRect must be stored before recursing, because the nested call places its
                // own submenus from this rect and from the row rects set above.
                popup.items[i].popup.itemsRect = popupRect;
                LayoutSubpopups(ref popup.items[i].popup);
            }
        }
    }

    /// <summary>
    /// Draws a visible popup and, recursively, its submenus, and returns the game entry of the
    /// first clicked item, or null. A click counts only on an Active or SlightlyDisabled item.
    /// Unless remainsVisibleOnItemClick is set, a popup that reports a click, including one from a
    /// submenu, hides itself; each nested level does the same.
    /// </summary>
    private IGameEntry RenderPopup(ref PopupMenu popup, bool remainsVisibleOnItemClick) {
        if (!popup.visible)
            return null;

        if (popup.items == null)
            return null;

        IGameEntry clickedItem = null;

        GUI.DrawTexture(popup.itemsRect, itemsBackground);

        Rect rect;

        // items.Length stands for "no hovered item", since no real index can equal it.
        // PrerenderPopup uses the same value for highlightedItemIndex.
        int hoverIndex = popup.items.Length;
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible) {
                rect = popup.items[i].rect;
                if (!popup.items[i].isSeparator) {
                    GUIStyle style = GetItemStyle(popup.items[i].style);

                    // The style's values are recorded before the highlight and alignment changes
                    // below. They are restored after this one button, so later items drawn with
                    // the same style see the original values.
                    var textColor = style.normal.textColor;
                    Texture2D bgTexture = style.normal.background;
                    TextAnchor textAnchor = style.alignment;
                    UnityEngine.Color bgColor = GUI.backgroundColor;
                    int paddingRight = style.padding.right;
                    int paddingLeft = style.padding.left;

                    // The item whose submenu is open is drawn with the style's hover colours and
                    // background and a grey tint, so it stays marked while the mouse is over the
                    // submenu.
                    if (popup.highlightedItemIndex == i) {
                        GUI.backgroundColor = new Color(0.8f, 0.8f, 0.8f, 1);
                        style.normal.textColor = style.hover.textColor;
                        style.normal.background = style.hover.background;
                    }

                    // Right-to-left rows are right-aligned with 8 pixels of right padding; other
                    // rows get 8 pixels of left padding instead.
                    if (popup.rightLeftOriented || popup.items[i].rtl) {
                        style.alignment = TextAnchor.MiddleRight;
                        style.padding.right = 8;
                    }
                    else {
                        style.padding.left = 8;
                    }

                    var click = GUI.Button(rect, popup.items[i].text, style.Internal);

                    if (popup.highlightedItemIndex == i) {
                        style.normal.textColor = textColor;
                        style.normal.background = bgTexture;
                        GUI.backgroundColor = bgColor;
                    }

                    // The postfix is drawn twice: in grey shifted by one pixel as a shadow, then
                    // in black on top. In a right-to-left row it is left-aligned, and a rect
                    // starting off-screen is clipped: x -20 with width 200 becomes x 0 with width
                    // 180.
                    if (!string.IsNullOrEmpty(popup.items[i].postfix)) {
                        TextAnchor oldTextAnchor = sectionItemPostfixStyle.alignment;

                        Rect textRect = rect;
                        if (popup.rightLeftOriented || popup.items[i].rtl) {
                            sectionItemPostfixStyle.alignment = TextAnchor.MiddleLeft;
                            if (textRect.x < 0) {
                                textRect.width -= -textRect.x;
                                textRect.x = 0;
                            }
                        }

                        sectionItemPostfixStyle.contentOffset = new Vector2(1, 1);

                        sectionItemPostfixStyle.normal.textColor = Color.gray;
                        GUI.Label(textRect, popup.items[i].postfix, sectionItemPostfixStyle.Internal);

                        sectionItemPostfixStyle.contentOffset = Vector2.zero;

                        sectionItemPostfixStyle.normal.textColor = Color.black;
                        GUI.Label(textRect, popup.items[i].postfix, sectionItemPostfixStyle.Internal);

                        sectionItemPostfixStyle.alignment = oldTextAnchor;
                    }

                    if (popup.rightLeftOriented || popup.items[i].rtl) {
                        style.alignment = textAnchor;
                        style.padding.right = paddingRight;
                    }
                    else {
                        style.padding.left = paddingLeft;
                    }

                    // Hovering a parent item forces its submenu open and draws it straight away. A
                    // click from the submenu takes priority, because the item's own click below is
                    // used only while clickedItem is still null.
                    if (popup.items[i].popup.items != null && Calc.MouseInRect(rect)) {
                        popup.items[i].popup.visible = true;
                        hoverIndex = i;

                        IGameEntry clickedSubItem = RenderPopup(ref popup.items[i].popup, remainsVisibleOnItemClick);
                        if (clickedItem == null)
                            clickedItem = clickedSubItem;
                    }

                    if ((clickedItem == null) && click &&
                        (popup.items[i].style == MMPageMainMenu.ItemStyle.Active ||
                         popup.items[i].style == MMPageMainMenu.ItemStyle.SlightlyDisabled))
                    {
                        clickedItem = popup.items[i].gameEntry;
                    }
                } else {
                    // A separator is drawn only when a texture exists: shifted by
                    // separatorVOffset, as tall as the texture, and inset 4 pixels on each side.
                    // The local separatorHeight hides the field of the same name, which
                    // LayoutSubpopups uses for row height.
                    if (separatorTexture != null) {
                        float separatorHeight = separatorTexture.height;

                        rect.y += separatorVOffset;
                        rect.height = separatorHeight;
                        rect.x += 4;
                        rect.width -= 8;

                        GUI.DrawTexture(rect, separatorTexture);
                    }
                }
            }
        }
        // Second pass for submenus of items that are not hovered, so a submenu that is already
        // open keeps drawing after the mouse leaves its parent row. The hovered one is skipped
        // because it was drawn in the first pass, and hidden ones return null at once.
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible && (hoverIndex != i) && (popup.items[i].popup.items != null)) {
                IGameEntry clickedSubItem = RenderPopup(ref popup.items[i].popup, remainsVisibleOnItemClick);
                if (clickedItem == null)
                    clickedItem = clickedSubItem;
            }
        }

        // Drawn after all items and submenus, so the history box lies on top of them.
        RenderStatsRollover(ref popup);

        if (!remainsVisibleOnItemClick && (clickedItem != null))
            popup.visible = false;

        return clickedItem;
    }

    /// <summary>
    /// Runs before RenderPopup and decides which popups stay open. Children are processed first, so
    /// highlightedItemIndex ends as the last item whose submenu is still visible, or items.Length
    /// if there is none. A popup with no open submenu closes once the mouse leaves its item area,
    /// unless force is set. force is not passed down, so its submenus can still close.
    /// </summary>
    private void PrerenderPopup(ref PopupMenu popup, bool force = false) {
        if (!popup.visible)
            return;

        if (popup.items == null)
            return;

        popup.highlightedItemIndex = popup.items.Length;
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible && popup.items[i].popup.items != null) {
                PrerenderPopup(ref popup.items[i].popup);
                if (popup.items[i].popup.visible)
                    popup.highlightedItemIndex = i;
            }
        }

        if (!force && (popup.highlightedItemIndex >= popup.items.Length) && !Calc.MouseInRect(popup.itemsRect))
            popup.visible = false;
    }

    /// <summary>
    /// Handles a button press on the dialog currently stored; currentDialogWindow must not be null
    /// here. Clearing that field lets CheckCurrentDialogWindow choose the next dialog.
    /// </summary>
    private void OnMessageBoxAction(global::DialogWindow.ButtonType btn)
    {
        switch(currentDialogWindow.Type) {
        case DialogWindowType.WelcomeToTheMainMenu:
            // "Don't show again" always writes the local preference; the user flag is also written
            // in the home version. Any button removes the dialog from dialogWindowsToShow, so it
            // isn't offered again from that set.
            if (btn == global::DialogWindow.ButtonType.DontShowAgain) {
                if (SVClient.instance.IsHomeVersion)
                    ActiveUser.instance.SetUserFlag("FirstMainMenu", 1);
                PlayerPrefs.SetInt("FirstMainMenu", 1);
            }
            dialogWindowsToShow.Remove(currentDialogWindow.Type);
            currentDialogWindow = null;
            break;
        case DialogWindowType.WelcomeToAlivePioneer:
            // This welcome is marked as seen for the user on any button.
            ActiveUser.instance.SetUserFlag("FirstAlivePioneer", 1);
            dialogWindowsToShow.Remove(currentDialogWindow.Type);
            currentDialogWindow = null;
            break;
        case DialogWindowType.FirstFeedbackChange:
            if (btn == global::DialogWindow.ButtonType.DontShowAgain) {
                if (SVClient.instance.IsHomeVersion)
                    ActiveUser.instance.SetUserFlag("FirstPrimaryFeedbackChange", 1);
                PlayerPrefs.SetInt("FirstPrimaryFeedbackChange", 1);
            }
            dialogWindowsToShow.Remove(currentDialogWindow.Type);
            currentDialogWindow = null;
            break;
        case DialogWindowType.UserProgressNotification:
            currentDialogWindow = null;
            break;
        case DialogWindowType.Suggestion:
            currentDialogWindow = null;
            // Yes or OK sends 1 and No sends 0. Any other button closes the dialog without sending
            // a response.
            if (btn == global::DialogWindow.ButtonType.Yes || btn == global::DialogWindow.ButtonType.OK)
                SVClient.instance.SVSendSuggestionResponse(1);
            else if (btn == global::DialogWindow.ButtonType.No)
                SVClient.instance.SVSendSuggestionResponse(0);
            break;
        case DialogWindowType.LastSessionReviewPrompt:
            currentDialogWindow = null;
            if (btn == global::DialogWindow.ButtonType.Yes)
                Nav.instance.OpenSection(Nav.Section.LastSessionReviewBarGraphs);
            break;
        }
    }
    /// <summary>
    /// Sends the key of the chosen button, taken from the pairs passed as ButtonData, back to the
    /// client. The call is ignored unless a Prompt dialog is current.
    /// </summary>
    private void OnPromptDialogWindowAction(System.Object obj)
    {
        if (currentDialogWindow.Type == DialogWindowType.Prompt) {
            currentDialogWindow = null;
            SVClient.instance.SVSendUserChoice(obj);
        }
    }

    /// <summary>
    /// Chooses and shows at most one dialog, in this priority: the main menu welcome, then the
    /// welcome tied to the pioneer version, then the first feedback change notice. After those come
    /// the client's progress notification, the session review prompt, a suggestion and a user
    /// prompt. While a control panel is visible, the current dialog is hidden and nothing else
    /// happens.
    /// </summary>
    private void CheckCurrentDialogWindow()
    {
        if (currentDialogWindow != null)
        {
            if (ControlPanelsManager.IsPanelVisible())
            {
                currentDialogWindow.Hide();
                return;
            }
            else
            {
                // These four types stay until a button is pressed and block all other dialogs. The
                // other types fall through, so a higher-priority welcome can still replace them.
                currentDialogWindow.Show();
                // any window types below require the continined functionality
                if(currentDialogWindow.Type == DialogWindowType.Suggestion	||
                   currentDialogWindow.Type == DialogWindowType.Prompt	||
                   currentDialogWindow.Type == DialogWindowType.UserProgressNotification ||
                   currentDialogWindow.Type == DialogWindowType.LastSessionReviewPrompt)
                    return;
            }
        }

        // Without a connected client, the run mode is taken as Normal. Review mode suppresses the
        // welcomes, and the client-driven dialogs below need Normal mode.
        SVClient.RunMode runMode = SVClient.RunMode.Normal;
        if (SVClient.instance != null && SVClient.instance.IsConnected())
            runMode = SVClient.instance.GetRunMode();

		if ((currentDialogWindow == null || currentDialogWindow.Type != DialogWindowType.WelcomeToTheMainMenu)
			&& runMode != SVClient.RunMode.Review && dialogWindowsToShow.Contains(DialogWindowType.WelcomeToTheMainMenu))
		{
            // In the home version, the welcome shows unless the user flag is set. Otherwise it
            // shows only when neither the local preference nor the user flag is set. A user flag
            // found in that case is copied into the local preference so later checks find it
            // there.
            bool flag = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstMainMenu", 0) == 0;
            if (flag && ActiveUser.instance.GetUserFlag("FirstMainMenu") > 0) {
                flag = false;
                if (!SVClient.instance.IsHomeVersion)
                    PlayerPrefs.SetInt("FirstMainMenu", 1);
            }
			if (!flag)
				dialogWindowsToShow.Remove(DialogWindowType.WelcomeToTheMainMenu);
			else
			{
				var feedbackInfo = SVClient.instance.FindFeedbackClass(StatisticsFeedback);
				var msg = "The " + Project.Config.Current.DetailedProductName + " Main Menu\n\n" +
						  "There are three main categories of training activity in the " + Project.Config.Current.ProductName + " " +
						  "Main Menu: " + Project.Config.Current.ProductName + " Workshops, " + Project.Config.Current.ProductName + " Environments, and " +
						  Project.Config.Current.ProductName + " Games.\n\n" +
						  "Each has a drop-down menu of fun activities you can use to train yourself in different " +
						  "ways and for different durations of time.\n\n" +
						  Project.Config.Current.ProductName + " Workshops - A set of short workshops in which our Coach works with you to help you learn stress " +
						  "relief and relaxation techniques.\n\n" +
						  Project.Config.Current.ProductName + " Environments - A much more visual, less intellectual approach to learning to relax and smooth your heart rate. " +
						  "Lovely abstracts, images, and geometries respond interactively with your breathing and " + feedbackInfo.Characteristic + " levels.\n\n" +
						  Project.Config.Current.ProductName + " Games - For the competitor, and when you're in the mood for fun, " + Project.Config.Current.ProductName +" offers " +
						  "specially-designed casual games. " + Project.Config.Current.ProductName + " provides two versions " +
						  "of its Dual Drive car-racing game (relax to accelerate!) and a series of mini-games that " +
						  "challenge you to smooth your breathing enough to make flowers bloom, change the seasons, " +
						  "build your dream house, and more.\n\n" +
						  "As we've mentioned, the Coach is always with you.\n\n" +
						  "For more information please read the User Guide.";

				// A lower-priority dialog that is still open is hidden before the welcome replaces
				// it.
				if (currentDialogWindow != null)
					currentDialogWindow.Hide();

				currentDialogWindow = new MessageBoxEx(
					DialogWindowType.WelcomeToTheMainMenu,
					new MessageBoxSetupAttributes() {
						Caption = "Welcome to the Main Menu",
						Text = msg,
						InternalDialogWindowType = global::DialogWindow.Type.ShowAgainButtons,
						Action = OnMessageBoxAction });
				currentDialogWindow.ContentRect = mainContentRect;
			}
		}
		// While the main menu welcome is current, no other dialog is considered.
		if (currentDialogWindow != null && currentDialogWindow.Type == DialogWindowType.WelcomeToTheMainMenu)
			return;

		// This welcome needs an automatic secondary graph screen and the pioneer version, besides
		// the pending entry. It is dropped for good once the user flag is set.
		if ((currentDialogWindow == null || currentDialogWindow.Type != DialogWindowType.WelcomeToAlivePioneer)
			&& runMode != SVClient.RunMode.Review && SVClient.instance.AlwaysOpenSecondaryGraphScreenWithMatchingFeedback
			&& SVClient.instance.IsPioneerVersion && dialogWindowsToShow.Contains(DialogWindowType.WelcomeToAlivePioneer))
		{
			if (ActiveUser.instance.GetUserFlag("FirstAlivePioneer") > 0)
				dialogWindowsToShow.Remove(DialogWindowType.WelcomeToAlivePioneer);
			else
			{
				var msg = "Alive Pioneer recommends you use two monitors, with the secondary graph screen open on one " +
						  "monitor. This will give you more information about the new Pioneer measurements.\n\n" +
						  "Alive will automatically open an appropriate secondary graphing screen each time you begin " +
						  "training unless you turn off this feature by opening the clinical control panel and set " +
						  "\"Secondary Graphing Screen\" to \"Don't Open Automatically\".\n\n" +
						  "If you only have one monitor but want to use the secondary graphing screen you can resize " +
						  "both windows so that the secondary graphing screen is next to the main display, or keep the " +
						  "secondary graphing screen open in the background.\n\n" +
						  "The secondary graphing screen is shown as a green Alive icon in the taskbar.";

				if (currentDialogWindow != null)
					currentDialogWindow.Hide();

				currentDialogWindow = new MessageBox(
					DialogWindowType.WelcomeToAlivePioneer,
					new MessageBoxSetupAttributes() {
						Caption = "Welcome to Alive Pioneer",
						Text = msg,
						InternalDialogWindowType = global::DialogWindow.Type.OK,
						Action = OnMessageBoxAction });
				currentDialogWindow.ContentRect = mainContentRect;
			}
		}

		// Any dialog still current blocks everything below, including the first-feedback notice.
		if (currentDialogWindow != null)
			return;

		if (dialogWindowsToShow.Contains(DialogWindowType.FirstFeedbackChange))
		{
            // Same show-or-skip rule as the main menu welcome above, using the flag for the
            // primary feedback change.
            bool flag = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstPrimaryFeedbackChange", 0) == 0;
            if (flag && ActiveUser.instance.GetUserFlag("FirstPrimaryFeedbackChange") > 0) {
                flag = false;
                if (!SVClient.instance.IsHomeVersion)
                    PlayerPrefs.SetInt("FirstPrimaryFeedbackChange", 1);
            }
			if (!flag)
				dialogWindowsToShow.Remove(DialogWindowType.FirstFeedbackChange);
			else
			{
				var msg = "You have changed Alive's primary feedback.\n\n" +
						  "When first selecting a new feedback all Workshop, Environment and Game scores will show 0.\n\n" +
						  "These scores are per feedback type, so if SCL is selected as the current feedback you will see " +
						  "only time trained with SCL and percent success with SCL.\n\n" +
						  "You will continue to accumulate weekly training time, and points to increase your level, " +
						  "regardless of the feedback selected.";

				currentDialogWindow = new MessageBoxEx(
					DialogWindowType.FirstFeedbackChange,
					new MessageBoxSetupAttributes() {
						Caption = "",
						Text = msg,
						InternalDialogWindowType = global::DialogWindow.Type.ShowAgainButtons,
						Action = OnMessageBoxAction });
				currentDialogWindow.ContentRect = mainContentRect;
				// Returns so the client-driven dialogs below wait until this notice is answered.
				return;
			} 
		}
		// Only one client-driven dialog is created per call, in this else-if order. Each of them
		// then persists, through the early return above, until a button is pressed.
		if (runMode == SVClient.RunMode.Normal && SVClient.instance.IsUserProgressNotificationReceived())
		{
			currentDialogWindow = new MessageBox(
				DialogWindowType.UserProgressNotification,
				new MessageBoxSetupAttributes() {
					Caption = "MainMenu",
					Text = SVClient.instance.GetUserProgressNotificationText(),
					InternalDialogWindowType = global::DialogWindow.Type.OK,
					Action = OnMessageBoxAction });
			currentDialogWindow.ContentRect = mainContentRect;
		}
        else if (runMode == SVClient.RunMode.Normal && CustomWorkshops.NeedShowSessionReviewPrompt())
        {
            currentDialogWindow = new MessageBox(
                DialogWindowType.LastSessionReviewPrompt,
                new MessageBoxSetupAttributes()
                {
                    Caption = "CUSTOM WORKSHOPS",
                    Text = "Would you like to review this session?",
                    InternalDialogWindowType = global::DialogWindow.Type.YesNo,
                    Action = OnMessageBoxAction
                });
            currentDialogWindow.ContentRect = mainContentRect;
        }
		else if (runMode == SVClient.RunMode.Normal && SVClient.instance.IsSuggestionReceived())
		{
			// An OK-type suggestion gets a single OK button and any other type gets Yes and No.
			// This matches the responses that OnMessageBoxAction sends.
			var suggestionType = global::DialogWindow.Type.YesNo;
			if (SVClient.instance.GetSuggestionType() == SVClient.SuggestionType.OK)
				suggestionType = global::DialogWindow.Type.OK;
			currentDialogWindow = new MessageBox(
				DialogWindowType.Suggestion,
				new MessageBoxSetupAttributes() {
						Caption = "COACH SPOT CHECK",
						Text = SVClient.instance.GetSuggestionText(),
						InternalDialogWindowType = suggestionType,
						Action = OnMessageBoxAction });
			currentDialogWindow.ContentRect = mainContentRect;
		}
		else if (runMode == SVClient.RunMode.Normal && SVClient.instance.IsUserPromptRequestReceived())
		{
			IEnumerable<KeyValuePair<System.Object, string>> buttons = SVClient.instance.GetUserPromptOptions();
			currentDialogWindow = new PromptDialogWindow(
				DialogWindowType.Prompt,
				new PromptDialogWindowSetupAttributes() {
						Caption = "COACH SPOT CHECK",
						Text = SVClient.instance.GetUserPromptText(),
						ButtonData = buttons,
						Action = OnPromptDialogWindowAction } );
			currentDialogWindow.ContentRect = mainContentRect;
		}
    }

    /// <summary>
    /// Sensor errors may show only when no pausing status is reported (-1), the status comes from
    /// neither finger nor GP8 sensors, and the status text contains "calibrat". The match is
    /// case-sensitive and covers words such as "calibrate", "calibrating" and "calibration".
    /// </summary>
    public override bool SensorErrorShowingAllowed { get => StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) == -1 && !StatusAlert.IsFromFingerSensors() && !StatusAlert.IsFromGP8Sensors() && StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None).Contains("calibrat"); }

}
