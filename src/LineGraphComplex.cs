using UnityEngine;

/// <summary>
/// Draws one live graph of a linked signal in pixel space after the camera renders, with IMGUI
/// labels and a fade cover on top. The Camera is required because OnPostRender only fires on a
/// camera's object.
/// </summary>
[RequireComponent(typeof(Camera))]
public class LineGraphComplex : MonoBehaviour {
	/// <summary>
	/// Determines how the line should be rendered.
	/// LineRender -- Dynamic sized lines (thickness can be modified in the inspector).
	/// GLline -- Create absolutely thin lines. Thickness can't be changed. (MUCH FASTER).
	/// Bar -- Filled bars drawn with GL quads.
	/// </summary>
	public enum RenderType
	{
		LineRender = 0,
		GLLine = 1,
		Bar = 2
	}
	public RenderType renderType = RenderType.GLLine;
	/// <summary>
	/// Overwritten by resetData, which sizes the buffers from the X range and updateInterval, so
	/// the inspector value has no lasting effect.
	/// </summary>
	public int maxPoints = 1000; // Sets the max amount of points in the array

	public Rect graphRect = new Rect(0, 100, 1000, 150); // - The rect (in Unity screen coordinates) that the line graph will be drawn in

	public Vector2 axisLabelMargin = new Vector2(4,4);

	/// <summary>
	/// When true, incoming Y is taken as already in 0..1 and only clamped; when false it is mapped
	/// through minY..maxY.
	/// </summary>
	public bool preRangedY = true; // - Whether you want to range the Y values yourself, or have the script do it for you. If false, you need to set the max Y value before passing data and regularly update it if you expect the range to change.
	public float minY; // - The minimum Y value to display on the graph.
	public float maxY = 1f; // - The maximum Y value to display on the graph. If you set Range Y to false, you need to update this every frame to ensure all of the data is visible.

	/// <summary>
	/// When false, X beyond maxX pages the window forward by one full range and clears the buffers.
	/// </summary>
	public bool preRangedX; // - Whether you want to range the X values yourself, or have the script do it for you.
	public float minX; // - The minimum X value to display on the graph.
	public float maxX = 120f; // - The maximum X value to display on the graph. If you set Range X to false, you need to update this every frame to ensure all of the data is visible.

	/// <summary>
	/// Example: 0.5 maps a 0..1 value into 0.25..0.75, keeping the trace centred.
	/// </summary>
	public float vertScale = 1f; // - A scaling factor between 0 and 1 for the line graph (1 is full height, .5 is half-height, etc.)
	public bool timeX = true;

	public Color lineColor = new Color(1f, .5f, 0f, 1f); // - The color of the line in the line graph.
	public Color[] barColor;
	public string labelText = "";
	public float labelIndent = 5f; // - The indent from the top left of the G
	private Rect labelRect = new Rect(0, 0, 100, 20);
    private float labelWidth = 100f;
    private Rect labelBackgroundRect = new Rect(0, 0, 100, 20);
    public Color labelColor = new Color(.247f, .247f, .247f, 1f);
	public bool needsRefresh = true; // - If set to true, this checkbox refreshes all of the components in the graph in the editor, useful when changing many values at once so the graph doesn't need to be refreshed after every value is changed
	public bool showGrid = true; // - Whether or not you want the graph to show a grid
	public bool showAxisLabelsX = true; // - Whether or not you want the axis labels on the outside of the graph
	public bool showAxisLabelsY = true; // - Whether or not you want the axis labels on the outside of the graph
	public Color gridColor = new Color(1f, 1f, 1f, 1f); // - The color of the grid lines.
	public Color axisLabelColor = new Color(1f, 1f, 1f, 1f); // - The color of the axis label text.
	private GUIStyle axisLabelStyle = new GUIStyle();

	public bool drawBorder = true;

	/// <summary>
	/// Grid lines per label division. Example: range 120, interval 30, ratio 2 gives 8 grid boxes
	/// and 8 lines.
	/// </summary>
	public Vector2 gridLabelRatio = new Vector2(1f, 1f); // - The ratio at which labels or grid undivides show. A value of 1 indicates they will be on the units divisor. A value of 2 means they will be between the divisor. A value of 10 indicated a total of 10 line cahanges inbetween divisors
	public Vector2 axisLabelInterval = new Vector2(30, .2f);
	public Vector2 axisLabelPrecision = new Vector2(2, 2);

	public Font labelFont;
	public Texture labelBackground;
	public Font axisLabelFont;

