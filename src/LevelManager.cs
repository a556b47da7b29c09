/*
 * Keeps static state for the environment that is playing: a pack index into availablePacks, a set
 * name, and an index into that set's environments. Sets are found in per-pack lists owned by
 * SetInfo. LoadEnvironment validates a request, stores the set and index, and hands the scene to
 * LoadingScreen. The next and previous helpers compute a new index and call it. Switching
 * intervals, set metadata and custom sets are read or changed through SetInfo. Custom sets are
 * added both to the in-memory pack list and to SetInfo's own storage.
 */
using System.Collections.Generic;
using UnityEngine;

// Centralizes level data management.
public class LevelManager
{
    public enum Pack { NONE = -1, ER, HRV, SCL, HRVSCL, EA };
    public enum SubPack { PE, PP };

    /// <summary>
    /// Only ER is available until AvailablePacks is assigned; curPackIndex must stay a valid index
    /// into this array.
    /// </summary>
    private static Pack[] availablePacks = new Pack[1] { Pack.ER };
    private static int curPackIndex = 0;
    private static SubPack curSubPack = SubPack.PE;

    private static string currentSet = string.Empty;
    private static int currentLevelIndex = 0;

    /// <summary>
    /// The setters discard assigned values; currentSet and currentLevelIndex change only inside
    /// this class's loading methods.
    /// </summary>
    public static string CurrentSet { get { return currentSet; } set { } }
    public static int CurrentLevelIndex { get { return currentLevelIndex; } set { } }

    public static SubPack CurSubPack
    {
        get { return curSubPack; }
        set { curSubPack = value; }
    }

    public static SetInfo GetCurSetInfo()
    {
        return GetSetInfo(availablePacks[curPackIndex], CurrentSet);
    }

    public static SetInfo GetSetInfo(string set)
    {
        return GetSetInfo(availablePacks[curPackIndex], set);
    }

    public static SetInfo GetSetInfo(Pack pack, string set)
    {
        List<SetInfo> sets = GetSetsInfoByPack(pack);
        // Returns null when no set has that name, which the callers below check for.
        SetInfo result = sets.Find(x => x.set == set);

        return result;
    }

    public static int GetEnvironmentsCount(Pack pack, string set)
    {
        int count = 0;
        List<SetInfo> sets = GetSetsInfoByPack(pack);
        SetInfo setInfo = sets.Find(x => x.set == set);

        if (setInfo != null)
        {
            count = setInfo.AllEnvironments.Length;
        }

        return count;
    }

    public static string GetSetTitle(string set)
    {
        string title = string.Empty;
        SetInfo setInfo = GetSetInfo(set);

        if (setInfo != null)
        {
            title = setInfo.title;
        }

        return title;
    }

    public static string GetSetDescription(string set)
    {
        string description = string.Empty;
        SetInfo setInfo = GetSetInfo(set);

        if (setInfo != null)
        {
            description = setInfo.description;
        }

        return description;
    }

    public static string GetSetThumb(string set)
    {
        string path = string.Empty;
        SetInfo setInfo = GetSetInfo(set);

        if (setInfo != null)
        {
            path = setInfo.thumbnail;
        }

        return path;
    }

    /// <summary>
    /// Returns the pack's list itself rather than a copy, so the Add and RemoveAll calls in this
    /// class change what every later lookup sees; NONE and any unmatched value fall back to the ER
    /// list.
    /// </summary>
    public static List<SetInfo> GetSetsInfoByPack(Pack _pack)
    {
        switch (_pack)
        {
            case Pack.ER:
                return SetInfo.EnvironmentsSetsER;

            case Pack.HRV:
                return SetInfo.EnvironmentsSetsHRV;

            case Pack.SCL:
                return SetInfo.EnvironmentsSetsSCL;

            case Pack.HRVSCL:
                return SetInfo.EnvironmentsSetsHRVSCL;

            case Pack.EA:
                return SetInfo.EnvironmentsSetsEA;
        }

        return SetInfo.EnvironmentsSetsER;
    }


