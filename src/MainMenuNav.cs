/*
 * Single navigator for the main menu. It tracks the open page, lets MMComponentFactory supply the
 * page object for it, and forwards update, GUI, layout and part queries to that object. Open
 * records the page, gives it to the factory, reads back the page object, sets the user and review
 * flags, applies the stored enabled state and layout rects, then raises PageOpen. Close does the
 * same with Unknown, but without layout or the event. PassUpdate subscribes once to SVClient
 * user-system events, whose message box it resizes on screen change and drops once it has been
 * answered.
 */
using System.Collections.Generic;
using UnityEngine;

public class MainMenuNav
{
	public enum MMPage
	{
		Unknown,
		MainMenu,
		ChooseUser,
		AddUser,
		RemoveUser,
		SetPacer,
		MultiSession,
		SessionReview,
		DetailedSingleSession,
		DetailedMultiSession,

		Environments,
		MiniGames,
		InnerTube,
		ParticleEditor,
		PioneerEnvironments,
        Relax,
        Resilience,
        Perform,
        GP8Frequency,
        WeeklyReport
	}

	/// <summary>
	/// Created when the type is initialized, and the private constructor means no other instance
	/// can be made.
	/// </summary>
	public static MainMenuNav instance = new MainMenuNav();

	public bool userThumbnails;
	
	/// <summary>
	/// True while ChooseUser, AddUser or RemoveUser is open, and PassUpdate and PassOnGUI then skip
	/// ControlPanelsManager.
	/// </summary>
	public bool userPage;
	/// <summary>
	/// True while a detailed session page or WeeklyReport is open. Open and Close clear it first.
	/// </summary>
	public bool moreInfoReviewPage;

	private MainMenuNav()
	{
	}
	
	/// <summary>
	/// The message is set by OnUserSystemEvent and cleared by PassUpdate once a button has been
	/// chosen.
	/// </summary>
	public bool IsDisplayingUserSystemMessage { get { return userSystemMessage != null; } }

	public int? CurrentDPI { get { return MainMenuLayout.instance.CurrentDPI; } }

	/// <summary>
	/// Resets to Unknown and takes whatever page object the factory then reports. Unlike Open, it
	/// does not apply enabled, lay out or raise PageOpen.
	/// </summary>
	public void Close()
	{
		currentPage = MMPage.Unknown;
        Debug.Log(currentPage.ToString());
        userPage = false;
		moreInfoReviewPage = false;
		MainMenuLayout.instance.EnableDropdownList(false);
		MMComponentFactory.Instance.Page = currentPage;
        // Coach status is sent only when a client exists and is connected, and it carries the enum
        // name, such as "Unknown".
        if (SVClient.instance != null && SVClient.instance.IsConnected())
            SVClient.instance.SVSendCoachStatus(currentPage.ToString());
        currentPageObject = MMComponentFactory.Instance.PageObject;
		MainMenuLayout.instance.SetNeedsLayout();
	}
	
	public void Init()
	{
		// Maps the app's current section to the first page. Both last-session review sections open
		// DetailedSingleSession, and any section not listed opens MainMenu.
		if (Nav.instance.GetCurrentSection() == Nav.Section.ChooseUser)
		{
			Open(MMPage.ChooseUser);
            return;
		}
		else if (Nav.instance.GetCurrentSection() == Nav.Section.MultiSessionReview)
		{
			Open(MMPage.MultiSession);
            return;
		}
		else if (Nav.instance.GetCurrentSection() == Nav.Section.ChooseGP8Frequency)
		{
			Open(MMPage.GP8Frequency);
            return;
		}
		else if (Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReview || Nav.instance.GetCurrentSection() == Nav.Section.LastSessionReviewBarGraphs) 
		{
			Open(MMPage.DetailedSingleSession);
            return;
		}
		
		Open(MMPage.MainMenu);
	}

	/// <summary>
	/// Raised at the end of every Open that is not diverted. Handlers receive Unknown when the
	/// factory supplied no page object.
	/// </summary>
	public event System.Action<MMPage> PageOpen;
	
