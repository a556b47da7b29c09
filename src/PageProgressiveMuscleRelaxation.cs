/*
 * Shows the guided Progressive Muscle Relaxation script as one long text page, with a picture and
 * the coach audio track for the exercise. InitPage loads the image, picks the audio item and, when
 * the server client is connected, opens a recording session typed as a technique. LayoutPage only
 * fills the inherited title, font and text fields, and PassOnGUIPage draws nothing of its own.
 * CleanupPage closes the session opened in InitPage, under the same connection check, so a
 * recorded session covers the time the page is open.
 */
using UnityEngine;
using TeldeTix;

/// <summary>
/// Works only by setting fields it inherits from PageBase (mainImage, playAudio, audioPlaylistItem,
/// titleText, textBoxTextStyle, textBoxText, MainText); no drawing or input handling happens in
/// this class.
/// </summary>
public class PageProgressiveMuscleRelaxation : PageBase {
	 
	/// <summary>
	/// Neither graphLayout nor initBy is used, so the page sets up the same way however it was
	/// reached.
	/// </summary>
	public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy) {
		// Loaded through TeldeTix.Resources by a path under the project's resources; the texture
		// goes into the inherited mainImage field.
		mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");
		
		// Both checks are needed: the instance may not exist, and when it exists but is offline no
		// session calls are made, while the page still shows its text and plays audio.
		if (SVClient.instance != null && SVClient.instance.IsConnected()) {
			// The session type and the technique name are set before the session is started, so
			// the server session is tagged from its first moment.
			SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Progressive Muscle Relaxation");
			SVClient.instance.SVSessionStart();
			// Marks the active user as recording; CleanupPage sets this back to false under the
			// same condition.
			ActiveUser.instance.SetRecordingSession(true);
		}
		
		// Audio is turned on whether or not the client is connected, so the coach track plays
		// offline too.
		playAudio = true; 
		// Chooses the PMR entry of the coach playlist, which goes with the script set in
		// LayoutPage.
		audioPlaylistItem = CoachAudioPlaylist.Item.PMR;
	}
	 
	/// <summary>
	/// Only assigns text and a font, so running it more than once gives the same result.
	/// </summary>
	public override void LayoutPage() {
		titleText = "Progressive Muscle Relaxation";
		// Enlarges the inherited text box font to size 22 because the body is long prose; this
		// changes the shared style object, not a copy.
		textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
		// Every piece is a string literal, so the whole script is one constant string rather than
		// text built on each layout. Paragraphs are split by blank lines, and lone "..."
		// paragraphs separate the muscle-group sections, which run from hands down to toes before
		// the body scan and the closing breathing.
		textBoxText =
"PROGRESSIVE MUSCLE RELAXATION\n\n" +

"Progressive Muscle Relaxation (PMR) is a wonderful, research-based way to get rid of tension accumulating in your body. It's been shown to have numerous health benefits.\n\n" +

"Before practicing PMR, you should consult your physician if you have a history of serious injuries, muscle spasms, neck, or back problems. The deliberate muscle tensing of the PMR technique could exacerbate any of these pre-existing conditions.\n\n" +

"Now let's explore the Progressive Muscle Relaxation technique.\n\n" +

"We will begin and end PMR with this special type of breathing:\n\n" +

"Take a deep breath... and then take in a little more. " +
"Now let it out and breathe normally for 15 seconds.\n\n" +

"Now let all the breath in your lungs out... and then a little more. " +
"Now inhale and breathe normally for 15 seconds.\n\n" +

"Now we will learn the Progressive Muscle Relaxation 3-step technique.\n\n" +

"We will start with the first step: Deliberately tensing muscle groups.\n\n" +

"This process of applying tension to a muscle is essentially the same, no matter which muscle group you are addressing.\n\n" +

"Begin by doing this first step with your right hand.\n\n" +

"Focus your mind on the muscle groups in your right hand. " +
"Inhale, and squeeze your right hand, fully contracting but without straining yourself, for about 10 seconds. " +
"Avoid pressing your nails too hard into the palms of your hands.\n\n" +

"Now add the second step of Progressive Muscle Relaxation: Releasing the induced tension.\n\n" +

"Focus on the muscles groups in your right hand that you have been squeezing. " +
"When the 10 seconds are up, quickly and suddenly let go. " +
"Let all the tightness and pain flow out of the muscles as you exhale. " +
"Feel the muscles relax and become loose, tension flowing away like water from a faucet.\n\n" +

"Focus on, and notice, the difference between tension and relaxation.\n\n" +
"Now start the third step: Letting go of any residual tension.\n\n" +

"Take a breath, and on the exhale, enjoy the feeling of letting go. " +
"Focus on the feeling of letting go of any residual muscle tension, here and now.\n\n" +

"Note that this 3-step procedure is actually 2 actions: tension and relaxation. " +
"Relaxation includes the third step - 'letting go'.\n\n" +

"Think about the tension-relaxation contrast. " +
"Notice it while you are doing this next exercise:\n\n" +

"Extend the fingers of your right hand, and now relax. " +
"Then take a deep breath and while exhaling, just let go.\n\n" +

"Now, sit in a comfortable chair. " +
"Get as comfortable as possible, relaxing into the chair as deeply as you can. " +
"Loosen any tight clothing, take off your shoes if possible, and uncross your legs.\n\n" +

"Think of a time when you were unusually relaxed and carefree.\n\n" +

"Take a deep breath; let it out slowly. " +
"Take another deep breath and let it out slowly...\n\n" +

"What you'll be doing is alternating tensing, and then relaxing, specific muscle groups. " +
"Once you have brought tension to a muscle group, and then relaxed it, those muscles will feel more relaxed than before you performed this exercise. " +
"Concentrate on the feel of the muscles, specifically the contrast between tension and relaxation. " +
"In time, you will recognize tension in any specific muscle, and then be able to reduce that tension.\n\n" +

"At each PMR step, when you are engaging a new muscle group, let go of all muscles other than those in that specific group. " +
"Remember to breathe effortlessly, without trying too hard.\n\n" +

"On an inhale, you will tense a muscle group, in a specific area of your body, for 10 seconds.\n\n" +

"Then on an exhale you will first relax that muscle group, and then on another exhale, you will let go of that muscle group both relaxing and letting go, for a total of 10-15 seconds.\n\n" +

"You can count \"one 1,000, two 1,000...\" until you have a feel for the length of each step.\n\n" +

"Do the following sequence once a day if you can, until you feel you are able to control your muscle tension.\n\n" +

"You may also spend about 10 minutes a day maintaining your proficiency by practicing the short form of this technique using the Alive Workshop: Relax Your Muscles.\n\n" +

"Now let's begin the long form of Progressive Muscle Relaxation:\n\n" +

"Hands:\n\n" +

"Focus on the muscle groups in your hands.\n\n" +

"These are 2 tension-relaxation exercises for the hands:\n\n" +

"Inhale. Tense both hands into fists, making sure that all of your other muscles groups remain relaxed.\n\n" +

"Breathing slowly and evenly, " +
"count out the ten second time tension period: " +
"one 1000, two 1000, three 1000, four 1000, five 1000, six 1000, seven 1000, eight 1000, nine 1000, and ten 1000.\n\n" +

"On the exhale, relax both hands and breathing slowly and evenly, " +
"count out a 7 to 8 second relaxation period, feeling the blood move into your fingers.\n\n" +

"On your next exhale, let go. " +
"Sense the pleasant heaviness, and warming feeling, of letting go of any residual tension for another 7 to 8 seconds.\n\n" +

"Extend the fingers on both of your hands. " +
"Now relax them, take a deep breath and while exhaling, just let go.\n\n" +

"Notice the difference between relaxation and tension.\n\n...\n\n" +

"Biceps and triceps:\n\n" +

"Locate, and focus on, your biceps, the muscle group found on the outer upper arms.\n\n" +

"First, shake your hands to make sure they are relaxed. " +
"Then, inhale, and tense your biceps (make sure you're not tensing your hands into a fist). " +
"Now relax your biceps... and let go. " +
"Drop your arms to the chair. Really drop them.\n\n" +

"Now locate, and focus on, your triceps, the muscle group under the upper arms. " +
"You can feel these muscles being used when you extend your arms behind you.\n\n" +

"Tense your triceps. " +
"Now relax them, inhale and let go of residual tension on the exhale. " +
"Drop your arms and feel the ease in the muscles.\n\n" +

"Recognize this relaxation - tension contrast.\n\n...\n\n" +
"Shoulders:\n\n" +

"Focus on the muscle groups in your shoulders.\n\n" +

"These are 3 tension-relaxation exercises for the shoulders:\n\n" +

"Tense your shoulder muscles by pulling your shoulders back - be careful with this one. " +
"Breathe evenly and slowly. " +
"Now relax. Inhale, and let go on the exhale.\n\n" +

"Now push your shoulders forward (hunch) to tense them. " +
"Now exhale, relax, take a breath, and let go on the exhale.\n\n" +

"Then, raise your shoulders as if to touch your ears. " +
"Relax and on the next exhale let go. " +
"Again, feel the pleasant feeling of letting go, of warmth, and of heaviness.\n\n" +

"Think about this relaxation - tension contrast.\n\n" +

"...\n\n" +

"Neck:\n\n" +

"Focus on the muscle groups in your neck.\n\n" +

"These are 3 tension-relaxation exercises for the neck:\n\n" +

"Neck (side-to-side): " +
"With your shoulders straight and relaxed, " +
"tense your neck muscles by turning your head gently, " +
"and slowly, to the right, as far as you can without strain. " +
"Continue breathing slowly and evenly. " +
"Now relax, and let go of any residual tension.\n\n" +

"Now tense your neck muscles by turning your head to the left, gently and slowly. " +
"Relax and let go.\n\n" +

"Neck (forward): " +
"Tense your neck muscles by digging your chin into your chest. " +
"Now relax, let go, and slowly return your head to its original position. " +
"Avoid also bringing your head backwards, as you can risk damage to your neck.\n\n" +

"Notice the difference between relaxation and tension.\n\n" +

"...\n\n" +

"Mouth:\n\n" +

"Focus on the muscle groups in your mouth.\n\n" +

"These are 2 tension-relaxation exercises for the mouth:\n\n" +

"Take two deep, slow, inhales and exhales. " +
"Then open your mouth as wide as possible to tense these muscles. " +
"Now relax, and let go.\n\n" +

"Bring your lips together, and purse them as tightly as possible to tense these muscles. " +
"Now relax and let go.\n\n" +

"Notice the contrast between when you are tensing and when you are relaxing.\n\n" +

"...\n\n" +

"Tongue:\n\n" +

"Focus on the muscle groups in your tongue.\n\n" +

"These are 4 tension-relaxation exercises for the tongue:\n\n" +

"Extended tongue: " +
"With your mouth open, extend your tongue as far as possible to tense it, " +
"breathing evenly and slowly. " +
"Now relax, and then let go - letting your tongue sit in the bottom of your mouth.\n\n" +

"Retracted tongue: " +
"Tense your tongue by bringing it to the back in your throat as far as possible. " +
"Now relax and let go.\n\n" +

"Roof of the tongue: " +
"Dig your tongue into the roof of your mouth to tense it. " +
"Now relax and let go.\n\n" +

"Floor of the tongue: " +
"Dig your tongue into the bottom of your mouth to tense your tongue muscles. " +
"Now relax and let go.\n\n" +

"Sense the contrast of tension and relaxation.\n\n" +

"...\n\n" +

"Eyes:\n\n" +

"Focus on the muscle groups in your eyes.\n\n" +

"These are 2 tension-relaxation exercises for the eyes:\n\n" +

"Tense your eye muscles by opening your eyes as wide as possible, furrowing your brow. Now relax, and let go of any residual tension.\n\n" +

"Now close your eyes tightly, breathing evenly and slowly. Now relax fully and let go.\n\n" +

"Make sure you completely relax your eyes, your forehead, and your nose after each time you create tension.\n\n" +

"Notice the contrast between when you are tensing and when you are relaxing.\n\n" +

"...\n\n" +

"Chest:\n\n" +

"Focus on the muscle groups in your chest.\n\n" +

"Tighten your chest by taking a deep breath in and hold. " +
"Breathe normally while keeping your chest tightened. " +
"Exhale, blowing out all the tension. " +
"On the exhale, let go of any residual tension.\n\n" +

"Reflect on this relaxation - tension contrast.\n\n" +

"...\n\n" +
"Stomach:\n\n" +

"Focus on the muscle groups in your stomach.\n\n" +

"These are 2 tension-relaxation exercises for the stomach:\n\n" +

"Pull in your stomach as much as possible. " +
"Breathe slowly and evenly. " +
"Now relax completely, breathe and let go on the exhale.\n\n" +

"Push your stomach out. " +
"Tense your stomach as if you were preparing for a punch in the gut. " +
"Remember to keep breathing. " +
"Now relax, and let go of any residual tension.\n\n" +

"Sense the difference between relaxation and tension.\n\n" +

"...\n\n" +
"Back:\n\n" +

"Focus on the muscle groups in your back.\n\n" +

"Tense your back by keeping your shoulders resting on the back of the chair, " +
"and pushing your chest and stomach forward so that your back is arched. " +
"Be very careful with this one: make sure not to try too hard, " +
"and only arch your back as far as your flexibility permits. " +
"Breathe evenly and slowly. " +
"Now relax, and let go on the exhale.\n\n" +

"Compare the feelings you have when you are tensing, verses when you are relaxing.\n\n" +

"...\n\n" +

"Buttocks:\n\n" +

"Focus on the muscle groups in your buttocks.\n\n" +

"These are 2 tension-relaxation exercises for the buttocks:\n\n" +

"Tense your buttocks tightly. Then raise your pelvis slightly off the chair. " +
"You can gently hold on to the chair for support, if needed. " +
"Keep your hands relaxed as you tense your buttocks. " +
"Breathe slowly and evenly. " +
"Now relax, and let go of residual tension.\n\n" +

"Now dig your pelvis into your chair to tense your buttocks. " +
"Relax, and let go.\n\n" +

"Reflect on the contrast between tension and relaxation.\n\n" +

"...\n\n" +

"Thighs:\n\n" +

"Focus on the muscle groups in your thighs.\n\n" +

"These are 2 tension-relaxation exercises for the thighs:\n\n" +

"Tense your thighs by extending your legs, and raising them about 6 inches off the floor, or footrest. " +
"Try to relax your stomach muscles while extending your legs. " +
"Exhale and relax your thighs. " +
"Exhale, and let go of residual tension.\n\n" +

"Now tense your thighs by digging your heels into the floor or foot rest, breathing evenly and slowly. " +
"Now relax and let go.\n\n" +

"Feel this tension-relaxation contrast.\n\n" +

"...\n\n" +

"Calves and feet:\n\n" +

"Focus on the muscle groups in your calves and feet.\n\n" +

"These are 2 tension-relaxation exercises for the calves and feet:\n\n" +

"Create tension in your calves and feet by pointing your toes out in front of you, without raising your legs. " +
"Now relax them and let go.\n\n" +

"Now create tension by pointing your feet up towards the ceiling as far as possible. " +
"Beware of cramps. If you get them or feel them coming on, shake them loose. " +
"Breathe slowly and evenly. " +
"Now exhale, and relax, exhale, and let go.\n\n" +

"Notice the contrast between when you are tensing and when you are relaxing.\n\n" +

"...\n\n" +

"Toes:\n\n" +

"Focus on the muscle groups in your toes.\n\n" +

"These are 2 tension-relaxation exercises for the toes:\n\n" +

"With your legs relaxed, tense your toes by digging them into the floor, breathe evenly and slowly. " +
"Now relax, and let go.\n\n" +

"Now tense by bending your toes up as far as possible. Now relax, and on an exhale, let go of any tension.\n\n" +

"Now, just relax for a while. Think about this tension - relaxation contrast.\n\n...\n\nMentally scan your body for tension, beginning at the top of the head and slowly moving down to your toes. " +
"Notice any residual tension in each area you have just tensed and relaxed. " +
"If you find an area that remains tense, just tighten those muscles for a few seconds, and then on the exhale, again relax and let go.\n\n" +

"Visualize a pleasant wave of relaxation flowing from your head to your forehead, to your eyebrows, your eyelids, your jaw, your chin, your neck, your hands, your arms, your torso, your legs, your feet, and your toes. " +
"Everywhere the wave of relaxation has flowed, relaxation is present instead of the tension that was there before. " +
"Experience a pleasant feeling of letting go, peacefulness. " +
"Stay and enjoy this state for a few more moments.\n\n" +

"Let's end Progressive Muscle Relaxation with this breathing technique:\n\n" +

"Take a deep breath in, and then take in a little more. Now let it out. " +
"Then breathe normally for 15 seconds.\n\n" +

"Let all the breath in your lungs out, and then let out a little more. " +
"Now inhale... and breathe normally for 15 seconds.\n\n" +

"As your days of practice progress, you may wish to work only with muscle groups that appear to be a problem for you. " +
"Once you have become able to recognize your own areas of tension, which can happen in just a few weeks, you need only focus on, and work with, those muscle groups that you find to be tense.\n\n" +

"These exercises may not eliminate all your tension, but they can increase your awareness of when tension arises - so that you that can do something immediate to relieve it. " +
"When you notice an area of your body is tense, you can 'tense-relax' away the tension, or just acknowledge it, and let it go!\n\n" +

"To move into the day from this relaxation state, take a deep breath, open your eyes, and stretch your arms. " +
"Sit for a moment, and consider taking this pleasant feeling with you for the rest of the day.";
		
		// Left empty, unlike the psychology pages that put a "Click next to continue" prompt here.
		MainText = "";
	}
	 
	/// <summary>
	/// Empty on purpose here: the page draws nothing beyond what PageBase draws from the fields set
	/// above.
	/// </summary>
	public override void PassOnGUIPage() {
	}

	 
	/// <summary>
	/// Runs the base cleanup first, then ends the recording session opened in InitPage.
	/// </summary>
	public override void CleanupPage() {
		base.CleanupPage();

		// The stop call and the recording flag reset happen only if the client is connected at
		// this moment, the same test used when the session was started.
		if (SVClient.instance != null && SVClient.instance.IsConnected()) {
			// The session is stopped before the user's recording flag is cleared, the reverse of
			// the start order in InitPage.
			SVClient.instance.SVSessionStop();
			ActiveUser.instance.SetRecordingSession(false);
		}
	}
}
