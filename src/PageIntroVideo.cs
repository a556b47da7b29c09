/*
 * Builds a text-only page: InitPage does nothing, and LayoutPage sets a title, one line of text
 * and a prompt in MainText.
 */
using UnityEngine;

/// <summary>
/// Page 'IntroVideo'. 
/// </summary>
public class PageIntroVideo : PageBase {

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
	}

	public override void LayoutPage() {
		titleText = "Stress and Peak Performance";
		textBoxText = "Learn about stress and anticipation here.";
		MainText = "Click next to continue";
	}

	public override void PassOnGUIPage() {
	}

}
