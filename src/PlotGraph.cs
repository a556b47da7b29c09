/*
 * Draws one or more session measurement curves per user into Unity textures, and renders them with
 * a background, grid, axis labels, scroll and zoom bars, marker comments, a legend and a time
 * mark; in edit mode it also shows draggable markers and artifact sections. init turns the
 * session, the chosen measurement types and the wanted users into Line entries. DoLayout then
 * works through the dirty bits in layoutFlags to size graphRect, pick the axis grids, redraw the
 * grid and plot textures, and place comments and the legend. render runs on each GUI pass: it
 * draws the cached results, forwards scrollbar and mouse input, and calls DoLayout again whenever
 * a scrollbar or a setter has marked something dirty. Static helpers map MeasurementsType values
 * to session measurement IDs and user suffixes and derive Y ranges, units and percent flags, so
 * other code can query a session without a graph instance.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TeldeTix.Collections;
using static TeldeTix.Math;
using TeldeTix.Activation;
using TeldeTix.SessionReview;
using TeldeTix;
using SessionStatistics = TeldeTix.SessionStatistics;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Range = TeldeTix.Math.Range;


[RequireComponent(typeof(Camera))]
public class PlotGraph : MonoBehaviour
{
	/// <summary>
	/// Dirty bits for DoLayout. Markers contains MarkerBaselines, and the checks use (flags &amp;
	/// X) == X, so the full Markers pass runs only when both bits are set. MarkerBaselines alone
	/// only repositions the marker lines.
	/// </summary>
	[Flags]
	private enum LayoutFlags
	{
		None        = 0,
		Artifacts   = 1 << 0,
		MarkerBaselines = 1 << 1,
		Markers     = MarkerBaselines | 1 << 2,
		Axes        = 1 << 3,
		Other       = 1 << 4,
		Legend      = 1 << 5,
		All         = Artifacts | Markers | Axes | Other | Legend
	}

	/// <summary>
	/// Work still pending for the next DoLayout. Setters OR bits in, and DoLayout resets the field
	/// to None once it finishes. The initial All makes the first layout build everything.
	/// </summary>
	private LayoutFlags layoutFlags = LayoutFlags.All;
	/// <summary>
	/// Sample window over the session for the visible X range. GetVisibleInterval rebuilds it and
	/// DrawGraph reads it, so it is null until lines exist and a layout has run.
	/// </summary>
	private SVSession.MeasurementData measurementData = null;
	/// <summary>
	/// Markers that fall inside the visible X range. LayoutComments enumerates them to build the
	/// comment layout.
	/// </summary>
	private SessionMarkers sessionMarkers = null;

	/// <summary>
	/// Types plotted by init. SetMeasurementTypes sets this to null when it gets no types, and init
	/// then builds no lines.
	/// </summary>
	private MeasurementsType[] measurementTypes = new MeasurementsType[]
	{
		MeasurementsType.AverageHeartRate
	};

	// MeasurementsType values and hard-coded measurement IDs.
    private static readonly Dictionary<MeasurementsType, string> dict;

	/// <summary>
	/// Caller-owned list handed over by SetDataArtifacts. Drag and remove edit it in place and
	/// report the change through OnArtifactsChanged.
	/// </summary>
	private List<SVSession.ArtifactDataSection> artifacts;
	/// <summary>
	/// One rect per artifact, in graph-local pixels of the visible range, with the same index in
	/// removeArtifactButtons. LayoutArtifacts builds both lists, and only in edit mode.
	/// </summary>
	private List<Rect> artifactRects;
	private List<RollButton> removeArtifactButtons;
	/// <summary>
	/// One remove button per laid-out comment group that contains a subsession marker. Each holds
	/// the index of that marker in markers.
	/// </summary>
	private List<RemoveMarkerButton> removeMarkerButtons;

	/// <summary>
	/// Which kind of object selectedObjectIndex refers to: a marker index or one edge of an
	/// artifact section.
	/// </summary>
	private enum SelectedObjectType
	{
		Marker,
		ArtifactStartTime,
		ArtifactEndTime
	}

	/// <summary>
	/// Kind of object picked by the last hit test. ProcessMouseEvents can flip it between the two
	/// artifact edges when a drag crosses over.
	/// </summary>
	private SelectedObjectType selectedObjectType;

	/// <summary>
	/// One Line per (user, measurement type) pair, built by init. Line is a struct, so every edit
	/// reads an element, changes the copy and writes it back.
	/// </summary>
	private readonly List<Line> lines = new List<Line>();
	
	/// <summary>
	/// Set when the left button goes down inside the graph and cleared on release. Together with
	/// selectedObjectIndex &gt;= 0 it forms IsDraggingSomething.
	/// </summary>
	private bool wasMouseButtonPressed;
	/// <summary>
	/// Index into markers or artifacts of the object being dragged or hovered; -1 means none.
	/// </summary>
	private int selectedObjectIndex = -1;

	/// <summary>
	/// Flags that LayoutAxes has already laid out. The next layout() leaves them out once and then
	/// clears them, and setting Frame clears them too.
	/// </summary>
	private LayoutFlags ignoredLayoutFlags = LayoutFlags.None;
	/// <summary>
	/// Outer frame. graphRect is the plot area left after removing the scrollbars, left padding and
	/// axis labels from it.
	/// </summary>
	private Rect mainRect;
	private Rect graphRect = new Rect(0,0,0,0);

	private GUIStyle textureStyle;
	/// <summary>
	/// x is the gap between the graph and the Y labels and the spacing above and below the X
	/// labels; y is the padding added on both sides of the widest Y label.
	/// </summary>
	public Vector2 axisLabelMargin = new Vector2(4,4);
	private TeldeTix.UnityEngine.GUIStyle axisLabelStyleY;
	private TeldeTix.UnityEngine.GUIStyle axisLabelStyleX;
    private TeldeTix.UnityEngine.GUIStyle artifactSectionStyle;
    /// <summary>
    /// Scheme that graphBGtexture was built for. The static cache is shared by all instances and
    /// rebuilt when the scheme changes.
    /// </summary>
    private static GraphColorSchemes.SchemeType bgTextureStyle = GraphColorSchemes.SchemeType.Standard;
    private static Texture2D graphBGtexture = null;


	/// <summary>
	/// Y label texts and rects, ordered from the top value downwards. numLabelsAxisY is the
	/// allocated count.
	/// </summary>
	private string[] labelsAxisY;
	private int numLabelsAxisY;
	private Rect[] labelAxisYRect;
	public bool showAxisYLabels = true;
	/// <summary>
	/// X label texts and rects: one date and duration label, or one label per time grid line.
	/// </summary>
	private string[] labelsAxisX;
	private int numLabelsAxisX;
	private Rect[] labelAxisXRect;
	public bool showAxisXLabels = true;
	/// <summary>
	/// Pixels between vertical grid lines. gridStartX is the pixel offset of the first visible line
	/// from the graph's left edge.
	/// </summary>
	private int gridSizeX;
	private int gridStartX;
	/// <summary>
	/// Scales the vertical label spacing to get the target pixel spacing of the vertical grid lines
	/// in GetXBounds.
	/// </summary>
	public float gridXProportionCoef = 0.7f;
	/// <summary>
	/// Pixels between horizontal grid lines. gridStartY is the distance from the top of the graph
	/// to the first visible one.
	/// </summary>
	private int gridSizeY;
	private int gridStartY;
	/// <summary>
	/// Count of Y grid values strictly inside the visible range. When there are no lines,
	/// DrawGridLines uses it to space the placeholder grid.
	/// </summary>
	private int numGridLinesY = 1;

	private SVSession session;
	/// <summary>
	/// Y extent after GetYBounds has rounded it to grid values. It may be reversed (minValue &gt;
	/// maxValue) for reversed ranges; the defaults give 0..1 before any range is known.
	/// </summary>
	private float maxValue = 1;
	private float minValue;
	/// <summary>
	/// Side length in plot texture pixels of the square stamped for each line point.
	/// GeneratePlotTexture resets it to 2 if it is outside 1..10.
	/// </summary>
	public int pointSize = 1;

	/// <summary>
	/// Previous point of the line being drawn. It lets LineTo join consecutive samples, and
	/// LineStart and LineEnd reset it between lines.
	/// </summary>
	private int lastX;
	private int lastY;
	private bool lineInProcess;
	/// <summary>
	/// Grid parameters (min, max, increment, label count) chosen for each axis. xAxisGridData may
	/// instead come from the external axis.
	/// </summary>
	private Calc.GraphAxis xAxisGridData;
	private Calc.GraphAxis yAxisGridData;
	/// <summary>
	/// Shortest time span the horizontal scrollbar may zoom in to, passed to Scrollbar.init.
	/// </summary>
	private const float minSecondsPerScreen = 10f;

	/// <summary>
	/// Plot texture at AAsize times the graph size. It is drawn stretched into graphRect, which
	/// smooths the lines.
	/// </summary>
	private Texture2D plotTexture;
	private Texture2D gridTexture;
	/// <summary>
	/// Supersampling factor for the plot texture. GeneratePlotTexture resets it to 1 if it is
	/// outside 1..3.
	/// </summary>
	public float AAsize = 2;
	public Color GridColor { get; set; }
	public Color DefaultLineColor { get; set; }

    public enum AxisXLabelType
	{
		AutoSessionDateAndDuration,
		AutoTimeStamps
	}
	public AxisXLabelType typeAxisX = AxisXLabelType.AutoSessionDateAndDuration;

	/// <summary>
	/// Both scrollbars work in percent of the full range; see Scrollbar.
	/// </summary>
	private Scrollbar horizontalScroll = new Scrollbar(Scrollbar.Type.Horizontal);
	private Scrollbar verticalScroll = new Scrollbar(Scrollbar.Type.Vertical);
	/// <summary>
	/// Scrollbar thickness. DoLayout recomputes it from the horizontal scrollbar style's
	/// fixedHeight.
	/// </summary>
	private int barWidth = 16;
	/// <summary>
	/// Lazily builds a 2x1 translucent red texture shared by all graphs. Its width sets the width
	/// of markRect.
	/// </summary>
	private static Texture MarkTexture
	{
		get
		{
			if (markTexture != null)
			{
				return markTexture;
			}

			var texture = new Texture2D(2, 1, TextureFormat.ARGB32, false);
			var red = Color.red;
			red.a = 0.56f;
			texture.SetPixel(0, 0, red);
			texture.SetPixel(1, 0, red);
			texture.Apply();

			PlotGraph.markTexture = texture;

			return PlotGraph.markTexture;
		}
	}
	public event MarkersChangedDelegate OnMarkersChanged;
	public event ArtifactDataSectionsChanged OnArtifactsChanged;
	/// <summary>
	/// Replacing the frame drops flags set aside by LayoutAxes, but queues no layout by itself.
	/// </summary>
	public Rect Frame
	{
		get { return mainRect; }
		set { mainRect = value; ignoredLayoutFlags = LayoutFlags.None; }
	}
	/// <summary>
	/// Style for comment text. init and CurrentMarkerPlacement set its clipping and wrapping from
	/// the placement.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle commentsTextStyle = new TeldeTix.UnityEngine.GUIStyle();
	public const bool ShowLastTimeMarkers = true;
	/// <summary>
	/// Sorted users that init built lines for; Empty when none.
	/// </summary>
	private ReadOnlyArrayView<UserNumber> actualUsers = ReadOnlyArrayView<UserNumber>.Empty;
	/// <summary>
	/// Sorted, distinct filter set by SetWantedUsers; null means every user found in the session.
	/// </summary>
	private UserNumber[] wantedUsers;
	/// <summary>
	/// True while this graph has set the drag cursor, so it can restore the default later.
	/// </summary>
	private bool wasCursorChanged;

	private MarkerType shownMarkerTypes = MarkerType.Any;
	private bool showMarkerText = true;

	private TeldeTix.UnityEngine.GUIStyle legendStyle = new TeldeTix.UnityEngine.GUIStyle();
	/// <summary>
	/// Dot style with a white background. DrawLegend tints it with GUI.backgroundColor to each
	/// line's color.
	/// </summary>
	private static readonly GUIStyle legendDotStyle;
	private int legendFontSize = 16;
	private Legend.Shown legendShown;
	/// <summary>
	/// One rect per legend column, in graph-local coordinates. These give a cheap first test before
	/// checking each entry's rects.
	/// </summary>
	private Rect[] legendRects;

	/// <summary>
	/// Style and content of the marker line, which is a column of stacked 'I' characters;
	/// GenerateMarkerLine fills markerLine and markerLineSize.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle markerLineStyle = new TeldeTix.UnityEngine.GUIStyle();
	private UnityEngine.GUIContent markerLine = new UnityEngine.GUIContent();
	private Vector2 markerLineSize;

	/// <summary>
	/// Which scroll and zoom controls are shown; any X or Y bit also reserves that bar's space in
	/// graphRect.
	/// </summary>
	private Controls shownControls = Controls.All;

	/// <summary>
	/// Handlers added to OneShotEvents run after the next completed DoLayout and are then removed.
	/// </summary>
	private readonly ConcreteEvents oneShotEvents = new ConcreteEvents {OneShot = true};

	/// <summary>
	/// Changing it also picks the Y label font: 12 when both units and X labels are shown,
	/// otherwise 14. It then requests a full layout, because label widths change.
	/// </summary>
	public bool ShowYAxisLabelsUnits
	{
		get { return showYAxisLabelsUnits; }
		set
		{
			if (showYAxisLabelsUnits != value)
			{
				showYAxisLabelsUnits = value;
				if (axisLabelStyleY != null)
				{
					axisLabelStyleY.font = fontProvider.GetFont(showYAxisLabelsUnits && showAxisXLabels ? 12 : 14);
				}
				layoutFlags = LayoutFlags.All;
			}
		}
	}
	private bool showYAxisLabelsUnits = true;

	/// <summary>
	/// Rect of the time mark in GUI coordinates; its height is 0 when no mark is shown.
	/// </summary>
	private Rect markRect;
	private static readonly GUIContent plusButtonContent = new GUIContent("+");
	private static readonly GUIContent minusButtonContent= new GUIContent("-");
	private GUIStyle buttonStyle;
	private GUIStyle horizontalScrollbarStyle;
	/// <summary>
	/// Extra left margin inside the frame, taken from layout() and subtracted from graphRect in
	/// DoLayout.
	/// </summary>
	private int paddingLeft;


	public Color commentLineColor = new Color(0.91f, 0.81f, 0.28f, 1f);
	protected float commentsMinimalAbsoluteInterval;
	/// <summary>
	/// Minimum spacing between comment baselines before they are combined: seconds unless
	/// commentsMinimalIntervalIsAbsolute, then pixels.
	/// </summary>
	protected float commentsMinimalInterval = 1f;
	protected bool commentsMinimalIntervalIsAbsolute = false;
	public bool canCombineComments = true;
    public bool staggeredSingleLineComments = true;
	protected bool multilineCombinedComments = false;
	/// <summary>
	/// Zoom setup stored by ZoomSetup. DoLayout turns it into scrollbar percentages when
	/// yAxisZoomLevelsChanged is set.
	/// </summary>
	private IEnumerable<Zoom.Level> yAxisZoomLevels;
	private Zoom.Level yAxisDefaultZoomLevel;
	private Func<Range, bool> yAxisZoomLevelsValidForRange;
	private bool yAxisZoomLevelsChanged;

	/// <summary>
	/// Session time of the mark line, or null for no mark.
	/// </summary>
	private System.Nullable<float> markTime;
	/// <summary>
	/// Because it is non-null, it takes precedence over the client's scheme wherever the code uses
	/// FixedColorScheme ?? ...
	/// </summary>
	public static readonly GraphColorSchemes.SchemeType? FixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;
	private static Texture markTexture = null;
	private bool isEditMode = false;
	/// <summary>
	/// Sample text with descenders, used by GetFontDescent to measure how far glyphs reach below
	/// the baseline.
	/// </summary>
	private static readonly GUIContent LettersWithTails = new GUIContent("Qgjpqy");

	/// <summary>
	/// Setting a mark shows it in place if it is visible, otherwise scrolls to it. Setting the same
	/// value again, or null twice, does nothing.
	/// </summary>
	public float? MarkTime
	{
		get { return markTime; }
		set
		{
			if (markTime.HasValue == value.HasValue)
			{
				if (!markTime.HasValue || Mathf.Approximately(markTime.Value, value.Value))
				{
					return;
				}
			}

			markTime = value;
			// With no mark, or no lines to place it against, only the mark rect is cleared.
			if (!markTime.HasValue)
			{
				markRect = new Rect();
				return;
			}

			if (Empty)
			{
				markRect = new Rect();
				return;
			}

			float xAxisMin, xAxisMax;
			GetXAxisRange(out xAxisMin, out xAxisMax);
			float totalRange = xAxisMax - xAxisMin;
			var visibleRange = horizontalScroll.getVisibleRange(xAxisMin, xAxisMax);
			// Already on screen: only the rect needs recomputing.
			if (visibleRange.Contains(markTime.Value))
			{
				LayoutMark();
				return;
			}

			// Scroll so that the mark is shown one grid step from the left edge.
			float scrollValue = (markTime.Value - xAxisGridData.increment - xAxisMin) / totalRange * 100;
			// Example: range 0..600 s, grid increment 60 s, mark at 300 s gives scrollValue (300 -
			// 60 - 0) / 600 * 100 = 40. The Value setter then clamps it to 100 - Size.
			if (Mathf.Approximately(horizontalScroll.Value, scrollValue))
			{
				LayoutMark();
				return;
			}

			// With an external X axis the scroll state follows that axis, so the mark stays hidden
			// until that axis shows its time.
			if (externalXAxis == null)
			{
				horizontalScroll.Value = scrollValue;
				layoutFlags = LayoutFlags.All;
			}
		}
	}

	/// <summary>
	/// Stores the distinct users, sorted so init can binary-search them. For example, (3, 1, 3)
	/// becomes [1, 3]. A null or empty argument means all users. It takes effect on the next init.
	/// </summary>
	public void SetWantedUsers(params UserNumber[] wantedUsers)
	{
		this.wantedUsers = null;
		if ((wantedUsers == null) || (wantedUsers.Length == 0))
		{
			return;
		}

		int count = 0;
		this.wantedUsers = new UserNumber[wantedUsers.Length];
		for (int i = 0; i < wantedUsers.Length; i++)
		{
			// Skip duplicates.
			if ((i == 0) || (Array.IndexOf(wantedUsers, wantedUsers[i], 0, i) < 0))
			{
				this.wantedUsers[count] = wantedUsers[i];
				count++;
			}
		}
		Array.Resize(ref this.wantedUsers, count);
		Array.Sort(this.wantedUsers);
	}

	/// <summary>
	/// Passing null as the params array clears the filter.
	/// </summary>
	public void SetAllUsersWanted()
	{
		SetWantedUsers(null);
	}

	public TeldeTix.Collections.IReadOnlyList<UserNumber> ActualUsers
	{
		get { return actualUsers; }
	}

	public Controls ShownControls
	{
		get { return shownControls; }
		set
		{
			if (shownControls != value)
			{
				shownControls = value;
				layoutFlags = LayoutFlags.All;
			}
		}
	}

	/// <summary>
	/// Returns early when none of the given controls are currently shown, so no layout is requested
	/// needlessly.
	/// </summary>
	public void HideControls(Controls controlsToHide)
	{
		if ((shownControls & ~controlsToHide) == shownControls)
		{
			return;
		}

		shownControls &= ~controlsToHide;
		layoutFlags = LayoutFlags.All;
	}

	/// <summary>
	/// Sets the line color and the washed-out color used where the line runs under the legend. The
	/// legend is marked for re-layout only when its text actually changes and a legend may be
	/// shown. Line is passed by ref because it is a struct.
	/// </summary>
	private void SetUserAttributes(ref Line line, Color userColor, string userLegend = null)
	{
		line.Color = userColor;
		line.WashedOutColor = WashOutColor(userColor, 0.8f);

		bool legendChanged = false;
		if (line.Legend == null)
		{
			if (!string.IsNullOrEmpty(userLegend))
			{
				line.Legend = new GUIContent(userLegend);
				legendChanged = true;
			}
		}
		else if (string.IsNullOrEmpty(userLegend))
		{
			line.Legend = null;
			legendChanged = true;
		}
		else if (line.Legend.text != userLegend)
		{
			line.Legend.text = userLegend;
			legendChanged = true;
		}

		if (legendChanged && LegendAllowedToShow)
		{
			line.LegendNeedsLayout = true;
			layoutFlags |= LayoutFlags.Legend;
		}
	}

	/// <summary>
	/// Updates only the first line matching the type and user index, and writes the modified copy
	/// back. Does nothing if no line matches.
	/// </summary>
	public void SetUserAttributes(MeasurementsType measurementType, UserIndex userIndex, Color userColor, string userLegend = null)
	{
		for (int i = 0; i < lines.Count; i++)
		{
			var line = lines[i];
			if ((line.MeasurementType == measurementType) && (line.UserIndex == userIndex))
			{
				SetUserAttributes(ref line, userColor, userLegend);
				lines[i] = line;
				return;
			}
		}
	}

	public void SetUserAttributes(MeasurementsType measurementType, UserNumber userNumber, Color userColor, string userLegend = null)
	{
		for (int i = 0; i < lines.Count; i++)
		{
			var line = lines[i];
			if ((line.MeasurementType == measurementType) && (line.UserNumber == userNumber))
			{
				SetUserAttributes(ref line, userColor, userLegend);
				lines[i] = line;
				return;
			}
		}
	}

	public int NumLinesForUser(UserNumber userNumber)
	{
		int count = 0;
		for (int i = 0; i < lines.Count; i++)
		{
			if (lines[i].UserNumber == userNumber)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Looks up the user number of the line with this type and index; returns UserNumber.Invalid
	/// and false when none exists.
	/// </summary>
	public bool HasLineForUser(MeasurementsType measurementType, UserIndex userIndex, out UserNumber userNumber)
	{
		for (int i = 0; i < lines.Count; i++)
		{
			var line = lines[i];
			if ((line.MeasurementType == measurementType) && (line.UserIndex == userIndex))
			{
				userNumber = line.UserNumber;
				return true;
			}
		}
		userNumber = UserNumber.Invalid;
		return false;
	}

	public bool HasLineForUser(MeasurementsType measurementType, UserIndex userIndex)
	{
		UserNumber dummyUserNumber;
		return HasLineForUser(measurementType, userIndex, out dummyUserNumber);
	}

	public bool HasLineForUser(MeasurementsType measurementType, UserNumber userNumber)
	{
		for (int i = 0; i < lines.Count; i++)
		{
			var line = lines[i];
			if ((line.MeasurementType == measurementType) && (line.UserNumber == userNumber))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Swaps the VisibleTimeRangeChanged subscription to the new axis. While an external axis is
	/// attached, this graph's own zoom-in is disabled; with none, GetXBounds sets AllowZoomIn again
	/// on the next layout.
	/// </summary>
	public IPlotGraphExternalAxis ExternalXAxis
	{
		get { return externalXAxis; }
		set
		{
			if (externalXAxis == value)
			{
				return;
			}

			if (externalXAxis != null)
			{
				externalXAxis.VisibleTimeRangeChanged -= OnExternalXAxisUpdated;
			}

			externalXAxis = value;
			if (externalXAxis != null)
			{
				externalXAxis.VisibleTimeRangeChanged += OnExternalXAxisUpdated;
				horizontalScroll.AllowZoomIn = false;
			}
			layoutFlags = LayoutFlags.All;
		}
	}

	/// <summary>
	/// Picks the grid and default line colors from the color scheme and sets the fonts.
	/// fontProvider must exist before init builds the axis styles.
	/// </summary>
	private void Awake()
	{
		var colorScheme = FixedColorScheme ?? SVClient.instance.GraphColorScheme;
		GridColor = colorScheme == GraphColorSchemes.SchemeType.HighContrast
			? new Color(0.5f, 0.5f, 0.5f, 0.6f)
			: new Color(1f, 1f, 1f, 0.6f);
		DefaultLineColor = GraphColorSchemes.get(colorScheme).PrimaryUserLineColor;

		fontProvider = Calc.DefaultFontProvider;

		legendStyle.font = fontProvider.GetFont(legendFontSize);
		legendStyle.clipping = TextClipping.Overflow;
		legendStyle.alignment = TextAnchor.MiddleLeft;

		markerLineStyle.font = fontProvider.GetFont(32);
		markerLineStyle.clipping = TextClipping.Clip;
		markerLineStyle.alignment = TextAnchor.LowerCenter;
		markerLineStyle.normal.textColor = commentLineColor;
		markerLineStyle.wordWrap = true;
	}

	public void SetMeasurementTypes(params MeasurementsType[] measurementTypes)
	{
		SetMeasurementTypes(measurementTypes, measurementTypes != null ? measurementTypes.Length : 0);
	}

	/// <summary>
	/// Copies the first measurementTypeCount entries and drops repeats, keeping first-seen order;
	/// the result is not sorted. A null or empty array clears the lines immediately. Otherwise the
	/// lines stay as they were until init runs.
	/// </summary>
	public void SetMeasurementTypes(MeasurementsType[] measurementTypes, int measurementTypeCount)
	{
		this.measurementTypes = null;
		if ((measurementTypes != null) && (measurementTypes.Length != 0))
		{
			if (measurementTypeCount > measurementTypes.Length)
			{
				measurementTypeCount = measurementTypes.Length;
			}

			int count = 0;
			this.measurementTypes = new MeasurementsType[measurementTypeCount];
			for (int i = 0; i < measurementTypeCount; i++)
			{
				// Skip duplicates.
				if ((i == 0) || (Array.IndexOf(measurementTypes, measurementTypes[i], 0, i) < 0))
				{
					this.measurementTypes[count] = measurementTypes[i];
					count++;
				}
			}
			Array.Resize(ref this.measurementTypes, count);
		}

		if (this.measurementTypes == null)
		{
			lines.Clear();
		}
	}

	/// <summary>
	/// Stores the session and optional summary, then rebuilds everything through init().
	/// </summary>
	public void init(SVSession _session, SessionReview.Summary sessionSummary = null)
	{
		session = _session;
		this.sessionSummary = sessionSummary;
		init();
	}


	/// <summary>
	/// Fills the fixed ID table. Types that depend on a feedback class are resolved later in
	/// GetMeasurementId and cached there. The breaths-per-minute types share IDs with the
	/// seconds-per-breath types; they differ in TransformY and in their units.
	/// </summary>
	static PlotGraph()
	{
		dict = new Dictionary<MeasurementsType, string>();

		dict[MeasurementsType.HeartRate] = "WDHRS";
		dict[MeasurementsType.Pacer] = "BREATHPACER";
		dict[MeasurementsType.AverageHeartRate] = "WDHRA";
		dict[MeasurementsType.SecondsPerBreath] = "WDZ00SECONDSPERBREATH";
		dict[MeasurementsType.BVPAmplitude] = "WDZ17";
		dict[MeasurementsType.SCL] = "WDSCL";
		dict[MeasurementsType.SCLRawUnitless] = "WDSCLRAWX";
		dict[MeasurementsType.SCLST] = "WDSCLST";
		dict[MeasurementsType.HeartRateRange] = "WDHRR";
		dict[MeasurementsType.RawSmoothness] = "WDHRVLFPABS";
		dict[MeasurementsType.HeartRateSmoothness] = "WDHRVLFP";
		dict[MeasurementsType.EMGAbsolute] = "GP8EMG";
		dict[MeasurementsType.TempAbsoluteF] = "GP8TEMP";
		dict[MeasurementsType.TempAbsoluteC] = "GP8TEMP_CELSIUS";
		dict[MeasurementsType.Respiration] = "REALBREATHPACER";
		dict[MeasurementsType.RespirationSecondaryBelt] = "REALBREATHPACER_CH2";
		dict[MeasurementsType.RealSecondsPerBreath] = "REALSECONDSPERBREATH";
		dict[MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt] = "REALSECONDSPERBREATH_CH2";
		dict[MeasurementsType.RespirationRateBreathsPerMinute] = "REALSECONDSPERBREATH";
		dict[MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt] = "REALSECONDSPERBREATH_CH2";

		dict[MeasurementsType.SpO2] = "SPO2";
		dict[MeasurementsType.EMGRMS] =  "GP8EMGRMS";
		dict[MeasurementsType.EMGAbsoluteChannel2] =  "GP8EMG_CH2";
		dict[MeasurementsType.EMGRaw] = "GP8EMGRAW";
		dict[MeasurementsType.EMGRawChannel2] = "GP8EMGRAW_CH2";

		legendDotStyle = new GUIStyle();
		legendDotStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/white");
	}

	/// <summary>
	/// Returns null when the class is unknown or inactive, so callers treat it as an unsupported
	/// measurement.
	/// </summary>
	public static string GetFeedbackClassPrimaryMeasurementId(string feedback)
	{
		var feedbackClass = SVClient.instance.FindFeedbackClass(feedback);

		if (feedbackClass == null)
		{
			return null;
		}

		if (!SVClient.instance.IsFeedbackClassActive(feedbackClass.Name))
		{
			return null;
		}

		return feedbackClass.PrimaryMeasurementID;
	}

	/// <summary>
	/// Calling this may also resolve a feedback-class measurement and add it to the cache.
	/// </summary>
	public static bool SupportsMeasurement(MeasurementsType msrType)
	{
		return GetMeasurementId(msrType) != null;
	}

	/// <summary>
	/// Linear scan of the registry; the first class whose primary measurement ID equals the one for
	/// this type wins.
	/// </summary>
	public static string GetFeedbackClassByPrimaryMeasurement(MeasurementsType measurement, IFeedbackActivationManager feedbackActivationManager)
	{
		var measurementId = GetMeasurementId(measurement);
		for (int i = 0; i < feedbackActivationManager.FeedbackClassRegistry.FeedbackClassCount; i++)
		{
			var feedbackClass = feedbackActivationManager.FeedbackClassRegistry.GetFeedbackClassAt(i);
			if (feedbackClass.PrimaryMeasurementID == measurementId)
			{
				return feedbackClass.Name;
			}
		}
		return null;
	}

	/// <summary>
	/// For breaths-per-minute types Min and Max swap meaning, because TransformY plots 60 / value.
	/// A Max of 20 breaths/min becomes 3 s, below a Min of 10 breaths/min, which becomes 6 s.
	/// </summary>
	public static string FixTrendId(MeasurementsType msrType, string trendId)
	{
		if (msrType == MeasurementsType.RespirationRateBreathsPerMinute || msrType == MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt)
		{
			if (trendId == "Max")
			{
                return "Min";
			}
            else if (trendId == "Min")
			{
                return "Max";
			}
		}
        return trendId;
	}

	/// <summary>
	/// Turns a stored trend into a plotted value. Change and PercentChange may be recomputed from
	/// the First15 and Last15 trends; any other trend just goes through TransformY.
	/// </summary>
	public static float FixTrendValue(SVSession session, MeasurementsType msrType, string trendId, float trendValue, string measurementId = null)
	{
		if (string.IsNullOrEmpty(measurementId))
		{
			measurementId = GetMeasurementId(msrType);
		}

		if (trendId == "Change")
		{
			// Parsed as (missing or zero change && not percent-to-target-like) ||
			// breaths-per-minute. Example: First15 12 and Last15 10 breaths/min become 5 s and 6
			// s, so Change = 1.
			if ((float.IsNaN(trendValue) || trendValue == 0) && !IsPercentToTargetLikeMeasurement(msrType) ||
                (msrType == MeasurementsType.RespirationRateBreathsPerMinute || msrType == MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt))
			{
				var begin = TransformY(msrType, session.GetTrendValue(measurementId, "First15"));
				var end = TransformY(msrType, session.GetTrendValue(measurementId, "Last15"));
				if (!float.IsNaN(begin) && !float.IsNaN(end))
				{
					trendValue = end - begin;
				}
				else
				{
					trendValue = float.NaN;
				}
			}
		}
		else if (trendId == "PercentChange")
		{
			// Here a zero or NaN value is recomputed for every type. Example: 5 s to 6 s gives 6 /
			// 5 - 1 = 0.2. A zero endpoint gives 0 rather than dividing by zero.
			if (float.IsNaN(trendValue) || trendValue == 0 || msrType == MeasurementsType.RespirationRateBreathsPerMinute || msrType == MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt)
			{
				var begin = TransformY(msrType, session.GetTrendValue(measurementId, "First15"));
				var end = TransformY(msrType, session.GetTrendValue(measurementId, "Last15"));
				if (!float.IsNaN(begin) && !float.IsNaN(end))
				{
					if (end != 0 && begin != 0)
					{
						trendValue = end / begin - 1;
					}
					else
					{
						trendValue = 0;
					}
				}
				else
				{
					trendValue = float.NaN;
				}
			}
		}
		else
		{
			trendValue = TransformY(msrType, trendValue);
		}
		return trendValue;
	}

	/// <summary>
	/// Lines whose range is fixed and percent are plotted as their position within DataRange
	/// (0..1); all others use the per-type transform.
	/// </summary>
	public static float TransformY<T>(T line, float value) where T : ILine
	{
		return line.DataRangeFixed && line.DataPercented
			? line.DataRange.InverseLerp(value)
			: TransformY(line.MeasurementType, value);
	}

	private static float TransformY(MeasurementsType msrType, float value)
	{
		bool dummyReversedRange;
		return TransformY(msrType, value, out dummyReversedRange);
	}

	/// <summary>Takes a measurement value, and transforms it to an applicable value. E.g. turns respiration rate into seconds per breath</summary>
	public static float TransformY(MeasurementsType msrType, float value, out bool reversedRange)
	{
		// reversedRange is true for the breaths-per-minute types even when the result is NaN, so
		// callers can swap min and max consistently.
		reversedRange = false;

		if (float.IsNaN(value))
		{
			return value;
		}
		else if (msrType == MeasurementsType.RespirationRateBreathsPerMinute || msrType == MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt)
		{
			reversedRange = true;
			// Zero or negative rates become NaN, which plotting skips and range code ignores.
			// Example: 15 breaths/min gives 60 / 15 = 4 s.
			if (value <= 0)
			{
				return float.NaN;
			}
			// Y axis always goes 0 on bottom to 1 on top, we flip range above when converting to seconds per GUI
			var secondsPerBreath = 60 / value;
			return secondsPerBreath;
		}
		else
		{
			return value;
		}
	}

	public static string GetMeasurementId(MeasurementsType msrType)
	{
		// PercentToTarget is resolved from the current summary on every call and never cached,
		// because it returns before the cache lookup.
		if (msrType == MeasurementsType.PercentToTarget)
	    {
			return GetFeedbackClassPrimaryMeasurementId(SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary));
	    }

	    string output = null;
		if (dict.TryGetValue(msrType, out output))
		{
			return output;
		}

		if (msrType == MeasurementsType.ArousalActivation)
		{
			output = GetFeedbackClassPrimaryMeasurementId("ArousalExcitement");
		}
		else if (msrType == MeasurementsType.ArousalRelaxation)
		{
			output = GetFeedbackClassPrimaryMeasurementId("Arousal");
		}
		else if (msrType == MeasurementsType.Valence)
		{
			output = GetFeedbackClassPrimaryMeasurementId("Valence");
		}
		else if (msrType == MeasurementsType.EMG)
		{
			output = GetFeedbackClassPrimaryMeasurementId("EMG");
		}
		else if (msrType == MeasurementsType.Temp)
		{
			output = GetFeedbackClassPrimaryMeasurementId("Temp");
		}
		else if (msrType == MeasurementsType.EMGAuto)
		{
			output = GetFeedbackClassPrimaryMeasurementId("EMGAuto");
		}
		else if (msrType == MeasurementsType.EMGAutoTensing)
		{
			output = GetFeedbackClassPrimaryMeasurementId("EMGAutoTensing");
		}
		else if (msrType == MeasurementsType.TempAuto)
		{
			output = GetFeedbackClassPrimaryMeasurementId("TempAuto");
		}
		else if (msrType == MeasurementsType.EMGSum)
		{
			output = GetFeedbackClassPrimaryMeasurementId("EMGSum");
		}
		else if (msrType == MeasurementsType.EMGDiff)
		{
			output = GetFeedbackClassPrimaryMeasurementId("EMGDiff");
		}
		else if (msrType == MeasurementsType.Relaxation)
		{
			output = GetFeedbackClassPrimaryMeasurementId("Relaxation");
		}

		// Only found IDs are cached, so an inactive class is looked up again next time. Once
		// cached, an ID is returned without checking the class again.
		if (output != null)
		dict.Add(msrType, output);

		return output;
	}

	/// <summary>
	/// Reports empty for no session, no timestamps, an infinite Y range, or no user with data for
	/// this type.
	/// </summary>
	public static bool IsEmpty(SVSession session, SessionReview.Summary sessionSummary, MeasurementsType measurementType)
	{
		if (session == null || session.GetTimeStamps().Count == 0)
		{
			return true;
		}

		var yAxisRange = CalculateYAxisRange(session, measurementType, sessionSummary, true);
		if ((yAxisRange.Type != RangeType.Empty) && (float.IsInfinity(yAxisRange.Min) || float.IsInfinity(yAxisRange.Max)))
		{
			return true;
		}

		return CollectUserNumbers(session, measurementType) == 0;
	}

	public static bool IsEmpty(SVSession session, SessionReview.Summary sessionSummary, MeasurementsType[] measurementTypes)
	{
		if (session == null || session.GetTimeStamps().Count == 0 || measurementTypes == null || measurementTypes.Length == 0)
		{
			return true;
		}

		var yAxisRange = CalculateYAxisRange(session, measurementTypes, sessionSummary, true);
		if ((yAxisRange.Type != RangeType.Empty) && (float.IsInfinity(yAxisRange.Min) || float.IsInfinity(yAxisRange.Max)))
		{
			return true;
		}

		return CollectUserNumbers(session, measurementTypes) == 0;
	}

	/// <summary>
	/// With a user filter it also checks that at least one listed user has data for the type;
	/// otherwise it falls back to the unfiltered check.
	/// </summary>
	public static bool IsEmpty(SVSession session, SessionReview.Summary sessionSummary, MeasurementsType measurementType, params UserNumber[] users)
	{
		if (users == null || users.Length == 0)
		{
			return IsEmpty(session, sessionSummary, measurementType);
		}

		if (session == null || session.GetTimeStamps().Count == 0)
		{
			return true;
		}

		var yAxisRange = CalculateYAxisRange(session, measurementType, sessionSummary, true, users);
		if ((yAxisRange.Type != RangeType.Empty) && (float.IsInfinity(yAxisRange.Min) || float.IsInfinity(yAxisRange.Max)))
		{
			return true;
		}

		var foundUsers = new List<UserNumber>();
		CollectUserNumbers(session, measurementType, foundUsers);
		if (foundUsers.Count == 0)
		{
			return true;
		}

		for (int i = 0; i < users.Length; i++)
		{
			for (int j = 0; j < foundUsers.Count; j++)
			{
				if (users[i] == foundUsers[j])
				{
					return false;
				}
			}
		}
		return true;
	}

	public static bool IsEmpty(SVSession session, SessionReview.Summary sessionSummary, MeasurementsType[] measurementTypes, params UserNumber[] users)
	{
		if (users == null || users.Length == 0)
		{
			return IsEmpty(session, sessionSummary, measurementTypes);
		}

		if (session == null || session.GetTimeStamps().Count == 0 || measurementTypes == null || measurementTypes.Length == 0)
		{
			return true;
		}

		var yAxisRange = CalculateYAxisRange(session, measurementTypes, sessionSummary, true, users);
		if ((yAxisRange.Type != RangeType.Empty) && (float.IsInfinity(yAxisRange.Min) || float.IsInfinity(yAxisRange.Max)))
		{
			return true;
		}

		var foundUsers = new List<UserNumber>();
		CollectUserNumbers(session, measurementTypes, foundUsers);
		if (foundUsers.Count == 0)
		{
			return true;
		}

		for (int i = 0; i < users.Length; i++)
		{
			for (int j = 0; j < foundUsers.Count; j++)
			{
				if (users[i] == foundUsers[j])
				{
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Rebuilds all state from session, measurementTypes and wantedUsers: styles, one Line per user
	/// and type, markers and the horizontal scroll range. It needs fontProvider, set in Awake, and
	/// the scroll init reads the session's timestamps.
	/// </summary>
	public void init()
	{
		markTime = null;
		markRect = new Rect();

		// Start clean.
		lines.Clear();
		actualUsers = ReadOnlyArrayView<UserNumber>.Empty;

		// Build textures styles.
		textureStyle = new GUIStyle();
		textureStyle.normal.background = (Texture2D)BackgroundTexture;
		axisLabelStyleY = new TeldeTix.UnityEngine.GUIStyle();
		axisLabelStyleY.font = fontProvider.GetFont(
			showYAxisLabelsUnits && showAxisXLabels
			? 12
			: 14);
		axisLabelStyleY.wordWrap = false;
		axisLabelStyleY.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);
		axisLabelStyleY.clipping = TextClipping.Overflow;
		axisLabelStyleY.alignment = TextAnchor.MiddleCenter;

		axisLabelStyleX = new TeldeTix.UnityEngine.GUIStyle();
		axisLabelStyleX.font = fontProvider.GetFont(14);
		axisLabelStyleX.wordWrap = false;
		axisLabelStyleX.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1.0f);
		axisLabelStyleX.clipping = TextClipping.Overflow;
		axisLabelStyleX.alignment = TextAnchor.MiddleCenter;

		commentsTextStyle.font = fontProvider.GetFont(16);
		commentsTextStyle.normal.textColor = (FixedColorScheme ?? SVClient.instance.GraphColorScheme)  == GraphColorSchemes.SchemeType.HighContrast
		                                     ? Color.black
		                                     : Color.white;

		// Vertical comments are clipped to their rotated group and not wrapped; horizontal ones
		// wrap and may overflow.
		commentsTextStyle.clipping = currentMarkerPlacement == MarkerPlacement.Vertical
		                             ? TextClipping.Clip
		                             : TextClipping.Overflow;
		commentsTextStyle.alignment = TextAnchor.LowerCenter;
		commentsTextStyle.wordWrap = currentMarkerPlacement != MarkerPlacement.Vertical;

		// Lines are built only when the combined Y range is finite or empty. An infinite bound
		// leaves the graph without lines, so it reports Empty.
		if ((session != null) && (session.GetTimeStamps().Count > 0) && (measurementTypes != null))
		{
			var range = CalculateYAxisRange(session, measurementTypes, sessionSummary, !IsEditMode, wantedUsers);
			bool goodToLoad = (range.Type == RangeType.Empty) || (!float.IsInfinity(range.Min) && !float.IsInfinity(range.Max));
			if (goodToLoad)
			{
				verticalScroll.init(3);
				verticalScroll.AllowZoomIn = true;

				var line = new Line {
					Color = DefaultLineColor,
					WashedOutColor = WashOutColor(DefaultLineColor, 0.8f)
				};

				// Sorted, because the filtered path binary-searches it and because UserIndex is
				// the position in this sorted list.
				var userNumbers = new List<UserNumber>();
				CollectUserNumbers(session, measurementTypes, userNumbers);
				userNumbers.Sort();

				// We overalloc here and then resize later.
				var actualUsers = wantedUsers != null
					? new UserNumber[wantedUsers.Length]
					: userNumbers.ToArray();

				// Loop bound is the filter length when filtering, otherwise the count of users
				// found. Filtered users missing from the session are skipped, and j counts the
				// ones kept.
				int numActualUsers = wantedUsers != null
					? wantedUsers.Length
					: userNumbers.Count;

				int j = 0;
				for (int i = 0; i < numActualUsers; i++)
				{
					UserNumber actualUserNumber;
					UserIndex actualUserIndex;

					if (wantedUsers != null)
					{
						actualUserNumber = wantedUsers[i];
						int indexOfWantedUser = userNumbers.BinarySearch(actualUserNumber);
						if (indexOfWantedUser < 0)
						{
							continue;
						}
						// The index is taken from the full sorted list, so a filtered user keeps
						// the UserIndex it would have without a filter. Example: found [1, 2, 4],
						// wanted [2, 4] gives indices 1 and 2.
						actualUserIndex = User.Index(indexOfWantedUser);
						actualUsers[j] = actualUserNumber;
					}
					else
					{
						actualUserNumber = userNumbers[i];
						actualUserIndex = User.Index(i);
					}
					j++;

					for (int m = 0; m < measurementTypes.Length; m++)
					{
						// Adds the user suffix to the base ID; an empty result means the type has
						// no ID and is skipped for this user.
						var measurementId = GetMeasurementId(measurementTypes[m], actualUserNumber);
						if (string.IsNullOrEmpty(measurementId))
						{
							continue;
						}

						// Establish line.
						session.TryGetMeasurement(measurementId, out line.SessionMeasurement);

						// The same Line value is reused for every iteration; each field that
						// differs is reassigned before Add copies the struct into the list.
						line.MeasurementType = measurementTypes[m];
						line.UserIndex = actualUserIndex;
						line.UserNumber = actualUserNumber;

						bool fixedRange;
						// Per-line range used by TransformY<T> to map fixed percent data to 0..1;
						// see CalculateYAxisRange for when the range counts as fixed.
						line.DataRange = CalculateYAxisRange(
							session,
							measurementTypes[m],
							actualUserNumber,
							sessionSummary,
							!IsEditMode,
							out fixedRange);
						line.DataRangeFixed = fixedRange;

						bool isDataPercented;
						string units;
						GetYAxisCharacteristics(session, measurementTypes[m], actualUserNumber, out isDataPercented, out units);
						line.DataPercented = isDataPercented;

						// Add to list.
						lines.Add(line);
					}
				}

				// Establish range of users in use.
				if (j > 0)
				{
					Array.Resize(ref actualUsers, j);
					this.actualUsers = new ReadOnlyArrayView<UserNumber>(actualUsers);
				}
			}

			// Loaded whenever the session has timestamps and types, even if no lines were built,
			// so markers can still be shown.
			SetSessionMarkers(session.GetMarkers().ToList());
		}

		GetVisibleInterval();

	    float xAxisMin, xAxisMax;
	    GetXAxisRange(out xAxisMin, out xAxisMax);
		horizontalScroll.init(xAxisMin, xAxisMax, minSecondsPerScreen);
	}

	public Events OneShotEvents
	{
		get { return oneShotEvents; }
	}

	/// <summary>
	/// Runs a full layout minus anything LayoutAxes already did. Returns false, leaving the flags
	/// set, when the GUI styles are not available yet.
	/// </summary>
	public bool layout(int paddingLeft = 0)
	{
		layoutFlags = LayoutFlags.All & ~ignoredLayoutFlags;
		ignoredLayoutFlags = LayoutFlags.None;
		this.paddingLeft = paddingLeft;
		return DoLayout();
	}

	/// <summary>
	/// Lays out the axes now and marks them as done, so the next layout() skips them; other pending
	/// flags are processed as well.
	/// </summary>
	public bool LayoutAxes()
	{
		layoutFlags |= LayoutFlags.Axes;
		ignoredLayoutFlags |= LayoutFlags.Axes;
		paddingLeft = 0;
		return DoLayout();
	}

	/// <summary>
	/// Sets the frame and drops pending work; the caller then requests the parts it needs through
	/// layout() or LayoutAxes().
	/// </summary>
	public void BeginLayout(Rect frame)
	{
		Frame = frame;
		layoutFlags = LayoutFlags.None;
	}

	public void EndLayout()
	{
	}

	/// <summary>
	/// Lays out pending axes first. Example: graph height 300 with 6 Y labels gives 300 / 5 * 0.7 =
	/// 42 pixels.
	/// </summary>
	public int XAxisLabelPixelIncrement
	{
		get
		{
			if ((layoutFlags & LayoutFlags.Axes) != 0)
			{
				DoLayout();
			}

			if (numLabelsAxisY <= 1)
			{
				return Mathf.FloorToInt(graphRect.height);
			}
			return Mathf.FloorToInt(graphRect.height / (numLabelsAxisY - 1) * gridXProportionCoef);
		}
	}

	public Rect GraphRect
	{
		get
		{
			if ((layoutFlags & LayoutFlags.Axes) != 0)
			{
				DoLayout();
			}
			return graphRect;
		}
	}

	/// <summary>
	/// Processes the layoutFlags dirty bits in a fixed order. Axes and Other resize graphRect and
	/// redraw the textures, then marker comments, artifacts and the legend are placed. Ends by
	/// clearing the flags and firing the one-shot Layout event.
	/// </summary>
	private bool DoLayout()
	{
		// Styles are copied from GUIStyleStore on first use. While either is missing the method
		// returns false without clearing any flags, so a later call retries.
		if (buttonStyle == null)
		{
			var style = GUIStyleStore.Button;
			if (style != null)
			{
				buttonStyle = new GUIStyle(style);
			}
		}
		if (horizontalScrollbarStyle == null)
		{
			var style = GUIStyleStore.HorizontalScrollbar;
			if (style != null)
			{
				horizontalScrollbarStyle = new GUIStyle(style);
			}
		}
		if (buttonStyle == null || horizontalScrollbarStyle == null)
		{
			return false;
		}

		if ((layoutFlags & (LayoutFlags.Axes | LayoutFlags.Other)) != 0)
		{
			// Axes recomputes graphRect from the frame. Other rebuilds the scroll state, labels,
			// textures, legend and mark for the current rect.
			bool skipOther = (layoutFlags & LayoutFlags.Other) == 0;
			bool skipAxes = (layoutFlags & LayoutFlags.Axes) == 0;

			// An external axis owns the X scroll, so this scrollbar's size and position are copied
			// from it first.
			if (!skipOther && externalXAxis != null)
			{
				float xAxisMin, xAxisMax;
				GetXAxisRange(out xAxisMin, out xAxisMax);
				horizontalScroll.SetScrollState(xAxisMin, xAxisMax, externalXAxis);
			}

			var plusSize = buttonStyle.CalcSize(plusButtonContent);
			var minusSize = buttonStyle.CalcSize(minusButtonContent);
			float buttonWidth = Mathf.Max(plusSize.x, minusSize.x);
			float buttonHeight = Mathf.Max(plusSize.y, minusSize.y);

			// Zoom levels need the current Y bounds, so they are converted here rather than in the
			// ZoomSetup setter.
			if (!skipOther && yAxisZoomLevelsChanged)
			{
				yAxisZoomLevelsChanged = false;
				SetYAxisZoomLevels();
			}

			if (!skipOther)
			{
				// Clears the scrollbars' IsNeedLayout so render does not immediately request
				// another layout.
				horizontalScroll.layout();
				verticalScroll.layout();
			}

			barWidth = (int)horizontalScrollbarStyle.fixedHeight;
			if (!skipAxes)
			{
				// The bar space is reserved when any scroll or zoom control of that axis is shown.
				graphRect = mainRect;
				if ((shownControls & Controls.YAxisAll) != 0)
				{
					graphRect.width -= barWidth;
				}
				if ((shownControls & Controls.XAxisAll) != 0)
				{
					graphRect.height -= barWidth;
				}
			}

			// Applied after the graph rect is taken, so the padding moves the graph right of any
			// content to its left.
			graphRect.width -= paddingLeft;
			graphRect.x += paddingLeft;

			if (!skipOther)
			{
				// Rebuilds measurementData and sessionMarkers for the current scroll position
				// before anything is drawn from them.
				GetVisibleInterval();
			}

			if (!skipAxes)
			{
				float graphOffset = 0;
				// Y labels are measured first and their width removed from graphRect, because the
				// X grid spacing computed next depends on the final width.
				GenerateAxisYLabel(ref graphOffset);
				graphRect.width -= graphOffset;
				graphRect.x += graphOffset;

				GenerateAxisXLabel(ref graphOffset);
				graphRect.height -= graphOffset;

				// Snapped to whole pixels so the integer texture sizes match the rect they are
				// stretched into.
				graphRect.x = Mathf.Floor(graphRect.x);
				graphRect.y = Mathf.Floor(graphRect.y);
				graphRect.width = Mathf.Floor(graphRect.width);
				graphRect.height = Mathf.Floor(graphRect.height);
			}
			else
			{
				float graphOffset = 0;
				// Axes kept from LayoutAxes are not resized, but the X grid and labels must still
				// follow the current scroll.
				GenerateAxisXLabel(ref graphOffset);
			}

			if (!skipOther)
			{
				PlaceAxisXLabel();
				PlaceAxisYLabel();
			}

			if (!skipOther)
			{
				// With scrolling hidden, the rect starts two buttons from the right edge so only
				// the zoom buttons take space. A zero height hides the bar, because
				// Scrollbar.render skips zero-sized rects.
				float xButtonSize = (shownControls & Controls.XAxisZoom) != 0 ? Mathf.Max(barWidth, buttonWidth) : 0;
				horizontalScroll.SetPosition(
					new Rect(
						(shownControls & Controls.XAxisScroll) != 0 ? graphRect.x : graphRect.xMax - 2 * xButtonSize,
						graphRect.y + graphRect.height + 1,
						graphRect.width,
						(shownControls & Controls.XAxisAll) != 0 ? barWidth : 0),
					xButtonSize);

				float yButtonSize = (shownControls & Controls.YAxisZoom) != 0 ? Mathf.Max(barWidth, buttonHeight) : 0;
				verticalScroll.SetPosition(
					new Rect(
						graphRect.x + graphRect.width + 1,
						(shownControls & Controls.YAxisScroll) != 0 ? graphRect.y : graphRect.yMax - 2 * yButtonSize,
						(shownControls & Controls.YAxisAll) != 0 ? barWidth : 0,
						graphRect.height),
					yButtonSize);

				// Placed before drawing, because DrawPoint washes out plot pixels that fall under
				// the legend.
				LayoutLegend(LegendDirection.BottomTop);
				layoutFlags &= ~LayoutFlags.Legend;

				// Order matters: size and clear the textures, draw into them, then upload with
				// Apply.
				GenerateGridTexture();
				GeneratePlotTexture();
				DrawGridLines(gridTexture);
				DrawGraph(plotTexture);
				gridTexture.Apply(false);
				plotTexture.Apply(false);

				// Both depend on the final graphRect, so they come last.
				LayoutMark();
				GenerateMarkerLine();
			}
		}
		else if (externalXAxis == null)
		{
			// No axis work was pending; only refresh whether zoom-in is allowed from the current
			// grid step.
			horizontalScroll.AllowZoomIn = xAxisGridData.increment > 1;
		}

		if ((layoutFlags & LayoutFlags.Markers) == LayoutFlags.Markers)
		{
			if ((shownMarkerTypes != MarkerType.None) && (markers != null))
			{
				// If Axes or Other ran, GetVisibleInterval has already rebuilt sessionMarkers;
				// otherwise they are rebuilt here. The whole session is used when fully zoomed
				// out.
				if ((layoutFlags & (LayoutFlags.Axes | LayoutFlags.Other)) == 0)
				{
					if (horizontalScroll.Size == 100)
					{
						sessionMarkers = new SessionMarkers(session, markers, isEditMode);
					}
					else
					{
						sessionMarkers = new SessionMarkers(session, markers, GetXAxisVisibleRange(), isEditMode);
					}
				}

				// The three parallel comment lists are recreated so no stale comment group
				// survives a re-layout.
				laidOutComments = new List<LaidOutComment>();
				commentsStrings = new List<string>();
				combinedStringsIndexes = new List<IList<int>>();
				LayoutComments();
				LayoutRemoveMarkerButtons();
				LayoutMarkerLines();
			}
			layoutFlags &= ~LayoutFlags.Markers;
		}

		// Reached only when MarkerBaselines was set alone, because a full Markers pass clears both
		// bits above.
		if (((layoutFlags & LayoutFlags.MarkerBaselines) == LayoutFlags.MarkerBaselines) && (shownMarkerTypes != MarkerType.None) && (markers != null))
		{
			LayoutMarkerLines();
		}

		if ((layoutFlags & LayoutFlags.Artifacts) == LayoutFlags.Artifacts)
		{
			LayoutArtifacts();
		}

		// A legend-only change still redraws the plot texture, because the washed-out pixels under
		// the legend move with it.
		if ((layoutFlags & LayoutFlags.Legend) == LayoutFlags.Legend)
		{
			LayoutLegend(LegendDirection.BottomTop);
			GeneratePlotTexture();
			DrawGraph(plotTexture);
			plotTexture.Apply(false);
		}

		// Cleared even when only part of the work ran; the Layout event fires after every
		// completed pass.
		layoutFlags = LayoutFlags.None;
		oneShotEvents.FireLayoutEvent(this);
		return true;
	}

	/// <summary>
	/// Creates the artifact style once, which needs GUI.skin. In edit mode it then builds one rect
	/// and one remove button per artifact, in graph-local coordinates.
	/// </summary>
	private void LayoutArtifacts()
	{
		if (artifactSectionStyle == null)
		{
			artifactSectionStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.box);
			artifactSectionStyle.normal.background = TeldeTix.Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
			artifactSectionStyle.active.background = artifactSectionStyle.normal.background;
			artifactSectionStyle.hover.background = artifactSectionStyle.normal.background;
			artifactSectionStyle.focused.background = artifactSectionStyle.normal.background;
			artifactSectionStyle.onActive.background = artifactSectionStyle.normal.background;
			artifactSectionStyle.onFocused.background = artifactSectionStyle.normal.background;
			artifactSectionStyle.onHover.background = artifactSectionStyle.normal.background;
			artifactSectionStyle.onNormal.background = artifactSectionStyle.normal.background;
		}

		if (!isEditMode || (artifacts == null))
		{
			return;
		}

		artifactRects = new List<Rect>();
		removeArtifactButtons = new List<RollButton>();

		var visibleRange = GetXAxisVisibleRange();
		float visibleDuration = visibleRange.Max - visibleRange.Min;
		var buttonSize = new Vector2(10, 10);
		var buttonMargin = new Vector2(5, 5);

		foreach (var artifact in artifacts)
		{
			// Example: width 800, visible 0..400 s, artifact 100..150 s gives x = 200 and width =
			// 100. Sections outside the view get off-graph x values and are clipped by the GUI
			// group.
			var rect = new Rect
			{
				x = graphRect.width * (artifact.StartTime - visibleRange.Min) / visibleDuration,
				width = graphRect.width * artifact.Duration / visibleDuration,
				height = graphRect.height
			};
			artifactRects.Add(rect);

			var button = new RollButton(RollButton.Type.Default, "");
			button.SetImages("gui/MainMenu/symbol-x", "gui/MainMenu/symbol-x", false);
			// The button sits just right of the section but is kept inside the graph's right edge.
			// In the example above it goes at x = 305.
			float buttonX = Mathf.Min(rect.xMax + buttonMargin.x, graphRect.width - buttonSize.x - buttonMargin.x);
			button.rect = new Rect
			{
				x = buttonX,
				y = rect.y + buttonMargin.y,
				width = buttonSize.x,
				height = buttonSize.y
			};
			button.Build();
			removeArtifactButtons.Add(button);
		}
	}

	/// <summary>
	/// Places the mark only when it is set, there are lines and it lies in the visible range.
	/// Example: graph x 50, width 500, visible 0..100 s, mark 25 s gives x = floor(50 + 0.25 * 500)
	/// = 175.
	/// </summary>
	private void LayoutMark()
	{
		markRect = new Rect();
		if (!markTime.HasValue)
		{
			return;
		}
		if (Empty)
		{
			return;
		}

		var visibleRange = GetXAxisVisibleRange();
		if (!visibleRange.Contains(markTime.Value))
		{
			return;
		}

		float position = (markTime.Value - visibleRange.Min) / (visibleRange.Max - visibleRange.Min);
		markRect = graphRect;
		markRect.width = MarkTexture.width;
		markRect.x = Mathf.Floor(graphRect.x + position * graphRect.width);
		if (markRect.x < graphRect.x)
		{
			markRect.x += 1;
		}
		// Near the right edge the mark is pulled left so its full width stays inside the graph.
		if (markRect.x + markRect.width >= graphRect.x + graphRect.width)
		{
			markRect.x = Mathf.Floor(graphRect.x + graphRect.width - markRect.width);
		}
	}

	/// <summary>
	/// Reuses the grid texture when possible and resizes it to graphRect. A fresh Color array is
	/// all zeros, which is fully transparent. Clearing is skipped when there are no pixels or the
	/// count is at or above the cap.
	/// </summary>
	private void GenerateGridTexture()
	{
		if (gridTexture != null)
		{
			gridTexture.Reinitialize((int)graphRect.width, (int)graphRect.height, TextureFormat.ARGB32, false);
		}
		else
		{
			gridTexture = new Texture2D((int)graphRect.width, (int)graphRect.height, TextureFormat.ARGB32, false);
		}

		int pixelCount = gridTexture.GetPixels().Length;
		if (pixelCount > 0 && pixelCount < 16777216)
		{
			// All transparent.
			gridTexture.SetPixels(new Color[pixelCount], 0);
		}
	}

	/// <summary>
	/// Same as the grid texture, but at AAsize times the graph size. For example, AAsize 2 with a
	/// 400x200 graph gives an 800x400 texture.
	/// </summary>
	private void GeneratePlotTexture()
	{
		if (AAsize < 1 || AAsize > 3)
		{
			AAsize = 1;
		}
		if (pointSize < 1 || pointSize > 10)
		{
			pointSize = 2;
		}

		if (plotTexture != null)
		{
			plotTexture.Reinitialize((int)(AAsize * graphRect.width), (int)(AAsize * graphRect.height), TextureFormat.ARGB32, false);
		}
		else
		{
			plotTexture = new Texture2D((int)(AAsize * graphRect.width), (int)(AAsize * graphRect.height), TextureFormat.ARGB32, false);
		}

		int pixelCount = plotTexture.GetPixels().Length;
		if (pixelCount > 0 && pixelCount < 16777216)
		{
			// All transparent.
			plotTexture.SetPixels(new Color[pixelCount], 0);
		}
	}

	/// <summary>
	/// Works out the Y grid and labels and returns their total width in graphOffset. Labels step
	/// down from maxValue by the increment, and only values inside the vertical scroll window are
	/// kept.
	/// </summary>
	private void GenerateAxisYLabel(ref float graphOffset)
	{
		if (!showAxisYLabels)
		{
			return;
		}

		float maxLabelWidth = 0;
		numLabelsAxisY = 0;
		// Default count when no lines or labels exist; the placeholder grid uses it.
		numGridLinesY = 3;

		if (lines.Count > 0)
		{
			bool isDataPercented;
			string suffix;
			GetYBounds(verticalScroll.Size, out isDataPercented, out suffix);

			float labelHeight = axisLabelStyleY.CalcSize(new GUIContent("Aypqj")).y;
			// Estimates the visible label count from the zoom. Entries not filled by the loop stay
			// null with zero-sized rects.
			numLabelsAxisY = Mathf.CeilToInt(yAxisGridData.numLabels * verticalScroll.Size / 100);
			labelAxisYRect = new Rect[numLabelsAxisY];
			labelsAxisY = new string[numLabelsAxisY];

			if (numLabelsAxisY > 0)
			{
				numGridLinesY = 0;
				var visibleRange = verticalScroll.getVisibleRange(minValue, maxValue);
				int labelIndex = 0;
				for (int i = 0; i < yAxisGridData.numLabels; i++)
				{
					float value = maxValue - yAxisGridData.increment * i;
					if (!visibleRange.Contains(value))
					{
						continue;
					}

					if (isDataPercented)
					{
						// Percent axes show the position within the range, not the raw value.
						// Example: range 0..0.5 and value 0.25 gives 50.
						labelsAxisY[labelIndex] = Mathf.RoundToInt((value - minValue) / (maxValue - minValue) * 100).ToString();
						if (showYAxisLabelsUnits)
						{
							labelsAxisY[labelIndex] += "%";
						}
					}
					else if (showYAxisLabelsUnits && !string.IsNullOrEmpty(suffix))
					{
						// Suffixes that start with a comma, as the SCL units do, are appended
						// without a space.
						labelsAxisY[labelIndex] = suffix[0] != ','
							? value + " " + suffix
							: value + suffix;
					}
					else
					{
						labelsAxisY[labelIndex] = value.ToString();
					}

					float labelWidth = axisLabelStyleY.CalcSize(new GUIContent(labelsAxisY[labelIndex])).x;
					labelAxisYRect[labelIndex].width = labelWidth;
					labelAxisYRect[labelIndex].height = labelHeight;
					if (labelWidth > maxLabelWidth)
					{
						maxLabelWidth = labelWidth;
					}
					labelIndex++;

					// Only interior values count towards numGridLinesY; values on the visible
					// edges do not.
					if (value != visibleRange.Min && value != visibleRange.Max)
					{
						numGridLinesY++;
					}
				}
			}
		}

		// Widest label plus padding on both sides.
		graphOffset = maxLabelWidth + axisLabelMargin.y * 2;
	}

	/// <summary>
	/// Builds the X labels and gives their height in graphOffset, calling GetXBounds once the
	/// height is known. One mode shows a single session date and duration label; the other shows a
	/// time label per grid line.
	/// </summary>
	private void GenerateAxisXLabel(ref float graphOffset)
	{
		graphOffset = 0;
		if (!showAxisXLabels)
		{
			GetXBounds(0);
			return;
		}

		if (typeAxisX == AxisXLabelType.AutoSessionDateAndDuration)
		{
			labelAxisXRect = new Rect[1];
			labelsAxisX = new string[1];
			numLabelsAxisX = 1;

			if (session != null)
			{
				string label = "";
				// Friendly names of active feedback classes behind the plotted types, joined with
				// " and ".
				if (measurementTypes != null)
				{
					for (int i = 0; i < measurementTypes.Length; i++)
					{
						string feedback = GetFeedbackClassByPrimaryMeasurement(measurementTypes[i], SVClient.instance);
						if (!string.IsNullOrEmpty(feedback) && SVClient.instance.IsFeedbackClassActive(feedback))
						{
							var feedbackClass = SVClient.instance.FindFeedbackClass(feedback);
							if (feedbackClass != null)
							{
								if (label.Length != 0)
								{
									label += " and ";
								}
								label += feedbackClass.UserFriendlyName;
							}
						}
					}
				}

				DateTime date = Convert.ToDateTime(session.GetDate());
				label = string.IsNullOrEmpty(label)
					? "Session on "
					: label + " session on ";
				label += date.ToShortDateString();
				label += " at ";
				label += date.ToShortTimeString();

				string duration = session.GetDuration();
				if (duration != string.Empty)
				{
					label += "       ";
					// The duration string is parsed as seconds. Example: 3725 gives 1 hour 2
					// minutes. Seconds are shown only when the session is under a minute.
					int seconds = (int)Mathf.Round(Convert.ToSingle(duration));
					int minutes = (seconds - seconds % 60) / 60;
					seconds %= 60;
					int hours = (minutes - minutes % 60) / 60;
					minutes %= 60;

					if (minutes == 0 && hours == 0)
					{
						label += seconds + (seconds == 1 ? " second" : " seconds");
					}
					else
					{
						if (hours >= 1)
						{
							label += hours + (hours == 1 ? " hour" : " hours");
						}
						label += " " + minutes + (minutes == 1 ? " minute" : " minutes");
					}
				}

				labelsAxisX[0] = label;
			}

			axisLabelStyleX.font = fontProvider.GetFont(14);
			if (string.IsNullOrEmpty(labelsAxisX[0]))
			{
				labelAxisXRect[0].height = axisLabelStyleX.CalcSize(new GUIContent("Abqjig")).y;
			}
			else
			{
				int heightDelta;
				// Measured with wrapping at the graph width, so a long label can take several
				// lines of height.
				labelAxisXRect[0].height = Calc.CalcSize(axisLabelStyleX, labelsAxisX[0], new Vector2(graphRect.width, 0), 14, out heightDelta).y;
			}
			labelAxisXRect[0].width = graphRect.width;

			graphOffset = labelAxisXRect[0].height + axisLabelMargin.x * 2;
			GetXBounds(graphOffset);
			return;
		}

		if (typeAxisX == AxisXLabelType.AutoTimeStamps)
		{
			axisLabelStyleX.font = fontProvider.GetFont(12);
			float labelHeight = axisLabelStyleX.CalcSize(new GUIContent("Abqjig")).y;
			graphOffset = labelHeight + axisLabelMargin.x * 2;
			GetXBounds(graphOffset);

			if (session != null)
			{
				float timeStamp = xAxisGridData.min;
				// With no lines there are no time labels, even though the grid was computed.
				numLabelsAxisX = Empty ? 0 : xAxisGridData.numLabels;
				labelAxisXRect = new Rect[numLabelsAxisX];
				labelsAxisX = new string[numLabelsAxisX];
				for (int i = 0; i < numLabelsAxisX; i++)
				{
					labelsAxisX[i] = GetTimeStringFromTimeStamp(timeStamp);
					timeStamp += xAxisGridData.increment;
					labelAxisXRect[i].height = labelHeight;
				}
			}
		}
	}

	/// <summary>
	/// Chooses the X grid step and its pixel spacing for the current zoom and scroll, aiming near
	/// the Y label spacing scaled by gridXProportionCoef. Then trims the grid to the visible range
	/// and finds the first line's offset.
	/// </summary>
	private void GetXBounds(float graphOffset)
	{
		if (showAxisXLabels && typeAxisX != AxisXLabelType.AutoSessionDateAndDuration)
		{
			axisLabelStyleX.font = fontProvider.GetFont(14);
			graphOffset = axisLabelStyleX.CalcSize(new GUIContent("Abqjig")).y + axisLabelMargin.x * 2;
		}

		// With an external axis, the grid comes from that axis and the rest of this method is
		// skipped.
		if (externalXAxis != null)
		{
			ApplyExternalXAxisChanges();
			return;
		}

		// Pixel width the whole session would take at the current zoom. Example: graph 600 px at
		// Size 25 gives 2400 px.
		float windowPixels = graphRect.width * 100 / horizontalScroll.Size;
		float xAxisMin, xAxisMax;
		GetXAxisRange(out xAxisMin, out xAxisMax);
		float totalRange = xAxisMax - xAxisMin;

		gridSizeX = (int)graphRect.height;
		if (numLabelsAxisY > 1)
		{
			gridSizeX = (int)((graphRect.height - graphOffset) / (numLabelsAxisY - 1) * gridXProportionCoef);
		}

		// Example: 2400 px with a 48 px target spacing gives round(50) + 1 = 51 grid lines.
		int numLabels = (int)Mathf.Round(windowPixels / gridSizeX) + 1;

		// The grid step must leave room for the widest time label.
		float minIncrement = -1;
		if (!Empty)
		{
			// The last visible time gives the longest label, for example "1:00:00" against
			// "59:59". minIncrement is that label's width, plus margin, converted to seconds.
			float lastVisibleTime = horizontalScroll.getVisibleRange(xAxisMin, xAxisMax).Max;
			if (lastVisibleTime > xAxisMax)
			{
				lastVisibleTime = xAxisMax;
			}
			minIncrement = (axisLabelStyleX.CalcSize(new GUIContent(GetTimeStringFromTimeStamp(lastVisibleTime))).x + axisLabelMargin.x) * totalRange / windowPixels;
		}

		xAxisGridData = Calc.GetGraphAxisParams(xAxisMin, xAxisMax, numLabels, 0, false);
		// A grid step below one second is retried with a one-second minimum; a step too narrow for
		// its labels is retried with minIncrement.
		if (xAxisGridData.increment < 1)
		{
			xAxisGridData = Calc.GetGraphAxisParams(xAxisMin, xAxisMax, numLabels, 1, false);
		}
		else if (xAxisGridData.increment < minIncrement)
		{
			xAxisGridData = Calc.GetGraphAxisParams(xAxisMin, xAxisMax, numLabels, minIncrement, false);
		}

		horizontalScroll.AllowZoomIn = xAxisGridData.increment > 1;
		// If even the retry gives a sub-second step, zoom resets to the full range.
		if (xAxisGridData.increment < 1)
		{
			horizontalScroll.resetZoom();
		}

		gridSizeX = Mathf.RoundToInt(windowPixels / totalRange * xAxisGridData.increment);

		var visibleRange = horizontalScroll.getVisibleRange(xAxisMin, xAxisMax);
		// Drops grid lines outside the visible range from both ends. Example: grid min 0, step 30,
		// visible from 45 moves min to 60 and removes two lines.
		while (xAxisGridData.min < visibleRange.Min)
		{
			xAxisGridData.min += xAxisGridData.increment;
			xAxisGridData.numLabels -= 1;
		}
		while (xAxisGridData.max > visibleRange.Max)
		{
			xAxisGridData.max -= xAxisGridData.increment;
			xAxisGridData.numLabels -= 1;
		}

		gridStartX = Mathf.RoundToInt((xAxisGridData.min - visibleRange.Min) / (visibleRange.Max - visibleRange.Min) * graphRect.width);
	}

	/// <summary>
	/// Decides whether every plotted type is percent and what units suffix they share: an empty
	/// string when the units differ, null when there are no lines. Then computes the Y grid.
	/// </summary>
	private void GetYBounds(float verticalScrollSize, out bool isDataPercented, out string suffix)
	{
		if (lines.Count == 0 || measurementTypes == null || measurementTypes.Length == 0)
		{
			isDataPercented = false;
			suffix = null;
			return;
		}

		isDataPercented = true;
		suffix = null;
		for (int m = 0; m < measurementTypes.Length; m++)
		{
			var measurementType = measurementTypes[m];
			bool percented = measurementType == MeasurementsType.Pacer
				|| measurementType == MeasurementsType.Respiration
				|| measurementType == MeasurementsType.RespirationSecondaryBelt;

			// For types not on the fixed percent list, and not raw-value types, a type counts as
			// percent only if each of its lines' measurements says so; the first that does not
			// decides.
			if (!percented
				&& measurementType != MeasurementsType.RawSmoothness
				&& measurementType != MeasurementsType.EMGAbsolute
				&& measurementType != MeasurementsType.EMGAbsoluteChannel2
				&& measurementType != MeasurementsType.EMGRaw
				&& measurementType != MeasurementsType.EMGRawChannel2
				&& measurementType != MeasurementsType.EMGRMS)
			{
				for (int i = 0; i < lines.Count; i++)
				{
					if (lines[i].MeasurementType == measurementType)
					{
						percented = lines[i].SessionMeasurement.IsPercent;
						if (!percented)
						{
							break;
						}
					}
				}
			}

			string units = GetMeasurementUnits(measurementType, session);
			if (!percented)
			{
				// A "%" unit also marks the type as percent.
				percented = units == "%";
			}
			if (!percented)
			{
				isDataPercented = false;
			}

			if (suffix == null)
			{
				suffix = units ?? "";
			}
			else if (suffix != (units ?? ""))
			{
				suffix = "";
			}
		}

		GetYBounds(isDataPercented, verticalScrollSize);
	}

	/// <summary>
	/// User 1 uses the base ID; any other user gets "_D" and the number appended, so user 3 gets
	/// the suffix _D3. An invalid user gives null.
	/// </summary>
	public static string GetMeasurementId(MeasurementsType measurementType, UserNumber userNumber)
	{
		if (userNumber == UserNumber.Invalid)
		{
			return null;
		}

		string measurementId = GetMeasurementId(measurementType);
		if (string.IsNullOrEmpty(measurementId))
		{
			return measurementId;
		}

		// The first user has no suffix.
		if (userNumber.Value != 1)
		{
			measurementId = measurementId + "_D" + userNumber;
		}
		return measurementId;
	}

	/// <summary>
	/// Scans the session's measurements with data for IDs that are the base ID plus an optional
	/// "_D&lt;number&gt;" suffix; IDs that only share the prefix are skipped. Each match is counted
	/// and its user added, so repeated IDs are added again.
	/// </summary>
	public static int CollectUserNumbers(SVSession session, MeasurementsType measurementType, ICollection<UserNumber> userNumbers = null)
	{
		if (session == null)
		{
			return 0;
		}

		string measurementId = GetMeasurementId(measurementType);
		if (string.IsNullOrEmpty(measurementId))
		{
			return 0;
		}

		var measurements = session.GetMeasurements();
		int count = 0;
		for (int i = 0; i < measurements.Count; i++)
		{
			var measurement = measurements[i];
			if (measurement.RawData == null || !measurement.ID.StartsWith(measurementId))
			{
				continue;
			}

			if (measurement.ID.Length == measurementId.Length)
			{
				count++;
				if (userNumbers != null)
				{
					userNumbers.Add(User.Number(1));
				}
			}
			else
			{
				string suffix = measurement.ID.Substring(measurementId.Length);
				int number;
				// A suffix that parses to zero or less gives UserNumber.Invalid, with the error
				// logged by its constructor.
				if (suffix.StartsWith("_D") && suffix.Length != "_D".Length && int.TryParse(suffix.Substring("_D".Length), out number))
				{
					count++;
					if (userNumbers != null)
					{
						userNumbers.Add(User.Number(number));
					}
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Same scan across several types. With more than one type, users are counted once through a
	/// set and added at the end in set order, so callers sort the result when order matters.
	/// </summary>
	public static int CollectUserNumbers(SVSession session, MeasurementsType[] measurementTypes, ICollection<UserNumber> userNumbers = null)
	{
		if (session == null || measurementTypes == null || measurementTypes.Length == 0)
		{
			return 0;
		}

		var measurements = session.GetMeasurements();
		int count = 0;

		// With several measurement types, each user is counted once.
		var uniqueUsers = measurementTypes.Length > 1 ? new HashSet<UserNumber>() : null;
		for (int m = 0; m < measurementTypes.Length; m++)
		{
			string measurementId = GetMeasurementId(measurementTypes[m]);
			if (string.IsNullOrEmpty(measurementId))
			{
				continue;
			}

			for (int i = 0; i < measurements.Count; i++)
			{
				var measurement = measurements[i];
				if (measurement.RawData == null || !measurement.ID.StartsWith(measurementId))
				{
					continue;
				}

				UserNumber userNumber;
				if (measurement.ID.Length == measurementId.Length)
				{
					userNumber = User.Number(1);
				}
				else
				{
					string suffix = measurement.ID.Substring(measurementId.Length);
					int number;
					if (!suffix.StartsWith("_D") || suffix.Length == "_D".Length || !int.TryParse(suffix.Substring("_D".Length), out number))
					{
						continue;
					}
					userNumber = User.Number(number);
				}

				if (uniqueUsers == null || uniqueUsers.Add(userNumber))
				{
					count++;
				}
				if (uniqueUsers == null && userNumbers != null)
				{
					userNumbers.Add(userNumber);
				}
			}
		}

		if (uniqueUsers == null)
		{
			return count;
		}

		if (userNumbers != null)
		{
			foreach (var userNumber in uniqueUsers)
			{
				userNumbers.Add(userNumber);
			}
		}
		return count;
	}

	/// <summary>
	/// Maps a UserIndex to the user number at that position in the sorted list of users found.
	/// Example: users {4, 1, 2} and index 1 give user 2.
	/// </summary>
	public static UserNumber GetUserNumber(SVSession session, MeasurementsType measurementType, UserIndex userIndex)
	{
		if (session == null)
		{
			return UserNumber.Invalid;
		}
		if (userIndex == UserIndex.Invalid)
		{
			return UserNumber.Invalid;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementType, userNumbers);
		if (userIndex.Value >= userNumbers.Count)
		{
			return UserNumber.Invalid;
		}

		userNumbers.Sort();
		return userNumbers[userIndex.Value];
	}

	public static UserNumber GetUserNumber(SVSession session, MeasurementsType[] measurementTypes, UserIndex userIndex)
	{
		if (session == null)
		{
			return UserNumber.Invalid;
		}
		if (userIndex == UserIndex.Invalid)
		{
			return UserNumber.Invalid;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementTypes, userNumbers);
		if (userIndex.Value >= userNumbers.Count)
		{
			return UserNumber.Invalid;
		}

		userNumbers.Sort();
		return userNumbers[userIndex.Value];
	}

	/// <summary>
	/// Inverse of GetUserNumber: the user's position in the sorted list, or Invalid when the user
	/// has no data for the type.
	/// </summary>
	public static UserIndex GetUserIndex(SVSession session, MeasurementsType measurementType, UserNumber userNumber)
	{
		if (session == null)
		{
			return UserIndex.Invalid;
		}
		if (userNumber == UserNumber.Invalid)
		{
			return UserIndex.Invalid;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementType, userNumbers);
		userNumbers.Sort();
		int index = userNumbers.BinarySearch(userNumber);
		if (index < 0)
		{
			return UserIndex.Invalid;
		}
		return User.Index(index);
	}

	public static UserIndex GetUserIndex(SVSession session, MeasurementsType[] measurementTypes, UserNumber userNumber)
	{
		if (session == null)
		{
			return UserIndex.Invalid;
		}
		if (userNumber == UserNumber.Invalid)
		{
			return UserIndex.Invalid;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementTypes, userNumbers);
		userNumbers.Sort();
		int index = userNumbers.BinarySearch(userNumber);
		if (index < 0)
		{
			return UserIndex.Invalid;
		}
		return User.Index(index);
	}

	/// <summary>
	/// Same rules as GetYBounds, for one user: fixed percent types, then the measurement's
	/// IsPercent flag, then "%" units.
	/// </summary>
	public static void GetYAxisCharacteristics(SVSession session, MeasurementsType measurementType, UserNumber userNumber, out bool isDataPercented, out string units)
	{
		isDataPercented = measurementType == MeasurementsType.Pacer
			|| measurementType == MeasurementsType.Respiration
			|| measurementType == MeasurementsType.RespirationSecondaryBelt;

		if (!isDataPercented
			&& session != null
			&& measurementType != MeasurementsType.RawSmoothness
			&& measurementType != MeasurementsType.EMGAbsolute
			&& measurementType != MeasurementsType.EMGAbsoluteChannel2
			&& measurementType != MeasurementsType.EMGRaw
			&& measurementType != MeasurementsType.EMGRawChannel2
			&& measurementType != MeasurementsType.EMGRMS)
		{
			string measurementId = GetMeasurementId(measurementType, userNumber);
			SVSession.ScalarMeasurement measurement;
			if (!string.IsNullOrEmpty(measurementId) && session.TryGetMeasurement(measurementId, out measurement))
			{
				isDataPercented = measurement.IsPercent;
			}
		}

		units = GetMeasurementUnits(measurementType, session) ?? "";
		if (!isDataPercented)
		{
			isDataPercented = units == "%";
		}
	}

	/// <summary>
	/// Combines every found user and type: the result is percent only if all are, and the units
	/// only if all match, otherwise "". With no users it gives false and "".
	/// </summary>
	public static void GetYAxisCharacteristics(SVSession session, MeasurementsType[] measurementTypes, out bool isDataPercented, out string units)
	{
		isDataPercented = false;
		units = "";
		if (session == null)
		{
			return;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementTypes, userNumbers);
		if (userNumbers.Count == 0)
		{
			return;
		}

		isDataPercented = true;
		units = null;
		for (int i = 0; i < userNumbers.Count; i++)
		{
			for (int m = 0; m < measurementTypes.Length; m++)
			{
				bool percented;
				string lineUnits;
				GetYAxisCharacteristics(session, measurementTypes[m], userNumbers[i], out percented, out lineUnits);
				if (!percented)
				{
					isDataPercented = false;
				}

				if (units == null)
				{
					units = lineUnits ?? "";
				}
				else if (units != (lineUnits ?? ""))
				{
					units = "";
				}
			}
		}
	}

	public static void GetYAxisCharacteristics(SVSession session, MeasurementsType measurementType, out bool isDataPercented, out string units)
	{
		isDataPercented = false;
		units = "";
		if (session == null)
		{
			return;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementType, userNumbers);
		if (userNumbers.Count == 0)
		{
			return;
		}

		isDataPercented = true;
		units = null;
		for (int i = 0; i < userNumbers.Count; i++)
		{
			bool percented;
			string lineUnits;
			GetYAxisCharacteristics(session, measurementType, userNumbers[i], out percented, out lineUnits);
			if (!percented)
			{
				isDataPercented = false;
			}

			if (units == null)
			{
				units = lineUnits ?? "";
			}
			else if (units != (lineUnits ?? ""))
			{
				units = "";
			}
		}
	}

	/// <summary>
	/// Like the overload above, but only for listed users that have data. If none match, the result
	/// stays false and "".
	/// </summary>
	public static void GetYAxisCharacteristics(SVSession session, MeasurementsType[] measurementTypes, IEnumerable<UserNumber> users, out bool isDataPercented, out string units)
	{
		if (users == null)
		{
			GetYAxisCharacteristics(session, measurementTypes, out isDataPercented, out units);
			return;
		}

		isDataPercented = false;
		units = "";
		if (session == null)
		{
			return;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementTypes, userNumbers);
		if (userNumbers.Count == 0)
		{
			return;
		}

		bool first = true;
		foreach (var user in users)
		{
			for (int i = 0; i < userNumbers.Count; i++)
			{
				if (user != userNumbers[i])
				{
					continue;
				}

				if (first)
				{
					first = false;
					isDataPercented = true;
					units = null;
				}

				for (int m = 0; m < measurementTypes.Length; m++)
				{
					bool percented;
					string lineUnits;
					GetYAxisCharacteristics(session, measurementTypes[m], userNumbers[i], out percented, out lineUnits);
					if (!percented)
					{
						isDataPercented = false;
					}

					if (units == null)
					{
						units = lineUnits ?? "";
					}
					else if (units != (lineUnits ?? ""))
					{
						units = "";
					}
				}
			}
		}
	}

	public static void GetYAxisCharacteristics(SVSession session, MeasurementsType measurementType, IEnumerable<UserNumber> users, out bool isDataPercented, out string units)
	{
		if (users == null)
		{
			GetYAxisCharacteristics(session, measurementType, out isDataPercented, out units);
			return;
		}

		isDataPercented = false;
		units = "";
		if (session == null)
		{
			return;
		}

		var userNumbers = new List<UserNumber>();
		CollectUserNumbers(session, measurementType, userNumbers);
		if (userNumbers.Count == 0)
		{
			return;
		}

		bool first = true;
		foreach (var user in users)
		{
			for (int i = 0; i < userNumbers.Count; i++)
			{
				if (user != userNumbers[i])
				{
					continue;
				}

				if (first)
				{
					first = false;
					isDataPercented = true;
					units = null;
				}

				bool percented;
				string lineUnits;
				GetYAxisCharacteristics(session, measurementType, userNumbers[i], out percented, out lineUnits);
				if (!percented)
				{
					isDataPercented = false;
				}

				if (units == null)
				{
					units = lineUnits ?? "";
				}
				else if (units != (lineUnits ?? ""))
				{
					units = "";
				}
			}
		}
	}

	/// <summary>
	/// The cast selects the IEnumerable overload, so a null or empty params array falls back to all
	/// users or to none respectively.
	/// </summary>
	public static void GetYAxisCharacteristics(SVSession session, MeasurementsType[] measurementTypes, out bool isDataPercented, out string units, params UserNumber[] users)
	{
		GetYAxisCharacteristics(session, measurementTypes, (IEnumerable<UserNumber>)users, out isDataPercented, out units);
	}

	public static void GetYAxisCharacteristics(SVSession session, MeasurementsType measurementType, out bool isDataPercented, out string units, params UserNumber[] users)
	{
		GetYAxisCharacteristics(session, measurementType, (IEnumerable<UserNumber>)users, out isDataPercented, out units);
	}

	/// <summary>
	/// Units suffix for Y labels. Types matched by no branch keep the initial "bpm".
	/// </summary>
	public static string GetMeasurementUnits(MeasurementsType measureType, SVSession session)
	{
		string units = "bpm";

		if (measureType == MeasurementsType.HeartRate
			|| measureType == MeasurementsType.AverageHeartRate
			|| measureType == MeasurementsType.HeartRateRange)
		{
			units = "bpm";
		}
		else if (measureType == MeasurementsType.RealSecondsPerBreath
			|| measureType == MeasurementsType.RespirationRateSecondsPerBreathSecondaryBelt)
		{
			units = "s";
		}
		else if (measureType == MeasurementsType.RespirationRateBreathsPerMinute
			|| measureType == MeasurementsType.RespirationRateBreathsPerMinuteSecondaryBelt)
		{
			units = "b/m";
		}
		else if (measureType == MeasurementsType.SecondsPerBreath
			|| measureType == MeasurementsType.RawSmoothness
			|| measureType == MeasurementsType.EMGAbsolute
			|| measureType == MeasurementsType.EMGAbsoluteChannel2
			|| measureType == MeasurementsType.EMGRaw
			|| measureType == MeasurementsType.EMGRawChannel2
			|| measureType == MeasurementsType.EMGRMS)
		{
			units = "";
		}
		else if (measureType == MeasurementsType.SCL)
		{
			// SCL units depend on whether the session's measurement is in arbitrary units. Without
			// a session the client setting decides, after logging an error.
			bool arbitraryUnits;
			if (session != null)
			{
				SVSession.ScalarMeasurement measurement;
				session.TryGetMeasurement(GetMeasurementId(measureType), out measurement);
				arbitraryUnits = measurement.ArbitraryUnits;
			}
			else
			{
				Debug.LogError("Session is null");
				arbitraryUnits = SVClient.RawSCLUnits == SVClient.SCLUnits.RawUnitless;
			}

			units = arbitraryUnits
				? ""
				: ", " + SVClient.SkinConductanceUnitsLabel;
		}
		else if (measureType == MeasurementsType.SCLRawUnitless)
		{
			units = "";
		}
		else if (measureType == MeasurementsType.SCLST
			|| IsPercentToTargetLikeMeasurement(measureType)
			|| measureType == MeasurementsType.HeartRateSmoothness)
		{
			units = "%";
		}
		else if (measureType == MeasurementsType.TempAbsoluteC)
		{
			units = "ºC";
		}
		else if (measureType == MeasurementsType.TempAbsoluteF)
		{
			units = "ºF";
		}
		else if (measureType == MeasurementsType.BVPAmplitude)
		{
			units = "";
		}

		return units;
	}

	/// <summary>
	/// Turns the combined Y range into grid parameters and rounded min and max values. An empty
	/// range keeps the previous min and max. The label count grows as the vertical zoom shrinks.
	/// </summary>
	private void GetYBounds(bool isDataPercented, float verticalScrollSize)
	{
		var range = CalculateYAxisRange(session, measurementTypes, sessionSummary, !IsEditMode, wantedUsers);
		// Example: Size 100 gives 5 labels and Size 25 gives 17.
		int numLabels = Mathf.RoundToInt(400 / verticalScrollSize) + 1;
		bool hasRange = range.Type != RangeType.Empty;

		if (hasRange)
		{
			maxValue = range.Max;
			minValue = range.Min;
		}

		// Percent axes are split evenly, with no rounding to nice numbers.
		if (isDataPercented)
		{
			yAxisGridData.min = minValue;
			yAxisGridData.max = maxValue;
			yAxisGridData.increment = (maxValue - minValue) / (numLabels - 1);
			yAxisGridData.numLabels = numLabels;
			return;
		}

		if (hasRange)
		{
			// A reversed range, such as 1..-1, is computed in normal order and flipped back
			// afterwards. The negative increment then makes labels count down from maxValue
			// correctly.
			bool reversed = minValue > maxValue;
			if (reversed)
			{
				float swap = minValue;
				minValue = maxValue;
				maxValue = swap;
			}

			yAxisGridData = Calc.GetGraphAxisParams(minValue, maxValue, numLabels, 0, false);
			if (yAxisGridData.increment < 1)
			{
				yAxisGridData = Calc.GetGraphAxisParams(minValue, maxValue, numLabels, 1, false);
			}

			if (reversed)
			{
				minValue = yAxisGridData.max;
				maxValue = yAxisGridData.min;
				yAxisGridData.increment = -yAxisGridData.increment;
				return;
			}

			minValue = yAxisGridData.min;
			maxValue = yAxisGridData.max;
			return;
		}

		// Without a range the grid uses a 0.25 step. With the default 0..1 and 5 labels that gives
		// 1, 0.75, 0.5, 0.25 and 0.
		yAxisGridData.min = minValue;
		yAxisGridData.max = maxValue;
		yAxisGridData.increment = 0.25f;
		yAxisGridData.numLabels = numLabels;
	}

	/// <summary>
	/// Rounds to whole seconds and drops hours when zero. Example: 3725.4 gives "1:02:05" and 65
	/// gives "1:05".
	/// </summary>
	public static string GetTimeStringFromTimeStamp(float timeStamp)
	{
		int seconds = (int)Mathf.Round(timeStamp);
		int minutes = (seconds - seconds % 60) / 60;
		seconds %= 60;
		int hours = (minutes - minutes % 60) / 60;
		minutes %= 60;

		if (hours == 0)
		{
			return string.Format("{0}:{1,2:00}", minutes, seconds);
		}
		return string.Format("{0}:{1,2:00}:{2,2:00}", hours, minutes, seconds);
	}

	/// <summary>
	/// Finds the pixel offset of the first visible Y value and the pixel spacing of the grid, then
	/// places the labels. Example: height 200, visible 0..100, step 25 gives gridSizeY 50.
	/// </summary>
	private void PlaceAxisYLabel()
	{
		if (!showAxisYLabels || numLabelsAxisY <= 0)
		{
			return;
		}

		var visibleRange = verticalScroll.getVisibleRange(minValue, maxValue);
		gridStartY = 0;
		for (int i = 0; i < yAxisGridData.numLabels; i++)
		{
			float value = maxValue - i * yAxisGridData.increment;
			if (visibleRange.Contains(value))
			{
				gridStartY = Mathf.RoundToInt((visibleRange.Max - value) / (visibleRange.Max - visibleRange.Min) * graphRect.height);
				break;
			}
		}

		gridSizeY = Mathf.RoundToInt(yAxisGridData.increment / (visibleRange.Max - visibleRange.Min) * graphRect.height);
		// When the spacing rounds to zero, the labels are spread evenly over the height instead.
		if (gridSizeY == 0)
		{
			gridSizeY = Mathf.RoundToInt(graphRect.height / (numLabelsAxisY - 1));
		}

		for (int i = 0; i < numLabelsAxisY; i++)
		{
			labelAxisYRect[i].x = graphRect.x - labelAxisYRect[i].width - axisLabelMargin.x;
			labelAxisYRect[i].y = graphRect.y;
			// The top label hangs down from its line, the bottom label sits on its line, and the
			// rest are centered, which keeps all of them within the graph's height.
			if (i == numLabelsAxisY - 1)
			{
				labelAxisYRect[i].y -= labelAxisYRect[i].height;
			}
			else if (i != 0)
			{
				labelAxisYRect[i].y -= labelAxisYRect[i].height / 2;
			}
			labelAxisYRect[i].y += i * gridSizeY + gridStartY;
		}
	}

	private void PlaceAxisXLabel()
	{
		if (!showAxisXLabels || numLabelsAxisX <= 0)
		{
			return;
		}

		// Labels go below the horizontal bar when it takes space.
		float labelY = graphRect.y + graphRect.height + axisLabelMargin.x + ((shownControls & Controls.XAxisAll) != 0 ? barWidth : 0);

		if (typeAxisX == AxisXLabelType.AutoTimeStamps)
		{
			float labelWidth = gridSizeX;
			for (int i = 0; i < numLabelsAxisX; i++)
			{
				labelAxisXRect[i].width = labelWidth;
				// Each label box is one grid step wide and centered on its grid line; boxes that
				// would reach past either edge get an empty text.
				labelAxisXRect[i].x = graphRect.x + gridStartX + (i - 1) * gridSizeX + gridSizeX / 2f;
				labelAxisXRect[i].y = labelY;

				// Hide labels which don't fit.
				if (labelAxisXRect[i].x < graphRect.x || labelAxisXRect[i].x > graphRect.x + graphRect.width - gridSizeX)
				{
					labelsAxisX[i] = "";
				}
			}
			return;
		}

		if (typeAxisX == AxisXLabelType.AutoSessionDateAndDuration)
		{
			labelAxisXRect[0].x = graphRect.x;
			labelAxisXRect[0].y = labelY;
			labelAxisXRect[0].width = graphRect.width;
		}
	}

	/// <summary>
	/// Rebuilds the sample and marker windows for the current scroll, using the whole session when
	/// fully zoomed out. Does nothing when there are no lines.
	/// </summary>
	private void GetVisibleInterval()
	{
		if (lines.Count == 0)
		{
			return;
		}

		if (horizontalScroll.Size == 100)
		{
			measurementData = new SVSession.MeasurementData(session, isEditMode);
			sessionMarkers = new SessionMarkers(session, markers, isEditMode);
			return;
		}

		var visibleRange = GetXAxisVisibleRange();
		measurementData = new SVSession.MeasurementData(session, visibleRange, isEditMode);
		sessionMarkers = new SessionMarkers(session, markers, visibleRange, isEditMode);
	}

	private void DrawGraph(Texture2D canvas)
	{
		for (int i = 0; i < lines.Count; i++)
		{
			DrawGraph(canvas, lines[i]);
		}
	}

	/// <summary>
	/// Maps each visible sample to a texture pixel and joins consecutive ones. Example: visible
	/// 0..100 s, width 800, sample at 25 s gives x = 200. NaN values are skipped without breaking
	/// the line, so the next point connects across the gap.
	/// </summary>
	private void DrawGraph(Texture2D canvas, Line line)
	{
		if (line.SessionMeasurement.RawData == null)
		{
			LineStart();
			LineEnd();
			return;
		}

		LineStart();

		var visibleRange = GetXAxisVisibleRange();
		int width = canvas.width;
		int height = canvas.height;
		float valueRange = maxValue - minValue;
		var visibleValueRange = verticalScroll.getVisibleRange(minValue, maxValue);
		bool isFlat = Mathf.Approximately(valueRange, 0);

		measurementData.SetSamples(line.SessionMeasurement.RawData);
		foreach (var data in measurementData)
		{
			float value = TransformY(line, Convert.ToSingle(data.sample.value));
			if (float.IsNaN(value))
			{
				continue;
			}

			float timeStamp = Convert.ToSingle(data.timestamp);
			Color color = data.sample.color;
			int x = (int)((timeStamp - visibleRange.Min) / (visibleRange.Max - visibleRange.Min) * width);
			// A flat range draws at the bottom. The height is reduced by pointSize so the top
			// row's square still fits in the texture.
			float relativeValue = isFlat ? 0 : (value - visibleValueRange.Min) / (visibleValueRange.Max - visibleValueRange.Min);
			int y = (int)((height - pointSize) * relativeValue);

			Color? washedOutColor = line.WashedOutColor;
			// Samples without their own color use the line color. Colored samples get their own
			// washed-out variant for use under the legend.
			if (color == Color.clear)
			{
				color = line.Color;
			}
			else if (washedOutColor.HasValue)
			{
				washedOutColor = WashOutColor(color, 0.8f);
			}

			LineTo(x, y, ref canvas, color, washedOutColor);
		}

		LineEnd();
	}

	/// <summary>
	/// Resets the pen so the first point of the next line is not joined to the previous line.
	/// </summary>
	private void LineStart()
	{
		lastX = 0;
		lastY = 0;
		lineInProcess = false;
	}

	private void LineEnd()
	{
		lastX = 0;
		lastY = 0;
		lineInProcess = false;
	}

	/// <summary>
	/// Moves an endpoint outside the left or right bound onto it, sliding along the segment.
	/// Example: (-10, 0)-(10, 20) clipped at 0 gives (0, 10). Vertical segments are left alone.
	/// </summary>
	private void GetPointInBoundsByX(int x1, int x2, int y1, int y2, int leftBound, int rightBound, ref int px, ref int py)
	{
		if (x1 == x2)
		{
			return;
		}

		if (px < leftBound)
		{
			if (y1 != y2)
			{
				py = Mathf.RoundToInt(1f * (leftBound - x1) / (x2 - x1) * (y2 - y1) + y1);
			}
			px = leftBound;
		}
		else if (px > rightBound)
		{
			if (y1 != y2)
			{
				py = Mathf.RoundToInt(1f * (rightBound - x1) / (x2 - x1) * (y2 - y1) + y1);
			}
			px = rightBound;
		}
	}

	private void GetPointInBoundsByY(int x1, int x2, int y1, int y2, int bottomBound, int topBound, ref int px, ref int py)
	{
		if (y1 == y2)
		{
			return;
		}

		if (py < bottomBound)
		{
			if (x1 != x2)
			{
				px = Mathf.RoundToInt(1f * (bottomBound - y1) / (y2 - y1) * (x2 - x1) + x1);
			}
			py = bottomBound;
		}
		else if (py > topBound)
		{
			if (x1 != x2)
			{
				px = Mathf.RoundToInt(1f * (topBound - y1) / (y2 - y1) * (x2 - x1) + x1);
			}
			py = topBound;
		}
	}

	/// <summary>
	/// Returns false when both endpoints lie beyond the same edge. Otherwise it clips each endpoint
	/// against X and then Y; the clipped first point still lies on the segment, so the later
	/// interpolation stays valid.
	/// </summary>
	private bool ClampLine(ref int x1, ref int x2, ref int y1, ref int y2, int width, int height)
	{
		// Entirely outside.
		if ((x1 < 0 && x2 < 0) || (x1 > width && x2 > width) || (y1 < 0 && y2 < 0) || (y1 > height && y2 > height))
		{
			return false;
		}

		GetPointInBoundsByX(x1, x2, y1, y2, 0, width, ref x1, ref y1);
		GetPointInBoundsByY(x1, x2, y1, y2, 0, height, ref x1, ref y1);
		GetPointInBoundsByX(x1, x2, y1, y2, 0, width, ref x2, ref y2);
		GetPointInBoundsByY(x1, x2, y1, y2, 0, height, ref x2, ref y2);
		return true;
	}

	/// <summary>
	/// Draws from the previous point to (x, y), stepping one pixel along the longer axis. Example:
	/// (0,0) to (4,2) plots (0,0), (1,0), (2,1), (3,1), (4,2). The first call only draws a dot.
	/// </summary>
	private void LineTo(int x, int y, ref Texture2D canvas, Color color, Color? washedOutColor)
	{
		if (!lineInProcess)
		{
			lineInProcess = true;
			lastX = x;
			lastY = y;
		}

		int x1 = lastX;
		int y1 = lastY;
		int x2 = x;
		int y2 = y;

		int dx, dy;
		if (ClampLine(ref x1, ref x2, ref y1, ref y2, canvas.width, canvas.height))
		{
			dx = Mathf.Abs(x1 - x2);
			dy = Mathf.Abs(y1 - y2);
		}
		else
		{
			dx = dy = 0;
		}

		int width = canvas.width;
		int height = canvas.height;
		int stepX = x1 < x2 ? 1 : -1;
		int stepY = y1 < y2 ? 1 : -1;

		if (dx >= dy)
		{
			for (int i = 0; i <= dx; i++)
			{
				int offsetY = dx != 0 ? i * dy / dx : i * dy;
				DrawPoint(ref canvas, i * stepX + x1, offsetY * stepY + y1, width, height, pointSize, color, washedOutColor);
			}
		}
		else
		{
			for (int i = 0; i <= dy; i++)
			{
				int offsetX = dy != 0 ? i * dx / dy : i * dx;
				DrawPoint(ref canvas, offsetX * stepX + x1, i * stepY + y1, width, height, pointSize, color, washedOutColor);
			}
		}

		// The unclipped point is remembered, so the next segment starts from the real sample
		// position.
		lastX = x;
		lastY = y;
	}

	/// <summary>
	/// Stamps a size-by-size square upwards and rightwards from (x, y), skipping pixels outside the
	/// texture.
	/// </summary>
	private void DrawPoint(ref Texture2D canvas, int x, int y, int width, int height, int size, Color color, Color? washedOutColor)
	{
		for (int i = 0; i < size; i++)
		{
			int pixelY = y + i;
			if (pixelY < 0 || pixelY >= height)
			{
				continue;
			}

			for (int j = 0; j < size; j++)
			{
				int pixelX = x + j;
				if (pixelX < 0 || pixelX >= width)
				{
					continue;
				}

				// Wash out the line where it runs beneath the legend.
				var guiPoint = new Vector2(pixelX / AAsize, graphRect.height - pixelY / AAsize);
				// Texture pixels become graph GUI coordinates by dividing by AAsize and flipping
				// Y. Example: AAsize 2, pixel (100, 40), height 200 gives (50, 180). The column
				// test is cheap; per-entry rects confirm it.
				bool underLegend = washedOutColor.HasValue && LegendRectContainsPoint(guiPoint, false);
				if (underLegend)
				{
					underLegend = LegendRectContainsPoint(guiPoint, true);
				}
				canvas.SetPixel(pixelX, pixelY, underLegend ? washedOutColor.Value : color);
			}
		}
	}

	/// <summary>
	/// Horizontal lines are placed from the top, so each row is flipped because texture rows count
	/// from the bottom; the top edge itself is skipped.
	/// </summary>
	private void DrawGridLines(Texture2D canvas)
	{
		if (gridSizeY > 0)
		{
			for (int y = gridStartY; y < canvas.height; y += gridSizeY)
			{
				if (y <= 0)
				{
					continue;
				}

				int row = canvas.height - y;
				for (int x = 0; x < gridTexture.width; x++)
				{
					canvas.SetPixel(x, row, GridColor);
				}
			}
		}

		// With no lines, evenly spaced vertical lines make roughly square cells. Example: 600x200
		// with numGridLinesY 3 gives cells of 50 px and 12 lines.
		if (Empty)
		{
			int numLines = canvas.width / (canvas.height / (numGridLinesY + 1));
			for (int i = 1; i < numLines + 1; i++)
			{
				int x = canvas.width * i / (numLines + 1);
				for (int y = 0; y < canvas.height; y++)
				{
					canvas.SetPixel(x, y, GridColor);
				}
			}
			return;
		}

		// Vertical lines at the grid positions found by GetXBounds; lines on or beyond either edge
		// are skipped.
		for (int i = 0; i < xAxisGridData.numLabels; i++)
		{
			int x = gridStartX + gridSizeX * i;
			if (x > 0 && x < canvas.width)
			{
				for (int y = 0; y < canvas.height; y++)
				{
					canvas.SetPixel(x, y, GridColor);
				}
			}
		}
	}

	/// <summary>
	/// Called on each GUI pass. It draws the cached layout, handles scroll, zoom and edit-mode
	/// input, and runs any pending layout before drawing. visibleRect is the on-screen fraction of
	/// the frame, used to clip comment text.
	/// </summary>
	public void render(Rect visibleRect, bool canProcessMouseEvents = false)
	{
		var mousePosition = Event.current.mousePosition;
		if (!canProcessMouseEvents)
		{
			// Move the mouse out of the graph, so that no control reacts on it.
			Event.current.mousePosition = new Vector2(graphRect.xMax + 1, graphRect.yMax + 1);
		}

		// Scrollbars run first so a scroll or zoom in this pass is laid out before drawing.
		horizontalScroll.render(!Empty);
		verticalScroll.render(!Empty);

		if (horizontalScroll.IsNeedLayout || verticalScroll.IsNeedLayout || layoutFlags != LayoutFlags.None)
		{
			if (horizontalScroll.IsNeedLayout || verticalScroll.IsNeedLayout)
			{
				layoutFlags = LayoutFlags.All;
			}
			DoLayout();
		}

		// Layers are drawn back to front: background, grid, then plot.
		textureStyle.normal.background = (Texture2D)BackgroundTexture;
		GUI.Label(graphRect, "", textureStyle);
		textureStyle.normal.background = gridTexture;
		GUI.Label(graphRect, "", textureStyle);
		textureStyle.normal.background = plotTexture;
		GUI.Label(graphRect, "", textureStyle);

		if (shownMarkerTypes != MarkerType.None)
		{
			DrawMarkerLines();
		}

		if (showAxisXLabels)
		{
			for (int i = 0; i < numLabelsAxisX; i++)
			{
				GUI.Label(labelAxisXRect[i], labelsAxisX[i], axisLabelStyleX.Internal);
			}
		}

		if (showAxisYLabels)
		{
			for (int i = 0; i < numLabelsAxisY; i++)
			{
				GUI.Label(labelAxisYRect[i], labelsAxisY[i], axisLabelStyleY.Internal);
			}
		}

		// Horizontal comment rects are graph-local, so they need a group. Vertical ones use
		// absolute rects and DrawCommentsStrings builds its own groups.
		if ((shownMarkerTypes != MarkerType.None) && (markers != null))
		{
			if (currentMarkerPlacement != MarkerPlacement.Vertical)
			{
				GUI.BeginGroup(graphRect);
			}
			DrawCommentsStrings(visibleRect);
			if (currentMarkerPlacement != MarkerPlacement.Vertical)
			{
				GUI.EndGroup();
			}
		}

		DrawLegend();

		if (markRect.height > 0)
		{
			GUI.DrawTexture(markRect, MarkTexture, ScaleMode.StretchToFill, true);
		}

		// The cursor is restored unless the mouse is still over the graph in edit mode.
		bool resetCursor = wasCursorChanged;
		if (isEditMode)
		{
			bool isMouseOverButton = false;
			if (shownMarkerTypes != MarkerType.None)
			{
				DrawRemoveMarkerButtons(ref isMouseOverButton, !canProcessMouseEvents);
			}
			DrawArtifacts(ref isMouseOverButton, !canProcessMouseEvents);

			if (canProcessMouseEvents && !isMouseOverButton)
			{
				if (graphRect.Contains(MousePostionToGUI()))
				{
					var cursorType = TeldeTix.Cursor.TypeEnum.Default;
					if (IsMouseOverDraggableObject())
					{
						cursorType = TeldeTix.Cursor.TypeEnum.TrackWestEast;
						wasCursorChanged = true;
					}
					else
					{
						wasCursorChanged = false;
					}
					TeldeTix.Cursor.Instance.CurrentType = cursorType;
					resetCursor = false;
				}
				// Runs only while the mouse is not over a remove button, so clicking a button does
				// not also start an artifact.
				ProcessMouseEvents();
			}
		}

		if (resetCursor)
		{
			TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.Default;
			wasCursorChanged = false;
		}

		if (!canProcessMouseEvents)
		{
			Event.current.mousePosition = mousePosition;
		}
	}

	/// <summary>
	/// True while dragging or when the hit test finds something. The hit test also stores the found
	/// object in selectedObjectIndex and selectedObjectType.
	/// </summary>
	private bool IsMouseOverDraggableObject()
	{
		if (IsDraggingSomething)
		{
			return true;
		}

		int objectIndex;
		SelectedObjectType objectType;
		return FindObjectUnderMouse(out objectIndex, out objectType);
	}

	/// <summary>
	/// Draws the remove buttons, hidden while dragging, inside a graph-local group. Removed markers
	/// that were added in this session are deleted from the list; other markers are marked Removed,
	/// and the marker enumerator then skips them.
	/// </summary>
	private void DrawRemoveMarkerButtons(ref bool isMouseOverButton, bool ignoreMouseInput)
	{
		if (IsDraggingSomething)
		{
			return;
		}
		if (removeMarkerButtons == null)
		{
			return;
		}

		var backgroundColor = GUI.backgroundColor;
		GUI.backgroundColor = Color.red;
		GUI.BeginGroup(graphRect);

		var mousePosition = Event.current.mousePosition;
		if (ignoreMouseInput)
		{
			// Moves the event's mouse outside the group so buttons ignore it, and restores it
			// afterwards.
			Event.current.mousePosition = new Vector2(graphRect.width + 1, graphRect.height + 1);
		}

		var guiMousePosition = MousePostionToGUI();
		foreach (var removeButton in removeMarkerButtons)
		{
			isMouseOverButton = isMouseOverButton || !ignoreMouseInput && removeButton.button.rect.Contains(guiMousePosition);
			if (removeButton.button.GUIButton())
			{
				var marker = markers[removeButton.markerIndex];
				if (marker.State == SVSession.SessionMarker.MarkerState.Added)
				{
					markers.RemoveAt(removeButton.markerIndex);
				}
				else
				{
					marker.State = SVSession.SessionMarker.MarkerState.Removed;
					markers[removeButton.markerIndex] = marker;
				}

				if (OnMarkersChanged != null)
				{
					OnMarkersChanged(markers);
				}
				layoutFlags |= LayoutFlags.Markers;
			}
		}

		if (ignoreMouseInput)
		{
			Event.current.mousePosition = mousePosition;
		}

		GUI.EndGroup();
		GUI.backgroundColor = backgroundColor;
	}

	/// <summary>
	/// Draws every artifact section; their remove buttons are hidden while dragging. A click
	/// removes the section, reports the new list and requests a re-layout of artifacts.
	/// </summary>
	private void DrawArtifacts(ref bool isMouseOverButton, bool ignoreMouseInput)
	{
		if (artifactRects == null)
		{
			return;
		}

		var artifactColor = new Color(1f, 0.5f, 0.5f, 0.65f);
		var buttonColor = Color.red;
		var backgroundColor = GUI.backgroundColor;
		GUI.BeginGroup(graphRect);

		var mousePosition = Event.current.mousePosition;
		if (ignoreMouseInput)
		{
			Event.current.mousePosition = new Vector2(graphRect.width + 1, graphRect.height + 1);
		}

		var guiMousePosition = MousePostionToGUI();
		for (int i = 0; i < artifactRects.Count; i++)
		{
			GUI.backgroundColor = artifactColor;
			GUI.Box(artifactRects[i], "", artifactSectionStyle.Internal);

			if (IsDraggingSomething)
			{
				continue;
			}

			isMouseOverButton = isMouseOverButton || !ignoreMouseInput && removeArtifactButtons[i].rect.Contains(guiMousePosition);
			GUI.backgroundColor = buttonColor;
			if (removeArtifactButtons[i].GUIButton())
			{
				artifacts.RemoveAt(i);
				if (OnArtifactsChanged != null)
				{
					OnArtifactsChanged(artifacts);
				}
				layoutFlags |= LayoutFlags.Artifacts;
			}
		}

		if (ignoreMouseInput)
		{
			Event.current.mousePosition = mousePosition;
		}

		GUI.EndGroup();
		GUI.backgroundColor = backgroundColor;
	}

	/// <summary>
	/// Edit-mode drag state machine. A press on empty graph space starts a new artifact whose end
	/// edge is dragged. While held, the selected marker or edge follows the cursor time. On release
	/// the change is reported and the selection cleared.
	/// </summary>
	private void ProcessMouseEvents()
	{
		bool isMouseButtonPressed = Input.GetMouseButton(0);

		float xAxisMin, xAxisMax;
		GetXAxisRange(out xAxisMin, out xAxisMax);
		var visibleRange = horizontalScroll.getVisibleRange(xAxisMin, xAxisMax);
		var mousePosition = MousePostionToGUI();
		// The cursor is clamped to the graph. Example: graph x 100, width 400, visible 0..200 s
		// and mouse x 300 give time 100 s.
		float relativeX = (Mathf.Clamp(mousePosition.x, graphRect.xMin, graphRect.xMax) - graphRect.x) / graphRect.width;
		float time = visibleRange.Min + relativeX * (visibleRange.Max - visibleRange.Min);

		if (wasMouseButtonPressed)
		{
			if (selectedObjectIndex >= 0)
			{
				if (selectedObjectType == SelectedObjectType.Marker)
				{
					var marker = markers[selectedObjectIndex];
					marker.TimeStamp = time;
					markers[selectedObjectIndex] = marker;
					layoutFlags |= LayoutFlags.Markers;
				}
				else
				{
					var artifact = artifacts[selectedObjectIndex];
					if (selectedObjectType == SelectedObjectType.ArtifactStartTime)
					{
						artifact.StartTime = time;
					}
					else if (selectedObjectType == SelectedObjectType.ArtifactEndTime)
					{
						artifact.EndTime = time;
					}

					// Dragged past the other edge - swap the edges.
					if (artifact.EndTime < artifact.StartTime)
					{
						float startTime = artifact.EndTime;
						artifact.EndTime = artifact.StartTime;
						artifact.StartTime = startTime;
						if (selectedObjectType == SelectedObjectType.ArtifactStartTime)
						{
							selectedObjectType = SelectedObjectType.ArtifactEndTime;
						}
						else if (selectedObjectType == SelectedObjectType.ArtifactEndTime)
						{
							selectedObjectType = SelectedObjectType.ArtifactStartTime;
						}
					}

					artifacts[selectedObjectIndex] = artifact;
					layoutFlags |= LayoutFlags.Artifacts;
				}
			}

			if (!isMouseButtonPressed)
			{
				// Only the list of the kind last dragged is reported.
				if (selectedObjectType == SelectedObjectType.Marker)
				{
					if (OnMarkersChanged != null)
					{
						OnMarkersChanged(markers);
					}
				}
				else if (OnArtifactsChanged != null)
				{
					OnArtifactsChanged(artifacts);
				}

				selectedObjectIndex = -1;
				wasMouseButtonPressed = false;
			}
		}
		else if (isMouseButtonPressed && graphRect.Contains(mousePosition))
		{
			if (!FindObjectUnderMouse(out selectedObjectIndex, out selectedObjectType))
			{
				// Start a new artifact section.
				var artifact = new SVSession.ArtifactDataSection();
				artifact.StartTime = artifact.EndTime = time;
				artifacts.Add(artifact);
				selectedObjectIndex = artifacts.Count - 1;
				selectedObjectType = SelectedObjectType.ArtifactEndTime;
				layoutFlags |= LayoutFlags.Artifacts;
			}
			wasMouseButtonPressed = true;
		}
	}

	/// <summary>
	/// Markers win over artifacts. A comment within 5 px of the cursor is picked when its group
	/// contains a subsession marker; after that, artifact start edges are tested before end edges.
	/// Hits are written into selectedObjectIndex and selectedObjectType, while the out parameters
	/// are only reset.
	/// </summary>
	private bool FindObjectUnderMouse(out int objectIndex, out SelectedObjectType objectType)
	{
		objectIndex = -1;
		objectType = SelectedObjectType.Marker;

		var mousePosition = MousePostionToGUI();
		// Artifact rects and marker baselines are both in visible pixels, relative to the graph rect.
		float mouseX = Mathf.Clamp(mousePosition.x, graphRect.xMin, graphRect.xMax) - graphRect.xMin;

		for (int i = 0; i < laidOutComments.Count; i++)
		{
			if (Mathf.Abs(laidOutComments[i].BaseLine - mouseX) > 5)
			{
				continue;
			}

			foreach (int markerIndex in combinedStringsIndexes[i])
			{
				if (markers[markerIndex].IsSubsession)
				{
					selectedObjectIndex = markerIndex;
					selectedObjectType = SelectedObjectType.Marker;
					return true;
				}
			}
		}

		for (int i = 0; i < artifactRects.Count; i++)
		{
			if (Mathf.Abs(artifactRects[i].xMin - mouseX) <= 5)
			{
				selectedObjectIndex = i;
				selectedObjectType = SelectedObjectType.ArtifactStartTime;
				return true;
			}
			if (Mathf.Abs(artifactRects[i].xMax - mouseX) <= 5)
			{
				selectedObjectIndex = i;
				selectedObjectType = SelectedObjectType.ArtifactEndTime;
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Converts the input mouse position through Calc.PointToGUI, then into the current GUI group's
	/// space, so results inside BeginGroup are group-local.
	/// </summary>
	private Vector2 MousePostionToGUI()
	{
		return GUIUtility.ScreenToGUIPoint(Calc.PointToGUI((Vector2)Input.mousePosition));
	}

	public Rect GetGraphRect()
	{
		return graphRect;
	}

	/// <summary>
	/// Neither property requests a layout; the new value applies the next time markers are laid
	/// out.
	/// </summary>
	public float CommentsMinimalInterval
	{
		get { return commentsMinimalInterval; }
		set { commentsMinimalInterval = value; }
	}

	public bool CommentsMinimalIntervalIsAbsolute
	{
		get { return commentsMinimalIntervalIsAbsolute; }
		set { commentsMinimalIntervalIsAbsolute = value; }
	}

	/// <summary>
	/// Sets each comment's marker line rect, centered on its baseline in graph-local coordinates.
	/// The line spans the full height when text is hidden, comments are vertical or a marker is
	/// dragged; otherwise it runs from below the text to the bottom.
	/// </summary>
	private void LayoutMarkerLines()
	{
		for (int i = 0; i < laidOutComments.Count; i++)
		{
			var comment = laidOutComments[i];
			comment.MarkerLine.width = markerLineSize.x;
			comment.MarkerLine.height = IsDraggingMarker || !showMarkerText || currentMarkerPlacement == MarkerPlacement.Vertical
				? graphRect.height
				: graphRect.height - (comment.Rect.y + comment.Rect.height);
			comment.MarkerLine.x = comment.BaseLine - markerLineSize.x / 2;
			comment.MarkerLine.y = graphRect.height - comment.MarkerLine.height;
			laidOutComments[i] = comment;
		}
	}

	/// <summary>
	/// Lines overlapping legend entries are drawn at 0.45 alpha; the style color is restored
	/// afterwards.
	/// </summary>
	private void DrawMarkerLines()
	{
		var lineColor = markerLineStyle.normal.textColor;
		GUI.BeginGroup(graphRect);
		for (int i = 0; i < laidOutComments.Count; i++)
		{
			var comment = laidOutComments[i];
			bool overlapsLegend = LegendRectOverlaps(comment.MarkerLine, false);
			if (overlapsLegend)
			{
				overlapsLegend = LegendRectOverlaps(comment.MarkerLine, true);
			}

			var color = lineColor;
			if (overlapsLegend)
			{
				color.a = 0.45f;
			}
			markerLineStyle.normal.textColor = color;
			GUI.Label(comment.MarkerLine, markerLine, markerLineStyle.Internal);
		}
		GUI.EndGroup();
		markerLineStyle.normal.textColor = lineColor;
	}

	public bool ShowMarkerText
	{
		get { return showMarkerText; }
		set
		{
			if (showMarkerText == value)
			{
				return;
			}

			showMarkerText = value;
			// Only baselines change when the text is toggled; the comment layout itself stays.
			layoutFlags |= LayoutFlags.MarkerBaselines;
		}
	}

	/// <summary>
	/// Draws the comment texts, skipping them while a marker is dragged or text is hidden. Vertical
	/// texts are rotated to run upwards along their marker and clipped to the part of the graph
	/// that is on screen.
	/// </summary>
	private void DrawCommentsStrings(Rect visibleRect)
	{
		if (IsDraggingMarker || !showMarkerText)
		{
			return;
		}
		if (commentsStrings.Count == 0)
		{
			return;
		}
		if (visibleRect.width == 0 || visibleRect.height == 0)
		{
			return;
		}

		// visibleRect is a fraction of the frame. Example: frame 800x600 with visibleRect (0, 0.5,
		// 1, 0.5) gives y 300..600.
		var visibleArea = new Rect
		{
			x = mainRect.x + mainRect.width * visibleRect.x,
			y = mainRect.y + mainRect.height * visibleRect.y,
			width = mainRect.width * visibleRect.width,
			height = mainRect.height * visibleRect.height
		};

		var clippedRect = graphRect;
		if (clippedRect.xMin < visibleArea.xMin)
		{
			clippedRect.xMin = visibleArea.xMin;
		}
		if (clippedRect.xMax > visibleArea.xMax)
		{
			clippedRect.xMax = visibleArea.xMax;
		}
		if (clippedRect.yMin < visibleArea.yMin)
		{
			clippedRect.yMin = visibleArea.yMin;
		}
		if (clippedRect.yMax > visibleArea.yMax)
		{
			clippedRect.yMax = visibleArea.yMax;
		}

		// Nothing is drawn when the graph lies entirely off screen.
		if (clippedRect.xMax <= visibleArea.xMin || clippedRect.xMin >= visibleArea.xMax
			|| clippedRect.yMax <= visibleArea.yMin || clippedRect.yMin >= visibleArea.yMax)
		{
			return;
		}

		var matrix = GUI.matrix;
		var textColor = commentsTextStyle.normal.textColor;
		for (int i = 0; i < commentsStrings.Count; i++)
		{
			var comment = laidOutComments[i];
			var rect = comment.Rect;

			if (currentMarkerPlacement == MarkerPlacement.Vertical)
			{
				var groupRect = rect;
				if (groupRect.x <= graphRect.x || groupRect.x - groupRect.height >= graphRect.xMax)
				{
					continue;
				}

				// The group width becomes the visible graph height, because after the rotation it
				// limits how far the text runs up.
				groupRect.width = clippedRect.height;
				groupRect.y = clippedRect.yMax - groupRect.height;
				rect.position = Vector2.zero;

				if (groupRect.x - groupRect.height < graphRect.x)
				{
					rect.y -= graphRect.x - (groupRect.x - groupRect.height);
					groupRect.yMin = groupRect.yMax - (groupRect.x - graphRect.x);
				}
				if (groupRect.x > graphRect.xMax)
				{
					groupRect.yMin = groupRect.yMax - (graphRect.xMax - (groupRect.x - groupRect.height));
					groupRect.x = graphRect.xMax;
				}
				if (graphRect.yMax > clippedRect.yMax)
				{
					rect.x -= graphRect.height - clippedRect.height;
				}

				// The translation and the -90 degree turn about the group's bottom-left corner
				// make the text read bottom to top.
				var translation = Matrix4x4.TRS(new Vector3(groupRect.x - graphRect.x, 0, 0), Quaternion.identity, Vector3.one);
				GUI.matrix = matrix * translation;
				GUIUtility.RotateAroundPivot(-90, new Vector2(groupRect.x, groupRect.yMax));

				groupRect.x = graphRect.x;
				if (graphRect.width < groupRect.width)
				{
					groupRect.width = graphRect.width;
				}
				GUI.BeginGroup(groupRect);

				// Vertical text overlapping legend entries is faded to 0.15 alpha.
				bool overlapsLegend = LegendRectOverlaps(comment.Vertical, false);
				if (overlapsLegend)
				{
					overlapsLegend = LegendRectOverlaps(comment.Vertical, true);
				}

				var color = textColor;
				if (overlapsLegend)
				{
					color.a = 0.15f;
				}
				commentsTextStyle.normal.textColor = color;
			}

			commentsTextStyle.alignment = comment.Alignment;
			GUI.Label(rect, commentsStrings[i], commentsTextStyle.Internal);

			if (currentMarkerPlacement == MarkerPlacement.Vertical)
			{
				GUI.EndGroup();
				GUI.matrix = matrix;
			}
		}
		commentsTextStyle.normal.textColor = textColor;
	}

	/// <summary>
	/// Lays out each visible marker in enumerator order, passing its index into markers so comment
	/// groups can refer back to it.
	/// </summary>
	private void LayoutComments()
	{
		if (sessionMarkers == null)
		{
			return;
		}

		foreach (var marker in sessionMarkers)
		{
			LayoutComment(marker.index, marker.marker);
		}
	}

	/// <summary>
	/// Turns a rect by a quarter: width and height swap and y moves up by the old width. Example:
	/// (10, 100, 50, 20) becomes (10, 50, 20, 50).
	/// </summary>
	private static void RotateRect90Degrees(ref Rect rect)
	{
		rect.y -= rect.width;
		float width = rect.width;
		rect.width = rect.height;
		rect.height = width;
	}

	private static Rect RotateRect90Degrees(Rect rect)
	{
		RotateRect90Degrees(ref rect);
		return rect;
	}

	/// <summary>
	/// Places one marker's comment or merges it into a nearby one, filling the three parallel
	/// comment lists. Ignored names, non-section markers under a Section filter and markers outside
	/// the session are skipped.
	/// </summary>
	private void LayoutComment(int visibleCommentIndex, SVSession.SessionMarker marker)
	{
		float timeStamp = marker.TimeStamp;
		string name = marker.Name;

		// commentsToIgnore is kept sorted by its setter, which a binary search needs.
		if (commentsToIgnore != null && Array.BinarySearch(commentsToIgnore, name) >= 0)
		{
			return;
		}
		if (shownMarkerTypes == MarkerType.Section && !marker.IsSubsession)
		{
			return;
		}

		float xAxisMin, xAxisMax;
		GetXAxisRange(out xAxisMin, out xAxisMax);
		float totalRange = xAxisMax - xAxisMin;
		float position = (timeStamp - xAxisMin) / totalRange;
		if (position < 0 || position > 1)
		{
			return;
		}

		// Example: session 0..1000 s, width 500, Size 50 gives windowPixels 1000. With the view
		// starting at 400 s, scrollOffset is 400 and a marker at 600 s gets baseline 200.
		float windowPixels = graphRect.width * 100 / horizontalScroll.Size;
		float scrollOffset = (horizontalScroll.getVisibleRange(xAxisMin, xAxisMax).Min - xAxisMin) / totalRange * windowPixels;
		float baseLine = position * windowPixels - scrollOffset;
		bool combined = false;

		// A relative interval is in seconds, clamped to the X range and converted to pixels; an
		// absolute one is used as pixels.
		if (!commentsMinimalIntervalIsAbsolute)
		{
			commentsMinimalAbsoluteInterval = Mathf.Clamp(commentsMinimalInterval, xAxisMin, xAxisMax) / totalRange * windowPixels;
		}
		else
		{
			commentsMinimalAbsoluteInterval = commentsMinimalInterval;
		}

		if (currentMarkerPlacement == MarkerPlacement.Vertical)
		{
			int heightDelta, descent;
			var size = CalcSize(name, commentsTextStyle.Internal, out heightDelta, out descent);
			size.y += descent;

			// The rect starts right of the marker line, one text height over, because the text is
			// rotated about that point. Its width is the graph height so the text can run all the
			// way up.
			var rect = new Rect(graphRect.x + Mathf.Round(baseLine + markerLineSize.x / 2) + size.y, graphRect.yMax, graphRect.height, size.y);
			if (rect.x - graphRect.x - size.y + scrollOffset < 0)
			{
				rect.x = graphRect.x + size.y;
			}
			else if (rect.x - graphRect.x + scrollOffset >= windowPixels)
			{
				rect.x = graphRect.x + windowPixels - scrollOffset - 1;
			}

			// A comment whose rotated footprint overlaps an existing one is merged into it, unless
			// that group already has the same name. The grown group is then re-placed.
			if (canCombineComments)
			{
				var rotatedRect = RotateRect90Degrees(rect);
				for (int i = 0; i < laidOutComments.Count; i++)
				{
					var comment = laidOutComments[i];
					if (!Calc.RectsIntersect(rotatedRect, RotateRect90Degrees(comment.Rect)))
					{
						continue;
					}

					var indexes = combinedStringsIndexes[i];
					for (int j = 0; j < indexes.Count; j++)
					{
						if (markers[indexes[j]].Name == name)
						{
							return;
						}
					}

					combinedStringsIndexes[i].Add(visibleCommentIndex);
					if (!string.IsNullOrEmpty(name))
					{
						commentsStrings[i] += "; " + name;
					}

					size = CalcSize(commentsStrings[i], commentsTextStyle.Internal, out heightDelta, out descent);
					size.y += descent;
					if (size.y > comment.Rect.height)
					{
						comment.Rect.height = size.y;
						comment.Rect.x = graphRect.x + Mathf.Round(comment.BaseLine + markerLineSize.x / 2) + size.y;
						if (comment.Rect.x - graphRect.x - size.y + scrollOffset < 0)
						{
							comment.Rect.x = graphRect.x + size.y;
						}
						else if (comment.Rect.x - graphRect.x + scrollOffset >= windowPixels)
						{
							comment.Rect.x = graphRect.x + windowPixels - scrollOffset - 1;
						}

						// Vertical is the graph-local upright footprint; the legend overlap test
						// uses it.
						comment.Vertical = comment.Rect;
						comment.Vertical.position -= graphRect.position;
						comment.Vertical.x -= comment.Rect.height;
						RotateRect90Degrees(ref comment.Vertical);
					}

					comment.ContentOffset = new Vector2(0, -descent);
					laidOutComments[i] = comment;
					return;
				}
			}

			commentsStrings.Add(name);

			var laidOutComment = LaidOutComment.Default;
			laidOutComment.Alignment = TextAnchor.UpperLeft;
			laidOutComment.Rect = rect;
			laidOutComment.BaseLine = baseLine;
			laidOutComment.Vertical = rect;
			laidOutComment.Vertical.position -= graphRect.position;
			laidOutComment.Vertical.x -= rect.height;
			RotateRect90Degrees(ref laidOutComment.Vertical);
			laidOutComment.ContentOffset = new Vector2(0, -descent);
			laidOutComments.Add(laidOutComment);

			combinedStringsIndexes.Add(new List<int> { visibleCommentIndex });
			return;
		}

		// Without staggering, a marker within the interval is merged into the first comment with
		// different text, on a new line.
		if (canCombineComments && !staggeredSingleLineComments)
		{
			for (int i = 0; i < laidOutComments.Count; i++)
			{
				var comment = laidOutComments[i];
				if (Mathf.Abs(baseLine - comment.BaseLine) < commentsMinimalAbsoluteInterval && name != commentsStrings[i])
				{
					if (!string.IsNullOrEmpty(name))
					{
						commentsStrings[i] += ";\r\n" + name;
					}
					combined = true;
					break;
				}
			}
		}
		else if (staggeredSingleLineComments)
		{
			// Staggered layout: start centered on the baseline at the top, and pin to an edge with
			// matching alignment if it would stick out.
			var size = string.IsNullOrEmpty(name)
				? Vector2.zero
				: commentsTextStyle.CalcSize(new GUIContent(name));

			var laidOutComment = LaidOutComment.Default;
			laidOutComment.Rect = new Rect(baseLine - size.x / 2, 0, size.x, size.y);
			laidOutComment.BaseLine = baseLine;
			if (laidOutComment.Rect.x + scrollOffset < 0)
			{
				laidOutComment.Rect.x = 0;
				laidOutComment.Alignment = TextAnchor.LowerLeft;
			}
			else if (laidOutComment.Rect.xMax + scrollOffset >= windowPixels)
			{
				laidOutComment.Rect.x = windowPixels - scrollOffset - laidOutComment.Rect.width - 1;
				laidOutComment.Alignment = TextAnchor.LowerRight;
			}

			bool fits = true;
			int combinedIndex = 0;
			for (int i = 0; i < laidOutComments.Count; i++)
			{
				var other = laidOutComments[i];
				var otherRect = other.Rect;
				if (!Calc.RectsIntersect(otherRect, laidOutComment.Rect))
				{
					continue;
				}

				// An overlapping neighbor within the interval is merged with this marker unless it
				// already has the name. The grown rect stays centered, the baseline is averaged,
				// and the check restarts over all comments.
				if (canCombineComments && !combined && Mathf.Abs(baseLine - other.BaseLine) < commentsMinimalAbsoluteInterval)
				{
					bool canCombine = true;
					var indexes = combinedStringsIndexes[i];
					for (int j = 0; j < indexes.Count; j++)
					{
						if (markers[indexes[j]].Name == name)
						{
							canCombine = false;
							break;
						}
					}

					if (canCombine)
					{
						combinedStringsIndexes[i].Add(visibleCommentIndex);
						if (!string.IsNullOrEmpty(name))
						{
							commentsStrings[i] += (multilineCombinedComments ? ";\r\n" : "; ") + name;
						}
						combined = true;

						var combinedSize = commentsTextStyle.CalcSize(new GUIContent(commentsStrings[i]));
						if (multilineCombinedComments)
						{
							float height = commentsTextStyle.lineHeight * combinedStringsIndexes[i].Count;
							otherRect.y = graphRect.y + graphRect.height - height;
							otherRect.height = height;
						}
						else
						{
							otherRect.height = combinedSize.y;
						}
						otherRect.x -= (combinedSize.x - otherRect.width) / 2;
						otherRect.width = combinedSize.x;

						laidOutComment.Rect = otherRect;
						laidOutComment.BaseLine = (laidOutComment.BaseLine + other.BaseLine) / 2;
						combinedIndex = i;

						if (laidOutComment.Rect.x + scrollOffset < 0)
						{
							laidOutComment.Rect.x = 0;
							laidOutComment.Alignment = TextAnchor.LowerLeft;
						}
						else if (laidOutComment.Rect.xMax + scrollOffset >= windowPixels)
						{
							laidOutComment.Rect.x = windowPixels - scrollOffset - laidOutComment.Rect.width - 1;
							laidOutComment.Alignment = TextAnchor.LowerRight;
						}

						// Check all comments again with the combined rect.
						i = -1;
						continue;
					}

					// Close but a duplicate name: the comment is dropped.
					fits = false;
					break;
				}

				// Otherwise move below the overlapping comment and start the check again; the
				// comment is dropped if it no longer fits in the graph.
				if (!combined || i != combinedIndex)
				{
					// Move below the overlapped comment and check all comments again.
					laidOutComment.Rect.y = Mathf.Ceil(otherRect.y + otherRect.height);
					if (laidOutComment.Rect.y + laidOutComment.Rect.height > graphRect.height)
					{
						fits = false;
						break;
					}
					i = -1;
				}
			}

			// A new comment adds one entry to each parallel list; a merge overwrites the merged
			// group's entry.
			if (!combined && fits)
			{
				laidOutComments.Add(laidOutComment);
				combinedStringsIndexes.Add(new List<int> { visibleCommentIndex });
				commentsStrings.Add(name);
			}
			else if (combined)
			{
				laidOutComments[combinedIndex] = laidOutComment;
			}
		}

		// Non-staggered comments end above the plotted data. The relative value 0..1 maps to
		// 0.3..0.8 of the height. Example: height 200 and value 0.5 give 0.55, so the rect is 90
		// px tall.
		if (!combined && !staggeredSingleLineComments)
		{
			float value = FindRangedMeasurementValue(timeStamp);
			if (value >= 0)
			{
				commentsStrings.Add(name);

				float minHeight = 0.3f;
				float maxHeight = 0.8f;
				value = Mathf.Lerp(minHeight, maxHeight, value);
				float valueHeight = value * graphRect.height;

				var rect = new Rect(baseLine - commentsMinimalAbsoluteInterval / 2, 0, commentsMinimalAbsoluteInterval, graphRect.height - valueHeight);
				var laidOutComment = LaidOutComment.Default;
				laidOutComment.Rect = rect;
				laidOutComment.BaseLine = rect.x + rect.width / 2;
				laidOutComments.Add(laidOutComment);
				combinedStringsIndexes.Add(new List<int> { visibleCommentIndex });
			}
		}
	}

	/// <summary>
	/// For each line, takes the first sample at or after the time relative to the Y range, and
	/// returns the largest, or -1 when no line has one.
	/// </summary>
	private float FindRangedMeasurementValue(float time)
	{
		var data = new SVSession.MeasurementData(session, new Range(time, session.GetEndTime()), isEditMode);
		float maxRelativeValue = -1;
		for (int i = 0; i < lines.Count; i++)
		{
			float? value = null;
			data.SetSamples(lines[i].SessionMeasurement.RawData);
			foreach (var sample in data)
			{
				if (sample.timestamp >= time)
				{
					value = sample.sample.value;
					break;
				}
			}

			if (!value.HasValue)
			{
				continue;
			}

			value = TransformY(lines[i], value.Value);
			if (!float.IsNaN(value.Value))
			{
				float relativeValue = (value.Value - minValue) / (maxValue - minValue);
				if (maxRelativeValue < relativeValue)
				{
					maxRelativeValue = relativeValue;
				}
			}
		}
		return maxRelativeValue;
	}

	/// <summary>
	/// In edit mode, adds one remove button per comment group that contains a subsession marker.
	/// The button goes right of the baseline under the text. With text hidden or vertical comments
	/// it moves to the top, and for vertical comments to the left of the line, clear of the rotated
	/// text.
	/// </summary>
	private void LayoutRemoveMarkerButtons()
	{
		if (!IsEditMode)
		{
			return;
		}

		removeMarkerButtons = new List<RemoveMarkerButton>();
		var buttonSize = new Vector2(10, 10);
		var buttonMargin = new Vector2(5, 5);

		for (int i = 0; i < laidOutComments.Count; i++)
		{
			// Only section markers can be removed.
			int markerIndex = -1;
			foreach (int index in combinedStringsIndexes[i])
			{
				if (markers[index].IsSubsession)
				{
					markerIndex = index;
					break;
				}
			}

			if (markerIndex == -1)
			{
				continue;
			}

			var button = new RollButton(RollButton.Type.Default, "");
			button.SetImages("gui/MainMenu/symbol-x", "gui/MainMenu/symbol-x", false);
			float buttonX = Mathf.Min(laidOutComments[i].BaseLine + buttonMargin.x, graphRect.width - buttonSize.x - buttonMargin.x);
			button.rect = new Rect
			{
				x = buttonX,
				y = laidOutComments[i].Rect.yMax + buttonMargin.y,
				width = buttonSize.x,
				height = buttonSize.y
			};

			if (!showMarkerText || currentMarkerPlacement == MarkerPlacement.Vertical)
			{
				button.rect.y = buttonMargin.y;
				if (currentMarkerPlacement == MarkerPlacement.Vertical)
				{
					button.rect.x = Mathf.Max(laidOutComments[i].BaseLine - buttonMargin.x - buttonSize.x, buttonMargin.x);
				}
			}

			button.Build();
			removeMarkerButtons.Add(new RemoveMarkerButton { markerIndex = markerIndex, button = button });
		}
	}

	/// <summary>
	/// No lines means nothing to plot; many layout and drawing paths use a placeholder then.
	/// </summary>
	public bool Empty
	{
		get { return lines.Count == 0; }
	}

	public int LineCount
	{
		get { return lines.Count; }
	}

	/// <summary>
	/// A copy is stored and sorted, so later changes to the caller's array have no effect. null
	/// disables the filter.
	/// </summary>
	public string[] CommentsToIgnore
	{
		get { return commentsToIgnore; }
		set
		{
			if (value != null)
			{
				// Sorted for binary search.
				commentsToIgnore = (string[])value.Clone();
				Array.Sort(commentsToIgnore);
				return;
			}
			commentsToIgnore = value;
		}
	}

	/// <summary>
	/// Frees both textures and restores the cursor. OnEnable queues a full layout, so the textures
	/// are recreated.
	/// </summary>
	private void OnDisable()
	{
		if (plotTexture != null)
		{
			Object.Destroy(plotTexture);
			plotTexture = null;
		}
		if (gridTexture != null)
		{
			Object.Destroy(gridTexture);
			gridTexture = null;
		}
		if (wasCursorChanged)
		{
			TeldeTix.Cursor.Instance.CurrentType = TeldeTix.Cursor.TypeEnum.Default;
			wasCursorChanged = false;
		}
	}

	private void OnEnable()
	{
		layoutFlags = LayoutFlags.All;
	}

	/// <summary>
	/// Shared background built by blending a loaded texture towards white, 0.9 for high contrast
	/// and 0.5 otherwise. Example: a channel of 0.2 at 0.5 becomes 0.6. Rebuilt only when the
	/// scheme changes; GetPixel needs a readable source texture.
	/// </summary>
	public static Texture BackgroundTexture
	{
		get
		{
			var colorScheme = FixedColorScheme ?? SVClient.instance.GraphColorScheme;
			if (graphBGtexture == null || bgTextureStyle != colorScheme)
			{
				graphBGtexture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMTopLeftBackground");

				// Lighten the background.
				float whiteness = colorScheme == GraphColorSchemes.SchemeType.HighContrast ? 0.9f : 0.5f;
				if (whiteness > 0)
				{
					var texture = new Texture2D(graphBGtexture.width, graphBGtexture.height, TextureFormat.ARGB32, false);
					for (int y = 0; y < graphBGtexture.height; y++)
					{
						for (int x = 0; x < graphBGtexture.width; x++)
						{
							texture.SetPixel(x, y, Color.Lerp(graphBGtexture.GetPixel(x, y), Color.white, whiteness));
						}
					}
					texture.Apply();
					graphBGtexture = texture;
					bgTextureStyle = colorScheme;
				}
			}
			return graphBGtexture;
		}
	}

	// Empty until a layout succeeds (DoLayout fails until GUIStyleStore's first OnGUI), but render draws them every pass.
	private List<LaidOutComment> laidOutComments = new List<LaidOutComment>();

	/// <summary>
	/// Index i of commentsStrings, laidOutComments and combinedStringsIndexes describes the same
	/// comment group.
	/// </summary>
	private List<string> commentsStrings = new List<string>();
	/// <summary>
	/// Caller-owned list set by SetSessionMarkers and edited in place by drags and removals;
	/// indices in comment groups refer to it.
	/// </summary>
	private IList<SVSession.SessionMarker> markers;

	/// <summary>
	/// For each comment group, the indices in markers of the markers merged into it.
	/// </summary>
	private IList<IList<int>> combinedStringsIndexes;
	private IPlotGraphExternalAxis externalXAxis;

	private string[] commentsToIgnore = null;
	private SessionReview.Summary sessionSummary = null;

	/// <summary>
	/// Layout of one comment group. Rect is graph-local for horizontal and absolute for vertical
	/// placement. BaseLine is the marker's graph-local x, Vertical is the upright footprint and
	/// MarkerLine is its line rect.
	/// </summary>
	private struct LaidOutComment
	{
		public Rect Rect;
		public TextAnchor Alignment;
		public float BaseLine;
		public Rect Vertical;
		public Vector2 ContentOffset;

		public Rect MarkerLine;

		public static LaidOutComment Default
		{
			get { return new LaidOutComment { Alignment = TextAnchor.LowerCenter }; }
		}
	}

    /// <summary>
    /// Yields visible markers with timestamps moved onto the artifact-free time axis. Each artifact
    /// section that ends before a marker adds its duration to the offset subtracted from the
    /// marker. The range search stops at the first marker past a bound, so markers must be ordered
    /// by TimeStamp.
    /// </summary>
    public class MarkersEnumerator : IEnumerator<MarkersEnumerator.Marker>
	{
		public struct Marker
		{
			public int index;
			public SVSession.SessionMarker marker;
		}

		private Nullable<Marker> currentMarker = null;

		private IList<SVSession.SessionMarker> markers;
		int position = -1;

		private IEnumerable<SVSession.ArtifactDataSection> artifactSections;
		private IEnumerator<SVSession.ArtifactDataSection> currentArtifactSection;

        private float timeOffset;
        private int startPoint;
        private int endPoint;
        public string[] commentsToIgnore;

		/// <summary>
		/// A null session leaves no markers, so the enumeration is empty. When showArtifacts is
		/// true no sections are loaded and no offsets apply, matching the X axis in edit mode.
		/// </summary>
		public MarkersEnumerator(SVSession session, IList<SVSession.SessionMarker> markers, Range timestampsRange, bool showArtifacts = false, string[] commentsToIgnore = null)
		{
			List<float> timestamps = null;

			if (session != null)
			{
				timestamps = session.GetTimeStamps();

				this.markers = markers;
				this.artifactSections = showArtifacts ? null : session.ArtifactSections;
				this.commentsToIgnore = commentsToIgnore;
			}

			InitRange(timestamps, timestampsRange);
			Reset();
		}

		/// <summary>
		/// Converts the requested range, given in artifact-free time, into a window [startPoint,
		/// endPoint) of marker indices. An empty range keeps every marker.
		/// </summary>
		private void InitRange(List<float> timestamps, Range timestampsRange)
        {
		    startPoint = 0;
		    endPoint = markers != null ? markers.Count : 0;

		    if ((markers != null) && (timestamps != null) && (timestampsRange.Type != RangeType.Empty))
		    {
		        InitArtifactsEnumerator();
		        float min = Mathf.Min(timestampsRange.Min, timestampsRange.Max);
		        float max = Mathf.Max(timestampsRange.Min, timestampsRange.Max);

		        // Walks the timestamps, adding artifact durations, until the adjusted time reaches
		        // min. If none does, startPoint = Count and nothing is yielded.
		        position = 0;
		        float begin;
		        while (position < timestamps.Count)
		        {
                    float current = timestamps[position];
		            while ((currentArtifactSection != null)
		                && (currentArtifactSection.Current.EndTime <= current))
		            {
		                timeOffset += currentArtifactSection.Current.Duration;
                        if (!currentArtifactSection.MoveNext())
                        {
                            currentArtifactSection = null;
                        }
		            }

		            if (current - timeOffset >= min)
		            {
		                break;
		            }
                    position++;
		        }

		        if (position >= timestamps.Count)
		        {
		            startPoint = markers.Count;
		            return;
		        }

		        // The window starts one sample early, so a marker just before the first visible
		        // sample is kept.
		        if ((position > 0) && (position < timestamps.Count) && (timestamps[position] > min))
		        {
		            begin = timestamps[position - 1];
		        }
		        else
		        {
		            begin = timestamps[position];
		        }

		        // Continues the walk until the adjusted time reaches max; the raw timestamp
		        // reached is the window's end.
		        float now;
		        do
		        {
		            now = timestamps[position];
		            while ((currentArtifactSection != null)
		                && (currentArtifactSection.Current.EndTime <= now))
		            {
		                timeOffset += currentArtifactSection.Current.Duration;
                        if (!currentArtifactSection.MoveNext())
                        {
                            currentArtifactSection = null;
                        }
		            }
		            
                    if (now - timeOffset >= max)
		            {
		                break;
		            }

                    position++;
		        }
		        while (position < timestamps.Count);

		        float end = timestamps[Mathf.Min(timestamps.Count - 1, position)];

		        // Markers with begin <= TimeStamp <= end form the window.
		        position = 0;
		        while ((position < markers.Count)
		            && (markers[position].TimeStamp < begin))
		        {
		            position++;
		        }
		        startPoint = position;

		        while ((position < markers.Count)
		            && (markers[position].TimeStamp <= end))
		        {
		            position++;
		        }
		        endPoint = position;
		    }
		}

		/// <summary>
		/// Advances to the next marker that CanShowCurrentMarker accepts, adding the duration of
		/// each artifact section passed on the way.
		/// </summary>
		public bool MoveNext()
		{
		    currentMarker = null;
			position++;

		    while (position < endPoint)
		    {
                // Skip artifacts and remove time offset from remaining sections - it has been already applied to markers.
                float currentMarkerTimeStamp = markers[position].TimeStamp;
                while ((currentArtifactSection != null)
                       && (currentArtifactSection.Current.EndTime <= currentMarkerTimeStamp))
                {
                    timeOffset += currentArtifactSection.Current.Duration;
                    if (!currentArtifactSection.MoveNext())
                    {
                        currentArtifactSection = null;
                    }
                }

                if (CanShowCurrentMarker())
                {
                    break;
                }

                ++position;
            }

            return markers != null && (position < Mathf.Min(endPoint, markers.Count));
		}

		/// <summary>
		/// Hides ignored and Removed markers. Markers before the current section are shown minus
		/// the offset. Inside a section, only subsession and feedback-change markers are shown,
		/// pinned to the section start.
		/// </summary>
		private bool CanShowCurrentMarker()
		{
		    bool Result = false;

		    if (commentsToIgnore != null && commentsToIgnore.Contains(markers[position].Name)
		        || markers[position].State == SVSession.SessionMarker.MarkerState.Removed)
		    {
                Result = false;
		    }
		    else if (currentArtifactSection == null || markers[position].TimeStamp < currentArtifactSection.Current.StartTime)
		    {
		        var marker = markers[position];
		        marker.TimeStamp -= timeOffset;
		        currentMarker = new Marker {index = position, marker = marker};

		        Result = true;
		    }
		    else if (currentArtifactSection != null)
		    {
		        if (currentArtifactSection.Current.Contains(markers[position].TimeStamp)
		            && (markers[position].IsSubsession || markers[position].Name.StartsWith("Feedback changed from")))
		        {
		            var marker = markers[position];
		            marker.TimeStamp = currentArtifactSection.Current.StartTime - timeOffset;
		            currentMarker = new Marker {index = position, marker = marker};
		            Result = true;
		        }
		    }

		    return Result;
		}

		/// <summary>
		/// Restarts from just before the window with no offset and the first artifact section.
		/// </summary>
		public void Reset()
		{
			position = startPoint - 1;
            timeOffset = 0;
			InitArtifactsEnumerator();
		}

	    private void InitArtifactsEnumerator()
	    {
	        if (artifactSections != null)
	        {
	            currentArtifactSection = artifactSections.GetEnumerator();
	            if (!currentArtifactSection.MoveNext())
	            {
	                currentArtifactSection = null;
	            }
	        }
	        else
	        {
	            currentArtifactSection = null;
	        }
	    }

	    public void Dispose()
		{
		}

		object IEnumerator.Current
		{
			get { return Current; }
		}

		/// <summary>
		/// Valid only after MoveNext returned true; otherwise it throws.
		/// </summary>
		public Marker Current
		{
			get
			{
				if ((markers == null) || (position < startPoint) || (position >= Mathf.Min(endPoint, markers.Count)))
				{
					throw new InvalidOperationException();
				}
				return currentMarker.Value;
			}
		}
	}

    /// <summary>
    /// Each enumeration creates a fresh MarkersEnumerator, so the collection can be walked
    /// repeatedly. An empty Range means all markers.
    /// </summary>
    public class SessionMarkers : IEnumerable<MarkersEnumerator.Marker>
	{
		private SVSession session;
		private bool showArtifacts;
		private Range timestampsRange;
		private IList<SVSession.SessionMarker> markers;

		public SessionMarkers(SVSession session, IList<SVSession.SessionMarker> markers, bool showArtifacts = false)
			: this(session, markers, new Range(), showArtifacts)
		{
		}

		public SessionMarkers(SVSession session, IList<SVSession.SessionMarker> markers, Range timestampsRange, bool showArtifacts = false)
		{
		    this.session = session;
		    this.showArtifacts = showArtifacts;
		    this.timestampsRange = timestampsRange;
		    this.markers = markers;
		}

        public IEnumerator<MarkersEnumerator.Marker> GetEnumerator()
		{
            return new MarkersEnumerator(session, markers, timestampsRange, showArtifacts);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	/// <summary>
	/// Built from the current bounds; it is reversed when minValue &gt; maxValue.
	/// </summary>
	public TeldeTix.Math.Range YAxisRange { get { return new TeldeTix.Math.Range(minValue, maxValue); } }
    /// <summary>
    /// These types get "%" units, and FixTrendValue keeps a zero Change for them instead of
    /// recomputing it.
    /// </summary>
    public static bool IsPercentToTargetLikeMeasurement(MeasurementsType measureType)
    {
        return (measureType == MeasurementsType.ArousalActivation)
            || (measureType == MeasurementsType.ArousalRelaxation)
            || (measureType == MeasurementsType.Valence)
            || (measureType == MeasurementsType.Relaxation)
            || (measureType == MeasurementsType.EMGAuto)
            || (measureType == MeasurementsType.EMGAutoTensing)
            || (measureType == MeasurementsType.TempAuto)
            || (measureType == MeasurementsType.PercentToTarget)
            || (measureType == MeasurementsType.SpO2);
    }

    public static Range CalculateYAxisRange(SVSession session, MeasurementsType measureType, SessionReview.Summary sessionSummary, bool useTrends, params UserNumber[] users)
    {
        bool dummyFixedRange;
        return CalculateYAxisRange(session, measureType, sessionSummary, useTrends, out dummyFixedRange, users);
    }

	/// <summary>
	/// Union of per-user ranges for one type. Users missing from the session are skipped.
	/// fixedRange is true only when exactly one user contributed a fixed range.
	/// </summary>
	public static Range CalculateYAxisRange(SVSession session, MeasurementsType measureType, SessionReview.Summary sessionSummary, bool useTrends, out bool fixedRange, params UserNumber[] users)
	{
		fixedRange = false;

		if (session == null)
		{
			return new Range();
		}

		var actualUsers = new List<UserNumber>();
		CollectUserNumbers(session, measureType, actualUsers);
		if (actualUsers.Count == 0)
		{
			return new Range();
		}

		if ((users != null) && (users.Length > 0))
		{
			actualUsers.Sort();
		}

		float? max = null;
		float? min = null;

		int numRangesFound = 0;
		{
			int numUsers = (users != null) && (users.Length > 0)
				? users.Length
				: actualUsers.Count;

			for (int i = 0; i < numUsers; i++)
			{
				UserNumber user;

				if (users != null && users.Length > 0)
				{
					user = users[i];
					int userIndex = actualUsers.BinarySearch(user);
					if (userIndex < 0)
					{
						continue;
					}
				}
				else
				{
					user = actualUsers[i];
				}

				bool dataPercented;
				var ranges = CalculateYAxisRange(session, measureType, user, sessionSummary, useTrends, out dataPercented);
				if (ranges.Type != RangeType.Empty)
				{
					max = max != null
						? Mathf.Max(max.Value, ranges.Max)
						: ranges.Max;

					min = min != null
						? Mathf.Min(min.Value, ranges.Min)
						: ranges.Min;

					fixedRange = dataPercented;
					numRangesFound++;
				}
			}
		}

		if ((max != null) && (min != null))
		{
			if (numRangesFound > 1)
			{
				fixedRange = false;
			}
			return new Range(min.Value, max.Value);
		}

	    return new Range();
	}

    /// <summary>
    /// Union over every type and user. A fixed percent range becomes 0..1, because such lines are
    /// plotted through TransformY&lt;T&gt; as positions in their own range.
    /// </summary>
    public static Range CalculateYAxisRange(SVSession session, MeasurementsType[] measurementTypes, SessionReview.Summary sessionSummary, bool useTrends, params UserNumber[] users)
    {
		if ((session == null) || (measurementTypes == null) || (measurementTypes.Length == 0))
		{
			return new Range();
		}

		var actualUsers = new List<UserNumber>();

        float? max = null;
        float? min = null;
        for (int m = 0; m < measurementTypes.Length; m++)
        {
	        var measureType = measurementTypes[m];
	        actualUsers.Clear();
	        CollectUserNumbers(session, measureType, actualUsers);
			if (actualUsers.Count == 0)
			{
				continue;
			}

	        if ((users != null) && (users.Length > 0))
	        {
		        actualUsers.Sort();
	        }

	        int numUsers = (users != null) && (users.Length > 0) ? users.Length : actualUsers.Count;
            for (int i = 0; i < numUsers; i++)
            {
	            UserNumber user;
	            if ((users != null) && (users.Length > 0))
	            {
					user = users[i];
					int userIndex = actualUsers.BinarySearch(user);
					if (userIndex < 0)
					{
						continue;
					}
	            }
	            else
	            {
		            user = actualUsers[i];
	            }

                bool fixedRange;
				var ranges = CalculateYAxisRange(session, measureType, user, sessionSummary, useTrends, out fixedRange);
				if (ranges.Type != RangeType.Empty)
				{
					if (fixedRange)
					{
						bool isDataPercented;
						string dummyUnits;
						GetYAxisCharacteristics(session, measureType, user, out isDataPercented, out dummyUnits);
						if (isDataPercented)
						{
							ranges = new Range(0, 1);
						}
					}

					max = max != null
						? Mathf.Max(max.Value, ranges.Max)
						: ranges.Max;

					min = min != null
						? Mathf.Min(min.Value, ranges.Min)
						: ranges.Min;
				}
			}
        }

        if ((max != null) && (min != null))
        {
            return new Range(min.Value, max.Value);
        }

        return new Range();
    }

	/// <summary>
	/// One user's range. Percent and fixed-type presets return early with fixedRange true, as does
	/// a measurement without trends. Other ranges come from the Min and Max trends or the raw data
	/// and end with fixedRange false.
	/// </summary>
	public static Range CalculateYAxisRange(SVSession session, MeasurementsType measureType, UserNumber userNumber, SessionReview.Summary sessionSummary, bool useTrends, out bool fixedRange)
	{
		fixedRange = false;

		if (session == null)
		{
			return new Range();
		}
		if (userNumber == UserNumber.Invalid)
		{
			return new Range();
		}

		var id = GetMeasurementId(measureType, userNumber);
		if (string.IsNullOrEmpty(id))
		{
			return new Range();
		}

		SVSession.ScalarMeasurement measurement;
		if (!session.TryGetMeasurement(id, out measurement))
		{
			return new Range();
		}

		fixedRange = true;
		bool isRawValueMeasurement = measureType == MeasurementsType.RawSmoothness
			|| measureType == MeasurementsType.EMGAbsolute
			|| measureType == MeasurementsType.EMGAbsoluteChannel2
			|| measureType == MeasurementsType.EMGRaw
			|| measureType == MeasurementsType.EMGRawChannel2
			|| measureType == MeasurementsType.EMGRMS;
		// Raw-value types ignore the IsPercent flag; pacer and respiration are always 0..1.
		if ((!isRawValueMeasurement && measurement.IsPercent)
			|| measureType == MeasurementsType.Pacer
			|| measureType == MeasurementsType.Respiration
			|| measureType == MeasurementsType.RespirationSecondaryBelt)
		{
			return new Range(0, 1);
		}

		if (measureType == MeasurementsType.Valence)
			return new Range(-1, 1);

		if (measureType == MeasurementsType.Relaxation)
			return new Range(-1, 1);

		if (measureType == MeasurementsType.ArousalActivation)
			return new Range(-1, 1);

		// Reversed on purpose, so the Y axis runs from 1 at the bottom to -1 at the top.
		if (measureType == MeasurementsType.ArousalRelaxation)
			return new Range(1, -1); // towards negative

		if ((measurement.Trends == null))
		{
			return new Range(0, 1);
		}

		float? localMinValue = null;
		float? localMaxValue = null;

		// A PercentToTarget with a summary uses raw trend values and the rescaling further down.
		var isSummaryMeasurement = (measureType == MeasurementsType.PercentToTarget) && (sessionSummary != null);
		if (useTrends)
		{
			foreach (SessionTrend trend in measurement.Trends)
			{
				// Min and Max swap when the measurement is reversed, and swap again when the
				// transform reverses order. Example: Min 10 and Max 20 breaths/min give max
				// ceil(6) and min floor(3), so 3..6.
				if (trend.ID == "Min")
				{
					if (!measurement.Reverse)
					{
						if (isSummaryMeasurement)
						{
							localMinValue = trend.Value;
						}
						else
					{
						bool reversedRange;

						float value = TransformY(measureType, trend.Value, out reversedRange);
						if (!float.IsNaN(value))
						{
							if (!reversedRange)
							{
								localMinValue = Mathf.Floor(value);
							}
							else
							{
								localMaxValue = Mathf.Ceil(value);
							}
						}
					}
					}
					else
					{
						if (isSummaryMeasurement)
						{
							localMaxValue = trend.Value;
						}
						else
					{
						bool reversedRange;

						float value = TransformY(measureType, trend.Value, out reversedRange);
						if (!float.IsNaN(value))
						{
							if (!reversedRange)
							{
								localMaxValue = Mathf.Ceil(value);
							}
							else
							{
								localMinValue = Mathf.Floor(value);
							}
						}
					}
					}
				}
				if (trend.ID == "Max")
				{
					if (!measurement.Reverse)
					{
						if (isSummaryMeasurement)
						{
							localMaxValue = trend.Value;
						}
						else
					{
						bool reversedRange;

						float value = TransformY(measureType, trend.Value, out reversedRange);
						if (!float.IsNaN(value))
						{
							if (!reversedRange)
							{
								localMaxValue = Mathf.Ceil(value);
							}
							else
							{
								localMinValue = Mathf.Floor(value);
							}
						}
					}
					}
					else
					{
						if (isSummaryMeasurement)
						{
							localMinValue = trend.Value;
						}
						else
					{
						bool reversedRange;

						float value = TransformY(measureType, trend.Value, out reversedRange);
						if (!float.IsNaN(value))
						{
							if (!reversedRange)
							{
								localMinValue = Mathf.Floor(value);
							}
							else
							{
								localMaxValue = Mathf.Ceil(value);
							}
						}
					}
					}
				}
			}
		}
		else
		{
			if (isSummaryMeasurement)
			{
				localMinValue = 0;
				localMaxValue = 1;
			}
			else
			{
			// Without trends, the raw samples are scanned for their transformed min and max.
			foreach (var sample in measurement.RawData)
			{
				bool dummyReversed;
				float value = TransformY(measureType, sample.value, out dummyReversed);
				if (!float.IsNaN(value))
				{
					if ((localMinValue == null) && (localMaxValue == null))
					{
						localMaxValue = localMinValue = value;
					}

					if (value < localMinValue)
					{
						localMinValue = value;
					}
					else if (value > localMaxValue)
					{
						localMaxValue = value;
					}
				}
			}
		}
		}

		// No usable value returns 0..1 with fixedRange still true.
		if ((localMinValue == null) || (localMaxValue == null))
		{
			return new Range(0, 1);
		}

		// Seconds-per-breath ranges are widened to cover at least 5..12. Example: trends 3.2..9.7
		// give 3..10, widened to 3..12.
		if (measureType == MeasurementsType.SecondsPerBreath)
		{
			if (localMinValue.Value > 5)
			{
				localMinValue = 5;
			}
			if (localMaxValue.Value < 12)
			{
				localMaxValue = 12;
			}
		}
		else if (measureType == MeasurementsType.HeartRate)
		{
			// Heart rate is kept within 0..300.
			if (localMinValue.Value < 0)
			{
				localMinValue = 0;
			}
			if (localMaxValue.Value > 300)
			{
				localMaxValue = 300;
			}
		}

		// Rescales using the summary's percent-to-target min and max, treating the trend values as
		// readings at those positions. With V(p) = N + p(M - N), V(min) = Lmin and V(max) = Lmax
		// are solved for the range N..M.
		if (isSummaryMeasurement)
		{
			var max = sessionSummary[SessionStatistics.StatisticType.PercentToTargetMax];
			var min = sessionSummary[SessionStatistics.StatisticType.PercentToTargetMin];
			isSummaryMeasurement = false;
			if ((max != null) && (min != null))
			{
                if (Mathf.Approximately(max.Value, min.Value))
                {
                    Debug.LogError("Invalid percentToTargetMax and percentToTargetMin");
                }
                else
                {
                    // Equals max - min. Example: Lmin 20 at 0.2 and Lmax 60 at 0.6 give m = (48 -
                    // 8) / 0.4 = 100 and a new min of (60 - 60) / 0.4 = 0, so the range is 0..100.
                    var sqOverFq = max.Value * (1 - min.Value) - min.Value * (1 - max.Value);
				var m = (localMaxValue.Value * (1 - min.Value) - localMinValue.Value * (1 - max.Value)) / sqOverFq;

					if (max.Value < 1f)
				{
					localMinValue = (localMaxValue.Value - max.Value * m) / (1 - max.Value);
				}
				else
				{
					localMinValue = (localMinValue.Value - min.Value * m) / (1 - min.Value);
				}
				localMaxValue = m;
				isSummaryMeasurement = true;

                    float roundLocalMaxValue = (float)System.Math.Truncate(localMaxValue.Value);
                    float roudLocalMinValue = (float)System.Math.Truncate(localMinValue.Value);
                    float epsilon = 1e-5f;

                    // Values within 1e-5 of a whole number are snapped to it, so labels avoid
                    // float noise.
                    if (Mathf.Abs(localMaxValue.Value - roundLocalMaxValue) <= epsilon)
                    localMaxValue = roundLocalMaxValue;
                    if (Mathf.Abs(localMinValue.Value - roudLocalMinValue) <= epsilon)
                    localMinValue = roudLocalMinValue;
				}
			}

			// Missing or equal summary stats fall back to integer rounding of the trend range.
			if (!isSummaryMeasurement)
			{
				localMinValue = Mathf.Floor(localMinValue.Value);
				localMaxValue = Mathf.Ceil(localMaxValue.Value);
			}
		}

		fixedRange = false;
		return new Range(localMinValue.Value, localMaxValue.Value);
	}

	public IEnumerable<uint> YAxisZoomFixedValues
	{
		get { return verticalScroll.ZoomFixedValues; }
		set { verticalScroll.ZoomFixedValues = value; }
	}

	public float YAxisZoomValue
	{
		get { return verticalScroll.ZoomValue; }
		set { verticalScroll.ZoomValue = value; }
	}

	public float YAxisDefaultZoomValue
	{
		get { return verticalScroll.DefaultZoomValue; }
		set { verticalScroll.DefaultZoomValue = value; }
	}

	/// <summary>
	/// Stores the levels with IsPercent resolved from the default; they are applied on the next
	/// DoLayout that runs Other.
	/// </summary>
	public Zoom.Setup ZoomSetup
	{
		set
		{
			yAxisZoomLevels = value.ToEnumerable();
			yAxisDefaultZoomLevel = value.DefaultLevel;
			yAxisDefaultZoomLevel.IsPercent = value.DefaultLevel.IsPercent.GetValueOrDefault(value.DefaultIsPercent);
			yAxisZoomLevelsValidForRange = value.IsValidForRange;
			yAxisZoomLevelsChanged = true;
		}
	}

	/// <summary>
	/// Percent levels pass through truncated. Absolute levels become the ceiling of their share of
	/// the Y span. Example: span 200 and level 50 give 25. Shares outside (0, 1] are logged and
	/// give null.
	/// </summary>
	private static uint? FixYAxisZoomLevel(float yAxisMin, float yAxisMax, Zoom.Level level)
	{
		if (level.IsPercent.Value)
		{
			return (uint)level.Value;
		}

		level.Value = level.Value / (yAxisMax - yAxisMin);
		if (level.Value <= 0)
		{
			Debug.LogError("newZoomLevel <= 0");
			return null;
		}
		if (level.Value > 1)
		{
			Debug.LogError("newZoomLevel > 1");
			return null;
		}

		return (uint)Mathf.Ceil(level.Value * 100);
	}

	/// <summary>
	/// Converts the zoom setup to scroll percentages, using the bounds at full zoom. Skips it if
	/// the setup's validator rejects the range. Setting the default scrolls to Value 0, which for
	/// the vertical bar is the bottom.
	/// </summary>
	private void SetYAxisZoomLevels()
	{
		if (yAxisZoomLevels == null)
		{
			return;
		}

		bool isDataPercented;
		string suffix;
		GetYBounds(100, out isDataPercented, out suffix);

		var range = new Range(minValue, maxValue);
		if ((yAxisZoomLevelsValidForRange != null) && !yAxisZoomLevelsValidForRange(range))
		{
			return;
		}

		var converted = new List<uint>();
		foreach (var level in yAxisZoomLevels)
		{
			var gui = FixYAxisZoomLevel(minValue, maxValue, level);
			if (gui != null)
			{
				converted.Add(gui.Value);
			}
		}
		verticalScroll.ZoomFixedValues = converted;

		var defaultGui = FixYAxisZoomLevel(minValue, maxValue, yAxisDefaultZoomLevel);
		if (defaultGui != null)
		{
			verticalScroll.DefaultZoomValue = defaultGui.Value;
			verticalScroll.Value = 0;
		}
	}

	/// <summary>
	/// Moves the graph, scrollbars, mark and labels by the same delta without a layout. Legend and
	/// horizontal comment rects are graph-local and move with it.
	/// </summary>
	public Vector2 Position
	{
		get
		{
			return mainRect.position;
		}
		set
		{
			// Put the graph rect back where it was - it's always at the same offset.
			graphRect.x = Mathf.Floor(value.x + (graphRect.x - mainRect.x));
			graphRect.y = Mathf.Floor(value.y + (graphRect.y - mainRect.y));
			horizontalScroll.Position = new Vector2(graphRect.x, graphRect.y + graphRect.height + 1);
			verticalScroll.Position = new Vector2(graphRect.x + graphRect.width + 1, graphRect.y);

			if (markRect.height > 0)
			{
				markRect.x = Mathf.Floor(value.x + (markRect.x - mainRect.x));
				markRect.y = Mathf.Floor(value.y + (markRect.y - mainRect.y));
			}

			// Shift axes labels to be in the same place.
			if (showAxisYLabels)
			{
				for (int i = 0; i < numLabelsAxisY; i++)
				{
					labelAxisYRect[i].x = value.x + (labelAxisYRect[i].x - mainRect.x);
					labelAxisYRect[i].y = value.y + (labelAxisYRect[i].y - mainRect.y);
				}
			}
			if (showAxisXLabels)
			{
				if (numLabelsAxisX > 0)
				{
					if (typeAxisX == AxisXLabelType.AutoTimeStamps)
					{
						for (int i = 0; i < numLabelsAxisX; i++)
						{
							labelAxisXRect[i].x = value.x + (labelAxisXRect[i].x - mainRect.x);
							labelAxisXRect[i].y = value.y + (labelAxisXRect[i].y - mainRect.y);
						}
					}
					else if (typeAxisX == AxisXLabelType.AutoSessionDateAndDuration)
					{
						labelAxisXRect[0].x = value.x + (labelAxisXRect[0].x - mainRect.x);
						labelAxisXRect[0].y = value.y + (labelAxisXRect[0].y - mainRect.y);
					}
				}
			}

			mainRect.position = value;
		}
	}

	private FontProvider fontProvider;
	/// <summary>
	/// null selects the default provider. All fonts are refreshed, legend entries flagged for
	/// measuring, and a full layout queued.
	/// </summary>
	public FontProvider FontProvider
	{
		get { return fontProvider; }
		set
		{
			fontProvider = value ?? Calc.DefaultFontProvider;

			if (axisLabelStyleY != null)
			{
				axisLabelStyleY.font = fontProvider.GetFont(showYAxisLabelsUnits && showAxisXLabels ? 12 : 14);
			}
			if (axisLabelStyleX != null)
			{
				axisLabelStyleX.font = fontProvider.GetFont(14);
			}
			if (commentsTextStyle != null)
			{
				commentsTextStyle.font = fontProvider.GetFont(16);
			}

			legendStyle.font = fontProvider.GetFont(legendFontSize);
			if (LegendAllowedToShow)
			{
				for (int i = 0; i < lines.Count; i++)
				{
					var line = lines[i];
					if ((line.Legend != null) && !string.IsNullOrEmpty(line.Legend.text))
					{
						line.LegendNeedsLayout = true;
					}

					lines[i] = line;
				}
			}

			markerLineStyle.font = fontProvider.GetFont(32);
			layoutFlags = LayoutFlags.All;
		}
	}

	/// <summary>
	/// Resets any drag and relayouts. The X range then includes or drops artifact time, because
	/// GetXAxisRange uses !isEditMode. Line data ranges from init keep the earlier mode until init
	/// runs again.
	/// </summary>
	public bool IsEditMode
	{
		get { return isEditMode; }
		set
		{
			if (isEditMode != value)
			{
				isEditMode = value;
				wasMouseButtonPressed = false;
				layoutFlags = LayoutFlags.All;
			}
		}
	}

	private void GetXAxisRange(out float min, out float max)
	{
	    GetXAxisRange(session, out min, out max, !isEditMode);
	}

    /// <summary>
    /// First and last timestamps. With fixRange the total artifact duration is taken off the end.
    /// Example: 0..600 with 60 s of artifacts gives 0..540.
    /// </summary>
    public static void GetXAxisRange(SVSession session, out float min, out float max, bool fixRange)
    {
        min = max = 0.0f;
        List<float> timestamps = session.GetTimeStamps();        
        if (timestamps.Count > 0)
        {
            min = timestamps.First();
            max = timestamps.Last();
            if (fixRange)
            {
                max -= session.GetArtifactsDuration();
            }
        }
    }

	/// <summary>
	/// The list is kept by reference and edited in place by drag and remove.
	/// </summary>
	public void SetDataArtifacts(List<SVSession.ArtifactDataSection> artifacts)
	{
		this.artifacts = artifacts;
		layoutFlags |= LayoutFlags.Artifacts;
	}

	public void SetSessionMarkers(List<SVSession.SessionMarker> markers)
	{
		this.markers = markers;
		layoutFlags |= LayoutFlags.Markers;
	}

	private MarkerPlacement currentMarkerPlacement = MarkerPlacement.Horizontal;
    public enum MarkerPlacement
    {
		Horizontal,
		Vertical
    }

    /// <summary>
    /// Vertical comments clip and do not wrap; horizontal ones wrap and overflow.
    /// </summary>
    public MarkerPlacement CurrentMarkerPlacement
	{
		get { return currentMarkerPlacement; }
		set
		{
			if (currentMarkerPlacement == value)
			{
				return;
			}
			currentMarkerPlacement = value;
			if (commentsTextStyle != null)
			{
				commentsTextStyle.clipping = currentMarkerPlacement == MarkerPlacement.Vertical ? TextClipping.Clip : TextClipping.Overflow;
				commentsTextStyle.wordWrap = currentMarkerPlacement != MarkerPlacement.Vertical;
			}
			layoutFlags |= LayoutFlags.Markers;
		}
	}

	public Range GetXAxisVisibleRange()
	{
		float xAxisMin, xAxisMax;
		GetXAxisRange(out xAxisMin, out xAxisMax);
		// Calc visible min/max timestamps
		return horizontalScroll.getVisibleRange(xAxisMin, xAxisMax);
	}

	private bool IsDraggingSomething
	{
		get { return wasMouseButtonPressed && (selectedObjectIndex >= 0); }
	}

	/// <summary>
	/// While a marker is dragged, comment text is hidden and marker lines span the full height.
	/// </summary>
	private bool IsDraggingMarker
	{
		get { return IsDraggingSomething && (selectedObjectType == SelectedObjectType.Marker); }
	}

	/// <summary>
	/// Adds the given marker bits; requests a layout only if something was actually added.
	/// HideMarkers is the reverse.
	/// </summary>
	public void ShowMarkers(MarkerType shownMarkerTypes)
	{
		if ((this.shownMarkerTypes | shownMarkerTypes) == this.shownMarkerTypes)
		{
			return;
		}

		this.shownMarkerTypes |= shownMarkerTypes;
		layoutFlags |= LayoutFlags.Markers;
	}

	public void HideMarkers(MarkerType hiddenMarkerTypes)
	{
		if ((shownMarkerTypes & ~hiddenMarkerTypes) == shownMarkerTypes)
		{
			return;
		}

		shownMarkerTypes &= ~hiddenMarkerTypes;
		layoutFlags |= LayoutFlags.Markers;
	}

	public MarkerType ShownMarkerTypes
	{
		get { return shownMarkerTypes; }
		set
		{
			if (shownMarkerTypes == value)
			{
				return;
			}

			shownMarkerTypes = value;
			layoutFlags |= LayoutFlags.Markers;
		}
	}

	public static Vector2 CalcSize(string text, GUIStyle style, out int heightDelta, out int descent)
	{
		return CalcSize(new GUIContent(text), style, out heightDelta, out descent);
	}

	public static Vector2 CalcSize(string text, GUIStyle style, out int heightDelta)
	{
		int dummyDescent;
		return CalcSize(new GUIContent(text), style, out heightDelta, out dummyDescent);
	}

	public static Vector2 CalcSize(GUIContent textContent, GUIStyle style, out int descent)
	{
		int dummyHeightDelta;
		return CalcSize(textContent, style, out dummyHeightDelta, out descent);
	}

    /// <summary>
    /// Descent measured on text with descenders, so short labels still get room below the baseline.
    /// </summary>
    public static int GetFontDescent(GUIStyle style)
    {
        int heightDelta;
        int descent;

        CalcSize(LettersWithTails, style, out heightDelta, out descent);
        return descent;
    }

	/// <summary>
	/// Measures text and, using the font's glyph rects, extends the height to fit the glyphs and
	/// reports the descent. Empty text gives zero size. Glyphs missing from the font are skipped,
	/// and with none found the descent is 0.
	/// </summary>
	public static Vector2 CalcSize(GUIContent textContent, GUIStyle style, out int heightDelta, out int descent)
	{
		heightDelta = 0;
		descent = 0;

		if (String.IsNullOrEmpty(textContent.text))
		{
			return Vector2.zero;
		}

		var size = style.CalcSize(textContent);

		CharacterInfo character;
		var font = style.font;
		float baseline = 0.0f;
		float north = 0.0f;
		float min = float.MaxValue;
		float max = float.MinValue;
		float cap = float.MinValue;

		for (int i = 0; i < textContent.text.Length; ++i)
		{
			if (!font.GetCharacterInfo(textContent.text[i], out character))
			{
				continue;
			}

			float bottomLine = character.vert.y + character.vert.height;
			if (bottomLine < min)
			{
				min = bottomLine;
			}

			if (bottomLine > max)
			{
				max = bottomLine;
			}

			if (character.vert.y > cap)
			{
				cap = character.vert.y;
			}
		}

		// The lowest glyph bottom is the baseline and the highest sets north. Example: bottoms
		// from -3 to 0 give north -3 and descent 3.
		if (max >= min)
		{
			float baseLine = max;
			north = min - baseLine;
			baseline = cap - baseLine;
		}

		// we only extend height, if needed
		var realHeight = baseline - north + style.padding.top + style.padding.bottom;

		if (realHeight > size.y)
		{
			heightDelta = (int) Mathf.Floor(realHeight - size.y);
			size.y = realHeight;
		}
		descent = (int)Mathf.Ceil(-north);

		return size;
	}

	/// <summary>
	/// Never hides the legend, Always shows it, and WhenApplicable shows it only when there is more
	/// than one line.
	/// </summary>
	private bool LegendAllowedToShow
	{
		get { return (legendShown != Legend.Shown.Never) && ((legendShown == Legend.Shown.Always) || (lines.Count > 1)); }
	}

	/// <summary>
	/// When visibility flips, every line's legend is flagged to match; a legend layout is queued
	/// only when it becomes visible.
	/// </summary>
	public Legend.Shown LegendShown
	{
		get { return legendShown; }
		set
		{
			if (legendShown == value)
			{
				return;
			}

			var prevShown = LegendAllowedToShow;
			legendShown = value;
			var nextShown = LegendAllowedToShow;
			if (prevShown != nextShown)
			{
				for (int i = 0; i < lines.Count; i++)
				{
					var line = lines[i];
					line.LegendNeedsLayout = nextShown;
					lines[i] = line;
				}

				if (nextShown)
				{
					layoutFlags |= LayoutFlags.Legend;
				}
			}
		}
	}

	/// <summary>
	/// A new size sets the font and flags the legend entries that have text for re-measuring.
	/// </summary>
	public int LegendFontSize
	{
		get { return legendFontSize; }
		set
		{
			if (legendFontSize == value)
			{
				return;
			}

			legendFontSize = value;
			legendStyle.font = fontProvider.GetFont(legendFontSize);
			if (LegendAllowedToShow)
			{
				for (int i = 0; i < lines.Count; i++)
				{
					var line = lines[i];
					if ((line.Legend != null) && !string.IsNullOrEmpty(line.Legend.text))
					{
						line.LegendNeedsLayout = true;
						layoutFlags |= LayoutFlags.Legend;
					}

					lines[i] = line;
				}
			}
		}
	}

	public struct Legend
	{
		public enum Shown
		{
			Never,
			Always,
			WhenApplicable
		}
	}

    /// <summary>
    /// Measures flagged entries, then stacks them in columns from the bottom of the graph, starting
    /// a new column to the right when one is full. Each entry is a dot half the text height, a
    /// small gap, then the text.
    /// </summary>
    private void LayoutLegend(LegendDirection legendDirection)
    {
        int legendDescent = GetFontDescent(legendStyle.Internal);

        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.LegendNeedsLayout)
            {
                line.LegendNeedsLayout = false;
                line.LegendTextRect.size = Vector2.zero;
                line.LegendDotRect.size = Vector2.zero;
                line.LegendDescent = 0;
                if ((line.Legend == null) || string.IsNullOrEmpty(line.Legend.text))
                {
                    lines[i] = line;
                    continue;
                }

                var textSize = CalcSize(line.Legend, legendStyle.Internal, out line.LegendDescent);
                if (line.LegendDescent < legendDescent)
                {
                    line.LegendDescent = legendDescent;
                }
                line.LegendTextRect.size = textSize;
                line.LegendDotRect.width = Mathf.Round(textSize.y / 2);
                line.LegendDotRect.height = line.LegendDotRect.width;
                lines[i] = line;
            }
        }

        var remainingRect = new Rect
                            {
                                size = graphRect.size
                            };

        var currentColumnWidth = 0.0f;
        var currentPos = remainingRect.position;
        int numLegendRects = 0;
        for (var i = 0; i < lines.Count; ++i)
        {
            var line = lines[i];

            var maxLegendHeight = Mathf.Max(line.LegendTextRect.height, line.LegendDotRect.height);
            var legendWidth = line.LegendDotRect.width
                              + Mathf.Round(line.LegendTextRect.height / 8)
                              + line.LegendTextRect.width;

            if (legendDirection == LegendDirection.BottomTop)
            {
                // The first entry always starts a column, because the position begins at the top;
                // the empty column is ignored by AddLegendRect. Example: height 200 with 20 px
                // entries gives ten per column.
                if (currentPos.y - maxLegendHeight < remainingRect.y)
                {
                    AddLegendRect(ref legendRects, ref numLegendRects, legendDirection, remainingRect, currentPos, currentColumnWidth);
                    currentPos.x += currentColumnWidth;
                    currentColumnWidth = 0.0f;
                    currentPos.y = remainingRect.yMax - maxLegendHeight;
                }
                else
                {
                    currentPos.y -= maxLegendHeight;
                }
            }
            else
            {
                if (currentPos.y + maxLegendHeight > remainingRect.yMax)
                {
                    AddLegendRect(ref legendRects, ref numLegendRects, legendDirection, remainingRect, currentPos, currentColumnWidth);
                    currentPos.x += currentColumnWidth;
                    currentColumnWidth = 0.0f;
                    currentPos.y = remainingRect.y;
                }
            }

            if (currentColumnWidth < legendWidth)
            {
                currentColumnWidth = legendWidth;
            }

            line.LegendDotRect.x = currentPos.x;
            line.LegendDotRect.y = currentPos.y + maxLegendHeight / 2 - line.LegendDotRect.height / 2;
            line.LegendTextRect.x = currentPos.x + legendWidth - line.LegendTextRect.width;
            line.LegendTextRect.y = currentPos.y + maxLegendHeight / 2 - line.LegendTextRect.height / 2;

            lines[i] = line;

            if (legendDirection == LegendDirection.TopBottom)
            {
                currentPos.y += maxLegendHeight;
            }
        }

        // The last column is added, and the array is trimmed to the columns actually used.
        AddLegendRect(ref legendRects, ref numLegendRects, legendDirection, remainingRect, currentPos, currentColumnWidth);
        if (legendRects != null)
            Array.Resize(ref legendRects, numLegendRects);
    }

    private enum LegendDirection
    {
        TopBottom,
        BottomTop
    }

    /// <summary>
    /// Appends a column rect reaching from the current position to the graph's bottom (or top),
    /// growing the array by one. Zero-width columns are skipped.
    /// </summary>
    private static void AddLegendRect(ref Rect[] legendRects, ref int numLegendRects, LegendDirection legendDirection, Rect graphRect, Vector2 currentPos,
        float columnWidth)
    {
        if (columnWidth == 0.0f)
        {
            return;
        }

        if (legendRects == null)
        {
            legendRects = new Rect[1];
        }
        else if (numLegendRects == legendRects.Length)
        {
            Array.Resize(ref legendRects, numLegendRects + 1);
        }

        var rect = new Rect
                   {
                       x = currentPos.x,
                       width = columnWidth
                   };

        if (legendDirection == LegendDirection.BottomTop)
        {
            rect.y = currentPos.y;
            rect.height = graphRect.yMax - currentPos.y;
        }
        else
        {
            rect.y = graphRect.y;
            rect.height = currentPos.y - graphRect.y;
        }

        legendRects[numLegendRects] = rect;
        ++numLegendRects;
    }

    /// <summary>
    /// The coarse test checks column rects and the accurate one checks each entry's dot and text.
    /// Callers run the coarse test first to cheaply rule out most points.
    /// </summary>
    private bool LegendRectContainsPoint(Vector2 point, bool accurate)
    {
        if (!LegendAllowedToShow)
        {
            return false;
        }

        if (accurate)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line.LegendTextRect.Contains(point) || line.LegendDotRect.Contains(point))
                {
                    return true;
                }
            }

            return false;
        }

        if (legendRects == null)
        {
            return false;
        }

        for (int i = 0; i < legendRects.Length; i++)
        {
            if (legendRects[i].Contains(point))
            {
                return true;
            }
        }

        return false;
    }

    private bool LegendRectOverlaps(Rect otherRect, bool accurate)
    {
        if (!LegendAllowedToShow)
        {
            return false;
        }

        if (accurate)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line.LegendTextRect.Overlaps(otherRect) || line.LegendDotRect.Overlaps(otherRect))
                {
                    return true;
                }
            }

            return false;
        }

        if (legendRects == null)
        {
            return false;
        }

        for (int i = 0; i < legendRects.Length; i++)
        {
            if (legendRects[i].Overlaps(otherRect))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each entry's dot is the white dot style tinted with the line color. The text is drawn in
    /// that color, raised by its descent.
    /// </summary>
    private void DrawLegend()
    {
        if (!LegendAllowedToShow)
        {
            return;
        }

        GUI.BeginGroup(graphRect);
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (line.LegendTextRect.height == 0.0f)
            {
                continue;
            }

            var dotColor = GUI.backgroundColor;
            var lineColor = line.Color;
            legendStyle.normal.textColor = lineColor;

            GUI.backgroundColor = lineColor;
            GUI.Box(line.LegendDotRect, string.Empty, legendDotStyle);
            GUI.backgroundColor = dotColor;

            legendStyle.contentOffset = new Vector2(0, -line.LegendDescent);
            GUI.Label(line.LegendTextRect, line.Legend, legendStyle.Internal);
        }

        GUI.EndGroup();
    }

    /// <summary>
    /// Queues a full layout; the next render applies the external axis's new range.
    /// </summary>
    private void OnExternalXAxisUpdated(IPlotGraphExternalAxis sender)
    {
        layoutFlags = LayoutFlags.All;
    }

    /// <summary>
    /// Takes the external grid and works out the pixel spacing from its zoom. Example: width 500,
    /// session 1000 s, external view 200..450 give 2000 px. A step of 30 gives gridSizeX 60, and a
    /// grid min of 210 gives gridStartX 20.
    /// </summary>
    private void ApplyExternalXAxisChanges()
    {
        if (externalXAxis == null)
        {
            return;
        }

        float xAxisMin, xAxisMax;
        GetXAxisRange(out xAxisMin, out xAxisMax);
        var totalRange = xAxisMax - xAxisMin;
        var windowPixels = graphRect.width * totalRange / (externalXAxis.VisibleMax - externalXAxis.VisibleMin);
        {
            xAxisGridData = externalXAxis.GridData;
            gridSizeX = Mathf.RoundToInt(windowPixels / totalRange * xAxisGridData.increment);
            gridStartX = Mathf.RoundToInt(
                        (xAxisGridData.min - externalXAxis.VisibleMin) / (externalXAxis.VisibleMax - externalXAxis.VisibleMin) * graphRect.width);
        }
    }

    public bool XAxisCanZoomIn
    {
        get { return (externalXAxis == null) && horizontalScroll.canZoomIn(); }
    }

    public bool XAxisCanZoomOut
    {
        get { return (externalXAxis == null) && horizontalScroll.canZoomOut(); }
    }

    public void XAxisZoomIn()
    {
        if (externalXAxis == null)
        {
            horizontalScroll.zoomIn();
        }
    }

    public void XAxisZoomOut()
    {
        if (externalXAxis == null)
        {
            horizontalScroll.zoomOut();
        }
    }

    /// <summary>
    /// 1 gives white with the same alpha and 0 gives the color unchanged. Otherwise saturation
    /// drops and value rises by the amount. Example: s 0.6 and v 0.5 at 0.8 give s 0.12 and v 0.9.
    /// </summary>
    private static Color WashOutColor(Color color, float amount)
    {
        if (amount == 1.0f)
        {
            return new Color
            {
                r = 1, g = 1, b = 1,
                a = color.a
            };
        }

        if (amount == 0)
        {
            return color;
        }

        float h, s, v;
        GraphTrainingPageGroupTraining.RGBToHSV(color, out h, out s, out v);
        s -= s * amount;
        v += (1.0f - v) * amount;

        return GraphTrainingPageGroupTraining.HSVToRGB(h, s, v, color.a);
    }

	/// <summary>
	/// Builds the marker line by stacking lines of 'I' until the measured height reaches the graph
	/// height. Padding is cleared while measuring and restored afterwards.
	/// </summary>
	private void GenerateMarkerLine()
	{
		int topPadding = markerLineStyle.padding.top;
		int bottomPadding = markerLineStyle.padding.bottom;

		markerLineStyle.padding.top = 0;
		markerLineStyle.padding.bottom = 0;

		var stringBuilder = new StringBuilder();

		markerLineSize = Vector2.zero;
		char character = 'I';

		while (markerLineSize.y < graphRect.height)
		{
			if (markerLineSize.y != 0) { 
				stringBuilder.AppendLine();
			}

			stringBuilder.Append(character);

			markerLine.text = stringBuilder.ToString();
			markerLineSize = markerLineStyle.CalcSize(markerLine);
		}
		
		markerLineStyle.padding.top = topPadding;
		markerLineStyle.padding.bottom = bottomPadding;
	}

	/// <summary>
	/// Zero-based position of a user in the sorted list of users found. Negative values become
	/// Invalid, with an error logged except for Invalid itself. All invalid values compare equal
	/// and sort below valid ones.
	/// </summary>
	public struct UserIndex : IEquatable<UserIndex>, IComparable<UserIndex>
	{
		public static readonly UserIndex Invalid = new UserIndex(int.MinValue, false);

		public readonly int Value;
		public readonly bool IsSet;

		public UserIndex(int value)
			: this(value, true)
		{
		}

		private UserIndex(int value, bool logError)
		{
			IsSet = value >= 0;
			Value = IsSet ? value : int.MinValue;
			if (!IsSet && logError)
			{
				Debug.LogError("value " + value + " is out of range");
			}
		}

		public bool Equals(UserIndex other)
		{
			if (IsSet != other.IsSet)
			{
				return false;
			}
			if (!IsSet)
			{
				return true;
			}
			return Value == other.Value;
		}

		public int CompareTo(UserIndex other)
		{
			if (IsSet != other.IsSet)
			{
				return IsSet ? 1 : -1;
			}
			if (!IsSet)
			{
				return 0;
			}
			return Value.CompareTo(other.Value);
		}

		public override bool Equals(object obj)
		{
			return (obj is UserIndex) && Equals((UserIndex)obj);
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public override string ToString()
		{
			return Value.ToString();
		}

		public static bool operator ==(UserIndex a, UserIndex b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(UserIndex a, UserIndex b)
		{
			return !a.Equals(b);
		}
	}

	/// <summary>
	/// One-based user number taken from the measurement ID suffix; values of zero or less become
	/// Invalid. Ordering and equality work as in UserIndex.
	/// </summary>
	public struct UserNumber : IEquatable<UserNumber>, IComparable<UserNumber>
	{
		public static readonly UserNumber Invalid = new UserNumber(int.MinValue + 1, false);

		public readonly int Value;
		public readonly bool IsSet;

		public UserNumber(int value)
			: this(value, true)
		{
		}

		private UserNumber(int value, bool logError)
		{
			IsSet = value > 0;
			Value = IsSet ? value : int.MinValue + 1;
			if (!IsSet && logError)
			{
				Debug.LogError("value " + value + " is out of range");
			}
		}

		public bool Equals(UserNumber other)
		{
			if (IsSet != other.IsSet)
			{
				return false;
			}
			if (!IsSet)
			{
				return true;
			}
			return Value == other.Value;
		}

		public int CompareTo(UserNumber other)
		{
			if (IsSet != other.IsSet)
			{
				return IsSet ? 1 : -1;
			}
			if (!IsSet)
			{
				return 0;
			}
			return Value.CompareTo(other.Value);
		}

		public override bool Equals(object obj)
		{
			return (obj is UserNumber) && Equals((UserNumber)obj);
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public override string ToString()
		{
			return Value.ToString();
		}

		public static bool operator ==(UserNumber a, UserNumber b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(UserNumber a, UserNumber b)
		{
			return !a.Equals(b);
		}
	}

	public static class User
	{
		public static UserNumber Number(int value)
		{
			return new UserNumber(value);
		}

		public static UserIndex Index(int value)
		{
			return new UserIndex(value);
		}
	}

	/// <summary>
	/// What TransformY&lt;T&gt; needs to know about a line to map its values.
	/// </summary>
	public interface ILine
	{
		MeasurementsType MeasurementType { get; }
		Range DataRange { get; }
		bool DataRangeFixed { get; }
		bool DataPercented { get; }
	}

	/// <summary>
	/// Mutable struct, so changes to an element of lines take effect only when written back.
	/// </summary>
	private struct Line : ILine
	{
		public Color Color;
		public Color WashedOutColor;
		public SVSession.ScalarMeasurement SessionMeasurement;
		public UserIndex UserIndex;
		public UserNumber UserNumber;
		public GUIContent Legend;
		public Rect LegendTextRect;
		public Rect LegendDotRect;
		public int LegendDescent;
		public bool LegendNeedsLayout;

		public MeasurementsType MeasurementType { get; set; }
		public Range DataRange { get; set; }
		public bool DataRangeFixed { get; set; }
		public bool DataPercented { get; set; }
	}

	/// <summary>
	/// Scrollbar and zoom buttons working in percent of the full range. Size is the visible percent
	/// and scrollValue the offset from the left or top. Zoom either halves down to maxZoomValue or
	/// steps through a fixed list.
	/// </summary>
	private class Scrollbar
	{
		public enum Type
		{
			Horizontal,
			Vertical
		}

		private readonly Type type;
		private float scrollValue;
		private List<uint> zoomFixedValues;
		private int zoomFixedValueIndex;
		private float zoomValue;
		private float maxZoomValue;
		private bool allowZoomIn;
		private float defaultZoomValue = 100;
		private Rect plusbtn;
		private Rect minusbtn;
		private Rect scrollRect;

		public Scrollbar(Type type)
		{
			this.type = type;
			scrollValue = 0;
			Size = 100;
			zoomValue = 100;
			maxZoomValue = 100;
			AllowZoomIn = false;
			IsNeedLayout = false;
		}

		/// <summary>
		/// Vertical values count from the bottom. Example: Size 25 scrolled to the top gives Value
		/// 75. The setter clamps to 0..100 - Size.
		/// </summary>
		public float Value
		{
			get
			{
				// Vertical values go from the bottom.
				return type != Type.Horizontal
					? 100 - Size - scrollValue
					: scrollValue;
			}
			set
			{
				scrollValue = type == Type.Horizontal ? value : 100 - Size - value;
				if (scrollValue + Size > 100)
				{
					scrollValue = 100 - Size;
				}
				else if (scrollValue < 0)
				{
					scrollValue = 0;
				}
			}
		}

		public float Size { get; private set; }

		public bool IsNeedLayout { get; private set; }

		public bool AllowZoomIn
		{
			get { return allowZoomIn; }
			set { allowZoomIn = value; }
		}

		/// <summary>
		/// Normalizes the list: sorted largest first, a trailing 0 and values over 100 dropped, and
		/// 100 added at the front if missing. Example: {50, 25, 0, 150} becomes {100, 50, 25},
		/// giving a maximum zoom of 25.
		/// </summary>
		public IEnumerable<uint> ZoomFixedValues
		{
			get
			{
				if (zoomFixedValues == null)
				{
					return null;
				}
				return zoomFixedValues.AsReadOnly();
			}
			set
			{
				if (value == null)
				{
					Debug.LogError("FixedZoomValues mustn't be set to null");
					return;
				}

				var values = value.ToList();
				if (values.Count == 0)
				{
					Debug.LogError("FixedZoomValues mustn't be empty");
					return;
				}

				// Sorted from 100% down.
				zoomFixedValues = values;
				zoomFixedValues.Sort(new ZoomFixedValueComparer());

				if (zoomFixedValues.Last() == 0)
				{
					Debug.LogError("invalid zoom value of 0% found");
					zoomFixedValues.RemoveAt(zoomFixedValues.Count - 1);
				}

				int numInvalidValues = 0;
				for (int i = 0; i < zoomFixedValues.Count; i++)
				{
					if (zoomFixedValues[i] > 100)
					{
						numInvalidValues++;
						Debug.LogError("invalid zoom value of " + zoomFixedValues[i] + "% found");
					}
				}
				if (numInvalidValues > 0)
				{
					zoomFixedValues.RemoveRange(0, numInvalidValues);
				}

				if (zoomFixedValues.First() < 100)
				{
					zoomFixedValues.Insert(0, 100);
				}

				maxZoomValue = zoomFixedValues.Last();
				if (AllowZoomIn)
				{
					ZoomValue = defaultZoomValue;
					IsNeedLayout = true;
				}
			}
		}

		/// <summary>
		/// Ignored when outside 0..100 or when zoom-in is not allowed. With a fixed list it snaps
		/// to the next list value at or below the request. Example: 40 in {100, 50, 25} gives 25,
		/// and so does 10. Without a list it stops at maxZoomValue.
		/// </summary>
		public float ZoomValue
		{
			get { return zoomValue; }
			set
			{
				if (value < 0 || value > 100)
				{
					Debug.LogError("invalid zoom value " + value);
					return;
				}
				if (!AllowZoomIn)
				{
					return;
				}

				if (zoomFixedValues != null)
				{
					zoomFixedValueIndex = zoomFixedValues.BinarySearch((uint)Mathf.RoundToInt(value), new ZoomFixedValueComparer());
					if (zoomFixedValueIndex < 0)
					{
						zoomFixedValueIndex = ~zoomFixedValueIndex;
					}
					if (zoomFixedValueIndex == zoomFixedValues.Count)
					{
						zoomFixedValueIndex--;
					}
					zoomValue = zoomFixedValues[zoomFixedValueIndex];
				}
				else
				{
					zoomValue = value < maxZoomValue ? maxZoomValue : value;
				}

				Size = zoomValue;
				IsNeedLayout = true;
			}
		}

		public float DefaultZoomValue
		{
			get { return defaultZoomValue; }
			set
			{
				defaultZoomValue = value;
				if (AllowZoomIn)
				{
					ZoomValue = defaultZoomValue;
				}
			}
		}

		/// <summary>
		/// Horizontal layout is track, then minus, then plus to the right; vertical is track, then
		/// plus, then minus below. Example: width 400 with 16 px buttons leaves a 368 px track.
		/// </summary>
		public void SetPosition(Rect pos, float buttonSize)
		{
			if (type == Type.Horizontal)
			{
				scrollRect = new Rect(pos.x, pos.y, Mathf.Max(pos.width - buttonSize * 2, 0), pos.height);
				minusbtn = scrollRect;
				minusbtn.x += scrollRect.width;
				minusbtn.width = buttonSize;
				plusbtn = minusbtn;
				plusbtn.x += minusbtn.width;
				return;
			}

			scrollRect = new Rect(pos.x, pos.y, pos.width, Mathf.Max(pos.height - buttonSize * 2, 0));
			plusbtn = scrollRect;
			plusbtn.y += scrollRect.height;
			plusbtn.height = buttonSize;
			minusbtn = plusbtn;
			minusbtn.y += plusbtn.height;
		}

		public Vector2 Position
		{
			get { return scrollRect.position; }
			set
			{
				minusbtn.x = value.x + (minusbtn.x - scrollRect.x);
				minusbtn.y = value.y + (minusbtn.y - scrollRect.y);
				plusbtn.x = value.x + (plusbtn.x - scrollRect.x);
				plusbtn.y = value.y + (plusbtn.y - scrollRect.y);
				scrollRect.position = value;
			}
		}

		/// <summary>
		/// Resets to full view and allows zooming in by halves while the visible span stays at
		/// least minRangePerScreen. Example: 100 s with a 10 s minimum allows 12.5 %, which is 12.5
		/// s.
		/// </summary>
		public void init(float minValue, float maxValue, float minRangePerScreen)
		{
			scrollValue = 0;
			Size = 100;
			zoomValue = 100;
			zoomFixedValues = null;
			zoomFixedValueIndex = 0;
			allowZoomIn = false;

			float range = Mathf.Abs(maxValue - minValue);
			if (range > minRangePerScreen)
			{
				// Allow halving the visible range as long as it stays above the minimum.
				int steps = 1;
				while (range / Mathf.Pow(2, steps) >= minRangePerScreen)
				{
					steps++;
				}

				maxZoomValue = 100 / Mathf.Pow(2, steps - 1);
				if (maxZoomValue <= 0.001f)
				{
					maxZoomValue = 0.001f;
				}
			}
		}

		/// <summary>
		/// Halving limit given as a step count. Example: 3 steps allow 25 %.
		/// </summary>
		public void init(int maxZoomSteps)
		{
			scrollValue = 0;
			Size = 100;
			zoomValue = 100;
			zoomFixedValues = null;
			zoomFixedValueIndex = 0;
			allowZoomIn = false;
			maxZoomValue = maxZoomSteps > 1 ? 100 / Mathf.Pow(2, maxZoomSteps - 1) : 100;
		}

		/// <summary>
		/// Draws disabled buttons when zooming is impossible, applies clicks, then draws the native
		/// scrollbar. A change in scroll or zoom sets IsNeedLayout.
		/// </summary>
		public void render(bool hasData)
		{
			float previousZoomValue = zoomValue;

			if (plusbtn.width != 0 && plusbtn.height != 0)
			{
				if (!hasData || !canZoomIn() || !AllowZoomIn)
				{
					bool wasEnabled = GUI.enabled;
					if (wasEnabled)
					{
						GUI.enabled = false;
					}
					GUI.Button(plusbtn, "+");
					if (wasEnabled)
					{
						GUI.enabled = true;
					}
				}
				else if (GUI.Button(plusbtn, "+"))
				{
					zoomIn();
				}
			}

			if (minusbtn.width != 0 && minusbtn.height != 0)
			{
				if (!hasData || !canZoomOut())
				{
					bool wasEnabled = GUI.enabled;
					if (wasEnabled)
					{
						GUI.enabled = false;
					}
					GUI.Button(minusbtn, "-");
					if (wasEnabled)
					{
						GUI.enabled = true;
					}
				}
				else if (GUI.Button(minusbtn, "-"))
				{
					zoomOut();
				}
			}

			Size = zoomValue;

			if (hasData && scrollRect.width != 0 && scrollRect.height != 0)
			{
				float previousScrollValue = scrollValue;
				if (type == Type.Horizontal)
				{
					scrollValue = GUI.HorizontalScrollbar(scrollRect, scrollValue, Size, 0, 100);
				}
				else
				{
					scrollValue = GUI.VerticalScrollbar(scrollRect, scrollValue, Size, 0, 100);
				}

				if (scrollValue != previousScrollValue || zoomValue != previousZoomValue)
				{
					IsNeedLayout = true;
				}
			}
		}

		public void layout()
		{
			IsNeedLayout = false;
		}

		/// <summary>
		/// Example: Value 25, Size 50 and range 0..200 give 50..150. For the vertical bar Value
		/// counts from the bottom, so minValue is at the bottom.
		/// </summary>
		public Range getVisibleRange(float minValue, float maxValue)
		{
			float range = maxValue - minValue;
			float visibleMin = minValue + Value / 100 * range;
			float visibleMax = minValue + (Value + Size) / 100 * range;
			return new Range(visibleMin, visibleMax);
		}

		/// <summary>
		/// Mirrors an external axis. Example: session 0..1000 with external view 200..450 gives
		/// Size 25 and Value 20. A zero-width view or session falls back to the full range.
		/// </summary>
		public void SetScrollState(float minValue, float maxValue, IPlotGraphExternalAxis externalAxis)
		{
			float visibleRange = externalAxis.VisibleMax - externalAxis.VisibleMin;
			float totalRange = maxValue - minValue;
			if (Mathf.Approximately(totalRange, 0))
			{
				visibleRange = 0;
				totalRange = 1;
			}

			Size = visibleRange / totalRange * 100;
			zoomValue = Size;
			if (Mathf.Approximately(Size, 0))
			{
				scrollValue = 0;
				Size = 100;
				zoomValue = 100;
				return;
			}

			Value = (externalAxis.VisibleMin - minValue) / totalRange * 100;
		}

		/// <summary>
		/// Back to the start. Without zoom-in it also resets to 100 % and requests a layout;
		/// otherwise it applies the default zoom.
		/// </summary>
		public void resetZoom()
		{
			scrollValue = 0;
			zoomFixedValueIndex = 0;
			if (!AllowZoomIn)
			{
				IsNeedLayout = true;
				Size = 100;
				zoomValue = 100;
				return;
			}

			Size = defaultZoomValue;
			ZoomValue = defaultZoomValue;
		}

		/// <summary>
		/// With a fixed list, true while a smaller entry follows; otherwise true while half the
		/// zoom stays at or above the limit. Example: 25 with limit 12.5 is true.
		/// </summary>
		public bool canZoomIn()
		{
			if (!AllowZoomIn)
			{
				return false;
			}
			if (zoomFixedValues != null)
			{
				return zoomFixedValueIndex + 1 < zoomFixedValues.Count;
			}
			return zoomValue / 2 >= maxZoomValue;
		}

		public void zoomIn()
		{
			if (!canZoomIn())
			{
				return;
			}

			if (zoomFixedValues != null)
			{
				zoomFixedValueIndex++;
				zoomValue = zoomFixedValues[zoomFixedValueIndex];
			}
			else
			{
				zoomValue /= 2;
			}
			IsNeedLayout = true;
		}

		public bool canZoomOut()
		{
			if (zoomFixedValues != null)
			{
				return zoomFixedValueIndex - 1 >= 0;
			}
			return zoomValue * 2 <= 100;
		}

		public void zoomOut()
		{
			if (!canZoomOut())
			{
				return;
			}

			if (zoomFixedValues != null)
			{
				zoomFixedValueIndex--;
				zoomValue = zoomFixedValues[zoomFixedValueIndex];
			}
			else
			{
				zoomValue *= 2;
			}
			IsNeedLayout = true;
		}

		// Sorts in descending order.
		private class ZoomFixedValueComparer : IComparer<uint>
		{
			public int Compare(uint x, uint y)
			{
				if (x > y)
				{
					return -1;
				}
				if (x < y)
				{
					return 1;
				}
				return 0;
			}
		}
	}

	/// <summary>
	/// Exposes only the Layout event, so outside code can subscribe but not raise it.
	/// </summary>
	public abstract class Events
	{
		public abstract event Action<PlotGraph> Layout;
	}

	private class ConcreteEvents : Events
	{
		public override event Action<PlotGraph> Layout;

		public bool OneShot { get; set; }

		/// <summary>
		/// With OneShot set, every handler is removed after firing once.
		/// </summary>
		public void FireLayoutEvent(PlotGraph sender)
		{
			if (Layout == null)
			{
				return;
			}

			Layout(sender);
			if (OneShot)
			{
				Layout = null;
			}
		}
	}

	/// <summary>
	/// Level conversions: absolute and percent wrappers set IsPercent, while a plain float leaves
	/// it null for Setup to fill from DefaultIsPercent.
	/// </summary>
	public static class Zoom
	{
		public struct Level
		{
			public float Value;
			public bool? IsPercent;

			public static implicit operator Level(Absolute.Value<float> other)
			{
				return new Level { IsPercent = false, Value = (float)other };
			}

			public static implicit operator Level(Percent.Value<float> other)
			{
				return new Level { IsPercent = true, Value = (float)other };
			}

			public static implicit operator Level(float other)
			{
				return new Level { Value = other };
			}
		}

		public struct Setup : IEnumerable<Level>
		{
			public bool DefaultIsPercent;
			public Level DefaultLevel;
			public IEnumerable<Level> Levels;
			public Func<Range, bool> IsValidForRange;

			IEnumerator IEnumerable.GetEnumerator()
			{
				return ToEnumerable().GetEnumerator();
			}

			public IEnumerator<Level> GetEnumerator()
			{
				return ToEnumerable().GetEnumerator();
			}

			/// <summary>
			/// Returns copies of the levels with IsPercent filled in; the stored Levels are not
			/// changed.
			/// </summary>
			public IEnumerable<Level> ToEnumerable()
			{
				var levels = new List<Level>();
				foreach (var level in Levels)
				{
					var fixedLevel = level;
					fixedLevel.IsPercent = level.IsPercent.GetValueOrDefault(DefaultIsPercent);
					levels.Add(fixedLevel);
				}
				return levels;
			}
		}
	}

	public delegate void ArtifactDataSectionsChanged(IEnumerable<SVSession.ArtifactDataSection> artifacts);

	public delegate void MarkersChangedDelegate(IEnumerable<SVSession.SessionMarker> markers);

	/// <summary>
	/// All sets every bit. Layout tests XAxisAll and YAxisAll with != 0, so either scroll or zoom
	/// alone reserves that bar's space.
	/// </summary>
	[Flags]
	public enum Controls : uint
	{
		None = 0,
		XAxisScroll = 1 << 0,
		XAxisZoom = 1 << 1,
		XAxisAll = XAxisScroll | XAxisZoom,
		YAxisScroll = 1 << 2,
		YAxisZoom = 1 << 3,
		YAxisAll = YAxisScroll | YAxisZoom,
		All = uint.MaxValue
	}

	/// <summary>
	/// Any sets every bit. LayoutComment shows only subsession markers when the value is exactly
	/// Section.
	/// </summary>
	[Flags]
	public enum MarkerType
	{
		None = 0,
		Section = 1 << 0,
		Any = ~0
	}

	public enum MeasurementsType
	{
		PercentToTarget,
		HeartRate,
		Pacer,
		AverageHeartRate,
		SecondsPerBreath,
		BVPAmplitude,
		SCL,
		SCLST,
		HeartRateRange,
		HeartRateSmoothness,
		RawSmoothness,
		Valence,
		ArousalRelaxation,
		ArousalActivation,
		EMG,
		Temp,
		EMGAuto,
		EMGAutoTensing,
		EMGSum,
		EMGDiff,
		TempAuto,
		EMGAbsolute,
		TempAbsoluteF,
		TempAbsoluteC,
		Respiration,
		RealSecondsPerBreath,
		SpO2,
		RespirationRateBreathsPerMinute,
		EMGRMS,
		Relaxation,
		EMGAbsoluteChannel2,
		EMGRaw,
		EMGRawChannel2,
		SCLRawUnitless,
		RespirationSecondaryBelt,
		RespirationRateSecondsPerBreathSecondaryBelt,
		RespirationRateBreathsPerMinuteSecondaryBelt
	}

	/// <summary>
	/// Pairs a remove button with the index in markers of the marker it removes.
	/// </summary>
	private struct RemoveMarkerButton
	{
		public int markerIndex;
		public RollButton button;
	}
}
