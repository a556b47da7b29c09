/*
 * Shows a static page on the physical effects of stress. InitPage loads the page image and calls
 * ShowAllElements(false) on the graph layout. LayoutPage sets the font, the title and a bulleted
 * text box.
 */
using UnityEngine;


public class PageEffectsOfStressBody : PageBase
{

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
	{
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_2279930_X");
		graphLayout.ShowAllElements(false);
	}

	public override void LayoutPage()
	{
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		titleText = "The effects of stress";
		textBoxText = "What happens to your body when you are stressed?\n\n";
		textBoxText += "   -  Faster heart beat\n";
		textBoxText += "   -  Rise in blood pressure\n";
		textBoxText += "   -  Sweating\n";
		textBoxText += "   -  Faster breathing\n\n";
		textBoxText += "Repeated stress, called chronic stress, reduces immunity and makes you more vulnerable to disease.\n\n";
		textBoxText += "The Center for Disease Control and Prevention cites stress as a causal factor in up to 90% of illness and disease.";
		// MainText is emptied so no earlier value stays in it.
		MainText = string.Empty;
	}
	
    /// <summary>
    /// This override adds no GUI drawing of its own.
    /// </summary>
    public override void PassOnGUIPage()
    {
        
    }

}
