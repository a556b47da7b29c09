/*
 * Lays out and draws a screen frame whose left column stacks a logo area, a text box and a nav bar
 * of buttons, with the main area to the right. LayoutAll turns percentages of standardWidth and
 * standardHeight into rectangles placed against Screen.height. LayoutGUI splits the nav bar among
 * the active buttons and fits the logo, and OnDrawGUI draws backgrounds, buttons and logo. OnWake
 * keeps a single instance, also registered as GraphLayoutBase.instance. LayoutAll dereferences
 * textBoxTexture, which is only created in OnStart, so OnStart has to run first.
 */
using System;
using UnityEngine;
using TeldeTix.Compat.UnityEngine;
using TeldeTix.Biofeedback.Extensions;
using Screen = UnityEngine.Screen;
using Resources = TeldeTix.Resources;

public class GraphLayoutImpl : GraphLayoutBase
{
    /// <summary>
    /// Set by the first OnWake; any later copy destroys itself and leaves this pointing at the
    /// first.
    /// </summary>
    public static GraphLayoutImpl instance; //So everybody can find us.

    //This is something we can stick somewhere for others to find us.
    protected UnityEngine.Rect navBarRect = new UnityEngine.Rect(0, 0, 0, 0);
    protected UnityEngine.Rect textBoxRect = new UnityEngine.Rect(0, 0, 0, 0);
    protected UnityEngine.Rect logoRect = new UnityEngine.Rect(0, 0, 0, 0);
    protected UnityEngine.Rect logoImageRect = new UnityEngine.Rect(0, 0, 0, 0);


    /// <summary>
    /// Width of the left column as a fraction of standardWidth, e.g. with 1024 it gives
    /// floor(395.264) = 395 pixels.
    /// </summary>
    public float leftBarPercentX = .386f;
    /// <summary>
    /// Together with textBoxPercentY and navBarPercentY this fixes numbersPercentY as the remainder
    /// of 1, here 1 - .133 - .63 - .055 = .182.
    /// </summary>
    public float logoPercentY = .133f;                //Set here what percent of the screen's height is used

    [UnityEngine.SerializeField]
    protected float textBoxPercentY = .63f;

    public float navBarPercentY = .055f;
    protected UnityEngine.Texture navBarBackground;
    protected UnityEngine.Texture textBoxBackground;
    protected UnityEngine.Texture logoBackground;
    protected UnityEngine.Texture logo;

    public enum LeftButtonEnum {
        Quit = 0,
        MainMenu,
        NewUser,
        Count,
    }
    /// <summary>
    /// Indexed by LeftButtonEnum, with Count sizing the array to three entries.
    /// </summary>
    protected RollButton[] leftButton;
    /// <summary>
    /// Pixel gap between neighbouring active buttons, subtracted once per gap when dividing the nav
    /// bar width.
    /// </summary>
    protected float leftButtonSpacing;

    protected UnityEngine.Rect mainBackgroundRect = new UnityEngine.Rect(0, 0, 0, 0);
    protected UnityEngine.Texture mainBackground;
    protected UnityEngine.ScaleMode mainBackgroundScaleMode;
    protected bool drawMainBackground = true;

    protected GUITexture textBoxTexture;

    protected override void OnWake()
    {
        if (instance != null)
        {
            Debug.Log("Destroying duplicate GraphLayoutImpl");
            // Destroy on the component removes only this script, not its GameObject.
            Destroy(this);
            return;
        }
        instance = this;
        GraphLayoutBase.instance = instance;
    }

