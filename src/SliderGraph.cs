/*
 * A MonoBehaviour that draws a horizontal slider made of a background texture, a bar centred
 * inside it and a dot, with min, max, average and session-time text labels around it. The dot's
 * position follows a value mapped between valueMin and valueMax. Start calls LayoutAll, which
 * works out the bar and dot rectangles from hrvRect and the texture aspect ratios, then
 * DynamicLabelsLayout places the text labels. Each Update eases opacity toward targetOpacity and,
 * unless paused, reads a ServerData property into CurrentValue, which moves the dot. ApplyOffset
 * shifts everything already laid out, and the visibility properties switch the elements' enabled
 * flags.
 */
using UnityEngine;
using TeldeTix.Compat.UnityEngine;
using TeldeTix.Project;
using TeldeTix;
using TeldeTix.UnityEngine;
using Font = TeldeTix.UnityEngine.Font;
using GUITexture = TeldeTix.Compat.UnityEngine.GUITexture;
using GUIText = TeldeTix.Compat.UnityEngine.GUIText;

public class SliderGraph : MonoBehaviour
{
    public GUITexture hrvBackground;
    public GUITexture hrvBar;
    public GUITexture hrvDot;
    public GUIText hrvMin;
    public GUIText hrvMax;
    public GUIText hrvAverage;
    public GUIText hrvSessionTime;
    public GUIText sessionTimeRemain;

    /// <summary>
    /// Widget rectangle in pixel-inset coordinates; the bar, dot and labels are all derived from
    /// it. By default it is 400x150 with x at 650.
    /// </summary>
    public Rect hrvRect = new Rect(650, 0, 400, 150);
    /// <summary>
    /// Bar width as a fraction of hrvRect width, e.g. 0.5 * 400 = 200 px.
    /// </summary>
    public float hrvBarPercent = 0.5f;
    /// <summary>
    /// Dot width as a fraction of hrvRect width, e.g. 0.16 * 400 = 64 px.
    /// </summary>
    public float hrvDotPercent = 0.16f;
    /// <summary>
    /// Range mapped to the bar's left and right ends. CurrentValue clamps its input to 0..1 first,
    /// so only the part of this range inside 0..1 can be reached.
    /// </summary>
    public float valueMin = 0;
    public float valueMax = 1;
    /// <summary>
    /// Cached rectangles rebuilt by LayoutAll and shifted by ApplyOffset; the CurrentValue setter
    /// reads sliderRect and dotRect, so layout must run before values arrive.
    /// </summary>
    private Rect sliderRect = new Rect(0, 0, 0, 0);
    private Rect dotRect = new Rect(0, 0, 0, 0);
    private Rect averageRect = new Rect(0, 0, 0, 0);
    private Rect sessionTimeRect = new Rect(0, 0, 0, 0);
    private Rect sessionTimeRemRect = new Rect(0, 0, 0, 0);
    private float currentValue = 0;

    private bool paused = false;

    /// <summary>
    /// Eased toward targetOpacity in Update; while below 1, OnGUI covers the widget with
    /// opacityCover at alpha 1 - opacity.
    /// </summary>
    private float opacity = 1.0f;
    public float targetOpacity = 1.0f;
    public Texture opacityCover;

    public ServerData.LinkProperty linkProp;

    /// <summary>
    /// Label drawn in OnGUI rather than through a GUIText; its text is chosen in Awake.
    /// </summary>
    private Rect middleLabelRect;
    private UnityEngine.GUIStyle middleLabelStyle = new UnityEngine.GUIStyle();
    private string middleLabel;

    /// <summary>
    /// Used both to fetch the average label's font and to reset its fontSize in
    /// DynamicLabelsLayout.
    /// </summary>
    private const int originalHRVAverageFontSize = 32;

    /// <summary>
    /// Font caches filled lazily by the properties below.
    /// </summary>
    private Font originalHrvMinFont = null;
    private Font originalHrvMaxFont = null;
    private Font originalHRVAverageFont = null;
    private Font originalHrvSessionTimeFont = null;
    private Font originalSessionTimeRemainFont = null;
    private Font originalMiddleLabelStyleFont = null;

    /// <summary>
    /// Fetches a size-14 font on first read and caches it. If the provider returns null, it logs an
    /// error and returns null, and the next read tries again because the field stays null.
    /// Assignments are ignored.
    /// </summary>
    Font OriginalHrvMinFont
    {
        get
        {
            if (originalHrvMinFont == null)
            {
                originalHrvMinFont = Calc.DefaultFontProvider.GetFont(14);
            }

            if (originalHrvMinFont == null)
            {
                Debug.LogError("originalHrvMinFont is NULL");
            }

            return originalHrvMinFont;
        }
        set { }
    }

