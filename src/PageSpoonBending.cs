/*
 * Runs the spoon bending test on top of PageSpoonBendingBase and decides from a server HRV
 * statistic whether the user passed. InitPage writes the instructions, shorter once the coach is
 * completed, and starts the test at once if the user has tried before. When the base reports the
 * test complete, the session is stopped and the statistic is requested. PassUpdate then polls for
 * the statistic on each update and either advances the coach and opens the next page or asks the
 * server for the next section.
 */
using UnityEngine;
using TeldeTix.SessionStatistics;

using TeldeTix;

public class PageSpoonBending : PageSpoonBendingBase
{
    /// <summary>
    /// A single shared parameter is used for both the request and the polling, so the lookup
    /// matches what was requested.
    /// </summary>
    private static readonly StatisticParameter statisticParameter = new StatisticParameter(
    StatisticType.PercentToTargetAverage,
    StatisticMethod.Total,
    StatisticOrderModifier.Last,
    1
);

    bool isTestComplete;

    public PageSpoonBending()
    {
        suggestionDlgTitle = "Spoon bending test";
    }

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        base.InitPage(graphLayout, initBy);
        
        textBoxText = ActiveUser.instance.IsCompletedCoach() ? "Smooth your heart rate changes to bend the spoon." :
            "This is the last step of the Coach introduction to stress relief.\n\n" +
            "To complete this series of workshops and unlock the " + TeldeTix.Project.Config.Current.ProductName + " Main Menu, " +
            "use the skills you have learned to smooth your heart rate.";

        textBoxText += "\n\n" +
            "Relax into your chair and think of something positive, or that you appreciate, to smoothe your heart rate.\n\n" +
            "Generate as many positive feelings as you can.\n\n" +
            "Breathe gently and try to combine a natural, relaxed breathing with pursed lip, abdominal and paced breathing.\n\n" +
            "Bend the spoon by smoothing your heart rate above 50%.\n\n" +
            "Remember to relax and enjoy yourself while bending the spoon.";

        // A try counter above 0 means an earlier try, so the test starts without waiting.
        if (ActiveUser.instance.GetSpoonBendingTryCounter() > 0)
        {
            RunTest();
        }
    }

    protected override void OnTestComplete()
    {
        isTestComplete = true;

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();

            SVClient.instance.RequestStatistics(new SessionTypeFilteringParameters() { StatisticFeedback = "HRV" }, new StatisticParameter[] { statisticParameter });
        }
    }

    public override void PassUpdate()
    {
        base.PassUpdate();

        // Nothing is polled until OnTestComplete sets the flag. While disconnected the flag stays
        // set, so polling continues once the client is connected again.
        if (!isTestComplete)
            return;

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            var getStatisticResult = SVClient.instance.GetStatistic(new SessionTypeFilteringParameters() { StatisticFeedback = "HRV" }, statisticParameter);

            if (getStatisticResult.IsComplete)
            {
                // Compared with 0.5, the 50% named in the text. A value of 0.62 passes and opens
                // the next page, 0.49 requests the next section, and exactly 0.5 passes.
                if (((Statistic)getStatisticResult).Data.Value >= 0.5f)
                {
                    ActiveUser.instance.SetCoachPage(24);

                    GraphLayoutImpl.instance.PageNav.Open(PageNav.Page.BaselineAndPostMiniGame, PageNav.InitBy.Next);

                    // The base completion handling runs only on a pass.
                    base.OnTestComplete();
                }
                else
                {
                    SVClient.instance.SVRequestNextSection();
                }

                // Cleared once a result arrives, so each completion is handled a single time.
                isTestComplete = false;
            }
        }
    }

    public override bool NavPrev()
    {
        ActiveUser.instance.SetDirectedByServer(false);
        
		if (GraphLayoutImpl.instance != null)
		{
			GraphLayoutImpl.instance.SetSessionTimeRemain(0f);
		}
        
	    // Returns false after clearing the server-direction mark and zeroing the remaining time.
	    return false;
    }
}
