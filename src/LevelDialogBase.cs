/*
 * Base for an in-game options window that pauses the session and the playlist music while it is
 * open, then restores both when the player presses Play. ShowWindow toggles the shared Feedback
 * flags. Update fades the playlist out while the window is shown. MainWindow draws the contents
 * and brings the music back at the volume captured in Start.
 */
using UnityEngine;

//This class has methods/members all games with a GUI level sellector must have
public class LevelDialogBase : MonoBehaviour
{
    public PlaylistController playlistController;

    protected string windowTitle = "Options";

    protected bool showWindow = false;

    protected Rect windowRect;
    protected float guiWidth = 400;
    protected float guiHeight = 400;

    protected float defaultPlaylistVolume = 1f;

    protected bool stopPlayingRequested = false;

    protected virtual void Start()
    {
        windowRect = new Rect((Screen.width - guiWidth) / 2, (Screen.height - guiHeight) / 2, guiWidth, guiHeight);

        // Captured once so Play can fade back to the volume the playlist had before the window
        // silenced it.
        defaultPlaylistVolume = playlistController.PlaylistVolume;
        windowTitle = LevelManager.GetCurEnvironmentName() + " " + windowTitle;
    }

    protected virtual void Update()
    {
        if (showWindow && !stopPlayingRequested)
        {
            if (playlistController != null)
            {
                if (playlistController.PlaylistState != PlaylistController.PlaylistStates.Paused)
                {
                    if (playlistController.PlaylistState != PlaylistController.PlaylistStates.Stopped)
                    {
                        // Keeps a new fade from starting every frame; StopPlayingMusc clears it
                        // once the 0.5 s fade to silence ends and the playlist is paused.
                        stopPlayingRequested = true;
                        playlistController.FadeToVolume(0.0f, 0.5f, StopPlayingMusc);
                    }
                }
            }
        }
    }

    protected virtual void OnGUI()
    {

    }

    protected void ShowWindow(bool show)
    {
        Feedback.instance.ShowAlertMessage = !show;
        Feedback.perfectFeedbackWhenPaused = show;
        // Feedback.SessionPaused also stops EnvironmentSwitcher from counting time toward the next
        // environment switch.
        Feedback.SessionPaused = show;
        showWindow = show;
    }

    /// <summary>
    /// GUI window callback; the Play button stops any preview, fades the volume up over 2 s while
    /// the music restarts, and closes the window.
    /// </summary>
    protected void MainWindow(int windowID)
    {
        GUILayout.Space(10);
        if (playlistController != null)
        {
            playlistController.RenderGUI();
        }
        GUILayout.Space(10);
        GUILayout.Label("Press 'o' to return to this menu. \nPress 'm' to play next song. \nPress 'Esc' to go to the Main Menu.");

        if (GUILayout.Button("Play"))
        {
            if (playlistController != null)
            {
                playlistController.StopPlayingPreview();
                playlistController.FadeToVolume(defaultPlaylistVolume, 2.0f, null);
                StartPlayMusic();
            }

            stopPlayingRequested = false;
            ShowWindow(false);
        }
    }

    protected void StartPlayMusic()
    {
        if (playlistController != null)
        {
            // Custom music is left untouched; a paused playlist resumes, and a stopped one is
            // paused and its current song replayed.
            if (!playlistController.useCustomMusic)
            {
                if (playlistController.PlaylistState == PlaylistController.PlaylistStates.Paused)
                {
                    playlistController.ResumePlaylist();
                }
                else
                {
                    if (playlistController.PlaylistState == PlaylistController.PlaylistStates.Stopped)
                    {
                        playlistController.PausePlaylist();
                        playlistController.ReplayCurrnetSong();
                    }
                }
            }
        }
    }

    protected void StopPlayingMusc()
    {
        playlistController.PausePlaylist();
        stopPlayingRequested = false;
    }

    protected void OnDisable()
    {
        // Clears the pause flags so a window disabled while open does not leave the session
        // paused.
        if (showWindow)
        {
            ShowWindow(false);
        }
    }

}
