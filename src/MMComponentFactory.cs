/*
 * Chooses and builds the main-menu parts for the configured product version. The static Instance
 * picks one concrete factory from Project.Config.CurrentVersion and keeps it until the font scheme
 * changes. At that point the cache is dropped, so the next read builds a new factory with new
 * bars. Setting Page cleans up the current page object and asks CreatePage for a new one, and
 * subclasses can refuse a page by returning null. The default factory builds each navigation bar
 * and background on first read and keeps it. Its bars switch buttons on and off from the connected
 * SVClient's run mode, version flags and devices, and ask for a new layout only when a button
 * actually changes.
 */
using UnityEngine;
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.Biofeedback.Extensions;

/// <summary>
/// Component factory base class.
/// When you create a new MM component,
/// you should create a MMComponentFactory subclass to do that
/// so it can be easily extended and adapted by future conventions.
/// </summary>
public abstract class MMComponentFactory
{
	/// <summary>
	/// Last page id assigned through Page. It is updated before the old page object is cleaned up,
	/// so that cleanup already sees the new id here.
	/// </summary>
	protected MainMenuNav.MMPage currentPage;
	/// <summary>
	/// Page object built for currentPage. It is null when the page is Unknown or when CreatePage
	/// returned null for it.
	/// </summary>
	protected MMPageBase currentPageObject;

	/// <summary>
	/// Each concrete factory supplies these parts. The default and Ease factories build each one on
	/// first read and return the same cached object after that.
	/// </summary>
	public abstract MMTextGUIElement NavigationBar { get; }
	public abstract SVGUIElement ExternalNavigationBar { get; }
	public abstract SVGUIElement Background { get; }
	public abstract SVGUIElement PageBackground { get; }
	public abstract Color BaseColor { get; }

	public virtual MainMenuNav.MMPage Page
	{
		get => currentPage;
		// The old object is always cleaned up before a new one is built and initialised. Assigning
		// the page that is already current still rebuilds it, but through
		// CleanupPageBeforeReCreate instead of CleanupPage. Example: MainMenu to MainMenu calls
		// CleanupPageBeforeReCreate, then creates and initialises a new main-menu object.
		set
		{
			var prevPage = currentPage;
			currentPage = value;
			if(currentPageObject != null)
			{
				if(prevPage == currentPage)
					currentPageObject.CleanupPageBeforeReCreate();
				else
					currentPageObject.CleanupPage();
				// Cleared before creation so that PageObject reads null when the new page is
				// Unknown or CreatePage yields nothing.
				currentPageObject = null;
			}
			if(currentPage != MainMenuNav.MMPage.Unknown)
			{
				currentPageObject = CreatePage(currentPage);
				// A subclass may return null to refuse a page. InitPage is then skipped and
				// PageObject stays null.
				if(currentPageObject != null)
					currentPageObject.InitPage(currentPage);
			}
		}
	}

	/// <summary>
	/// Read-only view of the object built by the last Page assignment. It can be null even when
	/// Page is not Unknown.
	/// </summary>
	public MMPageBase PageObject=> currentPageObject;

