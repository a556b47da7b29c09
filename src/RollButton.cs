/*
 * Draws an immediate-mode button made of a background texture pair, a text label and a caret image
 * over it, configured from a button Type. Init picks a shared caret object, which supplies the
 * caret textures, size, style and the caret and text offsets, plus the fonts and backgrounds for
 * the type. Callers then set rect, call Build to place the caret and pad the text, and call
 * GUIButton or GUIButtonAsBox in each GUI pass. SetImages, ShowCaretLeft and SwapCarets change
 * which background and caret textures later passes draw.
 */
using UnityEngine;
    
public class RollButton
{
    public enum Type {
        Default,
        DefaultSmall,
        DefaultLarge,
        MMLeft,
        UserName,
        UserNameNoHighlight,
        UserNameSmall,
        UserNameSmallNoHighlight,
        History,
        Start,
        StartSmall,
        Pause,
        PauseSmall,
        Stop,
        StopSmall
    };

    /// <summary>
    /// Build must run again after rect changes, since caretRect and the text padding are derived
    /// from it.
    /// </summary>
    public Rect rect;
    /// <summary>
    /// Shifts rect only when it is tested against the mouse in Over; drawing uses rect unshifted.
    /// </summary>
    public Vector2 offset;
    public Texture2D texture;
    public Texture2D textureOver;
    public Rect caretRect;
    public string text;
    private TeldeTix.UnityEngine.GUIStyle style;
    public bool     active;
    
    /// <summary>
    /// Decides only whether GUIButton switches to the over caret textures on rollover; the
    /// background hover comes from the style.
    /// </summary>
    bool rolloverChangesBackground = true;
    Texture2D caret;
    Texture2D caretOver;
    Texture2D caretLeft;
    Texture2D caretLeftOver;
    Vector2 caretSize;
    GUIStyle caretStyle;
    Caret bCaret;
             
    /// <summary>
    /// Leaves the caret and style unset, so Init must run before Build, SetImages or drawing.
    /// </summary>
    public RollButton() {}
    public RollButton(Type buttonType, string _text)
    {
        Init(buttonType, _text);
    }

