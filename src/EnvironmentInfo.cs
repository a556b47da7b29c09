/*
 * Holds the data needed to list and load one environment: a title, description, thumbnail path,
 * scene name and preset path. The short constructor leaves the title, description and thumbnail
 * empty. PresetShortName derives a display name from the preset path.
 */
using UnityEngine;

public class EnvironmentInfo
{
    public string title;
    public string description;
    public string thumbnail;

    public string sceneName;
    public string preset;

    public EnvironmentInfo(string _title, string _sceneName, string _preset, string _description, string _thumbnail, bool fullPath = false)
    {
        title = _title;
        sceneName = _sceneName;
        preset = _preset;
        description = _description;
        thumbnail = _thumbnail;

        // A non-empty thumbnail is taken as relative to gui/Thumbnails/ unless fullPath is set, so
        // "forest.png" becomes "gui/Thumbnails/forest.png", while an empty thumbnail stays empty.
        if ((thumbnail != string.Empty) && (!fullPath))
        {
            thumbnail = "gui/Thumbnails/" + thumbnail;
        }
    }

    public EnvironmentInfo(string _sceneName, string _preset)
    {
        title = string.Empty;
        description = string.Empty;
        sceneName = _sceneName;
        preset = _preset;  
        thumbnail = string.Empty;
    }

    public string PresetShortName 
    { 
        get 
        {
            string presetShortName = string.Empty;

            // Split returns at least one element for a non-null preset, so "a/b/c" yields "c" and
            // a preset without '/' is returned whole.
            string[] presetNames = preset.Split('/');
            if (presetNames.Length > 0)
            {
                presetShortName = presetNames[presetNames.Length - 1];
            }
            return presetShortName;
        }
        // Assigned values are discarded; the value is always recomputed from preset.
        set { }
    }
}
