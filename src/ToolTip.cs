/*
 * A tooltip that shows text beside a tracked screen rectangle after the mouse has rested inside
 * it. Update runs a four-state machine driven by the mouse position in GUI coordinates, two timers
 * and per-frame mouse movement, and sets needsLayout when placement must change. OnGUI uses
 * needsLayout to call Layout, then draws the label with an alpha taken from the fade timer. Layout
 * picks one of the backgrounds built in Awake from where the mouse is, measures the wrapped text,
 * and places the box under the cursor or at an offset inside the area. It moves the box above when
 * it would pass the bottom of the screen.
 */
using UnityEngine;

using TeldeTix;

public class ToolTip : MonoBehaviour {

	/// <summary>
	/// Hidden leads only to FadingIn, FadingIn to Visible or FadingOut, Visible to FadingOut, and
	/// FadingOut back to Hidden. Leaving the tracked area jumps to Hidden from any state.
	/// </summary>
	protected enum State
	{
		Hidden,
		FadingIn,
		FadingOut,
		Visible
	}

	/// <summary>
	/// Only this style is created in its initializer. Awake builds every other style as a copy of
	/// it, so the shared settings must be made on it before the copies.
	/// </summary>
	protected TeldeTix.UnityEngine.GUIStyle
				                bottomLeftToolTipStyle                  = new TeldeTix.UnityEngine.GUIStyle();
	protected TeldeTix.UnityEngine.GUIStyle
				                bottomRightToolTipStyle;
	protected TeldeTix.UnityEngine.GUIStyle
				                topLeftToolTipStyle;
	protected TeldeTix.UnityEngine.GUIStyle
				                topRightToolTipStyle;
	// Left and right versions of vertical tooltips - have a sprite with a shadow that indicates to the left (or right) side
	protected TeldeTix.UnityEngine.GUIStyle
					            verticalLeftBottomToolTipStyle,
					            verticalRightBottomToolTipStyle,
					            verticalLeftTopToolTipStyle,
					            verticalRightTopToolTipStyle;

    protected string            text                                    = "";

    /// <summary>
    /// With the default zero-size rectangle no mouse position falls inside, so the tooltip stays
    /// Hidden until AreaToTrack is set.
    /// </summary>
    protected Rect              areaToTrack                             = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

    protected float             fadeInTime;
    protected float             fadeOutTime;

    /// <summary>
    /// All timers are in seconds, accumulated from Time.deltaTime. displayTimer counts rest time
    /// inside the area, and fadeTimer counts the time elapsed in the current fade.
    /// </summary>
    protected float             timeToWaitBeforeDisplay;
	protected float             displayTimer;
    protected float             fadeTimer;

    protected State             state;

	protected Rect              rect                                    = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

	protected Rect              lastRect                                = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

    /// <summary>
    /// Position from the previous frame. A change of 1 pixel or more on either axis counts as
    /// movement.
    /// </summary>
    protected Vector2           lastMousePos                            = new Vector2(0.0f, 0.0f);
    protected Vector2           mousePos                                = new Vector2(0.0f, 0.0f);

    protected float             maxWidth                                = 200;          // not a fixed width, this is the maximum width that will
                                                                                        // impact the wordwrapping of the tooltip
    public float                MaxWidth        { set { maxWidth = value; } get { return maxWidth; } }

    protected bool              hidesIfHoveringOverTheTrackedArea       = true;
    public bool                 HidesIfHoveringOverTheTrackedArea
                                                { set { hidesIfHoveringOverTheTrackedArea = value; }
                                                  get { return hidesIfHoveringOverTheTrackedArea; } }

    protected bool              followsMouseCursor                      = true;
    public bool                 FollowsMouseCursor
                                                { set { followsMouseCursor = value; }
                                                  get { return followsMouseCursor; } }

    /// <summary>
    /// Null until Layout first runs. Drawing states are only reached through Hidden→FadingIn, which
    /// sets needsLayout, and OnGUI lays out before drawing, so this is set by then.
    /// </summary>
    protected TeldeTix.UnityEngine.GUIStyle usedStyle;

    protected bool              useMaxWidthAsFixed                        = false;    // false: tooltip autosizes to its content text's length
    public bool                 UseMaxWidthAsFixed                          { set { useMaxWidthAsFixed = value; } get { return useMaxWidthAsFixed; } }

