/*
 * Supplies the main menu's chrome: a lazily created vertical navigation bar, a background, a page
 * background and a base colour. It also keeps the main menu page from being created until the
 * coach is complete. Each GUI pass, the bar deactivates every button on the GP8Frequency page.
 * Elsewhere it keeps quit and help active, activates change-user and progress-review only off user
 * pages, and activates main-menu only away from the main menu page. Any change flags the bar for
 * layout. Clicks either shut the client down or open a page through MainMenuNav.
 */
using TeldeTix;
using UnityEngine;
using Resources = TeldeTix.Resources;

public class MMSoldeToComponentFactory : MMComponentFactory
{
	/// <summary>
	/// A default vertical navigation bar used on main menu pages.
	/// </summary>
	protected class MMDefaultVerticalNavBar : MMVerticalNavBar
	{
		/// <summary>
		/// Values match the order of buttonTitles and are used as button indexes.
		/// </summary>
		public new enum ButtonEnum
		{
			Quit,
			Help,
			ProgressReview,
			ChangeUser,
			MainMenu,
			Count
		}

		protected static readonly string[] buttonTitles = new string[5] { "quit", "help", "progress review", "change user", "main menu" };

		public MMDefaultVerticalNavBar()
			: base(buttonTitles)
		{
			// Only quit and help start active; PassOnGUI adjusts the rest each pass.
			for (int i = 0; i < 5; i++)
			{
				buttons[i].active = false;
			}
			buttons[1].active = true;
			buttons[0].active = true;
			background = Resources.Load<Texture>("SoldeTo/Main Menu/TopLeftBackground");
			textStyle.normal.textColor = new Color(0.36f, 0.36f, 0.36f, 1f);
			captionStyle.normal.textColor = textStyle.normal.textColor;
			VersionNumberShown = true;
		}

		protected override void OnButtonClicked(int buttonIndex)
		{
			switch ((ButtonEnum)buttonIndex)
			{
			case ButtonEnum.Quit:
				SVClient.ShutDown();
				break;
			case ButtonEnum.MainMenu:
				// Leaving a chooser run mode resets the client to Normal before the main menu
				// opens.
				if (SVClient.instance != null)
				{
					SVClient.RunMode runMode = SVClient.instance.GetRunMode();
					if (runMode == SVClient.RunMode.EnvironmentsChooser || runMode == SVClient.RunMode.MiniGamesChooser)
					{
						SVClient.instance.SetRunMode(SVClient.RunMode.Normal);
					}
				}
				MainMenuNav.instance.Open(MainMenuNav.MMPage.MainMenu);
				break;
			case ButtonEnum.ProgressReview:
				MainMenuNav.instance.Open(MainMenuNav.MMPage.MultiSession);
				break;
			case ButtonEnum.ChangeUser:
				MainMenuNav.instance.Open(MainMenuNav.MMPage.ChooseUser);
				break;
			}
		}

		protected override void PassOnGUI()
		{
			if (MainMenuNav.instance.GetCurrentPage() == MainMenuNav.MMPage.GP8Frequency)
			{
				for (int i = 0; i < 5; i++)
				{
					buttons[i].active = false;
				}
			}
			else
			{
				if (!buttons[0].active || !buttons[1].active)
				{
					buttons[0].active = true;
					buttons[1].active = true;
					needsLayout = true;
				}
				// Change-user and progress-review are active only when the current page is not a
				// user page.
				bool flag = !MainMenuNav.instance.userPage;
				if (buttons[3].active != flag)
				{
					buttons[3].active = flag;
					needsLayout = true;
				}
				if (buttons[2].active != flag)
				{
					buttons[2].active = flag;
					needsLayout = true;
				}
				// The main-menu button is turned off on the main menu itself.
				if (MainMenuNav.instance.GetCurrentPage() != MainMenuNav.MMPage.MainMenu)
				{
					if (buttons[4].active != !MainMenuNav.instance.userPage)
					{
						buttons[4].active = !MainMenuNav.instance.userPage;
						needsLayout = true;
					}
				}
				else if (buttons[4].active)
				{
					buttons[4].active = false;
					needsLayout = true;
				}
			}
			base.PassOnGUI();
		}
	}

	protected MMDefaultVerticalNavBar navigationBar;

	protected SVGUIElement background;

	protected SVGUIElement pageBackground;

	public override MMTextGUIElement NavigationBar
	{
		get
		{
			// Created on first access and reused afterwards.
			if (navigationBar == null)
			{
				navigationBar = new MMDefaultVerticalNavBar();
			}
			return navigationBar;
		}
	}

	public override SVGUIElement ExternalNavigationBar => null;

	public override SVGUIElement Background
	{
		get
		{
			if (background == null)
			{
				background = new MMBackground();
			}
			return background;
		}
	}

	public override MainMenuNav.MMPage Page
	{
		get
		{
			return base.Page;
		}
		set
		{
			base.Page = value;
		}
	}

	protected override MMPageBase CreatePage(MainMenuNav.MMPage page)
	{
		MMPageBase result = null;
		// Returns null for the main menu until the user has completed the coach.
		if (page != MainMenuNav.MMPage.MainMenu || ActiveUser.instance.IsCompletedCoach())
		{
			result = base.CreatePage(page);
		}
		return result;
	}

	public override SVGUIElement PageBackground
	{
		get
		{
			if (pageBackground == null)
			{
				pageBackground = new MMBackground("gui/MainMenu/MMMainBackground", keepAspect: false);
			}
			return pageBackground;
		}
	}

	public override Color BaseColor => new Color(0.071f, 0.612f, 0.78f, 1f);
}
