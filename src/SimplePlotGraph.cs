/*
 * Draws a line plot of the float array `values` with Unity IMGUI. The plot is built from a
 * stretched background texture, a grid texture and an anti-aliasing-sized plot texture, stacked in
 * `graphRect` with Y labels on the left and X labels below. `DoLayout` first carves `graphRect`
 * out of `mainRect` by measuring the Y labels and then the X labels. It then positions the labels
 * and redraws both textures pixel by pixel, rasterising the line with `LineTo`. `layoutFlags`
 * records pending work: `Frame`, `FontProvider`, `ShowYAxisLabelsUnits` and `OnEnable` raise it,
 * and `render` lays out lazily before drawing. `init` must run before layout or `render`, because
 * it creates the styles that both of them use.
 */
using System.Linq;
using static TeldeTix.Math;
using UnityEngine;

public class SimplePlotGraph : MonoBehaviour {
	
	
	[System.Flags]
	private enum LayoutFlags {
		None = 0,
		Axes = 1 << 3,
		Other = 1 << 4,
		All = Axes | Other,
	}
	
	/// <summary>
	/// Pending layout work. `Axes` alone rebuilds `graphRect` and measures labels. `Other` adds
	/// label placement and texture redraw. `None` means everything is current.
	/// </summary>
	private LayoutFlags layoutFlags = LayoutFlags.All;

	/// <summary>
	/// Inner plot area: `mainRect` minus left padding, the Y-label column and the X-label row,
	/// floored to whole pixels.
	/// </summary>
	private Rect graphRect = new Rect( 0, 0, 0, 0 );
	private Rect mainRect;

	public Vector2 axisLabelMargin = new Vector2( 4, 4 );

	public bool showAxisYLabels = true;
	public bool showAxisXLabels = true;

	public bool NeedLayout {
		get { return layoutFlags != LayoutFlags.None; }
		set { layoutFlags = value ? LayoutFlags.All : LayoutFlags.None; }
	}

	public Rect Frame {
		get { return mainRect; }
		set {
			mainRect = value;
			layoutFlags = LayoutFlags.All;
		}
	}

	/// <summary>
	/// Scales the X grid cell relative to the Y grid spacing. With 0.7 the cells come out narrower
	/// than tall.
	/// </summary>
	public float gridXProportionCoef = 0.7f;

	public float[] values;
	public string[] axisXLabels;
	public string axisYUnits;
	private float maxValue = 1f, minValue = 0f;
	private GUIStyle textureStyle;
	private TeldeTix.UnityEngine.GUIStyle axisLabelStyleY;
	private TeldeTix.UnityEngine.GUIStyle axisLabelStyleX;

	private string[] labelsAxisY;
	private int numLabelsAxisY;
	private Rect[] labelAxisYRect;
	private int numGridLinesY = 1;

	private int[] visibleAxisXLabels;
	private int numLabelsAxisX;
	private Rect[] labelAxisXRect;

	private int gridSizeX;

	/// <summary>
	/// Null means no step was assigned. The getter then reports 1, which is used only for the
	/// empty-data range, and no snapping is applied.
	/// </summary>
	private float? yAxisRangeStep;
	public float YAxisRangeStep {
		get { return (yAxisRangeStep != null) ? yAxisRangeStep.Value : 1f; }
		set {
			yAxisRangeStep = value;
			calculatedYAxisRange = null;
		}
	}

	/// <summary>
	/// Cache filled by `CalculateYAxisRange`. Only the `YAxisRangeStep` setter clears it, so the
	/// range found for earlier `values` is reused until that setter runs.
	/// </summary>
	private Range? calculatedYAxisRange;
	private Range YAxisRange {
		get { return (calculatedYAxisRange != null) ? calculatedYAxisRange.Value : CalculateYAxisRange(); }
	}

	//texture
	private int gridSizeY;
	private Texture2D plotTexture;
	private Texture2D gridTexture;

	//axis params
	private Calc.GraphAxis yAxisGridData;
	private static GraphColorSchemes.SchemeType bgTextureStyle = GraphColorSchemes.SchemeType.Standard;
	private static Texture2D graphBGtexture = null;

	public Color GridColor {
		get; set;
	}

	public Color DefaultLineColor {
		get; set;
	}

	public int pointSize = 1;
	public float AAsize = 2.0f;

	private FontProvider fontProvider;
	/// <summary>
	/// A null assignment falls back to `Calc.DefaultFontProvider`. The Y font is 12 when units are
	/// shown together with X labels, otherwise 14. `GenerateAxisXLabel` resets the X font to 12 at
	/// every layout.
	/// </summary>
	public FontProvider FontProvider {
		get { return fontProvider; }
		set {
			fontProvider = value ?? Calc.DefaultFontProvider;
			if (axisLabelStyleY != null) {
				axisLabelStyleY.font = fontProvider.GetFont( ShowYAxisLabelsUnits && showAxisXLabels ? 12 : 14 );
			}
			if (axisLabelStyleX != null) {
				axisLabelStyleX.font = fontProvider.GetFont( 14 );
			}
			layoutFlags = LayoutFlags.All;
		}
	}

