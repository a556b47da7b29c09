using System;
using TeldeTix.Links;
using TeldeTix.UnityEngine;
using UnityEngine;
using Event = UnityEngine.Event;

namespace TeldeTix
{
  /// <summary>
  /// Slider graph displays HRV measurements.
  /// </summary>
  public class SliderGraph : MonoBehaviour
  {
    //visual elements
    private Texture hrvBackground;
    private Rect hrvBackgroundRect;
    private Texture hrvBar;
    private Rect hrvBarRect;
    private Texture hrvDot;
    private Rect hrvDotRect;

    private GUIText hrvMin, hrvMax, hrvAverage, hrvSessionTime;

    private GUIText sessionTimeRemain;

    /// <summary>
    /// Area in which HRV is rendered.
    /// </summary>
    public Rect hrvRect = new Rect (650, 0, 400, 150);

    /// <summary>
    /// Fixed width of HRV bar in percents.
    /// </summary>
    public float hrvBarPercent = 0.5f;

    /// <summary>
    /// Fixed width of sliding dot in percents.
    /// </summary>
    public float hrvDotPercent = 0.16f;

    //values
    /// <summary>
    /// Minimum value of HRV.
    /// </summary>
    public float valueMin = 0;

    /// <summary>
    /// Maximum value of HRV.
    /// </summary>
    public float valueMax = 1;

    private float lastValue = -0.1f;
    private float currentValue;

    private Rect sliderRect = new Rect (0, 0, 0, 0);
    private Rect dotRect = new Rect (0, 0, 0, 0);

    private bool paused = false;

    private float opacity = 1;

    /// <summary>
    /// Target opacity level. 1 Means opaque, 0 - totally transparent.
    /// </summary>
    public float targetOpacity = 1;

    /// <summary>
    /// Texture for opacity cover.
    /// It is drawn over of the movable control of the graph to show restriction on the control.
    /// </summary>
    public Texture opacityCover;


    /// <summary>
    /// Link property whose value drawn on the slider.
    /// </summary>
    public ILinkProperty linkProp;

    //MiddleLabel
    private Rect middleLabelRect;
    private TeldeTix.UnityEngine.GUIStyle middleLabelStyle = new TeldeTix.UnityEngine.GUIStyle ();
    private string middleLabel;

    private int spaceBetweenHRVMinMaxLabels = 4;
    private int defaultHRVMinMaxLabelsFontSize = 13;

    private int lastScreenWidth, lastScreenHeight;

    private FontProvider FontProvider
    {
      get
      {
        if (fontProvider != null)
        {
          return fontProvider;
        }

        FontProvider.ScreenFixedSize? fixedSize = null;

        if (screenFixedSize.Height > 0)
        {
          fixedSize = new FontProvider.ScreenFixedSize
          {
            Width = screenFixedSize.Width,
            Height = screenFixedSize.Height,
          };
        }

        fontProvider = new DinFontProvider(fixedSize);

        return fontProvider;
      }
    }

    private FontProvider fontProvider;

    private struct Label
    {
      public string FullText;
      public string ShortenedText;
    }
    private Label minLabel;
    private Label maxLabel;

    /// <summary>
    /// Texture on which graph is rendered. If it is null - graphics will be rendered on the screen.
    /// </summary>
    public RenderTexture TargetTexture { get; set; }

    public struct ScreenSize
    {
      public int Width;
      public int Height;
    }

    private ScreenSize screenFixedSize;

