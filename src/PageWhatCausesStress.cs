/*
 * Info page that shows an image with a list of common causes of stress, hiding every graph element
 * while it is shown.
 */
using UnityEngine;

public class PageWhatCausesStress : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/dreamstime_xl_5001173");
        graphLayout.ShowAllElements(false);
    }

    public override void LayoutPage()
    {
        // Body text uses a size 22 font from the shared provider; MainText is cleared so no footer
        // text shows.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        titleText = "The causes of stress";

        textBoxText = @"What causes stress? Stress can be caused by many things.

   -  Having too little time to complete tasks

   -  Major life changes, even positive ones

   -  Danger, threat or loss of control

   -  Expecting to fail

   -  Long, boring tasks

   -  Situations similar to prior stressors";

        MainText = "";
    }

    public override void PassOnGUIPage()
    {
    }
}
