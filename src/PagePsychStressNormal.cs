/*
 * Shows a fixed title, one line about stress as a normal part of life and a next prompt; init and
 * GUI hooks are empty.
 */
using UnityEngine;
using TeldeTix;

public class PagePsychStressNormal : PageBase {
	
	// Use this for initialization
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
	}
	
	public override void LayoutPage() {
		titleText = "Stress and Peak Performance";
		textBoxText = "Learn about how stress is a normal part of life here.";
		MainText = "Click next to continue";
	}
	
	public override void PassOnGUIPage() {
	}
}
