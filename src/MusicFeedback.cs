/*
 * Plays background music either from inspector-configured MusicSet components through one
 * AudioSource, or from user files through the static CustomAudio helper, and draws an IMGUI menu
 * for switching between them. Start restores the saved choices from PlayerPrefs, Update advances
 * to the next track when one ends, and RenderGUI, called by another script during OnGUI, applies
 * and saves what the user changes. The Play* methods share setUsed and listEntry with the menu and
 * with Update, so the highlighted entry and the auto-advance follow whatever was played last.
 * Every preference key starts with gameName.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// To use:
/// Choose 3 default sets in the inspector (optional) to be used as defaults if no playerPrefs found
/// Assign this script to a game object and add the game name
/// Set up the individual music sets to play
/// call RenderGUI(parent's rect) from another script to display the onscreen menu
/// </summary>
public class MusicFeedback : MonoBehaviour
{

    /// <summary>
    /// Prefix for every PlayerPrefs key this component reads or writes; when it is empty, keys are
    /// shared with any other game that also leaves it empty.
    /// </summary>
    public string gameName = "";

    public bool useCustomMusicOnly = false;           // Use only custom music, any option for music sets and single song selection will not work

    public MusicSet[] musicSets;

    public AudioSource audioSource;                 // Assign the music feedback's audio source here. default = this game object;

    private bool repeatOne = false;                 // To play only one song
    /// <summary>
    /// Last saved repeat choice; the GUI toggle is drawn from it, and only a difference from
    /// repeatOne is written back to PlayerPrefs.
    /// </summary>
    private bool lastRepeatOne = false;

    /// <summary>
    /// Index into musicSets of the set that last started a clip, or -1 before any has; PlayRandom
    /// uses it to step through a set it is already in, and the menu uses it to highlight that set.
    /// </summary>
    private int setUsed = -1;
    /// <summary>
    /// A value of -1 means the user turned music off in the single-set list, which stops Update
    /// from starting another track.
    /// </summary>
    private int listEntry = 0;                      // default selection, single music choices

    public int defaultSet1 = 0;                     // default music set selections
    public int defaultSet2 = 1;
    /// <summary>
    /// At -1 this matches no array index, so by default only two sets are enabled.
    /// </summary>
    public int defaultSet3 = -1;

    private Vector2 scrollPosition = new Vector2(0f, 0f);
    private Vector2 customMusicScrollPosition = new Vector2(0f, 0f);
    /// <summary>
    /// Screen rectangle of the single-set list's scroll view, captured on Repaint passes and used
    /// for the click test inside the scroll view.
    /// </summary>
    private Rect rectScrollview = new Rect(0f, 0f, 0f, 0f);
    private Rect rectScrollviewCustomMusic = new Rect(0f, 0f, 0f, 0f);

    public bool allowNoMusic = true;                // Allows user to turn music off if true

    public bool useCustomMusic = false;             // play user's own music instead of preset music, controlled by button
    /// <summary>
    /// Compared in Update so the last-played key is written only when the custom track changes, not
    /// on every frame.
    /// </summary>
    private string prevAudioName = string.Empty;    // stores name of last played file for autostart 

    /// <summary>
    /// Reads saved preferences before playback begins; the music-set branch is skipped entirely
    /// when only custom music is in use.
    /// </summary>
    void Start()
    {
        // Looping is turned off so a finished clip shows up in Update as isPlaying being false,
        // which then triggers the repeat or the next pick.
        audioSource.loop = false;

        if( gameName == "" )
        {
            Debug.LogError( "Must set MusicFeedback game name for preferences to work correctly" );
        }

        // When music cannot be turned off, the first clip of the first set starts at once; if
        // custom music is restored below, it is stopped again.
        if( !allowNoMusic )
        {
            PlayClipInSet( 0, 0 );             // start the music if all towards always on music
        }

        // if not using custom music
        if( !useCustomMusicOnly )
        {
            // music on - off options
            string s = gameName + "RepeatOne";
            
            // The stored value is 0 or 1, so any positive value means repeat was on.
            if( PlayerPrefs.GetInt( s ) > 0 )
            {
                repeatOne = true;
                lastRepeatOne = true;
            }
            else if( !PlayerPrefs.HasKey( s ) )
            {
                repeatOne = false;
                lastRepeatOne = false;
            }
            else
            {
                repeatOne = false;
                lastRepeatOne = false;
            }

            // With one set the user picks single songs by index; with several sets the user
            // enables whole sets and tracks are picked at random among them.
            if( musicSets.Length == 1 )
            {
                if( !PlayerPrefs.HasKey( gameName + "MusicFeedbackIndex" ) )
                {
                    listEntry = 0;
                }
                else
                {
                    // A saved -1 means music was turned off, so nothing starts; the range of the
                    // clamp starts at -1 to keep that value.
                    listEntry = Mathf.Clamp( PlayerPrefs.GetInt( gameName + "MusicFeedbackIndex" ), -1, ( musicSets[0].audioClipResources.Length ) );
                }

                if( listEntry >= 0 )
                {
                    PlayClipInSet( 0, listEntry );
                }
            }
            else
            {
                // Each set's enabled state is stored under its setName, so renaming a set drops
                // its saved choice.
                for( int i = 0; i < musicSets.Length; i++ )
                {
                    s = gameName + musicSets[i].setName + "Allowed";

                    if( PlayerPrefs.GetInt( s ) > 0 )
                    {
                        musicSets[i].setAllowed = true;
                        musicSets[i].setWasAllowed = true;
                    }
                    else if( !PlayerPrefs.HasKey( s ) )
                    {
                        // With no saved key, only the inspector default indices start enabled;
                        // setWasAllowed is kept equal so the menu sees no change on its first
                        // draw.
                        if( i == defaultSet1 || i == defaultSet2 || i == defaultSet3 )                                    // "common", standard music
                        {
                            musicSets[i].setAllowed = true;
                            musicSets[i].setWasAllowed = true;
                        }
                        else
                        {
                            musicSets[i].setAllowed = false;
                            musicSets[i].setWasAllowed = false;
                        }
                    }
                    else
                    {
                        musicSets[i].setAllowed = false;
                        musicSets[i].setWasAllowed = false;
                    }
                }
            }
        }


        // music use custom music (?)
        if( PlayerPrefs.HasKey( gameName + "MusicFeedback_useCustomMusic" ) && ( PlayerPrefs.GetInt( gameName + "MusicFeedback_useCustomMusic" ) > 0 ) )
        {
            // The built-in source is stopped before the custom player resumes the last song, so
            // the two never play at once.
            useCustomMusic = true;
            audioSource.Stop();
            AutostartPlayingCustomSound();
        }
        else
        {
            useCustomMusic = false;
        }
        // The custom file list only needs refreshing while custom music is active.
        CustomAudio.NeedUpdateAudioList = useCustomMusic;
   }

    private bool isLeftMouseButtonDown = false;
    private float verticalInput = 0;

    /// <summary>
    /// Runs every frame and only reacts once the current track has ended, so tracks follow one
    /// another without gaps being scheduled ahead.
    /// </summary>
    void Update()
    {
        isLeftMouseButtonDown = false;

        verticalInput = 0;

        // Pressing M skips to a randomly chosen track, in either mode.
        if( Input.GetKeyUp( KeyCode.M ) )
        {
            PlayRandom();
        }

        // music playing finished
        if( !useCustomMusic && !useCustomMusicOnly )
        {
            // For example, with repeat off and a clip just ended, PlayRandom picks a new allowed
            // set or the next clip of the same set.
            if( !audioSource.isPlaying && listEntry >= 0 )
            {
                // The null check avoids replaying when no clip has ever been assigned; in that
                // case a random pick is made instead.
                if( repeatOne && ( audioSource.clip != null ) )
                {
                    audioSource.Play();
                }
                else
                {
                    PlayRandom();
                }
            }
        }
        else
        {
            if( useCustomMusic )
            {
                // A stopped player with a current file name means a track ended, so it is replayed
                // or followed by the next file; with no name, nothing has been chosen yet and
                // nothing starts.
                if( ( CustomAudio.IsAudioStoped() ) && !string.IsNullOrEmpty( CustomAudio.CurrentAudioFileName ) )
                {
                    if( repeatOne )
                    {
                        CustomAudio.PlayCurentAudioFile();
                    }
                    else
                    {
                        CustomAudio.PlayNextExistedAudioFile();
                    }
                }

                // Playing or paused both count, so pausing does not lose the saved position in the
                // list.
                if( ( CustomAudio.IsAudioPlaying() == true ) || ( CustomAudio.IsAudioPaused() == true ) )
                {
                    if( !string.IsNullOrEmpty( CustomAudio.CurrentAudioFileName ) && ( prevAudioName != CustomAudio.CurrentAudioFileName ) )
                    {
                        PlayerPrefs.SetString( gameName + "MusicFeedback_lastPlayedSong", CustomAudio.CurrentAudioFileName );
                        prevAudioName = CustomAudio.CurrentAudioFileName;
                    }
                }
            }
        }

    }

    void OnGUI()
    {
        // Holding the backquote key shows the name of the current clip.
        if( Input.GetKey( KeyCode.BackQuote ) )
        {
            GUILayout.Label( audioSource.clip.name );
        }
    }

    /// <summary>
    /// With a zero rectangle, the menu is drawn but the on-screen scroll rectangles are never
    /// captured, because those steps require a nonzero parent height.
    /// </summary>
    public void RenderGUI()
    {
        RenderGUI( new Rect( 0, 0, 0, 0 ) );
    }

    /// <summary>
    /// Must be called from an OnGUI pass; all layout calls here depend on the current IMGUI event.
    /// </summary>
    public void RenderGUI( Rect parentRect )
    {
        // The previous value is kept so the mode switch below runs only once, on the pass where
        // the toggle changes.
        bool oldUseCustomMusic = useCustomMusic;

        useCustomMusic = GUILayout.Toggle( useCustomMusic, "Use Custom Music" );

        bool runningGUILayoutButton = false;
        if( GUILayoutButtonDown( parentRect ) )
        {
            useCustomMusic = !useCustomMusic;
            runningGUILayoutButton = true;
        }
    
        // toggle custom music
        if( useCustomMusic != oldUseCustomMusic )
        {
            // The order matters: useCustomMusic is already updated, so PlayClipInSet, which checks
            // it, will now play.
            CustomAudio.NeedUpdateAudioList = useCustomMusic;

            if( !useCustomMusic )
            {
                // Switching back fades the custom track out and resumes the saved single-song
                // index from the first set.
                CustomAudio.StopPlayingAudio( true );        // fade out, default behaviour

                if( !useCustomMusicOnly )
                {
                    PlayClipInSet( 0, listEntry );
                }
            }
            else
            {
                // The custom list is flagged for a forced update before
                // AutostartPlayingCustomSound reads it to find the last song.
                audioSource.Stop();

                CustomAudio.ForceUpdateAudioList = true;

                AutostartPlayingCustomSound();
            }

            // Saved as 0 or 1, matching how Start reads the key.
            PlayerPrefs.SetInt( gameName + "MusicFeedback_useCustomMusic", ( useCustomMusic ? 1 : 0 ) );
        }

        //  play only one song more
        if( !useCustomMusicOnly )
        {
            GUILayout.Space( 5 );
            // Drawn from lastRepeatOne rather than repeatOne, so a change shows up as a difference
            // between the two and is saved once.
            repeatOne = GUILayout.Toggle( lastRepeatOne, "Repeat One Song" );

            if( GUILayoutButtonDown( parentRect ) )
            {
                repeatOne = !repeatOne;
            }
            
            if( repeatOne != lastRepeatOne )
            {
                lastRepeatOne = repeatOne;
                PlayerPrefs.SetInt( gameName + "RepeatOne", System.Convert.ToInt32( repeatOne ) );
            }
        }

        GUILayout.Space( 5 );
        if( runningGUILayoutButton )
        {
            return;
        }

        // The custom list takes priority; the music-set list is hidden whenever only custom music
        // is used.
        if( useCustomMusic )
        {
            RenderGUI_CustomMusic( parentRect );
        }
        else if( !useCustomMusicOnly )
        {
            RenderGUI_MusicSets( parentRect );
        }
    }

    /// <summary>
    /// With a single set, songs are chosen one at a time by index; otherwise each set gets an
    /// enable toggle and a next-track button.
    /// </summary>
    private void RenderGUI_MusicSets( Rect parentRect )
    {
        if( musicSets.Length == 1 )
        {
            GUILayout.Label( "Choose Music" );
            scrollPosition = GUILayout.BeginScrollView( scrollPosition );

            for( int i = 0; i < musicSets[0].audioClipResources.Length; i++ )
            {
                // The current song is drawn with a box background and a blue tint; clicking it
                // again turns music off, but only when allowNoMusic is set.
                if( listEntry == i )
                {
                    GUIStyle tempStyle = new GUIStyle( GUI.skin.button );
                    tempStyle.normal.background = GUI.skin.box.normal.background;
                    tempStyle.active.background = GUI.skin.box.normal.background;
                    tempStyle.hover.background = GUI.skin.box.normal.background;

                    GUI.backgroundColor = new Color( .0f, .7f, 1.0f, 1.0f );
                    GUI.color = new Color( .0f, .7f, 1.0f, 1.0f );
                    if( GUILayout.Button( musicSets[0].audioClipNames[i], tempStyle ) || ScrollviewButtonDown( rectScrollview, scrollPosition ) )
                    {
                        if( allowNoMusic )
                        {
                            listEntry = -1;
                            audioSource.Stop();
                            PlayerPrefs.SetInt( gameName + "MusicFeedbackIndex", listEntry );
                        }
                    }
                    // Colours are reset to white straight away; otherwise the tint would carry
                    // over to every control drawn after this one.
                    GUI.backgroundColor = new Color( 1f, 1f, 1f, 1f );
                    GUI.color = new Color( 1f, 1f, 1f, 1f );
                }
                else if( GUILayout.Button( musicSets[0].audioClipNames[i] ) || ScrollviewButtonDown( rectScrollview, scrollPosition ) )
                {
                    // The index is saved so Start can restore the same song next session.
                    listEntry = i;
                    PlayClipInSet( 0, i );
                    PlayerPrefs.SetInt( gameName + "MusicFeedbackIndex", listEntry );
                }
            }
            GUILayout.EndScrollView();

            // GetLastRect here returns the scroll view just ended; it is only meaningful during
            // Repaint, and the offset turns it from menu-local into parent coordinates.
            if( ( Event.current.type == EventType.Repaint ) && ( parentRect.height != 0 ) )
            {
                rectScrollview = GUILayoutUtility.GetLastRect();
                rectScrollview.x += parentRect.x;
                rectScrollview.y += parentRect.y;

                if( verticalInput != 0 )
                {
                    scrollPosition.y -= ( verticalInput * rectScrollview.height ) / 100;
                }
            }
        }
        else
        {
            if( repeatOne == false )
            {
                GUILayout.Label( "Choose which types of music can play:" );
            }
            else
            {
                GUILayout.Label( "Choose a song from the following music styles: " );
            }
            GUILayout.Space( 5 );

            for( int i = 0; i < musicSets.Length; i++ )
            {
                GUILayout.BeginHorizontal();
                // The toggle is drawn from setWasAllowed, so a click appears as setAllowed
                // differing from it for one pass.
                musicSets[i].setAllowed = GUILayout.Toggle( musicSets[i].setWasAllowed, musicSets[i].setName );

                if( GUILayoutButtonDown( parentRect ) )
                {
                    musicSets[i].setAllowed = !musicSets[i].setAllowed;
                }

                if( musicSets[i].setAllowed != musicSets[i].setWasAllowed )
                {
                    // Enabling a set plays a random clip from it at once; disabling the set that
                    // is currently playing moves to a random track in the remaining sets.
                    if( musicSets[i].setAllowed == true )
                    {
                        PlayRandomInSet( i );
                    }
                    else if( i == setUsed )
                    {
                        PlayRandom();
                    }

                    // Updated before saving so the change is handled only once; the stored 0 or 1
                    // is what Start reads.
                    musicSets[i].setWasAllowed = musicSets[i].setAllowed;
                    PlayerPrefs.SetInt( gameName + musicSets[i].setName + "Allowed", System.Convert.ToInt32( musicSets[i].setAllowed ) );
                }

                // The button for the set now playing uses a box background so it stands out;
                // either way it advances that set by one clip.
                if( i == setUsed )
                {
                    GUIStyle tempStyle = new GUIStyle( GUI.skin.button );
                    tempStyle.normal.background = GUI.skin.box.normal.background;

                    if( GUILayout.Button( ">", tempStyle, GUILayout.Width( 30 ) ) || GUILayoutButtonDown( parentRect ) )
                    {
                        PlayNextInSet( i );
                    }
                }
                else if( GUILayout.Button( ">", GUILayout.Width( 30 ) ) || GUILayoutButtonDown( parentRect ) )
                {
                    PlayNextInSet( i );
                }
                GUILayout.EndHorizontal();

            }
        }
    }

    /// <summary>
    /// Lists the files returned by CustomAudio and matches the current track by file name only, not
    /// by full path.
    /// </summary>
    private void RenderGUI_CustomMusic( Rect parentRect )
    {
        GUILayout.Label( "Choose Music" );
        GUILayout.Space( 5 );

        List<System.IO.FileInfo> musicList = CustomAudio.GetAudioList();

        // With more than two files, the scroll view is held between 100 and 300 pixels high;
        // shorter lists size to their content.
        if( musicList.Count > 2 )
        {
            customMusicScrollPosition = GUILayout.BeginScrollView( customMusicScrollPosition, GUILayout.MinHeight( 100 ), GUILayout.MaxHeight( 300 ) ); // start scrollview at scrollposition
        }
        else
        {
            customMusicScrollPosition = GUILayout.BeginScrollView( customMusicScrollPosition ); // start scrollview at scrollposition
        }

        // The text field's return value is ignored, so the message cannot be edited.
        if( musicList.Count == 0 )
        {
            GUILayout.TextField( "Music list is empty" );
        }

        for( int i = 0; i < musicList.Count; i++ )
        {
            if( musicList[i].Name == CustomAudio.CurrentAudioFileName )
            {
                GUIStyle tempStyle = new GUIStyle( GUI.skin.button );
                tempStyle.alignment = TextAnchor.MiddleLeft;
                tempStyle.normal.background = GUI.skin.box.normal.background;
                tempStyle.active.background = GUI.skin.box.normal.background;
                tempStyle.hover.background = GUI.skin.box.normal.background;

                GUI.backgroundColor = new Color( .0f, .7f, 1.0f, 1.0f );
                GUI.color = new Color( .0f, .7f, 1.0f, 1.0f );
                if( GUILayout.Button( musicList[i].Name, tempStyle ) || ScrollviewButtonDown( rectScrollviewCustomMusic, customMusicScrollPosition ) )
                {
                    // Clicking the current file stops it without fading, but only when music may
                    // be turned off.
                    if( allowNoMusic )
                    {
                        CustomAudio.StopPlayingAudio( false );    // stop, default behaviour
                    }
                }
                GUI.backgroundColor = new Color( 1f, 1f, 1f, 1f );
                GUI.color = new Color( 1f, 1f, 1f, 1f );
            }
            else
            {
                GUIStyle tempStyle = new GUIStyle( GUI.skin.button );
                tempStyle.alignment = TextAnchor.MiddleLeft;
                if( GUILayout.Button( musicList[i].Name, tempStyle ) || ScrollviewButtonDown( rectScrollviewCustomMusic, customMusicScrollPosition ) )
                {
                    // Playing another file always stops the current one first, so two files never
                    // overlap.
                    CustomAudio.StopPlayingAudio( false );    // stop, default behaviour
                    CustomAudio.PlayAudioFile( musicList[i] );
                }
            }
        }
        GUILayout.EndScrollView();

        // Same coordinate capture as in the music-set list, for the custom list's scroll view.
        if( ( Event.current.type == EventType.Repaint ) && ( parentRect.height != 0 ) )
        {
            rectScrollviewCustomMusic = GUILayoutUtility.GetLastRect();
            rectScrollviewCustomMusic.x += parentRect.x;
            rectScrollviewCustomMusic.y += parentRect.y;

            if( verticalInput != 0 )
            {
                customMusicScrollPosition.y -= ( verticalInput * rectScrollviewCustomMusic.height ) / 100;
            }
        }
    }

    /// <summary>
    /// Has no effect in custom mode; it records the set in setUsed but does not change listEntry,
    /// so callers that need the index saved must set it themselves.
    /// </summary>
    public void PlayClipInSet( int setIndex, int clipIndex )
    {
        if( !useCustomMusic && !useCustomMusicOnly )
        {
            setUsed = setIndex;
            Debug.Log( "playing set index: " + setIndex );
            audioSource.Stop();
            audioSource.clip = musicSets[setIndex].GetClip( clipIndex );
            audioSource.Play();
        }
    }

    /// <summary>
    /// Advances the set's own clip position by one, wrapping to the first clip after the last.
    /// </summary>
    public void PlayNextInSet( int setIndex )
    {
        if( !useCustomMusic && !useCustomMusicOnly )
        {
            setUsed = setIndex;
            Debug.Log( "playing set index: " + setIndex );
            audioSource.Stop();
            audioSource.clip = musicSets[setIndex].GetNextClip();
            audioSource.Play();
        }
    }

    public void PlayRandomInSet( int setIndex )
    {
        if( !useCustomMusic && !useCustomMusicOnly )
        {
            setUsed = setIndex;
            Debug.Log( "playing set index: " + setIndex );
            audioSource.Stop();
            audioSource.clip = musicSets[setIndex].GetRandomClip();
            audioSource.Play();
        }
    }

    /// <summary>
    /// Picks uniformly among enabled sets, then either the next clip of the set already playing or
    /// a random clip of a newly chosen set. In custom mode it advances to the next file instead.
    /// </summary>
    public void PlayRandom()
    {
        if( !useCustomMusic && !useCustomMusicOnly )
        {
            int activeSets = 0;
            for( int i = 0; i < musicSets.Length; i++ )
            {
                if( musicSets[i].setAllowed )
                {
                    activeSets++;
                }
            }

            // With no enabled sets and music required, the current track is left playing; with
            // music optional, it is stopped below and silence follows.
            if( ( activeSets == 0 ) && !allowNoMusic )
            {
                return;
            }

            audioSource.Stop();

            if( activeSets == 0 )
            {
                return;
            }

            // Random.Range with integers excludes the upper bound, so this is an ordinal among
            // enabled sets. For example, with sets 0 and 2 enabled and 1 drawn, the loop skips set
            // 0 and ends with set equal to 2.
            int set = Random.Range( 0, activeSets );
            activeSets = 0;
            for( int i = 0; i < musicSets.Length; i++ )
            {
                if( musicSets[i].setAllowed )
                {
                    if( activeSets == set )
                    {
                        set = i;
                        break;
                    }
                    else
                    {
                        activeSets++;
                    }
                }
            }


            Debug.Log( "playing set index: " + set );
            // Staying in the same set steps through it in order, so the same clip is not picked
            // twice in a row there.
            if( setUsed == set )
            {
                audioSource.clip = musicSets[set].GetNextClip();
            }
            else
            {
                audioSource.clip = musicSets[set].GetRandomClip();
            }
            // Stores the clip position the set just chose, keeping listEntry at 0 or above so
            // Update continues to auto-advance.
            listEntry = musicSets[set].setIndex;
            setUsed = set;
            audioSource.Play();
        }
        else
        {
            if( useCustomMusic )
            {
                CustomAudio.PlayNextExistedAudioFile();
            }
        }
    }

    private bool GUILayoutButtonDown( Rect parentRect )
    {
        bool buttonDown = false;

        if( ( Event.current.type == EventType.Repaint ) && isLeftMouseButtonDown && ( parentRect.height != 0 ) )
        {
            Rect lastRect = GUILayoutUtility.GetLastRect();
            lastRect.x += parentRect.x;
            lastRect.y += parentRect.y;
            buttonDown = false;
        }

        return buttonDown;
    }

    private bool ScrollviewButtonDown( Rect scrollviewRect, Vector2 scrollviewPos )
    {
        bool buttonDown = false;

        if( ( Event.current.type == EventType.Repaint ) && isLeftMouseButtonDown )
        {
            Rect lastRect = GUILayoutUtility.GetLastRect();
            lastRect.x += scrollviewRect.x - scrollviewPos.x;
            lastRect.y += scrollviewRect.y - scrollviewPos.y;

            if( ( lastRect.y + lastRect.height <= scrollviewRect.y ) || ( lastRect.y >= ( scrollviewRect.y + scrollviewRect.height ) ) )
            {
                lastRect.height = 0f;
            }
            else if( lastRect.y < scrollviewRect.y )
            {
                lastRect.height -= scrollviewRect.y - lastRect.y;
                lastRect.y = scrollviewRect.y;
            }
            else if( ( lastRect.y + lastRect.height ) > ( scrollviewRect.y + scrollviewRect.height ) )
            {
                lastRect.height = ( scrollviewRect.y + scrollviewRect.height ) - lastRect.y;
            }

            if( lastRect.height != 0 )
            {
                buttonDown = false;
            }
        }

        return buttonDown;
    }

    /// <summary>
    /// Fades out custom playback and clears the list refresh flag, so custom music restarts only
    /// once the user selects it again.
    /// </summary>
    void OnDisable()
    {
        CustomAudio.StopPlayingAudio( true );    // fade out, default behaviour

        // if custom music is disabled when quitting software, music will restart next time it is enabled until user selects custom music again.
        CustomAudio.NeedUpdateAudioList = false;

        if( SVClient.instance != null )
        {
            SVClient.instance.DisableCustomMusic();
        }
    }

    /// <summary>
    /// Resumes the song saved under the last-played key by matching its file name in the current
    /// list; if the key is missing or no file matches, the first file in the list plays.
    /// </summary>
    private void AutostartPlayingCustomSound()
    {
        bool songOfLastPlayedFound = false;
        //check if last played song stored in playerprefs- yes- start track; no - selected first in list;  
        if( PlayerPrefs.HasKey( gameName + "MusicFeedback_lastPlayedSong" ) == true )
        {
            List<System.IO.FileInfo> musicList = CustomAudio.GetAudioList();
            
            // try to find last played song
            string lastPlayedSongName = PlayerPrefs.GetString( gameName + "MusicFeedback_lastPlayedSong" );

            // Only the first file with a matching name is played, so duplicate names in different
            // folders resolve to the earlier one in the list.
            foreach( FileInfo fi in musicList )
            {
                if( lastPlayedSongName == fi.Name )
                {
                    CustomAudio.PlayAudioFile( fi );
                    songOfLastPlayedFound = true;
                    break;
                }
            }
        }

        // if no last played song found, play first found in list
        if( songOfLastPlayedFound == false )
        {
            CustomAudio.PlayFirstExistedAudioFile();
        }
    }
}
