/*
 * Chooses and creates the dialog window the main menu shows, draws heart-rate source dropdown
 * buttons for three kinds of sensor options, and describes the menu's game entries.
 * CheckCurrentDialogWindow holds a single dialog in currentDialogWindow and hides it while a
 * control panel is visible. Otherwise it tries candidates in a fixed priority: main-menu welcome,
 * Pioneer welcome, first feedback change, then, in normal run mode only, progress notification,
 * session review prompt, coach suggestion and user prompt. GameEntry derives its menu style, name
 * suffix and add-on placement from a training category filter and a lazily fetched product status.
 * GameEntries exposes a bounds-checked entry list, filled by helpers that walk a category's items.
 */
using UnityEngine;
using TeldeTix;
using Project = TeldeTix.Project;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public partial class MMPageMainMenuSoldeTo : MMPageBase 
{
	/// <summary>
	/// True only when no pausing status is active (-1), the status comes from neither finger nor
	/// GP8 sensors, and the status text contains "calibrat". That substring matches "calibrate",
	/// "calibrating" and "calibration" alike.
	/// </summary>
	public override bool SensorErrorShowingAllowed
	{
		get { return (StatusAlert.GetStatusAsPausing() == -1 && !StatusAlert.IsFromFingerSensors() && !StatusAlert.IsFromGP8Sensors() && StatusAlert.GetStatusString().Contains("calibrat")); }
	}
	
	/// <summary>
	/// Creates at most one new dialog per call, into currentDialogWindow, and stops after the first
	/// candidate that is shown or created. Every dialog is wired to OnMessageBoxAction or
	/// OnPromptDialogWindowAction, and each gets mainContentRect as its content area.
	/// </summary>
	private void CheckCurrentDialogWindow()
	{
		if (currentDialogWindow != null)
		{
			// While a control panel is visible the dialog is only hidden, not replaced, so it
			// comes back on a later call once the panel closes.
			if (ControlPanelsManager.IsPanelVisible())
			{
				currentDialogWindow.Hide();
				return;
			}
			else
			{
				currentDialogWindow.Show();
				// These four types need an answer, so nothing else may replace them. Other types,
				// such as a first-feedback-change box, fall through, and the welcome checks below
				// may still hide them.
				if (currentDialogWindow.Type == DialogWindowType.Suggestion ||
				   currentDialogWindow.Type == DialogWindowType.Prompt ||
				   currentDialogWindow.Type == DialogWindowType.UserProgressNotification ||
				   currentDialogWindow.Type == DialogWindowType.LastSessionReviewPrompt)
				{
					// Just wait for user to respond before doing anything else
					return;
				}
			}
		}

		// Normal is the fallback when there is no connected client, so the run-mode checks below
		// still work without a server connection.
		SVClient.RunMode runMode = SVClient.RunMode.Normal;
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			runMode = SVClient.instance.GetRunMode();
		}
		
		// Review mode never shows the welcome. The check on the current type keeps an open welcome
		// from being rebuilt each time.
		if ((currentDialogWindow == null || currentDialogWindow.Type != DialogWindowType.WelcomeToTheMainMenu) && 
			(runMode != SVClient.RunMode.Review) && dialogWindowsToShow.Contains(DialogWindowType.WelcomeToTheMainMenu))
		{
			// Home versions ignore the machine-wide PlayerPrefs key and rely only on the per-user
			// flag. Other versions treat a PlayerPrefs value of 0 as a first visit. Example: a
			// non-home user whose flag is 1 is not a first visit, and the key is then set to 1 so
			// the check stays off on this machine.
			bool isFirstVisit = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstMainMenu",0) == 0;
			if (isFirstVisit && ActiveUser.instance.GetUserFlag("FirstMainMenu") > 0)
			{
				isFirstVisit = false;
				if (!SVClient.instance.IsHomeVersion)
				{
					PlayerPrefs.SetInt("FirstMainMenu",1);
				}
			}
			
			// Once the welcome is not needed it is dropped from dialogWindowsToShow, so later
			// calls skip this block.
			if (!isFirstVisit)
			{
				dialogWindowsToShow.Remove(DialogWindowType.WelcomeToTheMainMenu);
			}
			else
			{
				// The feedback class of StatisticsFeedback supplies the Characteristic word used
				// in the Environments paragraph below.
				TeldeTix.FeedbackClass feedbackClass = SVClient.instance.FindFeedbackClass(StatisticsFeedback);

				string welcomeMessageText = "The " + Project.Config.Current.DetailedProductName + " Main Menu" + 
					"\n\nThere are three main categories of training activity in the " + Project.Config.Current.ProductName + " Main Menu: " + Project.Config.Current.ProductName + " Workshops, " + Project.Config.Current.ProductName + " Environments, and " + Project.Config.Current.ProductName + " Games." +
					"\n\nEach has a drop-down menu of fun activities you can use to train yourself in different ways and for different durations of time." +
					"\n\n" + Project.Config.Current.ProductName + " Workshops - A set of short workshops in which our Coach works with you to help you learn stress relief and relaxation techniques." +
					"\n\n" + Project.Config.Current.ProductName + " Environments - A much more visual, less intellectual approach to learning to relax and smooth your heart rate. Lovely abstracts, images, and geometries respond interactively with your breathing and " + feedbackClass.Characteristic + " levels." +
					"\n\n" + Project.Config.Current.ProductName + " Games - For the competitor, and when you're in the mood for fun, " + Project.Config.Current.ProductName + " offers specially-designed casual games. " + Project.Config.Current.ProductName + " provides two versions of its Dual Drive car-racing game (relax to accelerate!) and a series of mini-games that challenge you to smooth your breathing enough to make flowers bloom, change the seasons, build your dream house, and more." +
					"\n\nAs we've mentioned, the Coach is always with you." +
					"\n\nFor more information please read the User Guide.";
				string welcomeMessageCaption = "Welcome to the Main Menu";
				
				
				// The welcome takes priority over whatever dialog was open. The old one is hidden
				// before the field is overwritten so it does not stay on screen.
				if (currentDialogWindow != null) currentDialogWindow.Hide();
				currentDialogWindow = new MessageBoxEx(DialogWindowType.WelcomeToTheMainMenu, new MessageBoxSetupAttributes()
				{
					Caption = welcomeMessageCaption,
					Text = welcomeMessageText,
					InternalDialogWindowType = global::DialogWindow.Type.ShowAgainButtons,
					Action = OnMessageBoxAction,
				});
				currentDialogWindow.ContentRect = mainContentRect;

				return;
			}
		}

		// Pioneer changes start
		if (currentDialogWindow != null && currentDialogWindow.Type == DialogWindowType.WelcomeToTheMainMenu)
		{
			// An open main-menu welcome blocks every later dialog until it is answered.
			return;
		}
		// The Pioneer welcome appears only outside review mode, in the Pioneer version, when
		// secondary graph screens open automatically and it is still listed in
		// dialogWindowsToShow. A user flag above 0 removes it for good.
		if ((currentDialogWindow == null || currentDialogWindow.Type != DialogWindowType.WelcomeToAlivePioneer) && 
			(runMode != SVClient.RunMode.Review) && SVClient.instance.AlwaysOpenSecondaryGraphScreenWithMatchingFeedback &&
			SVClient.instance.IsPioneerVersion && dialogWindowsToShow.Contains(DialogWindowType.WelcomeToAlivePioneer))
		{
			if (ActiveUser.instance.GetUserFlag("FirstAlivePioneer") > 0)
			{
				dialogWindowsToShow.Remove(DialogWindowType.WelcomeToAlivePioneer);
			}
			else
			{
				string welcomeMessageText = "Alive Pioneer recommends you use two monitors, with the secondary graph screen open on one monitor. This will give you more information about the new Pioneer measurements." +
					"\n\nAlive will automatically open an appropriate secondary graphing screen each time you begin training unless you turn off this feature by opening the clinical control panel and set \"Secondary Graphing Screen\" to \"Don't Open Automatically\"." +
					"\n\nIf you only have one monitor but want to use the secondary graphing screen you can resize both windows so that the secondary graphing screen is next to the main display, or keep the secondary graphing screen open in the background." +
					"\n\nThe secondary graphing screen is shown as a green Alive icon in the taskbar.";
				string welcomeMessageCaption = "Welcome to Alive Pioneer";
				
				
				// As with the main-menu welcome, any open dialog is hidden and replaced. This one
				// uses a plain OK button instead of show-again buttons.
				if (currentDialogWindow != null) currentDialogWindow.Hide();
				currentDialogWindow = new MessageBox(DialogWindowType.WelcomeToAlivePioneer, new MessageBoxSetupAttributes()
				                                     {
					Caption = welcomeMessageCaption,
					Text = welcomeMessageText,
					InternalDialogWindowType = global::DialogWindow.Type.OK,
					Action = OnMessageBoxAction,
				});
				currentDialogWindow.ContentRect = mainContentRect;
				
				return;
			}
		}
		// Pioneer changes end

		if (currentDialogWindow != null) return;
		
		// Any existing dialog has already returned just above, so from here on currentDialogWindow
		// is null and the dialogs below are only created, never swapped in.
		if (dialogWindowsToShow.Contains(DialogWindowType.FirstFeedbackChange))
		{
			// Same first-visit rule as the main-menu welcome, with the
			// "FirstPrimaryFeedbackChange" key and user flag in place of "FirstMainMenu".
			bool isFirstVisit = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstPrimaryFeedbackChange",0) == 0;
			if (isFirstVisit && ActiveUser.instance.GetUserFlag("FirstPrimaryFeedbackChange") > 0)
			{
				isFirstVisit = false;
				if (!SVClient.instance.IsHomeVersion)
				{
					PlayerPrefs.SetInt("FirstPrimaryFeedbackChange",1);
				}
			}
			
			if (!isFirstVisit)
			{
				dialogWindowsToShow.Remove(DialogWindowType.FirstFeedbackChange);
			}
			else
			{
				string messageText = 
					"You have changed Alive's primary feedback." +
					"\n\nWhen first selecting a new feedback all Workshop, Environment and Game scores will show 0." +
					"\n\nThese scores are per feedback type, so if SCL is selected as the current feedback you will see only time trained with SCL and percent success with SCL." +
					"\n\nYou will continue to accumulate weekly training time, and points to increase your level, regardless of the feedback selected.";
				
				currentDialogWindow = new MessageBoxEx(DialogWindowType.FirstFeedbackChange, new MessageBoxSetupAttributes()
				                                       {
					Caption = "",
					Text = messageText,
					InternalDialogWindowType = global::DialogWindow.Type.ShowAgainButtons,
					Action = OnMessageBoxAction,
				});
				currentDialogWindow.ContentRect = mainContentRect;
				
				return;
			}
		}
		
		// Coach and server dialogs appear only in normal run mode. They are checked in this order,
		// and only the first pending one is shown per call.
		if (runMode == SVClient.RunMode.Normal)
		{
			if (SVClient.instance.IsUserProgressNotificationReceived())
			{
				currentDialogWindow = new MessageBox(DialogWindowType.UserProgressNotification, new MessageBoxSetupAttributes()
				                                     {
					Caption = "MainMenu",
					Text = SVClient.instance.GetUserProgressNotificationText(),
					InternalDialogWindowType = global::DialogWindow.Type.OK,
					Action = OnMessageBoxAction,
				});
				currentDialogWindow.ContentRect = mainContentRect;
				
				return;
			}
			else if (CustomWorkshops.NeedShowSessionReviewPrompt())
			{
				currentDialogWindow = new MessageBox(DialogWindowType.LastSessionReviewPrompt, 
					new MessageBoxSetupAttributes()
					{
						Caption = "CUSTOM WORKSHOPS",
						Text = "Would you like to review this session?",
						InternalDialogWindowType = global::DialogWindow.Type.YesNo,
						Action = OnMessageBoxAction,
					});
				currentDialogWindow.ContentRect = mainContentRect;
				
				return;
			}
			else if (SVClient.instance.IsSuggestionReceived())
			{
				// The suggestion defaults to Yes/No buttons. It shows a single OK button only when
				// the server's suggestion type is OK.
				global::DialogWindow.Type messageBoxType = global::DialogWindow.Type.YesNo;
				if (SVClient.instance.GetSuggestionType() == SVClient.SuggestionType.OK)
				{
					messageBoxType = global::DialogWindow.Type.OK;
				}

				currentDialogWindow = new MessageBox(DialogWindowType.Suggestion, new MessageBoxSetupAttributes()
				                                     {
					Caption = "COACH SPOT CHECK",
					Text = SVClient.instance.GetSuggestionText(),
					InternalDialogWindowType = messageBoxType,
					Action = OnMessageBoxAction,
				});
				currentDialogWindow.ContentRect = mainContentRect;
				
				return;
			}
			else if (SVClient.instance.IsUserPromptRequestReceived())
			{
				// The server supplies the prompt buttons as pairs of an option object and its
				// label. They are passed straight to the prompt window.
				IEnumerable<KeyValuePair<object, string>> buttonPairs = SVClient.instance.GetUserPromptOptions();
				
				currentDialogWindow = new PromptDialogWindow(DialogWindowType.Prompt, new PromptDialogWindowSetupAttributes()
				                                             {
					Caption = "COACH SPOT CHECK",
					Text = SVClient.instance.GetUserPromptText(),
					ButtonData = buttonPairs,
					Action = OnPromptDialogWindowAction,
				});
				currentDialogWindow.ContentRect = mainContentRect;
				
				return;
			}
		}
	}

	/// <summary>
	/// Draws the GP8 heart-rate source dropdown. The drawSuggestionButtonAgain flag tells the
	/// caller whether this source button must be drawn again next time.
	/// </summary>
	private void DrawHeartRateSourceButton(DropdownListButton button, EventType evtType, GP8HRSourceOptions hrSourceOptions, ref bool drawSuggestionButtonAgain)
	{
		// Skips drawing while the difficulty or feedback dropdown list is open, so two lists are
		// never open at once.
		if (button == null ||
			(difficultyLevelsButton != null && difficultyLevelsButton.Visible && difficultyLevelsButton.DropdownListVisible) ||
			(feedbackButton != null && feedbackButton.Visible && feedbackButton.DropdownListVisible)) return;

		// An earlier IMGUI control may have consumed the event and marked it Used. Restoring the
		// caller's event type lets this button still react to it.
		if (Event.current.type == EventType.Used)
		{
			Event.current.type = evtType;
		}
		button.AcceptsUserInput = true;
		// The cast yields a non-null string only when the render returns a string as its active
		// item, which is then taken as the new source.
		string sourceValue = button.Render().AsActiveItem() as string;
		// The new source is written through the options object and the title is rebuilt from it.
		// The iFeel guide button in the horizontal nav bar is visible only when that title
		// contains "iFeel".
		if (sourceValue != null && hrSourceOptions != null)
		{
			hrSourceOptions.SetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString(), sourceValue, true);
			button.Title = hrSourceOptions.GetTitleString();
			if (MMComponentFactory.Instance != null && MMComponentFactory.Instance.ExternalNavigationBar != null)
			{
				MMDefaultComponentFactory.MMDefaultHorizontalNavBar horizontalNavBar = 
					MMComponentFactory.Instance.ExternalNavigationBar as MMDefaultComponentFactory.MMDefaultHorizontalNavBar;
				if (horizontalNavBar != null)
				{
					horizontalNavBar.SetButtonVisible(MMDefaultComponentFactory.MMDefaultHorizontalNavBar.ButtonEnum.IFeelGuide, button.Title.Contains("iFeel"));
				}
			}
			Refresh();
		}

		// Stays true only while nothing has been chosen and the list is closed. A selection or an
		// open list clears it.
		if (drawSuggestionButtonAgain)
		{
			// stop displaying pulse source button if item has been selected or source button is opened as dropdown list
			drawSuggestionButtonAgain = ((sourceValue == null || hrSourceOptions == null) && !button.DropdownListVisible);
		}
	}

	/// <summary>
	/// Same flow as the GP8 overload, for combined-sensor options. The title here is built from the
	/// stored HRSource value, and the nav bar is not touched.
	/// </summary>
	private void DrawHeartRateSourceButton(DropdownListButton button, EventType evtType, CygnetCombiSensorOptions options, ref bool drawSuggestionButtonAgain)
	{
		if (button == null ||
		    (difficultyLevelsButton != null && difficultyLevelsButton.Visible && difficultyLevelsButton.DropdownListVisible) ||
		    (feedbackButton != null && feedbackButton.Visible && feedbackButton.DropdownListVisible)) return;
		
		if (Event.current.type == EventType.Used)
		{
			Event.current.type = evtType;
		}
		button.AcceptsUserInput = true;
		string sourceValue = button.Render().AsActiveItem() as string;
		if (sourceValue != null && options != null)
		{
			options.SetCurrentOptionValue(CygnetCombiSensorOptions.Options.HRSource.ToString(),sourceValue,true);
			button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(CygnetCombiSensorOptions.Options.HRSource.ToString());
			Refresh();
		}
		
		if (drawSuggestionButtonAgain)
		{
			// stop displaying pulse source button if item has been selected or source button is opened as dropdown list
			drawSuggestionButtonAgain = ((sourceValue == null || options == null) && !button.DropdownListVisible);
		}
	}

	/// <summary>
	/// Same flow as the combined-sensor overload, for bio-signal options and their HRSource value.
	/// </summary>
	private void DrawHeartRateSourceButton(DropdownListButton button, EventType evtType, BioSignalsOptions options, ref bool drawSuggestionButtonAgain)
	{
		if (button == null ||
		    (difficultyLevelsButton != null && difficultyLevelsButton.Visible && difficultyLevelsButton.DropdownListVisible) ||
		    (feedbackButton != null && feedbackButton.Visible && feedbackButton.DropdownListVisible)) return;
		
		if (Event.current.type == EventType.Used)
		{
			Event.current.type = evtType;
		}
		button.AcceptsUserInput = true;
		string sourceValue = button.Render().AsActiveItem() as string;
		if (sourceValue != null && options != null)
		{
			options.SetCurrentOptionValue(BioSignalsOptions.Options.HRSource.ToString(),sourceValue,true);
			button.Title = "Heart Rate Source: " + options.GetCurrentOptionValue(BioSignalsOptions.Options.HRSource.ToString());
			Refresh();
		}
		
		if (drawSuggestionButtonAgain)
		{
			// stop displaying pulse source button if item has been selected or source button is opened as dropdown list
			drawSuggestionButtonAgain = ((sourceValue == null || options == null) && !button.DropdownListVisible);
		}
	}
	
	/// <summary>
	/// Computed once and cached in statisticsFeedback. After a non-empty value is stored, later
	/// changes to the user's feedback do not change it within the code shown.
	/// </summary>
	private string StatisticsFeedback
	{ 
		get 
		{
			if (!string.IsNullOrEmpty(statisticsFeedback)) return statisticsFeedback;

			TeldeTix.FeedbackClass activeFeedbackClass = SVClient.instance.FindFeedbackClass(ActiveUser.instance.Feedback);
			// A feedback is used only when it is statistical. Otherwise the client's default
			// feedback class name is used, for example when the active feedback is not found.
			statisticsFeedback = (activeFeedbackClass != null && activeFeedbackClass.IsStatistical) ?
				activeFeedbackClass.Name :
				SVClient.instance.DefaultFeedbackClass.Name;
			return statisticsFeedback;
		}
	}
	
	private static readonly float encouragementLabelPercentX = 0.8f;
	private static readonly float encouragementLabelInnerBorderWidth = 0.03f;
	
	
	
	private static readonly string loadingMessage = "loading, please wait...";
	

	/// <summary>
	/// One main-menu entry, tied to a menu section and a training category filter that names either
	/// a whole category or one of its items. Subclasses override OnNavigate and may override the
	/// virtual properties.
	/// </summary>
	private class GameEntry : IGameEntry
	{
		/// <summary>
		/// Bit flags that set separators and behaviour per entry. All combines only the first four
		/// bits, so SupportsTwoPersonMode and RequiresWindowsPC are not part of it.
		/// </summary>
		[Flags]
		public enum Flags
		{
			None						= 0,
			HasUpperSeparator			= (1 << 0),
			HasLowerSeparator			= (1 << 1),
			RequiresFeedbackCalibration = (1 << 2),
			UsesStatistics				= (1 << 3),
			SupportsTwoPersonMode		= (1 << 4),
			RequiresWindowsPC			= (1 << 5),
			HasBothSeparators			= (HasUpperSeparator | HasLowerSeparator),
			All							= (HasUpperSeparator | HasLowerSeparator | RequiresFeedbackCalibration | UsesStatistics)
		}

		/// <summary>
		/// Both separators plus statistics, that is 1 | 2 | 8 = 11.
		/// </summary>
		public const Flags DefaultFlags = Flags.HasUpperSeparator | Flags.HasLowerSeparator | Flags.UsesStatistics;

		protected TeldeTix.TrainingCategoryFilter trainingCategoryKey;
		/// <summary>
		/// Null until the status is first fetched. For full filters ProductStatus fills it from the
		/// client.
		/// </summary>
		protected Nullable<TeldeTix.Activation.ProductStatus> productStatus;
		/// <summary>
		/// True only when every bit of flag is set. Example: with flags = HasUpperSeparator (1),
		/// IsFlagSet(HasBothSeparators) checks (1 &amp; 3) == 3, which is false.
		/// </summary>
		protected bool IsFlagSet(Flags flag) { return ((flags & flag) == flag); }
		protected string purchaseURL = string.Empty;
		protected string downloadURL = string.Empty;
		
		/// <summary>
		/// SectionEnum.Count marks an entry with no section. IsSet reads it that way.
		/// </summary>
		protected SectionEnum mainMenuSection = SectionEnum.Count;
		protected Flags flags = DefaultFlags;



		/// <summary>
		/// The main constructor. The shorter overloads below chain into it and default the URLs to
		/// empty strings and the flags to DefaultFlags.
		/// </summary>
		public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey, 
		                 string purchaseURL, string downloadURL, Flags flags)
		{
			this.mainMenuSection = section;
			this.trainingCategoryKey = trainingCategoryKey;
			this.purchaseURL = purchaseURL;
			this.downloadURL = downloadURL;
			this.flags = flags;
		}

		public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey, 
			             string purchaseURL, string downloadURL)
			: this(section, trainingCategoryKey, 
			       purchaseURL, downloadURL, GameEntry.DefaultFlags) { }

		public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey, Flags flags)
			: this(section, trainingCategoryKey, string.Empty, string.Empty, flags) { }
		
		public GameEntry(SectionEnum section, TeldeTix.TrainingCategoryFilter trainingCategoryKey)
			: this(section, trainingCategoryKey, GameEntry.DefaultFlags) { }

		/// <summary>
		/// Builds an unset entry: section Count and a default filter, so IsSet returns false.
		/// </summary>
		public GameEntry() : this(SectionEnum.Count, 
		                          default(TeldeTix.TrainingCategoryFilter), 
		                          GameEntry.DefaultFlags) { }

		/// <summary>
		/// An inactive add-on item or an unregistered product is drawn SlightlyDisabled, and
		/// anything else is Active. Reading ProductStatus here may ask the client for product
		/// information.
		/// </summary>
		public virtual MMPageMainMenuSoldeTo.ItemStyle Style
		{
			get
			{
				// if we have configured categories
				MMPageMainMenuSoldeTo.ItemStyle style = MMPageMainMenuSoldeTo.ItemStyle.Active;
				if (TrainingCategoryFilter.IsFull && !TrainingCategoryFilter.TrainingCategoryItem.IsActive)
				{
					style = MMPageMainMenuSoldeTo.ItemStyle.SlightlyDisabled;
				}
				else if (ProductStatus == TeldeTix.Activation.ProductStatus.NotRegistered)
				{
					style = MMPageMainMenuSoldeTo.ItemStyle.SlightlyDisabled;
				}

				return style;
			}
		}

		/// <summary>
		/// Checks in a fixed order and uses the first match. An inactive item gives " (add on)"
		/// even if it is also in trial. A trial or unused trial gives " (trial)", NotRegistered
		/// gives " (purchase)", and anything else gives an empty suffix.
		/// </summary>
		protected string UserFriendlyNameSuffix 
		{ 
			get 
			{
				string name = string.Empty;

				// build a name based on the product status
				if (TrainingCategoryFilter.IsFull && !TrainingCategoryFilter.TrainingCategoryItem.IsActive)
				{
					name = " (add on)";
				}
				else if (ProductStatus == TeldeTix.Activation.ProductStatus.Trial ||
					     ProductStatus == TeldeTix.Activation.ProductStatus.UnusedTrial)
				{
					name = " (trial)";
				}
				else if (ProductStatus == TeldeTix.Activation.ProductStatus.NotRegistered)
				{
					name = " (purchase)";
				}

				return name;
			} 
		}
		public virtual string ProductTitle
		{
			get
			{
				// Uses the item's friendly name when the filter names an item, and the category's
				// name otherwise, without any status suffix.
				if (trainingCategoryKey.IsFull)
				{
					return trainingCategoryKey.TrainingCategoryItem.UserFriendlyName;
				}
				else
				{
					return trainingCategoryKey.TrainingCategory.UserFriendlyName;
				}
			}
		}
		public virtual string UserFriendlyName 
		{
			get { return ((trainingCategoryKey.IsFull) ? trainingCategoryKey.TrainingCategoryItem.UserFriendlyName : trainingCategoryKey.TrainingCategory.UserFriendlyName) + UserFriendlyNameSuffix; } 
		}

		/// <summary>
		/// Base entries do not navigate and return false. Subclasses override this and are called
		/// through Navigate.
		/// </summary>
		protected virtual bool OnNavigate() { return false; }
		public bool Navigate() { return OnNavigate(); }

		protected virtual bool IsThisSet { get { return (mainMenuSection != SectionEnum.Count); } }
		public bool IsSet { get { return IsThisSet; } }
		public virtual TeldeTix.TrainingCategoryFilter TrainingCategoryFilter
		{ 
			get { return trainingCategoryKey; } 
			private set { }
		}
		/// <summary>
		/// For category-level filters the stored status is returned as is, with NotRegistered when
		/// none was set. For item filters it is fetched by the item's DisplayName.
		/// </summary>
		public virtual TeldeTix.Activation.ProductStatus ProductStatus
		{
			get 
			{
				// if we do not have a category item reference
				if (trainingCategoryKey.IsFull == false)
				{
					if (productStatus == null)
					{
						// this should never happen
						return TeldeTix.Activation.ProductStatus.NotRegistered;
					}

					return (TeldeTix.Activation.ProductStatus)productStatus;
				}

			
				// if we do not have the current value
				if (productStatus == null)
				{
					// request an update
					SVClient.instance.RequestProductInformation(trainingCategoryKey.TrainingCategoryItem.DisplayName);
				}

				// A null or Pending status is fetched again on every read until it changes. Any
				// other status stays cached and is not refreshed by this getter.
				if (productStatus == null || (TeldeTix.Activation.ProductStatus)productStatus == TeldeTix.Activation.ProductStatus.Pending)
				{
					// get an updated copy of the product
					TeldeTix.Activation.IProduct product = SVClient.instance.GetProduct(trainingCategoryKey.TrainingCategoryItem.DisplayName);
					productStatus = product.Status;
				}

				
				// return the product's status
				return (TeldeTix.Activation.ProductStatus)productStatus;
			} 
		}
		public string PurchaseURL
		{
			get { return purchaseURL; }
			private set { }
		}
		public bool HasPurchaseURL
		{
			get { return !string.IsNullOrEmpty(purchaseURL); }
			private set { }
		}
		public string DownloadURL
		{
			get { return downloadURL; }
			private set { }
		}
		public bool HasDownloadURL
		{
			get { return !string.IsNullOrEmpty(downloadURL); }
			private set { }
		}
		public SectionEnum Section
		{
			get { return mainMenuSection; }
			private set { }
		}
		/// <summary>
		/// True when either separator bit is set, unlike HasBothSeparators, which needs both.
		/// </summary>
		public bool HasAnySeparators
		{
			get { return ((flags & Flags.HasBothSeparators) != 0); }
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
			get { return (ProductStatus == TeldeTix.Activation.ProductStatus.NotRegistered); }
			private set { }
		}
		public TeldeTix.FeedbackChannelHandleSet FeedbackChannelSet { get; set; }
		/// <summary>
		/// An entry goes to the add-ons list only when its filter names an inactive item that is
		/// not Registered. A whole-category filter counts as active, so it never goes there.
		/// </summary>
		public virtual bool BelongsInAddOns
		{
			get
			{
				bool isActive = true;
				if (TrainingCategoryFilter.IsFull && !TrainingCategoryFilter.TrainingCategoryItem.IsActive)
				{
					isActive = false;
				}

				return ((!isActive) && (ProductStatus != TeldeTix.Activation.ProductStatus.Registered));
			}
		}
		/// <summary>
		/// An item filter asks the client about that one item. A category filter needs every item
		/// to support the feedback, and a category with no items returns true.
		/// </summary>
		public virtual bool SupportsFeedback(string feedback)
		{
			if (trainingCategoryKey.IsFull)
			{
				return SVClient.instance.ItemSupportsFeedback(trainingCategoryKey.TrainingCategoryItem, feedback);
			}

			int itemCount = trainingCategoryKey.TrainingCategory.ItemCount;
			for (int index = 0; index < itemCount; ++index)
			{
				if (!SVClient.instance.ItemSupportsFeedback(trainingCategoryKey.TrainingCategory.GetItemAt(index), feedback))
				{
					return false;
				}
			}

			return true;
		}
	}

	
	public static partial class GameEntries
	{ 
		/// <summary>
		/// Returns 0 when Entries is null, so callers can loop without a null check.
		/// </summary>
		public static int Count 
		{ 
			get 
			{  
				int count = 0;
				if (MMPageMainMenuSoldeTo.GameEntries.Entries != null)
				{
					count = MMPageMainMenuSoldeTo.GameEntries.Entries.Length;
				}
				return count;
			}
		}
		/// <summary>
		/// Out-of-range indices and a null Entries array both return invalidGameEntry rather than
		/// throwing.
		/// </summary>
		public static IGameEntry Get(int index) 
		{ 
			IGameEntry element = MMPageMainMenuSoldeTo.GameEntries.invalidGameEntry;
			if (MMPageMainMenuSoldeTo.GameEntries.Entries != null)
			{
				if (index >= 0 && index < MMPageMainMenuSoldeTo.GameEntries.Entries.Length)
				{
					element = MMPageMainMenuSoldeTo.GameEntries.Entries[index];
				}
			}
			return element;
		}


		/// <summary>
		/// The name-to-page map is built on first use and then reused. Lookup is by item.Name with
		/// the default case-sensitive string comparison, and "OptimalBreathing" maps to the Pacer
		/// page.
		/// </summary>
		private static PageNav.Page MapCategoryItemToCoachPage(TeldeTix.ITrainingCategoryItem item)
		{

			PageNav.Page page = PageNav.Page.Unknown;
			// The null check keeps the Add calls from running twice, since adding a key that
			// already exists throws.
			if (categoryItemNameToCoachPageMap == null)
			{
				categoryItemNameToCoachPageMap = new Dictionary<string, PageNav.Page>();

				categoryItemNameToCoachPageMap.Add("Breathing", PageNav.Page.Breathing);
				categoryItemNameToCoachPageMap.Add("MuscleRelaxation", PageNav.Page.MuscleRelaxation);
				categoryItemNameToCoachPageMap.Add("TryingTooHard", PageNav.Page.TryingTooHard);
				categoryItemNameToCoachPageMap.Add("OptimalBreathing", PageNav.Page.Pacer);
				categoryItemNameToCoachPageMap.Add("PacedBreathing", PageNav.Page.PacedBreathing);
				categoryItemNameToCoachPageMap.Add("AdvancedBreathing", PageNav.Page.AdvancedBreathing);
				categoryItemNameToCoachPageMap.Add("ProgressiveMuscleRelaxation", PageNav.Page.ProgressiveMuscleRelaxation);
				categoryItemNameToCoachPageMap.Add("LettingGo", PageNav.Page.LettingGo);
				categoryItemNameToCoachPageMap.Add("BodyScan", PageNav.Page.BodyScan);
				categoryItemNameToCoachPageMap.Add("MindfulnessOfBreath", PageNav.Page.MindfulnessOfBreath);
				categoryItemNameToCoachPageMap.Add("MindfulnessOfThoughts", PageNav.Page.MindfulnessOfThoughts);
				categoryItemNameToCoachPageMap.Add("MindfulnessDaily", PageNav.Page.MindfulnessDaily);
				categoryItemNameToCoachPageMap.Add("SafePlace", PageNav.Page.SafePlace);
				categoryItemNameToCoachPageMap.Add("ZoomOut", PageNav.Page.ZoomOut);
				categoryItemNameToCoachPageMap.Add("FindingGratitude", PageNav.Page.FindingGratitude);
				categoryItemNameToCoachPageMap.Add("MentalImagery", PageNav.Page.MentalImagery);
				categoryItemNameToCoachPageMap.Add("RemedialClinic", PageNav.Page.RemedialClinic);
				categoryItemNameToCoachPageMap.Add("SlowBreathing", PageNav.Page.SlowBreathing);
			}

			categoryItemNameToCoachPageMap.TryGetValue(item.Name, out page);
			return page;
		}
	

		/// <summary>
		/// Adds a Section entry for the first item named "GraphTraining" that is neither removed
		/// nor the separator, then stops. If there is no such item, nothing is added.
		/// </summary>
		private static void CreateGraphTraining(TeldeTix.ITrainingCategory categoryGT, List<IGameEntry> entryList)
		{
			int itemCount = categoryGT.ItemCount;
			for (int index = 0; index < itemCount; ++index)
			{
				TeldeTix.ITrainingCategoryItem item = categoryGT.GetItemAt(index);
				if ((!item.IsRemoved) &&
					(item != categoryGT.SeparatorItem) &&
					(item.Name == "GraphTraining"))
				{
					entryList.Add(new Section(SectionEnum.RelaxationPractice, 
						new TeldeTix.TrainingCategoryFilter(item), 
						Nav.Section.GraphTraining));
					break;
				}
			}
		}

		/// <summary>
		/// Turns each non-removed workshop item that has a coach page into a CoachGame entry. The
		/// category's separator item only marks where the next upper separator goes.
		/// </summary>
		private static void CreateWorkshops(TeldeTix.ITrainingCategory categoryWS, List<IGameEntry> entryList)
		{
			int currentEntry = 0;
			bool foundSeparator = false;

			int itemCount = categoryWS.ItemCount;
			for (int index = 0; index < itemCount; ++index)
			{
				TeldeTix.ITrainingCategoryItem item = categoryWS.GetItemAt(index);
				if ((!item.IsRemoved))
				{
					if (item != categoryWS.SeparatorItem)
					{
						PageNav.Page coachPage = MapCategoryItemToCoachPage(item);
						
						// Items with no mapped coach page are skipped. They do not count toward
						// currentEntry, and they leave a pending separator in place.
						if (coachPage != PageNav.Page.Unknown)
						{
							// trying too hard and pacer do not use statistics
							GameEntry.Flags extraFlag = (coachPage == PageNav.Page.TryingTooHard || coachPage == PageNav.Page.Pacer) ? GameEntry.Flags.None : GameEntry.Flags.UsesStatistics;
							
							// These entries start without the default separator flags, so none
							// ever get HasLowerSeparator.
							GameEntry.Flags flags = extraFlag;
							// Example: items [A, separator, B, C] give A an upper separator as the
							// first entry and B one after the separator, while C gets none.
							if ((currentEntry == 0) || (foundSeparator))
							{
								// always add an upper separator to the
								// first game in the list, and any game
								// in the list following a separator
								flags |= GameEntry.Flags.HasUpperSeparator;
								foundSeparator = false;
							}

							// flag entries which use a different coach scene for pioneer version
							bool useAltCoachScene = false;
							// The alternative coach scene is flagged only in the Pioneer version,
							// and only for pages PageNav reports as using it.
							if (SVClient.instance.IsPioneerVersion)
							{
								if (PageNav.PageUsesAlternativeCoachScene(coachPage))
								{
									useAltCoachScene = true;
								}
							}

							entryList.Add(new CoachGame(SectionEnum.RelaxationPractice, 
								new TeldeTix.TrainingCategoryFilter(item), 
								flags, coachPage, useAltCoachScene));
							++currentEntry;
						}
					}
					else
					{
						// A separator can be a removed item, and then it is skipped by the check
						// above and adds no upper separator.
						foundSeparator = true;
					}
				}
			}
		}
	}
}
