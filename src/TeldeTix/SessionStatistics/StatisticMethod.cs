namespace TeldeTix.SessionStatistics
{
    /// <summary>
    /// Values follow declaration order; Change is 5 and PercentChange is 6.
    /// </summary>
    public enum StatisticMethod
    {
        Total,						// a total of the values
        Average,					// take average of all values
        AverageWeightedByDuration,	// average weighted by duration
        Max,						// take highest value
        Min,						// take lowest value
        Change,
        PercentChange
    }
}
