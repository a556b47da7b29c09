/*
 * A Unity MonoBehaviour that lays out and drives a graph panel: heart-rate and pacer line graphs,
 * a numbers box beside them, a slider graph, a bottom control panel and the device status dialogs.
 * Start calls OnStart and then LayoutAll. Each Update runs OnUpdate, which applies pending layout
 * flags, refreshes the HR and pacer text, lays everything out again after a resize or when
 * layoutAll is set, and eases opacities. When the pausing status, its text or forceUpdateStatus
 * changes, OnUpdate also shows or hides the status dialogs and pauses or resumes the graphs. The
 * graphs are drawn either by the legacy components laid out here or by a BottomGraphsManager, and
 * most layout and drawing branches check which one is active; many setters only raise flags, so
 * the real work happens on the next Update or OnGUI pass.
 */
using UnityEngine;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Compat.UnityEngine;
using TeldeTix.Widgets.Primitives;
using UnityEngine.Assertions;

public class GraphLayoutBase : MonoBehaviour
{
    /// <summary>
    /// Keys into GenericDevice.StatusExtras. RestartOption and DisableSCLOption also serve as the
    /// Ids of the custom buttons built for pausing errors in OnUpdate.
    /// </summary>
    public static class DeviceStatusExtras
    {
        public static readonly string DisableSCLOption = "DisableSCLOption";
        public static readonly string SensorType = "SensorType";
        public static readonly string RestartOption = "RestartOption";
        public static readonly string IsCalibrating = "IsCalibrating";
    }

    /// <summary>
    /// Bits for deferred label and dialog layout work. The SessionTime and HRVAverage setters and
    /// LayoutAll set them, and ProcessLayoutFlags clears them at the start of each OnUpdate.
    /// </summary>
    [System.Flags]
    private enum LayoutFlags
    {
        None = 0,

        SessionTime = (1 << 0),
        HRVAverage = (1 << 1),
        GP8BVPSensitivityDialogWindow = (1 << 2),
        EmWaveAdapterExtraSignalQualityCheckDialogWindow = (1 << 3),

        All = (SessionTime | HRVAverage | GP8BVPSensitivityDialogWindow | EmWaveAdapterExtraSignalQualityCheckDialogWindow),
    };

    public UnityEngine.GUIStyle Style;
    public string FontName = "Arial";
    /// <summary>
    /// Computed in LayoutAll. When the bottom graphs are hidden or a manager is active, LayoutAll
    /// only zeroes the size of numbersRect, and the other rects keep their previous values.
    /// </summary>
    protected Rect graphRect = new Rect(0, 0, 0, 0);
    protected Rect numbersRect = new Rect(0, 0, 0, 0);
    protected Rect numbersHRRect = new Rect(0, 0, 0, 0);
    protected Rect numbersPacerRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Fraction of the numbers box width kept free to the right of the HR and pacer text; a 118 px
    /// wide box gives an 11.8 px margin.
    /// </summary>
    public float numbersRightMarginPercent = 0.1f;
    protected string HRText = "60";
    protected string PacerText = "10";
    protected Rect HRTextRect = new Rect(0, 0, 0, 0);
    protected Rect PacerTextRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// OnStart sets its font to size 36; LayoutGUI later replaces it with 30 or 42 depending on
    /// screen size.
    /// </summary>
    protected TeldeTix.UnityEngine.GUIStyle numbersStyle = new TeldeTix.UnityEngine.GUIStyle();
    protected Rect hrvRect = new Rect(0, 0, 0, 0);
    protected Rect mainRect = new Rect(0, 0, 0, 0);
    protected Rect mainContentRect = new Rect(0, 0, 0, 0);
    public float standardRatio = 1.3333334f;
    /// <summary>
    /// Together with hrvPercentX this splits the standard width: the numbers box gets 0.116, the
    /// slider area is based on 0.371, and the line graph gets the remaining 0.513.
    /// </summary>
    public float numbersPercentX = 0.116f;
    public float hrvPercentX = 0.371f;
    /// <summary>
    /// LayoutAll sets textMargin to baseMargin multiplied by the WindowLayout font scale.
    /// </summary>
    protected float baseMargin = 20;
    protected float textMargin = 20;
    /// <summary>
    /// Cached screen size; OnUpdate compares it with Screen each frame and calls LayoutAll on any
    /// change.
    /// </summary>
    protected int screenWidth = Screen.width;
    protected int screenHeight = Screen.height;
    /// <summary>
    /// Current opacities are eased toward their target values in OnUpdate through
    /// Calc.TargetOpacity; OnDrawGUI uses the current values to fade the numbers.
    /// </summary>
    protected float hrOpacity = 1.0f;
    public float targetHROpacity = 1.0f;
    protected float pacerOpacity = 1.0f;
    public float targetPacerOpacity = 1.0f;
    public float targetRealPacerOpacity = 1.0f;
    protected TeldeTix.UnityEngine.GUIStyle plusButtonStyle = new TeldeTix.UnityEngine.GUIStyle();
    protected TeldeTix.UnityEngine.GUIStyle minusButtonStyle = new TeldeTix.UnityEngine.GUIStyle();
    protected Rect plusRect = new Rect(0, 0, 0, 0);
    protected Rect minusRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Opacity used by ShowElement and ShowAllElements for elements that are "hidden", so they are
    /// dimmed rather than removed.
    /// </summary>
    protected float opacityLow = 0.15f;

    protected IFeelBluetoothConnectionDialog iFeelBluetoothConnectionDialog = new IFeelBluetoothConnectionDialog();
    private readonly GP8BVPSensitivityDialogWindow gp8BVPSensitivityDialogWindow = new GP8BVPSensitivityDialogWindow();
    private readonly EmWaveAdapterExtraSignalQualityCheckDialogWindow emWaveAdapterExtraSignalQualityCheckDialogWindow = new EmWaveAdapterExtraSignalQualityCheckDialogWindow();
    protected string sessionTime = string.Empty;
    protected string hrvAverage = string.Empty;

    public enum Graph
    {
        HRNumber,
        HRLine,
        HRV,
        SCL,
        PacerNumber,
        PacerLine,
        HRPacerLine,
        HRPacerNumber
    }

    /// <summary>
    /// Set in OnWake. A later instance destroys its own component and leaves the first one in
    /// place.
    /// </summary>
    public static GraphLayoutBase instance = null;

    /// <summary>
    /// Scales the measured text heights when LayoutAll centres the numbers and unit labels
    /// vertically.
    /// </summary>
    public static float FontLineSpacingAdjust = 0.85f;

    /// <summary>
    /// Together with lastStatusDescription this snapshots the StatusAlert state. The status block
    /// in OnUpdate therefore runs on the first update unless StatusAlert already reports 1 with an
    /// empty string.
    /// </summary>
    protected int lastStatus = 1;
    protected string lastStatusDescription = string.Empty;
    protected float numbersPercentY = 0.3f;
    /// <summary>
    /// Cached seconds-per-breath mode; pacerUnitsText is relabelled only when ActiveUser's
    /// breaths-per-minute setting flips.
    /// </summary>
    protected bool isSPB = true;
    /// <summary>
    /// Handles from the ControlPanelInsertBeforeGraphsVisibilityToggleButton overloads, kept in
    /// insertion order. The last one is the anchor for the next insert and for the toggle button.
    /// </summary>
    List<object> handlesBeforeGraphsVisibilityToggle = new List<object>();
    bool bottomGraphsShown = true;
    /// <summary>
    /// Starts true so the first OnUpdate lays everything out. TriggerLayoutAll, HideBottomGraphs
    /// and RestoreBottomGraphs set it again.
    /// </summary>
    bool layoutAll = true;
    bool allowStatusAlert = true;
    public bool AllowStatusAlert
    {
        get { return allowStatusAlert; }
        set
        {
            // Turning alerts off closes the status window and the three dialogs at once and forces
            // a status re-check. MovementErrorAlert.Enabled below is recomputed even when the
            // value does not change.
            if (allowStatusAlert != value)
            {
                allowStatusAlert = value;
                forceUpdateStatus = true;

                if (!allowStatusAlert)
                {
                    HideStatusAlert();

                    gp8BVPSensitivityDialogWindow.Hide();
                    emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
                    iFeelBluetoothConnectionDialog.Close();
                }
            }

            // The same Enabled rule appears in four places. It is true only when alerts are
            // allowed, no disable-SCL dialog is open, and either the current section is not Coach
            // or movement alerts are allowed there.
            MovementErrorAlert.Enabled = allowStatusAlert && _disableSCLCheckDlg == null && (Nav.instance.GetCurrentSection() != Nav.Section.Coach || allowMovementErrorAlert);
        }
    }

    bool allowMovementErrorAlert = true;
    public bool AllowMovementErrorAlert
    {
        get { return allowMovementErrorAlert; }
        set
        {
            allowMovementErrorAlert = value;
            MovementErrorAlert.Enabled = allowStatusAlert && _disableSCLCheckDlg == null && (Nav.instance.GetCurrentSection() != Nav.Section.Coach || allowMovementErrorAlert);
        }
    }

