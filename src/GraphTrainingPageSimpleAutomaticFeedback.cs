/*
 * Builds a page of large auto-ranged graphs, one candidate per entry of configTypes, whose order
 * sets the graph order. The playback constructor drops lines not allowed for review and skips
 * configs left with none. The live constructor keeps a config only when one of its lines matches
 * the primary measurement of a loaded feedback-class channel, and preselects the graph of the
 * current feedback. Both end with Configure and PostInit, which may show a first-time message box;
 * that box is rendered on each GUI pass and hidden on Destroy. Selecting a live graph loads the
 * feedback channels whose primary measurements its lines plot.
 */
using System.Collections.Generic;
using TeldeTix.Extensions;

public class GraphTrainingPageSimpleAutomaticFeedback : GraphTrainingMultiGraphPage
{
    public GraphTrainingPageSimpleAutomaticFeedback(TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl, SVSession session) : base(playbackDataProvider)
    {
        // When no live sensor types are available the loop is skipped, and Configure receives a
        // null graph list.
        var liveSensorTypes = TeldeTix.Biofeedback.AvailableLiveSensorTypes.Collect(SVClient.instance);
        List<GraphSite> graphs = null;
        if (liveSensorTypes != TeldeTix.Biofeedback.AvailableLiveSensorTypes.None)
        {
            foreach (var type in configTypes)
            {
                var sensorConfig = MultiUserGraphConfig.Get(type).Value;
                // Lines are removed from the config in place, so an empty Lines array means
                // nothing is left to plot and the type is skipped.
                MultiLineGraph.RemoveGraphLinesNotAllowedForReview(ref sensorConfig, playbackDataProvider, liveSensorTypes);

                if (sensorConfig.Lines.Length == 0)
                {
                    continue;
                }

                sensorConfig.AllowComments = true;
                sensorConfig.HasToggleAutoRangeButton = false;
                sensorConfig.AutoAdjustsYAxisRange = false;
                sensorConfig.HasYAxisControls = false; // the custom toggle ylock button

                var graph = MultiLineGraph.Create(playbackDataProvider, playbackControl, sensorConfig);

                // A runnable graph is labelled two-user when any plotted measurement equals the
                // user-2 id of its measurement of interest.
                if (graph.CanRun)
                {
                    bool is2UserCapable = false;
                    foreach (var measurementId in graph.PlottedMeasurements)
                    {
                        if (measurementId == GraphTrainingPioneerPage.GetUser2MeasurementId(graph.MeasurementOfInterest))
                        {
                            is2UserCapable = true;
                            break;
                        }
                    }
                    if (is2UserCapable)
                        graph.LabelText += " - 2 User";
                }
                else
                {
                    // Only a non-runnable temperature graph is destroyed and skipped; non-runnable
                    // graphs of the other types are still added.
                    if (type == MultiUserGraphConfig.Type.TemperatureAutoSecondary)
                    {
                        UnityEngine.Object.Destroy(graph.gameObject);
                        continue;
                    }
                }

                // The list is created on first use, so it stays null when no graph qualifies.
                if (graphs == null)
                    graphs = new List<GraphSite>();
                graphs.Add(graph);
            }
        }
        Configure(new ConfigSettings(ConfigSettings.Default)
        {
            Graphs = graphs
        });
        PostInit();
    }
    /// <summary>
    /// Live constructor: every exit from the nested loops follows the first matching line, so each
    /// config type adds at most one graph.
    /// </summary>
    public GraphTrainingPageSimpleAutomaticFeedback()
    {
        var feedbackClassRegistry = SVClient.instance;
        var graphs = new List<GraphSite>();
        GraphSite defaultGraph = null;
        // Add all sensors that contain at least one feedback class the user has loaded & configured.
        foreach (var type in configTypes)
        {
            var sensorConfig = MultiUserGraphConfig.Get(type).Value;

            for (int iFc = 0; iFc < feedbackClassRegistry.FeedbackClassCount; iFc++)
            {
                bool foundThisGraph = false;
                var fc = feedbackClassRegistry.GetFeedbackClassAt(iFc);
                foreach (var channelNumber in fc.ChannelNumbers)
                {
                    var primaryMeasurementId = feedbackClassRegistry.GetPrimaryMeasurementId(new TeldeTix.FeedbackChannelHandle(fc.Name, channelNumber));
                    for (int iLine = 0; iLine < sensorConfig.Lines.Length; ++iLine)
                    {
                        if (sensorConfig.Lines[iLine].MeasurementId != primaryMeasurementId)
                            continue;

                        // These flags are set on the local config copy just before creating the
                        // graph for the match.
                        sensorConfig.AutoAddsPauseMarkers = true;
                        sensorConfig.HasToggleAutoRangeButton = false;
                        sensorConfig.AutoAdjustsYAxisRange = false;
                        sensorConfig.HasYAxisControls = false; // the custom toggle ylock button
                        // Live graphs read from the client's generic device rather than a playback
                        // provider.
                        var graph = MultiLineGraph.Create(SVClient.instance.GenericDevice, sensorConfig);
                        if (graph.CanRun)
                        {
                            bool is2UserCapable = false;
                            foreach (var measurementId in graph.PlottedMeasurements)
                            {
                                if (measurementId == GraphTrainingPioneerPage.GetUser2MeasurementId(graph.MeasurementOfInterest))
                                {
                                    is2UserCapable = true;
                                    break;
                                }
                            }
                            if (is2UserCapable)
                                graph.LabelText += " - 2 User";
                        }
                        else
                        {
                            if (type == MultiUserGraphConfig.Type.TemperatureAutoSecondary)
                            {
                                UnityEngine.Object.Destroy(graph.gameObject);
                                break;
                            }
                        }
                        // If graphs of several types match the current feedback, the one latest in
                        // configTypes becomes the default.
                        if (fc.Name == GraphTrainingLayout.CurrentFeedback)
                        {
                            defaultGraph = graph;
                        }
                        graphs.Add(graph);
                        foundThisGraph = true;
                        break;
                    }
                    if (foundThisGraph)
                        break;
                }

                if (foundThisGraph)
                    break;
            }
        }
        Configure(new ConfigSettings(ConfigSettings.Default)
        {
            Graphs = graphs
        });
        if (defaultGraph != null)
        {
            SelectGraph(defaultGraph);
        }
        PostInit();
    }
    /// <summary>
    /// In the home version the message is considered every time; otherwise only while the
    /// PlayerPrefs key is still 0. A positive user flag suppresses it, and outside the home version
    /// also sets the key to 1, e.g. non-home, key 0, flag 1 gives no message and key 1.
    /// </summary>
    private void PostInit()
    {
        bool showFirstTimeMessage = SVClient.instance.IsHomeVersion || (UnityEngine.PlayerPrefs.GetInt("FirstSimpleAutomaticFeedback", 0) == 0);
        if (showFirstTimeMessage && (ActiveUser.instance.GetUserFlag("FirstSimpleAutomaticFeedback") > 0))
        {
            showFirstTimeMessage = false;
            if (!SVClient.instance.IsHomeVersion)
                UnityEngine.PlayerPrefs.SetInt("FirstSimpleAutomaticFeedback", 1);  // mark it as a local preference only
        }
        if (showFirstTimeMessage)
        {
            string message = "This graphing screen shows a large graph of any automatically ranged measurement. You can change which measurement is displayed using the drop down above and to the right of the large graph.";
            // Kept in a field so PassOnGUIPage can render it and Destroy can hide it.
            firstTimeOpenAlert = new DialogWindowUtils.MessageBox(new DialogWindowUtils.MessageBoxParameters
            {
                Caption = "",
                Text = message,
                DialogWindowType = DialogWindow.Type.ShowAgainButtons,
                DialogWindowModalityClass = GUIUtilities.DialogWindowModalityClass.Low,
                Action = OnFirstTimeOpenAlertButtonClick
            });
            firstTimeOpenAlert.Show();
        }
    }
    /// <summary>
    /// Clearing the field stops rendering. Don't-show-again always sets the PlayerPrefs key, and in
    /// the home version, where PostInit ignores that key, also sets the user flag.
    /// </summary>
    void OnFirstTimeOpenAlertButtonClick(DialogWindow.ButtonType btn)
    {
        firstTimeOpenAlert = null;
        if (btn == DialogWindow.ButtonType.DontShowAgain)
        {
            if (SVClient.instance.IsHomeVersion)
                ActiveUser.instance.SetUserFlag("FirstSimpleAutomaticFeedback", 1);
            UnityEngine.PlayerPrefs.SetInt("FirstSimpleAutomaticFeedback", 1);
        }
    }
    /// <summary>
    /// The alert is rendered after the base page so it draws on top.
    /// </summary>
    protected override void PassOnGUIPage()
    {
        base.PassOnGUIPage();

        if (firstTimeOpenAlert != null)
        {
            firstTimeOpenAlert.Render();
        }
    }
    /// <summary>
    /// The alert is hidden before the graphs and the base page are torn down.
    /// </summary>
    public override void Destroy()
    {
        if (firstTimeOpenAlert != null)
        {
            firstTimeOpenAlert.Hide();
            firstTimeOpenAlert = null;
        }

        DestroyGraphs();
        base.Destroy();
    }
    /// <summary>
    /// The comment goes to every graph on the page that is a LineGraphTraining.
    /// </summary>
    public override void AddComment(string commentText)
    {
        ForEachGraph<LineGraphTraining>(g => g.AddComment(commentText));
    }

