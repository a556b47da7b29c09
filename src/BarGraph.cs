using UnityEngine;
using TeldeTix.UnityEngine;
using Font = TeldeTix.UnityEngine.Font;
using GUIStyle = UnityEngine.GUIStyle;

/// <summary>
/// Displays the container of a bar graph missing just the filest default graph.
/// </summary>
[RequireComponent (typeof(Camera))]
public class BarGraph : MonoBehaviour {

#region Vars
	/// <summary>
	/// Size of the graph within the world reference stage. Fixed unless the game screen changes aspect ratio.
	/// </summary>
	public Rect graphRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Size of the line graph within the graph with axis labels and title removed.
	/// </summary>
	private Rect lineGraphRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// List with bar sizes relative to lineGraphRect.
	/// </summary>
	public Rect[] bars;

	/// <summary>
	/// Whether or not to display the graph.
	/// </summary>
	public bool visible = true;

	/// <summary>
	/// Something changed that requires the graph components to be laid out again.
	/// </summary>
	private bool needsLayout = true;

#region Title Settings
	/// <summary>
	/// Display a title on the graph.
	/// </summary>
	public bool showTitle = true;

	/// <summary>
	/// Text drawn in titleRect inside the graph group when showTitle is set.
	/// </summary>
	public string titleText = "";

	/// <summary>
	/// Position and size of the title outside of the linegraph inside the graph in world space. Values are corrected for GUI space internally.
	/// </summary>
	public Rect titleRect = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Style of title text.
	/// </summary>
	public TeldeTix.UnityEngine.GUIStyle titleStyle = new TeldeTix.UnityEngine.GUIStyle();

	/// <summary>
	/// Extra padding between the title edges and the text.
	/// </summary>
	public Vector2 titleMargin = new Vector2(4, 4);
#endregion

#region Legend
	/// <summary>
	/// Display a legend on the graph.
	/// </summary>
	public bool showLegend;

	/// <summary>
	/// Type of the x axis for the graph.
	/// </summary>
	public string legendX = "";
	public string legendY = "";

	/// <summary>
	/// The style of the legend text.
	/// </summary>
    private TeldeTix.UnityEngine.GUIStyle legendStyle = new TeldeTix.UnityEngine.GUIStyle();

	private Rect legendXLeftRect = new Rect(0, 0, 0, 0);
	private Rect legendXRightRect = new Rect(0, 0, 0, 0);
	private Rect legendYLeftRect = new Rect(0, 0, 0, 0);
	private Rect legendYRightRect = new Rect(0, 0, 0, 0);

	private string legendXLeftText = "Graph legend: X axis - ";
	private string legendYLeftText = "Y axis - ";
#endregion

#region AxisLabels
	public bool showAxisXLabels = true;
	public bool showAxisYLabels = true;
	/// <summary>
	/// Spacing between the bottom and left axis and their labels.
	/// </summary>
	public Vector2 axisLabelMargin = new Vector2(4,4);
	/// <summary>
	/// How big the axis labels can be, once calculated how many rows (for y) and columns (for x) are necessary.
	/// </summary>
	private GUIStyle axisLabelStyle = new GUIStyle();
	private int axisLabelFontSize = 14;
	/// <summary>
	/// Strings are easier to support both time based labels and number labels without doing too much work.
	/// </summary>
	private string [] labelAxisX;
	private string [] labelAxisY;
	/// <summary>
	/// Number of labels along each axis.
	/// </summary>
	private int numLabelAxisX;
	private int numLabelAxisY;
	/// <summary>
	/// Rect in which each label is fitted in world space. Adjusted for gui space before being displayed.
	/// </summary>
	private Rect [] labelAxisXRect;
	private Rect [] labelAxisYRect;
#endregion

#region Grid
	/// <summary>
	/// The color of the grid lines.
	/// </summary>
	public Color gridColor = new Color(1f, 1f, 1f, .6f);
	public Color barColor = new Color(1f, .1f, .1f, 1);
	/// <summary>
	/// Corners of the line graph rect.
	/// </summary>
	private Vector2 lineGraphRectBR;
	/// <summary>
	/// Rect copy in GUIspace.
	/// </summary>
	private Rect guiLineGraphRect;
	/// <summary>
	/// Something changed that requires a redraw.
	/// </summary>
	public bool needsRefresh;
	/// <summary>
	/// Texture behind the graph if there's one.
	/// </summary>
	public Texture2D graphTexture;
	/// <summary>
	/// Texture behind the line graph area if there's one.
	/// </summary>
	public Texture2D lineGraphTexture;
	/// <summary>
	/// Show a grid over the line graph area.
	/// </summary>
	public bool showGrid;
	/// <summary>
	/// Stores the position of the gridlines. Update this array if the linegraph area is modified.
	/// GridPointsX and Y are in world space, relatively laid out on screen.
	/// </summary>
	private float [] gridPointsX;
	private float [] gridPointsY;
	private int numGridLinesX;
	private int numGridLinesY;
#endregion

#region Bars
	/// <summary>
	/// List of bar values from 0 to 1. 1 is the top of the graph, 0 the bottom. Values above one
	/// will be clipped strictly to the graph rect, but lower values will influence the layout
	/// of other graph components, like the text labels.
	/// </summary>
	float [] barValues;
	private int numBars;
	private Rect [] barRects;
	/// <summary>
	/// Percentage of the available space occupied by the bars. The rest should be a white space of padding between bars.
	/// </summary>
	private float barWidth;
	private bool barRectsReady;
#endregion