    /// <summary>
    /// Same lazy fetch-and-cache as the min font, at size 14.
    /// </summary>
    Font OriginalHrvMaxFont
    {
        get
        {
            if (originalHrvMaxFont == null)
            {
                originalHrvMaxFont = Calc.DefaultFontProvider.GetFont(14);
            }

            if (originalHrvMaxFont == null)
            {
                Debug.LogError("originalHrvMaxFont is NULL");
            }

            return originalHrvMaxFont;
        }
        set { }
    }

    /// <summary>
    /// Same lazy fetch, at originalHRVAverageFontSize (32).
    /// </summary>
    Font OriginalHRVAverageFont
    {
        get
        {
            if (originalHRVAverageFont == null)
            {
                originalHRVAverageFont = Calc.DefaultFontProvider.GetFont(originalHRVAverageFontSize);
            }

            if (originalHRVAverageFont == null)
            {
                Debug.LogError("originalHRVAverageFont is NULL");
            }

            return originalHRVAverageFont;
        }
        set { }
    }

    /// <summary>
    /// Same lazy fetch, at size 14.
    /// </summary>
    Font OriginalHrvSessionTimeFont
    {
        get
        {
            if (originalHrvSessionTimeFont == null)
            {
                originalHrvSessionTimeFont = Calc.DefaultFontProvider.GetFont(14);
            }

            if (originalHrvSessionTimeFont == null)
            {
                Debug.LogError("originalHrvSessionTimeFont is NULL");
            }

            return originalHrvSessionTimeFont;
        }

        set { }
    }

    /// <summary>
    /// Same lazy fetch, at size 16.
    /// </summary>
    Font OriginalSessionTimeRemainFont
    {
        get
        {
            if (originalSessionTimeRemainFont == null)
            {
                originalSessionTimeRemainFont = Calc.DefaultFontProvider.GetFont(16);
            }

            if (originalSessionTimeRemainFont == null)
            {
                Debug.LogError("originalSessionTimeRemainFont is NULL");
            }

            return originalSessionTimeRemainFont;
        }

        set { }
    }

    /// <summary>
    /// Same lazy fetch, at size 14, for the OnGUI middle label.
    /// </summary>
    Font OriginalMiddleLabelStyleFont
    {
        get
        {
            if (originalMiddleLabelStyleFont == null)
            {
                originalMiddleLabelStyleFont = Calc.DefaultFontProvider.GetFont(14);
            }

            if (originalMiddleLabelStyleFont == null)
            {
                Debug.LogError("originalMiddleLabelStyleFont is NULL");
            }

            return originalMiddleLabelStyleFont;
        }

        set { }
    }

    /// <summary>
    /// Gives each label that is present its font and colour. Awake runs before Start, so LayoutAll
    /// later measures text with these fonts.
    /// </summary>
    void Awake()
    {
        if (hrvAverage != null)
        {
            hrvAverage.font = OriginalHRVAverageFont.Resource;
            hrvAverage.color = new Color(1, 1, 1, 1);
        }

        if (hrvSessionTime != null)
        {
            hrvSessionTime.font = OriginalHrvSessionTimeFont.Resource;
            hrvSessionTime.color = new Color(0, 0, 0, 1);
        }

        if (sessionTimeRemain != null)
        {
            sessionTimeRemain.font = OriginalSessionTimeRemainFont.Resource;
            // White at 80% alpha.
            sessionTimeRemain.color = new Color(1, 1, 1, 1 * 0.8f);
        }

        if (hrvMin != null)
        {
            hrvMin.font = OriginalHrvMinFont.Resource;
            hrvMin.color = Color.white;
        }

        if (hrvMax != null)
        {
            hrvMax.font = OriginalHrvMaxFont.Resource;
            hrvMax.color = Color.white;
        }

        middleLabelStyle.font = OriginalMiddleLabelStyleFont.Resource;
        middleLabelStyle.normal.textColor = new Color(1, 1, 1, 1);
        middleLabelStyle.alignment = TextAnchor.LowerCenter;

        // In the Ease version the middle label reads "coherence" and the end labels are blanked;
        // otherwise the middle label is empty and sizes to nothing.
        if (Config.CurrentVersion.Value == Version.Ease)
        {
            middleLabel = "coherence";
            hrvMin.text = "";
            hrvMax.text = "";
        }
        else
        {
            middleLabel = "";
        }
    }

