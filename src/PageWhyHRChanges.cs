/*
 * Explains how breathing moves the heart rate line, with an image and the live heart rate line as
 * the only visible graph element.
 */
using UnityEngine;

public class PageWhyHRChanges : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/iStock_000002311855Medium");

        // All elements are hidden before the line is shown again; reversing these two calls would
        // hide the line as well.
        graphLayout.ShowAllElements(false);
        graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, true);
    }

    public override void LayoutPage()
    {

        // Font size 22 is set on every layout pass, before the title and text are assigned.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        titleText = "Breathing affects heart rate changes";

        textBoxText = @"Your heart rate changes from exercise, stress and even breathing.

Try taking a breath in, then see if you can make the line lower a bit by exhaling slowly.

Your heart rate line will naturally start to rise back up again in a few seconds, which is a good time to breathe in.

Your heart only beats about once per second so there will be around a one second delay from when your breathing changes to when the line responds.";

        MainText = "";
    }

    public override void PassOnGUIPage()
    {
    }
}
