/*
 * Supplies the main-menu parts for the Ease version, building each navigation bar and background
 * on first read. Its CreatePage refuses the main menu, so assigning that page leaves no page
 * object. The vertical bar switches buttons each GUI pass from userPage and the current page, and
 * places a logo above a text box. After any click on it, a chooser run mode is reset to Normal.
 * The horizontal bar hides most of its external links, and the background draws an underlay
 * texture beneath itself.
 */
using UnityEngine;
using TeldeTix;

/// <summary>
/// MMEaseComponentFactory.
/// This class initializes Ease MM components.
/// </summary>
public class MMEaseComponentFactory : MMComponentFactory
{
	protected MMEaseVerticalNavBar navigationBar;
	protected MMEaseHorizontalNavBar externalNavigationBar;
	protected SVGUIElement background;
	protected SVGUIElement pageBackground;

	public override MMTextGUIElement NavigationBar
	{
		get
		{
			if(navigationBar == null) navigationBar = new MMEaseVerticalNavBar();
			return navigationBar;
		}
	}
		
	public override SVGUIElement ExternalNavigationBar
	{
		get 
		{ 
			if(externalNavigationBar == null) externalNavigationBar = new MMEaseHorizontalNavBar();
			return externalNavigationBar;
		}
	}
	
	public override SVGUIElement Background
	{
		get
		{
			if(background == null) background = new MMEaseBackground();
			return background;
		}
	}

	public override SVGUIElement PageBackground
	{
		get 
		{ 
			if(pageBackground == null) pageBackground = new MMBackground("gui/MainMenu/MMMainBackground", true);
			return pageBackground;
		}
	}

	protected override MMPageBase CreatePage(MainMenuNav.MMPage page)
	{
		MMPageBase pageObject = null;
		// Every page except MainMenu goes to the base mapping. MainMenu yields null, so the Page
		// setter leaves PageObject null there.
		if(page != MainMenuNav.MMPage.MainMenu)
		{
			pageObject = base.CreatePage(page);
		}
		return pageObject;
	}

	public override Color BaseColor
	{
		// A new opaque colour is built on each read.
		get { return new Color(0.47f, 0.8f, 0f, 1); }
	}

	protected class MMEaseVerticalNavBar : MMVerticalNavBar
	{
		/// <summary>
		/// Values index the buttons built from buttonTitles, so the seven titles must stay in this
		/// order.
		/// </summary>
		public enum ButtonEnum
		{
			ChangeUser = 0,
			SetPacer,
			GoToCoach,
			Community,
			Help,
			ReviewSession,
			MainMenu,
			Count
		}

		protected static readonly string[] buttonTitles = new string[]
		{
			"change user",
			"change breath pacer",
			"watch intro",
			"community",
			"intro to heart rate",
			"review progress",
			"main menu"
		};

		protected const float logoYPercentOffset = 0.153f;
		protected const float textBoxXOffsetPercent = 0.05f;

        public MMEaseVerticalNavBar() : base(buttonTitles)
		{
			// Community and Help start inactive, and this class never turns them on.
			buttons[(int)ButtonEnum.Community].active = false;
			buttons[(int)ButtonEnum.Help].active = false;

			textStyle.normal.textColor = new Color(0.45f, 0.45f, 0.45f, 1);
		}

		protected override void OnButtonClicked(int buttonIndex)
		{
			switch((ButtonEnum)buttonIndex)
			{
				case ButtonEnum.ChangeUser:
					MainMenuNav.instance.Open(MainMenuNav.MMPage.ChooseUser);
				break;
				case ButtonEnum.GoToCoach:
					// The orientation button plays an intro video through the connected client
					// instead of opening the coach section.
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVStartVideo("Know How","Introduction");
					}
				break;
				case ButtonEnum.Help:
					ActiveUser.instance.SetDirectedFromMMenu(true);
					ActiveUser.instance.SetCoachPage(10);
					Nav.instance.OpenSection(Nav.Section.Coach);
				break;
				case ButtonEnum.ReviewSession:
					MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
				break;
				case ButtonEnum.SetPacer:
					MainMenuNav.instance.Open(MainMenuNav.MMPage.SetPacer);
				break;
				case ButtonEnum.MainMenu:
					MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
				break;
			}

            // Runs after every click, whichever button was pressed, so any chooser run mode
            // returns to Normal.
            if (SVClient.instance != null)
            {
                SVClient.RunMode mode = SVClient.instance.GetRunMode();
                if (mode == SVClient.RunMode.EnvironmentsChooser || mode == SVClient.RunMode.MiniGamesChooser)
                {
                    SVClient.instance.SetRunMode(SVClient.RunMode.Normal);
                }
            }
		}

