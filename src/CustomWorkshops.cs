/*
 * Drives a server-scripted workshop: it sends XML commands through SVClient to open a workshop,
 * parses the server's settings and page messages into PageSettings and Page values, switches the
 * app to the scene each page names, and raises OnCustomSettings and OnPageContent for the UI. A
 * single currentState moves from Stopped through Loading, ReceivedCustomSettings and ReceivedPage
 * to Working. Working is set only by ConfirmCurrentPageLoaded, and only in Working does Update
 * watch the reward value to raise low-feedback alerts and prompts. Page history supports going
 * back, and string replacements rewrite message text from a given page on. A nested calculator
 * samples heart rate while a stress-profile workshop is working and stores thresholds as user
 * flags when it ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Security;

using UnityEngine;

using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Session;



/// <summary>
/// Singleton component whose Update and OnGUI run every frame; the static helpers go through
/// IsAlive and Instance, so they return defaults when no instance exists.
/// </summary>
public class CustomWorkshops : Singleton<CustomWorkshops>
{
	/// <summary>
	/// Item name that OpenSenseOfSafetyWorkshop passes to FindItem inside the CustomWorkshops
	/// category.
	/// </summary>
	public const String	SenseOfSafetyWorkshopName = "SENSE OF SAFETY™";
	
	/// <summary>
	/// Lifecycle of one workshop. OpenWorkshop sets Loading, ParseCustomSettings sets
	/// ReceivedCustomSettings, LoadNewPage sets ReceivedPage, ConfirmCurrentPageLoaded sets
	/// Working. A stop message or CloseWorkshop returns it to Stopped. LoadNextPage, LoadPageByID
	/// and EnableAdvance send nothing while Stopped.
	/// </summary>
	public enum State
	{
		Stopped,
		Loading,
		ReceivedCustomSettings,
		ReceivedPage,
		Working
	}
	
	/// <summary>
	/// One page as parsed by ParsePage. Fields whose element is absent keep the struct defaults
	/// (null, false, 0) unless ParsePage assigns an explicit default first, as it does for Timer,
	/// the feedback ranges, the feedback threshold and time, and the repeat count.
	/// </summary>
	public struct Page
	{
		public Int32		PageNumber;
		public String		ID;

		public String		Name;

		public String		LeftText;
		public String		Text;
		public Boolean		IsRequired;

		public String		ImageFilePath;
		public Boolean		IsImageFromResources;
		public String		MediaFilePath;

		public String		MusicFilePath;

		public String		WebPagePath;
		/// <summary>
		/// Stays 0 when WebPageZoom is absent, empty or unparsable.
		/// </summary>
		public Single		WebPageZoom;

		public String		LocalWebPagePath;
		public String HTML;
		public Boolean useWebPage;

		public String LeftLocalWebPagePath;
		public Boolean useLeftWebPage;

		public Boolean		UseMediaFeedback;
		public Single		MediaFeedbackLow;
		public Single		MediaFeedbackHigh;

		public Boolean		UseMusicFeedback;
		public Single		MusicFeedbackLow;
		public Single		MusicFeedbackHigh;

		public Boolean		UseFeedbackMessage;
		public String		FeedbackLowMessage;
		public String		FeedbackLowEndMessage;
		public Single		FeedbackLowThreshold;
		public Single		FeedbackLowTime;
		/// <summary>
		/// Null when the element is absent but an empty string when it is present and empty. Update
		/// only tests for null, so an empty element still turns the low-feedback alert into a
		/// Yes/No prompt.
		/// </summary>
		public String		FeedbackLowJumpToPage;

		/// <summary>
		/// Negative means unlimited repeats. Otherwise the message can be shown Repeat + 1 times
		/// per message ID, because CanRepeatFeedbackLowMessage allows a counter that is still less
		/// than or equal to this value.
		/// </summary>
		public Int32		FeedbackLowMessageRepeat;
		/// <summary>
		/// Key into feedbackLowMessageShownCounters. It falls back to the page number as text, so
		/// pages that share an ID also share one repeat budget.
		/// </summary>
		public String		FeedbackLowMessageID;

		public Boolean		FeedbackLowCloseWorkshop;
		public String 		FeedbackLowAudio;
		public String 		FeedbackLowEndAudio;

		public String		Scene;

		public String		LeftTextVisibilityToggleOnText;
		public String		LeftTextVisibilityToggleOffText;
		public Boolean		LeftTextVisibilityToggleDefaultIsOff;

		public Boolean		SpaceBarNext;
		public Boolean		HideLeftText;

		public Boolean		MainContentOverlapsButtons;

		public Boolean		HasAlertSound;

		public Boolean		DisableNextButton;

		public Boolean		ShowBackButton;

		public Boolean		HideFeedbackSliderLabels;

		public Boolean		HidePacerGraph;

		/// <summary>
		/// NaN means no timer; it stays NaN when the element is missing, empty or unparsable.
		/// </summary>
		public Single		Timer;
		
		/// <summary>
		/// Seconds per breath, one entry per valid BPM child in document order, or null when none
		/// were valid.
		/// </summary>
		public Single[]		BreathTimes;

		/// <summary>
		/// ParsePage rejects pages without a Name, so a delivered page is never empty; only a
		/// default-constructed Page, such as the one OpenWorkshop stores, reports empty.
		/// </summary>
		public Boolean IsEmpty()
		{
			return String.IsNullOrEmpty(this.Name);
		}
	};

	/// <summary>
	/// A page's user-editable settings, taken from the settings message and sent back by
	/// StartWorkshop when they change.
	/// </summary>
	public struct PageSettings
	{
		public Int32		PageNumber;
		public String		PageName;
		public Boolean		IsEnabled;
		/// <summary>
		/// Null when the settings message had no Time, or an empty one.
		/// </summary>
		public Single?		PageTime;
		
		/// <summary>
		/// PageName is not compared, so a rename alone does not count as a change in StartWorkshop.
		/// Two null PageTime values compare equal.
		/// </summary>
		public Boolean IsSame(PageSettings other)
		{
			return this.PageNumber == other.PageNumber &&
				   this.IsEnabled == other.IsEnabled &&
				   this.PageTime == other.PageTime;
		}
	}

	
	/// <summary>
	/// Category used to list, open and look up custom workshops. IsCustomWorkshop also accepts one
	/// other fixed category name.
	/// </summary>
	private const String		WORKSHOPS_CATEGORY_NAME = "CustomWorkshops";
	/// <summary>
	/// How many times each low-feedback message ID has been shown. Entries are added by LoadNewPage
	/// only for pages with a non-negative repeat count, and the whole map is cleared only by
	/// OpenWorkshop, so counts carry across pages of one workshop.
	/// </summary>
	private Dictionary<String, Int32>				feedbackLowMessageShownCounters = new Dictionary<String, Int32>();
	
    /// <summary>
    /// A replacement value that applies only to pages after the one on which it was set.
    /// </summary>
    private struct StringReplacementValue
    {
        public String Value;
        public Int32 ValidAfterPage;

        /// <summary>
        /// Strictly greater: a value set on page 5 gets ValidAfterPage 5, is invisible on page 5
        /// and applies from page 6 on. Language markers use 0, so they apply to any page numbered 1
        /// or more.
        /// </summary>
        public Boolean IsValid( Int32 currentPageNumber )
        {
            return currentPageNumber > this.ValidAfterPage;
        }
    }
	/// <summary>
	/// Token-to-value map used by ApplyStringReplacements and the public accessors. OpenWorkshop
	/// replaces it with a new, empty dictionary.
	/// </summary>
	private Dictionary<String, StringReplacementValue>				stringReplacements = new Dictionary<String, StringReplacementValue>();

    /// <summary>
    /// Keyed by page number. Rebuilt by each ParseCustomSettings and cleared by OpenWorkshop.
    /// </summary>
    private Dictionary<Int32, PageSettings>			customSettings = new Dictionary<Int32, PageSettings>();
	/// <summary>
	/// Seconds the reward has stayed below the page threshold while no alert was open; reset on
	/// every new page and whenever the reward recovers.
	/// </summary>
	private Single									feedbackLowMessageTimer;
	/// <summary>
	/// Set when Update shows the low message and cleared by HideAlert. The end message and the
	/// close-workshop button both require it.
	/// </summary>
	private Boolean									feedbackLowMessageWasShown;
	private Boolean									feedbackLowEndMessageWasShown;

	/// <summary>
	/// Starts as Stopped, so nothing is sent or polled before OpenWorkshop runs.
	/// </summary>
	private State									currentState = State.Stopped;
    public State CurrentState
    {
        get { return this.currentState; }
    }
    /// <summary>
    /// True in every state except Stopped, including Loading before any settings arrive.
    /// </summary>
    public static Boolean IsWorking
    {
        get { return IsAlive && Instance.currentState != State.Stopped; }
    }
	
	/// <summary>
	/// The workshop item being run. ParseCustomSettings can replace it when the server names a
	/// different item, and OpenSection's coach and session branches leave it set after closing.
	/// </summary>
	private ITrainingCategoryItem					trainingCategoryItem;
	/// <summary>
	/// Taken from each regular page message and echoed back by ConfirmCurrentPageLoaded.
	/// </summary>
	private Int32									sessionID;
    public Int32 SessionID
    {
        get { return this.sessionID; }
    }

	[NonSerialized] private Page					currentPage;

	/// <summary>
	/// Page numbers in the order they were shown, including repeats. LoadPrevPage reads the entry
	/// before the last one.
	/// </summary>
	private List<Int32>								workshopHistory = new List<Int32>();
	
	/// <summary>
	/// Non-Page children of the settings message, keyed by element name. Null until one appears,
	/// and read-only after parsing.
	/// </summary>
	private IDictionary<String, String>				workshopAttributes;
	/// <summary>
	/// Read and cleared by NeedShowSessionReviewPrompt; set when a workshop stops, either by the
	/// server's stop message or by CloseWorkshop.
	/// </summary>
	private Boolean									needShowSessionReviewPrompt;
	
	/// <summary>
	/// Held while a stress-profile workshop is open and released on close or stop. The null check
	/// in OpenWorkshop keeps it from being acquired twice.
	/// </summary>
	private IDeviceSensorHint						emgWantedHint;
	/// <summary>
	/// Ensures the page alert sound is requested once per appearance of the graph alert, not once
	/// per frame.
	/// </summary>
	private Boolean									hasAlertSoundBeenPlayed;
	
	/// <summary>
	/// Raised after settings are parsed, with the workshop name, the read-only attributes (null
	/// when none) and the settings sorted by page number.
	/// </summary>
	public event Action<String, IDictionary<String, String>, List<PageSettings>> OnCustomSettings;

	/// <summary>
	/// Raised with a copy of each newly loaded page.
	/// </summary>
	public event Action<Page>						OnPageContent;


    /// <summary>
    /// Read-once flag: every call clears the pending request. It answers true only when a request
    /// was pending and the client's previous session exists and has a non-empty file name.
    /// </summary>
    public static Boolean NeedShowSessionReviewPrompt()
    {
        Boolean value = false;

        if (IsAlive == true)
        {
            value = Instance.needShowSessionReviewPrompt;
            Instance.needShowSessionReviewPrompt = false;

            if (value == true)
            {
                value = false;

                if (SVClient.instance != null)
                {
                    ISession previousSession = SVClient.instance.PreviousSession;
                    value = (previousSession != null) && (String.IsNullOrEmpty(previousSession.FileName) == false);
                }
            }
        }

        return value;
    }
	
	
	/// <summary>
	/// Empty while stopped, so callers cannot read the name of a workshop that has ended; the
	/// version-specific checks in ParsePage and CloseWorkshop rely on this.
	/// </summary>
	public String GetWorkshopName()
	{
		if (this.currentState == State.Stopped || this.trainingCategoryItem == null)
			return String.Empty;
		
		return this.trainingCategoryItem.Name;
	}

	/// <summary>
	/// Builds a new list on each call, so callers can change it without touching the stored
	/// settings.
	/// </summary>
	public List<PageSettings> GetCustomSettings()
	{
		return this.customSettings.Values.OrderBy(p => p.PageNumber).ToList();
	}
	
	public IDictionary<String, String> WorkshopAttributes
	{
		get { return this.workshopAttributes; }
	}
	
	/// <summary>
	/// Counts parsed page settings, not pages that were actually delivered.
	/// </summary>
	public Int32 PageCount
	{
		get { return this.customSettings.Count; }
	}
	

	/// <summary>
	/// An incomplete filter never counts as a custom workshop.
	/// </summary>
	public static Boolean IsCustomWorkshop(TrainingCategoryFilter trainingCategoryFilter)
	{
		return trainingCategoryFilter.IsFull && CustomWorkshops.IsCustomWorkshop(trainingCategoryFilter.TrainingCategoryItem);
	}

	/// <summary>
	/// Matches on the category name only, case-sensitively; the item name is not checked.
	/// </summary>
	public static Boolean IsCustomWorkshop(ITrainingCategoryItem trainingCategoryItem)
	{
		return trainingCategoryItem != null &&
			   trainingCategoryItem.Category != null &&
			   (trainingCategoryItem.Category.Name == WORKSHOPS_CATEGORY_NAME || trainingCategoryItem.Category.Name == "SoldeToAllergyWorkshops");
	}
	
	public Page GetCurrentPage()
	{
		return this.currentPage;
	}
	
	
	/// <summary>
	/// Sent only while connected; otherwise nothing happens and nothing is reported.
	/// </summary>
	public void RequestListOfWorkshops()
	{
		if (SVClient.instance != null && SVClient.instance.IsConnected() == true)
		{
			String cmd = String.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, "GetTrainingCategoryRegistry", RenviTor.ATT_SESSION_CATEGORY, WORKSHOPS_CATEGORY_NAME);
			SVClient.instance.Send(cmd);
		}
	}
	
	/// <summary>
	/// Returns false without changing any state when the filter is incomplete or the client is
	/// disconnected. On success it only sends the open request; settings and pages arrive later
	/// through ParseCustomSettings and ParsePage.
	/// </summary>
	public Boolean OpenWorkshop(TrainingCategoryFilter trainingCategoryKey)
	{
		if (trainingCategoryKey.IsFull == false)
			return false;
		
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return false;
		
		this.currentState = State.Loading;
		this.trainingCategoryItem = trainingCategoryKey.TrainingCategoryItem;

		// Only the first stress-profile open acquires the hint; a hint still held from an earlier
		// open is reused. The device is looked up by the literal name given.
		if (IsStressProfile(this.trainingCategoryItem) && this.emgWantedHint == null)
		{
			IDevice device = SVClient.instance.FindDevice("GP8");
			if (device != null)
			{
				this.emgWantedHint = device.Sensor[(DeviceTargetSensorType)DeviceSensorType.EMG].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(DeviceSensorHint.SensorWanted);
			}
		}

		// A fresh map drops every replacement from the previous workshop, including language
		// markers, which ParsePage adds again.
		this.stringReplacements = new Dictionary<String, StringReplacementValue>();
		this.OpenCoachSection(PageNav.Page.CustomWorkshop);

		var cmd = String.Format("<{0} {1}='Program' {2}='{3}' {4}='{5}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_SESSION_CATEGORY, SecurityElement.Escape(this.trainingCategoryItem.Category.Name), RenviTor.ATT_SESSION_SUBCATEGORY, SecurityElement.Escape(this.trainingCategoryItem.Name));
		SVClient.instance.Send(cmd);
		
		// The per-workshop state is reset after the open request has been sent. The reply is
		// handled in a later call, so the reset still comes before any reply is processed.
		workshopHistory.Clear();
		
		this.customSettings.Clear();
		this.workshopAttributes = null;
		this.feedbackLowMessageShownCounters.Clear();
		this.currentPage = new Page();
		
		this.senseOfSafetyValues.Reset();
		
		return true;
	}

	/// <summary>
	/// Sets the user's coach page and opens the coach section. The alternative coach scene flag is
	/// set on every call, true or false, so an earlier true never carries over.
	/// </summary>
	private void OpenCoachSection(PageNav.Page page)
	{
		bool useAlternativeCoachScene = false;
		
		if (SVClient.instance.IsPioneerVersion && PageNav.PageUsesAlternativeCoachScene(page))
		{
			useAlternativeCoachScene = true;
		}
		
		ActiveUser.instance.UseAlternativeCoachSceneOnce = useAlternativeCoachScene;
		
		ActiveUser.instance.SetCoachPage((int)page);
		ActiveUser.instance.SetDirectedFromMMenu(true);
		
		Nav.instance.OpenSection(Nav.Section.Coach);
	}
		
	/// <summary>
	/// Serialises an element back to XML text; used only for the debug logs of incoming messages.
	/// </summary>
	private String XmlToString(XmlElement xml)
	{
		StringBuilder builder = new StringBuilder();

		using (XmlWriter writer = XmlWriter.Create(builder))
		{
			xml.WriteTo(writer);
		}

		return builder.ToString();
	}

	/// <summary>
	/// Any failure in the header (wrong root, missing or empty Category or Subcategory, unknown
	/// category or item) returns before anything is cleared. Per-page failures skip only that page,
	/// but the state still becomes ReceivedCustomSettings and the event still fires.
	/// </summary>
	public void ParseCustomSettings( XmlElement rootElement )
	{
		Debug.Log(this.XmlToString(rootElement));
		
		if (rootElement.Name != "CustomWorkshopCustomSettings")
			return;
		
		XmlAttribute xmlAttCategory = rootElement.Attributes["Category"];
		if (xmlAttCategory == null)
		{	
			Debug.LogError("'Category' attribute is missing");
			return;
		}
		if (String.IsNullOrEmpty(xmlAttCategory.Value))
		{
			Debug.LogError("'Category' attribute value is empty");
			return;
		}
		
		XmlAttribute xmlAttSubcategory = rootElement.Attributes["Subcategory"];
		if (xmlAttSubcategory == null)
		{
			Debug.LogError("'Subcategory' attribute is missing");
			return;
		}
		if (String.IsNullOrEmpty(xmlAttSubcategory.Value))
		{
			Debug.LogError("'Subcategory' attribute value is empty");
			return;
		}
		
		// When the message names a different item than the one being opened, the current item is
		// switched to it, so GetWorkshopName and StartWorkshop use the server's choice.
		if (this.trainingCategoryItem == null ||
			this.trainingCategoryItem.Category.Name != xmlAttCategory.Value ||
			this.trainingCategoryItem.Name != xmlAttSubcategory.Value)
		{
			ITrainingCategory trainingCategory = SVClient.instance.FindCategory(xmlAttCategory.Value);
			if (trainingCategory == null)
			{
				Debug.LogError("Can't find category '" + xmlAttCategory.Value + "'");
				return;
			}
			
			ITrainingCategoryItem trainingCategoryItem = trainingCategory.FindItem(xmlAttSubcategory.Value);
			if (trainingCategoryItem == null)
			{
				Debug.LogError("Can't find item '" + xmlAttSubcategory.Value + "' in category '" + xmlAttCategory.Value + "'");
				return;
			}
			
			this.trainingCategoryItem = trainingCategoryItem;
		}

		// Settings are replaced wholesale rather than merged, so pages missing from this message
		// vanish from PageCount and GetCustomSettings.
		this.customSettings.Clear();
		this.workshopAttributes = null;
		
		foreach (XmlNode xmlSettingNode in rootElement.ChildNodes)
		{
			// Read global attributes
			if (xmlSettingNode.Name != "Page")
			{
				// Every non-Page child becomes a global attribute keyed by its element name,
				// whatever its position among the pages.
				if (this.workshopAttributes == null)
					this.workshopAttributes = new Dictionary<String, String>();
				
				// A repeated element name makes Add throw; the exception is logged and the first
				// value is kept.
				try
				{
					this.workshopAttributes.Add(xmlSettingNode.Name, xmlSettingNode.InnerText);
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
				}
				continue;
			}
			
			// A page needs a numeric Number, a non-empty Name and an Enabled attribute; any other
			// failure skips just that page.
			PageSettings settings = new PageSettings();

			XmlAttribute xmlAttNumber = xmlSettingNode.Attributes["Number"];
			if (xmlAttNumber == null)
			{
				Debug.LogError("'Number' attribute is missing");
				continue;
			}
			Int32 pageNumber;
			if (Int32.TryParse(xmlAttNumber.Value, out pageNumber) == false)
			{
				Debug.LogError("'Number' attribute value is invalid: '" + xmlAttNumber.Value + "'");
				continue;
			}
			settings.PageNumber = pageNumber;
			
			XmlAttribute xmlAttName = xmlSettingNode.Attributes["Name"];
			if (xmlAttName == null)
			{
				Debug.LogError("'Name' attribute is missing");
				continue;
			}
			if (String.IsNullOrEmpty(xmlAttName.Value))
			{
				Debug.LogError("'Name' attribute value is empty");
				continue;
			}
			settings.PageName = xmlAttName.Value;
			
			XmlAttribute xmlAttEnabled = xmlSettingNode.Attributes["Enabled"];
			if (xmlAttEnabled == null)
			{
				Debug.LogError("'Enabled' attribute is missing");
				continue;
			}
			// Only the exact text "1" enables a page; "true", "yes" or "01" count as disabled.
			settings.IsEnabled = xmlAttEnabled.Value == "1";
			
			// Time is optional. An unparsable value skips the whole page rather than just leaving
			// the time unset.
			XmlAttribute xmlAttTime = xmlSettingNode.Attributes["Time"];
			if (xmlAttTime != null && String.IsNullOrEmpty(xmlAttTime.Value) == false)
			{
				Single pageTime;
				if (Single.TryParse(xmlAttTime.Value, out pageTime) == false)
				{
					Debug.LogError("'Time' attribute value is invalid: '" + xmlAttTime.Value + "'");
					continue;
				}
				settings.PageTime = pageTime;
			}

			
			this.customSettings.Add(settings.PageNumber, settings);
		}
		
		// Set even when no page was valid, so the UI still receives an empty list.
		this.currentState = State.ReceivedCustomSettings;
		
		// Mark attributes as readonly
		if (this.workshopAttributes != null)
			this.workshopAttributes = new ReadOnlyDictionary<String, String>(this.workshopAttributes);
		
		// GetWorkshopName returns the name here because currentState is no longer Stopped.
		if (this.OnCustomSettings != null)
			this.OnCustomSettings(this.GetWorkshopName(), this.workshopAttributes, this.GetCustomSettings());
	}
	
	/// <summary>
	/// Missing element gives false; present but empty gives valueIfElementEmpty (true by default);
	/// otherwise only "true" in any case gives true. So an empty Required element yields true, and
	/// "1" or "yes" yields false.
	/// </summary>
	private static Boolean GetBoolValue(XmlElement element, Boolean valueIfElementEmpty = true)
	{
		if (element != null)
		{
			if (String.IsNullOrEmpty(element.InnerText))
			{
				return valueIfElementEmpty;
			}
			else if (String.Equals(element.InnerText, "true", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		
		return false;
	}

	/// <summary>
	/// Handles the server's OpenSection requests. "Name - value" forms take the text after the
	/// first hyphen, trimmed: "Custom Workshop - Intro" opens item "Intro". A hyphen at position 0,
	/// or none at all, falls through to false. Each successful branch closes the current workshop
	/// with a full shutdown first, so no review prompt is raised.
	/// </summary>
	public Boolean OpenSection(String sectionToOpen)
	{
		if (sectionToOpen.StartsWith("Coach", StringComparison.OrdinalIgnoreCase))
		{
			// Only a hyphen after the first character is accepted; a missing hyphen gives -1 and
			// is rejected as well.
			int delimIdx = sectionToOpen.IndexOf('-');
			if (delimIdx > 0)
			{
				String coachCategoryName = sectionToOpen.Substring(delimIdx + 1).Trim();
				
				if (SVClient.instance != null && SVClient.instance.IsConnected() == true)
				{
					// Coach items are looked up in a category named "Workshops", not in the custom
					// workshop category.
					var trainingCategory = SVClient.instance.FindCategory("Workshops");
					if (trainingCategory != null)
					{
						var trainingCategoryItem = trainingCategory.FindItem(coachCategoryName);
						if (trainingCategoryItem != null)
						{
							PageNav.Page coachPage = MMPageMainMenu.GameEntries.MapCategoryItemToCoachPage(trainingCategoryItem);
							if (coachPage != PageNav.Page.Unknown)
							{
								this.CloseWorkshop(true);
								
								if (ActiveUser.instance != null)
								{
									ActiveUser.instance.SetCoachPage((Int32)coachPage);
								}
								Nav.instance.OpenSection(Nav.Section.Coach);
								return true;
							}
						}
					}
				}
			}
		}
		else if (sectionToOpen.StartsWith("Custom Workshop", StringComparison.OrdinalIgnoreCase))
		{
			int delimIdx = sectionToOpen.IndexOf('-');
			if (delimIdx > 0)
			{
				String coachCategoryName = sectionToOpen.Substring(delimIdx + 1).Trim();
				
				if (SVClient.instance != null && SVClient.instance.IsConnected() == true)
				{
					var trainingCategory = SVClient.instance.FindCategory(WORKSHOPS_CATEGORY_NAME);
					if (trainingCategory != null)
					{
						var trainingCategoryItem = trainingCategory.FindItem(coachCategoryName);
						if (trainingCategoryItem != null)
						{
							this.CloseWorkshop(true);
							// The result of OpenWorkshop is ignored, so this branch reports
							// success once the item is found, even if the open itself returns
							// false.
							this.OpenWorkshop(new TrainingCategoryFilter(trainingCategoryItem));
							return true;
						}
					}
				}
			}
		}
		else if (sectionToOpen.StartsWith("Graph Training", StringComparison.OrdinalIgnoreCase))
		{
			int delimIdx = sectionToOpen.IndexOf('-');
			if(delimIdx > 0)
			{
				String trainingCategoryItemName = sectionToOpen.Substring(delimIdx + 1).Trim();
				GraphTrainingLayout.PageEnum pEnum;
				// Needs the text to parse as a page enum name, and excludes None and Count.
				if(Enum.TryParse(trainingCategoryItemName, out pEnum) && pEnum != GraphTrainingLayout.PageEnum.None && pEnum != GraphTrainingLayout.PageEnum.Count)
				{
					this.CloseWorkshop(true);
					
					StatusAlert.SetSessionStarted(false);
					GraphTrainingLayout.startPage = pEnum;
					Nav.instance.OpenSection(Nav.Section.GraphTraining);
					return true;
				}
			}
		}
		else if (sectionToOpen.Equals("Session Review", StringComparison.OrdinalIgnoreCase))
		{
			this.CloseWorkshop(true);
			Nav.instance.OpenSection(Nav.Section.MultiSessionReview);
			return true;
		}
		else if (sectionToOpen.Equals("Sense Of Safety Graph", StringComparison.OrdinalIgnoreCase))
		{
			this.CloseWorkshop(true);
			Nav.instance.OpenSection(Nav.Section.SenseOfSafety);
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// Dispatches on the first matching marker, each of which returns early: stop, alert, continue
	/// with another workshop, alert sound stopped, OpenSection. Only a message with none of them is
	/// parsed as a page. A page message is dropped, with a log, when SessionId, PageNumber or Name
	/// is missing or invalid, or when DisplayKeyword does not match this display.
	/// </summary>
	public void ParsePage(XmlElement rootElement)
	{
		Debug.Log(this.XmlToString(rootElement));
		
		if (rootElement.Name != "CustomWorkshopPage")
			return;
		
		// A stop ends recording and the workshop without sending a completion message, unlike
		// CloseWorkshop.
		XmlAttribute xmlAttIsReminder = rootElement.Attributes["IsStop"];
		if (xmlAttIsReminder != null && xmlAttIsReminder.Value == "1")
		{
			if (ActiveUser.instance != null)
			{
				ActiveUser.instance.SetRecordingSession(false);
			}
			
			// show the prompt only of custom workshop session lasted for some time
			// empty sessions will be deleted
			this.needShowSessionReviewPrompt = !this.workingWithoutSession;
			
			// In SoldeTo: Don't ask recording question after only one registration form pageview
			if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.SoldeTo)
			{
				if (ActiveUser.instance != null)
				{
					if (String.Equals(GetWorkshopName(), "1- Initial Questionnaire", StringComparison.OrdinalIgnoreCase))
					{
						if (ActiveUser.instance.GetUserFlag("IsQuestionnaireCompleted") != 1)
						{
							ActiveUser.instance.SetUserFlag("IsQuestionnaireCompleted", 1);
							this.needShowSessionReviewPrompt = false;
						}
					}
					else if (String.Equals(GetWorkshopName(), "3- Allergy Treatment", StringComparison.OrdinalIgnoreCase))
					{
						if (ActiveUser.instance.GetUserFlag("IsAllergyProcessCompleted") != 1)
						{
							ActiveUser.instance.SetUserFlag("IsAllergyProcessCompleted", 1);
						}
					}
				}
			}
			
			if (IsStressProfile(this.trainingCategoryItem))
				this.senseOfSafetyValues.Save();

			GraphLayoutImpl.instance.IsSliderLabelsVisible = true;
			GraphLayoutImpl.instance.IsPacerGraphVisible = true;

			HideAlert();
			this.currentState = State.Stopped;
			
			if (this.emgWantedHint != null)
			{
				this.emgWantedHint.Release();
				this.emgWantedHint = null;
			}
			
			CustomWorkshops.OpenMainMenu();
			return;
		}
		
		// Shows the server's text with an OK button; the page itself is left unchanged.
		XmlAttribute xmlAttIsAlert = rootElement.Attributes["IsAlert"];
		if (xmlAttIsAlert != null && xmlAttIsAlert.Value == "1")
		{
			XmlAttribute xmlAttText = rootElement.Attributes[RenviTor.ATT_TEXT.ToString()];
			if (xmlAttText == null)
			{
				Debug.LogError("'" + RenviTor.ATT_TEXT.ToString() + "' attribute is missing");
				return;
			}
			if( String.IsNullOrEmpty( xmlAttText.Value ) )
			{
				Debug.LogError("'" + RenviTor.ATT_TEXT.ToString() + "' element value is empty");
				return;
			}
			
			this.ShowAlert(xmlAttText.Value, true);
			return;
		}
		
		// Clearing the history stops LoadPrevPage from going back into the previous workshop's
		// pages.
		XmlAttribute xmlAttContinueWithAnotherWorkshop = rootElement.Attributes["ContinueWithAnotherWorkshop"];
		if (xmlAttContinueWithAnotherWorkshop != null && xmlAttContinueWithAnotherWorkshop.Value == "1")
		{
			this.workshopHistory.Clear();
			return;
		}
		
		// Confirms the open alert on the user's behalf only when nothing follows it: a low message
		// with no end message and no jump target, or an end message that is already showing.
		XmlAttribute xmlAttAlertSoundStopped = rootElement.Attributes["AlertSoundStopped"];
		if (xmlAttAlertSoundStopped != null && xmlAttAlertSoundStopped.Value == "1")
		{
			if (this.workshopAlertWnd != null)
			{
				// The alert may be a server alert rather than a low-feedback one; both shown flags
				// are false then, so it is left open.
				Boolean noFollowingMessages = String.IsNullOrEmpty(this.currentPage.FeedbackLowEndMessage) && String.IsNullOrEmpty(this.currentPage.FeedbackLowJumpToPage);
				if ((this.feedbackLowMessageWasShown && noFollowingMessages) || this.feedbackLowEndMessageWasShown)
					this.ProcessAlertWindowButton(DialogWindow.ButtonType.OK);
			}
			return;
		}
		
		// OpenSection returns false for unknown or malformed text, which is only logged here.
		XmlElement xmlElemOpenSection = rootElement["OpenSection"];
		if (xmlElemOpenSection != null)
		{
			if (OpenSection(xmlElemOpenSection.InnerText) == false)
			{
				Debug.LogError("'OpenSection' element value is invalid: " + xmlElemOpenSection.InnerText);
			}
			return;
		}
		
		// The session ID is stored before the page is fully validated, so a page later dropped for
		// a bad PageNumber or Name still updates SessionID.
		XmlAttribute xmlAttSessionID = rootElement.Attributes["SessionId"];
		if (xmlAttSessionID == null)
		{
			Debug.LogError("'SessionId' attribute is missing");
			return;
		}
		Int32 sessionID;
		if (Int32.TryParse(xmlAttSessionID.Value, out sessionID) == false)
		{
			Debug.LogError("'SessionId' attribute value is invalid: '" + xmlAttSessionID.Value + "'");
			return;
		}
		this.sessionID = sessionID;

        // Falls back to the default language when the attribute is missing or names an unsupported
        // language; the match is case-insensitive.
        var language = CustomWorkshops.DefaultLanguage;
        var xmlAttLanguage = rootElement.Attributes["Language"];
        if ((xmlAttLanguage != null) && SupportedLanguages.Contains(xmlAttLanguage.Value, StringComparer.OrdinalIgnoreCase))
        {
            language = xmlAttLanguage.Value;
        }

        // Removes the marker for the chosen language and maps every other language's marker to
        // "languageHidden". For Language="hebrew", "__english__" becomes "languageHidden" and
        // "__hebrew__" stays in the text.
        this.stringReplacements.Remove("__" + language + "__");
        foreach (var lang in SupportedLanguages)
        {
            if (String.Equals(lang, language, StringComparison.OrdinalIgnoreCase) == false)
            {
                // ValidAfterPage 0 makes these markers apply on every page numbered 1 or more,
                // unlike values from SetStringReplacement.
                this.stringReplacements["__" + lang + "__"] = new StringReplacementValue() { Value = "languageHidden", ValidAfterPage = 0 };
            }
        }

		Page newPage = new Page();

		XmlAttribute xmlAttPageNumber = rootElement.Attributes["PageNumber"];
		if (xmlAttPageNumber == null)
		{
			Debug.LogError("'PageNumber' attribute is missing");
			return;
		}
		Int32 pageNumber;
		if (Int32.TryParse(xmlAttPageNumber.Value, out pageNumber) == false)
		{
			Debug.LogError("'PageNumber' attribute value is invalid: '" + xmlAttPageNumber.Value + "'");
			return;
		}
		newPage.PageNumber = pageNumber;
		
		// For this one workshop, page 1 is skipped until the user flag is set: the client asks for
		// the next page and never loads this one.
		if (TeldeTix.Project.Config.CurrentVersion == TeldeTix.Project.Version.SoldeTo
			&& ActiveUser.instance != null
			&& ActiveUser.instance.GetUserFlag("IsAllergyProcessCompleted") != 1
			&& String.Equals(this.GetWorkshopName(), "3- Allergy Treatment", StringComparison.OrdinalIgnoreCase)
			&& newPage.PageNumber == 1)
		{
			this.LoadNextPage();
			return;
		}

		XmlElement xmlElemName = rootElement["Name"];
		if (xmlElemName == null)
		{
			Debug.LogError("'Name' element is missing");
			return;
		}
		if( String.IsNullOrEmpty( xmlElemName.InnerText ) )
		{
			Debug.LogError("'Name' element value is empty");
			return;
		}
		newPage.Name = xmlElemName.InnerText;
		
		XmlElement xmlElemID = rootElement["ID"];
		if (xmlElemID != null)
		{
			newPage.ID = xmlElemID.InnerText;
		}

		XmlElement xmlElemLeftText = rootElement["LeftText"];
		if (xmlElemLeftText != null)
		{
			newPage.LeftText = xmlElemLeftText.InnerText;
		}

		// One combined element sets both toggle texts. Otherwise the separate texts are read, and
		// if either ends up empty the other is blanked as well. For example, On="Show" with no Off
		// element makes On "", so the toggle has text on both states or on neither.
		XmlElement xmlElemLeftTextVisibilityToggleText = rootElement["LeftTextVisibilityToggleText"];
		if (xmlElemLeftTextVisibilityToggleText != null && xmlElemLeftTextVisibilityToggleText.InnerText.Length > 0)
		{
			newPage.LeftTextVisibilityToggleOnText = xmlElemLeftTextVisibilityToggleText.InnerText;
			newPage.LeftTextVisibilityToggleOffText = xmlElemLeftTextVisibilityToggleText.InnerText;
		}
		else
		{
			XmlElement xmlElemLeftTextVisibilityToggleOnText = rootElement["LeftTextVisibilityToggleOnText"];
			if (xmlElemLeftTextVisibilityToggleOnText != null)
			{
				newPage.LeftTextVisibilityToggleOnText = xmlElemLeftTextVisibilityToggleOnText.InnerText;
			}
			
			XmlElement xmlElemLeftTextVisibilityToggleOffText = rootElement["LeftTextVisibilityToggleOffText"];
			if (xmlElemLeftTextVisibilityToggleOffText != null)
			{
				newPage.LeftTextVisibilityToggleOffText = xmlElemLeftTextVisibilityToggleOffText.InnerText;
			}

			if (String.IsNullOrEmpty(newPage.LeftTextVisibilityToggleOnText))
			{
				if (newPage.LeftTextVisibilityToggleOffText != null)
				{
					newPage.LeftTextVisibilityToggleOffText = "";
				}
			}
			else if (String.IsNullOrEmpty(newPage.LeftTextVisibilityToggleOffText))
			{
				if (newPage.LeftTextVisibilityToggleOnText != null)
				{
					newPage.LeftTextVisibilityToggleOnText = "";
				}
			}
		}

		XmlElement xmlElemLeftTextVisibilityToggleDefault = rootElement["LeftTextVisibilityToggleDefault"];
		if (xmlElemLeftTextVisibilityToggleDefault != null)
		{
			newPage.LeftTextVisibilityToggleDefaultIsOff = string.Compare(xmlElemLeftTextVisibilityToggleDefault.InnerText, "off", true) == 0;
		}

		XmlElement xmlElemText = rootElement["Text"];
		if (xmlElemText != null && !String.IsNullOrEmpty(xmlElemText.InnerText))
		{
			newPage.Text = xmlElemText.InnerText;
		}

		// Empty Required counts as true, through the GetBoolValue default.
		newPage.IsRequired = GetBoolValue(rootElement["Required"]);

		XmlElement xmlElemImageFilePath = rootElement["Image"];
		if (xmlElemImageFilePath != null)
		{
			if (!String.IsNullOrEmpty(xmlElemImageFilePath.InnerText))
			{
				newPage.ImageFilePath = xmlElemImageFilePath.InnerText;
				newPage.IsImageFromResources = false;
			}
			else
			{
				Debug.LogError("'Image' element value is empty");
			}
		}
		else
		{
			// try ImageResource for backward compatibility
			xmlElemImageFilePath = rootElement["ImageResource"];
			// ImageResource is read only when there is no Image element, and marks the path as a
			// resource path.
			if (xmlElemImageFilePath != null)
			{
				if (!String.IsNullOrEmpty(xmlElemImageFilePath.InnerText))
				{
					newPage.ImageFilePath = xmlElemImageFilePath.InnerText;
					newPage.IsImageFromResources = true;
				}
				else
				{
					Debug.LogError("'ImageResource' element value is empty");
				}
			}
		}

		XmlElement xmlElemMediaFilePath = rootElement["Media"];
		if (xmlElemMediaFilePath != null)
		{
			if (!String.IsNullOrEmpty(xmlElemMediaFilePath.InnerText))
			{
				newPage.MediaFilePath = xmlElemMediaFilePath.InnerText;
			}
			else
			{
				Debug.LogError("'Media' element value is empty");
			}
		}
		
		XmlElement xmlElemMusicFilePath = rootElement["Music"];
		if (xmlElemMusicFilePath != null)
		{
			if (!String.IsNullOrEmpty(xmlElemMusicFilePath.InnerText))
			{
				newPage.MusicFilePath = xmlElemMusicFilePath.InnerText;
			}
			else
			{
				Debug.LogError("'Music' element value is empty");
			}
		}

		// Any of WebPage, LocalWebPage or HTML turns useWebPage on; an empty element only logs.
		newPage.useWebPage = false;
		XmlElement xmlWebPage = rootElement["WebPage"];
		if (xmlWebPage != null)
		{
			if (!String.IsNullOrEmpty(xmlWebPage.InnerText))
			{
				newPage.WebPagePath = xmlWebPage.InnerText;
				newPage.useWebPage = true;
			}
			else
			{
				Debug.LogError("'WebPage' element value is empty");
			}
		}
		
		XmlElement xmlWebPageZoom = rootElement["WebPageZoom"];
		if (xmlWebPageZoom != null)
		{
			if (!String.IsNullOrEmpty(xmlWebPageZoom.InnerText))
			{
				Single webPageZoom;
				if (Single.TryParse(xmlWebPageZoom.InnerText, out webPageZoom) == false)
				{
					Debug.LogError("'WebPageZoom' attribute value is invalid: '" + xmlWebPageZoom.InnerText + "'");
				}
				else
				{
					newPage.WebPageZoom = webPageZoom;
				}
			}
			else
			{
				Debug.LogError("'WebPageZoom' element value is empty");
			}
		}
		
		XmlElement xmlLocalWebPage = rootElement["LocalWebPage"];
		if (xmlLocalWebPage != null)
		{
			if (!String.IsNullOrEmpty(xmlLocalWebPage.InnerText))
			{
				newPage.LocalWebPagePath = xmlLocalWebPage.InnerText;
				newPage.useWebPage = true;
			}
			else
			{
				Debug.LogError("'LocalWebPage' element value is empty");
			}
		}

		newPage.useLeftWebPage = false;
		XmlElement xmlLeftLocalWebPage = rootElement["LeftLocalWebPage"];
		if (xmlLeftLocalWebPage != null)
		{
			if (!String.IsNullOrEmpty(xmlLeftLocalWebPage.InnerText))
			{
				newPage.LeftLocalWebPagePath = xmlLeftLocalWebPage.InnerText;
				newPage.useLeftWebPage = true;
			}
			else
			{
				Debug.LogError("'LeftLocalWebPage' element value is empty");
			}
		}
		
		XmlElement xmlHTML = rootElement["HTML"];
		if (xmlHTML != null)
		{
			if (!String.IsNullOrEmpty(xmlHTML.InnerText))
			{
				newPage.HTML = xmlHTML.InnerText;
				newPage.useWebPage = true;
			}
			else
			{
				Debug.LogError("'HTML' element value is empty");
			}
		}

		newPage.UseMediaFeedback = false;
		newPage.MediaFeedbackLow = 0f;
		newPage.MediaFeedbackHigh = 1f;

		// NaN marks no timer unless a valid number replaces it below.
		newPage.Timer = Single.NaN;
		XmlElement xmlElemTimer = rootElement["Timer"];
		if (xmlElemTimer != null)
		{
			if (!String.IsNullOrEmpty(xmlElemTimer.InnerText))
			{
				Single timerPlaces;
				if (Single.TryParse(xmlElemTimer.InnerText, out timerPlaces) == false)
				{
					Debug.LogError("'Timer' element value is invalid: '" + xmlElemTimer.InnerText + "'");
				}
				else
				{
					newPage.Timer = timerPlaces;
				}
			}
			else
			{
				Debug.LogError("'Timer' element value is empty");
			}
		}
		
		// Only BPM children are used; other children are skipped silently, and values that fail to
		// parse or are not positive are logged and skipped. The array is trimmed to the valid
		// count, so BPM 6, 0, abc yields one entry.
		newPage.BreathTimes = null;
		XmlElement xmlElemBreathTime = rootElement["BreathRate"];
		if (xmlElemBreathTime != null)
		{
			XmlNodeList bpmList = xmlElemBreathTime.ChildNodes;
			if (bpmList.Count > 0)
			{
				Single[] breathTimes = new Single[bpmList.Count];
				Int32 count = 0;
				
				for (Int32 i = 0; i < bpmList.Count; i++)
				{
					XmlNode bpmNode = bpmList[i];
				
					if (bpmNode.Name == "BPM" && !String.IsNullOrEmpty(bpmNode.InnerText))
					{
						Single bpm;
						if (Single.TryParse(bpmNode.InnerText, out bpm) == true && bpm > 0)
						{
							breathTimes[count] = MeditationBell.BreathsPerMinuteToSecondsPerBreath(bpm);
							count++;
						}
						else
						{
							Debug.LogError("'BPM' element value is invalid: '" + bpmNode.InnerText + "'");
						}
					}
				}
				
				if (count > 0)
				{
					Array.Resize(ref breathTimes, count);
					newPage.BreathTimes = breathTimes;
				}
			}
			else
			{
				Debug.LogError("'BreathRate' element has no children");
			}
		}
		
		// Either bound alone enables media feedback; the other keeps its default, 0 for low and 1
		// for high. The music bounds below follow the same rule.
		XmlElement xmlElemMediaFeedbackLow = rootElement["MediaFeedbackLow"];
		if (xmlElemMediaFeedbackLow != null)
		{
			if (!String.IsNullOrEmpty(xmlElemMediaFeedbackLow.InnerText))
			{
				Single mediaFeedbackLow;
				if (Single.TryParse(xmlElemMediaFeedbackLow.InnerText, out mediaFeedbackLow) == false)
				{
					Debug.LogError("'MediaFeedbackLow' attribute value is invalid: '" + xmlElemMediaFeedbackLow.InnerText + "'");
				}
				else
				{
					newPage.UseMediaFeedback = true;
					newPage.MediaFeedbackLow = mediaFeedbackLow;
				}
			}
			else
			{
				Debug.LogError("'MediaFeedbackLow' element value is empty");
			}
		}
		
		XmlElement xmlElemMediaFeedbackHigh = rootElement["MediaFeedbackHigh"];
		if (xmlElemMediaFeedbackHigh != null)
		{
			if (!String.IsNullOrEmpty(xmlElemMediaFeedbackHigh.InnerText))
			{
				Single mediaFeedbackHigh;
				if (Single.TryParse(xmlElemMediaFeedbackHigh.InnerText, out mediaFeedbackHigh) == false)
				{
					Debug.LogError("'MediaFeedbackHigh' attribute value is invalid: '" + xmlElemMediaFeedbackHigh.InnerText + "'");
				}
				else
				{
					newPage.UseMediaFeedback = true;
					newPage.MediaFeedbackHigh = mediaFeedbackHigh;
				}
			}
			else
			{
				Debug.LogError("'MediaFeedbackHigh' element value is empty");
			}
		}
		
		newPage.UseMusicFeedback = false;
		newPage.MusicFeedbackLow = 0f;
		newPage.MusicFeedbackHigh = 1f;
		
		XmlElement xmlElemMusicFeedbackLow = rootElement["MusicFeedbackLow"];
		if (xmlElemMusicFeedbackLow != null)
		{
			if (!String.IsNullOrEmpty(xmlElemMusicFeedbackLow.InnerText))
			{
				Single musicFeedbackLow;
				if (Single.TryParse(xmlElemMusicFeedbackLow.InnerText, out musicFeedbackLow) == false)
				{
					Debug.LogError("'MusicFeedbackLow' attribute value is invalid: '" + xmlElemMusicFeedbackLow.InnerText + "'");
				}
				else
				{
					newPage.UseMusicFeedback = true;
					newPage.MusicFeedbackLow = musicFeedbackLow;
				}
			}
			else
			{
				Debug.LogError("'MusicFeedbackLow' element value is empty");
			}
		}
		
		XmlElement xmlElemMusicFeedbackHigh = rootElement["MusicFeedbackHigh"];
		if (xmlElemMusicFeedbackHigh != null)
		{
			if (!String.IsNullOrEmpty(xmlElemMusicFeedbackHigh.InnerText))
			{
				Single musicFeedbackHigh;
				if (Single.TryParse(xmlElemMusicFeedbackHigh.InnerText, out musicFeedbackHigh) == false)
				{
					Debug.LogError("'MusicFeedbackHigh' attribute value is invalid: '" + xmlElemMusicFeedbackHigh.InnerText + "'");
				}
				else
				{
					newPage.UseMusicFeedback = true;
					newPage.MusicFeedbackHigh = musicFeedbackHigh;
				}
			}
			else
			{
				Debug.LogError("'MusicFeedbackHigh' element value is empty");
			}
		}
		
		// Defaults: threshold 0.2, one second below it, and unlimited repeats (-1). Feedback
		// messaging turns on when FeedbackLowMessage, FeedbackLowAudio or FeedbackLowEndAudio is
		// present, so an audio element alone enables it with a null message text.
		newPage.UseFeedbackMessage = false;
		newPage.FeedbackLowThreshold = 0.2f;
		newPage.FeedbackLowTime = 1f;
		newPage.FeedbackLowMessageRepeat = -1;
		
		XmlElement xmlElemFeedbackLowMessage = rootElement["FeedbackLowMessage"];
		if (xmlElemFeedbackLowMessage != null)
		{
			if (!String.IsNullOrEmpty(xmlElemFeedbackLowMessage.InnerText))
			{
				newPage.UseFeedbackMessage = true;
				newPage.FeedbackLowMessage = xmlElemFeedbackLowMessage.InnerText;
			}
			else
			{
				Debug.LogError("'FeedbackLowMessage' element value is empty");
			}
		}
		
		XmlElement xmlElemFeedbackLowThreshold = rootElement["FeedbackLowThreshold"];
		if (xmlElemFeedbackLowThreshold != null)
		{
			if (!String.IsNullOrEmpty(xmlElemFeedbackLowThreshold.InnerText))
			{
				Single feedbackLowThreshold;
				if (Single.TryParse(xmlElemFeedbackLowThreshold.InnerText, out feedbackLowThreshold) == false)
				{
					Debug.LogError("'FeedbackLowThreshold' attribute value is invalid: '" + xmlElemFeedbackLowThreshold.InnerText + "'");
				}
				else
				{
					newPage.FeedbackLowThreshold = feedbackLowThreshold;
				}
			}
			else
			{
				Debug.LogError("'FeedbackLowThreshold' element value is empty");
			}
		}
		
		XmlElement xmlElemFeedbackLowTime = rootElement["FeedbackLowTime"];
		if (xmlElemFeedbackLowTime != null)
		{
			if (!String.IsNullOrEmpty(xmlElemFeedbackLowTime.InnerText))
			{
				Single feedbackLowTime;
				if (Single.TryParse(xmlElemFeedbackLowTime.InnerText, out feedbackLowTime) == false)
				{
					Debug.LogError("'FeedbackLowTime' attribute value is invalid: '" + xmlElemFeedbackLowTime.InnerText + "'");
				}
				else
				{
					newPage.FeedbackLowTime = feedbackLowTime;
				}
			}
			else
			{
				Debug.LogError("'FeedbackLowTime' element value is empty");
			}
		}
		
		// Kept as is, even when empty; see the note on the Page field.
		XmlElement xmlElemFeedbackLowJumpToPage = rootElement["FeedbackLowJumpToPage"];
		if (xmlElemFeedbackLowJumpToPage != null)
		{
			newPage.FeedbackLowJumpToPage = xmlElemFeedbackLowJumpToPage.InnerText;
		}

		XmlElement xmlElemFeedbackLowEndMessage = rootElement["FeedbackLowEndMessage"];
		if (xmlElemFeedbackLowEndMessage != null)
		{
			newPage.FeedbackLowEndMessage = xmlElemFeedbackLowEndMessage.InnerText;
		}
		
		XmlElement xmlFeedbackLowMessageRepeat = rootElement["FeedbackLowMessageRepeat"];
		if (xmlFeedbackLowMessageRepeat != null)
		{
			if (!String.IsNullOrEmpty(xmlFeedbackLowMessageRepeat.InnerText))
			{
				Int32 feedbackLowMessageRepeat;
				if (Int32.TryParse(xmlFeedbackLowMessageRepeat.InnerText, out feedbackLowMessageRepeat) == false)
				{
					Debug.LogError("'FeedbackLowMessageRepeat' attribute value is invalid: '" + xmlFeedbackLowMessageRepeat.InnerText + "'");
				}
				else
				{
					newPage.FeedbackLowMessageRepeat = feedbackLowMessageRepeat;
				}
			}
			else
			{
				Debug.LogError("'FeedbackLowMessageRepeat' element value is empty");
			}
		}

		// Closing the workshop from the low message is honoured only when there is no end message.
		newPage.FeedbackLowCloseWorkshop = String.IsNullOrEmpty(newPage.FeedbackLowEndMessage) &&
										   GetBoolValue(rootElement["FeedbackLowCloseWorkshop"]);
		
		XmlElement xmlElemFeedbackLowAudio = rootElement["FeedbackLowAudio"];
		if (xmlElemFeedbackLowAudio != null)
		{
			if( !String.IsNullOrEmpty( xmlElemFeedbackLowAudio.InnerText ) )
			{
				newPage.UseFeedbackMessage = true;
				newPage.FeedbackLowAudio = xmlElemFeedbackLowAudio.InnerText;
			}
			else
			{
				Debug.LogError("'FeedbackLowAudio' element value is empty");
			}
		}

		XmlElement xmlElemFeedbackLowEndAudio = rootElement["FeedbackLowEndAudio"];
		if (xmlElemFeedbackLowEndAudio != null)
		{
			if (!String.IsNullOrEmpty(xmlElemFeedbackLowEndAudio.InnerText))
			{
				newPage.UseFeedbackMessage = true;
				newPage.FeedbackLowEndAudio = xmlElemFeedbackLowEndAudio.InnerText;
			}
			else
			{
				Debug.LogError("'FeedbackLowEndAudio' element value is empty");
			}
		}

		XmlElement xmlElemFeedbackLowMessageID = rootElement["FeedbackLowMessageID"];
		// A missing or empty ID falls back to the page number, e.g. "7" on page 7.
		newPage.FeedbackLowMessageID = (xmlElemFeedbackLowMessageID != null && !String.IsNullOrEmpty(xmlElemFeedbackLowMessageID.InnerText)) ? xmlElemFeedbackLowMessageID.InnerText : newPage.PageNumber.ToString();
		
		XmlElement xmlElemDisplayKeyword = rootElement["DisplayKeyword"];
		// A keyword for another display drops the page after most of it has been parsed; the
		// session ID and language markers set above stay in effect.
		if (xmlElemDisplayKeyword != null && xmlElemDisplayKeyword.InnerText != TeldeTix.Project.Config.Current.DisplayId)
		{
			Debug.LogError("'DisplayKeyword' element value is invalid: " + xmlElemDisplayKeyword.InnerText);
			return;
		}

		XmlElement xmlElemScene = rootElement["Scene"];
		if (xmlElemScene != null && !String.IsNullOrEmpty(xmlElemScene.InnerText))
		{
			newPage.Scene = xmlElemScene.InnerText;
		}

		newPage.SpaceBarNext = GetBoolValue(rootElement["SpaceBarNext"]);
		newPage.HideLeftText = GetBoolValue(rootElement["HideLeftText"]);
		newPage.MainContentOverlapsButtons = GetBoolValue(rootElement["MainContentOverlapsButtons"]);
		// Passing true matches the GetBoolValue default, so an empty AlertSound element enables
		// the sound; a missing one disables it.
		newPage.HasAlertSound = GetBoolValue(rootElement["AlertSound"], true);
		newPage.DisableNextButton = GetBoolValue(rootElement["DisableNext"]);
		
		newPage.ShowBackButton = GetBoolValue(rootElement["BackButton"]);

		newPage.HideFeedbackSliderLabels = GetBoolValue(rootElement["HideFeedbackSliderLabels"]);
		newPage.HidePacerGraph = GetBoolValue(rootElement["HidePacerGraph"]);
		
		XmlElement xmlElemCustomizableAudio = rootElement["CustomizableAudio"];
		if (xmlElemCustomizableAudio != null && !String.IsNullOrEmpty(xmlElemCustomizableAudio.InnerText))
		{
            // Replacements are resolved for the incoming page's number because currentPage is
            // still the previous page here. The result is lowercased before it is sent.
            var audioFileName = this.ApplyStringReplacements(xmlElemCustomizableAudio.InnerText, newPage.PageNumber);
            if (!String.IsNullOrEmpty(audioFileName) && (SVClient.instance != null) && SVClient.instance.IsConnected())
            {
                SVClient.instance.Send(String.Format("<CustomWorkshopPage PlayAudio='{0}' />", audioFileName.ToLower()));
            }
		}

		// LoadNewPage runs only after every check above has passed.
		LoadNewPage(newPage);
	}

	/// <summary>
	/// Opens the main menu section, or the main menu page inside it, and does nothing when that
	/// page is already showing.
	/// </summary>
	private static void OpenMainMenu()
	{
		if (Nav.instance.GetCurrentSection() != Nav.Section.MainMenu)
		{
			Nav.instance.OpenSection(Nav.Section.MainMenu);
		}
		else if (MainMenuNav.instance.GetCurrentPage() != MainMenuNav.MMPage.MainMenu)
		{
			MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
		}
	}
	
	/// <summary>
	/// Scene names are matched case-insensitively, with and without spaces; the other Is...Page
	/// helpers below work the same way.
	/// </summary>
	public static Boolean IsMeditationBellPage(Page page)
	{
		return String.Equals(page.Scene, "Precise Meditation Bell", StringComparison.OrdinalIgnoreCase) ||
			   String.Equals(page.Scene, "PreciseMeditationBell", StringComparison.OrdinalIgnoreCase) ||
			   String.Equals(page.Scene, "Meditation Bell", StringComparison.OrdinalIgnoreCase) ||
			   String.Equals(page.Scene, "MeditationBell", StringComparison.OrdinalIgnoreCase);
	}

	public static Boolean IsGoNogoTestPage(Page page)
	{
		return String.Equals(page.Scene, "Go/No-go Test", StringComparison.OrdinalIgnoreCase) ||
			   String.Equals(page.Scene, "GoNogoTest", StringComparison.OrdinalIgnoreCase);
	}
	
	public static Boolean IsPetalsOfLightPage(Page page)
	{
		return String.Equals(page.Scene, "Petals of Light", StringComparison.OrdinalIgnoreCase);
	}
	
	public static Boolean IsSenseOfSafetyPage(Page page)
	{
		return String.Equals(page.Scene, "Sense Of Safety", StringComparison.OrdinalIgnoreCase);
	}

	public static Boolean IsAssessmentPacedBreathingPage(Page page)
	{
		return String.Equals(page.Scene, "Paced Breathing", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Navigates according to the page's scene, then makes the page current. The coach branches
	/// reopen the coach section only when the section or coach page differs, so consecutive pages
	/// of one kind keep the scene. Stroop and mouse scenes open their section on every page, and an
	/// unrecognised scene changes no navigation.
	/// </summary>
	private void LoadNewPage(Page page)
	{
		Boolean isCoachMeditationBell = CustomWorkshops.IsPetalsOfLightPage(page);

		// No scene, a meditation bell scene or the petals scene all use the generic custom
		// workshop coach page.
		if (String.IsNullOrEmpty(page.Scene) || CustomWorkshops.IsMeditationBellPage(page) || isCoachMeditationBell)
		{
			if (isCoachMeditationBell)
			{
				// These Feedback flags are set only for the petals scene and are not restored
				// here.
				Feedback.perfectFeedbackWhenPaused = false;
				Feedback.allowTimescaleZero = true;
				Feedback.allowAudioZero = true;
			}

			if (Nav.instance.GetCurrentSection() != Nav.Section.Coach || ActiveUser.instance.GetCoachPage() != (Int32)PageNav.Page.CustomWorkshop)
			{
				this.OpenCoachSection(PageNav.Page.CustomWorkshop);
			}
		}
		else if (CustomWorkshops.IsGoNogoTestPage(page))
		{
			if (Nav.instance.GetCurrentSection() != Nav.Section.Coach || ActiveUser.instance.GetCoachPage() != (Int32)PageNav.Page.GoNogoTest)
			{
				this.OpenCoachSection(PageNav.Page.GoNogoTest);
			}
		}
		else if (String.Equals(page.Scene, "StroopTest", StringComparison.OrdinalIgnoreCase) ||
		         String.Equals(page.Scene, "Stroop Test", StringComparison.OrdinalIgnoreCase))
		{
			Nav.instance.OpenSection(Nav.Section.StroopTest);
		}
		else if (String.Equals(page.Scene, "MouseGame", StringComparison.OrdinalIgnoreCase) ||
		         String.Equals(page.Scene, "Mouse Game", StringComparison.OrdinalIgnoreCase))
		{
			Nav.instance.OpenSection(Nav.Section.MouseGame);
		}
		else if (CustomWorkshops.IsSenseOfSafetyPage(page))
		{
			if (Nav.instance.GetCurrentSection() != Nav.Section.Coach || ActiveUser.instance.GetCoachPage() != (Int32)PageNav.Page.SenseOfSafety)
			{
				this.OpenCoachSection(PageNav.Page.SenseOfSafety);
			}
		}
		else if (CustomWorkshops.IsAssessmentPacedBreathingPage(page))
		{
			if (Nav.instance.GetCurrentSection() != Nav.Section.Coach || ActiveUser.instance.GetCoachPage() != (Int32)PageNav.Page.AssessmentPacedBreathing)
			{
				this.OpenCoachSection(PageNav.Page.AssessmentPacedBreathing);
			}
		}
		
		// State becomes ReceivedPage even when it was already Working, so Update pauses
		// low-feedback checks until ConfirmCurrentPageLoaded runs again.
		this.currentState = State.ReceivedPage;
		this.currentPage = page;
		
		// Remember current page number
		workshopHistory.Add(this.currentPage.PageNumber);
		
		// Adds a counter only for the first page that uses an ID, so a revisited page continues
		// its existing count rather than starting over.
		if (this.currentPage.FeedbackLowMessageRepeat >= 0 &&
			this.feedbackLowMessageShownCounters.ContainsKey(this.currentPage.FeedbackLowMessageID) == false)
		{
			this.feedbackLowMessageShownCounters.Add(this.currentPage.FeedbackLowMessageID, 0);
		}

		// Each page starts its low-feedback timing from zero and closes any alert left from the
		// previous page.
		this.feedbackLowMessageTimer = 0f;
		HideAlert();

		if (this.OnPageContent != null)
			this.OnPageContent.Invoke(this.GetCurrentPage());
	}
	
	/// <summary>
	/// Asks the server to delete the stored custom settings for the current item; nothing changes
	/// locally.
	/// </summary>
	public void LoadDefaultSettings()
	{
		if (this.trainingCategoryItem == null)
			return;
		
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;

		String cmd = String.Format("<CustomWorkshopCustomSettingsDelete Category='{0}' Subcategory='{1}' />", SecurityElement.Escape(this.trainingCategoryItem.Category.Name), SecurityElement.Escape(this.trainingCategoryItem.Name));
		SVClient.instance.Send(cmd);
	}
	
	/// <summary>
	/// Set by StartWorkshop and DisableSessionReviewPrompt; while true, neither a stop message nor
	/// CloseWorkshop requests the review prompt.
	/// </summary>
	private Boolean workingWithoutSession;

	/// <summary>
	/// Sends only changed settings, then asks for the first page. Requires a current item and a
	/// connection; otherwise nothing happens, not even the workingWithoutSession update.
	/// </summary>
	public void StartWorkshop(List<PageSettings> newSettings = null, Boolean withoutSession = false)
	{
		if (this.trainingCategoryItem == null)
			return;
		
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;

		this.workingWithoutSession = withoutSession;

		if (newSettings != null && newSettings.Count > 0)
		{
			StringBuilder changedSettings = new StringBuilder();
			for (Int32 i = 0; i < newSettings.Count; i++)
			{
				PageSettings newSetting = newSettings[i];
				
				// Settings for page numbers the server never sent are ignored rather than added.
				if (this.customSettings.ContainsKey(newSetting.PageNumber))
				{
					// Check for changes
					if (this.customSettings[newSetting.PageNumber].IsSame(newSetting))
						continue;
					
					// The name is escaped for the attribute, but the page number and enabled flag
					// are written as plain numbers.
					changedSettings.AppendFormat("<Page Number='{0}' Name='{1}' Enabled='{2}'", newSetting.PageNumber, SecurityElement.Escape(newSetting.PageName), newSetting.IsEnabled ? "1" : "0");
					if (newSetting.PageTime != null)
					{
						changedSettings.Append(" Time='");
						// F0 rounds to a whole number, e.g. 90.6 becomes "91".
						changedSettings.Append(newSetting.PageTime.Value.ToString("F0"));
						changedSettings.Append("'");
					}
					changedSettings.Append(" />");
				}
			}
			
			if (changedSettings.Length > 0)
			{
				var	cmd = String.Format("<CustomWorkshopCustomSettings Category='{0}' Subcategory='{1}' >,", SecurityElement.Escape(this.trainingCategoryItem.Category.Name), SecurityElement.Escape(this.trainingCategoryItem.Name));
				
				cmd += changedSettings.ToString();
				
				cmd += "</CustomWorkshopCustomSettings>";

				SVClient.instance.Send(cmd);
			}
		}
		
		// Heart-rate statistics start from zero for each run of the workshop.
		this.senseOfSafetyValues.Reset();

		// LoadNextPage sends nothing while Stopped, so a page is requested only after OpenWorkshop
		// has left that state.
		this.LoadNextPage();
	}

	/// <summary>
	/// Only asks the server to advance; the page arrives later through ParsePage.
	/// </summary>
	public void LoadNextPage()
	{
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;
		
		if (this.currentState != State.Stopped)
		{
			SVClient.instance.Send("<CustomWorkshopAdvance />");
		}
	}
	
	/// <summary>
	/// Needs at least two history entries: the current page and one before it.
	/// </summary>
	public Boolean CanLoadPrevPage()
	{
		return this.currentState != State.Stopped && this.workshopHistory.Count > 1;
	}

	public void LoadPrevPage()
	{
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;

		if (CanLoadPrevPage())
		{
			// When we jump to a previous page, we need to remove 2 entries from current history: previous and current pages
			Int32 pageIdx = this.workshopHistory[this.workshopHistory.Count - 2];
			// Example: history [1, 3, 4] sends page 3 and leaves [1]; when page 3 arrives,
			// LoadNewPage appends it, giving [1, 3].
			this.workshopHistory.RemoveRange(this.workshopHistory.Count - 2, 2);
			
			Debug.Log("Jumping to previous page by number " + pageIdx);
			SVClient.instance.Send("<CustomWorkshopJumpToPage Number='" + pageIdx + "' />");
		}
	}

	/// <summary>
	/// Jumps by the page's ID rather than its number and leaves the history alone; the target page
	/// is appended when it arrives.
	/// </summary>
	public void LoadPageByID(String pageID)
	{
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;

		if (this.currentState != State.Stopped)
		{
			Debug.Log("Jumping to page by ID " + pageID);
			SVClient.instance.Send("<CustomWorkshopJumpToPage ID='" + SecurityElement.Escape(pageID) + "' />");
		}
	}

	/// <summary>
	/// Reports the page as shown, with the session ID from the page message, then turns recording
	/// on and applies the page's graph options. This is the only place that makes the state
	/// Working.
	/// </summary>
	public void ConfirmCurrentPageLoaded()
	{
		if (this.trainingCategoryItem == null)
			return;
		
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;
		
		var cmd = String.Format("<CustomWorkshopPage SessionId='{0}' PageNumber='{1}' />", this.sessionID, this.currentPage.PageNumber);
		SVClient.instance.Send(cmd);
		
		
		if (ActiveUser.instance != null)
		{
			ActiveUser.instance.SetRecordingSession(true);
		}
		
		// Sending label toggling commands via UDP is not a good idea, in case a few packets get lost, the client and server could be out of sync
		GraphLayoutImpl.instance.IsSliderLabelsVisible = !this.currentPage.HideFeedbackSliderLabels;
		GraphLayoutImpl.instance.IsPacerGraphVisible = !this.currentPage.HidePacerGraph;

		// From here Update starts timing low feedback and sampling heart rate.
		this.currentState = State.Working;
	}

	/// <summary>
	/// The hint is released first, so it is freed even when the workshop is already stopped.
	/// fullShutdown suppresses the review prompt; OpenSection, ReloadCurrentWorkshop and the
	/// new-user button pass true.
	/// </summary>
	public void CloseWorkshop(Boolean fullShutdown = false)
	{
		if (this.emgWantedHint != null)
		{
			this.emgWantedHint.Release();
			this.emgWantedHint = null;
		}
		
		// Nothing below runs twice: an already stopped workshop keeps its review prompt flag.
		if (this.currentState == State.Stopped)
			return;
		
		HideAlert();
		
		if (this.trainingCategoryItem == null)
			return;
		
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;
		
		SVClient.instance.Send("<CustomWorkshopComplete />");
		
		if (ActiveUser.instance != null)
		{
			ActiveUser.instance.SetRecordingSession(false);
		}
		
		// show the prompt only of custom workshop session lasted for some time
		// empty sessions will be deleted
		// show the prompt only if we sent some PROGRAM command and not stopping
		// session review summary on recording session clicking stop / hide / back buttons
		this.needShowSessionReviewPrompt = !this.workingWithoutSession && !fullShutdown &&
										   (this.currentState == State.ReceivedPage || this.currentState == State.Working);
		
		// In SoldeTo: Don't ask recording question after only one registration form pageview
		if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.SoldeTo && ActiveUser.instance != null)
		{
			if (String.Equals(GetWorkshopName(), "1- Initial Questionnaire", StringComparison.OrdinalIgnoreCase))
			{
				if (ActiveUser.instance.GetUserFlag("IsQuestionnaireCompleted") != 1)
				{
					ActiveUser.instance.SetUserFlag("IsQuestionnaireCompleted", 1);
					this.needShowSessionReviewPrompt = false;
				}
			}
			else if (String.Equals(GetWorkshopName(), "3- Allergy Treatment", StringComparison.OrdinalIgnoreCase))
			{
				if (ActiveUser.instance.GetUserFlag("IsAllergyProcessCompleted") != 1)
				{
					ActiveUser.instance.SetUserFlag("IsAllergyProcessCompleted", 1);
				}
			}
		}
		
		
		// Thresholds are saved only for the stress-profile workshop, and only when the calculator
		// collected enough data.
		if (IsStressProfile(this.trainingCategoryItem))
			this.senseOfSafetyValues.Save();

		GraphLayoutImpl.instance.IsSliderLabelsVisible = true;
		GraphLayoutImpl.instance.IsPacerGraphVisible = true;

		this.currentState = State.Stopped;
	}
	
	/// <summary>
	/// Refreshes the sense-of-safety menu state before closing; a new-user click closes with a full
	/// shutdown, so no review prompt is queued.
	/// </summary>
	public void OnMainMenuButtonClicked(Boolean isNewUserButton = false)
	{
		if (GraphLayoutImpl.instance != null)
		{
			GraphLayoutImpl.instance.PageNav.UpdateSenseOfSafetyMenuState();
		}
		
		CloseWorkshop(isNewUserButton);
	}

	
	/// <summary>
	/// The one open alert or prompt. Update polls its Value each frame, and HideAlert closes and
	/// clears it.
	/// </summary>
	private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType>		workshopAlertWnd;


	/// <summary>
	/// Closes any earlier alert first, so at most one window exists. Status alerts stay disabled
	/// until HideAlert runs. With no OK button the window can only be closed by code.
	/// </summary>
	private void ShowAlert(String msg, Boolean hasOkButton = true)
	{
		HideAlert();

		if (GraphLayoutBase.instance != null)
			GraphLayoutBase.instance.AllowStatusAlert = false;

		// The parent rect covers the whole screen; OnGUI keeps it in step with resolution changes.
		this.workshopAlertWnd = GUIUtilities.Instance.MessageBox(String.Empty, msg, hasOkButton ? DialogWindow.Type.OK : DialogWindow.Type.NoButtons, GUIUtilities.DialogWindowModalityClass.Normal, true);
		this.workshopAlertWnd.ParentRect = new Rect(0, 0, Screen.width, Screen.height);
	}
	
	/// <summary>
	/// Same as ShowAlert but with Yes and No buttons; ProcessAlertWindowButton treats Yes as a jump
	/// to the page's jump target.
	/// </summary>
	private void ShowPrompt(String msg)
	{
		HideAlert();
		
		if (GraphLayoutBase.instance != null)
			GraphLayoutBase.instance.AllowStatusAlert = false;
		
		this.workshopAlertWnd = GUIUtilities.Instance.MessageBox(String.Empty, msg, DialogWindow.Type.YesNo, GUIUtilities.DialogWindowModalityClass.Normal, true);
		this.workshopAlertWnd.ParentRect = new Rect(0, 0, Screen.width, Screen.height);
	}

	/// <summary>
	/// Always clears both shown flags, even when no window is open. ShowAlert and ShowPrompt call
	/// it too, which is why Update sets the flags again after showing.
	/// </summary>
	private void HideAlert()
	{
		// Clearing the low flag here means the end message shown by Update cannot be shown a
		// second time for the same low message.
		this.feedbackLowMessageWasShown = false;
		this.feedbackLowEndMessageWasShown = false;

		if (this.workshopAlertWnd != null)
		{
			this.workshopAlertWnd.Close();
			this.workshopAlertWnd = null;
			
			// Hide messages sent via UDP message, don't hide messages sent via XML
			if (this.currentPage.UseFeedbackMessage == false && SVClient.instance != null && SVClient.instance.IsConnected() == true)
				SVClient.instance.Send("<CustomWorkshopPage HideAlert='1' />");
		}

		if (GraphLayoutBase.instance != null)
			GraphLayoutBase.instance.AllowStatusAlert = true;
	}

	/// <summary>
	/// Uses the current page's number, so values set on this page are not applied yet.
	/// </summary>
	private String ApplyStringReplacements(String msg)
	{
		return ApplyStringReplacements( msg, this.currentPage.PageNumber );
	}
	
	/// <summary>
	/// Replaces tokens in dictionary order, and a later token can match text inserted by an earlier
	/// replacement.
	/// </summary>
	private String ApplyStringReplacements( String msg, Int32 pageNumber )
	{
		foreach( var stringReplacement in GetStringReplacements(pageNumber) )
        {
            if( msg.Contains( stringReplacement.Key ) == true )
				msg = msg.Replace( stringReplacement.Key, stringReplacement.Value );
        }
		
		return msg;
	}
	
	/// <summary>
	/// Example with Repeat 1: counts 0 and 1 pass, 2 fails, so the message is shown twice. A page
	/// whose ID has no counter entry is never allowed to repeat.
	/// </summary>
	private Boolean CanRepeatFeedbackLowMessage()
	{
		if (this.currentPage.FeedbackLowMessageRepeat < 0)
			return true;
		
		return this.feedbackLowMessageShownCounters.ContainsKey(this.currentPage.FeedbackLowMessageID) &&
			   this.feedbackLowMessageShownCounters[this.currentPage.FeedbackLowMessageID] <= this.currentPage.FeedbackLowMessageRepeat;
	}
	
	
	/// <summary>
	/// Per-frame driver, in three parts: low-feedback alerts while Working, polling of the open
	/// window's button, and a one-time alert sound while the graph alert is visible. For the
	/// stress-profile workshop it also samples heart rate.
	/// </summary>
	private void Update()
	{
		if (this.currentState == State.Working && this.currentPage.UseFeedbackMessage)
		{
			// A missing reward value counts as 0, which is below any positive threshold.
			if (SVClient.instance.FindLinkProperty(TeldeTix.Links.Enumeration.FeedbackLinkProperty.Reward).RangedResult.GetValueOrDefault(0f) >= this.currentPage.FeedbackLowThreshold)
			{
				this.feedbackLowMessageTimer = 0f;
				
				// Recovery after a shown low message replaces it with the end message, which has
				// an OK button, and pauses main audio.
				if (this.feedbackLowMessageWasShown && !String.IsNullOrEmpty(this.currentPage.FeedbackLowEndMessage))
				{
					ShowAlert(ApplyStringReplacements(this.currentPage.FeedbackLowEndMessage), true);
                    SVClient.instance.Send("<CustomWorkshopPage PauseMainAudio='1' />");

                    if (String.IsNullOrEmpty(this.currentPage.FeedbackLowEndAudio) == false)
                    {
                        SVClient.instance.Send(String.Format("<CustomWorkshopPage PlayAlertSound='{0}' />", ApplyStringReplacements(this.currentPage.FeedbackLowEndAudio).ToLower()));
                    }

					// The end-message flag lets an AlertSoundStopped message confirm this alert
					// automatically.
					this.feedbackLowEndMessageWasShown = true;
				}
			}
			else
			{
				// Time below the threshold counts only while no alert of either kind is open and
				// the repeat budget allows another message; otherwise the timer is simply not
				// advanced.
				if (this.workshopAlertWnd == null &&
					(GraphLayoutImpl.instance == null || !GraphLayoutImpl.instance.IsAlertShown) &&
					CanRepeatFeedbackLowMessage())
				{
					// Example: with FeedbackLowTime 1 at 60 frames per second, about 60
					// consecutive counted frames below the threshold trigger the message.
					this.feedbackLowMessageTimer += UnityEngine.Time.deltaTime;
					if (this.feedbackLowMessageTimer >= this.currentPage.FeedbackLowTime)
					{
						this.feedbackLowMessageTimer = 0f;
						
						// The count goes up when the message is shown, before
						// CanRepeatFeedbackLowMessage is checked again on later frames.
						if (this.feedbackLowMessageShownCounters.ContainsKey(this.currentPage.FeedbackLowMessageID))
							this.feedbackLowMessageShownCounters[this.currentPage.FeedbackLowMessageID]++;
						
						// A jump target (even an empty one) turns the message into a Yes/No
						// prompt. Otherwise an OK button appears only when there is no end
						// message; with an end message the alert has no buttons and waits for
						// recovery to replace it.
						if (this.currentPage.FeedbackLowJumpToPage != null)
							this.ShowPrompt(ApplyStringReplacements(this.currentPage.FeedbackLowMessage));
						else
							ShowAlert(ApplyStringReplacements(this.currentPage.FeedbackLowMessage), String.IsNullOrEmpty(this.currentPage.FeedbackLowEndMessage));
						
						SVClient.instance.Send("<CustomWorkshopPage PauseMainAudio='1' />");

                        if (String.IsNullOrEmpty(this.currentPage.FeedbackLowAudio) == false)
                        {
                            SVClient.instance.Send(String.Format("<CustomWorkshopPage PlayAlertSound='{0}' />", ApplyStringReplacements(this.currentPage.FeedbackLowAudio).ToLower()));
                        }

						// Set after ShowPrompt or ShowAlert has run HideAlert, which clears it.
						this.feedbackLowMessageWasShown = true;
					}
				}
			}
		}
		
		// Polled every frame; an Unknown value is treated as no press yet.
		if (this.workshopAlertWnd != null)
		{
			this.ProcessAlertWindowButton(this.workshopAlertWnd.Value);
		}
		
		// The sound plays once each time the graph alert appears and is re-armed as soon as it
		// disappears or the state leaves Working.
		if (this.currentState == State.Working && GraphLayoutImpl.instance != null && GraphLayoutImpl.instance.IsAlertShown )
		{
			if (!this.hasAlertSoundBeenPlayed && this.currentPage.HasAlertSound)
			{
				if (SVClient.instance != null && SVClient.instance.IsConnected())
				{
					SVClient.instance.Send("<CustomWorkshopPage PlayAlertSound='1' />");
				}

				this.hasAlertSoundBeenPlayed = true;
			}
		}
		else
		{
			if (this.hasAlertSoundBeenPlayed)
			{
				this.hasAlertSoundBeenPlayed = false;
			}
		}
		
		// Samples are taken only while Working, so time spent loading a page is not included.
		if (this.currentState == State.Working && IsStressProfile(this.trainingCategoryItem))
		{
			this.senseOfSafetyValues.Update();
		}
	}
	
	/// <summary>
	/// Yes jumps to the page's jump target. OK on a closing low message ends the workshop and opens
	/// the main menu without resuming audio. Any other real button resumes main audio and hides the
	/// alert.
	/// </summary>
	private void ProcessAlertWindowButton(DialogWindow.ButtonType btn)
	{
		if (this.workshopAlertWnd == null)
			return;

		// The jump request does not close the window; the shared code below resumes audio and
		// hides it.
		if (btn == DialogWindow.ButtonType.Yes)
		{
			UnityEngine.Debug.Log("Pressed Yes");
			this.LoadPageByID(this.currentPage.FeedbackLowJumpToPage);
		}
		else if (btn == DialogWindow.ButtonType.OK)
		{
			// Both conditions are needed: an OK on a server alert or an end message never closes
			// the workshop.
			if (this.feedbackLowMessageWasShown && this.currentPage.FeedbackLowCloseWorkshop)
			{
                this.CloseWorkshop(false);
				CustomWorkshops.OpenMainMenu();
                return;
			}
		}
		
		// Unknown means no press, so the window stays open and audio stays paused.
		if (btn != DialogWindow.ButtonType.Unknown)
		{
			SVClient.instance.Send("<CustomWorkshopPage ResumeMainAudio='1' PositionOffset='-2000' />");

			HideAlert();
		}
	}
	
	/// <summary>
	/// Resizes the alert's parent rect whenever the screen size changes.
	/// </summary>
	private void OnGUI()
	{
		if (this.workshopAlertWnd != null)
		{
			if (this.workshopAlertWnd.ParentRect.width != Screen.width ||
				this.workshopAlertWnd.ParentRect.height != Screen.height)
			{
				this.workshopAlertWnd.ParentRect = new Rect(0, 0, Screen.width, Screen.height);
			}
		}
	}
	
	/// <summary>
	/// Tells the server to allow advancing from the current page; ignored while Stopped or
	/// disconnected.
	/// </summary>
	public void EnableAdvance()
	{
		if (SVClient.instance == null || SVClient.instance.IsConnected() == false)
			return;

		if (this.currentState != State.Stopped)
		{
			SVClient.instance.Send("<CustomWorkshopPage EnableAdvance='1' />");
		}
	}

	/// <summary>
	/// A key counts as present only once its value applies to the current page; a value set on this
	/// page reports false until the next page.
	/// </summary>
	public Boolean ContainsStringReplacement(String key)
	{
		if (this.stringReplacements.ContainsKey(key))
        {
            return this.stringReplacements[key].IsValid(this.currentPage.PageNumber);
        }

        return false;
	}

	public String GetStringReplacement(String key)
	{
		if (ContainsStringReplacement(key))
        {
            return this.stringReplacements[key].Value;
        }
		else
		{
			return String.Empty;
		}   
	}

	/// <summary>
	/// A null or empty value removes the key instead of storing it.
	/// </summary>
	public void SetStringReplacement(String key, String value)
	{
		if (String.IsNullOrEmpty(value))
		{
			RemoveStringReplacement(key);
		}
		else
		{
			Debug.Log("Set string replacement: " + key + ", " + value);
			// The value applies only after the current page, e.g. a value set on page 3 is first
			// used on page 4.
			this.stringReplacements[key] = new StringReplacementValue() { Value = value, ValidAfterPage = this.currentPage.PageNumber };
		}
	}

	public void RemoveStringReplacement(String key)
	{
		Debug.Log("Removed string replacement: " + key);
		this.stringReplacements.Remove(key);
	}

    /// <summary>
    /// Enumerates only the replacements that apply to the current page.
    /// </summary>
    public IEnumerable<KeyValuePair<String, String>> GetStringReplacements() 
    {
        return GetStringReplacements( this.currentPage.PageNumber );
    }
    
    private IEnumerable<KeyValuePair<String, String>> GetStringReplacements( Int32 currentPageNumber )
    {
        return new StringReplacements( this.stringReplacements, currentPageNumber );
    }

	/// <summary>
	/// Enumerable and enumerator at once: GetEnumerator returns the same object, so each instance
	/// can be walked once. MoveNext skips values not yet valid for the given page, and Dispose
	/// disposes the underlying dictionary enumerator. Changing the dictionary while walking makes
	/// the underlying enumerator throw.
	/// </summary>
	private class StringReplacements : IEnumerable<KeyValuePair<String, String>>, IEnumerator<KeyValuePair<String, String>>
    {
        private IEnumerator<KeyValuePair<String, StringReplacementValue>> enumerator;
        private Int32 currentPageNumber;
        
        public StringReplacements( Dictionary<String, StringReplacementValue> stringReplacements, Int32 currentPageNumber )
        {
            this.enumerator = stringReplacements.GetEnumerator();
            this.currentPageNumber = currentPageNumber;
        }

        public KeyValuePair<String, String> Current 
        {
            get { var current = this.enumerator.Current; return new KeyValuePair<String, String>( current.Key, current.Value.Value ); }
        }

        object System.Collections.IEnumerator.Current
        {
            get { var current = this.enumerator.Current; return new KeyValuePair<String, String>( current.Key, current.Value.Value ); }
        }

        public void Dispose()
        {
            this.enumerator.Dispose();
        }

        /// <summary>
        /// Advances until an entry valid for the page is found, or returns false at the end.
        /// </summary>
        public Boolean MoveNext()
        {
            while (this.enumerator.MoveNext() == true)
            {
                if (this.enumerator.Current.Value.IsValid(this.currentPageNumber) == true)
                {
                    return true;
                }
            }

            return false;
        }

        public void Reset()
        {
            this.enumerator.Reset();
        }

        /// <summary>
        /// Returns itself, so a second foreach over the same instance starts where the first left
        /// off.
        /// </summary>
        public IEnumerator<KeyValuePair<String, String>> GetEnumerator()
        {
            return this;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this;
        }
    }

	/// <summary>
	/// Case-insensitive match on the item name alone; the category is not checked.
	/// </summary>
	private static Boolean IsStressProfile(ITrainingCategoryItem trainingCategoryItem)
	{
		return String.Equals(trainingCategoryItem.Name, "Stress Profile", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Marks a running workshop as sessionless so the stop paths do not queue the review prompt; it
	/// has no effect while Stopped.
	/// </summary>
	public void DisableSessionReviewPrompt()
	{
		if (CustomWorkshops.IsWorking)
			this.workingWithoutSession = true;
	}

	/// <summary>
	/// The coach pages that belong to custom workshops, matching those LoadNewPage can open.
	/// </summary>
	public static Boolean IsCustomWorkshopPage(PageNav.Page page)
	{
		return page == PageNav.Page.CustomWorkshop ||
			   page == PageNav.Page.GoNogoTest ||
			   page == PageNav.Page.SenseOfSafety ||
			   page == PageNav.Page.AssessmentPacedBreathing;
	}

	/// <summary>
	/// Opens the item named by SenseOfSafetyWorkshopName from the custom workshop category. Returns
	/// false when there is no instance, no connection, no category or no such item.
	/// </summary>
	public static Boolean OpenSenseOfSafetyWorkshop()
	{
		if (!IsAlive)
			return false;

		ITrainingCategoryManager trainingCategoryManager = SVClient.instance != null && SVClient.instance.IsConnected() == true ? SVClient.instance : null;
		if (trainingCategoryManager != null)
		{
			ITrainingCategory trainingCategory = trainingCategoryManager.FindCategory(WORKSHOPS_CATEGORY_NAME);
			if (trainingCategory != null)
			{
				ITrainingCategoryItem trainingCategoryItem = trainingCategory.FindItem(SenseOfSafetyWorkshopName);
				if (trainingCategoryItem != null)
				{
					return Instance.OpenWorkshop(new TrainingCategoryFilter(trainingCategoryItem));
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Restarts the current item from the beginning with a full shutdown, so no review prompt is
	/// queued for the run being discarded.
	/// </summary>
	public Boolean ReloadCurrentWorkshop()
	{
		if (this.trainingCategoryItem == null)
			return false;

		this.CloseWorkshop(true);
		return this.OpenWorkshop(new TrainingCategoryFilter(this.trainingCategoryItem));
	}



	#region HypoarousalAndHyperarousalHeartRate
	
	/// <summary>
	/// Collects heart-rate and channel extremes while a stress-profile workshop is working, and
	/// turns them into per-user thresholds on Save.
	/// </summary>
	private class SenseOfSafetyValuesCalculator
	{
		private Single						updateTimer;
		private const Single				updateInterval = 0.033f;	// 30 FPS
		private const Single				hypoarousalDataInterval = 15;
		/// <summary>
		/// 15 / 0.033 is about 454.5, truncated to 454 samples, roughly 15 seconds at the sampling
		/// interval.
		/// </summary>
		private const Int32					maxQueueLength = (Int32)(hypoarousalDataInterval * 1 / updateInterval);	// Enough space for 15 seconds of updates
		private Queue<Single>				heartRateQueue = new Queue<Single>();
		private Single						maxHeartRate;
		private Single						minHeartRate;
		private Boolean						hasEnoughData;

		private Single						minBVP;
		private Single						maxBVP;
		private Boolean						hasBVPData;
		
		public SenseOfSafetyValuesCalculator()
		{
			Reset();
		}
		
		/// <summary>
		/// Extremes start at the opposite limits so the first sample sets both. updateTimer is not
		/// reset here.
		/// </summary>
		public void Reset()
		{
			this.maxHeartRate = Single.MinValue;
			this.minHeartRate = Single.MaxValue;
			this.heartRateQueue = new Queue<Single>();
			this.minBVP = Single.MaxValue;
			this.maxBVP = Single.MinValue;
			this.hasEnoughData = false;
			this.hasBVPData = false;
		}
		
		/// <summary>
		/// The timer is reset to zero rather than reduced by the interval, so samples are at least
		/// 0.033 seconds apart and at 60 frames per second fall about every second frame.
		/// </summary>
		public void Update()
		{
			this.updateTimer += UnityEngine.Time.deltaTime;
			if (this.updateTimer >= updateInterval)
			{
				Single heartRate = ServerData.GetNonRangedProp(ServerData.LinkProperty.ABS_HEART_RATE);
				
				if (this.maxHeartRate < heartRate)
					this.maxHeartRate = heartRate;

				if (this.minHeartRate > heartRate)
					this.minHeartRate = heartRate;
				
				// Remember heart rate for the last 15 seconds
				this.heartRateQueue.Enqueue(heartRate);
				// The queue is trimmed to its newest 454 values; the 455th sample is the first to
				// set hasEnoughData, after about 15 seconds.
				if (this.heartRateQueue.Count > maxQueueLength)
				{
					this.heartRateQueue.Dequeue();
					this.hasEnoughData = true;
				}
				
				if (SVClient.instance != null && SVClient.instance.IsConnected() == true)
				{
					// The channel is read only while connected and only when it holds a value; its
					// extremes are tracked separately from heart rate.
					var dataChannel = SVClient.instance.GenericDevice.GetDataChannel("WDZ17");
					if (dataChannel != null)
					{
						if (dataChannel.Value.IsSet)
						{
							this.hasBVPData = true;
							
							Single bvpValue = dataChannel.Value.Get(0f);
							
							if (this.minBVP > bvpValue)
								this.minBVP = bvpValue;

							if (this.maxBVP < bvpValue)
								this.maxBVP = bvpValue;
						}
					}
				}
				
				this.updateTimer = 0f;
			}
		}
		
		/// <summary>
		/// Writes nothing until 15 seconds of samples have been gathered. Channel flags are written
		/// only when the channel produced a value.
		/// </summary>
		public void Save()
		{
			if (ActiveUser.instance != null && this.hasEnoughData)
			{
				// Hyperarousal is 70% of the way from the minimum to the maximum heart rate: min
				// 60 and max 100 give 60 + 40 * 0.7 = 88.
				ActiveUser.instance.SetUserFlag("SenseOfSafetyHyperarousalThreshold", Mathf.RoundToInt(this.minHeartRate + (this.maxHeartRate - this.minHeartRate) * 0.7f));
				// Hypoarousal is 60% of the average over the last 454 samples: an average of 75
				// gives 45.
				ActiveUser.instance.SetUserFlag("SenseOfSafetyHypoarousalThreshold", Mathf.RoundToInt(this.heartRateQueue.Average() * 0.6f));

				if (this.hasBVPData)
				{
					// Floor and ceiling round the range outward: 1.4 and 7.2 are stored as 1 and
					// 8.
					ActiveUser.instance.SetUserFlag("SenseOfSafetyMinBVPOnStressProfile", Mathf.FloorToInt(this.minBVP));
					ActiveUser.instance.SetUserFlag("SenseOfSafetyMaxBVPOnStressProfile", Mathf.CeilToInt(this.maxBVP));
				}
			}
		}
	}
	
	/// <summary>
	/// ParsePage falls back to this language and builds the "__language__" markers from these
	/// names.
	/// </summary>
	private static readonly String						DefaultLanguage = "english";
	private static readonly String[]					SupportedLanguages = new String[] { DefaultLanguage, "hebrew" };
    /// <summary>
    /// One calculator lives for the whole component; OpenWorkshop and StartWorkshop reset it
    /// instead of creating a new one.
    /// </summary>
    private readonly SenseOfSafetyValuesCalculator		senseOfSafetyValues = new SenseOfSafetyValuesCalculator();

    #endregion
}
