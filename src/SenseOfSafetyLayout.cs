/*
 * Runs a biofeedback session screen with one selectable top graph out of up to four measurements,
 * one selectable bottom graph, three indicator lights, six value boxes and an HRV slider. OnStart
 * builds only the graphs the connected client can run, and the first OnUpdate starts the session.
 * OnUpdate then captures a baseline, sets the BVP amplitude axis range if still needed, and
 * refreshes readings and lights on a timer. OnDrawGUI renders the controls and reacts to dropdown
 * and toggle choices, setting guiNeedsLayout so LayoutGUI recomputes every rectangle.
 * Per-measurement statistics are fed by graph line events and stored as absolute values, which
 * FixBottomValue converts to percent of the active graph's range when the relative Y axis is
 * chosen.
 */
using System.Collections.Generic;
using UnityEngine;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.UnityEngine;
using Resources = TeldeTix.Resources;
using GUIStyle = TeldeTix.UnityEngine.GUIStyle;

public class SenseOfSafetyLayout : GraphLayoutBase
{
    /// <summary>
    /// Keys for per-user integer flags read through ActiveUser.GetUserFlag; the two threshold flags
    /// replace the default heart-rate limits only when the stored value is above zero.
    /// </summary>
    public const string HyperarousalThresholdFlag = "SenseOfSafetyHyperarousalThreshold";
    public const string HypoarousalThresholdFlag = "SenseOfSafetyHypoarousalThreshold";
    /// <summary>
    /// Stored BVP amplitude range for the top BVP graph; CheckBVPAmpGraphRange applies it only when
    /// both flags are zero or greater, otherwise the range comes from the device or from the first
    /// reading.
    /// </summary>
    public const string StressProfileMinBVPFlag = "SenseOfSafetyMinBVPOnStressProfile";
    public const string StressProfileMaxBVPFlag = "SenseOfSafetyMaxBVPOnStressProfile";

    // for display in the GUI only, units here will not be converted by client
    public float hyperarousalThreshold = 90;
    // for display in the GUI only, units here will not be converted by client
    public float hypoarousalThreshold = 55;

    // graph names in display order
    readonly string[] topGraphLabels = new string[] { "BVP Amlitude", "Temperature",
                                                        "Arousal (Target Activation)", "Relaxation" };
    /// <summary>
    /// Refresh period for readings and lights in OnUpdate; 0.033 s gives roughly 30 refreshes per
    /// second.
    /// </summary>
    float updateInterval = 0.033f; // in seconds

    const int defaultFontSize = 18;
    const int hrValueFontSize = 24;

    /// <summary>
    /// One entry per created top graph, keyed by its measurement; values are absolute readings,
    /// converted for display by FixBottomValue. Lookups by activeTopGraph.MeasurementType rely on
    /// each graph in topGraphs having an entry here.
    /// </summary>
    Dictionary<SenseOfSafetyGraph.Measurement, MeasurementStatistic> statistics = new Dictionary<SenseOfSafetyGraph.Measurement, MeasurementStatistic>();

    // Hyperarousal indicator (heart rate > threshold)
    LightControl hyperarousalLight;
    // Hypoarousal indicator (heart rate < threshold)
    LightControl hypoarousalLight;
    // Hypervigilance indicator (BVP amplitude below the graph minimum)
    LightControl hypervigilanceLight;

    // Top graph selection
    DropdownListButton topGraphYAxisTypeButton;
    DropdownListButton topGraphSelectionButton;
    /// <summary>
    /// Holds only graphs whose CanRun was true, and index 0 becomes active at start. topGraphsDict
    /// holds the same graphs keyed by measurement, for direct lookup of the BVP amplitude graph.
    /// </summary>
    SenseOfSafetyGraph[] topGraphs;
    SenseOfSafetyGraph activeTopGraph;
    Dictionary<SenseOfSafetyGraph.Measurement, SenseOfSafetyGraph> topGraphsDict;

    // Bottom graphs
    const string BottomGraphVisibilityPrefName = "GraphTrainingScreen_SenseOfSafety_ShowBottomGraph";
    /// <summary>
    /// The toggle state is inverted against visibility: Off, or the switch from On to Off, means
    /// the bottom graph is shown, and On means hidden. OnStart, OnDrawGUI and LayoutGUI all read it
    /// that way.
    /// </summary>
    ToggleButton toggleBottomGraphVisibilityButton;
    DropdownListButton bottomGraphSelectionButton;
    /// <summary>
    /// Every runnable bottom graph is laid out into the same frame, but only activeBottomGraph is
    /// made visible.
    /// </summary>
    GraphSite[] bottomGraphs;
    IGraphSite activeBottomGraph;

    // Values
    ValueControl currentValue;
    ValueControl baseline;
    ValueControl minValue;
    ValueControl averageValue;
    ValueControl maxValue;
    ValueControl hr;

    RollButton mainMenuButton;

    /// <summary>
    /// The HRV slider whose hrvRect anchors the value boxes and the main menu button row. OnStart
    /// checks it for null, but session, update and alert code use it without a check, so it must be
    /// assigned before a session starts.
    /// </summary>
    public SliderGraph sliderGraph;

    /// <summary>
    /// Set by StartSession and cleared only by StopSession; gates the readings refresh and the
    /// pause and resume on status alerts.
    /// </summary>
    bool isRecording;
    float updateTimer;
    /// <summary>
    /// Stays false until every top graph has yielded a baseline reading; SetActiveTopGraph resets
    /// it so the baseline is captured again.
    /// </summary>
    bool wasBaselineSet;
    /// <summary>
    /// True when the BVP amplitude Y range needs no range taken from the first reading (see
    /// CheckBVPAmpGraphRange).
    /// </summary>
    bool wasBVPAmpRangeSet;

    /// <summary>
    /// Sets inherited display fields and hides the inherited elements; it is called first in
    /// OnStart so these values are in place before base.OnStart runs.
    /// </summary>
    void InitBase()
    {
        BottomGraphsShown = true;
        opacityLow = 0f;
        hrOpacity = 0f;
        pacerOpacity = 0f;
        numbersPercentY = 0.2f;
        ShowAllElements(show: false);
        ShowHRPacerUnits(show: false);
    }

