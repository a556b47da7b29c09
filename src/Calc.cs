/*
 * Static helpers for Unity immediate-mode GUI layout and small numeric chores. The rect helpers
 * flip between bottom-up screen space and top-down GUI space, and they shrink, size, align and
 * hit-test rects. AlignRectInRect does its math in screen space and flips in and out of GUI space
 * when guiRect is set. The CalcSize overloads wrap either GUIStyle type in a small adapter struct,
 * so one generic body can measure text, either breaking it into lines by word or stepping through
 * a FontProvider's fonts until the content fits a box. The rest formats time labels, rounds
 * numbers, picks graph axis steps, and intersects lines and segments with rects.
 */
using UnityEngine;

public static class Calc {

  /// <summary>
  /// Seconds that TargetOpacity needs to move opacity across a full 0-to-1 range, since each
  /// frame's step is deltaTime divided by this.
  /// </summary>
  private static float opacityTime = 1.5f;

  /// <summary>
  /// Flips the rect vertically within the screen height, so its top-down edge becomes bottom-up and
  /// the reverse. Example: with a screen height of 1080, y 100 and height 50, the new y is 1080 -
  /// 100 - 50 = 930.
  /// </summary>
  public static Rect RectToGUI( this Rect screenRect )
  {
    screenRect.y = Screen.height - screenRect.y - screenRect.height;
    return screenRect;
  }//RectToGUI()
	
  /// <summary>
  /// Uses the same formula as RectToGUI because the flip undoes itself: applying it twice gives
  /// back the original y.
  /// </summary>
  public static Rect GUIToRect( Rect screenRect )
  {
    screenRect.y = Screen.height - screenRect.y - screenRect.height;
    return screenRect;
  }//GUIToRect()

  /// <summary>
  /// A point has no height, so only the y coordinate is mirrored against the screen height.
  /// </summary>
  public static Vector2 PointToGUI( Vector2 screenPoint )
  {
    screenPoint.y = Screen.height - screenPoint.y;
    return screenPoint;
  }
	
  /// <summary>
  /// Insets every side by amount, so width and height each lose twice that. A negative amount grows
  /// the rect.
  /// </summary>
  public static Rect ShrinkRect( Rect screenRect, float amount )
  {
    screenRect.y += amount;
    screenRect.height -= 2f * amount;
    screenRect.x += amount;
    screenRect.width -= 2f * amount;
    return screenRect;
  }//ShrinkRect()
	
  /// <summary>
  /// Keeps x, y and width, and sets the height so the rect's far edge ends at the reference's y.
  /// The result is negative if the reference starts above moveThisRect.y.
  /// </summary>
  public static Rect ShrinkRectToFitBelow ( Rect moveThisRect, Rect referenceRect )
  {
    moveThisRect.height = referenceRect.y - moveThisRect.y;
    return moveThisRect;
  }//ShrinkRectToFitBelow()
	
  /// <summary>
  /// Moves currentOpacity one step of deltaTime / opacityTime toward the target each call. Example:
  /// at a deltaTime of 0.03 the step is 0.02. The snap below avoids overshooting back and forth
  /// once the gap is smaller than one step.
  /// </summary>
  public static float TargetOpacity( float currentOpacity, float targetOpacity )
  {
    float addAmount = Time.deltaTime / opacityTime;
    if( Mathf.Abs( currentOpacity - targetOpacity ) < addAmount )
      return targetOpacity;
    
    if( currentOpacity < targetOpacity )
      currentOpacity += addAmount;
    else if( currentOpacity > targetOpacity )
      currentOpacity -= addAmount;
    
    return currentOpacity;
  }//TargetOpacity()

  /// <summary>
  /// The nine anchor positions read by AlignRectInRect: the first word picks the vertical edge and
  /// the second picks the horizontal edge.
  /// </summary>
  public enum Align {
    TopLeft, TopCenter, TopRight, 
      CenterLeft, CenterCenter, CenterRight, 
      BottomLeft, BottomCenter, BottomRight 
      };

  //specify percentages using precise (1.0f, .5f, .1f, .01f) rather than (100, 50, 10, 1)
  //ratio will be ignored if it is set to <= 0f
  public static Rect SizeRectInRect( this Rect referenceRect, float percentWidth, float percentHeight, Align theAlign = Align.CenterCenter, Vector2 alignMargin = default(Vector2), float ratio = 0f, bool guiRect = false )
  {
    // The new rect is a fraction of the reference's size. Example: a 400x300 reference at 0.5/0.5
    // gives 200x150. With ratio 1, newRatio 1.33 is wider than allowed, so the width becomes 150.
    Rect rect = new Rect( 0f, 0f, referenceRect.width * percentWidth, referenceRect.height * percentHeight );
    //check if ratio needs to be limited
    float newRatio = rect.width / rect.height;
    if( ratio > 0f )
    {
      if ( newRatio > ratio )	//newRatio is too wide: make it narrower
        rect.width = rect.height * ratio;
      else		//newRatio is too tall: make it shorter
        rect.height = rect.width / ratio;
    }
    // The aligned rect is returned as-is; only its position is set, so the ratio-limited size is
    // kept.
    return AlignRectInRect( rect, referenceRect, theAlign, alignMargin, guiRect );
  }//SizeRectInRect()
	
