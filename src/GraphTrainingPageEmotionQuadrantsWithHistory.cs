/*
 * Splits the page's content area into a line graph on the left and an emotion quadrant graph on
 * the right. The constructor wraps the generic device in a DeviceDecorator, registers fourteen
 * overrides EMO_0 to EMO_13, and adds one line per id to the single line graph. On each update,
 * PassUpdate copies the y value of entries 0 to 13 of the emotion strengths spectral channel into
 * the decorator's matching scalar channels and redraws each line. It also logs the quadrant name
 * whenever the quadrant graph's most active quadrant changes. Start, Stop, Pause and Resume pass
 * on to the graphs only when the base call returns true.
 */
using UnityEngine;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Data;
using static TeldeTix.Math;

public class GraphTrainingPageEmotionQuadrantsWithHistory : GraphTrainingPageBase
{
    // protected class members
    protected static readonly float absSCLGraphPercentWidth = 0.92f;
    /// <summary>
    /// Fraction of the content height used as a horizontal margin. For example, a content height of
    /// 500 gives a spacing of 10.
    /// </summary>
    protected static readonly float graphSpacingPercent = 0.02f;
    protected static readonly float updateInterval = 0.033f;
    protected static readonly float toggleVisibilityButtonPercentHeight = (0.04f);
	
    // protected members
    protected int numLineGraphs = 1;
    /// <summary>
    /// Sized to numLineGraphs in the constructor. Each entry owns its own GameObject, which Destroy
    /// removes.
    /// </summary>
    protected AdvancedLineGraph[] lineGraphs;
    protected Rect tableRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Working copy of contentRect, shrunk by the side margins in LayoutPage.
    /// </summary>
    protected Rect bounds = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Grows by the frame delta on every PassUpdate.
    /// </summary>
    protected float updateTimer;
    /// <summary>
    /// Margin in pixels derived from graphSpacingPercent, recomputed on every layout.
    /// </summary>
    protected float graphSpacing;
    /// <summary>
    /// Right-hand graph. This page drives its layout, OnGUI, update and its start, stop, pause and
    /// resume calls.
    /// </summary>
    protected QuadrantGraphEmotion quadrantGraph;

    // private members
    private DeviceDecorator device;

