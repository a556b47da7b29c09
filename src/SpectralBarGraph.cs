/*
 * Draws spectrum amplitudes as a bar graph in Unity's immediate-mode GUI, with Y and X axis
 * labels, a grid texture, a horizontal scrollbar and plus/minus zoom buttons. layout() computes
 * and caches all geometry: it resamples SpectrumBars into bars, measures the labels to shrink
 * graphRect, places the bars and labels, sizes the scrollbar and buttons, and repaints the grid
 * texture. render() draws from that cached state on every GUI pass, handles zoom clicks and
 * scrolling, and reruns layout() when needsLayout is set. init() and the SpectrumBars assignment
 * must come first, because layout and render use the styles and data they set up. layout() returns
 * false until render has created buttonStyle.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Range = TeldeTix.Math.Range;
using Rect = UnityEngine.Rect;

[RequireComponent(typeof(Camera))]
public class SpectralBarGraph : MonoBehaviour
{
    /// <summary>
    /// Outer area in GUI coordinates, covering the graph, labels, scrollbar and buttons;
    /// mainRectLast holds the value seen by the last layout, and when the two differ layout resets
    /// zoom and scroll.
    /// </summary>
    public Rect mainRect;
    public Rect mainRectLast;
    /// <summary>
    /// Inner plotting area, left after layout subtracts the scrollbar strip, the Y label column and
    /// the X label line; bar rects are relative to its origin.
    /// </summary>
    private Rect graphRect;
    private GUIStyle textureStyle;

    #region Properties
    private TeldeTix.UnityEngine.GUIStyle axisLabelStyleX;
    private TeldeTix.UnityEngine.GUIStyle axisLabelStyleY;
    private Texture2D gridTexture;
    private Texture2D whiteTexture;

    //Settings for hsYAxis labels
    private int numLabelsAxisY;
    /// <summary>
    /// In manual mode these arrays and numLabelsAxisY are read as they stand; only the automatic
    /// path in GenerateAxisYLabel reallocates and fills them.
    /// </summary>
    private string[] labelsAxisY;
    private Rect[] labelAxisYRect;
    public bool axisYLabelsManual;

    //Settings for hsXAxis labels
    private int numLabelsAxisX;
    private string[] labelsAxisX;
    private Rect[] labelAxisXRect;


    //Grid settings

    private float gridSizeX;
    /// <summary>
    /// In the zoomed modes this is the pixel x of the first vertical grid line. In full-spectrum
    /// mode it is the negative scroll shift of the whole bar strip.
    /// </summary>
    private float gridStartX;

    //Color settings
    private Color? gridColor;

    /// <summary>
    /// An explicit value wins. Otherwise the fallback depends on the scheme, and since
    /// FixedColorScheme is always HighContrast, GetValueOrDefault yields HighContrast and the gray
    /// is returned.
    /// </summary>
    public UnityEngine.Color GridColor
    {
        get
        {
            if (gridColor.HasValue)
            {
                return gridColor.Value;
            }
            else
            {
                return FixedColorScheme.GetValueOrDefault(SVClient.instance.GraphColorScheme) == GraphColorSchemes.SchemeType.HighContrast
                    ? new Color(0.5f, 0.5f, 0.5f, 0.6f)
                    : new Color(1f, 1f, 1f, 0.6f);
            }
        }
        set => gridColor = value;
    }
    private readonly Vector2 axisLabelMargin = new Vector2(4f, 4f);

    //Bar settings
    private List<Bar> bars = new List<Bar>();
    private Color? targetBarsColor;

    /// <summary>
    /// Same fallback rule as GridColor; used for bars whose frequency center lies inside
    /// targetZoneFrequency.
    /// </summary>
    public UnityEngine.Color TargetBarsColor
    {
        get
        {
            if (targetBarsColor.HasValue)
            {
                return targetBarsColor.Value;
            }
            else
            {
                return FixedColorScheme.GetValueOrDefault(SVClient.instance.GraphColorScheme) == GraphColorSchemes.SchemeType.HighContrast
                    ? new Color(0.312f, 0.478f, 0.149f)
                    : Color.green;
            }
        }
        set => targetBarsColor = value;
    }

    private Color? otherBarsColor;

    /// <summary>
    /// Same fallback rule as GridColor; used for bars outside targetZoneFrequency.
    /// </summary>
    public UnityEngine.Color OtherBarsColor
    {
        get
        {
            if (otherBarsColor.HasValue)
            {
                return otherBarsColor.Value;
            }
            else
            {
                return FixedColorScheme.GetValueOrDefault(SVClient.instance.GraphColorScheme) == GraphColorSchemes.SchemeType.HighContrast
                    ? new Color(1f, 0.75f, 0f)
                    : Color.yellow;
            }
        }
        set => otherBarsColor = value;
    }

    //Datacontainer
    public TeldeTix.SessionReview.SpectrumBars SpectrumBars
    {
        get { return spectrumBars; }
        // New data only marks the layout dirty; bars are rebuilt at the next render that runs
        // layout().
        set
        {
            spectrumBars = value;
            needsLayout = true;
            barWidth = 0;
        }

    }

    public string AxisXUnits { get; set; }

    public string AxisYUnits { get; set; }

    /// <summary>
    /// Frequency window of the X axis; the zoomed modes cut it into equal bins from Min up to Max.
    /// </summary>
    public Range totalGraphFrequency = new Range(0, 0.5f);
    public Range targetZoneFrequency = new Range(0.04f, 0.15f);

    Range yAxisRange = new Range(0, 1);
    private ZoomState zoomState;
    /// <summary>
    /// Bin width is 0.01 when ZoomedIn and 0.025 when ZoomedOut; for the 0 to 0.5 window that gives
    /// 50 or 20 bins.
    /// </summary>
    const float minFrequencyRangePerBar = 0.01f;
    const float maxFrequencyRangePerBar = 0.025f;
    /// <summary>
    /// Cleared when GenerateBars jumps straight from ZoomedOut to full-spectrum mode, so the minus
    /// button stays disabled; only ResetZoomValues sets it again.
    /// </summary>
    private bool canZoomedOut = true;

    public bool showAxisYLabels = true;
    public bool showAxisXLabels = true;

    /// <summary>
    /// Scroll position in percent, from 0 to 100; scrollWidth is the thumb size in the same units,
    /// where 100 means all content fits.
    /// </summary>
    float scrollPosition = 0;
    float scrollWidth = 100;
    private Rect scrollBarRect;
    private readonly int scrollBarHeight = 16;

    Calc.GraphAxis xAxisGridData;

    /// <summary>
    /// Scales the Y label spacing to get the target X grid spacing in GetBounds.
    /// </summary>
    private float gridXProportionCoef = 0.7f;
    private int numGridLinesY = 1;
    Rect plusbtn;
    Rect minusbtn;

    bool needsLayout = false;

    /// <summary>
    /// Gap between bars as a fraction of graph width, rounded up to whole pixels: 600 px times
    /// 0.003 is 1.8, so the gap is 2 px.
    /// </summary>
    float barsOffsetInPercent = 0.003f;
    private float barWidth;
    private float barsOffset;
    /// <summary>
    /// Handlers on Layout run after the next completed layout() and are then removed.
    /// </summary>
    private readonly ConcreteEvents oneShotEvents = new ConcreteEvents { OneShot = true };
    public Events OneShotEvents => this.oneShotEvents;

    #endregion

    #region PublicMethods
    /// <summary>
    /// Sets the provider before init() asks it for fonts.
    /// </summary>
    void Awake()
    {
        this.fontProvider = Calc.DefaultFontProvider;
    }
    /// <summary>
    /// Creates the bar list, textures and both label styles; layout() and render() use these
    /// objects, so this must run before them.
    /// </summary>
    public void init()
    {

        this.bars = new List<Bar>();
        this.whiteTexture = Resources.Load<Texture2D>("gui/white");
        this.textureStyle = new GUIStyle();
        this.textureStyle.normal.background = (Texture2D)PlotGraph.BackgroundTexture;

        this.xAxisLabelFont = this.fontProvider.GetFont(12);
        this.axisLabelStyleY = new TeldeTix.UnityEngine.GUIStyle();
        this.axisLabelStyleY.font = this.fontProvider.GetFont(12);
        this.axisLabelStyleY.wordWrap = false;
        // Both label styles use the same dark gray, 63/255 on each channel.
        this.axisLabelStyleY.normal.textColor = new Color(63f / 255f, 63f / 255f, 63f / 255f, 1.0f);
        this.axisLabelStyleY.clipping = TextClipping.Overflow;
        this.axisLabelStyleY.alignment = TextAnchor.MiddleCenter;

        this.axisLabelStyleX = new TeldeTix.UnityEngine.GUIStyle();
        this.axisLabelStyleX.font = this.xAxisLabelFont;
        this.axisLabelStyleX.wordWrap = false;
        this.axisLabelStyleX.normal.textColor = new Color(63f / 255f, 63f / 255f, 63f / 255f, 1.0f);
        this.axisLabelStyleX.clipping = TextClipping.Overflow;
        this.axisLabelStyleX.alignment = TextAnchor.MiddleCenter;

    }

    private FontProvider fontProvider;

    public FontProvider FontProvider
    {
        get => this.fontProvider;
        // A null value falls back to the default provider. Existing styles get the new font and a
        // relayout is requested, because label sizes change with the font.
        set
        {
            this.fontProvider = value ?? Calc.DefaultFontProvider;
            this.xAxisLabelFont = this.fontProvider.GetFont(12);
            if (this.axisLabelStyleY != null)
            {
                this.axisLabelStyleY.font = this.fontProvider.GetFont(12);
            }
            if (this.axisLabelStyleX != null)
            {
                this.axisLabelStyleX.font = this.xAxisLabelFont;
            }
            this.needsLayout = true;
        }
    }

    /// <summary>
    /// The step order matters. Bars come first because the automatic Y range is taken from bar
    /// values. The Y label width then narrows graphRect, and the X label line lowers it. X labels
    /// are generated against the narrowed rect, and the placement calls use the final sizes.
    /// </summary>
    public bool layout()
    {
        // buttonStyle is only created inside render, where GUI.skin is available; until then the
        // layout stays pending.
        if (buttonStyle == null)
        {
            needsLayout = true;
            return false;
        }

        this.axisLabelStyleX.font = this.xAxisLabelFont;

        var plusSize = this.buttonStyle.CalcSize(plusButtonContent);
        var minusSize = this.buttonStyle.CalcSize(minusButtonContent);
        float buttonSize = Mathf.Max(plusSize.x, minusSize.x);

        // Any change of the outer rect drops the zoom level and scroll position.
        if (!mainRect.Equals(mainRectLast))
        {
            ResetZoomValues();
            mainRectLast = mainRect;
        }
        graphRect = mainRect;
        graphRect.height -= scrollBarHeight;

        GenerateBars();

        float graphOffsetY = 0f;
        GenerateAxisYLabel(ref graphOffsetY);

        graphRect.width -= graphOffsetY;
        graphRect.x += graphOffsetY;

        // axisLabelMargin.x serves here as the vertical margin above and below the X label line.
        graphRect.height -= axisLabelStyleX.lineHeight + axisLabelMargin.x * 2;

        GenerateAxisXLabel();


        PlaceBars();
        PlaceAxisXLabel();
        PlaceAxisYLabel();

        // Snaps to whole pixels so the grid texture, sized from these values, matches the rect.
        graphRect.x = Mathf.Floor(graphRect.x);
        graphRect.y = Mathf.Floor(graphRect.y);
        graphRect.width = Mathf.Floor(graphRect.width);
        graphRect.height = Mathf.Floor(graphRect.height);

        // The scrollbar fills the width minus both buttons and their 2 px gaps: a 400 px graph
        // with 20 px buttons gives 356 px.
        var scrollWidth = graphRect.width - 2 * buttonSize - 4;
        this.scrollBarRect = new Rect(graphRect.x, graphRect.y + graphRect.height + 1, scrollWidth, scrollBarHeight);
        var buttonXPos = this.scrollBarRect.x + this.scrollBarRect.width + 2;
        this.minusbtn = new Rect(buttonXPos, this.scrollBarRect.y, buttonSize, this.scrollBarRect.height);
        buttonXPos += buttonSize + 2;
        this.plusbtn = new Rect(buttonXPos, this.scrollBarRect.y, buttonSize, this.scrollBarRect.height);

        // The texture is sized from the final graphRect, so it must be rebuilt after the rect is
        // floored.
        GenerateGridTexture();
        DrawGridLines();

        needsLayout = false;
        oneShotEvents.FireLayoutEvent();

        return true;
    }

    /// <summary>
    /// Reuses the existing texture by reinitializing it to the graph size, then clears every pixel
    /// to transparent black so old grid lines do not remain.
    /// </summary>
    void GenerateGridTexture()
    {
        if (gridTexture != null)
        {
            gridTexture.Reinitialize((int)graphRect.width, (int)graphRect.height, TextureFormat.ARGB32, false);
        }
        else
        {
            gridTexture = new Texture2D((int)graphRect.width, (int)graphRect.height, TextureFormat.ARGB32, false);
        }

        // GetPixels is used only to count pixels. The clear is skipped when the texture is empty
        // or has 2^24 (16,777,216) pixels or more.
        int numTextureSites = gridTexture.GetPixels().Length;
        if (numTextureSites > 0 && numTextureSites < 1 << 24)
        {
            Color[] emptyColorMatrix = new Color[numTextureSites];
            for (int i = 0; i < numTextureSites; ++i)
            {
                emptyColorMatrix[i].r = 0;
                emptyColorMatrix[i].g = 0;
                emptyColorMatrix[i].b = 0;
                emptyColorMatrix[i].a = 0;
            }
            gridTexture.SetPixels(emptyColorMatrix, 0);
        }
    }
    /// <summary>
    /// Rebuilds bars from SpectrumBars for the current zoom state. The zoomed modes resample into
    /// fixed-width bins; full-spectrum mode uses one bar per entry.
    /// </summary>
    void GenerateBars()
    {
        bars.Clear();

        // Entry spacing is taken from the first two entries; it is 0 when there are fewer than
        // two.
        var spectrumBarWidth = SpectrumBars.Count > 1 ? SpectrumBars[1].Frequency - SpectrumBars[0].Frequency : 0;

        var frequencyRangePerBar = zoomState == ZoomState.ZoomedIn ? minFrequencyRangePerBar : maxFrequencyRangePerBar;
        // Example: window 0 to 0.5 with 0.025 per bin gives floor(20) = 20 bins.
        var barsCountAvailable = Mathf.FloorToInt((totalGraphFrequency.Max - totalGraphFrequency.Min) / frequencyRangePerBar);

        //Number of bars available when zoomed out is greater or equal to SpectrumBars count
        //We are in scrolling mode
        if (zoomState == ZoomState.ZoomedOut && barsCountAvailable >= SpectrumBars.Count)
        {
            // Switching here, rather than by button, is why canZoomedOut is cleared.
            zoomState = ZoomState.FullSpectrumWithScrolling;
            canZoomedOut = false;
        }

        if (zoomState != ZoomState.FullSpectrumWithScrolling)
        {
            if (SpectrumBars.Count > 0)
            {
                // Each pass fills one bin from currentFreq to nextFreq. The index i walks the
                // source intervals between entries i-1 and i, and each interval uses the amplitude
                // of its left entry. The weight is the share of that interval inside the bin.
                // Example: interval 0.02 to 0.04 with amplitude 3 and bin 0.025 to 0.05 overlap by
                // 0.015, so the weight is 0.015 / 0.02 = 0.75 and e grows by 2.25.
                float freqDelta = frequencyRangePerBar;
                float currentFreq = totalGraphFrequency.Min;
                int i = 1;
                float e;
                float w;
                while (currentFreq < totalGraphFrequency.Max)
                {
                    float nextFreq = currentFreq + freqDelta;
                    e = 0;
                    w = 0;
                    while (i < SpectrumBars.Count)
                    {
                        if (SpectrumBars[i].Frequency > currentFreq)
                        {
                            float beginFreq = SpectrumBars[i - 1].Frequency;
                            float endFreq = SpectrumBars[i].Frequency;
                            if (beginFreq < nextFreq && endFreq > currentFreq)
                            {
                                var intervalPartBegin = Mathf.Max(beginFreq, currentFreq);
                                var intervalPartWeight = (Mathf.Min(endFreq, nextFreq) - intervalPartBegin) / (endFreq - beginFreq);
                                e += SpectrumBars[i - 1].Amplitude * intervalPartWeight;
                                w += intervalPartWeight;
                            }

                            // Breaks without advancing i, so an interval that reaches into the
                            // next bin is counted again for that bin.
                            if (endFreq >= nextFreq)
                            {
                                break;
                            }
                        }
                        i++;
                    }
                    // Color is chosen by the bin center, for example 0.0375 for the bin from 0.025
                    // to 0.05.
                    Color color = targetZoneFrequency.Contains(currentFreq + freqDelta / 2) ? TargetBarsColor : OtherBarsColor;
                    // The bar value is the weighted mean amplitude. If no source interval overlaps
                    // the bin, w is 0 and the value is 0.
                    bars.Add(new Bar() { Value = w > 0 ? e / w : 0, Color = color });
                    e = 0;
                    w = 0;
                    currentFreq += freqDelta;
                }
            }
        }
        else
        {
            foreach (var spectrumBar in SpectrumBars)
            {
                // Color is chosen by the entry's center, its frequency plus half the spacing of
                // the first two entries.
                float barFrequencyCenter = spectrumBar.Frequency + spectrumBarWidth / 2;
                bool inTargetZone = targetZoneFrequency.Contains(barFrequencyCenter);
                var color = inTargetZone ? TargetBarsColor : OtherBarsColor;
                bars.Add(new Bar() { Value = spectrumBar.Amplitude, Color = color });
            }
        }
    }

    /// <summary>
    /// Decides, in full-spectrum mode, whether bar width is widened to fit the full X label, which
    /// makes the strip scroll, or measured by Calc.CalcSize against a box of barWidth plus two
    /// gaps. Setting the same value does nothing; any change requests a relayout.
    /// </summary>
    public bool FullSpectrumViewCanScroll
    {
        get => this.fullSpectrumViewCanScroll;
        set
        {
            if (this.fullSpectrumViewCanScroll == value)
            {
                return;
            }
            this.fullSpectrumViewCanScroll = value;
            this.needsLayout = true;
        }
    }

    /// <summary>
    /// Bars first share the width evenly after gaps: 600 px, a 2 px gap and 20 bars give (600 - 38)
    /// / 20 = 28.1 px each. The offset computed from that is exactly the gap again, 38 / 19 = 2.
    /// </summary>
    void PlaceBars()
    {
        var spacing = Mathf.Ceil(graphRect.width * barsOffsetInPercent);
        barWidth = bars.Count > 1
            ? (graphRect.width - spacing * (bars.Count - 1)) / bars.Count
            : graphRect.width;

        if (zoomState != ZoomState.FullSpectrumWithScrolling)
        {
            barsOffset = bars.Count > 1 ? (graphRect.width - bars.Count * barWidth) / (bars.Count - 1) : 0;
            scrollWidth = 100f;
        }
        else
        {

            // The widest X label is taken to be that of Max in five decimals; bars in
            // full-spectrum mode become at least that wide.
            var maxRightLabel = $"{totalGraphFrequency.Max:F5}";
            var rightLabelSize = 0f;
            if (this.fullSpectrumViewCanScroll)
            {
                rightLabelSize = Mathf.Ceil(this.axisLabelStyleX.CalcSize(new GUIContent(maxRightLabel)).x);
            }
            else
            {
                int unusedFontSize;
                rightLabelSize = Mathf.Ceil(Calc.CalcSize(this.axisLabelStyleX, maxRightLabel, new Vector2(barWidth + 2 * spacing, 0), 12, out unusedFontSize).x);
            }


            barWidth = Mathf.Max(barWidth, rightLabelSize);
            barsOffset = spacing;

            var width = bars.Count > 0
                ? bars.Count * barWidth + (bars.Count - 1) * barsOffset
                : graphRect.width;
            // The thumb size is the visible fraction of the content: a 600 px graph showing 1200
            // px of bars gives 50.
            scrollWidth = graphRect.width / width * 100;

            gridSizeX = barWidth;
            // Shifts labels left by the scrolled share of the content width; at scroll 50 on 1200
            // px this is -600.
            gridStartX = -(width * scrollPosition / 100);
        }

        float currentPosX = 0;
        for (int i = 0; i < bars.Count; i++)
        {
            // Height is the bar value's position within YAxisRange times the graph height. y
            // counts from the top, so bars stand on the bottom edge.
            var height = graphRect.height * YAxisRange.InverseLerp(bars[i].Value);
            bars[i].Rect = new Rect
            {
                x = currentPosX,
                y = graphRect.height - height,
                width = barWidth,
                height = height
            };
            currentPosX += barWidth + barsOffset;
        }
    }

    /// <summary>
    /// Builds the Y labels and returns, through graphOffset, the width they need: the widest label
    /// plus axisLabelMargin.y on both sides. When labels are hidden, graphOffset keeps the caller's
    /// value.
    /// </summary>
    void GenerateAxisYLabel(ref float graphOffset)
    {
        if (showAxisYLabels == false)
        {
            return;
        }

        // The sample text includes ascenders and descenders, so the measured height fits any
        // label.
        var axisLabelHeight = axisLabelStyleY.CalcSize(new GUIContent("Aypqj")).y;
        float labelWidth = 0, maxLabelWidth = 0;
        numGridLinesY = 0;

        if (axisYLabelsManual && numLabelsAxisY > 0)
        {
            // The top and bottom labels sit on the graph edges, so only the labels between them
            // get grid lines.
            numGridLinesY = System.Math.Max(numLabelsAxisY - 2, 0);
            for (int i = 0; i < numLabelsAxisY; i++)
            {
                labelWidth = axisLabelStyleY.CalcSize(new GUIContent(labelsAxisY[i])).x;
                labelAxisYRect[i].width = labelWidth;
                labelAxisYRect[i].height = axisLabelHeight;
                if (labelWidth > maxLabelWidth)
                {
                    maxLabelWidth = labelWidth;
                }
            }
        }
        else
        {
            numLabelsAxisY = 0;
            numGridLinesY = 3;
            var increment = 0.25f;
            // Reads the range from the bars, which is why layout() calls GenerateBars before this.
            CalcYAxisRange();
            if (YAxisRange.Type != TeldeTix.Math.RangeType.Empty)
            {
                // A range flagged Negative is passed to GetGraphAxisParams with its ends swapped.
                // The ends are swapped back afterwards and the increment negated, so the label
                // loop below still steps down from Max.
                var isNegativeRange = yAxisRange.Type == TeldeTix.Math.RangeType.Negative;
                if (isNegativeRange)
                {
                    yAxisRange = new Range(yAxisRange.Max, yAxisRange.Min);
                }
                var yAxis = Calc.GetGraphAxisParams(yAxisRange.Min, yAxisRange.Max, 5, 0f);

                this.numLabelsAxisY = yAxis.numLabels;
                if (isNegativeRange)
                {
                    yAxisRange = new Range(yAxis.max, yAxis.min);
                    increment = -yAxis.increment;
                }
                else
                {
                    yAxisRange = new Range(yAxis.min, yAxis.max);
                    increment = yAxis.increment;
                }

                if (numLabelsAxisY > 0)
                {
                    numGridLinesY = System.Math.Max(numLabelsAxisY - 2, 0);
                }
            }

            this.labelAxisYRect = new Rect[numLabelsAxisY];
            labelsAxisY = new string[numLabelsAxisY];
            for (int i = 0; i < numLabelsAxisY; i++)
            {
                // Labels run from the top: with Max 1 and increment 0.25, they read 1.00, 0.75,
                // 0.50 and so on.
                var currentVal = yAxisRange.Max - increment * i;

                labelsAxisY[i] = string.Format("{0:F2}", currentVal) + " " + AxisYUnits;
                labelWidth = axisLabelStyleY.CalcSize(new GUIContent(labelsAxisY[i])).x;
                labelAxisYRect[i].width = labelWidth;
                labelAxisYRect[i].height = axisLabelHeight;

                if (labelWidth > maxLabelWidth)
                {
                    maxLabelWidth = labelWidth;
                }
            }
        }
        graphOffset = maxLabelWidth + axisLabelMargin.y * 2;
    }

    /// <summary>
    /// Builds X label strings from the data GetBounds puts in xAxisGridData. In full-spectrum mode
    /// label i is the frequency of entry min + i; otherwise it is min + i times increment.
    /// </summary>
    void GenerateAxisXLabel()
    {
        if (showAxisXLabels == false)
        {
            return;
        }

        this.GetBounds();

        this.numLabelsAxisX = Empty ? 0 : xAxisGridData.numLabels;


        this.labelAxisXRect = new Rect[numLabelsAxisX];
        labelsAxisX = new string[numLabelsAxisX];

        for (int i = 0; i < numLabelsAxisX; i++)
        {
            float axisIncrement = 0;
            if (zoomState == ZoomState.FullSpectrumWithScrolling)
            {
                int spectrumIndex = (int)xAxisGridData.min + i;
                if (spectrumIndex >= SpectrumBars.Count)
                {
                    break;
                }
                axisIncrement = SpectrumBars[spectrumIndex].Frequency;
            }
            else
            {
                axisIncrement = xAxisGridData.min + i * xAxisGridData.increment;
            }

            if (zoomState == ZoomState.FullSpectrumWithScrolling)
            {
                // Whole numbers print with one decimal; other values print with five decimals and
                // trailing zeros trimmed, so 0.125 becomes "0.125" and not "0.12500".
                labelsAxisX[i] = axisIncrement == Mathf.Floor(axisIncrement)
                    ? $"{axisIncrement:F1}"
                    : string.Format("{0:F5}", axisIncrement).TrimEnd('0');
            }
            else
            {
                labelsAxisX[i] = string.Format("{0:F1}", axisIncrement) + " " + AxisXUnits;
            }

            // Width and position are set later by PlaceAxisXLabel.
            labelAxisXRect[i].height = axisLabelStyleX.lineHeight;
        }
    }

    /// <summary>
    /// In the zoomed modes, picks X axis steps from a target spacing of 0.7 times the Y label
    /// spacing. minimalIncrement is the frequency span one label plus margin covers: a 40 px label,
    /// 4 px margin, span 0.5 and 600 px width give 44 × 0.5 / 600 ≈ 0.037. In full-spectrum mode
    /// every entry index gets a label.
    /// </summary>
    void GetBounds()
    {
        if (Empty)
        {
            return;
        }
        if (zoomState != ZoomState.FullSpectrumWithScrolling)
        {
            gridSizeX = numLabelsAxisY > 1
                ? graphRect.height / (numLabelsAxisY - 1) * gridXProportionCoef
                : graphRect.height;

            float maxGraphWidth = graphRect.width;
            int needSize = (int)Mathf.Round(maxGraphWidth / gridSizeX) + 1;
            float totalGraphSize = totalGraphFrequency.Max - totalGraphFrequency.Min;
            float minimalIncrement = -1;
            minimalIncrement = (axisLabelStyleX.CalcSize(new GUIContent($"{totalGraphFrequency.Max:F2}")).x + axisLabelMargin.x)
                * totalGraphSize / maxGraphWidth;

            xAxisGridData = Calc.GetGraphAxisParams(totalGraphFrequency.Min, totalGraphFrequency.Max, needSize, 0f);

            // If the increment is below 0.1 or below minimalIncrement, the params are requested
            // again with 0.1 or minimalIncrement as the last argument.
            if (xAxisGridData.increment < 0.1f)
            {
                xAxisGridData = Calc.GetGraphAxisParams(totalGraphFrequency.Min, totalGraphFrequency.Max, needSize, 0.1f);
            }
            else if (xAxisGridData.increment < minimalIncrement)
            {
                xAxisGridData = Calc.GetGraphAxisParams(totalGraphFrequency.Min, totalGraphFrequency.Max, needSize, minimalIncrement);
            }

            // Pixels per increment: 600 px over a span of 0.5 with increment 0.1 gives 120 px.
            gridSizeX = maxGraphWidth / totalGraphSize * xAxisGridData.increment;

            // Both loops pull the end labels inside the frequency window, dropping one label per
            // step.
            while (xAxisGridData.min < totalGraphFrequency.Min)
            {
                xAxisGridData.min += xAxisGridData.increment;
                xAxisGridData.numLabels -= 1;
            }
            while (xAxisGridData.max > totalGraphFrequency.Max)
            {
                xAxisGridData.max -= xAxisGridData.increment;
                xAxisGridData.numLabels -= 1;
            }

            gridStartX = (xAxisGridData.min - totalGraphFrequency.Min) / (totalGraphFrequency.Max - totalGraphFrequency.Min) * graphRect.width;
        }
        else
        {
            xAxisGridData.min = 0;
            xAxisGridData.max = SpectrumBars.Count;
            xAxisGridData.numLabels = SpectrumBars.Count;
            xAxisGridData.increment = 0;
        }
    }

    /// <summary>
    /// Places each Y label to the left of the graph, vertically centered on evenly spaced lines,
    /// with index 0 at the top edge.
    /// </summary>
    void PlaceAxisYLabel()
    {
        if (showAxisYLabels && numLabelsAxisY > 0)
        {
            for (int i = 0; i < numLabelsAxisY; i++)
            {
                labelAxisYRect[i].x = graphRect.x - labelAxisYRect[i].width - axisLabelMargin.x;
                labelAxisYRect[i].y = graphRect.y - labelAxisYRect[i].height / 2 + i * graphRect.height / (numLabelsAxisY - 1);
            }
        }
    }


    /// <summary>
    /// Labels sit below the graph and scrollbar. In the zoomed modes each label is gridSizeX wide
    /// and starts half a step before line i, so its center lands on start + i × gridSizeX. In
    /// full-spectrum mode each label starts at its bar's left edge, shifted by scroll through
    /// gridStartX.
    /// </summary>
    void PlaceAxisXLabel()
    {
        if (showAxisXLabels && numLabelsAxisX > 0)
        {
            float baseLineY = graphRect.y + graphRect.height + axisLabelMargin.x + scrollBarHeight;
            float labelWidth = gridSizeX;
            for (int i = 0; i < numLabelsAxisX; i++)
            {
                if (zoomState == ZoomState.FullSpectrumWithScrolling)
                {
                    labelAxisXRect[i].x = graphRect.x + gridStartX + i * (gridSizeX + barsOffset);
                }
                else
                {
                    labelAxisXRect[i].x = graphRect.x + gridStartX + (i - 1) * gridSizeX + gridSizeX / 2;
                }

                labelAxisXRect[i].width = labelWidth;
                labelAxisXRect[i].y = baseLineY;
                // Labels outside the graph are blanked rather than removed, so the arrays keep
                // numLabelsAxisX entries for render.
                if (labelAxisXRect[i].x < graphRect.x || labelAxisXRect[i].x > graphRect.x + graphRect.width - gridSizeX)
                {
                    labelsAxisX[i] = "";
                }
            }
        }
    }
    //Grid Generation Methods
    void DrawGridLines()
    {
        // Horizontal lines sit at equal fractions of the height: a 200 px texture with 3 lines
        // gets rows 50, 100 and 150.
        for (int i = 0; i < numGridLinesY; i++)
        {
            var currentDrawY = gridTexture.height * (i + 1) / (numGridLinesY + 1);
            for (int j = 0; j < gridTexture.width; j++)
            {
                gridTexture.SetPixel(j, currentDrawY, GridColor);
                gridTexture.SetPixel(j, currentDrawY, GridColor);
            }
        }

        // Full-spectrum mode gets no vertical lines.
        if (zoomState != ZoomState.FullSpectrumWithScrolling)
        {
            if (Empty)
            {
                // With no data, vertical spacing roughly matches horizontal spacing: width 400,
                // height 200 and 3 lines give 400 / 50 = 8 lines at 400 × i / 9.
                int numVertLines = gridTexture.width / (gridTexture.height / (numGridLinesY + 1));
                for (int i = 1; i < numVertLines + 1; i++)
                {
                    int currentDrawX = gridTexture.width * i / (numVertLines + 1);
                    for (int j = 0; j < gridTexture.height; j++)
                    {
                        gridTexture.SetPixel(currentDrawX, j, GridColor);
                        gridTexture.SetPixel(currentDrawX, j, GridColor);
                    }
                }
            }
            else
            {
                for (int i = 0; i < xAxisGridData.numLabels; i++)
                {
                    int currentDrawX = (int)(gridStartX + gridSizeX * i);
                    // Lines at x 0 or beyond the width are skipped.
                    if (currentDrawX > 0 && currentDrawX < gridTexture.width)
                    {
                        for (int j = 0; j < gridTexture.height; j++)
                        {
                            gridTexture.SetPixel(currentDrawX, j, GridColor);
                            gridTexture.SetPixel(currentDrawX, j, GridColor);
                        }
                    }
                }
            }
        }

        // Uploads the pixel changes to the GPU without updating mipmaps.
        gridTexture.Apply(false);
    }

    /// <summary>
    /// Draws each bar as the white texture tinted by GUI.backgroundColor, inside a group that clips
    /// to graphRect. Bars are shifted left by the scrolled share of the strip length. Bars run left
    /// to right, so the loop stops at the first one past the right edge and skips those ending at
    /// or left of 0. The previous background color is restored afterwards.
    /// </summary>
    void DrawBars()
    {
        if (bars.Count == 0)
        {
            return;
        }
        var barsLength = bars.Count * barWidth + (bars.Count - 1) * barsOffset;
        var offset = barsLength * scrollPosition / 100;

        textureStyle.normal.background = whiteTexture;
        Color tmp = GUI.backgroundColor;

        GUI.BeginGroup(graphRect);

        for (int i = 0; i < bars.Count; i++)
        {

            Rect r = bars[i].Rect;
            r.x -= offset;
            if (r.xMin > graphRect.width)
            {
                break;
            }
            if (r.xMax > 0)
            {
                GUI.backgroundColor = bars[i].Color;
                GUI.Label(r, "", textureStyle);
            }
        }

        GUI.EndGroup();
        GUI.backgroundColor = tmp;
    }

    /// <summary>
    /// Puts the view back to zoomed-out, unscrolled and fully visible, and re-enables zooming out.
    /// </summary>
    void ResetZoomValues()
    {
        zoomState = ZoomState.ZoomedOut;
        canZoomedOut = true;
        scrollPosition = 0;
        scrollWidth = 100;
    }
    /// <summary>
    /// Must run in a GUI pass, since it calls GUI methods. It draws background, grid, labels, bars,
    /// buttons and scrollbar from the cached layout, then runs layout() last if anything changed,
    /// so new geometry shows on the next pass. Plus steps ZoomedOut to ZoomedIn to
    /// FullSpectrumWithScrolling; minus steps back.
    /// </summary>
    public void render()
    {
        if (buttonStyle == null)
        {
            buttonStyle = new GUIStyle(GUI.skin.button);
        }

        textureStyle.normal.background = (Texture2D)PlotGraph.BackgroundTexture;
        GUI.Label(graphRect, "", textureStyle);
        textureStyle.normal.background = gridTexture;
        GUI.Label(graphRect, "", textureStyle);
        if (showAxisXLabels)
        {
            for (int i = 0; i < numLabelsAxisX; i++)
            {
                GUI.Label(labelAxisXRect[i], labelsAxisX[i], this.axisLabelStyleX.Internal);
            }
        }
        if (showAxisYLabels)
        {
            for (int i = 0; i < numLabelsAxisY; i++)
            {
                GUI.Label(labelAxisYRect[i], labelsAxisY[i], this.axisLabelStyleY.Internal);
            }
        }
        DrawBars();

        // Kept to detect a zoom click made by the buttons below.
        ZoomState cachedZoomState = zoomState;
        if (Empty || zoomState == ZoomState.FullSpectrumWithScrolling)
        {
            bool isEnabled = GUI.enabled;
            GUI.enabled = false;
            // Disabled buttons are still drawn so the row keeps its look.
            GUI.Button(plusbtn, plusButtonContent);
            GUI.enabled = isEnabled;
        }
        else if (GUI.Button(plusbtn, plusButtonContent))
        {
            zoomState++;
        }

        // Minus is disabled at ZoomedOut and also after GenerateBars switched straight to
        // full-spectrum mode.
        if (Empty || zoomState == ZoomState.ZoomedOut || !canZoomedOut)
        {
            bool isEnabled = GUI.enabled;
            GUI.enabled = false;
            GUI.Button(minusbtn, minusButtonContent);
            GUI.enabled = isEnabled;
        }
        else if (GUI.Button(minusbtn, minusButtonContent))
        {
            zoomState--;
        }

        if (!Empty)
        {
            float scrollPos = scrollPosition;
            scrollPosition = GUI.HorizontalScrollbar(scrollBarRect, scrollPosition, scrollWidth, 0, 100);
            // A scroll move or zoom click marks the layout dirty so bars, labels and grid are
            // recomputed.
            if (scrollPos != scrollPosition || this.zoomState != cachedZoomState)
            {
                needsLayout = true;
            }
        }
        if (needsLayout)
        {
            layout();
        }
    }
    #endregion

    public Rect GetGraphRect()
    {
        return graphRect;
    }

    /// <summary>
    /// Dereferences SpectrumBars, so that must be assigned before layout() or render().
    /// </summary>
    public bool Empty => SpectrumBars.Count == 0;

    #region Class methods
    /// <summary>
    /// Frees the grid texture; OnEnable marks the layout dirty so the next render rebuilds it.
    /// </summary>
    void OnDisable()
    {
        if (gridTexture != null)
        {
            Destroy(gridTexture);
            gridTexture = null;
        }
    }

    void OnEnable()
    {
        needsLayout = true;
    }

    public TeldeTix.Math.Range YAxisRange => yAxisRange;

    /// <summary>
    /// Takes the min and max of bar values; with no bars the range is 0 to 0.
    /// </summary>
    void CalcYAxisRange()
    {
        float yMin = 0;
        float yMax = 0;
        if (bars.Count > 0)
        {
            yMin = yMax = bars[0].Value;
            for (int i = 1; i < bars.Count; i++)
            {
                if (bars[i].Value < yMin)
                {
                    yMin = bars[i].Value;
                }
                else if (bars[i].Value > yMax)
                {
                    yMax = bars[i].Value;
                }
            }
        }
        yAxisRange = new Range(yMin, yMax);
    }
    #endregion
    /// <summary>
    /// Moves the cached rects by the change in position without a full relayout. Offsets are taken
    /// against the old mainRect, so mainRect is updated last. Bars are relative to graphRect and
    /// need no shift.
    /// </summary>
    public Vector2 Position
    {
        get => mainRect.position;
        set
        {
            graphRect.x = Mathf.Floor(value.x + (graphRect.x - mainRect.x));
            graphRect.y = Mathf.Floor(value.y + (graphRect.y - mainRect.y));

            scrollBarRect.position = new Vector2(graphRect.x, graphRect.y + graphRect.height + 1);
            minusbtn.position = new Vector2(scrollBarRect.x + scrollBarRect.width + 2, scrollBarRect.y);
            plusbtn.position = new Vector2(minusbtn.x + minusbtn.width + 2, scrollBarRect.y);

            if (showAxisYLabels && numLabelsAxisY > 0)
            {
                for (int i = 0; i < numLabelsAxisY; i++)
                {
                    labelAxisYRect[i].x = value.x + (labelAxisYRect[i].x - mainRect.x);
                    labelAxisYRect[i].y = value.y + (labelAxisYRect[i].y - mainRect.y);
                }
            }
            if (showAxisXLabels && numLabelsAxisX > 0)
            {
                for (int i = 0; i < numLabelsAxisX; i++)
                {
                    labelAxisXRect[i].x = value.x + (labelAxisXRect[i].x - mainRect.x);
                    labelAxisXRect[i].y = value.y + (labelAxisXRect[i].y - mainRect.y);
                }
            }
            mainRect.position = value;
        }
    }
    private TeldeTix.SessionReview.SpectrumBars spectrumBars;

    /// <summary>
    /// One drawn bar; Rect is relative to graphRect, and Value is its amplitude before scaling.
    /// </summary>
    private class Bar
    {
        public Rect Rect { get; set; }
        public float Value { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>
    /// render steps through these values with ++ and --, so their order is the zoom order.
    /// </summary>
    private enum ZoomState
    {
        ZoomedOut,
        ZoomedIn,
        FullSpectrumWithScrolling,
        COUNT
    };

    /// <summary>
    /// Exposes only subscription to the layout event; firing stays inside the graph.
    /// </summary>
    public abstract class Events
    {
        public abstract event System.Action Layout;
    }

    private class ConcreteEvents : Events
    {
        public override event System.Action Layout;
        public bool OneShot { get; set; }

        /// <summary>
        /// With OneShot set, all handlers are dropped after one call, so each subscription fires
        /// once.
        /// </summary>
        public void FireLayoutEvent()
        {
            if (this.Layout != null)
            {
                this.Layout();
                if (this.OneShot)
                {
                    this.Layout = null;
                }
            }
        }
    }

    /// <summary>
    /// Non-null, so the color properties always fall back to the HighContrast colors.
    /// </summary>
    public static readonly GraphColorSchemes.SchemeType? FixedColorScheme = GraphColorSchemes.SchemeType.HighContrast;
    private bool fullSpectrumViewCanScroll = true;

    /// <summary>
    /// Shared button captions; layout() sizes both buttons to the wider one.
    /// </summary>
    private static readonly GUIContent plusButtonContent = new GUIContent("+");
    private static readonly GUIContent minusButtonContent = new GUIContent("-");

    private TeldeTix.UnityEngine.Font xAxisLabelFont;

    /// <summary>
    /// Null until the first render() creates it from GUI.skin.button.
    /// </summary>
    private UnityEngine.GUIStyle buttonStyle;
}
