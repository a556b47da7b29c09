/*
 * Places value labels and grid decoration along one edge of a rectangular graph.
 * PreCalculateAxisLabels measures the two end labels, stores the larger size as
 * FixedLabelPixelSize and shrinks GraphBounds so labels hanging over the edges still fit.
 * CalculateAndLayoutAxisLabels then tries ever finer tick spacings through Calc, rebuilding the
 * caller's list as first label, intermediaries and last label, and writes the chosen spacing into
 * LabelInterval. The stripe and line methods read LabelInterval and each label's AlignedValue to
 * fill the gaps between ticks. Each position maps a value's fraction of [AxisMin, AxisMax] onto
 * the axis's extent of GraphBounds, with the label centred on that point.
 */
using System;
using System.Collections.Generic;
using TeldeTix.UnityEngine;
using UnityEngine;

public static class GraphSiteUtils
{
  /// <summary>
  /// Vertical placements run the axis along GraphBounds' height and put labels on its left or right
  /// edge; horizontal ones run it along the width and put labels on its top or bottom edge.
  /// </summary>
  public enum AxisPlacement
  {
    VerticalRight,
    VerticalLeft,
    HorizontalBottom,
    HorizontalTop
  }

  /// <summary>
  /// Shared settings passed by value to most methods; the methods taking it by ref write
  /// FixedLabelPixelSize, GraphBounds or LabelInterval back for later calls.
  /// </summary>
  public struct AxisParameters
  {
    public Func<float, string> FormatLabel { get; set; }
    /// <summary>
    /// Gives each label's initial Visible flag, combined with the first/last visibility flags for
    /// the end labels.
    /// </summary>
    public Func<float, bool> CanShowLabelAt { get; set; }
    /// <summary>
    /// Written by PreCalculateAxisLabels; layout then gives every label this size instead of its
    /// measured one.
    /// </summary>
    public Vector2 FixedLabelPixelSize { get; set; }
    public TeldeTix.UnityEngine.GUIStyle LabelStyle { get; set; }
    public float LabelPaddingX { get; set; }
    /// <summary>
    /// When set, LabelPaddingX is a fraction of the label width per side, so it must stay below 0.5
    /// or the width divisor reaches zero or goes negative.
    /// </summary>
    public bool LabelPaddingXIsPercent { get; set; }
    public float LabelPaddingY { get; set; }
    public bool LabelPaddingYIsPercent { get; set; }
    public bool LabelBackgroundShrinkingAllowed { get; set; }
    /// <summary>
    /// An increment below 10 to the power of minus this value ends the spacing search.
    /// </summary>
    public int LabelPrecision { get; set; }
    public bool IntermediaryLabelsVisible { get; set; }
    public bool FirstLabelVisible { get; set; }
    public bool LastLabelVisible { get; set; }
    public float LabelExtraPixelSpacing { get; set; }
    /// <summary>
    /// When non-null, only spacings that put a tick exactly on this value are accepted.
    /// </summary>
    public float? RangeMidpoint { get; set; }
    public bool AxisFlipped { get; set; }
    public float AxisMin { get; set; }
    public float AxisMax { get; set; }
    /// <summary>
    /// Width or height may be negative; the methods flip start and length where they need a
    /// positive extent.
    /// </summary>
    public Rect GraphBounds { get; set; }
    public AxisPlacement AxisPlacement { get; set; }
    public int NumIntermediaryGridLines { get; set; }
    /// <summary>
    /// Tick spacing in axis units, written by CalculateAndLayoutAxisLabels and read by the grid
    /// stripe and line methods.
    /// </summary>
    public float LabelInterval { get; set; }
  }

  public struct AxisLabelParameters
  {
    public Vector2 LabelPixelSize { get; set; }
    public float AxisValue { get; set; }
  }

  public struct AxisLabelLayoutParameters
  {
    public float GridLine { get; set; }
    public Vector2 LabelPixelPos { get; set; }
  }

  /// <summary>
  /// Value is the label's real axis value, AlignedValue the rounded tick value the grid methods
  /// start from, GridLine the pixel coordinate along the axis, and Location the top-left corner in
  /// pixels.
  /// </summary>
  public interface IAxisLabel
  {
    bool Visible { get; set; }

    string Text { get; set; }
    float Value { get; set; }
    float AlignedValue { get; set; }
    float GridLine { get; set; }

    Vector2 Location { get; set; }
    Vector2 Size { get; set; }
  }

