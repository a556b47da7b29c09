/*
 * Separates pauses requested by code from those the user asked for.
 */
namespace TeldeTix.Session
{

    public enum SessionPauseType
    {
        Programmatic,
        UserInitiated
    }

}
