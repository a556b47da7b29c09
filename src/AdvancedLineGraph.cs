/*
 * Extends the base line graph with a scrollable, zoomable graph area, a draggable Y-axis selection
 * band between two borders, and a dashed base line. Data units and pixels are kept as two parallel
 * spaces: the data extent with its scroll position, and the pixel extent with its pixel scroll
 * position. Setters and data arrival only raise bits in three dirty-flag sets. OnLineGraphGUI then
 * processes them in order: layout flags position rects, update flags recompute extents, zoom,
 * scroll and the visible axis window, and GUI flags repaint the base line texture or recenter
 * vertically. New samples grow per-line and overall data ranges, which widen the data extent, and
 * the auto-scroll logic follows the newest data unless the user is scrolling. Mouse handling is
 * one state machine in mouseEventHandlerState, shared by HandleMouseInput (selection dragging) and
 * OnLineGraphGUI (scrollbars and zoom bars).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Two coordinate spaces meet in this class. virtualGraphExtent is in data units and
/// virtualGraphPixelExtent is in pixels. scrollPos and pixelScrollPos are the same scroll position
/// expressed in each space, and DoProcessUpdateFlags converts between them in both directions.
/// </summary>
public class AdvancedLineGraph : LineGraphTraining
{
  //=============================================================================
  #region Types and Constants

  public delegate void AdvancedGraphEventDelegate(AdvancedLineGraph sender, GraphEventType type);

  /// <summary>
  /// Threshold for the Y extent stage of DoProcessUpdateFlags: the data extent is rewritten only
  /// when its lower or upper end would move by at least this much.
  /// </summary>
  public const float Epsilon = 0.001f;

  // An enumeration of graph configurations that may be passed in on
  // construction.
  public enum GraphConfig
  {
    // A self-ranging graph.
    Ranged
  }

  // An enumeration of the event types that AdvancedGraph objects may broadcast
  // to listeners.
  public enum GraphEventType
  {
    // The first border of the YAxis selection has changed.
    YAxisSelectionFirstBorderMove,
    // The second border of the YAxis selection has changed.
    YAxisSelectionSecondBorderMove,
    // The current X-axis zoom level has changed.
    XAxisZooming,
    // The scroll position of the graph on the X axis has changed.
    XAxisScrolling,
    // The horizontal pixel coordinate of the scrollbar on the X axis has changed
    XAxisPixelScrolling,
  }

  /// <summary>
  /// Hovering states turn into Dragging, Scrolling or Zooming states while the left button is held,
  /// and go back to hovering on release. None is the only state in which the cursor is reset to the
  /// default type.
  /// </summary>
  protected enum MouseEventHandlerStateEnum
  {
    None,
    HoveringYAxisSelectionFirstBorder,
    HoveringYAxisSelectionSecondBorder,
    HoveringYAxisSelection,
    DraggingYAxisSelectionFirstBorder,
    DraggingYAxisSelectionSecondBorder,
    DraggingYAxisSelection,
    ZoomingYAxis,
    ZoomingXAxis,
    ScrollingYAxis,
    ScrollingXAxis,
    HoveringHorizontalScrollbar,
    HoveringVerticalScrollbar,
    HoveringHorizontalZoombar,
    HoveringVerticalZoombar,
  }

  /// <summary>
  /// Processed last in each GUI pass, after layout and update flags. The work they trigger needs a
  /// finished texture size or finished pixel extents.
  /// </summary>
  [Flags]
  private enum GUIFlags
  {
    None = 0,
    ScrollGraphVertToTheCurrentCenter = 1 << 0,
    BaseLineColor = 1 << 3,
  }

  /// <summary>
  /// ProcessLayoutFlags handles these in declaration order. Laying out the selection raises
  /// YAxisSelectionBorderTitles and laying out the base line raises BaseLineTitle, so each title is
  /// placed after its line within the same pass.
  /// </summary>
  [Flags]
  private enum LayoutFlags
  {
    None = 0,
    GraphExtent = 1 << 0,
    Controls = 1 << 1,
    YAxisSelection = 1 << 2,
    YAxisSelectionBorderTitles = 1 << 3,
    BaseLine = 1 << 4,
    BaseLineTitle = 1 << 5,
    All = GraphExtent | Controls | YAxisSelection | YAxisSelectionBorderTitles | BaseLine | BaseLineTitle,
  }

  /// <summary>
  /// Declared as uint because bit 31 is used. Each flag marks a quantity that has changed and whose
  /// dependents must be recomputed by DoProcessUpdateFlags.
  /// </summary>
  [Flags]
  enum UpdateFlags : uint
  {
    None = 0,
    XAxisPixelExtent = 1 << 0,
    YAxisPixelExtent = 1 << 1,
    XAxisLabelPrecision = 1 << 2,
    YAxisLabelPrecision = 1 << 4,
    XAxisMinLabelInterval = 1 << 5,
    YAxisMinLabelInterval = 1 << 6,
    XAxisExtent = 1 << 7,
    YAxisExtent = 1 << 8,
    XAxisMaxGraphPixelExtent = 1 << 9,
    YAxisMaxGraphPixelExtent = 1 << 10,
    XAxisMinGraphPixelExtent = 1 << 12,
    YAxisMinGraphPixelExtent = 1 << 13,
    XAxisZoomLevel = 1 << 14,
    YAxisZoomLevel = 1 << 15,
    XAxisLabelPixelInterval = 1 << 16,
    YAxisLabelPixelInterval = 1 << 17,
    XAxisScrollPos = 1 << 18,
    YAxisScrollPos = 1 << 19,
    XAxisPixelScrollPos = 1 << 20,
    YAxisPixelScrollPos = 1 << 21,
    YAxisRangeMode = 1 << 23,
    YAxisSelectionFirstBorder = 1 << 24,
    YAxisSelectionSecondBorder = 1 << 25,
    YAxisDataRange = 1 << 27,
    YAxisSelectionFirstBorderValue = 1 << 28,
    YAxisSelectionSecondBorderValue = 1 << 29,
    YAxisSelectionFirstBorderTitleRect = 1 << 30,
    /// <summary>
    /// 1u is needed here: 1 &lt;&lt; 31 is a negative int constant and cannot be converted to a
    /// uint-based enum.
    /// </summary>
    YAxisSelectionSecondBorderTitleRect = 1u << 31,
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Creation

  public static AdvancedLineGraph Create(GameObject go, TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl, LineGraphTraining.ConfigSettings config)
  {
    // Forwards to the generic overload with this class as the component type.
    return Create<AdvancedLineGraph>(go, playbackDataProvider, playbackControl, config);
  }

  public static AdvancedLineGraph Create(GameObject go, TeldeTix.Biofeedback.IDevice device)
  {
    return Create<AdvancedLineGraph>(go, device);
  }

  public static T Create<T>(GameObject go, TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl, LineGraphTraining.ConfigSettings config) where T : AdvancedLineGraph
  {
    // Passes T through to the base factory so that it builds the requested subclass. The
    // constraint keeps T an AdvancedLineGraph.
    return LineGraphTraining.Create<T>(go, playbackDataProvider, playbackControl, config);
  }

  public static T Create<T>(GameObject go, TeldeTix.Biofeedback.IDevice device) where T : AdvancedLineGraph
  {
    return LineGraphTraining.Create<T>(go, device);
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Private Methods

#pragma warning disable 0618
  private void InitializeStyles()
  {
    // Fonts come from the font provider at the stored sizes. Both title styles start with a clear
    // text colour, so titles stay invisible until a colour is assigned through the TextColor
    // properties.
    yAxisSelectionBorderTitleStyle.font = Calc.DefaultFontProvider.GetFont(yAxisSelectionBorderTitleFontSize);
    yAxisSelectionBorderTitleStyle.normal.textColor = Color.clear;
    yAxisSelectionBorderTitleStyle.clipping = TextClipping.Overflow;
    yAxisSelectionBorderTitleStyle.alignment = TextAnchor.LowerRight;
    yAxisSelectionBorderTitleStyle.padding.left = 4;

    baseLineTitleStyle.font = Calc.DefaultFontProvider.GetFont(baseLineTitleFontSize);
    baseLineTitleStyle.normal.textColor = Color.clear;
    baseLineTitleStyle.clipping = TextClipping.Overflow;
    baseLineTitleStyle.alignment = TextAnchor.LowerLeft;
    baseLineTitleStyle.padding.left = 4;

    // Background tint for scrollbars and zoom bars that are neither hovered nor in use.
    // SetProperties lowers the alpha to 0.25.
    inactiveControlBkColor = new Color(1.0f, 1.0f, 1.0f, 0.6f);
  }
#pragma warning restore 0618

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Properties

  public float YAxisZoomMaxLevel
  {
    get
    {
      return yAxisZoomMaxLevel;
    }
    set
    {
      // Values at or below 0 are ignored and values above 1 are clamped, so 2.0 becomes 1.0. The
      // value is the top end of the ranged vertical zoom slider.
      if (yAxisZoomMaxLevel != value && value > 0.0f)
      {
        yAxisZoomMaxLevel = Mathf.Clamp01(value);
      }
    }
  }

  public bool YAxisSelectionVisible
  {
    get
    {
      return yAxisSelectionVisible;
    }
    set
    {
      // Hiding zeroes every selection and title height. The GL drawing and the label drawing both
      // skip zero-height rects, and a zero-height rect catches no mouse hits. Showing again only
      // queues a layout, because the heights were zeroed.
      if (yAxisSelectionVisible && !value)
      {
        yAxisSelectionFirstBorderRect.height = 0.0f;
        yAxisSelectionSecondBorderRect.height = 0.0f;
        yAxisSelectionRect.height = 0.0f;
        yAxisSelectionFirstBorderTitleRect.height = 0.0f;
        yAxisSelectionSecondBorderTitleRect.height = 0.0f;
      }
      else if (!yAxisSelectionVisible && value)
      {
        layoutFlags |= LayoutFlags.YAxisSelection;
      }

      yAxisSelectionVisible = value;
    }
  }

  public bool BaseLineVisible
  {
    get
    {
      return baseLineVisible;
    }
    set
    {
      // Hiding the base line destroys its texture. LayoutBaseLine creates a new one the next time
      // the line is shown or laid out.
      if (baseLineVisible && !value)
      {
        baseLineRect.height = 0.0f;
        baseLineTitleRect.height = 0.0f;

        if (baseLineTexture != null)
        {
          UnityEngine.Object.Destroy(baseLineTexture);
          baseLineTexture = null;
        }
      }
      else if (!baseLineVisible && value)
      {
        layoutFlags |= LayoutFlags.BaseLine;
      }

      baseLineVisible = value;
    }
  }

  /// <summary>
  /// A single delegate that is replaced, not combined, so assigning a new callback drops the
  /// previous listener.
  /// </summary>
  public AdvancedGraphEventDelegate EventCallback
  {
    get
    {
      return eventCallback;
    }
    set
    {
      eventCallback = value;
    }
  }

  override public Vector2 AxisLabelPrecision
  {
    get
    {
      return base.AxisLabelPrecision;
    }
    set
    {
      // The old value is captured before the base stores the new one, so only the axes whose
      // precision really changed queue a new minimum label interval.
      var oldAxisLabelPrecision = base.AxisLabelPrecision;
      base.AxisLabelPrecision = value;

      if (!Mathf.Approximately(oldAxisLabelPrecision.x, value.x))
      {
        SetUpdateFlag(UpdateFlags.XAxisLabelPrecision);
      }

      if (!Mathf.Approximately(oldAxisLabelPrecision.y, value.y))
      {
        SetUpdateFlag(UpdateFlags.YAxisLabelPrecision);
      }
    }
  }

  public float XAxisZoomLevel
  {
    get
    {
      return xAxisZoomLevel;
    }
    private set
    {
      // Clamped to 0..1. The setter is private, so outside code changes the zoom only through
      // SetXAxisZoomLevelExternally.
      float newX = Mathf.Clamp01(value);
      if (!Mathf.Approximately(xAxisZoomLevel, newX))
      {
        xAxisZoomLevel = newX;
        SetUpdateFlag(UpdateFlags.XAxisZoomLevel);
      }
    }
  }

  private float YAxisZoomLevel
  {
    get
    {
      return yAxisZoomLevel;
    }
    set
    {
      // In Auto range mode the vertical zoom is ignored entirely. DoSetYAxisZoomLevel is the path
      // that skips this check.
      if (YAxisRangeMode == AxisRangeMode.Auto)
      {
        return;
      }

      DoSetYAxisZoomLevel(value);
    }
  }

  /// <summary>
  /// Clamps the value to 0..1 and, on a real change, queues a recompute of the pixel height. It
  /// also re-lays out the selection and base line, which are positioned in pixels.
  /// </summary>
  void DoSetYAxisZoomLevel(float value)
  {
    float newY = Mathf.Clamp01(value);
    if (!Mathf.Approximately(yAxisZoomLevel, newY))
    {
      yAxisZoomLevel = newY;
      SetUpdateFlag(UpdateFlags.YAxisZoomLevel);
      layoutFlags |= LayoutFlags.YAxisSelection | LayoutFlags.BaseLine;
    }
  }

  public float YAxisSelectionFirstBorder
  {
    get
    {
      return yAxisSelectionFirstBorderValue;
    }
    set
    {
      // This stores the user-facing border value. The separate NaN-initialised field
      // yAxisSelectionFirstBorder holds the padded bound that DoProcessUpdateFlags derives from
      // it.
      if (!Mathf.Approximately(value, yAxisSelectionFirstBorderValue))
      {
        yAxisSelectionFirstBorderValue = value;
        layoutFlags |= LayoutFlags.YAxisSelection;
        SetUpdateFlag(UpdateFlags.YAxisSelectionFirstBorderValue);
      }
    }
  }

  public float YAxisSelectionSecondBorder
  {
    get
    {
      return yAxisSelectionSecondBorderValue;
    }
    set
    {
      if (!Mathf.Approximately(value, yAxisSelectionSecondBorderValue))
      {
        yAxisSelectionSecondBorderValue = value;
        layoutFlags |= LayoutFlags.YAxisSelection;
        SetUpdateFlag(UpdateFlags.YAxisSelectionSecondBorderValue);
      }
    }
  }

  public float BaseLine
  {
    get
    {
      return baseLine;
    }
    set
    {
      // Base line value in data units. Only a real change queues a re-layout.
      if (!Mathf.Approximately(baseLine, value))
      {
        baseLine = value;
        layoutFlags |= LayoutFlags.BaseLine;
      }
    }
  }

  public int BaseLineWidth
  {
    get
    {
      return baseLineWidth;
    }
    set
    {
      if (baseLineWidth != value)
      {
        baseLineWidth = value;

        // Clamped to at least 1 pixel, because the width becomes the texture height in
        // LayoutBaseLine. For example, 0 or -3 becomes 1.
        if (baseLineWidth < 1)
        {
          baseLineWidth = 1;
        }

        layoutFlags |= LayoutFlags.BaseLine;
      }
    }
  }

  public Color BaseLineColor
  {
    get
    {
      return baseLineColor;
    }
    set
    {
      baseLineColor = value;
      // Only a GUI flag is raised. UpdateBaseLineColor repaints the existing texture pixels later
      // in the GUI pass, with no new layout.
      guiFlags |= GUIFlags.BaseLineColor;
    }
  }

  public int YAxisSelectionBorderLineWidth
  {
    get
    {
      return yAxisSelectionBorderLineWidth;
    }
    set
    {
      // There is no equality check, so every assignment re-lays out the selection.
      yAxisSelectionBorderLineWidth = value;
      layoutFlags |= LayoutFlags.YAxisSelection;
    }
  }

  public bool AllowYAxisSelectionAdjusting
  {
    get
    {
      return allowYAxisSelectionAdjusting;
    }
    set
    {
      // When false, HandleMouseInput skips all selection hit tests, so the borders cannot be
      // dragged.
      allowYAxisSelectionAdjusting = value;
    }
  }

  public Color YAxisSelectionFirstColor
  {
    get
    {
      return yAxisSelectionFirstColor;
    }
    set
    {
      yAxisSelectionFirstColor = value;
      layoutFlags |= LayoutFlags.YAxisSelection;
    }
  }

  public Color YAxisSelectionSecondColor
  {
    get
    {
      return yAxisSelectionSecondColor;
    }
    set
    {
      yAxisSelectionSecondColor = value;
      layoutFlags |= LayoutFlags.YAxisSelection;
    }
  }

  public Color YAxisSelectionBorderColor
  {
    get
    {
      return yAxisSelectionBorderColor;
    }
    set
    {
      // The border colour is read directly at draw time in OnLineGraphPrePostRender, so no flag is
      // needed.
      yAxisSelectionBorderColor = value;
    }
  }

  public string YAxisSelectionFirstBorderTitle
  {
    get
    {
      return yAxisSelectionFirstBorderTitle;
    }
    set
    {
      // Title sizes come from CalcSize in LayoutYAxisSelectionBorderTitles, so a changed text must
      // be laid out again. An empty title is never drawn.
      if (yAxisSelectionFirstBorderTitle != value)
      {
        yAxisSelectionFirstBorderTitle = value;
        layoutFlags |= LayoutFlags.YAxisSelectionBorderTitles;
      }
    }
  }

  public string YAxisSelectionSecondBorderTitle
  {
    get
    {
      return yAxisSelectionSecondBorderTitle;
    }
    set
    {
      if (yAxisSelectionSecondBorderTitle != value)
      {
        yAxisSelectionSecondBorderTitle = value;
        layoutFlags |= LayoutFlags.YAxisSelectionBorderTitles;
      }
    }
  }

  public int YAxisSelectionBorderTitleFontSize
  {
    get
    {
      return yAxisSelectionBorderTitleFontSize;
    }
    set
    {
      if (yAxisSelectionBorderTitleFontSize != value)
      {
        yAxisSelectionBorderTitleFontSize = value;
        // The font is reloaded here because the title layout measures text with this style.
        yAxisSelectionBorderTitleStyle.font = Calc.DefaultFontProvider.GetFont(yAxisSelectionBorderTitleFontSize);
        layoutFlags |= LayoutFlags.YAxisSelectionBorderTitles;
      }
    }
  }

  public Color YAxisSelectionBorderTitleTextColor
  {
    get
    {
      return yAxisSelectionBorderTitleStyle.normal.textColor;
    }
    set
    {
      // Read straight from the style when labels are drawn, so no layout is needed.
      yAxisSelectionBorderTitleStyle.normal.textColor = value;
    }
  }

  public string BaseLineTitle
  {
    get
    {
      return baseLineTitle;
    }
    set
    {
      if (baseLineTitle != value)
      {
        baseLineTitle = value;
        layoutFlags |= LayoutFlags.BaseLineTitle;
      }
    }
  }

  public int BaseLineTitleFontSize
  {
    get
    {
      return baseLineTitleFontSize;
    }
    set
    {
      if (baseLineTitleFontSize != value)
      {
        baseLineTitleFontSize = value;
        baseLineTitleStyle.font = Calc.DefaultFontProvider.GetFont(baseLineTitleFontSize);
        layoutFlags |= LayoutFlags.BaseLineTitle;
      }
    }
  }

  public bool YScrollGraphToCenterAfterCalibration
  {
    get
    {
      return yScrollGraphToCenterAfterCalibration;
    }
    set
    {
      // Read by Run, to switch to Auto range at the start of recording, and by
      // ScrollGraphToCenterAfterCalibration, to watch status changes.
      yScrollGraphToCenterAfterCalibration = value;
    }
  }

  public Color BaseLineTitleTextColor
  {
    get
    {
      return baseLineTitleStyle.normal.textColor;
    }
    set
    {
      baseLineTitleStyle.normal.textColor = value;
    }
  }

  /// <summary>
  /// Scroll position of the panel holding the graph
  /// </summary>
  public Vector2 ScrollPos
  {
    get
    {
      // Data-unit scroll position. It changes through ScrollGraph and through the pixel-to-data
      // conversion in DoProcessUpdateFlags.
      return scrollPos;
    }
    private set
    {
    }
  }

  /// <summary>
  /// Position of the scrollbars in pixel terms holding the graph
  /// </summary>
  public Vector2 PixelScrollPos
  {
    get
    {
      // Scroll position in virtual pixel space. Its origin is virtualGraphPixelExtent.x/y, which
      // DoProcessUpdateFlags sets to 0.
      return pixelScrollPos;
    }
    private set
    {
    }
  }

  public override Vector2 AxisMin
  {
    get
    {
      return base.AxisMin;
    }
    set
    {
      // With no playback provider, setting the visible minimum rebuilds the whole data extent from
      // the visible frame. With a provider, the extent is driven by the data ranges instead.
      base.AxisMin = value;

      if (PlaybackDataProvider == null)
      {
        Vector2 axisMinFrame = base.AxisMin;
        Vector2 axisMaxFrame = base.AxisMax;
        virtualGraphExtent.x = axisMinFrame.x;
        virtualGraphExtent.width = axisMaxFrame.x - axisMinFrame.x;
        virtualGraphExtent.y = axisMinFrame.y;
        virtualGraphExtent.height = axisMaxFrame.y - axisMinFrame.y;
        SetUpdateFlag(UpdateFlags.XAxisExtent | UpdateFlags.YAxisExtent);
        layoutFlags |= LayoutFlags.GraphExtent;
      }
    }
  }

  public override Vector2 AxisMax
  {
    get
    {
      return base.AxisMax;
    }
    set
    {
      base.AxisMax = value;

      if (PlaybackDataProvider == null)
      {
        Vector2 axisMinFrame = base.AxisMin;
        Vector2 axisMaxFrame = base.AxisMax;
        // Only width and height are rewritten here; x and y keep the values from the last AxisMin
        // assignment or OnAwake. SetProperties sets AxisMin before AxisMax.
        virtualGraphExtent.width = axisMaxFrame.x - axisMinFrame.x;
        virtualGraphExtent.height = axisMaxFrame.y - axisMinFrame.y;
        SetUpdateFlag(UpdateFlags.XAxisExtent | UpdateFlags.YAxisExtent);
        layoutFlags |= LayoutFlags.GraphExtent;
      }
    }
  }

  public override AxisRangeMode YAxisRangeMode
  {
    get
    {
      return base.YAxisRangeMode;
    }
    set
    {
      var oldYAxisRangeMode = base.YAxisRangeMode;
      // Switching to Auto pins the pixel scroll to the bottom of the pixel extent, because Auto
      // mode has no vertical scrolling. Switching to Fixed queues a recenter on the latest sample.
      // Either way the range-mode flag recomputes the pixel height and the Y extent.
      base.YAxisRangeMode = value;

      if (base.YAxisRangeMode != oldYAxisRangeMode)
      {
        if (base.YAxisRangeMode == AxisRangeMode.Auto)
        {
          pixelScrollPos.y = virtualGraphPixelExtent.y;
          SetUpdateFlag(UpdateFlags.YAxisPixelScrollPos);
        }
        else
        {
          guiFlags |= GUIFlags.ScrollGraphVertToTheCurrentCenter;
        }

        SetUpdateFlag(UpdateFlags.YAxisRangeMode);
      }

      // Vertical auto-scrolling is turned off whenever the mode is Auto, even if the mode did not
      // change.
      if (base.YAxisRangeMode == AxisRangeMode.Auto)
      {
        autoScrollingYAxis = false;
      }
    }
  }

  public override bool YAxisFlipped
  {
    get
    {
      return base.YAxisFlipped;
    }
    set
    {
      // Flipping inverts the value-to-pixel mapping. The selection and base line are re-laid out,
      // and the pixel scroll is reprocessed, which recomputes AxisMin/AxisMax.y through the
      // flipped branch of DoProcessUpdateFlags.
      bool oldYAxisFlipped = base.YAxisFlipped;
      base.YAxisFlipped = value;

      if (oldYAxisFlipped != base.YAxisFlipped)
      {
        layoutFlags |= LayoutFlags.YAxisSelection | LayoutFlags.BaseLine;
        SetUpdateFlag(UpdateFlags.YAxisPixelScrollPos);
      }
    }
  }

  protected override float CommentVerticalMargin
  {
    get
    {
      // Vertical room reserved for comments: two control spacings plus the taller of the cached
      // scrollbar and slider heights. With a spacing of 10, a scrollbar of 15 and a slider of 12,
      // this gives 35.
      return controlSpacing * 2 + Mathf.Max(horizontalScrollBarFixedHeight, horizontalSliderFixedHeight);
    }
  }

  public override Vector2 FrameOrigin
  {
    get
    {
      return base.FrameOrigin;
    }
    set
    {
      // The rects are moved before base.FrameOrigin runs, while frame still holds the old origin.
      // The selection rects shift by the plain delta.
      yAxisSelectionRect.x = value.x + (yAxisSelectionRect.x - frame.x);
      yAxisSelectionRect.y = value.y + (yAxisSelectionRect.y - frame.y);
      yAxisSelectionFirstBorderRect.x = value.x + (yAxisSelectionFirstBorderRect.x - frame.x);
      yAxisSelectionFirstBorderRect.y = value.y + (yAxisSelectionFirstBorderRect.y - frame.y);
      yAxisSelectionSecondBorderRect.x = value.x + (yAxisSelectionSecondBorderRect.x - frame.x);
      yAxisSelectionSecondBorderRect.y = value.y + (yAxisSelectionSecondBorderRect.y - frame.y);

      // Unlike the selection rects, the scrollbar and zoom bar y positions are rewritten through
      // Screen.height, the rect's own height and the old frame.y.
      yAxisScrollbarRect.x = value.x + (yAxisScrollbarRect.x - frame.x);
      yAxisScrollbarRect.y = value.y + (Screen.height - yAxisScrollbarRect.y - yAxisScrollbarRect.height - frame.y);
      xAxisScrollbarRect.x = value.x + (xAxisScrollbarRect.x - frame.x);
      xAxisScrollbarRect.y = value.y + (Screen.height - xAxisScrollbarRect.y - xAxisScrollbarRect.height - frame.y);

      yAxisZoombarRect.x = value.x + (yAxisZoombarRect.x - frame.x);
      yAxisZoombarRect.y = value.y + (Screen.height - yAxisZoombarRect.y - yAxisZoombarRect.height - frame.y);
      xAxisZoombarRect.x = value.x + (xAxisZoombarRect.x - frame.x);
      xAxisZoombarRect.y = value.y + (Screen.height - xAxisZoombarRect.y - xAxisZoombarRect.height - frame.y);

      base.FrameOrigin = value;
    }
  }

  public bool HasYAxisControls
  {
    get
    {
      return hasYAxisControls;
    }
    set
    {
      if (hasYAxisControls == value)
      {
        return;
      }

      hasYAxisControls = value;

      // Losing the vertical controls in a non-Auto mode queues a recenter, so the view snaps to
      // the latest sample once it can no longer be scrolled by hand.
      if (!hasYAxisControls && YAxisRangeMode != AxisRangeMode.Auto)
      {
        guiFlags |= GUIFlags.ScrollGraphVertToTheCurrentCenter;
      }
    }
  }

  public bool HasXAxisControls
  {
    get
    {
      return hasXAxisControls;
    }
    set
    {
      if (hasXAxisControls == value)
      {
        return;
      }

      hasXAxisControls = value;
    }
  }

  public bool ControllXAxisExternally
  {
    get
    {
      return controllXAxisExternally;
    }
    set
    {
      if (controllXAxisExternally == value)
      {
        return;
      }

      controllXAxisExternally = value;

      // Turning external control on stops X auto-scroll. CheckAutoScrollingXAxisAllowed and
      // OnPlaybackPositionChange return early while it is on, so it stays off.
      if (controllXAxisExternally)
      {
        autoScrollingXAxis = false;
      }
    }
  }

  public bool XAxisZoomControlIsRanged
  {
    get
    {
      return xAxisZoomControlIsRanged;
    }
    set
    {
      // Ranged mode uses a 0..1 slider, and the pixel width moves linearly between the minimum and
      // maximum pixel extents. Otherwise two +/- buttons are drawn, and width = min / (1 - zoom).
      xAxisZoomControlIsRanged = value;
    }
  }

  public float? XAxisMinRange
  {
    get
    {
      return xAxisMinRange;
    }
    set
    {
      // Returns without a change when both values are null, or both are set and approximately
      // equal. A new value takes effect the next time XAxisExtent or XAxisMinGraphPixelExtent is
      // processed.
      if (value.HasValue == xAxisMinRange.HasValue)
      {
        if (!value.HasValue || Mathf.Approximately(value.Value, xAxisMinRange.Value))
        {
          return;
        }
      }

      xAxisMinRange = value;
    }
  }

  public float XAxisMaxIncreaseAmount
  {
    get
    {
      return xAxisMaxIncreaseAmount;
    }
    set
    {
      // Negative values become 0. AddPointToXAxisDataRange uses this as headroom past the newest
      // data, and AutoScrollXAxisIfAllowed uses it to pick the scroll offset.
      xAxisMaxIncreaseAmount = Mathf.Max(value, 0.0f);
    }
  }
  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Setup

  public void SetProperties(GraphConfig theConfig, string propMeasurementID, string propLabel, float propMinY, float propMaxY, float propIntervalY, bool theCenterYAxis)
  {
    // AxisMin is assigned before AxisMax, so the data extent takes x and y from the new minimum
    // before AxisMax sets the width and height. The X axis covers 0 to 180.
    MeasurementOfInterest = propMeasurementID;
    AxisMin = new Vector2(0.0f, propMinY);
    AxisMax = new Vector2(180.0f, propMaxY);
    LabelText = propLabel;
    DrawBorder = true;
    AxisLabelPrecision = new Vector2(2.0f, 2.0f);
    ShowYAxisLabelsOnTheRight = true;
    YAxisRangeMode = AxisRangeMode.Fixed;
    CommentsMinimalInterval = 1.0f;
    CommentsMinimalIntervalIsAbsolute = false;

    // Both borders start at the axis minimum, so the band has zero size until a caller moves them.
    YAxisSelectionFirstBorder = AxisMin.y;
    YAxisSelectionSecondBorder = AxisMin.y;
    YAxisSelectionBorderLineWidth = 3;

    // The border colour is opaque, the first fill colour has alpha 0.1 and the second 0.6. The
    // fill quad blends between the two fill colours.
    Color selectionColor = new Color(0.153f, 0.694f, 0.867f, 1.0f);
    YAxisSelectionBorderColor = selectionColor;
    selectionColor.a = 0.1f;
    YAxisSelectionFirstColor = selectionColor;
    selectionColor.a = 0.6f;
    YAxisSelectionSecondColor = selectionColor;

    Color titleColor = Color.white;
    titleColor.a = 0.5f;
    YAxisSelectionFirstBorderTitle = "Low " + propLabel;
    YAxisSelectionSecondBorderTitle = "High " + propLabel;
    YAxisSelectionBorderTitleTextColor = titleColor;

    HasToggleAutoRangeButton = false;
    // The mode was set to Fixed above, so this assignment always counts as a change. That
    // guarantees the switch-to-Auto branch runs (pixel scroll pinned, flag raised) even if the
    // graph was already in Auto.
    YAxisRangeMode = AxisRangeMode.Auto;

    YAxisSelectionBorderTitleFontSize = 14;
    BaseLineTitleFontSize = 14;

    inactiveControlBkColor = new Color(1.0f, 1.0f, 1.0f, 0.25f);
  }

  protected override void OnGraphDisable()
  {
    // The texture is destroyed on disable. OnGraphEnable queues a base line layout, which
    // recreates it.
    base.OnGraphDisable();

    if (baseLineTexture != null)
    {
      UnityEngine.Object.Destroy(baseLineTexture);
      baseLineTexture = null;
    }
  }

  protected override void OnGraphEnable()
  {
    base.OnGraphEnable();

    layoutFlags |= LayoutFlags.BaseLine;
  }

  protected override void OnAwake()
  {
    base.OnAwake();

    // Seeds the precision flags so the minimum label intervals are computed on the first flag
    // pass. The data extent is then seeded from the base axis frame.
    SetUpdateFlag(UpdateFlags.XAxisLabelPrecision | UpdateFlags.YAxisLabelPrecision);

    InitializeStyles();

    Vector2 axisMinFrame = base.AxisMin;
    Vector2 axisMaxFrame = base.AxisMax;
    virtualGraphExtent.x = axisMinFrame.x;
    virtualGraphExtent.y = axisMinFrame.y;
    virtualGraphExtent.width = axisMaxFrame.x - axisMinFrame.x;
    virtualGraphExtent.height = axisMaxFrame.y - axisMinFrame.y;
    SetUpdateFlag(UpdateFlags.XAxisExtent | UpdateFlags.YAxisExtent);
  }

  protected override void OnStart()
  {
    // For playback, ranges are built once at start from the registry and the timestamps. DoAddLine
    // rebuilds them for lines added later.
    if (PlaybackDataProvider != null)
    {
      RebuildDataRanges();
    }
  }

  public override bool Run(float xAxisOffset = 0.0f)
  {
    if (!base.Run(xAxisOffset))
    {
      return false;
    }

    // A live recording with recentring enabled starts in Auto range. The flag remembers this, so
    // ScrollGraphToCenterAfterCalibration switches back to Fixed after more than 20 samples, and
    // Stop restores Fixed.
    if (recording && yScrollGraphToCenterAfterCalibration && PlaybackDataProvider == null && YAxisRangeMode == AxisRangeMode.Fixed)
    {
      YAxisRangeMode = AxisRangeMode.Auto;
      yAutoRangeTurnedOnOnceOnStart = true;
    }

    return true;
  }

  protected override CustomGraphLine DoAddLine(string measurementId, string noDataMessage, GraphLine.ConfigSettings config = default(GraphLine.ConfigSettings))
  {
    CustomGraphLine graphLine = base.DoAddLine(measurementId, noDataMessage, config);

    // BehaviourStarted is checked because OnStart already rebuilds the ranges for lines added
    // before start.
    if (graphLine != null && BehaviourStarted && PlaybackDataProvider != null)
    {
      RebuildDataRanges();
    }

    return graphLine;
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region OnGUIEvent Handlers

#pragma warning disable 0618
  protected override void OnLineGraphPrePostRender()
  {
    base.OnLineGraphPrePostRender();

    if (!visible)
    {
      return;
    }

    // GL.LoadPixelMatrix sets a screen-pixel projection. The border and band rects are used as
    // they are, in the form LayoutYAxisSelection stored them.
    GL.PushMatrix();
    GL.LoadPixelMatrix();

    // A border taller than 1 pixel is drawn as a quad. A height between 0 and 1 is drawn as a
    // single line. Zero height, from hiding or clipping, draws nothing.
    if (yAxisSelectionFirstBorderRect.height > 1)
    {
      GL.Begin(GL.QUADS);

      // When the GUI is disabled, the colour is multiplied by the disabled tint.
      GL.Color(guiEnabled ? yAxisSelectionBorderColor : disabledGUITintColor * yAxisSelectionBorderColor);
      GL.Vertex3(yAxisSelectionFirstBorderRect.x, yAxisSelectionFirstBorderRect.y + yAxisSelectionFirstBorderRect.height, 0.0f);
      GL.Vertex3(yAxisSelectionFirstBorderRect.x + yAxisSelectionFirstBorderRect.width, yAxisSelectionFirstBorderRect.y + yAxisSelectionFirstBorderRect.height, 0.0f);
      GL.Vertex3(yAxisSelectionFirstBorderRect.x + yAxisSelectionFirstBorderRect.width, yAxisSelectionFirstBorderRect.y, 0.0f);
      GL.Vertex3(yAxisSelectionFirstBorderRect.x, yAxisSelectionFirstBorderRect.y, 0.0f);

      GL.End();
    }
    else if (yAxisSelectionFirstBorderRect.height > 0)
    {
      GL.Begin(GL.LINES);
      GL.Color(guiEnabled ? yAxisSelectionBorderColor : disabledGUITintColor * yAxisSelectionBorderColor);
      GL.Vertex3(yAxisSelectionFirstBorderRect.x, yAxisSelectionFirstBorderRect.y, 0.0f);
      GL.Vertex3(yAxisSelectionFirstBorderRect.x + yAxisSelectionFirstBorderRect.width, yAxisSelectionFirstBorderRect.y, 0.0f);
      GL.End();
    }

    if (yAxisSelectionSecondBorderRect.height > 1)
    {
      GL.Begin(GL.QUADS);

      GL.Color(guiEnabled ? yAxisSelectionBorderColor : disabledGUITintColor * yAxisSelectionBorderColor);
      GL.Vertex3(yAxisSelectionSecondBorderRect.x, yAxisSelectionSecondBorderRect.y + yAxisSelectionSecondBorderRect.height, 0.0f);
      GL.Vertex3(yAxisSelectionSecondBorderRect.x + yAxisSelectionSecondBorderRect.width, yAxisSelectionSecondBorderRect.y + yAxisSelectionSecondBorderRect.height, 0.0f);
      GL.Vertex3(yAxisSelectionSecondBorderRect.x + yAxisSelectionSecondBorderRect.width, yAxisSelectionSecondBorderRect.y, 0.0f);
      GL.Vertex3(yAxisSelectionSecondBorderRect.x, yAxisSelectionSecondBorderRect.y, 0.0f);

      GL.End();
    }
    else if (yAxisSelectionSecondBorderRect.height > 0)
    {
      GL.Begin(GL.LINES);
      GL.Color(guiEnabled ? yAxisSelectionBorderColor : disabledGUITintColor * yAxisSelectionBorderColor);
      GL.Vertex3(yAxisSelectionSecondBorderRect.x, yAxisSelectionSecondBorderRect.y, 0.0f);
      GL.Vertex3(yAxisSelectionSecondBorderRect.x + yAxisSelectionSecondBorderRect.width, yAxisSelectionSecondBorderRect.y, 0.0f);
      GL.End();
    }

    if (yAxisSelectionRect.height > 0)
    {
      GL.Begin(GL.QUADS);

      // The two vertices at y + height take the first actual colour and the two at y take the
      // second, which gives a vertical gradient. LayoutYAxisSelection adjusts both colours when
      // the band is clipped.
      GL.Color(guiEnabled ? yAxisSelectionActualFirstColor : disabledGUITintColor * yAxisSelectionActualFirstColor);
      GL.Vertex3(yAxisSelectionRect.x, yAxisSelectionRect.y + yAxisSelectionRect.height, 0.0f);
      GL.Vertex3(yAxisSelectionRect.x + yAxisSelectionRect.width, yAxisSelectionRect.y + yAxisSelectionRect.height, 0.0f);

      GL.Color(guiEnabled ? yAxisSelectionActualSecondColor : disabledGUITintColor * yAxisSelectionActualSecondColor);
      GL.Vertex3(yAxisSelectionRect.x + yAxisSelectionRect.width, yAxisSelectionRect.y, 0.0f);
      GL.Vertex3(yAxisSelectionRect.x, yAxisSelectionRect.y, 0.0f);

      GL.End();
    }

    GL.PopMatrix();
  }
#pragma warning restore 0618

  protected MouseEventHandlerStateEnum MouseEventHandlerState
  {
    get
    {
      return mouseEventHandlerState;
    }
    set
    {
      mouseEventHandlerState = value;
    }
  }

  /// <summary>
  /// The selection rects are hit-tested with the raw position. The scrollbar and zoom bar rects are
  /// tested with y flipped through Screen.height. Returns true when the input is taken by this
  /// graph.
  /// </summary>
  protected override bool HandleMouseInput(Vector2 mousePosition, bool mouseButtonDown)
  {
    Vector2 scaledMousePos = mousePosition;
    scaledMousePos.y = (((float)Screen.height) - mousePosition.y);
    bool handled = true;

    // Controls win: over any X control, or over a Y control while they are shown in a non-Auto
    // mode, the selection is not hit-tested at all.
    bool handleControlsFirst = xAxisScrollbarRect.Contains(scaledMousePos) || xAxisZoombarRect.Contains(scaledMousePos)
      || (hasYAxisControls && YAxisRangeMode != AxisRangeMode.Auto && (yAxisScrollbarRect.Contains(scaledMousePos) || yAxisZoombarRect.Contains(scaledMousePos)));

    if (!handleControlsFirst
        && allowYAxisSelectionAdjusting
        && guiEnabled)
    {
      // A hit is either the pointer inside the border, or the release of an ongoing drag anywhere.
      // That way a release outside the border still ends the drag in the hover state.
      if (yAxisSelectionFirstBorderRect.Contains(mousePosition)
          || ((MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder) && !mouseButtonDown))
      {
        // From None or another hover state, the button decides between dragging and hovering. The
        // following branches turn a hover into a drag on press and a drag back into a hover on
        // release.
        if (MouseEventHandlerState == MouseEventHandlerStateEnum.None
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelection
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalZoombar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalZoombar)
        {
          MouseEventHandlerState = mouseButtonDown
            ? MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder
            : MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder;
          // The shared cursor switches to the north-south tracking type while a border is under
          // the pointer.
          TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.TrackNorthSouth;
        }
        else if (mouseButtonDown && MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder)
        {
          MouseEventHandlerState = MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder;
        }
        else if (!mouseButtonDown && MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder)
        {
          MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder;
        }

        // Here handled = false means the selection took the event. It skips the later hit tests
        // (priority is first border, then second border, then band) and the reset below.
        handled = false;
      }

      if (handled)
      {
        if (yAxisSelectionSecondBorderRect.Contains(mousePosition)
            || ((MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder) && !mouseButtonDown))
        {
          if (MouseEventHandlerState == MouseEventHandlerStateEnum.None
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelection
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalZoombar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalZoombar)
          {
            MouseEventHandlerState = mouseButtonDown
              ? MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder
              : MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder;
            TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.TrackNorthSouth;
          }
          else if (mouseButtonDown && MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder;
          }
          else if (!mouseButtonDown && MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder;
          }

          handled = false;
        }
      }

      if (handled)
      {
        if (yAxisSelectionRect.Contains(mousePosition)
            || ((MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelection) && !mouseButtonDown))
        {
          if (MouseEventHandlerState == MouseEventHandlerStateEnum.None
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalZoombar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalZoombar)
          {
            MouseEventHandlerState = mouseButtonDown
              ? MouseEventHandlerStateEnum.DraggingYAxisSelection
              : MouseEventHandlerStateEnum.HoveringYAxisSelection;
            TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.Hand;
          }
          else if (mouseButtonDown && MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelection)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.DraggingYAxisSelection;
          }
          else if (!mouseButtonDown && MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelection)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringYAxisSelection;
          }

          handled = false;
        }
      }
    }

    // Resets to None when nothing was hit, unless the button is held during an active drag, scroll
    // or zoom. So dragging a border past its rect keeps the drag, while moving off a hovered
    // border with no button pressed clears it.
    if (handled
        && (!(allowYAxisSelectionAdjusting && guiEnabled && mouseButtonDown)
            || (MouseEventHandlerState != MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder
                && MouseEventHandlerState != MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder
                && MouseEventHandlerState != MouseEventHandlerStateEnum.DraggingYAxisSelection
                && MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis
                && MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingYAxis
                && MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingXAxis
                && MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingYAxis)))
    {
      if (MouseEventHandlerState != MouseEventHandlerStateEnum.None)
      {
        MouseEventHandlerState = MouseEventHandlerStateEnum.None;
        TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.Default;
      }
    }

    if (!Mathf.Approximately(mousePosition.x, lastMousePosition.x)
        || !Mathf.Approximately(mousePosition.y, lastMousePosition.y))
    {
      // Only real pointer movement moves a border, so repeated events at the same position do
      // nothing.
      if(MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder)
      {
        float diffY = mousePosition.y - lastMousePosition.y;

        if (YAxisFlipped) diffY = -diffY;

        // The pixel delta is converted to data units as delta / pixel height * data height. For a
        // 400 px height showing 100 units, an 8 px move shifts the border by 2.
        float fakeYDiff = diffY / virtualGraphPixelExtent.height * virtualGraphExtent.height;

        YAxisSelectionFirstBorder = YAxisSelectionFirstBorder + fakeYDiff;

        if (eventCallback != null)
        {
          eventCallback(this, GraphEventType.YAxisSelectionFirstBorderMove);
        }
      }
      else if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder)
      {
        float diffY = mousePosition.y - lastMousePosition.y;

        if (YAxisFlipped) diffY = -diffY;

        float fakeYDiff = diffY / virtualGraphPixelExtent.height * virtualGraphExtent.height;

        YAxisSelectionSecondBorder = YAxisSelectionSecondBorder + fakeYDiff;

        if (eventCallback != null)
        {
          eventCallback(this, GraphEventType.YAxisSelectionSecondBorderMove);
        }
      }
      else if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelection)
      {
        float diffY = mousePosition.y - lastMousePosition.y;

        if (YAxisFlipped) diffY = -diffY;

        float fakeYDiff = diffY / virtualGraphPixelExtent.height * virtualGraphExtent.height;

        // Dragging the band moves both borders by the same delta and fires both border events.
        YAxisSelectionFirstBorder = YAxisSelectionFirstBorder + fakeYDiff;
        YAxisSelectionSecondBorder = YAxisSelectionSecondBorder + fakeYDiff;

        if (eventCallback != null)
        {
          eventCallback(this, GraphEventType.YAxisSelectionFirstBorderMove);
          eventCallback(this, GraphEventType.YAxisSelectionSecondBorderMove);
        }
      }

      // Updated only on movement, so the next delta is measured from the last position that moved
      // something.
      lastMousePosition = mousePosition;
    }

    return (handleControlsFirst || (MouseEventHandlerState != MouseEventHandlerStateEnum.None));
  }

#pragma warning disable 0618
  /// <summary>
  /// An invisible RepeatButton covering the graph reports whether the button is held. The event
  /// type is restored afterwards, because a GUI control can consume the event and change its type.
  /// </summary>
  protected bool GUICheckMouseButtonDown()
  {
    bool mouseButtonDown = false;

    // Lazily built copy of the skin button with every background removed, so the button draws
    // nothing.
    if (fakeButtonStyle == null)
    {
      fakeButtonStyle = new GUIStyle(GUI.skin.button);
      fakeButtonStyle.normal.background = null;
      fakeButtonStyle.hover.background = null;
      fakeButtonStyle.active.background = null;
    }

    var previousEventType = Event.current.type;
    if (GUI.RepeatButton(lineGraphGUIRect, "", fakeButtonStyle))
    {
      mouseButtonDown = true;
    }
    Event.current.type = previousEventType;

    return mouseButtonDown;
  }
#pragma warning restore 0618

  protected override void OnLineGraphUpdate()
  {
    // The calibration and status check runs before the base update, and only for live graphs. X
    // auto-scroll runs in both modes, Y auto-scroll only live.
    if (visible && PlaybackDataProvider == null)
    { 
      ScrollGraphToCenterAfterCalibration();
    }

    base.OnLineGraphUpdate();

    AutoScrollXAxisIfAllowed();

    if (PlaybackDataProvider == null)
    {
      AutoScrollYAxisIfAllowed();
    }
  }

#pragma warning disable 0618
  protected override void OnLineGraphGUI()
  {
    // Skin metrics are read here, inside the GUI pass, and cached for LayoutControls and
    // CommentVerticalMargin.
    horizontalScrollBarFixedHeight = GUI.skin.horizontalScrollbar.fixedHeight;
    horizontalSliderFixedHeight = GUI.skin.horizontalSlider.fixedHeight;
    verticalScrollBarFixedWidth = GUI.skin.verticalScrollbar.fixedWidth;
    verticalSliderFixedWidth = GUI.skin.verticalSlider.fixedWidth;
    standardButtonStyle = GUI.skin.button;

    base.OnLineGraphGUI();

    // The order matters. Layout can queue and process update flags (LayoutGraphExtent). Update
    // flags can queue layout flags, which wait for the next GUI pass. GUI flags run last and use
    // the final extents.
    if (layoutFlags != LayoutFlags.None)
    {
      ProcessLayoutFlags();
    }

    if (updateFlags != UpdateFlags.None)
    {
      ProcessUpdateFlags();
    }

    if (guiFlags != GUIFlags.None)
    {
      ProcessGUIFlags();
    }

    if (!visible)
    {
      return;
    }
    var mousePosition = Event.current.mousePosition;

    // While the selection is being dragged, every mouse event is consumed so that other GUI
    // controls do not react to it.
    if (Event.current.isMouse
        && ((MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder)
            || (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder)
            || (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelection)))
    {
      Event.current.Use();
    }
    else if (guiEnabled)
    {
      bool hasScrollbarBeenHandled = false;
      bool discernMouseDown = false;
      bool mouseButtonUp = false;

      // Only the left button counts. Down or drag means pressed, up means released.
      if (Event.current.isMouse && Event.current.button == 0)
      {
        if (Event.current.type == EventType.MouseDown
            || Event.current.type == EventType.MouseDrag)
        {
          discernMouseDown = true;
        }
        else if (Event.current.type == EventType.MouseUp)
        {
          mouseButtonUp = true;
        }
      }

      // The same hover, press and release state machine as in HandleMouseInput. Controls are
      // checked in a fixed order (X scrollbar, X zoom bar, Y scrollbar, Y zoom bar), and
      // hasScrollbarBeenHandled lets at most one of them act per event.
      if (hasXAxisControls)
      {
        if(xAxisScrollbarRect.Contains(mousePosition))
        {
          if (MouseEventHandlerState == MouseEventHandlerStateEnum.None
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelection
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalZoombar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalZoombar)
          {
            MouseEventHandlerState = discernMouseDown
              ? MouseEventHandlerStateEnum.ScrollingXAxis
              : MouseEventHandlerStateEnum.HoveringHorizontalScrollbar;
          }
          else if (discernMouseDown && MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalScrollbar)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.ScrollingXAxis;
          }
          else if (mouseButtonUp && MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingXAxis)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringHorizontalScrollbar;
          }

          hasScrollbarBeenHandled = true;
        }
        if (!hasScrollbarBeenHandled && xAxisZoombarRect.Contains(mousePosition))
        {
          if (MouseEventHandlerState == MouseEventHandlerStateEnum.None
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelection
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalZoombar)
          {
            MouseEventHandlerState = discernMouseDown
              ? MouseEventHandlerStateEnum.ZoomingXAxis
              : MouseEventHandlerStateEnum.HoveringHorizontalZoombar;
          }
          else if (discernMouseDown && MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalZoombar)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.ZoomingXAxis;
          }
          else if (mouseButtonUp && MouseEventHandlerState == MouseEventHandlerStateEnum.ZoomingXAxis)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringHorizontalZoombar;
          }

          hasScrollbarBeenHandled = true;
        }
      }
      if (hasYAxisControls && YAxisRangeMode != AxisRangeMode.Auto)
      {
        if (!hasScrollbarBeenHandled && yAxisScrollbarRect.Contains(mousePosition))
        {
          if (MouseEventHandlerState == MouseEventHandlerStateEnum.None
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelection
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalZoombar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalZoombar)
          {
            MouseEventHandlerState = discernMouseDown
              ? MouseEventHandlerStateEnum.ScrollingYAxis
              : MouseEventHandlerStateEnum.HoveringVerticalScrollbar;
          }
          else if (discernMouseDown && MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalScrollbar)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.ScrollingYAxis;
          }
          else if (mouseButtonUp && MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingYAxis)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringVerticalScrollbar;
          }

          hasScrollbarBeenHandled = true;
        }
        if (!hasScrollbarBeenHandled && yAxisZoombarRect.Contains(mousePosition))
        {
          if (MouseEventHandlerState == MouseEventHandlerStateEnum.None
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionFirstBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelectionSecondBorder
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringYAxisSelection
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalZoombar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
            || MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalScrollbar)
          {
            MouseEventHandlerState = discernMouseDown
              ? MouseEventHandlerStateEnum.ZoomingYAxis
              : MouseEventHandlerStateEnum.HoveringVerticalZoombar;
          }
          else if (discernMouseDown && MouseEventHandlerState == MouseEventHandlerStateEnum.HoveringVerticalZoombar)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.ZoomingYAxis;
          }
          else if (mouseButtonUp && MouseEventHandlerState == MouseEventHandlerStateEnum.ZoomingYAxis)
          {
            MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringVerticalZoombar;
          }

          hasScrollbarBeenHandled = true;
        }
      }
    }

    // Titles and the base line are drawn inside this group, which is why their layouts subtract
    // lineGraphGUIRect.y.
    GUI.BeginGroup(lineGraphGUIRect);

    // Titles that are empty or whose rect was clipped to zero height are skipped.
    if ((yAxisSelectionFirstBorderTitle != string.Empty) && (yAxisSelectionFirstBorderTitleRect.height > 0.0f))
    {
      yAxisSelectionBorderTitleStyle.alignment = yAxisSelectionFirstBorderTitleAlignment;
      GUI.Label(yAxisSelectionFirstBorderTitleRect, yAxisSelectionFirstBorderTitle, yAxisSelectionBorderTitleStyle.Internal);
    }
    if ((yAxisSelectionSecondBorderTitle != string.Empty) && (yAxisSelectionSecondBorderTitleRect.height > 0.0f))
    {
      yAxisSelectionBorderTitleStyle.alignment = yAxisSelectionSecondBorderTitleAlignment;
      GUI.Label(yAxisSelectionSecondBorderTitleRect, yAxisSelectionSecondBorderTitle, yAxisSelectionBorderTitleStyle.Internal);
    }

    if (baseLineRect.height > 0.0f)
    {
      GUI.DrawTexture(baseLineRect, baseLineTexture, ScaleMode.ScaleToFit);
    }
    if ((baseLineTitle != string.Empty) && (baseLineTitleRect.height > 0.0f))
    {
      GUI.Label(baseLineTitleRect, baseLineTitle, baseLineTitleStyle.Internal);
    }

    GUI.EndGroup();

    // p starts at the current pixel scroll. The scrollbars and the wheel overwrite its parts, and
    // ScrollPixelGraph applies whatever changed.
    Vector2 p = pixelScrollPos;
    float w = lineGraphRect.width;
    float h = lineGraphRect.height;
    float maxX = virtualGraphPixelExtent.x + virtualGraphPixelExtent.width;
    float maxY = virtualGraphPixelExtent.y + virtualGraphPixelExtent.height;

    var prevBackgroundColor = GUI.backgroundColor;

    if (hasXAxisControls)
    {
      // When the pixel width is within 1 px of the visible width, the range and the thumb size
      // both collapse to zero, so the bar has nothing to scroll.
      if (Mathf.Abs(virtualGraphPixelExtent.width - w) < 1.0f)
      {
        maxX = virtualGraphPixelExtent.x;
        w = 0.0f;
      }

      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
          && MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis)
      {
        GUI.backgroundColor = inactiveControlBkColor;
      }

      // The thumb size is the visible width in pixels, so the returned value is the pixel at the
      // left edge of the view.
      p.x = GUI.HorizontalScrollbar(xAxisScrollbarRect, pixelScrollPos.x, w, virtualGraphPixelExtent.x, maxX);

      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalScrollbar
            && MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis)
      {
        GUI.backgroundColor = prevBackgroundColor;
      }
    }
    if (hasYAxisControls && YAxisRangeMode != AxisRangeMode.Auto)
    {
      if (Mathf.Abs(virtualGraphPixelExtent.height - h) < 1.0f)
      {
        maxY = virtualGraphPixelExtent.y;
        h = 0.0f;
      }

      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringVerticalScrollbar
          && MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingYAxis)
      {
        GUI.backgroundColor = inactiveControlBkColor;
      }

      // The top value is maxY and the bottom value is virtualGraphPixelExtent.y, so moving the
      // thumb up increases pixelScrollPos.y.
      p.y = GUI.VerticalScrollbar(yAxisScrollbarRect, pixelScrollPos.y, h, maxY, virtualGraphPixelExtent.y);

      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringVerticalScrollbar
            && MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingYAxis)
      {
        GUI.backgroundColor = prevBackgroundColor;
      }

      if (Event.current.type == EventType.ScrollWheel)
      {
        // Wheel delta is subtracted from the vertical pixel scroll and applied together with the
        // scrollbar result.
        p.y -= Event.current.delta.y;
      }
    }
    ScrollPixelGraph(p);

    if (hasXAxisControls)
    {
      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalZoombar
          && MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingXAxis)
      {
        GUI.backgroundColor = inactiveControlBkColor;
      }

      float newXAxisZoomLevel = xAxisZoomLevel;

      if (xAxisZoomControlIsRanged)
      {
        newXAxisZoomLevel = GUI.HorizontalSlider(xAxisZoombarRect, xAxisZoomLevel, 0.0f, 1.0f);
      }
      else
      {
        Rect zoomBtnPosition = xAxisZoombarRect;
        zoomBtnPosition.width /= 2;
        bool prevGUIEnabled = GUI.enabled;
        var axisParams = XAxisParameters;
        // labelStep is 10^-precision, so precision 2 gives 0.01. Zooming in is disabled once the
        // label interval drops below 0.02. With a minimum X range set, it is disabled when the
        // pixel width is within 1 px of the maximum.
        var labelStep = Mathf.Pow(10, -axisParams.LabelPrecision);

        // 2 * labelStep: a minimal virtual extent width of currently supported maximum graph pixel extent
        if ((!xAxisMinRange.HasValue && axisParams.LabelInterval < labelStep * 2) ||
            (xAxisMinRange.HasValue && Mathf.Abs(virtualGraphPixelExtent.width - maxGraphPixelExtent.x) < 1.0f))
        {
          GUI.enabled = false;
        }

        if (GUI.Button(zoomBtnPosition, "+"))
        {
          // "+" halves the distance to 1: 0 → 0.5 → 0.75. Because width = min / (1 - zoom), each
          // press doubles the pixel width.
          newXAxisZoomLevel = 1.0f - ((1.0f - newXAxisZoomLevel) / 2);
        }
        GUI.enabled = prevGUIEnabled;
        zoomBtnPosition.x += zoomBtnPosition.width;
        // "-" is disabled at zoom 0, where the graph cannot be widened further out.
        if (Mathf.Approximately(newXAxisZoomLevel, 0.0f))
        {
          GUI.enabled = false;
        }
        if (GUI.Button(zoomBtnPosition, "-"))
        {
          // "-" doubles the distance to 1, floored at 0: 0.75 → 0.5 → 0.
          newXAxisZoomLevel = Mathf.Max(1.0f - ((1.0f - newXAxisZoomLevel) * 2), 0.0f);
        }
        GUI.enabled = prevGUIEnabled;
      }

      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalZoombar
          && MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingXAxis)
      {
        GUI.backgroundColor = prevBackgroundColor;
      }

      // A change fires XAxisZooming. Unless the X axis is controlled externally, and only when
      // live or recording, the view recenters: scroll = current X minus half the view width.
      if (!Mathf.Approximately(newXAxisZoomLevel, xAxisZoomLevel))
      {
        XAxisZoomLevel = newXAxisZoomLevel;

        if (eventCallback != null)
        {
          eventCallback(this, GraphEventType.XAxisZooming);
        }

        if (!controllXAxisExternally)
        {
          if (PlaybackDataProvider == null || recording)
          {
            ScrollGraphHorzToTheCurrent((AxisMax.x - AxisMin.x) / 2);
          }
        }
      }
    }
    if (hasYAxisControls && YAxisRangeMode != AxisRangeMode.Auto)
    {
      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringVerticalZoombar
          && MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingYAxis)
      {
        GUI.backgroundColor = inactiveControlBkColor;
      }

      float newYAxisZoomLevel = yAxisZoomLevel;

      if (yAxisZoomControlIsRanged)
      {
        // Top value is yAxisZoomMaxLevel and bottom is 0, so dragging the slider up zooms in.
        newYAxisZoomLevel = GUI.VerticalSlider(yAxisZoombarRect, yAxisZoomLevel, yAxisZoomMaxLevel, 0.0f);
      }
      else
      {
        Rect zoomBtnPosition = yAxisZoombarRect;
        zoomBtnPosition.height /= 2;
        bool prevGUIEnabled = GUI.enabled;

        var axisParams = YAxisParameters;
        var labelStep = Mathf.Pow(10, - axisParams.LabelPrecision);

        if (axisParams.LabelInterval < labelStep * 2)
        {
          GUI.enabled = false;
        }

        if (GUI.Button(zoomBtnPosition, "+"))
        {
          newYAxisZoomLevel = 1.0f - ((1.0f - newYAxisZoomLevel) / 2);
        }
        GUI.enabled = prevGUIEnabled;
        zoomBtnPosition.y += zoomBtnPosition.height;
        if (Mathf.Approximately(newYAxisZoomLevel, 0.0f))
        {
          GUI.enabled = false;
        }
        if (GUI.Button(zoomBtnPosition, "-"))
        {
          newYAxisZoomLevel = Mathf.Max(1.0f - ((1.0f - newYAxisZoomLevel) * 2), 0.0f);
        }
        GUI.enabled = prevGUIEnabled;
      }

      if (MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringVerticalZoombar
                && MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingYAxis)
      {
        GUI.backgroundColor = prevBackgroundColor;
      }

      if (!Mathf.Approximately(newYAxisZoomLevel, yAxisZoomLevel))
      {
        // The recentring call puts the latest sample in the middle of the view. This block only
        // runs outside Auto, where the setter is not a no-op.
        YAxisZoomLevel = newYAxisZoomLevel;
        ScrollGraphVertToTheCurrent((AxisMax.y - AxisMin.y) / 2);
      }
    }
  }
#pragma warning restore 0618

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region ScrollGraph and PixelScrollGraph Methods

  public override void Layout(Rect rect)
  {
    // Every base layout reruns every layout step on the next GUI pass.
    base.Layout(rect);

    layoutFlags |= LayoutFlags.All;
  }

  // Updates the minimum graph pixel extent from the current line graph rect.
  protected bool LayoutGraphExtent()
  {
    // update the min graph pixel extent to be the most recent line graph rect
    minGraphPixelExtent.x = lineGraphRect.width;
    // At zoom 0 the pixel extent equals the visible graph size. Update flags are processed right
    // away, so later layout steps in the same ProcessLayoutFlags call see the new pixel extents.
    // This method always returns true, so the flag is cleared.
    minGraphPixelExtent.y = lineGraphRect.height;

    SetUpdateFlag(UpdateFlags.XAxisMinGraphPixelExtent | UpdateFlags.YAxisMinGraphPixelExtent);
    ProcessUpdateFlags();

    return true;
  }

  // Scrolls the graph to the given pixel scroll position.
  protected void ScrollPixelGraph(Vector2 scrollingPos)
  {
    // Pixel-space counterpart of ScrollGraph. An X change fires XAxisPixelScrolling. A Y change
    // re-lays out the pixel-positioned selection and base line.
    if (!Mathf.Approximately(scrollingPos.x, pixelScrollPos.x))
    {
      pixelScrollPos.x = scrollingPos.x;

      if (eventCallback != null)
      {
        eventCallback(this, GraphEventType.XAxisPixelScrolling);
      }

      SetUpdateFlag(UpdateFlags.XAxisPixelScrollPos);
    }

    if (!Mathf.Approximately(scrollingPos.y, pixelScrollPos.y))
    {
      pixelScrollPos.y = scrollingPos.y;

      SetUpdateFlag(UpdateFlags.YAxisPixelScrollPos);
      layoutFlags |= LayoutFlags.YAxisSelection | LayoutFlags.BaseLine;
    }
  }

  // Method to update the scrolling position for the graph area on the horizontal
  // axis to be what is the new X position.

  protected void ScrollGraphHorzToTheCurrent(float offset = 0.0f)
  {
    // With playback, the current X is CurrentTime; live, it is lastAutoAddTime. Without either,
    // nothing scrolls, and nothing scrolls while the user drags the X scrollbar.
    float? currentGraphX = (PlaybackDataProvider != null) ? CurrentTime : lastAutoAddTime;
    if (!currentGraphX.HasValue) return;

    if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingXAxis) return;

    Vector2 newScrollingPos = scrollPos;

    newScrollingPos.x = currentGraphX.Value;
    newScrollingPos.x -= offset;

    ScrollGraph(newScrollingPos);
  }

  // Method to update the scrolling position for the graph area on the vertical
  // axis to be what is the new Y position.

  protected void ScrollGraphVertToTheCurrent(float offset = 0.0f)
  {
    // Skipped while the user scrolls Y or drags the selection, in Auto mode, and when the line of
    // interest is missing or has no samples.
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingYAxis) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelection) return;
    if (YAxisRangeMode == AxisRangeMode.Auto) return;
    if (graphLineIndexOfInterest >= graphLines.Count) return;
   
    CustomGraphLine graphLine = graphLines[graphLineIndexOfInterest];
    if (graphLine.GetDataSampleCount() < 1) return;

    Vector2 dataVal = graphLine.GetDataSampleOriginalValue(graphLine.GetDataSampleCount() - 1);

    // The scroll is set so the last sample sits offset units above the bottom. With a view 100
    // units high and a sample at 250, an offset of 50 gives scroll 200, so the view shows about
    // 200..300.
    Vector2 newScrollingPos = scrollPos;
    newScrollingPos.y = dataVal.y;
    newScrollingPos.y -= offset;

    ScrollGraph(newScrollingPos);
  }

  /// <summary>
  /// Data-unit scroll. Any change is processed through the update flags before returning, so
  /// AxisMin/AxisMax already reflect the new position.
  /// </summary>
  protected void ScrollGraph(Vector2 scrollingPos)
  {
    if (!Mathf.Approximately(scrollingPos.x, scrollPos.x))
    {
      scrollPos.x = scrollingPos.x;

      if (eventCallback != null)
      {
        eventCallback(this, GraphEventType.XAxisScrolling);
      }

      SetUpdateFlag(UpdateFlags.XAxisScrollPos);
    }

    if (!Mathf.Approximately(scrollingPos.y, scrollPos.y))
    {
      scrollPos.y = scrollingPos.y;

      SetUpdateFlag(UpdateFlags.YAxisScrollPos);
      layoutFlags |= LayoutFlags.YAxisSelection | LayoutFlags.BaseLine;
    }

    if (updateFlags != UpdateFlags.None)
    {
      ProcessUpdateFlags();
    }
  }

  /// <summary>
  /// These three entry points do nothing unless controllXAxisExternally is set.
  /// </summary>
  public void SetXAxisZoomLevelExternally(float newXAxisZoomLevel)
  {
    if (controllXAxisExternally)
    {
      XAxisZoomLevel = newXAxisZoomLevel;
    }
  }

  public void SetScrollXAxisExternally(float newXScrollPos)
  {
    if (controllXAxisExternally)
    {
      ScrollGraph(new Vector2(newXScrollPos, scrollPos.y));
    }
  }

  public void SetScrollPixelXAxisExternally(float newXPixelScrollPos)
  {
    if (controllXAxisExternally)
    {
      ScrollPixelGraph(new Vector2(newXPixelScrollPos, pixelScrollPos.y));
    }
  }

  #endregion

  //=============================================================================
  #region Auto Scrolling Methods

  private void CheckAutoScrollingXAxisAllowed()
  {
    // With playback, following is on when CurrentTime lies inside the visible window, and off when
    // there is no time or the user scrolls away. Live, following is on when there is no data yet
    // or all data is left of the view. Otherwise it is re-evaluated only during a user X scroll:
    // on if the newest data is in view.
    if (controllXAxisExternally) return;

    if (PlaybackDataProvider != null)
    {
      if (!CurrentTime.HasValue)
      {
        autoScrollingXAxis = false;
        return;
      }

      Vector2 axisMinFrame = AxisMin;
      Vector2 axisMaxFrame = AxisMax;

      if (CurrentTime.Value >= axisMinFrame.x && CurrentTime.Value <= axisMaxFrame.x)
      {
        autoScrollingXAxis = true;
        return;
      }

      if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingXAxis)
      {
        autoScrollingXAxis = false;
      }
    }
    else
    {
      Vector2 axisMinFrame = AxisMin;

      if (xAxisDataRange.IsEmpty || xAxisDataRange.Max < axisMinFrame.x)
      {
        autoScrollingXAxis = true;
        return;
      }

      if (MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis) return;

      Vector2 axisMaxFrame = AxisMax;
      autoScrollingXAxis = xAxisDataRange.Max >= axisMinFrame.x && xAxisDataRange.Max <= axisMaxFrame.x;
    }
  }

  private void AutoScrollXAxisIfAllowed()
  {
    // Nothing happens while following is off or the user is dragging the X scrollbar.
    if (!autoScrollingXAxis) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingXAxis) return;

    if (PlaybackDataProvider != null)
    {
      Vector2 axisMinFrame = AxisMin;
      Vector2 axisMaxFrame = AxisMax;

      if (CurrentTime.Value >= axisMinFrame.x && CurrentTime.Value <= axisMaxFrame.x) return;

      float viewportWidth = axisMaxFrame.x - axisMinFrame.x;

      // With a view of 100..130: time 145 scrolls to 145, giving a view of 145..175. Time 90
      // scrolls to 60, giving a view of 60..90.
      if (CurrentTime.Value < axisMinFrame.x)
      {
        Vector2 newScrollingPos = scrollPos;
        newScrollingPos.x = CurrentTime.Value - viewportWidth;
        ScrollGraph(newScrollingPos);
      }
      else if (CurrentTime.Value > axisMaxFrame.x)
      {
        Vector2 newScrollingPos = scrollPos;
        newScrollingPos.x = CurrentTime.Value;
        ScrollGraph(newScrollingPos);
      }
    }
    else
    {
      if (xAxisDataRange.IsEmpty) return;

      Vector2 axisMinFrame = AxisMin;
      Vector2 axisMaxFrame = AxisMax;

      if (xAxisDataRange.Max > axisMaxFrame.x)
      {
        // When the newest data passes the right edge, it is centered if the view is at least
        // xAxisMaxIncreaseAmount wide, otherwise placed at the left edge. With a width of 60,
        // headroom of 30 and data max 125, the scroll is 95 and the view 95..155.
        float offset = (axisMaxFrame.x - axisMinFrame.x >= xAxisMaxIncreaseAmount) ? (axisMaxFrame.x - axisMinFrame.x) / 2 : 0.0f;

        Vector2 newScrollingPos = scrollPos;
        newScrollingPos.x = xAxisDataRange.Max;
        newScrollingPos.x -= offset;
        ScrollGraph(newScrollingPos);
      }
    }
  }

  /// <summary>
  /// Recenters vertically only when the newest sample (less its line's X offset) is horizontally in
  /// view but outside the visible Y range.
  /// </summary>
  private void AutoScrollYAxisIfAllowed()
  {
    if (!autoScrollingYAxis) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingYAxis) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionFirstBorder) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelectionSecondBorder) return;
    if (MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingYAxisSelection) return;
    if (graphLineIndexOfInterest >= graphLines.Count) return;

    CustomGraphLine graphLine = graphLines[graphLineIndexOfInterest];
    if (!graphLine.Visible) return;
    if (graphLine.GetDataSampleCount() < 1) return;

    Vector2 dataVal = graphLine.GetDataSampleOriginalValue(graphLine.GetDataSampleCount() - 1);
    dataVal.x -= graphLine.XAxisOffset;

    Vector2 axisMinFrame = AxisMin;
    Vector2 axisMaxFrame = AxisMax;

    if (dataVal.x >= axisMinFrame.x && dataVal.x <= axisMaxFrame.x)
    {
      if (dataVal.y < axisMinFrame.y || dataVal.y > axisMaxFrame.y)
      {
        float offset = (axisMaxFrame.y - axisMinFrame.y) / 2;

        Vector2 newScrollingPos = scrollPos;
        newScrollingPos.y = dataVal.y;
        newScrollingPos.y -= offset;
        ScrollGraph(newScrollingPos);
      }
    }
  }

  /// <summary>
  /// Live, non-Auto only, and re-evaluated only while the user scrolls either axis. Following turns
  /// on when the newest sample lies inside the visible box.
  /// </summary>
  private void CheckAutoScrollingYAxisAllowed()
  {
    if (PlaybackDataProvider != null) return;
    if (YAxisRangeMode == AxisRangeMode.Auto) return;

    if (MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingYAxis
        && MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis)
    {
      return;
    }

    autoScrollingYAxis = false;

    if (graphLineIndexOfInterest >= graphLines.Count) return;

    CustomGraphLine graphLine = graphLines[graphLineIndexOfInterest];
    if (!graphLine.Visible) return;
    if (graphLine.GetDataSampleCount() < 1) return;

    Vector2 dataVal = graphLine.GetDataSampleOriginalValue(graphLine.GetDataSampleCount() - 1);
    dataVal.x -= graphLine.XAxisOffset;

    Vector2 axisMinFrame = AxisMin;
    Vector2 axisMaxFrame = AxisMax;

    autoScrollingYAxis = dataVal.x >= axisMinFrame.x && dataVal.x <= axisMaxFrame.x
      && dataVal.y >= axisMinFrame.y && dataVal.y <= axisMaxFrame.y;
  }

  /// <summary>
  /// Does two jobs while recording. It ends the temporary Auto range once the line of interest has
  /// enough samples, and it watches status changes to queue a vertical recenter after calibration.
  /// </summary>
  private void ScrollGraphToCenterAfterCalibration()
  {
    if (!recording) return;

    if (yAutoRangeTurnedOnOnceOnStart && !paused)
    {
      bool enoughSamples = false;

      // Only lines whose Index equals graphLineIndexOfInterest are counted, and more than
      // dataSamplesCountEnoughForAutoRange (20) samples are required.
      for (int i = 0; i < graphLines.Count; i++)
      {
        // Lines whose Index is not the line of interest are skipped.
        if (graphLines[i].Index != graphLineIndexOfInterest)
        {
          continue;
        }

        if (graphLines[i].GetDataSampleCount() > dataSamplesCountEnoughForAutoRange)
        {
          enoughSamples = true;
          break;
        }
      }

      if (enoughSamples)
      {
        YAxisRangeMode = AxisRangeMode.Fixed;
        yAutoRangeTurnedOnOnceOnStart = false;
      }
    }

    if (yScrollGraphToCenterAfterCalibration)
    {
      // Status is polled on every update but acted on only when the code or the description
      // changes.
      int status = StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None);
      string statusDescription = StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None);

      if (lastStatus != status || lastStatusDescription != statusDescription)
      {
        // A status of -1 whose lowercased description contains "calibrat" arms the recenter. A
        // later status of 1 fires it once through the GUI flag.
        if (status == -1 && statusDescription.ToLower().Contains("calibrat"))
        {
          needScrollGraphVertToTheCurrentCenter = true;
        }
        else if (status == 1 && needScrollGraphVertToTheCurrentCenter)
        {
          if (!IsGUIFlagSet(GUIFlags.ScrollGraphVertToTheCurrentCenter))
          {
            guiFlags |= GUIFlags.ScrollGraphVertToTheCurrentCenter;
          }
          needScrollGraphVertToTheCurrentCenter = false;
        }

        lastStatus = status;
        lastStatusDescription = statusDescription;
      }
    }
  }

  protected override void OnPlaybackPositionChange(bool issuedByExternalCommand)
  {
    // External commands turn following on whenever a current time exists. Other position changes
    // re-check whether the time is still in view.
    if (controllXAxisExternally) return;

    if (!issuedByExternalCommand)
    {
      CheckAutoScrollingXAxisAllowed();
      return;
    }

    autoScrollingXAxis = CurrentTime.HasValue;
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Layout Flag Methods

  private bool IsLayoutFlagSet(LayoutFlags flag)
  {
    // True only when every bit of flag is set.
    return (layoutFlags & flag) == flag;
  }

  private void ClearLayoutFlag(LayoutFlags flag)
  {
    layoutFlags &= ~flag;
  }

  private void ProcessLayoutFlags()
  {
    // Each flag is cleared after its step even when the step was skipped, so the selection and
    // base line are never laid out in playback mode and a skipped request is not retried.
    if (IsLayoutFlagSet(LayoutFlags.GraphExtent))
    {
      if (LayoutGraphExtent())
      {
        ClearLayoutFlag(LayoutFlags.GraphExtent);
      }
    }

    if (IsLayoutFlagSet(LayoutFlags.Controls))
    {
      LayoutControls();
      ClearLayoutFlag(LayoutFlags.Controls);
    }

    if (IsLayoutFlagSet(LayoutFlags.YAxisSelection))
    {
      if (yAxisSelectionVisible && PlaybackDataProvider == null)
      {
        LayoutYAxisSelection();
      }
      ClearLayoutFlag(LayoutFlags.YAxisSelection);
    }

    if (IsLayoutFlagSet(LayoutFlags.YAxisSelectionBorderTitles))
    {
      if (yAxisSelectionVisible && PlaybackDataProvider == null)
      {
        LayoutYAxisSelectionBorderTitles();
      }
      ClearLayoutFlag(LayoutFlags.YAxisSelectionBorderTitles);
    }

    if (IsLayoutFlagSet(LayoutFlags.BaseLine))
    {
      if (baseLineVisible && PlaybackDataProvider == null)
      {
        LayoutBaseLine();
      }
      ClearLayoutFlag(LayoutFlags.BaseLine);
    }

    if (IsLayoutFlagSet(LayoutFlags.BaseLineTitle))
    {
      if (baseLineVisible && PlaybackDataProvider == null)
      {
        LayoutBaseLineTitle();
      }
      ClearLayoutFlag(LayoutFlags.BaseLineTitle);
    }
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region GUI Flag Methods

  private bool IsGUIFlagSet(GUIFlags flag)
  {
    return (guiFlags & flag) == flag;
  }

  private void ClearGUIFlag(GUIFlags flag)
  {
    guiFlags &= ~flag;
  }

  private void ProcessGUIFlags()
  {
    Debug.Log("ProcessGUIFlags - " + guiFlags.ToString());

    if (IsGUIFlagSet(GUIFlags.BaseLineColor))
    {
      if (baseLineVisible && PlaybackDataProvider == null)
      {
        UpdateBaseLineColor();
      }
      ClearGUIFlag(GUIFlags.BaseLineColor);
    }

    // The recenter only happens outside Auto, but the flag is cleared either way, so a request
    // raised in Auto mode is dropped.
    if (IsGUIFlagSet(GUIFlags.ScrollGraphVertToTheCurrentCenter))
    {
      if (YAxisRangeMode != AxisRangeMode.Auto)
      {
        ScrollGraphVertToTheCurrent((AxisMax.y - AxisMin.y) / 2);
      }
      ClearGUIFlag(GUIFlags.ScrollGraphVertToTheCurrentCenter);
    }
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Data Ranges Building Methods

  private void RebuildDataRanges()
  {
    // Rebuilds the overall ranges from the per-line registry entries of visible lines. Lines on
    // the four no-scale Y axis kinds add only X values. With playback, the first and last
    // timestamps are added to X.
    xAxisDataRange.Reset();
    yAxisDataRange.Reset();

    foreach (KeyValuePair<string, GraphLineRegistryEntry> kvp in graphLineRegistry)
    {
      var graphLine = GetLineByMeasurementId(kvp.Key);
      if (!graphLine.Visible) continue;
      if (!kvp.Value.XAxisDataRange.IsEmpty)
      {
        AddPointToXAxisDataRange(kvp.Value.XAxisDataRange.Min, false);
        AddPointToXAxisDataRange(kvp.Value.XAxisDataRange.Max, false);
      }
      if (graphLine.YAxis != GraphLineBase.Axis.RangedNoScale &&
          graphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScale &&
          graphLine.YAxis != GraphLineBase.Axis.RangedNoScaleAutorange &&
          graphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScaleAutorange)
      {
        if (!kvp.Value.YAxisDataRange.IsEmpty)
        {
          yAxisDataRange.TryAdd(kvp.Value.YAxisDataRange.Min);
          yAxisDataRange.TryAdd(kvp.Value.YAxisDataRange.Max);
        }
      }
    }
    if(PlaybackDataProvider != null && PlaybackDataProvider.TimeStamps.Count != 0)
    {
      var min = PlaybackDataProvider.TimeStamps[0];
      var max = PlaybackDataProvider.TimeStamps[PlaybackDataProvider.TimeStamps.Count - 1];
      AddPointToXAxisDataRange(min, false);
      AddPointToXAxisDataRange(max, false);
    }

    if (!yAxisDataRange.IsEmpty)
    {
      // The Y flag is raised only for a non-empty range. X extent flags are raised inside
      // AddPointToXAxisDataRange.
      SetUpdateFlag(UpdateFlags.YAxisDataRange);
    }
  }

  /// <summary>
  /// Grows the data extent to cover the X range. Data left of it moves x and widens by the
  /// difference. Data right of it widens to the maximum, and live graphs add headroom of
  /// min(xAxisMaxIncreaseAmount, view width). force widens the right side even without an
  /// overshoot.
  /// </summary>
  private void AddPointToXAxisDataRange(float x, bool force = false)
  {
    if (xAxisDataRange.TryAdd(x) && !xAxisDataRange.IsEmpty)
    {
      // 1e-05 tolerance, so float noise does not widen the extent.
      if (virtualGraphExtent.x - xAxisDataRange.Min > 1e-05f)
      {
        virtualGraphExtent.width += (virtualGraphExtent.x - xAxisDataRange.Min);
        virtualGraphExtent.x = xAxisDataRange.Min;
        SetUpdateFlag(UpdateFlags.XAxisExtent);
      }

      if (force || xAxisDataRange.Max - (virtualGraphExtent.x + virtualGraphExtent.width) > 1e-05f)
      {
        virtualGraphExtent.width += (xAxisDataRange.Max - (virtualGraphExtent.x + virtualGraphExtent.width));

        if (PlaybackDataProvider == null)
        {
          var viewportWidth = AxisMax.x - AxisMin.x;
          // Example: extent 0..180, a view 60 wide and a point at 181 give 181 plus 30 of
          // headroom, i.e. 0..211. Later points up to 211 do not grow it.
          virtualGraphExtent.width += Mathf.Min(xAxisMaxIncreaseAmount, viewportWidth);
        }

        SetUpdateFlag(UpdateFlags.XAxisExtent);
      }
    }
  }

  protected override void OnGraphLinePointAdded(CustomGraphLine destinationGraphLine)
  {
    // The per-line registry is updated first for every line, including invisible lines and
    // playback data, so RebuildDataRanges can use it later.
    Vector2 dataVal = destinationGraphLine.GetDataSampleOriginalValue(destinationGraphLine.GetDataSampleCount() - 1);
    dataVal.x -= destinationGraphLine.XAxisOffset;

    GraphLineRegistryEntry registryEntry;
    if (!graphLineRegistry.TryGetValue(destinationGraphLine.MeasurementID, out registryEntry))
    {
      registryEntry = new GraphLineRegistryEntry();
      graphLineRegistry.Add(destinationGraphLine.MeasurementID, registryEntry);
    }
    registryEntry.XAxisDataRange.TryAdd(dataVal.x);
    registryEntry.YAxisDataRange.TryAdd(dataVal.y);

    if (!destinationGraphLine.Visible || PlaybackDataProvider != null) return;

    // Snapshot used to detect whether growing the ranges queued any work.
    UpdateFlags prevUpdateFlags = updateFlags;

    AddPointToXAxisDataRange(dataVal.x, false);

    if (destinationGraphLine.YAxis != GraphLineBase.Axis.RangedNoScale &&
        destinationGraphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScale &&
        destinationGraphLine.YAxis != GraphLineBase.Axis.RangedNoScaleAutorange &&
        destinationGraphLine.YAxis != GraphLineBase.Axis.ReverseRangedNoScaleAutorange &&
        yAxisDataRange.TryAdd(dataVal.y) && !yAxisDataRange.IsEmpty)
    {
      SetUpdateFlag(UpdateFlags.YAxisDataRange);
    }

    if (prevUpdateFlags != updateFlags)
    {
      // The flags are processed, then scrollPos is restored to its previous value and scroll flags
      // are raised for any axis that moved. The second processing then derives the pixel scroll
      // from the preserved data position, so a growing extent keeps the view on the same data.
      Vector2 prevScrollPos = scrollPos;
      ProcessUpdateFlags();
      prevUpdateFlags = updateFlags;

      if (!Mathf.Approximately(prevScrollPos.y, scrollPos.y))
      {
        SetUpdateFlag(UpdateFlags.YAxisScrollPos);
      }
      if (!Mathf.Approximately(prevScrollPos.x, scrollPos.x))
      {
        SetUpdateFlag(UpdateFlags.XAxisScrollPos);
      }

      scrollPos = prevScrollPos;
    }

    if (prevUpdateFlags != updateFlags)
    {
      ProcessUpdateFlags();
    }

    // The visible window may have moved, so both auto-scroll permissions are re-evaluated.
    CheckAutoScrollingXAxisAllowed();
    CheckAutoScrollingYAxisAllowed();
  }

  protected override void OnGraphLineVisibilityChanged(CustomGraphLine graphLine)
  {
    // Only visible lines contribute to the ranges, so a visibility change needs a full rebuild.
    RebuildDataRanges();
  }

  protected override bool WillSetYAxisMinMax(float yAxisMin, float yAxisMax)
  {
    // Processes the range-mode flag immediately and always returns true.
    SetUpdateFlag(UpdateFlags.YAxisRangeMode);
    ProcessUpdateFlags();
    return true;
  }

  private bool TryCalculateYAxisAutoRange(float yAxisPixelHeight, out float yAxisMin, out float yAxisMax)
  {
    // When the range reports empty, its bounds are still read. If max < min the calculation fails;
    // otherwise both bounds are scaled by the flat-line multipliers before adjustment.
    yAxisMin = yAxisDataRange.Min;
    yAxisMax = yAxisDataRange.Max;

    if (yAxisDataRange.IsEmpty)
    {
      if (yAxisMax < yAxisMin)
      {
        return false;
      }

      yAxisMin = yAxisMin * FlatLineRangeMinFixMultiplier;
      yAxisMax = yAxisMax * FlatLineRangeMaxFixMultiplier;
    }

    return TryAdjustYAxisAutoRange(yAxisPixelHeight, ref yAxisMin, ref yAxisMax);
  }

  protected override bool CanShowYAxisLabel(float labelValue)
  {
    // Negative labels are forced visible, ahead of the base check, when the live selection is
    // shown and either border is negative.
    if (labelValue < 0.0f && yAxisSelectionVisible && PlaybackDataProvider == null)
    {
      if (yAxisSelectionFirstBorderValue < 0.0f || yAxisSelectionSecondBorderValue < 0.0f)
      {
        return true;
      }
    }

    if (!base.CanShowYAxisLabel(labelValue))
    {
      return false;
    }

    if (labelValue >= 0.0f)
    {
      return true;
    }

    // Otherwise the explicit setting decides. Without one, negative labels appear only if the data
    // goes below zero.
    bool? allowNegativeValues = YAxisLabelsAllowNegativeValues;
    if (allowNegativeValues.HasValue)
    {
      return allowNegativeValues.Value;
    }

    return !yAxisDataRange.IsEmpty && yAxisDataRange.Min < 0.0f;
  }

  protected override Vector2? GetGraphPoint(Vector2 screenPos)
  {
    if (virtualGraphExtent.width > 0 && virtualGraphExtent.height > 0 && lineGraphRect.Contains(screenPos))
    {
      Vector2 relativePos;
      // relative = (screen - graph origin + pixel scroll) / pixel extent. For rect x 100, pixel
      // scroll 200, pixel width 1000 and screen x 150, this gives 0.25, and on a 0..180 extent the
      // data x is 45.
      relativePos.x = (screenPos.x - lineGraphRect.x + pixelScrollPos.x) / virtualGraphPixelExtent.width;
      relativePos.y = (screenPos.y - lineGraphRect.y + pixelScrollPos.y) / virtualGraphPixelExtent.height;

      return new Vector2(
        virtualGraphExtent.x + virtualGraphExtent.width * relativePos.x,
        virtualGraphExtent.y + virtualGraphExtent.height * relativePos.y);
    }

    // Falls back to the base when either extent is empty or the point is outside the graph rect.
    return base.GetGraphPoint(screenPos);
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Layout Methods

  protected void LayoutControls()
  {
    // The X scrollbar and X zoom bar share a strip at the top of the graph, between the label and
    // the Y labels. The Y zoom bar sits under that strip, and the Y scrollbar runs from it to the
    // bottom margin.
    float yAxisMaxLineMargin = graphRect.x + graphRect.width - yAxisMaxLabelSize.x / 2 - controlSpacing;
    float xAxisMaxValueLineDist = yAxisMaxLineMargin - (graphRect.x + LabelRect.x + LabelRect.width + controlSpacing);

    float xAxisMaxLineMargin = guiGraphRect.y + guiGraphRect.height - controlSpacing - xAxisMaxLabelSize.y / 2;

    xAxisZoombarRect.width = xAxisZoombarPercentX * xAxisMaxValueLineDist;
    // In button mode, the bar's thickness is the skin button's measured size for "+-" (height) or
    // "+" (width).
    if (xAxisZoomControlIsRanged || standardButtonStyle == null)
    {
      xAxisZoombarRect.height = horizontalSliderFixedHeight;
    }
    else
    {
      xAxisZoombarRect.height = standardButtonStyle.CalcSize(new GUIContent("+-")).y;
    }

    // Both controls in the strip are centred on the tallest control height.
    float xCtlMaxHeight = Mathf.Max(new float[]{horizontalScrollBarFixedHeight, horizontalSliderFixedHeight, xAxisZoombarRect.height});
    xAxisZoombarRect.y = guiGraphRect.y + controlSpacing + xCtlMaxHeight / 2 - xAxisZoombarRect.height / 2;

    float yAxisMaxValueLineDist = xAxisMaxLineMargin - (xAxisZoombarRect.y + xAxisZoombarRect.height + controlSpacing);

    yAxisZoombarRect.height = yAxisZoombarPercentY * yAxisMaxValueLineDist;
    if (yAxisZoomControlIsRanged || standardButtonStyle == null)
    {
      yAxisZoombarRect.width = verticalSliderFixedWidth;
    }
    else
    {
      yAxisZoombarRect.width = standardButtonStyle.CalcSize(new GUIContent("+")).x;
    }

    float yCtlMaxHeight = Mathf.Max(new float[]{verticalScrollBarFixedWidth, verticalSliderFixedWidth, yAxisZoombarRect.width});
    yAxisZoombarRect.x = graphRect.x + graphRect.width - yAxisMaxLabelSize.x / 2 - controlSpacing - yCtlMaxHeight / 2 - yAxisZoombarRect.width / 2;

    // Both zoom bars get the smaller of the two 30% lengths. For example, 30% of 600 is 180 and
    // 30% of 300 is 90, so both become 90.
    xAxisZoombarRect.width = Mathf.Min(xAxisZoombarRect.width, yAxisZoombarRect.height);
    yAxisZoombarRect.height = xAxisZoombarRect.width;
    xAxisZoombarRect.x = yAxisMaxLineMargin - xAxisZoombarRect.width;
    yAxisZoombarRect.y = guiGraphRect.y + controlSpacing * 2 + xCtlMaxHeight;

    xAxisScrollbarRect.x = graphRect.x + LabelRect.x + LabelRect.width + controlSpacing;
    xAxisScrollbarRect.width = xAxisZoombarRect.x - controlSpacing - xAxisScrollbarRect.x;
    xAxisScrollbarRect.height = horizontalScrollBarFixedHeight;
    xAxisScrollbarRect.y = guiGraphRect.y + controlSpacing + xCtlMaxHeight / 2 - xAxisScrollbarRect.height / 2;

    yAxisScrollbarRect.width = verticalScrollBarFixedWidth;
    yAxisScrollbarRect.x = graphRect.x + graphRect.width - yAxisMaxLabelSize.x / 2 - controlSpacing - yCtlMaxHeight / 2 - yAxisScrollbarRect.width / 2;
    yAxisScrollbarRect.height = xAxisMaxLineMargin - (yAxisZoombarRect.y + yAxisZoombarRect.height + controlSpacing);
    yAxisScrollbarRect.y = xAxisMaxLineMargin - yAxisScrollbarRect.height;
  }

  /// <summary>
  /// Border values are clamped to the data extent and converted to GUI y positions. Both border
  /// rects are clipped to the graph, with the fill colours interpolated at clipped ends, and the
  /// results are stored through Calc.GUIToRect for drawing.
  /// </summary>
  protected void LayoutYAxisSelection()
  {
    yAxisSelectionRect.x = lineGraphRect.x;
    yAxisSelectionFirstBorderRect.x = lineGraphRect.x;
    yAxisSelectionSecondBorderRect.x = lineGraphRect.x;

    yAxisSelectionRect.width = lineGraphRect.width;
    yAxisSelectionFirstBorderRect.width = lineGraphRect.width;
    yAxisSelectionSecondBorderRect.width = lineGraphRect.width;

    yAxisSelectionActualFirstColor = yAxisSelectionFirstColor;
    yAxisSelectionActualSecondColor = yAxisSelectionSecondColor;

    float yAxisValue1 = yAxisSelectionFirstBorderValue;
    float yAxisValue2 = yAxisSelectionSecondBorderValue;

    if (yAxisValue1 < virtualGraphExtent.y)
    {
      yAxisValue1 = virtualGraphExtent.y;
    }
    if (yAxisValue2 < virtualGraphExtent.y)
    {
      yAxisValue2 = virtualGraphExtent.y;
    }
    if (yAxisValue1 > virtualGraphExtent.y + virtualGraphExtent.height)
    {
      yAxisValue1 = virtualGraphExtent.y + virtualGraphExtent.height;
    }
    if (yAxisValue2 > virtualGraphExtent.y + virtualGraphExtent.height)
    {
      yAxisValue2 = virtualGraphExtent.y + virtualGraphExtent.height;
    }

    float minYAxisValue = yAxisValue1;
    float maxYAxisValue = yAxisValue2;

    Rect frontRect = yAxisSelectionSecondBorderRect;
    Rect backRect = yAxisSelectionFirstBorderRect;

    Color frontColor = yAxisSelectionActualSecondColor;
    Color backColor = yAxisSelectionActualFirstColor;

    // After this block, frontRect is always the border lower on screen (larger GUI y) and backRect
    // the upper one, whichever border is first and whether or not the axis is flipped. The colours
    // are swapped with them.
    if ((!YAxisFlipped && minYAxisValue < maxYAxisValue) || (YAxisFlipped && minYAxisValue > maxYAxisValue))
    {
      maxYAxisValue = yAxisValue1;
      minYAxisValue = yAxisValue2;

      frontRect = yAxisSelectionFirstBorderRect;
      backRect = yAxisSelectionSecondBorderRect;

      backColor = yAxisSelectionActualSecondColor;
      frontColor = yAxisSelectionActualFirstColor;
    }

    frontRect.height = yAxisSelectionBorderLineWidth;
    backRect.height = yAxisSelectionBorderLineWidth;

    // Integer half width, used to centre the line on its value. A width of 3 gives 1.
    int yAxisSelectionBorderLineWidthToY = yAxisSelectionBorderLineWidth / 2;

    float percent1 = !YAxisFlipped ?
      ((minYAxisValue - virtualGraphExtent.y) / virtualGraphExtent.height) :
      ((virtualGraphExtent.yMax - minYAxisValue) / virtualGraphExtent.height);

    // Example: GUI rect y 50 and height 400, percent 0.25, pixel height 800, scroll 100 and half
    // width 1 give 450 - (200 - 100 + 1) = 349.
    backRect.y = lineGraphGUIRect.y + lineGraphGUIRect.height - (virtualGraphPixelExtent.y + percent1 * virtualGraphPixelExtent.height - pixelScrollPos.y + yAxisSelectionBorderLineWidthToY);

    float percent2 = !YAxisFlipped ?
      ((maxYAxisValue - virtualGraphExtent.y) / virtualGraphExtent.height) :
      ((virtualGraphExtent.yMax - maxYAxisValue) / virtualGraphExtent.height);

    frontRect.y = lineGraphGUIRect.y + lineGraphGUIRect.height - (virtualGraphPixelExtent.y + percent2 * virtualGraphPixelExtent.height - pixelScrollPos.y + yAxisSelectionBorderLineWidthToY);

    // Gap between the bottom of the upper border and the top of the lower one. It is the span over
    // which the fill colours are interpolated when clipping.
    float linesDiff = frontRect.y - (backRect.y + backRect.height);

    // If the lower border runs past the bottom of the graph, it is cut to fit, and its colour
    // moves toward the upper colour in proportion to the part of the gap still visible.
    if (frontRect.y + frontRect.height > lineGraphGUIRect.y + lineGraphGUIRect.height)
    {
      frontRect.height = lineGraphGUIRect.y + lineGraphGUIRect.height - frontRect.y;

      if (frontRect.height < 0)
      {
        frontRect.height = 0;
      }

      float frontRectMaxY = lineGraphGUIRect.y + lineGraphGUIRect.height - frontRect.height;
      frontColor = Color.Lerp(backColor, frontColor, (frontRectMaxY - (backRect.y + backRect.height)) / linesDiff);
      frontRect.y = frontRectMaxY;
    }

    if (frontRect.y < lineGraphGUIRect.y)
    {
      float frontRectHeight = frontRect.y + frontRect.height - lineGraphGUIRect.y;
      if (frontRectHeight < 0)
      {
        frontRectHeight = 0;
      }
      frontRect.height = frontRectHeight;
      frontRect.y = lineGraphGUIRect.y;
    }

    if (backRect.y + backRect.height > lineGraphGUIRect.y + lineGraphGUIRect.height)
    {
      backRect.height = lineGraphGUIRect.y + lineGraphGUIRect.height - backRect.y;

      if (backRect.height < 0)
      {
        backRect.height = 0;
      }

      float backRectMaxY = lineGraphGUIRect.y + lineGraphGUIRect.height - backRect.height;
      backRect.y = backRectMaxY;
    }

    // If the upper border starts above the graph, it is cut at the top edge, and its colour is
    // shifted along the gradient by how far its bottom moved.
    if (backRect.y < lineGraphGUIRect.y)
    {
      float backRectHeight = backRect.y + backRect.height - lineGraphGUIRect.y;

      if (backRectHeight < 0)
      {
        backRectHeight = 0;
      }

      backColor = Color.Lerp(backColor, frontColor, (lineGraphGUIRect.y + backRectHeight - (backRect.y + backRect.height)) / linesDiff);

      backRect.height = backRectHeight;
      backRect.y = lineGraphGUIRect.y;
    }

    // The fill spans exactly the gap between the two borders.
    yAxisSelectionRect.height = frontRect.y - (backRect.y + backRect.height);
    yAxisSelectionRect.y = backRect.y + backRect.height;
    yAxisSelectionRect = Calc.GUIToRect(yAxisSelectionRect);

    // The clipped rects are handed back to the first and second borders according to which value
    // sits lower on screen.
    if ((!YAxisFlipped && yAxisValue1 < yAxisValue2) || (YAxisFlipped && yAxisValue1 > yAxisValue2))
    {
      yAxisSelectionFirstBorderRect = Calc.GUIToRect(frontRect);
      yAxisSelectionSecondBorderRect = Calc.GUIToRect(backRect);
    }
    else
    {
      yAxisSelectionFirstBorderRect = Calc.GUIToRect(backRect);
      yAxisSelectionSecondBorderRect = Calc.GUIToRect(frontRect);
    }

    yAxisSelectionActualSecondColor = frontColor;
    yAxisSelectionActualFirstColor = backColor;

    // Title positions depend on the border rects just computed.
    layoutFlags |= LayoutFlags.YAxisSelectionBorderTitles;
  }

  protected void LayoutYAxisSelectionBorderTitles()
  {
    float yAxisValue1 = yAxisSelectionFirstBorderValue;
    float yAxisValue2 = yAxisSelectionSecondBorderValue;

    if (yAxisValue1 < virtualGraphExtent.y)
    {
      yAxisValue1 = virtualGraphExtent.y;
    }
    if (yAxisValue2 < virtualGraphExtent.y)
    {
      yAxisValue2 = virtualGraphExtent.y;
    }
    if (yAxisValue1 > virtualGraphExtent.y + virtualGraphExtent.height)
    {
      yAxisValue1 = virtualGraphExtent.y + virtualGraphExtent.height;
    }
    if (yAxisValue2 > virtualGraphExtent.y + virtualGraphExtent.height)
    {
      yAxisValue2 = virtualGraphExtent.y + virtualGraphExtent.height;
    }

    // A border clipped thinner than its line width gets no title.
    if (yAxisSelectionFirstBorderRect.height < yAxisSelectionBorderLineWidth)
    {
      yAxisSelectionFirstBorderTitleRect.height = 0;
    }
    else
    {
      yAxisSelectionFirstBorderTitleRect.x = 0;

      Vector2 borderTitleStyleSize = yAxisSelectionBorderTitleStyle.CalcSize(new GUIContent(yAxisSelectionFirstBorderTitle));
      yAxisSelectionFirstBorderTitleRect.height = borderTitleStyleSize.y;
      yAxisSelectionFirstBorderTitleRect.width = borderTitleStyleSize.x;

      float borderFromBottomOfScreen = Screen.height - yAxisSelectionFirstBorderRect.y - yAxisSelectionFirstBorderRect.height;

      // When the first value is the larger, its title is placed by subtracting the title height
      // (lower-left aligned) and the second title on the opposite side (upper-left aligned).
      // Otherwise the sides swap, so the two titles never share a side.
      if (yAxisValue1 > yAxisValue2)
      {
        yAxisSelectionFirstBorderTitleAlignment = TextAnchor.LowerLeft;
        yAxisSelectionFirstBorderTitleRect.y = borderFromBottomOfScreen - yAxisSelectionFirstBorderTitleRect.height - lineGraphGUIRect.y;
      }
      else
      {
        yAxisSelectionFirstBorderTitleAlignment = TextAnchor.UpperLeft;
        yAxisSelectionFirstBorderTitleRect.y = borderFromBottomOfScreen + yAxisSelectionFirstBorderRect.height - lineGraphGUIRect.y;
      }
    }

    if (yAxisSelectionSecondBorderRect.height < yAxisSelectionBorderLineWidth)
    {
      yAxisSelectionSecondBorderTitleRect.height = 0;
    }
    else
    {
      yAxisSelectionSecondBorderTitleRect.x = 0;

      Vector2 borderTitleStyleSize = yAxisSelectionBorderTitleStyle.CalcSize(new GUIContent(yAxisSelectionSecondBorderTitle));
      yAxisSelectionSecondBorderTitleRect.height = borderTitleStyleSize.y;
      yAxisSelectionSecondBorderTitleRect.width = borderTitleStyleSize.x;

      float borderFromBottomOfScreen = Screen.height - yAxisSelectionSecondBorderRect.y - yAxisSelectionSecondBorderRect.height;

      if (yAxisValue1 > yAxisValue2)
      {
        yAxisSelectionSecondBorderTitleAlignment = TextAnchor.UpperLeft;
        yAxisSelectionSecondBorderTitleRect.y = borderFromBottomOfScreen + yAxisSelectionSecondBorderRect.height - lineGraphGUIRect.y;
      }
      else
      {
        yAxisSelectionSecondBorderTitleAlignment = TextAnchor.LowerLeft;
        yAxisSelectionSecondBorderTitleRect.y = borderFromBottomOfScreen - yAxisSelectionSecondBorderTitleRect.height - lineGraphGUIRect.y;
      }
    }

    // Marks the title rects as changed so the padded selection bounds in DoProcessUpdateFlags
    // include the new title heights.
    SetUpdateFlag(UpdateFlags.YAxisSelectionFirstBorderTitleRect);
    SetUpdateFlag(UpdateFlags.YAxisSelectionSecondBorderTitleRect);
  }

  protected void LayoutBaseLine()
  {
    bool doUpdateBaseLineColor = true;

    // Dashes are 3 px on and 2 px off, a 5 px segment. The texture width is segments × ceil(graph
    // width / 5): a 512 px graph needs 103 segments, or 515 px.
    int baseLineSegment = baseLineSegmentSize + baseLineSegmentSpacing;

    int sections = Mathf.CeilToInt(lineGraphRect.width / baseLineSegment);
    int width = baseLineSegment * sections;
    int height = baseLineWidth;

    // An existing texture is reused when it is large enough. Only a new or resized texture queues
    // a repaint through the GUI flag.
    if (baseLineTexture == null)
    {
      baseLineTexture = new Texture2D(width, height, TextureFormat.ARGB32, false);
    }
    else if (baseLineTexture.width < width
      || baseLineTexture.height < height)
    {
      baseLineTexture.Reinitialize(width, height, TextureFormat.ARGB32, false);
    }
    else
    {
      doUpdateBaseLineColor = false;
    }

    if (doUpdateBaseLineColor)
    {
      guiFlags |= GUIFlags.BaseLineColor;
    }

    // The value is clamped to the data extent before being mapped to pixels.
    float baseLineValue = baseLine;
    if(baseLineValue < virtualGraphExtent.y)
    {
      baseLineValue = virtualGraphExtent.y;
    }

    if (baseLineValue > virtualGraphExtent.y + virtualGraphExtent.height)
    {
      baseLineValue = virtualGraphExtent.y + virtualGraphExtent.height;
    }

    float percent1 = !YAxisFlipped ?
      ((baseLineValue - virtualGraphExtent.y) / virtualGraphExtent.height) :
      ((virtualGraphExtent.yMax - baseLineValue) / virtualGraphExtent.height);

    baseLineRect.x = 0;
    baseLineRect.width = baseLineTexture.width;
    baseLineRect.height = baseLineTexture.height;
    baseLineRect.y = lineGraphGUIRect.y + lineGraphGUIRect.height - (virtualGraphPixelExtent.y + percent1 * virtualGraphPixelExtent.height - pixelScrollPos.y);

    // The line is hidden (height 0) when, after scrolling, it falls outside the visible graph.
    if (baseLineRect.y + baseLineRect.height > lineGraphGUIRect.y + lineGraphGUIRect.height)
    {
      baseLineRect.height = 0;
    }
    else if (baseLineRect.y + baseLineRect.height < lineGraphGUIRect.y)
    {
      baseLineRect.height = 0;
    }
    // Converted to group-relative coordinates for drawing inside BeginGroup(lineGraphGUIRect).
    baseLineRect.y -= lineGraphGUIRect.y;

    layoutFlags |= LayoutFlags.BaseLineTitle;
  }

  protected void UpdateBaseLineColor()
  {
    int baseLineSegment = baseLineSegmentSize + baseLineSegmentSpacing;
    // Builds one segment block, 5 px wide and as tall as the texture, in row-major order. i %
    // baseLineSegment is the column, so the first 3 columns take the colour and the last 2 are
    // clear.
    Color[] colors = new Color[baseLineSegment * baseLineTexture.height];

    int sections = Mathf.CeilToInt(lineGraphRect.width / baseLineSegment);

    for (int i = 0; i < colors.Length; i++)
    {
      if ((i % baseLineSegment) < baseLineSegmentSize)
      {
        colors[i] = baseLineColor;
      }
      else
      {
        colors[i] = Color.clear;
      }
    }

    // Stamps the block across the texture once per segment, then uploads it with Apply.
    for (int x = 0; sections > 0; --sections)
    {
      baseLineTexture.SetPixels(x, 0, baseLineSegment, baseLineTexture.height, colors);
      x += baseLineSegment;
    }
    baseLineTexture.Apply();
  }

  protected void LayoutBaseLineTitle()
  {
    baseLineTitleRect.x = 0;

    Vector2 titleStyleSize = baseLineTitleStyle.CalcSize(new GUIContent(baseLineTitle));
    baseLineTitleRect.height = titleStyleSize.y;
    baseLineTitleRect.width = titleStyleSize.x;
    // The title sits directly above the base line. It is hidden when its bottom edge falls outside
    // the group height.
    baseLineTitleRect.y = baseLineRect.y - baseLineTitleRect.height;

    if (baseLineTitleRect.y + baseLineTitleRect.height < 0 || baseLineTitleRect.y + baseLineTitleRect.height > lineGraphGUIRect.height)
    {
      baseLineTitleRect.height = 0;
    }
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Update Flag Methods

  private bool IsUpdateFlagSet(UpdateFlags flag)
  {
    return IsUpdateFlagSet(updateFlags, flag);
  }

  private static bool IsUpdateFlagSet(UpdateFlags inFlags, UpdateFlags flag)
  {
    return (inFlags & flag) == flag;
  }

  private void ClearUpdateFlag(UpdateFlags flag)
  {
    ClearUpdateFlag(ref updateFlags, flag);
  }

  private static void ClearUpdateFlag(ref UpdateFlags inFlags, UpdateFlags flag)
  {
    inFlags &= ~flag;
  }

  private void SetUpdateFlag(UpdateFlags flag)
  {
    updateFlags |= flag;
  }

  private void ProcessUpdateFlags()
  {
    // Each round consumes all flags and replaces them with the follow-up flags for values that
    // changed. Rounds stop when none are left, or after 15, in which case the remaining flags wait
    // for the next call.
    for (int i = 0; i < 15; i++)
    {
      DoProcessUpdateFlags();

      if (updateFlags == UpdateFlags.None)
      {
        // all flags processed, can exit the loop
        break;
      }
    }
  }

  protected override Rect VirtualGraphPixelExtent
  {
    get
    {
      // Exposes the pixel extent and pixel scroll to the base class.
      return virtualGraphPixelExtent;
    }
  }

  protected override Vector2 VirtualGraphWindowPixelPosition
  {
    get
    {
      return pixelScrollPos;
    }
  }

  /// <summary>
  /// One dependency round, in this order: label intervals, label pixel spacing, maximum pixel
  /// extent, pixel height and width, pixel scroll from data scroll, data scroll from pixel scroll,
  /// the visible axis window, the Y extent, and the padded selection bounds. Input flags are read
  /// from updateFlags, and changes accumulate in postFlags.
  /// </summary>
  private void DoProcessUpdateFlags()
  {
    UpdateFlags postFlags = UpdateFlags.None;

    if (IsUpdateFlagSet(UpdateFlags.XAxisLabelPrecision))
    {
      float xAxisLabelInterval = axisMinLabelInterval.x;
      // Minimum X label interval: 1 for time axes or precision below 1, otherwise
      // 10^-floor(precision). Precision 2 gives 0.01.
      if (TimeX || AxisLabelPrecision.x < 1.0f)
      {
        axisMinLabelInterval.x = 1.0f;
      }
      else
      {
        axisMinLabelInterval.x = 1.0f / Mathf.Pow(10, Mathf.Floor(AxisLabelPrecision.x));
      }

      if (!Mathf.Approximately(xAxisLabelInterval, axisMinLabelInterval.x))
      {
        postFlags |= UpdateFlags.XAxisMinLabelInterval;
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.YAxisLabelPrecision))
    {
      float yAxisLabelInterval = axisMinLabelInterval.y;
      if (AxisLabelPrecision.y >= 1.0f)
      {
        axisMinLabelInterval.y = 1.0f / Mathf.Pow(10, Mathf.Floor(AxisLabelPrecision.y));
      }
      else
      {
        axisMinLabelInterval.y = 1.0f;
      }

      if (!Mathf.Approximately(yAxisLabelInterval, axisMinLabelInterval.y))
      {
        postFlags |= UpdateFlags.YAxisMinLabelInterval;
      }
    }

    if (xAxisZoomControlIsRanged && !xAxisMinRange.HasValue && IsUpdateFlagSet(UpdateFlags.XAxisExtent))
    {
      float xAxisLabelPixelInterval = axisLabelPixelInterval.x;
      Rect tExtent = virtualGraphExtent;
      var xAxisLabelText1 = GetXAxisLabelText(tExtent.x);
      var xAxisLabelText2 = GetXAxisLabelText(tExtent.x + tExtent.width);
      Vector2 size1 = CalculateXAxisLabelSize(xAxisLabelText1, 0);
      Vector2 size2 = CalculateXAxisLabelSize(xAxisLabelText2, 0);
      // Label spacing is twice the wider of the labels at both ends of the extent, so neighbouring
      // labels do not overlap.
      axisLabelPixelInterval.x = Mathf.Max(size1.x, size2.x) * 2;

      if (Mathf.Abs(xAxisLabelPixelInterval - axisLabelPixelInterval.x) >= 1.0f)
      {
        postFlags |= UpdateFlags.XAxisLabelPixelInterval;
      }
    }

    if (xAxisMinRange.HasValue)
    {
      if (IsUpdateFlagSet(UpdateFlags.XAxisExtent) || IsUpdateFlagSet(UpdateFlags.XAxisMinGraphPixelExtent))
      {
        float prev_maxGraphPixelExtentX = maxGraphPixelExtent.x;
        Rect tExtent = virtualGraphExtent;
        // Maximum pixel width = extent / minimum range × view width, at least the view width. An
        // extent of 600, a minimum range of 30 and an 800 px view give 16000 px, so full zoom
        // shows 30 units across the view.
        maxGraphPixelExtent.x = Mathf.Max(tExtent.width / xAxisMinRange.Value * minGraphPixelExtent.x, minGraphPixelExtent.x);

        if (Mathf.Abs(prev_maxGraphPixelExtentX - maxGraphPixelExtent.x) >= 1.0f)
        {
          postFlags |= UpdateFlags.XAxisMaxGraphPixelExtent;
        }
      }
    }
    else if (xAxisZoomControlIsRanged)
    {
      if (IsUpdateFlagSet(UpdateFlags.XAxisMinLabelInterval)
          || IsUpdateFlagSet(UpdateFlags.XAxisExtent)
          || IsUpdateFlagSet(UpdateFlags.XAxisMinGraphPixelExtent)
          || IsUpdateFlagSet(UpdateFlags.XAxisLabelPixelInterval))
      {
        float prev_maxGraphPixelExtentX = maxGraphPixelExtent.x;
        Rect tExtent = virtualGraphExtent;
        // Without a minimum range, full zoom gives one minimum label interval per label spacing.
        // For example, 180 / 1 × 80 = 14400 px.
        maxGraphPixelExtent.x = Mathf.Max(tExtent.width / axisMinLabelInterval.x * axisLabelPixelInterval.x, minGraphPixelExtent.x);

        if (Mathf.Abs(prev_maxGraphPixelExtentX - maxGraphPixelExtent.x) >= 1.0f)
        {
          postFlags |= UpdateFlags.XAxisMaxGraphPixelExtent;
        }
      }
    }

    if (yAxisZoomControlIsRanged && IsUpdateFlagSet(UpdateFlags.YAxisExtent))
    {
      float yAxisLabelPixelInterval = axisLabelPixelInterval.y;
      Rect tExtent = virtualGraphExtent;
      Rect size = new Rect(0, 0, 0, 0);
      string yAxisLabelText1 = FormatYAxisLabel(tExtent.y);
      string yAxisLabelText2 = FormatYAxisLabel(tExtent.y + tExtent.height);
      CalculateYAxisLabelSize(yAxisLabelText1, ref size);
      float label1Height = size.height;
      CalculateYAxisLabelSize(yAxisLabelText2, ref size);
      float label2Height = size.height;
      axisLabelPixelInterval.y = Mathf.Max(label1Height, label2Height) * 2;
      if (Mathf.Abs(yAxisLabelPixelInterval - axisLabelPixelInterval.y) >= 1.0f)
      {
        postFlags |= UpdateFlags.YAxisLabelPixelInterval;
      }
    }

    if (yAxisZoomControlIsRanged)
    {
      if (IsUpdateFlagSet(UpdateFlags.YAxisMinLabelInterval)
          || IsUpdateFlagSet(UpdateFlags.YAxisExtent)
          || IsUpdateFlagSet(UpdateFlags.YAxisMinGraphPixelExtent)
          || IsUpdateFlagSet(UpdateFlags.YAxisLabelPixelInterval))
      {
        float prev_maxGraphPixelExtentY = maxGraphPixelExtent.y;
        Rect tExtent = virtualGraphExtent;
        // The height grows by one label spacing per label beyond the first, is at least the view
        // height, and is capped at 100 times it.
        maxGraphPixelExtent.y = axisLabelPixelInterval.y;
        int numLabelsMin = Mathf.CeilToInt(tExtent.height / axisMinLabelInterval.y) + 1;
        Calc.GraphAxis axis = Calc.GetGraphAxisParams(tExtent.y, tExtent.y + tExtent.height, numLabelsMin, axisMinLabelInterval.y, false);
        axis.numLabels -= 2;
        if (axis.numLabels > 0)
        {
          maxGraphPixelExtent.y += axisLabelPixelInterval.y * axis.numLabels;
        }
        if (minGraphPixelExtent.y > maxGraphPixelExtent.y)
        {
          maxGraphPixelExtent.y = minGraphPixelExtent.y;
        }

        maxGraphPixelExtent.y = Mathf.Min(maxGraphPixelExtent.y, minGraphPixelExtent.y * 100.0f);
        if (Mathf.Abs(prev_maxGraphPixelExtentY - maxGraphPixelExtent.y) >= 1.0f)
        {
          postFlags |= UpdateFlags.YAxisMaxGraphPixelExtent;
        }
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.YAxisMinGraphPixelExtent)
        || (yAxisZoomControlIsRanged && IsUpdateFlagSet(UpdateFlags.YAxisMaxGraphPixelExtent))
        || IsUpdateFlagSet(UpdateFlags.YAxisZoomLevel)
        || IsUpdateFlagSet(UpdateFlags.YAxisRangeMode))
    {
      Rect prev_virtualGraphPixelExtent = virtualGraphPixelExtent;

      // Zoom applies in Fixed mode, or in Auto while idle live. In Auto while recording, reviewing
      // or playing back, the height stays at the view height.
      if (YAxisRangeMode != AxisRangeMode.Auto || (!recording && !ReviewMode && PlaybackDataProvider == null))
      {
        if (yAxisZoomControlIsRanged)
        {
          virtualGraphPixelExtent.height = minGraphPixelExtent.y + (maxGraphPixelExtent.y - minGraphPixelExtent.y) * yAxisZoomLevel;
        }
        else
        {
          // Non-ranged vertical zoom gives height = min × (1 - zoom). With a minimum of 400 and
          // zoom 0.5, the height is 200.
          virtualGraphPixelExtent.height = minGraphPixelExtent.y * (1.0f - yAxisZoomLevel);
        }
      }
      else
      {
        virtualGraphPixelExtent.height = minGraphPixelExtent.y;
      }
      virtualGraphPixelExtent.y = 0.0f;

      if (Mathf.Abs(prev_virtualGraphPixelExtent.height - virtualGraphPixelExtent.height) >= 1.0f)
      {
        postFlags |= UpdateFlags.YAxisPixelExtent;
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.XAxisMinGraphPixelExtent)
        || ((xAxisZoomControlIsRanged || xAxisMinRange.HasValue) && IsUpdateFlagSet(UpdateFlags.XAxisMaxGraphPixelExtent))
        || IsUpdateFlagSet(UpdateFlags.XAxisZoomLevel))
    {
      Rect prev_virtualGraphPixelExtent = virtualGraphPixelExtent;

      if (xAxisZoomControlIsRanged || xAxisMinRange.HasValue)
      {
        // With a ranged zoom, width = min + (max - min) × zoom. With min 800 and max 14400, the
        // default zoom of 0.03 gives 1208 px.
        virtualGraphPixelExtent.width = minGraphPixelExtent.x + (maxGraphPixelExtent.x - minGraphPixelExtent.x) * xAxisZoomLevel;
      }
      else
      {
        virtualGraphPixelExtent.width = minGraphPixelExtent.x / (1.0f - xAxisZoomLevel);
      }
      virtualGraphPixelExtent.x = 0.0f;

      if (Mathf.Abs(prev_virtualGraphPixelExtent.width - virtualGraphPixelExtent.width) >= 1.0f)
      {
        postFlags |= UpdateFlags.XAxisPixelExtent;
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.XAxisScrollPos)
        || IsUpdateFlagSet(UpdateFlags.XAxisExtent)
        || IsUpdateFlagSet(UpdateFlags.XAxisPixelExtent))
    {
      float prev_pixelScrollPosX = pixelScrollPos.x;

      if (virtualGraphExtent.width > 0)
      {
        // Data scroll to pixel scroll by ratio. With an extent of 0..180, a pixel width of 1600
        // and a scroll of 45, this gives 400.
        pixelScrollPos.x = virtualGraphPixelExtent.x + (scrollPos.x - virtualGraphExtent.x) / virtualGraphExtent.width * virtualGraphPixelExtent.width;

        if (pixelScrollPos.x < virtualGraphPixelExtent.x)
        {
          pixelScrollPos.x = virtualGraphPixelExtent.x;
        }
        // Clamped so the view stays inside the pixel extent. Reaching the right limit lands 1 px
        // short of it.
        if (pixelScrollPos.x >= virtualGraphPixelExtent.x + virtualGraphPixelExtent.width - lineGraphRect.width)
        {
          pixelScrollPos.x = virtualGraphPixelExtent.x + virtualGraphPixelExtent.width - lineGraphRect.width - 1;
        }
      }
      else
      {
        pixelScrollPos.x = virtualGraphPixelExtent.x;
      }

      if (Mathf.Abs(prev_pixelScrollPosX - pixelScrollPos.x) >= 1.0f)
      {
        postFlags |= UpdateFlags.XAxisPixelScrollPos;
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.YAxisScrollPos)
        || IsUpdateFlagSet(UpdateFlags.YAxisExtent)
        || IsUpdateFlagSet(UpdateFlags.YAxisPixelExtent)
        || IsUpdateFlagSet(UpdateFlags.YAxisRangeMode))
    {
      float prev_pixelScrollPosY = pixelScrollPos.y;

      // In Auto mode the vertical pixel scroll is pinned to the bottom of the extent.
      if (YAxisRangeMode != AxisRangeMode.Auto)
      {
        if (virtualGraphExtent.height > 0)
        {
          pixelScrollPos.y = virtualGraphPixelExtent.y + (scrollPos.y - virtualGraphExtent.y) / virtualGraphExtent.height * virtualGraphPixelExtent.height;

          if (pixelScrollPos.y < virtualGraphPixelExtent.y)
          {
            pixelScrollPos.y = virtualGraphPixelExtent.y;
          }
          if (pixelScrollPos.y >= virtualGraphPixelExtent.y + virtualGraphPixelExtent.height - lineGraphRect.height)
          {
            pixelScrollPos.y = virtualGraphPixelExtent.y + virtualGraphPixelExtent.height - lineGraphRect.height - 1;
          }
        }
        else
        {
          pixelScrollPos.y = virtualGraphPixelExtent.y;
        }
      }
      else
      {
        pixelScrollPos.y = virtualGraphPixelExtent.y;
      }

      if (Mathf.Abs(prev_pixelScrollPosY - pixelScrollPos.y) >= 1.0f)
      {
        postFlags |= UpdateFlags.YAxisPixelScrollPos;
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.XAxisPixelScrollPos)
        || IsUpdateFlagSet(UpdateFlags.XAxisExtent)
        || IsUpdateFlagSet(UpdateFlags.XAxisPixelExtent))
    {
      float prev_scrollPosX = scrollPos.x;

      if (virtualGraphPixelExtent.width > 0)
      {
        // The reverse conversion back to data units, clamped to the extent. Together with the
        // stage above it converges over rounds, because flags are raised only on real changes.
        scrollPos.x = virtualGraphExtent.x + (pixelScrollPos.x - virtualGraphPixelExtent.x) / virtualGraphPixelExtent.width * virtualGraphExtent.width;

        if (scrollPos.x < virtualGraphExtent.x)
        {
          scrollPos.x = virtualGraphExtent.x;
        }
        if (scrollPos.x > virtualGraphExtent.x + virtualGraphExtent.width)
        {
          scrollPos.x = virtualGraphExtent.x + virtualGraphExtent.width;
        }
      }
      else
      {
        scrollPos.x = virtualGraphExtent.x;
      }

      if (!Mathf.Approximately(prev_scrollPosX, scrollPos.x))
      {
        postFlags |= UpdateFlags.XAxisScrollPos;
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.YAxisPixelScrollPos)
        || IsUpdateFlagSet(UpdateFlags.YAxisExtent)
        || IsUpdateFlagSet(UpdateFlags.YAxisPixelExtent)
        || IsUpdateFlagSet(UpdateFlags.YAxisRangeMode))
    {
      float prev_scrollPosY = scrollPos.y;

      if (YAxisRangeMode != AxisRangeMode.Auto)
      {
        if (virtualGraphPixelExtent.height > 0)
        {
          scrollPos.y = virtualGraphExtent.y + (pixelScrollPos.y - virtualGraphPixelExtent.y) / virtualGraphPixelExtent.height * virtualGraphExtent.height;

          if (scrollPos.y < virtualGraphExtent.y)
          {
            scrollPos.y = virtualGraphExtent.y;
          }
          if (scrollPos.y > virtualGraphExtent.y + virtualGraphExtent.height)
          {
            scrollPos.y = virtualGraphExtent.y + virtualGraphExtent.height;
          }
        }
        else
        {
          scrollPos.y = virtualGraphExtent.y;
        }
      }
      else
        scrollPos.y = virtualGraphExtent.y;

      if (!Mathf.Approximately(prev_scrollPosY, scrollPos.y))
      {
        postFlags |= UpdateFlags.YAxisScrollPos;
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.XAxisPixelScrollPos)
        || IsUpdateFlagSet(UpdateFlags.XAxisExtent)
        || IsUpdateFlagSet(UpdateFlags.XAxisPixelExtent))
    {
      if (virtualGraphPixelExtent.width > 0)
      {
        Vector2 axisMinFrame = base.AxisMin;
        Vector2 axisMaxFrame = base.AxisMax;

        // The visible X window is converted from pixel scroll and view width. It is written
        // through base.AxisMin/AxisMax, because this class's overrides would rebuild the data
        // extent from the window.
        axisMinFrame.x = virtualGraphExtent.x + (pixelScrollPos.x - virtualGraphPixelExtent.x) / virtualGraphPixelExtent.width * virtualGraphExtent.width;
        axisMaxFrame.x = virtualGraphExtent.x + ((pixelScrollPos.x + lineGraphRect.width) - virtualGraphPixelExtent.x) / virtualGraphPixelExtent.width * virtualGraphExtent.width;

        if (axisMinFrame.x < virtualGraphExtent.x)
        {
          axisMinFrame.x = virtualGraphExtent.x;
        }
        if (axisMaxFrame.x > virtualGraphExtent.x + virtualGraphExtent.width)
        {
          axisMaxFrame.x = virtualGraphExtent.x + virtualGraphExtent.width;
        }

        bool axisChanged = false;

        if (!Mathf.Approximately(base.AxisMax.x, axisMaxFrame.x))
        {
          base.AxisMax = axisMaxFrame;
          axisChanged = true;
        }

        if (!Mathf.Approximately(base.AxisMin.x, axisMinFrame.x))
        {
          base.AxisMin = axisMinFrame;
          axisChanged = true;
        }
        if (axisChanged)
        {
          CheckAutoScrollingXAxisAllowed();
          CheckAutoScrollingYAxisAllowed();
        }
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.YAxisPixelScrollPos)
        || IsUpdateFlagSet(UpdateFlags.YAxisExtent)
        || IsUpdateFlagSet(UpdateFlags.YAxisPixelExtent))
    {
      if (virtualGraphPixelExtent.height > 0)
      {
        Vector2 axisMinFrame = base.AxisMin;
        Vector2 axisMaxFrame = base.AxisMax;

        float scrollPixelPos = pixelScrollPos.y;

        if (YAxisFlipped)
        {
          // On a flipped axis the scroll is mirrored inside the pixel extent: top - view height -
          // scroll.
          scrollPixelPos = virtualGraphPixelExtent.y + virtualGraphPixelExtent.yMax - lineGraphRect.height - scrollPixelPos;
        }

        axisMinFrame.y = virtualGraphExtent.y + (scrollPixelPos - virtualGraphPixelExtent.y) / virtualGraphPixelExtent.height * virtualGraphExtent.height;
        axisMaxFrame.y = virtualGraphExtent.y + ((scrollPixelPos + lineGraphRect.height) - virtualGraphPixelExtent.y) / virtualGraphPixelExtent.height * virtualGraphExtent.height;

        if (axisMinFrame.y < virtualGraphExtent.y)
        {
          axisMinFrame.y = virtualGraphExtent.y;
        }
        if (axisMaxFrame.y > virtualGraphExtent.y + virtualGraphExtent.height)
        {
          axisMaxFrame.y = virtualGraphExtent.y + virtualGraphExtent.height;
        }
        bool axisChanged = false;

        if (!Mathf.Approximately(base.AxisMax.y, axisMaxFrame.y))
        {
          base.AxisMax = axisMaxFrame;
          axisChanged = true;
        }
        if (!Mathf.Approximately(base.AxisMin.y, axisMinFrame.y))
        {
          base.AxisMin = axisMinFrame;
          axisChanged = true;
        }
        if (axisChanged)
        {
          CheckAutoScrollingYAxisAllowed();
        }
      }
    }

    if (IsUpdateFlagSet(UpdateFlags.YAxisRangeMode)
        || IsUpdateFlagSet(UpdateFlags.YAxisSelectionFirstBorder)
        || IsUpdateFlagSet(UpdateFlags.YAxisSelectionSecondBorder)
        || IsUpdateFlagSet(UpdateFlags.YAxisPixelExtent)
        || IsUpdateFlagSet(UpdateFlags.YAxisDataRange))
    {
      // Y extent: the auto range of the data (all data in Fixed, the visible part in Auto),
      // falling back to the default bounds. It is widened to include the padded selection bounds,
      // and in Fixed mode always to include the defaults.
      float yAutoRangeMin;
      float yAutoRangeMax;
      bool updateAutoRange = false;
      if (YAxisRangeMode != AxisRangeMode.Auto)
      {
        updateAutoRange = TryCalculateYAxisAutoRange(virtualGraphPixelExtent.height, out yAutoRangeMin, out yAutoRangeMax);
      }
      else
      {
        updateAutoRange = TryCalculateVisibleYAxisAutoRange(virtualGraphPixelExtent.height, out yAutoRangeMin, out yAutoRangeMax);
      }
      float minYAxis = DefaultAxisMin.y;
      float maxYAxis = DefaultAxisMax.y;
      if (updateAutoRange)
      {
        minYAxis = yAutoRangeMin;
        maxYAxis = yAutoRangeMax;
      }

      if (yAxisSelectionVisible && PlaybackDataProvider == null)
      {
        // The padded bounds are NaN until first computed, and ResetAll makes them NaN again. Until
        // then, the selection does not widen the extent.
        if (!float.IsNaN(yAxisSelectionFirstBorder) && !float.IsNaN(yAxisSelectionSecondBorder))
        {
          float yAxisSelectionMinValue;
          float yAxisSelectionMaxValue;
          if (yAxisSelectionFirstBorder <= yAxisSelectionSecondBorder)
          {
            yAxisSelectionMinValue = yAxisSelectionFirstBorder;
            yAxisSelectionMaxValue = yAxisSelectionSecondBorder;
          }
          else
          {
            yAxisSelectionMinValue = yAxisSelectionSecondBorder;
            yAxisSelectionMaxValue = yAxisSelectionFirstBorder;
          }
          if (yAxisSelectionMinValue < minYAxis)
          {
            minYAxis = yAxisSelectionMinValue;
          }
          if (yAxisSelectionMaxValue > maxYAxis)
          {
            maxYAxis = yAxisSelectionMaxValue;
          }
        }
      }

      if (YAxisRangeMode != AxisRangeMode.Auto)
      {
        minYAxis = Mathf.Min(minYAxis, DefaultAxisMin.y);
        maxYAxis = Mathf.Max(maxYAxis, DefaultAxisMax.y);
      }

      Rect tExtent = virtualGraphExtent;
      float axisExtentYMinChange = tExtent.y - minYAxis;
      float axisExtentYMaxChange = maxYAxis - (tExtent.y + tExtent.height);
      if (Mathf.Abs(axisExtentYMinChange) >= Epsilon
        || Mathf.Abs(axisExtentYMaxChange) >= Epsilon
       )
      {
        virtualGraphExtent.height = maxYAxis - minYAxis;
        virtualGraphExtent.y = minYAxis;

        postFlags |= UpdateFlags.YAxisExtent;
        layoutFlags |= LayoutFlags.YAxisSelection | LayoutFlags.BaseLine;
      }

      if (YAxisRangeMode == AxisRangeMode.Auto)
      {
        // Right after a switch to Auto, the data scroll snaps to the bottom of the extent.
        if (IsUpdateFlagSet(UpdateFlags.YAxisRangeMode)
            && !Mathf.Approximately(virtualGraphExtent.y, scrollPos.y))
        {
          scrollPos.y = virtualGraphExtent.y;
          postFlags |= UpdateFlags.YAxisScrollPos;
        }
      }

      // While the temporary start-up Auto range is on, the defaults follow the computed range, so
      // the later switch to Fixed keeps at least this range.
      if (YAxisRangeMode == AxisRangeMode.Auto
        && yAutoRangeTurnedOnOnceOnStart)
      {
        Vector2 axisMinFrame = DefaultAxisMin;
        Vector2 axisMaxFrame = DefaultAxisMax;
        axisMinFrame.y = minYAxis;
        axisMaxFrame.y = maxYAxis;
        DefaultAxisMin = axisMinFrame;
        DefaultAxisMax = axisMaxFrame;
      }
    }

    if (yAxisSelectionVisible && PlaybackDataProvider == null)
    {
      if (IsUpdateFlagSet(UpdateFlags.YAxisSelectionFirstBorderValue)
          || IsUpdateFlagSet(UpdateFlags.YAxisSelectionSecondBorderValue)
          || IsUpdateFlagSet(UpdateFlags.YAxisSelectionFirstBorderTitleRect)
          || IsUpdateFlagSet(UpdateFlags.YAxisSelectionSecondBorderTitleRect)
          || IsUpdateFlagSet(UpdateFlags.YAxisExtent)
          || IsUpdateFlagSet(UpdateFlags.YAxisPixelExtent))
      {
        float calculatedMinBorder;
        float selectionMinBorderOffset;
        float calculatedMaxBorder;
        float selectionMaxBorderOffset;
        // Ordering uses the user-set values. The lower border is padded down by 2 line widths, its
        // title height and half the X label height. The upper border is padded up by 2 line
        // widths, its title height and the label rect height.
        if (yAxisSelectionFirstBorderValue <= yAxisSelectionSecondBorderValue)
        {
          calculatedMinBorder = yAxisSelectionFirstBorderValue;
          selectionMinBorderOffset = 2 * yAxisSelectionBorderLineWidth + yAxisSelectionFirstBorderTitleRect.height + xAxisMaxLabelSize.y / 2;
          calculatedMaxBorder = yAxisSelectionSecondBorderValue;
          selectionMaxBorderOffset = 2 * yAxisSelectionBorderLineWidth + yAxisSelectionSecondBorderTitleRect.height + LabelRect.height;
        }
        else
        {
          calculatedMinBorder = yAxisSelectionSecondBorderValue;
          selectionMinBorderOffset = 2 * yAxisSelectionBorderLineWidth + yAxisSelectionSecondBorderTitleRect.height + xAxisMaxLabelSize.y / 2;
          calculatedMaxBorder = yAxisSelectionFirstBorderValue;
          selectionMaxBorderOffset = 2 * yAxisSelectionBorderLineWidth + yAxisSelectionFirstBorderTitleRect.height + LabelRect.height;
        }

        if (virtualGraphPixelExtent.height > 0)
        {
          if (virtualGraphPixelExtent.height > selectionMaxBorderOffset + selectionMinBorderOffset)
          {
            // Pixels become data units via extent / pixel height: a 40 px offset on a 400 px
            // height showing 100 units is 10. Padding is added only when the height exceeds both
            // offsets.
            calculatedMinBorder = calculatedMinBorder - (virtualGraphExtent.height * (selectionMinBorderOffset / virtualGraphPixelExtent.height));
            calculatedMaxBorder = calculatedMaxBorder + (virtualGraphExtent.height * (selectionMaxBorderOffset / virtualGraphPixelExtent.height));
          }
        }

        if (yAxisSelectionFirstBorderValue <= yAxisSelectionSecondBorderValue)
        {
          if (float.IsNaN(yAxisSelectionFirstBorder) || !Mathf.Approximately(calculatedMinBorder, yAxisSelectionFirstBorder))
          {
            yAxisSelectionFirstBorder = calculatedMinBorder;
            // A changed padded bound raises a flag that reruns the Y extent stage in the next
            // round.
            postFlags |= UpdateFlags.YAxisSelectionFirstBorder;
          }
          if (float.IsNaN(yAxisSelectionSecondBorder) || !Mathf.Approximately(calculatedMaxBorder, yAxisSelectionSecondBorder))
          {
            yAxisSelectionSecondBorder = calculatedMaxBorder;
            postFlags |= UpdateFlags.YAxisSelectionSecondBorder;
          }
        }
        else
        {
          if (float.IsNaN(yAxisSelectionSecondBorder) || !Mathf.Approximately(calculatedMinBorder, yAxisSelectionSecondBorder))
          {
            yAxisSelectionSecondBorder = calculatedMinBorder;
            postFlags |= UpdateFlags.YAxisSelectionSecondBorder;
          }
          if (float.IsNaN(yAxisSelectionFirstBorder) || !Mathf.Approximately(calculatedMaxBorder, yAxisSelectionFirstBorder))
          {
            yAxisSelectionFirstBorder = calculatedMaxBorder;
            postFlags |= UpdateFlags.YAxisSelectionFirstBorder;
          }
        }
      }
    }

    // Follow-up flags replace the input flags and become the input for the next round.
    updateFlags = postFlags;
  }

  public override void Stop()
  {
    base.Stop();
    // Restores Fixed if recording started with the temporary Auto range.
    if(yAutoRangeTurnedOnOnceOnStart)
    {
      YAxisRangeMode = AxisRangeMode.Fixed;
      yAutoRangeTurnedOnOnceOnStart = false;
    }
  }

  public override void ResetAll()
  {
    // Refused with an error log during recording with a playback provider.
    if (PlaybackDataProvider != null && recording)
    {
      Debug.LogError("ResetAll method not available for session review mode");
      return;
    }
    base.ResetAll();

    // Zoom, pixel extents, label spacing, ranges and registry all go back to their start values.
    // The graph-extent layout recomputes the minimum pixel extent on the next GUI pass.
    xAxisZoomLevel = 0.03f;
    yAxisZoomLevel = 0.0f;

    maxGraphPixelExtent = new Vector2(0, 0);
    minGraphPixelExtent = new Vector2(0, 0);
    layoutFlags |= LayoutFlags.GraphExtent;

    axisLabelPixelInterval = Vector2.zero;

    scrollPos.x = virtualGraphExtent.x;
    SetUpdateFlag(UpdateFlags.XAxisScrollPos);
    xAxisDataRange.Reset();
    yAxisDataRange.Reset();

    graphLineRegistry.Clear();

    autoScrollingXAxis = !controllXAxisExternally;
    autoScrollingYAxis = PlaybackDataProvider == null && YAxisRangeMode != AxisRangeMode.Auto;

    // NaN makes the next flag pass recompute the padded bounds, and keeps them out of the Y extent
    // until then.
    yAxisSelectionFirstBorder = Single.NaN;
    yAxisSelectionSecondBorder = Single.NaN;
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Structs

  private class GraphLineRegistryEntry
  {
    /// <summary>
    /// A class, so the entry fetched by TryGetValue is the stored one, and TryAdd calls on its
    /// fields update the registry in place.
    /// </summary>
    public DataRange XAxisDataRange = DataRange.Default;
    public DataRange YAxisDataRange = DataRange.Default;
  }

  #endregion
  //-----------------------------------------------------------------------------

  //=============================================================================
  #region Private Data

  protected AdvancedGraphEventDelegate eventCallback;

  /// <summary>
  /// User-set border values in data units, returned by the public properties.
  /// </summary>
  private float yAxisSelectionFirstBorderValue;
  private float yAxisSelectionSecondBorderValue;

  protected float baseLine;
  protected int yAxisSelectionBorderLineWidth;

  private GUIFlags guiFlags;
  /// <summary>
  /// Pending recompute work. Only DoProcessUpdateFlags replaces it, with its follow-up flags.
  /// </summary>
  private UpdateFlags updateFlags;

  private float yAxisZoomLevel;

  /// <summary>
  /// Shared by HandleMouseInput and OnLineGraphGUI, and read by the scroll and auto-scroll methods
  /// to hold back while the user is acting.
  /// </summary>
  protected MouseEventHandlerStateEnum mouseEventHandlerState;

  protected bool yAxisSelectionVisible;
  protected bool baseLineVisible;

  /// <summary>
  /// Owned by this graph: destroyed when the base line is hidden or the graph is disabled.
  /// </summary>
  protected Texture2D baseLineTexture;

  protected Color inactiveControlBkColor;

  protected float horizontalScrollBarFixedHeight;
  protected float horizontalSliderFixedHeight;
  protected float verticalScrollBarFixedWidth;
  protected float verticalSliderFixedWidth;

  private bool controllXAxisExternally;

  private GUIStyle standardButtonStyle;

  private float? xAxisMinRange;

  /// <summary>
  /// Last status code and description, together with lastStatusDescription, so the calibration
  /// check runs only when either changes.
  /// </summary>
  private int lastStatus;

  private bool yScrollGraphToCenterAfterCalibration;
  /// <summary>
  /// Set by Run when recording starts in the temporary Auto range; cleared when Fixed is restored.
  /// </summary>
  private bool yAutoRangeTurnedOnOnceOnStart;
  private bool needScrollGraphVertToTheCurrentCenter;

  protected GUIStyle fakeButtonStyle;

  /// <summary>
  /// Padded selection bounds that widen the Y extent. NaN means not yet computed.
  /// </summary>
  private float yAxisSelectionFirstBorder = Single.NaN;
  private float yAxisSelectionSecondBorder = Single.NaN;

  protected int baseLineWidth = 1;

  protected bool allowYAxisSelectionAdjusting = true;

  protected Color yAxisSelectionFirstColor = Color.clear;
  protected Color yAxisSelectionSecondColor = Color.clear;
  protected Color yAxisSelectionActualFirstColor = Color.clear;
  protected Color yAxisSelectionActualSecondColor = Color.clear;
  protected Color yAxisSelectionBorderColor = Color.clear;
  protected Color baseLineColor = Color.clear;

  protected Rect yAxisSelectionFirstBorderRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
  protected Rect yAxisSelectionSecondBorderRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
  protected Rect baseLineRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

  protected string yAxisSelectionFirstBorderTitle = string.Empty;
  protected string yAxisSelectionSecondBorderTitle = string.Empty;
  protected string baseLineTitle = string.Empty;

  protected Rect yAxisSelectionRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

  protected Rect xAxisScrollbarRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
  protected Rect yAxisScrollbarRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

  protected Rect xAxisZoombarRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
  protected Rect yAxisZoombarRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

  /// <summary>
  /// Size of the whole scrollable graph in pixels; x and y are set to 0 by DoProcessUpdateFlags.
  /// </summary>
  private Rect virtualGraphPixelExtent = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
  /// <summary>
  /// Size of the whole scrollable graph in data units, grown by incoming data.
  /// </summary>
  private Rect virtualGraphExtent = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

  protected Vector2 pixelScrollPos = new Vector2(0.0f, 0.0f);
  protected Vector2 scrollPos = new Vector2(0.0f, 0.0f);
  protected Vector2 axisMinLabelInterval = new Vector2(1.0f, 1.0f);

  /// <summary>
  /// Starts as All, so the first GUI pass lays out everything.
  /// </summary>
  private LayoutFlags layoutFlags = LayoutFlags.All;

  /// <summary>
  /// The same 0.03 that ResetAll restores.
  /// </summary>
  private float xAxisZoomLevel = 0.03f;

  /// <summary>
  /// The minimum is the visible graph size (zoom 0). The maximum is the pixel size at full ranged
  /// zoom.
  /// </summary>
  protected Vector2 maxGraphPixelExtent = new Vector2(0, 0);
  protected Vector2 minGraphPixelExtent = new Vector2(0, 0);

  protected Vector2 lastMousePosition = new Vector2(0.0f, 0.0f);

  protected int yAxisSelectionBorderTitleFontSize = 16;
  protected int baseLineTitleFontSize = 16;

  protected TeldeTix.UnityEngine.GUIStyle yAxisSelectionBorderTitleStyle = new TeldeTix.UnityEngine.GUIStyle();
  protected TeldeTix.UnityEngine.GUIStyle baseLineTitleStyle = new TeldeTix.UnityEngine.GUIStyle();
  protected TextAnchor yAxisSelectionFirstBorderTitleAlignment = TextAnchor.LowerRight;
  protected TextAnchor yAxisSelectionSecondBorderTitleAlignment = TextAnchor.LowerRight;
  protected Rect yAxisSelectionFirstBorderTitleRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
  protected Rect yAxisSelectionSecondBorderTitleRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
  protected Rect baseLineTitleRect = new Rect(0.0f, 0.0f, 0.0f, 0.0f);

  private Vector2 axisLabelPixelInterval = Vector2.zero;

  private bool hasXAxisControls = true;
  private bool hasYAxisControls = true;

  private bool xAxisZoomControlIsRanged = true;
  private bool yAxisZoomControlIsRanged = true;

  private float yAxisZoomMaxLevel = 1.0f;

  /// <summary>
  /// Headroom, in X data units, added past the newest live data and used as the threshold for
  /// centring it.
  /// </summary>
  private float xAxisMaxIncreaseAmount = 30.0f;

  private DataRange xAxisDataRange = DataRange.Default;
  private DataRange yAxisDataRange = DataRange.Default;

  private readonly Dictionary<string, GraphLineRegistryEntry> graphLineRegistry = new Dictionary<string, GraphLineRegistryEntry>();

  private string lastStatusDescription = string.Empty;
  /// <summary>
  /// A line needs more samples than this before the start-up Auto range ends.
  /// </summary>
  private readonly int dataSamplesCountEnoughForAutoRange = 20;

  /// <summary>
  /// Whether the view follows new data on each axis; cleared while the user scrolls away from it.
  /// </summary>
  private bool autoScrollingXAxis = true;
  private bool autoScrollingYAxis = true;

  /// <summary>
  /// Zoom bars take 30% of the available length. Controls are spaced 10 px apart. Base line dashes
  /// are 3 px on and 2 px off.
  /// </summary>
  protected static readonly float xAxisZoombarPercentX = 0.3f;
  protected static readonly float yAxisZoombarPercentY = 0.3f;
  protected static readonly float controlSpacing = 10.0f;
  protected static readonly int baseLineSegmentSize = 3;
  protected static readonly int baseLineSegmentSpacing = 2;
  #endregion
  //-----------------------------------------------------------------------------
}