    void Start()
    {
        LayoutAll();
    }

    /// <summary>
    /// Recomputes every position from hrvRect. It needs hrvBackground, hrvBar, hrvDot, hrvMin and
    /// hrvMax assigned, with textures on the bar and dot.
    /// </summary>
    public void LayoutAll()
    {
        hrvMin.fontSize = 14;
        hrvMax.fontSize = 14;
        middleLabelStyle.font = OriginalMiddleLabelStyleFont.Resource;
        hrvBackground.pixelInset = hrvRect;

        // Bar height follows the texture's aspect ratio so it keeps its proportions. For example,
        // a 512x64 texture gives aspect 8, so width 200 gives height 25, centred at x = 650 + (400
        // - 200) / 2 = 750 and y = (150 - 25) / 2 = 62.5.
        float hrvBarAspect = (hrvBar.texture.width * 1.0f) / hrvBar.texture.height;
        float hrvBarWidth = hrvBarPercent * hrvRect.width;
        float hrvBarHeight = hrvBarWidth / hrvBarAspect;
        sliderRect = new Rect(
            hrvRect.x + (hrvRect.width - hrvBarWidth) / 2,
            hrvRect.y + (hrvRect.height - hrvBarHeight) / 2,
            hrvBarWidth,
            hrvBarHeight);

        hrvBar.pixelInset = sliderRect;

        // The dot keeps its own texture aspect ratio and is centred vertically on the bar's
        // midline.
        float hrvDotAspect = (hrvDot.texture.width * 1.0f) / hrvDot.texture.height;
        float hrvDotWidth = hrvDotPercent * hrvRect.width;
        float hrvDotHeight = hrvDotWidth / hrvDotAspect;
        dotRect = new Rect(sliderRect.x, sliderRect.y + sliderRect.height / 2 - hrvDotHeight / 2, hrvDotWidth, hrvDotHeight);
        // r_value is the value's fraction of the range, and the dot's centre sits that far along
        // the bar. For example, with range 0..1, value 0.25, bar x 750, width 200 and dot width
        // 64: x = 750 + 50 - 32 = 768.
        float r_value = Mathf.Clamp01((currentValue - valueMin) / (valueMax - valueMin));
        dotRect.x = sliderRect.x + sliderRect.width * r_value - dotRect.width / 2;

        hrvDot.pixelInset = dotRect;

        hrvMin.alignment = TextAlignment.Left;
        hrvMax.alignment = TextAlignment.Right;

        hrvMin.anchor = TextAnchor.LowerLeft;
        hrvMax.anchor = TextAnchor.LowerRight;

        // The end labels sit a bar height plus a 30% margin from the bar's y. With a bar 25 high
        // the margin is 7.5, giving y = 62.5 + 25 + 7.5 = 95.
        float labelMargin = sliderRect.height * 0.3f;
        hrvMin.pixelOffset = new Vector2(sliderRect.x, sliderRect.y + sliderRect.height + labelMargin);
        hrvMax.pixelOffset = new Vector2(sliderRect.x + sliderRect.width, sliderRect.y + sliderRect.height + labelMargin);

        // The middle label is sized from its text in its style, centred over the bar and placed at
        // the same y as the end labels.
        Vector2 middleLabelSize = middleLabelStyle.CalcSize(new GUIContent(middleLabel));

        middleLabelRect = new Rect(
            sliderRect.x + sliderRect.width / 2 - middleLabelSize.x / 2,
            sliderRect.y + sliderRect.height + labelMargin,
            middleLabelSize.x,
            middleLabelSize.y);

        // Label placement depends on hrvRect only, so it runs last.
        DynamicLabelsLayout();
    }

