/*
 * Draws an accumulated-score line whose segments are coloured by the "WDHRVLFP" channel value. For
 * playback, Create first builds the whole score series from that channel and injects it through a
 * decorated provider as the MeasurementId channel. For a live device, Create passes the device
 * through unchanged. OnAfterAwake sets up the single line and fixed axes, and
 * CheckGraphLineSegment picks each segment's colour as it is drawn.
 */
using System;
using System.Collections.Generic;

using UnityEngine;


using TeldeTix.Biofeedback;
using TeldeTix.Data;
using TeldeTix.Project;
using TeldeTix.SessionPlayback;

using static LineGraphTraining;

public sealed class AccumulatedScoreGraph : AdvancedLineGraph
{
    // ----------------------------------------------------------------------------------------------

    #region AdvancedLineGraph Implementation and Setup

    public const string MeasurementId = "WDACSC";

    /// <summary>
    /// Five colour stops spaced evenly over 0..1, so adjacent stops are 0.25 apart.
    /// </summary>
    static readonly Color[] smoothnessColors = new Color[]
    {
        new Color( 251 / 255f, 21 / 255f, 17 / 255f ),
        new Color( 255 / 255f, 140 / 255f, 0 / 255f ),
        new Color( 1 / 255f, 110 / 255f, 254 / 255f ),
        new Color( 63 / 255f, 207 / 255f, 158 / 255f ),
        new Color( 21 / 255f, 194 / 255f, 52 / 255f )
    };

    static Color GetColorForHRSmoothness( float rangedValue )
    {
        rangedValue = Mathf.Clamp01( rangedValue );
        Color c = Color.clear;

        float step = 1f / ( smoothnessColors.Length - 1 );
        // Example: 0.6 gives startInd 2 and t = (0.6 - 0.5) * 4 = 0.4. A value of 1 floors to 4,
        // which has no next stop, so it is pulled back to 3 with t = 1, giving exactly the last
        // colour.
        int startInd = Mathf.FloorToInt( rangedValue / step );
        if ( startInd >= smoothnessColors.Length - 1 )
            startInd--;

        c = Color.Lerp( smoothnessColors[ startInd ],
                        smoothnessColors[ startInd + 1 ],
                        ( rangedValue - ( startInd * step ) ) * ( smoothnessColors.Length - 1 ) );
        return c;
    }

    protected override void CheckGraphLineSegment( CustomGraphLine graphLine, Vector2 point, ref Color segColor, ref bool error )
    {
        error = false;
        segColor = graphLine.LineColor;

        // A live device takes precedence and uses the channel's current value. Only without a
        // device is the playback value at the segment's x read. If neither yields a set value, the
        // line's own colour stays.
        if ( GenericDevice != null )
        {
            IDataChannel dc = GenericDevice.GetDataChannel( "WDHRVLFP" );
            if ( dc != null && dc.Value.IsSet )
            {
                segColor = GetColorForHRSmoothness( dc.Value.Get( 0f ) );
                return;
            }
        }
        else if ( PlaybackDataProvider != null )
        {
            DataChannelValue v = GetScalarDataChannelValueStrict( PlaybackDataProvider, "WDHRVLFP", point.x );

            if ( v.IsSet )
            {
                segColor = GetColorForHRSmoothness( v.Get( 0f ) );
                return;
            }
        }
    }

    public static new AccumulatedScoreGraph Create( GameObject go,
                                        ISessionPlaybackDataProvider playbackDataProvider,
                                        ISessionPlaybackControl playbackControl,
                                        ConfigSettings config)
    {
        if ( playbackDataProvider != null )
        {
            // The decorator serves the computed score under MeasurementId while other channels
            // still come from the wrapped provider.
            SessionPlaybackDataProviderDecorator provider = new SessionPlaybackDataProviderDecorator( playbackDataProvider );
            DataChannelValue[] accumulatedScore = GetSessionReviewData( playbackDataProvider, 0f, 100f );
            // The null is cast so the call resolves to the overload taking a sensor-type sequence.
            provider.SetScalarDataChannelOverride( MeasurementId, accumulatedScore, 0f, float.MaxValue, (IEnumerable<DeviceSensorType>)null );
            playbackDataProvider = provider;
        }

        return AdvancedLineGraph.Create<AccumulatedScoreGraph>( go, playbackDataProvider, playbackControl, config );
    }