    /**
     * constructor
     */
    public GraphTrainingPageEmotionQuadrantsWithHistory()
    {
        // SVClient.instance is passed both as the wrapped device source and as the measurement
        // registry, so it must already exist when the page is constructed.
        device = new DeviceDecorator(SVClient.instance.GenericDevice,
            (IMeasurementRegistry)(SVClient.instance));

        // The array is created before the loop fills it, and the line setup below indexes it
        // directly.
        lineGraphs = new AdvancedLineGraph[numLineGraphs];

        for (int i = 0; i < numLineGraphs; i++)
        {
            // Each graph gets its own GameObject, named with its index so that several graphs stay
            // distinguishable in the hierarchy.
            GameObject obj = new GameObject("Advanced Line Graph " + i);
            // put the LineGraphs under an anchor named "/GUI Layout/Line Graphs"
            GameObject parentTrans = GameObject.Find("/GUI Layout/Line Graphs");
            // GameObject.Find returns null when the anchor is missing, so the page requires "/GUI
            // Layout/Line Graphs" to exist in the scene before construction.
            obj.transform.parent = parentTrans.transform;
            // The CameraDepth setter later looks up a Camera component on this same object.
            CreateCameraForTheGraph(obj);

            // The graph is bound to the decorator so it can resolve the EMO_* ids that exist only
            // as overrides there.
            lineGraphs[i] = AdvancedLineGraph.Create(obj, (IDevice)(device));
        }

        //--EMO_EmotionStrength_Array--

        // The emotions are measured in percent.
        MeasurementInfo curEMOMeasurement = new MeasurementInfo();

        // Each id EMO_n pairs with entry n of the emotion array in PassUpdate. The same string
        // must be used in the override, in AddLine and in the update calls.
        curEMOMeasurement.Id = "EMO_0";
        curEMOMeasurement.Name = "Pleasant";
        // Every emotion override uses the span 0 to 1.
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        // Each override is registered on the decorator before the line with the same id is added
        // to the graph.
        device.SetMeasurementOverride(curEMOMeasurement);

        // The legend colour repeats the line's RGB at alpha 0.5. All fourteen lines follow this
        // pattern with width 2.
        lineGraphs[0].AddLine("EMO_0", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0.267f, 0.82f, 1.0f),
            LegendColor = new Color(0.267f, 0.82f, 1.0f, 0.5f),
        });

        // A new MeasurementInfo is created for each id instead of editing the one already passed
        // to SetMeasurementOverride.
        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_1";
        curEMOMeasurement.Name = "Alert";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";


        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_1", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.698f, 0.267f),
            LegendColor = new Color(1.0f, 0.698f, 0.267f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_2";
        curEMOMeasurement.Name = "Elated";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_2", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.973f, 0.267f),
            LegendColor = new Color(1.0f, 0.973f, 0.267f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_3";
        curEMOMeasurement.Name = "Calm";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_3", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0.176f, 0.467f, 0.769f),
            LegendColor = new Color(0.176f, 0.467f, 0.769f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_4";
        curEMOMeasurement.Name = "Peaceful";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_4", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0.016f, 0.745f, 0.624f),
            LegendColor = new Color(0.016f, 0.745f, 0.624f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_5";
        curEMOMeasurement.Name = "Relaxed";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_5", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0.016f, 0.196f, 0.776f),
            LegendColor = new Color(0.016f, 0.196f, 0.776f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_6";
        curEMOMeasurement.Name = "Anxious";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_6", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1.0f, 0.212f, 0f),
            LegendColor = new Color(1.0f, 0.212f, 0f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_7";
        curEMOMeasurement.Name = "Scared";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_7", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0.502f, 0f, 0f),
            LegendColor = new Color(0.502f, 0f, 0f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_8";
        curEMOMeasurement.Name = "Angry";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_8", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1f, 0f, 0f),
            LegendColor = new Color(1f, 0f, 0f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_9";
        curEMOMeasurement.Name = "Unhappy";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_9", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0.439f, 0.247f, 0.247f),
            LegendColor = new Color(0.439f, 0.247f, 0.247f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_10";
        curEMOMeasurement.Name = "Very Excited";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_10", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1f, 0f, 0.565f),
            LegendColor = new Color(1f, 0f, 0.565f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_11";
        curEMOMeasurement.Name = "Happy";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_11", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(1f, 0f, 1f),
            LegendColor = new Color(1f, 0f, 1f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_12";
        curEMOMeasurement.Name = "Deeply Relaxed";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_12", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0f, 0.078f, 0.235f),
            LegendColor = new Color(0f, 0.078f, 0.235f, 0.5f),
        });

        curEMOMeasurement = new MeasurementInfo();
        curEMOMeasurement.Id = "EMO_13";
        curEMOMeasurement.Name = "Uncomfortable";
        curEMOMeasurement.Range = new TeldeTix.Math.Range(0, 1);
        curEMOMeasurement.Units = "percent";
        curEMOMeasurement.ShortUnits = "%";

        device.SetMeasurementOverride(curEMOMeasurement);

        lineGraphs[0].AddLine("EMO_13", new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 2,
            DisabledLineTintColor = lineGraphs[0].DisabledGUITintColor,
            LineColor = new Color(0.463f, 0.255f, 0.031f),
            LegendColor = new Color(0.463f, 0.255f, 0.031f, 0.5f),
        });

        // Turns off the urgent-reading display for the emotion graph.
        lineGraphs[0].UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.None;

        // event callbacks
        for (int i = 0; i < numLineGraphs; i++)
        {
            // Both handlers are empty in this class and only receive events.
            lineGraphs[i].EventCallback = new AdvancedLineGraph.AdvancedGraphEventDelegate(OnAdvancedGraphEvent);
            // Line events arrive through a separate delegate from the graph-level events.
            lineGraphs[i].GraphLineEventHandler = new LineGraphTraining.GraphLineEventDelegate(OnGraphLineEvent);
        }

        // Created after the line graphs. Its size is set only when LayoutPage runs.
        quadrantGraph = new QuadrantGraphEmotion();
    }

    /**
     * Lay out the graph inside the page's content rectangle
     **/
    protected override void LayoutPage()
    {
        // Rect is a struct, so the margin changes below alter bounds without touching contentRect.
        this.bounds = this.contentRect;

        // The spacing comes from the height but is applied horizontally. For example, a 1000x500
        // content rect gives a spacing of 10, bounds.x grows by 10 and the width drops to 980.
        this.graphSpacing = GraphTrainingPageEmotionQuadrantsWithHistory.graphSpacingPercent * this.bounds.height;
        this.bounds.x += this.graphSpacing;
        this.bounds.width -= (2.0f * this.graphSpacing);

        // the left half holds the line graph, the right half the quadrant graph

        Rect firstGraphRect = this.bounds;
        // Continuing the example, each half is 490 wide.
        firstGraphRect.width = firstGraphRect.width / 2;

        this.lineGraphs[0].Layout(firstGraphRect);
        // A height of 0 gives the autorange toggle button no vertical space.
        this.lineGraphs[0].ToggleAutorangeButtonPercentHeight = 0;

        Rect secondGraphRect = firstGraphRect;
        // The right half starts where the left half ends and has the same width, so together they
        // cover exactly the margined bounds.
        secondGraphRect.x += firstGraphRect.width;

        // Only the quadrant graph receives its rect after Calc.RectToGUI. The line graph gets the
        // rect unconverted.
        Rect secondRectGUI = Calc.RectToGUI(secondGraphRect);

        this.quadrantGraph.Layout(secondRectGUI);
    }

    /**
     * All OnGUI calls go here
     **/
    protected override void PassOnGUIPage()
    {
        // Only the quadrant graph draws here. The line graphs are not called from this method.
        this.quadrantGraph.PassOnGUI();
    }

    /**
     * All Update calls go here
     **/
    public override void PassUpdate()
    {
        // update the timer by frame-time, to better keep in line with update interval
        this.updateTimer += UnityEngine.Time.deltaTime;

        // Read before the quadrant graph updates, so a change caused by this frame's update can be
        // detected.
        int oldQuadrant = this.quadrantGraph.quadrantIndexMostActive;

        this.quadrantGraph.PassUpdate();

        // Add user comments to the quadrant transition.
        if (this.quadrantGraph.quadrantIndexMostActive != oldQuadrant &&
            this.quadrantGraph.quadrantIndexMostActive >= 0)
        {
            // Reached only when the index changed and the new index is non-negative. A move from 2
            // to -1 logs nothing, while a later move from -1 to 2 logs quadrant 2's name through
            // AddComment and the session comment.
            string quadrantName = this.quadrantGraph.GetAreaName(this.quadrantGraph.quadrantIndexMostActive);

            //  Save to the session log
            this.AddComment(quadrantName);

            // The same name goes both to the graph comments and to the session log.
            SVClient.instance.SVSessionComment(quadrantName, true);
        }

        // Fetched from the generic device on every update, not from the decorator. When it is
        // null, none of the EMO_* values or lines change this frame.
        ISpectralDataChannel emotionArrayChannel = SVClient.instance.GenericDevice.GetSpectralDataChannel(Measurements.ID_EMOTIONSTRENGTHSARRAY);
        Vector2 val;


        if (emotionArrayChannel != null)
        {

            // Only the y component of each Vector2 is used. The channel must hold at least 14
            // entries, since indexes 0 to 13 are read without a bounds check.
            val = emotionArrayChannel[0].Value;


            this.device.SetScalarDataChannelValue("EMO_0", val.y); 
            // Each value is stored on the decorator first, and then that line is redrawn from it
            // by id.
            this.lineGraphs[0].UpdateGraphLineManually("EMO_0");

            val = emotionArrayChannel[1].Value;

            this.device.SetScalarDataChannelValue("EMO_1", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_1");

            val = emotionArrayChannel[2].Value;

            this.device.SetScalarDataChannelValue("EMO_2", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_2");

            val = emotionArrayChannel[3].Value;

            this.device.SetScalarDataChannelValue("EMO_3", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_3");

            val = emotionArrayChannel[4].Value;

            this.device.SetScalarDataChannelValue("EMO_4", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_4");

            val = emotionArrayChannel[5].Value;

            this.device.SetScalarDataChannelValue("EMO_5", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_5");

            val = emotionArrayChannel[6].Value;

            this.device.SetScalarDataChannelValue("EMO_6", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_6");

            val = emotionArrayChannel[7].Value;

            this.device.SetScalarDataChannelValue("EMO_7", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_7");

            val = emotionArrayChannel[8].Value;

            this.device.SetScalarDataChannelValue("EMO_8", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_8");

            val = emotionArrayChannel[9].Value;

            this.device.SetScalarDataChannelValue("EMO_9", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_9");

            val = emotionArrayChannel[10].Value;

            this.device.SetScalarDataChannelValue("EMO_10", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_10");

            val = emotionArrayChannel[11].Value;

            this.device.SetScalarDataChannelValue("EMO_11", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_11");

            val = emotionArrayChannel[12].Value;

            this.device.SetScalarDataChannelValue("EMO_12", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_12");

            val = emotionArrayChannel[13].Value;

            this.device.SetScalarDataChannelValue("EMO_13", val.y);
            this.lineGraphs[0].UpdateGraphLineManually("EMO_13");
        }
    }

    /**
     * Start starts the training protocol. The shortcut will call this to start the protocol.
     * If you override this in a derived class, make sure you chain-call this method.
     *
     * @params startTime The UnityEngine.Time.time value you want to use as the start time.
     * @returns true if a protocol was started, false otherwise
     **/
    public override bool Start(float startTime = 0f)
    {
        // The base call decides whether a protocol starts. If it returns false, no graph runs and
        // no recalibration happens.
        bool res = base.Start(startTime);
        if (res)
        {
            for (int i = 0; i < this.numLineGraphs; i++)
            {
                // Every line graph runs with the same start time the base was given.
                this.lineGraphs[i].Run(startTime);
            }

            // The quadrant graph starts after the line graphs.
            this.quadrantGraph.Start();

            //  Recalibrate the filter algorithms to better reflect the
            //  new user, with all their unique brain patterns.
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                // Recalibration happens only while connected and with a loaded feedback channel
                // set. Otherwise Start still succeeds without it.
                FeedbackChannelHandleSet channelHandleSet = SVClient.instance.LoadedFeedbackChannelSet;
                if (channelHandleSet != null)
                {
                    // This class name selects which calibration is disabled and then rerun.
                    string calibrationClassName = channelHandleSet.PrimaryFeedbackChannelHandle.ClassName;

                    // Disabling autorecalibration to prevent the filter values from changing
                    // unexpectedly which could affect the user's feedback training during the session.
                    SVClient.instance.GenericDevice.DisableAutoRecalibrate(calibrationClassName);

                    // Recalibrate the band to calibrate the filters to match the individual's
                    // unique state.
                    SVClient.instance.GenericDevice.Recalibrate(calibrationClassName,
                        CalibrationMode.Programmatic);
                }
            }
        }
        // Returns the base result whether or not recalibration ran.
        return res;
    }

    /**
     * resets the page
     */
    public override void Reset()
    {
        // Reset calls the base unconditionally and does not touch the quadrant graph.
        base.Reset();
        for (int i = 0; i < this.numLineGraphs; i++)
        {
            // Clearing a graph also hides its Y-axis selection and baseline.
            this.lineGraphs[i].ResetAll();
            this.lineGraphs[i].YAxisSelectionVisible = false;
            this.lineGraphs[i].BaseLineVisible = false;
        }
    }

    /**
     * Stop stops the training protocol. You have to implement this.
     * If you override this in a derived class, make sure you chain-call this method.
     *
     * @returns true if a protocol was stopped, false otherwise
     **/
    public override bool Stop()
    {
        // Graphs stop only if the base reports that a protocol was stopped.
        bool res = base.Stop();

        if (res)
        {
            for (int i = 0; i < this.numLineGraphs; i++)
            {
                this.lineGraphs[i].Stop();
                // The Y-axis selection is hidden on stop, just as in Reset.
                this.lineGraphs[i].YAxisSelectionVisible = false;
            }

            // Stopped after the line graphs, in the same order as Start.
            this.quadrantGraph.Stop();
        }

        return res;
    }

    /**
     * Pause pauses the training protocol. You have to implement this.
     * If you override this in a derived class, make sure you chain-call this method.
     *
     * @returns true if a protocol was paused, false otherwise
     **/
    public override bool Pause()
    {
        // The graphs pause only if the base pause succeeded.
        bool res = base.Pause();

        if (res)
        {
            for (int i = 0; i < this.numLineGraphs; i++)
            {
                this.lineGraphs[i].Pause();
            }

            // The quadrant graph pauses after the line graphs, matching Start and Stop.
            this.quadrantGraph.Pause();
        }
        return res;
    }

    /**
    * Resume resumes the protocol, if it was paused. You have to implement this.
    * If you override this in a derived class, make sure you chain-call this method.
    *
    * @returns true if a protocol was resumed, false otherwise
    **/

    public override bool Resume()
    {
        // The graphs resume only if the base resume succeeded.
        bool res = base.Resume();
        if (res)
        {
            for (int i = 0; i < this.numLineGraphs; i++)
            {
                this.lineGraphs[i].Resume();
            }

            // The quadrant graph resumes last, keeping the same order as the other controls.
            this.quadrantGraph.Resume();
        }
        return res;
    }

    /**
     * AddComment adds a comment to the current point in the graph. This is for the doctor via the Flow Console.
     *
     * @param A string that is the comment to be added.
     **/
    public override void AddComment(string commentText)
    {
        for (int i = 0; i < this.numLineGraphs; i++)
        {
            // The same text is added to every line graph. PassUpdate also routes quadrant names
            // through this method.
            this.lineGraphs[i].AddComment(commentText, -1f);
        }
    }

    /**
     * @internal
     * Any page-specific tablewide OnPostRender goes here.
     **/
    public override void PassOnPostRenderPage()
    {
    }

    /**
     * Destroy destroys internal assets.
     **/
    public override void Destroy()
    {
        // The base is destroyed first, then each graph's GameObject.
        base.Destroy();
        for (int i = 0; i < this.numLineGraphs; i++)
        {
            // Destroying the GameObject also removes the components on it, including the camera
            // the CameraDepth setter looks up.
            Object.Destroy(this.lineGraphs[i].gameObject);
        }
    }

    /**
     * event handler for Advanced Graph
     **/
    protected void OnAdvancedGraphEvent(AdvancedLineGraph sender, AdvancedLineGraph.GraphEventType type)
    {
    }

    /**
     * event handler for GraphLines
     **/
    protected void OnGraphLineEvent(LineGraphTraining sender, LineGraphTraining.GraphLineEventArgs args)
    {
    }

    // accessors

    /**
     * @Override
     * @readonly @property Added to check @ LineGraphTraining
     */
    public override float RightPadding
    {
        get
        {
            // Measures the gap between the content rect's right edge and the line graph's right
            // edge. For example, content x 0 and width 1000 with GraphRect x 30 and width 450
            // gives 1000 - 480 = 520.
            return this.contentRect.x + this.contentRect.width - (this.lineGraphs[0].GraphRect.x + this.lineGraphs[0].GraphRect.width);
        }
    }

    /**
     * @Override
     * @property Enables or disables the display
     */
    public override bool Enabled
    {
        set
        {
            // Compared against the current value before the base is set. GUIEnabled is pushed to
            // the graphs only on an actual change, while base.Enabled is always assigned.
            if (this.Enabled != value)
            {
                //when it's enabled/disaled, set GUIEnabled for all sub GUI components
                for (int i = 0; i < this.numLineGraphs; i++)
                {
                    this.lineGraphs[i].GUIEnabled = value;
                }
            }
            // Assigned after the graphs so that the comparison above still sees the old value.
            base.Enabled = value;
        }
    }

    /**
     * @Override
     * @property The depth of the rendering camera associated with the page
     */
    public override float CameraDepth
    {
        get
        {
            // The page keeps no depth of its own and reports the base value.
            return base.CameraDepth;
        }
        set
        {
            // The base camera gets the depth first. Then each graph's camera is given the same
            // depth, and graphs without a Camera component are skipped.
            base.CameraDepth = value;
            //when rendering order changed, also change depth of the graphs' camera
            for (int i = 0; i < this.numLineGraphs; i++)
            {
                Camera graphCam = this.lineGraphs[i].gameObject.GetComponent<Camera>();
                if (graphCam != null)
                {
                    graphCam.depth = value;
                }
            }
        }
    }

    /**
     * @Override
     * @property The GUI depth of the graphs
     */
    public override int GUIDepth
    {
        get
        {
            return base.GUIDepth;
        }
        set
        {
            // The base GUI depth is set first, and every line graph then gets the same value.
            base.GUIDepth = value;
            //when rendering order changed, also change GUI depth of the graphs
            for (int i = 0; i < this.numLineGraphs; i++)
            {
                this.lineGraphs[i].GUIDepth = value;
            }
        }
    }
}
