/*
 * A GUI element that draws a thumbnail image inside a shared background box, with a title button
 * below it. GetSizeThatFits reports the size the element needs for a given width, or its natural
 * size when the width is 0. Layout splits the element's bounds into background, thumbnail and
 * button rectangles, keeping the image's aspect ratio. PassOnGUI draws those rectangles, switching
 * the button style and cursor by the element's state, and sets the tooltip.
 */
using UnityEngine;
using TeldeTix;
using Color = UnityEngine.Color;
using Font = TeldeTix.UnityEngine.Font;
using Resources = TeldeTix.Resources;
using Cursor = TeldeTix.Cursor;

public class TitledThumbnail : SVGUIElement
{
    protected string title;
    protected Texture2D thumbnail;
    protected string toolTip;

    protected float thumbnailPaddingPercent;

    // GUIStyles
    protected GUIStyle thumbnailBoxStyle;

    protected GUIStyle buttonNormalStyle = new GUIStyle();
    protected GUIStyle buttonHoverStyle;

    /// <summary>
    /// One background texture shared by every instance, loaded once by the static constructor.
    /// </summary>
    protected static readonly Texture2D background;

    // structure rectangles
    protected Rect buttonRect = new Rect(0, 0, 0, 0);
    protected Rect thumbnailRect = new Rect(0, 0, 0, 0);
    protected Rect backgroundRect = new Rect(0, 0, 0, 0);

    protected GUIStyle backgroundBoxStyle = new GUIStyle();

    protected Font originalFont;

    #region construction
    static TitledThumbnail()
    {
        TitledThumbnail.background = Resources.Load<Texture2D>("thumbs/element_bg");
    }

    /// <summary>
    /// A missing thumbnail only logs a warning; size and layout code then skip the image.
    /// </summary>
    public TitledThumbnail(string _title, string pathToThumbnail, string _toolTip)
    {
        this.title = _title;
        this.thumbnail = Resources.Load<Texture2D>(pathToThumbnail);
        if (this.thumbnail == null) { Debug.LogWarning("Thumbnail is NULL; Path:" + pathToThumbnail); }
        this.toolTip = _toolTip;


        this.buttonNormalStyle.clipping = TextClipping.Overflow;
        this.buttonNormalStyle.alignment = TextAnchor.MiddleCenter;
        this.buttonNormalStyle.normal.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");

        this.originalFont = Calc.DefaultFontProvider.GetFont(18);
        buttonNormalStyle.font = this.originalFont.Resource;
        // Normal title text is a gray of 178/255 in each channel; the hover copy below switches to
        // white text and a different background.
        this.buttonNormalStyle.normal.textColor = new Color(178.0f/255.0f, 178.0f/255.0f, 178.0f/255.0f);

        this.buttonHoverStyle = new GUIStyle(this.buttonNormalStyle);
        this.buttonHoverStyle.normal.background = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
        this.buttonHoverStyle.normal.textColor = Color.white;

        this.backgroundBoxStyle.normal.background = TitledThumbnail.background;

        // Copies the background style and swaps in the thumbnail as its texture, so the image is
        // drawn stretched over thumbnailRect.
        this.thumbnailBoxStyle = new GUIStyle(this.backgroundBoxStyle);
        this.thumbnailBoxStyle.normal.background = this.thumbnail;
    }
    #endregion

    #region methods
    /// <summary>
    /// With a positive width, the width is kept and the height is computed for it. With 0 or less,
    /// the natural size comes from the image's pixel size and the title's own size.
    /// </summary>
    public override Vector2 GetSizeThatFits(Vector2 size)
    {
        Vector2 returnSize = new Vector2(0, 0);

        if (size.x > 0)
        {
            // size needs to be square

            size.y = 0.0f;

            returnSize.x = size.x;

            // get the space needed for our "font"
            int usedFontSize;

            this.buttonNormalStyle.font = this.originalFont.Resource;
            // The title is measured at the given width with height 0, and its height is doubled to
            // leave room for the button.
            Vector2 titleSize = Calc.CalcSize(this.buttonNormalStyle, title, size, 18, out usedFontSize);
            titleSize.y *= 2.0f;

            returnSize.y += titleSize.y;

            // get the size of the thumbnail
            if (this.thumbnail != null)
            {
                Vector2 thumbSize = new Vector2(thumbnail.width, thumbnail.height);
                float aspectRatio = thumbSize.x / thumbSize.y;

                float thumbPadding = size.x * thumbnailPaddingPercent;

                // Image height at this width plus padding, e.g. width 200 with padding 0.05 gives
                // 10 per side. A 400x300 image then needs (200 - 20) / 1.333 + 20 = 155.
                returnSize.y += ((size.x - thumbPadding * 2) / aspectRatio) + thumbPadding * 2;
            }
        }
        else
        {
            Vector2 thumbSize = Vector2.zero;

            if (this.thumbnail != null)
            {
                Vector2 thumbRes = new Vector2(thumbnail.width, thumbnail.height);
                // Padding per side is a share of the smaller image side, e.g. 400x300 at 0.05
                // gives 15, so the size is 430x330.
                float size2 = Mathf.Min(thumbRes.x, thumbRes.y) * thumbnailPaddingPercent;

                thumbSize = new Vector2((int)thumbRes.x + size2 * 2, (int)thumbRes.y + size2 * 2);
            }
            Vector2 titleSize = this.buttonNormalStyle.CalcSize(new GUIContent(title));
            titleSize.y *= 2;

            // Width is whichever is wider, title or padded image; height is both stacked.
            returnSize.x = Mathf.Max(titleSize.x, thumbSize.x);
            returnSize.y = thumbSize.y + titleSize.y;
        }

        return returnSize;
    }