  public static Rect GetRect(this IAxisLabel axisLabel)
  {
    return new Rect(axisLabel.Location.x, axisLabel.Location.y, axisLabel.Size.x, axisLabel.Size.y);
  }

  /// <summary>
  /// The struct is passed by value, so the caller must keep the returned copy, as in axisLabel =
  /// axisLabel.SetRect(rect).
  /// </summary>
  public static T SetRect<T>(this T axisLabel, Rect labelRect) where T : struct, IAxisLabel
  {
    axisLabel.Location = new Vector2(labelRect.x, labelRect.y);
    axisLabel.Size = new Vector2(labelRect.width, labelRect.height);
    return axisLabel;
  }

  public static void LayoutAxisLabel(AxisParameters axisParameters, AxisLabelParameters axisLabelParameters,
    out AxisLabelLayoutParameters axisLabelLayoutParameters)
  {
    axisLabelLayoutParameters = new AxisLabelLayoutParameters();

    //calculate normalized position
    float T = axisParameters.AxisFlipped
      ? (axisParameters.AxisMax - axisLabelParameters.AxisValue) / (axisParameters.AxisMax - axisParameters.AxisMin)
      : (axisLabelParameters.AxisValue - axisParameters.AxisMin) / (axisParameters.AxisMax - axisParameters.AxisMin);

    float AXIS_LENGTH = axisParameters.GraphBounds.width;
    float AXIS_START = axisParameters.GraphBounds.x;
    float NON_AXIS_LENGTH = axisParameters.GraphBounds.height;
    float NON_AXIS_START = axisParameters.GraphBounds.y;
    // Makes the cross-axis extent positive, so a rect of height -50 at y=300 becomes height 50 at
    // y=250.
    if (NON_AXIS_LENGTH < 0)
    {
      NON_AXIS_LENGTH = -NON_AXIS_LENGTH;
      NON_AXIS_START -= NON_AXIS_LENGTH;
    }

    Vector2 TL;
    // The axis extent stays unnormalised, so a negative length lays values out in the opposite
    // pixel direction.
    if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft ||
        axisParameters.AxisPlacement == AxisPlacement.VerticalRight)
    {
      AXIS_LENGTH = axisParameters.GraphBounds.height;
      AXIS_START = axisParameters.GraphBounds.y;
      NON_AXIS_LENGTH = axisParameters.GraphBounds.width;
      NON_AXIS_START = axisParameters.GraphBounds.x;
      if (NON_AXIS_LENGTH < 0)
      {
        NON_AXIS_LENGTH = -NON_AXIS_LENGTH;
        NON_AXIS_START -= NON_AXIS_LENGTH;
      }

      //align on the left vertical axis
      TL.x = axisParameters.AxisPlacement == AxisPlacement.VerticalLeft
        ? NON_AXIS_START - axisLabelParameters.LabelPixelSize.x / 2
        : NON_AXIS_START + NON_AXIS_LENGTH - axisLabelParameters.LabelPixelSize.x / 2;
      // Half the label's height is subtracted so the label is centred on its grid line.
      TL.y = AXIS_START + T * AXIS_LENGTH -
             axisLabelParameters.LabelPixelSize.y / 2;
    }
    else
    {
      //align on the bottom horizontal axis
      TL.y = axisParameters.AxisPlacement == AxisPlacement.HorizontalTop
        ? NON_AXIS_START - axisLabelParameters.LabelPixelSize.y / 2
        : NON_AXIS_START + NON_AXIS_LENGTH - axisLabelParameters.LabelPixelSize.y / 2;
      TL.x = AXIS_START + T * AXIS_LENGTH -
             axisLabelParameters.LabelPixelSize.x / 2;
    }

