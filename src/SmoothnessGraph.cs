/*
 * Draws a line graph of the smoothness channel "WDHRVLFP". The base class calls
 * CheckGraphLineSegment for each segment, which colours the primary line by value along a
 * five-colour gradient. OnAwake sets the axes, and OnAfterAwake adds the line plus a second
 * "WDHRVLFP_D2" line when two users are detected, either from recorded data or from the live HRV
 * feedback class.
 */
using UnityEngine;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionPlayback;
using System;
using TeldeTix.Data;

public class SmoothnessGraph : AdvancedLineGraph
{
    #region Data

    /// <summary>
    /// Set by OnAfterAwake. It stays -1 until the primary line is added, so CheckGraphLineSegment
    /// matches no line before then.
    /// </summary>
    private int heartRateSmoothnessGraphLineIndex = -1;
    private int heartRateSmoothnessGraphLine2Index = -1;
    private static readonly Color[] smoothnessColors = new Color[]
    {
        new Color(0.984f, 0.082f, 0.066f, 1f),
        new Color(1f, 0.549f, 0f, 1f),
        new Color(0.004f, 0.431f, 0.996f, 1f),
        new Color(0.247f, 0.811f, 0.619f, 1f),
        new Color(0.082f, 0.76f, 0.204f, 1f)
    };

    #endregion

    #region Private Methods

    /// <summary>
    /// The value is clamped to 0 to 1 and interpolated between neighbouring colours spaced 0.25
    /// apart. For 0.6, floor is 2 and lower is 0.5, so it blends colours 2 and 3 at (0.6 - 0.5) × 4
    /// = 0.4. For 1.0, floor 4 drops to 3 and the blend of 1 returns the last colour.
    /// </summary>
    private static Color GetColorForHRSmoothness(float rangedValue)
    {
        rangedValue = Mathf.Clamp01(rangedValue);

        Color c = Color.clear;

        float divisionInterval = 1f/ (smoothnessColors.Length - 1);

        int floor = Mathf.FloorToInt(rangedValue / divisionInterval);

        if (floor >= smoothnessColors.Length - 1)
        {
            --floor;
        }

        float lower = floor * divisionInterval;

        c = Color.Lerp(smoothnessColors[floor], smoothnessColors[floor + 1], ((rangedValue - lower) * (smoothnessColors.Length - 1)));

        return c;
    }

    #endregion

    #region Public Methods

    protected override void CheckGraphLineSegment(LineGraphTraining.CustomGraphLine graphLine, Vector2 point, ref Color segColor, ref bool error)
    {
        // Only change behavior if we are processing the primary smoothness line
        if (graphLine.Index != heartRateSmoothnessGraphLineIndex)
        {
            return;
        }

        // Clearing error makes each primary segment draw in the gradient colour.
        error = false;

        segColor = GetColorForHRSmoothness(point.y);
    }

    public static SmoothnessGraph Create(GameObject go, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl, LineGraphTraining.ConfigSettings config)
    {
        SmoothnessGraph graph = Create<SmoothnessGraph>(go, playbackDataProvider, playbackControl, config);

        return graph;
    }

    public static SmoothnessGraph Create(GameObject go, IDevice device)
    {
        SmoothnessGraph graph = Create<SmoothnessGraph>(go, device);

        return graph;
    }

    #endregion


    #region Protected Methods

    protected override void OnAwake()
    {
        base.OnAwake();

        AxisMin = new Vector2(0f, 0f);

        AxisMax = new Vector2(120f, 1.15f);

        AxisLabelPrecision = new Vector2(2f, 2f);

        YAxisRangeMode = LineGraphTraining.AxisRangeMode.Auto;
    }

    protected override void OnAfterAwake()
    {
        base.OnAfterAwake();

        // Passed with each line as its no-data message. In live mode it becomes empty when the
        // client is absent, not connected, or has no "GP8" device.
        string whyNoData = "Smoothness Data Not Available With This Feedback";

        bool isTwoUsers = false;

        if (PlaybackDataProvider != null)
        {
            // In playback, two users are detected when the recorded second-user channel exists.
            isTwoUsers = PlaybackDataProvider.GetScalarDataChannel("WDHRVLFP_D2") != null;
        }
        else
        {
            if (SVClient.instance == null || !SVClient.instance.IsConnected() || !SVClient.instance.DeviceExists("GP8"))
            {
                whyNoData = "";
            }

            isTwoUsers = IsTwoUsersMode();
        }

        Color legendColor = ColorScheme.PrimaryUserLineColor;
        legendColor.a = 0.5f;

        var graphLineConfig = new LineGraphTraining.GraphLine.ConfigSettings()
        {
            LineWidth = 3,
            DisabledLineTintColor = DisabledGUITintColor,
            LegendColor = legendColor
        };

        var newLine = DoAddLine("WDHRVLFP", whyNoData, graphLineConfig);

        heartRateSmoothnessGraphLineIndex = newLine.Index;

        if (isTwoUsers)
        {
            // The second line uses the secondary user colour, with a legend at half alpha and
            // labelled "User 2".
            graphLineConfig.LineColor = ColorScheme.SecondaryUserLineColor;
            legendColor = graphLineConfig.LineColor;
            legendColor.a = 0.5f;
            graphLineConfig.LegendColor = legendColor;
            graphLineConfig.LegendText = "User 2";

            newLine = DoAddLine("WDHRVLFP_D2", whyNoData, graphLineConfig);

            heartRateSmoothnessGraphLine2Index = newLine.Index;
        }
    }

    /// <summary>
    /// Returns true if there are 2 people using HRV biofeedback.
    /// </summary>
    private bool IsTwoUsersMode()
    {
        // Two users are counted only when an active HRV feedback class reports more than one
        // channel.
        var HRV = SVClient.instance.FindFeedbackClass("HRV");

        bool isTwoUsers = false;

        if (HRV != null && SVClient.instance.IsFeedbackClassActive(HRV.Name))
        {
            if (HRV.ChannelCount > 1)
            {
                isTwoUsers = true;
            }
        }

        return isTwoUsers;
    }

    #endregion
}
