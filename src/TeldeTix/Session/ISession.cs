/*
 * Read-only view of a session's recording and pause state, time, type, subtype and file name, with
 * pause requests counted per SessionPauseType.
 */
namespace TeldeTix.Session
{
    public interface ISessionPauseRequestCounter
    {
	    int this[SessionPauseType pauseRequestType] {get;}
    }

    public interface ISession
	{
        // whether the session has recording flag set
        bool IsRecording { get; }

        bool IsPaused { get;}

        float Time {get;}

        string Type {get;}
        string Subtype {get;}

        ISessionPauseRequestCounter PauseRequestCount { get; }

        string FileName { get; }

    }
}
