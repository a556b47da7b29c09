/*
 * Builds the Perform menu page: a container holding one group of thumbnails for a fixed list of
 * game names, each linked in InitPage to the matching entry from the main menu's game list, plus a
 * shared tooltip shown while a thumbnail is hovered. InitPage must run before the other methods,
 * since it fills the entries, creates the thumbnails and finds or creates the tooltip that
 * LayoutPage, PassOnGUIPage and the hover callback use. LayoutPage fits the container to the
 * background rect minus a bottom margin, and selecting a thumbnail does nothing.
 */
using UnityEngine;

public class MMPageZALRIRAPerform : MMPageBase
{
    /// <summary>
    /// Pairs the name to look up with the thumbnail texture path and tooltip text for one slot.
    /// </summary>
    protected struct GameIntryInfo
    {
        public MMPageMainMenu.IGameEntry gameEntry; // reference to a real game entry filled in inbitpage
        public string gameEntryName;
        public string thumbsTexture;
        public string toolTipText;
    }
    /// <summary>
    /// Both entries share one thumbnail texture, and their order here is their order in the
    /// thumbnails array built in InitPage.
    /// </summary>
    protected GameIntryInfo[] gameEntries = new GameIntryInfo[] {
        new GameIntryInfo() {
            gameEntry = null,
            gameEntryName = "DualDriveAuto",
            thumbsTexture = "thumbs/DualDrive",
            toolTipText = ""
        },
         new GameIntryInfo() {
            gameEntry = null,
            gameEntryName = "DualDriveManual",
            thumbsTexture = "thumbs/DualDrive",
            toolTipText = ""
        }
    };
    protected SVGUIGroupContainerView thumbnailContainer = new SVGUIGroupContainerView();
    protected ToolTip toolTip;

    /// <summary>
    /// Height cut from the bottom of the container's frame in LayoutPage.
    /// </summary>
    protected readonly float bottomSapce = 20f;
	public override void InitPage(MainMenuNav.MMPage page)
    {
        Debug.Log("InitPage ZALRIRAResilience");

        // Names are compared with string ==, so the match is exact and case-sensitive. The break
        // lets a global entry fill at most one slot, and if two global entries share a name, the
        // later one overwrites the slot.
        for (int i = 0; i < MMPageMainMenu.GameEntries.Count; ++i)
        {
            MMPageMainMenu.IGameEntry gameEntry = MMPageMainMenu.GameEntries.Get(i);
            for (int j = 0; j < gameEntries.Length; ++j)
            {
                if (gameEntries[j].gameEntryName == gameEntry.TrainingCategoryFilter.TrainingCategoryItem.Name)
                {
                    gameEntries[j].gameEntry = gameEntry;
                    break;
                }
            }
        }

        SVGUIElement[] thumbnails = new SVGUIElement[gameEntries.Length];

        for (int i = 0; i < thumbnails.Length; ++i)
        {
            // An unmatched name only logs an error, and its slot stays null in the array handed to
            // the group.
            if (gameEntries[i].gameEntry != null)
            {
                // The title gets a prefix: a UserFriendlyName of "X" becomes "Play X". Two-person
                // mode is always off.
                thumbnails[i] = new MediaThumbnail(
                    new Game.Parameters<Game.TrainingCategoryItem> {
                        Data = (Game.TrainingCategoryItem)gameEntries[i].gameEntry.TrainingCategoryFilter.TrainingCategoryItem,
                        CalibrationAllowed = gameEntries[i].gameEntry.RequiresFeedbackCalibration,
                        TwoPersonModeSupported = false,
                        FeedbackChannelSet = gameEntries[i].gameEntry.FeedbackChannelSet },
                    "Play " + gameEntries[i].gameEntry.UserFriendlyName, gameEntries[i].thumbsTexture, gameEntries[i].toolTipText);
            }
            else
            {
                Debug.LogError("Game entry: " + gameEntries[i].gameEntryName + " is NULL.");
            }
        }

        SVGUIElementGroup thumbGroup = new SVGUIElementGroup("Select an Environment to Discover", thumbnails);
        thumbnailContainer.AddGroup(thumbGroup);
        thumbnailContainer.InterElementSpacing = new Vector2(10f, 18f);
        thumbnailContainer.ElementHoverCallback = OnThumbnailHover;
        thumbnailContainer.ElementSelectionCallback = OnThumbnailSelected;
        thumbnailContainer.Title = "Perform";
        thumbnailContainer.AllowHorizontalScrolling = false;

        // The tooltip is found by GameObject name, so pages that use this name share one ToolTip,
        // and each InitPage reapplies these settings to it.
        var toolTipObject = GameObject.Find("ToolTip Object");
        if (toolTipObject == null)
        {
            toolTipObject = new GameObject("ToolTip Object");
            toolTipObject.AddComponent<ToolTip>();
        }

        toolTip = toolTipObject.GetComponent<ToolTip>();
        toolTip.FadeInTime = 0.5f;
        toolTip.FadeOutTime = 0.5f;
        toolTip.TimeToWaitBeforeDisplay = 0.3f;
        toolTip.HidesIfHoveringOverTheTrackedArea = false;
        toolTip.FollowsMouseCursor = false;
        toolTip.UseMaxWidthAsFixed = true;
    }

    public override void LayoutPage()
    {
        string rtnString = ""; //Only here for Future reference
        MainMenuLayout.instance.SetLeftBarLabel(rtnString);
        Rect tempMainBackgroundRect = new Rect(mainBackgroundRect);
        // For example, a background rect 600 high gives a container frame 580 high with the same
        // position and width.
        tempMainBackgroundRect.height -= bottomSapce;
        thumbnailContainer.Frame = tempMainBackgroundRect;
    }

    public override void PassOnGUIPage()
    {
        // Re-syncs the tooltip with GUI.enabled on each GUI pass, before the container draws, so a
        // disabled GUI leaves it off.
        toolTip.enabled = GUI.enabled;
        thumbnailContainer.PassOnGUI();
    }

	/// <summary>
	/// A null element means nothing is hovered. The tooltip stays hidden while the IMGUI tooltip
	/// string is empty, so it is only enabled again once that string holds a value.
	/// </summary>
	protected void OnThumbnailHover(SVGUIElement element)
    {
        if (GUI.tooltip == "")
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
            // The tracked area is the part of the thumbnail visible on screen, and the tooltip is
            // no wider than the thumbnail's frame.
            Rect areaToTrack = thumbnailContainer.GetVisibleScreenRect(element);
            toolTip.AreaToTrack = areaToTrack;
            if (!toolTip.FollowsMouseCursor)
            {
                toolTip.MaxWidth = element.Frame.width;
                Rect thumbElRectVisible = thumbnailContainer.GetVisibleRect(element);
                // The vertical offset subtracts the clipped height. With TitleRect.y 160, frame
                // height 200 and visible height 150, the offset is 160 - 50 = 110.
                toolTip.OffsetRelativeToTheTrackedAreaOrigin = new Vector2(
                    0, (element as MediaThumbnail).TitleRect.y - (element.Frame.height - thumbElRectVisible.height));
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
