/*
 * Describes a biofeedback measurement's metadata and equality, a plain struct for supplying that
 * metadata, and a simulated measurement that also presents itself as a device, data channel,
 * measurement registry and ITemporal. The simulated measurement wraps a real device and registry:
 * nearly every device and registry member, event subscriptions included, is forwarded to them,
 * while lookups by its own id return itself and enumeration appends it to the registry's contents.
 * Its data value, color and timing properties are stored locally rather than forwarded.
 */
#nullable enable

using UnityEngine;

using TeldeTix.Collections;
using TeldeTix.Data;
using TeldeTix.Extensions;

namespace TeldeTix.Biofeedback
{
    /// <summary>
    /// Metadata lives in protected fields for subclasses to fill; equality and hashing read the
    /// virtual properties, not the fields, so a subclass override changes what they compare.
    /// </summary>
    public class Measurement : System.IEquatable<Measurement>
    {
        /// <summary>
        /// Never null: it starts as Empty and SetSensorTypes substitutes Empty for null, so
        /// SensorTypes can be enumerated without a check.
        /// </summary>
        ReadOnlyCollectionView<DeviceSensorType> sensorTypes
            = ReadOnlyCollectionView<DeviceSensorType>.Empty;

        protected string? id;
        protected string? name;
        protected string? units;
        protected string? shortUnits;
        protected Math.Range range;
        protected bool isSpectral;
        protected bool isActual;
        protected bool reverseRange;

        /// <summary>
        /// The ! only silences the nullable warning; Id is null until a subclass assigns id, and
        /// Equals and GetHashCode both call methods on it, so they need it set first.
        /// </summary>
        public string Id
        {
            get { return id!; }
        }

        public virtual string? Name
        {
            get { return name; }
        }

        /// <summary>
        /// Units and ShortUnits map null to an empty string, so equality treats a missing unit like
        /// an empty one and can call Equals on them directly.
        /// </summary>
        public virtual string Units
        {
            get { return units ?? string.Empty; }
        }

        public virtual string ShortUnits
        {
            get { return shortUnits ?? string.Empty; }
        }

        public virtual Math.Range Range
        {
            get { return range; }
        }

        public virtual bool ReverseRange
        {
            get { return reverseRange; }
        }

        public virtual bool IsSpectral
        {
            get { return isSpectral; }
        }

        public virtual bool IsActual
        {
            get { return isActual; }
        }

        public virtual IReadOnlyCollection<DeviceSensorType> SensorTypes
        {
            get { return sensorTypes; }
        }

        /// <summary>
        /// Null gives false, the same instance gives true, and anything that is not a Measurement
        /// becomes null through as and is rejected by the typed overload.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj != null && (ReferenceEquals(this, obj) || Equals(obj as Measurement));
        }

        /// <summary>
        /// Compares every metadata property except SensorTypes, so measurements with different
        /// sensor types still count as equal. Id, Units and ShortUnits use ordinal string Equals;
        /// Name goes through the static string.Equals so two null names match.
        /// </summary>
        public bool Equals(Measurement? m)
        {
            return m == null ? false : (ReferenceEquals(this, m) ||
                (Id.Equals(m.Id) && string.Equals(Name, m.Name) && Units.Equals(m.Units) &&
                 ShortUnits.Equals(m.ShortUnits) && Range.Equals(m.Range) &&
                 IsSpectral == m.IsSpectral && IsActual == m.IsActual &&
                 ReverseRange == m.ReverseRange));
        }

        /// <summary>
        /// XORs the properties Equals compares, so equal measurements hash alike. Each flag
        /// contributes 1, so two set flags cancel: IsSpectral and IsActual both true give 1 ^ 1 =
        /// 0, the same as both false.
        /// </summary>
        public override int GetHashCode()
        {
            return (Id     .GetHashCode() ^
                    (Name?.GetHashCode() ?? 0) ^
                    Units  .GetHashCode() ^
                    ShortUnits.GetHashCode() ^
                    Range         .GetHashCode() ^
                    (IsSpectral   ? 1 : 0) ^
                    (IsActual     ? 1 : 0) ^
                    (ReverseRange ? 1 : 0));
        }