    public static new AccumulatedScoreGraph Create( GameObject go, IDevice device )
    {
        return AdvancedLineGraph.Create<AccumulatedScoreGraph>( go, device );
    }

    static DataChannelValue[] GetSessionReviewData( ISessionPlaybackDataProvider playbackDataProvider, float yAxisMin, float yAxisMax )
    {
        IScalarDataChannel hrSmoothnessChannel = playbackDataProvider.GetScalarDataChannel( "WDHRVLFP" );
        // Without the source channel there is no data, so an empty series is returned.
        if ( hrSmoothnessChannel == null )
            return Array.Empty<DataChannelValue>();
        
        DataChannelValue[] dataChannelValues = Array.Empty<DataChannelValue>();

        float lastTime      = float.NaN;
        float score         = 0f;

        for( int i = 0 ; i < hrSmoothnessChannel.NumValuesTotal ; i++ )
        {
            float dpgTime;
            DataChannelValue hrSmoothnessValue = hrSmoothnessChannel.GetValue( i, out dpgTime );
            
            // The first sample only sets the reference time, so its slot keeps the default value.
            if ( float.IsNaN( lastTime ) )
            {
                lastTime = dpgTime;
            }
            else
            {
                float  timeDiff         = dpgTime - lastTime;
                float  hrSmoothness     = hrSmoothnessValue.Get( 0f );
                // With the 0..100 range this is 1/3 per time unit, so constant full smoothness
                // climbs the whole range in 300 units.
                float  rangeConversion  = ( yAxisMax - yAxisMin ) / ( 5f * 60f );

                float addition = rangeConversion * timeDiff;
                // Smoothness 0.5 adds nothing, above it the score rises, and below it the score
                // falls. Example: timeDiff 1 and smoothness 0.8 give 1/3 * 0.6 = 0.2.
                addition *= ( hrSmoothness - 0.5f ) * 2f;

                score += addition;

                // The score never drops below zero, but it has no upper limit.
                if ( score < 0 )
                    score = 0;

                // The array is allocated only once a second sample arrives, so zero or one sample
                // returns an empty array.
                if ( dataChannelValues.Length == 0 )
                    dataChannelValues = new DataChannelValue[ hrSmoothnessChannel.NumValuesTotal ];

                dataChannelValues[i] = (DataChannelValue)score;

                if ( score > yAxisMax )
                    yAxisMax = score;

                lastTime = dpgTime;
            }
        }

        return dataChannelValues;
    }

    // -------------------------------------------------------------------------------

    protected override void OnAfterAwake()
    {
        base.OnAfterAwake();

        // Training Line
        GraphLine.ConfigSettings  lineSettings  = new GraphLine.ConfigSettings();
        // A single 4-wide line drawn through GL, fed by the MeasurementId channel.
        lineSettings.LineWidth          = 4;
        lineSettings.LineRenderMode     = GraphLineBase.RenderMode.GL;
        lineSettings.DisabledLineTintColor = DisabledGUITintColor;
        AddLine( MeasurementId, lineSettings );

        // The Y axis starts at -5, below the score's floor of 0, and is fixed from 0 to 100 with
        // the Y controls and labels hidden.
        AxisMin                         = new Vector2( 0, -5 );
        AxisMax                         = new Vector2( 180, 100 );
        LabelText                       = "Accumulated " + TeldeTix.Project.Config.Current.SmoothnessWordingCapitalized;
        DrawBorder                      = true;
        AxisLabelPrecision              = new Vector2( 2, 0 );
        YAxisRangeMode                  = AxisRangeMode.Fixed;
        HasYAxisControls                = false;
        ShowAxisLabelsX                 = true;
        ShowAxisLabelsY                 = false;

        AutoAddsPauseMarkers            = false;
    }

    #endregion
}
