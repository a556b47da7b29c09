/*
 * Builds the differential EMG training page and keeps it in step with the GP8 device. The static
 * GetSuperSetup assembles the whole page setup and passes it to the base constructor: table cells,
 * the main EMG line graph, a percent-to-target bar graph, whichever secondary graphs can run, two
 * spectral graphs and the layout. Its setup runs while the base constructor's argument is
 * evaluated, before any instance state exists, so it hands back two extra results through out
 * parameters bound to static fields, which the constructor reads right after. The live constructor
 * also acquires GP8 sensor hints and filter toggles, while the playback constructor wires only the
 * graph handlers. In live mode each update checks whether EMG can be used and shows or hides a
 * warning dialog, and Destroy releases the hints.
 */
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionPlayback;
using System;
using System.Collections.Generic;
using UnityEngine;
using static GraphTrainingPioneerGraphManager;


/// <summary>
/// The attribute ties this page to the "EMGDiff" feedback channel name.
/// </summary>
[PrimaryFeedbackChannel("EMGDiff")]
public class GraphTrainingPageEMGDiff : GraphTrainingPioneerPage
{
    /// <summary>
    /// Created on the first warning that needs it and then reused; PassOnGUIPage renders it on
    /// every GUI pass once it exists.
    /// </summary>
    private PrintingOptionsDialogTemplate emgNotAvailableWarningDialog;

    /// <summary>
    /// Lets the warning be shown once; it is cleared after showing and set again only when
    /// CheckPrimaryFeedbackOnLoad hides the dialog itself.
    /// </summary>
    private bool needShowWarningMessage = true;

    /// <summary>
    /// Main parameters used for this graph are initialized. Also the graphs are initialized 
    /// and rendered on maine display browser for feedback.
    /// </summary>
    private static Setup GetSuperSetup(GraphFactory graphFactory, out bool usingTemperature, out MultiLineGraph EMGMainGraph)
    {
        // Starts from a copy of Setup.Default; every listed table cell gets a default entry, and
        // both the audio volume and the bar graph follow the GP8EMG2CHDIFFP measurement.
        var setup = new Setup(Setup.Default)
        {
            CellValueNumberDecimalPlaces = 1,
            AudioVolumeLinkedMeasurement = "GP8EMG2CHDIFFP",
            MeasurementClassUserFriendlyName = "EMG",
            PrimaryGraph = new Setup.PrimaryGraphs
            {
                BarGraph1Measurement = "GP8EMG2CHDIFFP"
            },
            TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
            {
                {Cell.User1Starting, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User1Max, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User2Max, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User1Baseline, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User1Target, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User1Min, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User2Min, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User1Current, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User2Current, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User1PercentTarget, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User2PercentTarget, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User1Average, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.User2Average, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},
                {Cell.AudioOptions, default(GraphTrainingPioneerGraphManager.Setup.TableCell)},

            }
        };

        // The setup is passed by ref, so the factory can adjust or replace it before any graph
        // below reads from it.
        graphFactory.ConfigureSetup(ref setup);

        // The config's Value is copied and edited, so the legend and comment settings apply only
        // to the graph created from this copy.
        var primaryGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGPrimaryDiff);
        var EMG2MainGraphConfig = primaryGraphConfig.Value;
        EMG2MainGraphConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
        EMG2MainGraphConfig.AllowComments = true;
        var EMG2MainGraph = graphFactory.NewMultiLineGraph(EMG2MainGraphConfig);

        // Returned through the out parameter so the constructor can add filter toggles and event
        // handlers to this same graph.
        EMGMainGraph = EMG2MainGraph;

