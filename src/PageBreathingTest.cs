/*
 * Runs a timed breathing exercise page. Init sets up the shared breathing animation with the
 * user's seconds per breath and resets the timer, layout places the animation, and the GUI pass
 * draws it. Each update advances the timer while the page is enabled. Once the duration is
 * reached, the page sets the coach page and jumps to a breathing follow-up.
 */
using UnityEngine;

public class PageBreathingTest : PageBase
{
    /// <summary>
    /// Scaled by TIME_SCALE; for example, a TIME_SCALE of 2 gives 60 seconds.
    /// </summary>
    static readonly float testDuration = 120f / SVClient.TIME_SCALE;
    private BreathingDemo breathingDemo;

    Rect animRect = new Rect(10, 10, 10, 10);

    float testTime;
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        breathingDemo = BreathingDemo.Instance();
        breathingDemo.Init(ActiveUser.instance.GetSecondsPerBreath());
        testTime = 0f;
    }

    public override void LayoutPage()
    {
        titleText = "Breathing test";
        textBoxText = "There is a timer above the " + TeldeTix.Project.Config.Current.SmoothnessWording + " slider. Try to breathe in sync with the animation for two minutes.";

        // Fits the animation into mainContentRect, aligned top-center, using the animation's
        // original proportions.
        animRect = Calc.SizeRectInRect(mainContentRect, 1f, 0.8f, Calc.Align.TopCenter, new Vector2(0, 0), breathingDemo.GetOriginalProportions(), true);
        breathingDemo.SetRect(animRect);
    }
    public override void PassOnGUIPage()
    {
        breathingDemo.Render();
    }

    public override void PassUpdate()
    {
        if (Enabled)
        {
            testTime += Time.deltaTime;
        }
        if (testTime >= testDuration)
        {
            // A hyperventAttempt of zero leads to the abdominal check, and any other value leads
            // to the hyperventilation check.
            if (ActiveUser.instance.hyperventAttempt == 0)
            {
                ActiveUser.instance.SetCoachPage(20);
                GraphLayoutImpl.instance.PageNav.JumpTo(PageNav.Page.Breathing, "AbdominalCheck");
            }
            else
            {
                ActiveUser.instance.SetCoachPage(20);
                GraphLayoutImpl.instance.PageNav.JumpTo(PageNav.Page.Breathing, "HyperventilationCheck");
            }
        }

    }
}