  /// <summary>
  /// Positions moveThisRect inside referenceRect using bottom-up screen space. A rect in GUI space
  /// must pass guiRect = true so it is flipped before and after the math.
  /// </summary>
  public static Rect AlignRectInRect( this Rect moveThisRect, Rect referenceRect, Align theAlign, Vector2 alignMargin = default(Vector2), bool guiRect = false )
  {
    if( guiRect )
      referenceRect = GUIToRect( referenceRect );
		
    switch( theAlign )
    {
    case Align.TopLeft:
    case Align.TopCenter:
    case Align.TopRight:
      // Top anchors put the rect's upper edge at the reference's upper edge, which in bottom-up
      // space is y + height, and the margin moves it down, inward.
      moveThisRect.y = referenceRect.y + referenceRect.height - moveThisRect.height - alignMargin.y;
      break;
    case Align.CenterLeft:
    case Align.CenterCenter:
    case Align.CenterRight:
      // For the center rows, a positive margin.y shifts the rect upward in screen space rather
      // than inward.
      moveThisRect.y = referenceRect.y + ( referenceRect.height - moveThisRect.height )/2f + alignMargin.y;
      break;
    default:
      // The default covers the three Bottom anchors: the margin pushes the rect up from the
      // reference's lower edge.
      moveThisRect.y = referenceRect.y + alignMargin.y;
      break;
    }
		
    switch( theAlign )
    {
    case Align.TopLeft:
    case Align.CenterLeft:
    case Align.BottomLeft:
      moveThisRect.x = referenceRect.x + alignMargin.x;
      break;
    case Align.TopCenter:
    case Align.CenterCenter:
    case Align.BottomCenter:
      // Centers horizontally. Example: a 100-wide rect in a 400-wide reference at x 0 lands at x
      // 150 before the margin is added.
      moveThisRect.x = referenceRect.x + ( referenceRect.width - moveThisRect.width )/2f + alignMargin.x;
      break;
    default:
      // The default covers the three Right anchors, where the margin is subtracted so it moves the
      // rect left, inward from the right edge.
      moveThisRect.x = referenceRect.x + referenceRect.width - moveThisRect.width - alignMargin.x;
      break;
    }
		
    // Converts the result back so the caller gets the same coordinate space it passed in.
    if( guiRect )
      moveThisRect = RectToGUI( moveThisRect );
		
    return moveThisRect;
  }//AlignRectInRect()
		

  /// <summary>
  /// Works in top-down GUI coordinates: the rect's top is set to the reference's bottom edge plus
  /// the margin, and x and size are left alone.
  /// </summary>
  public static Rect GUIPlaceBelow( Rect moveThisGUIRect, Rect referenceGUIRect, float textMargin )
  {
    moveThisGUIRect.y = referenceGUIRect.y + referenceGUIRect.height + textMargin;
    return moveThisGUIRect;
  }//GUIPlaceBelow()
	
  /// <summary>
  /// Picks the shortest format that fits. Example: 3725 gives 01:02:05, 125 gives 02:05, and 45
  /// gives 45s.
  /// </summary>
  public static string GetTimeLabel (int seconds)
  {
    int secs = seconds % 60;
    int mins = (seconds % 3600) / 60;
    int hours = seconds / 3600;
		
    string timeLabel = "";
    if( hours > 0 )
      timeLabel = string.Format("{0:00}:{1:00}:{2:00}", hours, mins, secs ); 
    else if( mins > 0 )
      timeLabel = string.Format("{0:00}:{1:00}", mins, secs );
    else
      timeLabel = string.Format("{0}s", secs );
		
    return timeLabel;
  }//GetTimeLabel()
	
  /// <summary>
  /// Minutes are not wrapped into hours, so 3725 seconds gives 62:05.
  /// </summary>
  public static string GetAudioTimeLabel (int seconds)
  {
    int secs = seconds % 60;
    int mins = seconds / 60;
		
    string timeLabel = string.Format("{0:00}:{1:00}", mins, secs );
    return timeLabel;
  }//GetAudioTimeLabel()
	
  /// <summary>
  /// Builds a numeric format suffix with the given number of decimal zeros. Example: 2 gives
  /// ":0.00", and 0 or a negative value gives ":0".
  /// </summary>
  public static string GetPrecisionString( int precision )
  {
    string theString = ":0";
    if (precision <= 0) 
      return theString;
		
    theString+= ".";
		
    for (int i = 0; i < precision; i++) {
      theString+= "0";
    }
    return theString;
  }//GetPrecisionString
	