        // A single-bar graph with Y from 0 to 100 percent and every axis label hidden, so only the
        // bar and its border show.
        var EMGPercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>("EMG Current To EMG Target Percent Bar Graph");
        EMGPercentToTargetBarGraph.AxisMin = new Vector2(0.0f, 0.0f);
        EMGPercentToTargetBarGraph.AxisMax = new Vector2(1.0f, 100.0f);
        EMGPercentToTargetBarGraph.LabelText = "EMG % To Target";
        EMGPercentToTargetBarGraph.DrawBorder = true;
        EMGPercentToTargetBarGraph.XAxisLabelInterval = 1;
        EMGPercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0.0f, 0.0f);
        EMGPercentToTargetBarGraph.YAxisUnits = "%";
        EMGPercentToTargetBarGraph.BarSpacingPercent = 0.183f;
        EMGPercentToTargetBarGraph.ShowXGrid = false;
        EMGPercentToTargetBarGraph.ShowAxisLabelsX = false;
        EMGPercentToTargetBarGraph.ShowAxisLabelsY = false;

        // The only bar, keyed "self"; BarGraph1Action below is the one place that updates it.
        var EMGPercentToTargetBar = EMGPercentToTargetBarGraph.AddBar("self", string.Empty, new Color(0.325f, 0.890f, 0.957f, 1f), new Color(0.039f, 0f, 0.698f));

        setup.PrimaryGraph.Instance1 = EMG2MainGraph;

        // The closure captures this bar graph and bar, so every invocation of BarGraph1Action
        // forwards its value and flag straight to SetBarValue.
        setup.PrimaryGraph.BarGraph1Action = (v, set) =>
        {
            EMGPercentToTargetBarGraph.SetBarValue(EMGPercentToTargetBar, v, set);
        };

        // With a playback provider the bar graph is started at time 0 and paused at once; a live
        // page leaves it unstarted here.
        if (setup.PlaybackDataProvider != null)
        {
            EMGPercentToTargetBarGraph.Run(0.0f);
            EMGPercentToTargetBarGraph.Pause();
        }

        // Five secondary line graphs are built from their configs with the same light-blue line
        // color; which of them survive depends on CanRun below.
        var ePRIMARBackup = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGAutoSecondary_2Channels);
        var EMG2ndAutoGraphConfig = ePRIMARBackup.Value;
        EMG2ndAutoGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);
        var EMG2ndAutoGraph = graphFactory.NewMultiLineGraph(EMG2ndAutoGraphConfig);

        var EMGAutoTenseSecondaryGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGAutoTenseSecondary_2Channels);
        var EMG2ndAutoTenseGraphConfig = EMGAutoTenseSecondaryGraphConfig.Value;
        EMG2ndAutoTenseGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);
        var EMG2ndAutoTenseGraph = graphFactory.NewMultiLineGraph(EMG2ndAutoTenseGraphConfig);

        var EMGRaw2ndGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGRawSecondary_2Channels);
        var EMG2ndRawGraphConfig = EMGRaw2ndGraphConfig.Value;
        EMG2ndRawGraphConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);
        var EMG2ndRawGraph = graphFactory.NewMultiLineGraph(EMG2ndRawGraphConfig);

        // Picks the Celsius or Fahrenheit config from the client's current scale; NeedsReload
        // later compares against this scale.
        var _2ndTemperatureGraphConfig = MultiUserGraphConfig.Get(SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary);
        var _2ndTemperatureGraphSetup = _2ndTemperatureGraphConfig.Value;
        _2ndTemperatureGraphSetup.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);
        var _2ndTemperatureGraph = graphFactory.NewMultiLineGraph(_2ndTemperatureGraphSetup);

        var _2ndSCLGraphConfig = graphFactory.GetMultiUserGraphConfig(MultiUserGraphConfig.Type.SCLSecondary);
        var _2ndSCLGraphSetup = _2ndSCLGraphConfig.Value;
        _2ndSCLGraphSetup.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);
        var _2ndSCLGraph = graphFactory.NewMultiLineGraph(_2ndSCLGraphSetup);

        var breathPacerSecondaryGraphConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BreathPacerSecondary);
        var breathPacerSecondarySetup = breathPacerSecondaryGraphConfig.Value;
        breathPacerSecondarySetup.SingleLineColor = new Color(0.541f, 0.819f, 0.933f, 1.0f);
        var breathPacerSecondaryGraph = graphFactory.NewMultiLineGraph(breathPacerSecondarySetup);
        // The breath pacer graph hides its Y axis labels and, like the raw EMG graph, is kept in
        // every branch below.
        breathPacerSecondaryGraph.ShowAxisLabelsY = false;
        IGraphSite[] graphs = null;
        // Default list for the final else branch, where neither auto graph can run.
        MultiLineGraph[] graphsToArrange = new MultiLineGraph[] { EMG2ndRawGraph, breathPacerSecondaryGraph };
        usingTemperature = false;
        // Branches run from most to fewest runnable graphs; any graph left out of the chosen list
        // is destroyed. For example, if auto and auto-tense can run, temperature cannot and SCL
        // can, the third branch keeps raw, auto, auto-tense, SCL and pacer, destroys the
        // temperature graph, and usingTemperature stays false.
        if (EMG2ndAutoGraph.CanRun && EMG2ndAutoTenseGraph.CanRun && _2ndTemperatureGraph.CanRun && _2ndSCLGraph.CanRun)
        {
            // usingTemperature becomes true only in the two branches that keep the temperature
            // graph.
            usingTemperature = true;
            graphsToArrange = new MultiLineGraph[] { EMG2ndRawGraph, EMG2ndAutoGraph, EMG2ndAutoTenseGraph, _2ndTemperatureGraph, _2ndSCLGraph, breathPacerSecondaryGraph };
        }
        else if (EMG2ndAutoGraph.CanRun && EMG2ndAutoTenseGraph.CanRun && _2ndTemperatureGraph.CanRun)
        {
            usingTemperature = true;
            graphsToArrange = new MultiLineGraph[] { EMG2ndRawGraph, EMG2ndAutoGraph, EMG2ndAutoTenseGraph, _2ndTemperatureGraph, breathPacerSecondaryGraph };
            UnityEngine.Object.Destroy(_2ndSCLGraph.gameObject);
        }
        else if (EMG2ndAutoGraph.CanRun && EMG2ndAutoTenseGraph.CanRun && _2ndSCLGraph.CanRun)
        {
            graphsToArrange = new MultiLineGraph[] { EMG2ndRawGraph, EMG2ndAutoGraph, EMG2ndAutoTenseGraph, _2ndSCLGraph, breathPacerSecondaryGraph };
            UnityEngine.Object.Destroy(_2ndTemperatureGraph.gameObject);
        }
        else if (EMG2ndAutoGraph.CanRun && EMG2ndAutoTenseGraph.CanRun)
        {
            graphsToArrange = new MultiLineGraph[] { EMG2ndRawGraph, EMG2ndAutoGraph, EMG2ndAutoTenseGraph, breathPacerSecondaryGraph };
            UnityEngine.Object.Destroy(_2ndTemperatureGraph.gameObject);
            UnityEngine.Object.Destroy(_2ndSCLGraph.gameObject);
        }
        else if (EMG2ndAutoGraph.CanRun)
        {
            // This branch is reached when the auto and auto-tense graphs are not both runnable;
            // the auto graph is listed and kept because it can run.
            graphsToArrange = new MultiLineGraph[] { EMG2ndRawGraph, EMG2ndAutoGraph, breathPacerSecondaryGraph };
            UnityEngine.Object.Destroy(EMG2ndAutoTenseGraph.gameObject);
            UnityEngine.Object.Destroy(_2ndTemperatureGraph.gameObject);
            UnityEngine.Object.Destroy(_2ndSCLGraph.gameObject);
        }
        else if (EMG2ndAutoTenseGraph.CanRun)
        {
            graphsToArrange = new MultiLineGraph[] { EMG2ndRawGraph, EMG2ndAutoTenseGraph, breathPacerSecondaryGraph };
            UnityEngine.Object.Destroy(EMG2ndAutoGraph.gameObject);
            UnityEngine.Object.Destroy(_2ndTemperatureGraph.gameObject);
            UnityEngine.Object.Destroy(_2ndSCLGraph.gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(EMG2ndAutoGraph.gameObject);
            UnityEngine.Object.Destroy(EMG2ndAutoTenseGraph.gameObject);
            UnityEngine.Object.Destroy(_2ndTemperatureGraph.gameObject);
            UnityEngine.Object.Destroy(_2ndSCLGraph.gameObject);
        }

        // The surviving graphs are laid out for the factory's current feedback, and the result
        // fills the bottom-right area.
        graphs = ArrangeGraphs(graphsToArrange, graphFactory.CurrentFeedback);

        // Two spectral graphs, one for each EMG channel, sit beside the main graph; each has a
        // fixed bar count of 0 and an auto-range toggle.
        var emgAdditionalGraph = new IGraphSite[2];
        var emgSpectralGraph = InstantiateSpectralGraph<EMGSpectralGraph>("EMGSpectralGraph", setup);
        emgSpectralGraph.FixedBarCount = 0;
        emgSpectralGraph.HasToggleAutoRangeButton = true;

        var emgSpectralGraphSecondary = InstantiateSpectralGraph<EMG2ndChannelSpectralGraph>("EMG2ndChannelSpectralGraph", setup);
        emgSpectralGraphSecondary.FixedBarCount = 0;
        emgSpectralGraphSecondary.HasToggleAutoRangeButton = true;

        emgAdditionalGraph[0] = emgSpectralGraph;
        emgAdditionalGraph[1] = emgSpectralGraphSecondary;

        // Places the bar graph top-left, the main graph and spectral graphs top-right, and the
        // arranged secondaries bottom-right.
        var managerSetup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default)
        {
            TopLeftGraph1 = EMGPercentToTargetBarGraph,
            TopRightGraph1 = EMG2MainGraph,
            TopRightAdditionalGraphs = emgAdditionalGraph,
            BottomRightGraphs = graphs
        };

        // A two-channel setup gets 5 cells per row, set widths for the table and bottom-right
        // area, and an order that puts each User1 cell beside its User2 partner.
        if (IsTwoChannelSetup(setup))
        {
            managerSetup.CellsPerRow = 5;
            managerSetup.TableOfCellsDefaultPercentWidth = 0.450f;
            managerSetup.BottomRightGraphPercentWidth = 0.47f;
            setup.CellOrder = new Cell[]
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



        // Set last, so the manager setup carries the arranged graphs and any two-channel widths.
        setup.GraphManagerSetup = managerSetup;

        return setup;
    }

    // parameterized constructor call for main feedback display and inilizatizes the graphs setting
    public GraphTrainingPageEMGDiff(object setup)
    : base(GetSuperSetup(GraphFactory.Legacy(setup), out usingTemperature, out EMGMainGraph))
    {
        // Captures the scale only when a temperature graph was kept; a null value keeps
        // NeedsReload false for the life of the page.
        temperatureScale = usingTemperature ? SVClient.instance.CurrentTemperatureScale : (SVClient.TemperatureScale?)null;

        // These options drive the notch, high-pass and band-pass toggles added below.
        var gp8Options = new GP8Options(true);

        // Hints are acquired only when a GP8 device is found: channel 1 of the EMGSecondary sensor
        // always, and channel 1 of the EMG sensor only with advanced graphing on; Destroy releases
        // both.
        var gp8 = SVClient.instance.FindDevice("GP8");
        if (gp8 != null)
        {
            emgSecondaryWantedHint = gp8.Sensor[(DeviceTargetSensorType)DeviceSensorType.EMGSecondary].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(DeviceSensorHint.SensorWanted);

            if (SVClient.instance.mAdvancedGraphing)
            {
                emgWantedHint = gp8.Sensor[(DeviceTargetSensorType)DeviceSensorType.EMG].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(DeviceSensorHint.SensorWanted);
            }
        }

        // The main graph's control grid gets three fixed columns, and the filter toggles come from
        // the GraphTrainingPageEMG helpers.
        EMGMainGraph.ControlGridColumnFixedCount = 3;
        GraphTrainingPageEMG.AddPowerlineFrequencyNotchFilterToggle(EMGMainGraph, gp8Options);
        GraphTrainingPageEMG.AddHighPassAndBandPassFilterToggles(EMGMainGraph, gp8Options);

        // Instance1 holds the main EMG graph assigned in GetSuperSetup, so these handlers attach
        // to the same graph as the filter toggles.
        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
        CurrentSetup.PrimaryGraph.Instance1.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;

    }

    // parameterized constructor call for sessions playback and inilizatizes the graphs setting
    public GraphTrainingPageEMGDiff(
        ISessionPlaybackDataProvider playbackDataProvider,
        ISessionPlaybackControl playbackControl,
        SVSession session
        ) : base(GetSuperSetup(new GraphFactory(ExtendSessionPlaybackDataProvider(playbackDataProvider, session), playbackControl, session), out usingTemperature, out EMGMainGraph)
        )
    {
        // Unlike the live constructor, playback acquires no sensor hints and adds no filter
        // toggles.
        temperatureScale = usingTemperature ? SVClient.instance.CurrentTemperatureScale : (SVClient.TemperatureScale?)null;

        CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
        CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
        CurrentSetup.PrimaryGraph.Instance1.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;
    }

    /// <summary>
    /// Adds nothing to the base layout.
    /// </summary>
    protected override void LayoutPage()
    {
        base.LayoutPage();
    }

    /// <summary>
    /// Empty override, so this page does nothing when that property change is reported.
    /// </summary>
    protected override void OnAcceptUserInputPropertyChange()
    {
    }

    /// <summary>
    /// The warning dialog is drawn after the base page's GUI pass, and only once it has been
    /// created.
    /// </summary>
    protected override void PassOnGUIPage()
    {
        base.PassOnGUIPage();
        if (emgNotAvailableWarningDialog != null)
            emgNotAvailableWarningDialog.Render();
    }

    /// <summary>
    /// The EMG availability check runs only in live mode, when the setup has no playback provider.
    /// </summary>
    public override void PassUpdate()
    {
        base.PassUpdate();

        if (CurrentSetup.PlaybackDataProvider == null)
            CheckPrimaryFeedbackOnLoad();
    }

    /// <summary>
    /// Warns the user when EMG is not available because the heart rate source uses the GP8 electrodes
    /// </summary>
    private void CheckPrimaryFeedbackOnLoad()
    {
        // If the client, advanced graphing, the loaded channel set, the GP8 device or UsedFeedback
        // is missing, the check does nothing.
        if (SVClient.instance != null
            && SVClient.instance.mAdvancedGraphing
            && SVClient.instance.LoadedFeedbackChannelSet != null
            && SVClient.instance.DeviceExists("GP8")
            && UsedFeedback != null)
        {
            var sensorExists = false;
            // Stops at the first loaded feedback channel whose class uses the EMG sensor.
            foreach (var usedFeedbackChannel in SVClient.instance.LoadedFeedbackChannelSet)
            {
                if (FeedbackMenu.FeedbackUsesSensor(SVClient.instance, usedFeedbackChannel.ClassName, DeviceSensorType.EMG))
                {
                    sensorExists = true;
                    break;
                }
            }

            // With no EMG channel, the flag instead comes from whether either user's GP8 heart
            // rate source option equals the "ECG - GP8 Electrodes" text.
            if (!sensorExists)
            {
                var hr = new GP8HRSourceOptions(true);
                var hr2 = new GP8User2HRSourceOptions(true);
                sensorExists = hr.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes" || hr2.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes";
            }

            // The pausing status is compared against 1 and -1 below.
            var backup = StatusAlert.GetStatusAsPausing();
            // Shows the warning when the flag is false and the page is either not running or the
            // status is 1, but only while needShowWarningMessage is still set.
            if (!sensorExists && (!isRunning || backup == 1))
            {
                if (needShowWarningMessage)
                {
                    if (emgNotAvailableWarningDialog == null)
                    {
                        const string message = "EMG is not available. To enable EMG, change the heart rate source selected on the main menu to any heart rate source except ECG - GP8 Electrodes.";
                        emgNotAvailableWarningDialog = new PrintingOptionsDialogTemplate
                        {
                            MessageFontSize = 16,
                            ButtonFontMaxSize = 16,
                            ContentAspectRatio = 4.0f / 3.0f,
                            ContentMinScreenWidthPercent = 0.44f,
                            TitleFontSize = 14
                        };
                        emgNotAvailableWarningDialog.AddButtonSpacer();
                        // The OK button calls pp, which hides the dialog but leaves
                        // needShowWarningMessage false, so the warning stays suppressed until the
                        // branch below rearms it.
                        emgNotAvailableWarningDialog.AddButton("OK", pp);
                        emgNotAvailableWarningDialog.AddButtonSpacer();
                        emgNotAvailableWarningDialog.Message = message;
                    }
                    emgNotAvailableWarningDialog.Show();
                    needShowWarningMessage = false;
                    // Returns right after showing, so a single update does not also run the hide
                    // branch.
                    return;
                }
            }
            else
            {
                // A status of -1 while running hides a visible warning and rearms the flag so it
                // can be shown again.
                if (backup == -1 && isRunning)
                {
                    if (emgNotAvailableWarningDialog != null && emgNotAvailableWarningDialog.IsShown)
                    {
                        emgNotAvailableWarningDialog.Hide();
                        needShowWarningMessage = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each hint is released and nulled before base.Destroy, so a second call will not release it
    /// again.
    /// </summary>
    public override void Destroy()
    {
        if (emgSecondaryWantedHint != null)
        {
            emgSecondaryWantedHint.Release();
            emgSecondaryWantedHint = null;
        }

        if (emgWantedHint != null)
        {
            emgWantedHint.Release();
            emgWantedHint = null;
        }

        base.Destroy();
    }

    /// <summary>
    /// Registered as the main graph's autorange layout handler; it does nothing.
    /// </summary>
    private void OnToggleAutorangeLayout(GraphSite sender)
    {
    }

    /// <summary>
    /// Set once in a constructor; null when no temperature graph was kept.
    /// </summary>
    private readonly Nullable<SVClient.TemperatureScale> temperatureScale;
    /// <summary>
    /// True only when a scale was captured and the client's scale has changed since; for example,
    /// Celsius at construction and Fahrenheit now gives true.
    /// </summary>
    public override bool NeedsReload { get { return temperatureScale != null && (temperatureScale.Value != SVClient.instance.CurrentTemperatureScale); } }

    /// <summary>
    /// The OK button's action; it hides the dialog without resetting needShowWarningMessage.
    /// </summary>
    private void pp()
    {
        emgNotAvailableWarningDialog.Hide();
    }

    /// <summary>
    /// Acquired only in the live constructor with advanced graphing on; null otherwise.
    /// </summary>
    private IDeviceSensorHint emgWantedHint = null;
    /// <summary>
    /// Acquired in the live constructor whenever a GP8 device is found.
    /// </summary>
    private IDeviceSensorHint emgSecondaryWantedHint = null;

    /// <summary>
    /// These are static because GetSuperSetup writes them through out parameters before the
    /// instance exists; each constructor reads them right after, and every new page overwrites
    /// them.
    /// </summary>
    private static bool usingTemperature;
    private static MultiLineGraph EMGMainGraph;
}
