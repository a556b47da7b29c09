/*
 * Handle returned by AcquireHint, naming its sensor type, channel and hint kind; Release ends it.
 */
namespace TeldeTix.Biofeedback
{
    public interface IDeviceSensorHint
    {
        void Release();

        DeviceTargetSensorType SensorType { get; }
        DeviceSensorHint HintType { get; }

        OneBasedFeedbackChannelNumber ChannelNumber { get; }
    }
}