    /// <summary>
    /// Sets screen size for which the pixel offsets are calculated. By default it we take the screen size from Screen class.
    /// But sometimes when we need to render to RenderTexture we need a different size, so we can set it here.
    /// </summary>
    public ScreenSize? ScreenFixedSize
    {
      set
      {
        screenFixedSize = new ScreenSize();
        if (value.HasValue && value.Value.Width > 0 && value.Value.Height > 0)
        {
          screenFixedSize.Width = value.Value.Width;
          screenFixedSize.Height = value.Value.Height;
        }
        fontProvider = null;

        if (hrvMin != null)
        {
          hrvMin.ScreenWidth = screenFixedSize.Width;
          hrvMin.ScreenHeight = screenFixedSize.Height;
          hrvMin.FontProvider = FontProvider;
        }

        if (hrvMax != null)
        {
          hrvMax.ScreenWidth = screenFixedSize.Width;
          hrvMax.ScreenHeight = screenFixedSize.Height;
          hrvMax.FontProvider = FontProvider;
        }

        if (hrvAverage != null)
        {
          hrvAverage.ScreenWidth = screenFixedSize.Width;
          hrvAverage.ScreenHeight = screenFixedSize.Height;
          hrvAverage.FontProvider = FontProvider;
        }

        if (hrvSessionTime != null)
        {
          hrvSessionTime.ScreenWidth = screenFixedSize.Width;
          hrvSessionTime.ScreenHeight = screenFixedSize.Height;
          hrvSessionTime.FontProvider = FontProvider;
        }

        if (sessionTimeRemain != null)
        {
          sessionTimeRemain.ScreenWidth = screenFixedSize.Width;
          sessionTimeRemain.ScreenHeight = screenFixedSize.Height;
          sessionTimeRemain.FontProvider = FontProvider;
        }

        middleLabelStyle.font = FontProvider.GetFont (14);
      }
    }

    void Awake ()
    {
      AverageLabelText = "";

      hrvMax = new GUIText ();
      hrvMax.Anchor = TextAnchor.LowerRight;
      hrvMax.FontProvider = FontProvider;
      hrvMax.MaximalFontSize = defaultHRVMinMaxLabelsFontSize;
      hrvMax.Color = Color.white;
      hrvMax.ScreenWidth = screenFixedSize.Width;
      hrvMax.ScreenHeight = screenFixedSize.Height;

      hrvMin = new GUIText ();
      hrvMin.Anchor = TextAnchor.LowerLeft;
      hrvMin.FontProvider = FontProvider;
      hrvMin.MaximalFontSize = defaultHRVMinMaxLabelsFontSize;
      hrvMin.Color = Color.white;
      hrvMin.ScreenWidth = screenFixedSize.Width;
      hrvMin.ScreenHeight = screenFixedSize.Height;

      hrvBackground = Resources.Load<Texture> ("gui/hrv_bg");
      hrvBar = Resources.Load<Texture> ("gui/hrv_bar");
      hrvDot = Resources.Load<Texture> ("gui/hrv_dot");
    }

    void Start ()
    {
      LayoutAll ();

      middleLabelStyle.font = FontProvider.GetFont (14);
      middleLabelStyle.normal.textColor = new Color (1f, 1f, 1f, 1f);
      middleLabelStyle.alignment = TextAnchor.LowerCenter;
      middleLabel = "";
    }

    private int ScreenHeight
    {
      get
      {
        if (screenFixedSize.Height <= 0)
        {
          return Screen.height;
        }
        return screenFixedSize.Height;
      }
    }

