/*
 * Main menu page showing one group of three thumbnails in a container view. Each thumbnail carries
 * game parameters for the Relax, Resilience or Perform page, with calibration allowed. Init builds
 * the thumbnails and wires the hover and selection callbacks to the container. It also configures
 * a tooltip component on a scene object found by name, creating that object only if it is missing,
 * so every page that looks it up shares it. Each GUI pass ties the tooltip's enabled state to
 * GUI.enabled and draws the container. Hovering moves and sizes the tooltip to the hovered
 * thumbnail.
 */
using System;
using UnityEngine;

public class MMPageZALRIRAMainMenu : MMPageBase
{
    protected SVGUIGroupContainerView thumbnailContainer = new SVGUIGroupContainerView();
    /// <summary>
    /// Height trimmed from the bottom of the background rect before it becomes the container frame.
    /// </summary>
    protected readonly float bottomSapce = 20;
    protected MMPageMainMenu.IGameEntry dualDriveAuto;
    protected MMPageMainMenu.IGameEntry dualDriveManual;
    protected ToolTip toolTip;

    // Game Thumbs
    static readonly string[] thumbsTextures = new string[] {
        "thumbs/Relax",
        "thumbs/Resilience",
        "thumbs/DualDrive"
    };

    // Tooltips
    static readonly string[] toolTipText = new string[] { 
        "", "", "" 
     };

    public override void InitPage(MainMenuNav.MMPage page)
    {
        Debug.Log("InitPage ZALRIRAMainMenu");

        // The array length follows thumbsTextures. Indices 0 to 2 below must line up with that
        // list and with toolTipText.
        SVGUIElement[] mediaThumbs = new SVGUIElement[thumbsTextures.Length];

        mediaThumbs[0] = new MediaThumbnail((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.Page>() 
        { 
            Data = new Game.Page(MainMenuNav.MMPage.Relax), 
            CalibrationAllowed = true 
        }, "Relax", thumbsTextures[0], toolTipText[0]);

        mediaThumbs[1] = new MediaThumbnail((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.Page>() 
        { 
            Data = new Game.Page(MainMenuNav.MMPage.Resilience), 
            CalibrationAllowed = true 
        }, "Resilience", thumbsTextures[1], toolTipText[1]);

        mediaThumbs[2] = new MediaThumbnail((Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.Page>() { Data = new Game.Page(MainMenuNav.MMPage.Perform), CalibrationAllowed = true }, "Perform", thumbsTextures[2], toolTipText[2]);

        SVGUIElementGroup smrtGroup = new SVGUIElementGroup("Select an Environment to Discover", mediaThumbs);
        thumbnailContainer.AddGroup(smrtGroup);

        // Initialize the embedded container view.
        thumbnailContainer.InterElementSpacing = new Vector2(10, 18);
        // The container reports hovered and selected elements through these delegates. The
        // selection handler has an empty body, so only hover has a visible effect.
        thumbnailContainer.ElementHoverCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailHover);
        thumbnailContainer.ElementSelectionCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailSelected);
        thumbnailContainer.Title = "Performance Edge Environments";
        thumbnailContainer.AllowHorizontalScrolling = false;

        // Tooltip
        GameObject toolTipObj = GameObject.Find("ToolTip Object");
        // Looked up by name so every page shares one tooltip. The object and its ToolTip component
        // are created only when no such object exists.
        if (toolTipObj == null)
        {
            toolTipObj = new GameObject("ToolTip Object");
            toolTipObj.AddComponent<ToolTip>();
        }

        this.toolTip = toolTipObj.GetComponent<ToolTip>();
        // The tooltip shows 0.3 s after hover and fades in and out over 0.5 s. It stays fixed
        // relative to the tracked area rather than following the cursor.
        this.toolTip.FadeInTime = 0.5f;
        this.toolTip.FadeOutTime = 0.5f;
        this.toolTip.TimeToWaitBeforeDisplay = 0.3f;
        this.toolTip.HidesIfHoveringOverTheTrackedArea = false;
        this.toolTip.FollowsMouseCursor = false;
        this.toolTip.UseMaxWidthAsFixed = true;
    }

    /// <summary>
    /// The Relax, Resilience and Perform pages bind their thumbnails to the main menu's game entries,
    /// which are built once their product statuses are in; reading IsReady builds them.
    /// </summary>
    public override void PassUpdate()
    {
        bool gameEntriesReady = MMPageMainMenu.GameEntries.IsReady;
    }

    public override void LayoutPage()
    {
        string welcome = "";
        MainMenuLayout.instance.SetLeftBarLabel(welcome);

        // The container fills the background rect minus bottomSapce in height.
        Rect group1Rect = new Rect(mainBackgroundRect);
        group1Rect.height -= bottomSapce;
        thumbnailContainer.Frame = group1Rect;
    }

    public override void PassOnGUIPage()
    {
        // Refreshed on each pass, so the tooltip is off whenever the GUI is disabled.
        toolTip.enabled = GUI.enabled;
        this.thumbnailContainer.PassOnGUI();
    }

    protected void OnThumbnailHover(SVGUIElement element)
    {
        // With no text there is nothing to show, so the tooltip is disabled and the hovered
        // element is not examined.
        if (toolTip.Text == "")
        {
            if (toolTip.enabled)
            {
                toolTip.enabled = false;
            }
            return;
        }

        if (element != null)
        {
            if (!toolTip.enabled)
            {
                toolTip.enabled = true;
            }
            // Tracks only the part of the thumbnail that is visible in the scrolled container.
            Rect visibleScreenRect = this.thumbnailContainer.GetVisibleScreenRect(element);
            toolTip.AreaToTrack = visibleScreenRect;
            if (!toolTip.FollowsMouseCursor)
            {
                toolTip.MaxWidth = element.Frame.width;
                Rect visisbleRect = this.thumbnailContainer.GetVisibleRect(element);
                // Places the tooltip at the thumbnail's title, corrected for any part of the
                // element scrolled out of view. Example: a title at y 150 in a 200-high element
                // whose visible part is 160 high gives 150 - (200 - 160) = 110. Every element
                // built in InitPage is a MediaThumbnail, which the cast relies on.
                toolTip.OffsetRelativeToTheTrackedAreaOrigin = new Vector2(0, (element as MediaThumbnail).TitleRect.y - (element.Frame.height - visisbleRect.height));
            }
            toolTip.Text = GUI.tooltip;
        }
        else
        {
            if (toolTip.enabled)
            {
                toolTip.enabled = false;
            }
        }
    }

    protected void OnThumbnailSelected(SVGUIElement element)
    {
    }
}
