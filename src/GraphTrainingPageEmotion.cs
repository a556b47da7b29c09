/*
 * Builds a page of five line graphs, each bound to SVClient.instance.GenericDevice, plus one
 * quadrant graph. The constructor creates each graph's GameObject under the scene's line-graph
 * canvas, hands it to the camera helper, adds its lines and then sets its label and properties.
 * LayoutPage fills a three-column grid column by column and gives the one cell left over to the
 * quadrant graph. Start, Stop, Pause and Resume pass on to the graphs only when the base page's
 * call returns true, and Reset always passes on after the base. The Enabled, CameraDepth and
 * GUIDepth setters copy the page's value onto each line graph.
 */
using UnityEngine;
using System;
using System.IO;

using TeldeTix;
using TeldeTix.Biofeedback;

public class GraphTrainingPageEmotion : GraphTrainingPageBase
{
    protected static readonly float absSCLGraphPercentWidth = 0.92f;
    /// <summary>
    /// Fraction of the content height used as a side margin: a content area 500 high gives 10 units
    /// on the left and 10 on the right.
    /// </summary>
    protected static readonly float graphSpacingPercent = 0.02f;
    protected static readonly float updateInterval = 0.033f;
    protected static readonly float toggleVisibilityButtonPercentHeight = 0.04f;

    /// <summary>
    /// A graph's index decides both the lines it gets in the constructor and its grid cell in
    /// LayoutPage, which fills down each column from row 0 and then moves across.
    /// </summary>
    protected AdvancedLineGraph[] lineGraphs;
    protected float updateTimer = 0f;
    protected float graphSpacing;

    /// <summary>
    /// Driven from PassUpdate and PassOnGUIPage, and laid out in a GUI-space rectangle, unlike the
    /// line graphs.
    /// </summary>
    protected QuadrantGraphEmotion quadrantGraph;

	/// <summary>
	/// Sizes the array and every per-graph loop. The constructor addresses graphs 0 to 4 directly.
	/// Five graphs in 3 columns need 2 rows, which leaves one free cell for the quadrant graph.
	/// </summary>
	protected int numLineGraphs = 5;

    protected Rect tableRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Content area with the side margins removed, recomputed on every layout.
    /// </summary>
    protected Rect bounds = new Rect(0, 0, 0, 0);