    /// <summary>
    /// Layouts all UI elements of the slider and labels.
    /// </summary>
    public void LayoutAll ()
    {
      hrvBackgroundRect = hrvRect;
      // hrvRect is in bottom-up pixel space while IMGUI draws top-down, so y is flipped: with a
      // 1080 screen and hrvRect (650, 0, 400, 150) the background lands at y = 1080 - 150 = 930.
      hrvBackgroundRect.y = ScreenHeight - (hrvRect.y + hrvRect.height);

      // The bar keeps its texture aspect ratio; a 400x40 texture gives ratio 10, so a 200 wide bar
      // is 20 high. Without a texture the ratio falls back to 1, giving a square bar.
      float barRatio = hrvBar != null ? ((hrvBar.width * 1f) / hrvBar.height) : 1;
      float barWidth = hrvBarPercent * hrvRect.width;
      float barHeight = barWidth / barRatio;

      //bar
      sliderRect = new Rect (hrvRect.x + (hrvRect.width - barWidth) / 2,
        hrvRect.y + (hrvRect.height - barHeight) / 2, barWidth, barHeight);
      hrvBarRect = sliderRect;
      hrvBarRect.y = ScreenHeight - (sliderRect.y + sliderRect.height);

      //dot
      float dotRatio = hrvDot != null ? (hrvDot.width * 1f) / hrvDot.height : 1;
      float dotWidth = hrvDotPercent * hrvRect.width;
      float dotHeight = dotWidth / dotRatio;

      dotRect = new Rect (sliderRect.x, sliderRect.y + sliderRect.height / 2 - dotHeight / 2, dotWidth, dotHeight);

      // The value is normalised to 0..1 and clamped so the dot never leaves the bar; valueMax
      // equal to valueMin divides by zero, and the resulting NaN or infinity reaches the clamp.
      float dotX0 = Mathf.Clamp01 ((currentValue - valueMin) / (valueMax - valueMin));
      // The dot centre sits on the value position, so at 0 and 1 half the dot hangs past the bar
      // ends. Example: bar x 750, width 200, value 0.25, dot 64 wide gives x = 750 + 50 - 32 =
      // 768.
      dotRect.x = sliderRect.x + sliderRect.width * dotX0 - dotRect.width / 2;

      hrvDotRect = dotRect;
      hrvDotRect.y = ScreenHeight - (dotRect.y + dotRect.height);

      //labels
      float labelsYOffset = sliderRect.height * 0.3f;

      //Min, Max
      hrvMin.PixelOffset = new Vector2 (sliderRect.x, sliderRect.y + sliderRect.height + labelsYOffset);
      hrvMax.PixelOffset = new Vector2 (sliderRect.x + sliderRect.width, sliderRect.y + sliderRect.height + labelsYOffset);

      // Runs after the min and max offsets are set, because the overlap test depends on where both
      // labels sit.
      CheckMinMaxLabels ();

      //Middle label
      Vector2 middleLabelSize = middleLabelStyle.CalcSize (new GUIContent (middleLabel));
      middleLabelRect = new Rect (sliderRect.x + sliderRect.width / 2 - middleLabelSize.x / 2,
        sliderRect.y + sliderRect.height + labelsYOffset, middleLabelSize.x, middleLabelSize.y);

      // The dynamic labels are laid out last because they read the sizes of labels already placed.
      DynamicLabelsLayout ();

      // Resets lastValue so the next Update does not skip the dot move even when the value is
      // unchanged; -0.1 sits below the default 0..1 range.
      lastValue = -0.1f;
    }

    /// <summary>
    /// Layouts the dynamic labels.
    /// </summary>
    public void DynamicLabelsLayout ()
    {
      // Stays true unless the session time label is found to clash with the restricted area and
      // both labels are moved to share one row.
      bool doDefaultAverageLayout = true;

      if (hrvAverage != null)
      {
        hrvAverage.MaximalWidth = hrvRect.width;
      }

      if (hrvSessionTime != null)
      {
        hrvSessionTime.PixelOffset = new Vector2 (hrvRect.x + (hrvRect.width - hrvSessionTime.Size.x) / 2,
          hrvRect.y + hrvRect.height * 0.05f);

        if (hrvAverage != null && areaRestrictedFromUse.HasValue)
        {
          // When the session time label overlaps the restricted area, the average and session time
          // labels are put side by side on one line at 40% of the graph height instead of being
          // stacked.
          if (hrvSessionTime.GUIRect.Overlaps (areaRestrictedFromUse.Value))
          {
            float labelMiddleY = hrvRect.y + hrvRect.height * 0.4f;

            // The height left for the labels is the gap between the restricted area and the label
            // middle line, converted into the restricted area's top-down coordinates.
            hrvAverage.MaximalHeight = areaRestrictedFromUse.Value.y - (ScreenHeight - labelMiddleY);
            hrvSessionTime.MaximalHeight = hrvAverage.MaximalHeight;

            hrvSessionTime.MaximalWidth = hrvRect.width - hrvAverage.Size.x;

            float maxHeight = hrvSessionTime.Size.y;
            float minHeight = hrvAverage.Size.y;

            // After this swap maxHeight holds the smaller label height and minHeight the larger
            // one, so the names are reversed against their contents.
            if (maxHeight > minHeight)
            {
              maxHeight = hrvAverage.Size.y;
              minHeight = hrvSessionTime.Size.y;
            }

            hrvAverage.Anchor = TextAnchor.MiddleLeft;
            hrvSessionTime.Anchor = TextAnchor.MiddleLeft;

            // The gap between the two labels is 42% of the smaller label height, capped by the
            // width still free in hrvRect so the row fits.
            float space = Mathf.Min (maxHeight * 0.42f,
              hrvRect.width - hrvSessionTime.Size.x - hrvAverage.Size.x);

            float contentWidth = hrvAverage.Size.x + hrvSessionTime.Size.x + space;

            float y = labelMiddleY - minHeight / 2;
            hrvAverage.PixelOffset = new Vector2 (hrvRect.x + (hrvRect.width - contentWidth) / 2, y);
            // The session time label starts right after the average label's right edge plus the
            // gap, so the average must be placed first.
            hrvSessionTime.PixelOffset = new Vector2 (hrvAverage.ScreenRect.xMax + space, y);

            doDefaultAverageLayout = false;
          }
        }

        if (doDefaultAverageLayout)
        {
          // Clears the limits set by the side-by-side layout so a later layout without the
          // restriction gets full size again.
          hrvSessionTime.Anchor = TextAnchor.LowerLeft;
          hrvSessionTime.MaximalHeight = null;
          hrvSessionTime.MaximalWidth = null;
        }
      }

      //place
      if (doDefaultAverageLayout && hrvAverage != null)
      {
        hrvAverage.Anchor = TextAnchor.UpperLeft;
        // In the stacked layout the average uses the lower 40% of the graph, less the session time
        // label height when that label exists.
        hrvAverage.MaximalHeight = hrvRect.height * 0.4f - (hrvSessionTime != null ? hrvSessionTime.Size.y : 0);
        hrvAverage.PixelOffset = new Vector2 (hrvRect.x + (hrvRect.width - hrvAverage.Size.x) / 2,
                                                    hrvRect.y + hrvRect.height * 0.4f);
      }

      if (sessionTimeRemain != null)
      {
        sessionTimeRemain.PixelOffset = new Vector2 (hrvRect.x + (hrvRect.width - sessionTimeRemain.Size.x) / 2,
          hrvRect.y + hrvRect.height * 0.8f);
      }
    }

