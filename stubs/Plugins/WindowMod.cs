// Stand-in for the Windows player's window plug-in. The program calls it only on the Windows
// player: at start it asks the plug-in to wait for the window to be restored before the splash is
// shown, and lifts that once the connection is made. Here it records that request.
public class WindowMod
{
	private static WindowMod instance;

	public static WindowMod Instance
	{
		get { return instance ?? (instance = new WindowMod()); }
	}

	public bool WaitingWindowRestoring { get; private set; }

	public void WaitWindowRestoringOnStart(bool wait)
	{
		WaitingWindowRestoring = wait;
	}
}
