/*
 * One sensor on a device. It reads and sets DynamicProperty options, raising
 * ConfigurationOptionChanged, and exposes numbered channels whose status changes it also reports.
 */
namespace TeldeTix.Biofeedback
{
    public interface IDeviceSensor
    {
        event DeviceSensorConfigurationOptionChangedDelegate ConfigurationOptionChanged;
        event DeviceSensorChannelStatusChangedDelegate StatusChanged;

        CallerId SetConfigurationOption(DynamicProperty option);

        DynamicProperty GetConfigurationOption(string optionName);

        DeviceTargetSensorType SensorType { get; }
        IDeviceSensorChannels Channel { get; }
    }
}
