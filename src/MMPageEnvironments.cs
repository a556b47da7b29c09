/*
 * Builds the Environments page of the main menu, with one thumbnail for each non-separator item in
 * the client's "Environments" training category. InitPage must run first: it fills the thumbnail
 * container and creates the tooltip object that PassOnGUIPage and OnThumbnailHover use. LayoutPage
 * sizes the container to the page's content rect. On each GUI pass the container draws and reports
 * hovers, and the hover handler moves the tooltip onto the hovered thumbnail.
 */
using DeviceManager = TeldeTix.Biofeedback.Extensions.DeviceManagerExtensions;
using UnityEngine;

public class MMPageEnvironments : MMPageBase {
    /// <summary>
    /// Texture paths in category order, one per non-separator item. Items past the end reuse the
    /// last entry.
    /// </summary>
    private static readonly string[] thumbsTextures = new string[] {
              "thumbs/breath_spirals",
              "thumbs/shape_shifter",
              "thumbs/StreamingWater",
              "thumbs/FloralPattern",
              "thumbs/RowboatSunset",
              "thumbs/RedPlasma",
              "thumbs/DNAMetal",
              "thumbs/CloudsVideo",
              "thumbs/TropicalOcean",

              "thumbs/audio",
              "thumbs/audio",
              "thumbs/audio",
              "thumbs/audio",
              "thumbs/audio"
    };

    /// <summary>
    /// Tooltip bodies, matched by position to the same item order as thumbsTextures. Items past the
    /// end get an empty tooltip.
    /// </summary>
    private static readonly string[] toolTipText = new string[] {
             "The particles move up as you breathe in and your heart rate increases, and move down as you exhale and your heart rate slows. High coherence will expand the disc you see into spiraling waves.",
             "Increase coherence to brighten the shape. Maintain coherence to see the shape shift into a new form.",
             "Increase coherence to make the stream appear. Exhale, lowering your heart rate, to bring a rich blue color to the stream. Breathe regularly and watch the colors change with your breathing.",
             "Keep an artistic vine growing and moving through colorful textures and spaces - all you need to do is breathe easily (use the pacer if you'd like) to increase coherence, moving the slider at the bottom right through the blue and toward the green.",
             "Bring in the tide with your mind! The ocean waves will roll in and lap the shore as you increase coherence and move the slider at the bottom right of the screen through the blue and toward the green region.",
             "Make undulating red plasma appear by maintaining coherence. Slow the plasma by dropping your heart rate.",
             "Increase coherence to make the waves turn blue in color.",
             "Increase coherence to make the clouds move.",
             "Increase coherence to make the wind blow and to hear the waves.",

             "Close your eyes and relax into your chair. Increase coherence to increase the volume.",
             "Close your eyes and relax into your chair. Increase coherence to increase the volume.",
             "Close your eyes and relax into your chair. Increase coherence to increase the volume.",
             "Close your eyes and relax into your chair. Increase coherence to increase the volume.",
             "Increase coherence to slow the clicks. Fast clicks are a warning sign! Leave this running in the background while you listen to some music or watch a movie. Keep the clicks slow. If the clicks speed up remember to relax.",
    };

    /// <summary>
    /// Created in InitPage. It is null until then, so PassOnGUIPage and hover must not run before
    /// InitPage.
    /// </summary>
    protected ToolTip toolTip;
    protected SVGUIGroupContainerView thumbnailContainer = new SVGUIGroupContainerView();

