/*
 * Lays out the main menu page from mainContentRect and the screen size. LayoutPage sets the left
 * bar welcome text by run mode. It stops after centring the loading message while content is
 * loading, and otherwise switches fonts when the screen height crosses 768 pixels. It then stacks
 * each active section's thumbnail, label, HRV band, usage band and popup, and places the
 * encouragement box with up to two rows of buttons above it, plus the chooser text and dialog
 * bounds. CalculateItemHistoryRects builds the history panel beside one popup item, using the
 * history background size and offsets from the latest LayoutPage pass.
 */
using UnityEngine;
using System.Linq;
using TeldeTix;
using TeldeTix.UnityEngine;
using TeldeTix.Project;
using static GUIUtilities;

public partial class MMPageMainMenu : MMPageBase {

    #region Layout

    /// <summary>
    /// Every rectangle set here is derived from mainContentRect, Screen.width/height and the
    /// section and button state, so the results go stale whenever any of these change.
    /// </summary>
    public override void LayoutPage() {

        // Without a connected client the page is laid out as in Normal mode.
        SVClient.RunMode runMode = SVClient.RunMode.Normal;

        if (SVClient.instance != null && SVClient.instance.IsConnected()) {

            runMode = SVClient.instance.GetRunMode();
        }

        string name = "";

        name = ActiveUser.instance.NameToDisplay;


        // Every mode other than Review shows the welcome line, and the longer dashboard paragraph
        // is added only while the Main section is current; the statistics feedback class supplies
        // the measure named in that paragraph.
        if (runMode != SVClient.RunMode.Review) {
            FeedbackClass f = SVClient.instance.FindFeedbackClass(StatisticsFeedback);
            string s = "Welcome back, " + name + "!";
            if (currentSection == PageSection.Main) {
                s = s + "\n\nThis Main Menu is your \"dashboard.\" " +
                    "Please explore the " + TeldeTix.Project.Config.Current.ProductName + " Workshops, Environments, and " +
                    "Games - after you spend time with each category, your average " + f.Characteristic +
                    " and usage will be displayed here on the Main Menu for your reference. The " +
                    TeldeTix.Project.Config.Current.ProductName + " Coach will also follow you through all your activities " +
                    "and offer suggestions and tips that can help you.\n\nAlso be sure to access Coach resources from the left menu below.";
            }
            MainMenuLayout.instance.SetLeftBarLabel(s);
        } else {
            // Review mode replaces the welcome text with a notice about review mode and the heart
            // rate sensor.
            string s = "Welcome back, " + name + "!" +
            "\n\n" + TeldeTix.Project.Config.Current.ProductName + " is open in review mode. This mode allows you " +
            "to review previously recorded sessions without having to attach a heart rate sensor.\n\n" +
            "To use the workshops, environments, or games, please attach a heart rate sensor and reopen " +
            TeldeTix.Project.Config.Current.ProductName + ".";
            MainMenuLayout.instance.SetLeftBarLabel(s);
        }

        // In the three loading states only the loading message is placed, centred in
        // mainContentRect; the method returns before sections, buttons and dialogs, so those keep
        // whatever rects an earlier pass gave them.
        if (currentSection == PageSection.Loading || currentSection == PageSection.Downloading ||
            currentSection == PageSection.InitializingGameEntries) {
            Vector2 size = chooserModeTextStyle.CalcSize(new GUIContent(loadingMessage));
            loadingMessageRect.width = size.x;
            loadingMessageRect.height = size.y;
            loadingMessageRect = Calc.AlignRectInRect(loadingMessageRect, mainContentRect, Calc.Align.CenterCenter,
                                                      new Vector2(0f, 0f), true);
            return;
        }

        // screenHeight caches the last height seen, and the styles are rebuilt only when the
        // height crosses the 768 threshold. From 700 to 900 the fonts become 13 and 10 with
        // spacing 7 and bottom padding ceil(3.5) = 4; from 900 to 700 they become 11 and 8 with
        // spacing 5 and padding ceil(2.5) = 3.
        if (screenHeight != Screen.height) {

            // On the first pass on a small screen the cache is set to 769, so the following
            // else-if sees a crossing and applies the small fonts; without it neither branch
            // matches, since both heights would be at or below 768.
            if (screenHeight <= 0 && Screen.height <= 768) {
                screenHeight = 769;
            }

            if (Screen.height > 768 && screenHeight <= 768) {
                sectionItemsStyle.font = Calc.DefaultFontProvider.GetFont(13);
                sectionInactiveItemsStyle.font = sectionItemsStyle.font;
                sectionSlightlyDisabledItemsStyle.font = sectionItemsStyle.font;
                itemsSpacingY = 7f;
                sectionItemsStyle.padding.bottom = Mathf.CeilToInt(itemsSpacingY / 2f);
                sectionInactiveItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
                sectionSlightlyDisabledItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
                sectionItemPostfixStyle.font = Calc.DefaultFontProvider.GetFont(10);
                sectionItemPostfixStyle.padding.bottom = sectionItemsStyle.padding.bottom;
            }
            else if (Screen.height <= 768 && screenHeight > 768) {
                sectionItemsStyle.font = Calc.DefaultFontProvider.GetFont(11);
                sectionInactiveItemsStyle.font = sectionItemsStyle.font;
                sectionSlightlyDisabledItemsStyle.font = sectionItemsStyle.font;
                itemsSpacingY = 5f;
                sectionItemsStyle.padding.bottom = Mathf.CeilToInt(itemsSpacingY / 2f);
                sectionInactiveItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
                sectionSlightlyDisabledItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
                sectionItemPostfixStyle.font = Calc.DefaultFontProvider.GetFont(8);
                sectionItemPostfixStyle.padding.bottom = sectionItemsStyle.padding.bottom;
            }

            // Recorded after any switch, so the styles are not rebuilt again until the next
            // crossing.
            screenHeight = Screen.height;
        }


        // Background textures are scaled by 0.82 of the vertical layout ratio, e.g. a
        // 300-pixel-wide texture at ratio 1 becomes 246 wide.
        itemsBackgroundScale = 0.82f * FontProvider.LayoutVerticalRatio;
        itemsBackgroundSize = new Vector2(itemsBackground.width * itemsBackgroundScale, itemsBackground.height * itemsBackgroundScale);
        itemsBackgroundTopSize = new Vector2(itemsBackgroundTop.width * itemsBackgroundScale, itemsBackgroundTop.height * itemsBackgroundScale);

        itemsHistoryBackgroundScale = 0.91f * FontProvider.LayoutVerticalRatio;
        // These offsets scale with itemsBackgroundScale, not the history scale.
        // CalculateItemHistoryRects uses them to overlap the history panel with its item.
        itemsHistoryBackgroundOffsetY = 12f * itemsBackgroundScale;
        itemsHistoryBackgroundOffsetX = 25f * itemsBackgroundScale;
        itemsHistoryBackgroundSize = new Vector2(itemsHistoryBackground.width * itemsHistoryBackgroundScale, itemsHistoryBackground.height * itemsHistoryBackgroundScale);

        // The casts truncate. The postfix style's right padding takes the same value, so postfix
        // text sits as far from the right edge as item text sits from the left.
        sectionItemsStyle.padding.left = (int) (itemsPaddingX * itemsBackgroundScale);
        sectionSlightlyDisabledItemsStyle.padding.left = sectionItemsStyle.padding.left;
        sectionInactiveItemsStyle.padding.left = sectionItemsStyle.padding.left;
        sectionItemPostfixStyle.padding.right = sectionItemsStyle.padding.left;
        sectionItemsHistoryHRVStyle.padding.left = (int) (itemsHistoryPaddingX * itemsBackgroundScale);
        sectionItemsHistoryHRVLast3Style.padding.left = (int)(itemsHistoryPaddingX * itemsBackgroundScale);
        sectionItemsHistoryUsageStyle.padding.left = (int) (itemsHistoryPaddingX * itemsBackgroundScale);

        // All section geometry is a percentage of mainContentRect, so it scales with the content
        // area.
        float top = sectionTopPercentY * mainContentRect.height;
        float thumbWidth = sectionThumbPercentX * mainContentRect.width;		// width of the thumbnails and headers
        float margin = sectionMarginPercentX * mainContentRect.width;		// margin between the thumbnails
        float totalWidth = 0f;

        // compute the total width of the section group
        for (int i = 0; i < 3; i++) {
            if (section[i].button.active)
                totalWidth += thumbWidth + margin;
        }
        // No margin follows the last active section, so one is taken off. With three active
        // sections, thumbWidth 200 and margin 20, the sum is 660 and the total is 640.
        totalWidth -= margin;

        // Workshopss starts after half of the space left after we set the size for all three sections - centering all sections within window
        float left = mainContentRect.x + (mainContentRect.width - totalWidth) / 2f;	        // where to start laying out sections

        // The aspect ratio of section 0's thumbnail is applied to every section. A 400x300
        // thumbnail gives ratio 1.333, so thumbWidth 200 gives thumbHeight 150.
        float thumbRatio = (float) section[0].thumb.width / section[0].thumb.height;
        float thumbHeight = thumbWidth / thumbRatio;

        // The same horizontal offset is applied to the HRV, last-three and usage text rects of
        // every section.
        float labelLeftOffset = Caret.instance.GetCaretLeft(thumbWidth);

        // Each active section stacks thumbnail, label button, HRV band (1.2 times its percentage
        // height) and usage band. left advances only for active sections, so inactive ones leave
        // no gap.
        for (int i = 0; i < 3; i++) {
            if (section[i].button.active) {
                section[i].thumbRect = new Rect(left, mainContentRect.y + top, thumbWidth, thumbHeight);

                left += thumbWidth + margin;

                section[i].button.rect = new Rect(section[i].thumbRect.x, section[i].thumbRect.y + section[i].thumbRect.height,
                        thumbWidth, sectionLabelPercentY * mainContentRect.height);

                // Build runs after the button rect is assigned, since that rect is set just above.
                section[i].button.Build();

                section[i].hrvRect = new Rect(section[i].button.rect.x, section[i].button.rect.y + section[i].button.rect.height,
                        thumbWidth, sectionHRVPercentY * mainContentRect.height * 1.2f);

                // The HRV line is centred at one quarter of the band and the last-three line at
                // three quarters. With an 80-pixel band their centres are at y+20 and y+60.
                Vector2 size = sectionHRVStyle.CalcSize(new GUIContent(section[i].hrvText));
				section[i].hrvTextRect = new Rect(section[i].hrvRect.x + labelLeftOffset, section[i].hrvRect.y + section[i].hrvRect.height / 4f - size.y / 2f, size.x, size.y);

                size = sectionHRVLast3Style.CalcSize(new GUIContent(section[i].hrvLast3Text));
                section[i].hrvLast3TextRect = new Rect(section[i].hrvRect.x + labelLeftOffset, section[i].hrvRect.y + 3f * section[i].hrvRect.height / 4f - size.y / 2f, size.x, size.y);

                section[i].usageRect = new Rect(section[i].hrvRect.x, section[i].hrvRect.y + section[i].hrvRect.height,
                            thumbWidth, sectionUsagePercentY * mainContentRect.height);

                size = sectionUsageStyle.CalcSize(new GUIContent(section[i].usageText));
                // Usage text is centred vertically in the usage band and shifted right by
                // labelLeftOffset.
                section[i].usageTextRect = new Rect(section[i].usageRect.x + labelLeftOffset, section[i].usageRect.y + (section[i].usageRect.height - size.y) / 2f, size.x, size.y);

                // calculate size and placement of all subpopups of this menu
                float itemsWidth = itemsBackgroundSize.x;
                // Popup width is the larger of the scaled background width and the widest visible,
                // non-separator item's text plus postfix, plus 4; hidden items and separators do
                // not widen it.
                for (int j = 0; j < section[i].popup.items.Length; j++) {
                    if (section[i].popup.items[j].visible && !section[i].popup.items[j].isSeparator) {
                        float w = sectionItemsStyle.CalcSize(new GUIContent(section[i].popup.items[j].text)).x;
                        if (!string.IsNullOrEmpty(section[i].popup.items[j].postfix))
                            w += sectionItemPostfixStyle.CalcSize(new GUIContent(section[i].popup.items[j].postfix)).x;
                        itemsWidth = Mathf.Max(itemsWidth, w + 4f); // 4f is  jic for rounding
                    }
                }

                // The popup starts just under the label, raised by itemsBackgroundOffsetY. It is
                // widened by the history offset, and its height starts at 0 and accumulates below.
                section[i].popup.itemsRect = new Rect(section[i].button.rect.x, section[i].button.rect.y + section[i].button.rect.height - itemsBackgroundOffsetY,
                                                    itemsWidth + itemsHistoryBackgroundOffsetX, 0);

                // First pass sets heights only, with y left at 0. A text item is the taller of
                // text and postfix plus itemsSpacingY, and a separator is separatorHeight; hidden
                // items add nothing.
                for (int j = 0; j < section[i].popup.items.Length; j++) {
                    if (section[i].popup.items[j].visible) {
                        if (!section[i].popup.items[j].isSeparator) {
                            float h = sectionItemsStyle.CalcSize(new GUIContent(section[i].popup.items[j].text)).y;
                            if (!string.IsNullOrEmpty(section[i].popup.items[j].postfix))
                                h = Mathf.Max(h, sectionItemPostfixStyle.CalcSize(new GUIContent(section[i].popup.items[j].postfix)).y);
                            section[i].popup.items[j].rect = new Rect(section[i].popup.itemsRect.x, 0,
                                                     section[i].popup.itemsRect.width, h + itemsSpacingY);
                        } else
                            section[i].popup.items[j].rect = new Rect(section[i].popup.itemsRect.x, 0,
                                                     section[i].popup.itemsRect.width, separatorHeight);
                        section[i].popup.itemsRect.height += section[i].popup.items[j].rect.height;
                    }
                }

                // The two spacings give the top and bottom padding; the top one is why the first
                // item starts at itemsRect.y + itemsSpacingY below.
                section[i].popup.itemsRect.height += itemsSpacingY; // padding at the top
                section[i].popup.itemsRect.height += itemsSpacingY; // padding at the bottom

                // A popup that would run past the screen bottom is pushed up so its bottom meets
                // the screen edge, and the flag records the shift. For y 600, height 300 and
                // screen 800, y becomes 500.
                if (section[i].popup.itemsRect.y + section[i].popup.itemsRect.height > Screen.height) {
                    section[i].popup.itemsRect.y = Screen.height - section[i].popup.itemsRect.height;
                    section[i].itemsRectAdjusted = true;
                } else
                    section[i].itemsRectAdjusted = false;

                // The cap sits directly above the possibly shifted popup, sized from the scaled
                // top texture.
                section[i].itemsTopRect = new Rect(section[i].popup.itemsRect.x, section[i].popup.itemsRect.y - itemsBackgroundTopSize.y,
                                                    itemsBackgroundTopSize.x, itemsBackgroundTopSize.y);

                // Second pass assigns y positions in item order. Hidden items are skipped and keep
                // whatever rect they already had.
                float itemTop = section[i].popup.itemsRect.y + itemsSpacingY;
                for (int j = 0; j < section[i].popup.items.Length; j++) {
                    if (section[i].popup.items[j].visible) {
                        section[i].popup.items[j].rect.y = itemTop;
                        itemTop += section[i].popup.items[j].rect.height;
                    }
                }

                // Calculate the location of all subpopups
                LayoutSubpopups(ref section[i].popup);
            }
        }

        // calculate location and size of message box
        float encouragementLabelWidth = mainContentRect.width * MMPageMainMenu.encouragementLabelPercentX;
        // The inner border is a fraction of the label width and the box holds eight text lines.
        // The same truncated border is used as padding on all four sides.
        float contentInnerBorderWidth = MMPageMainMenu.encouragementLabelInnerBorderWidth * encouragementLabelWidth;
        float encouragementLabelHeight = (encouragementStyle.lineHeight) * 8f;
        RectOffset padding = new RectOffset();
        padding.left = (int)contentInnerBorderWidth;
        padding.top = (int)contentInnerBorderWidth;
        padding.right = (int)contentInnerBorderWidth;
        padding.bottom = (int)contentInnerBorderWidth;
        // The box is centred horizontally, and its bottom, with both borders, ends 1% of the
        // content height above the content bottom. For content y 0, height 1000, text 160 and
        // border 10: y = 1000 - 160 - 20 - 10 = 810, height 180.
        float bottomMargin = mainContentRect.height * 0.01f;
        encouragementLabelRect = new Rect(mainContentRect.x + (mainContentRect.width / 2 - encouragementLabelWidth / 2),
                                          mainContentRect.y + (mainContentRect.height - encouragementLabelHeight - (2 * contentInnerBorderWidth) - bottomMargin),
                                          encouragementLabelWidth, encouragementLabelHeight + contentInnerBorderWidth * 2);

        // The suggestion button gets the inner width. The box then grows upward by one border plus
        // the button's height, so its bottom stays fixed and room opens at the top for the button.
        showSuggestionButton.Frame = new Rect(0, 0, encouragementLabelRect.width - 2f * contentInnerBorderWidth, 0);
        encouragementLabelRect.height += contentInnerBorderWidth + showSuggestionButton.Bounds.height;
        encouragementLabelRect.y -= contentInnerBorderWidth + showSuggestionButton.Bounds.height;

        // menu buttons
        float maxButtonHeight = 0f;

        // Every visible button is measured against the full content width, and maxButtonHeight
        // keeps the tallest so all rows share one height.
        Vector2 measureSize = new Vector2(mainContentRect.width, 0f);

        Vector2 useSize = new Vector2(0f, 0f);

        // Any visible feedback or difficulty button leaves buttonRows at 2 after the increment;
        // otherwise it is 1 if a heart rate source button is visible and 0 if none is.
        int buttonRows = 0;

        if (feedbackButton != null && feedbackButton.Visible) {
            if (buttonRows == 0) {
                buttonRows = 1;
            }
            feedbackButton.AutoFitsByWidth = false;
            feedbackButton.AutoFitsByHeight = false;
            useSize = feedbackButton.GetSizeThatFits(measureSize);
            if (useSize.y > maxButtonHeight) {
                maxButtonHeight = useSize.y;
            }
        }

        if (difficultyLevelsButton != null && difficultyLevelsButton.Visible) {
            if (buttonRows == 0) {
                buttonRows = 1;
            }
            difficultyLevelsButton.AutoFitsByWidth = false;
            difficultyLevelsButton.AutoFitsByHeight = false;
            useSize = difficultyLevelsButton.GetSizeThatFits(measureSize);
            if (useSize.y > maxButtonHeight) {
                maxButtonHeight = useSize.y;
            }
        }

        if (buttonRows != 0) {
            buttonRows++;
        }
        if (heartRateSourceButton != null && heartRateSourceButton.Visible) {
            if (buttonRows == 0) {
                buttonRows = 1;
            }
            heartRateSourceButton.AutoFitsByWidth = false;
            heartRateSourceButton.AutoFitsByHeight = false;
            useSize = heartRateSourceButton.GetSizeThatFits(measureSize);
            if (useSize.y > maxButtonHeight) {
                maxButtonHeight = useSize.y;
            }
        }
        if (user2HeartRateSourceButton != null && user2HeartRateSourceButton.Visible) {
            if (buttonRows == 0) {
                buttonRows = 1;
            }
            user2HeartRateSourceButton.AutoFitsByWidth = false;
            user2HeartRateSourceButton.AutoFitsByHeight = false;
            useSize = user2HeartRateSourceButton.GetSizeThatFits(measureSize);
            if (useSize.y > maxButtonHeight) {
                maxButtonHeight = useSize.y;
            }
        }
        // Lowest bottom edge of the usage bands over every entry of section, active or not; the
        // button rows must stay above it.
        float maxSectionUsageYMax = 0;
        for(int i = 0; i < section.Length; i++) {
            if(section[i].usageRect.yMax > maxSectionUsageYMax) {
                maxSectionUsageYMax = section[i].usageRect.yMax;
            }
        }

        // Each row takes the tallest button height plus two thirds of a border. totalButtonSpacing
        // covers every row but the first.
        float buttonSpacing = (2 * contentInnerBorderWidth / 3) + maxButtonHeight;
        float totalButtonSpacing = (buttonRows - 1) * buttonSpacing;

        // If the rows stacked above the box would come within two thirds of a border of the usage
        // bands, the box gives up that height at its top. With 2 rows and a spacing of 40 it loses
        // 40 and moves down 40.
        if(encouragementLabelRect.y - (buttonSpacing * buttonRows) < maxSectionUsageYMax + 2 * contentInnerBorderWidth / 3) {
            encouragementLabelRect.height -= totalButtonSpacing;
            encouragementLabelRect.y += totalButtonSpacing;
        }

        // The suggestion button sits at the inner top-left of the box, in the room opened above
        // the text.
        showSuggestionButton.Position = new Vector2(encouragementLabelRect.x + contentInnerBorderWidth,
            encouragementLabelRect.y + contentInnerBorderWidth);

        // First line of buttons

        float useX = encouragementLabelRect.x;
        // The first row sits one row spacing above the top of the box.
        float useY = encouragementLabelRect.y - 2 * contentInnerBorderWidth / 3 - maxButtonHeight;
        float totalButtonWidth = 0f;
        bool rowUnderUserAccount = false;



        // The heart rate source buttons go left to right from the box's left edge with a border
        // between them. The width of each comes back through Bounds after its Frame is set and is
        // used to advance useX.
        if(heartRateSourceButton != null && heartRateSourceButton.Visible) {
            rowUnderUserAccount = true;
            heartRateSourceButton.AutoFitsByWidth = false;
            heartRateSourceButton.AutoFitsByHeight = true;
            if (totalButtonWidth > 0f) {
                useX += contentInnerBorderWidth;
                totalButtonWidth += contentInnerBorderWidth;
            }
            heartRateSourceButton.Frame = new Rect(useX, useY, measureSize.x, maxButtonHeight);
            useX += heartRateSourceButton.Bounds.width;
            totalButtonWidth += heartRateSourceButton.Bounds.width;
        }

        if (user2HeartRateSourceButton != null && user2HeartRateSourceButton.Visible) {
            rowUnderUserAccount = true;
            user2HeartRateSourceButton.AutoFitsByWidth = false;
            user2HeartRateSourceButton.AutoFitsByHeight = true;
            if (totalButtonWidth > 0f) {
                useX += contentInnerBorderWidth;
                totalButtonWidth += contentInnerBorderWidth;
            }
            user2HeartRateSourceButton.Frame = new Rect(useX, useY, measureSize.x, maxButtonHeight);
            useX += user2HeartRateSourceButton.Bounds.width;
            totalButtonWidth += user2HeartRateSourceButton.Bounds.width;
        }


        // A row wider than the box is recentred on the box, overhanging both sides equally;
        // Position moves the buttons without resizing them. Box x 100, width 400 and row 500 give
        // useX = 100 + 200 - 250 = 50.
        if (totalButtonWidth > encouragementLabelRect.width) {
            useX = encouragementLabelRect.x + (encouragementLabelRect.width / 2) - (totalButtonWidth / 2);
            totalButtonWidth = 0f;

            if (heartRateSourceButton != null && heartRateSourceButton.Visible) {
                if (totalButtonWidth > 0f) {
                    useX += contentInnerBorderWidth;
                    totalButtonWidth += contentInnerBorderWidth;
                }
                heartRateSourceButton.Position = new Vector2(useX, useY);
                useX += heartRateSourceButton.Bounds.width;
                totalButtonWidth += heartRateSourceButton.Bounds.width;
            }

            if (user2HeartRateSourceButton != null && user2HeartRateSourceButton.Visible) {
                if (totalButtonWidth > 0f) {
                    useX += contentInnerBorderWidth;
                    totalButtonWidth += contentInnerBorderWidth;
                }
                user2HeartRateSourceButton.Position = new Vector2(useX, useY);
                useX += user2HeartRateSourceButton.Bounds.width;
                totalButtonWidth += user2HeartRateSourceButton.Bounds.width;
            }
        }

        // Second line of buttons

        useX = encouragementLabelRect.x;
        // The feedback row moves up one more row spacing only when the heart rate row was used;
        // otherwise it takes the first row's place.
        if (rowUnderUserAccount) {
            useY -= 2 * contentInnerBorderWidth / 3 + maxButtonHeight;
        }
        totalButtonWidth = 0f;

        // Feedback comes first in its row, so it gets no leading gap; the difficulty button adds
        // one only if feedback took space.
        if (feedbackButton != null && feedbackButton.Visible) {
            feedbackButton.AutoFitsByWidth = false;
            feedbackButton.AutoFitsByHeight = true;
            feedbackButton.Frame = new Rect(useX, useY, measureSize.x, maxButtonHeight);
            useX += feedbackButton.Bounds.width;
            totalButtonWidth += feedbackButton.Bounds.width;
        }

        if (difficultyLevelsButton != null && difficultyLevelsButton.Visible) {
            difficultyLevelsButton.AutoFitsByWidth = false;
            difficultyLevelsButton.AutoFitsByHeight = true;
            if (totalButtonWidth > 0f) {
                useX += contentInnerBorderWidth;
                totalButtonWidth += contentInnerBorderWidth;
            }
            difficultyLevelsButton.Frame = new Rect(useX, useY, measureSize.x, maxButtonHeight);
            useX += difficultyLevelsButton.Bounds.width;
            totalButtonWidth += difficultyLevelsButton.Bounds.width;
        }

        // Same recentring as the first row when feedback and difficulty together are wider than
        // the box.
        if (totalButtonWidth > encouragementLabelRect.width) {
            useX = encouragementLabelRect.x + (encouragementLabelRect.width / 2) - (totalButtonWidth / 2);
            totalButtonWidth = 0f;

            if (feedbackButton != null && feedbackButton.Visible) {
                feedbackButton.Position = new Vector2(useX, useY);
                useX += feedbackButton.Bounds.width;
                totalButtonWidth += feedbackButton.Bounds.width;
            }

            if (difficultyLevelsButton != null && difficultyLevelsButton.Visible) {
                if (totalButtonWidth > 0f) {
                    useX += contentInnerBorderWidth;
                    totalButtonWidth += contentInnerBorderWidth;
                }
                difficultyLevelsButton.Position = new Vector2(useX, useY);
                useX += difficultyLevelsButton.Bounds.width;
                totalButtonWidth += difficultyLevelsButton.Bounds.width;
            }

        }

        // The top padding grows by a border plus the suggestion button's height, so the
        // encouragement text starts below that button; the style gets the padding only after all
        // placement is done.
        padding.top += (int)(contentInnerBorderWidth + showSuggestionButton.Bounds.height);
        encouragementStyle.padding = padding;


        // in case we're in the chooser mode, calculate the location of the text snippet
        if (SVClient.instance != null && SVClient.instance.IsConnected()) {
            // In the two chooser modes the text goes under the Games or Alive section's popup,
            // whose index is the enum value.
            if (runMode == SVClient.RunMode.MiniGamesChooser || runMode == SVClient.RunMode.EnvironmentsChooser) {
                SectionEnum sectionChooser = (runMode == SVClient.RunMode.MiniGamesChooser) ? SectionEnum.Games
                                                                                            : SectionEnum.Alive;

                chooserModeText = (runMode == SVClient.RunMode.MiniGamesChooser) ? "Select a mini-game" : "Select an environment";

                // determine the available layout rectangle
                Rect rect = section[(int)sectionChooser].popup.itemsRect;
                Vector2 size = chooserModeTextStyle.CalcSize(new GUIContent(chooserModeText));
                Rect availRect = new Rect(mainContentRect);

                // The space available runs from the popup's bottom to the top of the highest
                // button row (useY). If the popup reaches that far, the space under the section's
                // usage band is used instead.
                availRect.y = rect.y + rect.height;
                availRect.height = useY - availRect.y;

                if (availRect.height <= 0f) {
                    rect = section[(int)sectionChooser].usageRect;
                    availRect.y = rect.y + rect.height;
                    availRect.height = useY - availRect.y;
                }

                // The text is centred in that space using its measured size.
                chooserModeTextRect = new Rect(0, 0, size.x, size.y);
                chooserModeTextRect = Calc.AlignRectInRect(chooserModeTextRect, availRect, Calc.Align.CenterCenter, Vector2.zero, false);
            }
        }

        // Open dialogs are bounded by the content rect from this pass.
        if (currentDialogWindow != null) {
            currentDialogWindow.ContentRect = mainContentRect;
        }

        if (purchaseDlg != null) {
            purchaseDlg.ParentRect = mainContentRect;
        }

        if (downloadDlg != null) {
            downloadDlg.ParentRect = mainContentRect;
        }

        if (browserOpenedDlg != null) {
            browserOpenedDlg.ParentRect = mainContentRect;
        }
    }

