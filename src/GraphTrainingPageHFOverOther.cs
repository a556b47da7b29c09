/*
 * Builds the page setup for the HF/Other ratio measurement. A single measurement drives the audio
 * volume, the primary graph and a percent-to-target bar graph, which is fed through a delegate
 * that captures the bar. A spectral graph is always placed first in the bottom-right area,
 * followed by secondary line graphs. GetSuperSetup must produce the complete setup before the base
 * page uses it: one constructor passes it to the base as a lambda, and the other calls it
 * directly. Each constructor then connects the primary graph's event callbacks to the page's
 * handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SessionPlayback = TeldeTix.SessionPlayback;


[PrimaryFeedbackChannel("HRHFOverOther", StartingLevel = 0.3f, TargetLevel = 0.75f)]
[FeedbackChannel("HRVAutoRanged", Optional = true)]
public class GraphTrainingPageHFOverOther : GraphTrainingPioneerPage
{
    /// <summary>
    /// The order of steps matters here. ConfigureSetup receives the setup by ref and may modify or
    /// replace it, so the later PlaybackDataProvider check and the IsTwoUserSetup call see the
    /// configured result rather than the literal built above.
    /// </summary>
    static private Setup GetSuperSetup(GraphFactory graphFactory)
    {
        // Starts from a copy of Setup.Default and overrides fields. Fourteen cells are registered
        // with default TableCell values, and the two-user CellOrder below lists the same fourteen
        // in a different sequence.
        Setup superSetup = new Setup(Setup.Default)
        {
            AudioVolumeLinkedMeasurement = "HR_HF_TO_OTHER_RATIO_MANUAL_RANGED",        // This is how GraphTrainingPioneerPage knows which measurement to use for the audio volume.
            MeasurementClassUserFriendlyName = "HF / Other",
            PrimaryGraph = new Setup.PrimaryGraphs()
            {
                BarGraph1Measurement = "HR_HF_TO_OTHER_RATIO_MANUAL_RANGED",
            },
            CellValueNumberDecimalPlaces = 2,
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

        // Use this class' various settings to configure the multi-line graphs.
        var primaryConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.HFOverOtherPrimary).Value;
        primaryConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
        primaryConfig.AllowComments = true;
        var primaryMultiLineGraph = graphFactory.NewMultiLineGraph(primaryConfig);

        var secondaryConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.HeartRateSecondary).Value;
        secondaryConfig.SingleLineColor = new Color(138f / 255, 209f / 255, 238f / 255, 1f);
        var secondaryMultiLineGraph = graphFactory.NewMultiLineGraph(secondaryConfig);

        // The Y axis runs from 0 to 100 with units "%". The X axis spans 0 to 1 and holds the
        // single bar added below, and all axis labels are hidden.
        BarGraphTraining RawSmoothnessPercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>("HF / Other Current To HF / Other Target Percent Bar Graph");
        RawSmoothnessPercentToTargetBarGraph.AxisMin = new Vector2(0f, 0f);
        RawSmoothnessPercentToTargetBarGraph.AxisMax = new Vector2(1f, 100f);
        RawSmoothnessPercentToTargetBarGraph.LabelText = "HF / Other % To Target";
        RawSmoothnessPercentToTargetBarGraph.DrawBorder = true;
        RawSmoothnessPercentToTargetBarGraph.XAxisLabelInterval = 1f;
        RawSmoothnessPercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0, 0);
        RawSmoothnessPercentToTargetBarGraph.YAxisUnits = "%";
        RawSmoothnessPercentToTargetBarGraph.BarSpacingPercent = 0.183f;
        RawSmoothnessPercentToTargetBarGraph.ShowXGrid = false;
        RawSmoothnessPercentToTargetBarGraph.ShowAxisLabelsX = false;
        RawSmoothnessPercentToTargetBarGraph.ShowAxisLabelsY = false;
        // AddBar returns an opaque handle. It is kept as object and captured by the delegate
        // below, which is the only way that delegate addresses this bar.
        object RawSmoothnessPercentToTargetBar = RawSmoothnessPercentToTargetBarGraph.AddBar("self", string.Empty, new Color(83f / 255, 227f / 255, 244f / 255, 1f), new Color(10f / 255, 0f / 255, 178f / 255, 1f));

        superSetup.PrimaryGraph.Instance1 = primaryMultiLineGraph;
        // The closure captures both the graph and the bar handle, so each value v passed to
        // BarGraph1Action, along with the resting flag, updates this one bar.
        superSetup.PrimaryGraph.BarGraph1Action =
            delegate (float v, bool isRestingState)
            {
                RawSmoothnessPercentToTargetBarGraph.SetBarValue(RawSmoothnessPercentToTargetBar, v, isRestingState);
            };


        // In playback, the bar graph is started at time zero and paused at once, so it begins in a
        // paused state rather than a not-yet-started one.
        if (superSetup.PlaybackDataProvider != null)
        {
            RawSmoothnessPercentToTargetBarGraph.Run(0f);
            RawSmoothnessPercentToTargetBarGraph.Pause();
        }

        var hrvAutoRangedConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SmoothnessAutoSecondary).Value;
        hrvAutoRangedConfig.SingleLineColor = new Color(138f / 255, 209f / 255, 238f / 255, 1f);

        var hrvAutoRangedMultiLineGraph = graphFactory.NewMultiLineGraph(hrvAutoRangedConfig);

        // The container is parented under "/GUI Layout/Line Graphs", so that path must exist in
        // the scene. GameObject.Find returns null otherwise, and reading its transform throws.
        GameObject dfxSpectralGraphContainer = new GameObject("FFT Spectral Graph");
        GameObject parentObj = GameObject.Find("/GUI Layout/Line Graphs");
        dfxSpectralGraphContainer.transform.parent = parentObj.transform;
        GraphTrainingPageBase.CreateCameraForTheGraph(dfxSpectralGraphContainer);

        HRWelchPeriodogramGraph dfxSpectralGraph = graphFactory.NewHRWelchPeriodogramGraph(dfxSpectralGraphContainer);
        // The periodogram is drawn with a fixed count of 30 bars.
        dfxSpectralGraph.FixedBarCount = 30;
        dfxSpectralGraph.HasToggleAutoRangeButton = true;  // allow user to manually set auto range

        // The spectral graph occupies slot 0 in both branches. If ArrangeGraphs returns 2 graphs,
        // the array has length 3: the spectral graph followed by those 2.
        IGraphSite[] bottomRightContainer = null;
        if (hrvAutoRangedMultiLineGraph.CanRun)
        {
            var dfxMultiLineGraphs = ArrangeGraphs(new[] { secondaryMultiLineGraph, hrvAutoRangedMultiLineGraph }, graphFactory.CurrentFeedback);
            bottomRightContainer = new IGraphSite[1 + dfxMultiLineGraphs.Length];

            bottomRightContainer[0] = dfxSpectralGraph;
            // Copies the arranged graphs into the array starting at index 1, shifting them past
            // the spectral graph.
            Array.Copy(dfxMultiLineGraphs, 0, bottomRightContainer, 1, dfxMultiLineGraphs.Length);
        }
        else
        {
            // When the auto-ranged graph cannot run, only the spectral and secondary graphs are
            // laid out, and the unused graph's GameObject is destroyed.
            bottomRightContainer = new IGraphSite[] { dfxSpectralGraph, secondaryMultiLineGraph };
            UnityEngine.Object.Destroy(hrvAutoRangedMultiLineGraph.gameObject);
        }

        // The percent bar graph goes top-left and the primary line graph top-right, starting from
        // a copy of the default layout.
        var gm = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default)
        {
            TopLeftGraph1 = RawSmoothnessPercentToTargetBarGraph,
            TopRightGraph1 = primaryMultiLineGraph,
            BottomRightGraphs = bottomRightContainer,
        };

        // For 2-capture checkout, we re-order some parts of the table, and specify the width of the left column.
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

        // Assigned last so the layout carries the two-user adjustments made just above.
        superSetup.GraphManagerSetup = gm;

        return superSetup;
    }

    /// <summary>
    /// The setup is passed to the base as a lambda, and the generic device comes from an as-cast.
    /// If setup does not implement IGraphTrainingPageSetupWithGenericDevice, the device passed is
    /// null.
    /// </summary>
    public GraphTrainingPageHFOverOther(object setup)
        : base(() => GetSuperSetup(GraphFactory.Legacy(setup)), (setup as IGraphTrainingPageSetupWithGenericDevice)?.GenericDevice)
    {
        // This relies on CurrentSetup already holding the built setup when the constructor body
        // runs, since Instance1 is only assigned inside GetSuperSetup.
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }

    /// <summary>
    /// Review constructor: the setup is built eagerly from a GraphFactory made from the playback
    /// provider, the playback control and the session.
    /// </summary>
    public GraphTrainingPageHFOverOther(SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider,
        SessionPlayback.ISessionPlaybackControl playbackControl, SVSession session)
        : base(GetSuperSetup(new GraphFactory(playbackDataProvider, playbackControl, session)))
    {
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
    }
}
