/*
 * Tells whether the device manager can find a device under the given name.
 */
using UnityEngine;

namespace TeldeTix.Biofeedback.Extensions
{
    public static class DeviceManagerExtensions
    {
        public static bool DeviceExists(this IDeviceManager deviceManager, string deviceName)
        {
            return deviceManager.FindDevice(deviceName) != null;
        }
    }
}
