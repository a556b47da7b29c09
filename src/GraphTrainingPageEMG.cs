/*
 * Builds and runs an EMG training page. A static builder creates the main multi-line EMG graph, a
 * percent-to-target bar, a spectral graph and a column of secondary graphs, keeping only the
 * secondary graphs that can run, and hands the finished setup to the base page. Two constructors
 * serve live use and session playback. Both pass that setup to the base, and the builder writes
 * the static fields `usingTemperature` and `EMGMainGraph` through out parameters, which the
 * constructor body then reads. Live mode also adds GP8 filter toggles and holds a sensor-wanted
 * hint until `Destroy`. On every update it checks whether the heart rate source conflicts with
 * EMG, and shows or hides a warning dialog.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionPlayback;

    [PrimaryFeedbackChannel("EMG")]
    public class GraphTrainingPageEMG : GraphTrainingPioneerPage
    {
        #region Alerts
        /// <summary>
        /// Created lazily the first time the warning must be shown, then reused. It stays null
        /// until then, which is why `PassOnGUIPage` checks it before rendering.
        /// </summary>
        private PrintingOptionsDialogTemplate emgNotAvailableWarningDialog;
        #endregion

        /// <summary>
        /// Latch that stops the warning from being re-shown on every update. It is cleared once the
        /// dialog is shown, and set again only when the dialog is hidden by the running-status
        /// branch in `CheckPrimaryFeedbackOnLoad`.
        /// </summary>
        private bool needShowWarningMessage = true;

        /// <summary>
        /// Builds the full page setup: table cells, the primary EMG graph, the side bar graph, the
        /// secondary graphs and the spectral graph. It reports through out parameters whether a
        /// temperature graph was kept and which graph is the main EMG graph, so the constructors
        /// can finish wiring it after the base constructor runs.
        /// </summary>
        private static GraphTrainingPioneerPage.Setup GetSuperSetup(GraphFactory graphFactory, out bool usingTemperature, out MultiLineGraph EMGMainGraph)
        {
            // The same fourteen table cells are declared for one and two users. Only the two-user
            // branch below sets an explicit `CellOrder` for them.
            Setup superSetup = new Setup(Setup.Default) {
                AudioVolumeLinkedMeasurement = "GP8EMGSP",
                MeasurementClassUserFriendlyName = "EMG",
                PrimaryGraph = new Setup.PrimaryGraphs {
                    BarGraph1Measurement = "GP8EMGSP"
                },
                CellValueNumberDecimalPlaces = 1,
                TableCells = new Dictionary<Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>
                {
                    { Cell.User1Starting , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User1Max , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User2Max , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User1Baseline , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User1Target , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User1Min , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User2Min , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User1Current , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User2Current , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User1PercentTarget , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User2PercentTarget , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User1Average , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.User2Average , new GraphTrainingPioneerGraphManager.Setup.TableCell() },
                    { Cell.AudioOptions , new GraphTrainingPioneerGraphManager.Setup.TableCell() }
                }
            };
            // Passed by ref so the factory can adjust the setup in place before any graph is built
            // from it.
            graphFactory.ConfigureSetup(ref superSetup);

            // Primary Graph

            MultiLineGraph.ConfigSettings emgStandAloneConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGPrimary).Value;
            // Legend and comments are enabled on the copied config before the graph is created, so
            // they apply from the start.
            emgStandAloneConfig.LegendShown = MultiLineGraph.Legend.Shown.WhenApplicable;
            emgStandAloneConfig.AllowComments = true;
            MultiLineGraph newEMGMainGraph = graphFactory.NewMultiLineGraph(emgStandAloneConfig);
            // Restores each line's visibility from PlayerPrefs under
            // "GraphTrainingPageEMG.GraphLine.<id>.Shown". The default is 1, so a line is shown
            // unless a 0 was saved. For example, a stored 0 gives 0 > 0 = false and the line stays
            // hidden.
            for (int i = 0; i < emgStandAloneConfig.Lines.Length; ++i)
            {
                MultiLineGraph.LineConfig lc = emgStandAloneConfig.Lines[i];
                newEMGMainGraph.SetGraphLineShown(lc.MeasurementId, PlayerPrefs.GetInt("GraphTrainingPageEMG.GraphLine." + lc.MeasurementId + ".Shown", 1) > 0);
            }
            // The handler writes changes back under the same key format used just above, so the
            // two must stay in step.
            newEMGMainGraph.GraphLineVisibilityChanged += EMGMainGraphLineVisibilityChanged;


            EMGMainGraph = newEMGMainGraph;

            //Side top bar graphs

            #region EMG Target to EMG Percent Bar Graph

            BarGraphTraining EMGPercentToTargetBarGraph = GraphTrainingPioneerPage.InstantiateGraph<BarGraphTraining>("EMG Current To EMG Target Percent Bar Graph");
            // X spans 0 to 1 for the single bar, and Y spans 0 to 100 to match the "%" units. Axis
            // labels are hidden below, so only the bar and border show.
            EMGPercentToTargetBarGraph.AxisMin = new Vector2(0, 0);
            EMGPercentToTargetBarGraph.AxisMax = new Vector2(1, 100f);
            EMGPercentToTargetBarGraph.LabelText = "EMG % To Target";
            EMGPercentToTargetBarGraph.DrawBorder = true;
            EMGPercentToTargetBarGraph.XAxisLabelInterval = 1;
            EMGPercentToTargetBarGraph.AxisLabelPrecision = new Vector2(0,0);
            EMGPercentToTargetBarGraph.YAxisUnits = "%";
            EMGPercentToTargetBarGraph.BarSpacingPercent = 0.183f;
            EMGPercentToTargetBarGraph.ShowXGrid = false;
            EMGPercentToTargetBarGraph.ShowAxisLabelsX = false;
            EMGPercentToTargetBarGraph.ShowAxisLabelsY = false;

            //Target Percent graph bars
            object EMGPercentToTargetBar = EMGPercentToTargetBarGraph.AddBar("self", string.Empty,
                new Color(0.325f, 0.89f, 0.957f), new Color(0.039f, 0f, 0.698f));
            #endregion
            superSetup.PrimaryGraph.Instance1 = newEMGMainGraph;
            // The lambda captures the bar graph and its bar handle, so whoever invokes
            // `BarGraph1Action` sets this one bar's value `v` and second argument `a` directly.
            superSetup.PrimaryGraph.BarGraph1Action = (v, a) =>
            {
                EMGPercentToTargetBarGraph.SetBarValue(EMGPercentToTargetBar, v, a);
            };
            // In playback the bar graph is started at 0 and paused at once, leaving it in a
            // started but paused state.
            if (superSetup.PlaybackDataProvider != null)
            {
                EMGPercentToTargetBarGraph.Run(0);
                EMGPercentToTargetBarGraph.Pause();
            }
            //End Side top bar graphs

            //Begin Bottom Right Graphs

            MultiLineGraph.ConfigSettings emgAutoAverageConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGAutoSecondary).Value;

            // Every secondary graph below gets this same light blue single-line colour.
            emgAutoAverageConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f);

            MultiLineGraph emgAutoAverage = graphFactory.NewMultiLineGraph(emgAutoAverageConfig);

            // Despite its name, this config feeds the tonic-slow EMG graph.
            MultiLineGraph.ConfigSettings multiConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGAutoTenseSecondary).Value;
            multiConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f);
            MultiLineGraph emgAutoTonicSlow = graphFactory.NewMultiLineGraph(multiConfig);

            MultiLineGraph.ConfigSettings emgRawConfig =
                MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.EMGRawSecondary).Value;

            emgRawConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f); ;
            MultiLineGraph emgRaw = graphFactory.NewMultiLineGraph(emgRawConfig);

            // The temperature config is chosen by the scale current at build time. `NeedsReload`
            // later compares against this same scale.
            MultiLineGraph.ConfigSettings skinTempConfig = (SVClient.instance.CurrentTemperatureScale == SVClient.TemperatureScale.Celsius
                                                                ? MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.TemperatureCelsiusSecondary)
                                                                : MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.TemperatureFahrenheitSecondary)).Value;
            skinTempConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f);
            MultiLineGraph skinTemp = graphFactory.NewMultiLineGraph(skinTempConfig);

            // Unlike the other configs, this one is fetched through the factory rather than the
            // static `MultiUserGraphConfig`.
            var sclConfig = graphFactory.GetMultiUserGraphConfig(MultiUserGraphConfig.Type.SCLSecondary).Value;

            sclConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f);
            MultiLineGraph scl = graphFactory.NewMultiLineGraph(sclConfig);

            MultiLineGraph.ConfigSettings breathPacerConfig = MultiUserGraphConfig.Get(MultiUserGraphConfig.Type.BreathPacerSecondary).Value;
            breathPacerConfig.SingleLineColor = new Color(0.541f, 0.819f, 0.933f);
            MultiLineGraph breathPacer = graphFactory.NewMultiLineGraph(breathPacerConfig);
            breathPacer.ShowAxisLabelsY = false;

            // Assigned only after the graph list is settled below.
            GraphSite[] primaryGraphArrange = null;
            // Raw EMG and the breath pacer are always kept and never checked for `CanRun`. This
            // two-graph list is what remains when neither auto graph can run.
            var primaryMultiLineGraphs = new[] { emgRaw, breathPacer };
            usingTemperature = false;
            // Picks the first combination whose graphs can all run, and destroys the game objects
            // of every graph left out. Temperature is kept only when both auto EMG graphs also
            // run. For example, if average and tonic run, skin temperature cannot, and SCL can,
            // the third branch applies: SCL is kept, skin temperature is destroyed and
            // `usingTemperature` stays false.
            if (emgAutoAverage.CanRun && emgAutoTonicSlow.CanRun && skinTemp.CanRun && scl.CanRun)
            {
                // `usingTemperature` becomes true only in the two branches that keep the skin
                // temperature graph.
                usingTemperature = true;
                primaryMultiLineGraphs = new[] { emgRaw, emgAutoAverage, emgAutoTonicSlow, skinTemp, scl, breathPacer };
            }
            else if (emgAutoAverage.CanRun && emgAutoTonicSlow.CanRun && skinTemp.CanRun)
            {
                usingTemperature = true;
                primaryMultiLineGraphs = new[] { emgRaw, emgAutoAverage, emgAutoTonicSlow, skinTemp, breathPacer };
                UnityEngine.Object.Destroy(scl.gameObject);
            }
            else if (emgAutoAverage.CanRun && emgAutoTonicSlow.CanRun && scl.CanRun)
            {
                primaryMultiLineGraphs = new[] { emgRaw, emgAutoAverage, emgAutoTonicSlow, scl, breathPacer };
                UnityEngine.Object.Destroy(skinTemp.gameObject);
            }
            else if (emgAutoAverage.CanRun && emgAutoTonicSlow.CanRun )
            {
                primaryMultiLineGraphs = new[] { emgRaw, emgAutoAverage, emgAutoTonicSlow, breathPacer };
                UnityEngine.Object.Destroy(skinTemp.gameObject);
                UnityEngine.Object.Destroy(scl.gameObject);
            }
            else if (emgAutoAverage.CanRun)
            {
                // With only the average graph runnable, skin temperature and SCL are dropped even
                // if they could run.
                primaryMultiLineGraphs = new[] { emgRaw, emgAutoAverage, breathPacer };
                UnityEngine.Object.Destroy(emgAutoTonicSlow.gameObject);
                UnityEngine.Object.Destroy(skinTemp.gameObject);
                UnityEngine.Object.Destroy(scl.gameObject);
            }
            else if (emgAutoTonicSlow.CanRun)
            {
                primaryMultiLineGraphs = new[] { emgRaw, emgAutoTonicSlow, breathPacer };
                UnityEngine.Object.Destroy(emgAutoAverage.gameObject);
                UnityEngine.Object.Destroy(skinTemp.gameObject);
                UnityEngine.Object.Destroy(scl.gameObject);
            }
            else
            {
                UnityEngine.Object.Destroy(emgAutoAverage.gameObject);
                UnityEngine.Object.Destroy(emgAutoTonicSlow.gameObject);
                UnityEngine.Object.Destroy(skinTemp.gameObject);
                UnityEngine.Object.Destroy(scl.gameObject);
            }

            // Converts the surviving graphs into layout sites for the bottom-right area, taking
            // the current feedback into account.
            primaryGraphArrange = ArrangeGraphs(primaryMultiLineGraphs, graphFactory.CurrentFeedback);
            // Spectral Graph
            EMGSpectralGraph emgSpectralGraph = GraphTrainingPioneerPage.InstantiateSpectralGraph<EMGSpectralGraph>("EMGSpectralGraph", superSetup);
            // A fixed bar count of 0 is set together with an auto-range toggle button on the
            // spectral graph.
            emgSpectralGraph.FixedBarCount = 0;
            emgSpectralGraph.HasToggleAutoRangeButton = true;

            // Places the bar graph top left, the main EMG graph and spectral graph top right, and
            // the arranged secondary graphs bottom right.
            GraphTrainingPioneerGraphManager.Setup setup = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default) {
                TopLeftGraph1 = EMGPercentToTargetBarGraph,
                TopRightGraph1 = newEMGMainGraph,
                TopRightAdditionalGraph = emgSpectralGraph,
                BottomRightGraphs = primaryGraphArrange,
            };
            // For two users the fourteen cells flow five per row: Starting, U1 Max, U2 Max, U1
            // Min, U2 Min; then Target, U1 Current, U2 Current, U1 %, U2 %; then U1 Avg, U2 Avg,
            // Baseline, Audio. Each user pair sits side by side.
            if (GraphTrainingPioneerPage.IsTwoUserSetup(superSetup)) {
                setup.CellsPerRow = 5;
                setup.TableOfCellsDefaultPercentWidth = 0.45f;
                setup.BottomRightGraphPercentWidth = 0.47f;
                superSetup.CellOrder = new[] { Cell.User1Starting, Cell.User1Max, Cell.User2Max, Cell.User1Min, Cell.User2Min, Cell.User1Target, Cell.User1Current, Cell.User2Current, Cell.User1PercentTarget, Cell.User2PercentTarget, Cell.User1Average, Cell.User2Average, Cell.User1Baseline, Cell.AudioOptions };
            }
            // Attached last, once every graph it refers to exists.
            superSetup.GraphManagerSetup = setup;

            return superSetup;
        }

        /// <summary>
        /// Static handler that persists a main-graph line's visibility. `Save` writes it out
        /// immediately, so the choice holds across pages and sessions.
        /// </summary>
        private static void EMGMainGraphLineVisibilityChanged(LineGraphTraining sender, string measurementId, bool graphLineVisible)
        {
            PlayerPrefs.SetInt("GraphTrainingPageEMG.GraphLine." + measurementId + ".Shown", (graphLineVisible ? 1 : 0));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Adds two toggles that share one option, the notch filter mode. Its values are
        /// "SingleFrequency", "MultipleFrequency" or "None". Turning a button on overwrites the
        /// mode with that button's value, so at most one shows On after refresh. Turning it off
        /// resets the mode to "None" only if the mode still holds that button's value, so switching
        /// off a superseded button leaves the other's setting alone.
        /// </summary>
        public static void AddPowerlineFrequencyNotchFilterToggle(MultiLineGraph graph, GP8Options gp8Options)
        {
            // Only the exact value "50hz" gives the "50 Hz" label. Any other value, including an
            // empty one, shows "60 Hz".
            string powerlineFrequency = (gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8Frequency.ToString()) == "50hz" ? "50 Hz" : "60 Hz");

            // `newMode` and `isNotchModeSet` only compute each button's initial state. The lambdas
            // compare against literals, and the initial flag is passed by value, so reassigning
            // both for the second button does not affect the first.
            var newMode = "SingleFrequency";
            bool isNotchModeSet = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString()) == newMode;
            graph.AddToggleButton(powerlineFrequency + " Notch Filter: " + (isNotchModeSet ? "On" : "Off"),
                isOn =>
                {
                    if (isOn)
                    {
                        gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString(), "SingleFrequency");
                    }
                    else
                    {
                        // Guard that keeps a stale Off from clearing a mode the other button has
                        // since set.
                        if (gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString()) == "SingleFrequency")
                        {
                            gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString(), "None");
                        }
                    }
                },
                (ref bool isOn, out string newText) =>
                {
                    // The refresh delegate rebuilds the state and label from the stored option,
                    // keeping the button in line with changes made by the other toggle.
                    isOn = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString()) == "SingleFrequency";
                    newText = powerlineFrequency + " Notch Filter: " + (isOn ? "On" : "Off");
                },
                isNotchModeSet);

            newMode = "MultipleFrequency";
            isNotchModeSet = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString()) == newMode;
            graph.AddToggleButton(powerlineFrequency + " & Multiples Notch Filter: " + (isNotchModeSet ? "On" : "Off"),
                isOn =>
                {
                    if (isOn)
                    {
                        gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString(), "MultipleFrequency");
                    }
                    else
                    {
                        if (gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString()) == "MultipleFrequency")
                        {
                            gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString(), "None");
                        }
                    }
                },
                (ref bool isOn, out string newText) =>
                {
                    isOn = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString()) == "MultipleFrequency";
                    newText = powerlineFrequency + " & Multiples Notch Filter: " + (isOn ? "On" : "Off");
                },
                isNotchModeSet);
        }

        /// <summary>
        /// Adds two mutually exclusive filter toggles on separate options. Enabling high pass sets
        /// the band pass method to "None", and enabling band pass sets high pass filtering to
        /// "Off". For example, with band pass on (FFT, filtering Off), turning high pass on stores
        /// filtering "On" and method "None", and the band pass button refreshes to Off.
        /// </summary>
        public static void AddHighPassAndBandPassFilterToggles(MultiLineGraph graph, GP8Options gp8Options)
        {
            bool isButtonOn = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGFiltering.ToString()) == "On";
            graph.AddToggleButton("40 Hz High Pass Filter: " + (isButtonOn ? "On" : "Off"),
                                  isOn =>
                                  {
                                      if (isOn)
                                      {
                                          gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGFiltering.ToString(), "On");
                                          gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGNarrowBandPassFilterMethod.ToString(), "None");
                                      }
                                      else
                                      {
                                          // Turning high pass off is unconditional, unlike the
                                          // band pass Off path below, which clears only its own
                                          // "FFT" value.
                                          gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGFiltering.ToString(), "Off");
                                      }
                                  },
                                  (ref bool isOn, out string newText) =>
                                  {
                                      isOn = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGFiltering.ToString()) == "On";
                                      newText = "40 Hz High Pass Filter: " + (isOn ? "On" : "Off");
                                  },
                                  isButtonOn);


            isButtonOn = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGNarrowBandPassFilterMethod.ToString()) == "FFT";
            graph.AddToggleButton("100-200 Hz Band Pass Filter: " + (isButtonOn ? "On" : "Off"),
                                  isOn =>
                                  {
                                      if (isOn)
                                      {
                                          gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGNarrowBandPassFilterMethod.ToString(), "FFT");
                                          gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGFiltering.ToString(), "Off");
                                      }
                                      else
                                      {
                                          if (gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGNarrowBandPassFilterMethod.ToString()) == "FFT")
                                          {
                                              gp8Options.SetCurrentOptionValue(GP8Options.Options.GP8EMGNarrowBandPassFilterMethod.ToString(), "None");
                                          }
                                      }
                                  },
                                  (ref bool isOn, out string newText) =>
                                  {
                                      isOn = gp8Options.GetCurrentOptionValue(GP8Options.Options.GP8EMGNarrowBandPassFilterMethod.ToString()) == "FFT";
                                      newText = "100-200 Hz Band Pass Filter: " + (isOn ? "On" : "Off");
                                  },
                                  isButtonOn);
        }

        #region VARIABLES
        /// <summary>
        /// Static, because it is filled through an out argument while the base constructor call is
        /// evaluated, before any instance field can be set. Each new page overwrites it.
        /// </summary>
        private static bool usingTemperature;

        /// <summary>
        /// Holds a scale only when a temperature graph was kept, and stays null otherwise, which
        /// makes `NeedsReload` false.
        /// </summary>
        private readonly SVClient.TemperatureScale? temperatureScale;

        /// <summary>
        /// Held for the page's lifetime and released in `Destroy`. It stays null in playback or
        /// when no GP8 is found.
        /// </summary>
        private IDeviceSensorHint emgWantedHint;
        
        // EMG Graphs
        private static MultiLineGraph EMGMainGraph;
       

        #endregion

        // Constructor
        public GraphTrainingPageEMG(object setup) : base(GetSuperSetup(GraphTrainingPioneerPage.GraphFactory.Legacy(setup), out usingTemperature, out EMGMainGraph))
        {
            // One options instance is shared by all four toggles added below, so their lambdas
            // read and write the same state.
            GP8Options gp8Options = new GP8Options(true);

            // Lays the main graph's control buttons in three columns, including the four filter
            // toggles added here.
            EMGMainGraph.ControlGridColumnFixedCount = 3;
            GraphTrainingPageEMG.AddPowerlineFrequencyNotchFilterToggle(EMGMainGraph, gp8Options);
            // Records the scale only if the temperature graph was kept. See `NeedsReload`.
            this.temperatureScale = usingTemperature ? (SVClient.TemperatureScale?)(SVClient.instance.CurrentTemperatureScale) : default(SVClient.TemperatureScale?);

            GraphTrainingPageEMG.AddHighPassAndBandPassFilterToggles(EMGMainGraph, gp8Options);
            
          
            // Register delegates to Graph UI
            CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
            CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
            CurrentSetup.PrimaryGraph.Instance1.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;

            // subscribe to any GP8 sensor wanted hint to keep its sensor active
            // hold onto the wanted hint so it doesn't time out while we're on this page
            // we use a wanted hint so we don't step on any feedback activating the sensor!
            IDevice gp8 = SVClient.instance.FindDevice("GP8");
            // The hint is taken on channel 1 (one-based) of the EMG sensor, and only when a GP8
            // device exists and advanced graphing is on. Otherwise `Destroy` finds nothing to
            // release.
            if (gp8 != null && SVClient.instance.mAdvancedGraphing)
            {
                emgWantedHint = gp8.Sensor[(DeviceTargetSensorType)DeviceSensorType.EMG].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(DeviceSensorHint.SensorWanted);
            }
        }

        /// <summary>
        /// Playback variant: the provider is extended with the session before the setup is built.
        /// No filter toggles or sensor hint are added here.
        /// </summary>
        public GraphTrainingPageEMG(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session) : base(GetSuperSetup(new GraphFactory(ExtendSessionPlaybackDataProvider(playbackDataProvider, session),playbackControl,session), out usingTemperature, out EMGMainGraph))
        {
            this.temperatureScale = usingTemperature ? (SVClient.TemperatureScale?)(SVClient.instance.CurrentTemperatureScale) : default(SVClient.TemperatureScale?);

            // Register delegates to Graph UI
            CurrentSetup.PrimaryGraph.Instance1.EventCallback = OnAdvancedGraphEvent;
            CurrentSetup.PrimaryGraph.Instance1.GraphLineEventHandler = OnGraphLineEvent;
            CurrentSetup.PrimaryGraph.Instance1.OnToggleAutorangeLayoutHandler = OnToggleAutorangeLayout;

            // Don't need emgWanted activation for playback, we don't need to take the sensor
        }

        protected override void LayoutPage()
        {
            base.LayoutPage();
        }

        /// <summary>
        /// Empty override, so user input property changes cause no page-specific action.
        /// </summary>
        protected override void OnAcceptUserInputPropertyChange()
        {

        }

        protected override void PassOnGUIPage()
        {
            base.PassOnGUIPage();

            // Rendered after the base page's GUI on each pass, but only once the dialog has been
            // created.
            if (this.emgNotAvailableWarningDialog != null)
            {
                this.emgNotAvailableWarningDialog.Render();
            }
        }
        
        public override void PassUpdate()
        {
            base.PassUpdate();

            // Only check if not playback
            if (CurrentSetup.PlaybackDataProvider == null)
            {
                // Runs on every update in live mode. The latch `needShowWarningMessage` keeps this
                // from re-showing the dialog each frame.
                CheckPrimaryFeedbackOnLoad();
            }

        }

        private void HideWarningDialog()
        {
            emgNotAvailableWarningDialog.Hide();
        }
      
        /// <summary>
        /// Warns when some loaded feedback uses the EMG sensor while either user's heart rate
        /// source is "ECG - GP8 Electrodes". The warning shows when status is 1 or the page is not
        /// running, and hides when status is -1 while running. Pressing OK hides the dialog without
        /// resetting the latch, and the -1 branch resets it only while the dialog is still shown,
        /// so a dialog dismissed with OK does not reappear on this page.
        /// </summary>
        private void CheckPrimaryFeedbackOnLoad()
        {
            if (SVClient.instance != null && SVClient.instance.mAdvancedGraphing)
            {
                // For EMG, check that HR source is not ECG - GP8 Electrodes

                if (SVClient.instance.LoadedFeedbackChannelSet != null && SVClient.instance.DeviceExists("GP8") && this.UsedFeedback != null)
                {
                    bool primaryFeedbackIsEMG = false;
                    // Stops at the first loaded feedback that uses EMG. One match is enough to
                    // apply the check.
                    foreach (var handle in SVClient.instance.LoadedFeedbackChannelSet)
                    {
                        if (FeedbackMenu.FeedbackUsesSensor(SVClient.instance, handle.ClassName, DeviceSensorType.EMG))
                        {
                            primaryFeedbackIsEMG = true;
                            break;
                        }
                    }
                    
                    if (primaryFeedbackIsEMG)
                    {
                        GP8HRSourceOptions gp8User1HRSourceOptions = new GP8HRSourceOptions(SVClient.instance.mAdvancedGraphing);
                        GP8User2HRSourceOptions gp8User2HRSourceOptions = new GP8User2HRSourceOptions(SVClient.instance.mAdvancedGraphing);

                        // Either user's heart rate source alone triggers the conflict.
                        if (gp8User1HRSourceOptions.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes" ||
                            gp8User2HRSourceOptions.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes")
                        {
                            int currentStatus = StatusAlert.GetStatusAsPausing();

                            // The latch prevents a second `Show` while the conflict persists.
                            if ((currentStatus == 1 || !isRunning) && (this.needShowWarningMessage))
                            {
                                if (this.emgNotAvailableWarningDialog == null)
                                {
                                    string warningMessage =
                                        "EMG is not available. To enable EMG, change the heart rate source selected " +
                                        "on the main menu to any heart rate source except ECG - GP8 Electrodes.";

                                    // Built only once, and later shows reuse this instance and its
                                    // message.
                                    this.emgNotAvailableWarningDialog = new PrintingOptionsDialogTemplate();

                                    this.emgNotAvailableWarningDialog.MessageFontSize = 16;
                                    this.emgNotAvailableWarningDialog.ButtonFontMaxSize = 16;
                                    // The content keeps a 4:3 shape and takes at least 44% of the
                                    // screen width.
                                    this.emgNotAvailableWarningDialog.ContentAspectRatio = 4f / 3f;
                                    this.emgNotAvailableWarningDialog.ContentMinScreenWidthPercent = 0.44f;
                                    this.emgNotAvailableWarningDialog.TitleFontSize = 14;
                                    this.emgNotAvailableWarningDialog.AddButtonSpacer();
                                    this.emgNotAvailableWarningDialog.AddButton("OK", () =>
                                    {
                                        this.emgNotAvailableWarningDialog.Hide();
                                    });
                                    this.emgNotAvailableWarningDialog.AddButtonSpacer();

                                    emgNotAvailableWarningDialog.Message = warningMessage;
                                }

                                this.emgNotAvailableWarningDialog.Show();
                                this.needShowWarningMessage = false;
                            }
                            else if (currentStatus == -1 && this.isRunning)
                            {
                                // The latch is re-armed only if the dialog was still open when
                                // hidden here.
                                if ((this.emgNotAvailableWarningDialog != null) && (this.emgNotAvailableWarningDialog.IsShown))
                                {
                                    this.emgNotAvailableWarningDialog.Hide();
                                    this.needShowWarningMessage = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empty handler, so toggling the auto-range layout needs no page-specific response.
        /// </summary>
        private void OnToggleAutorangeLayout(GraphSite sender)
        {
        }

        /// <summary>
        /// True only when a scale was recorded and the current scale now differs. For example,
        /// built under Celsius and later switched to Fahrenheit gives true, because the temperature
        /// config chosen at build time no longer matches.
        /// </summary>
        public override bool NeedsReload => this.temperatureScale.HasValue && !(this.temperatureScale.Value == SVClient.instance.CurrentTemperatureScale);

        public override void Destroy()
        {
            // Released before the base teardown and then nulled, so a repeated `Destroy` does not
            // release the hint twice.
            if ( this.emgWantedHint != null )
            {
                this.emgWantedHint.Release();
                this.emgWantedHint = null;
            }

            base.Destroy();
        }
    }
