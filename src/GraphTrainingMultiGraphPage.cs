/*
 * Hosts several graph sites on one training page and shows one of them at a time. With more than
 * one graph, a dropdown lets the user switch between them. Configure installs the graph set, makes
 * the first graph active, builds the dropdown, lays out the page and reports the selection. Start,
 * Pause, Resume, Stop and Reset first go through the base page and then reach every graph that
 * implements IRunnableGraph. Tri-state aggregate properties then decide whether to run the graphs
 * now, retry on a later frame through _delayedGraphCommand, or reset graphs that stopped
 * themselves. When a playback data provider is supplied, the page starts paused and refuses Reset
 * and Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionPlayback;

public class GraphTrainingMultiGraphPage : GraphTrainingPageBase
{
    /// <summary>
    /// Reads the graphs from the current config. The value is null until Configure receives a
    /// non-empty sequence, and again after DestroyGraphs or Destroy, so every loop over it checks
    /// for null first.
    /// </summary>
    protected IEnumerable<GraphSite> Graphs
    {
        get
        {
            return _config.Graphs;
        }
    }
    protected float GraphSpacingPercent
    {
        get
        {
            return _config.GraphSpacingPercent;
        }
    }
    private GraphSite _activeGraph;
    private DropdownListButton _graphSelectionButton;
    /// <summary>
    /// Set to Run when RunGraphs finds a graph that cannot run yet. PassUpdate then retries every
    /// frame until the run succeeds. Configure, StopGraphs and ResetGraphs clear it.
    /// </summary>
    private DelayedGraphCommand _delayedGraphCommand = DelayedGraphCommand.None;
    private enum DelayedGraphCommand
    {
        None,
        Run,
    }
    /// <summary>
    /// Null when the page is built with the parameterless constructor. When set, it switches the
    /// page into session review mode: Start does not run the graphs, Reset and Stop are refused,
    /// and pausing skips the running check.
    /// </summary>
    readonly private ISessionPlaybackDataProvider _playbackDataProvider = null;
    protected ISessionPlaybackDataProvider PlaybackDataProvider
    {
        get
        {
            return _playbackDataProvider;
        }
    }

    /// <summary>
    /// Default comes from the private constructor and has no graphs and 0.02 spacing. A
    /// parameterless new ConfigSettings(), as used in Destroy, gives 0 spacing instead.
    /// </summary>
    protected struct ConfigSettings
    {
        public static readonly ConfigSettings Default = new ConfigSettings(true);
        /// <summary>
        /// Copies the Graphs reference, so the copy shares the same sequence rather than a cloned
        /// list.
        /// </summary>
        public ConfigSettings(ConfigSettings other) : this()
        {
            Graphs = other.Graphs;
            GraphSpacingPercent = other.GraphSpacingPercent;
        }

        /// <summary>
        /// The argument is not read; it only gives this constructor a signature distinct from the
        /// parameterless struct constructor.
        /// </summary>
        private ConfigSettings(Boolean isDefault) : this()
        {
            Graphs = null;
            GraphSpacingPercent = 0.02f;
        }

        public IEnumerable<GraphSite> Graphs { get; set; }
        public Single GraphSpacingPercent { get; set; }
    }

    private ConfigSettings _config = ConfigSettings.Default;

    public GraphTrainingMultiGraphPage()
    {
    }

    public GraphTrainingMultiGraphPage(ISessionPlaybackDataProvider playbackDataProvider)
        : base(true)
    {
        _playbackDataProvider = playbackDataProvider;
    }

    /// <summary>
    /// In review mode the page is started and paused at once. Start skips RunGraphs here, and
    /// PauseGraphs pauses every runnable graph without checking whether they run.
    /// </summary>
    protected override void OnInitialize()
    {
        if (_playbackDataProvider != null)
        {
            Start();
            Pause();
        }
    }

    /// <summary>
    /// Clears the active graph, the dropdown and any pending run before applying the new config, so
    /// nothing from a previous graph set survives.
    /// </summary>
    protected void Configure(ConfigSettings config)
    {
        _config = config;
        _activeGraph = null;
        _graphSelectionButton = null;
        _delayedGraphCommand = DelayedGraphCommand.None;

        if (Graphs == null)
        {
            return;
        }

        var graphCount = Graphs.Count();
        
        if (graphCount == 0)
        {
            // An empty sequence is stored as null so the null checks elsewhere also cover the
            // empty case.
            _config.Graphs = null;
            return;
        }

        _activeGraph = Graphs.First();
        _activeGraph.Visible = true;
        
        // A single graph gets no dropdown and simply stays visible.
        if (graphCount > 1)
        {
            _graphSelectionButton = new DropdownListButton();

            _graphSelectionButton.Title = _activeGraph.LabelText;
            _graphSelectionButton.Background = PushButton.BackgroundType.Black;
            _graphSelectionButton.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
            _graphSelectionButton.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            _graphSelectionButton.DropdownListScrollable = false;
            _graphSelectionButton.AutoFitsByHeight = false;
            _graphSelectionButton.AutoFitsByWidth = false;
            _graphSelectionButton.ButtonFontSize = 14;
            
            foreach (var graph in Graphs)
            {
                // Each graph is its own item value, which lets PassOnGUIPage cast the chosen item
                // back to a GraphSite. Every graph except the first is hidden.
                _graphSelectionButton.AddItem(graph.LabelText, graph);
                
                if (graph != _activeGraph)
                {
                    graph.Visible = false;
                }
            }

            // Copies the page's current input setting; later changes arrive through
            // OnAcceptUserInputPropertyChange.
            _graphSelectionButton.AcceptsUserInput = AcceptUserInput;
        }
        
        // Layout is skipped while the content area has no height.
        if (contentRect.height > 0)
        {
            LayoutPage();
        }

        // Called even with one graph, so subclasses always hear about the initial selection.
        OnGraphSelected(_activeGraph);
    }

    protected override void OnAcceptUserInputPropertyChange()
    {
        if (_graphSelectionButton != null)
        {
            _graphSelectionButton.AcceptsUserInput = AcceptUserInput;
        }
    }

    protected override void PassOnGUIPage()
    {
        if (_graphSelectionButton != null)
        {
            var oldEnabled = GUI.enabled;

            // The dropdown stays usable during playback, or while the client is connected and
            // reports either named device, whatever GUI.enabled was before. The previous value is
            // restored right after rendering.
            var hasActiveDevice = _playbackDataProvider != null ||
                (SVClient.instance != null && SVClient.instance.IsConnected() &&
                (SVClient.instance.DeviceExists("GP8") || SVClient.instance.DeviceExists("IFEEL")));

            if (hasActiveDevice)
            {
                GUI.enabled = true;
            }

            var selectionItem = _graphSelectionButton.Render().AsActiveItem();

            if (hasActiveDevice)
            {
                GUI.enabled = oldEnabled;
            }

            // A non-null render result is taken as the chosen graph; ActivateGraph ignores it if
            // that graph is already active.
            if (selectionItem != null)
            {
                ActivateGraph(selectionItem as GraphSite);
            }
        }
    }
    
    /// <summary>
    /// AllGraphsCanRun is null when no graph is runnable, and then nothing happens. False defers
    /// the run. True runs every graph at CurrentTime. For example, with CanRun values true and
    /// false on two runnable graphs, the run is deferred and retried on the next PassUpdate.
    /// </summary>
    private void RunGraphs()
    {
        if (Graphs == null)
        {
            return;
        }
        
        if (!AllGraphsCanRun.HasValue)
        {
            return;
        }

        if (!AllGraphsCanRun.Value)
        {
            if (_delayedGraphCommand == DelayedGraphCommand.None)
            {
                //HACK - calling Run on a graph in the same frame as it was reset can be problematic
                _delayedGraphCommand = DelayedGraphCommand.Run;
            }
            
            return;
        }
        
        foreach (var graph in Graphs)
        {
            RunGraph(graph, CurrentTime);
        }

        // If any runnable graph still reports it is not running after Run, all graphs are reset so
        // they can start on the next frame.
        if (AllGraphsRunning.HasValue)
        {
            if (!AllGraphsRunning.Value)
            {
                //HACK - GraphSeries likes to stop itself, so reset the series to its initial values to restart it next frame
                ResetGraphs();
            }
        }
        
        if (_delayedGraphCommand == DelayedGraphCommand.Run)
        {
            _delayedGraphCommand = DelayedGraphCommand.None;
        }
    }
    
    /// <summary>
    /// Runnable graphs are stopped; graphs without IRunnableGraph are reset instead.
    /// </summary>
    private void StopGraphs()
    {
        if (Graphs == null)
        {
            return;
        }

        _delayedGraphCommand = DelayedGraphCommand.None;
        
        foreach (var graph in Graphs)
        {
            var runnableGraph = graph as IRunnableGraph;
            
            if (runnableGraph != null)
            {
                runnableGraph.Stop();
            }
            else
            {
                graph.ResetAll();
            }
        }
    }

    private void ResetGraphs()
    {
        if (Graphs == null)
        {
            return;
        }

        _delayedGraphCommand = DelayedGraphCommand.None;
        
        foreach (var graph in Graphs)
        {
            graph.ResetAll();
        }
    }
    
    /// <summary>
    /// Per-frame work here is limited to retrying a deferred run.
    /// </summary>
    public override void PassUpdate()
    {
        if (_delayedGraphCommand == DelayedGraphCommand.Run)
        {
            RunGraphs();
        }
    }

    public override bool Start(float startTime = 0)
    {
        if (!base.Start(startTime))
        {
            return false;
        }

        // Only in live mode are the graphs run when the page starts.
        if (_playbackDataProvider == null)
        {
            RunGraphs();
        }
        
        return true;
    }

    public override void Reset()
    {
        if (_playbackDataProvider != null)
        {
            // Returns before base.Reset, so in review mode neither the page nor the graphs change.
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        base.Reset();

        ResetGraphs();
    }

    public override Boolean Stop()
    {
        if (_playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        if (!base.Stop())
        {
            return false;
        }

        StopGraphs();
        
        return true;
    }
    
    private void PauseGraphs()
    {
        // In live mode the pause is skipped unless GraphsRunning is exactly true; both null and
        // false skip it. Reading GraphsRunning can itself reset the graphs.
        if (Graphs == null || (_playbackDataProvider == null && GraphsRunning != true))
        {
            return;
        }
        
        foreach (var graph in Graphs)
        {
            PauseGraph(graph);
        }
        
        // In live mode, if any runnable graph failed to report paused, every graph is reset.
        if (_playbackDataProvider == null)
        {
            if (AllGraphsPaused.HasValue)
            {
                if (!AllGraphsPaused.Value)
                {
                    //HACK - GraphSeries likes to stop itself, so reset the series to its initial values to restart it next frame
                    ResetGraphs();
                }
            }
        }
    }
    
    public override bool Pause()
    {
        if (!base.Pause())
        {
            return false;
        }

        PauseGraphs();
        
        return true;
    }

    private void ResumeGraphs()
    {
        // Same guard as PauseGraphs: in live mode graphs are resumed only when GraphsRunning is
        // true.
        if (Graphs == null || (_playbackDataProvider == null && GraphsRunning != true))
        {
            return;
        }
        
        foreach (var graph in Graphs)
        {
            ResumeGraph(graph);
        }
        
        // If any runnable graph still reports paused after Resume, every graph is reset.
        if (_playbackDataProvider == null)
        {
            if (AllGraphsResumed.HasValue)
            {
                if (!AllGraphsResumed.Value)
                {
                    //HACK - GraphSeries likes to stop itself, so reset the series to its initial values to restart it next frame
                    ResetGraphs();
                }
            }
        }
    }
    
    public override bool Resume()
    {
        if (!base.Resume())
        {
            return false;
        }

        ResumeGraphs();
        
        return true;
    }
    
    public override void PassOnPostRenderPage() 
    {
    }
    
    /// <summary>
    /// Destroys each graph's GameObject, then clears the graph list so later loops skip.
    /// </summary>
    protected void DestroyGraphs()
    {
        if (Graphs == null)
        {
            return;
        }
        
        foreach (var graph in Graphs)
        {
            GameObject.Destroy(graph.gameObject);
        }

        _config.Graphs = null;
    }

    public override void Destroy()
    {
        base.Destroy();

        // Replaces the config with the zero-valued struct: no graphs and 0 spacing rather than the
        // Default 0.02.
        _config = new ConfigSettings();
    }

    /// <summary>
    /// Gap between the right edge of the content area and the right edge of the active graph's plot
    /// area. For example, content x 0 and width 800 with plot x 50 and width 700 gives 800 - 750 =
    /// 50. Returns 0 with no active graph.
    /// </summary>
    public override float RightPadding
    {
        get
        {
            if (_activeGraph == null)
            {
                return 0;
            }

            return (contentRect.x + contentRect.width) - (_activeGraph.GraphRect.x + _activeGraph.GraphRect.width);
        }
    }
    
    public override bool Enabled
    {
        set
        {
            base.Enabled = value;
            
            if (Graphs == null)
            {
                return;
            }
            
            // Every graph follows the page's enabled state, visible or not.
            foreach (var graph in Graphs)
            {
                graph.GUIEnabled = value;
            }
        }
    }

    public override float CameraDepth
    {
        get
        {
            return base.CameraDepth;
        }

        set
        {
            base.CameraDepth = value;
            
            if (Graphs == null)
            {
                return;
            }
            
            // The depth is copied to the Camera on each graph's GameObject; graphs without a
            // Camera are skipped.
            foreach (var graph in Graphs)
            {
                var camera = graph.gameObject.GetComponent<Camera>();
                
                if (camera != null)
                {
                    camera.depth = value;
                }
            }
        }
    }

    public override int GUIDepth
    {
        get
        {
            return base.GUIDepth;
        }

        set
        {
            base.GUIDepth = value;
            
            if (Graphs == null)
            {
                return;
            }
            
            foreach (var graph in Graphs)
            {
                graph.GUIDepth = value;
            }
        }
    }
    
    protected override void LayoutPage()
    {
        if (Graphs == null)
        {
            return;
        }

        var layoutRect = contentRect;
        
        // The padding scales with content height, e.g. 0.02 × 500 = 10, which insets the layout
        // area by 10 on each side: width and height each lose 20.
        var graphPadding = GraphSpacingPercent * contentRect.height;
        
        layoutRect.x += graphPadding;
        layoutRect.y += graphPadding;
        layoutRect.width -= 2 * graphPadding;
        layoutRect.height -= 2 * graphPadding;

        if (_graphSelectionButton != null)
        {
            var layoutButtonRect = layoutRect;
            
            // Flips the vertical coordinate against Screen.height before assigning the button
            // frame.
            layoutButtonRect.y = Screen.height - layoutButtonRect.y - layoutButtonRect.height;
            layoutButtonRect.x += graphPadding;
            _graphSelectionButton.Frame = layoutButtonRect;

            var buttonRect = _graphSelectionButton.Bounds;
            
            // The graph area gives up the button's height plus one padding, so graphs do not
            // overlap the dropdown.
            layoutRect.height -= buttonRect.height + graphPadding;
        }
        
        // All graphs get the same rectangle; only the active one is visible.
        foreach (var graph in Graphs)
        {
            graph.Layout(layoutRect);
        }

        if (_graphSelectionButton != null)
        {
            var graphRect = _activeGraph.Frame;

            var buttonRect = _graphSelectionButton.Bounds;
            
            var buttonPos = _graphSelectionButton.Position;

            layoutRect = _activeGraph.GraphRect;

            // pad is the gap between the active graph's outer frame and its plot area on the
            // right. For example, frame right at 790 and plot right at 750 give pad 40; with a
            // 120-wide button, x = 790 - 80 - 120 = 590.
            var pad = (graphRect.x + graphRect.width) - (layoutRect.x + layoutRect.width);

            buttonPos.x = (graphRect.x + graphRect.width) - (pad * 2.0f) - buttonRect.width;

            float pad2 = graphPadding;

            if (_activeGraph != null && _activeGraph.HasToggleAutoRangeButton)
            {
                // When the graph has an auto-range toggle, the button sits that toggle's height
                // above the plot instead of one padding.
                pad2 = _activeGraph.ToggleAutoRangeButtonFrame.height;
            }

            buttonPos.y = Screen.height - layoutRect.y - layoutRect.height - buttonRect.height - pad2;

            _graphSelectionButton.Position = buttonPos;
        }
    }

    /// <summary>
    /// Activates only a graph that belongs to the current set. force makes layout and
    /// OnGraphSelected run even if it is already active.
    /// </summary>
    protected void SelectGraph(GraphSite otherGraph)
    {
        if (Graphs == null)
        {
            return;
        }
        
        foreach (var graph in Graphs)
        {
            if (otherGraph == graph)
            {
                ActivateGraph(otherGraph, true);
                return;
            }
        }
    }
    
    /// <summary>
    /// Expects _activeGraph to be set, since it is hidden before being replaced. The new graph is
    /// shown, the dropdown title is updated, and the page is laid out again before subclasses are
    /// notified.
    /// </summary>
    private void ActivateGraph(GraphSite graph, bool force = false)
    {
        if (!force && _activeGraph == graph)
        {
            return;
        }
        
        _activeGraph.Visible = false;
        
        _activeGraph = graph;
        
        _activeGraph.Visible = true;

        if (_graphSelectionButton != null)
        {
            _graphSelectionButton.Title = _activeGraph.LabelText;
        }

        LayoutPage();

        OnGraphSelected(_activeGraph);
    }

    /// <summary>
    /// Hook called after Configure and after every activation.
    /// </summary>
    protected virtual void OnGraphSelected(GraphSite graph)
    {
        //Do nothing
    }

    /// <summary>
    /// Null when no graph is runnable, false if any runnable graph is not running, otherwise true.
    /// Non-runnable graphs answer null and are skipped. Example: plain, running, stopped gives
    /// null, then true, then returns false.
    /// </summary>
    private Boolean? AllGraphsRunning
    {
        get
        {
            if (Graphs == null)
            {
                return null;
            }

            Boolean? result = null;

            foreach (var graph in Graphs)
            {
                var graphRunning = IsGraphRunning(graph);
                
                if (result == null)
                {
                    result = graphRunning;
                }
                
                if (graphRunning != null && graphRunning == false)
                {
                    return false;
                }
            }
            
            return result;
        }
    }

    /// <summary>
    /// Same tri-state rule as AllGraphsRunning, applied to CanRun.
    /// </summary>
    private Boolean? AllGraphsCanRun
    {
        get
        {
            if (Graphs == null)
            {
                return null;
            }

            Boolean? result = null;

            foreach (var graph in Graphs)
            {
                var graphRunning = GraphCanRun(graph);
                
                if (result == null)
                {
                    result = graphRunning;
                }
                
                if (graphRunning != null && graphRunning == false)
                {
                    return false;
                }
            }
            
            return result;
        }
    }
    
    /// <summary>
    /// Same tri-state rule, applied to IsPaused.
    /// </summary>
    private Boolean? AllGraphsPaused
    {
        get
        {
            if (Graphs == null)
            {
                return null;
            }

            Boolean? result = null;

            foreach (var graph in Graphs)
            {
                var graphPaused = IsGraphPaused(graph);
                                
                if (result == null)
                {
                    result = graphPaused;
                }
                
                if (graphPaused != null && graphPaused == false)
                {
                    return false;
                }
            }
            
            return result;
        }
    }

    /// <summary>
    /// Null when no graph is runnable, false if any runnable graph is paused, otherwise true.
    /// </summary>
    private Boolean? AllGraphsResumed
    {
        get
        {
            if (Graphs == null)
            {
                return null;
            }
            
            Boolean? result = null;

            foreach (var graph in Graphs)
            {
                var graphPaused = IsGraphPaused(graph);

                if (result == null && graphPaused != null)
                {
                    result = !graphPaused.Value;
                }
                
                if (graphPaused != null && graphPaused.Value)
                {
                    return false;
                }
            }
            
            return result;
        }
    }

    /// <summary>
    /// Applies the action to each graph that is a T and skips the rest.
    /// </summary>
    protected void ForEachGraph<T>(Action<T> action) where T : GraphSite
    {
        if (Graphs == null)
        {
            return;
        }

        foreach (var graph in Graphs)
        {
            var specificGraph = graph as T;
            
            if (specificGraph == null)
            {
                continue;
            }

            action(specificGraph);
        }
    }

    /// <summary>
    /// Stops at the first graph of type T for which the predicate returns true.
    /// </summary>
    protected void ForEachGraph<T>(Func<T, Boolean> pred) where T : GraphSite
    {
        if (Graphs == null)
        {
            return;
        }

        foreach (var graph in Graphs)
        {
            var specificGraph = graph as T;
            
            if (specificGraph == null)
            {
                continue;
            }

            if (pred(specificGraph))
            {
                break;
            }
        }
    }
    
    /// <summary>
    /// Reading this property has a side effect. When runnable graphs are mixed, with some running
    /// and some not, it resets all graphs and returns false.
    /// </summary>
    private Boolean? GraphsRunning
    {
        get
        {
            if (Graphs == null)
            {
                return null;
            }

            var graphsRunning = AllGraphsRunning;
            var graphsStopped = AllGraphsStopped;

            if (graphsRunning != null && !graphsRunning.Value && graphsStopped != null && !graphsStopped.Value)
            {
                //HACK - GraphSeries likes to stop itself, so reset the series to its initial values to restart it next frame
                ResetGraphs();
                
                return false;
            }

            return graphsRunning;
        }
    }
    
    /// <summary>
    /// Null when no graph is runnable, false if any runnable graph is running, otherwise true.
    /// </summary>
    private Boolean? AllGraphsStopped
    {
        get
        {
            if (Graphs == null)
            {
                return null;
            }
            
            Boolean? result = null;

            foreach (var graph in Graphs)
            {
                var graphRunning = IsGraphRunning(graph);

                if (result == null && graphRunning != null)
                {
                    result = !graphRunning.Value;
                }
                
                if (graphRunning != null && graphRunning.Value)
                {
                    return false;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Time-axis graphs start at startTime; others run without a time. Non-runnable graphs are
    /// ignored.
    /// </summary>
    private static void RunGraph<T>(T graph, Single startTime = 0.0f)
    {
        var runnableGraph = graph as IRunnableGraph;

        if (runnableGraph == null)
        {
            return;
        }

        if (runnableGraph.XAxisIsTime)
        {
            runnableGraph.Run(startTime);
        }
        else
        {
            runnableGraph.Run();
        }
    }
    
    private static void PauseGraph<T>(T graph)
    {
        var runnableGraph = graph as IRunnableGraph;

        if (runnableGraph != null)
        {
            runnableGraph.Pause();
        } 
    }
    
    private static void ResumeGraph<T>(T graph)
    {
        var runnableGraph = graph as IRunnableGraph;

        if (runnableGraph != null)
        {
            runnableGraph.Resume();
        } 
    }
    
    /// <summary>
    /// Returns null for a graph without IRunnableGraph, which the aggregate properties skip.
    /// </summary>
    private static Boolean? IsGraphRunning<T>(T graph)
    {
        var runnableGraph = graph as IRunnableGraph;

        if (runnableGraph == null)
        {
            return null;
        }
        
        return runnableGraph.IsRunning;
    }
    
    /// <summary>
    /// Returns null for a graph without IRunnableGraph, which the aggregate properties skip.
    /// </summary>
    private static Boolean? IsGraphPaused<T>(T graph)
    {
        var runnableGraph = graph as IRunnableGraph;

        if (runnableGraph == null)
        {
            return null;
        }
        
        return runnableGraph.IsPaused;
    }
    
    /// <summary>
    /// Returns null for a graph without IRunnableGraph, which AllGraphsCanRun skips.
    /// </summary>
    private static Boolean? GraphCanRun<T>(T graph)
    {
        var runnableGraph = graph as IRunnableGraph;

        if (runnableGraph == null)
        {
            return null;
        }
        
        return runnableGraph.CanRun;
    }
}
