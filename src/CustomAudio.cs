/*
 * Finds custom music files in a folder under the user's Documents folder and plays them through
 * SVClient display properties, tracking playback state locally by elapsed time. One surviving
 * instance resolves and scans the folder, while all playback state lives in static fields shared
 * with the static API. Play requests only queue a file as WAITING_TO_PLAY. Update sends it once
 * StatusAlert reports a status other than -1, and the state stays PREPARING until AudioLength is
 * set or a two-second timeout sets STOPPED. PLAYING then lasts for the reported length plus any
 * time spent paused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class CustomAudio : MonoBehaviour
{
    #region Properties

    string fullPathToAudioFolder = string.Empty;
    /// <summary>
    /// The name depends on SVClient.IsCygnetVersion(), and the setter discards any value, so the
    /// name cannot be changed from outside.
    /// </summary>
    string AudioFolder
    {
        get
        {
            string folder = "Particle World Custom Music";
            if (!SVClient.IsCygnetVersion())
            {
                folder = "Particle World for Alive Custom Music";
            }
            return folder;
        }
        set { }
    }

    /// <summary>
    /// Write-only flag read by Update: while it is true the list is rescanned at most every four
    /// seconds, and Update never clears it.
    /// </summary>
    static public bool NeedUpdateAudioList
    {
        set { needUpdateAudioList = value; }
    }
    /// <summary>
    /// Write-only flag: Update rescans on the next frame that sees it true and then clears it.
    /// </summary>
    static public bool ForceUpdateAudioList
    {
        set { forceUpdateAudioList = value; }
    }

    /// <summary>
    /// Gives only the file name of the current file, or an empty string when no file is selected.
    /// </summary>
    static public string CurrentAudioFileName
    {
        get
        {
            string result = string.Empty;
            if (currentFile != null)
            {
                result = currentFile.Name;
            }
            return result;
        }
    }

    /// <summary>
    /// Values count up from -3, so WAITING_TO_PLAY is -2, PREPARING -1, PLAYING 0, PAUSED 1 and
    /// STOPPED 2.
    /// </summary>
    public enum AudioStates
    {
        NONE = -3,
        WAITING_TO_PLAY,
        PREPARING,
        PLAYING,
        PAUSED,
        STOPPED,
    }

    static private string subFolder = "";
    static private System.IO.FileInfo currentFile = null;
    /// <summary>
    /// Seconds that PREPARING may last before UpdateAudioState gives up and sets STOPPED.
    /// </summary>
    static float requestTimeout = 2f; //2 
    static float requestSendingTime = 0;
    static private bool needUpdateAudioList = false;
    static private bool forceUpdateAudioList = false;

    static private List<System.IO.FileInfo> audioList = new List<System.IO.FileInfo>();

    static private double audioLength = 0;
    /// <summary>
    /// These are Time.realtimeSinceStartup marks; startPlayingTime and startPauseTime use zero to
    /// mean not started or not paused.
    /// </summary>
    static private float startPlayingTime = 0;
    static private float startWaitingToPlayTime = 0;
    static private float startPauseTime = 0;
    /// <summary>
    /// Total seconds spent paused, added to the track length when deciding whether playback has
    /// ended.
    /// </summary>
    static private float pauseTime = 0;

    static public double AudioLength
    {
        get { return audioLength; }
        // Setting the length marks when playback started and ends PREPARING. The state goes to
        // NONE so the timeout branch is skipped, and UpdateAudioState then picks PLAYING for a
        // positive length, PAUSED if StatusAlert already reports pausing, or STOPPED for zero.
        set
        {
            Debug.Log("Audio duration: " + value);
            audioLength = value;
            startPlayingTime = Time.realtimeSinceStartup;
            audioState = CustomAudio.AudioStates.NONE;
            UpdateAudioState();

        }
    }


    static private AudioStates audioState = AudioStates.STOPPED;


    /// <summary>
    /// Set by the first Awake; later copies destroy their own GameObject, so only one object scans
    /// the folder and the static API reaches it through this field.
    /// </summary>
    static private CustomAudio instance = null;

    #endregion

    #region MonoBehaviour callbacks

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            SetCustomAudioFullPath();
            UpdateAudioList();
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    float timeSinceUpdate;
    const float timeBetweenUpdates = 4; //seconds
    const float startPlayingDelay = 0;
    void Update()
    {
        UpdateAudioState();
        // While paused, each frame adds the time since the previous mark to pauseTime and moves
        // the mark forward; a pause marked at 10.0 and a frame at 10.5 adds 0.5 and re-marks at
        // 10.5.
        if (startPauseTime != 0)
        {
            pauseTime = pauseTime + Time.realtimeSinceStartup - startPauseTime;
            startPauseTime = Time.realtimeSinceStartup;
        }

        //Update current files if list changed and music folder has been initialized
        if (needUpdateAudioList && !string.IsNullOrEmpty(fullPathToAudioFolder) && Time.realtimeSinceStartup > timeSinceUpdate + timeBetweenUpdates)
        {
            // The need flag stays set, so this repeats every four seconds; clearing the force flag
            // here avoids a second scan in the same pass.
            UpdateAudioList();

            forceUpdateAudioList = false;
        }
        else if (forceUpdateAudioList)
        {
            UpdateAudioList();
            forceUpdateAudioList = false;
        }

        if (audioState == CustomAudio.AudioStates.WAITING_TO_PLAY)
        {
            // Playback waits while the status is -1; with startPlayingDelay at zero it then starts
            // on that same frame.
            if (StatusAlert.GetStatus(StatusAlert.StatusIgnoreFlags.None) != -1)
            {
                //Wait delay and start playing
                if (Time.realtimeSinceStartup - startWaitingToPlayTime >= startPlayingDelay)
                {
                    // The state becomes NONE before sending, so a skipped send is not retried
                    // every frame; UpdateAudioState settles the state from the timing fields
                    // instead.
                    audioState = CustomAudio.AudioStates.NONE;
                    startWaitingToPlayTime = 0;
                    PlayAduioFile_internal();
                }
            }
        }
    }

    #endregion

    #region Interface
    /// <summary>
    /// Rebuilds the list from the folder's top level, all .mp3 files first and then all .wav files.
    /// If no folder is resolved it only tries to resolve one, and the list stays empty until the
    /// next call.
    /// </summary>
    private void UpdateAudioList()
    {
        audioList.Clear();
        if (!string.IsNullOrEmpty(fullPathToAudioFolder))
        {
            System.IO.DirectoryInfo info = new DirectoryInfo(fullPathToAudioFolder);

            //search mp3
            foreach (var file in info.GetFiles("*.mp3"))
            {
                audioList.Add(file);
            }

            //search wav
            foreach (var file in info.GetFiles("*.wav"))
            {
                audioList.Add(file);
            }

            // Marks the scan time used by Update's four-second throttle.
            timeSinceUpdate = Time.realtimeSinceStartup;
        }
        else
        {
            SetCustomAudioFullPath();
        }
    }

    /// <summary>
    /// Builds Documents + separator + folder name + separator, plus the sub-folder and another
    /// separator when one is set, e.g. Documents\Particle World Custom Music\Rock\. With needReInit
    /// it starts again from Documents instead of keeping the old path.
    /// </summary>
    private void SetCustomAudioFullPath(bool needReInit = false)
    {
        if (string.IsNullOrEmpty(fullPathToAudioFolder) | needReInit)
        {
            fullPathToAudioFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            string relativePath = string.Empty;
            relativePath += System.IO.Path.DirectorySeparatorChar.ToString();
            relativePath += AudioFolder;
            relativePath += System.IO.Path.DirectorySeparatorChar.ToString();
            if (!string.IsNullOrEmpty(subFolder))
            {
                relativePath += subFolder;
                relativePath += System.IO.Path.DirectorySeparatorChar.ToString();
            }

            // A failed creation is only logged; the existence check below decides the result.
            if (!Directory.Exists(fullPathToAudioFolder + relativePath))
            {
                try
                {
                    Directory.CreateDirectory(fullPathToAudioFolder + relativePath);
                }
                catch (Exception)
                {
                    Debug.LogWarning("Couldn't create folder: \"" + AudioFolder + "\"");
                }
            }

            if (Directory.Exists(fullPathToAudioFolder + relativePath))
            {
                fullPathToAudioFolder = fullPathToAudioFolder + relativePath;
            }
            else
            {
                // An empty path blocks Update's timed rescan and makes the next UpdateAudioList
                // retry resolving the folder.
                fullPathToAudioFolder = string.Empty; //Just in case
            }
        }
    }

    /// <summary>
    /// Returns the list object itself, so callers see later rescans.
    /// </summary>
    static public List<FileInfo> GetAudioList()
    {
        return audioList;
    }
    static public string AudioSubFolder
    {
        get { return subFolder; }
        // Only a changed value re-resolves the path from Documents and rescans at once; without an
        // instance the value is just stored for the next path resolution.
        set
        {
            if (value != subFolder)
            {
                subFolder = value;
                if (instance != null)
                {
                    instance.SetCustomAudioFullPath(true);

                    instance.UpdateAudioList();
                }
            }
        }
    }

    //Vp external interface
    static public void PlayCurentAudioFile()
    {
        // Stopping first sends an empty path, so the player is told to stop before the file is
        // queued again.
        StopPlayingAudio();//change audio state
        PlayAudioFile(currentFile);
    }
    static public void PlayAudioFile(System.IO.FileInfo fileToPlay)
    {
        // Only queues the file for Update to send; nothing happens while disconnected.
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            currentFile = fileToPlay;

            startWaitingToPlayTime = Time.realtimeSinceStartup;
            audioState = CustomAudio.AudioStates.WAITING_TO_PLAY;
        }
    }
    private void PlayAduioFile_internal()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected() && currentFile != null)
        {
            // Requests playback by full path and starts the two-second PREPARING timeout; the
            // timing fields are reset so the length set later starts a fresh clock.
            SVClient.instance.SVSetDisplayProperty("ParticlePlay", "PlayAudioFile", currentFile.FullName);

            audioState = CustomAudio.AudioStates.PREPARING;
            requestSendingTime = Time.realtimeSinceStartup;

            ResetAudioSettings();
        }

    }
    static public void PlayFirstExistedAudioFile()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected() && audioList.Count > 0)
        {
            currentFile = audioList[0];

            startWaitingToPlayTime = Time.realtimeSinceStartup;
            audioState = CustomAudio.AudioStates.WAITING_TO_PLAY;
        }
    }
    static public void PlayNextExistedAudioFile()
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected() && audioList.Count > 0)
        {
            // Finds the index after the current file: for [a, b, c], current b gives 2, while
            // current c or a file not in the list ends at 3 and wraps to 0. With no current file
            // the first entry matches, so index 1 is chosen (0 for a one-file list).
            int i = 0;
            for (i = 0; i < audioList.Count; i++)
            {
                if (currentFile == null || currentFile.FullName == audioList[i].FullName)
                {
                    i++;
                    break;
                }
            }
            if (i == audioList.Count)
            {
                i = 0;
            }

            // If the next file is the current one, as in a one-file list, playback is stopped
            // first so it starts again.
            if (currentFile != null && currentFile.FullName == audioList[i].FullName)
            {
                StopPlayingAudio();
            }


            currentFile = audioList[i];
            startWaitingToPlayTime = Time.realtimeSinceStartup;
            audioState = CustomAudio.AudioStates.WAITING_TO_PLAY;
        }
    }
    /// <summary>
    /// Sends an empty path to stop the player; while disconnected the state is left unchanged.
    /// </summary>
    static public void StopPlayingAudio(bool forgetPrevFile = false)
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            Debug.Log("Stop playing custom audio file");
            SVClient.instance.SVSetDisplayProperty("ParticlePlay", "PlayAudioFile", "");
            audioState = CustomAudio.AudioStates.STOPPED;

            if (forgetPrevFile)
            {
                currentFile = null;
            }

            ResetAudioSettings();
        }
    }
    /// <summary>
    /// Clears all timing, so a later UpdateAudioState outside PREPARING and WAITING_TO_PLAY
    /// resolves to STOPPED.
    /// </summary>
    static private void ResetAudioSettings()
    {
        audioLength = 0;
        startPlayingTime = 0;
        pauseTime = 0;
        startPauseTime = 0;

        startWaitingToPlayTime = 0;
    }
    static public bool IsAudioPlaying()
    {
        // Queued and preparing files count as playing too.
        return audioState == AudioStates.PLAYING || audioState == AudioStates.PREPARING || audioState == AudioStates.WAITING_TO_PLAY;
    }
    static public bool IsAudioPaused()
    {
        return audioState == AudioStates.PAUSED;
    }

    static public bool IsAudioStoped()
    {
        return audioState == AudioStates.STOPPED;
    }


    static private void UpdateAudioState()
    {
        if (audioState == CustomAudio.AudioStates.PREPARING &&
            requestSendingTime + requestTimeout < Time.realtimeSinceStartup)
        {
            audioState = CustomAudio.AudioStates.STOPPED;//Not prepare
        }
        // Queued and preparing states are left alone. Otherwise a pausing status of -1 starts a
        // pause once playback has started, and any other status ends an active pause while keeping
        // the pauseTime gathered so far.
        if (audioState != CustomAudio.AudioStates.PREPARING && audioState != CustomAudio.AudioStates.WAITING_TO_PLAY)
        {
            if (StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.IgnoreSession) == -1 && startPauseTime == 0)
            {
                if (startPlayingTime != 0)
                {
                    startPauseTime = Time.realtimeSinceStartup;
                    audioState = CustomAudio.AudioStates.PAUSED;
                }
            }
            else if (StatusAlert.GetStatusAsPausing(StatusAlert.StatusIgnoreFlags.IgnoreSession) != -1 && startPauseTime != 0)
            {
                startPauseTime = 0;
                audioState = CustomAudio.AudioStates.STOPPED;//player will restart audio
            }

            if (audioState != CustomAudio.AudioStates.PAUSED) //not pause
            {
                // Playback lasts until start + length + paused time; a start at 100 with length
                // 180 and 20 seconds paused stays PLAYING until 300.
                if (audioLength != 0 && startPlayingTime + audioLength + pauseTime > Time.realtimeSinceStartup)
                {
                    audioState = CustomAudio.AudioStates.PLAYING;
                }
                else
                {
                    audioState = CustomAudio.AudioStates.STOPPED;
                }
            }
        }
    }

    /// <summary>
    /// Opens the root music folder in explorer.exe, ignoring any sub-folder. Without an instance
    /// the folder name is left out and Documents itself is opened, and if the folder can't be
    /// created Documents is opened instead.
    /// </summary>
    static public void OpenRootCustomAudioFolder()
    {
        string fullPathToVPFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); //fallback

        string relativePath = string.Empty;
        relativePath += System.IO.Path.DirectorySeparatorChar.ToString();
        if (instance != null)
        {
            relativePath += instance.AudioFolder;
            relativePath += System.IO.Path.DirectorySeparatorChar.ToString();
        }

        if (!Directory.Exists(fullPathToVPFolder + relativePath))
        {
            try
            {
                Directory.CreateDirectory(fullPathToVPFolder + relativePath);
            }
            catch (Exception)
            {
                Debug.LogWarning("Couldn't create folder: \"" + fullPathToVPFolder + relativePath + "\"");
            }
        }

        bool folderExist = Directory.Exists(fullPathToVPFolder + relativePath);

        try
        {
            if (folderExist)
            {
                System.Diagnostics.Process.Start("explorer.exe", fullPathToVPFolder + relativePath);
            }
            else
            {
                System.Diagnostics.Process.Start("explorer.exe", fullPathToVPFolder);
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Debug.LogError("Can not run explorer. Error: " + ex.Message);
        }
    }
    static public void SetAudioVolume(float volume)
    {
        if (SVClient.instance != null && SVClient.instance.IsConnected())
        {
            // The volume is sent as text from float.ToString(), which follows the current
            // culture's number format.
            SVClient.instance.SVSetDisplayProperty("ParticlePlay", "SetVolume", volume.ToString());
        }
    }
    #endregion

}
