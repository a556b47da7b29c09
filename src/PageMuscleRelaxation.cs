/*
 * Presents a short progressive muscle relaxation guide with a header image and its coach audio
 * track, and records a Techniques session on the SVClient connection while the page is open if one
 * is up. InitPage starts the session and selects the audio, LayoutPage sets the title, font and
 * text, and CleanupPage runs the base cleanup and then stops the session.
 */
using UnityEngine;

public class PageMuscleRelaxation : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");
		
        // No client or no connection means no session and no change to the recording flag; the
        // audio is still selected below.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Muscle Relaxation");
            SVClient.instance.SVSessionStart();
            ActiveUser.instance.SetRecordingSession(true);
        }

		playAudio = true;
		audioPlaylistItem = CoachAudioPlaylist.Item.ShortProgressiveMuscleRelaxation;
    }

    public override void LayoutPage()
    {
        titleText = @"Short Progressive Muscle Relaxation";
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		textBoxText =
 @"SHORT PROGRESSIVE MUSCLE RELAXATION

As you are sitting comfortably, notice where you are holding tension in your body.

Notice whether it's in your neck, your jaw, your shoulders, your arms, your fists...

When you encounter tension, let it go.

Notice your back, your hips, and your legs.

Let the tension go wherever you find it.

Now tense your fists for 10 seconds. Don't hold your breath or try too hard while you are tensing. Then release your fists for 10 seconds.

Now raise your shoulders to your ears for 10 seconds.

Then relax and let your shoulders go for 10 seconds.

Now tense your arms for 10 seconds. Then release for 10 seconds.

Now raise your knees for 10 seconds. Then release and let go for 10 seconds.

Feel the ground under your feet.  Relax into your chair.";
		// Cleared on each layout, so the guide is held only in textBoxText.
		this.MainText = "";
    }
    
    public override void PassOnGUIPage()
    {
    }
    
    public override void CleanupPage()
    {
        base.CleanupPage();

        if (SVClient.instance != null && SVClient.instance.IsConnected()) 	// Close session
        {
            SVClient.instance.SVSessionStop();
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
