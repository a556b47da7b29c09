/*
 * Defines the live biofeedback device contract, along with the enums and delegates it relies on. A
 * device exposes sensors looked up by DeviceTargetSensorType. Each sensor holds one-based numbered
 * channels, and changes to a channel's DeviceSensorStatus are reported with the previous status.
 * Measurement data leaves through data channels fetched by measurement id, and through both
 * device-wide and per-measurement update events. Calibration is driven per feedback name through
 * starting and target levels, and configuration options are set either as strings or as
 * DynamicProperty values.
 */
using System.Collections.Generic;
using TeldeTix.Data;

namespace TeldeTix.Biofeedback
{
    /// <summary>
    /// Sensor kinds; the playback data provider reports these for each recorded measurement id.
    /// </summary>
    public enum DeviceSensorType
    {
        BVP,
        SCL,
        Temperature,
        EMG,
        ECG,
        HeartRate,
        Respiration,
        RespirationSecondary,
        EMGSecondary,
        SpO2
    };

    /// <summary>
    /// None is the first member, so it is also the enum's default value.
    /// </summary>
    public enum DeviceErrorKind
    {
        None,

        // The device cannot receive data until the error condition is cleared
        PausingError,

        // Occasional errors which are reported via the error icon flashing
        NonPausingError,
    };

    /// <summary>
    /// Only the previous status is passed, so handlers read the channel's Status for the new one.
    /// </summary>
    public delegate void DeviceSensorChannelStatusChangedDelegate(IDevice device,
                                                                  IDeviceSensor deviceSensor,
                                                                  IDeviceSensorChannel deviceSensorChannel,
                                                                  DeviceSensorStatus oldStatus);

    /// <summary>
    /// Both the replaced and the new option are passed, with a CallerId that can be compared
    /// against the one returned by the set call.
    /// </summary>
    public delegate void DeviceSensorConfigurationOptionChangedDelegate(IDevice device,
                                                                        IDeviceSensor deviceSensor,
                                                                        DynamicProperty oldConfigurationOption,
                                                                        DynamicProperty newConfigurationOption,
                                                                        CallerId callerId);

    /// <summary>
    /// SensorWanted is the only hint kind that AcquireHint can be given.
    /// </summary>
    public enum DeviceSensorHint
    {
        SensorWanted
    }

    public enum DeviceSensorStatus
    {
        Unknown,
        Disconnected,
        Connected_ErrorReadingData,
        Connected_Calibrating,
        Connected_ReadingData
    }

    public delegate void DeviceStatusExtraUpdatedDelegate(IDevice device,
                                                          string extra);

    public interface IDevice
    {
        string Name { get; }
        string UserFriendlyName { get; }
        DeviceErrorKind LastErrorKind { get; }
        string LastErrorMessage { get; }

        IDeviceStatusExtras StatusExtras { get; }

        event DataChannelUpdatedDelegate DataChannelUpdated;
        event SpectralDataChannelUpdatedDelegate SpectralDataChannelUpdated;

        IDeviceSensors Sensor { get; }

        /// <summary>
        /// Per-measurement event sources, for subscribing to one measurement id rather than to the
        /// device-wide events.
        /// </summary>
        IDeviceScalarDataChannelEvents ScalarDataChannelEvents { get; }
        IDeviceSpectralDataChannelEvents SpectralDataChannelEvents { get; }

        string ConnectionString { get; }

        // SPEC aug-16-2020-1: "time" property
        float Time { get; }

        event DeviceConnectionStringChangedDelegate ConnectionStringChanged;
        event DeviceSensorConfigurationOptionChangedDelegate SensorConfigurationOptionChanged;

        // get firmware version, constant
        string FirmwareVersion { get; }

        IMeasurementRegistry MeasurementRegistry { get; }

        void SetTargetLevel(string feedback, float targetLevel, CalibrationMode calibrationMode);

        void SetStartingLevel(string feedback, float startingLevel, CalibrationMode calibrationMode);

        /// <summary>
        /// Try pattern: the bool tells whether a level came back for that feedback name.
        /// </summary>
        bool TryGetTargetLevel(string feedback, out float targetLevel);

        bool TryGetStartingLevel(string feedback, out float startingLevel);

        void Recalibrate(string feedback, CalibrationMode calibrationMode);

        void RecalibrateStartingLevel(string feedback, CalibrationMode calibrationMode);

        void RecalibrateTargetLevel(string feedback, CalibrationMode calibrationMode);

        /// <summary>
        /// Each Join has a matching Leave for the same level and feedback name.
        /// </summary>
        void JoinStartingLevelLockGroup(string feedback);

        void JoinTargetLevelLockGroup(string feedback);

        void LeaveStartingLevelLockGroup(string feedback);

        void LeaveTargetLevelLockGroup(string feedback);

        void EnableAutoRecalibrate(string feedback);

        void DisableAutoRecalibrate(string feedback);

        /// <summary>
        /// Measurement ids here are the same kind that MeasurementRegistry.FindMeasurement accepts.
        /// </summary>
        IDataChannel GetDataChannel(string measurementId);
        ISpectralDataChannel GetSpectralDataChannel(string measurementId);

        void TryRestart();

        /// <summary>
        /// Gets the config option.
        /// </summary>
        /// <returns>The config option.</returns>
        /// <param name="optionName">Option name.</param>
        string GetConfigurationOption(string optionName);

        /// <summary>
        /// Begin and End bracket a group of option changes.
        /// </summary>
        void BeginConfigurationOptionsGroup();

        void EndConfigurationOptionsGroup();

        void SetConfigurationOption(string optionName,
                                    string optionValue);

        void ExecuteCommand(string commandName, IDictionary<string, string> commandArgs = null);

        /// <summary>
        /// Returns a CallerId, the same type that SensorConfigurationOptionChanged reports.
        /// </summary>
        CallerId SetAnySensorConfigurationOption(DynamicProperty option);
    }
}
