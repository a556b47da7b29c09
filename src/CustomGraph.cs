/*
 * Builds a set of line graphs from an array of configs and shows one of them at a time, chosen
 * from a dropdown button that also offers a Hide entry. It works either live, reading from
 * SVClient.instance, or in session review, reading from a playback data provider and control. Each
 * constructor creates the graphs with CreateGraphs and drops those that cannot run. It then makes
 * the first graph active, builds the button, and restores the active graph and visibility from
 * ActiveUser properties keyed by name. Layout clears NeedsLayout, which other methods set whenever
 * the arrangement changes, and PassUpdate and PassOnGUI handle per-frame work. In live mode Start
 * and Stop subscribe and unsubscribe the BVP value cells and heart-beat comments, while in review
 * a private stopwatch follows the playback position and feeds those cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TeldeTix.SessionPlayback;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;

public class CustomGraph
{
    /// <summary>
    /// Chooses how the BVP secondary graph is set up: PerBeat shows heart-rate measurements with
    /// beat comments, and OverTime shows amplitude measurements.
    /// </summary>
    public enum BVPGraphType
    {
        PerBeat,
        OverTime
    }

    /// <summary>
    /// Immutable per-graph settings; FlipYAxis and WithGraphNamePostfix return modified copies
    /// rather than changing this value.
    /// </summary>
    public struct GraphConfig
    {
        public readonly MultiUserGraphConfig.Type type;
        public readonly bool yAxisFlipped;
        /// <summary>
        /// Appended to the graph label in the dropdown, in the title and in the saved ActiveGraph
        /// property, so two graphs of one type can be told apart.
        /// </summary>
        public readonly string graphNamePostfix;

        private GraphConfig(MultiUserGraphConfig.Type type,bool yAxisFlipped,string graphNamePostfix)
        {
            this.type = type;
            this.yAxisFlipped = yAxisFlipped;
            // A null postfix becomes "" so label concatenations yield just the label.
            this.graphNamePostfix = graphNamePostfix ?? "";
        }

        public GraphConfig(MultiUserGraphConfig.Type type) :this(type,false,"")
        {
            
        }

        /// <summary>
        /// Lets a configs array be written with plain Type values, which get an unflipped axis and
        /// no postfix.
        /// </summary>
        public static implicit operator GraphConfig(MultiUserGraphConfig.Type type)
        {
            return new GraphConfig(type);
        }

        public GraphConfig FlipYAxis()
        {
            return new GraphConfig(this.type, true, this.graphNamePostfix);
        }

        public GraphConfig WithGraphNamePostfix(string graphNamePostfix)
        {
            return new GraphConfig(this.type, this.yAxisFlipped, graphNamePostfix);
        }
    }

    private readonly BVPGraphType bvpGraphType;
    private DropdownListButton selectionButton;
    /// <summary>
    /// The item whose graph is currently shown; it stays null when no graph could run.
    /// </summary>
    private Item activeItem;
    private List<Item> items;
    private MultiLineGraph bvpGraph;
    /// <summary>
    /// Applying the BVP zoom is deferred to the next PassUpdate; this is set on creation and again
    /// on Reset.
    /// </summary>
    private bool needSetBVPGraphZoomLevel;
    /// <summary>
    /// Index i of this array and the next one matches value cell i, labelled "User i+1" when there
    /// are several cells.
    /// </summary>
    private readonly string[] HeartRateMeasurmentID = { "WDHRS", "WDHRS_D2" };
    private readonly string[] BVPAmplitudeMeasurmentID = { "WDZ17", "WDZ17_D2" };
    private string name = string.Empty;
    /// <summary>
    /// Starts empty and is rebuilt in PassUpdate whenever its length differs from
    /// bvpGraph.CurrentValueBarsCount.
    /// </summary>
    private DisplayCell[] bvpGraphValueBars = new DisplayCell[]{ };
    /// <summary>
    /// Data of the dropdown's Hide entry; it is recognised by reference and has no graph.
    /// </summary>
    private readonly Item selectionButtonItemHideGraph = new Item();
    
    private readonly ISessionPlaybackDataProvider playbackDataProvider;
    private readonly ISessionPlaybackControl playbackControl;
    private readonly SVSession session;
    /// <summary>
    /// This object's own pause flag, kept apart from the playback control's pause state; IsPaused
    /// combines the two.
    /// </summary>
    private bool isPaused;
    private TeldeTix.Diagnostics.StopWatch playbackTimer;

    /// <summary>
    /// Created on first use with Pause applied in the Also call, so review time does not advance
    /// until something resumes it.
    /// </summary>
    private TeldeTix.Diagnostics.StopWatch PlaybackTimer => playbackTimer ?? (playbackTimer = new TeldeTix.Diagnostics.StopWatch().Also(x => x.Pause()));

    /// <summary>
    /// Review constructor. Graphs must exist before the first item is chosen, and prefs may then
    /// change that choice. The forced position sync places the stopwatch at the control's current
    /// position before the handlers are attached, and the final Pause leaves graphs and timer
    /// paused. usingTemperature is only ever set to true here, never back to false.
    /// </summary>
    public CustomGraph(GraphConfig[] configs,string name, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session, ref bool usingTemperature, BVPGraphType bvpGraphType = BVPGraphType.PerBeat)
    {
        this.playbackDataProvider = playbackDataProvider;
        this.playbackControl = playbackControl;
        this.session = session;
        this.name = name;
        this.bvpGraphType = bvpGraphType;

        CreateGraphs(configs, ref usingTemperature);

        if (items.Count > 0)
        {
            activeItem = items[0];
            activeItem.graph.Visible = true;
            CreateGraphSelectionButton();
        }

        LoadPrefs();

        OnPlaybackPositionChange(playbackControl.PlaybackPosition, 
        true);
        playbackControl.PlaybackPositionChanged+=OnPlaybackPositionChange;
        playbackControl.PauseStateChanged+=OnPlaybackPauseStateChange;

        Pause();
    }

    /// <summary>
    /// Live constructor; provider, control and session stay null, so graphs read from
    /// SVClient.instance and do not run until Start.
    /// </summary>
    public CustomGraph(GraphConfig[] configs, string name, ref bool usingTemperature, BVPGraphType bvpGraphType = BVPGraphType.PerBeat)
    {
        this.name = name;
        this.bvpGraphType = bvpGraphType;

        CreateGraphs(configs, ref usingTemperature);

        if (items.Count > 0)
        {
            activeItem = items[0];
            activeItem.graph.Visible = true;
            CreateGraphSelectionButton();
        }

        LoadPrefs();
    }

    /// <summary>
    /// Write-only and forwarded to the button; it does nothing when no graph could run.
    /// </summary>
    public bool AcceptUserInput
    {
        set
        {
            if (selectionButton != null)
            {
                selectionButton.AcceptsUserInput = value;
            }
        }
    }

    /// <summary>
    /// For each config this builds a MultiUserGraphConfig from the provider or the live device,
    /// adjusts it, creates the graph, and keeps it only if it can run.
    /// </summary>
    private void CreateGraphs(GraphConfig[] configs, ref bool usingTemperature)
    {
        items = new List<Item>();

        var is_gp8_available_in_live_mode = false;
        var is_temperature_available_in_live_mode = false;
        var is_respiration_available_in_live_mode = false;
        // With a session only GP8 presence is checked, so temperature and respiration stay false;
        // in review without a session all three flags stay false.
        if (session != null)
        {
            is_gp8_available_in_live_mode = session.DeviceExists("GP8");
        }
        else if(playbackDataProvider == null && SVClient.instance != null)
        {
            is_gp8_available_in_live_mode = SVClient.instance.IsConnected() && SVClient.instance.DeviceExists("GP8");
            is_temperature_available_in_live_mode = is_gp8_available_in_live_mode ||  SVClient.instance.FeedbackClassAvailable("Temp");
            is_respiration_available_in_live_mode = is_gp8_available_in_live_mode || SVClient.instance.FeedbackClassAvailable("Respiration");
        }

        var liveSensorTypes = AvailableLiveSensorTypes.Collect(SVClient.instance);

        foreach (var config in configs)
        {
            var graphConfig = (playbackDataProvider != null?
                MultiUserGraphConfig.Get(config.type, playbackDataProvider,session).Value : 
                MultiUserGraphConfig.Get(config.type,SVClient.instance.GenericDevice).Value);

            if (playbackDataProvider != null)
            {
                // The collected live sensor types are passed to the filter that strips lines not
                // allowed in review; a config left with no lines gets no graph.
                MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref graphConfig,playbackDataProvider,liveSensorTypes);
                if (graphConfig.Lines.Length == 0)
                {
                    continue;
                }
            }

            // These settings apply to every graph, and the BVP branch below overrides some of
            // them.
            graphConfig.LineCurrentValueTextBarFlags = MultiLineGraph.LineConfig.CurrentValueTextBarFlag.All;
            graphConfig.AutoAddsPauseMarkers = true;
            graphConfig.HasToggleAutoRangeButton = false;
            graphConfig.AutoAdjustsYAxisRange = true;
            graphConfig.HasYAxisControls = false;

            if (config.type == MultiUserGraphConfig.Type.BVPSecondary)
            {
                graphConfig.LineCurrentValueTextBarFlags = MultiLineGraph.LineConfig.CurrentValueTextBarFlag.ShowBackground;
                graphConfig.XAxisMinRange = null;
                // For BVP the x axis length is fixed at 300, and the y range depends on whether a
                // GP8 device is present.
                graphConfig.XAxisLength = 300f;
                graphConfig.YAxisRange = is_gp8_available_in_live_mode ?
                    new TeldeTix.Math.Range(1900f,2000f) : 
                    new TeldeTix.Math.Range(900f,1000f);

                switch (bvpGraphType)
                {
                    case BVPGraphType.PerBeat:
                        graphConfig.Label += " (per beat)";
                        graphConfig.LineWidth = 3;
                        graphConfig.AutoAddsPauseMarkers = false;
                        // The minimum x range was cleared above, so only PerBeat ends up with one.
                        graphConfig.XAxisMinRange = 10;
                        break;
                    case BVPGraphType.OverTime:
                        graphConfig.Label += " (over time)";
                        break;
                }
            }

            bool isTemperatureGraph = config.type == MultiUserGraphConfig.Type.TemperatureCelsiusSecondary || config.type == MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary;
            graphConfig.YAxisFlipped = config.yAxisFlipped;

            // In review with OverTime, markers are disallowed on every line of the BVP graph.
            if (playbackDataProvider != null && config.type == MultiUserGraphConfig.Type.BVPSecondary && bvpGraphType != BVPGraphType.PerBeat)
            {
                for (int i = 0; i < graphConfig.Lines.Length; i++)
                {
                    graphConfig.Lines[i].Markers = LineGraphTraining.GraphLine.Markers.NotAllowed;
                }
            }

            graphConfig.AllowComments = true;

            var graph = playbackDataProvider != null ?
                MultiLineGraph.Create(playbackDataProvider, playbackControl, graphConfig) :
                MultiLineGraph.Create(SVClient.instance.GenericDevice, graphConfig);

            // A graph that reports it cannot run is still kept for temperature, respiration or EMG
            // when live availability allows it; EMG additionally requires that there is no
            // session.
            bool canRun = graph.CanRun;
            if (!canRun)
            {
                if (isTemperatureGraph)
                {
                    canRun = is_temperature_available_in_live_mode;
                }
                else if (config.type == MultiUserGraphConfig.Type.RespirationSecondary)
                {
                    canRun = is_respiration_available_in_live_mode;
                }
                else if(config.type == MultiUserGraphConfig.Type.EMGSecondary)
                {
                    canRun = is_gp8_available_in_live_mode && session == null;
                }
            }

            if(canRun && isTemperatureGraph)
            {
                usingTemperature = true;
            }

            if (canRun)
            {
                if (config.type == MultiUserGraphConfig.Type.BVPSecondary)
                {
                    if (bvpGraphType == BVPGraphType.PerBeat)
                    {
                        // PerBeat BVP refreshes every 0.1 and reads urgent measurements with the
                        // channel's own time.
                        graph.UpdateInterval = 0.1f;
                        graph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseChannelOwnTime;
                    }

                    // If several configs are BVP secondary, the last runnable one becomes
                    // bvpGraph.
                    bvpGraph = graph;
                    needSetBVPGraphZoomLevel = true;
                }

                if (config.type == MultiUserGraphConfig.Type.EMGRawSecondary)
                {
                    // Raw EMG updates at 1/60 and uses device time for urgent readings.
                    graph.UpdateInterval = 1f/60f;
                    graph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseDeviceTime;
                }

                items.Add(new Item { graph = graph, graphConfig = config });

                // Every kept graph starts hidden; the constructor or SetActiveItem shows one.
                graph.Visible = false;
            }
            else
            {
                // Graphs that cannot run are destroyed at once and never listed.
                UnityEngine.Object.Destroy(graph.gameObject);
            }
        }
    }

    /// <summary>
    /// The Hide entry comes first, followed by one entry per item labelled with its label and
    /// postfix and carrying the item as data. Each graph's BoundsChanged is hooked so the button
    /// follows the active graph.
    /// </summary>
    private void CreateGraphSelectionButton()
    {
        selectionButton = null;

        if (items.Count > 0 && activeItem != null && activeItem.graph != null)
        {
            selectionButton = new DropdownListButton();
            selectionButton.Title = activeItem.graph.LabelText + activeItem.graphConfig.graphNamePostfix;
            selectionButton.Background = PushButton.BackgroundType.Black;
            selectionButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
            selectionButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            selectionButton.DropdownListScrollable = false;
            selectionButton.AutoFitsByHeight = false;
            selectionButton.AutoFitsByWidth = false;
            selectionButton.ButtonFontSize = 10;

            selectionButton.AddItem("Hide", selectionButtonItemHideGraph);

            foreach (var item in items)
            {
                selectionButton.AddItem(item.graph.LabelText + item.graphConfig.graphNamePostfix, item);
                item.graph.BoundsChanged += GraphBoundsChanged;
            }
        }
    }

    private void GraphBoundsChanged(IGraphSite graph)
    {
        // Bounds changes of hidden graphs are ignored.
        if (activeItem != null && graph == activeItem.graph)
        {
            ChangeButtonPosition();
        }
    }

    private void ChangeButtonPosition()
    {
        if (activeItem != null && activeItem.graph != null && selectionButton != null)
        {
            // The graph's y is flipped against the screen height, e.g. height 1080, rect y 100 and
            // height 200 give y 780, and both coordinates are rounded to whole pixels.
            var pos = new Vector2()
            {
                x = Mathf.Round(activeItem.graph.GraphRect.x),
                y = Mathf.Round(Screen.height - (activeItem.graph.GraphRect.y + activeItem.graph.GraphRect.height))
            };

            if (activeItem.graph.DrawBorder)
            {
                // When a border is drawn, the button moves one pixel on each axis so it sits
                // inside the border.
                pos += Vector2.one;
            }

            selectionButton.Position = pos;
        }
    }

    /// <summary>
    /// Positions the button, lays out every graph and not only the active one, then places the BVP
    /// value cells.
    /// </summary>
    public void Layout(Rect graphRect,float tableOfCellMaxWidth)
    {
        NeedsLayout = false;

        if (selectionButton != null && activeItem != null && activeItem.graph != null)
        {
            selectionButton.Frame = graphRect.RectToGUI();
            // The active graph reserves room the size of the button, so its own label is not drawn
            // underneath it.
            activeItem.graph.ReserveSpaceForLabel(selectionButton.Bounds.size);
        }

        foreach (var item in items)
        {
            item.graph.SetTableOfCellsMaxWidth(tableOfCellMaxWidth);
            item.graph.Layout(graphRect);
        }

        ChangeButtonPosition();

        // The cells are placed only once their count matches the graph's; after PassUpdate resizes
        // the array it sets NeedsLayout so the next call places them.
        if (bvpGraph != null && bvpGraph.CurrentValueBarsCount == bvpGraphValueBars.Length)
        {
            var cell_rects = bvpGraph.GetCurentValueBarRects();
            for (int i = 0; i < bvpGraphValueBars.Length; i++)
            {
                bvpGraphValueBars[i].Rect = cell_rects[i];
            }
        }
    }

    public void PassOnGUI()
    {
        // While hidden the button is not drawn either, so only Visible or SetVisible from outside
        // can show the graph again.
        if (!Visible) { return; }

        if (activeItem != null && activeItem.graph != null)
        {
            if (selectionButton != null)
            {
                // Unless the list is open, the button is drawn with a translucent background
                // (alpha 0.8 in the high-contrast scheme, 0.52 otherwise), and the previous colour
                // is restored after Render.
                var bgColor = selectionButton.DropdownListVisible ? null : (Color?)GUI.backgroundColor;
                if (bgColor != null)
                {
                    var c = bgColor.Value;
                    c.a = SVClient.instance.GraphColorScheme == GraphColorSchemes.SchemeType.HighContrast ? 0.8f : 0.52f;
                    GUI.backgroundColor = c;
                }

                var activeListItem = selectionButton.Render().AsActiveItem();

                if (bgColor != null)
                {
                    GUI.backgroundColor = bgColor.Value;
                }
                
                if (activeListItem != null)
                {
                    var button = (Item)activeListItem;

                    // Choosing Hide hides the graph; choosing a different item switches to it, and
                    // choosing the current one does nothing.
                    if (selectionButtonItemHideGraph == button)
                    {
                        Visible = false;
                    }
                    else if (activeItem != button)
                    {
                        SetActiveItem((Item)activeListItem);
                    }
                }
            }

            // Value cells are drawn only while the BVP graph is the active one and is running.
            if (activeItem.graph == bvpGraph && bvpGraph.IsRunning)
            {
                foreach (var cell in bvpGraphValueBars)
                {
                    cell.OnGUI();
                }
            }
        }
    }

    public void PassUpdate()
    {
        // During unpaused review the stopwatch's own time is fed back with force, which refreshes
        // the value cells every frame.
        if (playbackDataProvider != null && !IsPaused)
        {
            OnPlaybackPositionChange(PlaybackTimer.Time, true);
        }

        if (needSetBVPGraphZoomLevel)
        {
            if (bvpGraph != null)
            {
                // The zoom is applied between turning external x-axis control on and off, leaving
                // it off afterwards; PerBeat uses 0.35 and OverTime uses 0.
                bvpGraph.ControllXAxisExternally = true;

                switch (bvpGraphType)
                {
                    case BVPGraphType.PerBeat:
                        bvpGraph.SetXAxisZoomLevelExternally(0.35f); break;
                    case BVPGraphType.OverTime:
                        bvpGraph.SetXAxisZoomLevelExternally(0f); break;
                }
                
                bvpGraph.ControllXAxisExternally = false;
            }

            needSetBVPGraphZoomLevel = false;
        }

        // The cells are rebuilt whenever the graph's bar count changes, in review as well as live,
        // as long as SVClient.instance exists.
        if (SVClient.instance != null && bvpGraph != null && bvpGraph.CurrentValueBarsCount != bvpGraphValueBars.Length)
        {
            bvpGraphValueBars = new DisplayCell[bvpGraph.CurrentValueBarsCount];

            for (int i = 0; i < bvpGraphValueBars.Length; i++)
            {
                string tag = string.Empty;
                switch (bvpGraphType)
                {
                    case BVPGraphType.PerBeat:
                        tag = "bpm"; break;
                    case BVPGraphType.OverTime:
                        tag = "BVP\nAmplitude"; break;
                }

                // With two PerBeat bars the titles become "User 1,\nbpm" and "User 2,\nbpm"; a
                // single bar gets just the tag.
                var cell = new DisplayCell(bvpGraphValueBars.Length > 1 ? 
                    string.Concat("User ", (i + 1).ToString(), ",\n", tag) : 
                    tag, 
                    "",
                    DisplayCell.Flags.ReserveSpaceForButton);

                // Cells show whole numbers and start at 0 until a value arrives.
                cell.FixedFractionDigitCount = 0;
                cell.NumericValue = 0;
                cell.Active = true;
                bvpGraphValueBars[i] = cell;
            }

            NeedsLayout = true;
        }
    }

    /// <summary>
    /// Hides the previous graph, shows the new one, retitles the button and stores the choice under
    /// name plus "ActiveGraph"; unlike SavePrefs it does not check whether name is empty.
    /// </summary>
    private void SetActiveItem(Item item)
    {
        if (activeItem != null && activeItem.graph != null)
        {
            activeItem.graph.Visible = false;
        }

        activeItem = item;

        if (activeItem != null && activeItem.graph != null)
        {
            activeItem.graph.Visible = true;

            if (selectionButton != null)
            {
                selectionButton.Title = activeItem.graph.LabelText + activeItem.graphConfig.graphNamePostfix;
            }

            if (ActiveUser.instance != null)
            {
                ActiveUser.instance.SetProperty(name + "ActiveGraph", activeItem.graph.LabelText + activeItem.graphConfig.graphNamePostfix);
            }
        }

        NeedsLayout = true;
    }

    /// <summary>
    /// Urgent-measurement callback. The measurement's position in the id list selects the cell,
    /// e.g. the second id fills cell 1, and ids without a matching cell are ignored; component 0 of
    /// the channel value is shown.
    /// </summary>
    private void SetBVPBarNumericValue(Measurement measurement, TeldeTix.Data.IDataChannel dataChannel)
    {
        var ids = GetBVPValueMeasurments();
        for (int i = 0; i < ids.Length; i++)
        {
            if (measurement.Id == ids[i])
            {
                if (i >= bvpGraphValueBars.Length) { break; }
                bvpGraphValueBars[i].NumericValue = dataChannel.Value.Get(0);
                break;
            }
        }
    }

    private void OnHeartBeat(float interBeatInterval, float timeStamp, string measurementId)
    {
        // Converts the interval to a rate as 60 divided by it, e.g. 0.8 gives 75.
        int hRValue = Mathf.RoundToInt(60 / interBeatInterval);
        // The comment is added at the beat's timestamp only while the graph is running, unpaused
        // and receiving data.
        if (bvpGraph != null && bvpGraph.IsRunning && !bvpGraph.IsPaused && bvpGraph.IsReceivingData)
        {
            bvpGraph.AddComment(hRValue.ToString(), timeStamp);
        }
    }

    private string[] GetBVPValueMeasurments()
    {
        string[] ids = null;

        switch (bvpGraphType)
        {
            case BVPGraphType.PerBeat:
                ids = HeartRateMeasurmentID;
                break;
            case BVPGraphType.OverTime:
                ids = BVPAmplitudeMeasurmentID;
                break;
            // Not reached for the two defined values; it yields an empty list, so no cells are
            // fed.
            default:
                ids = new string[] { };
                break;
        }

        return ids;
    }

    /// <summary>
    /// Live only: runs every graph from startTime, then subscribes the value cells and, for
    /// PerBeat, the heart-beat comments.
    /// </summary>
    public void Start(float startTime = 0)
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Start method not supported in session review mode");
            return;
        }

        foreach (var item in items)
        {
            item.graph.Run(startTime);
        }

        if (SVClient.instance != null && bvpGraph != null)
        {
            var ids = GetBVPValueMeasurments();
            for (int i = 0; i < ids.Length; i++)
            {
                SVClient.instance.SubscribeToUrgentMeasurement(ids[i], this.SetBVPBarNumericValue);
            }
            if (bvpGraphType == BVPGraphType.PerBeat)
            {
                SVClient.instance.HeartBeatEventHandler += this.OnHeartBeat;
            }
        }

        NeedsLayout = true;
    }

    /// <summary>
    /// Live only. Stop also unsubscribes, then every graph is cleared and the BVP zoom is
    /// re-applied on the next PassUpdate; graphs are not restarted here.
    /// </summary>
    public void Reset()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        Stop();

        foreach (var item in items)
        {
            item.graph.ResetAll();
        }

        if (bvpGraph != null)
        {
            needSetBVPGraphZoomLevel = true;
        }

        NeedsLayout = true;
    }

    /// <summary>
    /// Live only; it mirrors Start by removing the same measurement subscriptions and heart-beat
    /// handler.
    /// </summary>
    public void Stop()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return;
        }

        foreach (var item in items)
        {
            item.graph.Stop();
        }

        if (SVClient.instance != null && bvpGraph != null)
        {
            var ids = GetBVPValueMeasurments();
            for (int i = 0; i < ids.Length; i++)
            {
                SVClient.instance.UnsubscribeToUrgentMeasurement(ids[i], this.SetBVPBarNumericValue);
            }
            if (bvpGraphType == BVPGraphType.PerBeat)
            {
                SVClient.instance.HeartBeatEventHandler -= this.OnHeartBeat;
            }
        }
    }

    public void Pause()
    {
        // Repeated calls are ignored; in review the stopwatch is paused along with the graphs.
        if (isPaused) { return; }
        isPaused = true;

        if (playbackDataProvider != null)
        {
            PlaybackTimer.Pause();
        }

        foreach (var item in items)
        {
            item.graph.Pause();
        }
    }

    public void Resume()
    {
        if (!isPaused) { return; }
        isPaused = false;

        if (playbackDataProvider != null)
        {
            // The stopwatch resumes only if the playback control is not paused as well, so review
            // time stays frozen while either source is paused.
            if (playbackControl == null || !playbackControl.IsPlaybackPaused)
            {
                PlaybackTimer.Resume();
            }
        }

        foreach (var item in items)
        {
            item.graph.Resume();
        }
    }

    /// <summary>
    /// The same text goes to every graph, hidden ones included, with -1 passed as the time.
    /// </summary>
    public void AddComment(string commentText)
    {
        foreach (var item in items)
        {
            item.graph.AddComment(commentText, -1f);
        }
    }

    /// <summary>
    /// Detaches the playback handlers, destroys each graph's GameObject and empties the lists,
    /// leaving the object with no graphs.
    /// </summary>
    public void Destroy()
    {
        if (playbackControl != null)
        {
            playbackControl.PlaybackPositionChanged-=OnPlaybackPositionChange;
            playbackControl.PauseStateChanged-=OnPlaybackPauseStateChange;
        }

        foreach (var item in items)
        {
            UnityEngine.Object.Destroy(item.graph.gameObject);
        }
        bvpGraphValueBars = new DisplayCell[] { };
        items.Clear();
        bvpGraph = null;
    }

    /// <summary>
    /// Write-only; it sets GUIEnabled on every graph.
    /// </summary>
    public bool Enabled
    {
        set
        {
            foreach (var item in items)
            {
                item.graph.GUIEnabled = value;
            }
        }
    }

    public bool Visible
    {
        // Reads false when there is no active graph.
        get { return activeItem != null && activeItem.graph != null && activeItem.graph.Visible; }
        set { SetVisible(value); }
    }

    /// <summary>
    /// The graph and button change only when the state actually differs, but with savePref the
    /// visibility is stored as 1 or 0 whenever ActiveUser exists.
    /// </summary>
    public void SetVisible(bool visible,bool savePref = true)
    {
        if (activeItem != null && activeItem.graph != null && activeItem.graph.Visible != visible)
        {
            activeItem.graph.Visible = visible;
            selectionButton.Visible = visible;

            NeedsLayout = true;
        }

        if (savePref && ActiveUser.instance != null)
        {
            ActiveUser.instance.SetProperty(name + "Visibility", Visible ? 1 : 0);
        }
    }

    public bool NeedsLayout { get; private set; }

    /// <summary>
    /// Finds the list entry whose data is the Hide sentinel by reference and shows or hides that
    /// entry.
    /// </summary>
    public void SetHideItemVisible(bool isVisible)
    {
        if (selectionButton != null)
        {
            for (int i = 0; i < selectionButton.ListItemCount; i++)
            {
                var item = selectionButton.GetListItemAt(i);
                if (item.Data == selectionButtonItemHideGraph)
                {
                    item.Visible = isVisible;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Needs a non-empty name and an ActiveUser. A stored graph name selects the first item whose
    /// label and postfix match, and an unknown name keeps the current item.
    /// </summary>
    private void LoadPrefs()
    {
        if (string.IsNullOrEmpty(this.name)) { return; }
        if (ActiveUser.instance == null) { return; }

        string graphName = string.Empty;
        if (ActiveUser.instance.GetProperty(this.name + "ActiveGraph", ref graphName))
        {
            var item = items.Where(i => i.graph.LabelText + i.graphConfig.graphNamePostfix == graphName).FirstOrDefault();
            if (item != null)
            {
                SetActiveItem(item);
            }
        }

        int visibility = 1;
        if (ActiveUser.instance.GetProperty(this.name + "Visibility", ref visibility))
        {
            // Only 1 means visible; any other stored number hides the graph.
            Visible = visibility == 1;
        }

        // Writes the resulting state back, so both properties exist after the first load.
        SavePrefs();
    }

    private void SavePrefs()
    {
        if (string.IsNullOrEmpty(this.name)) { return; }
        if (ActiveUser.instance == null) { return; }

        if (activeItem != null && activeItem.graph != null)
        {
            ActiveUser.instance.SetProperty(this.name + "ActiveGraph", activeItem.graph.LabelText + activeItem.graphConfig.graphNamePostfix);
        }

        ActiveUser.instance.SetProperty(this.name + "Visibility", Visible ? 1 : 0);
    }

    #region session playback

    /// <summary>
    /// For each BVP id with a matching cell, reads the scalar value at stopwatch time. Opacity is 1
    /// for a real value and 0.5 when the value is unset or assumed, and an unset value keeps the
    /// previous number.
    /// </summary>
    private void OnPlaybackPositionChange()
    {
        var ids = GetBVPValueMeasurments();
        for (int i = 0; i < ids.Length; i++)
        {
            if (i >= bvpGraphValueBars.Length) { break; }

            bool assumed;
            var value = LineGraphTraining.GetScalarDataChannelValue(playbackDataProvider, ids[i], PlaybackTimer.Time, out assumed);

            bvpGraphValueBars[i].ValueOpacity = (value.IsSet && !assumed) ? 1 : 0.5f;
            if (value.IsSet)
            {
                bvpGraphValueBars[i].NumericValue = value.Get(0); 
            }
        }
    }

    private void OnPlaybackPositionChange(float currentTime, bool force = false)
    {
        // Without timestamps nothing happens and the stopwatch keeps its time.
        if (playbackDataProvider.TimeStamps.Count == 0) { return; }

        var firstTime = playbackDataProvider.TimeStamps[0];
        // The position is clamped to the recorded span, e.g. timestamps 2 to 60 with a position of
        // 75 give 60.
        if (currentTime < firstTime) { currentTime = firstTime; }

        var lastTime = playbackDataProvider.TimeStamps[playbackDataProvider.TimeStamps.Count - 1];
        if (currentTime > lastTime) { currentTime = lastTime; }

        if (force || !Mathf.Approximately(currentTime, this.PlaybackTimer.Time))
        {
            // The stopwatch restarts at the clamped time and is paused again if it was paused
            // before, so seeking does not unpause it.
            var wasPaused = PlaybackTimer.IsPaused;
            PlaybackTimer.Start(currentTime);
            if (wasPaused)
            {
                PlaybackTimer.Pause();
            }

            OnPlaybackPositionChange();
        }
    }

    /// <summary>
    /// Handler for the control's position events; it is not forced, so a position equal to the
    /// current time is ignored.
    /// </summary>
    private void OnPlaybackPositionChange(ISessionPlaybackControl playbackControl)
    {
        OnPlaybackPositionChange(playbackControl.PlaybackPosition);
    }

    /// <summary>
    /// True when either this object or the playback control is paused.
    /// </summary>
    public bool IsPaused => isPaused || (playbackControl != null && playbackControl.IsPlaybackPaused);

    private void OnPlaybackPauseStateChange(ISessionPlaybackControl playbackControl)
    {
        // The stopwatch pauses with the control but resumes only if this object is not paused
        // itself.
        if (playbackControl.IsPlaybackPaused)
        {
            PlaybackTimer.Pause();
        }
        else if (!isPaused)
        {
            PlaybackTimer.Resume();
        }
    }
    #endregion

    /// <summary>
    /// Pairs a created graph with the config it came from; instances are compared by reference in
    /// the dropdown.
    /// </summary>
    private sealed class Item
    {
        public MultiLineGraph graph;
        public GraphConfig graphConfig;
    }
}