    /// <summary>
    /// Wraps the backing field so every assignment also recomputes MovementErrorAlert.Enabled.
    /// OnDestroy writes the field directly and skips this.
    /// </summary>
    protected GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> disableSCLCheckDlg
    {
        get
        {
            return _disableSCLCheckDlg;
        }
        set
        {
            _disableSCLCheckDlg = value;
            MovementErrorAlert.Enabled = allowStatusAlert && _disableSCLCheckDlg == null && (Nav.instance.GetCurrentSection() != Nav.Section.Coach || allowMovementErrorAlert);
        }
    }

    bool isSliderLabelsVisible = true;

    /// <summary>
    /// Also returns false if isSliderLabelsVisible is disabled
    /// </summary>
    public bool IsSliderLabelsVisible
    {
        get
        {
            // In manager mode the manager's own flag decides; otherwise the active slider's label
            // state decides.
            if (isSliderLabelsVisible && useBottomGraphsManager && bottomGraphsManager != null)
                return bottomGraphsManager.IsSliderLabelsVisible;
            return isSliderLabelsVisible && activeSlider.IsLabelsVisible;
        }
        set
        {
            // Forwarded only on a change, and only to whichever side is active at the moment; a
            // manager created later gets the stored value copied in OnStart or
            // UseBottomGraphsManager.
            if (isSliderLabelsVisible != value)
            {
                isSliderLabelsVisible = value;
                if (useBottomGraphsManager && bottomGraphsManager != null)
                    bottomGraphsManager.IsSliderLabelsVisible = value;
                else
                    activeSlider.IsLabelsVisible = value;
            }
        }
    }

    bool isPacerGraphVisible = true;

    /// <summary>
    /// Only stored and passed to the manager when one is active; the legacy pacer line is not
    /// affected by this flag.
    /// </summary>
    public bool IsPacerGraphVisible
    {
        get { return isPacerGraphVisible; }
        set
        {
            if (isPacerGraphVisible != value)
            {
                isPacerGraphVisible = value;
                if (useBottomGraphsManager && bottomGraphsManager != null)
                {
                    bottomGraphsManager.IsPacerGraphVisible = value;
                }
            }
        }
    }
    /// <summary>
    /// Serialized mode switch. The serialized bottomGraphsManager reference is moved aside in
    /// Awake, so the field is non-null only after OnStart or UseBottomGraphsManager activates a
    /// manager.
    /// </summary>
    [SerializeField]
    private bool useBottomGraphsManager;
    [SerializeField]
    protected BottomGraphsManager bottomGraphsManager;

    public TeldeTix.Compat.UnityEngine.GUITexture graphBackground;
    public LineGraphGrid graphGrid;
    public LineGraph graphHR;
    public LineGraph graphPacer;
    public TeldeTix.Compat.UnityEngine.GUITexture numbersBackground;
    [SerializeField]
    private string numbersHRUnitsText;
    public SliderGraph hrvSlider;
    public SliderGraph sclSlider;
    /// <summary>
    /// Starts as hrvSlider in Awake and changes through SetActiveSlider. Many methods dereference
    /// it without a null check, so hrvSlider needs to be assigned before Awake.
    /// </summary>
    protected SliderGraph activeSlider;
    /// <summary>
    /// Consumed by OnDrawGUI, which runs LayoutGUI once and clears it.
    /// </summary>
    protected bool guiNeedsLayout;
    public Texture opacityCover;
    private LayoutFlags layoutFlags;
    /// <summary>
    /// Set by device extra updates, movement alert events and AllowStatusAlert; it makes the next
    /// OnUpdate re-evaluate the status dialogs even when the status is unchanged.
    /// </summary>
    protected bool forceUpdateStatus;
    /// <summary>
    /// These four values are filled from WindowLayout by CalcNumbersRect on every LayoutAll.
    /// </summary>
    protected int standardWidth;
    protected int standardHeight;
    protected int extraHeight;
    protected int extraWidth;
    public LineGraph graphRealPacer;
    public GameObject objectGraphRealPacer;
    /// <summary>
    /// Set in OnStart when a breath-capable device or the Respiration feedback class is present; it
    /// decides whether a real pacer line is added.
    /// </summary>
    private bool bUserRealPacer;
    protected GP8HRSourceOptions gp8HRSourceOptions;
    private GP8User2HRSourceOptions gp8User2HRSourceOptions;
    /// <summary>
    /// The manager assigned in the scene. Unlike one made by CreateBottomGraphsManager, it is
    /// reused and never destroyed when manager mode is turned off.
    /// </summary>
    private BottomGraphsManager externallySetBottomGraphsManager;


    /// <summary>
    /// Virtual hook called at the end of Awake. Unity's Destroy takes effect after the current
    /// frame's work, so the duplicate's Awake setup has already run.
    /// </summary>
    protected virtual void OnWake()
    {
        if (instance != null)
        {
            Debug.Log("Destroying duplicate GraphLayoutBase");
            UnityEngine.Object.Destroy(this);
            return;
        }
        instance = this;
    }

    /// <summary>
    /// Builds the unit labels and the control panel that OnGUI, LayoutAll and the ControlPanel
    /// methods dereference; any ControlPanel call before this Awake would find controlPanel null.
    /// </summary>
    private void Awake()
    {
        activeSlider = hrvSlider;
        if (sclSlider != null)
            sclSlider.Visible = false;

        hrUnitsText = new TeldeTix.GUIText();
        hrUnitsText.Anchor = TextAnchor.LowerRight;
        hrUnitsText.FontProvider = Calc.DefaultFontProvider;
        hrUnitsText.MaximalFontSize = 9;
        hrUnitsText.Color = Color.black;
        // In manager mode the unit labels start hidden; LegacyBottomGraphsShown and
        // ShowHRPacerUnits change them later.
        hrUnitsText.Visible = !useBottomGraphsManager;

        pacerUnitsText = new TeldeTix.GUIText();
        pacerUnitsText.Anchor = TextAnchor.LowerRight;
        pacerUnitsText.FontProvider = Calc.DefaultFontProvider;
        pacerUnitsText.MaximalFontSize = 9;
        pacerUnitsText.Color = Color.black;
        pacerUnitsText.Visible = !useBottomGraphsManager;

        controlPanel = new TeldeTix.Widgets.HorizontalLayout();
        controlPanel.FontMaxSize = 15;
        controlPanel.Alignment = TextAnchor.LowerCenter;
        // The spacer is the anchor after which the first inserted element, or the toggle button
        // when none exists, is placed.
        controlPanelElementSpacer = controlPanel.AppendElementSpacer();

        // Detaches the scene-assigned manager so it becomes active only when OnStart or
        // UseBottomGraphsManager selects it.
        externallySetBottomGraphsManager = bottomGraphsManager;
        bottomGraphsManager = null;

        OnWake();
    }

    /// <summary>
    /// Creates a child GameObject under parent with a BottomGraphsManager that reads its data from
    /// SVClient.instance and draws grey grid lines.
    /// </summary>
    static BottomGraphsManager CreateBottomGraphsManager(GameObject parent)
    {
        BottomGraphsManager mgr = new GameObject("Bottom Graphs Manager")
        {
            transform =
            {
                parent = parent.transform
            }
        }.AddComponent<BottomGraphsManager>();
        mgr.GenericLinkPropertyProvider = SVClient.instance;
        mgr.UsesOrdinaryBackgroundForLineGraphs = true;
        mgr.SetLineGraphGridColor(new Color(0.35f, 0.35f, 0.35f, 1), new Color(0.58f, 0.58f, 0.58f));
        return mgr;
    }

    protected virtual void OnStart()
    {
        // A manager is activated here only when the server is connected, manager mode is on and
        // none is active yet. The scene one is preferred and a new one is created otherwise.
        if (SVClient.instance != null &&
            SVClient.instance.IsConnected() &&
            useBottomGraphsManager &&
            bottomGraphsManager == null)
        {
            bottomGraphsManager = externallySetBottomGraphsManager;
            if (bottomGraphsManager == null)
                bottomGraphsManager = CreateBottomGraphsManager(gameObject);
            if (bottomGraphsManager != null)
            {
                bottomGraphsManager.IsSliderLabelsVisible = isSliderLabelsVisible;
                bottomGraphsManager.IsPacerGraphVisible = isPacerGraphVisible;
            }
            EnableBottomGraphsManagerEvents();
        }

        WindowLayout.Instance.OnWindowResize();

        minusButtonStyle.font = Calc.DefaultFontProvider.GetFont(24);
        minusButtonStyle.normal.textColor = new Color(1, 1, 1, 1);
        minusButtonStyle.alignment = TextAnchor.LowerCenter;

        plusButtonStyle.font = Calc.DefaultFontProvider.GetFont(24);
        plusButtonStyle.normal.textColor = new Color(1, 1, 1, 1);
        plusButtonStyle.alignment = TextAnchor.LowerCenter;

        numbersStyle.font = Calc.DefaultFontProvider.GetFont(36);
        numbersStyle.normal.textColor = new Color(1, 1, 1, 1);
        numbersStyle.alignment = TextAnchor.LowerRight;
        numbersStyle.clipping = TextClipping.Overflow;

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // Any one of these devices, or the Respiration feedback class, enables the real pacer
            // line.
            if (SVClient.instance.DeviceExists("BR") ||
                SVClient.instance.DeviceExists("GP8") ||
                SVClient.instance.FeedbackClassAvailable("Respiration"))
            {
                bUserRealPacer = true;
            }
        }

