/*
 * Works out and shows the user's best breathing pace from the session summaries that ActiveUser
 * holds. PassUpdate is polled. Its first pass sends the request and later passes wait for the
 * reply. When the data arrives it picks the rate, pushes it to the pacer, stores it, builds and
 * fills the bar graphs, and calls LayoutPage. LayoutPage places the graphs and writes the text
 * box, and CleanupPage destroys the graph objects. Clinical mode, read from SVClient in InitPage,
 * adds three more graphs and picks the rate from hrrange instead of from hrv alone.
 */
using UnityEngine;
using TeldeTix.Project;
using System;

public class PageOptimalBreathRate : PageBase
{
    /// <summary>
    /// Each performanceGraph object carries its own Camera and BarGraph component. Objects 2 to 4
    /// are created only in clinical mode.
    /// </summary>
    GameObject 	performanceGraph;
    GameObject 	performanceGraph2;
    GameObject 	performanceGraph3;
    GameObject 	performanceGraph4;
    LineGraphComplex lineGraph;
    /// <summary>
    /// graphRect is the area of the main smoothness graph. graphRect2 to graphRect4 belong to
    /// barGraph2 to barGraph4 and are set only in the clinical layout.
    /// </summary>
    Rect graphRect;
    BarGraph barGraph;
    Rect graphRect2;
    BarGraph barGraph2;
    Rect graphRect3;
    BarGraph barGraph3;
    Rect graphRect4;
    BarGraph barGraph4;
    /// <summary>
    /// Seconds per breath of the chosen rate. It is -1 after the data arrives if no rate was saved
    /// before, until the first loop picks one.
    /// </summary>
    float optimalSecondsPerBreath;
    /// <summary>
    /// breathInfoRequested makes the request go out only once. breathInfoReceived ends polling in
    /// PassUpdate and lets LayoutPage place the graphs.
    /// </summary>
    bool breathInfoRequested = false;
    bool breathInfoReceived = false;
    /// <summary>
    /// Holds ActiveUser's saved-rate state only while PassUpdate processes the data. It is reset to
    /// false before the graphs are built.
    /// </summary>
    bool optimalBreathRateFound = false;
    /// <summary>
    /// Static, so code outside the page sets it. In clinical mode it changes the closing text and
    /// keeps the new rate from being pushed and stored.
    /// </summary>
    public static bool isReview =  false;
    /// <summary>
    /// Fixed in InitPage. It chooses between one graph with the hrv rule and four graphs with the
    /// hrrange rule.
    /// </summary>
    bool isClinical;
    /// <summary>
    /// Switches barGraph4 to raw coherence values, hides barGraph2 and moves barGraph4 into
    /// barGraph2's row in LayoutPage.
    /// </summary>
    bool usingCoherence;

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // The OptimalRateFound flag is set as soon as the page starts, before any data has been
        // requested.
        ActiveUser.instance.SetUserFlag("OptimalRateFound", 1);
        
        isClinical = false;
        // Without an SVClient instance the page uses the non-clinical layout and rules.
        if (SVClient.instance != null)
        {
            isClinical = SVClient.instance.IsClinicalVersion;
        }

