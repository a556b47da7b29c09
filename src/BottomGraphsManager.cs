/*
 * Builds and drives a strip of graphs along the bottom of the view: a grid, a top line graph, one
 * or two bottom line graphs, a slider graph, and four number and unit labels. These are drawn
 * either to the screen or to an assigned render texture. Awake creates and configures the child
 * components, and Update pulls numbers from link properties and re-runs Layout whenever the
 * layoutFlags field or a screen-size change asks for it. The link-property provider setter binds
 * graphs and labels to data sources and subscribes to their update events; OnDestroy removes those
 * subscriptions. Grid and line graphs are drawn by the nested PostRender component on the graph
 * camera, while text, buttons and graph GUI parts are drawn in OnGUI. VisibleHeightPercent slides
 * the whole strip vertically by a pixel offset that ApplyPixelOffset adds to every child
 * rectangle.
 */
using System;
using System.Linq;
using TeldeTix;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.UnityEngine;
using UnityEngine.XR;

public class BottomGraphsManager : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Assigned to GUI.depth at the start of each OnGUI pass; Unity draws scripts with a lower
    /// depth on top of those with a higher one.
    /// </summary>
    public const int GUIDepth = 301;

    /// <summary>
    /// Each event signature passes the manager itself, so handlers can read its new state straight
    /// from the sender.
    /// </summary>
    public delegate void LayoutChangedDelegate(BottomGraphsManager sender);
    public delegate void VisibleHeightPercentChangedDelegate(BottomGraphsManager sender);
    public delegate void EnablednessChangedDelegate(BottomGraphsManager sender);
    /// <summary>
    /// Generic over the provider's key type; the events below use only the GenericLinkProperty
    /// form.
    /// </summary>
    public delegate void AttachedToLinkPropertyProviderDelegate<T>(BottomGraphsManager sender, ILinkPropertyProvider<T> linkPropertyProvider);
    public delegate void DetachedFromLinkPropertyProviderDelegate<T>(BottomGraphsManager sender, ILinkPropertyProvider<T> linkPropertyProvider);
    /// <summary>
    /// Dirty bits for layout work that Update still has to do. All, with every bit set, asks for a
    /// full Layout; each single bit asks only for one numbers column to be placed again. Update
    /// tests for a full Layout with == All, so a value with only some bits set never triggers one.
    /// </summary>
    [Flags]
    private enum LayoutFlags : uint
    {
        /// <summary>
        /// Set when the top number or its units text changes, so that only the top column is placed
        /// again.
        /// </summary>
        TopGraphNumberArea    = 0x01,
        BottomGraphNumberArea = 0x02,
        /// <summary>
        /// Setting this anywhere (it is also the initial value) makes the next Update, GUIRect or
        /// SliderGraphRect read run a full Layout.
        /// </summary>
        All                   = 0xffffffffu
    }

    /// <summary>
    /// Raised at the end of ApplyPixelOffset, so it fires after every full Layout and after every
    /// visible-height change.
    /// </summary>
    public event LayoutChangedDelegate LayoutChanged;
    /// <summary>
    /// Raised only when the clamped new value differs from the old one by more than
    /// Mathf.Approximately allows.
    /// </summary>
    public event VisibleHeightPercentChangedDelegate VisibleHeightPercentChanged;
    /// <summary>
    /// Raised from both OnEnable and OnDisable; handlers read the sender's enabled state to tell
    /// which one happened.
    /// </summary>
    public event EnablednessChangedDelegate EnablednessChanged;
    /// <summary>
    /// Raised by the provider setter after the new provider is bound and subscribed, and after the
    /// detach event for the old provider.
    /// </summary>
    public event AttachedToLinkPropertyProviderDelegate<GenericLinkProperty> AttachedToGenericLinkPropertyProvider;
    public event DetachedFromLinkPropertyProviderDelegate<GenericLinkProperty> DetachedFromGenericLinkPropertyProvider;

    /// <summary>
    /// Created in Awake on the camera's object; drawn by PostRender, with its GUI parts drawn from
    /// OnGUI.
    /// </summary>
    private TeldeTix.LineGraph                topGraph;
    private TeldeTix.LineGraph                bottomGraph;
    /// <summary>
    /// Created only when Awake's device or feedback check succeeds, so every use is null-guarded.
    /// </summary>
    private TeldeTix.LineGraph                bottomGraphSecondary;
    private TeldeTix.LineGraphGrid            graphGrid;
    private TeldeTix.SliderGraph              sliderGraph;
    /// <summary>
    /// Exists only while UsesOrdinaryBackgroundForLineGraphs is true; while it exists the grid
    /// stops drawing its own background.
    /// </summary>
    private TeldeTix.Compat.UnityEngine.GUITexture graphBackgroundTexture;
    /// <summary>
    /// Loaded lazily by Layout. IsPacerGraphVisible clears it so that the background matching the
    /// new visibility is loaded.
    /// </summary>
    private UnityEngine.Texture               numbersBackgroundTexture;
    /// <summary>
    /// In GUI coordinates, with y counted down from the top, as the flip in Layout shows.
    /// </summary>
    private UnityEngine.Rect                  numbersBackgroundTextureRect;
    private GUIText                           topNumberText;
    private GUIText                           bottomNumberText;
    private GUIText                           topNumberUnitsText;
    private GUIText                           bottomNumberUnitsText;
    /// <summary>
    /// Share of the standard width given to the numbers column; hrvPercentX is the slider's share
    /// and the line graphs take the rest: 1 - (0.145 + 0.371) = 0.484.
    /// </summary>
    private const float                       numbersPercentX       = 0.145f;
    /// <summary>
    /// The numbers are right-anchored at this fraction of the column width in from its right edge;
    /// for a 148 px column that is 14.8 px.
    /// </summary>
    private float                             numbersRightMarginPercent = 0.1f;
    private UnityEngine.Rect                  sliderGraphRect;
    private float                             hrvPercentX           = 0.371f;
    /// <summary>
    /// Numbers-column height, and so the whole strip height, as a share of the standard height; the
    /// NumbersPercentY setter schedules a full Layout.
    /// </summary>
    private float                             numbersPercentY       = 0.2f;
    /// <summary>
    /// Last Screen size seen by CheckScreenSizeChanged. Both start at 0, so the first check without
    /// a target texture reports a change.
    /// </summary>
    private int                               screenWidth;
    private int                               screenHeight;
    /// <summary>
    /// Update compares this with the user's current feedback type and calls Configure when they
    /// differ.
    /// </summary>
    private string                            lastFeedbackType;
    /// <summary>
    /// Screen area of the strip in GUI coordinates, returned by GUIRect.
    /// </summary>
    private UnityEngine.Rect                  guiRect               = new UnityEngine.Rect(0, 0, 0, 0);
    /// <summary>
    /// Style for the plus and minus buttons; Layout sets its font size and
    /// TryLayoutBottomGraphNumberArea measures the glyphs with it.
    /// </summary>
    private GUIStyle                          plusMinusButtonStyle  = new GUIStyle();
    /// <summary>
    /// Button rectangles in GUI coordinates, placed by TryLayoutBottomGraphNumberArea and moved by
    /// ApplyPixelOffset.
    /// </summary>
    private UnityEngine.Rect                  plusRect              = new UnityEngine.Rect(0, 0, 0, 0);
    private UnityEngine.Rect                  minusRect             = new UnityEngine.Rect(0, 0, 0, 0);
    /// <summary>
    /// Source of every link property used here; assigned only through the
    /// GenericLinkPropertyProvider setter.
    /// </summary>
    private ILinkPropertyProvider<GenericLinkProperty> genericLinkPropertyProvider;
    /// <summary>
    /// Its Data string is copied into topNumberText in Update.
    /// </summary>
    private ILinkProperty                     topGraphNumberLinkProperty;
    /// <summary>
    /// Its NonRangedResult, rounded to tenths, becomes the bottom number in Update.
    /// </summary>
    private ILinkProperty                     secondsPerBreathLinkProperty;
    /// <summary>
    /// Also handed to the slider graph as its data source.
    /// </summary>
    private ILinkProperty                     percentToTargetLinkProperty;
    /// <summary>
    /// While true, Update and the label handler keep existing texts and replace only empty ones. It
    /// can be set before Awake, and Awake then replays the pause.
    /// </summary>
    private bool                              isPaused              = false;
    /// <summary>
    /// Cached inverse of the user's breaths-per-minute setting; when it drifts, Update swaps the
    /// units label and re-places the bottom column.
    /// </summary>
    private bool                              isSecondsPerBreath    = true;
    /// <summary>
    /// Supplies the standard and extra widths that Layout turns into rectangles; never null after
    /// Awake or the setter.
    /// </summary>
    private ILayoutDimensionsProvider         layoutDimensionsProvider;
    /// <summary>
    /// Starts at All so that the first Update runs a full Layout.
    /// </summary>
    private LayoutFlags                       layoutFlags           = LayoutFlags.All;
    /// <summary>
    /// Numbers column in bottom-up coordinates, with its origin at the strip's bottom-left; GUI
    /// rectangles are derived from it as ScreenHeight - (y + height).
    /// </summary>
    private UnityEngine.Rect                  graphNumbersRect;
    /// <summary>
    /// Horizontal inset from the column's right edge, used for the numbers, and from its left edge,
    /// used for the minus button.
    /// </summary>
    private float                             graphNumbersMarginX;
    /// <summary>
    /// Camera that clears nothing and renders no layers; it exists to host PostRender's
    /// OnPostRender hook and to carry the target texture.
    /// </summary>
    private UnityEngine.Camera                graphingCamera;
    /// <summary>
    /// Remembered so that OnEnable can restore the grid's enabled state after OnDisable has turned
    /// it off.
    /// </summary>
    private bool                              gridVisible           = true;
    private bool                              gridBackgroundClear   = false;
    /// <summary>
    /// The grid's own color, saved when the first GridColor override is applied and restored, then
    /// cleared, when the override is set back to null.
    /// </summary>
    private UnityEngine.Color?                defaultGridColor      = null;
    /// <summary>
    /// An override requested before Awake created the grid; Awake replays it through GridColor and
    /// clears it.
    /// </summary>
    private UnityEngine.Color?                initialGridColor      = null;
    /// <summary>
    /// Thickness values set before Awake; Awake applies each one to its component once that
    /// component exists.
    /// </summary>
    private int?                              gridLineThickness     = null;
    private int?                              topGraphLineThickness = null;
    private int?                              bottomGraphLineThickness = null;
    /// <summary>
    /// Camera-side component that renders the grid and the line graphs after the camera has drawn.
    /// </summary>
    private PostRender                        postRender;
    /// <summary>
    /// Rebuilt whenever TargetTexture changes, so fonts are sized for the texture or for the
    /// screen.
    /// </summary>
    private FontProvider                      fontProvider;
    /// <summary>
    /// When null, OnGUI leaves GUI.color unchanged and children get null as their content color.
    /// </summary>
    private UnityEngine.Color?                contentColor          = null;
    /// <summary>
    /// Saved on a Repaint in BeginRenderTextureGUI and put back by EndRenderTextureGUI.
    /// </summary>
    private UnityEngine.RenderTexture         previousActiveTexture = null;
    /// <summary>
    /// Fraction of the strip that is visible, from 0 to 1; 1 means the strip sits at its laid-out
    /// position.
    /// </summary>
    private float                             visibleHeightPercent  = 1.0f;
    /// <summary>
    /// Vertical offset last applied to the whole strip, guiRect.height * (visibleHeightPercent -
    /// 1), so it is never positive; for a height of 153 and 0.5 it is -76.5.
    /// </summary>
    private float                             currentPixelOffset    = 0.0f;
    /// <summary>
    /// Local half of IsSliderLabelsVisible; the getter also requires the slider's own flag.
    /// </summary>
    private bool                              isSliderLabelsVisible = true;
    /// <summary>
    /// Controls the bottom graphs, the bottom number and its units, the top graph height and which
    /// numbers background is loaded.
    /// </summary>
    private bool                              isPacerGraphVisible = true;

    /// <summary>
    /// Unity creates components through AddComponent or scene loading, so the private constructor
    /// only stops other code from calling new.
    /// </summary>
    private BottomGraphsManager() { }

    /// <summary>
    /// The getter reads the camera, so both accessors are usable only after Awake has created it.
    /// The setter switches the render path, rebuilds the font provider and pushes the new size to
    /// every child that already exists.
    /// </summary>
    public UnityEngine.RenderTexture TargetTexture
    {
        get { return graphingCamera.targetTexture; }
        set
        {
            graphingCamera.targetTexture = value;
            // Same effect as assigning All: schedules a full relayout for the new target size.
            layoutFlags |= LayoutFlags.All;

            // A null texture gives 0; the default layout provider treats a non-positive size as
            // unset and falls back to the live Screen size.
            int width  = value == null ? 0 : value.width;
            int height = value == null ? 0 : value.height;

            // Stays null when rendering to the screen, so the font provider then sizes text from
            // the screen.
            FontProvider.ScreenFixedSize? screenFixedSize = null;
            if (value != null)
            {
                graphingCamera.renderingPath = UnityEngine.RenderingPath.DeferredLighting;
                screenFixedSize = new FontProvider.ScreenFixedSize
                {
                    Width  = value.width,
                    Height = value.height
                };
            }
            else
            {
                graphingCamera.renderingPath = UnityEngine.RenderingPath.UsePlayerSettings;
            }

            // A fresh provider is built on every assignment and handed to the texts below, so any
            // that were created earlier pick up the new sizing.
            this.fontProvider = new DinFontProvider(screenFixedSize);

            if (topNumberText != null)
            {
                topNumberText.ScreenWidth    = width;
                topNumberText.ScreenHeight   = height;
                topNumberText.FontProvider   = fontProvider;
            }
            if (bottomNumberText != null)
            {
                bottomNumberText.ScreenWidth    = width;
                bottomNumberText.ScreenHeight   = height;
                bottomNumberText.FontProvider   = fontProvider;
            }
            if (topNumberUnitsText != null)
            {
                topNumberUnitsText.ScreenWidth  = width;
                topNumberUnitsText.ScreenHeight = height;
                topNumberUnitsText.FontProvider = fontProvider;
            }
            if (bottomNumberUnitsText != null)
            {
                bottomNumberUnitsText.ScreenWidth  = width;
                bottomNumberUnitsText.ScreenHeight = height;
                bottomNumberUnitsText.FontProvider = fontProvider;
            }
            // The slider keeps its own fixed-size struct, so the font provider's size is copied
            // field by field; null means it follows the screen.
            if (sliderGraph != null)
            {
                if (screenFixedSize.HasValue)
                {
                    sliderGraph.ScreenFixedSize = new TeldeTix.SliderGraph.ScreenSize
                    {
                        Width  = screenFixedSize.Value.Width,
                        Height = screenFixedSize.Value.Height
                    };
                }
                else
                {
                    sliderGraph.ScreenFixedSize = null;
                }
            }
            if (graphGrid != null)
            {
                graphGrid.ScreenHeight = height;
            }

            // Size 13 matches the label font that Awake gives the line graphs.
            Font labelFont = fontProvider.GetFont(13);

            if (topGraph != null)
            {
                topGraph.ScreenHeight = height;
                topGraph.LabelFont    = labelFont;
            }
            if (this.bottomGraph != null)
            {
                bottomGraph.ScreenHeight = height;
                bottomGraph.LabelFont    = labelFont;
            }
            if (this.bottomGraphSecondary != null)
            {
                bottomGraphSecondary.ScreenHeight = height;
                bottomGraphSecondary.LabelFont    = labelFont;
            }

            // Setting the sizes marks the default provider as needing a recalculation, which
            // Layout then performs.
            layoutDimensionsProvider.ScreenWidth  = width;
            layoutDimensionsProvider.ScreenHeight = height;
        }
    }

    /// <summary>
    /// The value is always stored, but it reaches the grid only while this manager is enabled and
    /// active; otherwise OnEnable applies it later.
    /// </summary>
    public bool GridVisible
    {
        get { return this.gridVisible; }
        set
        {
            gridVisible = value;
            if (this.graphGrid != null && this.enabled && this.gameObject.activeSelf && this.gameObject.activeInHierarchy)
            {
                graphGrid.enabled = value;
            }
        }
    }

    /// <summary>
    /// The grid draws its own background only when there is no separate background texture and the
    /// background is not clear; the same rule is used in Awake and in
    /// UsesOrdinaryBackgroundForLineGraphs.
    /// </summary>
    public bool GridBackgroundClear
    {
        get { return gridBackgroundClear; }
        set
        {
            gridBackgroundClear = value;
            if (graphBackgroundTexture != null)
            {
                graphBackgroundTexture.enabled = !gridBackgroundClear;
            }
            if (graphGrid != null)
            {
                graphGrid.drawBackground = (graphBackgroundTexture == null &&
                                            !gridBackgroundClear);
            }
        }
    }

    /// <summary>
    /// The getter returns null until the grid exists. Setting a color pins the grid's content color
    /// to white so the override shows unchanged, and null undoes that.
    /// </summary>
    public UnityEngine.Color? GridColor
    {
        get
        {
            return graphGrid == null ?
                   (UnityEngine.Color?)null :
                   graphGrid.lineColor;
        }
        set
        {
            // Restores only when an override was actually applied, so repeated nulls do nothing
            // after the first one.
            if (!value.HasValue)
            {
                if (graphGrid != null && defaultGridColor.HasValue)
                {
                    graphGrid.lineColor = defaultGridColor.Value;
                    graphGrid.ContentColor = ContentColor;
                    defaultGridColor = null;
                }
                return;
            }

            if (graphGrid != null)
            {
                // Captured only on the first override; for red then blue then null, the grid
                // returns to its color from before red, not to red.
                if (!defaultGridColor.HasValue)
                {
                    defaultGridColor = graphGrid.lineColor;
                }
                graphGrid.lineColor = value.Value;
                // White leaves the override color unchanged; ContentColor skips the grid while an
                // override is active or pending.
                graphGrid.ContentColor = UnityEngine.Color.white;
            }
            else
            {
                // Awake replays this through the property, so the default color is captured at
                // that point.
                initialGridColor = value;
            }
        }
    }

    /// <summary>
    /// Write-only. Before Awake the value is stored and applied once the grid exists; after Awake
    /// it goes straight to the grid.
    /// </summary>
    public int GridLineThickness
    {
        set
        {
            if (graphGrid != null)
            {
                graphGrid.lineWidth = value;
            }
            else
            {
                gridLineThickness = value;
            }
        }
    }
    
    /// <summary>
    /// Write-only. The value is kept in the nullable field until Awake creates the top graph.
    /// </summary>
    public int TopGraphLineThickness
    {
        set
        {
            if (this.topGraph != null)
            {
                topGraph.lineThickness = value;
            }
            else
            {
                topGraphLineThickness = value;
            }
        }
    }
    
    /// <summary>
    /// Before Awake the stored value is applied to both bottom graphs; after Awake only the primary
    /// bottom graph receives it.
    /// </summary>
    public int BottomGraphLineThickness
    {
        set
        {
            if (this.bottomGraph != null)
            {
                bottomGraph.lineThickness = value;
            }
            else
            {
                bottomGraphLineThickness = value;
            }
        }
    }
    
    /// <summary>
    /// Called when the component is being created.
    /// </summary>
    private void Awake()
    {
        // Created first because the TargetTexture setter and Layout both write to or read from it.
        // Each child creation below logs and destroys the whole manager object on failure,
        // returning early so later steps never see a null component.
        layoutDimensionsProvider = new DefaultLayoutDimensionsProvider();

        // create a slider for session time graphing
        var sliderObject = new UnityEngine.GameObject("Slider");
        // The slider lives on its own child object, separate from the camera object that holds the
        // line graphs.
        sliderObject.transform.parent = this.gameObject.transform;
        sliderObject.transform.localScale = new UnityEngine.Vector3(0, 0, 1);
        this.sliderGraph = sliderObject.AddComponent<TeldeTix.SliderGraph>();
        if (this.sliderGraph == null)
        {
            UnityEngine.Debug.LogError("Failed to create a slider graph");
            UnityEngine.Object.Destroy(this.gameObject);
            return;
        }

        var lineGraphsObject = new UnityEngine.GameObject("Line Graphs");
        lineGraphsObject.transform.parent = this.gameObject.transform;
        lineGraphsObject.transform.localScale = new UnityEngine.Vector3(0, 0, 1);
        // The grid and the line graphs are added to this same object, so they share the camera
        // that PostRender is attached to.
        this.graphingCamera = lineGraphsObject.AddComponent<UnityEngine.Camera>();
        if (graphingCamera == null)
        {
            UnityEngine.Debug.LogError("Failed to create a camera for the graphs");
            UnityEngine.Object.Destroy(this.gameObject);
            return;
        }

        // No clearing and a culling mask of 0 mean the camera draws no scene objects; only the
        // PostRender hook adds pixels.
        graphingCamera.clearFlags = UnityEngine.CameraClearFlags.Nothing;
        graphingCamera.cullingMask = 0;
        graphingCamera.allowHDR = false;

        // OnPostRender is called only for scripts on a camera's object, which is why PostRender
        // sits next to the camera.
        this.postRender = lineGraphsObject.AddComponent<PostRender>();
        if (this.postRender == null)
        {
            UnityEngine.Debug.LogError("Failed to add a post render component");
            UnityEngine.Object.Destroy(this.gameObject);
            return;
        }
        // Lets the nested class reach this manager's private graph fields.
        postRender.Parent = this;

        this.graphGrid = lineGraphsObject.AddComponent<TeldeTix.LineGraphGrid>();
        if (this.graphGrid == null)
        {
            UnityEngine.Debug.LogError("Failed to create a graph grid");
            UnityEngine.Object.Destroy(this.gameObject);
            return;
        }

        this.topGraph = lineGraphsObject.AddComponent<TeldeTix.LineGraph>();
        if (this.topGraph == null)
        {
            UnityEngine.Debug.LogError("Failed to create a top graph");
            UnityEngine.Object.Destroy(this.gameObject);
            return;
        }

        this.bottomGraph = lineGraphsObject.AddComponent<TeldeTix.LineGraph>();
        if (this.bottomGraph == null)
        {
            UnityEngine.Debug.LogError("Failed to create a bottom graph");
            UnityEngine.Object.Destroy(this.gameObject);
            return;
        }

        // if a GP8 device or respiration feedback is available, add secondary bottom graph
        if (SVClient.instance.FindDevice("GP8") != null || SVClient.instance.FeedbackClassAvailable("Respiration"))
        {
            // Shares the camera object with the other graphs; it stays null when the check fails,
            // and every later use tests for that.
            this.bottomGraphSecondary = lineGraphsObject.AddComponent<TeldeTix.LineGraph>();
            if (this.bottomGraphSecondary == null)
            {
                UnityEngine.Debug.LogError("Failed to create a bottom graph");
                UnityEngine.Object.Destroy(this.gameObject);
                return;
            }
        }

        FontProvider.ScreenFixedSize? screenFixedSize = null;
        if (TargetTexture != null)
        {
            screenFixedSize = new FontProvider.ScreenFixedSize
            {
                Width  = TargetTexture.width,
                Height = TargetTexture.height
            };
        }
        // Sized for the target texture when one is assigned, otherwise for the screen.
        this.fontProvider = new DinFontProvider(screenFixedSize);

        // Value texts are white and their units black with a maximum size of 12; Layout later sets
        // the value texts' maximum size to 30 or 42.
        topNumberText = new GUIText
        {
            Anchor = UnityEngine.TextAnchor.LowerRight,
            FontProvider = fontProvider,
            Color   = UnityEngine.Color.white
        };

        // The bottom pair starts hidden when the pacer graph is hidden; later visibility changes
        // go through IsPacerGraphVisible and OnEnable.
        bottomNumberText = new GUIText
        {
            Anchor = UnityEngine.TextAnchor.LowerRight,
            FontProvider = topNumberText.FontProvider,
            Color   = UnityEngine.Color.white,
            Visible = isPacerGraphVisible
        };

        topNumberUnitsText = new GUIText
        {
            Anchor = UnityEngine.TextAnchor.LowerRight,
            FontProvider = topNumberText.FontProvider,
            MaximalFontSize = 12,
            Color   = UnityEngine.Color.black
        };

        bottomNumberUnitsText = new GUIText
        {
            Anchor = UnityEngine.TextAnchor.LowerRight,
            FontProvider = topNumberUnitsText.FontProvider,
            MaximalFontSize = 12,
            Color   = UnityEngine.Color.black,
            Visible = isPacerGraphVisible
        };

        if (TargetTexture != null)
        {
            topNumberText.ScreenWidth     = TargetTexture.width;
            bottomNumberText.ScreenWidth  = TargetTexture.width;
            topNumberUnitsText.ScreenWidth    = TargetTexture.width;
            bottomNumberUnitsText.ScreenWidth = TargetTexture.width;
            topNumberText.ScreenHeight    = TargetTexture.height;
            bottomNumberText.ScreenHeight = TargetTexture.height;
            topNumberUnitsText.ScreenHeight   = TargetTexture.height;
            bottomNumberUnitsText.ScreenHeight = TargetTexture.height;

            layoutDimensionsProvider.ScreenWidth  = TargetTexture.width;
            layoutDimensionsProvider.ScreenHeight = TargetTexture.height;
        }

        // configure
        graphGrid.boxSize = 37.5f;
        graphGrid.targetOpacity = 1;
        // The same cover texture is reused by the line graphs and the slider graph below.
        graphGrid.opacityCover = UnityEngine.Resources.Load("gui/black") as UnityEngine.Texture;
        graphGrid.ContentColor = ContentColor;
        // Background drawing follows the rule described at GridBackgroundClear.
        graphGrid.drawBackground = (graphBackgroundTexture == null &&
                                    !gridBackgroundClear);
        graphGrid.enabled = gridVisible;
        // The grid's own post-render pass is skipped because PostRender calls Render on it, first,
        // so the graph lines land on top of the grid.
        graphGrid.SkipOnPostRender = true;

        // Routed through the property so that the grid's original color is saved as
        // defaultGridColor before being replaced.
        if (initialGridColor.HasValue)
        {
            this.GridColor = initialGridColor;
            initialGridColor = null;
        }

        if (gridLineThickness.HasValue)
        {
            graphGrid.lineWidth = gridLineThickness.Value;
        }

        // The top graph also gets an error color, which it uses for values coming from its error
        // link property.
        topGraph.lineColor = new UnityEngine.Color(1.0f, 0.5f, 0.0f, 1.0f);
        topGraph.labelColor = new UnityEngine.Color(0.177f, 0.177f, 0.177f, 1.0f);
        topGraph.LabelFont = fontProvider.GetFont(13);
        topGraph.labelBackground = UnityEngine.Resources.Load("gui/graph_label") as UnityEngine.Texture;
        topGraph.opacityCover = graphGrid.opacityCover;
        topGraph.updateInterval = 0.02f;
        topGraph.lineErrorColor = new UnityEngine.Color(0.82f, 0.176f, 0.176f, 1.0f);
        topGraph.ContentColor = ContentColor;
        // The graphs' own OnGUI and post-render work is skipped; this manager's OnGUI and
        // PostRender call DrawGUI and Render in a fixed order.
        topGraph.SkipOnGUI = true;
        topGraph.SkipOnPostRender = true;

        if (topGraphLineThickness.HasValue)
        {
            topGraph.lineThickness = topGraphLineThickness.Value;
        }

        bottomGraph.lineColor = new UnityEngine.Color(0.55f, 0.84f, 0.96f, 1.0f);
        // The bottom graph copies the top graph's label styling so both read alike.
        bottomGraph.labelColor = topGraph.labelColor;
        bottomGraph.LabelFont = topGraph.LabelFont;
        bottomGraph.labelBackground = topGraph.labelBackground;
        bottomGraph.opacityCover = graphGrid.opacityCover;
        bottomGraph.updateInterval = topGraph.updateInterval;
        bottomGraph.ContentColor = ContentColor;
        bottomGraph.SkipOnGUI = true;
        bottomGraph.SkipOnPostRender = true;
        // Starts disabled when the pacer graph is hidden.
        bottomGraph.enabled = isPacerGraphVisible;

        if (bottomGraphLineThickness.HasValue)
        {
            bottomGraph.lineThickness = bottomGraphLineThickness.Value;
        }

        if (bottomGraphSecondary != null)
        {
            // Its error color equals its line color, so error values are not drawn differently,
            // and its label is hidden.
            this.bottomGraphSecondary.lineColor = new UnityEngine.Color(1.0f, 1.0f, 0.0f, 0.7f);
            this.bottomGraphSecondary.lineErrorColor = this.bottomGraphSecondary.lineColor;
            this.bottomGraphSecondary.labelColor = this.topGraph.labelColor;
            this.bottomGraphSecondary.LabelFont = this.topGraph.LabelFont;
            this.bottomGraphSecondary.labelBackground = this.topGraph.labelBackground;
            this.bottomGraphSecondary.opacityCover = this.graphGrid.opacityCover;
            this.bottomGraphSecondary.updateInterval = this.topGraph.updateInterval;
            this.bottomGraphSecondary.ContentColor = ContentColor;
            this.bottomGraphSecondary.SkipOnGUI = true;
            this.bottomGraphSecondary.SkipOnPostRender = true;
            this.bottomGraphSecondary.ShowLabel = false;
            this.bottomGraphSecondary.enabled = isPacerGraphVisible;

            // Shares the bottom thickness set before Awake.
            if (bottomGraphLineThickness.HasValue)
            {
                bottomGraphSecondary.lineThickness = bottomGraphLineThickness.Value;
            }
        }

        // Slider setup; drawing its GUI is left to OnGUI, which calls DrawGUI.
        sliderGraph.hrvBarPercent = 0.8f;
        sliderGraph.targetOpacity = 1;
        sliderGraph.opacityCover = graphGrid.opacityCover;
        sliderGraph.GUIColor = ContentColor;
        sliderGraph.SkipOnGUI = true;
        if (TargetTexture != null)
        {
            sliderGraph.ScreenFixedSize = new TeldeTix.SliderGraph.ScreenSize
            {
                Width  = TargetTexture.width,
                Height = TargetTexture.height
            };

            graphGrid.ScreenHeight = TargetTexture.height;
            topGraph.ScreenHeight = TargetTexture.height;
            bottomGraph.ScreenHeight = TargetTexture.height;
            if (bottomGraphSecondary != null)
            {
                bottomGraphSecondary.ScreenHeight = TargetTexture.height;
            }
        }

        // configure
        layoutDimensionsProvider.Calculate();

        // White, bottom-centered glyphs for the plus and minus buttons.
        plusMinusButtonStyle.normal.textColor = UnityEngine.Color.white;
        plusMinusButtonStyle.alignment = UnityEngine.TextAnchor.LowerCenter;

        // Seeds the unit cache and label so that Update swaps them only after the user setting
        // changes.
        isSecondsPerBreath = !ActiveUser.instance.IsBreathsPerMinute;
        bottomNumberUnitsText.Text = ActiveUser.instance.SecondsPerBreathLabel;

        // At this point the provider is normally still null, so Configure mostly clears links;
        // lastFeedbackType is recorded so that Update does not configure again next frame.
        Configure(ActiveUser.instance.Feedback);
        lastFeedbackType = ActiveUser.instance.Feedback;

        // isPaused is reset first because Pause returns early when the flag is already set, and
        // the graphs created above would otherwise never be paused.
        if (isPaused)
        {
            isPaused = false;
            Pause();
        }
    }

    /// <summary>
    /// Clears the slider's average and session-time labels, then binds both link groups again from
    /// the current provider. The handler refills those labels, and a full Layout is scheduled.
    /// </summary>
    private void Configure(string feedbackType)
    {
        sliderGraph.AverageLabelText = "";
        sliderGraph.SessionTimeLabelText = "";

        CheckGenericLinkProperties();

        CheckUtilLinkProperties();

        layoutFlags = LayoutFlags.All;
    }

    /// <summary>
    /// Runs in this order: reconfigure on a feedback change, copy the latest numbers, follow unit
    /// changes, run a full layout if needed, then re-place any single numbers column still marked
    /// dirty.
    /// </summary>
    private void Update()
    {
        if (lastFeedbackType != ActiveUser.instance.Feedback)
        {
            Configure(ActiveUser.instance.Feedback);
            lastFeedbackType = ActiveUser.instance.Feedback;
        }

        if (topGraphNumberLinkProperty != null)
        {
            // While paused the number is frozen, except that an empty text still takes the first
            // value so a reconfigured view is not left blank.
            if (!isPaused || string.IsNullOrEmpty(topNumberText.Text))
            {
                if (topGraphNumberLinkProperty.Data != null)
                {
                    topNumberText.Text = topGraphNumberLinkProperty.Data;
                    // A new string may change the text size, so the top column is marked for
                    // placing again.
                    layoutFlags |= LayoutFlags.TopGraphNumberArea;
                }
            }
        }

        if (secondsPerBreathLinkProperty != null)
        {
            if (!isPaused || string.IsNullOrEmpty(bottomNumberText.Text))
            {
                if (secondsPerBreathLinkProperty.NonRangedResult.HasValue)
                {
                    // For example 5.46 seconds per breath becomes 5.5, which the user object may
                    // then turn into a breaths-per-minute string.
                    bottomNumberText.Text = ActiveUser.instance.GetBPMStringIfNeeded(Calc.RoundTenths(secondsPerBreathLinkProperty.NonRangedResult.Value));
                    layoutFlags |= LayoutFlags.BottomGraphNumberArea;
                }
            }
        }

        // The cached flag is the inverse of the setting, so the comparison is against the inverted
        // setting.
        if (isSecondsPerBreath != !ActiveUser.instance.IsBreathsPerMinute)
        {
            isSecondsPerBreath = !ActiveUser.instance.IsBreathsPerMinute;
            bottomNumberUnitsText.Text = ActiveUser.instance.SecondsPerBreathLabel;
            layoutFlags |= LayoutFlags.BottomGraphNumberArea;
        }

        // Flags are cleared before Layout because Layout itself places both columns; the partial
        // steps below then find nothing to do.
        if (CheckScreenSizeChanged() || layoutFlags == LayoutFlags.All)
        {
            layoutFlags = 0;
            Layout();
        }

        // The Try methods write unshifted positions, so the current slide offset is added back.
        // With currentPixelOffset -76.5 both texts move 76.5 px down. When the column rectangle is
        // empty, the bit stays set and the step is retried next frame.
        if ((layoutFlags & LayoutFlags.TopGraphNumberArea) == LayoutFlags.TopGraphNumberArea &&
            TryLayoutTopGraphNumberArea())
        {
            layoutFlags &= ~LayoutFlags.TopGraphNumberArea;
            topNumberText.PixelOffset += new UnityEngine.Vector2(0, currentPixelOffset);
            topNumberUnitsText.PixelOffset += new UnityEngine.Vector2(0, currentPixelOffset);
        }

        // The texts move in bottom-up space, so the offset is added; the button rectangles are in
        // GUI space with y down, so it is subtracted.
        if ((layoutFlags & LayoutFlags.BottomGraphNumberArea) == LayoutFlags.BottomGraphNumberArea &&
            TryLayoutBottomGraphNumberArea())
        {
            layoutFlags &= ~LayoutFlags.BottomGraphNumberArea;
            bottomNumberText.PixelOffset += new UnityEngine.Vector2(0, currentPixelOffset);
            bottomNumberUnitsText.PixelOffset += new UnityEngine.Vector2(0, currentPixelOffset);
            minusRect.y -= currentPixelOffset;
            plusRect.y -= currentPixelOffset;
        }
    }

    /// <summary>
    /// Lays out every child from the standard dimensions, in bottom-up coordinates with the numbers
    /// column at the origin, then applies the current slide offset absolutely, because every
    /// position has just been written fresh.
    /// </summary>
    private void Layout()
    {
        if (numbersBackgroundTexture == null)
        {
            numbersBackgroundTexture = LoadNumbersBackgroundTexture();
        }

        // Screens smaller than 1024x768 in either direction get smaller button glyphs and number
        // texts.
        if (ScreenWidth < 1024 || ScreenHeight < 768)
        {
            plusMinusButtonStyle.font = fontProvider.GetFont(16);
            topNumberText.MaximalFontSize    = 30;
            bottomNumberText.MaximalFontSize = 30;
        }
        else
        {
            plusMinusButtonStyle.font = fontProvider.GetFont(24);
            topNumberText.MaximalFontSize    = 42;
            bottomNumberText.MaximalFontSize = 42;
        }

        // Sizes are measured before the Try methods, which read Size.y to stack units and values.
        topNumberText.CalcSize();
        topNumberUnitsText.CalcSize();
        bottomNumberText.CalcSize();
        bottomNumberUnitsText.CalcSize();

        layoutDimensionsProvider.Calculate();
        var extraWidth    = layoutDimensionsProvider.ExtraWidth;
        var standardWidth = layoutDimensionsProvider.StandardWidth;
        var standardHeight = layoutDimensionsProvider.StandardHeight;

        // For a standard 1024x768: floor(0.145 * 1024) = 148 px wide and floor(0.2 * 768) = 153 px
        // tall.
        graphNumbersRect = new UnityEngine.Rect(0, 0,
                                                UnityEngine.Mathf.Floor(numbersPercentX * standardWidth),
                                                UnityEngine.Mathf.Floor(numbersPercentY * standardHeight));
        // 0.484 of the standard width plus the provider's extra width: 0.484 * 1024 = 495.6, so
        // 495 px when the extra width is 0.
        float bottomGraphPercentX = 1.0f - (numbersPercentX + hrvPercentX);
        float bottomGraphWidth = bottomGraphPercentX * standardWidth;
        UnityEngine.Rect bottomGraphRect = new UnityEngine.Rect(graphNumbersRect.width, graphNumbersRect.y,
                                                            UnityEngine.Mathf.Floor(bottomGraphWidth + extraWidth), graphNumbersRect.height);
        if (graphBackgroundTexture != null)
        {
            graphBackgroundTexture.pixelInset = bottomGraphRect;
        }
        graphGrid.graphRect = bottomGraphRect;
        // The grid spacing tracks the strip height, so a 153 px strip gets 38.25 px boxes.
        graphGrid.boxSize = bottomGraphRect.height / 4;

        // Each bottom graph takes the lower half of the graph area.
        float bottomAndExtraGraphHeight = bottomGraphRect.height / 2;

        bottomGraph.graphRect = bottomGraphRect;
        bottomGraph.graphRect.height = bottomAndExtraGraphHeight;
        bottomGraph.LayoutAll();
        if (bottomGraphSecondary != null)
        {
            bottomGraphSecondary.graphRect = bottomGraphRect;
            bottomGraphSecondary.graphRect.height = bottomAndExtraGraphHeight;
            bottomGraphSecondary.LayoutAll();
        }

        // The top graph fills the whole area, or only the upper half when the pacer graph is
        // shown: a height of 153 gives y = 76.5 and height 76.5.
        topGraph.graphRect = bottomGraphRect;
        if (isPacerGraphVisible)
        {
            topGraph.graphRect.height -= bottomGraph.graphRect.height;
            topGraph.graphRect.y = bottomGraph.graphRect.height;
        }
        topGraph.LayoutAll();

        // The slider fills from the graphs' right edge to the screen edge: with x 148 and width
        // 495 on a 1024 px screen it starts at 643 and is 381 px wide.
        sliderGraphRect = new UnityEngine.Rect(bottomGraphRect.x + bottomGraphRect.width, graphNumbersRect.y,
                                           ScreenWidth - bottomGraphRect.x - bottomGraphRect.width, graphNumbersRect.height);
        sliderGraph.hrvRect = sliderGraphRect;
        sliderGraph.LayoutAll();

        numbersBackgroundTextureRect = graphNumbersRect;
        // Flips to GUI space: on a 768 px screen the strip's top edge is at 768 - 153 = 615.
        numbersBackgroundTextureRect.y = ScreenHeight - (graphNumbersRect.y + graphNumbersRect.height);

        // 10% of the column width, so 14.8 px for a 148 px column.
        graphNumbersMarginX = graphNumbersRect.width * numbersRightMarginPercent;

        // Both columns are placed here, so a full Layout leaves nothing for the layoutFlags bits
        // to do.
        TryLayoutBottomGraphNumberArea();
        TryLayoutTopGraphNumberArea();

        guiRect.height = graphNumbersRect.height;
        guiRect.y = ScreenHeight - (graphNumbersRect.y + graphNumbersRect.height);
        guiRect.x = 0;
        guiRect.width = ScreenWidth;

        // For a height of 153 and a visible share of 0.75: 153 * -0.25 = -38.25, which is also
        // stored as currentPixelOffset for later delta updates.
        var pixelOffset = new UnityEngine.Vector2(0, (guiRect.height * (visibleHeightPercent - 1)));
        currentPixelOffset = pixelOffset.y;
        ApplyPixelOffset(pixelOffset);
    }

    /// <summary>
    /// Passed on to every child that exists. The grid is skipped while a GridColor override is
    /// active or pending, because the override pins its content color to white.
    /// </summary>
    public UnityEngine.Color? ContentColor
    {
        get { return contentColor; }
        set
        {
            contentColor = value;
            if (sliderGraph != null)
            {
                sliderGraph.GUIColor = contentColor;
            }
            if (graphGrid != null && !initialGridColor.HasValue && !defaultGridColor.HasValue)
            {
                graphGrid.ContentColor = contentColor;
            }
            if (topGraph != null)
            {
                topGraph.ContentColor = contentColor;
            }
            if (bottomGraph != null)
            {
                bottomGraph.ContentColor    = contentColor;
            }
            if (bottomGraphSecondary != null)
            {
                bottomGraphSecondary.ContentColor = contentColor;
            }
        }
    }

    /// <summary>
    /// Sets LineGraphGrid's colors.
    /// </summary>
    public void SetLineGraphGridColor(UnityEngine.Color startingColor, UnityEngine.Color targetColor)
    {
        // Does nothing before Awake, since the value is not stored for later.
        if (graphGrid != null)
        {
            graphGrid.StartingColor = startingColor;
            graphGrid.TargetColor   = targetColor;
        }
    }

    /// <summary>
    /// Only a Repaint event draws pixels, so the active render texture is swapped only then;
    /// EndRenderTextureGUI checks the same event type, so each swap is paired with a restore.
    /// </summary>
    private void BeginRenderTextureGUI(UnityEngine.RenderTexture targetTexture)
    {
        if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
        {
            previousActiveTexture = UnityEngine.RenderTexture.active;
            if (targetTexture != null)
            {
                UnityEngine.RenderTexture.active = targetTexture;
            }
        }
    }

    private void EndRenderTextureGUI()
    {
        if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
        {
            UnityEngine.RenderTexture.active = previousActiveTexture;
        }
    }

    /// <summary>
    /// Size of the target texture when one is set, otherwise of the screen; Layout and the
    /// GUI-space conversions use it.
    /// </summary>
    private int ScreenHeight
    {
        get
        {
            return TargetTexture == null ?
                   UnityEngine.Screen.height :
                   TargetTexture.height;
        }
    }

    private int ScreenWidth
    {
        get
        {
            return TargetTexture == null ?
                   UnityEngine.Screen.width :
                   TargetTexture.width;
        }
    }

    /// <summary>
    /// Redirects drawing into the target texture if there is one, sets depth and color, draws the
    /// numbers background, texts and buttons inside a group clipped to the texture size, then draws
    /// the graph and slider GUI parts and restores the previous target.
    /// </summary>
    private void OnGUI()
    {
        UnityEngine.RenderTexture targetTexture = TargetTexture;
        if (targetTexture != null)
        {
            BeginRenderTextureGUI(targetTexture);
        }

        UnityEngine.GUI.depth = GUIDepth;

        if (contentColor.HasValue)
        {
            UnityEngine.GUI.color = contentColor.Value;
        }

        if (targetTexture != null)
        {
            // The group keeps GUI coordinates measured from the texture's origin and clips to its
            // size.
            UnityEngine.GUI.BeginGroup(new UnityEngine.Rect { width = ScreenWidth, height = ScreenHeight });
        }
        if (numbersBackgroundTexture != null)
        {
            UnityEngine.GUI.DrawTexture(numbersBackgroundTextureRect, numbersBackgroundTexture);
        }
        topNumberText.Render();
        bottomNumberText.Render();
        topNumberUnitsText.Render();
        bottomNumberUnitsText.Render();

        // Buttons appear only when no modal GUI is open, the pacer graph is shown, nothing is
        // paused and the user's optimal breath rate has been found.
        if (!GUIUtilities.Instance.IsModal && IsPacerGraphVisible && !isPaused && ActiveUser.instance.IsOptimalBreathRateFound)
        {
            // A client with no current behaviour counts as Adaptive; the buttons are hidden while
            // XR is enabled.
            if (SVClient.instance.CurrentBehaviour.GetValueOrDefault(BreathPacerBehaviour.Adaptive) == BreathPacerBehaviour.Adaptive && !UnityEngine.XR.XRSettings.enabled)
            {
                // GUI.Button returns true in the frame the button is clicked, and each click
                // adjusts the breath time by one step.
                if (UnityEngine.GUI.Button(minusRect, "-", plusMinusButtonStyle.Internal))
                {
                    SVClient.instance.DecreaseBreathTime();
                }
                if (UnityEngine.GUI.Button(plusRect, "+", plusMinusButtonStyle.Internal))
                {
                    SVClient.instance.IncreaseBreathTime();
                }
            }
        }

        if (targetTexture != null)
        {
            UnityEngine.GUI.EndGroup();
        }

        // Drawn outside the group; the graphs' own OnGUI is skipped, so this is the only place
        // their GUI parts are drawn.
        if (topGraph != null)
        {
            topGraph.DrawGUI();
        }

        // Bottom graph GUI is skipped while the pacer graph is hidden, matching PostRender.
        if (IsPacerGraphVisible)
        {
            if (this.bottomGraph != null)
            {
                this.bottomGraph.DrawGUI();
            }
            if (bottomGraphSecondary != null)
            {
                this.bottomGraphSecondary.DrawGUI();
            }
        }

        if (sliderGraph != null)
        {
            sliderGraph.DrawGUI();
        }

        if (targetTexture != null)
        {
            EndRenderTextureGUI();
        }
    }

    /// <summary>
    /// Runs a pending full Layout on demand, so callers get a current rectangle even before this
    /// frame's Update; that Layout also raises LayoutChanged.
    /// </summary>
    public UnityEngine.Rect GUIRect
    {
        get
        {
            if (CheckScreenSizeChanged() || layoutFlags == LayoutFlags.All)
            {
                layoutFlags = 0;
                Layout();
            }
            return guiRect;
        }
    }

    /// <summary>
    /// Same on-demand layout as GUIRect; returns the slider area in GUI coordinates, shifted by the
    /// slide offset.
    /// </summary>
    public UnityEngine.Rect SliderGraphRect
    {
        get
        {
            if (CheckScreenSizeChanged() || layoutFlags == LayoutFlags.All)
            {
                layoutFlags = 0;
                Layout();
            }
            return sliderGraphRect;
        }
    }

    /// <summary>
    /// Binds the top graph, the slider, the top number and the slider labels to the provider's
    /// properties, or clears them all when there is no provider.
    /// </summary>
    private void CheckGenericLinkProperties()
    {
        var genericLinkPropertyProvider = GenericLinkPropertyProvider;
        if (genericLinkPropertyProvider == null)
        {
            if (this.topGraph != null)
            {
                topGraph.errorLinkProp = null;
                // Data is reset only when a property was actually attached, so clearing twice
                // keeps history that no longer exists from being reset again.
                if (topGraph.linkProp != null)
                {
                    topGraph.linkProp = null;
                    topGraph.resetData();
                }
            }
            if (this.sliderGraph != null)
            {
                sliderGraph.linkProp = null;
            }
            topGraphNumberLinkProperty = null;
            if (topNumberText != null)
            {
                topNumberText.Text = "";
            }
            if (topNumberUnitsText != null)
            {
                topNumberUnitsText.Text = "";
            }
            if (sliderGraph != null)
            {
                sliderGraph.MaxLabelFullText = "";
                sliderGraph.MinLabelFullText = "";
                sliderGraph.MaxLabelShortenedText = "";
                sliderGraph.MinLabelShortenedText = "";

                if (sliderGraph.AverageLabelEnabled)
                {
                    sliderGraph.AverageLabelText = "";
                }
                if (sliderGraph.SessionTimeLabelEnabled)
                {
                    sliderGraph.SessionTimeLabelText = "";
                }
            }
            percentToTargetLinkProperty = null;
        }
        else
        {
            if (topGraph != null)
            {
                topGraph.errorLinkProp = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.TopGraphLineError);
                var topGraphLinkProperty = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.TopGraphLine);
                // Data is reset only when the property object really changes, so configuring again
                // with the same provider keeps the drawn history.
                if (!ReferenceEquals(this.topGraph.linkProp, topGraphLinkProperty))
                {
                    topGraph.linkProp = topGraphLinkProperty;
                    topGraph.resetData();
                }
            }

            percentToTargetLinkProperty = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.PercentToTarget);
            if (sliderGraph != null)
            {
                sliderGraph.linkProp = percentToTargetLinkProperty;
            }

            topGraphNumberLinkProperty = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.TopGraphNumber);

            if (topNumberText != null)
            {
                topNumberText.Text = "";
            }
            if (topNumberUnitsText != null)
            {
                // Units come from the property's label, with both a missing property and a null
                // label giving an empty string.
                topNumberUnitsText.Text = topGraphNumberLinkProperty == null ?
                                          "" :
                                          topGraphNumberLinkProperty.Label ?? "";
            }
            if (sliderGraph != null)
            {
                // Full and shortened texts are kept identical for both the min and max labels.
                var maxLabelLinkProperty = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.TargetLevel);
                if (maxLabelLinkProperty != null)
                {
                    sliderGraph.MaxLabelFullText      = maxLabelLinkProperty.Label ?? "";
                    sliderGraph.MaxLabelShortenedText = sliderGraph.MaxLabelFullText;
                }
                else
                {
                    sliderGraph.MaxLabelFullText = "";
                    sliderGraph.MaxLabelShortenedText = "";
                }
                
                var minLabelLinkProperty = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.StartingLevel);
                if (minLabelLinkProperty != null)
                {
                    sliderGraph.MinLabelFullText      = minLabelLinkProperty.Label ?? "";
                    sliderGraph.MinLabelShortenedText = sliderGraph.MinLabelFullText;
                }
                else
                {
                    sliderGraph.MinLabelFullText = "";
                    sliderGraph.MinLabelShortenedText = "";
                }

                // The label is seeded now through the handler with every flag set, because the
                // subscribed event fires only on later changes.
                if (sliderGraph.AverageLabelEnabled)
                {
                    sliderGraph.AverageLabelText = "";
                    OnGenericLinkPropertyUpdated(
                        GenericLinkProperty.SessionAveragePercentSuccess,
                        genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.SessionAveragePercentSuccess),
                        LinkPropertyUpdateFlags.All);
                }
                if (sliderGraph.SessionTimeLabelEnabled)
                {
                    sliderGraph.SessionTimeLabelText = "";
                    OnGenericLinkPropertyUpdated(
                        GenericLinkProperty.SessionLength,
                        genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.SessionLength),
                        LinkPropertyUpdateFlags.All);
                }
            }
        }
    }

    /// <summary>
    /// Binds the bottom graphs and the bottom number to the provider, or clears them when there is
    /// none.
    /// </summary>
    private void CheckUtilLinkProperties()
    {
        var genericLinkPropertyProvider = GenericLinkPropertyProvider;
        if (genericLinkPropertyProvider == null)
        {
            if (this.bottomGraph != null)
            {
                bottomGraph.errorLinkProp = null;
                // As for the top graph, data is reset only when a property was attached.
                if (bottomGraph.linkProp != null)
                {
                    bottomGraph.linkProp = null;
                    bottomGraph.resetData();
                }
            }
            if (bottomGraphSecondary != null)
            {
                bottomGraphSecondary.errorLinkProp = null;
                if (bottomGraphSecondary.linkProp != null)
                {
                    bottomGraphSecondary.linkProp = null;
                    bottomGraphSecondary.resetData();
                }
            }
            secondsPerBreathLinkProperty = null;
            if (bottomNumberText != null)
            {
                bottomNumberText.Text = "";
            }
        }
        else
        {
            if (this.bottomGraph != null)
            {
                // The primary bottom graph never gets an error property, so its values are never
                // shown in an error color.
                bottomGraph.errorLinkProp = null;
                var lineGraphProp = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.BottomGraphLine);
                if (!ReferenceEquals(bottomGraph.linkProp, lineGraphProp))
                {
                    bottomGraph.linkProp = lineGraphProp;
                    bottomGraph.resetData();
                }
            }

            if (bottomGraphSecondary != null)
            {
                // The secondary graph gets both a line property and an error property from the
                // provider.
                var lineGraphProp = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.BottomGraphLineSecondary);
                var errorGraphProp = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.BottomGraphLineSecondaryError);
                if (!ReferenceEquals(bottomGraphSecondary.linkProp, errorGraphProp))
                {
                    bottomGraphSecondary.errorLinkProp = errorGraphProp;
                }
                if (!ReferenceEquals(bottomGraphSecondary.linkProp, lineGraphProp))
                {
                    bottomGraphSecondary.linkProp = lineGraphProp;
                    bottomGraphSecondary.resetData();
                }
            }

            // Update reads NonRangedResult from this property, not Data as it does for the top
            // number.
            secondsPerBreathLinkProperty = genericLinkPropertyProvider.FindLinkProperty(GenericLinkProperty.BottomGraphNumber);
            if (bottomNumberText != null)
            {
                // Cleared so the next Update fills it from the new property.
                bottomNumberText.Text = "";
            }
        }
    }

    public ILinkPropertyProvider<GenericLinkProperty> GenericLinkPropertyProvider
    {
        get { return genericLinkPropertyProvider; }
        // Unsubscribes from the old provider using the same conditions as the subscriptions, swaps
        // in the new one, binds and seeds everything, subscribes again, then raises the detach
        // event followed by the attach event. Assigning the same provider again repeats all of
        // this and fires both events.
        set
        {
            var oldGenericLinkPropertyProvider = genericLinkPropertyProvider;
            if (genericLinkPropertyProvider != null)
            {
                if (this.sliderGraph != null)
                {
                    if (sliderGraph.AverageLabelEnabled)
                    {
                        genericLinkPropertyProvider.Events[GenericLinkProperty.SessionAveragePercentSuccess].LinkPropertyUpdated -= OnGenericLinkPropertyUpdated;
                    }
                    if (sliderGraph.SessionTimeLabelEnabled)
                    {
                        genericLinkPropertyProvider.Events[GenericLinkProperty.SessionLength].LinkPropertyUpdated             -= OnGenericLinkPropertyUpdated;
                    }
                    genericLinkPropertyProvider.Events[GenericLinkProperty.StartingLevel].LinkPropertyUpdated                 -= OnGenericLinkPropertyUpdated;
                    genericLinkPropertyProvider.Events[GenericLinkProperty.TargetLevel].LinkPropertyUpdated                   -= OnGenericLinkPropertyUpdated;
                }
                if (this.topNumberUnitsText != null)
                {
                    genericLinkPropertyProvider.Events[GenericLinkProperty.TopGraphNumber].LinkPropertyUpdated                -= OnGenericLinkPropertyUpdated;
                }
            }

            // Labels and number texts can change size with a new source, so a full relayout is
            // scheduled.
            layoutFlags = LayoutFlags.All;
            genericLinkPropertyProvider = value;

            // Bound before subscribing, so the seeding calls inside run on the new provider
            // without depending on events.
            CheckGenericLinkProperties();
            CheckUtilLinkProperties();

            if (genericLinkPropertyProvider != null)
            {
                if (this.sliderGraph != null)
                {
                    if (sliderGraph.AverageLabelEnabled)
                    {
                        genericLinkPropertyProvider.Events[GenericLinkProperty.SessionAveragePercentSuccess].LinkPropertyUpdated += OnGenericLinkPropertyUpdated;
                    }
                    if (sliderGraph.SessionTimeLabelEnabled)
                    {
                        genericLinkPropertyProvider.Events[GenericLinkProperty.SessionLength].LinkPropertyUpdated             += OnGenericLinkPropertyUpdated;
                    }
                    genericLinkPropertyProvider.Events[GenericLinkProperty.StartingLevel].LinkPropertyUpdated                 += OnGenericLinkPropertyUpdated;
                    genericLinkPropertyProvider.Events[GenericLinkProperty.TargetLevel].LinkPropertyUpdated                   += OnGenericLinkPropertyUpdated;
                }
                if (this.topNumberUnitsText != null)
                {
                    genericLinkPropertyProvider.Events[GenericLinkProperty.TopGraphNumber].LinkPropertyUpdated                += OnGenericLinkPropertyUpdated;
                }
            }

            // The detach event is raised after the new provider is already bound, so handlers see
            // the new state.
            if (oldGenericLinkPropertyProvider != null &&
                DetachedFromGenericLinkPropertyProvider != null)
            {
                DetachedFromGenericLinkPropertyProvider(this, oldGenericLinkPropertyProvider);
            }

            if (genericLinkPropertyProvider != null &&
                AttachedToGenericLinkPropertyProvider != null)
            {
                AttachedToGenericLinkPropertyProvider(this, genericLinkPropertyProvider);
            }
        }
    }

    /// <summary>
    /// Idempotent. Before Awake only the flag is set and Awake passes it on to the graphs; while
    /// paused, the texts in Update and the slider labels keep their current values.
    /// </summary>
    public void Pause()
    {
        if (isPaused)
        {
            return;
        }

        isPaused = true;

        if (this.topGraph != null)
        {
            topGraph.Pause();
        }
        if (this.bottomGraph != null)
        {
            bottomGraph.Pause();
        }
        if (this.bottomGraphSecondary != null)
        {
            bottomGraphSecondary.Pause();
        }
        if (this.sliderGraph != null)
        {
            sliderGraph.Pause();
        }
    }

    /// <summary>
    /// Idempotent. After resuming, a full relayout is scheduled so that texts refreshed while
    /// paused are placed again.
    /// </summary>
    public void Resume()
    {
        if (!isPaused)
        {
            return;
        }

        isPaused = false;

        if (this.topGraph != null)
        {
            topGraph.Resume();
        }
        if (this.bottomGraph != null)
        {
            bottomGraph.Resume();
        }
        if (this.bottomGraphSecondary != null)
        {
            bottomGraphSecondary.Resume();
        }
        if (this.sliderGraph != null)
        {
            sliderGraph.Resume();
        }

        layoutFlags = LayoutFlags.All;
    }

    public float VisibleHeightPercent
    {
        get { return this.visibleHeightPercent; }
        // Clamps to [0,1] and moves the strip by the difference between the new and old offsets;
        // when a full layout is pending, Layout applies the absolute offset instead.
        set
        {
            float newVisibleHeightPercent = UnityEngine.Mathf.Clamp01(value);
            if (!UnityEngine.Mathf.Approximately(this.visibleHeightPercent, newVisibleHeightPercent))
            {
                visibleHeightPercent = newVisibleHeightPercent;
                if (CheckScreenSizeChanged() || layoutFlags == LayoutFlags.All)
                {
                    layoutFlags = 0;
                    Layout();
                }
                else
                {
                    // From 1.0 to 0.5 with height 153: the new offset is -76.5 and the delta is
                    // -76.5. Going on to 0.75 gives -38.25, a delta of +38.25.
                    var pixelOffset = new UnityEngine.Vector2(0, (guiRect.height * (visibleHeightPercent - 1)));
                    float oldOffset = currentPixelOffset;
                    currentPixelOffset = pixelOffset.y;
                    pixelOffset.y -= oldOffset;
                    ApplyPixelOffset(pixelOffset);
                }

                if (VisibleHeightPercentChanged != null)
                {
                    VisibleHeightPercentChanged(this);
                }
            }
        }
    }

    /// <summary>
    /// Adds a delta to every child position. Bottom-up positions (graphs, grid, texts, background
    /// inset) add y; GUI-space rectangles subtract it because their y runs downward. It then raises
    /// LayoutChanged.
    /// </summary>
    private void ApplyPixelOffset(UnityEngine.Vector2 pixelOffset)
    {
        if (this.topGraph != null)
        {
            topGraph.ApplyOffset(pixelOffset);
        }

        if (this.bottomGraph != null)
        {
            bottomGraph.ApplyOffset(pixelOffset);
        }

        if (this.bottomGraphSecondary != null)
        {
            bottomGraphSecondary.ApplyOffset(pixelOffset);
        }

        if (graphGrid != null)
        {
            // The grid has no offset method, so its rectangle is moved directly.
            graphGrid.graphRect.x += pixelOffset.x;
            graphGrid.graphRect.y += pixelOffset.y;
        }

        if (sliderGraph != null)
        {
            sliderGraph.ApplyOffset(pixelOffset);
        }
        
        numbersBackgroundTextureRect.x += pixelOffset.x;
        // GUI space, so the offset is subtracted.
        numbersBackgroundTextureRect.y -= pixelOffset.y;

        // Each text's offset is read, summed and written back.
        var pixelOffset2 = UnityEngine.Vector2.zero;
        if (topNumberText != null)
        {
            pixelOffset2                 = topNumberText.PixelOffset;
            pixelOffset2.x              += pixelOffset.x;
            pixelOffset2.y              += pixelOffset.y;
            topNumberText.PixelOffset = pixelOffset2;
        }
        if (bottomNumberText != null)
        {
            pixelOffset2                    = bottomNumberText.PixelOffset;
            pixelOffset2.x                 += pixelOffset.x;
            pixelOffset2.y                 += pixelOffset.y;
            bottomNumberText.PixelOffset = pixelOffset2;
        }
        if (topNumberUnitsText != null)
        {
            pixelOffset2                     = topNumberUnitsText.PixelOffset;
            pixelOffset2.x                  += pixelOffset.x;
            pixelOffset2.y                  += pixelOffset.y;
            topNumberUnitsText.PixelOffset = pixelOffset2;
        }
        if (bottomNumberUnitsText != null)
        {
            pixelOffset2                        = bottomNumberUnitsText.PixelOffset;
            pixelOffset2.x                     += pixelOffset.x;
            pixelOffset2.y                     += pixelOffset.y;
            bottomNumberUnitsText.PixelOffset = pixelOffset2;
        }

        UnityEngine.Rect pixelInset = default(UnityEngine.Rect);
        if (graphBackgroundTexture != null)
        {
            pixelInset               = graphBackgroundTexture.pixelInset;
            pixelInset.x            += pixelOffset.x;
            pixelInset.y            += pixelOffset.y;
            graphBackgroundTexture.pixelInset = pixelInset;
        }
        
        // Keeps GUIRect, the buttons and SliderGraphRect in step with the moved graphs.
        guiRect.x += pixelOffset.x;
        guiRect.y -= pixelOffset.y;

        plusRect.x += pixelOffset.x;
        plusRect.y -= pixelOffset.y;
        minusRect.x += pixelOffset.x;
        minusRect.y -= pixelOffset.y;

        sliderGraphRect.x += pixelOffset.x;
        sliderGraphRect.y -= pixelOffset.y;

        if (LayoutChanged != null)
        {
            LayoutChanged(this);
        }
    }

    /// <summary>
    /// Only the line graphs' data is reset; the slider, the number texts and the link bindings stay
    /// as they are.
    /// </summary>
    public void ClearLineGraphs()
    {
        if (this.topGraph != null)
        {
            topGraph.resetData();
        }
        if (this.bottomGraph != null)
        {
            bottomGraph.resetData();
        }
        if (this.bottomGraphSecondary != null)
        {
            bottomGraphSecondary.resetData();
        }
    }

    /// <summary>
    /// Unity calls Awake before OnEnable, so the children exist on the first enable. Stored grid
    /// and pacer visibility are applied again, and a full relayout is scheduled.
    /// </summary>
    private void OnEnable()
    {
        if (this.topGraph != null)
        {
            topGraph.enabled = true;
        }
        if (this.bottomGraph != null)
        {
            // Bottom graphs and their texts come back only when the pacer graph is shown.
            bottomGraph.enabled = isPacerGraphVisible;
        }
        if (this.bottomGraphSecondary != null)
        {
            bottomGraphSecondary.enabled = isPacerGraphVisible;
        }
        if (this.graphGrid != null)
        {
            graphGrid.enabled = gridVisible;
        }
        if (this.sliderGraph != null)
        {
            sliderGraph.Visible = true;
        }
        if (topNumberText != null)
        {
            topNumberText.Visible = true;
        }
        if (bottomNumberText != null)
        {
            bottomNumberText.Visible = isPacerGraphVisible;
        }
        if (topNumberUnitsText != null)
        {
            topNumberUnitsText.Visible = true;
        }
        if (bottomNumberUnitsText != null)
        {
            bottomNumberUnitsText.Visible = isPacerGraphVisible;
        }
        if (postRender != null)
        {
            postRender.enabled = true;
        }
        layoutFlags = LayoutFlags.All;

        if (EnablednessChanged != null)
        {
            EnablednessChanged(this);
        }
    }

    /// <summary>
    /// Disables or hides every child, including the post-render hook, so nothing draws while the
    /// manager is off; a later OnEnable restores the stored visibility.
    /// </summary>
    private void OnDisable()
    {
        if (this.topGraph != null)
        {
            topGraph.enabled = false;
        }
        if (this.bottomGraph != null)
        {
            bottomGraph.enabled = false;
        }
        if (this.bottomGraphSecondary != null)
        {
            bottomGraphSecondary.enabled = false;
        }
        if (this.graphGrid != null)
        {
            graphGrid.enabled = false;
        }
        if (this.sliderGraph != null)
        {
            sliderGraph.Visible = false;
        }
        if (topNumberText != null)
        {
            topNumberText.Visible = false;
        }
        if (bottomNumberText != null)
        {
            bottomNumberText.Visible = false;
        }
        if (topNumberUnitsText != null)
        {
            topNumberUnitsText.Visible = false;
        }
        if (bottomNumberUnitsText != null)
        {
            bottomNumberUnitsText.Visible = false;
        }
        if (postRender != null)
        {
            postRender.enabled = false;
        }

        if (EnablednessChanged != null)
        {
            EnablednessChanged(this);
        }
    }

    /// <summary>
    /// Removes the same handlers the provider setter added, under the same conditions; the detach
    /// event is not raised here.
    /// </summary>
    private void OnDestroy()
    {
        if (genericLinkPropertyProvider != null)
        {
            if (this.sliderGraph != null)
            {
                if (sliderGraph.AverageLabelEnabled)
                {
                    genericLinkPropertyProvider.Events[GenericLinkProperty.SessionAveragePercentSuccess].LinkPropertyUpdated -= OnGenericLinkPropertyUpdated;
                }
                if (sliderGraph.SessionTimeLabelEnabled)
                {
                    genericLinkPropertyProvider.Events[GenericLinkProperty.SessionLength].LinkPropertyUpdated             -= OnGenericLinkPropertyUpdated;
                }
                genericLinkPropertyProvider.Events[GenericLinkProperty.StartingLevel].LinkPropertyUpdated                 -= OnGenericLinkPropertyUpdated;
                genericLinkPropertyProvider.Events[GenericLinkProperty.TargetLevel].LinkPropertyUpdated                   -= OnGenericLinkPropertyUpdated;
            }
            if (this.topNumberUnitsText != null)
            {
                genericLinkPropertyProvider.Events[GenericLinkProperty.TopGraphNumber].LinkPropertyUpdated                -= OnGenericLinkPropertyUpdated;
            }
        }
    }

    /// <summary>
    /// Runs a pending layout first so the slider reports its current area; with no slider the
    /// result is an all-zero rectangle.
    /// </summary>
    public UnityEngine.Rect SliderGraphVacantAreaScreenRect
    {
        get
        {
            var sliderGraphRect = default(UnityEngine.Rect);
            if (this.sliderGraph != null)
            {
                if (CheckScreenSizeChanged() || layoutFlags == LayoutFlags.All)
                {
                    layoutFlags = 0;
                    Layout();
                }
                sliderGraphRect = this.sliderGraph.VacantAreaScreenRect;
            }
            return sliderGraphRect;
        }
    }

    /// <summary>
    /// Null means the slider has no enabled remaining-time label, while an enabled label without
    /// text reads as an empty string.
    /// </summary>
    public string SliderGraphSessionTimeRemainLabelText
    {
        get
        {
            return this.sliderGraph == null || !this.sliderGraph.SessionTimeRemainLabelEnabled ?
                    null :
                    this.sliderGraph.SessionTimeRemainLabelText ?? "";
        }
        set
        {
            // Null turns the label off and re-lays out the slider labels only when the label was
            // enabled.
            if (value == null)
            {
                if (this.sliderGraph != null && this.sliderGraph.SessionTimeRemainLabelEnabled)
                {
                    sliderGraph.DisableSessionTimeRemainLabel();
                    sliderGraph.DynamicLabelsLayout();
                }
                return;
            }
            
            if (this.sliderGraph != null)
            {
                // The slider labels are re-laid out only when the label was off or the text
                // differs, so setting the same string every frame skips DynamicLabelsLayout.
                if (!sliderGraph.SessionTimeRemainLabelEnabled || value != sliderGraph.SessionTimeRemainLabelText)
                {
                    sliderGraph.SessionTimeRemainLabelText = value;
                    sliderGraph.DynamicLabelsLayout();
                }
            }
        }
    }

    /// <summary>
    /// Handles both the subscribed provider events and the seeding calls that pass every flag. Each
    /// case filters on the update flags it cares about before touching the slider or the texts.
    /// </summary>
    private void OnGenericLinkPropertyUpdated(GenericLinkProperty link, ILinkProperty linkProperty, LinkPropertyUpdateFlags flags)
    {
        switch (link)
        {
            case GenericLinkProperty.SessionLength:
            {
                // Only data or result changes matter for the session length, not label changes.
                if ((flags & (LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result)) == 0)
                {
                    break;
                }
                if (linkProperty == null)
                {
                    break;
                }
                if (linkProperty.Data == null)
                {
                    break;
                }
                // While paused, an existing session time is kept, and only an empty label is
                // filled.
                if (isPaused &&
                        !string.IsNullOrEmpty(sliderGraph.SessionTimeLabelText))
                {
                    break;
                }
                sliderGraph.SessionTimeLabelText = linkProperty.Data;
                sliderGraph.DynamicLabelsLayout();
            }
            break;
            case GenericLinkProperty.SessionAveragePercentSuccess:
            {
                if ((flags & (LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result)) == 0)
                {
                    break;
                }
                if (linkProperty == null)
                {
                    break;
                }
                if (linkProperty.Data == null)
                {
                    break;
                }
                // Same pause rule as for the session length: an existing average is frozen and an
                // empty one is filled.
                if (isPaused && !string.IsNullOrEmpty(sliderGraph.AverageLabelText))
                {
                    break;
                }
                sliderGraph.AverageLabelText = linkProperty.Data;
                sliderGraph.DynamicLabelsLayout();
            }
            break;
            case GenericLinkProperty.TopGraphNumber:
            {
                // Only label changes matter here, because the number itself is polled in Update.
                if ((flags & LinkPropertyUpdateFlags.Label) != LinkPropertyUpdateFlags.Label)
                {
                    break;
                }
                topNumberUnitsText.Text = linkProperty == null ?
                                          "" :
                                          linkProperty.Label ?? "";
                // New units text can change its size, so the top column is marked for placing
                // again.
                layoutFlags |= LayoutFlags.TopGraphNumberArea;
            }
            break;
            case GenericLinkProperty.StartingLevel:
            {
                if ((flags & LinkPropertyUpdateFlags.Label) != LinkPropertyUpdateFlags.Label)
                {
                    break;
                }
                // A missing property clears both min label texts.
                if (linkProperty == null)
                {
                    sliderGraph.MinLabelFullText      = "";
                    sliderGraph.MinLabelShortenedText = "";
                    break;
                }
                sliderGraph.MinLabelFullText      = linkProperty.Label ?? "";
                sliderGraph.MinLabelShortenedText = sliderGraph.MinLabelFullText;
            }
            break;
            case GenericLinkProperty.TargetLevel:
            {
                if ((flags & LinkPropertyUpdateFlags.Label) != LinkPropertyUpdateFlags.Label)
                {
                    break;
                }
                // A missing property clears both max label texts.
                if (linkProperty == null)
                {
                    sliderGraph.MaxLabelFullText      = "";
                    sliderGraph.MaxLabelShortenedText = "";
                    break;
                }
                sliderGraph.MaxLabelFullText      = linkProperty.Label ?? "";
                sliderGraph.MaxLabelShortenedText = sliderGraph.MaxLabelFullText;
            }
            break;
        }
    }

    public float NumbersPercentY
    {
        get { return numbersPercentY; }
        set
        {
            // Exact comparison: any different value, however small the difference, schedules a
            // full layout.
            if (numbersPercentY != value)
            {
                numbersPercentY = value;
                layoutFlags                = LayoutFlags.All;
            }
        }
    }

    public ILayoutDimensionsProvider LayoutDimensionsProvider
    {
        get { return layoutDimensionsProvider; }
        // Null restores a fresh default provider, and either way a full layout is scheduled.
        set
        {
            layoutDimensionsProvider = value;
            if (layoutDimensionsProvider == null)
            {
                layoutDimensionsProvider = new DefaultLayoutDimensionsProvider();
            }
            layoutFlags = LayoutFlags.All;
        }
    }

    public bool UsesOrdinaryBackgroundForLineGraphs
    {
        get { return this.graphBackgroundTexture != null; }
        // True creates a background child once; Layout sets its pixel inset to the graph area, and
        // the grid stops drawing its own background. False destroys the child and returns
        // background drawing to the grid unless the background is clear.
        set
        {
            if (value)
            {
                if (graphBackgroundTexture != null)
                {
                    return;
                }

                var backgroundObject = new UnityEngine.GameObject("Graph Background");
                backgroundObject.transform.parent = this.gameObject.transform;
                backgroundObject.transform.localScale = new UnityEngine.Vector3(0, 0, 1);
                graphBackgroundTexture = backgroundObject.AddComponent<TeldeTix.Compat.UnityEngine.GUITexture>();
                graphBackgroundTexture.depth = -1;
                if (graphBackgroundTexture == null)
                {
                    UnityEngine.Debug.LogError("Failed to create a graph background texture");
                    UnityEngine.Object.Destroy(backgroundObject);
                    return;
                }
                // The texture is loaded from Resources.
                graphBackgroundTexture.texture = (UnityEngine.Resources.Load("gui/graph_bg") as UnityEngine.Texture);

                if (graphGrid != null)
                {
                    graphGrid.drawBackground = false;
                }
                layoutFlags = LayoutFlags.All;
            }
            else
            {
                if (graphBackgroundTexture == null)
                {
                    return;
                }

                // The whole child object is destroyed, not just the component.
                Destroy(graphBackgroundTexture.gameObject);
                graphBackgroundTexture = null;
                if (graphGrid != null)
                {
                    graphGrid.drawBackground = !gridBackgroundClear;
                }
            }
        }
    }

    /// <summary>
    /// Returns false until Layout has given the column a size, and Update then keeps the dirty bit.
    /// Units and value are stacked and centered vertically in the column, or in its upper half when
    /// the pacer graph is shown.
    /// </summary>
    private bool TryLayoutTopGraphNumberArea()
    {
        if (graphNumbersRect.width == 0 || graphNumbersRect.height == 0)
        {
            return false;
        }

        var lineVerticalHeight = graphNumbersRect.height;

        if (isPacerGraphVisible)
        {
            lineVerticalHeight /= 2;
        }

        // Height 76.5, units 14 px and value 40 px give (76.5 - 14 - 40) / 2 = 11.25; the units
        // then sit at 153 - 76.5 + 11.25 = 87.75 and the value at 101.75.
        float lineNumberOffsetY = (lineVerticalHeight - topNumberUnitsText.Size.y - topNumberText.Size.y) / 2;
        topNumberUnitsText.PixelOffset = new UnityEngine.Vector2(graphNumbersRect.width - graphNumbersMarginX,
                                                                 graphNumbersRect.height - lineVerticalHeight + lineNumberOffsetY);
        // The value sits right on top of its units, at the same right-anchored x: 148 - 14.8 =
        // 133.2.
        topNumberText.PixelOffset = new UnityEngine.Vector2(graphNumbersRect.width - graphNumbersMarginX,
                                                            topNumberUnitsText.PixelOffset.y + topNumberUnitsText.Size.y);

        return true;
    }

    /// <summary>
    /// Centers the bottom number and its units in the lower half of the column, then places the
    /// minus and plus buttons in GUI space just above the number.
    /// </summary>
    private bool TryLayoutBottomGraphNumberArea()
    {
        if (graphNumbersRect.width == 0 || graphNumbersRect.height == 0)
        {
            return false;
        }

        // The lower half is always used here, because this column is shown only while the pacer
        // graph is visible.
        float circleNumberOffsetY = (graphNumbersRect.height / 2 - bottomNumberUnitsText.Size.y - bottomNumberText.Size.y) / 2;
        bottomNumberUnitsText.PixelOffset = new UnityEngine.Vector2(graphNumbersRect.width - graphNumbersMarginX,
                                                                        circleNumberOffsetY);
        bottomNumberText.PixelOffset = new UnityEngine.Vector2(graphNumbersRect.width - graphNumbersMarginX,
                                                                   bottomNumberUnitsText.PixelOffset.y + bottomNumberUnitsText.Size.y);
        
        // Both buttons get the larger of the two glyph sizes, so they match.
        var minusSize = plusMinusButtonStyle.CalcSize(new UnityEngine.GUIContent("-"));
        var plusSize  = plusMinusButtonStyle.CalcSize(new UnityEngine.GUIContent("+"));
        var plusMinusButtonSize = new UnityEngine.Vector2(UnityEngine.Mathf.Max(minusSize.x, plusSize.x),
                                                          UnityEngine.Mathf.Max(minusSize.y, plusSize.y));

        minusRect.width  = plusMinusButtonSize.x;
        minusRect.height = plusMinusButtonSize.y;
        minusRect.x      = graphNumbersRect.x + graphNumbersMarginX;
        // Flips to GUI space from the top of the value text and then raises the buttons by a
        // quarter of their height: 768 - (25.25 + 40) - 30 / 4 = 695.25.
        minusRect.y      = ScreenHeight -
                           (bottomNumberText.PixelOffset.y + bottomNumberText.Size.y) -
                           minusRect.height / 4;
        plusRect = minusRect;
        // The plus button sits 5 px to the right of the minus button.
        plusRect.x = minusRect.x + minusRect.width + 5;

        return true;
    }

    public UnityEngine.Rect? AreaRestrictedFromUseBySliderGraph
    {
        // Write-only; forwarded to the slider and ignored before Awake.
        set
        {
            if (this.sliderGraph != null)
            {
                this.sliderGraph.AreaRestrictedFromUse = value;
            }
        }
    }

    /// <summary>
    /// With a target texture this never reports a change, because texture sizes arrive through the
    /// TargetTexture setter, which schedules a full layout. Otherwise it caches the new Screen
    /// size, so only the first caller after a resize sees true and runs the Layout.
    /// </summary>
    private bool CheckScreenSizeChanged()
    {
        if (TargetTexture != null)
        {
            return false;
        }

        if (screenWidth  != UnityEngine.Screen.width ||
            screenHeight != UnityEngine.Screen.height)
        {
            screenWidth     = UnityEngine.Screen.width;
            screenHeight    = UnityEngine.Screen.height;
            return true;
        }
        return false;
    }

    public bool IsSliderLabelsVisible
    {
        // Visible only when both the local flag and the slider's own flag are set.
        get { return isSliderLabelsVisible && this.sliderGraph.IsLabelsVisible; }
        set
        {
            // Passed to the slider only on an actual change.
            if (isSliderLabelsVisible != value)
            {
                isSliderLabelsVisible = value;
                this.sliderGraph.IsLabelsVisible = value;
            }
        }
    }

    public bool IsPacerGraphVisible
    {
        get { return isPacerGraphVisible; }
        set
        {
            // Toggles the bottom graphs and texts (kept hidden while the manager is disabled),
            // drops the numbers background so Layout loads the matching one, and schedules a full
            // layout because the top graph height and the number positions depend on this flag.
            if (isPacerGraphVisible != value)
            {
                isPacerGraphVisible = value;

                if (this.bottomGraph != null)
                {
                    this.bottomGraph.enabled = this.enabled & value;
                }
                if (this.bottomGraphSecondary != null)
                {
                    this.bottomGraphSecondary.enabled = this.enabled & value;
                }
                bottomNumberText.Visible = this.enabled & value;
                bottomNumberUnitsText.Visible = this.enabled & value;
                numbersBackgroundTexture = null;

                this.layoutFlags = LayoutFlags.All;
            }
        }
    }

    /// <summary>
    /// Chooses the two-number background when the pacer graph is shown, and the single-number one
    /// otherwise.
    /// </summary>
    private UnityEngine.Texture LoadNumbersBackgroundTexture()
    {
        if (isPacerGraphVisible)
        {
            return UnityEngine.Resources.Load("gui/numbers_bg") as UnityEngine.Texture;
        }

        return UnityEngine.Resources.Load("gui/single_number_bg") as UnityEngine.Texture;
    }

    /// <summary>
    /// Contract used by Layout: set the screen size, call Calculate, then read StandardWidth and
    /// StandardHeight for proportions and ExtraWidth, which is added to the graph width.
    /// </summary>
    public interface ILayoutDimensionsProvider
    {
        void Calculate();
        int StandardWidth      { get; }
        int StandardHeight     { get; }
        int ExtraWidth         { get; }
        int ScreenWidth        { get; set; }
        int ScreenHeight       { get; set; }
    }

    /// <summary>
    /// Wraps a WindowLayout and recalculates lazily. Any size change marks it dirty, and the first
    /// read of a dimension then recalculates.
    /// </summary>
    public class DefaultLayoutDimensionsProvider : ILayoutDimensionsProvider
    {
        /// <summary>
        /// Holds the computed dimensions that the getters below read.
        /// </summary>
        private readonly WindowLayout windowLayout = new WindowLayout();
        private int?                  screenWidth;
        private int?                  screenHeight;

        public DefaultLayoutDimensionsProvider()
        {
            // Starts dirty, so the first dimension read calculates even without an explicit
            // Calculate call.
            NeedsCalculate = true;
        }

        protected bool NeedsCalculate { get; private set; }

        /// <summary>
        /// Clears the dirty mark, then recalculates from the effective screen size.
        /// </summary>
        public virtual void Calculate()
        {
            NeedsCalculate = false;
            windowLayout.OnWindowResize(ScreenWidth, ScreenHeight);
        }

        public virtual int StandardWidth
        {
            get
            {
                if (NeedsCalculate)
                {
                    Calculate();
                }
                return windowLayout.GetStandardWidth();
            }
        }

        public virtual int StandardHeight
        {
            get
            {
                if (NeedsCalculate)
                {
                    Calculate();
                }
                return windowLayout.GetStandardHeight();
            }
        }

        public virtual int ExtraWidth
        {
            get
            {
                if (NeedsCalculate)
                {
                    Calculate();
                }
                return windowLayout.GetExtraWidth();
            }
        }

        public virtual int ScreenWidth
        {
            // An unset size follows the live Screen width on every read.
            get { return screenWidth ?? (int)UnityEngine.Screen.width; }
            set
            {
                // Zero or a negative value unsets the size, which is how a null target texture
                // brings back screen sizing.
                if (value > 0)
                {
                    screenWidth = value;
                }
                else
                {
                    screenWidth = null;
                }
                NeedsCalculate = true;
            }
        }

        public virtual int ScreenHeight
        {
            get { return screenHeight ?? (int)UnityEngine.Screen.height; }
            set
            {
                if (value > 0)
                {
                    screenHeight = value;
                }
                else
                {
                    screenHeight = null;
                }
                NeedsCalculate = true;
            }
        }
    }

    /// <summary>
    /// Added to the graph camera's object so Unity calls its OnPostRender after that camera
    /// renders. It draws the grid first, then the top graph, then the bottom graphs only while the
    /// pacer graph is shown, so later lines land on top of earlier ones.
    /// </summary>
    private class PostRender : UnityEngine.MonoBehaviour
    {
        public BottomGraphsManager Parent { get; set; }

        private void OnPostRender()
        {
            if (Parent.graphGrid != null)
            {
                Parent.graphGrid.Render();
            }
            if (Parent.topGraph != null)
            {
                Parent.topGraph.Render();
            }
            if (Parent.IsPacerGraphVisible)
            {
                if (Parent.bottomGraph != null)
                {
                    Parent.bottomGraph.Render();
                }
                if (Parent.bottomGraphSecondary != null)
                {
                    Parent.bottomGraphSecondary.Render();
                }
            }
        }
    }
}
