/*
 * Lazily creates one Caret variant that uses the pause texture in all four slots, sized at 0.04 of
 * the standard height.
 */
using UnityEngine;

public class PauseCaret : Caret
{
    // static instance support
    private static PauseCaret _instance;

    private PauseCaret()
    {
        caretPercentY = 0.04f;
        caret = TeldeTix.Resources.Load<Texture2D>("gui/pause_btn");
        caretOver = TeldeTix.Resources.Load<Texture2D>("gui/pause_btn");
        caretLeft = TeldeTix.Resources.Load<Texture2D>("gui/pause_btn");
        caretLeftOver = TeldeTix.Resources.Load<Texture2D>("gui/pause_btn");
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
                _instance = new PauseCaret();
            return _instance;
        }
    }
}
