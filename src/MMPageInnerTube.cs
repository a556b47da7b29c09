/*
 * Builds the Inner Tube page of the main menu, with one thumbnail for each entry in a fixed list
 * of display packs. InitPage builds a feedback channel set when the client and a "GP8" device
 * exist. Each thumbnail's launch parameters pair an "InnerTube" display with that pack's settings
 * string and the shared channel set. InitPage then configures the container and creates the
 * tooltip object. Layout, the GUI pass and hover work as on the other menu pages, and they rely on
 * InitPage having run first.
 */
using DeviceManager = TeldeTix.Biofeedback.Extensions.DeviceManagerExtensions;
using UnityEngine;

public class MMPageInnerTube : MMPageBase {

    /// <summary>
    /// One pack entry. name is the thumbnail title, setting becomes the display's SettingsFile, tex
    /// is the thumbnail texture path, and toolTipText is the hover text.
    /// </summary>
    public struct ThumbData {
        public string name;
        public string setting;
        public string tex;
        public string toolTipText;
        public ThumbData(string _name, string _setting, string _tex, string tt) {
            name = _name;
            setting = _setting;
            tex = _tex;
            toolTipText = tt;
        }
    };

    /// <summary>
    /// The first entry's setting is a single space. The others pass mesh and settings arguments in
    /// one string.
    /// </summary>
    protected readonly ThumbData[] thumbData = new ThumbData[] {
        new ThumbData("Standard - Original Inner Tube"," ","thumbs/standard","Standard - Original Inner Tube"),
        new ThumbData("Pack 1 - Space Station", "/mesh:meshes\\ship_pack1.x /settings:settings\\tld_pack1.txt", "thumbs/pack1","Pack 1 - Space Station"),
        new ThumbData("Pack 2 - Alien World", "/mesh:meshes\\ship_pack2.x /settings:settings\\tld_pack2.txt", "thumbs/pack2","Pack 2 - Alien World"),
        new ThumbData("Pack 3 - Futuristic Dungeon", "/mesh:meshes\\ship_pack3.x /settings:settings\\tld_pack3.txt", "thumbs/pack3","Pack 3 - Futuristic Dungeon")
    };

    protected ToolTip toolTip;
    protected SVGUIGroupContainerView thumbnailContainer = new SVGUIGroupContainerView();

    public override void InitPage(MainMenuNav.MMPage page) {
        // Shared settings for all explorations on this page

        TeldeTix.FeedbackChannelHandleSet fcs = null;
        // Without a client or that device, fcs stays null and every thumbnail is given a null
        // FeedbackChannelSet.
        if (SVClient.instance != null && DeviceManager.DeviceExists(SVClient.instance, "GP8")) // Skip useless error msgs by avoiding this if
        {
            // Set the Feedback Channels for this content - Assumes HRV and SCL available at least
            fcs = new TeldeTix.FeedbackChannelHandleSet(new TeldeTix.FeedbackChannelHandle(ActiveUser.instance.Feedback));
            // The set starts with the active user's Feedback channel, then HRV and SCL are added
            // after it.
            fcs.Add(new TeldeTix.FeedbackChannelHandle("HRV"));
            fcs.Add(new TeldeTix.FeedbackChannelHandle("SCL"));
        }

        // Organize and thumbnails per-group (currently only one group)
        SVGUIElement[] childrenArray = new SVGUIElement[thumbData.Length];

        // Write position into childrenArray, which matches thumbData's order and length.
        int t = 0;
        foreach (var td in thumbData) {
            // All thumbnails share the same fcs instance.
            childrenArray[t++] = new MediaThumbnail(new Game.Parameters<Game.Display>() { Data = new Game.Display {Name="InnerTube", SettingsFile=td.setting }, CalibrationAllowed = true, FeedbackChannelSet = fcs }, td.name, td.tex, td.toolTipText);
        }

        SVGUIElementGroup innerTubeGroup = new SVGUIElementGroup("", childrenArray);

        // Add groups
        thumbnailContainer.AddGroup(innerTubeGroup);

        // Horizontal and vertical spacing between thumbnails.
        thumbnailContainer.InterElementSpacing = new Vector2(10f, 18f);

        // Callbacks
        thumbnailContainer.ElementHoverCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailHover);
        thumbnailContainer.ElementSelectionCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailSelected);

        // Options - Currently overall title and scrolling direction
        thumbnailContainer.Title = "Inner Tube - Select a Pack";
        thumbnailContainer.AllowHorizontalScrolling = false;

        // Done. Add Custom ToolTip
        GameObject TooltipObj = new GameObject("ToolTip Object");
        // The tooltip lives on a new scene object created on each InitPage call. PassOnGUIPage and
        // hover need it to exist.
        TooltipObj.AddComponent<ToolTip>();
        toolTip = TooltipObj.GetComponent<ToolTip>();
        toolTip.FadeInTime = 0.5f;
        toolTip.FadeOutTime = 0.5f;
        toolTip.TimeToWaitBeforeDisplay = 0.3f;
        toolTip.HidesIfHoveringOverTheTrackedArea = false;
        // With FollowsMouseCursor off, the hover handler positions the tooltip by offset and fixes
        // its width to the thumbnail's.
        toolTip.FollowsMouseCursor = false;
        toolTip.UseMaxWidthAsFixed = true;
    }

    public override void LayoutPage() {
        string mainLabel = "Choose an Inner Tube Pack from the thumbnails to the right.\n\nScroll down for more packs.";

        MainMenuLayout.instance.SetLeftBarLabel(mainLabel);

        // Takes the base page's content rect, which is only meaningful after layout.
        thumbnailContainer.Frame = mainContentRect;
    }

    public override void PassOnGUIPage() {
        // Resets the tooltip to the GUI enabled state before the container runs hover callbacks in
        // this pass.
        toolTip.enabled = GUI.enabled;
        thumbnailContainer.PassOnGUI();
    }

    /// <summary>
    /// A null element means nothing is hovered, and the tooltip is hidden.
    /// </summary>
    protected void OnThumbnailHover(SVGUIElement element) {
        if (element != null) {
            if (!toolTip.enabled) toolTip.enabled = true;

            Rect newFrame = thumbnailContainer.GetVisibleScreenRect(element);
            toolTip.AreaToTrack = newFrame;
            if (toolTip.FollowsMouseCursor == false) {
                toolTip.MaxWidth = element.Frame.width;
                Rect trackedRect = thumbnailContainer.GetVisibleRect(element);
                // Subtracting the scrolled-off height (frame height minus visible height) keeps
                // the tooltip on the thumbnail's title while it is partly hidden.
                toolTip.OffsetRelativeToTheTrackedAreaOrigin = new Vector2(0f, ((element as MediaThumbnail).TitleRect.y) - (element.Frame.height - trackedRect.height));
            }
            // Uses Unity's IMGUI tooltip of the hovered control from this GUI pass.
            toolTip.Text = GUI.tooltip;
        } else {
            if (toolTip.enabled) toolTip.enabled = false;
        }
    }

    protected void OnThumbnailSelected(SVGUIElement element) {
    }

}