    /// <summary>
    /// A null value means no restricted area, and the default stacked layout is always used.
    /// </summary>
    private Rect? areaRestrictedFromUse;

    /// <summary>
    /// Last "hard" restricted are from use for graph UI.
    /// </summary>
    public Rect? AreaRestrictedFromUse
    {
      get
      {
        return areaRestrictedFromUse;
      }
      set
      {
        areaRestrictedFromUse = value;
        // Setting the area lays the labels out again at once, so callers need not call
        // DynamicLabelsLayout themselves.
        DynamicLabelsLayout ();
      }
    }

    /// <summary>
    /// Applies the offset to all UI elements.
    /// </summary>
    /// <param name="offset">Offset.</param>
    public void ApplyOffset (Vector2 offset)
    {
      hrvRect.x += offset.x;
      hrvRect.y += offset.y;

      hrvBackgroundRect.x += offset.x;
      // The background rect is already flipped to top-down coordinates, so the y offset is
      // subtracted here while the bottom-up rects add it.
      hrvBackgroundRect.y -= offset.y;

      Vector2 newPos;

      if (hrvMin != null)
      {
        newPos = hrvMin.PixelOffset;
        newPos.x += offset.x;
        newPos.y += offset.y;

        hrvMin.PixelOffset = newPos;
      }

      if (hrvMax != null)
      {
        newPos = hrvMax.PixelOffset;
        newPos.x += offset.x;
        newPos.y += offset.y;

        hrvMax.PixelOffset = newPos;
      }

      if (hrvAverage != null)
      {
        newPos = hrvAverage.PixelOffset;
        newPos.x += offset.x;
        newPos.y += offset.y;

        hrvAverage.PixelOffset = newPos;
      }

      if (hrvSessionTime != null)
      {
        newPos = hrvSessionTime.PixelOffset;
        newPos.x += offset.x;
        newPos.y += offset.y;

        hrvSessionTime.PixelOffset = newPos;
      }

      if (sessionTimeRemain != null)
      {
        newPos = sessionTimeRemain.PixelOffset;
        newPos.x += offset.x;
        newPos.y += offset.y;

        sessionTimeRemain.PixelOffset = newPos;
      }

      //bar
      sliderRect.x += offset.x;
      sliderRect.y += offset.y;

      hrvBarRect = sliderRect;
      // Bar and dot draw rects are rebuilt from the moved bottom-up rects, not shifted directly,
      // so they keep following the current screen height.
      hrvBarRect.y = ScreenHeight - (sliderRect.y + sliderRect.height);

      //dot
      dotRect.x += offset.x;
      dotRect.y += offset.y;

      hrvDotRect = dotRect;
      hrvDotRect.y = ScreenHeight - (dotRect.y + dotRect.height);

      //middle label
      middleLabelRect.x += offset.x;
      middleLabelRect.y += offset.y;

      CheckMinMaxLabels();
    }