    public static Pack[] AvailablePacks
    {
        get { return availablePacks; }
        set
        {
            availablePacks = value;
            // Reset so the current pack index cannot point past the end of a shorter array.
            curPackIndex = 0;
        }
    }

    public static Pack CurrentPack
    {
        get { return availablePacks[curPackIndex]; }
        set { }
    }

    public static void LoadEnvironment(Pack _pack, string set, int levelIndex)
    {
        Feedback.DebugMode = false;

        // The pack must be one of availablePacks; its index becomes current before the set lookup,
        // because GetSetInfo(string) searches the current pack.
        int packIndex = GetPackIndex(_pack);

        if (packIndex >= 0)
        {
            curPackIndex = packIndex;
            SetInfo setInfo = GetSetInfo(set);

            if (setInfo != null)
            {
                if (levelIndex < setInfo.AllEnvironments.Length)
                {
                    currentSet = set;
                    currentLevelIndex = levelIndex;

                    // Entries with an empty preset use their title as the custom audio subfolder.
                    if (string.IsNullOrEmpty(setInfo.GetEnvPreset(levelIndex)))
                    {
                        CustomAudio.AudioSubFolder = setInfo.GetEnvTitle(levelIndex);
                    }

                    LoadingScreen.LoadLevel(setInfo.GetEnvScene(levelIndex));
                }
                else
                {
                    // Any failed lookup clears the current set and resets the index to 0.
                    currentSet = string.Empty;
                    currentLevelIndex = 0;
                    Debug.LogError("Level Index: " + levelIndex.ToString() + " out of range: " + setInfo.AllEnvironments.Length.ToString());
                }
            }
            else
            {
                currentSet = string.Empty;
                currentLevelIndex = 0;
                Debug.LogWarning("Wrong environment set");
            }
        }
        else
        {
            curPackIndex = 0;
            currentSet = string.Empty;
            currentLevelIndex = 0;
            Debug.LogWarning("Wrong environment pack");
        }
    }

    /// <summary>
    /// Steps forward past every entry whose scene and preset equal the current one, so repeated
    /// entries count as one environment. At the end of the list it wraps to index 0 and, with
    /// loadNextSet, switches to the set's nextSet when one is named. Example: with entries A, A, B
    /// and index 0, index 1 matches and is skipped, and index 2 differs and loads. From index 2 the
    /// next step reaches 3, wraps to 0 and loads there without comparing.
    /// </summary>
    public static void LoadNextEnvironment(bool loadNextSet = false)
    {
        SetInfo setInfo = GetSetInfo(currentSet);

        if (setInfo != null)
        {
            int envCount = setInfo.AllEnvironments.Length;
            bool indexFound = false;
            EnvironmentInfo curEnvInfo = setInfo.AllEnvironments[currentLevelIndex];

            while (!indexFound)
            {
                currentLevelIndex++;

                if (currentLevelIndex >= envCount)
                {
                    currentLevelIndex = 0;
                    indexFound = true;

                    if (loadNextSet)
                    {
                        if (!string.IsNullOrEmpty(setInfo.nextSet))
                        {
                            currentSet = setInfo.nextSet;
                            Debug.Log("Loading next set: " + currentSet);
                        }
                    }
                }
                else
                {
                    EnvironmentInfo newEnvInfo = setInfo.AllEnvironments[currentLevelIndex];

                    if ((newEnvInfo.sceneName != curEnvInfo.sceneName) || (newEnvInfo.preset != curEnvInfo.preset))
                    {
                        indexFound = true;
                    }
                }
            }

            // Goes through LoadEnvironment so the new index is validated and loaded; a switched
            // set is looked up in the current pack.
            LoadEnvironment(AvailablePacks[curPackIndex], currentSet, currentLevelIndex);
        }
        else
        {
            Debug.LogWarning("Wrong environment set");
        }
    }

