using UnityEngine;

/// <summary>
/// The row of buttons along the bottom of a feedback environment; Feedback adds it and places the
/// first button above the bottom graphs, or at the bottom of the screen. Its button leaves the
/// environment for the main menu, as Esc does in Feedback.
/// </summary>
public class EnvironmentBottomButtons : MonoBehaviour
{
	public Vector2 FirstButtonPos;
	public float ButtonHeight = 40f;
	public float ButtonWidth = 120f;

	void OnGUI()
	{
		GUI.depth = 300;
		// Disabled while a movement error alert holds the session, as the Esc key is.
		GUI.enabled = !MovementErrorAlert.IsShown;

		if (GUI.Button(new Rect(FirstButtonPos.x, FirstButtonPos.y, ButtonWidth, ButtonHeight), "Main Menu"))
		{
			Nav.instance.OpenSection(Nav.Section.MainMenu);
			LoadingScreen.LoadLevel("MainMenu");
		}

		GUI.enabled = true;
	}
}
