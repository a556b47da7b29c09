namespace TeldeTix.SessionStatistics
{
    /// <summary>
    /// None is 0, so by default no ordering selection is applied.
    /// </summary>
    public enum StatisticOrderModifier
    {
        None,	// do nothing
        First,	// take first x number of value
        PercentFirst, // take first x% of values
        Last,	// take last x number of values
        PercentLast,	// take last x% of values
    }
}