	public void Open(MMPage page)
	{
        Debug.Log("Open " + page.ToString());
        // The && chain calls OpenSenseOfSafetyWorkshop only for MainMenu when the flag is set. If
        // that call returns true, Open exits before any state changes, so currentPage keeps its
        // old value.
        if (page == MMPage.MainMenu && PageSenseOfSafety.NeedOpenSenseOfSafetyMenu && CustomWorkshops.OpenSenseOfSafetyWorkshop())
        {
            return;
        }
        currentPage = page;
        Debug.Log(currentPage.ToString());
        userPage = false;
		moreInfoReviewPage = false;
		MainMenuLayout.instance.EnableDropdownList(false);
		MMComponentFactory.Instance.Page = currentPage;
        if (SVClient.instance != null && SVClient.instance.IsConnected())
            SVClient.instance.SVSendCoachStatus(currentPage.ToString());
        // Read only after the factory has been given the new page, and kept for all forwarding
        // until the next Open or Close.
        currentPageObject = MMComponentFactory.Instance.PageObject;

		// User pages also clear ActiveUser's DataLoaded. Every other page keeps both flags false
		// from the reset above.
		switch (currentPage)
		{
			case MMPage.ChooseUser:
			case MMPage.AddUser:
			case MMPage.RemoveUser:
				ActiveUser.instance.DataLoaded = false;
				userPage = true;
				break;

			case MMPage.DetailedSingleSession:
			case MMPage.DetailedMultiSession:
			case MMPage.WeeklyReport:
				moreInfoReviewPage = true;
				break;
		}

		if (currentPageObject != null)
		{
			// The new page object takes the navigator's current enabled value, because the Enabled
			// setter only reaches the object open at that time.
			currentPageObject.Enabled = enabled;
		}
		MainMenuLayout.instance.SetNeedsLayout();
		// Reuses the rects from the last LayoutAll call, which are all zero before the first call.
		LayoutAll(mainContentRect, mainBgRect);
		if (PageOpen != null)
        {
			PageOpen.Invoke(currentPageObject != null ? currentPage : MMPage.Unknown);
        }
	}
	
	public void PassUpdate()
	{
		// The last size starts at 0, so the first call with a non-zero screen records the size.
		// Any later change resizes an open message to cover the full screen.
		if (lastScreenWidth != Screen.width || lastScreenHeight != Screen.height)
		{
			lastScreenWidth = Screen.width;
			lastScreenHeight = Screen.height;
            if (userSystemMessage != null)
            {
                userSystemMessage.ParentRect = new Rect()
                {
                    width = Screen.width,
                    height = Screen.height
                };
            }
		}

		// A Value other than Unknown means a button was pressed, so the reference is dropped and
		// IsDisplayingUserSystemMessage turns false.
		if (userSystemMessage != null && userSystemMessage.Value != DialogWindow.ButtonType.Unknown)
		{
			userSystemMessage = null;
		}

		// The flag keeps the handler from being added again each frame. Subscription happens on
		// the first update in which SVClient exists.
		if (!subscribedToUserSystemEvents && SVClient.instance != null)
		{
			SVClient.instance.UserSystemEventHandler += OnUserSystemEvent;
			subscribedToUserSystemEvents = true;
		}
		
		if (!userPage)
		{
			ControlPanelsManager.PassUpdate();
		}
		
		if (currentPageObject != null)
		{
    		currentPageObject.PassUpdate();
		}
	}

	public void PassOnGUI()
	{
		if (!userPage)
		{
			ControlPanelsManager.PassOnGUI();
		}
		if (currentPageObject != null)
		{
			currentPageObject.PassOnGUI();
		}
	}

	/// <summary>
	/// Stores the rects so that a later Open can lay out the new page with them.
	/// </summary>
	public void LayoutAll(Rect _mainContentRect, Rect _mainBgRect)
	{
		mainContentRect = _mainContentRect;
		mainBgRect = _mainBgRect;
		if (currentPageObject != null)
		{
			currentPageObject.LayoutAll(mainContentRect, mainBgRect);
		}
	}
	
	/// <summary>
	/// These queries return 0, false or null when no page is open. Otherwise the page fills the
	/// collection and returns the count.
	/// </summary>
	public int GetAllParts(ICollection<MMPageBase.Part> parts)
	{
		if (currentPageObject == null)
		{
			return 0;
		}
		return currentPageObject.GetAllParts(parts);
	}
	
	public int GetShownParts(ICollection<object> parts)
	{
		if (currentPageObject == null)
		{
			return 0;
		}
		return currentPageObject.GetShownParts(parts);
	}
	
	public void SetShownParts(IEnumerable<object> parts)
	{
		currentPageObject.SetShownParts(parts);
	}
	
	public bool IsPartEntirelyVisible(object part)
	{
		if (currentPageObject == null)
		{
			return false;
		}
		return currentPageObject.IsPartEntirelyVisible(part);
	}

	public int GetEntirelyVisibleParts(ICollection<object> parts)
	{
		if (currentPageObject == null)
		{
			return 0;
		}
		return currentPageObject.GetEntirelyVisibleParts(parts);
	}
	
	public void ShowAllParts()
	{
		currentPageObject.ShowAllParts();
	}
	
