/*
 * Info page defining stress, shown with an image and with all graph elements hidden.
 */
using UnityEngine;

public class PageWhatIsStress : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_1485652_X");
        graphLayout.ShowAllElements(false);
    }

    public override void LayoutPage()
    {
        // Sets the body font to size 22 before the text; the verbatim string keeps its blank lines
        // as paragraph breaks, and MainText is cleared.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        titleText = "What is stress?";

        textBoxText = @"Before we go further, let's talk about what stress is.

Stress is your body's reaction to a difficult situation. It is the natural response to any situation you worry you might not be able to handle well.

Stress can result from any situation or thought that makes you feel scared, anxious, angry, or frustrated.";
        MainText = "";
    }

    public override void PassOnGUIPage()
    {
    }
}