  /// <summary>
  /// Derives the width from the current height using the texture's aspect. Example: a 200x100
  /// texture with height 50 gives width 100.
  /// </summary>
  public static Rect PictureStandardWidth( Rect pictureRect, Texture picture )
  {
    pictureRect.width = pictureRect.height*( (float)picture.width/(float)picture.height );
    return pictureRect;
  }//PictureStandardWidth
	
  /// <summary>
  /// The inverse of PictureStandardWidth: a 200x100 texture at width 100 gives height 50.
  /// </summary>
  public static Rect PictureStandardHeight( Rect pictureRect, Texture picture )
  {
    pictureRect.height = pictureRect.width/( (float)picture.width/(float)picture.height );
    return pictureRect;
  }//PictureStandardHeight
	
  /// <summary>
  /// Adds 0.5 to the scaled value, then truncates with the int cast. Example: 3.16 becomes 31.6 +
  /// 0.5 = 32.1, then 32, then 3.2.
  /// </summary>
  public static float RoundTenths( float theNum )
  {
    return (int)( theNum*10f + 0.5f )/10f;
  }//RoundTenths
	
  public static float RoundTenthsToHalf( float theNum )
  {
    // Splits off the fractional part and snaps it to 0, 0.5 or 1 at the 0.25 and 0.75 thresholds.
    // Example: 2.3 gives 2.5, 2.8 gives 3, and -1.2 (floor -2, remainder 0.8) gives -1.
    float remainder = theNum - Mathf.Floor( theNum );
    if( remainder < .25f )
      remainder = 0f;
    else if ( remainder < .75f )
      remainder = 0.5f;
    else
      remainder = 1f;
		
    remainder = Mathf.Floor( theNum ) + remainder;
    return remainder;
  }//RoundTenthsToHalf()
	
  public static bool MouseInRect( Rect inRect )
  {
    // Input.mousePosition is bottom-up, so y is flipped before comparing, which means inRect must
    // be in GUI coordinates. The strict comparisons leave points on the edges outside.
    Vector2 mousePos = Input.mousePosition;
    mousePos.y = Screen.height - mousePos.y;
    if( mousePos.x > inRect.x && mousePos.x < ( inRect.x + inRect.width ) &&
      mousePos.y > inRect.y && mousePos.y < ( inRect.y + inRect.height ) )
      return true;
    return false;
  }//MouseInRect()
	
	
  /// <summary>
  /// Uses strict comparisons, so rects that only touch along an edge count as intersecting.
  /// RectsIntersect, below, treats touching rects as separate.
  /// </summary>
  public static bool RectsIntersectStrict(Rect first, Rect second)
  {
    if( second.x > first.x + first.width )
      return false;
    if( second.x + second.width < first.x )
      return false;
    if( second.y > first.y + first.height )
      return false;
    if( second.y + second.height < first.y )
      return false;
    return true;
	}
	
  public static bool RectsIntersect(Rect first, Rect second)
  {
    if( second.x >= first.x + first.width )
      return false; //second is fully to the right of first
    if( second.x + second.width <= first.x )
      return false; //second is fully to the left of first
    if( second.y >= first.y + first.height )
      return false; //second is fully below first
    if( second.y + second.height <= first.y )
      return false; //second is fully above of first
    return true; //otherwise yes, they intersect (or lie one side-by-side)
	}
	
  /// <summary>
  /// Wraps the plain GUIStyle in its adapter so the generic measurer below can be shared with the
  /// other style type.
  /// </summary>
  public static Vector2 CalcSize( string text, GUIStyle style, float forWidth, out int lineCount )
  {
    StyleAttributes1 styleAttributes = new StyleAttributes1();
    styleAttributes.Style = style;
    return CalcSize( text, styleAttributes, forWidth, out lineCount );
  }

  public static Vector2 CalcSize( string text, TeldeTix.UnityEngine.GUIStyle style, float forWidth, out int lineCount )
  {
    StyleAttributes2 styleAttributes = new StyleAttributes2();
    styleAttributes.Style = style;
    return CalcSize( text, styleAttributes, forWidth, out lineCount );
  }