	private bool showYAxisLabelsUnits = true;
	public bool ShowYAxisLabelsUnits {
		get { return showYAxisLabelsUnits; }
		set {
			if (showYAxisLabelsUnits != value) {
				showYAxisLabelsUnits = value;
				if (axisLabelStyleY != null) {
					axisLabelStyleY.font = fontProvider.GetFont( ShowYAxisLabelsUnits && showAxisXLabels ? 12 : 14 );
				}
				layoutFlags = LayoutFlags.All;
			}
		}
	}

	int paddingLeft = 0;

	/// <summary>
	/// A unit of "%" means `values` are fractions. A range of 0..1 is then labelled 0 to 100.
	/// </summary>
	private bool IsDataPercented {
		get { return axisYUnits == "%"; }
	}

	/// <summary>
	/// Shared across all instances and rebuilt only when missing or when the colour scheme differs
	/// from `bgTextureStyle`. Because `FixedColorScheme` is a non-null readonly value, the
	/// `SVClient` scheme is not consulted while it stays set.
	/// </summary>
	public static Texture BackgroundTexture {
		get {
			var colorScheme = FixedColorScheme ?? SVClient.instance.GraphColorScheme;
			if (graphBGtexture == null || bgTextureStyle != colorScheme) {
				graphBGtexture = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMTopLeftBackground");
				// Blend weight toward white: 0.9 for HighContrast, otherwise 0.5. For example, a
				// channel of 0.2 becomes 0.2 + (1 − 0.2) × 0.9 = 0.92.
				var emphasizeContrast = (FixedColorScheme ?? SVClient.instance.GraphColorScheme) == GraphColorSchemes.SchemeType.HighContrast ? 0.9f : 0.5f;
				if (emphasizeContrast > 0) {
					var brightBackground = new Texture2D(graphBGtexture.width, graphBGtexture.height, TextureFormat.ARGB32, false);
					for (int i = 0; i < graphBGtexture.height; i++) {
						for (int j = 0; j < graphBGtexture.width; j++) {
							brightBackground.SetPixel(j, i, Color.Lerp(graphBGtexture.GetPixel(j, i), Color.white, emphasizeContrast));
						}
					}
					brightBackground.Apply();
					graphBGtexture = brightBackground;
					// Recording the scheme here stops the per-pixel copy from rerunning on every
					// access.
					bgTextureStyle = colorScheme;
				}
			}
			return graphBGtexture;
		}
	}

	public static readonly GraphColorSchemes.SchemeType? FixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;

	/// <summary>
	/// `values` starts empty, so layout and drawing can read `Length` before any data arrives.
	/// Under HighContrast the grid is translucent grey; otherwise it is translucent white.
	/// </summary>
	void Awake() {
		values = new float[0];

		GridColor = (FixedColorScheme ?? SVClient.instance.GraphColorScheme) == GraphColorSchemes.SchemeType.HighContrast ? new Color( .5f, .5f, .5f, .6f ) : new Color( 1, 1, 1, .6f );
		DefaultLineColor = GraphColorSchemes.get( FixedColorScheme ?? SVClient.instance.GraphColorScheme ).PrimaryUserLineColor;
		fontProvider = Calc.DefaultFontProvider;
	}

	/// <summary>
	/// Textures are destroyed in `OnDisable`, so re-enabling forces a full layout that recreates
	/// them on the next `render`.
	/// </summary>
	void OnEnable() {
		layoutFlags = LayoutFlags.All;
	}

	void OnDisable() {
		if (plotTexture != null) {
			Destroy( plotTexture );
			plotTexture = null;
		}
		if (gridTexture != null) {
			Destroy( gridTexture );
			gridTexture = null;
		}
	}

	/// <summary>
	/// Creates the background style and both label styles. `GenerateAxisYLabel`,
	/// `GenerateAxisXLabel` and `render` dereference these, so this must be called first.
	/// </summary>
	public void init() {
		textureStyle = new GUIStyle();
		textureStyle.normal.background = (Texture2D) BackgroundTexture;

		axisLabelStyleY = new TeldeTix.UnityEngine.GUIStyle();
		axisLabelStyleY.font = fontProvider.GetFont( ShowYAxisLabelsUnits && showAxisXLabels ? 12 : 14 );
		axisLabelStyleY.wordWrap = false;
		axisLabelStyleY.normal.textColor = new Color( 63f / 255f, 63f / 255f, 63f / 255f, 1 );
		axisLabelStyleY.clipping = TextClipping.Overflow;
		axisLabelStyleY.alignment = TextAnchor.MiddleCenter;

		axisLabelStyleX = new TeldeTix.UnityEngine.GUIStyle();
		axisLabelStyleX.font = fontProvider.GetFont( 14 );
		axisLabelStyleX.wordWrap = false;
		axisLabelStyleX.normal.textColor = new Color( 63f / 255f, 63f / 255f, 63f / 255f, 1 );
		axisLabelStyleX.clipping = TextClipping.Overflow;
		axisLabelStyleX.alignment = TextAnchor.MiddleCenter;

	}

