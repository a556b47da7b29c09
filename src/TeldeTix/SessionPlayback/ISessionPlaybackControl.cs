/*
 * Controls session playback. Pauses are requested through handles per pause type and counted per
 * type, while events report pause state, position, count changes and closing. The count event
 * carries the value before the change, so the current value is read from PauseRequestCount.
 * PlaybackPosition is both readable and writable.
 */
using System;

namespace TeldeTix.SessionPlayback
{
    public enum SessionPlaybackPauseType
    {
        Programmatic,
        UserInitiated
    }

    public delegate void SessionPlaybackPauseRequestCountChangeDelegate(ISessionPlaybackControl playbackControl, SessionPlaybackPauseType pauseRequestType, int oldCountValue);

    public interface ISessionPlaybackControl
    {
        ISessionPlaybackPauseHandle AcquirePauseHandle(SessionPlaybackPauseType pauseType);

        event System.Action<ISessionPlaybackControl> PauseStateChanged;

        event System.Action<ISessionPlaybackControl> PlaybackPositionChanged;

        event SessionPlaybackPauseRequestCountChangeDelegate PauseRequestCountChanged;

        event System.Action<ISessionPlaybackControl> Closed;

        ISessionPlaybackPauseRequestCounter PauseRequestCount { get;  }

        bool IsPlaybackPaused { get; }

        void SyncPlaybackPosition();

        float PlaybackPosition { get; set; }
    };
}
