/*
 * Runs a recorded, audio-backed relaxation technique. InitPage loads the image and selects the
 * LettingGo coach audio. When SVClient exists and is connected, it also labels a Techniques
 * session "Letting Go", starts it and turns on recording for the active user. LayoutPage fills the
 * text box with a long written script. CleanupPage calls the base cleanup first, then stops the
 * session and recording under the same connection check.
 */
using UnityEngine;

/// <summary>
/// Page 'Letting Go' 
/// </summary>
public class PageLettingGo : PageBase {

	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");
		// Without a client or a connection, the page still sets its audio fields and text, but no
		// session starts and nothing is recorded.
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			// The type and label are set before SVSessionStart is called, so they are in place
			// before the session begins.
			SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Letting Go");
			SVClient.instance.SVSessionStart();
			// Recording is switched on for ActiveUser only after the session has started.
			ActiveUser.instance.SetRecordingSession(true);
		}
		// These two fields are set outside the connection check, so the audio choice does not
		// depend on the device.
		playAudio = true;
		audioPlaylistItem = CoachAudioPlaylist.Item.LettingGo;
	}

	public override void LayoutPage() {
		// The body text repeats this title in capitals as its first line.
		titleText = "Letting Go in Daily Life";

		// This is the same 22-point default-provider font the other text pages use.
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		// The script is one concatenated string. Each paragraph is its own literal, usually
		// followed by a separate "\n\n" literal for the blank line, though a few paragraphs carry
		// "\n\n" inside the literal instead. ProductName is inserted once from the current
		// configuration, and the quoted cue words use escaped double quotes. A new paragraph needs
		// both its text and a separator, or it runs into the next one.
		textBoxText =
			"LETTING GO IN DAILY LIFE\n\n" +
			"Get comfortable in a sitting position. Allow your eyes to close, " +
			"and let your body relax and let go... melt into your chair." +
			"\n\n" +

			"For the next few minutes, recreate the relaxing sensations your have experienced in your " + TeldeTix.Project.Config.Current.ProductName + " training. Relax all over. Sigh... " +
			"and allow yourself to breathe effortlessly. Allow a pleasant heaviness to develop. Feel " +
			"free to sigh. Allow comfortable sensations of warmth to flow through your entire body." +
			"\n\n" +

			"Take a few moments to scan your body for places where tension is held. Gently " +
			"release the tension from those areas." +
			"\n\n" +

			"Imagine and sense your muscles, and relax all over. Allow areas you find are " +
			"feeling stiff to loosen. Let your breathing flow freely and easily, without " +
			"any effort." +
			"\n\n" +

			"Imagine your blood vessels widening as you relax so that circulation increases " +
			"without strain or effort. Feel the pleasant pulsing sensations in your fingers." +
			"\n\n" +

			"Enjoy the safety and serenity of being enveloped in this state, this letting-go " +
			"state. Enjoy the heaviness and the warmth." +
			"\n\n" +

			"If you notice any disturbing thought, recognize its presence, acknowledge it, " +
			"and then allow it to gently drift away." +
			"\n\n" +

			"Feel an inner restfulness deepening and know that as you relax and enjoy these " +
			"sensations, you will gain a sense of strength and confidence from the inner " +
			"peacefulness." +
			"\n\n" +

			"With each exhalation, think, \"I am relaxed\". Concentrate on the feelings of " +
			"calm that accompany that relaxation." +
			"\n\n" +

			"Giving in feels freeing... Give in to the good feeling. Surrender to feeling good " +
			"all over." +
			"\n\n" +

			"Now give yourself a cue word or phrase that will help you enter this relaxed state " +
			"whenever you want to. Maybe your word is \"home\" or the name of a pet, a smell " +
			"you love, such as \"vanilla.\" Find your word or phrase." +
			"\n\n" +

			"Think about the words and their meaning to you and feel them more and more. Let " +
			"the words echo and reverberate inside you. Notice the pleasant feelings you " +
			"associate with them. Experience the feelings as you relax more and more." +
			"\n\n" +

			"Imagining color can be soothing and relaxing. Think of a color you are fond of; " +
			"experience its soothing sensations. Imagine this color flowing outward, " +
			"carrying away any tension or strain." +
			"\n\n" +

			"Now imagine a fragrance you are fond of, an aroma that brings memories of " +
			"enjoyment or safety." +
			"\n\n" +

			"Let's try more imagining. Imagine yourself sitting in your chair at work. Notice " +
			"any area of lingering tension and let it go." +

			"\n\n" +

			"Now picture yourself doing a daily activity, like driving, while you stay quite " +
			"relaxed. What sensations can you imagine feeling in your arms?" +
			"\n\n" +

			"Next time you're driving, remind yourself to let go of any extra tension you have in " +
			"any muscles that don't need to be tensed." +
			"\n\n" +

			"Get used to differentiating between muscles that require tension and those that " +
			"don't.\n\n" +

			"When lifting heavy things, or when concentrating deeply, we tend to hold " +
			"our breath. Imagine yourself lifting a heavy rock while breathing smoothly and " +
			"effortlessly. Concentrate on a thought you have, breathing smoothly and " +
			"effortlessly as your thoughts gather and deepen." +
			"\n\n" +

			"Now, visualize yourself standing up in a very relaxed way and walking slowly." +
			"\n\n" +

			"Notice which of your muscles tend to tighten even when you simply imagine this " +
			"movement." +
			"\n\n" +

			"Notice which muscles are meant to be contracted and which are uncomfortably " +
			"tense. Allow the tension to ease." +
			"\n\n" +

			"Notice how your breathing changed as you simply imagined yourself moving. " +
			"Breathe, letting go of any tension." +
			"\n\n" +

			"Now visualize yourself working in front of your computer. Imagine which muscles " +
			"are tight, and feel the sensation. Now, relax these muscles; gently tense these " +
			"muscles for 10 seconds; then relax them again, and let go." +
			"\n\n" +

			"Choose any other activity in your daily routine, like walking or cooking, and do " +
			"the same:  noticing which muscles tighten, relaxing these muscles, gently " +
			"tensing them for 10 seconds, and then relaxing them again, letting go of any " +
			"tension." +
			"\n\n" +

			"Open your eyes and maintain the relaxed feelings. Let your eyes move lazily " +
			"around the room, adjusting to the light." +
			"\n\n" +

			"When you are ready, stand up slowly while exhaling easily and stand with your " +
			"feet planted firmly on the floor, a comfortable distance apart." +
			"\n\n" +

			"Come back to your breathing, relaxing as much as you can. Drop your shoulders; " +
			"loosen your stomach and knees; let your arms hang loosely." +
			"\n\n" +

			"Relax and stand still for a few moments. Sense any areas of your body that may " +
			"need to relax a bit more and enjoy relaxing those areas - one at a time." +
			"\n\n" +

			"Begin to walk slowly. Let your arms swing gently as you walk. Let go as much " +
			"as you can while walking. Scan your body for any contracted muscles. Notice " +
			"which muscles are meant to be contracted and which are uncomfortably tense. " +
			"Allow the tension to ease. Be aware of your breathing as you walk." +
			"\n\n" +

			"Now stand still and relax all the parts of your body that you are not conscious of " +
			"using: your face, your scalp, your eyes, your jaw...\n\nLet your tongue rest " +
			"loosely in your mouth. Breathe easily with your neck, throat, and shoulders, " +
			"fully relaxed - and your stomach relaxed.\n\nFeel the relaxation in your legs, even " +
			"though you are standing." +
			"\n\n" +

			"Remind yourself of your cue word or phrase. Feel each word and let each word " +
			"enhance your overall relaxation." +
			"\n\n" +

			"Develop the feeling of relaxation while standing. Feel an inner restfulness that " +
			"deepens and gives you inner strength and confidence. Let yourself feel " +
			"completely at rest, with your breathing flowing freely and easily." +
			"\n\n" +

			"Now close your eyes and recreate your relaxed feelings. Say to yourself, \"I can " +
			"carry relaxation with me throughout the day.\"" +
			"\n\n" +

			"When you are ready, take a deep breath, gently stretch your body, and open your eyes.\n\n" +

			"Now you are emerging out of this exercise feeling refreshed and centered, tuned " +
			"into your feelings and confident in your internal resources.";
		// MainText is reset to an empty string on every layout pass.
		MainText = "";
	}


	/// <summary>
	/// This page does no work on a GUI pass.
	/// </summary>
	public override void PassOnGUIPage() {
	}

	public override void CleanupPage() {

		//---------------------------------
		// Base Clean up - Call First
		//---------------------------------
		base.CleanupPage();

		//---------------------------------
		// Local Clean up - Call Second
		//---------------------------------
		if (SVClient.instance != null && SVClient.instance.IsConnected())
		{
			// The connection is checked again here rather than remembered from InitPage, so the
			// stop and the recording reset run only when the client is connected at cleanup time.
			SVClient.instance.SVSessionStop();
			// Recording is turned off after the session stop, in the same order InitPage used:
			// start the session, then toggle recording.
			ActiveUser.instance.SetRecordingSession(false);
		}
	}
}
