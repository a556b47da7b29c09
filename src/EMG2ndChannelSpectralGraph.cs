/*
 * Specialises a spectral bar graph for the second EMG channel, with fixed axes of 0–256 Hz and
 * 0–10000 nV, labels and auto-range modes set in OnAwake. When a live device is attached, it
 * subscribes to device configuration changes. On a GP8 it immediately applies the current
 * powerline notch mode, marking the mains frequency, and optionally its harmonics, as filtered
 * ranges. Bar colours are graded by frequency and by ranged amplitude.
 */
using TeldeTix.Biofeedback;
using TeldeTix.SessionPlayback;
using UnityEngine;

public class EMG2ndChannelSpectralGraph : SpectralGraph
{
	/// <summary>
	/// Both factories forward to the generic SpectralGraph.Create, one for a playback source and
	/// one for a live device.
	/// </summary>
	public static new EMG2ndChannelSpectralGraph Create(GameObject go, ISessionPlaybackDataProvider playbackDataProvider, ISessionPlaybackControl playbackControl)
	{
		return SpectralGraph.Create<EMG2ndChannelSpectralGraph>(go, playbackDataProvider, playbackControl);
	}

	public static new EMG2ndChannelSpectralGraph Create(GameObject go, IDevice device)
	{
		return SpectralGraph.Create<EMG2ndChannelSpectralGraph>(go, device);
	}

	protected override void OnAwake()
	{
		base.OnAwake();
		base.PreRangedY = false;
		base.LabelText = "EMG Frequency Spectrum Channel 2";
		base.DrawBorder = true;
		base.XAxisLabelInterval = 32f;
		base.AxisLabelPrecision = new Vector2(0f, 0f);
		base.MeasurementID = "GP8EMGSPECTRAL_CH2";
		base.ShowAxisLabelsX = true;
		base.ShowAxisLabelsY = true;
		base.ShowBarBorders = false;
		base.BarSpacing = 0f;
		base.TimeX = false;
		base.XAxisUnits = "Hz";
		base.YAxisUnits = "nV";
		base.NoDataMessage = "Frequency Spectrum Not Available";
		showLeftmostXAxisLabel = true;
		showRightmostXAxisLabel = true;
		findAverageAmplitude = false;
		Vector2 axisMin = base.AxisMin;
		axisMin.x = 0f;
		axisMin.y = 0f;
		base.AxisMin = axisMin;
		axisMin = base.AxisMax;
		axisMin.x = 256f;
		// Sets the starting Y maximum, which the legacy auto-range mode may later replace;
		// YAxisMinRangeSize keeps any range at least 500 wide.
		axisMin.y = 10000f;
		base.AxisMax = axisMin;
		base.MeasurementMin = 0f;
		base.MeasurementMax = 1f;
		base.IsToggleAutoRangeButtonOn = false;
		base.YAxisAutoRangeOnMode = SpectralGraph.AxisAutoRangeOnMode.FullAuto;
		base.YAxisAutoRangeOffMode = SpectralGraph.AxisAutoRangeOffMode.LegacyAuto;
		base.YAxisRangeMode = SpectralGraph.AxisRangeMode.LegacyAuto;
		base.HasYAxisControls = true;
		base.YAxisMinRangeSize = 500f;
	}

