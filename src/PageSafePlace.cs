/*
 * Shows a guided safe-place visualisation text with coach audio and records a server session while
 * the page is open. InitPage loads the image. Only when SVClient exists and is connected does it
 * start a Techniques session named after the page and mark the user as recording. It then asks for
 * the SafePlace item of the coach audio playlist to be played. LayoutPage fills the title, font
 * and long text and empties MainText. CleanupPage runs the base cleanup and then stops the session
 * and clears the recording mark under the same connection test.
 */
using UnityEngine;

public class PageSafePlace : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // With no client or no connection the session steps are skipped. Audio is still requested,
        // because the two audio assignments below sit outside this check.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Safe Place");

            SVClient.instance.SVSessionStart();

            var user = ActiveUser.instance;

            user.SetRecordingSession(true);
        }

        // playAudio and audioPlaylistItem are set together, and the playlist item selects the
        // SafePlace entry.
        this.playAudio = true;
        this.audioPlaylistItem = CoachAudioPlaylist.Item.SafePlace;
    }

    public override void LayoutPage()
    {
        this.titleText = "Safe Place";

        // Font size 22 is set on each layout pass, after the title and before the text.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        this.textBoxText = "SAFE PLACE\n\n" +
            "Take a moment to picture a scene that symbolizes comfort, relaxation, safety, warmth, and the absence of outside pressures. Choose a scene that could create a feeling of peacefulness and serenity for you. It can be somewhere you have been...or it could be a place you now imagine. Feel free to use whatever environment works for you...some people choose their bedroom, a beach, or a scenic view. Be sure the place feels peaceful and safe to you.\n\n" +
            "Take a moment to close your eyes and picture yourself in your peaceful spot.\n\n" +
            "Now imagine you are a movie director. Take a few moments to create the scene for your safe place. Develop all your senses within this scene, adding as many details as you like to make this image as vivid as possible.\n\n" +
            "Visualize: Visualize your entire Safe Place. As you gaze around what do you see?\n\n" +
            "Do you notice any colors or shapes in your peaceful spot.\n\n" +
            "Listen. Use your imagination to begin listening to the sounds in your special place. Can you sense the quality of the sounds that are here? Are they loud or soft? Enjoy the vibrations that these sounds make!\n\n" +
            "Taste and smell: Now imagine your world has various scents. Are any of these fragrances pleasantly familiar to you? Feel the aromas around you moving through your mouth and nose, developing depth and comforting you.\n\n" +
            "Feel: Now get in touch with the feelings this world produces in you. What satisfying sensations are you experiencing within your body when you are in your serene place? Feel the temperature and quality of the air on your skin as you relax into your comfortable spot. Enjoy any feelings of contentment that you may now feel. While being in this wonderful place, what pleasurable emotions have been arising? Enjoy the feeling of relaxing into your special world.\n\n" +
            "Relax and enjoy.\n\n" +
            "If you notice any unwanted thoughts or feelings, acknowledge them. Then simply let them go. Attach them to a leaf floating away, downstream, or to a bird flying off, over the horizon... and then return to experiencing the wonders of your world.\n\n" +
            "Relax and enjoy.\n\n" +
            "This is your own safe place.\n\n" +
            "Staying with the special feelings you have created, perhaps calm and relaxed feelings, keep your eyes closed while returning to this room. Begin to realize that you can stay connected to these feelings; they are yours. Perhaps you can even sense the essence of that serene place, wherever you are. When you are ready, preserving the feelings and state that you created within you, slowly open your eyes.\n\n" +
            "This safe place, this peaceful feeling, is always a part of you. Remember, you can always call it forth, create it again, and feel it anytime during the day, wherever you are. Enjoy creating relaxation in your life!";

        // MainText is set to an empty string on every layout pass, leaving the text box as the
        // only text this page fills.
        this.MainText = "";
    }

    public override void PassOnGUIPage()
    {
    }

    public override void CleanupPage()
    {
        // Base cleanup runs first, then the session stop, in the same order as the Remedial Clinic
        // page.
        base.CleanupPage();

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();

            var user = ActiveUser.instance;

            // Clears the recording mark set in InitPage.
            user.SetRecordingSession(false);
        }
    }
}