    /// <summary>
    /// Reserves a doubled title height at the bottom of bounds for the button and gives the rest to
    /// the background. It fits the thumbnail inside with padding while keeping the image's aspect.
    /// Without an image, thumbAspect stays 0 and no fitting or centering happens.
    /// </summary>
    protected override void Layout()
    {
        // figure out the aspect ratio of the thumbnail
        float thumbAspect = 0.0f;
        if (this.thumbnail != null)
        {
            Vector2 thumbSize = new Vector2(thumbnail.width, thumbnail.height);
            thumbAspect = thumbSize.x / thumbSize.y;
        }

        // determine font size for title
        this.buttonNormalStyle.font = this.originalFont.Resource; 
        this.buttonHoverStyle.font = this.buttonNormalStyle.font;

        int usedFontSize;
        Vector2 titleSize = Calc.CalcSize(this.buttonNormalStyle, title,
            new Vector2(this.bounds.width, this.bounds.height),
            18, out usedFontSize);
        // Doubled to match the height reserved by GetSizeThatFits.
        titleSize.y *= 2;

        this.buttonHoverStyle.font = this.buttonNormalStyle.font;

        // layout main background section
        this.backgroundRect = new Rect(this.bounds);
        this.backgroundRect.height -= titleSize.y;

        //layout button title rect
        this.buttonRect = new Rect(this.bounds);
        this.buttonRect.y += this.backgroundRect.height;
        this.buttonRect.height = titleSize.y;      // hurrah for computer science

        // layout thumbnail rect
        float thumbControlPaddingSize = Mathf.Min(this.backgroundRect.width, this.backgroundRect.height) * this.thumbnailPaddingPercent;
        this.thumbnailRect.x = this.backgroundRect.x + thumbControlPaddingSize;
        this.thumbnailRect.y = this.backgroundRect.y + thumbControlPaddingSize;
        this.thumbnailRect.width = this.backgroundRect.width - thumbControlPaddingSize * 2;
        this.thumbnailRect.height = this.backgroundRect.height - thumbControlPaddingSize * 2;

        float aspect = this.thumbnailRect.width / this.thumbnailRect.height;
        bool shouldCenterThumb = this.thumbnail != null;

        // E.g. a 180x100 area (aspect 1.8) and a 4:3 image: the width becomes 133.3, and the image
        // is centered with about 23 pixels on each side.
        if (shouldCenterThumb)
        {
            // only need to center if the aspect ratios differ
            if (aspect > thumbAspect)
            {
                // need to fit to height
                this.thumbnailRect.width = this.thumbnailRect.height * thumbAspect;
            }
            else if (aspect < thumbAspect)
            {
                // need to fit to width
                this.thumbnailRect.height = this.thumbnailRect.width / thumbAspect;
            }
            else
            {
                shouldCenterThumb = false;
            }
        }


        if (shouldCenterThumb)
        {
            // need to fix the layout a bit now that we have the center we have the 
            // new thumb placement
            this.backgroundRect.height = this.thumbnailRect.height + thumbControlPaddingSize * 2;
            this.buttonRect.height = this.bounds.height - this.backgroundRect.height;
            this.buttonRect.y = this.backgroundRect.y + this.backgroundRect.height;

            this.thumbnailRect.x = this.backgroundRect.x + this.backgroundRect.width / 2.0f - this.thumbnailRect.width / 2.0f;
            this.thumbnailRect.y = this.backgroundRect.y + this.backgroundRect.height / 2.0f - this.thumbnailRect.height / 2.0f;
        }

    }

    /// <summary>
    /// Picks the hover style and hand cursor only while GUI is enabled and the element is hovered.
    /// Active, Leave, or a disabled hover with a non-default cursor set the default cursor back.
    /// Draws background, then thumbnail, then the button; the button's own click result is not
    /// used.
    /// </summary>
    protected override void PassOnGUI()
    {
        GUIStyle style = buttonNormalStyle;

        if (GUI.enabled && state == SVGUIElement.State.Hover)
        {
            Cursor.Instance.CurrentType = Cursor.TypeEnum.Hand;
            style = this.buttonHoverStyle;
        }
        else if (state == SVGUIElement.State.Active || 
            state == SVGUIElement.State.Leave ||
            (!GUI.enabled && state == SVGUIElement.State.Hover && Cursor.Instance.CurrentType != Cursor.TypeEnum.Default))
        {
            Cursor.Instance.CurrentType = Cursor.TypeEnum.Default;
        }

        GUI.Box(backgroundRect, "", backgroundBoxStyle);
        GUI.Box(thumbnailRect, "", thumbnailBoxStyle);

        GUI.Button(buttonRect, title, style);

        // Written on every draw of this element.
        GUI.tooltip = this.toolTip;
    }

    public string TooltipText
    {
        get { return this.toolTip; }
        set { this.toolTip = value; }
    }
    protected override void PassOnPostRender()
    {
        // do nothing for now for this element
    }


    #endregion

    #region properties
    public float ThumbnailPaddingPercent
    {
        get
        {
            return this.thumbnailPaddingPercent;
        }
        // Runs Layout at once with the current bounds, so the new padding applies without waiting
        // for another layout.
        set
        {
            this.thumbnailPaddingPercent = value;
            this.Layout();
        }
    }

    /// <summary>
    /// Returns the button rectangle, where the title text is drawn.
    /// </summary>
    public Rect TitleRect
    {
        get { return this.buttonRect; }
    }
    #endregion
};
