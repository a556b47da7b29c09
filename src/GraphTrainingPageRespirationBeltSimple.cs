/*
 * Builds a training screen with a raw respiration graph, an optional secondary-belt respiration
 * graph and one switchable bottom graph chosen from heart rate, breath pacer, smoothness,
 * temperature and SCL graphs, working either on a live device or on a recorded session fed by a
 * playback provider. The constructors store the data source and call DoInitialize, which creates
 * the graphs, drops those that cannot run or that have no lines left in review mode, and restores
 * stored choices from PlayerPrefs. The respiration graph owns the x axis: its zoom and scroll
 * events are copied to the other graphs, whose own x-axis controls are turned off. LayoutPage
 * stacks the bottom graph, the secondary belt graph and the respiration graph, and PassOnGUIPage
 * drives the show/hide toggle and the graph picker. Lifecycle calls are forwarded to the graphs,
 * with live-only steps skipped in review mode; the static belt calibration and sensor hint are
 * shared between instances and survive DestroyBeforeReCreate.
 */
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Activation;
using TeldeTix.Collections;
using TeldeTix.SessionPlayback;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Declares HRV as the primary feedback channel and Respiration as a further channel marked with
/// NeedsLoading = false.
/// </summary>
[PrimaryFeedbackChannelAttribute("HRV")]
[FeedbackChannelAttribute("Respiration", NeedsLoading = false)]
public class GraphTrainingPageRespirationBeltSimple : GraphTrainingPageBase
{
    /// <summary>
    /// Raw respiration graph; it is the only graph whose x-axis events are subscribed, so it sets
    /// zoom and scroll for the others, and it is the one that takes comments and breath-time
    /// markers.
    /// </summary>
    private MultiLineGraph respirationGraph;
    /// <summary>
    /// Stays null when the secondary belt graph cannot run or, in review mode, when none of its
    /// lines are allowed, so every use is null-checked.
    /// </summary>
    private MultiLineGraph respirationSecondaryBeltGraph;
    /// <summary>
    /// Candidate bottom graphs that survived creation; it always has at least one entry because the
    /// breath pacer graph is added without a CanRun check, which makes index 0 safe to read.
    /// </summary>
    private MultiLineGraph[] bottomGraphs;
    /// <summary>
    /// The single entry of bottomGraphs that may be visible; the other entries are kept hidden.
    /// </summary>
    private MultiLineGraph activeBottomGraph;
    /// <summary>
    /// Picker for the bottom graph; stays null when there is only one candidate.
    /// </summary>
    private DropdownListButton bottomGraphSelectionButton;
    /// <summary>
    /// Starts off, and its on state means the bottom graph is hidden, so its states read inverted
    /// against the graph's visibility.
    /// </summary>
    private ToggleButton toggleBottomGraphVisibilityButton = new ToggleButton(false);

    /// <summary>
    /// Stores 1 when the bottom graph is shown and 0 when hidden; a missing key reads as hidden.
    /// </summary>
    private const string BottomGraphVisibilityPrefName = "GraphTrainingScreen_RespirationBeltSimple_ShowBottomGraph";

    public GraphTrainingPageRespirationBeltSimple(object setup) : base(true)
    {
        // The device's current ignored-sensor-errors value is captured before DoInitialize may
        // overwrite it with "All", so Destroy can put it back.
        this.userPreferredIgnoredSensorErrorOptionValue = this.gp8Options.GetCurrentOptionValue(GP8Options.Options.IgnoredSensorErrors.ToString());

        // If setup does not implement this interface, genericDevice stays null and the live graphs
        // are created with that null device.
        if (setup is IGraphTrainingPageSetupWithGenericDevice)
        {
            this.genericDevice = (setup as IGraphTrainingPageSetupWithGenericDevice).GenericDevice;
        }

        DoInitialize();
    }

    public GraphTrainingPageRespirationBeltSimple(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session) : base(true)
    {
        // The stored provider is the one returned by ExtendSessionPlaybackDataProvider, not the
        // argument, and every review-mode graph reads from it.
        this.playbackDataProvider = GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session);
        this.playbackControl = playbackControl;
        this.session = session;