        usingCoherence = ActiveUser.instance.IsUsingCoherence();
    }
    /// <summary>
    /// Called from PassUpdate once the data is in. It must run before the setAxisLabels and setBars
    /// calls there, which need barGraph to barGraph4 to exist.
    /// </summary>
    void InitBarGraph()
    {
        performanceGraph = new GameObject("ECGGraph");
        // Clear flags of Nothing make each graph camera draw over what is already rendered without
        // clearing it first.
        performanceGraph.AddComponent<Camera>();
        performanceGraph.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
        performanceGraph.AddComponent<BarGraph>();
        barGraph = performanceGraph.GetComponent<BarGraph>();
        barGraph.visible = true;

        barGraph.titleText = "Your heart rate " + Config.Current.SmoothnessWording + " at different breathing speeds.";
        barGraph.titleRect = new Rect(40, 0, 400, 20);
        barGraph.showTitle = true;

        // Y labels for the smoothness bars. PassUpdate passes hrv values to this graph unscaled,
        // unlike the clinical graphs.
        string[] axisLabels = new string[5];
        axisLabels[0] = "0%";
        axisLabels[1] = "25%";
        axisLabels[2] = "50%";
        axisLabels[3] = "75%";
        axisLabels[4] = "100%";

        if (isClinical)
        {
            barGraph.titleText = "Your heart rate " + Config.Current.SmoothnessWording + " at different breathing speeds.";
            barGraph.legendX = "";
            barGraph.legendY = "";
            barGraph.showLegend = false;
            // Clinical mode blanks the 25% and 75% labels, so only bottom, middle and top carry
            // text, as on the other three graphs.
            axisLabels[1] = "";
            axisLabels[3] = "";
        }
        else
        {
            barGraph.legendX = ActiveUser.instance.SecondsPerBreathLabel;
            barGraph.legendY = "heart rate " + Config.Current.SmoothnessWording;
            barGraph.showLegend = true;

        }
        barGraph.setAxisLabelsY(axisLabels, 5);
        barGraph.showAxisXLabels = true;
        barGraph.showAxisYLabels = true;
        barGraph.showGrid = true;
        barGraph.gridColor = new Color(1f, 1f, 1f, 0.6f);
        barGraph.barColor = new Color(1f, 0.1f, 0.1f, 1f);
        barGraph.visible = true;
        
        if (isClinical)
        {
            // The three extra graphs get their Y labels and bars later in PassUpdate, after their
            // values are scaled.
            performanceGraph2 = new GameObject("ECGGraph2");
            performanceGraph2.AddComponent<Camera>();
            performanceGraph2.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
            performanceGraph2.AddComponent<BarGraph>();
            barGraph2 = performanceGraph2.GetComponent<BarGraph>();
            barGraph2.visible = true;

            barGraph2.titleText = "Your LF / Other at different breathing speeds.";
            barGraph2.titleRect = new Rect(40, 0, 400, 20);
            barGraph2.showTitle = true;
            barGraph2.showAxisXLabels = true;
            barGraph2.showAxisYLabels = true;
            barGraph2.showGrid = true;
            barGraph2.gridColor = new Color(1f, 1f, 1f, 0.6f);
            barGraph2.barColor = new Color(1f, 0.1f, 0.1f, 1f);

            performanceGraph3 = new GameObject("ECGGraph3");
            performanceGraph3.AddComponent<Camera>();
            performanceGraph3.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
            performanceGraph3.AddComponent<BarGraph>();
            barGraph3 = performanceGraph3.GetComponent<BarGraph>();
            barGraph3.visible = true;

            barGraph3.titleText = "Your HR Max-Min at different breathing speeds.";
            barGraph3.titleRect = new Rect(40, 0, 400, 20);
            barGraph3.showTitle = true;
            barGraph3.showAxisXLabels = true;
            barGraph3.showAxisYLabels = true;
            barGraph3.showGrid = true;
            barGraph3.gridColor = new Color(1f, 1f, 1f, 0.6f);
            barGraph3.barColor = new Color(1f, 0.1f, 0.1f, 1f);

            performanceGraph4 = new GameObject("ECGGraph4");
            performanceGraph4.AddComponent<Camera>();
            performanceGraph4.GetComponent<Camera>().clearFlags = CameraClearFlags.Nothing;
            performanceGraph4.AddComponent<BarGraph>();
            barGraph4 = performanceGraph4.GetComponent<BarGraph>();
            barGraph4.visible = true;

            
            // The title follows the same switch that PassUpdate uses to scale dataArray4: raw
            // values with coherence, percent without.
            if (usingCoherence)
            {
                barGraph4.titleText = "Your Raw Coherence Value at different breathing speeds.";
            }
            else
            {
                barGraph4.titleText = "Your Highest LF Peak Power at different breathing speeds.";
            }
            
            barGraph4.titleRect = new Rect(40, 0, 400, 20);
            barGraph4.showTitle = true;
            barGraph4.showAxisXLabels = true;
            barGraph4.showAxisYLabels = true;
            barGraph4.showGrid = true;
            barGraph4.gridColor = new Color(1f, 1f, 1f, 0.6f);
            barGraph4.barColor = new Color(1f, 0.1f, 0.1f, 1f);
        }

        // breathInfoReceived is already true at this point, so this call returns without doing
        // anything.
        PassUpdate();
    }

    /// <summary>
    /// Called from PassUpdate after the data is processed. It branches on the flags to show the
    /// result graphs or the waiting message.
    /// </summary>
    public override void LayoutPage()
    {
        if (isClinical)
        {
            GraphLayoutImpl.instance.PageNav.LayoutAll(textBoxRect, mainContentRect, titleRect, textMargin);
            // Takes the top 90% of the content area, which is then cut into four rows of equal
            // height.
            graphRect = Calc.RectToGUI(Calc.SizeRectInRect(mainContentRect, 1, 0.9f, Calc.Align.TopCenter));
            textBoxRect.height = mainContentRect.height;
            textBoxRect.y = mainContentRect.y;
            float spacing = graphRect.height / 4;
            graphRect.height = spacing;
            // With top Y and quarter height s, the rows are graphRect3 (HR Max-Min) at Y,
            // graphRect (smoothness) at Y+s and graphRect2 (LF / Other) at Y+2s. graphRect4 goes
            // to Y+2s with coherence, reusing the hidden LF / Other row, or to Y+3s without.
            graphRect3 = graphRect;
            graphRect = graphRect3;
            graphRect.y = graphRect.y + spacing;
            graphRect2 = graphRect;
            graphRect2.y = graphRect2.y + spacing;
            if (usingCoherence)
            {
                graphRect4 = graphRect;   
            }
            else
            {
                graphRect4 = graphRect2;   
            }
            
            graphRect4.y = graphRect4.y + spacing;
            textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(20);
        } else
        {
            // One graph across the full width, with a height of 40% of that width. A width of 500
            // gives a height of 200 before the margin is removed.
            float height = mainContentRect.width * 0.4f;
            graphRect = new Rect(mainContentRect.x, mainContentRect.y, mainContentRect.width, height);
            graphRect = Calc.ShrinkRect(graphRect, textMargin);
        }

        titleText = "Your optimal breathing speed";
    	// MainText is set only when IsDirectedFromMMenu returns false.
    	if (!ActiveUser.instance.IsDirectedFromMMenu())
    	{
            MainText = "Click next to continue";
        }

        
        // PassUpdate clears this flag before it calls LayoutPage, so after the data arrives layout
        // takes the graph branch below.
        if (optimalBreathRateFound)
        {
            if (!isClinical)
            {
                textBoxText = string.Format("Your optimal breath rate for maximum smoothness is {0} {1}. " +
                                            "Please write down your optimal breath rate.\n\nThe pacer will now display at this pace.", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath), ActiveUser.instance.SecondsPerBreathLabel);
            }

            // The rate is pushed only while an SVClient instance exists and reports a connection.
            if (SVClient.instance != null && SVClient.instance.IsConnected())
            {
                SVClient.instance.SetBreathTime(optimalSecondsPerBreath, true);
            }
        }
        else if (breathInfoReceived && barGraph != null)
        {
            // Each graph area is converted with RectToGUI before it is handed to its BarGraph,
            // which then runs LayoutAll.
            barGraph.graphRect = Calc.RectToGUI(graphRect);
            barGraph.LayoutAll();

            if (isClinical)
            {
                barGraph2.graphRect = Calc.RectToGUI(graphRect2);
                barGraph2.LayoutAll();
                barGraph3.graphRect = Calc.RectToGUI(graphRect3);
                barGraph3.LayoutAll();
                barGraph4.graphRect = Calc.RectToGUI(graphRect4);
                barGraph4.LayoutAll();
            }

            // Only non-clinical text is written here. In clinical mode the text box keeps the
            // recommendation that PassUpdate composed.
            if (!isClinical)
            {
                textBoxText = string.Format("Your personal optimal breath rate, the rate at which your " +
                    "heart rate is most smooth, is {0} {1}."
    + " Please write down your optimal breath rate.\n\nThe breath pacer will now use this rate, helping you achieve the breathing rate at which your body is the most relaxed.", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath), ActiveUser.instance.SecondsPerBreathLabel);
            }
        }
        else
        {
            // Shown until the data arrives. It is also shown on any later layout when the received
            // list was empty, because then no graph is created and barGraph stays null.
            textBoxText = "We are determining your optimal breathing speed. \n\n Please wait...";
        }
    }

    public override void PassOnGUIPage()
    {
       
    }

    /// <summary>
    /// Destroys the graph objects only if the first one was created. In clinical mode the other
    /// three are created alongside it, so all four are removed together.
    /// </summary>
    public override void CleanupPage()
    {
        base.CleanupPage();
        if (performanceGraph != null)
        {
            GameObject.Destroy(performanceGraph);

            if (isClinical)
            {
                GameObject.Destroy(performanceGraph2);
                GameObject.Destroy(performanceGraph3);
                GameObject.Destroy(performanceGraph4);
            }
        }
    }

    /// <summary>
    /// Runs repeatedly. The first pass sends the request and later passes poll until the data
    /// arrives. After that the method does nothing, because breathInfoReceived stays set.
    /// </summary>
    override public void PassUpdate()
    {
        if (ActiveUser.instance != null && !optimalBreathRateFound && !breathInfoReceived)
        {
            if (!breathInfoRequested)
            {
                Debug.Log("info requested.");
                ActiveUser.instance.RequestBreathRateInfo();
                breathInfoRequested = true;
            }
            else
            {
                if (ActiveUser.instance.IsBreathRateInfoReceived())
                {
                    Debug.Log("info received.");
                    breathInfoReceived = true;
                    // A null or empty list leaves breathInfoReceived set, builds no graphs and
                    // does not call LayoutPage.
                    if (ActiveUser.instance.breathSessionInfoArray != null && ActiveUser.instance.breathSessionInfoArray.Count > 0)
                    {
                        
                        // One slot per session. dataArray holds hrv; dataArray2 to dataArray4 hold
                        // hrlfpabs, hrrange and hrhighestpeak for the clinical graphs; axisArray
                        // holds the X labels.
                        float[] dataArray = new float[ActiveUser.instance.breathSessionInfoArray.Count];

                        float[] dataArray2 = new float[ActiveUser.instance.breathSessionInfoArray.Count];
                        float[] dataArray3 = new float[ActiveUser.instance.breathSessionInfoArray.Count];
                        float[] dataArray4 = new float[ActiveUser.instance.breathSessionInfoArray.Count];

                        string[] axisArray = new string[ActiveUser.instance.breathSessionInfoArray.Count];
                        int i = 0;
                        float bestAvg = 0;
                        // A rate saved earlier is kept in non-clinical mode. Otherwise
                        // optimalSecondsPerBreath starts at -1 and the loop picks one.
                        optimalBreathRateFound = ActiveUser.instance.IsOptimalBreathRateFound;

                        optimalSecondsPerBreath = optimalBreathRateFound ? ActiveUser.instance.GetSecondsPerBreath() : -1;
                        // Min trackers start at 100 and max trackers at 0, so a min moves only for
                        // values under 100 and a max only for values above 0.
                        float minLF = 100f;
                        float maxLF = 0f;
                        float minHRR = 100f;
                        float maxHRR = 0f;
                        float minHrp = 100f;
                        float maxHrp = 0f;
                        // optimalSecondsPerRange and optimalSecondsPerRange2 are the rates with
                        // the highest and second-highest hrrange. optimalSecondsPerSmooth is the
                        // rate with the highest hrv. -1 means none was found.
                        float optimalSecondsPerRange = -1;
                        float optimalSecondsPerRange2 = -1f;
                        float maxHRR2 = 0;
                        float optimalSecondsPerSmooth = -1f;

                        float maxSmooth = 0;
                        float maxSmooth2 = 0f;

                        
                        foreach (ActiveUser.BreathSessionInfo breathSessionInfo in ActiveUser.instance.breathSessionInfoArray)
                        {
                            dataArray[i] = (float)breathSessionInfo.hrv;

                            if (isClinical)
                            {
                                dataArray2[i] = (float)breathSessionInfo.hrlfpabs;
                                dataArray3[i] = (float)breathSessionInfo.hrrange;
                                dataArray4[i] = (float)breathSessionInfo.hrhighestpeak;

                                // A strict comparison keeps the first session among equal hrv
                                // values.
                                if (breathSessionInfo.hrv > maxSmooth)
                                {
                                    maxSmooth = breathSessionInfo.hrv;
                                    optimalSecondsPerSmooth = breathSessionInfo.secondsPerBreath;
                                }

                                if (breathSessionInfo.hrlfpabs > maxLF)
                                {
                                    maxLF = breathSessionInfo.hrlfpabs;
                                }

                                if (breathSessionInfo.hrlfpabs > maxLF)
                                {
                                    maxLF = breathSessionInfo.hrlfpabs;
                                }


                                if (breathSessionInfo.hrlfpabs < minLF)
                                {
                                    minLF = breathSessionInfo.hrlfpabs;
                                }

                                // As with hrv, the first session among equal hrrange values keeps
                                // the rate.
                                if (breathSessionInfo.hrrange > maxHRR)
                                {
                                    maxHRR = breathSessionInfo.hrrange;
                                    optimalSecondsPerRange = breathSessionInfo.secondsPerBreath;
                                }

                                if (breathSessionInfo.hrrange < minHRR)
                                {
                                    minHRR = breathSessionInfo.hrrange;
                                }

                                if (breathSessionInfo.hrhighestpeak > maxHrp)
                                {
                                    maxHrp = breathSessionInfo.hrhighestpeak;
                                }


                                if (breathSessionInfo.hrhighestpeak < minHrp)
                                {
                                    minHrp = breathSessionInfo.hrhighestpeak;
                                }
                            }

                            // Labels give the rate as breaths or seconds, following the user's
                            // setting. The same labels serve all four graphs.
                            if (ActiveUser.instance.IsBreathsPerMinute)
                            {
                                axisArray[i] = string.Format("{0} breaths", ActiveUser.instance.GetBPMStringIfNeeded(breathSessionInfo.secondsPerBreath));
                            }
                            else
                            {
                                axisArray[i] = string.Format("{0} seconds", breathSessionInfo.secondsPerBreath);
                            }
                            
                            // Non-clinical pick. With >=, the last session among equal hrv values
                            // wins: 0.6 at 5 s and 0.6 at 6 s gives 6 s. It is skipped when a
                            // saved rate exists, and in clinical mode the result is overwritten
                            // below.
                            if (breathSessionInfo.hrv >= bestAvg && !optimalBreathRateFound)
                            {
                                bestAvg = (float)breathSessionInfo.hrv;
                                optimalSecondsPerBreath = breathSessionInfo.secondsPerBreath;
                                
                            }

                            i++;

                        }

                        if (isClinical)
                        {
                            // A second pass finds the runner-up values and skips any value equal
                            // to the maximum. If every session ties at the top, maxHRR2 stays 0
                            // and optimalSecondsPerRange2 stays -1.
                            foreach (ActiveUser.BreathSessionInfo breathSessionInfo in ActiveUser.instance.breathSessionInfoArray)
                            {
                                if (breathSessionInfo.hrrange > maxHRR2 && breathSessionInfo.hrrange != maxHRR)
                                {
                                    maxHRR2 = breathSessionInfo.hrrange;
                                    optimalSecondsPerRange2 = breathSessionInfo.secondsPerBreath;
                                }

                                if (breathSessionInfo.hrv > maxSmooth2 && breathSessionInfo.hrv != maxSmooth)
                                {
                                    maxSmooth2 = breathSessionInfo.hrv;
                                }
                            }

                            // The top hrrange stands out when the runner-up is under 75% of it. 20
                            // against 14 gives 15 > 14, so true; 20 against 16 gives false.
                            bool hrrShutout = maxHRR * 0.75f > maxHRR2;

                            // True when the highest hrv and the highest hrrange fall on the same
                            // session rate.
                            bool hrAndsmoothShutout = optimalSecondsPerSmooth == optimalSecondsPerRange;
                            // The same test for hrv at 85%. 0.80 against 0.70 gives 0.68 > 0.70,
                            // so false.
                            bool smoothShutout = maxSmooth * 0.85f > maxSmooth2;


                            textBoxText = "Your personal optimal breath rate is: \n";

                            // Tests run in order: hrrange stands out, then both measures peak at
                            // one rate, then hrv stands out, then the default. Every branch picks
                            // the top-hrrange rate except one, where the smoothest rate is also
                            // the runner-up hrrange rate.
                            if (hrrShutout)
                            {
                                optimalSecondsPerBreath = optimalSecondsPerRange;
                                textBoxText += String.Format("{0} {1}.\n\nYour HR Max-Min is much greater at this pace than any other. ", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath), ActiveUser.instance.SecondsPerBreathLabel);
                                if (hrAndsmoothShutout)
                                {
                                    textBoxText += String.Format("Your " + Config.Current.SmoothnessWording + " is also greatest at this pace.");
                                }
                                else
                                {
                                    textBoxText += String.Format("\n\nYour " + Config.Current.SmoothnessWording + " is greatest at {0} {1}, so you can also try breathing at this rate.", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerSmooth), ActiveUser.instance.SecondsPerBreathLabel);
                                }

                            }
                            else if (hrAndsmoothShutout)
                            {
                                optimalSecondsPerBreath = optimalSecondsPerRange;
                                textBoxText += String.Format("{0} {1}.\n\nYour HR Max-Min and " + Config.Current.SmoothnessWording + " are both greatest at this pace than any other. ", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath), ActiveUser.instance.SecondsPerBreathLabel);
                            }
                            else if (smoothShutout)
                            {
                                // When the smoothest rate is also the runner-up in hrrange, that
                                // rate is chosen over the top-hrrange rate. {2} in the text names
                                // the top-hrrange rate.
                                if (optimalSecondsPerSmooth == optimalSecondsPerRange2)
                                {

                                    optimalSecondsPerBreath = optimalSecondsPerRange2;
                                    textBoxText += String.Format("{0} {1}.\n\nYour HR Max-Min are about the same for both {0} {1} and {2} {1} but your " + Config.Current.SmoothnessWording + " is much greater at {0} {1} so we suggest breathing at {0} {1} even though your HR Max-Min is slightly greater at {2} {1}.", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath), ActiveUser.instance.SecondsPerBreathLabel, ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerRange));
                                }
                                else
                                {
                                    optimalSecondsPerBreath = optimalSecondsPerRange;
                                    textBoxText += String.Format("{0} {1}. Your HR Max-Min is greater at this pace than any other. ", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath), ActiveUser.instance.SecondsPerBreathLabel);
                                    textBoxText += String.Format("\n\nYour " + Config.Current.SmoothnessWording + " is much greater at {0} {1}, so you can also try breathing at this rate.", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerSmooth), ActiveUser.instance.SecondsPerBreathLabel);
                                }
                            }
                            else
                            {
                                optimalSecondsPerBreath = optimalSecondsPerRange;
                                textBoxText += String.Format("{0} {1}. Your HR Max-Min is greater at this pace than any other. ", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath), ActiveUser.instance.SecondsPerBreathLabel);
                                textBoxText += String.Format("\n\nYour " + Config.Current.SmoothnessWording + " is greatest at {0} {1}, so you can also try breathing at this rate.", ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerSmooth), ActiveUser.instance.SecondsPerBreathLabel);
                            }

                            // The review text only tells how to adjust the pacer, because in
                            // review the new rate is not pushed or stored below.
                            if (isReview)
                            {
                                textBoxText += String.Format("\n\nPlease write down your optimal breath rate.\n\n" +
                                                             "The breath pacer can be adjusted to this rate using the" +
                                                             " +/- buttons on the pacer.",
                                    ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath),
                                    ActiveUser.instance.SecondsPerBreathLabel);
                            }
                            else
                            {
                                textBoxText += String.Format("\n\nThe breath pacer will now use {0} {1}.\n\nPlease write down your optimal breath rate.\n\n" +
                                                             "You can adjust this rate at any time using the" +
                                                             " +/- buttons on the pacer.",
                                    ActiveUser.instance.GetBPMStringIfNeeded(optimalSecondsPerBreath),
                                    ActiveUser.instance.SecondsPerBreathLabel);
                            }

                            // The closing note explains barGraph4's values, or the two extra
                            // graphs when coherence is not used.
                            if (usingCoherence)
                            {
                                textBoxText += "\n\nThe emWave coherence score is derived from the " +
                                               "wider ranged Raw Coherence Value, also known " +
                                               "as the Entrainment Parameter.  The higher the Entrainment " +
                                               "Parameter is, the higher the coherence " +
                                               "(coherence is similar to smoothness).";
                            }
                            else
                            {
                                textBoxText += "\n\nLF / Other and Highest LF Peak are also displayed for " +
                                               "clinicians determining optimal breathing using these methods.";
                            }

                            // Logs every value that fed the decision above.
                            Debug.Log("spbsmooth:"+ optimalSecondsPerSmooth+" spbhrrange:"+optimalSecondsPerRange+" spbhrrange2:"+optimalSecondsPerRange2+" maxhrrange:"+ maxHRR +" maxhrrange2:"+maxHRR2+" maxsmooth:"+ maxSmooth+" maxsmooth2:"+maxSmooth2);

                        }
                    

                        // The new rate is pushed and stored when none was saved before, or when
                        // the clinical text above announces it as the pacer's rate. The flag is
                        // then cleared so that LayoutPage shows the graphs and not the short
                        // message.
                        if (!optimalBreathRateFound || (isClinical && !isReview))
                        {
                            SVClient.instance.SetBreathTime(optimalSecondsPerBreath, true);
                            ActiveUser.instance.OptimalBreathTime = optimalSecondsPerBreath;
                        }
                        optimalBreathRateFound = false;

                        // The graphs are created here, after the rate is settled, and filled right
                        // after.
                        InitBarGraph();

                        // i now equals the number of sessions, so it serves as the bar count.
                        barGraph.setAxisLabelsX(axisArray, i);
                        barGraph.setBars(dataArray, i, 0.7f);
                        barGraph.visible = true;

                        if (isClinical)
                        {
                            string[] axisArray2 = new string[5];

                            // Each clinical graph is scaled to 0–1. min is lowered by 10% of the
                            // spread but not below 0, and each value becomes (v - min) / range.
                            // For LF values from 1 to 2 this gives min 0.9, range 1.1, labels
                            // 0.90, 1.45 and 2.00, and bars from 0.09 to 1.
                            float max = maxLF;
                            float min = minLF;

                            float range = max - min;
                            min -= range * 0.1f;
                            if (min < 0)
                            {
                                min = 0f;
                            }
                            range = max - min;
                            axisArray2[0] = String.Format("{0:0.00}", min);
                            // Only bottom, middle and top get a label. The same array is filled
                            // again for the next graph after each setAxisLabelsY call.
                            axisArray2[1] = "";
                            axisArray2[2] = String.Format("{0:0.00}", min + range * 0.5f);
                            axisArray2[3] = "";
                            axisArray2[4] = String.Format("{0:0.00}", max);

                            // i is reset to walk the list again in the same order as the first
                            // loop, so each index still matches its session.
                            i = 0;
                            foreach (System.Object item in ActiveUser.instance.breathSessionInfoArray)
                            {
                                ActiveUser.BreathSessionInfo breathSessionInfo = (ActiveUser.BreathSessionInfo)item;
                                dataArray2[i] = (dataArray2[i] - min) / range;
                                i++;
                            }

                            barGraph2.setAxisLabelsY(axisArray2, 5);
                            max = maxHRR;
                            min = minHRR;
                            range = max - min;
                            min -= range * 0.1f;
                            if (min < 0)
                            {
                                min = 0f;
                            }
                            range = max - min;
                            // HR Max-Min labels use one decimal place instead of the two used for
                            // LF / Other.
                            axisArray2[0] = String.Format("{0:0.0}", min);
                            axisArray2[1] = "";
                            axisArray2[2] = String.Format("{0:0.0}", min + range * 0.5f);
                            axisArray2[3] = "";
                            axisArray2[4] = String.Format("{0:0.0}", max);
                            i = 0;
                            foreach (System.Object item in ActiveUser.instance.breathSessionInfoArray)
                            {
                                ActiveUser.BreathSessionInfo breathSessionInfo = (ActiveUser.BreathSessionInfo)item;
                                dataArray3[i] = (dataArray3[i] - min) / range;
                                i++;
                            }
                            barGraph3.setAxisLabelsY(axisArray2, 5);
                            if (usingCoherence) {
                                max = maxHrp;
                                min = minHrp;
                                range = max - min;
                                min -= range * 0.1f;
                                if (min < 0)
                                {
                                    min = 0f;
                                }
                                range = max - min;
                                axisArray2[0] = String.Format("{0:0.0}", min);
                                axisArray2[1] = "";
                                axisArray2[2] = String.Format("{0:0.0}", min + range * 0.5f);
                                axisArray2[3] = "";
                                axisArray2[4] = String.Format("{0:0.0}", max);   
                            }
                            else {
                                // Without coherence the highest peak is shown as a percent. Both
                                // the limits and the bars are multiplied by 100, so 0.25 becomes
                                // 25.0%.
                                max = maxHrp * 100;
                                min = minHrp * 100;
                                range = max - min;
                                min -= range * 0.1f;
                                if (min < 0)
                                {
                                    min = 0f;
                                }
                                range = max - min;
                                axisArray2[0] = String.Format("{0:0.0}%", min);
                                axisArray2[1] = "";
                                axisArray2[2] = String.Format("{0:0.0}%", min + range * 0.5f);
                                axisArray2[3] = "";
                                axisArray2[4] = String.Format("{0:0.0}%", max);
                               
                            }

                            i = 0;
                            foreach (System.Object item in ActiveUser.instance.breathSessionInfoArray)
                            {
                                ActiveUser.BreathSessionInfo breathSessionInfo = (ActiveUser.BreathSessionInfo)item;
                                if (usingCoherence)
                                {
                                    dataArray4[i] = (dataArray4[i] - min) / range;
                                }
                                else
                                {
                                    // Multiplied by 100 to match the percent limits computed
                                    // above.
                                    dataArray4[i] = ((dataArray4[i] * 100) - min) / range;
                                }

                                i++;
                            }

                            barGraph4.setAxisLabelsY(axisArray2, 5);

                            // All four graphs share the same X labels and the same 0.7 bar factor.
                            barGraph2.setAxisLabelsX(axisArray, i);
                            barGraph2.setBars(dataArray2, i, 0.7f);
                            barGraph2.visible = true;
                            barGraph3.setAxisLabelsX(axisArray, i);
                            barGraph3.setBars(dataArray3, i, 0.7f);
                            barGraph3.visible = true;
                            barGraph4.setAxisLabelsX(axisArray, i);
                            barGraph4.setBars(dataArray4, i, 0.7f);
                            barGraph4.visible = true;
                            // With coherence the LF / Other graph is hidden, and LayoutPage gives
                            // its row to barGraph4.
                            if (usingCoherence) {
                              barGraph2.visible = false;   
                            }
                        }

                            // Lays out the new graphs and, outside clinical mode, writes the
                            // result text now that the rate is known.
                            LayoutPage();
                    }
                }
            }
        }
    }
}
