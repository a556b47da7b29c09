/*
 * Builds the setup for a heart-rate-range training page and passes it to the base page
 * constructor. GetSuperSetup copies the default base setup and sets the measurement that drives
 * audio volume and the first bar graph. It lets the graph factory adjust that setup, then creates
 * the primary line chart, a percent-to-target bar graph and one or two lower-right charts. The bar
 * graph gets its values through the BarGraph1Action callback stored in the setup. A two-user setup
 * changes the cell table layout and order. Each constructor builds the setup this way and then
 * attaches event handlers to the primary chart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.SessionPlayback;

[PrimaryFeedbackChannel("HRRange", StartingLevel = 2, TargetLevel = 15)]
public class GraphTrainingPageHRRange : GraphTrainingPioneerPage
{
	static GraphTrainingPioneerPage.Setup GetSuperSetup(GraphFactory graphFactory)
	{
		// Copies the default setup and overrides fields on the copy. All fourteen cells get an
		// empty TableCell, and the two-user branch below only reorders these same fourteen cells.
		GraphTrainingPioneerPage.Setup superSetup = new GraphTrainingPioneerPage.Setup(GraphTrainingPioneerPage.Setup.Default)
		{
			AudioVolumeLinkedMeasurement = "WDHRRP",
			MeasurementClassUserFriendlyName = "HR Range",
			PrimaryGraph = new GraphTrainingPioneerPage.Setup.PrimaryGraphs
			{
				BarGraph1Measurement = "WDHRRP",
			},
			CellValueNumberDecimalPlaces = 0,
			TableCells = new Dictionary<GraphTrainingPioneerPage.Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
			{
				{ GraphTrainingPioneerPage.Cell.User1Starting, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User1Max, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User2Max, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User1Baseline, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User1Target, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User1Min, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User2Min, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User1Current, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User2Current, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User1PercentTarget, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User2PercentTarget, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User1Average, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.User2Average, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ GraphTrainingPioneerPage.Cell.AudioOptions, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
			},
		};
		// Passed by ref, so whatever the factory changes is what the PlaybackDataProvider and
		// IsTwoUserSetup checks below read.
		graphFactory.ConfigureSetup(ref superSetup);

		MultiUserGraphConfig.Type heartRateType = MultiUserGraphConfig.Type.HeartRateRangePrimary;
		MultiLineGraph.ConfigSettings chart1Config = MultiUserGraphConfig.Get(heartRateType).Value;
		chart1Config.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
		chart1Config.AllowComments = true;
		MultiLineGraph chart1 = graphFactory.NewMultiLineGraph(chart1Config);

		MultiUserGraphConfig.Type breathRateType = MultiUserGraphConfig.Type.HeartRateSecondary;
		MultiLineGraph.ConfigSettings chart2Config = MultiUserGraphConfig.Get(breathRateType).Value;
		chart2Config.SingleLineColor = new Color(0.541f, 0.819f, 0.933f);
		MultiLineGraph chart2 = graphFactory.NewMultiLineGraph(chart2Config);

		// % To HR Range Target
		BarGraphTraining HRRangePercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>("HR Range Current To HR Range Target Percent Bar Graph");
		// The x range 0 to 1 holds the single bar and the y range 0 to 100 is read as a percent;
		// the labels on both axes are hidden.
		HRRangePercentToTargetBarGraph.AxisMin = new Vector2(0f, 0f);
		HRRangePercentToTargetBarGraph.AxisMax = new Vector2(1f, 100f);
		HRRangePercentToTargetBarGraph.LabelText = "HR Range % To Target";
		HRRangePercentToTargetBarGraph.DrawBorder = true;
		HRRangePercentToTargetBarGraph.XAxisLabelInterval = 1.0f;
		HRRangePercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0f, 0f);
		HRRangePercentToTargetBarGraph.YAxisUnits = "%";
		HRRangePercentToTargetBarGraph.BarSpacingPercent = 0.183f;
		HRRangePercentToTargetBarGraph.ShowXGrid = false;
		HRRangePercentToTargetBarGraph.ShowAxisLabelsX = false;
		HRRangePercentToTargetBarGraph.ShowAxisLabelsY = false;
		// The handle returned for this bar is captured by the BarGraph1Action lambda, so it must
		// exist before that lambda is assigned.
		var HRRangePercentToTargetBar = HRRangePercentToTargetBarGraph.AddBar(
			"self",
			string.Empty,
			new Color(0.325f, 0.89f, 0.957f),
			new Color(0.039f, 0f, 0.698f));

		superSetup.PrimaryGraph.Instance1 = chart1;
		// The base page reports each new value through this callback. The value v and the flag e
		// go unchanged to the one bar created above.
		superSetup.PrimaryGraph.BarGraph1Action = (float v, bool e) =>
		{
			HRRangePercentToTargetBarGraph.SetBarValue(HRRangePercentToTargetBar, v, e);
		};
		// With a playback data provider, the bar graph is started at time 0 and paused at once, so
		// it sits in a paused run state rather than updating live.
		if (superSetup.PlaybackDataProvider != null)
		{
			HRRangePercentToTargetBarGraph.Run(0f);
			HRRangePercentToTargetBarGraph.Pause();
		}

		MultiUserGraphConfig.Type breathRateAutoType = MultiUserGraphConfig.Type.HeartRateRangeAutoSecondary;
		MultiLineGraph.ConfigSettings chart3Config = MultiUserGraphConfig.Get(breathRateAutoType).Value;
		chart3Config.SingleLineColor = new Color(0.541f, 0.819f, 0.933f);
		MultiLineGraph chart3 = graphFactory.NewMultiLineGraph(chart3Config);

		GraphSite[] bottomRightSite = null;
		// If chart3 can run, chart2 and chart3 share the lower-right site, arranged for the
		// current feedback. Otherwise chart2 fills it alone and chart3's game object is destroyed.
		if (chart3.CanRun)
		{
			GraphSite[] bottomRightSite2 = ArrangeGraphs(new MultiLineGraph[] { chart2, chart3 }, graphFactory.CurrentFeedback);
			bottomRightSite = bottomRightSite2;
		}
		else
		{
			bottomRightSite = new GraphSite[] { chart2 };
			UnityEngine.Object.Destroy(chart3.gameObject);
		}

		GraphTrainingPioneerGraphManager.Setup graphManagerSetup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default)
		{
			TopLeftGraph1 = HRRangePercentToTargetBarGraph,
			TopRightGraph1 = chart1,
			BottomRightGraphs = bottomRightSite,
		};
		// For two users, the table has five cells per row at 45% width and the lower-right graph
		// gets 47%. CellOrder puts each user's Max, Min, Current, PercentTarget and Average cells
		// next to each other.
		if (IsTwoUserSetup(superSetup))
		{
			graphManagerSetup.CellsPerRow = 5;
			graphManagerSetup.TableOfCellsDefaultPercentWidth = 0.45f;
			graphManagerSetup.BottomRightGraphPercentWidth = 0.47f;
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
		superSetup.GraphManagerSetup = graphManagerSetup;
		return superSetup;
	}

	/// <summary>
	/// Instance1 is chart1 from GetSuperSetup, so the handlers can only be attached after the base
	/// constructor has received that setup.
	/// </summary>
	public GraphTrainingPageHRRange(object setup) : base(GetSuperSetup(GraphFactory.Legacy(setup)))
	{
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}

	/// <summary>
	/// Same as the legacy constructor, but the graph factory is built from an explicit playback
	/// provider, playback control and session.
	/// </summary>
	public GraphTrainingPageHRRange(
		ISessionPlaybackDataProvider playbackDataProvider,
		ISessionPlaybackControl playbackControl,
		SVSession session)
		: base(GetSuperSetup(new GraphFactory(playbackDataProvider, playbackControl, session)))
	{
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}
}
