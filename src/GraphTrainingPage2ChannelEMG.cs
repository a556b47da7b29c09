/*
 * Builds and runs a two-channel EMG training page: one main line graph and one percent-to-target
 * bar graph per channel, two spectral graphs, and a variable set of secondary graphs picked by
 * which of them can run. The static GetSuperSetup assembles everything before the base constructor
 * runs and hands back two results through static fields, which the constructors read immediately
 * afterward. In live mode (no playback data provider), DoInitialize acquires device sensor hints
 * and adds filter toggles, and each update re-checks whether EMG is blocked by the heart-rate
 * source setting. Destroy releases the hints, and NeedsReload reports when the temperature scale
 * captured at construction no longer matches the client's.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using UnityEngine.UI;


/// <summary>
/// The EMG entry is marked non-optional, while the EMGCH2 entry is marked as not needing loading.
/// </summary>
[PrimaryFeedbackChannel("EMG")]
[FeedbackChannel("EMGCH2", NeedsLoading = false)]
[FeedbackChannel("EMG", 1, Optional = false)]
public class GraphTrainingPage2ChannelEMG : GraphTrainingPioneerPage
{
  #region Constructors
  /// <summary>
  /// Wraps a legacy setup object in a GraphFactory. The out arguments fill static fields, because a
  /// constructor initializer cannot write instance members before base runs.
  /// </summary>
  public GraphTrainingPage2ChannelEMG(object setup)
    : base(GetSuperSetup(GraphFactory.Legacy(setup), out usingTemperature, out EMGMainGraph))
  {
    // Captures the scale only when a temperature graph was placed; a null value makes NeedsReload
    // always false.
    temperatureScale = usingTemperature ? (SVClient.TemperatureScale?)SVClient.instance.CurrentTemperatureScale : null;
    DoInitialize();
  }

  
  /// <summary>
  /// Playback variant: the factory draws data from the extended provider instead of live devices,
  /// so DoInitialize skips all device and filter work.
  /// </summary>
  public GraphTrainingPage2ChannelEMG(TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl, SVSession session)
    : base(
      GetSuperSetup(
        new GraphFactory(
          ExtendSessionPlaybackDataProvider(playbackDataProvider, session),
          playbackControl,
          session
        ),
        out usingTemperature,
        out EMGMainGraph
      )) {
    temperatureScale = usingTemperature ? (SVClient.TemperatureScale?)SVClient.instance.CurrentTemperatureScale : null;
    DoInitialize();
  }
  #endregion
  
  
  /// <summary>
  /// Must run after base construction, because it reads CurrentSetup and the static EMGMainGraph
  /// that GetSuperSetup has just set.
  /// </summary>
  void DoInitialize()
  {
    // Hints and filter toggles apply only to live sessions; in playback only the graph event
    // handlers are wired.
    if (CurrentSetup.PlaybackDataProvider == null) {
      var dialogs = new GP8Options(true);
      var device = SVClient.instance.FindDevice("GP8");

      // Acquire sensor hints
      if (device != null) {
        // Each acquired hint is held until Destroy releases it. If no GP8 device is found, neither
        // hint is acquired and both fields stay null.
        this.emgSecondaryWantedHint = device.Sensor[DeviceSensorType.EMGSecondary].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(TeldeTix.Biofeedback.DeviceSensorHint.SensorWanted);
        if (SVClient.instance.mAdvancedGraphing) {
          // Additional sensor hint required when advanced graphing
          this.emgWantedHint = device.Sensor[DeviceSensorType.EMG].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(TeldeTix.Biofeedback.DeviceSensorHint.SensorWanted);
        }
      
      }

      // Add Notch Filter and Bandpass filter toggles to EMG main graph.
      EMGMainGraph.ControlGridColumnFixedCount = 3;
      // Both helper calls share the same GP8Options instance, so the notch, high-pass and
      // band-pass toggles work from one options object.
      GraphTrainingPageEMG.AddPowerlineFrequencyNotchFilterToggle(EMGMainGraph, dialogs);
      GraphTrainingPageEMG.AddHighPassAndBandPassFilterToggles(EMGMainGraph, dialogs);
    }
		
		// Handle autorange layout changes
		CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
		// Both channel graphs get the same handlers, so autorange and line events from either
		// channel reach one shared set of methods.
		CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
		CurrentSetup.PrimaryGraph.Instance1.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;
		// Instance2 is wired only when it is present.
		if (CurrentSetup.PrimaryGraph.Instance2 != null) {
			CurrentSetup.PrimaryGraph.Instance2.EventCallback = OnAdvancedGraphEvent;
			CurrentSetup.PrimaryGraph.Instance2.GraphLineEventHandler = OnGraphLineEvent;
			CurrentSetup.PrimaryGraph.Instance2.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;
		}
	}
  
  /// <summary>
  /// Intentionally empty: user-input property changes do nothing on this page.
  /// </summary>
  protected override void OnAcceptUserInputPropertyChange() {
    
  }
  
  protected override void LayoutPage() {
    base.LayoutPage();
  }
  

  /// <summary>
  /// The warning dialog is rendered after the base page, so it is drawn on top of it. It is
  /// rendered only once it has been created.
  /// </summary>
  protected override void PassOnGUIPage()
  {
    base.PassOnGUIPage();
    
    if (emgNotAvailableWarningDialog != null) {
      emgNotAvailableWarningDialog.Render();
    }
  }
  

  /// <summary>
  /// The EMG availability check runs on every update, but only in live mode.
  /// </summary>
  public override void PassUpdate()
  {
    base.PassUpdate();
    
    if (CurrentSetup.PlaybackDataProvider == null) {
      CheckPrimaryFeedbackOnLoad();
    }
  }
  /// <summary>
  /// Latch that stops the warning from reappearing every frame. It is cleared once the dialog is
  /// shown and set again only when the dialog is hidden by the resume branch below.
  /// </summary>
  bool needShowWarningMessage = true;
  /// <summary>
  /// Each early return leaves the dialog state untouched, so no warning appears without advanced
  /// graphing, a loaded channel set, a GP8 device or used feedback.
  /// </summary>
  private void CheckPrimaryFeedbackOnLoad() {
    if (SVClient.instance == null) return;
    if (!SVClient.instance.mAdvancedGraphing) return;
    if (SVClient.instance.LoadedFeedbackChannelSet == null) return;
    if (!SVClient.instance.DeviceExists("GP8")) return;
    if (UsedFeedback == null) return;
    
    // Set if any loaded feedback channel uses the EMG sensor; in that case the heart-rate source
    // is not checked at all.
    bool usesEMGFeedback = false;
    foreach (var channel in SVClient.instance.LoadedFeedbackChannelSet) {
      if (FeedbackMenu.FeedbackUsesSensor(SVClient.instance, channel.ClassName, DeviceSensorType.EMG)) {
        usesEMGFeedback = true;
        break;
      }
    }

    // True when either user's heart-rate source option string exactly equals the GP8 electrode ECG
    // value. Any other spelling counts as a different source.
    bool isECGGP8ElectrodeSource = !usesEMGFeedback && (new GP8HRSourceOptions(true, false).GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes" ||
					new GP8User2HRSourceOptions(true, false).GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes");

    // Read once per call and tested against 1 for showing and -1 for hiding below.
    int status = StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.None);
    if (isECGGP8ElectrodeSource) {
      if (status == 1 || !isRunning) {
        if (needShowWarningMessage) {
          // Created lazily on first need and then reused; later shows only call Show.
          if (emgNotAvailableWarningDialog == null) {
            var message = "EMG is not available. To enable EMG, change the heart rate source selected on the main menu to any heart rate source except ECG - GP8 Electrodes.";
            emgNotAvailableWarningDialog = new PrintingOptionsDialogTemplate() {
              MessageFontSize = 16,
              ButtonFontMaxSize = 16,
              ContentAspectRatio = 4f / 3f,
              ContentMinScreenWidthPercent = .44f,
              TitleFontSize = 14
            };
            emgNotAvailableWarningDialog.AddButtonSpacer();
            // The OK button only hides the dialog. It does not reset needShowWarningMessage, so
            // the dialog stays away until the resume branch runs.
            emgNotAvailableWarningDialog.AddButton("OK", () => emgNotAvailableWarningDialog.Hide());
            emgNotAvailableWarningDialog.AddButtonSpacer();
            
            emgNotAvailableWarningDialog.Message = message;
          }
          
          emgNotAvailableWarningDialog.Show();
          needShowWarningMessage = false;
          // Returning here skips the hide check below in the same update.
          return;
        }
      }
    }

    // When status is -1 and the page is running, an open warning is closed and the latch is
    // re-armed, so the next qualifying update can show it again.
    if (status == -1 && isRunning && emgNotAvailableWarningDialog != null && emgNotAvailableWarningDialog.IsShown) {
      emgNotAvailableWarningDialog.Hide();
      needShowWarningMessage = true;
    }
  }
  #region Private Static Functions


  /// <summary>
  /// Builds one single-bar graph on a 0–100 % axis and returns the graph and its bar handle. For
  /// label "EMG Channel 1", the object is named "EMG Channel 1 Current To EMG Channel 1 Target
  /// Percent Bar Graph" and captioned "EMG Channel 1 % To Target".
  /// </summary>
  static void CreatePercentToTargetBarGraph(string label, out BarGraphTraining EMGPercentToTargetBarGraph, out object EMGPercentToTargetBar) {
    EMGPercentToTargetBarGraph = InstantiateGraph<BarGraphTraining>(label + " Current To " + label + " Target Percent Bar Graph");
    EMGPercentToTargetBarGraph.AxisMin = new Vector2(0, 0);
    EMGPercentToTargetBarGraph.AxisMax = new Vector2(1, 100);
    EMGPercentToTargetBarGraph.LabelText = label + " % To Target";
    EMGPercentToTargetBarGraph.DrawBorder = true;
    EMGPercentToTargetBarGraph.XAxisLabelInterval = 1;
    EMGPercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0, 0);
    EMGPercentToTargetBarGraph.YAxisUnits = "%";
    EMGPercentToTargetBarGraph.BarSpacingPercent = .183f;
    EMGPercentToTargetBarGraph.ShowXGrid = false;
    EMGPercentToTargetBarGraph.ShowAxisLabelsX = false;
    EMGPercentToTargetBarGraph.ShowAxisLabelsY = false;
    EMGPercentToTargetBar = EMGPercentToTargetBarGraph.AddBar("self", string.Empty, new Color(83 / 255f, 227f / 255f, 244f / 255f, 1), new Color(10f / 255f, 0f / 255f, 178f / 255f, 1));
  }


  /// <summary>
  /// Static because it runs inside the constructor's base call. The main channel-1 graph and the
  /// temperature choice are returned through out parameters instead of instance fields.
  /// </summary>
  private static Setup GetSuperSetup(GraphFactory graphFactory, out bool usingTemperature, out MultiLineGraph EMGMainGraph) {
    var setup = new Setup(Setup.Default) {
      AudioVolumeLinkedMeasurement = "GP8EMGSP",
      MeasurementClassUserFriendlyName = "EMG",
      PrimaryGraph = new Setup.PrimaryGraphs() { BarGraph1Measurement = "GP8EMGSP", BarGraph2Measurement = "GP8EMGSP_CH2" },
      CellValueNumberDecimalPlaces = 1,
      TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>() {
        { Cell.User1Starting, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
        { Cell.User2Starting, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
        { Cell.User1Max, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
        { Cell.User2Max, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
        { Cell.User1Baseline, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
        { Cell.User2Baseline, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
        { Cell.User1Target, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
        { Cell.User2Target, default(GraphTrainingPioneerGraphManager.Setup.TableCell) },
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
    
    // Passed by ref so the factory can replace the setup value. The later PlaybackDataProvider
    // checks read whatever the factory left.
    graphFactory.ConfigureSetup(ref setup);

    var mainGraphConfig1 = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGPrimary_2Channels_Ch1).Value;
    mainGraphConfig1.AllowComments = true;
    var mainGraphConfig2 = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGPrimary_2Channels_Ch2).Value;
    mainGraphConfig2.AllowComments = true;

    var mainGraph = graphFactory.NewMultiLineGraph(mainGraphConfig1);
    var mainGraph2 = graphFactory.NewMultiLineGraph(mainGraphConfig2);
    // Only the channel-1 graph is exported; DoInitialize adds the filter toggles to it alone.
    EMGMainGraph = mainGraph;
    setup.PrimaryGraph.Instance1 = mainGraph;
    setup.PrimaryGraph.Instance2 = mainGraph2;
    CreatePercentToTargetBarGraph("EMG Channel 1", out var EMGCh1PercentToTargetBarGraph, out var EMGCh1PercentToTargetBar);
    // Each lambda closes over its own bar graph and bar handle, so BarGraph1Action drives only
    // channel 1 and BarGraph2Action only channel 2.
    setup.PrimaryGraph.BarGraph1Action = (v, e) => {
      EMGCh1PercentToTargetBarGraph.SetBarValue(EMGCh1PercentToTargetBar, v, e);
    };

    // In playback, the bar graph is run at 0 and paused right away.
    if (setup.PlaybackDataProvider != null) {
      EMGCh1PercentToTargetBarGraph.Run(0f);
      EMGCh1PercentToTargetBarGraph.Pause();
    }
    CreatePercentToTargetBarGraph("EMG Channel 2", out var EMGCh2PercentToTargetBarGraph, out var EMGCh2PercentToTargetBar);
    setup.PrimaryGraph.BarGraph2Action = (v, e) => {
      EMGCh2PercentToTargetBarGraph.SetBarValue(EMGCh2PercentToTargetBar, v, e);
    };

    if (setup.PlaybackDataProvider != null) {
      EMGCh2PercentToTargetBarGraph.Run(0f);
      EMGCh2PercentToTargetBarGraph.Pause();
    }

    var secondaryHrConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGAutoSecondary_2Channels).Value;
    secondaryHrConfig.SingleLineColor = new Color(138 / 255f, 209 / 255f, 238 / 255f, 1);
    var secondaryHr = graphFactory.NewMultiLineGraph(secondaryHrConfig);
    var secondaryHrTenseColumnConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGAutoTenseSecondary_2Channels).Value;
    secondaryHrTenseColumnConfig.SingleLineColor = new Color(138 / 255f, 209 / 255f, 238 / 255f, 1);
    var secondaryHrTenseColumn = graphFactory.NewMultiLineGraph(secondaryHrTenseColumnConfig);
    var secondaryBrConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGRawSecondary_2Channels).Value;
    secondaryBrConfig.SingleLineColor = new Color(138 / 255f, 209 / 255f, 238 / 255f, 1);
    var secondaryBr = graphFactory.NewMultiLineGraph(secondaryBrConfig);
    // The temperature graph type follows the scale in effect right now; this choice is what
    // NeedsReload compares against later.
    var secondaryTempConfig = MultiUserGraphConfig.Get(SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius ? MultiUserGraphConfig.Type.TemperatureCelsiusSecondary : MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary).Value;
    secondaryTempConfig.SingleLineColor = new Color(138 / 255f, 209 / 255f, 238 / 255f, 1);
    var secondaryTemp = graphFactory.NewMultiLineGraph(secondaryTempConfig);
    // SCL is the only secondary config obtained through the factory rather than the static
    // MultiUserGraphConfig.Get.
    var secondarySCLConfig = graphFactory.GetMultiUserGraphConfig(MultiUserGraphConfig.Type.SCLSecondary).Value;
    secondarySCLConfig.SingleLineColor = new Color(138 / 255f, 209 / 255f, 238 / 255f, 1);
    var secondarySCL = graphFactory.NewMultiLineGraph(secondarySCLConfig);
    var breathGraphSecConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BreathPacerSecondary).Value;
    breathGraphSecConfig.SingleLineColor = new Color(138 / 255f, 209 / 255f, 238 / 255f, 1);
    var breathGraphSec = graphFactory.NewMultiLineGraph(breathGraphSecConfig);
    breathGraphSec.ShowAxisLabelsY = false;

    GraphSite[] bottomRightGraphs = null;
    MultiLineGraph[] multiLineGraphs = new MultiLineGraph[] { secondaryBr, breathGraphSec };

    // The cascade keeps the first matching combination of runnable graphs and destroys the
    // GameObjects of the graphs it drops. secondaryBr and breathGraphSec are never tested and are
    // always kept. Example: HR and tense runnable, temperature not, SCL runnable gives the third
    // branch, five graphs, temperature destroyed, and usingTemperature false.
    usingTemperature = false;
    if (secondaryHr.CanRun && secondaryHrTenseColumn.CanRun && secondaryTemp.CanRun && secondarySCL.CanRun) {
      usingTemperature = true;
      multiLineGraphs = new MultiLineGraph[] { secondaryBr, secondaryHr, secondaryHrTenseColumn, secondaryTemp, secondarySCL, breathGraphSec };
    } else if (secondaryHr.CanRun && secondaryHrTenseColumn.CanRun && secondaryTemp.CanRun) {
      usingTemperature = true;
      multiLineGraphs = new MultiLineGraph[] { secondaryBr, secondaryHr, secondaryHrTenseColumn, secondaryTemp, breathGraphSec };

      // The dropped graph was created by the factory, so its GameObject is destroyed rather than
      // left unplaced in the scene.
      UnityEngine.Object.Destroy(secondarySCL.gameObject);
    } else if (secondaryHr.CanRun && secondaryHrTenseColumn.CanRun && secondarySCL.CanRun) {
      multiLineGraphs = new MultiLineGraph[] { secondaryBr, secondaryHr, secondaryHrTenseColumn, secondarySCL, breathGraphSec };

      UnityEngine.Object.Destroy(secondaryTemp.gameObject);
    } else if (secondaryHr.CanRun && secondaryHrTenseColumn.CanRun) {
      multiLineGraphs = new MultiLineGraph[] { secondaryBr, secondaryHr, secondaryHrTenseColumn, breathGraphSec };

      UnityEngine.Object.Destroy(secondaryTemp.gameObject);
      UnityEngine.Object.Destroy(secondarySCL.gameObject);
    } else if (secondaryHr.CanRun) {
      // This branch keeps secondaryHr in the list once its CanRun is confirmed; only
      // the tense column, temperature and SCL objects are destroyed here.
      multiLineGraphs = new MultiLineGraph[] { secondaryBr, secondaryHr, breathGraphSec };

      UnityEngine.Object.Destroy(secondaryHrTenseColumn.gameObject);
      UnityEngine.Object.Destroy(secondaryTemp.gameObject);
      UnityEngine.Object.Destroy(secondarySCL.gameObject);
    } else if (secondaryHrTenseColumn.CanRun) {
      multiLineGraphs = new MultiLineGraph[] { secondaryBr, secondaryHrTenseColumn, breathGraphSec };

      UnityEngine.Object.Destroy(secondaryHr.gameObject);
      UnityEngine.Object.Destroy(secondaryTemp.gameObject);
      UnityEngine.Object.Destroy(secondarySCL.gameObject);
    } else {
      UnityEngine.Object.Destroy(secondaryHr.gameObject);
      UnityEngine.Object.Destroy(secondaryHrTenseColumn.gameObject);
      UnityEngine.Object.Destroy(secondaryTemp.gameObject);
      UnityEngine.Object.Destroy(secondarySCL.gameObject);
    }

    // Layout of the surviving graphs also depends on the factory's current feedback.
    var bottomRightGraphsArray = GraphTrainingPioneerPage.ArrangeGraphs(multiLineGraphs, graphFactory.CurrentFeedback);
    bottomRightGraphs = bottomRightGraphsArray;

    // Exactly two slots, one spectral graph per EMG channel.
    var additionalTopRightGraphs = new IGraphSite[2];
    
    // Instantiate Spectral Graph
    var emgSpectral = GraphTrainingPioneerPage.InstantiateSpectralGraph<EMGSpectralGraph>("EMGSpectralGraph", setup);
    emgSpectral.FixedBarCount = 0;
    emgSpectral.HasToggleAutoRangeButton = true;
    var emg2ndChannelSpectral = GraphTrainingPioneerPage.InstantiateSpectralGraph<EMG2ndChannelSpectralGraph>("EMG2ndChannelSpectralGraph", setup);
    emg2ndChannelSpectral.FixedBarCount = 0;
    emg2ndChannelSpectral.HasToggleAutoRangeButton = true;
    
    additionalTopRightGraphs[0] = emgSpectral;
    additionalTopRightGraphs[1] = emg2ndChannelSpectral;

    var graphManagerSetup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default) {
      TopLeftGraph1 = EMGCh1PercentToTargetBarGraph,
      TopLeftGraph2 = EMGCh2PercentToTargetBarGraph,
      TopRightGraph1 = mainGraph,
      TopRightGraph2 = mainGraph2,
      TopRightAdditionalGraphs = additionalTopRightGraphs,
      BottomRightGraphs = bottomRightGraphs,
    };

    // The two-channel layout adds height, width and 6-per-row settings. It interleaves the cells
    // in User1/User2 pairs, 17 cells in all, with AudioOptions last.
    if (IsTwoChannelSetup(setup)) {
      graphManagerSetup.TopRightGraph2PercentHeight = .47f;
      graphManagerSetup.CellsPerRow = 6;
      graphManagerSetup.TableOfCellsDefaultPercentWidth = .45f;
      graphManagerSetup.BottomRightGraphPercentWidth = .47f;
      setup.CellOrder = new [] { Cell.User1Starting, Cell.User2Starting, Cell.User1Max, Cell.User2Max, Cell.User1Min, Cell.User2Min, Cell.User1Target, Cell.User2Target, 
        Cell.User1Current, Cell.User2Current, Cell.User1PercentTarget, Cell.User2PercentTarget, Cell.User1Average, Cell.User2Average, Cell.User1Baseline, Cell.User2Baseline, Cell.AudioOptions };
    }
    
    // Assigned last, so the graph manager receives the layout values set in the two-channel
    // branch.
    setup.GraphManagerSetup = graphManagerSetup;

    return setup;
  }
  #endregion Private Static Functions

  #region Used Variables

  /// <summary>
  /// Null when no temperature graph was placed at construction.
  /// </summary>
  private readonly SVClient.TemperatureScale? temperatureScale;
  
  private TeldeTix.Biofeedback.IDeviceSensorHint emgWantedHint;
  private TeldeTix.Biofeedback.IDeviceSensorHint emgSecondaryWantedHint;
  private PrintingOptionsDialogTemplate emgNotAvailableWarningDialog;
  /// <summary>
  /// Static, so every construction overwrites these values; each constructor reads them right after
  /// its own GetSuperSetup call.
  /// </summary>
  private static bool usingTemperature;
  private static MultiLineGraph EMGMainGraph;	// Saved so we can add the power line frequency notch filter toggle in DoInitialize()
  #endregion Used Variables

  /// <summary>
  /// Each hint is released and cleared before base.Destroy. A second Destroy call finds null fields
  /// and releases nothing again.
  /// </summary>
  public override void Destroy() {
    if (this.emgSecondaryWantedHint != null) {
      this.emgSecondaryWantedHint.Release();
      this.emgSecondaryWantedHint = null;
    }

    if (emgWantedHint != null) {
      emgWantedHint.Release();
      emgWantedHint = null;
    }

    base.Destroy();
  }

  #region Advanced Graphing

  /// <summary>
  /// Registered as the autorange layout handler for both channel graphs, but it does nothing.
  /// </summary>
  private void OnToggleAutorangeLayout(GraphSite sender) {
  }
  #endregion Advanced Graphing

  public override bool NeedsReload {
    get {
        // Example: built with Celsius while the user has since switched to Fahrenheit gives true.
        // A page built without temperature always returns false.
        return temperatureScale.HasValue && temperatureScale.Value != SVClient.instance.CurrentTemperatureScale;
    }
  }
}
