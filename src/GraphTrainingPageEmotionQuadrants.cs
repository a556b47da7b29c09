/*
 * Builds a training page that shows an emotion quadrant graph beside a strip of two small line
 * graphs, skin conductance and heart rate, which can be collapsed. It runs live from the connected
 * device, or over a recorded session when it is built with a session playback provider. The
 * constructor chosen fixes the mode, and later branches test whether playbackDataProvider is null.
 * LayoutPage computes the button, strip and quadrant rectangles from contentRect, and the GUI pass
 * lays the page out again whenever the Hide/Show toggle flips. Lifecycle calls go through the base
 * page and then to the graphs, except that Stop and Reset are refused during playback.
 */
using UnityEngine;

using TeldeTix.SessionPlayback;

public class GraphTrainingPageEmotionQuadrants : GraphTrainingPageBase
{
    protected const float absSCLGraphPercentWidth = 0.92f;
    protected const float graphSpacingPercent = 0.02f;
    protected const float updateInterval = 0.033f;  // Wait 33 ms between updates

    /// <summary>
    /// Hide/Show toggle above the graphs: its Off-to-On transition collapses the left strip and its
    /// On-to-Off transition restores it.
    /// </summary>
    private ToggleButton toggleVisibilityButton;
    /// <summary>
    /// Index 0 holds the skin conductance graph and index 1 the heart rate graph; DoInitialize
    /// sizes the array to 2 to match numLineGraphs.
    /// </summary>
    protected AdvancedLineGraph[] lineGraphs;
    protected const int numLineGraphs = 2;

    protected float graphSpacing;  // Spacing between the graph and LITE results

    protected QuadrantGraphEmotion quadrantGraph;

    /// <summary>
    /// True while the left strip is shown; LayoutPage reads it to decide whether the quadrant graph
    /// gets the full width.
    /// </summary>
    private bool showLeftGraphs = true;

    protected Rect tableRect = new Rect(0, 0, 0, 0);
    protected Rect bounds = new Rect(0, 0, 0, 0);

    /// <summary>
    /// Non-null only while the first-time dialog is open; PassOnGUIPage renders it on every pass,
    /// and the button callback clears it.
    /// </summary>
    private DialogWindowUtils.MessageBox firstTimeOpenAlert;

    /// <summary>
    /// Null selects live mode (the parameterless constructor); non-null selects session review mode
    /// for the page's whole lifetime.
    /// </summary>
    private readonly ISessionPlaybackDataProvider playbackDataProvider;
    private readonly ISessionPlaybackControl playbackControl;
    private readonly SVSession session;
    
    // Constructor for the session review version
    public GraphTrainingPageEmotionQuadrants(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session) : base(true)
    {
        // The provider is wrapped and stored before DoInitialize runs, because DoInitialize
        // branches on this field and passes it to every graph it builds.
        this.playbackDataProvider = GraphTrainingPioneerPage.ExtendSessionPlaybackDataProvider(playbackDataProvider, session);
        this.playbackControl = playbackControl;
        this.session = session;
        DoInitialize();
    }