    protected override void OnStart()
    {
        base.OnStart();

        leftButton = new RollButton[(int)LeftButtonEnum.Count];
        leftButton[(int)LeftButtonEnum.Quit] = new RollButton(RollButton.Type.MMLeft, "quit");
        leftButton[(int)LeftButtonEnum.MainMenu] = new RollButton(RollButton.Type.MMLeft, "main menu");
        leftButton[(int)LeftButtonEnum.NewUser] = new RollButton(RollButton.Type.MMLeft, "change user");

        mainBackground = Resources.Load<UnityEngine.Texture>("gui/main_bg");
        navBarBackground = Resources.Load<UnityEngine.Texture>("gui/nav_bar_bg");
        textBoxBackground = Resources.Load<UnityEngine.Texture>("gui/text_box_bg");
        logoBackground = Resources.Load<UnityEngine.Texture>("gui/logo_bg");

        // The text box background is shown by a GUITexture on its own GameObject rather than drawn
        // in OnDrawGUI; afterwards only that component keeps the texture.
        var textBoxGameObject = new UnityEngine.GameObject("Text Box Texture");

        textBoxGameObject.AddComponent<GUITexture>();
        textBoxTexture = textBoxGameObject.GetComponent<GUITexture>();
        textBoxTexture.texture = textBoxBackground;
        textBoxBackground = null;
    }

    protected override void LayoutGUI()
    {
        base.LayoutGUI();

        // Held as a float so the width division below is not integer division.
        var leftButtonCount = 0.0f;

        for (int i = 0; i < (int)LeftButtonEnum.Count; i++)
        {
            if (leftButton[i].active)
                leftButtonCount++;
        }
        // With a 395 pixel bar, spacing 5 and three active buttons the width is (395 - 10) / 3 ≈
        // 128.3; with none active the result is not finite, but the loop below then places
        // nothing.
        var leftButtonWidth = ((navBarRect.width) - leftButtonSpacing * (leftButtonCount - 1)) / leftButtonCount;
        var leftButtonX = navBarRect.x;

        for (int i = 0; i < (int)LeftButtonEnum.Count; i++)
        {
            if (leftButton[i].active)
            {
                // Active buttons fill the bar left to right in enum order, inactive ones take no
                // space.
                leftButton[i].rect = new UnityEngine.Rect(leftButtonX, navBarRect.y, leftButtonWidth, navBarRect.height);
                leftButton[i].Build();
                leftButtonX += leftButtonWidth + leftButtonSpacing;
            }
        }

        LayoutLogo();
    }

    protected virtual void LayoutLogo()
    {
        if (logo != null)
        {
            var logoAspectRatio = (float)logo.width / logo.height;
            logoImageRect = Calc.SizeRectInRect(logoRect, .8f, .8f, Calc.Align.CenterCenter, new UnityEngine.Vector2(0, 0), logoAspectRatio);
        }
        else
        {
            // A zero rect keeps no stale size when the logo is absent; drawing is skipped then as
            // well.
            logoImageRect = new UnityEngine.Rect(0, 0, 0, 0);
        }
    }

    protected override void OnDrawGUI()
    {
        base.OnDrawGUI();

        if (drawMainBackground && mainBackground != null)
        {
            UnityEngine.GUI.DrawTexture(mainBackgroundRect, mainBackground, mainBackgroundScaleMode);
        }

        UnityEngine.GUI.DrawTexture(navBarRect, navBarBackground);

        // Saved here and restored after the buttons so the enable overrides do not reach the logo
        // or later GUI.
        bool isEnabled = UnityEngine.GUI.enabled;
        // Overrides apply only when GetStatusAsPausing returns -1; otherwise the buttons keep the
        // inherited enabled state.
        if (StatusAlert.GetStatusAsPausing() == -1)
        {
            if (MovementErrorAlert.IsShown)
            {
                UnityEngine.GUI.enabled = false;
            }
            else
            {
                bool hasTraceEris =
                    SVClient.instance != null
                    && (SVClient.instance.DeviceExists("GP8")
                    || SVClient.instance.DeviceExists("IFEEL"));
                // With a "GP8" or "IFEEL" device present, or a CustomWorkshops run not in Stopped
                // state, the buttons are forced on; otherwise the inherited state stays.
                if (hasTraceEris)
                    UnityEngine.GUI.enabled = true;
                else if (Singleton<CustomWorkshops>.IsAlive
                    && Singleton<CustomWorkshops>.Instance.CurrentState != CustomWorkshops.State.Stopped)
                {
                    UnityEngine.GUI.enabled = true;
                }
            }
        }

        for (int i = 0; i < (int)LeftButtonEnum.Count; i++)
        {
            if (leftButton[i].active)
            {
                if (leftButton[i].GUIButton())
                {
                    LeftButtonClicked((LeftButtonEnum)i);
                }
            }
        }
        UnityEngine.GUI.enabled = isEnabled;

        if (logoBackground != null)
            UnityEngine.GUI.DrawTexture(logoRect, logoBackground);
        if (logo != null)
            UnityEngine.GUI.DrawTexture(logoImageRect, logo);
    }

