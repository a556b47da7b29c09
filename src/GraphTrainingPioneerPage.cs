/*
 * Builds a graph training page with one or two primary line graphs, optional bar graphs and a
 * table of value cells, fed either by a live device or by a recorded session played back. The
 * constructor copies the caller's Setup, prunes and fills its table cells, appends them in order
 * to the graph manager's table and configures the manager; exactly one of GenericDevice and
 * PlaybackDataProvider must be set. In live mode each PassUpdate pushes the device's starting and
 * target levels into graph borders and cells. Every UpdateInterval seconds UpdateReadings reads
 * current values from the device or from the playback provider at PlaybackTimer.Time. Cell edits
 * and border drags go back to the device as manual levels, and static helpers inspect page type
 * attributes and playback data to count feedback channels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Biofeedback;
using TeldeTix.Data;
using TeldeTix.Diagnostics;
using static TeldeTix.Math;
using TeldeTix.SessionPlayback;
using Range = TeldeTix.Math.Range;

/// <summary>
/// Both constructors are protected, so instances come from subclasses, which hand in a Setup that
/// already holds their graphs, bar graph actions and wanted table cells.
/// </summary>
public class GraphTrainingPioneerPage : GraphTrainingPageBase
{
    #region Types
    /// <summary>
    /// Keys for the table cells. The declaration order also serves as the default display order,
    /// because DefaultCellOrder returns Enum.GetValues, which lists the members by their underlying
    /// value.
    /// </summary>
    public enum Cell
    {
        User1Starting,
        User2Starting,
        User1Max,
        User2Max,
        User1Baseline,
        User2Baseline,
        User1Target,
        User2Target,
        User1Min,
        User2Min,
        User1Current,
        User2Current,
        User1PercentTarget,
        User2PercentTarget,
        User1Average,
        User2Average,
        AudioOptions
    }
    /// <summary>
    /// Holds creation delegates bound to one data source, a live device or a playback provider with
    /// its control, so calling code can build graphs and fill a Setup without branching on the
    /// mode.
    /// </summary>
    protected struct GraphFactory
    {
        public readonly Func<MultiLineGraph.ConfigSettings, MultiLineGraph> NewMultiLineGraph;
        public readonly Func<GameObject, HRWelchPeriodogramGraph>           NewHRWelchPeriodogramGraph;
        public readonly ConfigureSetupDelegate                              ConfigureSetup;
        public readonly Func<MultiUserGraphConfig.Type, MultiLineGraph.ConfigSettings?> GetMultiUserGraphConfig;

        public readonly string CurrentFeedback;
        public readonly string DeviceName;

        /// <summary>
        /// Live device variant: graphs are created against the device, and ConfigureSetup sets only
        /// the device and the audio options flag, leaving the playback fields of the Setup as they
        /// were.
        /// </summary>
        public GraphFactory(IDevice genericDevice, Parameters parameters)
        {
            NewMultiLineGraph              = (c) => MultiLineGraph.Create(genericDevice, c);
            NewHRWelchPeriodogramGraph     = (go) => HRWelchPeriodogramGraph.Create(go, genericDevice);
            ConfigureSetup                 = (ref Setup setup)
                                                 =>
                                                     {
                                                         setup.GenericDevice      = genericDevice;
                                                         setup.AudioOptionsEnabled = parameters.AudioOptionsEnabled;
                                                     };
            GetMultiUserGraphConfig        = (t) => MultiUserGraphConfig.Get(t, genericDevice);

            // In live mode the current feedback name is read from the layout at construction time,
            // so a later change in the layout is not seen by this factory.
            this.CurrentFeedback = GraphTrainingLayout.CurrentFeedback;
            this.DeviceName      = genericDevice.Name;
        }

        /// <summary>
        /// Playback variant with no session: the multi-user config lookup gets a null session, and
        /// CurrentFeedback and DeviceName stay null.
        /// </summary>
        public GraphFactory(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl)
        {
            NewMultiLineGraph              = (c) => MultiLineGraph.Create(playbackDataProvider, playbackControl, c);
            NewHRWelchPeriodogramGraph     = (go) => HRWelchPeriodogramGraph.Create(go, playbackDataProvider, playbackControl);
            ConfigureSetup                 = (ref Setup setup)
                                                 =>
                                                     {
                                                         setup.PlaybackDataProvider = playbackDataProvider;
                                                         setup.PlaybackControl      = playbackControl;
                                                     };
            GetMultiUserGraphConfig        = (t) => MultiUserGraphConfig.Get(t, playbackDataProvider, null);

            this.CurrentFeedback = null;
            this.DeviceName = null;
        }

        /// <summary>
        /// Playback variant with a session. A null session gives the same null CurrentFeedback and
        /// DeviceName as the two-argument constructor, but it is still passed on to
        /// MultiUserGraphConfig.Get.
        /// </summary>
        public GraphFactory(ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, SVSession session)
        {
            NewMultiLineGraph              = (c) => MultiLineGraph.Create(playbackDataProvider, playbackControl, c);
            NewHRWelchPeriodogramGraph     = (go) => HRWelchPeriodogramGraph.Create(go, playbackDataProvider, playbackControl);
            ConfigureSetup                 = (ref Setup setup)
                                                 =>
                                                     {
                                                         setup.PlaybackDataProvider = playbackDataProvider;
                                                         setup.PlaybackControl      = playbackControl;
                                                     };
            GetMultiUserGraphConfig        = (t) => MultiUserGraphConfig.Get(t, playbackDataProvider, session);

            this.CurrentFeedback = session != null ? session.PrimaryFeedback : null;
            this.DeviceName = session != null ? session.FirstDeviceName : null;
        }

        /// <summary>
        /// Takes the Setup by ref because Setup is a struct; a by-value parameter would let the
        /// lambdas change only a copy and the caller would see nothing.
        /// </summary>
        public delegate void ConfigureSetupDelegate(ref Setup setup);

        /// <summary>
        /// Builds a live factory from an untyped setup object when it exposes a generic device.
        /// Audio options stay off unless the object also implements the audio options interface.
        /// For any other object it returns the default struct, whose delegates and strings are all
        /// null, so invoking a delegate on that result throws.
        /// </summary>
        public static GraphFactory Legacy(object setup)
        {
            if (setup is IGraphTrainingPageSetupWithGenericDevice)
            {
                var genericDevice = (setup as IGraphTrainingPageSetupWithGenericDevice).GenericDevice;
                Parameters parameters;

                // A fresh Parameters has AudioOptionsEnabled false, which is the value kept when
                // the setup object does not carry an audio flag.
                parameters = new Parameters();
                if (setup is IGraphTrainingPageWithAudioOptionsSetup)
                {
                    parameters.AudioOptionsEnabled = (setup as IGraphTrainingPageWithAudioOptionsSetup).AudioOptionsEnabled;
                }

                return new GraphFactory(genericDevice, parameters);
            }

            return new GraphFactory();
        }
    }
    /// <summary>
    /// Extra options passed to the live GraphFactory constructor, which copies AudioOptionsEnabled
    /// into the Setup through ConfigureSetup.
    /// </summary>
    public struct Parameters
    {
        public bool AudioOptionsEnabled { get; set; }
    }
    /// <summary>
    /// Mutable struct holding the page configuration. Plain assignment copies the fields, but
    /// TableCells, CellOrder, the graphs and the delegates are references, so two copies share them
    /// unless the copy constructor is used, which gives the copy its own dictionary and array.
    /// </summary>
    protected struct Setup
    {
        /// <summary>
        /// Built by the private constructor with loadDefault true. Reading this static readonly
        /// struct yields a copy, so callers can change their copy without altering the default.
        /// </summary>
        public static readonly Setup Default = new Setup(true);

        // Part of Page Setup

        bool audioOptionsEnabled;

        public bool AudioOptionsEnabled
        {
            get          { return audioOptionsEnabled; }
            set          { audioOptionsEnabled = value; }
        }

        string audioVolumeLinkedMeasurement;

        public string AudioVolumeLinkedMeasurement
        {
            get { return audioVolumeLinkedMeasurement; }
            set { audioVolumeLinkedMeasurement = value; }
        }

        /// <summary>
        /// Public field rather than a property, so members of PrimaryGraph can be assigned in place
        /// through a Setup variable; through a property each access would return a copy.
        /// </summary>
        public PrimaryGraphs PrimaryGraph;

        /// <summary>
        /// Called by UpdateReadings with the reading normalised by InverseLerp over the measurement
        /// range and a flag that is true for fallback or missing data; a missing value is passed as
        /// NaN with true.
        /// </summary>
        public delegate void BarGraphAction(float value, bool error);

        BarGraphAction secondaryBarGraphAction;

        public BarGraphAction SecondaryBarGraphAction
        {
            get { return secondaryBarGraphAction; }
            set { secondaryBarGraphAction = value; }
        }

        string secondaryBarGraphMeasurement;

        public string SecondaryBarGraphMeasurement
        {
            get { return secondaryBarGraphMeasurement; }
            set { secondaryBarGraphMeasurement = value; }
        }

        // Part of GraphManagerSetup

        float updateInterval;

        public float UpdateInterval
        {
            get        { return updateInterval; }
            set        { updateInterval = value; }
        }

        int cellValueNumberDecimalPlaces;

        public int CellValueNumberDecimalPlaces
        {
            get          { return cellValueNumberDecimalPlaces; }
            set          { cellValueNumberDecimalPlaces = value; }
        }

        string measurementClassUserFriendlyName;

        public string MeasurementClassUserFriendlyName
        {
            get             { return measurementClassUserFriendlyName; }
            set             { measurementClassUserFriendlyName = value; }
        }

        string measurementClassUnits;

        public string MeasurementClassUnits
        {
            get           { return measurementClassUnits; }
            set           { measurementClassUnits = value; }
        }

        /// <summary>
        /// Page table cells by key. AddMissingTableCells removes entries that do not apply and
        /// creates views for entries whose View is null; GetDisplayCell and GetCell look up views
        /// here.
        /// </summary>
        IDictionary<GraphTrainingPioneerPage.Cell, GraphTrainingPioneerGraphManager.Setup.TableCell> tableCells;

        public IDictionary<GraphTrainingPioneerPage.Cell, GraphTrainingPioneerGraphManager.Setup.TableCell> TableCells
        {
            get         { return tableCells; }
            set         { tableCells = value; }
        }

        /// <summary>
        /// Requested display order. When null or empty, the enum order is used; cells present in
        /// TableCells but absent here are appended in enum order by GetOrderedTable.
        /// </summary>
        GraphTrainingPioneerPage.Cell[] cellOrder;

        public GraphTrainingPioneerPage.Cell[] CellOrder
        {
            get          { return cellOrder; }
            set          { cellOrder = value; }
        }

        /// <summary>
        /// Settings handed to the graph manager. Because it is a struct returned by value, changing
        /// it means read, modify and assign back, as the constructor does with the table.
        /// </summary>
        GraphTrainingPioneerGraphManager.Setup graphManagerSetup;

        public GraphTrainingPioneerGraphManager.Setup GraphManagerSetup
        {
            get
                {
                    return graphManagerSetup;
                }
            set
                {
                    graphManagerSetup                = value;
                }
        }

        IDevice genericDevice;

        public IDevice GenericDevice
        {
            get        { return genericDevice; }
            set        { genericDevice = value; }
        }

        // Part of GraphManagerSetup and playback mode

        ISessionPlaybackDataProvider playbackDataProvider;

        public ISessionPlaybackDataProvider PlaybackDataProvider
        {
            get       { return playbackDataProvider; }
            set       { playbackDataProvider = value; }
        }

        ISessionPlaybackControl playbackControl;

        public ISessionPlaybackControl PlaybackControl
        {
            get       { return playbackControl; }
            set       { playbackControl = value; }
        }

        public struct PrimaryGraphs
        {
            public AdvancedLineGraph Instance1;
            public AdvancedLineGraph Instance2;

            public BarGraphAction BarGraph1Action;
            public BarGraphAction BarGraph2Action;

            public string BarGraph1Measurement;
            public string BarGraph2Measurement;
        }

        /// <summary>
        /// Deep enough copy for this page: the dictionary and the order array are duplicated so
        /// AddMissingTableCells can remove entries without touching the caller's collections, while
        /// graphs, delegates, device and playback objects are shared.
        /// </summary>
        public Setup(Setup other)
        {
            this = new Setup();

            AudioOptionsEnabled             = other.AudioOptionsEnabled;
            AudioVolumeLinkedMeasurement    = other.AudioVolumeLinkedMeasurement;
            PrimaryGraph                    = other.PrimaryGraph;
            SecondaryBarGraphAction         = other.SecondaryBarGraphAction;
            SecondaryBarGraphMeasurement    = other.SecondaryBarGraphMeasurement;
            UpdateInterval                  = other.UpdateInterval;
            CellValueNumberDecimalPlaces    = other.CellValueNumberDecimalPlaces;
            MeasurementClassUserFriendlyName= other.MeasurementClassUserFriendlyName;
            MeasurementClassUnits           = other.MeasurementClassUnits;
            // The reference is assigned first so a null source stays null; a non-null source is
            // then replaced by a new dictionary holding the same entries.
            TableCells                      = other.TableCells;
            if (other.TableCells != null)
                TableCells                  = new Dictionary<GraphTrainingPioneerPage.Cell, GraphTrainingPioneerGraphManager.Setup.TableCell>(other.TableCells);
            CellOrder                       = other.CellOrder;
            // Same pattern for the order array: null stays null, otherwise the elements are copied
            // into a new array of the same length.
            if (other.CellOrder != null)
            {
                CellOrder                   = new GraphTrainingPioneerPage.Cell[other.CellOrder.Length];
                other.CellOrder.CopyTo(CellOrder, 0);
            }

            // ReviewMode is derived from whether a playback provider is present, overriding
            // whatever the source graph manager setup held; Start relies on it to skip running
            // graphs in playback.
            var gmSetup                     = new GraphTrainingPioneerGraphManager.Setup(other.GraphManagerSetup);
            gmSetup.ReviewMode              = other.PlaybackDataProvider != null;
            GraphManagerSetup               = gmSetup;

            GenericDevice                   = other.GenericDevice;
            PlaybackDataProvider            = other.PlaybackDataProvider;
            PlaybackControl                 = other.PlaybackControl;
        }

        /// <summary>
        /// Private so only Default uses it. With false every field keeps the zero or null value
        /// from new Setup(); with true the listed defaults are loaded.
        /// </summary>
        Setup(bool loadDefault)
        {
            this = new Setup();

            if (loadDefault)
            {
                AudioOptionsEnabled             = true;
                AudioVolumeLinkedMeasurement    = null;
                PrimaryGraph                    = new PrimaryGraphs();
                SecondaryBarGraphAction         = null;
                SecondaryBarGraphMeasurement    = null;
                // 0.033 seconds between readings in PassUpdate, roughly thirty readings per second
                // when frames are shorter than the interval.
                UpdateInterval                  = 0.033f;
                // Default of three digits, so a reading of 12.5 is shown as 12.500 through the
                // "F3" format built elsewhere from this value.
                CellValueNumberDecimalPlaces    = 3;
                MeasurementClassUserFriendlyName= null;
                MeasurementClassUnits           = null;
                TableCells                      = null;
                CellOrder                       = null;
                // Copy of the manager's default so later changes to this Setup's manager settings
                // do not reach the shared default.
                GraphManagerSetup               = new GraphTrainingPioneerGraphManager.Setup(GraphTrainingPioneerGraphManager.Setup.Default);
                GenericDevice                   = null;
                PlaybackDataProvider            = null;
                PlaybackControl                 = null;
            }
        }
    }

    #endregion Types

    #region Functions related to UI Cells

    /// <summary>
    /// Returns the view registered for a cell, or null when the cell was removed by
    /// AddMissingTableCells or never configured. Assumes TableCells is not null.
    /// </summary>
    DisplayCell GetDisplayCell(Cell cell)
    {
        GraphTrainingPioneerGraphManager.Setup.TableCell tableCell;

        if (setup.TableCells.TryGetValue(cell, out tableCell))
            return tableCell.View;

        return null;
    }

    /// <summary>
    /// Reverse lookup by linear scan of the dictionary, comparing views with ==; returns the first
    /// matching key, or null when the view belongs to no page cell, such as a cell that came from
    /// the manager's own table.
    /// </summary>
    Cell? GetCell(DisplayCell displayCell)
    {
        foreach (var kv in setup.TableCells)
        {
            var tableCell = kv.Value;

            if (tableCell.View == displayCell)
                return kv.Key;
        }

        return null;
    }

    /// <summary>
    /// Runs the action only when the cell has a view, so callers can update any cell without first
    /// checking whether this page shows it.
    /// </summary>
    void PerformAction(Cell cell, Action<DisplayCell> action)
    {
        var displayCell = GetDisplayCell(cell);

        if (displayCell != null)
            action(displayCell);
    }

    #endregion Functions related to UI Cells

    // The class which holds all Page's configuration
    protected Setup    CurrentSetup
    {
        // Returns a copy of the struct; changes made to the result do not reach the page.
        get { return setup; }
    }

    // Graphs Managers
    GraphTrainingPioneerGraphManager graphManager;

    /// <summary>
    /// Created lazily on first access; the constructor reaches it through Configure before any
    /// update or render call.
    /// </summary>
    protected GraphTrainingPioneerGraphManager GraphManager
    {
        get
        {
            if (graphManager != null)
                return graphManager;

            graphManager = new GraphTrainingPioneerGraphManager();
            return graphManager;
        }
    }

    StopWatch playbackTimer;

    // Timer used to query data in playback mode
    StopWatch PlaybackTimer
    {
        // A new timer is paused at once; OnPlaybackPositionChange later restarts it at a position
        // and keeps its paused state.
        get
        {
            if (playbackTimer != null)
                return playbackTimer;

            playbackTimer = new StopWatch();
            playbackTimer.Pause(); // Stand in pause until we receive information on where to set the playback timer.
            return playbackTimer;
        }
    }

    /// <summary>
    /// The initializer value is replaced in the constructor by a copy of the caller's setup.
    /// </summary>
    readonly Setup setup = Setup.Default;

    /// <summary>
    /// Feedback class name for the second primary graph, fixed at construction; it is an empty
    /// string when there is no second graph or no class matches its measurement.
    /// </summary>
    readonly string primaryGraph2FeedbackClass;

    /// <summary>
    /// Wraps the setup in a lambda and passes its device on; the base receives true when there is
    /// no device, which is the playback case.
    /// </summary>
    protected GraphTrainingPioneerPage(Setup setup)
        : this(() => setup, setup.GenericDevice)
    {
    }

    /// <summary>
    /// lazySetup is called once. The genericDevice argument only decides the flag passed to the
    /// base; the mode checks below use setup.GenericDevice.
    /// </summary>
    protected GraphTrainingPioneerPage(Func<Setup> lazySetup, IDevice genericDevice)
        : base(genericDevice == null)
    {
        var setup = lazySetup();

        // Exactly one data source is allowed: a device and a playback provider together, or
        // neither, throw InvalidOperationException.
        if ((setup.GenericDevice != null) == (setup.PlaybackDataProvider != null))
            throw new InvalidOperationException();

        this.setup                        = new Setup(setup); // Make Copy of the setup
        primaryGraph2FeedbackClass        = PrimaryGraphFeedbackClass(this.setup.PrimaryGraph.Instance2); // property (built from the config) can change if graphs are configured to run, so we find out in advance.

        // Setup is passed by value, but TableCells is a reference, so the removals and new views
        // made there land in this page's copied dictionary.
        AddMissingTableCells(this.setup);

        if (this.setup.TableCells != null)
        {
            // Slots for the manager's existing cells plus the page cells; for example 3 manager
            // cells and 10 page cells give a 13-entry table.
            var numTableCells = this.setup.TableCells.Count;

            if (this.setup.GraphManagerSetup.Table != null)
                numTableCells += this.setup.GraphManagerSetup.Table.Length;

            if (numTableCells > 0)
            {
                var table = new GraphTrainingPioneerGraphManager.Setup.TableCell[numTableCells];
                int n     = 0;

                if (this.setup.GraphManagerSetup.Table != null)
                {
                    // The manager's own cells keep the front of the table and the page cells
                    // follow them from index n.
                    this.setup.GraphManagerSetup.Table.CopyTo(table, n);
                    n += this.setup.GraphManagerSetup.Table.Length;
                }

                // GetOrderedTable returns exactly TableCells.Count entries, which fills the rest
                // of the table.
                GetOrderedTable(this.setup.TableCells, this.setup.CellOrder == null || this.setup.CellOrder.Length == 0 ? DefaultCellOrder : this.setup.CellOrder).CopyTo(table, n);

                // Read, modify and write back, because GraphManagerSetup is a struct property and
                // setting Table on the returned value alone would be lost.
                var gmSetup                    = this.setup.GraphManagerSetup;
                gmSetup.Table                  = table;
                this.setup.GraphManagerSetup   = gmSetup;
            }
        }

        // Configured only after the merged table is in place, so the manager draws the page cells;
        // the later calls that walk GraphManager.CurrentSetup.Table depend on this.
        GraphManager.Configure(this.setup.GraphManagerSetup);
        
        // Created in the constructor because PassUpdate, PassOnGUIPage, InputLocked, Enabled and
        // Destroy use it without a null check.
        audioOptionsDlg = new AudioOptionsDialog(this.setup.AudioVolumeLinkedMeasurement, this.setup.MeasurementClassUserFriendlyName);

        // With audio options off, the button title of the audio cell is blanked; the cell itself
        // stays in the table.
        if (!this.setup.AudioOptionsEnabled)
            PerformAction(Cell.AudioOptions, (c) => { c.ButtonTitle = string.Empty; });

        // The four editable level cells show a fixed number of fraction digits taken from
        // CellValueNumberDecimalPlaces.
        PerformAction(Cell.User1Starting, (c) => { c.FixedFractionDigitCount = this.setup.CellValueNumberDecimalPlaces; });
        PerformAction(Cell.User2Starting, (c) => { c.FixedFractionDigitCount = this.setup.CellValueNumberDecimalPlaces; });
        PerformAction(Cell.User1Target,   (c) => { c.FixedFractionDigitCount = this.setup.CellValueNumberDecimalPlaces; });
        PerformAction(Cell.User2Target,   (c) => { c.FixedFractionDigitCount = this.setup.CellValueNumberDecimalPlaces; });

        // Starts with all cells except the audio options cell inactive and zeroed; Start later
        // activates them.
        ActivateTableOfCells(false, true);

        // Only in live mode: automatic recalibration of the used feedback is turned off on the
        // device.
        if (this.setup.GenericDevice != null)
            this.setup.GenericDevice.DisableAutoRecalibrate(UsedFeedback);

        // In playback mode the table is loaded once at the current position, with force set so it
        // loads even when the timer already matches; Destroy removes both handlers.
        if (this.setup.PlaybackControl != null)
        {
            OnPlaybackPositionChange(this.setup.PlaybackControl.PlaybackPosition, true);
            this.setup.PlaybackControl.PlaybackPositionChanged += OnPlaybackPositionChange;
            this.setup.PlaybackControl.PauseStateChanged       += OnPlaybackPauseStateChange;
        }
    }

    /// <summary>
    /// In playback mode the page is started at time zero and paused at once, so the first readings
    /// appear but nothing advances until Resume; Start does not run graphs in review mode.
    /// </summary>
    protected override void OnInitialize()
    {
        if (setup.PlaybackDataProvider != null)
        {
            Start(0.0f);
            Pause();
        }
    }

    #region Virtual Functions related to GUI

    /// <summary>
    /// The manager renders first; the table is drawn only while the bottom graphs are visible, and
    /// the audio dialog is rendered last.
    /// </summary>
    protected override void PassOnGUIPage()
    {
        GraphManager.Render();

        if (GraphManager.BottomGraphsVisible) // Minimized graphs don't draw other stuff
            DrawTableOfCells();

        audioOptionsDlg.Render();
    }

    #endregion Virtual Functions related to GUI
    
    #region User Interactions

    AudioOptionsDialog audioOptionsDlg;

    /// <summary>
    /// Holds the dialog visibility swapped out by the Enabled setter while the page is disabled, so
    /// enabling again restores it.
    /// </summary>
    bool audioOptionsDlgVisible;

    /// <summary>
    /// True while the dialog's last GUI result is anything other than None; PassUpdate uses it to
    /// stop y-axis selection dragging on the primary graphs.
    /// </summary>
    protected bool InputLocked
    {
        get { return audioOptionsDlg.LastGUIResult != AudioOptionsDialog.GUIResult.None; }
    }

    #endregion User Interactions

    #region Functions related to updates of GUI with external values

    /// <summary>
    /// Frame time gathered since the last reading; it is compared against Setup.UpdateInterval and
    /// then reset to zero.
    /// </summary>
    float updateTimer;

    /// <summary>
    /// Last starting (High) and target (Low) levels pushed to the graphs and cells for each graph.
    /// A null value forces the next push; Stop clears all four.
    /// </summary>
    float? lastPercentHigh1, lastPercentLow1;
    float? lastPercentHigh2, lastPercentLow2;

    /// <summary>
    /// Runs each frame: updates the dialog and manager, syncs live calibration levels and
    /// baselines, and takes readings when the update interval has passed.
    /// </summary>
    public override void PassUpdate()
    {
        audioOptionsDlg.Update();
        GraphManager.Update();

        // Y-axis selection can be dragged only while the audio dialog is not in use.
        if (setup.PrimaryGraph.Instance1 != null)
            setup.PrimaryGraph.Instance1.AllowYAxisSelectionAdjusting = !InputLocked;

        if (setup.PrimaryGraph.Instance2 != null)
            setup.PrimaryGraph.Instance2.AllowYAxisSelectionAdjusting = !InputLocked;

        updateTimer += UnityEngine.Time.deltaTime;

        // Level syncing happens only while running in live mode; playback has no device levels to
        // read.
        if (isRunning && setup.GenericDevice != null)
        {
            float percent;

            // Mathf.Approximately skips pushes for near-equal floats, so a level that only jitters
            // in its last bits does not rewrite the border and cell each frame.
            if (setup.GenericDevice.TryGetStartingLevel(UsedFeedback, out percent))
            {
                if (!lastPercentHigh1.HasValue || !Mathf.Approximately(lastPercentHigh1.Value, percent))
                {
                    if (setup.PrimaryGraph.Instance1 != null)
                        setup.PrimaryGraph.Instance1.YAxisSelectionFirstBorder = percent;
                    PerformAction(Cell.User1Starting, (c) => { c.NumericValue = percent; });
                    lastPercentHigh1 = percent;
                }
            }

            // The second graph's check comes first, so the device is not asked for levels of the
            // second class when there is no second graph.
            if (setup.PrimaryGraph.Instance2 != null && setup.GenericDevice.TryGetStartingLevel(primaryGraph2FeedbackClass, out percent))
            {
                if (!lastPercentHigh2.HasValue || !Mathf.Approximately(lastPercentHigh2.Value, percent))
                {
                    setup.PrimaryGraph.Instance2.YAxisSelectionFirstBorder = percent;
                    PerformAction(Cell.User2Starting, (c) => { c.NumericValue = percent; });
                    lastPercentHigh2 = percent;
                }
            }

            // Target levels follow the same pattern as starting levels, driving the second border
            // and the target cells.
            if (setup.GenericDevice.TryGetTargetLevel(UsedFeedback, out percent))
            {
                if (!lastPercentLow1.HasValue || !Mathf.Approximately(lastPercentLow1.Value, percent))
                {
                    if (setup.PrimaryGraph.Instance1 != null)
                        setup.PrimaryGraph.Instance1.YAxisSelectionSecondBorder = percent;
                    PerformAction(Cell.User1Target, (c) => { c.NumericValue = percent; });
                    lastPercentLow1 = percent;
                }
            }

            if (setup.PrimaryGraph.Instance2 != null && setup.GenericDevice.TryGetTargetLevel(primaryGraph2FeedbackClass, out percent))
            {
                if (!lastPercentLow2.HasValue || !Mathf.Approximately(lastPercentLow2.Value, percent))
                {
                    setup.PrimaryGraph.Instance2.YAxisSelectionSecondBorder = percent;
                    PerformAction(Cell.User2Target, (c) => { c.NumericValue = percent; });
                    lastPercentLow2 = percent;
                }
            }

            // Active the two white lines on the vitals graph

            if (setup.PrimaryGraph.Instance1 != null)
            {
                // Selection borders are shown once levels are being synced; Stop hides them again.
                if (!setup.PrimaryGraph.Instance1.YAxisSelectionVisible)
                    setup.PrimaryGraph.Instance1.YAxisSelectionVisible = true;

                // The baseline is captured once from the current measurement and then marked
                // visible; while no measurement is available it is retried on later frames, and
                // Reset hides it so it is captured again.
                if (!setup.PrimaryGraph.Instance1.BaseLineVisible)
                {
                    var measurementValue = GetMeasurementValue(setup.PrimaryGraph.Instance1.MeasurementOfInterest);

                    if (measurementValue != null)
                    {
                        setup.PrimaryGraph.Instance1.BaseLine = measurementValue.Value;
                        // The format string is "F" plus the digit count, so with 3 digits a
                        // baseline of 4.2 is shown as 4.200.
                        PerformAction(Cell.User1Baseline, (c) => { c.Value = setup.PrimaryGraph.Instance1.BaseLine.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                        setup.PrimaryGraph.Instance1.BaseLineVisible = true;
                    }
                }
            }

            // The second graph gets its selection and baseline the same way, filling the
            // User2Baseline cell.
            if (setup.PrimaryGraph.Instance2 != null)
            {
                if (!setup.PrimaryGraph.Instance2.YAxisSelectionVisible)
                    setup.PrimaryGraph.Instance2.YAxisSelectionVisible = true;

                if (!setup.PrimaryGraph.Instance2.BaseLineVisible)
                {
                    var measurementValue = GetMeasurementValue(setup.PrimaryGraph.Instance2.MeasurementOfInterest);

                    if (measurementValue != null)
                    {
                        setup.PrimaryGraph.Instance2.BaseLine = measurementValue.Value;
                        PerformAction(Cell.User2Baseline, (c) => { c.Value = setup.PrimaryGraph.Instance2.BaseLine.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                        setup.PrimaryGraph.Instance2.BaseLineVisible = true;
                    }
                }
            }
        }

        // Readings are paced by UpdateInterval in both modes; nothing is read while the page is
        // stopped or paused.
        if (updateTimer >= setup.UpdateInterval)
        {
            if (isRunning && !IsPaused)
            {
                // In playback mode readings come through OnPlaybackPositionChange at the timer's
                // time with force set.
                if (setup.PlaybackDataProvider != null)
                {
                    // Ensure that we wait for a playback position change even if the time
                    // stamp got updated by the virtual function in the base class.
                    OnPlaybackPositionChange(PlaybackTimer.Time, true);
                }
                else
                {
                    // In live mode the current device values are read directly.
                    UpdateReadings();
                }
            }
            // The timer is reset to zero rather than reduced by the interval, so leftover time is
            // dropped; with a 0.033 interval and 0.05-second frames a reading is taken every
            // frame.
            updateTimer = 0.0f;
        }
    }
    #endregion Functions related to updates of GUI with external values

    #region Virtual Functions related to control of graphs

    /// <summary>
    /// Sealed so subclasses cannot bypass the table activation. In review mode the graphs are not
    /// run here, since playback drives them.
    /// </summary>
    public sealed override bool Start(float startTime = 0.0f)
    {
        bool success = base.Start(startTime);

        if (success)
        {
            if (!setup.GraphManagerSetup.ReviewMode)
                GraphManager.RunGraphs(startTime);

            // Table of Values Management
            ActivateTableOfCells(true, true);
        }

        return success;
    }

    /// <summary>
    /// Not available in playback mode, where it logs an error and returns false without calling the
    /// base.
    /// </summary>
    public override bool Stop()
    {
        if (setup.PlaybackDataProvider != null)
        {
            // Not supported
            Debug.LogError("Stop method not supported in session review mode");
            return false;
        }

        bool success = base.Stop();

        if (success)
        {
            GraphManager.StopGraphs();

            // Table of Values Management
            ActivateTableOfCells(false, false);
            if (setup.PrimaryGraph.Instance1 != null)
                setup.PrimaryGraph.Instance1.YAxisSelectionVisible = false;
            if (setup.PrimaryGraph.Instance2 != null)
                setup.PrimaryGraph.Instance2.YAxisSelectionVisible = false;

            // Value Deduplication Management
            updateTimer        = 0;

            lastPercentHigh1   = null;
            lastPercentLow1    = null;

            lastPercentHigh2   = null;
            lastPercentLow2    = null;
        }

        return success;
    }

    /// <summary>
    /// Not available in playback mode. Otherwise all cells are zeroed, baselines are hidden so
    /// PassUpdate captures them again, and the graphs are reset.
    /// </summary>
    public override void Reset()
    {
        if (setup.PlaybackDataProvider != null)
        {
            // Not supported
            Debug.LogError("Reset method not supported in session review mode");
            return;
        }

        base.Reset();

        // Table of Values Management
        ActivateTableOfCells(false, true);

        if (setup.PrimaryGraph.Instance1 != null)
            setup.PrimaryGraph.Instance1.BaseLineVisible = false;
        if (setup.PrimaryGraph.Instance2 != null)
            setup.PrimaryGraph.Instance2.BaseLineVisible = false;

        GraphManager.ResetGraphs();
    }

    /// <summary>
    /// The comment is added to each primary graph that exists.
    /// </summary>
    public override void AddComment(string commentText)
    {
        if (setup.PrimaryGraph.Instance1 != null)
            setup.PrimaryGraph.Instance1.AddComment(commentText);
        if (setup.PrimaryGraph.Instance2 != null)
            setup.PrimaryGraph.Instance2.AddComment(commentText);
    }

    /// <summary>
    /// Sealed. In playback mode the timer is paused too, so readings stop advancing along with the
    /// graphs.
    /// </summary>
    public sealed override bool Pause()
    {
        bool success = base.Pause();

        if (success)
        {
            if (setup.PlaybackDataProvider != null)
                PlaybackTimer.Pause();

            GraphManager.PauseGraphs();
        }

        return success;
    }

    /// <summary>
    /// In playback mode the timer resumes only when the playback control is absent or not paused;
    /// otherwise OnPlaybackPauseStateChange resumes it once the control unpauses.
    /// </summary>
    public override bool Resume()
    {
        bool success = base.Resume();

        if (success)
        {
            if (setup.PlaybackDataProvider != null)
            {
                if (setup.PlaybackControl == null || !setup.PlaybackControl.IsPlaybackPaused)
                    PlaybackTimer.Resume();
            }

            GraphManager.ResumeGraphs();
        }

        return success;
    }
    #endregion Virtual Functions related to control of graphs

    #region Virtual Functions related to cleanup

    // Code stub for the code not done in Post Render
    public override void PassOnPostRenderPage()
    {
        // nothing to do here
    }

    /// <summary>
    /// Handlers are removed before the base cleanup so the control does not call back into a
    /// destroyed page.
    /// </summary>
    public override void Destroy()
    {
        audioOptionsDlg.CleanUp();

        GraphManager.DestroyGraphs();

        if (setup.PlaybackControl != null)
        {
            setup.PlaybackControl.PlaybackPositionChanged -= OnPlaybackPositionChange;
            setup.PlaybackControl.PauseStateChanged       -= OnPlaybackPauseStateChange;
        }

        base.Destroy();
    }

    #endregion Virtual Functions related to cleanup

    #region Private functions related to table part of the UI

    /// <summary>
    /// Draws each table row through its view's OnGUI and dispatches its result flags; one result
    /// can carry both flags, and the button is handled before the value change. The loop bound and
    /// each access read GraphManager.CurrentSetup again.
    /// </summary>
    void DrawTableOfCells()
    {
        var localSetup = GraphManager.CurrentSetup;

        if (localSetup.Table == null)
            return;

        for (int i = 0; i < GraphManager.CurrentSetup.Table.Length; ++i)
        {
            localSetup = GraphManager.CurrentSetup;

            if (localSetup.Table[i].View != null)
            {
                localSetup = GraphManager.CurrentSetup;
                var result = localSetup.Table[i].View.OnGUI();

                if (DisplayCell.IsActionFlagSet(result, DisplayCell.ActionResult.ButtonPressed))
                {
                    localSetup = GraphManager.CurrentSetup;
                    OnCellButtonClicked(localSetup.Table[i].View);
                }

                if (DisplayCell.IsActionFlagSet(result, DisplayCell.ActionResult.ValueChanged))
                {
                    localSetup = GraphManager.CurrentSetup;
                    OnCellValueChanged(localSetup.Table[i].View);
                }
            }
        }
    }

    /// <summary>
    /// Pushes an edited level from a cell to the matching graph border and to the device as a
    /// manual calibration. Only in live mode; views that belong to no page cell are ignored.
    /// </summary>
    protected virtual void OnCellValueChanged(DisplayCell displayCell)
    {
        if (setup.GenericDevice == null)
            return;

        Cell? maybeCell = GetCell(displayCell);

        if (maybeCell == null)
            return;

        var cell = maybeCell.Value;

        switch (cell)
        {
            case Cell.User1Starting:
                float valueUser1Starting = displayCell.NumericValue;
                if (setup.PrimaryGraph.Instance1 != null)
                    setup.PrimaryGraph.Instance1.YAxisSelectionFirstBorder = valueUser1Starting;
                setup.GenericDevice.SetStartingLevel(UsedFeedback, valueUser1Starting, CalibrationMode.Manual);
                break;

            // User 2 cells apply only when a second graph exists, since their feedback class comes
            // from that graph.
            case Cell.User2Starting:
                if (setup.PrimaryGraph.Instance2 != null)
                {
                    float valueUser2Starting = displayCell.NumericValue;
                    setup.PrimaryGraph.Instance2.YAxisSelectionFirstBorder = valueUser2Starting;
                    setup.GenericDevice.SetStartingLevel(primaryGraph2FeedbackClass, valueUser2Starting, CalibrationMode.Manual);
                }
                break;

            case Cell.User1Target:
                float valueUser1Target = displayCell.NumericValue;
                if (setup.PrimaryGraph.Instance1 != null)
                    setup.PrimaryGraph.Instance1.YAxisSelectionSecondBorder = valueUser1Target;
                setup.GenericDevice.SetTargetLevel(UsedFeedback, valueUser1Target, CalibrationMode.Manual);
                break;

            case Cell.User2Target:
                if (setup.PrimaryGraph.Instance2 != null)
                {
                    float valueUser2Target = displayCell.NumericValue;
                    setup.PrimaryGraph.Instance2.YAxisSelectionSecondBorder = valueUser2Target;
                    setup.GenericDevice.SetTargetLevel(primaryGraph2FeedbackClass, valueUser2Target, CalibrationMode.Manual);
                }
                break;
        }
    }

    /// <summary>
    /// Starting and target buttons ask the device to recalibrate that level, baseline buttons
    /// capture the current measurement as the graph baseline, and the audio cell opens the dialog.
    /// The early return means none of these act in playback mode.
    /// </summary>
    protected virtual void OnCellButtonClicked(DisplayCell displayCell)
    {
        if (setup.GenericDevice == null)
            return;

        Cell? maybeCell = GetCell(displayCell);

        if (maybeCell == null)
            return;

        var cell = maybeCell.Value;

        switch (cell)
        {
            case Cell.User1Starting:
                setup.GenericDevice.RecalibrateStartingLevel(UsedFeedback, CalibrationMode.Manual);
                break;

            // Recalibration for User 2 needs the second graph, whose feedback class was resolved
            // at construction.
            case Cell.User2Starting:
                if (setup.PrimaryGraph.Instance2 != null)
                    setup.GenericDevice.RecalibrateStartingLevel(primaryGraph2FeedbackClass, CalibrationMode.Manual);
                break;

            case Cell.User1Target:
                setup.GenericDevice.RecalibrateTargetLevel(UsedFeedback, CalibrationMode.Manual);
                break;

            case Cell.User2Target:
                if (setup.PrimaryGraph.Instance2 != null)
                    setup.GenericDevice.RecalibrateTargetLevel(primaryGraph2FeedbackClass, CalibrationMode.Manual);
                break;

            // The baseline is taken from the current measurement; when none is available, nothing
            // changes.
            case Cell.User1Baseline:
                if (setup.PrimaryGraph.Instance1 != null)
                {
                    var measurement = GetMeasurementValue(setup.PrimaryGraph.Instance1.MeasurementOfInterest);

                    if (measurement == null)
                        break;

                    // The cell text and the graph baseline get the same value, formatted with the
                    // configured digit count.
                    PerformAction(Cell.User1Baseline, (c) => { c.Value = measurement.Value.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });

                    setup.PrimaryGraph.Instance1.BaseLine = measurement.Value;
                }
                break;

            case Cell.User2Baseline:
                if (setup.PrimaryGraph.Instance2 != null)
                {
                    var measurement = GetMeasurementValue(setup.PrimaryGraph.Instance2.MeasurementOfInterest);

                    if (measurement == null)
                        break;

                    PerformAction(Cell.User2Baseline, (c) => { c.Value = measurement.Value.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });

                    setup.PrimaryGraph.Instance2.BaseLine = measurement.Value;
                }
                break;

            case Cell.AudioOptions:
                audioOptionsDlg.Visible = true;
                break;
        }
    }

    /// <summary>
    /// Sets the active state of every table view except the audio options cell. With clearAll false
    /// only EditableNumericOnly cells are zeroed; with true the percent cells show "0" and other
    /// cells a zero formatted with the digit count, for example "0.000" with three digits.
    /// </summary>
    void ActivateTableOfCells(bool activate, bool clearAll)
    {
        for (int i = 0; i < GraphManager.CurrentSetup.Table.Length; ++i)
        {
            if (GraphManager.CurrentSetup.Table[i].View != null)
            {
                if (GetDisplayCell(Cell.AudioOptions) != GraphManager.CurrentSetup.Table[i].View)
                {
                    GraphManager.CurrentSetup.Table[i].View.Active = activate;

                    if (clearAll == false)
                    {
                        // Clear editable values
                        if (GraphManager.CurrentSetup.Table[i].View.IsFlagSet(DisplayCell.Flags.EditableNumericOnly))
                            GraphManager.CurrentSetup.Table[i].View.NumericValue = 0.0f;
                    }
                    else
                    {
                        // Clear all values
                        if (GraphManager.CurrentSetup.Table[i].View.IsFlagSet(DisplayCell.Flags.EditableNumericOnly))
                            GraphManager.CurrentSetup.Table[i].View.NumericValue = 0.0f;
                        else if (GetDisplayCell(Cell.User1PercentTarget) == GraphManager.CurrentSetup.Table[i].View || GetDisplayCell(Cell.User2PercentTarget) == GraphManager.CurrentSetup.Table[i].View)
                            GraphManager.CurrentSetup.Table[i].View.Value = "0";
                        else
                            GraphManager.CurrentSetup.Table[i].View.Value = 0.0f.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString());
                    }
                }
            }
        }
    }

    #endregion Private functions related to table part of the UI

    #region Factory used to Create/Destroy all graphs

    /// <summary>
    /// Creates a child of the "/GUI Layout/Line Graphs" object with its own camera and adds the
    /// graph component. That object must exist; GameObject.Find returns null otherwise and reading
    /// its transform throws.
    /// </summary>
    protected static T InstantiateGraph<T>(string graphObjectName)
        where T : Component
    {
        GameObject go             = new GameObject(graphObjectName);
        GameObject lineGraphs     = GameObject.Find("/GUI Layout/Line Graphs");
        go.transform.parent       = lineGraphs.transform;

        CreateCameraForTheGraph(go);

        return go.AddComponent<T>();
    }

    /// <summary>
    /// Same parenting and camera as InstantiateGraph, but the spectral graph is created against the
    /// device in live mode or against the playback provider and control otherwise.
    /// </summary>
    protected static T InstantiateSpectralGraph<T>(string graphObjectName, Setup setup)
        where T : SpectralGraph
    {
        GameObject go         = new GameObject(graphObjectName);
        GameObject lineGraphs = GameObject.Find("/GUI Layout/Line Graphs");
        go.transform.parent   = lineGraphs.transform;

        CreateCameraForTheGraph(go);

        if (setup.PlaybackDataProvider == null)
            return SpectralGraph.Create<T>(go, setup.GenericDevice);

        return SpectralGraph.Create<T>(go, setup.PlaybackDataProvider, setup.PlaybackControl);
    }

    #endregion Factory used to Create/Destroy all graphs

    #region Private fields related to UI Layout

    /// <summary>
    /// The whole content rectangle is handed to the manager, which lays out the graphs and the
    /// table.
    /// </summary>
    protected override void LayoutPage()
    {
        GraphManager.Layout(contentRect);
    }

    #endregion Private fields related to UI Layout

    #region Private functions related to Callbacks

    /// <summary>
    /// Handles border drags on a primary graph in live mode: the matching cell shows the new border
    /// and the device gets it as a manual level. The sender is matched by reference, first against
    /// graph 1 and then graph 2.
    /// </summary>
    protected virtual void OnAdvancedGraphEvent(AdvancedLineGraph sender, AdvancedLineGraph.GraphEventType type)
    {
        if (setup.GenericDevice == null)
            return;

        switch (type)
        {
            case AdvancedLineGraph.GraphEventType.YAxisSelectionFirstBorderMove:

                if (setup.PrimaryGraph.Instance1 == sender)
                {
                    PerformAction(Cell.User1Starting, (c) => { c.NumericValue = sender.YAxisSelectionFirstBorder; });
                    setup.GenericDevice.SetStartingLevel(UsedFeedback, sender.YAxisSelectionFirstBorder, CalibrationMode.Manual);
                    break;
                }

                if (setup.PrimaryGraph.Instance2 == sender)
                {
                    PerformAction(Cell.User2Starting, (c) => { c.NumericValue = sender.YAxisSelectionFirstBorder; });
                    setup.GenericDevice.SetStartingLevel(primaryGraph2FeedbackClass, sender.YAxisSelectionFirstBorder, CalibrationMode.Manual);
                    break;
                }
                break;

            case AdvancedLineGraph.GraphEventType.YAxisSelectionSecondBorderMove:

                if (setup.PrimaryGraph.Instance1 == sender)
                {
                    PerformAction(Cell.User1Target, (c) => { c.NumericValue = sender.YAxisSelectionSecondBorder; });
                    setup.GenericDevice.SetTargetLevel(UsedFeedback, sender.YAxisSelectionSecondBorder, CalibrationMode.Manual);
                    break;
                }

                if (setup.PrimaryGraph.Instance2 == sender)
                {
                    PerformAction(Cell.User2Target, (c) => { c.NumericValue = sender.YAxisSelectionSecondBorder; });
                    setup.GenericDevice.SetTargetLevel(primaryGraph2FeedbackClass, sender.YAxisSelectionSecondBorder, CalibrationMode.Manual);
                    break;
                }
                break;
        }
    }

    /// <summary>
    /// Routes minimum, maximum and average changes to the table. Graph 1's own measurement fills
    /// the User 1 cells; User 2 cells take graph 1's second-user or second-channel measurement, or
    /// graph 2's own measurement. Nothing is shown without a graph 1.
    /// </summary>
    protected virtual void OnGraphLineEvent(LineGraphTraining sender, LineGraphTraining.GraphLineEventArgs args)
    {
        if (setup.PrimaryGraph.Instance1 == null)
            return;

        if (args.MeasurementID == setup.PrimaryGraph.Instance1.MeasurementOfInterest && setup.PrimaryGraph.Instance1 == sender)
        {
            switch (args.TypeOfEvent)
            {
                case LineGraphTraining.GraphLineEventArgs.EventType.MinValueChange:
                    PerformAction(Cell.User1Min, (c) => { c.Value = args.MinValue.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                    break;
                case LineGraphTraining.GraphLineEventArgs.EventType.MaxValueChange:
                    PerformAction(Cell.User1Max, (c) => { c.Value = args.MaxValue.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                    break;
                case LineGraphTraining.GraphLineEventArgs.EventType.AverageValueChange:
                    PerformAction(Cell.User1Average, (c) => { c.Value = args.AverageValue.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                    break;
            }
        }
        else if (((User2PrimaryGraphMeasurementId == args.MeasurementID || Channel2PrimaryGraphMeasurementId == args.MeasurementID) && setup.PrimaryGraph.Instance1 == sender) ||
                  (setup.PrimaryGraph.Instance2 != null && args.MeasurementID == setup.PrimaryGraph.Instance2.MeasurementOfInterest && setup.PrimaryGraph.Instance2 == sender))
        {
            switch (args.TypeOfEvent)
            {
                case LineGraphTraining.GraphLineEventArgs.EventType.MinValueChange:
                    PerformAction(Cell.User2Min, (c) => { c.Value = args.MinValue.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                    break;
                case LineGraphTraining.GraphLineEventArgs.EventType.MaxValueChange:
                    PerformAction(Cell.User2Max, (c) => { c.Value = args.MaxValue.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                    break;
                case LineGraphTraining.GraphLineEventArgs.EventType.AverageValueChange:
                    PerformAction(Cell.User2Average, (c) => { c.Value = args.AverageValue.ToString("F" + setup.CellValueNumberDecimalPlaces.ToString()); });
                    break;
            }
        }
    }

    #endregion Private functions related to Callbacks

    #region Utilities

    /// <summary>
    /// Finds the name of the first registered feedback class whose AbsoluteMeasurementID equals the
    /// graph's measurement of interest; returns an empty string for a null graph or no match.
    /// </summary>
    static string PrimaryGraphFeedbackClass(AdvancedLineGraph graph)
    {
        if (graph == null)
            return "";

        var measurementOfInterest = graph.MeasurementOfInterest;

        var client = SVClient.instance;

        for (int i = 0; i < client.FeedbackClassCount; i++)
        {
            var feedbackClass = client.GetFeedbackClassAt(i);

            if (feedbackClass.AbsoluteMeasurementID == measurementOfInterest)
                return feedbackClass.Name;
        }

        return "";
    }

    /// <summary>
    /// Moves the first graph with a line for the class's primary measurement to index 0 by
    /// swapping; for example, if only C of [A, B, C] has it, the result is [C, B, A]. The array is
    /// changed in place and returned; an unknown class returns it unchanged.
    /// </summary>
    protected static MultiLineGraph[] ArrangeGraphs(MultiLineGraph[] graphs, string feedbackClassName)
    {
        FeedbackClass feedbackClass = SVClient.instance.FindFeedbackClass(feedbackClassName);

        if (feedbackClass == null)
            return graphs;

        for (int i = 0; i < graphs.Length; i++)
        {
            bool moveItToFirstPosition = false;
            for (int j = 0; j < graphs[i].Config.Lines.Length; j++)
            {
                if (graphs[i].Config.Lines[j].MeasurementId == feedbackClass.PrimaryMeasurementID)
                {
                    MultiLineGraph ml = graphs[0];
                    graphs[0]        = graphs[i];
                    graphs[i]        = ml;
                    moveItToFirstPosition = true;
                    break;
                }
            }

            if(moveItToFirstPosition)
                break;
        }
        return graphs;
    }

    /// <summary>
    /// Returns a new array on each call, listing all Cell members in declaration order.
    /// </summary>
    static GraphTrainingPioneerPage.Cell[] DefaultCellOrder
    {
        get
        {
            return (GraphTrainingPioneerPage.Cell[])Enum.GetValues(typeof(GraphTrainingPioneerPage.Cell));
        }
    }

    /// <summary>
    /// Builds the ordered table: the requested order followed by the full default order, with a
    /// HashSet keeping only the first occurrence of each cell, so cells left out of the request are
    /// appended in enum order. For example [User1Current] gives User1Current, User1Starting,
    /// User2Starting and so on. Only cells present in the dictionary get a slot.
    /// </summary>
    static GraphTrainingPioneerGraphManager.Setup.TableCell[] GetOrderedTable(IDictionary<GraphTrainingPioneerPage.Cell, GraphTrainingPioneerGraphManager.Setup.TableCell> cells, GraphTrainingPioneerPage.Cell[] cellOrder)
    {
        var defaultOrder = DefaultCellOrder;

        var requested    = cellOrder;
        var fallback     = defaultOrder;
        // The parameter is reused to hold the concatenated order.
        cellOrder        = new GraphTrainingPioneerPage.Cell[requested.Length + fallback.Length];
        requested.CopyTo(cellOrder, 0);
        fallback.CopyTo(cellOrder, requested.Length);

        var table        = new GraphTrainingPioneerGraphManager.Setup.TableCell[cells.Count];
        var hashSet      = new HashSet<GraphTrainingPioneerPage.Cell>();
        var i            = 0;
        var j            = 0;
        for (; i < cellOrder.Length; ++i)
        {
            if (!hashSet.Contains(cellOrder[i]))
            {
                hashSet.Add(cellOrder[i]);

                GraphTrainingPioneerGraphManager.Setup.TableCell value;

                if (cells.TryGetValue(cellOrder[i], out value))
                {
                    // The audio options cell keeps its own button font size unless the caller set
                    // the flag already; the change is made on the entry written to the table.
                    if (cellOrder[i] == GraphTrainingPioneerPage.Cell.AudioOptions)
                    {
                        if (!value.KeepOwnButtonFontSize.HasValue)
                            value.KeepOwnButtonFontSize = true;
                    }
                    table[j++] = value;
                }
            }
        }

        return table;
    }

    #endregion

    #region Functions related to Second and Channel 2 User Measurements

    /// <summary>
    /// Second-user measurement id: the id with "_D2" appended, for example "X" gives "X_D2"; null
    /// or empty input gives null.
    /// </summary>
    public static string GetUser2MeasurementId(string user1MeasurementId)
    {
        if (string.IsNullOrEmpty(user1MeasurementId))
            return null;

        return user1MeasurementId + "_D2";
    }

    /// <summary>
    /// Second-channel id: the id with "_CH2" appended; null or empty input gives null.
    /// </summary>
    protected static string GetChannel2MeasurementId(string user1MeasurementId)
    {
        if (string.IsNullOrEmpty(user1MeasurementId))
            return null;

        return user1MeasurementId + "_CH2";
    }


    /// <summary>
    /// Second-user id derived from graph 1's measurement; null when there is no graph 1.
    /// </summary>
    protected string User2PrimaryGraphMeasurementId
    {
        get { return setup.PrimaryGraph.Instance1 != null ? GetUser2MeasurementId(setup.PrimaryGraph.Instance1.MeasurementOfInterest) : null; }
    }

    /// <summary>
    /// Second-user id derived from bar graph 1's measurement, null when that is null or empty.
    /// </summary>
    protected string User2PrimaryBarGraphMeasurementId
    {
        get { return GetUser2MeasurementId(setup.PrimaryGraph.BarGraph1Measurement); }
    }

    protected string Channel2PrimaryGraphMeasurementId
    {
        get { return setup.PrimaryGraph.Instance1 != null ? GetChannel2MeasurementId(setup.PrimaryGraph.Instance1.MeasurementOfInterest) : null; }
    }

    protected string Channel2PrimaryBarGraphMeasurementId
    {
        get { return GetChannel2MeasurementId(setup.PrimaryGraph.BarGraph1Measurement); }
    }

    /// <summary>
    /// True only when graph 1 exists, can run, and plots the second-user variant of its own
    /// measurement.
    /// </summary>
    protected static bool IsTwoUserSetup(Setup setup)
    {
        if (setup.PrimaryGraph.Instance1 == null || !setup.PrimaryGraph.Instance1.CanRun)
            return false;

        var measurements = setup.PrimaryGraph.Instance1.PlottedMeasurements;
        var otherUser    = GetUser2MeasurementId(setup.PrimaryGraph.Instance1.MeasurementOfInterest);

        foreach (var measurement in measurements)
        {
            if (measurement == otherUser)
                return true;
        }

        return false;
    }

    /// <summary>
    /// True when graph 1 can run and the second-channel variant of its measurement is plotted on
    /// graph 1, or on graph 2 when that exists and can run.
    /// </summary>
    protected static bool IsTwoChannelSetup(Setup setup)
    {
        if (setup.PrimaryGraph.Instance1 == null || !setup.PrimaryGraph.Instance1.CanRun)
            return false;

        var measurements = setup.PrimaryGraph.Instance1.PlottedMeasurements;
        var otherChannel = GetChannel2MeasurementId(setup.PrimaryGraph.Instance1.MeasurementOfInterest);

        foreach (var measurement in measurements)
        {
            if (measurement == otherChannel)
                return true;
        }

        if (setup.PrimaryGraph.Instance2 != null       &&
            setup.PrimaryGraph.Instance2.CanRun)
        {
            measurements = setup.PrimaryGraph.Instance2.PlottedMeasurements;

            foreach (var measurement in measurements)
            {
                if (measurement == otherChannel)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Prunes and fills the setup's table cells in place. Playback removes the editable, baseline
    /// and audio cells; a single-user, single-channel setup removes User 2 cells; no second graph
    /// removes the User 2 starting, target and baseline cells. Remaining entries with a null view
    /// get a labelled DisplayCell.
    /// </summary>
    static void AddMissingTableCells(Setup setup)
    {
        if (setup.PrimaryGraph.Instance1 == null)
            return;

        if (setup.TableCells == null)
            return;

        var twoUsers     = IsTwoUserSetup(setup);
        var twoChannels  = IsTwoChannelSetup(setup);
        // Labels read prefix, kind, name, units; for name "N", units "u" and two users the
        // starting cell is titled "User 1 Starting N, u".
        var name         = setup.MeasurementClassUserFriendlyName ?? string.Empty;
        // Units are preceded by ", " only when present, so no trailing comma appears without
        // units.
        var units        = string.IsNullOrEmpty(setup.MeasurementClassUnits) ? string.Empty : ", " + setup.MeasurementClassUnits;
        var prefix1      = string.Empty;
        var prefix2      = string.Empty;

        if (twoUsers)
        {
            prefix1 = "User 1 ";
            prefix2 = "User 2 ";
        }
        else if (twoChannels)
        {
            prefix1 = "Channel 1 ";
            prefix2 = "Channel 2 ";
        }

        var audioOptionsTitle = string.Empty;

        // Every enum member is checked, and removals apply only to keys that were in the
        // dictionary.
        foreach (Cell cell in Enum.GetValues(typeof(Cell)))
        {
            if (setup.PlaybackDataProvider != null)
            {
                if (cell == Cell.User1Starting || cell == Cell.User2Starting || cell == Cell.User1Baseline || cell == Cell.User2Baseline ||
                    cell == Cell.User1Target   || cell == Cell.User2Target   || cell == Cell.AudioOptions)
                {
                    setup.TableCells.Remove(cell);
                    continue;
                }
            }

            if (!twoUsers && !twoChannels)
            {
                if (cell == Cell.User2Average || cell == Cell.User2Current || cell == Cell.User2Starting || cell == Cell.User2Target ||
                    cell == Cell.User2Baseline || cell == Cell.User2Max    || cell == Cell.User2Min      || cell == Cell.User2PercentTarget)
                {
                    setup.TableCells.Remove(cell);
                    continue;
                }
            }

            if (setup.PrimaryGraph.Instance2 == null)
            {
                if (cell == Cell.User2Starting || cell == Cell.User2Target || cell == Cell.User2Baseline)
                {
                    setup.TableCells.Remove(cell);
                    continue;
                }
            }

            GraphTrainingPioneerGraphManager.Setup.TableCell tableCell;

            // Only cells the caller put in the dictionary get a view, and a view the caller
            // supplied is kept.
            if (setup.TableCells.TryGetValue(cell, out tableCell) && tableCell.View == null)
            {
                switch (cell)
                {
                    case Cell.User1Starting:
                        // Editable level cells carry an "Autorange" button, which
                        // OnCellButtonClicked maps to recalibration.
                        tableCell.View = new DisplayCell(prefix1 + "Starting " + name + units, "Autorange", DisplayCell.Flags.EditableNumericOnly);
                        break;
                    case Cell.User2Starting:
                        tableCell.View = new DisplayCell(prefix2 + "Starting " + name + units, "Autorange", DisplayCell.Flags.EditableNumericOnly);
                        break;
                    case Cell.User1Max:
                        tableCell.View = new DisplayCell(prefix1 + "Max " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User2Max:
                        tableCell.View = new DisplayCell(prefix2 + "Max " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User1Baseline:
                        tableCell.View = new DisplayCell(prefix1 + "Baseline " + name + units, "Recalibrate", DisplayCell.Flags.None);
                        break;
                    case Cell.User2Baseline:
                        tableCell.View = new DisplayCell(prefix2 + "Baseline " + name + units, "Recalibrate", DisplayCell.Flags.None);
                        break;
                    case Cell.User1Target:
                        tableCell.View = new DisplayCell(prefix1 + "Target " + name + units, "Autorange", DisplayCell.Flags.EditableNumericOnly);
                        break;
                    case Cell.User2Target:
                        tableCell.View = new DisplayCell(prefix2 + "Target " + name + units, "Autorange", DisplayCell.Flags.EditableNumericOnly);
                        break;
                    case Cell.User1Min:
                        tableCell.View = new DisplayCell(prefix1 + "Min " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User2Min:
                        tableCell.View = new DisplayCell(prefix2 + "Min " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User1Current:
                        tableCell.View = new DisplayCell(prefix1 + "Current " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User2Current:
                        tableCell.View = new DisplayCell(prefix2 + "Current " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User1PercentTarget:
                        // Percent cells are labelled in percent regardless of the measurement
                        // units.
                        tableCell.View = new DisplayCell(prefix1 + name + " % To Target, %", string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User2PercentTarget:
                        tableCell.View = new DisplayCell(prefix2 + name + " % To Target, %", string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User1Average:
                        tableCell.View = new DisplayCell(prefix1 + "Average " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.User2Average:
                        tableCell.View = new DisplayCell(prefix2 + "Average " + name + units, string.Empty, DisplayCell.Flags.ReserveSpaceForButton);
                        break;
                    case Cell.AudioOptions:
                        tableCell.View = new DisplayCell(audioOptionsTitle, "Audio Options", DisplayCell.Flags.ReserveSpaceForValue);
                        break;
                }

                // The entry with its new view is stored back into the dictionary.
                if (tableCell.View != null)
                    setup.TableCells[cell] = tableCell;
            }
        }
    }
    #endregion Functions related to Second and Channel 2 User Measurements

    #region Visual Effects

    /// <summary>
    /// Setting animation on the page also sets it on the graph manager.
    /// </summary>
    public override bool Animated
    {
        get
        {
            return base.Animated;
        }
        set
        {
            base.Animated = value;

            GraphManager.Animated = value;
        }
    }

    /// <summary>
    /// The page's right padding is taken from the graph manager.
    /// </summary>
    public override float RightPadding
    {
        get
        {
            return GraphManager.RightPadding;
        }
    }
   
    #endregion Visual Effects

    #region Enablement

    /// <summary>
    /// On a real change, swaps the dialog visibility with the stored flag, so disabling hides an
    /// open dialog and enabling brings it back, then sets graphs and all table views, the audio
    /// cell included, to the new state. The getter is not overridden.
    /// </summary>
    public override bool Enabled
    {
        set
        {
            if (base.Enabled != value)
            {
                var temp = audioOptionsDlg.Visible;
                audioOptionsDlg.Visible = audioOptionsDlgVisible;
                audioOptionsDlgVisible  = temp;

                GraphManager.GraphsEnabled = value;

                var localSetup = GraphManager.CurrentSetup;

                if (localSetup.Table != null)
                {
                    for (int i = 0; i < localSetup.Table.Length; ++i)
                    {
                        if (localSetup.Table[i].View != null)
                        {
                            localSetup.Table[i].View.Active = value;
                        }
                    }
                }
            }
            base.Enabled = value;
        }
    }

    #endregion Enablement

    #region Camera Depth Control

    /// <summary>
    /// Camera depth is passed on to the manager so graph cameras follow the page.
    /// </summary>
    public override float CameraDepth
    {
        get
        {
            return base.CameraDepth;
        }

        set
        {
            base.CameraDepth = value;

            GraphManager.CameraDepth = value;
        }
    }

    /// <summary>
    /// GUI depth is passed on to the manager as well.
    /// </summary>
    public override int GUIDepth
    {
        get
        {
            return base.GUIDepth;
        }

        set
        {
            base.GUIDepth = value;

            GraphManager.GUIDepth = value;
        }
    }

    #endregion Camera Depth Control

    #region Functions related to Playback position change

    /// <summary>
    /// Moves the playback timer to a position and reloads readings. The position is clamped to the
    /// first and last time stamps; with stamps from 0 to 120, a request for 130 becomes 120.
    /// Nothing happens with no stamps, or when the time is approximately unchanged and force is
    /// false.
    /// </summary>
    void OnPlaybackPositionChange(float currentTime, bool force = false)
    {
        if (setup.PlaybackDataProvider.TimeStamps.Count == 0)
            return;

        // Do not use a time stamp out of bounds
        var minTimeStamp = setup.PlaybackDataProvider.TimeStamps[0];
        var maxTimeStamp = setup.PlaybackDataProvider.TimeStamps[setup.PlaybackDataProvider.TimeStamps.Count - 1];

        if (currentTime < minTimeStamp)
            currentTime = minTimeStamp;
        else if (currentTime > maxTimeStamp)
            currentTime = maxTimeStamp;

        if (force || !Mathf.Approximately(currentTime, PlaybackTimer.Time))
        {
            // Start on the timer may unpause it, so the earlier pause state is restored after the
            // move.
            var paused = PlaybackTimer.IsPaused;
            PlaybackTimer.Start(currentTime);
            if (paused)
                PlaybackTimer.Pause();
            UpdateReadings();
        }
    }

    /// <summary>
    /// Event handler for position changes reported by the control; it does not force a reload.
    /// </summary>
    void OnPlaybackPositionChange(ISessionPlaybackControl playbackControl)
    {
        OnPlaybackPositionChange(playbackControl.PlaybackPosition);
    }

    /// <summary>
    /// Pausing the control pauses the timer; unpausing resumes it only if the page itself is not
    /// paused.
    /// </summary>
    void OnPlaybackPauseStateChange(ISessionPlaybackControl playbackControl)
    {
        if (playbackControl.IsPlaybackPaused)
        {
            PlaybackTimer.Pause();
        }
        else
        {
            if (!isPaused)
                PlaybackTimer.Resume();
        }
    }

    #endregion Functions related to Playback position change

    #region Virtual Functions to update displayed values

    /// <summary>
    /// Paused when the page was paused or when an attached playback control is paused.
    /// </summary>
    public bool IsPaused
    {
        get { return isPaused || (setup.PlaybackControl != null && setup.PlaybackControl.IsPlaybackPaused); }
    }

    /// <summary>
    /// Reads current values for the secondary bar graph, the primary graph cells and both primary
    /// bar graphs, taken from the playback provider at the timer's time in playback mode or from
    /// device data channels in live mode.
    /// </summary>
    void UpdateReadings()
    {
        // Update Secondary Bar Graph
        {
            if (!string.IsNullOrEmpty(setup.SecondaryBarGraphMeasurement) && setup.SecondaryBarGraphAction != null)
            {
                // Playback values come with a flag telling whether a fallback value was returned
                // instead of a sample at that time.
                if (setup.PlaybackDataProvider != null)
                {
                    bool fallbackValueReturned;
                    var value = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, setup.SecondaryBarGraphMeasurement, PlaybackTimer.Time, out fallbackValueReturned);
                    var range = setup.PlaybackDataProvider.GetMeasurementRange(setup.SecondaryBarGraphMeasurement);

                    if (value.IsSet)
                    {
                        setup.SecondaryBarGraphAction(range.InverseLerp(value.Get(0.0f)), fallbackValueReturned);
                    }
                    else
                    {
                        // A missing value reaches the bar graph as NaN with the error flag set.
                        setup.SecondaryBarGraphAction(float.NaN, true);
                    }
                }
                else
                {
                    var measurement = setup.GenericDevice.MeasurementRegistry.FindMeasurement(setup.SecondaryBarGraphMeasurement);
                    var channel     = setup.GenericDevice.GetDataChannel(setup.SecondaryBarGraphMeasurement);

                    if (measurement != null && channel != null)
                    {
                        if (channel.Value.IsSet)
                        {
                            setup.SecondaryBarGraphAction(measurement.Range.InverseLerp(channel.Value.Get(0.0f)), false);
                        }
                        else
                        {
                            setup.SecondaryBarGraphAction(float.NaN, true);
                        }
                    }
                    else
                    {
                        setup.SecondaryBarGraphAction(float.NaN, true);
                    }
                }
            }
        }

        // Update Primary Graph
        {
            if (setup.PrimaryGraph.Instance1 != null)
            {
                {
                    DataChannelValue value = default(DataChannelValue);
                    bool fallbackValueReturned = false;

                    if (setup.PlaybackDataProvider != null)
                    {
                        value = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, setup.PrimaryGraph.Instance1.MeasurementOfInterest, PlaybackTimer.Time, out fallbackValueReturned);
                    }
                    else
                    {
                        var channel = setup.GenericDevice.GetDataChannel(setup.PrimaryGraph.Instance1.MeasurementOfInterest);

                        if (channel != null)
                            value = channel.Value;
                    }

                    PerformAction(Cell.User1Current, (c) =>
                                                        {
                                                            if (value.IsSet)
                                                                c.Value = value.Get(0.0f).ToString("F" + setup.CellValueNumberDecimalPlaces.ToString());
                                                            // When no value is set the old text is kept and
                                                            // dimmed to half opacity; a fallback value is also
                                                            // dimmed.
                                                            c.ValueOpacity = value.IsSet && !fallbackValueReturned ? 1.0f : 0.5f;
                                                        });
                }

                // Update User 2 Measurement
                {
                    // The User2Current cell shows the second-user measurement when it has a value
                    // and otherwise tries the second-channel measurement.
                    var validUser2 = User2PrimaryGraphMeasurementId;
                    var validChannel2 = Channel2PrimaryGraphMeasurementId;
                    var tryChannel2 = true;
                    var fallbackValueReturned = false;
                    DataChannelValue value = default(DataChannelValue);

                    if (!string.IsNullOrEmpty(validUser2))
                    {
                        if (setup.PlaybackDataProvider != null)
                        {
                            value = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, validUser2, PlaybackTimer.Time, out fallbackValueReturned);
                        }
                        else
                        {
                            var channel = setup.GenericDevice.GetDataChannel(validUser2);

                            if (channel != null)
                                value = channel.Value;
                        }


                        if (value.IsSet)
                        {
                            PerformAction(Cell.User2Current, (c) =>
                                {
                                    c.Value              = value.Get(0.0f).ToString("F" + setup.CellValueNumberDecimalPlaces.ToString());
                                    c.ValueOpacity       = fallbackValueReturned ? 0.5f : 1.0f;
                                });

                            tryChannel2 = false;
                        }
                        else
                        {
                            PerformAction(Cell.User2Current, (c) =>
                                {
                                    c.ValueOpacity       = 0.5f;
                                });
                        }
                    }

                    // The fallback flag is cleared so the second-channel attempt does not inherit
                    // the second-user result.
                    fallbackValueReturned = false;

                    if (tryChannel2)
                    {
                        if (!string.IsNullOrEmpty(validChannel2))
                        {
                            if (setup.PlaybackDataProvider != null)
                            {
                                value = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, validChannel2, PlaybackTimer.Time, out fallbackValueReturned);
                            }
                            else
                            {
                                var channel = setup.GenericDevice.GetDataChannel(validChannel2);
                                if (channel != null)
                                    value = channel.Value;
                            }

                            if (value.IsSet)
                            {
                                PerformAction(Cell.User2Current, (c) =>
                                    {
                                        c.Value        = value.Get(0.0f).ToString("F" + setup.CellValueNumberDecimalPlaces.ToString());
                                        c.ValueOpacity = fallbackValueReturned ? 0.5f : 1.0f;
                                    });

                                tryChannel2 = false;
                            }
                            else
                            {
                                PerformAction(Cell.User2Current, (c) =>
                                    {
                                        c.ValueOpacity = 0.5f;
                                    });
                            }
                        }
                    }
                }
            }
        }

        // Update Bar Graph 1
        if (!string.IsNullOrEmpty(setup.PrimaryGraph.BarGraph1Measurement) && setup.PrimaryGraph.BarGraph1Action != null)
        {
            // Bar graph 1 feeds both its action and the User1PercentTarget cell.
            var value                 = default(DataChannelValue);
            var measureRange          = default(Range);
            bool fallbackValueReturned = false;

            if (setup.PlaybackDataProvider != null)
            {
                value          = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, setup.PrimaryGraph.BarGraph1Measurement, PlaybackTimer.Time, out fallbackValueReturned);
                measureRange   = setup.PlaybackDataProvider.GetMeasurementRange(setup.PrimaryGraph.BarGraph1Measurement);
            }
            else
            {
                var measurement = setup.GenericDevice.MeasurementRegistry.FindMeasurement(setup.PrimaryGraph.BarGraph1Measurement);
                var channel     = setup.GenericDevice.GetDataChannel(setup.PrimaryGraph.BarGraph1Measurement);

                if (measurement != null && channel != null)
                {
                    value        = channel.Value;
                    measureRange = measurement.Range;
                }
            }

            if (value.IsSet)
            {
                var rangedValue = measureRange.InverseLerp(value.Get(0.0f));

                PerformAction(Cell.User1PercentTarget, (c) =>
                    {
                        // The ranged value is scaled and truncated, so 0.376 is shown as 37.
                        c.Value        = ((int)(rangedValue * 100.0f)).ToString();
                        c.ValueOpacity = fallbackValueReturned ? 0.5f : 1.0f;
                    });

                setup.PrimaryGraph.BarGraph1Action(rangedValue, fallbackValueReturned);
            }
            else
            {
                PerformAction(Cell.User1PercentTarget, (c) =>
                    {
                        c.ValueOpacity = 0.5f;
                    });

                setup.PrimaryGraph.BarGraph1Action(float.NaN, true);
            }

            // Update User 2 Measurement
            {
                // Second-user and second-channel values only update the User2PercentTarget cell,
                // using the same user-then-channel order as the current value cell; no bar graph
                // action is called for them.
                var validUser2     = User2PrimaryBarGraphMeasurementId;
                var validChannel2  = Channel2PrimaryBarGraphMeasurementId;
                var tryChannel2    = true;
                fallbackValueReturned = false;

                if (!string.IsNullOrEmpty(validUser2))
                {
                    if (setup.PlaybackDataProvider != null)
                    {
                        value        = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, validUser2, PlaybackTimer.Time, out fallbackValueReturned);
                        measureRange = setup.PlaybackDataProvider.GetMeasurementRange(validUser2);
                    }
                    else
                    {
                        var measurement = setup.GenericDevice.MeasurementRegistry.FindMeasurement(validUser2);
                        var channel     = setup.GenericDevice.GetDataChannel(validUser2);

                        // A missing measurement or channel resets value and range, so a value from
                        // bar graph 1 is not reused for User 2.
                        if (measurement != null && channel != null)
                        {
                            value        = channel.Value;
                            measureRange = measurement.Range;
                        }
                        else
                        {
                            value        = default(DataChannelValue);
                            measureRange = default(Range);
                        }
                    }

                    if (value.IsSet)
                    {
                        var rangedValue = measureRange.InverseLerp(value.Get(0.0f));

                        PerformAction(Cell.User2PercentTarget, (c) =>
                            {
                                c.Value        = ((int)(rangedValue * 100.0f)).ToString();
                                c.ValueOpacity = fallbackValueReturned ? 0.5f : 1.0f;
                            });

                        tryChannel2    = false;
                    }
                    else
                    {
                        PerformAction(Cell.User2PercentTarget, (c) =>
                            {
                                c.ValueOpacity       = 0.5f;
                            });
                    }
                }

                fallbackValueReturned = false;

                if (tryChannel2)
                {
                    if (!string.IsNullOrEmpty(validChannel2))
                    {
                        if (setup.PlaybackDataProvider != null)
                        {
                            value        = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, validChannel2, PlaybackTimer.Time, out fallbackValueReturned);
                            measureRange = setup.PlaybackDataProvider.GetMeasurementRange(validChannel2);
                        }
                        else
                        {
                            var measurement = setup.GenericDevice.MeasurementRegistry.FindMeasurement(validChannel2);
                            var channel     = setup.GenericDevice.GetDataChannel(validChannel2);

                            if (measurement != null && channel != null)
                            {
                                value        = channel.Value;
                                measureRange = measurement.Range;
                            }
                            else
                            {
                                value        = default(DataChannelValue);
                                measureRange = default(Range);
                            }
                        }

                        if (value.IsSet)
                        {
                            var rangedValue = measureRange.InverseLerp(value.Get(0.0f));

                            PerformAction(Cell.User2PercentTarget, (c) =>
                                {
                                    c.Value        = ((int)(rangedValue * 100.0f)).ToString();
                                    c.ValueOpacity = fallbackValueReturned ? 0.5f : 1.0f;
                                });

                            tryChannel2    = false;
                        }
                        else
                        {
                            PerformAction(Cell.User2PercentTarget, (c) =>
                                {
                                    c.ValueOpacity       = 0.5f;
                                });
                        }
                    }
                }
            }
        }

        // Update Bar Graph 2
        if (!string.IsNullOrEmpty(setup.PrimaryGraph.BarGraph2Measurement) && setup.PrimaryGraph.BarGraph2Action != null)
        {
            // Bar graph 2 drives only its action; it has no table cell.
            var dataChannelValue      = default(DataChannelValue);
            var measureRange          = default(Range);
            bool fallbackValueReturned = false;

            if (setup.PlaybackDataProvider != null)
            {
                dataChannelValue         = LineGraphTraining.GetScalarDataChannelValue(setup.PlaybackDataProvider, setup.PrimaryGraph.BarGraph2Measurement, PlaybackTimer.Time, out fallbackValueReturned);
                measureRange          = setup.PlaybackDataProvider.GetMeasurementRange(setup.PrimaryGraph.BarGraph2Measurement);
            }
            else
            {
                var measurement      = setup.GenericDevice.MeasurementRegistry.FindMeasurement(setup.PrimaryGraph.BarGraph2Measurement);
                var channel          = setup.GenericDevice.GetDataChannel(setup.PrimaryGraph.BarGraph2Measurement);
                if (measurement != null && channel != null)
                {
                    dataChannelValue     = channel.Value;
                    measureRange         = measurement.Range;
                }
            }

            if (dataChannelValue.IsSet)
            {
                var rangedValue = measureRange.InverseLerp(dataChannelValue.Get(0.0f));

                setup.PrimaryGraph.BarGraph2Action(rangedValue, fallbackValueReturned);
            }
            else
            {
                setup.PrimaryGraph.BarGraph2Action(float.NaN, true);
            }
        }
    }

    #endregion

    #region Extending Data Providers

    /// <summary>
    /// When the skin conductance multiplier is not 1, wraps the provider in a decorator that
    /// overrides the two listed measurement channels with scaled values and scaled range bounds. A
    /// multiplier of 2 turns 3.5 into 7 and a 0 to 10 range into 0 to 20. Returns the original
    /// provider when nothing is overridden, and null for a null provider.
    /// </summary>
    public static ISessionPlaybackDataProvider ExtendSessionPlaybackDataProvider(ISessionPlaybackDataProvider playbackDataProvider, SVSession session = null)
    {
        if (playbackDataProvider == null)
            return null;

        SessionPlaybackDataProviderDecorator decorator = null;

        var multiplier = SVClient.SkinConductanceValueMultiplier;

        if (multiplier != 1.0f)
        {
            var measurementIds = new[]
                {
                    "WDSCL",
                    "SCL_ABS_DIFF_FROM_AVG"
                };

            for (int i = 0; i < measurementIds.Length; i++)
            {
                var channel = playbackDataProvider.GetScalarDataChannel(measurementIds[i]);

                if (channel != null)
                {
                    // A channel the session marks as arbitrary units is left unscaled; with no
                    // session an error is logged and the channel is scaled anyway.
                    if (session != null)
                    {
                        SVSession.ScalarMeasurement measurement;
                        session.TryGetMeasurement(measurementIds[i], out measurement);

                        if (measurement.ArbitraryUnits)
                            continue;
                    }
                    else
                    {
                        Debug.LogError("Session is null");
                    }

                    DataChannelValue[] tempValues = null;
                    // Only set values are scaled and keep their error flag; unset samples stay at
                    // the array's default value.
                    for (int j = 0; j < channel.NumValuesTotal; j++)
                    {
                        float timeStamp;
                        var value = channel.GetValue(j, out timeStamp);

                        if (value.IsSet)
                        {
                            if (tempValues == null)
                                tempValues = new DataChannelValue[channel.NumValuesTotal];
                            tempValues[j]         = (DataChannelValue)((value.Get(0.0f) * multiplier));
                            tempValues[j].IsError = value.IsError;
                        }
                    }

                    if (tempValues != null)
                    {
                        // One decorator is created on first need and shared by every overridden
                        // channel.
                        if (decorator == null)
                            decorator         = new SessionPlaybackDataProviderDecorator(playbackDataProvider);
                        var range         = playbackDataProvider.GetMeasurementRange(measurementIds[i]);
                        decorator.SetScalarDataChannelOverride(measurementIds[i], tempValues, range.Min * multiplier, range.Max * multiplier);
                    }
                }
            }
        }

        return decorator ?? playbackDataProvider;
    }

    #endregion

    #region FeedbackChannelNumbers

    /// <summary>
    /// Counts channel numbers of one measurement in the playback data. Each measurement id is
    /// passed to channel one's BuildMeasurementId overload with an out channel number, and it
    /// matches when the returned id equals channel one's id for measurementId. The collection is
    /// created on first match, and the count is the number of Add calls.
    /// </summary>
    public static int CollectFeedbackChannelNumbers<T>(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, ref T feedbackChannelNumbers)
        where T : class, ICollection<OneBasedFeedbackChannelNumber>, new()
    {
        if (playbackDataProvider == null)
            return 0;

        if (string.IsNullOrEmpty(measurementId))
            return 0;

        int num = 0;
        string measurementId1 = FeedbackChannelNumber.OneBased(1).BuildMeasurementId(measurementId);

        foreach (string allMeasurement in playbackDataProvider.AllMeasurements)
        {
            OneBasedFeedbackChannelNumber zeroBased;
            // The negated inequality is an equality test on the two ids.
            if (!(FeedbackChannelNumber.OneBased(1).BuildMeasurementId(allMeasurement, out zeroBased) != measurementId1))
            {
                if ((object)feedbackChannelNumbers == null)
                    feedbackChannelNumbers = new T();
                feedbackChannelNumbers.Add(zeroBased);
                ++num;
            }
        }

        return num;
    }

    /// <summary>
    /// Without a measurement filter, every measurement in the provider adds its channel number, so
    /// the result equals the number of measurements.
    /// </summary>
    public static int CollectFeedbackChannelNumbers<T>(ISessionPlaybackDataProvider playbackDataProvider, ref T feedbackChannelNumbers)
            where T : class, ICollection<OneBasedFeedbackChannelNumber>, new()
    {
        if (playbackDataProvider == null)
            return 0;

        int num = 0;

        foreach (string allMeasurement in playbackDataProvider.AllMeasurements)
        {
            OneBasedFeedbackChannelNumber zeroBased;
            FeedbackChannelNumber.OneBased(1).BuildMeasurementId(allMeasurement, out zeroBased);

            {
                if ((object)feedbackChannelNumbers == null)
                    feedbackChannelNumbers = new T();
                feedbackChannelNumbers.Add(zeroBased);
                ++num;
            }
        }

        return num;
    }

    /// <summary>
    /// List variant that keeps the list sorted and free of duplicates through BinarySearch. For [1,
    /// 3] and a new 2, BinarySearch returns the complement of 1, ~ turns it back into 1, and the
    /// list becomes [1, 2, 3]. Only inserted numbers are counted, and a list passed in must already
    /// be sorted.
    /// </summary>
    public static int CollectFeedbackChannelNumbers(ISessionPlaybackDataProvider playbackDataProvider, string measurementId, ref List<OneBasedFeedbackChannelNumber> feedbackChannelNumbers)
    {
        if (playbackDataProvider == null)
            return 0;

        if (string.IsNullOrEmpty(measurementId))
            return 0;

        int num = 0;
        string measurementId1 = FeedbackChannelNumber.OneBased(1).BuildMeasurementId(measurementId);

        foreach (string allMeasurement in playbackDataProvider.AllMeasurements)
        {
            OneBasedFeedbackChannelNumber zeroBased;
            if (!(FeedbackChannelNumber.OneBased(1).BuildMeasurementId(allMeasurement, out zeroBased) != measurementId1))
            {
                if (feedbackChannelNumbers == null)
                {
                    feedbackChannelNumbers = new List<OneBasedFeedbackChannelNumber>();
                    feedbackChannelNumbers.Add(zeroBased);
                    ++num;
                }
                else
                {
                    int index = feedbackChannelNumbers.BinarySearch(zeroBased);
                    if (index < 0)
                    {
                        index = ~index;
                        feedbackChannelNumbers.Insert(index, zeroBased);
                        ++num;
                    }
                }
            }
        }

        return num;
    }

    /// <summary>
    /// Same sorted, duplicate-free insertion as above, with no measurement filter.
    /// </summary>
    public static int CollectFeedbackChannelNumbers(ISessionPlaybackDataProvider playbackDataProvider, ref List<OneBasedFeedbackChannelNumber> feedbackChannelNumbers)
    {
        if (playbackDataProvider == null)
            return 0;

        int num = 0;

        foreach (string allMeasurement in playbackDataProvider.AllMeasurements)
        {
            OneBasedFeedbackChannelNumber zeroBased;
            FeedbackChannelNumber.OneBased(1).BuildMeasurementId(allMeasurement, out zeroBased);
            {
                if (feedbackChannelNumbers == null)
                {
                    feedbackChannelNumbers = new List<OneBasedFeedbackChannelNumber>();
                    feedbackChannelNumbers.Add(zeroBased);
                    ++num;
                }
                else
                {
                    int index = feedbackChannelNumbers.BinarySearch(zeroBased);
                    if (index < 0)
                    {
                        index = ~index;
                        feedbackChannelNumbers.Insert(index, zeroBased);
                        ++num;
                    }
                }
            }
        }

        return num;
    }

    /// <summary>
    /// True only for a subclass of GraphTrainingPageBase that has ArbitraryFeedbackAttribute,
    /// inherited or its own, and no FeedbackChannelAttribute.
    /// </summary>
    public static bool PageUsesArbitraryFeedback(Type pageType)
    {
        if (pageType == null)
            return false;

        if (!pageType.IsSubclassOf(typeof(GraphTrainingPageBase)))
            return false;

        if (!Attribute.IsDefined(pageType, typeof(ArbitraryFeedbackAttribute), true))
            return false;

        FeedbackChannelAttribute[] customAttributes = (FeedbackChannelAttribute[])Attribute.GetCustomAttributes(pageType, typeof(FeedbackChannelAttribute), true);
        if (customAttributes.Length != 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// For arbitrary feedback pages every measurement's channel number is collected; otherwise the
    /// first PrimaryFeedbackChannelAttribute names the feedback class, whose AbsoluteMeasurementID,
    /// or else PrimaryMeasurementID, selects the measurement. Missing inputs, attribute or class
    /// give 0.
    /// </summary>
    public static int CollectPrimaryFeedbackChannelNumbersForPage<T>(Type pageType, ISessionPlaybackDataProvider playbackDataProvider, IFeedbackClassRegistry feedbackClassRegistry, ref T feedbackChannelNumbers)
        where T : class, ICollection<OneBasedFeedbackChannelNumber>, new()
    {
        if (playbackDataProvider == null)
            return 0;

        if (PageUsesArbitraryFeedback(pageType))
            return CollectFeedbackChannelNumbers(playbackDataProvider, ref feedbackChannelNumbers);

        if (feedbackClassRegistry == null)
            return 0;

        if (pageType == null)
            return 0;

        if (!pageType.IsSubclassOf(typeof(GraphTrainingPageBase)))
            return 0;

        PrimaryFeedbackChannelAttribute[] customAttributes = (PrimaryFeedbackChannelAttribute[])Attribute.GetCustomAttributes(pageType, typeof(PrimaryFeedbackChannelAttribute), true);
        if (customAttributes.Length == 0)
            return 0;

        PrimaryFeedbackChannelAttribute channelAttribute = customAttributes[0];
        FeedbackClass feedbackClass = feedbackClassRegistry.FindFeedbackClass(channelAttribute.ClassName);
        if (feedbackClass == null)
            return 0;

        return CollectFeedbackChannelNumbers(playbackDataProvider, !string.IsNullOrEmpty(feedbackClass.AbsoluteMeasurementID) ? feedbackClass.AbsoluteMeasurementID : feedbackClass.PrimaryMeasurementID, ref feedbackChannelNumbers);
    }

    /// <summary>
    /// List variant of the method above, with the same checks, using the sorted insertion
    /// overloads.
    /// </summary>
    public static int CollectPrimaryFeedbackChannelNumbersForPage(Type pageType, ISessionPlaybackDataProvider playbackDataProvider, IFeedbackClassRegistry feedbackClassRegistry, ref List<OneBasedFeedbackChannelNumber> feedbackChannelNumbers)
    {
        if (playbackDataProvider == null)
            return 0;

        if (PageUsesArbitraryFeedback(pageType))
            return CollectFeedbackChannelNumbers(playbackDataProvider, ref feedbackChannelNumbers);

        if (feedbackClassRegistry == null)
            return 0;

        if (pageType == null)
            return 0;

        if (!pageType.IsSubclassOf(typeof(GraphTrainingPageBase)))
            return 0;

        PrimaryFeedbackChannelAttribute[] customAttributes = (PrimaryFeedbackChannelAttribute[])Attribute.GetCustomAttributes(pageType, typeof(PrimaryFeedbackChannelAttribute), true);
        if (customAttributes.Length == 0)
            return 0;

        PrimaryFeedbackChannelAttribute channelAttribute = customAttributes[0];
        FeedbackClass feedbackClass = feedbackClassRegistry.FindFeedbackClass(channelAttribute.ClassName);
        if (feedbackClass == null)
            return 0;

        return CollectFeedbackChannelNumbers(playbackDataProvider, !string.IsNullOrEmpty(feedbackClass.AbsoluteMeasurementID) ? feedbackClass.AbsoluteMeasurementID : feedbackClass.PrimaryMeasurementID, ref feedbackChannelNumbers);
    }

    /// <summary>
    /// Checks the page's single channel count condition. Without a manager or registry it throws
    /// ArgumentException, and more than one attribute throws InvalidOperationException. No
    /// attribute matches. An unknown or inactive class is tested as zero channels, playback data by
    /// its distinct channel numbers, and otherwise the class's ChannelCount is used.
    /// </summary>
    public static bool FeedbackChannelCountConditionIsMatched(Type pageType, IFeedbackActivationManager activationManager, ISessionPlaybackDataProvider playbackDataProvider = null)
    {
        if (activationManager == null || activationManager.FeedbackClassRegistry == null)
            throw new ArgumentException();
        FeedbackChannelCountConditionAttribute[] customAttributes = (FeedbackChannelCountConditionAttribute[])Attribute.GetCustomAttributes(pageType, typeof(FeedbackChannelCountConditionAttribute), true);
        if (customAttributes.Length == 0)
            return true;
        if (customAttributes.Length != 1)
            throw new InvalidOperationException();

        FeedbackChannelCountConditionAttribute channelCountConditionAttribute = customAttributes[0];
        FeedbackClass feedbackClass = activationManager.FeedbackClassRegistry.FindFeedbackClass(channelCountConditionAttribute.ClassName);
        if (feedbackClass == null || !activationManager.IsFeedbackClassActive(feedbackClass.Name))
        {
            return channelCountConditionAttribute.ChannelCountCondition.IsMatchedBy(0);
        }
        if (playbackDataProvider != null)
        {
            // A HashSet counts each channel number once, so Count is the number of distinct
            // channels found.
            HashSet<OneBasedFeedbackChannelNumber> feedbackChannelNumbers = null;
            CollectFeedbackChannelNumbers(playbackDataProvider, !string.IsNullOrEmpty(feedbackClass.AbsoluteMeasurementID) ? feedbackClass.AbsoluteMeasurementID : feedbackClass.PrimaryMeasurementID, ref feedbackChannelNumbers);
            if (feedbackChannelNumbers == null)
                return channelCountConditionAttribute.ChannelCountCondition.IsMatchedBy(0);
            return channelCountConditionAttribute.ChannelCountCondition.IsMatchedBy(feedbackChannelNumbers.Count);
        }

        return channelCountConditionAttribute.ChannelCountCondition.IsMatchedBy(feedbackClass.ChannelCount);
    }

    /// <summary>
    /// Decides whether a page must be left out of session review: a null type is excluded and a
    /// page without FeedbackChannelAttribute is kept. Each required channel needs a known class and
    /// a data channel in the playback provider; the first missing one excludes the page.
    /// </summary>
    public static bool PageNeedsExcludingFromAdvancedGraphingSessionReview(Type pageType, ISessionPlaybackDataProvider playbackDataProvider, IFeedbackClassRegistry feedbackClassRegistry)
    {
        if (pageType == null)
            return true;

        FeedbackChannelAttribute[] customAttributes = (FeedbackChannelAttribute[])Attribute.GetCustomAttributes(pageType, typeof(FeedbackChannelAttribute), true);
        if (customAttributes.Length == 0)
            return false;

        if (feedbackClassRegistry == null)
            throw new ArgumentException();

        if (playbackDataProvider == null)
            throw new ArgumentException();

        for (int index = 0; index < customAttributes.Length; ++index)
        {
            if (!customAttributes[index].Optional)
            {
                FeedbackClass feedbackClass = feedbackClassRegistry.FindFeedbackClass(customAttributes[index].ClassName);
                if (feedbackClass == null)
                    return true;
                // The attribute's ChannelNumber is read as zero-based and converted to the
                // one-based number that builds the measurement id.
                OneBasedFeedbackChannelNumber number = (OneBasedFeedbackChannelNumber)FeedbackChannelNumber.ZeroBased(customAttributes[index].ChannelNumber);
                string measurementId = number.BuildMeasurementId(!string.IsNullOrEmpty(feedbackClass.AbsoluteMeasurementID) ? feedbackClass.AbsoluteMeasurementID : feedbackClass.PrimaryMeasurementID);
                if (playbackDataProvider.GetScalarDataChannel(measurementId) == null)
                    return true;
            }
        }

        return false;
    }

    #endregion
}
