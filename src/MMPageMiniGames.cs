/*
 * Builds the mini-games page as a grid of thumbnails. It fills the grid from the "MiniGames"
 * training category. InitPage pairs each non-separator item, in order, with a fixed thumbnail
 * texture path and tooltip text, and creates a ToolTip component. The page's GUI pass keeps the
 * tooltip in step with GUI.enabled, then draws the grid. The grid's hover callback moves the
 * tooltip over the hovered thumbnail.
 */
using System;
using System.Diagnostics;
using TeldeTix;
using UnityEngine;

public class MMPageMiniGames : MMPageBase
{
    public override void InitPage(MainMenuNav.MMPage page) {
        UnityEngine.Debug.Log("InitPage MainMenu");
        ITrainingCategory category = SVClient.instance.FindCategory("MiniGames");
        UnityEngine.Debug.Log((category.ItemCount - category.SeparatorItemCount));
        // The array holds one slot per non-separator item. For example, 8 items with 2 separators
        // gives 6 slots.
        SVGUIElement[] elements = new SVGUIElement[category.ItemCount - category.SeparatorItemCount];
        // i walks every category item and j counts only the items that are kept. The loop stops
        // once j reaches the array length or the number of thumbnail paths, whichever comes first.
        for(int i = 0, j = 0; i < category.ItemCount && j < elements.Length && j < thumbsTextures.Length; ++i) {
            var item = category.GetItemAt(i);
            // Separators are found by comparing against the category's single SeparatorItem and
            // are left out of the grid.
            if(item != category.SeparatorItem) {
                // The j-th kept item gets thumbsTextures[j] and toolTipText[j], so the order of
                // those arrays must match the category's item order. The item is wrapped as
                // runnable parameters with calibration allowed.
                elements[j] = new MediaThumbnail(
                    (Game.Parameters<Game.IRunnable>)new Game.Parameters<Game.TrainingCategoryItem> {
                        Data = (Game.TrainingCategoryItem)item,
                        CalibrationAllowed = true
                    },
                    item.UserFriendlyName,
                    thumbsTextures[j],
                    toolTipText[j]);
                ++j;
            }
        }
        // All thumbnails go into one group with an empty title.
        this.thumbnailContainer.AddGroup(new SVGUIElementGroup("", elements));
        this.thumbnailContainer.InterElementSpacing = new Vector2(10.0f, 18.0f);
        this.thumbnailContainer.ElementHoverCallback = OnThumbnailHover;
        this.thumbnailContainer.ElementSelectionCallback = OnThumbnailSelected;
        this.thumbnailContainer.Title = "Mini Games. Select an Effect or Video Clip";
        this.thumbnailContainer.AllowHorizontalScrolling = false;

        #region toolTip

        // The tooltip is a component on its own new GameObject. The hover callback sets its
        // position, width and text later.
        GameObject go = new GameObject("ToolTip Object");
        go.AddComponent<ToolTip>();
        toolTip = go.GetComponent<ToolTip>();
        toolTip.FadeInTime = 0.5f;
        toolTip.FadeOutTime = 0.5f;
        toolTip.TimeToWaitBeforeDisplay = 0.3f;
        toolTip.HidesIfHoveringOverTheTrackedArea = false;
        // With cursor following off, OnThumbnailHover places the tooltip relative to the tracked
        // thumbnail area instead.
        toolTip.FollowsMouseCursor = false;
        toolTip.UseMaxWidthAsFixed = true;

        #endregion
    }

    public override void LayoutPage() {
        string leftBarLabel = "Choose an effect or video clip from the the thumbnails to the right.\n\nScroll down for more effects and clips.";

        MainMenuLayout.instance.SetLeftBarLabel(leftBarLabel);
        // mainContentRect comes from the base page; the grid fills that area.
        thumbnailContainer.Frame = mainContentRect;
    }

