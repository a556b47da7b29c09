/*
 * A named string status value that raises Updated when it changes.
 */
namespace TeldeTix.Biofeedback
{
    public interface IDeviceStatusExtra
    {
        event DeviceStatusExtraUpdatedDelegate Updated;

        string Name { get; }
        string Value { get; }
    }
}