    /// <summary>
    /// Empty hook; subclasses override it to react to the clicked button.
    /// </summary>
    protected virtual void LeftButtonClicked(LeftButtonEnum button)
    {

    }

    public override void LayoutAll()
    {
        // Assigned before base.LayoutAll so the base call sees the remainder share.
        numbersPercentY = 1.0f - logoPercentY - textBoxPercentY - navBarPercentY;
        base.LayoutAll();

        //
        // Nav Bar
        //
        var navBarHeight = Mathf.Floor(navBarPercentY * standardHeight);

        var bgHeight = numbersRect.height;
        if (bottomGraphsManager != null && BottomGraphsShown)
        {
            bgHeight = bottomGraphsManager.GUIRect.height;
        }
        // The bar sits right above the bottom area: with height 768, navBarHeight floor(42.24) =
        // 42 and bgHeight 140, y = 768 - 140 - 42 = 586.
        navBarRect = new UnityEngine.Rect(0, UnityEngine.Screen.height - bgHeight - navBarHeight, Mathf.Floor(leftBarPercentX * standardWidth), navBarHeight);

        //
        // Main
        //
        mainRect = new UnityEngine.Rect(navBarRect.width, 0,
                                        Screen.width - navBarRect.width,
                                        Screen.height - bgHeight);

        // E.g. floor(.63 * 768) = 483 plus extraHeight; hidden bottom graphs add the numbers
        // height, shown ones subtract however much taller they are than the numbers area.
        var textBoxHeight = Mathf.Floor(textBoxPercentY * standardHeight) + extraHeight;
        if (!BottomGraphsShown)
        {
            textBoxHeight += CalcNumbersRectSize().y;
        }
        else if (bottomGraphsManager != null)
        {
            var numbersHeight = CalcNumbersRectSize().y;
            var bottomGraphsHeight = bottomGraphsManager.GUIRect.height;
            textBoxHeight -= (bottomGraphsHeight - numbersHeight);
        }

        // The text box ends at the nav bar's top, and the logo area then fills the column from y 0
        // down to the text box.
        textBoxRect = new UnityEngine.Rect(0, navBarRect.y - textBoxHeight,
                                                    navBarRect.width, textBoxHeight);

        textBoxTexture.transform.localScale = UnityEngine.Vector3.zero;		//The GUITexture is a totally independant GameObject To set it'd pos we need to null out the parents number!
        // With zero scale the GUITexture's on-screen size comes from pixelInset alone.
        textBoxTexture.pixelInset = Calc.GUIToRect(textBoxRect);

        //
        // Logo
        //
        logoRect = new UnityEngine.Rect(0, 0, navBarRect.width,
                                            textBoxRect.y);

        mainBackgroundRect = mainRect;

        // Main content starts below a band as tall as the logo area, while the background keeps
        // the full main rect.
        mainContentRect = mainRect;
        mainContentRect.height -= logoRect.height;
        mainContentRect.y += logoRect.height;
    }

    public virtual bool DrawMainBackground
    {
        get { return drawMainBackground; }
        set { drawMainBackground = value; }
    }

    public virtual PageNav PageNav
    {
        // Returns null here; subclasses may override it.
        get { return null; }
    }
}
