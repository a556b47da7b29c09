/*
 * Presents the Zoom Out relaxation technique as a long guided script with an image and coach
 * audio, recorded as a techniques session. InitPage loads the image and, when a connected server
 * client exists, starts a session labelled Zoom Out and turns recording on. It also asks the base
 * page to play the ZoomOut playlist item. LayoutPage sets a size 22 font, the title and the full
 * script. CleanupPage stops the session and recording, again only if the client is connected at
 * that point.
 */
using UnityEngine;

public class PageZoomOut : PageBase
{
    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        mainImage = TeldeTix.Resources.Load<Texture>("images/Fotolia_6331885_X");

        // Recording is switched on only together with a started session, so offline use leaves it
        // off.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSetSessionType(SVClient.SessionType.Techniques, "Zoom Out");
            SVClient.instance.SVSessionStart();

            ActiveUser.instance.SetRecordingSession(true);
        }

        // playAudio and the playlist item are left for the base page to act on; the audio choice
        // does not depend on the server connection.
        playAudio = true;
        audioPlaylistItem = CoachAudioPlaylist.Item.ZoomOut;
    }

    public override void LayoutPage()
    {
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        titleText = "Zoom Out";

        // In this verbatim string, the doubled quotes around the spoken phrase print as ordinary
        // quote marks. Ellipses, blank lines and leading spaces are kept exactly as written.
        textBoxText = @"ZOOM OUT

Reserve at least 15 minutes during which you will not be interrupted, and turn off the ringers on your phones.

Just listen to the audio voice and follow the instructions... without any effort.

If you can, lie down in a comfortable place, perhaps your bed or a cushy mat on the floor.

Now, lying here, let go of any tension in your muscles... Feel as if you are sinking into your mat. Your mind is focusing on the present...here and now.

Sometimes, when we are overwhelmed by our emotions, deep in anger or anxiety, our suffering is originating from our inability to grasp reality from a different perspective, a perspective with wider focus, from which you can see the whole picture. A wider perspective helps us become aware of what is in our control and what is not...and lets us simply accept what we cannot change. From this perspective we can also clearly see those things in life we are happy about.

When we are overpowered by our emotions, we are more likely to overreact. This often occurs because a current situation we are in has triggered a survival response. One of these alarm-system responses is called a 'fight or flight reaction.' This response produces immediate changes in our body and mind causing us to want to be aggressive or flee. It also narrows our attention and tries to control what we put our attention on, often making us focus on negative aspects of the situation.

The next thing we know we have entered an unhelpful cycle of worrying or feeling the world is against us leading us to feel separated out and lonely. It can take just one moment to get caught in this downward emotional spiral.

The Zoom Out technique is designed to shift us from being controlled by reactive survival programming to being free to deal with our current situations more rationally and compassionately.

Zoom Out helps us to stop spiraling and sinking into negative emotions and thoughts...to stop feeling helpless when we are engaged in emotional or physical pain...to reverse the strains of stress... and instead to grasp reality in a more balanced, expanded way, remembering we are not alone in this world and that there are many more things happening besides this negative state or situation we are in.

So, if you feel you want to change your perspective on some event or a negative emotional state you have sunk into, simply state to yourself quietly, ""It's time to start feeling better, and I can do that right now.""

Then gently shift your focus from your uncomfortable thoughts or emotions, to your right hand. Imagine that the thumb on your right hand is filled with space...you may choose to fill this space with a color you like... or you may choose to focus on the sensations, whatever is easier and more natural for you.

Now zoom out and widen your focus. Imagine you are seeing things through a camera lens, and zooming out to include a wider scene in your vision.

Imagine the spaces between all your fingers in both hands are filled with space...your index fingers ...middle fingers...ring fingers...pinkies...your hands and fingers filled with space.

Zoom out...

Imagine the space between the palms of your hands, the back of your hands...extending into your wrists, lower arms, elbows...upper arms...shoulders...underarms...

waist...hips...thighs...knees...calf muscles... ankles... heels... soles of your feet... top of your feet, big toes, second toes, third toes... fourth toes... pinky toes... all filled with space.

Zoom out even more.

Imagine connecting all this space with...

... the space in the region between your eyes and the back of your neck... between the bridge of your nose and the back of your head... between your temples... your forehead... your brain... your whole head and spine are filled with space...

Your whole head and your face are filled with space...which unites all the parts into a whole...with the space between your shoulders and in your shoulders and arms, hands and fingers and inner organs...

Connecting to the space inside your lungs...inside your bronchial tubes as you inhale and exhale... the space inside your throat... your nose, as you inhale and exhale.

Zoom out...

Your body, from the diaphragm down, is filled with space. This includes your stomach, your belly, your pelvis and your feet and toes.

Your whole head... face... neck... your whole body, including your hands and pelvis... are filled with space.

Your whole being fills with air when you inhale and your whole being is filled with space when you exhale.

Zoom out...

Sense the space inside your whole body and the space around your body... the space above your head and beneath your chair... the space in front of you and at your sides.

Let yourself attend equally to all the sounds that are available to you, the sound of my voice, the sounds of you and others in the room, and any other sound that you are able to hear.

 Now observe yourself as if you were above your body and looking down at yourself through a camera.

Zoom out to see yourself and your surroundings...

Zoom out more to see yourself within the larger space you are in, the neighborhood you are in, the larger area connecting you to the people you love... see them as they smile at you...

As you visualize these loved ones, choose one of them to shift your attention to, according to what you need most this very moment.., perhaps it is security..., perhaps it is someone's wisdom...or kindness...or maybe just their unconditional love... and while shifting your attention to this person as he or she smiles at you, zoom into your heart and feel it open.. and secure, and with that enhanced feeling of love and safety, gently return to the present moment.

As you continue to practice Zoom Out, you will increase your ability to zoom out and shift your attention faster, more completely and more effortlessly. Your imagery will become more vivid. 

Your feelings of well-being will grow.

Now let's try a quick Zoom Out mini-break. Sit back in your chair, letting go of any tension in your muscles. Your mind is focusing on the present... here and now.

Imagine looking at yourself, just as you are, right now, from above, as if there was a camera placed a couple of yards above you.

Now zoom out a little to see yourself within the context of your immediate surroundings.

Now take the camera even higher, and imagine the building you are in.

Zoom out...

Imagine the neighborhood you are in...

Zoom out... imagine the city you are in...

Zoom out... the whole region as seen from a satellite.

Now keep your perspective where it is, no longer zooming out.

For a few moments, focus on the image and feeling of your loved ones smiling at you.

This feeling, this experience of your loved ones smiling at you, this feeling is one you can call back when you would like to...and whenever you let this feeling fill you, you will feel better.";
    }

    public override void PassOnGUIPage()
    {
    }

    public override void CleanupPage()
    {
        base.CleanupPage();

        // The connection is checked again at cleanup; if it is gone by then, neither the session
        // stop nor the recording change is made.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            SVClient.instance.SVSessionStop();

            ActiveUser.instance.SetRecordingSession(false);
        }
    }
}
