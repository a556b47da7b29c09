/*
 * Opens the breathing exercise. InitPage loads the image and shows only HRV and HRLine, and
 * LayoutPage sets the title and three paragraphs of guidance.
 */
using UnityEngine;

/// <summary>
/// Page 'IntroRelax' 
/// </summary>
public class PageIntroRelax : PageBase {
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		// This page uses the same image path as the grounding and letting-go pages.
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

		titleText = "Breathing techniques begin with effortlessness";
		textBoxText =
			"Let's take a minute to see if you can smooth your heart rate.\n\n" +

			"Get comfortable. Lean back into your chair. Allow your shoulders to " +
			"drop down and relax.\n\n" +

			"Start to pay attention to your breathing while thinking of an unusually " +
			"relaxing and restful experience you have had or would like to have: like " +
			"watching a sunset, listening to music, or being deeply " +
			"appreciated.";

		MainText = "";
	}


	public override void PassOnGUIPage() {
	}
}