        DoInitialize();
    }

    protected override void OnInitialize()
    {
        // In review mode the page is started and at once paused, so a recording opens halted;
        // Start runs no graphs in this mode, but Pause does forward to them.
        if (this.playbackDataProvider != null)
        {
            Start();
            Pause();
        }
    }

    private void DoInitialize()
    {
        // Breath-time markers stay off unless a value above zero is stored under a key built from
        // the concrete type's full name.
        this.showBreathTimes = PlayerPrefs.GetInt(this.GetType().FullName + ".ShowBreathTimes", 0) > 0;


        // Device setup happens only in live mode; a null playback provider marks live mode
        // throughout the class.
        if (playbackDataProvider == null)
        {
            if (SVClient.instance != null)
            {
                if (SVClient.instance.DeviceExists("BioSignals"))
                {
                    // The calibration is static and is created only when absent, so a page rebuilt
                    // after DestroyBeforeReCreate reuses the existing one.
                    if (beltCalibration == null)
                    {
                        beltCalibration = new RespirationBeltCalibration();
                    }
                }

                // The hint flags channel one of the GP8 secondary respiration sensor as wanted; it
                // is acquired once, held statically and released in Destroy.
                if (secondaryRespirationBeltWantedHint == null)
                {
                    IDevice device = SVClient.instance.FindDevice("GP8");
                    if (device != null)
                    {
                        secondaryRespirationBeltWantedHint = device.Sensor[(DeviceTargetSensorType)DeviceSensorType.RespirationSecondary].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(DeviceSensorHint.SensorWanted);
                    }
                }
            }
                        
            // Unless advanced graphing is on, the device is told to ignore all sensor errors while
            // the page lives; Destroy restores the captured value under the same condition.
            if (!SVClient.instance.mAdvancedGraphing)
            {
                DeviceOptions.SendCommand(this.gp8Options, GP8Options.Options.IgnoredSensorErrors.ToString(), "All");
            }
        }
        // Collected in both modes but used only to filter review-mode graph lines.
        AvailableLiveSensorTypes availableSensorTypes = AvailableLiveSensorTypes.Collect(SVClient.instance);
#pragma warning disable
        
        MultiLineGraph.ConfigSettings respirationConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.RespirationRawPrimary).Value;
        // Comments are allowed only on the respiration graph, which is where AddComment sends
        // them.
        respirationConfig.AllowComments = true;
        MultiLineGraph.ConfigSettings respirationSecondaryBeltConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.RespirationSecondaryBeltRawPrimary).Value;
        // Each graph copies XAxisLength from the respiration config so all of them show the same
        // time span before the respiration graph starts driving their zoom and scroll.
        respirationSecondaryBeltConfig.XAxisLength = respirationConfig.XAxisLength;
#pragma warning restore
        this.respirationGraph = (this.playbackDataProvider != null) ? MultiLineGraph.Create(this.playbackDataProvider, this.playbackControl, respirationConfig) : MultiLineGraph.Create(this.genericDevice, respirationConfig);
        this.respirationGraph.EventCallback += this.OnAdvancedGraphEvent;
        // Marker visibility starts from the stored preference read above.
        this.respirationGraph.SetMarkersForMeasurementShown("REALBREATHPACERRAW", this.showBreathTimes);
        if (beltCalibration != null)
        {
            // The calibration button appears only when the calibration object exists, which needs
            // live mode and a BioSignals device.
            this.respirationGraph.AddPushButton("Calibrate respiration belt", () => { beltCalibration.Start(); });
        }
        // Live mode always offers the breath-times toggle; review mode offers it only when the
        // recording has the REALBREATHPACERRAW line.
        if (playbackDataProvider == null || this.respirationGraph.HasGraphLine("REALBREATHPACERRAW"))
        {
            this.respirationGraph.AddToggleButton("Show breath times",
            delegate (bool isOn)
            {
                respirationGraph.SetMarkersForMeasurementShown("REALBREATHPACERRAW", isOn);
                // The preference is written only when the state really changes, not on every
                // callback.
                if (showBreathTimes != isOn)
                {
                    showBreathTimes = isOn;

                    PlayerPrefs.SetInt(this.GetType().FullName + ".ShowBreathTimes", this.showBreathTimes ? 1 : 0);
                    PlayerPrefs.Save();
                }
            },
            this.showBreathTimes
        );
        }

        if (this.playbackDataProvider != null)
        {
            // In review mode the lines the recording does not allow are removed and the graph is
            // created only if some remain; in live mode it is created unconditionally.
            MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref respirationSecondaryBeltConfig, playbackDataProvider, availableSensorTypes);
            if (respirationSecondaryBeltConfig.Lines.Length > 0)
            {
                this.respirationSecondaryBeltGraph = MultiLineGraph.Create(this.playbackDataProvider, this.playbackControl, respirationSecondaryBeltConfig);
            }
        }
        else
        {
            this.respirationSecondaryBeltGraph = MultiLineGraph.Create(this.genericDevice, respirationSecondaryBeltConfig);
        }
        // A graph that was created but cannot run is destroyed at once and the field cleared, so
        // later code only sees null or a runnable graph.
        if ((this.respirationSecondaryBeltGraph != null) && !this.respirationSecondaryBeltGraph.CanRun)
        {
            UnityEngine.Object.Destroy(this.respirationSecondaryBeltGraph.gameObject);
            this.respirationSecondaryBeltGraph = null;
        }
        if (this.respirationSecondaryBeltGraph != null)
        {
            // Hands x-axis control to the respiration graph through OnAdvancedGraphEvent.
            this.respirationSecondaryBeltGraph.HasXAxisControls = false;
            this.respirationSecondaryBeltGraph.ControllXAxisExternally = true;
        }

        this.toggleBottomGraphVisibilityButton.ButtonKind = ToggleButton.Kind.UpDown;
