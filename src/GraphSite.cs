/*
 * Provides a graph background drawn by a Unity camera. It fits a plotting rectangle inside a given
 * frame, lays out X and Y axis labels and grid lines, and draws the background, border and grid
 * with GL after the camera renders. In the GUI pass it draws the labels, a title label and an
 * optional panel of toggle and push buttons. Most setters only record pending work in layoutFlags,
 * and ProcessLayoutFlags does that work on the next OnGUI call or when GraphRect, ControlPanelRect
 * or ToggleAutoRangeButtonFrame is read. CalculateAndLayoutAxisLabels is the central step: it
 * stores graphRect and guiGraphRect and fills the label, stripe and grid-line lists that
 * OnGraphPostRender and OnPostGUI later read. Subclasses draw their data on top and hook in
 * through the virtual On* methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TeldeTix;
using TeldeTix.Widgets.Primitives;
using UnityEngine;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;
using Resources = TeldeTix.Resources;
using Grid = TeldeTix.Widgets.Primitives.Grid;
using Index = TeldeTix.Widgets.Primitives.Index;

/// <summary>
/// A GraphSite is a flexible graph abstraction. It provides a base
/// with axis labels (both X and Y), an optional graph label,
/// flexible sizing, the ability to draw background lines, and
/// minimal other features.
///
/// Users of this class should manipulate the basic graph options and then
/// draw their own specific data on top of this graph. This is the generic
/// surface on which a variety of different kinds of graphs can be built,
/// such as bar grahs, line graphs, etc.
///
/// <para>Minimum/Maximum values for the X and Y axes can be provided to
/// inform the GraphSite what values to draw within a predefined axes range.
/// Additionally, you can provide a graph label and units for both X and Y.
/// You may also provide a desired precision that the GraphSite should display
/// for both X and Y labels.</para>
///
/// <para>In addition, colors for the grid lines and the disabled tint
/// are available.</para>
/// </summary>
[RequireComponent(typeof(Camera))]
public class GraphSite : MonoBehaviour, IGraphSite {
    /// <summary>
    /// Dash pattern for intermediary grid lines, in pixels: 5 drawn, then a 3-pixel gap, so each
    /// dash cycle covers 8 pixels.
    /// </summary>
    private static readonly float dashedGridLineSegmentSize = 5f;
    private static readonly float dashedGridLineSegmentSpacing = 3f;

    /// <summary>
    /// Static, so every GraphSite instance shares it; Awake creates it on first use, and
    /// OnGraphPostRender uses it for all GL drawing.
    /// </summary>
    protected static Material gridMaterial = null;

    /// <summary>
    /// Whole area handed to Layout, in the same non-GUI coordinate space as graphRect;
    /// CalculateAndLayoutAxisLabels converts it to GUI space and carves the plotting area out of
    /// it.
    /// </summary>
    protected Rect frame = new Rect(0f, 0f, 0f, 0f);

    /// <summary>
    /// Plotting area inside frame after the margins for labels and buttons, in the coordinates used
    /// with GL.LoadPixelMatrix. guiGraphRect holds the same area in GUI coordinates for GUI calls.
    /// CalculateAndLayoutAxisLabels writes both together, and FrameOrigin shifts both together.
    /// </summary>
    protected Rect graphRect = new Rect(0f, 0f, 0f, 0f);
    protected Rect guiGraphRect = new Rect(0f, 0f, 0f, 0f);

    /// <summary>
    /// Current axis ranges, with x for the horizontal axis and y for the vertical. The first values
    /// assigned through AxisMin and AxisMax also become the defaults that ResetAll restores.
    /// </summary>
    private Vector2 axisMin = new Vector2(0f, 0f);
    private Vector2 axisMax = new Vector2(120f, 1f);

    protected GUIStyle yAxisLabelStyle;

    /// <summary>
    /// When set, X values are rendered with Calc.GetTimeLabel and the X label precision passed to
    /// layout is forced to 0.
    /// </summary>
    protected bool timeX = true;

    private string labelText = "";

    /// <summary>
    /// Position and size of the title label inside the graph's GUI rect; LayoutLabel or
    /// ReserveSpaceForLabel sets only its size.
    /// </summary>
    private Rect labelRect = new Rect(0f, 0f, 0f, 0f);
    private GUIStyle labelStyle = new GUIStyle();
    /// <summary>
    /// Set by ReserveSpaceForLabel; from then on the caller supplies the label size, LayoutLabel
    /// leaves it unchanged and OnPostGUI does not draw the label.
    /// </summary>
    private bool labelRectIsReserved;

    protected bool showXGrid = true;
    protected bool showYGrid = true;
    protected bool showAxisLabelsX = true;
    protected bool showAxisLabelsY = true;
    /// <summary>
    /// Looked up from the client's current setting on every access, so the background and stripe
    /// colours follow a scheme change without any relayout.
    /// </summary>
    protected GraphColorSchemes.ColorScheme ColorScheme {
        get
        {
            return GraphColorSchemes.@get(SVClient.instance.GraphColorScheme);
        }
    }
    /// <summary>
    /// gridLineColor opens the line batch in OnGraphPostRender and is tinted by
    /// disabledGUITintColor while guiEnabled is false; gridDashedLineColor is passed untinted to
    /// the dashed-line helpers.
    /// </summary>
    protected Color gridLineColor = new Color(0.698f, 0.698f, 0.698f, 0.8f);
    protected Color gridDashedLineColor = new Color(0.698f, 0.698f, 0.698f, 0.5f);

    protected GUIStyle xAxisLabelStyle = new GUIStyle();

    /// <summary>
    /// Powers of ten from 10^0 to 10^7 for GetPowerOfTen; larger exponents are computed by
    /// multiplying on from the last entry.
    /// </summary>
    static readonly int[] powOf10Table = new int[] { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000 };

    protected bool drawBorder = true;

    /// <summary>
    /// Digits after the decimal point, x for X labels unless timeX is set and y for Y labels; both
    /// are floored to int where they are used.
    /// </summary>
    protected Vector2 axisLabelPrecision = new Vector2(2f, 2f);

    /// <summary>
    /// One axis label as laid out by GraphSiteUtils. It is a mutable struct stored in lists, so a
    /// change means copying it out, editing the copy and storing it back by index, as the overlap
    /// pass in CalculateAndLayoutAxisLabels does.
    /// </summary>
    protected struct AxisLabel : GraphSiteUtils.IAxisLabel
    {
        private string text;
        private Rect rect;
        private float value;
        private float gridLine;
        private bool visible;
        private float alignedValue;

        /// <summary>
        /// Starts visible with an empty rect; layout fills in the value, grid line and aligned
        /// value, which start at zero.
        /// </summary>
        public AxisLabel(string labelText)
        {
            this.text = labelText;
            rect = new Rect(0, 0, 0, 0);
            value = 0;
            gridLine = 0;
            visible = true;
            alignedValue = 0f;
        }

        public AxisLabel(string labelText, Rect labelRect)
        {
            this.text = labelText;
            rect = labelRect;
            value = 0;
            gridLine = 0;
            visible = true;
            alignedValue = 0f;
        }

        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                visible = value;
            }
        }

        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }

        public float Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        public float AlignedValue
        {
            get
            {
                return alignedValue;
            }
            set
            {
                this.alignedValue = value;
            }
        }

        /// <summary>
        /// Offset of the label's grid line within the graph: OnGraphPostRender adds it to
        /// graphRect.x for X labels and subtracts it from the top edge (graphRect.y + height) for Y
        /// labels.
        /// </summary>
        public float GridLine
        {
            get
            {
                return gridLine;
            }
            set
            {
                gridLine = value;
            }
        }

        /// <summary>
        /// Relative to the graph's GUI rect; OnPostGUI adds guiGraphRect.x and guiGraphRect.y
        /// before drawing.
        /// </summary>
        public Rect Rect
        {
            get
            {
                return rect;
            }
            set
            {
                rect = value;
            }
        }

        /// <summary>
        /// Size and Location edit only the width/height or the x/y of the stored rect in place,
        /// leaving the other pair as it was.
        /// </summary>
        public Vector2 Size
        {
            get
            {
                return new Vector2(rect.width, rect.height);
            }
            set
            {
                rect.width = value.x;
                rect.height = value.y;
            }
        }

        public Vector2 Location
        {
            get
            {
                return new Vector2(rect.x, rect.y);
            }
            set
            {
                rect.x = value.x;
                rect.y = value.y;
            }
        }
    }

    /// <summary>
    /// Filled by CalculateAndLayoutAxisLabels and read by OnGraphPostRender for grid lines and by
    /// OnPostGUI for label text. Stripe rects are graph-local with y measured from the top, and
    /// OnGraphPostRender flips them into GL space. Only the Y axis gets stripes.
    /// </summary>
    protected List<AxisLabel> axisLabelsY = new List<AxisLabel>();
    List<Rect> yAxisIntermediaryGridStripes = new List<Rect>();
    List<float> yAxisIntermediaryGridLines = new List<float>();

    List<AxisLabel> axisLabelsX = new List<AxisLabel>();
    List<float> xAxisIntermediaryGridLines = new List<float>();

    /// <summary>
    /// opacity eases toward targetOpacity each frame in OnGraphUpdate; while opacity differs from
    /// 1, OnPostGUI covers the graph with opacityCover.
    /// </summary>
    protected float opacity = 1f;
    protected float targetOpacity = 1f;
    protected bool showBackground = true;

    /// <summary>
    /// Pending layout work. AxisLabels means recomputing the graph rect, axis labels and control
    /// panel, while Label means remeasuring only the title label. Setters OR bits in, and
    /// ProcessLayoutFlags clears them once the work is done.
    /// </summary>
    [Flags()]
    enum LayoutFlags
    {
        None = 0,
        AxisLabels = 1 << 0,
        Label = 1 << 1,
        All = AxisLabels | Label
    }

    LayoutFlags layoutFlags = LayoutFlags.All;

    /// <summary>
    /// Applied to GUI.depth on each OnGraphGUI call.
    /// </summary>
    protected int guiDepth = 2;

    /// <summary>
    /// Largest label size per axis from the pre-calculation pass. CalculateAndLayoutAxisLabels
    /// trims half of these from the frame edges, so labels that reach past the graph border still
    /// fit inside the frame.
    /// </summary>
    protected Vector2 xAxisMaxLabelSize = new Vector2(0f, 0f);
    protected Vector2 yAxisMaxLabelSize = new Vector2(0f, 0f);

    /// <summary>
    /// Chooses VerticalRight or VerticalLeft placement for the Y axis, which decides whether the
    /// right or the left margin makes room for Y labels.
    /// </summary>
    protected bool showYAxisLabelsOnTheRight = true;

    protected float labelIndent = 3f;
    protected Vector2 xAxisLabelPadding = new Vector2(3f, 3f);
    protected Vector2 yAxisLabelPadding = new Vector2(3f, 3f);

    protected string xAxisUnits = "";
    protected string yAxisUnits = "";
    /// <summary>
    /// Visibility of the first and last X labels. They also decide whether the first Y label may
    /// show: see YAxisParameters.
    /// </summary>
    protected bool showLeftmostXAxisLabel = true;
    /// <summary>
    /// When a flag is set, the matching padding is a fraction of the label size rather than pixels;
    /// for example, 0.1 leaves the text 80% of the label width.
    /// </summary>
    protected bool xAxisLabelHPaddingIsPercent = false;
    protected bool xAxisLabelVPaddingIsPercent = false;

    protected bool yAxisLabelHPaddingIsPercent = false;
    protected bool yAxisLabelVPaddingIsPercent = false;
    /// <summary>
    /// For X labels, false keeps a label at least as wide as its background texture (see
    /// CalculateXAxisLabelSize); the Y flag is passed on through YAxisParameters.
    /// </summary>
    protected bool allowXAxisLabelBackgroundShrinking = true;
    protected bool allowYAxisLabelBackgroundShrinking = true;
    protected bool showRightmostXAxisLabel = true;

    protected bool guiEnabled = true;

    protected bool visible = true;

    /// <summary>
    /// Multiplied component-wise into the background and grid-line colours while guiEnabled is
    /// false.
    /// </summary>
    protected Color disabledGUITintColor = new Color(1f, 1f, 1f, 0.6f);

    /// <summary>
    /// Panel of toggle and push buttons drawn above the graph. toggleButtonUpdateCallbacks holds
    /// one entry per grid element at the same index, null for push buttons and for the autorange
    /// button; the click handler built in AddToggleButton relies on that alignment.
    /// </summary>
    readonly Grid controlGrid = new Grid();
    /// <summary>
    /// Fraction of the frame height given to the control grid during layout, doubled when the grid
    /// has a fixed column count.
    /// </summary>
    float toggleAutorangeButtonPercentHeight = 0.08f;
    /// <summary>
    /// Null until the first AxisMin or AxisMax assignment or an explicit default; ResetAll restores
    /// only the defaults that are not null.
    /// </summary>
    Vector2? defaultAxisMin;
    Vector2? defaultAxisMax;
    bool hasToggleAutoRangeButton;
    Rect controlPanelRect;
    readonly List<ToggleButtonUpdateDelegate> toggleButtonUpdateCallbacks = new List<ToggleButtonUpdateDelegate>();
    public delegate void OnToggleAutorangeLayoutEventDelegate(GraphSite sender);
    protected OnToggleAutorangeLayoutEventDelegate onToggleAutorangeLayoutHandler;
    /// <summary>
    /// Holds the autorange state while the button does not exist, and seeds the button's state when
    /// HasToggleAutoRangeButton adds it.
    /// </summary>
    bool isToggleAutoRangeButtonOn;
    public OnToggleAutorangeLayoutEventDelegate OnToggleAutorangeLayoutHandler { get { return onToggleAutorangeLayoutHandler; } set { onToggleAutorangeLayoutHandler = value; } }

    /// <summary>
    /// Index where the autorange button sits, or where it would be inserted, in controlGrid. With
    /// no fixed column count it is last. With a fixed count it sits at ColumnFixedCount - 1 once
    /// enough elements exist, otherwise last. Example: ColumnFixedCount 3 with the button and 5
    /// elements gives 2; with the button and 2 elements gives 1; without the button and 1 element
    /// gives 1, the index an appended button would take.
    /// </summary>
    int ToggleAutoRangeButtonIndex
    {
        get
        {
            if (controlGrid.ColumnFixedCount == 0)
            {
                if (hasToggleAutoRangeButton)
                {
                    return controlGrid.ElementCount - 1;
                }
                return controlGrid.ElementCount;
            }

            if (hasToggleAutoRangeButton)
            {
                if (controlGrid.ElementCount > controlGrid.ColumnFixedCount)
                {
                    return controlGrid.ColumnFixedCount - 1;
                }
                return controlGrid.ElementCount - 1;
            }

            if (controlGrid.ElementCount >= controlGrid.ColumnFixedCount)
            {
                return controlGrid.ColumnFixedCount - 1;
            }

            return controlGrid.ElementCount;
        }
    }

    public bool HasToggleAutoRangeButton
    {
        get
        {
            return hasToggleAutoRangeButton;
        }
        set
        {
            if (hasToggleAutoRangeButton != value)
            {
                // Read before the flag changes, because the getter answers differently with and
                // without the button; when adding it is the target slot, and when removing it is
                // the button's current index.
                int toggleButtonIndex = ToggleAutoRangeButtonIndex;

                hasToggleAutoRangeButton = value;
                if (hasToggleAutoRangeButton)
                {
                    GridToggleButtonElement<Index>.Parameters p =
                    GetToggleButtonParameters<Index>("Autorange",
                    (index) =>
                    {
                        OnToggleAutoRangeButtonPressed();
                    });
                    // The new button is appended, given the remembered state, then swapped into
                    // its slot, and a null callback is inserted at that index so the callback list
                    // keeps matching the grid.
                    controlGrid.AddElementWithDefaultKey<GridToggleButtonElement<Index>, GridToggleButtonElement<Index>.Parameters>(p);

                    controlGrid.SetElementStateByIndex(controlGrid.ElementCount - 1, isToggleAutoRangeButtonOn ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off);

                    controlGrid.SwapElementsByIndex(controlGrid.ElementCount - 1, toggleButtonIndex);

                    toggleButtonUpdateCallbacks.Insert(toggleButtonIndex, null);
                }
                else
                {
                    controlGrid.RemoveElementByIndex(toggleButtonIndex);
                    toggleButtonUpdateCallbacks.RemoveAt(toggleButtonIndex);
                }

                // Adding or removing the button changes the control panel size, so both layout
                // kinds are queued against the current frame.
                layoutFlags |= LayoutFlags.All;
                Layout(frame);
            }
        }
    }

    /// <summary>
    /// Marks all layout work as pending for the current frame; the work itself runs at the next
    /// ProcessLayoutFlags.
    /// </summary>
    protected void ForceRelayout()
    {
        layoutFlags |= LayoutFlags.All;
        Layout(frame);
    }

    /// <summary>
    /// Zero-sized unless GetControlPanelExtraSizeForWidth returned a positive height during the
    /// last axis layout.
    /// </summary>
    public Rect ControlPanelRect
    {
        get
        {
            // Some graph controls can become active without relayout, and calculation of the rectangle
            // may require relayout to have happened first
            if (layoutFlags != LayoutFlags.None)
            {
                ProcessLayoutFlags();
            }
            return controlPanelRect;
        }
    }

    public Color DisabledGUITintColor
    {
        get
        {
            return disabledGUITintColor;
        }
        set
        {
            disabledGUITintColor = value;
        }
    }

    public bool Visible
    {
        get
        {
            return visible;
        }
        set
        {
            visible = value;
        }
    }

    /// <summary>
    /// False greys the background and grid lines through disabledGUITintColor and turns GUI.enabled
    /// off while OnPostGUI draws.
    /// </summary>
    public virtual bool GUIEnabled
    {
        get
        {
            return guiEnabled;
        }
        set
        {
            guiEnabled = value;
        }
    }

    public Rect GraphRect
    {
        // Some graph controls can become active without relayout, and calculation of the rectangle
        // may require relayout to have happened first
        get
        {
            if (layoutFlags != LayoutFlags.None)
            {
                ProcessLayoutFlags();
            }

            return graphRect;
        }
    }

    public string XAxisUnits
    {
        get
        {
            return xAxisUnits;
        }
        set
        {
            xAxisUnits = value;
        }
    }

    public string YAxisUnits
    {
        get
        {
            return yAxisUnits;
        }
        set
        {
            yAxisUnits = value;
        }
    }

    /// <summary>
    /// Truncated to whole pixels for the left and top padding of labelStyle, and LayoutLabel adds
    /// it twice to each dimension. Example: text measuring 100x16 with an indent of 3 gives a
    /// 106x22 label rect.
    /// </summary>
    public float LabelIndent
    {
        get
        {
            return labelIndent;
        }
        set
        {
            labelIndent = value;

            labelStyle.padding.left = (int)labelIndent;
            labelStyle.padding.top = (int)labelIndent;

            layoutFlags |= LayoutFlags.Label;
        }
    }

    public bool ShowBackground
    {
        get
        {
            return showBackground;
        }
        set
        {
            showBackground = value;
        }
    }

    public bool ShowYAxisLabelsOnTheRight
    {
        get
        {
            return showYAxisLabelsOnTheRight;
        }
        set
        {
            showYAxisLabelsOnTheRight = value;
        }
    }

    /// <summary>
    /// The first value set also becomes DefaultAxisMin, and later sets leave that default alone.
    /// Every set queues an axis relayout.
    /// </summary>
    public virtual Vector2 AxisMin
    {
        get
        {
            return axisMin;
        }
        set
        {
            axisMin = value;
            if (defaultAxisMin == null)
            {
                defaultAxisMin = axisMin;
            }
            LayoutEntireGraph();
        }
    }

    /// <summary>
    /// Falls back to the current axis value while no default has been recorded.
    /// </summary>
    public Vector2 DefaultAxisMin
    {
        get
        {
            return defaultAxisMin ?? axisMin;
        }
        set
        {
            defaultAxisMin = value;
        }
    }

    public Vector2 DefaultAxisMax
    {
        get
        {
            return defaultAxisMax ?? axisMax;
        }
        set
        {
            defaultAxisMax = value;
        }
    }

    public virtual Vector2 AxisMax
    {
        get
        {
            return axisMax;
        }
        set
        {
            axisMax = value;
            if (defaultAxisMax == null)
            {
                defaultAxisMax = axisMax;
            }
            LayoutEntireGraph();
        }
    }

    public bool TimeX
    {
        get
        {
            return timeX;
        }

        set
        {
            timeX = value;
        }
    }

    /// <summary>
    /// Queues only a label remeasure, not an axis relayout.
    /// </summary>
    public string LabelText
    {
        get
        {
            return labelText;
        }
        set
        {
            labelText = value;
            layoutFlags |= LayoutFlags.Label;
        }
    }

    public bool ShowXGrid
    {
        get
        {
            return showXGrid;
        }
        set
        {
            showXGrid = value;
        }
    }

    public bool ShowYGrid
    {
        get
        {
            return showYGrid;
        }
        set
        {
            showYGrid = value;
        }
    }

    public bool ShowAxisLabelsX
    {
        get
        {
            return showAxisLabelsX;
        }
        set
        {
            showAxisLabelsX = value;
        }
    }

    /// <summary>
    /// Queues an axis relayout only on an actual change, because the value feeds label visibility
    /// in YAxisParameters and so changes the margins.
    /// </summary>
    public bool ShowAxisLabelsY
    {
        get
        {
            return showAxisLabelsY;
        }
        set
        {
            if (showAxisLabelsY != value)
            {
                showAxisLabelsY = value;
                LayoutEntireGraph();
            }
        }
    }

    public Color GridLineColor
    {
        get
        {
            return gridLineColor;
        }
        set
        {
            gridLineColor = value;
        }
    }

    public Color GridDashedLineColor
    {
        get
        {
            return gridDashedLineColor;
        }
        set
        {
            gridDashedLineColor = value;
        }
    }

    public bool DrawBorder
    {
        get
        {
            return drawBorder;
        }
        set
        {
            drawBorder = value;
        }
    }

    public virtual Vector2 AxisLabelPrecision
    {
        get
        {
            return axisLabelPrecision;
        }
        set
        {
            axisLabelPrecision = value;
        }
    }

    public float Opacity
    {
        get
        {
            return opacity;
        }
        set
        {
            opacity = value;
        }
    }

    public float TargetOpacity
    {
        get
        {
            return targetOpacity;
        }
        set
        {
            targetOpacity = value;
        }
    }

    public Texture OpacityCover
    {
        get
        {
            return opacityCover;
        }
        set
        {
            opacityCover = value;
        }
    }

    /// <summary>
    /// Uses the grid button's state when the button exists, and otherwise the stored field, which
    /// seeds the button when HasToggleAutoRangeButton later adds it.
    /// </summary>
    protected bool IsToggleAutoRangeButtonOn
    {
        get
        {
            if (!hasToggleAutoRangeButton)
            {
                return isToggleAutoRangeButtonOn;
            }
            return (controlGrid.GetElementStateByIndex<TeldeTix.Widgets.Primitives.ToggleButton.State>(ToggleAutoRangeButtonIndex) == TeldeTix.Widgets.Primitives.ToggleButton.State.On);
        }
        set
        {
            if (!hasToggleAutoRangeButton)
            {
                isToggleAutoRangeButtonOn = value;
            }
            else
            {
                controlGrid.SetElementStateByIndex<TeldeTix.Widgets.Primitives.ToggleButton.State>(ToggleAutoRangeButtonIndex, value ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
            }
        }
    }

    public delegate void ToggleButtonClickDelegate(bool isOn);
    /// <summary>
    /// Same as the overload below, with no update callback.
    /// </summary>
    public void AddToggleButton(string text, ToggleButtonClickDelegate click, bool defaultState = true)
    {
        AddToggleButton(text, click, null, defaultState);
    }

    public delegate void ToggleButtonUpdateDelegate(ref bool isOn, out string newText);
    /// <summary>
    /// Adds a toggle button to the control panel while keeping the autorange button in its slot.
    /// The optional update callback runs after any toggle with a click handler is clicked, and may
    /// change this button's state or caption.
    /// </summary>
    public void AddToggleButton(string text, ToggleButtonClickDelegate click, ToggleButtonUpdateDelegate update, bool defaultState = true)
    {
        // The handler first reports the clicked button's new state, then lets every registered
        // update callback adjust its own button by index. A button added with a null click gets no
        // handler, so clicking it runs no update callbacks.
        Action<Index> onClickHandler = null;
        if (click != null)
        {
            onClickHandler = (index) =>
            {
                click(controlGrid.GetElementStateByIndex<TeldeTix.Widgets.Primitives.ToggleButton.State>(index) == TeldeTix.Widgets.Primitives.ToggleButton.State.On);

                for (int i = 0; i < toggleButtonUpdateCallbacks.Count; i++)
                {
                    ToggleButtonUpdateDelegate value = toggleButtonUpdateCallbacks[i];
                    if (value != null)
                    {
                        bool isOn = (controlGrid.GetElementStateByIndex<TeldeTix.Widgets.Primitives.ToggleButton.State>(i) == TeldeTix.Widgets.Primitives.ToggleButton.State.On);
                        // Snapshot of the state before the callback, so the grid is written only
                        // when the callback actually flipped it.
                        bool isOnWasChanged = isOn;
                        string newText;
                        value(ref isOn, out newText);

                        if (isOn != isOnWasChanged)
                        {
                            controlGrid.SetElementStateByIndex<TeldeTix.Widgets.Primitives.ToggleButton.State>(i, isOn ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
                        }
                        // A null newText leaves the caption unchanged; otherwise only the
                        // PushButton text is reconfigured.
                        if (newText != null)
                        {
                            controlGrid.ConfigureElementByIndex(i, new GridToggleButtonElement<Index>.Parameters { main = new TeldeTix.Widgets.Primitives.PushButton.Parameters { Text = newText } });
                        }

                    }
                }
            };
        }

        GridToggleButtonElement<Index>.Parameters p = GetToggleButtonParameters(text, onClickHandler);
        controlGrid.AddElementWithDefaultKey<GridToggleButtonElement<Index>, GridToggleButtonElement<Index>.Parameters>(p);

        controlGrid.SetElementStateByIndex(controlGrid.ElementCount - 1, defaultState ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
        // If the autorange button is last (no fixed column count, or the grid still fits within
        // it), the new button is swapped in front of it and its callback is inserted before the
        // autorange's null entry, so autorange stays last. Otherwise autorange is held at
        // ColumnFixedCount - 1 and the new button is simply appended.
        if (hasToggleAutoRangeButton)
        {
            if (controlGrid.ColumnFixedCount == 0 || controlGrid.ElementCount <= controlGrid.ColumnFixedCount)
            {
                controlGrid.SwapElementsByIndex(controlGrid.ElementCount - 1, controlGrid.ElementCount - 2);
                toggleButtonUpdateCallbacks.Insert(toggleButtonUpdateCallbacks.Count - 1, update);
            }
            else
            {
                toggleButtonUpdateCallbacks.Add(update);
            }
        }
        else
        {
            toggleButtonUpdateCallbacks.Add(update);
        }

        // The button count changes the panel size, so a full relayout is queued.
        layoutFlags |= LayoutFlags.All;
    }

    /// <summary>
    /// Follows the same placement rules as AddToggleButton, with a null entry in
    /// toggleButtonUpdateCallbacks since push buttons have no update callback. alwaysEnabled marks
    /// the button AlwaysClickable instead of Inheritable.
    /// </summary>
    public void AddPushButton(string text, Action click, bool alwaysEnabled = false)
    {
        Action<Index> onClickHandler = null;
        if (click != null)
        {
            onClickHandler = (index) => { click(); };
        }
        GridPushButtonElement<Index>.Parameters p = GetPushButtonParameters(text, onClickHandler);
        p.main.Clickability = alwaysEnabled ? ButtonClickability.AlwaysClickable : ButtonClickability.Inheritable;
        controlGrid.AddElementWithDefaultKey<GridPushButtonElement<Index>, GridPushButtonElement<Index>.Parameters>(p);
        if (hasToggleAutoRangeButton)
        {
            if (controlGrid.ColumnFixedCount == 0 || controlGrid.ElementCount <= controlGrid.ColumnFixedCount)
            {
                controlGrid.SwapElementsByIndex(controlGrid.ElementCount - 1, controlGrid.ElementCount - 2);
                toggleButtonUpdateCallbacks.Insert(toggleButtonUpdateCallbacks.Count - 1, null);
            }
            else
            {
                toggleButtonUpdateCallbacks.Add(null);
            }
        }
        else
        {
            toggleButtonUpdateCallbacks.Add(null);
        }

        layoutFlags |= LayoutFlags.All;
    }

    /// <summary>
    /// Builds parameters only; the caller adds them to controlGrid. The ToggleButton extra
    /// parameters switch the icon between the off and on bulb textures, and every call loads its
    /// textures again through Resources.Load.
    /// </summary>
    private static GridToggleButtonElement<K>.Parameters GetToggleButtonParameters<K>(string text, Action<K> click)
    {
        //
        // Create the visual representation of the toggle button.
        // If the toggle button is within a graph and its parameters are subsenquently modified
        // you should invoke LayoutEntireGraph() to ensure that the button is positioned correctly.
        //
        GridToggleButtonElement<K>.Parameters p = new GridToggleButtonElement<K>.Parameters
            {
                main = new GridPushButtonElement<K>.Parameters
                    {
                        // "Grid" parameters include cross-element settings:
                        extra = new GridPushButtonElement<K>.Parameters.Extra { Click = click },
                        main = new TeldeTix.Widgets.Primitives.PushButton.Parameters // the "root" sub-element parameters
                        {
                            Text = text,
                            // Default (or "normal") state parameters:
                            NormalIcon = Resources.Load<Texture>("gui/bulb_off"),
                            NormalTextColor = new Color(0.698f, 0.698f, 0.698f, 1f),
                            HoverTextColor = Color.white,
                            NormalBackgroundTexture = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton"),
                            HoverBackgroundTexture = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver")
                        }
                    },
                extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra
                {
                    IconSelected = Resources.Load<Texture>("gui/bulb_on"),
                    TextColorSelected = Color.white
                }
            };
        return p;
    }

    /// <summary>
    /// Builds parameters only; AddPushButton then sets Clickability and adds them to controlGrid.
    /// </summary>
    private static GridPushButtonElement<K>.Parameters GetPushButtonParameters<K>(string text, Action<K> click)
    {
        //
        // Create the visual representation of the push button.
        // If the button is within a graph and its parameters are subsenquently modified
        // you should invoke LayoutEntireGraph() to ensure that the button is positioned correctly.
        //
        GridPushButtonElement<K>.Parameters p = new GridPushButtonElement<K>.Parameters
        {
            // "Grid" parameters include cross-element settings:
            extra = new GridPushButtonElement<K>.Parameters.Extra { Click = click },
            main = new TeldeTix.Widgets.Primitives.PushButton.Parameters // the "root" sub-element parameters
            {
                Text = text,
                // Default (or "normal") state parameters:
                NormalIcon = Resources.Load<Texture>("gui/MainMenu/MMCaret"),
                NormalTextColor = new Color(0.698f, 0.698f, 0.698f, 1f),
                HoverIcon = Resources.Load<Texture>("gui/MainMenu/MMCaretOver"),
                HoverTextColor = Color.white,
                NormalBackgroundTexture = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton"),
                HoverBackgroundTexture = Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver")
            }

        };
        return p;
    }

    /// <summary>
    /// Given in Rect space, converted from the grid's GUI frame, and a zero rect when there is no
    /// autorange button. Pending layout runs first, so the frame reflects the current button set.
    /// </summary>
    public Rect ToggleAutoRangeButtonFrame
    {
        get
        {
            Rect buttonFrame = new Rect(0, 0, 0, 0);
            if (hasToggleAutoRangeButton)
            {
                if (layoutFlags != LayoutFlags.None)
                {
                    ProcessLayoutFlags();
                }
                buttonFrame = controlGrid.GetElementFrameByIndex(ToggleAutoRangeButtonIndex);
                buttonFrame = Calc.GUIToRect(buttonFrame);
            }
            return buttonFrame;
        }
    }

    public int GUIDepth
    {
        get
        {
            return guiDepth;
        }

        set
        {
            guiDepth = value;
        }
    }

    public Texture2D LabelBackground
    {
        get
        {
            return labelStyle.normal.background;
        }
        set
        {
            labelStyle.normal.background = value;
        }
    }

    public Color LabelColor
    {
        get
        {
            return labelStyle.normal.textColor;
        }
        set
        {
            labelStyle.normal.textColor = value;
        }
    }

    public TeldeTix.UnityEngine.Font LabelFont
    {
        get
        {
            return labelStyle.font;
        }
        set
        {
            labelStyle.font = value;
            layoutFlags |= LayoutFlags.Label;
        }
    }

    public TeldeTix.UnityEngine.Font AxisLabelFont
    {
        get
        {
            return xAxisLabelStyle.font;
        }
        set
        {
            xAxisLabelStyle.font = value;
            yAxisLabelStyle.font = value;
        }
    }

    public Color AxisLabelTextColor
    {
        get
        {
            return xAxisLabelStyle.normal.textColor;
        }
        set
        {
            xAxisLabelStyle.normal.textColor = value;
            yAxisLabelStyle.normal.textColor = value;
        }
    }

    public Rect Frame
    {
        get
        {
            return frame;
        }
    }

    public event Action<GraphSite> BoundsChanged;

    /// <summary>
    /// Yields once, so BoundsChanged is raised on the next frame, outside the layout or move that
    /// scheduled it.
    /// </summary>
    IEnumerator InvokeBoundsChanged()
    {
        yield return null;

        if(BoundsChanged != null)
        {
            BoundsChanged(this);
        }
    }

    /// <summary>
    /// Moves the whole graph without a relayout by shifting graphRect, controlPanelRect and the
    /// control grid anchor by the same delta. The deltas use the old origin, so frame is updated
    /// only at the end. Example: with frame.x 10 and graphRect.x 25, a new origin x of 30 gives
    /// graphRect.x 45.
    /// </summary>
    public virtual Vector2 FrameOrigin
    {
        get
        {
            return new Vector2(frame.x, frame.y);
        }
        set
        {
            graphRect.x = value.x + (graphRect.x - frame.x);
            graphRect.y = value.y + (graphRect.y - frame.y);

            guiGraphRect = Calc.RectToGUI(graphRect);

            controlPanelRect.x += value.x - frame.x;
            controlPanelRect.y += value.y - frame.y;

            Vector2 pos = controlGrid.AnchorOrigin;
            pos.x += value.x - frame.x;
            // The anchor is in GUI coordinates, where y runs the other way, so the y delta is
            // subtracted.
            pos.y -= value.y - frame.y;
            controlGrid.AnchorOrigin = pos;

            // Lets a listener reposition anything tied to ToggleAutoRangeButtonFrame once the
            // button has moved.
            if (hasToggleAutoRangeButton && onToggleAutorangeLayoutHandler != null)
            {
                onToggleAutorangeLayoutHandler(this);
            }

            frame.x = value.x;
            frame.y = value.y;

            // StartCoroutine needs this component's GameObject to be active.
            if(BoundsChanged != null)
            {
                StartCoroutine(InvokeBoundsChanged());
            }
        }
    }

    /// <summary>
    /// The label styles have to exist before OnAwake, which calls ResetAll and configures the title
    /// label.
    /// </summary>
    void Awake()
    {
        xAxisLabelStyle.normal.background = Resources.Load<Texture2D>("gui/mark");
        xAxisLabelStyle.font = Calc.DefaultFontProvider.GetFont(12);
        xAxisLabelStyle.normal.textColor = Color.white;
        xAxisLabelStyle.alignment = TextAnchor.MiddleCenter;
        // Copied after the X style is configured, so both axes start with the same background,
        // font, colour and centred alignment.
        yAxisLabelStyle = new GUIStyle(xAxisLabelStyle);

        // Built once for all instances: an internal vertex-coloured shader with standard alpha
        // blending, no culling and no depth writes, hidden from the scene and not saved.
        if (!gridMaterial)
        {
            gridMaterial = new Material(Shader.Find("Hidden/Internal-Colored"));
            gridMaterial.hideFlags = HideFlags.HideAndDontSave;
            gridMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            gridMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            gridMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            gridMaterial.SetInt("_ZWrite", 0);
            gridMaterial.hideFlags = HideFlags.HideAndDontSave;
            gridMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
        }

        OnAwake();
    }

    protected virtual void OnAwake()
    {
        ResetAll();

        labelStyle.font = Calc.DefaultFontProvider.GetFont(13);
        labelStyle.normal.textColor = new Color(0.247f, 0.247f, 0.247f, 1f);
        labelStyle.clipping = TextClipping.Clip;

        labelStyle.normal.background = Resources.Load<Texture2D>("gui/graph_label");

        // Re-runs the LabelIndent setter, so the padding reaches labelStyle and a label remeasure
        // is queued.
        LabelIndent = labelIndent;

        // The grid is anchored by its lower-right corner, which CalculateAndLayoutAxisLabels
        // places just above the graph's top edge.
        controlGrid.AllowScrolling = false;
        controlGrid.ColumnFixedCount = 0;
        controlGrid.ElementForceExpandWidth = false;
        controlGrid.FontMaxSize = 13;
        controlGrid.MinSpacingPixels = 2;
        controlGrid.Anchor = TextAnchor.LowerRight;
        controlGrid.ForceEqualElementWidths = false;
    }

    /// <summary>
    /// Write-only. Negative values count as 0, and an unchanged value does nothing. Otherwise the
    /// autorange button moves to its slot under the new count (last for 0 or a count reaching the
    /// element count, else index value - 1), its null callback entry moves with it, and a full
    /// relayout is queued.
    /// </summary>
    public int ControlGridColumnFixedCount
    {
        set
        {
            if (value < 0)
            {
                value = 0;
            }

            if (value == controlGrid.ColumnFixedCount)
            {
                return;
            }

            if (hasToggleAutoRangeButton)
            {
                int toggleButtonIndex = ToggleAutoRangeButtonIndex;
                if (value == 0 || value >= controlGrid.ElementCount)
                {
                    controlGrid.SwapElementsByIndex(toggleButtonIndex, controlGrid.ElementCount - 1);
                    toggleButtonUpdateCallbacks.RemoveAt(toggleButtonIndex);
                    toggleButtonUpdateCallbacks.Add(null);
                }
                else
                {
                    controlGrid.SwapElementsByIndex(toggleButtonIndex, value - 1);
                    toggleButtonUpdateCallbacks.RemoveAt(toggleButtonIndex);
                    toggleButtonUpdateCallbacks.Insert(value - 1, null);
                }
            }

            controlGrid.ColumnFixedCount = value;
            layoutFlags |= LayoutFlags.All;
        }
    }

    void Update()
    {
        OnGraphUpdate();
    }

    /// <summary>
    /// Calc.TargetOpacity supplies the next step toward targetOpacity; the check stops the stepping
    /// once the two are equal.
    /// </summary>
    protected virtual void OnGraphUpdate()
    {
        if (opacity != targetOpacity)
        {
            opacity = Calc.TargetOpacity(opacity, targetOpacity);
        }
    }

    /// <summary>
    /// Unity calls OnPostRender on scripts attached to a camera after that camera renders, which is
    /// why the class requires a Camera.
    /// </summary>
    void OnPostRender()
    {
        OnGraphPostRender();
    }

    /// <summary>
    /// Draws everything that uses GL (gradient background, Y stripes, border and grid lines) in
    /// pixel coordinates with the origin at the bottom left. Nothing is drawn while visible is
    /// false, whatever the opacity.
    /// </summary>
    protected virtual void OnGraphPostRender()
    {
        if (visible) // This overrides opacity
        {
            // Draw Grid lines using GL. GL must be used here, so it can't
            // be used in the OnGUI cycle.
            gridMaterial.SetPass(0);
            GL.PushMatrix();
            GL.LoadPixelMatrix();

            if (showBackground)
            {
                // The top two vertices (y + height) take the top colour and the bottom two take
                // the bottom colour, giving a vertical gradient; the stripes are added as further
                // quads in the same batch.
                GL.Begin(GL.QUADS);

                // With the default tint (1, 1, 1, 0.6), a disabled graph keeps its background hue
                // at 60% of its alpha.
                GL.Color((guiEnabled ? ColorScheme.BackgroundTopColor : (disabledGUITintColor * ColorScheme.BackgroundTopColor)));
                GL.Vertex3((float)graphRect.x, (float)graphRect.y + (float)graphRect.height, 0.0f);
                GL.Vertex3((float)graphRect.x + (float)graphRect.width, (float)graphRect.y + (float)graphRect.height, 0.0f);

                GL.Color((guiEnabled ? ColorScheme.BackgroundBottomColor : (disabledGUITintColor * ColorScheme.BackgroundBottomColor)));
                GL.Vertex3((float)graphRect.x + (float)graphRect.width, (float)graphRect.y, 0.0f);
                GL.Vertex3((float)graphRect.x, (float)graphRect.y, 0.0f);

                if (yAxisIntermediaryGridStripes.Count > 0)
                {
                    GL.Color(ColorScheme.IntermediaryGridStripesColor);

                    for (int i = 0; i < yAxisIntermediaryGridStripes.Count; i++)
                    {
                        Rect gridRect = yAxisIntermediaryGridStripes[i];
                        // Stripes are graph-local with y measured from the top, so they are
                        // flipped here. Example: for a graph at y 100 with height 200, a stripe at
                        // y 20 with height 30 ends up spanning 250 to 280.
                        gridRect.y = (float)graphRect.y + (float)graphRect.height - (gridRect.y + gridRect.height);

                        GL.Vertex3(graphRect.x, gridRect.y, 0);
                        GL.Vertex3(graphRect.x + graphRect.width, gridRect.y, 0);
                        GL.Vertex3(graphRect.x + graphRect.width, gridRect.y + gridRect.height, 0);
                        GL.Vertex3(graphRect.x, gridRect.y + gridRect.height, 0);
                    }
                }

                GL.End();
            }

            // All lines go into one GL.LINES batch; the dashed helpers get useOwnContext false, so
            // they add to it.
            Vector2 lowerRight;
            GL.Begin(GL.LINES);

            GL.Color(guiEnabled ? gridLineColor : (disabledGUITintColor * gridLineColor));

            lowerRight = new Vector3((float)graphRect.x + (float)graphRect.width, (float)graphRect.y + (float)graphRect.height);

            // The four edges as vertex pairs: bottom, right, top, left.
            if (drawBorder)
            {
                GL.Vertex3((float)graphRect.x, (float)graphRect.y, 0.0f);
                GL.Vertex3((float)graphRect.x + (float)graphRect.width, (float)graphRect.y, 0.0f);

                GL.Vertex3((float)graphRect.x + (float)graphRect.width, (float)graphRect.y, 0.0f);
                GL.Vertex3((float)graphRect.x + (float)graphRect.width, (float)graphRect.y + (float)graphRect.height, 0.0f);

                GL.Vertex3((float)graphRect.x + (float)graphRect.width, (float)graphRect.y + (float)graphRect.height, 0.0f);
                GL.Vertex3((float)graphRect.x, (float)graphRect.y + (float)graphRect.height, 0.0f);

                GL.Vertex3((float)graphRect.x, (float)graphRect.y + (float)graphRect.height, 0.0f);
                GL.Vertex3((float)graphRect.x, (float)graphRect.y, 0.0f);
            }

            float graphBottom = (float)graphRect.y + (float)graphRect.height;

            // Dashed intermediary lines come first, then one solid line per X label at its
            // GridLine offset.
            if (showXGrid)
            {
                for (int i = 0; i < xAxisIntermediaryGridLines.Count; i++)
                {
                    DrawVerticalDashedLine(((float)graphRect.x + xAxisIntermediaryGridLines[i]),
                                                            (float)graphRect.y,
                                                            lowerRight.y,
                                                            dashedGridLineSegmentSize,
                                                            dashedGridLineSegmentSpacing,
                                                            gridDashedLineColor,
                                                            false);
                }

                for (int i = 0; i < axisLabelsX.Count; ++i)
                {
                    // Show regular grid lines for slower refresh
                    float lineX = ((float)graphRect.x + axisLabelsX[i].GridLine);

                    GL.Vertex3(lineX, graphBottom, 0);
                    GL.Vertex3(lineX, (float)graphRect.y, 0);
                }
            }

            if (showYGrid)
            {
                for (int i = 0; i < yAxisIntermediaryGridLines.Count; i++)
                {
                    // Intermediary Y offsets are subtracted from the top edge, like the solid
                    // label lines below.
                    DrawHorizontalDashedLine((float)graphRect.y + (float)graphRect.height - yAxisIntermediaryGridLines[i],
                                                            (float)graphRect.x,
                                                            lowerRight.x,
                                                            dashedGridLineSegmentSize,
                                                            dashedGridLineSegmentSpacing,
                                                            gridDashedLineColor,
                                                            false);
                }

                for (int i = 0; i < axisLabelsY.Count; ++i)
                {
                    // Y GridLine offsets are measured down from the top edge of the graph.
                    float lineY = (float)graphRect.y + (float)graphRect.height - axisLabelsY[i].GridLine;

                    GL.Vertex3((float)graphRect.x, lineY, 0);
                    GL.Vertex3(lowerRight.x, lineY, 0);
                }
            }

            GL.End();
            GL.PopMatrix();
        }
    }

    /// <summary>
    /// Runs any pending layout before anything is drawn in the GUI pass, then applies the draw
    /// depth.
    /// </summary>
    protected virtual void OnGraphGUI()
    {
        if (layoutFlags != LayoutFlags.None)
        {
            ProcessLayoutFlags();
        }

        GUI.depth = guiDepth;
    }

    void OnGUI()
    {
        OnGraphGUI();
    }

    /// <summary>
    /// Adds dashes between two y values given in either order. With useOwnContext false, the caller
    /// must already be inside GL.Begin(GL.LINES). Example: 0 to 20 with 5/3 draws 0–5 and 8–13,
    /// leaving yLower at 16, then draws the 4-pixel remainder from 16 to 20.
    /// </summary>
    protected static void DrawVerticalDashedLine(float x, float yLower, float yUpper, float segmentSize, float segmentSpacing, Color lineColor, bool useOwnContext)
    {
        if (yUpper < yLower)
        {
            // Swap the bounds
            float tmp = yLower;
            yLower = yUpper;
            yUpper = tmp;
        }

        if (useOwnContext)
        {
            GL.Begin(GL.LINES);
        }

        // The colour also stays in effect for later vertices in the same GL batch.
        GL.Color(lineColor);

        for (int i = Mathf.FloorToInt((yUpper - yLower) / (segmentSize + segmentSpacing)); i > 0; --i)
        {
            GL.Vertex3(x, yLower, 0);
            yLower += segmentSize;
            GL.Vertex3(x, yLower, 0);
            yLower += segmentSpacing;
        }

        // A remainder under one pixel is dropped.
        if (yUpper - yLower >= 1f)
        {
            // Draw the remainder to make this exactly consistent
            GL.Vertex3(x, yLower, 0);
            yLower += (yUpper - yLower); // Ensure complete precision
            GL.Vertex3(x, yLower, 0);
        }

        if (useOwnContext)
        {
            GL.End();
        }
    }

    /// <summary>
    /// Horizontal counterpart of DrawVerticalDashedLine, with the same dash, remainder and context
    /// rules.
    /// </summary>
    protected static void DrawHorizontalDashedLine(float y, float xLeft, float xRight, float segmentSize, float segmentSpacing, Color lineColor, bool useOwnContext)
    {
        if (xRight < xLeft)
        {
            // Swap the bounds
            float tmp = xLeft;
            xLeft = xRight;
            xRight = tmp;
        }

        if (useOwnContext)
        {
            GL.Begin(GL.LINES);
        }

        GL.Color(lineColor);

        for (int i = Mathf.FloorToInt((xRight - xLeft) / (segmentSize + segmentSpacing)); i > 0; --i)
        {
            GL.Vertex3(xLeft, y, 0);
            xLeft += segmentSize;
            GL.Vertex3(xLeft, y, 0);
            xLeft += segmentSpacing;
        }

        if (xRight - xLeft >= 1f)
        {
            // Draw the remainder to make this exactly consistent
            GL.Vertex3(xLeft, y, 0);
            xLeft += (xRight - xLeft); // Ensure complete precision
            GL.Vertex3(xLeft, y, 0);
        }

        if (useOwnContext)
        {
            GL.End();
        }
    }

    /// <summary>
    /// Restores the recorded default axis ranges and queues an axis relayout. OnAwake calls it, at
    /// a point where defaults exist only if they were set beforehand.
    /// </summary>
    public virtual void ResetAll()
    {
        if(defaultAxisMin != null)
        {
            AxisMin = defaultAxisMin.Value;
        }

        if(defaultAxisMax != null)
        {
            AxisMax = defaultAxisMax.Value;
        }
		LayoutEntireGraph();
    }

    /// <summary>
    /// Performs an axis relayout now, then puts the flags back as they were, so anything already
    /// pending is redone on the next GUI pass.
    /// </summary>
    protected void LayoutEntireGraphImmediately()
    {
        LayoutFlags oldLayoutFlags = layoutFlags;
        LayoutEntireGraph();
        ProcessLayoutFlags();
        layoutFlags = oldLayoutFlags; // Restore old layout flags to force relayout next time for unrelated reasons
    }

    /// <summary>
    /// Only queues the work; ProcessLayoutFlags performs it.
    /// </summary>
    protected void LayoutEntireGraph()
    {
        layoutFlags |= LayoutFlags.AxisLabels;
    }

    /// <summary>
    /// Stores the new frame and queues both kinds of layout; nothing is measured until
    /// ProcessLayoutFlags runs.
    /// </summary>
    public virtual void Layout(Rect rect)
    {
        frame = rect;
        layoutFlags = LayoutFlags.All;
    }

    /// <summary>
    /// Lets the caller fix the label size. The Label flag is cleared, and labelRectIsReserved makes
    /// LayoutLabel and OnPostGUI skip the label from then on.
    /// </summary>
    public void ReserveSpaceForLabel(Vector2 size)
    {
        labelRectIsReserved = true;
        ClearLayoutFlag(LayoutFlags.Label);
        labelRect.size = size;
    }

    /// <summary>
    /// Measures the label text with labelStyle; only the width and height change, and the label
    /// keeps its position inside the graph.
    /// </summary>
    protected void LayoutLabel()
    {
        if (!labelRectIsReserved)
        {
            Vector2 labelSize = labelStyle.CalcSize(new GUIContent(labelText));

            labelRect.width = labelSize.x + labelIndent * 2f;
            labelRect.height = labelSize.y + labelIndent * 2f;
        }

    }

    protected Rect LabelRect
    {
        get
        {
            return labelRect;
        }
    }

    /// <summary>
    /// Width comes from the text plus padding, and height from the background texture's aspect
    /// ratio; both grow together if the height falls below minLabelHeight plus padding. Example:
    /// with a 64x32 background (ratio 2), 30-pixel text and padding 3, the label is 36x18; with
    /// minLabelHeight 20 the required 26 wins, giving 52x26. The style needs a background, which
    /// Awake loads.
    /// </summary>
    protected Vector2 CalculateXAxisLabelSize(string labelText, float minLabelHeight = 0f)
    {
        Vector2 backgroundSize = new Vector2((float)xAxisLabelStyle.normal.background.width, (float)xAxisLabelStyle.normal.background.height);
        float backgroundRatio = backgroundSize.x / backgroundSize.y;

        Vector2 labelSize = new Vector2(0f, 0f);

        float textWidth = xAxisLabelStyle.CalcSize(new GUIContent(labelText)).x;

        if (xAxisLabelHPaddingIsPercent)
        {
            // With percent padding the text fills the middle (1 - 2p) of the width; for example,
            // 40 pixels of text with p 0.1 gives 50.
            labelSize.x = textWidth / (1f - 2f * xAxisLabelPadding.x);
        }
        else
        {
            labelSize.x = textWidth + xAxisLabelPadding.x * 2f;
        }

        if (!allowXAxisLabelBackgroundShrinking && labelSize.x < backgroundSize.x)
        {
            labelSize.x = backgroundSize.x;
        }
        labelSize.y = labelSize.x / backgroundRatio;

        float requiredLabelHeight = minLabelHeight + xAxisLabelPadding.y * 2f;
        if (xAxisLabelVPaddingIsPercent)
        {
            requiredLabelHeight = minLabelHeight / (1f - 2f * xAxisLabelPadding.y);
        }

        if (labelSize.y < requiredLabelHeight)
        {
            labelSize.y = requiredLabelHeight;
            labelSize.x = labelSize.y * backgroundRatio;
        }

        return labelSize;
    }

    /// <summary>
    /// Time labels truncate the value to int. Otherwise a composite format "{0&lt;precision&gt;}"
    /// is built from Calc.GetPrecisionString, and units are appended directly with no space, unlike
    /// FormatYAxisLabel.
    /// </summary>
    protected string GetXAxisLabelText(float val)
    {
        if (timeX)
        {
            return Calc.GetTimeLabel((int)val);
        }

        string precision = Calc.GetPrecisionString((int)axisLabelPrecision.x);

        precision = "{0" + precision + "}";

        if (xAxisUnits != string.Empty)
            precision = precision + xAxisUnits;

        return string.Format(precision, val);
    }

    /// <summary>
    /// Draws the axis labels, opacity cover, title label and control grid in GUI space. GUI.enabled
    /// is switched off for the duration only when the graph is disabled and the surrounding GUI was
    /// enabled.
    /// </summary>
    protected virtual void OnPostGUI()
    {
        if (visible) // This overrides opacity
        {
            bool guiWasEnabled = GUI.enabled;
            if (guiWasEnabled && !guiEnabled)
            {
                GUI.enabled = false;
            }

            Rect rect;
            if (showAxisLabelsX)
            {
                for (int i = 0; i < axisLabelsX.Count; ++i)
                {
                    if (axisLabelsX[i].Visible)
                    {
                        rect = axisLabelsX[i].Rect;
                        rect.x += guiGraphRect.x;
                        rect.y += guiGraphRect.y;

                        GUI.Label(rect, axisLabelsX[i].Text, xAxisLabelStyle.Internal);
                    }
                }
            }

            if (showAxisLabelsY)
            {
                for (int i = 0; i < axisLabelsY.Count; ++i)
                {
                    if (axisLabelsY[i].Visible)
                    {
                        rect = axisLabelsY[i].Rect;
                        rect.x += guiGraphRect.x;
                        rect.y += guiGraphRect.y;

                        GUI.Label(rect, axisLabelsY[i].Text, yAxisLabelStyle.Internal);
                    }
                }
            }

            // For example, an opacity of 0.25 draws opacityCover at alpha 0.75 over the graph.
            if (opacity != 1.0f)
            {
                GUI.color = new Color(1f, 1f, 1f, 1.0f - opacity);
                GUI.DrawTexture(guiGraphRect, opacityCover);
            }

            if (!labelRectIsReserved)
            {
                // The label rect is relative to the graph's top-left corner in GUI space.
                GUI.BeginGroup(Calc.RectToGUI(graphRect));
                GUI.Label(labelRect, labelText, labelStyle.Internal);
                GUI.EndGroup();
            }

            controlGrid.Render();

            if (guiWasEnabled && !guiEnabled)
            {
                GUI.enabled = true;
            }
        }
    }

    /// <summary>
    /// AxisLabels is cleared before the calculation, so a flag set during it stays pending; Label
    /// is cleared after LayoutLabel.
    /// </summary>
    void ProcessLayoutFlags()
    {
        if (IsLayoutFlagSet(LayoutFlags.AxisLabels))
        {
            ClearLayoutFlag(LayoutFlags.AxisLabels);
            CalculateAndLayoutAxisLabels();
        }

        if (IsLayoutFlagSet(LayoutFlags.Label))
        {
            LayoutLabel();
            ClearLayoutFlag(LayoutFlags.Label);
        }
    }

    /// <summary>
    /// True only when every bit of flag is set, so All requires both bits.
    /// </summary>
    bool IsLayoutFlagSet(LayoutFlags flag)
    {
        return (layoutFlags & flag) == flag;
    }

    void ClearLayoutFlag(LayoutFlags flag)
    {
        layoutFlags &= ~flag;
    }

    /// <summary>
    /// Hooks for subclasses, called from OnDisable and OnEnable; they are empty in the base.
    /// </summary>
    virtual protected void OnGraphDisable()
    {
    }

    virtual protected void OnGraphEnable()
    {
    }

    void OnEnable()
    {
        OnGraphEnable();
    }

    void OnDisable()
    {
        OnGraphDisable();
    }

    /// <summary>
    /// Clamped to 0..1; a relayout is queued only when the control grid has elements, because the
    /// value is not used otherwise.
    /// </summary>
    public float ToggleAutorangeButtonPercentHeight
    {
        get
        {
            return toggleAutorangeButtonPercentHeight;
        }
        set
        {
            toggleAutorangeButtonPercentHeight = Mathf.Clamp01(value);
            if (controlGrid.ElementCount > 0)
            {
                Layout(frame);
            }
        }
    }

    /// <summary>
    /// Returns 10^value for 0 and up, and 0 for negative input. Example: 3 gives 1000, and 9 gives
    /// 10000000 * 10 * 10 = 10^9.
    /// </summary>
    static int GetPowerOfTen(int value)
    {
        if (value < 0)
        {
            return 0;
        }
        if (value < powOf10Table.Length)
        {
            return powOf10Table[value];
        }
        int res = powOf10Table[powOf10Table.Length - 1];
        for (int i = powOf10Table.Length; i <= value; i++)
        {
            res *= 10;
        }
        return res;
    }

    /// <summary>
    /// Builds a Y label by splitting the value into an integer part and the fraction scaled by
    /// 10^precision and rounded, then padding the fraction with leading zeros. Examples at
    /// precision 2: 3.05 gives "3.05", 1.999 gives "2.00" and -0.5 gives "-0.50". Units follow
    /// after a space.
    /// </summary>
    protected string FormatYAxisLabel(float value)
    {
        // Round to the N'th digit according to the precision
        int integralPart;
        int mantissa;
        int precision = Mathf.FloorToInt(axisLabelPrecision.y);
        int mantissaTenPower = GetPowerOfTen(precision);
        if (value < 0)
        {
            // For negatives the integer part rounds toward zero, and the fraction is taken as a
            // positive amount.
            integralPart = Mathf.CeilToInt(value);
            mantissa = Mathf.RoundToInt((integralPart - value) * mantissaTenPower);
            // Rounding the fraction can reach the full 10^precision, as 0.999 * 100 rounds to 100;
            // that case carries into the integer part.
            if (mantissa >= mantissaTenPower)
            {
                mantissa = 0;
                --integralPart;
            }
        }
        else
        {
            integralPart = Mathf.FloorToInt(value);
            mantissa = Mathf.RoundToInt((value - (float)integralPart) * mantissaTenPower);
            if (mantissa >= mantissaTenPower)
            {
                mantissa = 0;
                ++integralPart;
            }
        }
        StringBuilder label = new StringBuilder();
        // An integer part of 0 carries no sign of its own, so the minus is added here when a
        // negative value has a nonzero fraction.
        if (value < 0 && integralPart == 0 && mantissa != 0)
        {
            label.Append('-');
        }
        label.Append(integralPart);
        if (mantissa != 0)
        {
            label.Append('.');
            String mantissaString = mantissa.ToString();
            // Leading zeros keep the digits in place: a fraction of 5 at precision 2 becomes "05".
            if (mantissaString.Length < precision)
            {
                label.Append('0', precision - mantissaString.Length);
            }
            label.Append(mantissaString);
        }
        else
        {
            // A zero fraction still prints the requested zeros, as in "2.00"; at precision 0 only
            // the integer is printed.
            if (precision > 0)
            {
                label.Append('.');
                label.Append('0', precision);
            }
        }

        if (!string.IsNullOrEmpty(yAxisUnits))
        {
            label.Append(' ');
            label.Append(yAxisUnits);
        }
        return label.ToString();
    }

    /// <summary>
    /// Runs when the autorange button is clicked; the base does nothing.
    /// </summary>
    protected virtual void OnToggleAutoRangeButtonPressed()
    {

    }

    /// <summary>
    /// Passed as CanShowLabelAt for the Y axis; the base allows every value.
    /// </summary>
    protected virtual bool CanShowYAxisLabel(float labelValue)
    {
        return true;
    }

    private float? yAxisRangeMidpoint;

    /// <summary>
    /// Passed to the Y axis parameters as RangeMidpoint; a change queues an axis relayout.
    /// </summary>
    public float? YAxisRangeMidpoint
    {
        get
        {
            return yAxisRangeMidpoint;
        }
        set
        {
            if (yAxisRangeMidpoint != value)
            {
                yAxisRangeMidpoint = value;
                LayoutEntireGraph();
            }
        }
    }

    private GraphSiteUtils.AxisParameters? yAxisParametersInternal;

    /// <summary>
    /// Built from the current fields on first read and then cached. CalculateAndLayoutAxisLabels
    /// and CalculateYAxisLabelSize clear the cache to force a rebuild, and the former stores its
    /// laid-out result back through the private setter.
    /// </summary>
    protected GraphSiteUtils.AxisParameters YAxisParameters
    {
        get
        {
            if (this.yAxisParametersInternal != null)
            {
                return this.yAxisParametersInternal.Value;
            }
            // The first Y label shows only when the outermost labels are enabled and the X label
            // on the same side as the Y axis is hidden; the last Y label needs only the outermost
            // flag.
            this.yAxisParametersInternal = new GraphSiteUtils.AxisParameters
            {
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
                LabelPrecision = Mathf.FloorToInt(axisLabelPrecision.y),
                IntermediaryLabelsVisible = showAxisLabelsY,
                FirstLabelVisible = showAxisLabelsY && yAxisUttermostLabelsShown && ((showYAxisLabelsOnTheRight && !showRightmostXAxisLabel) || (!showYAxisLabelsOnTheRight && !showLeftmostXAxisLabel)),
                LastLabelVisible = showAxisLabelsY && yAxisUttermostLabelsShown,
                LabelExtraPixelSpacing = 4f,
                RangeMidpoint = yAxisRangeMidpoint,
                AxisFlipped = yAxisFlipped
            };

            return this.yAxisParametersInternal.Value;
        }
        private set
        {
            this.yAxisParametersInternal = value;
        }
    }

    /// <summary>
    /// Allows the first and last Y labels to show; see YAxisParameters.
    /// </summary>
    bool yAxisUttermostLabelsShown = true;

    public bool YAxisUttermostLabelsShown
    {
        get
        {
            return yAxisUttermostLabelsShown;
        }
        set
        {
            if (yAxisUttermostLabelsShown != value)
            {
                yAxisUttermostLabelsShown = value;
                LayoutEntireGraph();
            }
        }
    }

    /// <summary>
    /// Passed to the Y axis as AxisFlipped; a change queues an axis relayout.
    /// </summary>
    bool yAxisFlipped;

    public virtual bool YAxisFlipped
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
                LayoutEntireGraph();
            }
        }
    }

    private GraphSiteUtils.AxisParameters? xAxisParametersInternal;

    /// <summary>
    /// Cached the same way as YAxisParameters. The X axis asks for two intermediary grid lines
    /// where Y asks for one, and uses precision 0 for time labels.
    /// </summary>
    protected GraphSiteUtils.AxisParameters XAxisParameters
    {
        get
        {
            if (this.xAxisParametersInternal != null)
            {
                return this.xAxisParametersInternal.Value;
            }

            this.xAxisParametersInternal = new GraphSiteUtils.AxisParameters
            {
                AxisMin = axisMin.x,
                AxisMax = axisMax.x,
                AxisPlacement = GraphSiteUtils.AxisPlacement.HorizontalBottom,
                NumIntermediaryGridLines = 2,
                FormatLabel = GetXAxisLabelText,
                CanShowLabelAt = v => true,
                LabelStyle = xAxisLabelStyle,
                LabelPaddingX = xAxisLabelPadding.x,
                LabelPaddingXIsPercent = xAxisLabelHPaddingIsPercent,
                LabelPaddingY = xAxisLabelPadding.y,
                LabelPaddingYIsPercent = xAxisLabelVPaddingIsPercent,
                LabelBackgroundShrinkingAllowed = allowXAxisLabelBackgroundShrinking,
                LabelPrecision = timeX ? 0 : Mathf.FloorToInt(axisLabelPrecision.x),
                IntermediaryLabelsVisible = showAxisLabelsX,
                FirstLabelVisible = showAxisLabelsX && showLeftmostXAxisLabel,
                LastLabelVisible = showAxisLabelsX && showRightmostXAxisLabel,
                LabelExtraPixelSpacing = 4f
            };

            return this.xAxisParametersInternal.Value;
        }
        private set
        {
            this.xAxisParametersInternal = value;
        }
    }

    /// <summary>
    /// Subclasses may ask for extra control-panel room given the width left for it; a positive
    /// height makes layout reserve it and gives ControlPanelRect a size.
    /// </summary>
    protected virtual Vector2 GetControlPanelExtraSizeForWidth(float width)
    {
        return Vector2.zero;
    }

    /// <summary>
    /// Fits the graph rect inside frame and lays out everything in it. The steps run in order:
    /// measure labels, size the button grid, trim the margins for labels and buttons, let a
    /// subclass enlarge the panel, store the rects, lay out labels and grid lines in graph-local
    /// space, hide X labels that overlap Y labels, then place the panel.
    /// </summary>
    protected virtual void CalculateAndLayoutAxisLabels()
    {
        Rect rect = Calc.RectToGUI(frame);

        //
        // Precalculate parameters for both axises:
        //
        this.yAxisParametersInternal = null;
        // The cache was just cleared, so this rebuilds the parameters from the current fields
        // before measuring.
        GraphSiteUtils.AxisParameters yAxisParams = this.YAxisParameters;
        yAxisParams.GraphBounds = rect;
        GraphSiteUtils.PreCalculateAxisLabels(ref yAxisParams, axisLabelsY);
        yAxisMaxLabelSize = yAxisParams.FixedLabelPixelSize;

        this.xAxisParametersInternal = null;
        GraphSiteUtils.AxisParameters xAxisParams = this.XAxisParameters;
        xAxisParams.GraphBounds = rect;
        GraphSiteUtils.PreCalculateAxisLabels(ref xAxisParams, axisLabelsX);
        xAxisMaxLabelSize = xAxisParams.FixedLabelPixelSize;

        //
        // We may have a button attempting to put its graph offscreen.  Adjust this graph's frame size to account for this.
        //
        Vector2 buttonSize = Vector2.zero;
        Vector2 buttonOrigin = Vector2.zero;
        float buttonPadding = 0f;
        // This value is "added" to buttonPadding to adjust the border between the graph and the button panel (somewhat)
        float legacyExcessWhitespaceAdjustment = 3f;
        // The grid gets the full frame width and a fraction of its height, doubled with a fixed
        // column count. Example: a frame height of 500 at the default 0.08 gives 40 pixels, or 80
        // with fixed columns. With buttons present, the gap becomes 5 pixels and the 3-pixel
        // adjustment drops to 0.
        if (controlGrid.ElementCount > 0)
        {
            float buttonHeight = toggleAutorangeButtonPercentHeight;
            if (controlGrid.ColumnFixedCount != 0)
            {
                buttonHeight *= 2f; // Otherwise height would become too small to fit two lines of text
            }
            Vector2 newFrameSize = new Vector2(frame.width, buttonHeight * frame.height);
            controlGrid.FrameSize = newFrameSize;
            Rect autorangeFrame = controlGrid.Bounds;
            Vector2 autorangeSize = autorangeFrame.size;
            buttonSize.y = autorangeSize.y;
            buttonSize.x = autorangeSize.x;
            buttonPadding = 5;
            legacyExcessWhitespaceAdjustment = 0;
        }

        // Initial button placement at the frame's right edge, with the width left of it; these
        // values stand if no labels are shown.
        buttonOrigin.x = rect.x + rect.width - buttonSize.x;
        float maxButtonWidth = buttonOrigin.x - buttonPadding - rect.x;
        // Starts empty, and gets a size only when a subclass asks for extra panel height.
        Rect controlPanelGUIRect = default(Rect);
        controlPanelGUIRect.x = rect.x;
        controlPanelGUIRect.y = 0f;
        controlPanelGUIRect.width = 0;
        controlPanelGUIRect.height = 0;

        // Layout X and Y axis labelss
        float yAbove = 0;
        // With no labels on either axis, only the button strip is reserved above the graph (else
        // branch).
        if (showAxisLabelsX || showAxisLabelsY)
        {
            // Top margin: half a Y label height when the last Y label is visible, or the button
            // height plus padding if that is larger. Example: a label height of 20 with a 40-pixel
            // grid gives max(10, 45) = 45.
            if (yAxisParams.LastLabelVisible)
            {
                float yLabelHeightExtra = Mathf.Max(yAxisMaxLabelSize.y / 2f, (buttonSize.y + buttonPadding));
                rect.y += yLabelHeightExtra;
                rect.height -= yLabelHeightExtra;
                yAbove += yLabelHeightExtra;
            }
            else
            {
                float yBelow = buttonSize.y + buttonPadding;
                rect.y += yBelow;
                rect.height -= yBelow;
                yAbove += yBelow;
            }

            // Bottom margin: half the tallest label sitting on the bottom edge, whether X labels,
            // the first Y label or both.
            if (xAxisParams.FirstLabelVisible || xAxisParams.IntermediaryLabelsVisible || xAxisParams.LastLabelVisible)
            {
                if (yAxisParams.FirstLabelVisible)
                {
                    rect.height -= Mathf.Max(yAxisMaxLabelSize.y, xAxisMaxLabelSize.y) / 2f;
                }
                else
                {
                    rect.height -= (xAxisMaxLabelSize.y) / 2f;
                }
            }
            else
            {
                if (yAxisParams.FirstLabelVisible)
                {
                    rect.height -= yAxisMaxLabelSize.y / 2f;
                }
            }

            // Left margin: half the widest label at the left edge. With Y on the left, that covers
            // the Y labels and the first X label if shown; otherwise only the first X label
            // counts.
            if (yAxisParams.AxisPlacement == GraphSiteUtils.AxisPlacement.VerticalLeft)
            {
                // Any of the side labels shown?
                if (yAxisParams.FirstLabelVisible || yAxisParams.IntermediaryLabelsVisible || yAxisParams.LastLabelVisible)
                {
                    if (xAxisParams.FirstLabelVisible)
                    {
                        rect.x += Mathf.Max(yAxisMaxLabelSize.x, xAxisMaxLabelSize.x) / 2f;
                        rect.width -= Mathf.Max(yAxisMaxLabelSize.x, xAxisMaxLabelSize.x) / 2f;
                    }
                    else
                    {
                        rect.x += yAxisMaxLabelSize.x / 2f;
                        rect.width -= yAxisMaxLabelSize.x / 2f;
                    }
                }
                else if (xAxisParams.FirstLabelVisible)
                {
                    rect.x += xAxisMaxLabelSize.x / 2f;
                    rect.width -= xAxisMaxLabelSize.x / 2.0f;
                }
            }
            else if (xAxisParams.FirstLabelVisible)
            {
                rect.x += xAxisMaxLabelSize.x / 2f;
                rect.width -= xAxisMaxLabelSize.x / 2.0f;
            }

            // Right margin likewise, using the last X label instead of the first; only the width
            // shrinks, because the origin is on the left.
            if (yAxisParams.AxisPlacement == GraphSiteUtils.AxisPlacement.VerticalRight)
            {
                // Any of the side labels shown?
                if (yAxisParams.FirstLabelVisible || yAxisParams.IntermediaryLabelsVisible || yAxisParams.LastLabelVisible)
                {
                    if (xAxisParams.LastLabelVisible)
                    {
                        rect.width -= Mathf.Max(yAxisMaxLabelSize.x, xAxisMaxLabelSize.x) / 2f;
                    }
                    else
                    {
                        rect.width -= yAxisMaxLabelSize.x / 2f;
                    }
                }
                else if (xAxisParams.LastLabelVisible)
                {
                    rect.width -= xAxisMaxLabelSize.x / 2.0f;
                }
            }
            else if (xAxisParams.LastLabelVisible)
            {
                rect.width -= xAxisMaxLabelSize.x / 2.0f;
            }

            // Button position and available width are recomputed from the trimmed rect.
            buttonOrigin.x = rect.x + rect.width - buttonSize.x;
            maxButtonWidth = buttonOrigin.x - buttonPadding - rect.x;
            controlPanelGUIRect.x = rect.x;

            // We may need to adjust the size of the graph depending on whether the last Y axis label sticks outside of the original frame.
            // if this happens, we want to change our width to 'push' the axis label back in, but we should really be doing so by changing
            // our x axis label, since we can be 'on the right' leaning outwards from both ways
            if (yAxisParams.AxisPlacement == GraphSiteUtils.AxisPlacement.VerticalRight)
            {
                // With the last Y label on the right, the buttons move left of half that label's
                // width plus padding.
                if (yAxisParams.LastLabelVisible)
                {
                    buttonOrigin.x = rect.x + rect.width - (yAxisMaxLabelSize.x / 2f) - (buttonSize.x + buttonPadding);
                    maxButtonWidth = buttonOrigin.x - buttonPadding - legacyExcessWhitespaceAdjustment - rect.x;
                }
            }
            else if (yAxisParams.AxisPlacement == GraphSiteUtils.AxisPlacement.VerticalLeft && yAxisParams.LastLabelVisible)
            {
                // With the last Y label on the left, the control panel starts past it instead of
                // the buttons moving.
                controlPanelGUIRect.x = rect.x + (yAxisMaxLabelSize.x / 2f) + legacyExcessWhitespaceAdjustment + buttonPadding;
                maxButtonWidth = buttonOrigin.x - buttonPadding - controlPanelGUIRect.x;
            }
        }
        else
        {
            // Without axis labels we move our rect down off the button and reduce our height
            float yBelow = buttonSize.y + buttonPadding;
            rect.y += yBelow;
            rect.height -= yBelow;
            yAbove += yBelow;
        }

        // Called on every layout; the base returns zero, which leaves the panel rect empty.
        Vector2 controlPanelExtraSize = GetControlPanelExtraSizeForWidth(maxButtonWidth);

        // Any extra height beyond what is already reserved above the graph pushes the graph down.
        // Example: an extra height of 60, adjustment 0 and 45 already reserved push it down 15.
        // The panel then runs from its left edge to the buttons' right edge and sits just above
        // the graph.
        if (controlPanelExtraSize.y > 0f) {
            float offsetByExtraHeight = controlPanelExtraSize.y + legacyExcessWhitespaceAdjustment - yAbove;
            if (offsetByExtraHeight > 0f) {
                rect.y += offsetByExtraHeight;
                rect.height -= offsetByExtraHeight;
            }

            controlPanelGUIRect.width = buttonOrigin.x + buttonSize.x - controlPanelGUIRect.x;
            controlPanelGUIRect.height = Mathf.Max(buttonSize.y, controlPanelExtraSize.y);
            controlPanelGUIRect.y = rect.y - legacyExcessWhitespaceAdjustment - buttonPadding - controlPanelGUIRect.height;
        }

        // The buttons end buttonPadding above the graph's top edge.
        buttonOrigin.y = rect.y - (buttonSize.y + buttonPadding);

        guiGraphRect = rect;
        graphRect = Calc.GUIToRect(guiGraphRect);

        // Graph-local bounds for label layout: x starts at 0, and y starts at the height with a
        // negative height.
        rect.x = 0;
        rect.y = rect.height;
        rect.height = -rect.height;


        //
        // Layout the axis labels using already known graph bounds:
        //
        yAxisParams.GraphBounds = rect; // Use the correctly calculated bounds
        // Y stripes and grid lines come from the freshly laid-out Y labels, and X grid lines from
        // the X labels; X gets no stripes.
        GraphSiteUtils.CalculateAndLayoutAxisLabels(ref yAxisParams, axisLabelsY);
        GraphSiteUtils.CalculateAndlayoutIntermediaryGridStripes(yAxisParams, this.axisLabelsY, yAxisIntermediaryGridStripes);
        GraphSiteUtils.CalculateAndlayoutIntermediaryGridLines(yAxisParams, this.axisLabelsY, yAxisIntermediaryGridLines);

        xAxisParams.GraphBounds = rect; // Use the correctly calculated bounds
        GraphSiteUtils.CalculateAndLayoutAxisLabels(ref xAxisParams, axisLabelsX);
        GraphSiteUtils.CalculateAndlayoutIntermediaryGridLines(xAxisParams, this.axisLabelsX, xAxisIntermediaryGridLines);

        // Cache the calculated axis parameters
        this.YAxisParameters = yAxisParams;
        this.XAxisParameters = xAxisParams;

        // X axis labels may be right-aligned with Y axis labels, in that case we need to recheck whether to those labels that intersect with axis labels
        for (int i = 0; i < axisLabelsX.Count; i++)
        {
            // A copy of the struct, so the hidden flag takes effect only once it is written back
            // into the list. Only X labels are hidden on overlap, so Y labels take priority.
            AxisLabel xLabel = axisLabelsX[i];
            if (!xLabel.Visible)
            {
                continue;
            }
            // Check intersection only for visible axis labels on Y axis
            for (int j = 0; j < axisLabelsY.Count; j++)
            {
                AxisLabel yLabel = axisLabelsY[j];

                if (yLabel.Visible && GraphSiteUtils.AxisLabelsIntersect(xAxisParams, xLabel, yAxisParams, yLabel))
                {
                    xLabel.Visible = false;
                    axisLabelsX[i] = xLabel;
                    break;
                }
            }
        }

        // Handle control panel configuration
        if (controlGrid.ElementCount > 0)
        {
            // The grid's lower-right anchor, set in OnAwake, goes to the lower-right of the button
            // area.
            controlGrid.AnchorOrigin = new Vector2(buttonOrigin.x + buttonSize.x, buttonOrigin.y + buttonSize.y);
        }
        // Converted to Rect space, like graphRect.
        controlPanelRect = Calc.GUIToRect(controlPanelGUIRect);

        if(BoundsChanged != null)
        {
            StartCoroutine(InvokeBoundsChanged());
        }
    }
    /// <summary>
    /// Measures a Y label with the parameters rebuilt from the current fields; clearing the cache
    /// first means style or precision changes are taken into account.
    /// </summary>
    protected void CalculateYAxisLabelSize(String labelText, ref Rect labelRect)
    {
        this.yAxisParametersInternal = null;
        GraphSiteUtils.CalculateAxisLabelSize(this.YAxisParameters, labelText, ref labelRect);
    }

    public GameObject GameObject {
        get { return gameObject; }
    }

    /// <summary>
    /// Drawn over guiGraphRect at alpha 1 - opacity by OnPostGUI while opacity differs from 1.
    /// </summary>
    protected Texture opacityCover;
}
