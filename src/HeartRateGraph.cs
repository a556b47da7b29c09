/*
 * Builds a heart rate line graph with one line, or two in two-user mode. It colours segments of
 * the first line with the error colour when the WDZ41 channel reads above zero. Both Create
 * overloads make a GameObject with an inert camera, let the base factory attach the graph in
 * playback or live device mode, and then call Initialize to pick channels and legend text.
 * CheckGraphLineSegment uses the line index that Initialize saves, so the second user's line keeps
 * its normal colour. OnAwake chooses a fixed or automatic y range.
 */
using TeldeTix;
using TeldeTix.Data;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionPlayback;

using System;
using UnityEngine;
using UnityEngine.UI;

public class HeartRateGraph : AdvancedLineGraph {

    /// <summary>
    /// Smooth must stay the first member, because Initialize tests (int)measurement == 0 to choose
    /// the WDHRS channels.
    /// </summary>
    public enum Measurement {
        Smooth,
        NonSmooth
    };

    /// <summary>
    /// Index of the line returned by the first DoAddLine in Initialize; it is -1 until then.
    /// </summary>
    private int heartRateGraphLineIndex = -1;

    protected override void CheckGraphLineSegment(LineGraphTraining.CustomGraphLine graphLine, Vector2 point, ref Color segColor, ref bool error)
    {
        if (graphLine.Index != heartRateGraphLineIndex) {
            
            // only checking heart rate graphline
            return;
        }
        // Each call first resets the outputs to a normal segment, so a missing or unset channel
        // leaves the line colour.
        error = false;
        segColor = graphLine.LineColor;

        if (GenericDevice != null) {
            
            IDataChannel dataChannel = GenericDevice.GetDataChannel("WDZ41");
            if (dataChannel == null || !dataChannel.Value.IsSet) {
                
                return;
            }

            // Live mode reads the device channel as it is now, while playback reads WDZ41 at the
            // segment's point.x. In both cases only a value above 0 flags the segment.
            if (dataChannel.Value.Get(0f) > 0) {

                error = true;
                segColor = ColorScheme.ErrorLineColor;
            }
        }
        else if (PlaybackDataProvider != null) {
            
            if (LineGraphTraining.GetScalarDataChannelValueStrict(PlaybackDataProvider,
                                                "WDZ41",
                                                point.x).Get(0f) > 0) {

                error = true;
                segColor = ColorScheme.ErrorLineColor;
            }
        }
    }
    
    protected override void OnAwake() {

        base.OnAwake();

        // Turn off autoscale function on the clinical version
        if (SVClient.instance != null && SVClient.instance.IsClinicalVersion) {
            // Clinical builds get a fixed range plus a toggle button. Other builds, including when
            // no client instance exists, auto-range.
            YAxisRangeMode = LineGraphTraining.AxisRangeMode.Fixed;
            HasToggleAutoRangeButton = true;
        }
        else {
            YAxisRangeMode = LineGraphTraining.AxisRangeMode.Auto;
        }
    }

    // Static method used to create this object
    // Used in Session Review
    public static HeartRateGraph Create(GameObject parent,
                                        string name,
                                        Measurement measurement,
                                        ISessionPlaybackDataProvider playbackDataProvider,
                                        ISessionPlaybackControl playbackControl,
                                        LineGraphTraining.ConfigSettings config,
                                        bool check2ndUser = false) {

        // Initialize runs after the base Create because it reads PlaybackDataProvider to choose
        // between playback and live setup.
        GameObject go = CreateGameObject(parent, name);
        HeartRateGraph graph = Create<HeartRateGraph>(go, playbackDataProvider, playbackControl, config);
        
        graph.Initialize(measurement, check2ndUser);

        return graph;
    }

    // Static method used to create this object, legacy sv-client version
    public static HeartRateGraph Create(GameObject parent,
                                        string name,
                                        Measurement measurement,
                                        IDevice device,
                                        bool check2ndUser = false) {

        GameObject go = CreateGameObject(parent, name);
        HeartRateGraph graph = Create<HeartRateGraph>(go, device);
        
        graph.Initialize(measurement, check2ndUser);

        return graph;
    }

    private static GameObject CreateGameObject(GameObject parent, string name) {

        GameObject go = new GameObject(name);

        if (parent != null) {
            go.transform.parent = parent.transform;
        }

        // Add a camera to work around Unity bug where EventSystem ignores events if there's no camera
        Camera camera = go.AddComponent<Camera>();
        
        if (camera != null) {
            // Clearing nothing and culling every layer keeps this camera from drawing anything or
            // wiping what other cameras render.
            camera.clearFlags = CameraClearFlags.Nothing;
            camera.cullingMask = 0;
        }

        return go;
    }

    // Add the graph lines for our legacy sv-client or Session Review version
    private void Initialize(Measurement measurement,
                            bool check2ndUser) {
        
        // In live mode this message is blanked when the client is missing, disconnected or has no
        // GP8 device.
        string msg = "Heart Rate Data Not Available With This Feedback";
        bool skinConductanceActive = false;
        
        if (PlaybackDataProvider != null) {
            
            // In playback mode look for the second user's data channel if 2 user mode is desired
            if (measurement == Measurement.Smooth &&
                check2ndUser) {
                    
                // In playback, the second line is added only for Smooth with check2ndUser, and
                // only if the recording holds WDHRS_D2.
                skinConductanceActive = PlaybackDataProvider.GetScalarDataChannel("WDHRS_D2") != null;
            }
        }
        else {
            if (SVClient.instance == null ||
                !SVClient.instance.IsConnected() ||
                !SVClient.instance.DeviceExists("GP8")) {
                    
                msg = "";
            }
            
            FeedbackClass heartRateClass = SVClient.instance.FindFeedbackClass("HRV");
            
            // In live mode the second line needs the "HRV" feedback class to be active with more
            // than one channel, again only for Smooth with check2ndUser.
            if (heartRateClass != null &&
                measurement == Measurement.Smooth &&
                check2ndUser &&
                SVClient.instance.IsFeedbackClassActive(heartRateClass.Name) &&
                heartRateClass.ChannelCount > 1) {
                    
                 skinConductanceActive = true;
            }
        }

        Color legendColor = ColorScheme.PrimaryUserLineColor;
        legendColor.a = 0.5f;

        LineGraphTraining.GraphLine.ConfigSettings config = new LineGraphTraining.GraphLine.ConfigSettings {
            LineWidth = 3,
            DisabledLineTintColor = DisabledGUITintColor,
            LegendColor = legendColor
        };

        // Legend labels are set only in two-user mode, so a single line carries no legend text.
        if (skinConductanceActive) {
            config.LegendText = "User 1";
        }

        LineGraphTraining.CustomGraphLine heartRateGraphLine = DoAddLine((int)measurement == 0 ?
                                                        "WDHRS" :
                                                        "WDHR",
                                                       msg,
                                                       config);

        heartRateGraphLineIndex = heartRateGraphLine.Index;

        if (skinConductanceActive) {
            
            // The same config is reused for the second line with the secondary colour, a
            // half-opacity legend and its own label. Measurement 0 maps to WDHRS_D2 and anything
            // else to WDHR_D2.
            config.LineColor = ColorScheme.SecondaryUserLineColor;
            config.LegendColor = new Color(config.LineColor.r,
                                           config.LineColor.g,
                                           config.LineColor.b,
                                           0.5f);

            config.LegendText = "User 2";

            DoAddLine((int)measurement == 0 ?
                       "WDHRS_D2" :
                       "WDHR_D2",
                      msg,
                      config);
        }
    }
}
