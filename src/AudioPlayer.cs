/*
 * Plays one audio clip, either loaded directly or taken from a playlist, through an AudioSource on
 * the same GameObject, and draws an immediate-mode GUI bar with play/pause, stop, a seek slider
 * with a time label, mute and volume controls. Init must run first to obtain the AudioSource and
 * the button images. Build stores the bar rectangle, and PassOnGUI, called on each GUI pass,
 * fetches the skin's slider styles, runs Layout once they exist, and then draws and handles the
 * controls. A small state machine tracks pauses made by the bar's own buttons separately from
 * pauses requested by other code, so each side only undoes its own pause. Synchronize pushes the
 * recorded state and seek position onto the AudioSource whenever a clip becomes available or the
 * position is set.
 */
using System;
using UnityEngine;
using TeldeTix;

/// <summary>
/// The general class for playing audio files and providing controls for play/pause/stop and seek.
/// Can be constructed with just an AudioSource component then Build() only needs to be called to specify display rectangle.
/// </summary>
public class AudioPlayer : MonoBehaviour
{
    /// <summary>
    /// Obtained or added in Init; almost every other member dereferences it, so Init must run
    /// before them.
    /// </summary>
    private AudioSource audioPlayerSource;

    

    /// <summary>
    /// PausedBothWays means both the bar and outside code have paused; undoing one side's pause
    /// falls back to the other side's single paused state instead of playing.
    /// </summary>
    private enum State
    {
        Stopped,
        Playing,
        PausedInternally,
        PausedExternally,
        PausedBothWays
    }
    Rect playButtonRect = new Rect(0, 0, 0, 0);
    Rect stopButtonRect = new Rect(0, 0, 0, 0);
    RollButton playButton = new RollButton();
    /// <summary>
    /// The pause button shares the play button's rectangle; PassOnGUI draws only one of them,
    /// depending on whether the state is Playing.
    /// </summary>
    RollButton pauseButton = new RollButton();
    RollButton stopButton = new RollButton();
    RollButton muteButton = new RollButton();
    /// <summary>
    /// Drawn instead of muteButton while muted, in the same rectangle.
    /// </summary>
    RollButton muteButtonMuted = new RollButton();
    Rect muteButtonRect = new Rect(0, 0, 0, 0);
    Rect seekSliderRect = new Rect(0, 0, 0, 0);
    Rect volumeSliderRect = new Rect(0, 0, 0, 0);
    Rect seekSliderAreaRect = new Rect(0, 0, 0, 0);
    Rect volumeSliderAreaRect = new Rect(0, 0, 0, 0);
    Rect rect;
    Texture2D background;
    /// <summary>
    /// Playback position in seconds. While stopped it is the start point for the next play;
    /// otherwise it is refreshed from the AudioSource on each GUI pass.
    /// </summary>
    private float seekSliderPosition = 0.0f;
    private float volumeSliderPosition = 1.0f;
    private bool muted = false;
    /// <summary>
    /// Volume to restore when unmuting, captured at the moment of muting.
    /// </summary>
    private float unmutedVolume = 1.0f;
    public GUIStyle sliderStyle;
    public GUIStyle seekSliderThumbStyle;
    private GUIStyle volumeSliderThumbStyle;
    //timestyle
    TeldeTix.UnityEngine.GUIStyle timeStyle = new TeldeTix.UnityEngine.GUIStyle();
    Rect timeRect = new Rect(0,0,0,0);
    private Playlist<AudioClip> playList;
    private State state = State.Stopped;
    /// <summary>
    /// Set once the source is seen playing, so PassOnGUI can tell a clip that has ended from one
    /// that has not started yet; Stop clears it.
    /// </summary>
    private bool audioPlayerSourceHasStartedPlaying = false;



    //from Unity
    GUIStyle horizontalSliderStyle;
    /// <summary>
    /// Taken from GUI.skin during the first PassOnGUI, because the skin is only reachable inside a
    /// GUI pass; Layout does nothing while these are null.
    /// </summary>
    GUIStyle horizontalSliderThumbStyle;

