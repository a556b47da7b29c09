/*
 * Introduces the average heart-rate number. InitPage loads the illustration and leaves only the
 * HRNumber graph element visible. LayoutPage sets a 22-point font, the title and four paragraphs,
 * and clears MainText.
 */
using UnityEngine;

/// <summary>
/// Page 'IntroAverageHR' 
/// </summary>
public class PageIntroAverageHR : PageBase {

	/// <summary>
	/// The field is static, so one counter is shared by every instance and by any code that reaches
	/// it through the class name.
	/// </summary>
	public static int renderCount;

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_660618_X");
		graphLayout.ShowAllElements(false);
		graphLayout.ShowElement(GraphLayoutBase.Graph.HRNumber, true);
	}

	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

		titleText = "Your heart beat";
		textBoxText =
			"Your heart rate is how quickly your heart is beating, measured in beats per minute (bpm).\n\n" +

			"An average heart rate at rest is between 50 and 90 bpm.\n\n" +


			"Your heart beats faster when you are stressed, but the true sign of stress is the " +
			"subtle changes in your heart rate from beat to beat.\n\n" +

			"You can see your current average heart rate near the bottom of the screen.";
		MainText = "";
	}


	public override void PassOnGUIPage() {
	}

}