	protected Vector2           offsetRelativeToTheTrackedAreaOrigin      = new Vector2(0.0f, 0.0f);
	public Vector2              OffsetRelativeToTheTrackedAreaOrigin      { set { offsetRelativeToTheTrackedAreaOrigin = value;

                                                                                  // The offset is clamped into the current area, e.g.
                                                                                  // area 50×20 and value (60, −3) give (49, 0). A
                                                                                  // later AreaToTrack change does not clamp it again,
                                                                                  // so the area should be set first.
                                                                                  if(offsetRelativeToTheTrackedAreaOrigin.x < 0) offsetRelativeToTheTrackedAreaOrigin.x = 0;
                                                                                  if(offsetRelativeToTheTrackedAreaOrigin.y < 0) offsetRelativeToTheTrackedAreaOrigin.y = 0;
                                                                                  if(offsetRelativeToTheTrackedAreaOrigin.x >= areaToTrack.width) 
                                                                                      offsetRelativeToTheTrackedAreaOrigin.x = areaToTrack.width - 1;
                                                                                  if(offsetRelativeToTheTrackedAreaOrigin.y >= areaToTrack.height) 
                                                                                      offsetRelativeToTheTrackedAreaOrigin.y = areaToTrack.height - 1; 

                                                                                  if(followsMouseCursor) needsLayout = true;
                                                                                }
                                                                        get { return offsetRelativeToTheTrackedAreaOrigin; } }

    /// <summary>
    /// x is the gap kept between the mouse and the box's near side edge when following the cursor.
    /// y is subtracted from anchored positions.
    /// </summary>
    protected static readonly Vector2 tipOffset                          = new Vector2( 34, 9 );

    /// <summary>
    /// Set by the setters and by Update, and cleared by OnGUI after Layout runs.
    /// </summary>
    protected bool              needsLayout                              = false;

