/*
 * Shows a long guided breathing workshop text beside a fixed image, with a coach audio item queued
 * for the page. When a connected client instance exists, it also wraps the page's lifetime in a
 * recorded techniques session. InitPage starts the session and marks the active user as recording.
 * LayoutPage builds the title and text box content, and CleanupPage stops the session and clears
 * the recording flag. Start and stop each test the connection afresh, so whether the stop runs
 * depends on the connection state at cleanup, not on whether a start happened earlier.
 */
using UnityEngine;

using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.UnityEngine;
using TeldeTix.Diagnostics;


/// <summary>
/// Text-only workshop page; its behaviour beyond loading content, session bracketing and audio
/// selection comes from PageBase.
/// </summary>
public class PageAdvancedBreathing : PageBase
{
    /// <summary>
    /// Loads the page image, opens a recorded session only when a client instance exists and
    /// reports a connection, and always selects the coach audio item.
    /// </summary>
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // The texture is loaded by resource path on every initialization and is not cached by this
        // class between visits.
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // The null test comes first so IsConnected is never called on a missing instance; with no
        // instance or no connection, the page still shows its text and audio but records nothing.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // The session type and its label are set before SVSessionStart is called, so the start
            // follows the labelling.
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Advanced Breathing");
            SVClient.instance.SVSessionStart();

