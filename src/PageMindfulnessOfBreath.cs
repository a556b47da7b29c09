/*
 * Presents the Mindfulness of the Breath technique with a header image, a guided script and its
 * coach audio track, while a Techniques session runs on the SVClient connection if one is up. The
 * script sits in a public static method so it can be read without a page instance, and LayoutPage
 * puts it into textBoxText. InitPage starts the session and picks the audio. CleanupPage runs the
 * base cleanup before stopping the session under the same connection test.
 */
using UnityEngine;

public class PageMindfulnessOfBreath : PageBase
{
    /// <summary>
    /// Depends on no page state and returns the same verbatim literal on every call.
    /// </summary>
    public static string GetTextBoxText()
    {
        // Inside this verbatim string, a doubled quote is one quote character, and each blank line
        // stays an empty line in the returned text.
        return
            @"MINDFULNESS OF THE BREATH

We are going to practice mindfulness of the breath now, shifting from your daily ""doing"" mode to a ""being"" mode, in which you experience things simply as they are...leaving behind what you think ""should be"" or what you fear might come...taking on an attitude of curiosity and acceptance, without any criticism or self-judgment...using your breath as an anchor to the present moment.

So now, let go of the rest of the day. Sit in your chair in a dignified posture that embodies wakefulness. Allow your head to be balanced on your neck and place your hands on your lap or on your knees. Let go of any tension in your shoulders, allowing them to relax...and drop.

Soften your facial muscles. Now focus your awareness on the contact points between your body and the chair.

Sit as if you were a mountain, fully present, stable and grounded.

Become aware that you are breathing. Notice how your breath flows by itself. Bring your attention to your belly. Feel it expand as you inhale...and feel it deflate as you exhale.

While breathing, focus your attention on anywhere in your body that the sensations of breathing are vivid for you. For example, you may choose to focus on the air coming in and leaving through your nostrils. Connect with anywhere in your body that you feel your breath.

Spend a few moments feeling your breath coming into your body and leaving your body.

Ride the waves of breath sensations, giving them your full attention, moment by moment by moment, breath by breath by breath.

As you sit, stay in touch with the full breath, coming into your body and the full duration of each breath leaving your body. Feel the breath sensations, moment by moment by moment.

Stay focused on the vivid sense of breathing. Your deep attention is cultivating greater intimacy and familiarity with your own breath. Let each breath come and go in its own pace. Feel the sensations of your breath moving in and out, moment by moment by moment.

You may find that it is not easy to keep your attention on your breath. The mind has a life of its own, invariably taking off into the past or into the future, planning, worrying... liking or disliking... daydreaming...impatience...boredom...or even sleepiness. This is completely normal.

When you notice that your mind is no longer focused on your breathing, notice what your mind is focused on in that moment. And then gently let go of it. Don't push it away, simply recognize it; and let it be. Then shift your attention to your belly or nostrils - going back to the breath.

Whether you are inhaling or exhaling, have your breathing be the center of your field of awareness. If your mind wanders away from the breath from time to time - as it will - each and every time, gently and patiently, note what is on your mind in this moment. Whatever it is, note what your mind is doing: thinking or planning. And without being critical or judging, simply recognize what is arising for what it is... and let it be.

Now come back to feeling this breath at this moment and begin again... observing breath after breath, staying present, here and now.

It is in the nature of the mind to wander. It is not a failure if during this workshop your focus does not stay on the breath. It is all about discovering something very important about your mind itself: that it has waves, like ocean waves.

So it is never a matter of putting a stop to it, trying to shut off your thinking or make your mind go blank, but rather familiarizing yourself with the nature and the ways of your own mind, and cultivating a deeper intimacy with it, an observation grounded in an awareness that is bigger, wiser, and usually kinder, than thinking. This awareness grows as you bring your mind, gently, back to your breath over and over and over again. Allow each breath to be a new beginning, and each exhale a complete letting go.

Sitting here, now, you are fully awake, gently resting in awareness, not forcing anything. Moment after moment, be fully in touch with your breath as it comes into your body, and as it leaves your body and comes back, over and over again.

Soon you will hear the sound of a bell to signal the end of this workshop, Mindfulness of the Breath. Please use the sound of the bell to gently bring this practice to a close.";
    }

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // Uses the same header image path as the other technique pages.
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // Without a client instance or a live connection, no session is started and the recording
        // flag is not touched; the page itself still opens.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Mindfulness of Breath");
            // The type and name are set first, then the session is started, and then the user's
            // recording flag is raised. Cleanup undoes the last two steps in the same order.
            SVClient.instance.SVSessionStart();
            ActiveUser.instance.SetRecordingSession(true);
        }
		
		// Audio is requested regardless of the connection check above.
		playAudio = true;
		// The playlist item is picked by enum value from CoachAudioPlaylist.
		audioPlaylistItem = CoachAudioPlaylist.Item.MindfulnessOfTheBreath;
    }

    public override void LayoutPage()
    {
        titleText = @"Mindfulness of the Breath";
		// The body style font is reset to size 22 on each layout pass.
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		textBoxText = GetTextBoxText();
		// MainText is cleared, so the script is held only in textBoxText.
		this.MainText = "";
    }
    
    /// <summary>
    /// The empty override replaces the base pass without calling it, so this page adds nothing
    /// during this GUI pass.
    /// </summary>
    public override void PassOnGUIPage()
    {
    }
    
    public override void CleanupPage()
    {
        // Base cleanup runs before the session is stopped.
        base.CleanupPage();

        // The stop is guarded by the same test as the start, checked again at cleanup time.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
