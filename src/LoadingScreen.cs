using UnityEngine;

/// <summary>
/// Loads a level by name behind a full-screen "loading, please wait..." cover. The cover lives on
/// an object that survives the load and removes itself on the first frame of the new level.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
	private static readonly string loadingText = "loading, please wait...";

	private static LoadingScreen current;

	private int requestFrame;

	/// <summary>
	/// A second request before the first level is in only loads the newer level; one cover serves
	/// both.
	/// </summary>
	public static void LoadLevel(string levelName)
	{
		if (current == null)
		{
			GameObject go = new GameObject("LoadingScreen");
			DontDestroyOnLoad(go);
			current = go.AddComponent<LoadingScreen>();
		}
		current.requestFrame = Time.frameCount;
		Application.LoadLevel(levelName);
	}

	private void Update()
	{
		if (Time.frameCount > requestFrame)
		{
			Destroy(gameObject);
		}
	}

	private void OnGUI()
	{
		GUI.depth = -1000;
		GUI.Box(new Rect(0f, 0f, Screen.width, Screen.height), loadingText);
	}

	private void OnDestroy()
	{
		if (current == this)
		{
			current = null;
		}
	}
}