    /// <summary>
    /// Building a page creates all graph GameObjects at once, so the scene and the client must
    /// already be set up.
    /// </summary>
    public GraphTrainingPageEmotion()  : base()
    {
        lineGraphs = new AdvancedLineGraph[numLineGraphs];

        for (int i = 0; i < numLineGraphs; i++)
        {
            GameObject graphGameObject = new GameObject("Advanced Line Graph " + i.ToString());
            // The same path is looked up again for each graph. The object must exist, since its
            // transform is used without a null check.
            GameObject lineGraphCanvasGO = GameObject.Find("/GUI Layout/Line Graphs");
            graphGameObject.transform.parent = lineGraphCanvasGO.transform;

            // The CameraDepth setter later reads any Camera component on these same objects.
            GraphTrainingPageBase.CreateCameraForTheGraph(graphGameObject);

            // SVClient.instance is used here directly, so it must be set before the page is built.
            lineGraphs[i] = AdvancedLineGraph.Create(graphGameObject, SVClient.instance.GenericDevice);
        }


        // The first line on every graph is opaque orange. Companion lines are translucent red and
        // then translucent magenta at alpha 0.3, and all legend colours use alpha 0.5. Every line
        // on every graph takes its disabled tint from graph 0.
        lineGraphs[0].AddLine("WDSCL", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });
        // Graph 1 shows ID_AROUSAL with companions labelled SC Ranged and HR Direction. Graph 3
        // shows the same arousal id with different companions.
        lineGraphs[1].AddLine(Measurements.ID_AROUSAL, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });
        lineGraphs[1].AddLine(Measurements.ID_SCLRANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f),
            LegendText = "SC Ranged"
        });
        lineGraphs[1].AddLine(Measurements.ID_ACTIVITY, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 1.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 1.0f, 0.5f),
            LegendText = "HR Direction"
        });


        // Graph 2 pairs WDHRS with WDHRA, whose legend text is Average.
        lineGraphs[2].AddLine("WDHRS", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });
        lineGraphs[2].AddLine("WDHRA", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f),
            LegendText = "Average"
        });

        lineGraphs[3].AddLine(Measurements.ID_AROUSAL, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });
        lineGraphs[3].AddLine(Measurements.ID_SCLSTABILITYRANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f),
            LegendText = "SC Stability"
        });
        lineGraphs[3].AddLine(Measurements.ID_SCLABOVEAVERAGERANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 1.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 1.0f, 0.5f),
            LegendText = "SC Direction"
        }); 

        // Graph 4 shows ID_VALENCE with companions labelled LF/HF and HR Range.
        lineGraphs[4].AddLine(Measurements.ID_VALENCE, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });
        lineGraphs[4].AddLine(Measurements.ID_HRVRANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f),
            LegendText = "LF/HF"
        });
        lineGraphs[4].AddLine(Measurements.ID_HRRANGERANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 1.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 1.0f, 0.5f),
            LegendText = "HR Range"
        });

        // Runs after all lines exist. The second argument is always the id of the first line added
        // to that graph, and the third is its label. Graphs 1 and 3 share the Arousal label and
        // the same three numbers, but differ in the final flag.
        lineGraphs[0].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, "WDSCL", "SCL", 2.0f, 4.0f, 1.0f, true);
        lineGraphs[1].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_AROUSAL, "Arousal", -1.0f, 1.0f, 1.0f, false);
        lineGraphs[2].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, "WDHRS", "HR", 60.0f, 90.0f, 10.0f, true);
        lineGraphs[3].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_AROUSAL, "Arousal", -1.0f, 1.0f, 1.0f, true);
        lineGraphs[4].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_VALENCE, "Valence", -1.0f, 1.0f, 1.0f, false);
 


        for (int i = 0; i < numLineGraphs; i++)
        {
            // All graphs report graph events and line events to the same two page methods.
            lineGraphs[i].EventCallback = OnAdvancedGraphEvent;
            lineGraphs[i].GraphLineEventHandler = OnGraphLineEvent;
        }


        quadrantGraph = new QuadrantGraphEmotion();

    }

    /// <summary>
    /// Example with contentRect (0, 0, 1000, 500): spacing is 10 and bounds becomes (10, 0, 980,
    /// 500). Cells are about 326.67 by 250 and topy is 250. Graphs 0 and 1 sit at x 10 with y 250
    /// and then y 0, graphs 2 and 3 at x 336.67, and graph 4 at x 663.33, y 250.
    /// </summary>
    protected override void LayoutPage()
    {
        bounds = contentRect;

        // The margin comes from the height but trims only the left and right edges; y and height
        // stay as given.
        graphSpacing = graphSpacingPercent * bounds.height;

        bounds.x += graphSpacing;
        bounds.width -= 2 * graphSpacing;

        Rect bounds2 = bounds;
        int numCols = 3;
        // ceil(5 / 3) = 2 rows.
        int numRows = Mathf.CeilToInt((float)numLineGraphs / (float)numCols);

        bounds2.width /= numCols;
        bounds2.height /= numRows;

        // Row 0 takes the largest y, and each later row in a column is one cell height lower in y.
        float topy = bounds2.y + bounds2.height * (numRows - 1);
 

        int graphNum = 0;
        for (int c = 0; c < numCols; c++)
        {
            bounds2.y = topy;

            for (int r = 0; r < numRows; r++)
            {
                lineGraphs[graphNum].Layout(bounds2);
                lineGraphs[graphNum].ToggleAutorangeButtonPercentHeight = 0;
                graphNum++;

                // Stepping down before the end check matters here. After graph 4, bounds2 is left
                // on the free cell below it (x 663.33, y 0 in the example), and that cell goes to
                // the quadrant graph.
                bounds2.y -= bounds2.height;

                if (graphNum >= numLineGraphs)
                {
                    break;
                }
            }

            // The inner break only leaves the row loop; this one stops further columns once every
            // graph is placed.
            if (graphNum >= numLineGraphs) 
            {
                break;
            }

            bounds2.x += bounds2.width;
        }

        // Line graphs take grid rectangles as they are, while the quadrant graph's cell first goes
        // through Calc.RectToGUI.
        Rect quadrantBounds = Calc.RectToGUI(bounds2);
        quadrantGraph.Layout(quadrantBounds);
    }
 

    protected override void PassOnGUIPage()
    {
        // Only the quadrant graph is drawn in this GUI pass.
        quadrantGraph.PassOnGUI();
    }


    public override void PassUpdate()
    {
        updateTimer += UnityEngine.Time.deltaTime;

        // Of the two graph kinds, only the quadrant graph receives a per-frame call from this
        // method.
        quadrantGraph.PassUpdate();
    }
 

    public override bool Start(float startTime = 0.0f)
    {
        // The base result gates everything below and is returned unchanged.
        bool ret = base.Start(startTime);

        if (ret)
        {
            for (int i = 0; i < numLineGraphs; i++)
            {
                // All line graphs start with the same startTime.
                lineGraphs[i].Run(startTime);
            }

            quadrantGraph.Start();

            // With no client, no connection or no loaded channel set, calibration is skipped and
            // the graphs still run.
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                FeedbackChannelHandleSet fchs = SVClient.instance.LoadedFeedbackChannelSet;
                if (fchs != null)
                {
                    string className = fchs.PrimaryFeedbackChannelHandle.ClassName;

                    // Auto recalibration is turned off for the primary channel's class before a
                    // programmatic recalibration of that same class is requested.
                    SVClient.instance.GenericDevice.DisableAutoRecalibrate(className);
                    SVClient.instance.GenericDevice.Recalibrate(className, CalibrationMode.Programmatic);
                }
            }
        }

        
        return ret;
    }

    //reset is called if starting to run the same test again
    public override void Reset()
    {
        base.Reset();

        for (int i = 0; i < numLineGraphs; i++)
        {
            // Each graph is cleared, and its y-axis selection and baseline are hidden.
            lineGraphs[i].ResetAll();
            lineGraphs[i].YAxisSelectionVisible = false;
            lineGraphs[i].BaseLineVisible = false;
        }
    }


    public override bool Stop()
    {
        // If the base refuses, no graph is touched and false is returned.
        bool ret = base.Stop();

        if (ret)
        {
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].Stop();
                // The y-axis selection is hidden on stop as well as on reset.
                lineGraphs[i].YAxisSelectionVisible = false;
            }

            quadrantGraph.Stop();
        }

        return ret;
    }
 

    public override bool Pause()
    {
        // Same gate as Stop: a false from the base leaves every graph untouched.
        bool ret = base.Pause();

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
        bool ret = base.Resume();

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
            // Each line graph receives the same text with -1f as the second argument; the quadrant
            // graph receives none.
            lineGraphs[i].AddComment(commentText, -1f);
        }
    }
 

    public override void PassOnPostRenderPage()
    {
 
    }

    public override void Destroy()
    {
        base.Destroy();

        for (int i = 0; i < numLineGraphs; i++) 
        {
            // Unity defers Object.Destroy to the end of the frame. Destroying the GameObject also
            // removes every component on it.
            UnityEngine.Object.Destroy(lineGraphs[i].gameObject);
        }
    }


    protected void OnAdvancedGraphEvent(AdvancedLineGraph sender, AdvancedLineGraph.GraphEventType type)
    {
    }

    protected void OnGraphLineEvent(LineGraphTraining sender, LineGraphTraining.GraphLineEventArgs args)
    {
 
    }


    /// <summary>
    /// Example: a contentRect ending at x 1000 and a graph 4 whose GraphRect ends at 990 give 10.
    /// </summary>
    public override float RightPadding
    {
        get
        {
            // Padding is measured from the last graph, which is in the rightmost column.
            return contentRect.x + contentRect.width - (lineGraphs[numLineGraphs - 1].GraphRect.x + lineGraphs[numLineGraphs - 1].GraphRect.width);
        }
    }
 

    public override bool Enabled
    {
        set
        {
            // The comparison must come before the assignment below. After it, base.Enabled would
            // already equal value and the graphs would never be updated. Graphs are touched only
            // on a real change, and the getter is inherited.
            if (base.Enabled != value)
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
        set
        {
            base.CameraDepth = value;

            for (int i = 0; i < numLineGraphs; i++) 
            {
                Camera cam = lineGraphs[i].gameObject.GetComponent<Camera>();
                // Graphs without a Camera component are skipped; the others take the page's camera
                // depth.
                if (cam != null)
                {
                    cam.depth = value;
                }
            }
        }

        get
        {
            return base.CameraDepth;
        }
    }

    public override int GUIDepth
    {
        set
        {
            base.GUIDepth = value;

            for (int i = 0; i < numLineGraphs; i++) 
            {
                // Each line graph takes the page's GUI depth; the quadrant graph is not given one
                // here.
                lineGraphs[i].GUIDepth = value;
            }
        }

        get
        {
            return base.GUIDepth;
        }
    }
}
