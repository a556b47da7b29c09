/*
 * Lazily creates one Caret variant using the stop texture, with its active version in both Over
 * slots, sized at 0.04 of the standard height.
 */
using UnityEngine;

public class StopCaret : Caret
{
    // static instance support
    private static StopCaret _instance;

    private StopCaret()
    {
        caretPercentY = 0.04f;
        caret = TeldeTix.Resources.Load<Texture2D>("gui/stop_btn");
        caretOver = TeldeTix.Resources.Load<Texture2D>("gui/stop_btn_active");
        caretLeft = TeldeTix.Resources.Load<Texture2D>("gui/stop_btn");
        caretLeftOver = TeldeTix.Resources.Load<Texture2D>("gui/stop_btn_active");
        caretStyle.alignment = TextAnchor.MiddleLeft;
        // Rerun because the base constructor already laid out with the main menu caret texture and
        // 0.013.
        LayoutAll();
    }

    public new static Caret instance
    {
        get
        {
            if (_instance == null)
                _instance = new StopCaret();
            return _instance;
        }
    }
}
