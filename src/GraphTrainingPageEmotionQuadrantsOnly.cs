/*
 * Builds a page that shows only the emotion quadrant graph, centred in the padded content area and
 * driven live, with no toggle and no side graphs. Lifecycle calls go through the base page and
 * then to the quadrant graph, and Start also asks a connected device to recalibrate its primary
 * feedback channel.
 */
using UnityEngine;

public class GraphTrainingPageEmotionQuadrantsOnly : GraphTrainingPageBase {

    protected AdvancedLineGraph[] lineGraphs;
    protected int numLineGraphs;

    protected static readonly float absSCLGraphPercentWidth = 0.92f;
    protected static readonly float graphSpacingPercent = 0.02f;
    protected static readonly float updateInterval = 0.033f;  // Wait 33 ms between updates
    protected static readonly float toggleVisibilityButtonPercentHeight = 0.04f;

    protected float updateTimer;

    protected float graphSpacing;  // Spacing between the graph and LITE results

    protected QuadrantGraphEmotion quadrantGraph;

    protected Rect tableRect = new Rect(0, 0, 0, 0);
    protected Rect bounds = new Rect(0, 0, 0, 0);

    public GraphTrainingPageEmotionQuadrantsOnly(){
        // Uses the parameterless QuadrantGraphEmotion constructor, the same one the two-graph page
        // uses in live mode.
        quadrantGraph = new QuadrantGraphEmotion();
    }

    protected override void LayoutPage() {
        bounds = contentRect;
        // Spacing is 2% of the content height: a height of 500 gives 10, which trims 10 from each
        // side so a 1000-wide area becomes 980.
        graphSpacing = graphSpacingPercent * bounds.height;

        // Bounds is the rectangle allocated for the graphs
        bounds.x += graphSpacing;
        bounds.width -= 2.0f * graphSpacing;

        Rect graphRect = Calc.RectToGUI(bounds);

        // The quadrant graph is not given the padded bounds directly but a rectangle that
        // Calc.SizeRectInRect places centred inside them.
        graphRect = Calc.SizeRectInRect(graphRect, 1, 1, Calc.Align.CenterCenter, new Vector2(0, 0), 1.25f, true);

        quadrantGraph.Layout(graphRect);

    }

    protected override void PassOnGUIPage() {
        quadrantGraph.PassOnGUI();
    }


    public override void PassUpdate() {
        updateTimer += Time.deltaTime;

        // The quadrant graph is advanced once per frame from here.
        quadrantGraph.PassUpdate();

    }

    public override bool Start(float startTime = 0) {
        bool ret = base.Start(startTime);
        // The work below runs only after a successful base start.
        if (ret) {
            // Start the advanced line graphs
            for (int i = 0; i < numLineGraphs; i++)
                lineGraphs[i].Run(startTime);
            quadrantGraph.Start();

            // Recalibrate the feedback channel
            if (SVClient.instance != null &&
                  SVClient.instance.IsConnected()) {

                // Recalibration needs a connected client and a loaded feedback channel set, and
                // unlike the two-graph page it does not check advanced graphing. Auto
                // recalibration of the primary channel is disabled before a programmatic
                // recalibration is requested.
                var fbChSet = SVClient.instance.LoadedFeedbackChannelSet;
                if (fbChSet != null) {
                    string fbChClassName = fbChSet.PrimaryFeedbackChannelHandle.ClassName;
                    SVClient.instance.GenericDevice.DisableAutoRecalibrate(fbChClassName);
                    SVClient.instance.GenericDevice.Recalibrate(fbChClassName, TeldeTix.Biofeedback.CalibrationMode.Programmatic);
                }
            }
        }
        return ret;
    }

    public override void Reset() {
        // Reset acts on the base page and the line graphs; the quadrant graph is not reset here.
        base.Reset();
        for (int i = 0; i < numLineGraphs; i++) {
            lineGraphs[i].ResetAll();
            lineGraphs[i].YAxisSelectionVisible = false;
            lineGraphs[i].BaseLineVisible = false;
        }

    }

    public override bool Stop() {
        // The quadrant graph is stopped only when the base stop succeeds, and Pause and Resume
        // follow the same rule.
        var ret = base.Stop();
        if (ret) {
            for (int i = 0; i < numLineGraphs; i++) {
                lineGraphs[i].Stop();
                lineGraphs[i].YAxisSelectionVisible = false;
            }

            quadrantGraph.Stop();
        }
        return ret;
    }

    public override bool Pause() {
        var ret = base.Pause();
        if (ret) {
            for (int i = 0; i < numLineGraphs; i++) {
                lineGraphs[i].Pause();
            }

            quadrantGraph.Pause();
        }
        return ret;
    }

    public override bool Resume() {
        var ret = base.Resume();
        if (ret) {
            for (int i = 0; i < numLineGraphs; i++) {
                lineGraphs[i].Resume();
            }
            
            quadrantGraph.Resume();
        }
        return ret;
    }

    public override void AddComment(string commentText) {
        for (int i = 0; i < numLineGraphs; i++) {
            lineGraphs[i].AddComment(commentText, -1);
        }
    }

    public override void PassOnPostRenderPage() {
    }

    public override void Destroy() {
        base.Destroy();

        for (int i = 0; i < numLineGraphs; i++) {
            UnityEngine.Object.Destroy(lineGraphs[i].gameObject);
        }
    }

    protected void OnAdvancedGraphEvent(AdvancedLineGraph sender, AdvancedLineGraph.GraphEventType type) {
        return;
    }

    protected void OnGraphLineEvent(LineGraphTraining sender, LineGraphTraining.GraphLineEventArgs args) {
        return;
    }

    public override float RightPadding {
        get {
            // Always reports zero right padding, whatever the quadrant graph's laid-out rectangle
            // is.
            return 0;
        }
    }

    public override bool Enabled {
        set {
            // The comparison reads Enabled before base.Enabled is assigned, so the graphs are
            // updated only on a real change.
            if (Enabled != value) {
                for (int i = 0; i < numLineGraphs; i++) {
                    lineGraphs[i].GUIEnabled = value;
                }
            }

            base.Enabled = value;
        }
    }

    public override float CameraDepth {
        get {
            return base.CameraDepth;
        }
        set {
            base.CameraDepth = value;
            for (int i = 0; i < numLineGraphs; i++) {
                Camera cam = lineGraphs[i].gameObject.GetComponent<Camera>();
                if (cam != null) {
                    cam.depth = value;
                }
            }
        }
    }

    public override int GUIDepth {
        get {
            return base.GUIDepth;
        }
        set {
            base.GUIDepth = value;
            for (int i = 0; i < numLineGraphs; i++) {
                lineGraphs[i].GUIDepth = value;
                
            }
        }
    }
}