	// Uses World space to layout all items that compose the graph and autosizes labels.
#endregion

	//----------------Unity Functions Region - START----------------

	#region Unity Functions

	private Font axisLabelFont;
	private const int axisLabelOriginalFontSize = 14;
	/// <summary>
	/// The font is fetched in Awake so it already exists when Start builds axisLabelStyle from it.
	/// </summary>
	private void Awake() {
		axisLabelFont = Calc.DefaultFontProvider.GetFont(axisLabelFontSize);
	}

	private void Start () {
		titleStyle = new TeldeTix.UnityEngine.GUIStyle();
		titleStyle.font = Calc.DefaultFontProvider.GetFont(axisLabelOriginalFontSize);
		titleStyle.wordWrap = false;
		titleStyle.normal.textColor = new Color(0f, 0f, 0f, 1f);
		titleStyle.clipping = TextClipping.Overflow;
		titleStyle.alignment = TextAnchor.MiddleLeft;
		
		axisLabelStyle = new GUIStyle();
		axisLabelStyle.font = axisLabelFont.Resource;
		axisLabelStyle.wordWrap = false;
		axisLabelStyle.normal.textColor = new Color(0f, 0f, 0f, 1f);
		axisLabelStyle.clipping = TextClipping.Overflow;
		axisLabelStyle.alignment = TextAnchor.MiddleCenter;

		Color col = MMComponentFactory.Instance.BaseColor;
		// The legend colour is the menu base colour darkened per channel, with each channel
		// clamped at 0 so it never goes negative.
		col.r -= .021f;
		col.r = col.r < 0 ? 0 : col.r;
		col.g -= .162f;
		col.g = col.g < 0 ? 0 : col.g;
		col.b -= .14f;
		col.b =  col.b < 0 ? 0 : col.b;

		legendStyle = new TeldeTix.UnityEngine.GUIStyle();
		legendStyle.font = Calc.DefaultFontProvider.GetFont(axisLabelOriginalFontSize);
		legendStyle.wordWrap = false;
		legendStyle.normal.textColor = col;
		legendStyle.clipping = TextClipping.Overflow;

		lineGraphTexture = TeldeTix.Resources.Load<Texture2D> ("gui/ColorSchemes/Standard/hrv_bg");
		graphTexture = TeldeTix.Resources.Load<Texture2D> ("gui/MainMenu/MMMainBackground");

		needsRefresh = true;

		// Make sure the grid matrial is loaded
        LineGraphGrid.CreateLineMaterial ();

		needsLayout = true;
	}

	private void Update () {

	}

	#endregion