  /// <summary>
  /// Measures text line by line. With wordWrap on, it breaks each '\n' paragraph greedily at spaces
  /// so no line is wider than forWidth, sums the line heights into y and keeps the widest line in
  /// x. With wordWrap off, it asks the style for the wrapped height at forWidth, and lineCount
  /// stays 0.
  /// </summary>
  private static Vector2 CalcSize<T>( string wholeText, T style, float forWidth, out int lineCount ) where T : StyleAttributes
	{
		Vector2 size = new Vector2( 0f, 0f );
		lineCount = 0;
		if (style.wordWrap)
		{
			bool styleWordWrap = style.wordWrap;
			// Wrapping is switched off so style.CalcSize reports the single-line width of each
			// candidate; both it and the padding are restored at the end.
			style.wordWrap = false;
			RectOffset offsets = new RectOffset ();
			offsets.left = style.padding.left;
			offsets.right = style.padding.right;
			offsets.top = style.padding.top;
			offsets.bottom = style.padding.bottom;
			RectOffset upped = new RectOffset ();
			// Padding is zeroed while measuring, so the returned size covers only the text, not
			// the style's padding.
			style.padding = upped;
			string[] paragraphs = wholeText.Split ('\n');
			foreach( string paragraph in paragraphs )
			{
				int beginOfLine = 0;
				int len = paragraph.Length;
				Vector2 lineSize = new Vector2 (float.MaxValue, 0f);
				do
				{
					string line = paragraph.Substring(beginOfLine, len);
					lineSize = style.CalcSize (new GUIContent(line));
          // Too wide: len is cut back to just after the previous space. Example: for "aa bb cc"
          // the first retry is "aa bb ", with the trailing space kept.
          if (lineSize.x > forWidth)
          { //this will be multi-liner: check if it it is has spaces (no splitting of words!)
            --len;
            for (; len > 0; --len)
            {
              if (paragraph[beginOfLine + len - 1] == ' ')
                break;
            }
          }
          else
          {
            size.y += lineSize.y;
            ++lineCount;
            if (lineSize.x > size.x)
            {
              size.x = lineSize.x;
            }
            // The fitting line is accepted, and the next attempt takes the entire remainder of the
            // paragraph.
            beginOfLine += len;
            len = paragraph.Length - beginOfLine;
          }
        } while (len > 0);
      }
      style.wordWrap = styleWordWrap;
      style.padding = offsets;
    }
    else
    {
      // This path does not change the style, so nothing needs restoring.
      size.y = style.CalcHeight (new GUIContent (wholeText), forWidth);
      size.x = forWidth;
    }
    return size;
  }//CalcSize

  public static Vector2 CalcSize(GUIStyle style, FontProvider fontProvider, GUIContent guiContent, Vector2 sizeToFit, int originalFontSize, out int actualFontSize)
    => CalcSize(new StyleAttributes1() { FontProvider = fontProvider, Style = style }, fontProvider, guiContent, sizeToFit, originalFontSize, out actualFontSize);

  public static Vector2 CalcSize(TeldeTix.UnityEngine.GUIStyle style, FontProvider fontProvider, GUIContent guiContent, Vector2 sizeToFit, int originalFontSize, out int actualFontSize)
    => CalcSize(new StyleAttributes2() { FontProvider = fontProvider, Style = style }, fontProvider, guiContent, sizeToFit, originalFontSize, out actualFontSize);

  /// <summary>
  /// Fits content into sizeToFit by font size. It first measures with the font for
  /// originalFontSize. If that overflows, it tries word wrapping, then lets the FontProvider offer
  /// fonts. A sizeToFit.y of zero or less means the height is unlimited. The chosen font is left
  /// set on the style, and actualFontSize reports its size.
  /// </summary>
  private static Vector2 CalcSize<T>( T style, FontProvider fontProvider, GUIContent guiContent, Vector2 sizeToFit, int originalFontSize, out int actualFontSize ) where T : StyleAttributes
  {
    // Sets the font on the wrapped style itself, so the caller's GUIStyle keeps this font even
    // when nothing else changes.
    style.font = fontProvider.GetFont(originalFontSize);
    var contentSize = style.CalcSize(guiContent);

    actualFontSize = originalFontSize;

    // The && binds tighter than ||, so an overflowing height counts only when sizeToFit.y is
    // positive.
    if (contentSize.x > sizeToFit.x || contentSize.y > sizeToFit.y && sizeToFit.y > 0f )
    {
      // Later measurements use the text alone; any image is accounted for separately through its
      // aspect.
      var textOnlyContent = new GUIContent(guiContent.text);
      if (contentSize.x > sizeToFit.x && style.wordWrap)
      {
        contentSize.x = sizeToFit.x;
        contentSize.y = style.CalcHeight(textOnlyContent, contentSize.x);
      }

      if (contentSize.x > sizeToFit.x || contentSize.y > sizeToFit.y && sizeToFit.y > 0f )
      {
        // A missing image, or one with zero width, gives aspect 0, which turns off the image width
        // term below.
        var imageAspect = guiContent.image != null ? (float)guiContent.image.width / (float)guiContent.image.height : 0f;
        if( imageAspect > 0f )
        {
          style.stretchWidth = true;
          style.stretchHeight = true;
        }
        else
        {
          style.stretchWidth = false;
          style.stretchHeight = false;
        }

        CalcSizeResult? result = null;
        CalcSizeResult? fallbackResult = null;

        // Called once per candidate font. A fitting font is stored in result, and the callback
        // asks for a larger one when the hint flags say one is available. A non-fitting font is
        // stored in fallbackResult, and the callback asks for a smaller one. Later calls overwrite
        // earlier ones, so the last candidate visited in each category wins.
        fontProvider.EnumerateFonts( ( font, fontSize, hint ) =>
        {
          style.font = font;
          contentSize = style.CalcSize(textOnlyContent);

          if (contentSize.x > sizeToFit.x && style.wordWrap)
          {
            contentSize.x = sizeToFit.x;
            contentSize.y = style.CalcHeight(textOnlyContent, contentSize.x);
          }

          if( imageAspect > 0f )
            contentSize.x += imageAspect * contentSize.y;

          if (contentSize.x < sizeToFit.x)
          {
            if (sizeToFit.y <= 0f || contentSize.y < sizeToFit.y )
            {
              result = new CalcSizeResult { contentSize = contentSize, font = font, fontSize = fontSize };
              // The OR leaves hint unchanged only if hint already contains the
              // MoreLargerFontsAvailable flag.
              return ( hint | FontProvider.EnumerateFontsSinkHint.MoreLargerFontsAvailable ) == hint 
                ? FontProvider.EnumerateFontsSinkResult.NeedLargerFont 
                : FontProvider.EnumerateFontsSinkResult.FontFound;
            }
          }

          fallbackResult = new CalcSizeResult { contentSize = contentSize, font = font, fontSize = fontSize };
          return FontProvider.EnumerateFontsSinkResult.NeedSmallerFont;
        }
        , null
        , originalFontSize
        );

        // If no candidate fit, the last non-fitting font is used, so the content may still
        // overflow sizeToFit.
        if (!result.HasValue)
        {
          result = fallbackResult;
        }

        // If the provider offered no fonts at all, the size and font from the first measurement
        // stand and actualFontSize stays originalFontSize.
        if (result.HasValue)
        {
          var r = result.Value;
          contentSize = r.contentSize;
          actualFontSize = r.fontSize;

          style.font = r.font;
        }
      }
    }

    return contentSize;
  }