	/// <summary>
	/// Maps a page id to a fresh page object. User pages and the main menu pick the ZALRIRA variant
	/// when the ZALRIRA version is configured; any page not listed here yields null.
	/// </summary>
	protected virtual MMPageBase CreatePage(MainMenuNav.MMPage page)
	{
		MMPageBase pageObject = null;
        switch (page)
        {
            // All three user pages share one page class, and each instance gets its page id
            // through InitPage in the Page setter.
            case (MainMenuNav.MMPage.ChooseUser):
            case (MainMenuNav.MMPage.AddUser):
            case (MainMenuNav.MMPage.RemoveUser):
                if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.ZALRIRA)
                    pageObject = new MMPageZALRIRAChooseUser();
                else
                    pageObject = new MMPageChooseUser();
                break;
            case (MainMenuNav.MMPage.MainMenu):
                if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.ZALRIRA)
                    pageObject = new MMPageZALRIRAMainMenu();
                else
                    pageObject = new MMPageMainMenu();
                break;
            case (MainMenuNav.MMPage.SetPacer):
                pageObject = new MMPageSetPacer();
                break;
            case (MainMenuNav.MMPage.SessionReview):
                pageObject = new MMPageSessionReview();
                break;
            case (MainMenuNav.MMPage.MultiSession):
                pageObject = new MMPageMultiSession();
                break;
            case (MainMenuNav.MMPage.DetailedSingleSession):
                pageObject = new MMPageDetailedSingleSession();
                break;
            case (MainMenuNav.MMPage.DetailedMultiSession):
                pageObject = new MMPageDetailedMultiSession();
                break;
            case (MainMenuNav.MMPage.Environments):
                pageObject = new MMPageEnvironments();
                break;
            case (MainMenuNav.MMPage.MiniGames):
                pageObject = new MMPageMiniGames();
                break;
            case (MainMenuNav.MMPage.InnerTube):
                pageObject = new MMPageInnerTube();
                break;
            case (MainMenuNav.MMPage.ParticleEditor):
                pageObject = new MMPageParticleEditor();
                break;
            case (MainMenuNav.MMPage.PioneerEnvironments):
                pageObject = new MMPagePioneerEnvironments();
                break;
            // These three pages get the ZALRIRA classes whatever version is configured.
            case (MainMenuNav.MMPage.Relax):
                pageObject = new MMPageZALRIRARelax();
                break;
            case (MainMenuNav.MMPage.Resilience):
                pageObject = new MMPageZALRIRAResilience();
                break;
            case (MainMenuNav.MMPage.Perform):
                pageObject = new MMPageZALRIRAPerform();
                break;
            case (MainMenuNav.MMPage.GP8Frequency):
                pageObject = new MMPageChooseGP8Frequency();
                break;
            case (MainMenuNav.MMPage.WeeklyReport):
                pageObject = new MMPageWeeklyReport();
                break;
        }
		return pageObject;
	}
    /// <summary>
    /// MMComponentFactory singleton instance.
    /// </summary>
    public static MMComponentFactory Instance
    {
        get
        {
            // Built on first read and cached in instance. ZALRIRA maps to MMHPIComponentFactory,
            // and any version not listed falls back to MMDefaultComponentFactory.
            if (instance == null)
            {
                switch (TeldeTix.Project.Config.CurrentVersion.Value)
                {
                    case TeldeTix.Project.Version.Ease:
                        instance = new MMEaseComponentFactory();
                        break;
                    case TeldeTix.Project.Version.ZALRIRA:
                        instance = new MMHPIComponentFactory();
                        break;
                    case TeldeTix.Project.Version.SoldeTo:
                        instance = new MMSoldeToComponentFactory();
                        break;
                    default:
                        instance = new MMDefaultComponentFactory();
                        break;
                }
            }

            return instance;
        }
        private set { }
    }

    /// <summary>
    /// Shared cache behind Instance. It is protected, so subclasses can read or replace it.
    /// </summary>
    protected static MMComponentFactory instance;

    /// <summary>
    /// Dropping the cache makes the next Instance read build a new factory, whose bars and
    /// backgrounds are created again. Callers that kept references from the old factory still hold
    /// the old objects.
    /// </summary>
    private static void OnCurrentFontSchemeChanged()
    {
        instance = null;
    }

    static MMComponentFactory()
    {
        // The static constructor runs once, when the type is first used, so the handler is
        // subscribed a single time. Nothing here unsubscribes it.
        Calc.DefaultFontProvider.FontSchemeChanged += OnCurrentFontSchemeChanged;
    }
}

/// <summary>
/// MMDefaultComponentFactory.
/// This class initializes default MM components.
/// </summary>
public class MMDefaultComponentFactory : MMComponentFactory
{
	/// <summary>
	/// Built on first access by the matching property and kept for the life of this factory
	/// instance.
	/// </summary>
	protected MMDefaultVerticalNavBar navigationBar;
	protected MMDefaultHorizontalNavBar externalNavigationBar;
	protected SVGUIElement background;
	protected SVGUIElement pageBackground;

	public override MMTextGUIElement NavigationBar
	{
		get
		{
			if(navigationBar == null) navigationBar = new MMDefaultVerticalNavBar();
			return navigationBar;
		}
	}
		
	public override SVGUIElement ExternalNavigationBar
	{
		get 
		{ 
			if(externalNavigationBar == null) externalNavigationBar = new MMDefaultHorizontalNavBar();
			return externalNavigationBar;
		}
	}

	public override SVGUIElement Background
	{
		get
		{
			if(background == null) background = new MMBackground();
			return background;
		}
	}

	public override MainMenuNav.MMPage Page
	{
		get { return base.Page; }
		set 
		{
			base.Page = value;
		}
	}