    public delegate void PositionChangedDelegate(float newPosition);
    /// <summary>
    /// Raised with the position in seconds on every pass that draws the seek slider, and by Stop
    /// with zero.
    /// </summary>
    public event PositionChangedDelegate OnPositionChanged;
    Rect mainRect;
    bool forceExpandHeight = false;
    bool onlyVolumeControlsShown = false;

    /// <summary>
    /// Last function to call after constructing this class manually (not through ChildComponent construction).
    /// </summary>
    public void Init()
    {
        Debug.Log("Creating Audio Player");
        // Reuses an AudioSource already on the GameObject, otherwise adds one.
        audioPlayerSource = this.gameObject.GetComponent<AudioSource>();
        if(audioPlayerSource == null)
        {
            audioPlayerSource = this.gameObject.AddComponent<AudioSource>();
        }
        //These could (?) be values specified to be set in the Unity inspector but why declaring them as serialized in MonoBehaviour (like)?
        audioPlayerSource.volume = 1.0f;
        audioPlayerSource.playOnAwake = false;
        audioPlayerSource.loop = false;
        //Set images
        muteButton.Init(RollButton.Type.Default, "");
        muteButton.SetImages("gui/AudioCtrl/AudioCtrlMuteOff", "gui/AudioCtrl/AudioCtrlMuteOffOver");
        muteButtonMuted.Init(RollButton.Type.Default, "");
        muteButtonMuted.SetImages("gui/AudioCtrl/AudioCtrlMuteOn", "gui/AudioCtrl/AudioCtrlMuteOnOver");
        playButton.Init(RollButton.Type.Default, "");
        playButton.SetImages("gui/AudioCtrl/AudioCtrlPlay", "gui/AudioCtrl/AudioCtrlPlayOver");
        stopButton.Init(RollButton.Type.Default, "");
        stopButton.SetImages("gui/AudioCtrl/AudioCtrlStop", "gui/AudioCtrl/AudioCtrlStopOver");
        pauseButton.Init(RollButton.Type.Default, "");
        pauseButton.SetImages("gui/AudioCtrl/AudioCtrlPause", "gui/AudioCtrl/AudioCtrlPauseOver");    //shows when playing - pauses when clicked on
        background = TeldeTix.Resources.Load<Texture2D>("gui/AudioCtrl/AudioCtrlBarBackground");
        seekSliderPosition = 0.0f;//start from 0
        playList = null;
        state = State.Stopped;
        // Volume was just set to 1, so the slider and the unmuted volume both start at full.
        volumeSliderPosition = audioPlayerSource.volume;//start with player's natural volume (max)
        unmutedVolume = volumeSliderPosition;
        muted = false;
        
    }

    void Start()
    { }

    private void Synchronize()
    {
        // With no ready clip nothing can be applied; the state stays recorded, and PassOnGUI calls
        // this again once a playlist clip arrives.
        if(audioPlayerSource.clip == null || !audioPlayerSource.clip.isReadyToPlay)
        { return;}
        // Clamps the position, e.g. a value of 95 s set on a 90 s clip becomes 90 s.
        if(seekSliderPosition > audioPlayerSource.clip.length)
        { seekSliderPosition = audioPlayerSource.clip.length; }
        
        if(state == State.Stopped)
        {
            audioPlayerSource.Stop();
            return;
        }
        if(state == State.Playing)
        {
            audioPlayerSource.Play();
            audioPlayerSource.time = seekSliderPosition;//change position
            return;
        }

        audioPlayerSource.Play();       //these two commands required in this order for pause to not start playing anywhere in sound
        audioPlayerSource.Pause();
        audioPlayerSource.time = seekSliderPosition;//change position
    }

    public void Unload()
    {
        // Stop resets the position and state before the clip and playlist are dropped, so each
        // loader starts from a stopped player at position zero.
        Stop();
        audioPlayerSource.clip = null;
        playList = null;
    }

    //Loaders
    public void LoadFile(string audioFile)
    {
        Unload();
        Debug.Log("Audio Player loading: " + audioFile);
        // Loaded through Unity's Resources by path; the explicit cast throws if the asset found is
        // not an AudioClip.
        audioPlayerSource.clip = (AudioClip)UnityEngine.Resources.Load(audioFile);
    }

    public void LoadClip(AudioClip ac)
    {
        Unload();
        audioPlayerSource.clip = ac;
    }

