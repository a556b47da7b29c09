/*
 * Shows a fixed page of remedial breathing tips and records a server session while the page is
 * open. InitPage loads the page image. Only when SVClient exists and reports a connection does it
 * tag the session as a Techniques session named after the page, start the session and mark the
 * active user as recording. CleanupPage runs the base cleanup and then, under the same connection
 * test, stops the session and clears the recording mark. LayoutPage rebuilds the title and body
 * text on each layout pass, and PassOnGUIPage adds no per-frame work of its own.
 */
using UnityEngine;

public class PageRemedialClinic : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // The same image path is loaded by the Safe Place page.
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // Both the null check and the connection check matter: without a client or a connection
        // the page still shows its text, but no session is started and the user is not marked as
        // recording.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // The session type and name are set before SVSessionStart is called.
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Remedial Clinic");

            SVClient.instance.SVSessionStart();

            var user = ActiveUser.instance;

            // The recording mark set here is cleared again in CleanupPage.
            user.SetRecordingSession(true);
        }
	}

    public override void LayoutPage()
    {
        // The font is set to size 22 on every layout pass, before the text is assigned.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        this.titleText = "Remedial Clinic";

        // The product name is read from the current project config each time the text is built,
        // and it is spliced into several places of the text without being stored on the page.
        this.textBoxText = "REMEDIAL CLINIC\n\n" +
            "Have you felt dizzy while breathing with " + TeldeTix.Project.Config.Current.ProductName + "?\n\n" +
            "Breathing with too much effort can make us feel dizzy. Breathing should be wavelike, without unnatural pauses, effortless. " +
            "Sometimes dizziness means exhalation is too deep or air intake is directed into the chest, rather than to the abdomen. " +
            "Try pursed-lip and abdominal breathing again, focusing on effortlessness.\n\n" +

            "Are your heart rate changes staying choppy and uneven when you're playing " + TeldeTix.Project.Config.Current.ProductName + " Games?\n\n" +

            "- Focus on slowing down your breath. Slowing down the breath, especially slowly down exhalation, " +
            "will help to create more even heart rate changes. which serve to relax your body. Focus on slowing your breathing, not breathing deeper. " +
            "People often tend to try to breathe deeper in order to become relaxed, but this is not the exercise. As long as you lengthen the time you take to exhale, " +
            "deeper breathing will naturally occur...without effort!\n\n" +

            "- Ensure you have proper physical posture. Make sure you're wearing clothes that let you fully relax your abdominal muscles. Open a button if needed " +
            "and relax into your chair. Your air passage should be free. Breathe through your mouth or nose, whichever is more comfortable.\n\n" +

            "- Avoid practicing within an hour before or after a meal; both hunger and feeling full may distract you.\n\n" +

            "- Another thing that may be happening is that you find yourself trying too hard. We've all been taught that in order to achieve a goal, we should put more effort " +
            "into it, try harder. This is not the case with using breathing to smooth the natural changes in your heart rate. Just let go and bring your attention to \"here and now,\" " +
            "focusing on your breath, free of worries. When you simply focus on your breath, effortlessly and free of worries, your heart rate changes will smooth out.\n\n" +

            "- Breathing should be smooth and gentle, flowing like a wave. Try to make sure that your inhalation is not drawn out and that you are not holding your breath.\n\n" +

            "- Be kind to yourself! Adopt a calm and accepting attitude towards your practice. Don't worry about how well you're doing or about interruptions. " +
            "Instead, know that with repetition your ability to regulate yourself and your breathing will grow. Negative emotions, worries and intrusive thoughts can cause " + TeldeTix.Project.Config.Current.ProductName + "'s heart rate waves to become uneven, even if you " +
            "are using these breathing techniques.\n\n" +

            "- Try focusing on the " + TeldeTix.Project.Config.Current.ProductName + " wave line while counting, as you did during paced breathing. We all have a limited capacity to store different bits of information simultaneously, so counting can help us let go of thoughts. You can also try one of the other " + TeldeTix.Project.Config.Current.ProductName + " Workshops: Finding Gratitude and Trust, Awareness Shift, Body Scan, A Safe Place, and The Mindfulness Suite.\n\n" +

            "- Following the heart rate line waves you see on " + TeldeTix.Project.Config.Current.ProductName + " screens can also be helpful. " +
            "Try pacing and leading the line: while you are relaxed and breathing slowly and gently, make a long exhalation to the count of 4 " +
            "or even 5 as long as it feels comfortable to you. When your heart rate wave just begins to rise, start your next inhale. Do it for a few breaths. " +
            "Keep \"following the line,\" inhaling as your heart rate line starts to rise. Gradually, you may find the line starts to show a more harmonious, " +
            "smooth pattern as if your breathing \"tamed it\".";
    }
    

    public override void PassOnGUIPage()
    {
    }

    public override void CleanupPage()
    {
        // Base cleanup runs before the session is stopped.
        base.CleanupPage();

        // The stop is guarded by the same test as the start. If the connection was lost after
        // InitPage, the session stop and the clearing of the recording mark are both skipped here.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();

            var user = ActiveUser.instance;

            user.SetRecordingSession(false);
        }
    }
}