	//----------------Unity Functions Region - END----------------
	public void LayoutAll() {
		if (!visible) {
			return;
		}
		// The flag is cleared first, so a layout that ends early still is not repeated every
		// frame.
		needsLayout = false;
		// if readjusting the axis labels text sizes, adjust the number of labels
		// to a sane number
		if (numLabelAxisX > numBars) {
			numLabelAxisX = numBars;
		}

		// Calculate label line height in gui space to set the proper size of the containers
		axisLabelStyle.font = axisLabelFont.Resource;
		axisLabelFontSize = axisLabelOriginalFontSize;

		// A sample with tall letters and descenders gives a line height that fits any label.
		float labelHeightGUI = axisLabelStyle.CalcSize(new GUIContent("Aypqj")).y;

		// Create a rect without margins in line space
		lineGraphRect = graphRect;

		// Discount title to linegraph rect if present
		if (showTitle) {
			float titleHeight = titleStyle.CalcSize(new GUIContent("Aypqj")).y + titleMargin.y * 2;
			lineGraphRect.height -= titleHeight;
		}

		// Create a column for axis Y labels if we have them
		if (showAxisYLabels && numLabelAxisY > 0) {
			float sizeLabel = 0;
			float sizeLargerLabel = 0;
			// labelAxisYRect must already be sized to numLabelAxisY, as setAxisLabelsY does.
			for (int i = 0; i < numLabelAxisY; i ++) {
				sizeLabel = axisLabelStyle.CalcSize(new GUIContent(labelAxisY[i])).x;

				labelAxisYRect[i].width = sizeLabel;
				labelAxisYRect[i].height = labelHeightGUI;
				if (sizeLabel > sizeLargerLabel)
					sizeLargerLabel = sizeLabel;
			}

			// The widest Y label plus a margin on both sides sets the width of the label column
			// taken from the left of the plot.
			float labelWidth = sizeLargerLabel + axisLabelMargin.y * 2;

			lineGraphRect.width -= labelWidth;
			lineGraphRect.x += labelWidth;
			titleRect.x = labelWidth;
		}

		// Create a row for axis X labels if we have them
		if (showAxisXLabels && numLabelAxisX > 0) {
			// For now we will assume all X labels will be of the same size.
			// Width is determined in advance
			float labelRectWidth = lineGraphRect.width / numLabelAxisX;
			Vector2 labelRectSize = new Vector2(labelRectWidth, labelHeightGUI);

			// This first call will keep updating the axisLabelFontSize
			int origAxisLabelFontSize = axisLabelFontSize;
			for (int i = 0; i < numLabelAxisX; i ++) {
				// axisLabelFontSize is passed in and written back, so each label starts from the
				// size the previous one needed.
				Calc.CalcSize(axisLabelStyle, labelAxisX[i], labelRectSize, axisLabelFontSize, out axisLabelFontSize);
				labelAxisXRect[i].width = labelRectWidth;
				labelAxisXRect[i].height = labelHeightGUI;
			}
			// If the font size changed, the line height is measured again so the label row below
			// uses the new size.
			if (origAxisLabelFontSize != axisLabelFontSize) {
				labelHeightGUI = axisLabelStyle.CalcSize(new GUIContent("Aypqj")).y;
			}

		}

		// Test legend with an empty string
		if (showLegend) {
			Vector2 legendLabelDimensions = legendStyle.CalcSize(new GUIContent("Aypqj"));
			// The legend takes two stacked lines, each with margins above and below.
			float legendLabelHeight = legendLabelDimensions.y * 2 + titleMargin.y * 4;
			float legendBoxHeight = legendLabelDimensions.y + titleMargin.y * 2;
		
			lineGraphRect.height -= legendLabelHeight;
			lineGraphRect.y += legendLabelHeight;
			float legendInitialX = 0;
			
			legendXLeftRect = Calc.RectToGUI (new Rect (legendInitialX + lineGraphRect.x, lineGraphRect.y - legendBoxHeight,  legendStyle.CalcSize(new GUIContent(legendXLeftText)).x + titleMargin.x, legendBoxHeight));
			// The Y caption is right-aligned with the end of the X caption, on the line above it.
			legendYLeftRect = Calc.RectToGUI (new Rect (legendXLeftRect.x + legendXLeftRect.width - legendStyle.CalcSize(new GUIContent(legendYLeftText)).x - titleMargin.x, lineGraphRect.y - 2 * legendBoxHeight,  legendStyle.CalcSize(new GUIContent(legendYLeftText)).x + titleMargin.x, legendBoxHeight));
			legendXRightRect = Calc.RectToGUI (new Rect (legendXLeftRect.x + legendXLeftRect.width, lineGraphRect.y - legendBoxHeight,  legendStyle.CalcSize(new GUIContent(legendX)).x + titleMargin.x, legendBoxHeight));
			legendYRightRect = Calc.RectToGUI (new Rect (legendYLeftRect.x + legendYLeftRect.width, lineGraphRect.y - 2 * legendBoxHeight,  legendStyle.CalcSize(new GUIContent(legendY)).x + titleMargin.x, legendBoxHeight));
		}

 		if (showAxisXLabels && numLabelAxisX > 0) {
			float labelMargin = labelHeightGUI + axisLabelMargin.x * 2;
			lineGraphRect.height -= labelMargin;
			lineGraphRect.y += labelMargin;
		}
		
		lineGraphRectBR = new Vector2(lineGraphRect.x + lineGraphRect.width, lineGraphRect.y + lineGraphRect.height);
		guiLineGraphRect = Calc.RectToGUI (lineGraphRect);
		Vector2 lineGraphRectBottomRightGUI = new Vector2(guiLineGraphRect.x + guiLineGraphRect.width, guiLineGraphRect.y + guiLineGraphRect.height);
 		
		// Reorder the x labels so they are to the right for the bar, not to the left, get corrected afterwards
		if (showAxisXLabels && numLabelAxisX > 1) {
			// Labels sit just below the plot in GUI space, where y grows downward.
			float labelBase = lineGraphRectBottomRightGUI.y + axisLabelMargin.x;
			for (int i = 0; i  < numLabelAxisX; i++) {
				// Split the labels with margins between the X labels, avoid placing a last margin.
				float labelMargin = 0;

				// Each label starts at its fraction of the width: label i of n starts at i/n of
				// the plot, so the first is at the left edge.
				labelAxisXRect[i].x = (guiLineGraphRect.x + (float)i / ((float)numLabelAxisX) * guiLineGraphRect.width) - labelMargin;
				labelAxisXRect[i].y = labelBase;
			}

			// Reposition the last label, for it may have been clipped off the screen, adjust to be rendered inside character wise with its margin
			float overClipping = (labelAxisXRect[numLabelAxisX - 1].x + labelAxisXRect[numLabelAxisX - 1].width) - lineGraphRectBR.x;
			if (overClipping > 0) {
				labelAxisXRect[numLabelAxisX - 1].x -= overClipping;
			}
		}

		// More than one label is needed here, because the spacing divides by numLabelAxisY - 1.
		if (showAxisYLabels && numLabelAxisY > 1) {
			for (int i = 0; i<numLabelAxisY; i++) {
				// Labels will be left aligned so their right vertex will be on the left hand side of the line graph
				labelAxisYRect[i].x = guiLineGraphRect.x - labelAxisYRect[i].width - axisLabelMargin.x;

				// Place labels along the Y axis for bottom to top
				labelAxisYRect[i].y = lineGraphRectBottomRightGUI.y - labelAxisYRect[i].height / 2 - ((float)i/((float)numLabelAxisY - 1)) * guiLineGraphRect.height;
			}
		}

 		if (showGrid) {
			numGridLinesY = numLabelAxisY;
			// X lines scale with the plot's aspect ratio so cells stay about square, e.g. 5 Y
			// lines on a 600x300 plot give 10 X lines.
			numGridLinesX = Mathf.FloorToInt(numGridLinesY * (lineGraphRect.width/lineGraphRect.height));
			gridPointsX = new float[numGridLinesX];
			gridPointsY = new float[numGridLinesY];
			// with a strict aspect ratio for cells
			for (int i = 0; i < numGridLinesX; i ++) {
				// Lines are spread from edge to edge inclusive, dividing by count - 1; with a
				// single line that divisor is 0.
				gridPointsX[i] = lineGraphRect.x + (float)i/((float)numGridLinesX-1) * lineGraphRect.width;
			}

			for (int i = 0; i < numGridLinesY; i ++) {
				gridPointsY[i] = lineGraphRect.y + (float)i/((float)numGridLinesY-1) * lineGraphRect.height;
			}
		}

		// Create bars
		if (numBars > 0) {
			barRectsReady = true;
			barRects = new Rect[numBars];
			// Each bar gets an equal slot and fills barWidth of it, centred by shifting half of
			// the spare space; e.g. slot 50 at 0.6 gives a bar 30 wide, offset by 10.
			float oneBarWidth = lineGraphRect.width / numBars;
			float oneBarVisualWidth = oneBarWidth * barWidth;
			for (int i = 0; i < numBars; i++) {
					// Height scales with the bar's value; lineGraphRect is in world space with y
					// upward, matching the pixel matrix used for GL drawing.
					barRects[i] = new Rect(lineGraphRect.x + i*oneBarWidth, lineGraphRect.y, oneBarVisualWidth, lineGraphRect.height * (barValues[i]));
					barRects[i].x += oneBarWidth * (1 - barWidth) / 2;
			}
		}
	}

