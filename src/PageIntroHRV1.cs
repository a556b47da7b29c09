/*
 * Describes uneven heart-rate changes under stress. InitPage shows only HRV and HRLine and loads
 * the illustration, and LayoutPage sets the title and four paragraphs.
 */
using UnityEngine;

/// <summary>
/// Page 'IntroHRV1' 
/// </summary>
public class PageIntroHRV1 : PageBase {
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
		mainImage = TeldeTix.Resources.Load<Texture>("images/UNEVEN");
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

		titleText = "Stress causes uneven changes in your heart rate";
		// ProductName is read from the current project configuration on each layout pass and
		// closes the last paragraph.
		textBoxText =
			"When you are in a state of stress, your breathing is irregular, and your heart rate rises at times even when you are breathing out.\n\n" +

			"Even small amounts of stress are signaled by sharp spikes in a real-time heart rate graph.\n\n" +

			"Most people's heart rate changes look like this all of the time.\n\n" +

			TeldeTix.Project.Config.Current.ProductName + " will teach you how to smooth your heart rate changes and be more at ease in daily life.";

		MainText = "";
	}


	public override void PassOnGUIPage() {
	}
}
