/*
 * Builds a page of up to six graphs from the heart-rate, BVP, SCL, temperature, respiration-rate
 * and EMG graph types, shown in one of four display modes chosen by a Setting. The data comes
 * either from the live client device or from a recorded session through a playback provider.
 * Construction maps each base graph type to a mode-specific type, creates and configures the
 * graph, and adds one visibility toggle button per graph to a shared grid. It then restores each
 * graph's visibility from PlayerPrefs. In live mode, visible graphs reference-count the device
 * sensors they use; while a sensor is held, its error option is forced from WhenApplicable to
 * Always, and it is restored when the last holder releases it or the page is destroyed. Layout is
 * recomputed on the next GUI pass after visibility changes: visible graphs go into rows split by
 * row-break markers, and the toggle grid is placed relative to the first laid-out graph.
 */
using System;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Biofeedback;
using DeviceSensorConfigurationOptions = TeldeTix.Biofeedback.DeviceSensorConfigurationOptions;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Collections;
using static TeldeTix.Math;
using TeldeTix.SessionPlayback;
using TeldeTix.UnityEngine;
using TeldeTix.Widgets.Primitives;
using UnityEngine;
using Index = TeldeTix.Widgets.Primitives.Index;

// ReSharper disable RedundantEmptyObjectOrCollectionInitializer
// ReSharper disable RedundantObjectCreationArgumentList
#pragma warning disable 219
#pragma warning disable 1591

[ArbitraryFeedback]
public class GraphTrainingPageRelativeChange : GraphTrainingPageBase
{
    /// <summary>
    /// Hint drawn by PassOnGUIPage. LayoutPage gives it a non-zero rectangle only in live mode and
    /// only when one of three named devices exists; otherwise it is not drawn.
    /// </summary>
    private static readonly GUIContent TextContent = new GUIContent("If you will not attach certain sensors, disable them to hide the sensor errors using the toggle buttons.");
    /// <summary>
    /// Display mode for every graph on the page. MapGraphConfigId turns each base graph type into a
    /// mode-specific type, and SetupGraphConfig adjusts axes and labels for the same mode.
    /// </summary>
    public enum Setting
    {
        DefaultRelativeChange,
        AbsoluteValues,
        AutomaticRanging,
        AbsoluteChange
    }

