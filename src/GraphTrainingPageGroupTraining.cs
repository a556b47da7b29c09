/*
 * Builds a group-training page that stacks up to four multi-user line graphs (SCL, heart rate,
 * smoothness and temperature), each drawing one colored line per user channel, above a row of
 * toggle buttons that show or hide them. The page runs in one of two modes: with a session
 * playback data provider it reads recorded measurements for review, and without one it reads the
 * generic device live and reference-counts device sensors so it can force sensor-error reporting
 * on while graphs use them. DoInitialize first gathers one shared sorted list of channel numbers
 * so every graph gives a user the same color, then creates graphs and buttons in matching order,
 * so a button index also indexes the items array. Visibility is saved in PlayerPrefs, layout is
 * redone on the next GUI pass after a change, and lifecycle calls are passed on to every graph.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix;
using TeldeTix.Biofeedback;
using DeviceSensorConfigurationOptions = TeldeTix.Biofeedback.DeviceSensorConfigurationOptions;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionPlayback;
using TeldeTix.Widgets.Primitives;
using Index = TeldeTix.Widgets.Primitives.Index;
using Resources = TeldeTix.Resources;

[PrimaryFeedbackChannel("HRV"), FeedbackChannelCountCondition("HRV", ">= 2")]
public class GraphTrainingPageGroupTraining : GraphTrainingPageBase
{
    /// <summary>
    /// Row of visibility toggle buttons; element i always belongs to items[i] because a button is
    /// added only when its graph is created.
    /// </summary>
    readonly Grid graphControlGrid = new Grid();

    /// <summary>
    /// Starts true so the first PassOnGUIPage lays out the page; set again whenever visibility
    /// changes.
    /// </summary>
    bool needsLayout = true;

    /// <summary>
    /// Graphs in the order they were created; filled once by DoInitialize and then only read.
    /// </summary>
    Item[] items;

    /// <summary>
    /// Per-sensor bookkeeping kept by value in deviceSensorsInUse, so any change to a copy must be
    /// written back into the dictionary.
    /// </summary>
    struct DeviceSensor
    {
        /// <summary>
        /// Set when this page switched the sensor's SensorErrorsEnabled option from Never to
        /// Always, so ReleaseDeviceSensor puts it back to WhenApplicable.
        /// </summary>
        public bool sensorErrorsEnabledConfigurationOptionNeedsRestoring;
        /// <summary>
        /// Caller id returned by this page's own SetConfigurationOption call, used to ignore the
        /// change event that call triggers.
        /// </summary>
        public CallerId callerId;
        /// <summary>
        /// Number of visible graphs using the sensor; the HRV and smoothness graphs both use BVP,
        /// so this can reach 2.
        /// </summary>
        public int numGraphs;
    }

    /// <summary>
    /// Only used in live mode; review mode never acquires sensors.
    /// </summary>
    readonly Dictionary<DeviceSensorType, DeviceSensor> deviceSensorsInUse = new Dictionary<DeviceSensorType, DeviceSensor>();

    /// <summary>
    /// Null in live mode; most methods pick their mode by testing this field.
    /// </summary>
    readonly ISessionPlaybackDataProvider playbackDataProvider;

    readonly ISessionPlaybackControl playbackControl;

    readonly SVSession session;

    /// <summary>
    /// Temperature scale the temperature graph was built with, or null when no temperature graph
    /// exists; NeedsReload compares it with the current setting.
    /// </summary>
    SVClient.TemperatureScale? temperatureScale;

    /// <summary>
    /// Live-mode collector: merges the channel numbers of an active feedback class into the sorted
    /// list and returns how many were new.
    /// </summary>
    private static int CollectFeedbackChannelNumbers(string feedbackClassName,
        List<OneBasedFeedbackChannelNumber> feedbackChannelNumbers)
    {
        FeedbackClass feedbackClass = SVClient.instance.FindFeedbackClass(feedbackClassName);
        // A missing or inactive class adds nothing, so graphs for it are skipped later as well.
        if (feedbackClass == null) { return 0; }

        if (!SVClient.instance.IsFeedbackClassActive(feedbackClass.Name)) { return 0; }

        int numFeedbackChannelNumbersCollected = 0;

        for (int feedbackChannelNumberIndex = 0; feedbackChannelNumberIndex < feedbackClass.ChannelNumbers.Count; feedbackChannelNumberIndex++)
        {
            // BinarySearch returns the bitwise complement of the insertion point when the value is
            // absent, so inserting there keeps the list sorted and free of duplicates.
            int index = feedbackChannelNumbers.BinarySearch(feedbackClass.ChannelNumbers[feedbackChannelNumberIndex]);
            if (index < 0)
            {
                index = ~index;
                feedbackChannelNumbers.Insert(index, feedbackClass.ChannelNumbers[feedbackChannelNumberIndex]);
                ++numFeedbackChannelNumbersCollected;
            }
        }

        return numFeedbackChannelNumbersCollected;
    }

    /// <summary>
    /// Review-mode collector: derives channel numbers from the recorded measurement names that
    /// begin with the graph's first line measurement id, and returns how many were new.
    /// </summary>
    private static int CollectFeedbackChannelNumbers(MultiUserGraphConfig.Type graphConfigId, ISessionPlaybackDataProvider playbackDataProvider, SVSession session,
        AvailableLiveSensorTypes availableLiveSensorTypes, List<OneBasedFeedbackChannelNumber> feedbackChannelNumbers)
    {
        MultiLineGraph.ConfigSettings settings = MultiUserGraphConfig.Get(graphConfigId, playbackDataProvider, session)!.Value;
        // Measurements not allowed for review add no channels, so the matching graph is not built
        // either.
        if (!LineGraphTraining.IsMeasurementAllowedForReview(settings.Lines[0].MeasurementId, playbackDataProvider, availableLiveSensorTypes)) { return 0; }

        TeldeTix.Collections.IReadOnlyCollection<string> allMeasurements = playbackDataProvider.AllMeasurements;

        int numFeedbackChannelNumbersCollected = 0;

        foreach (string measurement in allMeasurements)
        {
            // A name equal to the base id counts as channel 1; a longer name must carry a suffix
            // of the form _D followed by an integer.
            if (measurement.StartsWith(settings.Lines[0].MeasurementId))
            {
                OneBasedFeedbackChannelNumber feedbackChannelNumber = FeedbackChannelNumber.OneBased(1);
                if (measurement.Length != settings.Lines[0].MeasurementId.Length)
                {
                    string typeString = measurement.Substring(settings.Lines[0].MeasurementId.Length);
                    // Example with base id HR: HR_D3 gives channel 3, while HR_D, HR_Dx or HRV
                    // fail the checks and are skipped.
                    if (!typeString.StartsWith("_D") || typeString.Length == "_D".Length ||
                        !int.TryParse(typeString.Substring("_D".Length), out int number)) { continue; }
                    feedbackChannelNumber = FeedbackChannelNumber.OneBased(number);
                }

                int index = feedbackChannelNumbers.BinarySearch(feedbackChannelNumber);
                if (index < 0)
                {
                    index = ~index;
                    feedbackChannelNumbers.Insert(index, feedbackChannelNumber);
                    ++numFeedbackChannelNumbersCollected;
                }
            }
        }

        return numFeedbackChannelNumbersCollected;
    }

    /// <summary>
    /// Chooses a user's line color from the user's position in the shared sorted channel list, so
    /// the same user gets the same color on every graph.
    /// </summary>
    private static Color GetLineColor(
            List<OneBasedFeedbackChannelNumber> allFeedbackChannelNumbers,
            int userNumberIndex,
            GraphColorSchemes.ColorScheme colorScheme)
    {
        const float Value = 0.99f;
        const float Saturation = 0.619f;

        Color primaryLineColor = colorScheme.PrimaryUserLineColor;
        Color secondaryLineColor = colorScheme.SecondaryUserLineColor;

        int fcIndex = userNumberIndex;

        // With three or more users the hue is spread evenly between 0.044 and 0.899; for 3 users,
        // index 1 gives t = 0.5 and hue 0.044 + 0.855 × 0.5 = 0.4715.
        if (allFeedbackChannelNumbers.Count > 2)
            return HSVToRGB(Mathf.Lerp(0.044f, 0.899f, (float)fcIndex / (float)(allFeedbackChannelNumbers.Count - 1)), Saturation, Value, 1.0f);

        // With one or two users the color scheme's two user colors are used: index 1 gets the
        // secondary color, anything else the primary.
        if (fcIndex == 1)
            return secondaryLineColor;

        return primaryLineColor;
    }

    private static Color GetLineColor(List<OneBasedFeedbackChannelNumber> allFeedbackChannelNumbers,
        OneBasedFeedbackChannelNumber userNumber, GraphColorSchemes.ColorScheme colorScheme)
    {
        // Turns a channel number into its position in the sorted list before choosing the color.
        int userNumberIndex = allFeedbackChannelNumbers.BinarySearch(userNumber);
        return GetLineColor(allFeedbackChannelNumbers, userNumberIndex, colorScheme);
    }

    /// <summary>
    /// Review-mode graph: starts from the configured settings for graphConfigId and builds one line
    /// per collected channel that has recorded data, returning null if there are no channels, the
    /// measurement is not allowed, or no line has data.
    /// </summary>
    private static MultiLineGraph CreateLineGraph(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl,
        SVSession session, List<OneBasedFeedbackChannelNumber> allFeedbackChannelNumbers, MultiUserGraphConfig.Type graphConfigId, AvailableLiveSensorTypes availableLiveSensorTypes)
    {
        if (allFeedbackChannelNumbers.Count == 0) { return null; }

        GraphColorSchemes.ColorScheme colorScheme = GraphColorSchemes.@get(SVClient.instance.GraphColorScheme);
        MultiLineGraph.ConfigSettings settings = MultiUserGraphConfig.Get(graphConfigId, playbackDataProvider, session)!.Value;

        if (!LineGraphTraining.IsMeasurementAllowedForReview(settings.Lines[0].MeasurementId, playbackDataProvider, availableLiveSensorTypes)) { return null; }

        settings.LegendShown = MultiLineGraph.Legend.Shown.Always;
        settings.AllowComments = true;

        List<MultiLineGraph.LineConfig> lines = new List<MultiLineGraph.LineConfig>();

        for (int i = 0; i < allFeedbackChannelNumbers.Count; i++)
        {
            // Each line starts from the first configured line and is then given its channel's
            // measurement id, legend and color.
            MultiLineGraph.LineConfig lineConfig = settings.Lines[0];
            string feedbackChannelNumberString = allFeedbackChannelNumbers[i].Value.ToString();
            // The base channel keeps the plain measurement id; other channels get the _D suffix
            // that CollectFeedbackChannelNumbers parses, e.g. channel 2 reads HR_D2.
            if (!allFeedbackChannelNumbers[i].IsBase)
            {
                lineConfig.MeasurementId = lineConfig.MeasurementId + "_D" + feedbackChannelNumberString;
                if (!string.IsNullOrEmpty(lineConfig.ErrorMeasurementId))
                {
                    lineConfig.ErrorMeasurementId = lineConfig.ErrorMeasurementId + "_D" + feedbackChannelNumberString;
                }
            }
            // Channels come from all four graph types combined, so a channel may have no data for
            // this measurement; such channels are left out of this graph.
            if (playbackDataProvider.GetScalarDataChannel(lineConfig.MeasurementId) == null) { continue; }
            lineConfig.LegendText = "User " + feedbackChannelNumberString;
            lineConfig.NormalColor = GetLineColor(allFeedbackChannelNumbers, allFeedbackChannelNumbers[i], colorScheme);
            lines.Add(lineConfig);
        }

        if (lines.Count == 0) { return null; }

        settings.Lines = lines.ToArray();

        return MultiLineGraph.Create(playbackDataProvider, playbackControl, settings);
    }

    /// <summary>
    /// Live-mode graph: builds one line per channel of the named feedback class on the generic
    /// device, returning null if the class is missing, has no channels or is inactive.
    /// </summary>
    private static MultiLineGraph CreateLineGraph(string feedbackClassName, List<OneBasedFeedbackChannelNumber> allFeedbackChannelNumbers, MultiUserGraphConfig.Type graphConfigId)
    {
        FeedbackClass feedbackClass = SVClient.instance.FindFeedbackClass(feedbackClassName);

        if (feedbackClass == null) { return null; }

        if (feedbackClass.ChannelCount == 0) { return null; }

        if (!SVClient.instance.IsFeedbackClassActive(feedbackClass.Name)) { return null; }

        GraphColorSchemes.ColorScheme colorScheme = GraphColorSchemes.@get(SVClient.instance.GraphColorScheme);

        MultiLineGraph.ConfigSettings settings = MultiUserGraphConfig.Get(graphConfigId, SVClient.instance.GenericDevice)!.Value;

        // Pause markers are enabled only for live graphs; review graphs instead allow comments.
        settings.AutoAddsPauseMarkers = true;
        settings.LegendShown = MultiLineGraph.Legend.Shown.Always;

        MultiLineGraph.LineConfig[] lines = new MultiLineGraph.LineConfig[feedbackClass.ChannelCount];
        // Unlike the review version, no line is dropped here, since every channel of an active
        // class is expected to stream.
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            lines[lineIndex] = settings.Lines[0];
            string feedbackChannelNumberString = feedbackClass.ChannelNumbers[lineIndex].Value.ToString();
            if (!feedbackClass.ChannelNumbers[lineIndex].IsBase)
            {
                lines[lineIndex].MeasurementId = lines[lineIndex].MeasurementId + "_D" + feedbackChannelNumberString;
                if (!string.IsNullOrEmpty(lines[lineIndex].ErrorMeasurementId))
                {
                    lines[lineIndex].ErrorMeasurementId = lines[lineIndex].ErrorMeasurementId + "_D" + feedbackChannelNumberString;
                }
            }
            lines[lineIndex].LegendText = "User " + feedbackChannelNumberString;
            lines[lineIndex].NormalColor = GetLineColor(allFeedbackChannelNumbers, feedbackClass.ChannelNumbers[lineIndex], colorScheme);
        }

        settings.Lines = lines;

        return MultiLineGraph.Create(SVClient.instance.GenericDevice, settings);
    }

    /// <summary>
    /// Builds the look of one visibility toggle: bulb off and grey text when off, bulb on and white
    /// text when selected, with click routed to the given handler.
    /// </summary>
    static GridToggleButtonElement<K>.Parameters GetGraphVisibilityToggleButtonParameters<K>(string text, Action<K> click) =>
        new GridToggleButtonElement<K>.Parameters
        {
            main = new GridPushButtonElement<K>.Parameters
            {
                extra = new GridPushButtonElement<K>.Parameters.Extra { Click = click },
                main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
                {
                    Text = text,
                    NormalIcon = Resources.Load<Texture>("gui/bulb_off"),
                    NormalTextColor = new Color(0.698f, 0.698f, 0.698f, 1.0f),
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

    /// <summary>
    /// Runs after the grid has flipped the button's state, so the new visibility is read from the
    /// button rather than toggled here.
    /// </summary>
    void OnGraphVisibilityToggleButtonClick(Index buttonIndex)
    {
        bool oldVisible = items[buttonIndex].graph.Visible;
        items[buttonIndex].graph.Visible = graphControlGrid.GetElementStateByIndex<TeldeTix.Widgets.Primitives.ToggleButton.State>(buttonIndex) == TeldeTix.Widgets.Primitives.ToggleButton.State.On;

        // Sensors are only held in live mode, and only when the visibility actually changes,
        // keeping numGraphs matched to the visible graphs.
        if (playbackDataProvider == null)
        {
            if (oldVisible && !items[buttonIndex].graph.Visible)
            {
                ReleaseDeviceSensor(items[buttonIndex].sensorType);
            }
            else if (!oldVisible && items[buttonIndex].graph.Visible)
            {
                AcquireDeviceSensor(items[buttonIndex].sensorType);
            }
        }

        // Saved at once so the choice survives a restart; DoInitialize reads the same key with a
        // default of visible.
        PlayerPrefs.SetInt(GetItemPrefName(items[buttonIndex]), items[buttonIndex].graph.Visible ? 1 : 0);
        PlayerPrefs.Save();

        needsLayout = true;

        // Counts visible graphs and records the first visible index; lastVisible stays at
        // items.Length when none are visible.
        int numVisible = 0;
        int lastVisible = items.Length;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].graph.Visible)
            {
                numVisible++;
                if (lastVisible == items.Length) { lastVisible = i; }
            }
        }

        // When just one graph is visible its button is disabled so the user cannot hide the last
        // graph.
        if (numVisible == 1)
        {
            graphControlGrid.ConfigureElementByIndex((Index)lastVisible,
                new GridToggleButtonElement<Index>.Parameters
                {
                    main = new GridPushButtonElement<Index>.Parameters
                    {
                        main = new TeldeTix.Widgets.Primitives.PushButton.Parameters { Enabled = false }
                    }
                });
        }
        else
        {
            // Otherwise every button is enabled again, which undoes an earlier single-graph lock.
            GridToggleButtonElement<Index>.Parameters buttonParams = new GridToggleButtonElement<Index>.Parameters
            {
                main = new GridPushButtonElement<Index>.Parameters
                {
                    main = new TeldeTix.Widgets.Primitives.PushButton.Parameters
                    {
                        Enabled = true
                    }
                }
            };

            for (int i = 0; i < items.Length; i++)
            {
                graphControlGrid.ConfigureElementByIndex((Index)i, buttonParams);
            }
        }
    }

    /// <summary>
    /// PlayerPrefs key made from the page type name and the graph type, e.g.
    /// GraphTrainingPageGroupTraining.SCLSecondaryGraph.Visible.
    /// </summary>
    string GetItemPrefName(Item item) => GetType().FullName + "." + item.graphType + "Graph.Visible";

    /// <summary>
    /// Adds one user of a device sensor; the first user also checks sensor errors and subscribes to
    /// option changes, later users only raise the count.
    /// </summary>
    void AcquireDeviceSensor(DeviceSensorType sensorType)
    {
        if (deviceSensorsInUse.TryGetValue(sensorType, out DeviceSensor deviceSensor))
        {
            ++deviceSensor.numGraphs;
            deviceSensorsInUse[sensorType] = deviceSensor;
        }
        else
        {
            // The entry must exist before the handler runs below, because the handler ignores
            // sensors missing from deviceSensorsInUse.
            deviceSensorsInUse.Add(sensorType, new DeviceSensor { numGraphs = 1 });
            IDeviceSensor sensor = SVClient.instance.GenericDevice.Sensor[(DeviceTargetSensorType)sensorType];
            DeviceSensorConfigurationOptions.SensorErrorsEnabled? sensorErrorsEnabledConfigurationOption = sensor.GetConfigurationOptionValue<DeviceSensorConfigurationOptions.SensorErrorsEnabled>();
            if (sensorErrorsEnabledConfigurationOption != null)
            {
                // Passes the current option value through the change handler so a sensor already
                // set to Never is switched to Always straight away.
                DeviceSensorConfigurationOptionChanged(SVClient.instance.GenericDevice, sensor, default, DynamicProperty.From(sensorErrorsEnabledConfigurationOption.Value), CallerId.None);
            }
            sensor.ConfigurationOptionChanged += DeviceSensorConfigurationOptionChanged;
        }
    }

    /// <summary>
    /// Review-mode constructor; the data provider is wrapped before DoInitialize uses it to look up
    /// measurements.
    /// </summary>
    public GraphTrainingPageGroupTraining(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl,
        SVSession session)
        : base(true)
    {
        this.playbackDataProvider = GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session);
        this.playbackControl = playbackControl;
        this.session = session;

        DoInitialize();
    }

    /// <summary>
    /// Live-mode constructor; playbackDataProvider stays null, so graphs read the generic device
    /// and sensors are acquired.
    /// </summary>
    public GraphTrainingPageGroupTraining()
    {
        DoInitialize();
    }

    /// <summary>
    /// In review mode the page is started and paused at once; Start does not run the graphs in this
    /// mode, and Pause passes on to them.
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
    /// Sets up the button grid, collects channel numbers, creates the graphs with their buttons,
    /// then applies saved visibility and acquires sensors for visible graphs in live mode.
    /// </summary>
    private void DoInitialize()
    {
        graphControlGrid.AllowScrolling = false;
        graphControlGrid.ColumnFixedCount = 0;
        graphControlGrid.ElementForceExpandWidth = false;
        graphControlGrid.FontMaxSize = 13;
        graphControlGrid.MinSpacingPixels = 2;
        graphControlGrid.Anchor = TextAnchor.UpperLeft;
        graphControlGrid.ForceEqualElementWidths = false;

        // The temperature graph type follows the current scale; temperatureScale below records it
        // so a later scale change triggers NeedsReload.
        MultiUserGraphConfig.Type tempGraphType = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ?
            MultiUserGraphConfig.Type.TemperatureCelsiusSecondary :
            MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary;

        AvailableLiveSensorTypes availableLiveSensorTypes = AvailableLiveSensorTypes.Collect(SVClient.instance);

        // Filled from every graph type before any graph is made, so color positions are the same
        // for all graphs.
        List<OneBasedFeedbackChannelNumber> allFeedbackChannelNumbers = new List<OneBasedFeedbackChannelNumber>();
        if (playbackDataProvider != null)
        {
            CollectFeedbackChannelNumbers(MultiUserGraphConfig.Type.SCLSecondary, playbackDataProvider, session, availableLiveSensorTypes, allFeedbackChannelNumbers);
            CollectFeedbackChannelNumbers(MultiUserGraphConfig.Type.HeartRateSecondary, playbackDataProvider, session, availableLiveSensorTypes, allFeedbackChannelNumbers);
            CollectFeedbackChannelNumbers(MultiUserGraphConfig.Type.SmoothnessSecondary, playbackDataProvider, session, availableLiveSensorTypes, allFeedbackChannelNumbers);
            CollectFeedbackChannelNumbers(tempGraphType, playbackDataProvider, session, availableLiveSensorTypes, allFeedbackChannelNumbers);
        }
        else
        {
            // Live mode collects from the SCL, HRV and Temp classes only; the smoothness graph
            // below also uses the HRV class.
            CollectFeedbackChannelNumbers("SCL", allFeedbackChannelNumbers);
            CollectFeedbackChannelNumbers("HRV", allFeedbackChannelNumbers);
            CollectFeedbackChannelNumbers("Temp", allFeedbackChannelNumbers);
        }

        List<Item> items = new List<Item>();

        MultiLineGraph lineGraph = playbackDataProvider != null ?
            CreateLineGraph(playbackDataProvider, playbackControl, session,
                allFeedbackChannelNumbers, MultiUserGraphConfig.Type.SCLSecondary, availableLiveSensorTypes) :
            CreateLineGraph("SCL", allFeedbackChannelNumbers, MultiUserGraphConfig.Type.SCLSecondary);

        // Each created graph gets an item and a matching button added in the same order, which
        // keeps button index and item index equal.
        if (lineGraph != null)
        {
            items.Add(new Item { graph = lineGraph, graphType = MultiUserGraphConfig.Type.SCLSecondary, sensorType = DeviceSensorType.SCL });

            GridToggleButtonElement<Index>.Parameters toggleButtonParams = GetGraphVisibilityToggleButtonParameters<Index>(lineGraph.LabelText,
                OnGraphVisibilityToggleButtonClick);

            graphControlGrid.AddElementWithDefaultKey<GridToggleButtonElement<Index>, GridToggleButtonElement<Index>.Parameters>(toggleButtonParams);

            // New buttons start On; the loop after all graphs are built sets the final state from
            // PlayerPrefs.
            graphControlGrid.SetElementStateByIndex((Index)(graphControlGrid.ElementCount - 1), TeldeTix.Widgets.Primitives.ToggleButton.State.On);
        }

        lineGraph = playbackDataProvider != null ?
            CreateLineGraph(playbackDataProvider, playbackControl, session,
                allFeedbackChannelNumbers, MultiUserGraphConfig.Type.HeartRateSecondary, availableLiveSensorTypes) :
            CreateLineGraph("HRV", allFeedbackChannelNumbers, MultiUserGraphConfig.Type.HeartRateSecondary);

        if (lineGraph != null)
        {
            items.Add(new Item { graph = lineGraph, graphType = MultiUserGraphConfig.Type.HeartRateSecondary, sensorType = DeviceSensorType.BVP });

            GridToggleButtonElement<Index>.Parameters toggleButtonParams = GetGraphVisibilityToggleButtonParameters<Index>(lineGraph.LabelText,
                OnGraphVisibilityToggleButtonClick);

            graphControlGrid.AddElementWithDefaultKey<GridToggleButtonElement<Index>, GridToggleButtonElement<Index>.Parameters>(toggleButtonParams);

            graphControlGrid.SetElementStateByIndex((Index)(graphControlGrid.ElementCount - 1), TeldeTix.Widgets.Primitives.ToggleButton.State.On);
        }

        lineGraph = playbackDataProvider != null ?
            CreateLineGraph(playbackDataProvider, playbackControl, session,
                allFeedbackChannelNumbers, MultiUserGraphConfig.Type.SmoothnessSecondary, availableLiveSensorTypes) :
            CreateLineGraph("HRV", allFeedbackChannelNumbers, MultiUserGraphConfig.Type.SmoothnessSecondary);

        if (lineGraph != null)
        {
            items.Add(new Item { graph = lineGraph, graphType = MultiUserGraphConfig.Type.SmoothnessSecondary, sensorType = DeviceSensorType.BVP });

            GridToggleButtonElement<Index>.Parameters toggleButtonParams = GetGraphVisibilityToggleButtonParameters<Index>(lineGraph.LabelText,
                OnGraphVisibilityToggleButtonClick);

            graphControlGrid.AddElementWithDefaultKey<GridToggleButtonElement<Index>, GridToggleButtonElement<Index>.Parameters>(toggleButtonParams);

            graphControlGrid.SetElementStateByIndex((Index)(graphControlGrid.ElementCount - 1), TeldeTix.Widgets.Primitives.ToggleButton.State.On);
        }

        lineGraph = playbackDataProvider != null ?
            CreateLineGraph(playbackDataProvider, playbackControl, session,
                allFeedbackChannelNumbers, tempGraphType, availableLiveSensorTypes) :
            CreateLineGraph("Temp", allFeedbackChannelNumbers, tempGraphType);

        // Set only when a temperature graph exists, since NeedsReload is meant to matter only
        // then.
        temperatureScale = lineGraph != null ? SVClient.instance.CurrentTemperatureScale : null;

        if (lineGraph != null)
        {
            items.Add(new Item { graph = lineGraph, graphType = tempGraphType, sensorType = DeviceSensorType.Temperature });

            GridToggleButtonElement<Index>.Parameters toggleButtonParams = GetGraphVisibilityToggleButtonParameters<Index>(lineGraph.LabelText,
                OnGraphVisibilityToggleButtonClick);

            graphControlGrid.AddElementWithDefaultKey<GridToggleButtonElement<Index>, GridToggleButtonElement<Index>.Parameters>(toggleButtonParams);

            graphControlGrid.SetElementStateByIndex((Index)(graphControlGrid.ElementCount - 1), TeldeTix.Widgets.Primitives.ToggleButton.State.On);
        }

        this.items = items.ToArray();

        int numVisible = 0;
        int lastVisible = this.items.Length;
        for (int i = 0; i < this.items.Length; i++)
        {
            // Graphs with no saved preference default to visible.
            this.items[i].graph.Visible = PlayerPrefs.GetInt(GetItemPrefName(this.items[i]), 1) != 0;

            if (this.items[i].graph.Visible)
            {
                numVisible++;
                if (lastVisible == this.items.Length) { lastVisible = i; }
            }

            graphControlGrid.SetElementStateByIndex((Index)i, this.items[i].graph.Visible ? TeldeTix.Widgets.Primitives.ToggleButton.State.On : TeldeTix.Widgets.Primitives.ToggleButton.State.Off);

            // In live mode each visible graph adds one use of its sensor; hidden graphs acquire
            // theirs when toggled on.
            if (this.items[i].graph.Visible && playbackDataProvider == null)
            {
                AcquireDeviceSensor(this.items[i].sensorType);
            }
        }

        // Same single-graph lock as in the click handler, applied to the saved state.
        if (numVisible == 1)
        {
            GridToggleButtonElement<Index>.Parameters buttonParams = new GridToggleButtonElement<Index>.Parameters
            {
                main = new GridPushButtonElement<Index>.Parameters
                {
                    main = new TeldeTix.Widgets.Primitives.PushButton.Parameters { Enabled = false }
                }
            };
            graphControlGrid.ConfigureElementByIndex((Index)lastVisible, buttonParams);
        }
        else if (numVisible == 0)
        {
            for (int i = 0; i < this.items.Length; i++)
            {
                this.items[i].graph.Visible = true;
                PlayerPrefs.DeleteKey(GetItemPrefName(this.items[i]));
                graphControlGrid.SetElementStateByIndex((Index)i, TeldeTix.Widgets.Primitives.ToggleButton.State.On);
                if (playbackDataProvider == null)
                {
                    AcquireDeviceSensor(this.items[i].sensorType);
                }
            }

            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Keeps SensorErrorsEnabled from staying at Never on a sensor this page uses by forcing it to
    /// Always and noting that it must be restored.
    /// </summary>
    private void DeviceSensorConfigurationOptionChanged(IDevice device, IDeviceSensor deviceSensor, DynamicProperty oldConfigurationOption, DynamicProperty newConfigurationOption, CallerId callerId)
    {
        // Sensor types with no DeviceSensorType mapping are logged and ignored.
        DeviceSensorType? deviceSensorType = (DeviceSensorType?)deviceSensor.SensorType;
        if (deviceSensorType == null)
        {
            Debug.LogWarning("Unknown sensor type " + (string)deviceSensor.SensorType);
            return;
        }
        if (!deviceSensorsInUse.TryGetValue(deviceSensorType.Value, out DeviceSensor stateRec)) { return; }
        // Skips the event raised by this page's own SetConfigurationOption, matched through the
        // saved caller id.
        if (callerId != CallerId.None && stateRec.callerId == callerId) { return; }

        DeviceSensorConfigurationOptions.SensorErrorsEnabled? newSensorErrorsEnabled = newConfigurationOption.ValueAs<DeviceSensorConfigurationOptions.SensorErrorsEnabled>();
        if (newSensorErrorsEnabled != null)
        {
            if (newSensorErrorsEnabled == DeviceSensorConfigurationOptions.SensorErrorsEnabled.Never)
            {
                stateRec.callerId = deviceSensor.SetConfigurationOption(DeviceSensorConfigurationOptions.SensorErrorsEnabled.Always);
                stateRec.sensorErrorsEnabledConfigurationOptionNeedsRestoring = true;
            }
            else
            {
                // Any other value set elsewhere means the page no longer needs to restore it on
                // release.
                stateRec.sensorErrorsEnabledConfigurationOptionNeedsRestoring = false;
            }

            // stateRec is a copy of the struct, so it is written back to keep the change.
            deviceSensorsInUse[deviceSensorType.Value] = stateRec;
        }
    }

    /// <summary>
    /// Places the button row at the top of the content area, splits the remaining height evenly
    /// among visible graphs stacked downward, then moves the buttons to line up with the graphs.
    /// </summary>
    protected override void LayoutPage()
    {
        needsLayout = false;

        const float totalHeightPercent = 0.04f;

        Rect graphControlGridRect = contentRect;
        // The row takes 4% of the content height, rounded down; a 500-pixel content height gives a
        // 20-pixel row.
        graphControlGridRect.height = (float)System.Math.Floor(totalHeightPercent * contentRect.height);
        // Screen.height minus a y value reflects it vertically; the graph rects are computed in
        // that reflected space.
        graphControlGridRect.y = Screen.height - contentRect.yMax;
        graphControlGrid.FrameSize = graphControlGridRect.size;
        graphControlGrid.AnchorOrigin = graphControlGridRect.position;
        graphControlGridRect = graphControlGrid.Bounds;

        int numVisible = 0;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].graph.Visible) { ++numVisible; }
        }

        Vector2 origin = new Vector2(
            contentRect.xMax, Screen.height - contentRect.yMax + graphControlGridRect.height / 4.0f);

        Rect graphRect = contentRect;
        // Max(numVisible, 1) avoids dividing by zero; e.g. 600 free pixels and 3 visible graphs
        // give 200 pixels each.
        graphRect.height = (float)System.Math.Floor((Screen.height - contentRect.y - (origin.y + graphControlGridRect.height)) / System.Math.Max(numVisible, 1));
        graphRect.y = Screen.height - (origin.y + graphControlGridRect.height);

        bool originYSet = false;

        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].graph.Visible)
            {
                // Each visible graph is placed one height below the previous one, so they appear
                // in items order.
                graphRect.y -= graphRect.height;
                items[i].graph.Layout(graphRect);
                Rect bounds = items[i].graph.GraphRect;
                // Only the first visible graph moves the row: if its top edge leaves more room
                // than half the row height, the row is pushed down by the excess.
                if (!originYSet)
                {
                    originYSet = true;
                    float diff = (Screen.height - bounds.yMax) - (graphControlGridRect.height / 2.0f) - (origin.y + graphControlGridRect.height);
                    if (diff > 0.0f) { origin.y += diff; }
                }
                // The row's left edge follows the leftmost plotted area among the visible graphs.
                if (bounds.x < origin.x) { origin.x = bounds.x; }
            }
        }

        // Shifts the row left just enough that its right edge does not pass contentRect.xMax.
        origin.x -= Mathf.Max((origin.x + graphControlGridRect.width) - contentRect.xMax, 0.0f);

        graphControlGrid.AnchorOrigin = origin;

        // Hidden graphs still get a rect below the visible ones, so showing one later only needs a
        // new layout pass.
        for (int i = 0; i < items.Length; i++)
        {
            if (!items[i].graph.Visible)
            {
                graphRect.y -= graphRect.height;
                items[i].graph.Layout(graphRect);
            }
        }
    }

    /// <summary>
    /// Layout runs inside the GUI pass only when needsLayout is set, so toggles and the first frame
    /// cause a single recompute.
    /// </summary>
    protected override void PassOnGUIPage()
    {
        if (needsLayout)
        {
            LayoutPage();
        }
        graphControlGrid.Render();
    }

    public override void PassOnPostRenderPage()
    {
    }

    /// <summary>
    /// Drops one use of a sensor; when the count reaches zero, or force is set, the entry is
    /// removed, the handler unsubscribed and a forced option restored.
    /// </summary>
    void ReleaseDeviceSensor(DeviceSensorType sensorType, bool force = false)
    {
        if (!deviceSensorsInUse.TryGetValue(sensorType, out DeviceSensor deviceSensor)) { return; }

        if (!force)
        {
            // A count already at zero is logged and then falls through to the full release below.
            if (deviceSensor.numGraphs == 0) { Debug.LogError("Device sensor " + sensorType + " is already released"); }
            else
            {
                --deviceSensor.numGraphs;
                // Other graphs still use the sensor, so only the lowered count is stored.
                if (deviceSensor.numGraphs > 0) { deviceSensorsInUse[sensorType] = deviceSensor; return; }
            }
        }

        deviceSensorsInUse.Remove(sensorType);
        IDeviceSensor sensor = SVClient.instance.GenericDevice.Sensor[(DeviceTargetSensorType)sensorType];
        sensor.ConfigurationOptionChanged -= DeviceSensorConfigurationOptionChanged;

        if (deviceSensor.sensorErrorsEnabledConfigurationOptionNeedsRestoring)
        {
            // Restores the value WhenApplicable, not the value the sensor had before it was
            // forced.
            sensor.SetConfigurationOption(DeviceSensorConfigurationOptions.SensorErrorsEnabled.WhenApplicable);
        }
    }

    public override void Destroy()
    {
        // Keys are copied first because ReleaseDeviceSensor removes entries from the dictionary
        // during the loop.
        List<DeviceSensorType> sensorTypes = new List<DeviceSensorType>(deviceSensorsInUse.Keys);
        for (int i = 0; i < sensorTypes.Count; i++)
        {
            // force releases each sensor whatever its count, so every subscription and forced
            // option is undone.
            ReleaseDeviceSensor(sensorTypes[i], true);
        }

        for (int i = 0; i < items.Length; i++)
        {
            // Graphs live on their own game objects, which must be destroyed along with the page.
            UnityEngine.Object.Destroy(items[i].graph.gameObject);
        }

        base.Destroy();
    }

    public override bool Enabled
    {
        set
        {
            // Graphs are changed only when the effective Enabled value changes, read back after
            // base.Enabled applies it.
            bool oldValue = Enabled;
            base.Enabled = value;
            if (oldValue != Enabled)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].graph.GUIEnabled = value;
                }
            }
        }
    }

    public override float RightPadding => 0.0f;

    /// <summary>
    /// The comment text is added to every graph, including hidden ones.
    /// </summary>
    public override void AddComment(string commentText)
    {
        for (int i = 0; i < items.Length; i++)
        {
            items[i].graph.AddComment(commentText);
        }
    }

    /// <summary>
    /// Graphs are paused only when the base page accepted the pause; the same holds for Resume.
    /// </summary>
    public override bool Pause()
    {
        bool result = base.Pause();
        if (result)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].graph.Pause();
            }
        }
        return result;
    }

    public override bool Resume()
    {
        bool result = base.Resume();
        if (result)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].graph.Resume();
            }
        }
        return result;
    }

    public override bool Start(float startTime = 0.0f)
    {
        bool result = base.Start(startTime);
        // Graphs are run only in live mode; in review mode base.Start is the only effect.
        if (result && playbackDataProvider == null)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].graph.Run(startTime);
            }
        }
        return result;
    }

    public override void Reset()
    {
        // Review mode has no reset; the call is logged and does nothing.
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        base.Reset();
        for (int i = 0; i < items.Length; i++)
        {
            items[i].graph.ResetAll();
        }
    }

    /// <summary>
    /// Review mode has no stop; the call is logged and reports failure with false.
    /// </summary>
    public override bool Stop()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        bool result = base.Stop();
        if (result)
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].graph.Stop();
            }
        }
        return result;
    }

    public override float CameraDepth
    {
        get => base.CameraDepth;
        set
        {
            base.CameraDepth = value;
            for (int i = 0; i < items.Length; i++)
            {
                // Only graph objects that carry a Camera component get the new depth.
                Camera graphCamera = items[i].graph.gameObject.GetComponent<Camera>();
                if (graphCamera != null)
                {
                    graphCamera.depth = value;
                }
            }
        }
    }

    public override int GUIDepth
    {
        get => base.GUIDepth;
        set
        {
            base.GUIDepth = value;
            for (int i = 0; i < items.Length; i++)
            {
                items[i].graph.GUIDepth = value;
            }
        }
    }

    /// <summary>
    /// Passes the page's input acceptance on to the button grid.
    /// </summary>
    protected override void OnAcceptUserInputPropertyChange()
    {
        graphControlGrid.AcceptsUserInput = AcceptUserInput;
    }

    /// <summary>
    /// Converts RGB to hue, saturation and value in 0–1 by sending the largest channel to the
    /// helper with hue offset 4 for blue, 2 for green and 0 for red.
    /// </summary>
    public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
    {
        // Blue wins only when strictly greater than both others; ties go to green, then red.
        if (rgbColor.b > rgbColor.g && rgbColor.b > rgbColor.r)
        {
            RGBToHSVHelper(4f, rgbColor.b, rgbColor.r, rgbColor.g, out H, out S, out V);
        }
        else if (rgbColor.g > rgbColor.r)
        {
            RGBToHSVHelper(2f, rgbColor.g, rgbColor.b, rgbColor.r, out H, out S, out V);
        }
        else
        {
            RGBToHSVHelper(0f, rgbColor.r, rgbColor.g, rgbColor.b, out H, out S, out V);
        }
    }

    /// <summary>
    /// V is the dominant channel, S is (V − min)/V, and H is offset + (colorone − colortwo)/(V −
    /// min), divided by 6 and wrapped into 0–1.
    /// </summary>
    private static void RGBToHSVHelper(float offset, float dominantcolor, float colorone, float colortwo, out float H, out float S, out float V)
    {
        V = dominantcolor;

        // Black (V = 0) has no defined hue or saturation, so both are set to 0.
        if (V != 0f)
        {
            float num = 0f;
            if (colorone > colortwo)
            {
                num = colortwo;
            }
            else
            {
                num = colorone;
            }
            float num2 = V - num;
            if (num2 != 0f)
            {
                S = num2 / V;
                // Example for (1, 0.5, 0): red dominates, offset 0, min 0, delta 1, so H = 0.5 / 6
                // ≈ 0.083, S = 1 and V = 1.
                H = offset + ((colorone - colortwo) / num2);
            }
            else
            {
                S = 0f;
                H = offset + (colorone - colortwo);
            }
            H = H / 6f;
            if (H < 0f)
            {
                // A negative H arises only in the red sector when blue exceeds green, and adding 1
                // wraps it into range.
                H = H + 1f;
            }
        }
        else
        {
            S = 0f;
            H = 0f;
        }
    }

    // H, S, V are between 0-1
    // rgb are between 0-1
    // for hdr, greater than 1 values are allowed
    public static Color HSVToRGB(float H, float S, float V, float A)
    {
        // Keeps results unclamped, which is what GetLineColor gets.
        return HSVToRGB(H, S, V, A, true);
    }

    /// <summary>
    /// Converts HSV to RGB by picking one of six hue sectors and mixing V with the derived values
    /// p, q and t; hdr false clamps each channel to 0–1.
    /// </summary>
    public static Color HSVToRGB(float H, float S, float V, float A, bool hdr)
    {
        Color result = Color.white;
        result.a = A;

        // Zero saturation gives a grey of value V, and zero value gives black, whatever the hue.
        if (S == 0.0f)
        {
            result.r = V;
            result.g = V;
            result.b = V;
        }
        else if (V == 0.0f)
        {
            result.r = 0.0f;
            result.g = 0.0f;
            result.b = 0.0f;
        }
        else
        {
            result.r = 0f;
            result.g = 0f;
            result.b = 0f;
            float num = S;
            float num2 = V;
            // H × 6 gives the sector in its integer part and the position inside the sector in its
            // fraction.
            float num3 = H * 6f;
            int num4 = (int)Mathf.Floor(num3);
            float num5 = num3 - (float)num4;
            // With H = 0.5, S = 0.619, V = 0.99: sector 3, fraction 0, so p = 0.99 × 0.381 ≈ 0.377
            // and the result is (0.377, 0.99, 0.99).
            float num6 = num2 * (1f - num);
            float num7 = num2 * (1f - num * num5);
            float num8 = num2 * (1f - num * (1f - num5));
            switch (num4)
            {
                case 0:
                    result.r = num2;
                    result.g = num8;
                    result.b = num6;
                    break;
                case 1:
                    result.r = num7;
                    result.g = num2;
                    result.b = num6;
                    break;
                case 2:
                    result.r = num6;
                    result.g = num2;
                    result.b = num8;
                    break;
                case 3:
                    result.r = num6;
                    result.g = num7;
                    result.b = num2;
                    break;
                case 4:
                    result.r = num8;
                    result.g = num6;
                    result.b = num2;
                    break;
                case 5:
                    result.r = num2;
                    result.g = num6;
                    result.b = num7;
                    break;
                // Sector 6 arises only for H = 1 and repeats sector 0, so H = 1 gives the same
                // color as H = 0.
                case 6:
                    result.r = num2;
                    result.g = num8;
                    result.b = num6;
                    break;
                // Sector -1 covers H slightly below 0 and repeats sector 5; any other sector
                // leaves the color black.
                case -1:
                    result.r = num2;
                    result.g = num6;
                    result.b = num7;
                    break;
            }

            if (!hdr)
            {
                result.r = Mathf.Clamp(result.r, 0.0f, 1.0f);
                result.g = Mathf.Clamp(result.g, 0.0f, 1.0f);
                result.b = Mathf.Clamp(result.b, 0.0f, 1.0f);
            }
        }

        return result;
    }

    /// <summary>
    /// True only when a temperature graph was built and the user has since switched the temperature
    /// scale.
    /// </summary>
    public override bool NeedsReload => temperatureScale.HasValue && temperatureScale.Value != SVClient.instance.CurrentTemperatureScale;

    /// <summary>
    /// Binds a graph to its PlayerPrefs key through graphType and to the device sensor it holds
    /// through sensorType.
    /// </summary>
    struct Item
    {
        public MultiLineGraph graph;

        public MultiUserGraphConfig.Type graphType;

        public DeviceSensorType sensorType;
    }
}