    /// <summary>
    /// Resets font sizes, alignment and anchors, measures each present label with GetScreenRect,
    /// then centres it horizontally in hrvRect. Session time sits at 5% of the height, the average
    /// at 40% and the remaining time at 80%. Called from LayoutAll and when IsLabelsVisible
    /// changes.
    /// </summary>
    public void DynamicLabelsLayout()
    {
        if (hrvAverage != null)
        {
            hrvAverage.fontSize = originalHRVAverageFontSize;
            hrvAverage.alignment = TextAlignment.Center;
            hrvAverage.anchor = TextAnchor.UpperLeft;
        }

        if (hrvSessionTime != null)
        {
            hrvSessionTime.fontSize = 14;
            hrvSessionTime.alignment = TextAlignment.Center;
            hrvSessionTime.anchor = TextAnchor.LowerLeft;
            sessionTimeRect = hrvSessionTime.GetScreenRect();
        }

        if (sessionTimeRemain != null)
        {
            sessionTimeRemain.fontSize = 16;
            sessionTimeRemain.alignment = TextAlignment.Center;
            sessionTimeRemain.anchor = TextAnchor.LowerLeft;
            sessionTimeRemRect = sessionTimeRemain.GetScreenRect();
        }

        if (hrvAverage != null)
        {
            // Caps the average text's height before it is measured, e.g. 150 * 0.35 = 52.5 px.
            hrvAverage.MaximalHeight = hrvRect.height * 0.35f;
            averageRect = hrvAverage.GetScreenRect();
            hrvAverage.pixelOffset = new Vector2(hrvRect.x + (hrvRect.width - averageRect.width) / 2, hrvRect.y + hrvRect.height * 0.40f);
        }

        if (hrvSessionTime != null)
        {
            // If the centred text would start left of the widget, it is wider than hrvRect. The
            // font is then dropped to 12 and the text re-measured and re-centred. For example,
            // text 420 wide in a 400 widget gives x = 640 < 650, so it shrinks.
            Vector2 pixelOffset = new Vector2(hrvRect.x + (hrvRect.width - sessionTimeRect.width) / 2, hrvRect.y + hrvRect.height * 0.05f);
            if (pixelOffset.x < hrvRect.x)
            {
                hrvSessionTime.fontSize = 12;
                sessionTimeRect = hrvSessionTime.GetScreenRect();
                pixelOffset.x = hrvRect.x + (hrvRect.width - sessionTimeRect.width) / 2;
            }
            hrvSessionTime.pixelOffset = pixelOffset;
        }

        if (sessionTimeRemain != null)
        {
            sessionTimeRemain.pixelOffset = new Vector2(hrvRect.x + (hrvRect.width - sessionTimeRemRect.width) / 2, hrvRect.y + hrvRect.height * 0.8f);
        }
    }

    void Update()
    {
        // Calc.TargetOpacity moves opacity a step toward the target each frame.
        if (opacity != targetOpacity)
        {
            opacity = Calc.TargetOpacity(opacity, targetOpacity);
        }

        if (!paused)
        {
            // When linkProp is MAX, no server property is read, so the value changes only through
            // the CurrentValue setter.
            if (linkProp != ServerData.LinkProperty.MAX)
            {
                CurrentValue = ServerData.GetRangedProp(linkProp);
            }
        }
    }

    public float CurrentValue
    {
        get
        {
            return currentValue;
        }
        set
        {
            // The value is clamped to 0..1, and the update is skipped when it is approximately
            // unchanged. Otherwise only the dot's x is recomputed with the same formula as
            // LayoutAll; its y and size come from the last layout.
            value = Mathf.Clamp01(value);
            if (Mathf.Approximately(currentValue, value))
            {
                return;
            }
            currentValue = value;
            float r_value = Mathf.Clamp01((currentValue - valueMin) / (valueMax - valueMin));
            dotRect.x = sliderRect.x + sliderRect.width * r_value - dotRect.width / 2;
            hrvDot.pixelInset = dotRect;
        }
    }

    /// <summary>
    /// Stops Update from pulling server values. CurrentValue can still be set directly, and opacity
    /// still eases.
    /// </summary>
    public void Pause()
    {
        paused = true;
    }

    public void Resume()
    {
        paused = false;
    }

    /// <summary>
    /// Read-only in effect, because the setter does nothing.
    /// </summary>
    public bool IsPaused
    {
        get { return paused; }
        private set { }
    }

    /// <summary>
    /// Draws the middle label and, while opacity is below 1, overlays opacityCover across the whole
    /// widget. For example, opacity 0.3 gives the cover alpha 0.7.
    /// </summary>
    void OnGUI()
    {
        if (visible)
        {
            GUI.Label(Calc.RectToGUI(middleLabelRect), middleLabel, middleLabelStyle);

            if (opacity != 1.0f)
            {
                GUI.color = new Color(1, 1, 1, 1 - opacity);
                GUI.DrawTexture(Calc.RectToGUI(hrvRect), opacityCover);
            }
        }
    }

    protected bool visible = true;

