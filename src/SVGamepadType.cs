/*
 * Keeps the selected gamepad layout and the detection mode in static fields. Each is loaded lazily
 * from PlayerPrefs on first read and written back when it changes. In automatic mode,
 * DetectGamepad joins the connected joystick names into one lowercase string and picks a layout by
 * substring match, storing it through the GamepadType setter. Switching the mode to automatic
 * clears the cached layout so it is resolved again.
 */
using UnityEngine;

public static class SVGamepadType
{
	public enum GamepadTypeEnum
	{
		None = -1,
		LogitechXInput,
		LogitechDInput,
		Xbox,
		Xbox360,
		Generic,
		ThrustmasterWheel,
		LogitechDrivingForceRacingWheel,
		COUNT,
	}

	/// <summary>
	/// In automatic mode an unresolved layout defaults to LogitechXInput in memory only. In manual
	/// mode the stored pref is read, and a missing or out-of-range value is replaced by
	/// LogitechXInput through the setter, which also saves it.
	/// </summary>
	public static GamepadTypeEnum  GamepadType
	{
		get
		{

			if (gamepadType == GamepadTypeEnum.None)
			{
				if (DetectingMode == GamepadDetectingMode.Automatic)
				{
					gamepadType = GamepadTypeEnum.LogitechXInput;
				}
				else
				{
					if (PlayerPrefs.HasKey(gamepadTypePrefName))
					{
						int typeIDFromPrefs = PlayerPrefs.GetInt(gamepadTypePrefName);
						if (typeIDFromPrefs < 0 || typeIDFromPrefs > (int)GamepadTypeEnum.COUNT)
						{
							GamepadType = GamepadTypeEnum.LogitechXInput;
						}
						else
						{
							gamepadType = (GamepadTypeEnum)typeIDFromPrefs;
						}
					}
					else
					{
						GamepadType = GamepadTypeEnum.LogitechXInput;
					}
				}
			}
			return gamepadType;
		}

		set
		{
			// Writes and saves PlayerPrefs only on an actual change, so assigning the same layout
			// again does not touch storage.
			if (gamepadType != value)
			{
				gamepadType = value;
				PlayerPrefs.SetInt(gamepadTypePrefName, (int)gamepadType);
				PlayerPrefs.Save();
			}
		}
	}

	public enum GamepadDetectingMode
	{
		None = -1,
		Automatic,
		Manual,
        COUNT,
	}

	private static readonly string gamepadTypePrefName = "GamepadType";
	private static readonly string detectingModePrefName = "GamepadDetectingMode";	

	/// <summary>
	/// None marks a value not yet loaded; each getter fills its field from PlayerPrefs on the first
	/// read.
	/// </summary>
	static private GamepadTypeEnum gamepadType = GamepadTypeEnum.None;
    static private GamepadDetectingMode detectingMode = GamepadDetectingMode.None;

    public static GamepadDetectingMode DetectingMode
    {
        get
        {
            if (detectingMode == GamepadDetectingMode.None)
            {
                if (PlayerPrefs.HasKey(detectingModePrefName))
                {
					int modeFromPrefs = PlayerPrefs.GetInt(detectingModePrefName);
					if (modeFromPrefs < 0 || modeFromPrefs > (int)GamepadDetectingMode.COUNT)
					{
						DetectingMode = GamepadDetectingMode.Automatic;
					}
					else
					{
						detectingMode = (GamepadDetectingMode)modeFromPrefs;
					}
                }
                else
                {
                    DetectingMode = GamepadDetectingMode.Automatic;
                }
            }
            return detectingMode;
        }


        set
        {

            if (detectingMode != value)
            {
                detectingMode = value;
                // Clearing the cached layout makes the next GamepadType read fall back to the
                // automatic default instead of keeping the layout chosen manually.
                if (value == GamepadDetectingMode.Automatic)
                {
                    gamepadType = GamepadTypeEnum.None;
                }
                PlayerPrefs.SetInt(detectingModePrefName, (int)detectingMode);
                PlayerPrefs.Save();
            }
        }
    }

	public static void DetectGamepad()
	{
		if (DetectingMode == GamepadDetectingMode.Automatic)
		{
			string[] joystickNames = Input.GetJoystickNames();

			// Joining all names lets one Contains call test every connected device, and
			// lowercasing makes the match case-insensitive.
			string joysticksString = "";
			foreach (string name in joystickNames)
			{
				joysticksString += name + " ";
			}
			joysticksString = joysticksString.ToLower();

			// Specific patterns are tested before broader ones: "Xbox 360 Controller" becomes
			// "xbox 360 controller " and matches Xbox360 before the plain "xbox" test.
			if (joysticksString.Contains("logitech dual action") || joysticksString.Contains("rumblepad"))
			{
				GamepadType = GamepadTypeEnum.LogitechDInput;
			}
			else if (joysticksString.Contains("xbox 360"))
			{
				GamepadType = GamepadTypeEnum.Xbox360;
			}
			else if (joysticksString.Contains("xbox"))
			{
				GamepadType = GamepadTypeEnum.Xbox;
			}
			else if (joysticksString.Contains("logitech") || joysticksString.Contains("f310") || joysticksString.Contains("f510") || joysticksString.Contains("f710"))
			{
				GamepadType = GamepadTypeEnum.LogitechXInput;
			}
			else if (joysticksString.Contains("thrustmaster"))
			{
				GamepadType = GamepadTypeEnum.ThrustmasterWheel;
			}
			else if (joysticksString.Contains("driving force"))
			{
				GamepadType = GamepadTypeEnum.LogitechDrivingForceRacingWheel;
			}
			else
			{
				// Any unmatched name list, including none connected (an empty string), falls
				// through to Generic.
				GamepadType = GamepadTypeEnum.Generic;
			}
			Debug.Log("Joysticks: " + joysticksString + " matched to configuration: " + GamepadType);
		}
	}
}