	private void OnGUI() {
		if (!visible) {
			return;
		}
		// Layout runs here, lazily, so setters can be called many times before a single layout.
		if (needsLayout) {
			LayoutAll();
		}
		// Draw the whole graph rect

		GUI.DrawTexture(Calc.RectToGUI(graphRect), graphTexture);

		// Draw line graph background
		GUI.DrawTexture(Calc.RectToGUI(lineGraphRect), lineGraphTexture);

		if (showTitle) {
			// Draw title
			GUI.BeginGroup(Calc.RectToGUI(graphRect));
			GUI.Label(titleRect, titleText, titleStyle.Internal);
			GUI.EndGroup();
		}

		// Axis labels
		if (showAxisXLabels) {
			for (int i = 0; i  < numLabelAxisX; i++) {
				GUI.Label (labelAxisXRect[i], labelAxisX[i], axisLabelStyle);
			}
		}

		if (showAxisYLabels) {
			for (int i = 0; i  < numLabelAxisY; i++) {
				GUI.Label (labelAxisYRect[i], labelAxisY[i], axisLabelStyle);
			}
		}

		// Label legends (drawn before GL operations
		if (showLegend) {
			GUI.Label(legendXLeftRect, legendXLeftText, legendStyle.Internal);
			GUI.Label(legendXRightRect, legendX, legendStyle.Internal);
			GUI.Label(legendYLeftRect, legendYLeftText, legendStyle.Internal);
			GUI.Label(legendYRightRect, legendY, legendStyle.Internal);
		}		

		// GL (OpenGL) graphics, requiring matrix operations and direct draw manipulation
		LineGraphGrid.gridMaterial.SetPass (0);
		// The modelview matrix is saved because LoadPixelMatrix replaces it for the world-space
		// drawing below.
		Matrix4x4 oldGLMat = GL.modelview;
		GL.LoadPixelMatrix ();


		// Graph grid
		if (showGrid) {
			GL.Begin (GL.LINES);
			GL.Color (gridColor);
			// The first and last lines are skipped because they fall on the plot border.
			for (int i = 1; i < numGridLinesX - 1; i++) {
				GL.Vertex3 (gridPointsX [i],  lineGraphRect.y, 0);
				GL.Vertex3 (gridPointsX [i],  lineGraphRectBR.y, 0);
			}
			
			for (int i = 1; i < numGridLinesY - 1; i++) {
				GL.Vertex3 (lineGraphRect.x, gridPointsY [i], 0);
				GL.Vertex3 (lineGraphRectBR.x, gridPointsY [i], 0);
			}
			GL.End ();
 		}

		// Bars
		if (barRectsReady)
			for (int i = 0; i < numBars; i++) {
			DrawBar (barRects[i]);
		}
		
		// Restore matrix, otherwise older GLines (most notably popup menus) will get hidden and appear way too off from our frame of reference
		GL.modelview = oldGLMat;
	}

