/*
 * Draws a horizontally scrollable bar graph with Unity's immediate-mode GUI, one bar per session
 * summary taken from the tail of SessionReview's current summary set. CreateLabels picks the bar
 * range, sets up the Y axis and builds a BarData for each bar. DoLayout then sizes the plot area,
 * the bar width at each zoom level, the grid texture and every bar and label rectangle. Render
 * must run inside an OnGUI pass: it applies any queued zoom or hover change, draws everything, and
 * requests summaries for visible bars. Summaries that arrive later replace placeholder bars in
 * place, and setters only mark needsLayout so that work is deferred to the next render.
 */
using System.Collections.Generic;
using System.Linq;
using TeldeTix;
using SessionStatistics = TeldeTix.SessionStatistics;
using System;

using UnityEngine;

using Vector2 = UnityEngine.Vector2;
using Rect = UnityEngine.Rect;

/// <summary>
/// Layout results such as graphRect, bar rects and widths persist between frames and are rebuilt
/// only when needsLayout or zoomLevelControlsNeedLayout is set. Zoom and hover changes are queued
/// and applied at the start of the next DoRender. RequireComponent makes Unity add a Camera
/// alongside this component.
/// </summary>
[RequireComponent(typeof(Camera))]
public class SRBarGraph : MonoBehaviour {
	/// <summary>
	/// Outer area in GUI coordinates. DoLayout copies it into graphRect with every edge floored,
	/// then cuts the Y-label column off the left. Assigning it does not trigger layout; call
	/// layout() or change a property that sets needsLayout.
	/// </summary>
	public Rect mainRect = new Rect (0, 0, 0, 0);
	/// <summary>
	/// Plot area after layout. Its bottom graphHeightScrollDelta pixels are reserved for the
	/// scrollbar, zoom buttons and date labels, so bars, grid and Y labels use height -
	/// graphHeightScrollDelta.
	/// </summary>
	private Rect graphRect = new Rect (0, 0, 0, 0);

	/// <summary>
	/// GenerateAxisYLabel reserves the widest label plus 2 * y for the Y-label column, while
	/// PlaceAxisYLabel sets each label x pixels left of the plot. The X-axis code uses x as its
	/// vertical gap.
	/// </summary>
	public Vector2 axisLabelMargin = new Vector2 (4, 4);
	public bool showAxisYLabels = true;
	public bool showAxisXLabels = true;
	/// <summary>
	/// When true and labels already exist, SetupYAxis keeps labelsAxisY, labelMax and labelMin and
	/// recomputes only increment.
	/// </summary>
	public bool axisYLabelsManual = false;
	public AxisXLabelType typeAxisX = AxisXLabelType.Manual;

	/// <summary>
	/// Reused for two full-size labels per render: first with the shared plot background, then with
	/// gridTexture drawn over it.
	/// </summary>
	private GUIStyle textureStyle;
	/// <summary>
	/// Also the base for dateRangeSelectionLabelsStyle, and Awake assigns it to axisLabelStyleX.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle axisLabelStyleY;
	private TeldeTix.UnityEngine.GUIStyle axisLabelStyleX;

	/// <summary>
	/// labelsAxisY and labelAxisYRect are parallel. Index 0 is the top label at labelMax, and each
	/// later label is one increment lower.
	/// </summary>
	private string[] labelsAxisY;
	/// <summary>
	/// A value of zero or less makes Empty true and stops CreateLabels from building bars.
	/// </summary>
	private int numLabelsAxisY;
	private Rect[] labelAxisYRect;

	/// <summary>
	/// X labels come only from setXAxisLabels and are drawn on every render.
	/// </summary>
	private string[] labelsAxisX;
	private int numLabelsAxisX;
	private int numGridLinesX = 1;
	private Rect[] labelAxisXRect;
	private Texture2D gridTexture;

	public float gridXProportionCoef = 1.5f;

	/// <summary>
	/// Set by setters and data changes. DoRender runs DoLayout when this flag or
	/// zoomLevelControlsNeedLayout is true.
	/// </summary>
	private bool needsLayout = true;

	/// <summary>
	/// Null means GridColor picks a default from the colour scheme. Setting GridColor stores an
	/// override that the next grid rebuild uses.
	/// </summary>
	private Color? gridColor = null;
	/// <summary>
	/// While this holds a value, GetValueOrDefault returns it and the client's GraphColorScheme
	/// value is ignored. With HighContrast set here, GridColor resolves to grey and DrawBars uses
	/// dark bar text.
	/// </summary>
	public static readonly GraphColorSchemes.SchemeType? FixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;
	/// <summary>
	/// GenerateGridTexture reads this once per pixel, so a change shows only after the next grid
	/// rebuild.
	/// </summary>
	public Color GridColor {
		get {
			if (gridColor.HasValue) {
				return gridColor.Value;
			}
			// Schemes other than high contrast get semi-transparent white lines; high contrast
			// gets semi-transparent grey.
			if (!FixedColorScheme.GetValueOrDefault(SVClient.instance.GraphColorScheme).Equals(GraphColorSchemes.SchemeType.HighContrast)) {
				return new Color(1, 1, 1, 0.6f);
			} else {
				return new Color(0.5f, 0.5f, 0.5f, 0.6f);
			}
		}
		set {
			this.gridColor = value;
		}
	}

	/// <summary>
	/// Number of bars that fit across graphRect at zoom level 0; CalcBarWidth recomputes it.
	/// </summary>
	private int barsNumPerGraph = 5;

	//Adaptive number of bars per graph code
	private float minimalAdaptiveBarWidth = 50;
	/// <summary>
	/// Adaptive mode starts from max(bars.Length, this value) and removes bars until they fit, so
	/// the final count can drop below it on a narrow graph.
	/// </summary>
	private int minimalBarsNumPerGraph = 5;
	private const int defaultBarsNumPerGraph = 5;
	private int lastX, lastY;
	/// <summary>
	/// When true, CalcBarWidth derives the bar count from minimalAdaptiveBarWidth. Otherwise it
	/// fixes five bars and spends 5% of the width on gaps.
	/// </summary>
	private bool adaptiveBarsNumPerGraph = false;

	public bool AdaptiveBarsNumPerGraph {
		get {
			return this.adaptiveBarsNumPerGraph;
		}
		set {
			// Only a real change marks layout, so assigning the same value every frame costs
			// nothing.
			if (adaptiveBarsNumPerGraph != value) {
				this.adaptiveBarsNumPerGraph = value;
				this.needsLayout = true;
			}
		}
	}

	public int MinimalNumberOfBarsPerGraph {
		get {
			return this.minimalBarsNumPerGraph;
		}
		set {
			if (minimalBarsNumPerGraph != value) {
				this.minimalBarsNumPerGraph = value;
				this.needsLayout = true;
			}
		}
	}

	/// <summary>
	/// Indexed by (int)BarType, holding one solid 12×12 texture per type; barTextureHover holds the
	/// stronger-alpha versions. Both sets are Unity objects created here and destroyed in
	/// OnDestroy.
	/// </summary>
	private Texture2D[] barTexture = new Texture2D[(int) BarType.Count];
	private Texture2D[] barTextureHover = new Texture2D[(int) BarType.Count];

	/// <summary>
	/// In fixed mode, this fraction of the plot width is split among the four gaps between five
	/// bars.
	/// </summary>
	private float barMarginSumPercentX = 0.05f;
	/// <summary>
	/// Gap between neighbouring bars in pixels. Bar i starts at i * (barWidths[zoomOutLevel] +
	/// barMarginX) in scroll space.
	/// </summary>
	private float barMarginX;

	/// <summary>
	/// One style shared by every bar. DrawBars and DrawBar overwrite its backgrounds, colours,
	/// alignment, font and wordWrap for each bar, and LayoutBarLabels swaps its font while
	/// measuring. Its state therefore reflects whichever bar touched it last.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle barTextureStyle = new TeldeTix.UnityEngine.GUIStyle();

	/// <summary>
	/// Bar width for zoom levels 0 to 2, with level 0 the widest. A zero entry marks a level that
	/// CalcBarWidth disabled because a wider level already fits all bars.
	/// </summary>
	private readonly float[] barWidths = new float[3];
	/// <summary>
	/// x is the horizontal scroll offset in scroll space, where 0 puts the first bar at the left
	/// edge; y stays 0.
	/// </summary>
	private Vector2 barScrollPos = new Vector2 (90, 0);
	/// <summary>
	/// Total content width, bars.Length * width + (bars.Length - 1) * margin. While a bar is
	/// hovered at levels 1 and 2, one bar counts at level-0 width.
	/// </summary>
	private float scrollWidth;
	
	/// <summary>
	/// Height taken from the bottom of graphRect for the scrollbar, zoom buttons and date-range
	/// labels. Bars, grid and Y labels use the rest.
	/// </summary>
	private float graphHeightScrollDelta;
	/// <summary>
	/// Set by Render(offset, ref scrollRect). They turn graph-local rectangles into the screen
	/// positions used for mouse hit tests.
	/// </summary>
	private float offsetY;
	private float offsetX;
	/// <summary>
	/// Y-axis value range mapped to the usable plot height. A bar's height fraction is (value -
	/// labelMin) / (labelMax - labelMin).
	/// </summary>
	private float labelMax;
	private float labelMin;
	/// <summary>
	/// Value step between neighbouring Y labels; it also sets the grid line spacing.
	/// </summary>
	private float increment;

	/// <summary>
	/// Null when there is nothing to show. Otherwise bars[i] maps to summary GetSummaryIndex(i) and
	/// is replaced in place as summaries become ready.
	/// </summary>
	private BarData[] bars;

	private SessionStatistics.StatisticType dataType = SessionStatistics.StatisticType.PercentToTargetAverage;

	/// <summary>
	/// Both are -1 when there are no bars. Otherwise they give the inclusive range of bars under
	/// the viewport, used for drawing, summary requests and the date-range labels.
	/// </summary>
	private int leftMostVisibleBarIndex = -1;
	private int rightMostVisibleBarIndex = -1;
	
	/// <summary>
	/// Pairs a font with the size it was fetched at. Layout passes lower size to the smallest any
	/// bar label needs, then store the font barTextureStyle ended with.
	/// </summary>
	struct Font {
		public TeldeTix.UnityEngine.Font resource;
		public int size;
	}
	
	/// <summary>
	/// Both start at originalBarLabelFontSize. Awake fills resource, and layout passes may lower
	/// size independently for each.
	/// </summary>
	Font regularBarLabelFont = new Font {size = originalBarLabelFontSize};
	Font compactBarLabelFont = new Font {size = originalBarLabelFontSize};
	
	private readonly GUIContent zoomInButtonContent = new GUIContent("+");
	private readonly GUIContent zoomOutButtonContent = new GUIContent("-");
	
	/// <summary>
	/// Index in the current summary set of the first bar. CreateLabels sets it, and
	/// OnSummaryBecomeAvailable subtracts it to turn a summary index into a bar index.
	/// </summary>
	int startSessionIndex = 0;
	
	private const string abc = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
	private static readonly string[] dateSuffixes;
	
	/// <summary>
	/// Fills dateSuffixes with every one-letter code from abc, then every two-letter code in order:
	/// 52 + 52 * 52 = 2756 entries. For example, index 0 is "a", 51 is "Z", 52 is "aa", 103 is "aZ"
	/// and 104 is "ba".
	/// </summary>
	static SRBarGraph() {
		var len1 = abc.Length;
		var len2 = len1 * len1;
		dateSuffixes = new string[len1 + len2];
		for (int i1 = 0; i1 < len1; ++i1) {
			dateSuffixes[i1] = abc[i1].ToString();
		}
		int j = len1;
		for (int i1 = 0; i1 < len1; ++i1) {
			for (int i2 = 0; i2 < len1; ++i2) {
				dateSuffixes[j++] = abc[i1].ToString() + abc[i2].ToString();
			}
		}
	}

	/// <summary>
	/// Per-bar tooltip text with the formatted statistic. AssignBarPercent fills it, it is sized
	/// with bars, and an entry stays null until its value is known.
	/// </summary>
	private string[] sessionNameCache;

	/// <summary>
	/// True only for the duration of Render(true). Bars then draw without a hover highlight and
	/// ignore clicks.
	/// </summary>
	private bool disableBarBehaviour = false;

	/// <summary>
	/// Scroll speed in bars per second, measured over windows of at least one second. While it
	/// exceeds maximalScrollingSpeedInBars, DoRender requests no summaries, so bars only flicked
	/// past are not loaded.
	/// </summary>
	private float scrollingSpeedInBars = 0;
	private const float maximalScrollingSpeedInBars = 3;
	private float scrollAmountInBars = 0;
	private float scrollTimer = 0;

	private const float barLabelInterspacingPercent = 0.5f; // percentage of the default text measurement line height 

	/// <summary>
	/// Each No* flag is Everything with one bit cleared, so ANDing two of them clears both bits.
	/// The compact layout keeps the date/time and length labels and drops the game and feedback
	/// labels.
	/// </summary>
	private const BarData.SizeClassData.Flags CompactBarFlags = BarData.SizeClassData.Flags.NoFeedbackLabel & BarData.SizeClassData.Flags.NoGameLabel;

	/// <summary>
	/// Created in DoRender from GUI.skin, which is only usable during OnGUI. Until then, layout
	/// assumes a 16-pixel scrollbar.
	/// </summary>
	private GUIStyle horizontalScrollbarStyle;

	/// <summary>
	/// Null until the first DoRender. LayoutZoomLevelControls returns false while it is null, which
	/// keeps zoomLevelControlsNeedLayout set so the controls are laid out later.
	/// </summary>
	private TeldeTix.UnityEngine.GUIStyle zoomLevelControlsStyle;
	private bool hasZoomLevelControls = false;
	/// <summary>
	/// Setting it only requests a zoom-control relayout, which DoRender handles by running a full
	/// DoLayout.
	/// </summary>
	public bool HasZoomLevelControls {
		get {
			return hasZoomLevelControls;
		}
		set {
			if (hasZoomLevelControls == value)
				return;
			hasZoomLevelControls = value;
			zoomLevelControlsNeedLayout = true;
		}
	}

	/// <summary>
	/// Placed at the bottom-right of graphRect. zoomInButtonRect.x also bounds the scrollbar width,
	/// so hidden controls, with zero size at graphRect.max, let the scrollbar span the full width.
	/// </summary>
	private Rect zoomInButtonRect;
	private Rect zoomOutButtonRect;
	private bool zoomLevelControlsNeedLayout;