    private void CheckMinMaxLabels()
    {
      if (hrvMin != null)
      {
        hrvMin.Text = minLabel.FullText;
      }

      if (hrvMax != null)
      {
        hrvMax.Text = maxLabel.FullText;
      }

      if (hrvMin == null || hrvMax == null)
      {
        return;
      }

      // The font size limits are reset first so a cap from an earlier overlap does not linger once
      // there is room again.
      hrvMin.MaximalFontSize = defaultHRVMinMaxLabelsFontSize;
      hrvMax.MaximalFontSize = defaultHRVMinMaxLabelsFontSize;

      hrvMin.MaximalWidth = sliderRect.width;
      hrvMax.MaximalWidth = sliderRect.width;

      // Shrinks in three steps: full texts, then shortened texts, then each label limited to half
      // the bar width minus the spacing.
      if (hrvMin.GUIRect.Overlaps(hrvMax.GUIRect))
      {
        //try shortened
        hrvMin.Text = minLabel.ShortenedText;
        hrvMax.Text = maxLabel.ShortenedText;

        if (hrvMin.GUIRect.Overlaps(hrvMax.GUIRect))
        {
          // spaceBetweenHRVMinMaxLabels / 2 is integer division, so with 4 each label gets half
          // the bar width minus 2 px.
          hrvMin.MaximalWidth = sliderRect.width / 2 - spaceBetweenHRVMinMaxLabels / 2;
          hrvMax.MaximalWidth = sliderRect.width / 2 - spaceBetweenHRVMinMaxLabels / 2;

          // When both labels ended up at different sizes, both are capped to the smaller size so
          // they look alike; a size of 0 is skipped.
          if (hrvMin.ActualFontSize > 0 && hrvMax.ActualFontSize > 0 && hrvMin.ActualFontSize != hrvMax.ActualFontSize)
          {
            int fs = Mathf.Min(hrvMin.ActualFontSize, hrvMax.ActualFontSize);
            hrvMin.MaximalFontSize = fs;
            hrvMax.MaximalFontSize = fs;
          }
        }
      }
    }

    /// <summary>
    /// Gets the vacant area on the rendered screen. This area is bounded by hrvRect from one side and by GUIText Rects from the other.
    /// So we can estimate the maximal available free space on the screen and make decision.
    /// </summary>
    /// <value>The vacant area screen rect.</value>
    public Rect VacantAreaScreenRect
    {
      get
      {
        Rect a = hrvRect;
        // The vacant area starts below the lowest visible min or max label and keeps hrvRect's
        // bottom edge, so only its top moves down.
        if (hrvMin.Visible)
        {
          float maxY = hrvMin.ScreenRect.yMax;
          if (a.y < maxY)
          {
            a.y = maxY;
            a.yMax = hrvRect.yMax;
          }
        }

        if (hrvMax.Visible)
        {
          float maxY = hrvMax.ScreenRect.yMax;
          if (a.y < maxY)
          {
            a.y = maxY;
            a.yMax = hrvRect.yMax;
          }
        }
        return a;
      }
    }