	public MMPageBase.Events OneShotEvents
	{
		get
		{
			if (currentPageObject == null)
			{
				return null;
			}
			return currentPageObject.OneShotEvents;
		}
	}
	
	public bool NeedsLayout
	{
		get
		{
			if (currentPageObject == null)
			{
				return false;
			}
			return currentPageObject.NeedsLayout;			
		}
	}
	
	public string CurrentPageTag
	{
		get
		{
			if (currentPageObject == null)
			{
				return null;
			}
			return currentPageObject.Tag;
		}
	}

	/// <summary>
	/// Portrait is the fallback when no page is open.
	/// </summary>
	public MMPageBase.Orientation CurrentPagePreferredOrientation
	{
		get
		{
			if (currentPageObject == null)
			{
				return MMPageBase.Orientation.Portrait;
			}
			return currentPageObject.PreferredOrientation;			
		}
	}
	
	public MMPage GetCurrentPage()
	{
		return currentPage;
	}
	
	/// <summary>
	/// Asks the open page to refresh in place. If Refresh returns false, Open is run again for the
	/// same page, which raises PageOpen again.
	/// </summary>
	public void RefreshCurrentPage()
	{
		if (currentPageObject != null)
		{
			if (!currentPageObject.Refresh())
			{
				Open(currentPage);
			}
		}
	}
	
	public bool Enabled
	{
		get
		{
			return enabled;
		}
		set
		{
			// Only an actual change reaches the page object. With no page open, the value is just
			// stored for the next Open.
			if (enabled != value)
			{
                if (currentPageObject != null)
                {
                    currentPageObject.Enabled = value;
                }
                enabled = value;
			}
		}
	}
	
	/// <summary>
	/// Reports ready when no page is open.
	/// </summary>
	public bool Ready
	{
		get
		{
			bool rtn = true;
			if (currentPageObject != null)
			{
				rtn = currentPageObject.Ready;
			}
			return rtn;
		}
	}
	
	public bool IsPageOpen
	{
		get
		{
			return currentPageObject != null;
		}
	}
	
	public void Print()
	{
		MainMenuLayout.instance.Print();
	}
	
	public bool IsPrinting
	{
		get
		{
			return MainMenuLayout.instance.IsPrinting;
		}
	}
	
	public bool IsPrintOptionsDialogShown
	{
		get
		{
			return MainMenuLayout.instance.IsPrintOptionsDialogShown;
		}
	}
	
	void OnUserSystemEvent(string briefDescription, string detailedDescription)
	{
		// Upgrade notices are ignored, and the upgrade-error event is shown with an empty title.
		if (briefDescription == "User database upgrade")
		{
			return;
		}

		// Nothing is shown if either text is empty. An unanswered earlier box is closed first, so
		// at most one is tracked.
		if (briefDescription != string.Empty && detailedDescription != string.Empty)
		{
			if (userSystemMessage != null)
			{
				if (userSystemMessage.Value == DialogWindow.ButtonType.Unknown)
				{
					userSystemMessage.Close();
				}
				userSystemMessage = null;
			}
            if (briefDescription == "User database upgrade error")
            {
                briefDescription = "";
            }
			userSystemMessage = GUIUtilities.Instance.MessageBox(
				briefDescription, detailedDescription,
				DialogWindow.Type.OK,
				GUIUtilities.DialogWindowModalityClass.Low,
				false);
			// Button height scales with the layout ratio, so a ratio of 1.5 gives 75. The parent
			// rect is the full screen at the origin.
			userSystemMessage.SetButtonMaxHeight(50 * FontProvider.LayoutVerticalRatio);
			userSystemMessage.ParentRect = new Rect()
			{
				width = Screen.width,
				height = Screen.height
			};
		}
	}

	public bool SensorErrorShowingAllowed
	{
		get
		{
			// With no page open, sensor errors may be shown; otherwise the page decides.
			return currentPageObject == null || currentPageObject.SensorErrorShowingAllowed;
		}
	}

	/// <summary>
	/// Null means no page is open, which every forwarding member checks through its null test.
	/// </summary>
	private MMPageBase currentPageObject = null;
	private MMPage currentPage = MMPage.Unknown;
	private bool enabled = false;

	private Rect mainContentRect = new Rect(0,0,0,0);
	private Rect mainBgRect = new Rect(0,0,0,0);

	private bool subscribedToUserSystemEvents = false;
	private GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> userSystemMessage = null;

	/// <summary>
	/// Last screen size seen by PassUpdate, compared each frame to detect a resize.
	/// </summary>
	private int lastScreenWidth = 0;
	private int lastScreenHeight = 0;
}
