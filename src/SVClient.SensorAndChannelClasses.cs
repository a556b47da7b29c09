/*
 * Holds the nested helper types that the biofeedback client uses for devices, data channels,
 * measurements and sessions. Device sensors keep named string configuration options, raise change
 * events for them and send final values through the shared instance; a container creates those
 * sensors on demand and keeps them sorted by sensor type. Per-measurement scalar and spectral
 * event groups report when they gain their first subscriber or lose their last one. Device-level
 * aggregators collect those reports into a live read-only set of measurement ids in use. Session,
 * pause handle, display pause and review types read state from the shared instance or call back
 * into it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

using UnityEngine;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Data;

using Activation = TeldeTix.Activation;
using Alive = TeldeTix.Alive;
using Biofeedback = TeldeTix.Biofeedback;
using Collections = TeldeTix.Collections;
using Diagnostics = TeldeTix.Diagnostics;
using Input = TeldeTix.Input;
using Links = TeldeTix.Links;
using Math = TeldeTix.Math;
using Session = TeldeTix.Session;
using SessionStatistics = TeldeTix.SessionStatistics;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, SessionStatistics.ISessionStatisticProvider, Links.ILinkPropertyProvider<Alive.Links.Enumeration.UtilLinkProperty>, Input.IKeyboardMonitor, Activation.IProductActivationManager, Activation.IFeedbackActivationManager, IBreathPacer, Biofeedback.IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, Links.ILinkPropertyProvider<Links.Enumeration.FeedbackLinkProperty>, Links.ILinkPropertyProvider<Links.Enumeration.GenericLinkProperty>, Biofeedback.IMeasurementRegistry, System.Collections.Generic.IEnumerable<Biofeedback.Measurement>, System.Collections.IEnumerable, IServerDisplayManager, Session.ISessionManager
{
    #region Biofeedback.DeviceSensors implementation

    private sealed partial class ConcreteDeviceSensor : IDeviceSensor
    {
        /// <summary>
        /// Stores one option, raises change events and sends the resulting value. Calls can be
        /// re-entrant: a listener may call back in while events are being raised. A nested call
        /// only snapshots the options and stores its value. The outermost call raises every event
        /// and does every send, so listeners see changes in order and each final value is sent
        /// once.
        /// </summary>
        public void SetConfigurationOption(DynamicProperty newOption, CallerId callerId, bool receivedFromServer)
        {
            // Reaching this with the flag set means a listener is calling back in. The snapshots
            // record the options as they were before this nested change.
            if (ConfigurationOptionChangedEventIsBeingRaised)
            {
                if (configurationOptionsIntermediateSnapshot == null)
                {
                    // Only the first nested call in a round creates this snapshot, so it holds the
                    // state from before all nested changes of that round.
                    configurationOptionsIntermediateSnapshot = new Dictionary<string, ConfigurationOption>(configurationOptions);
                }
                if (configurationOptionsFullSnapshot == null)
                {
                    // Unlike the intermediate snapshot, this one lives through the whole event
                    // loop. It is used afterwards to find every option that listeners changed.
                    configurationOptionsFullSnapshot = new Dictionary<string, ConfigurationOption>(configurationOptions);
                }
            }

            DynamicProperty prevOption;
            // If the store rejects the option, nothing is raised or sent. Snapshots taken just
            // above for a nested call are kept anyway.
            if (!TrySetConfigurationOptionNoCallback(newOption, callerId, out prevOption))
            {
                return;
            }

            // Only the outermost call gets past this test; nested calls have already returned
            // after storing their value.
            if (!ConfigurationOptionChangedEventIsBeingRaised)
            {
                ConfigurationOptionChangedEventIsBeingRaised = true;
                try
                {
                // On the first pass the intermediate snapshot is normally null, so only this
                // option's event is raised. If listeners make nested changes during a pass, they
                // create a new snapshot and the loop repeats. The loop ends after a pass in which
                // no listener changed anything.
                do
                {
                    if (configurationOptionsIntermediateSnapshot != null)
                    {
                        // The snapshot is taken and cleared before any event is raised. Nested
                        // calls made by listeners during this pass then build a fresh snapshot,
                        // which triggers another pass.
                        var wereOptions = configurationOptionsIntermediateSnapshot;
                        configurationOptionsIntermediateSnapshot = null;

                        foreach (var entry in configurationOptions)
                        {
                            ConfigurationOption wereOption;
                            // Values are strings, so != here compares their contents, not
                            // references.
                            if (wereOptions.TryGetValue(entry.Key, out wereOption))
                            {
                                if (entry.Value.value != wereOption.value)
                                {
                                    if (configurationOptionChanged != null)
                                    {
                                        configurationOptionChanged(
                                            device,
                                            this,
                                            new DynamicProperty(entry.Key, wereOption.value),
                                            new DynamicProperty(entry.Key, entry.Value.value),
                                            entry.Value.callerId);
                                    }
                                }
                            }
                            else
                            {
                                // An option that did not exist in the snapshot is reported with a
                                // default, unset DynamicProperty as its old value.
                                if (configurationOptionChanged != null)
                                {
                                    configurationOptionChanged(device, this, default(DynamicProperty), new DynamicProperty(entry.Key, entry.Value.value), entry.Value.callerId);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (configurationOptionChanged != null)
                        {
                            // No nested change has happened yet, so the event carries the previous
                            // and new values of the option passed in.
                            configurationOptionChanged(device, this, prevOption, newOption, callerId);
                        }
                    }

                } while (configurationOptionsIntermediateSnapshot != null);

                // Nested changes happened, so every option is compared to the full snapshot.
                // Listeners may have changed this option and others, and each change must reach
                // the server.
                if (configurationOptionsFullSnapshot != null)
                {
                    foreach (var entry in configurationOptions)
                    {
                        // The option passed to this call is judged against its own request, not
                        // against the snapshot.
                        if (entry.Key == newOption.Name)
                        {
                            var modifiedOption = entry.Value;
                            if (receivedFromServer)
                            {
                                // For example, the server sends gain "2" and a listener changes it
                                // to "3". The final "3" differs from "2", so "3" is sent back and
                                // the server learns the adjusted value. If the final value still
                                // equals what the server sent, nothing is echoed.
                                if (modifiedOption.value != newOption.Value)
                                {
                                    newOption.Value = modifiedOption.value;
                                    instance.SendDeviceSensorConfigurationOption(device, deviceSensorType, newOption);
                                }
                            }
                            else
                            {
                                // A local option with no earlier value is always sent. Otherwise
                                // it is sent only if the final value differs from the value before
                                // the call. For example, going from "1" to "2" and then back to
                                // "1" by a listener sends nothing.
                                if (!prevOption.IsSet || modifiedOption.value != prevOption.Value)
                                {
                                    newOption.Value = modifiedOption.value;
                                    instance.SendDeviceSensorConfigurationOption(device, deviceSensorType, newOption);
                                }
                            }
                        }
                        else
                        {
                            // Other options are sent if a listener changed them since the
                            // snapshot, or if they did not exist when the snapshot was taken.
                            ConfigurationOption snapshotOption;
                            if (configurationOptionsFullSnapshot.TryGetValue(entry.Key, out snapshotOption))
                            {
                                if (entry.Value.value != snapshotOption.value)
                                {
                                    instance.SendDeviceSensorConfigurationOption(device, deviceSensorType, new DynamicProperty(entry.Key, entry.Value.value));
                                }
                            }
                            else
                            {
                                instance.SendDeviceSensorConfigurationOption(device, deviceSensorType, new DynamicProperty(entry.Key, entry.Value.value));
                            }
                        }
                    }

                    // The snapshot is cleared so that the next outermost call starts without stale
                    // state.
                    configurationOptionsFullSnapshot = null;
                }
                else
                {
                    // No listener made a nested change, so only this option needs a send decision,
                    // using the same rules as above.
                    var modifiedOption = configurationOptions[newOption.Name];
                    if (receivedFromServer)
                    {
                        if (modifiedOption.value != newOption.Value)
                        {
                            newOption.Value = modifiedOption.value;
                            instance.SendDeviceSensorConfigurationOption(device, deviceSensorType, newOption);
                        }
                    }
                    else
                    {
                        if (!prevOption.IsSet || modifiedOption.value != prevOption.Value)
                        {
                            newOption.Value = modifiedOption.value;
                            instance.SendDeviceSensorConfigurationOption(device, deviceSensorType, newOption);
                        }
                    }
                }

                }
                finally
                {
                // This flag is reset in a finally block, so a listener or a send that throws does
                // not leave every later call on the nested path.
                ConfigurationOptionChangedEventIsBeingRaised = false;
                }
            }
        }
        /// <summary>
        /// The stored form of an option: its string value and the caller id of the last call that
        /// set it. That caller id is passed along with change events.
        /// </summary>
        struct ConfigurationOption
        {
            public string value;
            public CallerId callerId;
        }

        /// <summary>
        /// The shared counter is advanced before each call, so every local set gets a new id. The
        /// id is returned so the caller can recognise its own change when the event fires.
        /// </summary>
        public CallerId SetConfigurationOption(DynamicProperty newOption)
        {
            setConfigurationOptionCallerId.Advance();
            var configOptionCallerId = setConfigurationOptionCallerId;
            SetConfigurationOption(newOption, configOptionCallerId, false);
            return configOptionCallerId;
        }

        /// <summary>
        /// Same path as a local set, but flagged as coming from the server. A value is echoed only
        /// if listeners changed what the server sent.
        /// </summary>
        public void ReceiveConfigurationOption(DynamicProperty option)
        {
            setConfigurationOptionCallerId.Advance();
            var configOptionCallerId = setConfigurationOptionCallerId;
            SetConfigurationOption(option, configOptionCallerId, true);
        }

        /// <summary>
        /// A null or empty name and an unknown option both return a default DynamicProperty rather
        /// than throwing.
        /// </summary>
        public DynamicProperty GetConfigurationOption(string optionName)
        {
            if (string.IsNullOrEmpty(optionName))
            {
                return new DynamicProperty();
            }

            ConfigurationOption option;
            if (!configurationOptions.TryGetValue(optionName, out option))
            {
                return new DynamicProperty();
            }
            return new DynamicProperty(optionName, option.value);
        }

        public DeviceTargetSensorType SensorType
        {
            get
            {
                return deviceSensorType;
            }
        }

        /// <summary>
        /// True while any handler is subscribed to the change event, whether it was attached
        /// directly or through the container.
        /// </summary>
        public bool IsInUse
        {
            get
            {
                return configurationOptionChanged != null;
            }
        }

        /// <summary>
        /// The explicit interface property and the public one below return the same channels
        /// object; only the declared type differs.
        /// </summary>
        IDeviceSensorChannels IDeviceSensor.Channel
        {
            get
            {
                return channels;
            }
        }

        public ConcreteDeviceSensorChannels Channel
        {
            get
            {
                return channels;
            }
        }
    }
    // Container for DeviceSensors that manages lifetimes of individual sensor subscriptions
    private sealed class ConcreteDeviceSensors : IDeviceSensors
    {
        /// <summary>
        /// The device is passed to every sensor that the indexer creates later.
        /// </summary>
        public ConcreteDeviceSensors(SVClient.Device device)
        {
            this.device = device;
        }
        private ConcreteDeviceSensors()
            : this(null)
        {
        }

        /// <summary>
        /// Reading this indexer has a side effect: a sensor type not seen before is created and
        /// added for good. Null and Any are not real sensor types and return null.
        /// </summary>
        public ConcreteDeviceSensor this[DeviceTargetSensorType sensorType]
        {
            get
            {
                if (sensorType == DeviceTargetSensorType.Null || sensorType == DeviceTargetSensorType.Any)
                {
                    return null;
                }

                // The comparer looks only at sensorType, so a key with no sensor is enough for the
                // search.
                int n = items.BinarySearch(new SensorItem() { sensorType = sensorType }, itemComparer);
                if (n >= 0)
                {
                    return items[n].sensor;
                }
                // When the search misses, n is the bitwise complement of the insertion point. For
                // example, if the list holds two sensors whose types sort before and after the
                // requested one, n is -2 and ~n inserts at index 1, so the list stays sorted.
                ConcreteDeviceSensor sensor = new ConcreteDeviceSensor(device, sensorType);
                // A new sensor gets every handler already on the container. If there are none, the
                // delegate is null and += adds nothing.
                sensor.ConfigurationOptionChanged += configurationOptionChanged;
                items.Insert(~n, new SensorItem() { sensorType = sensorType, sensor = sensor });
                return sensor;
            }
        }

        IDeviceSensor IDeviceSensors.this[DeviceTargetSensorType sensorType]
        {
            get
            {
                return this[sensorType];
            }
        }

        /// <summary>
        /// Index order follows the sorted sensor type, not the order in which sensors were created.
        /// </summary>
        public ConcreteDeviceSensor this[int index]
        {
            get
            {
                return items[index].sensor;
            }
        }

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        private event DeviceSensorConfigurationOptionChangedDelegate configurationOptionChanged;

        /// <summary>
        /// A handler goes both on the container, so sensors created later get it, and on each
        /// sensor that already exists. Removal undoes both.
        /// </summary>
        public event DeviceSensorConfigurationOptionChangedDelegate ConfigurationOptionChanged
        {
            add
            {
                configurationOptionChanged += value;
                for (int i = 0; i < items.Count; ++i)
                {
                    items[i].sensor.ConfigurationOptionChanged += value;
                }
            }
            remove
            {
                configurationOptionChanged -= value;
                for (int i = 0; i < items.Count; ++i)
                {
                    items[i].sensor.ConfigurationOptionChanged -= value;
                }
            }
        }

        /// <summary>
        /// A sorted list entry that pairs a sensor with the type used as its search key.
        /// </summary>
        struct SensorItem
        {
            public DeviceTargetSensorType sensorType;
            public ConcreteDeviceSensor sensor;
        }

        /// <summary>
        /// Orders entries only by sensor type, which matches the key used by BinarySearch and by
        /// the insertion point.
        /// </summary>
        sealed class ItemComparer : IComparer<SensorItem>
        {
            public int Compare(SensorItem x, SensorItem y)
            {
                return x.sensorType.CompareTo(y.sensorType);
            }
        }

        private static readonly ItemComparer itemComparer = new ItemComparer();
        private readonly List<SensorItem> items = new List<SensorItem>();
        private readonly SVClient.Device device;
    }

    #endregion

    // Encapsulates data to publish via events
    // Used by both scalar and spectral data channels
    private class DataChannel : IDataChannel, ITemporal
    {
        #region IDataChannel and ITemporal implementation

        public float? OwnTime { get; set; }
        public float? DeviceTime { get; set; }
        public DataChannelValue Value { get; set; }
        public Color? Color { get; set; }
        public bool IsActual { get; set; }
        public bool? IsPaused { get; set; }

        #endregion

        #region IScalarDataChannel implementation
        public ScalarDataChannelUpdateFlag UpdateFlags { get; set; }
        #endregion

        #region ISpectralDataChannel
        public string MeasurementId { get; set; }
        #endregion

        /// <summary>
        /// Resets the per-update fields. IsActual and MeasurementId are kept.
        /// </summary>
        public void Clear()
        {
            OwnTime = null;
            DeviceTime = null;
            Value = new DataChannelValue();
            Color = null;
            IsPaused = null;
            UpdateFlags = ScalarDataChannelUpdateFlag.None;
        }
    }

    // Encapsulates spectral data channel data.
    private class SpectralDataChannel : ISpectralDataChannel, ITemporal
    {
        #region ITemporal implementation

        public bool IsActual { get; set; }
        public float? OwnTime { get; set; }
        public float? DeviceTime { get; set; }
        #endregion

        #region ISpectralDataChannel implementation

        #region Bin managenemt
        // Calling this routine is a bit expensive. It's called once per received packet containing the data.
        // Expansion and contraction might be good enough to not make allocations small enough to not
        // require GC collection. But if it's too slow it could be done with double buffering(copying or pointer mocus).
        private void Reallocate()
        {
            // The array only grows and never shrinks, so its length can be larger than binCount.
            // For example, with a length of 8, setting BinCount to 4 keeps the array, while
            // setting it to 10 resizes it to 10 and keeps the first 8 entries.
            if (bins != null && bins.Length >= binCount)
            {
                return;
            }
            Array.Resize(ref bins, binCount);
        }
        public int BinCount
        {
            get
            {
                return binCount;
            }
            set
            {
                // An unchanged count skips reallocation.
                if (value != binCount)
                {
                    binCount = value;
                    Reallocate();
                }
            }
        }
        public Vector2? this[int binIndex]
        {
            get
            {
                // Reading outside the current count returns an empty Vector2? instead of throwing,
                // even if the array is longer.
                if (binIndex < 0 || binIndex >= binCount)
                {
                    return new Vector2?();
                }
                return bins[binIndex];
            }
            set
            {
                // Writing past the end extends the count to cover the index. A negative index
                // reaches the array access and throws there.
                if (binIndex >= binCount)
                {
                    binCount = binIndex + 1;
                    Reallocate();
                }
                bins[binIndex] = value;
            }
        }
        #endregion
        public bool? IsPaused { get; set; }

        /// <summary>
        /// Only the count drops to zero. The array and its old entries are kept and can be seen
        /// again if the count is raised without a resize.
        /// </summary>
        public void Clear()
        {
            OwnTime = null;
            DeviceTime = null;
            binCount = 0;
            IsPaused = null;
        }
        #endregion

        private Vector2?[] bins;
        private int binCount;
    }

    // Helper, manages subscription for UrgentMeasurementDelegate events
    // Converts u3d-managed events to delegate collections
    private class UrgentMeasurementEvent
    {
        /// <summary>
        /// Empty means the wrapped event has no subscribers. Invoke then does nothing.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return ManagedEvent == null;
            }
        }
        public event UrgentMeasurementDelegate ManagedEvent;
        public void Invoke(Measurement measurement, IDataChannel dataChannel)
        {
            if(ManagedEvent != null)
            {
                ManagedEvent(measurement, dataChannel);
            }
        }
    }


    // An event group that represents a specific measurement (and measurementId) for a scalar data channel
    // Takes care of subscribing and unsubscribing
    // To be aggregated by a container (device event group) that intercepts use state changes
    private class ConcreteScalarDataChannelEvents : IScalarDataChannelEvents
    {
        public ConcreteScalarDataChannelEvents(string measurementId)
        {
            MeasurementId = measurementId;
        }

        private ConcreteScalarDataChannelEvents()
        {
        }

        // triggered by a subscriber unsubscribed (event becomes null) or subscribed (event becomes non-null)
        // is usually intercepted by an aggregator
        public event System.Action<ConcreteScalarDataChannelEvents> UseStateChanged;

        private event DataChannelUpdatedDelegate dataChannelUpdated;

        /// <summary>
        /// Use state is compared before and after the change, so UseStateChanged fires only when
        /// the first handler is added or the last one is removed. Adding a second handler, or
        /// removing one that was never added, stays silent.
        /// </summary>
        public event DataChannelUpdatedDelegate Updated
        {
            add
            {
                bool wasInUse = IsInUse;
                dataChannelUpdated += value;
                bool isInUse = IsInUse;
                if (wasInUse != isInUse && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
            remove
            {
                bool wasInUse = IsInUse;
                dataChannelUpdated -= value;
                bool isInUse = IsInUse;
                if (wasInUse != isInUse && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
        }

        /// <summary>
        /// Subscribers receive this group's MeasurementId along with the device, the channel and
        /// the flags.
        /// </summary>
        public void InvokeUpdate(IDevice device, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags)
        {
            if (dataChannelUpdated != null)
            {
                dataChannelUpdated(device, MeasurementId, dataChannel, flags);
            }
        }

        public bool IsInUse
        {
            get
            {
                return dataChannelUpdated != null;
            }
        }

        public readonly string MeasurementId;
    }
    // Represents a specific measurement (and measurementId) for a spectral data channel
    // Takes care of subscribing and unsubscribing
    // To be aggregated by a container (device spectral group) that intercepts use state changes
    private class ConcreteSpectralDataChannelEvents : ISpectralDataChannelEvents
    {
        public ConcreteSpectralDataChannelEvents(string measurementId)
        {
            MeasurementId = measurementId;
        }

        private ConcreteSpectralDataChannelEvents()
        {
        }

        // triggered by a subscriber unsubscribed (event becomes null) or subscribed (event becomes non-null)
        // is usually intercepted by an aggregator
        public event System.Action<ConcreteSpectralDataChannelEvents> UseStateChanged;

        private event SpectralDataChannelUpdatedDelegate dataChannelUpdated;

        /// <summary>
        /// Works the same way as the scalar version: notification fires only on a change between
        /// having subscribers and having none.
        /// </summary>
        public event SpectralDataChannelUpdatedDelegate Updated
        {
            add
            {
                bool wasInUse = IsInUse;
                dataChannelUpdated += value;
                bool isInUse = IsInUse;
                if (wasInUse != isInUse && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
            remove
            {
                bool wasInUse = IsInUse;
                dataChannelUpdated -= value;
                bool isInUse = IsInUse;
                if (wasInUse != isInUse && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
        }

        public void InvokeUpdate(IDevice device, ISpectralDataChannel dataChannel)
        {
            if (dataChannelUpdated != null)
            {
                dataChannelUpdated(device, MeasurementId, dataChannel);
            }
        }

        public bool IsInUse
        {
            get
            {
                return dataChannelUpdated != null;
            }
        }

        public readonly string MeasurementId;
    }


    // This is constructed like ReadonlyHashSet<string> without actually using HashSet<string>
    // Potential use: return this object instead of allocating a new set each time a property is accessed
    private class ReadonlyCollection<T, U> : ICollection<T>, IEnumerable<T>, System.Collections.IEnumerable where U : ICollection<T>
    {
        #region ICollection implementation
        /// <summary>
        /// A null wrapped collection behaves as empty: the count is 0, Contains returns false, and
        /// CopyTo and enumeration do nothing.
        /// </summary>
        public int Count
        {
            get
            {
                if (WrappedObject == null)
                {
                    return 0;
                }
                return WrappedObject.Count;
            }
        }
        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Every mutating ICollection member throws. The owner changes the contents through
        /// WrappedObject instead.
        /// </summary>
        public void Add(T item)
        {
            throw new InvalidOperationException("Collection is readonly");
        }
        public void Clear()
        {
            throw new InvalidOperationException("Collection is readonly");
        }
        public bool Contains(T item)
        {
            if (WrappedObject == null)
            {
                return false;
            }
            return WrappedObject.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            if (WrappedObject == null)
            {
                return;
            }
            WrappedObject.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// With no wrapped collection, the enumerator of a new empty list is returned, so callers
        /// never get null.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            var set = (IEnumerable<T>)WrappedObject;
            // Clever hack to return non-null IEnumerable when holded set reference is null
            if (set == null)
            {
                set = new List<T>();
                return set.GetEnumerator();
            }
            return set.GetEnumerator();
        }

        public bool Remove(T item)
        {
            throw new InvalidOperationException("Collection is readonly");
        }

        /// <summary>
        /// The non-generic enumerator goes through the generic one, so the null handling applies to
        /// both.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return ((IEnumerable<T>)this).GetEnumerator();
        }

        #endregion

        /// <summary>
        /// A public field, so the owning class can fill or swap the underlying collection while
        /// consumers see only the read-only view.
        /// </summary>
        public U WrappedObject;
    }

    // Represents a group of events a device sensor subscriptions
    // Takes care of subscribing and unsubscribing
    private class ConcreteDeviceScalarDataChannelEvents : IDeviceScalarDataChannelEvents
    {
        #region IDeviceScalarDataChannelEvents, IDeviceSpectralDataChannelEvents

        public event System.Action<ConcreteDeviceScalarDataChannelEvents> UseStateChanged;

        /// <summary>
        /// Explicit interface access returns the same per-measurement group as the public indexer,
        /// creating it if needed.
        /// </summary>
        IScalarDataChannelEvents IDeviceScalarDataChannelEvents.this[string measurementId]
        {
            get
            {
                return this[measurementId];
            }
        }

        /// <summary>
        /// Returns the live read-only view, not a copy, so it reflects later subscription changes.
        /// </summary>
        public ICollection<string> MeasurementsInUse
        {
            get
            {
                return measurementsInUse;
            }
        }

        #endregion

        /// <summary>
        /// Groups are created on the first lookup and kept. This aggregator listens to each group's
        /// use state from creation onward. A null measurementId makes the dictionary throw.
        /// </summary>
        public ConcreteScalarDataChannelEvents this[string measurementId]
        {
            get
            {
                ConcreteScalarDataChannelEvents events = null;
                if (!eventCollection.TryGetValue(measurementId, out events))
                {
                    events = new ConcreteScalarDataChannelEvents(measurementId);
                    events.UseStateChanged += OnUseStateChanged;
                    eventCollection.Add(measurementId, events);
                }
                return events;
            }
        }

        /// <summary>
        /// Mirrors one group's use state into the set. Because HashSet ignores a duplicate Add and
        /// a Remove of a missing id, comparing counts shows whether the set really changed.
        /// </summary>
        private void OnUseStateChanged(ConcreteScalarDataChannelEvents events)
        {
            if(events.IsInUse)
            {
                var before = measurementsInUse.Count;
                measurementsInUse.WrappedObject.Add(events.MeasurementId);
                // This fires whenever an id joins or leaves the set, not only when the set goes
                // from empty to non-empty. IsInUse covers that coarser state.
                if (measurementsInUse.Count != before && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
            else
            {
                var before = measurementsInUse.Count;
                measurementsInUse.WrappedObject.Remove(events.MeasurementId);
                if (measurementsInUse.Count != before && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
        }

        public bool IsInUse
        {
            get
            {
                return measurementsInUse.Count > 0;
            }
        }


        /// <summary>
        /// The view and the HashSet it wraps are created together, so WrappedObject is never null
        /// here.
        /// </summary>
        readonly ReadonlyCollection<string, HashSet<string>> measurementsInUse = new ReadonlyCollection<string, HashSet<string>>()
        {
            WrappedObject = new HashSet<string>()
        };

        Dictionary<string, ConcreteScalarDataChannelEvents> eventCollection = new Dictionary<string, ConcreteScalarDataChannelEvents>();
    }
    // Represents a group of event aggregators for a device spectral subscriptions
    // Takes care of subscribing and unsubscribing
    private class ConcreteDeviceSpectralDataChannelEvents : IDeviceSpectralDataChannelEvents
    {
        #region IDeviceScalarDataChannelEvents, IDeviceSpectralDataChannelEvents

        /// <summary>
        /// Raised each time the set of spectral measurement ids in use changes, in the same way as
        /// the scalar aggregator.
        /// </summary>
        public event System.Action<ConcreteDeviceSpectralDataChannelEvents> UseStateChanged;

        ISpectralDataChannelEvents IDeviceSpectralDataChannelEvents.this[string measurementId]
        {
            get
            {
                return this[measurementId];
            }
        }

        public ICollection<string> MeasurementsInUse
        {
            get
            {
                return measurementsInUse;
            }
        }
        #endregion

        /// <summary>
        /// Same lazy creation and use-state wiring as the scalar aggregator, but for spectral
        /// groups.
        /// </summary>
        public ConcreteSpectralDataChannelEvents this[string measurementId]
        {
            get
            {
                ConcreteSpectralDataChannelEvents events = null;
                if (!eventCollection.TryGetValue(measurementId, out events))
                {
                    events = new ConcreteSpectralDataChannelEvents(measurementId);
                    events.UseStateChanged += OnUseStateChanged;
                    eventCollection.Add(measurementId, events);
                }
                return events;
            }
        }

        /// <summary>
        /// Adds or removes the group's id depending on whether it now has subscribers. The
        /// aggregator is notified only if the set's count changed.
        /// </summary>
        private void OnUseStateChanged(ConcreteSpectralDataChannelEvents events)
        {
            if (events.IsInUse)
            {
                var before = measurementsInUse.Count;
                measurementsInUse.WrappedObject.Add(events.MeasurementId);
                if (measurementsInUse.Count != before && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
            else
            {
                var before = measurementsInUse.Count;
                measurementsInUse.WrappedObject.Remove(events.MeasurementId);
                if (measurementsInUse.Count != before && UseStateChanged != null)
                {
                    UseStateChanged(this);
                }
            }
        }

        public bool IsInUse
        {
            get
            {
                return measurementsInUse.Count > 0;
            }
        }
        

        readonly ReadonlyCollection<string, HashSet<string>> measurementsInUse = new ReadonlyCollection<string, HashSet<string>>()
        {
            WrappedObject = new HashSet<string>()
        };


        Dictionary<string, ConcreteSpectralDataChannelEvents> eventCollection = new Dictionary<string, ConcreteSpectralDataChannelEvents>();
    }

    /// <summary>
    /// A plain holder whose public fields are both filled in by the constructor.
    /// </summary>
    public class ButtonsQueue
    {
        public ButtonsQueue()
        {
            buttonsStateQueue = new Queue<uint>();
            requestedObjectFrame = new Dictionary<System.Object, int>();
        }

        public Queue<uint> buttonsStateQueue;
        public Dictionary<System.Object, int> requestedObjectFrame;
    }

    #region Measurements helper class converted between the external API to the internal server representation.

    // supplies only getters and setters available 
    private class MeasurementImpl : Measurement
    {
        #region Measurement implementation

        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        /// <summary>
        /// Name has only a setter here. Code holding this type can assign it but cannot read it
        /// through this property.
        /// </summary>
        public string Name
        {
            set
            {
                name = value;
            }
        }
        public string Units
        {
            get
            {
                return units;
            }
            set
            {
                units = value;
            }
        }
        public string ShortUnits
        {
            get
            {
                return shortUnits;
            }
            set
            {
                shortUnits = value;
            }
        }
        public Math.Range Range
        {
            get
            {
                return range;
            }
            set
            {
                range = value;
            }
        }
        public bool IsSpectral
        {
            get
            {
                return isSpectral;
            }
            set
            {
                isSpectral = value;
            }
        }
        public bool IsActual
        {
            get
            {
                return isActual;
            }
            set
            {
                isActual = value;
            }
        }
        public string XmlAttribute { get; set; }
        public bool ReverseRange
        {
            get
            {
                return reverseRange;
            }
            set
            {
                reverseRange = value;
            }
        }
        /// <summary>
        /// Both accessors delegate to GetSensorTypes and SetSensorTypes, so any conversion happens
        /// there and not in this property.
        /// </summary>
        public Collections.ReadOnlyCollectionView<DeviceSensorType> SensorTypes
        {
            get
            {
                return GetSensorTypes();
            }
            set
            {
                SetSensorTypes(value);
            }
        }

        #endregion
    }

    /// <summary>
    /// Exposes an enumerator of MeasurementImpl as an enumerator of Measurement. Every call,
    /// including Dispose, is forwarded to the wrapped enumerator.
    /// </summary>
    private class MeasurementEnumerator : IEnumerator<Measurement>
    {
        readonly IEnumerator<MeasurementImpl> wrappedEnumerator;
        public MeasurementEnumerator(IEnumerator<MeasurementImpl> wrappedEnumerator)
        {
            this.wrappedEnumerator = wrappedEnumerator;
        }
        public Measurement Current
        {
            get
            {
                return wrappedEnumerator.Current;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                return wrappedEnumerator.Current;
            }
        }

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

    #endregion

    #region Display pause helper class

    private class DisplayPause : IServerDisplayPause
    {
        /// <summary>
        /// The handle carries an index. Release passes the handle itself to the instance, which
        /// uses it to find the pause to end.
        /// </summary>
        public int Index { get; set; }
        public void Release()
        {
            instance.ReleaseDisplayPause(this);
        }
    }

    #endregion

    #region ISession server-side implementation

    private class ServerSession : Session.ISession
    {
        /// <summary>
        /// The stopwatch is created on first access, so reading Time also creates it.
        /// </summary>
        public Diagnostics.StopWatch Timer
        {
            get
            {
                if (timer == null)
                {
                    timer = new Diagnostics.StopWatch();
                }
                return timer;
            }
        }

        public float Time
        {
            get
            {
                return this.Timer.Time;
            }
        }

        public bool IsRecording { get; set; }
        public bool IsPaused { get; set; }
        // Actually should be constructed on the fly
        public Session.SessionStatus Status
        {
            // A new status value is built on every read from the two flags, so it never goes
            // stale.
            get
            {
                return new Session.SessionStatus()
                {
                    IsRecording = IsRecording,
                    IsPaused = IsPaused,
                };
            }
        }

        public string Type { get; set; }
        public string Subtype { get; set; }

        public string FileName { get; set; }

        // PauseRequestCount is a counter somewhat detached from the rest of the class
        // It allows modifying it from other objects (e.g. SessionPauseHandle) and reflects
        // the state changes by triggering client messages in appropriate places
        public sealed class ConcreteSessionPauseRequestCounter : Session.ISessionPauseRequestCounter
        {
            /// <summary>
            /// Keeps a previous and a current count for each pause type. The owner can compare the
            /// two to detect a change.
            /// </summary>
            public struct Data
            {
                public int oldValue;
                public int currentValue;
            }
            private System.Collections.Generic.IDictionary<Session.SessionPauseType, Data> impl;

            public Data this[Session.SessionPauseType pauseRequestType]
            {
                // A missing dictionary or a missing pause type both read as zero counts.
                get
                {
                    if(impl == null)
                    {
                        return new Data();
                    }
                    Data pauseRequestCount;
                    impl.TryGetValue(pauseRequestType, out pauseRequestCount);
                    return pauseRequestCount;
                }
                set
                {
                    if(impl == null)
                    {
                        // Writing all-zero data before any entry exists is dropped. This avoids
                        // creating the dictionary just to store zeros.
                        if(value.oldValue == 0 && value.currentValue == 0)
                        {
                            return;
                        }
                        impl = new System.Collections.Generic.Dictionary<Session.SessionPauseType, Data>();
                    }
                    impl[pauseRequestType] = value;
                }
            }

            /// <summary>
            /// Through the interface only the current count is visible, and it cannot be written.
            /// </summary>
            int Session.ISessionPauseRequestCounter.this[Session.SessionPauseType pauseRequestType]
            {
                get
                {
                    return this[pauseRequestType].currentValue;
                }
            }
        }

        private ConcreteSessionPauseRequestCounter pauseRequestCounter;
        /// <summary>
        /// The counter is created on first access and then reused, so changes made through it
        /// persist for this session.
        /// </summary>
        public ConcreteSessionPauseRequestCounter PauseRequestCount
        {
            get
            {
                if(pauseRequestCounter == null)
                {
                    pauseRequestCounter = new ConcreteSessionPauseRequestCounter();
                }
                return pauseRequestCounter;
            }
        }

        private Diagnostics.StopWatch timer;

        #region ISession implementation

        Session.ISessionPauseRequestCounter Session.ISession.PauseRequestCount
        {
            get
            {
                return PauseRequestCount;
            }
        }

        #endregion
    }
    #endregion

    #region Session.SessionPauseHandle support

    private class SessionPauseHandle : Session.ISessionPauseHandle
    {
        public int Index { get; set; }
        public Session.SessionPauseType PauseType { get; set; }
        /// <summary>
        /// Close and Detach both pass this handle to the instance, which interprets its Index and
        /// PauseType.
        /// </summary>
        public void Close()
        {
            instance.ReleaseSessionPauseHandle(this);
        }
        public void Detach()
        {
            instance.DetachSessionPauseHandle(this);
        }
    }

    #endregion

    #region IProductActivationManager

    public enum ActivationAction { Register, Upgrade, Transfer }
    #endregion

    #region IBreathPacer

    public enum BackgroundSoundType
    {
        Off,
        RewardBeep,
        RewardBeep_BreathPacer,
        BreathPacer,
        RewardBeep_GentlePacer,
        GentlePacer,
        RewardBeep_FlowingPacer,
        FlowingPacer,
        RewardBeep_FuturisticPacer,
        FuturisticPacer,
        RewardBeep_QuietPacer,
        QuietPacer,
        RewardBeep_Breathing,
        Breathing,


        /// <summary>
        /// Count follows the last real member, so it equals the number of sound types, 14, and can
        /// serve as an exclusive upper bound.
        /// </summary>
        Count,

    }

    /// <summary>
    /// Bit flags that combine: All is 3, meaning both UserPreference and ApplyToPacer.
    /// </summary>
    [System.Flags]
    public enum CustomBreathPacerCommandFlag : uint
    {
        None = 0,
        UserPreference = 1,
        ApplyToPacer = 2,
        All = UserPreference | ApplyToPacer
    }
    #endregion

    #region Biofeedback.IMeasurementRegistry

    public delegate void MarkerAddEventDelegate(float timeStamp, float value, string measurementId);

    #endregion

    #region IServerDisplayManager

    /// <summary>
    /// The explicit numbers fix each role's value regardless of member order.
    /// </summary>
    public enum ClientRole
    {
        PrimaryDisplay = 0,
        AuxiliaryDisplay = 1,
        MainLobby = 2

    }

    private interface ICommonPackageConfig
    {
        ClientRole ClientRole { get; }
        string SocketClientId { get; }
        string OwnDisplayId { get; }
    }

    /// <summary>
    /// The interface only allows Data to be assigned; it never reads it back.
    /// </summary>
    private interface IPrivateRequest
    {
        string Data { set; }
    }
    #endregion
    #region ISessionManager

    public delegate void NewSessionEventDelegate(NewSessionEventType eventType, string path);

    #endregion

    #region Links.IAdvancedCommandReceiver
    public static class AdvancedGraphing
    {
        public struct SessionReview
        {
            public string SessionFileName
            {
                get
                {
                    // With no playback control, both file name properties return null instead of
                    // reading playback state.
                    if (instance.SessionPlaybackControl == null)
                    {
                        return null;
                    }
                    return instance.sessionPlayback.actualSessionFileName;
                }
            }
            public string SessionPlaybackDataFileName
            {
                get
                {
                    if (instance.SessionPlaybackControl == null)
                    {
                        return null;
                    }
                    return instance.sessionPlayback.playbackDataFileName;
                }
            }

            public bool IsInitializing
            {
                get
                {
                    // True only for a non-empty requested file name. Unlike the file name
                    // properties, this one does not check the playback control first.
                    return instance.sessionPlayback.requestedSessionFileName != null && instance.sessionPlayback.requestedSessionFileName.Length > 0;
                }
            }

            /// <summary>
            /// Start and end times are returned through out parameters, computed from a session
            /// file path and a playback data file path.
            /// </summary>
            public delegate void GetSessionStartEndTime(string fullPathToSession, string fullPathToSessionPlaybackData, out float sessionStartTime, out float sessionEndTime);
        }
    }
    #endregion

    /// <summary>
    /// The option is passed as a name and value pair of strings, together with the device it
    /// belongs to.
    /// </summary>
    public delegate void DeviceConfigurationOptionValueChangeDelegate(IDevice device, string optionName, string optionValue);

    public delegate void HeartBeatEventDelegate(float interBeatInterval, float timeStamp, string measurementId);

    public delegate void CurrentTemperatureScaleChangedDelegate(TemperatureScale oldTemperatureScale);
}