    public override void InitPage(MainMenuNav.MMPage page) {
        Debug.Log("InitPage MainMenu");

        TeldeTix.ITrainingCategory cat = SVClient.instance.FindCategory("Environments");

        // Sized to the count of non-separator items, so each non-separator item fills exactly one
        // slot.
        SVGUIElement[] allThumbs = new SVGUIElement[cat.ItemCount - cat.SeparatorItemCount];
        // Counts only non-separator items. It is both the write position in allThumbs and the
        // lookup index into both tables.
        int vrThumbnailIndex = 0;
        for(int i = 0; i < cat.ItemCount; ++i) {
            TeldeTix.ITrainingCategoryItem curItem = cat.GetItemAt(i);
            if(curItem == cat.SeparatorItem) {
                continue;
            }

            int thumbIndex = vrThumbnailIndex;
            // Example: with 14 textures, the 16th item (index 15) is clamped to 13 and gets the
            // last entry.
            if (thumbIndex >= thumbsTextures.Length) thumbIndex = thumbsTextures.Length - 1; // for audio thumbs

            string thumbTooltip = "";
            // The tooltip lookup is bounds-checked separately, so an item beyond the table still
            // gets a thumbnail, with an empty tooltip.
            if(vrThumbnailIndex < toolTipText.Length) thumbTooltip =  toolTipText[vrThumbnailIndex];
            allThumbs[vrThumbnailIndex++] = new MediaThumbnail(new Game.Parameters<Game.TrainingCategoryItem>() { Data = (Game.TrainingCategoryItem)curItem, CalibrationAllowed = true }, curItem.UserFriendlyName, thumbsTextures[thumbIndex], thumbTooltip);
    }

        // All thumbnails go into a single untitled group.
        thumbnailContainer.AddGroup(new SVGUIElementGroup("", allThumbs));
        thumbnailContainer.InterElementSpacing = new Vector2(10f, 18f);
        thumbnailContainer.ElementHoverCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailHover);
        thumbnailContainer.ElementSelectionCallback = new SVGUIGroupContainerView.ElementStateDelegate(OnThumbnailSelected);
        thumbnailContainer.Title = "Environments. Select an Effect or Video Clip";
        thumbnailContainer.AllowHorizontalScrolling = false;

        // Each InitPage call creates a new scene object to host the tooltip component.
        GameObject TooltipObj = new GameObject("ToolTip Object");
        TooltipObj.AddComponent<ToolTip>();
        toolTip = TooltipObj.GetComponent<ToolTip>();
        toolTip.FadeInTime = 0.5f;
        toolTip.FadeOutTime = 0.5f;
        toolTip.TimeToWaitBeforeDisplay = 0.3f;
        toolTip.HidesIfHoveringOverTheTrackedArea = false;
        // With FollowsMouseCursor off, OnThumbnailHover places the tooltip by an offset from the
        // thumbnail. Together with UseMaxWidthAsFixed, the tooltip takes the thumbnail's width.
        toolTip.FollowsMouseCursor = false;
        toolTip.UseMaxWidthAsFixed = true;
    }

    public override void LayoutPage() {
        string mainLabel = "Choose an effect or video clip from the the thumbnails to the right.\n\nScroll down for more effects and clips.";

        MainMenuLayout.instance.SetLeftBarLabel(mainLabel);

        // mainContentRect comes from the base page, so layout must run before the container's rect
        // is meaningful.
        thumbnailContainer.Frame = mainContentRect;
    }

    public override void PassOnGUIPage() {
        // Mirrors the current GUI enabled state on every pass. The hover callback during PassOnGUI
        // can then switch it back on.
        toolTip.enabled = GUI.enabled;
        thumbnailContainer.PassOnGUI();
    }

    /// <summary>
    /// Called by the container with the hovered element, or with null when nothing is hovered,
    /// which hides the tooltip.
    /// </summary>
    protected void OnThumbnailHover(SVGUIElement element) {
        if(element != null) {
            if(!toolTip.enabled) toolTip.enabled = true;

            // Screen-space rect of the visible part, so the tooltip tracks only what is on screen.
            Rect newFrame = thumbnailContainer.GetVisibleScreenRect(element);
            toolTip.AreaToTrack = newFrame;
            if(toolTip.FollowsMouseCursor == false) {
                toolTip.MaxWidth = element.Frame.width;
                Rect trackedRect = thumbnailContainer.GetVisibleRect(element);
                // Frame.height minus the visible height is the part scrolled out of view.
                // Subtracting it keeps the offset on the title. Example: height 200, visible 150,
                // title y 160 gives an offset of 110.
                toolTip.OffsetRelativeToTheTrackedAreaOrigin = new Vector2(0f, ((element as MediaThumbnail).TitleRect.y) - (element.Frame.height - trackedRect.height));
            }
            // Uses Unity's IMGUI tooltip string for the hovered control, as set during the current
            // GUI pass.
            toolTip.Text = GUI.tooltip;
        } else {
            if(toolTip.enabled) toolTip.enabled = false;
        }
    }

    protected void OnThumbnailSelected(SVGUIElement element) {
    }

}