        /// <summary>
        /// Subclasses call this to attach sensor types; null resets to the shared Empty view.
        /// </summary>
        protected void SetSensorTypes(ReadOnlyCollectionView<DeviceSensorType>? newSensorTypes)
        {
            sensorTypes = newSensorTypes ?? ReadOnlyCollectionView<DeviceSensorType>.Empty;
        }

        protected ReadOnlyCollectionView<DeviceSensorType> GetSensorTypes()
        {
            return sensorTypes;
        }
    }

    /// <summary>
    /// Constructor input for SimulatedMeasurement; it carries no IsActual or ReverseRange, so the
    /// constructor forces IsActual true and leaves ReverseRange false.
    /// </summary>
    public struct MeasurementInfo
    {
        public string? Id         { get; set; }
        public string? Name       { get; set; }
        public string? Units      { get; set; }
        public string? ShortUnits { get; set; }
        public Math.Range Range   { get; set; }
        public bool IsSpectral    { get; set; }
    }

    /// <summary>
    /// Holds one measurement id of its own and delegates everything else to the wrapped device and
    /// registry, so code reaching it through any of these interfaces sees the real device plus this
    /// extra measurement.
    /// </summary>
    public class SimulatedMeasurement : Measurement, IDevice, IDataChannel, IMeasurementRegistry, ITemporal
    {
        /// <summary>
        /// Both are set once in the constructor and are non-null from then on; every forwarding
        /// member depends on that.
        /// </summary>
        private IMeasurementRegistry measurementRegistry;
        private IDevice device;

        public SimulatedMeasurement(IMeasurementRegistry measurementRegistry, IDevice device,
                                    MeasurementInfo measurementInfo)
        {
            // An empty or null id is rejected first, then a null registry, then a null device,
            // each throwing before any field is assigned; sensorTypes is never set here, so
            // SensorTypes stays Empty.
            if (string.IsNullOrEmpty(measurementInfo.Id))
            {
                throw new System.ArgumentException("Measurement ID is not specified");
            }

            if (measurementRegistry == null)
            {
                throw new System.NullReferenceException("Measurement registry is null");
            }

            if (device == null)
            {
                throw new System.NullReferenceException("Device is null");
            }

            id         = measurementInfo.Id;
            name       = measurementInfo.Name;
            units      = measurementInfo.Units;
            shortUnits = measurementInfo.ShortUnits;
            range      = measurementInfo.Range;
            isSpectral = measurementInfo.IsSpectral;
            // A simulated measurement always reports itself as actual.
            isActual   = true;

            this.measurementRegistry = measurementRegistry;
            this.device = device;
        }

        #region IDevice interface

        /// <summary>
        /// Explicit so that Name on the class keeps returning the measurement name while callers
        /// holding an IDevice get the wrapped device's name.
        /// </summary>
        string? IDevice.Name
        {
            get { return device.Name; }
        }

        public string? UserFriendlyName
        {
            get { return device.UserFriendlyName; }
        }

        public DeviceErrorKind LastErrorKind
        {
            get { return device.LastErrorKind; }
        }

        public string? LastErrorMessage
        {
            get { return device.LastErrorMessage; }
        }

        public string? ConnectionString
        {
            get { return device.ConnectionString; }
        }

        public string? FirmwareVersion
        {
            get { return device.FirmwareVersion; }
        }

        public void SetStartingLevel(string feedback, float startingLevel, CalibrationMode calibrationMode)
        {
            device.SetStartingLevel(feedback, startingLevel, calibrationMode);
        }

        public void SetTargetLevel(string feedback, float targetLevel, CalibrationMode calibrationMode)
        {
            device.SetTargetLevel(feedback, targetLevel, calibrationMode);
        }

        public bool TryGetStartingLevel(string feedback, out float startingLevel)
        {
            return device.TryGetStartingLevel(feedback, out startingLevel);
        }

        public bool TryGetTargetLevel(string feedback, out float targetLevel)
        {
            return device.TryGetTargetLevel(feedback, out targetLevel);
        }

        public void Recalibrate(string feedback, CalibrationMode calibrationMode)
        {
            device.Recalibrate(feedback, calibrationMode);
        }

        public void RecalibrateTargetLevel(string feedback, CalibrationMode calibrationMode)
        {
            device.RecalibrateTargetLevel(feedback, calibrationMode);
        }

        public void RecalibrateStartingLevel(string feedback, CalibrationMode calibrationMode)
        {
            device.RecalibrateStartingLevel(feedback, calibrationMode);
        }

        public void JoinStartingLevelLockGroup(string feedback)
        {
            device.JoinStartingLevelLockGroup(feedback);
        }

        public void JoinTargetLevelLockGroup(string feedback)
        {
            device.JoinTargetLevelLockGroup(feedback);
        }

        public void LeaveStartingLevelLockGroup(string feedback)
        {
            device.LeaveStartingLevelLockGroup(feedback);
        }

        public void LeaveTargetLevelLockGroup(string feedback)
        {
            device.LeaveTargetLevelLockGroup(feedback);
        }

        public void EnableAutoRecalibrate(string feedback)
        {
            device.EnableAutoRecalibrate(feedback);
        }

        public void DisableAutoRecalibrate(string feedback)
        {
            device.DisableAutoRecalibrate(feedback);
        }

        /// <summary>
        /// Returns this object for its own id so the simulated channel is found through the device;
        /// every other id, and every spectral lookup below, goes to the wrapped device.
        /// </summary>
        public IDataChannel? GetDataChannel(string measurementId)
        {
            return measurementId == id ? this : device.GetDataChannel(measurementId);
        }

        public ISpectralDataChannel? GetSpectralDataChannel(string measurementId)
        {
            return device.GetSpectralDataChannel(measurementId);
        }

        /// <summary>
        /// Returns this rather than the wrapped registry, so code reaching the registry through
        /// this device also finds the simulated measurement, by FindMeasurement and by enumeration.
        /// </summary>
        public IMeasurementRegistry? MeasurementRegistry
        {
            get { return this; }
        }

        public void TryRestart()
        {
            device.TryRestart();
        }

        public void BeginConfigurationOptionsGroup()
        {
            device.BeginConfigurationOptionsGroup();
        }

        public void EndConfigurationOptionsGroup()
        {
            device.EndConfigurationOptionsGroup();
        }

        public void SetConfigurationOption(string optionName, string? optionValue)
        {
            device.SetConfigurationOption(optionName, optionValue);
        }

        public void ExecuteCommand(string commandName, System.Collections.Generic.IDictionary<string, string>? commandArgs = null)
        {
            device.ExecuteCommand(commandName, commandArgs);
        }

        public IDeviceStatusExtras StatusExtras
        {
            get { return device.StatusExtras; }
        }

        public string? GetConfigurationOption(string optionName)
        {
            return device.GetConfigurationOption(optionName);
        }

        #endregion // IDevice interface

        #region IDeviceScalarDataChannelEvents interface

        /// <summary>
        /// These event accessors have no backing delegate here: handlers are added to and removed
        /// from the wrapped device's events.
        /// </summary>
        public event DataChannelUpdatedDelegate DataChannelUpdated
        {
            add    { device.DataChannelUpdated += value; }
            remove { device.DataChannelUpdated -= value; }
        }

        #endregion // IDeviceScalarDataChannelEvents interface

        #region IDeviceSpectralDataChannelEvents interface

        public event SpectralDataChannelUpdatedDelegate SpectralDataChannelUpdated
        {
            add    { device.SpectralDataChannelUpdated += value; }
            remove { device.SpectralDataChannelUpdated -= value; }
        }

        #endregion // IDeviceSpectralDataChannelEvents interface

        #region IDeviceEvents interface

        public IDeviceScalarDataChannelEvents ScalarDataChannelEvents
        {
            get { return device.ScalarDataChannelEvents; }
        }

        public IDeviceSpectralDataChannelEvents SpectralDataChannelEvents
        {
            get { return device.SpectralDataChannelEvents; }
        }

        /// <summary>
        /// Explicit forward of the device's time; the ITemporal time values below are separate,
        /// locally stored properties.
        /// </summary>
        float IDevice.Time
        {
            get { return device.Time; }
        }

        public event DeviceConnectionStringChangedDelegate ConnectionStringChanged
        {
            add    { device.ConnectionStringChanged += value; }
            remove { device.ConnectionStringChanged -= value; }
        }

        public IDeviceSensors Sensor
        {
            get { return device.Sensor; }
        }

        public event DeviceSensorConfigurationOptionChangedDelegate SensorConfigurationOptionChanged
        {
            add    { device.SensorConfigurationOptionChanged += value; }
            remove { device.SensorConfigurationOptionChanged -= value; }
        }

        #endregion // IDeviceEvents interface

        #region IDeviceSensors interface

        public CallerId SetAnySensorConfigurationOption(DynamicProperty option)
        {
            return device.SetAnySensorConfigurationOption(option);
        }

        #endregion // IDeviceSensors interface

        #region IMeasurementRegistry interface

        /// <summary>
        /// Same own-id check as GetDataChannel, with every other id looked up in the wrapped
        /// registry.
        /// </summary>
        public Measurement? FindMeasurement(string measurementId)
        {
            return measurementId == id ? this : measurementRegistry.FindMeasurement(measurementId);
        }

        public bool IsReady
        {
            get { return measurementRegistry.IsReady; }
        }

        /// <summary>
        /// Registry events subscribe directly on the wrapped registry, so handlers receive whatever
        /// that registry raises.
        /// </summary>
        public event MeasurementRegistryEventhandler MeasurementsAdded
        {
            add    { measurementRegistry.MeasurementsAdded   += value; }
            remove { measurementRegistry.MeasurementsAdded   -= value; }
        }

        public event MeasurementRegistryEventhandler MeasurementsRemoved
        {
            add    { measurementRegistry.MeasurementsRemoved += value; }
            remove { measurementRegistry.MeasurementsRemoved -= value; }
        }

        public event MeasurementRegistryEventhandler PopulationChanged
        {
            add    { measurementRegistry.PopulationChanged   += value; }
            remove { measurementRegistry.PopulationChanged   -= value; }
        }

        public event MeasurementRegistryEventhandler ExistingMeasurementsChanged
        {
            add    { measurementRegistry.ExistingMeasurementsChanged += value; }
            remove { measurementRegistry.ExistingMeasurementsChanged -= value; }
        }

        #endregion // IMeasurementRegistry interface

        #region IEnumerable<Measurement> interface

        /// <summary>
        /// Snapshot: the registry is copied into a new list with this measurement appended last, so
        /// later registry changes don't affect a running enumeration, and each call allocates a new
        /// list.
        /// </summary>
        public System.Collections.Generic.IEnumerator<Measurement> GetEnumerator()
        {
            var list = new System.Collections.Generic.List<Measurement>(measurementRegistry);
            list.Add(this);
            return list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.Generic.IEnumerable<Measurement>) this).GetEnumerator();
        }

        #endregion // IEnumerable<Measurement> interface

        #region ITemporal interface

        /// <summary>
        /// Plain auto-properties, not forwarded to the device; each is null until set.
        /// </summary>
        public bool? IsPaused { get; set; }

        public float? OwnTime { get; set; }

        public float? DeviceTime { get; set; }

        #endregion // ITemporal interface

        #region IDataChannel interface

        /// <summary>
        /// Stored locally; until assigned it is default(DataChannelValue), whose IsSet is false.
        /// </summary>
        public DataChannelValue Value { get; set; }

        public Color? Color { get; set; }

        /// <summary>
        /// Always true, matching the isActual value set in the constructor.
        /// </summary>
        bool IDataChannel.IsActual
        {
            get { return true; }
        }

        #endregion // IDataChannel interface
    }
}
