/*
 * Builds the page setup for the average heart rate measurement. It follows the same pattern as the
 * HF/Other page: the same measurement drives the audio volume and a percent-to-target bar graph
 * updated through a captured delegate, and a primary multi-line graph sits top-right. Values are
 * shown with zero decimals, and the bottom-right area holds only line graphs, with no spectral
 * graph. GetSuperSetup builds the whole setup eagerly and passes it to the base constructor. Each
 * constructor then connects the primary graph's event callbacks to the page's handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SessionPlayback = TeldeTix.SessionPlayback;

[PrimaryFeedbackChannel("HRAverage")]
public class GraphTrainingPageHRAverage : GraphTrainingPioneerPage
{
    /// <summary>
    /// Steps run in a fixed order. ConfigureSetup receives the setup by ref and may modify or
    /// replace it before PlaybackDataProvider and IsTwoUserSetup are read further down.
    /// </summary>
    static private Setup GetSuperSetup(GraphFactory graphFactory)
    {
        // Starts from a copy of Setup.Default. Fourteen cells are registered, and the two-user
        // CellOrder below reorders the same fourteen.
        Setup superSetup = new Setup(Setup.Default)
        {
            AudioVolumeLinkedMeasurement = "WDHRAP",
            MeasurementClassUserFriendlyName = "Average HR",
            PrimaryGraph = new Setup.PrimaryGraphs()
            {
                BarGraph1Measurement = "WDHRAP",
            },
            CellValueNumberDecimalPlaces = 0,
            TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>()
            {
                { Cell.User1Starting, default },
                { Cell.User1Max, default },
                { Cell.User2Max, default },
                { Cell.User1Baseline, default },
                { Cell.User1Target, default },
                { Cell.User1Min, default },
                { Cell.User2Min, default },
                { Cell.User1Current, default },
                { Cell.User2Current, default },
                { Cell.User1PercentTarget, default },
                { Cell.User2PercentTarget, default },
                { Cell.User1Average, default },
                { Cell.User2Average, default },
                { Cell.AudioOptions, default },
            },
        };

        graphFactory.ConfigureSetup(ref superSetup);
        
        var primaryConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.AverageHeartRatePrimary).Value;
        primaryConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
        primaryConfig.AllowComments = true;
        var primaryMultiLineGraph = graphFactory.NewMultiLineGraph(primaryConfig);

        var secondaryConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.HeartRateSecondary).Value;
        secondaryConfig.SingleLineColor = new Color(138f / 255, 209f / 255, 238f / 255, 1f);
        var secondaryMultiLineGraph = graphFactory.NewMultiLineGraph(secondaryConfig);

        // The Y axis runs from 0 to 100 percent, and the X axis from 0 to 1 holds one bar. All
        // axis labels are hidden.
        BarGraphTraining HRAveragePercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>("HR Average Current To HR Average Target Percent Bar Graph");
        HRAveragePercentToTargetBarGraph.AxisMin = new Vector2(0f, 0f);
        HRAveragePercentToTargetBarGraph.AxisMax = new Vector2(1f, 100f);
        HRAveragePercentToTargetBarGraph.LabelText = "Average HR % To Target";
        HRAveragePercentToTargetBarGraph.DrawBorder = true;
        HRAveragePercentToTargetBarGraph.XAxisLabelInterval = 1f;
        HRAveragePercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0, 0);
        HRAveragePercentToTargetBarGraph.YAxisUnits = "%";
        HRAveragePercentToTargetBarGraph.BarSpacingPercent = 0.183f;
        HRAveragePercentToTargetBarGraph.ShowXGrid = false;
        HRAveragePercentToTargetBarGraph.ShowAxisLabelsX = false;
        HRAveragePercentToTargetBarGraph.ShowAxisLabelsY = false;
        // The handle returned by AddBar is the only reference the update delegate has to this bar.
        object HRAveragePercentToTargetBar = HRAveragePercentToTargetBarGraph.AddBar("self", string.Empty, new Color(83f / 255, 227f / 255, 244f / 255, 1f), new Color(10f / 255, 0f / 255, 178f / 255, 1f));

        superSetup.PrimaryGraph.Instance1 = primaryMultiLineGraph; 
        // Each value v handed to BarGraph1Action, with its resting flag, sets this single bar
        // through the captured graph and handle.
        superSetup.PrimaryGraph.BarGraph1Action =
            delegate (float v, bool isRestingState)
            {
                HRAveragePercentToTargetBarGraph.SetBarValue(HRAveragePercentToTargetBar, v, isRestingState);
            };

        // In playback, the bar graph is started at time zero and paused immediately, leaving it
        // paused rather than unstarted.
        if (superSetup.PlaybackDataProvider != null)
        {
            HRAveragePercentToTargetBarGraph.Run(0f);
            HRAveragePercentToTargetBarGraph.Pause();
        }

        // As on the HF/Other page, the auto-ranged graph is arranged only when it can run;
        // otherwise it is destroyed and the secondary graph takes the bottom-right area alone.
        var autoAverageHRConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.AverageHeartRateAutoSecondary).Value;
        autoAverageHRConfig.SingleLineColor = new Color(138f / 255, 209f / 255, 238f / 255, 1f);

        var autoAverageHRMultiLineGraph = graphFactory.NewMultiLineGraph(autoAverageHRConfig);

        IGraphSite[] bottomRightGraphs = null;
        // The ArrangeGraphs result is used as the whole bottom-right array, with no extra slot in
        // front.
        if (autoAverageHRMultiLineGraph.CanRun)
        {
            bottomRightGraphs = ArrangeGraphs(new[] { secondaryMultiLineGraph, autoAverageHRMultiLineGraph }, graphFactory.CurrentFeedback);
        }
        else
        {
            bottomRightGraphs = new IGraphSite[] { secondaryMultiLineGraph };
            UnityEngine.Object.Destroy(autoAverageHRMultiLineGraph.gameObject);
        }

        // The percent bar graph goes top-left and the primary line graph top-right, starting from
        // a copy of the default layout.
        var gm = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default)
        {
            TopLeftGraph1 = HRAveragePercentToTargetBarGraph,
            TopRightGraph1 = primaryMultiLineGraph,
            BottomRightGraphs = bottomRightGraphs,
        };

        if (IsTwoUserSetup(superSetup))
        {
            // Fourteen cells at five per row fill rows of 5, 5 and 4.
            gm.CellsPerRow = 5;
            gm.TableOfCellsDefaultPercentWidth = 0.45f;
            gm.BottomRightGraphPercentWidth = 0.47f;

            superSetup.CellOrder = new Cell[]
            {
                Cell.User1Starting,
                Cell.User1Max,
                Cell.User2Max,
		        Cell.User1Min,
                Cell.User2Min,
                Cell.User1Target,
		        Cell.User1Current,
                Cell.User2Current,
		        Cell.User1PercentTarget,
                Cell.User2PercentTarget,
		        Cell.User1Average,
                Cell.User2Average,
                Cell.User1Baseline,
                Cell.AudioOptions,
            };
        }

        // Assigned after the two-user branch so the layout includes those widths and the row size.
        superSetup.GraphManagerSetup = gm;
        return superSetup;
    }
    
    /// <summary>
    /// Unlike the HF/Other page, this legacy constructor builds the setup eagerly and passes no
    /// generic device to the base.
    /// </summary>
    public GraphTrainingPageHRAverage(object setup)
        : base(GetSuperSetup(GraphFactory.Legacy(setup)))
    {
        // CurrentSetup must hold the setup passed to the base, because Instance1 is the primary
        // graph assigned in GetSuperSetup.
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }

    /// <summary>
    /// Review constructor: the setup is built from a GraphFactory made from the playback provider,
    /// the playback control and the session.
    /// </summary>
    public GraphTrainingPageHRAverage(SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider,
        SessionPlayback.ISessionPlaybackControl playbackControl, SVSession session)
        : base(GetSuperSetup(new GraphFactory(playbackDataProvider, playbackControl, session)))
    {
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }
}