    int numGridLinesXInt = 0;
	int numGridLinesYInt = 0;
	int numAxisLabelsXInt = 0;
	int numAxisLabelsYInt = 0;
	float[] gridPointsX;
	float[] gridPointsY;
	Rect[] axisLabelRectsX;
	Rect[] axisLabelRectsY;
	string[] axisLabelsX;
	string[] axisLabelsY;
	LineRenderer LR;

	float rangeX;
	Vector2[] originalData;
	Vector2[] rangedData;
	Vector2[] transformedData;
	float currentTime;
	int dataIndex = 0;

	Rect guiGraphRect;
	Rect guiLineGraphRect;
	Rect lastGraphRect;
	Rect lineGraphRect;
	Vector2 lineGraphRectBR;

	float opacity = 1f;
	public float targetOpacity = 1f;
    public Texture opacityCover;
	GUIStyle fontStyle;

	Camera attachedCam;

	void Start(){
		// Defaults
		rangeX = maxX - minX;
		// Must run before any add call, since the data arrays are only created here and in
		// LayoutAll.
		resetData();
		// Get the attached line renderer
		if (renderType == RenderType.LineRender) {
		 	// LineRender mode needs both a LineRenderer and the camera on this object; neither is
		 	// fetched in the other modes.
		 	LR = this.gameObject.GetComponent<LineRenderer>();
			attachedCam = this.gameObject.GetComponent<Camera>();
		} else if (renderType == RenderType.GLLine || renderType == RenderType.Bar) {
			if (LineGraphGrid.gridMaterial == null) {
				// The GL modes share the static material owned by LineGraphGrid.
				LineGraphGrid.CreateLineMaterial();
			}
		}
		// Initialize with data
		lastGraphRect = graphRect;
		// Forces LayoutAll on the first OnGUI, which also computes lineGraphRect that add depends
		// on.
		needsRefresh = true;
	}

	public ServerData.LinkProperty linkProp;
	float updateTimer = 0f;
	public float updateInterval = .033f;

	// Update is called once per frame
	void Update () {
        currentTime += Time.deltaTime;

		updateTimer += Time.deltaTime;
		// Samples at most once per interval; the timer restarts at zero, so the leftover past the
		// interval is dropped.
		if (updateTimer > updateInterval) {
			add(new Vector2(currentTime, ServerData.GetRangedProp(linkProp)));
			updateTimer = 0f;
		}

		if (opacity != targetOpacity) {
			opacity = Calc.TargetOpacity(opacity, targetOpacity);
		}
        if (renderType == RenderType.LineRender) {
            LR.SetVertexCount(dataIndex);
            for (int i = 0; i < dataIndex; i++) {
				// Data is in screen pixels, so each point is converted to world space for the
				// LineRenderer.
				Vector3 mouse = attachedCam.ScreenToWorldPoint(new Vector3(transformedData[i].x, transformedData[i].y, attachedCam.nearClipPlane));
                LR.SetPosition(i, mouse);
            }
        }

		// A changed graphRect triggers a full relayout on the next OnGUI, which also clears the
		// data.
		if (lastGraphRect.x != graphRect.x || lastGraphRect.y != graphRect.y || lastGraphRect.width != graphRect.width || lastGraphRect.height != graphRect.height) {
			needsRefresh = true;
			lastGraphRect = graphRect;
		}
	}

	void resetData() {
		// We use Mathf.CeilToInt() for some accuracy issues
		maxPoints = Mathf.CeilToInt((maxX - minX) / updateInterval) + 10;
		originalData = new Vector2[maxPoints];
		rangedData = new Vector2[maxPoints];
		transformedData = new Vector2[maxPoints];
		dataIndex = 0;
		currentTime = 0f;
	}
        
