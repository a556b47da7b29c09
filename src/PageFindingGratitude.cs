/*
 * Runs the gratitude and trust guided technique. InitPage loads the page image and, when SVClient
 * exists and is connected, starts a recorded Techniques session labelled "Finding Gratitude". It
 * then requests coach audio for the matching playlist item. LayoutPage sets the font and the title
 * and builds the long script as one text box string, one paragraph at a time. CleanupPage runs
 * base cleanup, then stops the session and clears the user's recording flag under the same
 * connection check. The start in InitPage and the stop in CleanupPage bracket the page's lifetime.
 */
using UnityEngine;


public class PageFindingGratitude : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // The null check comes first, so IsConnected is only called on an existing instance.
        // Without a client or a connection, the page still shows and plays its audio, but no
        // session is recorded.
        if (SVClient.instance != null 
            && SVClient.instance.IsConnected())
        {
            // The category and display name are set before SVSessionStart. The user is flagged as
            // recording only after the start call.
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Finding Gratitude");
            SVClient.instance.SVSessionStart();
            ActiveUser.instance.SetRecordingSession(true);
        }

        // Audio is requested outside the connection check, so the coach track is set up whether or
        // not a session is recorded. playAudio and audioPlaylistItem are inherited fields, since
        // this class does not declare them.
        playAudio = true;
        audioPlaylistItem = CoachAudioPlaylist.Item.FindingGratitudeAndTrust;

    }

	public override void LayoutPage()
	{
		// Size 22 matches the font size used by the other pages here.
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		titleText = "Finding Gratitude and Trust";

		// The script opens with an upper-case heading. Each paragraph ends in two line breaks,
		// which leaves a blank line between paragraphs.
		textBoxText = "FINDING GRATITUDE AND TRUST\n\n";
		textBoxText += "Emotions are quite interesting. You know that they can vary tremendously: you can feel happy, peaceful, sad, angry...\n\n";

		textBoxText += "But you also know how powerful your emotions are. They can actually direct your body and put it into different states. For instance, when a situation in your life is challenging, it may trigger you to feel emotional stress. This will then direct your body into a stressful state as well. On the other hand if you feel at ease, your body will then be directed into a state of ease.\n\n";

		textBoxText += "With training, you can intentionally shift your emotions so that your body can be brought into a state of ease. This will get you through your day with more energy, fewer errors, and more productivity...even if you are experiencing external circumstances that are difficult for you.\n\n";

		textBoxText += "Changing your emotional state is really about shifting your attention from a negative viewpoint to a positive viewpoint, and then noticing the feelings you begin to experience after deciding to shift your attention to a positive viewpoint.\n\n";

		textBoxText += "A wonderful positive viewpoint you can shift your attention to is gratitude. Gratitude is often associated with being thankful for the goodness in your life. You can even feel grateful for the challenging lessons that life sometimes brings.\n\n";

		textBoxText += "Reflect on what gratitude means to you. Does it include appreciation? Thankfulness? Do you see gratitude as being a mental, emotional, physical or spiritual experience?\n\n";

		textBoxText += "Gratitude has been recognized for centuries, by every culture, as one of the most powerful human emotions. Gratitude is also an attitude that can be used to change emotional states.\n\n";

		// The two literals joined with + form a single paragraph, which is appended in one step.
		textBoxText += "To shift to a state of gratitude, think of something or someone that brings you comfort: a time, a place, a person, a pet... " +
			"Sense the comfort that it brings you and then feel the emotion of gratitude, or love, for that person or thing.\n\n";

		textBoxText += "Gently allow the thought of the person, place or object to fade out as you enjoy maintaining your attention on this positive feeling.\n\n";

		textBoxText += "Where in your body are you feeling this gratitude? Is it soft or exhilarating? Is it accompanied by a feeling of love or happiness? Does it make you want to smile?\n\n";

		textBoxText += "Now think of other things or people in your life that you are grateful for. Each time you realize one, start to focus on the many positive feelings that gratitude produces in you. \n\n";

		textBoxText += "The more you practice shifting your attention to a positive emotion and a thought of gratitude, the easier and more gratifying it will become. So practice finding gratitude often.\n\n";

		textBoxText += "Another powerful way to change your emotional state is to observe when you are feeling either doubt or trust in any given moment. Consider what doubt and trust mean to you.\n\n";

		textBoxText += "Doubt leads us to fear, panic, suspicion, and bitterness. Trust, however, leads us towards possibility, creative thinking and joy in our living. Learning how to hold a deep sense of trust, even in doubtful situations, can help you cope more effectively with stress.\n\n";

		textBoxText += "So, now, re-experience a state of gratitude for whatever you realized brings you comfort. Stop and let go of daily hassles and worries. Gently allow the thought of what brings you comfort to fade out and maintain that feeling of gratitude and the feelings of any other positive emotions, like love and happiness, it is producing in you.\n\n";

		textBoxText += "Make a decision to take mini breaks throughout the day so that you can cultivate the state of gratitude in your daily life.\n\n";

		textBoxText += "Bringing your attention back to your heart, while consciously breathing into it, is a mini-break you can take that may help you to cultivate gratitude. Let's practice this.\n\n";

		textBoxText += "Shift your attention to your heart. We'll count a few breath cycles backward, while you focus on the feelings in your heart. Imagine exhaling and inhaling through your heart...\n\n";

		// The countdown is plain text: five breath cycles from 5 down to 1, each with an in step
		// and an out step. Nothing here paces or times it.
		textBoxText += "5, breathing in... 5, breathing out... 4, breathing in... 4, breathing out... 3, breathing in... 3, breathing out... 2, breathing in... 2, breathing out... 1, breathing in... 1, breathing out\n\n";

		textBoxText += "Now experience a feeling of openness and acceptance for loved ones in your life.\n\n";

		textBoxText += "Think of a special someone that you love unconditionally and concentrate on the feeling that focusing on that person gives you...it can be a child or your pet...feel the love and openness towards this being.\n\n";

		textBoxText += "Visualize a special encounter and maintain your attention on the positive feeling and the joy of being in that moment. Can you feel gratitude for this encounter?\n\n";

		textBoxText += "Take a moment or two to let these feelings settle in and feel them permeating through your entire body. Realize that you can create this feeling and this state at will. Imagine sharing this feeling of gratitude with people you appreciate.\n\n";

		// The closing paragraph has no trailing line breaks, so the text ends on its last
		// sentence.
		textBoxText += "When you begin to return to your daily activities, carry these feelings of gratitude, love and trust with you and find moments when you can enjoy gently radiating them out to others.";
	}
	
    public override void PassOnGUIPage()
    {
        
    }

    public override void CleanupPage()
    {
        // Base cleanup runs before the session is stopped.
        base.CleanupPage();
        // The connection is checked again rather than remembered from InitPage, so the stop
        // happens only if the client is connected at cleanup time.
        if (SVClient.instance != null
            && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();
            // The recording flag is cleared after the stop, the reverse of the order used in
            // InitPage.
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
