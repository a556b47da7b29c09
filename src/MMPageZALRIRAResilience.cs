/*
 * Builds the Resilience menu page: a scrolling-style container with one group of three thumbnails,
 * each tied in InitPage to the main-menu game entry of the same name, and a shared tooltip that
 * shows the hovered thumbnail's long description. InitPage must be called before LayoutPage,
 * PassOnGUIPage or the hover callback, because they use the thumbnails and the tooltip it sets up.
 * Titles come from each entry's friendly name with a " (mini)" suffix removed. LayoutPage fits the
 * container to the background rect minus a bottom margin, and selection has no effect.
 */
using System;
using UnityEngine;

public class MMPageZALRIRAResilience : MMPageBase
{
    /// <summary>
    /// Ties a name that is looked up in the global list to a thumbnail texture path and the
    /// description passed to the thumbnail as tooltip text.
    /// </summary>
    protected struct GameIntryInfo
    {
        public MMPageMainMenu.IGameEntry gameEntry; // reference to a real game entry filled in inbitpage
        public string gameEntryName;
        public string thumbsTexture;
        public string toolTipText;
    }
    /// <summary>
    /// Three slots, each with its own texture and a long description as its tooltip text. Their
    /// order is their order in the thumbnails array.
    /// </summary>
    protected GameIntryInfo[] gameEntries = new GameIntryInfo[] {
        new GameIntryInfo() {
            gameEntry = null,
            gameEntryName = "NightFlight",
            thumbsTexture = "thumbs/NightFlight",
            toolTipText = "The Night Flight exercise is designed to help you in situations where you are having a hard time seeing the big picture and finding the light in times of hardship. This discovery experience places you in a jet, flying through the stars and harnessing their power to propel you through any area of darkness. As you fly through spacious regions and darker pockets, your job is to pilot your vessel safely. To do this, peace of mind is engaged through your conscious breath, and the music changes, reflecting your performance. The environment will also change to reflect how challenged you are with breathing into your diaphragm to extend the inhale and exhale. As you breathe through each of your obstacles at a 6-second pattern, you will have more positively focused time, and less time spent off course.  Flying into the Pocket Dimensions and breathing fast will increase the threat level, and take you off course. But, with practice, balanced, diaphragmatic breathing, you will proceed through each journey with more and more success. ",
        },
         new GameIntryInfo() {
            gameEntry = null,
            gameEntryName = "DreamHouse",
            thumbsTexture = "thumbs/DreamHouse",
            toolTipText = "The Dream House exercise is designed to help you when you are in situations where you are too defeated by challenging feelings to give yourself a gentle talking to. In this discovery experience, your past doesn't have to impact your future, and this is portrayed through the creation of your home. The walls, the dazzling backyard, warm candlelit interior and taste in decorations are selected by the people often telling you, `not to bother, you're never going to be good enough.` These same people are welcome to weigh in on your new world, or can stick to your pre-selected traditional theme. As one enters the virtual reality house and begins interacting with your ghosts and the psyche within,  your heart sinks or flutters, depending on your current state of mind. Your task is to move through this house, meeting people from your past and present, learning how to respond through experience, and reflection. Your teachers and lovers, ghosts and heroes hold court on the dance floor, they sit with you at dinner, and engage with your dialogue within a game that unfolds in non-traditional narrative context.   Your body and mind are conditioned through breath and thought, to see you through difficult times. Stay the course with your breathing and understand that the only other that really needs to understand your difficulties is you. But in the end, you will find that you really are such a Sweetheart!",
        },
        new GameIntryInfo() {
            gameEntry = null,
            gameEntryName = "FourSeasons",
            thumbsTexture = "thumbs/FourSeasons",
            toolTipText = "The Four Seasons module is intended to be used during times that you feel your emotions are overboard and a challenge to manage. You will be placed in the magical broken sun, in space.  From there you will have the opportunity to travel to other areas in the solar to experience each of the four seasons. Winter is the time of colder weather for many, and your symbiotic breath tactic is to breath in at a 6 second pattern, as though you are breathing into your diaphragm. It helps to keep a hand on your stomach while practicing. When you are ready to begin breaking down the inhale, it should take you about 4 seconds, and spread evenly into your upper chest, rib cage, and finally fill the bottom of your lungs, can still be breathing into your ribcage in about 2 seconds.  Spring is the time of renewal and lightness. You are exhaling in 1 second time periods for each of your 6 second inhales.  Summer is the time for celebrating, and is representative of  casting out fear and anyone that is judging you. Good is cast upon all that is seen, as the rainbow beams of this season craft a safe passage for you.  Autumn time is where you bring yourself back into a sense of clarity and experience gratitude for your journey. Enjoy the crimson and chocolate leaves that are falling, and begin the focus training that we offer in the resources. Artwork and music by Jordan Vale, and broken through learning with Northfield Wellness outreach.  Enjoy the ride!",
        }
    };
    /// <summary>
    /// Holds the single thumbnail group. The hover and selection callbacks are attached to it in
    /// InitPage.
    /// </summary>
    protected SVGUIGroupContainerView thumbnailContainer = new SVGUIGroupContainerView();
    /// <summary>
    /// Set in InitPage and read by PassOnGUIPage and OnThumbnailHover, so those calls need InitPage
    /// to have run.
    /// </summary>
    protected ToolTip toolTip;