    public void LayoutAll() {

		/* ---- PRE-CALCULATIONS ---- */

		// Find number of axis labels
		float axisLabelRangeX = maxX - minX;
		float axisLabelRangeY = maxY - minY;
        
        // Fractional division counts are kept so label and grid positions scale with the true
        // range.
        float divisionsX = axisLabelRangeX / axisLabelInterval.x;
        float divisionsY = axisLabelRangeY / axisLabelInterval.y;

        numAxisLabelsXInt = Mathf.CeilToInt(divisionsX);
		numAxisLabelsYInt = Mathf.CeilToInt(divisionsY);

		// Calc style and get axis label height
		// The axis label height is calculated based on the length of a lower case letter with ascenders and descenders, you can also just use the constant.
		axisLabelStyle.font = axisLabelFont;
		axisLabelStyle.normal.textColor = axisLabelColor;
		// Measures text with ascenders and descenders so every label gets the same height.
		float axisLabelHeight = axisLabelStyle.CalcSize(new GUIContent("Aypqj")).y;

        guiGraphRect = Calc.RectToGUI(graphRect);
		lineGraphRect = graphRect;

		// Create axis label text - Create axis label rects - Make room for axis labels if any are visible - Set Line Graph Rect
		Vector2 lineGraphRectTR;
        if (showAxisLabelsX && numAxisLabelsXInt > 0) {

            axisLabelsX = new string[numAxisLabelsXInt];
            axisLabelRectsX = new Rect[numAxisLabelsXInt];
            string formattedNum;
            string precisionString = Calc.GetPrecisionString((int)axisLabelPrecision.x);
            precisionString = "{0" + precisionString + "}";
            for (int i = 0; i < numAxisLabelsXInt; i++) {
                float temp = minX + axisLabelInterval.x * i;
                if (timeX) {
                    formattedNum = Calc.GetTimeLabel((int)temp);
                } else {
                    formattedNum = string.Format(precisionString, temp);
                }
                
                axisLabelsX[i] = formattedNum;
                axisLabelRectsX[i].width = axisLabelStyle.CalcSize(new GUIContent(formattedNum)).x;
                axisLabelRectsX[i].height = axisLabelHeight;
            }
            float actualLabelHeight = axisLabelHeight + axisLabelMargin.x * 2;
            // Moves the plot down by the label band height. Vertical axis-label margin comes from
            // axisLabelMargin.x.
            lineGraphRect.height -= actualLabelHeight;
            lineGraphRect.y += actualLabelHeight;
        }
		if (showAxisLabelsY && numAxisLabelsYInt > 0) {
            
            axisLabelsY = new string[numAxisLabelsYInt];
			axisLabelRectsY = new Rect[numAxisLabelsYInt];
			string formattedNum;
			string precisionString = Calc.GetPrecisionString((int)axisLabelPrecision.y);
			precisionString = "{0" + precisionString + "}";
			float maxLabelWidth = 0, temp = 0;
			for (int i = 0; i < numAxisLabelsYInt; i++) {
				temp = minY + axisLabelInterval.y * i;
				formattedNum = string.Format (precisionString, temp);
				axisLabelsY [i] = formattedNum;
				temp = axisLabelStyle.CalcSize (new GUIContent (formattedNum)).x;
				axisLabelRectsY[i].width = temp;
				axisLabelRectsY [i].height = axisLabelHeight;
				if (temp > maxLabelWidth) {
					maxLabelWidth = temp;
				}
			}

			float actualLabelWidth = maxLabelWidth + axisLabelMargin.y * 2;
			// Shifts the plot right by the widest Y label plus margins on both sides.
			lineGraphRect.width -= actualLabelWidth;
			lineGraphRect.x += actualLabelWidth;
            
        }
        lineGraphRectBR = new Vector2(lineGraphRect.x + lineGraphRect.width, lineGraphRect.y + lineGraphRect.height);
        guiLineGraphRect = Calc.RectToGUI(lineGraphRect);
		// Despite the name, this is the bottom-right corner in GUI coordinates, where Y points
		// down.
		lineGraphRectTR = new Vector2(guiLineGraphRect.x + guiLineGraphRect.width, guiLineGraphRect.y + guiLineGraphRect.height);

		// Position axis labels
        if (showAxisLabelsX && numAxisLabelsXInt > 0) {
            // X axis labels are positioned at bottom of graph and centered horizontally.
            float axisLabelY = lineGraphRectTR.y + axisLabelMargin.x;
            float halfHeight = axisLabelRectsX[0].width / 2;
			// The first X label sits flush with the left edge instead of centred on it.
			axisLabelRectsX[0].x = guiLineGraphRect.x;
			axisLabelRectsX[0].y = axisLabelY;
			for (int i = 1; i < numAxisLabelsXInt; i++) {
                halfHeight = axisLabelRectsX[i].width / 2;
                axisLabelRectsX[i].x = guiLineGraphRect.x + (i / divisionsX) * guiLineGraphRect.width - halfHeight;
				axisLabelRectsX[i].y = axisLabelY;
			}
            // Pulls the last X label back inside the plot if it overhangs the right edge.
            float xModifier = axisLabelRectsX[numAxisLabelsXInt - 1].x + axisLabelRectsX[numAxisLabelsXInt - 1].width - lineGraphRectBR.x;
            if (xModifier > 0) {
                axisLabelRectsX[numAxisLabelsXInt - 1].x -= xModifier;
            }
		}

		if (showAxisLabelsY && numAxisLabelsYInt > 0) {
			// Y axis labels are positioned at left of graph and centered vertically.
			for (int i = 0; i < numAxisLabelsYInt; i++) {
				axisLabelRectsY[i].x = guiLineGraphRect.x - axisLabelRectsY[i].width - axisLabelMargin.y;
				// Labels are stacked upward from the bottom edge and vertically centred on their
				// tick.
				axisLabelRectsY[i].y = lineGraphRectTR.y - axisLabelRectsY[i].height/2 - (i / divisionsY) * guiLineGraphRect.height;
			}
		}

		// Calculate grid line positions
		if (showGrid) {
			float gridBoxesX = divisionsX * gridLabelRatio.x;
			float gridBoxesY = divisionsY * gridLabelRatio.y;
			// Lines are placed at the end of each whole box; a fractional last box gets no line.
			numGridLinesXInt = Mathf.FloorToInt(gridBoxesX);
			numGridLinesYInt = Mathf.FloorToInt(gridBoxesY);
			gridPointsX = new float[numGridLinesXInt];
			gridPointsY = new float[numGridLinesYInt];
			for (int i = 1; i <= numGridLinesXInt; i++) {
				gridPointsX [i - 1] = lineGraphRect.x + (i / gridBoxesX) * lineGraphRect.width;
			}
			for (int i = 1; i <= numGridLinesYInt; i++) {
				gridPointsY [i - 1] = lineGraphRect.y + (i / gridBoxesY) * lineGraphRect.height;
			}
		}

		labelRect.width = labelWidth - labelIndent;
		labelRect.x = labelIndent;

		// Layout changes invalidate stored pixel positions, so buffered data is discarded.
		resetData();
	}

