/*
 * Looks up a device's sensors by DeviceTargetSensorType.
 */
namespace TeldeTix.Biofeedback
{
    public interface IDeviceSensors
    {
        IDeviceSensor this[DeviceTargetSensorType sensorType] { get; }
    }
}
