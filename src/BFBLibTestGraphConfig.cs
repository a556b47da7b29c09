/*
 * Holds a fixed table of two-line graph settings, one entry per Type value, which Get looks up by
 * key. Each entry starts as a copy of DefaultSecondaryConfig and then sets its own lines, Y range,
 * label and label precisions. In each entry the second line reads the first line's measurement ID
 * with a BFBLIB_ prefix. Apart from the breath pacer entry, the lines are labelled User 1 and User
 * 2 and take their colors through delegates to the getters here, which read the current color
 * scheme from SVClient.instance on every call.
 */
using System.Collections.Generic;
using UnityEngine;
using static TeldeTix.Math;

using BaseLineConfig = MultiLineGraph.BaseLineConfig;
using ConfigSettings = MultiLineGraph.ConfigSettings;
using LineConfig = MultiLineGraph.LineConfig;

public static class BFBLibTestGraphConfig
{
	/// <summary>
	/// These are the keys of configList, and every value declared here has an entry there, so Get
	/// returns null only for a value cast from an integer outside this list.
	/// </summary>
	public enum Type
	{
		AverageHeartRateSecondary,
		RawSmoothnessSecondary,
		SmoothnessSecondary,
		AverageHeartRateAutoSecondary,
		HeartRateRangeAutoSecondary,
		SmoothnessAutoSecondary,
		BreathPacerSecondary,
		HeartRateRangeSecondary,
		HeartRatePercentSecondary,
		HeartRateSmoothSecondary,
		ValenceSecondary,
		HeartRateSecondary,
	}

	/// <summary>
	/// The getters are passed to LineConfig as delegates rather than read once, so each call looks
	/// up GraphColorSchemes with the current SVClient.instance.GraphColorScheme. A scheme change
	/// shows in any later call, and SVClient.instance must exist whenever a call is made.
	/// </summary>
	private static Color GetPrimaryLineColor()
	{
		var colorScheme = GraphColorSchemes.get(SVClient.instance.GraphColorScheme);
		return colorScheme.PrimaryUserLineColor;
	}

	/// <summary>
	/// Color for the second line of each pair, read from the same current scheme.
	/// </summary>
	private static Color GetSecondaryLineColor()
	{
		var colorScheme = GraphColorSchemes.get(SVClient.instance.GraphColorScheme);
		return colorScheme.SecondaryUserLineColor;
	}

	/// <summary>
	/// Used as GetErrorColor on the lines that also name an ErrorMeasurementId.
	/// </summary>
	private static Color GetErrorLineColor()
	{
		var colorScheme = GraphColorSchemes.get(SVClient.instance.GraphColorScheme);
		return colorScheme.ErrorLineColor;
	}


	private static readonly ConfigSettings DefaultPrimaryConfig = new ConfigSettings(ConfigSettings.Default)
	{
		AutoAddsPauseMarkers = true,
		AutoAdjustsYAxisRange = false,
		HasToggleAutoRangeButton = true,
		HasYAxisControls = true,
		BaseLine = new BaseLineConfig(BaseLineConfig.Default),
	};

	/// <summary>
	/// Base for every entry in configList: the auto-range toggle, the auto-adjusting Y range and
	/// the Y-axis controls are on, and everything else comes from ConfigSettings.Default. It must
	/// stay declared above configList, because static field initializers run in text order and
	/// configList copies this value while it is being built.
	/// </summary>
	private static readonly ConfigSettings DefaultSecondaryConfig = new ConfigSettings(ConfigSettings.Default)
	{
		HasToggleAutoRangeButton = true,
		AutoAdjustsYAxisRange = true,
		HasYAxisControls = true,
	};

