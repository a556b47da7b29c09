using UnityEngine;

/// <summary>
/// Tells the OnApplicationQuit handlers whether the current quit goes ahead. While CanQuit is
/// false they skip their quit-time work (closing the connection, finishing a session).
/// </summary>
public class QuitHandler : Singleton<QuitHandler>
{
	public bool CanQuit = true;
}
