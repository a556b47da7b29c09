using UnityEngine;
using TeldeTix;

// used for Caretbuttons in MainMenu. See PushButton.cs.
public class Caret
{
    // static instance support
    private static Caret _instance;

    public static Caret instance
    {
        get
        {
            // Lazily created on first access; this constructor needs WindowLayout to be ready.
            if (_instance == null)
                _instance = new Caret();
            return _instance;
        }
    }
    // ******************* Caret Data ***********************
    // texture, style
    protected GUIStyle caretStyle;
    protected Texture2D caret;
    protected Texture2D caretOver;
    protected Texture2D caretLeft;
    protected Texture2D caretLeftOver;
    // ******************* Measurement data ************************
    // size, measured from what portion of the screen
    protected Vector2 caretSize;
    // caretPercentY : The amount of a the layout ratio (y) controls the size of the carets on the screen.
    protected float caretPercentY = 0.013f;
    // percent wise distance from edge of button to start of caret.
    protected float caretPercentMarginX = 0.1f;
    // human readable screenwise distane between caret end and text start.
    protected float caretTextMarginX = 5f;

    protected Caret()
    {
        caret = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaret");
        caretOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretOver");
        caretLeft = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretLeft");
        caretLeftOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMCaretLeftOver");
        caretStyle = new GUIStyle();
        LayoutAll();
    }

    public void LayoutAll()
    {
        // first get the hieght of the caret
        float frameHeight = caretPercentY * WindowLayout.Instance.GetStandardHeight();
        // get the ratio to height for width
        float frameProportions = (float)caret.width / caret.height;
        // using frame proportions found, we can find the width.
        float frameWidth = frameHeight * frameProportions;
        // Now we have frame height, frame width.
        caretSize = new Vector2(frameWidth, frameHeight);
    }

    public float GetCaretLeft(float buttonWidth)
    {
        // The margin is a fraction of the button width, e.g. 200 x 0.1 = 20 px.
        return buttonWidth * GetCaretPercentMarginX();
    }

    public float GetTextLeft(float buttonWidth)
    {
        // Text starts after the margin, the caret width and a fixed 5 px gap.
        return GetCaretLeft(buttonWidth) + caretSize.x + caretTextMarginX;
    }

    // gets the caret carretStyle
    public GUIStyle GetStyle()
    {
        return caretStyle;
    }
    // gets the Caret %y
    public float GetCaretPercentY()
    {
        return caretPercentY;
    }
    // gets the caret left border
    public float GetCaretPercentMarginX()
    {
        return caretPercentMarginX;
    }
    // gets the caret to text distance
    public float GetCaretTextMarginX()
    {
        return caretTextMarginX;
    }
    //gets the caret size
    public Vector2 GetCaretSize()
    {
        return caretSize;
    }
    //gets the caret texture
    public Texture2D GetTexture()
    {
        return caret;
    }

    public Texture2D GetTextureOver()
    {
        return caretOver;
    }

    public Texture2D GetTextureLeft()
    {
        return caretLeft;
    }

    public Texture2D GetTextureLeftOver()
    {
        return caretLeftOver;
    }

    public Rect GetCaretRect(Rect buttonRect, float caretLeft) {
        // Vertically centred in the button, e.g. height 40 and caret 14 gives an offset of 13.
        return new Rect(buttonRect.x + caretLeft, buttonRect.y + (buttonRect.height - caretSize.y) / 2,
        caretSize.x, caretSize.y);
    }
}
