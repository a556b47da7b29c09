/*
 * Lays out a list of SVGUIElement items as a grid of equal cells inside a frame and draws them
 * each GUI pass, with an optional title above a GUI scroll view. Setters that change the contents,
 * frame, spacing, column limit, title or scrolling mode only set guiNeedsLayout, and the next
 * PassOnGUI or Bounds read then fetches the skin's scroll bar sizes and runs Layout once. Layout
 * asks every element for its fitting size and uses the largest width and height as the cell. It
 * then picks a column count, assigns element frames in content coordinates, and shrinks and
 * centres the title and scroll view when the content is smaller. PassOnGUI draws the elements and
 * reports selection and hover through the two callbacks.
 */
using UnityEngine;
using System.Collections;
using TeldeTix;

/// <summary>
/// Represents a titled, scrollable grid of elements.
/// </summary>
public class	SVGUIElementContainerView
{
	/// <summary>
	/// Invoked with an element whose OnGUI returns Active during a pass.
	/// </summary>
	protected ElementStateDelegate				elementSelectionCallback				= null;
	/// <summary>
	/// Invoked with a hovered element, and with null on any pass where no element reports Hover.
	/// </summary>
	protected ElementStateDelegate				elementHoverCallback					= null;
	protected TeldeTix.UnityEngine.Font	originalTitleFont						= null;
    /// <summary>
    /// Working scroll bar sizes for the current layout. Layout copies them from the skin values and
    /// sets an axis to zero when its bar is not needed, so hit tests and visible rects leave out
    /// only bars that take space.
    /// </summary>
    protected Vector2 horizontalScrollBarSize = default;
    protected Vector2 verticalScrollBarSize = default;
	/// <summary>
	/// Upper limit on columns; zero means no limit, since Layout applies it only when it is greater
	/// than zero.
	/// </summary>
	protected int								maxColumnCount							= 0;

	/// <summary>
	/// Scroll bar sizes read from GUI.skin just before each Layout run.
	/// </summary>
	protected Vector2							GUISkinHorizontalScrollBarSize			= new Vector2(0.0f, 0.0f);
	protected Vector2							GUISkinVerticalScrollBarSize			= new Vector2(0.0f, 0.0f);
	protected	Rect							frame									= new Rect(0.0f, 0.0f,
																									       0.0f, 0.0f);
	/// <summary>
	/// Content size of the scroll view. Its x and y stay zero, so element frames are relative to
	/// the content origin.
	/// </summary>
	protected	Rect							bounds									= new Rect(0.0f, 0.0f,
																									       0.0f, 0.0f);
	protected	Rect							scrollViewRect							= new Rect(0.0f, 0.0f,
																									       0.0f, 0.0f);
	protected	Rect							titleRect								= new Rect(0.0f, 0.0f,
																									       0.0f, 0.0f);
	/// <summary>
	/// Covers the title's top through the scroll view's bottom, at the title's x and width; this is
	/// what Bounds returns.
	/// </summary>
	protected	Rect							controlBounds	  						= new Rect(0.0f, 0.0f,
																									       0.0f, 0.0f);
	protected	Vector2							interElementSpacing						= new Vector2(0.0f, 0.0f);
	protected	Vector2							scrollPosition							= new Vector2(0.0f, 0.0f);
	protected	ArrayList						containedElements						= new ArrayList();
	protected	string							title									= "";
	protected	GUIStyle						titleStyle								= new GUIStyle();

	/// <summary>
	/// Vertical gap between the title and the scroll view when a title is shown.
	/// </summary>
	protected	static		readonly	float	contentSpacing							= 15.0f;
	/// <summary>
	/// Title padding on every side as a fraction of the frame width, e.g. 0.015 × 800 = 12 px.
	/// </summary>
	protected	static		readonly	float	titlePaddingPercent						= 0.015f;

