/*
 * Three settings for when sensor errors are enabled: when applicable, always, or never.
 */
namespace TeldeTix.Biofeedback.DeviceSensorConfigurationOptions
{
    public enum SensorErrorsEnabled
    {
        WhenApplicable,
        Always,
        Never
    }
}