    /// <summary>
    /// Acts only on a change of state. Showing restores the background according to
    /// isBackgroundVisible and the average and session labels according to isLabelsVisible, and
    /// turns the rest on. Hiding disables every element. Setting the same value again only stores
    /// it.
    /// </summary>
    public bool Visible
    {
        get { return visible; }
        set
        {
            if ((!visible) && value)
            {
                hrvBackground.enabled = isBackgroundVisible;
                hrvBar.enabled = true;
                hrvDot.enabled = true;
                hrvMin.enabled = true;
                hrvMax.enabled = true;

                if (hrvAverage != null)
                {
                    hrvAverage.enabled = isLabelsVisible;
                }
                if (hrvSessionTime != null)
                {
                    hrvSessionTime.enabled = isLabelsVisible;
                }
                if (sessionTimeRemain != null)
                {
                    sessionTimeRemain.enabled = true;
                }
            }
            else if (visible && (!value))
            {
                hrvBackground.enabled = false;
                hrvBar.enabled = false;
                hrvDot.enabled = false;
                hrvMin.enabled = false;
                hrvMax.enabled = false;

                if (hrvAverage != null)
                {
                    hrvAverage.enabled = false;
                }
                if (hrvSessionTime != null)
                {
                    hrvSessionTime.enabled = false;
                }
                if (sessionTimeRemain != null)
                {
                    sessionTimeRemain.enabled = false;
                }
            }
            visible = value;
        }
    }

    /// <summary>
    /// Adds the offset to each element's current inset or offset, so it moves the existing layout
    /// rather than recomputing it. The cached rectangles are rewritten too, so later CurrentValue
    /// writes and LayoutAll or DynamicLabelsLayout calls, which start from hrvRect, keep the shift.
    /// </summary>
    public void ApplyOffset(Vector2 offset)
    {
        var tmp = hrvBackground.pixelInset;
        tmp.x += offset.x;
        tmp.y += offset.y;
        // hrvRect is taken from the background's inset, so the two stay equal.
        hrvRect = tmp;
        hrvBackground.pixelInset = tmp;

        tmp = hrvBar.pixelInset;
        tmp.x += offset.x;
        tmp.y += offset.y;
        sliderRect = tmp;
        hrvBar.pixelInset = tmp;

        tmp = hrvDot.pixelInset;
        tmp.x += offset.x;
        tmp.y += offset.y;
        dotRect = tmp;
        hrvDot.pixelInset = tmp;

        // The middle label has no component of its own; OnGUI reads this rectangle.
        middleLabelRect.x += offset.x;
        middleLabelRect.y += offset.y;

        var tmp2 = hrvMin.pixelOffset;
        tmp2.x += offset.x;
        tmp2.y += offset.y;
        hrvMin.pixelOffset = tmp2;

        tmp2 = hrvMax.pixelOffset;
        tmp2.x += offset.x;
        tmp2.y += offset.y;
        hrvMax.pixelOffset = tmp2;

        if (hrvAverage != null)
        {
            tmp2 = hrvAverage.pixelOffset;
            tmp2.x += offset.x;
            tmp2.y += offset.y;
            hrvAverage.pixelOffset = tmp2;
        }

        if (hrvSessionTime != null)
        {
            tmp2 = hrvSessionTime.pixelOffset;
            tmp2.x += offset.x;
            tmp2.y += offset.y;
            hrvSessionTime.pixelOffset = tmp2;
        }

        if (sessionTimeRemain != null)
        {
            tmp2 = sessionTimeRemain.pixelOffset;
            tmp2.x += offset.x;
            tmp2.y += offset.y;
            sessionTimeRemain.pixelOffset = tmp2;
        }
    }

    private bool isLabelsVisible = true;

    /// <summary>
    /// Reads true only when the flag is set and the average or session label exists. Setting it
    /// switches those two labels (not sessionTimeRemain) and lays the labels out again.
    /// </summary>
    public bool IsLabelsVisible
    {
        get
        {
            return (isLabelsVisible && ((hrvAverage != null) || (hrvSessionTime != null)));
        }
        set
        {
            if (isLabelsVisible != value)
            {
                isLabelsVisible = value;
                if (hrvAverage != null)
                {
                    hrvAverage.enabled = value;
                }
                if (hrvSessionTime != null)
                {
                    hrvSessionTime.enabled = value;
                }
                DynamicLabelsLayout();
            }
        }
    }

    private bool isBackgroundVisible = true;

    /// <summary>
    /// The background is enabled only while the widget is also visible; the Visible setter reads
    /// this flag when showing the widget again.
    /// </summary>
    public bool IsBackgroundVisible
    {
        get { return isBackgroundVisible; }
        set
        {
            if (isBackgroundVisible !=value)
            {
                isBackgroundVisible = value;
                hrvBackground.enabled = (visible && value);
            }
        }
    }
}