    /// <summary>
    /// Forces a full layout and shifts the plot area right by `paddingLeft` pixels. The padding is
    /// kept for later lazy layouts.
    /// </summary>
    public bool layout( int paddingLeft = 0 ) {
		layoutFlags = LayoutFlags.All;
		this.paddingLeft = paddingLeft;
		return DoLayout();
	}

	/// <summary>
	/// Adds only the `Axes` bit. From a clean state this rebuilds `graphRect` and label sizes, but
	/// places no labels and redraws no textures.
	/// </summary>
	public bool LayoutAxes() {
		layoutFlags |= LayoutFlags.Axes;
		this.paddingLeft = 0;
		return DoLayout();
	}

	/// <summary>
	/// Assigning `Frame` raises every flag; clearing them straight after stores the frame without
	/// triggering a layout.
	/// </summary>
	public void BeginLayout(Rect frame) {
		Frame = frame;
		layoutFlags = LayoutFlags.None;
	}

	public void EndLayout() {
	}

	private bool DoLayout() {
		if ((layoutFlags & LayoutFlags.All) != 0) {
			// True when `Other` is absent, so placement and texture drawing are skipped.
			bool axisOnly = (layoutFlags & LayoutFlags.Other) == 0;
			// True when the `Axes` bit is absent. The existing `graphRect` is then kept and only X
			// labels are re-measured.
			bool axisLayout = (layoutFlags & LayoutFlags.Axes) == 0;

			if (!axisLayout) {
				graphRect = mainRect;
			}

			graphRect.width -= paddingLeft;
			graphRect.x += paddingLeft;

			if (!axisLayout) {
				float graphOffset = 0;

				// Y labels are measured first so that `numLabelsAxisY` is current when
				// `GenerateAxisXLabel` derives the X grid spacing from it.
				GenerateAxisYLabel( ref graphOffset );
				graphRect.width -= graphOffset;
				graphRect.x += graphOffset;

				graphOffset = 0;
				GenerateAxisXLabel( ref graphOffset );
				graphRect.height -= graphOffset;

				// Flooring keeps the texture sizes and the grid arithmetic on whole pixels.
				graphRect.x = Mathf.Floor( graphRect.x );
				graphRect.y = Mathf.Floor( graphRect.y );
				graphRect.width = Mathf.Floor( graphRect.width );
				graphRect.height = Mathf.Floor( graphRect.height );
			}
			else {
				float graphOffset = 0f;
				GenerateAxisXLabel(ref graphOffset);
			}

			if (!axisOnly) {
				// Placement needs the final `graphRect`, so it runs only after both offsets are
				// subtracted.
				PlaceAxisXLabel();
				PlaceAxisYLabel();
			}

			if (!axisOnly) {
				GenerateGridTexture();
				GeneratePlotTexture();
				DrawGridLines( gridTexture );
				DrawGraph( plotTexture );

				// `Apply` uploads the pixels set on the CPU side. Without it the GUI would draw
				// stale texture contents.
				gridTexture.Apply( false );
				plotTexture.Apply( false );
			}
		}

		layoutFlags = LayoutFlags.None;
		return true;
	}

	/// <summary>
	/// Resizes or creates the grid texture at `graphRect` size. It is cleared to transparent only
	/// when the pixel count is positive and below 0x1000000.
	/// </summary>
	private void GenerateGridTexture() {
		if (gridTexture != null) {
			gridTexture.Reinitialize( (int) graphRect.width, (int) graphRect.height, TextureFormat.ARGB32, false );
		}
		else {
			gridTexture = new Texture2D( (int) graphRect.width, (int) graphRect.height, TextureFormat.ARGB32, false );
		}
		
		var countSize = gridTexture.GetPixels().Length;

		if (countSize > 0 && countSize < 0x1000000) {
			var clearPixels = new Color[ countSize ];
			for (int i = 0; i < countSize; i++) {
				clearPixels[ i ].r = 0;
				clearPixels[ i ].g = 0;
				clearPixels[ i ].b = 0;
				clearPixels[ i ].a = 0;
			}

			gridTexture.SetPixels( clearPixels );
		}
	}

