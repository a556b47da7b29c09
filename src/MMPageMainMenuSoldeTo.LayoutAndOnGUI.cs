/*
 * Lays out and draws the main menu page, and rebuilds its controls when the page is refreshed.
 * LayoutPage works out every rectangle, font and padding from the screen height and
 * mainContentRect, and stores them in fields. PassOnGUIPage reads those fields on each GUI event.
 * It draws the three section tiles, the open hover popup, the encouragement label and the
 * option-button rows above that label, and it applies the choices the user makes in them. Refresh
 * and UpdateTrainingCategories rebuild buttons or sections and set currentSection or
 * guiNeedsLayout. The frames of rebuilt buttons are assigned only in LayoutPage. PassOnGUIPage
 * itself calls Refresh after a feedback change or certain difficulty changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using TeldeTix;
using Project = TeldeTix.Project;

public partial class MMPageMainMenuSoldeTo : MMPageBase
{
	/// <summary>
	/// Sets the left bar text first. Unless the page is still loading, it then sizes fonts, tiles,
	/// the encouragement label and the option buttons. Every rectangle that PassOnGUIPage draws is
	/// assigned here.
	/// </summary>
	public override void LayoutPage()
	{
		
		// Without a connected client the page is laid out as in Normal mode.
		SVClient.RunMode mode = SVClient.RunMode.Normal;
		if (SVClient.instance != null && SVClient.instance.IsConnected())
			mode = SVClient.instance.GetRunMode();
		
		string username = "";
		username = ActiveUser.instance.NameToDisplay;
		// In Review mode the left bar explains that only recorded sessions can be reviewed and
		// that a sensor is needed for the rest. Otherwise it greets the user and adds the
		// treatment instructions only in the Main section.
		if (mode != SVClient.RunMode.Review)
		{
			SVClient.instance.FindFeedbackClass(StatisticsFeedback);

			string PageText = $"Welcome back, {username}!";
			if (currentSection == PageSection.Main)
			{
				PageText += "\n" +
				"\nYou are about to start a simple treatment, which will lead you through a 30-45 minutes relaxing and pleasant journey. " +
				"All you need to do is follow the instructions on this part of the screen and on voice. " +
				"For the success of the treatment, it’s important that you will stay in a quiet, and isolated environment and free yourself from any other activities." +
				"\n" +
				"\nPlease gear up the Biofeedback devices as per the instructions and keep them on all through the treatment, as the system must receive your body signals throughout the whole process." +
				"\nTo start the treatment, please click on the “Allergy Treatment” button at the main area in the center of the screen at your right-hand side (below the “SoldeTo Allergy” round logo), and then click on “Allergy Treatment”." +
				"\n" +
				"\nAfter taking the treatment, please feel free to explore the “Relaxation Practice” and the “Training Games” environments. Your scores will be displayed on each environment for your reference. The system will also follow you through all your other activities and offer suggestions and tips that can help you.";
			}

			MainMenuLayout.instance.SetLeftBarLabel(PageText);
		}
		else
		{
			string PageText = $"Welcome back, {username}!\n\n" + Project.Config.Current.ProductName
				+ " is open in review mode. This mode allows you to review previously recorded sessions without having to attach a heart rate sensor."
				+ "\n\nTo use the workshops, environments, or games"
				+ ", please attach a heart rate sensor and reopen "
				+ Project.Config.Current.ProductName
				+ ".";
			MainMenuLayout.instance.SetLeftBarLabel(PageText);

		}

		// While loading or initializing (but not in InitializingReview), only the loading message
		// is measured and centred in mainContentRect. The return skips all tile and button layout,
		// which matches PassOnGUIPage drawing only that message in these states.
		if (currentSection == PageSection.Loading || currentSection == PageSection.Initializing || currentSection == PageSection.InitializingGameEntries)
		{
			var size = chooserModeTextStyle.CalcSize(new GUIContent(loadingMessage));
			loadingMessageRect.width = size.x;
			loadingMessageRect.height = size.y;
			loadingMessageRect = Calc.AlignRectInRect(loadingMessageRect, mainContentRect, Calc.Align.CenterCenter, new UnityEngine.Vector2(0, 0), true);
			return;
		}

		// screenHeight holds the height seen at the last layout, so fonts and spacing switch only
		// when the screen crosses 768 pixels, not on every call. On a first call with a small
		// screen, screenHeight is still 0 or less, so it is forced to 769 to make the small-screen
		// branch fire. A first call on a large screen takes the large-screen branch directly,
		// because screenHeight is then at most 768.
		if (screenHeight != UnityEngine.Screen.height)
		{
			if (screenHeight <= 0 && UnityEngine.Screen.height <= 768) screenHeight = 769;	// force reformatting on first call if small screen

			// The three item styles and the postfix style share one font and one bottom padding,
			// so every row of a section lines up.
			if (UnityEngine.Screen.height > 768 && screenHeight <= 768)
			{
				// Large screen
				sectionItemsStyle.font = Calc.DefaultFontProvider.GetFont(13);
				sectionInactiveItemsStyle.font = sectionItemsStyle.font;
				sectionSlightlyDisabledItemsStyle.font = sectionItemsStyle.font;
				itemsSpacingY = 7;
				sectionItemsStyle.padding.bottom = Mathf.CeilToInt(itemsSpacingY / 2);
				sectionInactiveItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
				sectionSlightlyDisabledItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
				sectionItemPostfixStyle.font = Calc.DefaultFontProvider.GetFont(10);
				sectionItemPostfixStyle.padding.bottom = sectionItemsStyle.padding.bottom;
			}
			else if (UnityEngine.Screen.height <= 768 && screenHeight > 768)
			{
				// Small screen
				sectionItemsStyle.font = Calc.DefaultFontProvider.GetFont(11);
				sectionInactiveItemsStyle.font = sectionItemsStyle.font;
				sectionSlightlyDisabledItemsStyle.font = sectionItemsStyle.font;
				itemsSpacingY = 5;
				sectionItemsStyle.padding.bottom = Mathf.CeilToInt(itemsSpacingY / 2);
				sectionInactiveItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
				sectionSlightlyDisabledItemsStyle.padding.bottom = sectionItemsStyle.padding.bottom;
				sectionItemPostfixStyle.font = Calc.DefaultFontProvider.GetFont(8);
				sectionItemPostfixStyle.padding.bottom = sectionItemsStyle.padding.bottom;
			}

			screenHeight = UnityEngine.Screen.height;
		}

		// Background images are scaled by the vertical layout ratio, by 0.82 for items and 0.91
		// for history panels. The history panel offsets use the items scale, so the panel keeps
		// its place relative to an item when the ratio changes.
		itemsBackgroundScale = (float)(0.82f * FontProvider.LayoutVerticalRatio);
		itemsBackgroundSize = new UnityEngine.Vector2(itemsBackground.width * itemsBackgroundScale, itemsBackground.height * itemsBackgroundScale);
		itemsBackgroundTopSize = new UnityEngine.Vector2(itemsBackgroundTop.width * itemsBackgroundScale, itemsBackgroundTop.height * itemsBackgroundScale);
		itemsHistoryBackgroundScale = (float)(0.91f * FontProvider.LayoutVerticalRatio);
		itemsHistoryBackgroundOffsetY = 12f * itemsBackgroundScale;
		itemsHistoryBackgroundOffsetX = 25f * itemsBackgroundScale;
		itemsHistoryBackgroundSize = new UnityEngine.Vector2(itemsHistoryBackground.width * itemsHistoryBackgroundScale, itemsHistoryBackground.height * itemsHistoryBackgroundScale);

		// Text padding uses the same scale as the item background it sits on. The postfix style
		// gets the value as right padding, so both ends of a row are inset equally.
		sectionItemsStyle.padding.left = (int)(itemsPaddingX * itemsBackgroundScale);
		sectionSlightlyDisabledItemsStyle.padding.left = sectionItemsStyle.padding.left;
		sectionInactiveItemsStyle.padding.left = sectionItemsStyle.padding.left;
		sectionItemPostfixStyle.padding.right = sectionItemsStyle.padding.left;
		sectionItemsHistoryHRVStyle.padding.left = (int)(itemsHistoryPaddingX * itemsBackgroundScale);
		sectionItemsHistoryHRVLast3Style.padding.left = (int)(itemsHistoryPaddingX * itemsBackgroundScale);
		sectionItemsHistoryUsageStyle.padding.left = (int)(itemsHistoryPaddingX * itemsBackgroundScale);

		// Each section's thumbRect must be set before the label width is limited below, because
		// that step reads the AllergyTreatment and TrainingGames thumbs.
		LayoutSection(SectionEnum.AllergyTreatment);
		LayoutSection(SectionEnum.RelaxationPractice);
		LayoutSection(SectionEnum.TrainingGames);

		// The encouragement label is centred in mainContentRect and narrowed so it keeps a margin
		// of 3.2% of the width from the tiles on both sides. Example: a width of 1000 at x 0 gives
		// a centre of 500 and a margin of 32. With encouragementLabelPercentX at 0.5 the label is
		// 500 wide with its left edge at 250. If the AllergyTreatment thumb ends at 240, the gap
		// of 10 is under 32, so the width becomes 2*(500-240-32)=456 and the left edge 272.
		float suggestionWidth = mainContentRect.width * encouragementLabelPercentX;
		float left = mainContentRect.center.x - suggestionWidth/2;
		float margin = mainContentRect.width*(0.05f-0.018f);
		if (left - section[(int)SectionEnum.AllergyTreatment].thumbRect.xMax < margin)
		{
			suggestionWidth = 2 * (mainContentRect.center.x - section[(int)SectionEnum.AllergyTreatment].thumbRect.xMax - margin);
			left = mainContentRect.center.x - suggestionWidth / 2;
		}
		if (section[(int)SectionEnum.TrainingGames].thumbRect.x - (left+suggestionWidth) < margin)
		{
			suggestionWidth = 2 * (section[(int)SectionEnum.TrainingGames].thumbRect.x - mainContentRect.center.x - margin);
			left = mainContentRect.center.x- suggestionWidth / 2;
		}
		// The border is a fraction of the final label width. It is reused below as text padding,
		// as the gap between buttons and as the spacing between rows.
		float border = encouragementLabelInnerBorderWidth*suggestionWidth;
		// The text area is eight lines high. The rect sits at the bottom of mainContentRect, with
		// 1% of its height as a bottom margin and one border above and below the text.
		float textHeight = encouragementStyle.lineHeight * 8;
		UnityEngine.RectOffset newEncouragementPadding = new UnityEngine.RectOffset();
		newEncouragementPadding.left = (int)border;
		newEncouragementPadding.top = (int)border;
		newEncouragementPadding.right = (int)border;
		newEncouragementPadding.bottom = (int)border;
		float bottomMargin = mainContentRect.height * 0.01f;
		encouragementLabelRect = new UnityEngine.Rect(mainContentRect.x + (mainContentRect.width / 2) - (suggestionWidth / 2),
			mainContentRect.y + mainContentRect.height - textHeight - border - bottomMargin - border,
			suggestionWidth, textHeight + border * 2);
		// The suggestion button gets the label's inner width and a zero height before its Bounds
		// height is read. The label then grows upward by that height plus one border, to hold the
		// button at its top.
		showSuggestionButton.Frame = new Rect(0,0, encouragementLabelRect.width - 2 * border, 0);
		encouragementLabelRect.height += border + showSuggestionButton.Bounds.height;
		encouragementLabelRect.y -= border + showSuggestionButton.Bounds.height;

		// First pass: every visible option button is measured with auto-fit off, and the tallest
		// result becomes the shared row height.
		float maxEncouragementRectHeight = 0.0f;
		UnityEngine.Vector2 availableSize = new UnityEngine.Vector2(mainContentRect.width, 0.0f);
		UnityEngine.Vector2 sizeThatFits = new UnityEngine.Vector2(0.0f, 0.0f);
		// This ends as 0 when no option button is visible and 1 when only heart-rate source
		// buttons are. It ends as 2 whenever the feedback or difficulty button is visible, because
		// the increment can only follow one of those two setting it to 1.
		int moreThanOneButtonDisplayed = 0;
		if (feedbackButton != null && feedbackButton.Visible)
		{
			if (moreThanOneButtonDisplayed == 0) moreThanOneButtonDisplayed = 1;
			
			feedbackButton.AutoFitsByWidth = false;
			feedbackButton.AutoFitsByHeight = false;

			sizeThatFits = feedbackButton.GetSizeThatFits(availableSize);
			if (sizeThatFits.y > maxEncouragementRectHeight)
			{
				maxEncouragementRectHeight = sizeThatFits.y;
			}
		}

		if (difficultyLevelsButton != null && difficultyLevelsButton.Visible)
		{
			if(moreThanOneButtonDisplayed == 0) moreThanOneButtonDisplayed = 1;
			
			difficultyLevelsButton.AutoFitsByWidth = false;
			difficultyLevelsButton.AutoFitsByHeight = false;
			
			sizeThatFits = difficultyLevelsButton.GetSizeThatFits(availableSize);
			if (sizeThatFits.y > maxEncouragementRectHeight)
			{
				maxEncouragementRectHeight = sizeThatFits.y;
			}
		}

		if (moreThanOneButtonDisplayed != 0)
		{
			++moreThanOneButtonDisplayed;
		}

		if (heartRateSourceButton != null && heartRateSourceButton.Visible)
		{
			if(moreThanOneButtonDisplayed == 0) moreThanOneButtonDisplayed = 1;

			heartRateSourceButton.AutoFitsByWidth = false;
			heartRateSourceButton.AutoFitsByHeight = false;
			
			sizeThatFits = heartRateSourceButton.GetSizeThatFits(availableSize);
			if (sizeThatFits.y > maxEncouragementRectHeight)
			{
				maxEncouragementRectHeight = sizeThatFits.y;
			}
		}

		if (user2HeartRateSourceButton != null && user2HeartRateSourceButton.Visible)
		{
			if (moreThanOneButtonDisplayed == 0) moreThanOneButtonDisplayed = 1;

			user2HeartRateSourceButton.AutoFitsByWidth = false;
			user2HeartRateSourceButton.AutoFitsByHeight = false;

			sizeThatFits = user2HeartRateSourceButton.GetSizeThatFits(availableSize);
			if (sizeThatFits.y > maxEncouragementRectHeight)
			{
				maxEncouragementRectHeight = sizeThatFits.y;
			}
		}


		// The lowest bottom edge among the sections' usage rects is the line that the button rows
		// above the label must not cross.
		float maxUsageRectYMax = 0.0f;
		for (int i = 0; i < section.Length; ++i)
		{
			if (section[i].usageRect.yMax > maxUsageRectYMax)
			{
				maxUsageRectYMax = section[i].usageRect.yMax;
			}
		}

		// Determine whether the buttons will fit neatly in the encouragement rect or if the rect should be extended up
		float buttonRectMargin = (2 * border) / 3;
		// A row is the tallest button plus a gap of two thirds of a border.
		float buttonRectHeight = buttonRectMargin + maxEncouragementRectHeight;

		// This is one row height when the counter is 2, zero when it is 1 and negative when it is
		// 0.
		float fullButtonRectsHeight = (moreThanOneButtonDisplayed - 1) * buttonRectHeight;

		// When the rows would reach into the usage rects, the label's top moves down by
		// fullButtonRectsHeight and its height shrinks by the same amount. Its bottom edge stays
		// where it was.
		if (encouragementLabelRect.y -  (buttonRectHeight * moreThanOneButtonDisplayed) < maxUsageRectYMax + (2 * border) / 3)
		{
			// We can't fit the encouragement and the buttons in the same space, so extend the rect upwards
			encouragementLabelRect.height -= fullButtonRectsHeight;
			encouragementLabelRect.y += fullButtonRectsHeight;
		}

		// The suggestion button is placed inside the label's top-left border only once the label's
		// final position is known.
		showSuggestionButton.Position = new Vector2(encouragementLabelRect.x + border, encouragementLabelRect.y + border);


		// Second pass: the heart-rate source buttons form the row directly above the label, placed
		// left to right from the label's left edge and separated by one border. Each width is read
		// from Bounds after the Frame is set with auto height on.
		left = encouragementLabelRect.x;
		float top = encouragementLabelRect.y - (2 * border) / 3 - maxEncouragementRectHeight;
		float totalWidth = 0.0f;

		bool actuallyDisplayed = false;

		if (heartRateSourceButton != null && heartRateSourceButton.Visible)
		{
			actuallyDisplayed = true;
			heartRateSourceButton.AutoFitsByWidth = false;
			heartRateSourceButton.AutoFitsByHeight = true;
			if (totalWidth > 0.0f)
			{
				left += border;
				totalWidth += border;
			}
			
			heartRateSourceButton.Frame = new UnityEngine.Rect(left, top, availableSize.x, maxEncouragementRectHeight);
			left += heartRateSourceButton.Bounds.width;
			totalWidth += heartRateSourceButton.Bounds.width;
		}

		if (user2HeartRateSourceButton != null && user2HeartRateSourceButton.Visible)
		{
			actuallyDisplayed = true;
			user2HeartRateSourceButton.AutoFitsByWidth = false;
			user2HeartRateSourceButton.AutoFitsByHeight = true;
			if (totalWidth > 0.0f)
			{
				left += border;
				totalWidth += border;
			}

			user2HeartRateSourceButton.Frame = new UnityEngine.Rect(left, top, availableSize.x, maxEncouragementRectHeight);
			left += user2HeartRateSourceButton.Bounds.width;
			totalWidth += user2HeartRateSourceButton.Bounds.width;
		}

		// A row wider than the label is placed again from a left edge that centres it on the
		// label, so it overhangs both sides equally; only positions change. Example: a label at x
		// 100 and 400 wide with a 500-wide row gives a new left edge of 100+200-250=50.
		if (totalWidth > encouragementLabelRect.width)
		{
			// the total length of buttons in this line didn't fit in the allocated space so centre these buttons
			left = encouragementLabelRect.x + encouragementLabelRect.width / 2 - totalWidth / 2;
			totalWidth = 0.0f;
			
			if (heartRateSourceButton != null && heartRateSourceButton.Visible)
			{
				if (totalWidth > 0.0f)
				{
					left += border;
					totalWidth += border;
				}
				
				heartRateSourceButton.Position = new UnityEngine.Vector2(left, top);
				left += heartRateSourceButton.Bounds.width;
				totalWidth += heartRateSourceButton.Bounds.width;
			}
			
			if (user2HeartRateSourceButton != null && user2HeartRateSourceButton.Visible)
			{
				if (totalWidth > 0.0f)
				{
					left += border;
					totalWidth += border;
				}
				
				user2HeartRateSourceButton.Position = new UnityEngine.Vector2(left, top);
				left += user2HeartRateSourceButton.Bounds.width;
				totalWidth += user2HeartRateSourceButton.Bounds.width;
			}
		}


		// The feedback and difficulty row starts again at the label's left edge. It moves up one
		// more row only when a heart-rate button was placed; otherwise it takes the row directly
		// above the label.
		left = encouragementLabelRect.x;
		if (actuallyDisplayed)
		{
			top -= (2 * border) / 3 + maxEncouragementRectHeight;
		}
		totalWidth = 0.0f;

		if (feedbackButton != null && feedbackButton.Visible)
		{
			feedbackButton.AutoFitsByWidth = false;
			feedbackButton.AutoFitsByHeight = true;

			feedbackButton.Frame = new UnityEngine.Rect(left, top, availableSize.x, maxEncouragementRectHeight);
			left += feedbackButton.Bounds.width;
			totalWidth += feedbackButton.Bounds.width;
		}

		if (difficultyLevelsButton != null && difficultyLevelsButton.Visible)
		{
			difficultyLevelsButton.AutoFitsByWidth = false;
			difficultyLevelsButton.AutoFitsByHeight = true;

			if (totalWidth > 0.0f)
			{
				left += border;
				totalWidth += border;
			}
			
			difficultyLevelsButton.Frame = new UnityEngine.Rect(left, top, availableSize.x, maxEncouragementRectHeight);
			left += difficultyLevelsButton.Bounds.width;
			totalWidth += difficultyLevelsButton.Bounds.width;
		}

		// Same centring as for the heart-rate row, applied to the feedback and difficulty buttons.
		if (totalWidth > encouragementLabelRect.width)
		{
			// the total length of buttons in this line didn't fit in the allocated space so centre these buttons
			left = encouragementLabelRect.x + encouragementLabelRect.width / 2 - totalWidth / 2;
			totalWidth = 0.0f;
			if (feedbackButton != null && feedbackButton.Visible)
			{
				feedbackButton.Position = new UnityEngine.Vector2(left, top);
				left += feedbackButton.Bounds.width;
				totalWidth += feedbackButton.Bounds.width;
			}

			if (difficultyLevelsButton != null && difficultyLevelsButton.Visible)
			{
				if ( totalWidth > 0.0f)
				{
					left += border;
					totalWidth += border;
				}
				difficultyLevelsButton.Position = new UnityEngine.Vector2(left , top);
				left += difficultyLevelsButton.Bounds.width;
				totalWidth += difficultyLevelsButton.Bounds.width;
			}
		}

		// The extra top padding keeps the label text below the suggestion button, which sits
		// inside the label's top border.
		newEncouragementPadding.top += (int)(border + showSuggestionButton.Bounds.height);
		encouragementStyle.padding = newEncouragementPadding;

		// Open dialogs follow mainContentRect, so they are placed again whenever the page is laid
		// out.
		if (currentDialogWindow != null)
			currentDialogWindow.ContentRect = mainContentRect;

		if (purchaseDlg != null)
			purchaseDlg.ParentRect = mainContentRect;

		if (downloadDlg != null)
			downloadDlg.ParentRect = mainContentRect;

		if (browserOpenedDlg != null)
			browserOpenedDlg.ParentRect = mainContentRect;
	}

	/// <summary>
	/// Places the history panel for one popup item and lays out its three text lines from the
	/// item's stat. By default the panel overlaps the item's right edge by
	/// itemsHistoryBackgroundOffsetX and starts itemsHistoryBackgroundOffsetY above the item.
	/// </summary>
	private void CalculateItemHistoryRects(ref PopupMenu popup, int itemIndex)
	{

		FeedbackClass curf = SVClient.instance.FindFeedbackClass(StatisticsFeedback);

		popup.items[itemIndex].historyRect = new UnityEngine.Rect(popup.items[itemIndex].rect.x + popup.items[itemIndex].rect.width - itemsHistoryBackgroundOffsetX,
																	popup.items[itemIndex].rect.y - itemsHistoryBackgroundOffsetY,
																	itemsHistoryBackgroundSize.x, itemsHistoryBackgroundSize.y);

		// Right-to-left popups, and panels that would pass the screen's right edge, are mirrored
		// to the item's left side with the same overlap. They are clamped at x 0.
		if (popup.rightLeftOriented || popup.items[itemIndex].historyRect.xMax > UnityEngine.Screen.width)
		{
			popup.items[itemIndex].historyRect.x = popup.items[itemIndex].rect.x - itemsHistoryBackgroundSize.x + itemsHistoryBackgroundOffsetX;
			if (popup.items[itemIndex].historyRect.x < 0)
				popup.items[itemIndex].historyRect.x = 0;
		}

		// A panel that would pass the screen bottom is moved up, so its bottom lies
		// itemsHistoryBackgroundOffsetY below the item's bottom.
		if (popup.items[itemIndex].historyRect.y + popup.items[itemIndex].historyRect.height > UnityEngine.Screen.height)
			popup.items[itemIndex].historyRect.y = popup.items[itemIndex].rect.y + popup.items[itemIndex].rect.height + itemsHistoryBackgroundOffsetY - popup.items[itemIndex].historyRect.height;


		// The HRV line is the average HRV followed by the short characteristic of the statistics
		// feedback class.
		popup.items[itemIndex].hrvText = $"{popup.items[itemIndex].stat.avgHRVAverage} {curf.ShortCharacteristic}";
		UnityEngine.Vector2 contentSize = sectionItemsHistoryHRVStyle.CalcSize(new UnityEngine.GUIContent(popup.items[itemIndex].hrvText));
		popup.items[itemIndex].hrvRect = new UnityEngine.Rect(popup.items[itemIndex].historyRect.x, popup.items[itemIndex].historyRect.y + itemsHistorySpacingY,
																popup.items[itemIndex].historyRect.width, contentSize.y + itemsHistorySpacingY);

		// The count shown is the session count capped at 3, and the singular is used only for
		// exactly one. So 1 gives "last 1 session", 2 gives "last 2 sessions" and 7 gives "last 3
		// sessions".
		if (popup.items[itemIndex].stat.sessionCount == 1)
		{
			popup.items[itemIndex].hrvLast3Text = $"{popup.items[itemIndex].stat.avgLast3HRVAverage} last {popup.items[itemIndex].stat.sessionCount} session";
		}
		else
		{
			popup.items[itemIndex].hrvLast3Text = $"{popup.items[itemIndex].stat.avgLast3HRVAverage} last {(popup.items[itemIndex].stat.sessionCount < 3 ? popup.items[itemIndex].stat.sessionCount : 3)} sessions";
		}
		contentSize = sectionItemsHistoryHRVLast3Style.CalcSize(new UnityEngine.GUIContent(popup.items[itemIndex].hrvLast3Text));
		popup.items[itemIndex].hrvLast3TextRect = new UnityEngine.Rect(popup.items[itemIndex].historyRect.x, popup.items[itemIndex].historyRect.y + popup.items[itemIndex].hrvRect.height + itemsHistorySpacingY,
																		popup.items[itemIndex].historyRect.width, contentSize.y + itemsHistorySpacingY);

		// Disabled items get no usage text, and their usageRect takes the whole panel rect.
		if (popup.items[itemIndex].style != ItemStyle.Disabled)
		{
			popup.items[itemIndex].usageText = $"used {popup.items[itemIndex].stat.sessionCount} times for {popup.items[itemIndex].stat.totalDuration}";
			contentSize = sectionItemsHistoryUsageStyle.CalcSize(new UnityEngine.GUIContent(popup.items[itemIndex].usageText));
			// The usage line starts below both the HRV line and the last-3 line.
			popup.items[itemIndex].usageRect = new UnityEngine.Rect(popup.items[itemIndex].historyRect.x, popup.items[itemIndex].hrvRect.y + popup.items[itemIndex].hrvRect.height + popup.items[itemIndex].hrvLast3TextRect.height,
																	popup.items[itemIndex].historyRect.width, contentSize.y + itemsHistorySpacingY);
		} else
		{
			popup.items[itemIndex].usageRect = popup.items[itemIndex].historyRect;
		}
	}

	/// <summary>
	/// Draws in a fixed order on each GUI event: the label, then the tiles, then display-only
	/// option buttons, then the open popup. The option buttons and the suggestion button are drawn
	/// again with input only when no popup is open. A popup therefore paints over the buttons, and
	/// the buttons take input only while nothing covers them.
	/// </summary>
	public override void PassOnGUIPage()
	{
		// As in LayoutPage, the loading states draw only the loading message.
		if (currentSection == PageSection.Loading || currentSection == PageSection.Initializing || currentSection == PageSection.InitializingGameEntries)
		{
			UnityEngine.GUI.Label(loadingMessageRect, loadingMessage, chooserModeTextStyle.Internal);
			return;
		}
		SVClient.RunMode mode = SVClient.RunMode.Normal;
		if (SVClient.instance != null && SVClient.instance.IsConnected())
			mode = SVClient.instance.GetRunMode();

		// In Review mode the encouragement label is drawn only when a feedback button exists.
		if (mode != SVClient.RunMode.Review || feedbackButton != null)
		
		{
			UnityEngine.GUI.Label(encouragementLabelRect, SVClient.instance.GetEncouragementText(), encouragementStyle.Internal);
		}

		// oldType keeps the event type from the start of the call. Before each later control a
		// Used type is set back to it, so a control that consumed the event does not hide it from
		// the controls after it.
		UnityEngine.EventType oldType;
		oldType	= UnityEngine.Event.current.type;

		// The suggestion button is drawn here for display only, so the label shows it even under a
		// popup. It gets input only in the final step.
		showSuggestionButton.AcceptsUserInput = false;
		showSuggestionButton.OnGUI();

		// Only draw visible sections, as overlapping is likely and children are drawn on top of the parent.
		SectionEnum firstOverSectionPopup = SectionEnum.Count;
		for (int i = 0; i < (int)SectionEnum.Count; ++i)
		{
			if (section[i].button.active && section[i].popup.visible)
			{
				firstOverSectionPopup = (SectionEnum)i;
				break;
			}
		}
		// Draw the background of the main menu first
		for (int i = 0; i < (int)SectionEnum.Count; ++i)
		{
			if (section[i].button.active)
			{
				if (Game.IsOpening)
				{
					// Still drawing during fade in, but don't accept input
					UnityEngine.GUI.enabled = false;
				}
				UnityEngine.GUI.Box(section[i].thumbRect, "", section[i].style);
				if (firstOverSectionPopup != SectionEnum.Count || (section[i].itemsRectAdjusted && section[i].popup.visible))
				{
					// If the menu is going to get overdrawn, don't make it a button
					section[i].button.GUIButtonAsBox();
				} else
				{
					section[i].button.GUIButton();
				}
				UnityEngine.GUI.DrawTexture(section[i].hrvRect, sectionHRV);
				UnityEngine.GUI.DrawTexture(section[i].usageRect, sectionUsage);

				UnityEngine.GUI.Label(section[i].hrvTextRect, section[i].hrvText, sectionHRVStyle.Internal);
				UnityEngine.GUI.Label(section[i].hrvLast3TextRect, section[i].hrvLast3Text, sectionHRVLast3Style.Internal);
				UnityEngine.GUI.Label(section[i].usageTextRect, section[i].usageText, sectionUsageStyle.Internal);
			}
		}

		// Holds the index of the section whose popup is drawn this time, or section.Length for
		// none. Hovering an active tile opens its popup. This loop clears a popup only when the
		// GUI is disabled in Normal or Review mode, while the game is opening, or when the tile is
		// inactive. The loop stops at the first visible popup, so later sections keep their flag
		// unchanged.
		int firstOverSection = section.Length;
		for (int i = 0; i < (int)SectionEnum.Count; ++i)
		{
			if ((GUI.enabled == false && (mode == SVClient.RunMode.Normal || mode == SVClient.RunMode.Review)) || Game.IsOpening)
			{
				// Not drawing commands & not visible
				section[(int)i].popup.visible = false;
			}
			else if (!section[i].button.active)
			{
				section[i].popup.visible = false;
			}
			else
			{
				if (section[i].button.Over())
					section[i].popup.visible = true;

				if (section[i].popup.visible)
				{
					firstOverSection = i;

					break;
				}
			}
		}

		// Option buttons are rendered display-only first, so any popup drawn afterward appears
		// over them.
		if (heartRateSourceButton != null)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;

			heartRateSourceButton.AcceptsUserInput = false;
			heartRateSourceButton.Render();
		}

		if (user2HeartRateSourceButton != null)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;

			user2HeartRateSourceButton.AcceptsUserInput = false;
			user2HeartRateSourceButton.Render();
		}

		if (difficultyLevelsButton != null)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;

			difficultyLevelsButton.AcceptsUserInput = false;

			difficultyLevelsButton.Render();
		}

		if (feedbackButton != null)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;
			feedbackButton.AcceptsUserInput = false;

			feedbackButton.Render();
		}

		// shownPopupIndex keeps the popup from the previous call. The workshop list is therefore
		// requested once, when the Relaxation Practice popup first appears, not on every event.
		if (shownPopupIndex != firstOverSection)
		{
			shownPopupIndex = firstOverSection;
			// Refresh history / popular items only when first over that menu
			if (shownPopupIndex == (int)SectionEnum.RelaxationPractice)
			{
//				Refresh the workshop list, which will also cause the most recently accessed games to be read
				Singleton<CustomWorkshops>.Instance.RequestListOfWorkshops();
			}
		}

		if (firstOverSection < section.Length)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;
			
			if (section[firstOverSection].itemsRectAdjusted == false)
			{
				UnityEngine.GUI.DrawTexture(section[firstOverSection].itemsTopRect, itemsBackgroundTop);
			}
			// The tile's hover state goes to PrerenderPopup. In Review mode RenderPopup receives
			// true and any returned entry is ignored, so no entry is started.
			PrerenderPopup(ref section[firstOverSection].popup, section[firstOverSection].button.Over());
			IGameEntry selectedEntry = RenderPopup(ref section[firstOverSection].popup, mode == SVClient.RunMode.Review);
			if (selectedEntry != null && mode != SVClient.RunMode.Review)
			{
				HandleGameEntrySelection(selectedEntry, true);
			}
		}

		// Starts true only when no popup is open. Each dropdown below clears it when it returned a
		// choice or still has its list open, so the suggestion button takes no input while another
		// control is in use.
		bool renderCommonElements = firstOverSection >= section.Length;
		bool difficultyChanged = false;

		if (difficultyLevelsButton != null && firstOverSection >= section.Length)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;

			difficultyLevelsButton.AcceptsUserInput = true;

			object item;

			item = difficultyLevelsButton.Render().AsActiveItem();

			if (item != null)
			{
				// The chosen item is a string cast to a difficulty level. Only a valid level that
				// differs from the current one is applied.
				var selectedDifficultyLevel = (ActiveUser.DifficultyLevel)((string)item);

				if (selectedDifficultyLevel.IsValid && selectedDifficultyLevel != ActiveUser.instance.CurrentDifficultyLevel)
				{
					// difficultyChanged is set in two cases. One is a switch between a Smoothness
					// level and a HeartMath Coherence level. The other is any change while
					// coherence is in use with the Valence, HRVAutoRanged or HRVRaw feedback. The
					// flag makes the page Refresh at the very end of this call, after the dialog
					// is drawn.
					if (ActiveUser.instance.CurrentDifficultyLevel.Name.Contains("Smoothness") && selectedDifficultyLevel.Name.Contains("HeartMath Coherence")
						|| ActiveUser.instance.CurrentDifficultyLevel.Name.Contains("HeartMath Coherence") && selectedDifficultyLevel.Name.Contains("Smoothness"))
					{
						difficultyChanged = true;
					}
					ActiveUser.instance.CurrentDifficultyLevel = selectedDifficultyLevel;
					difficultyLevelsButton.Title = $"{Project.Config.Current.SmoothnessWordingCapitalized} Difficulty: {ActiveUser.instance.CurrentDifficultyLevel.Name}";
					if (ActiveUser.instance.IsUsingCoherence())
					{
						if (ActiveUser.instance.Feedback == "Valence" || ActiveUser.instance.Feedback == "HRVAutoRanged" ||
						    ActiveUser.instance.Feedback == "HRVRaw")
						{
							difficultyChanged = true;
						}
					}
					if (feedbackButton != null)
					{
						feedbackButton.DifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;
					}
					// Requests a new layout, so the button rows are recomputed with the new title.
					guiNeedsLayout = true;
				}
			}

			if (renderCommonElements)
				renderCommonElements = item == null && !difficultyLevelsButton.DropdownListVisible;
		}

		if (feedbackButton != null && firstOverSection >= section.Length)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;

			feedbackButton.AcceptsUserInput = true;
			FeedbackClass selectedFeedback = null;
		
			var item1 = feedbackButton.Render();
			if(item1.HasValue)
			{
				var feedbackMenuRenderRes = item1.Value;
				selectedFeedback = feedbackMenuRenderRes.selectedItem.AsSpecificFeedback(feedbackButton);
			}

			// A feedback choice is applied only when the client is connected. The first-change
			// dialog is queued only for a different name. The feedback is then stored, its channel
			// set loaded, the difficulty button shown, the cached statistics feedback cleared and
			// the coach status sent, and Refresh rebuilds the buttons.
			if (selectedFeedback != null && SVClient.instance != null && SVClient.instance.IsConnected())
			{
				if (ActiveUser.instance.Feedback != selectedFeedback.Name)
				{
					dialogWindowsToShow.Add(DialogWindowType.FirstFeedbackChange);
				}
				ActiveUser.instance.Feedback = selectedFeedback.Name;
				SVClient.instance.LoadFeedbackChannelSet(new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback)));

				if (difficultyLevelsButton != null)
				{
					difficultyLevelsButton.Visible = true;
				}
				statisticsFeedback = null;
				
				SVClient.instance.SVSendCoachStatus(MainMenuNav.MMPage.MainMenu.ToString());

				if (mode != SVClient.RunMode.Review)
				{
					showSuggestionButton.Visible = FeedbackAllowsSuggestions(ActiveUser.instance.Feedback);
				}

				Refresh();
			}

			if (renderCommonElements)
				renderCommonElements = selectedFeedback == null && !feedbackButton.DropdownListVisible;
		}

		// Picks the options that drive the heart-rate source buttons. bioSignalsOptions comes
		// first and cygnetCombiSensorOptions second, each with one button. Otherwise the two gp8
		// option sets each drive one button, one for each user.
		if (firstOverSection >= section.Length)
		{ // only active self-training while the main menu itself is being displayed
			if (bioSignalsOptions != null)
				DrawHeartRateSourceButton(heartRateSourceButton, oldType, bioSignalsOptions, ref renderCommonElements);
			else if (cygnetCombiSensorOptions != null)
				DrawHeartRateSourceButton(heartRateSourceButton, oldType, cygnetCombiSensorOptions, ref renderCommonElements);
			else
			{
				DrawHeartRateSourceButton(heartRateSourceButton, oldType, gp8HRSourceOptions, ref renderCommonElements);
				DrawHeartRateSourceButton(user2HeartRateSourceButton, oldType, gp8User2HRSourceOptions, ref renderCommonElements);
			}
		}

		if (renderCommonElements)
		{
			if (UnityEngine.Event.current.type == UnityEngine.EventType.Used)
				UnityEngine.Event.current.type = oldType;

			showSuggestionButton.AcceptsUserInput = true;
			// The suggestion button takes input only when renderCommonElements is still true.
			// Activating it with a connected client requests a suggestion.
			if (showSuggestionButton.OnGUI() == SVGUIElement.State.Active && SVClient.instance != null && SVClient.instance.IsConnected())
			{
				SVClient.instance.SVRequestSuggestion();
			}
		}
		// Keeps this call's run mode for later calls.
		oldRunMode = mode;

		if (currentDialogWindow != null)
			currentDialogWindow.Render();

		if (difficultyChanged)
		{
			Refresh();
		}
	}

	/// <summary>
	/// Passes the new categories to GameEntries, rebuilds the sections and then their items, and
	/// flags a new layout for the rebuilt sections.
	/// </summary>
	private void UpdateTrainingCategories(TeldeTix.Collections.IReadOnlyDictionary<string, ITrainingCategory> categories)
	{
		GameEntries.UpdateTrainingCategories(categories);

		CreateSections();
		UpdateSectionsItems();

		guiNeedsLayout = true;
	}

	/// <summary>
	/// Rebuilds the option buttons and restarts initialization. Review mode or a simulation goes to
	/// InitializingReview, anything else to InitializingGameEntries. GameEntries is cleared, and
	/// the method always returns true.
	/// </summary>
	public override bool Refresh()
	{
		Debug.Log(string.Format("Reloading main menu"));

		SVClient.RunMode mode = SVClient.RunMode.Normal;
		bool isSimulation = false;
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			mode = SVClient.instance.GetRunMode();
			isSimulation = SVClient.instance.IsSimulation;
		}

		feedbackButton = null;
		CreateFeedbackButton();
		// The bio-signals source is tried first, and the gp8 buttons for both users are created
		// only when it yields no button. user2HeartRateSourceButton is assigned only on that path
		// and otherwise keeps its earlier value. cygnetCombiSensorOptions is not set here.
		heartRateSourceButton = CreateHeartRateSourceButton(out bioSignalsOptions);

		if (heartRateSourceButton == null)
		{
			heartRateSourceButton = CreateHeartRateSourceButton(out gp8HRSourceOptions);
			user2HeartRateSourceButton = CreateHeartRateSourceButton(out gp8User2HRSourceOptions);
		}


		if (mode == SVClient.RunMode.Review || isSimulation)
		{
			currentSection = PageSection.InitializingReview;
		} else
		{
			currentSection = PageSection.InitializingGameEntries;
		}


		GameEntries.Clear();

		return true;
	}
}
