/*
 * Assembles a skin-conductance training page. A static builder creates the Setup: an SCL line
 * graph, two 0–100 % bar graphs, a stack of secondary line graphs for the bottom right, and the
 * table layout. That Setup goes to the base constructor. The builder writes its temperature
 * decision through an out argument into a static field, and the constructor body reads that field
 * right after the base call to record the temperature scale. Each usable constructor then hooks
 * the primary graph's events. NeedsReload compares the units label and temperature scale saved at
 * construction with the client's current settings.
 */
using TeldeTix.SessionPlayback;
using System;
using System.Collections.Generic;
using UnityEngine;

[PrimaryFeedbackChannel("SCL")]
public class GraphTrainingPageSkinConductance : GraphTrainingPioneerPage
{
	/// <summary>
	/// The global:: qualifier is required because this constant has the same name as its enum type,
	/// which would otherwise hide the type.
	/// </summary>
	public const SCLGraphJerkinessFix SCLGraphJerkinessFix = global::SCLGraphJerkinessFix.UseUrgentMeasurementReadings;

	/// <summary>
	/// Static, so it is shared across pages. It is written through the out argument while the base
	/// constructor's argument is evaluated, then read in the constructor body. Building another
	/// page overwrites it.
	/// </summary>
	private static bool usingTemperature;

	/// <summary>
	/// Saved at construction and compared in NeedsReload. It is empty when the raw SCL units are
	/// unitless.
	/// </summary>
	private readonly string skinConductanceUnitsLabel;
	/// <summary>
	/// Null when no temperature graph is shown, so changing the scale then never forces a reload.
	/// </summary>
	private readonly SVClient.TemperatureScale? temperatureScale;

	/// <summary>
	/// Returns the finished Setup for the base constructor. The out parameter aliases whatever
	/// variable the caller passes; both constructors pass the static field.
	/// </summary>
	private static Setup GetSuperSetup(GraphFactory graphFactory, out bool usingTemperature)
	{
		// Every table cell uses default settings. Only the two-user branch below sets CellOrder.
		var setup = new Setup(Setup.Default)
		{
			AudioVolumeLinkedMeasurement = "WDSCLR",
			MeasurementClassUserFriendlyName = "SCL",
			PrimaryGraph = new Setup.PrimaryGraphs
			{
				BarGraph1Measurement = "WDSCLR",
			},
			SecondaryBarGraphMeasurement = "WDSCLST",
			MeasurementClassUnits = "",
			TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
			{
				{ Cell.User1Starting, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User1Max, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User2Max, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User1Baseline, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User1Target, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User1Min, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User2Min, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User1Current, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User2Current, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User1PercentTarget, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User2PercentTarget, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User1Average, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.User2Average, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
				{ Cell.AudioOptions, new GraphTrainingPioneerGraphManager.Setup.TableCell() },
			},
		};

		// Passed by ref so the factory can alter or replace the setup before the graphs are built
		// from it.
		graphFactory.ConfigureSetup(ref setup);

		var multiUserSCLPrimaryGraphConfig = graphFactory.GetMultiUserGraphConfig(MultiUserGraphConfig.Type.SCLPrimary).Value;
		multiUserSCLPrimaryGraphConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
		multiUserSCLPrimaryGraphConfig.AllowComments = true;

		// Units come from the first line only. With no lines, MeasurementClassUnits keeps its
		// empty string.
		if (multiUserSCLPrimaryGraphConfig.Lines != null && multiUserSCLPrimaryGraphConfig.Lines.Length > 0)
			setup.MeasurementClassUnits = multiUserSCLPrimaryGraphConfig.Lines[0].Units;

		// Devices other than "WD" get three decimal places on the Y-axis labels.
		if (graphFactory.DeviceName != "WD")
		{
			multiUserSCLPrimaryGraphConfig.YAxisLabelPrecision = 3;
		}

		var sclPrimaryMultiLineGraph = graphFactory.NewMultiLineGraph(multiUserSCLPrimaryGraphConfig);

		// Redraws at 1/60 s, about 16.7 ms per update.
		sclPrimaryMultiLineGraph.UpdateInterval = 1f / 60;
		sclPrimaryMultiLineGraph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseDeviceTime;

		var multiUserSCLAverageConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLStabilitySecondary).Value;
		multiUserSCLAverageConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);

