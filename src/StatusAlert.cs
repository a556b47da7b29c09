/*
 * Holds application status as static state from several sources: an "Alive Online" service, a
 * licensed feature, the movement error alert, a device, and the session pause flag. It folds these
 * sources into one prioritized result. Reporters call SetDeviceStatus, SetLicenseStatus and the
 * session setters. Readers call GetStatus and its sibling getters, which rerun GetFullStatus and
 * use StatusIgnoreFlags to skip chosen sources. A device report clears stored Alive Online and
 * license errors, and an OK report from either of those clears the device status.
 * GetStatusAsPausing reduces codes to -1 or 1 for pause decisions.
 */
using TeldeTix;
using System;
using UnityEngine;

/**
 * Tracks the connection status of an EmWave Online, EmFaceOnline, or ESense Online device.
 */
public static class StatusAlert
{
    /// <summary>
    /// Each bit makes GetFullStatus skip one source. IgnoreAll sets every bit, so only the final OK
    /// result can be returned.
    /// </summary>
    [Flags]
    public enum StatusIgnoreFlags
    {
        None = 0,
        IgnoreSession = 1 << 0,
        IgnoreAliveOnlineError = 1 << 1,
        IgnoreLicenseStatus = 1 << 2,
        IgnoreMovementError = 1 << 3,
        IgnoreDevice = 1 << 4,
        IgnoreAll = ~0,
    }

    private struct GetStatusResult {
        public int statusCode;
        public string statusDevice;
        public string statusDescription;
        public StatusIgnoreFlags statusIgnoreMask;
    };

    private const string AliveOnlineDeviceString = "Alive Online";

    private static string deviceString = "";
    private static string deviceStatusString = "";
	/// <summary>
	/// Starts at -2 rather than 1, so until the first device report GetStatus returns -2 unless a
	/// higher-priority source has an error.
	/// </summary>
	private static int deviceStatus = -2;

    private static int aliveOnlineStatus = 1;
    private static string aliveOnlineStatusString = "";

    private static int licenseStatus = 1;
    private static string licenseFeatureName = "";
    private static string licenseStatusString = "";

    private static bool isFromFingerSensors = false;
    private static bool isFromGP8Sensors = false;

    private static bool sessionPaused = false;
    private static bool sessionStarted = false;

    public static void SetSessionStarted(bool started) {
        Debug.Log("SessionStarted: " + started.ToString());
        sessionStarted = started;
    }

    public static bool GetSessionStarted() {
        return sessionStarted;
    }

    public static void SetSessionPaused(bool paused) {
        Debug.Log("SessionPaused: " + paused.ToString());
        sessionPaused = paused;
    }

    public static bool GetSessionPaused() {
        return sessionPaused;
    }

    /**
     * Return a structure containing a composite of the current error status if any.
     *
     * @param flags Flags indicating which error states to ignore.
     */
    private static GetStatusResult GetFullStatus(StatusIgnoreFlags flags) {

        // (flags | X) != flags is true only when bit X is clear, that is, when the source is not
        // ignored. Checks run in this order: Alive Online, license, movement alert, device codes
        // other than 1 and -4, session pause, device code -4, then OK. The first hit wins. Its
        // mask has every bit set except its own; for example, a license error yields
        // ~IgnoreLicenseStatus.
        if ((flags | StatusIgnoreFlags.IgnoreAliveOnlineError) != flags &&
            HasAliveOnlineError()) {
            return new GetStatusResult {
				statusCode = aliveOnlineStatus,
                statusDevice = AliveOnlineDeviceString,
                statusDescription = aliveOnlineStatusString,
                statusIgnoreMask = ~(StatusIgnoreFlags.IgnoreAliveOnlineError),
			};
        }

        if ((flags | StatusIgnoreFlags.IgnoreLicenseStatus) != flags &&
            HasLicenseStatus()) {
            return new GetStatusResult {
				statusCode = licenseStatus,
                statusDevice = licenseFeatureName,
                statusDescription = licenseStatusString,
                statusIgnoreMask = ~(StatusIgnoreFlags.IgnoreLicenseStatus),
			};
        }

		if ((flags | StatusIgnoreFlags.IgnoreMovementError) != flags &&
            MovementErrorAlert.IsShown) {
            return new GetStatusResult {
				statusCode = -1,
				statusDevice = "",
                statusDescription = MovementErrorAlert.Message,
                statusIgnoreMask = ~(StatusIgnoreFlags.IgnoreMovementError),
			};
        }

        // Device code 1 counts as OK here, and -4 is deferred to the later check.
        if ((flags | StatusIgnoreFlags.IgnoreDevice) != flags
            && deviceStatus != 1 && deviceStatus != -4) {
            return new GetStatusResult {
                statusCode = deviceStatus,
                statusDevice = deviceString,
                statusDescription = deviceStatusString,
                statusIgnoreMask = ~(StatusIgnoreFlags.IgnoreDevice),
            };
        }

		if ((flags | StatusIgnoreFlags.IgnoreSession) != flags
            && sessionPaused) {
            return new GetStatusResult {
                statusCode = -1,
                statusDevice = "Session Status",
                statusDescription = "Session Paused",
                statusIgnoreMask = ~(StatusIgnoreFlags.IgnoreSession),
            };
        }

        // we want to check device disconnect after all other errors.
        if ((flags | StatusIgnoreFlags.IgnoreDevice) != flags
            && deviceStatus == -4) {
            return new GetStatusResult {
                statusCode = deviceStatus,
                statusDevice = deviceString,
                statusDescription = deviceStatusString,
                statusIgnoreMask = ~(StatusIgnoreFlags.IgnoreDevice),
            };
        }

        // finally, return an ok status.
        return new GetStatusResult {
            statusCode = 1,
            statusDevice = "",
            statusDescription = "",
            statusIgnoreMask = StatusIgnoreFlags.IgnoreAll,
        };
    }

