// Part of the stand-in engine: the video player (UnityEngine.Video). Plays a clip's length of time; no frames are decoded.
using System;
using System.Linq;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoTimeSource { AudioDSPTimeSource = 0, GameTimeSource = 1 }
    public enum VideoTimeReference { Freerun = 0, InternalTime = 1, ExternalTime = 2 }

    public sealed class VideoClip : Object
    {
        public VideoClip() { length = 10; frameRate = 30; width = 1280; height = 720; }
        public string originalPath { get; set; } = "";
        public ulong frameCount => (ulong)(length * frameRate);
        public double frameRate { get; set; }
        public double length { get; set; }
        public uint width { get; set; }
        public uint height { get; set; }
        /// <summary>
        /// Fixed at 1 in this stub, whatever the media. Unity reports the track count of the
        /// prepared source.
        /// </summary>
        public ushort audioTrackCount => 1;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public delegate void TimeEventHandler(VideoPlayer source, double seconds);

        public event EventHandler prepareCompleted, started, loopPointReached, seekCompleted, frameDropped;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;
        public event TimeEventHandler clockResyncOccurred;

        bool m_Prepared, m_Playing, m_Paused, m_PrepareRequested;
        double m_Time, m_StartedAt;
        Texture m_Texture;
        readonly AudioSource[] m_AudioTargets = new AudioSource[8];

        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoTimeReference timeReference { get; set; }
        public VideoTimeSource timeSource { get; set; }
        public Camera targetCamera { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Renderer targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; }
        public float targetCameraAlpha { get; set; } = 1;
        public ushort controlledAudioTrackCount { get; set; }
        /// <summary>
        /// Fixed at 1 in this stub, whatever the source.
        /// </summary>
        public ushort audioTrackCount => 1;
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public float playbackSpeed { get; set; } = 1;
        public double externalReferenceTime { get; set; }
        public bool isPrepared => m_Prepared;
        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        /// <summary>
        /// These are always true in this stub. In Unity they depend on the source and the platform.
        /// </summary>
        public bool canSetTime => true;
        public bool canStep => true;
        public bool canSetPlaybackSpeed => true;
        public bool canSetSkipOnDrop => true;
        public bool canSetTimeSource => true;
        public Texture texture => m_Texture;
        public double length => source == VideoSource.VideoClip && clip != null ? clip.length : 0;
        public ulong frameCount => clip != null ? clip.frameCount : 0;
        public float frameRate => clip != null ? (float)clip.frameRate : 0;
        public uint width => clip != null ? clip.width : 0;
        public uint height => clip != null ? clip.height : 0;
        public double time
        {
            get => m_Playing && !m_Paused ? m_Time + (Time.unscaledTime - m_StartedAt) * playbackSpeed : m_Time;
            set { m_Time = Math.Max(0, value); m_StartedAt = Time.unscaledTime; seekCompleted?.Invoke(this); }
        }
        public long frame { get => (long)(time * frameRate); set => time = frameRate > 0 ? value / frameRate : 0; }

        bool HasMedia => source == VideoSource.VideoClip ? clip != null : !string.IsNullOrEmpty(url);

        /// <summary>Preparation completes on the next frame, as decoding would.</summary>
        public void Prepare() { if (!m_Prepared) m_PrepareRequested = true; }
        public void Play()
        {
            if (!m_Prepared) { m_PrepareRequested = true; m_PlayWhenPrepared = true; return; }
            if (m_Paused) { m_Paused = false; m_StartedAt = Time.unscaledTime; return; }
            if (!m_Playing) { m_Playing = true; m_Time = 0; m_StartedAt = Time.unscaledTime; started?.Invoke(this); }
            foreach (var a in m_AudioTargets) if (a != null && audioOutputMode == VideoAudioOutputMode.AudioSource) a.Play();
        }
        bool m_PlayWhenPrepared;
        public void Pause()
        {
            if (!m_Prepared) return;
            if (m_Playing && !m_Paused) { m_Time = time; m_Paused = true; }
            else if (!m_Playing) { m_Playing = true; m_Paused = true; m_Time = 0; }
            foreach (var a in m_AudioTargets) if (a != null) a.Pause();
        }
        public void Stop()
        {
            m_Playing = false; m_Paused = false; m_Prepared = false; m_Time = 0; m_PlayWhenPrepared = false;
            foreach (var a in m_AudioTargets) if (a != null) a.Stop();
        }
        public void StepForward() { if (frameRate > 0) time = time + 1 / frameRate; }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { if (trackIndex < m_AudioTargets.Length) m_AudioTargets[trackIndex] = source; }
        public AudioSource GetTargetAudioSource(ushort trackIndex) => trackIndex < m_AudioTargets.Length ? m_AudioTargets[trackIndex] : null;
        /// <summary>
        /// This stub ignores track enabling and direct volume: IsAudioTrackEnabled always gives
        /// true and GetDirectAudioVolume always 1. Unity keeps the values set.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public bool IsAudioTrackEnabled(ushort trackIndex) => true;
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }
        public float GetDirectAudioVolume(ushort trackIndex) => 1;
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }

        internal override void EngineEnabled() { if (playOnAwake && HasMedia) Play(); }
        internal override void EngineDisabled() { Stop(); }

        internal static void TickAll()
        {
            foreach (VideoPlayer v in Runtime.FindObjects(typeof(VideoPlayer), false).ToList()) v.Tick();
        }

        void Tick()
        {
            if (m_PrepareRequested)
            {
                m_PrepareRequested = false;
                if (!HasMedia) { errorReceived?.Invoke(this, "No video source"); return; }
                m_Texture = new Texture2D((int)Math.Max(1, width), (int)Math.Max(1, height)) { name = clip != null ? clip.name : url };
                m_Prepared = true;
                prepareCompleted?.Invoke(this);
                if (m_PlayWhenPrepared) { m_PlayWhenPrepared = false; Play(); }
                return;
            }
            if (m_Playing && !m_Paused)
            {
                if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
                if (length > 0 && time >= length)
                {
                    loopPointReached?.Invoke(this);
                    if (isLooping) { m_Time = 0; m_StartedAt = Time.unscaledTime; }
                    else { m_Playing = false; m_Time = length; }
                }
            }
        }
    }
}
