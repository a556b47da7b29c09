/*
 * Draws a text button with an optional icon on its left. It sizes itself from its font, title and
 * icon, and uses one of three background and text-colour schemes. Setters that affect geometry
 * only raise needsLayout, and FontSize, FontActualSize and Baseline run Layout on demand while
 * that flag is set. Layout and GetSizeThatFits both measure through InternalGetSizeThatFits, which
 * temporarily rewrites the shared style's font and left padding. GetSizeThatFits restores both,
 * while Layout keeps the padding it computes so PassOnGUI draws the title after the icon.
 */
using UnityEngine;
using TeldeTix;
using TeldeTix.Widgets.Primitives;



public class PushButton : SVGUIElement
{
    /// <summary>
    /// Changing the icon only marks the layout stale; the drawn icon size and iconRect change on
    /// the next Layout.
    /// </summary>
    public virtual Texture Icon { 
        get { 
            return currentIcon;
        }
        set {
            currentIcon = value;
            needsLayout = true;
        }
    }
    /// <summary>
    /// The hover icon is used for both drawing and measuring only while state is Hover, so a
    /// differently sized hover icon can change the measured size.
    /// </summary>
    public virtual Texture IconHover { 
        get { 
            return currentIconHover;
        }
        set {
            currentIconHover = value;
            needsLayout = true;
        }
    }
    /// <summary>
    /// Measures the button for an available size. Besides the fitted size, it returns the icon's
    /// drawn size, the spare width to spread around icon and text, and the title baseline measured
    /// from the top of the returned height. A non-positive size.y means unconstrained height. A
    /// non-positive size.x, or AutoFitsByWidth being off, leaves the text width unconstrained.
    /// </summary>
    protected Vector2 InternalGetSizeThatFits(Vector2 size, out Vector2 iconSize, out float vacantWidth, out float baseline)
    {
        // Font and padding are reset so the text is measured without the icon offset an earlier
        // Layout put into the left padding.
        style.font = originalFont.Resource;
        style.padding.left = 0;
        iconSize = new Vector2(0f, 0f);
        float iconRatio = 0f;
        Texture icon = (state == State.Hover && currentIconHover != null) ? currentIconHover : currentIcon;
        baseline = 0f;
        if (icon != null)
        {
            iconSize.x = icon.width;
            iconSize.y = icon.height;
            iconRatio = (iconSize.x / iconSize.y);
        }
        Vector2 iconFitSize = size;
        // The text may take at most half the available height; with no height limit it is treated
        // as zero high and size.y becomes unbounded.
        if (size.y > 0f)
        {
            iconFitSize.y /= 2f;
        }
        else {
            iconFitSize.y = 0f;
            size.y = float.MaxValue;
        }
        if (iconFitSize.x <= 0f || !AutoFitsByWidth)
            iconFitSize.x = float.MaxValue;
        else {
            // Leaves room for the icon beside the text: width 200, height 40 and a square icon
            // give a text width limit of 200 - 1*20 = 180.
            if (iconFitSize.y > 0f)
                iconFitSize.x -= iconRatio * (float)iconFitSize.y;
            else
                iconFitSize.x -= (float)iconSize.x;
        }
        Vector2 contentSize = Calc.CalcSize(style, title, iconFitSize, fontSize, out fontActualSize);

        float? textBaseline = SimpleButton.GetTextBaseline(style.font);
        // Uses the font's baseline when it lies inside the padded text area, otherwise the bottom
        // of that area. The value is then made relative to the content's vertical centre so it can
        // be re-anchored to the final height below.
        if (textBaseline != null && textBaseline.Value < contentSize.y - ((float)style.padding.top) - style.padding.bottom)
        {
            baseline = (float)style.padding.top + textBaseline.Value;
        }
        else {
            baseline = contentSize.y - style.padding.bottom;
        }
        baseline = baseline - (contentSize.y / 2);
        // An icon taller than the text is scaled to the text height, keeping its aspect, so a
        // 32x32 icon beside 24-high text is drawn 24x24.
        if (iconSize.y > contentSize.y)
        {
            iconSize.x = iconRatio * (float)contentSize.y;
            iconSize.y = contentSize.y;
        }
        contentSize.x += iconSize.x;
        contentSize.x += (float)titleLeftPadding;
        if (AutoFitsByWidth)
        {
            // Continuing the example with 100x24 text and no title padding, content width grows to
            // 124. The result is max(200, 148) = 200, and vacantWidth is min(24, 200 - 148) = 24,
            // never more than one text height.
            iconFitSize.x = Mathf.Max(size.x, contentSize.x + contentSize.y);
            vacantWidth = Mathf.Min(contentSize.y, iconFitSize.x - Mathf.Min(size.x, contentSize.x + contentSize.y));
        }
        else {
            // Without width fitting the button takes the content width plus up to one text height
            // of slack, but never less than the content width.
            iconFitSize.x = Mathf.Max(contentSize.x, Mathf.Min(size.x, contentSize.x + contentSize.y));
            vacantWidth = iconFitSize.x - contentSize.x;
        }

        if (AutoFitsByHeight && iconFitSize.y > 0f)
        {
            iconFitSize.y = Mathf.Max(size.y, contentSize.y);
        }
        else {
            // When height is not auto-fitted, or was unconstrained, the height lies between the
            // text height and twice it; with no height limit it is exactly twice the text height.
            iconFitSize.y = Mathf.Max(contentSize.y, Mathf.Min(size.y, contentSize.y * 2));
        }
        // The baseline now counts from the top of the returned height, with the content centred
        // vertically in it.
        baseline = baseline + (iconFitSize.y / 2);
        return iconFitSize;
    }
    /// <summary>
    /// Public measuring path; restoring the style's font and left padding afterwards keeps
    /// measuring from disturbing what PassOnGUI draws.
    /// </summary>
    public override Vector2 GetSizeThatFits(Vector2 size)
    {
        Font oldFont = style.font;
        int oldPaddingLeft = style.padding.left;
        float vacantWidth;
        Vector2 iconSize = new Vector2(0f, 0f);
        float baseline;
        Vector2 calculatedSize = InternalGetSizeThatFits(size, out iconSize, out vacantWidth, out baseline);
        style.font = oldFont; 
        style.padding.left = oldPaddingLeft;

        return calculatedSize;
    }
    protected override void PassOnGUI()
    {
        bool wasEnabled = GUI.enabled;
        // A disabled button drops out of Hover into Leave or resets to Normal. GUI.enabled is
        // cleared only for this button's drawing and restored at the end.
        if (!Enabled)
        {
            if (state == State.Hover)
            {
                state = State.Leave;
            }
            else {
                state = State.Normal;
            }
            GUI.enabled = false;
        }
        if (GUI.Button(bounds, title, style))
        {
            state = State.Active;
        }
        // The icon is chosen after the click check, so a click in this pass draws the normal icon,
        // not the hover one.
        Texture icon = (state == State.Hover && currentIconHover != null) ? currentIconHover : currentIcon;
        if (icon != null)
        {
            GUI.DrawTexture(iconRect, icon);
        }
        GUI.enabled = wasEnabled;
    }