#pragma warning disable
        // Heart-rate config; the same RGBA colour and the respiration x-axis length are applied to
        // every bottom graph.
        MultiLineGraph.ConfigSettings someGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.HeartRateSecondary).Value;
        
        someGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
        someGraphConfig.XAxisLength = respirationConfig.XAxisLength;
        // This graph and the next two skip the review line filtering that temperature and SCL go
        // through.
        MultiLineGraph someGraph = (this.playbackDataProvider != null) ? MultiLineGraph.Create(this.playbackDataProvider, this.playbackControl, someGraphConfig) : MultiLineGraph.Create(this.genericDevice, someGraphConfig);
        someGraph.HasXAxisControls = false;
        someGraph.ControllXAxisExternally = true;

        someGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BreathPacerSecondary).Value;
        someGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
        someGraphConfig.XAxisLength = respirationConfig.XAxisLength;
        MultiLineGraph breathPacerSecondaryGraph = (this.playbackDataProvider != null) ? MultiLineGraph.Create(this.playbackDataProvider, this.playbackControl, someGraphConfig) : MultiLineGraph.Create(this.genericDevice, someGraphConfig);
        breathPacerSecondaryGraph.HasXAxisControls = false;
        breathPacerSecondaryGraph.ControllXAxisExternally = true;
        
        someGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SmoothnessSecondary).Value;
        someGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
        someGraphConfig.XAxisLength = respirationConfig.XAxisLength;
        MultiLineGraph smoothnessSecondaryGraph = (this.playbackDataProvider != null) ? MultiLineGraph.Create(this.playbackDataProvider, this.playbackControl, someGraphConfig) : MultiLineGraph.Create(this.genericDevice, someGraphConfig);
        smoothnessSecondaryGraph.HasXAxisControls = false;
        smoothnessSecondaryGraph.ControllXAxisExternally = true;
