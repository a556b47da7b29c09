using UnityEngine;

namespace TeldeTix.Widgets.Primitives {
  using GUI = global::UnityEngine.GUI;

  /// <summary>
  /// Button without any background, which content consists of an optional
  /// icon and optional text (both combined if both are provided).
  /// 
  /// Primitive GUI button without any fancy, it is just simple button which
  /// fills itself with text and/or icon. This primitive contains only 
  /// essential functionality.
  /// </summary>
  public struct SimpleButton {

    public struct LayoutDetails {
      /// <summary>
      /// Icon location and size relative to content intrinsic size.
      /// </summary>
      public Rect iconRect;
      /// <summary>
      /// Text location and size relative to content intrinsic size.
      /// </summary>
      public Rect textRect;
      /// <summary>
      /// Minimal size required to fit both icon and text with given 
      /// scale value and style.
      /// </summary>
      public Vector2 contentIntrinsicSize;
      /// <summary>
      /// Baseline of text relative to content intrinsic size.
      /// </summary>
      public float textBaseline;
    }

    /// <summary>
    /// Button rect in which button must be placed.
    /// </summary>
    public Rect rect;
    /// <summary>
    /// Text to display
    /// </summary>
    public string text;
    /// <summary>
    /// Icon to display if not pressed
    /// </summary>
    public Texture iconNormal;
    /// <summary>
    /// Icon to display if cursor is hovering over it
    /// </summary>
    public Texture iconHover;
    /// <summary>
    /// This is used to correctly paddle button and 
    /// could be usefull for just padding it by set
    /// icon and text to null
    /// </summary>
    public float scaleFactor;
    /// <summary>
    /// Clickability describes whether button could be
    /// pressed, hovered and other stuff dependant on user
    /// input (Click). Always clickable is same as user input
    /// clickable but button icons and text won't be drawn
    /// with disabled color (of GUI.enabled) being disabled
    /// (in Unity ready to use buttons dissaper when GUI.enabled
    /// is false).
    /// </summary>
    public ButtonClickability clickability;
    /// <summary>
    /// If true button accepts user input to hover it and click it.
    /// </summary>
    public bool acceptsUserInput;
    /// <summary>
    /// Aligns icon and text in content space, that is determined by CalculateContentIntrinsicSize
    /// and ratio between that size and assigned size to "rect" field.
    /// </summary>
    public TextAnchor alignment;
    /// <summary>
    /// Zero or below zero values means not used. (1.0f provides perfect forwarding).
    /// </summary>
    public float iconScaleFactor;

    public bool enabled {
      get { return clickability != ButtonClickability.NotClickable; }
      set { clickability = value ? ButtonClickability.Inheritable : ButtonClickability.NotClickable; }
    }

    /// <summary>
    /// Calculates size of button inner content, it is minimal size of button
    /// which fits both text and icon of given style.
    /// </summary>
    public LayoutDetails CalculateContentIntrinsicSize(GUIStyle style)
    {
      return CalculateContentIntrinsicSize(style, Vector2.zero);
    }

