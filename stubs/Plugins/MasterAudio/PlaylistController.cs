// Stand-in for the Master Audio plug-in: the playlist controller, which plays the songs of its playlist in order through its AudioSource, with pause, resume and volume fades.
using System;
using System.Collections;
using UnityEngine;

public class PlaylistController : MonoBehaviour
{
    public enum CrossfadeMode
    {
        UseDefault,
        Override,
    }

    public enum PlaylistStates
    {
        Stopped,
        Playing,
        Paused,
    }

    /// <summary>
    /// The playlist this controller plays.
    /// </summary>
    public MasterAudio.Playlist CurrentPlaylist;

    /// <summary>
    /// Set while the user's own music plays instead of the playlist.
    /// </summary>
    public bool useCustomMusic;

    private AudioSource audioSource;
    private float playlistVolume = 1f;
    private int songIndex;
    private Coroutine fade;

    public bool HasPlaylist
    {
        get { return CurrentPlaylist != null && CurrentPlaylist.MusicSettings.Count > 0; }
    }

    public AudioSource ActiveAudioSource
    {
        get { return audioSource; }
    }

    public PlaylistStates PlaylistState { get; private set; }

    /// <summary>
    /// Volume (0..1) of this playlist, before the master playlist volume.
    /// </summary>
    public float PlaylistVolume
    {
        get { return playlistVolume; }
        set
        {
            playlistVolume = Mathf.Clamp01(value);
            ApplyVolume();
        }
    }

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }
    }

    private void Start()
    {
        if (HasPlaylist && !useCustomMusic)
        {
            PlaySong(0);
        }
    }

    private void Update()
    {
        ApplyVolume();
        // A song that has run out moves the playlist on.
        if (PlaylistState == PlaylistStates.Playing && audioSource.clip != null && !audioSource.isPlaying)
        {
            PlayNextSong();
        }
    }

    public void PlayNextSong()
    {
        if (HasPlaylist)
        {
            PlaySong((songIndex + 1) % CurrentPlaylist.MusicSettings.Count);
        }
    }

    public void RestartPlaylist()
    {
        if (HasPlaylist)
        {
            PlaySong(0);
        }
    }

    public void ReplayCurrnetSong()
    {
        if (HasPlaylist)
        {
            PlaySong(Mathf.Min(songIndex, CurrentPlaylist.MusicSettings.Count - 1));
        }
    }

    public void PausePlaylist()
    {
        if (PlaylistState == PlaylistStates.Playing)
        {
            audioSource.Pause();
            PlaylistState = PlaylistStates.Paused;
        }
    }

    public void ResumePlaylist()
    {
        if (PlaylistState == PlaylistStates.Paused)
        {
            audioSource.UnPause();
            PlaylistState = PlaylistStates.Playing;
        }
    }

    /// <summary>
    /// Changes PlaylistVolume to targetVolume over fadeTime seconds, then calls callback (if any).
    /// A new fade replaces one still running.
    /// </summary>
    public void FadeToVolume(float targetVolume, float fadeTime, Action callback)
    {
        if (fade != null)
        {
            StopCoroutine(fade);
        }
        fade = StartCoroutine(Fade(targetVolume, fadeTime, callback));
    }

    /// <summary>
    /// Stops the song preview started from RenderGUI. The GUI here starts none, so there is nothing
    /// to stop.
    /// </summary>
    public void StopPlayingPreview()
    {
    }

    /// <summary>
    /// Shows the playing song in the current GUILayout area.
    /// </summary>
    public void RenderGUI()
    {
        string song = HasPlaylist && audioSource != null && audioSource.clip != null ? audioSource.clip.name : "-";
        GUILayout.Label("Music: " + song);
    }

    private void PlaySong(int index)
    {
        songIndex = index;
        MasterAudio.MusicSetting song = CurrentPlaylist.MusicSettings[index];
        audioSource.clip = song.clip;
        audioSource.time = song.customStartTime;
        ApplyVolume();
        audioSource.Play();
        PlaylistState = PlaylistStates.Playing;
    }

    private IEnumerator Fade(float targetVolume, float fadeTime, Action callback)
    {
        float startVolume = playlistVolume;
        float elapsed = 0f;
        while (elapsed < fadeTime)
        {
            elapsed += Time.deltaTime;
            PlaylistVolume = Mathf.Lerp(startVolume, targetVolume, elapsed / fadeTime);
            yield return null;
        }
        PlaylistVolume = targetVolume;
        fade = null;
        if (callback != null)
        {
            callback();
        }
    }

    private void ApplyVolume()
    {
        if (audioSource != null)
        {
            audioSource.volume = playlistVolume * MasterAudio.PlaylistMasterVolume;
        }
    }
}
