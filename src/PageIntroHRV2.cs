/*
 * Contrasts smooth and uneven heart-rate graphs. InitPage shows only HRV and HRLine and loads the
 * combined illustration, and LayoutPage sets the title and text.
 */
using UnityEngine;

/// <summary>
/// Page 'IntroHRV2' 
/// </summary>
public class PageIntroHRV2 : PageBase {
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
		mainImage = TeldeTix.Resources.Load<Texture>("images/SMOOTH-UNEVEN");
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

		titleText = "Creating positive change";
		// This is a single paragraph with no line breaks. ProductName is inserted from the current
		// configuration.
		textBoxText =
			"Although your heart rate changes may never be as perfectly smooth as shown in the smooth graph, using " + TeldeTix.Project.Config.Current.ProductName + " and following the 8 week program in the User Guide or the Stress Management Training will produce dramatic results in your heart rate graph and in the way you feel. You will increase the amount of time spent in positive states and will have a more balanced nervous system. Balancing your nervous system can help you feel and perform better throughout all of your daily activities.";

		MainText = "";
	}


	public override void PassOnGUIPage() {
	}
}