	private void GeneratePlotTexture() {
		// Out-of-range settings are reset: `AAsize` outside 1..3 becomes 1, and `pointSize`
		// outside 1..10 becomes 2.
		if ((AAsize < 1f) || (AAsize > 3)) {
			AAsize = 1f;
		}

		if ((pointSize < 1) || (pointSize > 10)) {
			pointSize = 2;
		}

		// The texture is `AAsize` times the graph size (e.g. 200×100 with `AAsize` 2 gives
		// 400×200). It is stretched back into `graphRect`, which smooths the line.
		if (plotTexture != null) {
			plotTexture.Reinitialize( (int) ( AAsize * graphRect.width ), (int) ( AAsize * graphRect.height ), TextureFormat.ARGB32, false );
		}
		else {
			plotTexture = new Texture2D( (int) ( AAsize * graphRect.width ), (int) ( AAsize * graphRect.height ), TextureFormat.ARGB32, false );
		}

		var countSize = plotTexture.GetPixels().Length;

		if (countSize > 0 && countSize < 0x1000000) {
			var clearPixels = new Color[ countSize ];
			for (int i = 0; i < countSize; i++) {
				clearPixels[ i ].r = 0;
				clearPixels[ i ].g = 0;
				clearPixels[ i ].b = 0;
				clearPixels[ i ].a = 0;
			}

			plotTexture.SetPixels( clearPixels );
		}
	}

	//Axis Params
	private void GenerateAxisYLabel( ref float graphOffset ) {
		//calculate max offset from axis Y labels
		if (showAxisYLabels) {
			// Produces the Y label strings top-down from the axis maximum and their sizes. It
			// returns in `graphOffset` the width reserved on the left: widest label plus twice
			// `axisLabelMargin.y`. For example, 30 + 8 = 38.
			float offset = 0f;
			var maxOffsetX = 0f;
			numGridLinesY = 0;
			numLabelsAxisY = 0;

			// Default used when there is no data; `DrawGridLines` then spaces vertical lines from
			// it.
			numGridLinesY = 3;
			if (values.Length != 0) {
				GetYBounds();

				// A sample with ascenders and descenders gives a label height that does not vary
				// with the text.
				var labelHeight = axisLabelStyleY.CalcSize( new GUIContent( "Aypqj" ) ).y;

				numLabelsAxisY = yAxisGridData.numLabels;
				labelAxisYRect = new Rect[ numLabelsAxisY ];
				labelsAxisY = new string[ numLabelsAxisY ];
				if (numLabelsAxisY > 0) {
					numGridLinesY = 0;
					var axisRange = new Range( minValue, maxValue );
					int j = 0;
					for (int i = 0; i < yAxisGridData.numLabels; i++) {
						float value = axisRange.Max - yAxisGridData.increment * i;
						// Steps that fall outside the range are skipped; `j` counts only the kept
						// labels.
						if (axisRange.Contains( value )) {
							if (IsDataPercented) {
								// Fractions are shown as rounded percentages, e.g. 0.25 becomes
								// "25" or "25%".
								labelsAxisY[ j ] = Mathf.RoundToInt( axisRange.Constrain( value ) * 100 ).ToString();
								if (ShowYAxisLabelsUnits) {
									labelsAxisY[ j ] += "%";
								}
							}
							else if (ShowYAxisLabelsUnits && !string.IsNullOrEmpty( axisYUnits )) {
								labelsAxisY[ j ] = value.ToString() + " " + axisYUnits;
							}
							else {
								labelsAxisY[ j ] = value.ToString();
							}

							offset = axisLabelStyleY.CalcSize( new GUIContent( labelsAxisY[ j ] ) ).x;
							//text rectangles
							labelAxisYRect[ j ].width = offset;
							labelAxisYRect[ j ].height = labelHeight;

							if (offset > maxOffsetX) {
								maxOffsetX = offset;
							}

							j++;
							// Only interior labels count as grid lines; the top and bottom edges
							// coincide with the texture border.
							if (value != axisRange.Min && value != axisRange.Max) {
								numGridLinesY++;
							}
						}
					}
				}
			}
			graphOffset = maxOffsetX + axisLabelMargin.y * 2;
		}
	}