    public void LoadPlayList(Playlist<AudioClip> list)
    {
        Unload();
        playList = list;
        // If the current entry is not ready yet, the clip stays null and PassOnGUI assigns it once
        // the entry becomes ready.
        if(playList != null && playList.CurrentEntry.Ready)
        { audioPlayerSource.clip = playList.CurrentEntry.Clip; }
    }

    /// <summary>
    /// Pauses but also records this as a transition to an externally-specified pause.
    /// This is to differentiate between a pause initiated internally by the player's own controls
    /// and a pause commanded from external control (e.g. a Pause() call from another class like Voiceover)
    /// </summary>
    public void Pause()
    { 
        // Only Playing actually pauses the source. An earlier internal pause becomes
        // PausedBothWays, and stopped or already externally paused states are left unchanged.
        if(state != State.Playing)
        {
            if(state == State.PausedInternally)
            { state = State.PausedBothWays; }
            return;
        }
        if(audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay)
        { audioPlayerSource.Pause(); }
        state = State.PausedExternally;
    }
    /// <summary>
    /// Same as Pause() but for resuming afterwards
    /// </summary>
    public void Resume()
    {
        // Lifts only an external pause: from PausedBothWays the player stays paused by the bar's
        // own control, and any state other than these two is left unchanged.
        if(state != State.PausedExternally)
        {
            if(state == State.PausedBothWays)
            { state = State.PausedInternally; }
            return;
        }
        if(audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay)
        { audioPlayerSource.Play(); }
        state = State.Playing;
    }

    /// <summary>
    /// Mirror of Resume with the internal and external states swapped, lifting only the internal
    /// side of a pause.
    /// </summary>
    private void InternalResume()
    {
        if(state != State.PausedInternally)
        {
            if(state == State.PausedBothWays)
            { state = State.PausedExternally; }
            return;
        }
        if(audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay)
        { audioPlayerSource.Play(); }
        state = State.Playing;
    }

    /// <summary>
    /// Called by the pause button; mirrors Pause with the internal and external states swapped.
    /// </summary>
    private void InternalPause()
    {
        if(state != State.Playing)
        {
            if(state == State.PausedExternally)
            { state = State.PausedBothWays; }
            return;
        }
        if(audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay)
        { audioPlayerSource.Pause(); }
        state = State.PausedInternally;
    }

    /// <summary>
    /// Public start request, treated as the external side. It cannot override a pause made by the
    /// bar's buttons, and from PausedBothWays it only lifts the external part. From Stopped or
    /// PausedExternally it starts the source at seekSliderPosition, so a position chosen with the
    /// slider while stopped is honoured.
    /// </summary>
    public void Play()
    {
        if(state == State.Playing)
        { return; }
        if(state == State.PausedInternally)
        { return; }
        if(state == State.PausedBothWays)
        {
            state = State.PausedInternally;
            return;
        }

        // If the clip is not ready, the state still becomes Playing; Synchronize applies it once
        // the clip arrives.
        if(audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay)
        {
            audioPlayerSource.Play();
            audioPlayerSource.time = seekSliderPosition;
        }
        state = State.Playing;
    }

    /// <summary>
    /// Called by the play button. It works like Play, but an external pause blocks it, and from
    /// PausedBothWays only the internal part is lifted.
    /// </summary>
    private void InternalPlay()
    {
        if(state == State.Playing)
        { return; }
        if(state == State.PausedExternally)
        { return; }
        if(state == State.PausedBothWays)
        {
            state = State.PausedExternally;
            return;
        }

        if(audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay)
        {
            audioPlayerSource.Play();
            audioPlayerSource.time = seekSliderPosition;
        }
        state = State.Playing;
    }

    public void Restart()
    {
        // Stop leaves the state Stopped, so the previous state is restored afterwards; Synchronize
        // then restarts from position zero in the same playing or paused condition.
        State prevState = state;
        Stop();
        state = prevState;
        if(playList != null)
        {
            // The playlist's current entry may have changed, so its clip is reattached; if it is
            // not ready, the clip stays null until PassOnGUI picks it up.
            audioPlayerSource.clip = null;
            if(playList.CurrentEntry.Ready)
            { audioPlayerSource.clip = playList.CurrentEntry.Clip; }
        }
        Synchronize();
    }

