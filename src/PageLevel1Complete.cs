/*
 * Closes the first section. InitPage hides every graph element, and LayoutPage sets the title and
 * a congratulation text that inserts ProductName three times.
 */
using UnityEngine;

/// <summary>
/// Page 'Level1Complete' 
/// </summary>
public class PageLevel1Complete : PageBase {

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		graphLayout.ShowAllElements(false);
	}


	public override void LayoutPage() {
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);



		titleText = "You have completed the first Coach section on stress";
		// The 100-point award appears only in this text; no points are added anywhere in this
		// class.
		textBoxText = "Great job!\n\n" +

						"You have learned what stress is and how it naturally affects the mind and body.\n\n" +

						"You've also explored the common causes of stress and thought about your natural reactions.\n\n" +

						"Just learning about the causes of stress in your life can help you avoid or adapt to them. For " +
						"this reason you have been awarded 100 stress control points.\n\n" +

						"As you continue to train with " + TeldeTix.Project.Config.Current.ProductName + " you will receive points for training while in a relaxed state. " +
						"As you accumulate points your stress control level will increase, both in the " + TeldeTix.Project.Config.Current.ProductName + " scoring system and in your daily life when not using " + TeldeTix.Project.Config.Current.ProductName + ".";


		MainText = "";
	}


	public override void PassOnGUIPage() {
	}
	
}