  public static Vector2 CalcSize(GUIStyle style, FontProvider fontProvider, string text, Vector2 sizeToFit, int originalFontSize, out int actualFontSize)
    => CalcSize( style, fontProvider, new GUIContent(text), sizeToFit, originalFontSize, out actualFontSize );

  public static Vector2 CalcSize( TeldeTix.UnityEngine.GUIStyle style, FontProvider fontProvider, string text, Vector2 sizeToFit, int originalFontSize, out int actualFontSize)
    => CalcSize(style, fontProvider, new GUIContent(text), sizeToFit, originalFontSize, out actualFontSize);

  public static FontProvider DefaultFontProvider => defaultFontProvider;
  /// <summary>
  /// One shared provider instance serves every CalcSize overload that takes no FontProvider.
  /// </summary>
  private static readonly FontProvider defaultFontProvider = new DinFontProvider();

  public static Vector2 CalcSize( GUIStyle style, GUIContent guiContent, Vector2 sizeToFit, int originalFontSize, out int actualFontSize )
    => CalcSize(style, defaultFontProvider, guiContent, sizeToFit, originalFontSize, out actualFontSize);

  public static Vector2 CalcSize(TeldeTix.UnityEngine.GUIStyle style, GUIContent guiContent, Vector2 sizeToFit, int originalFontSize, out int actualFontSize)
    => CalcSize(style, defaultFontProvider, guiContent, sizeToFit, originalFontSize, out actualFontSize);

  public static Vector2 CalcSize(GUIStyle style, string text, Vector2 sizeToFit, int originalFontSize, out int actualFontSize)
    => CalcSize(style, defaultFontProvider, new GUIContent(text), sizeToFit, originalFontSize, out actualFontSize);

  public static Vector2 CalcSize(TeldeTix.UnityEngine.GUIStyle style, string text, Vector2 sizeToFit, int originalFontSize, out int actualFontSize)
    => CalcSize(style, defaultFontProvider, new GUIContent(text), sizeToFit, originalFontSize, out actualFontSize);

  /// <summary>
  /// Adapter that forwards the StyleAttributes members to a UnityEngine.GUIStyle. Setting font
  /// assigns the font's Resource, and also copies its Size into fontSize when the font is dynamic.
  /// </summary>
  private struct StyleAttributes1 : StyleAttributes
  {
    public RectOffset padding { get => Style.padding; set => Style.padding = value; }
    public GUIStyle Style { get; set; }
    public FontProvider FontProvider { get; set; }

    public bool wordWrap { get => Style.wordWrap; set => Style.wordWrap = value; }
    public float CalcHeight(GUIContent content, float width) => Style.CalcHeight(content, width);