    public override void PassOnGUIPage() {
        // The tooltip is turned off whenever GUI input is off, for example while a modal dialog is
        // showing, then the grid is drawn.
        toolTip.enabled = GUI.enabled;
        thumbnailContainer.PassOnGUI();
    }

    protected void OnThumbnailHover(SVGUIElement element) {
        // A null element means nothing is hovered, so the tooltip is hidden.
        if(element != null) {
            if(!toolTip.enabled) {
                toolTip.enabled = true;
            }
            // Tracks only the part of the thumbnail that is on screen, so a thumbnail scrolled
            // partly out of view still gets a tooltip over its visible area.
            Rect visibleScreenRect = thumbnailContainer.GetVisibleScreenRect(element);
            toolTip.AreaToTrack = visibleScreenRect;
            if(!toolTip.FollowsMouseCursor) {
                toolTip.MaxWidth = element.Frame.width;
                Rect visibleRect = thumbnailContainer.GetVisibleRect(element);
                // Lines the tooltip up with the thumbnail's title, allowing for any part cut off
                // at the top. For example, a frame height of 200, a visible height of 150 and a
                // TitleRect.y of 120 give a y offset of 120 - 50 = 70.
                toolTip.OffsetRelativeToTheTrackedAreaOrigin
                    = new Vector2(0,
                                  (element as MediaThumbnail).TitleRect.y - (element.Frame.height - visibleRect.height));
            }
            // Shows the tooltip string Unity's GUI set during this OnGUI pass.
            toolTip.Text = GUI.tooltip;
        }
        else {
            if(toolTip.enabled) {
                toolTip.enabled = false;
            }
        }
    }
    protected void OnThumbnailSelected(SVGUIElement element) {
    }

    protected SVGUIGroupContainerView thumbnailContainer = new SVGUIGroupContainerView();
        
    protected ToolTip toolTip;

    /// <summary>
    /// Resource paths for the thumbnails, in the same order as the category's non-separator items.
    /// </summary>
    private static readonly string[] thumbsTextures
        = new string[] {"thumbs/HyacinthFlower",
                       "thumbs/Sunrise",
                       "thumbs/CityAtNight",
                       "thumbs/HomeBuilding",
                       "thumbs/TreeSeasons",
                       "thumbs/SpaceShuttle"};

    /// <summary>
    /// Tooltip text for each thumbnail. Each entry matches the texture at the same index.
    /// </summary>
    private static readonly string[] toolTipText
        = new string[] {"Increase coherence to make a gorgeous hyacinth bloom and wow you with its showy ultramarine flowers. Once your hyacinth has bloomed, the game will repeat from the beginning, and you will see an increased Play Count at the top right of the screen every time you play it through.",
                       "Increase coherence - use the breath pacer if you wish - to power the sunrise, raising the sun from the horizon into the sky. When you're successful, the game will repeat from the beginning and you will see an increased Play Count at the top right every time you play this game through.",
                       "Increase coherence to enjoy navigating through a twinkling and busy cityscape. Once you have completed the tour, the game will repeat from the beginning, and you will see an increased Play Count at the top right of the screen every time you play it through.",
                       "Use your breath to increase coherence and build a dream house from the ground up. Begin from scratch in the morning, and by maintaining coherence, you'll be able to park in your own garage at nightfall. Once you have built your house, the game will repeat from the beginning, and you will see an increased Play Count at the top right of the screen every time you play it through and park your car.",
                       "It's spring! To move through the year, increase coherence using breathing and other techniques. You'll enjoying spring showers, lush summer foliage, fall thunderstorms and the bare beauty of winter - if you relax enough! Once you have moved through all the seasons, the game will repeat from the beginning, and you will see an increased Play Count at the top right of the screen for every \"year\" you experience.",
                       "Use your breath to complete your alien mission by maintaining coherence: The higher your coherence, the more quickly you'll find your way to the docking station in the mothership. Once your shuttle has docked successfully, the game will repeat from the beginning, and you will see an increased Play Count at the top right of the screen every time you play it through."};
}