	private void GenerateAxisXLabel( ref float graphOffset ) {
		graphOffset = 0;
		if (showAxisXLabels) {
			// Picks which X labels to show and the grid cell width `gridSizeX`. It returns in
			// `graphOffset` the label height plus twice `axisLabelMargin.x`. `axisXLabels` must be
			// non-null whenever X labels are shown.
			axisLabelStyleX.font = fontProvider.GetFont( 12 );

			var labelHeight = axisLabelStyleX.CalcSize( new GUIContent( "Abqjig" ) ).y;
			graphOffset = labelHeight + axisLabelMargin.x * 2;
			gridSizeX = (int) graphRect.height;
			if (numLabelsAxisY > 1) {
				// X spacing follows the Y spacing. For example, height 200, offset 24 and 5 Y
				// labels give 176 / 4 × 0.7 = 30.8, so 30 px.
				gridSizeX = (int) ( ( graphRect.height - graphOffset ) / ( numLabelsAxisY - 1 ) * gridXProportionCoef );
			}

			numLabelsAxisX = 0;
			if (axisXLabels.Length != 0) {

				var firstPos = axisLabelStyleX.CalcSize( new GUIContent( axisXLabels[ 0 ] ) ).x;
				// Upper bound on label count: the number of first-label widths that fit across,
				// plus one, but never more than the labels supplied.
				var maxLabelsCount = Mathf.Min( Mathf.FloorToInt( graphRect.width / firstPos ) + 1, axisXLabels.Length );

				numLabelsAxisX = Mathf.FloorToInt(graphRect.width/ gridSizeX) + 1;

				// When the spacing would fit more labels than that bound allows, the cells are
				// widened to spread the capped count across the full width.
				if (numLabelsAxisX > maxLabelsCount) {
					numLabelsAxisX = maxLabelsCount;
					if (numLabelsAxisX > 1) {
						gridSizeX = (int) ( graphRect.width / ( numLabelsAxisX - 1 ) );
					}
					else {
						gridSizeX = (int) ( graphRect.width );
					}

				}

				visibleAxisXLabels = new int[ numLabelsAxisX ];
				labelAxisXRect = new Rect[ numLabelsAxisX ];
				// Labels are sampled evenly by index. For example, 12 labels shown 4 at a time use
				// step 3, giving indices 0, 3, 6 and 9.
				var step = axisXLabels.Length * 1f / numLabelsAxisX;
				var curPos = 0f;
				for (int i = 0; i < numLabelsAxisX; i++) {
					visibleAxisXLabels[ i ] = Mathf.FloorToInt( curPos );

					labelAxisXRect[ i ].height = labelHeight;

					curPos += step;
				}

			}
		}
	}

	/// <summary>
	/// Fills `yAxisGridData` and the working `minValue`/`maxValue` from the current range, always
	/// aiming for 5 labels.
	/// </summary>
	private void GetYBounds() {
		if (values.Length == 0) {
			yAxisGridData.numLabels = 0;
			return;
		}

		var axisRange = YAxisRange;
		int numLabels = 5;
		if (axisRange.Type != RangeType.Empty) {
			maxValue = axisRange.Max;
			minValue = axisRange.Min;
		}

		if (IsDataPercented) {
			// Percent data is split evenly into 4 steps. For example, 0..1 gives an increment of
			// 0.25.
			yAxisGridData.min = minValue;
			yAxisGridData.max = maxValue;
			yAxisGridData.increment = ( maxValue - minValue ) / (numLabels - 1);
			yAxisGridData.numLabels = numLabels;
			return;
		}

		if (axisRange.Type != RangeType.Empty) {
			// `Calc.GetGraphAxisParams` receives ascending bounds. An inverted range is swapped
			// before the call and restored afterward with a negated increment.
			bool changeMinMax = minValue > maxValue;
			if (changeMinMax) {
				var tmp = minValue;
				minValue = maxValue;
				maxValue = tmp;
			}

			yAxisGridData = Calc.GetGraphAxisParams(minValue, maxValue, numLabels, 0, false);
			// If the first call yields a step below 1, it is retried with 1 as the fourth
			// argument.
			if (yAxisGridData.increment < 1) {
				yAxisGridData = Calc.GetGraphAxisParams(minValue, maxValue, numLabels, 1, false);
			}

			if (changeMinMax) {
				minValue = yAxisGridData.max;
				maxValue = yAxisGridData.min;
				yAxisGridData.increment = -yAxisGridData.increment;
			}
			else {
				minValue = yAxisGridData.min;
				maxValue = yAxisGridData.max;
			}
		}
		else {
			// Fallback for an empty range: keeps the last bounds and uses an increment of 0.25.
			yAxisGridData.min = minValue;
			yAxisGridData.max = maxValue;
			yAxisGridData.increment = 0.25f;
			yAxisGridData.numLabels = numLabels;
		}
	}

	/// <summary>
	/// Computes and caches the axis range. A data set with no non-NaN value returns
	/// 0..`YAxisRangeStep` without caching.
	/// </summary>
	private Range CalculateYAxisRange() {
		var range = CalculateRange(values);
		if (range.Type == RangeType.Empty) {
			return new Range(0f, YAxisRangeStep);
		}

		if (yAxisRangeStep != null) {
			if (IsDataPercented) {
				// Percent data runs from 0 to the maximum rounded up to a step, capped at 1. For
				// example, max 0.62 with step 0.25 gives ceil(2.48) × 0.25 = 0.75.
				range = new Range( 0f, Mathf.Clamp01( Mathf.Ceil( range.Max / YAxisRangeStep ) * YAxisRangeStep ) );
			}
			else {
				// Other data is widened outward to step multiples. For example, 3.2..17 with step
				// 5 becomes 0..20.
				range = new Range(
					Mathf.Floor( range.Min / YAxisRangeStep ) * YAxisRangeStep,
					Mathf.Ceil( range.Max / YAxisRangeStep ) * YAxisRangeStep );
			}
		}

		calculatedYAxisRange = range;
		return range;
	}