    public bool stretchWidth { get => Style.stretchWidth; set => Style.stretchWidth = value; }
    public bool stretchHeight { get => Style.stretchHeight; set => Style.stretchHeight = value; }
    public TeldeTix.UnityEngine.Font font { set { Style.font = value.Resource; if (value.IsDynamic) Style.fontSize = value.Size; } }
    public Vector2 CalcSize(GUIContent content) => Style.CalcSize(content);
  }

  /// <summary>
  /// Same adapter for the other GUIStyle type, which takes the font object directly.
  /// </summary>
  private struct StyleAttributes2 : StyleAttributes
  {
    public RectOffset padding { get => Style.padding; set => Style.padding = value; }
    public TeldeTix.UnityEngine.GUIStyle Style { get; set; }
    public FontProvider FontProvider { get; set; }

    public bool wordWrap { get => Style.wordWrap; set => Style.wordWrap = value; }
    public float CalcHeight(GUIContent content, float width) => Style.CalcHeight(content, width);

    public bool stretchWidth { get => Style.stretchWidth; set => Style.stretchWidth = value; }
    public bool stretchHeight { get => Style.stretchHeight; set => Style.stretchHeight = value; }
    public TeldeTix.UnityEngine.Font font { set => Style.font = value; }
    public Vector2 CalcSize(GUIContent content) => Style.CalcSize(content);
  }

  /// <summary>
  /// The shared surface that lets one generic CalcSize body drive both style types. Because the
  /// adapters hold a reference to the style, setters on a by-value copy still change the real
  /// style.
  /// </summary>
  private interface StyleAttributes
  {
    RectOffset padding { get; set; }
    bool wordWrap { get; set; }
    float CalcHeight(GUIContent content, float width);
    Vector2 CalcSize(GUIContent content);

    bool stretchWidth { get; set; }
    bool stretchHeight { get; set; }
    TeldeTix.UnityEngine.Font font { set; }
  }
  /// <summary>
  /// One candidate from the font search; it is wrapped in a nullable so that "nothing recorded" can
  /// be told apart from a real result.
  /// </summary>
  private struct CalcSizeResult
  {
    public int fontSize;
    public TeldeTix.UnityEngine.Font font;
    public Vector2 contentSize;
  }

	public static void RoundRectParameters( ref Rect rect )
	{
		// Rounds every field in place to whole units through the ref parameter.
		rect.x = Mathf.Round( rect.x );
		rect.y = Mathf.Round( rect.y );
		rect.width = Mathf.Round( rect.width );
		rect.height = Mathf.Round( rect.height );
	}

  //for use with RenderGraph
  public struct GraphAxis
  {
    /// <summary>
    /// Describes one axis: its rounded end points, the step between labels and how many labels the
    /// step yields.
    /// </summary>
    public float min;
    public float max;
    public int numLabels;
    public float increment;
  }

  public static GraphAxis GetGraphAxisParams (float realMin, float realMax, int numLabelsDesired, float lockToIncrement = 0f, bool allow25 = false)
  {
    GraphAxis result = new GraphAxis ();
    float distance = realMax - realMin;
		// Returns an all-zero axis when the range is empty or fewer than two labels are asked for,
		// which also avoids dividing by zero steps.
		if( Mathf.Approximately( distance, 0f ) ||
		   numLabelsDesired <= 1 )
			return result;
    // Example: realMin 3, realMax 97 and 5 labels give 4 steps of 23.5, exponent 1 and mantissa
    // 2.35. Ceil gives 3, which snaps to 5, so the increment is 50, the axis runs 0 to 100, and
    // the label count is 3.
    int numIncrements = numLabelsDesired - 1;
    float increment = distance / numIncrements;
    int exponent = Mathf.FloorToInt (Mathf.Log10 (increment));
    float exponentMultiplier = Mathf.Pow (10f, (float)exponent);
    float mantissa = increment / exponentMultiplier;
		
    //inventive use of ceil+floor to arrive at two options to determine average from
    float mantissaPrime = Mathf.Ceil (mantissa);
    // With allow25 set, the mantissa is the midpoint of its ceil and floor. In the 3-to-97 example
    // this gives 2.5, an increment of 25, an axis from 0 to 100 and 5 labels.
    if (allow25)
      mantissaPrime = (mantissaPrime + Mathf.Floor (mantissa)) / 2f;
		
    // This runs after the averaging, so for exponents above zero it only permits the 2.5 step in
    // the snapping below.
    if (exponent > 0)
      allow25 = true;
		
    //now use the common mantissae to generate a suitable increment
    if (mantissaPrime <= 1f)
      mantissaPrime = 1f;
    else if (mantissaPrime <= 2f)
      mantissaPrime = 2f;
    else if (allow25 && mantissaPrime <= 2.5f)
      mantissaPrime = 2.5f;
    else if (mantissaPrime <= 5f)
      mantissaPrime = 5f;
    else
      mantissaPrime = 10f;
		
    increment = mantissaPrime * Mathf.Pow (10f, (float)exponent);
    result.min = Mathf.FloorToInt (realMin / increment) * increment;
    result.max = Mathf.CeilToInt (realMax / increment) * increment;
    result.increment = increment;
		
    //for sleeks, we need the minimum and maximum to be multiples of their respective lock value
    if (lockToIncrement != 0f)
    {
      int times;
      // Widens the ends outward to multiples of the lock value. Example: lock 30 leaves min 0 as
      // it is and raises max 100 to 120, giving an increment of 30 and 5 labels.
      if (result.min % lockToIncrement != 0f)
      {
        times = Mathf.FloorToInt (result.min / lockToIncrement);
        result.min = times * lockToIncrement;
      }
      if (result.max % lockToIncrement != 0f)
      {
        times = Mathf.CeilToInt (result.max / lockToIncrement);
        result.max = times * lockToIncrement;
      }
      result.increment = lockToIncrement;
    }
		
    //calculate the actual number of labels
    int numInc = Mathf.CeilToInt ((result.max - result.min) / result.increment);
    result.numLabels = numInc + 1;
		
    return result;
  }//GetGraphAxisParams
	