    /// <summary>
    /// Updates the graph with the data of Link.
    /// </summary>
    void Update ()
    {
      // A screen size change makes the text labels measure themselves again, since their sizes
      // depend on the screen size.
      if (lastScreenWidth != Screen.width || lastScreenHeight != Screen.height)
      {
        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;

        if (hrvSessionTime != null)
        {
          hrvSessionTime.CalcSize ();
        }

        if (hrvAverage != null)
        {
          hrvAverage.CalcSize ();
        }

        if (sessionTimeRemain != null)
        {
          sessionTimeRemain.CalcSize ();
        }
      }

      if (opacity != targetOpacity)
      {
        // Opacity moves toward the target a step per frame, and it keeps fading even while paused.
        opacity = Calc.TargetOpacity (opacity, targetOpacity);
      }

      if (paused)
      {
        return;
      }

      // With no link property or no ranged result the value is 0, so the dot falls back to
      // valueMin's side.
      currentValue = linkProp != null && linkProp.RangedResult != null ? linkProp.RangedResult.Value : 0;

      // Exact float comparison; the dot is moved only when the value really changed.
      if (lastValue == currentValue)
      {
        return;
      }

      lastValue = currentValue;
      float dotX0 = Mathf.Clamp01 ((currentValue - valueMin) / (valueMax - valueMin));
      dotRect.x = sliderRect.x + sliderRect.width * dotX0 - dotRect.width / 2;

      hrvDotRect = dotRect;
      hrvDotRect.y = ScreenHeight - (dotRect.y + dotRect.height);
    }

    /// <summary>
    /// Pause this instance.
    /// </summary>
    public void Pause ()
    {
      paused = true;
    }

    /// <summary>
    /// Resume this instance.
    /// </summary>
    public void Resume ()
    {
      paused = false;
    }

    /// <summary>
    /// Gets a value indicating whether this instance is paused.
    /// </summary>
    /// <value><c>true</c> if this instance is paused; otherwise, <c>false</c>.</value>
    public bool IsPaused
    {
      get
      {
        return paused;
      }
      private set
      { }
    }

    /// <summary>
    /// GUI color applied to the graph rendering. This property is used if we don't rendering directly on the screen
    /// but to a texture and there need to be applied some post process effect. If the value hasn't been set or is null
    /// the graph rendered normally.
    /// </summary>
    /// <value>The GUI color.</value>
    public Color? GUIColor { get; set; }

    /// <summary>
    /// Setting it to <c>true</c> will skip rendering on GUI event.
    /// </summary>
    public bool SkipOnGUI { get; set; }

    //
    // I N T E R F A C E
    //
    private RenderTexture previousActiveTexture;

    private void BeginRenderTextureGUI (RenderTexture targetTexture)
    {
      // RenderTexture.active is switched only during Repaint, because only that IMGUI event draws
      // pixels; layout and input events keep the current target.
      if (Event.current.type == EventType.Repaint)
      {
        previousActiveTexture = RenderTexture.active;
        if (targetTexture != null)
        {
          RenderTexture.active = targetTexture;
          // The texture is cleared to transparent black, colour only, so each repaint starts from
          // an empty image.
          GL.Clear (false, true, new Color (0, 0, 0, 0));
        }
      }
    }

    private void EndRenderTextureGUI ()
    {
      if (Event.current.type == EventType.Repaint)
      {
        // Restores the target saved in BeginRenderTextureGUI; the two must be paired in the same
        // Repaint event.
        RenderTexture.active = previousActiveTexture;
      }
    }

    /// <summary>
    /// Draws the GUI.
    /// </summary>
    void OnGUI ()
    {
      if (SkipOnGUI)
      {
        return;
      }

      DrawGUI ();
    }

    private Rect RectToGUI(Rect screenRect)
    {
      // Flips a bottom-up rect to IMGUI's top-down space using the fixed screen height when one is
      // set.
      screenRect.y = ScreenHeight - screenRect.y - screenRect.height;
      return screenRect;
    }

