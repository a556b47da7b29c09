/*
 * Presents all the devices held by the device manager as one IDevice. Name and status text
 * properties join each device's value. Calibration, lock-group, restart, configuration and command
 * calls are sent to every device in index order. Data channels, registries, events, time and
 * single-value queries are forwarded to device 0, and only when the manager holds exactly one
 * device; any other count throws InvalidOperationException. The manager's count and devices are
 * read again on each call, so results follow whatever the manager holds at that moment.
 */
using System;
using TeldeTix.Data;

namespace TeldeTix.Biofeedback
{
	public class GenericDevice : IDevice
	{
		/// <summary>
		/// Read on every call and never cached; subclasses overriding the virtual members use the
		/// same manager.
		/// </summary>
		protected IDeviceManager deviceManager;
		
		public GenericDevice (IDeviceManager deviceManager)
		{
			this.deviceManager = deviceManager;
		}
		
		/// <summary>
		/// Joins device names with single spaces in index order, so devices named "A" and "B" give
		/// "A B". With no devices the result is an empty string.
		/// </summary>
		public string Name
		{
			get {
				System.Text.StringBuilder nameBuilder = new System.Text.StringBuilder ();
				for (int i = 0; i < deviceManager.DeviceCount; i++) {
					if (nameBuilder.Length != 0)
						nameBuilder.Append (' ');
					nameBuilder.Append (deviceManager.GetDeviceAt (i).Name);
				}
				return nameBuilder.ToString ();
			}
		}
		
		/// <summary>
		/// Same joining scheme as Name, using each device's friendly name.
		/// </summary>
		public string UserFriendlyName
		{
			get {
				System.Text.StringBuilder nameBuilder = new System.Text.StringBuilder ();
				for (int i = 0; i < deviceManager.DeviceCount; i++) {
					if (nameBuilder.Length != 0)
						nameBuilder.Append (' ');
					nameBuilder.Append (deviceManager.GetDeviceAt (i).UserFriendlyName);
				}
				return nameBuilder.ToString ();
			}
		}
		
		/// <summary>
		/// With several devices, the first PausingError found ends the scan and is returned.
		/// Otherwise the last non-None kind in index order is returned. For example, kinds [X,
		/// None, Y] give Y, while [X, PausingError, Y] give PausingError.
		/// </summary>
		public virtual DeviceErrorKind LastErrorKind
		{
			get {
				if (deviceManager.DeviceCount < 1) {
					return DeviceErrorKind.None;
				}
				
				if (deviceManager.DeviceCount == 1) {
					return deviceManager.GetDeviceAt (0).LastErrorKind;
				}
				
				DeviceErrorKind resultErrorKind = DeviceErrorKind.None;
				for (int i = 0; i < deviceManager.DeviceCount; i++) {
					IDevice device = deviceManager.GetDeviceAt (i);
					if (device.LastErrorKind == DeviceErrorKind.PausingError) {
						resultErrorKind = device.LastErrorKind;
						break;
					}
					
					if (device.LastErrorKind != DeviceErrorKind.None) {
						resultErrorKind = device.LastErrorKind;
						continue;
					}
				}
				
				return resultErrorKind;
			}
		}
		
		/// <summary>
		/// A single device's message is returned unchanged, with no prefix. With several devices,
		/// each non-empty message becomes one line of the form "&lt;friendly name&gt; error:
		/// &lt;message&gt;", and devices without a message are skipped. For example, three devices
		/// where only the second and third report give two lines.
		/// </summary>
		public virtual string LastErrorMessage
		{
			get {
				if (deviceManager.DeviceCount < 1) {
					return string.Empty;
				}
				
				if (deviceManager.DeviceCount == 1) {
					return deviceManager.GetDeviceAt (0).LastErrorMessage;
				}
				
				System.Text.StringBuilder sb = new System.Text.StringBuilder ();
				for (int i = 0; i < deviceManager.DeviceCount; i++) {
					IDevice device = deviceManager.GetDeviceAt (i);
					if (string.IsNullOrEmpty (device.LastErrorMessage))
						continue;
					if (sb.Length != 0) {
						sb.AppendLine ();
					}
					sb.Append (device.UserFriendlyName);
					sb.Append (" error: ");
					sb.Append (device.LastErrorMessage);
				}
				return sb.ToString ();
			}
		}
		
