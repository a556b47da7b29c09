/*
 * Shows a long guided Body Scan script as the page text while a "Body Scan" technique session is
 * recorded and the matching coach audio plays. GetTextBoxText assembles the script by string
 * concatenation. LayoutPage appends a closing sentence and sets the title and font. InitPage loads
 * the image and selects the audio item, and when SVClient is connected it also starts the session
 * and marks the active user as recording. CleanupPage stops the session and clears that flag under
 * the same connection check.
 */
using TeldeTix;
using UnityEngine;

public class PageBodyScan : PageBase
{
    /// <summary>
    /// Nothing is set up here; the page state is filled in by InitPage and LayoutPage.
    /// </summary>
    public PageBodyScan()
    {
    }

    /// <summary>
    /// Static, so the script can be built without a page instance, and each call rebuilds the whole
    /// string. Paragraphs are separated by a blank line ("\n\n") and the string ends with one, so a
    /// caller can append text directly, as LayoutPage does.
    /// </summary>
    public static string GetTextBoxText()
    {
        // A heading line, then preparation advice: the posture, the time to set aside, and what
        // the practice is for.
        string text = "BODY SCAN\n\n";

        text += "The Body Scan exercise is more effective when done lying down, especially the first time it is practiced, although it can also be done seated if necessary.\n\n";
        text += "After working or going about the day in a thinking-intellectual mode, the Body Scan technique increases our ability to shift our attention, and return \"home\" to our body; this empowers us to cultivate a quiet mind.\n\n";
        text += "At the end of a stressful day, doing a Body Scan is an excellent way to prepare yourself for a deeper, more refreshing sleep. A Body Scan is also very useful before going into longer Mindfulness practices.\n\n";
        text += "Set aside at least 30 minutes, and turn off your cell phone. If you can, lie down in a comfortable place, such as your bed or a cushy mat on the floor. Lie on your back with your legs uncrossed, your arms at your sides, your palms up, and your eyes open or closed, as you wish.\n\n";
        // Attention first goes to sounds, from the most distant to the closest, before it turns to
        // the body.
        text += "Become aware of sounds in the distance...become aware of the most distant sound that you can hear.\n\n";
        text += "Use your sense of hearing like a radar beam...searching out distant sounds and following them for a few seconds.\n\n";
        text += "Move your attention from sound to sound...without trying to identify the source.\n\n";
        text += "Gradually bring your attention to closer sounds...to sounds nearby...and then to sounds closest to you.\n\n";
        // Awareness moves from sounds to the body as a whole and to the space around it.
        text += "Become aware of the existence of your physical body.\n\n";
        text += "Feel yourself from within your body.\n\n";
        text += "Sense your relationship to the space surrounding you.\n\n";
        text += "Now focus your total awareness on your physical body.\n\n";

        // Settling, letting go of movement and tension, and noticing the points of contact and the
        // breath, before the practice formally begins.
        text += "Keep your body as still as possible...if you need to make any movements to position yourself differently, please make them now. Give yourself the time to now tune into your body.\n\n";
        text += "Begin to notice the parts of your body that are holding tension, such as your jaw, neck and shoulders...even tense muscles in your calves.\n\n";
        text += "Feel or imagine that the tension in your body, and the feelings of fatigue associated with it, are flowing out on each exhale and that, on each inhale, you are breathing in energy, vitality, and relaxation. If you feel pressure or tension anywhere, imagine those areas softening...\n\n";
        text += "Allow yourself to let go of any thoughts and feelings about the past or the future.  Let everything fade into the background but your body. Agree to meet what you find in your body with friendliness.\n\n";
        text += "Become aware of all the meeting points between your body and its surroundings.\n\n";
        text += "Notice those parts of your body that are in contact with your chair, bed or mat.\n\n";
        text += "Become aware of your breath. Become aware of your deep, natural, easy, spontaneous breath.\n\n";
        text += "As you continue to listen to my words, remain conscious of your breath. \n\n";
        // The practice proper begins with the resolve, which the script later asks the listener to
        // repeat twice more.
        text += "The practice of Body Scan begins now...say mentally to yourself: \"I am going to practice Body Scan. I will not sleep. I am going to practice Body Scan.\" \n\n";
        text += "This is the time to make a resolve... a simple resolve.\n\n";
        text += "Consider the positive outcome you are hoping for by doing this program. Then say your resolve clearly with feeling and awareness... three times.\n\n";

        // First, quicker tour: each body part is its own paragraph, so each is shown as a separate
        // prompt, running down the right side from thumb to toes.
        text += "Now, gently return your attention to your breathing, your natural breathing.\n\n";
        text += "As you begin to feel comfortable and relaxed, imagine you're taking a tour of your body, looking to see what's there today. Simply notice and experience your body parts one by one.\n\n";
        text += "Direct your attention to your right hand. Tune into any sensations in that part of your body while remaining aware of your breathing.\n\n";
        text += "Concentrate on the thumb of your right hand\n\nyour index finger\n\nyour middle finger\n\nyour ring finger\n\nyour pinky\n\nthe palm of your right hand\n\n";
        text += "the back of your right hand\n\nyour right wrist\n\nyour right lower arm\n\nyour right elbow\n\nyour right upper arm\n\nyour right shoulder\n\nyour right armpit\n\n";
        text += "the right side of your waist\n\nyour right hip\n\nyour right thigh\n\nyour right knee\n\nyour right calf muscle\n\nyour right ankle\n\nyour right heel\n\n";
        text += "the sole of your right foot\n\nthe top of your right foot\n\nyour right big toe\n\nyour second toe\n\nyour third toe\n\nyour fourth toe\n\nyour pinky toe.\n\n";
        // The left side follows the same order as the right-side list.
        text += "Now put your attention on parts of the left side of your body, starting with:\n\nthe thumb on your left hand\n\nyour index finger\n\nyour middle finger\n\n";
        text += "your ring finger\n\nyour pinky\n\nthe palm of your left hand\n\nthe back of your hand\n\nyour left wrist\n\nyour left lower arm\n\nyour left elbow\n\n";
        text += "your left upper arm\n\nyour left shoulder\n\nyour left armpit\n\nthe left side of your waist\n\nyour left hip\n\nyour left thigh\n\nyour left knee\n\nyour left calf muscle\n\n";
        text += "your left ankle\n\nyour left heel\n\nthe sole of your left foot\n\nthe top of your left foot\n\nyour left big toe\n\nyour second toe\n\nyour third toe\n\n";
        text += "your fourth toe\n\nyour pinky toe.\n\n";
        // Next come the shoulders and back, then the head and face, then the front of the torso,
        // and finally the limbs and the whole body together.
        text += "Now focus on your right shoulder\n\nyour left shoulder\n\nyour right shoulder blade\n\nyour left shoulder blade\n\nyour pelvis from right to left\n\nyour spine\n\n";
        text += "your whole back.\n\nNow concentrate on:\n\nthe top of your head\n\nyour forehead\n\nyour right eyebrow\n\nyour left eyebrow\n\nthe center of your eyebrows\n\n";
        text += "your right eyelid\n\nyour left eyelid\n\nyour right eye\n\nyour left eye\n\nyour right ear\n\nyour left ear\n\nyour right cheek\n\nyour left cheek\n\n";
        text += "your nose\n\nthe tip of your nose\n\nyour right nostril\n\nyour left nostril\n\nyour upper lip\n\nyour lower lip\n\nyour chin\n\nyour jaw\n\nyour throat\n\n";
        text += "your right collarbone\n\nyour left collarbone\n\nthe right side of your chest\n\nthe left side of your chest\n\nthe middle of your chest\n\n";
        text += "your navel\n\nyour upper abdomen\n\nyour lower abdomen.\n\nYour whole right leg\n\nyour whole left leg\n\nboth legs together\n\n";
        text += "your whole right arm\n\nyour whole left arm\n\nboth arms together\n\nyour whole back\n\nyour whole front\n\nyour whole head\n\nlegs, arms, back, front, head, together...\n\n";
        text += "your whole body together...\n\nyour whole body together...\n\nyour whole body together.\n\n";
        // First recall of the resolve, with the same wording as at the start.
        text += "Now remember your resolve. Recall the same one you made at the beginning of the practice, using the same words and with the same attitude. Repeat your resolve now three times with feeling and emphasis.\n\n";

        // Optional end of the first round, with the bell as the cue to return.
        text += "If you wish, you may finish your Body Scan now.\n\n";
        text += "At the sound of the bell, gradually return to a wakeful state.\n\n";
        text += "Become aware of your breathing.\n\n";
        text += "Then lie quietly for a few moments, taking your time to slowly open your eyes.\n\n";

        // Optional second, slower round over the same route, with prompts about sensations such as
        // energy, temperature, heaviness and tension placed between groups of parts.
        text += "You can now choose to repeat one more complete round.\n\nThis time, taking a slower tour of your body, focusing on the sensations you feel in each part of your body, heaviness and lightness, warmth and coldness...tension and relaxation.\n\n";
        text += "Now let's begin a slower Body Scan.\n\n";
        text += "Begin by focusing again on the right side of your body. This time feel the sensations of each body part starting with:\n\nthe thumb on your right hand\n\nsense your right index finger\n\n";
        text += "your middle finger\n\nyour ring finger\n\nyour right pinky\n\nthe palm of your right hand\n\nthe back of your hand\n\nyour whole right hand.\n\n";
        text += "As you experience other body parts, notice their sensations.\n\nFeel the sensations in your right wrist\n\nyour right lower arm\n\nyour right elbow\n\n";
        text += "your right upper arm\n\nyour right shoulder\n\nyour right underarm\n\nDo you feel these sensations as energy, tingling, vitality?\n\nSense the right side of your waist\n\n";
        text += "your right hip\n\nyour right thigh\n\nyour right knee\n\nyour right calf muscle\n\nDo you notice warmth or coldness as you feel these body parts? \n\n";
        text += "Sense your right ankle\n\nyour right heel\n\nthe sole of your right foot,\n\nthe top of your right foot\n\nyour right big toe\n\n";
        text += "your second toe\n\nyour third toe\n\nyour fourth toe\n\nyour pinky toe...\n\n";
        // The left side again, with question prompts placed before the groups of parts they apply
        // to.
        text += "Now focus on the various sensations within the parts of the left side of your body, beginning with:\n\nthe thumb on your left hand\n\nyour left  index finger\n\n";
        text += "your middle finger\n\nyour ring finger\n\nyour left pinky\n\nIs there a heaviness or lightness in the...?\n\n";
        text += "palm of your left hand\n\nback of your left hand\n\nyour  left wrist\n\nyour left lower arm\n\nyour left elbow\n\nyour left upper arm\n\n";
        text += "Is there a sense of tension or relaxation in...?\n\nyour left shoulder\n\nyour left underarm\n\nthe left side of your waist\n\nyour left hip\n\nyour left thigh\n\n";
        text += "Sensations can be felt as energy, tingling, or vitality.\n\nDo you notice any of these in...?\n\nyour left knee \n\nyour left calf muscle\n\nyour left ankle\n\n";
        text += "your left heel\n\nFeel the sensations in the sole of your left foot\n\nthe top of your left foot\n\nyour left big toe\n\nyour left second toe\n\n";
        text += "your left third toe,\n\nfourth toe\n\nyour left pinky toe\n\nBe aware of the sensations you are now feeling in...\n\nyour right shoulder\n\nyour left shoulder\n\n";
        text += "your right shoulder blade\n\nyour left shoulder blade\n\nyour pelvis, from the right to the left side\n\nyour spine\n\nthe whole of your back together, sensing heaviness...warmth...\n\n";
        // Head and face, with a remark about the areas around the mouth and eyes.
        text += "Enjoy experiencing the sensations of these parts of your head:\n\nthe top of your head\n\nyour forehead\n\nyour right eyebrow\n\nyour left eyebrow\n\n";
        text += "the center of your brow\n\nyour right eyelid\n\nyour left eyelid\n\nyour right eye\n\nyour left eye\n\nyour right ear\n\nyour left ear\n\n";
        text += "your right cheek\n\nyour left cheek\n\nyour nose\n\nthe tip of your nose\n\nyour right nostril\n\nyour left nostril\n\nyour upper lip\n\n";
        text += "your lower lip\n\n...especially feeling a sense of well-being around your mouth and eyes.\n\nThese are areas intrinsic to smiling, to promote health and happiness.\n\n";
        text += "And continue. Notice the different types of energy you feel, like tingling or aliveness, in:\n\nyour chin\n\nyour jaw\n\nyour throat\n\nyour right collarbone\n\n";
        text += "your left collarbone\n\nthe right side of your chest\n\nthe left side of your chest\n\nthe middle of your chest\n\nyour navel\n\nyour upper abdomen\n\nyour lower abdomen.\n\n";
        // Whole limbs, then all parts together, then the skin and the entire relaxed body.
        text += "Now feel the sensations throughout whole body parts:\n\nyour whole right leg\n\nyour whole left leg\n\nboth legs together\n\nyour whole right arm\n\n";
        text += "your whole left arm\n\nboth arms together\n\nyour whole back\n\nyour whole front\n\nyour whole head.\n\n";
        text += "Now feel the sensations of all of these parts together... your legs, arms, back, front, head. Feel all of the parts of your body at the same time. Sense the feelings of the parts of your entire body and how these sensations exist together with one another.\n\n";
        text += "Now feel the skin around the whole body. Notice the sensations on your skin: temperature, texture...\n\nNow feel your whole body at once... and completely relaxed. \n\n";
        // Contrast between tension at the start and relaxation now, used to build awareness of
        // stress.
        text += "Note the intense difference between the way your body felt before - tensed and stressed, and now - relaxed and refreshed. Noticing this difference will help you to become more aware of stress as it builds up. When practiced regularly this meditation exercise will change the way you feel from one day to the next.\n\n";
        // Second recall of the resolve, then the steps back to ordinary awareness and sitting up.
        text += "Again, remember your resolve.\n\n";
        text += "Repeat the resolve you made at the beginning of the practice, using the same words and with the same attitude. Say your resolve now three times, with feeling and emphasis.\n\n";
        text += "Gradually become aware of your external environment\n\n";
        text += "Return to your normal state of awareness\n\n";
        text += "Start making small movements and stretch yourself in preparation for sitting, taking your time to sit up, slowly.\n\n";

        // Returned with its trailing blank line, which LayoutPage relies on to separate its
        // closing sentence.
        return text;
    }

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // The page image is loaded from the project's resources by path.
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // The session and the recording flag are only started when the client is connected;
        // otherwise the page still shows the text and sets up the audio, but nothing is recorded.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // The type and name are set before the session starts, so the started session carries
            // the Techniques "Body Scan" tag.
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Body Scan");
            SVClient.instance.SVSessionStart();
            ActiveUser.instance.SetRecordingSession(true);
        }

        // The audio flag and playlist item are set together; the item is the Body Scan track that
        // matches the text.
        playAudio = true;
        audioPlaylistItem = CoachAudioPlaylist.Item.BodyScan;
    }

    public override void LayoutPage()
    {
        // The font, title and text are assigned on every layout, and the script string is rebuilt
        // each time.
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);
        titleText = "Body Scan";
        // Appended right after the script's final blank line, so it forms its own closing
        // paragraph about the bell.
        textBoxText = GetTextBoxText() + "Soon you will hear the sound of a bell to signal the end of the Body Scan workshop. Please use the sound of the bell to gently bring this practice to a close, opening your eyes, taking with you a relaxed and refreshed feeling.";
    }
    
    /// <summary>
    /// Adds no drawing of its own.
    /// </summary>
    public override void PassOnGUIPage()
    {
    }
    
    public override void CleanupPage()
    {
        // The base cleanup runs before the session is stopped.
        base.CleanupPage();

        // Same connection check as in InitPage; if the client is not connected at this point,
        // neither the stop nor the reset of the recording flag happens.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();
            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
