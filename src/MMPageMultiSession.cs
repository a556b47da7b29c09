/*
 * Shows a progress review across many training sessions: a bar graph of each session's
 * percent-to-target average, a history dropdown that filters by training category, an optional
 * feedback menu, and a coaching message chosen from the averages. The page moves through three
 * states. In HistorySectionInit, PassUpdate polls until every category's total-duration statistic
 * has arrived. It then builds the dropdown items and enters Loading, which starts or resumes a
 * SessionReview. PassOnGUIPage enters Main once the review is ready. In Main, LayoutPage computes
 * every rectangle and PassOnGUIPage draws from them. Menu selections restart the review, and
 * barGraphNeedsResetting defers the graph reset to PassUpdate.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.Widgets.Primitives;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;
using TeldeTix.SessionStatistics;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;

public class MMPageMultiSession : MMPageBase 
{
	/// <summary>
	/// The page moves only forward, HistorySectionInit then Loading then Main, and every change
	/// goes through SetCurrentSection.
	/// </summary>
	public enum PageSection {
		HistorySectionInit = 0,
		Loading,
		Main
	}
	
	/// <summary>
	/// Starts waiting for history statistics. InitPage can jump straight to Loading if the
	/// statistics are already complete.
	/// </summary>
	PageSection currentSection = PageSection.HistorySectionInit;

	Rect reviewBGRect = new Rect(0, 0, 0, 0);
	Texture reviewBGImage;
	/// <summary>
	/// Fractions of mainContentRect used for reviewBGRect in LayoutPage: 90% of its width and 77%
	/// of its height.
	/// </summary>
	float backgroundPercentX = 0.9f;
	float backgroundPercentY = 0.77f;

	Texture historyBGImage;
	Rect graphBGRect = new Rect(0,0,0,0);
	Texture graphBGImage;
	
	/// <summary>
	/// Base title. LayoutPage appends ": " and sessionNameTitle when that is not empty, for example
	/// "Progress Review: Workshops".
	/// </summary>
	String multiSessionTitle = "Progress Review";
	String titleText;
	/// <summary>
	/// Set by SetSessionType from the current training category's display name. It is left empty
	/// for the "All" category, so the title stays bare.
	/// </summary>
	String sessionNameTitle = "";
	String suggestionText = "";

	String loadingText = "";
	
	Rect titleRect = new Rect(0,0,0,0);
	Rect reviewRect = new Rect(0,0,0,0);
	Rect suggestionRect = new Rect(0,0,0,0);
	Rect loadingRect = new Rect(0,0,0,0);
	Rect avgTextRect = new Rect(0,0,0,0);
	Rect tooltipRect = new Rect(0,0,0,0);
	
	MMReviewNavigationBar navBar = new MMReviewNavigationBar();
	/// <summary>
	/// The nav bar and lower button height is mainContentRect.width * backButtonPercentX /
	/// backButtonRatio. For a width of 1000 that is 1000 * 0.1 / 2 = 50.
	/// </summary>
	float backButtonPercentX = 0.1f;
	float backButtonRatio = 2f;

	RollButton userButton = new RollButton();
	RollButton reviewTestButton = new RollButton();
	RollButton weeklyReportButton = new RollButton();
	
	/// <summary>
	/// Category name, optionally followed by the rounded average percentage. LayoutPage builds it
	/// and it is drawn under the graph.
	/// </summary>
	string textHRVAvg;

	SimpleButton buttonDetailedView;
	SimpleButton.LayoutDetails buttonDetailedViewLayoutDetails;
    /// <summary>
    /// Whether the detailed-view button is drawn. InitPage sets it from the filter, and LayoutPage
    /// recomputes it from whether any sessions exist.
    /// </summary>
    bool buttonDetailedViewShown = false;
	
	/// <summary>
	/// Height of the user and history buttons as a fraction of reviewBGRect's height.
	/// </summary>
	float upperButtonsPercentY = 0.1f;

	GUIStyle titleStyle = new GUIStyle();
	GUIStyle suggestionTextStyle = new GUIStyle();
	GUIStyle avgTextStyle = new GUIStyle();
	GUIStyle tooltipStyle = new GUIStyle();
	
	GUIStyle buttonDetailedViewStyle;
	
	
	/// <summary>
	/// Groups the history button, its dropdown and the items behind it. Each dropdown entry carries
	/// its index into itemData, and SectionButtonClicked uses that index to find the selected
	/// filter.
	/// </summary>
	struct Section { 
		public RollButton		button;
		public DropdownList		popUp;
		public SectionItem[] 	itemData;
	}
	
	/// <summary>
	/// Lets PopulateHistorySectionItemsList fill any item type that can be built with new() and
	/// given a text and a filter.
	/// </summary>
	public interface ISectionItem {
		string text { get; set; }
		TrainingCategoryFilter trainingCategoryFilter { get; set; }
	}
	
	/// <summary>
	/// self keeps the handle that DropdownList.Add returned for this item.
	/// </summary>
	public struct SectionItem : ISectionItem {
		public string text { get; set; }
		public DropdownList.Item self;
		public TrainingCategoryFilter trainingCategoryFilter { get; set; }
	}
	
	/// <summary>
	/// Orders section items by their training-category filters alone, delegating to the wrapped
	/// comparer; text and self play no part.
	/// </summary>
	public struct SectionItemComparer : IComparer<SectionItem> {
		public SectionItemComparer(IComparer<TrainingCategoryFilter> comparer) {
			this.comparer = comparer;
		}
		
		int IComparer<SectionItem>.Compare(SectionItem x, SectionItem y) {
			return comparer.Compare(x.trainingCategoryFilter, y.trainingCategoryFilter);
		}
		
		IComparer<TrainingCategoryFilter> comparer;
	}
	
	/// <summary>
	/// A struct field, so InitPage and InitHistorySection change its members in place through the
	/// field itself.
	/// </summary>
	Section historySection;
	
	/// <summary>
	/// Builds the feedback menu at most once, and only when connected to a pioneer version.
	/// Otherwise feedbackMenu stays null, and every feedback-menu step in layout, drawing and
	/// readiness is skipped. The menu starts on "All Sessions". When a GP8 device exists it uses
	/// the wider group ordering.
	/// </summary>
	void CreateFeedbackMenu() {
		if (SVClient.instance == null || !SVClient.instance.IsConnected())
			return;
		
		if (feedbackMenu != null)
			return;

        if (!SVClient.instance.IsPioneerVersion)
            return;

        feedbackMenu = new FeedbackMenu();
		feedbackMenu.ShowStatisticalFeedbacksOnly = true;
		feedbackMenu.AutoFitsByHeight = true;
		feedbackMenu.ActivationManager = SVClient.instance;
		feedbackMenu.FeedbackClassRegistry = SVClient.instance;
		feedbackMenu.StatisticProvider = SVClient.instance;
		// Feedbacks that were never trained are hidden in review run mode or in simulation.
		feedbackMenu.IgnoreNeverTrainedFeedbacks = SVClient.instance.GetRunMode() == SVClient.RunMode.Review || SVClient.instance.IsSimulation;
		feedbackMenu.SelectItem(AllSessionsFeedbackFeedbackMenuItem);
		feedbackMenu.ShowDescriptions = false;
		if (SVClient.instance.DeviceExists("GP8")) {
			feedbackMenu.GroupOrdering = new string[][] {
				new string[] { "HRV", "SCL", "SCLAuto" },
				new string[] { "Temp", "TempAuto", "EMG", "EMGAuto", "EMGAutoTensing", "EMGSum", "EMGDiff" }
			};
		} else {
			feedbackMenu.GroupOrdering = new string[][] {
				new string[] { "HRV", "SCL" }
			};
		}
		feedbackMenu.IgnoredFeedbacks = new string[] { "SpO2", "EMGCH2" };
	}

	/// <summary>
	/// Places the menu on the same row as the detailed-view button, reusing that button's y and
	/// height. The menu starts at the graph's left edge and spans the review width. It must run
	/// after LayoutPage has set buttonDetailedView.rect.
	/// </summary>
	void LayoutFeedbackMenu() {
		if (feedbackMenu == null)
			return;

		Rect frame = buttonDetailedView.rect;
		frame.x = barGraph.GetGraphRect().x;
		frame.width = reviewRect.width;
		feedbackMenu.Frame = frame;
	}
	
	/// <summary>
	/// Renders the menu and reacts only to an actual selection. The review is restarted with a
	/// filter on the chosen feedback; "any feedback" is passed as an empty string. The graph is not
	/// reset here but flagged, so PassUpdate resets it once the new review is ready.
	/// </summary>
	void DrawFeedbackMenu() {
		if (feedbackMenu == null)
			return;

		FeedbackMenu.RenderResult? result = feedbackMenu.Render();
		if (!result.HasValue)
			return;

		FeedbackMenu.Item selectedItem = result.Value.selectedItem;
		if (selectedItem.type == FeedbackMenu.Item.Type.NoSelection)
			return;

		SessionReview.Filter filter = SessionReview.FilterByUserPreferredFeedback(selectedItem.type == FeedbackMenu.Item.Type.AnyFeedback ? "" : selectedItem.AsSpecificFeedback());
		filter.IncludeSessionsWithNullFeedback = true;
		// The running review is ended before the new one begins, so the new filter replaces the
		// old one.
		SessionReview.EndReview();
		SessionReview.BeginReview(filter);
		barGraphNeedsResetting = true;
		
		SetSessionType();
		guiNeedsLayout = true;
	}
	
	/// <summary>
	/// Shared by CreateFeedbackMenu and BeginReview, so that selecting "all sessions" in the menu
	/// always uses the same item.
	/// </summary>
	static readonly FeedbackMenu.Item AllSessionsFeedbackFeedbackMenuItem = FeedbackMenu.Item.AnyFeedback.Shown.WithText("All Sessions");
	
	/// <summary>
	/// Public entry with no menu to keep in sync. It keeps the current filter when one exists.
	/// </summary>
	public static void BeginReview(bool force = false) {
		BeginReview(null, force);
	}

	/// <summary>
	/// Like BeginReview, except that a non-empty current filter is discarded and the default filter
	/// is always used.
	/// </summary>
	public static void BeginReviewIgnoreCurrentFilter(bool force = false) {
		BeginReview(null, true, force);
	}
	
	static void BeginReview(FeedbackMenu feedbackMenu, bool force) {
		BeginReview(feedbackMenu, false, force);
	}
	
	/// <summary>
	/// When no review is active, or force is set, the current review is ended. If the current
	/// filter is non-empty and may be kept, the menu selection is synced to it and the last
	/// category review resumes. Otherwise a new review starts. For a connected pioneer version with
	/// GP8 there is no statistic feedback; in every other case it uses HRV. If a review is already
	/// active and force is false, only the menu selection is synced.
	/// </summary>
	static void BeginReview(FeedbackMenu feedbackMenu, bool ignoreCurrentFilter, bool force) {
		if (!SessionReview.IsActive() || force) {
			SessionReview.EndReview();
			
			if (!ignoreCurrentFilter) {
				var filter = SessionReview.CurrentFilter;
				if (!filter.IsEmpty) {
					if (feedbackMenu != null) {
						if (!string.IsNullOrEmpty(filter.SessionFeedback))
							feedbackMenu.SelectItem(FeedbackMenu.Item.SpecificFeedback(SessionReview.CurrentFilter.SessionFeedback).Shown);
						else
							feedbackMenu.SelectItem(AllSessionsFeedbackFeedbackMenuItem);
					}
					// This resumes through SessionReview's own last-category path rather than
					// passing a filter.
					SessionReview.BeginLastCategoryReview();
					return;
				}
			}
			
			if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.IsPioneerVersion && SVClient.instance.DeviceExists("GP8")) {
				var filter = new SessionReview.Filter();
				filter.IncludeSessionsWithNullFeedback = true;
				SessionReview.BeginReview(filter);
			} else {
				var filter = new SessionReview.Filter();
				filter.StatisticFeedback = "HRV";
				filter.IncludeSessionsWithNullFeedback = true;
				SessionReview.BeginReview(filter);
			}
		} else {
			var filter = SessionReview.CurrentFilter;
			if (!filter.IsEmpty && feedbackMenu != null) {
				if (!string.IsNullOrEmpty(filter.SessionFeedback))
					feedbackMenu.SelectItem(FeedbackMenu.Item.SpecificFeedback(SessionReview.CurrentFilter.SessionFeedback).Shown);
				else
					feedbackMenu.SelectItem(AllSessionsFeedbackFeedbackMenuItem);
			}
		}
		
	}
	
	/// <summary>
	/// Returns true only when every total-duration statistic that CollectHistorySectionItems will
	/// read is complete. A pending result counts as missing and is not requested again. A result
	/// that is neither pending nor complete triggers RequestStatistics. Because PassUpdate calls
	/// this every update while in HistorySectionInit, repeated calls act as polling until
	/// everything has arrived.
	/// </summary>
	public static bool CheckAllHistorySectionStatisticsReceived(IEnumerable<string> categoriesOfInterest, ITrainingCategoryManager trainingCategoryMgr, ISessionStatisticProvider statisticProvider)
	{
		var parameters = new StatisticParameter[] {
			new StatisticParameter(StatisticType.Duration, StatisticMethod.Total)
		};
		
		bool allReceived = true;
		foreach(string categoryName in categoriesOfInterest) {
			var category = trainingCategoryMgr.FindCategory(categoryName);
			// ItemCount minus SeparatorItemCount is the number of real items. A category without
			// any real items is ignored entirely.
			if (category == null || category.ItemCount - category.SeparatorItemCount <= 0)
				continue;

			var filter = new TrainingCategoryFilteringParameters() {
				IncludeSessionsWithNullFeedback = true,
				TrainingCategoryFilter = new TrainingCategoryFilter(category)
			};
			RequestResult<Statistic> categoryTotalResult = statisticProvider.GetStatistic(filter, parameters[0]);
			if (categoryTotalResult.IsPending) {
				allReceived = false;
				continue;
			}

			if (!categoryTotalResult.IsComplete) {
				allReceived = false;
				statisticProvider.RequestStatistics(filter, parameters);
				continue;
			}

			// Per-item totals are skipped under the same conditions that make
			// CollectHistorySectionItems stop before its item loop: no samples, or a single real
			// item.
			if (((Statistic)categoryTotalResult).Data.SampleCount <= 0 || category.ItemCount - category.SeparatorItemCount == 1)
				continue;

			for (int i = 0; i < category.ItemCount; ++i) {
				ITrainingCategoryItem item = category.GetItemAt(i);
				if (item == category.SeparatorItem)
					continue;

				filter = new TrainingCategoryFilteringParameters() {
					IncludeSessionsWithNullFeedback = true,
					TrainingCategoryFilter = new TrainingCategoryFilter(item)
				};
				RequestResult<Statistic> itemTotalResult = statisticProvider.GetStatistic(filter, parameters[0]);
				if (itemTotalResult.IsPending) {
					allReceived = false;
					continue;
				}
				if (!itemTotalResult.IsComplete) {
					allReceived = false;
					statisticProvider.RequestStatistics(filter, parameters);
					continue;
				}
			}
		}
		
		return allReceived;
	}

	/// <summary>
	/// Requires every statistic to be complete and throws InvalidOperationException otherwise, so
	/// CheckAllHistorySectionStatisticsReceived must have returned true first. Each category with
	/// samples adds its own filter. Item filters are added only when at least two of its items have
	/// samples. Example: items A with 0 samples, B with 5 and C with 3. B is held back, and at C
	/// both B and C are added. If only B had samples, the category filter alone stands for it.
	/// Returns how many entries were added.
	/// </summary>
	public static int CollectHistorySectionItems<T>(IEnumerable<string> categoriesOfInterest, ITrainingCategoryManager trainingCategoryMgr, ISessionStatisticProvider statisticProvider, ICollection<T> items, Func<TrainingCategoryFilter, T> constructor)
	{
		var parameters = new StatisticParameter[] {
			new StatisticParameter(StatisticType.Duration, StatisticMethod.Total)
		};
		
		int count = 0;
		foreach(string categoryName in categoriesOfInterest) {
			var category = trainingCategoryMgr.FindCategory(categoryName);
			if (category == null || category.ItemCount - category.SeparatorItemCount <= 0)
				continue;

			var filter = new TrainingCategoryFilteringParameters() {
				IncludeSessionsWithNullFeedback = true,
				TrainingCategoryFilter = new TrainingCategoryFilter(category)
			};
			RequestResult<Statistic> categoryTotalResult = statisticProvider.GetStatistic(filter, parameters[0]);
			if (categoryTotalResult.IsPending || !categoryTotalResult.IsComplete)
				throw new InvalidOperationException();
			
			if (((Statistic)categoryTotalResult).Data.SampleCount <= 0)
				continue;

			items.Add(constructor(new TrainingCategoryFilter(category)));
			count++;
			
			if (category.ItemCount - category.SeparatorItemCount == 1)
				continue;

			// The first item with samples is held back until a second one appears. firstItemCount
			// then becomes non-zero, which stops the held item from being added twice.
			ITrainingCategoryItem firstItem = null;
			int firstItemCount = 0;
			for (int i = 0; i < category.ItemCount; ++i) {
				ITrainingCategoryItem item = category.GetItemAt(i);
				if (item == category.SeparatorItem)
					continue;

				filter = new TrainingCategoryFilteringParameters() {
					IncludeSessionsWithNullFeedback = true,
					TrainingCategoryFilter = new TrainingCategoryFilter(item)
				};
				RequestResult<Statistic> itemTotalResult = statisticProvider.GetStatistic(filter, parameters[0]);
				if (itemTotalResult.IsPending || !itemTotalResult.IsComplete)
					throw new InvalidOperationException();
				
				if (((Statistic)itemTotalResult).Data.SampleCount <= 0)
					continue;

				if (firstItem != null) {
					if (firstItemCount == 0) {
						items.Add(constructor(new TrainingCategoryFilter(firstItem)));
						firstItemCount++;
						count++;
					}
					items.Add(constructor(new TrainingCategoryFilter(item)));
					firstItemCount++;
					count++;
				} else {
					firstItem = item;
				}
			}
		}

		return count;
	}
	
	/// <summary>
	/// Builds the dropdown list. It holds an "All" entry with an empty filter, then every partial
	/// filter labelled with its category name, then every full filter labelled with its item name.
	/// inputs is enumerated twice, so it must be re-enumerable. Entries from the dictionary come
	/// out in no set order, and InitHistorySection sorts them afterwards.
	/// </summary>
	public static C PopulateHistorySectionItemsList<T, U, C>(IEnumerable<T> inputs, Func<T, TrainingCategoryFilter> inputAccessor, bool debugLog = false)
		where U: ISectionItem, new()
		where C: ICollection<U>, new()
	{
		var ret = new C();

		U allSessionHistoryItem = new U();
		allSessionHistoryItem.text = "All";
		allSessionHistoryItem.trainingCategoryFilter = new TrainingCategoryFilter();
		ret.Add(allSessionHistoryItem);
		
		foreach (var input in inputs) {
			var trainingCategoryFilter = inputAccessor(input);
			// The first pass takes only filters with IsPartial and labels them with
			// TrainingCategory.UserFriendlyName.
			if (!trainingCategoryFilter.IsPartial)
				continue;

			var sectionItem = new U();
			sectionItem.text = trainingCategoryFilter.TrainingCategory.UserFriendlyName;
			sectionItem.trainingCategoryFilter = trainingCategoryFilter;
			ret.Add(sectionItem);
		}

		Dictionary<string, U> categoryItemFiltersByName = null;
		foreach (var input in inputs) {
			var trainingCategoryFilter = inputAccessor(input);
			// The second pass takes only filters with IsFull and keys them by the item's display
			// name.
			if (!trainingCategoryFilter.IsFull)
				continue;

			if (categoryItemFiltersByName != null && categoryItemFiltersByName.ContainsKey(trainingCategoryFilter.TrainingCategoryItem.UserFriendlyName)) {
				if (debugLog)
					Debug.Log("Training category item duplicate found: " + trainingCategoryFilter.ToString());
				// When an item name repeats, the stored entry is overwritten with a new U(),
				// discarding the first match. The final loop adds only entries whose filter is not
				// empty.
				categoryItemFiltersByName[trainingCategoryFilter.TrainingCategoryItem.UserFriendlyName] = new U();
			} else {
				if (categoryItemFiltersByName == null)
					categoryItemFiltersByName = new Dictionary<string, U>();
				
				var detailedSectionItem = new U();
				detailedSectionItem.text = trainingCategoryFilter.TrainingCategoryItem.UserFriendlyName;
				detailedSectionItem.trainingCategoryFilter = trainingCategoryFilter;
				categoryItemFiltersByName.Add(trainingCategoryFilter.TrainingCategoryItem.UserFriendlyName, detailedSectionItem);
			}
		}
		
		if (categoryItemFiltersByName != null) {
			foreach (var entry in categoryItemFiltersByName) {
				if (!entry.Value.trainingCategoryFilter.IsEmpty)
					ret.Add(entry.Value);
			}
		}

		return ret;
	}
	
	/// <summary>
	/// Reads the categories from the current project config and uses SVClient.instance as both the
	/// category manager and the statistic provider.
	/// </summary>
	static bool CheckAllHistorySectionStatisticsReceived() {
		return CheckAllHistorySectionStatisticsReceived(Project.Config.Current.InterestingTrainingCategories, SVClient.instance, SVClient.instance);
	}
	
	/// <summary>
	/// Must run only after the statistics check has passed, or CollectHistorySectionItems throws.
	/// Items are sorted before they are added to the popup, so the index i stored as each entry's
	/// data is also its position in the sorted itemData. SectionButtonClicked depends on that
	/// match.
	/// </summary>
	void InitHistorySection()
	{
		var trainingCategoryFilters = new List<TrainingCategoryFilter>();
		CollectHistorySectionItems(Project.Config.Current.InterestingTrainingCategories, SVClient.instance, SVClient.instance, trainingCategoryFilters, (x) => x);
		
		var sectionItems = PopulateHistorySectionItemsList<TrainingCategoryFilter, SectionItem, List<SectionItem>>(trainingCategoryFilters, (x) => x, true);
		historySection.itemData = sectionItems.ToArray();
		
		Array.Sort(historySection.itemData, new SectionItemComparer(new TrainingCategoryFilterComparer()));

		for (int i = 0; i < historySection.itemData.Length; ++i) {
			historySection.itemData[i].self = historySection.popUp.Add(RTLSupport.FixTextDirection(historySection.itemData[i].text), i);
		}
	}
	
#region Page Class Methods

	/// <summary>
	/// Hosts the graph's camera and the SRBarGraph component. CleanupPage destroys it.
	/// </summary>
	GameObject go;
	SRBarGraph barGraph;

	/// <summary>
	/// Loads textures and fonts, sets up the styles, the graph object and the detailed-view button.
	/// If the history statistics are already complete, it builds the dropdown and enters Loading at
	/// once; otherwise it waits in HistorySectionInit.
	/// </summary>
	public override void InitPage (MainMenuNav.MMPage page)
	{
		reviewBGImage = Resources.Load<Texture>("gui/MainMenu/UserBackground");
		graphBGImage = Resources.Load<Texture>("gui/MainMenu/MMHistoryLighten");

		titleStyle.font = Calc.DefaultFontProvider.GetFont(26);
		titleStyle.normal.textColor = new Color( (float)255/(float)255, (float)255/(float)255, (float)255/(float)255, 1f );
		titleStyle.clipping = TextClipping.Overflow;
		titleStyle.alignment = TextAnchor.UpperLeft;
		
		avgTextStyle.font = Calc.DefaultFontProvider.GetFont(20);
		avgTextStyle.normal.textColor =  MMComponentFactory.Instance.BaseColor;
		avgTextStyle.clipping = TextClipping.Overflow;
		avgTextStyle.alignment = TextAnchor.MiddleLeft;

		historySection.button = new RollButton();
		historySection.popUp = new DropdownList();
		historySection.popUp.TipIsAtBottom = false;
		historySection.popUp.IsScrollable = true;
		historySection.popUp.Visible = false;
		
		suggestionTextStyle.font = Calc.DefaultFontProvider.GetFont(14);
		// Dark grey (63/255 per channel), shared with the tooltip style.
		suggestionTextStyle.normal.textColor = (new Color( (float)63/(float)255, (float)63/(float)255, (float)63/(float)255, 1f ));
		suggestionTextStyle.clipping = TextClipping.Overflow;
		suggestionTextStyle.alignment = TextAnchor.MiddleLeft;
		suggestionTextStyle.wordWrap = true;
		
		tooltipStyle.font = Calc.DefaultFontProvider.GetFont(14);
		tooltipStyle.normal.textColor = (new Color( (float)63/(float)255, (float)63/(float)255, (float)63/(float)255, 1f ));
		tooltipStyle.clipping = TextClipping.Overflow;
		tooltipStyle.alignment = TextAnchor.MiddleLeft;
		
		// Placeholder text. In Main, LayoutPage replaces it with the empty-history message or
		// GetTotalsSuggestion.
		suggestionText = "You're doing great!\r\n"
				       + "\n"
				       + "To review an individual session double click on the bar above the session date";
		
		go = new GameObject("ECGGraph");
		go.AddComponent<Camera>();
		// With CameraClearFlags.Nothing, the graph camera draws without clearing what is already
		// rendered.
		go.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
		barGraph = go.AddComponent<SRBarGraph>();
		barGraph.HasZoomLevelControls = true;
		
		Texture buttonDetailedViewIconNormal = Resources.Load<Texture>("gui/MainMenu/MMCaret");
		Texture buttonDetailedViewIconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
		
		buttonDetailedView = new SimpleButton () {
			text = "Detailed View / Trend Graphs",
			iconNormal = buttonDetailedViewIconNormal,
			iconHover = buttonDetailedViewIconHover,
			scaleFactor = 0.5555556f,
			enabled = true,
			alignment = TextAnchor.MiddleCenter,
			acceptsUserInput = true
		};
		
		buttonDetailedViewStyle = new GUIStyle();
		buttonDetailedViewStyle.clipping = TextClipping.Overflow;
		buttonDetailedViewStyle.hover.textColor = (new Color( (float)255/(float)255, (float)255/(float)255, (float)255/(float)255, 1f ));
		buttonDetailedViewStyle.alignment = TextAnchor.MiddleLeft;
		buttonDetailedViewStyle.font = Calc.DefaultFontProvider.GetFont(13);
		buttonDetailedViewStyle.normal.textColor = (new Color( (float)178/(float)255, (float)178/(float)255, (float)178/(float)255, 1f ));
		buttonDetailedViewStyle.normal.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
		buttonDetailedViewStyle.hover.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");

		// Initial value only. LayoutPage recomputes it each time it runs in Main.
		buttonDetailedViewShown = SessionReview.IsMoreInfoEnabled() && !string.IsNullOrEmpty(SessionReview.CurrentFilter.StatisticFeedback);
		
		if (CheckAllHistorySectionStatisticsReceived()) {
			InitHistorySection();
			SetCurrentSection(PageSection.Loading);
		} else {
			SetCurrentSection(PageSection.HistorySectionInit);
		}
	}
	
	
	/// <summary>
	/// In Main, rectangles are computed in dependency order: review background, review area, title,
	/// user and history buttons, graph background, popup, bar graph, detailed-view button, feedback
	/// menu, tooltip and average text. This section also decides whether to create the welcome
	/// dialog.
	/// </summary>
	public override void LayoutPage() {
		switch(currentSection) {
			case PageSection.HistorySectionInit:
			case PageSection.Loading: {
				LayoutLoadingMessage();
			} break;
			
			case PageSection.Main: {
				// This is null when the current filter names no statistic feedback, and then the
				// average text and the coaching message are left out.
				var feedbackClass = SVClient.instance.FindFeedbackClass(SessionReview.CurrentFilter.StatisticFeedback);
				
				if (!IsReviewReady)
					LayoutLoadingMessage();

				// Review Background
				reviewBGRect = Calc.SizeRectInRect(mainContentRect, backgroundPercentX, backgroundPercentY, Calc.Align.CenterCenter, new Vector2(0,15+5), 0.0f, true);
				
				// The margin is 3% of the background width, rounded. For a width of 900 it is 27,
				// giving reviewRect x + 54, y + 32.4, width - 81 and height - 59.4.
				int reviewOffsetAmount = Mathf.RoundToInt((reviewBGRect.width-reviewBGRect.width*0.97f));
				
				reviewRect.x = reviewBGRect.x + reviewOffsetAmount * 2;
				reviewRect.y = reviewBGRect.y + reviewOffsetAmount * 1.2f;
				reviewRect.width = reviewBGRect.width - reviewOffsetAmount * 3;
				reviewRect.height = reviewBGRect.height - reviewOffsetAmount * 2.2f;
				
				// Page Title
				titleText = multiSessionTitle;
  				if (sessionNameTitle != "") {
					titleText += ": " + sessionNameTitle;
				}
				Vector2 titleSize = titleStyle.CalcSize(new GUIContent(titleText));
				titleRect.x = reviewRect.x;
				titleRect.y = reviewRect.y;
				titleRect.width = titleSize.x;
				titleRect.height = titleSize.y;

				float postTitleYOffset = reviewRect.y + titleRect.height + reviewOffsetAmount; // user buttons
				// The upper buttons share 90% of the review width. The user button starts 5.5% in
				// and takes 60.3% of that share, and the history button follows directly with 40%.
				float remainingReviewWidth = reviewRect.width - reviewRect.width*0.1f;
				
				// User Button
				userButton.Init(RollButton.Type.UserName, ActiveUser.instance.NameToDisplay);
				userButton.rect = new Rect(reviewRect.x+reviewRect.width*0.055f, postTitleYOffset, remainingReviewWidth*0.603f, upperButtonsPercentY*reviewBGRect.height);
				userButton.Build();
				
				// History Button
				historySection.button.Init(RollButton.Type.History, "history");
				historySection.button.rect = new Rect(userButton.rect.x+userButton.rect.width, postTitleYOffset, remainingReviewWidth*0.4f, upperButtonsPercentY*reviewBGRect.height);
				historySection.button.Build();
				
				// Graph Background
				graphBGRect.x = reviewRect.x;
				graphBGRect.y = userButton.rect.y + userButton.rect.height;
				// The graph background spans the button row: the remaining width plus the 5.5%
				// inset.
				graphBGRect.width = remainingReviewWidth + reviewRect.width*0.055f;
				graphBGRect.height = mainContentRect.height * 0.35f;

				// Offset is reset to zero before TipRect is read. The computed offset then lines
				// the popup up with the history button, measured from mainBackgroundRect's origin
				// and 2 pixels above the button's bottom edge, less the tip height.
				historySection.popUp.Frame = mainBackgroundRect;
				historySection.popUp.Offset = new Vector2(0, 0);
				Rect popupTipRect = historySection.popUp.TipRect;
				Vector2 popupOffset = new Vector2(historySection.button.rect.x - mainBackgroundRect.x + popupTipRect.x + popupTipRect.width/2,
				                                  historySection.button.rect.y - mainBackgroundRect.y + historySection.button.rect.height - popupTipRect.height - 2);
				historySection.popUp.Offset = popupOffset;
				
				// Application Suggested Coaching Message
				suggestionRect = Calc.SizeRectInRect(reviewRect, 0.65f, 0.3f, Calc.Align.BottomLeft, new Vector2(0,0), 0.0f, true);
				
				// Back button
				float backButtonHeight = mainContentRect.width * backButtonPercentX / backButtonRatio;
				Vector2 navBarSize = navBar.GetSizeThatFits(new Vector2(reviewRect.width, backButtonHeight));
				navBar.Frame = new Rect(reviewRect.x, reviewRect.y+reviewRect.height-backButtonHeight, navBarSize.x, navBarSize.y);

				// For example, "Workshops - Avg. X: 73%" when the summary average is 0.734, since
				// 0.734 * 100 rounds to 73.
				textHRVAvg = RTLSupport.FixTextDirection(SessionReview.CurrentTrainingCategoryDisplayName);
				if (feedbackClass != null)
					textHRVAvg += string.Format(" - Avg. " + feedbackClass.ShortCharacteristicCapitalized + ": {0}%", Mathf.RoundToInt(SessionReview.GetCurrentSummarySetAvgOf(StatisticType.PercentToTargetAverage) * 100f));

				// The graph takes 94% of the background's width and 60% of its height, shifted
				// down by 15% of the height.
				barGraph.mainRect = Calc.SizeRectInRect(graphBGRect, 0.94f, 0.6f, Calc.Align.TopCenter, new Vector2(0,  Mathf.RoundToInt( graphBGRect.height * 0.15f)), 0.0f, true);
				barGraph.SetDataType(StatisticType.PercentToTargetAverage);
				barGraph.layout();

				buttonDetailedViewLayoutDetails = buttonDetailedView.CalculateContentIntrinsicSize(buttonDetailedViewStyle.Internal);
				// The detailed-view button sits directly above the graph's left edge at its
				// natural size. It must be placed before LayoutFeedbackMenu, which takes its row
				// from it.
				buttonDetailedView.rect = new Rect(barGraph.GetGraphRect().x, barGraph.GetGraphRect().y - buttonDetailedViewLayoutDetails.contentIntrinsicSize.y, buttonDetailedViewLayoutDetails.contentIntrinsicSize.x, buttonDetailedViewLayoutDetails.contentIntrinsicSize.y);

				LayoutFeedbackMenu();

				if (feedbackMenu != null) {
					// With a feedback menu, the button moves to just right of the width the menu
					// actually uses.
					buttonDetailedView.rect.x = feedbackMenu.Frame.x + feedbackMenu.Bounds.width + 1;
				}

				// With no sessions in the summary set, the message names the category, or just
				// says none were recorded for "All", and the detailed-view button is hidden.
				if (SessionReview.GetCurrentSummarySetSize() == 0) {
					if (SessionReview.CurrentTrainingCategoryDisplayName == "All") {
						suggestionText = "No sessions recorded.";
					} else {
						suggestionText = string.Format("No \"{0}\" sessions recorded.", RTLSupport.FixTextDirection(SessionReview.CurrentTrainingCategoryDisplayName));
					}
					
					buttonDetailedViewShown = false;
				} else {
					buttonDetailedViewShown = !string.IsNullOrEmpty(SessionReview.CurrentFilter.StatisticFeedback);
					suggestionText = GetTotalsSuggestion();
				}
				
				if (feedbackMenu != null) {
					// The tooltip sits to the right of the detailed-view button, separated by 30%
					// of the button width, and has the button's size.
					tooltipRect.x = feedbackMenu.Frame.x + feedbackMenu.Bounds.width + buttonDetailedView.rect.width * 1.3f + 1;
				} else {
					tooltipRect.x = buttonDetailedView.rect.x + buttonDetailedView.rect.width * 1.3f;
				}
				tooltipRect.y = buttonDetailedView.rect.y;
				tooltipRect.width = buttonDetailedView.rect.width;
				tooltipRect.height = buttonDetailedView.rect.height;

				avgTextRect.x = barGraph.mainRect.x;
				avgTextRect.y = barGraph.mainRect.y + barGraph.mainRect.height;
				avgTextRect.width = barGraph.mainRect.width;
				// The average text fills the space from the graph's bottom edge to the bottom of
				// the graph background.
				avgTextRect.height = graphBGRect.height + graphBGRect.y - avgTextRect.y;

				
				// Lower Buttons
				float rollButtonWidth = reviewBGRect.width*0.3f;
				weeklyReportButton.rect = new Rect(reviewBGRect.x,
				                                   reviewBGRect.y + reviewBGRect.height,
				                                   rollButtonWidth, 
				                                   backButtonHeight);
				
				weeklyReportButton.Init(RollButton.Type.DefaultSmall, "Weekly Report");
				weeklyReportButton.Build();
				
				// Next rollbutton
				reviewTestButton.rect = new Rect( weeklyReportButton.rect.x + weeklyReportButton.rect.width+1,
				                                  reviewBGRect.y + reviewBGRect.height,
				                                  rollButtonWidth, 
				                                  backButtonHeight);
				
				reviewTestButton.Init(RollButton.Type.DefaultSmall, "review questionnaire");
				reviewTestButton.Build();
				
				// In the home version the message is a candidate every time; otherwise only while
				// the PlayerPrefs flag is unset. A positive user flag suppresses it. Outside the
				// home version that suppression is also written to PlayerPrefs.
				if (showWelcomeWindow) {
					bool showMessage = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstProgressReview", 0) == 0;
					if (showMessage && ActiveUser.instance.GetUserFlag("FirstProgressReview") > 0) {
						showMessage = false;
						if (!SVClient.instance.IsHomeVersion)
							PlayerPrefs.SetInt("FirstProgressReview", 1);
					}
					if (showMessage) {
						welcomeWnd = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters() 
						{
							Caption = "Welcome to Progress Review",
							Text = "In Progress Review you can view your training history.\n\n" +
								"To review an individual session, click the session bar.\n\n" +
								"To review sessions of a certain type, such as workshops, or games, choose the type from the history drop down.",
							DialogWindowType = DialogWindow.Type.ShowAgainButtons,
							Action = OnWelcomeWndButtonClick
						});
						welcomeWnd.Show();
					}
				} 
			} break;
		}
	}
	
	/// <summary>
	/// Any button closes the dialog for this page instance. "Don't show again" stores the user flag
	/// in the home version and always sets the PlayerPrefs flag.
	/// </summary>
	void OnWelcomeWndButtonClick(DialogWindow.ButtonType btn) {
		welcomeWnd = null;
		showWelcomeWindow = false;
		if (btn == DialogWindow.ButtonType.DontShowAgain) {
			Debug.Log("Don't Show Progress Review Message Again");
			if (SVClient.instance.IsHomeVersion)
				ActiveUser.instance.SetUserFlag("FirstProgressReview", 1);
			PlayerPrefs.SetInt("FirstProgressReview", 1);
		}
	}

	/// <summary>
	/// Sizes the loading text to its natural size and centres it in mainContentRect.
	/// </summary>
	void LayoutLoadingMessage() {
		loadingText = "loading, please wait...";
		Vector2 textSize = suggestionTextStyle.CalcSize(new GUIContent(loadingText));
		loadingRect.width = textSize.x;
		loadingRect.height = textSize.y;
		loadingRect = Calc.AlignRectInRect(loadingRect, mainContentRect, Calc.Align.CenterCenter, new Vector2(0,0), true);
	}

	
	/// <summary>
	/// Returns an empty string without a feedback class. Otherwise it picks one of nine messages by
	/// average band (at least 0.7, below 0.3, or in between) and by trend, where the trend is the
	/// last-33 average minus the first-15 average. Within plus or minus 0.05 counts as steady, a
	/// larger positive change as improved, and anything else as dropped. Example: average 0.75,
	/// first 0.60, last 0.80 gives a difference of 0.2, so "improved" with 75%, 60% and 80%.
	/// </summary>
	string GetTotalsSuggestion()
	{
		var feedbackClass = SVClient.instance.FindFeedbackClass(SessionReview.CurrentFilter.StatisticFeedback);
		if (feedbackClass == null)
			return string.Empty;

		float average = SessionReview.GetCurrentSummarySetAvgOf(StatisticType.PercentToTargetAverage);
		float averageFirst15 = SessionReview.GetCurrentSummarySetAvgFirst15Of(StatisticType.PercentToTargetAverage);
		float averageLast33 = SessionReview.GetCurrentSummarySetAvgLast33Of(StatisticType.PercentToTargetAverage);
		string feedbackCharacteristic = feedbackClass.ShortCharacteristic;
		
		if (average >= 0.7f) {
			if (Mathf.Abs(averageLast33-averageFirst15) <= 0.05f) {
				return string.Format("You're doing great!  \r\n" +
				                     "Your average " + feedbackCharacteristic + " has stayed around {0:0}%.", average*100);
			} else if (averageLast33-averageFirst15 > 0f) {
				return string.Format("You're doing great!  \r\n" +
				                     "Your average " + feedbackCharacteristic + " is {0:0}%, which improved from {1:0}% for the first few sessions to {2:0}% for the last few sessions.",
				                     average*100,
				                     averageFirst15*100,
				                     averageLast33*100);
			} else {
				return string.Format("You're doing great!  Your average " + feedbackCharacteristic + " is {0:0}%, but dropped from {1:0}% for the first few sessions to {2:0}% for the last few sessions.  \r\n" +
				                     "If you are trying harder games this may be why your " + feedbackCharacteristic + " declined.",
				                     average*100,
				                     averageFirst15*100,
				                     averageLast33*100);
			}
		} else { // avg % < 70%
			if (average < 0.3f) {
				if (Mathf.Abs(averageLast33-averageFirst15) <= 0.05f) {
					return string.Format("Your average " + feedbackCharacteristic + " indicates that it may be useful to return to the coach or techniques, or use " + Project.Config.Current.ProductName + ".  " +
					                     "Your average " + feedbackCharacteristic + " has stayed around {0:0}%.  \r\n" +
					                     "Don't give up, do shorter training sessions, remembering not to try too hard.  " +
					                     "You will naturally learn how to make this change over time.",
					                     average*100);
				} else if (averageLast33-averageFirst15 > 0f) {
					return string.Format("Your average " + feedbackCharacteristic + " is {0:0}%, but improved from {1:0}% for the first few sessions to {2:0}% for the last few sessions.  \r\n" +
					                     "You're on the right track.  Keep training!",
					                     average*100,
					                     averageFirst15*100,
					                     averageLast33*100);
				} else {
					return string.Format("Your average " + feedbackCharacteristic + " indicates that it may be useful to return to the coach or techniques, or use " + Project.Config.Current.ProductName + ".  " +
					                     "Your average " + feedbackCharacteristic + " is {0:0}%, but dropped from {1:0}% for the first few sessions to {2:0}% for the last few sessions.    \r\n" +
					                     "Don't give up, do shorter training sessions,\nremembering not to try too hard.\nYou will naturally learn how to make this change over time.",
					                     average*100,
					                     averageFirst15*100,
					                     averageLast33*100);
				}
			} else {
				if (Mathf.Abs(averageLast33-averageFirst15) <= 0.05f) {
					return string.Format("You're doing good!  \r\n" +
					                     "Your average " + feedbackCharacteristic + " has stayed around {0:0}%. ",
					                     average*100);
				} else if (averageLast33-averageFirst15 > 0f) {
					return string.Format("You're doing good!  \r\n" +
					                     "Your average " + feedbackCharacteristic + " is {0:0}%, which improved from {1:0}% for the first few sessions to {2:0}% for the last few sessions.",
					                     average*100,
					                     averageFirst15*100,
					                     averageLast33*100);
				} else {
					return string.Format("You're doing good!  \r\n" +
					                     "Your average " + feedbackCharacteristic + " is {0:0}%, but dropped from {1:0}% for the first few sessions to {2:0}% for the last few sessions.  " +
					                     "If you are trying harder games this may be why your " + feedbackCharacteristic + " declined.\n" +
					                     "Also, you may be trying too hard or need a break.",
					                     average*100,
					                     averageFirst15*100,
					                     averageLast33*100);
				}
			}
		}
	}

	/// <summary>
	/// In the loading states it draws only the loading text and advances Loading to Main once the
	/// review is ready; leaving HistorySectionInit is done in PassUpdate. In Main it draws the
	/// whole page, with GUI input disabled while the review is not ready.
	/// </summary>
	public override void PassOnGUIPage ()
	{
		switch(currentSection) {
			case PageSection.HistorySectionInit:
			case PageSection.Loading: {
				GUI.Label(loadingRect, loadingText, suggestionTextStyle.Internal);
				if (currentSection == PageSection.Loading && IsReviewReady)
					SetCurrentSection(PageSection.Main);
			} break;
				
			case PageSection.Main: {
				if (welcomeWnd != null) {
					welcomeWnd.Render();
				}
				
				bool guiWasEnabled = false;
				if (!IsReviewReady){
					GUI.Label(loadingRect, loadingText, suggestionTextStyle.Internal);
					// GUI is re-enabled at the end only if this code disabled it, so a surrounding
					// disabled state is kept.
					if (GUI.enabled) { GUI.enabled = false; guiWasEnabled = true; }
				}

				// Review Background
				GUI.DrawTexture(reviewBGRect, reviewBGImage);
				
				// Graph Background
				GUI.DrawTexture(graphBGRect, graphBGImage);
				
				// Page Title
				GUI.Label(titleRect, titleText, titleStyle.Internal);
				
				// User Button
				userButton.GUIButton();

				// History Button
				if (!historySection.popUp.Visible)
					historySection.button.GUIButton();
				else
					historySection.button.GUIButtonAsBox();
				
				// Application Suggested Coaching Message
				GUI.Label( suggestionRect, suggestionText, suggestionTextStyle.Internal);
				GUI.Label( avgTextRect, textHRVAvg, avgTextStyle.Internal);

				// The nav bar is drawn here without input so it appears beneath later elements. It
				// is drawn again with input near the end when no menu is open.
				navBar.AcceptsUserInput = false;
				navBar.OnGUI();
				
				// Get the current event
				bool buttonOvered = historySection.button.Over();
				// The event type is captured before the graph renders, because the graph consumes
				// mouse events and the type is restored below.
				EventType eventType = Event.current.type;
				
				// Hovering the history button opens its popup when it has more than one item. While
				// any menu is open, Render(true) is passed to the graph.
				if (buttonOvered && historySection.popUp.ItemCount > 1) {
					barGraph.Render(true);
					historySection.popUp.Visible = true;
				}
				else if (IsUserSelectingFromMenu) {
					barGraph.Render(true);
				}
				else {
					barGraph.Render();
				}
				
				// Graph handles mouse events before and always consumes them.
				// This prevents any buttons overlapping the graph from detecting clicks
				// when the user is clicking on the graph.  The following is a work-around
				// to restore those Events.
				
				if (IsUserSelectingFromMenu) {
					// While a menu is open the button is drawn as a box so it cannot be clicked
					// through the open list.
					weeklyReportButton.GUIButtonAsBox();
				} else {
					if (weeklyReportButton.GUIButton()) {
						MainMenuNav.instance.Open(MainMenuNav.MMPage.WeeklyReport);
					}
				}
				// The consumed event is restored only while a menu is open, so the popup and
				// feedback menu drawn after this still see the click.
				if (IsUserSelectingFromMenu && Event.current.type == EventType.Used) {
					Event.current.type = eventType;
				}
					
				if (SessionReview.IsMoreInfoEnabled() && buttonDetailedViewShown) {
					// The detailed-view button ignores input while the history popup is open over
					// it.
					buttonDetailedView.acceptsUserInput = !historySection.popUp.Visible;
					if (buttonDetailedView.Click(buttonDetailedViewStyle.Internal, buttonDetailedViewLayoutDetails)) {
						MainMenuNav.instance.Open(MainMenuNav.MMPage.DetailedMultiSession);
					}
				}
				
				// History dropbox is below stuff
				if (historySection.popUp.ItemCount > 1) {
					SVGUIElement.State popupState = historySection.popUp.OnGUI();
					if (historySection.popUp.Visible && historySection.popUp.LastSelectedItemData != null) {
						historySection.popUp.Visible = false;
						SectionButtonClicked( (int) historySection.popUp.LastSelectedItemData );
					} else {
						if (!buttonOvered)
							historySection.popUp.Visible = (popupState == SVGUIElement.State.Hover);
					}
				}

				DrawFeedbackMenu();
				
				if (!IsUserSelectingFromMenu) {
					navBar.AcceptsUserInput = true;
					navBar.OnGUI();
					if (navBar.LastClickedButton == MMReviewNavigationBar.ButtonEnum.Back) {
						MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
					}
				}

				// Shows whatever tooltip a control drawn earlier in this pass set.
				GUI.Label(tooltipRect, GUI.tooltip, tooltipStyle.Internal);

				if (guiWasEnabled) { GUI.enabled = true; }
			}
				break;
		}
	}
	
	/// <summary>
	/// Entering Loading sets the title, creates the feedback menu and starts or resumes the review
	/// without forcing it, with summaries preloaded. Entering Main requests layout, resets the
	/// graph and fires the one-shot ready event. HistorySectionInit has no entry actions.
	/// </summary>
	void SetCurrentSection(PageSection section) {
		currentSection = section;
		
		switch(currentSection) {
		case PageSection.Loading: {
			SetSessionType();
			CreateFeedbackMenu();

			BeginReview(feedbackMenu, false);
			SessionReview.PreloadSummaries = true;
			} break;

		case PageSection.Main: {
			guiNeedsLayout = true;
			barGraph.ResetReview();
			FireOneShotReadyEvent();
			} break;
		}	
	}
	
	/// <summary>
	/// An index outside itemData changes nothing except requesting layout. Otherwise the review
	/// restarts with a copy of the current filter that keeps its other fields and replaces only the
	/// training-category filter.
	/// </summary>
	void SectionButtonClicked(int btn) {
		Debug.Log("Button clicked: " + btn + "; MaxButton: " + historySection.itemData.Length + ";");
		if (btn >= 0 && btn < historySection.itemData.Length) {
			SessionReview.EndReview();
			SessionReview.BeginReview(new SessionReview.Filter(SessionReview.CurrentFilter) {
				TrainingCategoryFilter = historySection.itemData[btn].trainingCategoryFilter,
				IncludeSessionsWithNullFeedback = true
			});
			barGraphNeedsResetting = true;
			SetSessionType();
		}
		guiNeedsLayout = true;
	}
	
	/// <summary>
	/// "All" becomes empty, so the title reads only "Progress Review".
	/// </summary>
	void SetSessionType() {
		sessionNameTitle = RTLSupport.FixTextDirection(SessionReview.CurrentTrainingCategoryDisplayName);
		if (sessionNameTitle == "All")
			sessionNameTitle = string.Empty;
	}
	
	/// <summary>
	/// Ready when there is no feedback menu or the menu is ready, and SessionReview reports it can
	/// serve StatisticsOfInterest.
	/// </summary>
	bool IsReviewReady {
		get {
			return (!(feedbackMenu != null) || feedbackMenu.IsReady) && SessionReview.IsReadyForUse(StatisticsOfInterest);
		}
	}

	/// <summary>
	/// Outside code sees the page as ready only once it has reached Main.
	/// </summary>
	public override bool Ready {
		get {
			return currentSection == PageSection.Main;
		}
	}

	/// <summary>
	/// True while the history popup or the feedback menu's dropdown is open. Drawing uses it to
	/// route clicks and to hold back other buttons.
	/// </summary>
	bool IsUserSelectingFromMenu {
		get {
			return historySection.popUp.Visible
				|| (!(feedbackMenu == null) && feedbackMenu.DropdownListVisible);
		}
	}

	/// <summary>
	/// In HistorySectionInit it polls the statistics on each update and builds the dropdown as soon
	/// as they are complete. In Main it handles questionnaire test results and performs any graph
	/// reset that a menu selection deferred.
	/// </summary>
	public override void PassUpdate ()
	{
		switch (currentSection) {
			case PageSection.HistorySectionInit: {
				if (CheckAllHistorySectionStatisticsReceived()) {
					InitHistorySection();
					SetCurrentSection(PageSection.Loading);
				}
				break;
			}
			
			case PageSection.Main: {
				if (SVClient.instance != null && SVClient.instance.IsConnected ()) { 
					if (SVClient.instance.IsTestListReturned()) {
						// The last entry of TestData.psychTests is cast to Questionnaire and
						// requested in full.
						TestData.Questionnaire q = (TestData.Questionnaire)TestData.psychTests[TestData.psychTests.Count-1];
						SVClient.instance.SVRequestTest(q.userName, q.testName, q.finishTime, true);
					}
					if (SVClient.instance.IsTestReturned()) {
						// When the test returns, coach page 9 is selected and the Coach section is
						// opened.
						ActiveUser.instance.SetCoachPage(9); // Change the Coach page
						ActiveUser.instance.SetDirectedFromMMenu(true);
						Nav.instance.OpenSection(Nav.Section.Coach);
					}
				}

				// The reset waits until the restarted review is ready, so the graph is rebuilt
				// from the new filter's data.
				if (IsReviewReady && barGraphNeedsResetting) {
					guiNeedsLayout = true;
					barGraph.ResetReview();
					barGraphNeedsResetting = false;
				}
				break;
			}
		}
	}

	/// <summary>
	/// Set by DrawFeedbackMenu and SectionButtonClicked, and cleared by PassUpdate after the graph
	/// reset.
	/// </summary>
	bool barGraphNeedsResetting = false;

	/// <summary>
	/// Hides any open welcome dialog and destroys the graph object, which also removes its camera
	/// and SRBarGraph.
	/// </summary>
	public override void CleanupPage ()
	{
		if (welcomeWnd != null) {
			welcomeWnd.Hide();
			welcomeWnd = null;
		}
		UnityEngine.Object.Destroy( go );
	}

	DialogWindowUtils.MessageBox welcomeWnd;
	/// <summary>
	/// Stays true until a welcome dialog button is clicked, which lets LayoutPage keep deciding
	/// whether to show the dialog.
	/// </summary>
	bool showWelcomeWindow = true;
	FeedbackMenu feedbackMenu;
	
	/// <summary>
	/// The statistics that IsReviewReady requires SessionReview to have before the page counts as
	/// ready.
	/// </summary>
	static readonly StatisticType[] StatisticsOfInterest = { StatisticType.PercentToTargetAverage };
		   
 #endregion
}