            // The recording flag is raised only inside the connected branch; CleanupPage lowers it
            // under the same condition.
            ActiveUser.instance.SetRecordingSession(true);
        }

        // These audio settings are assigned outside the connection check, so audio selection does
        // not depend on a client being present.
        playAudio = true;
        audioPlaylistItem = CoachAudioPlaylist.Item.AdvancedBreathing;
    }

    /// <summary>
    /// Rebuilds the title, font and full workshop text on every layout pass; nothing is cached
    /// between calls.
    /// </summary>
    public override void LayoutPage()
    {
        titleText = "Advanced Breathing";

        // The font is set on the text box style before the text is assigned, at size 22 from the
        // default provider.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
        // Paragraphs are separated by a blank line ("\n\n"). The product name and its possessive
        // form are read from Project.Config.Current each time layout runs, so the text always uses
        // the current configuration values.
        textBoxText = "ADVANCED BREATHING\n" +
            "\n" +
            "Before we begin this in-depth breathing workshop, we first need to let go and " +
            "relax, putting ourselves in a receptive state. Find a tall straight-backed chair, and sit comfortably. " +
            "Balance your upper body by imagining a straight line going from your pelvis up through the top of your head.\n" +
            "\n" +
            "Not dropping your head forwards, allow your head to be balanced on your relaxed " +
            "neck and your torso to be erect but not stiff. Try not to slouch or lean back into your chair. " +
            "Keep your legs uncrossed. Place your hands on your knees or on your lap and let your " +
            "shoulders relax and drop. Now focus your attention on your arms and shoulders again and " +
            "let go of any tension you may notice remains there.\n" +
            "\n" +
            "Now sitting comfortably, stable, grounded, be aware of the sensations at the meeting " +
            "points between your body and the chair. Gently place your hand on your abdomen to bring your " +
            "awareness there and to help you let go of muscles that are still tight or tense.\n" +
            "\n" +
            "If you have any intrusive thoughts or worries, just let them go.\n" +
            "\n" +
            "Let yourself melt into your chair.\n" +
            "\n" +
            "Now become aware of your breath. Become aware of the fact you are breathing.\n" +
            "\n" +
            "Breathe effortlessly. Feel free to close your eyes for a little while so that you can focus your " +
            "awareness on your breathing.\n" +
            "\n" +
            "First we'll explore abdominal breathing.\n" +
            "\n" +
            "Place one hand over your lower abdomen and one on your chest and breathe comfortably, through your nose if you can. " +
            "Use your hands to help you become aware of your breathing, to help you notice where your body " +
            "moves as the air flows in and out. Continue paying attention to your breathing for a few " +
            "breathing cycles.\n" +
            "\n" +
            "Where do you feel the movement? Which hand do you notice moves the most? If the hand placed on your abdomen moves more than the hand on the chest, you are on the right track...if not, you will " +
            "find more success by practicing pursed breathing later in this workshop.\n" +
            "\n" +
            "Continue to breathe at your own rhythm, gently and slowly...Feel your abdomen moving under your hand.\n" +
            "\n" +
            "Do these actions with the next few breaths: As you breathe out, let go of tension. Allow your shoulders " +
            "to stay relaxed. As you breathe out, think of pulling your abdomen in just a little bit at the end of each exhalation.\n" +
            "\n" +
            "At the end of your next exhalation, gently pull in your abdominal muscles to help you exhale a little more through your mouth. As you exhale, whisper \"Whhhh....\" as if you are blowing out a candle. Imagine you are breathing through your bellybutton...exhaling and inhaling through your bellybutton...this will help you focus...Let the air flow in passively, no effort needed...Slowly and gently inhale through your nose. Exhale through your mouth whispering \"Whhhh....\" Notice any tension in your abdomen and let it go while exhaling \"Whhhh...\" Notice air passing in and out of your nose and mouth. Ride on the waves of the sensations of the breath. Feel the sensations of the breath moving in and out, moment by moment, by moment, your heart beat smoothing. As you continue to focus on your breath, stay in touch with each entire breath as it comes in and leaves the body. As you breathe in, feel your whole abdomen widening and your pelvis opening up.\n" +
            "\n" +
            "Feel the movement in the lower part of your back as you inhale... Then let the air out slowly and comfortably while imagining you are blowing out a candle (or blowing soap bubbles). Breathe this way for two more inhale/exhale cycles.\n" +
            "\n" +
            "Now let's try something more. As you breathe in, imagine a balloon in your abdomen filling with air as you inhale. Then feel it deflating as you exhale. Imagine this for a few breaths.\n" +
            "\n" +
            "Continuing to breathe with the balloon for a few minutes, notice the internal feelings as the balloon is expanding on your inhale and contracting on your exhale. Now while you continue to breathe easily, take a moment to open your eyes and notice how your body feels and how your natural heart rate changes feel smooth.\n" +
            "\n" +
            "Now let's try another abdominal breathing exercise. Find a package of baking flour or anything that weighs around 2 pounds.\n" +
            "\n" +
            "Find a comfy place to lie down. Then place this 2-pound weight on your abdomen and make sure you're comfortable. Place this weight over your navel, and simply observe what it feels like as you breathe in and out\n" +
            "\n" +
            "Allow your eyes to close. Feel your abdomen moving as you inhale and are lifting the weight up. As you exhale, feel your abdomen becoming flat and the weight pushing the air out. " +
            "Now gently inhale and push the weight up, and as you exhale allow the weight to push your air out. Allow the air to flow evenly and slowly. Imagine the waves of breath. " +
            "Feel the weight rising and your abdomen expanding during inhalation and the weight sinking and your abdomen flattening during exhalation. Continue this breathing for a few moments. \n" +
            "\n" +
            "Now that we've explored abdominal breathing, remove the 2-pound weight as we will now try pursed-lip breathing.\n" +
            "\n" +
            "Pursed-lip breathing uses the \"Whhhh\" candle-blowing breathing we have already tried. Lengthening our exhalation is the " +
            "single most important thing we can do to regulate our response to stress.\n" +
            "\n" +
            "As we practice pursed-lip breathing, this important lengthening of the exhalation " +
            "will be our goal. We'll keep breathing effortlessly like we have been doing: effortlessly " +
            "breathing and relaxing our abdomen muscles. Slowing down our exhalation is natural, as if we took an inflated balloon and let " +
            "the air out slowly and gently.\n" +
            "\n" +
            "Purse your lips as if you were going to blow out a candle, or as if you were going to whistle. Relax your lips a little more than if you were really whistling. You can also imagine yourself blowing soap bubbles.\n" +
            "\n" +
            "Breathe in, and breathe out slowly, gently, naturally. Breathe with your lips gently pursed for a few moments, feeling your exhalation naturally lengthening as you blow out your candle or blow bubbles.\n" +
            "\n" +
            "You're ready for paced breathing. We won't be using "
            + Project.Config.Current.ProductNamePossessive
            + " interactive pacer in this workshop. Instead, we'll be pacing our breath independently, with our eyes closed.\n" +
            "\n" +
            "Breathe and consider the length of each breath. Become aware of your breathing pace.\n" +
            "\n" +
            "Notice how long it takes for you to complete one breath cycle of inhale and exhale...inhale slowly, counting 1...2...3...\n" +
            "\n" +
            "Then exhale, counting 1...2...3....\n" +
            "\n" +
            "Gradually begin to lengthen the exhalation by silently counting to yourself. After your next inhale has completed, exhale counting 1...2...3...4... \n" +
            "\n" +
            "Let all the air out and then let the breath flow in easily. Let it go slowly and comfortably, slowing down a bit each time so that as you count, the numbers gradually increase...\n" +
            "\n" +
            "As you slowly exhale, without any effort, breathing in will also get easier. " +
            "Allow the exhalation to lengthen as your body settles into peacefulness. " +
            "Prolonged exhalation is wonderful for achieving mental balance, calm under fire, " +
            "and for moving into an unhurried, purposeful state. So, now, allow the air to flow in and out of " +
            "your nose for the next few moments while you count the duration of the exhalation.\n" +
            "\n" +
            "Now allow your breath to relax your body. Just breathe slowly, fully, easily. Give yourself permission to let go of any tension and enjoy breathing.\n" +
            "\n" +
            "Now that you've completed all the advanced breathing exercises in this workshop, you can use them anytime you want calm, " +
            "balancing breath and a clear mind. If you encountered problems with this breathing workshop, please take the Remedial Audio Clinic where we share many ideas that can be used" +
            " for overcoming obstacles such as dizziness. The Remedial Clinic is also in your "
            + Project.Config.Current.ProductName
            + " User Guide.";

        // MainText is emptied so the page's content comes only from textBoxText.
        MainText = "";
	}

	/// <summary>
	/// No per-frame GUI drawing of its own; the override is intentionally empty.
	/// </summary>
	public override void PassOnGUIPage()
	{
	}

	/// <summary>
	/// Base cleanup runs first, then the session is closed if a connected client instance still
	/// exists.
	/// </summary>
	public override void CleanupPage()
	{
        base.CleanupPage();

        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // Stopping the session comes before clearing the recording flag, the reverse of the
            // order used in InitPage.
            SVClient.instance.SVSessionStop();
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