    public int TitleLeftPadding { 
        get { 
            return titleLeftPadding;
        }
        set {
            if (titleLeftPadding != value) {
                titleLeftPadding = value;
                needsLayout = true;
            }
        }
    }
    /// <summary>
    /// Calc.CalcSize fills this in during Layout, so it can differ from the requested FontSize.
    /// </summary>
    public int FontActualSize { 
        get {
            if (needsLayout) {
                Layout();
                needsLayout = false;
            }
            return fontActualSize;
        }
    }
    public int FontSize { 
        get {
            if (needsLayout) {
                Layout();
                needsLayout = false;
            }
            return fontSize;
        }
        set {
            // A new size reloads the font and reports the requested size as the actual size until
            // the next Layout measures again.
            if (fontSize != value) {
                fontSize = value;
                originalFont = Calc.DefaultFontProvider.GetFont(fontSize);
                style.font = originalFont.Resource;
                needsLayout = true;
                fontActualSize = fontSize;
            }
        }
    }
    public int Baseline { 
        get {
            if (needsLayout) {
                Layout();
                needsLayout = false;
            }
            // Adds the frame's y to the stored baseline, which Layout keeps relative to the
            // button's own top.
            return Mathf.RoundToInt(frame.y + baseline);
        }
    }
    protected override void Layout()
    {
        // Bounds takes the frame's size at the origin, so drawing happens in the button's local
        // coordinates.
        bounds = frame;
        bounds.x = 0f;
        bounds.y = 0f;

        float vacantWidth;
        Vector2 iconSize = new Vector2(0f, 0f);
        Vector2 size = InternalGetSizeThatFits(new Vector2(bounds.width, bounds.height), out iconSize, out vacantWidth, out baseline);
        iconRect.width = iconSize.x;
        iconRect.height = iconSize.y;
        bounds.width = size.x;
        bounds.height = size.y;
        iconRect.x = bounds.x;
        // The left padding pushes the title past the icon. Spare width moves the icon by a third
        // of it and the text by half of it, so 24 spare pixels give the icon x 8 and the padding
        // 12 more pixels.
        style.padding.left = (int)iconRect.width + titleLeftPadding;
        if (vacantWidth > 0f)
        {
            iconRect.x += vacantWidth / 3;
            style.padding.left += (int)(vacantWidth * 1.5f / 3);
        }
        iconRect.y = bounds.y + bounds.height / 2f - iconRect.height / 2;
    }
    /// <summary>
    /// Moving the frame does not mark the layout stale, because Layout uses only the frame's size.
    /// </summary>
    public Vector2 Position {
        get {
            return new Vector2(frame.x, frame.y);
        }
        set {
            frame.x = value.x;
            frame.y = value.y;
        }
    }