    /// <summary>
    /// Same as CalculateContentIntrinsicSize which doesn't accept icon size, 
    /// but here you can define requested icon size which otherwise is obtained
    /// from icon textures.
    /// </summary>
    public LayoutDetails CalculateContentIntrinsicSize(GUIStyle style, Vector2 iconSize)
    {
      // Sizes, offsets and the baseline here are all relative to the content box's top-left
      // corner, and Render shifts them by the aligned content rect. The box is found by
      // AlignSizeInRect from contentIntrinsicSize.
      LayoutDetails layoutDetails = new LayoutDetails();
      if (iconScaleFactor > 0)
        iconSize *= iconScaleFactor;
      Vector2 textSize = style.CalcSize(new GUIContent(text));
      // Padding scales with line height, so scaleFactor 0.5 with lineHeight 18 gives floor(9) = 9
      // units on every side. With scaleFactor 0 there is no padding at all.
      int padding = Mathf.FloorToInt(scaleFactor * style.lineHeight);
      layoutDetails.contentIntrinsicSize.y = textSize.y + 2 * padding;
      // An icon taller than the text is shrunk to the text height and keeps its aspect ratio. For
      // example, 64x32 against text 16 high becomes 32x16. Width is only derived when both sides
      // are positive, so a zero height never divides.
      if (iconSize.x > 0 && iconSize.y > 0)
        if (iconSize.y > textSize.y)
        {
          var aspectRatio = iconSize.x / iconSize.y;
          iconSize.y = textSize.y;
          iconSize.x = aspectRatio * iconSize.y;
        }
      if (iconNormal != null)
      {
        Vector2 normalIconSize = new Vector2(iconNormal.width, iconNormal.height);
        if (iconScaleFactor > 0)
          normalIconSize *= iconScaleFactor;
        if (normalIconSize.y > textSize.y)
        {
          var aspectRatio = normalIconSize.x / normalIconSize.y;
          normalIconSize.y = textSize.y;
          normalIconSize.x = aspectRatio * normalIconSize.y;
        }
        // The final icon slot is the per-axis maximum of the requested size and both textures.
        // Swapping between the normal and hover icon on hover then never shifts the text.
        iconSize = Vector2.Max(normalIconSize, iconSize);
      }
      if (iconHover != null)
      {
        Vector2 pressedIconSize = new Vector2(iconHover.width, iconHover.height);
        if (iconScaleFactor > 0)
          pressedIconSize *= iconScaleFactor;
        if (pressedIconSize.y > textSize.y)
        {
          var aspectRatio = pressedIconSize.x / pressedIconSize.y;
          pressedIconSize.y = textSize.y;
          pressedIconSize.x = aspectRatio * pressedIconSize.y;
        }
        iconSize = Vector2.Max(pressedIconSize, iconSize);
      }
      // A gap between icon and text is added only when an icon exists. It is the smaller of the
      // icon width and the padding, so with padding 9 and icon 6 the gap is 6.
      layoutDetails.contentIntrinsicSize.x = padding + iconSize.x + textSize.x + padding;
      if (iconSize.x > 0)
      {
        layoutDetails.contentIntrinsicSize.x += iconSize.x < padding ? iconSize.x : padding;
      }
      layoutDetails.iconRect.size = iconSize;
      layoutDetails.iconRect.x    = padding;
      layoutDetails.iconRect.y    = layoutDetails.contentIntrinsicSize.y / 2 - iconSize.y / 2;
      layoutDetails.textRect.size = textSize;
      layoutDetails.textRect.y = padding;
      // Text is right-aligned inside the content box, so any gap space ends up between the icon
      // and the text rather than after the text.
      layoutDetails.textRect.x = layoutDetails.contentIntrinsicSize.x - (textSize.x + padding);
      float? textBaseline = GetTextBaseline(style.font);
      // The font baseline is used only when it fits inside the text's unpadded height. Otherwise,
      // or with no font, the baseline falls back to the bottom padding edge.
      if (textBaseline.HasValue && textBaseline.Value < (textSize.y - style.padding.top - style.padding.bottom))
        layoutDetails.textBaseline = layoutDetails.textRect.y + style.padding.top + textBaseline.Value;
      else
        layoutDetails.textBaseline = layoutDetails.textRect.yMax - style.padding.bottom;
      return layoutDetails;
    }

    public static TextSizeDetails CalcTextSize(GUIStyle style, string text)
    {
      return CalcTextSize(style, new GUIContent(text));
    }

    public static TextSizeDetails CalcTextSize(GUIStyle style, GUIContent content)
    {
      TextSizeDetails result = new TextSizeDetails();
      result.contentSize = style.CalcSize(content);
      float? textBaseline = GetTextBaseline(style.font);
      if (textBaseline.HasValue && textBaseline.Value < result.contentSize.y - style.padding.top - style.padding.bottom)
        result.baseline = style.padding.top + textBaseline.Value;
      else
        result.baseline = result.contentSize.y - style.padding.bottom;
      return result;
    }

    /// <summary>
    /// Keeps a second piece of text on the same baseline as this button's text. The vertical
    /// position comes from the aligned layout, the horizontal position is taken as given, and the
    /// size comes from textSizeDetails.
    /// </summary>
    public Rect AlignText(float textPosX, LayoutDetails sourceLayoutDetails, TextSizeDetails textSizeDetails)
    {
      var positionRect = Utils.AlignSizeInRect(sourceLayoutDetails.contentIntrinsicSize, rect, alignment);
      var textBaselineY = positionRect.y + sourceLayoutDetails.textBaseline;
      positionRect.y    = textBaselineY - textSizeDetails.baseline;
      positionRect.size = textSizeDetails.contentSize;
      positionRect.x    = textPosX;
      return positionRect;
    }

