/*
 * Shows one smoothed heart-rate line graph filling the page's content rect. The data comes either
 * live from the client's generic device or, in review mode, from a playback provider and control.
 * Both constructors create the graph under the same container and then call PostInit to apply
 * shared axis and label settings. In review mode, OnInitialize starts and then pauses the page,
 * Start never runs the graph itself, and Reset and Stop are refused with a logged error. Pause,
 * Resume and Stop reach the graph only when the base call reports success.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using SessionPlayback = TeldeTix.SessionPlayback;

[PrimaryFeedbackChannel("HRV")]
public class GraphTrainingPageHRAbsolute : GraphTrainingPageBase
{
    #region Variables
    private HeartRateGraph mainGraph = null;
    /// <summary>
    /// A null value means live mode. OnInitialize, Start, Reset and Stop each branch on this field.
    /// </summary>
    private readonly SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider;
    private readonly SessionPlayback.ISessionPlaybackControl playbackControl;
    #endregion

    #region Construction
    public GraphTrainingPageHRAbsolute()
    {
        var graphContainer = GameObject.Find("/GUI Layout/Line Graphs");
        mainGraph = HeartRateGraph.Create(graphContainer, "Main HR Line Graph", HeartRateGraph.Measurement.Smooth, SVClient.instance.GenericDevice);
        PostInit();
    }

    // constructor for review mode
    public GraphTrainingPageHRAbsolute(SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, SessionPlayback.ISessionPlaybackControl playbackControl)
        : base(true)
    {
        // Stored before the graph is created because OnInitialize and the control overrides test
        // playbackDataProvider to detect review mode.
        this.playbackDataProvider = playbackDataProvider;
        this.playbackControl = playbackControl;

        var graphContainer = GameObject.Find("/GUI Layout/Line Graphs");
        mainGraph = HeartRateGraph.Create(graphContainer, "Main HR Line Graph", HeartRateGraph.Measurement.Smooth, playbackDataProvider, playbackControl, new LineGraphTraining.ConfigSettings(LineGraphTraining.ConfigSettings.Default) { AllowComments = true });

        PostInit();
    }

    protected override void OnInitialize()
    {
        // In review mode the page is started at time zero and paused immediately.
        if (playbackDataProvider != null)
        {
            Start();
            Pause();
        }
    }

    private void PostInit()
    {
        // The X axis runs from 0 to 120 and the Y axis from 50 to 90. AxisLabelPrecision gives X
        // labels two decimals and Y labels none.
        mainGraph.AxisMin = new Vector2(0, 50);
        mainGraph.AxisMax = new Vector2(120, 90);
        mainGraph.LabelText = "Heart Rate";
        mainGraph.DrawBorder = false;
        mainGraph.AxisLabelPrecision = new Vector2(2, 0);
        mainGraph.ShowYAxisLabelsOnTheRight = true;
        mainGraph.CommentsMinimalInterval = 1;
        mainGraph.CommentsMinimalIntervalIsAbsolute = false;
    }
    #endregion

    protected override void LayoutPage()
    {
        mainGraph.Layout(contentRect);
    }

    protected override void PassOnGUIPage()
    {
    }

    public override void PassUpdate()
    {
        
    }

    public override bool Start(float startTime = 0f)
    {
        bool isFirstStart = base.Start(startTime);

        // The graph is run only on the first successful start and only in live mode. When
        // OnInitialize calls Start in review mode, the base starts but mainGraph.Run is skipped.
        if (isFirstStart && playbackDataProvider == null)
        {
            mainGraph.Run(startTime);
        }
        return isFirstStart;
    }

    public override void Reset()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }
        
        base.Reset();
        mainGraph.ResetAll();
    }

    public override bool Stop()
    {
        if (playbackDataProvider != null)
        {
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        bool stopped = base.Stop();
        // The graph is stopped only if the base reports that it actually stopped.
        if (stopped)
        {
            mainGraph.Stop();
        }
        return stopped;
    }

    public override bool Pause()
    {
        bool pausedResult = base.Pause();

        if (pausedResult)
        {
            mainGraph.Pause();
        }

        return pausedResult;
    }

    public override bool Resume()
    {
        bool resumedResult = base.Resume();

        if (resumedResult)
        {
            mainGraph.Resume();
        }

        return resumedResult;
    }

    public override void AddComment(string commentText)
    {
        mainGraph.AddComment(commentText);
    }

    public override void PassOnPostRenderPage()
    {

    }

    public override void Destroy()
    {
        base.Destroy();
        UnityEngine.Object.Destroy(mainGraph.gameObject);
    }
    public override bool Enabled
    {
        set
        {
            // The comparison uses the old Enabled value before base.Enabled is set, so GUIEnabled
            // is written only when the value actually changes.
            if (Enabled != value)
            {
                mainGraph.GUIEnabled = value;
            }
            base.Enabled = value;
        }
    }
}
