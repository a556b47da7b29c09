/*
 * Supplies the main menu navigator with this product's components: both navigation bars, a general
 * background and a page background. Each is created on first access and the same instance is
 * returned after that. Page creation is filtered so the main menu page is built only once the
 * active user has completed the coach, and the base colour is a fixed opaque value.
 */
using System;
using TeldeTix.Project;
using UnityEngine;

// Factory to create components for the MMNavigator.
public partial class MMHPIComponentFactory : MMComponentFactory
{
    protected MMHPIVerticalNavBar navigationBar;
    protected MMHPIHorizontalNavBar externalNavigationBar;
    protected SVGUIElement background;
    protected SVGUIElement pageBackground;

    public override MMTextGUIElement NavigationBar
    {
        get
        {
            if (this.navigationBar == null)
            {
                this.navigationBar = new MMHPIVerticalNavBar();
            }
            return this.navigationBar;
        }
    }
    public override SVGUIElement ExternalNavigationBar
    {
        get
        {
            if (this.externalNavigationBar == null)
            {
                this.externalNavigationBar = new MMHPIHorizontalNavBar();
            }
            return this.externalNavigationBar;
        }
    }
    public override SVGUIElement Background
    {
        get
        {
            if (this.background == null)
            {
                this.background = new MMBackground();
            }
            return this.background;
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
    /// <summary>
    /// Creates main menu page to be shown in main menu navigator.
    /// </summary>
    /// <param name="page"> Type of main main page.</param>
    /// <returns>Main main page.</returns>
    protected override MMPageBase CreatePage(MainMenuNav.MMPage page)
    {
        MMPageBase mmpb = null;
	    // For the main menu page, null is returned until the coach is complete. Every other page
	    // is built by the base factory regardless.
	    if (page != MainMenuNav.MMPage.MainMenu || ActiveUser.instance.IsCompletedCoach())
	    {
        	mmpb = base.CreatePage(page);
	    }
        return mmpb;
    }
	
	public override SVGUIElement PageBackground {
		get {
			if (pageBackground == null) {
				// Built once from the main-page background texture; later reads return the same
				// instance.
				pageBackground = new MMBackground("gui/MainMenu/MMMainBackground", false);
			}
			return pageBackground;
		}
	}

    public override Color BaseColor
    {
        get
        {
            // A new opaque Color on every read, with channels given as 0 to 1 fractions.
            return new Color(0.071f, 0.612f, 0.780f,1f);
        }
    }

}
