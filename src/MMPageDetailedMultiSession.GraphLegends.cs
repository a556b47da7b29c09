using UnityEngine;
using SessionStatistics = TeldeTix.SessionStatistics;

//  The rest of MMPageDetailedMultiSession: the title and statistics text beside each bar graph

public partial class MMPageDetailedMultiSession
{
    /// <summary>
    /// Runs once every bar graph exists and the statistics of the current summary set have
    /// arrived. Row 0 of graphLegend gets each graph's title, row 1 its statistics over the set:
    /// the average, the averages of the first 15% and last 33% of the sessions, the minimum and
    /// the maximum.
    /// </summary>
    private void DefineGraphs()
    {
        // Column i of graphLegend belongs to graphStatisticTypes[i]. Row 0 holds the title and row
        // 1 the statistics text.
        for (int i = 0; i < graphStatisticTypes.Count; i++)
        {
            SessionStatistics.StatisticType type = graphStatisticTypes[i];

            // The title is written before the empty-set check, so every graph keeps a title even
            // when the set holds no session.
            graphLegend[0, i] = GetGraphTitle(type);

            // The size is read on every pass. With no sessions the statistics row is overwritten
            // with an empty string, so no text from an earlier set stays behind.
            if (SessionReview.GetCurrentSummarySetSize() == 0)
            {
                graphLegend[1, i] = "";
                continue;
            }

            // Five lines are joined by "\r\n", with no break after the Max line. Each value goes
            // through FormatStatisticValue with the same type, so all five share one unit.
            graphLegend[1, i] =
                "Average: " + FormatStatisticValue(type, SessionReview.GetCurrentSummarySetAvgOf(type)) + "\r\n" +
                "First sessions: " + FormatStatisticValue(type, SessionReview.GetCurrentSummarySetAvgFirst15Of(type)) + "\r\n" +
                "Last sessions: " + FormatStatisticValue(type, SessionReview.GetCurrentSummarySetAvgLast33Of(type)) + "\r\n" +
                "Min: " + FormatStatisticValue(type, SessionReview.GetCurrentSummarySetMinOf(type)) + "\r\n" +
                "Max: " + FormatStatisticValue(type, SessionReview.GetCurrentSummarySetMaxOf(type));
        }
    }

    /// <summary>
    /// The percent-to-target graphs are named after the characteristic of the feedback the review
    /// is filtered by, for example "Smoothness".
    /// </summary>
    private static string GetGraphTitle(SessionStatistics.StatisticType type)
    {
        // This default stays when there is no client, no feedback filter, or no feedback class for
        // that filter. Only the three percent-to-target types use it.
        string characteristic = "Percent to Target";
        if (SVClient.instance != null && !string.IsNullOrEmpty(SessionReview.CurrentFilter.StatisticFeedback))
        {
            var feedbackClass = SVClient.instance.FindFeedbackClass(SessionReview.CurrentFilter.StatisticFeedback);
            if (feedbackClass != null)
            {
                characteristic = feedbackClass.ShortCharacteristicCapitalized;
            }
        }

        switch (type)
        {
            case SessionStatistics.StatisticType.PercentToTargetAverage: return "Avg. " + characteristic;
            case SessionStatistics.StatisticType.PercentToTargetAverageFirstThird: return "Avg. " + characteristic + " (First Third)";
            case SessionStatistics.StatisticType.PercentToTargetAverageLastThird: return "Avg. " + characteristic + " (Last Third)";
            case SessionStatistics.StatisticType.SmoothnessAverage: return "Avg. Smoothness";
            case SessionStatistics.StatisticType.SmoothnessDifficultyPercent: return "Smoothness Difficulty";
            case SessionStatistics.StatisticType.LFHFRatio: return "LF/HF Ratio";
            case SessionStatistics.StatisticType.rMSSD: return "rMSSD";
            case SessionStatistics.StatisticType.RawSmoothnessAverage: return "Avg. Raw Smoothness";
            case SessionStatistics.StatisticType.HRAverage: return "Avg. Heart Rate";
            case SessionStatistics.StatisticType.HRAverageChange: return "Avg. Heart Rate Change";
            case SessionStatistics.StatisticType.HRRangeAverage: return "Avg. Heart Rate Range";
            case SessionStatistics.StatisticType.BreathTime: return "Breathing Rate";
            case SessionStatistics.StatisticType.BVPAmplitudeAverage: return "Avg. BVP Amplitude";
            case SessionStatistics.StatisticType.BVPAmplitudeChange: return "BVP Amplitude Change";
            case SessionStatistics.StatisticType.SCLAverage: return "Avg. Skin Conductance";
            case SessionStatistics.StatisticType.ValenceAverage: return "Avg. Valence";
            case SessionStatistics.StatisticType.ArousalAverage: return "Avg. Arousal";
            case SessionStatistics.StatisticType.SpO2Average: return "Avg. SpO2";
            case SessionStatistics.StatisticType.TempCAverage:
            case SessionStatistics.StatisticType.TempFAverage: return "Avg. Temperature";
            case SessionStatistics.StatisticType.RespirationRateFromBeltBPMAverage:
            case SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage: return "Avg. Respiration Rate";
            case SessionStatistics.StatisticType.EMGAverage: return "Avg. EMG";
            // Any type not listed shows its enum name as the title.
            default: return type.ToString();
        }
    }

