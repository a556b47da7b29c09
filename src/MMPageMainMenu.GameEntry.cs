/*
 * Builds and describes the entries of the main menu and draws its heart-rate source dropdowns. The
 * three DrawHeartRateSourceButton overloads render a dropdown, copy any chosen value into a sensor
 * options object, retitle the button and call Refresh. They stand down while the difficulty or
 * feedback dropdown list is open. GameEntry holds one menu entry: its section, training-category
 * filter, URLs and a Flags bit set, from which it derives its style, display name and product
 * status; reading the product status may query SVClient. The GameEntries Create methods walk a
 * training category in order and append entries to the caller's list, and Count and Get read the
 * shared Entries list only once IsReady is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using static PageNav;
using TeldeTix.Project;

public partial class MMPageMainMenu : MMPageBase
{
    static readonly float      encouragementLabelPercentX           = 0.8f;
    static readonly float      encouragementLabelInnerBorderWidth   = 0.03f;
    static readonly string     loadingMessage                       = "loading, please wait...";

    /// <summary>
    /// Used with the GP8 options. Unlike the other two overloads, it builds the title from
    /// hrSourceOptions.GetTitleString and also toggles a nav-bar button. drawSuggestionButtonAgain
    /// is only ever cleared here, never set.
    /// </summary>
    void DrawHeartRateSourceButton(DropdownListButton button, EventType evtType, GP8HRSourceOptions hrSourceOptions, ref bool drawSuggestionButtonAgain)
    {
        // Returns before drawing while either of the other two dropdown lists is open and visible,
        // so only one list takes input at a time. In that case drawSuggestionButtonAgain is left
        // untouched.
        if (button == null || (difficultyLevelsButton != null && difficultyLevelsButton.Visible && difficultyLevelsButton.DropdownListVisible) ||
            (feedbackButton != null && feedbackButton.Visible && feedbackButton.DropdownListVisible))
        {
            return;
        }

        // For a Repaint event, the current event's type is overwritten with the caller's evtType
        // before Render reads it. Any other event type passes through unchanged.
        if (Event.current.type == EventType.Repaint)
        {
            Event.current.type = evtType;
        }

        // Set on every draw that gets past the early return, so the button takes input whenever it
        // is drawn here.
        button.AcceptsUserInput = true;
        // currSelection is non-null only when the rendered result's active item is a string. A
        // null leaves the options object and the title as they are.
        string currSelection = button.Render().AsActiveItem() as string;
        if (currSelection != null && hrSourceOptions != null)
        {
            // The key is the enum member's name, GP8HRSource. The same pattern is used in the
            // other overloads with their own enum.
            hrSourceOptions.SetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString(), currSelection, true);
            button.Title = hrSourceOptions.GetTitleString();

            if (MMComponentFactory.Instance != null && MMComponentFactory.Instance.ExternalNavigationBar != null)
            {
                var navBar = MMComponentFactory.Instance.ExternalNavigationBar as MMDefaultComponentFactory.MMDefaultHorizontalNavBar;
                if (navBar != null)
                {
                    // The IFeelGuide button is shown only while the new title contains that
                    // substring and is hidden otherwise. This happens only when the external bar
                    // is the default horizontal nav bar type; any other bar type is left alone.
                    navBar.SetButtonVisible(MMDefaultComponentFactory.MMDefaultHorizontalNavBar.ButtonEnum.IFeelGuide,
                        button.Title.Contains("iFeel"));
                }
            }

            // Refresh runs only after a selection was applied, not on every draw.
            Refresh();
        }

        if (drawSuggestionButtonAgain)
        {
            // Example: true on entry and a value picked gives false. True on entry, nothing picked
            // and the list closed stays true. A false on entry is never recomputed.
            drawSuggestionButtonAgain = (currSelection == null || hrSourceOptions == null) && !button.DropdownListVisible;
        }
    }

    /// <summary>
    /// Same flow for CygnetCombiSensorOptions, but the title is rebuilt from the stored HRSource
    /// value and no nav-bar button is touched.
    /// </summary>
    void DrawHeartRateSourceButton(DropdownListButton button, EventType evtType, CygnetCombiSensorOptions options, ref bool drawSuggestionButtonAgain)
    {
        if (button == null || (difficultyLevelsButton != null && difficultyLevelsButton.Visible && difficultyLevelsButton.DropdownListVisible) ||
            (feedbackButton != null && feedbackButton.Visible && feedbackButton.DropdownListVisible))
        {
            return;
        }

        if (Event.current.type == EventType.Repaint)
        {
            Event.current.type = evtType;
        } 

        button.AcceptsUserInput = true;
        string currSelection = button.Render().AsActiveItem() as string;
        if (currSelection != null && options != null)
        {
            options.SetCurrentOptionValue(CygnetCombiSensorOptions.Options.HRSource.ToString(), currSelection, true);
            // The value is read back after the set, so the title shows what the options object
            // kept rather than the raw selection.
            button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(CygnetCombiSensorOptions.Options.HRSource.ToString());
            Refresh();
        }

        if (drawSuggestionButtonAgain)
        {
            drawSuggestionButtonAgain = (currSelection == null || options == null) && !button.DropdownListVisible;
        }
    }

    /// <summary>
    /// Same flow as the Cygnet overload, keyed on BioSignalsOptions.Options.HRSource.
    /// </summary>
    void DrawHeartRateSourceButton(DropdownListButton button, EventType evtType, BioSignalsOptions options, ref bool drawSuggestionButtonAgain)
    {
        if (button == null || (difficultyLevelsButton != null && difficultyLevelsButton.Visible && difficultyLevelsButton.DropdownListVisible) ||
            (feedbackButton != null && feedbackButton.Visible && feedbackButton.DropdownListVisible))
        {
            return;
        }

        if (Event.current.type == EventType.Repaint)
        {
            Event.current.type = evtType;
        }

        button.AcceptsUserInput = true;
        string currSelection = button.Render().AsActiveItem() as string;
        if (currSelection != null && options != null)
        {
            options.SetCurrentOptionValue(BioSignalsOptions.Options.HRSource.ToString(), currSelection, true);
            button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(BioSignalsOptions.Options.HRSource.ToString());
            Refresh();
        }

        if (drawSuggestionButtonAgain)
        {
            drawSuggestionButtonAgain = (currSelection == null || options == null) && !button.DropdownListVisible;
        }
    }

    /// <summary>
    /// Cached in the statisticsFeedback field. The first read with an empty field resolves a name
    /// and stores it, and every later read returns that name unchanged. A later change to the
    /// user's feedback is therefore not picked up while the field is non-empty.
    /// </summary>
    string StatisticsFeedback
    {
        get
        {
            if (!string.IsNullOrEmpty(statisticsFeedback))
            {
                return statisticsFeedback;
            }

            // Use the active feedback if it is statistical, otherwise fall back to the default feedback
            var feedbackClass = SVClient.instance.FindFeedbackClass(ActiveUser.instance.Feedback);
            // Example: if the user's feedback resolves to a class whose IsStatistical is false, or
            // to no class, the default feedback class name is stored instead.
            statisticsFeedback = (feedbackClass != null && feedbackClass.IsStatistical) ? feedbackClass.Name : SVClient.instance.DefaultFeedbackClass.Name;
            return statisticsFeedback;
        }
    }

    #region Inner Classes

    #region Data Classes

    /// <summary>
    /// One main-menu row. Most state is fixed by the constructor; productStatus is filled lazily by
    /// the ProductStatus getter.
    /// </summary>
    public class GameEntry : IGameEntry
    {
        /// <summary>
        /// Value 11 (1 | 2 | 8): both separators and statistics, no calibration. The shorter
        /// constructors pass this same combination spelled out.
        /// </summary>
        public const Flags DefaultFlags = Flags.HasUpperSeparator | Flags.HasLowerSeparator | Flags.UsesStatistics;

        #region Check Flags

        protected bool IsFlagSet(Flags flag)
        { 
            // True only when every bit of flag is set. A combined flag such as HasBothSeparators
            // (3) needs both 1 and 2, so with flags = 1 it is false.
            return (this.flags & flag) == flag;
        }

        #endregion  // Check Flags

        #region Protected Properties

        protected string                        purchaseURL = string.Empty;
        protected string                        downloadURL = string.Empty;
        /// <summary>
        /// SectionEnum.Count serves as the unset marker that IsThisSet checks.
        /// </summary>
        protected SectionEnum                   mainMenuSection = SectionEnum.Count;
        protected TeldeTix.TrainingCategoryFilter      trainingCategoryKey;
        /// <summary>
        /// Stays null until the ProductStatus getter stores a queried status.
        /// </summary>
        protected ProductStatus?                productStatus = null;
        protected Flags                         flags = DefaultFlags;
        protected string                        rolloverTextForWhenDisabled = "";

        #endregion  // Protected Properties

        #region Constructors

        /// <summary>
        /// Every other constructor chains to this one. Missing URLs become empty strings, which
        /// HasPurchaseURL and HasDownloadURL report as absent.
        /// </summary>
        public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL, Flags flags)
        {
            this.mainMenuSection = section;
            this.trainingCategoryKey = trainingCategoryKey;
            this.purchaseURL = purchaseURL;
            this.downloadURL = downloadURL;
            this.flags = flags;
        }

        public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey, string purchaseURL, string downloadURL)
        : this(section, trainingCategoryKey, purchaseURL, downloadURL, Flags.HasUpperSeparator | Flags.HasLowerSeparator | Flags.UsesStatistics)
        { }

        public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey, Flags flags)
        : this(section, trainingCategoryKey, string.Empty, string.Empty, flags)
        { }

        public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey)
        : this(section, trainingCategoryKey, Flags.HasUpperSeparator | Flags.HasLowerSeparator | Flags.UsesStatistics)
        { }

        /// <summary>
        /// Leaves the section at SectionEnum.Count and the filter at its default value, so IsSet
        /// reads false.
        /// </summary>
        public GameEntry()
        : this(SectionEnum.Count, default(TeldeTix.TrainingCategoryFilter), Flags.HasUpperSeparator | Flags.HasLowerSeparator | Flags.UsesStatistics)
        { }

        #endregion  // Constructors

        #region Protected Methods

        public virtual ItemStyle Style
        {
            get
            {
                var itemStyle = ItemStyle.Active;
                // Checked first, so an inactive item in a full filter never reaches the
                // ProductStatus read below, which can call SVClient.
                if (TrainingCategoryFilter.IsFull && !TrainingCategoryFilter.TrainingCategoryItem.IsActive)
                {
                    itemStyle = ItemStyle.SlightlyDisabled;
                }
                else if (ProductStatus == ProductStatus.NotRegistered)
                {
                    // Any other status, including Trial and Pending, keeps the entry Active.
                    itemStyle = ItemStyle.SlightlyDisabled;
                }

                return itemStyle;
            }
        }

        protected string UserFriendlyNameSuffix
        {
            get
            {
                // BelongsInAddOns is true only for a full filter whose item is inactive and whose
                // status is not Registered, so such entries get no suffix.
                if (BelongsInAddOns)
                    return "";

                var suffix = string.Empty;
                if (TrainingCategoryFilter.IsFull && !TrainingCategoryFilter.TrainingCategoryItem.IsActive)
                {
                    // Reached only when the item is inactive but Registered, because the
                    // unregistered inactive case already returned above.
                    suffix = " (add on)";
                }
                else if (ProductStatus == ProductStatus.Trial || ProductStatus == ProductStatus.UnusedTrial)
                {
                    suffix = " (trial)";
                }
                else if (ProductStatus == ProductStatus.NotRegistered)
                {
                    // Precedence is add on, then trial (Trial or UnusedTrial), then purchase.
                    // Every other status gives an empty suffix.
                    suffix = " (purchase)";
                }
                return suffix;
            }
        }

        public virtual string ProductTitle
        {
            get
            {
                // An empty filter gives an empty title before TrainingCategory is touched.
                if (trainingCategoryKey.IsEmpty)
                    return "";

                var category = trainingCategoryKey.TrainingCategory;
                // Uses the same item-versus-category choice as UserFriendlyName, but without the
                // status suffix, so it does not depend on product status.
                return !trainingCategoryKey.IsFull ?
                    category.UserFriendlyName
                    :
                    trainingCategoryKey.TrainingCategoryItem.UserFriendlyName;
            }
        }

        public virtual string UserFriendlyName
        { 
            get
            {
                if (trainingCategoryKey.IsEmpty)
                    return "";

                // Example: a full filter on an item with Trial status yields the item's name
                // followed by " (trial)". A category-level filter with no stored status reads
                // NotRegistered, which gives the category name plus " (purchase)".
                return (
                    trainingCategoryKey.IsFull ? 
                        trainingCategoryKey.TrainingCategoryItem.UserFriendlyName
                        :
                        trainingCategoryKey.TrainingCategory.UserFriendlyName
                    ) + UserFriendlyNameSuffix;
            }
        }

        #endregion  // Protected Methods

        #region Protected Properties

        /// <summary>
        /// Override point for Navigate. The base version handles no navigation and reports false.
        /// </summary>
        protected virtual bool OnNavigate()
        {
            // Default is return false and do nothing
            return false;
        }

        /// <summary>
        /// False only for the SectionEnum.Count marker, which the parameterless constructor sets.
        /// </summary>
        protected virtual bool IsThisSet { get { return mainMenuSection != SectionEnum.Count; } }

        #endregion  // Protected Methods

        #region Public Methods

        /// <summary>
        /// Public entry point that defers to the overridable OnNavigate and passes back its result.
        /// </summary>
        public bool Navigate()
        {
            return OnNavigate();
        }

        #endregion  // Public Methods

        #region Public Properties

        public bool IsSet { get { return IsThisSet; } }

        public virtual TeldeTix.TrainingCategoryFilter TrainingCategoryFilter
        { 
            get { return this.trainingCategoryKey; }
            private set { }
        }

        /// <summary>
        /// For a full filter, one read can call SVClient twice: RequestProductInformation when
        /// nothing is stored, then GetProduct. A category-level filter never queries.
        /// </summary>
        public virtual ProductStatus ProductStatus
        { 
            get 
            {
                if (!trainingCategoryKey.IsFull)
                {
                    // If the training category isn't full, return the stored status or NotRegistered if there is none
                    return this.productStatus.GetValueOrDefault(ProductStatus.NotRegistered);
                }
                
                // Note:  Training Category IS Full
                if (!productStatus.HasValue)
                {
                    // No status value set, so request a new one
                    SVClient.instance.RequestProductInformation(trainingCategoryKey.TrainingCategoryItem.DisplayName);
                }
                
                // A NotRegistered status is queried again on every read so that a later
                // registration shows up, and a Pending one until the answer is in. Any other status,
                // once stored, is never refreshed.
                if (!productStatus.HasValue || (productStatus.Value == ProductStatus.NotRegistered) || (productStatus.Value == ProductStatus.Pending))
                {
                    // Note:  Either we haven't yet set the value for this object or, previously, we did set the value for this object.
                    // However, it was 'NotRegistered'.  Better to attempt to get product info now to see if the object's state changed in the intervening time.
                    var activationProduct = SVClient.instance.GetProduct(trainingCategoryKey.TrainingCategoryItem.DisplayName);
                    // The returned status is stored even when it is NotRegistered or Pending, and
                    // the condition above then queries again on the next read.
                    productStatus = activationProduct.Status;
                }
                // productStatus holds a value on this line: either it was stored before or it was
                // just assigned.
                return productStatus.Value;
            }
        }

        public string PurchaseURL
        { 
            get { return this.purchaseURL; }
            private set { }
        }

        public bool HasPurchaseURL
        { 
            // Null and empty both count as no URL.
            get { return !string.IsNullOrEmpty(this.purchaseURL); }
            private set { }
        }

        public string DownloadURL
        { 
            get { return this.downloadURL; }
            private set { }
        }

        public bool HasDownloadURL
        { 
            get { return !string.IsNullOrEmpty(this.downloadURL); }
            private set { }
        }

        public SectionEnum Section
        { 
            get { return mainMenuSection; }
            private set { }
        }

        public bool HasAnySeparators
        { 
            // True when either separator bit is set, while HasBothSeparators needs both. Example:
            // with flags = 2 this is true and HasBothSeparators is false.
            get { return (flags & Flags.HasBothSeparators) != Flags.None; }
            private set { }
        }

        public bool HasBothSeparators
        { 
            get { return IsFlagSet(Flags.HasBothSeparators); }
            private set { }
        }

        public bool HasUpperSeparator
        { 
            get { return IsFlagSet(Flags.HasUpperSeparator); }
            private set { }
        }

        public bool HasLowerSeparator
        { 
            get { return IsFlagSet(Flags.HasLowerSeparator); }
            private set { }
        }

        public bool RequiresFeedbackCalibration
        { 
            get { return IsFlagSet(Flags.RequiresFeedbackCalibration); }
            private set { }
        }

        public bool UsesStatistics
        { 
            get { return IsFlagSet(Flags.UsesStatistics); }
            private set { }
        }

        public bool IsNotRegistered
        {
            // Goes through the ProductStatus getter, so reading it may query SVClient for a full
            // filter.
            get { return ProductStatus == ProductStatus.NotRegistered; }
            private set { }
        }

        /// <summary>
        /// Assigned after construction. CreateParticleEditor fills it when a GP8 device exists;
        /// otherwise it stays null.
        /// </summary>
        public FeedbackChannelHandleSet FeedbackChannelSet { get; set; }

        #endregion  // Public Properties

        #region Virtual Public Properties

        /// <summary>
        /// Worked cases: a full filter with an inactive item and status Registered gives false; the
        /// same with Trial gives true. Any non-full filter, or an active item, gives false.
        /// </summary>
        public virtual bool BelongsInAddOns
        { 
            get 
            {
                // Note:  Potential Add-On
                bool isPotentialAddOn = true;
                if (TrainingCategoryFilter.IsFull && !TrainingCategoryFilter.TrainingCategoryItem.IsActive)
                {
                    isPotentialAddOn = false;
                }

                // The && short-circuits, so ProductStatus is read, and SVClient possibly queried,
                // only for an inactive item in a full filter.
                if (!isPotentialAddOn && (ProductStatus == ProductStatus.Registered))
                { 
                    return false;
                }

                // Note:  Part of Add-Ons
                return !isPotentialAddOn;
            }
        }

        /// <summary>
        /// Null unless a subclass overrides it.
        /// </summary>
        public virtual string GroupTitle { get { return null; } }

        /// <summary>
        /// An empty filter gives true with no query. A full filter makes one SVClient check for its
        /// item.
        /// </summary>
        public virtual bool SupportsFeedback(string feedback)
        {
            if (trainingCategoryKey.IsEmpty)
                return true;

            if (trainingCategoryKey.IsFull)
            {
                return SVClient.instance.ItemSupportsFeedback(trainingCategoryKey.TrainingCategoryItem, feedback);
            }

            // Note:  !Full

            var supportsFeedback = true;
            // For a whole category, every item must support the feedback; removed and separator
            // items are included because none are filtered here. The loop stops at the first
            // false, and a category with no items returns true.
            for (var i = 0; i < trainingCategoryKey.TrainingCategory.ItemCount; ++i)
            {
                var trainingItem = trainingCategoryKey.TrainingCategory.GetItemAt(i);
                supportsFeedback = SVClient.instance.ItemSupportsFeedback(trainingItem, feedback);
                if (supportsFeedback == false)
                    break;
            }
            return supportsFeedback;
        }

        public string RolloverTextForWhenDisabled { get { return this.rolloverTextForWhenDisabled; } }

        /// <summary>
        /// Returns null while the product status is still pending and true otherwise; it never returns
        /// false.
        /// </summary>
        public virtual bool? IsAvailable
        {
            get
            {
                // Note:  Returns null while pending, true otherwise
                if (ProductStatus == ProductStatus.Pending)
                {
                    return null;
                }
                return true;
            }
        }

        #endregion  // Virtual Public Properties

        /// <summary>
        /// Bits are combined with |. All is 15 and leaves out SupportsTwoPersonMode,
        /// SupportsAutopilot and SupportsFeedbackCalibration.
        /// </summary>
        [System.Flags]
        public enum Flags
        {
            None                        = 0,
            HasUpperSeparator           = 1,
            HasLowerSeparator           = 2,
            RequiresFeedbackCalibration = 4,
            UsesStatistics              = 8,
            SupportsTwoPersonMode       = 16,
            SupportsAutopilot           = 32,
            SupportsFeedbackCalibration = 64,
            HasBothSeparators           = HasUpperSeparator | HasLowerSeparator,
            All                         = HasBothSeparators | RequiresFeedbackCalibration | UsesStatistics,
        }
    }

    public static partial class GameEntries
    {
        #region Public Methods

        /// <summary>
        /// Maps a category item's Name to the coach page that runs it, matched case-sensitively by
        /// the dictionary's default comparer. CreateWorkshops skips items whose result is
        /// Page.Unknown.
        /// </summary>
        public static PageNav.Page MapCategoryItemToCoachPage(TeldeTix.ITrainingCategoryItem item)
        {
            Page page = Page.Unknown;

            // The map is built on the first call and reused by every later call. Each name is
            // added once, because Add throws on a repeated key.
            if (categoryItemNameToCoachPageMap == null)
            {
                categoryItemNameToCoachPageMap = new Dictionary<string /* category item name */, PageNav.Page>();
                categoryItemNameToCoachPageMap.Add("Breathing", Page.Breathing);
                categoryItemNameToCoachPageMap.Add("MuscleRelaxation", Page.MuscleRelaxation);
                categoryItemNameToCoachPageMap.Add("TryingTooHard", Page.TryingTooHard);
                // OptimalBreathing is the one name that maps to a page with a different name,
                // Page.Pacer.
                categoryItemNameToCoachPageMap.Add("OptimalBreathing", Page.Pacer);
                categoryItemNameToCoachPageMap.Add("PacedBreathing", Page.PacedBreathing);
                categoryItemNameToCoachPageMap.Add("AdvancedBreathing", PageNav.Page.AdvancedBreathing);
                categoryItemNameToCoachPageMap.Add("ProgressiveMuscleRelaxation", PageNav.Page.ProgressiveMuscleRelaxation);
                categoryItemNameToCoachPageMap.Add("LettingGo", PageNav.Page.LettingGo);
                categoryItemNameToCoachPageMap.Add("BodyScan", PageNav.Page.BodyScan);
                categoryItemNameToCoachPageMap.Add("MindfulnessOfBreath", PageNav.Page.MindfulnessOfBreath);
                categoryItemNameToCoachPageMap.Add("MindfulnessOfThoughts", PageNav.Page.MindfulnessOfThoughts);
                categoryItemNameToCoachPageMap.Add("MindfulnessDaily", PageNav.Page.MindfulnessDaily);
                categoryItemNameToCoachPageMap.Add("SafePlace", PageNav.Page.SafePlace);
                categoryItemNameToCoachPageMap.Add("ZoomOut", Page.ZoomOut);
                categoryItemNameToCoachPageMap.Add("FindingGratitude", Page.FindingGratitude);
                categoryItemNameToCoachPageMap.Add("MentalImagery", Page.MentalImagery);
                categoryItemNameToCoachPageMap.Add("RemedialClinic", Page.RemedialClinic);
                categoryItemNameToCoachPageMap.Add("SlowBreathing", Page.SlowBreathing);
            }

            categoryItemNameToCoachPageMap.TryGetValue(item.Name, out page);

            return page;
        }

        #endregion  // Public Methods

        #region Private Methods

        /// <summary>
        /// Adds at most one entry: the first non-removed, non-separator item named GraphTraining
        /// becomes a Section entry under Techniques that targets Nav.Section.GraphTraining. Nothing
        /// is added when no such item exists.
        /// </summary>
        static void CreateGraphTraining(TeldeTix.ITrainingCategory categoryGT, List<IGameEntry> entryList)
        {
            // find the Graph Training item
            for(var i = 0; i < categoryGT.ItemCount; ++i)
            {
                var item = categoryGT.GetItemAt(i);
                if (item.IsRemoved)
                    continue;

                if (item == categoryGT.SeparatorItem)
                    continue;

                //do not use item.UserFriendlyName because tho may be modified in case it is not active
                if(item.Name == "GraphTraining")
                {
                    entryList.Add(new GameEntries.Section(SectionEnum.Techniques, new TeldeTix.TrainingCategoryFilter(item), Nav.Section.GraphTraining));
                    break;
                }
            }
        }

        /// <summary>
        /// Turns each mapped workshop item into a CoachGame under Techniques, in category order.
        /// The first entry added, and the first entry added after each separator item, get
        /// HasUpperSeparator. Example: [A, separator, B, C] gives the flag to A and B but not C.
        /// </summary>
        static void CreateWorkshops(TeldeTix.ITrainingCategory categoryWS, List<IGameEntry> entryList)
        {
            int numOfItems = 0;
            bool firstItemAfterSeparator = false;
            GameEntry.Flags flags;
            for(var i = 0; i < categoryWS.ItemCount; ++i)
            {
                var item = categoryWS.GetItemAt(i);
                // Removed items are skipped before the separator test, so a removed separator
                // starts no new group.
                if (item.IsRemoved)
                    continue;

                if (item != categoryWS.SeparatorItem)
                {
                    var page = MapCategoryItemToCoachPage(item);
                    //do not use item.UserFriendlyName because tho may be modified in case it is not active
                    switch(page)
                    {
                        // This continue acts on the for loop. It runs before the separator marker
                        // is cleared, so an unmapped item after a separator passes the marker on
                        // to the next mapped item.
                        case Page.Unknown:
                            continue;
                        case Page.TryingTooHard:
                        case Page.Pacer:
                            // Pacer and TryingTooHard entries start with no flags: no statistics
                            // and, unless one is added below, no separator.
                            flags = GameEntry.Flags.None;
                            break;
                        default:
                            flags = GameEntry.Flags.UsesStatistics;
                            break;
                    }

                    // Set formatting flags
                    if (numOfItems == 0 || firstItemAfterSeparator)
                    {
                        flags |= GameEntry.Flags.HasUpperSeparator;
                        firstItemAfterSeparator = false;
                    }

                    bool useAltBGIfPioneerVersion = false;
                    // In the Pioneer version, pages that use the alternative coach scene also
                    // require feedback calibration and are told to use the alternative background.
                    if (SVClient.instance.IsPioneerVersion && PageNav.PageUsesAlternativeCoachScene(page))
                    {
                        useAltBGIfPioneerVersion = true;
                        flags |= GameEntry.Flags.RequiresFeedbackCalibration;
                    }

                    entryList.Add(new CoachGame(SectionEnum.Techniques, new TeldeTix.TrainingCategoryFilter(item), flags, page, useAltBGIfPioneerVersion));

                    // Counts only added entries, so skipped items never make numOfItems non-zero.
                    numOfItems++;
                }
                else 
                {
                    firstItemAfterSeparator = true;
                }
            }
        }

        static void CreateCustomWorkshops(TeldeTix.ITrainingCategory categoryCWS, List<IGameEntry> entryList)
        {
            // This guard is needed: with no items, the loop would reset j to 0 and then call
            // GetItemAt(0).
            if (categoryCWS == null || categoryCWS.ItemCount == 0)
                return;

            // Sense of Safety is added first; then the list is walked again from the beginning and every
            // other entry is added in the order it appears in the category.
            // If there is no Sense of Safety entry, the second walk starts when the first one ends.
            bool? hasFoundTheEntry = null;

            // Trace for [X, SoS, Y]: at j=0, X is skipped because nothing is found yet. At j=1,
            // SoS is added and j is set to -1. The second walk adds X at j=0, skips SoS at j=1 and
            // adds Y at j=2. At j=3 a value is set, so the loop breaks, giving the order SoS, X,
            // Y.
            for (var j = 0; ; ++j)
            {
                if (j == categoryCWS.ItemCount)
                {
                    if (hasFoundTheEntry.HasValue)
                        break;

                    // Sense of Safety was not found; walk the list again for the other entries
                    hasFoundTheEntry = false;
                    j = 0;
                }

                var item = categoryCWS.GetItemAt(j);
                if (item.IsRemoved || item == categoryCWS.SeparatorItem)
                    continue;

                if (!hasFoundTheEntry.HasValue)
                {
                    if (!string.Equals(item.Name, "SENSE OF SAFETY™", StringComparison.OrdinalIgnoreCase))
                        continue;

                    hasFoundTheEntry = true;
                    // Set to -1 so that the loop's ++j starts the second walk at 0. The matched
                    // item still falls through and is added in this same pass.
                    j = -1; // reset for loop to zero
                }
                else if (string.Equals(item.Name, "SENSE OF SAFETY™", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Value 12 (4 | 8): every custom workshop gets calibration and statistics but no
                // separators.
                var flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;

                var productFeatureName = categoryCWS.GetProductFeatureRequiredByItem(item.Name);
                bool isGoNoGoBracket = string.Equals(item.Name, "Go No-go Test", StringComparison.OrdinalIgnoreCase);

                // The Go No-go Test always uses the AlivePioneerPlus feature name in place of
                // whatever the category reports.
                if (isGoNoGoBracket)
                    productFeatureName = "AlivePioneerPlus";

                if ((isGoNoGoBracket || SVClient.instance.IsPioneerVersion))
                {
                    //Note:  Outside the Pioneer version only the Go No-go Test appears
                    entryList.Add(new CustomWorkshop(SectionEnum.Techniques, new TrainingCategoryFilter(item), productFeatureName, flags));
                }
            }
        }

        /// <summary>
        /// Adds one bundled entry for the whole category, only in the Pioneer version and not in
        /// the PPZ or ZALRIRA configuration.
        /// </summary>
        static void CreatePioneerEnviroments(TeldeTix.ITrainingCategory categoryPVE, List<IGameEntry> entryList)
        {
            if (SVClient.instance.IsPioneerVersion == false || categoryPVE == null)
                return;

            if(TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.PPZ)
                return;

            if(TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.ZALRIRA)
                return;

            // The filter wraps the whole category rather than an item, so this one entry stands
            // for every environment in it and is routed to the PioneerEnvironments page.
            entryList.Add(new BundledGame(SectionEnum.Alive, new TrainingCategoryFilter(categoryPVE), MainMenuNav.MMPage.PioneerEnvironments));
        }

        /// <summary>
        /// Adds one Alive entry per kept item, in category order, with the same upper-separator
        /// rule as CreateWorkshops. Items of session type Alive Environments become
        /// ParticlePlayEnvironment entries; all others become BundledGame entries.
        /// </summary>
        static void CreateEnvironments(TeldeTix.ITrainingCategory categoryEV, List<IGameEntry> entryList)
        {
            int numOfItems = 0;
            bool firstItemAfterSeparator = false;
            for (var i = 0; i < categoryEV.ItemCount; ++i)
            {
                var item = categoryEV.GetItemAt(i);
                if (item.IsRemoved)
                    continue;

                if (item != categoryEV.SeparatorItem)
                {
                    // Value 12 (4 | 8) before the separator bit is added.
                    var flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;
                    // The separator marker is cleared here, before the version checks below. If
                    // this item is then skipped, the next added item does not inherit the mark,
                    // although the first added entry still gets one because numOfItems is still 0.
                    if (numOfItems == 0 || firstItemAfterSeparator)
                    {
                        flags |= GameEntry.Flags.HasUpperSeparator;
                        firstItemAfterSeparator = false;
                    }

                    // Exact, case-sensitive comparison on the session type.
                    if (item.SessionType == "Alive Environments")
                    {
                        //do not use item.UserFriendlyName because tho may be modified in case it is not active
                        if (item.Name == "Valley" || item.Name == "PetalsOfLight")
                        {
                            // Note:  Only allow Valley and PetalsOfLight in the Clinical version
                            if (!SVClient.instance.IsClinicalVersion)
                            {
                                continue;
                            }
                        }
                        else if (!SVClient.instance.IsPioneerVersion)
                        {
                            // Note:  The other environments are only allowed in the Pioneer version
                            continue;
                        }

                        entryList.Add(new ParticlePlayEnvironment(SectionEnum.Alive, new TrainingCategoryFilter(item), flags));
                    }
                    else
                    {
                        // Items of other session types are added in every version, with no version
                        // check.
                        entryList.Add(new BundledGame(SectionEnum.Alive, new TrainingCategoryFilter(item), flags));
                    }

                    numOfItems++;
                }
                else
                {
                    firstItemAfterSeparator = true;
                }
            }
        }

        /// <summary>
        /// Adds at most one entry, for the first kept item named ParticleEditor. The kind of entry
        /// depends on the configuration and the platform.
        /// </summary>
        static void CreateParticleEditor(TeldeTix.ITrainingCategory categoryPE, List<IGameEntry> entryList)
        {
            if(categoryPE == null)
                return;

            for(var i = 0; i < categoryPE.ItemCount; ++i)
            {
                var item = categoryPE.GetItemAt(i);
                if (item.IsRemoved)
                    continue;

                // In PPZ and ZALRIRA inactive items are skipped, and only the first ParticleEditor
                // item is added.
                if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.PPZ || TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.ZALRIRA)
                {
                    if (!item.IsActive)
                        continue;
                }

                if (item == categoryPE.SeparatorItem)
                    continue;

                if(item.Name == "ParticleEditor")
                {
                    // Outside PPZ and ZALRIRA, the item becomes a StandaloneGame carrying purchase
                    // and download addresses, so HasPurchaseURL and HasDownloadURL read true.
                    if(TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.PPZ
                        && TeldeTix.Project.Config.CurrentVersion.Value != TeldeTix.Project.Version.ZALRIRA)
                    {
                        StandaloneGame stdGame = null;
                        // Off macOS (editor or player), the entry is routed to the ParticleEditor
                        // page. Flags are 11 (1 | 2 | 8) when the item is active and 3 (1 | 2)
                        // when inactive, so an inactive item drops statistics.
                        if (Application.platform != RuntimePlatform.OSXEditor
                            && Application.platform != RuntimePlatform.OSXPlayer
                        )
                        {
                            stdGame = new StandaloneGame(SectionEnum.Alive, new TrainingCategoryFilter(item),
                                @"http://www.vendor.example/ParticleEditorAlive",
                                @"http://www.vendor.example/trial.php?M=D&amp;P=C",
                                item.IsActive ? (GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator | GameEntry.Flags.UsesStatistics) : 
                                    (GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator),
                                 MainMenuNav.MMPage.ParticleEditor
                            );
                        }
                        else
                        {
                            // On macOS no page is passed, and an active item also requires
                            // feedback calibration: 15 (1 | 2 | 4 | 8). An inactive item stays at
                            // 3.
                            stdGame = new StandaloneGame(SectionEnum.Alive, new TrainingCategoryFilter(item),
                                @"http://www.vendor.example/ParticleEditorAlive",
                                @"http://www.vendor.example/trial.php?M=D&amp;P=C",
                                item.IsActive ? (GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator | GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics) : 
                                    (GameEntry.Flags.HasUpperSeparator | GameEntry.Flags.HasLowerSeparator)
                            );
                        }

                        // With a GP8 device present, the channel set starts with the user's
                        // current feedback and then adds HRV and SCL. Otherwise FeedbackChannelSet
                        // stays null.
                        if (DeviceManagerExtensions.DeviceExists(SVClient.instance, "GP8"))
                        {
                            stdGame.FeedbackChannelSet = new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback));
                            stdGame.FeedbackChannelSet.Add(new FeedbackChannelHandle("HRV"));
                            stdGame.FeedbackChannelSet.Add(new FeedbackChannelHandle("SCL"));
                        }

                        entryList.Add(stdGame);
                    }
                    else if (Application.platform != RuntimePlatform.OSXEditor
                        && Application.platform != RuntimePlatform.OSXPlayer
                    )
                    {
                        // In PPZ and ZALRIRA the entry is a BundledGame: with the ParticleEditor
                        // page off macOS, and without a page on macOS.
                        entryList.Add(new BundledGame(SectionEnum.Alive, new TrainingCategoryFilter(item), MainMenuNav.MMPage.ParticleEditor));
                    }
                    else
                    {
                        entryList.Add(new BundledGame(SectionEnum.Alive, new TrainingCategoryFilter(item)));
                    }
                    break;
                }
            }
        }

        static void CreateParticlePlay(TeldeTix.ITrainingCategory categoryPP, List<IGameEntry> entryList)
        {
        }

        /// <summary>
        /// Adds one Dreamscapes entry under Games with Flags.All (15), for the first non-removed,
        /// non-separator item named Dreamscapes. Nothing is added when there is none.
        /// </summary>
        static void CreateDreamscapes(TeldeTix.ITrainingCategory categoryDS, List<IGameEntry> entryList)
        {
            for(var i = 0; i < categoryDS.ItemCount; ++i)
            {
                var item = categoryDS.GetItemAt(i);
                if (item.IsRemoved)
                    continue;

                if (item == categoryDS.SeparatorItem)
                    continue;

                if(item.Name == "Dreamscapes")
                {
                    var dreamScapes = new GameEntries.Dreamscapes(SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.All);
                    entryList.Add(dreamScapes);
                    break;
                }
            }
        }

        /// <summary>
        /// A first pass counts the active Arcade items. The result then picks one of two shapes:
        /// the shared arcade entry (optionally followed by a Match3 entry), or new Arcade entries
        /// built from the category.
        /// </summary>
        static void CreateArcade(TeldeTix.ITrainingCategory categoryAA, List<IGameEntry> entryList)
        {
            // count the arcades that are not removed and are active
            var numOfArcadeGames = 0;
            for(var i = 0; i < categoryAA.ItemCount; ++i)
            {
                var item = categoryAA.GetItemAt(i);
                if (item.IsRemoved)
                    continue;

                if (item == categoryAA.SeparatorItem)
                    continue;

                //do not use item.UserFriendlyName because tho may be modified in case it is not active
                if(item.DisplayName != "Arcade")    // not Arcade category
                    continue;

                if(item.IsActive == false)
                    continue;

                ++numOfArcadeGames;
            }

            // The shared arcade field is used when no active Arcade item exists or its status is
            // NotRegistered. With a zero count the || short-circuits, so its ProductStatus is not
            // read.
            if (numOfArcadeGames == 0 || arcade.ProductStatus == ProductStatus.NotRegistered)
            {
                // we don't know if it's installed or not
                var match3Arcade = categoryAA.FindItem("Match3");

                if (match3Arcade != null && !match3Arcade.IsRemoved && match3Arcade.IsActive && SVClient.instance.IsClinicalVersion)
                {
                    // this is a trial version; offer to try the arcade and the match 3
                    arcade.Flags = arcade.Flags & ~GameEntry.Flags.HasLowerSeparator;
                    // HasLowerSeparator was just cleared on the shared arcade entry, so it and the
                    // Match3 entry below, which carries the lower separator, read as one group.
                    // The cleared bit stays on that shared object for later calls.
                    entryList.Add(arcade);
                    // Flags 14 (2 | 4 | 8): lower separator, calibration and statistics, with no
                    // upper separator.
                    var arcadeMatch3 = new GameEntries.ArcadeMatch3Basic(new TrainingCategoryFilter(match3Arcade), GameEntry.Flags.HasLowerSeparator | GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics);
                    entryList.Add(arcadeMatch3);
                }
                else
                {
                    // the trial is expired or the game is not activated (should not happen!!!)
                    entryList.Add(arcade);
                }
            }
            else
            {
                // we should have a registered arcade
                var numOfItems = 0;
                var firstItemAfterSeparator = false;
                // In this second pass the DisplayName test comes before the separator test. A
                // separator item therefore marks a new group only when its DisplayName is also
                // Arcade.
                for(var i = 0; i < categoryAA.ItemCount; ++i)
                {
                    var item = categoryAA.GetItemAt(i);
                    if (item.IsRemoved)
                        continue;

                    //do not use item.UserFriendlyName because tho may be modified in case it is not active
                    if(item.DisplayName != "Arcade")    // not Arcade category
                        continue;

                    Arcade arcade = null;
                    // A count of one adds the first active Arcade item reached, the one counted.
                    // Above one, every Arcade item is added, including
                    // inactive ones, with the upper separator rule used for workshops.
                    if (numOfArcadeGames == 1)
                    {
                        // there is only one arcade and it's active; there should be exactly one registered
                        if (item != categoryAA.SeparatorItem && item.IsActive)
                        {
                            // The single arcade gets Flags.All (15), and the break stops the walk
                            // after it.
                            arcade = new GameEntries.Arcade(SectionEnum.Games, new TrainingCategoryFilter(item), GameEntry.Flags.All);
                            entryList.Add(arcade);
                            break;
                        }
                    }
                    else
                    {
                        // multiple arcades in the category
                        if (item == categoryAA.SeparatorItem)
                        {
                            firstItemAfterSeparator = true;
                            continue;
                        }

                        // Value 12 (4 | 8), plus HasUpperSeparator for the first entry and for the
                        // first after a separator, as in CreateWorkshops.
                        var flags = GameEntry.Flags.RequiresFeedbackCalibration | GameEntry.Flags.UsesStatistics;
                        // is this the first arcade after the separator
                        if (numOfItems == 0 || firstItemAfterSeparator)
                        {
                            flags |= GameEntry.Flags.HasUpperSeparator;
                            firstItemAfterSeparator = false;
                        }

                        arcade = new GameEntries.Arcade(SectionEnum.Games, new TrainingCategoryFilter(item), flags);
                        entryList.Add(arcade);
                        numOfItems++;
                    }
                }
            }
        }

        #endregion  // Private Methods

        #region Public Properties

        /// <summary>
        /// Returns 0 until IsReady is true, so a loop up to Count reads nothing before the entries
        /// exist.
        /// </summary>
        public static int Count
        {
            get
            {
                if (!IsReady)
                {
                    return 0;
                }

                return Entries.Count;
            }
        }

        #endregion  // Public Properties

        #region Public Indexers

        /// <summary>
        /// Returns invalidGameEntry instead of throwing when not ready or when the index is out of
        /// range. Example: with 5 entries, Get(4) is the last entry, while Get(5) and Get(-1) give
        /// invalidGameEntry.
        /// </summary>
        public static IGameEntry Get(int index)
        {
            IGameEntry entry = invalidGameEntry;
            if (IsReady && index >= 0 && index < Entries.Count)
            {
                entry = Entries[index];
            }
            return entry;
        }

        #endregion  // Public Indexers
    }

    #endregion  // Data Classes

    #endregion  // Inner Classes
}