    public static void LoadPreviousEnvironment()
    {
        SetInfo setInfo = GetSetInfo(currentSet);

        if (setInfo != null)
        {
            int envCount = setInfo.AllEnvironments.Length;
            // Unlike LoadNextEnvironment, steps back exactly one entry without skipping repeats,
            // wrapping from 0 to the last entry.
            currentLevelIndex--;

            if (currentLevelIndex < 0)
            {
                currentLevelIndex = envCount - 1;
            }

            LoadEnvironment(AvailablePacks[curPackIndex], currentSet, currentLevelIndex);
        }
        else
        {
            Debug.LogWarning("Wrong environment set");
        }
    }

    public static string GetCurEnvironmentName()
    {
        // Falls back to the loaded scene name when no current set is found.
        string result = Application.loadedLevelName;

        SetInfo setInfo = GetSetInfo(currentSet);
        if( setInfo != null)
        {
            result = setInfo.GetEnvTitle(currentLevelIndex);
        }

        return result;
    }

    public static void SetEnvironmentsSwitchingInterval(Pack _pack, string set, float switchingInterval)
    {
        int packIndex = GetPackIndex(_pack);

        // Values below 0.1 are raised to 0.1 before being stored.
        if (switchingInterval < 0.1f) switchingInterval = 0.1f;

        if (packIndex >= 0)
        {
            SetInfo setInfo = GetSetInfo(_pack, set);

            if (setInfo != null)
            {
                setInfo.SetEnvironmentsSwitchingInterval(switchingInterval);
            }
            else
            {
                Debug.LogWarning("Wrong environment set");
            }
        }
        else
        {
            Debug.LogWarning("Wrong environment pack");
        }
    }

    public static bool GetEnvironmentsSwitchingInterval(Pack _pack, string set, out float result)
    {
        bool success = false;
        // Default handed to SetInfo: 5 for the PP sub-pack, otherwise 3.
        int defaultIntervalMin = curSubPack == SubPack.PP ? 5 : 3;

        // Stays 5 when the pack or set is missing, in which case false is returned.
        result = 5f;
        int packIndex = GetPackIndex(_pack);
        if (packIndex >= 0)
        {
            SetInfo setInfo = GetSetInfo(_pack, set);

            if (setInfo != null)
            {
                success = setInfo.GetEnvironmentsSwitchingInterval(out result, defaultIntervalMin);
            }
            else
            {
                Debug.LogWarning("Wrong environment set:" + set);
            }
        }
        else
        {
            Debug.LogWarning("Wrong environment pack");
        }

        return success;
    }

    public static bool GetCurEnvironmentsSwitchingInterval(out float result)
    {
        return GetEnvironmentsSwitchingInterval(availablePacks[curPackIndex], currentSet, out result);
    }

    public static bool AddNewCustomSet(EnvironmentInfo[] environments, Pack pack, SubPack subPack, string setTitle)
    {
        bool success = false;

        if (environments.Length == 0) return success;

        // The internal name joins pack, sub-pack and title, e.g. Pack.ER, SubPack.PP and "Calm"
        // give "ERPP_Calm".
        string setName = pack.ToString() + subPack.ToString() + "_" + setTitle;

        // IsSetLoaded searches the current pack's list, and CustomSetExists checks SetInfo's
        // stored custom sets.
        if (!IsSetLoaded(setName) && !SetInfo.CustomSetExists(setName))
        {
            List<SetInfo> allEnvs = GetSetsInfoByPack(pack);

            // The set is added to the in-memory list before SetInfo stores it, and the return
            // value reflects only that storing call; the thumbnail comes from the first
            // environment, which the length check above guarantees exists.
            allEnvs.Add(new SetInfo(setName, setTitle, setName, environments, false, string.Empty, environments[0].thumbnail, true));
            success = SetInfo.AddNewCustomSet(environments, pack.ToString(), subPack.ToString(), setTitle);
        }
        else
        {
            Debug.Log("Set with name \"" + setTitle + "\" alredy exists.");
        }

        return success;
    }

