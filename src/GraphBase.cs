/*
 * Draws a 2D graph on a camera: a gradient background, a border, solid and dashed grid lines, x
 * and y axis labels, a title label, an opacity cover and an optional autorange toggle button. Most
 * setters only OR bits into layoutFlags. The layout itself runs lazily in ProcessLayoutFlags when
 * GraphRect, ToggleAutoRangeButtonFrame or OnGUI is reached, so a burst of changes costs one
 * layout pass. A pass has a fixed order: measure the x labels, then size the y labels and carve
 * the plot rectangle out of frame, then place the x labels against that final rectangle.
 * OnPostRender draws the GL parts in pixel space from graphRect, and OnPostGUI draws the text in
 * guiGraphRect space. Run, Pause, Resume and Stop only flip the recording and paused flags, and
 * Stop also restores the axis range captured as the initial one.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using System;
using TeldeTix.UnityEngine;
using Font = TeldeTix.UnityEngine.Font;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;

/// <summary>
/// Requires a Camera because the grid and background are drawn from OnPostRender, which Unity calls
/// only on scripts attached to a camera's GameObject.
/// </summary>
[RequireComponent(typeof(Camera))]
public class GraphBase : MonoBehaviour, IGraphSite,IRunnableGraph  {
    /// <summary>
    /// Created in Awake as a copy of xAxisLabelStyle, so it is null until Awake has run, and the
    /// y-axis font, colour and background setters dereference it.
    /// </summary>
    protected GUIStyle yAxisLabelStyle;
    
    
    /// <summary>
    /// Stretched over guiGraphRect in OnPostGUI whenever opacity is not 1, tinted with alpha 1 -
    /// opacity.
    /// </summary>
    protected Texture opacityCover;

   
    
    
    
    
    
   

    
    /// <summary>
    /// The button object is always created in Awake. This flag only decides whether the button gets
    /// room in the layout, is positioned, is drawn and is polled.
    /// </summary>
    [SerializeField]private bool hasToggleAutoRangeButton = false;
    private ToggleButton toggleAutorangeButton;
    
    /// <summary>
    /// A change re-runs Layout with the current frame, which marks every layout flag, because the
    /// plot area reserves room for the button only while it is enabled.
    /// </summary>
    public bool HasToggleAutoRangeButton {
        get { return hasToggleAutoRangeButton; }
        set { 
            if ( hasToggleAutoRangeButton != value ) {
                hasToggleAutoRangeButton = value;
                layoutFlags |= LayoutFlags.All;
                Layout( frame );
            }
        }
    }
    /// <summary>
    /// recording is set by Run and cleared by ResetAll. paused only changes while recording is
    /// true.
    /// </summary>
    protected bool paused = false;
    protected bool recording = false;

    /// <summary>
    /// Dashes are 5 pixels long with 3-pixel gaps, so each dash plus its gap takes 8 pixels.
    /// </summary>
    static readonly float dashedGridLineSegmentSize = 5;
    static readonly float dashedGridLineSegmentSpacing = 3;
    /// <summary>
    /// Static, so every graph instance shares one material, and only the first Awake creates it.
    /// </summary>
    protected static Material gridMaterial = null;
    
    /// <summary>
    /// frame is the whole area given to Layout. graphRect is the plot area in the pixel space used
    /// by the GL drawing, and guiGraphRect is the same area in GUI space, used for label placement
    /// and GUI drawing. CalculateAndLayoutYAxisLabels derives both; FrameOrigin shifts them.
    /// </summary>
    protected Rect frame = new Rect(0,0,0,0);
    protected Rect graphRect = new Rect(0,0,0,0);
    protected Rect guiGraphRect = new Rect(0,0,0,0);
    

    /// <summary>
    /// Looked up on every access from a global setting, so a scheme change takes effect at the next
    /// render without any call into the graph.
    /// </summary>
    protected GraphColorSchemes.ColorScheme ColorScheme {
        get { return GraphColorSchemes.get( SVClient.instance.GraphColorScheme ); }
    }
    
    /// <summary>
    /// The range ResetAll restores. OnAwake clears the has-flags after its own ResetAll, so the
    /// first AxisMin or AxisMax assignment after Awake becomes the reset target.
    /// </summary>
    protected Vector2 initialAxisMin;
    protected Vector2 initialAxisMax;
    
    protected bool hasInitialAxisMin = false;
    protected bool hasInitialAxisMax = false;
    
    /// <summary>
    /// The default range is 0..120 on x and 0..1 on y. With the default 30 interval,
    /// CalculateXAxisLabels makes labels at 0, 30, 60, 90, 120 and 120 again.
    /// </summary>
    private Vector2 axisMin = new Vector2(0,0);
    private Vector2 axisMax = new Vector2(120,1);
    
    /// <summary>
    /// When true, x labels are formatted by the time-label helper instead of the numeric format
    /// string.
    /// </summary>
    protected bool timeX = true;

    protected string labelText = "";
    bool showLabel = true;
    Rect labelRect = new Rect(0,0,0,0);
    protected GUIStyle labelStyle = new GUIStyle();

    protected bool showXGrid = true;
    protected bool showYGrid = true;
    protected bool showAxisLabelsX = true;
    protected bool showAxisLabelsY = true;
    /// <summary>
    /// Solid grid lines are a 178/255 grey at 204/255 alpha. The dashed sub-grid uses the same grey
    /// at half alpha.
    /// </summary>
    protected Color gridLineColor = new Color(178.0f/255,178.0f/255,178.0f/255,204.0f/255);
    protected Color gridDashedLineColor = new Color(178.0f/255,178.0f/255,178.0f/255,0.5f);
    protected GUIStyle xAxisLabelStyle = new GUIStyle();
    protected bool drawBorder = true;
    protected Vector2 gridLabelRatio = new Vector2(1,1);
    /// <summary>
    /// Distance in axis units between consecutive x labels. It also sets the dashed sub-grid step,
    /// which is one third of it.
    /// </summary>
    float xAxisLabelInterval = 30;
   
    /// <summary>
    /// The x component is the decimal count for numeric x labels. The y component is floored and
    /// used as the decimal count for y labels.
    /// </summary>
    protected Vector2 axisLabelPrecision = new Vector2(2,2);

    
    /// <summary>
    /// axisLabelsY is filled by the GraphSiteUtils passes. The stripes and dashed lines are the
    /// intermediary y grid, rebuilt on every x-label layout pass and measured downward from the top
    /// of the plot area.
    /// </summary>
    List<AxisLabel> axisLabelsY = new List<AxisLabel>();
    List<Rect> yAxisIntermediaryGridStripes = new List<Rect>();
    List<float> yAxisIntermediaryGridLines = new List<float>();
    
    List<AxisLabel> axisLabelsX = new List<AxisLabel>();
    
    /// <summary>
    /// opacity eases toward targetOpacity once per Update.
    /// </summary>
    protected float opacity = 1;
    protected float targetOpacity = 1;
    protected bool showBackground = true;

    /// <summary>
    /// Starts as All so the first GraphRect read or the first OnGUI runs a full layout.
    /// </summary>
    LayoutFlags layoutFlags = LayoutFlags.All;
    protected int guiDepth = 2;
    

    /// <summary>
    /// The largest label sizes, found while measuring. CalculateAndLayoutYAxisLabels turns them
    /// into margins around the plot area.
    /// </summary>
    protected Vector2 xAxisMaxLabelSize = new Vector2(0,0);
    protected Vector2 yAxisMaxLabelSize = new Vector2(0,0);
    
    protected bool showYAxisLabelsOnTheRight = true;
    protected float labelIndent = 3;
    
    protected Vector2 xAxisLabelPadding = new Vector2(3,3);
    protected Vector2 yAxisLabelPadding = new Vector2(3,3);

    /// <summary>
    /// When true, every x label rect is enlarged to the largest label size so all label backgrounds
    /// match.
    /// </summary>
    protected bool keepXAxisLabelsSameSize = true;
    protected bool keepYAxisLabelsSameSize = true;

    protected string xAxisUnits = "";
    protected string yAxisUnits = "";
    
    /// <summary>
    /// These flags decide whether the end x labels are shown. They also decide which margins
    /// CalculateAndLayoutYAxisLabels reserves and whether the first y label is shown.
    /// </summary>
    protected bool showLeftmostXAxisLabel = true;
   [SerializeField] protected bool showRightmostXAxisLabel = false; // usually only used for graphs which retain a fixed x range
    
    /// <summary>
    /// When a flag is true, the padding is a fraction instead of pixels, applied as size = text /
    /// (1 - 2 * padding). A padding of 0.1 turns 40 pixels of text into a 50-pixel label.
    /// </summary>
    protected bool xAxisLabelHPaddingIsPercent = false;
    protected bool xAxisLabelVPaddingIsPercent = false;
    protected bool yAxisLabelHPaddingIsPercent = false;
    protected bool yAxisLabelVPaddingIsPercent = false;
    
    /// <summary>
    /// While false, a label is never made narrower than its background texture.
    /// </summary>
    protected bool allowXAxisLabelBackgroundShrinking = false;
    protected bool allowYAxisLabelBackgroundShrinking = false;
    
    protected bool guiEnabled = true;
    protected bool visible = true;
    
    /// <summary>
    /// preserveXAxisRange makes the AxisMin and AxisMax setters keep the current x.
    /// preserveXAxisLabelInterval makes the XAxisLabelInterval setter drop the new value.
    /// </summary>
    protected bool preserveXAxisRange = false;
    protected bool preserveXAxisLabelInterval = false;
    
    /// <summary>
    /// Multiplied into the background and grid colours while guiEnabled is false. Its alpha of
    /// 153/255 fades them.
    /// </summary>
    protected Color disabledGUITintColor = new Color(1,1,1,153.0f/255);
    
    /// <summary>
    /// Set by LayoutXAxisLabels when two adjacent visible x labels intersect, or when the
    /// second-to-last label is hidden in favour of a visible last label.
    /// </summary>
    protected bool xAxisLabelsOverlap = false;
    
    
    /// <summary>
    /// Fraction of the frame height used as the button's layout box. For example, 0.08 of a
    /// 300-pixel frame gives a 24-pixel box.
    /// </summary>
    private float toggleAutorangeButtonPercentHeight = 0.08f;
    public Color DisabledGUITintColor {
        get { return disabledGUITintColor; }
        set { disabledGUITintColor = value; }
    }
    
    public bool Visible {
        get { return visible; }
        set { visible = value; }
    }
    
    public virtual bool GUIEnabled {
        get { return guiEnabled; }
        set { guiEnabled = value; }
    }
    
    /// <summary>
    /// Runs any pending layout first, so callers get a rectangle that matches the current settings.
    /// </summary>
    public Rect GraphRect {
        get {
            if ( layoutFlags != LayoutFlags.None ) {
                ProcessLayoutFlags();
            }
            return graphRect;
        }
    }
    
    public string XAxisUnits {
        get { return xAxisUnits; }
        set { xAxisUnits = value; }
    }
    public string YAxisUnits {
        get { return yAxisUnits; }
        set { yAxisUnits = value; }
    }
    public float LabelIndent {
        get { return labelIndent; }
        set { 
            // The indent becomes the title style's left and top padding, truncated to whole
            // pixels. LayoutLabel also adds it twice to each dimension of labelRect.
            labelIndent = value; 
            labelStyle.padding.left = (int)labelIndent;
            labelStyle.padding.top = (int)labelIndent;
            layoutFlags |= LayoutFlags.Label;
        }
    }
    
    public bool ShowBackground {
        get { return showBackground; }
        set { showBackground = value; }
    }
    
    public bool ShowYAxisLabelsOnTheRight {
        get { return showYAxisLabelsOnTheRight; }
        set { showYAxisLabelsOnTheRight = value; }
    }
    
    /// <summary>
    /// With preserveXAxisRange set, only the y part of the new value is applied. The first
    /// assignment since OnAwake is also recorded as the initial minimum used by ResetAll.
    /// </summary>
    public virtual Vector2 AxisMin {
        get { return axisMin; }
        set {
            Vector2 newMin = value;
            if ( preserveXAxisRange ) {
                newMin.x = axisMin.x;
            }
            axisMin = newMin;
            
            if ( !hasInitialAxisMin ) {
                initialAxisMin = axisMin;
                hasInitialAxisMin = true;
            }
            LayoutEntireGraph();
        }
    }
    
    /// <summary>
    /// Works like AxisMin for the maximum. The layout is only marked, not run.
    /// </summary>
    public virtual Vector2 AxisMax {
        get { return axisMax; }
        set {
            Vector2 newMax = value;
            if ( preserveXAxisRange ) {
                newMax.x = axisMax.x;
            }
            axisMax = newMax;
            
            if ( !hasInitialAxisMax ) {
                initialAxisMax = axisMax;
                hasInitialAxisMax = true;
            }
            LayoutEntireGraph();
        }
    }
    
    public bool TimeX {
        get { return timeX; }
        set { timeX = value; }
    }
    
    public bool ShowLabel {
        get { return showLabel; }
        set {
            showLabel = value;
            // Marks the title for remeasurement, so labelRect follows the new visibility at the
            // next pass.
            layoutFlags |= LayoutFlags.Label;
        }
    }
    
    public string LabelText {
        get { return labelText; }
        set {
            labelText = value;
            layoutFlags |= LayoutFlags.Label;
        }
    }
    
    public bool ShowXGrid {
        get { return showXGrid; }
        set { showXGrid = value; }
    }
    
    public bool ShowYGrid {
        get { return showYGrid; }
        set { showYGrid = value; }
    }
    
    public bool ShowAxisLabelsX {
        get { return showAxisLabelsX; }
        set { showAxisLabelsX = value; }
    }
    
    public bool ShowAxisLabelsY {
        get { return showAxisLabelsY; }
        set {
            // The y labels change the plot margins, so this setter relayouts only on an actual
            // change.
            if ( showAxisLabelsY != value ) {
                showAxisLabelsY = value;
                LayoutEntireGraph();
            }
        }
    }
    
    public Color GridLineColor {
        get { return gridLineColor; }
        set { gridLineColor = value; }
    }
    
    public Color GridDashedLineColor {
        get { return gridDashedLineColor; }
        set { gridDashedLineColor = value; }
    }

    public bool DrawBorder {
        get { return drawBorder; }
        set { drawBorder = value; }
    }
    
    public Vector2 GridLabelRatio {
        get { return gridLabelRatio; }
        set { gridLabelRatio = value; }
    }
    
    public virtual float XAxisLabelInterval {
        get { return xAxisLabelInterval; }
        set { 
            // The x-label flag is set even when the value is dropped, so a relayout still happens.
            if ( !preserveXAxisLabelInterval ) {
                xAxisLabelInterval = value; 
            }
            
            layoutFlags |= LayoutFlags.XAxisLabels;
        }
    }
    
    public virtual Vector2 AxisLabelPrecision {
        get { return axisLabelPrecision; }
        set { axisLabelPrecision = value; }
    }
    
    public float Opacity {
        get { return opacity; }
        set { opacity = value; }
    }
    
    public float TargetOpacity {
        get { return targetOpacity; }
        set { targetOpacity = value; }
    }
    
    public Texture OpacityCover {
        get { return opacityCover; }
        set { opacityCover = value; }
    }

    protected bool IsToggleAutoRangeButtonOn {
        get {
            // FromOffToOn counts as on, so the transitional state after a switch already reads as
            // on. The setter always writes a settled On or Off.
            return toggleAutorangeButton.ToggleState == ToggleButton.ToggleStateType.On || toggleAutorangeButton.ToggleState == ToggleButton.ToggleStateType.FromOffToOn;
        }
        set {
            toggleAutorangeButton.ToggleState = (value) ? ToggleButton.ToggleStateType.On : ToggleButton.ToggleStateType.Off;
        }
    }
    
    
   

    public Rect ToggleAutoRangeButtonFrame {
        get {
            Rect r = new Rect( 0, 0, 0, 0 );
            // Without the button this returns an empty rect at the origin and runs no layout. With
            // it, the position comes from Frame, the size from Bounds, and the result is converted
            // out of GUI space.
            if ( hasToggleAutoRangeButton ) {
                if ( layoutFlags != LayoutFlags.None ) {
                    ProcessLayoutFlags();
                }
                r = toggleAutorangeButton.Frame;
                Rect bounds = toggleAutorangeButton.Bounds;
                r.width = bounds.width;
                r.height = bounds.height;
                
               r = Calc.GUIToRect(r);
            }
            return r;
        }
    }
    
    public int GUIDepth {
        get { return guiDepth; }
        set { guiDepth = value; }
    }

    public Texture2D LabelBackground {
        get { return labelStyle.normal.background; }
        set { labelStyle.normal.background = value; }
    }
    
    public Color LabelColor {
        get { return labelStyle.normal.textColor; }
        set { labelStyle.normal.textColor = value; }
   }

    
    public Font LabelFont {
        get { return labelStyle.font; }
        set { 
            labelStyle.font = value; 
            layoutFlags |= LayoutFlags.Label;
        }
    }
    
    public Font AxisLabelFont {
        get { return xAxisLabelStyle.font; }
        // Both axes share one font, and likewise one text colour below, so each setter writes both
        // label styles.
        set { xAxisLabelStyle.font = value;
                yAxisLabelStyle.font = value;
        }
    }
    
    public Color AxisLabelTextColor {
        get { return xAxisLabelStyle.normal.textColor; }
        set { xAxisLabelStyle.normal.textColor = value;
            yAxisLabelStyle.normal.textColor = value; }
    }
   
    
    public Rect Frame {
        get { return frame; }
    }
    

    public Texture2D YAxisLabelsBackgroundTexture {
        get { return yAxisLabelStyle.normal.background; }
        set {
            yAxisLabelStyle.normal.background = value;
            // Marks every flag because the background texture's dimensions drive label sizes, and
            // so the plot margins.
            layoutFlags |= LayoutFlags.All;
        }
    }

    public virtual Vector2 FrameOrigin {
        get {
            return new Vector2( frame.x, frame.y ); 
        }
        // Moves the graph without a relayout. graphRect keeps its offset from frame, guiGraphRect
        // is re-derived, and the button shifts by the same delta. Its y uses the negated delta
        // because the button was placed in GUI coordinates. For example, moving from (0,0) to
        // (10,20) moves graphRect by +10,+20 and the button by +10,-20.
        set {
            graphRect.x = value.x + (graphRect.x - frame.x);
            graphRect.y = value.y + (graphRect.y - frame.y);
            guiGraphRect = Calc.RectToGUI(graphRect);
            if ( hasToggleAutoRangeButton ) {
                Vector2 pos = toggleAutorangeButton.Position;
                pos.x += value.x - frame.x;
                pos.y -= value.y - frame.y;
                toggleAutorangeButton.Position = pos;
            }
            frame.x = value.x;
            frame.y = value.y;
        }
    }
    
    /// <summary>
    /// Builds the shared grid material with the built-in coloured shader, alpha blending, no
    /// culling and no depth writes, hidden and not saved. Then it creates the toggle button,
    /// snapshots the default range as the initial range, and sets up the x label style before
    /// cloning it for y. All of this must happen before OnAwake, whose ResetAll and label setup use
    /// these objects.
    /// </summary>
    void Awake() {
        if ( gridMaterial == null ) {
            gridMaterial = new Material( Shader.Find( "Hidden/Internal-Colored" ) );
            gridMaterial.hideFlags = HideFlags.HideAndDontSave;
            gridMaterial.SetInt( "_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha );
            gridMaterial.SetInt( "_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha );
            gridMaterial.SetInt( "_Cull", (int)UnityEngine.Rendering.CullMode.Off );
            gridMaterial.SetInt( "_ZWrite", 0 );
            gridMaterial.hideFlags = HideFlags.HideAndDontSave;
            gridMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
        }
        toggleAutorangeButton = new ToggleButton( false );
        
        // Gives the ResetAll inside OnAwake the default range to restore.
        initialAxisMin = axisMin;
        initialAxisMax = axisMax;

        xAxisLabelStyle.normal.background = TeldeTix.Resources.Load<Texture2D>( "gui/mark" );
        xAxisLabelStyle.font = Calc.DefaultFontProvider.GetFont( 12 );
        xAxisLabelStyle.normal.textColor = Color.white;
        xAxisLabelStyle.alignment = TextAnchor.MiddleCenter;
        // Copied after the x style is configured, so both axes start with the same background,
        // font, colour and alignment.
        yAxisLabelStyle = new GUIStyle(xAxisLabelStyle);
            
        OnAwake();
    }
    

    /// <summary>
    /// Virtual setup hook called at the end of Awake. Overrides keep the reset, title-style and
    /// button configuration only if they call this base version.
    /// </summary>
    protected virtual void OnAwake() {
        ResetAll();
        
        // ResetAll just assigned AxisMin and AxisMax, which set these flags. Clearing them lets
        // the next real range assignment become the reset target.
        hasInitialAxisMin = false;
        hasInitialAxisMax = false;
        
       
        labelStyle.font = Calc.DefaultFontProvider.GetFont( 13 );
        labelStyle.normal.textColor = new Color(63.0f/255,63.0f/255,63.0f/255,255.0f/255);
        labelStyle.clipping = TextClipping.Clip;
        labelStyle.normal.background = TeldeTix.Resources.Load<Texture2D>( "gui/graph_label" );

        // This self-assignment runs the setter, which copies the indent into the freshly
        // configured style's padding and marks the title for layout.
        LabelIndent = labelIndent;

        

        toggleAutorangeButton.Title = "Autorange";
        toggleAutorangeButton.ButtonKind = ToggleButton.Kind.Bulb;
        toggleAutorangeButton.FontSize = 13;
        toggleAutorangeButton.ToggleChangesBackground = true;
    }
    
    void Update() {
        OnGraphUpdate();
    }
    
    /// <summary>
    /// Steps opacity toward targetOpacity through Calc.TargetOpacity once per frame, and skips the
    /// call once they are equal.
    /// </summary>
    protected virtual void OnGraphUpdate() {
        if ( opacity != targetOpacity ) {
            opacity = Calc.TargetOpacity( opacity, targetOpacity );
        }
    }
    
    void OnPostRender() {
        OnGraphPostRender();
    }
    
  
    
    protected virtual void OnGraphPostRender() {
    
        // GL.LoadPixelMatrix puts (0,0) at the bottom-left of the viewport, so graphRect.y +
        // graphRect.height is the top edge in this method.
        if (visible) {
            gridMaterial.SetPass (0);
            GL.PushMatrix();
            GL.LoadPixelMatrix();
            // The top two vertices take the top colour and the bottom two the bottom colour, which
            // gives a vertical gradient. The stripes are added as more quads in the same
            // Begin/End.
            if ( showBackground ) {		
                GL.Begin( GL.QUADS );
                GL.Color( guiEnabled ? ColorScheme.BackgroundTopColor : disabledGUITintColor * ColorScheme.BackgroundTopColor );
                GL.Vertex3( graphRect.x, graphRect.y + graphRect.height, 0 );
                GL.Vertex3( graphRect.x + graphRect.width, graphRect.y + graphRect.height, 0 );
                GL.Color( guiEnabled ? ColorScheme.BackgroundBottomColor : disabledGUITintColor * ColorScheme.BackgroundBottomColor );
                GL.Vertex3( graphRect.x + graphRect.width, graphRect.y, 0 );
                GL.Vertex3( graphRect.x, graphRect.y, 0 );
                if ( yAxisIntermediaryGridStripes.Count > 0 ) {
                    GL.Color( ColorScheme.IntermediaryGridStripesColor );
                    for ( int i = 0; i < yAxisIntermediaryGridStripes.Count; i++ ) {
                        Rect stripe = yAxisIntermediaryGridStripes[i];
                        // Stripe y is measured downward from the plot's top. For a plot at y 50
                        // with height 200, a stripe at y 20 with height 30 is drawn from 200 to
                        // 230.
                        stripe.y = graphRect.y + graphRect.height - (stripe.y + stripe.height);
                        GL.Vertex3( graphRect.x, stripe.y, 0 );
                        GL.Vertex3( graphRect.x + graphRect.width, stripe.y, 0 );
                        GL.Vertex3( graphRect.x + graphRect.width, stripe.y + stripe.height, 0 );
                        GL.Vertex3( graphRect.x, stripe.y + stripe.height, 0 );
                    }
                }
                GL.End ();
            }
            
            // Every line goes into this one GL.LINES batch. The dashed helpers are therefore
            // called with useOwnContext false, so they add vertex pairs here instead of opening
            // their own batch.
            GL.Begin (GL.LINES);
            GL.Color( guiEnabled ? gridLineColor : disabledGUITintColor * gridLineColor );
            Vector2 rightExtremum = new Vector2( graphRect.x + graphRect.width, graphRect.y + graphRect.height );
            if ( drawBorder ) {
                // GL.LINES has no strips, so each of the four border edges is its own vertex pair.
                GL.Vertex3( graphRect.x, graphRect.y, 0 );
                GL.Vertex3( graphRect.x + graphRect.width, graphRect.y, 0 );
                GL.Vertex3( graphRect.x + graphRect.width, graphRect.y, 0 );
                GL.Vertex3( graphRect.x + graphRect.width, graphRect.y + graphRect.height, 0 );
                GL.Vertex3( graphRect.x + graphRect.width, graphRect.y + graphRect.height, 0 );
                GL.Vertex3( graphRect.x, graphRect.y + graphRect.height, 0 );
                GL.Vertex3( graphRect.x, graphRect.y + graphRect.height, 0 );
                GL.Vertex3( graphRect.x, graphRect.y, 0 );
            }
            float upper = graphRect.y + graphRect.height;
            
            
            
            if(showXGrid) {
                for(int i = 0; i < axisLabelsX.Count; i++) {
                    AxisLabel label = axisLabelsX[i];
                    // Labels marked invalid get no grid line. Labels that are only hidden still
                    // get one.
                    if(!label.Valid) {
                        continue;
                    }

                    
                    GL.Vertex3( graphRect.x + label.GridLine, upper, 0);
                    GL.Vertex3( graphRect.x + label.GridLine, graphRect.y, 0);
                    
                    
                    
                    // Dashed lines start one step past the label's aligned line. LayoutXAxisLabel
                    // chose the count so they stay inside the plot width.
                    float dashedGridLine = graphRect.x + label.AlignedGridLine + label.DashedGridLineStep;
                    
                    for ( int j = 0; j < label.DashedGridLineCount; j++ ) {
                        DrawVerticalDashedLine( dashedGridLine, graphRect.y, rightExtremum.y, dashedGridLineSegmentSize, dashedGridLineSegmentSpacing, gridDashedLineColor, false );
                        dashedGridLine += label.DashedGridLineStep;
                    }
                }
            }
            
            if(showYGrid) {
                for ( int i = 0; i < yAxisIntermediaryGridLines.Count; i++ ) {
                    DrawHorizontalDashedLine( 
                        graphRect.y + graphRect.height - yAxisIntermediaryGridLines[i], 
                        graphRect.x, rightExtremum.x, 
                        dashedGridLineSegmentSize, dashedGridLineSegmentSpacing, gridDashedLineColor, false );
                }
                for ( int i = 0; i < axisLabelsY.Count; i++ ) {
                    // Y grid positions are measured from the top, so they are subtracted from the
                    // top edge.
                    float gridLine = (graphRect.y + graphRect.height) - axisLabelsY[i].GridLine;
                    GL.Vertex3( graphRect.x, gridLine, 0);
                    GL.Vertex3( rightExtremum.x, gridLine, 0);
                }
            }
             
             GL.End ();
             GL.PopMatrix();
        }
       
    }
    
    /// <summary>
    /// Any pending layout is processed before GUI drawing, so OnGUI always works from an up-to-date
    /// layout. Then GUI.depth is set from guiDepth.
    /// </summary>
    protected virtual void OnGraphGUI() {
        if ( layoutFlags != LayoutFlags.None ) {
            ProcessLayoutFlags();
        }
        GUI.depth = guiDepth;
    }
    void OnGUI() {
        OnGraphGUI();
    }
    
    

    
    
    
    /// <summary>
    /// Makes floor(range / interval) + 2 labels. For example, 0..100 with interval 30 gives
    /// floor(3.33) + 2 = 5 labels at 0, 30, 60, 90, 100. With 0..120 it gives 6 labels, and the
    /// last two both sit at 120. Only sizes are set here; positions come from LayoutXAxisLabel.
    /// </summary>
    void CalculateXAxisLabels() {
        float numf = (axisMax.x-axisMin.x) / xAxisLabelInterval;
        numAxisLabelsXInt =  Mathf.FloorToInt(numf) + 2;
        axisLabelsX.Clear();
        // Measures sample text with ascenders and descenders, so the label height floor is a full
        // text line whatever characters a label holds.
        float minLabelHeight = xAxisLabelStyle.CalcSize(new GUIContent("Aypqj")).y;
        xAxisMaxLabelSize.x = 0;
        xAxisMaxLabelSize.y = 0;
        
        Rect r = new Rect( 0, 0, 0, 0 );
        for ( int i = 0; i < numAxisLabelsXInt ; ++i ) {
            AxisLabel label = GetXAxisLabel( i );
            // Every label starts visible. LayoutXAxisLabels later hides the end labels and
            // colliding labels.
            label.Visible = true;
            Vector2 textSize = CalculateXAxisLabelSize( label.Text, minLabelHeight );
            r.width = textSize.x;
            r.height = textSize.y;
            if ( xAxisMaxLabelSize.y  < r.height ) {
                xAxisMaxLabelSize.y = r.height;
            }
            if ( xAxisMaxLabelSize.x < r.width ) {
                xAxisMaxLabelSize.x = r.width;
            }
            label.Rect = r;
            axisLabelsX.Add(label);
        }
    }
    
    /// <summary>
    /// Label count from the last CalculateXAxisLabels. GetXAxisLabelValue uses it to recognise the
    /// last index.
    /// </summary>
    protected int numAxisLabelsXInt;
    
    /// <summary>
    /// Virtual so a subclass can give custom text per index. By default it formats the label's
    /// value.
    /// </summary>
    protected virtual string GetXAxisLabelText( int labelIndex ) {
        return GetXAxisLabelText(GetXAxisLabelValue( labelIndex ) );
    }
    
    /// <summary>
    /// Index 0 gives axisMin.x, the last index gives axisMax.x, and the others give min + interval
    /// * index. For example, min 10, interval 30 and 5 labels give 10, 40, 70, 100 and then the
    /// max.
    /// </summary>
    float GetXAxisLabelValue( int labelIndex ) {
        float val = axisMin.x;
        
        if ( labelIndex == numAxisLabelsXInt - 1 ) {
            val = axisMax.x;
        }
        else if ( labelIndex > 0 ) {
            val = axisMin.x + xAxisLabelInterval * labelIndex;
        }
        
        return val;
    }

    AxisLabel GetXAxisLabel( int labelIndex ) {
       
        // Starts valid, with the aligned value equal to the value. The aligned value anchors the
        // dashed sub-grid in LayoutXAxisLabel.
        AxisLabel label = new AxisLabel();
        label.Valid = true;
        float labelValue = GetXAxisLabelValue( labelIndex );
        label.Value = labelValue;
        label.AlignedValue = labelValue;
        label.Text = GetXAxisLabelText( labelIndex );
        return label;
    } 
    
    
    
    /// <summary>
    /// Centres the label horizontally on its tick and vertically on the bottom edge of the plot in
    /// GUI space. For example, with width 600, range 0..120 and value 30, the ratio is 0.25 and the
    /// grid line is at 150. A 40-wide label then gets origin x 130. Size is applied before the
    /// origin, so centring uses the shared width.
    /// </summary>
    protected void LayoutXAxisLabel(int index) {
        AxisLabel label = axisLabelsX[index];
        Vector2 o = label.Origin;
        Vector2 s = label.Size;

        float ratio = ( label.Value - axisMin.x ) / ( axisMax.x - axisMin.x );
        
        if(keepXAxisLabelsSameSize) {
            s.y = xAxisMaxLabelSize.y;
            s.x = xAxisMaxLabelSize.x;
            label.Size = s;
        }
        o.x = ( ( ratio * guiGraphRect.width ) - ( label.Rect.width / 2 ) );
        o.y = guiGraphRect.height - ( label.Rect.height / 2 );
        label.Origin = o;
        label.GridLine = ratio * graphRect.width;

        // The sub-grid step is one third of the interval, converted to pixels. An interval of 30
        // gives 10 units, and 10 / 120 * 600 = 50 pixels.
        float segment = xAxisLabelInterval / 3;

        segment = segment / ( axisMax.x - axisMin.x );

        segment = segment * graphRect.width;

        int numSegments = 0;

        // Counts how many of the next two sub-grid lines fall strictly inside the plot. A label at
        // 150 has lines at 200 and 250, so the count is 2. A label at 600 has its first at 650,
        // outside, so the count is 0.
        float seg = (label.AlignedValue-axisMin.x) / ( axisMax.x - axisMin.x ) * graphRect.width;
        label.AlignedGridLine = seg;
        seg += segment;
        if(seg > 0 && seg < graphRect.width) {
            numSegments++;
        }

        seg += segment;
        if(seg > 0 && seg < graphRect.width) {
            numSegments++;
        }

        label.DashedGridLineStep = segment; 
        label.DashedGridLineCount = numSegments;

        
        // AxisLabel is a struct, so the edited copy must be written back into the list or the
        // changes are lost.
        axisLabelsX[index] = label;
    }

    public bool XAxisIsTime { get { return false; } }
    
    /// <summary>
    /// Uses axisLabelsY and guiGraphRect, which CalculateAndLayoutYAxisLabels sets, so it must run
    /// after that method.
    /// </summary>
    void LayoutXAxisLabels() {
        xAxisLabelsOverlap = false;
        if(axisLabelsX.Count < 1) {
            return;
        }
        
        // The default label is invisible, so the y-label collision test is skipped when there are
        // no y labels.
        AxisLabel yLabel = new AxisLabel();
        yLabel.Visible = false;
        if(axisLabelsY.Count > 0) {
            yLabel = axisLabelsY[0];
        }
        
        AxisLabel firstLabel = axisLabelsX[0];
        // The end labels follow only the leftmost and rightmost flags, on top of the general
        // x-label switch.
        firstLabel.Visible = showAxisLabelsX && showLeftmostXAxisLabel;
        axisLabelsX[0] = firstLabel; 
        
        AxisLabel lastLabel = axisLabelsX[axisLabelsX.Count-1];
        lastLabel.Visible = showAxisLabelsX && showRightmostXAxisLabel;
        axisLabelsX[axisLabelsX.Count-1] = lastLabel; 
        
        
        for(int i = 0; i < axisLabelsX.Count; i++) {
            LayoutXAxisLabel(i);
            AxisLabel label = axisLabelsX[i];
            // An x label that strictly intersects the first y label is hidden.
            if(label.Visible && yLabel.Visible) {
                if ( Calc.RectsIntersectStrict( label.Rect, yLabel.Rect ) ) {
                    label.Visible = false;
                }
            }
            // Only records that neighbouring visible labels overlap, and only the first time. No
            // label is hidden here.
            if ( i > 0 && !xAxisLabelsOverlap && label.Visible ) {
                AxisLabel prevLabel = axisLabelsX[i-1];
                if ( prevLabel.Visible ) {
                    xAxisLabelsOverlap = Calc.RectsIntersectStrict( label.Rect, prevLabel.Rect );
                }
            }
            
            axisLabelsX[i] = label;
        }
        
        
        //check to see if the last label and second-to-last labels collide, and if so, hide the second-to-last label
        if(axisLabelsX.Count > 2) {
            // This catches the duplicate end value from CalculateXAxisLabels, as in 0..120, which
            // produces 120 twice. The last label's rect is tested even when that label itself is
            // hidden.
            AxisLabel previousLast = axisLabelsX[axisLabelsX.Count-2];
            if ( previousLast.Visible ) {
                AxisLabel last = axisLabelsX[axisLabelsX.Count-1];
                previousLast.Visible = !Calc.RectsIntersectStrict( previousLast.Rect, last.Rect );
                if ( !xAxisLabelsOverlap ) {
                    xAxisLabelsOverlap = !previousLast.Visible && last.Visible;
                }
                axisLabelsX[axisLabelsX.Count-2] = previousLast;
            }
        }
    }
    

    /// <summary>
    /// Draws dashes from the low end to the high end and swaps the ends if they are reversed. For a
    /// length of 100, floor(100 / 8) = 12 full dashes reach 96, and the 4-pixel leftover becomes a
    /// final short dash. A leftover under 1 pixel is dropped.
    /// </summary>
    protected static void DrawVerticalDashedLine(float x, float yLower, float yUpper, float segmentSize, float segmentSpacing, Color lineColor, bool useOwnContext) {
        if ( yUpper < yLower ) {
            float tmp = yLower;
            yLower = yUpper;
            yUpper = tmp;
        }
        // With useOwnContext false, the caller must already be inside a GL.LINES Begin, because
        // only vertex pairs are emitted.
        if ( useOwnContext ) {
            GL.Begin( GL.LINES );
        }
        GL.Color( lineColor );
        int segments = Mathf.FloorToInt( ( yUpper - yLower ) / ( segmentSize + segmentSpacing ) );
        for ( ; segments > 0; --segments ) {
            GL.Vertex3( x, yLower, 0 );
            yLower += segmentSize;
            GL.Vertex3( x, yLower, 0 );
            yLower += segmentSpacing;
        }
        if ( yUpper - yLower >= 1 ) {
            GL.Vertex3( x, yLower, 0 );
            yLower += yUpper - yLower;
            GL.Vertex3( x, yLower, 0 );
        }
        
        if ( useOwnContext ) {
            GL.End();
        }
    }
    
    /// <summary>
    /// The horizontal counterpart of DrawVerticalDashedLine, drawing dashes from left to right with
    /// the same 8-pixel period and leftover rule.
    /// </summary>
    protected static void DrawHorizontalDashedLine(float y, float xLeft, float xRight, float segmentSize, float segmentSpacing, Color lineColor, bool useOwnContext) {
        if ( xRight < xLeft ) {
            float tmp = xLeft;
            xLeft = xRight;
            xRight = tmp;
        }
        if ( useOwnContext ) {
            GL.Begin( GL.LINES );
        }
        GL.Color( lineColor );
        int segments = Mathf.FloorToInt( (xRight - xLeft) / (segmentSize + segmentSpacing) );
        for ( ; segments > 0; --segments ) {
            GL.Vertex3( xLeft, y, 0 );
            xLeft += segmentSize;
            GL.Vertex3( xLeft, y, 0 );
            xLeft += segmentSpacing;
        }
        if ( xRight - xLeft >= 1 ) {
            GL.Vertex3( xLeft, y, 0 );
            xLeft += xRight - xLeft;
            GL.Vertex3( xLeft, y, 0 );
        }
        
        
        if ( useOwnContext ) {
            GL.End();
        }
    }
    

    /// <summary>
    /// Runs a full x-axis pass right away. It then restores the flags saved on entry, so anything
    /// pending before the call stays set and runs again at the next lazy pass.
    /// </summary>
    protected void LayoutEntireGraphImmediately() {
        LayoutFlags tmpFlags = layoutFlags;
        LayoutEntireGraph();
        ProcessLayoutFlags();
        layoutFlags = tmpFlags;
    }
    
    /// <summary>
    /// Both methods only mark the x-label pass. That pass also recomputes the y labels and the plot
    /// rectangle, but not the title label.
    /// </summary>
    protected void LayoutEntireGraph() {
        layoutFlags |= LayoutFlags.XAxisLabels;
    }
    protected void LayoutGraphAlongXAxis() {
        layoutFlags |= LayoutFlags.XAxisLabels;
    }
    /// <summary>
    /// Stores the new frame and marks everything. No work happens until the next lazy pass.
    /// </summary>
    public virtual void Layout( Rect rect ) {
        frame = rect;
        layoutFlags = LayoutFlags.All;
    }
    /// <summary>
    /// Only sets labelRect's size. Its x and y stay 0, so OnPostGUI draws the title at the top-left
    /// of the plot group.
    /// </summary>
    protected void LayoutLabel() {
       
        Vector2 labelSize = labelStyle.CalcSize( new GUIContent( labelText ) );
        labelRect.width = labelSize.x + labelIndent * 2;
        labelRect.height = labelSize.y + labelIndent * 2;
    }

    protected Rect LabelRect {
        get { return labelRect; }
    }


    /// <summary>
    /// Keeps the background texture's aspect ratio, so the x style must have a background. For
    /// example, with a 64x32 background, text 40 wide and 3-pixel padding, the width is 46, raised
    /// to 64, and the height is 32. A 15-pixel text line plus padding needs 21, so 32 stands. If
    /// the height falls short, it is raised and the width follows the ratio.
    /// </summary>
    protected Vector2 CalculateXAxisLabelSize(string labelText, float minLabelHeight = 0) {
        Vector2 backgroundSize = new Vector2( xAxisLabelStyle.normal.background.width, xAxisLabelStyle.normal.background.height );
        float backgroundRatio = backgroundSize.x / backgroundSize.y;
        Vector2 labelSize = Vector2.zero;
        float textWidth = xAxisLabelStyle.CalcSize( new GUIContent( labelText ) ).x;
        
        if ( xAxisLabelHPaddingIsPercent ) {
            labelSize.x = textWidth / (1 - (2 * xAxisLabelPadding.x));
        }
        else {
            labelSize.x = textWidth + (2 * xAxisLabelPadding.x);
        }
        if ( !allowXAxisLabelBackgroundShrinking && labelSize.x < backgroundSize.x ) {
            labelSize.x = backgroundSize.x;
        }
        labelSize.y = labelSize.x / backgroundRatio;
        
        float minH = minLabelHeight + (2 * xAxisLabelPadding.y);
        
        if ( xAxisLabelVPaddingIsPercent ) {
            minH = minLabelHeight / (1 - (2 * xAxisLabelPadding.y));
        }
        
        if ( labelSize.y < minH ) {
            labelSize.y = minH;
            labelSize.x = labelSize.y * backgroundRatio;
        }
        return labelSize;
        
    }
    
    protected string GetXAxisLabelText( float val ) {
        // Time labels get the value truncated to an int.
        if ( timeX ) {
            return Calc.GetTimeLabel( (int)val );
        }
        // The precision specifier goes into a "{0...}" composite format. Units are appended
        // directly with no space, unlike y labels.
        string formatStr = Calc.GetPrecisionString( (int)axisLabelPrecision.x );
        formatStr = "{0" + formatStr + "}";
        if(xAxisUnits != string.Empty) {
            formatStr = formatStr + xAxisUnits;
        }

        return string.Format(formatStr, val);
    }
    
    /// <summary>
    /// Draws the axis labels, opacity cover, title and button in GUI space. While guiEnabled is
    /// false it turns GUI.enabled off, and restores it only if it was on at entry. Label rects are
    /// relative to the plot, so they are offset by guiGraphRect's origin.
    /// </summary>
    protected virtual void OnPostGUI() {
        if ( visible == true ) {
            
            bool enabled = GUI.enabled;
            if ( enabled && !guiEnabled ) {
                GUI.enabled = false;
            }
            
            Rect r;
            if(showAxisLabelsX) {
                for(int i = 0; i < axisLabelsX.Count; i++) {
                    AxisLabel label = axisLabelsX[i];
                    if ( !label.Visible ) {
                        continue;
                    }
                    r = label.Rect;
                    r.x += guiGraphRect.x;
                    r.y += guiGraphRect.y;
                    GUI.Label(r, label.Text, xAxisLabelStyle.Internal);
                }
            }
            
            if ( showAxisLabelsY ) {
                for ( int i = 0; i < axisLabelsY.Count; ++i ) {
                    AxisLabel label = axisLabelsY[i];
                    if ( label.Visible ) {
                        r = label.Rect;
                        r.x += guiGraphRect.x;
                        r.y += guiGraphRect.y;
                        GUI.Label( r, label.Text, yAxisLabelStyle.Internal );
                    }
                }
            }
            
            if ( 1 != opacity ) {
                // The cover's alpha is the complement of opacity. For example, an opacity of 0.25
                // draws the cover at 0.75.
                GUI.color = new Color( 1, 1, 1, 1 - opacity );
                GUI.DrawTexture( guiGraphRect, opacityCover );
            }
            
            if(showLabel) {
                // The group makes labelRect relative to the plot's top-left corner.
                GUI.BeginGroup( Calc.RectToGUI(graphRect) );
                GUI.Label(labelRect, labelText, labelStyle.Internal);
                GUI.EndGroup();    
            }

            if ( hasToggleAutoRangeButton ) {
                // The button draws and updates its state here. Either transition state then fires
                // the autorange hook.
                toggleAutorangeButton.OnGUI();
                ToggleButton.ToggleStateType state = toggleAutorangeButton.ToggleState;
                if ( state == ToggleButton.ToggleStateType.FromOnToOff || state == ToggleButton.ToggleStateType.FromOffToOn ) {
                    OnToggleAutoRangeButtonPressed();
                }
            }

            if ( enabled && !guiEnabled ) {
                GUI.enabled = true;
            }
        }
    }
    
    /// <summary>
    /// The order matters: x labels are measured first, then the y labels and plot rectangle use
    /// those sizes, and then the x labels are positioned and collided against the final rectangle
    /// and the first y label.
    /// </summary>
    void ProcessLayoutFlags() { 
        if ( IsLayoutFlagSet( LayoutFlags.XAxisLabels ) ) {
            CalculateXAxisLabels();
            CalculateAndLayoutYAxisLabels();
            LayoutXAxisLabels();
            ClearLayoutFlag(LayoutFlags.XAxisLabels);
        }
        if ( IsLayoutFlagSet( LayoutFlags.Label ) ) {
            LayoutLabel();
            ClearLayoutFlag(LayoutFlags.Label);
        }
    }
    
    /// <summary>
    /// True only if every bit of flag is set, so asking for All needs both bits.
    /// </summary>
    bool IsLayoutFlagSet( LayoutFlags flag ) {
        return ( ( layoutFlags & flag ) == flag );
    }
    void ClearLayoutFlag( LayoutFlags flag ) {
        layoutFlags &= ~flag;
    }
    
    
    protected virtual void OnGraphDisable() {
       
    }
    protected virtual void OnGraphEnable() {
       
    }

    void OnEnable() {
        OnGraphEnable();
    }

    void OnDisable() {
        OnGraphDisable();
    }
    
    public float ToggleAutorangeButtonPercentHeight {
        get { return toggleAutorangeButtonPercentHeight; }
        set { 
            // Clamped to 0..1. It relayouts only while the button is shown, since only then does
            // it affect the layout.
            toggleAutorangeButtonPercentHeight = Mathf.Clamp01( value );
            if ( hasToggleAutoRangeButton ) {
                Layout( frame );
            }
        }
    }
    
    /// <summary>
    /// Powers of ten from 10^0 to 10^7.
    /// </summary>
    static readonly int[] powOf10Table = new[] { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000 };
    
    /// <summary>
    /// Negative input returns 0, 0 through 7 read the table, and larger inputs multiply past the
    /// last entry. For example, 9 gives 10000000 * 10 * 10.
    /// </summary>
    protected static int GetPowerOfTen( int value ) {
        if ( value < 0 ) {
            return 0;
        }
        if ( value < powOf10Table.Length ) {
            return powOf10Table[value];
        }
        int ret = powOf10Table[powOf10Table.Length - 1];
        for ( int i = powOf10Table.Length; i <= value; ++i ) {
            ret *= 10;
        }
        return ret;
    }
    
    /// <summary>
    /// Always writes exactly the configured number of decimals, plus optional units. For example,
    /// with 2 decimals, 3.5 becomes "3.50" and 2.999 rounds up to "3.00".
    /// </summary>
    protected string FormatYAxisLabel( float value ) {
        int whole, frac;
        int decimalDigits = Mathf.FloorToInt( axisLabelPrecision.y );
        int mul = GetPowerOfTen( decimalDigits );
        // For negatives, the whole part is taken toward zero and the fraction rounded. A fraction
        // that rounds up to mul carries into the whole part, so -2.999 becomes whole -3 and frac
        // 0, printed "-3.00".
        if ( value < 0 ) {
            whole = Mathf.CeilToInt( value );
            frac = Mathf.RoundToInt( (whole - value) * mul );
            if ( frac >= mul ) {
                frac = 0;
                whole--;
            }
        }
        else {
            whole = Mathf.FloorToInt( value );
            frac = Mathf.RoundToInt( (value - whole) * mul );
            if ( frac >= mul ) {
                frac = 0;
                whole++;
            }
        }
        StringBuilder sb = new StringBuilder();
        // An int 0 prints no sign, so the minus is added by hand. -0.25 becomes "-0.25", while
        // -0.001 with 2 decimals rounds to frac 0 and prints "0.00".
        if ( value < 0 && whole == 0 && frac != 0 ) {
            sb.Append( '-' );
        }
        sb.Append( whole );
        if ( frac != 0 ) {
            sb.Append( '.' );
            string fracStr = frac.ToString();
            // Restores the leading zeros the int loses. 0.05 gives frac 5, printed "05".
            if ( fracStr.Length < decimalDigits ) {
                sb.Append( '0', decimalDigits - fracStr.Length );
            }
            sb.Append( fracStr );
        }
        else if ( decimalDigits > 0 ) {
            sb.Append( '.' );
            sb.Append( '0', decimalDigits );
        }
        
        // Y units follow a space, unlike x units.
        if ( !string.IsNullOrEmpty( yAxisUnits ) ) {
            sb.Append( ' ' );
            sb.Append( yAxisUnits );
        }
        
        return sb.ToString();
    }
    
    protected virtual void OnToggleAutoRangeButtonPressed() {}
    protected virtual bool CanShowYAxisLabel( float labelValue ) { return true; }
    
    /// <summary>
    /// Bundles the y-axis settings for the GraphSiteUtils passes. FirstLabelVisible is true only
    /// when y labels are shown and the x end label on the same side as the y labels is hidden.
    /// </summary>
    GraphSiteUtils.AxisParameters YAxisParameters {
        get {
            GraphSiteUtils.AxisParameters ret = new GraphSiteUtils.AxisParameters {
                AxisMin = axisMin.y,
                AxisMax = axisMax.y,
                AxisPlacement = showYAxisLabelsOnTheRight ? GraphSiteUtils.AxisPlacement.VerticalRight : GraphSiteUtils.AxisPlacement.VerticalLeft,
                NumIntermediaryGridLines = 1,
                FormatLabel = FormatYAxisLabel,
                CanShowLabelAt = CanShowYAxisLabel,
                LabelStyle = yAxisLabelStyle,
                LabelPaddingX = yAxisLabelPadding.x,
                LabelPaddingXIsPercent = yAxisLabelHPaddingIsPercent,
                LabelPaddingY = yAxisLabelPadding.y,
                LabelPaddingYIsPercent = yAxisLabelVPaddingIsPercent,
                LabelBackgroundShrinkingAllowed = allowYAxisLabelBackgroundShrinking,
                LabelPrecision = Mathf.FloorToInt( axisLabelPrecision.y ),
                IntermediaryLabelsVisible = showAxisLabelsY,
                FirstLabelVisible = showAxisLabelsY && ( ( showYAxisLabelsOnTheRight && !showRightmostXAxisLabel ) ||
                                   ( !showYAxisLabelsOnTheRight && !showLeftmostXAxisLabel ) ),
                LastLabelVisible = showAxisLabelsY,
            };
            return ret;
        }
    }
    
    protected float yAxisIntermediaryLabelIncrement = 0;
    /// <summary>
    /// Runs in two GraphSiteUtils passes. The first measures the y labels inside the GUI frame.
    /// From those sizes, the x label sizes and the button, it shrinks the frame to the plot
    /// rectangle. The second pass lays out the labels, stripes and dashed lines inside that
    /// rectangle.
    /// </summary>
    void CalculateAndLayoutYAxisLabels() {
        Rect labelBounds = Calc.RectToGUI( frame );
        GraphSiteUtils.AxisParameters parms = YAxisParameters;
        parms.GraphBounds = labelBounds;
        GraphSiteUtils.PreCalculateAxisLabels( ref parms, axisLabelsY );
        yAxisMaxLabelSize = parms.FixedLabelPixelSize;
        Vector2 toggleButtonSize = Vector2.zero; // size of autorange button
        Vector2 toggleButtonPosition = Vector2.zero;
        float borderBuffer = 0; // space between graph and autorange button
        if ( hasToggleAutoRangeButton ) {
            Rect buttonLayout = new Rect( 0, 0, frame.width, toggleAutorangeButtonPercentHeight * frame.height );
            toggleAutorangeButton.Frame = buttonLayout;
            buttonLayout = toggleAutorangeButton.Bounds;
            toggleButtonSize.y = buttonLayout.height;
            toggleButtonSize.x = buttonLayout.width;
            borderBuffer = 5;
        }
        // The default button x is the right edge of the frame. It is replaced below when y labels
        // are shown.
        toggleButtonPosition.x = labelBounds.x + labelBounds.width - toggleButtonSize.x;
        // For example, take a GUI frame of (0,0,400,300), y labels on the right, only the leftmost
        // x label, y max (60,20), x max (50,24) and no button. y moves by 10 and height becomes
        // 290. Then 12 comes off the height, giving 278. x moves by 25, width becomes 375, and
        // then 30 comes off it, giving 345.
        if ( showAxisLabelsX || showAxisLabelsY ) {
            if ( showAxisLabelsY ) { // push bottom of the graph up by height of the label or height of the button + buffer, whichever is higher
                labelBounds.y += Mathf.Max( yAxisMaxLabelSize.y/2, toggleButtonSize.y + borderBuffer );
                labelBounds.height -= Mathf.Max( yAxisMaxLabelSize.y/2, toggleButtonSize.y + borderBuffer );
            }
            else { // y axis labels disabled but toggle button is showing, so push the bottom of the graph up to account for toggle button
                labelBounds.y += toggleButtonSize.y + borderBuffer;
                labelBounds.height -= toggleButtonSize.y + borderBuffer;
            }

            if ( showAxisLabelsX && showAxisLabelsY ) { // push the height of the graph up so the top half of the maximum label height fits in the frame
                labelBounds.height -= Mathf.Max( yAxisMaxLabelSize.y, xAxisMaxLabelSize.y ) / 2;
            }
            else if ( showAxisLabelsX ) { // push the height of the graph up so the top half of the x axis label height fits in the frame
                labelBounds.height -= xAxisMaxLabelSize.y / 2;
            }
            else if ( showAxisLabelsY ) { // push the height of the graph up so the top half of the y axis label height fits in the frame
                labelBounds.height -= yAxisMaxLabelSize.y / 2;
            }

            if ( showAxisLabelsY && !showYAxisLabelsOnTheRight && showAxisLabelsX && showLeftmostXAxisLabel ) {
                // push the left edge of the graph right so the left half of the widest label fits in the frame, where the widest label is either the maximum x axis label width or maximum y axis label width, whichever is greater
                labelBounds.x += Mathf.Max( yAxisMaxLabelSize.x, xAxisMaxLabelSize.x ) / 2;
                labelBounds.width -= Mathf.Max( yAxisMaxLabelSize.x, xAxisMaxLabelSize.x ) / 2;
            }
            else if ( showAxisLabelsX && showLeftmostXAxisLabel ) {
                // push the left edge of the graph right so the left half of the x axis label width fits in the frame
                labelBounds.x += xAxisMaxLabelSize.x / 2;
                labelBounds.width -= xAxisMaxLabelSize.x / 2;
            }
            else if ( showAxisLabelsY && !showYAxisLabelsOnTheRight ) {
                // push the left edge of the graph right so the left half of the y axis label width fits in the frame
                labelBounds.x += yAxisMaxLabelSize.x / 2;
                labelBounds.width -= yAxisMaxLabelSize.x / 2;
            } 
            
            if ( showAxisLabelsY && showYAxisLabelsOnTheRight && showAxisLabelsX && showRightmostXAxisLabel ) {
                // push the right edge of the graph left so the right half of the widest label fits in the frame, where the widest label is either the maximum x axis label width or maximum y axis label width, whichever is greater
                labelBounds.width -= Mathf.Max( yAxisMaxLabelSize.x, xAxisMaxLabelSize.x )/2;
            }
            else if ( showAxisLabelsX && showRightmostXAxisLabel ) {
                // push the right edge of the graph left so the right half of the x axis label width fits in the frame
                labelBounds.width -= xAxisMaxLabelSize.x/2;
            }
            else if ( showAxisLabelsY && showYAxisLabelsOnTheRight ) {
                // push the right edge of the graph left so the right half of the y axis label width fits in the frame
                labelBounds.width -= yAxisMaxLabelSize.x/2;
            }
            
            
            
            if ( showAxisLabelsY ) {
                toggleButtonPosition.x = labelBounds.x + labelBounds.width - yAxisMaxLabelSize.x/2 - (toggleButtonSize.x + borderBuffer);
            }
        }
        else {
            labelBounds.y += toggleButtonSize.y + borderBuffer;
            labelBounds.height -= toggleButtonSize.y + borderBuffer;
        }
        // Places the button just before the plot's y edge, by its height plus the buffer.
        toggleButtonPosition.y = labelBounds.y - (toggleButtonSize.y + borderBuffer);
        // The plot rectangle is final here, before the second pass lays out inside it.
        guiGraphRect = labelBounds;
        graphRect = Calc.GUIToRect( guiGraphRect );
        // this must be called after the size of the various components of the labels are known
        labelBounds.x = 0;
        labelBounds.y = labelBounds.height;
        labelBounds.height = -labelBounds.height;
        parms.GraphBounds = labelBounds;
        GraphSiteUtils.CalculateAndLayoutAxisLabels( ref parms, axisLabelsY );
        GraphSiteUtils.CalculateAndlayoutIntermediaryGridStripes( parms,axisLabelsY,  yAxisIntermediaryGridStripes );
        GraphSiteUtils.CalculateAndlayoutIntermediaryGridLines( parms, axisLabelsY, yAxisIntermediaryGridLines );
        if ( hasToggleAutoRangeButton ) {
            toggleAutorangeButton.Position = toggleButtonPosition;
        }
    }
    
    /// <summary>
    /// Measures a y label with the current axis parameters, for subclasses that need the size.
    /// </summary>
    protected void CalculateYAxisLabelSize( string labelText, ref Rect labelRect ) {
        GraphSiteUtils.CalculateAxisLabelSize( YAxisParameters, labelText, ref labelRect );
    }

    public GameObject GameObject { get { return gameObject; } }
    
    public void ReserveSpaceForLabel( Vector2 size ) {
    }

    /// <summary>
    /// Reports the autorange button's frame, so it is empty while the button is off.
    /// </summary>
    public Rect ControlPanelRect {
        get { return ToggleAutoRangeButtonFrame; }
    }


    /// <summary>
    /// Returns true only when it changes state, which requires recording and not already paused.
    /// </summary>
    public virtual bool Pause() {
        bool ret = false;
        if(!paused && recording) {
            paused = true;
            ret = true;
        }
        return ret;
    }

    public virtual bool CanRun {
        get {
            return true;
        }
    }
   

    /// <summary>
    /// Returns true only when a recording graph leaves the paused state.
    /// </summary>
    public virtual bool Resume() {
        bool ret = false;
        if(paused && recording) {
            paused = false;
            ret = true;
        }
        return ret;
    }
    
    /// <summary>
    /// Returns true on the first call after a stop. Repeated calls while recording return false,
    /// and paused is not cleared.
    /// </summary>
    public virtual bool Run(float xAxisOffset = 0) {
        bool ret = false;
        if(!recording) {
            
            recording = true;
            ret = true;
        }
        return ret;
    }
    
    public bool IsRunning {
        get { return recording; }
        private set {}
    }
    public virtual bool IsPaused {
        get { return paused; }
        private set {}
    }

    /// <summary>
    /// Stopping is a full reset of the range and the run flags.
    /// </summary>
    public virtual void Stop() {
        ResetAll();
    }

    //Additional methods provided by GraphBase:

    public virtual void ResetAll() {
        // Goes through the setters, so preserveXAxisRange still keeps the current x range during a
        // reset.
        AxisMin = initialAxisMin;
        AxisMax = initialAxisMax;
        LayoutEntireGraph();
        paused = false;
        recording = false;
    }
    
    
    
    /// <summary>
    /// A value type, so edits to a list element must use copy, modify, store. new AxisLabel() is
    /// all zeros, which means invisible and invalid until the caller sets Visible and Valid.
    /// </summary>
    struct AxisLabel : GraphSiteUtils.IAxisLabel {
        string text;
        Rect rect;
        float value;
        float gridLine;
        bool visible;
        float dashedGridLineStep;
        float alignedValue;
        bool valid;
        int dashedGridLineCount;
        float alignedGridLine;


        public AxisLabel( string labelText ) {
            text = labelText;
            rect = new Rect( 0, 0, 0, 0 );
            value = 0;
            gridLine = 0;
            visible = true;
            alignedValue = 0;
            dashedGridLineStep = 0;
            valid = false;
            dashedGridLineCount = 0;
            alignedGridLine = 0;
        }
        public AxisLabel( string labelText, Rect labelRect ) {
            text = labelText;
            rect = labelRect;
            value = 0;
            gridLine = 0;
            visible = true;
            alignedValue = 0;
            dashedGridLineStep = 0;
            valid = false;
            dashedGridLineCount = 0;
            alignedGridLine = 0;
        }
        
        public bool Visible {
            get {
                return visible;
            }
            set {
                visible = value;
            }
        }
        
        public float AlignedGridLine {
            get { return alignedGridLine; }
            set { alignedGridLine = value; }
        }
        
        public int DashedGridLineCount {
            get { return dashedGridLineCount; }
            set { dashedGridLineCount = value; }
        }
        
        public bool Valid {
            get { return valid; }
            // Clearing Valid also hides the label. Setting Valid true does not make it visible
            // again.
            set { 
                valid = value; 
                if ( !valid ) {
                    visible = false;
                }
            }
        }
        public string Text {
            get {
                return text;
            }
            set {
                text = value;
            }
        }
        public float Value {
            get {
                return value;
            }
            set {
                this.value = value;
            }
        }
        public float AlignedValue {
            get {
                return alignedValue;
            }
            set {
                alignedValue = value;
            }
        }
        public float GridLine {
            get {
                return gridLine;
            }
            set {
                gridLine = value;
            }
        }
        public float DashedGridLineStep {
            get {
                return dashedGridLineStep;
            }
            set {
                dashedGridLineStep = value;
            }
        }
        public Rect Rect {
            get {
                return rect;
            }
            set {
                rect = value;
            }
        }
        /// <summary>
        /// Origin and Location both read and write the rect's top-left corner, leaving its size
        /// unchanged.
        /// </summary>
        public Vector2 Origin {
            get {
                return new Vector2( rect.x, rect.y );
            }
            set {
                rect.x = value.x;
                rect.y = value.y;
            }
        }
        public Vector2 Size {
            get {
                return new Vector2( rect.width, rect.height );
            }
            set {
                rect.width = value.x;
                rect.height = value.y;
            }
        }
        /// <summary>
        /// Center moves the rect so its middle lands on the value, keeping its size. For example, a
        /// 40x20 rect centred at (100,50) gets origin (80,40).
        /// </summary>
        public Vector2 Center {
            get {
                return new Vector2( rect.x + (rect.width/2), rect.y + (rect.height/2) );
            }
            set {
                rect.x = value.x - (rect.width/2);
                rect.y = value.y - (rect.height/2);
            }
        }
        public Vector2 Location {
            get {
                return new Vector2( rect.x, rect.y );
            }
            set {
                rect.x = value.x;
                rect.y = value.y;
            }
        }
        
        
    }
    
    /// <summary>
    /// Bit flags, where All combines both bits. ProcessLayoutFlags clears each bit after handling
    /// it.
    /// </summary>
    [System.Flags]
    enum LayoutFlags {
        None = 0,
        XAxisLabels = (1 << 0),
        Label = (1 << 1),
        All = XAxisLabels | Label
    }
}
