/*
 * Wraps a biofeedback device and its measurement registry behind the same interfaces, so that
 * single measurements can be overridden with metadata and values supplied locally. Measurements,
 * channels and events that are not overridden read through to the wrapped objects, with the
 * decorator as sender and its own channel wrappers in place of the device's. Overriding a
 * measurement detaches its CustomMeasurement, its channel wrappers and its per-measurement event
 * wrappers from the wrapped objects, and device events for that id are then dropped. Notifications
 * caused by overrides and by locally written values are queued in a Unity MonoBehaviour and raised
 * from its LateUpdate on the next frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TeldeTix.Collections;
using TeldeTix.Data;

namespace TeldeTix.Biofeedback
{
    /// <summary>
    /// One object serves as both the device and its measurement registry. Enumerating it yields the
    /// registry's actual measurements as decorator wrappers. Callers receive wrappers rather than
    /// the wrapped device's channels or measurements.
    /// </summary>
    public class DeviceDecorator : IDevice, IMeasurementRegistry, IEnumerable<Measurement>
    {
        private readonly IDevice device;
        private readonly IMeasurementRegistry measurementRegistry;
        /// <summary>
        /// Holds ids passed to SetMeasurementOverride, and nothing in this class removes them.
        /// Membership makes newly created wrappers have no device or registry behind them, and
        /// makes device and registry events for the id be dropped.
        /// </summary>
        private readonly HashSet<string> overriddenMeasurementIds = new HashSet<string>();
        /// <summary>
        /// Holds every id the decorator knows, whether it comes from the registry or from an
        /// override. It gates the channel lookups: an id with no entry here never gets a channel.
        /// </summary>
        private readonly Dictionary<string, CustomMeasurement> measurements = new Dictionary<string, CustomMeasurement>();
        /// <summary>
        /// Filled on demand by GetScalarDataChannel. An entry can stay after its channel stops
        /// being actual, and lookups then return null for it.
        /// </summary>
        private readonly Dictionary<string, DelegatingScalarDataChannel> scalarDataChannels = new Dictionary<string, DelegatingScalarDataChannel>();
        private readonly Dictionary<string, DelegatingSpectralDataChannel> spectralDataChannels = new Dictionary<string, DelegatingSpectralDataChannel>();

        /// <summary>
        /// Seeds measurements with a wrapper for each measurement the registry enumerates right
        /// now. It then subscribes to the registry's PopulationChanged for the life of the
        /// decorator. Unlike the other upstream hooks, this one does not depend on the decorator
        /// having subscribers of its own.
        /// </summary>
        public DeviceDecorator(IDevice device, IMeasurementRegistry measurementRegistry)
        {
            this.device = device;
            this.measurementRegistry = measurementRegistry;
            foreach (var measurement in measurementRegistry) FindMeasurement(measurement.Id);
            measurementRegistry.PopulationChanged += OnPopulationChanged;
        }

        private DeviceDecorator() { }

        #region Device events support

        /// <summary>
        /// These are the backing delegates for the public events further down. Their add accessors
        /// keep the wrapped device hooked only while the matching delegate is non-null.
        /// </summary>
        private event DataChannelUpdatedDelegate scalarDataChannelUpdated;
        private event SpectralDataChannelUpdatedDelegate spectralDataChannelUpdated;
        private event DeviceConnectionStringChangedDelegate connectionStringChanged;
        private event DeviceSensorConfigurationOptionChangedDelegate sensorConfigurationOptionChanged;
        /// <summary>
        /// Both are created lazily by the properties below, on first use through IDevice or
        /// SetMeasurementOverride. Code that must not create them reads these fields directly.
        /// </summary>
        private DelegatingDeviceScalarDataChannelEvents scalarDataChannelEvents;
        private DelegatingDeviceSpectralDataChannelEvents spectralDataChannelEvents;

        /// <summary>
        /// Lazily wraps the device's per-measurement scalar events. Each device update for one id
        /// goes through the three-argument OnScalarDataChannelUpdated before it reaches the
        /// decorator's own subscribers.
        /// </summary>
        private DelegatingDeviceScalarDataChannelEvents ScalarDataChannelEvents
        {
            get
            {
                if (scalarDataChannelEvents != null) return scalarDataChannelEvents;
                // device.ScalarDataChannelEvents is read once, here, and the wrapper keeps that
                // reference.
                scalarDataChannelEvents = new DelegatingDeviceScalarDataChannelEvents(device.ScalarDataChannelEvents, OnScalarDataChannelUpdated);
                scalarDataChannelEvents.IdleStateChanged += OnIdleStateChanged;
                return scalarDataChannelEvents;
            }
        }

        private DelegatingDeviceSpectralDataChannelEvents SpectralDataChannelEvents
        {
            get
            {
                if (spectralDataChannelEvents != null) return spectralDataChannelEvents;
                spectralDataChannelEvents = new DelegatingDeviceSpectralDataChannelEvents(device.SpectralDataChannelEvents, OnSpectralDataChannelUpdated);
                spectralDataChannelEvents.IdleStateChanged += OnIdleStateChanged;
                return spectralDataChannelEvents;
            }
        }

        /// <summary>
        /// Hooked to the wrapped device's DataChannelUpdated while the decorator has
        /// DataChannelUpdated subscribers. The device's channel argument is discarded and replaced
        /// with the decorator's wrapper, so subscribers see the decorator as sender and read values
        /// through the wrapper. Overridden ids return early, because their updates are raised from
        /// AsyncHandler instead.
        /// </summary>
        private void OnScalarDataChannelUpdated(IDevice device, string measurementId, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags)
        {
            if (overriddenMeasurementIds.Contains(measurementId)) return;
            var channel = GetScalarDataChannel(measurementId);
            // Null when the id is not in measurements, for example an update for an id the
            // registry never reported. It is also null when the device no longer has an actual
            // channel for the id.
            if (channel == null)
            {
                Debug.LogError("No data channel for " + measurementId + " measurement");
                return;
            }
            if (scalarDataChannelUpdated != null)
            {
                scalarDataChannelUpdated(this, measurementId, channel, flags);
            }
        }

        /// <summary>
        /// Per-measurement counterpart, called through DelegatingScalarDataChannelEvents.Handler
        /// when the device's event for one id fires. It re-raises the update on that same wrapper's
        /// subscribers through InvokeUpdate, with the decorator and its channel wrapper in place of
        /// the device's.
        /// </summary>
        private void OnScalarDataChannelUpdated(DelegatingScalarDataChannelEvents sender, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags)
        {
            if (overriddenMeasurementIds.Contains(sender.MeasurementId)) return;
            var channel = GetScalarDataChannel(sender.MeasurementId);
            if (channel == null)
            {
                Debug.LogError("No data channel for " + sender.MeasurementId + " measurement");
                return;
            }
            sender.InvokeUpdate(this, channel, flags);
        }

        /// <summary>
        /// Spectral twin of the scalar device handler, with the same override filter and channel
        /// substitution but no update flags.
        /// </summary>
        private void OnSpectralDataChannelUpdated(IDevice device, string measurementId, ISpectralDataChannel dataChannel)
        {
            if (overriddenMeasurementIds.Contains(measurementId)) return;
            var channel = GetSpectralDataChannel(measurementId);
            if (channel == null)
            {
                Debug.LogError("No data channel for " + measurementId + " measurement");
                return;
            }
            if (spectralDataChannelUpdated != null)
            {
                spectralDataChannelUpdated(this, measurementId, channel);
            }
        }

        private void OnSpectralDataChannelUpdated(DelegatingSpectralDataChannelEvents sender, ISpectralDataChannel dataChannel)
        {
            if (overriddenMeasurementIds.Contains(sender.MeasurementId)) return;
            var channel = GetSpectralDataChannel(sender.MeasurementId);
            if (channel == null)
            {
                Debug.LogError("No data channel for " + sender.MeasurementId + " measurement");
                return;
            }
            sender.InvokeUpdate(this, channel);
        }

        /// <summary>
        /// Called from AsyncHandler.LateUpdate. The flags come from the channel itself, because
        /// locally written values record what changed in UpdateFlags rather than in an event
        /// argument.
        /// </summary>
        private void FireScalarDataChannelUpdatedEvent(DelegatingScalarDataChannel dataChannel)
        {
            if (scalarDataChannelUpdated != null)
            {
                scalarDataChannelUpdated(this, dataChannel.MeasurementId, dataChannel, dataChannel.UpdateFlags);
            }
        }

        private void FireSpectralDataChannelUpdatedEvent(DelegatingSpectralDataChannel dataChannel)
        {
            if (spectralDataChannelUpdated != null)
            {
                spectralDataChannelUpdated(this, dataChannel.MeasurementId, dataChannel);
            }
        }

        /// <summary>
        /// Re-raises the device's connection-string change with the decorator as sender, so
        /// subscribers get the object they subscribed to.
        /// </summary>
        private void OnDeviceConnectionStringChanged(IDevice device)
        {
            if (connectionStringChanged != null)
            {
                connectionStringChanged(this);
            }
        }

        private void OnDeviceSensorConfigurationOptionChangedDelegate(IDevice device, IDeviceSensor deviceSensor, DynamicProperty oldConfigurationOption, DynamicProperty newConfigurationOption, CallerId callerId)
        {
            if (sensorConfigurationOptionChanged != null)
            {
                sensorConfigurationOptionChanged(this, deviceSensor, oldConfigurationOption, newConfigurationOption, callerId);
            }
        }

        #endregion

        #region Measurement events support

        /// <summary>
        /// Backing delegate for ExistingMeasurementsChanged. The public accessor hooks the wrapped
        /// registry only while this is non-null, and SetMeasurementOverride checks it before
        /// queueing anything.
        /// </summary>
        private event MeasurementRegistryEventhandler existingMeasurementsChanged;

        #endregion

        #region Data channel support

        /// <summary>
        /// Returns the scalar wrapper for an id, creating it on first request; an id missing from
        /// measurements always yields null. A newly created wrapper has a null device when the id
        /// is overridden, which DelegatingScalarDataChannel.IsActual counts as actual, so
        /// overridden ids always get one. Otherwise a wrapper is created only if the device has an
        /// actual channel now. A cached wrapper that stopped being actual yields null but stays
        /// cached.
        /// </summary>
        private DelegatingScalarDataChannel GetScalarDataChannel(string measurementId)
        {
            if (!measurements.ContainsKey(measurementId)) return null;
            DelegatingScalarDataChannel dataChannel = null;
            if (scalarDataChannels.TryGetValue(measurementId, out dataChannel))
            {
                // The cast is needed because the instance IsActual is an explicit interface
                // member. Without it, the name would reach the static IsActual(device, id).
                if (!((IDataChannel)dataChannel).IsActual) return null;
            }
            else
            {
                // For example, after SetMeasurementOverride for "x", device is null here and
                // IsActual(null, "x") is true. The new wrapper then holds its own values.
                var device = overriddenMeasurementIds.Contains(measurementId) ? null : this.device;
                if (DelegatingScalarDataChannel.IsActual(device, measurementId))
                {
                    dataChannel = new DelegatingScalarDataChannel(measurementId) { Device = device };
                    scalarDataChannels.Add(measurementId, dataChannel);
                }
            }
            return dataChannel;
        }

        /// <summary>
        /// Spectral counterpart of GetScalarDataChannel, with the same gate, creation and caching
        /// rules.
        /// </summary>
        private DelegatingSpectralDataChannel GetSpectralDataChannel(string measurementId)
        {
            if (!measurements.ContainsKey(measurementId)) return null;
            DelegatingSpectralDataChannel dataChannel = null;
            if (spectralDataChannels.TryGetValue(measurementId, out dataChannel))
            {
                if (!((ISpectralDataChannel)dataChannel).IsActual) return null;
            }
            else
            {
                var device = overriddenMeasurementIds.Contains(measurementId) ? null : this.device;
                if (DelegatingSpectralDataChannel.IsActual(device, measurementId))
                {
                    dataChannel = new DelegatingSpectralDataChannel(measurementId) { Device = device };
                    spectralDataChannels.Add(measurementId, dataChannel);
                }
            }
            return dataChannel;
        }

        #endregion

        #region Custom measurements support

        /// <summary>
        /// Returns the cached wrapper or creates one. Unlike the channel lookups, a cached wrapper
        /// is returned even when it is no longer actual, so callers that care check IsActual. For
        /// an overridden id the new wrapper gets no registry and is always created. Otherwise one
        /// is created only when the registry has an actual measurement with that id; if not, null
        /// is returned and nothing is cached.
        /// </summary>
        private CustomMeasurement FindMeasurement(string measurementId)
        {
            CustomMeasurement measurement = null;
            if (!measurements.TryGetValue(measurementId, out measurement))
            {
                var measurementRegistry = overriddenMeasurementIds.Contains(measurementId) ? null : this.measurementRegistry;
                if (CustomMeasurement.CheckIsActual(measurementRegistry, measurementId))
                {
                    measurement = new CustomMeasurement() { Id = measurementId, Registry = measurementRegistry };
                    measurements.Add(measurementId, measurement);
                }
            }
            return measurement;
        }

        #endregion

        private void OnIdleStateChanged(DelegatingDeviceScalarDataChannelEvents sender)
        {
        }
        private void OnIdleStateChanged(DelegatingDeviceSpectralDataChannelEvents sender)
        {
        }
        /// <summary>
        /// Handles an id the registry reports as added. Returns null when the id is already known,
        /// so a repeated add, or an id already present through an override, is not reported a
        /// second time.
        /// </summary>
        private CustomMeasurement OnMeasurementAdded(string measurementId)
        {
            if (measurements.ContainsKey(measurementId)) return null;
            return FindMeasurement(measurementId);
        }

        /// <summary>
        /// Handles an id the registry reports as removed. Returns null when the id is unknown or
        /// its wrapper is still actual, so an overridden wrapper, which has no registry and stays
        /// actual, survives the upstream removal. Otherwise the wrapper is dropped and marked not
        /// actual, and so is the channel wrapper of the kind IsSpectral selects. Anyone still
        /// holding either then sees IsActual false.
        /// </summary>
        private CustomMeasurement OnMeasurementRemoved(string measurementId)
        {
            CustomMeasurement measurement;
            if (!measurements.TryGetValue(measurementId, out measurement)) return null;
            if (measurement.IsActual) return null;
            measurements.Remove(measurement.Id);
            measurement.SetNotActual();
            if (measurement.IsSpectral)
            {
                DelegatingSpectralDataChannel spectralDataChannel;
                if (spectralDataChannels.TryGetValue(measurement.Id, out spectralDataChannel))
                {
                    // By now the device is expected to have no actual channel for a removed
                    // measurement. If it still does, this is only logged and the wrapper is
                    // retired anyway.
                    if (((ISpectralDataChannel)spectralDataChannel).IsActual) Debug.LogError("Internal error");
                    spectralDataChannel.SetNotActual();
                    spectralDataChannels.Remove(measurement.Id);
                }
            }
            else
            {
                DelegatingScalarDataChannel scalarDataChannel;
                if (scalarDataChannels.TryGetValue(measurement.Id, out scalarDataChannel))
                {
                    if (((IDataChannel)scalarDataChannel).IsActual) Debug.LogError("Internal error");
                    scalarDataChannel.SetNotActual();
                    scalarDataChannels.Remove(measurement.Id);
                }
            }
            return measurement;
        }

        /// <summary>
        /// Turns the wrapped registry's population change into the decorator's. In the argument, a
        /// non-null value marks an added id and a null value a removed one. Only ids whose wrapper
        /// changed are reported, and those ids are purged from any pending AsyncHandler queues so
        /// the next LateUpdate does not report them again. The results go out as MeasurementsAdded,
        /// then MeasurementsRemoved, then PopulationChanged.
        /// </summary>
        private void OnPopulationChanged(IMeasurementRegistry sender, TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> measurementsOfInterest)
        {
            Dictionary<string, Measurement> addedMeasurements = null;
            Dictionary<string, Measurement> removedMeasurements = null;
            Dictionary<string, Measurement> population = null;
            // Subscriber presence is sampled once, before any work. Dictionaries are built only
            // for events that had handlers at that moment.
            var measurementsAddedListener = MeasurementsAdded != null;
            var measurementsRemovedListener = MeasurementsRemoved != null;
            var populationChangedListener = PopulationChanged != null;
            foreach (var pair in measurementsOfInterest)
            {
                CustomMeasurement changedMeasurement = pair.Value != null ? OnMeasurementAdded(pair.Key) : OnMeasurementRemoved(pair.Key);
                if (changedMeasurement != null)
                {
                    if (asyncHandler != null)
                    {
                        asyncHandler.MeasurementsOfInterest.Remove(pair.Key);
                        asyncHandler.AddedMeasurements.Remove(pair.Key);
                        asyncHandler.RemovedMeasurements.Remove(pair.Key);
                        asyncHandler.ExistingMeasurementsChanged.Remove(pair.Key);
                    }
                    if (pair.Value != null)
                    {
                        if (measurementsAddedListener)
                        {
                            if (addedMeasurements == null) addedMeasurements = new Dictionary<string, Measurement>();
                            addedMeasurements.Add(changedMeasurement.Id, changedMeasurement);
                        }
                        if (populationChangedListener)
                        {
                            if (population == null) population = new Dictionary<string, Measurement>();
                            population.Add(changedMeasurement.Id, changedMeasurement);
                        }
                    }
                    else
                    {
                        if (measurementsRemovedListener)
                        {
                            if (removedMeasurements == null) removedMeasurements = new Dictionary<string, Measurement>();
                            removedMeasurements.Add(changedMeasurement.Id, changedMeasurement);
                        }
                        if (populationChangedListener)
                        {
                            if (population == null) population = new Dictionary<string, Measurement>();
                            // A null value in the outgoing population marks a removal, matching
                            // the incoming convention.
                            population.Add(changedMeasurement.Id, null);
                        }
                    }
                }
            }
            if (addedMeasurements != null && measurementsAddedListener) MeasurementsAdded(this, new ReadOnlyDictionaryView<string, Measurement>(addedMeasurements));
            if (removedMeasurements != null && measurementsRemovedListener) MeasurementsRemoved(this, new ReadOnlyDictionaryView<string, Measurement>(removedMeasurements));
            if (population != null && populationChangedListener) PopulationChanged(this, new ReadOnlyDictionaryView<string, Measurement>(population));
        }

        /// <summary>
        /// Forwards the registry's ExistingMeasurementsChanged without overridden ids, because
        /// their metadata comes from the override. FindMeasurement is used so that an id not yet
        /// known gets a wrapper here, and ids for which no wrapper can be made are skipped. The
        /// outgoing dictionary maps ids to the decorator's wrappers.
        /// </summary>
        private void OnExistingMeasurementsChanged(IMeasurementRegistry sender, TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> measurementsOfInterest)
        {
            Dictionary<string, Measurement> existingMeasurements = null;
            var existingMeasurementsChangedListener = existingMeasurementsChanged != null;
            foreach (var measurement in measurementsOfInterest.Values)
            {
                if (!overriddenMeasurementIds.Contains(measurement.Id))
                {
                    var changedMeasurement = FindMeasurement(measurement.Id);
                    if (changedMeasurement != null)
                    {
                        if (existingMeasurementsChangedListener)
                        {
                            if (existingMeasurements == null) existingMeasurements = new Dictionary<string, Measurement>();
                            existingMeasurements.Add(changedMeasurement.Id, changedMeasurement);
                        }
                    }
                }
            }
            if (existingMeasurements != null && existingMeasurementsChangedListener) existingMeasurementsChanged(this, new ReadOnlyDictionaryView<string, Measurement>(existingMeasurements));
        }

        #region Async support
        /// <summary>
        /// Per-frame flusher for notifications the wrapped device cannot produce: overrides and
        /// locally written values. Producers fill these collections, and LateUpdate raises and
        /// clears them. Unity calls LateUpdate on active components after every Update of a frame.
        /// Several writes to one id in a frame therefore end in one notification for that id.
        /// </summary>
        class AsyncHandler : MonoBehaviour
        {
            /// <summary>
            /// Set right after AddComponent in RunAsyncHandler; LateUpdate expects it to be
            /// non-null.
            /// </summary>
            public DeviceDecorator Device;

            /// <summary>
            /// Ids whose channel update is raised on the next flush; the flush works out whether
            /// each one is scalar or spectral.
            /// </summary>
            public readonly HashSet<string> MeasurementsOfInterest = new HashSet<string>();
            public readonly Dictionary<string, Measurement> AddedMeasurements = new Dictionary<string, Measurement>();
            public readonly Dictionary<string, Measurement> RemovedMeasurements = new Dictionary<string, Measurement>();
            public readonly Dictionary<string, Measurement> ExistingMeasurementsChanged = new Dictionary<string, Measurement>();

            private void LateUpdate()
            {
                // Each id is tried as scalar first. The spectral wrappers are only consulted when
                // no scalar wrapper exists for the id.
                foreach (var measurementId in MeasurementsOfInterest)
                {
                    DelegatingScalarDataChannel scalarDataChannel;
                    if (Device.scalarDataChannels.TryGetValue(measurementId, out scalarDataChannel))
                    {
                        // A scalar wrapper is reported only if something was written since the
                        // last flush. Its flags are reset afterwards, so the same data is not
                        // reported twice.
                        if (scalarDataChannel.UpdateFlags != ScalarDataChannelUpdateFlag.None)
                        {
                            // The per-measurement event goes first, and only if the
                            // per-measurement wrapper collection already exists. Its indexer
                            // creates an entry for the id if there is none yet.
                            if (Device.scalarDataChannelEvents != null) Device.scalarDataChannelEvents[measurementId].InvokeUpdate(Device, scalarDataChannel, scalarDataChannel.UpdateFlags);
                            Device.FireScalarDataChannelUpdatedEvent(scalarDataChannel);
                            scalarDataChannel.UpdateFlags = ScalarDataChannelUpdateFlag.None;
                        }
                    }
                    else
                    {
                        DelegatingSpectralDataChannel spectralDataChannel;
                        if (Device.spectralDataChannels.TryGetValue(measurementId, out spectralDataChannel))
                        {
                            // Spectral wrappers carry no update flags, so they are reported
                            // whenever they are queued.
                            if (Device.spectralDataChannelEvents != null) Device.spectralDataChannelEvents[measurementId].InvokeUpdate(Device, spectralDataChannel);
                            Device.FireSpectralDataChannelUpdatedEvent(spectralDataChannel);
                        }
                    }
                }
                MeasurementsOfInterest.Clear();
                // Added and removed ids are reported together. Here PopulationChanged comes first,
                // carrying the added entries and the removed ids mapped to null;
                // OnPopulationChanged raises it last.
                if (AddedMeasurements.Count != 0 || RemovedMeasurements.Count != 0)
                {
                    if (!Device.IsPopulationChangedEventEmpty)
                    {
                        // Built as a new dictionary, so the AddedMeasurements queue is neither
                        // handed out nor altered by adding the removals.
                        var population = new Dictionary<string, Measurement>(AddedMeasurements);
                        foreach (var pair in RemovedMeasurements) population.Add(pair.Key, null);
                        Device.FirePopulationChangedEvent(new ReadOnlyDictionaryView<string, Measurement>(population));
                    }
                    if (AddedMeasurements.Count != 0) Device.FireMeasurementsAddedEvent(AddedMeasurements);
                    if (RemovedMeasurements.Count != 0) Device.FireMeasurementsRemovedEvent(RemovedMeasurements);
                    AddedMeasurements.Clear();
                    RemovedMeasurements.Clear();
                }
                if (ExistingMeasurementsChanged.Count != 0)
                {
                    Device.FireExistingMeasurementsChanged(ExistingMeasurementsChanged);
                    ExistingMeasurementsChanged.Clear();
                }
            }
        }

        /// <summary>
        /// Null until something first needs a deferred notification, then kept.
        /// </summary>
        private AsyncHandler asyncHandler;

        /// <summary>
        /// Creates the GameObject with its AsyncHandler once, named after the wrapped device; later
        /// calls do nothing. It creates a GameObject, so it belongs on Unity's main thread.
        /// </summary>
        private void RunAsyncHandler()
        {
            if (asyncHandler != null) return;
            var go = new GameObject(device.Name + " Decorator");
            asyncHandler = go.AddComponent<AsyncHandler>();
            asyncHandler.Device = this;
        }

        private void StopAsyncHandler()
        {
            if (asyncHandler != null)
            {
                global::UnityEngine.Object.Destroy(asyncHandler.gameObject);
                asyncHandler = null;
            }
        }
        #endregion

        /// <summary>
        /// Makes the decorator serve the given measurement itself. An unknown id gets a
        /// registry-free wrapper, filled from measurementInfo and queued as added. A known id keeps
        /// its wrapper, which is detached from the registry and refilled. Its channel wrappers are
        /// detached from the device, and an existing-change notification and channel-update
        /// notifications are queued for the next LateUpdate. Calling this again for an id that is
        /// already detached refills the metadata, but queues no channel update.
        /// </summary>
        public void SetMeasurementOverride(MeasurementInfo measurementInfo)
        {
            // The id is recorded before any lookup, so every wrapper created below is built
            // detached.
            overriddenMeasurementIds.Add(measurementInfo.Id);

            if (!measurements.ContainsKey(measurementInfo.Id))
            {
                // FindMeasurement sees the id as overridden and creates a wrapper with no
                // registry, which counts as actual.
                var measurement = FindMeasurement(measurementInfo.Id);
                if (measurement == null) return;

                measurement.SetIsSpectral(measurementInfo.IsSpectral);
                measurement.SetName(measurementInfo.Name);
                measurement.SetRange(measurementInfo.Range);
                measurement.SetUnits(measurementInfo.Units);
                measurement.SetShortUnits(measurementInfo.ShortUnits);

                // The added entry is queued only when MeasurementsAdded has handlers. The flush
                // then also reports it through PopulationChanged, if that event has handlers.
                if (MeasurementsAdded != null)
                {
                    RunAsyncHandler();
                    if (asyncHandler != null) asyncHandler.AddedMeasurements[measurement.Id] = measurement;
                }
                return;
            }

            var overriden = measurements[measurementInfo.Id];

            // Clearing Registry also drops the cached registry measurement, so the getters fall
            // back to the values set next.
            overriden.Registry = null;
            overriden.SetIsSpectral(measurementInfo.IsSpectral);
            overriden.SetName(measurementInfo.Name);
            overriden.SetRange(measurementInfo.Range);
            overriden.SetUnits(measurementInfo.Units);
            overriden.SetShortUnits(measurementInfo.ShortUnits);

            DelegatingScalarDataChannel scalarDataChannel = null;
            if (scalarDataChannels.TryGetValue(measurementInfo.Id, out scalarDataChannel))
            {
                // Only a wrapper still attached to the device needs switching. Flags All mark the
                // whole channel as changed, so the next flush tells listeners that values now come
                // from the decorator. Those values are whatever the wrapper last stored locally,
                // or the defaults if nothing was stored.
                if (scalarDataChannel.Device != null)
                {
                    scalarDataChannel.Device = null;
                    scalarDataChannel.UpdateFlags = ScalarDataChannelUpdateFlag.All;
                }
                else scalarDataChannel = null;
            }

            DelegatingSpectralDataChannel spectralDataChannel = null;
            if (spectralDataChannels.TryGetValue(measurementInfo.Id, out spectralDataChannel))
            {
                if (spectralDataChannel.Device != null) spectralDataChannel.Device = null; else spectralDataChannel = null;
            }

            if (existingMeasurementsChanged != null)
            {
                RunAsyncHandler();
                if (asyncHandler != null) asyncHandler.ExistingMeasurementsChanged[overriden.Id] = overriden;
            }

            if (scalarDataChannel != null)
            {
                if (scalarDataChannelUpdated != null)
                {
                    RunAsyncHandler();
                    if (asyncHandler != null) asyncHandler.MeasurementsOfInterest.Add(measurementInfo.Id);
                }
                // Detaches the per-measurement event wrapper from the device's event for this id,
                // so device updates no longer reach its subscribers. Reading
                // ScalarDataChannelEvents creates the device-level wrapper if needed.
                ScalarDataChannelEvents.SetDelegatee(measurementInfo.Id, null);
                // After the detach, an id whose per-measurement event has subscribers is in
                // NonIdleMeasurements, and those subscribers are notified on the next flush. For
                // example, one subscriber on events["x"] is attached to the device;
                // SetDelegatee("x", null) adds "x" through OnIdleStateChanged, and "x" is queued
                // here.
                if (ScalarDataChannelEvents.NonIdleMeasurements.Contains(measurementInfo.Id))
                {
                    RunAsyncHandler();
                    if (asyncHandler != null) asyncHandler.MeasurementsOfInterest.Add(measurementInfo.Id);
                }
            }

            // Same detach and queueing for the spectral side.
            if (spectralDataChannel != null)
            {
                if (spectralDataChannelUpdated != null)
                {
                    RunAsyncHandler();
                    if (asyncHandler != null) asyncHandler.MeasurementsOfInterest.Add(measurementInfo.Id);
                }
                SpectralDataChannelEvents.SetDelegatee(measurementInfo.Id, null);
                if (SpectralDataChannelEvents.NonIdleMeasurements.Contains(measurementInfo.Id))
                {
                    RunAsyncHandler();
                    if (asyncHandler != null) asyncHandler.MeasurementsOfInterest.Add(measurementInfo.Id);
                }
            }
        }

        /// <summary>
        /// Stores a value, and optionally a color, in the decorator's scalar wrapper for an id and
        /// marks it as a data update. A notification is queued only for overridden ids, and only if
        /// a global or per-measurement listener exists; the value is then reported on the next
        /// LateUpdate. For an id that is not overridden, the device channel's value hides the
        /// stored one while that channel stays actual.
        /// </summary>
        public void SetScalarDataChannelValue(string measurementId, DataChannelValue value, Color? color = null)
        {
            var scalarDataChannel = GetScalarDataChannel(measurementId);
            if (scalarDataChannel == null) { Debug.LogError("No data channel for " + measurementId + " measurement"); return; }
            // color defaults to null, so a call without it clears any color set earlier.
            scalarDataChannel.Color = color;
            scalarDataChannel.Value = value;
            scalarDataChannel.UpdateFlags = ScalarDataChannelUpdateFlag.Data;
            if (overriddenMeasurementIds.Contains(measurementId))
            {
                var listenners = scalarDataChannelUpdated != null;
                // Reads the field rather than the property, so that checking for listeners does
                // not create the per-measurement wrapper collection.
                if (!listenners && scalarDataChannelEvents != null) listenners = scalarDataChannelEvents.NonIdleMeasurements.Contains(measurementId);
                if (listenners)
                {
                    RunAsyncHandler();
                    if (asyncHandler != null) asyncHandler.MeasurementsOfInterest.Add(measurementId);
                }
            }
        }

        /// <summary>
        /// Raises MeasurementsAdded with a read-only view of the given dictionary if it has
        /// handlers. AsyncHandler calls it with its queue and clears the queue once it returns.
        /// </summary>
        private void FireMeasurementsAddedEvent(IDictionary<string, Measurement> measurementsOfInterest)
        {
            if (MeasurementsAdded != null) MeasurementsAdded(this, new ReadOnlyDictionaryView<string, Measurement>(measurementsOfInterest));
        }

        private void FireMeasurementsRemovedEvent(IDictionary<string, Measurement> measurementsOfInterest)
        {
            if (MeasurementsRemoved != null) MeasurementsRemoved(this, new ReadOnlyDictionaryView<string, Measurement>(measurementsOfInterest));
        }

        /// <summary>
        /// Lets AsyncHandler skip building the population dictionary when nobody listens.
        /// </summary>
        private bool IsPopulationChangedEventEmpty { get { return PopulationChanged == null; } }

        private void FirePopulationChangedEvent(TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> measurementsOfInterest)
        {
            if (PopulationChanged != null) PopulationChanged(this, measurementsOfInterest);
        }

        /// <summary>
        /// Called by AsyncHandler with its queue, which it clears right after.
        /// </summary>
        private void FireExistingMeasurementsChanged(IDictionary<string, Measurement> measurementsOfInterest)
        {
            if (existingMeasurementsChanged != null) existingMeasurementsChanged(this, new ReadOnlyDictionaryView<string, Measurement>(measurementsOfInterest));
        }

        #region IDevice

        #region properties
        /// <summary>
        /// The IDevice members in this region forward straight to the wrapped device; overrides do
        /// not affect them.
        /// </summary>
        public string Name { get { return device.Name; } }
        public string UserFriendlyName { get { return device.UserFriendlyName; } }
        public DeviceErrorKind LastErrorKind { get { return device.LastErrorKind; } }
        public string LastErrorMessage { get { return device.LastErrorMessage; } }
        public IDeviceStatusExtras StatusExtras { get { return device.StatusExtras; } }
        public IDeviceSensors Sensor { get { return device.Sensor; } }
        public string ConnectionString { get { return device.ConnectionString; } }
        public string FirmwareVersion { get { return device.FirmwareVersion; } }
        #region calibration
        /// <summary>
        /// Calibration calls are passed on unchanged; the feedback names are not checked against
        /// overridden measurements.
        /// </summary>
        public void SetTargetLevel(string feedback, float targetLevel, CalibrationMode calibrationMode)
        {
            device.SetTargetLevel(feedback, targetLevel, calibrationMode);
        }
        public void SetStartingLevel(string feedback, float startingLevel, CalibrationMode calibrationMode)
        {
            device.SetStartingLevel(feedback, startingLevel, calibrationMode);
        }
        public bool TryGetTargetLevel(string feedback, out float targetLevel)
        {
            return device.TryGetTargetLevel(feedback, out targetLevel);
        }
        public bool TryGetStartingLevel(string feedback, out float startingLevel)
        {
            return device.TryGetStartingLevel(feedback, out startingLevel);
        }
        public void Recalibrate(string feedback, CalibrationMode calibrationMode)
        {
            device.Recalibrate(feedback, calibrationMode);
        }
        public void RecalibrateStartingLevel(string feedback, CalibrationMode calibrationMode)
        {
            device.RecalibrateStartingLevel(feedback, calibrationMode);
        }
        public void RecalibrateTargetLevel(string feedback, CalibrationMode calibrationMode)
        {
            device.RecalibrateTargetLevel(feedback, calibrationMode);
        }
        public void JoinStartingLevelLockGroup(string feedback) { device.JoinStartingLevelLockGroup(feedback); }
        public void JoinTargetLevelLockGroup(string feedback) { device.JoinTargetLevelLockGroup(feedback); }
        public void LeaveStartingLevelLockGroup(string feedback) { device.LeaveStartingLevelLockGroup(feedback); }
        public void LeaveTargetLevelLockGroup(string feedback) { device.LeaveTargetLevelLockGroup(feedback); }
        public void EnableAutoRecalibrate(string feedback) { device.EnableAutoRecalibrate(feedback); }
        public void DisableAutoRecalibrate(string feedback) { device.DisableAutoRecalibrate(feedback); }
        #endregion
        #region data channels
        /// <summary>
        /// Hands out the decorator's wrapper rather than the device's channel. Overridden ids
        /// resolve to local values, and unknown or inactive ids give null.
        /// </summary>
        IDataChannel IDevice.GetDataChannel(string measurementId)
        {
            return GetScalarDataChannel(measurementId);
        }
        ISpectralDataChannel IDevice.GetSpectralDataChannel(string measurementId)
        {
            return GetSpectralDataChannel(measurementId);
        }
        /// <summary>
        /// Returns the decorator itself, so code that reaches the registry through the device also
        /// sees the overrides.
        /// </summary>
        public IMeasurementRegistry MeasurementRegistry { get { return this; } }
        public void TryRestart() { device.TryRestart(); }
        #region configuration options
        /// <summary>
        /// Configuration options and commands go directly to the wrapped device.
        /// </summary>
        public string GetConfigurationOption(string optionName) { return device.GetConfigurationOption(optionName); }
        public void BeginConfigurationOptionsGroup() { device.BeginConfigurationOptionsGroup(); }
        public void EndConfigurationOptionsGroup() { device.EndConfigurationOptionsGroup(); }
        public void SetConfigurationOption(string optionName, string optionValue) { device.SetConfigurationOption(optionName, optionValue); }
        public void ExecuteCommand(string commandName, IDictionary<string, string> commandArgs = null)
        {
            device.ExecuteCommand(commandName, commandArgs);
        }
        #endregion
        #endregion
        #endregion

        #region events
        /// <summary>
        /// Hooks the wrapped device's DataChannelUpdated only while this event has handlers. The
        /// first add hooks it and removing the last handler unhooks it. The check before the add
        /// and after the remove relies on the backing delegate being null exactly when nobody
        /// listens.
        /// </summary>
        public event DataChannelUpdatedDelegate DataChannelUpdated
        {
            add
            {
                if (scalarDataChannelUpdated == null) device.DataChannelUpdated += OnScalarDataChannelUpdated;
                scalarDataChannelUpdated += value;
            }
            remove
            {
                scalarDataChannelUpdated -= value;
                if (scalarDataChannelUpdated == null) device.DataChannelUpdated -= OnScalarDataChannelUpdated;
            }
        }

        /// <summary>
        /// Same first-add and last-remove hooking as DataChannelUpdated, here for spectral updates.
        /// </summary>
        public event SpectralDataChannelUpdatedDelegate SpectralDataChannelUpdated
        {
            add
            {
                if (spectralDataChannelUpdated == null) device.SpectralDataChannelUpdated += OnSpectralDataChannelUpdated;
                spectralDataChannelUpdated += value;
            }
            remove
            {
                spectralDataChannelUpdated -= value;
                if (spectralDataChannelUpdated == null) device.SpectralDataChannelUpdated -= OnSpectralDataChannelUpdated;
            }
        }

        /// <summary>
        /// Returns the decorator's per-measurement wrapper collection, so those subscriptions also
        /// get sender substitution and override handling.
        /// </summary>
        IDeviceScalarDataChannelEvents IDevice.ScalarDataChannelEvents
        {
            get { return ScalarDataChannelEvents; }
        }

        IDeviceSpectralDataChannelEvents IDevice.SpectralDataChannelEvents
        {
            get { return SpectralDataChannelEvents; }
        }

        public float Time { get { return device.Time; } }

        /// <summary>
        /// Same first-add and last-remove hooking as DataChannelUpdated.
        /// </summary>
        public event DeviceConnectionStringChangedDelegate ConnectionStringChanged
        {
            add
            {
                if (connectionStringChanged == null) device.ConnectionStringChanged += OnDeviceConnectionStringChanged;
                connectionStringChanged += value;
            }
            remove
            {
                connectionStringChanged -= value;
                if (connectionStringChanged == null) device.ConnectionStringChanged -= OnDeviceConnectionStringChanged;
            }
        }

        public event DeviceSensorConfigurationOptionChangedDelegate SensorConfigurationOptionChanged
        {
            add
            {
                if (sensorConfigurationOptionChanged == null) device.SensorConfigurationOptionChanged += OnDeviceSensorConfigurationOptionChangedDelegate;
                sensorConfigurationOptionChanged += value;
            }
            remove
            {
                sensorConfigurationOptionChanged -= value;
                if (sensorConfigurationOptionChanged == null) device.SensorConfigurationOptionChanged -= OnDeviceSensorConfigurationOptionChangedDelegate;
            }
        }

        public CallerId SetAnySensorConfigurationOption(DynamicProperty option) { return device.SetAnySensorConfigurationOption(option); }
        #endregion
        #endregion

        #region IMeasurementRegistry

        /// <summary>
        /// Hides wrappers that are cached but no longer actual, which FindMeasurement alone may
        /// return. It also creates a wrapper for an id the registry knows but the decorator had not
        /// seen yet.
        /// </summary>
        Measurement IMeasurementRegistry.FindMeasurement(string measurementId)
        {
            var measurement = FindMeasurement(measurementId);
            return measurement != null && measurement.IsActual ? measurement : null;
        }

        bool IMeasurementRegistry.IsReady { get { return measurementRegistry.IsReady; } }

        /// <summary>
        /// Plain field-like events, raised from OnPopulationChanged and from AsyncHandler. They
        /// need no upstream hooking, because the constructor hooks the registry's
        /// PopulationChanged.
        /// </summary>
        public event MeasurementRegistryEventhandler MeasurementsAdded;
        public event MeasurementRegistryEventhandler MeasurementsRemoved;
        public event MeasurementRegistryEventhandler PopulationChanged;

        /// <summary>
        /// Hooks the wrapped registry's ExistingMeasurementsChanged only while this event has
        /// handlers, in the same way DataChannelUpdated does for the device.
        /// </summary>
        public event MeasurementRegistryEventhandler ExistingMeasurementsChanged
        {
            add
            {
                if (existingMeasurementsChanged == null) measurementRegistry.ExistingMeasurementsChanged += OnExistingMeasurementsChanged;
                existingMeasurementsChanged += value;
            }
            remove
            {
                existingMeasurementsChanged -= value;
                if (existingMeasurementsChanged == null) measurementRegistry.ExistingMeasurementsChanged -= OnExistingMeasurementsChanged;
            }
        }

        #endregion

        /// <summary>
        /// Enumerates a snapshot list of the actual wrappers, so ids added or removed during
        /// enumeration do not disturb it. With none actual, it returns Enumerable.Empty instead of
        /// allocating a list.
        /// </summary>
        public IEnumerator<Measurement> GetEnumerator()
        {
            List<Measurement> list = null;
            foreach (var measurement in this.measurements)
            {
                if (measurement.Value.IsActual)
                {
                    if (list == null) list = new List<Measurement>();
                    list.Add(measurement.Value);
                }
            }
            return (list != null ? Enumerable.AsEnumerable(list) : Enumerable.Empty<Measurement>()).GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Read-only ICollection over a wrapped collection of type U. A null WrappedObject behaves
        /// as an empty collection, and Add, Clear and Remove throw InvalidOperationException. The
        /// owner changes the contents through WrappedObject, while callers only see this view.
        /// </summary>
        class ReadonlyCollection<T, U> : ICollection<T>, IEnumerable<T>, IEnumerable where U : ICollection<T>
        {
            public U WrappedObject;
            public int Count { get { return WrappedObject == null ? 0 : WrappedObject.Count; } }
            public bool IsReadOnly { get { return true; } }
            public void Add(T item) { throw new InvalidOperationException("Collection is readonly"); }
            public void Clear() { throw new InvalidOperationException("Collection is readonly"); }
            public bool Contains(T item) { return WrappedObject == null ? false : WrappedObject.Contains(item); }
            public void CopyTo(T[] array, int arrayIndex) { if (WrappedObject != null) WrappedObject.CopyTo(array, arrayIndex); }
            /// <summary>
            /// With no wrapped collection, an empty list's enumerator is returned, so foreach still
            /// works.
            /// </summary>
            IEnumerator<T> IEnumerable<T>.GetEnumerator() { return WrappedObject != null ? WrappedObject.GetEnumerator() : new List<T>().GetEnumerator(); }
            public bool Remove(T item) { throw new InvalidOperationException("Collection is readonly"); }
            public IEnumerator GetEnumerator() { return ((IEnumerable<T>)this).GetEnumerator(); }
        }

        /// <summary>
        /// Scalar channel as the decorator exposes it. While Device is set and returns an actual
        /// channel for MeasurementId, every getter reads from that channel; otherwise the getters
        /// return the values stored here. Setters always write the local fields, so local values
        /// show only once the wrapper is detached or the device channel is gone.
        /// </summary>
        class DelegatingScalarDataChannel : IDataChannel, ITemporal
        {
            public readonly string MeasurementId;
            private IDevice device;
            private IDataChannel delegatee;

            private bool isActual = true;
            public DelegatingScalarDataChannel(string measurementId)
            {
                MeasurementId = measurementId;
            }

            /// <summary>
            /// A different device discards the cached device channel, so the next read looks it up
            /// on the new device. Setting null detaches the wrapper.
            /// </summary>
            public IDevice Device
            {
                get { return device; }
                set
                {
                    if (device == value) return;
                    delegatee = null;
                    device = value;
                }
            }

            /// <summary>
            /// Checked again on every read: a missing or non-actual cached channel is fetched from
            /// the device once more. The result is null when there is no device or no actual
            /// channel.
            /// </summary>
            public IDataChannel Delegatee { get { delegatee = ValidateDelegatee(device, MeasurementId, delegatee); return delegatee; } }

            private float? ownTime;
            public float? OwnTime
            {
                get { return Delegatee != null ? Delegatee.OwnTime : ownTime; }
                set { ownTime = value; }
            }
            private float? deviceTime;
            public float? DeviceTime
            {
                get { return Delegatee != null ? Delegatee.DeviceTime : deviceTime; }
                set { deviceTime = value; }
            }
            private DataChannelValue value;
            public DataChannelValue Value
            {
                get { return Delegatee != null ? Delegatee.Value : value; }
                set { this.value = value; }
            }
            private Color? color;
            public Color? Color
            {
                get { return Delegatee != null ? Delegatee.Color : color; }
                set { color = value; }
            }

            /// <summary>
            /// Keeps the given channel while it is still actual, and otherwise asks the device
            /// again. A device that returns a non-actual channel is treated as having none.
            /// </summary>
            public static IDataChannel ValidateDelegatee(IDevice device, string measurementId, IDataChannel delegatee)
            {
                if (device == null) return null;
                if (delegatee == null || !delegatee.IsActual)
                {
                    delegatee = device.GetDataChannel(measurementId);
                    if (delegatee != null && !delegatee.IsActual) delegatee = null;
                }
                return delegatee;
            }

            /// <summary>
            /// A null device means a detached wrapper, which counts as actual; otherwise the device
            /// must supply an actual channel now. The decorator checks this before creating a
            /// wrapper.
            /// </summary>
            public static bool IsActual(IDevice device, string measurementId)
            {
                return device == null || ValidateDelegatee(device, measurementId, null) != null;
            }

            /// <summary>
            /// False once SetNotActual was called, or when an attached wrapper's device no longer
            /// has an actual channel. A detached wrapper stays actual until SetNotActual.
            /// </summary>
            bool IDataChannel.IsActual
            {
                get
                {
                    return isActual && (device == null || Delegatee != null);
                }
            }

            public void SetNotActual()
            {
                isActual = false;
            }

            private bool? isPaused;
            public bool? IsPaused
            {
                get { return Delegatee != null ? Delegatee.IsPaused : isPaused; }
                set { isPaused = value; }
            }

            /// <summary>
            /// Pending change kinds for AsyncHandler, set by the decorator and reset to None after
            /// each flush. Unlike the other members, it is never read from the device channel.
            /// </summary>
            public ScalarDataChannelUpdateFlag UpdateFlags { get; set; }

            /// <summary>
            /// Resets only the local fields, since every setter writes locally. Reads still come
            /// from the device channel while one is attached.
            /// </summary>
            public void Clear()
            {
                OwnTime = null;
                DeviceTime = null;
                Value = default(DataChannelValue);
                Color = null;
                IsPaused = null;
                UpdateFlags = ScalarDataChannelUpdateFlag.None;
            }
        }

        /// <summary>
        /// Spectral counterpart of the scalar wrapper, with the same read-through and actuality
        /// rules and a local array of bins.
        /// </summary>
        class DelegatingSpectralDataChannel : ISpectralDataChannel, ITemporal
        {
            public readonly string MeasurementId;
            private IDevice device;
            private ISpectralDataChannel delegatee;

            private bool isActual = true;
            public DelegatingSpectralDataChannel(string measurementId)
            {
                MeasurementId = measurementId;
            }

            public IDevice Device
            {
                get { return device; }
                set
                {
                    if (device == value) return;
                    delegatee = null;
                    device = value;
                }
            }

            public ISpectralDataChannel Delegatee { get { delegatee = ValidateDelegatee(device, MeasurementId, delegatee); return delegatee; } }

            public static ISpectralDataChannel ValidateDelegatee(IDevice device, string measurementId, ISpectralDataChannel delegatee)
            {
                if (device == null) return null;
                if (delegatee == null || !delegatee.IsActual)
                {
                    delegatee = device.GetSpectralDataChannel(measurementId);
                    if (delegatee != null && !delegatee.IsActual) delegatee = null;
                }
                return delegatee;
            }

            public static bool IsActual(IDevice device, string measurementId)
            {
                return device == null || ValidateDelegatee(device, measurementId, null) != null;
            }

            bool ISpectralDataChannel.IsActual
            {
                get
                {
                    return isActual && (device == null || Delegatee != null);
                }
            }

            public void SetNotActual()
            {
                isActual = false;
            }

            private float? ownTime;
            public float? OwnTime
            {
                get { return Delegatee != null ? Delegatee.OwnTime : ownTime; }
                set { ownTime = value; }
            }
            private float? deviceTime;
            public float? DeviceTime
            {
                get { return Delegatee != null ? Delegatee.DeviceTime : deviceTime; }
                set { deviceTime = value; }
            }

            /// <summary>
            /// binCount is the logical size; bins may be longer, because the array grows but never
            /// shrinks.
            /// </summary>
            private int binCount;
            private Vector2?[] bins;
            /// <summary>
            /// Grows bins to at least binCount. For example, binCount 4 and then 2 keeps a length-4
            /// array; setting 6 afterwards resizes it to 6 and keeps the existing entries.
            /// </summary>
            private void Reallocate()
            {
                if (bins != null && bins.Length >= binCount) return;
                Array.Resize(ref bins, binCount);
            }
            /// <summary>
            /// Setting changes only the local count, even while a device channel is attached and
            /// the getter reports that channel's count.
            /// </summary>
            public int BinCount
            {
                get { return Delegatee != null ? Delegatee.BinCount : binCount; }
                set
                {
                    if (value == binCount) return;
                    binCount = value;
                    Reallocate();
                }
            }

            /// <summary>
            /// Reads go to the device channel when one is attached. Locally, an index outside 0 to
            /// BinCount-1 reads as null. Writes always go to the local array, and writing past the
            /// end grows the count: with BinCount 3, setting index 5 makes it 6. Callers must pass
            /// a non-negative index.
            /// </summary>
            public Vector2? this[int binIndex]
            {
                get
                {
                    if (Delegatee != null) return Delegatee[binIndex];
                    return binIndex < 0 || binIndex >= binCount ? null : bins[binIndex];
                }
                set
                {
                    if (binIndex >= binCount)
                    {
                        binCount = binIndex + 1;
                        Reallocate();
                    }
                    bins[binIndex] = value;
                }
            }

            private bool? isPaused;
            public bool? IsPaused
            {
                get { return Delegatee != null ? Delegatee.IsPaused : isPaused; }
                set { isPaused = value; }
            }

            /// <summary>
            /// Resets the local count to zero and keeps the bins array for later growth.
            /// </summary>
            public void Clear()
            {
                OwnTime = null;
                DeviceTime = null;
                binCount = 0;
                IsPaused = null;
            }
        }

        /// <summary>
        /// Per-measurement scalar update event as the decorator exposes it. It subscribes to the
        /// device's event for its id, the Delegatee, only while it has subscribers of its own. It
        /// passes each device update to Handler, which decides whether to re-raise it through
        /// InvokeUpdate. With no Delegatee it fires only when InvokeUpdate is called directly, as
        /// AsyncHandler does.
        /// </summary>
        class DelegatingScalarDataChannelEvents : IScalarDataChannelEvents
        {
            public readonly string MeasurementId;
            /// <summary>
            /// Supplied by DelegatingDeviceScalarDataChannelEvents; the decorator sets it to
            /// OnScalarDataChannelUpdated.
            /// </summary>
            public readonly HandlerDelegate Handler;

            public DelegatingScalarDataChannelEvents(string measurementId, HandlerDelegate handler)
            {
                MeasurementId = measurementId;
                Handler = handler;
            }

            private DelegatingScalarDataChannelEvents() { }

            // This is intented to use internally in the decorator only
            public event Action<DelegatingScalarDataChannelEvents> IdleStateChanged;

            /// <summary>
            /// Idle means no subscribers; a change in either direction is reported through
            /// IdleStateChanged.
            /// </summary>
            public bool IsIdle { get { return updated == null; } }

            private IScalarDataChannelEvents delegatee;

            /// <summary>
            /// Swapping the delegatee moves the upstream subscription along, but only when there
            /// are subscribers; with none, only the reference changes. Setting null unhooks from
            /// the old delegatee.
            /// </summary>
            public IScalarDataChannelEvents Delegatee
            {
                get { return delegatee; }
                set
                {
                    if (delegatee == value) return;
                    if (value == null)
                    {
                        if (updated != null) delegatee.Updated -= OnDataChannelUpdated;
                    }
                    else
                    {
                        if (delegatee == null)
                        {
                            if (updated != null) value.Updated += OnDataChannelUpdated;
                        }
                        else
                        {
                            if (updated != null)
                            {
                                delegatee.Updated -= OnDataChannelUpdated;
                                value.Updated += OnDataChannelUpdated;
                            }
                        }
                    }
                    delegatee = value;
                }
            }

            private event DataChannelUpdatedDelegate updated;
            /// <summary>
            /// The first subscriber hooks the delegatee before it is added, and the last removal
            /// unhooks it afterwards, so with a delegatee the upstream hook exists exactly while
            /// updated is non-null. IdleStateChanged fires only when the count crosses between zero
            /// and one.
            /// </summary>
            public event DataChannelUpdatedDelegate Updated
            {
                add
                {
                    if (delegatee != null && updated == null) delegatee.Updated += OnDataChannelUpdated;
                    var idle = IsIdle;
                    updated += value;
                    if (idle != IsIdle && IdleStateChanged != null) IdleStateChanged(this);
                }
                remove
                {
                    var idle = IsIdle;
                    updated -= value;
                    if (delegatee != null && updated == null) delegatee.Updated -= OnDataChannelUpdated;
                    if (idle != IsIdle && IdleStateChanged != null) IdleStateChanged(this);
                }
            }
            /// <summary>
            /// Raises this wrapper's subscribers with the given device and channel; MeasurementId
            /// comes from the wrapper.
            /// </summary>
            public void InvokeUpdate(IDevice device, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags)
            {
                if (updated != null) updated(device, MeasurementId, dataChannel, flags);
            }
            /// <summary>
            /// Discards the device and id the device passed; Handler gets this wrapper as sender,
            /// plus the channel and flags.
            /// </summary>
            private void OnDataChannelUpdated(IDevice device, string measurementId, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags)
            {
                Handler(this, dataChannel, flags);
            }

            public delegate void HandlerDelegate(DelegatingScalarDataChannelEvents sender, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags);
        }

        /// <summary>
        /// Spectral counterpart of the scalar per-measurement event wrapper, the same apart from
        /// having no update flags.
        /// </summary>
        class DelegatingSpectralDataChannelEvents : ISpectralDataChannelEvents
        {
            public readonly string MeasurementId;
            public readonly HandlerDelegate Handler;

            public DelegatingSpectralDataChannelEvents(string measurementId, HandlerDelegate handler)
            {
                MeasurementId = measurementId;
                Handler = handler;
            }

            private DelegatingSpectralDataChannelEvents() { }

            // This is intented to use internally in the decorator only
            public event Action<DelegatingSpectralDataChannelEvents> IdleStateChanged;

            public bool IsIdle { get { return updated == null; } }

            private ISpectralDataChannelEvents delegatee;

            public ISpectralDataChannelEvents Delegatee
            {
                get { return delegatee; }
                set
                {
                    if (delegatee == value) return;
                    if (value == null)
                    {
                        if (updated != null) delegatee.Updated -= OnDataChannelUpdated;
                    }
                    else
                    {
                        if (delegatee == null)
                        {
                            if (updated != null) value.Updated += OnDataChannelUpdated;
                        }
                        else
                        {
                            if (updated != null)
                            {
                                delegatee.Updated -= OnDataChannelUpdated;
                                value.Updated += OnDataChannelUpdated;
                            }
                        }
                    }
                    delegatee = value;
                }
            }

            private event SpectralDataChannelUpdatedDelegate updated;
            public event SpectralDataChannelUpdatedDelegate Updated
            {
                add
                {
                    if (delegatee != null && updated == null) delegatee.Updated += OnDataChannelUpdated;
                    var idle = IsIdle;
                    updated += value;
                    if (idle != IsIdle && IdleStateChanged != null) IdleStateChanged(this);
                }
                remove
                {
                    var idle = IsIdle;
                    updated -= value;
                    if (delegatee != null && updated == null) delegatee.Updated -= OnDataChannelUpdated;
                    if (idle != IsIdle && IdleStateChanged != null) IdleStateChanged(this);
                }
            }
            public void InvokeUpdate(IDevice device, ISpectralDataChannel dataChannel)
            {
                if (updated != null) updated(device, MeasurementId, dataChannel);
            }
            private void OnDataChannelUpdated(IDevice device, string measurementId, ISpectralDataChannel dataChannel)
            {
                Handler(this, dataChannel);
            }

            public delegate void HandlerDelegate(DelegatingSpectralDataChannelEvents sender, ISpectralDataChannel dataChannel);
        }

        /// <summary>
        /// Decorator-side collection of per-measurement scalar event wrappers, one per id, created
        /// on first index and then kept. NonIdleMeasurements tracks the ids whose wrapper has
        /// subscribers but no device delegatee; those subscribers depend on the decorator's own
        /// notifications.
        /// </summary>
        class DelegatingDeviceScalarDataChannelEvents : IDeviceScalarDataChannelEvents
        {
            private readonly IDeviceScalarDataChannelEvents delegatee;
            private readonly DelegatingScalarDataChannelEvents.HandlerDelegate handler;
            /// <summary>
            /// Exposed read-only through NonIdleMeasurements and changed through WrappedObject.
            /// </summary>
            private readonly ReadonlyCollection<string, HashSet<string>> nonIdleMeasurements = new ReadonlyCollection<string, HashSet<string>>() { WrappedObject = new HashSet<string>() };
            private readonly Dictionary<string, DelegatingScalarDataChannelEvents> eventCollection = new Dictionary<string, DelegatingScalarDataChannelEvents>();

            public DelegatingDeviceScalarDataChannelEvents(IDeviceScalarDataChannelEvents delegatee, DelegatingScalarDataChannelEvents.HandlerDelegate handler)
            {
                this.delegatee = delegatee;
                this.handler = handler;
            }

            // This is intented to use internally in the decorator only
            public event Action<DelegatingDeviceScalarDataChannelEvents> IdleStateChanged;

            public ICollection<string> NonIdleMeasurements { get { return nonIdleMeasurements; } }

            private DelegatingDeviceScalarDataChannelEvents() { }

            IScalarDataChannelEvents IDeviceScalarDataChannelEvents.this[string measurementId]
            {
                get { return this[measurementId]; }
            }

            /// <summary>
            /// A new wrapper is bound to the device's event for the same id, so its subscribers get
            /// device updates through the decorator's handler until SetDelegatee detaches it.
            /// </summary>
            public DelegatingScalarDataChannelEvents this[string measurementId]
            {
                get
                {
                    DelegatingScalarDataChannelEvents dataChannelEvents = null;
                    if (!eventCollection.TryGetValue(measurementId, out dataChannelEvents))
                    {
                        dataChannelEvents = new DelegatingScalarDataChannelEvents(measurementId, handler);
                        dataChannelEvents.Delegatee = delegatee[measurementId];
                        dataChannelEvents.IdleStateChanged += OnIdleStateChanged;
                        eventCollection.Add(measurementId, dataChannelEvents);
                    }
                    return dataChannelEvents;
                }
            }

            /// <summary>
            /// Recomputes membership for one id: it is added when it has subscribers and no
            /// delegatee, and removed otherwise. IdleStateChanged fires only when membership
            /// changes, because HashSet Add and Remove report whether they did anything.
            /// </summary>
            private void OnIdleStateChanged(DelegatingScalarDataChannelEvents events)
            {
                if (!events.IsIdle && events.Delegatee == null)
                {
                    if (nonIdleMeasurements.WrappedObject.Add(events.MeasurementId) && IdleStateChanged != null) IdleStateChanged(this);
                }
                else if (nonIdleMeasurements.WrappedObject.Remove(events.MeasurementId) && IdleStateChanged != null) IdleStateChanged(this);
            }

            /// <summary>
            /// Replaces the device delegatee for one id. A subscriber change triggers
            /// OnIdleStateChanged, but a delegatee switch does not, so membership is recomputed
            /// here when the delegatee goes from null to non-null or back. A switch between two
            /// non-null delegatees cannot change membership.
            /// </summary>
            public void SetDelegatee(string measurementId, IScalarDataChannelEvents delegatee)
            {
                var dde = this[measurementId];
                var oldDelegate = dde.Delegatee;
                dde.Delegatee = delegatee;
                if (oldDelegate != dde.Delegatee && (oldDelegate == null || dde.Delegatee == null))
                {
                    OnIdleStateChanged(dde);
                }
            }
        }

        /// <summary>
        /// Spectral counterpart of the device-level scalar event collection, with the same
        /// membership and detaching rules.
        /// </summary>
        class DelegatingDeviceSpectralDataChannelEvents : IDeviceSpectralDataChannelEvents
        {
            private readonly IDeviceSpectralDataChannelEvents delegatee;
            private readonly DelegatingSpectralDataChannelEvents.HandlerDelegate handler;
            private readonly ReadonlyCollection<string, HashSet<string>> nonIdleMeasurements = new ReadonlyCollection<string, HashSet<string>>() { WrappedObject = new HashSet<string>() };
            private readonly Dictionary<string, DelegatingSpectralDataChannelEvents> eventCollection = new Dictionary<string, DelegatingSpectralDataChannelEvents>();

            public DelegatingDeviceSpectralDataChannelEvents(IDeviceSpectralDataChannelEvents delegatee, DelegatingSpectralDataChannelEvents.HandlerDelegate handler)
            {
                this.delegatee = delegatee;
                this.handler = handler;
            }

            // This is intented to use internally in the decorator only
            public event Action<DelegatingDeviceSpectralDataChannelEvents> IdleStateChanged;

            public ICollection<string> NonIdleMeasurements { get { return nonIdleMeasurements; } }

            private DelegatingDeviceSpectralDataChannelEvents() { }

            ISpectralDataChannelEvents IDeviceSpectralDataChannelEvents.this[string measurementId]
            {
                get { return this[measurementId]; }
            }

            public DelegatingSpectralDataChannelEvents this[string measurementId]
            {
                get
                {
                    DelegatingSpectralDataChannelEvents dataChannelEvents = null;
                    if (!eventCollection.TryGetValue(measurementId, out dataChannelEvents))
                    {
                        dataChannelEvents = new DelegatingSpectralDataChannelEvents(measurementId, handler);
                        dataChannelEvents.Delegatee = delegatee[measurementId];
                        dataChannelEvents.IdleStateChanged += OnIdleStateChanged;
                        eventCollection.Add(measurementId, dataChannelEvents);
                    }
                    return dataChannelEvents;
                }
            }

            private void OnIdleStateChanged(DelegatingSpectralDataChannelEvents events)
            {
                if (!events.IsIdle && events.Delegatee == null)
                {
                    if (nonIdleMeasurements.WrappedObject.Add(events.MeasurementId) && IdleStateChanged != null) IdleStateChanged(this);
                }
                else if (nonIdleMeasurements.WrappedObject.Remove(events.MeasurementId) && IdleStateChanged != null) IdleStateChanged(this);
            }

            public void SetDelegatee(string measurementId, ISpectralDataChannelEvents delegatee)
            {
                var dde = this[measurementId];
                var oldDelegate = dde.Delegatee;
                dde.Delegatee = delegatee;
                if (oldDelegate != dde.Delegatee && (oldDelegate == null || dde.Delegatee == null))
                {
                    OnIdleStateChanged(dde);
                }
            }
        }

        /// <summary>
        /// Measurement as the decorator exposes it. With a registry set, the getters read the
        /// registry's actual measurement for Id and fall back to local values when there is none.
        /// With no registry, as for overridden ids, only the values set through the Set methods are
        /// used.
        /// </summary>
        class CustomMeasurement : Measurement
        {
            private IMeasurementRegistry registry;
            private Measurement delegatee;

            public CustomMeasurement()
            {
                // A new wrapper starts actual, and only SetNotActual clears that.
                isActual = true;
            }

            /// <summary>
            /// A different registry drops the cached measurement, so the next read looks it up
            /// again. Setting null detaches the wrapper.
            /// </summary>
            public IMeasurementRegistry Registry
            {
                get { return registry; }
                set
                {
                    if(registry==value) return;
                    delegatee = null;
                    registry = value;
                }
            }
            /// <summary>
            /// Checked again on every read, like the channel wrappers' Delegatee.
            /// </summary>
            public Measurement Delegatee { get { delegatee = ValidateDelegatee(registry, Id, delegatee); return delegatee; } }

            /// <summary>
            /// Never read through the registry, because the wrapper's own Id is the lookup key.
            /// </summary>
            public string Id
            {
                get { return id; }
                set { id = value; }
            }
            public override string Name
            {
                get { return Delegatee != null ? Delegatee.Name : name; }
            }
            public void SetName(string value)
            {
                name = value;
            }
            public override string Units
            {
                get { return Delegatee != null ? Delegatee.Units : units; }
            }
            public void SetUnits(string value)
            {
                units = value;
            }
            public override string ShortUnits
            {
                get { return Delegatee != null ? Delegatee.ShortUnits : shortUnits; }
            }
            public void SetShortUnits(string value)
            {
                shortUnits = value;
            }
            public override Math.Range Range
            {
                get { return Delegatee != null ? Delegatee.Range : range; }
            }
            public void SetRange(Math.Range value)
            {
                range = value;
            }
            public override bool IsSpectral
            {
                get { return Delegatee != null ? Delegatee.IsSpectral : isSpectral; }
            }
            public void SetIsSpectral(bool value)
            {
                isSpectral = value;
            }
            /// <summary>
            /// Keeps an actual cached measurement, and otherwise looks it up again. A non-actual
            /// result is treated as none.
            /// </summary>
            public static Measurement ValidateDelegatee(IMeasurementRegistry registry, string measurementId, Measurement delegatee)
            {
                if (registry == null) return null;
                if (delegatee == null || !delegatee.IsActual)
                {
                    delegatee = registry.FindMeasurement(measurementId);
                    if (delegatee != null && !delegatee.IsActual) delegatee = null;
                }
                return delegatee;
            }

            /// <summary>
            /// A null registry means a detached wrapper, which counts as actual.
            /// </summary>
            public static bool CheckIsActual(IMeasurementRegistry registry, string measurementId)
            {
                return registry == null || ValidateDelegatee(registry, measurementId, null) != null;
            }

            /// <summary>
            /// A detached wrapper stays actual until SetNotActual. An attached one also needs the
            /// registry to still have an actual measurement for Id.
            /// </summary>
            public override bool IsActual { get { return isActual && (registry == null || Delegatee != null); } }

            public void SetNotActual()
            {
                isActual = false;
            }
            public override bool ReverseRange
            {
                get { return Delegatee != null ? Delegatee.ReverseRange : reverseRange; }
            }
            public void SetReverseRange(bool value)
            {
                reverseRange = value;
            }
            /// <summary>
            /// Falls back to GetSensorTypes when detached or when the registry has no actual
            /// measurement for Id.
            /// </summary>
            public override TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> SensorTypes
            {
                get { return Delegatee != null ? Delegatee.SensorTypes : GetSensorTypes(); }
            }
            public void SetSensorTypes(ReadOnlyCollectionView<DeviceSensorType> value)
            {
                base.SetSensorTypes(value);
            }
        }
    }
}