    /// <summary>
    /// Channel loading happens only for live, non-advanced, non-calibration use with a multi-line
    /// graph; any other case returns after the base handler.
    /// </summary>
    protected override void OnGraphSelected(GraphSite graph)
    {
        base.OnGraphSelected(graph);
        if (PlaybackDataProvider != null)
            return;

        if (SVClient.instance.mAdvancedGraphing || GraphTrainingLayout.instance.CalibrationScreenMode)
            return;

        var multiGraph = graph as MultiLineGraph;
        if (multiGraph == null)
            return;


        TeldeTix.FeedbackChannelHandleSet set = null;
        var feedbackClassRegistry = SVClient.instance;
        // For each line, the first feedback class, by index, with a channel whose primary
        // measurement matches contributes that channel. E.g. lines matching classes A and B yield
        // a set of both; lines with no match add nothing, and if none match nothing is loaded.
        for (int i = 0; i < multiGraph.Config.Lines.Length; ++i)
        {
            // Find the feedback class or channel with a primary measurement that matches the graph
            for (int iFc = 0; iFc < feedbackClassRegistry.FeedbackClassCount; iFc++)
            {
                bool foundThisGraph = false;
                var fc = feedbackClassRegistry.GetFeedbackClassAt(iFc);
                foreach (var channelNumber in fc.ChannelNumbers)
                {
                    var fch = new TeldeTix.FeedbackChannelHandle(fc.Name, channelNumber);
                    var primaryMeasurementId = feedbackClassRegistry.GetPrimaryMeasurementId(fch);
                    if (multiGraph.Config.Lines[i].MeasurementId != primaryMeasurementId)
                        continue;
                    if (set == null)
                    {
                        set = new TeldeTix.FeedbackChannelHandleSet(fch);
                    }
                    else
                    {
                        set.Add(fch);
                    }
                    foundThisGraph = true;
                    break;
                }
                if (foundThisGraph)
                    break;
            }
        }
        if (set != null)
        {
            SVClient.instance.LoadFeedbackChannelSet(set);
        }
    }

    /// <summary>
    /// Order here fixes the order in which graphs are created and listed.
    /// </summary>
    readonly static MultiUserGraphConfig.Type[] configTypes = new[] {
        MultiUserGraphConfig.Type.SCLAutoSecondary,
        MultiUserGraphConfig.Type.AverageHeartRateAutoSecondary,
        MultiUserGraphConfig.Type.BVPRangeAutoSecondary,
        MultiUserGraphConfig.Type.HeartRateRangeAutoSecondary,
        MultiUserGraphConfig.Type.SCLStabilityAutoSecondary,
        MultiUserGraphConfig.Type.SmoothnessAutoSecondary,
        MultiUserGraphConfig.Type.ValenceSecondary,
        MultiUserGraphConfig.Type.ArousalRelaxationSecondary,
        MultiUserGraphConfig.Type.ArousalActivationSecondary,
        MultiUserGraphConfig.Type.Relaxation,
        MultiUserGraphConfig.Type.SimpleHRV,
        MultiUserGraphConfig.Type.TemperatureAutoSecondary
    };
    /// <summary>
    /// Non-null only while the first-time alert is showing.
    /// </summary>
    DialogWindowUtils.MessageBox firstTimeOpenAlert;
}