	/// <summary>
	/// Min and max of the non-NaN entries, or a default `Range` when there are none; the caller
	/// tests that for `RangeType.Empty`.
	/// </summary>
	private static Range CalculateRange(float[] values) {
		float? minValue = null, maxValue = null;
		
		foreach (var v in values) {
			if (float.IsNaN( v )) {
				continue;
			}
			
			// The first kept value seeds both ends. After that a value can only extend one of
			// them, so the else-if chain is enough.
			if (minValue == null && maxValue == null) {
				minValue = maxValue = v;
			}
			else if (minValue > v) {
				minValue = v;
			} else if (maxValue < v) {
				maxValue = v;
			}
		}
		
		return minValue != null && maxValue != null ? new Range( minValue.Value, maxValue.Value ) : new Range();
	}

	//END Axis Params

	//Axis Layouts
	private void PlaceAxisYLabel() {
		// Converts the label increment to pixels. For example, increment 5 over a 0..20 range at
		// height 160 gives 40. If rounding yields 0, labels are spread evenly instead.
		if (showAxisYLabels) {
			if (numLabelsAxisY > 0) {
				gridSizeY = Mathf.RoundToInt( ( yAxisGridData.increment / ( maxValue - minValue ) ) * graphRect.height );
				if (gridSizeY == 0) {
					gridSizeY = Mathf.RoundToInt( graphRect.height / ( numLabelsAxisY - 1 ) );
				}
				for (int i = 0; i < numLabelsAxisY; i++) {
					// Right-aligns each label against the plot's left edge.
					labelAxisYRect[ i ].x = graphRect.x - labelAxisYRect[ i ].width - ( axisLabelMargin.x);

					labelAxisYRect[ i ].y = graphRect.y;
					// The bottom label sits above its line, middle labels are centred on their
					// line, and the top label hangs below the top edge.
					if (i == numLabelsAxisY - 1) {
						labelAxisYRect[ i ].y -= labelAxisYRect[i].height;
					}
					else if (i != 0) {
						labelAxisYRect[ i ].y -= labelAxisYRect[ i ].height / 2;
					}

					labelAxisYRect[ i ].y +=  i * gridSizeY;
				}
			}
		}
	}
	
	/// <summary>
	/// Each label is one cell wide and starts half a cell before its grid line, which centres it on
	/// line i. For example, i = 0 starts at `graphRect.x` − g/2.
	/// </summary>
	private void PlaceAxisXLabel() {
		if (showAxisXLabels) {
			if (numLabelsAxisX > 0) {
				var pos1 = graphRect.y + graphRect.height + axisLabelMargin.x;
				var width = gridSizeX;

				for (int i = 0; i < numLabelsAxisX; i++) {
					labelAxisXRect[ i ].width = width;
					labelAxisXRect[ i ].x = graphRect.x + ( ( i - 1 ) * gridSizeX ) + ( gridSizeX / 2f );
					labelAxisXRect[ i ].y = pos1;
					// Labels whose cell would start left of the plot or within the last cell are
					// marked -1 and render as empty. With a positive `gridSizeX`, the first label
					// is always hidden.
					if (labelAxisXRect[ i ].x < graphRect.x ||
						labelAxisXRect[ i ].x > graphRect.x + graphRect.width - gridSizeX) {
						visibleAxisXLabels[ i ] = -1;
					}
				}
			}
		}
	}
	
	//END Axis Layouts

	private void DrawGraph(Texture2D canvas) {
		LineStart();

		int width = canvas.width;
		int height = canvas.height;
		
		float valueRange = maxValue - minValue;
		bool valueRangeIsZero = Mathf.Approximately( valueRange, 0f );
		
		for (int i = 0; i < values.Length; i++) {
			float value = System.Convert.ToSingle( values[ i ] );
			if (float.IsNaN( value )) {
				continue;
			}
			
			// Points are spread evenly across the texture. Canvas y grows upward, so larger values
			// are drawn higher.
			int increment = (int) ( (1f * i / ((float) values.Length - 1)) * width );
			float relValue = valueRangeIsZero ? 0f : ((value - minValue) / valueRange);
			// Scaling by height minus `pointSize` leaves room for the point square at the top.
			int outputValue = (int) ( (height - (float) pointSize) * relValue );
			// NaN entries are skipped without ending the line, so `LineTo` joins the points on
			// either side of them.
			LineTo( increment, outputValue, ref canvas, DefaultLineColor );
		}
		
		LineEnd();
	}

	private void LineStart() {
		lastX = 0;
		lastY = 0;
		lineInProcess = false;
	}

	private void LineEnd() {
		lastX = 0;
		lastY = 0;
		lineInProcess = false;
	}