        //add real pacer to graph if device BR or GP8 exists.
        if (bUserRealPacer && graphRealPacer == null)
        {
            // The real pacer line is added as an extra LineGraph component on the object found by
            // name. If none is found, graphRealPacer stays null, and every later use is
            // null-guarded.
            objectGraphRealPacer = GameObject.Find("Line Graph Grid");
            if (objectGraphRealPacer)
            {
                graphRealPacer = objectGraphRealPacer.AddComponent<LineGraph>();
                graphRealPacer.lineColor = new Color(1.0f, 1.0f, 0.0f, 0.7f);
                // The error colour equals the line colour, so error samples look the same as
                // normal ones on this line.
                graphRealPacer.lineErrorColor = graphRealPacer.lineColor;
                graphRealPacer.linkProp = ServerData.LinkProperty.BREATH_PACER_REAL;
                graphRealPacer.errorLinkProp = ServerData.LinkProperty.BREATH_PACER_REAL_ERROR;
            }
        }

        if (SVClient.instance != null && SVClient.instance.DeviceExists("GP8"))
        {
            // Created only for a GP8 device. Otherwise they stay null, and OnUpdate passes empty
            // HR source strings to the Bluetooth dialog check.
            gp8HRSourceOptions = new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing, false);
            gp8User2HRSourceOptions = new GP8User2HRSourceOptions(SVClient.instance.mAdvancedGraphing, false);
        }

        if (graphRealPacer != null)
        {
            graphRealPacer.ShowLabel = false;
        }

        // With an active manager, the legacy components are switched off so only the manager draws
        // the graphs.
        if (bottomGraphsManager != null)
            LegacyBottomGraphsShown = false;
    }

    public bool UseBottomGraphsManager
    {
        get { return useBottomGraphsManager; }
        set
        {
            // Switching on reuses the scene manager or creates one. Switching off destroys only a
            // created manager, restores slider labels, and shows the legacy graphs if they are
            // meant to be shown. Both paths request a full layout.
            if (useBottomGraphsManager == value)
                return;
            useBottomGraphsManager = value;
            if (useBottomGraphsManager)
            {
                bottomGraphsManager = externallySetBottomGraphsManager;
                // in case we're going on-demand, we need to create the instance with disabled show
                if (bottomGraphsManager == null)
                    bottomGraphsManager = CreateBottomGraphsManager(gameObject);
                // If the graphs are currently hidden, the new manager starts collapsed and
                // disabled to match.
                if (!bottomGraphsShown)
                {
                    bottomGraphsManager.VisibleHeightPercent = 0;
                    bottomGraphsManager.enabled = false;
                }
                // Subscribing lets manager layout changes trigger LayoutAll through
                // OnBottomGraphsLayoutChanged.
                EnableBottomGraphsManagerEvents();
                if (bottomGraphsManager != null)
                {
                    bottomGraphsManager.IsSliderLabelsVisible = isSliderLabelsVisible;
                    bottomGraphsManager.IsPacerGraphVisible = isPacerGraphVisible;
                }
                LegacyBottomGraphsShown = false;
            }
            else
            {
                if (bottomGraphsManager != null)
                {
                    DisableBottomGraphsManagerEvents();

                    // A scene-assigned manager is only detached, never destroyed, so it can be
                    // reused when manager mode is turned on again.
                    if (externallySetBottomGraphsManager == null)
                    {
                        Destroy(bottomGraphsManager.gameObject);
                    }
                    bottomGraphsManager = null;
                }

                activeSlider.IsLabelsVisible = isSliderLabelsVisible;
                if (bottomGraphsShown)
                    LegacyBottomGraphsShown = true;
            }
            TriggerLayoutAll();
        }
    }

    void Start()
    {
        // Computed before OnStart so movement alerts obey the current settings from the first
        // frame.
        MovementErrorAlert.Enabled = allowStatusAlert && _disableSCLCheckDlg == null && (Nav.instance.GetCurrentSection() != Nav.Section.Coach || allowMovementErrorAlert);
        hrUnitsText.Text = numbersHRUnitsText;

        // OnStart sets up the manager, fonts and real pacer that LayoutAll then places; this order
        // has to stay.
        OnStart();
        LayoutAll();

        if (SVClient.instance != null)
        {
            // All four extras route to the same handler, which only forces a status re-check on
            // the next update.
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.DisableSCLOption].Updated += DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.IsCalibrating].Updated += DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.RestartOption].Updated += DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.SensorType].Updated += DeviceStatusExtraUpdated;
        }

        MovementErrorAlert.Shown += OnMovementErrorAlertShown;
        MovementErrorAlert.Hidden += OnMovementErrorAlertHidden;
    }

    void OnDestroy()
    {
        // Closes every window this object opened and unsubscribes the same handlers Start added.
        // The dialog field is cleared directly, so the property setter and its Nav lookup are
        // skipped.
        if (statusAlertWnd != null)
        {
            statusAlertWnd.Close();
            statusAlertWnd = null;
        }

        if (_disableSCLCheckDlg != null)
        {
            _disableSCLCheckDlg.Close();
            _disableSCLCheckDlg = null;
        }

        gp8BVPSensitivityDialogWindow.Hide();
        emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();

        if (SVClient.instance != null)
        {
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.DisableSCLOption].Updated -= DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.IsCalibrating].Updated -= DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.RestartOption].Updated -= DeviceStatusExtraUpdated;
            SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.SensorType].Updated -= DeviceStatusExtraUpdated;
        }

        MovementErrorAlert.Shown -= OnMovementErrorAlertShown;
        MovementErrorAlert.Hidden -= OnMovementErrorAlertHidden;
    }

    /// <summary>
    /// The extra's name is only logged; whatever extra changed, the next OnUpdate rebuilds the
    /// status dialogs.
    /// </summary>
    void DeviceStatusExtraUpdated(IDevice device, string extra)
    {
        forceUpdateStatus = true;
        Debug.Log("Device status extra updated: " + extra);
    }

    public void ShowAllElements(bool show)
    {
        // Showing sets every target to 1 and hiding sets it to opacityLow (0.15). The grid always
        // stays at full opacity.
        float opacity = opacityLow;

        if (show)
            opacity = 1;

        targetHROpacity = opacity;
        targetPacerOpacity = opacity;
        activeSlider.targetOpacity = opacity;
        graphGrid.targetOpacity = 1;
        graphHR.targetOpacity = opacity;
        graphPacer.targetOpacity = opacity;
        if (graphRealPacer != null)
            graphRealPacer.targetOpacity = opacity;
    }

    protected void SetActiveSlider(SliderGraph slider)
    {
        // Moves state from the old slider to the new one: paused state, legacy layout rect, and
        // the three label texts. Then it hides the old slider. When the slider is unchanged or
        // none is active, only the last four lines run.
        if (activeSlider != null && activeSlider != slider)
        {
            if (activeSlider.IsPaused)
                slider.Pause();
            else
                slider.Resume();
            // Only in legacy mode with visible graphs does the slider own a rect on screen, so
            // only then is it copied and laid out.
            if (bottomGraphsShown && bottomGraphsManager == null)
            {
                slider.hrvRect = activeSlider.hrvRect;
                slider.LayoutAll();
            }

            if (slider.sessionTimeRemain != null && activeSlider.sessionTimeRemain != null)
                slider.sessionTimeRemain.text = activeSlider.sessionTimeRemain.text;

            if (slider.hrvAverage != null && activeSlider.hrvAverage != null)
                slider.hrvAverage.text = activeSlider.hrvAverage.text;

            if (slider.hrvSessionTime != null && activeSlider.hrvSessionTime != null)
                slider.hrvSessionTime.text = activeSlider.hrvSessionTime.text;
            if (bottomGraphsShown && bottomGraphsManager == null)
                slider.DynamicLabelsLayout();
            activeSlider.Visible = false;
        }

        activeSlider = slider;
        // The slider is visible only in legacy mode while the bottom graphs are shown; in manager
        // mode it stays hidden.
        activeSlider.Visible = bottomGraphsShown && bottomGraphsManager == null;
        activeSlider.targetOpacity = 1.0f;
        activeSlider.IsLabelsVisible = isSliderLabelsVisible;
    }

    public void ShowElement(Graph graph, bool show)
    {
        // Showing uses opacity 1 and hiding uses opacityLow. Showing one line dims the other line,
        // but hiding a line does not brighten the other. Hiding HRV or SCL dims the slider only if
        // it is the active one, and SCL requests are ignored when sclSlider is null.
        float opacity = opacityLow;

        if (show)
            opacity = 1;

        switch (graph)
        {
            case Graph.HRNumber:
                targetHROpacity = opacity;
                break;
            case Graph.HRLine:
                graphHR.targetOpacity = opacity;
                if (show)
                {
                    graphPacer.targetOpacity = opacityLow;
                    if (graphRealPacer != null)
                        graphRealPacer.targetOpacity = opacityLow;
                }
                break;
            case Graph.HRV:
                if (show)
                {
                    SetActiveSlider(hrvSlider);
                }
                else if (activeSlider != null && activeSlider == hrvSlider)
                {
                    activeSlider.targetOpacity = opacity;
                }
                break;
            case Graph.SCL:
                if (sclSlider != null)
                {
                    if (show)
                    {
                        SetActiveSlider(sclSlider);
                    }
                    else if (activeSlider != null && activeSlider == sclSlider)
                    {
                        activeSlider.targetOpacity = opacity;
                    }
                }
                break;
            case Graph.PacerNumber:
                targetPacerOpacity = opacity;
                break;
            case Graph.PacerLine:
                graphPacer.targetOpacity = opacity;
                if (graphRealPacer != null)
                {
                    graphRealPacer.targetOpacity = opacity; 
                }

                if (show)
                    graphHR.targetOpacity = opacityLow;
                break;
            case Graph.HRPacerLine:
                graphHR.targetOpacity = opacity;
                graphPacer.targetOpacity = opacity;
                if (graphRealPacer != null)
                    graphRealPacer.targetOpacity = opacity;
                break;
            case Graph.HRPacerNumber:
                targetHROpacity = opacity;
                targetPacerOpacity = opacity;
                break;
        }
    }

    public void ShowHRPacerUnits(bool show)
    {
        // Non-short-circuit AND of booleans; in manager mode the labels stay hidden whatever show
        // is.
        hrUnitsText.Visible = !useBottomGraphsManager & show;
        pacerUnitsText.Visible = !useBottomGraphsManager & show;
    }

    protected virtual void OnMainMenuButtonClick()
    {
    }

    protected GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> statusAlertWnd = null;
    GUIUtilities.DialogWindowResult<DialogWindow.ButtonType> _disableSCLCheckDlg = null;

    /// <summary>
    /// The disable-SCL dialog is not part of this check, so it does not count as blocking here.
    /// </summary>
    protected bool IsBlockingGUI
    {
        get { return IsAlertShown; }
    }

    public bool IsAlertShown
    {
        get
        {
            // True while any of the five alert surfaces is open.
            return statusAlertWnd != null ||
                iFeelBluetoothConnectionDialog.IsShown() ||
                gp8BVPSensitivityDialogWindow.IsShown ||
                emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown ||
                MovementErrorAlert.IsShown;
        }
    }

    protected virtual void OnUpdate()
    {
        ProcessLayoutFlags();

        // The cast truncates, so a rate of 72.9 shows as "72".
        HRText = ((int)ServerData.GetNonRangedProp(ServerData.LinkProperty.ABS_HEART_RATE)).ToString();
        PacerText = ActiveUser.instance.GetBPMStringIfNeeded(ServerData.GetNonRangedProp(ServerData.LinkProperty.SECONDS_PER_BREATH));
        // Relabels the pacer units only when the user's breath unit setting flips.
        if (isSPB != !ActiveUser.instance.IsBreathsPerMinute)
        {
            pacerUnitsText.Text = ActiveUser.instance.SecondsPerBreathLabel;
            isSPB = !ActiveUser.instance.IsBreathsPerMinute;
        }

        // A pending layout request or a screen size change both lead to one LayoutAll, after the
        // cached size is updated.
        if (layoutAll || screenWidth != Screen.width || screenHeight != Screen.height)
        {
            screenWidth = Screen.width;
            screenHeight = Screen.height;
            LayoutAll();
        }

        if (hrOpacity != targetHROpacity)
            hrOpacity = Calc.TargetOpacity(hrOpacity, targetHROpacity);

        if (pacerOpacity != targetPacerOpacity)
            pacerOpacity = Calc.TargetOpacity(pacerOpacity, targetPacerOpacity);

        // The status block runs only when the pausing code or its text changes, or when a refresh
        // was forced.
        if (StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) != lastStatus ||
            StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None) != lastStatusDescription ||
            forceUpdateStatus)
        {
            // A value of -1 takes the pausing branch, where dialogs may appear and every graph is
            // paused. Any other value closes all dialogs and resumes the graphs.
            if (StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None) == -1)
            {
                // A visible movement error alert takes priority. Every other status dialog is
                // closed, but the graphs are still paused below.
                if (MovementErrorAlert.IsShown)
                {
                    iFeelBluetoothConnectionDialog.Close();
                    HideStatusAlert();
                    gp8BVPSensitivityDialogWindow.Hide();
                    emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
                }
                else if (AllowStatusAlert)
                {
                    HideStatusAlert();
                    gp8BVPSensitivityDialogWindow.Hide();
                    emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();

                    // While a disable-SCL dialog is open, no new status dialogs are opened.
                    if (_disableSCLCheckDlg == null)
                    {
                        string hrSource = string.Empty, hrSource2 = string.Empty;
                        if (gp8HRSourceOptions != null)
                            hrSource = gp8HRSourceOptions.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
                        if (gp8User2HRSourceOptions != null)
                            hrSource2 = gp8User2HRSourceOptions.GetSavedOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString());
                        // The Bluetooth connection dialog takes precedence; while it is shown,
                        // neither specialised dialog nor the message box is opened.
                        if (iFeelBluetoothConnectionDialog.NeedToShow(hrSource, hrSource2) && !iFeelBluetoothConnectionDialog.IsShown())
                            iFeelBluetoothConnectionDialog.Show();
                        if (!iFeelBluetoothConnectionDialog.IsShown())
                        {
                            GUIUtilities.ButtonAttributes[] statusButtons = null;
                            string alertText = StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None);
                            DialogWindow.Type btnsType = DialogWindow.Type.NoButtons;

                            if (SVClient.instance != null &&
                                SVClient.instance.IsConnected())
                            {
                                // For these devices, outside SingleLevel mode, a status text
                                // containing "Finger sensors not connected" offers a Main Menu
                                // button.
                                if (SVClient.instance.DeviceExists("WD") ||
                                    SVClient.instance.DeviceExists("GP8") ||
                                    SVClient.instance.DeviceExists("IFEEL") ||
                                    SVClient.instance.DeviceExists("BioSignals") ||
                                    SVClient.instance.DeviceExists("CygnetCombiSensor"))
                                {
                                    if (SVClient.instance.GetRunMode() != SVClient.RunMode.SingleLevel
                                        && alertText.Contains("Finger sensors not connected"))
                                    {
                                        btnsType = DialogWindow.Type.MainMenu;
                                    }
                                }

                                // For GP8 with a BVP sensor that is not calibrating, the
                                // sensitivity dialog replaces the message box. Session statuses
                                // open it with High modality.
                                if (SVClient.instance.DeviceExists("GP8") &&
                                    SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.SensorType].Value == "BVP" &&
                                    SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.IsCalibrating].Value != "Yes")
                                {
                                    gp8BVPSensitivityDialogWindow.Show(StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), alertText,
                                        StatusAlert.IsSessionStatus() ? GUIUtilities.DialogWindowModalityClass.High
                                                                      : GUIUtilities.DialogWindowModalityClass.Normal, false);

                                    // The Main Menu extra button is offered only outside
                                    // SingleLevel mode; clicking it calls the virtual
                                    // OnMainMenuButtonClick.
                                    if (SVClient.instance.GetRunMode() != SVClient.RunMode.SingleLevel)
                                    {
                                        gp8BVPSensitivityDialogWindow.ExtraButtonText = "Main Menu";
                                        gp8BVPSensitivityDialogWindow.OnExtraButtonClick = OnMainMenuButtonClick;
                                    }

                                    gp8BVPSensitivityDialogWindow.LayoutInRect(mainRect);
                                }
                                else if (!StatusAlert.HasAliveOnlineError() &&
                                         !StatusAlert.HasLicenseStatus() &&
                                         SVClient.instance.DeviceExists("HMD"))
                                {

                                    emWaveAdapterExtraSignalQualityCheckDialogWindow.Show(
                                        StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), alertText,
                                        StatusAlert.IsSessionStatus() ? GUIUtilities.DialogWindowModalityClass.High
                                            : GUIUtilities.DialogWindowModalityClass.Normal, false);

                                    string emWaveRestartButtonText = SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.RestartOption].Value;
                                    // A Restart button is added only for pausing errors with a
                                    // non-empty RestartOption text. Clicking it asks the device to
                                    // restart and hides the dialog.
                                    if (SVClient.instance.GenericDevice.LastErrorKind == DeviceErrorKind.PausingError && !string.IsNullOrEmpty(emWaveRestartButtonText))
                                    {
                                        emWaveAdapterExtraSignalQualityCheckDialogWindow.AddExtraButton(emWaveRestartButtonText, () =>
                                        {
                                            SVClient.instance.GenericDevice.TryRestart();
                                            emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
                                        }
                                        );
                                    }

                                    emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(mainRect);
                                }
                                else
                                {
                                    // Generic path. The checks run in priority order: an
                                    // alive-online error gives OK, a license status gives Main
                                    // Menu, and a pausing error with at least one option text
                                    // gives custom buttons. OK and the license case overwrite the
                                    // earlier finger-sensor Main Menu choice.
                                    string disableSCLButtonText = SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.DisableSCLOption].Value;
                                    string restartButtonText = SVClient.instance.GenericDevice.StatusExtras[DeviceStatusExtras.RestartOption].Value;

                                    if (StatusAlert.HasAliveOnlineError())
                                    {
                                        btnsType = DialogWindow.Type.OK;
                                    }
                                    else if (StatusAlert.HasLicenseStatus())
                                    {
                                        btnsType = DialogWindow.Type.MainMenu;
                                    }
                                    else if (SVClient.instance.GenericDevice.LastErrorKind == DeviceErrorKind.PausingError)
                                    {
                                        if (!string.IsNullOrEmpty(restartButtonText) || !string.IsNullOrEmpty(disableSCLButtonText))
                                        {
                                            // If Main Menu was already chosen, a "Main Menu"
                                            // button goes after the option buttons. With both
                                            // texts the result is restart, disable SCL, Main Menu;
                                            // with only restart text it is restart, Main Menu. The
                                            // else branch builds the same sets without Main Menu.
                                            if (btnsType == DialogWindow.Type.MainMenu)
                                            {
                                                if (!string.IsNullOrEmpty(restartButtonText) && !string.IsNullOrEmpty(disableSCLButtonText))
                                                {
                                                    statusButtons = new GUIUtilities.ButtonAttributes[]
                                                    {
                                        new GUIUtilities.ButtonAttributes() { Text = restartButtonText, Id = DeviceStatusExtras.RestartOption },
                                        new GUIUtilities.ButtonAttributes() { Text = disableSCLButtonText, Id = DeviceStatusExtras.DisableSCLOption },
                                        (GUIUtilities.ButtonAttributes)"Main Menu"
                                                    };
                                                }
                                                else if (!string.IsNullOrEmpty(restartButtonText))
                                                {
                                                    statusButtons = new GUIUtilities.ButtonAttributes[]
                                                    {
                                        new GUIUtilities.ButtonAttributes() { Text = restartButtonText, Id = DeviceStatusExtras.RestartOption },
                                        (GUIUtilities.ButtonAttributes)"Main Menu"
                                                    };
                                                }
                                                else
                                                {
                                                    statusButtons = new GUIUtilities.ButtonAttributes[]
                                                    {
                                        new GUIUtilities.ButtonAttributes() { Text = disableSCLButtonText, Id = DeviceStatusExtras.DisableSCLOption },
                                        (GUIUtilities.ButtonAttributes)"Main Menu"
                                                    };
                                                }
                                            }
                                            else
                                            {
                                                if (!string.IsNullOrEmpty(restartButtonText) && !string.IsNullOrEmpty(disableSCLButtonText))
                                                {
                                                    statusButtons = new GUIUtilities.ButtonAttributes[]
                                                    {
                                        new GUIUtilities.ButtonAttributes() { Text = restartButtonText, Id = DeviceStatusExtras.RestartOption },
                                        new GUIUtilities.ButtonAttributes() { Text = disableSCLButtonText, Id = DeviceStatusExtras.DisableSCLOption }
                                                    };
                                                }
                                                else if (!string.IsNullOrEmpty(restartButtonText))
                                                {
                                                    statusButtons = new GUIUtilities.ButtonAttributes[]
                                                    {
                                        new GUIUtilities.ButtonAttributes() { Text = restartButtonText, Id = DeviceStatusExtras.RestartOption }
                                                    };
                                                }
                                                else
                                                {
                                                    statusButtons = new GUIUtilities.ButtonAttributes[]
                                                    {
                                        new GUIUtilities.ButtonAttributes() { Text = disableSCLButtonText, Id = DeviceStatusExtras.DisableSCLOption }
                                                    };
                                                }
                                            }

                                            // Set last so the earlier MainMenu check above still
                                            // sees the finger-sensor choice.
                                            btnsType = DialogWindow.Type.CustomButtons;
                                        }
                                    }
                                }
                            }

                            // Both specialised dialogs were hidden at the start of this branch, so
                            // this checks only whether one was opened just above.
                            if (!gp8BVPSensitivityDialogWindow.IsShown && !emWaveAdapterExtraSignalQualityCheckDialogWindow.IsShown)
                            {
                                statusAlertWnd = GUIUtilities.Instance.MessageBox(StatusAlert.GetDeviceString(StatusAlert.StatusIgnoreFlags.None), alertText, btnsType,
                                    StatusAlert.IsSessionStatus() ? GUIUtilities.DialogWindowModalityClass.High : GUIUtilities.DialogWindowModalityClass.Normal);
                                // Custom buttons are applied after the box is created, and only
                                // for the CustomButtons type, the only case where statusButtons is
                                // filled.
                                if (btnsType == DialogWindow.Type.CustomButtons)
                                    statusAlertWnd.SetButtons(statusButtons);
                                statusAlertWnd.ParentRect = mainRect;
                            }
                        }
                    }

                }

                // Pausing happens whether or not any dialog was actually shown.
                graphHR.Pause();
                graphPacer.Pause();
                activeSlider.Pause();
                if (graphRealPacer != null)
                    graphRealPacer.Pause();
                if (bottomGraphsManager != null)
                    bottomGraphsManager.Pause();

                // Subclass hook; the base does nothing.
                OnShowStatusAlert();
            }
            else
            {
                // The status is no longer pausing: every dialog is closed and every graph resumes.
                HideStatusAlert();
                gp8BVPSensitivityDialogWindow.Hide();
                emWaveAdapterExtraSignalQualityCheckDialogWindow.Hide();
                iFeelBluetoothConnectionDialog.Close();
                graphHR.Resume();
                graphPacer.Resume();
                activeSlider.Resume();
                if (graphRealPacer != null)
                    graphRealPacer.Resume();
                if (bottomGraphsManager != null)
                    bottomGraphsManager.Resume();

                OnHideStatusAlert();
            }

            // Snapshot of the state just handled, so the block runs again only on the next change.
            lastStatus = StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None);
            lastStatusDescription = StatusAlert.GetStatusString(StatusAlert.StatusIgnoreFlags.None);
            forceUpdateStatus = false;
        }

        // Runs every frame while the Bluetooth dialog is shown, apart from the status change
        // block.
        if (iFeelBluetoothConnectionDialog.IsShown())
            iFeelBluetoothConnectionDialog.Update();
    }

    protected virtual void OnShowStatusAlert()
    {
    }

    protected virtual void OnHideStatusAlert()
    {
    }

    /// <summary>
    /// Delegates to the virtual OnUpdate so subclasses can extend the per-frame work.
    /// </summary>
    void Update()
    {
        OnUpdate();
    }

    protected virtual void LayoutGUI()
    {
        // adjust font sizes a little bit for very small displays.
        if (Screen.width < 1024 || Screen.height < 768)
        {
            minusButtonStyle.font = Calc.DefaultFontProvider.GetFont(16);
            plusButtonStyle.font = Calc.DefaultFontProvider.GetFont(16);
            numbersStyle.font = Calc.DefaultFontProvider.GetFont(30);
        }
        else
        {
            minusButtonStyle.font = Calc.DefaultFontProvider.GetFont(24);
            plusButtonStyle.font = Calc.DefaultFontProvider.GetFont(24);
            numbersStyle.font = Calc.DefaultFontProvider.GetFont(42);
        }

        // The control panel fills mainContentRect, but its bottom edge depends on graph
        // visibility: the full screen height when hidden, the height above the manager's rect in
        // manager mode, or Screen.height minus hrvRect.yMax in legacy mode. For example, 768 minus
        // a 200 px manager gives 568.
        Rect parentRect = mainContentRect;
        if(!bottomGraphsShown)
            parentRect.yMax = Screen.height;
        else
        {
            if (bottomGraphsManager != null)
                parentRect.yMax = Screen.height - bottomGraphsManager.GUIRect.height;
            else
                parentRect.yMax = Screen.height - hrvRect.yMax;
        }

        controlPanel.Frame = parentRect;
    }

    protected virtual void OnDrawGUI()
    {
        // Layout runs here, inside OnGUI, because the font and control panel sizes are set during
        // a GUI pass.
        if (guiNeedsLayout)
        {
            LayoutGUI();
            guiNeedsLayout = false;
        }

        if (iFeelBluetoothConnectionDialog.IsShown())
            iFeelBluetoothConnectionDialog.Render();

        // The Bluetooth dialog is drawn before this line. Everything drawn after it is disabled
        // while a modal window or that dialog is open.
        GUI.enabled = !GUIUtilities.Instance.IsModal && !iFeelBluetoothConnectionDialog.IsShown();

        // With hidden graphs nothing more is drawn; GUI.color has not been changed yet, so no
        // restore is needed.
        if (!bottomGraphsShown)
            return;

        Color oldGUIColor = GUI.color;

        // In legacy mode a cover with alpha 1 minus opacity fades the numbers box; at opacity 0.15
        // the cover alpha is 0.85.
        if (hrOpacity != 1.0f && bottomGraphsManager == null)
        {
            GUI.color = new Color(1, 1, 1, 1.0f - hrOpacity);
            GUI.DrawTexture(numbersHRRect.RectToGUI(), opacityCover);
        }

        if (pacerOpacity != 1.0f && bottomGraphsManager == null)
        {
            GUI.color = new Color(1, 1, 1, 1.0f - pacerOpacity);
            GUI.DrawTexture(numbersPacerRect.RectToGUI(), opacityCover);
        }

        if (bottomGraphsManager == null)
        {
            GUI.color = new Color(1, 1, 1, hrOpacity);
            GUI.Label(HRTextRect.RectToGUI(), HRText, numbersStyle.Internal);

            GUI.color = new Color(1, 1, 1, pacerOpacity);
            GUI.Label(PacerTextRect.RectToGUI(), PacerText, numbersStyle.Internal);

            // The +/- buttons appear only when connected, with an optimal breath rate found and
            // the pacer number fully opaque in both target and current value.
            if (SVClient.instance != null &&
                SVClient.instance.IsConnected() &&
                ActiveUser.instance.IsOptimalBreathRateFound &&
                targetPacerOpacity == 1.0f &&
                pacerOpacity == 1.0f)
            {
                // A null behaviour counts as Adaptive, so the breath time can then be adjusted.
                if ((SVClient.instance.CurrentBehaviour ?? BreathPacerBehaviour.Adaptive) == BreathPacerBehaviour.Adaptive)
                {
                    if (GUI.Button(minusRect, "-", minusButtonStyle.Internal))
                    {
                        SVClient.instance.DecreaseBreathTime();
                    }
                    if (GUI.Button(plusRect, "+", plusButtonStyle.Internal))
                    {
                        SVClient.instance.IncreaseBreathTime();
                    }
                }
            }
        }


        // Restores the colour changed by the labels and covers above.
        GUI.color = oldGUIColor;
    }

    void OnGUI()
    {
        // IMGUI draws later calls on top, so the numbers and dialogs from OnDrawGUI appear over
        // the labels and control panel.
        hrUnitsText.Render();
        pacerUnitsText.Render();
        controlPanel.Render();
        OnDrawGUI();
    }

    protected Rect CalcNumbersRect()
    {
        // WindowLayout is refreshed first so the cached standard and extra sizes match the current
        // window; CalcNumbersRectSize reads them.
        WindowLayout.Instance.OnWindowResize();

        extraWidth = WindowLayout.Instance.GetExtraWidth();
        extraHeight = WindowLayout.Instance.GetExtraHeight();
        standardWidth = WindowLayout.Instance.GetStandardWidth();
        standardHeight = WindowLayout.Instance.GetStandardHeight();

        return new Rect
        {
            size = CalcNumbersRectSize()
        };
    }

    protected Vector2 CalcNumbersRectSize()
    {
        // Floors each size. For a 1024x768 standard area the width is floor(118.78) = 118 and the
        // height is floor(230.4) = 230.
        return new Vector2(
            Mathf.Floor(numbersPercentX * standardWidth),
            Mathf.Floor(numbersPercentY * standardHeight));
    }

    public virtual void LayoutAll()
    {
        // Clears the pending layout request and queues both specialised dialogs for a relayout on
        // the next ProcessLayoutFlags.
        layoutAll = false;
        layoutFlags |= LayoutFlags.GP8BVPSensitivityDialogWindow | LayoutFlags.EmWaveAdapterExtraSignalQualityCheckDialogWindow;

        pacerUnitsText.Text = ActiveUser.instance.SecondsPerBreathLabel;
        numbersRect = CalcNumbersRect();
        textMargin = baseMargin * WindowLayout.Instance.GetFontScale();

        // With hidden graphs or an active manager, only the numbers size is zeroed and the control
        // panel relaid out; none of the legacy rects are recomputed.
        if(!bottomGraphsShown || bottomGraphsManager != null)
        {
            numbersRect.size = Vector2.zero;
            guiNeedsLayout = true;
            return;
        }

        // The graph takes the width fraction left after the numbers and slider areas. With a
        // standard width of 1024 that is 0.513 times 1024, about 525.3, which is added to
        // extraWidth before flooring.
        float graphWidth = (1 - (numbersPercentX + hrvPercentX)) * standardWidth;
        graphRect = new Rect
        {
            x = numbersRect.width,
            y = numbersRect.y,
            width = Mathf.Floor(graphWidth + extraWidth),
            height = numbersRect.height
        };

        // The slider area takes the rest of the real screen width, so rounding and any extra width
        // end up there.
        hrvRect = new Rect
        {
            x = graphRect.x + graphRect.width,
            y = numbersRect.y,
            width = Screen.width - graphRect.x - graphRect.width,
            height = numbersRect.height
        };

        //default
        numbersBackground.pixelInset = numbersRect;

        // The numbers box is split into two halves. The HR half starts curTextHeightHalf above
        // numbersRect.y; with a height of 230 each half is 115 high.
        float curTextHeightHalf = numbersRect.height / 2;

        //HRRect
        numbersHRRect = numbersRect;
        numbersHRRect.height = numbersHRRect.height - curTextHeightHalf;
        numbersHRRect.y = numbersHRRect.y + curTextHeightHalf;

        //PacerRect
        numbersPacerRect = numbersRect;
        numbersPacerRect.height = numbersPacerRect.y + numbersHRRect.y;

        //buttonrects
        Rect numbersPacerRectGUI = numbersPacerRect.RectToGUI();
        minusRect = new Rect
        {
            x = numbersPacerRectGUI.x + numbersPacerRectGUI.width * 0.05f,
            y = numbersPacerRectGUI.y + numbersPacerRectGUI.width * 0.05f,
            width = numbersPacerRectGUI.width * 0.15f,
            height = numbersPacerRectGUI.width * 0.15f
        };
        plusRect = new Rect
        {
            x = minusRect.x + minusRect.width,
            y = minusRect.y,
            width = numbersPacerRectGUI.width * 0.15f,
            height = numbersPacerRectGUI.width * 0.15f
        };

        //textrects
        float numbersRightMargin = numbersRect.width * numbersRightMarginPercent;
        float curTextMarginHorizontal = (numbersRect.height / 2 - numbersStyle.CalcSize(new GUIContent("60y")).y * FontLineSpacingAdjust - hrUnitsText.ScreenRect.height * FontLineSpacingAdjust) / 2;
        // The unit labels are anchored lower right at the margin line, and each number's rect is
        // placed just above its label's height.
        hrUnitsText.PixelOffset = new Vector2(numbersRect.width - numbersRightMargin, curTextHeightHalf + curTextMarginHorizontal);
        HRTextRect.x = numbersRect.width - numbersRightMargin;
        HRTextRect.y = hrUnitsText.PixelOffset.y + hrUnitsText.ScreenRect.height;

        pacerUnitsText.PixelOffset = new Vector2(numbersRect.width - numbersRightMargin, curTextMarginHorizontal);
        PacerTextRect.x = numbersRect.width - numbersRightMargin;
        PacerTextRect.y = pacerUnitsText.PixelOffset.y + pacerUnitsText.ScreenRect.height;

        //Graphs
        graphBackground.pixelInset = graphRect;

        graphGrid.graphRect = graphRect;
        // The grid box size is a quarter of the graph height, giving four rows.
        graphGrid.boxSize = graphRect.height / 4;

        // The pacer and real pacer lines take the lower half at graphRect.y. The HR line's y is
        // set to the pacer height, which is the upper half only because CalcNumbersRect places the
        // rect at y 0.
        graphPacer.graphRect = graphRect;
        graphPacer.graphRect.height = graphRect.height / 2;
        graphPacer.LayoutAll();

        if (graphRealPacer != null)
        {
            graphRealPacer.graphRect = graphRect;
            graphRealPacer.graphRect.height = graphRect.height / 2;
            graphRealPacer.LayoutAll();
        }

        graphHR.graphRect = graphRect;
        graphHR.graphRect.y = graphPacer.graphRect.height;
        graphHR.graphRect.height = graphPacer.graphRect.height;
        graphHR.LayoutAll();

        //HRV
        activeSlider.hrvRect = hrvRect;
        activeSlider.LayoutAll();

        // The control panel frame depends on hrvRect, so the GUI layout is refreshed after it
        // changes.
        guiNeedsLayout = true;
    }

    /// <summary>
    /// Holds rounded seconds. GetSessionTimeRemainString subtracts the whole minutes from it, so
    /// afterwards it holds only the leftover seconds.
    /// </summary>
    protected float sessionTimeRemain;
    string GetSessionTimeRemainString()
    {
        // 125 gives "2 minutes 5 seconds remaining", 60 gives "1 minute 0 seconds remaining", 59
        // gives "59 seconds remaining", 0 gives "0 seconds remaining", and any negative value
        // gives an empty string.
        if (sessionTimeRemain > 0)
        {
            float minutes = 0;
            string result = "";

            if (Mathf.RoundToInt(sessionTimeRemain) >= 60)
            {
                // Round down
                minutes = Mathf.Floor(sessionTimeRemain / 60);
                sessionTimeRemain -= minutes * 60;
                result = minutes == 1 ? string.Format("{0:#} minute ", minutes) : string.Format("{0:#} minutes ", minutes);
            }

            result += Mathf.Floor(sessionTimeRemain) == 1 ? string.Format("{0} second remaining", Mathf.FloorToInt(sessionTimeRemain)) : string.Format("{0} seconds remaining", Mathf.FloorToInt(sessionTimeRemain));
            return result;
        }

        if (sessionTimeRemain == 0)
            return "0 seconds remaining";
        return "";
    }

    public void SetSessionTimeRemain(float _seconds)
    {
        // The value is rounded first, so 59.6 becomes 60 and produces a minutes string.
        sessionTimeRemain = Mathf.Round(_seconds);

        // The text is built at most once, on first need, because building it changes
        // sessionTimeRemain.
        string text = null;

        if (activeSlider != null)
        {
            if (activeSlider.sessionTimeRemain != null)
            {
                if (text == null)
                    text = GetSessionTimeRemainString();

                activeSlider.sessionTimeRemain.text = text;
            }

            // Labels are relaid out only in legacy mode while the graphs are shown, where the
            // slider is visible.
            if (bottomGraphsShown && bottomGraphsManager == null)
                activeSlider.DynamicLabelsLayout();
        }

        if (bottomGraphsManager != null)
        {
            if (text == null)
                text = GetSessionTimeRemainString();

            // The manager gets null rather than an empty string when there is nothing to show.
            if (!string.IsNullOrEmpty(text))
                bottomGraphsManager.SliderGraphSessionTimeRemainLabelText = text;
            else
                bottomGraphsManager.SliderGraphSessionTimeRemainLabelText = null;
        }
    }

    protected virtual void OnDisableBehaviour()
    {
    }

    /// <summary>
    /// Unity's disable message goes to the virtual hook.
    /// </summary>
    public void OnDisable()
    {
        OnDisableBehaviour();
    }

    protected virtual void OnAppQuit()
    {
    }

    public void OnApplicationQuit()
    {
        // When a QuitHandler exists and refuses to quit, the subclass quit hook is skipped.
        if (Singleton<QuitHandler>.Instance != null &&
            !Singleton<QuitHandler>.Instance.CanQuit)
        {
            return;
        }

        OnAppQuit();
    }

    public string SessionTime
    {
        get { return sessionTime; }
        // The setter only stores the text and flags it; the next OnUpdate copies it to the active
        // slider's label.
        set
        {
            sessionTime = value;
            layoutFlags |= LayoutFlags.SessionTime;
        }
    }

    public string HRVAverage
    {
        get { return hrvAverage; }
        set
        {
            hrvAverage = value;
            layoutFlags |= LayoutFlags.HRVAverage;
        }
    }

    private bool IsLayoutFlagSet(LayoutFlags flag)
    {
        // True only when every bit of flag is set.
        return ((layoutFlags & flag) == flag);
    }

    private void ClearLayoutFlag(LayoutFlags flag)
    {
        layoutFlags = (layoutFlags & (~flag));
    }

    private void ProcessLayoutFlags()
    {
        // Each flag is cleared even when the slider's label is null, so that value is not retried.
        if (IsLayoutFlagSet(LayoutFlags.HRVAverage))
        {
            if (activeSlider.hrvAverage != null)
            {
                activeSlider.hrvAverage.text = hrvAverage;

                if (bottomGraphsShown && bottomGraphsManager == null)
                    activeSlider.DynamicLabelsLayout();
            }
            ClearLayoutFlag(LayoutFlags.HRVAverage);
        }

        if (IsLayoutFlagSet(LayoutFlags.SessionTime))
        {
            if (activeSlider.hrvSessionTime != null)
            {
                activeSlider.hrvSessionTime.text = sessionTime;

                if (bottomGraphsShown && bottomGraphsManager == null)
                    activeSlider.DynamicLabelsLayout();
            }
            ClearLayoutFlag(LayoutFlags.SessionTime);
        }

        if (IsLayoutFlagSet(LayoutFlags.GP8BVPSensitivityDialogWindow))
        {
            // The specialised dialogs are centred in mainRect after each full layout.
            gp8BVPSensitivityDialogWindow.LayoutInRect(mainRect);
            ClearLayoutFlag(LayoutFlags.GP8BVPSensitivityDialogWindow);
        }

        if (IsLayoutFlagSet(LayoutFlags.EmWaveAdapterExtraSignalQualityCheckDialogWindow))
        {
            emWaveAdapterExtraSignalQualityCheckDialogWindow.LayoutInRect(mainRect);
            ClearLayoutFlag(LayoutFlags.EmWaveAdapterExtraSignalQualityCheckDialogWindow);
        }
    }

    // Hide status alert if one is shown
    private void HideStatusAlert()
    {
        // Hide any currently open windows
        if (statusAlertWnd != null)
        {
            statusAlertWnd.Close();
            statusAlertWnd = null;
        }
    }

    /// <summary>
    /// Raised only for toggle-button clicks, never for the BottomGraphsShown setter.
    /// </summary>
    public event System.Action UserChangedBottomGraphsVisibility;

    public bool BottomGraphsShown
    {
        get { return bottomGraphsShown; }
        set
        {
            // Programmatic change: userAction is false, so neither the hook nor
            // UserChangedBottomGraphsVisibility fires.
            if (bottomGraphsShown != value)
            {
                bottomGraphsShown = value;
                if (bottomGraphsShown)
                    RestoreBottomGraphs(false);
                else
                    HideBottomGraphs(false);
            }
        }
    }

    object bottomGraphsVisibilityToggleHandle = null;

    void OnBottomGraphsVisibilityToggleButtonClick()
    {
        // Off restores the graphs and On hides them. Hide and Restore then set the button label
        // and state themselves.
        var state = controlPanel.GetElementState<TeldeTix.Widgets.Primitives.ToggleButton.State>(bottomGraphsVisibilityToggleHandle);
        if (state == TeldeTix.Widgets.Primitives.ToggleButton.State.Off)
            RestoreBottomGraphs(true);
        else if (state == TeldeTix.Widgets.Primitives.ToggleButton.State.On)
            HideBottomGraphs(true);
    }

    public static PushButtonElement.Parameters GetPushButtonElementParametersByBackgroundType(PushButton.BackgroundType bgType)
    {
        Color textColorNormal, textColorHover;
        Texture2D bgTextureNormal, bgTextureHover;

        // Black and Blue use white hover text and different normal textures; any other type uses
        // the same dark grey text for both states and the left-button textures.
        if (bgType == PushButton.BackgroundType.Black)
        {
            textColorNormal = new Color(0.698f, 0.698f, 0.698f, 1.0f);
            textColorHover = Color.white;
            bgTextureNormal = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButton");
            bgTextureHover = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
        }
        else if (bgType == PushButton.BackgroundType.Blue)
        {
            textColorNormal = new Color(0.247f, 0.247f, 0.247f, 1.0f);
            textColorHover = Color.white;
            bgTextureNormal = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/UserButton");
            bgTextureHover = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMBottomButtonOver");
        }
        else
        {
            textColorNormal = textColorHover = new Color(0.247f, 0.247f, 0.247f, 1.0f);
            bgTextureNormal = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLeftButton");
            bgTextureHover = TeldeTix.Resources.Load<Texture2D>("gui/MainMenu/MMLeftButtonOver");
        }

        return new PushButtonElement.Parameters
        {
            main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
            {
                NormalTextColor = textColorNormal,
                HoverTextColor = textColorHover,
                NormalBackgroundTexture = bgTextureNormal,
                HoverBackgroundTexture = bgTextureHover
            }
        };
    }

    private TeldeTix.GUIText hrUnitsText;
    private TeldeTix.GUIText pacerUnitsText;
    TeldeTix.Widgets.HorizontalLayout controlPanel;

    public static ToggleButtonElement.Parameters GetToggleButtonElementParametersByBackgroundType(PushButton.BackgroundType bgType)
    {
        // The selected look reuses the normal text colour and textures, so toggling does not
        // change the background.
        PushButtonElement.Parameters normalBtnParams = GetPushButtonElementParametersByBackgroundType(bgType);

        return new ToggleButtonElement.Parameters
        {
            main = normalBtnParams,
            extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra
            {
                TextColorSelected = normalBtnParams.main.NormalTextColor,
                NormalBackgroundTextureSelected = normalBtnParams.main.NormalBackgroundTexture,
                HoverBackgroundTextureSelected = normalBtnParams.main.HoverBackgroundTexture
            }
        };
    }

    public bool HasBottomGraphsVisibilityToggleButton
    {
        get { return bottomGraphsVisibilityToggleHandle != null; }
        set
        {
            if (value)
            {
                // Adding is ignored when a button already exists. The new button goes next to the
                // last tracked element, or after the spacer when none is tracked.
                if (bottomGraphsVisibilityToggleHandle == null)
                {
                    if (handlesBeforeGraphsVisibilityToggle.Count > 0)
                        bottomGraphsVisibilityToggleHandle = controlPanel.InsertElement<ToggleButtonElement>(handlesBeforeGraphsVisibilityToggle[handlesBeforeGraphsVisibilityToggle.Count - 1]);
                    else
                        bottomGraphsVisibilityToggleHandle = controlPanel.InsertElementAfterSpacer<ToggleButtonElement>(controlPanelElementSpacer);

                    // Configured twice: first with the click handler, label and icons, then with
                    // the black background style.
                    var extra = new ToggleButtonElement.Parameters
                    {
                        main = new PushButtonElement.Parameters
                        {
                            extra = new PushButtonElement.Parameters.Extra
                            {
                                Click = OnBottomGraphsVisibilityToggleButtonClick
                            },
                            main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
                            {
                                Text = bottomGraphsShown ? "Hide Graphs" : "Show Graphs",
                                NormalIcon = TeldeTix.Resources.Load<Texture>("gui/arrow_down")
                            }
                        },
                        extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra
                        {
                            IconSelected = TeldeTix.Resources.Load<Texture>("gui/arrow_up")
                        }
                    };

                    controlPanel.ConfigureElement(bottomGraphsVisibilityToggleHandle, extra);

                    extra = GetToggleButtonElementParametersByBackgroundType(PushButton.BackgroundType.Black);

                    controlPanel.ConfigureElement(bottomGraphsVisibilityToggleHandle, extra);
                    // Off means the graphs are shown; the same mapping is used by Hide, Restore
                    // and the click handler.
                    controlPanel.SetElementState(bottomGraphsVisibilityToggleHandle, bottomGraphsShown ? TeldeTix.Widgets.Primitives.ToggleButton.State.Off : TeldeTix.Widgets.Primitives.ToggleButton.State.On);
                    guiNeedsLayout = true;
                }
            }
            else if (bottomGraphsVisibilityToggleHandle != null)
            {
                // Removing the button triggers a control panel relayout.
                controlPanel.RemoveElement(bottomGraphsVisibilityToggleHandle);
                bottomGraphsVisibilityToggleHandle = null;
                guiNeedsLayout = true;
            }
        }
    }

    protected virtual void OnUserChangedBottomGraphsVisibility()
    {
    }

    private bool LegacyBottomGraphsShown
    {
        // Write-only switch for every legacy component at once; it does not change
        // bottomGraphsShown.
        set
        {
            numbersBackground.enabled = value;
            hrUnitsText.Visible = value;
            pacerUnitsText.Visible = value;
            graphBackground.enabled = value;
            graphGrid.enabled = value;
            graphHR.enabled = value;
            graphPacer.enabled = value;
            if (graphRealPacer != null)
                graphRealPacer.enabled = value;
            activeSlider.Visible = value;
        }
    }

    private void HideBottomGraphs(bool userAction)
    {
        // The legacy components are switched off even in manager mode, and a full layout is
        // requested for the next update.
        bottomGraphsShown = false;

        if (bottomGraphsVisibilityToggleHandle != null)
        {
            var tmp = new ToggleButtonElement.Parameters
            {
                main = new PushButtonElement.Parameters
                {
                    main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
                    {
                        Text = "Show Graphs"
                    }
                }
            };
            controlPanel.ConfigureElement(bottomGraphsVisibilityToggleHandle, tmp);
            controlPanel.SetElementState(bottomGraphsVisibilityToggleHandle, TeldeTix.Widgets.Primitives.ToggleButton.State.On);
        }
        LegacyBottomGraphsShown = false;
        layoutAll = true;
        // Unsubscribing around the manager changes keeps its collapse from raising LayoutChanged
        // and requesting a second layout.
        DisableBottomGraphsManagerEvents();
        if (bottomGraphsManager != null)
        {
            bottomGraphsManager.ClearLineGraphs();
            bottomGraphsManager.VisibleHeightPercent = 0;
            bottomGraphsManager.enabled = false;
        }
        EnableBottomGraphsManagerEvents();
        // The hook and the event fire only for user actions.
        if (userAction)
        {
            OnUserChangedBottomGraphsVisibility();
            if (UserChangedBottomGraphsVisibility != null)
                UserChangedBottomGraphsVisibility();
        }
    }

    private void RestoreBottomGraphs(bool userAction)
    {
        // Restores either the manager, expanded and enabled with events muted during the change,
        // or the legacy components.
        bottomGraphsShown = true;

        if (bottomGraphsVisibilityToggleHandle != null)
        {
            var tmp = new ToggleButtonElement.Parameters
            {
                main = new PushButtonElement.Parameters
                {
                    main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
                    {
                        Text = "Hide Graphs"
                    }
                }
            };
            controlPanel.ConfigureElement(bottomGraphsVisibilityToggleHandle, tmp);
            controlPanel.SetElementState(bottomGraphsVisibilityToggleHandle, TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
        }

        if (bottomGraphsManager != null)
        {
            DisableBottomGraphsManagerEvents();
            bottomGraphsManager.VisibleHeightPercent = 1;
            bottomGraphsManager.enabled = true;
            EnableBottomGraphsManagerEvents();
        }
        else
            LegacyBottomGraphsShown = true;
        layoutAll = true;
        if (userAction)
        {
            OnUserChangedBottomGraphsVisibility();
            if (UserChangedBottomGraphsVisibility != null)
                UserChangedBottomGraphsVisibility();
        }
    }

    bool ignoreUserInput;

    /// <summary>
    /// Write-only; it only switches whether the control panel accepts input.
    /// </summary>
    protected bool IgnoreUserInput
    {
        set
        {
            if (ignoreUserInput != value)
            {
                ignoreUserInput = value;
                controlPanel.AcceptsUserInput = !ignoreUserInput;
            }
        }
    }

    object controlPanelElementSpacer;

    protected PushButton.BackgroundType BottomGraphsVisibilityToggleButtonStyle
    {
        // Ignored when there is no toggle button.
        set
        {
            if (bottomGraphsVisibilityToggleHandle != null)
            {
                var tmp = GetToggleButtonElementParametersByBackgroundType(value);
                controlPanel.ConfigureElement(bottomGraphsVisibilityToggleHandle, tmp);
            }
        }
    }

    protected void TriggerLayoutAll()
    {
        // Deferred: the next OnUpdate performs the layout.
        layoutAll = true;
    }

    private void OnMovementErrorAlertShown()
    {
        // Showing or hiding the movement alert forces the next OnUpdate to close or rebuild the
        // other status dialogs.
        forceUpdateStatus = true;
    }

    private void OnMovementErrorAlertHidden()
    {
        forceUpdateStatus = true;
    }

    public Rect ControlPanelRect
    {
        get
        {
            // The content bounds are relative to the frame, so they are shifted by the frame
            // position to give screen coordinates.
            Rect frame = controlPanel.Frame;
            Rect tmp = controlPanel.ContentBounds;
            return new Rect() {
                position = frame.position + tmp.position,
                size = tmp.size
            };
        }
    }

    public object ControlPanelAppendElement<E, P>(P parameters) where E: IConfigurable<P>, Grid.IElement, new()
    {
        return controlPanel.AppendElement<E, P>(parameters);
    }

    public object ControlPanelPrependElement<E, P>(P parameters) where E : IConfigurable<P>, Grid.IElement, new()
    {
        return controlPanel.PrependElement<E, P>(parameters);
    }

    public object ControlPanelInsertBeforeGraphsVisibilityToggleButton<E, P>(P parameters) where E : IConfigurable<P>, Grid.IElement, new()
    {
        // The new element is placed next to the most recently tracked element, or after the spacer
        // for the first one, and its handle is recorded as the new anchor.
        object handle = null;
        // Work with all prepended elements at a time, not last prepended element
        if (handlesBeforeGraphsVisibilityToggle.Count > 0)
            handle = controlPanel.InsertElement<E, P>(handlesBeforeGraphsVisibilityToggle[handlesBeforeGraphsVisibilityToggle.Count - 1], parameters);
        else
            handle = controlPanel.InsertElementAfterSpacer<E, P>(controlPanelElementSpacer, parameters);
        handlesBeforeGraphsVisibilityToggle.Add(handle);
        return handle;
    }

    public object ControlPanelAppendElement<E>() where E: Grid.IElement, new()
    {
        return controlPanel.AppendElement<E>();
    }

    public object ControlPanelPrependElement<E>() where E : Grid.IElement, new()
    {
        return controlPanel.PrependElement<E>();
    }

    public object ControlPanelInsertBeforeGraphsVisibilityToggleButton<E>() where E : Grid.IElement, new()
    {
        object handle = null;
        // Work with all prepended elements at a time, not last prepended element
        if (handlesBeforeGraphsVisibilityToggle.Count > 0)
            handle = controlPanel.InsertElement<E>(handlesBeforeGraphsVisibilityToggle[handlesBeforeGraphsVisibilityToggle.Count - 1]);
        else
            handle = controlPanel.InsertElementAfterSpacer<E>(controlPanelElementSpacer);
        handlesBeforeGraphsVisibilityToggle.Add(handle);
        return handle;
    }

    public void ControlPanelRemoveElement(object elementHandle)
    {
        // Dropping the handle from the tracking list makes the previous tracked element the anchor
        // again when the removed one was last.
        handlesBeforeGraphsVisibilityToggle.Remove(elementHandle);
        controlPanel.RemoveElement(elementHandle);
    }

    public void ControlPanelConfigureElement<P>(object elementHandle, P parameters)
    {
        controlPanel.ConfigureElement(elementHandle, parameters);
    }

    public void ControlPanelSetElementState<S>(object elementHandle, S newState)
    {
        controlPanel.SetElementState(elementHandle, newState);
    }

    public Rect ControlPanelGetElementFrame(object elementHandle)
    {
        return controlPanel.GetElementFrame(elementHandle);
    }

    private void EnableBottomGraphsManagerEvents()
    {
        // Null-guarded so it can be called whether or not a manager is active; removing a handler
        // that was never added has no effect in C#.
        if (bottomGraphsManager != null)
            bottomGraphsManager.LayoutChanged += OnBottomGraphsLayoutChanged;
    }

    private void DisableBottomGraphsManagerEvents()
    {
        if (bottomGraphsManager != null)
            bottomGraphsManager.LayoutChanged -= OnBottomGraphsLayoutChanged;
    }

    private void OnBottomGraphsLayoutChanged(BottomGraphsManager sender)
    {
        // Any manager layout change requests a full relayout on the next update.
        TriggerLayoutAll();
    }
}
