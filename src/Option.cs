/*
 * Keeps named device settings, each a list of display values paired by index with commands made of
 * configuration key/value pairs, and pushes the chosen value's pairs to a biofeedback device.
 * DeviceOptions loads options lazily the first time a value is asked for while the client is
 * connected with at least one device. Depending on the option, it reads the device's current
 * configuration and maps it back to a value, or it reads the value saved in PlayerPrefs under the
 * object's ToString plus the option name and postfix. Before an option is first read, subclasses
 * get a BeforeLoadingSavedOption hook that prunes values the setup can't offer, removing the
 * command at the same index. GP8Options holds the GP8 settings, and the two heart rate source
 * classes each hold one option for one user, each pruning the value the other user already holds.
 * CanSendCommands gates pushing commands, and turning it back on resends the current values.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using TeldeTix.Collections;



#pragma warning disable 0618 // suprresses obsolete method/class warnings

// Supades the errors we are seeing on Unity 4 or OSX only.
#pragma warning disable 0169
[Serializable]
public class Option
{
    /// <summary>
    /// One value's command: a set of configuration pairs sent together, in enumeration order. Size
    /// is the entry count, and loading only tries to match commands whose Size is 1 against the
    /// device's reported configuration.
    /// </summary>
    public struct Command
    {
        /// <summary>
        /// Stays null in a default-constructed Command; Entries then yields an empty collection and
        /// Size is 0.
        /// </summary>
        readonly IEnumerable<KeyValuePair<string, string>> entries;
        public readonly int Size;

        /// <summary>
        /// A single pair always gives Size 1, which is the only size loading can recognize from the
        /// device.
        /// </summary>
        public Command(KeyValuePair<string, string> kvp)
        {
            entries = ReadOnlyCollection.Make(kvp);
            Size = 1;
        }

        /// <summary>
        /// Size is read from Count once, at construction, so it won't follow later changes to the
        /// collection even though the same collection is enumerated.
        /// </summary>
        public Command(ICollection<KeyValuePair<string, string>> entries)
        {
            this.entries = entries;
            Size = entries.Count;
        }

        public Command(KeyValuePair<string, string>[] entries)
        {
            this.entries = entries;
            Size = entries.Length;
        }

        /// <summary>
        /// These conversions let option tables put a bare pair or a pair array straight into a
        /// List&lt;Option.Command&gt; initializer, as GP8Options does.
        /// </summary>
        public static implicit operator Command(List<KeyValuePair<string, string>> entries)
        {
            return new Command(entries);
        }

        public static implicit operator Command(KeyValuePair<string, string> kvp)
        {
            return new Command(kvp);
        }

        public static implicit operator Command(KeyValuePair<string, string>[] entries)
        {
            return new Command(entries);
        }

        public IEnumerable<KeyValuePair<string, string>> Entries
        {
            // Falls back to an empty collection so a default struct can be enumerated without a
            // null check.
            get { return entries ?? ReadOnlyCollectionOf<KeyValuePair<string, string>>.Empty; }
        }
    }

    /// <summary>
    /// Lookup key for every DeviceOptions method and part of the PlayerPrefs key; the GP8 classes
    /// fill it from their Options enum's ToString.
    /// </summary>
    public string name = string.Empty;

    /// <summary>
    /// Display values; values[i] sends commands[i], so every insertion or removal must touch both
    /// lists at the same index to keep them aligned.
    /// </summary>
    public List<string> values;

    public List<Command> commands;

    /// <summary>
    /// Appended to the name only in the PlayerPrefs key, so a different postfix makes the option
    /// read and write a different saved entry; GP8BVPSensitivity uses "_2".
    /// </summary>
    public string namePostfix = string.Empty;

    // Keep up with the current value
    public string currentValue = string.Empty;

    // Keep the default for future use
    public string defaultValue = string.Empty;

    // Does this need to be saved to the preference
    public bool persistent = true;
}
#pragma warning restore 0169


/// <summary>
/// Base for a set of device options. Subclasses fill options in their constructor and implement
/// SetCurrentOptionValue, and may override Device and BeforeLoadingSavedOption. optionsLoaded turns
/// true after the first full load through ResendCommands or the Get...Value methods, and nothing
/// here sets it back to false.
/// </summary>
public abstract class DeviceOptions
{
    #region Members

    //--------------------------------
    // Loading Saved Options After connected to Server or after Changing to another device?
    protected readonly bool loadFromServer;

    // using Array on list so we can detect the cases where accidentally there is more added to the list than declared.
    protected Option[] options;

    //--------------------------
    protected bool optionsLoaded;
    #endregion

    #region ctor
    /// <summary>
    /// Private, so every subclass must pass loadFromServer through the protected constructor.
    /// </summary>
    DeviceOptions() { }

    /// <summary>
    /// With loadFromServer true every option takes its value from the device's configuration
    /// instead of PlayerPrefs; options whose persistent flag is false take that path either way.
    /// </summary>
    protected DeviceOptions(bool loadFromServer)
    {
        this.loadFromServer = loadFromServer;
    }
    #endregion

    /// <summary>
    /// Device that commands are sent to; the base uses the client's generic device and the GP8
    /// subclasses look up the device named GP8. Reading the configuration during loading goes
    /// through GenericDevice regardless of this override.
    /// </summary>
    protected virtual TeldeTix.Biofeedback.IDevice Device
    {
        get { return SVClient.instance.GenericDevice; }
    }

    #region Methods

    /// <summary>
    /// In the GP8 subclasses this stores the value as current, saves it when the option is
    /// persistent and sends its command when allowed; loading calls it with userInitiated false.
    /// </summary>
    public abstract void SetCurrentOptionValue(string optionName, string value, bool userInitiated);

    /// <summary>
    /// The form the GUI calls: the value was picked by the user.
    /// </summary>
    public void SetCurrentOptionValue(string optionName, string value)
    {
        SetCurrentOptionValue(optionName, value, true);
    }

    /// <summary>
    /// Checked by loading and by the subclasses' SetCurrentOptionValue; ResendCommands and
    /// SendCommand send without looking at it.
    /// </summary>
    bool canSendCommands = true;

    public bool CanSendCommands
    {
        get { return canSendCommands; }
        set
        {
            // Setting the same value does nothing, so a resend happens only on a change from false
            // to true.
            if (canSendCommands == value)
            {
                return;
            }

            canSendCommands = value;
            if (canSendCommands)
            {
                ResendCommands();
            }
        }
    }

    /// <summary>
    /// Does nothing without a connected client. The first call only loads the options, forcing
    /// sending on so loading can push defaults the device didn't report, then restores the flag and
    /// returns without a separate resend. Later calls send, for each option, the command at the
    /// index of its current value.
    /// </summary>
    public void ResendCommands()
    {
        if (SVClient.instance == null || !SVClient.instance.IsConnected())
        {
            return;
        }

        if (!optionsLoaded)
        {
            bool ocsc = canSendCommands; // original can send commands
            canSendCommands = true;

            LoadSavedOptions();
            optionsLoaded = true;

            canSendCommands = ocsc;
            return;
        }

        var dev = Device;
        if (dev == null)
        {
            Debug.LogError("device is null");
            return;
        }


        // An option whose currentValue isn't in values, such as an empty one, sends nothing and
        // the loop moves on.
        for (int optIdx = 0; optIdx < options.Length; optIdx++)
        {
            Option option = (Option)options[optIdx];

            for (var idx = 0; idx < option.values.Count; idx++)
            {
                if (option.values[idx] == option.currentValue)
                {
                    var cmd = option.commands[idx];
                    foreach (var entry in cmd.Entries)
                    {
                        dev.SetConfigurationOption(entry.Key, entry.Value);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Loads all options on first use, but only while the client is connected and reports at least
    /// one device; until then, and for an unknown name, it returns an empty string.
    /// </summary>
    public string GetCurrentOptionValue(string optionName)
    {
        string result = string.Empty;
        if (!optionsLoaded && SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.DeviceCount > 0)
        {
            LoadSavedOptions();
            optionsLoaded = true;
        }

        if (optionsLoaded)
        {
            foreach (Option option in options)
            {
                if (option.name == optionName)
                {
                    result = option.currentValue;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Runs before an option's first load, while currentValue is still empty, and also before
    /// GetOptionValues and SendCommand read an unloaded option; overrides trim values and commands
    /// the current setup can't offer.
    /// </summary>
    protected virtual void BeforeLoadingSavedOption(Option option)
    {
        // sub-classes can oveRide
    }

    /// <summary>
    /// Returns what PlayerPrefs holds rather than currentValue, falling back to defaultValue when
    /// nothing is stored or the stored string is no longer in values, for example after pruning
    /// removed "Polar H7". An unknown name returns an empty string.
    /// </summary>
    public string GetSavedOptionValue(string optionName)
    {
        string result = string.Empty;
        if(!optionsLoaded && SVClient.instance != null && SVClient.instance.IsConnected() && SVClient.instance.DeviceCount > 0)
        {
            LoadSavedOptions();
            optionsLoaded = true;
        }

        foreach (Option option in options)
        {
            if (option.name == optionName)
            {
                // Key is ToString() + "_" + name + namePostfix; without an override ToString gives
                // the type name, so a GP8Options frequency key reads "GP8Options_GP8Frequency" and
                // each subclass keeps its own keys.
                result = PlayerPrefs.GetString(ToString() + "_" + option.name + option.namePostfix, option.defaultValue);

                bool found = false;
                for(int idx = 0; idx < option.values.Count; ++idx)
                {
                    if(option.values[idx] == result)
                    {
                        found = true;
                        break;
                    }
                }
                if(found)
                {
                    break;
                }
                result = option.defaultValue;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Hands back the option's own list, not a copy, so callers see later pruning, and any edit to
    /// it must keep commands aligned. An unknown name gets a new empty list. Pruning runs first
    /// when the option hasn't been loaded.
    /// </summary>
    public List<string> GetOptionValues(string optionName)
    {
        List<string> values = new List<string>();

        foreach (Option option in options)
        {
            if (option.name == optionName)
            {
                if(string.IsNullOrEmpty(option.currentValue))
                {
                    BeforeLoadingSavedOption(option);
                }

                values = option.values;

                break;
            }
        }
        return values;
    }

    /// <summary>
    /// Gives each option without a currentValue a value; options that already hold one are skipped,
    /// so a repeated call only fills gaps.
    /// </summary>
    void LoadSavedOptions()
    {
        for(int idx = 0; idx < options.Length; ++idx)
        {
            var option = options[idx];

            if(!string.IsNullOrEmpty(option.currentValue))
            {
                continue;
            }

            BeforeLoadingSavedOption(option);

            string value = null;
            // Device path: start from the default and replace it with the first value whose
            // command the device already reports.
            if (loadFromServer || !option.persistent)
            {
                value = option.defaultValue; // default value

                var foundValueInServer = false;
                // Commands with more than one pair are skipped because one reported key can't
                // identify them, so RespirationBeltDetection's "Resp 1" is never recognized here.
                // Trace: a reported FrequencyHz of "60" matches commands[1], so value becomes
                // "60hz (U.S.)".
                for (var jdx = 0; jdx < option.commands.Count; ++jdx)
                {
                    var cmds = option.commands[jdx];
                    if (cmds.Size != 1)
                    {
                        continue;
                    }

                    foreach (var kvp in cmds.Entries)
                    {

                        //-----------------------------------------------
                        // Read spinner setting
                        var serverValue = SVClient.instance.GenericDevice.GetConfigurationOption(kvp.Key);
                        // Comparison ignores case, and the lowest matching index wins.
                        if (kvp.Value.Equals(serverValue, StringComparison.OrdinalIgnoreCase))
                        {
                            value = option.values[jdx];
                            foundValueInServer = true;
                            break;
                        }
                    }
                    if (foundValueInServer)
                    {
                        break;
                    }
                }
                // Set directly rather than through SetCurrentOptionValue, so nothing is written to
                // PlayerPrefs on this path.
                option.currentValue = value;

                // When nothing matched, the default's command is pushed so device and option
                // agree; a reported FrequencyHz of "55" leaves "50hz" and sends FrequencyHz=50.
                // This needs canSendCommands and a device.
                if(!foundValueInServer)
                {
                    if (canSendCommands)
                    {
                        var dev = Device;
                        if (dev != null)
                        {
                            for (var kdx = 0; kdx < option.values.Count; ++kdx)
                            {
                                if (option.currentValue == option.values[kdx])
                                {
                                    var cmd = option.commands[kdx];
                                    foreach (var entry in cmd.Entries)
                                    {
                                        dev.SetConfigurationOption(entry.Key, entry.Value);
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Saved path: currentValue is still empty here and is set below through
                // SetCurrentOptionValue.
                value = PlayerPrefs.GetString(ToString() + "_" + option.name + option.namePostfix, option.defaultValue);
            }

            // Any value containing "iFeel", such as the heart rate source "BVP - iFeel Sensor",
            // reaches this call whichever path produced it.
            if (value.Contains("iFeel"))
            {
                IFeelBluetoothConnectionDialog.SetCOMPortToConnect();
            }

            // For persistent options loaded locally this is where currentValue is set: the GP8
            // implementations store it, write it back to PlayerPrefs and send its command if
            // allowed. They reject a value not in values, which leaves currentValue empty for the
            // next load to retry.
            if (!loadFromServer && option.persistent)
            {
                if (value != option.currentValue)
                {
                    SetCurrentOptionValue(option.name, value, false);
                }
            }
        }
    }

    /// <summary>
    /// Sends the command for one value without touching currentValue or PlayerPrefs and without
    /// checking CanSendCommands. It returns quietly for an unknown option, a value not in values, a
    /// value with no command at its index, or a missing device.
    /// </summary>
    public static void SendCommand(DeviceOptions deviceOptions, string optionName, string optionValue)
    {
        Option foundOption = null;

        for (int optionIndex = 0; optionIndex < deviceOptions.options.Length; optionIndex++)
        {
            if (deviceOptions.options[optionIndex].name == optionName)
            {
                foundOption = deviceOptions.options[optionIndex];
                break;
            }
        }

        if (foundOption == null)
        {
            return;
        }

        // Prunes first so the index found below refers to the trimmed lists that loading also
        // uses.
        if (string.IsNullOrEmpty(foundOption.currentValue))
        {
            deviceOptions.BeforeLoadingSavedOption(foundOption);
        }

        // Count serves as the not-found marker because no real index reaches it.
        int optionValueIndex = foundOption.values.Count;
        for(int idx = 0; idx < foundOption.values.Count; ++idx)
        {
            if(foundOption.values[idx] == optionValue)
            {
                optionValueIndex = idx;
                break;
            }
        }

        if(optionValueIndex == foundOption.values.Count)
        {
            // couldn't find the value in this options values
            return;
        }

        if(optionValueIndex >= foundOption.commands.Count)
        {
            return;
        }

        var dev = deviceOptions.Device;
        if(dev == null)
        {
            return;
        }

        var cmd = foundOption.commands[optionValueIndex];
        foreach(var entry in cmd.Entries)
        {
            dev.SetConfigurationOption(entry.Key, entry.Value);
        }
    }

    /// <summary>
    /// Runs the LoadSavedOptions steps for one named option only. optionsLoaded is left unchanged,
    /// so a later Get...Value call still runs the full load, which skips this option once it holds
    /// a value.
    /// </summary>
    public static void LoadSavedOption(DeviceOptions deviceOptions, string optionName)
    {
        if(deviceOptions == null)
        {
            return;
        }

        for (int optionIndex = 0; optionIndex < deviceOptions.options.Length; optionIndex++)
        {
            Option option = deviceOptions.options[optionIndex];
            if (option.name == optionName)
            {
                // Already loaded options are left as they are and nothing is re-read.
                if (!string.IsNullOrEmpty(option.currentValue))
                {
                    break;
                }

                deviceOptions.BeforeLoadingSavedOption(option);

                string value = null;
                // Same choice as in LoadSavedOptions between the device configuration and
                // PlayerPrefs.
                if (deviceOptions.loadFromServer || !option.persistent)
                {
                    value = option.defaultValue; // default value

                    var foundValueInServer = false;
                    for (var jdx = 0; jdx < option.commands.Count; ++jdx)
                    {
                        var cmds = option.commands[jdx];
                        if (cmds.Size != 1)
                        {
                            continue;
                        }

                        foreach (var kvp in cmds.Entries)
                        {

                            //-----------------------------------------------
                            // Read spinner setting
                            var serverValue = SVClient.instance.GenericDevice.GetConfigurationOption(kvp.Key);
                            if (kvp.Value.Equals(serverValue, StringComparison.OrdinalIgnoreCase))
                            {
                                value = option.values[jdx];
                                foundValueInServer = true;
                                break;
                            }
                        }
                        if (foundValueInServer)
                        {
                            break;
                        }
                    }
                    option.currentValue = value;

                    if (!foundValueInServer)
                    {
                        if (deviceOptions.canSendCommands)
                        {
                            var dev = deviceOptions.Device;
                            if (dev != null)
                            {
                                for (var kdx = 0; kdx < option.values.Count; ++kdx)
                                {
                                    if (option.currentValue == option.values[kdx])
                                    {
                                        var cmd = option.commands[kdx];
                                        foreach (var entry in cmd.Entries)
                                        {
                                            dev.SetConfigurationOption(entry.Key, entry.Value);
                                        }

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    value = PlayerPrefs.GetString(deviceOptions.ToString() + "_" + option.name + option.namePostfix, option.defaultValue);
                }

                if (value.Contains("iFeel"))
                {
                    IFeelBluetoothConnectionDialog.SetCOMPortToConnect();
                }

                if (!deviceOptions.loadFromServer && option.persistent)
                {
                    if (value != option.currentValue)
                    {
                        // Unlike the device path, this stores the value and sends its command
                        // through the subclass.
                        deviceOptions.SetCurrentOptionValue(option.name, value, false);
                    }
                }
                break;
            }
        }
    }

	/// <summary>
	/// placeholderValue is the value kept when the feature is unavailable and removed when it is
	/// available. Available: unless it is the default, the first matching entry and its command are
	/// removed and a saved copy of it is cleared. Unavailable: the saved value is cleared, only
	/// entries equal to placeholderValue remain, and it becomes the default; values [A, B, None]
	/// with placeholder None end as [None].
	/// </summary>
	protected void SetOptionAvailable(Option option, string placeholderValue, bool available)
    {
		if (available)
        {
			if (option.defaultValue == placeholderValue)
            {
				// if placeholderValue is default then we make it un available
				return;
			}

			for (int index = 0; index < option.values.Count; index++)
            {
				if (option.values [index] == placeholderValue)
                {
					option.values.RemoveAt (index);
					option.commands.RemoveAt (index);
					break;
				}
			}
            // A saved value equal to the removed one is deleted so loading falls back to the
            // default.
            if(PlayerPrefs.GetString(ToString() + "_" + option.name + option.namePostfix, option.defaultValue) == placeholderValue)
            {
                PlayerPrefs.DeleteKey(ToString() + "_" + option.name + option.namePostfix);
                PlayerPrefs.Save();
            }
		}
        else
        {
            PlayerPrefs.DeleteKey(ToString() + "_" + option.name + option.namePostfix);
            PlayerPrefs.Save();

            // If no entry equals placeholderValue, both lists end empty while defaultValue still
            // names it.
            for (int index = 0; index < option.values.Count; index++)
            {
				if (option.values [index] != placeholderValue)
                {
					option.values.RemoveAt (index);
					option.commands.RemoveAt (index);
					// Steps back so the entry that RemoveAt shifted into this slot is checked too.
					index--;
				}
			}
			option.defaultValue = placeholderValue;
		}
	}
    #endregion


}


/// <summary>
/// The GP8 device's settings, each sent to the device found under "GP8".
/// </summary>
public class GP8Options : DeviceOptions
{
    #region Members

    /// <summary>
    /// Only the member names are used, through ToString, as option names; several numbers differ
    /// from array positions, so indexing options by them would pick the wrong option.
    /// </summary>
    public enum Options
    {
        GP8Frequency = 0,
        RawTraceSaving = 1,
        IgnoredSensorErrors = 2,
        GP8BVPSensitivity = 3,
        GP8EMGFiltering = 4,
        SecondaryRespirationBelt = 5,
        GP8EMGPowerlineFrequencyNotchFilterMode = 6,
        GP8EMGNarrowBandPassFilterMethod = 7,
        EMGWanted = 8,
        RespirationBeltDetection = 9
    }
    #endregion


    #region ctor

    public GP8Options(bool loadFromServer)
        : base(loadFromServer)
    {
        // Each option lists values and commands in the same order, so values[i] sends commands[i];
        // bare pairs and pair arrays become Option.Command through its implicit conversions.
        options = new Option[]
        {
            new Option () //OPTION_GP8FREQUENCY
            {
                // GP8BVPSensitivity, SecondaryRespirationBelt and EMGWanted set persistent false,
                // so at load they take their value from the device configuration, while the others
                // come from PlayerPrefs unless loadFromServer is set. In IgnoredSensorErrors,
                // "None" sends SensorErrorsEnabled Yes and each single-sensor choice sets only its
                // own key. RespirationBeltDetection's two middle values send two pairs each.
                name = Options.GP8Frequency.ToString(),
                values = new List<string> () 
                {
                    "50hz",
                    "60hz (U.S.)"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string,string>("FrequencyHz", "50"),
                    new KeyValuePair<string,string>("FrequencyHz", "60")
                },
                defaultValue = "50hz"
            },
            new Option () //OPTION_RAW_TRACE_SAVING
            {
                name = Options.RawTraceSaving.ToString(),
                values = new List<string> () 
                {
                    "On",
                    "Off"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string, string>("RawGP8TraceSavingEnabled", "Yes"),
                    new KeyValuePair<string, string>("RawGP8TraceSavingEnabled", "No")
                },
                defaultValue = "Off"
            },
            new Option () // OPTION_IGNORE_SENSOR_ERRORS                
            {
                name = Options.IgnoredSensorErrors.ToString(),
                values = new List<string> () 
                {
                    "None",
					"All",
                    "ECG / BVP",
                    "Temp",
                    "EMG",
                    "SCL"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string,string>("SensorErrorsEnabled", "Yes"),
                    new KeyValuePair<string, string>("SensorErrorsEnabled", "No"),
                    new KeyValuePair<string, string>("OnlyBVPSensorErrorsDisabled", "Yes"),
                    new KeyValuePair<string, string>("OnlyTemperatureSensorErrorsDisabled", "Yes"),
                    new KeyValuePair<string, string>("OnlyEMGSensorErrorsDisabled", "Yes"),
                    new KeyValuePair<string, string>("OnlySCLSensorErrorsDisabled", "Yes")
                },
                defaultValue = "None"
            },
            new Option () //OPTION_GP8BVPSensitivity
            {
                name = Options.GP8BVPSensitivity.ToString(),
                namePostfix = "_2",
                values = new List<string> () 
                {
                    "GP8 BVP - Default",
                    "GP8 BVP - High Sensitivity / Ear",
                    "None"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string, string>("GP8BVPSensitivity", "Standard"),
                    new KeyValuePair<string, string>("GP8BVPSensitivity", "Increase"),
                    new KeyValuePair<string, string>("GP8BVPSensitivity", "None")
                },
                defaultValue = "GP8 BVP - Default",
                persistent = false
            },
            new Option () //OPTION_GP8EMGFILTER
            {
                name = Options.GP8EMGFiltering.ToString(),
                values = new List<string> () 
                {
                    "On",
                    "Off"
                },
                commands = new List<Option.Command> 
                {
                    new KeyValuePair<string, string>("GP8EMGFilterEnabled", "Yes"),
                    new KeyValuePair<string, string>("GP8EMGFilterEnabled", "No")
                },
                defaultValue = "Off"
            },
            new Option () // OPTION_GP8EMGPOWERLINEMODE
            {
                name = Options.GP8EMGPowerlineFrequencyNotchFilterMode.ToString(),
                values = new List<string> () 
                {
                    "None",
                    "SingleFrequency",
                    "MultipleFrequency"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string, string>("GP8EMGPowerlineFrequencyNotchFilterMode", "None"),
                    new KeyValuePair<string, string>("GP8EMGPowerlineFrequencyNotchFilterMode", "SingleFrequency"),
                    new KeyValuePair<string, string>("GP8EMGPowerlineFrequencyNotchFilterMode", "MultipleFrequency")
                },
                defaultValue = "None"
            },
            new Option () // OPTION_GP8SECDOUBLERESPBELTS
            {
                name = Options.SecondaryRespirationBelt.ToString(),
                values = new List<string> () 
                {
                    "On",
                    "Off"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string, string>("SecondaryRespirationBeltAllowed", "Yes"),
                    new KeyValuePair<string, string>("SecondaryRespirationBeltAllowed", "No")
                },
                defaultValue = "Off"
                ,persistent = false

            },
            new Option() //OPTION_WANTEMG
            {
                name = Options.EMGWanted.ToString(),
                values = new List<string> () 
                {
                    "Yes",
                    "No"
                },
                commands = new List<Option.Command> 
                {
                    new KeyValuePair<string, string>("EMGWanted", "Yes"),
                    new KeyValuePair<string, string>("EMGWanted", "No")
                },
                defaultValue = "No",
                persistent = false
            },
            new Option() // OPTION_GP8FILTERMODE
            {
                name = Options.GP8EMGNarrowBandPassFilterMethod.ToString(),
				values = new List<string>()
				{
					"None",
					"FFT",
					"IIR"
				},
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string, string>("GP8EMGNarrowBandPassFilterMethod", "None"),
                    new KeyValuePair<string, string>("GP8EMGNarrowBandPassFilterMethod", "FFT"),
                    new KeyValuePair<string, string>("GP8EMGNarrowBandPassFilterMethod", "IIR")
                },
                defaultValue = "None"
            },
            new Option() // OPTION_GP8ERRORCHECKMODE
            {
                name = Options.RespirationBeltDetection.ToString(),
                values = new List<string>
                {
                    "Automatically Detect",
                    "Resp 1",
                    "Resp 1 & Resp 2",
                    "No Belts"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string, string>("RespirationBeltDetection", "Auto"),
                    new KeyValuePair<string, string>[] {
                        new KeyValuePair<string, string>("RespirationBelt1Detection", "Manual"),
                        new KeyValuePair<string, string>("RespirationBelt2Detection", "None")
                    },
                    new KeyValuePair<string, string>[] {
                        new KeyValuePair<string, string>("RespirationBelt1Detection", "Manual"),
                        new KeyValuePair<string, string>("RespirationBelt2Detection", "Manual")
                    },
                    new KeyValuePair<string, string>("RespirationBeltDetection", "None")
                },
                defaultValue ="Automatically Detect"
            }
        };
    }
    #endregion

    /// <summary>
    /// Commands go to the device named GP8 rather than the client's generic device.
    /// </summary>
    protected override TeldeTix.Biofeedback.IDevice Device
    {
        get { return SVClient.instance.FindDevice("GP8"); }
    }

    /// <summary>
    /// Applies a value only if it is one of the option's values and differs from currentValue, so
    /// repeating the current value sends nothing. Persistent options are saved under the same key
    /// loading reads, and the command goes to the GP8 device only while CanSendCommands is true. A
    /// value outside the list only logs a warning and leaves currentValue unchanged.
    /// </summary>
    public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
    {
        foreach (Option option in options)
        {
            if (option.name == optionName)
            {
                if (option.values.Contains(value))
                {
                    if (option.currentValue != value)
                    {
                        // The index is taken before currentValue changes and picks the command at
                        // the same position.
                        int optionValueIndex = option.values.FindIndex(x => x == value);
                        option.currentValue = value;
                        if (option.persistent)
                        {
                            PlayerPrefs.SetString(ToString() + "_" + option.name + option.namePostfix, option.currentValue);
                            PlayerPrefs.Save();
                        }

                        if (CanSendCommands)
                        {
                            var gp8 = SVClient.instance.FindDevice("GP8");
                            if (gp8 != null)
                            {
                                // Guards against values and commands having different lengths.
                                if (optionValueIndex < option.commands.Count)
                                {
                                    var cmd = option.commands[optionValueIndex];
                                    foreach(var entry in cmd.Entries)
                                    {
                                        gp8.SetConfigurationOption(entry.Key, entry.Value);
                                    }
                                }
                                else
                                {
                                    Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + optionValueIndex);
                                }

                            }
                            else
                            {
                                Debug.LogWarning("GP8 device not found");
                            }
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
                }
            }
        }
    }

    /// <summary>
    /// True when a feedback class named EMGSum is found and active, or, failing that, one named
    /// EMGDiff; a class that is found but inactive counts as absent. GP8HRSourceOptions uses it as
    /// well.
    /// </summary>
    public static bool BVPAvailable
    {
        get
        {
            var EMGSumFeedback = SVClient.instance.FindFeedbackClass("EMGSum");
            if (EMGSumFeedback != null && !SVClient.instance.IsFeedbackClassActive(EMGSumFeedback.Name))
            {
                EMGSumFeedback = null;
            }

            if (EMGSumFeedback == null)
            {
                EMGSumFeedback = SVClient.instance.FindFeedbackClass("EMGDiff");
                if (EMGSumFeedback != null && !SVClient.instance.IsFeedbackClassActive(EMGSumFeedback.Name))
                {
                    EMGSumFeedback = null;
                }
            }

            return (EMGSumFeedback != null);
        }
    }


    /// <summary>
    /// Acts only on GP8BVPSensitivity, with "None" as the value kept when BVPAvailable is false,
    /// much like SetOptionAvailable without its early return when the default is "None". The lists
    /// are trimmed in place, so removed values stay gone in this instance even if availability
    /// later changes.
    /// </summary>
    void RemoveUnavailableValuesAndCommands(Option option)
    {
        if (option.name != Options.GP8BVPSensitivity.ToString())
        {
            return;
        }

        if (BVPAvailable)
        {
            for (var idx = 0; idx < option.values.Count; ++idx)
            {
                if (option.values[idx] == "None")
                {
                    option.values.RemoveAt(idx);
                    option.commands.RemoveAt(idx);
                    break;
                }
            }
            // A saved "None" is cleared so loading falls back to the default, which is still in
            // the list.
            if(PlayerPrefs.GetString(ToString() + "_" + option.name + option.namePostfix, option.defaultValue) == "None")
            {
                PlayerPrefs.DeleteKey(ToString() + "_" + option.name + option.namePostfix);
                PlayerPrefs.Save();
            }
        }
        else
        {
            // The saved choice is dropped because every value but "None" is about to go.
            PlayerPrefs.DeleteKey(ToString() + "_" + option.name + option.namePostfix);
            PlayerPrefs.Save();

            for (var idx = 0; idx < option.values.Count; ++idx)
            {
                if (option.values[idx] != "None")
                {
                    option.values.RemoveAt(idx);
                    // Steps back so the entry shifted into this slot after RemoveAt is checked
                    // too.
                    option.commands.RemoveAt(idx); idx--;
                }
            }

            // With "None" as default, loading and GetSavedOptionValue fall back to the only value
            // left.
            option.defaultValue = "None";
        }
    }

    /// <summary>
    /// Pruning runs before the option's first load and before its values are listed or sent.
    /// </summary>
    protected override void BeforeLoadingSavedOption(Option option)
    {
        RemoveUnavailableValuesAndCommands(option);
    }


    /// <summary>
    /// False for every option except RespirationBeltDetection, which counts as available whenever a
    /// GP8 device exists; it also returns false without a client.
    /// </summary>
    public static bool IsOptionAvailable(string optionName)
    {
        if (optionName != Options.RespirationBeltDetection.ToString())
        {
            return false;
        }

        if (SVClient.instance == null)
        {
            return false;
        }

        return TeldeTix.Biofeedback.Extensions.DeviceManagerExtensions.DeviceExists(SVClient.instance, "GP8");
    }
}

/// <summary>
/// One heart rate source option for user 1; its values are pruned by availability and by what user
/// 2 currently holds, so both users never list the same source.
/// </summary>
public class GP8HRSourceOptions : DeviceOptions
{
    public enum Options
    {
        GP8HRSource = 0
    }

    /// <summary>
    /// True skips the check against user 2; GP8User2HRSourceOptions always passes true so its
    /// inherited hook doesn't run the user 1 form of that check.
    /// </summary>
    public readonly bool IgnoreUser2;

    /// <summary>
    /// Drops "BVP - GP8" when no active EMGSum or EMGDiff feedback class is found and "Polar H7"
    /// when the client doesn't report Polar support.
    /// </summary>
    void RemoveUnavailableValuesAndCommands(Option option)
    {
        if (option.name != Options.GP8HRSource.ToString())
        {
            return;
        }

        if(!GP8Options.BVPAvailable)
        {
            RemoveOptionValue(option, "BVP - GP8");
        }

        if (!SVClient.instance.PolarSupported)
        {
            RemoveOptionValue(option, "Polar H7");
        }
    }

    /// <summary>
    /// Clears the saved value first if it equals the removed one so loading falls back to the
    /// default, then removes the value and its command at the same index. A value not in the list
    /// changes only PlayerPrefs.
    /// </summary>
    void RemoveOptionValue(Option option, string optionValue)
    {
        if (PlayerPrefs.GetString(ToString() + "_" + option.name + option.namePostfix, option.defaultValue) == optionValue)
        {
            PlayerPrefs.DeleteKey(ToString() + "_" + option.name + option.namePostfix);
            PlayerPrefs.Save();
        }

        int indexToDelete = option.values.Count;
        for (var idx = 0; idx < option.values.Count; ++idx)
        {
            if (option.values[idx] == optionValue)
            {
                indexToDelete = idx;
                break;
            }
        }
        if (indexToDelete == option.values.Count)
        {
            // didn't find it
            return;
        }

        option.values.RemoveAt(indexToDelete);
        option.commands.RemoveAt(indexToDelete);
    }

    /// <summary>
    /// After availability pruning, removes whatever value user 2 currently holds, so both users
    /// can't pick the same source; for example user 2 holding "Polar H7" removes "Polar H7" and its
    /// POLAR command here.
    /// </summary>
    protected override void BeforeLoadingSavedOption(Option option)
    {
        RemoveUnavailableValuesAndCommands(option);

        if(IgnoreUser2)
        {
            return;
        }

        if (option.name != Options.GP8HRSource.ToString())
        {
            return;
        }
     
        // A throwaway user 2 instance with ignoreUser1 true, so it won't check back against a user
        // 1 instance of its own.
        var user2Options = new GP8User2HRSourceOptions(loadFromServer, ignoreUser1: true);
        // Switching sending off before its lazy load means that load may write PlayerPrefs but
        // sends nothing to the device; going from true to false triggers no resend.
        user2Options.CanSendCommands = false;
        // Empty while the client isn't connected with a device, and then nothing below matches. A
        // user 2 value of "None" also matches nothing, since user 1's list has no "None".
        var user2OptionValue = user2Options.GetCurrentOptionValue(Options.GP8HRSource.ToString());

        if (PlayerPrefs.GetString(ToString() + "_" + option.name + option.namePostfix, option.defaultValue) == user2OptionValue)
        {
            PlayerPrefs.DeleteKey(ToString() + "_" + option.name + option.namePostfix);
            PlayerPrefs.Save();
        }

        int indexToDelete = option.values.Count;
        for (var idx = 0; idx < option.values.Count; ++idx)
        {
            if (option.values[idx] == user2OptionValue)
            {
                indexToDelete = idx;
                break;
            }
        }
        if (indexToDelete == option.values.Count)
        {
            // didn't find it
            return;
        }

        option.values.RemoveAt(indexToDelete);
        option.commands.RemoveAt(indexToDelete);
    }
    


    /// <summary>
    /// Default "BVP - GP8" stays as defaultValue even when pruning removes it from values.
    /// </summary>
    public GP8HRSourceOptions(bool loadFromServer, bool ignoreUser2 = false)
        : base(loadFromServer)
    {
        IgnoreUser2 = ignoreUser2;

        options = new Option[]
        {
            new Option () //OPTION_HRSOURCE
            {
                name = Options.GP8HRSource.ToString(),
                values = new List<string> () 
                {
                    "ECG - GP8 Electrodes",
                    "BVP - iFeel Sensor",
                    "BVP - GP8",
                    "Polar H7"
                },
                commands = new List<Option.Command>
                {
                    new KeyValuePair<string,string>("HRSource", "GP8ECG"),
                    new KeyValuePair<string,string>("HRSource", "BERRYBVP"),
                    new KeyValuePair<string,string>("HRSource", "GP8BVP"),
                    new KeyValuePair<string,string>("HRSource", "POLAR")
                },
                defaultValue = "BVP - GP8"
            }
        };
    }

    protected override TeldeTix.Biofeedback.IDevice Device
    {
        get { return SVClient.instance.FindDevice("GP8"); }
    }

    /// <summary>
    /// Same flow as GP8Options.SetCurrentOptionValue: accept only listed values that differ from
    /// the current one, save persistent ones, and send the command to the GP8 device when allowed.
    /// </summary>
    public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
    {
        foreach (Option option in options)
        {
            if (option.name == optionName)
            {
                if (option.values.Contains(value))
                {
                    if (option.currentValue != value)
                    {
                        int optionValueIndex = option.values.FindIndex(x => x == value);
                        option.currentValue = value;
                        if (option.persistent)
                        {
                            PlayerPrefs.SetString(ToString() + "_" + option.name + option.namePostfix, option.currentValue);
                            PlayerPrefs.Save();
                        }

                        if (CanSendCommands)
                        {
                            var gp8 = SVClient.instance.FindDevice("GP8");
                            if (gp8 != null)
                            {
                                if (optionValueIndex < option.commands.Count)
                                {
                                    var cmd = option.commands[optionValueIndex];
                                    foreach (var entry in cmd.Entries)
                                    {
                                        gp8.SetConfigurationOption(entry.Key, entry.Value);
                                    }
                                }
                                else
                                {
                                    Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + optionValueIndex);
                                }

                            }
                            else
                            {
                                Debug.LogWarning("GP8 device not found");
                            }
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
                }
            }
        }
    }

    /// <summary>
    /// Reading the value may run the lazy load, with its PlayerPrefs writes and commands.
    /// </summary>
    public virtual string GetTitleString()
    {
        return "Heart Rate Source: " + GetCurrentOptionValue(Options.GP8HRSource.ToString());
    }
}

/// <summary>
/// User 2's heart rate source: the user 1 list with "None" added first, commands sent under
/// HRSourceUser2 instead of HRSource, and its own PlayerPrefs keys through ToString.
/// </summary>
public class GP8User2HRSourceOptions : GP8HRSourceOptions
{
    public readonly bool IgnoreUser1;

    /// <summary>
    /// Passes ignoreUser2 true to the base so the inherited hook never builds a second user 2
    /// instance. After this body the lists read [None, ECG - GP8 Electrodes, BVP - iFeel Sensor,
    /// BVP - GP8, Polar H7] and [HRSourceUser2=NONE, HRSourceUser2=GP8ECG, HRSourceUser2=BERRYBVP,
    /// HRSourceUser2=GP8BVP, HRSourceUser2=POLAR].
    /// </summary>
    public GP8User2HRSourceOptions(bool loadFromServer, bool ignoreUser1 = false)
        : base(loadFromServer, ignoreUser2: true)
    {
        IgnoreUser1 = ignoreUser1;

        Option option = null;
        var optionName = Options.GP8HRSource.ToString();
        for (int optionIndex = 0; optionIndex < options.Length; optionIndex++)
        {
            if (options[optionIndex].name == optionName)
            {
                option = options[optionIndex];
                break;
            }
        }

        if (option == null)
        {
            return;
        }

        // Inserting at index 0 here and in commands below keeps both lists aligned.
        option.values.Insert(0, "None");

        // Each single-pair HRSource command is rebuilt with the key HRSourceUser2 and the same
        // value; commands with more than one pair are left as they are.
        for(int idx = 0; idx < option.commands.Count; ++idx)
        {
            var cmds = option.commands[idx];
            
            if(cmds.Size != 1)
            {
                continue;
            }

            foreach (var k in cmds.Entries)
            {
                if (k.Key == "HRSource")
                {
                    // Command is a struct, so the new one must be written back into the list to
                    // take effect.
                    cmds = new KeyValuePair<string, string>("HRSourceUser2", k.Value);
                    option.commands[idx] = cmds;
                    break;
                }
            }
        }

        option.commands.Insert(0, new KeyValuePair<string, string>("HRSourceUser2", "NONE"));

        option.defaultValue = "None";
    }

    /// <summary>
    /// A current value containing "None" gives the shorter prefix, e.g. "User 2: None".
    /// </summary>
    public override string GetTitleString()
    {
        var currentValue = GetCurrentOptionValue(Options.GP8HRSource.ToString());
        return (currentValue.Contains("None")? "User 2: ": "User 2 - Heart Rate Source: ") + currentValue;
    }

    /// <summary>
    /// Gives the runtime type name, so user 2's PlayerPrefs keys start with GP8User2HRSourceOptions
    /// and stay apart from user 1's.
    /// </summary>
    public override string ToString()
    {
        return this.GetType().ToString(); 
    }

    /// <summary>
    /// Runs the inherited availability pruning, then removes whatever value user 1 currently holds,
    /// mirroring the user 1 hook.
    /// </summary>
    protected override void BeforeLoadingSavedOption(Option option)
    {
        // The base skips its user 2 check here because this class always sets IgnoreUser2.
        base.BeforeLoadingSavedOption(option);

        if(IgnoreUser1)
        {
            return;
        }

        if (option.name != Options.GP8HRSource.ToString())
        {
            return;
        }

        // ignoreUser2 true keeps this temporary user 1 instance from building another user 2
        // instance; it sends nothing because sending is switched off before its lazy load.
        var user1Options = new GP8HRSourceOptions(loadFromServer, ignoreUser2: true);
        user1Options.CanSendCommands = false;
        // Empty when nothing has loaded, in which case no value is removed below.
        var user1OptionValue = user1Options.GetCurrentOptionValue(Options.GP8HRSource.ToString());

        if (PlayerPrefs.GetString(ToString() + "_" + option.name + option.namePostfix, option.defaultValue) == user1OptionValue)
        {
            PlayerPrefs.DeleteKey(ToString() + "_" + option.name + option.namePostfix);
            PlayerPrefs.Save();
        }

        int indexToDelete = option.values.Count;
        for (var idx = 0; idx < option.values.Count; ++idx)
        {
            if (option.values[idx] == user1OptionValue)
            {
                indexToDelete = idx;
                break;
            }
        }
        if (indexToDelete == option.values.Count)
        {
            // didn't find it
            return;
        }

        option.values.RemoveAt(indexToDelete);
        option.commands.RemoveAt(indexToDelete);
    }
}