		protected override void PassOnGUI()
		{
			// Fixed at false, so the chooser terms below never change the outcome here.
			bool miniGamesOrEnvironments = false;
			
			bool normalRunActive = !MainMenuNav.instance.userPage && !miniGamesOrEnvironments;
			
			if (buttons[(int)ButtonEnum.ChangeUser].active != normalRunActive)
			{
				buttons[(int)ButtonEnum.ChangeUser].active = normalRunActive;
				needsLayout = true;
			}
			
			if (buttons[(int)ButtonEnum.GoToCoach].active != normalRunActive)
			{
				buttons[(int)ButtonEnum.GoToCoach].active = normalRunActive;
				needsLayout = true;
			}

			if (buttons[(int)ButtonEnum.ReviewSession].active != normalRunActive)
			{
				buttons[(int)ButtonEnum.ReviewSession].active = normalRunActive;
				needsLayout = true;
			}
			
			// The pacer button is inactive while its own page is open.
			if (MainMenuNav.instance.GetCurrentPage() == MainMenuNav.MMPage.SetPacer)
			{
				if (buttons[(int)ButtonEnum.SetPacer].active)
				{
					buttons[(int)ButtonEnum.SetPacer].active = false;
					needsLayout = true;
				}
			}
			else
			{
				if (buttons[(int)ButtonEnum.SetPacer].active != normalRunActive)
				{
					buttons[(int)ButtonEnum.SetPacer].active = normalRunActive;
					needsLayout = true;
				}
			}
			
			// The main-menu button is inactive on the main menu, and elsewhere it shows whenever
			// no user page is open.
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

			base.PassOnGUI();
		}

		protected override void Layout()
		{
			// After the base layout, the logo is placed at 15.3% of the gap between the bar's top
			// and the button background, against the left edge. The text box starts one logo
			// height below the logo's bottom and runs to the bar's bottom. Example: a bounds width
			// of 200 gives an xOffset of 10, so the text box starts 10 in and is 180 wide.
			base.Layout();

			if (logo != null)
			{
				logoRect.y = bounds.y + (buttonBackgroundRect.y - bounds.y) * logoYPercentOffset;
				logoRect.x = bounds.x;

				textRect.y = logoRect.y + logoRect.height + logoRect.height;
				textRect.height = bounds.y + bounds.height - textRect.y;

				float xOffset = textBoxXOffsetPercent * bounds.width;
				textRect.x = bounds.x + xOffset;
				textRect.width = bounds.width - xOffset * 2;
			}
		}

		protected override void LayoutLogo()
		{
			if(logo != null)
			{
				// The logo keeps its texture's aspect ratio; for example, a 300 by 100 texture
				// gives 3.0. Without a logo the rect collapses to zero size.
				float logoAspect = (float)logo.width / (float)logo.height;
				logoRect = Calc.SizeRectInRect
				(
					bounds,
					1.0f, 0.5f,
					Calc.Align.TopCenter,
					new Vector2(0, 10),
					logoAspect,
					true
				);
			}
			else
			{
				logoRect = new Rect(0, 0, 0, 0);
			}
		}
	}

	protected class MMEaseHorizontalNavBar : MMHorizontalNavBar
	{
		public enum ButtonEnum
		{
			Purchase = 0,
			AboutEase,
			InstallHL2,
			Forum,
			GoDeeper,
			Help,
			Quit,
			Count
		}

		protected static readonly string[] buttonTitles = new string[]
		{
            "purchase",
            "about ease",
            "install half life 2",
            "forum",
            "go deeper",
            "user guide",
            "quit"
		};

        public MMEaseHorizontalNavBar() : base(buttonTitles, true)
		{
			// Install, user guide and quit stay visible. Purchase and AboutEase also have no click
			// case.
			buttons[(int)ButtonEnum.Purchase].Visible = false;
			buttons[(int)ButtonEnum.AboutEase].Visible = false;
			buttons[(int)ButtonEnum.Forum].Visible = false;
			buttons[(int)ButtonEnum.GoDeeper].Visible = false;
		}

		protected override void OnButtonClicked(int buttonIndex)
		{
			switch((ButtonEnum)buttonIndex)
			{
				case ButtonEnum.Help:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenHelp();
					}
				break;
				case ButtonEnum.Forum:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenUrl("http://www.partner.example/SRTS/forum/");
					}
				break;
				case ButtonEnum.GoDeeper:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenUrl("http://www.partner.example/SRTS/godeeper/");
					}
				break;
				case ButtonEnum.Quit:
					SVClient.ShutDown();
				break;
				case ButtonEnum.InstallHL2:
					if (SVClient.instance != null && SVClient.instance.IsConnected())
					{
						SVClient.instance.SVOpenUrl("http://www.partner.example/halflifehowto/");
					}
				break;
			}
		}
	}

	protected class MMEaseBackground : MMBackground
	{
		/// <summary>
		/// Loaded once in the constructor. If loading yields null, drawing skips the underlay.
		/// </summary>
		protected Texture underlay;

		public MMEaseBackground() : base("gui/MainMenu/MMBackground", true)
		{
			underlay = TeldeTix.Resources.Load<Texture>("gui/white");
		}

		protected override void PassOnGUI()
		{
			if (underlay != null)
			{
				// The underlay fills the whole bounds first, so the base background is drawn over
				// it.
				GUI.DrawTexture(bounds, underlay);
			}

			base.PassOnGUI();
		}
	}
}
