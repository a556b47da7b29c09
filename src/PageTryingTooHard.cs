/*
 * Shows an image and a text page about trying too hard to relax, and records it as a techniques
 * session. If a connected server client exists at init, the page starts a session labelled with
 * its title and turns recording on. Cleanup stops both, but only if the client is connected at
 * that point. Layout only sets the font, title and body text, and the GUI pass draws nothing
 * extra.
 */
using UnityEngine;

public class PageTryingTooHard : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/iStock_000001466068XSmall");

        // Session and recording are switched on together, so recording stays off when no connected
        // client is found.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Trying Too Hard");
            SVClient.instance.SVSessionStart();

            ActiveUser.instance.SetRecordingSession(true);
        }
    }

    public override void LayoutPage()
    {
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        titleText = "Trying Too Hard to Relax";

        // In this verbatim string, doubled quotes print as single quote marks and line breaks are
        // kept as written.
        textBoxText = @"Trying Too Hard to Relax

From the time of our youth, whether studying at school, playing sports or working professionally, we have been encouraged to try hard. We have learned to equate trying hard with succeeding and that trying harder leads to a greater chance of success in whatever we are pursuing. But sometimes trying too hard can prevent success.

Trying too hard leads to strain, which causes stress. Stress signals to the body that it must fight or flee from the threat.

In the busy modern world there is usually no clear threat to fight or flee from, so the stress response is unresolved and continues to escalate.

The opposite of a stress response is a state called flow. In a state of flow, we lose our sense of time, strain, effort, or even a sense of trying.

Think of something you enjoy so much that you often ""lose yourself"" while doing it. This might be cooking, gardening, bicycling, drawing, making music, appreciating nature, etc.

In those moments your joy in what you do carries you forward without strain, and you engage fully in the task at hand.";
    }

    public override void PassOnGUIPage()
    {
    }

    public override void CleanupPage()
    {
        base.CleanupPage();

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();

            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