    public void Init(Type buttonType, string _text)
    {
        text = _text;    
        
        // Reset on every call so a reused instance that was a no-highlight type earlier gets
        // rollover carets again.
        rolloverChangesBackground = true;

        // The first switch picks the caret object; every Type value appears here, and the start,
        // pause and stop types get their own carets.
        switch (buttonType) {
        case Type.UserNameNoHighlight:
        case Type.UserNameSmallNoHighlight:
            bCaret = Caret.instance;
            rolloverChangesBackground = false;
            break;
        case Type.Default:
        case Type.DefaultSmall:
        case Type.DefaultLarge:
        case Type.MMLeft:
        case Type.UserName:
        case Type.UserNameSmall:
        case Type.History:
            bCaret = Caret.instance;
            break;
        case Type.Start:
        case Type.StartSmall:
            bCaret = PlayCaret.instance;
            break;
        case Type.Pause:
        case Type.PauseSmall:
            bCaret = PauseCaret.instance;
            break;
        case Type.Stop:
        case Type.StopSmall:
            bCaret = StopCaret.instance;
            break;
        }

        caret = bCaret.GetTexture();
        caretOver = bCaret.GetTextureOver();
        caretSize = bCaret.GetCaretSize();
        caretStyle = bCaret.GetStyle();

        style = new TeldeTix.UnityEngine.GUIStyle();
        style.clipping = TextClipping.Overflow;
        style.hover.textColor = new Color(1, 1, 1, 1);
        style.alignment = TextAnchor.MiddleLeft;
        offset = new Vector2(0, 0);
        active = true;
        // The second switch picks the backgrounds, font size and normal text colour; the hover
        // text colour set above is shared by all types.
        switch(buttonType)
        {
            case Type.Default:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
                style.font = Calc.DefaultFontProvider.GetFont(15);
                style.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f); 
            break;
            case Type.DefaultSmall:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
                style.font = Calc.DefaultFontProvider.GetFont(12);
                style.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);                
            break;
            case Type.DefaultLarge:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
                style.font = Calc.DefaultFontProvider.GetFont(15);
                style.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);                
            break;
            case Type.UserName:
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");

            // UserName loads its hover texture, then continues into the no-highlight case for the
            // shared background and font. The no-highlight types leave textureOver as it was,
            // which is null on a new instance.
            goto case Type.UserNameNoHighlight;
            case Type.UserNameNoHighlight:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/UserButton");
                style.font = Calc.DefaultFontProvider.GetFont(16);
                style.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);                
            break;
            case Type.UserNameSmall:
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
            goto case Type.UserNameSmallNoHighlight;
            case Type.UserNameSmallNoHighlight:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/UserButton");
                style.font = Calc.DefaultFontProvider.GetFont(12);
                style.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);                
            break;
            case Type.MMLeft:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLeftButton");
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLeftButtonOver");
                style.font = Calc.DefaultFontProvider.GetFont(13);
                style.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
                break;
            case Type.History:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLabelHistory");
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLabelHistory"); 
                style.font = Calc.DefaultFontProvider.GetFont(15);
                style.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);
            break;
            // These types use the same texture in both states, so hovering changes only the text
            // colour and the caret.
            case Type.Start:
            case Type.Pause:
            case Type.Stop:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton"); 
                style.font = Calc.DefaultFontProvider.GetFont(15);
                style.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);
            break;
            case Type.StartSmall:
            case Type.PauseSmall:
            case Type.StopSmall:
                texture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
                textureOver = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton"); 
                style.font = Calc.DefaultFontProvider.GetFont(12);
                style.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);
            break;
        }                

        style.normal.background = texture;
        style.hover.background = textureOver;    
    }

    /// <summary>
    /// Replaces both backgrounds and decides whether the caret is drawn; the caret textures and the
    /// rollover setting stay as Init set them.
    /// </summary>
    public void SetImages(string textureFileNotOver, string textureFileOver, bool doShowCaret = true)
    {
        texture = TeldeTix.Resources.Load<Texture2D>(textureFileNotOver);
        textureOver = TeldeTix.Resources.Load<Texture2D>(textureFileOver);

        style.normal.background = texture;
        style.hover.background = textureOver;

        showCaret = doShowCaret;
    }

    public Color TextColor {
        set {
            style.normal.textColor = value;
        }
        get {
            return style.normal.textColor;
        }
    }

    public float GetSourceTextureRatio()
    {
        // Width over height of the normal texture, so a 300x60 texture gives 5.
        return (float)texture.width / (float)texture.height;
    }

    public void Build()
    {
        // Places the caret at the caret object's left offset for this width and centres it
        // vertically. It also pads the text to start at the caret object's text offset, and relies
        // on the caretSize that Init read.
        caretRect = new Rect(rect.x + bCaret.GetCaretLeft(rect.width), rect.y + (rect.height - caretSize.y) / 2f, caretSize.x, caretSize.y);
        style.padding.left = (int)bCaret.GetTextLeft(rect.width);
    }

    bool showCaret = true;
    bool showCaretLeft;
    public bool GUIButton()
    {
        bool clicked = false;
        if (active) {
            
            // The caret is drawn after the button so it appears on top of it.
            if(GUI.Button(rect, text, style.Internal)) {
                clicked = true;
            }              
                        
            if (showCaret) {
                // The over caret is used only while the mouse is inside the offset rect and the
                // type allows rollover.
                if (rolloverChangesBackground && Over()) {
                    if (showCaretLeft) {
                        GUI.Box(caretRect, caretLeftOver, caretStyle);
                    } else {
                        GUI.Box(caretRect, caretOver, caretStyle);
                    }
                } else {
                    if (showCaretLeft) {
                        GUI.Box(caretRect, caretLeft, caretStyle);
                    } else {
                        GUI.Box(caretRect, caret, caretStyle);
                    }
                }
            }
        }
        return clicked;
    }
    /// <summary>
    /// Draws the same look without click handling, and the caret never switches to its over
    /// texture.
    /// </summary>
    public void GUIButtonAsBox()
    {
        if (active) {
            GUI.Box(rect, text, style.Internal);
            if (showCaret) {
                if (showCaretLeft) {
                    GUI.Box(caretRect, caretLeft, caretStyle);
                } else {
                    GUI.Box(caretRect, caret, caretStyle);
                }
            }
        }
    }
    public bool Over()
    {
        // Returns false while GUI is disabled, so a disabled button never shows the over caret.
        if (GUI.enabled) {
            Rect r = new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height);
            return r.Contains(Event.current.mousePosition);
        }
        return false;
    }
    public void ShowCaretLeft()
    {
        // The left caret textures are loaded only here, so ShowCaretLeft must come before drawing
        // with left carets.
        caretLeft = bCaret.GetTextureLeft();
        caretLeftOver = bCaret.GetTextureLeftOver();
        showCaretLeft = true;
    }
    public void SwapCarets()
    {
        // Swaps the normal and over textures of whichever caret pair is in use. Calling it twice
        // restores the original look; until then, rollover shows the former normal texture.
        if (showCaretLeft) {
            Texture2D ltmp = caretLeft;
            caretLeft = caretLeftOver;
            caretLeftOver = ltmp;
        } else {
            Texture2D tmp = caret;
            caret = caretOver;
            caretOver = tmp;
        }
    }
    /// <summary>
    /// Returns the live style, so changes made through it affect later drawing.
    /// </summary>
    public TeldeTix.UnityEngine.GUIStyle Style 
    { 
        get {
            return style;
        }
    }
}
