/*
 * Handle for one playback pause request, with Close and Detach.
 */
namespace TeldeTix.SessionPlayback
{
    public interface ISessionPlaybackPauseHandle
    {
        void Close();
        void Detach();
    }
}