	void add(Vector2 vec) {
		if (!preRangedX && vec.x > maxX) {
				// Pages the window forward by the range fixed in Start, not the current range.
				minX += rangeX;
				maxX += rangeX;
				resetData();
		}
		// Keeps one slot free; when the buffer fills, the graph restarts empty rather than
		// scrolling.
		if ((dataIndex + 1) >= maxPoints) {
			resetData();
		}
		// Any point still outside the window, including one earlier in time, rebases the window to
		// start at this point with the same width.
		if (vec.x > maxX || vec.x < minX) {
			float currentRange = maxX - minX;
			minX = vec.x;
			maxX = minX + currentRange;
			resetData();
		}
		originalData[dataIndex] = vec;

		if (!this.preRangedY) {
			// Divides by zero if maxY equals minY.
			vec.y = (vec.y - minY)/(maxY-minY);
		}
		if (!this.preRangedX) {
			vec.x = (vec.x - minX)/(maxX-minX);
		}

		vec.x = Mathf.Clamp01(vec.x);
		vec.y = Mathf.Clamp01(vec.y);
		// Applied after clamping, so the value lies between (1 - vertScale) / 2 and (1 +
		// vertScale) / 2.
		vec.y = (vec.y * vertScale) + (1f - vertScale) / 2; // Vertical Scale
		rangedData[dataIndex] = vec;
		vec.x = lineGraphRect.x + vec.x * lineGraphRect.width;
		// Uses the pixel rect where Y grows upward, which matches GL.LoadPixelMatrix in
		// OnPostRender.
		vec.y = lineGraphRect.y + vec.y * lineGraphRect.height;
		transformedData[dataIndex] = vec;

		dataIndex += 1;
	}

