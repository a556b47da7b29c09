/*
 * Shows a static page on the mental effects of stress. InitPage loads the page image and calls
 * ShowAllElements(false) on the graph layout. LayoutPage sets the font, the title and the text
 * box.
 */
using UnityEngine;


public class PageEffectsOfStressMind : PageBase
{
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
	{
		mainImage = TeldeTix.Resources.Load<Texture>("images/dreamstime_xl_2684636");
		graphLayout.ShowAllElements(false);
	}

	public override void LayoutPage()
	{
		// The font is set again on every layout call, at size 22.
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		titleText = "The mind under stress";
		textBoxText = "What happens to your mind when you are stressed?\n\n";
		textBoxText += "The areas of your brain involving complex thought shut down, and your more primitive brainstem becomes increasingly active. This leads to:\n\n";
		textBoxText += "   -  Poor planning and decision making\n";
		textBoxText += "   -  Reduced attention and comprehension\n";
		textBoxText += "   -  Difficulty remembering information\n";
		textBoxText += "   -  Difficulty performing demanding mental tasks";
		MainText = string.Empty;
	}

    /// <summary>
    /// This override adds no GUI drawing of its own.
    /// </summary>
    public override void PassOnGUIPage()
    {
        
    }

}
