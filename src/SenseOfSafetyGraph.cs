/*
 * Draws a scrollable, zoomable line graph of one measurement over three coloured horizontal bands
 * (red, orange, green) and lets the user drag the top and bottom Y-axis borders to change the
 * visible value range. Axis ranges are held twice, in data units (virtualGraphExtent, scrollPos)
 * and in pixels (virtualGraphPixelExtent, pixelScrollPos). Every change sets bits in updateFlags,
 * and ProcessUpdateFlags runs repeated passes of DoProcessUpdateFlags until no derived value
 * moves, then writes the visible window back into the base AxisMin/AxisMax. Mouse input for the
 * borders (HandleMouseInput) and for the scrollbar and zoom slider (OnLineGraphGUI) shares one
 * state field. The X axis follows new samples or the playback time while autoScrollingXAxis is
 * set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using TeldeTix.Collections;
using TeldeTix.SessionPlayback;

/// <summary>
/// Built through the static Create overloads, which add the GameObject, its camera and the single
/// measurement line; most behaviour hooks into overrides of the base line-graph callbacks.
/// </summary>
public class SenseOfSafetyGraph : LineGraphTraining
{
	/// <summary>
	/// Chooses the data id, axis range and border behaviour applied in InitGraph; COUNT has no case
	/// in that switch.
	/// </summary>
	public enum Measurement
	{
		BVPAmplitude,
		Temperature,
		Arousal,
		Relaxation,
		COUNT,
	}

	/// <summary>
	/// Relative rewrites the Y labels as percentages of the visible range in
	/// CalculateAndLayoutAxisLabels, and also turns off border dragging through
	/// UserCanChangeBorders.
	/// </summary>
	public enum TypeOfYAxis
	{
		Absolute,
		Relative
	}

	/// <summary>
	/// A single state shared by border handling in HandleMouseInput and bar handling in
	/// OnLineGraphGUI. Hover states can be taken over by another control, while the dragging,
	/// scrolling and zooming states are kept until the button is released.
	/// </summary>
	private enum MouseEventHandlerStateEnum
	{
		None = 0,
		HoveringGraphBottomBorder = 1,
		HoveringGraphTopBorder = 2,
		DraggingGraphBottomBorder = 3,
		DraggingGraphTopBorder = 4,
		ZoomingXAxis = 5,
		ScrollingXAxis = 6,
		HoveringHorizontalScrollbar = 7,
		HoveringHorizontalZoombar = 8,
	}

	/// <summary>
	/// Dirty bits read by DoProcessUpdateFlags. When a derived quantity changes by about a pixel or
	/// more (or by more than Mathf.Approximately for data values), its own bit is raised for the
	/// next pass, so one change spreads down the chain over several passes.
	/// </summary>
	[Flags]
	private enum UpdateFlags : uint
	{
		None = 0u,
		XAxisPixelExtent = 1u,
		YAxisPixelExtent = 2u,
		XAxisLabelPrecision = 4u,
		YAxisLabelPrecision = 16u,
		XAxisMinLabelInterval = 32u,
		YAxisMinLabelInterval = 64u,
		XAxisExtent = 128u,
		YAxisExtent = 256u,
		XAxisMaxGraphPixelExtent = 512u,
		YAxisMaxGraphPixelExtent = 1024u,
		XAxisMinGraphPixelExtent = 4096u,
		YAxisMinGraphPixelExtent = 8192u,
		XAxisZoomLevel = 16384u,
		YAxisZoomLevel = 32768u,
		XAxisLabelPixelInterval = 65536u,
		YAxisLabelPixelInterval = 131072u,
		XAxisScrollPos = 262144u,
		YAxisScrollPos = 524288u,
		XAxisPixelScrollPos = 1048576u,
		YAxisPixelScrollPos = 2097152u,
	}

	//--------------------------------------------
	// Constants
	//--------------------------------------------
	private const float OrangeAreaHeight = 0.3f;
	/// <summary>
	/// Fractions of graphRect height measured from graphRect.y: red covers the first 15%, orange
	/// the next 30% (up to 45%), and green the rest.
	/// </summary>
	private const float RedAreaHeight = 0.15f;

	//--------------------------------------------
	// Public variables
	//--------------------------------------------
	public Color GreenAreaColor = new Color(0, 0.68f, 0.29f, 0.5f);
	/// <summary>
	/// Band colours are public and half transparent, so grid and lines remain visible through them.
	/// </summary>
	public Color OrangeAreaColor = new Color(0.85f, 0.38f, 0f, 0.5f);
	public Color RedAreaColor = new Color(1, 0, 0, 0.5f);

	//--------------------------------------------
	// Private variables
	//--------------------------------------------

	private Measurement measurementType;
	/// <summary>
	/// Defaults to Absolute, the first enum value, so border dragging is possible until Relative is
	/// chosen.
	/// </summary>
	private TypeOfYAxis yAxisType;

	/// <summary>
	/// Raw setting; the public property also requires an Absolute Y axis.
	/// </summary>
	private bool userCanChangeBorders;
	/// <summary>
	/// Height in pixels given to the border rects. InitGraph sets it only for BVPAmplitude and
	/// Temperature, and at zero the border rects get no height and nothing is drawn.
	/// </summary>
	private int graphBorderLineWidth;

	/// <summary>
	/// Rebuilt by LayoutYAxisSelection and converted through Calc.GUIToRect; drawn in
	/// OnLineGraphPrePostRender and hit-tested in HandleMouseInput.
	/// </summary>
	private Rect graphBottomBorderRect = new Rect(0, 0, 0, 0);
	private Rect graphTopBorderRect = new Rect(0, 0, 0, 0);

	/// <summary>
	/// GUI-space rects filled by LayoutControls and passed straight to GUI.HorizontalScrollbar and
	/// GUI.HorizontalSlider.
	/// </summary>
	protected Rect xAxisScrollbarRect = new Rect(0, 0, 0, 0);
	protected Rect xAxisZoombarRect = new Rect(0, 0, 0, 0);

	/// <summary>
	/// Set whenever geometry-affecting values change; the next OnLineGraphGUI pass lays out
	/// extents, borders and controls, then clears it.
	/// </summary>
	private bool needLayout;

	/// <summary>
	/// Accumulates between processing passes; each DoProcessUpdateFlags call replaces it with the
	/// bits that pass raised.
	/// </summary>
	private UpdateFlags updateFlags = UpdateFlags.None;

	/// <summary>
	/// Size in pixels of the whole scrollable graph; the visible window is lineGraphRect wide and
	/// starts at pixelScrollPos.
	/// </summary>
	private Rect virtualGraphPixelExtent = new Rect(0, 0, 0, 0);
	/// <summary>
	/// The data range, in axis units, that the whole scrollable pixel area represents.
	/// </summary>
	private Rect virtualGraphExtent = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Left and lower edge of the visible window, in pixels and in data units; DoProcessUpdateFlags
	/// derives each from the other.
	/// </summary>
	private Vector2 pixelScrollPos = new Vector2(0, 0);
	private Vector2 scrollPos = new Vector2(0, 0);
	/// <summary>
	/// Smallest label step allowed by the label precision, e.g. 0.01 for precision 2.
	/// </summary>
	private Vector2 axisMinLabelInterval = new Vector2(1.0f, 1.0f);
	/// <summary>
	/// Zoom is a 0..1 position between the minimum and maximum pixel extents; ResetAll restores
	/// these same start values.
	/// </summary>
	private float xAxisZoomLevel = 0.03f;
	private float yAxisZoomLevel = 0f;
	/// <summary>
	/// Minimum is the visible line-graph size; maximum comes from how many labels the data range
	/// could hold at full spacing.
	/// </summary>
	private Vector2 maxGraphPixelExtent = new Vector2(0, 0);
	private Vector2 minGraphPixelExtent = new Vector2(0, 0);

	private MouseEventHandlerStateEnum mouseEventHandlerState;
	/// <summary>
	/// Previous mouse position, used to turn movement into a border-drag delta.
	/// </summary>
	private Vector2 lastMousePosition = new Vector2(0, 0);

	/// <summary>
	/// Translucent background used to dim a bar that is neither hovered nor in use.
	/// </summary>
	private Color inactiveControlBkColor = new Color(1f, 1f, 1f, 0.6f);

	/// <summary>
	/// Pixel spacing wanted between labels: twice the size of the larger of the first and last
	/// label.
	/// </summary>
	private Vector2 axisLabelPixelInterval = Vector2.zero;
	/// <summary>
	/// In live mode, extra data units added past the newest sample, limited to the visible range.
	/// It is also the visible-range threshold above which auto-scroll centres the newest sample.
	/// </summary>
	private float xAxisMaxIncreaseAmount = 30;
	/// <summary>
	/// Union of the X ranges of the visible lines, plus the first and last playback timestamps when
	/// playback data exists.
	/// </summary>
	private DataRange xAxisDataRange = DataRange.Default;
	/// <summary>
	/// Per-line X ranges keyed by measurement id, recorded for hidden lines too, so
	/// RebuildDataRanges can recompute the union after visibility changes.
	/// </summary>
	private readonly Dictionary<string, DataRange> graphLineXDataRanges = new Dictionary<string, DataRange>();
	/// <summary>
	/// When true, AutoScrollXAxisIfAllowed moves the window to follow new data or the playback
	/// time.
	/// </summary>
	private bool autoScrollingXAxis = true;

	/// <summary>
	/// Share of the available width given to the zoom slider; the scrollbar takes what remains.
	/// </summary>
	private const float xAxisZoombarPercentX = 0.3f;
	private const float controlSpacing = 10f;
	/// <summary>
	/// Read from GUI.skin in OnLineGraphGUI, where the GUI skin is available, and used later by
	/// LayoutControls and CommentVerticalMargin.
	/// </summary>
	private float horizontalScrollBarFixedHeight = 0f;
	private float horizontalSliderFixedHeight = 0f;

	//--------------------------------------------
	// Public Properties
	//--------------------------------------------
	public Measurement MeasurementType
	{
		get
		{
			return measurementType;
		}
	}

	public TypeOfYAxis YAxisType
	{
		get
		{
			return yAxisType;
		}
		set
		{
			// Relayouts the whole graph only on an actual change, because labels and border
			// availability both depend on the axis type.
			if (yAxisType != value)
			{
				yAxisType = value;
				LayoutEntireGraph();
			}
		}
	}

	public bool UserCanChangeBorders
	{
		get
		{
			// Border dragging needs both the flag and an Absolute axis; in Relative mode the
			// borders are neither drawn nor hit-tested.
			return this.userCanChangeBorders && (yAxisType == TypeOfYAxis.Absolute);
		}
		set
		{
			if (userCanChangeBorders != value)
			{
				userCanChangeBorders = value;
				// Only schedules a layout; the border rects are rebuilt on the next GUI pass.
				needLayout = true;
			}
		}
	}

	//--------------------------------------------
	// Static Methods
	//--------------------------------------------

	public static SenseOfSafetyGraph Create(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, GameObject parent, string name, Measurement measurement, float minValue, float maxValue, ConfigSettings config)
	{
		// Playback variant: creates the GameObject, lets the generic base factory attach and
		// configure the component, then applies the measurement setup.
		var GO = SenseOfSafetyGraph.CreateGameObject(parent, name);
		SenseOfSafetyGraph graph = Create<SenseOfSafetyGraph>(GO, playbackDataProvider, playbackControl, config);
		InitGraph(graph, measurement, minValue, maxValue);
		return graph;
	}

	public static SenseOfSafetyGraph Create(TeldeTix.Biofeedback.IDevice device, GameObject parent, string name, Measurement measurement, float minValue, float maxValue)
	{
		// Live-device variant with the same construction steps as the playback overload.
		var GO = SenseOfSafetyGraph.CreateGameObject(parent, name);
		SenseOfSafetyGraph graph = Create<SenseOfSafetyGraph>(GO, device);
		InitGraph(graph, measurement, minValue, maxValue);
		return graph;
	}

	private static GameObject CreateGameObject(GameObject parent, string name)
	{
		var go = new GameObject(name);

		if (parent != null)
		{
			go.transform.parent = parent.transform;
		}

		// The camera clears nothing and culls every layer, so it adds no scene geometry of its own
		// to the frame.
		Camera camera = go.AddComponent<Camera>();
		if (camera != null)
		{
			camera.clearFlags = CameraClearFlags.Nothing;
			camera.cullingMask = 0;
		}

		return go;
	}

	private static void InitGraph(SenseOfSafetyGraph graph, Measurement measurement, float minValue, float maxValue)
	{
		// Stores the measurement type; the public property exposes it read-only.
		graph.measurementType = measurement;

		graph.HasToggleAutoRangeButton = false;
		graph.ShowYAxisLabelsOnTheRight = true;

		// Fixed is required here, because the YAxisRangeMode override refuses Auto.
		graph.YAxisRangeMode = AxisRangeMode.Fixed;
		// Goes through the AxisLabelPrecision override, which raises the label-precision flags for
		// any component that changed.
		graph.AxisLabelPrecision = new Vector2(2, 2);

		// Add the measurement
		string dataId = String.Empty;
		// Every case sets the X axis to 0..300 and the Y axis to the given bounds. AxisMin is set
		// before AxisMax, so in live mode the AxisMin setter first sizes the extent from the old
		// maximum and the AxisMax setter then corrects width and height.
		switch (measurement)
		{
			case Measurement.BVPAmplitude:
				dataId = "WDZ17";
				graph.AxisMin = new Vector2(0.0f, minValue);
				graph.AxisMax = new Vector2(300, maxValue);
				graph.graphBorderLineWidth = 2;
				graph.userCanChangeBorders = true;
				break;

			case Measurement.Temperature:
				// The Celsius id is chosen only when an SVClient instance exists and reports
				// Celsius; otherwise the other temperature id is used.
				dataId = (SVClient.instance != null && SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius) ? "GP8TEMP_CELSIUS" : "GP8TEMP";
				graph.AxisMin = new Vector2(0.0f, minValue);
				graph.AxisMax = new Vector2(300, maxValue);
				graph.graphBorderLineWidth = 2;
				graph.userCanChangeBorders = true;
				break;

			case Measurement.Arousal:
				dataId = "WDAROUSALEXCITEMENT";
				graph.AxisMin = new Vector2(0.0f, minValue);
				graph.AxisMax = new Vector2(300, maxValue);
				break;

			case Measurement.Relaxation:
				dataId = "RELAXATION";
				graph.AxisMin = new Vector2(0.0f, minValue);
				graph.AxisMax = new Vector2(300, maxValue);
				break;
		}

		// The line is 3 pixels wide, and its legend colour is the scheme's primary user line
		// colour at half alpha.
		GraphLine.ConfigSettings lineConfig = new GraphLine.ConfigSettings();
		lineConfig.LineWidth = 3;
		lineConfig.DisabledLineTintColor = graph.DisabledGUITintColor;
		Color measurementColor = graph.ColorScheme.PrimaryUserLineColor;
		measurementColor.a = 0.5f;
		lineConfig.LegendColor = measurementColor;
		// Goes through this class's DoAddLine override, which rebuilds the X data ranges when a
		// playback graph has already started.
		CustomGraphLine graphLine = graph.DoAddLine(dataId, String.Empty, lineConfig);

		// The line's own measurement id becomes the measurement of interest.
		graph.MeasurementOfInterest = graphLine.MeasurementID;
	}

	public override Vector2 AxisLabelPrecision
	{
		get
		{
			return base.AxisLabelPrecision;
		}
		set
		{
			// The old precision is captured before the base setter runs, so a flag is raised only
			// for the component that actually changed.
			Vector2 oldPrecision = base.AxisLabelPrecision;

			base.AxisLabelPrecision = value;

			if (!Mathf.Approximately(oldPrecision.x, value.x))
			{
				SetUpdateFlag(UpdateFlags.XAxisLabelPrecision);
			}
			if (!Mathf.Approximately(oldPrecision.y, value.y))
			{
				SetUpdateFlag(UpdateFlags.YAxisLabelPrecision);
			}
		}
	}

	/// <summary>
	/// Public read, private write. The setter clamps to 0..1, so 1.4 becomes 1, and raises
	/// XAxisZoomLevel only on a real change.
	/// </summary>
	public float XAxisZoomLevel
	{
		get
		{
			return this.xAxisZoomLevel;
		}

		private set
		{
			float v = Mathf.Clamp01(value);
			if (!Mathf.Approximately(this.xAxisZoomLevel, v))
			{
				this.xAxisZoomLevel = v;
				SetUpdateFlag(UpdateFlags.XAxisZoomLevel);
			}
		}
	}

	/// <summary>
	/// The setter goes through DoSetYAxisZoomLevel, which also schedules a layout.
	/// </summary>
	private float YAxisZoomLevel
	{
		get
		{
			return this.yAxisZoomLevel;
		}

		set
		{
			DoSetYAxisZoomLevel(value);
		}
	}

	/// <summary>
	/// Clamps to 0..1 and, on change, raises YAxisZoomLevel and requests layout, because the
	/// vertical pixel extent and the border positions depend on it.
	/// </summary>
	private void DoSetYAxisZoomLevel(float value)
	{
		float v = Mathf.Clamp01(value);
		if (!Mathf.Approximately(this.yAxisZoomLevel, v))
		{
			this.yAxisZoomLevel = v;
			SetUpdateFlag(UpdateFlags.YAxisZoomLevel);
			needLayout = true;
		}
	}

	/// <summary>
	/// After the base drawing, paints the three bands behind the plot when the background is shown,
	/// then the editable border strips on top.
	/// </summary>
	protected override void OnLineGraphPrePostRender()
	{
		base.OnLineGraphPrePostRender();

		if (visible)
		{
			// SetPass binds the grid material for the immediate-mode quads, and LoadPixelMatrix
			// lets the vertices use graphRect's pixel values directly.
			GraphSite.gridMaterial.SetPass(0);
			GL.PushMatrix();
			GL.LoadPixelMatrix();

			if (showBackground)
			{
				// Example: graphRect.y = 50 and height = 200 give y1 = 80 and y2 = 140, so red
				// covers 50–80, orange 80–140 and green 140–250.
				float y1 = graphRect.y + (graphRect.height * RedAreaHeight);
				float y2 = y1 + (graphRect.height * OrangeAreaHeight);

				GL.Begin(GL.QUADS);

				GL.Color(RedAreaColor);
				GL.Vertex3(graphRect.x, y1, 0);
				GL.Vertex3(graphRect.x + graphRect.width, y1, 0);
				GL.Vertex3(graphRect.x + graphRect.width, graphRect.y, 0);
				GL.Vertex3(graphRect.x, graphRect.y, 0);

				GL.Color(OrangeAreaColor);
				GL.Vertex3(graphRect.x, y2, 0);
				GL.Vertex3(graphRect.x + graphRect.width, y2, 0);
				GL.Vertex3(graphRect.x + graphRect.width, y1, 0);
				GL.Vertex3(graphRect.x, y1, 0);

				GL.Color(GreenAreaColor);
				GL.Vertex3(graphRect.x, graphRect.y + graphRect.height, 0);
				GL.Vertex3(graphRect.x + graphRect.width, graphRect.y + graphRect.height, 0);
				GL.Vertex3(graphRect.x + graphRect.width, y2, 0);
				GL.Vertex3(graphRect.x, y2, 0);

				GL.End();
			}

			GL.PopMatrix();
		}

		// Borders are drawn only when they can be edited. A rect taller than 1 pixel becomes a
		// quad, a thinner one a single line, and a zero-height rect nothing.
		if (visible && this.UserCanChangeBorders)
		{
			GL.PushMatrix();
			GL.LoadPixelMatrix();

			Color blueColor = new Color(0.153f, 0.694f, 0.867f, 1f);

			if (graphBottomBorderRect.height > 1f)
			{
				GL.Begin(GL.QUADS);

				// With the GUI disabled the blue is multiplied by the disabled tint, so the
				// borders look inactive.
				GL.Color((this.guiEnabled) ? blueColor : this.disabledGUITintColor * blueColor);

				GL.Vertex3(graphBottomBorderRect.x, graphBottomBorderRect.y + graphBottomBorderRect.height, 0);
				GL.Vertex3(graphBottomBorderRect.x + graphBottomBorderRect.width, graphBottomBorderRect.y + graphBottomBorderRect.height, 0);
				GL.Vertex3(graphBottomBorderRect.x + graphBottomBorderRect.width, graphBottomBorderRect.y, 0);
				GL.Vertex3(graphBottomBorderRect.x, graphBottomBorderRect.y, 0);

				GL.End();
			}
			else if (graphBottomBorderRect.height > 0f)
			{
				GL.Begin(GL.LINES);

				GL.Color((this.guiEnabled) ? blueColor : this.disabledGUITintColor * blueColor);

				GL.Vertex3(graphBottomBorderRect.x, graphBottomBorderRect.y, 0);
				GL.Vertex3(graphBottomBorderRect.x + graphBottomBorderRect.width, graphBottomBorderRect.y, 0);

				GL.End();
			}

			if (graphTopBorderRect.height > 1f)
			{
				GL.Begin(GL.QUADS);

				GL.Color((this.guiEnabled) ? blueColor : this.disabledGUITintColor * blueColor);

				GL.Vertex3(graphTopBorderRect.x, graphTopBorderRect.y + graphTopBorderRect.height, 0);
				GL.Vertex3(graphTopBorderRect.x + graphTopBorderRect.width, graphTopBorderRect.y + graphTopBorderRect.height, 0);
				GL.Vertex3(graphTopBorderRect.x + graphTopBorderRect.width, graphTopBorderRect.y, 0);
				GL.Vertex3(graphTopBorderRect.x, graphTopBorderRect.y, 0);

				GL.End();
			}
			else if (graphTopBorderRect.height > 0f)
			{
				GL.Begin(GL.LINES);

				GL.Color((this.guiEnabled) ? blueColor : this.disabledGUITintColor * blueColor);

				GL.Vertex3(graphTopBorderRect.x, graphTopBorderRect.y, 0);
				GL.Vertex3(graphTopBorderRect.x + graphTopBorderRect.width, graphTopBorderRect.y, 0);

				GL.End();
			}

			GL.PopMatrix();
		}
	}

	private MouseEventHandlerStateEnum MouseEventHandlerState
	{
		get
		{
			return this.mouseEventHandlerState;
		}

		set
		{
			this.mouseEventHandlerState = value;
		}
	}

	/// <summary>
	/// Handles hover and drag of the two border strips and converts vertical drag distance into new
	/// Y axis bounds. The result is true while the pointer is over either bar or any state other
	/// than None is active.
	/// </summary>
	protected override bool HandleMouseInput(Vector2 mousePosition, bool mouseButtonDown)
	{
		Vector2 pixelMousePosition = mousePosition;
		// Flips Y so the point can be compared with the GUI-space bar rects; with a 1080-pixel
		// screen, y = 100 becomes 980.
		pixelMousePosition.y = Screen.height - mousePosition.y;

		bool processMouseInput = true;
		// Over the scrollbar or zoombar, border handling is skipped so the bars keep control.
		bool mousePositionPreventsGridNavigation = xAxisScrollbarRect.Contains(pixelMousePosition) || xAxisZoombarRect.Contains(pixelMousePosition);

		if (!mousePositionPreventsGridNavigation
			&& this.UserCanChangeBorders
			&& this.guiEnabled)
		{
			// The bottom border is hit, or a bottom drag is being released. From None or any other
			// hover state it moves to hover or drag; hover becomes drag on press; drag returns to
			// hover on release. A top drag, scroll or zoom is left alone.
			if (this.graphBottomBorderRect.Contains(mousePosition) || (((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.DraggingGraphBottomBorder) && (!mouseButtonDown)))
			{
				if (((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.None) || ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphTopBorder)
					|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalScrollbar) || ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalZoombar)
					)
				{
					this.MouseEventHandlerState = mouseButtonDown ? MouseEventHandlerStateEnum.DraggingGraphBottomBorder : MouseEventHandlerStateEnum.HoveringGraphBottomBorder;
					TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.TrackNorthSouth;
				}
				else if (mouseButtonDown && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphBottomBorder))
				{
					this.MouseEventHandlerState = MouseEventHandlerStateEnum.DraggingGraphBottomBorder;
				}
				else if ((!mouseButtonDown) && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.DraggingGraphBottomBorder))
				{
					this.MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringGraphBottomBorder;
				}

				// Clearing the flag keeps the top border from being tested in the same call, so
				// the bottom border wins where the two overlap.
				processMouseInput = false;
			}

			if (processMouseInput)
			{
				// The top border follows the same transition rules as the bottom one.
				if (this.graphTopBorderRect.Contains(mousePosition) || (((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.DraggingGraphTopBorder) && (!mouseButtonDown)))
				{
					if (((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.None) || ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphBottomBorder)
						|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalScrollbar) || ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalZoombar)
						)
					{
						this.MouseEventHandlerState = mouseButtonDown ? MouseEventHandlerStateEnum.DraggingGraphTopBorder : MouseEventHandlerStateEnum.HoveringGraphTopBorder;
						TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.TrackNorthSouth;
					}
					else if (mouseButtonDown && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphTopBorder))
					{
						this.MouseEventHandlerState = MouseEventHandlerStateEnum.DraggingGraphTopBorder;
					}
					else if ((!mouseButtonDown) && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.DraggingGraphTopBorder))
					{
						this.MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringGraphTopBorder;
					}

					processMouseInput = false;
				}
			}
		}

		if (processMouseInput)
		{
			// Off the borders, the state is reset to None unless borders are editable, the GUI is
			// enabled, the button is held and a border drag, scroll or zoom state is active.
			if (!this.UserCanChangeBorders
				|| !(this.guiEnabled && mouseButtonDown)
				|| (this.MouseEventHandlerState != MouseEventHandlerStateEnum.DraggingGraphBottomBorder
				&& this.MouseEventHandlerState != MouseEventHandlerStateEnum.DraggingGraphTopBorder
				&& this.MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis
				&& this.MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingXAxis)
				)
			{
				if ((int)this.MouseEventHandlerState != (int)MouseEventHandlerStateEnum.None)
				{
					this.MouseEventHandlerState = MouseEventHandlerStateEnum.None;
					// The cursor is reset only on an actual change of state, not on every call.
					TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.Default;
				}
			}
		}

		// Drag deltas are applied only when the pointer has moved; the last position is updated in
		// the same case.
		if (!Mathf.Approximately(mousePosition.x, this.lastMousePosition.x) || !Mathf.Approximately(mousePosition.y, this.lastMousePosition.y))
		{
			if (this.MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingGraphBottomBorder)
			{
				// The pixel delta becomes data units through the ratio of virtual data height to
				// virtual pixel height: moving 20 pixels with 200 pixels per 100 units adds 10 to
				// the minimum. YAxisFlipped reverses the direction.
				float mousePosYChange = mousePosition.y - this.lastMousePosition.y;
				// invert for the Y axis
				if (this.YAxisFlipped)
				{
					mousePosYChange *= -1;
				}
				float yValueChange = (mousePosYChange / this.virtualGraphPixelExtent.height) * this.virtualGraphExtent.height;
				float yMinNew = this.AxisMin.y;
				yMinNew += yValueChange;

				// Writes through base.AxisMin, bypassing this class's override, so only the Y part
				// of the virtual extent is refreshed and the X extent and scroll are kept.
				base.AxisMin = new Vector2(this.AxisMin.x, yMinNew);
				this.virtualGraphExtent.y = this.AxisMin.y;
				this.virtualGraphExtent.height = this.AxisMax.y - this.AxisMin.y;

				this.SetUpdateFlag(UpdateFlags.YAxisExtent);
			}
			else if (this.MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingGraphTopBorder)
			{
				float mousePosYChange = mousePosition.y - this.lastMousePosition.y;
				// invert for the Y axis
				if (this.YAxisFlipped)
				{
					mousePosYChange *= -1;
				}
				float yValueChange = (mousePosYChange / this.virtualGraphPixelExtent.height) * this.virtualGraphExtent.height;
				float yMaxNew = this.AxisMax.y;
				yMaxNew += yValueChange;

				// Same conversion as for the bottom border, applied to the Y maximum.
				base.AxisMax = new Vector2(this.AxisMax.x, yMaxNew);
				this.virtualGraphExtent.y = this.AxisMin.y;
				this.virtualGraphExtent.height = this.AxisMax.y - this.AxisMin.y;

				this.SetUpdateFlag(UpdateFlags.YAxisExtent);
			}

			this.lastMousePosition = mousePosition;
		}

		return (mousePositionPreventsGridNavigation || (this.MouseEventHandlerState != MouseEventHandlerStateEnum.None));
	}

	protected override void OnLineGraphUpdate()
	{
		// Auto-scrolling runs after the base update, so it sees this frame's data and playback
		// time.
		base.OnLineGraphUpdate();

		this.AutoScrollXAxisIfAllowed();
	}

	/// <summary>
	/// Each GUI pass caches the skin heights, runs the base GUI, applies pending layout and flag
	/// processing, then updates bar states and draws the scrollbar and zoom slider.
	/// </summary>
	protected override void OnLineGraphGUI()
	{
		this.horizontalScrollBarFixedHeight = UnityEngine.GUI.skin.horizontalScrollbar.fixedHeight;
		this.horizontalSliderFixedHeight = UnityEngine.GUI.skin.horizontalSlider.fixedHeight;

		base.OnLineGraphGUI();

		// Order matters: LayoutGraphExtent fixes the minimum pixel extents for the new rect before
		// the border rects and controls are placed, and LayoutControls uses the skin heights
		// cached above.
		if (this.needLayout)
		{
			LayoutGraphExtent();
			LayoutYAxisSelection();
			LayoutControls();
			this.needLayout = false;
		}

		if (this.updateFlags != UpdateFlags.None)
		{
			this.ProcessUpdateFlags();
		}

		if (this.visible)
		{
			Vector2 mousePosition = Event.current.mousePosition;

			// Consume mouse events while a border is being dragged
			if (Event.current.isMouse)
			{
				// Mouse events are consumed during a border drag so other GUI controls do not
				// react to them.
				if (this.MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingGraphBottomBorder
					|| this.MouseEventHandlerState == MouseEventHandlerStateEnum.DraggingGraphTopBorder
					)
				{
					Event.current.Use();
				}
			}

			// Graph navigation
			if (this.guiEnabled)
			{
				bool processMouse = true;
				bool mouseDown = false;
				bool mouseUp = false;

				// Only the left button counts; a drag event is treated as the button being held.
				if (Event.current.isMouse && (Event.current.button == 0))
				{
					if ((Event.current.type == EventType.MouseDown) || (Event.current.type == EventType.MouseDrag))
					{
						mouseDown = true;
					}
					else if (Event.current.type == EventType.MouseUp)
					{
						mouseUp = true;
					}
				}

				// The scrollbar is tested before the zoombar, with the same hover, press and
				// release transitions as the borders; hovering here can take over from border or
				// zoombar hover.
				if (this.xAxisScrollbarRect.Contains(mousePosition))
				{
					if (((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.None)
						|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphTopBorder)
						|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphBottomBorder)
						|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalZoombar)
						)
					{
						this.MouseEventHandlerState = mouseDown ? MouseEventHandlerStateEnum.ScrollingXAxis : MouseEventHandlerStateEnum.HoveringHorizontalScrollbar;
					}
					else if (mouseDown && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalScrollbar))
					{
						this.MouseEventHandlerState = MouseEventHandlerStateEnum.ScrollingXAxis;
					}
					else if (mouseUp && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.ScrollingXAxis))
					{
						this.MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringHorizontalScrollbar;
					}

					processMouse = false;
				}

				if (processMouse)
				{
					if (this.xAxisZoombarRect.Contains(mousePosition))
					{
						if (((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.None)
							|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphTopBorder)
							|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringGraphBottomBorder)
							|| ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalScrollbar)
							)
						{
							this.MouseEventHandlerState = mouseDown ? MouseEventHandlerStateEnum.ZoomingXAxis : MouseEventHandlerStateEnum.HoveringHorizontalZoombar;
						}
						else if (mouseDown && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.HoveringHorizontalZoombar))
						{
							this.MouseEventHandlerState = MouseEventHandlerStateEnum.ZoomingXAxis;
						}
						else if (mouseUp && ((int)this.MouseEventHandlerState == (int)MouseEventHandlerStateEnum.ZoomingXAxis))
						{
							this.MouseEventHandlerState = MouseEventHandlerStateEnum.HoveringHorizontalZoombar;
						}

						processMouse = false;
					}
				}
			}

			// The scrollbar value is the pixel scroll position, its thumb size is the visible
			// width, and its range runs from the virtual pixel origin to the virtual right edge.
			Vector2 horzPixelScrollPos = this.pixelScrollPos;
			float horzScrollBarWidth = this.lineGraphRect.width;
			float horzVirtualGraphWidth = this.virtualGraphPixelExtent.x + this.virtualGraphPixelExtent.width;
			Color oldBkColor = UnityEngine.GUI.backgroundColor;

			// When the virtual width is within a pixel of the visible width there is nothing to
			// scroll, so the thumb size is zero and the range shrinks to a single point.
			if (Mathf.Abs(this.virtualGraphPixelExtent.width - horzScrollBarWidth) < 1.0f)
			{
				horzVirtualGraphWidth = this.virtualGraphPixelExtent.x;
				horzScrollBarWidth = 0f;
			}

			// Dims the scrollbar unless it is hovered or in use; the old colour is restored right
			// after drawing it.
			if ((this.MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalScrollbar)
				&& (this.MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis)
				)
			{
				UnityEngine.GUI.backgroundColor = this.inactiveControlBkColor;
			}

			horzPixelScrollPos.x = UnityEngine.GUI.HorizontalScrollbar(this.xAxisScrollbarRect, this.pixelScrollPos.x, horzScrollBarWidth, this.virtualGraphPixelExtent.x, horzVirtualGraphWidth);

			if ((this.MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalScrollbar)
				&& (this.MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis)
				)
			{
				UnityEngine.GUI.backgroundColor = oldBkColor;
			}

			// The returned position only sets flags here; they are processed on a later pass, or
			// sooner if ScrollGraph runs.
			this.ScrollPixelGraph(horzPixelScrollPos);

			if ((this.MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalZoombar)
				&& (this.MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingXAxis)
				)
			{
				UnityEngine.GUI.backgroundColor = this.inactiveControlBkColor;
			}

			float horzZoomFactor = UnityEngine.GUI.HorizontalSlider(xAxisZoombarRect, xAxisZoomLevel, 0f, 1f);

			if ((this.MouseEventHandlerState != MouseEventHandlerStateEnum.HoveringHorizontalZoombar)
				&& (this.MouseEventHandlerState != MouseEventHandlerStateEnum.ZoomingXAxis)
				)
			{
				UnityEngine.GUI.backgroundColor = oldBkColor;
			}

			// When zoom changes in live mode or while recording, the view is centred again on the
			// current time. With AxisMin.x = 100, AxisMax.x = 160 and time 200, the scroll
			// position becomes 170.
			if (!Mathf.Approximately(horzZoomFactor, this.xAxisZoomLevel))
			{
				this.XAxisZoomLevel = horzZoomFactor;
				if (this.PlaybackDataProvider == null || this.recording == true)
				{
					this.ScrollGraphHorzToTheCurrent((AxisMax.x - AxisMin.x) / 2);
				}
			}
		}
	}

	public override void Layout(Rect rect)
	{
		base.Layout(rect);
		// Only marks layout as pending; the rects are recomputed in the next OnLineGraphGUI.
		this.needLayout = true;
	}

	/// <summary>
	/// Makes the minimum pixel extents match the visible line rect and processes the flags at once,
	/// so borders and controls are laid out from current extents.
	/// </summary>
	private bool LayoutGraphExtent()
	{
		this.minGraphPixelExtent.x = this.lineGraphRect.width;
		this.minGraphPixelExtent.y = this.lineGraphRect.height;

		this.SetUpdateFlag(UpdateFlags.XAxisMinGraphPixelExtent | UpdateFlags.YAxisMinGraphPixelExtent);

		this.ProcessUpdateFlags();

		return true;
	}

	/// <summary>
	/// Stores a new pixel scroll position. A vertical change also requests layout, because the
	/// border rects depend on the vertical window.
	/// </summary>
	private void ScrollPixelGraph(Vector2 scrollingPos)
	{
		if (!Mathf.Approximately(scrollingPos.x, this.pixelScrollPos.x))
		{
			this.pixelScrollPos.x = scrollingPos.x;
			this.SetUpdateFlag(UpdateFlags.XAxisPixelScrollPos);
		}

		if (!Mathf.Approximately(scrollingPos.y, this.pixelScrollPos.y))
		{
			this.pixelScrollPos.y = scrollingPos.y;
			this.SetUpdateFlag(UpdateFlags.YAxisPixelScrollPos);

			this.needLayout = true;
		}
	}

	/// <summary>
	/// Scrolls so the window's left edge sits offset units before the current time, taken from
	/// playback or from the last live sample. Does nothing without a time or while the user drags
	/// the scrollbar.
	/// </summary>
	private void ScrollGraphHorzToTheCurrent(float offset = 0f)
	{
		var time = (PlaybackDataProvider != null) ? CurrentTime : lastAutoAddTime;
		if (!time.HasValue)
		{
			return;
		}

		if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingXAxis)
		{
			return;
		}

		Vector2 scrolling = this.scrollPos;

		scrolling.x = time.Value; 
		scrolling.x -= offset;
		this.ScrollGraph(scrolling);
	}

	/// <summary>
	/// Sets the data-unit scroll position and processes flags at once, so AxisMin and AxisMax
	/// already match when the method returns.
	/// </summary>
	private void ScrollGraph(Vector2 scrollingPos)
	{
		if (!Mathf.Approximately(scrollingPos.x, this.scrollPos.x))
		{
			this.scrollPos.x = scrollingPos.x;
			this.SetUpdateFlag(UpdateFlags.XAxisScrollPos);
		}

		if (!Mathf.Approximately(scrollingPos.y, this.scrollPos.y))
		{
			this.scrollPos.y = scrollingPos.y;
			this.SetUpdateFlag(UpdateFlags.YAxisScrollPos);

			this.needLayout = true;
		}

		if (this.updateFlags != UpdateFlags.None)
		{
			this.ProcessUpdateFlags();
		}
	}

	/// <summary>
	/// Rebuilds the X data union from the visible lines only, then widens it with the first and
	/// last playback timestamps. The virtual extent can grow here but is never shrunk.
	/// </summary>
	private void RebuildDataRanges()
	{
		this.xAxisDataRange.Reset();

		foreach (var item in this.graphLineXDataRanges)
		{
			var graphLine = GetLineByMeasurementId(item.Key);

			if (graphLine.Visible)
			{
				var dataRange = item.Value;

				if (!dataRange.IsEmpty)
				{
					// Add min and max individually since we don't know the sequentiality of data
					this.AddPointToXAxisDataRange(dataRange.Min);
					this.AddPointToXAxisDataRange(dataRange.Max);
				}
			}
		}

		if ((PlaybackDataProvider != null) && PlaybackDataProvider.TimeStamps.Count > 0)
		{
			// NOTE: Even for visible graph lines, session trace data timestamps might be available earlier
			//       than corresponding data samples of graph line.
			var minDataTimeStamp = PlaybackDataProvider.TimeStamps[0];
			var maxDataTimeStamp = PlaybackDataProvider.TimeStamps[PlaybackDataProvider.TimeStamps.Count - 1];
			this.AddPointToXAxisDataRange(minDataTimeStamp);
			this.AddPointToXAxisDataRange(maxDataTimeStamp);
		}
	}

	/// <summary>
	/// Adds one X value to the data union and widens the virtual extent to cover it. In live mode
	/// extra headroom is added on the right. force widens the right side even when the value lies
	/// inside.
	/// </summary>
	private void AddPointToXAxisDataRange(float x, bool force = false)
	{
		if (this.xAxisDataRange.TryAdd(x) && !this.xAxisDataRange.IsEmpty)
		{
			// The width grows by exactly the distance the origin moves left, so the right edge
			// stays fixed: x = 10, width 290 and a new minimum 0 give x = 0, width 300.
			if (this.virtualGraphExtent.x - this.xAxisDataRange.Min > 1e-05f)
			{
				this.virtualGraphExtent.width += (this.virtualGraphExtent.x - this.xAxisDataRange.Min);
				this.virtualGraphExtent.x = this.xAxisDataRange.Min;
				this.SetUpdateFlag(UpdateFlags.XAxisExtent);
			}

			// Example in live mode: extent 0..300, new maximum 310 and a 300-unit visible range
			// give width 310 plus min(30, 300), so 340.
			if (force || (this.xAxisDataRange.Max - (this.virtualGraphExtent.x + this.virtualGraphExtent.width)) > 1e-05f)
			{
				this.virtualGraphExtent.width += (this.xAxisDataRange.Max - (this.virtualGraphExtent.x + this.virtualGraphExtent.width));

				if (PlaybackDataProvider == null)
				{
					float horzGraphCapacity = this.AxisMax.x - this.AxisMin.x;
					this.virtualGraphExtent.width += Mathf.Min(this.xAxisMaxIncreaseAmount, horzGraphCapacity);
				}

				this.SetUpdateFlag(UpdateFlags.XAxisExtent);
			}
		}
	}

	protected override void OnGraphLinePointAdded(CustomGraphLine destinationGraphLine)
	{
		// Reads the newest sample and removes the line's X offset, so ranges are kept in the
		// shared axis units.
		Vector2 dataValue = destinationGraphLine.GetDataSampleOriginalValue(destinationGraphLine.GetDataSampleCount() - 1);
		dataValue.x -= destinationGraphLine.XAxisOffset;
		DataRange xAxisLineDataRange;
		if (!graphLineXDataRanges.TryGetValue(destinationGraphLine.MeasurementID, out xAxisLineDataRange))
		{
			xAxisLineDataRange = DataRange.Default;
			graphLineXDataRanges.Add(destinationGraphLine.MeasurementID, xAxisLineDataRange);
		}
		xAxisLineDataRange.TryAdd(dataValue.x);

		// Only visible lines in live mode change the shared extent; playback extents come from
		// RebuildDataRanges.
		if (destinationGraphLine.Visible && PlaybackDataProvider == null)
		{
			// If the flags did not change, the point lay inside the extent and nothing needs
			// reprocessing.
			var oldUpdateFlags = this.updateFlags;

			this.AddPointToXAxisDataRange(dataValue.x);

			if (oldUpdateFlags != this.updateFlags)
			{
				// Processing the widened extent can shift scrollPos through clamping. The shift is
				// marked and the old position restored, so the view moves only through
				// auto-scrolling, not as a side effect of growth.
				Vector2 oldScrollPos = this.scrollPos;
				this.ProcessUpdateFlags();
				oldUpdateFlags = this.updateFlags;

				if (!Mathf.Approximately(oldScrollPos.y, this.scrollPos.y))
				{
					this.SetUpdateFlag(UpdateFlags.YAxisScrollPos);
				}

				if (!Mathf.Approximately(oldScrollPos.x, this.scrollPos.x))
				{
					this.SetUpdateFlag(UpdateFlags.XAxisScrollPos);
				}

				// Restore positions just in case
				this.scrollPos = oldScrollPos;
			}

			// A second pass applies the restored scroll position to the pixel scroll and axis
			// bounds.
			if (oldUpdateFlags != this.updateFlags)
			{
				// Process again, since scrollPos may have been restored
				this.ProcessUpdateFlags();
			}

			// Auto-scrolling should be explicitly allowed
			CheckAutoScrollingXAxisAllowed();
		}
	}

	/// <summary>
	/// Decides whether auto-scroll is on. Playback: off without a time, on when the time is
	/// visible, off when it is outside during a scrollbar drag, otherwise unchanged. Live: on when
	/// empty or the newest sample lies left of the window; otherwise only a scrollbar drag changes
	/// it, turning it on when the newest sample is visible and off when it is not.
	/// </summary>
	private void CheckAutoScrollingXAxisAllowed()
	{
		if (this.PlaybackDataProvider != null)
		{
			// current Time is not always defined
			if (!this.CurrentTime.HasValue)
			{
				this.autoScrollingXAxis = false;
				return;
			}

			Vector2 axisMin = this.AxisMin;
			Vector2 axisMax = this.AxisMax;

			if ((CurrentTime.Value >= axisMin.x) && (CurrentTime.Value <= axisMax.x))
			{
				this.autoScrollingXAxis = true;
				return;
			}
			else if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingXAxis)
			{
				this.autoScrollingXAxis = false;
				return;
			}

		}
		else
		{
			Vector2 axisMin = this.AxisMin;

			if (this.xAxisDataRange.IsEmpty || (this.xAxisDataRange.Max < axisMin.x))
			{
				this.autoScrollingXAxis = true;
				return;
			}
			else if (MouseEventHandlerState != MouseEventHandlerStateEnum.ScrollingXAxis)
			{
				return;
			}

			Vector2 axisMax = this.AxisMax;

			// If we are still visible, allow auto-scrolling again
			if (this.xAxisDataRange.Max >= axisMin.x && this.xAxisDataRange.Max <= axisMax.x)
			{
				this.autoScrollingXAxis = true;
				return;
			}

			this.autoScrollingXAxis = false;
		}
	}

	/// <summary>
	/// Moves the window toward the current time or the newest sample, unless auto-scroll is off or
	/// the user is dragging the scrollbar.
	/// </summary>
	private void AutoScrollXAxisIfAllowed()
	{
		if (!this.autoScrollingXAxis)
		{
			return;
		}

		if (MouseEventHandlerState == MouseEventHandlerStateEnum.ScrollingXAxis)
		{
			return;
		}

		if (PlaybackDataProvider != null)
		{
			var axisMin = AxisMin;
			var axisMax = AxisMax;

			if ((CurrentTime.Value >= axisMin.x) && (CurrentTime.Value <= axisMax.x))
			{
				// current time inside boundaries
				return;
			}

			// A time before the window scrolls so the window ends at the time; a time after it
			// makes the window start there. With a 60-unit range, window 100–160 and time 250, the
			// new left edge is 250, subject to the clamping in DoProcessUpdateFlags.
			var range = axisMax.x - axisMin.x;
			if (CurrentTime.Value < axisMin.x)
			{
				var newScrollPos = scrollPos;
				newScrollPos.x = CurrentTime.Value - range;
				ScrollGraph(newScrollPos);
			}
			else if (CurrentTime.Value > axisMax.x)
			{
				var newScrollPos = scrollPos;
				newScrollPos.x = CurrentTime.Value;
				ScrollGraph(newScrollPos);
			}
		}
		else
		{
			if (xAxisDataRange.IsEmpty)
			{
				return;
			}

			var axisMin = AxisMin;
			var axisMax = AxisMax;

			if (xAxisDataRange.Max > axisMax.x)
			{
				// In live mode the newest sample is centred when the visible range is at least
				// xAxisMaxIncreaseAmount, otherwise put at the left edge. A 300-wide window and
				// newest 420 give scroll 270, still limited by the pixel clamp to the virtual
				// extent.
				float diff = axisMax.x - axisMin.x >= xAxisMaxIncreaseAmount ? (axisMax.x - axisMin.x) / 2 : 0f;
				Vector2 newScrollPos = scrollPos;
				newScrollPos.x = xAxisDataRange.Max;
				newScrollPos.x -= diff;
				ScrollGraph(newScrollPos);
			}
		}
	}

	/// <summary>
	/// In live mode, setting the minimum resets the whole virtual extent to the axis bounds and
	/// flags both axes and layout. With playback data only the base value changes. Internal code
	/// uses base.AxisMin to avoid this reset.
	/// </summary>
	public override Vector2 AxisMin
	{
		get
		{
			return base.AxisMin;
		}
		set
		{
			base.AxisMin = value;

			if (this.PlaybackDataProvider == null)
			{
				Vector2 dataMin = base.AxisMin;
				Vector2 dataMax = base.AxisMax;

				this.virtualGraphExtent.x = dataMin.x;
				this.virtualGraphExtent.width = dataMax.x - dataMin.x;
				this.virtualGraphExtent.y = dataMin.y;
				this.virtualGraphExtent.height = dataMax.y - dataMin.y;

				this.SetUpdateFlag(UpdateFlags.XAxisExtent | UpdateFlags.YAxisExtent);
				this.needLayout = true;
			}
		}
	}

	/// <summary>
	/// Keeps the extent origin and recomputes only width and height from the new maximum, live mode
	/// only.
	/// </summary>
	public override Vector2 AxisMax
	{
		get
		{
			return base.AxisMax;
		}
		set
		{
			base.AxisMax = value;

			if (this.PlaybackDataProvider == null)
			{
				Vector2 dataMin = base.AxisMin;
				Vector2 dataMax = base.AxisMax;

				this.virtualGraphExtent.width = dataMax.x - dataMin.x;
				this.virtualGraphExtent.height = dataMax.y - dataMin.y;

				this.SetUpdateFlag(UpdateFlags.XAxisExtent | UpdateFlags.YAxisExtent);
				this.needLayout = true;
			}
		}
	}

	/// <summary>
	/// Changes only the Y bounds through the base setters, so the X extent and scroll survive.
	/// YAxisExtent is flagged only when either bound actually changed.
	/// </summary>
	public void SetYAxisRange(float minValue, float maxValue)
	{
		bool needUpdate = false;

		if (!Mathf.Approximately(this.AxisMin.y, minValue))
		{
			Vector2 dataMin = this.AxisMin;
			dataMin.y = minValue;
			base.AxisMin = dataMin;
			needUpdate = true;
		}

		if (!Mathf.Approximately(this.AxisMax.y, maxValue))
		{
			Vector2 dataMax = this.AxisMax;
			dataMax.y = maxValue;
			base.AxisMax = dataMax;
			needUpdate = true;
		}

		if (needUpdate)
		{
			this.virtualGraphExtent.y = this.AxisMin.y;
			this.virtualGraphExtent.height = this.AxisMax.y - this.AxisMin.y;

			this.SetUpdateFlag(UpdateFlags.YAxisExtent);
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
			// Auto is refused with an error log and the current mode is kept.
			if (value == AxisRangeMode.Auto)
			{
				Debug.LogError("The sense of safety graph does not support the Y-axis autoranging.");
				return;
			}

			base.YAxisRangeMode = value;
		}
	}

	/// <summary>
	/// Places the scrollbar and zoom slider in one row near the top of guiGraphRect, between the
	/// left Y label area and half the right label width. Example: minX 60, maxX 760 give a 210-wide
	/// slider at x 550 and a scrollbar from 60 to 540.
	/// </summary>
	private void LayoutControls()
	{
		var yAxis = this.LabelRect;
		float rightLabelWidth = this.yAxisMaxLabelSize.x / 2;
		float minX = graphRect.x + yAxis.x + yAxis.width + controlSpacing;
		float maxX = graphRect.x + graphRect.width - rightLabelWidth - controlSpacing;
		float availableWidth = maxX - minX;

		float minY = guiGraphRect.y + controlSpacing;
		float maxY = guiGraphRect.y + guiGraphRect.height - controlSpacing - this.xAxisMaxLabelSize.y / 2;

		// Zoombar
		xAxisZoombarRect.width = xAxisZoombarPercentX * availableWidth;
		xAxisZoombarRect.height = this.horizontalSliderFixedHeight;
		float maxVerticalHeight = Mathf.Max(new float[] { this.horizontalScrollBarFixedHeight, this.horizontalSliderFixedHeight, this.xAxisZoombarRect.height });
		xAxisZoombarRect.y = minY + maxVerticalHeight / 2 - xAxisZoombarRect.height / 2; // center aligned

		// As a percent of what is left
		float tempXAxisBarX = maxY - (xAxisZoombarRect.y + xAxisZoombarRect.height + controlSpacing);
		xAxisZoombarRect.width = Mathf.Min(xAxisZoombarRect.width, xAxisZoombarPercentX * tempXAxisBarX);

		// x position
		xAxisZoombarRect.x = maxX - xAxisZoombarRect.width;

		// ScrollBar		
		// x position
		xAxisScrollbarRect.x = minX;
		xAxisScrollbarRect.width = xAxisZoombarRect.x - controlSpacing - xAxisScrollbarRect.x;
		xAxisScrollbarRect.height = this.horizontalScrollBarFixedHeight;
		// Both controls are centred on the taller of the two skin heights, so they share one
		// centre line.
		xAxisScrollbarRect.y = minY + maxVerticalHeight / 2 - xAxisScrollbarRect.height / 2; // center aligned
	}

	/// <summary>
	/// Places two strips of graphBorderLineWidth height spanning the line graph, one at each
	/// vertical edge of lineGraphGUIRect, clamps them inside it, and converts them with
	/// Calc.GUIToRect. GUI y grows downward, so in the usual case the strip at the lower GUI edge
	/// becomes the bottom border.
	/// </summary>
	private void LayoutYAxisSelection()
	{
		this.graphBottomBorderRect.x = this.lineGraphRect.x;
		this.graphTopBorderRect.x = this.lineGraphRect.x;

		this.graphBottomBorderRect.width = this.lineGraphRect.width;
		this.graphTopBorderRect.width = this.lineGraphRect.width;

		float rangeMin = this.AxisMin.y;
		float rangeMax = this.AxisMax.y;
		Rect rScratch = this.graphBottomBorderRect;
		Rect topBorderRect = this.graphTopBorderRect;

		if ((this.YAxisFlipped && (rangeMin < rangeMax))
		    || (!this.YAxisFlipped && (rangeMin > rangeMax))
			)
		{
			rScratch = this.graphBottomBorderRect;
			topBorderRect = this.graphTopBorderRect;
		}

		rScratch.height = this.graphBorderLineWidth;
		topBorderRect.height = this.graphBorderLineWidth;

		topBorderRect.y = this.lineGraphGUIRect.y + (this.lineGraphGUIRect.height) - topBorderRect.height;
		rScratch.y = this.lineGraphGUIRect.y;

		// Clamping keeps each strip inside the GUI rect; if no room is left its height becomes
		// zero and nothing is drawn.
		if ((rScratch.y + rScratch.height) > (this.lineGraphGUIRect.y + this.lineGraphGUIRect.height))
		{
			rScratch.height = (this.lineGraphGUIRect.y + this.lineGraphGUIRect.height) - rScratch.y;

			if (rScratch.height < 0f)
			{
				rScratch.height = 0f;
			}

			float newTopValue = this.lineGraphGUIRect.y + this.lineGraphGUIRect.height - rScratch.height;

			rScratch.y = newTopValue;
		}

		if (rScratch.y < this.lineGraphGUIRect.y)
		{
			float newHeight = rScratch.y + rScratch.height - this.lineGraphGUIRect.y;

			if (newHeight < 0f)
			{
				newHeight = 0f;
			}

			rScratch.height = newHeight;
			rScratch.y = this.lineGraphGUIRect.y;
		}

		if ((topBorderRect.y + topBorderRect.height) > (this.lineGraphGUIRect.y + this.lineGraphGUIRect.height))
		{
			topBorderRect.height = (this.lineGraphGUIRect.y + this.lineGraphGUIRect.height) - topBorderRect.y;

			if (topBorderRect.height < 0f)
			{
				topBorderRect.height = 0f;
			}

			float newTopValue = this.lineGraphGUIRect.y + this.lineGraphGUIRect.height - topBorderRect.height;

			topBorderRect.y = newTopValue;
		}

		if (topBorderRect.y < this.lineGraphGUIRect.y)
		{
			float newHeight = topBorderRect.y + topBorderRect.height - this.lineGraphGUIRect.y;

			if (newHeight < 0f)
			{
				newHeight = 0f;
			}

			topBorderRect.height = newHeight;
			topBorderRect.y = this.lineGraphGUIRect.y;
		}

		if ((this.YAxisFlipped && (rangeMin < rangeMax))
		    || (!this.YAxisFlipped && (rangeMin > rangeMax))
			)
		{
			this.graphBottomBorderRect = Calc.GUIToRect(rScratch);
			this.graphTopBorderRect = Calc.GUIToRect(topBorderRect);
		}
		else
		{
			this.graphBottomBorderRect = Calc.GUIToRect(topBorderRect);
			this.graphTopBorderRect = Calc.GUIToRect(rScratch);
		}
	}

	/// <summary>
	/// True only when every bit of flag is set, which matters when a combined flag is passed.
	/// </summary>
	private bool IsUpdateFlagSet(UpdateFlags flag)
	{
		return IsUpdateFlagSet(this.updateFlags, flag);
	}

	private static bool IsUpdateFlagSet(UpdateFlags inFlags, UpdateFlags flag)
	{
		return ((inFlags & flag) == flag);
	}

	private void ClearUpdateFlag(UpdateFlags flag)
	{
		ClearUpdateFlag(ref this.updateFlags, flag);
	}

	private static void ClearUpdateFlag(ref UpdateFlags inFlags, UpdateFlags flag)
	{
		inFlags = inFlags & ~flag;
	}

	private void SetUpdateFlag(UpdateFlags flag)
	{
		this.updateFlags = this.updateFlags | flag;
	}

	/// <summary>
	/// Runs up to 15 passes, stopping early once a pass raises no flags. Bits still set after the
	/// last pass stay in updateFlags for the next call.
	/// </summary>
	private void ProcessUpdateFlags()
	{
		const int MaxProcessUpdateTries = 15;
		for (int attempt = 0; attempt < MaxProcessUpdateTries; attempt++)
		{
			DoProcessUpdateFlags();

			if (this.updateFlags == UpdateFlags.None)
			{
				break;
			}
		}
	}

	/// <summary>
	/// The base graph reads these to place line drawing within the scrollable area.
	/// </summary>
	protected override Rect VirtualGraphPixelExtent
	{
		get { return this.virtualGraphPixelExtent; }
	}

	protected override Vector2 VirtualGraphWindowPixelPosition
	{
		get { return this.pixelScrollPos; }
	}

	/// <summary>
	/// One propagation pass in a fixed order: label intervals, maximum pixel extents, virtual pixel
	/// extents, pixel scroll from data scroll, data scroll from pixel scroll, then the visible axis
	/// bounds. Changes found in this pass are raised for the next one.
	/// </summary>
	private void DoProcessUpdateFlags()
	{
		UpdateFlags newFlags = UpdateFlags.None;

		if (IsUpdateFlagSet(UpdateFlags.XAxisLabelPrecision))
		{
			float oldMinLabelInterval = this.axisMinLabelInterval.x;
			// A time axis or a precision below 1 gives a step of 1; otherwise the step is 10 to
			// the minus floor(precision), so precision 2 gives 0.01.
			if (TimeX || base.AxisLabelPrecision.x < 1.0f)
			{
				this.axisMinLabelInterval.x = 1.0f;
			}
			else
			{
				this.axisMinLabelInterval.x = 1.0f / Mathf.Pow(10.0f, Mathf.Floor(base.AxisLabelPrecision.x));
			}

			if (!Mathf.Approximately(oldMinLabelInterval, this.axisMinLabelInterval.x))
			{
				newFlags = newFlags | UpdateFlags.XAxisMinLabelInterval;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.YAxisLabelPrecision))
		{
			float oldMinLabelInterval = this.axisMinLabelInterval.y;
			if (base.AxisLabelPrecision.y >= 1.0f)
			{
				this.axisMinLabelInterval.y = 1.0f / Mathf.Pow(10.0f, Mathf.Floor(base.AxisLabelPrecision.y));
			}
			else
			{
				this.axisMinLabelInterval.y = 1.0f;
			}

			if (!Mathf.Approximately(oldMinLabelInterval, this.axisMinLabelInterval.y))
			{
				newFlags = newFlags | UpdateFlags.YAxisMinLabelInterval;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.XAxisExtent))
		{
			float oldAxisLabelPixelInterval = this.axisLabelPixelInterval.x;
			Rect graphExtent = this.virtualGraphExtent;
			string minRangeString = GetXAxisLabelText(graphExtent.x);
			string maxRangeString = GetXAxisLabelText(graphExtent.x + graphExtent.width);
			var minRangeLabelSize = CalculateXAxisLabelSize(minRangeString, 0.0f);
			var maxRangeLabelSize = CalculateXAxisLabelSize(maxRangeString, 0.0f);
			// Spacing is twice the width of the wider label among the range's first and last
			// values.
			this.axisLabelPixelInterval.x = Mathf.Max(minRangeLabelSize.x, maxRangeLabelSize.x) * 2;

			if (Mathf.Abs(oldAxisLabelPixelInterval - this.axisLabelPixelInterval.x) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.XAxisLabelPixelInterval;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.XAxisMinLabelInterval)
			|| IsUpdateFlagSet(UpdateFlags.XAxisExtent)
			|| IsUpdateFlagSet(UpdateFlags.XAxisMinGraphPixelExtent)
			|| IsUpdateFlagSet(UpdateFlags.XAxisLabelPixelInterval)
		)
		{
			float oldMaxPixelExtent = this.maxGraphPixelExtent.x;
			Rect graphExtent = this.virtualGraphExtent;
			// Example: data width 300, step 0.01 and 80-pixel spacing give 2,400,000 pixels. At
			// zoom 0.03 with a 700-pixel view the virtual width becomes 700 + 2,399,300 × 0.03 =
			// 72,679.
			this.maxGraphPixelExtent.x = Mathf.Max((graphExtent.width / this.axisMinLabelInterval.x) * this.axisLabelPixelInterval.x, this.minGraphPixelExtent.x);

			if (Mathf.Abs(oldMaxPixelExtent - this.maxGraphPixelExtent.x) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.XAxisMaxGraphPixelExtent;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.YAxisExtent))
		{
			float oldAxisLabelPixelInterval = this.axisLabelPixelInterval.y;
			Rect graphExtent = this.virtualGraphExtent;

			Rect textBounds = new Rect(0, 0, 0, 0);

			string minRangeString = FormatYAxisLabel(graphExtent.y);
			string maxRangeString = FormatYAxisLabel(graphExtent.y + graphExtent.height);

			CalculateYAxisLabelSize(minRangeString, ref textBounds);
			float minRangeHeight = textBounds.height;
			CalculateYAxisLabelSize(maxRangeString, ref textBounds);
			float maxRangeHeight = textBounds.height;

			this.axisLabelPixelInterval.y = Mathf.Max(minRangeHeight, maxRangeHeight) * 2;

			if (Mathf.Abs(oldAxisLabelPixelInterval - this.axisLabelPixelInterval.y) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.YAxisLabelPixelInterval;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.YAxisMinLabelInterval)
			|| IsUpdateFlagSet(UpdateFlags.YAxisExtent)
			|| IsUpdateFlagSet(UpdateFlags.YAxisMinGraphPixelExtent)
			|| IsUpdateFlagSet(UpdateFlags.YAxisLabelPixelInterval)
			)
		{
			float oldMaxPixelExtent = this.maxGraphPixelExtent.y;
			Rect graphExtent = this.virtualGraphExtent;

			// Starts with room for one label, adds spacing for each interior label the axis helper
			// reports, keeps at least the visible height and caps the result at 100 times that
			// height.
			this.maxGraphPixelExtent.y = this.axisLabelPixelInterval.y; // For 1 Axis label

			// graph pixel extent based on number of minority labels
			int numMinLabels = (int)Mathf.Ceil(graphExtent.height / this.axisMinLabelInterval.y) + 1;
			Calc.GraphAxis graphAxis = Calc.GetGraphAxisParams(graphExtent.y, graphExtent.y + graphExtent.height, numMinLabels, this.axisMinLabelInterval.y, false);

			graphAxis.numLabels -= 2;  // Bottom and Top label already accounted for

			if (graphAxis.numLabels > 0)
			{
				this.maxGraphPixelExtent.y += (this.axisLabelPixelInterval.y * graphAxis.numLabels);
			}

			if (this.minGraphPixelExtent.y > this.maxGraphPixelExtent.y)
			{
				this.maxGraphPixelExtent.y = this.minGraphPixelExtent.y;
			}

			this.maxGraphPixelExtent.y = Mathf.Min(this.maxGraphPixelExtent.y, (this.minGraphPixelExtent.y * 100));

			if (Mathf.Abs(oldMaxPixelExtent - this.maxGraphPixelExtent.y) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.YAxisMaxGraphPixelExtent;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.YAxisMinGraphPixelExtent)
			|| IsUpdateFlagSet(UpdateFlags.YAxisMaxGraphPixelExtent)
		    || IsUpdateFlagSet(UpdateFlags.YAxisZoomLevel)
		)
		{
			Rect oldVirtualGraphPixelExtent = this.virtualGraphPixelExtent;

			// Don't scroll vertically
			if ((base.YAxisRangeMode != AxisRangeMode.Auto) || !(this.recording || this.ReviewMode || PlaybackDataProvider != null))
			{
				this.virtualGraphPixelExtent.height = this.minGraphPixelExtent.y + ((this.maxGraphPixelExtent.y - this.minGraphPixelExtent.y) * this.yAxisZoomLevel);
			}
			else
			{
				this.virtualGraphPixelExtent.height = this.minGraphPixelExtent.y;
			}

			this.virtualGraphPixelExtent.y = 0;

			if (Mathf.Abs(oldVirtualGraphPixelExtent.height - this.virtualGraphPixelExtent.height) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.YAxisPixelExtent;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.XAxisMinGraphPixelExtent)
		    || IsUpdateFlagSet(UpdateFlags.XAxisMaxGraphPixelExtent)
		    || IsUpdateFlagSet(UpdateFlags.XAxisZoomLevel)
		)
		{
			Rect oldVirtualGraphPixelExtent = this.virtualGraphPixelExtent;

			// Width moves linearly from the visible width at zoom 0 to the maximum at zoom 1; the
			// origin stays at zero.
			this.virtualGraphPixelExtent.width = this.minGraphPixelExtent.x + ((this.maxGraphPixelExtent.x - this.minGraphPixelExtent.x) * this.xAxisZoomLevel);
			this.virtualGraphPixelExtent.x = 0;

			if (Mathf.Abs(oldVirtualGraphPixelExtent.width - this.virtualGraphPixelExtent.width) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.XAxisPixelExtent;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.XAxisScrollPos)
		    || IsUpdateFlagSet(UpdateFlags.XAxisExtent)
		    || IsUpdateFlagSet(UpdateFlags.XAxisPixelExtent)
		)
		{
			float oldPixelScrollPosX = this.pixelScrollPos.x;

			if (this.virtualGraphExtent.width > 0f)
			{
				// Data scroll is mapped to pixels, then clamped so a full window still fits: with
				// a virtual width of 1000 and a 700-pixel view, positions of 300 or more become
				// 299.
				this.pixelScrollPos.x = this.virtualGraphPixelExtent.x + ((this.scrollPos.x - this.virtualGraphExtent.x) / this.virtualGraphExtent.width) * this.virtualGraphPixelExtent.width;

				if (this.pixelScrollPos.x < this.virtualGraphPixelExtent.x)
				{
					this.pixelScrollPos.x = this.virtualGraphPixelExtent.x;
				}

				if (this.pixelScrollPos.x >= this.virtualGraphPixelExtent.x + this.virtualGraphPixelExtent.width - this.lineGraphRect.width)
				{
					this.pixelScrollPos.x = this.virtualGraphPixelExtent.x + this.virtualGraphPixelExtent.width - this.lineGraphRect.width - 1f;
				}
			}
			else
			{
				this.pixelScrollPos.x = this.virtualGraphPixelExtent.x;
			}

			if (Mathf.Abs(oldPixelScrollPosX - this.pixelScrollPos.x) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.XAxisPixelScrollPos;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.YAxisScrollPos)
		    || IsUpdateFlagSet(UpdateFlags.YAxisExtent)
		    || IsUpdateFlagSet(UpdateFlags.YAxisPixelExtent)
		)
		{
			float oldPixelScrollPosY = this.pixelScrollPos.y;

			// Don't scroll vertically
			if (base.YAxisRangeMode != AxisRangeMode.Auto)
			{
				if (this.virtualGraphExtent.height > 0f)
				{
					this.pixelScrollPos.y = this.virtualGraphPixelExtent.y + ((this.scrollPos.y - this.virtualGraphExtent.y) / this.virtualGraphExtent.height) * this.virtualGraphPixelExtent.height;

					if (this.pixelScrollPos.y < this.virtualGraphPixelExtent.y)
					{
						this.pixelScrollPos.y = this.virtualGraphPixelExtent.y;
					}

					if (this.pixelScrollPos.y >= this.virtualGraphPixelExtent.y + this.virtualGraphPixelExtent.height - this.lineGraphRect.height)
					{
						this.pixelScrollPos.y = this.virtualGraphPixelExtent.y + this.virtualGraphPixelExtent.height - this.lineGraphRect.height - 1f;
					}
				}
				else
				{
					this.pixelScrollPos.y = this.virtualGraphPixelExtent.y;
				}
			}
			else
			{
				this.pixelScrollPos.y = this.virtualGraphPixelExtent.y;
			}

			if (Mathf.Abs(oldPixelScrollPosY - this.pixelScrollPos.y) >= 1.0f)
			{
				newFlags = newFlags | UpdateFlags.YAxisPixelScrollPos;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.XAxisPixelScrollPos)
		    || IsUpdateFlagSet(UpdateFlags.XAxisExtent)
		    || IsUpdateFlagSet(UpdateFlags.XAxisPixelExtent)
		)
		{
			float oldScrollPosX = this.scrollPos.x;

			if (this.virtualGraphPixelExtent.width > 0f)
			{
				// The inverse mapping turns the clamped pixel position back into data units, so
				// both scroll positions agree.
				this.scrollPos.x = this.virtualGraphExtent.x + ((this.pixelScrollPos.x - this.virtualGraphPixelExtent.x) / this.virtualGraphPixelExtent.width) * this.virtualGraphExtent.width;

				if (this.scrollPos.x < this.virtualGraphExtent.x)
				{
					this.scrollPos.x = this.virtualGraphExtent.x;
				}

				if (this.scrollPos.x > this.virtualGraphExtent.x + this.virtualGraphExtent.width)
				{
					this.scrollPos.x = this.virtualGraphExtent.x + this.virtualGraphExtent.width;
				}
			}
			else
			{
				this.scrollPos.x = this.virtualGraphExtent.x;
			}

			if (!Mathf.Approximately(oldScrollPosX, this.scrollPos.x))
			{
				newFlags = newFlags | UpdateFlags.XAxisScrollPos;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.YAxisPixelScrollPos)
		    || IsUpdateFlagSet(UpdateFlags.YAxisExtent)
		    || IsUpdateFlagSet(UpdateFlags.YAxisPixelExtent)
		)
		{
			float oldScrollPosY = this.scrollPos.y;

			// Don't scroll vertically
			if (base.YAxisRangeMode != AxisRangeMode.Auto)
			{
				if (this.virtualGraphPixelExtent.height > 0f)
				{
					this.scrollPos.y = this.virtualGraphExtent.y + ((this.pixelScrollPos.y - this.virtualGraphPixelExtent.y) / this.virtualGraphPixelExtent.height) * this.virtualGraphExtent.height;

					if (this.scrollPos.y < this.virtualGraphExtent.y)
					{
						this.scrollPos.y = this.virtualGraphExtent.y;
					}

					if (this.scrollPos.y > this.virtualGraphExtent.y + this.virtualGraphExtent.height)
					{
						this.scrollPos.y = this.virtualGraphExtent.y + this.virtualGraphExtent.height;
					}
				}
				else
				{
					this.scrollPos.y = this.virtualGraphExtent.y;
				}
			}
			else
			{
				this.scrollPos.y = this.virtualGraphExtent.y;
			}

			if (!Mathf.Approximately(oldScrollPosY, this.scrollPos.y))
			{
				newFlags = newFlags | UpdateFlags.YAxisScrollPos;
			}
		}

		if (IsUpdateFlagSet(UpdateFlags.XAxisPixelScrollPos)
		    || IsUpdateFlagSet(UpdateFlags.XAxisExtent)
		    || IsUpdateFlagSet(UpdateFlags.XAxisPixelExtent)
		)
		{
			// The visible window's pixel edges are mapped to data units and clamped to the extent.
			// Base setters are used so the overrides do not reset the virtual extent. Auto-scroll
			// is checked again when a bound moved.
			if (this.virtualGraphPixelExtent.width > 0f)
			{
				Vector2 newAxisMin = base.AxisMin;
				Vector2 newAxisMax = base.AxisMax;

				newAxisMin.x = this.virtualGraphExtent.x + ((this.pixelScrollPos.x - this.virtualGraphPixelExtent.x) / this.virtualGraphPixelExtent.width) * this.virtualGraphExtent.width;
				newAxisMax.x = this.virtualGraphExtent.x + ((this.pixelScrollPos.x + this.lineGraphRect.width - this.virtualGraphPixelExtent.x) / this.virtualGraphPixelExtent.width) * this.virtualGraphExtent.width;

				if (newAxisMin.x < this.virtualGraphExtent.x)
				{
					newAxisMin.x = this.virtualGraphExtent.x;
				}

				if (newAxisMax.x > this.virtualGraphExtent.x + this.virtualGraphExtent.width)
				{
					newAxisMax.x = this.virtualGraphExtent.x + this.virtualGraphExtent.width;
				}

				bool updateAxis = false;
				if (!Mathf.Approximately(base.AxisMax.x, newAxisMax.x))
				{
					base.AxisMax = newAxisMax;
					updateAxis = true;
				}
				if (!Mathf.Approximately(base.AxisMin.x, newAxisMin.x))
				{
					base.AxisMin = newAxisMin;
					updateAxis = true;
				}

				if (updateAxis)
				{
					this.CheckAutoScrollingXAxisAllowed();
				}
			}
		}

		// Assigning rather than OR-ing clears the bits handled in this pass and keeps only the
		// newly raised ones.
		this.updateFlags = newFlags;
	}

	/// <summary>
	/// Restores the initial zoom, clears the pixel extents and label spacing, scrolls to the
	/// extent's left edge, drops all recorded ranges and turns auto-scrolling back on; a layout
	/// pass rebuilds the rest.
	/// </summary>
	public override void ResetAll()
	{
		base.ResetAll();

		this.xAxisZoomLevel = 0.03f;
		this.yAxisZoomLevel = 0f;

		this.maxGraphPixelExtent = new Vector2(0f, 0f);
		this.minGraphPixelExtent = new Vector2(0f, 0f);

		this.needLayout = true;
		this.axisLabelPixelInterval = Vector2.zero;
		this.scrollPos.x = this.virtualGraphExtent.x;

		this.SetUpdateFlag(UpdateFlags.XAxisScrollPos);

		this.xAxisDataRange.Reset();
		graphLineXDataRanges.Clear();
		autoScrollingXAxis = true;
	}

	protected override float CommentVerticalMargin
	{
		// Adds the taller control height so comments keep clear of the scrollbar and slider.
		get { return 20 + Mathf.Max(this.horizontalScrollBarFixedHeight, this.horizontalSliderFixedHeight); } // Add a little margin to not collide with zoom control
	}

	public override Vector2 FrameOrigin
	{
		get
		{
			return base.FrameOrigin;
		}
		// Each rect is moved by the change from the old frame origin to the new one before the
		// base setter stores it. The bar rects also have Y flipped with Screen.height.
		set
		{
			graphTopBorderRect.x = value.x + (graphTopBorderRect.x - frame.x);
			graphTopBorderRect.y = value.y + (graphTopBorderRect.y - frame.y);

			graphBottomBorderRect.x = value.x + (graphBottomBorderRect.x - frame.x);
			graphBottomBorderRect.y = value.y + (graphBottomBorderRect.y - frame.y);

			// translate the controls to match the new frame
			xAxisScrollbarRect.x = value.x + (xAxisScrollbarRect.x - frame.x);
			xAxisScrollbarRect.y = value.y + (Screen.height - xAxisScrollbarRect.y - xAxisScrollbarRect.height - frame.y);

			xAxisZoombarRect.x = value.x + (xAxisZoombarRect.x - frame.x);
			xAxisZoombarRect.y = value.y + (Screen.height - xAxisZoombarRect.y - xAxisZoombarRect.height - frame.y);

			base.FrameOrigin = value;
		}
	}

	/// <summary>
	/// Seeds the virtual extent from the base axis bounds and flags label precision and both
	/// extents, so the first processing pass builds every derived value.
	/// </summary>
	protected override void OnAwake()
	{
		base.OnAwake();

		this.SetUpdateFlag(UpdateFlags.XAxisLabelPrecision | UpdateFlags.YAxisLabelPrecision);

		Vector2 dataMin = base.AxisMin;
		Vector2 dataMax = base.AxisMax;

		this.virtualGraphExtent.x = dataMin.x;
		this.virtualGraphExtent.y = dataMin.y;
		this.virtualGraphExtent.width = dataMax.x - dataMin.x;
		this.virtualGraphExtent.height = dataMax.y - dataMin.y;

		this.SetUpdateFlag(UpdateFlags.XAxisExtent | UpdateFlags.YAxisExtent);
	}

	protected override void OnGraphLineVisibilityChanged(CustomGraphLine graphLine)
	{
		// Hidden lines drop out of the union, so the X data range is rebuilt from the per-line
		// ranges.
		RebuildDataRanges();
	}

	protected override CustomGraphLine DoAddLine(string measurementId, string noDataMessage, GraphLine.ConfigSettings config = default(GraphLine.ConfigSettings))
	{
		var line = base.DoAddLine(measurementId, noDataMessage, config);

		// Before the behaviour has started, OnStart does the rebuild, so only later additions with
		// playback data rebuild here.
		if (line != null && this.BehaviourStarted && PlaybackDataProvider != null)
		{
			RebuildDataRanges();
		}

		return line;
	}

	protected override void OnStart()
	{
		// Playback graphs get their initial X range from existing line data and session
		// timestamps.
		if (PlaybackDataProvider != null)
		{
			RebuildDataRanges();
		}
	}

	protected override void OnPlaybackPositionChange(bool issuedByExternalCommand)
	{
		// An external seek turns following on exactly when a current time exists; user-driven
		// changes go through the normal check.
		if (issuedByExternalCommand)
		{
			autoScrollingXAxis = CurrentTime.HasValue;
			return;
		}

		// user positions slider or plays the graph
		CheckAutoScrollingXAxisAllowed();
	}

	protected override void CalculateAndLayoutAxisLabels()
	{
		base.CalculateAndLayoutAxisLabels();

		// In Relative mode labels show the position within the visible range, clamped to 0–100%;
		// with range 20–80 a label at 50 reads 50%.
		if (this.YAxisType == TypeOfYAxis.Relative)
		{
			for (int i = 0; i < this.axisLabelsY.Count; ++i)
			{
				var text = this.axisLabelsY[i];
				if (text.Value <= this.AxisMin.y)
				{
					text.Text = "0%";
				}
				else if (text.Value >= this.AxisMax.y)
				{
					text.Text = "100%";
				}
				else
				{
					text.Text = (100f * (text.Value - this.AxisMin.y) / (this.AxisMax.y - this.AxisMin.y)).ToString("F0") + "%";
				}

				this.axisLabelsY[i] = text;
			}
		}
	}

	/// <summary>
	/// Converts a screen point inside the line rect to data coordinates by adding the scroll offset
	/// and scaling through the virtual extents. Example: a visible X of 100 with scroll 300 and
	/// virtual width 1000 over data 0–500 gives 200. Other points, or an empty extent, fall back to
	/// the base.
	/// </summary>
	protected override Vector2? GetGraphPoint(Vector2 screenPos)
	{
		if (virtualGraphExtent.width > 0f && virtualGraphExtent.height > 0f)
		{
			// Take into account the window we are currently in
			if (lineGraphRect.Contains(screenPos))
			{
				Vector2 normalizedGraphPointCoordinates = new Vector2
				{
					x = (screenPos.x - lineGraphRect.x + pixelScrollPos.x) / virtualGraphPixelExtent.width,
					y = (screenPos.y - lineGraphRect.y + pixelScrollPos.y) / virtualGraphPixelExtent.height
				};

				return new Vector2
				{
					x = virtualGraphExtent.x + (virtualGraphExtent.width * normalizedGraphPointCoordinates.x),
					y = virtualGraphExtent.y + (virtualGraphExtent.height * normalizedGraphPointCoordinates.y)
				};
			}
		}

		return base.GetGraphPoint(screenPos);
	}
}