	void Awake()
	{
		bottomLeftToolTipStyle.normal.background = 
                                TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/rollover_top_left");

		// at least the x-component of top should be bigger than the shadow
		bottomLeftToolTipStyle.border.top = 12;
		bottomLeftToolTipStyle.border.left = 42;
		
		// minimum shadow size
		bottomLeftToolTipStyle.border.right = 4;
		bottomLeftToolTipStyle.border.bottom = 4;
		
		bottomLeftToolTipStyle.padding.left = 9;
		bottomLeftToolTipStyle.padding.right = 9;
		
		// Padding keeps the text 5 pixels past the border, e.g. top 12 + 5 = 17 and bottom 4 + 5 =
		// 9.
		bottomLeftToolTipStyle.padding.top = (int)bottomLeftToolTipStyle.border.top + 5;
		bottomLeftToolTipStyle.padding.bottom = (int)bottomLeftToolTipStyle.border.bottom + 5;

		bottomLeftToolTipStyle.clipping = TextClipping.Overflow;
		bottomLeftToolTipStyle.alignment = TextAnchor.MiddleLeft;
		bottomLeftToolTipStyle.font = Calc.DefaultFontProvider.GetFont(18);
		bottomLeftToolTipStyle.normal.textColor = Color.white;
		bottomLeftToolTipStyle.wordWrap = true;

		// The copy inherits font, colour, wrapping, clipping and alignment. Only the texture,
		// borders and padding are replaced, with the wide 42 border on the right side.
		bottomRightToolTipStyle = new TeldeTix.UnityEngine.GUIStyle(bottomLeftToolTipStyle);

		bottomRightToolTipStyle.normal.background = 
			                        TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/rollover_top_right");
		
		// bigger border on the right...
		bottomRightToolTipStyle.border.right = 42;
		bottomRightToolTipStyle.border.left = 4;
		bottomRightToolTipStyle.border.top = 12;
		bottomRightToolTipStyle.border.bottom = 4;
		
		// ...so we need symmetric opposite padding left and right
		bottomRightToolTipStyle.padding.left = 9;
		bottomRightToolTipStyle.padding.right = 9;
		
		bottomRightToolTipStyle.padding.top = (int)bottomRightToolTipStyle.border.top + 5;
		bottomRightToolTipStyle.padding.bottom = (int)bottomRightToolTipStyle.border.bottom + 5;

		topLeftToolTipStyle = new TeldeTix.UnityEngine.GUIStyle(bottomLeftToolTipStyle);

		topLeftToolTipStyle.normal.background = 
                                    TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/rollover_bottom_left");
		
		// The thick 12 border moves to the bottom, so the padding becomes top 9 and bottom 17.
		topLeftToolTipStyle.border.right = 4;
		topLeftToolTipStyle.border.left = 42;
		topLeftToolTipStyle.border.top = 4;
		topLeftToolTipStyle.border.bottom = 12;
		
		topLeftToolTipStyle.padding.left = 9;
		topLeftToolTipStyle.padding.right = 9;
		
		topLeftToolTipStyle.padding.top = (int)topLeftToolTipStyle.border.top + 5;
		topLeftToolTipStyle.padding.bottom = (int)topLeftToolTipStyle.border.bottom + 5;

		topRightToolTipStyle = new TeldeTix.UnityEngine.GUIStyle(bottomLeftToolTipStyle);

		topRightToolTipStyle.normal.background = 
		                                    TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/rollover_bottom_right");
		
		topRightToolTipStyle.border.right = 42;
		topRightToolTipStyle.border.left = 4;
		topRightToolTipStyle.border.top = 4;
		topRightToolTipStyle.border.bottom = 12;
		
		topRightToolTipStyle.padding.left = 9;
		topRightToolTipStyle.padding.right = 9;
		
		topRightToolTipStyle.padding.top = (int)topRightToolTipStyle.border.top + 5;
		topRightToolTipStyle.padding.bottom = (int)topRightToolTipStyle.border.bottom + 5;

		verticalLeftBottomToolTipStyle = new TeldeTix.UnityEngine.GUIStyle(bottomLeftToolTipStyle);

		verticalLeftBottomToolTipStyle.normal.background = 
			                                TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/vrollover_left_bottom");
			
		// In the vertical styles the 42 border runs along the top or bottom, and only the 12 side
		// gets border-derived padding (17). The other sides use a flat 9.
		verticalLeftBottomToolTipStyle.border.right = 12;
		verticalLeftBottomToolTipStyle.border.left = 4;
		verticalLeftBottomToolTipStyle.border.top = 4;
		verticalLeftBottomToolTipStyle.border.bottom = 42;
			
		verticalLeftBottomToolTipStyle.padding.left = 9;
		verticalLeftBottomToolTipStyle.padding.right = (int)verticalLeftBottomToolTipStyle.border.right + 5;
			
		verticalLeftBottomToolTipStyle.padding.top = 9;
		verticalLeftBottomToolTipStyle.padding.bottom = 9;

		verticalLeftTopToolTipStyle = new TeldeTix.UnityEngine.GUIStyle(bottomLeftToolTipStyle);
			
		verticalLeftTopToolTipStyle.normal.background = 
			                                    TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/vrollover_left_top");
			
		verticalLeftTopToolTipStyle.border.right = 12;
		verticalLeftTopToolTipStyle.border.left = 4;
		verticalLeftTopToolTipStyle.border.bottom = 4;
		verticalLeftTopToolTipStyle.border.top = 42;
			
		verticalLeftTopToolTipStyle.padding.left = 9;
		verticalLeftTopToolTipStyle.padding.right = (int)verticalLeftTopToolTipStyle.border.right + 5;
			
		verticalLeftTopToolTipStyle.padding.top = 9;
		verticalLeftTopToolTipStyle.padding.bottom = 9;

		verticalRightTopToolTipStyle = new TeldeTix.UnityEngine.GUIStyle(bottomLeftToolTipStyle);
			
		verticalRightTopToolTipStyle.normal.background = 
			                                    TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/vrollover_right_top");
			
		verticalRightTopToolTipStyle.border.right = 4;
		verticalRightTopToolTipStyle.border.left = 12;
		verticalRightTopToolTipStyle.border.bottom = 4;
		verticalRightTopToolTipStyle.border.top = 42;
			
		verticalRightTopToolTipStyle.padding.left = (int)verticalRightTopToolTipStyle.border.left + 5;
		verticalRightTopToolTipStyle.padding.right = 9;
			
		verticalRightTopToolTipStyle.padding.top = 9;
		verticalRightTopToolTipStyle.padding.bottom = 9;

		verticalRightBottomToolTipStyle = new TeldeTix.UnityEngine.GUIStyle(bottomLeftToolTipStyle);
			
		verticalRightBottomToolTipStyle.normal.background = 
			                                TeldeTix.Resources.Load<Texture2D>
                                                            ("gui/vrollover_right_bottom");
			
		verticalRightBottomToolTipStyle.border.right = 4;
		verticalRightBottomToolTipStyle.border.left = 12;
		verticalRightBottomToolTipStyle.border.bottom = 42;
		verticalRightBottomToolTipStyle.border.top = 4;
			
		verticalRightBottomToolTipStyle.padding.left = (int)verticalRightBottomToolTipStyle.border.left + 5;
		verticalRightBottomToolTipStyle.padding.right = 9;
			
		verticalRightBottomToolTipStyle.padding.top = 9;
		verticalRightBottomToolTipStyle.padding.bottom = 9;
	}

