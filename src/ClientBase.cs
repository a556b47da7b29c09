
/// <summary>
/// Values shared by the client's screens. SessionTimerPauseType names the two results of
/// StatusAlert.GetStatusAsPausing: -1 pauses the session timer, 1 lets it run.
/// </summary>
public static class ClientBase
{
    public enum SessionTimerPauseType
    {
        ErrorStatus = -1,
        OK = 1,
    }
}