    /// <summary>
    /// Uses the units of the bar labels in SRBarGraph; fractions are shown as whole percents, for
    /// example 0.734 as 73%.
    /// </summary>
    private static string FormatStatisticValue(SessionStatistics.StatisticType type, float value)
    {
        switch (type)
        {
            case SessionStatistics.StatisticType.HRAverage:
            case SessionStatistics.StatisticType.HRAverageChange:
            case SessionStatistics.StatisticType.HRRangeAverage:
                // "0.#" keeps at most one decimal and drops a zero one, so 72.0 shows as "72 bpm"
                // and 72.46 as "72.5 bpm".
                return string.Format("{0:0.#} bpm", value);
            case SessionStatistics.StatisticType.SCLAverage:
                // A scale of about 1 shows, for example, "2.5 uS". A scale of 10 shows "2.5, 10
                // uS": the scale is printed beside the value, and the value itself is not
                // rescaled.
                var units = (float)SVClient.SkinConductanceUnits;
                return string.Format("{0:0.0#}{1}", value, Mathf.Approximately(units, 1) ? " uS" : ", " + units + " uS");
            case SessionStatistics.StatisticType.TempCAverage:
                return string.Format("{0:0.#} \u00BAC", value);
            case SessionStatistics.StatisticType.TempFAverage:
                return string.Format("{0:0.#} \u00BAF", value);
            case SessionStatistics.StatisticType.BVPAmplitudeAverage:
            case SessionStatistics.StatisticType.BVPAmplitudeChange:
                return string.Format("{0:0.#}", value);
            case SessionStatistics.StatisticType.LFHFRatio:
                // This keeps at least two decimals and at most three, so 1.5 shows as "1.50".
                return string.Format("{0:0.00#}", value);
            case SessionStatistics.StatisticType.RawSmoothnessAverage:
            case SessionStatistics.StatisticType.EMGAverage:
                return string.Format("{0:0.0#}", value);
            case SessionStatistics.StatisticType.rMSSD:
                // The value is rounded to whole milliseconds, so 42.6 shows as "43 ms".
                return string.Format("{0:0} ms", value);
            case SessionStatistics.StatisticType.BreathTime:
                // The value passes through GetBPMIfNeeded, and the unit text follows
                // IsBreathsPerMinute. The belt types below keep fixed units whatever the user
                // setting.
                return string.Format("{0:0.#}{1}", ActiveUser.instance.GetBPMIfNeeded(value), ActiveUser.instance.IsBreathsPerMinute ? " br/min" : " sec/br");
            case SessionStatistics.StatisticType.RespirationRateFromBeltBPMAverage:
                return string.Format("{0:0.#} br/min", value);
            case SessionStatistics.StatisticType.RespirationRateFromBeltSPBAverage:
                return string.Format("{0:0.#} sec/br", value);
            case SessionStatistics.StatisticType.SmoothnessDifficultyPercent:
                return SRBarGraph.GetSmoothnessDifficultyPercentLabel(value);
            default:
                // Every type not listed above is treated as a fraction, including the
                // percent-to-target, SmoothnessAverage, valence, arousal and SpO2 types.
                // Mathf.RoundToInt rounds halves to even, so 0.125 shows as 12%.
                return Mathf.RoundToInt(value * 100f) + "%";
        }
    }
}