    public void Stop()
    {
        //If it is already stopped no need to proceed further.
        if(state == State.Stopped)
        { return; }

        // Because of the early return above, no position event is raised for a player that is
        // already stopped.
        seekSliderPosition = 0;
        if(audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay)
        {
            audioPlayerSource.Stop();
            audioPlayerSource.time = 0;
        }
        state = State.Stopped;
        audioPlayerSourceHasStartedPlaying = false;
        if(OnPositionChanged != null)
        { OnPositionChanged(seekSliderPosition); }
    }

    public void Mute(bool mute)
    {
        // Repeated calls with the same value do nothing, so unmutedVolume is not overwritten with
        // zero.
        if(muted == mute)
        { return; }
        muted = mute;

        if(muted) 
        {
            unmutedVolume = audioPlayerSource.volume;
            audioPlayerSource.volume = 0;
        }
        else
        { audioPlayerSource.volume = unmutedVolume; }

        // Keeps the volume slider showing the real volume, e.g. muting from 0.8 moves the slider
        // to 0, and unmuting moves it back to 0.8.
        volumeSliderPosition = audioPlayerSource.volume;
    }

    /// <summary>
    /// This must be used for building purposes in standalone rendering mode 
    /// </summary>
    public void BuildStandardLocation(Rect imageArea)
    {
        // Moves the rectangle down by its own height, so the bar sits directly below the given
        // image area.
        imageArea.y += imageArea.height;
        Build(imageArea);
    }

    public Rect Rect
    {
        get{ return rect; }
    }

    /// <summary>
    /// this includes top and bottom thin lines of rect space allocation
    /// </summary>
    public void Build(Rect audioPlayerRect, bool forceExpandHeight = false)
    {
        // Only stored here; Layout returns early until PassOnGUI has fetched the slider styles, so
        // the real layout may first happen on the first GUI pass.
        mainRect = audioPlayerRect;
        this.forceExpandHeight = forceExpandHeight;
        Layout();
    }

    /// <summary>
    /// Will only show the volume controls on next rendering pass.
    /// </summary>
    public void ShowOnlyVolumeControls()
    {
        // The flag changes widths only when Layout next runs, after Build or the first style
        // fetch, while PassOnGUI reads it on every pass to decide what to draw.
        onlyVolumeControlsShown = true;
    }

    /// <summary>
    /// Will show all controls from the next rending pass.
    /// </summary>
    public void ShowAllControls()
    {
        onlyVolumeControlsShown = false;
    }

