using TeldeTix;
using TeldeTix.UnityEngine;
using UnityEngine;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;

//! @ingroup GraphScripts
public class GraphLineBase
{
    /**!
	 * @enum LineConfig
     * @brief Controls default default configuration for DataPointCollection in
     * graph plotting.  Default draws lines between points.
     */
    public enum LineConfig
    {
        Default
    }

    public enum Axis
    {
        /// <summary>
        /// Standard is 0, so it has no matching AxisFlags member and no flag test can pick it out.
        /// </summary>
        Standard = 0x00,    /** < Axis is standard with 0 at bottom **/  
        Ranged = 0x01,  /** < Axis is ranged (0 offset subtracted) **/  

        /* reverse ranged will not render properly */
        ReverseRanged = 0x03,   /** < Axis is reverse ranged, fillpoint at max **/  
        RangedNoScale = 0x05,   /** < Axis is ranged and not scaled, fill at 0 **/  
        ReverseRangedNoScale = 0x07,    /** < Axis is reverse ranged, not scaled, fill at max **/  

        /*Y2 Axis Only - requires y2axis tag in config file for child*/
        RangedNoScaleAutorange = 0x0D,  /** < Y2 Axis Only, autoranges as data comes in **/  
        ReverseRangedNoScaleAutorange = 0x0F    /** < Y2 Axis Only, flipped but autoranges in. Usually EMG Y2 **/  
    }

    //! Compares and is used against YAxis.
    [System.Flags]
    public enum AxisFlags
    {
        Ranged = (int)(Axis.Ranged),

        /* reverse ranged will not render properly */
        ReverseRanged = (int)(Axis.ReverseRanged),
        RangedNoScale = (int)(Axis.RangedNoScale),
        ReverseRangedNoScale = (int)(Axis.ReverseRangedNoScale),

        /*Y2 Axis Only - requires y2axis tag in config file for child*/
        RangedNoScaleAutorange = (int)(Axis.RangedNoScaleAutorange),
        ReverseRangedNoScaleAutorange = (int)(Axis.ReverseRangedNoScaleAutorange)
    }

    //! What method to use when clipping GL lines
    public enum GLLineClippingType
    {
        GL, //!< Clip GL lines using GL.INVALIDCOORD
        Custom  //!< Calculate clipping points by getting the slope 
    }

    //! This enumeration describes possible rendering methods.
    public enum RenderMode
    {
        GL,  //!< Renders using direct GL communication
        GUI  //!< Renders GUIText elements to plotted points
    }

    //! The color to render the line to screen.  This color might be used in
    //! other drawing wide entities depending on the graph type.
    private Color? lineColor = null;
    public Color LineColor
    {
        // An explicitly set colour wins. Otherwise the colour is read from the active scheme on
        // every get, so a scheme change shows up on lines with no colour of their own.
        get { return lineColor ?? GraphColorSchemes.get(SVClient.instance.GraphColorScheme).PrimaryUserLineColor; }
        set { lineColor = value; }
    }

    //! Color of line when there is an error
    private Color? errorColor = null;
    public Color ErrorColor
    {
        get { return errorColor ?? GraphColorSchemes.get(SVClient.instance.GraphColorScheme).ErrorLineColor; }
        set { errorColor = value; }
    }

    //! The width of the rendered lines in pixels
    protected int lineWidth;

    //! Min distance between points
    protected GLLineClippingType glLineClippingType = GLLineClippingType.Custom;
    /// <summary>
    /// Default spacing between plotted points, in the same units the renderer measures point
    /// distance in.
    /// </summary>
    protected float minPointDistance = 1.44f;

    //! The rendering method to use
    protected RenderMode renderMode;
    public virtual int LineWidth { get { return lineWidth; } set { lineWidth = value; } }

    public virtual RenderMode LineRenderMode { get { return renderMode; } set { renderMode = value; } }

    public virtual GLLineClippingType GLLineClippingMode { get { return glLineClippingType; } set { glLineClippingType = value; } }
    public virtual float MinPointDistance { get { return minPointDistance; } set { minPointDistance = value; } }

    public Axis YAxis { get; set; }

    /// <summary>
    /// A plain cast of the Axis value. The values are laid out so that bits add up, for example
    /// ReverseRangedNoScale (0x07) holds the Ranged (0x01) bit, so flag tests can match several
    /// Axis values at once.
    /// </summary>
    public AxisFlags YAxisFlags { get { return (AxisFlags)YAxis; } }

    protected bool enabled = true;
    public bool Enabled { get { return enabled; } set { enabled = value; } }

    protected Color disabledLineTintColor = Color.white;
    public Color DisabledLineTintColor { get { return disabledLineTintColor; } set { disabledLineTintColor = value; } }

    protected string legend = string.Empty;
    protected int legendFontSize = 16;
    protected Rect legendRect = new Rect(0, 0, 0, 0);
    private bool legendIsVisibilityToggle = false;
    private GUIStyle legendStyle = new GUIStyle();
    protected GUIStyle LegendStyle
    {
        get
        {
            GUIStyle styleCopy = null;
            // Swaps in a fresh toggle-based style the first time the legend is a visibility
            // toggle, detected by the style name not being "toggle". Font, text colour, clipping
            // and alignment are copied from the old style, so earlier LegendColor or font-size
            // settings survive the swap.
            if (legendIsVisibilityToggle && legendStyle.name != "toggle")
            {
                styleCopy = legendStyle;
                legendStyle = new GUIStyle(GUIStyleStore.Toggle);
            }
            else if (!legendIsVisibilityToggle && !string.IsNullOrEmpty(legendStyle.name)) //this weird logic needed for some reason
            {
                styleCopy = legendStyle;
                legendStyle = new GUIStyle();
            }
            // Only these four properties carry over. Any other setting on the previous style is
            // lost when the style is replaced.
            if (styleCopy != null)
            {
                legendStyle.font = styleCopy.font;
                legendStyle.normal.textColor = styleCopy.normal.textColor;
                legendStyle.clipping = styleCopy.clipping;
                legendStyle.alignment = styleCopy.alignment;
            }
            return legendStyle;
        }
    }
    public virtual string Legend
    {
        get { return legend; }
        set { legend = value; }
    }

    public virtual bool LegendIsVisibilityToggle
    {
        get { return legendIsVisibilityToggle; }
        set { legendIsVisibilityToggle = value; }
    }

    public virtual int LegendFontSize
    {
        get { return legendFontSize; }
        set
        {
            // The font is reloaded only when the size actually changes, which avoids a provider
            // lookup on repeated identical sets.
            if (legendFontSize != value)
            {
                legendFontSize = value;
                // Writes to the current style. If LegendStyle later swaps the style, the font is
                // carried over by the copy step.
                legendStyle.font = Calc.DefaultFontProvider.GetFont(legendFontSize);
            }
        }
    }

    public Color LegendColor
    {
        get { return legendStyle.normal.textColor; }
        set { legendStyle.normal.textColor = value; }
    }

    public GraphLineBase()
    {
        legendStyle.font = Calc.DefaultFontProvider.GetFont(legendFontSize);
        // The default legend text colour is orange (RGB 1, 0.5, 0) until LegendColor is set.
        legendStyle.normal.textColor = new Color(1.0f, 0.5f, 0.0f, 1.0f);
        legendStyle.clipping = TextClipping.Overflow;
        legendStyle.alignment = TextAnchor.MiddleLeft;
    }
}