	protected	static		readonly	int		originalTitleFontSize					= 22;
    /// <summary>
    /// Dirty flag, cleared once Layout has run in PassOnGUI or Bounds.
    /// </summary>
    protected	bool							guiNeedsLayout							= true;	
    protected	bool							allowHorizontalScrolling				= true; 
	public	delegate	void					ElementStateDelegate(SVGUIElement element);

	public		SVGUIElementContainerView()
	{
		titleStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/title_bg");
		titleStyle.clipping			 = TextClipping.Overflow;
		titleStyle.alignment		 = TextAnchor.MiddleLeft;
		
		originalTitleFont = Calc.DefaultFontProvider.GetFont(originalTitleFontSize);
		titleStyle.font = originalTitleFont.Resource;
		titleStyle.normal.textColor	 = Color.white;
		titleStyle.border.left		 = 1;
		titleStyle.border.right		 = 1;
	}

	public	void	AddElement(SVGUIElement element)
	{
		containedElements.Add(element);
		guiNeedsLayout = true;
	}

	public	void	AddElements(SVGUIElement[] elements)
	{
		containedElements.AddRange(elements);
		guiNeedsLayout = true;
	}

	public	void	RemoveAll()
	{
		containedElements.Clear();
		guiNeedsLayout = true;
	}

	public	void	PassOnGUI()
	{
		// Layout runs lazily here and not in the setters, so several changes in a row cost a
		// single layout.
		if(guiNeedsLayout == true)
		{
			GUISkinHorizontalScrollBarSize = new Vector2(GUI.skin.horizontalScrollbar.fixedWidth, GUI.skin.horizontalScrollbar.fixedHeight);
			GUISkinVerticalScrollBarSize   = new Vector2(GUI.skin.verticalScrollbar.fixedWidth,   GUI.skin.verticalScrollbar.fixedHeight);
			Layout();
			guiNeedsLayout = false;
		}
		// Title height stays zero when the title is empty, so nothing is drawn for it.
		if(titleRect.height > 0.0f)
		{
			GUI.Label(titleRect, title, titleStyle);
		}
		Vector2 savedMousePositino= Event.current.mousePosition;
		// True when the cursor is outside the scroll view or over a visible scroll bar strip.
		// Those strips count as outside because the working bar sizes are subtracted from the
		// right and bottom edges.
		bool	moveMouseOutside  = (savedMousePositino.x < scrollViewRect.x) ||
							        (savedMousePositino.x > (scrollViewRect.x + scrollViewRect.width  - verticalScrollBarSize.x)) ||
									(savedMousePositino.y < scrollViewRect.y) ||
									(savedMousePositino.y > (scrollViewRect.y + scrollViewRect.height - horizontalScrollBarSize.y));
		scrollPosition = GUI.BeginScrollView(scrollViewRect, scrollPosition, bounds);
		// Saved again after BeginScrollView so that the restored value is in the scroll view's
		// content coordinates, the same space in which it is changed.
		savedMousePositino = Event.current.mousePosition;
		// The ScrollView reports mouse events also if the mouse cursor is not inside of it. However, the underlying controls react to these reportings.
		// To prevent this wrong behaviour the mouse cursor is moved outside the bounds. Thus GUI.Button etc. ignore it.
		// However, we cannot simply move away the mouse because it first has to arrive at the ScollView component for correct events to be generated.
		SVGUIElement elementWithMouseOverState = null;
		for(int i = 0; i < containedElements.Count; ++i)
		{
			SVGUIElement	element  = (SVGUIElement)containedElements[i];
			if(moveMouseOutside == true)
			{
				// A point one pixel above and left of the content origin lies outside every
				// element frame, since Layout places frames from bounds.x and bounds.y onward. It
				// is set before each element so every OnGUI call sees it.
				Event.current.mousePosition = new Vector2(bounds.x - 1.0f, bounds.y - 1.0f);
			}
			SVGUIElement.State elementState = element.OnGUI();
			// The selection callback fires for each element that reports Active, so more than one
			// can fire in a single pass.
			if(elementState == SVGUIElement.State.Active)
			{
				if(elementSelectionCallback != null)
				{
					elementSelectionCallback(element);
				}
			}
			else if(elementState == SVGUIElement.State.Hover)
			{
				if(elementHoverCallback != null)
				{
					elementHoverCallback(element);
				}
				// If several elements report Hover, the last one is kept.
				elementWithMouseOverState = element;
			}
		}
        // Passing null tells the listener that no element is hovered; this fires on every such
        // pass, not only when the hover state changes.
        if (elementWithMouseOverState == null && elementHoverCallback != null)
        {
            elementHoverCallback(elementWithMouseOverState);
        }
		if(moveMouseOutside == true)
		{
			// Restored before EndScrollView, while the coordinates still match the saved ones.
			Event.current.mousePosition = savedMousePositino;
		}
		GUI.EndScrollView();
	}