    /// <summary>
    /// Places the history panel for one popup item and fills its HRV, last-three and usage texts
    /// and rects. The item's rect must already be positioned, and the statistics feedback class
    /// comes from SVClient.instance.
    /// </summary>
    private void CalculateItemHistoryRects(ref PopupMenu popup, int itemIndex) {
        FeedbackClass f = SVClient.instance.FindFeedbackClass(StatisticsFeedback);

        // The panel sits to the right of the item, overlapping it by itemsHistoryBackgroundOffsetX
        // and raised by itemsHistoryBackgroundOffsetY.
        popup.items[itemIndex].historyRect = new Rect(popup.items[itemIndex].rect.x + popup.items[itemIndex].rect.width - itemsHistoryBackgroundOffsetX,
                                    popup.items[itemIndex].rect.y - itemsHistoryBackgroundOffsetY,
                                    itemsHistoryBackgroundSize.x, itemsHistoryBackgroundSize.y);

        // When the popup is right-to-left or the panel would pass the screen's right edge, it
        // flips to the item's left and is clamped at 0. For item x 100, offset 20 and panel width
        // 250 the flipped x is -130, which becomes 0.
        if (popup.rightLeftOriented || popup.items[itemIndex].historyRect.xMax > Screen.width) {
            popup.items[itemIndex].historyRect.x = popup.items[itemIndex].rect.x - itemsHistoryBackgroundSize.x + itemsHistoryBackgroundOffsetX;
            if (popup.items[itemIndex].historyRect.x < 0) popup.items[itemIndex].historyRect.x = 0;
        }

        // A panel running past the screen bottom is moved up so its bottom sits
        // itemsHistoryBackgroundOffsetY below the item's bottom.
        if (popup.items[itemIndex].historyRect.y + popup.items[itemIndex].historyRect.height > Screen.height) {
            popup.items[itemIndex].historyRect.y = popup.items[itemIndex].rect.y + popup.items[itemIndex].rect.height + itemsHistoryBackgroundOffsetY
                - popup.items[itemIndex].historyRect.height;
        }

        // HRV
        popup.items[itemIndex].hrvText = string.Format("{0} {1}", popup.items[itemIndex].stat.avgHRVAverage, f.ShortCharacteristic);
        // The HRV line starts one spacing below the panel top, and its height is the text height
        // plus one spacing.
        Vector2 size = sectionItemsHistoryHRVStyle.CalcSize(new GUIContent(popup.items[itemIndex].hrvText));
        popup.items[itemIndex].hrvRect = new Rect(popup.items[itemIndex].historyRect.x, popup.items[itemIndex].historyRect.y + itemsHistorySpacingY,
                                            popup.items[itemIndex].historyRect.width, size.y + itemsHistorySpacingY);

        // last three sessions
        if(popup.items[itemIndex].stat.sessionCount == 1) {
            // Exactly one session uses the singular wording. Otherwise the count is capped at 3: 5
            // sessions read "last 3 sessions" and 2 read "last 2 sessions".
            popup.items[itemIndex].hrvLast3Text = string.Format("{0} last {1} session", popup.items[itemIndex].stat.avgLast3HRVAverage,
                                               popup.items[itemIndex].stat.sessionCount);
        } else {
            ref SectionItem item = ref popup.items[itemIndex];
            item.hrvLast3Text = string.Format("{0} last {1} sessions", popup.items[itemIndex].stat.avgLast3HRVAverage,
                                               popup.items[itemIndex].stat.sessionCount < 3 ? popup.items[itemIndex].stat.sessionCount : 3);
        }

        size = sectionItemsHistoryHRVLast3Style.CalcSize(new GUIContent(popup.items[itemIndex].hrvLast3Text));
        // The last-three line is stacked below the HRV line, offset by one more spacing.
        popup.items[itemIndex].hrvLast3TextRect = new Rect(popup.items[itemIndex].historyRect.x, popup.items[itemIndex].historyRect.y + popup.items[itemIndex].hrvRect.height + itemsHistorySpacingY,
                                                          popup.items[itemIndex].historyRect.width, size.y + itemsHistorySpacingY);

        // usage
        if (popup.items[itemIndex].style != ItemStyle.Disabled) {
            // Only non-disabled items get usage text, placed below the HRV and last-three lines. A
            // disabled item's usage rect is the whole panel, and its usage text is left as it was.
            popup.items[itemIndex].usageText = string.Format("used {0} times for {1}", popup.items[itemIndex].stat.sessionCount,
                                                popup.items[itemIndex].stat.totalDuration);
            size = sectionItemsHistoryUsageStyle.CalcSize(new GUIContent(popup.items[itemIndex].usageText));
            popup.items[itemIndex].usageRect = new Rect(popup.items[itemIndex].historyRect.x, popup.items[itemIndex].hrvRect.y + popup.items[itemIndex].hrvRect.height + popup.items[itemIndex].hrvLast3TextRect.height,
                                                popup.items[itemIndex].historyRect.width, size.y + itemsHistorySpacingY);
        } else
            popup.items[itemIndex].usageRect = popup.items[itemIndex].historyRect;
    }

    #endregion Layout

}