	/// <summary>
	/// If `(px, py)` lies outside `[leftBound, rightBound]`, it is moved onto that bound and y is
	/// interpolated along the segment. For example, (−10, 0)–(10, 20) clipped at 0 gives y = 10.
	/// Vertical segments are left unchanged.
	/// </summary>
	void GetPointInBoundsByX(int x1, int x2, int y1, int y2, int leftBound, int rightBound, ref int px, ref int py) {
		if (x1 == x2) {
			return;
		}

		if (px < leftBound) {
			if (y1 != y2) {
				py = Mathf.RoundToInt( ( 1f * ( leftBound - x1 ) / ( x2 - x1 ) ) * ( y2 - y1 ) + y1 );
			}
			px = leftBound;

			return;
		}

		if (px > rightBound) {
			if (y1 != y2) {
				py = Mathf.RoundToInt( ( 1f * ( rightBound - x1 ) / ( x2 - x1 ) ) * ( y2 - y1 ) + y1 );
			}
			px = rightBound;
		}
	}

	/// <summary>
	/// Counterpart of `GetPointInBoundsByX` for y. A point outside `[bottomBound, topBound]` moves
	/// onto the bound, with x interpolated along the segment.
	/// </summary>
	void GetPointInBoundsByY(int x1, int x2, int y1, int y2, int bottomBound, int topBound, ref int px, ref int py) {
		if (y1 == y2) {
			return;
		}

		if (py < bottomBound) {
			if (x1 != x2) {
				px = Mathf.RoundToInt( ( 1f * ( bottomBound - y1 ) / ( y2 - y1 ) ) * ( x2 - x1 ) + x1 );
			}
			py = bottomBound;

			return;
		}

		if (py > topBound) {
			if (x1 != x2) {
				px = Mathf.RoundToInt( ( 1f * ( topBound - y1 ) / ( y2 - y1 ) ) * ( x2 - x1 ) + x1 );
			}
			py = topBound;
		}
	}

	/// <summary>
	/// Returns false when both endpoints lie beyond the same edge. Otherwise each endpoint is
	/// clipped first by x, then by y, onto the canvas.
	/// </summary>
	bool ClampLine( ref int x1, ref int x2, ref int y1, ref int y2, int width, int height ) {
		if ((x1 < 0 && x2 < 0 ) || (x1 > width && x2 > width) || (y1 < 0 && y2 < 0) || (y1 > height && y2 > height)) {
			return false;
		}

		GetPointInBoundsByX( x1, x2, y1, y2, 0, width, ref x1, ref y1 );
		GetPointInBoundsByY( x1, x2, y1, y2, 0, height, ref x1, ref y1 );

		GetPointInBoundsByX( x1, x2, y1, y2, 0, width, ref x2, ref y2 );
		GetPointInBoundsByY( x1, x2, y1, y2, 0, height, ref x2, ref y2 );

		return true;
	}

	/// <summary>
	/// Pen state shared by `LineStart`, `LineEnd` and `LineTo`.
	/// </summary>
	int lastX = 0;
	int lastY = 0;
	bool lineInProcess = false;

	void LineTo( int inx, int iny, ref Texture2D canvas, Color color ) {
		// The first point of a line starts and ends at itself, so only a dot is drawn.
		if (!lineInProcess) {
			lineInProcess = true;

			lastX = inx;
			lastY = iny;
		}

		// Bresenham's line algorithm
		int x1 = lastX;
		int y1 = lastY;
		int x2 = inx;
		int y2 = iny;

		int delta_x = 0;
		int delta_y = 0;
		// When the segment is rejected, both deltas are zero and only the start point is stamped.
		// That point lies off the canvas, so `DrawPoint` drops it.
		bool valuesInBounds = ClampLine( ref x1, ref x2, ref y1, ref y2, canvas.width, canvas.height );
		if (valuesInBounds) {
			delta_x = Mathf.Abs( x1 - x2 );
			delta_y = Mathf.Abs( y1 - y2 );
		} else {
			delta_x = delta_y = 0;
		}

		int xterm, yterm;
		xterm = yterm = 0;
		int w = canvas.width;
		int h = canvas.height;

		// Steps one pixel at a time along the longer axis and computes the other coordinate by
		// integer division. For example, dx 4 and dy 2 give offsets 0, 0, 1, 1, 2.
		if (delta_x >= delta_y) {
			int x_direction = x1 < x2 ? 1 : -1;
			int y_direction = y1 < y2 ? 1 : -1;
			xterm = 0;
			yterm = 0;
			for (int i = 0; i <= delta_x; i++) {
				xterm = i;
				if (delta_x != 0) {
					yterm = ( xterm * delta_y ) / delta_x;
				} else {
					yterm = xterm * delta_y;
				}

				xterm = ( xterm * x_direction ) + x1;
				yterm = ( yterm * y_direction ) + y1;
				DrawPoint( ref canvas, xterm, yterm, w, h, pointSize, color );
			}
		} else {
			int x_direction = x1 < x2 ? 1 : -1;
			int y_direction = y1 < y2 ? 1 : -1;
			xterm = 0;
			yterm = 0;
			for (int i = 0; i < delta_y + 1; i++) {
				yterm = i;
				if (delta_y != 0) {
					xterm = ( yterm * delta_x ) / delta_y;
				} else {
					xterm = yterm * delta_x;
				}

				xterm = ( xterm * x_direction ) + x1;
				yterm = ( yterm * y_direction ) + y1;
				DrawPoint( ref canvas, xterm, yterm, w, h, pointSize, color );
			}
		}

		// Keeps the unclipped target so the next segment continues from the true point.
		lastX = inx;
		lastY = iny;
	}

