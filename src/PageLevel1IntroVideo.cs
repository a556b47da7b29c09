/*
 * Configures the section-one intro video. The constructor picks the DefaultIntro playlist item and
 * a mainImageMarginYPercent of 0.025. InitPage hides every graph element after the base setup, and
 * LayoutPage sets the title before calling the base.
 */
using UnityEngine;

/// <summary>
/// Page 'Level 1 Intro Video'.
/// </summary>
public class PageLevel1IntroVideo : VideoPageBase {

	public PageLevel1IntroVideo()
	{
		this.playListItem = CoachVideoPlaylist.Item.DefaultIntro;
		this.mainImageMarginYPercent = 0.025f;
	}

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		base.InitPage(graphLayout, initBy);
		graphLayout.ShowAllElements(false);
	}

	public override void LayoutPage() {
		titleText = "Welcome to " + TeldeTix.Project.Config.Current.ProductName + " Section 1: The " + TeldeTix.Project.Config.Current.ProductName + " Orientation";
		// The title is assigned before base.LayoutPage runs, so the base already sees it.
		base.LayoutPage();
	}

}
