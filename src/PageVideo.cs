/*
 * Draws a loaded texture in the upper part of the content area, with a short prompt below it.
 */
using UnityEngine;

public class PageVideo : PageBase
{
    private Texture mov;
    private Rect movRect;

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mov = TeldeTix.Resources.Load<Texture>("gui/black");
    }

    public override void LayoutPage()
    {
        // The texture area is 90 percent of the content width and 60 percent of its height,
        // centred at the top and offset down by textMargin.
        movRect = Calc.SizeRectInRect(
            mainContentRect,
            0.9f,
            0.6f,
            Calc.Align.TopCenter,
            new Vector2(0.0f, textMargin));

        mainTextRect = Calc.RectToGUI(Calc.ShrinkRect(Calc.ShrinkRectToFitBelow(mainContentRect, movRect), textMargin));
        // Converted to GUI coordinates only after the text rect has been fitted below it, because
        // that fit uses the unconverted rect.
        movRect = Calc.RectToGUI(movRect);

        textBoxText = "Smooth your heart rate changes to open the flower.";
        MainText = "Click next to continue";
    }

    public override void PassOnGUIPage() {
        GUI.DrawTexture(movRect, mov);
    }

}
