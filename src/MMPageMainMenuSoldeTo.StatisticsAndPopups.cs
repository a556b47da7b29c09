/*
 * Gathers per-section session statistics from SVClient and turns them into display strings; it
 * also lays out and draws nested popup menus with hover statistics panels, and handles dialog
 * button results. AllStatisticResponsesReturned checks whether the kinds of requests that
 * FillinSectionStatisticsFields reads have completed. Popups go through three recursive passes
 * over PopupMenu structs passed by ref. LayoutSubpopups places nested menus from their parent's
 * rects, PrerenderPopup decides which menus stay open and which item is highlighted, and
 * RenderPopup draws them using those rects and that highlight, then returns the chosen game entry.
 */
using UnityEngine;
public partial class MMPageMainMenuSoldeTo : MMPageBase {
    /// <summary>
    /// Returns true only when every statistic request for the three sections reports complete, and
    /// false at the first one still pending or when no client is connected. Nothing is read from
    /// the results; only IsComplete is checked.
    /// </summary>
    private bool AllStatisticResponsesReturned() {
        if (SVClient.instance == null || !SVClient.instance.IsConnected()) {
            return false;
        }
        TeldeTix.RequestResult<TeldeTix.SessionStatistics.Statistic> result;
        TeldeTix.SessionStatistics.StatisticParameter durationParam = new TeldeTix.SessionStatistics.StatisticParameter(TeldeTix.SessionStatistics.StatisticType.Duration, TeldeTix.SessionStatistics.StatisticMethod.Total);
        TeldeTix.SessionStatistics.StatisticParameter averageParam = new TeldeTix.SessionStatistics.StatisticParameter(TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverage, TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration);
        TeldeTix.SessionStatistics.StatisticParameter last3Param = new TeldeTix.SessionStatistics.StatisticParameter(TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverage, TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration, TeldeTix.SessionStatistics.StatisticOrderModifier.Last, 3);
        // Built with the same arguments as last3Param, but used only for each section's combined
        // request.
        TeldeTix.SessionStatistics.StatisticParameter last3CombinedParam = new TeldeTix.SessionStatistics.StatisticParameter(TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverage, TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration, TeldeTix.SessionStatistics.StatisticOrderModifier.Last, 3);
        // These lists collect the current section's filters for its combined request. They start
        // empty for the first section and are cleared before each later one.
        System.Collections.Generic.List<TeldeTix.ITrainingCategory> categories = new System.Collections.Generic.List<TeldeTix.ITrainingCategory>();
        System.Collections.Generic.List<TeldeTix.ITrainingCategoryItem> categoryItems = new System.Collections.Generic.List<TeldeTix.ITrainingCategoryItem>();
        // The same block repeats for three sections in a fixed order. A null entry list skips both
        // the per-entry requests and the combined request for that section.
        System.Collections.Generic.List<MMPageMainMenuSoldeTo.IGameEntry> entries = MMPageMainMenuSoldeTo.GameEntries.GetBySection(MMPageMainMenuSoldeTo.SectionEnum.RelaxationPractice);
        if (entries != null) {
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].UsesStatistics) {
                    TeldeTix.TrainingCategoryFilter filter = entries[i].TrainingCategoryFilter;
                    TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters parameters = new TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters() {
                        SessionFeedback = StatisticsFeedback,
                        TrainingCategoryFilter = filter
                    };
                    // Three per-entry requests follow, each returning early if pending: the
                    // duration-weighted average percent to target, the total duration, and the
                    // weighted average of the last 3 sessions.
                    result = SVClient.instance.GetStatistic(parameters, averageParam);
                    if (!result.IsComplete) {
                        return false;
                    }
                    result = SVClient.instance.GetStatistic(parameters, durationParam);
                    if (!result.IsComplete) {
                        return false;
                    }
                    result = SVClient.instance.GetStatistic(parameters, last3Param);
                    if (!result.IsComplete) {
                        return false;
                    }
                    // A full filter adds its single item and a partial filter adds its whole
                    // category; a filter that is neither adds nothing to the combined request.
                    if (filter.IsFull) {
                        categoryItems.Add(filter.TrainingCategoryItem);
                    } else if (filter.IsPartial) {
                        categories.Add(filter.TrainingCategory);
                    }
                }
            }
            // One request over every collected category and item gives the section's
            // last-3-sessions figure. It is sent even when no entry uses statistics and both lists
            // are empty.
            result = SVClient.instance.GetStatistic(new TeldeTix.SessionStatistics.TrainingCategoryComplexFilteringParameters() {
                SessionFeedback = StatisticsFeedback,
                TrainingCategories = categories,
                TrainingCategoryItems = categoryItems
            }, last3CombinedParam);
            if (!result.IsComplete) {
                return false;
            }
        }
        entries = MMPageMainMenuSoldeTo.GameEntries.GetBySection(MMPageMainMenuSoldeTo.SectionEnum.AllergyTreatment);
        if (entries != null) {
            // Clearing keeps the previous section's filters out of this section's combined
            // request.
            categories.Clear();
            categoryItems.Clear();
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].UsesStatistics) {
                    TeldeTix.TrainingCategoryFilter filter = entries[i].TrainingCategoryFilter;
                    TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters parameters = new TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters() {
                        SessionFeedback = StatisticsFeedback,
                        TrainingCategoryFilter = filter
                    };
                    result = SVClient.instance.GetStatistic(parameters, averageParam);
                    if (!result.IsComplete) {
                        return false;
                    }
                    result = SVClient.instance.GetStatistic(parameters, durationParam);
                    if (!result.IsComplete) {
                        return false;
                    }
                    result = SVClient.instance.GetStatistic(parameters, last3Param);
                    if (!result.IsComplete) {
                        return false;
                    }
                    if (filter.IsFull) {
                        categoryItems.Add(filter.TrainingCategoryItem);
                    } else if (filter.IsPartial) {
                        categories.Add(filter.TrainingCategory);
                    }
                }
            }
            result = SVClient.instance.GetStatistic(new TeldeTix.SessionStatistics.TrainingCategoryComplexFilteringParameters() {
                SessionFeedback = StatisticsFeedback,
                TrainingCategories = categories,
                TrainingCategoryItems = categoryItems
            }, last3CombinedParam);
            if (!result.IsComplete) {
                return false;
            }
        }
        entries = MMPageMainMenuSoldeTo.GameEntries.GetBySection(MMPageMainMenuSoldeTo.SectionEnum.TrainingGames);
        if (entries != null) {
            categories.Clear();
            categoryItems.Clear();
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].UsesStatistics) {
                    TeldeTix.TrainingCategoryFilter filter = entries[i].TrainingCategoryFilter;
                    TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters parameters = new TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters() {
                        SessionFeedback = StatisticsFeedback,
                        TrainingCategoryFilter = filter
                    };
                    result = SVClient.instance.GetStatistic(parameters, averageParam);
                    if (!result.IsComplete) {
                        return false;
                    }
                    result = SVClient.instance.GetStatistic(parameters, durationParam);
                    if (!result.IsComplete) {
                        return false;
                    }
                    result = SVClient.instance.GetStatistic(parameters, last3Param);
                    if (!result.IsComplete) {
                        return false;
                    }
                    if (filter.IsFull) {
                        categoryItems.Add(filter.TrainingCategoryItem);
                    } else if (filter.IsPartial) {
                        categories.Add(filter.TrainingCategory);
                    }
                }
            }
            result = SVClient.instance.GetStatistic(new TeldeTix.SessionStatistics.TrainingCategoryComplexFilteringParameters() {
                SessionFeedback = StatisticsFeedback,
                TrainingCategories = categories,
                TrainingCategoryItems = categoryItems
            }, last3CombinedParam);
            if (!result.IsComplete) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// The range test uses the seconds rounded to a whole number, but each unit value is rounded
    /// again from the raw seconds. So 3599.6 s rounds to 3600, takes the hour branch and gives "1
    /// hour", while 200 s gives 200/60 = 3.33, shown as "3 minutes". Negative input falls through
    /// to an empty string.
    /// </summary>
    private static string GetRoundedTime(float seconds) {
        int rounded = Mathf.RoundToInt(seconds);
        if (rounded >= 0 && rounded < 60) {
            return string.Format("{0} seconds", rounded);
        } else if (rounded >= 60 && rounded < 3600) {
            rounded = Mathf.RoundToInt(seconds / 60f);
            if (rounded == 1) {
                return "1 minute";
            }
            return string.Format("{0} minutes", rounded);
        } else if (rounded >= 3600) {
            rounded = Mathf.RoundToInt(seconds / 3600f);
            if (rounded == 1) {
                return "1 hour";
            }
            return string.Format("{0} hours", rounded);
        } else {
            return string.Empty;
        }
    }
    /// <summary>
    /// Clamps to 0..1 before scaling, so 0.456 gives "46%", 1.3 gives "100%" and a negative value
    /// gives "0%".
    /// </summary>
    private static string GetPercent(float value) {
        return string.Format("{0}%", Mathf.RoundToInt(Mathf.Clamp01(value) * 100f));
    }
    /// <summary>
    /// Sums total duration and session count over a section's statistic-using entries and combines
    /// their averages weighted by duration. It then fetches one last-3 figure for all of them
    /// together. The hrv, last-3 and usage strings are written into the section's slot, indexed by
    /// the enum value.
    /// </summary>
    private void FillinSectionStatisticsFields(MMPageMainMenuSoldeTo.SectionEnum sectionEnum) {
        // Supplies the short label appended to the percentage. The result is dereferenced without
        // a null check, so a class must exist for StatisticsFeedback.
        TeldeTix.FeedbackClass feedbackClass = SVClient.instance.FindFeedbackClass(StatisticsFeedback);
        TeldeTix.SessionStatistics.StatisticParameter durationParam = new TeldeTix.SessionStatistics.StatisticParameter(TeldeTix.SessionStatistics.StatisticType.Duration, TeldeTix.SessionStatistics.StatisticMethod.Total);
        TeldeTix.SessionStatistics.StatisticParameter averageParam = new TeldeTix.SessionStatistics.StatisticParameter(TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverage, TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration);
        TeldeTix.SessionStatistics.StatisticParameter last3Param = new TeldeTix.SessionStatistics.StatisticParameter(TeldeTix.SessionStatistics.StatisticType.PercentToTargetAverage, TeldeTix.SessionStatistics.StatisticMethod.AverageWeightedByDuration, TeldeTix.SessionStatistics.StatisticOrderModifier.Last, 3);
        TeldeTix.RequestResult<TeldeTix.SessionStatistics.Statistic> result;
        TeldeTix.SessionStatistics.Statistic statistic;
        System.Collections.Generic.List<MMPageMainMenuSoldeTo.IGameEntry> entries = MMPageMainMenuSoldeTo.GameEntries.GetBySection(sectionEnum);
        float totalDuration = 0f;
        float weightedAverage = 0f;
        float last3Average = 0f;
        // Sums the sample counts of the duration statistics, one per distinct filter.
        int sessionCount = 0;
        bool incomplete = false;
        if (entries != null) {
            System.Collections.Generic.List<TeldeTix.ITrainingCategory> categories = new System.Collections.Generic.List<TeldeTix.ITrainingCategory>();
            System.Collections.Generic.List<TeldeTix.ITrainingCategoryItem> categoryItems = new System.Collections.Generic.List<TeldeTix.ITrainingCategoryItem>();
            // Entries that share a filter are counted once: HashSet.Add returns false for a filter
            // already seen, using the filter type's equality.
            System.Collections.Generic.HashSet<TeldeTix.TrainingCategoryFilter> seenFilters = new System.Collections.Generic.HashSet<TeldeTix.TrainingCategoryFilter>();
            for (int index = 0; index < entries.Count; index++) {
                if (entries[index].UsesStatistics) {
                    TeldeTix.TrainingCategoryFilter filter = entries[index].TrainingCategoryFilter;
                    if (seenFilters.Add(filter)) {
                        TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters parameters = new TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters() {
                            SessionFeedback = StatisticsFeedback,
                            TrainingCategoryFilter = filter
                        };
                        result = SVClient.instance.GetStatistic(parameters, durationParam);
                        if (!result.IsComplete) {
                            incomplete = true;
                            // A pending result stops the loop, but the combined request below
                            // still runs. The incomplete flag later zeroes every figure, so
                            // partial sums are never shown.
                            break;
                        }
                        statistic = (TeldeTix.SessionStatistics.Statistic)result;
                        float duration = statistic.Data.Value;
                        totalDuration += duration;
                        sessionCount += statistic.Data.SampleCount;
                        result = SVClient.instance.GetStatistic(parameters, averageParam);
                        if (!result.IsComplete) {
                            incomplete = true;
                            break;
                        }
                        statistic = (TeldeTix.SessionStatistics.Statistic)result;
                        // Accumulates average × duration so that dividing by the total duration
                        // later gives a duration-weighted mean.
                        weightedAverage += statistic.Data.Value * duration;
                        if (filter.IsFull) {
                            categoryItems.Add(filter.TrainingCategoryItem);
                        } else if (filter.IsPartial) {
                            categories.Add(filter.TrainingCategory);
                        }
                    }
                }
            }
            // Covers only the filters gathered before any break.
            result = SVClient.instance.GetStatistic(new TeldeTix.SessionStatistics.TrainingCategoryComplexFilteringParameters() {
                SessionFeedback = StatisticsFeedback,
                TrainingCategories = categories,
                TrainingCategoryItems = categoryItems
            }, last3Param);
            if (!result.IsComplete) {
                incomplete = true;
            } else {
                statistic = (TeldeTix.SessionStatistics.Statistic)result;
                last3Average = statistic.Data.Value;
            }
        }
        // Any pending request makes the section show zeros instead of partial sums.
        if (incomplete) {
            totalDuration = 0f;
            weightedAverage = 0f;
            sessionCount = 0;
            last3Average = 0f;
        }
        // Guards against dividing by zero. With two filters, 600 s averaging 0.5 and 200 s
        // averaging 0.9, the sum 300 + 180 = 480 divided by 800 gives 0.6, shown as "60%".
        if (totalDuration > 0f) {
            weightedAverage /= totalDuration;
        }
        section[(int)sectionEnum].hrvText = string.Format("{0} {1}", GetPercent(weightedAverage), feedbackClass.ShortCharacteristic);
        // One session gets singular wording. Otherwise the count is capped at 3, so 7 sessions
        // read "last 3 sessions" and 0 reads "last 0 sessions".
        if (sessionCount == 1) {
            section[(int)sectionEnum].hrvLast3Text = string.Format("{0} last 1 session", GetPercent(last3Average));
        } else {
            section[(int)sectionEnum].hrvLast3Text = string.Format("{0} last {1} sessions", GetPercent(last3Average), System.Math.Min(sessionCount, 3));
        }
        // For example, 4 sessions totalling 200 s give "used 4 times for 3 minutes".
        section[(int)sectionEnum].usageText = string.Format("used {0} times for {1}", sessionCount, GetRoundedTime(totalDuration));
    }
    /// <summary>
    /// True only for the exact, case-sensitive string "HRV"; null or any other string gives false.
    /// </summary>
    private static bool FeedbackAllowsSuggestions(string feedback) {
        if (feedback == "HRV") {
            return true;
        } else {
            return false;
        }
    }
    /// <summary>
    /// Draws a statistics panel beside the item under the mouse, only while the mouse is inside
    /// this popup's items area. Disabled items with usage text show that text alone. Visible active
    /// or slightly disabled items with HRV history show three labels.
    /// </summary>
    private void RenderStatsRollover(ref MMPageMainMenuSoldeTo.PopupMenu popup) {
        if (!Calc.MouseInRect(popup.itemsRect)) {
            return;
        }
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].style == MMPageMainMenuSoldeTo.ItemStyle.Disabled && !string.IsNullOrEmpty(popup.items[i].usageText)) {
                if (Calc.MouseInRect(popup.items[i].rect)) {
                    // History rects are computed only for the hovered item, right before drawing.
                    CalculateItemHistoryRects(ref popup, i);
                    Matrix4x4? savedMatrix = null;
                    float? scaleX = null;
                    float? scaleY = null;
                    // The background is mirrored horizontally when the popup opens leftward or the
                    // panel sits left of its item. It is mirrored vertically when the panel's top
                    // is at least 1 pixel above the item's top less the background offset.
                    if (popup.rightLeftOriented || popup.items[i].historyRect.x < popup.items[i].rect.x) {
                        scaleX = -1f;
                    }
                    if (popup.items[i].rect.y - itemsHistoryBackgroundOffsetY - popup.items[i].historyRect.y >= 1f) {
                        scaleY = -1f;
                    }
                    // ScaleAroundPivot changes GUI.matrix, scaling about the panel's center so the
                    // mirrored texture keeps the same rect. The saved matrix is restored right
                    // after the draw so the labels are not mirrored.
                    if (scaleX != null || scaleY != null) {
                        savedMatrix = GUI.matrix;
                        GUIUtility.ScaleAroundPivot(new Vector2(scaleX != null ? scaleX.Value : 1f, scaleY != null ? scaleY.Value : 1f), popup.items[i].historyRect.center);
                    }
                    GUI.DrawTexture(popup.items[i].historyRect, itemsHistoryBackground);
                    if (savedMatrix != null) {
                        GUI.matrix = savedMatrix.Value;
                    }
                    // The usage style borrows the HRV style's font for this label only, and the
                    // font is put back afterwards. wordWrap is left on; the other branch sets it
                    // explicitly before its own use.
                    TeldeTix.UnityEngine.Font savedFont = sectionItemsHistoryUsageStyle.font;
                    sectionItemsHistoryUsageStyle.font = sectionItemsHistoryHRVStyle.font;
                    sectionItemsHistoryUsageStyle.wordWrap = true;
                    GUI.Label(popup.items[i].usageRect, popup.items[i].usageText, sectionItemsHistoryUsageStyle.Internal);
                    sectionItemsHistoryUsageStyle.font = savedFont;
                }
            } else if (popup.items[i].style == MMPageMainMenuSoldeTo.ItemStyle.Active || popup.items[i].style == MMPageMainMenuSoldeTo.ItemStyle.SlightlyDisabled) {
                if (popup.items[i].visible && Calc.MouseInRect(popup.items[i].rect)) {
                    CalculateItemHistoryRects(ref popup, i);
                    // Items whose average HRV string is empty get no panel even when hovered.
                    if (popup.items[i].stat.avgHRVAverage != "") {
                        Matrix4x4? savedMatrix = null;
                        float? scaleX = null;
                        float? scaleY = null;
                        if (popup.rightLeftOriented || popup.items[i].historyRect.x < popup.items[i].rect.x) {
                            scaleX = -1f;
                        }
                        if (popup.items[i].rect.y - itemsHistoryBackgroundOffsetY - popup.items[i].historyRect.y >= 1f) {
                            scaleY = -1f;
                        }
                        if (scaleX != null || scaleY != null) {
                            savedMatrix = GUI.matrix;
                            GUIUtility.ScaleAroundPivot(new Vector2(scaleX != null ? scaleX.Value : 1f, scaleY != null ? scaleY.Value : 1f), popup.items[i].historyRect.center);
                        }
                        GUI.DrawTexture(popup.items[i].historyRect, itemsHistoryBackground);
                        if (savedMatrix != null) {
                            GUI.matrix = savedMatrix.Value;
                        }
                        GUI.Label(popup.items[i].hrvRect, popup.items[i].hrvText, sectionItemsHistoryHRVStyle.Internal);
                        GUI.Label(popup.items[i].hrvLast3TextRect, popup.items[i].hrvLast3Text, sectionItemsHistoryHRVLast3Style.Internal);
                        sectionItemsHistoryUsageStyle.wordWrap = false;
                        GUI.Label(popup.items[i].usageRect, popup.items[i].usageText, sectionItemsHistoryUsageStyle.Internal);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Positions each visible item's submenu and then recurses into it, so nested menus cascade
    /// from their parents. The width covers the widest visible entry (text plus postfix plus 4) but
    /// is never less than the background width. It then grows by the history background X offset.
    /// </summary>
    private void LayoutSubpopups(ref MMPageMainMenuSoldeTo.PopupMenu popup) {
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible && popup.items[i].popup.items != null) {
                float width = itemsBackgroundSize.x;
                for (int j = 0; j < popup.items[i].popup.items.Length; j++) {
                    if (popup.items[i].popup.items[j].visible && !popup.items[i].popup.items[j].isSeparator) {
                        float itemWidth = sectionItemsStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].text)).x;
                        if (!string.IsNullOrEmpty(popup.items[i].popup.items[j].postfix)) {
                            itemWidth += sectionItemPostfixStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].postfix)).x;
                        }
                        width = Mathf.Max(width, itemWidth + 4f);
                    }
                }
                width += itemsHistoryBackgroundOffsetX;
                Rect subRect = popup.itemsRect;
                // The submenu opens to the right, overlapping the parent by 4 pixels; if that
                // crosses the screen's right edge, it moves to the left with the same overlap.
                // Example: a parent at x 600 with width 200 puts the submenu at 796. With width
                // 180 on a 900-wide screen, 796 + 180 = 976 is too wide, so x becomes 600 − 180 +
                // 4 = 424.
                subRect.x += subRect.width - 4f;
                popup.items[i].popup.rightLeftOriented = false;
                if (subRect.x + width > Screen.width) {
                    subRect.x -= subRect.width - 4f;
                    subRect.x -= width - 4f;
                    // RenderPopup uses this flag to right-align text, and RenderStatsRollover uses
                    // it to mirror the panel.
                    popup.items[i].popup.rightLeftOriented = true;
                }
                subRect.width = width;
                subRect.height = 0f;
                // Starting one spacing above the parent item puts the first child row level with
                // the item that opened it.
                subRect.y = popup.items[i].rect.y - itemsSpacingY;
                Rect itemRect = subRect;
                itemRect.y += itemsSpacingY;
                // Rows stack downward and separators get a fixed height. Hidden items take no
                // space and keep their old rect.
                for (int j = 0; j < popup.items[i].popup.items.Length; j++) {
                    if (popup.items[i].popup.items[j].visible) {
                        if (!popup.items[i].popup.items[j].isSeparator) {
                            float itemHeight = sectionItemsStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].text)).y;
                            if (!string.IsNullOrEmpty(popup.items[i].popup.items[j].postfix)) {
                                itemHeight = Mathf.Max(itemHeight, sectionItemPostfixStyle.CalcSize(new GUIContent(popup.items[i].popup.items[j].postfix)).y);
                            }
                            itemRect.height = itemHeight + itemsSpacingY;
                        } else {
                            itemRect.height = separatorHeight;
                        }
                        popup.items[i].popup.items[j].rect = itemRect;
                        itemRect.y += itemRect.height;
                        subRect.height += itemRect.height;
                    }
                }
                // Adds one spacing above and one below the rows.
                subRect.height += itemsSpacingY * 2f;
                // A menu that would run past the screen's bottom is shifted up to end at the
                // bottom edge. Only the y of each visible row is recomputed; row heights stay as
                // they are.
                if (subRect.y + subRect.height > Screen.height) {
                    subRect.y = Screen.height - subRect.height;
                    itemRect = subRect;
                    itemRect.y += itemsSpacingY;
                    for (int j = 0; j < popup.items[i].popup.items.Length; j++) {
                        if (popup.items[i].popup.items[j].visible) {
                            popup.items[i].popup.items[j].rect.y = itemRect.y;
                            itemRect.y += popup.items[i].popup.items[j].rect.height;
                        }
                    }
                }
                popup.items[i].popup.itemsRect = subRect;
                // The recursion must come after placement, because the child's layout reads this
                // submenu's itemsRect and item rects.
                LayoutSubpopups(ref popup.items[i].popup);
            }
        }
    }
    /// <summary>
    /// Draws a visible popup and its submenus, and returns the game entry of a clicked active or
    /// slightly disabled item, or null. When remainsVisibleOnItemClick is false, a selection hides
    /// this popup. Each level passes the same flag, so a click deep in a submenu hides every menu
    /// on the path to it.
    /// </summary>
    private MMPageMainMenuSoldeTo.IGameEntry RenderPopup(ref MMPageMainMenuSoldeTo.PopupMenu popup, bool remainsVisibleOnItemClick) {
        if (!popup.visible) {
            return null;
        }
        if (popup.items == null) {
            return null;
        }
        MMPageMainMenuSoldeTo.IGameEntry selected = null;
        GUI.DrawTexture(popup.itemsRect, itemsBackground);
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible) {
                Rect itemRect = popup.items[i].rect;
                if (!popup.items[i].isSeparator) {
                    TeldeTix.UnityEngine.GUIStyle style = GetItemStyle(popup.items[i].style);
                    // Style fields are shared, so everything changed for one item is saved here
                    // and restored before the next item.
                    Color savedTextColor = style.normal.textColor;
                    Texture2D savedBackground = style.normal.background;
                    TextAnchor savedAlignment = style.alignment;
                    Color savedBackgroundColor = GUI.backgroundColor;
                    int savedPaddingRight = style.padding.right;
                    int savedPaddingLeft = style.padding.left;
                    // PrerenderPopup sets highlightedItemIndex to the item whose submenu is open.
                    // Its "none" value, the item count, never equals an index.
                    if (popup.highlightedItemIndex == i) {
                        GUI.backgroundColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                        style.normal.textColor = style.hover.textColor;
                        style.normal.background = style.hover.background;
                    }
                    // Right-to-left rows align text right with 8 pixels of right padding; other
                    // rows get 8 pixels of left padding.
                    if (popup.rightLeftOriented || popup.items[i].rtl) {
                        style.alignment = TextAnchor.MiddleRight;
                        style.padding.right = 8;
                    } else {
                        style.padding.left = 8;
                    }
                    bool clicked = GUI.Button(itemRect, popup.items[i].text, style.Internal);
                    // The highlight is undone as soon as the button has been drawn.
                    if (popup.highlightedItemIndex == i) {
                        style.normal.textColor = savedTextColor;
                        style.normal.background = savedBackground;
                        GUI.backgroundColor = savedBackgroundColor;
                    }
                    // The postfix is drawn twice: first gray at a 1-pixel offset as a shadow, then
                    // black on top. Afterwards the offset and color are set to zero and black, not
                    // back to saved values.
                    if (!string.IsNullOrEmpty(popup.items[i].postfix)) {
                        TextAnchor savedPostfixAlignment = sectionItemPostfixStyle.alignment;
                        Rect postfixRect = itemRect;
                        if (popup.rightLeftOriented || popup.items[i].rtl) {
                            sectionItemPostfixStyle.alignment = TextAnchor.MiddleLeft;
                            // In a leftward menu the rect can start left of the screen, so it is
                            // clipped to begin at 0. For example, x −46 with width 150 becomes x 0
                            // with width 104.
                            if (postfixRect.x < 0f) {
                                postfixRect.width -= -postfixRect.x;
                                postfixRect.x = 0f;
                            }
                        }
                        sectionItemPostfixStyle.contentOffset = new Vector2(1f, 1f);
                        sectionItemPostfixStyle.normal.textColor = Color.gray;
                        GUI.Label(postfixRect, popup.items[i].postfix, sectionItemPostfixStyle.Internal);
                        sectionItemPostfixStyle.contentOffset = Vector2.zero;
                        sectionItemPostfixStyle.normal.textColor = Color.black;
                        GUI.Label(postfixRect, popup.items[i].postfix, sectionItemPostfixStyle.Internal);
                        sectionItemPostfixStyle.alignment = savedPostfixAlignment;
                    }
                    if (popup.rightLeftOriented || popup.items[i].rtl) {
                        style.alignment = savedAlignment;
                        style.padding.right = savedPaddingRight;
                    } else {
                        style.padding.left = savedPaddingLeft;
                    }
                    // Hovering an item with a submenu opens and draws it at once. This call's
                    // return value is ignored; the second loop below collects submenu selections.
                    if (popup.items[i].popup.items != null && Calc.MouseInRect(itemRect)) {
                        popup.items[i].popup.visible = true;
                        RenderPopup(ref popup.items[i].popup, remainsVisibleOnItemClick);
                    }
                    // Only the first click in this popup counts, and only for active or slightly
                    // disabled items. The non-short-circuit & gives the same result as && here,
                    // since both sides are plain bools.
                    if (selected == null & clicked && (popup.items[i].style == MMPageMainMenuSoldeTo.ItemStyle.Active || popup.items[i].style == MMPageMainMenuSoldeTo.ItemStyle.SlightlyDisabled)) {
                        selected = popup.items[i].gameEntry;
                    }
                } else if (separatorTexture != null) {
                    float textureHeight = separatorTexture.height;
                    itemRect.y += separatorVOffset;
                    itemRect.height = textureHeight;
                    itemRect.x += 4f;
                    itemRect.width -= 8f;
                    GUI.DrawTexture(itemRect, separatorTexture);
                }
            }
        }
        // A child's selection is taken only if no item at this level was clicked. Submenus that
        // are not visible return null at once.
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible && popup.items[i].popup.items != null) {
                MMPageMainMenuSoldeTo.IGameEntry childSelected = RenderPopup(ref popup.items[i].popup, remainsVisibleOnItemClick);
                if (selected == null) {
                    selected = childSelected;
                }
            }
        }
        // The stats panel is drawn after the items and submenus so that it sits on top of them.
        RenderStatsRollover(ref popup);
        if (!remainsVisibleOnItemClick && selected != null) {
            popup.visible = false;
        }
        return selected;
    }
    /// <summary>
    /// Decides before drawing which popups stay open and which item is highlighted. Children are
    /// processed first, so a submenu that closes updates its parent in the same call.
    /// highlightedItemIndex starts at items.Length, meaning none, then takes the index of the last
    /// item whose submenu stays visible.
    /// </summary>
    private void PrerenderPopup(ref MMPageMainMenuSoldeTo.PopupMenu popup, bool force = false) {
        if (!popup.visible) {
            return;
        }
        if (popup.items == null) {
            return;
        }
        popup.highlightedItemIndex = popup.items.Length;
        for (int i = 0; i < popup.items.Length; i++) {
            if (popup.items[i].visible && popup.items[i].popup.items != null) {
                PrerenderPopup(ref popup.items[i].popup, false);
                if (popup.items[i].popup.visible) {
                    popup.highlightedItemIndex = i;
                }
            }
        }
        // A popup closes when no submenu is open and the mouse is outside its items area, unless
        // force is set. Nested calls always pass false, so force can keep only the popup it was
        // called on open. Moving the mouse from a root item into its open submenu keeps the root
        // open, because the submenu is still visible.
        if (!force && popup.highlightedItemIndex >= popup.items.Length && !Calc.MouseInRect(popup.itemsRect)) {
            popup.visible = false;
        }
    }
    /// <summary>
    /// Input is locked while the base class locks it or any section popup is open. A null section
    /// array leaves only the base check.
    /// </summary>
    public override bool UserInputLocked {
        get {
            if (base.UserInputLocked) {
                return true;
            }
            if (section == null) {
                return false;
            }
            for (int i = 0; i < section.Length; i++) {
                if (section[i].popup.visible) {
                    return true;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Handles a button press on the current dialog, which must be set because its Type is read
    /// without a null check. The welcome dialogs and the first feedback change dialog are removed
    /// from dialogWindowsToShow. The other handled types only clear the current dialog, and Prompt
    /// changes nothing here.
    /// </summary>
    private void OnMessageBoxAction(global::DialogWindow.ButtonType btn) {
        switch (currentDialogWindow.Type) {
        case MMPageMainMenuSoldeTo.DialogWindowType.WelcomeToTheMainMenu:
            // Only "don't show again" stores the flag: as a user flag on home versions, and in
            // PlayerPrefs in every case.
            if (btn == global::DialogWindow.ButtonType.DontShowAgain) {
                if (SVClient.instance.IsHomeVersion) {
                    ActiveUser.instance.SetUserFlag("FirstMainMenu", 1);
                }
                PlayerPrefs.SetInt("FirstMainMenu", 1);
            }
            dialogWindowsToShow.Remove(currentDialogWindow.Type);
            currentDialogWindow = null;
            break;
        case MMPageMainMenuSoldeTo.DialogWindowType.WelcomeToAlivePioneer:
            // This flag is stored whichever button was pressed.
            ActiveUser.instance.SetUserFlag("FirstAlivePioneer", 1);
            dialogWindowsToShow.Remove(currentDialogWindow.Type);
            currentDialogWindow = null;
            break;
        case MMPageMainMenuSoldeTo.DialogWindowType.FirstFeedbackChange:
            if (btn == global::DialogWindow.ButtonType.DontShowAgain) {
                if (SVClient.instance.IsHomeVersion) {
                    ActiveUser.instance.SetUserFlag("FirstPrimaryFeedbackChange", 1);
                }
                PlayerPrefs.SetInt("FirstPrimaryFeedbackChange", 1);
            }
            dialogWindowsToShow.Remove(currentDialogWindow.Type);
            currentDialogWindow = null;
            break;
        case MMPageMainMenuSoldeTo.DialogWindowType.UserProgressNotification:
            currentDialogWindow = null;
            break;
        case MMPageMainMenuSoldeTo.DialogWindowType.Suggestion:
            currentDialogWindow = null;
            // Yes or OK sends 1 and No sends 0; any other button closes the dialog without sending
            // a response.
            if (btn == global::DialogWindow.ButtonType.Yes || btn == global::DialogWindow.ButtonType.OK) {
                SVClient.instance.SVSendSuggestionResponse(1);
            } else if (btn == global::DialogWindow.ButtonType.No) {
                SVClient.instance.SVSendSuggestionResponse(0);
            }
            break;
        case MMPageMainMenuSoldeTo.DialogWindowType.LastSessionReviewPrompt:
            currentDialogWindow = null;
            if (btn == global::DialogWindow.ButtonType.Yes) {
                Nav.instance.OpenSection(Nav.Section.LastSessionReviewBarGraphs);
            }
            break;
        // Prompt dialogs are closed through OnPromptDialogWindowAction instead.
        case MMPageMainMenuSoldeTo.DialogWindowType.Prompt:
            break;
        default:
            break;
        }
    }
    /// <summary>
    /// Acts only when the current dialog is a Prompt. The dialog is cleared before the chosen
    /// object is passed to SVSendUserChoice.
    /// </summary>
    private void OnPromptDialogWindowAction(object obj) {
        if (currentDialogWindow.Type == MMPageMainMenuSoldeTo.DialogWindowType.Prompt) {
            currentDialogWindow = null;
            SVClient.instance.SVSendUserChoice(obj);
        }
    }
}