  //below are utilities for line-rect intersection
	
	/**
	 * Finds where the line through the two points crosses the rect's borders.
	 * 
	 * Note: earlier assumption that function handles segment intersections was wrong. 
	 */
 public static int CheckLineIntersectsWithRect( Vector2 firstPoint, Vector2 secondPoint, Rect rect,
   out Vector2 firstIntersectionPoint, out Vector2 secondIntersectionPoint)
 {
   //uses equation y = k*x + l 
   int intersections = 0;
   // Uses float.MinValue on both coordinates to mark an unset intersection, and the same marker is
   // returned for any slot left unfilled.
   Vector2 noPoint = new Vector2( float.MinValue, float.MinValue );
   firstIntersectionPoint = noPoint;
   secondIntersectionPoint = firstIntersectionPoint;
			
   if( !Mathf.Approximately( firstPoint.x, secondPoint.x ) )
   { //with this condition, at least one of the rect's borderlines intersects the line
				
     //line-based parameters
     float k = ( firstPoint.y - secondPoint.y )/( firstPoint.x - secondPoint.x );
     // The line is written as y = k*x + l. Example: for points (0,0) and (10,10) against rect
     // (2,2,4,4), k is 1 and l is 0, the left border gives (2,2) and the right border gives (6,6),
     // and the top and bottom checks are skipped.
     float l = firstPoint.y - ( k*firstPoint.x );
				
     //solutions for each of the rects borders
     Vector2 temp = firstIntersectionPoint;
     //left border
     temp.x = rect.x;
     temp.y = ( k*temp.x ) + l;
     if( temp.y <= ( rect.y + rect.height ) && temp.y >= rect.y )
     {
       ++intersections;
       firstIntersectionPoint = temp;
     }
					
     //right border
     temp.x = rect.x + rect.width;
     temp.y = ( k*temp.x ) + l;
     if(  temp.y <= ( rect.y + rect.height ) && temp.y >= rect.y )
     {
       if( intersections > 0 )
         secondIntersectionPoint = temp;
       else
         firstIntersectionPoint = temp;
       ++intersections;
     }
				
     //top border
     if( intersections < 2 )
     {
       temp.y = rect.y;
       temp.x = ( temp.y - l )/k;
       if( temp.x <= ( rect.x + rect.width ) && temp.x >= rect.x )
       {
         if( intersections > 0 )
           secondIntersectionPoint = temp;
         else
           firstIntersectionPoint = temp;
         ++intersections;
       }
     }
				
     if( intersections < 2 )
     {
       temp.y = rect.y + rect.height;
       temp.x = ( temp.y - l )/k;
       if( temp.x <= ( rect.x + rect.width ) && temp.x >= rect.x )
       {
         if( intersections > 0 )
           secondIntersectionPoint = temp;
         else
           firstIntersectionPoint = temp;
         ++intersections;
       }
     }
   }
   else if( firstPoint.x >= rect.x && firstPoint.x <= ( rect.x + rect.width ) )
   { 
     //3rd condition: the line is defined by firstPoint and secondPoint but line.x == rect.x1 == rect.x2
     //here, the line is vertical, and all that remains is whether it was inside the rect's borders
     //to begin with.
					
     //first off, we need to store the y-axis in a min-max style
     float min = firstPoint.y;
     float max = secondPoint.y;
     if( min > max )
     {
       max = firstPoint.y;
       min = secondPoint.y;
     }
					
     //then, check for intersection with either of the rect's top or bottom borders
     if( rect.y >= min && rect.y <= max )
     {
       firstIntersectionPoint = firstPoint;
       firstIntersectionPoint.y = rect.y;
       ++intersections;
     }
     if( ( rect.y + rect.height ) >= min && ( rect.y + rect.height ) <= max )
     {
       if( intersections > 0 )
       {
         secondIntersectionPoint = firstPoint;
         secondIntersectionPoint.y = rect.y + rect.height;
       }
       else
       {
         firstIntersectionPoint = firstPoint;
         firstIntersectionPoint.y = rect.y + rect.height;
       }
       ++intersections;
     }
   }
   return intersections;
 }
	
	
 /// <summary>
 /// Takes the line hits and drops those whose x lies outside the two points' x range. Example:
 /// points (0,0) and (4,4) with rect (2,2,4,4) give line hits at x 2 and x 6; the x range is [0,4],
 /// so the second hit is dropped and 1 is returned.
 /// </summary>
 public static int CheckSegmentIntersectsWithRect( Vector2 firstPoint, Vector2 secondPoint, Rect rect,
   out Vector2 firstIntersectionPoint, out Vector2 secondIntersectionPoint)
 {
   int intersections = CheckLineIntersectsWithRect( firstPoint, secondPoint, rect,
     out firstIntersectionPoint, out secondIntersectionPoint);
		
   //but, even if the line intersected with the rect, additional checks are needed
   //(assuming only stright lines points to the right are drawn).
   //--> that the intersections happened on the actual segment between the two points.
   if( intersections > 0 )
   {
     Vector2 noPoint = new Vector2( float.MinValue, float.MinValue );
     //1. first point must be within boundaries
     float min = firstPoint.x;
     float max = secondPoint.x;
     if( min > max )
     {
       max = firstPoint.x;
       min = secondPoint.x;
     }
     //2. if there are two intersections, second can't be further than the first. 
     if( intersections > 1 )
     {
       // The second hit is checked first, so that a first hit outside the range can then be
       // replaced by a valid second hit.
       if( secondIntersectionPoint.x < min ||
         secondIntersectionPoint.x > max )
       {
         secondIntersectionPoint = noPoint;
         --intersections;
       }
     }
     //then, if the first is out of bounds, and the second is not (only one intersection),
     //it becomes the first, and vice versa if both are out of bounds.
     if( firstIntersectionPoint.x < min ||
       firstIntersectionPoint.x > max )
     {
       // Shifts the second slot into the first; if that slot was already cleared, the first now
       // holds the float.MinValue marker.
       firstIntersectionPoint = secondIntersectionPoint;
       --intersections;
     }
   }
   return intersections;
 }
	