    /// <summary>
    /// Draws the GUI.
    /// </summary>
    public void DrawGUI ()
    {
      if (!visible)
      {
        return;
      }

      RenderTexture targetTexture = TargetTexture;
      if (targetTexture != null)
      {
        BeginRenderTextureGUI (targetTexture);
      }

      global::UnityEngine.GUI.depth = 301;

      if (GUIColor.HasValue)
      {
        // GUI.color is set here and not restored, so it still applies to IMGUI drawing after this
        // call.
        global::UnityEngine.GUI.color = GUIColor.Value;
      }

      //bg
      if (hrvBackground != null)
      {
        global::UnityEngine.GUI.DrawTexture (hrvBackgroundRect, hrvBackground);
      }

      //bar
      if (hrvBar != null)
      {
        global::UnityEngine.GUI.DrawTexture (hrvBarRect, hrvBar);
      }

      //dot
      if (hrvDot != null)
      {
        global::UnityEngine.GUI.DrawTexture (hrvDotRect, hrvDot);
      }

      hrvMin.Render ();
      hrvMax.Render ();

      if (hrvAverage != null)
      {
        hrvAverage.Render ();
      }

      if (hrvSessionTime != null)
      {
        hrvSessionTime.Render ();
      }

      if (sessionTimeRemain != null)
      {
        sessionTimeRemain.Render ();
      }

      // middleLabelRect is kept in bottom-up coordinates and flipped only when drawn.
      global::UnityEngine.GUI.Label (RectToGUI (middleLabelRect), middleLabel, middleLabelStyle.Internal);

      // The cover over hrvRect gets alpha 1 - opacity: at opacity 0.25 it is drawn at 0.75 alpha,
      // and at 1 it is not drawn.
      if (opacity != 1)
      {
        global::UnityEngine.GUI.color = new Color(1, 1, 1, 1 - opacity);
        global::UnityEngine.GUI.DrawTexture (RectToGUI (hrvRect), opacityCover);
      }

      if (targetTexture != null)
      {
        EndRenderTextureGUI ();
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the graph is visible or not.
    /// </summary>
    /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
    public bool Visible
    {
      get
      {
        return visible;
      }
      set
      {
        // Label visibility changes only on a real visible/hidden change; the average and session
        // time labels also follow isLabelsVisible, while the remaining-time label does not.
        if (!visible && value)
        {
          hrvMin.Visible = true;
          hrvMax.Visible = true;

          if (hrvAverage != null)
          {
            hrvAverage.Visible = isLabelsVisible;
          }
          
          if (hrvSessionTime != null)
          {
            hrvSessionTime.Visible = isLabelsVisible;
          }

          if (sessionTimeRemain != null)
          {
            sessionTimeRemain.Visible = true;
          }
        }
        else if (visible && !value)
        {
          hrvMin.Visible = false;
          hrvMax.Visible = false;

          if (hrvAverage != null)
          {
            hrvAverage.Visible = false;
          }
          
          if (hrvSessionTime != null)
          {
            hrvSessionTime.Visible = false;
          }

          if (sessionTimeRemain != null)
          {
            sessionTimeRemain.Visible = false;
          }
        }

        visible = value;
      }
    }

    public string MinLabelFullText
    {
      get
      {
        return minLabel.FullText;
      }
      set
      {
        minLabel.FullText = value;
        // Sets the shown text at once; the next CheckMinMaxLabels may still swap it for the
        // shortened text.
        hrvMin.Text = value;
      }
    }

    public string MinLabelShortenedText
    {
      get
      {
        return minLabel.ShortenedText;
      }
      set
      {
        minLabel.ShortenedText = value;
      }
    }

    public string MaxLabelFullText
    {
      get
      {
        return maxLabel.FullText;
      }
      set
      {
        maxLabel.FullText = value;
        hrvMax.Text = value;
      }
    }

    public string MaxLabelShortenedText
    {
      get
      {
        return maxLabel.ShortenedText;
      }
      set
      {
        maxLabel.ShortenedText = value;
      }
    }

    public string MinLabel
    {
      get
      {
        return hrvMin.Text;
      }
      set
      {
        // Changes only the shown text, not the stored full or shortened text, so the next
        // CheckMinMaxLabels replaces it.
        hrvMin.Text = value;
      }
    }

    public string MaxLabel
    {
      get
      {
        return hrvMax.Text;
      }
      set
      {
        hrvMax.Text = value;
      }
    }

    /// <summary>
    /// Gets or sets the text on session time remaining label. 
    /// To disable label see <see cref="DisableSessionTimeRemainLabel" />
    /// </summary>
    /// <value></value>
    public string SessionTimeRemainLabelText
    {
      get
      {
        if (sessionTimeRemain == null)
        {
          return null;
        }
        return sessionTimeRemain.Text;
      }
      set
      {
        // The label is created lazily on first set and takes the current visibility, font provider
        // and fixed screen size.
        if (sessionTimeRemain == null)
        {
          sessionTimeRemain = new GUIText ();
          sessionTimeRemain.Anchor = TextAnchor.LowerLeft;
          sessionTimeRemain.FontProvider = FontProvider;
          sessionTimeRemain.MaximalFontSize = 16;
          sessionTimeRemain.Color = new Color (1, 1, 1, 0.8f);
          sessionTimeRemain.Visible = visible;
          sessionTimeRemain.ScreenWidth = screenFixedSize.Width;
          sessionTimeRemain.ScreenHeight = screenFixedSize.Height;
        }

        sessionTimeRemain.Text = value;
      }
    }

    /// <summary>
    /// Disables the session time remain label.
    /// </summary>
    public void DisableSessionTimeRemainLabel ()
    {
      // Dropping the label turns it off; setting SessionTimeRemainLabelText later creates it again
      // with default styling.
      sessionTimeRemain = null;
    }

    public bool SessionTimeRemainLabelEnabled
    {
      get
      {
        return sessionTimeRemain != null;
      }
    }

    /// <summary>
    /// Gets or sets the average label text. To disable label see <see cref="DisableAverageLabel" />
    /// </summary>
    /// <value></value>
    public string AverageLabelText
    {
      get
      {
        if (hrvAverage == null)
        {
          return null;
        }
        return hrvAverage.Text;
      }
      set
      {
        if (hrvAverage == null)
        {
          hrvAverage = new GUIText ();
          hrvAverage.Anchor = TextAnchor.UpperLeft;
          hrvAverage.FontProvider = FontProvider;
          hrvAverage.MaximalFontSize = 32;
          hrvAverage.Color = Color.white;
          hrvAverage.Visible = visible && isLabelsVisible;
          hrvAverage.ScreenWidth = screenFixedSize.Width;
          hrvAverage.ScreenHeight = screenFixedSize.Height;
        }

        hrvAverage.Text = value;
      }
    }

    /// <summary>
    /// Disables the average label on the graph.
    /// </summary>
    public void DisableAverageLabel ()
    {
      hrvAverage = null;
    }

    public bool AverageLabelEnabled
    {
      get
      {
        return hrvAverage != null;
      }
    }

    /// <summary>
    /// Gets or sets the session time label text. To disable label see <see cref="DisableSessionTimeLabel" />
    /// </summary>
    /// <value></value>
    public string SessionTimeLabelText
    {
      get
      {
        if (hrvSessionTime == null)
        {
          return null;
        }
        return hrvSessionTime.Text;
      }
      set
      {
        if (hrvSessionTime == null)
        {
          hrvSessionTime = new GUIText ();
          hrvSessionTime.Anchor = TextAnchor.LowerLeft;
          hrvSessionTime.FontProvider = FontProvider;
          hrvSessionTime.MaximalFontSize = 13;
          hrvSessionTime.Color = Color.black;
          hrvSessionTime.Visible = visible && isLabelsVisible;
          hrvSessionTime.ScreenWidth = screenFixedSize.Width;
          hrvSessionTime.ScreenHeight = screenFixedSize.Height;
        }

        hrvSessionTime.Text = value;
      }
    }

    /// <summary>
    /// Disables the session time label on the graph.
    /// </summary>
    public void DisableSessionTimeLabel ()
    {
      hrvSessionTime = null;
    }

    public bool SessionTimeLabelEnabled
    {
      get
      {
        return hrvSessionTime != null;
      }
    }

    protected bool visible = true;

    private bool isLabelsVisible = true;

    /// <summary>
    /// Gets or sets a value indicating whether the labels are visible.
    /// </summary>
    /// <value><c>true</c> if this graph is configured with visible labels; otherwise, <c>false</c>.</value>
    public bool IsLabelsVisible
    {
      get
      {
        // Reports false when neither the average nor the session time label exists, whatever was
        // set.
        return isLabelsVisible && (AverageLabelEnabled || SessionTimeLabelEnabled);
      }
      set
      {
        if (isLabelsVisible != value)
        {
          isLabelsVisible = value;

          if (AverageLabelEnabled)
          {
            // Uses the component's enabled flag, not the graph's visible flag.
            hrvAverage.Visible = enabled && value;
          }

          if (SessionTimeLabelEnabled)
          {
            hrvSessionTime.Visible = enabled && value;
          }
        }
      }
    }
  }
}