    axisLabelLayoutParameters.LabelPixelPos = TL;
    // GridLine is the unshifted centre, unlike LabelPixelPos, which is the label's top-left
    // corner.
    axisLabelLayoutParameters.GridLine = AXIS_START + T * AXIS_LENGTH;
  }

  /// <summary>
  /// Overwrites the label's measured size with FixedLabelPixelSize, so all labels share one size
  /// and collision tests compare equal boxes.
  /// </summary>
  public static void LayoutAxisLabel<T>(AxisParameters axisParameters, ref T axisLabel) where T : struct, IAxisLabel
  {
    axisLabel.Size = axisParameters.FixedLabelPixelSize;
    LayoutAxisLabel(axisParameters, new AxisLabelParameters()
    {
      AxisValue = axisLabel.Value,
      LabelPixelSize = axisLabel.Size
    }, out AxisLabelLayoutParameters axisLabelLayoutParameters);
    axisLabel.GridLine = axisLabelLayoutParameters.GridLine;
    axisLabel.Location = axisLabelLayoutParameters.LabelPixelPos;
  }

  /// <summary>
  /// Returns false when the chosen spacing crowds the labels, so the caller can stop refining.
  /// Labels are copied out, laid out and written back, because T is a struct.
  /// </summary>
  public static bool TryLayoutAxisLabels<T>(AxisParameters axisParameters, IList<T> axisLabels)
    where T : struct, IAxisLabel
  {
    // Needs at least the first and last label.
    if (axisLabels.Count < 2)
    {
      return false;
    }

    //first layout the first and last labels and discard if they collide, now first=0; last=count-1; mid=[1..count-2] A_WAD_P_R_415
    T axisLabel = axisLabels[0];
    LayoutAxisLabel(axisParameters, ref axisLabel);
    axisLabels[0] = axisLabel;
    axisLabel = axisLabels[axisLabels.Count - 1];
    LayoutAxisLabel(axisParameters, ref axisLabel);
    axisLabels[axisLabels.Count - 1] = axisLabel;
    // If both end labels are visible and overlap, the spacing is rejected outright.
    if (axisLabels[0].Visible)
    {
      if (axisLabels[axisLabels.Count - 1].Visible &&
          AxisLabelsIntersect(axisParameters, axisLabels[0], axisLabels[axisLabels.Count - 1]))
      {
        return false;
      }
    }

    if (axisLabels.Count == 2)
    {
      return true;
    }

    float AXIS_LENGTH = axisParameters.GraphBounds.width;
    float AXIS_START = axisParameters.GraphBounds.x;
    if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft ||
        axisParameters.AxisPlacement == AxisPlacement.VerticalRight)
    {
      AXIS_LENGTH = axisParameters.GraphBounds.height;
      AXIS_START = axisParameters.GraphBounds.y;
    }

    // Normalised so the bounds checks below compare against a positive extent.
    if (AXIS_LENGTH < 0)
    {
      AXIS_LENGTH = -AXIS_LENGTH;
      AXIS_START -= AXIS_LENGTH;
    }

    for (int i = 1; i < axisLabels.Count - 1; i++)
    {
      axisLabel = axisLabels[i];
      LayoutAxisLabel(axisParameters, ref axisLabel);

      //check if this new label intersects any previously added labels
      for (int j = 1; j < i; j++)
      {
        var tempLabel = axisLabels[j];
        if (AxisLabelsIntersect(axisParameters, axisLabel, tempLabel))
          //if so then return false so that we can recalculate at higher precision
        {
          return false;
        }
      }

      //check if we can discard the new label because either it is not visible
      if (!axisLabel.Visible)
      {
        axisLabels[i] = axisLabel;
        continue;
      }

      //or it intersects the first label
      if (axisLabels[0].Visible && AxisLabelsIntersect(axisParameters, axisLabels[0], axisLabel))
      {
        axisLabel.Visible = false;
      }
      else if (axisLabels[axisLabels.Count - 1].Visible &&
               AxisLabelsIntersect(axisParameters, axisLabels[axisLabels.Count - 1], axisLabel))
      {
        axisLabel.Visible = false;
      }
      else if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft ||
               axisParameters.AxisPlacement == AxisPlacement.VerticalRight)
      {
        // On a vertical axis, a label that pokes past an end is hidden only if that end's label is
        // visible; otherwise it may overhang.
        if (axisLabel.Location.y < AXIS_START)
        {
          if (axisLabels[0].Visible)
          {
            axisLabel.Visible = false;
          }
        }
        else if (axisLabel.Location.y + axisLabel.Size.y > AXIS_START + AXIS_LENGTH)
        {
          if (axisLabels[axisLabels.Count - 1].Visible)
          {
            axisLabel.Visible = false;
          }
        }
      }
      else if (axisLabel.Location.x < AXIS_START)
      {
        axisLabel.Visible = false;
      }
      else if (axisLabel.Location.x + axisLabel.Size.x > AXIS_START + AXIS_LENGTH)
      {
        axisLabel.Visible = false;
      }

      axisLabels[i] = axisLabel;
    }

    return true;
  }

  /// <summary>
  /// Appends one label for each tick Calc produced, stepping from graphAxis.min upward, or from
  /// graphAxis.max downward when the axis is flipped. Ticks outside [AxisMin, AxisMax] are skipped.
  /// Example: min 0, increment 25, four labels, flipped false gives 0, 25, 50, 75.
  /// </summary>
  public static void CalculateIntermediaryAxisLabels<T>(AxisParameters axisParameters, IList<T> axisLabels,
    Calc.GraphAxis graphAxis) where T : struct, IAxisLabel
  {
    var labelRect = new Rect(0, 0, 0, 0);
    // A single struct is reused; each Add stores a copy, so changing it later does not affect
    // labels already added.
    var axisLabel = new T();
    for (int i = 0; i < graphAxis.numLabels; i++)
    {
      float axisValue = !axisParameters.AxisFlipped
        ? graphAxis.min + graphAxis.increment * i
        : graphAxis.max - graphAxis.increment * i;

      if (axisValue < axisParameters.AxisMin || axisValue > axisParameters.AxisMax)
      {
        continue; //off the graph
      }

      axisLabel.Text = axisParameters.FormatLabel(axisValue);
      axisLabel.Value = axisValue;
      // Intermediaries sit exactly on ticks, so Value and AlignedValue match.
      axisLabel.AlignedValue = axisValue;
      axisLabel.Visible = axisParameters.CanShowLabelAt(axisLabel.Value);
      // Only width and height of labelRect are set, so Location stays at the origin until layout.
      CalculateAxisLabelSize(axisParameters, axisLabel.Text, ref labelRect);
      axisLabel = axisLabel.SetRect(labelRect);
      axisLabels.Add(axisLabel);
    }
  }

  /// <summary>
  /// Sizes a label box around the measured text while keeping the background texture's aspect
  /// ratio. Example: 64x32 background (aspect 2), text 50x20, padding 5 and 4 px: width 60, raised
  /// to 64 if shrinking is not allowed, height 32, which beats the minimum of 28.
  /// </summary>
  public static void CalculateAxisLabelSize(AxisParameters axisParameters, string labelText, ref Rect labelRect)
  {
    Vector2 labelSize = axisParameters.LabelStyle.CalcSize(new UnityEngine.GUIContent(labelText));
    if (axisParameters.LabelPaddingXIsPercent)
    {
      // Percent padding divides, so 80 px of text with 0.1 padding becomes 80 / 0.8 = 100 px.
      labelRect.width = labelSize.x / (1.00f - 2 * axisParameters.LabelPaddingX);
    }
    else
    {
      labelRect.width = labelSize.x + 2 * axisParameters.LabelPaddingX;
    }

    //take background aspect ratio into account
    Vector2 backgroundSize = new Vector2(axisParameters.LabelStyle.normal.background.width,
      axisParameters.LabelStyle.normal.background.height);
    float bgAspect = backgroundSize.x / backgroundSize.y;
    if (!axisParameters.LabelBackgroundShrinkingAllowed && labelRect.width < backgroundSize.x)
    {
      labelRect.width = backgroundSize.x;
    }

    labelRect.height = labelRect.width / bgAspect;
    float minLabelHeight = labelSize.y + axisParameters.LabelPaddingY * 2;
    if (axisParameters.LabelPaddingYIsPercent)
    {
      minLabelHeight = labelSize.y / (1.00f - 2 * axisParameters.LabelPaddingY);
    }

    // If the height from the aspect ratio is too short for the text, the height is raised and the
    // width recomputed. Example: text height 30 with 4 px padding needs 38, so a 64x32 box becomes
    // 76x38.
    if (labelRect.height < minLabelHeight)
    {
      labelRect.height = minLabelHeight;
      labelRect.width = labelRect.height * bgAspect;
    }
  }

  /// <summary>
  /// Expects the first and last labels from PreCalculateAxisLabels as the list's ends. Starting
  /// from three increments, it asks Calc for ever finer axes and keeps the last one whose labels
  /// laid out. Once a layout fails or the increment gets below the precision limit, it rebuilds
  /// from that last good axis and stops.
  /// </summary>
  public static void CalculateAndLayoutAxisLabels<T>(ref AxisParameters axisParameters, IList<T> axisLabels)
    where T : struct, IAxisLabel
  {
    //safety
    if (axisLabels.Count < 2)
    {
      axisLabels.Clear();
      return;
    }

    //try all sensible intervals
    Calc.GraphAxis successfulGraphAxis = new Calc.GraphAxis();
    // Raised to 3 before the first request.
    int increments = 2;
    bool finished = false;
    while (true)
    {
      // Only used as-is once finished is set; until then it is replaced by a fresh axis below.
      var graphAxis = successfulGraphAxis;

      // Find suitable labels
      if (!finished)
      {
        increments += 1;
        graphAxis = Calc.GetGraphAxisParams(axisParameters.AxisMin, axisParameters.AxisMax, increments, 0,
          axisParameters.RangeMidpoint != null);
        // When the increment gets too fine, continue re-enters the loop with the last good axis
        // and the search step skipped.
        finished = graphAxis.increment < Mathf.Pow(10,
          -axisParameters.LabelPrecision); //much finer precision does not show on the axis
        if (finished)
        {
          continue;
        }

        // We require that the midpoint is shown, no extra precision asked for (G_ABC_P_R_SSV2-1145)
        if (axisParameters.RangeMidpoint != null && graphAxis.increment != 0)
        {
          // The midpoint must be a whole number of increments. Example: midpoint 50 with increment
          // 20 gives 2.5 and is skipped; increment 25 gives 2 and is accepted. Negative ratios are
          // rounded with Ceil instead.
          float exact_min_ticks = axisParameters.RangeMidpoint.Value / graphAxis.increment;
          if (exact_min_ticks >= 0 && !Mathf.Approximately(exact_min_ticks - Mathf.Floor(exact_min_ticks), 0) ||
              exact_min_ticks < 0 && !Mathf.Approximately(exact_min_ticks - Mathf.Ceil(exact_min_ticks), 0))
          {
            continue;
          }
        }
      }

      var firstLabel = axisLabels[0];
      var lastLabel = axisLabels[axisLabels.Count - 1];

      // End labels keep their real Value but align to the rounded axis ends, which the grid
      // methods use as their start points.
      firstLabel.AlignedValue = !axisParameters.AxisFlipped ? graphAxis.min : graphAxis.max;
      lastLabel.AlignedValue = !axisParameters.AxisFlipped ? graphAxis.max : graphAxis.min;
      // The list is rebuilt on every pass as first, intermediaries, last, which is the order
      // TryLayoutAxisLabels relies on.
      axisLabels.Clear();
      axisLabels.Add(firstLabel);
      CalculateIntermediaryAxisLabels(axisParameters, axisLabels, graphAxis);
      axisLabels.Add(lastLabel);

      // Written back through the ref parameter for the grid methods.
      axisParameters.LabelInterval = graphAxis.increment;

      if (finished)
      {
        // On the final pass a failed layout leaves no labels at all.
        if (TryLayoutAxisLabels(axisParameters, axisLabels))
        {
          //finally successful generating axis labels
          break;
        }

        axisLabels.Clear();
        return;
      }

      // A failure here marks the search done; the next pass rebuilds with successfulGraphAxis,
      // which still holds the last axis that fitted.
      finished = !TryLayoutAxisLabels(axisParameters, axisLabels);
      if (!finished)
      {
        successfulGraphAxis = graphAxis;
      }
    }
  }

  /// <summary>
  /// Builds placeholder first and last labels at the axis ends, records the larger of their sizes
  /// as FixedLabelPixelSize, and shrinks GraphBounds by half that size where labels hang over. Must
  /// run before CalculateAndLayoutAxisLabels.
  /// </summary>
  public static void PreCalculateAxisLabels<T>(ref AxisParameters axisParameters, IList<T> axisLabels)
    where T : struct, IAxisLabel
  {
    Vector2 max = new Vector2(0, 0);
    axisLabels.Clear();

    //add first temp
    var axisLabel = new T();
    float axisValue = !axisParameters.AxisFlipped ? axisParameters.AxisMin : axisParameters.AxisMax;
    string labelText = axisParameters.FormatLabel(axisValue);
    Rect labelRect = new Rect(0, 0, 0, 0);
    CalculateAxisLabelSize(axisParameters, labelText, ref labelRect);
    axisLabel.Text = labelText;
    axisLabel = axisLabel.SetRect(labelRect);
    axisLabel.Value = axisValue;
    // The first label is shown only if FirstLabelVisible and CanShowLabelAt both allow it.
    axisLabel.Visible = axisParameters.FirstLabelVisible && axisParameters.CanShowLabelAt(axisLabel.Value);
    axisLabels.Add(axisLabel);
    if (max.y < labelRect.height)
    {
      max.y = labelRect.height;
    }

    if (max.x < labelRect.width)
    {
      max.x = labelRect.width;
    }

    //add last temp
    axisValue = !axisParameters.AxisFlipped ? axisParameters.AxisMax : axisParameters.AxisMin;
    labelText = axisParameters.FormatLabel(axisValue);
    labelRect = new Rect(0, 0, 0, 0);
    CalculateAxisLabelSize(axisParameters, labelText, ref labelRect);
    // Reuses the first label's struct; every field is overwritten before the copy is added.
    axisLabel = axisLabel.SetRect(labelRect);
    axisLabel.Text = labelText;
    axisLabel.Value = axisValue;
    axisLabel.Visible = axisParameters.LastLabelVisible && axisParameters.CanShowLabelAt(axisLabel.Value);
    axisLabels.Add(axisLabel);
    if (max.y < labelRect.height)
    {
      max.y = labelRect.height;
    }

    if (max.x < labelRect.width)
    {
      max.x = labelRect.width;
    }

    // Stored before the signs change below, so FixedLabelPixelSize stays positive.
    axisParameters.FixedLabelPixelSize = max;

    var orthPos = axisParameters.GraphBounds;
    // Sizes take the rect's signs so that shrinking reduces the magnitude of a negative width or
    // height too.
    if (orthPos.width < 0)
    {
      max.x = -max.x;
    }

    if (orthPos.height < 0)
    {
      max.y = -max.y;
    }

    // Labels are centred on edges, so only half of each label overhangs. Example: bounds
    // (0,0,400,300), VerticalLeft, size 40x20, all labels visible gives x 20, width 380, y 10,
    // height 280.
    if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft ||
        axisParameters.AxisPlacement == AxisPlacement.VerticalRight)
    {
      if (axisParameters.FirstLabelVisible || axisParameters.LastLabelVisible ||
          axisParameters.IntermediaryLabelsVisible)
      {
        // Only a left-edge axis moves x; a right-edge axis just loses width.
        if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft)
        {
          orthPos.x += max.x / 2;
        }

        orthPos.width -= max.x / 2;
      }

      if (axisParameters.FirstLabelVisible)
      {
        orthPos.y += max.y / 2;
        orthPos.height -= max.y / 2;
      }

      if (axisParameters.LastLabelVisible)
      {
        orthPos.height -= max.y / 2;
      }
    }
    else if (axisParameters.AxisPlacement == AxisPlacement.HorizontalTop ||
             axisParameters.AxisPlacement == AxisPlacement.HorizontalBottom)
    {
      if (axisParameters.FirstLabelVisible || axisParameters.LastLabelVisible ||
          axisParameters.IntermediaryLabelsVisible)
      {
        if (axisParameters.AxisPlacement == AxisPlacement.HorizontalTop)
        {
          // A top axis shifts the rect down; a bottom axis only loses height.
          orthPos.y += max.y / 2;
        }

        orthPos.height -= max.y / 2;
      }

      if (axisParameters.FirstLabelVisible)
      {
        orthPos.x += max.x / 2;
        orthPos.width -= max.x / 2;
      }

      if (axisParameters.LastLabelVisible)
      {
        orthPos.width -= max.x / 2;
      }
    }

    axisParameters.GraphBounds = orthPos;
  }

  /// <summary>
  /// Fills alternate gaps between sub-grid lines with stripes spanning the whole cross extent.
  /// Spacing in pixels is LabelInterval / (N + 1) / range * axis length. Example: interval 10, N 1,
  /// range 0..100, length 500 gives 25 px.
  /// </summary>
  public static void CalculateAndlayoutIntermediaryGridStripes<T>(AxisParameters axisParameters, IList<T> axisLabels,
    IList<Rect> intermediaryGridStripes) where T : struct, IAxisLabel
  {
    intermediaryGridStripes.Clear();
    if (axisParameters.NumIntermediaryGridLines <= 0)
    {
      return;
    }

    float AXIS_LENGTH = axisParameters.GraphBounds.width;
    float AXIS_START = axisParameters.GraphBounds.x;
    float NON_AXIS_LENGTH = axisParameters.GraphBounds.height;
    float NON_AXIS_START = axisParameters.GraphBounds.y;
    if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft ||
        axisParameters.AxisPlacement == AxisPlacement.VerticalRight)
    {
      AXIS_LENGTH = axisParameters.GraphBounds.height;
      AXIS_START = axisParameters.GraphBounds.y;
      NON_AXIS_LENGTH = axisParameters.GraphBounds.width;
      NON_AXIS_START = axisParameters.GraphBounds.x;
    }

    if (NON_AXIS_LENGTH < 0)
    {
      NON_AXIS_LENGTH = -NON_AXIS_LENGTH;
      NON_AXIS_START -= NON_AXIS_LENGTH;
    }

    // Calculate the interval between grid lines
    float intervalBetweenGridLines =
      axisParameters.LabelInterval / (axisParameters.NumIntermediaryGridLines + 1);
    intervalBetweenGridLines /= axisParameters.AxisMax - axisParameters.AxisMin;
    intervalBetweenGridLines *= AXIS_LENGTH;

    // Draw nothing if the stripes are too small
    if (Mathf.Abs(intervalBetweenGridLines) < 1)
    {
      return;
    }

    // Set the grid lines
    for (int i = 0; i < axisLabels.Count; i++)
    {
      var axisLabel = axisLabels[i];

      int j = 0;
      // Starts one sub-interval past the label's aligned pixel position; each stripe covers
      // [centre - interval, centre].
      float curGridLineCenter = intervalBetweenGridLines + AXIS_START +
                                (axisParameters.AxisFlipped
                                  ? axisParameters.AxisMax - axisLabel.AlignedValue
                                  : axisLabel.AlignedValue - axisParameters.AxisMin) /
                                (axisParameters.AxisMax - axisParameters.AxisMin) *
                                AXIS_LENGTH;
      // Steps two intervals, so stripes alternate. Integer division gives one stripe per label for
      // N = 1 or 2, and two for N = 3.
      for (; j < (axisParameters.NumIntermediaryGridLines + 1) / 2;
        curGridLineCenter += intervalBetweenGridLines * 2, j++)
      {
        float minGraphPoint, maxGraphPoint;
        // Negative spacing, from a negative axis length, mirrors the positive branch with the
        // comparisons reversed.
        if (intervalBetweenGridLines < 0)
        {
          float curGridMaxPos = curGridLineCenter;
          if (curGridMaxPos > AXIS_START)
          {
            continue;
          }

          if (curGridMaxPos <= AXIS_START + AXIS_LENGTH)
          {
            curGridMaxPos = AXIS_START + AXIS_LENGTH - 1;
          }

          float curGridMinPos = curGridLineCenter - intervalBetweenGridLines;
          if (curGridMinPos > AXIS_START)
          {
            curGridMinPos = AXIS_START;
          }
          else if (curGridMinPos <= AXIS_START + AXIS_LENGTH)
          {
            break;
          }

          minGraphPoint = curGridMinPos;
          maxGraphPoint = curGridMaxPos;
        }
        else
        {
          float curGridMaxPos = curGridLineCenter;
          // A stripe ending before the axis start is skipped; one reaching past the end is clipped
          // to the last pixel.
          if (curGridMaxPos < AXIS_START)
          {
            continue;
          }

          if (curGridMaxPos >= AXIS_START + AXIS_LENGTH)
          {
            curGridMaxPos = AXIS_START + AXIS_LENGTH - 1;
          }

          float curGridMinPos = curGridLineCenter - intervalBetweenGridLines;
          if (curGridMinPos < AXIS_START)
          {
            curGridMinPos = AXIS_START;
          }
          else if (curGridMinPos >= AXIS_START + AXIS_LENGTH)
          {
            break;
          }

          minGraphPoint = curGridMinPos;
          maxGraphPoint = curGridMaxPos;
        }

        // Rect needs a positive height or width, whatever the direction of the spacing.
        if (minGraphPoint > maxGraphPoint)
        {
          var tmp = minGraphPoint;
          minGraphPoint = maxGraphPoint;
          maxGraphPoint = tmp;
        }

        if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft ||
            axisParameters.AxisPlacement == AxisPlacement.VerticalRight)
        {
          intermediaryGridStripes.Add(new Rect(NON_AXIS_START, minGraphPoint, NON_AXIS_LENGTH,
            maxGraphPoint - minGraphPoint));
        }
        else
        {
          intermediaryGridStripes.Add(new Rect(minGraphPoint, NON_AXIS_START, maxGraphPoint - minGraphPoint,
            NON_AXIS_LENGTH));
        }
      }
    }
  }

  /// <summary>
  /// Emits N evenly spaced pixel coordinates after each label's aligned position, skipping those
  /// before the axis start and stopping at the axis end. Same spacing and sub-pixel cutoff as the
  /// stripe method, but the extent is not normalised.
  /// </summary>
  public static void CalculateAndlayoutIntermediaryGridLines<T>(AxisParameters axisParameters, IList<T> axisLabels,
    IList<float> intermediaryGridLines) where T : struct, IAxisLabel
  {
    intermediaryGridLines.Clear();
    if (axisParameters.NumIntermediaryGridLines <= 0)
    {
      return;
    }

    float AXIS_LENGTH = axisParameters.GraphBounds.width;
    float AXIS_START = axisParameters.GraphBounds.x;
    if (axisParameters.AxisPlacement == AxisPlacement.VerticalLeft ||
        axisParameters.AxisPlacement == AxisPlacement.VerticalRight)
    {
      AXIS_LENGTH = axisParameters.GraphBounds.height;
      AXIS_START = axisParameters.GraphBounds.y;
    }

    // Calculate the interval between grid lines
    float intervalBetweenGridLines =
      axisParameters.LabelInterval / (axisParameters.NumIntermediaryGridLines + 1);
    intervalBetweenGridLines /= axisParameters.AxisMax - axisParameters.AxisMin;
    intervalBetweenGridLines *= AXIS_LENGTH;

    // Draw nothing if the stripes are too small
    if (Mathf.Abs(intervalBetweenGridLines) < 1)
    {
      return;
    }

    // Set the grid lines
    for (int i = 0; i < axisLabels.Count; i++)
    {
      var axisLabel = axisLabels[i];

      int j = 0;
      float curGridLineCenter = intervalBetweenGridLines + AXIS_START +
                                (axisParameters.AxisFlipped
                                  ? axisParameters.AxisMax - axisLabel.AlignedValue
                                  : axisLabel.AlignedValue - axisParameters.AxisMin) /
                                (axisParameters.AxisMax - axisParameters.AxisMin) * AXIS_LENGTH;
      for (; j < axisParameters.NumIntermediaryGridLines;
        curGridLineCenter += intervalBetweenGridLines, j++)
      {
        if (intervalBetweenGridLines < 0)
        {
          if (curGridLineCenter > AXIS_START)
          {
            continue;
          }

          if (curGridLineCenter > AXIS_START + AXIS_LENGTH)
          {
            intermediaryGridLines.Add(curGridLineCenter);
          }
          else
          {
            break;
          }
        }
        else
        {
          if (curGridLineCenter < AXIS_START)
          {
            continue;
          }

          if (curGridLineCenter < AXIS_START + AXIS_LENGTH)
          {
            intermediaryGridLines.Add(curGridLineCenter);
          }
          else
          {
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Each label's box is widened by its own parameters' LabelExtraPixelSpacing on every side before
  /// testing. Example: spacing 2 makes boxes 3 px apart overlap by 1 px.
  /// </summary>
  public static bool AxisLabelsIntersect<T>(AxisParameters firstLabelAxisParameters, T firstAxisLabel,
    AxisParameters secondLabelAxisParameters, T secondAxisLabel) where T : IAxisLabel
  {
    //labels intersect if rectangles intersect
    var r0 = new Rect(firstAxisLabel.Location.x - firstLabelAxisParameters.LabelExtraPixelSpacing,
      firstAxisLabel.Location.y - firstLabelAxisParameters.LabelExtraPixelSpacing,
      firstAxisLabel.Size.x + firstLabelAxisParameters.LabelExtraPixelSpacing * 2,
      firstAxisLabel.Size.y + firstLabelAxisParameters.LabelExtraPixelSpacing * 2);
    var r1 = new Rect(secondAxisLabel.Location.x - secondLabelAxisParameters.LabelExtraPixelSpacing,
      secondAxisLabel.Location.y - secondLabelAxisParameters.LabelExtraPixelSpacing,
      secondAxisLabel.Size.x + secondLabelAxisParameters.LabelExtraPixelSpacing * 2,
      secondAxisLabel.Size.y + secondLabelAxisParameters.LabelExtraPixelSpacing * 2);
    return Calc.RectsIntersectStrict(r0, r1);
  }

  /// <summary>
  /// Convenience overload where both labels share one set of parameters.
  /// </summary>
  public static bool AxisLabelsIntersect<T>(AxisParameters axisParameters, T firstAxisLabel, T secondAxisLabel)
    where T : IAxisLabel
  {
    return AxisLabelsIntersect(axisParameters, firstAxisLabel, axisParameters, secondAxisLabel);
  }
}