    /// <summary>
    /// Each of these getters runs GetFullStatus anew and returns one field of the result.
    /// </summary>
    public static int GetStatus(StatusIgnoreFlags flags = StatusIgnoreFlags.None) {
        return GetFullStatus(flags).statusCode;
    }

    public static string GetDeviceString(StatusIgnoreFlags flags = StatusIgnoreFlags.None) {
        return GetFullStatus(flags).statusDevice;
    }

    public static string GetStatusString(StatusIgnoreFlags flags = StatusIgnoreFlags.None) {
        return GetFullStatus(flags).statusDescription;
    }

    public static StatusIgnoreFlags GetStatusIgnoreMask(StatusIgnoreFlags flags = StatusIgnoreFlags.None) {
        return GetFullStatus(flags).statusIgnoreMask;
    }

    /// <summary>
    /// Worked mapping: -2 becomes -1, -1 stays -1, and 1, -4 or any other code becomes 1, so a -4
    /// device status never counts as pausing.
    /// </summary>
    public static int GetStatusAsPausing(StatusIgnoreFlags flags = StatusIgnoreFlags.None)
    {
        int statusCode = GetStatus(flags);
        switch (statusCode) {
            case -2:
                statusCode = -1;
                break;

            case -1:
                break;

        default:
                statusCode = 1;
                break;
        }
        return statusCode;
    }

    /// <summary>
    /// The first call requires that no source other than the session maps to -1. The second call,
    /// using ~IgnoreSession, runs only the session check and returns -1 exactly when sessionPaused
    /// is true.
    /// </summary>
    public static bool IsSessionStatus() {
        return (GetStatusAsPausing(StatusIgnoreFlags.IgnoreSession) == 1)
            && (GetStatusAsPausing(~StatusIgnoreFlags.IgnoreSession) == -1);
    }

    /// <summary>
    /// The two checks run in sequence. "MiriZa" becomes "Finger Sensor Error", which then fails the
    /// second check and clears the GP8 flag. "GP8 Amp" fails the first check, so the finger flag is
    /// cleared. Any other name is stored as given, and both flags are cleared.
    /// </summary>
    private static void SetDeviceString(string _deviceString) {
        deviceString = _deviceString;
        if (deviceString == "MiriZa") {
            deviceString = "Finger Sensor Error";
            isFromFingerSensors = true;
        } else {
            isFromFingerSensors = false;
        }

        if (deviceString == "GP8 Amp") {
            deviceString = "GP8 Amp Error";
            isFromGP8Sensors = true;
        } else {
            isFromGP8Sensors = false;
        }
    }

    /// <summary>
    /// Passes only when no other source is pausing, the device status is -1 or -2 (only device
    /// checks run under ~IgnoreDevice), and the last device name was "MiriZa". A device status of
    /// -4 maps to 1 and fails.
    /// </summary>
    public static bool IsFromFingerSensors() {
        return (GetStatusAsPausing(StatusIgnoreFlags.IgnoreSession | StatusIgnoreFlags.IgnoreDevice) == 1)
            && (GetStatusAsPausing(~StatusIgnoreFlags.IgnoreDevice) == -1)
            && isFromFingerSensors;
    }

    public static bool IsFromGP8Sensors() {
        return (GetStatusAsPausing(StatusIgnoreFlags.IgnoreSession | StatusIgnoreFlags.IgnoreDevice) == 1)
            && (GetStatusAsPausing(~StatusIgnoreFlags.IgnoreDevice) == -1)
            && isFromGP8Sensors;
    }

    /**
     * Set the status of the Alive Online service or of a device.
     *
     * @param status The status code; 1 is OK.
     * @param deviceString The name of the device reporting the status.
     * @param descriptionString A description of the status.
     */

    public static void SetDeviceStatus(int status, string deviceString, string descriptionString) {

        // The Alive Online name is matched case-insensitively; any other name is treated as a
        // device.
        if (string.Equals(deviceString, AliveOnlineDeviceString, StringComparison.OrdinalIgnoreCase))
        {
            aliveOnlineStatus = status;
            aliveOnlineStatusString = descriptionString;

            // Alive Online going OK clears license and device status; an Alive Online error leaves
            // them stored.
            if (!HasAliveOnlineError())
            {
                ClearLicenseStatus();
                ClearDeviceStatus();
            }
        }
        else
        {
            SetDeviceString(deviceString);
            deviceStatusString = descriptionString;
            deviceStatus = status;

            // Every device report clears Alive Online and license errors, whatever its own status.
            ClearAliveOnlineError();
            ClearLicenseStatus();
        }
    }

    private static void ClearAliveOnlineError()
    {
        aliveOnlineStatus = 1;
        aliveOnlineStatusString = "";

    }
    private static void ClearLicenseStatus()
    {
        licenseStatus = 1;
        licenseStatusString = "";
    }
    private static void ClearDeviceStatus()
    {
		deviceStatus = 1;
        deviceStatusString = "";
    }

    public static void SetLicenseStatus(int status, string featureName, string descriptionString) {
        licenseStatus = status;
        licenseFeatureName = featureName;
        licenseStatusString = descriptionString;

        // The feature name is kept even on OK, but GetFullStatus reads it only while licenseStatus
        // is not 1.
        if (!HasLicenseStatus())
        {
            ClearAliveOnlineError();
            ClearDeviceStatus();
        }
    }

    public static bool HasAliveOnlineError()
    {
        // Only 1 means OK; any other value, including 0, is an error.
        return aliveOnlineStatus != 1;
    }
    public static bool HasLicenseStatus()
    {
        return licenseStatus != 1;
    }
}
