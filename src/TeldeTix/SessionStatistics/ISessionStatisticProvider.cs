/*
 * Offers statistics in two forms for each of three filtering parameter types. GetStatistic returns
 * a RequestResult for a single statistic parameter. RequestStatistics takes an array of parameters
 * and returns nothing to the caller.
 */
namespace TeldeTix.SessionStatistics
{
    public interface ISessionStatisticProvider
    {
        RequestResult<Statistic> GetStatistic(TrainingCategoryFilteringParameters filteringParameters, StatisticParameter statisticParameter);
        RequestResult<Statistic> GetStatistic(SessionTypeFilteringParameters filteringParameters, StatisticParameter statisticParameter);
        RequestResult<Statistic> GetStatistic(TrainingCategoryComplexFilteringParameters filteringParameters, StatisticParameter statisticParameter);
        void RequestStatistics(TrainingCategoryFilteringParameters filteringParameters, StatisticParameter[] statisticParameters);
        void RequestStatistics(SessionTypeFilteringParameters filteringParameters, StatisticParameter[] statisticParameters);
        void RequestStatistics(TrainingCategoryComplexFilteringParameters filteringParameters, StatisticParameter[] statisticParameters);
    }
}