 /// <summary>
 /// Moves the second vectors parallel to the originals in the direction 
 /// given by the algoritm. Primarily used for shifting points in a custom 
 /// perpendicular way.
 /// </summary>
 /// <param name="first">First point of the segment.</param>
 /// <param name="second">Second point of the segment.</param>
 /// <param name="distance">Distance.</param>
 public static void GetParallelSegment( ref Vector3 first, ref Vector3 second, float distance )
 {
   // OrthoNormalize turns the segment direction into a unit vector and sets zeroVector to a unit
   // vector perpendicular to it. Scaled by distance, that vector moves both ends, so the segment
   // keeps its direction and length.
   Vector3 normal = second - first;
   Vector3 zeroVector = Vector3.zero;
   Vector3.OrthoNormalize( ref normal, ref zeroVector );
   zeroVector *= distance;
   first += zeroVector;
   second += zeroVector;
 }
	
 /// <summary>
 /// Offsets the segment by half the thickness both ways along a unit perpendicular. The ref points
 /// move one way and the out points move the other, so the four points span a band thickness wide,
 /// centred on the original. Example: thickness 4 moves each side by 2.
 /// </summary>
 public static void CalcThickSegment( ref Vector3 pointFrom, out Vector3 pointFrom2,
   ref Vector3 pointTo, out Vector3 pointTo2, float thickness )
 {
   Vector3 normal = pointTo - pointFrom;
   Vector3 zeroVector = Vector3.zero;
   Vector3.OrthoNormalize( ref normal, ref zeroVector );
   zeroVector *= ( thickness/2.0f );
   pointFrom2 = pointFrom + zeroVector;
   pointFrom -= zeroVector;
   pointTo2 = pointTo + zeroVector;
   pointTo -= zeroVector;
 }
	
	public static float RoundToPoint5( float newValue )
	{
		// Doubles, rounds half up, then halves. Example: 1.3 gives floor(3.1) = 3, which becomes
		// 1.5; 1.2 gives floor(2.9) = 2, which becomes 1.0.
		newValue = Mathf.Floor( ( 2f * newValue ) + 0.5f );
		newValue /= 2f;
		return newValue;
	}
	
  public static float RoundHundredths (float theNum)
  {
    // Same truncating round as RoundTenths at a scale of 100. Example: 1.234 becomes 123.4 + 0.5 =
    // 123.9, then 123, then 1.23.
    return (int)(theNum * 100f + 0.5f) / 100f;
  }//RoundHundredths()
}//Calc
