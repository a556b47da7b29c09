/*
 * Current pause request count for each playback pause type.
 */
namespace TeldeTix.SessionPlayback
{
    public interface ISessionPlaybackPauseRequestCounter
    {
        int this[SessionPlaybackPauseType pauseRequestType] { get;}
    }
}