	public	Rect	Frame
	{
		get
		{
			return frame;
		}
		
		set
		{
			frame = value;
			// The rectangle goes through Calc.RoundRectParameters before it is stored, and the new
			// frame is laid out on the next pass.
			Calc.RoundRectParameters(ref frame);
			guiNeedsLayout = true;
		}
	}
	
	public	Vector2	Position
	{
		get
		{
			// Reads the title origin, which Layout may have centred inside the frame, so it can
			// differ from the frame origin.
			return new Vector2(titleRect.x, titleRect.y);
		}
		
		set
		{
			// Moves every on-screen rect by the offset from the frame origin without a new layout.
			// Element frames and bounds are in content coordinates and need no shift.
			float dx = value.x - frame.x;
			float dy = value.y - frame.y;
		    scrollViewRect.y += dy;
		    scrollViewRect.x += dx;
		    titleRect.y += dy;
		    titleRect.x += dx;
		    frame.y += dy;
		    frame.x += dx;
	        controlBounds.x += dx;
	        controlBounds.y += dy;
		}
	}

	public	Rect	Bounds
	{
		get
		{
			// Runs a pending layout so callers get the laid-out size before the first draw.
			if(guiNeedsLayout == true)
			{
				GUISkinHorizontalScrollBarSize = new Vector2(GUI.skin.horizontalScrollbar.fixedWidth, GUI.skin.horizontalScrollbar.fixedHeight);
				GUISkinVerticalScrollBarSize   = new Vector2(GUI.skin.verticalScrollbar.fixedWidth,   GUI.skin.verticalScrollbar.fixedHeight);
				Layout();
				guiNeedsLayout = false;
			}
			return controlBounds;
		}

		private set
		{
		}
	}

	public	ElementStateDelegate	ElementSelectionCallback
	{
		get
		{
			return elementSelectionCallback;
		}
		
		set
		{
			elementSelectionCallback = value;
		}
	}

	public	ElementStateDelegate	ElementHoverCallback
	{
		get
		{
			return elementHoverCallback;
		}
		
		set
		{
			elementHoverCallback = value;
		}
	}

	public	Vector2	InterElementSpacing
	{
		get
		{
			return interElementSpacing;
		}

		set
		{
			interElementSpacing = value;
			guiNeedsLayout	    = true;
		}
	}

	public	int		MaxColumnCount
	{
		get
		{
			return maxColumnCount;
		}

		set
		{
			if(maxColumnCount != value)
			{
				// Negative values are stored as zero, meaning no column limit.
				maxColumnCount = Mathf.Max(value, 0);
				guiNeedsLayout = true;
			}
		}
	}