	// Use this for initialization
	void Start ()
    {	
	}
	
	// Update is called once per frame
	void Update ()
    {
		// Input.mousePosition has its origin at the bottom left while GUI uses the top left, so y
		// is flipped.
		mousePos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
		
		// Left and top edges count as inside, right and bottom edges do not.
		if (mousePos.x >= areaToTrack.x && mousePos.x < areaToTrack.x + areaToTrack.width 
			    && mousePos.y >= areaToTrack.y && mousePos.y < areaToTrack.y + areaToTrack.height)
        {
            if (state == State.FadingIn)
            {
                // With hiding on movement off, the fade always continues. With it on, any movement
                // aborts the fade-in and starts a fade-out from zero.
                if(!hidesIfHoveringOverTheTrackedArea || (Mathf.Abs(mousePos.x-lastMousePos.x) < 1 && Mathf.Abs(mousePos.y-lastMousePos.y) < 1))
                {
                    // Relaying out each frame lets the fading box track a moving cursor.
                    if (!hidesIfHoveringOverTheTrackedArea && followsMouseCursor) 
                            needsLayout = true;

                    fadeTimer += UnityEngine.Time.deltaTime;
                    if(fadeTimer >= fadeInTime)
                        state = State.Visible;
                }
                else
                {
                    state = State.FadingOut;
                    fadeTimer = 0;
                }
            }
            else if (state == State.Hidden)
            {
                // The mouse must stay still for the whole wait, e.g. a wait of 0.5 s is about 30
                // still frames at 60 fps. Any movement resets the count.
                if (Mathf.Abs(mousePos.x - lastMousePos.x) < 1 && Mathf.Abs(mousePos.y - lastMousePos.y) < 1)
                {
                    displayTimer += UnityEngine.Time.deltaTime;
                    if (displayTimer >= timeToWaitBeforeDisplay)
                    {
                        state = State.FadingIn;
                        fadeTimer = 0.0f;
                        needsLayout = true;
                    }
                }
                else displayTimer = 0;   // mouse is moving - tooltip is not displaying
            }
            else if (state == State.FadingOut)
            {
                // A fade-out runs to its end even if the mouse stops. Hidden then resets
                // displayTimer, so a full new wait is needed.
                fadeTimer += UnityEngine.Time.deltaTime;
                if (fadeTimer >= fadeOutTime)
                {
                    state = State.Hidden;
                    displayTimer = 0.0f;
                }
            }
            else if (state == State.Visible && (Mathf.Abs(mousePos.x - lastMousePos.x) >= 1 || Mathf.Abs(mousePos.y - lastMousePos.y) >= 1))
            {
                // When not following the cursor, movement over a visible tooltip changes nothing.
                if (followsMouseCursor)
                {
                    if (!hidesIfHoveringOverTheTrackedArea)
                        needsLayout = true;
                    else
                    {
                        state = State.FadingOut;
                        fadeTimer = 0;
                    }
                }
            }
		}
		else
		{
			// target area is not hovered - we deactivate the tooltip
			state = State.Hidden;
			displayTimer = 0.0f;
		}

		// Updated every frame, also outside the area, so the first frame back inside compares
		// against a real previous position.
		lastMousePos = mousePos;
	}
    
	void OnGUI ()
    {
		if (GUI.enabled)
		{
			GUI.depth = -2000;                      // In front of everything else

			// Layout runs here rather than in Update, at most once per request, using the mousePos
			// from the latest Update.
			if (needsLayout)
			{
				Layout();	
				needsLayout = false;
			}

			if (state == State.Visible)
			{
				GUI.Label(rect, text, usedStyle.Internal);
			}
			else if (state == State.FadingIn)
            {
                // Alpha grows linearly, e.g. fadeInTime 0.4 and fadeTimer 0.1 give 0.25.
                float alpha = fadeTimer / fadeInTime;
                GUI.backgroundColor = new Color(1, 1, 1, alpha);
                GUI.contentColor = new Color(1, 1, 1, alpha);

				GUI.Label(rect, text, usedStyle.Internal);
			}
			else if (state == State.FadingOut)
            {
				// Alpha mirrors the fade-in, e.g. fadeOutTime 0.4 and fadeTimer 0.3 give 0.25.
				float alpha = 1.0f - fadeTimer / fadeOutTime;
				GUI.backgroundColor = new Color(1, 1, 1, alpha);
				GUI.contentColor = new Color(1, 1, 1, alpha);
				
				GUI.Label(rect, text, usedStyle.Internal);
			}
		}
	}