	protected override MMPageBase CreatePage(MainMenuNav.MMPage page)
	{
		MMPageBase pageObject = null;
		// The main menu is built only once ActiveUser reports the coach as completed. Otherwise
		// null is returned and the Page setter leaves PageObject null. Every other page goes to
		// the base mapping.
		if(page != MainMenuNav.MMPage.MainMenu || ActiveUser.instance.IsCompletedCoach())
		{
			pageObject = base.CreatePage(page);
		}
		return pageObject;
	}

	public override SVGUIElement PageBackground
	{
		get 
		{ 
			// Uses the same texture path as the Ease factory's page background, but passes false
			// as the second argument where that one passes true.
			if(pageBackground == null) pageBackground = new MMBackground("gui/MainMenu/MMMainBackground", false);
			return pageBackground;
		}
	}

    public override UnityEngine.Color BaseColor
    {
        // A new opaque colour (alpha 1) is built on every read.
        get { return new UnityEngine.Color(0.071f, 0.612f, 0.78f, 1); }
    }

	protected class MMDefaultVerticalNavBar : MMVerticalNavBar
	{
        /// <summary>
        /// Values index the buttons built from buttonTitles, so the enum and the titles must stay
        /// in the same order. Count (12) equals the number of titles and bounds the loops below.
        /// </summary>
        public enum ButtonEnum
        {
            ExportMultisession = 0,
            ChangeUser,
            GoToCoach,
            Community,
            Help,
            ControlPanels,
            ReviewSession,
            GraphTraining,
            MainMenu,
            UpgradeActivation,
            TransferActivation,
            RegisterAddOnGames,
            Count
        }

        protected static readonly string[] buttonTitles = new string[]
        {
            "export progress review to Excel CSV",
            "change user",
            "orientation",
            "community",
            "intro to heart rate",
            "control panels",
            "progress review",
            "graph training",
            "main menu",
            "upgrade activation",
            "transfer activation",
            "register add-on games"
        };

		public MMDefaultVerticalNavBar() : base(buttonTitles)
		{
            // Normal is assumed when no client exists or it is not connected.
            var runMode = SVClient.RunMode.Normal;
            if (SVClient.instance != null && SVClient.instance.IsConnected())
                runMode = SVClient.instance.GetRunMode();

            if (runMode == SVClient.RunMode.Review)
            {
                // In Review mode every button is switched off first. Then only change user and
                // progress review come back, plus export when the client is a clinical version.
                for (int i = 0; i < (int)ButtonEnum.Count; ++i)
                    buttons[i].active = false;
                buttons[(int)ButtonEnum.ChangeUser].active = true;
                buttons[(int)ButtonEnum.ReviewSession].active = true;
                buttons[(int)ButtonEnum.ExportMultisession].active = SVClient.instance.IsClinicalVersion;
            }
            else
            {
                // Community and Help are switched off in both branches, and this class never turns
                // them back on.
                buttons[(int)ButtonEnum.Community].active = false;
                buttons[(int)ButtonEnum.Help].active = false;
                buttons[(int)ButtonEnum.ExportMultisession].active = false;
                buttons[(int)ButtonEnum.GraphTraining].active = false;
            }

            // The three activation buttons are active only while MainMenuNav reports a user page.
            buttons[(int)ButtonEnum.RegisterAddOnGames].active = MainMenuNav.instance.userPage;
			buttons[(int)ButtonEnum.TransferActivation].active = MainMenuNav.instance.userPage;
            buttons[(int)ButtonEnum.UpgradeActivation].active = MainMenuNav.instance.userPage;

			background = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMTopLeftBackground2");
		}

