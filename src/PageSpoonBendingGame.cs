/*
 * Adds a completion delay and an SCL mode to the timed spoon test. With SCL feedback, the page
 * loads an HRV plus SCL channel set, drives the spoon from SCL and shows the SCL graph in place of
 * the heart rate ones. It then starts the test at once, which clears the intro dialog. IsComplete
 * turns true 2 seconds after the test ends.
 */
using UnityEngine;

public class PageSpoonBendingGame : PageSpoonBendingBase
{
    public const float timeToWaitBeforeLeaving = 2.0f;
    protected float leavingTimer;
    protected bool isTestComplete;

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        base.InitPage(graphLayout, initBy);


        // This is an exact, case-sensitive match; any other feedback value keeps the dialog flow.
        if (ActiveUser.instance.Feedback== "SCL")
        {
            TeldeTix.FeedbackChannelHandle hrv_handle;
            TeldeTix.FeedbackChannelHandle scl_handle;
            TeldeTix.FeedbackChannelHandleSet handle_set;

            hrv_handle = new TeldeTix.FeedbackChannelHandle("HRV");
            scl_handle = new TeldeTix.FeedbackChannelHandle("SCL");
            handle_set = new TeldeTix.FeedbackChannelHandleSet(hrv_handle, scl_handle);

            SVClient.instance.LoadFeedbackChannelSet(handle_set);

            textBoxText = string.Empty;

            animationSpeedModifier = ServerData.LinkProperty.SCL;

            graphLayout.ShowElement(GraphLayoutBase.Graph.SCL, true);
            graphLayout.ShowElement(GraphLayoutBase.Graph.HRNumber, false);
            graphLayout.ShowElement(GraphLayoutBase.Graph.HRLine, false);

            RunTest();
        }
    }

    protected override void OnTestComplete()
    {
        base.OnTestComplete();
        isTestComplete = true;
    }

    public override void PassUpdate()
    {
        base.PassUpdate();

        if (isTestComplete)
        {
            // Counts seconds since completion; at 60 frames per second, about 120 frames pass
            // before IsComplete is true.
            leavingTimer += Time.deltaTime;
        }
    }

    public override bool IsComplete
    {
        get { return (isTestComplete && leavingTimer >= timeToWaitBeforeLeaving); }
    }
}
