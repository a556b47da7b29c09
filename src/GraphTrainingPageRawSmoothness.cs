/*
 * Builds a training page for the LF / HF measurement. A static method assembles the whole Setup:
 * the primary LF / HF line graph, a percent-to-target bar graph, heart-rate, auto-ranged and
 * spectral graphs, the table cells and the layout. The finished Setup goes to the base page
 * constructor. Both constructors then attach event handlers to the primary line graph, which they
 * can only reach through CurrentSetup once the base constructor has run.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TeldeTix.SessionPlayback;

/// <summary>
/// Declares HRVRaw as the primary feedback channel, with a starting level of 0.30 and a target
/// level of 0.75, and HRVAutoRanged as an optional channel.
/// </summary>
[PrimaryFeedbackChannel("HRVRaw", StartingLevel = 0.30f, TargetLevel = 0.75f), FeedbackChannel("HRVAutoRanged", Optional = true)]
public class GraphTrainingPageRawSmoothness : GraphTrainingPioneerPage
{
	/// <summary>
	/// This must be static because it is evaluated as the argument of the base constructor call,
	/// before the instance exists.
	/// </summary>
	static Setup GetSuperSetup(GraphFactory graphFactory)
	{
		// The Setup starts as a copy of Setup.Default with these overrides. Every listed cell
		// begins with a default TableCell value.
		Setup setup = new Setup(Setup.Default)
		{
			AudioVolumeLinkedMeasurement = "WDHRVLFPRAW",
			MeasurementClassUserFriendlyName = "LF / HF",
			PrimaryGraph = new Setup.PrimaryGraphs
			{
				BarGraph1Measurement = "WDHRVLFPRAW",
			},
			CellValueNumberDecimalPlaces = 2,
			TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
			{
				{Cell.User1Starting,        default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User1Max,             default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User2Max,             default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User1Baseline,        default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User1Target,          default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User1Min,             default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User2Min,             default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User1Current,         default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User2Current,         default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User1PercentTarget,   default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User2PercentTarget,   default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User1Average,		    default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.User2Average,		    default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
				{Cell.AudioOptions,         default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
			},
		};
		
		// Passed by ref so the factory can alter the Setup. The checks further down, such as the
		// one on PlaybackDataProvider, therefore see the adjusted values.
		graphFactory.ConfigureSetup(ref setup);
	
		//Set up the new graphs
		var multiLineGraphConfigOverHF = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.LFOverHFPrimary).Value;
		multiLineGraphConfigOverHF.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
		multiLineGraphConfigOverHF.AllowComments = true;
		MultiLineGraph graphLFOverHF = graphFactory.NewMultiLineGraph(multiLineGraphConfigOverHF);
		
		var multiLineGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.HeartRateSecondary).Value;
		multiLineGraphConfig.SingleLineColor = new Color(138.0f/255.0f, 209.0f/255.0f, 238.0f/255.0f);
		MultiLineGraph graphHeartRate = graphFactory.NewMultiLineGraph(multiLineGraphConfig);

		// Bar represents current versus target
		BarGraphTraining RawSmoothnessPercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>("LF / HF Current To LF / HF Target Percent Bar Graph");
		// The Y axis spans 0 to 100 percent and X spans 0 to 1, which fits the single bar. Axis
		// labels and the X grid are hidden below.
		RawSmoothnessPercentToTargetBarGraph.AxisMin = new Vector2(0,0);
		RawSmoothnessPercentToTargetBarGraph.AxisMax = new Vector2(1f,100);
		RawSmoothnessPercentToTargetBarGraph.LabelText = "LF / HF % To Target";
		RawSmoothnessPercentToTargetBarGraph.DrawBorder = true;
		RawSmoothnessPercentToTargetBarGraph.XAxisLabelInterval = 1f;
		RawSmoothnessPercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0,0);
		RawSmoothnessPercentToTargetBarGraph.YAxisUnits = "%";
		RawSmoothnessPercentToTargetBarGraph.BarSpacingPercent = 0.183f;
		RawSmoothnessPercentToTargetBarGraph.ShowXGrid = false;
		RawSmoothnessPercentToTargetBarGraph.ShowAxisLabelsX = false;
		RawSmoothnessPercentToTargetBarGraph.ShowAxisLabelsY = false;
		// AddBar returns the handle that later selects this bar in SetBarValue, so the lambda
		// below captures it.
		object RawSmoothnessPercentToTargetBar = RawSmoothnessPercentToTargetBarGraph.AddBar("self", string.Empty, new Color(83.0f/255.0f, 227.0f/255.0f, 244.0f/255.0f),  new Color(10.0f/255.0f, 0.0f/255.0f, 178.0f/255.0f));

		setup.PrimaryGraph.Instance1 = graphLFOverHF;
		// The lambda passes both arguments straight to the one "self" bar.
		setup.PrimaryGraph.BarGraph1Action = (v, e) => {
			RawSmoothnessPercentToTargetBarGraph.SetBarValue(RawSmoothnessPercentToTargetBar, v, e);
		};
		// When playing back a session, the bar graph is started at time zero and then held paused.
		if (setup.PlaybackDataProvider != null)
		{
			RawSmoothnessPercentToTargetBarGraph.Run(0f);
			RawSmoothnessPercentToTargetBarGraph.Pause();
		}
	
		var multiLineGraphConfigSmoothnessAuto = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SmoothnessAutoSecondary).Value;
		multiLineGraphConfigSmoothnessAuto.SingleLineColor = new Color(138.0f/255.0f, 209.0f/255.0f, 238.0f/255.0f);
		MultiLineGraph graphSmoothnessAuto = graphFactory.NewMultiLineGraph(multiLineGraphConfigSmoothnessAuto);

		// Spectral Graph
		var spectralGraphParent = new GameObject("FFT Spectral Graph");
		// The leading slash makes Find look from the scene root. The spectral graph's parent is
		// placed under that object, so it must exist.
		var graphsParent = GameObject.Find("/GUI Layout/Line Graphs");
		spectralGraphParent.transform.parent = graphsParent.transform;
		CreateCameraForTheGraph(spectralGraphParent);
		
		HRWelchPeriodogramGraph graphSpectral =  graphFactory.NewHRWelchPeriodogramGraph(spectralGraphParent);
		graphSpectral.FixedBarCount = 30;
		graphSpectral.HasToggleAutoRangeButton = true;
		
		IGraphSite[] layoutGraphBottomRight = null;
		// CanRun decides the bottom-right stack. If true, the spectral graph comes first, followed
		// by whatever ArrangeGraphs returns. For example, two arranged sites give an array of
		// three. If false, only the spectral and heart-rate graphs are shown and the unused
		// auto-ranged graph's GameObject is destroyed.
		if (graphSmoothnessAuto.CanRun)
		{	
			var bottomRightMultiSiteGraphs = ArrangeGraphs(new [] {graphHeartRate, graphSmoothnessAuto}, graphFactory.CurrentFeedback);
			layoutGraphBottomRight = new IGraphSite[1 + bottomRightMultiSiteGraphs.Length];
			layoutGraphBottomRight[0] = graphSpectral;
			Array.Copy(bottomRightMultiSiteGraphs, 0, layoutGraphBottomRight, 1, bottomRightMultiSiteGraphs.Length); 
		}
		else
		{
			layoutGraphBottomRight = new IGraphSite[] { graphSpectral, graphHeartRate };
			UnityEngine.Object.Destroy(graphSmoothnessAuto.gameObject);
		}
		
		var graphManagerSetup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default)
		{
			TopLeftGraph1 = RawSmoothnessPercentToTargetBarGraph,
			TopRightGraph1 = graphLFOverHF,
			BottomRightGraphs = layoutGraphBottomRight,
		};
	
		// With two users the table uses five cells per row, so the fourteen cells below fill rows
		// of 5, 5 and 4. The table and the bottom-right graphs take 45% and 47% of the width.
		if (IsTwoUserSetup(setup))
		{
			graphManagerSetup.CellsPerRow = 5;
			graphManagerSetup.TableOfCellsDefaultPercentWidth = 0.45f;
			graphManagerSetup.BottomRightGraphPercentWidth = 0.47f;
			setup.CellOrder = new[]
			{
				Cell.User1Starting,		Cell.User1Max,			Cell.User2Max,
				Cell.User1Min,			Cell.User2Min,			Cell.User1Target,
				Cell.User1Current,		Cell.User2Current,		Cell.User1PercentTarget,
				Cell.User2PercentTarget,Cell.User1Average,		Cell.User2Average,
				Cell.User1Baseline,		Cell.AudioOptions
			};
		}

		// The layout is attached only after the two-user adjustments above, so they are included.
		setup.GraphManagerSetup = graphManagerSetup;

		return setup;
	}
	
	/// <summary>
	/// Takes an untyped setup object and wraps it with GraphFactory.Legacy to build the page.
	/// </summary>
	public GraphTrainingPageRawSmoothness(object setup)
		: base(GetSuperSetup(GraphFactory.Legacy(setup)))
	{
		// Instance1 is the LF / HF line graph assigned in GetSuperSetup. Its events go to this
		// page's handlers.
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}

	/// <summary>
	/// Builds a factory from the playback provider, playback control and session, so the page can
	/// show recorded session data.
	/// </summary>
	public GraphTrainingPageRawSmoothness(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base(GetSuperSetup(new GraphFactory(playbackDataProvider, playbackControl, session)))
	{
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}
}