    void Layout()
    {
        if (horizontalSliderStyle == null || horizontalSliderThumbStyle == null)
            return;

        Texture2D sliderBackground = TeldeTix.Resources.Load<Texture2D>("gui/AudioCtrl/AudioCtrlSlider");
        // Copies of the skin styles get the bar's textures, leaving the shared skin styles
        // unchanged.
        sliderStyle = new GUIStyle(horizontalSliderStyle);
        sliderStyle.normal.background = sliderBackground;
        Texture2D thumb = TeldeTix.Resources.Load<Texture2D>("gui/AudioCtrl/AudioCtrlSliderThumb");
        seekSliderThumbStyle = new GUIStyle(horizontalSliderThumbStyle);
        seekSliderThumbStyle.normal.background = thumb;
        seekSliderThumbStyle.hover.background = thumb;
        seekSliderThumbStyle.active.background = thumb;
        seekSliderThumbStyle.fixedWidth = 17;
        seekSliderThumbStyle.fixedHeight = 14;
        seekSliderThumbStyle.stretchWidth = false;
        seekSliderThumbStyle.stretchHeight = true;
        seekSliderThumbStyle.alignment = TextAnchor.MiddleCenter;
        seekSliderThumbStyle.contentOffset = new Vector2(0, 7);
        Texture2D thumbVolume = TeldeTix.Resources.Load<Texture2D>("gui/AudioCtrl/AudioCtrlSliderThumbVolume");
        volumeSliderThumbStyle = new GUIStyle(horizontalSliderThumbStyle);
        volumeSliderThumbStyle.normal.background = thumbVolume;
        volumeSliderThumbStyle.hover.background = thumbVolume;
        volumeSliderThumbStyle.active.background = thumbVolume;
        volumeSliderThumbStyle.fixedWidth = 17;
        volumeSliderThumbStyle.fixedHeight = 14;
        volumeSliderThumbStyle.stretchWidth = false;
        volumeSliderThumbStyle.stretchHeight = true;
        volumeSliderThumbStyle.alignment = TextAnchor.MiddleCenter;
        volumeSliderThumbStyle.contentOffset = new Vector2(0, 7);

        rect = mainRect;
        
        //global controls
        float sourceButtonWidth = 44;
        float baseHeight = 44;
        // With forceExpandHeight the bar takes the given height rounded down; otherwise it is 44
        // pixels high.
        float height = forceExpandHeight ? Mathf.Floor(mainRect.height) : baseHeight;
        float muteWidth = 37;
        // In volume-only mode the mute button scales with the height, e.g. height 66 gives
        // floor(37 / 44 * 66) = 55.
        float muteButtonWidth = onlyVolumeControlsShown ? Mathf.Floor(muteWidth / baseHeight * height) : muteWidth;
        float volumeSliderWidth = 75;
        float distanceBetweenControls = 2;
        float smallerControlsPadding = 15;
        // Scales a 7 pixel downward shift with the height, e.g. height 66 gives floor(10.5) = 10.
        float controlsTopCorrection = Mathf.Floor(7*(height / baseHeight));

        rect.height = height;
        // Without forced height, a 2 pixel gap is left above the bar.
        if(!forceExpandHeight)
        { rect.y += distanceBetweenControls; }

        float x = mainRect.x;
        this.playButtonRect = new Rect(x, rect.y, sourceButtonWidth, height);
        playButton.rect = playButtonRect;
        playButton.Build();
        pauseButton.rect = playButtonRect;
        pauseButton.Build();
        x += this.playButtonRect.width;
        x += distanceBetweenControls;
        this.stopButtonRect = new Rect(x, rect.y, sourceButtonWidth, height);
        stopButton.rect = stopButtonRect;
        stopButton.Build();
        x += this.stopButtonRect.width;
        x += distanceBetweenControls;

        float seekAreaWidth = 200;
        this.seekSliderAreaRect = new Rect(x, rect.y, seekAreaWidth, height);
        // The second proportion is 0.6 divided by the height scale, so it is 0.6 at height 44 and
        // 0.4 at height 66.
        seekSliderRect = Calc.SizeRectInRect(seekSliderAreaRect, 1, 0.6f/(height/baseHeight), Calc.Align.CenterCenter, new Vector2(0,0));
        seekSliderRect.x += smallerControlsPadding;
        seekSliderRect.width -= smallerControlsPadding*2;
        seekSliderRect.y += controlsTopCorrection;
        x += this.seekSliderAreaRect.width;
        x += distanceBetweenControls;
        this.muteButtonRect = new Rect(x, rect.y, muteButtonWidth, height);
        x += this.muteButtonRect.width;
        this.volumeSliderAreaRect = new Rect(x, rect.y, onlyVolumeControlsShown ? mainRect.width - muteButtonWidth : volumeSliderWidth, height);
        volumeSliderRect = Calc.SizeRectInRect(volumeSliderAreaRect, 1, 0.6f/(height/baseHeight), Calc.Align.CenterCenter, new Vector2(0,0));
        volumeSliderRect.width -= smallerControlsPadding;
        volumeSliderRect.y += controlsTopCorrection;
        x += this.volumeSliderAreaRect.width;

        // Outside volume-only mode the fixed widths add up to 44+2+44+2+200+2+37+75 = 406 pixels.
        // For a 600 pixel wide rectangle, widthRemaining is 194, which widens the seek area and
        // pushes mute and volume right by the same amount. A rectangle narrower than 406 gives a
        // negative value and shrinks the seek area.
        float widthSoFar = x - rect.x;
        float widthRemaining = rect.width - widthSoFar;

        //expand seek width to available width
        seekSliderAreaRect.width += widthRemaining;
        seekSliderRect.width += widthRemaining;
        //correct controls moved by previous expansion
        muteButtonRect.x += widthRemaining;
        volumeSliderAreaRect.x += widthRemaining;
        volumeSliderRect.x += widthRemaining;

        muteButton.rect = muteButtonRect;
        muteButtonMuted.rect = muteButtonRect;
        muteButton.Build();
        muteButtonMuted.Build();
        timeStyle = new TeldeTix.UnityEngine.GUIStyle();
        timeStyle.font = Calc.DefaultFontProvider.GetFont(14);
        timeStyle.wordWrap = true;
        timeStyle.normal.textColor = new Color(1,1,1,1);
        timeStyle.clipping = TextClipping.Overflow;
        // Measured on a sample label so the time text gets a fixed width whatever the current
        // value.
        Vector2 sizeOfText = timeStyle.CalcSize(new GUIContent("00:00 / 00:00"));
        //place time aligned with the slider
        timeRect = new Rect(0, 0, sizeOfText.x, sizeOfText.y);
        timeRect = Calc.AlignRectInRect(timeRect, seekSliderAreaRect, Calc.Align.CenterRight, new Vector2(0,0));
        // The label's right edge lines up with the widened seek slider's right edge; the slider is
        // then shortened by the label width plus padding so the two do not overlap.
        timeRect.x = seekSliderRect.x + seekSliderRect.width - sizeOfText.x;
        //move slider
        seekSliderRect.width -= sizeOfText.x + smallerControlsPadding;

        if(onlyVolumeControlsShown)
        {
            // In volume-only mode the play, stop and seek controls are not drawn, so the mute
            // button and volume slider are shifted left to start at the bar's left edge.
            float deficit = muteButtonRect.x - mainRect.x;
            volumeSliderAreaRect.x -= deficit;
            volumeSliderRect.x -= deficit;
            muteButton.rect.x -= deficit;
            muteButtonMuted.rect.x -= deficit;
        }
    }

