/*
 * Builds the SCL Stability training page's setup before the base page is constructed, driven by a
 * primary feedback channel that starts at level 0 with target 1. GetSuperSetup names the
 * measurement and table cells, lets the factory adjust the setup, then builds a primary line
 * graph, a secondary line graph, an auto-ranged secondary graph and a percent-to-target bar graph.
 * The bar is driven through the setup's primary bar-graph action, and all graphs are placed
 * through a graph manager setup. Both constructors pass a factory into GetSuperSetup and then
 * attach event handlers to the primary graph in the resulting CurrentSetup.
 */
using System.Collections.Generic;
using UnityEngine;

[PrimaryFeedbackChannel("SCLStability", StartingLevel = 0f, TargetLevel = 1f)]
public class GraphTrainingPageSCLStability : GraphTrainingPioneerPage
{
    static Setup GetSuperSetup(GraphFactory graphFactory)
    {
        // Starts from a copy of Setup.Default and overrides only these fields; the table declares
        // fourteen cells and values are shown to three decimal places.
        var setup = new Setup(Setup.Default)
        {
            AudioVolumeLinkedMeasurement = "WDSCLSTP",
            MeasurementClassUserFriendlyName = "SCL Stability",
            PrimaryGraph = new Setup.PrimaryGraphs { BarGraph1Measurement = "WDSCLSTP" },
            CellValueNumberDecimalPlaces = 3,
            TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
            {
                { Cell.User1Starting, default }, { Cell.User1Max, default }, { Cell.User2Max, default },
                { Cell.User1Baseline, default },
                { Cell.User1Target, default }, { Cell.User1Min, default }, { Cell.User2Min, default }, { Cell.User1Current, default }, { Cell.User2Current, default }, { Cell.User1PercentTarget, default }, { Cell.User2PercentTarget, default }, { Cell.User1Average, default }, { Cell.User2Average, default }, { Cell.AudioOptions, default },
            }
        };
        // The setup is passed by ref so the factory can change it in place; later steps read
        // setup.PlaybackDataProvider and the two-user check, so this call must come before them.
        graphFactory.ConfigureSetup(ref setup);


        // The primary config comes from the static MultiUserGraphConfig.Get, while the secondary
        // on the following lines is fetched through the factory.
        var singleConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLStabilityPrimary).Value;
        singleConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
        singleConfig.AllowComments = true;
        var multiGraph = graphFactory.NewMultiLineGraph(singleConfig);
        var secondaryMultiConfig = graphFactory.GetMultiUserGraphConfig(MultiUserGraphConfig.Type.SCLSecondary).Value;
        // Unity colours take 0–1 floats, so 0–255 channel values are divided by 255, e.g. 138/255
        // ≈ 0.541.
        secondaryMultiConfig.SingleLineColor = new Color(138f / 255f, 209f / 255f, 238f / 255f);

        var multiGraph2 = graphFactory.NewMultiLineGraph(secondaryMultiConfig);


