/*
 * Builds a page of twelve line graphs, each bound to SVClient.instance.GenericDevice and each led
 * by one measurement line, with translucent companion lines added to six of them. The constructor
 * creates each graph's GameObject under the scene's line-graph canvas, hands it to the camera
 * helper, adds the lines and sets each graph's label and properties. LayoutPage fills a
 * three-column, four-row grid column by column, leaving no cell free. Start, Stop, Pause and
 * Resume pass on to the graphs only when the base page's call returns true, and Reset always
 * passes on after the base. The Enabled, CameraDepth and GUIDepth setters copy the page's value
 * onto each graph.
 */
using UnityEngine;
using System;
using System.IO;

using TeldeTix;
using TeldeTix.Biofeedback;

public class GraphTrainingPageEmotionFull : GraphTrainingPageBase
{
    protected static readonly float absSCLGraphPercentWidth = 0.92f;
    /// <summary>
    /// Fraction of the content height used as a side margin: a content area 800 high gives 16 units
    /// on the left and 16 on the right.
    /// </summary>
    protected static readonly float graphSpacingPercent = 0.02f;
    protected static readonly float updateInterval = 0.033f;
    protected static readonly float toggleVisibilityButtonPercentHeight = 0.04f;

    /// <summary>
    /// A graph's index decides both its lines in the constructor and its grid cell in LayoutPage,
    /// which fills down each column from row 0 and then moves across.
    /// </summary>
    protected AdvancedLineGraph[] lineGraphs;
 
    protected float graphSpacing;


	/// <summary>
	/// Sizes the array and every per-graph loop. The constructor addresses graphs 0 to 11 directly.
	/// Twelve graphs in 3 columns make 4 full rows.
	/// </summary>
	protected int numLineGraphs = 12;

    protected Rect tableRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Content area with the side margins removed, recomputed on every layout.
    /// </summary>
    protected Rect bounds = new Rect(0, 0, 0, 0);


    /// <summary>
    /// Building a page creates all twelve graph GameObjects at once, so the scene and the client
    /// must already be set up.
    /// </summary>
    public GraphTrainingPageEmotionFull()  : base()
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