    public BackgroundType Background { 
        get {
            return backgroundType;
        }
        set {
            // Only a change of scheme reloads textures and colours, and it does not mark the
            // layout stale.
            if (value != backgroundType) {
                backgroundType = value;
                if (backgroundType == BackgroundType.Black) {
                    style.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1f);
                    style.hover.textColor = Color.white;
                    normalBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
                    style.normal.background = normalBackground;
                    selectedBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
                    style.hover.background = selectedBackground;
                }
                else if (backgroundType == BackgroundType.Blue) {
                    style.hover.textColor = Color.white;
                    style.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
                    normalBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/UserButton");
                    style.normal.background = normalBackground;
                    selectedBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
                    style.hover.background = selectedBackground;
                }
                else if (backgroundType == BackgroundType.LightBlue) {
                    style.hover.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
                    style.normal.textColor = style.hover.textColor;
                    normalBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLeftButton");
                    style.normal.background = normalBackground;
                    selectedBackground = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLeftButtonOver");
                    style.hover.background = selectedBackground;
                }
            }

        }
    }


    public PushButton()
    {
        // The actual size starts at the default requested size until the first Layout.
        fontActualSize = fontSize;
        style.clipping = TextClipping.Overflow;
        style.alignment = TextAnchor.MiddleLeft;
        originalFont = Calc.DefaultFontProvider.GetFont(fontSize);
        style.font = originalFont.Resource;
        layoutChangesBounds = true;
        // The field starts as Blue, so assigning Black here is a real change and runs the Black
        // branch, which loads the initial textures.
        Background = BackgroundType.Black;
    }
    protected TeldeTix.UnityEngine.Font originalFont;
    public virtual string Title {
        get {
            return title;
        }
        set {
            if (title != value) {
                title = value;
                needsLayout = true;
            }
        }
    }
    protected Texture currentIcon;
    protected Texture2D normalBackground;
    protected Texture2D selectedBackground;
    protected Texture currentIconHover;
    protected int titleLeftPadding = 0;
    private int fontActualSize;
    protected int fontSize = 16;
    protected GUIStyle style = new GUIStyle();
    protected string title = string.Empty;
    protected Rect iconRect = new Rect(0f, 0f, 0, 0);
    protected BackgroundType backgroundType = BackgroundType.Blue;
    /// <summary>
    /// Baseline offset from the top of bounds, written by Layout through InternalGetSizeThatFits.
    /// </summary>
    private float baseline;

    public enum BackgroundType
    {
        Black = 0,
        Blue = 1,
        LightBlue = 2,

    }
}