	void OnPostRender() { // Graphics
		if (renderType == RenderType.GLLine || renderType == RenderType.Bar) {
			// A line segment needs at least two points, so the frame, grid and data stay hidden
			// until then.
			if (dataIndex > 1) {
				LineGraphGrid.gridMaterial.SetPass(0);
				GL.PushMatrix();
				GL.LoadPixelMatrix();
				GL.Begin(GL.LINES);

				if (opacity == 1f) {
					GL.Color(gridColor);
				} else {
					// Premultiplies the colour, alpha included, so the material's alpha blending
					// fades the grid.
					GL.Color(gridColor * opacity);
				}

				// Border
				if (drawBorder) {
					GL.Vertex3(lineGraphRect.x, lineGraphRect.y, 0f);
					GL.Vertex3(lineGraphRect.x + lineGraphRect.width, lineGraphRect.y, 0f);
					// GL.LINES takes separate vertex pairs, so each corner is emitted twice.
					GL.Vertex3(lineGraphRect.x + lineGraphRect.width, lineGraphRect.y, 0f);
					GL.Vertex3(lineGraphRect.x + lineGraphRect.width, lineGraphRect.y + lineGraphRect.height, 0f);
					GL.Vertex3(lineGraphRect.x + lineGraphRect.width, lineGraphRect.y + lineGraphRect.height, 0f);
					GL.Vertex3(lineGraphRect.x, lineGraphRect.y + lineGraphRect.height, 0f);
					GL.Vertex3(lineGraphRect.x, lineGraphRect.y + lineGraphRect.height, 0f);
					GL.Vertex3(lineGraphRect.x, lineGraphRect.y, 0f);
				}

                // Grid
                for (int i = 0; i < numGridLinesXInt; i++) {
					GL.Vertex3(gridPointsX[i], lineGraphRect.y, 0);
					GL.Vertex3(gridPointsX[i], lineGraphRectBR.y, 0);
				}
				for (int i = 0; i < numGridLinesYInt; i++) {
					GL.Vertex3(lineGraphRect.x, gridPointsY[i], 0);
					GL.Vertex3(lineGraphRectBR.x, gridPointsY[i], 0);
				}

				if (renderType == RenderType.GLLine) {
					if (opacity == 1f) {
						GL.Color(lineColor);
					} else {
						GL.Color(lineColor * opacity);
					}
					// Data line
					for (int i = 0; i < dataIndex - 1; i++) {
						GL.Vertex3(transformedData[i].x, transformedData[i].y, 0);
						GL.Vertex3(transformedData[i + 1].x, transformedData[i + 1].y, 0);
					}
				} else if (renderType == RenderType.Bar) {
					// The line batch with the border and grid is closed before switching to quads
					// for the bars.
					GL.End();
					GL.Begin(GL.QUADS);
					if (opacity == 1f) {
						GL.Color(lineColor);
					} else {
						GL.Color(lineColor * opacity);
					}

					Vector2 leftBottom = new Vector2 (0, lineGraphRect.y);
					Vector2 rightTop = new Vector2 (0, 0);
					// The first bar spans from the left edge to the first sample; it is skipped
					// when that sample is already at the left edge.
					rightTop.x = rangedData [0].x * lineGraphRect.width + lineGraphRect.x;
					if (rightTop.x > lineGraphRect.x) {
						leftBottom.x = lineGraphRect.x;
						rightTop.y = rangedData [0].y * lineGraphRect.height + lineGraphRect.y;
						GL.Vertex3(leftBottom.x, leftBottom.y, 0);
						GL.Vertex3(leftBottom.x, rightTop.y, 0);
						GL.Vertex3(rightTop.x, rightTop.y, 0);
						GL.Vertex3(rightTop.x, leftBottom.y, 0);
					}
					// Each later bar spans from the previous sample's X to this one and rises from
					// the bottom edge to this sample's Y.
					for (int i = 1; i < dataIndex; i++) {
						leftBottom.x = rangedData [i - 1].x * lineGraphRect.width + lineGraphRect.x;
						rightTop.x = rangedData [i].x * lineGraphRect.width + lineGraphRect.x;
						rightTop.y = rangedData [i].y * lineGraphRect.height + lineGraphRect.y;
						GL.Vertex3(leftBottom.x, leftBottom.y, 0);
						GL.Vertex3(leftBottom.x, rightTop.y, 0);
						GL.Vertex3(rightTop.x, rightTop.y, 0);
						GL.Vertex3(rightTop.x, leftBottom.y, 0);
					}
				}

				GL.End();
				GL.PopMatrix();
			}
		}
	}
    void OnGUI() {
        if (needsRefresh) {
            // Layout is done inside OnGUI because GUIStyle.CalcSize needs the IMGUI context.
            LayoutAll();
			needsRefresh = false;
        }
		// Axis labels
		if (showAxisLabelsX) {
			for (int i = 0; i < numAxisLabelsXInt; i++) {
				GUI.Label(axisLabelRectsX[i], axisLabelsX[i], axisLabelStyle);
			}
		}
		if (showAxisLabelsY) {
			for (int i = 0; i < numAxisLabelsYInt; i++) {
				GUI.Label(axisLabelRectsY[i], axisLabelsY[i], axisLabelStyle);
			}
		}

        GUI.BeginGroup(guiLineGraphRect);
        if (labelBackground != null) GUI.DrawTexture(labelBackgroundRect, labelBackground);
        fontStyle = new GUIStyle();
        fontStyle.font = labelFont;
        fontStyle.normal.textColor = labelColor;
		GUI.Label(labelRect, labelText, fontStyle);
		GUI.EndGroup();

		// Opacity Chnaging
		if (opacity != 1f) {
			// Fading is done by covering the whole graph with a texture whose alpha rises as
			// opacity falls.
			GUI.color = new Color(1f, 1f, 1f, 1f - opacity);//alpha
			GUI.DrawTexture(guiGraphRect, opacityCover);
		}
	}
}
