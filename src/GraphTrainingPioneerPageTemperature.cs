/*
 * Builds and runs a temperature biofeedback training page, used both for live sessions and for
 * replaying a recorded session. Both constructors pass their input to GetSuperSetup. It fills a
 * Setup with the temperature measurement, the table cells, a percent-to-target bar graph, a
 * primary line graph in the current temperature scale, and a row of secondary graphs picked by
 * which ones can run. The constructors then record that scale and attach event handlers to the
 * primary graph. NeedsReload reports when the client's scale no longer matches the one recorded.
 * NullableBooleanExtensions adds a null-tolerant AND for bool? values.
 */
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;
using TeldeTix.SessionPlayback;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[PrimaryFeedbackChannelAttribute("Temp")]
public class GraphTrainingPageTemperature : GraphTrainingPioneerPage
{
	/// <summary>
	/// Receives GetSuperSetup's out flag during the base constructor call, because no local can be
	/// used there, and is read straight after in the constructor body; the flag is shared by every
	/// instance.
	/// </summary>
	private static bool usingTemperature;
	/// <summary>
	/// Scale the primary graph was built for, kept so NeedsReload can find a later scale change.
	/// </summary>
	private readonly SVClient.TemperatureScale? temperatureScale;

	/// <summary>
	/// Create page setup for temperature training.
	/// </summary>
	private static Setup GetSuperSetup(GraphFactory graphFactory, out bool usingTemperature)
	{
		// Always set to true here, so both constructors always capture a non-null
		// temperatureScale.
		usingTemperature = true;
		// Starts as a copy of Setup.Default; each of the 14 table cells gets a default TableCell
		// value.
		var setup = new Setup(Setup.Default)
		{
			AudioVolumeLinkedMeasurement = "GP8TEMPP",
			MeasurementClassUserFriendlyName = "Temperature",
			PrimaryGraph = new Setup.PrimaryGraphs
			{
				BarGraph1Measurement = "GP8TEMPP",
			},
			CellValueNumberDecimalPlaces = 3,
			TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
			{
				{ Cell.User1Starting, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User1Max, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User2Max, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User1Baseline, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User1Target, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User1Min, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User2Min, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User1Current, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User2Current, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User1PercentTarget, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User2PercentTarget, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User1Average, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.User2Average, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
				{ Cell.AudioOptions, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
			}
		};
		// Runs before any graph is built, so the later checks of setup.PlaybackDataProvider see
		// whatever this call leaves in the setup.
		graphFactory.ConfigureSetup(ref setup);

		// Bar Graphs
		var primaryConfig = MultiUserGraphConfig.Get(SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusPrimary : MultiUserGraphConfig.Type.TemperatureFahrenheitPrimary)
		.Value;
		primaryConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
		primaryConfig.AllowComments = true;

		var PrimaryGraph = graphFactory.NewMultiLineGraph(primaryConfig);

		// A single bar drawn against a Y axis of 0 to 100 percent; the X range of 0 to 1 holds
		// just that one bar.
		var TemperaturePercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>("Temperature Current To Temperature Target Percent Bar Graph");
		TemperaturePercentToTargetBarGraph.AxisMin = new Vector2(0, 0);
		TemperaturePercentToTargetBarGraph.AxisMax = new Vector2(1, 100);
		TemperaturePercentToTargetBarGraph.LabelText = "Temp % To Target";
		TemperaturePercentToTargetBarGraph.DrawBorder = true;
		TemperaturePercentToTargetBarGraph.XAxisLabelInterval = 1.0f;
		TemperaturePercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0, 0);
		TemperaturePercentToTargetBarGraph.YAxisUnits = "%";
		TemperaturePercentToTargetBarGraph.BarSpacingPercent = 0.183f;
		TemperaturePercentToTargetBarGraph.ShowXGrid = false;
		TemperaturePercentToTargetBarGraph.ShowAxisLabelsX = false;
		TemperaturePercentToTargetBarGraph.ShowAxisLabelsY = false;
		var TemperaturePercentToTargetBar = TemperaturePercentToTargetBarGraph.AddBar("self", string.Empty, new Color(83.0f / 255.0f, 227.0f / 255.0f, 244.0f / 255.0f, 1f), new Color(10.0f / 255.0f, 0.0f, 178.0f / 255.0f, 1f));

		setup.PrimaryGraph.Instance1 = PrimaryGraph;

		// The graph manager hands bar values to this delegate, which passes the value and flag
		// unchanged to the one bar.
		setup.PrimaryGraph.BarGraph1Action = delegate (float v, bool e)
		{
			TemperaturePercentToTargetBarGraph.SetBarValue(TemperaturePercentToTargetBar, v, e);
		};

		// During replay the bar graph is started and then paused straight away.
		if (setup.PlaybackDataProvider != null)
		{
			TemperaturePercentToTargetBarGraph.Run(0);
			TemperaturePercentToTargetBarGraph.Pause();
		}

		// Secondary Graphs
		var outputSensors = AvailableLiveSensorTypes.Collect(SVClient.instance);

		var secondaryTempConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.TemperatureAutoSecondary)
			.Value;
		secondaryTempConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
		var SecondaryTemperatureGraph = graphFactory.NewMultiLineGraph(secondaryTempConfig);

		var secondaryEmgConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGAutoSecondary)
			.Value;
		secondaryEmgConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
		MultiLineGraph SecondaryActiveEMGGraph = null;
		// In replay, EMG lines that are not allowed for review are removed; if no line is left the
		// graph is never created and stays null, so the arrangement below must null-check it. Live
		// sessions always create it.
		if (setup.PlaybackDataProvider != null)
		{
			MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref secondaryEmgConfig, setup.PlaybackDataProvider,
				outputSensors);
			if (secondaryEmgConfig.Lines.Length > 0)
			{
				SecondaryActiveEMGGraph = graphFactory.NewMultiLineGraph(secondaryEmgConfig);
			}
		}
		else
		{
			SecondaryActiveEMGGraph = graphFactory.NewMultiLineGraph(secondaryEmgConfig);
		}
		var secondaryEmgConfig2 = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGSecondary)
			.Value;
		secondaryEmgConfig2.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
		MultiLineGraph SecondaryActiveEMGGraph2 = null;
		// Same replay filtering as above, for the second EMG config.
		if (setup.PlaybackDataProvider != null)
		{
			MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref secondaryEmgConfig2, setup.PlaybackDataProvider,
				outputSensors);
			if (secondaryEmgConfig2.Lines.Length > 0)
			{
				SecondaryActiveEMGGraph2 = graphFactory.NewMultiLineGraph(secondaryEmgConfig2);
			}
		}
		else
		{
			SecondaryActiveEMGGraph2 = graphFactory.NewMultiLineGraph(secondaryEmgConfig2);
		}

		var secondaryRespConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BreathPacerSecondary)
			.Value;
		secondaryRespConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
		var SecondaryRespirationGraph = graphFactory.NewMultiLineGraph(secondaryRespConfig);
		SecondaryRespirationGraph.ShowAxisLabelsY = false;

		var secondaryScrConfig = graphFactory.GetMultiUserGraphConfig(MultiUserGraphConfig.Type.SCLSecondary)
			.Value;
		secondaryScrConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
		var SecondaryScrGraph = graphFactory.NewMultiLineGraph(secondaryScrConfig);

		var multiParamHrConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.AverageHeartRateSecondary)
			.Value;
		multiParamHrConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1f);
		var multiParamHrGraph = graphFactory.NewMultiLineGraph(multiParamHrConfig);

		// Arrange the Graphs
		GraphSite[] multiLineGraphList = null;
		// Respiration is the fallback and is included by every branch below, so it is always
		// shown.
		var defaultGraphs = new MultiLineGraph[] { SecondaryRespirationGraph };
		// Checked in priority order. With temperature, SCL and both EMG graphs runnable, five
		// graphs are shown and only heart rate is dropped. Without EMG but with temperature, SCL
		// and heart rate, four are shown. With temperature alone, two are shown. Each graph left
		// out of the chosen list is destroyed so its GameObject does not remain in the scene.
		if (SecondaryTemperatureGraph.CanRun && SecondaryScrGraph.CanRun && (SecondaryActiveEMGGraph2 != null && SecondaryActiveEMGGraph2.CanRun) && (SecondaryActiveEMGGraph != null && SecondaryActiveEMGGraph.CanRun))
		{
			defaultGraphs = new MultiLineGraph[] { SecondaryTemperatureGraph, SecondaryRespirationGraph, SecondaryScrGraph, SecondaryActiveEMGGraph2, SecondaryActiveEMGGraph };
			GameObject.Destroy(multiParamHrGraph.gameObject);
		}
		else if (SecondaryTemperatureGraph.CanRun && SecondaryScrGraph.CanRun && multiParamHrGraph.CanRun)
		{
			defaultGraphs = new MultiLineGraph[] { SecondaryTemperatureGraph, SecondaryRespirationGraph, SecondaryScrGraph, multiParamHrGraph };
			if (SecondaryActiveEMGGraph != null)
			{
				GameObject.Destroy(SecondaryActiveEMGGraph.gameObject);
			}
			if (SecondaryActiveEMGGraph2 != null)
			{
				GameObject.Destroy(SecondaryActiveEMGGraph2.gameObject);
			}
		}
		else if (SecondaryTemperatureGraph.CanRun)
		{
			defaultGraphs = new MultiLineGraph[] { SecondaryTemperatureGraph, SecondaryRespirationGraph };
			if (SecondaryActiveEMGGraph != null)
			{
				GameObject.Destroy(SecondaryActiveEMGGraph.gameObject);
			}
			if (SecondaryActiveEMGGraph2 != null)
			{
				GameObject.Destroy(SecondaryActiveEMGGraph2.gameObject);
			}
			GameObject.Destroy(SecondaryScrGraph.gameObject);
			GameObject.Destroy(multiParamHrGraph.gameObject);
		}
		else if (SecondaryActiveEMGGraph2 != null && SecondaryActiveEMGGraph2.CanRun && SecondaryActiveEMGGraph != null && SecondaryActiveEMGGraph.CanRun)
		{
			defaultGraphs = new MultiLineGraph[] { SecondaryActiveEMGGraph2, SecondaryActiveEMGGraph, SecondaryRespirationGraph };
			GameObject.Destroy(SecondaryTemperatureGraph.gameObject);
			GameObject.Destroy(SecondaryScrGraph.gameObject);
			GameObject.Destroy(multiParamHrGraph.gameObject);
		}
		else
		{
			GameObject.Destroy(SecondaryTemperatureGraph.gameObject);
			if (SecondaryActiveEMGGraph != null)
			{
				GameObject.Destroy(SecondaryActiveEMGGraph.gameObject);
			}
			if (SecondaryActiveEMGGraph2 != null)
			{
				GameObject.Destroy(SecondaryActiveEMGGraph2.gameObject);
			}
			GameObject.Destroy(SecondaryScrGraph.gameObject);
			GameObject.Destroy(multiParamHrGraph.gameObject);
		}

		// The arranged graphs fill the bottom-right area of the layout.
		multiLineGraphList = ArrangeGraphs(defaultGraphs, graphFactory.CurrentFeedback);

		var graphManagerSetup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default);
		graphManagerSetup.TopLeftGraph1 = TemperaturePercentToTargetBarGraph;
		graphManagerSetup.TopRightGraph1 = PrimaryGraph;
		graphManagerSetup.BottomRightGraphs = multiLineGraphList;

		// Two-user layout: five cells per row, narrower table and graph widths, and cells
		// reordered so each User1 cell sits beside its User2 cell. The order lists the same 14
		// cells as TableCells.
		if (IsTwoUserSetup(setup))
		{
			graphManagerSetup.CellsPerRow = 5;
			graphManagerSetup.TableOfCellsDefaultPercentWidth = 0.45f;
			graphManagerSetup.BottomRightGraphPercentWidth = 0.47f;
			setup.CellOrder = new Cell[] { Cell.User1Starting, Cell.User1Max, Cell.User2Max, Cell.User1Min, Cell.User2Min, Cell.User1Target, Cell.User1Current, Cell.User2Current, Cell.User1PercentTarget, Cell.User2PercentTarget, Cell.User1Average, Cell.User2Average, Cell.User1Baseline, Cell.AudioOptions };
		}

		setup.GraphManagerSetup = graphManagerSetup;
		return setup;
	}

	/// <summary>
	/// Class used during a training session.
	/// </summary>
	public GraphTrainingPageTemperature(object setup)
	: base(GetSuperSetup(GraphFactory.Legacy(setup), out usingTemperature)) {
		// usingTemperature was written by GetSuperSetup during the base call, so it is valid here.
		temperatureScale = usingTemperature
			? SVClient.instance.CurrentTemperatureScale
			: default(SVClient.TemperatureScale?);
		// Instance1 is the primary multi-line graph set in GetSuperSetup; handlers are attached
		// once the base constructor has stored the setup.
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}

	/// <summary>
	/// Class used for replaying a training session.
	/// </summary>
	public GraphTrainingPageTemperature(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
	: base(GetSuperSetup(new GraphFactory(ExtendSessionPlaybackDataProvider(playbackDataProvider, session), playbackControl, session), out usingTemperature)) {
		temperatureScale = usingTemperature
			? SVClient.instance.CurrentTemperatureScale
			: default(SVClient.TemperatureScale?);
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
	}

	/// <summary>
	/// Keeps only measurements whose id is in the secondary respiration belt list and removes all
	/// others.
	/// </summary>
	public override void FilterOutMeasurementsOfInterest(IFilterableDictionary<string, Measurement> measurements)
	{
		measurements
			.RemoveAll((id, msr) => !GraphTrainingPageBase.SecondaryRespirationBeltMeasurementIds.Contains(id));
	}

	public override bool NeedsReload
	{
		get
		{
			// True only if a scale was recorded and the client's current scale differs, for
			// example when it changes from Celsius to Fahrenheit after the page was built for
			// Celsius.
			return temperatureScale != null && temperatureScale != SVClient.instance.CurrentTemperatureScale;
		}
	}
}

public static class NullableBooleanExtensions
{
	/// <summary>
	/// Returns null only if both values are null. If one value is null, the other is returned;
	/// otherwise returns the logical AND of both values.
	/// </summary>
	public static bool? And(this bool? thisValue, bool? otherValue)
	{
		// A null operand is ignored: null.And(false) gives false, true.And(null) gives true, and
		// null.And(null) gives null.
		if (thisValue == null)
		{
			return otherValue;
		}
		else if (otherValue == null)
		{
			return thisValue;
		}
		else
		{
			// Both have values, so this is a plain AND: true.And(false) gives false.
			return thisValue.Value && otherValue.Value;
		}
	}
}
