/*
 * Presents the Mindfulness of Thoughts technique with a header image, a guided script and its
 * coach audio track. While the page is open, a Techniques session named for this technique runs on
 * the SVClient connection if one is up. The script comes from a public static method that
 * LayoutPage copies into textBoxText. InitPage starts the session and selects the audio, and
 * CleanupPage runs the base cleanup before stopping the session when the client is still
 * connected.
 */
using UnityEngine;

public class PageMindfulnessOfThoughts : PageBase
{
    /// <summary>
    /// Static and stateless: callers can fetch the script without creating the page, and each call
    /// returns the same literal.
    /// </summary>
    public static string GetTextBoxText()
    {
        // Verbatim literal: its line breaks and blank lines become part of the returned text, so
        // changing the layout of the source changes the text placed in textBoxText.
        return
            @"MINDFULNESS OF THOUGHTS

Mindfulness teaches us to view thoughts and feelings as passing events in the mind and body... simple products of the mind and body that arise, stay for a while, and then disperse. There is no need to engage in them or run away from them. We can simply watch them come, affect us as they do, and fade away.

Without attachment or resistance to what comes up, take a few moments to view your own passing thoughts and feelings.

Now let your awareness gently shift to focus on the sense of hearing. We are constantly surrounded by sounds drawing out our sense of hearing like radar - allowing it to range into the distance and into proximity.

Observe all sounds, right now, in this moment. Accept the fact that sounds are here, right now, accepting the sounds just as they are. Give your full attention to hearing whatever can be heard, just as it is: sounds and the spaces between sounds, and silence, moment by moment, being in touch with hearing.

Sounds near, and sounds far... allow them to be... just as they are. Have a simple awareness of them, moment by moment by moment.

Notice your judging mind. Yes, any judgments or evaluations you make about the sounds you are hearing, whether some sounds are pleasing and some sounds are not, whether some you wish were louder and other sounds absent altogether.

Adopt a different attitude now. Simply let whatever sounds you hear be as they are: sounds and the spaces between them, moment by moment by moment. Bring your mind back to hearing when it drifts away.

And now, when you are ready, let's let go of hearing, even though the sounds will still be there. Consciously observe the stream of thinking itself and make it the center of your field of awareness.

This is not the same as inviting yourself to think as many thoughts as you can. Or even to search for thoughts, not conceptualizing or analyzing, or chewing them over - but rather to simply recognize them as thoughts in the center of the field of awareness, just as you did with the breath and the sounds. Simply be aware of thoughts just the way you were with sounds, paying attention in each moment, observing thoughts as simple events in the field of awareness: thoughts that arise and linger ever so briefly, and then pass away just like sounds or the clouds in the sky.

Observe their various features, their emotional charge, whether they are pleasant or unpleasant or neutral.

Thoughts are simple events. Don't get pulled into the content and into the thought-stream itself. One thought just leads to another. See them as they are, rather than as the truth or as an integral part of yourself. Simply sit by the bank of the thought stream as it flows along.

When you are pulled into the stream, just notice that has happened and gently pull yourself out of the stream once again - reestablishing yourself on the bank. Seeing thoughts just as they are, right now, aware of each thought as a thought, not as the truth, not as a fact, but as one more feature, and sometimes a very powerful one, of the interior landscape of our lives.

Now take a minute to simply observe your thoughts.

Now take a half a minute to rest here in awareness of your thought stream, moment by moment by moment...perhaps seeing much more clearly than usual exactly what is unfolding. Notice the constant commentary in your mind...the ongoing chatter. See each thought vividly as it arises, lingers, and dissolves ...and then another thought arises. Also begin to detect and recognize those pauses as well.

Now sitting here, attend to your thoughts as events, as bubbles, or tiny whirlpools in the stream of the mind that you don't have to take personally, that you can see in your awareness without getting caught up in them. Come back over and over again to this awareness. If you do get lost in thoughts, recognize them as events that are passing and fading away and then return to noticing your thoughts and the spaces between them.

When you are ready, let go of the thought stream. Just let yourself rest in awareness without attempting to fixate on any object of attention.

Rest in what is sometimes called pure awareness. This type of awareness can hold anything, any aspect of our unfolding experience, including our deepest fears and darkest thoughts. We are not disturbed or harmed by any of it. Enjoy the pure awareness of it all just as it is.

This awareness provides a new way to be, free of judgment and self criticism... a new way to live, that is authentic and reconnects us to our natural wholeness, wisdom and happiness... fully embodied, at home right here, right now in your own body and skin, with things exactly as they are, accepted and curiously explored... whatever is happening right now, whatever it is.

Soon you will hear the sound of a bell ringing to signal the end of this workshop, Mindfulness of Thoughts. Please use the sound of the bell to gently bring this practice to a close.";
    }

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // Loaded each time the page is initialised, from the path the other technique pages also
        // use.
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");
		
        // Starting a session needs both a client instance and an open connection. Otherwise the
        // block is skipped and the user's recording flag keeps its prior value.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // This name is what tells this technique's session apart from those of the other
            // Techniques pages, which pass their own names.
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Mindfulness of Thoughts");
            SVClient.instance.SVSessionStart();
            // Recording is flagged on only after the session has been started.
            ActiveUser.instance.SetRecordingSession(true);
        }

		// These lines run even without a connection, so the audio is selected whether or not a
		// session is recorded.
		playAudio = true;
		audioPlaylistItem = CoachAudioPlaylist.Item.MindfulnessOfThoughts;
    }
	
    public override void LayoutPage()
    {
        titleText = @"Mindfulness of Thoughts";
		// Font size 22 is fetched from the default provider on each layout.
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		textBoxText = GetTextBoxText();
        // Cleared on each layout, so MainText holds nothing while textBoxText carries the script.
        this.MainText = "";
    }
    
    /// <summary>
    /// No page-specific drawing happens here; the empty body also keeps the base implementation of
    /// this pass from running.
    /// </summary>
    public override void PassOnGUIPage()
    {
    }
    
    public override void CleanupPage()
    {
        // The base cleanup goes first, ahead of the session stop.
        base.CleanupPage();

        // Rechecks the client at cleanup time. If the connection has dropped since InitPage,
        // neither SVSessionStop nor the flag reset is called.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();
            // Lowers the recording flag that was raised in InitPage.
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
