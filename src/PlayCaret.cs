/*
 * Lazily creates one Caret variant using the play texture, with its active version in both Over
 * slots, sized at 0.04 of the standard height.
 */
using UnityEngine;

public class PlayCaret : Caret
{
    // static instance support
    private static PlayCaret _instance;

    private PlayCaret()
    {
        caretPercentY = 0.04f;
        caret = TeldeTix.Resources.Load<Texture2D>("gui/play_btn");
        caretOver = TeldeTix.Resources.Load<Texture2D>("gui/play_btn_active");
        caretLeft = TeldeTix.Resources.Load<Texture2D>("gui/play_btn");
        caretLeftOver = TeldeTix.Resources.Load<Texture2D>("gui/play_btn_active");
        caretStyle.alignment = TextAnchor.MiddleLeft;
        LayoutAll();
    }

    /// <summary>
    /// new hides Caret.instance, so only PlayCaret.instance returns this singleton, typed as Caret.
    /// </summary>
    public new static Caret instance
    {
        get
        {
            if (_instance == null)
                _instance = new PlayCaret();
            return _instance;
        }
    }
}
