/*
 * Builds and runs a graph-training page for summed two-channel EMG: a live line graph, a
 * percent-to-target bar, two spectral graphs and a column of secondary graphs chosen by which of
 * them can run. GetSuperSetup assembles the whole setup before the base constructor runs and
 * passes back, through out parameters into static fields, whether a temperature graph is shown and
 * which graph is the main line graph. The constructors then record the temperature scale, wire
 * event handlers and, for live use, acquire GP8 sensor hints that Destroy releases. During live
 * updates, CheckPrimaryFeedbackOnLoad shows a one-time warning dialog when EMG is in the loaded
 * channel set but a GP8 ECG heart-rate source is selected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using FeedbackChannelNumber = TeldeTix.FeedbackChannelNumber;

using DeviceSensorType = TeldeTix.Biofeedback.DeviceSensorType;
using TeldeTix.Biofeedback;
using TeldeTix.SessionPlayback;
using Extensions = TeldeTix.Biofeedback.Extensions.DeviceManagerExtensions;

[PrimaryFeedbackChannel("EMGSum")]
public class GraphTrainingPageEMGSum : GraphTrainingPioneerPage
{
	/// <summary>
	/// Created lazily by CheckPrimaryFeedbackOnLoad and then reused, so it stays null until the
	/// warning is first needed.
	/// </summary>
	PrintingOptionsDialogTemplate emgNotAvailableWarningDialog;

    //if the page is set to use a temperature graph remember that the page will need to do a reload when temp settings change
	bool needShowWarningMessage = true;
    /// <summary>
    /// Static because it is filled through an out argument inside the base-constructor call, where
    /// instance fields cannot yet be referenced; each new page overwrites the value left by the
    /// previous one.
    /// </summary>
    static bool usingTemperature;
    /// <summary>
    /// Holds the scale the temperature graph was built with, or null when no temperature graph is
    /// shown; NeedsReload compares it with the current scale.
    /// </summary>
    readonly SVClient.TemperatureScale? temperatureScale;

    /// <summary>
    /// Acquired only for live pages with a GP8 device and advanced graphing on; released in
    /// Destroy.
    /// </summary>
    IDeviceSensorHint emgWantedHint;
    IDeviceSensorHint emgSecondaryWantedHint;

    /// <summary>
    /// Static for the same reason as usingTemperature: it is set through an out argument before the
    /// instance exists, then read by the live constructor to attach filter toggles.
    /// </summary>
    static MultiLineGraph EMGMainGraph;
	
	/// <summary>
	/// Returns the complete page setup, and through the out parameters reports whether a
	/// temperature graph was kept and which line graph is the primary one.
	/// </summary>
	static GraphTrainingPioneerPage.Setup GetSuperSetup (GraphFactory graphFactory, out bool usingTemperature, out MultiLineGraph EMGMainGraph)
	{
		// Starts from a copy of the default setup and fills it in by reference through Also; the
		// same measurement name drives both the audio volume and the primary bar graph.
		GraphTrainingPioneerPage.Setup ret = new GraphTrainingPioneerPage.Setup (GraphTrainingPioneerPage.Setup.Default)
			.Also ((ref GraphTrainingPioneerPage.Setup s) => {
				s.AudioVolumeLinkedMeasurement = "GP8EMG2CHSUMP";
				s.MeasurementClassUserFriendlyName = "EMG";

				s.PrimaryGraph = new Setup.PrimaryGraphs() {
					BarGraph1Measurement = "GP8EMG2CHSUMP",
				};

				s.CellValueNumberDecimalPlaces = 1;

				// Every entry uses a default cell setup, so this dictionary only decides which
				// cells exist; their order is set further down, and only for two-channel setups.
				s.TableCells = new Dictionary<Cell,GraphTrainingPioneerGraphManager.Setup.TableCell> {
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
				};
			});

		// The factory adjusts ret by reference before any graph is created, so everything below
		// works on the adjusted setup.
		graphFactory.ConfigureSetup (ref ret);

        MultiLineGraph.ConfigSettings lineGraphConfig;

        // The config variable is overwritten by each lookup below, so settings such as
        // SingleLineColor must be set again for every graph.
        lineGraphConfig = MultiUserGraphConfig.Get (MultiUserGraphConfig.Type.EMGPrimarySum).Value;
        lineGraphConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
        lineGraphConfig.AllowComments = true;
		MultiLineGraph multiLineGraph_Primary = graphFactory.NewMultiLineGraph (lineGraphConfig);
		EMGMainGraph = multiLineGraph_Primary;
		
		// Y axis runs from 0 to 100 with a % unit; axis labels on both axes are hidden, so only
		// the bar and its border are drawn.
		BarGraphTraining EMGPercentToTargetBarGraph = GraphTrainingPioneerPage.InstantiateGraph<BarGraphTraining> ("EMG Current To EMG Target Percent Bar Graph");
		EMGPercentToTargetBarGraph.AxisMin = new Vector2 (0, 0);
		EMGPercentToTargetBarGraph.AxisMax = new Vector2 (1, 100);
		EMGPercentToTargetBarGraph.LabelText = "EMG % To Target";
		EMGPercentToTargetBarGraph.DrawBorder = true;
		EMGPercentToTargetBarGraph.XAxisLabelInterval = 1;
		EMGPercentToTargetBarGraph.AxisLabelPrecision = new Vector2 (0, 0);
		EMGPercentToTargetBarGraph.YAxisUnits = "%";
		EMGPercentToTargetBarGraph.BarSpacingPercent = 0.183f;
		EMGPercentToTargetBarGraph.ShowXGrid = false;
		EMGPercentToTargetBarGraph.ShowAxisLabelsX = false;
		EMGPercentToTargetBarGraph.ShowAxisLabelsY = false;
		// The returned bar handle is captured by the BarGraph1Action lambda, so every primary bar
		// update from the base page lands on this one bar.
		object EMGPercentToTargetBar = EMGPercentToTargetBarGraph.AddBar("self", "", new Color(0.325f, 0.89f, 0.957f, 1), new Color(0.039f, 0, 0.698f, 1));

		ret.PrimaryGraph.Instance1 = multiLineGraph_Primary;
		ret.PrimaryGraph.BarGraph1Action = (v, e) => {
			EMGPercentToTargetBarGraph.SetBarValue(EMGPercentToTargetBar, v, e);
		};

		//Set to 0 because all other sites still get the Start() event until all sites are added
		//Set to 0 to keep a side effect from drawing data before all sites are instantiated
		if(ret.PlaybackDataProvider != null)
		{
			EMGPercentToTargetBarGraph.Run(0);
			EMGPercentToTargetBarGraph.Pause();
		}

        lineGraphConfig = MultiUserGraphConfig.Get (MultiUserGraphConfig.Type.EMGAutoSecondary_2Channels).Value;
        lineGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1);
		MultiLineGraph multiLineGraph_EMGAutoSecondary_2Channels = graphFactory.NewMultiLineGraph (lineGraphConfig);

		lineGraphConfig = MultiUserGraphConfig.Get (MultiUserGraphConfig.Type.EMGAutoTenseSecondary_2Channels).Value;
        lineGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1);
        MultiLineGraph multiLineGraph_EMGAutoTenseSecondary_2Channels = graphFactory.NewMultiLineGraph (lineGraphConfig);

        lineGraphConfig = MultiUserGraphConfig.Get (MultiUserGraphConfig.Type.EMGRawSecondary_2Channels).Value;
        lineGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1);
		MultiLineGraph multiLineGraph_EMGRawSecondary_2Channels = graphFactory.NewMultiLineGraph (lineGraphConfig);

        // The scale is fixed when the graph is built; this choice is the reason temperatureScale
        // is recorded and NeedsReload exists.
        var tmpType = SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary;
        lineGraphConfig = MultiUserGraphConfig.Get (tmpType).Value;
        lineGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1);
		MultiLineGraph multiLineGraph_Skin_Temperature = graphFactory.NewMultiLineGraph (lineGraphConfig);

		// Unlike the other secondary graphs, the SCL config is looked up through the factory
		// rather than the static MultiUserGraphConfig.Get.
		lineGraphConfig = graphFactory.GetMultiUserGraphConfig (MultiUserGraphConfig.Type.SCLSecondary).Value;
        lineGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1);
		MultiLineGraph SCLMultiLineGraph = graphFactory.NewMultiLineGraph (lineGraphConfig);

        lineGraphConfig = MultiUserGraphConfig.Get (MultiUserGraphConfig.Type.BreathPacerSecondary).Value;
        lineGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1);
        MultiLineGraph breathPacerSecondaryGraph = graphFactory.NewMultiLineGraph (lineGraphConfig);

		breathPacerSecondaryGraph.ShowAxisLabelsY = false;

		GraphSite[] SecondarySites = null;
		// Default set used when neither auto EMG graph can run: the raw EMG and breath pacer
		// graphs are kept in every branch below.
		MultiLineGraph[] topRightSiteGraphs = new MultiLineGraph[]{ multiLineGraph_EMGRawSecondary_2Channels, breathPacerSecondaryGraph };

		// Only the first matching branch applies, and every graph it leaves out is destroyed;
		// usingTemperature becomes true only in the branches that keep the skin temperature graph.
		// Example: auto and auto-tense can run, temperature cannot, SCL can, so the third branch
		// keeps five graphs, destroys the temperature graph and leaves usingTemperature false.
		usingTemperature = false;
		if (multiLineGraph_EMGAutoSecondary_2Channels.CanRun && multiLineGraph_EMGAutoTenseSecondary_2Channels.CanRun && multiLineGraph_Skin_Temperature.CanRun && SCLMultiLineGraph.CanRun)
		{
			usingTemperature = true;
			topRightSiteGraphs = new MultiLineGraph[]{multiLineGraph_EMGRawSecondary_2Channels, multiLineGraph_EMGAutoSecondary_2Channels, multiLineGraph_EMGAutoTenseSecondary_2Channels, multiLineGraph_Skin_Temperature, SCLMultiLineGraph, breathPacerSecondaryGraph};
		}
		//No SCL_Mean
		else if (multiLineGraph_EMGAutoSecondary_2Channels.CanRun && multiLineGraph_EMGAutoTenseSecondary_2Channels.CanRun && multiLineGraph_Skin_Temperature.CanRun)
		{
			usingTemperature = true;
			topRightSiteGraphs = new MultiLineGraph[]{multiLineGraph_EMGRawSecondary_2Channels, multiLineGraph_EMGAutoSecondary_2Channels, multiLineGraph_EMGAutoTenseSecondary_2Channels, multiLineGraph_Skin_Temperature, breathPacerSecondaryGraph};

			UnityEngine.Object.Destroy(SCLMultiLineGraph.gameObject);
		}
		//No Skin Temperature
		else if (multiLineGraph_EMGAutoSecondary_2Channels.CanRun && multiLineGraph_EMGAutoTenseSecondary_2Channels.CanRun && SCLMultiLineGraph.CanRun)
		{
			topRightSiteGraphs = new MultiLineGraph[]{multiLineGraph_EMGRawSecondary_2Channels, multiLineGraph_EMGAutoSecondary_2Channels, multiLineGraph_EMGAutoTenseSecondary_2Channels, SCLMultiLineGraph, breathPacerSecondaryGraph};

			UnityEngine.Object.Destroy(multiLineGraph_Skin_Temperature.gameObject);
		}
		//No SCL_Mean or Skin Temperature
		else if (multiLineGraph_EMGAutoSecondary_2Channels.CanRun && multiLineGraph_EMGAutoTenseSecondary_2Channels.CanRun)
		{
			topRightSiteGraphs = new MultiLineGraph[]{multiLineGraph_EMGRawSecondary_2Channels, multiLineGraph_EMGAutoSecondary_2Channels, multiLineGraph_EMGAutoTenseSecondary_2Channels, breathPacerSecondaryGraph};

			UnityEngine.Object.Destroy(multiLineGraph_Skin_Temperature.gameObject);
			UnityEngine.Object.Destroy(SCLMultiLineGraph.gameObject);
		}
		//No Temperature or EMG Auto Tense
		else if (multiLineGraph_EMGAutoSecondary_2Channels.CanRun)
		{
			topRightSiteGraphs = new MultiLineGraph[]{multiLineGraph_EMGRawSecondary_2Channels, multiLineGraph_EMGAutoSecondary_2Channels, breathPacerSecondaryGraph};

			UnityEngine.Object.Destroy(multiLineGraph_EMGAutoTenseSecondary_2Channels.gameObject);
			UnityEngine.Object.Destroy(multiLineGraph_Skin_Temperature.gameObject);
			UnityEngine.Object.Destroy(SCLMultiLineGraph.gameObject);
		}
		//No Temperature or EMG Auto
		else if (multiLineGraph_EMGAutoTenseSecondary_2Channels.CanRun)
		{
			topRightSiteGraphs = new MultiLineGraph[]{multiLineGraph_EMGRawSecondary_2Channels, multiLineGraph_EMGAutoTenseSecondary_2Channels, breathPacerSecondaryGraph};

			UnityEngine.Object.Destroy(multiLineGraph_EMGAutoSecondary_2Channels.gameObject);
			UnityEngine.Object.Destroy(multiLineGraph_Skin_Temperature.gameObject);
			UnityEngine.Object.Destroy(SCLMultiLineGraph.gameObject);
		}
		//No Temperature, EMG Auto Tense, EMG Auto, or EMG Raw
		else
		{
			UnityEngine.Object.Destroy(multiLineGraph_EMGAutoSecondary_2Channels.gameObject);
			UnityEngine.Object.Destroy(multiLineGraph_EMGAutoTenseSecondary_2Channels.gameObject);
			UnityEngine.Object.Destroy(multiLineGraph_Skin_Temperature.gameObject);
			UnityEngine.Object.Destroy(SCLMultiLineGraph.gameObject);
		}

		// The kept graphs are placed into graph sites for the current feedback; those sites become
		// the bottom-right area of the layout.
		var siteCollection = ArrangeGraphs (topRightSiteGraphs, graphFactory.CurrentFeedback);
		SecondarySites = siteCollection;

		// These two spectral graphs go to TopRightAdditionalGraphs, while the secondary sites go
		// to BottomRightGraphs.
		var bottomRightGraphs = new IGraphSite[2];

		// Each spectral graph gets FixedBarCount 0 and an auto-range toggle button; the second one
		// follows the second EMG channel.
		EMGSpectralGraph spectralGraph = InstantiateSpectralGraph<EMGSpectralGraph>("EMGSpectralGraph", ret);
		spectralGraph.FixedBarCount = 0;
		spectralGraph.HasToggleAutoRangeButton = true;
		EMG2ndChannelSpectralGraph spe2ndChGraph = InstantiateSpectralGraph<EMG2ndChannelSpectralGraph>("EMG2ndChannelSpectralGraph", ret);
		spe2ndChGraph.FixedBarCount = 0;
		spe2ndChGraph.HasToggleAutoRangeButton = true;
		bottomRightGraphs[0] = spectralGraph;
		bottomRightGraphs[1] = spe2ndChGraph;

		var graphSetup = new GraphTrainingPioneerGraphManager.Setup (GraphTrainingPioneerGraphManager.Setup.Default);
		graphSetup.TopLeftGraph1 = EMGPercentToTargetBarGraph;
		graphSetup.TopRightGraph1 = multiLineGraph_Primary;
		graphSetup.TopRightAdditionalGraphs = bottomRightGraphs;
		graphSetup.BottomRightGraphs = SecondarySites;
		
		// For a two-channel setup the table is five cells per row with an explicit cell order;
		// otherwise CellOrder and the widths keep whatever the default and factory setup gave
		// them.
		if (GraphTrainingPioneerPage.IsTwoChannelSetup (ret)) {
			graphSetup.CellsPerRow = 5;
			graphSetup.TableOfCellsDefaultPercentWidth = 0.45f;
			graphSetup.BottomRightGraphPercentWidth = 0.47f;
			
			ret.CellOrder = new Cell[] {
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

		ret.GraphManagerSetup = graphSetup;
		return ret;
	}

	/// <summary>
	/// Live-session constructor: builds the setup through the legacy factory, then acquires sensor
	/// hints and adds filter toggles, which the playback constructor does not do.
	/// </summary>
	public GraphTrainingPageEMGSum (object setup) : base (GetSuperSetup (GraphTrainingPioneerPage.GraphFactory.Legacy (setup), out usingTemperature, out EMGMainGraph))
	{
        // Null when no temperature graph is shown, which keeps NeedsReload false for such pages.
        temperatureScale = usingTemperature ? SVClient.instance.CurrentTemperatureScale : (SVClient.TemperatureScale?)null;
		// The same options object is handed to both toggle helpers below.
		GP8Options gp8Options = new GP8Options (true);

		// Without a GP8 device no hints are acquired, and both hint fields stay null for Destroy
		// to skip.
		var device = SVClient.instance.FindDevice ("GP8");
		if(device != null) {
			// Asks for channel 1 (one-based) of the secondary EMG sensor to be wanted while this
			// page lives.
			emgSecondaryWantedHint = device.Sensor [(DeviceTargetSensorType)DeviceSensorType.EMGSecondary].Channel [FeedbackChannelNumber.OneBased (1)].AcquireHint (DeviceSensorHint.SensorWanted);

			if(SVClient.instance.mAdvancedGraphing) {
				//Must have both channels of Primary and Secondary
				emgWantedHint = device.Sensor [(DeviceTargetSensorType)DeviceSensorType.EMG].Channel [FeedbackChannelNumber.OneBased (1)].AcquireHint (DeviceSensorHint.SensorWanted);
			}
		}

		//Now that the powerline toggle is not shown by default the Filters toggle stays below the legend when it does display
		EMGMainGraph.ControlGridColumnFixedCount = 3;

		// Filter toggles are attached to the main line graph kept in the static field set during
		// base construction.
		GraphTrainingPageEMG.AddPowerlineFrequencyNotchFilterToggle (EMGMainGraph, gp8Options);
		GraphTrainingPageEMG.AddHighPassAndBandPassFilterToggles (EMGMainGraph, gp8Options);

		// Handlers are assigned here rather than in GetSuperSetup because they are instance
		// methods, which are only reachable after the base constructor returns.
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
		CurrentSetup.PrimaryGraph.Instance1.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;
	}

	/// <summary>
	/// Playback constructor: wraps the data provider with the session before building the setup,
	/// and skips hints, filter toggles and the EMG warning path.
	/// </summary>
	public GraphTrainingPageEMGSum (ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
		: base (GetSuperSetup (new GraphFactory (ExtendSessionPlaybackDataProvider (playbackDataProvider, session), playbackControl, session), out usingTemperature, out EMGMainGraph)) {
        temperatureScale = usingTemperature ? SVClient.instance.CurrentTemperatureScale : (SVClient.TemperatureScale?)null;
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
		CurrentSetup.PrimaryGraph.Instance1.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;
	}

	protected override void LayoutPage ()
	{
		base.LayoutPage ();
	}

	/// <summary>
	/// Overridden with an empty body, so a change to the accept-user-input property does nothing on
	/// this page.
	/// </summary>
	protected override void OnAcceptUserInputPropertyChange ()
	{
	}

	protected override void PassOnGUIPage ()
	{
		base.PassOnGUIPage ();

		// Rendered on every GUI pass once the dialog exists; its own Show and Hide state decides
		// whether anything appears.
		if(emgNotAvailableWarningDialog != null) {
			emgNotAvailableWarningDialog.Render();
		}
	}

	public override void PassUpdate ()
	{
		base.PassUpdate ();

		//Likely settings dialog was opened or feedback was paused
		if (CurrentSetup.PlaybackDataProvider == null) {
			CheckPrimaryFeedbackOnLoad ();
		}
	}

	void CheckPrimaryFeedbackOnLoad () {
		// The whole check is skipped unless advanced graphing is on, a channel set is loaded and a
		// GP8 device exists.
		if (SVClient.instance != null && SVClient.instance.mAdvancedGraphing && SVClient.instance.LoadedFeedbackChannelSet != null && Extensions.DeviceExists (SVClient.instance, "GP8")) {
			//Only care about Primary EMG if it is in the Channel Set
			//No EMGSum folder for DFChannelSet
			bool emgPrimaryExists = false;

			// With no used feedback, emgPrimaryExists stays false and nothing below runs.
			if (UsedFeedback != null) {
                var deviceManager = SVClient.instance;
                foreach (var handle in SVClient.instance.LoadedFeedbackChannelSet) {
					// Stops at the first channel-set entry whose class uses the primary EMG
					// sensor.
					if (FeedbackMenu.FeedbackUsesSensor (deviceManager, handle.ClassName, DeviceSensorType.EMG)) {
						emgPrimaryExists = true;
						break;
					}
				}
			}

			if (emgPrimaryExists) {
				GP8HRSourceOptions gp8HRSourceOptions			= new GP8HRSourceOptions (false, false);
				GP8User2HRSourceOptions gp8User2HRSourceOptions	= new GP8User2HRSourceOptions (false, false);

				// Either user's heart-rate source set to the GP8 ECG electrodes is enough to
				// trigger the warning.
				if (gp8HRSourceOptions.GetCurrentOptionValue (GP8HRSourceOptions.Options.GP8HRSource.ToString ()) == "ECG - GP8 Electrodes" || gp8User2HRSourceOptions.GetCurrentOptionValue (GP8HRSourceOptions.Options.GP8HRSource.ToString ()) == "ECG - GP8 Electrodes") {
					//Get current state of feedback
					var status = StatusAlert.GetStatusAsPausing ();

					if (status == 1 || isRunning == false) {
                        // needShowWarningMessage limits the dialog to one showing; closing it with
                        // OK leaves the flag false, and it is reset only by the block below when
                        // it hides a dialog that is still shown.
                        if (needShowWarningMessage) {
                            if (emgNotAvailableWarningDialog == null) {
                                string message = "EMG is not available. To enable EMG, change the heart rate source selected on the main menu to any heart rate source except " + "ECG - GP8 Electrodes";
                                emgNotAvailableWarningDialog = new PrintingOptionsDialogTemplate ();
                                emgNotAvailableWarningDialog.MessageFontSize = 16;
                                emgNotAvailableWarningDialog.ButtonFontMaxSize = 16;
                                emgNotAvailableWarningDialog.ContentAspectRatio = 1.3333334f; //4:3
                                emgNotAvailableWarningDialog.ContentMinScreenWidthPercent = 0.44f;
                                emgNotAvailableWarningDialog.TitleFontSize = 14;
                                emgNotAvailableWarningDialog.AddButtonSpacer();
                                emgNotAvailableWarningDialog.AddButton("OK", () => {
                                    emgNotAvailableWarningDialog.Hide();
                                });
                                emgNotAvailableWarningDialog.AddButtonSpacer();
                                emgNotAvailableWarningDialog.Message = message;
                            }

                            emgNotAvailableWarningDialog.Show();

                            needShowWarningMessage = false;
                        }
                    }
				}
				//EMG not accessible and feedback running
				var pausingStatus = StatusAlert.GetStatusAsPausing ();
				// Checked whenever primary EMG is in the channel set, regardless of the heart-rate
				// source, so a shown dialog is hidden and re-armed once the pausing status is -1
				// and the page is running.
				if (pausingStatus == -1 && isRunning == true && emgNotAvailableWarningDialog != null && emgNotAvailableWarningDialog.IsShown) 
				{
					emgNotAvailableWarningDialog.Hide ();
					needShowWarningMessage = true;
				}
			}
		}
	}


	/// <summary>
	/// Releases both hints before base teardown and nulls them, so a second Destroy call does not
	/// release them again.
	/// </summary>
	public override void Destroy ()
	{
		if (emgSecondaryWantedHint != null) {
			emgSecondaryWantedHint.Release ();
			emgSecondaryWantedHint = null;
		}

		if (emgWantedHint != null) {
			emgWantedHint.Release ();
			emgWantedHint = null;
		}

		base.Destroy ();
	}

	/// <summary>
	/// Assigned as the primary graph's auto-range layout handler; it does nothing here.
	/// </summary>
	void OnToggleAutorangeLayout(GraphSite sender){
	}

    public override bool NeedsReload
    {
        get
        {
            // True only when a temperature graph was built and the current scale differs from the
            // one recorded, for example built in Celsius and later switched to Fahrenheit.
            return temperatureScale != null && temperatureScale.Value != SVClient.instance.CurrentTemperatureScale;
        }
    }
}