    protected override void OnStart()
    {
        InitBase();
        base.OnStart();
        // Status alerts stay off until StartSession enables them, so no alert can interrupt before
        // the graphs are running.
        AllowStatusAlert = false;

        // Figure out graphs and lights
        var redColor = new Color(1f, 0.14f, 0f);// FF 24 00
        // Hyperarousal and hypervigilance share the red colour and hypoarousal is yellow; all
        // three lights start off.
        hyperarousalLight = new LightControl("Hyperarousal", redColor);
        hypoarousalLight = new LightControl("Hypoarousal", Color.yellow);
        hypervigilanceLight = new LightControl("Hypervigilance", redColor);
        // values
        currentValue = new ValueControl("Current", hrValueFontSize);
        baseline = new ValueControl("Baseline", defaultFontSize);
        minValue = new ValueControl("Min", defaultFontSize);
        averageValue = new ValueControl("Average", defaultFontSize);
        maxValue = new ValueControl("Max", defaultFontSize);
        hr = new ValueControl("Heart Rate", hrValueFontSize);

        // BOTTOM GRAPH
        if (sliderGraph != null)
        {
            sliderGraph.IsBackgroundVisible = false;
            sliderGraph.hrvMin.text = "uneven";
            sliderGraph.hrvMax.text = "even";
            sliderGraph.hrvAverage.text = "";
            sliderGraph.linkProp = ServerData.LinkProperty.HRV;
        }

        // UPPER GRAPH
        topGraphYAxisTypeButton = new DropdownListButton();
        topGraphYAxisTypeButton.Title = "Absolute value";
        topGraphYAxisTypeButton.Background = PushButton.BackgroundType.Black;
        topGraphYAxisTypeButton.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
        topGraphYAxisTypeButton.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
        topGraphYAxisTypeButton.DropdownListScrollable = false;
        topGraphYAxisTypeButton.AutoFitsByHeight = false;
        topGraphYAxisTypeButton.AutoFitsByWidth = false;
        topGraphYAxisTypeButton.ButtonFontSize = 10;
        topGraphYAxisTypeButton.AddItem("Absolute value", SenseOfSafetyGraph.TypeOfYAxis.Absolute);
        topGraphYAxisTypeButton.AddItem("Relative value", SenseOfSafetyGraph.TypeOfYAxis.Relative);


        // Parent object for the top graphs, found by its scene path; AddGraph passes it on to
        // SenseOfSafetyGraph.Create.
        var graphsParent = GameObject.Find("/GUI Layout/Line Graphs");
        topGraphsDict = new Dictionary<SenseOfSafetyGraph.Measurement, SenseOfSafetyGraph>();
        List<SenseOfSafetyGraph> topGraphsList = new List<SenseOfSafetyGraph>();
        // Label index i is cast to Measurement, so the order of topGraphLabels must match the
        // Measurement values 0 to 3. A null result (offline, no temperature source, or CanRun
        // false) leaves that measurement out of both dictionaries.
        for (int i = 0; i < topGraphLabels.Length; i++)
        {
            SenseOfSafetyGraph graph = AddGraph(graphsParent, topGraphLabels[i], (SenseOfSafetyGraph.Measurement)i, topGraphsList);
            if (graph != null)
            {

                graph.LabelText = topGraphLabels[i];
                graph.CommentsMinimalInterval = 1f;
                graph.CommentsMinimalIntervalIsAbsolute = false;
                // Min, max and average changes from this graph feed the statistics dictionary
                // through OnGraphLineEvent.
                graph.GraphLineEventHandler += OnGraphLineEvent;
                topGraphsDict.Add((SenseOfSafetyGraph.Measurement)i, graph);
                statistics.Add((SenseOfSafetyGraph.Measurement)i, new MeasurementStatistic());
            }
        }
        // Must run after the loop, since it looks in topGraphsDict for the BVP amplitude graph.
        wasBVPAmpRangeSet = CheckBVPAmpGraphRange();

        topGraphs = topGraphsList.ToArray();
        // The selection dropdown is built only when there are at least two graphs to choose from.
        // Each graph also reports bounds changes so the dropdown can follow the active graph's
        // corner.
        if (topGraphs.Length > 1)
        {
            topGraphSelectionButton = new DropdownListButton();
            topGraphSelectionButton.Background = PushButton.BackgroundType.Black;
            topGraphSelectionButton.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
            topGraphSelectionButton.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            topGraphSelectionButton.DropdownListScrollable = false;
            topGraphSelectionButton.AutoFitsByHeight = false;
            topGraphSelectionButton.AutoFitsByWidth = false;
            topGraphSelectionButton.ButtonFontSize = 10;
            for (int i = 0; i < topGraphs.Length; i++)
            {
                topGraphSelectionButton.AddItem(topGraphs[i].LabelText, topGraphs[i]);
                topGraphs[i].BoundsChanged += GraphBoundsChanged;
            }
        }
        // An empty array, for example when the client is offline, leaves no active top graph.
        if (topGraphs.Length > 0)
            SetActiveTopGraph(topGraphs[0]);

        // BOTTOM GRAPH
        toggleBottomGraphVisibilityButton = new ToggleButton(isOn: false);
        toggleBottomGraphVisibilityButton.ButtonKind = ToggleButton.Kind.UpDown;
        toggleBottomGraphVisibilityButton.AutoFitsByWidth = false;
        toggleBottomGraphVisibilityButton.AutoFitsByHeight = true;
        // Order here is the bottom dropdown order; entry 2 is replaced on the next line by the
        // temperature type matching the client's current scale.
        MultiUserGraphConfig.Type[] bottomGraphsTypes = new MultiUserGraphConfig.Type[]
        {
            MultiUserGraphConfig.Type.SCLSecondary, MultiUserGraphConfig.Type.AverageHeartRateSecondary,
            MultiUserGraphConfig.Type.SCLSecondary,
            MultiUserGraphConfig.Type.BVPAmplitudeSecondary,
            MultiUserGraphConfig.Type.BVPSecondary
        };
        bottomGraphsTypes[2] = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary;
        List<GraphSite> bottomGraphsList = new List<GraphSite>();
        for (int i = 0; i < bottomGraphsTypes.Length; i++)
        {
            // Each type gets its config for the generic device, and the settings are given a
            // common line colour and a 300-unit X axis before the graph is created.
            var config = MultiUserGraphConfig.Get(bottomGraphsTypes[i],
                SVClient.instance.GenericDevice);
            var configSettings = config.Value;
            configSettings.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);    // 8A D1 EE (#8AD1EE)
            configSettings.XAxisLength = 300f;
            // The per-beat BVP graph gets a label suffix, a thicker line and a minimum X range.
            // When a "GP8" device exists, it also gets a fixed 1900 to 2000 Y range.
            if (bottomGraphsTypes[i] == MultiUserGraphConfig.Type.BVPSecondary)
            {
                var isGP8Connected = SVClient.instance.DeviceExists("GP8");
                configSettings.XAxisLength = 300f;
                if (isGP8Connected)
                    configSettings.YAxisRange = new TeldeTix.Math.Range(1900f, 2000f);
                configSettings.Label += " (per beat)";
                configSettings.LineWidth = 2;
                configSettings.XAxisMinRange = 10;
                var bottomGraph = AddGraph(configSettings, bottomGraphsList);
                if (bottomGraph != null)
                {
                    // Updates every 0.1 s and reads urgent measurements by the channel's own time.
                    bottomGraph.UpdateInterval = 0.1f;
                    bottomGraph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseChannelOwnTime;
                }
            }
            else
            {
                var bottomGraph = AddGraph(configSettings, bottomGraphsList);       // internally: MultiLineGraph.Create(SVClient.instance.GenericDevice, graphConfig)
                if (bottomGraph != null
                    && bottomGraphsTypes[i] == MultiUserGraphConfig.Type.BreathPacerSecondary)
                {
                    bottomGraph.ShowAxisLabelsY = false;
                }
            }
        }

        // The first runnable bottom graph becomes active. Its visibility comes from the stored
        // preference, where any value above 0 means shown and a missing key gives 0, hidden.
        bottomGraphs = bottomGraphsList.ToArray();
        activeBottomGraph = bottomGraphs[0];
        if (bottomGraphs.Length > 1)
        {
            bottomGraphSelectionButton = new DropdownListButton();
            bottomGraphSelectionButton.Title = activeBottomGraph.LabelText;
            bottomGraphSelectionButton.Background = PushButton.BackgroundType.Black;
            bottomGraphSelectionButton.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
            bottomGraphSelectionButton.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            bottomGraphSelectionButton.DropdownListScrollable = false;
            bottomGraphSelectionButton.AutoFitsByHeight = false;
            bottomGraphSelectionButton.AutoFitsByWidth = false;
            bottomGraphSelectionButton.ButtonFontSize = 10;
            for (int i = 0; i < bottomGraphs.Length; i++)
            {
                bottomGraphSelectionButton.AddItem(bottomGraphs[i].LabelText, bottomGraphs[i]);
                bottomGraphs[i].BoundsChanged += GraphBoundsChanged;
            }
        }
        activeBottomGraph.Visible = (PlayerPrefs.GetInt(BottomGraphVisibilityPrefName, 0)) > 0;

        // Buttons
        UpdateToggleBottomGraphVisibilityButton();
        // Aligns the toggle with the inverted convention: a hidden graph flips the toggle to On,
        // while a shown one leaves it Off as created.
        if (!activeBottomGraph.Visible)
            toggleBottomGraphVisibilityButton.Toggle();