		protected override void OnButtonClicked(int buttonIndex)
		{
			// Community has no case, so clicking it does nothing.
			switch((ButtonEnum)buttonIndex)
			{
				case ButtonEnum.ChangeUser:
					MainMenuNav.instance.Open(MainMenuNav.MMPage.ChooseUser);
				break;
				case ButtonEnum.GoToCoach:
				    Nav.instance.OpenSection(Nav.Section.Coach);
				break;
				case ButtonEnum.Help:
					ActiveUser.instance.SetDirectedFromMMenu(true);
					// The came-from-main-menu flag and coach page index are stored on ActiveUser
					// before the coach section opens.
					ActiveUser.instance.SetCoachPage(10);
					Nav.instance.OpenSection(Nav.Section.Coach);
				break;
				case ButtonEnum.GraphTraining:
					Nav.instance.OpenSection(Nav.Section.GraphTraining);
				break;
				case ButtonEnum.ReviewSession:
					MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
				break;
				case ButtonEnum.MainMenu:
					// When leaving an environments or mini-games chooser, the run mode is reset to
					// Normal before the main menu opens. PassOnGUI then stops applying its chooser
					// rules.
					if (SVClient.instance != null)
					{
						SVClient.RunMode mode = SVClient.instance.GetRunMode();
                        if (mode == SVClient.RunMode.EnvironmentsChooser || mode == SVClient.RunMode.MiniGamesChooser)
						{
							SVClient.instance.SetRunMode(SVClient.RunMode.Normal);
						}
					}
                    MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
				break;
                case ButtonEnum.ControlPanels:
					ControlPanelsManager.ShowControlPanel(ControlPanelsManager.ControlPanel.Options, false);
                    break;
                case ButtonEnum.ExportMultisession:
                    ControlPanelsManager.ExportMultisession();
                    break;
				case ButtonEnum.RegisterAddOnGames:
					SVClient.instance.OpenActivation(SVClient.ActivationAction.Register);
					break;
				case ButtonEnum.UpgradeActivation:
					SVClient.instance.OpenActivation(SVClient.ActivationAction.Upgrade);
					break;
				case ButtonEnum.TransferActivation:
					SVClient.instance.OpenActivation(SVClient.ActivationAction.Transfer);
					break;
			}
		}

		/// <summary>
		/// Runs on each GUI pass and derives every managed button's state again from the run mode,
		/// current page and userPage. needsLayout is set only when a state actually flips, so
		/// layout work happens only on changes.
		/// </summary>
		protected override void PassOnGUI()
		{

			bool clinicalVersion = false;
            var runMode = SVClient.RunMode.Normal;

            // Without a connected client, run mode stays Normal and the clinical flag stays false
            // for this pass.
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                runMode = SVClient.instance.GetRunMode();
                clinicalVersion = SVClient.instance.IsClinicalVersion;
            }
            if (MainMenuNav.instance.GetCurrentPage() == MainMenuNav.MMPage.GP8Frequency)
            {
                // The GP8 frequency page deactivates the whole bar.
                for (int i = 0; i < (int)ButtonEnum.Count; ++i)
                    buttons[i].active = false;
            }
            else
            {
                // Example: no user page, run mode Review and a clinical version give
                // normalRunActive false, controlPanelActive true and helpButtonActive true. Change
                // user, progress review and export then show, while orientation, graph training
                // and control panels hide.
                bool miniGamesOrEnvironments = runMode == SVClient.RunMode.EnvironmentsChooser || runMode == SVClient.RunMode.MiniGamesChooser;
                bool normalRunActive = !MainMenuNav.instance.userPage && !miniGamesOrEnvironments && runMode != SVClient.RunMode.Review;
                bool controlPanelActive = !MainMenuNav.instance.userPage && !miniGamesOrEnvironments;
                // This flag drives only the export button below.
                bool helpButtonActive = !MainMenuNav.instance.userPage && !miniGamesOrEnvironments && runMode == SVClient.RunMode.Review && clinicalVersion;
                

                if (buttons[(int)ButtonEnum.ChangeUser].active != controlPanelActive)
                {
                    buttons[(int)ButtonEnum.ChangeUser].active = controlPanelActive;
                    needsLayout = true;
                }
                if (buttons[(int)ButtonEnum.GoToCoach].active != normalRunActive)
                {
                    buttons[(int)ButtonEnum.GoToCoach].active = normalRunActive;
                    needsLayout = true;
                }
                if (buttons[(int)ButtonEnum.GraphTraining].active != normalRunActive)
                {
                    buttons[(int)ButtonEnum.GraphTraining].active = normalRunActive;
                    needsLayout = true;
                }
                if (buttons[(int)ButtonEnum.ReviewSession].active != controlPanelActive)
                {
                    buttons[(int)ButtonEnum.ReviewSession].active = controlPanelActive;
                    needsLayout = true;
                }
                // The main-menu button is hidden on the main menu itself unless a chooser run mode
                // is active. Elsewhere it shows whenever no user page is open.
                if (MainMenuNav.instance.GetCurrentPage() != MainMenuNav.MMPage.MainMenu || miniGamesOrEnvironments)
                {
                    if (buttons[(int)ButtonEnum.MainMenu].active != !MainMenuNav.instance.userPage)
                    {
                        buttons[(int)ButtonEnum.MainMenu].active = !MainMenuNav.instance.userPage;
                        needsLayout = true;
                    }
                }
                else
                {
                    if (buttons[(int)ButtonEnum.MainMenu].active)
                    {
                        buttons[(int)ButtonEnum.MainMenu].active = false;
                        needsLayout = true;
                    }
                }
                if (buttons[(int)ButtonEnum.ControlPanels].active != normalRunActive)
                {
                    buttons[(int)ButtonEnum.ControlPanels].active = normalRunActive;
                    needsLayout = true;
                }
                if (buttons[(int)ButtonEnum.ExportMultisession].active != helpButtonActive)
                {
                    buttons[(int)ButtonEnum.ExportMultisession].active = helpButtonActive;
                    needsLayout = true;
                }
                // The activation buttons follow userPage on every pass, just as the constructor
                // set them.
                if (buttons[(int)ButtonEnum.RegisterAddOnGames].active != MainMenuNav.instance.userPage)
                {
                    buttons[(int)ButtonEnum.RegisterAddOnGames].active = MainMenuNav.instance.userPage;
                    needsLayout = true;
                }
                if (buttons[(int)ButtonEnum.TransferActivation].active != MainMenuNav.instance.userPage)
                {
                    buttons[(int)ButtonEnum.TransferActivation].active = MainMenuNav.instance.userPage;
                    needsLayout = true;
                }
                if (buttons[(int)ButtonEnum.UpgradeActivation].active != MainMenuNav.instance.userPage)
                {
                    buttons[(int)ButtonEnum.UpgradeActivation].active = MainMenuNav.instance.userPage;
                    needsLayout = true;
                }
            }

