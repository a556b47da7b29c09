/*
 * Builds the setup for a BVP amplitude training page and passes it to the GraphTrainingPioneerPage
 * base constructor. GetSuperSetup fills the table cells and creates four graphs: the amplitude
 * line graph, a range graph, an optional auto-range graph and a percent-to-target bar graph. It
 * then places them in the graph manager layout. The two constructors differ only in how the
 * GraphFactory is made. Both then attach event handlers to the primary graph.
 */
using System.Collections.Generic;
using UnityEngine;
using static TeldeTix.Math;
using TeldeTix.SessionPlayback;

[PrimaryFeedbackChannel("BVPRange")]
public class GraphTrainingPageBVPRange : GraphTrainingPioneerPage
{
    private static GraphTrainingPioneerPage.Setup GetSuperSetup (GraphTrainingPioneerPage.GraphFactory graphFactory)
    {
        // Built from Setup.Default, then given this page's measurement names, zero decimal places
        // and the fourteen table cells it shows.
        var setup = new GraphTrainingPioneerPage.Setup (GraphTrainingPioneerPage.Setup.Default)
        {
            AudioVolumeLinkedMeasurement = "WDBVPRANGEP",

            MeasurementClassUserFriendlyName = "BVP Amplitude",

            PrimaryGraph = new GraphTrainingPioneerPage.Setup.PrimaryGraphs ()
            {
                BarGraph1Measurement = "WDBVPRANGEP",
            },

            CellValueNumberDecimalPlaces = 0,
            
            TableCells = new Dictionary<GraphTrainingPioneerPage.Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
            {
                { GraphTrainingPioneerPage.Cell.User1Starting,     new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                { GraphTrainingPioneerPage.Cell.User1Max,          new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                { GraphTrainingPioneerPage.Cell.User2Max,          new GraphTrainingPioneerGraphManager.Setup.TableCell() },

                { GraphTrainingPioneerPage.Cell.User1Baseline,     new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                { GraphTrainingPioneerPage.Cell.User1Target,       new GraphTrainingPioneerGraphManager.Setup.TableCell() },

                { GraphTrainingPioneerPage.Cell.User1Min,          new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                { GraphTrainingPioneerPage.Cell.User2Min,          new GraphTrainingPioneerGraphManager.Setup.TableCell() },

                { GraphTrainingPioneerPage.Cell.User1Current,      new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                { GraphTrainingPioneerPage.Cell.User2Current,      new GraphTrainingPioneerGraphManager.Setup.TableCell() },

                { GraphTrainingPioneerPage.Cell.User1PercentTarget,new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                { GraphTrainingPioneerPage.Cell.User2PercentTarget,new GraphTrainingPioneerGraphManager.Setup.TableCell() },

                { GraphTrainingPioneerPage.Cell.User1Average,      new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                { GraphTrainingPioneerPage.Cell.User2Average,      new GraphTrainingPioneerGraphManager.Setup.TableCell() },

                { GraphTrainingPioneerPage.Cell.AudioOptions,      new GraphTrainingPioneerGraphManager.Setup.TableCell() },
            },
        };

        // The setup is passed by reference so the factory can change or replace it. This happens
        // before the code below reads setup.PlaybackDataProvider and adds the graphs.
        graphFactory.ConfigureSetup (ref setup);

        // Create graph 1 - Advanced line graph
        var amplitudeGraphConfigSettings = MultiUserGraphConfig.Get (MultiUserGraphConfig.Type.BVPAmplitudePrimary).Value;
            // This graph becomes setup.PrimaryGraph.Instance1 and later receives the constructors'
            // event handlers.
            amplitudeGraphConfigSettings.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
            amplitudeGraphConfigSettings.AllowComments = true;
        var amplitudeGraph = graphFactory.NewMultiLineGraph (amplitudeGraphConfigSettings);

        var rangeGraphConfigSettings = graphFactory.GetMultiUserGraphConfig (MultiUserGraphConfig.Type.BVPSecondary).Value;
            rangeGraphConfigSettings.SingleLineColor = new Color (0.541f, 0.819f, 0.933f, 1.0f);
            // limit range of y axis, also for the unknown device
            if (graphFactory.DeviceName == "GP8")
            {
                // The y-axis range depends only on the device name: GP8 gets -100 to 100, and any
                // other name gets 900 to 1000.
                rangeGraphConfigSettings.YAxisRange = new Range (-100f, 100f);
            }
            else
            {
                rangeGraphConfigSettings.YAxisRange = new Range (900f, 1000f);
            }
            // No markers allowed for this graph.
            for (int lineIndex = 0; lineIndex < rangeGraphConfigSettings.Lines.Length; lineIndex++)
            {
                rangeGraphConfigSettings.Lines[lineIndex].Markers = LineGraphTraining.GraphLine.Markers.NotAllowed;
            }
        var rangeGraph = graphFactory.NewMultiLineGraph (rangeGraphConfigSettings);

        // The percentage for the BVP bar graph
        var BVPRangePercentToTargetBarGraph = GraphTrainingPioneerPage.InstantiateGraph<BarGraphTraining> ("BVP Range Current To BVP Range Target Percent Bar Graph");
            // The x axis spans 0 to 1 for the single bar, and the y axis spans 0 to 100 in
            // percent. Axis labels on both axes are hidden and use zero decimal places.
            BVPRangePercentToTargetBarGraph.AxisMin = new Vector2(0.0f, 0.0f);
            BVPRangePercentToTargetBarGraph.AxisMax = new Vector2(1.0f, 100.0f);
            BVPRangePercentToTargetBarGraph.LabelText = "BVP Amplitude % To Target";
            BVPRangePercentToTargetBarGraph.DrawBorder = true;
            BVPRangePercentToTargetBarGraph.XAxisLabelInterval = 1.0f;
            BVPRangePercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0.0f, 0.0f);
            BVPRangePercentToTargetBarGraph.YAxisUnits = "%";
            BVPRangePercentToTargetBarGraph.BarSpacingPercent = 0.183f;
            BVPRangePercentToTargetBarGraph.ShowXGrid = false;
            BVPRangePercentToTargetBarGraph.ShowAxisLabelsX = false;
            BVPRangePercentToTargetBarGraph.ShowAxisLabelsY = false;
        // This is the only bar, keyed "self" with an empty label, and it is the one
        // BarGraph1Action updates.
        var BVPRangePercentToTargetBar = BVPRangePercentToTargetBarGraph.AddBar ("self", string.Empty, new Color (0.325f, 0.890f, 0.957f, 1.0f), new Color (0.039f, 0.0f, 0.698f, 1.0f));

        setup.PrimaryGraph.Instance1 = amplitudeGraph;
        // Writes each value it receives, together with its animate flag, to the single bar.
        setup.PrimaryGraph.BarGraph1Action = (float value, bool animate) =>
        {
            BVPRangePercentToTargetBarGraph.SetBarValue (BVPRangePercentToTargetBar, value, animate);
        };

        // When a playback data provider is present, the bar graph is started at time 0 and paused
        // at once, so it is running but held still.
        if (setup.PlaybackDataProvider != null)
        {
            BVPRangePercentToTargetBarGraph.Run (0.0f);
            BVPRangePercentToTargetBarGraph.Pause ();
        }

        // Create graph 2 - Advanced line graph
        var autoRangeGraphConfigSettings = MultiUserGraphConfig.Get (MultiUserGraphConfig.Type.BVPRangeAutoSecondary).Value;
            autoRangeGraphConfigSettings.SingleLineColor = new Color (0.541f, 0.819f, 0.933f, 1.0f);
        var autoRangeGraph = graphFactory.NewMultiLineGraph (autoRangeGraphConfigSettings);

        GraphSite[] rangeAndAutoRangeSites = null;

        // If the auto-range graph can run, it is arranged together with the range graph into the
        // bottom-right sites. Otherwise only the range graph is used, and the unused auto-range
        // graph's GameObject is destroyed.
        if (autoRangeGraph.CanRun)
        {
            var sites = GraphTrainingPioneerPage.ArrangeGraphs (new MultiLineGraph[] { rangeGraph, autoRangeGraph }, graphFactory.CurrentFeedback);

            rangeAndAutoRangeSites = sites;
        }
        else
        {
            rangeAndAutoRangeSites = new GraphSite[] { rangeGraph };
            Object.Destroy (autoRangeGraph.gameObject);
        }

        // The bar graph goes top left, the amplitude graph top right, and the range sites bottom
        // right. The other layout values keep their defaults unless the two-user branch below
        // changes them.
        var multiUserLayout = new GraphTrainingPioneerGraphManager.Setup (GraphTrainingPioneerGraphManager.Setup.Default)
        {
            TopLeftGraph1 = BVPRangePercentToTargetBarGraph,
            TopRightGraph1 = amplitudeGraph,
            BottomRightGraphs = rangeAndAutoRangeSites,
        };

        // For two users, five cells per row means the fourteen cells fill rows of 5, 5 and 4, with
        // the table at 45% width and the bottom-right graphs at 47%. CellOrder lists the same
        // fourteen cells as TableCells, but moves Target after the Min cells and Baseline to just
        // before AudioOptions.
        if (GraphTrainingPioneerPage.IsTwoUserSetup (setup))
        {
            multiUserLayout.CellsPerRow = 5;
            multiUserLayout.TableOfCellsDefaultPercentWidth = 0.45f;
            multiUserLayout.BottomRightGraphPercentWidth = 0.47f;
            setup.CellOrder = new GraphTrainingPioneerPage.Cell[] {
                GraphTrainingPioneerPage.Cell.User1Starting,
                GraphTrainingPioneerPage.Cell.User1Max,
                GraphTrainingPioneerPage.Cell.User2Max,

                GraphTrainingPioneerPage.Cell.User1Min,
                GraphTrainingPioneerPage.Cell.User2Min,

                GraphTrainingPioneerPage.Cell.User1Target,

                GraphTrainingPioneerPage.Cell.User1Current,
                GraphTrainingPioneerPage.Cell.User2Current,

                GraphTrainingPioneerPage.Cell.User1PercentTarget,
                GraphTrainingPioneerPage.Cell.User2PercentTarget,

                GraphTrainingPioneerPage.Cell.User1Average,
                GraphTrainingPioneerPage.Cell.User2Average,

                GraphTrainingPioneerPage.Cell.User1Baseline,

                GraphTrainingPioneerPage.Cell.AudioOptions,
            };
        }

        // The layout is attached last, after the two-user branch has adjusted it.
        setup.GraphManagerSetup = multiUserLayout;

        return setup;
    }

    /// <summary>
    /// Legacy entry point: GraphFactory.Legacy wraps the untyped setup object before GetSuperSetup
    /// runs.
    /// </summary>
    public GraphTrainingPageBVPRange (object setup) : base(GetSuperSetup (GraphTrainingPioneerPage.GraphFactory.Legacy (setup)))
    {
        // Instance1 is the amplitude graph set in GetSuperSetup. Its handlers are attached here
        // because they are instance methods, which the static setup method can't reach.
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }

    /// <summary>
    /// Session playback entry point: the factory is built from the given data provider, playback
    /// control and session.
    /// </summary>
    public GraphTrainingPageBVPRange (ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session) : base(GetSuperSetup (new GraphTrainingPioneerPage.GraphFactory (playbackDataProvider, playbackControl, session)))
    {
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }
}