	protected override void OnAfterAwake()
	{
		base.OnAfterAwake();
		// The handler is attached only with a live device, and the direct call syncs the current
		// mode, which would otherwise be applied only on the next change.
		if (base.GenericDevice != null)
		{
			SVClient.instance.DeviceConfigurationOptionValueChange += OnDeviceConfigurationOptionValueChanged;
			if (base.GenericDevice.Name == "GP8")
			{
				string configurationOption = base.GenericDevice.GetConfigurationOption("GP8EMGPowerlineFrequencyNotchFilterMode");
				OnDeviceConfigurationOptionValueChanged(base.GenericDevice, "GP8EMGPowerlineFrequencyNotchFilterMode", configurationOption);
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Uses the same condition as the subscription, so the handler is removed exactly when it
		// was added.
		if (base.GenericDevice != null)
		{
			SVClient.instance.DeviceConfigurationOptionValueChange -= OnDeviceConfigurationOptionValueChanged;
		}
	}

	protected override void GetColorsForBar(int index, float x, float rangedY, float bottomPercent, float topPercent, out Color fromColor, out Color toColor)
	{
		fromColor = new Color(0.55f, 0.84f, 0.96f, 1f);
		// Darkens with frequency: the factor is 1 at 0 Hz, sqrt(0.25) = 0.5 at 192 Hz and 0 at 256
		// Hz; alpha is reset afterwards because the multiply scales it too.
		fromColor *= Mathf.Sqrt(1f - x / 256f);
		fromColor.a = 1f;
		toColor = new Color(0f, 0.455f, 0.839f, 1f);
		// Below 0.5 the colour blends from the light shade to dark blue at 2·rangedY; from 0.5 up
		// it blends from dark blue toward red.
		toColor = ((!(rangedY < 0.5f)) ? Color.Lerp(toColor, new Color(1f, 0f, 0f), rangedY) : Color.Lerp(fromColor, toColor, 2f * rangedY));
		fromColor = Color.Lerp(fromColor, toColor, bottomPercent);
		// Uses the already-blended fromColor, so the top colour lies between the bar's bottom
		// colour and its full colour.
		toColor = Color.Lerp(fromColor, toColor, topPercent);
	}

	protected override void TryAdjustYAxisAutoRange(ref float yAxisMin, ref float yAxisMax)
	{
		// Rounds the range to axis values with about 10 steps; an increment of 0 means no usable
		// axis, so the range is left unchanged.
		Calc.GraphAxis graphAxisParams = Calc.GetGraphAxisParams(yAxisMin, yAxisMax, 10, 0f, true);
		if (!(graphAxisParams.increment == 0f))
		{
			yAxisMin = graphAxisParams.min;
			yAxisMax = graphAxisParams.max;
		}
	}

	private void OnDeviceConfigurationOptionValueChanged(IDevice device, string optionName, string optionValue)
	{
		if (!(device.Name != "GP8") && !(optionName != "GP8EMGPowerlineFrequencyNotchFilterMode"))
		{
			// Clears the old bands first, so switching modes never leaves stale ranges; any other
			// mode value ends with no bands.
			ClearFilteredFrequencyRanges();
			string configurationOption = device.GetConfigurationOption("FrequencyHz");
			if (string.IsNullOrEmpty(configurationOption))
			{
				return;
			}
			if (!int.TryParse(configurationOption, out var result) || result <= 0)
			{
				Debug.LogError("Error parsing powerline frequency value " + configurationOption);
				return;
			}
			// Each band spans 4 Hz centred on a frequency; for 50 Hz that is 48–52.
			int num = 4;
			if (optionValue == "SingleFrequency")
			{
				AddFilteredFrequencyRange(new FrequencyRange
				{
					Start = result - num / 2,
					End = result + num / 2
				});
			}
			else if (optionValue == "MultipleFrequency")
			{
				AddFilteredFrequencyRange(new FrequencyRange
				{
					Start = result - num / 2,
					End = result + num / 2
				});
				// Adds the harmonics from 2× to 5×, which for 50 Hz are 98–102, 148–152, 198–202
				// and 248–252.
				AddFilteredFrequencyRange(new FrequencyRange
				{
					Start = result * 2 - num / 2,
					End = result * 2 + num / 2
				});
				AddFilteredFrequencyRange(new FrequencyRange
				{
					Start = result * 3 - num / 2,
					End = result * 3 + num / 2
				});
				AddFilteredFrequencyRange(new FrequencyRange
				{
					Start = result * 4 - num / 2,
					End = result * 4 + num / 2
				});
				AddFilteredFrequencyRange(new FrequencyRange
				{
					Start = result * 5 - num / 2,
					End = result * 5 + num / 2
				});
			}
		}
	}
}
