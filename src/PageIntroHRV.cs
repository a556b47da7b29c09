/*
 * Explains heart-rate smoothness. InitPage shows only the HRV and HRLine graph elements and loads
 * the illustration, and LayoutPage sets the title and four paragraphs.
 */
using UnityEngine;

/// <summary>
/// Page 'IntroHRV' 
/// </summary>
public class PageIntroHRV : PageBase {
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRV, true);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
		mainImage = TeldeTix.Resources.Load<Texture>("images/SMOOTH");
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

		titleText = "Smooth heart rate changes are healthy";
		// The slider's name is read from the project configuration's SmoothnessWording on every
		// layout pass, so the text follows the current configuration.
		textBoxText =
			"Each time you breathe out, your heart rate lowers. It rises again when you breathe in.\n\n" +

			"Your heart rate rises and falls more smoothly with slow and steady breathing.\n\n" +

			"The " + TeldeTix.Project.Config.Current.SmoothnessWording + " slider in the bottom right of the screen shows how smooth your current heart rate " +
			"changes are.\n\n" +

			"Smooth heart changes are healthy, allow for optimal mental function, and are " +
			"associated with positive emotions such as appreciation or love.";

		MainText = "";
	}


	public override void PassOnGUIPage() {
	}
}