	public void setAxisLabelsX (string [] labels, int num) {
		needsLayout = true;
		numLabelAxisX = num;
		// The labels are copied, so later changes to the caller's array do not affect the graph;
		// labels must hold at least num entries.
		labelAxisX = new string[num];
		labelAxisXRect = new Rect[num];
		// deep copy the array
		for (int i = 0; i  < num; i++) {
			labelAxisX [i] =labels[i];
		}
	}

	public void setAxisLabelsY (string [] labels, int num) {
		needsLayout = true;
		numLabelAxisY = num;
		labelAxisY = new string[num];
		labelAxisYRect = new Rect[num];
		// deep copy the array
		for (int i = 0; i  < num; i++) {
			labelAxisY [i] =labels[i];
		}
	}

	/// <summary>
	/// Copies the list of values into an array. The values must be between 0 and 1. In which 0 represents the bottom of the Y axis and 1 the upper limit of the Y axis in the graph.
	/// </summary>
	public void setBars (float [] bars, int num, float inBarWidth) {
		// needsLayout is set here, so new bars are laid out on the next GUI pass.
		needsLayout = true;
		numBars = num;
		barWidth = inBarWidth;
		barValues = new float[num];
		for (int i = 0; i  < numBars; i++) {
			barValues [i] = bars[i];
		}
		barRectsReady = false;
	}

	private void DrawBar(Rect rect) {
		GL.Begin(GL.QUADS);
		GL.Color(barColor);
		GL.Vertex3(rect.x, rect.y, 0);
		// The quad starts at rect.y and grows upward in pixel space from the plot's bottom.
		GL.Vertex3(rect.x, rect.y + rect.height, 0);
		GL.Vertex3(rect.x + rect.width, rect.y + rect.height, 0);
		GL.Vertex3(rect.x + rect.width, rect.y, 0);
		GL.End();
	}
}