			// The base drawing runs after the states are settled, so it sees this pass's values.
			base.PassOnGUI();
		}
	}

	public class MMDefaultHorizontalNavBar : MMHorizontalNavBar
	{
        /// <summary>
        /// Indices into buttons, which must stay in step with buttonTitles.
        /// </summary>
        public enum ButtonEnum
        {
            Purchase = 0,
            AboutEase,
            InstallHL2,
            Forum,
            Help,
            ClinicalGuide,
            PioneerGuide,
            GP8Guide,
            PioneerCygnetGuide,
            IFeelGuide,
            BioSignalsGuide,
            Quit,
            Count
        }

        protected static readonly string[] buttonTitles = new string[]
        {
            "purchase",
            "about ease",
            "install half life 2",
            "forum",
            "user guide",
            "clinical guide",
            "pioneer guide",
            "gp8 guide",
            "pioneer cygnet guide",
            "iFeel guide",
            "biosignals guide",
            "quit"
        };
        public MMDefaultHorizontalNavBar() : base(buttonTitles, true)
		{
            // Purchase starts hidden, and PassOnGUI may reveal it later. The install button needs
            // internet access, no emotion detection and a version other than PPZ.
            buttons[(int)ButtonEnum.Purchase].Visible = false;
            buttons[(int)ButtonEnum.AboutEase].Visible = false;
            buttons[(int)ButtonEnum.InstallHL2].Visible = SVClient.instance.InternetAccessEnabled && !SVClient.instance.mEmotionDetection && !(Project.Config.CurrentVersion.Value == Project.Version.PPZ);
            buttons[(int)ButtonEnum.Forum].Visible = false;
            buttons[(int)ButtonEnum.ClinicalGuide].Visible = false;
            buttons[(int)ButtonEnum.PioneerGuide].Visible = false;
            buttons[(int)ButtonEnum.GP8Guide].Visible = false;
            buttons[(int)ButtonEnum.PioneerCygnetGuide].Visible = false;
            buttons[(int)ButtonEnum.IFeelGuide].Visible = false;
            buttons[(int)ButtonEnum.BioSignalsGuide].Visible = false;
			// Guides stay hidden unless a connected client reports the matching version flag or
			// device.
			if (SVClient.instance != null && SVClient.instance.IsConnected())
			{
				if (SVClient.instance.IsClinicalVersion)
				{
                    buttons[(int)ButtonEnum.ClinicalGuide].Visible = true;
				}
				if (SVClient.instance.IsPioneerVersion)
				{
                    buttons[(int)ButtonEnum.PioneerGuide].Visible = true;
					// The Cygnet guide is only checked inside the pioneer branch, so it needs both
					// the pioneer version and that device.
					if (SVClient.instance.DeviceExists("CygnetCombiSensor"))
					{
                        buttons[(int)ButtonEnum.PioneerCygnetGuide].Visible = true;
					}
				}
				if (SVClient.instance.DeviceExists("GP8"))
				{
                    buttons[(int)ButtonEnum.GP8Guide].Visible = true;
					// The iFeel guide appears when either of the two GP8 heart-rate source options
					// contains iFeel. An IFEEL device below also reveals it.
					var GP8Type = new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing);
					var GP8Type2 = new GP8User2HRSourceOptions(SVClient.instance.mAdvancedGraphing);
                    string currentOption = GP8Type.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
                    string currentOption2 = GP8Type2.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
                    if (currentOption.Contains("iFeel") || currentOption2.Contains("iFeel"))
                    {
                        buttons[(int)ButtonEnum.IFeelGuide].Visible = true;
                    }
                }

				if (SVClient.instance.DeviceExists("IFEEL"))
				{
					buttons[(int)ButtonEnum.IFeelGuide].Visible = true;
				}
				
				if (SVClient.instance.DeviceExists("BioSignals"))
				{
                    buttons[(int)ButtonEnum.BioSignalsGuide].Visible = true;
				}
			}
		}

		protected override void OnButtonClicked(int buttonIndex)
		{
			// Each file or link opens only when the client is connected, while Quit shuts down
			// directly.
			switch((ButtonEnum)buttonIndex)
			{
				case ButtonEnum.Help:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenHelp();
					}
				break;
				case ButtonEnum.ClinicalGuide:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenFile("Alive User Guide", "Alive-Clinical-User-Guide.pdf");
					}
				break;
				case ButtonEnum.PioneerGuide:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenFile("Alive User Guide", "Alive-Pioneer-User-Guide.pdf");
					}
				break;
				case ButtonEnum.GP8Guide:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenFile("Alive User Guide", "Alive-GP8-User-Guide.pdf");
					}
				break;
				case ButtonEnum.PioneerCygnetGuide:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenFile("Alive User Guide", "Alive-Pioneer-Cygnet.pdf");
					}
				break;
				case ButtonEnum.IFeelGuide:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenFile("Alive User Guide", "Alive-iFeel-User-Guide.pdf");
					}
				break;
				case ButtonEnum.BioSignalsGuide:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						// The plus variant of the BioSignals guide opens when Respiration or Temp
						// feedback is available, and the plain one otherwise.
						if (SVClient.instance.FeedbackClassAvailable("Respiration") || SVClient.instance.FeedbackClassAvailable("Temp"))
						{
							SVClient.instance.SVOpenFile("Alive User Guide", "Alive-BioSignals-HS-Plus-User-Guide.pdf");
						}
						else
						{
							SVClient.instance.SVOpenFile("Alive User Guide", "Alive-BioSignals-HS-User-Guide.pdf");
						}
					}
				break;
				case ButtonEnum.Forum:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
                        SVClient.instance.SVOpenUrl("http://www.vendor.example/aliveforumredirect.php");
					}
				break;
				case ButtonEnum.Quit:
					SVClient.ShutDown();
				break;
				case ButtonEnum.Purchase:
				// These three buttons share one handler and open the same link.
				case ButtonEnum.AboutEase:
				case ButtonEnum.InstallHL2:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenUrl("http://www.vendor.example/installhalflife2");
					}
				break;
			}
		}

		protected override void PassOnGUI()
		{
			// Checked on every pass until Purchase becomes visible. Once it is shown, this method
			// never hides it again, though SetButtonVisible can.
			if (SVClient.instance != null && SVClient.instance.InternetAccessEnabled && !buttons[(int)ButtonEnum.Purchase].Visible && SVClient.instance.IsConnected())
			{
				// Needs one of the four listed devices and an inactive HL2 item in the Games
				// category.
				if ((SVClient.instance.DeviceExists("HMD") || SVClient.instance.DeviceExists("HM") || SVClient.instance.DeviceExists("BLEHR") ||  SVClient.instance.DeviceExists("Iom2")) && !SVClient.instance.FindCategory("Games").FindItem("HL2").IsActive)
				{
					buttons[(int)ButtonEnum.Purchase].Visible = true;
					needsLayout = true;
				}
			}

			base.PassOnGUI();
		}

		/// <summary>
		/// Lets outside code show or hide a button. A layout is requested only when visibility
		/// actually changes.
		/// </summary>
		public void SetButtonVisible(ButtonEnum button, bool visible)
		{
			if (buttons[(int)button].Visible != visible)
			{
				buttons[(int)button].Visible = visible;
				needsLayout = true;
			}
		}
    }
}
