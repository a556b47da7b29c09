/*
 * Tracks the current and previous session, hands out pause handles for the current session, and
 * reports changes through five events. Each event passes the manager and the affected session.
 * Where a change is reported, it also passes the prior values: the old status with change flags,
 * the old type and subtype, or the pause type and its count before the change. Handlers therefore
 * read the new values from the session itself.
 */
using TeldeTix.Project;

namespace TeldeTix.Session
{
    public delegate void OnSessionStatusChanged(ISessionManager sessionManager, ISession session, SessionStatus oldStatus, SessionStatus.ChangeFlag flags);
    public delegate void OnSessionStarted(ISessionManager sessionManager, ISession session);
    public delegate void OnSessionStopped(ISessionManager sessionManager, ISession session);
    public delegate void OnSessionTypeSubtypeChanged(ISessionManager sessionManager, ISession session, string oldSessionType, string oldSessionSubtype);
    public delegate void OnSessionPauseRequestCountChange(ISessionManager sessionManager, ISession session, SessionPauseType pauseRequestType, int oldCountValue);

    public interface ISessionManager
    {
        ISession CurrentSession { get;}

        ISession PreviousSession { get; }

        ISessionPauseHandle AcquireCurrentSessionPauseHandle(SessionPauseType pauseType);

        event OnSessionStatusChanged SessionStatusChanged;
        event OnSessionStarted SessionStarted;
        event OnSessionStopped SessionStopped;
        event OnSessionTypeSubtypeChanged SessionTypeSubtypeChanged;
        event OnSessionPauseRequestCountChange SessionPauseRequestCountChange;
    }
}