		/// <summary>
		/// With several devices, the non-empty connection strings are placed one per line and empty
		/// ones are skipped. The line count can therefore be smaller than the device count.
		/// </summary>
		public virtual string ConnectionString
		{
			get {
				if (deviceManager.DeviceCount < 1) {
					return string.Empty;
				}
				
				if (deviceManager.DeviceCount == 1) {
					return deviceManager.GetDeviceAt (0).ConnectionString;
				}
				
				System.Text.StringBuilder sb = new System.Text.StringBuilder ();
				for (int i = 0; i < deviceManager.DeviceCount; i++) {
					IDevice device = deviceManager.GetDeviceAt (i);
					if (string.IsNullOrEmpty (device.ConnectionString))
						continue;
					if (sb.Length != 0) {
						sb.AppendLine ();
					}
					sb.Append (device.ConnectionString);
				}
				return sb.ToString ();
			}
		}
		
		/// <summary>
		/// Same one-line-per-device scheme as ConnectionString, skipping devices that report no
		/// firmware version.
		/// </summary>
		public virtual string FirmwareVersion
		{
			get {
				if (deviceManager.DeviceCount < 1) {
					return string.Empty;
				}
				
				if (deviceManager.DeviceCount == 1) {
					return deviceManager.GetDeviceAt (0).FirmwareVersion;
				}
				
				System.Text.StringBuilder sb = new System.Text.StringBuilder ();
				for (int i = 0; i < deviceManager.DeviceCount; i++) {
					IDevice device = deviceManager.GetDeviceAt (i);
					if (string.IsNullOrEmpty (device.FirmwareVersion))
						continue;
					if (sb.Length != 0) {
						sb.AppendLine ();
					}
					sb.Append (device.FirmwareVersion);
				}
				return sb.ToString ();
			}
		}
		