    public static void RemoveAllCustomSets()
    {
        // The empty sub-pack key is searched along with PE and PP; only the in-memory pack lists
        // change here, while RemoveCustomSet also removes the set from SetInfo's storage.
        string[] subPacks = { "", SubPack.PE.ToString(), SubPack.PP.ToString() };

        for (int p = 0; p < availablePacks.Length; p++)
        {
            List<SetInfo> sets = GetSetsInfoByPack(availablePacks[p]);

            for (int sp = 0; sp < subPacks.Length; sp++)
            {
                //remove all custom sets from SetInfo list: sets
                string[] customSetNames = SetInfo.GetCustomSetNames(availablePacks[p].ToString(), subPacks[sp]);
                for (int i = 0; i < customSetNames.Length; i++)
                {
                    sets.RemoveAll(x => x.set == customSetNames[i]);
                }
            }
        }
    }

    public static void RemoveCustomSet(Pack _pack, SubPack _subPack, string _set)
    {
        //remove from SetInfo list: sets
        List<SetInfo> sets = GetSetsInfoByPack(_pack);
        sets.RemoveAll(x => x.set == _set);

        //remove from SetInfo statics
        SetInfo.RemoveCustomSet(_pack.ToString(), _subPack.ToString(), _set);
    }

    public static bool IsSetLoaded(string setName)
    {
        bool result = false;
        List<SetInfo> sets = GetSetsInfoByPack(availablePacks[curPackIndex]);

        for (int i = 0; i < sets.Count; i++)
        {
            if (sets[i].set == setName)
            {
                result = true;
                break;
            }
        }

        return result;
    }

    public static void AddEnvironmentToSet(Pack pack, string set, EnvironmentInfo envInfo)
    {
        SetInfo setInfo = GetSetInfo(pack, set);
        if (setInfo != null)
        {
            setInfo.AddEnvironment(envInfo);
        }
    }

    public static void RemoveEnvironmentFromSet(Pack pack, string set, EnvironmentInfo envInfo)
    {
        SetInfo setInfo = GetSetInfo(pack, set);
        if (setInfo != null)
        {
            setInfo.RemoveEnvironment(envInfo);
        }
    }

    public static void RemoveAllEnvironmentsFromSet(Pack pack, string set)
    {
        SetInfo setInfo = GetSetInfo(pack, set);
        if (setInfo != null)
        {
            setInfo.RemoveAllEnvironments();
        }
    }

    public static string[] GetCustomSetNames(SubPack subPack)
    {
        return SetInfo.GetCustomSetNames(availablePacks[curPackIndex].ToString(), subPack.ToString());
    }

    public static bool IsCurEnvironmentFromSet()
    {
        // Defaults to true when the current set cannot be found.
        bool isSet = true;

        SetInfo setInfo = GetSetInfo(currentSet);
        if (setInfo != null)
        {
            isSet = setInfo.isSet;
        }

        return isSet;
    }

    public static void RefreshRandomSets()
    {
        // Only these two named sets are reshuffled, each looked up in the current pack and skipped
        // if absent.
        SetInfo.Sets[] randomSetNames = { SetInfo.Sets.AllNewRandom, SetInfo.Sets.AllOriginalRandom };

        for (int i = 0; i < randomSetNames.Length; i++)
        {
            SetInfo setInfo = GetSetInfo(randomSetNames[i].ToString());

            if (setInfo != null)
            {
                setInfo.RandomizeEnvironments();
            }
        }
    }

    private static int GetPackIndex(Pack _pack)
    {
        // Returns the first matching position, or -1 when the pack is not available.
        int index = -1;

        for (int i = 0; i < availablePacks.Length; i++)
        {
            if (availablePacks[i] == _pack)
            {
                index = i;
                break;
            }
        }

        return index;
    }
}
