/*
 * Shows a fixed reading about mental imagery with a header image, and while the page is open it
 * records a Techniques session on the SVClient connection if one is up. InitPage loads the image
 * and starts the session. LayoutPage fills in the title and body text, and CleanupPage runs the
 * base cleanup before stopping the session. Both the start and the stop use the same
 * null-and-connected test.
 */
using UnityEngine;

public class PageMentalImagery : PageBase
{
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
	{
        // Loaded on each InitPage; the other technique pages in this set load the same image path.
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");
        
        // Both the instance and its connection are checked. With either missing, the page still
        // opens, but no session is started and the recording flag keeps its previous value.
        if (SVClient.instance != null && SVClient.instance.IsConnected()) 	// Begin a session
        {
            // The second argument names this particular technique within the Techniques session
            // type.
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Mental Imagery");
            SVClient.instance.SVSessionStart();
            // The user's recording flag is raised only after SVSessionStart, mirroring
            // CleanupPage, which lowers it after SVSessionStop.
            ActiveUser.instance.SetRecordingSession(true);
        }
	}

    /// <summary>
    /// Unlike the other technique pages here, this page never sets playAudio or audioPlaylistItem
    /// and does not clear MainText.
    /// </summary>
    public override void LayoutPage()
    {
        // The font is applied again on each layout pass rather than once in InitPage.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        titleText = "THE POWER OF MENTAL IMAGERY";
        // Verbatim string: line breaks are kept as written, blank lines stay as empty lines, and
        // each doubled quote yields one literal quote character.
        textBoxText =
 @"The Power of Mental Imagery

Science and experience both support the fact that conscious exercises like visualization, imagery, and self-hypnosis improve mental and physical performance.

The brain thinks in pictures, and these techniques use information in physical forms and images, instead of words. By imagining events and actions while engaging all five senses we can create a powerful tool, a kind of mental reprogramming. When we create a mental image and repeat it, the brain feels familiar with the image and provides the confidence that we will succeed. Seeing yourself already achieving your goal makes your brain believe that attaining that goal is possible.

Let's consider that when something is embedded into your mind in clear detail, it becomes part of your reality. Your subconscious mind does not know the difference between something that is real and something that was vividly imagined.

So, when you continually see yourself achieving your goal, your subconscious mind will move you into actions that align with the mental image you hold.

The clearer the image, the greater the effect it has on the body. Visualization positively informs the nervous system, muscles, and fibers of the body.

Now pick something you wish to perform successfully. Close your eyes and picture yourself doing it. Feel your muscles and the rest of your body while you are doing this thing.

Feel yourself under complete control of the situation.

Mentally picture this occurring with perfect form and with perfect success. See the images as clearly as you can. Mentally, turn your head around to see whatever is around you.

Try to visualize yourself 5 minutes after you have successfully completed your task. Embrace the feeling of satisfaction and fulfillment. Always focus on what you want to happen, on the desired outcome and not on what you are afraid will happen.

Allow yourself to become aware of the present moment, deliberately adopting good, upright posture. Feel free to sit or stand, whatever is more comfortable for you. Close your eyes if it feels comfortable for you. Rest in an awareness of your inner experience, opening to it and asking, ""What is my experience right now?"" Acknowledge the thoughts that are going through your mind, making a gentle note of those thoughts, regarding them as temporary mental events - perhaps becoming aware of their content in words. ""What feelings are here?"" Feel yourself opening to any sense of emotional discomfort or unpleasant feelings. ""What body sensations are here right now?"" Quickly scan your body to notice any sensations of tightness or bracing.

Gather or redirect your attention and focus on the physical sensations of breathing itself. Move in close to the sense of the breath, feeling the abdomen as it expands with each breath you take in and falls back with each exhale. Use your full awareness to follow the breath all the way in, and all the way out. Use breathing itself to anchor you in the present moment.

If you find your mind racing and distracting you from your breath, try this counting method:

As you breathe out, count 1 in your mind, breathe in count 2. Breathe out, count 2 and continue through 10, then return to 1 again. This overlapping counting is like a string, which attaches your attention to your breath.

Expand the field of awareness to include also a sense of the body as a whole. With any sensations of discomfort, tension or resistance, notice how some are lingering, some are changing. Acknowledge the fact that sensations will change even if you don't try to influence them. Experiment with gently breathing into them as you inhale, and breathing out from them as you exhale. Notice a softening and releasing on each exhale, and perhaps try saying to yourself, ""Let me feel what is here.""

And now, bring this experience of open and accepting awareness to the rest of your day. As the day unfolds, whatever circumstances you find yourself in, notice any negative thoughts lingering and just take a few minutes to bring your attention into the body and then return — with a new perspective.";
    }
    
    /// <summary>
    /// The empty override replaces the base pass without calling it, so nothing extra is drawn here
    /// by this page or by the base version.
    /// </summary>
    public override void PassOnGUIPage()
    {
    }
    
    public override void CleanupPage()
    {
        // Base cleanup runs first, and the session is closed and the recording flag cleared
        // afterwards.
        base.CleanupPage();

        // Uses the same test as InitPage, so the stop happens only when the client is present and
        // connected at cleanup time.
        if (SVClient.instance != null && SVClient.instance.IsConnected()) 	// Close session
        {
            SVClient.instance.SVSessionStop();
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