	/// <summary>
	/// The collection initializer calls Add for each pair, so a repeated Type key throws while the
	/// class initializes and makes every member unusable. SortedList orders the entries by the
	/// enum's numeric value, whatever order they are written in here. Every entry uses an X label
	/// interval of 15 and an X label precision of 2.
	/// </summary>
	private static readonly SortedList<Type, ConfigSettings> configList = new SortedList<Type, ConfigSettings>()
	{
		{Type.AverageHeartRateSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Entries that leave HasToggleAutoRangeButton and AutoAdjustsYAxisRange unset,
					// like this one, keep both on from DefaultSecondaryConfig. Entries that set a
					// fixed YAxisRange turn both off explicitly.
					MeasurementId = "WDHRA",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 1",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRA",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 2",
				},
			},
			YAxisRange = new Range(60, 90),
			Label = "Average Heart Rate",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 0
		}},
		{Type.SmoothnessSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Smoothness has no Units. Its range of -0.1 to 1.15 reaches 0.1 below 0 and
					// 0.15 above 1, and seven of the twelve entries use this same span.
					MeasurementId = "WDHRVLFP",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 1",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRVLFP",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 2",
				},
			},
			YAxisRange = new Range(-0.1f, 1.15f),
			Label = "Smoothness",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2,
			HasToggleAutoRangeButton = false,
			AutoAdjustsYAxisRange = false,
		}},
		{Type.RawSmoothnessSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Raw smoothness keeps auto-ranging from the default, sets YAxisRange to 0 to
					// 1 and shows two decimals on the Y labels.
					MeasurementId = "WDHRVLFPABS",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "LF / Other",
					LegendText = "User 1",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRVLFPABS",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "LF / Other",
					LegendText = "User 2",
				},
			},
			YAxisRange = new Range(0, 1),
			Label = "Raw Smoothness",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2
		}},
		{Type.AverageHeartRateAutoSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Both lines set YAxis to ReverseRanged, while the other entries that set an
					// axis use Ranged. The label text states the target as lowering the line.
					MeasurementId = "WDHRAR",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 1",
					YAxis = MultiLineGraph.Axis.ReverseRanged,
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRAR",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 2",
					YAxis = MultiLineGraph.Axis.ReverseRanged,
				},
			},
			YAxisRange = new Range(-0.1f, 1.15f),
			Label = "Average Heart Rate - Automatic (Lower the Heart Rate Line)",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2,
			HasToggleAutoRangeButton = false,
			AutoAdjustsYAxisRange = false,
		}},
		{Type.HeartRateRangeAutoSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Both lines use a Ranged Y axis, with the fixed -0.1 to 1.15 span and
					// auto-range turned off below.
					MeasurementId = "WDZ32",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 1",
					YAxis = MultiLineGraph.Axis.Ranged,
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDZ32",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 2",
					YAxis = MultiLineGraph.Axis.Ranged,
				},
			},
			YAxisRange = new Range(-0.1f, 1.15f),
			Label = "Heart Rate Range - Automatic (Target is a Higher Range)",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2,
			HasToggleAutoRangeButton = false,
			AutoAdjustsYAxisRange = false,
		}},
		{Type.SmoothnessAutoSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Same layout as the heart rate range automatic entry, but it reads the
					// WDHRVLFPRANGED pair.
					MeasurementId = "WDHRVLFPRANGED",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 1",
					YAxis = MultiLineGraph.Axis.Ranged,
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRVLFPRANGED",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 2",
					YAxis = MultiLineGraph.Axis.Ranged,
				},
			},
			YAxisRange = new Range(-0.1f, 1.15f),
			Label = "Smoothness - Automatic (Target is a Higher Smoothness)",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2,
			HasToggleAutoRangeButton = false,
			AutoAdjustsYAxisRange = false,
		}},
		{Type.BreathPacerSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// The breath pacer lines set fixed NormalColor values and no GetNormalColor,
					// ErrorMeasurementId or GetErrorColor. Their legends read Pacer and Real Pacer
					// instead of User 1 and User 2.
					MeasurementId = "BREATHPACER",
					NormalColor = new Color(1, 0.5f, 0, 1),
					LegendText = "Pacer",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_BREATHPACER",
					NormalColor = new Color(0.541f, 0.819f, 0.933f, 1f),
					LegendText = "Real Pacer",
				},
			},
			YAxisRange = new Range(-0.1f, 1.15f),
			Label = "Breath Pacer",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2,
			HasToggleAutoRangeButton = false,
			AutoAdjustsYAxisRange = false,
		}},
		{Type.HeartRateRangeSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Heart rate range uses 0 to 30 bpm with whole-number Y labels and keeps
					// auto-ranging from the default.
					MeasurementId = "WDHRR",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 1",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRR",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 2",
				},
			},
			YAxisRange = new Range(0, 30),
			Label = "Heart Rate Range",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 0
		}},
		{Type.HeartRatePercentSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// HR % has no Units and uses the fixed -0.1 to 1.15 span with auto-range off.
					MeasurementId = "WDHRPA",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 1",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRPA",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					LegendText = "User 2",
				},
			},
			YAxisRange = new Range(-0.1f, 1.15f),
			Label = "HR %",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2,
			HasToggleAutoRangeButton = false,
			AutoAdjustsYAxisRange = false,
		}},
		{Type.HeartRateSmoothSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					MeasurementId = "WDHRS",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 1",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHRS",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 2",
				},
			},
			YAxisRange = new Range(60, 90),
			Label = "Heart Rate Smooth",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 0
		}},
		{Type.ValenceSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// The valence lines name no ErrorMeasurementId or GetErrorColor, unlike the
					// heart rate and smoothness entries.
					MeasurementId = "WDZ18",
					GetNormalColor = GetPrimaryLineColor,
					LegendText = "User 1",
					YAxis = MultiLineGraph.Axis.Ranged,
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDZ18",
					GetNormalColor = GetSecondaryLineColor,
					LegendText = "User 2",
					YAxis = MultiLineGraph.Axis.Ranged,
				},
			},
			YAxisRange = new Range(-0.1f, 1.15f),
			Label = "Valence (Target Happiness)",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 2,
			HasToggleAutoRangeButton = false,
			AutoAdjustsYAxisRange = false,
		}},
		{Type.HeartRateSecondary, new ConfigSettings(DefaultSecondaryConfig) {
			Lines = new LineConfig[2]
			{
				new LineConfig()
				{
					// Uses the same 60 to 90 bpm range and zero Y label precision as
					// AverageHeartRateSecondary and HeartRateSmoothSecondary.
					MeasurementId = "WDHR",
					ErrorMeasurementId = "WDZ41",
					GetNormalColor = GetPrimaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 1",
				},
				new LineConfig()
				{
					MeasurementId = "BFBLIB_WDHR",
					ErrorMeasurementId = "BFBLIB_WDZ41",
					GetNormalColor = GetSecondaryLineColor,
					GetErrorColor = GetErrorLineColor,
					Units = "bpm",
					LegendText = "User 2",
				},
			},
			YAxisRange = new Range(60, 90),
			Label = "Heart Rate",
			XAxisLabelInterval = 15f,
			XAxisLabelPrecision = 2,
			YAxisLabelPrecision = 0
		}},
	};

	/// <summary>
	/// Uses TryGetValue so that a missing key yields null instead of the KeyNotFoundException that
	/// the indexer would throw.
	/// </summary>
	public static ConfigSettings? Get (Type type)
	{
		ConfigSettings cs;

		if (configList.TryGetValue (type, out cs))
			return cs;
		return null;
	}
}