        // A single-bar graph: x runs 0 to 1 for one bar, y runs 0 to 100 percent, and both axes'
        // labels are hidden.
        var SCLStabilityPercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>(
            "SCL Stability Current To SCL Stability Target Percent Bar Graph");
        SCLStabilityPercentToTargetBarGraph.AxisMin = new Vector2(0f, 0);
        SCLStabilityPercentToTargetBarGraph.AxisMax = new Vector2(1, 100);
        SCLStabilityPercentToTargetBarGraph.LabelText = "SCL Stability % To Target";
        SCLStabilityPercentToTargetBarGraph.DrawBorder = true;
        SCLStabilityPercentToTargetBarGraph.XAxisLabelInterval = 1;
        SCLStabilityPercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0, 0);
        SCLStabilityPercentToTargetBarGraph.YAxisUnits = "%";
        SCLStabilityPercentToTargetBarGraph.BarSpacingPercent = (float)0.183;
        SCLStabilityPercentToTargetBarGraph.ShowXGrid = false;
        SCLStabilityPercentToTargetBarGraph.ShowAxisLabelsX = false;
        SCLStabilityPercentToTargetBarGraph.ShowAxisLabelsY = false;
        // The returned bar handle is captured by the bar action below, which targets this bar.
        var SCLStabilityPercentToTargetBar = SCLStabilityPercentToTargetBarGraph.AddBar("self", string.Empty, new Color(83f / 255f, 227f / 255f, 244f / 255f), new Color(10f / 255f, 0f, 178f / 255f));
        // Register Events:
        setup.PrimaryGraph.Instance1 = multiGraph;

        // The closure captures the bar graph and the bar handle; each value v the primary graph
        // reports is written to the bar, with the instantaneous flag passed through unchanged.
        setup.PrimaryGraph.BarGraph1Action = (v, instantaneous) =>
        {
            SCLStabilityPercentToTargetBarGraph.SetBarValue(SCLStabilityPercentToTargetBar, v, instantaneous);
        };
        // Only in playback is the bar graph run from 0 and then paused immediately, leaving it
        // stopped at its start.
        if (setup.PlaybackDataProvider != null)
        {
            SCLStabilityPercentToTargetBarGraph.Run(0);
            SCLStabilityPercentToTargetBarGraph.Pause();
        }
        // Uses the same light blue as the secondary graph for its single line.
        var autoMultiConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLStabilityAutoSecondary).Value;
        autoMultiConfig.SingleLineColor = new Color(138f / 255f, 209f / 255f, 238f / 255f);
        var multiGraphAuto2 = graphFactory.NewMultiLineGraph(autoMultiConfig);


        // Copies the manager defaults; the braces that follow only form a block scope.
        var managerSetup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default);
        {
            // Bar graph goes top left, primary line graph top right.
            managerSetup.TopLeftGraph1 = SCLStabilityPercentToTargetBarGraph;
            managerSetup.TopRightGraph1 = multiGraph;
            // Both secondary graphs are passed to ArrangeGraphs, which receives the current
            // feedback channel. The auto-ranged graph is arranged only when it can run; otherwise
            // it is destroyed and the secondary graph takes the bottom-right area alone.
            if (multiGraphAuto2.CanRun)
            {
                managerSetup.BottomRightGraphs = ArrangeGraphs(new MultiLineGraph[]{
            multiGraph2, // Needed for 2 users
            multiGraphAuto2 //Needed for HomeVersion
        },
            graphFactory.CurrentFeedback
                );
            }
            else
            {
                managerSetup.BottomRightGraphs = new IGraphSite[] { multiGraph2 };
                UnityEngine.Object.Destroy(multiGraphAuto2.gameObject);
            }

            // For two users the fourteen cells are laid out five per row (rows of 5, 5 and 4),
            // with the table and the bottom-right area taking 45% and 47% of the width; otherwise
            // CellOrder keeps whatever it already holds.
            if (IsTwoUserSetup(setup))
            {
                managerSetup.CellsPerRow = 5;
                managerSetup.TableOfCellsDefaultPercentWidth = 0.45f;
                managerSetup.BottomRightGraphPercentWidth = 0.47f;

                setup.CellOrder = new Cell[] {
                                Cell.User1Starting, Cell.User1Max,        Cell.User2Max,
                                Cell.User1Min,      Cell.User2Min,        Cell.User1Target,
                                Cell.User1Current,  Cell.User2Current,   Cell.User1PercentTarget,
                                Cell.User2PercentTarget, Cell.User1Average,  Cell.User2Average,
                                Cell.User1Baseline, Cell.AudioOptions
                            };
            }
            // The finished setup is returned into the base constructor call.
            setup.GraphManagerSetup = managerSetup;

            return setup;
        }


    }
    /// <summary>
    /// GetSuperSetup runs inside the base call, before this body, so
    /// CurrentSetup.PrimaryGraph.Instance1 is already the primary line graph when handlers are
    /// attached here.
    /// </summary>
    public GraphTrainingPageSCLStability(object setup) : base(GetSuperSetup(GraphFactory.Legacy(setup)))
    {
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }
    /// <summary>
    /// Playback constructor: the data provider is extended with the session before the factory is
    /// built from it, the playback control and the session.
    /// </summary>
    public GraphTrainingPageSCLStability(TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl, SVSession session) : base(GetSuperSetup(new GraphFactory(ExtendSessionPlaybackDataProvider(playbackDataProvider, session), playbackControl, session)))
    {
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }
}