    /// <summary>
    /// Must be called from OnGUI on each GUI pass; it both draws the controls and applies their
    /// clicks and slider changes immediately.
    /// </summary>
    public void PassOnGUI()
    {
        //sliders do not allow calling from older OnGUI() callbacks (complains of invisible backgrounds)
        if(horizontalSliderStyle == null || horizontalSliderThumbStyle == null)
        {
            if(horizontalSliderStyle == null)
            { horizontalSliderStyle = GUI.skin.GetStyle("horizontalslider"); }
            if(horizontalSliderThumbStyle == null)
            { horizontalSliderThumbStyle = GUI.skin.GetStyle("horizontalsliderthumb"); }
            // This is the first pass where the styles exist, so the layout requested by Build is
            // actually computed here.
            Layout();
        }

        // Check if audioclip has just loaded
        if(playList != null && audioPlayerSource.clip == null && playList.CurrentEntry.Ready 
                && playList.CurrentEntry.Clip.isReadyToPlay)
        {
            // A playlist clip that was not ready at load time is attached here, and Synchronize
            // applies the state and position recorded in the meantime.
            audioPlayerSource.clip = playList.CurrentEntry.Clip;
            Synchronize();
        }

        //we cannot do anything if clip is null or clip has not been loaded yet.
        if(audioPlayerSource.clip == null && playList == null)
        { return; }

        // Once the source has been seen playing, a later pass where it no longer plays while the
        // state is still Playing means the clip reached its end, and the player is then stopped,
        // returning the position to zero.
        if(audioPlayerSource.clip != null && audioPlayerSource.isPlaying)
        { audioPlayerSourceHasStartedPlaying = true; }

        bool enableTemp = GUI.enabled;
        // Controls are still drawn but disabled until the clip is ready; GUI.enabled is restored
        // from enableTemp at the end.
        if ( audioPlayerSource.clip == null || !audioPlayerSource.clip.isReadyToPlay )
        { GUI.enabled = false; }

        //behaviour when src has finished playing
        if(audioPlayerSource.clip != null && audioPlayerSourceHasStartedPlaying //we want to know if
        && !audioPlayerSource.isPlaying && state == State.Playing)//only if the AudioSource finished a sound while player is playing
        { Stop(); }

        //Play/Pause, Stop buttons
        if(!onlyVolumeControlsShown)
        {
            // Only one of play or pause is shown, in the same rectangle, depending on the state.
            if(state == State.Playing)
            {
                if(pauseButton.GUIButton())
                { InternalPause(); }
            }
            else
            {
                if(playButton.GUIButton())
                { InternalPlay(); }
            }
            if(stopButton.GUIButton())
            { Stop(); }
        }
        if(GUI.enabled)
        { 
            if(!onlyVolumeControlsShown)
            { GUI.DrawTexture(seekSliderAreaRect, background); }
            GUI.DrawTexture(volumeSliderAreaRect, background);
        }
        else
        {
            // While disabled, the backgrounds are drawn at half opacity, and the colour is reset
            // right after.
            GUI.color = new Color(1, 1, 1, 0.5f);
            if(!onlyVolumeControlsShown)
            { GUI.DrawTexture(seekSliderAreaRect, background); }
            GUI.DrawTexture(volumeSliderAreaRect, background);
            GUI.color = new Color(1, 1, 1, 1);
        }
        if(!onlyVolumeControlsShown)
        {
            float length = audioPlayerSource.clip != null ? audioPlayerSource.clip.length : 0;
            // While stopped, the slider edits seekSliderPosition directly, and the next play uses
            // it as its start point.
            if(state == State.Stopped)
            {
                seekSliderPosition = GUI.HorizontalSlider(
                                seekSliderRect, 
                                seekSliderPosition, 
                                0f, length, 
                                sliderStyle, 
                                seekSliderThumbStyle /*need to give it some random thumb style as thumb is not displayed when slider is frozen*/);
            }
            else
            {
                // While playing or paused, the slider is fed the source's current time, so a
                // differing result means the user dragged it, and the new value is written back to
                // the source.
                seekSliderPosition = GUI.HorizontalSlider(seekSliderRect, audioPlayerSource.time, 0, length, sliderStyle, seekSliderThumbStyle);
                if(!Mathf.Approximately(seekSliderPosition, audioPlayerSource.time))
                {
                    // Dragging to the very end sets the time half a second before the end instead,
                    // e.g. 89.5 s on a 90 s clip.
                    if(seekSliderPosition >= audioPlayerSource.clip.length)
                    { audioPlayerSource.time = audioPlayerSource.clip.length - 0.5f; }
                    else
                    { audioPlayerSource.time = seekSliderPosition; }
                }
            }
            if(OnPositionChanged != null)
            { OnPositionChanged(seekSliderPosition); }

            // Both times are truncated to whole seconds before formatting.
            string timeString = Calc.GetAudioTimeLabel((int)seekSliderPosition) + " / " + Calc.GetAudioTimeLabel((int)length);

            GUI.Label(timeRect, timeString, timeStyle.Internal);
        }

        if(muted)
        {
            if(muteButtonMuted.GUIButton())
            { Mute(false); }
        }
        else
        {
            if(muteButton.GUIButton())
            { Mute(true); }
        }
        volumeSliderPosition = GUI.HorizontalSlider(volumeSliderRect, volumeSliderPosition, 0f, 1f, sliderStyle, volumeSliderThumbStyle);
        // Changes are applied only while the controls are enabled. Dragging the volume to zero
        // calls Mute(true), and any other value calls Mute(false).
        if(GUI.enabled && !Mathf.Approximately(volumeSliderPosition, this.audioPlayerSource.volume))
        {
            this.audioPlayerSource.volume = volumeSliderPosition;
            Mute(this.audioPlayerSource.volume <= 0);
        }

        GUI.enabled = enableTemp;
    }

    public bool IsReadyToPlay
    { get{ return audioPlayerSource != null && audioPlayerSource.clip != null && audioPlayerSource.clip.isReadyToPlay; } }

    public float? Time
    {
        // Null when there is no ready clip or the player is stopped; otherwise the source's
        // current time in seconds.
        get{ return (!(audioPlayerSource.clip == null || !audioPlayerSource.clip.isReadyToPlay || state == State.Stopped) ) ? audioPlayerSource.time : (float?)null; }
    }

    public float Position
    {
        get{ return seekSliderPosition; }
        // A new position is applied at once through Synchronize, which clamps it to the clip
        // length when a clip is ready.
        set
        {
            this.seekSliderPosition = value;
            Synchronize();
        }
    }
}
