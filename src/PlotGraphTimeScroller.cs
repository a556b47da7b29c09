using System;
using TeldeTix;
using TeldeTix.Diagnostics;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using UnityEngine;
using TeldeTix.Widgets.Primitives;

/// <summary>
/// Mutable struct: a host must keep it in a field and call members on that field, since a copy lays
/// out, scrolls and zooms on its own and the host never sees those changes.
/// </summary>
public struct PlotGraphTimeScroller
{
	public enum ViewMode
	{
		SmallZoomButtons,
		MediumZoomButtons,
		LargeZoomButtons
	}

	[Flags]
	public enum ActionFlag : uint
	{
		None                = 0,
		ZoomIn              = 1 << 0,              // The graph has been zoomed in by one power of two
		ZoomOut             = 1 << 1,              // The graph has been zoomed out by one power of two
		Scroll              = 1 << 2,              // The user has scrolled through the graph
		All                 = UInt32.MaxValue,
	}
	
	[Flags]
	private enum LayoutFlags : uint
	{
		None                = 0,
		DimensionX          = 1 << 0,
		DimensionY          = 1 << 1,
		All                 = UInt32.MaxValue,
	}

	private readonly ViewMode viewMode;

	private Rect scrollbarRect;                                     // The local area of the scrollbar used relative to the current origin
	private TeldeTix.Widgets.Primitives.SimpleButton buttonZoomIn;           // The UI button controller for the 'zoom in' button
	private TeldeTix.Widgets.Primitives.SimpleButton buttonZoomOut;          // The UI button controller for the 'zoom out' button
	private TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails buttonZoomInLayoutDetails;  // A struct to hold details of the layout of the 'zoom in' button
	private TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails buttonZoomOutLayoutDetails; // A struct to hold details of the layout of the 'zoom out' button
	private LayoutFlags layoutFlags;                                // The flags to say what flags need processing during the 'layout' stage
	private Rect boundingRect;                                      // The total rect required to display the graph inc. its time axis labels and controls
	private Label[] labels;                                         // The grid axis labels on the X Axis
	private int labelCount;                                         // The number of labels we have stored
	private bool labelsNeedGenerating;                              // Whether we require to re-generate the labels due to changes
	private readonly float sessionStartTime;
	private readonly float sessionEndTime;
	private Vector2 labelMaxSize;                                   // The biggest dimension of the X axis grid labels in pixels
	private float availableWidth;                                   // The width available to the whole plot graph
	private float currentTime;                                      // The current time on the X axis
	private float visibleTimeRange;                                 // The current seconds range to show on the X axis

	private GUIStyle zoomButtonsStyle;
	private GUIStyle labelStyle;

	/// <summary>
	/// Scale factor handed to both zoom buttons: 30/54, about 0.556.
	/// </summary>
	private const float ZoomButtonsScaleFactor = 30.0f / 54.0f;

	private int labelsPixelIncrement;                               // The pixel spacing of the time axis labels, 0 to derive it from the label text

	private Calc.GraphAxis gridData;
    	
	private ActionFlag pendingActionFlags;                          // The flags to describe the action that the user has recently taken
    	
	private readonly float minSecondsPerScreen;                     // The minimum amount of screen time allowed for the plot graph
	private readonly StopWatch timer;                               // The timer used to throttle the number of events that can be processed in any one instance
	private bool showControls;
	private FontProvider fontProvider;

	#region Public Methods and Properties

	public FontProvider FontProvider
	{
		get { return fontProvider; }
		set
		{
			fontProvider = value ?? Calc.DefaultFontProvider;
            
			if (viewMode != ViewMode.SmallZoomButtons)
			{
				// Large mode uses font size 15 and medium uses 10. Small mode takes the default
				// button style instead.
				zoomButtonsStyle.font = fontProvider.GetFont((viewMode == ViewMode.LargeZoomButtons) ? 15 : 10);
			}

			labelStyle.font = fontProvider.GetFont(15);
			// A new font changes text sizes, so both dimensions are laid out again.
			layoutFlags = LayoutFlags.All;
		}
	}