    /// <summary>
    /// Height removed from the bottom of the container's frame by LayoutPage.
    /// </summary>
    protected readonly float bottomSapce = 20f;
	public override void InitPage(MainMenuNav.MMPage page)
    {
        Debug.Log("InitPage ZALRIRAResilience");

        // Every global entry is checked against each slot by exact, case-sensitive name. The break
        // stops at the first matching slot, and a later global entry with the same name overwrites
        // an earlier one.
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
            // A slot with no match only logs an error, and its element stays null in the array
            // given to the group.
            if (gameEntries[i].gameEntry != null)
            {
                // Replace removes every " (mini)" in the name, so "X (mini)" becomes "X", and
                // names without it pass through unchanged.
                string title = gameEntries[i].gameEntry.UserFriendlyName.Replace(" (mini)", string.Empty);
                // Calibration and feedback channels come from the matched entry, and two-person
                // mode is always off.
                thumbnails[i] = new MediaThumbnail(
                    new Game.Parameters<Game.TrainingCategoryItem> {
                        Data = (Game.TrainingCategoryItem)gameEntries[i].gameEntry.TrainingCategoryFilter.TrainingCategoryItem,
                        CalibrationAllowed = gameEntries[i].gameEntry.RequiresFeedbackCalibration,
                        TwoPersonModeSupported = false,
                        FeedbackChannelSet = gameEntries[i].gameEntry.FeedbackChannelSet },
                        title, gameEntries[i].thumbsTexture, gameEntries[i].toolTipText);
            }
            else
            {
                Debug.LogError("Game entry: " + gameEntries[i].gameEntryName + " is NULL.");
            }
        }

        // The group heading is shared by all thumbnails. The container title and the 10 by 18
        // spacing apply to the whole page.
        SVGUIElementGroup thumbGroup = new SVGUIElementGroup("Select an Environment to Discover", thumbnails);
        thumbnailContainer.AddGroup(thumbGroup);
        thumbnailContainer.InterElementSpacing = new Vector2(10f, 18f);
        thumbnailContainer.ElementHoverCallback = OnThumbnailHover;
        thumbnailContainer.ElementSelectionCallback = OnThumbnailSelected;
        thumbnailContainer.Title = "Resilience";
        // Horizontal scrolling is turned off, so the thumbnails are laid out within the frame
        // width.
        thumbnailContainer.AllowHorizontalScrolling = false;

        // Looking the object up by name lets pages that use this name share one ToolTip. The
        // settings below are reapplied to it on each InitPage, replacing whatever an earlier init
        // set.
        var toolTipObject = GameObject.Find("ToolTip Object");
        if (toolTipObject == null)
        {
            toolTipObject = new GameObject("ToolTip Object");
            toolTipObject.AddComponent<ToolTip>();
        }

        // Fades take half a second each, and the tooltip waits 0.3 seconds before appearing. With
        // UseMaxWidthAsFixed, the width set in the hover callback is used as-is.
        toolTip = toolTipObject.GetComponent<ToolTip>();
        toolTip.FadeInTime = 0.5f;
        toolTip.FadeOutTime = 0.5f;
        toolTip.TimeToWaitBeforeDisplay = 0.3f;
        toolTip.HidesIfHoveringOverTheTrackedArea = false;
        // Because this is false, the hover callback's thumbnail-relative placement branch runs
        // unless something else turns it back on.
        toolTip.FollowsMouseCursor = false;
        toolTip.UseMaxWidthAsFixed = true;
    }

    public override void LayoutPage()
    {
        string rtnString = ""; //Only here for Future reference
        MainMenuLayout.instance.SetLeftBarLabel(rtnString);
        // For example, a background rect 600 high gives a container frame 580 high with the same
        // position and width.
        Rect tempMainBackgroundRect = new Rect(mainBackgroundRect);
        tempMainBackgroundRect.height -= bottomSapce;
        thumbnailContainer.Frame = tempMainBackgroundRect;
    }

    public override void PassOnGUIPage()
    {
        // Runs every GUI pass before the container draws, so the tooltip is always off while
        // GUI.enabled is false.
        toolTip.enabled = GUI.enabled;
        thumbnailContainer.PassOnGUI();
    }

    /// <summary>
    /// A null element means nothing is hovered. The tooltip stays hidden while the IMGUI tooltip
    /// string is empty, so it is only enabled again once that string holds a value.
    /// </summary>
    protected void OnThumbnailHover(SVGUIElement element)
    {
        // The empty check comes before the element check, so an empty IMGUI tooltip string always
        // hides the tooltip, even over a thumbnail.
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
            // The tracked area is the thumbnail's currently visible on-screen rect, which keeps
            // the tooltip tied to what the user can see when part of it is scrolled away.
            Rect areaToTrack = thumbnailContainer.GetVisibleScreenRect(element);
            toolTip.AreaToTrack = areaToTrack;
            if (!toolTip.FollowsMouseCursor)
            {
                // The width is capped at the thumbnail's frame width. The offset is the title's y
                // minus the clipped height: TitleRect.y 160, frame height 200 and visible height
                // 150 give 110.
                toolTip.MaxWidth = element.Frame.width;
                Rect thumbElRectVisible = thumbnailContainer.GetVisibleRect(element);
                toolTip.OffsetRelativeToTheTrackedAreaOrigin = new Vector2(
                    0, (element as MediaThumbnail).TitleRect.y - (element.Frame.height - thumbElRectVisible.height));
            }
            // The text is taken from GUI.tooltip rather than the slot's toolTipText.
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