	/// <summary>
	/// Order matters. Styles must exist before CreateLabels and layout measure text, and
	/// CreateLabels sets the Y axis and bars before any layout. Bar textures are filled with
	/// SetPixel here but only uploaded by Apply at the end of DoLayout.
	/// </summary>
	void Awake () {
		textureStyle = new GUIStyle();
		textureStyle.normal.background = (Texture2D)PlotGraph.BackgroundTexture;
		axisLabelStyleY = new TeldeTix.UnityEngine.GUIStyle();
		axisLabelStyleY.font = Calc.DefaultFontProvider.GetFont(10);
		axisLabelStyleY.wordWrap = false;
		axisLabelStyleY.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1);
		axisLabelStyleY.clipping = TextClipping.Overflow;
		axisLabelStyleY.alignment = TextAnchor.MiddleCenter;
		// The date-range style copies the Y-label settings and changes only the font size.
		dateRangeSelectionLabelsStyle = new TeldeTix.UnityEngine.GUIStyle(axisLabelStyleY);
		dateRangeSelectionLabelsStyle.font = Calc.DefaultFontProvider.GetFont(12);
		barTextureStyle.font = Calc.DefaultFontProvider.GetFont(regularBarLabelFont.size);
		regularBarLabelFont.resource = barTextureStyle.font;
		// Regular and compact bar fonts start identical; PlaceBars may shrink each one separately
		// later.
		compactBarLabelFont = regularBarLabelFont;
		barTextureStyle.normal.textColor = new Color(0.96f, 0.96f, 0.96f, 1);
		barTextureStyle.hover.textColor = new Color(1, 1, 1, 1);
		barTextureStyle.clipping = TextClipping.Overflow;
		barTextureStyle.alignment = TextAnchor.MiddleCenter;
		// X labels take the Y-label style object as their base, with the bar label font size.
		axisLabelStyleX = axisLabelStyleY;
		axisLabelStyleX.font = Calc.DefaultFontProvider.GetFont(originalBarLabelFontSize);
		// Emptying the slots makes GenerateBarTextures skip Destroy for them.
		for (int i = 0; i < barTexture.Length; ++i) {
			barTexture[i] = null;
			barTextureHover[i] = null;
		}
		GenerateBarTextures();
		CreateLabels();
		// The handler is removed in OnDestroy so the static event does not call into a destroyed
		// component.
		SessionReview.OnSummaryBecomeAvailable += OnSummaryBecomeAvailable;
	}

	/// <summary>
	/// Returns false only while the button style does not exist yet; callers clear
	/// zoomLevelControlsNeedLayout only on true. Hidden controls get zero size at graphRect.max.
	/// </summary>
	private bool LayoutZoomLevelControls() {
		if (zoomLevelControlsStyle == null) {
			return false;
		}
		if (!hasZoomLevelControls) {
			zoomInButtonRect.size = Vector2.zero;
			zoomOutButtonRect.size = Vector2.zero;
			zoomInButtonRect.position = graphRect.max;
			zoomOutButtonRect.position = graphRect.max;
			return true;
		}
		var font = Calc.DefaultFontProvider.GetFont(12);
		// Buttons are at least as tall as the scrollbar's fixed height, or 16 before that style
		// exists.
		var maxButtonHeight = (float)(horizontalScrollbarStyle != null ? horizontalScrollbarStyle.fixedHeight : 16);

		zoomLevelControlsStyle.font = font;
		zoomLevelControlsStyle.padding.left = 0;
		zoomLevelControlsStyle.padding.right = 0;
		zoomLevelControlsStyle.padding.top = 0;
		zoomLevelControlsStyle.padding.bottom = 3;
		int fz;
		// Calc.CalcSize measures "+" within the graph width and button height starting at size 12
		// and reports the size it ended on in fz. The font the style holds afterwards is kept for
		// that button.
		var zoomInButtonSize = Calc.CalcSize(zoomLevelControlsStyle, zoomInButtonContent, new Vector2(graphRect.width, maxButtonHeight), 12, out fz);
		var zoomInButtonFont = zoomLevelControlsStyle.font;
		zoomLevelControlsStyle.font = font;
		int fz2;
		var zoomOutButtonSize = Calc.CalcSize(zoomLevelControlsStyle, zoomOutButtonContent, new Vector2(graphRect.width, maxButtonHeight), 12, out fz2);
		var zoomOutButtonFont = zoomLevelControlsStyle.font;
		// If the two symbols ended on different sizes, the button with the larger size is measured
		// again with the other button's font, so both share the smaller one.
		if (fz < fz2) {
			zoomLevelControlsStyle.font = zoomInButtonFont;
			zoomOutButtonSize = zoomLevelControlsStyle.CalcSize(zoomOutButtonContent);
		} else if (fz > fz2) {
			zoomLevelControlsStyle.font = zoomOutButtonFont;
			zoomInButtonSize = zoomLevelControlsStyle.CalcSize(zoomInButtonContent);
		}
		// Horizontal padding is twice floor(5/9 of a line). For example, lineHeight 18 gives
		// floor(10) * 2 = 20 pixels added to each width.
		var padding = Mathf.Floor(zoomLevelControlsStyle.lineHeight * 5 / 9) * 2;
		zoomInButtonSize.x += padding;
		zoomOutButtonSize.x += padding;
		// Both buttons take the larger of the two sizes, raised to the scrollbar height if
		// shorter.
		var buttonSize = Vector2.Max(zoomInButtonSize, zoomOutButtonSize);
		if (maxButtonHeight > buttonSize.y) {
			buttonSize.y = maxButtonHeight;
		}
		zoomInButtonRect.size = buttonSize;
		zoomOutButtonRect.size = buttonSize;
		// Zoom-out sits at the right edge just above the date-range strip, with zoom-in directly
		// to its left.
		zoomOutButtonRect.y = graphRect.yMax - dateRangeSelectionLabelsRect.height - buttonSize.y;
		zoomOutButtonRect.x = graphRect.xMax - buttonSize.x;
		zoomInButtonRect.x = zoomOutButtonRect.x - buttonSize.x;
		zoomInButtonRect.y = zoomOutButtonRect.y;
		return true;
	}

	private TeldeTix.UnityEngine.GUIStyle dateRangeSelectionLabelsStyle;
	private Rect dateRangeSelectionLabelsRect;

	/// <summary>
	/// The date strip exists only at the most zoomed-out level when there is data. Otherwise it
	/// gets zero size at the bottom edge, so its height adds nothing to graphHeightScrollDelta.
	/// </summary>
	private void LayoutDateRangeSelectionLabels() {
		dateRangeSelectionLabelsRect.x = graphRect.x;
		if (Empty || zoomOutLevel != 2) {
			dateRangeSelectionLabelsRect.size = Vector2.zero;
			dateRangeSelectionLabelsRect.y = graphRect.yMax;
			return;
		}
		
		dateRangeSelectionLabelsRect.width = graphRect.width;
		dateRangeSelectionLabelsRect.height = dateRangeSelectionLabelsStyle.lineHeight;
		dateRangeSelectionLabelsRect.y = graphRect.yMax - dateRangeSelectionLabelsRect.height;
	}

	private string startDateLabelText;
	private string endDateLabelText;

	/// <summary>
	/// Both edge summaries must be Ready; otherwise both texts stay null and DoRender draws
	/// neither. They are rebuilt when the visible range changes or an edge summary arrives.
	/// </summary>
	private void MakeDateRangeSelectionLabels() {
		startDateLabelText = null;
		endDateLabelText = null;
		if (leftMostVisibleBarIndex < 0 || zoomOutLevel != 2) {
			return;
		}
		var summary = SessionReview.GetSummaryFromCurrentSet(GetSummaryIndex(leftMostVisibleBarIndex));
		if (summary.CurrentState != SessionReview.Summary.State.Ready) {
			return;
		}
		var endSummary = SessionReview.GetSummaryFromCurrentSet(GetSummaryIndex(rightMostVisibleBarIndex));
		if (endSummary.CurrentState != SessionReview.Summary.State.Ready) {
			return;
		}
		startDateLabelText = summary.Date.ToString("yyyy/MM/dd");
		endDateLabelText = endSummary.Date.ToString("yyyy/MM/dd");
	}

	/// <summary>
	/// True with no bars, or when SetupYAxis produced no labels. Layout, zoom and rendering branch
	/// on it.
	/// </summary>
	public bool Empty {
		get {
			return bars == null || numLabelsAxisY <= 0;
		}
		private set { }
	}

	/// <summary>
	/// A change marks layout and rebuilds every bar through ResetReview, because the axis range,
	/// heights, colours and tooltips all depend on the statistic.
	/// </summary>
	public void SetDataType(SessionStatistics.StatisticType _dataType) {
		if (dataType == _dataType) {
			return;
		}
		dataType = _dataType;
		needsLayout = true;
		ResetReview();
	}

	/// <summary>
	/// Thresholds for the rule-based colouring in AssignBarType. The HRV pair is applied to the
	/// percent-to-target statistics and SpO2.
	/// </summary>
	private const float HRVTooLow = 0.3f;
	private const float HRVLow = 0.7f;

	private const float HRTooHigh = 90;
	private const float HRHigh = 60;
	private const float HRTooLow = 40;
	
	private const float TooLittleBreathTime = 7.5f;
	private const float LittleBreathTime = 9;
	
	private const float SCLSTTooLow = 0.6f;
	private const float SCLSTLow = 0.85f;
	
	/// <summary>
	/// Direction used by AssignBarTypes: for these statistics a high outlier is Good, and for all
	/// others a low outlier is. BreathTime flips when the user shows breaths per minute.
	/// </summary>
	private bool HighIsGood {
		get {
			return dataType == SessionStatistics.StatisticType.PercentToTargetAverage
			       || dataType == SessionStatistics.StatisticType.PercentToTargetAverageFirstThird
			       || dataType == SessionStatistics.StatisticType.PercentToTargetAverageLastThird
			       || dataType == SessionStatistics.StatisticType.SmoothnessAverage
			       || dataType == SessionStatistics.StatisticType.SmoothnessDifficultyPercent
			       || dataType == SessionStatistics.StatisticType.LFHFRatio
			       || dataType == SessionStatistics.StatisticType.rMSSD
			       || dataType == SessionStatistics.StatisticType.RawSmoothnessAverage
			       || dataType == SessionStatistics.StatisticType.HRRangeAverage
			       || dataType == SessionStatistics.StatisticType.BreathTime && !ActiveUser.instance.IsBreathsPerMinute
			       || dataType == SessionStatistics.StatisticType.BVPAmplitudeAverage
			       || dataType == SessionStatistics.StatisticType.BVPAmplitudeChange
			       || dataType == SessionStatistics.StatisticType.ValenceAverage
			       || dataType == SessionStatistics.StatisticType.ArousalAverage
			       || dataType == SessionStatistics.StatisticType.SpO2Average
			       || dataType == SessionStatistics.StatisticType.TempCAverage
			       || dataType == SessionStatistics.StatisticType.TempFAverage
			       || dataType == SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage
				;
		}
	}
	
	// BarColoringUsesStatisticalOutliers - true if dataType means that the graph will be using statistical outliers
	// in order to color the bars rather than the fixed rule-based approach otherwise
	private bool BarColoringUsesStatisticalOutliers {
		get {
			// Statistics left out here, such as SCLChange, HRAveragePercentChange and
			// PercentToTargetChange, keep the thresholds from AssignBarType.
			return dataType == SessionStatistics.StatisticType.PercentToTargetAverage
			       || dataType == SessionStatistics.StatisticType.PercentToTargetAverageFirstThird
			       || dataType == SessionStatistics.StatisticType.PercentToTargetAverageLastThird
			       || dataType == SessionStatistics.StatisticType.SmoothnessAverage
			       || dataType == SessionStatistics.StatisticType.SmoothnessDifficultyPercent
			       || dataType == SessionStatistics.StatisticType.LFHFRatio
			       || dataType == SessionStatistics.StatisticType.rMSSD
			       || dataType == SessionStatistics.StatisticType.RawSmoothnessAverage
			       || dataType == SessionStatistics.StatisticType.HRAverage
			       || dataType == SessionStatistics.StatisticType.HRAverageChange
			       || dataType == SessionStatistics.StatisticType.HRRangeAverage
			       || dataType == SessionStatistics.StatisticType.BreathTime
			       || dataType == SessionStatistics.StatisticType.BVPAmplitudeAverage
			       || dataType == SessionStatistics.StatisticType.BVPAmplitudeChange
			       || dataType == SessionStatistics.StatisticType.SCLAverage
			       || dataType == SessionStatistics.StatisticType.ValenceAverage
			       || dataType == SessionStatistics.StatisticType.ArousalAverage
			       || dataType == SessionStatistics.StatisticType.SpO2Average
			       || dataType == SessionStatistics.StatisticType.TempCAverage
			       || dataType == SessionStatistics.StatisticType.TempFAverage
			       || dataType == SessionStatistics.StatisticType.RespirationRateFromBeltBPMAverage
			       || dataType == SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage
			       || dataType == SessionStatistics.StatisticType.EMGAverage
				;
		}
	}

	/// <summary>
	/// Cache for AllBarsReady. Once true it is returned without a scan, and AssignBarType sets it
	/// back to false when it meets a summary that is not Ready.
	/// </summary>
	private bool allBarsReady = false;
	private bool AllBarsReady {
		get {
			if (allBarsReady) {
				return true;
			}
			if (bars == null) {
				return false;
			}
			// Assume ready, then drop to false at the first NotReady bar.
			allBarsReady = true;
			for (int i = 0; i < bars.Length; ++i) {
				if (bars[i].type == BarType.NotReady) {
					allBarsReady = false;
					break;
				}
			}
			return allBarsReady;
		}
	}
	
	/// <summary>
	/// Recolours every bar by where its value falls against fences computed over all present
	/// values, overriding the AssignBarType result. It waits until every bar is ready, so while
	/// data is partial the rule-based types remain.
	/// </summary>
	private void AssignBarTypes() {
		if (!BarColoringUsesStatisticalOutliers) {
			return;
		}
		if (!AllBarsReady) {
			return;
		}
		
		var statValues = new List<float>();
		for(int i = 0; i < bars.Length; ++i)
		{
			// A missing statistic becomes NaN, which keeps indices aligned with bars; such bars
			// are skipped below and keep their Undefined type.
			var value = SessionReview.GetSummaryFromCurrentSet(GetSummaryIndex(i))[dataType] ?? float.NaN;
			statValues.Add(value);
		}

		// Fences are computed only from real values, with NaN filtered out.
		var fences = DetailedSingleSessionBarGraphs.CalculateFences(statValues.Where(v => !float.IsNaN(v)));

		var highIsGood = HighIsGood;
		for (int i = 0; i < bars.Length; ++i) {
			if (float.IsNaN(statValues[i])) {
				continue;
			}
			var valueType = fences.GetValueType(statValues[i]);
			// A value inside the fences is Satisfactory. An outlier on the favoured side is Good
			// and on the other side Unsatisfactory; for example, with HighIsGood a high minor
			// outlier is Good and a low one Unsatisfactory.
			if (valueType == DetailedSingleSessionBarGraphs.BarColors.Fences.ValueType.Normal) {
				bars[i].type = BarType.Satisfactory;
				continue;
			}
			if (highIsGood) {
				if (valueType == DetailedSingleSessionBarGraphs.BarColors.Fences.ValueType.HighMinorOutlier
				    || valueType == DetailedSingleSessionBarGraphs.BarColors.Fences.ValueType.HighMajorOutlier) {
					bars[i].type = BarType.Good;
				} else {
					bars[i].type = BarType.Unsatisfactory;
				}
			} else {
				if (valueType == DetailedSingleSessionBarGraphs.BarColors.Fences.ValueType.LowMinorOutlier
				    || valueType == DetailedSingleSessionBarGraphs.BarColors.Fences.ValueType.LowMajorOutlier) {
					bars[i].type = BarType.Good;
				} else {
					bars[i].type = BarType.Unsatisfactory;
				}
			}
		}
	}

	/// <summary>
	/// A summary still loading gives NotReady and clears the all-ready cache. A missing or NaN
	/// statistic gives Undefined. Otherwise a threshold rule chosen by dataType applies, and
	/// statistics without a rule get Satisfactory.
	/// </summary>
	private void AssignBarType(int index) {
		var summary = SessionReview.GetSummaryFromCurrentSet(GetSummaryIndex(index));
		if (summary.CurrentState != SessionReview.Summary.State.Ready) {
			bars[index].type = BarType.NotReady;
			allBarsReady = false;
			return;
		}
		var stat = summary[dataType];
		if (!stat.HasValue || float.IsNaN(stat.Value)) {
			bars[index].type = BarType.Undefined;
			return;
		}
		var value = stat.Value;
		switch (dataType) {
			case SessionStatistics.StatisticType.PercentToTargetAverage:
			case SessionStatistics.StatisticType.PercentToTargetAverageFirstThird:
			case SessionStatistics.StatisticType.PercentToTargetAverageLastThird:
			case SessionStatistics.StatisticType.PercentToTargetMax:
			case SessionStatistics.StatisticType.PercentToTargetMin:
			case SessionStatistics.StatisticType.PercentToTargetAverageMiddleThird:
			case SessionStatistics.StatisticType.PercentToTargetAverageFirst15:
			case SessionStatistics.StatisticType.PercentToTargetAverageLast15:
			case SessionStatistics.StatisticType.SpO2Average:
				// For example, 0.2 gives Unsatisfactory, 0.5 Satisfactory, and 0.7 or more Good.
				if (value < HRVTooLow) {
					bars[index].type = BarType.Unsatisfactory;
				}
				else if (value >= HRVTooLow && value < HRVLow) {
					bars[index].type = BarType.Satisfactory;
				}
				else if (value >= HRVLow) {
					bars[index].type = BarType.Good;
				}
				break;
			case SessionStatistics.StatisticType.PercentToTargetChange:
				// Below 0 is Unsatisfactory, [0, 0.1) Satisfactory, and 0.1 or more Good.
				if (value < 0) {
					bars[index].type = BarType.Unsatisfactory;
					break;
				}
				else if (value < 0.1) {
					bars[index].type = BarType.Satisfactory;
					break;
				}
				else {
					bars[index].type = BarType.Good;
					break;
				}
			case SessionStatistics.StatisticType.SCLSTAverage:
				// Below 0.6 is Unsatisfactory, [0.6, 0.85) Satisfactory, and 0.85 or more Good.
				if (value < SCLSTTooLow) {
					bars[index].type = BarType.Unsatisfactory;
				}
				else if (value >= SCLSTTooLow && value < SCLSTLow) {
					bars[index].type = BarType.Satisfactory;
				}
				else if (value >= SCLSTLow) {
					bars[index].type = BarType.Good;
				}
				break;
			case SessionStatistics.StatisticType.HRAverage:
			case SessionStatistics.StatisticType.HRAverageMax:
			case SessionStatistics.StatisticType.HRAverageMin:
				// Outside [40, 90) is Unsatisfactory, [60, 90) Satisfactory, and [40, 60) Good.
				// For example, 95 or 35 gives Unsatisfactory, 72 Satisfactory and 50 Good.
				if (value >= HRTooHigh || value < HRTooLow) {
					bars[index].type = BarType.Unsatisfactory;
				}
				else if (value < HRTooHigh && value >= HRHigh) {
					bars[index].type = BarType.Satisfactory;
				}
				else if (value < HRHigh) {
					bars[index].type = BarType.Good;
				}
				break;
			case SessionStatistics.StatisticType.HRAverageChange:
				// 3 or more is Unsatisfactory, (-3, 3) Satisfactory, and -3 or less Good.
				if (value >= 3) {
					bars[index].type = BarType.Unsatisfactory;
				}
				else if (value <= 3 && value > -3) {
					bars[index].type = BarType.Satisfactory;
				}
				else {
					bars[index].type = BarType.Good;
				}
				break;
			case SessionStatistics.StatisticType.HRAveragePercentChange:
				// Same shape as the change rule above, with ±0.01 as the bounds.
				if (value >= 0.01) {
					bars[index].type = BarType.Unsatisfactory;
				}
				else if (value <= 0.01 && value > -0.01) {
					bars[index].type = BarType.Satisfactory;
				}
				else {
					bars[index].type = BarType.Good;
				}
				break;
			case SessionStatistics.StatisticType.SCLChange:
			case SessionStatistics.StatisticType.BVPAmplitudeChange:
				// Any decrease is Good, exactly 0 Satisfactory, and any increase Unsatisfactory.
				if (value < 0) {
					bars[index].type = BarType.Good;
				}
				else if (value == 0) {
					bars[index].type = BarType.Satisfactory;
				}
				else
				{
					bars[index].type = BarType.Unsatisfactory;
				}
				break;
			case SessionStatistics.StatisticType.SCLPercentChange:
				// -0.2 or lower is Good, between -0.2 and 0 Satisfactory, and 0 or more
				// Unsatisfactory.
				if (value < 0 && value <= -0.2) {
					bars[index].type = BarType.Good;
				}
				else if (value < 0) {
					bars[index].type = BarType.Satisfactory;
				}
				else
				{
					bars[index].type = BarType.Unsatisfactory;
				}
				break;
			case SessionStatistics.StatisticType.BreathTime:
				// Below 7.5 is Unsatisfactory, [7.5, 9) Satisfactory, and 9 or more Good. The raw
				// statistic is compared, without the breaths-per-minute conversion that
				// AssignBarPercent applies.
				if (value < TooLittleBreathTime) {
					bars[index].type = BarType.Unsatisfactory;
				}
				else if (value < LittleBreathTime && value >= TooLittleBreathTime)
				{
					bars[index].type = BarType.Satisfactory;
				}
				else if (value >= LittleBreathTime)
				{
					bars[index].type = BarType.Good;	
				}
				break;
			default:
				bars[index].type = BarType.Satisfactory;
				break;
		}
	}

	private bool showOnlyLastWeek = false;
	/// <summary>
	/// Changing it rebuilds the bars through ResetReview, which picks a different
	/// startSessionIndex.
	/// </summary>
	public bool ShowOnlyLastWeekSessions {
		get {
			return showOnlyLastWeek;
		}
		set {
			if (showOnlyLastWeek != value) {
				showOnlyLastWeek = value;
				ResetReview();
			}
		}
	}

	/// <summary>
	/// Public entry point that lays the graph out immediately instead of waiting for the next
	/// render.
	/// </summary>
	public void layout () {
		DoLayout ();
	}

	/// <summary>
	/// Full rebuild, in a fixed order. Y labels are measured first because they narrow graphRect,
	/// and bar widths depend on that width. The bottom reserve depends on scroll width and the zoom
	/// controls, and Y label positions, grid and bars all use the reserved height.
	/// </summary>
	void DoLayout () {
		// Hover is dropped because bar positions are about to change. Clearing
		// hoveredBarIndexChanged prevents the hover relayout that the setter would otherwise
		// queue.
		HoveredBarIndex = null;
		needsLayout = false;
		hoveredBarIndexChanged = false;
		graphRect = mainRect;
		// Flooring keeps the grid texture size and the drawn rectangles on whole pixels.
		graphRect.x = Mathf.Floor(graphRect.x);
		graphRect.y = Mathf.Floor(graphRect.y);
		graphRect.width = Mathf.Floor(graphRect.width);
		graphRect.height = Mathf.Floor(graphRect.height);

		GenerateAxisYLabel();
		CalcBarWidth();

		if (!Empty) {
			scrollWidth = bars.Length * barWidths[zoomOutLevel] + (bars.Length - 1) * barMarginX;
			// A scrollbar strip is reserved only when the bars overflow the width.
			if (scrollWidth >= graphRect.width)
				graphHeightScrollDelta = horizontalScrollbarStyle != null ? horizontalScrollbarStyle.fixedHeight : 16;
			else
				graphHeightScrollDelta = 0;
		} else {
			scrollWidth = barWidths[zoomOutLevel];
			graphHeightScrollDelta = 0;
		}
		LayoutDateRangeSelectionLabels();
		if (LayoutZoomLevelControls()) {
			zoomLevelControlsNeedLayout = false;
		}
		if (!Empty) {
			// The reserve must hold the taller of the scrollbar and the zoom buttons, plus the
			// date strip beneath them.
			graphHeightScrollDelta = Mathf.Max(graphHeightScrollDelta, zoomInButtonRect.height, zoomOutButtonRect.height) + dateRangeSelectionLabelsRect.height;
		}

		PlaceAxisYLabel();
		GenerateGridTexture();
		PlaceBars();
		CalculateVisibleBarRange();
		// Uploads the pixels that GenerateBarTextures wrote with SetPixel.
		for (int i = 0; i < barTexture.Length; ++i) {
			barTexture[i].Apply();
			barTextureHover[i].Apply();
		}
	}

	/// <summary>
	/// Rebuilds gridTexture at plot size minus the bottom reserve, as a transparent image with
	/// square grid lines spaced one Y increment apart.
	/// </summary>
	void GenerateGridTexture () {
		if (gridTexture != null) {
			gridTexture.Reinitialize((int)Mathf.FloorToInt(graphRect.width), (int)Mathf.FloorToInt(graphRect.height - graphHeightScrollDelta),
				TextureFormat.ARGB32, false);
		}
		else {
			gridTexture = new Texture2D((int)Mathf.FloorToInt(graphRect.width), (int)Mathf.FloorToInt(graphRect.height - graphHeightScrollDelta),
				TextureFormat.ARGB32, false);
		}
		var colArr = gridTexture.GetPixels();
		var labelRange = labelMax - labelMin;
		// Line spacing in pixels is one increment scaled to the texture height, rounded up. For
		// example, height 300, increment 0.25 and range 1.08 give ceil(69.4) = 70.
		var gridLineNumberY = !Mathf.Approximately(labelRange, 0) ? Mathf.CeilToInt(gridTexture.height * increment / labelRange) : 0;
		// A flat range falls back to three rows. If the texture is under 3 pixels tall the spacing
		// stays 0 and no lines are drawn.
		if (gridLineNumberY == 0 ) {
			gridLineNumberY = gridTexture.height / 3;
		}
		// Number of whole bands, plus one for a partial band: 300 / 70 = 4 with 20 pixels left
		// over gives 5.
		var numberOfGridLinesY = gridLineNumberY != 0 ? gridTexture.height / gridLineNumberY : 0;
		if (numberOfGridLinesY != 0
		    && gridTexture.height - numberOfGridLinesY * gridLineNumberY > 0) {
			numberOfGridLinesY++;
		}
		int gridDownY = gridLineNumberY;
		// Texture rows count up from the bottom, so the first horizontal line sits at the leftover
		// height: 300 - 5 * 70 + 70 = 20, then 90, 160 and 230. This aligns the lines with whole
		// spacings down from the top edge, where labelMax is.
		int gridUpY = gridTexture.height - numberOfGridLinesY * gridLineNumberY + gridLineNumberY;
		int index = 0;
		for (int y = 0; y < gridTexture.height; ++y) {
			for (int x = 0; x < gridTexture.width; index++, x++) {
				// Vertical lines fall at every multiple of the spacing along x, because gridDownY
				// advances only on a vertical-line pixel. Rows equal to gridUpY get a full
				// horizontal line.
				if (gridLineNumberY != 0
				    && (x == gridDownY || y == gridUpY)
				   ) {
					colArr[index] = GridColor;
					if (x != gridDownY) {
						continue;
					}
					gridDownY += gridLineNumberY;
				} else {
					colArr[index] = Color.clear;
				}
			}
			// The column counter restarts for each row.
			gridDownY = gridLineNumberY;
			if (y == gridUpY) {
				gridUpY += gridLineNumberY;
			}
		}
		gridTexture.SetPixels(colArr);
		gridTexture.Apply();
	}
  
	/// <summary>
	/// Recreates one solid-fill 12×12 texture pair for each BarType, destroying the previous ones
	/// first. The hover texture has the same hue with higher alpha, and Count ends the loop without
	/// being a type.
	/// </summary>
	void GenerateBarTextures () {
		for (int i = 0; i < barTexture.Length; ++i) {
			if (barTexture [i] != null) {
				Destroy (barTexture [i]);
			}
			if (barTextureHover [i] != null) {
				Destroy (barTextureHover [i]);
			}
		}
		Texture2D texture = null, textureHover = null;
		Color col = new Color (0, 0, 0, 0);
		Color colHover = col;
		for (int i = 0; i < (int) BarType.Count; ++i) {
			texture = new Texture2D (12, 12, TextureFormat.RGBA32, false);
			textureHover = new Texture2D (12, 12, TextureFormat.RGBA32, false);
			switch (i) {
				case (int) BarType.Unsatisfactory:
					col = new Color (1, 0, 0, 0.5f);
					colHover = new Color (1, 0, 0, 0.8f);
					break;
				case (int) BarType.Satisfactory:
					col = new Color (0, 0, 1, 0.5f);
					colHover = new Color (0, 0, 1, 0.8f);
					break;
				case (int) BarType.Good:
					col = new Color (0, 1, 0, 0.5f);
					colHover = new Color (0, 1, 0, 0.8f);
					break;
				case (int) BarType.NotReady:
					col = Color.magenta;
					col.a = 0.3f;
					colHover = Color.magenta;
					colHover.a = 0.6f;
					break;
				case (int) BarType.Undefined:
					col = new Color32(0x98, 0x87, 0xEF, 0xff);
					col.a = 0.3f;
					colHover = new Color32(0x98, 0x87, 0xEF, 0xff);
					colHover.a = 0.6f;
					break;
			}
			for (int j = 0; j < texture.height; ++j) {
				for (int k = 0; k < texture.width; ++k) {
					texture.SetPixel (k, j, col);
				}
			}
			barTexture [i] = texture;
			for (int j = 0; j < textureHover.height; ++j) {
				for (int k = 0; k < textureHover.width; ++k) {
					textureHover.SetPixel (k, j, colHover);
				}
			}
			barTextureHover [i] = textureHover;
		}
	}

	/// <summary>
	/// Measures every Y label and narrows graphRect from the left by the widest label plus margins.
	/// Every label height uses the sample "Aypqj", so ascenders and descenders are always counted.
	/// </summary>
	void GenerateAxisYLabel () {
		if (showAxisYLabels) {
			var labelSize1 = axisLabelStyleY.CalcSize (new GUIContent ("Aypqj"));
			var labelHeight = labelSize1.y;
			float labelWidth;
			float maxLabelWidth = 0;
			for (int i = 0; i < numLabelsAxisY; ++i) {
				var labelSize2 = axisLabelStyleY.CalcSize (new GUIContent (labelsAxisY [i]));
				labelWidth = labelSize2.x;
				labelAxisYRect [i].width = labelWidth;
				labelAxisYRect [i].height = labelHeight;
				if (labelWidth > maxLabelWidth) {
					maxLabelWidth = labelWidth;
				}
			}
			var labelAreaWidth = maxLabelWidth + axisLabelMargin.y * 2;
			graphRect.width -= labelAreaWidth;
			graphRect.x += labelAreaWidth;
		}
	}

	/// <summary>
	/// For manual labels, splits the width evenly among them and removes the label row height from
	/// the bottom of graphRect. The session-date mode reserves nothing.
	/// </summary>
	void GenerateAxisXLabel () {
		if (showAxisXLabels) {
			float labelAreaHeight = 0;
			switch (typeAxisX) {
				case AxisXLabelType.Manual:
					if (numLabelsAxisX > 0) {
						numGridLinesX = numLabelsAxisX;

						axisLabelStyleX.font = Calc.DefaultFontProvider.GetFont(originalBarLabelFontSize);
						labelAreaHeight = axisLabelStyleX.CalcSize (new GUIContent ("Aypqj")).y + axisLabelMargin.x * 2;
						
						float labelHeight = axisLabelStyleX.CalcSize (new GUIContent ("Abqjig")).y;
						float labelWidth;
						for (int i = 0; i < numLabelsAxisX; ++i) {
							labelWidth = graphRect.width / numLabelsAxisX; 
							labelAxisXRect [i].width = labelWidth;
							labelAxisXRect [i].height = labelHeight;
						}
						labelAreaHeight = labelHeight + axisLabelMargin.x * 2;
					}
					break;
				case AxisXLabelType.AutoSessionDate:
					break;
				default:
					break;
			}
			graphRect.height -= labelAreaHeight;
		}
	}

	/// <summary>
	/// Walks the labels top-down from labelMax in increment steps and maps each value to a fraction
	/// from the top. For example, on the default axis (1 to -0.08) the 50% label sits at 1 - 0.58 /
	/// 1.08 = 0.46 of the usable height.
	/// </summary>
	void PlaceAxisYLabel () {
		if (showAxisYLabels) {
			if (numLabelsAxisY > 0) {
				var labelRange = labelMax - labelMin;
				var labelYValue = (float)labelMax;
				for (int i = 0; i < numLabelsAxisY; ++i) {
					// Each label is right-aligned against the plot's left edge.
					labelAxisYRect [i].x = graphRect.x - labelAxisYRect [i].width -
					                       axisLabelMargin.x;
					float showRectY = 1f - (labelYValue - labelMin) / labelRange;
					// The last default label, at 1 - 5 * 0.25 = -0.25, falls below labelMin;
					// clamping to 1 puts it on the bottom edge.
					if (showRectY > 1f) {
						showRectY = 1f;
					}
					labelAxisYRect [i].y = graphRect.y - labelAxisYRect[i].height/2f +
					                       showRectY * (graphRect.height - graphHeightScrollDelta);
					labelYValue -= increment;
				}
			}
		}
	}

	/// <summary>
	/// Lays out every bar in a regular pass at level-0 width with all label parts. At zoom level 1
	/// only, a compact pass follows at the current width without game and feedback labels. Each
	/// pass shares one font size that shrinks to what the tightest bar needs, and bars measured
	/// before the size dropped are laid out again at the final size.
	/// </summary>
	void PlaceBars () {
		regularBarLabelFont.size = originalBarLabelFontSize;
		regularBarLabelFont.resource = Calc.DefaultFontProvider.GetFont(regularBarLabelFont.size);
		compactBarLabelFont = regularBarLabelFont;
		if (bars != null) {
			barTextureStyle.font = regularBarLabelFont.resource;
			for (var i = 0; i < bars.Length; ++i) {
				PlaceBar(i, ref regularBarLabelFont.size, barWidths[0], ref bars[i].regular, BarData.SizeClassData.Flags.Everything);
			}
			// lay out bar labels with the font size dictated by a bar which has the smallest font size
			for (var i = 0; i < bars.Length; ++i) {
				if (bars[i].regular.fontSize != regularBarLabelFont.size) {
					LayoutBarLabels(ref regularBarLabelFont.size, barWidths[0], ref bars[i], ref bars[i].regular, BarData.SizeClassData.Flags.Everything);
				}
			}
			// Keeps whatever smaller font LayoutBarLabels left on the style.
			regularBarLabelFont.resource = barTextureStyle.font;
			if (zoomOutLevel == 2 || zoomOutLevel == 0) {
				// set bar.compact size values to regular ones
				for (int i = 0; i < bars.Length; ++i) {
					bars[i].compact = bars[i].regular;
				}
				compactBarLabelFont = regularBarLabelFont;
			} else {
				// compact
				barTextureStyle.font = compactBarLabelFont.resource;
				for (var i = 0; i < bars.Length; ++i) {
					PlaceBar(i, ref compactBarLabelFont.size, barWidths[zoomOutLevel], ref bars[i].compact, CompactBarFlags);
				}
				for (var i = 0; i < bars.Length; ++i) {
					if (bars[i].compact.fontSize != compactBarLabelFont.size) {
						LayoutBarLabels(ref compactBarLabelFont.size, barWidths[zoomOutLevel], ref bars[i], ref bars[i].compact, CompactBarFlags);
					}
				}
				compactBarLabelFont.resource = barTextureStyle.font;
			}
			// Moves the scroll offset to the end of the content, so the view opens on the last
			// bars.
			barScrollPos.x = bars[bars.Length - 1].rect.x + barWidths[zoomOutLevel] + barMarginX;
		}
	}

	/// <summary>
	/// Spreads manual X labels across numLabelsAxisX + 1 equal slots just under the usable plot
	/// area, shifting each label half a slot right.
	/// </summary>
	void PlaceAxisXLabel () {
		if (showAxisXLabels) {
			if (numLabelsAxisX > 0) {
				var labelY = graphRect.y + (graphRect.height - graphHeightScrollDelta) + axisLabelMargin.x;
				var labelWidth = graphRect.width / (numLabelsAxisX + 1);
				for (int i = 0; i < numLabelsAxisX; ++i) {
					labelAxisXRect [i].width = labelWidth;
					labelAxisXRect [i].x = graphRect.x +
					                       (i) / (float)(numLabelsAxisX + 1) * graphRect.width +
					                       labelWidth / 2f;
					labelAxisXRect [i].y = labelY;
				}
			}
		}
	}

	static bool MouseInRect(Rect rect) {
		Vector2 unused;
		return MouseInRect(rect, out unused);
	}

	/// <summary>
	/// Input.mousePosition has its origin at the bottom-left of the screen while GUI rects start at
	/// the top-left, so y is flipped before the test. localPos is the mouse offset inside rect, or
	/// zero when outside.
	/// </summary>
	static bool MouseInRect(Rect rect, out Vector2 localPos) {
		var mousePos = (Vector2)Input.mousePosition;
		mousePos.y = Screen.height - mousePos.y;
		localPos = Vector2.zero;
		if (rect.Contains(mousePos)) {
			localPos.x = mousePos.x - rect.x;
			localPos.y = mousePos.y - rect.y;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Draws the visible bars and handles the mouse. It records hoveredRegion (the bar or gap under
	/// the mouse, used to keep the view steady when hovering widens a bar), highlights the hovered
	/// bar, opens a session page on left click, and adds tooltip boxes. HoveredBarIndex is set
	/// last, so a change is handled at the next DoRender.
	/// </summary>
	void DrawBars() {
		int? hoveredIndex = null;
		hoveredRegion = null;
		if (leftMostVisibleBarIndex >= 0) {
			Rect? prevFrameRect = null;
			
			// ownerRect is the plot's vertical band in screen space, clipped to the parent scroll
			// view so hit tests ignore parts scrolled out of sight.
			var ownerRect = new Rect {
				y = graphRect.y + offsetY,
				height = graphRect.height - graphHeightScrollDelta
			};
			var mouseCatchRect = ownerRect;
			mouseCatchRect.x = graphRect.x + offsetX;
			mouseCatchRect.width = graphRect.width;
			Vector2 localMousePos;
			// localMousePos is the mouse position inside the whole plot; it is stored with every
			// hovered region.
			MouseInRect(mouseCatchRect, out localMousePos);
			
			if (ownerRect.y < parentScrollRect.y) {
				ownerRect.height -= Mathf.Min(parentScrollRect.y - ownerRect.y, ownerRect.height);
				ownerRect.y = parentScrollRect.y;
			}
			if (ownerRect.yMax > parentScrollRect.yMax) {
				ownerRect.height -= Mathf.Min(ownerRect.yMax - parentScrollRect.yMax, ownerRect.height);
			}

			var isHighContrastScheme = FixedColorScheme.GetValueOrDefault(SVClient.instance.GraphColorScheme).Equals(GraphColorSchemes.SchemeType.HighContrast);
			var textNormalColor = isHighContrastScheme ? new Color(0.05f, 0.05f, 0.05f, 1) : new Color(0.96f, 0.96f, 0.96f, 1);
			var textHoverColor = isHighContrastScheme ? new Color(0, 0, 0, 1) : new Color(1, 1, 1, 1);
			
			// looping through visible bars
			for (int i = leftMostVisibleBarIndex; i <= rightMostVisibleBarIndex; ++i) {
				
				// bar rect adjustments to accommodate for possibly bigger hovered region
				float heightDelta = 0;


				barTextureStyle.alignment = bars[i].text != string.Empty ? bars[i].alignment : TextAnchor.MiddleCenter;
				barTextureStyle.normal.textColor = textNormalColor;
				barTextureStyle.normal.background = barTexture[(int)bars[i].type];
				barTextureStyle.hover.background = barTextureHover[(int)bars[i].type];
				// Short bars with text are extended upward to the text height, with the text
				// bottom-aligned. For example, a 10-pixel bar with 18-pixel text rises by 8
				// pixels.
				if (bars[i].rect.height <= 16 && bars[i].text != string.Empty) {
					barTextureStyle.alignment = TextAnchor.LowerCenter;
					heightDelta = barTextureStyle.CalcSize(new GUIContent(bars[i].text)).y - bars[i].rect.height;
				}
				else if (bars[i].text == string.Empty
				         && zoomOutLevel != 2
				         && bars[i].rect.y > bars[i].compact.textRect.y) {
					heightDelta = bars[i].rect.y - bars[i].compact.textRect.y;
				}
				// Converts the scroll-space bar rect to graph-local coordinates.
				var currentCompactRect = new Rect(bars[i].rect.x + graphRect.x - barScrollPos.x, bars[i].rect.y + graphRect.y - heightDelta, bars[i].rect.width, bars[i].rect.height + heightDelta);
				// At the most zoomed-out level, every bar catches the mouse over the full plot
				// height.
				if (zoomOutLevel == 2) {
					currentCompactRect.height = graphRect.height - graphHeightScrollDelta;
					currentCompactRect.y = graphRect.y;
				}
				
				var regionbarOriginX = currentCompactRect.x + offsetX;
				// The visual rect adds the margins on both sides, which keeps an already-hovered
				// bar hovered while the mouse crosses its gaps.
				var currentVisualRect = currentCompactRect;
				currentVisualRect.x -= barMarginX;
				currentVisualRect.width += 2 * barMarginX;
				// Clips to the plot horizontally, then shifts to screen space and clips to the
				// parent scroll view.
				if (currentCompactRect.xMin < graphRect.xMin) {
					currentCompactRect.xMin = graphRect.xMin;
				}
				if (currentCompactRect.xMax > graphRect.xMax) {
					currentCompactRect.xMax = graphRect.xMax;
				}
				currentCompactRect.x += offsetX;
				currentCompactRect.y += offsetY;
				if (currentCompactRect.y < parentScrollRect.y) {
					currentCompactRect.height -= Mathf.Min(parentScrollRect.y - currentCompactRect.y, currentCompactRect.height);
					currentCompactRect.y = parentScrollRect.y;
				}
				if (currentCompactRect.yMax > parentScrollRect.yMax) {
					currentCompactRect.height -= Mathf.Min(currentCompactRect.yMax - parentScrollRect.yMax, currentCompactRect.height);
				}
				mouseCatchRect.x = currentCompactRect.x;
				mouseCatchRect.width = currentCompactRect.width;
				var savedBarRectForTooltip = currentCompactRect;

				if (currentVisualRect.xMin < graphRect.xMin) {
					currentVisualRect.xMin = graphRect.xMin;
				}
				if (currentVisualRect.xMax > graphRect.xMax) {
					currentVisualRect.xMax = graphRect.xMax;
				}
				currentVisualRect.x += offsetX;
				currentVisualRect.y = savedBarRectForTooltip.y;
				currentVisualRect.height = savedBarRectForTooltip.height;

				// Region index encoding: 2*i is bar i, 2*i-1 is the gap before bar i, and 2*i+1 is
				// the gap after bar i. mousePosOffsetX is the mouse offset from the region's left
				// edge, and OnHoveredBarIndexChange turns this back into a scroll position.
				if (!hoveredRegion.HasValue) {
					Vector2 localPos;
					if (MouseInRect(mouseCatchRect, out localPos)) {
						hoveredRegion = new HoveredRegion {
							index = 2 * i,
							mousePosOffsetX = mouseCatchRect.x - regionbarOriginX + localPos.x,
							mouseLocalPos = localMousePos
						};
					} else {
						// The part of the plot left of the first visible bar counts as the gap
						// before it.
						if (i == leftMostVisibleBarIndex && mouseCatchRect.x > graphRect.x + offsetX) {
							var nonCatchableRect = new Rect {
								x = graphRect.x + offsetX,
								y = mouseCatchRect.y,
								width = mouseCatchRect.x - graphRect.x - offsetX,
								height = mouseCatchRect.height
							};
							if (MouseInRect(nonCatchableRect, out localPos)) {
								var barBorderX = mouseCatchRect.x - barMarginX;
								hoveredRegion = new HoveredRegion {
									index = 2 * i - 1,
									mousePosOffsetX = nonCatchableRect.x - barBorderX + localPos.x,
									mouseLocalPos = localMousePos
								};
							}
						}
						// Space right of the last visible bar counts as the gap after it.
						if (!hoveredRegion.HasValue && i == rightMostVisibleBarIndex && mouseCatchRect.xMax < graphRect.xMax + offsetX) {
							var nonCatchableRect = new Rect {
								x = mouseCatchRect.xMax,
								y = mouseCatchRect.y,
								width = graphRect.xMax + offsetX - mouseCatchRect.xMax,
								height = mouseCatchRect.height
							};
							if (MouseInRect(nonCatchableRect, out localPos)) {
								hoveredRegion = new HoveredRegion {
									index = 2 * i + 1,
									mousePosOffsetX = 0 + localPos.x,
									mouseLocalPos = localMousePos
								};
							}
						}
						// Space between this bar and the previous one counts as the gap before
						// this bar.
						if (!hoveredRegion.HasValue && prevFrameRect.HasValue) {
							var nonCatchableRect = new Rect {
								x = prevFrameRect.Value.xMax,
								y = mouseCatchRect.y,
								width = mouseCatchRect.x - prevFrameRect.Value.xMax,
								height = mouseCatchRect.height
							};
							if (MouseInRect(nonCatchableRect, out localPos)) {
								hoveredRegion = new HoveredRegion {
									index = 2 * i - 1,
									mousePosOffsetX = 0 + localPos.x,
									mouseLocalPos = localMousePos
								};
							}
						}
					}
				}

				prevFrameRect = mouseCatchRect;

				// Loading bars and disabled rendering reuse the normal look for hover. A loading
				// bar still counts as hovered unless behaviour is disabled.
				if (disableBarBehaviour || bars[i].type == BarType.NotReady) {
					barTextureStyle.hover.background = barTextureStyle.normal.background;
					barTextureStyle.hover.textColor = barTextureStyle.normal.textColor;
					if (!disableBarBehaviour && (Calc.MouseInRect(currentCompactRect) || HoveredBarIndex == i && Calc.MouseInRect(currentVisualRect))) {
						hoveredIndex = i;
					}
					DrawBar(i);
				} else {
					barTextureStyle.hover.textColor = textHoverColor;
					
					var customRect = new Rect(bars[i].rect.x, bars[i].rect.y - heightDelta, bars[i].rect.width, bars[i].rect.height + heightDelta);

					// A left mouse-down on a ready bar selects its summary. The detailed page
					// opens when more info is enabled and detailed review is forced, no preferred
					// feedback exists, or the feedback is not statistical. Otherwise a named
					// feedback that is statistical or not found opens the review page.
					if (!disableBarBehaviour && Event.current.type == EventType.MouseDown) {
						if (Event.current.button == 0 && Calc.MouseInRect(currentCompactRect)) {
							SessionReview.SetCurrentSummary(GetSummaryIndex(i));
							var feedbackClassName = SessionReview.PreferredFeedbackForSummary(SessionReview.CurrentSummary);
							var feedbackClass = !string.IsNullOrEmpty(feedbackClassName) ? SVClient.instance.FindFeedbackClass(feedbackClassName) : null;
							if (SessionReview.IsMoreInfoEnabled()
							    && (SVClient.instance.DetailedSessionReviewOnly || string.IsNullOrEmpty(feedbackClassName) || (feedbackClass != null && !feedbackClass.IsStatistical))
							)
							{
								MainMenuNav.instance.Open(MainMenuNav.MMPage.DetailedSingleSession);
							}
							else if (!string.IsNullOrEmpty(feedbackClassName) &&
							         (feedbackClass == null || feedbackClass.IsStatistical)) {
								MainMenuNav.instance.Open(MainMenuNav.MMPage.SessionReview);
							}
						}
					} else if (!disableBarBehaviour && (Calc.MouseInRect(currentCompactRect) || HoveredBarIndex == i && Calc.MouseInRect(currentVisualRect))) {
						barTextureStyle.normal.background = barTextureStyle.hover.background;
						barTextureStyle.normal.textColor = barTextureStyle.hover.textColor;
						hoveredIndex = i;
					}
					DrawBar(i);
					
					// An invisible box over the bar, extended like the hit area, whose tooltip is
					// the formatted value from sessionNameCache.
					GUI.Box(customRect, new GUIContent("", sessionNameCache[i]), "label");
				}
			}
		}
		HoveredBarIndex = hoveredIndex;
	}

	//Render bars with the specific offset
	public void Render (Vector2 offset, ref Rect scrollRect) {
		// Used when the graph sits inside a parent scroll view: the offsets convert hit areas to
		// screen space, and scrollRect clips them.
		offsetX = scrollRect.x;
		offsetY = scrollRect.y - offset.y;
		parentScrollRect = scrollRect;
		DoRender ();
	}
    
	public void Render (bool _disableBarBehaviour) {
		// The flag holds only for this one render and is then reset.
		disableBarBehaviour = _disableBarBehaviour;
		Render ();
		disableBarBehaviour = false;
	}

	Rect parentScrollRect = new Rect();

	public void Render () {
		// Standalone use clips hit areas against mainRect. offsetX and offsetY keep whatever
		// values they last had.
		parentScrollRect = mainRect;
		DoRender ();
	}

	/// <summary>
	/// Runs on each OnGUI pass. It creates the skin-based styles on first use, runs any pending
	/// layout, and applies a queued zoom change before a queued hover change (zooming clears
	/// hover). It then draws everything, patches newly visible summaries, draws the bars, and
	/// raises ZoomLevelChange last.
	/// </summary>
	void DoRender () {

		if (horizontalScrollbarStyle == null) {
			horizontalScrollbarStyle = new GUIStyle(GUI.skin.horizontalScrollbar);
			// The real scrollbar height is now known, so layout must run again.
			needsLayout = true;
		}
		if (zoomLevelControlsStyle == null) {
			zoomLevelControlsStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.button);
		}
		
		if (needsLayout || zoomLevelControlsNeedLayout) {
			DoLayout ();
			this.needsLayout = false;
		}

		bool zoomLevelChanged = false;
		
		if (newZoomOutLevel.HasValue) {
			zoomLevelChanged = true;
			OnZoomOutLevelChange();
		}

		if (hoveredBarIndexChanged) {
			hoveredBarIndexChanged = false;
			OnHoveredBarIndexChange();
		}

		textureStyle.normal.background = (Texture2D)PlotGraph.BackgroundTexture;
		GUI.Label (new Rect (graphRect.x, graphRect.y, graphRect.width, graphRect.height - graphHeightScrollDelta), "", textureStyle);
		textureStyle.normal.background = gridTexture;
		GUI.Label (new Rect (graphRect.x, graphRect.y, Mathf.Floor(graphRect.width), Mathf.Floor(graphRect.height - graphHeightScrollDelta)), "", textureStyle);
		if (showAxisXLabels) {
			for (int i = 0; i < numLabelsAxisX; ++i) {
				GUI.Label (labelAxisXRect [i], labelsAxisX [i], axisLabelStyleX.Internal);
			}
		}
		if (showAxisYLabels) {
			for (int i = 0; i < numLabelsAxisY; ++i) {
				GUI.Label (labelAxisYRect [i], labelsAxisY [i], axisLabelStyleY.Internal);
			}
		}
		if (bars != null) {
			var oldBarScrollPos = barScrollPos;
			// The scrollbar shows when the bars overflow or zoom buttons are on. It ends at the
			// zoom-in button and ranges from 0 to max(scrollWidth, width).
			if (scrollWidth >= graphRect.width || hasZoomLevelControls) {
				barScrollPos.x = GUI.HorizontalScrollbar(
					new Rect(graphRect.x, graphRect.yMax - graphHeightScrollDelta, zoomInButtonRect.x - graphRect.x, horizontalScrollbarStyle.fixedHeight),
					barScrollPos.x, graphRect.width, 0, Mathf.Max(scrollWidth, graphRect.width), horizontalScrollbarStyle);
			} else {
				barScrollPos.x = 0;
			}
			if (hasZoomLevelControls) {
				var oldEnabled = GUI.enabled;
				GUI.enabled = CanZoomIn;
				if (GUI.Button(zoomInButtonRect, zoomInButtonContent, zoomLevelControlsStyle.Internal)) {
					ZoomIn();
				}
				GUI.enabled = canZoomOut;
				if (GUI.Button(zoomOutButtonRect, zoomOutButtonContent, zoomLevelControlsStyle.Internal)) {
					ZoomOut();
				}
				GUI.enabled = oldEnabled;
			}
			if (dateRangeSelectionLabelsRect.width > 0 && dateRangeSelectionLabelsRect.height > 0) {
				if (!string.IsNullOrEmpty(startDateLabelText)) {
					dateRangeSelectionLabelsStyle.alignment = TextAnchor.UpperLeft;
					GUI.Label(dateRangeSelectionLabelsRect, startDateLabelText, dateRangeSelectionLabelsStyle.Internal);
				}
				if (!string.IsNullOrEmpty(endDateLabelText)) {
					dateRangeSelectionLabelsStyle.alignment = TextAnchor.UpperRight;
					GUI.Label(dateRangeSelectionLabelsRect, endDateLabelText, dateRangeSelectionLabelsStyle.Internal);
				}
			}
			GUI.BeginScrollView(new Rect(graphRect) { height = graphRect.height - graphHeightScrollDelta }, Vector2.zero, 
				new Rect(barScrollPos.x, barScrollPos.y, graphRect.width,  graphRect.height - graphHeightScrollDelta),
				false, false);
			// Recomputed because the scrollbar may have moved this frame.
			CalculateVisibleBarRange();
			// Pixels scrolled this frame, in bars. For example, 202.5 pixels at a 101.25-pixel
			// pitch is 2 bars.
			float scrollDeltaX = Mathf.Abs(barScrollPos.x - oldBarScrollPos.x) / (barWidths[zoomOutLevel] + barMarginX);
			scrollAmountInBars += scrollDeltaX;
			// Once a second or more has passed on the FixedUpdate timer, the average over that
			// window becomes the speed. It then holds until the next window closes.
			if (scrollTimer >= 1) {
				scrollingSpeedInBars = scrollAmountInBars/ scrollTimer;
				scrollTimer = 0;
				scrollAmountInBars = 0;
			}
			if (scrollingSpeedInBars <= maximalScrollingSpeedInBars) {
				// Each returned index is used as a bar index: the bar becomes a loading
				// placeholder and is typed, scaled and laid out. With outlier colouring, every bar
				// is then recoloured.
				var newLabels = SessionReview.RequestSummariesFromCurrentSet(GetSummaryIndex(leftMostVisibleBarIndex), rightMostVisibleBarIndex - leftMostVisibleBarIndex + 1);
				if (newLabels.Count > 0) {
					for (int i = 0; i < newLabels.Count; ++i) {
						bars[newLabels[i]] = new BarData("loading...");
						AssignBarType(newLabels[i]);
						AssignBarPercent(newLabels[i]);
						OnNewBar(newLabels[i]);
					}
					if (BarColoringUsesStatisticalOutliers) {
						AssignBarTypes();
					}
				}
			}
			DrawBars();
			GUI.EndScrollView();
		}
		
		// Raised after drawing, so listeners see the new level already laid out.
		if (zoomLevelChanged && ZoomLevelChange != null) {
			ZoomLevelChange(this);
		}
	}
	
	public Rect GetGraphRect() {
		return graphRect;
	}

	/// <summary>
	/// Inside FixedUpdate, Time.deltaTime is the fixed time step, so the timer advances once per
	/// physics step.
	/// </summary>
	void FixedUpdate () {
		scrollTimer += UnityEngine.Time.deltaTime;
	}
	
	/// <summary>
	/// Both ends come from GetBarIndexAtPosition at the viewport edges, and the right end is capped
	/// to the last bar. The date labels are rebuilt only when the range changes.
	/// </summary>
	void CalculateVisibleBarRange() {
		if (bars != null) {
			var left = GetBarIndexAtPosition(barScrollPos.x);
			var right = GetBarIndexAtPosition(barScrollPos.x + graphRect.width);
			if (right >= bars.Length) {
				right = bars.Length - 1;
			}
			if (leftMostVisibleBarIndex != left || rightMostVisibleBarIndex != right) {
				leftMostVisibleBarIndex = left;
				rightMostVisibleBarIndex = right;
				MakeDateRangeSelectionLabels();
			}
		} else {
			leftMostVisibleBarIndex = -1;
			rightMostVisibleBarIndex = -1;
			startDateLabelText = null;
			endDateLabelText = null;
		}
	}
	
	/// <summary>
	/// Position in bar pitches; a point in the gap after bar i counts as bar i + 1. For example,
	/// width 95, margin 6.25 (pitch 101.25) and x = 200 give 1.975. The gap share is 0.062 and the
	/// remainder 0.975 ≥ 0.938, so the result is 2; x = 150 gives 1.
	/// </summary>
	private int GetBarIndexAtPosition(float x) {
		var barIndexAtPoint = x / (barWidths[zoomOutLevel] + barMarginX);
		var floorIndex = Mathf.Floor(barIndexAtPoint);
		var actualMargin = barMarginX / (barWidths[zoomOutLevel] + barMarginX);
		var rem = barIndexAtPoint - floorIndex;
		int result;
		if (rem < 1 - actualMargin) {
			result = (int)Mathf.FloorToInt(barIndexAtPoint);
		} else {
			result = Mathf.CeilToInt(barIndexAtPoint);
		}
		return result;
	}
	
	/// <summary>
	/// Copies the first _count entries, so _labels must hold at least that many.
	/// </summary>
	public void setXAxisLabels (string[] _labels, int _count) {
		numLabelsAxisX = _count;
		labelsAxisX = new string[numLabelsAxisX];
		labelAxisXRect = new Rect[numLabelsAxisX];
		for (int i = 0; i < numLabelsAxisX; ++i) {
			labelsAxisX [i] = _labels [i];
		}
	}

	/// <summary>
	/// Rebuilds the bars from the current summary set at zoom level 0. Queuing level 0 in
	/// newZoomOutLevel makes the next DoRender run OnZoomOutLevelChange, which recomputes widths,
	/// reserve and placement for the new data.
	/// </summary>
	public void ResetReview() {
		startDateLabelText = null;
		endDateLabelText = null;
		zoomOutLevel = 0;
		HoveredBarIndex = null;
		hoveredRegion = null;
		CreateLabels();
		if (!Empty) {
			newZoomOutLevel = zoomOutLevel;
		} else {
			newZoomOutLevel = null;
		}
		hoveredBarIndexChanged = false;
	}

	/// <summary>
	/// Sets barMarginX and the width of every zoom level from graphRect.width, and disables levels
	/// that are not needed.
	/// </summary>
	void CalcBarWidth () {

		if (AdaptiveBarsNumPerGraph) {
			// Calculating the width of each bar with custom graph width

			barMarginX = minimalAdaptiveBarWidth * 0.1f;
			// Adaptive example: margin 5, width 300, 20 bars. 20 * 50 + 19 * 5 = 1095 is too wide,
			// so the count drops until 5 * 50 + 4 * 5 = 270 fits, giving width (300 - 20) / 5 =
			// 56.
			var numberOfBars = bars == null || bars.Length < MinimalNumberOfBarsPerGraph ? MinimalNumberOfBarsPerGraph : bars.Length;
			var tempGraphWidth = numberOfBars * minimalAdaptiveBarWidth + barMarginX * (numberOfBars -1);
			while (tempGraphWidth > graphRect.width) {
				--numberOfBars;
				tempGraphWidth = numberOfBars * minimalAdaptiveBarWidth + barMarginX * (numberOfBars -1);
			}

			barsNumPerGraph = numberOfBars;
			var totalBarMargin = barMarginX * (numberOfBars - 1);
			barWidths [0] = (graphRect.width - totalBarMargin) / barsNumPerGraph;
		} else {
			// Default calculations based on set graph width

			barsNumPerGraph = defaultBarsNumPerGraph;
			// Fixed example, width 500: the gaps total 25 and each gap is 25 / 4 = 6.25, so bar
			// width is (500 - 25) / 5 = 95.
			var totalBarMargin = graphRect.width * barMarginSumPercentX;
			barMarginX = totalBarMargin / (barsNumPerGraph - 1);
			barWidths [0] = (graphRect.width - totalBarMargin) / barsNumPerGraph;  
		}

		// If every bar fits at level 0, levels 1 and 2 become 0. Otherwise each level halves the
		// previous one, and the first level where all bars fit is stretched to fill and disables
		// the levels after it. For example, 20 bars at 95 and margin 6.25 on 500 pixels give 47.5
		// at level 1 and 23.75 at level 2, both still overflowing.
		if (!Empty) {
			var scrollWidth = bars.Length * barWidths[0] + (bars.Length - 1) * barMarginX;
			int existingZoomLevelIndex = 2;
			if (scrollWidth <= graphRect.width) {
				existingZoomLevelIndex = 0;
			}
			for (int i = 1; i < barWidths.Length; ++i) {
				if (i > existingZoomLevelIndex) {
					barWidths[i] = 0;
				}
				else
				{
					barWidths [i] = barWidths [i - 1] / 2;
					if (bars.Length * barWidths[i] + (bars.Length - 1) * barMarginX <= graphRect.width) {
						existingZoomLevelIndex = i;
						barWidths [i] = (graphRect.width - (bars.Length - 1) * barMarginX) / bars.Length;
					}
				}
			}
			// Level 2 is capped at 12 pixels, then stretched if that fits. Continuing the example,
			// 20 * 12 + 118.75 = 358.75 fits, so the width becomes (500 - 118.75) / 20 = 19.06.
			if (barWidths[2] > 12) {
				barWidths[2] = 12;
				if (bars.Length * barWidths[2] + (bars.Length - 1) * barMarginX <= graphRect.width) {
					barWidths[2] = (graphRect.width - (bars.Length - 1) * barMarginX) / bars.Length;
				}
			}
		} else {
			for (var i = 1; i < barWidths.Length; ++i) {
				barWidths[i] = 0;
			}
		}

		// If the current level was disabled, queue the nearest wider level that still has a width.
		if (barWidths [zoomOutLevel] == 0) {
			while(CanZoomIn) {
				ZoomIn();
			}
		}
	}

	public const int NumZoomLevels = 3;
	
	int zoomOutLevel = 0;

	public bool CanZoomIn {
		get {
			return NextZoomInAmount != 0;
		}
	}

	/// <summary>
	/// Counts steps down from the pending or current level to the nearest level with a nonzero
	/// width, or 0 if there is none. For example, at level 2 with widths [95, 0, 12] the result is
	/// 2; at level 0 it is 0.
	/// </summary>
	private int NextZoomInAmount {
		get {
			int nextLevel = (newZoomOutLevel ?? zoomOutLevel) - 1;
			int amount = 0;
			for (; nextLevel >= 0; --nextLevel) {
				++amount;
				if (barWidths[nextLevel] > 0) {
					break;
				}
			}
			if (nextLevel < 0)
				return 0;
			return amount;
		}
	}
	
	public bool CanZoomOut {
		get {
			return canZoomOut;
		}
	}
	
	/// <summary>
	/// Same test as CanZoomOut, against the pending level when one is queued.
	/// </summary>
	private bool canZoomOut {
		get {
			int nextLevel = (newZoomOutLevel ?? zoomOutLevel) + 1;
			return nextLevel < NumZoomLevels && barWidths[nextLevel] > 0;
		}
	}

	/// <summary>
	/// Changes are queued in newZoomOutLevel and applied at the next DoRender. Queued values chain,
	/// so two calls before a render move two steps.
	/// </summary>
	public void ZoomIn() {
		int amount = NextZoomInAmount;
		if (amount == 0)
			return;
		newZoomOutLevel = (newZoomOutLevel ?? zoomOutLevel) - amount;
	}

	public void ZoomOut() {
		if (!CanZoomOut)
			return;
		newZoomOutLevel = (newZoomOutLevel ?? zoomOutLevel) + 1;
	}

	/// <summary>
	/// Queues level 0 unless it is already current or pending; does nothing when Empty.
	/// </summary>
	public void ZoomInMax() {
		if (Empty) {
			return;
		}
		int level = newZoomOutLevel ?? zoomOutLevel;
		if (level != 0) {
			newZoomOutLevel = 0;
		}
	}

	/// <summary>
	/// Queues the most zoomed-out level unless it is already current or pending; does nothing when
	/// Empty.
	/// </summary>
	public void ZoomOutMax() {
		if (Empty) {
			return;
		}
		int level = newZoomOutLevel ?? zoomOutLevel;
		if (level != NumZoomLevels - 1) {
			newZoomOutLevel = NumZoomLevels - 1;
		}
	}
	
	public event Action<SRBarGraph> ZoomLevelChange;

	/// <summary>
	/// Null when no zoom change is pending.
	/// </summary>
	int? newZoomOutLevel = null;

	/// <summary>
	/// Applies the queued level, recomputes widths, reserve and placement, and scrolls so the bar
	/// that was in the middle of the view stays centred.
	/// </summary>
	void OnZoomOutLevelChange () {
		HoveredBarIndex = null;
		hoveredBarIndexChanged = false;
		zoomOutLevel = (int) newZoomOutLevel;
		newZoomOutLevel = null;
		// The middle visible bar is the anchor for the new scroll position.
		int barIndex = leftMostVisibleBarIndex + (rightMostVisibleBarIndex - leftMostVisibleBarIndex)/2;
		CalcBarWidth();
		scrollWidth = bars.Length * barWidths[zoomOutLevel] + (bars.Length - 1) * barMarginX;
		var oldGraphHeightScrollDelta = graphHeightScrollDelta;
		if (scrollWidth >= graphRect.width)
			graphHeightScrollDelta = horizontalScrollbarStyle != null ? horizontalScrollbarStyle.fixedHeight : 16;
		else
			graphHeightScrollDelta = 0;
		LayoutDateRangeSelectionLabels();
		if (LayoutZoomLevelControls()) {
			zoomLevelControlsNeedLayout = false;
		}
		graphHeightScrollDelta = Mathf.Max(graphHeightScrollDelta, zoomInButtonRect.height, zoomOutButtonRect.height) + dateRangeSelectionLabelsRect.height;
		// Grid and Y labels depend on the usable height, so they are rebuilt only when the reserve
		// changed.
		if (!Mathf.Approximately(graphHeightScrollDelta, oldGraphHeightScrollDelta)) {
			PlaceAxisYLabel();
			GenerateGridTexture();
		}
		PlaceBars();
		
		// Centres the anchor bar, clamped to the content. For example, bar 15 at width 18, margin
		// 6 and a 500-pixel plot gives 15 * 24 + 9 - 250 = 119.
		barScrollPos.x = Mathf.Max(barIndex * (barWidths[zoomOutLevel] + barMarginX) +
				                           barWidths[zoomOutLevel] / 2f - graphRect.width / 2f, 0);
		if (barScrollPos.x > scrollWidth - graphRect.width) {
			barScrollPos.x = scrollWidth - graphRect.width;
		}
		CalculateVisibleBarRange();
		MakeDateRangeSelectionLabels();
	}

	int? hoveredBarIndex;
	HoveredRegion? hoveredRegion;
	bool hoveredBarIndexChanged = false;
	
	/// <summary>
	/// index uses the bar/gap encoding from DrawBars. mousePosOffsetX is the mouse offset from the
	/// region's left edge, and mouseLocalPos is the mouse position inside the plot.
	/// </summary>
	struct HoveredRegion {
		public int index;
		public float mousePosOffsetX;
		public Vector2 mouseLocalPos;
		
		public override string ToString() {
			return string.Format("HoveredRegion {{ index = {0}, mousePosOffsetX = {1}, mouseLocalPos = {2} }}", index, mousePosOffsetX, mouseLocalPos);
		}
	}

	/// <summary>
	/// A real change sets hoveredBarIndexChanged, and DoRender then calls OnHoveredBarIndexChange.
	/// </summary>
	int? HoveredBarIndex {
		get {
			return hoveredBarIndex;
		}
		set {
			if (hoveredBarIndex == value)
				return;
			hoveredBarIndex = value;
			hoveredBarIndexChanged = true;
		}
	}

	/// <summary>
	/// At levels 1 and 2, widens the hovered bar to level-0 width, shifts the later bars right, and
	/// scrolls so the same content stays under the mouse. At level 0 nothing changes.
	/// </summary>
	void OnHoveredBarIndexChange () {
		hoveredBarIndexChanged = false;
		if (zoomOutLevel == 0) {
			return;
		}
		if (HoveredBarIndex.HasValue) {
			// The hovered bar counts at level-0 width.
			scrollWidth = (bars.Length - 1) * barWidths[zoomOutLevel] + barWidths[0] + (bars.Length - 1) * barMarginX;
		} else {
			scrollWidth = bars.Length * barWidths[zoomOutLevel] + (bars.Length - 1) * barMarginX;
		}
		var oldGraphHeightScrollDelta = graphHeightScrollDelta;
		if (scrollWidth >= graphRect.width)
			graphHeightScrollDelta = horizontalScrollbarStyle != null ? horizontalScrollbarStyle.fixedHeight : 16;
		else
			graphHeightScrollDelta = 0;
		graphHeightScrollDelta = Mathf.Max(graphHeightScrollDelta, zoomInButtonRect.height, zoomOutButtonRect.height) + dateRangeSelectionLabelsRect.height;
		if (!Mathf.Approximately(graphHeightScrollDelta, oldGraphHeightScrollDelta)) {
			PlaceAxisYLabel();
			GenerateGridTexture();
		}
		for (int i = 0; i < bars.Length; ++i) {
			PlaceBar(i);
		}
		if (HoveredBarIndex.HasValue) {
			if (hoveredRegion != null) {
				// Puts the widened bar's centre under the mouse, then nudges the scroll so the
				// whole bar is visible.
				barScrollPos.x = Mathf.Max(bars[HoveredBarIndex.Value].rect.center.x - hoveredRegion.Value.mouseLocalPos.x, 0); 
			}
			if (bars[HoveredBarIndex.Value].rect.x < barScrollPos.x) {
				barScrollPos.x = bars[HoveredBarIndex.Value].rect.x;
			}
			if (bars[HoveredBarIndex.Value].rect.xMax > barScrollPos.x + graphRect.width) {
				barScrollPos.x = bars[HoveredBarIndex.Value].rect.xMax - graphRect.width;
			}
		} else if (hoveredRegion != null) {
			// With no bar hovered but a region known, rebuild that region's left edge at the
			// current widths and keep the mouse over the same point. For example, index 7 (the gap
			// after bar 3) at width 47.5 and margin 6.25 gives 3 * 53.75 + 47.5 = 208.75.
			var barXPos = (hoveredRegion.Value.index / 2) * (barWidths[zoomOutLevel] + barMarginX) +
				barWidths[zoomOutLevel] * (hoveredRegion.Value.index % 2);
			barScrollPos.x = barXPos + hoveredRegion.Value.mousePosOffsetX - hoveredRegion.Value.mouseLocalPos.x;
			if (barScrollPos.x < 0) {
				barScrollPos.x = 0;
			}
		}
		// Keeps the view from scrolling past the end of the content.
		if (barScrollPos.x > scrollWidth - graphRect.width) {
			barScrollPos.x = scrollWidth - graphRect.width;
		}
		CalculateVisibleBarRange();
	}

	const int originalBarLabelFontSize = 14;
	
	/// <summary>
	/// Bars cover the tail of the summary set. With 40 summaries and 12 bars, bar 0 is summary 28.
	/// Before bars exist, the index is returned unchanged.
	/// </summary>
	int GetSummaryIndex(int index) {
		if (bars == null)
			return index;
		return SessionReview.GetCurrentSummarySetSize() - bars.Length + index;
	}

	/// <summary>
	/// Ready summaries get full labels, None and Pending get a loading placeholder, and any other
	/// state leaves the entry as it was.
	/// </summary>
	void CreateLabel (int index) {
		var summary = SessionReview.GetSummaryFromCurrentSet(GetSummaryIndex(index));
		if (summary.CurrentState == SessionReview.Summary.State.Ready) {
			bars[index] = CreateBar(summary);
		} else if (summary.CurrentState == SessionReview.Summary.State.None) {
			bars[index] = new BarData("loading...");
		} else if (summary.CurrentState == SessionReview.Summary.State.Pending) {
			bars[index] = new BarData("loading...");
		}
		AssignBarType(index);
		AssignBarPercent(index);
	}

	/// <summary>
	/// Chooses which summaries get bars, builds the Y axis, then creates every bar. No bars are
	/// built when the range is empty or the axis has no labels.
	/// </summary>
	void CreateLabels () {
		var size = 0;
		if (ShowOnlyLastWeekSessions) {
			var cutoffDate = DateTime.Today.AddDays(-10);
			startSessionIndex = SessionReview.GetCurrentSummarySetSize();
			while (startSessionIndex > 0) {
				var summary = SessionReview.GetSummaryFromCurrentSet(startSessionIndex - 1);
				// Walks backward from the end. Only a Ready summary dated before today minus 10
				// days stops the walk, so summaries that are not ready are always included.
				if (summary.CurrentState == SessionReview.Summary.State.Ready && summary.Date < cutoffDate) {
					break;
				}
				--startSessionIndex;
			}
			size = SessionReview.GetCurrentSummarySetSize() - startSessionIndex;
		} else {
			startSessionIndex = 0;
			size = SessionReview.GetCurrentSummarySetSize();
		}
		// Clearing bars first leaves the graph Empty when the set is empty.
		bars = null;
		if (size <= 0) {
			return;
		}

		// The axis must exist before the bars, because AssignBarPercent scales by labelMin and
		// labelMax.
		SetupYAxis();
		if (numLabelsAxisY > 0) {
			bars = new BarData[size];
			sessionNameCache = new string[bars.Length];
			// Any exception while building leaves the graph without bars and logs the message.
			try {
				for (int i = 0; i < size; ++i) {
					CreateLabel(i);
				}
			} catch (Exception ex) {
				Debug.Log (ex.Message);
				bars = null;
			}
			if (BarColoringUsesStatisticalOutliers) {
				AssignBarTypes();
			}
		}
	}

	/// <summary>
	/// Height fraction defaults to 1 for bars without a value. Otherwise it is scaled into the axis
	/// range and sessionNameCache gets the formatted value. For example, an HR axis of 40 to 100
	/// and a value of 70 give 0.5 and "70 bpm".
	/// </summary>
	void AssignBarPercent (int index) {
		var summary = SessionReview.GetSummaryFromCurrentSet(GetSummaryIndex(index));
		bars [index].heightPercent = 1f;
		var stat = summary[dataType];
		if (summary.CurrentState == SessionReview.Summary.State.Ready) {
			if (stat.HasValue && !float.IsNaN(stat.Value)) {
				var statValue = stat.Value;
				switch (dataType) {
					case SessionStatistics.StatisticType.HRAverage:
					case SessionStatistics.StatisticType.HRAverageMax:
					case SessionStatistics.StatisticType.HRAverageMin:
					case SessionStatistics.StatisticType.HRAverageChange:
					case SessionStatistics.StatisticType.HRRangeAverage:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache[index] = string.Format ("{0:0.#} bpm", statValue);
						break;
					case SessionStatistics.StatisticType.SCLChange:
					case SessionStatistics.StatisticType.SCLAverage:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						var units = (float) SVClient.SkinConductanceUnits;
						var unitsString = Mathf.Approximately(units, 1) ? " uS" : ", " + units + " uS";
						sessionNameCache [index] = string.Format ("{0:0.0#}{1}", statValue, unitsString);
						break;
					case SessionStatistics.StatisticType.TempCAverage:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache [index] = string.Format ("{0:0.#} ºC", statValue);
						break;
					case SessionStatistics.StatisticType.TempFAverage:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache [index] = string.Format ("{0:0.#} ºF", statValue);
						break;
					case SessionStatistics.StatisticType.BVPAmplitudeAverage:
					case SessionStatistics.StatisticType.BVPAmplitudeChange:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache [index] = string.Format ("{0:0.#}", statValue);
						break;
					case SessionStatistics.StatisticType.LFHFRatio:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache [index] = string.Format ("{0:0.00#}", statValue);
						break;
					case SessionStatistics.StatisticType.RawSmoothnessAverage:
					case SessionStatistics.StatisticType.EMGAverage:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache [index] = string.Format ("{0:0.0#}", statValue);
						break;
					case SessionStatistics.StatisticType.rMSSD:
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache [index] = string.Format ("{0:0} ms", statValue);
						break;
					case SessionStatistics.StatisticType.BreathTime:
						// The value is converted to the unit the axis uses before scaling.
						statValue = ActiveUser.instance.GetBPMIfNeeded(statValue);
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						var _breathWord = ActiveUser.instance.IsBreathsPerMinute
							? " br/min"
							: " sec/br";
						sessionNameCache[index] = string.Format ("{0:0.#}{1}", statValue, _breathWord);
						break;
                    case SessionStatistics.StatisticType.RespirationRateFromBeltBPMAverage:
                        bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
                        var _breathWordPointBMP = "br/min";
                        sessionNameCache[index] = string.Format("{0:0.#}" + " " + _breathWordPointBMP, statValue);
                        break;
                    case SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage:
                        bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
                        var _breathWordPointSPB = "sec/br";
                        sessionNameCache[index] = string.Format("{0:0.#}"+" "+_breathWordPointSPB, statValue);
                        break;
					case SessionStatistics.StatisticType.HRAveragePercentChange:
					case SessionStatistics.StatisticType.SCLPercentChange:
					case SessionStatistics.StatisticType.PercentToTargetChange:
						// These axes are in percent, so the value is multiplied by 100 before
						// scaling. The tooltip clamps to 0–100%, so a negative change shows "0%".
						bars [index].heightPercent = (statValue*100f - labelMin)/(labelMax - labelMin);
						sessionNameCache [index] = Mathf.FloorToInt(Mathf.Clamp01(statValue) * 100).ToString () + "%";
						break;
					case SessionStatistics.StatisticType.SmoothnessDifficultyPercent:
						// This axis runs from 0 to 1, so the raw value is already the fraction.
						bars[index].heightPercent = statValue;
						sessionNameCache [index] = GetSmoothnessDifficultyPercentLabel(statValue);
						break;
					default:
						// On the default axis (-0.08 to 1), a value of 0.5 gives 0.58 / 1.08 =
						// 0.54 and the tooltip "50%".
						bars[index].heightPercent = (statValue - labelMin) / (labelMax - labelMin);
						sessionNameCache [index] = Mathf.FloorToInt(Mathf.Clamp01(statValue) * 100).ToString () + "%";
						break;
				}
			}
		} else {
			bars [index].heightPercent = 1f;
		}
	}

	static readonly string[] SmoothnessDifficultyLevels = { "Easy", "Standard", "Intermediate", "Challenging", "Extreme", "Max" };

	/// <summary>
	/// Maps a fraction onto the six levels with ceil(p * 6) - 1, clamped. For example, 0 and 0.1
	/// give "Easy", 0.17 gives "Standard", 0.5 gives "Intermediate" and 1 gives "Max".
	/// </summary>
	public static string GetSmoothnessDifficultyPercentLabel(float difficultyPercent) {
		difficultyPercent = Mathf.Clamp01(difficultyPercent);
		var index = Mathf.CeilToInt(difficultyPercent * SmoothnessDifficultyLevels.Length) - 1;
		if (index < 0) {
			index = 0;
		} else if (index >= SmoothnessDifficultyLevels.Length) {
			index = SmoothnessDifficultyLevels.Length - 1;
		}
		return SmoothnessDifficultyLevels[index];
	}

	/// <summary>
	/// Sets labelMax, labelMin, increment and the Y label strings for dataType. Errors reading the
	/// data range are logged, leaving whatever values were set before the failure.
	/// </summary>
	void SetupYAxis () {
		increment = 0;
		// Manual mode keeps the existing labels and range and only recomputes the step.
		if (axisYLabelsManual && numLabelsAxisY > 0) {
			increment = (labelMax - labelMin) / (numLabelsAxisY - 1);
		} else {
			labelsAxisY = null;
			var showMinLabel = true;
			string units = "";
			switch (dataType) {
				case SessionStatistics.StatisticType.HRAverage:
				case SessionStatistics.StatisticType.HRAverageMax:
				case SessionStatistics.StatisticType.HRAverageMin:
				case SessionStatistics.StatisticType.HRAverageChange:
				case SessionStatistics.StatisticType.HRRangeAverage:
					numLabelsAxisY = 5;
					try {
						// The data range is widened to whole numbers, and the bottom is padded by
						// 8% of the range. For example, 52.7 to 88.3 becomes 52 to 89, then 49.04
						// to 89, before Calc.GetGraphAxisParams rounds it.
						labelMax = Mathf.Ceil((float)SessionReview.GetCurrentSummarySetMaxOf(dataType));
						labelMin = Mathf.Floor((float)SessionReview.GetCurrentSummarySetMinOf(dataType));
						showMinLabel = labelMin < 0;
						labelMin -= (labelMax - labelMin)*0.08f;

						var graphAxisParams = Calc.GetGraphAxisParams(labelMin, labelMax, numLabelsAxisY);
						// The rounded minimum is adopted only when negatives are shown or it stays
						// at or above zero. Otherwise the padded minimum is kept, and any label
						// below zero comes out blank.
						if (showMinLabel || (graphAxisParams.min >= 0)) {
							labelMin = graphAxisParams.min;
						}
						labelMax = graphAxisParams.max;
						numLabelsAxisY = graphAxisParams.numLabels;
						increment = graphAxisParams.increment;
						units = " bpm";
					}
					catch (Exception ex) {
						Debug.Log (ex.Message);
					}
					break;
				case SessionStatistics.StatisticType.HRAveragePercentChange:
				case SessionStatistics.StatisticType.SCLPercentChange:
				case SessionStatistics.StatisticType.PercentToTargetChange:
					numLabelsAxisY = 5;
					try {
						labelMax = Mathf.Ceil ((float)SessionReview.GetCurrentSummarySetMaxOf (dataType)*100.0f);
						labelMin = Mathf.Floor ((float)SessionReview.GetCurrentSummarySetMinOf (dataType)*100.0f);
						showMinLabel = labelMin < 0;
						labelMin -= (labelMax - labelMin)*0.08f;

						var graphAxisParams = Calc.GetGraphAxisParams(labelMin, labelMax, numLabelsAxisY);
						if (showMinLabel || (graphAxisParams.min >= 0)) {
							labelMin = graphAxisParams.min;
						}
						labelMax = graphAxisParams.max;
						numLabelsAxisY = graphAxisParams.numLabels;
						increment = graphAxisParams.increment;
						units = " %";
					}
					catch (Exception ex) {
						Debug.Log (ex.Message);
					}
					break;
				case SessionStatistics.StatisticType.SCLChange:
				case SessionStatistics.StatisticType.SCLAverage:
					numLabelsAxisY = 5;
					try {
						labelMax = Mathf.Ceil ((float)SessionReview.GetCurrentSummarySetMaxOf (dataType));
						labelMin = Mathf.Floor ((float)SessionReview.GetCurrentSummarySetMinOf (dataType));
						showMinLabel = labelMin < 0;
						labelMin -= (labelMax - labelMin)*0.08f;

						var graphAxisParams = Calc.GetGraphAxisParams(labelMin, labelMax, numLabelsAxisY);
						if (showMinLabel || (graphAxisParams.min >= 0)) {
							labelMin = graphAxisParams.min;
						}
						labelMax = graphAxisParams.max;
						numLabelsAxisY = graphAxisParams.numLabels;
						increment = graphAxisParams.increment;
						{
							var units2 = (float) SVClient.SkinConductanceUnits;
							var unitsString = Mathf.Approximately(units2, 1) ? " uS" : ", " + units2 + " uS";
							units = unitsString;
						}
					}
					catch (Exception ex) {
						Debug.Log (ex.Message);
					}
					break;
				case SessionStatistics.StatisticType.BreathTime:
				case SessionStatistics.StatisticType.RespirationRateFromBeltBPMAverage:
				case SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage:
					numLabelsAxisY = 5;
					showMinLabel = false;
					try {
						// BreathTime uses a fixed 4 to 15 range converted to the user's unit. If
						// the conversion puts the minimum above the maximum, the two are swapped.
						if (dataType == SessionStatistics.StatisticType.BreathTime) {
							labelMax = ActiveUser.instance.GetBPMIfNeeded(15);
							labelMin = ActiveUser.instance.GetBPMIfNeeded(4);
							if (labelMin > labelMax) {
								var temp = labelMin;
								labelMin = labelMax;
								labelMax = temp;
							}
						} else {
							labelMax = Mathf.Ceil ((float)SessionReview.GetCurrentSummarySetMaxOf (dataType));
							labelMin = Mathf.Floor ((float)SessionReview.GetCurrentSummarySetMinOf (dataType));
						}

						labelMin -= (labelMax - labelMin)*0.08f;

						var graphAxisParams = Calc.GetGraphAxisParams(labelMin, labelMax, numLabelsAxisY);
						if (showMinLabel || (graphAxisParams.min >= 0)) {
							labelMin = graphAxisParams.min;
						}
						labelMax = graphAxisParams.max;
						numLabelsAxisY = graphAxisParams.numLabels;
						increment = graphAxisParams.increment;
						units = dataType == SessionStatistics.StatisticType.RespirationRateFromBeltBPMAverage || dataType != SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage && ActiveUser.instance.IsBreathsPerMinute
							? " br/min"
							: " sec/br";
					}
					catch (Exception ex) {
						Debug.Log (ex.Message);
					}
					break;
				case SessionStatistics.StatisticType.BVPAmplitudeAverage:
				case SessionStatistics.StatisticType.BVPAmplitudeChange:
				case SessionStatistics.StatisticType.LFHFRatio:
				case SessionStatistics.StatisticType.rMSSD:
				case SessionStatistics.StatisticType.TempCAverage:
				case SessionStatistics.StatisticType.TempFAverage:
				case SessionStatistics.StatisticType.RawSmoothnessAverage:
				case SessionStatistics.StatisticType.EMGAverage:
					numLabelsAxisY = 5;
					try {
						labelMax = Mathf.Ceil ((float)SessionReview.GetCurrentSummarySetMaxOf (dataType));
						labelMin = Mathf.Floor ((float)SessionReview.GetCurrentSummarySetMinOf (dataType));
						showMinLabel = labelMin < 0;
						// A flat, nonzero range is spread around the value. For example, 10 to 10
						// becomes 5 to 15 before padding.
						if (Mathf.Approximately(labelMax - labelMin, 0) && !Mathf.Approximately(labelMax, 0)) {
							labelMax *= 1.5f;
							labelMin *= 0.5f;
						}
						labelMin -= (labelMax - labelMin)*0.08f;

						var graphAxisParams = Calc.GetGraphAxisParams(labelMin, labelMax, numLabelsAxisY);
						if (showMinLabel || (graphAxisParams.min >= 0)) {
							labelMin = graphAxisParams.min;
						}
						labelMax = graphAxisParams.max;
						numLabelsAxisY = graphAxisParams.numLabels;
						increment = graphAxisParams.increment;
						if (dataType == SessionStatistics.StatisticType.rMSSD) {
							units = " ms";
						} else if (dataType == SessionStatistics.StatisticType.TempCAverage) {
							units = " ºC";
						} else if (dataType == SessionStatistics.StatisticType.TempFAverage) {
							units = " ºF";
						}
					}
					catch (Exception ex) {
						Debug.Log (ex.Message);
					}
					break;
				case SessionStatistics.StatisticType.SmoothnessDifficultyPercent:
					// Six level names from top to bottom, plus an empty bottom label: seven labels
					// one sixth apart on a 0 to 1 axis.
					numLabelsAxisY = SmoothnessDifficultyLevels.Length + 1;

					labelsAxisY = new string[numLabelsAxisY];
					for (int i = 0; i < SmoothnessDifficultyLevels.Length; ++i) {
						labelsAxisY[i] = SmoothnessDifficultyLevels[SmoothnessDifficultyLevels.Length - i - 1];
					}
					labelsAxisY[numLabelsAxisY - 1] = "";

					increment = 1f / (numLabelsAxisY - 1);
					labelMax = 1f;
					labelMin = 0f;
					break;
				default:
					// Fixed percentage axis. The minimum of -0.08 lifts the 0% line slightly off
					// the bottom, where the empty sixth label sits.
					numLabelsAxisY = 6;
					labelsAxisY = new [] { "100%", "75%", "50%", "25%", "0%", "" };
					units = " %";
					increment = 0.25f;
					labelMax = 1f;
					labelMin = -0.08f;
					break;
			}
			labelAxisYRect = new Rect[numLabelsAxisY];
			// Generated labels step down from labelMax, clamped to labelMin, and are blank when
			// negative and negatives are hidden. If both ends are 0, the entries stay null.
			if (labelsAxisY == null) {
				labelsAxisY = new string[numLabelsAxisY];
				for (int i = 0; i < numLabelsAxisY; ++i) {
					if (labelMax != 0 || labelMin != 0) {
						var yLabelValue = (float)labelMax - increment * i;
						if (yLabelValue < labelMin) {
							yLabelValue = (float)labelMin;
						}
						if (yLabelValue >= 0 || showMinLabel) {
							labelsAxisY[i] = yLabelValue.ToString() + units;
						}
						else {
							labelsAxisY[i] = "";
						}
					}
				}
			}
		}
	}

	public enum AxisXLabelType {
		Manual,
		AutoSessionDate
	}

	/// <summary>
	/// Values double as indices into the texture arrays, and Count sizes them.
	/// </summary>
	private enum BarType {
		Unsatisfactory = 0,
		Satisfactory = 1,
		Good = 2,
		NotReady = 3,
		Undefined = 4,
		Count = Undefined + 1
	}

	/// <summary>
	/// Sets a bar's rect in scroll space from its height fraction, with at least 1 pixel of height.
	/// For example, a usable height of 280 and a fraction of 0.5 give height 140 at y = 140. A
	/// hovered bar takes level-0 width and pushes later bars right by the difference.
	/// </summary>
	void PlaceBar(int index) {
		var barHeight = (graphRect.height - graphHeightScrollDelta) * bars[index].heightPercent;
		barHeight = barHeight > 0 ? barHeight : 1;
		var x = (barWidths[zoomOutLevel] + barMarginX) * index;
		if (HoveredBarIndex.HasValue && HoveredBarIndex.Value < index) {
			x -= barWidths[zoomOutLevel];
			x += barWidths[0];
		}
		bars[index].rect = new Rect(x,
		                            graphRect.height - graphHeightScrollDelta - barHeight, 
		                            HoveredBarIndex == index ? barWidths[0] : barWidths[zoomOutLevel], 
		                            barHeight);
		bars[index].regular.textRect.x = x;
		bars[index].compact.textRect.x = x;
	}

	/// <summary>
	/// Places the bar, then lays out its labels into the given size class at the given width.
	/// </summary>
	void PlaceBar(int index, ref int barLabelFontSize, float barWidth, ref BarData.SizeClassData sizeClassData, BarData.SizeClassData.Flags flags) {
		PlaceBar(index);
		LayoutBarLabels(ref barLabelFontSize, barWidth, ref bars[index], ref sizeClassData, flags);
	}

	/// <summary>
	/// Converts the summary index to a bar index using startSessionIndex; for example, summary 35
	/// with a start of 28 is bar 7. Indices outside the bars are ignored. The bar is rebuilt, the
	/// date labels are refreshed if it is at a visible edge, and colouring is redone.
	/// </summary>
	private void OnSummaryBecomeAvailable(int summaryIndex, SessionReview.Summary summary) {
		if (bars == null) {
			return;
		}
		summaryIndex -= startSessionIndex;
		if (summaryIndex >= 0 && summaryIndex < bars.Length) {
			bars[summaryIndex] = CreateBar(summary);
			if (summaryIndex == leftMostVisibleBarIndex || summaryIndex == rightMostVisibleBarIndex) {
				MakeDateRangeSelectionLabels();
			}
			AssignBarType(summaryIndex);
			AssignBarPercent(summaryIndex);
			OnNewBar(summaryIndex);
			if (BarColoringUsesStatisticalOutliers) {
				AssignBarTypes();
			}
		}
	}
	
	/// <summary>
	/// Same two-pass label layout as PlaceBars, for one new bar. If its label needs a smaller
	/// shared font, every other bar is laid out again at that size.
	/// </summary>
	private void OnNewBar(int barIndex) {
		barTextureStyle.font = regularBarLabelFont.resource;
		PlaceBar(barIndex, ref regularBarLabelFont.size, barWidths[0], ref bars[barIndex].regular, BarData.SizeClassData.Flags.Everything);
		if (zoomOutLevel == 2 || zoomOutLevel == 0) {
			bars[barIndex].compact = bars[barIndex].regular;
		}
		for (int i = 0; i < bars.Length; ++i) {	
			// lay out bar labels with the font size dictated by a bar which has the smallest font size
			if (bars[i].regular.fontSize != regularBarLabelFont.size) {
				LayoutBarLabels(ref regularBarLabelFont.size, barWidths[0], ref bars[i], ref bars[i].regular, BarData.SizeClassData.Flags.Everything);
			}
			if (zoomOutLevel == 2 || zoomOutLevel == 0) {
				// zoomed out - compact = regular
				bars[i].compact = bars[i].regular;
			}
		}
		regularBarLabelFont.resource = barTextureStyle.font;

		if (zoomOutLevel == 2 || zoomOutLevel == 0) {
			compactBarLabelFont = regularBarLabelFont;
		} else {
			barTextureStyle.font = compactBarLabelFont.resource;
			PlaceBar(barIndex, ref compactBarLabelFont.size, barWidths[zoomOutLevel], ref bars[barIndex].compact, CompactBarFlags);
			for (int i = 0; i < bars.Length; ++i) {
				// lay out bar labels with the font size dictated by a bar which has the smallest font size
				if (bars[i].compact.fontSize != compactBarLabelFont.size) {
					LayoutBarLabels(ref compactBarLabelFont.size, barWidths[zoomOutLevel], ref bars[i], ref bars[i].compact, CompactBarFlags);
				}
			}
			compactBarLabelFont.resource = barTextureStyle.font;
		}
	}

	/// <summary>
	/// Removes the static event handler and destroys the grid and bar textures, which Unity does
	/// not free on its own.
	/// </summary>
	void OnDestroy () {
		SessionReview.OnSummaryBecomeAvailable -= OnSummaryBecomeAvailable;

		if (gridTexture != null) {
			Destroy (gridTexture);
			gridTexture = null;
		}

		for (int i = 0; i < barTexture.Length; ++i) {
			if (barTexture [i] != null) {
				Destroy (barTexture [i]);
				barTexture [i] = null;
			}
			if (barTextureHover [i] != null) {
				Destroy (barTextureHover [i]);
				barTextureHover [i] = null;
			}
		}
	}

	/// <summary>
	/// Summaries with their own label show only that text, centred. Otherwise the bar gets
	/// date/time, duration, training category and feedback parts, stacked at the bottom.
	/// </summary>
	private BarData CreateBar(SessionReview.Summary summary) {
		var bar = new BarData(summary.Label);
		if (bar.text == string.Empty) {
			var dateTime = summary.Date;
			var dateText = dateTime.ToString("M/d");
			var timeText = dateTime.ToString("t");
			var dateTimeLabelTextBase = dateText + " " + timeText;
			const string dateTimeLabelTextMultilineSeparator = "\n";
			var dateTimeLabelTextMultiline = dateText + dateTimeLabelTextMultilineSeparator + timeText;
			bar.dateTimeLabelText = dateTimeLabelTextBase;
			bar.dateTimeLabelMultilineText = dateTimeLabelTextMultiline;
			
			var length = summary.Duration;
			const string lengthLabelTextSuffixSeconds = " seconds";
			const string lengthLabelTextSuffixSecond = " second";
			const string lengthLabelTextSuffixMinutes = " minutes";
			const string lengthLabelTextSuffixMinute = " minute";
			const string lengthLabelTextSuffixHours = " hours";
			const string lengthLabelTextSuffixHour = " hour";
			// Duration uses the largest whole unit. For example, 3725 seconds gives "1 hour", 125
			// gives "2 minutes" and 45 gives "45 seconds".
			var lengthi = Mathf.FloorToInt(length);
			var numHours = lengthi / 3600;
			var numMinutes = lengthi / 60;
			var lengthLabelText = string.Empty;
			if (numHours > 0) {
				lengthLabelText += numHours;
				lengthLabelText += (numHours > 1) ? lengthLabelTextSuffixHours : lengthLabelTextSuffixHour;
			} else if (numMinutes > 0) {
				lengthLabelText += numMinutes;
				lengthLabelText += (numMinutes > 1) ? lengthLabelTextSuffixMinutes : lengthLabelTextSuffixMinute;
			} else {
				lengthLabelText += (int) lengthi;
				lengthLabelText += (lengthi > 1) ? lengthLabelTextSuffixSeconds : lengthLabelTextSuffixSecond;
			}
			bar.lengthLabelText = lengthLabelText;

			// The game label is filled only when the training category filter is full.
			var gameLabelText = summary.TrainingCategoryFilter.IsFull ? RTLSupport.FixTextDirection(summary.TrainingCategoryFilter.TrainingCategoryItem.UserFriendlyName) : string.Empty;
			bar.gameLabelText = gameLabelText;
			
			var runMode = SVClient.RunMode.Normal;
			var isSimulation = false;
			var isClinicalVersion = false;
			var feedbackClassCount = 0;
			var defaultFeedbackClassName = string.Empty;
			// Without a connected client, the defaults are used: normal mode, not a simulation,
			// not clinical, and no feedback classes.
			if (SVClient.instance != null && SVClient.instance.IsConnected()) {
				runMode = SVClient.instance.GetRunMode();
				isSimulation = SVClient.instance.IsSimulation;
				isClinicalVersion = SVClient.instance.IsClinicalVersion;
				feedbackClassCount = SVClient.instance.FeedbackClassCount;
				defaultFeedbackClassName = SVClient.instance.DefaultFeedbackClass.Name;
			}
			// The feedback label shows in review mode or in a simulation. In the clinical version
			// it also shows when the primary feedback differs from the default with fewer than two
			// classes, or when there are several classes. Outside the clinical version it shows
			// whenever the primary feedback differs from the default.
			if ((runMode == SVClient.RunMode.Review || isSimulation) ||
			    (isClinicalVersion && (summary.PrimaryFeedbackClassName != defaultFeedbackClassName && feedbackClassCount < 2 || feedbackClassCount > 1)
			     || (!isClinicalVersion && summary.PrimaryFeedbackClassName != defaultFeedbackClassName))) {
				var feedbackTypeLabelText = summary.FeedbackDescription;
				bar.feedbackTypeLabelText = feedbackTypeLabelText;
			}
			bar.alignment = TextAnchor.LowerCenter;
		}
		return bar;
	}

	/// <summary>
	/// Measures a bar's label parts at barWidth into sizeClassData and stacks them into textRect.
	/// Whenever Calc.CalcSize reports a smaller size in actualFontSize, barLabelFontSize and the
	/// style's font are lowered for all later measurements.
	/// </summary>
	void LayoutBarLabels (ref int barLabelFontSize, float barWidth, ref BarData bar, ref BarData.SizeClassData sizeClassData, BarData.SizeClassData.Flags flags) {
		int actualFontSize = Int32.MaxValue;
		var barLabelMaxSize = new Vector2(barWidth, 0);

		// A single text, such as the loading placeholder or the summary's own label, only sets the
		// font size.
		if (bar.text != string.Empty) {
			Calc.CalcSize(barTextureStyle, bar.text, barLabelMaxSize, barLabelFontSize, out actualFontSize);
			if (actualFontSize < barLabelFontSize) {
				barLabelFontSize = actualFontSize;
				barTextureStyle.font = Calc.DefaultFontProvider.GetFont(barLabelFontSize);
			}
			sizeClassData.fontSize = barLabelFontSize;
			return;
		}

		// The gap between stacked parts is half a line of the current font.
		var charSizeSpacingHeight = barTextureStyle.lineHeight * barLabelInterspacingPercent;
		var extendedMaxWidth = 0f;

		sizeClassData.isDateTimeLabelMultiline = false;
		// ~NoDateTimeLabelLabel isolates bit 3, so this tests whether the flags include the
		// date/time part; the other checks work the same way for their bits.
		if ((flags & ~BarData.SizeClassData.Flags.NoDateTimeLabelLabel) != 0) {
			sizeClassData.dateTimeLabelTextSize = Calc.CalcSize(barTextureStyle, bar.dateTimeLabelText, barLabelMaxSize, barLabelFontSize, out actualFontSize);
			// Switches to the two-line date/time text when the one-line text is wider than the
			// bar.
			if (sizeClassData.dateTimeLabelTextSize.x > barLabelMaxSize.x) {
				sizeClassData.isDateTimeLabelMultiline = true;
				sizeClassData.dateTimeLabelTextSize = Calc.CalcSize(barTextureStyle, bar.dateTimeLabelMultilineText, barLabelMaxSize, barLabelFontSize, out actualFontSize);
			}
			if (sizeClassData.dateTimeLabelTextSize.x > extendedMaxWidth) {
				extendedMaxWidth = sizeClassData.dateTimeLabelTextSize.x;
			}
			if (actualFontSize < barLabelFontSize) {
				barLabelFontSize = actualFontSize;
				barTextureStyle.font = Calc.DefaultFontProvider.GetFont(barLabelFontSize);
			}
		} else {
			sizeClassData.dateTimeLabelTextSize = Vector2.zero;
		}
		
		if ((flags & ~BarData.SizeClassData.Flags.NoLengthLabel) != 0) {
			sizeClassData.lengthLabelTextSize = Calc.CalcSize(barTextureStyle, bar.lengthLabelText, barLabelMaxSize, barLabelFontSize, out actualFontSize);
			if (sizeClassData.lengthLabelTextSize.x > extendedMaxWidth) {
				extendedMaxWidth = sizeClassData.lengthLabelTextSize.x;
			}
			if (actualFontSize < barLabelFontSize) {
				barLabelFontSize = actualFontSize;
				barTextureStyle.font = Calc.DefaultFontProvider.GetFont(barLabelFontSize);
			}
		} else {
			sizeClassData.lengthLabelTextSize = Vector2.zero;
		}
		
		Vector2 multilineSizeSize = barLabelMaxSize;
		barTextureStyle.wordWrap = true;
		// Game and feedback texts are word-wrapped to the bar width, so only their height is
		// measured.
		if ((flags & ~BarData.SizeClassData.Flags.NoGameLabel) != 0) {
			multilineSizeSize.y = bar.gameLabelText != string.Empty ? barTextureStyle.CalcHeight(new GUIContent(bar.gameLabelText), barLabelMaxSize.x) : 0f;
			sizeClassData.gameLabelTextSize = multilineSizeSize;
		} else {
			sizeClassData.gameLabelTextSize = Vector2.zero;
		}
		
		if ((flags & ~BarData.SizeClassData.Flags.NoFeedbackLabel) != 0) {
			multilineSizeSize.y = bar.feedbackTypeLabelText != string.Empty ? barTextureStyle.CalcHeight(new GUIContent(bar.feedbackTypeLabelText), barLabelMaxSize.x) : 0f;
			sizeClassData.feedbackTypeLabelTextSize = multilineSizeSize;
		} else {
			sizeClassData.feedbackTypeLabelTextSize = Vector2.zero;
		}

		barTextureStyle.wordWrap = false;
		
		sizeClassData.fontSize = barLabelFontSize;
		// multilineSizeSize.x is the bar width, so textRect is at least as wide as the bar.
		if (multilineSizeSize.x > extendedMaxWidth) {
			extendedMaxWidth = multilineSizeSize.x;
		}

		// Parts stack with spacing only between present parts. For example, date 16 and length 16
		// with spacing 8 give a height of 40; bottom-aligned on a bar at y = 200 with height 80,
		// the text starts at 240.
		var textRect = new Rect(bar.rect.x, 0, extendedMaxWidth, 0);
		textRect.height += sizeClassData.dateTimeLabelTextSize.y;
		if (sizeClassData.lengthLabelTextSize.y > 0) {
			if (textRect.height > 0) {
				textRect.height += charSizeSpacingHeight;
			}
			textRect.height += sizeClassData.lengthLabelTextSize.y;
		}
		if (sizeClassData.gameLabelTextSize.y > 0) {
			if (textRect.height > 0) {
				textRect.height += charSizeSpacingHeight;
			}
			textRect.height += sizeClassData.gameLabelTextSize.y;
		}
		if (sizeClassData.feedbackTypeLabelTextSize.y > 0) {
			if (textRect.height > 0) {
				textRect.height += charSizeSpacingHeight;
			}
			textRect.height += sizeClassData.feedbackTypeLabelTextSize.y;
		}
		if (bar.alignment == TextAnchor.MiddleCenter) {
			textRect.y = (bar.rect.y + bar.rect.height) / 2 - textRect.height/2;
		} else if (bar.alignment == TextAnchor.LowerCenter) {
			textRect.y = bar.rect.y + bar.rect.height - textRect.height;
		}
		// Text that would start above the plot is pinned 1 pixel below its top.
		if (textRect.y < 0) {
			textRect.y = 1;
		}
		sizeClassData.textRect = textRect;
	}

	/// <summary>
	/// Draws a bar with its single text, except at level 2. Its multi-part labels are drawn at
	/// levels 0 and 1, or when the bar is hovered, and the hovered bar uses the regular font and
	/// layout.
	/// </summary>
	void DrawBar (int index) {

		barTextureStyle.font = zoomOutLevel != 0 && HoveredBarIndex == index ? regularBarLabelFont.resource : compactBarLabelFont.resource;
		var label = zoomOutLevel != 2 ? bars[index].text : string.Empty;
		GUI.Box(bars[index].rect, label, barTextureStyle.Internal);

		if (zoomOutLevel != 2 || HoveredBarIndex == index) {
			
			if (bars[index].text == string.Empty) {
				
				barTextureStyle.wordWrap = true;

				var charSizeSpacingHeight = barTextureStyle.lineHeight * barLabelInterspacingPercent;
				
				var backgroundNormal = barTextureStyle.normal.background;
				var backgroundHover = barTextureStyle.hover.background;
				// Backgrounds are cleared while the label parts are drawn, so each label does not
				// repaint the bar texture, and restored afterwards.
				barTextureStyle.normal.background = null;
				barTextureStyle.hover.background = null;
				
				var sizeClassData = zoomOutLevel != 0 && HoveredBarIndex == index ? bars[index].regular : bars[index].compact;
				
				var barRect = sizeClassData.textRect;
				barRect.height = sizeClassData.dateTimeLabelTextSize.y;
				if (barRect.height > 0) {
					var _barRect = barRect;
					var dateTimeLabelText = zoomOutLevel != 0 && HoveredBarIndex == index ? bars[index].DateTimeLabelTextRegular : bars[index].DateTimeLabelTextCompact;
					GUI.Label(_barRect, dateTimeLabelText, barTextureStyle.Internal);
					barRect.y += barRect.height + charSizeSpacingHeight;
				}
				barRect.height = sizeClassData.lengthLabelTextSize.y;
				if (barRect.height > 0) {
					GUI.Label(barRect, bars[index].lengthLabelText, barTextureStyle.Internal); 
					barRect.y += barRect.height + charSizeSpacingHeight;
				}
				barRect.height = sizeClassData.gameLabelTextSize.y;
				if (barRect.height > 0) {
					GUI.Label(barRect, bars[index].gameLabelText, barTextureStyle.Internal);
					barRect.y += barRect.height + charSizeSpacingHeight;
				}
				barRect.height = sizeClassData.feedbackTypeLabelTextSize.y;
				if (barRect.height > 0) {
					GUI.Label(barRect, bars[index].feedbackTypeLabelText, barTextureStyle.Internal);
				}
				barTextureStyle.wordWrap = false;
				
				barTextureStyle.normal.background = backgroundNormal;
				barTextureStyle.hover.background = backgroundHover;
			}
		}
	}

	/// <summary>
	/// Per-bar value type held in the bars array; it is updated through ref or array indexing so
	/// that changes persist.
	/// </summary>
	struct BarData {
		public string text;
		public TextAnchor alignment;
		public Rect rect;
		
		public float heightPercent;
		public BarType type;

		public string dateTimeLabelText;
		public string dateTimeLabelMultilineText;
		public string lengthLabelText;
		public string gameLabelText;
		public string feedbackTypeLabelText;
		
		public struct SizeClassData {
			public int fontSize;
			public Rect textRect;
			public bool isDateTimeLabelMultiline;
			public Vector2 dateTimeLabelTextSize;
			public Vector2 lengthLabelTextSize;
			public Vector2 gameLabelTextSize;
			public Vector2 feedbackTypeLabelTextSize;
			/// <summary>
			/// Everything sets all bits, and each No* value clears one bit. Combining No* values
			/// with &amp; removes several parts, as CompactBarFlags does.
			/// </summary>
			[Flags]
			public enum Flags : uint {
				Nothing = 0,
				Everything = 0xffffffff,
				NoFeedbackLabel = Everything - (1 << 0),
				NoGameLabel = Everything - (1 << 1),
				NoLengthLabel = Everything - (1 << 2),
				NoDateTimeLabelLabel = Everything - (1 << 3)
			}
		}

		public SizeClassData compact;
		public SizeClassData regular;
		
		/// <summary>
		/// Returns the two-line date/time text when the regular layout found the one-line text too
		/// wide.
		/// </summary>
		public string DateTimeLabelTextRegular {
			get {
				return regular.isDateTimeLabelMultiline ? this.dateTimeLabelMultilineText : this.dateTimeLabelText;
			}
		}
		
		public string DateTimeLabelTextCompact {
			get {
				return compact.isDateTimeLabelMultiline ? this.dateTimeLabelMultilineText : this.dateTimeLabelText;
			}
		}
		
		/// <summary>
		/// Both constructors start a bar as NotReady with zero height and empty label parts; this
		/// one also takes the text alignment.
		/// </summary>
		public BarData (string _text, TextAnchor _alignment) {
			text = _text;
			alignment = _alignment;
			rect = new Rect (0, 0, 0, 0);
			dateTimeLabelText = string.Empty;
			dateTimeLabelMultilineText = string.Empty;
			lengthLabelText = string.Empty;
			gameLabelText = string.Empty;
			feedbackTypeLabelText = string.Empty;
			heightPercent = 0;
			type = BarType.NotReady;
			compact = new SizeClassData();
			regular = new SizeClassData();
		}
		
		public BarData (string _text) {
			text = _text;
			alignment = TextAnchor.MiddleCenter;
			rect = new Rect (0, 0, 0, 0);
			dateTimeLabelText = string.Empty;
			dateTimeLabelMultilineText = string.Empty;
			lengthLabelText = string.Empty;
			gameLabelText = string.Empty;
			feedbackTypeLabelText = string.Empty;
			heightPercent = 0;
			type = BarType.NotReady;
			compact = new SizeClassData();
			regular = new SizeClassData();
		}
	}
}