	protected void Layout()
	{
		// Each run starts from the full skin bar sizes, and later steps zero the bars that are not
		// needed.
		horizontalScrollBarSize	= GUISkinHorizontalScrollBarSize;
		verticalScrollBarSize	= GUISkinVerticalScrollBarSize;
				
		bounds.width  = 0;
		bounds.height = 0;
		
		Vector2	popagatedSize	= new Vector2(0.0f, 0.0f);
		Vector2	optimalSize		= popagatedSize;
	    if(maxColumnCount > 0 && allowHorizontalScrolling == false)
	    {
    		// With a column limit and no horizontal scrolling, elements are asked to fit an equal
    		// share of the frame width: frame 500, spacing 10 and limit 4 give (500 − 30) / 4 =
    		// 117.5.
    		optimalSize.x = (frame.width - (interElementSpacing.x * (maxColumnCount - 1))) / maxColumnCount;
			optimalSize   = GetOptimalElementSizeThatFits(optimalSize);
		}
		else
		{
			// Otherwise elements are asked for their size with a zero size to fit.
			optimalSize   = GetOptimalElementSizeThatFits(popagatedSize);
		}
		
		// The title spans the full frame at zero height until AdjustTitleRect measures a non-empty
		// title.
		titleRect		= frame;
		titleRect.height = 0.0f;
		titleStyle.padding.left		= (int)(titlePaddingPercent * frame.width);
		titleStyle.padding.right	= titleStyle.padding.left;
		titleStyle.padding.top		= titleStyle.padding.left;
		titleStyle.padding.bottom	= titleStyle.padding.left;
		
		scrollViewRect = frame;
		AdjustTitleRect();
		
		if(titleRect.height > 0.0f)
		{
			scrollViewRect.y = titleRect.y + titleRect.height + contentSpacing;
		}
		else
		{
			scrollViewRect.y = titleRect.y;
		}
		// The scroll view takes whatever frame height is left below the title.
		scrollViewRect.height = frame.y + frame.height - scrollViewRect.y;
		
		int	columnCount = 0;
		
		float	width  = 0;
		float	height = 0;

		float	fpi = 0.0f;
		// An empty list gives a zero cell size, so the column count stays zero and no frames are
		// assigned.
		if(optimalSize.x > 0)
		{
		    // A cell wider than the frame, without horizontal scrolling, falls back to one column,
		    // and the elements are asked again to fit the frame width.
		    if(optimalSize.x > frame.width && allowHorizontalScrolling == false)
		    {
		        columnCount   = 1;
    		    fpi           = 1;
    		    optimalSize   = GetOptimalElementSizeThatFits(new Vector2(frame.width, 0));
    		}
    		else
    		{
   				// Each column is counted with one spacing. Frame 500, cell 110 and spacing 10 give
   				// 4.17, floored to 4 columns (470 px wide), or raised to 5 with horizontal
   				// scrolling so the row overflows and scrolls.
   				fpi		    = (frame.width / (optimalSize.x + interElementSpacing.x));
    			columnCount = allowHorizontalScrolling == true ? (int)Mathf.Ceil(fpi) : Mathf.Max(1, (int)Mathf.Floor(fpi));

				if(maxColumnCount > 0 && columnCount > maxColumnCount)
   				{
    				columnCount = maxColumnCount;
    			}
   			}
    	}
    	
    	if(columnCount > 0)
    	{
    		width  = (columnCount * optimalSize.x) + ((columnCount - 1) * interElementSpacing.x);

			// Ceiling division: 10 elements in 4 columns give 2 + 1 = 3 rows.
			int	rowCount = (containedElements.Count / columnCount) + ((containedElements.Count % columnCount > 0) ? 1 : 0);

			height = (rowCount * optimalSize.y) + ((rowCount - 1) * interElementSpacing.y);
			// Content taller than the view needs a vertical bar, so the columns are recounted
			// against the width minus that bar and one pixel. Width, rows and height are then
			// recomputed from the new count.
			if(allowHorizontalScrolling == false && height > scrollViewRect.height)
			{  
		        if(optimalSize.x > (scrollViewRect.width - verticalScrollBarSize.x - 1.0f))
    		    {
    		        columnCount   = 1;
    		        fpi           = 1;
    		        optimalSize   = GetOptimalElementSizeThatFits(new Vector2(scrollViewRect.width - verticalScrollBarSize.x - 1, 0));
    		    }
    		    else
    		    {
		    		fpi		    = ((scrollViewRect.width - verticalScrollBarSize.x - 1.0f) / (optimalSize.x + interElementSpacing.x));
    				columnCount = Mathf.Max(1, (int)Mathf.Floor(fpi));

					if(maxColumnCount > 0 && columnCount > maxColumnCount)
    				{
    					columnCount = maxColumnCount;
    				}
    			}

    			width  = (columnCount * optimalSize.x) + ((columnCount - 1) * interElementSpacing.x);
				rowCount = (containedElements.Count / columnCount) + ((containedElements.Count % columnCount > 0) ? 1 : 0);
				height = (rowCount * optimalSize.y) + ((rowCount - 1) * interElementSpacing.y);
			}
			
			Rect elementRect	 = new Rect(bounds.x, bounds.y, 
											   optimalSize.x,	   																	optimalSize.y);
				
			for(int i = 0; i < containedElements.Count; ++i)
			{
				SVGUIElement	element  = (SVGUIElement)containedElements[i];
				element.Frame = elementRect;
				// Frames fill rows left to right, and an element moves to the next row when its
				// right edge would pass the grid width. With width 470, cell 110 and spacing 10,
				// the fifth x would be 480, and 480 + 110 > 470 wraps it.
				elementRect.x += interElementSpacing.x + elementRect.width;
				if(elementRect.x + elementRect.width > bounds.x + width)
				{
					elementRect.x = bounds.x;
					elementRect.y += interElementSpacing.y + elementRect.height;
				}
			}					
    	}
    	
   		bounds.width  = width;
   		bounds.height = height;	
   		
   		// Drops the horizontal bar when the content fits the width, or else drops the vertical bar
   		// when the content fits the height even with a horizontal bar below it.
   		if(bounds.width <= scrollViewRect.width)
   		{
   			horizontalScrollBarSize.y = 0;
   		}
   		else if(bounds.height < scrollViewRect.height - horizontalScrollBarSize.y)
		{
		    verticalScrollBarSize.x = 0;
		}
   		
   		// Then drops the vertical bar when the content fits the height, or else drops the
   		// horizontal bar when the content fits the width beside a vertical bar.
   		if(bounds.height <= scrollViewRect.height)
   		{
  			verticalScrollBarSize.x = 0;
   			if(bounds.width <= scrollViewRect.width)
   			{
   				horizontalScrollBarSize.y = 0;
    		}
   		}
		else if(bounds.width < scrollViewRect.width - verticalScrollBarSize.x)
		{
		    horizontalScrollBarSize.y = 0;
		}
		 
   		// Narrower content shrinks the scroll view and title to the content width plus bar and one
   		// pixel, centred in the frame. Frame x 0 and width 800, content 470 and bar 15 give width
   		// 486 at x = floor(400 − 243) = 157. The title is measured again because its width
   		// changed.
   		if(bounds.width < scrollViewRect.width - verticalScrollBarSize.x)
		{
   			horizontalScrollBarSize.y = 0;
		    float	boundswidth = bounds.width + verticalScrollBarSize.x + 1;
		    float	x		    = Mathf.Floor(frame.x + (frame.width / 2.0f) - (boundswidth / 2.0f));
		    
		    titleRect.x 				= x;
		    scrollViewRect.x			= x;			        
		    scrollViewRect.width		= boundswidth;
		    titleRect.width				= boundswidth;
		    
		    AdjustTitleRect();
		    
		    if(titleRect.height > 0.0f)
		    {
		    	scrollViewRect.y = titleRect.y + titleRect.height + contentSpacing;
		    }
		    else
		    {
		    	scrollViewRect.y = titleRect.y;
		    }
		    scrollViewRect.height	= frame.y + frame.height - scrollViewRect.y;			        
		}
		
   		// Shorter content shrinks the scroll view to its content plus bar and one pixel, and
   		// centres the title and view together vertically. Frame height 600, content 200, no bar
   		// and title 40 give a block of 201 + 40 + 15 = 256 starting at floor(300 − 128) = 172.
   		if(bounds.height < scrollViewRect.height - horizontalScrollBarSize.y)
		{
		    float	boundsheight			= bounds.height + horizontalScrollBarSize.y + 1;
			float   boundsTitleRect			= boundsheight + titleRect.height + contentSpacing;
		    float	y						= Mathf.Floor(frame.y + (frame.height / 2.0f) - (boundsTitleRect / 2.0f));
 
		    titleRect.y						= y;

		    if(titleRect.height > 0.0f)
		    {
		    	scrollViewRect.y	= titleRect.y + titleRect.height + contentSpacing;
		    }
		    else
		    {
		    	scrollViewRect.y	= titleRect.y;
		    }
		    scrollViewRect.height	= boundsheight;
		}
		
        controlBounds = titleRect;
        controlBounds.height = scrollViewRect.y + scrollViewRect.height - controlBounds.y;
	}

