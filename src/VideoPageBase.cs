/*
 * Base class for pages that play the playlist entry chosen by playListItem through a VideoPlayer
 * whose frames are read as a texture. InitPage creates the player and its AudioSource on new
 * GameObjects and selects the entry. PassUpdate waits for the entry to be ready, gives the player
 * a copy of its clip and prepares it. Once prepared, the frame texture becomes mainImage and
 * CheckPlayback starts playback. Playback is paused while the page is disabled and resumed when it
 * is enabled again. CleanupPage destroys both objects and clears the selection.
 */
using UnityEngine;
using UnityEngine.Video;

public abstract class VideoPageBase : PageBase
{
    /// <summary>
    /// InitPage selects whatever value this holds when it runs, so a derived page must assign it
    /// before then.
    /// </summary>
    protected CoachVideoPlaylist.Item playListItem = CoachVideoPlaylist.Item.Count;

    private VideoPlayer videoPlayer;
    private AudioSource audioSource;
    private bool playbackStarted;

    public override void PassOnGUIPage()
    {
    }

    public override void PassUpdate()
    {
        // The clip is assigned once per InitPage, since afterwards clip is no longer null.
        if (videoPlayer != null && videoPlayer.clip == null && CoachVideoPlaylist.Instance.CurrentEntry.Ready)
        {
            VideoClip clip = CoachVideoPlaylist.Instance.CurrentEntry.Clip;
            if (clip != null)
            {
                // Instantiate gives the player its own copy of the playlist clip.
                videoPlayer.clip = UnityEngine.Object.Instantiate(clip);

                // When already prepared, Prepare is skipped, so the completion handler is called
                // directly instead.
                if (!videoPlayer.isPrepared)
                {
                    videoPlayer.Prepare();
                }
                else
                {
                    OnVideoPlayerPrepareCompleted(videoPlayer);
                }
            }
        }

        CheckPlayback();
    }

    private void OnVideoPlayerPrepareCompleted(VideoPlayer sender)
    {
        // In APIOnly mode frames are only reachable through texture, which is shown as the page's
        // main image.
        mainImage = videoPlayer.texture;
        guiNeedsLayout = true;
        CheckPlayback();
    }

    /// <summary>
    /// Called every PassUpdate, on preparation and on each enabled change. Playback starts only
    /// once, after preparation. Later calls only pause or resume.
    /// </summary>
    protected void CheckPlayback()
    {
        if (enabled)
        {
            if (playbackStarted)
            {
                if (videoPlayer.isPaused)
                {
                    videoPlayer.Play();
                }
            }
            else if (videoPlayer != null && videoPlayer.isPrepared)
            {
                videoPlayer.Play();
                playbackStarted = true;
            }
        }
        else if (playbackStarted && !videoPlayer.isPaused)
        {
            videoPlayer.Pause();
        }
    }

    public override void InitPage(GraphLayoutImpl graphLayout, PageNav.InitBy initBy)
    {
        // The audio and video components each get their own GameObject, which lets CleanupPage
        // destroy them separately.
        GameObject audioGO = new GameObject(GetType().FullName + " Audio Source");
        audioSource = audioGO.AddComponent<AudioSource>();
        audioSource.volume = 1.0f;
        audioSource.playOnAwake = false;
        audioSource.velocityUpdateMode = AudioVelocityUpdateMode.Fixed;

        GameObject videoGO = new GameObject(GetType().FullName + " Video Player");
        videoPlayer = videoGO.AddComponent<VideoPlayer>();
        videoPlayer.aspectRatio = VideoAspectRatio.Stretch;
        // Audio track 0 is routed to the AudioSource created above, with exactly one controlled
        // track.
        videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
        videoPlayer.SetTargetAudioSource(0, audioSource);
        videoPlayer.controlledAudioTrackCount = 1;
        videoPlayer.isLooping = false;
        videoPlayer.playOnAwake = false;
        videoPlayer.renderMode = VideoRenderMode.APIOnly;
        videoPlayer.sendFrameReadyEvents = false;
        videoPlayer.source = VideoSource.VideoClip;
        videoPlayer.waitForFirstFrame = true;
        videoPlayer.prepareCompleted += OnVideoPlayerPrepareCompleted;

        CoachVideoPlaylist.Instance.Select(playListItem);
    }

    public override void CleanupPage()
    {
        base.CleanupPage();

        CoachVideoPlaylist.Instance.ClearSelection();

        if (videoPlayer != null)
        {
            UnityEngine.Object.Destroy(videoPlayer.gameObject);
            videoPlayer = null;
        }

        if (audioSource != null)
        {
            UnityEngine.Object.Destroy(audioSource.gameObject);
            audioSource = null;
        }

        playbackStarted = false;
        mainImage = null;
    }

    public override bool IsComplete
    {
        get
        {
            // A started clip that is neither playing nor paused has reached its end, since looping
            // is off. A paused or unstarted clip is not complete.
            return enabled && playbackStarted && !videoPlayer.isPlaying && !videoPlayer.isPaused;
        }
    }

    public override void LayoutPage()
    {
        textBoxTextStyle.font = Calc.DefaultFontProvider.GetFont(22);

        // The text switches once the player is prepared.
        if (videoPlayer == null || !videoPlayer.isPrepared)
        {
            MainText = "Loading video, please wait...";
        }
        else
        {
            MainText = "Click next to continue";
        }
    }

    public override bool Enabled
    {
        get
        {
            return base.Enabled;
        }

        set
        {
            bool old = enabled;
            base.Enabled = value;

            // CheckPlayback runs only when the base's enabled flag really changed, so re-setting
            // the same value does not touch playback.
            if (old != enabled)
            {
                CheckPlayback();
            }
        }
    }
}
