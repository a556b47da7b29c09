/*
 * Welcomes the user to section one. InitPage loads the image and hides every graph element, and
 * LayoutPage sets a 22-point font, a title, five welcome paragraphs and a continue prompt.
 */
using UnityEngine;

/// <summary>
/// Page 'Level1Start' 
/// </summary>
public class PageLevel1Start : PageBase {

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6481571_X");

		graphLayout.ShowAllElements(false);
	}

	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);


		// ProductName appears twice in the title and three more times in the body, and
		// DetailedProductName once. All are read from the current configuration on each layout
		// pass.
		titleText = "Welcome to " + TeldeTix.Project.Config.Current.ProductName + " Section 1: The " + TeldeTix.Project.Config.Current.ProductName + " Orientation";
		textBoxText = "Welcome to the " + TeldeTix.Project.Config.Current.DetailedProductName + " where you'll have fun " +
						"enhancing your mental agility, building better control over your stress and achieving optimal performance.\n\n" +

						"Many people from all walks of life use " + TeldeTix.Project.Config.Current.ProductName + " to " +
						"learn about the negative effects of stress and gain effective " +
						"control of stress reactions.\n\n" +

						"Once you use the beginner tools to gain basic control over your stress levels, a world of fun games " +
						"and beautiful training environments will be available for your exploration. " +
						"They will all respond to your stress levels and build your performance.\n\n" +

						"The following orientation will teach you about stress, and stress control.\n\n" +

						"Feel free to take breaks as you go along with this orientation sequence.  " +
						"We recommend, however, spending at least 15 minutes at a time with " + TeldeTix.Project.Config.Current.ProductName + ".";
		// MainText carries a prompt here instead of being cleared, as most intro pages do.
		MainText = "Click next to continue";
	}
	
	public override void PassOnGUIPage() {
	}
	
}