		/// <summary>
		/// Every device receives the same level and mode, and no devices means no effect. An
		/// exception from one device ends the loop, so devices after it receive no call. This holds
		/// for every broadcasting method below.
		/// </summary>
		public virtual void SetStartingLevel (string feedback, float startingLevel, CalibrationMode calibrationMode)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.SetStartingLevel (feedback, startingLevel, calibrationMode);
			}
		}
		
		public virtual void SetTargetLevel (string feedback, float targetLevel, CalibrationMode calibrationMode)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.SetTargetLevel (feedback, targetLevel, calibrationMode);
			}
		}
		
		/// <summary>
		/// Requires exactly one device. With zero or several devices this throws instead of
		/// returning false, so callers must check the device count first to use the false path.
		/// </summary>
		public bool TryGetStartingLevel (string feedback, out float startingLevel)
		{
			if (deviceManager.DeviceCount > 1) {
				throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
			}
			if (deviceManager.DeviceCount < 1) {
				throw new InvalidOperationException ("No devices available for the time being");
			}
			return deviceManager.GetDeviceAt (0).TryGetStartingLevel (feedback, out startingLevel);
		}
		
		/// <summary>
		/// Same one-device rule as TryGetStartingLevel, applied to the target level.
		/// </summary>
		public bool TryGetTargetLevel (string feedback, out float targetLevel)
		{
			if (deviceManager.DeviceCount > 1) {
				throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
			}
			if (deviceManager.DeviceCount < 1) {
				throw new InvalidOperationException ("No devices available for the time being");
			}
			return deviceManager.GetDeviceAt (0).TryGetTargetLevel (feedback, out targetLevel);
		}
		
		/// <summary>
		/// Each device recalibrates the named feedback independently, and no combined result is
		/// returned.
		/// </summary>
		public virtual void Recalibrate (string feedback, CalibrationMode calibrationMode)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.Recalibrate (feedback, calibrationMode);
			}
		}
		
		public virtual void RecalibrateTargetLevel (string feedback, CalibrationMode calibrationMode)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.RecalibrateTargetLevel (feedback, calibrationMode);
			}
		}
		
		public virtual void RecalibrateStartingLevel (string feedback, CalibrationMode calibrationMode)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.RecalibrateStartingLevel (feedback, calibrationMode);
			}
		}
		
		/// <summary>
		/// Each device joins the group separately. The matching Leave call reaches whatever devices
		/// the manager holds at that later time.
		/// </summary>
		public void JoinStartingLevelLockGroup (string feedback)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.JoinStartingLevelLockGroup (feedback);
			}
		}
		
		public void JoinTargetLevelLockGroup (string feedback)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.JoinTargetLevelLockGroup (feedback);
			}
		}
		
		public void LeaveStartingLevelLockGroup (string feedback)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.LeaveStartingLevelLockGroup (feedback);
			}
		}
		
		public void LeaveTargetLevelLockGroup (string feedback)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.LeaveTargetLevelLockGroup (feedback);
			}
		}
		
		public virtual void EnableAutoRecalibrate (string feedback)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.EnableAutoRecalibrate (feedback);
			}
		}
		
		public virtual void DisableAutoRecalibrate (string feedback)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.DisableAutoRecalibrate (feedback);
			}
		}
		
		/// <summary>
		/// Channels are never merged across devices; the sole device's channel object is returned
		/// as is.
		/// </summary>
		public IDataChannel GetDataChannel (string measurementId)
		{
			if (deviceManager.DeviceCount > 1) {
				throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
			}
			if (deviceManager.DeviceCount < 1) {
				throw new InvalidOperationException ("No devices available for the time being");
			}
			return deviceManager.GetDeviceAt (0)
				.GetDataChannel (measurementId);
		}
		
		public ISpectralDataChannel GetSpectralDataChannel (string measurementId)
		{
			if (deviceManager.DeviceCount > 1) {
				throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
			}
			if (deviceManager.DeviceCount < 1) {
				throw new InvalidOperationException ("No devices available for the time being");
			}
			return deviceManager.GetDeviceAt (0)
				.GetSpectralDataChannel (measurementId);
		}
		
		/// <summary>
		/// Exposes the registry of the sole device, so measurement ids valid here are those of
		/// device 0.
		/// </summary>
		public IMeasurementRegistry MeasurementRegistry {
			get {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				return deviceManager.GetDeviceAt (0)
					.MeasurementRegistry;
			}
		}
		
		/// <summary>
		/// Asks every device to restart in index order, with no result or combined status returned.
		/// </summary>
		public void TryRestart ()
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.TryRestart ();
			}
		}
		
		/// <summary>
		/// Writes the option to all devices, whereas GetConfigurationOption reads it back from a
		/// single device only.
		/// </summary>
		public void SetConfigurationOption (string optionName, string optionValue)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.SetConfigurationOption (optionName, optionValue);
			}
		}
		
		/// <summary>
		/// Opens a group on every device. The options set before EndConfigurationOptionsGroup are
		/// broadcast too, so each device sees the same grouped sequence if the device list does not
		/// change in between.
		/// </summary>
		public void BeginConfigurationOptionsGroup ()
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.BeginConfigurationOptionsGroup ();
			}
		}
		
		public void EndConfigurationOptionsGroup ()
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.EndConfigurationOptionsGroup ();
			}
		}
		
		/// <summary>
		/// The same name and argument dictionary, possibly null, are passed to each device.
		/// </summary>
		public void ExecuteCommand (string commandName, System.Collections.Generic.IDictionary<string, string> commandArgs = null)
		{
			for (int i = 0; i < deviceManager.DeviceCount; i++) {
				deviceManager.GetDeviceAt (i)
					.ExecuteCommand (commandName, commandArgs);
			}
		}
		
		/// <summary>
		/// Status extras belong to the sole device and are not combined across devices.
		/// </summary>
		public IDeviceStatusExtras StatusExtras {
			get {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				return deviceManager.GetDeviceAt (0)
					.StatusExtras;
			}
		}
		
		/// <summary>
		/// Reads the option from the sole device and throws with zero or several devices.
		/// </summary>
		public string GetConfigurationOption (string optionName)
		{
			if (deviceManager.DeviceCount > 1) {
				throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
			}
			if (deviceManager.DeviceCount < 1) {
				throw new InvalidOperationException ("No devices available for the time being");
			}
			return deviceManager.GetDeviceAt (0)
				.GetConfigurationOption (optionName);
		}
		
		/// <summary>
		/// The handler is attached to the device at index 0 when added. Removal targets whatever
		/// device is at index 0 at that moment and throws if the count is no longer one. In that
		/// case the handler stays on the device it was added to.
		/// </summary>
		public event DataChannelUpdatedDelegate DataChannelUpdated {
			add {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.DataChannelUpdated += value;
			}
			remove {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.DataChannelUpdated -= value;
			}
		}
		
		/// <summary>
		/// Same forwarding and count checks as DataChannelUpdated, for spectral channels.
		/// </summary>
		public event SpectralDataChannelUpdatedDelegate SpectralDataChannelUpdated {
			add {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.SpectralDataChannelUpdated += value;
			}
			remove {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.SpectralDataChannelUpdated -= value;
			}
		}
		
		/// <summary>
		/// Returns the sole device's scalar channel events object, not a wrapper.
		/// </summary>
		public IDeviceScalarDataChannelEvents ScalarDataChannelEvents {
			get {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				return deviceManager.GetDeviceAt (0)
					.ScalarDataChannelEvents;
			}
		}
		
		/// <summary>
		/// Returns the sole device's spectral channel events object, not a wrapper.
		/// </summary>
		public IDeviceSpectralDataChannelEvents SpectralDataChannelEvents {
			get {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				return deviceManager.GetDeviceAt (0)
					.SpectralDataChannelEvents;
			}
		}
		
		/// <summary>
		/// The sole device's clock; there is no shared time across devices.
		/// </summary>
		public float Time {
			get {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				return deviceManager.GetDeviceAt (0)
					.Time;
			}
		}
		
		/// <summary>
		/// Reports changes on the sole device only; changes to the joined multi-device
		/// ConnectionString are not raised here.
		/// </summary>
		public event DeviceConnectionStringChangedDelegate ConnectionStringChanged {
			add {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.ConnectionStringChanged += value;
			}
			remove {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.ConnectionStringChanged -= value;
			}
		}
		
		/// <summary>
		/// Sensors of the sole device, under the same exactly-one-device rule.
		/// </summary>
		public IDeviceSensors Sensor {
			get {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				return deviceManager.GetDeviceAt (0)
					.Sensor;
			}
		}
		
		/// <summary>
		/// Same add and remove forwarding and count checks as the other events.
		/// </summary>
		public event DeviceSensorConfigurationOptionChangedDelegate SensorConfigurationOptionChanged {
			add {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.SensorConfigurationOptionChanged += value;
			}
			remove {
				if (deviceManager.DeviceCount > 1) {
					throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
				}
				if (deviceManager.DeviceCount < 1) {
					throw new InvalidOperationException ("No devices available for the time being");
				}
				deviceManager.GetDeviceAt (0)
					.SensorConfigurationOptionChanged -= value;
			}
		}
		
		/// <summary>
		/// Unlike SetConfigurationOption, this reaches only the sole device, and it returns that
		/// device's CallerId for the change.
		/// </summary>
		public CallerId SetAnySensorConfigurationOption (DynamicProperty option)
		{
			if (deviceManager.DeviceCount > 1) {
				throw new InvalidOperationException ("Two many devices! Can not tell which one to use");
			}
			if (deviceManager.DeviceCount < 1) {
				throw new InvalidOperationException ("No devices available for the time being");
			}
			return deviceManager.GetDeviceAt (0)
				.SetAnySensorConfigurationOption (option);
		}
	}
}