    public float FadeInTime { set { fadeInTime = value; } get { return fadeInTime; } }

    public float FadeOutTime { set { fadeOutTime = value; } get { return fadeOutTime; } }

    public string Text { set {  if(text != value)
                                {
                                    text = value;
                                    needsLayout = true;
                                } } get { return text; } }

    public Rect AreaToTrack     { set {
                                      // Approximately keeps tiny float differences from causing a
                                      // relayout.
                                      if (!Mathf.Approximately(areaToTrack.x, value.x) ||
                                          !Mathf.Approximately(areaToTrack.y, value.y) ||
                                          !Mathf.Approximately(areaToTrack.width, value.width) ||
                                          !Mathf.Approximately(areaToTrack.height, value.height)) 
                                        { 
                                          areaToTrack = value;
                                          needsLayout = true;
                                        }
                                    }

                                    get { return areaToTrack; }
                                    
                                }

    public float TimeToWaitBeforeDisplay    { set { timeToWaitBeforeDisplay = value; } get { return timeToWaitBeforeDisplay; } }

	protected void Layout()
    {
		// First, we decide which background to use
		if (mousePos.x <= areaToTrack.x + areaToTrack.width / 2)
        {
			usedStyle = bottomLeftToolTipStyle;
        }
		else
        {
			usedStyle = bottomRightToolTipStyle;
        }
		   
		// Wrap width for the text, e.g. the default 200 − 9 − 9 = 182.
		float usedWidth = maxWidth - usedStyle.padding.left - usedStyle.padding.right;
		int countCharactersUsed = 0;
		
		Vector2 tipSize = Calc.CalcSize(text, usedStyle, 
			                            usedWidth, 
			                            out countCharactersUsed);

		// Autosized width adds the horizontal padding to the measured text width. Fixed mode uses
		// maxWidth whatever the text.
		rect.width = (useMaxWidthAsFixed)? maxWidth : usedStyle.padding.left + usedStyle.padding.right + tipSize.x;
		rect.height = usedStyle.padding.top + usedStyle.padding.bottom + tipSize.y;
		
		if(followsMouseCursor) 
        { 
		    // The box is placed below the cursor image, using the cursor height minus its active
		    // point's y offset.
		    rect.y = mousePos.y + TeldeTix.Cursor.Instance.Size.y - TeldeTix.Cursor.Instance.ActivePointOffset.y;
			// The near edge sits tipOffset.x from the mouse, e.g. right style, width 150, mouse x
			// 400: x = 400 − (150 − 34) = 284, so the right edge is 34 past the mouse.
			rect.x = mousePos.x - (usedStyle == bottomRightToolTipStyle ? rect.width - tipOffset.x : tipOffset.x);
        }
		else
        {     
            // The anchored box starts at the area origin plus the clamped offset, raised by
            // tipOffset.y.
            rect.y = areaToTrack.y + offsetRelativeToTheTrackedAreaOrigin.y - tipOffset.y;
            rect.x = areaToTrack.x + offsetRelativeToTheTrackedAreaOrigin.x;
        }

		// we check if the tooltip is not vertically inside the screen
		if (rect.y + rect.height > Screen.height)
        {
			// We need to flip the upper part of the background
			if (usedStyle == bottomLeftToolTipStyle)
            {
				usedStyle = topLeftToolTipStyle;
            }
			else 
            {
				usedStyle = topRightToolTipStyle;
            }
			
			// and the tip renders on top of the area


            if (followsMouseCursor)
            {
                // The box now ends at the cursor's active point, so it sits above the cursor.
                rect.y = mousePos.y + TeldeTix.Cursor.Instance.ActivePointOffset.y - rect.height;
            }
			else
            {     
                // The anchored flipped box ends tipOffset.y below the area's top, e.g. area y 300,
                // height 40 gives y 269.
                rect.y = areaToTrack.y + tipOffset.y   - rect.height;
            }

		}

		// Save the generated rectangle (before any modifiers occur) for tests purpose
		lastRect = rect;
	}
}
