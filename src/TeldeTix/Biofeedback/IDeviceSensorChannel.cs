/*
 * One numbered sensor channel with a status; AcquireHint returns a hint object that offers
 * Release.
 */
namespace TeldeTix.Biofeedback
{
    public interface IDeviceSensorChannel
    {
        event DeviceSensorChannelStatusChangedDelegate StatusChanged;

        DeviceSensorStatus Status { get; }

        OneBasedFeedbackChannelNumber Number { get; }

        IDeviceSensorHint AcquireHint(DeviceSensorHint hintType);
    }
}