	/// <summary>
	/// Stamps a size×size square with `(x, y)` as its lowest corner, skipping pixels outside the
	/// canvas.
	/// </summary>
	void DrawPoint( ref Texture2D canvas, int x, int y, int width, int height, int size, Color color ) {
		int ix = 0;
		int iy = 0;
		for (int i = 0; i < size; i++) {
			iy = y + i;
			if ((iy < 0) || (iy >= height)) {
				continue;
			}

			for (int j = 0; j < size; j++) {
				ix = x + j;
				if ((ix < 0) || (ix >= width)) {
					continue;
				}

				canvas.SetPixel( ix, iy, color );
			}
		}
	}

	private void DrawGridLines(Texture2D canvas) {
		if (gridSizeY > 0) {
			for (int i = 0; i < canvas.height; i += gridSizeY) {
				if (i > 0 && i < canvas.height) {
					int yc = canvas.height - i;
					for (int j = 0; j < gridTexture.width; j++) {
						canvas.SetPixel( j, yc, GridColor );
						canvas.SetPixel( j, yc, GridColor );
					}
				}
			}
		}

		if (values.Length == 0) {
			// Without data, vertical lines are spaced to give roughly square cells. For example,
			// 300×100 with 3 lines gives 300 / 25 = 12 lines at `width` × k / 13.
			int maxSep = canvas.width / ( canvas.height / ( numGridLinesY + 1 ) );
			for (int increment = 1; increment < maxSep + 1; increment++) {
				int x = ( canvas.width * increment ) / ( maxSep + 1 );
				for (int i = 0; i < canvas.height; i++) {
					canvas.SetPixel( x, i, GridColor );
					canvas.SetPixel( x, i, GridColor );
				}
			}

			return;
		}

		// Vertical lines sit at multiples of `gridSizeX`, excluding both edges.
		for (int i = 0; i < numLabelsAxisX; i++) {
			int xc = gridSizeX * i;
			if (xc > 0 && xc < canvas.width) {
				for (int j = 0; j < canvas.height; j++) {
					canvas.SetPixel( xc, j, GridColor );
					canvas.SetPixel( xc, j, GridColor );
				}
			}
		}
	}

	/// <summary>
	/// Lays out if anything is pending, then draws background, grid and plot into the same
	/// rectangle in that order, followed by the labels.
	/// </summary>
	public void render() {
		if (layoutFlags != LayoutFlags.None) {
			DoLayout();
		}

		// Reassigned each call because the shared background may have been rebuilt for another
		// colour scheme.
		textureStyle.normal.background = (Texture2D) BackgroundTexture;
		
		GUI.Label( graphRect, "", textureStyle );

		textureStyle.normal.background = gridTexture;
		GUI.Label( graphRect, "", textureStyle );

		textureStyle.normal.background = plotTexture;
		GUI.Label( graphRect, "", textureStyle );

		if (showAxisXLabels) {
			for (int i = 0; i < numLabelsAxisX; i++) {
				string ALabel = visibleAxisXLabels[ i ] >= 0 ? axisXLabels[ visibleAxisXLabels[ i ] ] : "";
				GUI.Label( labelAxisXRect[ i ], ALabel, axisLabelStyleX.Internal );
			}
		}

		if (showAxisYLabels) {
			for (int i = 0; i < numLabelsAxisY; i++) {
				GUI.Label( labelAxisYRect[ i ], labelsAxisY[ i ], axisLabelStyleY.Internal );
			}
		}
	}

	public Vector2 Position {
		get { return mainRect.position; }
		set {
			// Moves the plot area and labels by the frame's move, keeping their offsets from
			// `mainRect`. For example, `mainRect.x` 10, `graphRect.x` 48 and new x 100.5 give
			// floor(138.5) = 138. No layout is triggered and the textures are kept.
			graphRect.x = Mathf.Floor( value.x + (graphRect.x - mainRect.x) );
			graphRect.y = Mathf.Floor( value.y + (graphRect.y - mainRect.y) );

			if (showAxisYLabels) {
				for (int i = 0; i < numLabelsAxisY; i++) {
					labelAxisYRect[ i ].x = value.x + (labelAxisYRect[ i ].x - mainRect.x);
					labelAxisYRect[ i ].y = value.y + (labelAxisYRect[ i ].y - mainRect.y);
				}
			}

			if (showAxisXLabels && numLabelsAxisX > 0) {
				for (var i = 0; i < numLabelsAxisX; i++) {
					labelAxisXRect[ i ].x = value.x + (labelAxisXRect[ i ].x - mainRect.x);
					labelAxisXRect[ i ].y = value.y + (labelAxisXRect[ i ].y - mainRect.y);
				}
			}

			mainRect.position = value;
		}
	}
}