	public bool ShowControls
	{
		get { return showControls; }

		set
		{
			if (showControls != value)
			{
				showControls = value;
				layoutFlags = LayoutFlags.All;
				// Showing or hiding the controls changes the layout and ends any scroll throttle.
				timer.Pause();
			}
		}
	}

	public Vector2 Position
	{
		get { return boundingRect.position; }

		set
		{
			// Update the X axis labels
			for (int i = 0; i < labelCount; i++)
			{
				// Moving keeps every element's offset from the bounding rect's origin. No relayout
				// is needed.
				labels[i].rect.x = value.x + (labels[i].rect.x - boundingRect.x);
				labels[i].rect.y = value.y + (labels[i].rect.y - boundingRect.y);
			}

			// Update the scroll bar
			scrollbarRect.x = value.x + (scrollbarRect.x - boundingRect.x);
			scrollbarRect.y = value.y + (scrollbarRect.y - boundingRect.y);

			// Update the buttons
			buttonZoomIn.rect.x = value.x + (buttonZoomIn.rect.x - boundingRect.x);
			buttonZoomIn.rect.y = value.y + (buttonZoomIn.rect.y - boundingRect.y);

			buttonZoomOut.rect.x = value.x + (buttonZoomOut.rect.x - boundingRect.x);
			buttonZoomOut.rect.y = value.y + (buttonZoomOut.rect.y - boundingRect.y);

			boundingRect.position = value;
		}
	}

	/// <summary>
	/// Reading Size runs any pending layout first, so the size is current.
	/// </summary>
	public Vector2 Size
	{
		get
		{
			if (layoutFlags != LayoutFlags.None)
			{
				DoLayout();
			}
            
			return boundingRect.size;
		}
	}

	public bool NeedsLayout { get { return layoutFlags != LayoutFlags.None; } }

	/// <summary>
	/// GridData runs any pending layout, or else regenerates stale labels, before returning.
	/// </summary>
	public Calc.GraphAxis GridData
	{
		get
		{
			if (layoutFlags != LayoutFlags.None)
			{
				DoLayout();
			}
			else if (labelsNeedGenerating)
			{
				GenerateLabels();
			}
            
			return gridData;
		}
	}

	public int LabelsPixelIncrement
	{
		get { return labelsPixelIncrement; }
		set
		{
			if (labelsPixelIncrement != value)
			{
				labelsPixelIncrement = value;
				labelsNeedGenerating = true;
			}
		}
	}
    
	public float VisibleTimeRange
	{
		get { return visibleTimeRange; }
		set
		{
			// The range is clamped to the session length and the minimum span. A value below the
			// minimum is also logged.
			if (value > (sessionEndTime - sessionStartTime))
			{
				value = (sessionEndTime - sessionStartTime);
			}
			else if (value < minSecondsPerScreen)
			{
				Debug.LogError("visibleTimeRange " + value + " is not valid");
				value = minSecondsPerScreen;
			}
            
			if (!Mathf.Approximately(visibleTimeRange, value))
			{
				labelsNeedGenerating = true;
				visibleTimeRange = value;
                
				// The window is kept inside the session end after it grows.
				if ((currentTime + visibleTimeRange) > sessionEndTime)
				{
					currentTime = sessionEndTime - visibleTimeRange;
				}
			}
		}
	}

	public float CurrentTime
	{
		get { return currentTime; }
		set
		{
			if (value < sessionStartTime)
			{
				value = sessionStartTime;
			}
            
			// The end clamp runs after the start clamp, so when the range equals the session, the
			// start wins by ending at the session start.
			if ((value + visibleTimeRange) > sessionEndTime)
			{
				value = sessionEndTime - visibleTimeRange;
			}
            
			if (!Mathf.Approximately(currentTime, value))
			{
				labelsNeedGenerating = true;
				currentTime = value;
			}
		}
	}
    