    public ButtonState Render(GUIStyle style, LayoutDetails layoutDetails)
    {
      var contentRect = Utils.AlignSizeInRect(layoutDetails.contentIntrinsicSize, rect, alignment);
      var currentMousePos = Event.current.mousePosition;
      // Moving the mouse to just outside the rect stops GUI.Button from hovering or clicking
      // without disabling it. The real position is restored at the end, so both writes must stay
      // paired.
      if (!acceptsUserInput)
        Event.current.mousePosition = new Vector2(rect.xMax + 1, rect.yMax + 1);
      Vector2 mousePosition = Event.current.mousePosition;
      bool previouslyEnabled = GUI.enabled;
      // UserInputDependant leaves GUI.enabled as the caller set it. The previous value is restored
      // before returning.
      if (clickability == ButtonClickability.NotClickable)
        GUI.enabled = false;
      else if (clickability == ButtonClickability.AlwaysClickable)
        GUI.enabled = true;
      var isHovered = GUI.enabled && rect.Contains(mousePosition);
      Texture icon = isHovered ? (iconHover ?? iconNormal) : iconNormal;
      // The background is drawn first with empty content, and the icon and text are drawn on top.
      // This keeps the layout independent of how the style would place content.
      var clicked = GUI.Button(rect, GUIContent.none, style);
      if (icon != null)
      {
        var iconRect = layoutDetails.iconRect;
        iconRect.x += contentRect.x;
        iconRect.y += contentRect.y;
        GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit);
      }
      var textRect = layoutDetails.textRect;
      textRect.x += contentRect.x;
      textRect.y += contentRect.y;
      // The style is shared, so the backgrounds are cleared to stop the label repainting the
      // button background. The backgrounds and text colour are put back right after the label; an
      // early return between these lines would leave the style altered.
      Texture2D tempTexture = style.normal.background;
      Texture2D tempHoverTexture = style.hover.background;
      style.normal.background = null;
      style.hover.background = null;
      var textColor = style.normal.textColor;
      if (isHovered)
        style.normal.textColor = style.hover.textColor;
      GUI.Label(textRect, text, style);
      style.normal.background = tempTexture;
      style.hover.background = tempHoverTexture;
      style.normal.textColor = textColor;
      GUI.enabled = previouslyEnabled;
      if (!acceptsUserInput)
        Event.current.mousePosition = currentMousePos;
      return clicked ? ButtonState.Pressed : (isHovered ? ButtonState.Hovered : ButtonState.Normal);
    }

    /// <summary>
    /// This will render and return true if button got pressed.
    /// </summary>
    public bool Click(GUIStyle style, LayoutDetails layoutDetails)
    {
      return Render(style, layoutDetails) == ButtonState.Pressed;
    }
    
    /// <summary>
    /// Gets text's common baseline.
    /// Note, this is approximate value as common baseline is not what Unity nor Microsoft
    /// likes and supports.
    /// </summary>
    public static float? GetTextBaseline(Font font)
    {
      /* If there are no dot 'underline' characters in text, their common
       * direction for different fonts are very different. In many ways,
       * this is case where they lies 'somewhere' (approximately close to
       * bottom of lowercase centered to bottom of uppercase L height).
       * This can get even more complicated if font has some weird issues.
       * Welcome to typography hell :)
       */
      if (font == null)
        return null;
      // Sample letters whose glyph bottoms are measured. The deepest bottom offset is taken as the
      // baseline distance from the top.
      string test = "AaBbCcDdEeFfXxZz";
      float result = 0;
      CharacterInfo charInfo;
      for (int i = 0; i < test.Length; i++)
        if (font.GetCharacterInfo(test[i], out charInfo))
        {
          // Abs is used because glyph vertical offsets can be negative depending on the coordinate
          // convention. Characters the font cannot supply are skipped, and if none are found the
          // result is null.
          float bottom = Mathf.Abs(charInfo.vert.y + charInfo.vert.height);
          if (bottom > result)
            result = bottom;
        }
      if (result > 0)
        return result;
      return null;
    }
  }
}
