/*
 * Times how long the current environment has run and asks LevelManager to load the next one once a
 * configured interval has passed. It also keeps a user-chosen session speed in PlayerPrefs. Start
 * multiplies the current set's interval by 60 and stretches it across consecutive entries that
 * repeat the same scene and preset. It then hands 80% of the result to Feedback as the session
 * length. Update adds real elapsed time while the session is not paused and requests a single
 * load. The static session-speed members share one cached index that is read lazily from
 * PlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;

public class EnvironmentSwitcher : MonoBehaviour
{
    public static readonly float DefaultSwitchingIntervalInSec = 300.0f;

    private float switchingInterval = DefaultSwitchingIntervalInSec;//in sec;

    private void Start()
    {
        switchingInterval = DefaultSwitchingIntervalInSec;
        loadingNextEnvironment = false;
        autoSwitchEnvironments = false;
        currentEnvTime = 0;
        prevTimeSinceStartup = Time.realtimeSinceStartup;

        float intervalInMin = 0f;
        if (LevelManager.GetCurEnvironmentsSwitchingInterval(out intervalInMin))
        {
            if (intervalInMin > 0)
            {
                autoSwitchEnvironments = true;
                // Counts the current entry plus each directly following entry with the same scene
                // name and preset; LoadNextEnvironment skips exactly such runs, so the timer must
                // cover all of them. Example: 3 minutes is 180 s, and if entries 4, 5 and 6 match,
                // starting at 4 gives a count of 3 and 540 s, so the session length becomes 432 s.
                int sameEnvCountInARow = 1;
                switchingInterval = intervalInMin * 60; // converts to sec

                if (!string.IsNullOrEmpty(LevelManager.CurrentSet))
                {
                    SetInfo setInfo = LevelManager.GetCurSetInfo();
                    int envCount = setInfo.AllEnvironments.Length;
                    int curEnvIndex = LevelManager.CurrentLevelIndex;

                    int i = curEnvIndex + 1;
                    while (i < envCount)
                    {
                        if ((setInfo.AllEnvironments[i].sceneName == setInfo.AllEnvironments[curEnvIndex].sceneName) &&
                            (setInfo.AllEnvironments[i].preset == setInfo.AllEnvironments[curEnvIndex].preset))
                        {
                            sameEnvCountInARow++;
                        }
                        else
                        {
                            break;
                        }

                        i++;
                    }

                    Debug.Log("sameEnvCountInARow: " + sameEnvCountInARow.ToString());
                }

                switchingInterval *= sameEnvCountInARow;

                if (Feedback.instance != null)
                {
                    Feedback.instance.SessionDurationInSec = (int)(switchingInterval * 0.8f); //80% of switching interval
                }
            }
            else
            {
                // A non-positive interval leaves automatic switching off and reports the default
                // 300 s as the session length.
                if (Feedback.instance != null)
                {
                    Feedback.instance.SessionDurationInSec = (int)DefaultSwitchingIntervalInSec;
                }
            }
        }
    }

    void Update()
    {
        // Taken every frame, even while paused or loading, so prevTimeSinceStartup stays current
        // and paused time is not added in one jump on resume; real time is unaffected by
        // Time.timeScale.
        float dt = GetDeltaTime();

        if (autoSwitchEnvironments && !loadingNextEnvironment && !IsSessionPaused())
        {
            currentEnvTime += dt;

            if (currentEnvTime >= switchingInterval)
            {
                LevelManager.LoadNextEnvironment(true);
                // Set right after requesting the load so the frames before the scene changes do
                // not request it again.
                loadingNextEnvironment = true;
            }
        }
    }

    private bool loadingNextEnvironment = false;
    private float currentEnvTime = 0f;
    private bool autoSwitchEnvironments = false;

    private float prevTimeSinceStartup = 0f;

    private float GetDeltaTime()
    {
        float dt = Time.realtimeSinceStartup - prevTimeSinceStartup;
        prevTimeSinceStartup = Time.realtimeSinceStartup;

        return dt;
    }

    private bool IsSessionPaused()
    {
        return Feedback.SessionPaused || Mathf.Approximately(Time.timeScale, 0f);
    }

    /// <summary>
    /// -1 marks the index as not yet read from PlayerPrefs; each getter loads it on first use, with
    /// 0 (the 1x entry) when no preference is stored.
    /// </summary>
    private static int currentSessionSpeedIndex = -1;
    private static readonly List<KeyValuePair<int, string>> sessionSpeedList = new List<KeyValuePair<int, string>>()
    {
        new KeyValuePair<int, string>(1, "Standard (10-20 minutes per environment)"),
        new KeyValuePair<int, string>(2, "2x Speed"),
        new KeyValuePair<int, string>(5, "5x Speed")
    };

    private static string sessionSpeedPrefName = "ParticleEditor_SessionSpeedIndex";

    private static void LoadSessionSpeed()
    {
        currentSessionSpeedIndex = PlayerPrefs.GetInt(sessionSpeedPrefName, -1);

        if (currentSessionSpeedIndex < 0)
        {
            currentSessionSpeedIndex = 0; //index for 1x speed
        }
    }

    private static void SaveSessionSpeed()
    {
        PlayerPrefs.SetInt(sessionSpeedPrefName, currentSessionSpeedIndex);
    }

    public static int GetSessionSpeedIndex()
    {
        if (currentSessionSpeedIndex < 0) LoadSessionSpeed();

        return currentSessionSpeedIndex;
    }

    public static string GetSessionSpeedAsString()
    {
        if (currentSessionSpeedIndex < 0) LoadSessionSpeed();

        return sessionSpeedList[currentSessionSpeedIndex].Value;
    }

    /// <summary>
    /// Returns the Key of the selected entry, which is 1, 2 or 5 for the three listed speeds.
    /// </summary>
    public static int GetSessionSpeedDivider()
    {
        if (currentSessionSpeedIndex < 0) LoadSessionSpeed();

        return sessionSpeedList[currentSessionSpeedIndex].Key;
    }

    public static void SetSessionSpeedIndex(int index)
    {
        // Out-of-range indexes are ignored, leaving both the cached index and the stored
        // preference unchanged.
        if (index >= 0 && index < sessionSpeedList.Count)
        {
            currentSessionSpeedIndex = index;
            SaveSessionSpeed();
        }
    }

    public static List<KeyValuePair<int, string>> GetSessionSpeedList()
    {
        return sessionSpeedList;
    }

    public static void ResetSessionSpeed()
    {
        // Makes the next getter reread the preference instead of using the cached index.
        currentSessionSpeedIndex = -1;
    }
}
