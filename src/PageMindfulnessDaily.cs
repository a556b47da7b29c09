/*
 * Presents the 5-Minute Daily Break technique with a header image, a three-step written guide and
 * a coach audio track, while a Techniques session is recorded on the SVClient connection if one is
 * up. InitPage loads the image, starts the session when connected and selects the audio.
 * LayoutPage sets the title, font and body text. CleanupPage runs the base cleanup and then stops
 * the session under the same connection test.
 */
using UnityEngine;

public class PageMindfulnessDaily : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // Skipped when there is no client or no connection; the audio settings below are still
        // applied in that case.
        if (SVClient.instance != null && SVClient.instance.IsConnected()) 	// Begin a session
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "5-Minute Daily Break");
            SVClient.instance.SVSessionStart();
            ActiveUser.instance.SetRecordingSession(true);
        }
		
		// Both audio fields are assigned regardless of the connection check above.
		playAudio = true;
        // The playlist item is chosen by enum value, not by file path.
        audioPlaylistItem = CoachAudioPlaylist.Item.FiveMinuteMindfulness;
    }

    public override void LayoutPage()
    {
        titleText = @"5-Minute Daily Break";
		// Size 22 matches the other technique pages.
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		// Verbatim text: doubled quotes inside it become single quote characters, and the blank
		// lines and the per-count lines are kept exactly as laid out.
		textBoxText =
 @"5-MINUTE DAILY BREAK

This is a mindfulness technique you may want to use whenever you can spare a few moments to improve your well-being and quality of life. This 5-Minute Daily Break has three steps:

Step One: Feel free to sit or stand, whatever is more comfortable for you. Deliberately adopt a strong, upright posture. Now allow yourself to become aware of the present moment. Close your eyes if it feels comfortable for you. Rest in an awareness of your inner experience, opening to it and asking, ""What is my experience right now?""

Acknowledge the thoughts that are going through your mind. Make a gentle note of those thoughts...and regard them as temporary mental events. Perhaps become aware of the content of your thoughts in words.

Now see what feelings are here. Feel yourself opening to all of your current emotions. Include any sense of emotional comfort or discomfort, and pleasant or unpleasant feelings.

Now ask yourself, ""What body sensations are here right now?"" Quickly scan your body to notice any sensations of tightness or bracing.

Step Two: Gather or redirect your attention and focus on the physical sensations of breathing itself. Connect deeply to the sense of the breath, feeling your abdomen expand with each breath you take in and contract with each exhale. Use your full awareness to follow the breath all the way in, and all the way out. Use breathing itself to anchor you in the present moment.

If you find your mind racing and distracting you from your breath, try this overlapping counting method.  It is like a string which attaches your attention to your breath.

Silently start counting. As you breathe in silently count 1. Breathe out - count 1.

Breathe in - count 2.  Breathe out - count 2.

Breathe in - count 3.  Breathe out - count 3.

4 - in, 4 - out.

5 - in, 5 - out.

6 - in, 6 - out.

7 - in, 7 - out.

8 - in, 8 - out.

9 - in, 9 - out.

10 - in, 10 - out.

Then return to 1 again:

1 - in, 1 - out.

2 - in, 2 - out.

3 - in, 3 - out.

Continue through 10 again.

Step Three: Expand your field of awareness to include a sense of your body as a whole. If you have any sensations of discomfort, tension or resistance, notice how some are lingering, and others are changing. Acknowledge the fact that sensations will change even if you don't try to influence them. Experiment with gently breathing into them as you inhale, and breathing out from them as you exhale. Notice a softening and releasing on each exhale, and perhaps try saying to yourself, ""Let me feel whatever is here.""

As the day unfolds, if you notice any negative or uncomfortable thoughts, emotions or tension, just take a few minutes to bring your attention into your body and breathe. You will return with a new perspective.";
		// MainText is cleared on each layout, which leaves the guide in textBoxText as this page's
		// only body text.
		this.MainText = "";
    }
    
    /// <summary>
    /// Empty override: nothing page-specific is drawn in this pass, and the base version is not
    /// called.
    /// </summary>
    public override void PassOnGUIPage()
    {
    }
    
    public override void CleanupPage()
    {
        // Base cleanup comes first. The session stop and flag reset follow only if the client is
        // still present and connected.
        base.CleanupPage();

        if (SVClient.instance != null && SVClient.instance.IsConnected()) 	// Close Session
        {
            SVClient.instance.SVSessionStop();
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
