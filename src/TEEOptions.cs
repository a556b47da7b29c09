/*
 * Defines option sets for several biofeedback devices, each a DeviceOptions subclass whose
 * constructor fills the inherited options array with Option entries. In every entry the values
 * list and the commands list are parallel: the position of the chosen display value selects the
 * command at the same position, and that command's key/value entries are sent to the device
 * through SetConfigurationOption. SetCurrentOptionValue checks the value, records it as
 * currentValue, writes persistent options to PlayerPrefs under a key built from ToString(), the
 * option name and namePostfix, and only then sends commands if CanSendCommands allows. BioSignals
 * and Iom2 also override BeforeLoadingSavedOption to prune or gate options according to what
 * SVClient reports about sensors, firmware and product flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldeTix.Biofeedback;
using TeldeTix.Extensions;

/// <summary>
/// Options for the device SVClient finds under "IFEEL": sensor-error filtering and raw trace
/// saving.
/// </summary>
public class IFeelOptions : DeviceOptions
{
    /// <summary>
    /// Enum member names become Option.name through ToString(), so renaming a member changes both
    /// the lookup name and the PlayerPrefs key for that option.
    /// </summary>
    public enum Options
    {
          IgnoredSensorErrors,
          RawTraceSaving
    }
    /// //Add ctor overload in derived classes to initialize default options
    public IFeelOptions(bool loadFromServer)
            : base(loadFromServer)
    {
        // The options array is assigned after base(loadFromServer) has run, so the base
        // constructor cannot see these entries. Each KeyValuePair is converted implicitly to
        // Option.Command by the list initializer. "None" (index 0) sends SensorErrorsEnabled=Yes
        // and "BVP" (index 1) sends OnlyBVPSensorErrorsDisabled=Yes. For RawTraceSaving, "On"
        // sends RawTraceSavingEnabled=Yes.
        options = new Option[] { new Option { name = Options.IgnoredSensorErrors.ToString(), 
            values = new System.Collections.Generic.List<string>{"None", "BVP"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("SensorErrorsEnabled", "Yes"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("OnlyBVPSensorErrorsDisabled", "Yes")
                        },
        defaultValue = "None"
      }, new Option { name = Options.RawTraceSaving.ToString(), 
            values = new System.Collections.Generic.List<string>{"On", "Off"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("RawTraceSavingEnabled", "Yes"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("RawTraceSavingEnabled", "No")
                        },
                        defaultValue = "Off"
      }
     };
    }

    ////have to override because the options may not have been set yet 
    protected override IDevice Device
    {
        // Looks the device up on every access instead of caching it, so it reflects what SVClient
        // holds now; SVClient.instance must be non-null here.
        get
        {
            return SVClient.instance.FindDevice("IFEEL");
        }
    }
    /// <summary>
    /// Applies a named option value. Only the option whose name matches is touched, and since each
    /// name in the array comes from a distinct enum member, at most one option matches. Each early
    /// exit uses continue, which just moves the loop on to the remaining non-matching options.
    /// userInitiated is not read here.
    /// </summary>
    public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
    {
        foreach (Option opt in this.options)
        {
            if (opt.name == optionName)
            {
                // A value outside the option's list is logged and ignored, leaving currentValue
                // unchanged; the comparison is exact and case-sensitive.
                if (opt.values.Contains(value) == false)
                {
                    UnityEngine.Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
                    continue;
                }
                else if (opt.currentValue == value)
                {
                    // Re-selecting the current value does nothing: nothing is saved and no command
                    // is sent.
                    continue;
                }

                // The value's position in values is the command index; Contains above guarantees
                // index >= 0, which the assert restates. Example: "BVP" gives index 1, which
                // selects OnlyBVPSensorErrorsDisabled=Yes.
                int index = opt.values.FindIndex(x => x == value);
                UnityEngine.Debug.Assert(index >= 0);
                // currentValue is updated before the device is reached, so it holds the new value
                // even when no command can be sent below.
                opt.currentValue = value; //change value
                if (opt.persistent)
                {
                    // The key is ToString(), "_", the option name and namePostfix joined together;
                    // Save writes it out at once rather than waiting for shutdown.
                    UnityEngine.PlayerPrefs.SetString(this.ToString() + "_" + opt.name + opt.namePostfix, opt.currentValue);
                    UnityEngine.PlayerPrefs.Save();
                }

                // With commands disabled, the value is still stored and saved, but nothing reaches
                // the device.
                if (this.CanSendCommands == false)
                {
                    continue;
                }

                IDevice selectedDevice = SVClient.instance.FindDevice("IFEEL"); //only these two are supported            
                if (selectedDevice == null)
                {
                    UnityEngine.Debug.LogWarning("iFeelDevice device not found");
                    continue;
                }
                // Guards against a values list longer than commands; both lists here have two
                // items, so this only matters if they drift apart.
                if (index >= opt.commands.Count)
                {
                    UnityEngine.Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + index.ToString());
                    continue;
                }

                // A Command may hold several entries; each is sent in order as a separate
                // SetConfigurationOption call.
                foreach (var kvp in opt.commands[index].Entries)
                {
                    selectedDevice.SetConfigurationOption(kvp.Key, kvp.Value);
                }

            }//if
        }//foreach
    }//SetCurrentOptionValue
}



/// <summary>
/// Options for a head-mounted device looked up as "HMD" or, failing that, "HM"; only sensor-error
/// handling is configurable.
/// </summary>
public class HMDOptions : DeviceOptions
{
    public enum Options
    {
        IgnoredSensorErrors
    }
    /// //Add ctor overload in derived classes to initialize default options
    public HMDOptions(bool loadFromServer)
            : base(loadFromServer)
    {
        // "Off" (index 0) sends SensorErrorsEnabled=Yes and "On" (index 1) sends
        // SensorErrorsEnabled=No; the default is "On".
        options = new Option[] { new Option { name = Options.IgnoredSensorErrors.ToString(), 
            values = new System.Collections.Generic.List<string>{"Off", "On"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("SensorErrorsEnabled", "Yes"),
                          new System.Collections.Generic.KeyValuePair<string, string>("SensorErrorsEnabled", "No")
                        },
        defaultValue = "On"
      }    
    };
    }

    ////have to override because the options may not have been set yet 
    protected override IDevice Device
    {
        get
        {
            // The ?? operator tries "HMD" first and falls back to "HM" only when the first lookup
            // returns null.
            return SVClient.instance.FindDevice("HMD") ?? SVClient.instance.FindDevice("HM");
        }
    }
    /// <summary>
    /// Same steps as the other SetCurrentOptionValue overrides, except that commands go to one of
    /// two possible devices.
    /// </summary>
    public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
    {
        foreach (Option opt in this.options)
        {
            if (opt.name == optionName)
            {
                if (opt.values.Contains(value) == false)
                {
                    UnityEngine.Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
                    continue;
                }
                else if (opt.currentValue == value)
                {
                    continue;
                }
              
                int index = opt.values.FindIndex(x => x == value);
                UnityEngine.Debug.Assert(index >= 0);
                opt.currentValue = value; //change value
                if (opt.persistent)
                {
                    UnityEngine.PlayerPrefs.SetString(this.ToString() + "_" + opt.name + opt.namePostfix, opt.currentValue);
                    UnityEngine.PlayerPrefs.Save();
                }

                if (this.CanSendCommands == false)
                {
                    continue;
                }

                // Both lookups run every time; the pair is then used in the same order of
                // preference as Device.
                IDevice selectedDevice = SVClient.instance.FindDevice("HMD");
                IDevice selectedDevice2 = SVClient.instance.FindDevice("HM"); //only these two are supported
                // The option is skipped only when both lookups fail; the stored and saved value
                // stays changed.
                if (selectedDevice == null && selectedDevice2 == null)
                {
                    UnityEngine.Debug.LogWarning("emWave device not found");
                    continue;
                }
                if (index >= opt.commands.Count)
                {
                    UnityEngine.Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + index.ToString());
                    continue;
                }

                foreach (var kvp in opt.commands[index].Entries)
                {
                    // When both devices exist, only "HMD" receives the commands; "HM" is used only
                    // as a fallback.
                    if (selectedDevice != null)
                    {
                        selectedDevice.SetConfigurationOption(kvp.Key, kvp.Value);

                    }
                    else
                    {
                        selectedDevice2.SetConfigurationOption(kvp.Key, kvp.Value);

                    }
                }

            }//if
        }//foreach
    }//SetCurrentOptionValue
}



/// <summary>
/// Options for the device found as "WD"; only sensor-error handling is exposed.
/// </summary>
public class WDOptions : DeviceOptions
{
    public enum Options
    {
        IgnoredSensorErrors
    }
    /// //Add ctor overload in derived classes to initialize default options
    public WDOptions(bool loadFromServer)
            : base(loadFromServer)
    {
        // "None" sends SensorErrorsEnabled=Yes and "Heart Rate" sends
        // HeartRateSensorErrorsEnabled=No.
        options = new Option[] { new Option { name = Options.IgnoredSensorErrors.ToString(), 
            values = new System.Collections.Generic.List<string>{"None", "Heart Rate"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("SensorErrorsEnabled", "Yes"),
                          new System.Collections.Generic.KeyValuePair<string, string>("HeartRateSensorErrorsEnabled", "No")
                        },
        defaultValue = "None"
      }    
    };
    }

    /// <summary>
    /// Returns the runtime type name, which prefixes every PlayerPrefs key this class writes. With
    /// no namespace declared, that is "WDOptions"; a subclass would get its own name and so
    /// separate keys.
    /// </summary>
    override public string ToString()
    {
        return GetType().ToString();
    }

    ////have to override because the options may not have been set yet 
    protected override IDevice Device
    {
        get
        {
            return SVClient.instance.FindDevice("WD");
        }
    }
    /// <summary>
    /// Same steps as IFeelOptions.SetCurrentOptionValue, with "WD" as the target device.
    /// </summary>
    public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
    {
        foreach (Option opt in this.options)
        {
            if (opt.name == optionName)
            {
                if (opt.values.Contains(value) == false)
                {
                    UnityEngine.Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
                    continue;
                }
                else if (opt.currentValue == value)
                {
                    continue;
                }
               
                int index = opt.values.FindIndex(x => x == value);
                UnityEngine.Debug.Assert(index >= 0);
                opt.currentValue = value; //change value
                if (opt.persistent)
                {
                    UnityEngine.PlayerPrefs.SetString(this.ToString() + "_" + opt.name + opt.namePostfix, opt.currentValue);
                    UnityEngine.PlayerPrefs.Save();
                }

                if (this.CanSendCommands == false)
                {
                    continue;
                }

                IDevice selectedDevice = SVClient.instance.FindDevice("WD"); //only this device is supported       
                if (selectedDevice == null)
                {
                    UnityEngine.Debug.LogWarning("WD device not found");
                    continue;
                }
                if (index >= opt.commands.Count)
                {
                    UnityEngine.Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + index.ToString());
                    continue;
                }

                foreach (var kvp in opt.commands[index].Entries)
                {
                        selectedDevice.SetConfigurationOption(kvp.Key, kvp.Value);                    
                }

            }//if
        }//foreach
    }//SetCurrentOptionValue
}


/// <summary>
/// Options for the "BioSignals" device, the largest set here. Besides applying values, it removes
/// the "Temp" choice when no temperature feedback is available and gates several options on
/// firmware version, connection type and SVClient product flags.
/// </summary>
public class BioSignalsOptions : DeviceOptions
{
    /// <summary>
    /// Options are found by comparing these names with Option.name, never by enum position, so the
    /// enum's order need not follow the array.
    /// </summary>
    public enum Options
    {
        IgnoredSensorErrors,
        RawTraceSaving,
        SkinConductanceUnits,
        RawGSRUnits,
        HRSource,
        PPGLEDPowerCalibrateMode,
        PPGLEDEmitterType,
        PPGLEDPower,
        BluetoothTXPower
    }
    /// //Add ctor overload in derived classes to initialize default options
    public BioSignalsOptions(bool loadFromServer)
            : base(loadFromServer)
    {
        // For IgnoredSensorErrors, "Skin Conductance" (index 2) sends
        // OnlySCLSensorErrorsDisabled=Yes and "All" (index 4) sends SensorErrorsEnabled=No. The
        // "Temp" pair at index 3 may later be removed from both lists together. The default
        // SkinConductanceUnits value sends "0.1". For BluetoothTXPower, "None" takes index 0, so
        // the value "3" sits at index 4. BluetoothTXPower is not persistent. Saved text is
        // compared with "Temp" directly, so value strings must stay as they are.
        options = new Option[] { new Option { name = Options.IgnoredSensorErrors.ToString(), 
            values = new System.Collections.Generic.List<string>{"None", "Heart Rate", "Skin Conductance", "Temp", "All"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("SensorErrorsEnabled", "Yes"),
                          new System.Collections.Generic.KeyValuePair<string, string>("OnlyBVPSensorErrorsDisabled", "Yes"),
                          new System.Collections.Generic.KeyValuePair<string, string>("OnlySCLSensorErrorsDisabled", "Yes"),
                          new System.Collections.Generic.KeyValuePair<string, string>("OnlyTemperatureSensorErrorsDisabled", "Yes"), //ignored for old devices
                          new System.Collections.Generic.KeyValuePair<string, string>("SensorErrorsEnabled", "No")
                        },
        defaultValue = "None"
      }
      , new Option { name = Options.RawTraceSaving.ToString(), 
            values = new System.Collections.Generic.List<string>{"On", "Off"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("RawTraceSavingEnabled", "Yes"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("RawTraceSavingEnabled", "No")
                        },
                        defaultValue = "Off"
      },  new Option { name = Options.SkinConductanceUnits.ToString(), 
            values = new System.Collections.Generic.List<string>{"uSiemens", "0.1 uSiemens (10 equals 1 uSiemens)"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("SkinConductanceUnits", "1"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("SkinConductanceUnits", "0.1")
                        },
                        defaultValue = "0.1 uSiemens (10 equals 1 uSiemens)"
      },
      new Option { name = Options.RawGSRUnits.ToString(), 
            values = new System.Collections.Generic.List<string>{"uSiemens", "Larger Range / No Units"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("RawSCLUnits", "Microsiemens"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("RawSCLUnits", "RawUnitless")
                        },
                        defaultValue = "uSiemens"
      },
      new Option { name = Options.HRSource.ToString(), 
            values = new System.Collections.Generic.List<string>{"Standard Beat Detection", "Legacy Beat Detection"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("HRSource", "Standard"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("HRSource", "Legacy")
                        },
                        defaultValue = "Standard Beat Detection"
      }, 
            new Option { name = Options.PPGLEDEmitterType.ToString(), 
            values = new System.Collections.Generic.List<string>{"Red", "Infrared"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDEmitterType", "Red"),
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDEmitterType", "Infrared"),
                        },
                        defaultValue = "Infrared"
      }, 
      new Option { name = Options.PPGLEDPower.ToString(), 
            values = new System.Collections.Generic.List<string>{"Auto", "30", "60", "90", "120", "150", "180", "210", "240"},
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "Auto"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "30"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "60"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "90"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "120"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "150"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "180"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "210"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("PPGLEDPower", "240"),                        
                        },
                        defaultValue = "Auto"
      },
      new Option { name = Options.BluetoothTXPower.ToString(), 
            values = new System.Collections.Generic.List<string>{"None", "0", "1", "2", "3", "4", "5", "6", "7" },
            commands =
                      new System.Collections.Generic.List<Option.Command>
                        {
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "None"),                         
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "0"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "1"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "2"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "3"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "4"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "5"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "6"),                        
                          new System.Collections.Generic.KeyValuePair<string, string>("BluetoothTXPower", "7"),                        
                        },
                        defaultValue = "None",
                        persistent = false
      }
    };
    }

    /// <summary>
    /// Handles only IgnoredSensorErrors. When SVClient reports "Temp" feedback available, a choice
    /// parked under key + "_Backup" is copied back to the main key and the list is left whole.
    /// Otherwise a saved "Temp" moves to the backup key, and the "Temp" value and its command are
    /// removed at the same index. Example: without Temp, both lists shrink from five to four, and
    /// "All" moves from index 4 to 3 together with its SensorErrorsEnabled=No command.
    /// </summary>
    private void RemoveUnavailableValuesAndCommands(Option option)
    {
        if (option.name != Options.IgnoredSensorErrors.ToString())
        {
            return;
        }

        // Same key format SetCurrentOptionValue writes, so the backup key is that key plus
        // "_Backup".
        var key = this.ToString() + "_" + option.name + option.namePostfix;

        // Without an SVClient nothing is known about sensors, so the option keeps all its values
        // and saved settings stay untouched.
        if (SVClient.instance == null)
        {
            return;
        }

        if (SVClient.instance.FeedbackClassAvailable("Temp")) //temp is available
        {
            // The null default makes a missing backup come back as null, which IsNullOrEmpty
            // treats like an empty one.
            var backup = UnityEngine.PlayerPrefs.GetString(key + "_Backup", null);
            if (string.IsNullOrEmpty(backup) == false)
            {
                //restore the previously saved value
                UnityEngine.PlayerPrefs.SetString(key, backup);
                UnityEngine.PlayerPrefs.Save();
            }
            // The backup key is left in place after restoring, and "Temp" stays in the list
            // because the sensor is present.
            return;
        }
        else
        {
            // Reads the saved choice, or defaultValue "None" when none is saved; only an exact
            // "Temp" is moved to the backup key, so it can be restored when Temp feedback is
            // available again.
            var entry = UnityEngine.PlayerPrefs.GetString(key, option.defaultValue);
            if (entry == "Temp")
            {
                UnityEngine.PlayerPrefs.DeleteKey(key);
                UnityEngine.PlayerPrefs.SetString(key + "_Backup", entry);
                UnityEngine.PlayerPrefs.Save();
            }
        }

        //remove the entry from the list if it exists
        int i;
        // Linear search by exact text; i ends equal to Count when "Temp" is absent, for example if
        // it was removed from this Option before.
        for (i = 0; i < option.values.Count; i++)
        {
            if (option.values[i] == "Temp")
            {
                break;
            }
        }

        if (i == option.values.Count)
        {
            return; //not found
        }

        // Removing from both lists at the same index keeps values[k] paired with commands[k] for
        // SetCurrentOptionValue.
        option.values.RemoveAt(i);
        option.commands.RemoveAt(i);
    }

    /// <summary>
    /// Override of the base hook, keyed on the option's name. It first prunes "Temp", then decides
    /// availability for the gated options, passing defaultValue and the computed flag to
    /// SetOptionAvailable. Options not named below, such as SkinConductanceUnits, get no
    /// SetOptionAvailable call here.
    /// </summary>
    protected override void BeforeLoadingSavedOption(Option option)
    {
        RemoveUnavailableValuesAndCommands(option);

        if (option.name == Options.RawGSRUnits.ToString())
        {
            // Starts false, so a missing client, missing SCL feedback, missing device or
            // unparsable firmware all leave RawGSRUnits unavailable.
            var optionAvailable = false;

            //SCL is avaialble
            if (SVClient.instance != null && SVClient.instance.FeedbackClassAvailable("SCL"))
            {
                //and device is greater than version 1
                IDevice scl = this.Device;
                int version;
                // FirmwareVersion must parse as a whole integer: "2" or "5" enable the option, "1"
                // fails the comparison, and "2.1" fails TryParse and keeps it off.
                if (scl != null && Int32.TryParse(scl.FirmwareVersion, out version) && version >= 2)
                {
                    optionAvailable = true;
                }
            }
            SetOptionAvailable(option, option.defaultValue, optionAvailable);
        }
        else if (option.name == Options.RawTraceSaving.ToString())
        {
            // Available only when SVClient.IsPioneerVersion is true; false when there is no
            // client.
            bool available = SVClient.instance != null && SVClient.instance.IsPioneerVersion;
            SetOptionAvailable(option, option.defaultValue, available);
        }
        else if (option.name == Options.HRSource.ToString())
        {
            // Available only when SVClient.IsPioneerPlusVersion is true; false when there is no
            // client.
            bool available = SVClient.instance != null && SVClient.instance.IsPioneerPlusVersion;
            SetOptionAvailable(option, option.defaultValue, available);
        }
        else if (option.name == Options.PPGLEDPower.ToString() || option.name == Options.PPGLEDEmitterType.ToString() || option.name == Options.BluetoothTXPower.ToString())
        {
            // These three share the static IsOptionAvailable, so the same rule applies here and
            // for callers that have no instance.
            SetOptionAvailable(option, option.defaultValue, IsOptionAvailable(option.name));
        }
    }

    /// <summary>
    /// For PPGLEDPower and PPGLEDEmitterType, it requires a "Temp" feedback class, a BioSignals
    /// device not connected over Bluetooth, and integer firmware of at least 3: "3" passes, "2"
    /// does not. BluetoothTXPower defers to SVClient.IsBioSignalsOneDevice, which receives null
    /// when no device is found. Every other name returns false, including IgnoredSensorErrors.
    /// </summary>
    static public bool IsOptionAvailable(string optionName)
    {
        if (optionName == Options.PPGLEDPower.ToString() || optionName == Options.PPGLEDEmitterType.ToString())
        {
            if (SVClient.instance != null && SVClient.instance.HasFeedbackClass("Temp"))
            {
                IDevice dev = SVClient.instance.FindDevice("BioSignals");
                int version;
                if (dev != null && SVClient.IsBluetoothDevice(dev) == false &&  Int32.TryParse(dev.FirmwareVersion, out version) && version >= 3)
                {
                    // three or later
                    return true;
                }
            }
        }
        else if (optionName == Options.BluetoothTXPower.ToString())
        {
            if (SVClient.instance != null)
            {
                return SVClient.IsBioSignalsOneDevice(SVClient.instance.FindDevice("BioSignals"));
            }
        }

        return false;
    }

    ////have to override because the options may not have been set yet 
    protected override IDevice Device
    {
        get
        {
            // Requires a non-null SVClient.instance; BeforeLoadingSavedOption reaches it only
            // after checking that.
            return SVClient.instance.FindDevice("BioSignals");
        }
    }

    /// <summary>
    /// Runtime type name used as the PlayerPrefs key prefix; with no namespace declared it is
    /// "BioSignalsOptions".
    /// </summary>
    override public string ToString()
    {
        return GetType().ToString();
    }

    /// <summary>
    /// Forwards to the device's BeginConfigurationOptionsGroup and does nothing when no device is
    /// found. Begin and End each look the device up separately, so a device that appears or
    /// vanishes between them receives only one half of the pair.
    /// </summary>
    public void BeginOptionsGroup()
    {
        var selectedDevice = Device;
        if (selectedDevice == null)
        {
            return;
        }
        selectedDevice.BeginConfigurationOptionsGroup();
    }

    /// <summary>
    /// Counterpart of BeginOptionsGroup, with the same silent no-op when the device is absent.
    /// </summary>
    public void EndOptionsGroup()
    {
        var selectedDevice = Device;
        if (selectedDevice == null)
        {
            return;
        }
        selectedDevice.EndConfigurationOptionsGroup();
    }

    /// <summary>
    /// Same steps as the simpler overrides, plus handling of the "_Backup" key that
    /// RemoveUnavailableValuesAndCommands uses. Options with persistent = false, such as
    /// BluetoothTXPower, are never written to PlayerPrefs here. Example: choosing "3" for
    /// BluetoothTXPower finds index 4 and sends BluetoothTXPower=3.
    /// </summary>
    public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
    {
        foreach (Option opt in this.options)
        {
            if (opt.name == optionName)
            {
                if (opt.values.Contains(value) == false)
                {
                    UnityEngine.Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
                    continue;
                }
                else if (opt.currentValue == value)
                {
                    continue;
                }

                int index = opt.values.FindIndex(x => x == value);
                UnityEngine.Debug.Assert(index >= 0);
                opt.currentValue = value; //change value
                if (opt.persistent)
                {
                    var key = this.ToString() + "_" + opt.name + opt.namePostfix;
                    // Deleting the backup lets a choice made with userInitiated set win over a
                    // parked "Temp"; otherwise RemoveUnavailableValuesAndCommands would copy the
                    // backup over this newer value once Temp feedback is available.
                    if (userInitiated) //if it was called by a GUI and not by the base class...
                    {
                        //we use this to allow the user to save their own preference even if a new sensor is later deteced or undetected
                        //this is a bit of a hack because the RemoveExcludedOption should be rewritten to consider the "backup" concept
                        UnityEngine.PlayerPrefs.DeleteKey(key + "_Backup");
                    }
                    UnityEngine.PlayerPrefs.SetString(key, opt.currentValue);
                    UnityEngine.PlayerPrefs.Save();
                }

                if (this.CanSendCommands == false)
                {
                    continue;
                }

                // Looks the device up directly rather than through Device; both use the name
                // "BioSignals".
                IDevice selectedDevice = SVClient.instance.FindDevice("BioSignals");  //only this device is supported
                if (selectedDevice == null)
                {
                    UnityEngine.Debug.LogWarning("BioSignals device not found");
                    continue;
                }
                if (index >= opt.commands.Count)
                {
                    UnityEngine.Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + index.ToString());
                    continue;
                }

                foreach (var kvp in opt.commands[index].Entries)
                {
                    selectedDevice.SetConfigurationOption(kvp.Key, kvp.Value);

                }

            }//if
        }//foreach
    }//SetCurrentOptionValue
}


/// <summary>
/// Sealed options for the "CygnetCombiSensor" device. Its group helpers and apply steps match
/// BioSignalsOptions, but no saved-option hook is overridden and no value is ever pruned.
/// </summary>
public sealed class CygnetCombiSensorOptions:DeviceOptions
{
  public enum Options
  {
    IgnoredSensorErrors,
    RawTraceSaving,
    HRSource
  }
  /// //Add ctor overload in derived classes to initialize default options
  public CygnetCombiSensorOptions(bool loadFromServer)
    : base(loadFromServer)
  {
      // Here one command may carry several entries: "Heart Rate" (index 1) is built from an array,
      // so OnlyBVPSensorErrorsDisabled=Yes and HeartRateSensorErrorsDisabled=Yes are both sent, in
      // that order. "Temp" always stays at index 3, since this class never prunes the lists.
      // HRSource is not persistent, so SetCurrentOptionValue does not write its choice to
      // PlayerPrefs.
      options = new[]{
            new Option{ name = Options.IgnoredSensorErrors.ToString(),
              values =  new[]{"None", "Heart Rate", "Skin Conductance", "Temp", "All"}.ToList(),
              commands =
                        new List<Option.Command>
                        {
                          new KeyValuePair<string, string>("SensorErrorsEnabled", "Yes"),
                          new []{ new KeyValuePair<string, string>("OnlyBVPSensorErrorsDisabled", "Yes"), new KeyValuePair<string, string>("HeartRateSensorErrorsDisabled", "Yes") }, //ignored for cygnet
                          new KeyValuePair<string, string>("OnlySCLSensorErrorsDisabled", "Yes"),
                          new KeyValuePair<string, string>("OnlyTemperatureSensorErrorsDisabled", "Yes"), //ignored for old devices
                          new KeyValuePair<string, string>("SensorErrorsEnabled", "No")
                        },
                        defaultValue = "None"
            },
            new Option
            {
              name = Options.RawTraceSaving.ToString(),
              values =  new[] { "On", "Off" }.ToList(),
              commands =
                        new List<Option.Command>
                        {
                          new KeyValuePair<string, string>("RawTraceSavingEnabled", "Yes"),                         
                          new KeyValuePair<string, string>("RawTraceSavingEnabled", "No")
                        },
                        defaultValue = "Off"
            }
            ,
            new Option
            {
              name = Options.HRSource.ToString(),
              values =  new[]{"Cygnet Beat Detection", "Alive Beat Detection"}.ToList(),
              commands =
                        new List<Option.Command>
                        {
                          new KeyValuePair<string, string>("HRSource", "CygnetBeatDetection"),                         
                          new KeyValuePair<string, string>("HRSource", "AliveBeatDetection")
                        },
                        defaultValue = "Cygnet Beat Detection",
                        persistent = false //we send on start up anyways so save interaction
            }            
           
            
  };
  }

  ////have to override because the options may not have been set yet 
  protected override IDevice Device
  {
    get
    {
      // Requires a non-null SVClient.instance.
      return SVClient.instance.FindDevice("CygnetCombiSensor");
    }
  }

  /// <summary>
  /// The runtime type name, "CygnetCombiSensorOptions", prefixes the PlayerPrefs keys; the class is
  /// sealed, so it cannot vary.
  /// </summary>
  override public string ToString()
  {
    return GetType().ToString();
  }

  /// <summary>
  /// Same behaviour as BioSignalsOptions.BeginOptionsGroup, for the Cygnet device; EndOptionsGroup
  /// does its own separate lookup.
  /// </summary>
  public void BeginOptionsGroup() 
  {
    var selectedDevice = Device;
    if (selectedDevice == null)
    {
      return;
    }
    selectedDevice.BeginConfigurationOptionsGroup();
  }
  
  public void EndOptionsGroup()
  {
    var selectedDevice = Device;
    if (selectedDevice == null)
    {
      return;
    }
    selectedDevice.EndConfigurationOptionsGroup();
  }

  /// <summary>
  /// Sends every entry of the chosen command, which is two SetConfigurationOption calls for "Heart
  /// Rate". userInitiated is ignored and no backup key is touched.
  /// </summary>
  public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
  {
    foreach (Option opt in this.options)
    {
      if (opt.name == optionName)
      {
        if (opt.values.Contains(value) == false)
        {
          UnityEngine.Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
          continue;
        }
        else if (opt.currentValue == value)
        {
          continue;
        }

        int index = opt.values.FindIndex(x => x == value);
        UnityEngine.Debug.Assert(index >= 0);
        opt.currentValue = value; //change value
        if (opt.persistent)
        {
          UnityEngine.PlayerPrefs.SetString(this.ToString() + "_" + opt.name + opt.namePostfix, opt.currentValue);
          UnityEngine.PlayerPrefs.Save();
        }

        if (this.CanSendCommands == false)
        {
          continue;
        }

        IDevice selectedDevice = SVClient.instance.FindDevice("CygnetCombiSensor");  //only this device is supported
        if (selectedDevice == null)
        {
          UnityEngine.Debug.LogWarning("CygnetCombiSensor device not found");
          continue;
        }
        if (index >= opt.commands.Count)
        {
          UnityEngine.Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + index.ToString());
          continue;
        }

        // Entries yields one pair for single-pair commands and two for the array-built one.
        foreach (var kvp in opt.commands[index].Entries)
        {
          selectedDevice.SetConfigurationOption(kvp.Key, kvp.Value);

        }

      }//if
    }//foreach
  }//SetCurrentOptionValue
}

 



/// <summary>
/// Sealed options for the "Iom2" device: sensor-error handling, always offered, and raw trace
/// saving, offered only with BVP feedback and IsPioneerVersion.
/// </summary>
public sealed class Iom2Options:DeviceOptions
{
  public enum Options
  {
    IgnoredSensorErrors,
    RawTraceSaving
  }
  /// //Add ctor overload in derived classes to initialize default options
  public Iom2Options(bool loadFromServer)
    : base(loadFromServer)
  {
      // "None" sends SensorErrorsEnabled=Yes and "Heart Rate" sends SensorErrorsEnabled=No;
      // RawTraceSaving "On" sends RawTraceSavingEnabled=Yes.
      options = new Option[]{
            new Option
            { 
                name = Options.IgnoredSensorErrors.ToString(),
              values = new[]{"None", "Heart Rate"}.ToList(),
              commands =
                        new List<Option.Command>
                        {
                          new KeyValuePair<string, string>("SensorErrorsEnabled", "Yes"),                         
                          new KeyValuePair<string, string>("SensorErrorsEnabled", "No")
                        },
                        defaultValue = "None"
            },
            new Option
            {
              name = Options.RawTraceSaving.ToString(),
              values =   new[]{ "On", "Off" }.ToList(),
              commands =
                        new List<Option.Command>
                        {
                          new KeyValuePair<string, string>("RawTraceSavingEnabled", "Yes"),                         
                          new KeyValuePair<string, string>("RawTraceSavingEnabled", "No")
                        },
                        defaultValue = "Off"
            }           
           
            
  };
  }

  ////have to override because the options may not have been set yet 
  protected override IDevice Device
  {
    get
    {
      return SVClient.instance.FindDevice("Iom2");
    }
  }

 

  protected override void BeforeLoadingSavedOption(Option option)
  {
    if (option.name == Options.RawTraceSaving.ToString())
    {
        // DeviceSensorType.BVP.ToString() yields the member name "BVP". The same three-part test
        // appears in IsOptionAvailable; change both together or the static answer and the
        // availability applied here will differ.
        bool nonEmWaveAvailable = SVClient.instance != null && SVClient.instance.FeedbackClassAvailable(DeviceSensorType.BVP.ToString()) && SVClient.instance.IsPioneerVersion;
        SetOptionAvailable(option, option.defaultValue, nonEmWaveAvailable);
    }
  }

  /// <summary>
  /// IgnoredSensorErrors is always available, RawTraceSaving uses the same test as
  /// BeforeLoadingSavedOption, and any other name returns false.
  /// </summary>
  static public bool IsOptionAvailable(string optionName)
  {
    if (optionName == Options.RawTraceSaving.ToString())
    {
        return SVClient.instance != null && SVClient.instance.FeedbackClassAvailable(DeviceSensorType.BVP.ToString()) && SVClient.instance.IsPioneerVersion;
    }
    else if (optionName == Options.IgnoredSensorErrors.ToString())
    {
        return  true;
    }

    return false;
  }

  override public string ToString()
  {
    return GetType().ToString();
  }

  /// <summary>
  /// Same steps as the other overrides, with "Iom2" as the target; userInitiated is not read.
  /// </summary>
  public override void SetCurrentOptionValue(string optionName, string value, bool userInitiated)
  {
    foreach (Option opt in this.options)
    {
      if (opt.name == optionName)
      {
        if (opt.values.Contains(value) == false)
        {
          UnityEngine.Debug.LogWarning("Wrong option value! Option:" + optionName + " Value: " + value);
          continue;
        }
        else if (opt.currentValue == value)
        {
          continue;
        }

        int index = opt.values.FindIndex(x => x == value);
        UnityEngine.Debug.Assert(index >= 0);
        opt.currentValue = value; //change value
        if (opt.persistent)
        {
          UnityEngine.PlayerPrefs.SetString(this.ToString() + "_" + opt.name + opt.namePostfix, opt.currentValue);
          UnityEngine.PlayerPrefs.Save();
        }

        if (this.CanSendCommands == false)
        {
          continue;
        }

        IDevice selectedDevice = SVClient.instance.FindDevice("Iom2");  //only this device is supported
        if (selectedDevice == null)
        {
          UnityEngine.Debug.LogWarning("iom2 device not found");
          continue;
        }
        if (index >= opt.commands.Count)
        {
          UnityEngine.Debug.LogWarning("Wrong option index. Option: " + optionName + " OptionIndex:" + index.ToString());
          continue;
        }

        foreach (var kvp in opt.commands[index].Entries)
        {
          selectedDevice.SetConfigurationOption(kvp.Key, kvp.Value);

        }

      }//if
    }//foreach
  }//SetCurrentOptionValue
}
