/*
 * Stores 2D samples for one graph line, converts the visible ones to pixel positions inside a
 * drawing rectangle, and draws them either as rotated GUI boxes or as GL lines or triangle strips.
 * AddPoint records each sample, updates the running average, the data box and the non-fake index
 * bookkeeping, and appends a pixel point straight away when the sample lands at the end of the
 * list. Most setters instead raise rebuildTransformedData or calcVisiblePointRange. Both render
 * methods consume those flags first: they recompute the visible index range, then rebuild the
 * whole pixel array, and only then emit geometry. Pixel entries with negative y are separators
 * that both renderers skip, which is how gaps caused by clipping are expressed. The legend is laid
 * out lazily next to the first pixel point whenever legendNeedsLayout is set.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TeldeTix.UnityEngine;


public class GraphLine : GraphLineBase
{
    /// <summary>
    /// Samples in arrival order. They are kept sorted by x only through the insertion path in
    /// AddPoint, and FindDataSampleIndex's binary search depends on that order.
    /// </summary>
    private List<DataSample> data = new List<DataSample>();
    /// <summary>
    /// Pixel positions relative to drawingRect. Only the first activeTransformedPointsCount entries
    /// are live, and the entry at count-1 mirrors the newest point so that the next
    /// AddTransformedDataPoint can overwrite it. Entries with negative y are separators.
    /// </summary>
    private Vector2[] transformedData;
    /// <summary>
    /// Colour of the segment that starts at the same index in transformedData. The renderers read
    /// it once per segment.
    /// </summary>
    protected Color[] activeSegmentsColors;
    protected int activeTransformedPointsCount = 0;
    /// <summary>
    /// Mean y of non-fake samples, recomputed from sumOfYValues on each non-fake AddPoint.
    /// </summary>
    private float averageYValue = 0;
    private float sumOfYValues = 0;
    protected bool rebuildTransformedData = false;
    protected bool calcVisiblePointRange = false;
    protected float xAxisOffset = 0; // difference on the X axis from real time to graph time
    /// <summary>
    /// TransformDataPoint maps axisMin to 0 and axisMax to 1 on each axis before scaling to
    /// drawingRect. With these defaults and no offset, a sample at x 60 lands at half the width.
    /// </summary>
    private Vector2 axisMin = new Vector2(0, 0);
    private Vector2 axisMax = new Vector2(120, 1);

    /// <summary>
    /// Inclusive index range into data that RebuildTransformedData converts; -1 means there are no
    /// samples yet or no range has been found.
    /// </summary>
    protected int leftMostVisiblePointIndex = -1;
    protected int rightMostVisiblePointIndex = -1;
    private bool yAxisAutoRangeEnabled;
    /// <summary>
    /// Bounding box of the non-fake samples, with xAxisOffset subtracted from x, grown point by
    /// point by UpdateDataBox.
    /// </summary>
    private Rect dataBox = new Rect(0, 0, 0, 0);
    public bool YAxisAutoRangeEnabled
    {
        get { return yAxisAutoRangeEnabled; }
        set
        {
            // Toggling changes whether Error samples count toward the y extent, so the whole box
            // is rebuilt from every sample.
            if (yAxisAutoRangeEnabled != value)
            {
                yAxisAutoRangeEnabled = value;
                rebuildTransformedData = Visible;
                dataBox = new Rect(0, 0, 0, 0);
                if (numNonFakeDataSamples >= 1)
                {
                    // Seeds the box at the first non-fake sample with zero size, so the loop below
                    // only grows it from there.
                    dataBox = new Rect(data[firstNonFakeDataSampleIndex].originalValue.x - xAxisOffset, data[firstNonFakeDataSampleIndex].originalValue.y, dataBox.width, dataBox.height);
                }
                for (int i = 0; i < data.Count; i++)
                {
                    var _data = data[i];
                    UpdateDataBox(_data.originalValue, _data.pointType);
                }
            }
        }
    }

    /// <summary>
    /// Bottom-up screen rectangle that pixel points are relative to; drawingGUIRect is the same
    /// area converted by Calc.RectToGUI.
    /// </summary>
    protected Rect drawingRect = new Rect(0, 0, 0, 0);
    protected Rect drawingGUIRect = new Rect(0, 0, 0, 0);

    protected int defaultCapacity = 512;

    protected bool legendNeedsLayout = true;
    private bool visible = true;
    public bool Visible
    {
        get { return visible; }
        set
        {
            // Hiding sets the live count to zero so nothing stale is drawn. Showing forces a
            // rebuild, because the other setters only raise the rebuild flag while the line is
            // visible.
            if (visible != value)
            {
                visible = value;
                if (visible)
                {
                    rebuildTransformedData = true;
                }
                else
                {
                    activeTransformedPointsCount = 0;
                }
            }
        }
    }

    /// <summary>
    /// This type resembles a value that needs to be added to the line.
    /// </summary>
    protected struct DataSample
    {
        /// <summary>
        /// The value that needs to be added to the line.
        /// </summary>
        public Vector2 originalValue;
        /// <summary>
        /// Color used for the line.
        /// </summary>
        public Color color;
        /// <summary>
        /// Types of points on the drawn line.
        /// </summary>
		public PointType pointType;

		/// <summary>
		/// Initializes a new instance of the <see cref="GraphLine.DataSample"/> struct.
		/// </summary>
		/// <param name="_originalValue">Value that needs to be added to the graph line.</param>
		/// <param name="pointType">Type of the point that will be drawn on the graph line.</param>
		public DataSample(Vector2 _originalValue, PointType pointType)
        {
            originalValue = _originalValue;
            // Defaults to transparent; AddPoint sets the real segment colour right after
            // construction.
            color = Color.clear;
			this.pointType = pointType;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="GraphLine.DataSample"/> struct.
		/// </summary>
		/// <param name="_originalValue">Value that needs to be added to the graph line.</param>
		public DataSample(Vector2 _originalValue) : this(_originalValue, PointType.Normal)
		{
		}
	}

    /// <summary>
    /// Type of the points in a graph line.
    /// </summary>
    public enum PointType {
        /// <summary>
        /// Fake samples are left out of counts, the average, the data box and the y-range scan.
        /// Error samples are left out of y extents and clamped into 0..1 while y auto-range is on.
        /// </summary>
        Normal,
        Error,
        Fake
    };


    /// <summary>
    /// Adds a point to the graph line.
    /// </summary>
    /// <param name="vec">Value that needs to be added on the line graph.</param>
    /// <param name="clr">Color used when rendering the associated line segment.</param>
    /// <param name="type">Type of the point.</param>
    public void AddPoint(Vector2 vec, Color clr, PointType type = PointType.Normal)
    {
        DataSample newDataSample = new DataSample(vec, type);
        newDataSample.color = clr;

        // Defaults to appending; it changes only when the sample is inserted earlier in the list.
        int addedIndex = data.Count;

        // Insertion happens only when dataPointsSorted is false and the new x is below the last x.
        // Otherwise the sample is appended even if it is out of order.
        if (!dataPointsSorted && data.Count > 0 && newDataSample.originalValue.x < data[data.Count - 1].originalValue.x)
        {
            // For stored x values 0, 10, 20 and a new x of 15, the search yields 2, so the sample
            // goes in front of 20.
            int arrIndex = FindDataSampleIndex(newDataSample.originalValue.x);
            if ((arrIndex >= 0) && (arrIndex < data.Count))
            {
                data.Insert(arrIndex, newDataSample);
                rebuildTransformedData = Visible;
                calcVisiblePointRange = true;
                addedIndex = arrIndex;
            }
        }
        if (addedIndex == data.Count)
        {
            data.Add(newDataSample);
        }
        else
        {
            // An insertion shifts every later sample up by one, so the tracked extremes move with
            // them. For example, a first non-fake index of 2 becomes 3 after an insert at 0.
            if (lastNonFakeDataSampleIndex >= addedIndex)
            {
                lastNonFakeDataSampleIndex++;
            }
            if (firstNonFakeDataSampleIndex >= addedIndex)
            {
                firstNonFakeDataSampleIndex++;
            }
        }

		if (type != PointType.Fake)
        {
            // The first and last non-fake indices only track the extremes. When an insertion
            // shifts later samples, these indices are adjusted above.
            if ((lastNonFakeDataSampleIndex < 0) || (addedIndex > lastNonFakeDataSampleIndex))
            {
                lastNonFakeDataSampleIndex = addedIndex;
			}

            if ((firstNonFakeDataSampleIndex < 0) || (addedIndex < firstNonFakeDataSampleIndex))
            {
                firstNonFakeDataSampleIndex = addedIndex;
            }

			// Counts every non-fake sample; GetDataSampleCount and the average both use this
			// counter.
			numNonFakeDataSamples++;
		}

        // The first sample ever sets the left edge to 0; every later one extends the right edge to
        // the last index.
        if (leftMostVisiblePointIndex < 0)
        {
            leftMostVisiblePointIndex = data.Count - 1;
        }
        else
        {
            rightMostVisiblePointIndex = data.Count - 1;
        }

        if (type != PointType.Fake)
        {
            sumOfYValues += vec.y;
            // For non-fake y values 2 and 4, the sum is 6 over 2 samples, giving 3.
            averageYValue = (sumOfYValues / (numNonFakeDataSamples));
        }

        // Only a sample appended at the end can be added to the pixel array on its own. Inserted
        // samples rely on the rebuild flag set above.
        if ((addedIndex == data.Count - 1) && Visible)
        {
            AddTransformedDataPoint(TransformDataPoint(vec, type), clr);
        }

        UpdateDataBox(vec, type);
    }

    /// <summary>
    /// Grows dataBox so it contains vec, with xAxisOffset removed from x. Fake samples never affect
    /// it.
    /// </summary>
    private void UpdateDataBox(Vector2 vec, PointType pointType)
    {
        // Update data box
        if (pointType != PointType.Fake)
        {
            if (numNonFakeDataSamples == 1)
            {
                // The first real sample fixes the box origin with zero size. An Error sample under
                // auto-range keeps the previous y, so it does not set the vertical extent.
                if ((pointType == PointType.Error) && yAxisAutoRangeEnabled)
                {
                    dataBox = new Rect(vec.x - xAxisOffset, dataBox.y, dataBox.width, dataBox.height);
				}
				else
				{
					dataBox = new Rect(vec.x - xAxisOffset, vec.y, dataBox.width, dataBox.height);
				}
            }
            else if (numNonFakeDataSamples > 1)
            {
                Rect newDataBox = dataBox;
                // vec is a value copy, so this shift stays local to the method.
                vec.x -= xAxisOffset;

                // For a box at x 10 with width 20 (10..30), a point at 35 widens it to 25. A point
                // at 5 then moves x to 5 and widens it to 30.
                if (dataBox.x + dataBox.width < vec.x)
                {
                    newDataBox.width += vec.x - (dataBox.x + dataBox.width);
                }
                if (dataBox.x > vec.x)
                {
                    newDataBox.width += dataBox.x - vec.x;
                    newDataBox.x = vec.x;
                }

                // With auto-range on, Error samples widen only the horizontal extent.
                if ((pointType != PointType.Error) || !yAxisAutoRangeEnabled)
                {
                    if (dataBox.y + dataBox.height < vec.y)
                    {
                        newDataBox.height += vec.y - (dataBox.y + dataBox.height);
                    }
                    if (dataBox.y > vec.y)
                    {
                        newDataBox.height += dataBox.y - vec.y;
                        newDataBox.y = vec.y;
                    }
				}

				dataBox = newDataBox;
			}
	    }
    }

    /// <summary>
    /// Draws each segment as a GUI.Box rotated around its start point, using thickLineStyle's
    /// texture. It must be called from OnGUI-style code because it uses GUI and GUIUtility.
    /// </summary>
    public void RenderUsingGUI()
    {
        // The range is refreshed even while hidden, so it is current when the line becomes visible
        // again.
        if (calcVisiblePointRange)
        {
            CalculateVisiblePointRange();
        }

        if (!Visible)
        {
            return;
        }

        if (rebuildTransformedData)
        {
            RebuildTransformedData();
        }

        // A segment needs at least two live points.
        if (activeTransformedPointsCount > 1)
        {
            Color prevColor = GUI.backgroundColor;
            // The box height is the line width. Half the width goes into each horizontal border so
            // the texture's rounded ends sit past both points.
            Rect box = new Rect(0, 0, 0, lineWidth);
            thickLineStyle.border.left = lineWidth / 2;
            thickLineStyle.border.right = lineWidth / 2;
            Matrix4x4 originalGUIMatrix = GUI.matrix;
            for (int i = 0; i < activeTransformedPointsCount - 1; i++)
            {
                GUI.backgroundColor = activeSegmentsColors[i];

                // When the next entry is a separator, this segment is dropped and i++ also steps
                // over the separator itself.
                if (transformedData[i + 1].y < 0)
                {
                    // Skip separation points
                    i++;
                    continue;
                }
                else if (transformedData[i].y < 0)
                {
                    // Separation point, skip
                    continue;
                }

                float pointDistance = Vector2.Distance(transformedData[i], transformedData[i + 1]);

                // The box length is the distance between the points plus both borders, and it
                // starts one border to the left of the first point.
                box.width = thickLineStyle.border.left + thickLineStyle.border.right + pointDistance;
                box.x = transformedData[i].x - thickLineStyle.border.left;
                box.y = Screen.height - transformedData[i].y - box.height / 2.0f; // Draw row of pixels in the middle of two points (works for even number of pixels as well)

                // Subtracting from Screen.height converts the bottom-up pixel y into GUI's
                // top-down coordinates.
                Vector2 point1 = new Vector2(transformedData[i].x, Screen.height - transformedData[i].y);
                Vector2 point2 = new Vector2(transformedData[i + 1].x, Screen.height - transformedData[i + 1].y);
                // Guard against a NaN angle from Mathf.Atan(), which would set GUI.matrix to NaN
                float angle = 0;
                // The angle is computed only when x increases. Vertical or backward segments keep
                // angle 0.
                if ((transformedData[i + 1].x - transformedData[i].x) > 0)
                {
                    angle = Mathf.Atan((point2.y - point1.y) / (transformedData[i + 1].x - transformedData[i].x));
                    // Converts radians to degrees (180/π), the unit RotateAroundPivot expects.
                    angle *= 57.2957795f;
                }
                GUIUtility.RotateAroundPivot(angle, point1);
                GUI.Box(box, "", thickLineStyle);
                // RotateAroundPivot changes GUI.matrix, so the matrix is restored after every
                // segment to keep rotations from piling up.
                GUI.matrix = originalGUIMatrix;
            }
            GUI.backgroundColor = prevColor;
        }
    }

    /// <summary>
    /// Draws the pixel points with GL in pixel space. The thick path uses triangle strips, the thin
    /// path uses independent lines, and push and pop keep the caller's matrices intact.
    /// </summary>
    public void RenderUsingGL()
    {
        if (calcVisiblePointRange)
        {
            CalculateVisiblePointRange();
        }

        if (!Visible)
        {
            return;
        }

        if (rebuildTransformedData)
        {
            RebuildTransformedData();
        }

        GL.PushMatrix();
        // Loads a pixel-space projection, so vertices are given in screen pixels.
        GL.LoadPixelMatrix();

        Vector2 drawingModifier;
        // In Custom clipping mode, points are relative to drawingRect, so its origin is added to
        // every vertex.
        drawingModifier = new Vector2(drawingRect.x, drawingRect.y);
		
		// In GL (viewport) mode the GPU clips to the plot rectangle and coordinates become relative to
		// it, so no offset is added.
		if (glLineClippingType == GLLineClippingType.GL)
		{
            GL.Viewport(new Rect(drawingRect.x, drawingRect.y, drawingRect.width, drawingRect.height));
            drawingModifier = new Vector2(0, 0);
        }

        if (activeTransformedPointsCount > 1)
        {
            // Widths above one pixel are built as quads inside a triangle strip.
            if (lineWidth > 1)
            {
                GL.Begin(GL.TRIANGLE_STRIP);
                float thickness = lineWidth;
                // Starting as clipped makes the first drawable segment open a fresh strip.
                bool prevPointClipped = true;

                for (var i = 0; i < activeTransformedPointsCount - 1; i++)
                {
                    Vector3 pointFrom = transformedData[i];
                    Vector3 pointTo = transformedData[i + 1];
					
					//Skip segments with separation points
					if (pointTo.y < 0)
                    {
                        i++;
                        prevPointClipped = true;
                        continue;
                    }
                    //Skip separation points
                    else if (pointFrom.y < 0)
                    {
                        prevPointClipped = true;
                        continue;
                    }
                    else if (prevPointClipped == true)
                    {
                        // Restarting the primitive keeps the strip from bridging a gap left by a
                        // separator with stray triangles.
                        GL.End();
                        GL.Begin(GL.TRIANGLE_STRIP);

                        pointFrom.x += drawingModifier.x;
                        pointFrom.y += drawingModifier.y;
                        pointTo.x += drawingModifier.x;
                        pointTo.y += drawingModifier.y;

                        Vector3 pointFrom2 = pointFrom, pointTo2 = pointTo;
                        // Produces the offset pair pointFrom2 and pointTo2 for the given thickness
                        // and clamps all four corners into drawingRect.
                        CalcClippedThickSegment(ref pointFrom, out pointFrom2, ref pointTo, out pointTo2, thickness);

                        Color c = activeSegmentsColors[i];
                        // When the line is disabled, the segment colour is multiplied by
                        // disabledLineTintColor.
                        GL.Color((enabled ? c : (disabledLineTintColor * c)));
                        // The vertex order alternates the two sides so consecutive segments extend
                        // the same strip.
                        GL.Vertex(pointFrom2);
                        GL.Vertex(pointFrom);
                        GL.Vertex(pointTo2);
                        GL.Vertex(pointTo);

                        prevPointClipped = false;
                    }
                    else
                    {
                        // A segment that follows another drawn one continues the open strip with
                        // four more vertices.
                        pointFrom.x += drawingModifier.x;
                        pointFrom.y += drawingModifier.y;
                        pointTo.x += drawingModifier.x;
                        pointTo.y += drawingModifier.y;

                        Vector3 pointFrom2 = pointFrom, pointTo2 = pointTo;
                        CalcClippedThickSegment(ref pointFrom, out pointFrom2, ref pointTo, out pointTo2, thickness);

                        Color c = activeSegmentsColors[i];
                        GL.Color((enabled ? c : (disabledLineTintColor * c)));
                        GL.Vertex(pointFrom2);
                        GL.Vertex(pointFrom);
                        GL.Vertex(pointTo2);
                        GL.Vertex(pointTo);
                    }
                }
            }
            else
            {
                // One-pixel lines use GL.LINES, where each vertex pair stands alone, so gaps need
                // no restart.
                GL.Begin(GL.LINES);

                for (var i = 0; i < activeTransformedPointsCount - 1; i++)
                {
                    Vector3 pointFrom = transformedData[i];
                    Vector3 pointTo = transformedData[i + 1];

                    // The colour is set before the separator checks, but only vertex pairs emitted
                    // below use it.
                    Color c = activeSegmentsColors[i];
                    GL.Color((enabled ? c : (disabledLineTintColor * c)));

                    //Skip segments with separation points
                    if (pointTo.y < 0)
                    {
                        i++;
                        continue;
                    }
                    //Skip separation points
                    else if (pointFrom.y < 0)
                    {
                        continue;
                    }
                    else
                    {
                        pointFrom.x += drawingModifier.x;
                        pointFrom.y += drawingModifier.y;
                        pointTo.x += drawingModifier.x;
                        pointTo.y += drawingModifier.y;

                        GL.Vertex3(pointFrom.x, pointFrom.y, 0);
                        GL.Vertex3(pointTo.x, pointTo.y, 0);
                    }
                }
            }
            // Closes whichever primitive was opened above, including the last restarted strip.
            GL.End();
        }

        GL.PopMatrix();
    }


    /// <summary>
    /// Minimum distance between adjacent data points.
    /// Restricts performance hit by drawing data points too close together.
    /// </summary>
    public override float MinPointDistance
    {
        get
        {
            return base.MinPointDistance;
        }
        set
        {
            // The previous value is captured so a rebuild is requested only when the base setter
            // actually changed it.
            float prevMinPointDistance = minPointDistance;
            base.MinPointDistance = value;
            if (!Mathf.Approximately(minPointDistance, prevMinPointDistance))
            {
                rebuildTransformedData = Visible;
            }
        }
    }

    public Rect ActualDataBox
    {
        // Is not changed when setting YAxis to non fitting graph (e.g. setting RangedNoScale, which has forced min and max different than in data box, will not update data box with new min and max!)
        get
        {
            return dataBox;
        }
    }

    private float dataBoxForcedYMin = float.NaN;
    public float DataBoxForcedYMin
    {
        get
        {
            return dataBoxForcedYMin;
        }
        set
        {
            // This only warns; the value is still stored and used by TransformDataPoint when both
            // forced bounds are set.
            if ((YAxis != Axis.RangedNoScale) && (YAxis != Axis.ReverseRangedNoScale) && (YAxis != Axis.Ranged) && (YAxis != Axis.ReverseRanged) && (YAxis != Axis.RangedNoScaleAutorange) && (YAxis != Axis.ReverseRangedNoScaleAutorange))
            {
                Debug.LogWarning("Setting DataBoxForcedYMin has effect only on ranged graph lines!");
            }
            // Comparisons with NaN make Approximately false, so assignments to or from NaN are
            // always stored.
            if (!Mathf.Approximately(dataBoxForcedYMin, value))
            {
                dataBoxForcedYMin = value;
                rebuildTransformedData = Visible;
            }
        }
    }
    private float dataBoxForcedYMax = float.NaN;
    public float DataBoxForcedYMax
    {
        get
        {
            return dataBoxForcedYMax;
        }
        set
        {
            if ((YAxis != Axis.RangedNoScale) && (YAxis != Axis.ReverseRangedNoScale) && (YAxis != Axis.Ranged) && (YAxis != Axis.ReverseRanged) && (YAxis != Axis.RangedNoScaleAutorange) && (YAxis != Axis.ReverseRangedNoScaleAutorange))
            {
                Debug.LogWarning("Setting DataBoxForcedYMax has effect only on ranged graph lines!");
            }
            if (!Mathf.Approximately(dataBoxForcedYMax, value))
            {
                dataBoxForcedYMax = value;
                rebuildTransformedData = Visible;
            }
        }
    }

    public int DefaultCapacity
    {
        get
        {
            return defaultCapacity;
        }
        set
        {
            if (defaultCapacity != value)
            {
                // Negative capacities are clamped to 0. The arrays then still hold the one extra
                // slot added by ReallocDataArrays.
                if (value < 0)
                {
                    value = 0;
                }
                defaultCapacity = value;
                ReallocDataArrays(); // Reallocate this.transformedData[] and this.activeSegmentsColors[] arrays
            }
        }
    }

    public Rect DrawingRect
    {
        get
        {
            return drawingRect;
        }
        set
        {
            drawingRect = value;
            // A new rectangle changes every pixel position and the legend placement, so both are
            // marked dirty.
            drawingGUIRect = Calc.RectToGUI(drawingRect);
            rebuildTransformedData = Visible;
            legendNeedsLayout = true;
        }
    }
    public Vector2 DrawingOrigin
    {
        get
        {
            return new Vector2(drawingRect.x, drawingRect.y);
        }
        set
        {
            // Moves the legend by keeping its offset from the old drawingGUIRect origin, then
            // updates both rectangles. This setter does not request a data rebuild.
            legendRect.x = value.x + (legendRect.x - drawingGUIRect.x);
            legendRect.y = value.y + (legendRect.y - drawingGUIRect.y);
            drawingRect.x = value.x;
            drawingRect.y = value.y;
            drawingGUIRect = Calc.RectToGUI(drawingRect);
        }
    }

    public GraphLine() {
        // Presizes the sample list and both pixel arrays to defaultCapacity.
        data.Capacity = defaultCapacity;
        ReallocDataArrays();
    }

    /// <summary>
    /// Returns the samples and all derived state to their constructor values. Settings such as the
    /// axes, Visible, the forced y bounds and vertScale are left unchanged.
    /// </summary>
    public void Reset()
    {
        data.Clear();
        sumOfYValues = 0;
        averageYValue = 0;
        data.Capacity = defaultCapacity;
        ReallocDataArrays();
        activeTransformedPointsCount = 0;
        dataBox = new Rect(0, 0, 0, 0);
        // Resets the clipping memory so the next point is treated as following a clipped one.
        lastLinePointClipped = true;
        lastLinePoint = new Vector2(0, 0);
        leftMostVisiblePointIndex = -1;
        rightMostVisiblePointIndex = -1;
        legendNeedsLayout = true;
        lastNonFakeDataSampleIndex = -1;
        firstNonFakeDataSampleIndex = -1;
        numNonFakeDataSamples = 0;
    }

    /// <summary>
    /// Sizes both arrays to defaultCapacity plus one, which leaves room for the mirrored trailing
    /// entry next to the last live point. Arrays that already have that size are left as they are.
    /// </summary>
    protected void ReallocDataArrays()
    {
        if ((transformedData == null) || (transformedData.Length != defaultCapacity + 1))
        {
            System.Array.Resize<Vector2>(ref transformedData, defaultCapacity + 1);
        }
        if ((activeSegmentsColors == null) || (activeSegmentsColors.Length != defaultCapacity + 1))
        {
            System.Array.Resize<Color>(ref activeSegmentsColors, defaultCapacity + 1);
        }
    }

    // Rebuilds the transformed data array.
    // Expensive! Only use when it's absolutely necessary
    public void RebuildTransformedData()
    {
        if (transformedData != null)
        { //Clear array
            // Restarts the pixel array from empty; entries past the live count are simply
            // overwritten.
            activeTransformedPointsCount = 0;

            if (leftMostVisiblePointIndex >= 0)
            {
                // Each rebuild starts with fresh clipping state so the first visible sample does
                // not clip against a point from an earlier pass.
                lastLinePointClipped = true;
                lastLinePoint = new Vector2(0, 0);

                DataSample sample;
                Vector2 transformedValue;
                // Walks the inclusive visible range through the same path AddPoint uses for
                // appended samples.
                for (int i = leftMostVisiblePointIndex; i <= rightMostVisiblePointIndex; i++)
                {
                    sample = data[i];
                    transformedValue = sample.originalValue;
                    TransformDataPoint(ref transformedValue, sample.pointType);
                    AddTransformedDataPoint(transformedValue, sample.color);
                }
            }
        }
        rebuildTransformedData = false;
    }

    /// <summary>
    /// Value-returning wrapper around the ref overload, leaving the caller's vector unchanged.
    /// </summary>
    private Vector2 TransformDataPoint(Vector2 vec, PointType pointType = PointType.Normal)
    {
        Vector2 newVec = vec;
        TransformDataPoint(ref newVec, pointType);
        return newVec;
    }

    // Calculates xy coordinates on the render canvas.
    private void TransformDataPoint(ref Vector2 vec, PointType pointType = PointType.Normal)
    {
        // With both forced bounds set, ranged axes read y as a 0..1 ratio inside the forced range,
        // and the result is then normalized against the axis. For forced bounds 10..20 and y 0.5,
        // this gives 15; on an axis from 0 to 30, that becomes 0.5.
        if (!float.IsNaN(dataBoxForcedYMin) && !float.IsNaN(dataBoxForcedYMax))
        {
            if ((YAxis == Axis.RangedNoScale) || (YAxis == Axis.ReverseRangedNoScale) || (YAxis == Axis.Ranged) || (YAxis == Axis.ReverseRanged) || (YAxis == Axis.RangedNoScaleAutorange) || (YAxis == Axis.ReverseRangedNoScaleAutorange))
            {
                vec.y = dataBoxForcedYMin + (dataBoxForcedYMax - dataBoxForcedYMin) * vec.y;
            }

            vec.y = ((vec.y - axisMin.y) / (axisMax.y - axisMin.y));
        }
        else if ((YAxis != Axis.RangedNoScale) && (YAxis != Axis.ReverseRangedNoScale) && (YAxis != Axis.RangedNoScaleAutorange) && (YAxis != Axis.ReverseRangedNoScaleAutorange))
        {
            // No-scale axes without forced bounds keep y exactly as given; every other axis
            // normalizes y against axisMin and axisMax.
            vec.y = (vec.y - axisMin.y) / (axisMax.y - axisMin.y);
        }

        // With offset 0 and an axis from 0 to 120, an x of 30 becomes 0.25.
        vec.x = (vec.x - xAxisOffset - axisMin.x) / (axisMax.x - axisMin.x);

        if (vec.y >= 0 && vec.y <= 1 && vec.x >= 0 && vec.x <= 1)
        {
            // Only points inside the unit square are squeezed toward the middle. With vertScale
            // 0.5, y 1 becomes 0.75 and y 0 becomes 0.25.
            vec.y = vec.y * vertScale + (1 - vertScale) / 2.0f;
        }

        // Under auto-range, Error and Fake points are pinned to the bottom or top edge instead of
        // leaving the plot vertically.
        if (yAxisAutoRangeEnabled && (PointType.Normal != pointType))
        {
            if (vec.y < 0)
            {
                vec.y = 0;
            }
            else if (vec.y > 1)
            {
                vec.y = 1;
            }
        }

        vec.x = vec.x * drawingRect.width;
        if (yAxisFlipped)
        {
            // Flipping is applied in normalized space, before scaling by the height.
            vec.y = (1.0f - vec.y);
        }

        vec.y = vec.y * drawingRect.height;
    }

    bool yAxisFlipped = false;
    public bool YAxisFlipped
    {
        get
        {
            return yAxisFlipped;
        }
        set
        {
            if (yAxisFlipped != value)
            {
                yAxisFlipped = value;
                rebuildTransformedData = Visible;
            }
        }
    }


    /// <summary>
    /// A point in 2D space containing limits of X and Y axis of this graph line
    /// </summary>
    public Vector2 AxisMin
    {
        get
        {
            return axisMin;
        }
        set
        {
            // Changing the window moves both the visible index range and every pixel position.
            rebuildTransformedData = Visible;
            calcVisiblePointRange = true;
            axisMin = value;
        }
    }

    /// <summary>
    /// A point in 2D space containing limits of X and Y axis of this graph line
    /// </summary>
    public Vector2 AxisMax
    {
        get
        {
            return axisMax;
        }
        set
        {
            rebuildTransformedData = Visible;
            calcVisiblePointRange = true;
            axisMax = value;
        }
    }

    /// <summary>
    /// Returns the index of a sample whose x equals the given value, or else the first sample with
    /// a larger x. It returns -1 when x is beyond every sample. For stored x values 0, 10, 20: an x
    /// of 15 gives 2, and an x of 25 gives -1.
    /// </summary>
    private int FindDataSampleIndex(float x)
    {
        // returns 0 for the first data point and data.Count-1 for the last one (dataPointIndex)
        int dataPointIndex = -1;
        // DataSampleComparer reads only x, so the probe's y and type do not matter.
        DataSample sample = new DataSample(new Vector2(x, 0));
        int findResult = data.BinarySearch(sample, new DataSampleComparer());

        if (findResult >= 0)
        {
            dataPointIndex = findResult;
        }
        else
        {
            // A negative result is the bitwise complement of the insertion point. An insertion
            // point equal to Count means there is no sample at or after x.
            findResult = ~findResult;
            if (findResult < data.Count)
            {
                dataPointIndex = findResult;
            }
        }

        return dataPointIndex;
    }

    public void CalculateVisiblePointRange()
    {
        // Samples are stored in real time, so the offset is added back to the axis limits before
        // searching.
        leftMostVisiblePointIndex = FindDataSampleIndex(axisMin.x + xAxisOffset);
        rightMostVisiblePointIndex = FindDataSampleIndex(axisMax.x + xAxisOffset);

        if (rightMostVisiblePointIndex < 0)
        {
            // Nothing lies at or beyond the right limit, so the range runs to the last sample.
            rightMostVisiblePointIndex = data.Count - 1;
        }
        else if (rightMostVisiblePointIndex < (data.Count - 1))
        {
            // Widening by one sample on each side keeps segments that cross the window edges in
            // the rebuilt data.
            rightMostVisiblePointIndex += 1;
        }

        if (leftMostVisiblePointIndex > 0)
        {
            leftMostVisiblePointIndex -= 1;
        }

        calcVisiblePointRange = false;
    }

    /// <summary>
    /// Scans the visible samples for their y extent, mapping forced-range ratios the same way
    /// TransformDataPoint does. It returns true only if at least one counted sample was found.
    /// </summary>
    public bool TryGetVisibleYAxisRange(out float yAxisMin, out float yAxisMax)
    {
        yAxisMin = axisMin.y;
        yAxisMax = axisMax.y;

        if (!Visible)
        {
            return false;
        }

        // Recomputed unconditionally, because calcVisiblePointRange may not yet have been consumed
        // by a render.
        CalculateVisiblePointRange();

        // Fewer than two indices in the range yields false, with the outputs still holding the
        // axis limits.
        if ((leftMostVisiblePointIndex < 0) || ((rightMostVisiblePointIndex - leftMostVisiblePointIndex) < 1))
        {
            return false;
        }

        // Starting from the opposite extremes lets the first counted sample set both bounds. When
        // no sample counts, false is returned with these extremes still in place.
        yAxisMin = float.MaxValue;
        yAxisMax = float.MinValue;

        int pointsCount = 0;
        bool distanceRatioProvidedYAxisValues = false;
        if (!float.IsNaN(dataBoxForcedYMin) && !float.IsNaN(dataBoxForcedYMax))
        {
            if (YAxis == Axis.RangedNoScale || YAxis == Axis.ReverseRangedNoScale || YAxis == Axis.Ranged || YAxis == Axis.ReverseRanged || YAxis == Axis.RangedNoScaleAutorange || YAxis == Axis.ReverseRangedNoScaleAutorange)
            {
                distanceRatioProvidedYAxisValues = true;
            }
        }

        for (int i = leftMostVisiblePointIndex; i <= rightMostVisiblePointIndex; i++)
        {
            DataSample _data = data[i];
            if (_data.pointType != PointType.Fake)
            {
				// Under auto-range, Error samples are excluded so they do not stretch the range.
				if (!yAxisAutoRangeEnabled || (_data.pointType != PointType.Error))
				{
					pointsCount++;
                    Vector2 value = _data.originalValue;
                    if (distanceRatioProvidedYAxisValues)
                    {
                        value.y = dataBoxForcedYMin + (dataBoxForcedYMax - dataBoxForcedYMin) * value.y;
                    }
					
					if (value.y > yAxisMax)
                    {
                        yAxisMax = value.y;
                    }
					
					if (value.y < yAxisMin)
                    {
                        yAxisMin = value.y;
                    }
				}
            }
        }

        return (pointsCount > 0);
    }

    /// <summary>
    /// Adds a separator entry without a colour. It writes into the trailing slot, then advances the
    /// count, leaving the new trailing slot with whatever it held before.
    /// </summary>
    private void InternalAddTransformedDataPoint(Vector2 vec) {
        if (transformedData.Length < (activeTransformedPointsCount + 1))
        {
            // Grows the array by defaultCapacity beyond the live count when the trailing slot
            // would not fit.
            System.Array.Resize<Vector2>(ref transformedData, activeTransformedPointsCount + defaultCapacity);
        }

        transformedData[activeTransformedPointsCount - 1] = vec;
        activeTransformedPointsCount++;
    }

    /// <summary>
    /// Commits vec and its colour at the trailing slot, advances the count, then mirrors vec into
    /// the new trailing slot. With two live points, a call writes index 1, the count becomes 3, and
    /// index 2 also holds vec.
    /// </summary>
    private void InternalAddTransformedDataPoint(Vector2 vec, Color clr)
    {
        if (transformedData.Length < (activeTransformedPointsCount + 1))
        {
            System.Array.Resize<Vector2>(ref transformedData, activeTransformedPointsCount + defaultCapacity);
        }
        if (activeSegmentsColors.Length < (activeTransformedPointsCount + 1))
        {
            System.Array.Resize<Color>(ref activeSegmentsColors, activeTransformedPointsCount + defaultCapacity);
        }

        transformedData[activeTransformedPointsCount - 1] = vec;
        activeSegmentsColors[activeTransformedPointsCount - 1] = clr;
        activeTransformedPointsCount++;

        transformedData[activeTransformedPointsCount - 1] = vec;
    }

    /// <summary>
    /// Adds one pixel point, handling clipping against the drawing area and the minimum point
    /// spacing. Depending on the case it appends nothing, just the point, or a separator followed
    /// by clipped entry and exit points.
    /// </summary>
    private void AddTransformedDataPoint(Vector2 vec, Color clr)
    {
        bool addPoint = true;
        // A point counts as clipped when it lies outside the drawing area, which clipRect
        // expresses at origin 0,0.
        bool pointClipped = (vec.x < 0) || (vec.x > drawingRect.width) || (vec.y < 0) || (vec.y > drawingRect.height);
        Rect clipRect = drawingRect;
        clipRect.x = 0;
        clipRect.y = 0;

        Vector2 addPointData = vec;
        bool addSeparationPoint = false;
        // In Custom clipping mode, any segment that touches the outside is cut against the
        // rectangle before storing.
        if ((activeTransformedPointsCount > 0) && (glLineClippingType == GLLineClippingType.Custom) && (pointClipped || lastLinePointClipped))
        {
            Vector2 p1, p2;
            int intersectionCount = Calc.CheckSegmentIntersectsWithRect(lastLinePoint, vec, clipRect, out p1, out p2);
            if (intersectionCount > 1)
            {
                // If there are two intersections, we need to store both clipped points
                if (p1.x > p2.x)
                {
                    // The two crossings are ordered by x, so the entry point is stored first and
                    // the exit point last.
                    addPointData = p2;
                    vec = p1;
                }
                else
                {
                    addPointData = p1;
                    vec = p2;
                }

                addSeparationPoint = true;
            }
            else if (intersectionCount > 0)
            {
                // If there is one intersection, we need to store one clipped point
                addPointData = p1;
                // A separator is needed only when the line comes back from outside into the area.
                addSeparationPoint = !pointClipped && lastLinePointClipped;
            }
            else
            {
                // A segment that misses the rectangle adds nothing, but lastLinePoint below still
                // advances to it.
                addPoint = false;
            }
        }
        else if (activeTransformedPointsCount == 0)
        {
            // The very first point is stored as the live entry, and the legend is re-laid out
            // around it.
            transformedData[activeTransformedPointsCount] = vec;
            activeTransformedPointsCount += 1;
            legendNeedsLayout = true;
        }
        else
        {
            // Replaces the mirrored trailing entry with the new point before deciding whether to
            // commit it.
            transformedData[activeTransformedPointsCount - 1] = vec;

            if (activeTransformedPointsCount > 1)
            {
                // With minPointDistance 2, a point 1.5 pixels from the previous committed point
                // only replaces the trailing entry and is not committed.
                if (Vector2.Distance(vec, transformedData[activeTransformedPointsCount - 2]) < minPointDistance)
                {
                    addPoint = false;
                }
                else if ((activeTransformedPointsCount == 2))
                {
                    // Special case, only two points
                    Vector2 p1, p2;
                    // Tests the line through the first two points against the area and stores the
                    // crossing with the smaller x.
                    int intersectionCount = Calc.CheckLineIntersectsWithRect(transformedData[activeTransformedPointsCount - 2], vec, clipRect, out p1, out p2);
                    if (intersectionCount > 0)
                    {
                        if ((intersectionCount > 1) && (p1.x > p2.x))
                        {
                            addPointData = p2;
                        }
                        else
                        {
                            addPointData = p1;
                        }

                        addSeparationPoint = true;
                    }
                }
            }
        }

        // The order is separator, then the entry or clipped point, then the exit or current point.
        // The renderers rely on this order to skip the gap.
        if (addSeparationPoint)
        {
            InternalAddTransformedDataPoint(new Vector2(-1, -1));
        }
        if (addPoint)
        {
            InternalAddTransformedDataPoint(addPointData, clr);
        }
        if (addSeparationPoint)
        {
            InternalAddTransformedDataPoint(vec, clr);
        }

        // Remembered for clipping the next segment.
        lastLinePointClipped = pointClipped;
        lastLinePoint = vec;
    }


    /// <summary>
    /// While true, AddPoint always appends, regardless of x order.
    /// </summary>
    protected bool dataPointsSorted = true;

    protected UnityEngine.GUIStyle thickLineStyle = new UnityEngine.GUIStyle();
    public UnityEngine.GUIStyle ThickLineStyle
    {
        get
        {
            return thickLineStyle;
        }
        private set
        {
        }
    }

    /// <summary>
    /// Builds the background texture for GUI lines: a white band with rounded ends and clear
    /// margins, so the box border areas render as caps.
    /// </summary>
    protected void GenerateGUILineTexture()
    {
        // For lineWidth 4, the texture is 20 by 4 pixels with a half width of 2.
        int thickLineTextureWidth = 16 + lineWidth;
        int thickLineTextureHeight = lineWidth;
        if (thickLineStyle.normal.background == null)
        {
            thickLineStyle.normal.background = new Texture2D(thickLineTextureWidth, thickLineTextureHeight, TextureFormat.ARGB32, false); //new texture used as normal background
        }
        else if (thickLineStyle.normal.background.height != lineWidth)
        {
            thickLineStyle.normal.background.Reinitialize(thickLineTextureWidth, thickLineTextureHeight, TextureFormat.ARGB32, false);
        }

        Color[] texturePixels = new Color[thickLineStyle.normal.background.width * thickLineStyle.normal.background.height];
        int halfLineWidth = lineWidth / 2;
        for (int i = 0; i < texturePixels.Length; i++)
        {
            texturePixels[i] = Color.white; //changes every pixel to be white, allows us to color the background.

            // The column index within the row decides whether a pixel belongs to the band.
            int remainder = (int)(i % thickLineTextureWidth);

            //is the remainder between the Left and Right borders?
            if (remainder >= halfLineWidth && remainder <= thickLineTextureWidth - halfLineWidth)
            {
                // With lineWidth 4, columns 2 through 18 are white and the rest are clear.
                texturePixels[i] = Color.white;
            }
            else
            {
                texturePixels[i] = Color.clear;
            }
        }

        // Fills each margin toward the band with the half-chord of a circle of radius
        // halfLineWidth, which rounds both ends.
        float halfLineWidthFloat = (float)halfLineWidth;
        for (var y = 0; y < lineWidth; y++)
        {
            float ySubPixelCenter = y - halfLineWidthFloat;
            float x = Mathf.Sqrt(halfLineWidthFloat * halfLineWidthFloat - ySubPixelCenter * ySubPixelCenter);
            // For radius 2 and row y 1, ySubPixelCenter is -1, x is about 1.73, and the chord
            // starts at column 1, so 1 pixel per side is filled.
            int startSegmentX = Mathf.CeilToInt(halfLineWidthFloat - x);
            for (int i = 0; i < halfLineWidth - startSegmentX; i++)
            {

                // Mirrors the same count of pixels on the left and right margins of the row.
                int index = y * thickLineTextureWidth + halfLineWidth - i;
                texturePixels[index] = Color.white;

                index = y * thickLineTextureWidth + thickLineTextureWidth - halfLineWidth + i;
                texturePixels[index] = Color.white;
            }
        }

        thickLineStyle.normal.background.SetPixels(texturePixels);
        // Apply uploads the new pixels so GUI.Box uses them.
        thickLineStyle.normal.background.Apply();
    }

    public override int LineWidth
    {
        get
        {
            return base.LineWidth;
        }
        set
        {
            int _lineWidth = lineWidth;
            base.LineWidth = value;

            // The texture only matters in GUI mode, so it is regenerated only when the width
            // really changes there.
            if ((_lineWidth != lineWidth) && (renderMode == RenderMode.GUI))
            {
                GenerateGUILineTexture();
            }
        }
    }

    public override RenderMode LineRenderMode
    {
        get
        {
            return base.LineRenderMode;
        }
        set
        {
            RenderMode _renderMode = renderMode;
            base.LineRenderMode = value;

            // Switching into GUI mode needs the texture, which may not exist yet.
            if ((_renderMode != renderMode) && (renderMode == RenderMode.GUI))
            {
                GenerateGUILineTexture();
            }
        }
    }

    public override GLLineClippingType GLLineClippingMode
    {
        get
        {
            return base.GLLineClippingMode;
        }
        set
        {
            GLLineClippingType _glLineClippingType = this.glLineClippingType;
            base.GLLineClippingMode = value;

            // The clipping mode changes how AddTransformedDataPoint stores points, so the pixel
            // data must be rebuilt.
            if (_glLineClippingType != glLineClippingType)
            {
                rebuildTransformedData = Visible;
            }
        }
    }

    /// <summary>
    /// Applied only to normalized points inside the unit square; see TransformDataPoint.
    /// </summary>
    protected float vertScale = 1f;
    /// <summary>
    /// Multiplier for scaling the vertical displacement of the graph line.
    /// </summary>
    /// <remarks>
    /// Default value is 1 - has no effect on rendering graph line.
    /// </remarks>
    public float VertScale
    {
        set
        {
            if (!Mathf.Approximately(vertScale, value))
            {
                vertScale = value;
                rebuildTransformedData = Visible;
            }
        }

        get
        {
            return vertScale;
        }
    }

    /// <summary>
    /// Positions of the leftmost and rightmost non-fake samples in data, or -1 when there are none.
    /// </summary>
    private int firstNonFakeDataSampleIndex = -1;
    private int lastNonFakeDataSampleIndex = -1;
    private int numNonFakeDataSamples = 0;


    public float AverageYValue
    {
        get
        {
            return averageYValue;
        }
        private set
        {
        }
    }

    /// <summary>
    /// Previous pixel point and whether it was outside the area, used to clip the next segment.
    /// </summary>
    protected bool lastLinePointClipped = true;
    protected Vector2 lastLinePoint = new Vector2(0, 0);

    /// <summary>
    /// Widens the segment with Calc.CalcThickSegment, which fills pointFrom2 and pointTo2, then
    /// clamps each of the four corners into drawingRect separately.
    /// </summary>
    protected void CalcClippedThickSegment(ref Vector3 pointFrom, out Vector3 pointFrom2, ref Vector3 pointTo, out Vector3 pointTo2, float thickness)
    {
        Calc.CalcThickSegment(ref pointFrom, out pointFrom2, ref pointTo, out pointTo2, thickness);

        //Clip points that are outside of drawing area
        if (pointFrom.x < drawingRect.x)
        {
            pointFrom.x = drawingRect.x;
        }
        if (pointFrom.y < drawingRect.y)
        {
            pointFrom.y = drawingRect.y;
        }
        if (pointFrom.x > (drawingRect.x + drawingRect.width))
        {
            pointFrom.x = (drawingRect.x + drawingRect.width);
        }
        if (pointFrom.y > (drawingRect.y + drawingRect.height))
        {
            pointFrom.y = (drawingRect.y + drawingRect.height);
        }

        if (pointFrom2.x < drawingRect.x)
        {
            pointFrom2.x = drawingRect.x;
        }
        if (pointFrom2.y < drawingRect.y)
        {
            pointFrom2.y = drawingRect.y;
        }
        if (pointFrom2.x > (drawingRect.x + drawingRect.width))
        {
            pointFrom2.x = (drawingRect.x + drawingRect.width);
        }
        if (pointFrom2.y > (drawingRect.y + drawingRect.height))
        {
            pointFrom2.y = (drawingRect.y + drawingRect.height);
        }

        if (pointTo.x < drawingRect.x)
        {
            pointTo.x = drawingRect.x;
        }
        if (pointTo.y < drawingRect.y)
        {
            pointTo.y = drawingRect.y;
        }
        if (pointTo.x > (drawingRect.x + drawingRect.width))
        {
            pointTo.x = (drawingRect.x + drawingRect.width);
        }
        if (pointTo.y > (drawingRect.y + drawingRect.height))
        {
            pointTo.y = (drawingRect.y + drawingRect.height);
        }

        if (pointTo2.x < drawingRect.x)
        {
            pointTo2.x = drawingRect.x;
        }
        if (pointTo2.y < drawingRect.y)
        {
            pointTo2.y = drawingRect.y;
        }
        if (pointTo2.x > (drawingRect.x + drawingRect.width))
        {
            pointTo2.x = (drawingRect.x + drawingRect.width);
        }
        if (pointTo2.y > (drawingRect.y + drawingRect.height))
        {
            pointTo2.y = (drawingRect.y + drawingRect.height);
        }
    }

    /// <summary>
    /// Counts only non-fake samples, matching the index space of GetDataSampleOriginalValue.
    /// </summary>
    public int GetDataSampleCount()
    {
        return numNonFakeDataSamples;
    }

    /// <summary>
    /// Returns the non-fake sample at the given position among non-fake samples, or zero when the
    /// position is out of range. The first and last positions come straight from the tracked
    /// indices; the others are found by walking down from the last one.
    /// </summary>
    public Vector2 GetDataSampleOriginalValue(int index)
    {
        if (index >= numNonFakeDataSamples)
        {
            return Vector2.zero;
        }
        else if (index == (numNonFakeDataSamples - 1))
        {
            return data[lastNonFakeDataSampleIndex].originalValue;
        }
        else if (index == 0)
        {
            return data[firstNonFakeDataSampleIndex].originalValue;
        }

        // Counts positions downward from the second-to-last. For types Normal, Fake, Normal,
        // Normal, position 1 is found at data index 2.
        int thisFakeIndex = numNonFakeDataSamples - 2;
        for (int i = lastNonFakeDataSampleIndex - 1; i > firstNonFakeDataSampleIndex; i--)
        {
            if (data[i].pointType != PointType.Fake)
            {
                if (index == thisFakeIndex)
                {
                        return data[i].originalValue;
                }
                thisFakeIndex--;
            }
        }

        return Vector2.zero;
    }

    // Overriden legend graphic and functions
    public override string Legend
    {
        get
        {
            return base.Legend;
        }
        set
        {
            string _legend = base.Legend;
            base.Legend = value;
            if (_legend != base.Legend)
            {
                legendNeedsLayout = true;
            }
        }
    }
    public override int LegendFontSize
    {
        get
        {
            return base.LegendFontSize;
        }
        set
        {
            int _legendFontSize = base.LegendFontSize;
            base.LegendFontSize = value;
            if (_legendFontSize != base.LegendFontSize)
            {
                legendNeedsLayout = true;
            }
        }
    }
    public override bool LegendIsVisibilityToggle
    {
        get
        {
            return base.LegendIsVisibilityToggle;
        }
        set
        {
            bool _legendIsToggle = base.LegendIsVisibilityToggle;
            base.LegendIsVisibilityToggle = value;
            if (_legendIsToggle != base.LegendIsVisibilityToggle)
            {
                legendNeedsLayout = true;
            }
        }
    }

    // Create the legend. This should update the render position so the legend is
    // positioned smartly relative to the data.  For example, the label should be
    // right below the first data point.  If that space is not available, it should
    // go on top or on a side if necessary.
    private void LayoutLegend()
    {
        // A zero height means there is no legend, which DrawLegend checks before drawing.
        legendRect.height = 0;
        if (legend != string.Empty)
        {
            Vector2 legendSize = LegendStyle.CalcSize(new GUIContent(legend));

            legendRect.width = legendSize.x;
            legendRect.height = legendSize.y;
            legendRect.x = 0;
            // The default place is the left edge, vertically centred, used when there is no pixel
            // point yet.
            legendRect.y = (drawingGUIRect.height / 2.0f) - legendRect.height / 2.0f; // Start on left center

            if (activeTransformedPointsCount > 0 && transformedData != null)
            {
                var p1 = transformedData[0]; // First point
                p1.y = Screen.height - (drawingRect.y + p1.y) - drawingGUIRect.y; // Invert y coordinate so point is at the top of the screen

                bool invalidPosition = true;
                // The label is tried to the left of the first point, above it first and then below
                // it.
                if (p1.x - legendRect.width >= 0)
                { // Start label to the left and above
                    invalidPosition = false; // OK, valid label position
                    if ((p1.y - legendRect.height) >= 0)
                    {
                        legendRect.x = p1.x - legendRect.width; // left
                        legendRect.y = p1.y - legendRect.height; // top
                    }
                    else if ((p1.y + legendRect.height) <= drawingGUIRect.height)
                    {
                        legendRect.x = p1.x - legendRect.width; // left
                        legendRect.y = p1.y + legendRect.height; // bottom
                    }
                    else
                    {
                        invalidPosition = true; // Both top and bottom are invalid, go vertical
                    }
                }

                // Neither spot on the left fits, so the label starts at the point's x, above it
                // when there is room and otherwise below it.
                if (invalidPosition)
                {
                    legendRect.x = p1.x; // Start at first point x
                    if ((p1.y - legendRect.height) >= 0)
                    {
                        legendRect.y = p1.y - legendRect.height; // top
                    }
                    else
                    {
                        legendRect.y = p1.y + legendRect.height; // bottom
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lays out the legend when needed, then draws it inside a GUI group over the drawing area.
    /// </summary>
    public virtual void DrawLegend()
    {
        if (legendNeedsLayout)
        {
            LayoutLegend();
            legendNeedsLayout = false;
        }

        // Inside the group, legendRect coordinates are relative to drawingGUIRect.
        GUI.BeginGroup(drawingGUIRect);
        if (legendRect.height > 0) // Hopefully this prevents the legend from being drawn outside of the graph holder element
        {
            if (LegendIsVisibilityToggle)
            {
                TeldeTix.UnityEngine.GUIStyle style = LegendStyle;
                Color prevColor = GUI.color;
                GUI.color = style.normal.textColor;
                // In toggle mode, clicking the legend sets Visible, which triggers its rebuild or
                // hide logic.
                Visible = GUI.Toggle(legendRect, Visible, legend, style.Internal);
                GUI.color = prevColor;
            }
            else
            {
                GUI.Label(legendRect, legend, LegendStyle.Internal);
            }
        }

        GUI.EndGroup();
    }

    /// <summary>
    /// Orders samples by x alone, which is all FindDataSampleIndex needs for its binary search.
    /// </summary>
    protected struct DataSampleComparer : IComparer<DataSample>
    {
        int IComparer<DataSample>.Compare(DataSample x, DataSample y)
        {
            // Samples with equal x compare as 0, so the search may return any one of them.
            float compareX = x.originalValue.x - y.originalValue.x;

            if (compareX > 0)
            {
                return 1;
            }
            else if (compareX < 0)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }
}