	public	string	Title
	{
		get
		{
			return title;
		}
		
		set
		{
			title = value;
			guiNeedsLayout = true;
		}
	}

	public bool WordWrapTitle
	{
		get
		{
			return titleStyle.wordWrap;
		}

		set
		{
			// Word wrap changes how AdjustTitleRect measures the title, so a new layout is
			// requested.
			titleStyle.wordWrap = value;
			guiNeedsLayout = true;
		}
	}

	/// <summary>
	/// Maps an element frame from content coordinates to GUI coordinates by adding the scroll view
	/// origin and subtracting the scroll position, then clamps each edge to the view minus its
	/// working bars. Example: view x 100 and width 300, bar 15, element x 250 and width 110, no
	/// scroll give left 350, with right 460 clamped to 385, so the width is 35. An element scrolled
	/// fully out gets zero width or height.
	/// </summary>
	public	Rect	GetVisibleScreenRect(SVGUIElement element)
	{
		Rect elementRect = element.Frame;
		Rect visibleRect = new Rect();
		
		float x = scrollViewRect.x + elementRect.x - scrollPosition.x;
		if(x < scrollViewRect.x)
		{
			x = scrollViewRect.x;
		}
		else if(x > scrollViewRect.x + scrollViewRect.width - verticalScrollBarSize.x)
		{
			x = scrollViewRect.x + scrollViewRect.width - verticalScrollBarSize.x;
		}
			
		float rx = scrollViewRect.x + elementRect.x + elementRect.width - scrollPosition.x;
		if(rx > scrollViewRect.x + scrollViewRect.width - verticalScrollBarSize.x)
		{
			rx = scrollViewRect.x + scrollViewRect.width - verticalScrollBarSize.x;
		}
		else if(rx < scrollViewRect.x)
		{
			rx = scrollViewRect.x;
		}
			
		visibleRect.width = rx - x;
		visibleRect.x     = x;
		
		float y = scrollViewRect.y + elementRect.y - scrollPosition.y;
		if(y < scrollViewRect.y)
		{
			y = scrollViewRect.y;
		}
		else if(y > scrollViewRect.y + scrollViewRect.height - horizontalScrollBarSize.y)
		{
			y = scrollViewRect.y + scrollViewRect.height - horizontalScrollBarSize.y;
		}
			
		float ry = scrollViewRect.y + elementRect.y + elementRect.height - scrollPosition.y;
		if(ry > scrollViewRect.y + scrollViewRect.height - horizontalScrollBarSize.y)
		{
			ry = scrollViewRect.y + scrollViewRect.height - horizontalScrollBarSize.y;
		}
		else if(ry < scrollViewRect.y)
		{
			ry = scrollViewRect.y;
		}
			
		visibleRect.height = ry - y;
		visibleRect.y      = y;
		
		return visibleRect;
	}
	