	public PlotGraphTimeScroller(ViewMode viewMode, float sessionStartTime, float sessionEndTime, float minSecondsPerScreen)
	{
		this.viewMode = viewMode;

		fontProvider = Calc.DefaultFontProvider;
        
		scrollbarRect = new Rect();
        
		buttonZoomIn = new TeldeTix.Widgets.Primitives.SimpleButton
		{
			text = viewMode == ViewMode.LargeZoomButtons ? "zoom in" : "+",
			scaleFactor = ZoomButtonsScaleFactor,
			enabled = false,
			alignment = TextAnchor.MiddleCenter,
			acceptsUserInput = true
		};
        
		buttonZoomOut = new TeldeTix.Widgets.Primitives.SimpleButton
		{
			text = viewMode == ViewMode.LargeZoomButtons ? "zoom out" : "-",
			scaleFactor = ZoomButtonsScaleFactor,
			enabled = false,
			alignment = TextAnchor.MiddleCenter,
			acceptsUserInput = true
		};

		buttonZoomInLayoutDetails = new TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails();
		buttonZoomOutLayoutDetails = new TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails();
        
		layoutFlags = LayoutFlags.All;
		boundingRect = new Rect();
		labels = null;
		labelCount = 0;
		labelsNeedGenerating = true;
		this.sessionStartTime = sessionStartTime;
		this.sessionEndTime = sessionEndTime;
		labelMaxSize = Vector2.zero;
		availableWidth = 0;
		currentTime = this.sessionStartTime;
		visibleTimeRange = this.sessionEndTime - this.sessionStartTime;

		// Create scroller style
		zoomButtonsStyle = null;

		if (viewMode != ViewMode.SmallZoomButtons)
		{
			zoomButtonsStyle = new GUIStyle();
			zoomButtonsStyle.clipping = TextClipping.Overflow;
			zoomButtonsStyle.hover.textColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			zoomButtonsStyle.alignment = TextAnchor.MiddleLeft;
			zoomButtonsStyle.font = fontProvider.GetFont((viewMode == ViewMode.LargeZoomButtons) ? 15 : 10);
			zoomButtonsStyle.normal.textColor = new Color(0.698f, 0.698f, 0.698f, 1.0f);
			zoomButtonsStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
			zoomButtonsStyle.hover.background = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
		}

		labelStyle = new GUIStyle();
		labelStyle.font = fontProvider.GetFont(15);
		labelStyle.wordWrap = false;
		labelStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);
		labelStyle.clipping = TextClipping.Overflow;
		labelStyle.alignment = TextAnchor.MiddleCenter;
		labelsPixelIncrement = 0;
		gridData = new Calc.GraphAxis();
		pendingActionFlags = ActionFlag.None;
		// The minimum span never exceeds the session length, so VisibleTimeRange always has a
		// valid range.
		this.minSecondsPerScreen = Mathf.Min(minSecondsPerScreen, visibleTimeRange);
		timer = new StopWatch();
		timer.Pause();
		showControls = true;
	}

	public ActionFlag Render()
	{
		if (layoutFlags != LayoutFlags.None)
		{
			DoLayout();
		}
        
		// Nothing is drawn or reported until layout has produced a non-empty area and a positive
		// width.
		if (boundingRect.width == 0 || boundingRect.height == 0 || availableWidth <= 0)
		{
			return ActionFlag.None;
		}
        
		if (labelsNeedGenerating)
		{
			GenerateLabels();
		}

		float elementEdge = boundingRect.xMax;
		// In large mode the labels stop at the left edge of the zoom-in button, so they never draw
		// under the buttons.
		if (viewMode == ViewMode.LargeZoomButtons)
		{
			elementEdge = buttonZoomIn.rect.x;
		}

		// Draw the time axis
		for (int i = 0; i < labelCount; i++)
		{
			Label label = labels[i];
            
			// Labels that would cross either edge are skipped, not clipped.
			if (label.rect.x < boundingRect.x ||
				label.rect.xMax > elementEdge)
			{
				continue;
			}
            
			GUI.Label(label.rect, label.text, labelStyle.Internal);
		}

		// Draw the controls
		if (showControls)
		{
			if (viewMode != ViewMode.SmallZoomButtons)
			{
				// The styled buttons are drawn with GUI enabled whatever the caller set, and the
				// caller's state is put back afterwards.
				bool oldEnabledState = GUI.enabled;
				GUI.enabled = true;

				if (buttonZoomIn.Click(zoomButtonsStyle.Internal, buttonZoomInLayoutDetails))
				{
					ZoomIn();
				}

				if (buttonZoomOut.Click(zoomButtonsStyle.Internal, buttonZoomOutLayoutDetails))
				{
					ZoomOut();
				}

				GUI.enabled = oldEnabledState;
			}
			else
			{
				bool oldEnabledState = GUI.enabled;

				// The plain buttons take their enabled state from GenerateLabels, so a disabled
				// zoom cannot be clicked.
				GUI.enabled = buttonZoomIn.enabled;
				if (GUI.Button(buttonZoomIn.rect, buttonZoomIn.text))
				{
					ZoomIn();
				}

				GUI.enabled = buttonZoomOut.enabled;
				if (GUI.Button(buttonZoomOut.rect, buttonZoomOut.text))
				{
					ZoomOut();
				}

				GUI.enabled = oldEnabledState;
			}
		}

		// Any other pending action stops the scroll throttle, so an old scroll does not keep
		// reporting.
		if (pendingActionFlags != ActionFlag.None)
		{
			timer.Pause();
		}
        
		// Draw controls and get the new visibleStartTime returned
		if (showControls)
		{
			// The event type is read before the scrollbar runs, because a control that takes the
			// click changes it to Used.
			var curEvent = Event.current.type;
			float newScrollTime = GUI.HorizontalScrollbar(scrollbarRect, currentTime, visibleTimeRange, sessionStartTime, sessionEndTime);
            
			// Changes below a thousandth of a second count as no movement, so float noise does not
			// raise Scroll.
			if(Mathf.Abs(newScrollTime - currentTime) >= 0.001f)
			{
				currentTime = newScrollTime;
                
				// Start the timer that throttles the number of scroll events that can come through
				timer.Start(0f);
                
				labelsNeedGenerating = true;
				pendingActionFlags |= ActionFlag.Scroll;                
			}
			else if (curEvent == EventType.MouseDown && Event.current.type == EventType.Used)
			{
				// Pause the timer when the scrollbar has taken the click
				timer.Pause();
			}
            
			// Stop the timer early if it's been 160ms since processing any scroll events
			if (!timer.IsPaused)
			{
				if (timer.Time < 0.16f)
				{
					pendingActionFlags |= ActionFlag.Scroll;
				}
				else
				{
					timer.Pause();
				}
			}
		}
        
		if (labelsNeedGenerating)
		{
			GenerateLabels();
		}

		ActionFlag flags = pendingActionFlags;
		pendingActionFlags = ActionFlag.None;
        
		return flags;
	}

	public void LayoutDimensionX(float availableWidth)
	{
		// Widths are floored, and changes under one pixel do not dirty the layout.
		availableWidth = Mathf.Floor(availableWidth);
        
		// Only flag the X dimension as dirty if the changes are enough to cause a layout change
		if (Mathf.Abs(this.availableWidth - availableWidth) >= 1f)
		{
			this.availableWidth = availableWidth;
			layoutFlags |= LayoutFlags.DimensionX;
		}
        
		// Layout runs whenever any dimension is still pending, not only when the width moved, so
		// an earlier pass that was put off gets retried here.
		if (layoutFlags != LayoutFlags.None)
		{
			DoLayout();
		}
	}
    
	public void LayoutDimensionY()
	{
		layoutFlags |= LayoutFlags.DimensionY;
		DoLayout();
	}

	#endregion

    #region Private Methods

	private void DoLayout()
	{
		// Grab our scrollbar height, not anyone elses!
		if(GUIStyleStore.HorizontalScrollbar != null)
		{
			scrollbarRect.height = GUIStyleStore.HorizontalScrollbar.fixedHeight;
		}
		else
		{
			// we can't construct our zoom buttons height from scrollbar height right now, so lets bail
			scrollbarRect.height = 0.0f;
		}

		// The small zoom buttons take the default button style once it is available
		if(zoomButtonsStyle == null)
		{
			var zoomButtonsEditorStyle = GUIStyleStore.Button;

			if(zoomButtonsEditorStyle != null)
			{
				zoomButtonsStyle = new GUIStyle(zoomButtonsEditorStyle);
			}
		}

		// While the scrollbar height or button style is unknown, layout returns with the flags
		// untouched, so each later Size, GridData or Render call tries again.
		if(scrollbarRect.height == 0 ||
		   zoomButtonsStyle == null)
		{
			return;
		}
		
		// A pending X alone needs a positive width before it can be laid out. With no flags set
		// there is nothing to do.
		if (layoutFlags == LayoutFlags.DimensionX)
		{
			if (availableWidth <= 0)
			{
				return;
			}
		}
		else if (layoutFlags == LayoutFlags.None)
		{
			return;
		}
        
		bool doingDimensionX = (layoutFlags & LayoutFlags.DimensionX) == LayoutFlags.DimensionX && availableWidth > 0;

		if (doingDimensionX)
		{
			boundingRect.width = availableWidth;
		}
        
		boundingRect.height = 0;
        
		// Grab the two X axis labels
		string beginningAxisLabel = PlotGraph.GetTimeStringFromTimeStamp(sessionStartTime);
		string endingAxisLabel = PlotGraph.GetTimeStringFromTimeStamp(sessionEndTime);
        
		// Calculate the size of the grid axis labels and controls
		Vector2 beginningMinLabelSize = labelStyle.CalcSize(new GUIContent(beginningAxisLabel));
		Vector2 endingMaxLabelSize = labelStyle.CalcSize(new GUIContent(endingAxisLabel));
        
		labelMaxSize.x = Mathf.Max(beginningMinLabelSize.x, endingMaxLabelSize.x);
		labelMaxSize.y = Mathf.Max(beginningMinLabelSize.y, endingMaxLabelSize.y);
        
		// Apply a padding edge
		labelMaxSize.y += Mathf.Floor(labelMaxSize.y / 2);
        
		// Calculate the size of the elements we have
		if (viewMode == ViewMode.LargeZoomButtons)
		{
            
			// Get the max height amongst all elements within this part of the graph (that are on the top line)
			float maxElementHeight = labelMaxSize.y;
            
			// Get the content size of the zoom buttons
			if (showControls)
			{
				buttonZoomInLayoutDetails = buttonZoomIn.CalculateContentIntrinsicSize(zoomButtonsStyle.Internal);
				buttonZoomOutLayoutDetails = buttonZoomOut.CalculateContentIntrinsicSize(zoomButtonsStyle.Internal);
                
				// Find the max now we know
				maxElementHeight = Mathf.Max(maxElementHeight, Mathf.Max(
					buttonZoomInLayoutDetails.contentIntrinsicSize.y,
					buttonZoomOutLayoutDetails.contentIntrinsicSize.y));
				// Assign
				buttonZoomIn.rect.height = maxElementHeight;
				buttonZoomOut.rect.height = maxElementHeight;
                
				buttonZoomIn.rect.width = buttonZoomInLayoutDetails.contentIntrinsicSize.x;
				buttonZoomOut.rect.width = buttonZoomOutLayoutDetails.contentIntrinsicSize.x;
			}
			else
			{
				buttonZoomInLayoutDetails = new TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails();
				buttonZoomOutLayoutDetails = new TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails();
				buttonZoomIn.rect.size = Vector2.zero;
				buttonZoomOut.rect.size = Vector2.zero;
			}
            
			// Do layout
			if (doingDimensionX)
			{
				buttonZoomOut.rect.x = boundingRect.xMax - buttonZoomOut.rect.width;
				buttonZoomIn.rect.x = buttonZoomOut.rect.x - buttonZoomIn.rect.width;
                
				if (buttonZoomOut.rect.width != 0)
				{
					// Leaves a one-pixel gap between the two buttons, but only when zoom out has a
					// width.
					buttonZoomIn.rect.x -= 1;
				}
			}
            
			buttonZoomIn.rect.y = boundingRect.y;
			buttonZoomOut.rect.y = boundingRect.y;
            
			boundingRect.height += maxElementHeight;
            
			if (doingDimensionX)
			{
				// We need to expand the scrollbar/playbar to whatever size we're given
				scrollbarRect.width = showControls ? boundingRect.width : 0;
				scrollbarRect.x = boundingRect.x;
			}
            
			// The scrollbar goes below the top line
			scrollbarRect.y = boundingRect.y + maxElementHeight;
            
			if (showControls)
			{
				boundingRect.height += scrollbarRect.height;
			}

		}
		else if (viewMode == ViewMode.MediumZoomButtons)
		{
			// We want to draw all elements in this graph higher or equal to height to the play button (i.e. 'scrollbarRect' for now)

			boundingRect.height += labelMaxSize.y;
            
			if (showControls)
			{
				buttonZoomInLayoutDetails = buttonZoomIn.CalculateContentIntrinsicSize(zoomButtonsStyle.Internal);
				buttonZoomOutLayoutDetails = buttonZoomOut.CalculateContentIntrinsicSize(zoomButtonsStyle.Internal);
                
				buttonZoomIn.rect.size = buttonZoomInLayoutDetails.contentIntrinsicSize;
				buttonZoomOut.rect.size = buttonZoomOutLayoutDetails.contentIntrinsicSize;

				float maxHeight = Mathf.Max(new[] { scrollbarRect.height, buttonZoomIn.rect.height, buttonZoomOut.rect.height });
			
				buttonZoomIn.rect.height = maxHeight;
				buttonZoomOut.rect.height = maxHeight;

				// Work out the location and size of the elements above us
				// note the scroll bar height determines width
				if (doingDimensionX)
				{
					// The scrollbar takes the width left after both buttons and two one-pixel
					// gaps.
					scrollbarRect.width = Mathf.Floor(boundingRect.width - buttonZoomIn.rect.width - buttonZoomOut.rect.width - 2);
					buttonZoomOut.rect.x = boundingRect.xMax - buttonZoomOut.rect.width;
					buttonZoomIn.rect.x = buttonZoomOut.rect.x - buttonZoomIn.rect.width - 1;
					scrollbarRect.x = boundingRect.x;
				}

				buttonZoomIn.rect.y = boundingRect.yMax;
				buttonZoomOut.rect.y = boundingRect.yMax;
				// Centres the scrollbar vertically within the row made as tall as its tallest
				// element.
				scrollbarRect.y = boundingRect.yMax + maxHeight / 2 - scrollbarRect.height / 2;
				boundingRect.height += maxHeight;
			}
			else
			{
				buttonZoomInLayoutDetails = new TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails();
				buttonZoomOutLayoutDetails = new TeldeTix.Widgets.Primitives.SimpleButton.LayoutDetails();
				buttonZoomIn.rect.size = Vector2.zero;
				buttonZoomOut.rect.size = Vector2.zero;
                
				// Work out the location and size of the elements above us
				// note the scroll bar height determines width
				if (doingDimensionX)
				{
					scrollbarRect.width = 0;
					buttonZoomOut.rect.x = boundingRect.xMax;
					buttonZoomIn.rect.x = buttonZoomOut.rect.x;
					scrollbarRect.x = boundingRect.x;
				}

				buttonZoomIn.rect.y = boundingRect.yMax;
				buttonZoomOut.rect.y = buttonZoomIn.rect.y;
				scrollbarRect.y = buttonZoomIn.rect.y;
			}

		}
		else
		{
			// We want to draw all elements in this graph higher or equal to height to the play button (i.e. 'scrollbarRect' for now)

			boundingRect.height += labelMaxSize.y;
            
			if (showControls)
			{
				buttonZoomIn.rect.size = zoomButtonsStyle.CalcSize(new GUIContent(buttonZoomIn.text));
				buttonZoomOut.rect.size = zoomButtonsStyle.CalcSize(new GUIContent(buttonZoomOut.text));

				float maxHeight = Mathf.Max(new[] { scrollbarRect.height, buttonZoomIn.rect.height, buttonZoomOut.rect.height });
			
				buttonZoomIn.rect.height = maxHeight;
				buttonZoomOut.rect.height = maxHeight;

				// Work out the location and size of the elements above us
				// note the scroll bar height determines width
				if (doingDimensionX)
				{
					scrollbarRect.width = Mathf.Floor(boundingRect.width - buttonZoomIn.rect.width - buttonZoomOut.rect.width - 2);
					buttonZoomOut.rect.x = boundingRect.xMax - buttonZoomOut.rect.width;
					buttonZoomIn.rect.x = buttonZoomOut.rect.x - buttonZoomIn.rect.width - 1;
					scrollbarRect.x = boundingRect.x;
				}

				buttonZoomIn.rect.y = boundingRect.yMax;
				buttonZoomOut.rect.y = boundingRect.yMax;
				scrollbarRect.y = boundingRect.yMax + maxHeight / 2 - scrollbarRect.height / 2;
				boundingRect.height += maxHeight;
			}
			else
			{
				buttonZoomIn.rect.size = Vector2.zero;
				buttonZoomOut.rect.size = Vector2.zero;
                
				// Work out the location and size of the elements above us
				// note the scroll bar height determines width
				if (doingDimensionX)
				{
					scrollbarRect.width = 0;
					buttonZoomOut.rect.x = boundingRect.xMax;
					buttonZoomIn.rect.x = buttonZoomOut.rect.x;
					scrollbarRect.x = boundingRect.x;
				}

				buttonZoomIn.rect.y = boundingRect.yMax;
				buttonZoomOut.rect.y = buttonZoomIn.rect.y;
				scrollbarRect.y = buttonZoomIn.rect.y;
			}
		}
		// Decide whether we accept the Y axis layout
		if (!doingDimensionX)
		{
			// A pass without a usable width only settles Y. DimensionX stays set so the next width
			// that arrives still triggers a full X layout.
			layoutFlags &= LayoutFlags.DimensionX;
		}
		else
		{
			layoutFlags = LayoutFlags.None;
		}
        
		if (doingDimensionX)
		{
			// Our current data is out of date!
			GenerateLabels();
		}
		else
		{
			// Update the labels
			for (int i = 0; i < labelCount; i++)
			{
				labels[i].rect.height = labelMaxSize.y;
				labels[i].rect.y = boundingRect.y;
			}
		}
	}
    
	private void GenerateLabels()
	{
		labelsNeedGenerating = false;
		// Any regeneration is reported as a Scroll action, including ones caused by layout, zoom
		// or property changes.
		pendingActionFlags |= ActionFlag.Scroll;
        
		if (visibleTimeRange <= 0)
		{
			gridData = new Calc.GraphAxis();
			labelCount = 0;
			buttonZoomIn.enabled = false;
			buttonZoomOut.enabled = false;
			return;
		}
        
		// Work out what label increment due to our spacing would be needed to suit total points
		// shown on the graph, taking into account the maximum number of grids we can ever draw on the time axis
        
		float totalTimeRange = sessionEndTime - sessionStartTime;
		float graphWidth = boundingRect.width;

		if (viewMode == ViewMode.LargeZoomButtons)
		{
			graphWidth = buttonZoomIn.rect.x - boundingRect.x;
		}


		// Pixel width the whole session would take at this zoom. For example, 600 px over 30 of
		// 120 seconds gives 2400.
		float screenXToTimeRatio = (graphWidth * totalTimeRange) / visibleTimeRange;
		string endingTimeLabel = PlotGraph.GetTimeStringFromTimeStamp(currentTime + visibleTimeRange);
        
		// Find the label size so we know what label width compression we can target
		Vector2 endLabelSize = labelStyle.CalcSize(new GUIContent(endingTimeLabel));
        
		// Find the smallest number of pixels possible to show an element on the X axis
		int pixelsPerIncrement;

		// A positive LabelsPixelIncrement overrides the spacing measured from the text.
		if (labelsPixelIncrement > 0)
		{
			pixelsPerIncrement = labelsPixelIncrement;
		}
		else
		{
			// if PixelsPerIncrement is 0, use the text spacing
			// defaulted to the end label, so that we are sure that labels can't ever have an issue fitting in
			pixelsPerIncrement = Mathf.CeilToInt((endLabelSize.x + endLabelSize.y / 2));
		}

		// Work out the maximum number of increments we can fit within the resized total range at this zoom level
		int maximumPossibleIncrements = Mathf.RoundToInt(screenXToTimeRatio / (pixelsPerIncrement)) + 1; // Add one for the ending label
        
		// Now find the minimum size of a single increment
		float minLabelSeconds = (endLabelSize.x + endLabelSize.y / 2) * totalTimeRange / screenXToTimeRatio;
        
		// Create a grid spacing order
		gridData = Calc.GetGraphAxisParams(sessionStartTime, sessionEndTime, maximumPossibleIncrements, 0f, false);
        
		// If this spacing scheme is below one second, use an increment of at least one second
		if (gridData.increment < 1)
		{
			gridData = Calc.GetGraphAxisParams(sessionStartTime, sessionEndTime, maximumPossibleIncrements, 1f, false);
		}
		else if (gridData.increment < minLabelSeconds)
		{
			gridData = Calc.GetGraphAxisParams(sessionStartTime, sessionEndTime, maximumPossibleIncrements, minLabelSeconds, false);
		}

		// Catch if we're going <1 in the increments, for graphs that have a small total range
		if (gridData.increment < 1)
		{
			currentTime = sessionStartTime;
			visibleTimeRange = (sessionEndTime - sessionStartTime);
		}
        
		// This is a bit hacky
		// We need to know that the gridData we have sufficiently covers visibleTimeRange
		buttonZoomOut.enabled = visibleTimeRange * 2 <= (sessionEndTime - sessionStartTime);
        
		if (!buttonZoomOut.enabled)
		{
			currentTime = sessionStartTime;
			visibleTimeRange = (sessionEndTime - sessionStartTime);
		}
        
		// Set up the zoom buttons to match the capabilities of the current axis
		buttonZoomIn.enabled = gridData.increment > 1 && (visibleTimeRange / 2) >= minSecondsPerScreen;
        
		// Get new values back to work with from GridSpacing
		pixelsPerIncrement = Mathf.CeilToInt(screenXToTimeRatio / totalTimeRange * gridData.increment);
        
		// Move the first label forward to the first visible time
		while (gridData.min < currentTime)
		{
			gridData.min += gridData.increment;
			gridData.numLabels -= 1;
		}

		// Recalculate the lastVisibleLabel taking into account the increment
		while (gridData.max > (currentTime + visibleTimeRange))
		{
			gridData.max -= gridData.increment;
			gridData.numLabels -= 1;
		}
        
		labelCount = gridData.numLabels;
        
		// The array only grows. Entries from labelCount onward are stale and are never read.
		if (labelCount != 0 && (labels == null || labels.Length < labelCount))
		{
			Array.Resize(ref labels, labelCount);
		}
        
		// Work out where to start drawing the grid on the X axis
		int baseXAxisGridRelativeToScreen = Mathf.RoundToInt((gridData.min - currentTime) / visibleTimeRange * graphWidth);
		float timeValue = gridData.min;
        
		// Position the labels
		for (int i = 0; i < labelCount; i++)
		{
			labels[i].timestamp = timeValue;
			labels[i].text = PlotGraph.GetTimeStringFromTimeStamp(timeValue);
			labels[i].rect.width = pixelsPerIncrement;
			labels[i].rect.height = labelMaxSize.y;
			// Centres each label on its grid line: x + width/2 = base + i*width. For example, base
			// 10 and 80 px put label 0 at x = -30, centred on 10, and label 1 centred on 90.
			labels[i].rect.x = boundingRect.x + baseXAxisGridRelativeToScreen + ((i - 1) * pixelsPerIncrement) + pixelsPerIncrement / 2f;
			labels[i].rect.y = boundingRect.y;
            
			timeValue += gridData.increment;
		}
	}

	private void ZoomIn()
	{
		if (buttonZoomIn.enabled)
		{
			VisibleTimeRange /= 2;
			pendingActionFlags |= ActionFlag.ZoomIn;
			labelsNeedGenerating = true;
		}
	}
    
	private void ZoomOut()
	{
		if (buttonZoomOut.enabled)
		{
			VisibleTimeRange *= 2;
			pendingActionFlags |= ActionFlag.ZoomOut;
			labelsNeedGenerating = true;
		}
	}

	#endregion

	#region Helper Structs

	private struct Label
	{
		public string text;
		public Rect rect;
		public float timestamp;
	}

    #endregion
}