        // Other things
        CreateMainMenuButton();
        // Loads per-user heart-rate thresholds last, overriding the defaults 90 and 55 when set.
        UpdateArousalThresholds();
    }

    /// <summary>
    /// Returns whether the BVP amplitude axis is already settled. It is true when there is no BVP
    /// graph, when both stored profile flags are zero or more (that range is applied here), when
    /// offline, or when a "WD" or "BioSignals" device exists, since those get ranges in AddGraph.
    /// Only a connected client without those devices returns false, so OnUpdate later ranges the
    /// axis from the first reading.
    /// </summary>
    bool CheckBVPAmpGraphRange()
    {
        if (!topGraphsDict.ContainsKey(SenseOfSafetyGraph.Measurement.BVPAmplitude))
            return true;

        if (ActiveUser.instance != null)
        {
            // A negative value in either flag means no stored range, and the pair is then ignored.
            int minBVPOnStressProfile = ActiveUser.instance.GetUserFlag(StressProfileMinBVPFlag),
                maxBVPOnStressProfile = ActiveUser.instance.GetUserFlag(StressProfileMaxBVPFlag);
            if (minBVPOnStressProfile >= 0 && maxBVPOnStressProfile >= 0)
            {
                topGraphsDict[SenseOfSafetyGraph.Measurement.BVPAmplitude].SetYAxisRange(minBVPOnStressProfile, maxBVPOnStressProfile);
                return true;
            }
        }
        if (SVClient.instance == null || !SVClient.instance.IsConnected())
            return true;
        return SVClient.instance.DeviceExists("WD") || SVClient.instance.DeviceExists("BioSignals");
    }

    /// <summary>
    /// Places a selection dropdown at the top-left corner of the graph that reported new bounds;
    /// bounds changes from inactive graphs are ignored. The formula treats GraphRect y as measured
    /// from the screen bottom. With a 1080 high screen and a rect at y 100 with height 400, the
    /// button goes to GUI y 580. Coordinates are rounded, then moved by one pixel on each axis when
    /// a border is drawn so the button sits inside it.
    /// </summary>
    void GraphBoundsChanged(IGraphSite sender)
    {
        if (activeTopGraph != null && sender == (IGraphSite)activeTopGraph)
        {
            Vector2 pos = new Vector2()
            {
                x = Mathf.Round(activeTopGraph.GraphRect.x),
                y = Mathf.Round(Screen.height - (activeTopGraph.GraphRect.y + activeTopGraph.GraphRect.height))
            };
            if (activeTopGraph.DrawBorder) pos += Vector2.one;
            topGraphSelectionButton.Position = pos;
            return;
        }
        if (sender == activeBottomGraph)
        {
            Vector2 pos = new Vector2()
            {
                x = Mathf.Round(activeBottomGraph.GraphRect.x),
                y = Mathf.Round(Screen.height - (activeBottomGraph.GraphRect.y + activeBottomGraph.GraphRect.height))
            };
            if (activeBottomGraph.DrawBorder) pos += Vector2.one;
            if (bottomGraphSelectionButton != null) bottomGraphSelectionButton.Position = pos;
            return;
        }
    }

    /// <summary>
    /// Creates one top graph for a measurement and returns it. It returns null when the client is
    /// offline, when temperature is asked for without a "GP8" device or "Temp" feedback class, or
    /// when the created graph cannot run. The initial Y range depends on the measurement and, for
    /// BVP amplitude, on the device; any other measurement keeps 0 to 100.
    /// </summary>
    static SenseOfSafetyGraph AddGraph(GameObject parent, string name, SenseOfSafetyGraph.Measurement measurement, ICollection<SenseOfSafetyGraph> graphsList)
    {
        if (SVClient.instance == null || !SVClient.instance.IsConnected())
        {
            return null;
        }
        // Also true when a "Temp" feedback class is available; it gates only the temperature
        // graph.
        var isGP8Connected = SVClient.instance.DeviceExists("GP8") ||
                             SVClient.instance.FeedbackClassAvailable("Temp");

        if (measurement == SenseOfSafetyGraph.Measurement.Temperature && !isGP8Connected)
        {
            return null;
        }

        float minY = 0f, maxY = 100f;

        switch (measurement)
        {
            case SenseOfSafetyGraph.Measurement.BVPAmplitude:
                // default value are for GP8/Exosense6
                minY = 80f;
                maxY = 5000f;
                // "WD" narrows the range to 100 to 4000; the "BioSignals" branch repeats the
                // default 80 to 5000.
                if (SVClient.instance.DeviceExists("WD"))
                {
                    minY = 100f;
                    maxY = 4000f;
                }
                else if (SVClient.instance.DeviceExists("BioSignals"))
                {
                    minY = 80f;
                    maxY = 5000f;
                }
                break;
            case SenseOfSafetyGraph.Measurement.Temperature:
                // Temperature range follows the client's scale: 25.5 to 35.6 in Celsius, 78 to 96
                // otherwise.
                bool isCelsius = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius;
                minY = isCelsius ? 25.5f : 78f;
                maxY = isCelsius ? 35.6f : 96f;
                break;
            case SenseOfSafetyGraph.Measurement.Arousal:
                minY = -0.1f;
                maxY = 1.15f;
                break;
            case SenseOfSafetyGraph.Measurement.Relaxation:
                minY = -0.1f;
                maxY = 1.15f;
                break;
        }

        // A graph that cannot run is destroyed with its game object instead of being kept hidden;
        // runnable ones start hidden until chosen as active.
        var graph = SenseOfSafetyGraph.Create(SVClient.instance.GenericDevice, parent, name, measurement, minY, maxY);
        if (graph.CanRun)
        {
            graphsList.Add(graph);
            graph.Visible = false;
            return graph;
        }
        else
        {
            Destroy(graph.gameObject);
        }
        return null;
    }

    /// <summary>
    /// Same pattern for bottom graphs: create from the config, keep and hide it if runnable,
    /// otherwise destroy it and return null. Unlike the top overload, it does not check the
    /// connection first.
    /// </summary>
    static MultiLineGraph AddGraph(MultiLineGraph.ConfigSettings graphConfig, ICollection<GraphSite> graphsList)
    {
        var graph = MultiLineGraph.Create(SVClient.instance.GenericDevice, graphConfig);
        if (graph.CanRun)
        {
            graphsList.Add(graph);
            graph.Visible = false;  // make graphs initially invisible
            return graph;
        }
        else
        {
            Destroy(graph.gameObject);
        }
        return null;
    }

    /// <summary>
    /// The title names the action the toggle offers: "Hide" while the active bottom graph is
    /// visible, "Show" otherwise, including when there is no active graph.
    /// </summary>
    void UpdateToggleBottomGraphVisibilityButton()
    {
        if (activeBottomGraph != null && activeBottomGraph.Visible)
        {
            toggleBottomGraphVisibilityButton.Title = "Hide";
        }
        else
        {
            toggleBottomGraphVisibilityButton.Title = "Show";
        }
    }

    /// <summary>
    /// Picks the smaller button type on screens narrower than 1024 pixels.
    /// </summary>
    void CreateMainMenuButton()
    {
        if (Screen.width >= 1024)
            mainMenuButton = new RollButton(RollButton.Type.Default, "main menu");
        else
            mainMenuButton = new RollButton(RollButton.Type.DefaultSmall, "main menu");
    }

    void UpdateArousalThresholds()
    {
        if (ActiveUser.instance != null)
        {
            var hyperarousal = ActiveUser.instance.GetUserFlag(HyperarousalThresholdFlag);
            // Only values above zero replace the thresholds, so an unset or zero flag keeps the
            // current value.
            if (hyperarousal > 0)
            {
                hyperarousalThreshold = hyperarousal;
            }
            var hypoarousal = ActiveUser.instance.GetUserFlag(HypoarousalThresholdFlag);
            if (hypoarousal > 0)
            {
                hypoarousalThreshold = hypoarousal;
            }
        }
    }

    /// <summary>
    /// Ends the recording session before the base handling of the click.
    /// </summary>
    protected override void OnMainMenuButtonClick()
    {
        StopSession();
        base.OnMainMenuButtonClick();
    }

    /// <summary>
    /// The session is also ended when the application quits. StopSession does nothing without a
    /// running session, so reaching both handlers stops only once.
    /// </summary>
    protected override void OnAppQuit()
    {
        StopSession();
        base.OnAppQuit();
    }

    /// <summary>
    /// Session start and the two one-time setups are tried every frame until done. Readings and
    /// lights refresh only once updateTimer reaches updateInterval.
    /// </summary>
    protected override void OnUpdate()
    {
        base.OnUpdate();

        // Runs on the first frame, and on any frame after StopSession, since StartSession sets
        // isRecording at once.
        if (!isRecording)
        {
            // Figure out who the current user is and start recording
            StartSession();
        }

        updateTimer += UnityEngine.Time.deltaTime;

        if (isRecording)
        {
            // Captures a baseline for every top graph from its current reading. If any graph has
            // no reading yet, the flag ends false and the whole capture repeats next frame,
            // overwriting earlier values. The conversion returns the reading unchanged while the
            // active graph is on the absolute axis, which SetActiveTopGraph sets before clearing
            // the flag.
            if (!wasBaselineSet && activeTopGraph != null)
            {
                wasBaselineSet = true;
                for (int i = 0; i < topGraphs.Length; i++)
                {
                    statistics[topGraphs[i].MeasurementType].baseline = FixBottomValue(GetMeasurementValue(topGraphs[i].MeasurementOfInterest), true);
                    wasBaselineSet &= statistics[topGraphs[i].MeasurementType].baseline != null;
                }
                baseline.Value = statistics[activeTopGraph.MeasurementType].baseline;
            }

            // Ranges the BVP amplitude axis when CheckBVPAmpGraphRange found nothing to apply. The
            // first available reading sets the range to 90% to 110% of it, so 2000 gives 1800 to
            // 2200. Without a reading it retries next frame.
            if (!wasBVPAmpRangeSet && topGraphsDict.ContainsKey(SenseOfSafetyGraph.Measurement.BVPAmplitude))
            {
                var bvpGraph = topGraphsDict[SenseOfSafetyGraph.Measurement.BVPAmplitude];
                float? value = GetMeasurementValue(bvpGraph.MeasurementOfInterest);
                if (value != null)
                {
                    float min = value.Value * 0.9f;
                    float max = value.Value * 1.1f;
                    bvpGraph.SetYAxisRange(min, max);
                    wasBVPAmpRangeSet = true;
                }
            }
        }

        // The timer is reset to zero rather than reduced by the interval, so time beyond the
        // interval is dropped and refreshes come at least 0.033 s apart.
        if (updateTimer >= updateInterval)
        {
            // Readings and lights freeze while a status alert is shown.
            if (isRecording && !IsAlertShown)
            {
                // The current reading is absolute and is converted to percent when the active
                // graph shows relative values.
                float? currentTopValue = activeTopGraph != null ? FixBottomValue(GetMeasurementValue(activeTopGraph.MeasurementOfInterest), true) : null;
                currentValue.Value = currentTopValue;

                // hrv holds the ABS_HEART_RATE property; it is shown in the heart-rate box and
                // compared to both thresholds.
                float hrv = ServerData.GetNonRangedProp(ServerData.LinkProperty.ABS_HEART_RATE);
                hr.Value = hrv;

                // The ranged HRV property is multiplied by 100 and shown with no decimals, so
                // 0.734 appears as "HRV: 73".
                sliderGraph.hrvAverage.text = "HRV: " + (ServerData.GetRangedProp(ServerData.LinkProperty.HRV) * 100).ToString("F0");
                sliderGraph.DynamicLabelsLayout();

                // With the defaults 90 and 55, a rate of 95 lights only hyperarousal, 50 only
                // hypoarousal, and 70 neither.
                hyperarousalLight.IsOn = hrv > hyperarousalThreshold;
                hypoarousalLight.IsOn = hrv < hypoarousalThreshold;

                // There may be no BVP amplitude graph, for example when
                // AddGraph returned null because the client was offline.
                SenseOfSafetyGraph bvpGraph;
                topGraphsDict.TryGetValue(SenseOfSafetyGraph.Measurement.BVPAmplitude, out bvpGraph);
                float? bvpValue = bvpGraph != null ? GetMeasurementValue(bvpGraph.MeasurementOfInterest) : null;
                // Without a reading the hypervigilance light keeps its previous state. Otherwise
                // it is on while the amplitude is below the BVP graph's current Y axis minimum,
                // which may come from AddGraph, the stored flags or the range taken from the first
                // reading.
                if (bvpValue != null)
                {
                    hypervigilanceLight.IsOn = bvpValue < bvpGraph.AxisMin.y;
                }
            }
            updateTimer = 0f;
        }
    }

    /// <summary>
    /// Draws lights and value boxes, then handles the three dropdowns, the visibility toggle and
    /// the main menu button. Any change that alters sizes or visible graphs sets guiNeedsLayout so
    /// LayoutGUI runs again.
    /// </summary>
    protected override void OnDrawGUI()
    {
        base.OnDrawGUI();

        hyperarousalLight.Render();
        hypoarousalLight.Render();
        hypervigilanceLight.Render();

        currentValue.Render();
        baseline.Render();
        minValue.Render();
        averageValue.Render();
        maxValue.Render();
        hr.Render();

        // YAxisType button
        if (topGraphYAxisTypeButton != null && topGraphYAxisTypeButton.Visible)
        {
            bool isBackgroundColorChanged = false;
            // While the dropdown list is closed, the button background alpha is set to 0.80 in the
            // high-contrast scheme and 0.52 otherwise. The saved colour is restored right after
            // rendering so later controls keep the original background. With the list open,
            // nothing is saved or changed.
            Color? savedBackgroundColor = topGraphYAxisTypeButton.DropdownListVisible ? null : (Color?)GUI.backgroundColor;
            if (savedBackgroundColor != null)
            {
                Color backgroundColor = savedBackgroundColor.Value;
                backgroundColor.a = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast ? 0.80f : 0.52f;
                GUI.backgroundColor = backgroundColor;
                isBackgroundColorChanged = true;
            }
            var graphTypeObject = topGraphYAxisTypeButton.Render().AsActiveItem();
            if (isBackgroundColorChanged)
            {
                GUI.backgroundColor = savedBackgroundColor.Value;
            }
            // The returned object is the tag given to AddItem in OnStart, a TypeOfYAxis value; it
            // is applied only while there is an active top graph.
            if (graphTypeObject != null && activeTopGraph != null)
            {
                var graphType = (SenseOfSafetyGraph.TypeOfYAxis)graphTypeObject;
                SetYAxisType(graphType);

                guiNeedsLayout = true;
            }
        }

        // top graph selection button
        if (topGraphSelectionButton != null)
        {
            bool isBackgroundColorChanged = false;
            Color? savedBackgroundColor = topGraphSelectionButton.DropdownListVisible ? null : (Color?)GUI.backgroundColor;
            if (savedBackgroundColor != null)
            {
                Color backgroundColor = savedBackgroundColor.Value;
                backgroundColor.a = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast ? 0.80f : 0.52f;
                GUI.backgroundColor = backgroundColor;
                isBackgroundColorChanged = true;
            }
            var graphObject = topGraphSelectionButton.Render().AsActiveItem();
            if (isBackgroundColorChanged)
            {
                GUI.backgroundColor = savedBackgroundColor.Value;
            }
            if (graphObject != null)
            {
                var graph = (SenseOfSafetyGraph)graphObject;
                // Choosing the graph that is already active does nothing, so its values and
                // baseline are not reset.
                if (activeTopGraph != graph)
                {
                    SetActiveTopGraph(graph);
                    guiNeedsLayout = true;
                }
            }
        }

        // visibilty button
        toggleBottomGraphVisibilityButton.OnGUI();
        var visibilityState = toggleBottomGraphVisibilityButton.ToggleState;
        // FromOnToOff shows the bottom graph and stores 1 in the preference; FromOffToOn hides it
        // and stores 0. This matches how OnStart reads the preference.
        if (visibilityState == ToggleButton.ToggleStateType.FromOnToOff)
        {
            guiNeedsLayout = true;
            toggleBottomGraphVisibilityButton.Title = "Hide";
            activeBottomGraph.Visible = true;
            PlayerPrefs.SetInt(BottomGraphVisibilityPrefName, 1);
        }
        else if (visibilityState == ToggleButton.ToggleStateType.FromOffToOn)
        {
            guiNeedsLayout = true;
            toggleBottomGraphVisibilityButton.Title = "Show";
            activeBottomGraph.Visible = false;
            PlayerPrefs.SetInt(BottomGraphVisibilityPrefName, 0);
        }

        // bottom graph selection button
        if (bottomGraphSelectionButton != null && activeBottomGraph != null && activeBottomGraph.Visible)
        {
            bool isBackgroundColorChanged = false;
            Color? savedBackgroundColor = bottomGraphSelectionButton.DropdownListVisible ? null : (Color?)GUI.backgroundColor;
            if (savedBackgroundColor != null)
            {
                Color backgroundColor = savedBackgroundColor.Value;
                backgroundColor.a = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast ? 0.80f : 0.52f;
                GUI.backgroundColor = backgroundColor;
                isBackgroundColorChanged = true;
            }
            var graphObject = bottomGraphSelectionButton.Render().AsActiveItem();
            if (isBackgroundColorChanged)
            {
                GUI.backgroundColor = savedBackgroundColor.Value;
            }

            if (graphObject != null)
            {
                var graph = (IGraphSite)graphObject;
                if (activeBottomGraph != graph)
                {
                    // The old graph is hidden before the new one is shown, so only one bottom
                    // graph is visible at a time.
                    activeBottomGraph.Visible = false;
                    activeBottomGraph = graph;
                    activeBottomGraph.Visible = true;
                    bottomGraphSelectionButton.Title = activeBottomGraph.LabelText;

                    guiNeedsLayout = true;
                }
            }
        }

        // Main menu button
        if (mainMenuButton.GUIButton())
        {
            // Ends the session and then opens the main menu section.
            OnMainMenuButtonClick();
            Nav.instance.OpenSection(Nav.Section.MainMenu);
        }
    }

    public override void LayoutAll()
    {
        base.LayoutAll();
        // The main area spans the full screen width and the screen height minus the height of
        // numbersRect.
        mainRect = new Rect(0, 0, Screen.width, Screen.height - numbersRect.height);
        mainContentRect = mainRect;
    }

    /// <summary>
    /// Lays out from top to bottom: lights, the Y axis dropdown, value boxes anchored to the HRV
    /// slider rect, the top graph, the optional bottom graph with the visibility toggle, then the
    /// main menu button and slider.
    /// </summary>
    protected override void LayoutGUI()
    {
        base.LayoutGUI();

        // Lights get half the content width and height 0, so LightControl.Layout subtracts the
        // icon's own width from the text space.
        var size = new Vector2(mainContentRect.width / 2, 0f);
        var pos = new Vector2(10, 10);
        hyperarousalLight.Layout(pos, size);
        // Hypervigilance starts at the horizontal middle of the content. Hypoarousal goes 10
        // pixels below the taller of the first two lights.
        pos.x = mainContentRect.x + mainContentRect.width / 2;
        hypervigilanceLight.Layout(pos, size);

        pos.x = hyperarousalLight.Rect.x;
        pos.y = Mathf.Max(hyperarousalLight.Rect.yMax, hypervigilanceLight.Rect.yMax) + 10;
        hypoarousalLight.Layout(pos, size);

        // Y Axis dropdown button layout
        if (topGraphYAxisTypeButton != null)
        {
            Rect buttonFrame = new Rect();
            buttonFrame.width = mainContentRect.width / 2;
            buttonFrame.height = hypoarousalLight.Rect.height;
            // The Y axis dropdown takes its fitted size within half the width and one light's
            // height. It is right-aligned 10 pixels from the content edge on the hypoarousal row.
            buttonFrame.size = topGraphYAxisTypeButton.GetSizeThatFits(buttonFrame.size);
            buttonFrame.x = mainContentRect.xMax - 10 - buttonFrame.width;
            buttonFrame.y = hypoarousalLight.Rect.y;
            topGraphYAxisTypeButton.Frame = buttonFrame;
        }

        // Current values layout
        float sliderWidth = activeSlider.hrvRect.width;
        // Six boxes and their gaps share the width left beside the slider. For content 1920 wide
        // and a slider 200 wide, (1920 - 200 - 20) / 6 - 10 gives about 273 per box.
        float boxesWidth = (mainContentRect.width - sliderWidth - 2 * 10) / 6 - 10;
        var valuesFrame = new Rect(0, 0, boxesWidth, activeSlider.hrvRect.height - 10);     // -10 to remove divider line above the HRV graph
        currentValue.CalcSize(valuesFrame);
        baseline.CalcSize(valuesFrame);
        minValue.CalcSize(valuesFrame);
        averageValue.CalcSize(valuesFrame);
        maxValue.CalcSize(valuesFrame);
        hr.CalcSize(valuesFrame);

        // All six boxes use the tallest value and label heights so the row lines up. The frame
        // height adds 5 between value and label and 10 below, for example 40 + 5 + 22 + 10 = 77.
        float valueRectHeight = Mathf.Max(currentValue.ValueRectSize.y, baseline.ValueRectSize.y, minValue.ValueRectSize.y, averageValue.ValueRectSize.y, maxValue.ValueRectSize.y, hr.ValueRectSize.y);
        float labelRectHeight = Mathf.Max(currentValue.LabelRectSize.y, baseline.LabelRectSize.y, minValue.LabelRectSize.y, averageValue.LabelRectSize.y, maxValue.LabelRectSize.y, hr.LabelRectSize.y);
        float valuesFrameHeight = valuesFrame.height = valueRectHeight + 5f + labelRectHeight + 10;

        // The bottom edge of the row meets the bottom of the slider rect in GUI coordinates.
        valuesFrame.y = Calc.RectToGUI(activeSlider.hrvRect).yMax - valuesFrameHeight;
        valuesFrame.x = mainContentRect.x + 10;
        currentValue.Layout(valuesFrame, valueRectHeight, labelRectHeight);
        valuesFrame.x += valuesFrame.width + 10;
        baseline.Layout(valuesFrame, valueRectHeight, labelRectHeight);
        valuesFrame.x += valuesFrame.width + 10;
        minValue.Layout(valuesFrame, valueRectHeight, labelRectHeight);
        valuesFrame.x += valuesFrame.width + 10;
        averageValue.Layout(valuesFrame, valueRectHeight, labelRectHeight);
        valuesFrame.x += valuesFrame.width + 10;
        maxValue.Layout(valuesFrame, valueRectHeight, labelRectHeight);
        valuesFrame.x += valuesFrame.width + 10;
        hr.Layout(valuesFrame, valueRectHeight, labelRectHeight);

        // TOP GRAPH
        var visibilityState = toggleBottomGraphVisibilityButton.ToggleState;
        // Shown means the toggle is Off or has just gone from On to Off, the same inverted rule
        // used in OnDrawGUI.
        var isBottomGraphsShown = visibilityState == ToggleButton.ToggleStateType.FromOnToOff || visibilityState == ToggleButton.ToggleStateType.Off;
        Rect topGraphFrame = mainContentRect;
        topGraphFrame.y = hypoarousalLight.Rect.yMax + 10;
        // The top graph runs from 10 below the hypoarousal light to 10 above the content bottom.
        // With both graphs shown it takes half of that minus a 10 gap, so 600 becomes 295.
        // Otherwise 38 is kept for the 28 high toggle row and its gap.
        topGraphFrame.height = mainContentRect.yMax - topGraphFrame.y - 10;

        Rect bottomAuxillaryFrame = mainContentRect;
        bottomAuxillaryFrame.height = 28;

        if (isBottomGraphsShown)
        {
            topGraphFrame.height = (topGraphFrame.height - 10) / 2;
        }
        else
        {
            topGraphFrame.height -= bottomAuxillaryFrame.height + 10;     // leave space for buttons
        }
        Rect topGraphFrameGUI = Calc.RectToGUI(topGraphFrame);


        // The dropdown gets the whole graph frame, and the active graph reserves room for the
        // dropdown's size.
        if (topGraphSelectionButton != null && activeTopGraph != null)
        {
            topGraphSelectionButton.Frame = topGraphFrameGUI;
            activeTopGraph.ReserveSpaceForLabel(topGraphSelectionButton.Bounds.size);
        }
        // All top graphs get the same frame, so switching the active graph finds it already laid
        // out.
        foreach (var graph in topGraphs)
        {
            graph.Layout(topGraphFrameGUI);
        }

        // Places the top dropdown at the new frame right after layout.
        GraphBoundsChanged(activeTopGraph);

        // BOTTOM GRAPH
        if (isBottomGraphsShown && activeBottomGraph != null)
        {
            // The bottom graph takes the space below the top graph after a 10 gap, down to 10
            // above the content bottom.
            topGraphFrame.y = topGraphFrame.yMax + 10;
            topGraphFrame.height = mainContentRect.yMax - topGraphFrame.y - 10;

            Rect bottomGraphFrameGUI = Calc.RectToGUI(topGraphFrame);

            if (bottomGraphSelectionButton != null)
            {
                bottomGraphSelectionButton.Frame = bottomGraphFrameGUI;
                activeBottomGraph.ReserveSpaceForLabel(bottomGraphSelectionButton.Bounds.size);
            }

            foreach (var graph in bottomGraphs)
            {
                graph.Layout(bottomGraphFrameGUI);
            }

            GraphBoundsChanged(activeBottomGraph);

            // With the bottom graph shown, the toggle shares the row of the graph's auto-range
            // button, moved to the content's left edge. When hidden, the toggle sits 10 below the
            // top graph.
            bottomAuxillaryFrame = Calc.RectToGUI(activeBottomGraph.ToggleAutoRangeButtonFrame);
            bottomAuxillaryFrame.x = mainContentRect.x;
            toggleBottomGraphVisibilityButton.Frame = bottomAuxillaryFrame;
        }
        else
        {
            bottomAuxillaryFrame.y = topGraphFrame.yMax + 10;
            toggleBottomGraphVisibilityButton.Frame = bottomAuxillaryFrame;
        }

        // main menu button
        var buttonRect = Calc.RectToGUI(activeSlider.hrvRect);

        // The main menu button is 12% of the content width and 32 high, right-aligned and level
        // with the top of the slider rect.
        Rect mmButtonFrame = new Rect();
        mmButtonFrame.width = mainContentRect.width * 0.12f;
        mmButtonFrame.height = 32;
        mmButtonFrame.x = mainContentRect.xMax - mmButtonFrame.width;
        mmButtonFrame.y = buttonRect.y;
        mainMenuButton.rect = mmButtonFrame;
        mainMenuButton.Build();

        // The slider gets the same hrvRect as activeSlider before its own layout.
        if (sliderGraph != null)
        {
            sliderGraph.hrvRect = activeSlider.hrvRect;
            sliderGraph.LayoutAll();
        }
    }

    /// <summary>
    /// Marks the session as recording first, so OnUpdate does not call this again. Only a connected
    /// client gets the session type, the start and the measurement data request. Graphs and slider
    /// are run either way, and status alerts are allowed from here on.
    /// </summary>
    void StartSession()
    {
        this.isRecording = true;
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Sense of Safety");
            Debug.Log("Sense of Safety: Starting Session");
            SVClient.instance.SVSessionStart();
            SVClient.instance.RequestMeasurementData(true);
        }
        sliderGraph.Resume();
        for (int i = 0; i < topGraphs.Length; i++)
        {
            topGraphs[i].Run();
        }
        for (int i = 0; i < bottomGraphs.Length; i++)
        {
            (bottomGraphs[i] as IRunnableGraph).Run();
        }

        AllowStatusAlert = true;
    }

    /// <summary>
    /// Guarded by isRecording, so repeat calls and calls without a running session do nothing.
    /// Graphs and slider stop first, then a connected client's session is stopped and its data
    /// requests turned off.
    /// </summary>
    void StopSession()
    {
        if (this.isRecording)
        {
            this.isRecording = false;
            sliderGraph.Pause();
            for (int i = 0; i < topGraphs.Length; i++)
            {
                topGraphs[i].Stop();
            }
            for (int i = 0; i < bottomGraphs.Length; i++)
            {
                (bottomGraphs[i] as IRunnableGraph).Stop();
            }
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                Debug.Log("Sense of Safety: Stopping Session");
                SVClient.instance.SVSessionStop();
                SVClient.instance.RequestMeasurementData(false);
            }
        }
    }

    /// <summary>
    /// fixValuesInAbsolute records which form the shown values had before the switch; the five
    /// statistic boxes are then converted to the new form. The heart-rate box is not touched.
    /// Choosing the type already in use leaves the values as they are, because FixBottomValue
    /// returns them unchanged.
    /// </summary>
    void SetYAxisType(SenseOfSafetyGraph.TypeOfYAxis yAxisType)
    {
        bool fixValuesInAbsolute = activeTopGraph.YAxisType == SenseOfSafetyGraph.TypeOfYAxis.Absolute;
        activeTopGraph.YAxisType = yAxisType;
        topGraphYAxisTypeButton.Title = activeTopGraph.YAxisType == SenseOfSafetyGraph.TypeOfYAxis.Absolute ? "Absolute value" : "Relative value";
        currentValue.Value = FixBottomValue(currentValue.Value, fixValuesInAbsolute);
        baseline.Value = FixBottomValue(baseline.Value, fixValuesInAbsolute);
        minValue.Value = FixBottomValue(minValue.Value, fixValuesInAbsolute);
        averageValue.Value = FixBottomValue(averageValue.Value, fixValuesInAbsolute);
        maxValue.Value = FixBottomValue(maxValue.Value, fixValuesInAbsolute);
    }

    /// <summary>
    /// Converts a value between absolute units and percent of the active graph's Y range, so it
    /// needs an active top graph. isAbsolute tells which form the input is in: if it already
    /// matches the active axis, the value is returned unchanged, and null stays null. With an axis
    /// of 80 to 5000, absolute 2540 becomes (2540 - 80) / 4920 × 100 = 50, and 50 percent becomes
    /// 80 + 0.5 × 4920 = 2540.
    /// </summary>
    float? FixBottomValue(float? value, bool isAbsolute = true)
    {
        if (value == null)
            return null;

        bool isCurrentlyAbsolute = activeTopGraph.YAxisType == SenseOfSafetyGraph.TypeOfYAxis.Absolute;
        if (isCurrentlyAbsolute == isAbsolute)
            return value;

        // The input is percent and the axis is absolute, so it is mapped back onto the axis range.
        if (isCurrentlyAbsolute)
        {
            return activeTopGraph.AxisMin.y + (value.Value / 100) * (activeTopGraph.AxisMax.y - activeTopGraph.AxisMin.y);
        }
        return ((value.Value - activeTopGraph.AxisMin.y) / (activeTopGraph.AxisMax.y - activeTopGraph.AxisMin.y)) * 100;
    }

    /// <summary>
    /// Makes a graph the only visible top graph, always on the absolute axis, and refreshes both
    /// dropdown titles. The boxes take that graph's stored statistics, and the current box stays
    /// empty until the next refresh. Clearing wasBaselineSet makes OnUpdate capture a new baseline.
    /// Number formats follow the measurement: F0 for BVP amplitude, F1 for temperature, F2 for the
    /// others.
    /// </summary>
    void SetActiveTopGraph(SenseOfSafetyGraph graph)
    {
        if (activeTopGraph != null)
        {
            activeTopGraph.Visible = false;
        }
        activeTopGraph = graph;
        activeTopGraph.YAxisType = SenseOfSafetyGraph.TypeOfYAxis.Absolute;
        activeTopGraph.Visible = true;
        topGraphSelectionButton.Title = activeTopGraph.LabelText;
        topGraphYAxisTypeButton.Title = "Absolute value";

        // current value
        currentValue.Value = null;
        // background values  
        baseline.Value = statistics[activeTopGraph.MeasurementType].baseline;
        minValue.Value = statistics[activeTopGraph.MeasurementType].min;
        averageValue.Value = statistics[activeTopGraph.MeasurementType].average;
        maxValue.Value = statistics[activeTopGraph.MeasurementType].max;

        // The label is "Current " plus the measurement name, with its short units added only for
        // temperature; offline it stays "Current ".
        bool isTemperatureGraph = activeTopGraph.MeasurementType == SenseOfSafetyGraph.Measurement.Temperature;
        string lable = "Current ";
        var measurement = GetMeasurement(activeTopGraph.MeasurementOfInterest);
        if (measurement != null)
        {
            lable += measurement.Name;
            if (isTemperatureGraph) lable += ", " + measurement.ShortUnits;
        }
        currentValue.LabelText = lable;

        var valueFormat = "F2";
        switch (activeTopGraph.MeasurementType)
        {
            case SenseOfSafetyGraph.Measurement.BVPAmplitude:
                valueFormat = "F0";
                break;
            case SenseOfSafetyGraph.Measurement.Temperature:
                valueFormat = "F1";
                break;
        }
        currentValue.ValueStringFormat = valueFormat;
        baseline.ValueStringFormat = valueFormat;
        minValue.ValueStringFormat = valueFormat;
        averageValue.ValueStringFormat = valueFormat;
        maxValue.ValueStringFormat = valueFormat;

        // Forces a new baseline capture and a new layout, since label texts and number formats may
        // change box sizes.
        wasBaselineSet = false;
        guiNeedsLayout = true;
    }

    /// <summary>
    /// Returns the latest value of a device data channel, or null when offline, when the channel
    /// does not exist, or when it has no value set yet.
    /// </summary>
    static float? GetMeasurementValue(string measurementId)
    {
        bool isConnected = SVClient.instance != null && SVClient.instance.IsConnected();
        if (!isConnected)
            return null;

        var dataChannel = SVClient.instance.GenericDevice.GetDataChannel(measurementId);
        if (dataChannel == null)
            return null;

        if (!dataChannel.Value.IsSet)
            return null;

        return dataChannel.Value.Get(0f);
    }

    /// <summary>
    /// Looks up measurement details such as name and units by id; returns null when offline.
    /// </summary>
    static Measurement GetMeasurement(string measurementId)
    {
        bool isConnected = SVClient.instance != null && SVClient.instance.IsConnected();
        if (!isConnected)
            return null;

        return SVClient.instance.GenericDevice.MeasurementRegistry.FindMeasurement(measurementId);
    }

    /// <summary>
    /// Routes a graph's min, max or average change to its measurement's statistics, found by
    /// matching the event's measurement id to each top graph's MeasurementOfInterest. COUNT marks
    /// no match, and the ContainsKey check skips any type without an entry. Values are stored for
    /// every graph, but the boxes update only for the active one.
    /// </summary>
    void OnGraphLineEvent(LineGraphTraining sender, LineGraphTraining.GraphLineEventArgs args)
    {
        var type = SenseOfSafetyGraph.Measurement.COUNT;
        for (int i = 0; i < topGraphs.Length; i++)
        {
            if (string.Equals(args.MeasurementID, topGraphs[i].MeasurementOfInterest))
            {
                type = topGraphs[i].MeasurementType;
                break;
            }
        }
        if (statistics.ContainsKey(type))
        {
            bool isActiveGraph = activeTopGraph != null && type == activeTopGraph.MeasurementType;
            switch (args.TypeOfEvent)
            {
                case LineGraphTraining.GraphLineEventArgs.EventType.MinValueChange:
                    {
                        // Statistics are stored as absolute values and converted to the active
                        // graph's axis form only for display.
                        statistics[type].min = args.MinValue;
                        if (isActiveGraph)
                        {
                            minValue.Value = FixBottomValue(statistics[type].min);
                        }
                    }
                    break;
                case LineGraphTraining.GraphLineEventArgs.EventType.MaxValueChange:
                    {
                        statistics[type].max = args.MaxValue;
                        if (isActiveGraph)
                        {
                            maxValue.Value = FixBottomValue(statistics[type].max);
                        }
                    }
                    break;
                case LineGraphTraining.GraphLineEventArgs.EventType.AverageValueChange:
                    {
                        statistics[type].average = args.AverageValue;
                        if (isActiveGraph)
                        {
                            averageValue.Value = FixBottomValue(statistics[type].average);
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// While recording, a shown status alert pauses the slider and every top and bottom graph, and
    /// OnHideStatusAlert resumes them. Outside a session, neither does more than the base handling.
    /// </summary>
    protected override void OnShowStatusAlert()
    {
        base.OnShowStatusAlert();
        if (isRecording)
        {
            sliderGraph.Pause();

            for (int i = 0; i < topGraphs.Length; i++)
            {
                (topGraphs[i] as IRunnableGraph).Pause();
            }
            for (int i = 0; i < bottomGraphs.Length; i++)
            {
                (bottomGraphs[i] as IRunnableGraph).Pause();
            }
        }
    }

    protected override void OnHideStatusAlert()
    {
        base.OnHideStatusAlert();
        if (isRecording)
        {
            sliderGraph.Resume();

            for (int i = 0; i < topGraphs.Length; i++)
            {
                (topGraphs[i] as IRunnableGraph).Resume();
            }
            for (int i = 0; i < bottomGraphs.Length; i++)
            {
                (bottomGraphs[i] as IRunnableGraph).Resume();
            }
        }
    }

    // A simple class for displaying lights and text with the help of the GUI class.
    class LightControl
    {
        /// <summary>
        /// text is drawn to the right of the bulb icon; color tints the icon when on and always
        /// colours the text.
        /// </summary>
        string text;
        Color color;
        UnityEngine.Texture iconOn, iconOff;

        /// <summary>
        /// The texture depends on IsOn, so the icon swaps without a new layout.
        /// </summary>
        UnityEngine.Texture Icon { get { return IsOn ? iconOn : iconOff; } }

        GUIStyle style;

        Rect iconRect, textRect;

        /// <summary>
        /// Union of the icon and text rects, given that Layout puts the icon left of the text.
        /// LayoutGUI uses it to stack the lights and size the Y axis button row.
        /// </summary>
        public Rect Rect
        {
            get
            {
                return new Rect(
                    iconRect.x, Mathf.Min(iconRect.y, textRect.y),
                    textRect.xMax - iconRect.xMin, Mathf.Max(iconRect.yMax, textRect.yMax) - Mathf.Min(iconRect.yMin, textRect.yMin));
            }
        }

        public bool IsOn { get; set; }

        /// <summary>
        /// Half-transparent grey tint for the icon when off.
        /// </summary>
        readonly Color OffColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);

        public LightControl(string text, Color color, bool isOn = false)
        {
            this.text = text;
            this.color = color;
            this.iconOn = Resources.Load<Texture>("gui/bulb_on");
            this.iconOff = Resources.Load<Texture>("gui/bulb_off");
            this.IsOn = isOn;
        }
        /// <summary>
        /// Places the icon at twice its texture size, then fits the text to its right with a 5
        /// pixel gap, centring both vertically in the taller of the two. A sizeToFit.x of 0 or less
        /// means no width limit. Otherwise the icon width (scaled to sizeToFit.y when that is above
        /// 0) and the gap come off the text width. A 16 by 16 texture becomes 32 by 32, so with
        /// sizeToFit (960, 0) the text gets 960 - 32 - 5 = 923.
        /// </summary>
        public void Layout(Vector2 position, Vector2 sizeToFit)
        {
            // The style is created on first layout, with the light's colour for the text.
            if (style == null)
            {
                style = new GUIStyle();
                style.font = Calc.DefaultFontProvider.GetFont(defaultFontSize);
                style.clipping = TextClipping.Overflow;
                style.wordWrap = false;
                style.alignment = TextAnchor.MiddleLeft;
                style.normal.textColor = color;
            }
            var iconSize = new Vector2(Icon.width * 2, Icon.height * 2);
            float iconSizeRatio = iconSize.x / iconSize.y;
            if (sizeToFit.y < 0)
                sizeToFit.y = 0f;
            if (sizeToFit.x <= 0)
            {
                sizeToFit.x = float.MaxValue;
            }
            else
            {
                if (sizeToFit.y > 0)
                    sizeToFit.x -= iconSizeRatio * sizeToFit.y;
                else
                    sizeToFit.x -= iconSize.x;
                sizeToFit.x -= 5;
            }
            int fontSize;
            // Calc.CalcSize returns the fitted text size and the chosen font size; the font size
            // is not used here.
            var textSize = Calc.CalcSize(style, text, sizeToFit, defaultFontSize, out fontSize);
            float height = Mathf.Max(iconSize.y, textSize.y);
            iconRect.x = position.x;
            iconRect.y = position.y + (height - iconSize.y) / 2;
            iconRect.size = iconSize;
            textRect.x = iconRect.xMax + 5;
            textRect.y = position.y + (height - textSize.y) / 2;
            textRect.size = textSize;
        }
        /// <summary>
        /// Draws the icon tinted by color or OffColor, restoring GUI.color before drawing the text
        /// so the label is not tinted.
        /// </summary>
        public void Render()
        {
            var savedColor = GUI.color;
            GUI.color = IsOn ? color : OffColor;
            GUI.DrawTexture(iconRect, Icon, ScaleMode.ScaleToFit);
            GUI.color = savedColor;

            GUI.Label(textRect, text, style.Internal);
        }
    }

    // A simple class for displaying a value with a label and the help of the GUI class.
    class ValueControl
    {
        const int minLabelFontSize = 12;
        public const float labelPadding = 5f;

        public string ValueStringFormat { get; set; }

        /// <summary>
        /// Font size of the value text; the label font starts at labelFontSize and can drop to
        /// minLabelFontSize.
        /// </summary>
        int valueFontSize;

        GUIStyle valueStyle, labelStyle;

        Rect valueRect, labelRect;

        public Vector2 ValueRectSize { get { return valueRect.size; } }
        public Vector2 LabelRectSize { get { return labelRect.size; } }

        public string LabelText { get; set; }
        public float? Value { get; set; }
        /// <summary>
        /// Empty when Value is null, otherwise formatted with ValueStringFormat, so 36.54 with "F1"
        /// gives "36.5".
        /// </summary>
        string ValueStr { get { return Value == null ? string.Empty : Value.Value.ToString(ValueStringFormat); } }

        int labelFontSize = 18;
        /// <summary>
        /// The format defaults to "F0"; SetActiveTopGraph overrides it for every box except heart
        /// rate.
        /// </summary>
        public ValueControl(string label, int fontSize, string valueFormat = "F0")
        {
            this.LabelText = label;
            valueFontSize = fontSize;
            ValueStringFormat = valueFormat;
        }

        /// <summary>
        /// First of two layout passes: measures this box so LayoutGUI can take the tallest value
        /// and label heights across all boxes before calling Layout.
        /// </summary>
        public void CalcSize(Rect rect)
        {
            InitStylesIfNeed();

            valueRect.size = CalcValueRectSize(rect);

            labelRect.size = CalcLabelRectSize(rect, valueRect.size);
        }

        /// <summary>
        /// Second pass: applies the shared heights and keeps the value box at least as wide as it
        /// is tall, but no wider than rect. It centres the box at the top and puts the label 5
        /// below. If the label would need a font below 12, the font is set to 12 and the label
        /// wraps to its width instead; that font stays for later layouts.
        /// </summary>
        public void Layout(Rect rect, float valueRectHeight, float labelRectHeight)
        {
            InitStylesIfNeed();

            valueRect.height = valueRectHeight;

            valueRect.width = Mathf.Min(Mathf.Max(valueRect.width, valueRect.height), rect.width);
            valueRect = Calc.AlignRectInRect(valueRect, rect, Calc.Align.TopCenter, Vector2.zero, true);

            int fontSize;
            labelRect.size = Calc.CalcSize(labelStyle, LabelText, new Vector2(Mathf.Min(valueRect.width * 2, rect.width), labelRectHeight),
                                          labelFontSize, out fontSize);
            if (fontSize < minLabelFontSize)
            {
                // reduce the size of the label font
                labelStyle.font = Calc.DefaultFontProvider.GetFont(minLabelFontSize);
                labelRect.width = Mathf.Min(valueRect.width * 2, rect.width);
                labelRect.height = labelStyle.CalcHeight(new GUIContent(LabelText), labelRect.width);
            }
            labelRect.x = rect.x + (rect.width - labelRect.width) / 2;
            labelRect.y = valueRect.yMax + labelPadding;
        }

        /// <summary>
        /// An empty value is measured as "100" so an empty box keeps a steady size. Height is twice
        /// the text height, capped at two thirds of the rect height, and width is at least the
        /// height. Text 20 high in a rect 90 high gives a height of 40.
        /// </summary>
        Vector2 CalcValueRectSize(Rect rect)
        {
            var valueStr = ValueStr;
            if (string.IsNullOrEmpty(valueStr))
                valueStr = "100";
            var size = valueStyle.CalcSize(new GUIContent(valueStr));
            size.y = Mathf.Min(size.y * 2, rect.height * 2f / 3f);
            size.x = Mathf.Max(size.x, size.y);
            return size;
        }
        /// <summary>
        /// The label may be up to twice the value width, limited by rect, and only as tall as the
        /// space left below the value and padding.
        /// </summary>
        Vector2 CalcLabelRectSize(Rect rect, Vector2 valueRectSize)
        {
            var size = Vector2.zero;
            size.x = Mathf.Min(rect.width, valueRectSize.x * 2);
            size.y = Mathf.Min(labelStyle.CalcHeight(new GUIContent(LabelText), size.x), rect.height - valueRectSize.y - labelPadding);
            return size;
        }

        /// <summary>
        /// Creates the styles on first use, taking fonts from Calc.DefaultFontProvider; both
        /// CalcSize and Layout call this.
        /// </summary>
        void InitStylesIfNeed()
        {
            if (valueStyle == null)
            {
                valueStyle = new GUIStyle(GUIStyleStore.TextField);
                valueStyle.font = Calc.DefaultFontProvider.GetFont(valueFontSize);
                valueStyle.alignment = TextAnchor.MiddleCenter;
                valueStyle.clipping = TextClipping.Overflow;
            }
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle();
                labelStyle.font = Calc.DefaultFontProvider.GetFont(labelFontSize);
                labelStyle.normal.textColor = Color.white;
                labelStyle.wordWrap = true;
                labelStyle.alignment = TextAnchor.UpperCenter;
                labelStyle.clipping = TextClipping.Overflow;
            }
        }

        /// <summary>
        /// Draws the value in a disabled text field, so it looks like a field but cannot be edited,
        /// with GUI alpha doubled (0.4 becomes 0.8). GUI.enabled and GUI.color are restored
        /// afterwards.
        /// </summary>
        public void Render()
        {
            var saveColor = GUI.color;
            var color = GUI.color;
            color.a *= 2;
            GUI.color = color;
            var lastEnabled = GUI.enabled;
            GUI.enabled = false;
            GUI.TextField(valueRect, ValueStr, valueStyle.Internal);
            GUI.Label(labelRect, LabelText, labelStyle.Internal);
            GUI.enabled = lastEnabled;
            GUI.color = saveColor;
        }
    }

    /// <summary>
    /// Per-measurement numbers in absolute units; each stays null, shown as an empty box, until a
    /// reading or graph event supplies it.
    /// </summary>
    class MeasurementStatistic
    {
        public float? baseline, min, max, average;
    }
}