        // Every graph first gets one opaque orange line, with its legend colour at alpha 0.5.
        // Every line on every graph takes its disabled tint from graph 0, not from its own graph.
        lineGraphs[0].AddLine("WDHRS", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        // SetProperties below labels WDZ22 as HR Ranged and WDZ21 as HR Mirrored.
        lineGraphs[1].AddLine("WDZ22", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        lineGraphs[2].AddLine("WDZ21", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        // Graph 3 leads with ID_AROUSAL and later gets two companion lines.
        lineGraphs[3].AddLine(Measurements.ID_AROUSAL, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });


        // Graphs 4 and 5 each get a valence companion line further down.
        lineGraphs[4].AddLine(Measurements.ID_HRRANGERANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        lineGraphs[5].AddLine(Measurements.ID_HRMIRROREDRANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        // SetProperties labels WDHRVLFPABS as LF/HF. Graph 7's ID_HRVRANGED is labelled LF/HF
        // Ranged.
        lineGraphs[6].AddLine("WDHRVLFPABS", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        lineGraphs[7].AddLine(Measurements.ID_HRVRANGED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        lineGraphs[8].AddLine(Measurements.ID_HRSMOOTH, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        // Graphs 9, 10 and 11 hold the lines labelled LF Dominance, LF and HF.
        lineGraphs[9].AddLine(Measurements.ID_LFDOMINANT, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        lineGraphs[10].AddLine(Measurements.ID_HRLF, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        lineGraphs[11].AddLine(Measurements.ID_HRHF, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.5f, 0.0f, 1.0f),
            LegendColor = new Color(1.0f, 0.5f, 0.0f, 0.5f)
        });

        // Companion lines are added only after all twelve graphs have their first line. Each
        // ID_VALENCE companion is translucent red at alpha 0.3, with no LegendText set.
        lineGraphs[4].AddLine(Measurements.ID_VALENCE, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f)
        });
        lineGraphs[5].AddLine(Measurements.ID_VALENCE, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f)
        });
        lineGraphs[7].AddLine(Measurements.ID_VALENCE, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f)
        });
        lineGraphs[8].AddLine(Measurements.ID_VALENCE, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f)
        });
        lineGraphs[9].AddLine(Measurements.ID_VALENCE, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f)
        });

        // Graph 3 gets its companions in this order: ID_VALENCEADJUSTED in magenta at alpha 0.4,
        // then ID_VALENCE in translucent red.
        lineGraphs[3].AddLine(Measurements.ID_VALENCEADJUSTED, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 1.0f, 0.4f),
            LegendColor = new Color(1.0f, 0.0f, 1.0f, 0.5f)
        });
        lineGraphs[3].AddLine(Measurements.ID_VALENCE, new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.0f, 0.0f, 0.3f),
            LegendColor = new Color(1.0f, 0.0f, 0.0f, 0.5f)
        });

 
        // Runs after all lines exist. The second argument is always the id of that graph's first
        // line, and the third is its label. Graphs 0 to 2 end with true and graphs 3 to 11 with
        // false.
        lineGraphs[0].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, "WDHRS", "HR", 60.0f, 90.0f, 10.0f, true);
        lineGraphs[1].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, "WDZ22", "HR Ranged", 5.0f, 20.0f, 5.0f, true);
        lineGraphs[2].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, "WDZ21", "HR Mirrored", 5.0f, 20.0f, 5.0f, true);
        lineGraphs[3].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_AROUSAL, "Arousal", -1.0f, 1.0f, 1.0f, false);
        lineGraphs[4].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_HRRANGERANGED, "HR Range Ranged", -1.0f, 1.0f, 1.0f, false);
        lineGraphs[5].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_HRMIRROREDRANGED, "HR Mirrored Ranged", -1.0f, 1.0f, 1.0f, false);
        // Graphs 6, 10 and 11 share the numbers 0.2, 1.0 and 0.5. Graphs 1 and 2 share 5, 20 and
        // 5. The other graphs from 3 to 11 use -1, 1 and 1.
        lineGraphs[6].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, "WDHRVLFPABS", "LF/HF", 0.2f, 1.0f, 0.5f, false);
        lineGraphs[7].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_HRVRANGED, "LF/HF Ranged", -1.0f, 1.0f, 1.0f, false);
        lineGraphs[8].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_HRSMOOTH, "LF/HF Fixed Range", -1.0f, 1.0f, 1.0f, false);
        lineGraphs[9].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_LFDOMINANT, "LF Dominance", -1.0f, 1.0f, 1.0f, false);
        lineGraphs[10].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_HRLF, "LF", 0.2f, 1.0f, 0.5f, false);
        lineGraphs[11].SetProperties(AdvancedLineGraph.GraphConfig.Ranged, Measurements.ID_HRHF, "HF", 0.2f, 1.0f, 0.5f, false);
 



        for (int i = 0; i < numLineGraphs; i++)
        {
            // All graphs report graph events and line events to the same two page methods.
            lineGraphs[i].EventCallback = OnAdvancedGraphEvent;
            lineGraphs[i].GraphLineEventHandler = OnGraphLineEvent;
        }
  
    }

    /// <summary>
    /// Example with contentRect (0, 0, 1200, 800): spacing is 16 and bounds becomes (16, 0, 1168,
    /// 800). Rows are ceil(12 / 3) = 4, cells are about 389.33 by 200, and topy is 600. Column 0
    /// holds graphs 0 to 3 at y 600, 400, 200 and 0. Graphs 4 to 7 sit at x 405.33, and graphs 8 to
    /// 11 at x 794.67.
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
                // Set on every layout pass, right after the graph receives its rectangle.
                lineGraphs[graphNum].ToggleAutorangeButtonPercentHeight = 0;
                graphNum++;

                // The end check comes before the step down, so bounds2 stays on the last graph's
                // cell; nothing reads it after the loop.
                if (graphNum >= numLineGraphs)
                {
                    break;
                }

                bounds2.y -= bounds2.height;

            }

            // The inner break only leaves the row loop; this one stops further columns when the
            // count does not fill the grid.
            if (graphNum >= numLineGraphs)
            {
                break;
            }

            bounds2.x += bounds2.width;
        }
    }


    protected override void PassOnGUIPage()
    {
  
    }


    public override void PassUpdate()
    {
        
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

        }

        return ret;
    }


    public override bool Resume()
    {
        // A false from the base leaves every graph untouched and is passed back.
        bool ret = base.Resume();

        if (ret)
        {
            for (int i = 0; i < numLineGraphs; i++)
            {
                lineGraphs[i].Resume();
            }

        }

        return ret;
    }

    public override void AddComment(string commentText)
    {
        for (int i = 0; i < numLineGraphs; i++) 
        {
            // Each of the twelve graphs receives the same text with -1f as the second argument.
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
    /// With 12 graphs the last is graph 11, at the foot of column 2. Example: a contentRect ending
    /// at x 1200 and a GraphRect ending at 1184 give 16.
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
            // The base value is set first, then each of the twelve graphs takes the same GUI
            // depth.
            base.GUIDepth = value;

            for (int i = 0; i < numLineGraphs; i++) 
            {
                lineGraphs[i].GUIDepth = value;
            }
        }

        get
        {
            return base.GUIDepth;
        }
    }
}
