/*
 * Nested types of SVClient that model a connected device, its status extras, its sensors with
 * their channels, and its sensor hints. Device keeps the connection string, firmware version,
 * configuration options and feedback levels locally, and forwards calibration, lock-group, command
 * and option calls to the SVClient object held in `instance`, which also supplies its data
 * channels and their events. Status extras and sensor channels are created on first indexer access
 * and enumerated through small wrappers that expose them by interface. Status extras and sensors
 * raise UseStateChanged when they gain their first handler or lose their last one. Sensor hints
 * share one DeviceSensorHintsSharedData per composite key and hand it back to `instance` on
 * Release.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Profiling;
using TeldeTix.Biofeedback;
using TeldeTix.Data;
using TeldeTix.Input;
using TeldeTix.Session;
using TeldeTix.Activation;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.SessionStatistics;
using Debug = UnityEngine.Debug;

using TeldeTix;
	/// <summary>
	/// Component that handles communication with the biofeedback server.
	/// </summary>
	public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider,
		ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager,
		IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry,
		IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>,
		ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>,
		IServerDisplayManager, ISessionManager
	{
		private partial class Device : IDevice
		{
			/// <summary>
			/// Per-feedback cached starting and target level, looked up in feedbackData by feedback
			/// name by the TryGet methods below.
			/// </summary>
			private struct FeedbackDataEntry
			{
				public float StartingLevel;
				public float TargetLevel;
			}

			public string ConnectionString
			{
				get => connectionString;
			}

			/// <summary>
			/// Null is normalized to an empty string before the comparison, so setting null after
			/// "" reports no change; returns true only when the stored value changed, and raises no
			/// event, so callers must call FireConnectionStringChangedEvent themselves.
			/// </summary>
			public bool SetConnectionString(string newConnectionString)
			{
				var newValue = newConnectionString ?? "";
				if (connectionString == newValue)
				{
					return false;
				}

				connectionString = newValue;
				return true;
			}

			public string FirmwareVersion
			{
				get => firmwareVersion;
			}

			/// <summary>
			/// Same normalize-then-compare rule as SetConnectionString: null and "" count as equal,
			/// and true means the stored firmware version changed.
			/// </summary>
			public bool SetFirmwareVersion(string newFirmwareVersion)
			{
				var newValue = newFirmwareVersion ?? "";
				if (firmwareVersion == newValue)
				{
					return false;
				}

				firmwareVersion = newValue;
				return true;
			}

			/// <summary>
			/// Kept separate from SetConnectionString so the caller decides whether and when to
			/// notify; it only reaches handlers that are subscribed at that moment.
			/// </summary>
			public void FireConnectionStringChangedEvent()
			{
				ConnectionStringChanged?.Invoke(this);
			}

			public event DeviceConnectionStringChangedDelegate ConnectionStringChanged;

			/// <summary>
			/// While ForceInternalError is true the getter reports PausingError whatever was
			/// stored; the setter still stores, so the real value shows again once the flag is
			/// cleared.
			/// </summary>
			public DeviceErrorKind LastErrorKind
			{
				get => ForceInternalError ? DeviceErrorKind.PausingError : lastErrorKind;
				set => lastErrorKind = value;
			}

			/// <summary>
			/// Mirrors LastErrorKind: the fixed "Internal error" text masks the stored message only
			/// while ForceInternalError is set.
			/// </summary>
			public string LastErrorMessage
			{
				get => ForceInternalError ? "Internal error" : lastErrorMessage;
				set => lastErrorMessage = value;
			}

			/// <summary>
			/// Sends the level through `instance` first and then applies it locally with
			/// UpdateStartingLevel; the calibration mode is only passed to the send.
			/// </summary>
			public void SetStartingLevel(string feedback, float startingLevel, CalibrationMode calibrationMode)
			{
				instance.SendStartingLevel(this, feedback, startingLevel, calibrationMode);
				UpdateStartingLevel(feedback, startingLevel);
			}

			public void SetTargetLevel(string feedback, float targetLevel, CalibrationMode calibrationMode)
			{
				instance.SendTargetLevel(this, feedback, targetLevel, calibrationMode);
				UpdateTargetLevel(feedback, targetLevel);
			}

			/// <summary>
			/// Returns false with startingLevel 0 when feedbackData has no entry for this feedback,
			/// so 0 alone cannot tell a real level from a missing one.
			/// </summary>
			public bool TryGetStartingLevel(string feedback, out float startingLevel)
			{
				startingLevel = 0;
				FeedbackDataEntry entry = default;
				if (!feedbackData.TryGetValue(feedback, out entry))
				{
					return false;
				}

				startingLevel = entry.StartingLevel;
				return true;
			}

			/// <summary>
			/// Same lookup as TryGetStartingLevel: false and 0 when the feedback has no entry,
			/// otherwise the cached TargetLevel.
			/// </summary>
			public bool TryGetTargetLevel(string feedback, out float targetLevel)
			{
				targetLevel = 0;
				FeedbackDataEntry entry = default;
				if (!feedbackData.TryGetValue(feedback, out entry))
				{
					return false;
				}

				targetLevel = entry.TargetLevel;
				return true;
			}

			/// <summary>
			/// Recalibration calls only forward to `instance` with this device; they do not touch
			/// feedbackData here.
			/// </summary>
			public void Recalibrate(string feedback, CalibrationMode calibrationMode)
			{
				instance.Recalibrate(this, feedback, calibrationMode);
			}

			public void RecalibrateTargetLevel(string feedback, CalibrationMode calibrationMode)
			{
				instance.RecalibrateTargetLevel(this, feedback, calibrationMode);
			}

			public void RecalibrateStartingLevel(string feedback, CalibrationMode calibrationMode)
			{
				instance.RecalibrateStartingLevel(this, feedback, calibrationMode);
			}

			public void JoinStartingLevelLockGroup(string feedback)
			{
				instance.JoinStartingLevelLockGroup(this, feedback);
			}

			public void JoinTargetLevelLockGroup(string feedback)
			{
				instance.JoinTargetLevelLockGroup(this, feedback);
			}

			/// <summary>
			/// Unlike joining, leaving returns quietly when `instance` is null or not connected, so
			/// it can be called during teardown without reaching `instance`.
			/// </summary>
			public void LeaveStartingLevelLockGroup(string feedback)
			{
				if (instance == null || !instance.IsConnected())
				{
					return;
				}

				instance.LeaveStartingLevelLockGroup(this, feedback);
			}

			public void LeaveTargetLevelLockGroup(string feedback)
			{
				if (instance == null || !instance.IsConnected())
				{
					return;
				}

				instance.LeaveTargetLevelLockGroup(this, feedback);
			}

			/// <summary>
			/// Enabling and disabling share SetAutoCalibrate and differ only in the flag passed.
			/// </summary>
			public void EnableAutoRecalibrate(string feedback)
			{
				instance.SetAutoCalibrate(this, feedback, true);
			}

			public void DisableAutoRecalibrate(string feedback)
			{
				instance.SetAutoCalibrate(this, feedback, false);
			}

			/// <summary>
			/// The lookup goes to `instance` by measurement id alone; this device is not passed
			/// along.
			/// </summary>
			public IDataChannel GetDataChannel(string measurementId)
			{
				return instance.GetDataChannel(measurementId);
			}

			public ISpectralDataChannel GetSpectralDataChannel(string measurementId)
			{
				return instance.GetSpectralDataChannel(measurementId);
			}

			/// <summary>
			/// The device hands out `instance` itself as its measurement registry.
			/// </summary>
			public IMeasurementRegistry MeasurementRegistry => instance;

			public void TryRestart()
			{
				instance.Restart(this);
			}

			/// <summary>
			/// Handles a value reported to the device: it is stored and the option-set event
			/// raised, but nothing is sent back. A name seen for the first time always counts as
			/// changed; for example with "On" stored, receiving "On" does nothing and receiving
			/// "Off" stores it and raises the event.
			/// </summary>
			public void ReceiveConfigurationOption(string optionName, string optionValue)
			{
				if (configurationOptions.TryGetValue(optionName, out var oldValue) && oldValue == optionValue)
				{
					return; // Value hasn't changed, so nothing needs to happen.
				}

				// The old value does not match the new value, so set and send new value and invoke the OnDeviceConfigurationOptionSet events.

				configurationOptions[optionName] = optionValue;

				instance.InvokeOnDeviceConfigurationOptionSet(this, optionName, optionValue);
			}

			/// <summary>
			/// Begin and End forward to `instance` with this device so it can treat the option
			/// changes made between them as one group.
			/// </summary>
			public void BeginConfigurationOptionsGroup()
			{
				instance.BeginDeviceConfigurationOptionsGroup(this);
			}

			public void EndConfigurationOptionsGroup()
			{
				instance.EndDeviceConfigurationOptionsGroup(this);
			}

			/// <summary>
			/// For the device named "GP8", changing HRSource or HRSourceUser2 invalidates the
			/// feedback list first, even when the value turns out to be unchanged.
			/// </summary>
			public void SetConfigurationOption(string optionName, string optionValue)
			{
				if (Name == "GP8")
				{
					if (optionName == "HRSource" || optionName == "HRSourceUser2")
					{
						// Need to query feedback list again, so update options look correct when setting a new HR source.
						instance.InvalidateFeedbackList();
					}
				}

				// An unchanged value is still sent to the server but raises no option-set event,
				// unlike ReceiveConfigurationOption, which sends nothing.
				if (configurationOptions.TryGetValue(optionName, out var oldValue) && oldValue == optionValue)
				{
					instance.SendDeviceConfigurationOption(this, optionName, optionValue);
					return;
				}

				// The old value does not match the new value, so set and send new value and invoke the OnDeviceConfigurationOptionSet events.

				configurationOptions[optionName] = optionValue;

				// A changed value is stored, then the event is raised, then the value is sent, so
				// handlers already see the new value through GetConfigurationOption.
				instance.InvokeOnDeviceConfigurationOptionSet(this, optionName, optionValue);
				instance.SendDeviceConfigurationOption(this, optionName, optionValue);
			}

			public void ExecuteCommand(string commandName, IDictionary<string, string> commandArgs = null)
			{
				instance.SendDeviceCommand(this, commandName, commandArgs);
			}

			/// <summary>
			/// Returns null for an option name that has never been set or has been removed.
			/// </summary>
			public string GetConfigurationOption(string optionName)
			{
				string optionValue = null;
				configurationOptions.TryGetValue(optionName, out optionValue);
				return optionValue;
			}

			/// <summary>
			/// Removal is local only: no event is raised and nothing is sent to the server.
			/// </summary>
			public void RemoveConfigurationOption(string optionName)
			{
				configurationOptions.Remove(optionName);
			}

			/// <summary>
			/// Handlers attach straight to the event on `instance`, so the same handler added
			/// through two Device objects is added twice to one event.
			/// </summary>
			public event DataChannelUpdatedDelegate DataChannelUpdated
			{
				add => instance.DataChannelUpdated += value;
				remove => instance.DataChannelUpdated -= value;
			}

			public event SpectralDataChannelUpdatedDelegate SpectralDataChannelUpdated
			{
				add => instance.SpectralDataChannelUpdated += value;
				remove => instance.SpectralDataChannelUpdated -= value;
			}

			public IDeviceScalarDataChannelEvents ScalarDataChannelEvents =>
				instance.ScalarDataChannelEvents;

			public IDeviceSpectralDataChannelEvents SpectralDataChannelEvents =>
				instance.SpectralDataChannelEvents;

			/// <summary>
			/// The concrete and interface views return the same statusExtras object.
			/// </summary>
			public ConcreteStatusExtras StatusExtras => statusExtras;

			IDeviceStatusExtras IDevice.StatusExtras => statusExtras;

			public ConcreteDeviceSensors Sensor { get => sensors; }

			IDeviceSensors IDevice.Sensor => sensors;

			public float Time { get; set; }

			/// <summary>
			/// Sends the option for any sensor type first, then advances the caller id and applies
			/// the option to each local sensor with that id and false, returning the id handed to
			/// the sensors.
			/// </summary>
			public CallerId SetAnySensorConfigurationOption(DynamicProperty newOption)
			{
				instance.SendDeviceSensorConfigurationOption(this, DeviceTargetSensorType.Any, newOption);
				setConfigurationOptionCallerId.Advance();
				var callerId = setConfigurationOptionCallerId;
				for (var i = 0; i < sensors.Count; i++)
				{
					sensors[i].SetConfigurationOption(newOption, callerId, false);
				}

				return callerId;
			}

			public event DeviceSensorConfigurationOptionChangedDelegate SensorConfigurationOptionChanged
			{
				add => sensors.ConfigurationOptionChanged += value;
				remove => sensors.ConfigurationOptionChanged -= value;
			}
		}

		/// <summary>
		/// A named status value whose Updated subscribers decide whether it counts as in use.
		/// </summary>
		private class ConcreteDeviceStatusExtra : IDeviceStatusExtra
		{
			private readonly string name;

			public ConcreteDeviceStatusExtra(string name)
			{
				this.name = name;
			}

			private ConcreteDeviceStatusExtra()
			{
			}

			public event System.Action<ConcreteDeviceStatusExtra> UseStateChanged;

			/// <summary>
			/// Each add and remove compares IsInUse before and after, so UseStateChanged fires only
			/// on the switch between no handlers and some; the first add goes false to true and
			/// fires, a second add changes nothing, and removing a handler that was never added
			/// changes nothing.
			/// </summary>
			public event DeviceStatusExtraUpdatedDelegate Updated
			{
				add
				{
					var oldInUse = IsInUse;
					updated += value;
					var newInUse = IsInUse;
					if (oldInUse != newInUse)
					{
						UseStateChanged?.Invoke(this);
					}
				}
				remove
				{
					var oldInUse = IsInUse;
					updated -= value;
					var newInUse = IsInUse;
					if (oldInUse != newInUse)
					{
						UseStateChanged?.Invoke(this);
					}
				}
			}

			private event DeviceStatusExtraUpdatedDelegate updated;


			/// <summary>
			/// Handlers receive the device and this extra's name, not its value; they read Value
			/// themselves.
			/// </summary>
			public void InvokeUpdate(IDevice device)
			{
				updated?.Invoke(device, name);
			}

			/// <summary>
			/// True while at least one Updated handler is attached.
			/// </summary>
			public bool IsInUse
			{
				get => updated != null;
			}

			public string Name
			{
				get => name;
			}

			public string Value { get; set; }
		}

		/// <summary>
		/// Status extras keyed by name, created on demand.
		/// </summary>
		private class ConcreteStatusExtras : IDeviceStatusExtras
		{
			/// <summary>
			/// Reading an unknown name creates and stores a new extra, so the indexer never returns
			/// null and every name ever read stays in the dictionary and counts in Count.
			/// </summary>
			public ConcreteDeviceStatusExtra this[string extra]
			{
				get
				{
					ConcreteDeviceStatusExtra statusExtra = null;
					extras.TryGetValue(extra, out statusExtra);

					if (statusExtra == null)
					{
						statusExtra = new ConcreteDeviceStatusExtra(extra);
						extras.Add(extra, statusExtra);
					}

					return statusExtra;
				}
			}

			IDeviceStatusExtra IDeviceStatusExtras.this[string extra] => this[extra];

			public int Count { get => extras.Count; }

			/// <summary>
			/// Only the values are cleared; the extras and their Updated handlers stay in place,
			/// and Count does not change.
			/// </summary>
			public void Reset()
			{
				IList<string> extraNames = new List<string>(extras.Keys);
				for (var i = 0; i < extraNames.Count; ++i)
				{
					extras[extraNames[i]].Value = null;
				}
			}

			private readonly Dictionary<string, ConcreteDeviceStatusExtra> extras = new Dictionary<string, ConcreteDeviceStatusExtra>();

			/// <summary>
			/// Adapts the enumerator over the concrete extras to IDeviceStatusExtra; each member
			/// passes straight through.
			/// </summary>
			private class Enumerator : IEnumerator<IDeviceStatusExtra>
			{
				private readonly IEnumerator<ConcreteDeviceStatusExtra> wrappedEnumerator;

				public Enumerator(IEnumerator<ConcreteDeviceStatusExtra> wrappedEnumerator)
				{
					this.wrappedEnumerator = wrappedEnumerator;
				}

				public IDeviceStatusExtra Current => wrappedEnumerator.Current;

				object System.Collections.IEnumerator.Current => wrappedEnumerator.Current;

				public bool MoveNext()
				{
					return wrappedEnumerator.MoveNext();
				}

				public void Reset()
				{
					wrappedEnumerator.Reset();
				}

				public void Dispose()
				{
					wrappedEnumerator.Dispose();
				}
			}

			public IEnumerator<IDeviceStatusExtra> GetEnumerator()
			{
				return new Enumerator(extras.Values.GetEnumerator());
			}

			/// <summary>
			/// The non-generic path returns the dictionary's own value enumerator, which yields the
			/// concrete objects.
			/// </summary>
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return extras.Values.GetEnumerator();
			}
		}

		/// <summary>
		/// Holds a key and a mutable RefCount; as a class, several ConcreteDeviceSensorHint objects
		/// can refer to one instance and see the same count.
		/// </summary>
		private sealed class DeviceSensorHintsSharedData // Not a struct so instances can be shared between concrete hints
		{
			public readonly CompositeKey Key;
			public int RefCount;

			public DeviceSensorHintsSharedData(CompositeKey key)
			{
				Key = key;
			}

			/// <summary>
			/// Identifies a hint by device, sensor type, hint kind and channel; the text and hash
			/// are computed once in the constructor.
			/// </summary>
			public struct CompositeKey : IEquatable<CompositeKey>
			{
				public readonly string DeviceName;
				public readonly DeviceTargetSensorType SensorType;
				public readonly DeviceSensorHint HintType;
				public readonly OneBasedFeedbackChannelNumber ChannelNumber;

				private readonly string toStringResult;
				private readonly int hashCode;

				public CompositeKey(
					string deviceName,
					DeviceSensorHint hintType,
					DeviceTargetSensorType sensorType,
					OneBasedFeedbackChannelNumber channelNumber)
				{
					DeviceName = deviceName;
					SensorType = sensorType;
					HintType = hintType;
					ChannelNumber = channelNumber;
					// The device part is left out when DeviceName is null and the sensor part when
					// the type is Null or Any, so those two sensor types give the same text.
					toStringResult = (DeviceName != null ? $"{{ device: '{DeviceName}'," : "{") +
					                 (SensorType != DeviceTargetSensorType.Null &&
					                  SensorType != DeviceTargetSensorType.Any
						                 ? $" sensor: {(string) SensorType},"
						                 : "") +
					                 $" hint: {HintType.ToString()}" +
					                 $", channel number: {ChannelNumber.ToString()}" +
					                 $" }}";
					// The hash comes from that text, so keys that differ only between Null and Any
					// share a hash but still compare unequal in Equals.
					hashCode = toStringResult.GetHashCode();
				}

				/// <summary>
				/// Null and other types are never equal; a boxed CompositeKey goes on to the field
				/// comparison.
				/// </summary>
				public override bool Equals(object obj)
				{
					if (obj == null)
					{
						return false;
					}

					if (!(obj is CompositeKey))
					{
						return false;
					}

					var other = (CompositeKey)obj;
					return Equals(other);
				}

				/// <summary>
				/// Two null device names match; otherwise string equality is used, then sensor
				/// type, hint kind and channel must all match. A default key has a null cached
				/// string and a hash of 0, so its ToString returns null.
				/// </summary>
				public bool Equals(CompositeKey other)
				{
					if (DeviceName != null)
					{
						if (!DeviceName.Equals(other.DeviceName))
						{
							return false;
						}
					}
					else if (other.DeviceName != null)
					{
						return false;
					}

					return SensorType.Equals(other.SensorType) &&
					       HintType == other.HintType &&
					       ChannelNumber.Equals(other.ChannelNumber);
				}

				public override int GetHashCode()
				{
					return hashCode;
				}

				public override string ToString()
				{
					return toStringResult;
				}

				public static bool operator ==(CompositeKey a, CompositeKey b)
				{
					return a.Equals(b);
				}

				public static bool operator !=(CompositeKey a, CompositeKey b)
				{
					return !a.Equals(b);
				}
			}
		}

		/// <summary>
		/// A handle to shared hint data that stays valid until Release is called.
		/// </summary>
		private sealed class ConcreteDeviceSensorHint : IDeviceSensorHint
		{
			public ConcreteDeviceSensorHint(DeviceSensorHintsSharedData sharedData)
			{
				this.sharedData = sharedData;
			}

			/// <summary>
			/// The field is cleared before calling `instance`, so a second Release logs an error
			/// instead of releasing twice; when `instance` is null the data is dropped without
			/// being returned. After Release the properties below dereference the cleared field and
			/// throw.
			/// </summary>
			public void Release()
			{
				if (sharedData == null)
				{
					Debug.LogError("Attempt to release an already released hint!");
					return;
				}

				var sharedDataToRelease = sharedData;
				sharedData = null;
				if (instance != null)
				{
					instance.ReleaseDeviceSensorHint(sharedDataToRelease);
				}
			}

			public DeviceTargetSensorType SensorType => sharedData.Key.SensorType;

			public DeviceSensorHint HintType => sharedData.Key.HintType;

			public OneBasedFeedbackChannelNumber ChannelNumber => sharedData.Key.ChannelNumber;

			private DeviceSensorHintsSharedData sharedData;
		}

		/// <summary>
		/// One channel of a sensor, holding its status.
		/// </summary>
		private sealed class ConcreteDeviceSensorChannel : IDeviceSensorChannel
		{
			public event DeviceSensorChannelStatusChangedDelegate StatusChanged;

			public ConcreteDeviceSensorChannel(IDevice device, IDeviceSensor deviceSensor, OneBasedFeedbackChannelNumber number)
			{
				this.device = device;
				this.deviceSensor = deviceSensor;
				this.number = number;
			}

			/// <summary>
			/// Setting the current value again does nothing; a real change raises StatusChanged
			/// with the previous status.
			/// </summary>
			public DeviceSensorStatus Status
			{
				get => status;
				set
				{
					var oldValue = status;
					if (status == value)
					{
						return;
					}

					status = value;
					StatusChanged?.Invoke(device, deviceSensor, this, oldValue);
				}
			}

			public OneBasedFeedbackChannelNumber Number
			{
				get => number;
			}

			/// <summary>
			/// The device, this sensor's type and this channel's number together with hintType form
			/// the key that `instance` uses to find or create the shared hint data.
			/// </summary>
			public IDeviceSensorHint AcquireHint(DeviceSensorHint hintType)
			{
				return instance.AcquireDeviceSensorHint(device, hintType, deviceSensor.SensorType, number);
			}

			private readonly IDevice device;
			private readonly IDeviceSensor deviceSensor;
			private readonly OneBasedFeedbackChannelNumber number;
			private DeviceSensorStatus status;
		}

		/// <summary>
		/// Channels of one sensor keyed by one-based channel number, created on demand.
		/// </summary>
		private sealed class ConcreteDeviceSensorChannels : IDeviceSensorChannels
		{
			public ConcreteDeviceSensorChannels(IDevice device, IDeviceSensor deviceSensor)
			{
				this.device = device;
				this.deviceSensor = deviceSensor;
			}


			IDeviceSensorChannel IDeviceSensorChannels.this[
				OneBasedFeedbackChannelNumber channelNumber] => this[channelNumber];

			/// <summary>
			/// An unknown number creates and keeps a channel bound to this device and sensor, so
			/// the indexer never returns null.
			/// </summary>
			public ConcreteDeviceSensorChannel this[OneBasedFeedbackChannelNumber channelNumber]
			{
				get
				{
					ConcreteDeviceSensorChannel channel = null;
					channels.TryGetValue(channelNumber, out channel);

					if (channel == null)
					{
						channel = new ConcreteDeviceSensorChannel(device, deviceSensor, channelNumber);
						channels.Add(channelNumber, channel);
					}

					return channel;
				}
			}

			private readonly IDevice device;
			private readonly IDeviceSensor deviceSensor;

			private readonly Dictionary<OneBasedFeedbackChannelNumber, ConcreteDeviceSensorChannel> channels =
				new Dictionary<OneBasedFeedbackChannelNumber, ConcreteDeviceSensorChannel>();

			/// <summary>
			/// Adapts the concrete channel enumerator to IDeviceSensorChannel by passing each call
			/// through.
			/// </summary>
			private sealed class Enumerator : IEnumerator<IDeviceSensorChannel>
			{
				private readonly IEnumerator<ConcreteDeviceSensorChannel> wrappedEnumerator;

				public Enumerator(IEnumerator<ConcreteDeviceSensorChannel> wrappedEnumerator)
				{
					this.wrappedEnumerator = wrappedEnumerator;
				}

				public IDeviceSensorChannel Current => wrappedEnumerator.Current;

				object System.Collections.IEnumerator.Current => wrappedEnumerator.Current;

				public bool MoveNext()
				{
					return wrappedEnumerator.MoveNext();
				}

				public void Reset()
				{
					wrappedEnumerator.Reset();
				}

				public void Dispose()
				{
					wrappedEnumerator.Dispose();
				}
			}

			public IEnumerator<IDeviceSensorChannel> GetEnumerator()
			{
				return new Enumerator(channels.Values.GetEnumerator());
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return channels.Values.GetEnumerator();
			}
		}

		private sealed partial class ConcreteDeviceSensor : IDeviceSensor
		{
			private readonly IDevice device;
			private readonly DeviceTargetSensorType deviceSensorType;
			private readonly ConcreteDeviceSensorChannels channels;

			/// <summary>
			/// The channel collection is built with this sensor, so channel events carry it as
			/// their sensor argument.
			/// </summary>
			public ConcreteDeviceSensor(IDevice device, DeviceTargetSensorType deviceSensorType)
			{
				this.device = device;
				this.deviceSensorType = deviceSensorType;
				channels = new ConcreteDeviceSensorChannels(device, this);
			}

			private ConcreteDeviceSensor()
			{
			}

			public event System.Action<ConcreteDeviceSensor> UseStateChanged;

			/// <summary>
			/// Same use-state tracking as the status extras: UseStateChanged fires only when the
			/// handler list goes from empty to non-empty or back.
			/// </summary>
			public event DeviceSensorConfigurationOptionChangedDelegate ConfigurationOptionChanged
			{
				add
				{
					var oldInUse = IsInUse;
					configurationOptionChanged += value;
					var newInUse = IsInUse;
					if (oldInUse != newInUse)
					{
						UseStateChanged?.Invoke(this);
					}
				}
				remove
				{
					var oldInUse = IsInUse;
					configurationOptionChanged -= value;
					var newInUse = IsInUse;
					if (oldInUse != newInUse)
					{
						UseStateChanged?.Invoke(this);
					}
				}
			}

			private event DeviceSensorConfigurationOptionChangedDelegate configurationOptionChanged;

			public event DeviceSensorChannelStatusChangedDelegate StatusChanged;

			/// <summary>
			/// Creates the channel if needed. The channel raises its own StatusChanged on a real
			/// change, and the sensor then raises its StatusChanged with the same arguments; for
			/// example a change from one status to another raises both, and repeating the same
			/// status raises neither.
			/// </summary>
			public void SetStatus(OneBasedFeedbackChannelNumber channelNumber, DeviceSensorStatus status)
			{
				var channel = channels[channelNumber];
				var oldStatus = channel.Status;
				channel.Status = status;

				if (channel.Status != oldStatus)
				{
					StatusChanged?.Invoke(device, this, channel, oldStatus);
				}
			}

			/// <summary>
			/// Stores the option and its callerId without raising configurationOptionChanged. An
			/// unset option logs an error and returns false with a default oldOption. An unchanged
			/// value returns false with oldOption equal to newOption and the stored callerId
			/// untouched. A changed value returns true with oldOption holding the previous value,
			/// and a new name returns true with a default oldOption.
			/// </summary>
			public bool TrySetConfigurationOptionNoCallback(
				DynamicProperty newOption, CallerId callerId, out DynamicProperty oldOption)
			{
				oldOption = default;
				if (!newOption.IsSet)
				{
					Debug.LogError("Device sensor configuration option is not valid");
					return false;
				}

				oldOption = newOption;
				ConfigurationOption oldConfigurationOption;
				if (configurationOptions.TryGetValue(newOption.Name, out oldConfigurationOption))
				{
					// Avoid creating possibility of callback oscillation by raising callback only when the value has changed.
					if (oldConfigurationOption.value == newOption.Value)
					{
						return false;
					}

					oldOption.Value = oldConfigurationOption.value;
					configurationOptions[newOption.Name] = new ConfigurationOption
					{
						callerId = callerId,
						value = newOption.Value,
					};
				}
				else
				{
					oldOption = default;
					configurationOptions.Add(newOption.Name, new ConfigurationOption
					{
						callerId = callerId,
						value = newOption.Value,
					});
				}

				return true;
			}

			public bool ConfigurationOptionChangedEventIsBeingRaised { get; private set; }

			/// <summary>
			/// Keyed by option name; each entry keeps the last stored value and the caller id that
			/// set it.
			/// </summary>
			private readonly Dictionary<string, ConfigurationOption> configurationOptions =
				new Dictionary<string, ConfigurationOption>();

			private Dictionary<string, ConfigurationOption> configurationOptionsIntermediateSnapshot;
			private Dictionary<string, ConfigurationOption> configurationOptionsFullSnapshot;
		}
	}
