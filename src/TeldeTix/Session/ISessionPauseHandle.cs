/*
 * Handle for one session pause request, with separate Close and Detach operations.
 */
namespace TeldeTix.Session
{
    public interface ISessionPauseHandle
    {
        void Close();
        void Detach();
    }
}
