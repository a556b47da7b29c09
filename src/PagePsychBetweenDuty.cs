/*
 * Shows a fixed title, one line about staying relaxed while stationed at base and a next prompt;
 * init and GUI hooks are empty.
 */
using UnityEngine;
using TeldeTix;

public class PagePsychBetweenDuty : PageBase {
	 
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
	}
	
	public override void LayoutPage() {
		titleText = "Stress and Peak Performance";
		textBoxText = "Learn about staying relaxed when stationed at the base here.";
		MainText = "Click next to continue";
	}
	
	public override void PassOnGUIPage() {
	}
}
