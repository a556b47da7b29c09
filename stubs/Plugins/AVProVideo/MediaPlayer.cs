// Stand-in for the RenderHeads AVPro Video plug-in: the media player component holds the media it is asked to open, its loop flag, volume and play state.
using System;
using System.IO;
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    /// <summary>
    /// How the path given to MediaPlayer.OpenMedia is read.
    /// </summary>
    public enum MediaPathType
    {
        AbsolutePathOrURL,
    }

    /// <summary>
    /// A media location and how to read it.
    /// </summary>
    public class MediaPath
    {
        public MediaPath(string path, MediaPathType pathType)
        {
            Path = path ?? string.Empty;
            PathType = pathType;
        }

        public string Path { get; private set; }

        public MediaPathType PathType { get; private set; }
    }

    /// <summary>
    /// Plays one video or audio file or URL. There is no decoder here: the player keeps what it was
    /// asked to open and whether it is playing.
    /// </summary>
    public class MediaPlayer : MonoBehaviour
    {
        public bool Loop;

        private float audioVolume = 1f;
        private MediaPath mediaPath = new MediaPath(string.Empty, MediaPathType.AbsolutePathOrURL);
        private bool opened;
        private bool playing;

        public MediaPath MediaPath
        {
            get { return mediaPath; }
        }

        /// <summary>
        /// Volume from 0 to 1.
        /// </summary>
        public float AudioVolume
        {
            get { return audioVolume; }
            set { audioVolume = Mathf.Clamp01(value); }
        }

        /// <summary>
        /// Opens a file or URL and, with autoPlay, starts it. Returns false when a local file does
        /// not exist.
        /// </summary>
        public bool OpenMedia(MediaPathType pathType, string path, bool autoPlay = true)
        {
            mediaPath = new MediaPath(path, pathType);
            Uri uri;
            bool isUrl = Uri.TryCreate(mediaPath.Path, UriKind.Absolute, out uri) && !uri.IsFile;
            opened = isUrl || File.Exists(mediaPath.Path);
            if (!opened)
            {
                Debug.LogError("[AVProVideo] Cannot open media: " + mediaPath.Path);
            }
            playing = opened && autoPlay;
            return opened;
        }

        public void Play()
        {
            playing = opened;
        }

        public void Stop()
        {
            playing = false;
        }
    }
}
