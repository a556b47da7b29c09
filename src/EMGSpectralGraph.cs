/// <summary>
/// Sets up a bar graph of an EMG frequency spectrum and greys out the bands that the device's
/// powerline notch filter removes. OnAwake fixes the axes, labels, units and range modes. When a
/// live device is attached, OnAfterAwake subscribes to device configuration changes and applies the
/// current notch setting once, and OnDestroy unsubscribes. The change handler rebuilds the filtered
/// ranges from the device's powerline frequency. Bar colours depend on each bar's frequency and
/// height, and the Y-axis auto range is rounded through Calc.
/// </summary>
public class EMGSpectralGraph : SpectralGraph
{
    public static EMGSpectralGraph Create(UnityEngine.GameObject go, TeldeTix.SessionPlayback.ISessionPlaybackDataProvider playbackDataProvider, TeldeTix.SessionPlayback.ISessionPlaybackControl playbackControl)
    {
        return SpectralGraph.Create<EMGSpectralGraph>(go, playbackDataProvider, playbackControl);
    }

    public static EMGSpectralGraph Create(UnityEngine.GameObject go, TeldeTix.Biofeedback.IDevice device)
    {
        return SpectralGraph.Create<EMGSpectralGraph>(go, device);
    }

    protected override void OnAwake()
    {
        base.OnAwake();
        this.PreRangedY = false;
        this.LabelText = "EMG Frequency Spectrum";
        this.DrawBorder = true;
        this.XAxisLabelInterval = 32f;
        this.AxisLabelPrecision = new UnityEngine.Vector2(0f, 0f);
        this.MeasurementID = "GP8EMGSPECTRAL";
        this.ShowAxisLabelsX = true;
        this.ShowAxisLabelsY = true;
        this.ShowBarBorders = false;
        this.BarSpacing = 0f;
        this.TimeX = false;
        this.XAxisUnits = "Hz";
        this.YAxisUnits = "nV";
        this.NoDataMessage = "Frequency Spectrum Not Available";
        this.showLeftmostXAxisLabel = true;
        this.showRightmostXAxisLabel = true;
        this.findAverageAmplitude = false;
        // AxisMin and AxisMax are Vector2 values, so they are copied out, edited and assigned back
        // as a whole; editing a component of the property directly would not compile.
        UnityEngine.Vector2 vector = base.AxisMin;
        vector.x = 0f;
        vector.y = 0f;
        base.AxisMin = vector;
        vector = base.AxisMax;
        vector.x = 256f;
        vector.y = 10000f;
        base.AxisMax = vector;
        base.MeasurementMin = 0f;
        base.MeasurementMax = 1f;
        base.IsToggleAutoRangeButtonOn = false;
        base.YAxisAutoRangeOnMode = SpectralGraph.AxisAutoRangeOnMode.FullAuto;
        base.YAxisAutoRangeOffMode = SpectralGraph.AxisAutoRangeOffMode.LegacyAuto;
        base.YAxisRangeMode = SpectralGraph.AxisRangeMode.LegacyAuto;
        this.HasYAxisControls = true;
        base.YAxisMinRangeSize = 500f;
    }