		/// <summary>
		/// Uses the same clipping as GetVisibleScreenRect, but the result is relative to the scroll
		/// view origin instead of offset by it.
		/// </summary>
		public	Rect	GetVisibleRect(SVGUIElement element)
	{
		Rect elementRect = element.Frame;
		Rect visibleRect = new Rect();
		
		float x = elementRect.x - scrollPosition.x;
		if(x < 0)
		{
			x = 0;
		}
		else if(x > scrollViewRect.width - verticalScrollBarSize.x)
		{
			x = scrollViewRect.width - verticalScrollBarSize.x;
		}
			
		float rx = elementRect.x + elementRect.width - scrollPosition.x;
		if(rx > scrollViewRect.width - verticalScrollBarSize.x)
		{
			rx = scrollViewRect.width - verticalScrollBarSize.x;
		}
		else if(rx < 0)
		{
			rx = 0;
		}
			
		visibleRect.width = rx - x;
		visibleRect.x     = x;
		
		float y = elementRect.y - scrollPosition.y;
		if(y < 0)
		{
			y = 0;
		}
		else if(y > scrollViewRect.height - horizontalScrollBarSize.y)
		{
			y = scrollViewRect.height - horizontalScrollBarSize.y;
		}
			
		float ry = elementRect.y + elementRect.height - scrollPosition.y;
		if(ry > scrollViewRect.height - horizontalScrollBarSize.y)
		{
			ry = scrollViewRect.height - horizontalScrollBarSize.y;
		}
		else if(ry < 0)
		{
			ry = 0;
		}
			
		visibleRect.height = ry - y;
		visibleRect.y      = y;
		
		return visibleRect;
	}
	
