using System;
using UnityEngine;

/// <summary>
/// Switches the player window between windowed and fullscreen, holds the window title and keeps
/// the user's preferred window layout in PlayerPrefs. A switch is in transition until the screen
/// reports the new mode; FullscreenStateChanged is raised on every state change.
/// </summary>
public class AppWindowController : Singleton<AppWindowController>
{
	public enum FullscreenState
	{
		None,
		InTransitionToComplete,
		Complete,
		InTransitionToNone
	}

	public event Action FullscreenStateChanged;

	private FullscreenState fullscreenCurrentState;

	public FullscreenState FullscreenCurrentState
	{
		get { return fullscreenCurrentState; }
		private set
		{
			if (fullscreenCurrentState == value)
				return;
			fullscreenCurrentState = value;
			if (FullscreenStateChanged != null)
				FullscreenStateChanged();
		}
	}

	/// <summary>
	/// Title shown for the window; null means the player's own title.
	/// </summary>
	public string WindowTitle { get; set; }

	protected override void OnAwake()
	{
		fullscreenCurrentState = Screen.fullScreen ? FullscreenState.Complete : FullscreenState.None;
	}

	public void ShowWindowFullscreen()
	{
		FullscreenCurrentState = FullscreenState.InTransitionToComplete;
		Screen.fullScreen = true;
	}

	public void WindowExitFullscreen()
	{
		FullscreenCurrentState = FullscreenState.InTransitionToNone;
		Screen.fullScreen = false;
	}

	private void Update()
	{
		if (fullscreenCurrentState == FullscreenState.InTransitionToComplete && Screen.fullScreen)
			FullscreenCurrentState = FullscreenState.Complete;
		else if (fullscreenCurrentState == FullscreenState.InTransitionToNone && !Screen.fullScreen)
			FullscreenCurrentState = FullscreenState.None;
	}

	private const string PreferredLayoutPrefName = "UserPreferredWindowLayout";

	/// <summary>
	/// Stores the window's size and mode as "width x height x fullscreen".
	/// </summary>
	public static void SaveUserPreferredLayout()
	{
		PlayerPrefs.SetString(PreferredLayoutPrefName, Screen.width + "x" + Screen.height + "x" + (Screen.fullScreen ? 1 : 0));
		PlayerPrefs.Save();
	}

	/// <summary>
	/// Applies the stored size and mode; a missing or unreadable value leaves the window as it is.
	/// </summary>
	public static void RestoreUserPreferredLayout()
	{
		string[] parts = PlayerPrefs.GetString(PreferredLayoutPrefName, "").Split('x');
		int width, height, fullscreen;
		if (parts.Length != 3 || !int.TryParse(parts[0], out width) || !int.TryParse(parts[1], out height) || !int.TryParse(parts[2], out fullscreen))
			return;
		Screen.SetResolution(width, height, fullscreen != 0);
		if (IsAlive)
		{
			if (fullscreen != 0)
				Instance.ShowWindowFullscreen();
			else
				Instance.WindowExitFullscreen();
		}
	}
}
