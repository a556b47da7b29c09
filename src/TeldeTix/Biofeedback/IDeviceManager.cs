/*
 * Registry of devices reachable by name or by index below DeviceCount, plus a generic device.
 */
namespace TeldeTix.Biofeedback
{
    public interface IDeviceManager : IFeedbackClassRegistry
    {
        IDevice GenericDevice { get; }

        int DeviceCount { get; }

        bool DeviceExists(IDevice device);
        IDevice FindDevice(string deviceName);
        IDevice GetDeviceAt(int index);
    }
}