    private void DoInitialize()
    {
        //////////////////////////
        // Create the line graphs
        lineGraphs = new AdvancedLineGraph[2];

        // The SCL config comes from the playback provider and session in review mode, or from the
        // client's generic device when live. Its Value is edited before any graph exists, so the
        // graph is created with these settings.
        var sclSecConfigValue = playbackDataProvider != null
            ? MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLSecondary, playbackDataProvider, session).Value
            : MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLSecondary, SVClient.instance.GenericDevice).Value;

        sclSecConfigValue.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
        sclSecConfigValue.HasToggleAutoRangeButton = false;
        sclSecConfigValue.AllowComments = true;

        // The heart rate config is looked up in the same way in both modes.
        var hrSecConfigValue = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.HeartRateSecondary).Value;
        hrSecConfigValue.HasToggleAutoRangeButton = false;
        hrSecConfigValue.AllowComments = true;

        // The button starts with the title Hide to match showLeftGraphs being true; PassOnGUIPage
        // flips the title and the flag together.
        toggleVisibilityButton = new ToggleButton(false);
        toggleVisibilityButton.Title = "Hide";
        toggleVisibilityButton.ButtonKind = ToggleButton.Kind.LeftRight;
        toggleVisibilityButton.AutoFitsByWidth = false;
        toggleVisibilityButton.AutoFitsByHeight = true;

        // Both graphs use the same source as the SCL config: the provider and playback control in
        // review mode, the generic device when live.
        lineGraphs[0] = playbackDataProvider != null
            ? MultiLineGraph.Create(playbackDataProvider, playbackControl, sclSecConfigValue)
            : MultiLineGraph.Create(SVClient.instance.GenericDevice, sclSecConfigValue);

        lineGraphs[1] = playbackDataProvider != null
            ? MultiLineGraph.Create(playbackDataProvider, playbackControl, hrSecConfigValue)
            : MultiLineGraph.Create(SVClient.instance.GenericDevice, hrSecConfigValue);

        // Both graphs get this page's handlers, which have empty bodies, so their events are
        // received and ignored.
        for (int i = 0; i < numLineGraphs; i++)
        {
            lineGraphs[i].EventCallback = OnAdvancedGraphEvent;
            lineGraphs[i].GraphLineEventHandler = OnGraphLineEvent;
        }

        quadrantGraph = playbackDataProvider != null
            ? new QuadrantGraphEmotion(playbackDataProvider, playbackControl, session)
            : new QuadrantGraphEmotion();

        quadrantGraph.HasSmallDots = SVClient.instance.mEmotionDetection;

        //////////////////////////////
        // Check to see if an alert needs to be displayed to tell the user that 
        // they haven't tried the EmotionQuadrants training page before.
        bool showFirstTimeAlert = SVClient.instance.IsHomeVersion || PlayerPrefs.GetInt("FirstEmotionQuadrants", 0) == 0;

        // The home version always starts out wanting the alert, and other builds only while the
        // FirstEmotionQuadrants pref is 0; a user flag above 0 then cancels it. Example: a
        // non-home build with pref 0 and user flag 1 shows no alert and writes pref 1, so later
        // opens are settled by the pref alone.
        if (showFirstTimeAlert)
        {
            // Prefs used in the home app
            if (ActiveUser.instance.GetUserFlag("FirstEmotionQuadrants") > 0)
            {
                showFirstTimeAlert = false;
                if (!SVClient.instance.IsHomeVersion)
                    // Also used in the home app to make it easier to see if the user has skipped the emotion quadrants dialog.
                    PlayerPrefs.SetInt("FirstEmotionQuadrants", 1);
            }
        }

        if (showFirstTimeAlert)
        {
            string messageString = "This Emotion Quadrants graph attempts to use a variety of heart rate and skin conductance based measurements to determine your emotional state. The emotion detection is experimental, but seems mostly accurate. This display will probably often, but not always, match your emotional state. It is good to note that although an emotion can produce a certain physiological response, it is also common for the physiological response to occur before you are conscious of any emotional change. In other words sometimes your physiology changes first, and only after a few seconds you suddenly become conscious of, or think about something that seems to produce, the resulting emotion.\n\nEmotion detection is based on the concept of valence (how positive/happy an emotion is) and arousal (how exciting an emotion is). For example a peaceful, warm, relaxation is high valence and low arousal. A happy excitement is high valence and high arousal. Sadness is low valence and low arousal.\n\nArousal is commonly determined using skin conductance and/or average heart rate, but there is no agreed upon method of determining valence using physiological measurements. Alive's valence is a proprietary new way of estimating emotional positivity and when combined with arousal can be used to display estimated emotional states.\n\nThis emotion quadrant display can be very interesting to train with as it uses more commonly understood concepts such as happiness, alertness, fear, etc. which helps people more easily understand and identify with the feedback. Emotional feedback can help people become more aware of their emotional states, to learn to shift between emotional states, and possibly to gain access to emotional states that are hard for them to achieve.";
            // The dialog offers show-again buttons at low modality;
            // OnFirstTimeOpenAlertButtonClick decides whether the dismissal is remembered.
            firstTimeOpenAlert = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters
            {
                Caption = "",
                Text = messageString,
                DialogWindowType = DialogWindow.Type.ShowAgainButtons,
                DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.Low,
                Action = OnFirstTimeOpenAlertButtonClick
            });
            firstTimeOpenAlert.Show();
        }
    }

    /// <summary>
    /// Live-mode constructor: the playback fields stay null, so DoInitialize builds graphs driven
    /// by the device.
    /// </summary>
    public GraphTrainingPageEmotionQuadrants()
    {
        DoInitialize();
    }
    
    protected override void OnInitialize ()
    {
        // In review mode the page is started at time 0 and paused at once, so playback opens
        // stopped; Start skips its live-only work because a provider is set.
        if (playbackDataProvider != null)
        {
            Start(0);
            Pause();
        }
    }
    
    void OnFirstTimeOpenAlertButtonClick(DialogWindow.ButtonType btn)
    {
        // Clearing the reference stops PassOnGUIPage from rendering the dialog.
        firstTimeOpenAlert = null;

        // Only DontShowAgain is remembered: as the user flag in the home version, and as the
        // PlayerPrefs key in every build. Any other button just closes the dialog, so it appears
        // again on the next construction.
        if (btn == DialogWindow.ButtonType.DontShowAgain)
        {
            if (SVClient.instance.IsHomeVersion)
            {
                ActiveUser.instance.SetUserFlag("FirstEmotionQuadrants", 1);
            }
            PlayerPrefs.SetInt("FirstEmotionQuadrants", 1);
        }
    }

    protected override void LayoutPage()
    {
        // Worked example: a contentRect 1000 wide and 500 high gives graphSpacing 10, so the
        // bounds become 980 wide and start 10 in from the left.
        bounds = contentRect;
        graphSpacing = graphSpacingPercent * bounds.height;

        // Bounds is the rectangle allocated for the graphs
        bounds.x += graphSpacing;
        bounds.width -= 2.0f * graphSpacing;

        // The 28 units just below the top spacing go to the toggle button.
        UnityEngine.Rect graphRect = Calc.RectToGUI(bounds);
        graphRect.y += graphSpacing;
        graphRect.height = 28;
        toggleVisibilityButton.Frame = graphRect;

        // The graphs start below the button's actual bounds height, which can differ from 28
        // because the button auto-fits by height.
        graphRect.y = graphRect.y + toggleVisibilityButton.Bounds.height;
        graphRect.height = bounds.height - graphSpacing - toggleVisibilityButton.Bounds.height;          

        ////////////////
        // Left graphs
        if (showLeftGraphs)
        {
            // The strip takes a third of the width (3 columns) and splits the height, less one
            // spacing, into 2 rows. With a 980 × 462 area (500 − 10 − 28), each cell is about
            // 326.7 × 226.
            int columns = 3;
            int rows = 2;

            Rect smallGraphsRect = Calc.GUIToRect(graphRect);
            smallGraphsRect.height = smallGraphsRect.height - graphSpacing;
            smallGraphsRect.width = smallGraphsRect.width / columns;
            smallGraphsRect.height = smallGraphsRect.height / rows;
            // y starts rows − 1 cell heights in and moves back one cell height per graph, so
            // lineGraphs[0] takes the offset cell and lineGraphs[1] the base cell; the break stops
            // at numLineGraphs even if rows grows.
            float y = smallGraphsRect.y + (smallGraphsRect.height * (rows - 1));

            int i = 0;

            smallGraphsRect.y = y;
            for (int row = 0; row < rows; row++)
            {
                lineGraphs[i].Layout(smallGraphsRect);
                // The autorange toggle button height fraction is set to 0, in line with
                // HasToggleAutoRangeButton being false in both configs.
                lineGraphs[i].ToggleAutorangeButtonPercentHeight = 0;
                i++;

                smallGraphsRect.y -= smallGraphsRect.height;
                if (i >= numLineGraphs) break;
            }

            // The quadrant graph gets the width to the right of the strip, for example about 653.3
            // of 980; when the strip is hidden it keeps the full width.
            graphRect.x += smallGraphsRect.width;
            graphRect.width -= smallGraphsRect.width;
        }

        ////////////////////////////
        // Emotion Quadrant Graph
        graphRect = Calc.GUIToRect(graphRect);
        quadrantGraph.Layout(graphRect);
    }

    protected override void PassOnGUIPage()
    {
        if (firstTimeOpenAlert != null)
        {
            firstTimeOpenAlert.Render();
        }

        toggleVisibilityButton.OnGUI();

        // On a transition the page is laid out again and the method returns, so the quadrant graph
        // is skipped for that pass and drawn in its new rectangle from the next pass.
        ToggleButton.ToggleStateType toggleState = toggleVisibilityButton.ToggleState;
        if (toggleState == ToggleButton.ToggleStateType.FromOffToOn)
        {
            showLeftGraphs = false;
            toggleVisibilityButton.Title = "Show";
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].Visible = false;
            }

            LayoutPage();
            return;
        }
        else if (toggleState == ToggleButton.ToggleStateType.FromOnToOff)
        {
            showLeftGraphs = true;
            toggleVisibilityButton.Title = "Hide";
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].Visible = true;
            }

            LayoutPage();
            return;
        }

        quadrantGraph.PassOnGUI();
    }

    public override void PassUpdate()
    {
        // Only the quadrant graph gets a per-frame call from this page.
        quadrantGraph.PassUpdate();
    }


    public override bool Start(float startTime = 0)
    {
        bool ret = base.Start(startTime);
        // Live mode only: in review mode only base.Start runs, and a failed base start skips
        // everything below.
        if (ret && playbackDataProvider == null)
        {
            // Start the advanced line graphs
            for (int i = 0; i < numLineGraphs; i++) lineGraphs[i].Run(startTime);
            quadrantGraph.Start();

            // Recalibrate the feedback channel
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                // Recalibration runs only when the client is connected and advanced graphing is
                // off. It disables auto recalibration on the primary feedback channel before
                // asking for a programmatic recalibration of that channel.
                if (!SVClient.instance.mAdvancedGraphing)
                {
                    var fbChSet = SVClient.instance.LoadedFeedbackChannelSet;
                    if (fbChSet != null)
                    {
                        string fbChClassName = fbChSet.PrimaryFeedbackChannelHandle.ClassName;
                        SVClient.instance.GenericDevice.DisableAutoRecalibrate(fbChClassName);
                        SVClient.instance.GenericDevice.Recalibrate(fbChClassName, TeldeTix.Biofeedback.CalibrationMode.Programmatic);
                    }
                }
            }
        }
        return ret;
    }

    public override void Reset()
    {
        // In review mode, Reset logs an error and changes nothing.
        if (playbackDataProvider != null)
        { 
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }
        
        base.Reset();
        // Each line graph is cleared and its Y-axis selection and baseline are hidden; the
        // quadrant graph is not reset here.
        for (int i = 0; i < numLineGraphs; i++)
        {
            lineGraphs[i].ResetAll();
            lineGraphs[i].YAxisSelectionVisible = false;
            lineGraphs[i].BaseLineVisible = false;
        }
    }

    public override bool Stop()
    {
        // In review mode, Stop returns false so callers can see that nothing stopped.
        if (playbackDataProvider != null)
        { 
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }
        
        var ret = base.Stop();
        // The graphs are stopped only when the base stop succeeds, which keeps the page and its
        // graphs in the same state.
        if (ret)
        {
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].Stop();
                lineGraphs[i].YAxisSelectionVisible = false;
            }

            quadrantGraph.Stop();
        }
        return ret;
    }

    public override bool Pause()
    {
        // Pause and Resume work in both modes and reach the graphs only when the base call
        // succeeds; OnInitialize relies on Pause in review mode.
        var ret = base.Pause();
        if (ret)
        {
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].Pause();
            }

            quadrantGraph.Pause();
        }
        return ret;
    }

    public override bool Resume()
    {
        var ret = base.Resume();
        if (ret)
        {
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].Resume();
            }
            
            quadrantGraph.Resume();
        }
        return ret;
    }

    public override void AddComment(string commentText)
    {
        for (int i = 0; i < numLineGraphs; i++)
        {
            // The comment goes to both line graphs, whose configs set AllowComments; −1 is passed
            // as given.
            lineGraphs[i].AddComment(commentText, -1);
        }
    }

    public override void PassOnPostRenderPage()
    {
    }

    public override void Destroy()
    {
        // Base teardown runs first, and then each owned object is released. The line graph
        // GameObjects are destroyed through Unity, which removes them once the current frame's
        // update ends.
        base.Destroy();

        //////////////
        // Quadrants
        if (quadrantGraph != null)
        {
            quadrantGraph.Destroy();
            quadrantGraph = null;
        }

        if (firstTimeOpenAlert != null)
        {
            // Hiding an open dialog keeps it from staying on screen after the page is gone.
            firstTimeOpenAlert.Hide();
            firstTimeOpenAlert = null;
        }

        for (int i = 0; i < numLineGraphs; i++)
        {
            UnityEngine.Object.Destroy(lineGraphs[i].gameObject);
        }
    }

    protected void OnAdvancedGraphEvent(AdvancedLineGraph sender, AdvancedLineGraph.GraphEventType type)
    {
    }

    protected void OnGraphLineEvent(LineGraphTraining sender, LineGraphTraining.GraphLineEventArgs args)
    {
    }

    public override float RightPadding
    {
        get
        {
            // Gap between the quadrant graph's right edge and the content's right edge: content at
            // x 0 and 1000 wide, with the graph at x 300 and 680 wide, gives 20.
            return contentRect.x + contentRect.width - (quadrantGraph.GraphRect.x + quadrantGraph.GraphRect.width);
        }
    }

    public override bool Enabled
    {
        set
        {
            // The comparison reads Enabled before base.Enabled is assigned, so the line graphs are
            // updated only on a real change.
            if (Enabled != value)
            {
                for (int i = 0; i < numLineGraphs; i++)
                {
                    lineGraphs[i].GUIEnabled = value;                    
                }
            }

            base.Enabled = value;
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
            for (int i = 0; i < numLineGraphs; i++)
            {
                // Only graphs whose GameObject carries a Camera have their depth set.
                Camera cam = lineGraphs[i].gameObject.GetComponent<Camera>();
                if (cam != null)
                {
                    cam.depth = value;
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
            // Keeps the GUI depth the same for the page and both line graphs.
            base.GUIDepth = value;
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].GUIDepth = value;  
            }
        }
    }
}