    /// <summary>
    /// Returns the graph type to create for a base ranged-difference type under the given mode. It
    /// returns null when that mode has no variant, which makes both CreateItem overloads skip the
    /// graph. Types not listed are returned unchanged. For example, SCL_RangedDifferenceFromAverage
    /// with AbsoluteValues yields SCLSecondary.
    /// </summary>
    private static MultiUserGraphConfig.Type? MapGraphConfigId(MultiUserGraphConfig.Type graphConfigId, Setting setting)
    {
        if (graphConfigId == MultiUserGraphConfig.Type.AverageHeartRate_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.AverageHeartRateSecondary;
                case Setting.AutomaticRanging:
                    return MultiUserGraphConfig.Type.AverageHeartRateAutoSecondary;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.AverageHeartRate_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        if (graphConfigId == MultiUserGraphConfig.Type.BVPAmplitude_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.BVPSecondary;
                case Setting.AutomaticRanging:
                    return MultiUserGraphConfig.Type.BVPRangeAutoSecondary;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.BVPAmplitude_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        if (graphConfigId == MultiUserGraphConfig.Type.SCL_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.SCLSecondary;
                case Setting.AutomaticRanging:
                    return MultiUserGraphConfig.Type.SCLAutoSecondary;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.SCL_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        if (graphConfigId == MultiUserGraphConfig.Type.TemperatureCelsius_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.TemperatureCelsiusSecondary;
                case Setting.AutomaticRanging:
                    return MultiUserGraphConfig.Type.TemperatureAutoSecondary;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.TemperatureCelsius_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        if (graphConfigId == MultiUserGraphConfig.Type.TemperatureFahrenheit_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary;
                // Both temperature scales share one automatic-ranging type, so Celsius and
                // Fahrenheit pages in this mode create the same graph type.
                case Setting.AutomaticRanging:
                    return MultiUserGraphConfig.Type.TemperatureAutoSecondary;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.TemperatureFahrenheit_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        // The two respiration-rate blocks have no AutomaticRanging case, so that mode falls to
        // default and returns null, and no respiration graph appears on an automatic-ranging page.
        if (graphConfigId == MultiUserGraphConfig.Type.CurrentRespirationRateBreathsPerMinute_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.CurrentRespirationRateBreathsPerMinute;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.CurrentRespirationRateBreathsPerMinute_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        if (graphConfigId == MultiUserGraphConfig.Type.CurrentRespirationRateSecondsPerBreath_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.CurrentRespirationRateSecondsPerBreath;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.CurrentRespirationRateSecondsPerBreath_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        if (graphConfigId == MultiUserGraphConfig.Type.EMGAmplitude_RangedDifferenceFromAverage)
        {
            switch (setting)
            {
                case Setting.DefaultRelativeChange:
                    return graphConfigId;
                case Setting.AbsoluteValues:
                    return MultiUserGraphConfig.Type.EMGSecondary;
                case Setting.AutomaticRanging:
                    return MultiUserGraphConfig.Type.EMGAutoSecondary;
                case Setting.AbsoluteChange:
                    return MultiUserGraphConfig.Type.EMGAmplitude_AbsoluteDifferenceFromAverage;
                default:
                    return null;
            }
        }

        return graphConfigId;
    }

    // Live session constructor

    public GraphTrainingPageRelativeChange() :
        this(Setting.DefaultRelativeChange)
    {
    }

    // Session review constructor

    public GraphTrainingPageRelativeChange(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session) :
        this(Setting.DefaultRelativeChange, playbackDataProvider, playbackControl, session)
    {
    }

    // Graph control grid

    private readonly Grid graphControlGrid = new Grid();
    /// <summary>
    /// Starts true so the first PassOnGUIPage lays the page out; each visibility toggle sets it
    /// again.
    /// </summary>
    private bool needsLayout = true;
    /// <summary>
    /// Per sensor type, counts how many visible live graphs hold the sensor and records whether its
    /// error option must be restored. An entry exists only while its count is above zero, or until
    /// a forced release removes it.
    /// </summary>
    private readonly Dictionary<DeviceSensorType, DeviceSensor> deviceSensorsInUse = new Dictionary<DeviceSensorType, DeviceSensor>();

    /// <summary>
    /// Stored by value in the dictionary, so every change made to a copy from TryGetValue must be
    /// written back with the indexer.
    /// </summary>
    private struct DeviceSensor
    {
        public bool sensorErrorsEnabledConfigurationOptionNeedsRestoring;
        /// <summary>
        /// Id returned by this page's own SetConfigurationOption call.
        /// DeviceSensorConfigurationOptionChanged ignores notifications carrying this id, so the
        /// forced change does not retrigger itself.
        /// </summary>
        public CallerId callerId;
        public int numGraphs;
    }

    /// <summary>
    /// One graph together with its toggle button. An item's position in items equals its button
    /// index in graphControlGrid, because both are appended together. isRowBreak marks the last
    /// item of a layout row. sensorTypes stays null for review items.
    /// </summary>
    private struct Item
    {
        public MultiLineGraph graph;
        public MultiUserGraphConfig.Type graphType;
        public TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> sensorTypes;
        public bool isRowBreak;
        public string name;
    }

    /// <summary>
    /// Live-mode graph factory. It maps the type, reads the config for the client's generic device,
    /// creates the graph and wraps it in an Item. It returns null when the mode has no variant.
    /// Unless ignoreAvailability is set, it also returns null when the graph reports it cannot run,
    /// destroying the created game object first.
    /// </summary>
    private static Item? CreateItem(MultiUserGraphConfig.Type graphConfigId, Setting setting,
        TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> sensorTypes, bool ignoreAvailability = false)
    {
        MultiUserGraphConfig.Type? mappedGraphConfigId = MapGraphConfigId(graphConfigId, setting);
        if (mappedGraphConfigId == null)
        {
            return null;
        }

        bool hasGP8 = SVClient.instance.DeviceExists("GP8");
        MultiLineGraph.ConfigSettings graphConfig = MultiUserGraphConfig.Get(mappedGraphConfigId.Value, SVClient.instance.GenericDevice).Value;
        graphConfig.AutoAddsPauseMarkers = true;
        // Read before SetupGraphConfig may append units, so the toggle button shows the bare
        // label.
        string label = graphConfig.Label;
        SetupGraphConfig(mappedGraphConfigId.Value, ref graphConfig, setting, hasGP8);
        MultiLineGraph graph = MultiLineGraph.Create(SVClient.instance.GenericDevice, graphConfig);
        if (graph.CanRun == false && ignoreAvailability == false)
        {
            UnityEngine.Object.Destroy(graph.gameObject);
            return null;
        }

        // A null list means the graph's own wanted sensor types are used, as for the heart-rate
        // graph. An empty list, as passed for respiration, acquires no sensors at all.
        if (sensorTypes == null)
        {
            sensorTypes = graph.WantedSensorTypes;
        }

        return new Item()
        {
            graph = graph,
            graphType = mappedGraphConfigId.Value,
            sensorTypes = sensorTypes,
            name = label
        };
    }

    /// <summary>
    /// Review-mode factory. It reads the config for the recorded session and strips lines that
    /// cannot be shown in review given the live sensor types. If no line is left, it returns before
    /// any graph is created. Comments are enabled only here. The resulting Item has no sensorTypes,
    /// since sensors are acquired only in live mode.
    /// </summary>
    private static Item? CreateItem(MultiUserGraphConfig.Type graphConfigId, Setting setting,
        ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session, TeldeTix.Biofeedback.AvailableLiveSensorTypes availableLiveSensorTypes)
    {
        MultiUserGraphConfig.Type? mappedGraphConfigId = MapGraphConfigId(graphConfigId, setting);
        if (mappedGraphConfigId == null)
        {
            return null;
        }

        // Without a session the device-specific handling in SetupGraphConfig stays off.
        bool hasGP8 = session != null && session.DeviceExists("GP8");
        MultiLineGraph.ConfigSettings graphConfig = MultiUserGraphConfig.Get(mappedGraphConfigId.Value, playbackDataProvider, session).Value;
        MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref graphConfig, playbackDataProvider, availableLiveSensorTypes);
        if (graphConfig.Lines.Length == 0)
        {
            return null;
        }

        graphConfig.AllowComments = true;
        string label = graphConfig.Label;
        SetupGraphConfig(mappedGraphConfigId.Value, ref graphConfig, setting, hasGP8);
        MultiLineGraph graph = MultiLineGraph.Create(playbackDataProvider, playbackControl, graphConfig);
        // Unlike the live overload, no flag keeps a graph that cannot run.
        if (graph.CanRun == false)
        {
            UnityEngine.Object.Destroy(graph.gameObject);
            return null;
        }

        return new Item()
        {
            graph = graph,
            graphType = mappedGraphConfigId.Value,
            name = label
        };
    }

    /// <summary>
    /// Adjusts axis, range-control and label options in place for the mode. DefaultRelativeChange
    /// fixes the Y range to -1.1..1.15, allows negative labels and removes range controls.
    /// AutomaticRanging also removes range controls and sets the range midpoint to 0.5.
    /// AbsoluteValues and AbsoluteChange turn on auto-ranging with a toggle button and Y-axis
    /// controls.
    /// </summary>
    private static void SetupGraphConfig(MultiUserGraphConfig.Type graphConfigId, ref MultiLineGraph.ConfigSettings graphConfig, Setting setting, bool gp8Device)
    {
        switch (setting)
        {
            case Setting.DefaultRelativeChange:
                graphConfig.HasToggleAutoRangeButton = false;
                graphConfig.AutoAdjustsYAxisRange = false;
                graphConfig.HasYAxisControls = false;
                graphConfig.YAxisLabelsAllowNegativeValues = true;
                graphConfig.YAxisUttermostLabelsShown = false;
                graphConfig.YAxisRange = new TeldeTix.Math.Range(-1.1f, 1.15f);
                break;
            case Setting.AbsoluteValues:
                // The BVP absolute graph gets a 180-unit X axis with no minimum range, and markers
                // are disallowed on every one of its lines.
                if (graphConfigId == MultiUserGraphConfig.Type.BVPSecondary)
                {
                    graphConfig.XAxisLength = 180f;
                    graphConfig.XAxisMinRange = null;
                    for (int index = 0; index < graphConfig.Lines.Length; ++index)
                    {
                        graphConfig.Lines[index].Markers = LineGraphTraining.GraphLine.Markers.NotAllowed;
                    }
                }

                // Both branches set the same three flags. The named device only adds a fixed
                // -100..100 starting Y range for the BVP absolute graph.
                if (gp8Device)
                {
                    graphConfig.HasToggleAutoRangeButton = true;
                    graphConfig.AutoAdjustsYAxisRange = true;
                    graphConfig.HasYAxisControls = true;
                    if (graphConfigId == MultiUserGraphConfig.Type.BVPSecondary)
                    {
                        graphConfig.YAxisRange = new TeldeTix.Math.Range(-100f, 100f);
                    }
                }
                else
                {
                    graphConfig.HasToggleAutoRangeButton = true;
                    graphConfig.AutoAdjustsYAxisRange = true;
                    graphConfig.HasYAxisControls = true;
                }

                break;
            case Setting.AutomaticRanging:
                graphConfig.HasToggleAutoRangeButton = false;
                graphConfig.AutoAdjustsYAxisRange = false;
                graphConfig.HasYAxisControls = false;
                graphConfig.YAxisUttermostLabelsShown = false;
                graphConfig.YAxisRangeMidpoint = 0.5f;
                break;
            case Setting.AbsoluteChange:
                graphConfig.HasToggleAutoRangeButton = true;
                graphConfig.AutoAdjustsYAxisRange = true;
                graphConfig.HasYAxisControls = true;
                graphConfig.YAxisLabelsAllowNegativeValues = true;
                break;
        }

        // Absolute modes show the units of the first line, so a label L with units U becomes "L
        // (U)". Null or empty units leave the label unchanged.
        if (setting == Setting.AbsoluteValues || setting == Setting.AbsoluteChange)
        {
            if (string.IsNullOrEmpty(graphConfig.Lines[0].Units) == false)
            {
                graphConfig.Label += " (" + graphConfig.Lines[0].Units + ")";
            }
        }
    }

    /// <summary>
    /// Marks the last item added so far as ending a layout row; it does nothing on an empty list.
    /// Item is a struct, so the copy is changed and stored back. When no graph was added since the
    /// previous break, the same item is marked again, so an empty group never yields an empty row.
    /// </summary>
    private static void AddRowBreak(IList<Item> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        Item modifiedLastItem = items[items.Count - 1];
        modifiedLastItem.isRowBreak = true;
        items[items.Count - 1] = modifiedLastItem;
    }

    /// <summary>
    /// Builds the look of one toggle button. It uses off and on bulb icons and grey text (0xb2,
    /// that is 178 of 255 per channel) that turns white on hover or when selected. It also attaches
    /// the click callback, which receives the button index.
    /// </summary>
    private static GridToggleButtonElement<K>.Parameters GetGraphVisibilityToggleButtonParameters<K>(string text,
        Action<K> click)
    {
        return new GridToggleButtonElement<K>.Parameters()
        {
            main = new GridPushButtonElement<K>.Parameters()
            {
                extra = new GridPushButtonElement<K>.Parameters.Extra()
                {
                    Click = click
                },
                main = new TeldeTix.Widgets.Primitives.PushButton.Parameters()
                {
                    Text = text,
                    NormalIcon = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/bulb_off"),
                    NormalTextColor = new UnityEngine.Color(0xb2 / 255f, 0xb2 / 255f, 0xb2 / 255f, 1f),
                    HoverTextColor = UnityEngine.Color.white,
                    NormalBackgroundTexture = TeldeTix.Resources.Load<UnityEngine.Texture2D>("gui/MainMenu/MMBottomButton"),
                    HoverBackgroundTexture = TeldeTix.Resources.Load<UnityEngine.Texture2D>("gui/MainMenu/MMBottomButtonOver")
                }
            },
            extra = new TeldeTix.Widgets.Primitives.ToggleButton.Parameters.Extra()
            {
                IconSelected = TeldeTix.Resources.Load<UnityEngine.Texture>("gui/bulb_on"),
                TextColorSelected = UnityEngine.Color.white
            }
        };
    }

    /// <summary>
    /// Runs after a toggle button changes state; buttonIndex also indexes items. The button's new
    /// state becomes the graph's visibility. In live mode, sensors are released or acquired only on
    /// a real visible-to-hidden or hidden-to-visible change, which keeps the reference counts
    /// balanced. The choice is saved to PlayerPrefs, and layout is requested for the next GUI pass.
    /// </summary>
    private void OnGraphVisibilityToggleButtonClick(Index buttonIndex)
    {
        bool oldVisible = items[(int)buttonIndex].graph.Visible;
        items[(int)buttonIndex].graph.Visible = graphControlGrid.GetElementStateByIndex<TeldeTix.Widgets.Primitives.ToggleButton.State>(buttonIndex) == TeldeTix.Widgets.Primitives.ToggleButton.State.On;
        if (playbackDataProvider == null)
        {
            if (oldVisible && !items[(int)buttonIndex].graph.Visible)
            {
                ReleaseDeviceSensors(items[(int)buttonIndex].sensorTypes);
            }
            else if (!oldVisible && items[(int)buttonIndex].graph.Visible)
            {
                AcquireDeviceSensors(items[(int)buttonIndex].sensorTypes);
            }
        }

        PlayerPrefs.SetInt(GetItemPrefName(items[(int)buttonIndex]), items[(int)buttonIndex].graph.Visible ? 1 : 0);
        PlayerPrefs.Save();
        needsLayout = true;
        int numGraphsVisible = 0;
        // Holds the index of the first visible item found, starting at items.Length as a not-found
        // marker. With exactly one visible graph, it is that graph.
        int lastVisibleItemIndex = items.Length;
        for (int index = 0; index < items.Length; ++index)
        {
            if (items[index].graph.Visible)
            {
                ++numGraphsVisible;
                if (lastVisibleItemIndex == items.Length)
                {
                    lastVisibleItemIndex = index;
                }
            }
        }

        // The sole visible graph's button is disabled so the user cannot hide every graph. For
        // example, visibility false, true, false gives one visible graph at index 1, and that
        // button is disabled. With two or more visible, every button is enabled again, undoing an
        // earlier disable.
        if (numGraphsVisible == 1)
        {
            graphControlGrid.ConfigureElementByIndex((Index)lastVisibleItemIndex, new GridToggleButtonElement<Index>.Parameters()
            {
                main = new GridPushButtonElement<Index>.Parameters()
                {
                    main = new TeldeTix.Widgets.Primitives.PushButton.Parameters()
                    {
                        Enabled = false
                    }
                }
            });
        }
        else
        {
            GridToggleButtonElement<Index>.Parameters graphVisibilityToggleButtonParameters = new GridToggleButtonElement<Index>.Parameters()
            {
                main = new GridPushButtonElement<Index>.Parameters()
                {
                    main = new TeldeTix.Widgets.Primitives.PushButton.Parameters()
                    {
                        Enabled = true
                    }
                }
            };
            for (int index = 0; index < items.Length; ++index)
            {
                graphControlGrid.ConfigureElementByIndex((Index)index, graphVisibilityToggleButtonParameters);
            }
        }
    }

    /// <summary>
    /// PlayerPrefs key built from the runtime type's full name and the mapped graph type. Each mode
    /// variant, each temperature scale and each derived page type therefore keeps its own
    /// visibility.
    /// </summary>
    private string GetItemPrefName(Item item)
    {
        return GetType().FullName + "." + item.graphType + "Graph.Visible";
    }

    private void AcquireDeviceSensors(IEnumerable<DeviceSensorType> sensorTypes)
    {
        foreach (DeviceSensorType sensorType in sensorTypes)
        {
            AcquireDeviceSensor(sensorType);
        }
    }

    /// <summary>
    /// Reference-counts a sensor for live graphs. A later holder only increments numGraphs. The
    /// first holder adds the entry before anything else, because
    /// DeviceSensorConfigurationOptionChanged ignores sensors missing from the dictionary. It then
    /// runs that handler once with the sensor's current error option and CallerId.None, so a
    /// WhenApplicable value is forced at once, and only then subscribes to later changes.
    /// </summary>
    private void AcquireDeviceSensor(DeviceSensorType sensorType)
    {
        DeviceSensor deviceSensor;
        if (deviceSensorsInUse.TryGetValue(sensorType, out deviceSensor))
        {
            ++deviceSensor.numGraphs;
            deviceSensorsInUse[sensorType] = deviceSensor;
        }
        else
        {
            deviceSensorsInUse.Add(sensorType, new DeviceSensor()
            {
                numGraphs = 1
            });
            IDeviceSensor sensor = SVClient.instance.GenericDevice.Sensor[(DeviceTargetSensorType)sensorType];
            DeviceSensorConfigurationOptions.SensorErrorsEnabled? sensorErrorsEnabled = sensor.GetConfigurationOptionValue<DeviceSensorConfigurationOptions.SensorErrorsEnabled>();
            if (sensorErrorsEnabled.HasValue)
            {
                DeviceSensorConfigurationOptionChanged(SVClient.instance.GenericDevice, sensor, default(DynamicProperty), DynamicProperty.From(sensorErrorsEnabled.Value), CallerId.None);
            }

            sensor.ConfigurationOptionChanged += DeviceSensorConfigurationOptionChanged;
        }
    }

    /// <summary>
    /// Appends a toggle button right after its item enters the list, which keeps button and item
    /// indices equal. The button starts On; DoInitialize later sets the stored state.
    /// </summary>
    private void AddItemToGraphControlGrid(Item item)
    {
        GridToggleButtonElement<Index>.Parameters graphVisibilityToggleButtonParameters = GetGraphVisibilityToggleButtonParameters<Index>(item.name, OnGraphVisibilityToggleButtonClick);
        graphControlGrid.AddElementWithDefaultKey<GridToggleButtonElement<Index>, GridToggleButtonElement<Index>.Parameters>(graphVisibilityToggleButtonParameters);
        graphControlGrid.SetElementStateByIndex((Index)(graphControlGrid.ElementCount - 1), TeldeTix.Widgets.Primitives.ToggleButton.State.On);
    }

    /// <summary>
    /// Fields are assigned before DoInitialize because it branches on playbackDataProvider and
    /// session.
    /// </summary>
    public GraphTrainingPageRelativeChange(Setting setting,
        ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session) : base(true)
    {
        this.setting = setting;
        this.playbackDataProvider = playbackDataProvider;
        this.playbackControl = playbackControl;
        this.session = session;
        DoInitialize();
    }

    /// <summary>
    /// playbackDataProvider and session stay null here, which selects live behaviour throughout the
    /// class.
    /// </summary>
    public GraphTrainingPageRelativeChange(Setting setting)
    {
        this.setting = setting;
        DoInitialize();
    }

    private readonly Setting setting;
    private readonly ISessionPlaybackDataProvider playbackDataProvider;
    private readonly ISessionPlaybackControl playbackControl;
    private readonly SVSession session;
    /// <summary>
    /// Graphs in layout order: heart rate and BVP, then SCL and temperature, then respiration and
    /// EMG, with a row break after each of the first two groups when they have items.
    /// </summary>
    private Item[] items;
    /// <summary>
    /// Temperature scale that picked the temperature graph, or null when no such graph exists;
    /// NeedsReload compares it with the current scale.
    /// </summary>
    private SVClient.TemperatureScale? temperatureScale;
    /// <summary>
    /// Breaths-per-minute choice that picked the respiration graph, or null when there is none;
    /// NeedsReload compares it with the user's current choice.
    /// </summary>
    private bool? breathsPerMinute;
    /// <summary>
    /// Units label in effect when the SCL graph was built in an absolute mode. It is empty for raw
    /// unitless data and null otherwise, in which case NeedsReload skips the check.
    /// </summary>
    private string skinConductanceUnitsLabel;
    private TeldeTix.UnityEngine.GUIStyle textStyle;
    /// <summary>
    /// Hint rectangle; a zero height means no hint is drawn.
    /// </summary>
    private Rect textRect;

    /// <summary>
    /// Hint acquired on the first channel of the EMG sensor when the EMG graph is built for the
    /// named device; Destroy releases and clears it.
    /// </summary>
    private TeldeTix.Biofeedback.IDeviceSensorHint emgWantedHint;

    /// <summary>
    /// In review mode the page is started and then paused at once. Start does not run graphs when a
    /// playback provider is set, and Pause pauses them only if the base call succeeds.
    /// </summary>
    protected override void OnInitialize()
    {
        if (playbackDataProvider != null)
        {
            Start();
            Pause();
        }
    }

    /// <summary>
    /// Builds all graphs and buttons, then restores visibility. Each group calls the live
    /// CreateItem overload when there is no provider and the review overload otherwise, and adds
    /// the item and its button together.
    /// </summary>
    private void DoInitialize()
    {
        textStyle = new TeldeTix.UnityEngine.GUIStyle();
        textStyle.clipping = TextClipping.Overflow;
        textStyle.normal.textColor = new Color(0x4c / 255.0f, 0x4c / 255.0f, 0x4c / 255.0f, 1);
        textStyle.hover.textColor = textStyle.normal.textColor;
        textStyle.alignment = TextAnchor.MiddleLeft;
        textStyle.font = Calc.DefaultFontProvider.GetFont(13);
        textStyle.wordWrap = true;

        graphControlGrid.AllowScrolling = false;
        graphControlGrid.ColumnFixedCount = 0;
        graphControlGrid.ElementForceExpandWidth = false;
        graphControlGrid.FontMaxSize = 13;
        graphControlGrid.MinSpacingPixels = 2;
        graphControlGrid.Anchor = TextAnchor.UpperLeft;
        graphControlGrid.ForceEqualElementWidths = false;

        // In review with a session, only the device check runs, so the other flags stay false.
        // They matter only as ignoreAvailability for live graphs.
        bool hasGP8 = false;
        bool hasSkinTemperatureSensor = false;
        bool hasRespirationSensor = false;
        bool hasEmgSensor = false;

        if (session != null)
        {
            hasGP8 = session.DeviceExists("GP8");
        }
        else if (playbackDataProvider == null && SVClient.instance != null)
        {
            hasGP8 = SVClient.instance.DeviceExists("GP8");
            hasSkinTemperatureSensor = hasGP8 || SVClient.instance.FeedbackClassAvailable("Temp");
            hasRespirationSensor = hasGP8 || SVClient.instance.FeedbackClassAvailable("Respiration");
            hasEmgSensor = hasGP8 || SVClient.instance.FeedbackClassAvailable("EMG");
        }

        TeldeTix.Biofeedback.AvailableLiveSensorTypes availableLiveSensorTypes = TeldeTix.Biofeedback.AvailableLiveSensorTypes.Collect(SVClient.instance);
        
        List<Item> items = new List<Item>();

        Item? item;

        // Heart rate passes null sensor types, so the graph's own wanted types are used.
        item = playbackDataProvider != null ? null : CreateItem(MultiUserGraphConfig.Type.AverageHeartRate_RangedDifferenceFromAverage, setting, null);
        if (playbackDataProvider != null)
        {
            item = CreateItem(MultiUserGraphConfig.Type.AverageHeartRate_RangedDifferenceFromAverage, setting, playbackDataProvider, playbackControl, session, availableLiveSensorTypes);
        }

        if (item != null)
        {
            items.Add(item.Value);
            AddItemToGraphControlGrid(item.Value);
        }

        // BVP and SCL hold only their own sensor types, and with ignoreAvailability false they are
        // dropped when they cannot run.
        item = playbackDataProvider != null ? null : CreateItem(MultiUserGraphConfig.Type.BVPAmplitude_RangedDifferenceFromAverage, setting, ReadOnlyCollection.Make(TeldeTix.Biofeedback.DeviceSensorType.BVP), false);
        if (playbackDataProvider != null)
        {
            item = CreateItem(MultiUserGraphConfig.Type.BVPAmplitude_RangedDifferenceFromAverage, setting, playbackDataProvider, playbackControl, session, availableLiveSensorTypes);
        }

        if (item != null)
        {
            items.Add(item.Value);
            AddItemToGraphControlGrid(item.Value);
        }

        // Ends the first row after heart rate and BVP.
        AddRowBreak(items);

        item = playbackDataProvider != null ? null : CreateItem(MultiUserGraphConfig.Type.SCL_RangedDifferenceFromAverage, setting, ReadOnlyCollection.Make(TeldeTix.Biofeedback.DeviceSensorType.SCL), false);
        if (playbackDataProvider != null)
        {
            item = CreateItem(MultiUserGraphConfig.Type.SCL_RangedDifferenceFromAverage, setting, playbackDataProvider, playbackControl, session, availableLiveSensorTypes);
        }

        // Recorded only when an SCL graph exists in an absolute mode. It is empty when the raw
        // data is unitless or the client label is null.
        skinConductanceUnitsLabel = null;
        if (item != null)
        {
            if (setting == Setting.AbsoluteChange || setting == Setting.AbsoluteValues)
            {
                if (SVClient.RawSCLUnits != SVClient.SCLUnits.RawUnitless)
                {
                    skinConductanceUnitsLabel = SVClient.SkinConductanceUnitsLabel ?? "";
                }
                else
                {
                    skinConductanceUnitsLabel = "";
                }
            }
        }

        if (item != null)
        {
            items.Add(item.Value);
            AddItemToGraphControlGrid(item.Value);
        }

        // The current temperature scale picks the Celsius or Fahrenheit variant. If a temperature
        // class is available live, the graph is kept even when it reports it cannot run.
        MultiUserGraphConfig.Type skinTemperatureGraphConfigId = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsius_RangedDifferenceFromAverage : MultiUserGraphConfig.Type.TemperatureFahrenheit_RangedDifferenceFromAverage;
        item = playbackDataProvider != null ? null : CreateItem(skinTemperatureGraphConfigId, setting, ReadOnlyCollection.Make(TeldeTix.Biofeedback.DeviceSensorType.Temperature), hasSkinTemperatureSensor);
        if (playbackDataProvider != null)
        {
            item = CreateItem(skinTemperatureGraphConfigId, setting, playbackDataProvider, playbackControl, session, availableLiveSensorTypes);
        }

        // Snapshot taken only when the temperature graph exists.
        temperatureScale = item != null ? (SVClient.TemperatureScale?)SVClient.instance.CurrentTemperatureScale : null;
        if (item != null)
        {
            items.Add(item.Value);
            AddItemToGraphControlGrid(item.Value);
        }

        // Ends the second row after SCL and temperature.
        AddRowBreak(items);

        // The current user's breaths-per-minute preference picks the variant. The empty sensor
        // list means this graph acquires no device sensor.
        MultiUserGraphConfig.Type respirationRateGraphConfigId = ActiveUser.instance.IsBreathsPerMinute ? MultiUserGraphConfig.Type.CurrentRespirationRateBreathsPerMinute_RangedDifferenceFromAverage : MultiUserGraphConfig.Type.CurrentRespirationRateSecondsPerBreath_RangedDifferenceFromAverage;
        item = playbackDataProvider != null ? null : CreateItem(respirationRateGraphConfigId, setting, ReadOnlyCollectionOf<TeldeTix.Biofeedback.DeviceSensorType>.Empty, hasRespirationSensor);
        if (playbackDataProvider != null)
        {
            item = CreateItem(respirationRateGraphConfigId, setting, playbackDataProvider, playbackControl, session, availableLiveSensorTypes);
        }

        if (item != null)
        {
            items.Add(item.Value);
            AddItemToGraphControlGrid(item.Value);
        }

        this.breathsPerMinute = item != null ? (bool?)ActiveUser.instance.IsBreathsPerMinute : null;

        // In review, the EMG graph depends only on the recording. In live mode it is attempted
        // only when an EMG source is available, and it is always kept because ignoreAvailability
        // is true.
        if (playbackDataProvider != null)
        {
            item = CreateItem(MultiUserGraphConfig.Type.EMGAmplitude_RangedDifferenceFromAverage, setting, playbackDataProvider, playbackControl, session, availableLiveSensorTypes);
            if (item != null)
            {
                items.Add(item.Value);
                AddItemToGraphControlGrid(item.Value);
            }
        }
        else if (hasEmgSensor)
        {
            item = null;
            if (hasGP8 == false)
            {
                item = CreateItem(MultiUserGraphConfig.Type.EMGAmplitude_RangedDifferenceFromAverage, setting, ReadOnlyCollection.Make(TeldeTix.Biofeedback.DeviceSensorType.EMG), true);
            }
            else
            {
                GP8HRSourceOptions gp8HrSourceOptionsIML = new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing);
                GP8User2HRSourceOptions gp8HrSource2OptionsIML = new GP8User2HRSourceOptions(SVClient.instance.mAdvancedGraphing);
                // With the named device present, EMG is shown only if neither heart-rate source
                // option holds the ECG electrode value compared here. Only then is the
                // sensor-wanted hint acquired.
                if (gp8HrSourceOptionsIML.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) != "ECG - GP8 Electrodes" &&
                    gp8HrSource2OptionsIML.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) != "ECG - GP8 Electrodes")
                {
                    item = CreateItem(MultiUserGraphConfig.Type.EMGAmplitude_RangedDifferenceFromAverage, setting, ReadOnlyCollection.Make(TeldeTix.Biofeedback.DeviceSensorType.EMG), true);
                    emgWantedHint = SVClient.instance.FindDevice("GP8").Sensor[(DeviceTargetSensorType)TeldeTix.Biofeedback.DeviceSensorType.EMG].
                        Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(TeldeTix.Biofeedback.DeviceSensorHint.SensorWanted);
                }
            }

            if (item != null)
            {
                items.Add(item.Value);
                AddItemToGraphControlGrid(item.Value);
            }
        }

        this.items = items.ToArray();

        int numGraphsVisible = 0;
        int lastVisibleItemIndex = this.items.Length;
        for (int index = 0; index < this.items.Length; ++index)
        {
            // A missing key defaults to 1, so graphs stay visible until hidden. Visible live
            // graphs acquire their sensors here, once each.
            this.items[index].graph.Visible = PlayerPrefs.GetInt(GetItemPrefName(this.items[index]), 1) != 0;
            if (this.items[index].graph.Visible)
            {
                ++numGraphsVisible;
                if (lastVisibleItemIndex == this.items.Length)
                {
                    lastVisibleItemIndex = index;
                }
            }

            graphControlGrid.SetElementStateByIndex((Index)index, this.items[index].graph.Visible ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off);
            if (this.items[index].graph.Visible && playbackDataProvider == null)
            {
                AcquireDeviceSensors(this.items[index].sensorTypes);
            }
        }

        // Same single-visible rule as the click handler: the button of the one visible graph is
        // disabled.
        if (numGraphsVisible == 1)
        {
            GridToggleButtonElement<Index>.Parameters gridToggleButtonElementParams = new GridToggleButtonElement<Index>.Parameters()
            {
                main = new GridPushButtonElement<Index>.Parameters()
                {
                    main = new TeldeTix.Widgets.Primitives.PushButton.Parameters()
                    {
                        Enabled = false
                    }
                }
            };
            graphControlGrid.ConfigureElementByIndex((Index)lastVisibleItemIndex, gridToggleButtonElementParams);
        }
        else if (numGraphsVisible == 0)
        {
            // Don't allow no graphs to be visible

            for (int index = 0; index < this.items.Length; ++index)
            {
                // All saved states are deleted so the reset persists. No graph was visible before,
                // so no sensor had been acquired, and acquiring here does not double count. With
                // no items this loop does nothing.
                this.items[index].graph.Visible = true;
                PlayerPrefs.DeleteKey(GetItemPrefName(this.items[index]));
                graphControlGrid.SetElementStateByIndex(((Index)index), TeldeTix.Widgets.Primitives.ToggleButton.State.On);
                if (playbackDataProvider == null)
                {
                    AcquireDeviceSensors(this.items[index].sensorTypes);
                }
            }
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Keeps a held sensor's error option at Always. Unknown sensor types are logged, sensors not
    /// held are ignored, and notifications carrying this page's last caller id are ignored so the
    /// forced value does not loop. A WhenApplicable value is replaced by Always and flagged for
    /// restoring on release. Any other value clears the flag, so a later explicit choice is left as
    /// it is. Notifications without an error option change nothing.
    /// </summary>
    private void DeviceSensorConfigurationOptionChanged(IDevice device, IDeviceSensor deviceSensor,
        DynamicProperty oldConfigurationOption, DynamicProperty newConfigurationOption, CallerId callerId)
    {
        DeviceSensorType? sensorType = (DeviceSensorType?)deviceSensor.SensorType;
        if (sensorType == null)
        {
            Debug.LogWarning("Unknown sensor type " + (string)deviceSensor.SensorType);
            return;
        }

        DeviceSensor deviceSensor2;
        if (deviceSensorsInUse.TryGetValue(sensorType.Value, out deviceSensor2) == false)
        {
            return;
        }

        if (callerId != CallerId.None && deviceSensor2.callerId == callerId)
        {
            return;
        }

        DeviceSensorConfigurationOptions.SensorErrorsEnabled? sensorErrorsEnabled = newConfigurationOption.ValueAs<DeviceSensorConfigurationOptions.SensorErrorsEnabled>();
        if (sensorErrorsEnabled != null)
        {
            if (sensorErrorsEnabled.Value == DeviceSensorConfigurationOptions.SensorErrorsEnabled.WhenApplicable)
            {
                deviceSensor2.callerId = deviceSensor.SetConfigurationOption(DeviceSensorConfigurationOptions.SensorErrorsEnabled.Always);
                deviceSensor2.sensorErrorsEnabledConfigurationOptionNeedsRestoring = true;
            }
            else
            {
                deviceSensor2.sensorErrorsEnabledConfigurationOptionNeedsRestoring = false;
            }

            // Written back because DeviceSensor is a copy.
            deviceSensorsInUse[sensorType.Value] = deviceSensor2;
        }
    }

    /// <summary>
    /// Places the hint, control grid and graphs inside contentRect. contentRect is inset in place
    /// by a margin of 2% of its height and restored at the end. Vertical positions are mirrored
    /// within the screen by subtracting from Screen.height. Rows of visible graphs are laid out
    /// first, then rows for hidden graphs beyond them.
    /// </summary>
    protected override void LayoutPage()
    {
        needsLayout = false;
        Rect outerContentRect = contentRect;
        const float graphControlGridHeightAsFractionOfContentRectHeight = 0.04f;
        // For an 800-pixel content height the margin is 16, so the area becomes 768 high and 32
        // narrower.
        float margin = 0.02f * contentRect.height;
        contentRect.x += margin;
        contentRect.y += margin;
        contentRect.width -= 2.0f * margin;
        contentRect.height -= 2.0f * margin;

        textRect = default(Rect);
        if (playbackDataProvider == null)
        {
            if (SVClient.instance.DeviceExists("GP8") ||
                SVClient.instance.DeviceExists("BioSignals") ||
                SVClient.instance.DeviceExists("CygnetCombiSensor"))
            {
                textRect = contentRect;
                textRect.y = Screen.height - textRect.yMax;
                textRect.height = textStyle.CalcHeight(TextContent, textRect.width);
                // Reserves the text height plus a third of it.
                contentRect.height -= 1.33f * textRect.height;
            }
        }

        Rect graphControlGridRect = contentRect;
        // Grid height is 4% of the inset height, floored; 768 gives 30.
        graphControlGridRect.height = Mathf.Floor(graphControlGridHeightAsFractionOfContentRectHeight * contentRect.height);
        graphControlGridRect.y = Screen.height - contentRect.yMax;
        graphControlGrid.FrameSize = graphControlGridRect.size;
        graphControlGrid.AnchorOrigin = graphControlGridRect.position;
        // Replaced by the grid's actual bounds after sizing, and those bounds drive all offsets
        // below.
        graphControlGridRect = graphControlGrid.Bounds;

        // Counts rows that hold at least one visible graph. A visible item opens a row when newRow
        // is set, and its own break decides whether the next visible item opens another; a hidden
        // item with a break still ends the row. With heart rate visible, BVP hidden with a break,
        // SCL visible, temperature visible with a break, and both later graphs hidden, the count
        // is 2.
        int numRows = 0;
        bool newRow = true;
        for (int index = 0; index < items.Length; ++index)
        {
            if (items[index].graph.Visible == false)
            {
                if (items[index].isRowBreak)
                {
                    newRow = true;
                }
            }
            else
            {
                if (newRow)
                {
                    ++numRows;
                    newRow = false;
                }
                newRow = items[index].isRowBreak;
            }
        }

        // Grid origin x starts at the content's right edge, so laid-out graph edges to its left
        // replace it below.
        Vector2 graphOrigin = new Vector2(contentRect.xMax, Screen.height - contentRect.yMax + graphControlGridRect.height / 4f);
        float totalHeight = Screen.height - contentRect.y - (graphOrigin.y + graphControlGridRect.height + graphControlGridRect.height / 4f);
        Rect graphRect = contentRect;
        // Row height shares the remaining height minus the gaps between rows; Max with 1 avoids
        // dividing by zero when nothing is visible. A total of 700 with 2 rows and margin 16 gives
        // (700 - 16) / 2 = 342.
        graphRect.height = Mathf.Floor((totalHeight - (System.Math.Max(numRows, 1) - 1) * margin) / System.Math.Max(numRows, 1));
        graphRect.y = Screen.height - (graphOrigin.y + graphControlGridRect.height + graphControlGridRect.height / 4f) + margin;

        bool first = false;
        // Each pass handles one segment that ends at an item with isRowBreak or at the end of
        // items. The first inner loop counts the visible graphs in the segment. An all-hidden
        // segment is skipped by setting startIndex to its end, and the loop increment then moves
        // past it.
        for (int startIndex = 0; startIndex < items.Length; ++startIndex)
        {
            int numColumns = 0;
            int endIndex;
            for (endIndex = startIndex; endIndex < items.Length; ++endIndex)
            {
                if (items[endIndex].graph.Visible)
                {
                    ++numColumns;
                }

                if (items[endIndex].isRowBreak)
                {
                    break;
                }
            }

            if (numColumns == 0)
            {
                startIndex = endIndex;
                continue;
            }

            graphRect.x = contentRect.x;
            // Columns share the width minus the gaps: 1000 wide, 2 columns and margin 16 give 492
            // each.
            graphRect.width = (contentRect.width - (numColumns - 1) * margin) / numColumns;
            // Stepped before laying out, so each row sits one row height plus margin beyond the
            // previous one.
            graphRect.y -= graphRect.height + margin;
            for (endIndex = startIndex; endIndex < items.Length; ++endIndex)
            {
                if (items[endIndex].graph.Visible == false)
                {
                    if (items[endIndex].isRowBreak)
                    {
                        break;
                    }
                    continue;
                }

                items[endIndex].graph.Layout(graphRect);
                graphRect.x += graphRect.width + margin;

                Rect chromedGraphRect = items[endIndex].graph.GraphRect;
                // Runs only for the first laid-out graph, after which first is true. It moves the
                // grid origin by the positive gap between the grid and that graph's edge, using
                // the chromed rectangle for a single column.
                if (!first)
                {
                    first = true;
                    float dy = Screen.height - (numColumns == 1 ? chromedGraphRect.yMax : graphRect.yMax) - graphControlGridRect.height / 2f - (graphOrigin.y + graphControlGridRect.height);
                    if (dy > 0f)
                    {
                        graphOrigin.y += dy;
                    }
                }
                // The grid origin x follows the leftmost chromed graph edge.
                if (chromedGraphRect.x < graphOrigin.x)
                {
                    graphOrigin.x = chromedGraphRect.x;
                }

                if (items[endIndex].isRowBreak)
                {
                    break;
                }
            }

            startIndex = endIndex;
        }

        // Shifts the grid left when it would pass the content's right edge: origin 900, width 200
        // and edge 1000 move it to 800. Otherwise Max with 0 leaves it in place.
        graphOrigin.x -= Mathf.Max(graphOrigin.x + graphControlGridRect.width - contentRect.xMax, 0f);
        graphControlGrid.AnchorOrigin = graphOrigin;

        // The hint is aligned with the grid's left edge.
        if (textRect.height != 0f)
        {
            textRect.x = graphOrigin.x;
        }

        // A second pass lays out hidden graphs, counted per segment into numTitleBars. They go in
        // further rows continuing from where the visible rows stopped, with the same segment rules
        // and visibility inverted.
        for (int startIndex = 0; startIndex < items.Length; ++startIndex)
        {
            int numTitleBars = 0;
            int endIndex;
            for (endIndex = startIndex; endIndex < items.Length; ++endIndex)
            {
                if (items[endIndex].graph.Visible == false)
                {
                    ++numTitleBars;
                }

                if (items[endIndex].isRowBreak)
                {
                    break;
                }
            }

            if (numTitleBars == 0)
            {
                startIndex = endIndex;
                continue;
            }

            graphRect.x = contentRect.x;
            graphRect.width = (contentRect.width - (numTitleBars - 1) * margin) / numTitleBars;
            graphRect.y -= graphRect.height + margin;
            for (endIndex = startIndex; endIndex < items.Length; ++endIndex)
            {
                if (items[endIndex].graph.Visible)
                {
                    if (items[endIndex].isRowBreak)
                    {
                        break;
                    }
                    continue;
                }

                items[endIndex].graph.Layout(graphRect);
                graphRect.x += graphRect.width + margin;

                if (items[endIndex].isRowBreak)
                {
                    break;
                }
            }

            startIndex = endIndex;
        }

        // Undoes the in-place inset, so the next layout starts from the unmodified rectangle
        // instead of shrinking again.
        contentRect = outerContentRect;
    }

    /// <summary>
    /// Lays out on the first pass after construction or a visibility change, and does so before
    /// drawing so that textRect is current.
    /// </summary>
    protected override void PassOnGUIPage()
    {
        if (needsLayout)
        {
            LayoutPage();
        }

        if (textRect.height != 0f)
        {
            GUI.Label(textRect, TextContent, textStyle.Internal);
        }

        // This needs to be rendered after the text (above) since it may write into the text area to animate
        // button text or other elements.
        graphControlGrid.Render();
    }

    public override void PassOnPostRenderPage()
    {
    }

    private void ReleaseDeviceSensors(IEnumerable<DeviceSensorType> sensorTypes)
    {
        foreach (DeviceSensorType sensorType in sensorTypes)
        {
            ReleaseDeviceSensor(sensorType);
        }
    }

    /// <summary>
    /// Drops one holder of a sensor; with force the count is ignored. Until the count reaches zero,
    /// the decremented copy is stored back. At zero, or when forced, the entry is removed, the
    /// handler is unsubscribed, and WhenApplicable is restored if this page had forced Always. A
    /// sensor already at zero logs an error and is still removed. Sensor types that are not held
    /// return at once.
    /// </summary>
    private void ReleaseDeviceSensor(DeviceSensorType sensorType, bool force = false)
    {
        DeviceSensor deviceSensor;
        if (deviceSensorsInUse.TryGetValue(sensorType, out deviceSensor) == false)
        {
            return;
        }

        if (force == false)
        {
            if (deviceSensor.numGraphs != 0)
            {
                --deviceSensor.numGraphs;
                if (deviceSensor.numGraphs != 0)
                {
                    deviceSensorsInUse[sensorType] = deviceSensor;
                    return;
                }
            }
            else
            {
                Debug.LogError("Device sensor " + sensorType + " is already released");
            }
        }

        deviceSensorsInUse.Remove(sensorType);
        // Looked up on the same generic device that AcquireDeviceSensor subscribed on.
        IDeviceSensor sensor = SVClient.instance.GenericDevice.Sensor[(DeviceTargetSensorType)sensorType];
        sensor.ConfigurationOptionChanged -= DeviceSensorConfigurationOptionChanged;
        if (deviceSensor.sensorErrorsEnabledConfigurationOptionNeedsRestoring)
        {
            sensor.SetConfigurationOption(DeviceSensorConfigurationOptions.SensorErrorsEnabled.WhenApplicable);
        }
    }

    /// <summary>
    /// Releases the EMG hint and force-releases every held sensor, so error options are restored
    /// whatever the counts. It then destroys each graph's game object and calls the base. Keys are
    /// copied first because releasing removes entries, and a Dictionary cannot be changed while its
    /// keys are being enumerated.
    /// </summary>
    public override void Destroy()
    {
        if (emgWantedHint != null)
        {
            emgWantedHint.Release();
            emgWantedHint = null;
        }

        List<DeviceSensorType> sensorTypes = new List<DeviceSensorType>(deviceSensorsInUse.Keys);
        for (int index = 0; index < sensorTypes.Count; ++index)
        {
            ReleaseDeviceSensor(sensorTypes[index], true);
        }

        for (int index = 0; index < items.Length; ++index)
        {
            UnityEngine.Object.Destroy(items[index].graph.gameObject);
        }

        base.Destroy();
    }

    public override bool Enabled
    {
        set
        {
            // Pushes the value to every graph only when the Enabled state, read back after the
            // base setter, actually changes.
            bool oldEnabled = Enabled;
            base.Enabled = value;
            if (oldEnabled != Enabled)
            {
                for (int index = 0; index < items.Length; ++index)
                {
                    items[index].graph.GUIEnabled = value;
                }
            }
        }
    }

    public override float RightPadding
    {
        get { return 0f; }
    }

    /// <summary>
    /// Every graph receives the same comment text.
    /// </summary>
    public override void AddComment(string commentText)
    {
        for (int index = 0; index < items.Length; ++index)
        {
            items[index].graph.AddComment(commentText);
        }
    }

    /// <summary>
    /// Graphs are paused only when the base call reports success, and that result is returned.
    /// </summary>
    public override bool Pause()
    {
        bool pause = base.Pause();
        if (pause)
        {
            for (int index = 0; index < items.Length; ++index)
            {
                items[index].graph.Pause();
            }
        }
        return pause;
    }

    /// <summary>
    /// Graphs are resumed only when the base call reports success, and that result is returned.
    /// </summary>
    public override bool Resume()
    {
        bool resume = base.Resume();
        if (resume)
        {
            for (int index = 0; index < items.Length; ++index)
            {
                items[index].graph.Resume();
            }
        }
        return resume;
    }

    /// <summary>
    /// In review mode the base still starts, but graphs are not run here.
    /// </summary>
    public override bool Start(float startTime = 0f)
    {
        bool start = base.Start(startTime);
        if (start && playbackDataProvider == null)
        {
            for (int index = 0; index < items.Length; ++index)
            {
                items[index].graph.Run(startTime);
            }
        }
        return start;
    }

    /// <summary>
    /// Rejected with a logged error in review mode. In live mode the base resets first, then every
    /// graph is cleared.
    /// </summary>
    public override void Reset()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        base.Reset();
        for (int index = 0; index < items.Length; ++index)
        {
            items[index].graph.ResetAll();
        }
    }

    /// <summary>
    /// Rejected in review mode, returning false without calling the base; in live mode graphs stop
    /// only when the base stop succeeds.
    /// </summary>
    public override bool Stop()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        bool stop = base.Stop();
        if (stop)
        {
            for (int index = 0; index < items.Length; ++index)
            {
                items[index].graph.Stop();
            }
        }
        return stop;
    }

    /// <summary>
    /// Applied to each graph's Camera component where one exists; graphs without one are skipped.
    /// </summary>
    public override float CameraDepth
    {
        get { return base.CameraDepth; }
        set
        {
            base.CameraDepth = value;
            for (int index = 0; index < items.Length; ++index)
            {
                Camera camera = items[index].graph.gameObject.GetComponent<Camera>();
                if (camera != null)
                {
                    camera.depth = value;
                }
            }
        }
    }

    /// <summary>
    /// Each graph takes the same GUI depth as the page.
    /// </summary>
    public override int GUIDepth
    {
        get { return base.GUIDepth; }
        set
        {
            base.GUIDepth = value;
            for (int index = 0; index < items.Length; ++index)
            {
                items[index].graph.GUIDepth = value;
            }
        }
    }

    /// <summary>
    /// Keeps the toggle grid's input acceptance in step with the page.
    /// </summary>
    protected override void OnAcceptUserInputPropertyChange()
    {
        graphControlGrid.AcceptsUserInput = AcceptUserInput;
    }

    /// <summary>
    /// True when a setting that picked a graph variant or label has changed since construction: the
    /// SCL units label, the breaths-per-minute choice or the temperature scale. Each check runs
    /// only when its snapshot is non-null, that is, when the related graph exists. For example, a
    /// label stored as empty for raw unitless data triggers a reload once units become non-raw and
    /// the current label is non-empty.
    /// </summary>
    public override bool NeedsReload
    {
        get
        {
            if (skinConductanceUnitsLabel != null)
            {
                if (SVClient.RawSCLUnits != SVClient.SCLUnits.RawUnitless)
                {
                    if (skinConductanceUnitsLabel != (SVClient.SkinConductanceUnitsLabel ?? ""))
                    {
                        return true;
                    }
                }
                else
                {
                    if (skinConductanceUnitsLabel.Length != 0)
                    {
                        return true;
                    }
                }
            }

            if (breathsPerMinute.HasValue)
            {
                if (breathsPerMinute.Value != ActiveUser.instance.IsBreathsPerMinute)
                {
                    return true;
                }
            }

            if (temperatureScale.HasValue)
            {
                if (temperatureScale.Value != SVClient.instance.CurrentTemperatureScale)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
