// Stand-in for the Master Audio plug-in: the scene's audio manager, with its default crossfade time, the master volume of all playlists and the playlist data.
using System.Collections.Generic;
using UnityEngine;

public class MasterAudio : MonoBehaviour
{
    /// <summary>
    /// Crossfade time in seconds for playlists set to use the default.
    /// </summary>
    public float MasterCrossFadeTime = 1f;

    private static MasterAudio instance;
    private static float playlistMasterVolume = 1f;

    /// <summary>
    /// The Master Audio object of the scene, or null.
    /// </summary>
    public static MasterAudio Instance
    {
        get { return instance; }
    }

    /// <summary>
    /// Volume (0..1) that multiplies the volume of every playlist controller.
    /// </summary>
    public static float PlaylistMasterVolume
    {
        get { return playlistMasterVolume; }
        set { playlistMasterVolume = Mathf.Clamp01(value); }
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// A list of songs played in order.
    /// </summary>
    [System.Serializable]
    public class Playlist
    {
        public PlaylistController.CrossfadeMode crossfadeMode = PlaylistController.CrossfadeMode.UseDefault;
        public float crossFadeTime = 1f;
        public List<MusicSetting> MusicSettings = new List<MusicSetting>();
    }

    /// <summary>
    /// One song of a playlist: its clip, and how much is cut from its start and end.
    /// </summary>
    [System.Serializable]
    public class MusicSetting
    {
        public AudioClip clip;
        public float customStartTime;
        public float customEndTime;
    }
}