		var sclAverageMultiLineGraph = graphFactory.NewMultiLineGraph(multiUserSCLAverageConfig);

		// A single-bar percent gauge: x spans 0–1 and holds one bar, y spans 0–100 with labels
		// hidden.
		var sclToTargetBarGraph = InstantiateGraph<BarGraphTraining>("SCL Current To SCL Target Percent Bar Graph");
		sclToTargetBarGraph.AxisMin = new Vector2(0f, 0f);
		sclToTargetBarGraph.AxisMax = new Vector2(1f, 100f);
		sclToTargetBarGraph.LabelText = "SCL % To Target";
		sclToTargetBarGraph.DrawBorder = true;
		sclToTargetBarGraph.XAxisLabelInterval = 1f;
		sclToTargetBarGraph.AxisLabelPrecision = new Vector2(0f, 0f);
		sclToTargetBarGraph.YAxisUnits = "%";
		sclToTargetBarGraph.BarSpacingPercent = 0.183f;
		sclToTargetBarGraph.ShowXGrid = false;
		sclToTargetBarGraph.ShowAxisLabelsX = false;
		sclToTargetBarGraph.ShowAxisLabelsY = false;

		var sclToTargetBar = sclToTargetBarGraph.AddBar(
			"self",
			string.Empty,
			new Color(0.325f, 0.89f, 0.957f, 1.0f),
			new Color(0.039f, 0.0f, 0.698f, 1.0f));

		var sweatStabilityBarGraph = InstantiateGraph<BarGraphTraining>("SCL Stability Bar Graph");
		sweatStabilityBarGraph.AxisMin = new Vector2(0f, 0f);
		sweatStabilityBarGraph.AxisMax = new Vector2(1f, 100f);
		sweatStabilityBarGraph.LabelText = "SCL Stability";
		sweatStabilityBarGraph.DrawBorder = true;
		sweatStabilityBarGraph.XAxisLabelInterval = 1f;
		sweatStabilityBarGraph.AxisLabelPrecision = new Vector2(0f, 0f);
		sweatStabilityBarGraph.YAxisUnits = "%";
		sweatStabilityBarGraph.BarSpacingPercent = 0.183f;
		sweatStabilityBarGraph.ShowXGrid = false;
		sweatStabilityBarGraph.ShowAxisLabelsX = false;
		sweatStabilityBarGraph.ShowAxisLabelsY = false;

		var sweatStabilityBar = sweatStabilityBarGraph.AddBar(
			"self",
			string.Empty,
			new Color(0.325f, 0.89f, 0.957f, 1.0f),
			new Color(0.039f, 0.0f, 0.698f, 1.0f));

		setup.PrimaryGraph.Instance1 = sclPrimaryMultiLineGraph;
		// The lambda captures this graph and bar, so the base page can push a value without
		// knowing about the bar graph.
		setup.PrimaryGraph.BarGraph1Action = (value, animate) =>
		{
			sclToTargetBarGraph.SetBarValue(sclToTargetBar, value, animate);
		};

		// In playback the bar graph is started and immediately paused.
		if (setup.PlaybackDataProvider != null)
		{
			sclToTargetBarGraph.Run();
			sclToTargetBarGraph.Pause();
		}

		setup.SecondaryBarGraphAction = (value, animate) =>
		{
			sweatStabilityBarGraph.SetBarValue(sweatStabilityBar, value, animate);
		};

		if (setup.PlaybackDataProvider != null)
		{
			sweatStabilityBarGraph.Run();
			sweatStabilityBarGraph.Pause();
		}

		// Reset before branching. Only the GP8 branch with a runnable temperature graph sets it
		// back to true.
		usingTemperature = false;