    public bool AllowHorizontalScrolling
	{
		get
		{
			return allowHorizontalScrolling;
		}
		set
		{
			allowHorizontalScrolling = value;
			guiNeedsLayout = true;
		}
	}
	
	protected void AdjustTitleRect()
	{
		// An empty title leaves titleRect.height as it was, which Layout sets to zero first.
		if(title != "")
		{
			Vector2	titleSize = new Vector2(0, 0);
			
            titleStyle.font = originalTitleFont.Resource;
			
			float	availableWidth	= titleRect.width - titleStyle.padding.left - titleStyle.padding.right;
			// Wrapped titles are measured against the available width only. Unwrapped titles are
			// measured against that width and the frame height less padding, with the original
			// font size passed in.
			if(titleStyle.wordWrap == true)
			{
				int		fontHeight;
				titleSize = Calc.CalcSize(title, titleStyle, availableWidth, out fontHeight);
			}
			else
			{
				float	availableHeight = frame.height - titleStyle.padding.top - titleStyle.padding.bottom;
				int		fontHeight;
				titleSize = Calc.CalcSize(titleStyle, title, new Vector2(availableWidth, availableHeight), originalTitleFontSize, out fontHeight);
			}
			// Height is the measured text height plus top and bottom padding.
			titleRect.height = titleSize.y + titleStyle.padding.top + titleStyle.padding.bottom;
		}
	}
	
	/// <summary>
	/// Takes the largest width and the largest height separately, so the cell can be larger than
	/// any one element: (100, 40) and (80, 60) give (100, 60).
	/// </summary>
	protected	Vector2	GetOptimalElementSizeThatFits(Vector2 sizeToFit)
	{
		Vector2	optimalSize = new Vector2(0.0f, 0.0f);
		foreach(System.Object o in containedElements)
		{
			Vector2	sizeThatFits = ((SVGUIElement)o).GetSizeThatFits(sizeToFit);
			if(sizeThatFits.x > optimalSize.x)
			{
				optimalSize.x = sizeThatFits.x;
			}
			if(sizeThatFits.y > optimalSize.y)
			{
				optimalSize.y = sizeThatFits.y;
			}
		}
		return optimalSize;
	}
	
	public	int		ElementCount
	{
		get
		{
			return containedElements.Count;
		}
		
		private set
		{
		}
	}
}
