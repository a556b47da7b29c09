/*
 * Shows a training page of four graphs in a two-by-two grid, used either live with connected
 * sensors or, through the second constructor, to replay a recorded session. DoInitialize decides
 * which data lines each quadrant offers, based on the connected devices and heart-rate source
 * options, and builds the four graphs on either the live or the playback path. LayoutPage insets
 * the content area, reserves space for a "Show Hidden Graphs" button, and lets visible graphs grow
 * into the space of hidden neighbours. Most lifecycle calls (update, pause, resume, destroy,
 * enable, comments) are forwarded to all four graphs after or around the base page's handling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.Extensions;
using TeldeTix.SessionPlayback;
using UnityEngine.SceneManagement;


[PrimaryFeedbackChannelAttribute("HRV")]
public class GraphTrainingPageCustom : GraphTrainingPageBase
{
    /// <summary>
    /// Fraction of the content height used as the gap between graphs and around the edge, both
    /// horizontally and vertically; with a height of 800 this gives 16 units.
    /// </summary>
    private const float GraphSpacingPercent = 0.02f;
    private CustomGraph topLeftGraph;
    private CustomGraph topRightGraph;
    private CustomGraph bottomLeftGraph;
    private CustomGraph bottomRightGraph;
    private PushButton showAllGraphsButton;
    /// <summary>
    /// Only this page's own layout request; the NeedsLayout property also ORs in each graph's
    /// request.
    /// </summary>
    private bool needsLayout;
    /// <summary>
    /// Holds the temperature scale in use when the graphs were built, or null when none was
    /// recorded; NeedsReload compares against it.
    /// </summary>
    private SVClient.TemperatureScale? temperatureScale;
    /// <summary>
    /// Set only on the live path with a GP8 device and a non-ECG heart-rate source; Destroy
    /// releases it.
    /// </summary>
    private IDeviceSensorHint emgWantedHint = null;
    private readonly ISessionPlaybackDataProvider playbackDataProvider;
    private readonly ISessionPlaybackControl playbackControl;
    private readonly SVSession session;

    // Constructor (no playback)
    public GraphTrainingPageCustom()
    {
        DoInitialize();
    }

    // Constructor (playback - FOR SESSION REVIEW PURPOSES)
    public GraphTrainingPageCustom(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
          : base(true) // This has to be done so the start action is not redundantly performed
    {
        // The extended provider, not the one passed in, is what gets stored and handed to every
        // graph.
        this.playbackDataProvider = GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session);
        this.playbackControl = playbackControl;
        this.session = session;

        DoInitialize();
    }

    protected override void OnInitialize()
    {
        // In review mode the page is started and immediately paused so the base page is in a
        // running-but-paused state. Start skips the graphs in this mode, while Pause still reaches
        // them.
        if (playbackDataProvider != null)
        {
            Start();
            Pause();
        }
    }

    private void DoInitialize()
    {
        bool usePlaybackDataProvider = playbackDataProvider != null;

        // Create an invisible dummy graph in the scene that just consumes what the individual graphs render.
        // This is a bit of a HACK. We need to do this so that Unity does not execute our copy to frame buffer in between all the whole individual graph GUI rendering.
        GameObject dummyGraph = new GameObject("Dummy graph");
        Camera cam = dummyGraph.AddComponent<Camera>();
        if (cam != null)
        {
            // Clearing nothing and rendering no layers keeps this camera from drawing anything of
            // its own.
            cam.clearFlags = UnityEngine.CameraClearFlags.Nothing;
            cam.cullingMask = 0;
        }

        // Determine if iFeel graph is considered active...
        GP8HRSourceOptions hrSourceOptions = null;
        // In playback the device checks below are skipped and SpO2 lines are always offered.
        bool hasIFeelSensor = usePlaybackDataProvider;
        if (!usePlaybackDataProvider && SVClient.instance != null && SVClient.instance.IsConnected())
        {
            if (SVClient.instance.DeviceExists("GP8"))
            {
                hrSourceOptions = new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing);
            }
            else if (SVClient.instance.DeviceExists("IFEEL"))
            {
                hasIFeelSensor = true;
            }
        }
        // A GP8 counts as an iFeel source only when its heart-rate source option reads exactly
        // "BVP - iFeel Sensor"; hrSourceOptions stays null without a live GP8.
        hasIFeelSensor = hasIFeelSensor || hrSourceOptions != null && hrSourceOptions.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "BVP - iFeel Sensor";

        // The temperature line uses the scale active at construction, so a later scale change is
        // caught through NeedsReload instead of by rebuilding graphs here.
        MultiUserGraphConfig.Type skinTempConfigType = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusPrimary : MultiUserGraphConfig.Type.TemperatureFahrenheitPrimary;
        bool hasEMG = false;

        // Create the graphs
        List<CustomGraph.GraphConfig> topLeftIncludedGraphs = new List<CustomGraph.GraphConfig>{
            MultiUserGraphConfig.Type.SmoothnessSecondary,
            MultiUserGraphConfig.Type.HeartRateSecondary,
            MultiUserGraphConfig.Type.RawSmoothnessSecondary
        };
        if (hasIFeelSensor)
        {
            topLeftIncludedGraphs.Add(MultiUserGraphConfig.Type.SpO2Secondary);
        }
        topLeftIncludedGraphs.Add(MultiUserGraphConfig.Type.ArousalActivationSecondary);
        topLeftGraph = usePlaybackDataProvider ? new CustomGraph(topLeftIncludedGraphs.ToArray(), "CustomGraphsTopLeft", playbackDataProvider, playbackControl, session, ref hasEMG, CustomGraph.BVPGraphType.PerBeat) :
            new CustomGraph(topLeftIncludedGraphs.ToArray(), "CustomGraphsTopLeft", ref hasEMG, CustomGraph.BVPGraphType.PerBeat);

        List<CustomGraph.GraphConfig> topRightIncludedGraphs = new List<CustomGraph.GraphConfig>{
            MultiUserGraphConfig.Type.SmoothnessSecondary,
            MultiUserGraphConfig.Type.HeartRateSecondary,
            MultiUserGraphConfig.Type.RawSmoothnessSecondary,
            skinTempConfigType,
            new CustomGraph.GraphConfig(skinTempConfigType).FlipYAxis().WithGraphNamePostfix(" (Inverted)"),
            MultiUserGraphConfig.Type.BVPAmplitudeSecondary
        };
        if (hasIFeelSensor)
        {
            topRightIncludedGraphs.Add(MultiUserGraphConfig.Type.SpO2Secondary);
        }
        topRightGraph = usePlaybackDataProvider ? new CustomGraph(topRightIncludedGraphs.ToArray(), "CustomGraphsTopRight", playbackDataProvider, playbackControl, session, ref hasEMG, CustomGraph.BVPGraphType.PerBeat) :
            new CustomGraph(topRightIncludedGraphs.ToArray(), "CustomGraphsTopRight", ref hasEMG, CustomGraph.BVPGraphType.PerBeat);

        // The bottom-left set is fixed and has no device-dependent additions, so a plain array is
        // enough.
        CustomGraph.GraphConfig[] bottomLeftIncludedGraphs = new CustomGraph.GraphConfig[] {
            MultiUserGraphConfig.Type.RespirationSecondary, MultiUserGraphConfig.Type.AverageHeartRateSecondary, MultiUserGraphConfig.Type.BVPSecondary, MultiUserGraphConfig.Type.SCLSecondary, skinTempConfigType
        };
        bottomLeftGraph = usePlaybackDataProvider ? new CustomGraph(bottomLeftIncludedGraphs, "CustomGraphsBottomLeft", playbackDataProvider, playbackControl, session, ref hasEMG, CustomGraph.BVPGraphType.PerBeat) :
            new CustomGraph(bottomLeftIncludedGraphs, "CustomGraphsBottomLeft", ref hasEMG, CustomGraph.BVPGraphType.PerBeat);

        List<CustomGraph.GraphConfig> bottomRightIncludedGraphs = new List<CustomGraph.GraphConfig> {
            MultiUserGraphConfig.Type.BreathPacerSecondary, MultiUserGraphConfig.Type.AverageHeartRateSecondary, MultiUserGraphConfig.Type.BVPSecondary, MultiUserGraphConfig.Type.SCLSecondary, skinTempConfigType
        };

        // EMG is always offered in playback. Live, it requires an existing and active EMG feedback
        // class. With a GP8 present, EMG is added only when neither user's heart-rate source is
        // "ECG - GP8 Electrodes". Without a GP8, EMG is added unconditionally.
        if (usePlaybackDataProvider)
        {
            bottomRightIncludedGraphs.Add(MultiUserGraphConfig.Type.EMGSecondary);
        }
        else if (SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.HasFeedbackClass("EMG") && SVClient.instance.IsFeedbackClassActive("EMG"))
        {
            IDevice device = SVClient.instance.FindDevice("GP8");
            if (device != null)
            {
                bool isUsingEcg = hrSourceOptions.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes"
                                  || new GP8User2HRSourceOptions(SVClient.instance.mAdvancedGraphing).GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes";
                if (!isUsingEcg)
                {
                    bottomRightIncludedGraphs.Add(MultiUserGraphConfig.Type.EMGSecondary);
                    // Requests the EMG sensor on channel 1 of the GP8; the hint is held for the
                    // page's lifetime and released in Destroy.
                    emgWantedHint = device.Sensor[DeviceSensorType.EMG].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(DeviceSensorHint.SensorWanted);
                }
            }
            else
            {
                bottomRightIncludedGraphs.Add(MultiUserGraphConfig.Type.EMGSecondary);
            }
        }

        // Only the bottom-right graph draws BVP over time; the other three use the per-beat form.
        bottomRightGraph = usePlaybackDataProvider ? new CustomGraph(bottomRightIncludedGraphs.ToArray(), "CustomGraphsBottomRight", playbackDataProvider, playbackControl, session, ref hasEMG, CustomGraph.BVPGraphType.OverTime) :
            new CustomGraph(bottomRightIncludedGraphs.ToArray(), "CustomGraphsBottomRight", ref hasEMG, CustomGraph.BVPGraphType.OverTime);

        showAllGraphsButton = new PushButton();
        showAllGraphsButton.Title = "Show Hidden Graphs";
        showAllGraphsButton.FontSize = 13;
        showAllGraphsButton.Background = PushButton.BackgroundType.Black;
        showAllGraphsButton.AutoFitsByHeight = false;
        showAllGraphsButton.AutoFitsByWidth = false;
        // This starting visibility is overwritten on every LayoutPage from the graphs' visibility.
        showAllGraphsButton.Visible = true;


        // hasEMG is passed by ref to every CustomGraph constructor, which sets it once any graph
        // keeps a temperature line. The scale is remembered only in that case.
        temperatureScale = hasEMG ? SVClient.instance.CurrentTemperatureScale : (SVClient.TemperatureScale?)null;
    }

    /// <summary>
    /// Refreshes hide controls first, then works on a temporary inset copy of contentRect and
    /// restores it at the end, so repeated layouts do not shrink the area cumulatively.
    /// </summary>
    protected override void LayoutPage()
    {
        // Must run before positioning so the hide controls match the current set of visible
        // graphs.
        UpdateHideItemVisibility();

        // First position the show hidden graphs button, since its layout affects the content rect
        float graphSpacing = GraphTrainingPageCustom.GraphSpacingPercent * contentRect.height;
        Rect originalContentRect = contentRect;
        contentRect.x += graphSpacing;
        contentRect.y += graphSpacing;
        contentRect.width -= graphSpacing * 2;
        contentRect.height -= graphSpacing * 2;
        showAllGraphsButton.Visible = !topLeftGraph.Visible || !topRightGraph.Visible || !bottomLeftGraph.Visible || !bottomRightGraph.Visible;
        if (showAllGraphsButton.Visible)
        {
            Vector2 size = showAllGraphsButton.GetSizeThatFits(new Vector2(contentRect.width, contentRect.height));
            showAllGraphsButton.Frame = new Rect(0, 0, size.x, size.y);
            // The content rect grows upward (top graphs get the larger y), while the button takes
            // top-down screen coordinates, hence the flip against Screen.height. This puts the
            // button at the bottom-right of the inset area. The graphs then start above it, one
            // spacing higher.
            showAllGraphsButton.Position = new Vector2(contentRect.x + contentRect.width - showAllGraphsButton.Bounds.width,
                                                       Screen.height - (contentRect.y + showAllGraphsButton.Bounds.height));

            contentRect.y += showAllGraphsButton.Bounds.height + graphSpacing;
            contentRect.height -= showAllGraphsButton.Bounds.height + graphSpacing;
        }

        // Then position the graphs
        float graphWidth = (contentRect.width - graphSpacing) / 2f;
        float graphHeight = (contentRect.height - graphSpacing) / 2f;
        float charPadding = graphWidth * 0.1f;
        bool isTopRowDisplaying = topLeftGraph.Visible && topRightGraph.Visible;
        bool isBottomRowDisplaying = bottomLeftGraph.Visible && bottomRightGraph.Visible;

        Rect frame = new Rect();

        // HACK: to make sure the layout does not need another graph layout cycle
        //       this may cause the graph positions to go 1 frame longer before layout
        //       happens again due to a changed "Show Hidden Graphs" visibility
        bool isAloneInRow = false;
        bool isAloneInColumn = false;

        // A graph takes the full width when its row partner is hidden and the other row is not
        // fully shown. It takes the full height when the graph below it is hidden and either its
        // row partner is visible or the cell diagonally below is also hidden. Example: with only
        // bottom-left hidden, top-left spans the full height of the left column, while top-right
        // and bottom-right each keep a half-height right cell.
        isAloneInRow = !topRightGraph.Visible && !isBottomRowDisplaying;
        isAloneInColumn = !bottomLeftGraph.Visible && (topRightGraph.Visible || !bottomRightGraph.Visible);
        frame.width = isAloneInRow ? contentRect.width : graphWidth;
        frame.height = isAloneInColumn ? contentRect.height : graphHeight;
        frame.x = contentRect.x;
        // Top-row graphs are anchored to the upper edge of the rect by subtracting their height
        // from its top.
        frame.y = contentRect.y + contentRect.height - frame.height;
        topLeftGraph.Layout(frame, charPadding);

        isAloneInRow = !topLeftGraph.Visible && !isBottomRowDisplaying;
        isAloneInColumn = !bottomRightGraph.Visible && (topLeftGraph.Visible || !bottomLeftGraph.Visible);
        frame.width = isAloneInRow ? contentRect.width : graphWidth;
        frame.height = isAloneInColumn ? contentRect.height : graphHeight;
        frame.x = isAloneInRow ? contentRect.x : contentRect.x + frame.width + graphSpacing;
        frame.y = contentRect.y + contentRect.height - frame.height;
        topRightGraph.Layout(frame, charPadding);

        isAloneInRow = !bottomRightGraph.Visible && !isTopRowDisplaying;
        isAloneInColumn = !topLeftGraph.Visible && (bottomRightGraph.Visible || !topRightGraph.Visible);
        frame.width = isAloneInRow ? contentRect.width : graphWidth;
        frame.height = isAloneInColumn ? contentRect.height : graphHeight;
        frame.x = contentRect.x;
        // Bottom-row graphs sit one graph height plus a gap below the top, unless they span the
        // column, in which case they fill it from the top.
        frame.y = isAloneInColumn ? contentRect.y + contentRect.height - frame.height : contentRect.y + contentRect.height - frame.height * 2f - graphSpacing;
        bottomLeftGraph.Layout(frame, charPadding);

        isAloneInRow = !bottomLeftGraph.Visible && !isTopRowDisplaying;
        isAloneInColumn = !topRightGraph.Visible && (bottomLeftGraph.Visible || !topLeftGraph.Visible);
        frame.width = isAloneInRow ? contentRect.width : graphWidth;
        frame.height = isAloneInColumn ? contentRect.height : graphHeight;
        frame.x = isAloneInRow ? contentRect.x : contentRect.x + frame.width + graphSpacing;
        frame.y = isAloneInColumn ? contentRect.y + contentRect.height - frame.height : contentRect.y + contentRect.height - frame.height * 2f - graphSpacing;
        bottomRightGraph.Layout(frame, charPadding);

        // Restoring contentRect keeps the base page's rect unchanged for the next layout or other
        // users.
        contentRect = originalContentRect;
    }

    protected override void PassOnGUIPage()
    {
        topLeftGraph.PassOnGUI();
        topRightGraph.PassOnGUI();
        bottomLeftGraph.PassOnGUI();
        bottomRightGraph.PassOnGUI();
        // Clicking the button reveals all four graphs; the layout itself is deferred to the next
        // PassUpdate through NeedsLayout.
        if (showAllGraphsButton.OnGUI() == SVGUIElement.State.Active)
        {
            topLeftGraph.Visible = true;
            topRightGraph.Visible = true;
            bottomLeftGraph.Visible = true;
            bottomRightGraph.Visible = true;
            showAllGraphsButton.Visible = false;
            NeedsLayout = true;
        }
    }

    protected override void OnAcceptUserInputPropertyChange()
    {
        topLeftGraph.AcceptUserInput = AcceptUserInput;
        topRightGraph.AcceptUserInput = AcceptUserInput;
        bottomLeftGraph.AcceptUserInput = AcceptUserInput;
        bottomRightGraph.AcceptUserInput = AcceptUserInput;
    }

    /// <summary>
    /// The per-graph hide controls are offered only while at least two graphs are visible. Each
    /// branch checks for one more visible graph after the first visible one in order, so the last
    /// remaining graph cannot be hidden through them.
    /// </summary>
    private void UpdateHideItemVisibility()
    {
        bool displayHideItems = false;

        if (topLeftGraph.Visible)
        {
            displayHideItems = topRightGraph.Visible || bottomLeftGraph.Visible || bottomRightGraph.Visible;
        }
        else if (topRightGraph.Visible)
        {
            displayHideItems = bottomLeftGraph.Visible || bottomRightGraph.Visible;
        }
        else if (bottomLeftGraph.Visible)
        {
            displayHideItems = bottomRightGraph.Visible;
        }

        topLeftGraph.SetHideItemVisible(displayHideItems);
        topRightGraph.SetHideItemVisible(displayHideItems);
        bottomLeftGraph.SetHideItemVisible(displayHideItems);
        bottomRightGraph.SetHideItemVisible(displayHideItems);
    }

    public override void PassOnPostRenderPage()
    {
    }

    public override void PassUpdate()
    {
        base.PassUpdate();
        topLeftGraph.PassUpdate();
        topRightGraph.PassUpdate();
        bottomLeftGraph.PassUpdate();
        bottomRightGraph.PassUpdate();

        // Setting the flag to false clears only this page's own request; the graphs' flags are not
        // reset here.
        if (NeedsLayout)
        {
            NeedsLayout = false;
            LayoutPage();
        }
    }

    public override bool Start(float startTime = 0)
    {
        bool canStart = base.Start(startTime);
        // In review mode only the base page starts; the graphs are driven by the playback control
        // instead.
        if (canStart && playbackDataProvider == null)
        {
            topLeftGraph.Start(startTime);
            topRightGraph.Start(startTime);
            bottomLeftGraph.Start(startTime);
            bottomRightGraph.Start(startTime);
        }

        return canStart;
    }

    public override void Reset()
    {
        // Reset and Stop are refused in review mode, with an error logged; Stop reports failure by
        // returning false.
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        base.Reset();
        topLeftGraph.Reset();
        topRightGraph.Reset();
        bottomLeftGraph.Reset();
        bottomRightGraph.Reset();
    }

    public override bool Stop()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        bool canStop = base.Stop();
        if (canStop)
        {
            topLeftGraph.Stop();
            topRightGraph.Stop();
            bottomLeftGraph.Stop();
            bottomRightGraph.Stop();
        }

        return canStop;
    }

    public override bool Pause()
    {
        // Pause and Resume reach the graphs in both modes, but only when the base page accepted
        // the change.
        bool didPause = base.Pause();
        if (didPause)
        {
            topLeftGraph.Pause();
            topRightGraph.Pause();
            bottomLeftGraph.Pause();
            bottomRightGraph.Pause();
        }

        return didPause;
    }

    public override bool Resume()
    {
        bool didResume = base.Resume();
        if (didResume)
        {
            topLeftGraph.Resume();
            topRightGraph.Resume();
            bottomLeftGraph.Resume();
            bottomRightGraph.Resume();
        }

        return didResume;
    }

    public override void Destroy()
    {
        // The sensor hint is released before the graphs are torn down, and the base page is
        // destroyed last.
        if (emgWantedHint != null)
        {
            emgWantedHint.Release();
            emgWantedHint = null;
        }

        topLeftGraph.Destroy();
        topRightGraph.Destroy();
        bottomLeftGraph.Destroy();
        bottomRightGraph.Destroy();
        base.Destroy();
    }

    public override bool Enabled
    {
        set
        {
            // The graphs are updated only on an actual change, while the base setter runs every
            // time.
            if (Enabled != value)
            {
                topLeftGraph.Enabled = value;
                topRightGraph.Enabled = value;
                bottomLeftGraph.Enabled = value;
                bottomRightGraph.Enabled = value;
            }

            base.Enabled = value;
        }
    }

    /// <summary>
    /// A comment is recorded by the base page and by each of the four graphs.
    /// </summary>
    public override void AddComment(string commentText)
    {
        base.AddComment(commentText);

        topLeftGraph.AddComment(commentText);
        topRightGraph.AddComment(commentText);
        bottomLeftGraph.AddComment(commentText);
        bottomRightGraph.AddComment(commentText);
    }

    /// <summary>
    /// Reports true if this page or any one graph requests a layout.
    /// </summary>
    private bool NeedsLayout
    {
        get
        {
            return needsLayout || topLeftGraph.NeedsLayout || topRightGraph.NeedsLayout || bottomLeftGraph.NeedsLayout || bottomRightGraph.NeedsLayout;
        }
        set
        {
            needsLayout = value;
        }
    }

    public override bool NeedsReload
    {
        get
        {
            // Reload is requested only when a scale was remembered at construction and the
            // client's current scale now differs; with no remembered scale it stays false.
            return temperatureScale.HasValue && temperatureScale.Value != SVClient.instance.CurrentTemperatureScale;
        }
    }
}