		IGraphSite[] bottomRightGraphs = null;
        var multiUserBreathConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BreathPacerSecondary).Value;
        multiUserBreathConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);

        var breathPacerMultiLineGraph = graphFactory.NewMultiLineGraph(multiUserBreathConfig);
		breathPacerMultiLineGraph.ShowAxisLabelsY = false;

		// Pioneer versions add the automation graph to the bottom-right stack, and may add more
		// depending on the device.
		if (SVClient.instance.IsPioneerVersion)
        {
			var multiUserAutomationHeartRateConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.SCLAutoSecondary).Value;
			multiUserAutomationHeartRateConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);

			var automationHeartRateMultiLineGraph = graphFactory.NewMultiLineGraph(multiUserAutomationHeartRateConfig);
			automationHeartRateMultiLineGraph.UpdateInterval = 1f / 60;
			automationHeartRateMultiLineGraph.UrgentMeasurementReadingMode = LineGraphTraining.UrgentMeasurementReading.Mode.UseDeviceTime;

			// When a GP8 device exists, average heart rate and temperature become candidate
			// graphs.
			if (TeldeTix.Biofeedback.Extensions.DeviceManagerExtensions.DeviceExists(SVClient.instance, "GP8"))
			{
                var averageHeartRateMultiLineGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.AverageHeartRateSecondary).Value;
				averageHeartRateMultiLineGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);

				var averageHeartRateMultiLineGraph = graphFactory.NewMultiLineGraph(averageHeartRateMultiLineGraphConfig);

				// The temperature config follows the client's current scale. NeedsReload relies on
				// this to detect a scale change.
				var temperatureGraphConfig = MultiUserGraphConfig.Get(SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius
					? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary
					: MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary).Value;
				temperatureGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);

				var temperatureGraph = graphFactory.NewMultiLineGraph(temperatureGraphConfig);				

				// The default order, used when neither optional graph can run.
				MultiLineGraph[] graphs = new MultiLineGraph[] { automationHeartRateMultiLineGraph, sclAverageMultiLineGraph, breathPacerMultiLineGraph };
                // There are four cases: both graphs run (5 graphs), temperature only (4), heart
                // rate only (4), or neither (3). Any optional graph left out is destroyed so its
                // GameObject does not linger.
                if (temperatureGraph.CanRun && averageHeartRateMultiLineGraph.CanRun)
				{
					usingTemperature = true;
					graphs = new MultiLineGraph[] { temperatureGraph, averageHeartRateMultiLineGraph, automationHeartRateMultiLineGraph, sclAverageMultiLineGraph, breathPacerMultiLineGraph };
				}
				else if (temperatureGraph.CanRun)
				{
					usingTemperature = true;
					graphs = new MultiLineGraph[] { temperatureGraph, automationHeartRateMultiLineGraph, sclAverageMultiLineGraph, breathPacerMultiLineGraph };
					UnityEngine.Object.Destroy(averageHeartRateMultiLineGraph.gameObject);
				}
				else if (averageHeartRateMultiLineGraph.CanRun)
				{
					graphs = new MultiLineGraph[] { averageHeartRateMultiLineGraph, automationHeartRateMultiLineGraph, sclAverageMultiLineGraph, breathPacerMultiLineGraph };
					UnityEngine.Object.Destroy(temperatureGraph.gameObject);
				}
				else
				{
					UnityEngine.Object.Destroy(temperatureGraph.gameObject);
					UnityEngine.Object.Destroy(averageHeartRateMultiLineGraph.gameObject);
				}

				// The stack is ordered through ArrangeGraphs, using the current feedback.
				bottomRightGraphs = GraphTrainingPioneerPage.ArrangeGraphs(graphs, graphFactory.CurrentFeedback);
			}
            else
            {
				// Without GP8 the average graph comes first, and ArrangeGraphs still applies.
				bottomRightGraphs = GraphTrainingPioneerPage.ArrangeGraphs(new MultiLineGraph[] { sclAverageMultiLineGraph, automationHeartRateMultiLineGraph, breathPacerMultiLineGraph }, graphFactory.CurrentFeedback);
			}

        }
        else
        { 
			// Non-Pioneer versions use just the two graphs, in fixed order, without ArrangeGraphs.
			bottomRightGraphs = new IGraphSite[]
			{
				sclAverageMultiLineGraph,
	            breathPacerMultiLineGraph,
			};
        }

		var graphManagerSetup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default)
		{
			TopLeftGraph1 = sclToTargetBarGraph,
			TopRightGraph1 = sclPrimaryMultiLineGraph,
			BottomLeftGraph = sweatStabilityBarGraph,
			BottomRightGraphs = bottomRightGraphs
		};

		// Two-user layout: 5 cells per row, so the 14 cells fill rows of 5, 5 and 4. The table and
		// bottom-right graphs get 45 % and 47 % widths.
		if (IsTwoUserSetup(setup))
		{
			graphManagerSetup.CellsPerRow = 5;
			graphManagerSetup.TableOfCellsDefaultPercentWidth = 0.45f;
			graphManagerSetup.BottomRightGraphPercentWidth = 0.47f;

			setup.CellOrder = new[]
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

		// Attached last, after every graph and the cell order are settled.
		setup.GraphManagerSetup = graphManagerSetup;

		return setup;
	}

	/// <summary>
	/// Runs the base constructor with Setup.Default and then always throws. Pages must be built
	/// through the other constructors.
	/// </summary>
	public GraphTrainingPageSkinConductance()
		: base(Setup.Default) => throw new InvalidOperationException();

	/// <summary>
	/// Wraps the untyped setup in a legacy factory. The base call fills the static usingTemperature
	/// before this body runs.
	/// </summary>
	public GraphTrainingPageSkinConductance(object setup)
		: base(GetSuperSetup(GraphFactory.Legacy(setup), out usingTemperature))
	{
		// Uses the same rule as NeedsReload, so the two labels can be compared directly.
		skinConductanceUnitsLabel = SVClient.RawSCLUnits != SVClient.SCLUnits.RawUnitless
			? SVClient.SkinConductanceUnitsLabel
			: "";

		// Records the scale only when a temperature graph is shown.
		temperatureScale = usingTemperature ? (SVClient.TemperatureScale?)SVClient.instance.CurrentTemperatureScale : null;


		// Hooked after the base constructor because CurrentSetup only holds the built primary
		// graph once it has run.
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}

	/// <summary>
	/// Playback variant: the session extends the data provider, and the factory also receives the
	/// playback control.
	/// </summary>
	public GraphTrainingPageSkinConductance(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base(GetSuperSetup(new GraphFactory(ExtendSessionPlaybackDataProvider(playbackDataProvider, session), playbackControl, session), out usingTemperature))
	{
		skinConductanceUnitsLabel = SVClient.RawSCLUnits != SVClient.SCLUnits.RawUnitless
			? SVClient.SkinConductanceUnitsLabel
			: "";

		temperatureScale = usingTemperature ? (SVClient.TemperatureScale?)SVClient.instance.CurrentTemperatureScale : null;


		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}

	/// <summary>
	/// Adds nothing beyond the base teardown.
	/// </summary>
	public override void Destroy()
	{
		base.Destroy();
	}

	/// <summary>
	/// True when the units label or the shown temperature scale no longer matches current client
	/// settings.
	/// </summary>
	public override bool NeedsReload
	{
		get
		{
			var currentSkinConductanceUnitsLabel = SVClient.RawSCLUnits != SVClient.SCLUnits.RawUnitless
				? SVClient.SkinConductanceUnitsLabel
				: "";

			if (skinConductanceUnitsLabel != currentSkinConductanceUnitsLabel)
				return true;

			// Example: a page built in Celsius with a temperature graph returns true once the
			// client switches to Fahrenheit. A page without a temperature graph returns false
			// here.
			return temperatureScale != null && temperatureScale != SVClient.instance.CurrentTemperatureScale;
		}
	}
}