    protected override void OnAfterAwake()
    {
        base.OnAfterAwake();
        // Only a live device has configuration options, so a graph created for session playback
        // never subscribes.
        if (base.GenericDevice != null)
        {
            SVClient.instance.DeviceConfigurationOptionValueChange += new SVClient.DeviceConfigurationOptionValueChangeDelegate(this.OnDeviceConfigurationOptionValueChanged);
            // The current notch mode is applied once by hand so the filtered bands are right from
            // the start, before any change event arrives.
            if (base.GenericDevice.Name == "GP8")
            {
                string optionValue = base.GenericDevice.GetConfigurationOption("GP8EMGPowerlineFrequencyNotchFilterMode");
                this.OnDeviceConfigurationOptionValueChanged(base.GenericDevice, "GP8EMGPowerlineFrequencyNotchFilterMode", optionValue);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (base.GenericDevice != null)
        {
            // The removal builds a new delegate, which still matches the one added in OnAfterAwake
            // because it has the same target and method.
            SVClient.instance.DeviceConfigurationOptionValueChange -= new SVClient.DeviceConfigurationOptionValueChangeDelegate(this.OnDeviceConfigurationOptionValueChanged);
        }
    }

    protected override void GetColorsForBar(int index, float x, float rangedY, float bottomPercent, float topPercent, out UnityEngine.Color fromColor, out UnityEngine.Color toColor)
    {
        fromColor = new UnityEngine.Color(0.55f, 0.84f, 0.96f, 1f);
        // The base colour fades with frequency by the square root of the remaining fraction of 256
        // Hz: x=0 keeps it, and x=192 gives sqrt(0.25), so it is halved. Alpha is then reset to 1
        // because the multiply also scales alpha.
        fromColor = fromColor * UnityEngine.Mathf.Sqrt(1f - x / 256f);
        fromColor.a = 1f;
        toColor = new UnityEngine.Color(0f, 0.455f, 0.839f, 1f);
        // In the lower half of the range, the bar blends from the faded colour to blue, with
        // rangedY doubled. In the upper half it blends from blue toward red by rangedY itself. For
        // example, rangedY 0.25 gives a colour halfway from faded to blue.
        if (rangedY < 0.5f)
        {
            toColor = UnityEngine.Color.Lerp(fromColor, toColor, rangedY * 2f);
        }
        else
        {
            toColor = UnityEngine.Color.Lerp(toColor, new UnityEngine.Color(1f, 0f, 0f), rangedY);
        }
        fromColor = UnityEngine.Color.Lerp(fromColor, toColor, bottomPercent);
        toColor = UnityEngine.Color.Lerp(fromColor, toColor, topPercent);
    }

    protected override void TryAdjustYAxisAutoRange(ref float yAxisMin, ref float yAxisMax)
    {
        // The rounded bounds are used only when Calc returns a non-zero increment; otherwise the
        // incoming bounds are kept.
        Calc.GraphAxis graphAxisParams = Calc.GetGraphAxisParams(yAxisMin, yAxisMax, 10, 0f, true);
        if (graphAxisParams.increment != 0f)
        {
            yAxisMin = graphAxisParams.min;
            yAxisMax = graphAxisParams.max;
        }
    }

    private void OnDeviceConfigurationOptionValueChanged(TeldeTix.Biofeedback.IDevice device, string optionName, string optionValue)
    {
        if ((device.Name == "GP8") && (optionName == "GP8EMGPowerlineFrequencyNotchFilterMode"))
        {
            // Earlier bands are always cleared first, so a mode change, or a mode other than the
            // two below, leaves no stale bands.
            this.ClearFilteredFrequencyRanges();
            string s = device.GetConfigurationOption("FrequencyHz");
            if (!string.IsNullOrEmpty(s))
            {
                int frequency;
                if (int.TryParse(s, out frequency) && (frequency > 0))
                {
                    // halfWidth/2 is integer division, so each band runs 2 Hz either side. At 50
                    // Hz, single mode marks 48–52, and multiple mode also marks 98–102, 148–152,
                    // 198–202 and 248–252.
                    int halfWidth = 4;
                    if (optionValue == "SingleFrequency")
                    {
                        this.AddFilteredFrequencyRange(new SpectralGraph.FrequencyRange { Start = frequency - (halfWidth / 2), End = frequency + (halfWidth / 2) });
                    }
                    else if (optionValue == "MultipleFrequency")
                    {
                        this.AddFilteredFrequencyRange(new SpectralGraph.FrequencyRange { Start = frequency - (halfWidth / 2), End = frequency + (halfWidth / 2) });
                        this.AddFilteredFrequencyRange(new SpectralGraph.FrequencyRange { Start = (frequency * 2) - (halfWidth / 2), End = (frequency * 2) + (halfWidth / 2) });
                        this.AddFilteredFrequencyRange(new SpectralGraph.FrequencyRange { Start = (frequency * 3) - (halfWidth / 2), End = (frequency * 3) + (halfWidth / 2) });
                        this.AddFilteredFrequencyRange(new SpectralGraph.FrequencyRange { Start = (frequency * 4) - (halfWidth / 2), End = (frequency * 4) + (halfWidth / 2) });
                        this.AddFilteredFrequencyRange(new SpectralGraph.FrequencyRange { Start = (frequency * 5) - (halfWidth / 2), End = (frequency * 5) + (halfWidth / 2) });
                    }
                }
                else
                {
                    UnityEngine.Debug.LogError("Error parsing powerline frequency value " + s);
                }
            }
        }
    }
}