#pragma warning restore
        MultiLineGraph temperatureGraph = null;
        // The temperature config is picked by the current scale; that scale is kept only if the
        // graph survives, and NeedsReload compares against it later.
        MultiUserGraphConfig.Type graphType = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary;
        someGraphConfig = MultiUserGraphConfig.Get(graphType).Value;
        someGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
        someGraphConfig.XAxisLength = respirationConfig.XAxisLength;
        if (this.playbackDataProvider != null)
        {
            MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref someGraphConfig, playbackDataProvider, availableSensorTypes);
            if (someGraphConfig.Lines.Length > 0)
            {
                temperatureGraph = MultiLineGraph.Create(this.playbackDataProvider, this.playbackControl, someGraphConfig);
            }
        }
        else
        {
            temperatureGraph = MultiLineGraph.Create(this.genericDevice, someGraphConfig);
        }
        if (temperatureGraph != null)
        {
            temperatureGraph.HasXAxisControls = false;
            temperatureGraph.ControllXAxisExternally = true;
        }

        graphType = MultiUserGraphConfig.Type.SCLSecondary;
        // SCL is the only config fetched through the overload that takes the playback provider and
        // session, or the device.
        someGraphConfig = (this.playbackDataProvider != null) ? MultiUserGraphConfig.Get(graphType, playbackDataProvider, session).Value : MultiUserGraphConfig.Get(graphType, genericDevice).Value;
        someGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
        someGraphConfig.XAxisLength = respirationConfig.XAxisLength;
        MultiLineGraph sclGraph = null;
        if (this.playbackDataProvider != null)
        {
            MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref someGraphConfig, playbackDataProvider, availableSensorTypes);
            if (someGraphConfig.Lines.Length > 0)
            {
                sclGraph = MultiLineGraph.Create(playbackDataProvider, playbackControl, someGraphConfig);
            }
        }
        else
        {
            sclGraph = MultiLineGraph.Create(genericDevice, someGraphConfig);
        }
        if (sclGraph != null)
        {
            sclGraph.HasXAxisControls = false;
            sclGraph.ControllXAxisExternally = true;
        }

        if (this.playbackDataProvider == null)
        {
            // Subscribed in live mode only and removed in Destroy under the same condition.
            SVClient.instance.MarkerAdd += OnMarkerAdd;
        }

        // Adding order sets the picker order and the default graph: heart rate if it can run, else
        // breath pacer.
        List<MultiLineGraph> graphs = new List<MultiLineGraph>();
        if (someGraph.CanRun)
        {
            graphs.Add(someGraph);
        }
        else
        {
            UnityEngine.Object.Destroy(someGraph.gameObject);
        }
        
        // Added with no CanRun check, which guarantees bottomGraphs is never empty.
        graphs.Add(breathPacerSecondaryGraph);
        
        if (smoothnessSecondaryGraph.CanRun)
        {
            graphs.Add(smoothnessSecondaryGraph);
        }
        else
        {
            UnityEngine.Object.Destroy(smoothnessSecondaryGraph.gameObject);
        }

        if (temperatureGraph != null)
        {
            if (temperatureGraph.CanRun)
            {
                // Recording the scale here makes NeedsReload true once the user switches scale
                // while this graph is in use.
                this.temperatureScale = SVClient.instance.CurrentTemperatureScale;

                graphs.Add(temperatureGraph);
            }
            else
            {
                UnityEngine.Object.Destroy(temperatureGraph.gameObject);
                temperatureGraph = null;
            }
        }
        if (sclGraph != null)
        {
            if (sclGraph.CanRun)
            {
                graphs.Add(sclGraph);
            }
            else
            {
                UnityEngine.Object.Destroy(sclGraph.gameObject);
            }
        }

        
        
        this.bottomGraphs = graphs.ToArray();
        // Every candidate but the first starts hidden, so at most one bottom graph shows.
        for (int i = 1; i < this.bottomGraphs.Length; i++)
        {
            this.bottomGraphs[i].Visible = false;
        }
        this.activeBottomGraph = this.bottomGraphs[0];
        // The first graph's visibility comes from the stored preference and defaults to hidden.
        this.activeBottomGraph.Visible = PlayerPrefs.GetInt(BottomGraphVisibilityPrefName, 0) > 0;
        // Raises the autorange button height by one eighth, e.g. 0.08 becomes 0.09; only the
        // initially active graph gets this.
        this.activeBottomGraph.ToggleAutorangeButtonPercentHeight = this.activeBottomGraph.ToggleAutorangeButtonPercentHeight * 1.125f;

        // The title is set first, then the toggle is switched on when the graph is hidden, so the
        // on-means-hidden rule holds from the start.
        this.UpdateToggleBottomGraphVisibilityButton();
        if (!this.activeBottomGraph.Visible)
        {
            this.toggleBottomGraphVisibilityButton.Toggle();
        }

        this.bottomGraphSelectionButton = null;
        // The picker is built only when there is a real choice; items list the graphs in array
        // order with each graph as the item's payload.
        if (this.bottomGraphs.Length > 1)
        {
            this.bottomGraphSelectionButton = new DropdownListButton();
            this.bottomGraphSelectionButton.Title = this.activeBottomGraph.LabelText;
            this.bottomGraphSelectionButton.Background = PushButton.BackgroundType.Black;
            this.bottomGraphSelectionButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
            this.bottomGraphSelectionButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            this.bottomGraphSelectionButton.DropdownListScrollable = false;
            this.bottomGraphSelectionButton.AutoFitsByHeight = true;
            this.bottomGraphSelectionButton.AutoFitsByWidth = false;
            for (int i = 0; i < this.bottomGraphs.Length; i++)
            {
                this.bottomGraphSelectionButton.AddItem(this.bottomGraphs[i].LabelText, this.bottomGraphs[i]);
            }
            if (!this.activeBottomGraph.Visible)
            {
                // The picker hides together with the bottom graph and reappears when the toggle
                // shows it.
                this.bottomGraphSelectionButton.Visible = false;
            }
        }

    }


    /// <summary>
    /// Splits the content rect into rows: the bottom graph with its toggle, then the optional
    /// secondary belt graph, then the respiration graph taking the rest.
    /// </summary>
    protected override void LayoutPage()
    {
        Rect r = this.contentRect;
        // Padding is 1.5% of the content height, e.g. a height of 1000 gives padding 15 and an
        // inner height of 970.
        float padding = 0.015f * r.height;
        r.x += padding;
        r.y += padding;
        r.width -= 2 * padding;
        r.height -= 2 * padding;

        Rect graphsRect = r;


        this.toggleBottomGraphVisibilityButton.AutoFitsByWidth = false;
        this.toggleBottomGraphVisibilityButton.AutoFitsByHeight = false;
        // Counts the bottom graph and the respiration graph, plus the secondary belt graph when it
        // exists.
        int graphCount = ((this.respirationSecondaryBeltGraph != null) ? 3 : 2);

        if (activeBottomGraph.Visible)
        {
            // With an autorange button, each of graphCount rows gets equal height minus the gaps,
            // e.g. 970 with 3 graphs gives (970 - 30) / 3 ≈ 313.3.
            if (activeBottomGraph.HasToggleAutoRangeButton)
            {
                // this time, just share the autorange button spot with the graph below...

                graphsRect.height = (r.height - (padding * (graphCount - 1))) / (graphCount);

                activeBottomGraph.Layout(graphsRect);

                toggleBottomGraphVisibilityButton.AutoFitsByHeight = true;
                Rect autoRangeButtonFrameGUI = Calc.RectToGUI(activeBottomGraph.ToggleAutoRangeButtonFrame);
                Rect graphRect = activeBottomGraph.GraphRect;
                // The toggle spans from the plot's left edge to the autorange button's left edge,
                // using that button's GUI y and height.
                toggleBottomGraphVisibilityButton.Frame = new Rect(graphRect.x, autoRangeButtonFrameGUI.y, (autoRangeButtonFrameGUI.x - graphRect.x), autoRangeButtonFrameGUI.height);

                graphsRect.y += graphsRect.height + padding;
            }
            else
            {
                // Without an autorange button the toggle gets its own strip 4% of the inner
                // height, e.g. 38.8 for 970, leaving (970 - 38.8 - 45) / 3 ≈ 295.4 per graph.
                toggleBottomGraphVisibilityButton.Frame = new Rect(0, 0, r.width, 0.04f * r.height);

                graphsRect.height = (r.height - toggleBottomGraphVisibilityButton.Bounds.height - (graphCount * padding)) / (graphCount);

                activeBottomGraph.Layout(graphsRect);

                Rect graphRect = activeBottomGraph.GraphRect;
                // Subtracting from Screen.height turns the plot's yMax into a top-down GUI y,
                // placing the button one padding above the plot area.
                toggleBottomGraphVisibilityButton.Position = new Vector2(graphRect.x, Screen.height - graphRect.yMax - padding - toggleBottomGraphVisibilityButton.Bounds.height);

                // Screen.height minus the button's y equals the plot's yMax plus padding plus
                // button height, so the next row starts above whichever is higher, the graph frame
                // or the button.
                graphsRect.y = Mathf.Max(activeBottomGraph.Frame.yMax, Screen.height - toggleBottomGraphVisibilityButton.Position.y) + padding;
            }
        }
        else
        {
            // When hidden, the toggle alone occupies the first row and the other graphs start one
            // padding above it.
            toggleBottomGraphVisibilityButton.Frame = new Rect(0, 0, r.width, 0.04f * r.height);
            toggleBottomGraphVisibilityButton.Position = new Vector2(r.x, Screen.height - r.y - toggleBottomGraphVisibilityButton.Bounds.height);

            graphsRect.y += padding + toggleBottomGraphVisibilityButton.Bounds.height;
        }


        if (bottomGraphSelectionButton != null)
        {
            // The picker sits 10 pixels right of the toggle, sharing its y and height.
            bottomGraphSelectionButton.Frame = new Rect(toggleBottomGraphVisibilityButton.Position.x + toggleBottomGraphVisibilityButton.Bounds.width + 10, toggleBottomGraphVisibilityButton.Position.y, r.width, toggleBottomGraphVisibilityButton.Frame.height);
        }


        // layout other graphs (at bottom)

        if (this.respirationSecondaryBeltGraph != null)
        {
            // The secondary belt graph takes half the remaining height minus padding; the
            // respiration graph then ends exactly at r.yMax, since y + h + padding + h equals y
            // plus the remaining height.
            graphsRect.height = (r.yMax - graphsRect.y - padding) / 2f;
            this.respirationSecondaryBeltGraph.Layout(graphsRect);

            graphsRect.y += (graphsRect.height + padding);
        }
        else
        {
            graphsRect.height = (r.yMax - graphsRect.y);
        }

        this.respirationGraph.Layout(graphsRect);

        // Hidden bottom graphs get the respiration graph's rect so they still hold a layout;
        // switching graphs lays the page out again.
        for (int i = 0; i < this.bottomGraphs.Length; i++)
        {
            if (!this.bottomGraphs[i].Visible)
            {
                this.bottomGraphs[i].Layout(graphsRect);
            }
        }
    }

    /// <summary>
    /// The title names the action the next click performs.
    /// </summary>
    private void UpdateToggleBottomGraphVisibilityButton()
    {
        if (this.activeBottomGraph.Visible)
        {
            this.toggleBottomGraphVisibilityButton.Title = "Hide";
        }
        else
        {
            this.toggleBottomGraphVisibilityButton.Title = "Show";
        }
    }

    /// <summary>
    /// Runs each GUI pass: calibration UI, the show/hide toggle, then the picker, with at most one
    /// relayout at the end.
    /// </summary>
    protected override void PassOnGUIPage()
    {
        if (beltCalibration != null)
        {
            beltCalibration.PassOnGUI();
        }
        bool resetLayout = false;

        this.toggleBottomGraphVisibilityButton.OnGUI();
        switch (this.toggleBottomGraphVisibilityButton.ToggleState)
        {
            // The toggle turning off means the user asked to show the bottom graph.
            case ToggleButton.ToggleStateType.FromOnToOff:
                resetLayout = true;

                this.activeBottomGraph.Visible = true;
                if (this.bottomGraphSelectionButton != null)
                {
                    this.bottomGraphSelectionButton.Visible = true;
                }
                UpdateToggleBottomGraphVisibilityButton();

                // Saved at once so the choice survives a restart.
                PlayerPrefs.SetInt(BottomGraphVisibilityPrefName, 1);
                PlayerPrefs.Save();

                break;
            // The toggle turning on means the user asked to hide the bottom graph and the picker.
            case ToggleButton.ToggleStateType.FromOffToOn:
                resetLayout = true;

                this.activeBottomGraph.Visible = false;
                if (this.bottomGraphSelectionButton != null)
                {
                    this.bottomGraphSelectionButton.Visible = false;
                }
                UpdateToggleBottomGraphVisibilityButton();

                PlayerPrefs.SetInt(BottomGraphVisibilityPrefName, 0);
                PlayerPrefs.Save();

                break;
        }
        if (this.bottomGraphSelectionButton != null)
        {
            // Render draws the picker; a non-null active item switches graphs, and choosing the
            // current one does nothing.
            MultiLineGraph selectedBottomGraph = this.bottomGraphSelectionButton.Render().AsActiveItem() as MultiLineGraph;
            if (selectedBottomGraph != null)
            {
                this.ActivateBottomGraph(selectedBottomGraph);
            }
        }
        if (resetLayout)
        {
            // Relayout runs only when visibility changed, not on every GUI pass.
            LayoutPage();
        }
    }

    /// <summary>
    /// Swaps which candidate is visible; the old graph is hidden before the new one is shown so at
    /// most one is visible.
    /// </summary>
    private void ActivateBottomGraph(MultiLineGraph graph)
    {
        if (this.activeBottomGraph == graph)
        {
            return;
        }

        this.activeBottomGraph.Visible = false;
        this.activeBottomGraph = graph;
        this.activeBottomGraph.Visible = true;
        if (this.bottomGraphSelectionButton != null)
        {
            this.bottomGraphSelectionButton.Title = this.activeBottomGraph.LabelText;
        }

        // The whole page is laid out again over contentRect, since the new graph had only the
        // respiration graph's rect.
        this.Layout(this.contentRect);
    }

    public override bool Start(float startTime = 0f)
    {
        // Graphs are run only when the base page actually started and only in live mode.
        bool started = base.Start(startTime);

        if (started && this.playbackDataProvider == null)
        {
            this.respirationGraph.Run(startTime);
            if (this.respirationSecondaryBeltGraph != null)
            {
                this.respirationSecondaryBeltGraph.Run(startTime);
            }
            for (int i = 0; i < this.bottomGraphs.Length; i++)
            {
                this.bottomGraphs[i].Run(startTime);
            }
        }

        return started;
    }


    public override void Reset()
    {
        // Reset is refused in review mode with a logged error; otherwise the base resets first and
        // each graph is cleared.
        if (this.playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        base.Reset();

        this.respirationGraph.ResetAll();
        if (this.respirationSecondaryBeltGraph != null)
        {
            this.respirationSecondaryBeltGraph.ResetAll();
        }
        for (int i = 0; i < this.bottomGraphs.Length; i++)
        {
            this.bottomGraphs[i].ResetAll();
        }
    }

    public override bool Stop()
    {
        // Stop is refused in review mode and reports false.
        if (this.playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        bool stopped = base.Stop();
        if (stopped)
        {
            this.respirationGraph.Stop();
            if (this.respirationSecondaryBeltGraph != null)
            {
                this.respirationSecondaryBeltGraph.Stop();
            }
            for (int i = 0; i < this.bottomGraphs.Length; i++)
            {
                this.bottomGraphs[i].Stop();
            }
        }

        return stopped;
    }

    public override bool Pause()
    {
        // Pause works in both modes; graphs are paused only when the base page paused.
        bool paused = base.Pause();
        if (paused)
        {
            this.respirationGraph.Pause();
            if (this.respirationSecondaryBeltGraph != null)
            {
                this.respirationSecondaryBeltGraph.Pause();
            }
            for (int i = 0; i < this.bottomGraphs.Length; i++)
            {
                this.bottomGraphs[i].Pause();
            }
        }

        return paused;
    }

    public override bool Resume()
    {
        // Resume mirrors Pause, including review mode.
        bool resumed = base.Resume();
        if (resumed)
        {
            this.respirationGraph.Resume();
            if (this.respirationSecondaryBeltGraph != null)
            {
                this.respirationSecondaryBeltGraph.Resume();
            }
            for (int i = 0; i < this.bottomGraphs.Length; i++)
            {
                this.bottomGraphs[i].Resume();
            }
        }

        return resumed;
    }

    public override void AddComment(string commentText)
    {
        // Comments go only to the respiration graph, the one whose config allows them.
        this.respirationGraph.AddComment(commentText);
    }

    public override void PassOnPostRenderPage()
    {
    }

    public override void Destroy()
    {
        // Restores the captured ignored-sensor-errors value under the same condition that set
        // "All".
        if (this.playbackDataProvider == null && !SVClient.instance.mAdvancedGraphing)
        {
            DeviceOptions.SendCommand(
                this.gp8Options,
                GP8Options.Options.IgnoredSensorErrors.ToString(),
                this.userPreferredIgnoredSensorErrorOptionValue);
        }

        if (beltCalibration != null)
        {
            // The calibration is static, so stopping and clearing it here affects every instance;
            // DestroyBeforeReCreate hides it to avoid this.
            beltCalibration.Stop();
            beltCalibration = null;
        }

        if (secondaryRespirationBeltWantedHint != null)
        {
            secondaryRespirationBeltWantedHint.Release();
            secondaryRespirationBeltWantedHint = null;
        }

        base.Destroy();

        // bottomGraphs holds only the graphs that were kept; the discarded ones were already
        // destroyed during initialization.
        UnityEngine.Object.Destroy(this.respirationGraph.gameObject);
        if (this.respirationSecondaryBeltGraph != null)
        {
            UnityEngine.Object.Destroy(this.respirationSecondaryBeltGraph.gameObject);
        }
        for (int i = 0; i < this.bottomGraphs.Length; i++)
        {
            UnityEngine.Object.Destroy(this.bottomGraphs[i].gameObject);
        }


        if (this.playbackDataProvider == null)
        {
            SVClient.instance.MarkerAdd -= OnMarkerAdd;
        }
    }

    /// <summary>
    /// Tears the page down without stopping the shared calibration or releasing the shared hint:
    /// both statics are nulled so Destroy skips them, then restored.
    /// </summary>
    public override void DestroyBeforeReCreate()
    {
        RespirationBeltCalibration cachedBeltCalibration = beltCalibration;
        beltCalibration = null;
        IDeviceSensorHint cachedSecondaryRespirationBeltWantedHint = secondaryRespirationBeltWantedHint;
        secondaryRespirationBeltWantedHint = null;
        try
        {
            this.Destroy();
        }
        finally
        {
            // The finally block puts the statics back even if Destroy throws, so the rebuilt page
            // finds them and does not create new ones.
            beltCalibration = cachedBeltCalibration;
            secondaryRespirationBeltWantedHint = cachedSecondaryRespirationBeltWantedHint;
        }
    }

    public override bool Enabled
    {
        set
        {
            // GUIEnabled is forwarded only when the value changes; the base value is set either
            // way.
            if (base.Enabled != value)
            {
                this.respirationGraph.GUIEnabled = value;
                if (this.respirationSecondaryBeltGraph != null)
                {
                    this.respirationSecondaryBeltGraph.GUIEnabled = value;
                }
                for (int i = 0; i < this.bottomGraphs.Length; i++)
                {
                    this.bottomGraphs[i].GUIEnabled = value;
                }
            }

            base.Enabled = value;
        }
    }

    /// <summary>
    /// Attached only to the respiration graph, so sender is always that graph and its zoom or
    /// scroll is copied to the others, hidden bottom graphs included, keeping them in step for when
    /// they are shown.
    /// </summary>
    private void OnAdvancedGraphEvent(AdvancedLineGraph sender, AdvancedLineGraph.GraphEventType type)
    {
        switch (type)
        {
            case AdvancedLineGraph.GraphEventType.XAxisZooming:
                if (this.respirationSecondaryBeltGraph != null)
                {
                    this.respirationSecondaryBeltGraph.SetXAxisZoomLevelExternally(sender.XAxisZoomLevel);
                }
                for (int i = 0; i < this.bottomGraphs.Length; i++)
                {
                    this.bottomGraphs[i].SetXAxisZoomLevelExternally(sender.XAxisZoomLevel);
                }
                break;
            case AdvancedLineGraph.GraphEventType.XAxisScrolling:
                if (this.respirationSecondaryBeltGraph != null)
                {
                    this.respirationSecondaryBeltGraph.SetScrollXAxisExternally(sender.ScrollPos.x);
                }
                for (int i = 0; i < this.bottomGraphs.Length; i++)
                {
                    this.bottomGraphs[i].SetScrollXAxisExternally(sender.ScrollPos.x);
                }
                break;
            case AdvancedLineGraph.GraphEventType.XAxisPixelScrolling:
                if (this.respirationSecondaryBeltGraph != null)
                {
                    this.respirationSecondaryBeltGraph.SetScrollPixelXAxisExternally(sender.PixelScrollPos.x);
                }
                for (int i = 0; i < this.bottomGraphs.Length; i++)
                {
                    this.bottomGraphs[i].SetScrollPixelXAxisExternally(sender.PixelScrollPos.x);
                }
                break;
            // Other graph events need no syncing and are ignored.
            default:
                break;
        }
    }

    public override void FilterOutMeasurementsOfInterest(IFilterableDictionary<string, Measurement> measurements)
    {
        // Clears every entry, so no measurement passes this page's filter.
        measurements.Clear();
    }

    private void OnMarkerAdd(float timeStamp, float value, string measurementId)
    {
        // A marker is added only while running, not paused, with the respiration graph receiving
        // data, and only for REALBREATHPACERRAW.
        if (this.isRunning && (!this.isPaused) && this.respirationGraph.IsReceivingData && (measurementId == "REALBREATHPACERRAW"))
        {
            // The "0.0" format always shows one decimal place; markers are drawn in yellow.
            LineGraphTraining.Marker newMarker = new LineGraphTraining.Marker()
            {
                MeasurementId = measurementId,
                Text = String.Format("{0:0.0}", Calc.RoundTenths(value)),
                TimeStamp = timeStamp,
                LineColor = Color.yellow
            };

            this.respirationGraph.AddMarker(newMarker);
        }
    }

    public override bool NeedsReload
    {
        get
        {
            // Null when no temperature graph was kept, in which case the page never asks to
            // reload.
            return this.temperatureScale.HasValue && (this.temperatureScale.Value != SVClient.instance.CurrentTemperatureScale);
        }
    }


    /// <summary>
    /// Static and shared by every instance; created on demand in DoInitialize and cleared in
    /// Destroy.
    /// </summary>
    private static RespirationBeltCalibration beltCalibration;
    /// <summary>
    /// Temperature scale in effect when the temperature graph was kept; null otherwise.
    /// </summary>
    private SVClient.TemperatureScale? temperatureScale;

    /// <summary>
    /// Per-instance options object used to read and set the device's ignored-sensor-errors option.
    /// </summary>
    private readonly GP8Options gp8Options = new GP8Options(true);
    /// <summary>
    /// Only filled by the live constructor; read back only in live mode.
    /// </summary>
    private readonly string userPreferredIgnoredSensorErrorOptionValue;

    /// <summary>
    /// Static sensor-wanted hint shared by every instance, held from DoInitialize until Destroy
    /// releases it.
    /// </summary>
    private static IDeviceSensorHint secondaryRespirationBeltWantedHint;

    /// <summary>
    /// Set only by the review constructor; null means live mode, which most methods branch on.
    /// </summary>
    private readonly ISessionPlaybackDataProvider playbackDataProvider;
    private readonly ISessionPlaybackControl playbackControl;
    private readonly SVSession session;

    /// <summary>
    /// May be null when the setup object does not supply a device.
    /// </summary>
    private readonly IDevice genericDevice;

    /// <summary>
    /// Current state of the breath-time markers, mirrored into PlayerPrefs whenever it changes.
    /// </summary>
    private bool showBreathTimes;
}
