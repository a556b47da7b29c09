/*
 * Supplies link properties, keyed by T, whose values come from one of two sources: a device's
 * scalar data channels, looked up by measurement id and bounded by the measurement registry's
 * range, or display control signals from an optional receiver. A held control signal value
 * overrides the measurement. Per-link state lives in LinkData structs in linkData. Whenever
 * settings, the updating flag, use state or a signal change, SetLinkPropertyUpdateMode registers
 * or unregisters the link in measurementLinks and controlSignalLinks, subscribes or unsubscribes
 * device and receiver events when a set gains its first or loses its last link, and starts or
 * stops a polling coroutine for smoothed links. Values arrive by channel update events, by that
 * coroutine on a lazily created helper GameObject, or by a one-off pull in FindLinkProperty, and
 * each ends in Update or OnControlSignalValueChanged, which fill the property and raise its update
 * event when notify is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

using TeldeTix.Biofeedback;
using TeldeTix.Data;
using TeldeTix.DisplayControlSignalsExtensions;


namespace TeldeTix.Links
{
    /// <summary>
    /// T is used as a Dictionary and HashSet key throughout, so its equality and hash must stay
    /// stable while a link is registered.
    /// </summary>
    public class ConcreteLocalLinkPropertyProvider<T> : ILinkPropertyProvider<T>
    {
        /// <summary>
        /// Passes a null receiver, so validation strips every control signal type and links are
        /// driven only by measurements.
        /// </summary>
        public ConcreteLocalLinkPropertyProvider(
            IDevice device,
            IMeasurementRegistry measurementRegistry,
            IDictionary<T, LinkPropertyConfigurationSettings> configurationSettings)
            : this(device, measurementRegistry, null, configurationSettings)
        { }


        /// <summary>
        /// Registers each configured link with validated settings and the current default updating
        /// flag, then subscribes to its per-link use-state event and to the provider-wide one. The
        /// update mode is not applied here; a link starts receiving data once its events report a
        /// use-state change, or when its settings or updating flag are changed later.
        /// </summary>
        public ConcreteLocalLinkPropertyProvider(
            IDevice device,
            IMeasurementRegistry measurementRegistry,
            IDisplayControlSignalsReceiver controlSignalsReceiver,
            IDictionary<T, LinkPropertyConfigurationSettings> configurationSettings)
        {
            this.device = device;
            this.measurementRegistry = measurementRegistry;
            this.controlSignalsReceiver = controlSignalsReceiver;

            foreach (var pair in configurationSettings)
            {
                var ld = new LinkData
                {
                    LinkPropertyConfigurationSettings = pair.Value,
                    Link = pair.Key,
                    IsUpdating = linkPropertiesUpdating
                };
                // Validation runs first so the control-signal check below sees the cleaned type;
                // the field of the local struct copy is changed by ref and then stored by Add.
                ValidateLinkPropertyConfigurationSettings(ref ld.LinkPropertyConfigurationSettings);

                if (controlSignalsReceiver != null)
                {
                    if (ld.LinkPropertyConfigurationSettings.ControlSignalType != null)
                    {
                        // controlSignalLinks stays null until some link has a control signal;
                        // later code relies on it existing for every link whose validated settings
                        // carry a type.
                        if (controlSignalLinks == null)
                            controlSignalLinks = new Dictionary<string, HashSet<T>>();
                    }
                }

                linkData.Add(pair.Key, ld);
                // This per-link event is what later drives SetLinkPropertyUpdateMode for the link
                // through OnLinkPropertyEventsUseStateChanged.
                linkPropertyProviderEvents[pair.Key].UseStateChanged += OnLinkPropertyEventsUseStateChanged;
            }

            // When the whole provider goes out of use, its handler destroys the helper GameObject,
            // and with it any coroutines running on that host.
            linkPropertyProviderEvents.UseStateChanged += OnLinkPropertyProviderEventsUseStateChanged;
        }


        /// <summary>
        /// Normalises settings in place so that afterwards a non-null ControlSignalType implies a
        /// receiver exists and the descriptor is valid. Without a receiver, the type and descriptor
        /// are cleared. An invalid descriptor is replaced by
        /// PerFeedbackControlSignalDescriptor.For(type, true); if that is still invalid, the type
        /// is dropped and the link falls back to its measurement id.
        /// </summary>
        private void ValidateLinkPropertyConfigurationSettings(ref LinkPropertyConfigurationSettings configurationSettings)
        {
            if (controlSignalsReceiver == null && configurationSettings.ControlSignalType != null)
            {
                configurationSettings.ControlSignalType = null;
                configurationSettings.ControlSignalDescriptor = default;
            }

            if (configurationSettings.ControlSignalType != null)
            {
                if (!configurationSettings.ControlSignalDescriptor.IsValid)
                {
                    configurationSettings.ControlSignalDescriptor =
                        PerFeedbackControlSignalDescriptor.For(configurationSettings.ControlSignalType, true);
                    if (!configurationSettings.ControlSignalDescriptor.IsValid)
                        configurationSettings.ControlSignalType = null;
                }
            }
        }


        /// <summary>
        /// Returns null for unknown links. Otherwise it creates the property on first request,
        /// initialised from settings and reset to defaults, and returns the same instance on later
        /// calls.
        /// </summary>
        public virtual ILinkProperty FindLinkProperty(T link)
        {
            if (!linkData.TryGetValue(link, out var ld))
                return null;

            if (ld.LinkProperty == null)
            {
                ld.LinkProperty = new ConcreteLinkProperty();
                InitializeLinkPropertyInstance(ld);
                ld.LinkProperty.SetDefault();
            }

            // A link whose events are not in use has no subscriptions or coroutine feeding it, so
            // an updating link gets a silent one-off pull here instead.
            if (ld.IsUpdating && linkPropertyProviderEvents[link].IsInUse == false)
            {
                // if the control signals are absolute, the linkProperty will control it's own update rate
                // otherwise we should smooth/control here
                ld.LinkProperty.SmoothAmount = null;
                // Update prefers the held control signal value and falls back to the measurement
                // channel; notify is false because the caller reads the result from the returned
                // property.
                Update(link, ref ld, notify: false);

                // Restores the configured SmoothAmount after the raw pull; an absolute signal
                // keeps it null, matching InitializeLinkPropertyInstance.
                if (!IsControlSignalValueAbsolute(ld))
                {
                    ld.LinkProperty.SmoothAmount = ld.LinkPropertyConfigurationSettings.SmoothAmount;
                }
            }

            // ld is a copy of the struct in linkData, so this write is needed for a newly created
            // LinkProperty to persist.
            linkData[link] = ld;
            return ld.LinkProperty;
        }


        /// <summary>
        /// Host for polling coroutines. The getter lazily creates a GameObject carrying a
        /// HelperBehaviour component; the setter destroys the current host's GameObject before
        /// replacing it, so assigning null tears it down. Code that only stops a coroutine reads
        /// the helperBehaviour field directly, so it never creates a host just to stop something.
        /// </summary>
        private MonoBehaviour HelperBehaviour
        {
            get
            {
                if (helperBehaviour != null)
                    return helperBehaviour;
                var go = new GameObject("Local Link Property Provider Helper Game Object");
                helperBehaviour = go.AddComponent<HelperBehaviour>();
                return helperBehaviour;
            }

            set
            {
                if (helperBehaviour != null)
                    MonoBehaviour.Destroy(helperBehaviour.gameObject);
                helperBehaviour = value;
            }
        }


        /// <summary>
        /// Adds or reconfigures one link. A new link is set up as in the constructor, and its
        /// update mode is applied at once. For an existing link, it leaves the old signal and
        /// measurement sets where they change, stores the validated settings, re-initialises any
        /// existing property, and reruns SetLinkPropertyUpdateMode, which registers the link under
        /// the new keys.
        /// </summary>
        public void SetLinkPropertyConfigurationSettings(T link, LinkPropertyConfigurationSettings configurationSettings)
        {
            if (!linkData.TryGetValue(link, out var ld))
            {
                ld = new LinkData
                {
                    LinkPropertyConfigurationSettings = configurationSettings,
                    Link = link,
                    IsUpdating = linkPropertiesUpdating
                };
                ValidateLinkPropertyConfigurationSettings(ref ld.LinkPropertyConfigurationSettings);

                if (controlSignalsReceiver != null)
                {
                    if (ld.LinkPropertyConfigurationSettings.ControlSignalType != null)
                    {
                        if (controlSignalLinks == null)
                            controlSignalLinks = new Dictionary<string, HashSet<T>>();
                    }
                }

                var events = linkPropertyProviderEvents[link];
                // Runs on the local copy before Add, so any control value, coroutine or property
                // it records is stored by Add.
                SetLinkPropertyUpdateMode(events, ref ld);

                linkData.Add(link, ld);
                events.UseStateChanged += OnLinkPropertyEventsUseStateChanged;
                return;
            }

            // The new settings are validated before comparison, so a type that validation drops
            // counts as removed.
            ValidateLinkPropertyConfigurationSettings(ref configurationSettings);

            // Only an old type can lead to removal: old "A" to new null, or "A" to "B", takes the
            // link out of the "A" set, while an unchanged type keeps its registration.
            if (ld.LinkPropertyConfigurationSettings.ControlSignalType != null || configurationSettings.ControlSignalType != null)
            {
                if (ld.LinkPropertyConfigurationSettings.ControlSignalType == null ||
                    configurationSettings.ControlSignalType == null ||
                    !ld.LinkPropertyConfigurationSettings.ControlSignalType.Equals(configurationSettings.ControlSignalType))
                {
                    // remove the link from control links
                    if (ld.LinkPropertyConfigurationSettings.ControlSignalType != null)
                    {
                        // Clearing the stale value lets the update mode below fall back to the
                        // measurement if the new settings have no signal.
                        ld.ControlSignalValue = null;
                        string propertyName = DynamicProperty.PropertyName(ld.LinkPropertyConfigurationSettings.ControlSignalType);
                        controlSignalLinks.TryGetValue(propertyName, out var links);
                        if (links != null)
                        {
                            links.Remove(link);
                            if (links.Count == 0)
                            {
                                controlSignalLinks.Remove(propertyName);
                                // Receiver events stay subscribed while at least one signal name
                                // has links; removing the last set unsubscribes both handlers,
                                // mirroring the subscription in SetLinkPropertyUpdateMode.
                                if (controlSignalLinks.Count == 0)
                                {
                                    controlSignalsReceiver.DisplayControlSignalReceived -= OnControlSignalReceived;
                                    controlSignalsReceiver.DisplayControlSignalCleared -= OnControlSignalCleared;
                                }
                            }
                        }
                    }
                }
            }


            // A changed measurement id removes the link from the old id's set, and the last link
            // for an id also unsubscribes from that device channel. An empty old id was never
            // registered, so it is skipped.
            if (ld.LinkPropertyConfigurationSettings.MeasurementId != configurationSettings.MeasurementId &&
                string.IsNullOrEmpty(ld.LinkPropertyConfigurationSettings.MeasurementId) == false)
            {
                measurementLinks.TryGetValue(ld.LinkPropertyConfigurationSettings.MeasurementId, out var links);
                if (links != null)
                {
                    links.Remove(link);
                    if (links.Count == 0)
                    {
                        measurementLinks.Remove(ld.LinkPropertyConfigurationSettings.MeasurementId);
                        device.ScalarDataChannelEvents[ld.LinkPropertyConfigurationSettings.MeasurementId].Updated -= OnDataChannelUpdated;
                    }
                }
            }

            // With neither a signal nor a measurement there is nothing to poll, so the coroutine
            // is stopped here; SetLinkPropertyUpdateMode returns early in that case and would not
            // stop it.
            if (configurationSettings.ControlSignalType == null &&
                string.IsNullOrEmpty(configurationSettings.MeasurementId))
            {
                if (ld.UpdateCoroutine != null)
                {
                    if (helperBehaviour != null)
                        helperBehaviour.StopCoroutine(ld.UpdateCoroutine);
                    ld.UpdateCoroutine = null;
                }
            }

            // Stored before re-initialisation so the property picks up the new labels, range,
            // smoothing and defaults.
            ld.LinkPropertyConfigurationSettings = configurationSettings;

            if (ld.LinkProperty != null)
            {
                // Existing properties are re-initialised and reset to defaults, discarding values
                // computed under the old settings.
                InitializeLinkPropertyInstance(ld);
                ld.LinkProperty.SetDefault();
            }

            if (controlSignalsReceiver != null)
            {
                if (ld.LinkPropertyConfigurationSettings.ControlSignalType != null)
                {
                    if (controlSignalLinks == null)
                        controlSignalLinks = new Dictionary<string, HashSet<T>>();
                }
            }

            {
                var events = linkPropertyProviderEvents[link];
                // Registers under the new signal name and measurement id; a link newly added to a
                // set gets an immediate value pull there.
                SetLinkPropertyUpdateMode(events, ref ld);
            }


            // Stores the copy, carrying the settings, control value and coroutine changes made
            // above.
            linkData[link] = ld;
        }


        /// <summary>
        /// All InvokeUpdate calls in this provider go through this same events object.
        /// </summary>
        public ILinkPropertyProviderEvents<T> Events => linkPropertyProviderEvents;


        /// <summary>
        /// Push path for unsmoothed measurement links. It is ignored while the device reports a
        /// pausing error, and unless the flags include Data: (flags | Data) != flags is true
        /// exactly when the Data bit is missing.
        /// </summary>
        private void OnDataChannelUpdated(
            IDevice device,
            string measurementId,
            IDataChannel dataChannel,
            ScalarDataChannelUpdateFlag flags)
        {
            if (device.LastErrorKind == DeviceErrorKind.PausingError)
                return;
            if ((flags | ScalarDataChannelUpdateFlag.Data) != flags)
                return;

            if (measurementLinks.TryGetValue(measurementId, out var links))
            {
                foreach (var link in links)
                {
                    var ld = linkData[link];
                    if (ld.IsUpdating)
                    {
                        // Smoothed links are fed by the coroutine, and links holding a control
                        // signal value show the signal instead, so only the remaining links are
                        // updated from this event.
                        if (ld.LinkPropertyConfigurationSettings.SmoothAmount == null && ld.ControlSignalValue == null)
                        {
                            Update(link, ref ld, dataChannel);
                            // Written back because ld is a copy; the loop enumerates the HashSet,
                            // not linkData.
                            linkData[link] = ld;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Called when a link's events gain or lose users; notify is false, so any immediate pull
        /// during this reconfiguration raises no update event.
        /// </summary>
        private void OnLinkPropertyEventsUseStateChanged(ConcreteLinkPropertyEvents<T> events)
        {
            if (!linkData.TryGetValue(events.Link, out var ld))
                return;
            SetLinkPropertyUpdateMode(events, ref ld, false);
            linkData[events.Link] = ld;
        }


        /// <summary>
        /// Applies a new value for a signal name to every link registered under that name,
        /// converting with each link's own ControlSignalType. A failed conversion logs and skips
        /// only that link.
        /// </summary>
        private void OnControlSignalReceived(DynamicProperty signal)
        {
            controlSignalLinks.TryGetValue(signal.Name, out var links);
            if (links == null)
                return;

            foreach (var link in links)
            {
                var ld = linkData[link];
                if (!signal.TryGetValueAs(ld.LinkPropertyConfigurationSettings.ControlSignalType, out DisplayControlSignalValue value))
                {
                    Debug.LogError("Error getting " + signal.Name + " signal value");
                    continue;
                }

                var oldControlSignalValue = ld.ControlSignalValue;
                // Absoluteness is captured before and after, so the property's output
                // configuration and the update mode can follow a switch between percentage and
                // absolute values.
                bool oldIsControlSignalAbsolute = IsControlSignalValueAbsolute(ld);
                ld.ControlSignalValue = value;
                bool isControlSignalAbsolute = IsControlSignalValueAbsolute(ld);
                if (ld.LinkProperty != null)
                {
                    // if we are going from a percentage to an absolute or vice versa
                    // we need to update the properties
                    if (isControlSignalAbsolute)
                    {
                        // Absolute values are shown as they are: an empty output range, no
                        // smoothing and linear change, matching InitializeLinkPropertyInstance.
                        ld.LinkProperty.RangedResultOutputRange = new Math.Range();
                        ld.LinkProperty.SmoothAmount = null;
                        ld.LinkProperty.ChangeMethod = LinkPropertyRangedResultChangeMethod.Linear;
                    }
                    else
                    {
                        // Percentage-style values get the configured behaviour back, with the
                        // output range passed through Math.Range.EnsurePositive.
                        ld.LinkProperty.RangedResultOutputRange = Math.Range.EnsurePositive(ld.LinkPropertyConfigurationSettings.RangedResultOutputRange);
                        ld.LinkProperty.SmoothAmount = ld.LinkPropertyConfigurationSettings.SmoothAmount;
                        ld.LinkProperty.ChangeMethod = ld.LinkPropertyConfigurationSettings.ChangeMethod;
                    }
                }

                // The link is already in this signal's set, so links.Add inside
                // SetLinkPropertyUpdateMode returns false; the call takes the link off its
                // measurement set now that it holds a value, and starts or stops the smoothing
                // coroutine.
                if (oldControlSignalValue == null || oldIsControlSignalAbsolute != isControlSignalAbsolute)
                {
                    // if we are have an absolute signal, the updates can be smoothed if we are controlling the update
                    // but if the smoothing amount isn't null, then the link property should be the one calcing the update smoothing
                    // if we had a percentage but it's now an absolute signal, we need to re-register for coll loop smoothing updates
                    // similarly, if we have noraml percent signal then we need to switch to {always call update from here}
                    SetLinkPropertyUpdateMode(linkPropertyProviderEvents[link], ref ld);
                }

                // With a coroutine running, the new value is picked up on its next tick, since
                // Update checks ControlSignalValue first; otherwise it is applied immediately.
                if (ld.UpdateCoroutine == null)
                {
                    OnControlSignalValueChanged(link, ref ld);
                }

                linkData[link] = ld;
            }
        }


        /// <summary>
        /// Drops the held value for every link registered under the name and restores the
        /// configured output range, smoothing and change method. It then reruns the update mode,
        /// which re-registers the link on its measurement channel because no signal value is held.
        /// The link stays in the signal set for later values.
        /// </summary>
        private void OnControlSignalCleared(string signalName)
        {
            controlSignalLinks.TryGetValue(signalName, out var links);
            if (links == null)
                return;

            foreach (var link in links)
            {
                var ld = linkData[link];
                if (ld.ControlSignalValue != null)
                {
                    ld.ControlSignalValue = null;
                    if (ld.LinkProperty != null)
                    {
                        ld.LinkProperty.RangedResultOutputRange = ld.LinkPropertyConfigurationSettings.RangedResultOutputRange;
                        ld.LinkProperty.SmoothAmount = ld.LinkPropertyConfigurationSettings.SmoothAmount;
                        ld.LinkProperty.ChangeMethod = ld.LinkPropertyConfigurationSettings.ChangeMethod;
                    }
                    SetLinkPropertyUpdateMode(linkPropertyProviderEvents[link], ref ld);
                    linkData[link] = ld;
                }
            }
        }


        /// <summary>
        /// A value counts as absolute only when it is not a percentage and the descriptor is
        /// absolute: a reading of 72 on an absolute descriptor is absolute, 72 percent is not, and
        /// no value never is.
        /// </summary>
        private static bool IsControlSignalValueAbsolute(LinkData ld)
        {
            if (ld.ControlSignalValue == null)
                return false;
            return !ld.ControlSignalValue.Value.IsPercent && ld.LinkPropertyConfigurationSettings.ControlSignalDescriptor.IsAbsolute;
        }


        /// <summary>
        /// Reconciles one link's subscriptions and polling with its settings, updating flag and use
        /// state. It works on the caller's struct copy, which the caller must write back. In order,
        /// it registers the link for its control signal, registers it for its measurement only
        /// while no signal value is held, runs a polling coroutine only for smoothed, non-absolute
        /// data, and otherwise stops any coroutine. notify is forwarded to any immediate pull.
        /// </summary>
        private void SetLinkPropertyUpdateMode(ConcreteLinkPropertyEvents<T> events, ref LinkData data, bool notify=true)
        {
            // either gather all the parts for a link property (the data channel measurement id and the control signal link)
            // or define how the link property should behave / update.

            if (data.LinkPropertyConfigurationSettings.ControlSignalType != null)
            {
                // Sets are keyed by the type's property name, the key OnControlSignalReceived and
                // OnControlSignalCleared look up. controlSignalLinks exists here because it is
                // created whenever validated settings with a type are stored.
                string propertyName = DynamicProperty.PropertyName(data.LinkPropertyConfigurationSettings.ControlSignalType);
                controlSignalLinks.TryGetValue(propertyName, out var links);
                if (links != null)
                {
                    // A paused or unused link leaves the set and drops its value.
                    if (data.IsUpdating == false || events.IsInUse == false)
                    {
                        data.ControlSignalValue = null;
                        links.Remove(events.Link);
                        if (links.Count == 0)
                        {
                            links = null; // null the local var ref so that we don't accidentally use it later
                            controlSignalLinks.Remove(propertyName);
                            if (controlSignalLinks.Count == 0)
                            {
                                controlSignalsReceiver.DisplayControlSignalReceived -= OnControlSignalReceived;
                                controlSignalsReceiver.DisplayControlSignalCleared -= OnControlSignalCleared;
                            }
                        }
                    }
                    else
                    {
                        // Add returns false when the link is already registered, so re-evaluation
                        // does not fetch the current value again.
                        if (links.Add(events.Link))
                        {
                            // The receiver may already hold a value for this signal; reading it
                            // now lets the link show it without waiting for the next broadcast.
                            if (controlSignalsReceiver.TryGetDisplayControlSignalValue(data.LinkPropertyConfigurationSettings.ControlSignalType,
                                out DisplayControlSignalValue value))
                            {
                                data.ControlSignalValue = value;
                                if (data.ControlSignalValue != null)
                                {
                                    // Unsmoothed or absolute values are applied directly and need
                                    // no polling; smoothed percentage values are left to the
                                    // coroutine started further down.
                                    if (data.LinkPropertyConfigurationSettings.SmoothAmount == null || IsControlSignalValueAbsolute(data))
                                    {
                                        OnControlSignalValueChanged(events.Link, ref data, notify);
                                        // update coroutine isn't necessary since the link property calcs its own coroutine
                                        if (data.UpdateCoroutine != null)
                                        {
                                            if (helperBehaviour != null)
                                                helperBehaviour.StopCoroutine(data.UpdateCoroutine);
                                            data.UpdateCoroutine = null;
                                        }
                                    }
                                }
                            }
                            else
                                data.ControlSignalValue = null;
                        }
                    }
                }
                else
                {
                    if (data.IsUpdating && events.IsInUse)
                    {
                        links = new HashSet<T> { events.Link };
                        controlSignalLinks.Add(propertyName, links);

                        // Receiver events are subscribed only when the first signal set appears;
                        // they are unsubscribed when the last set is removed.
                        if (controlSignalLinks.Count == 1)
                        {
                            controlSignalsReceiver.DisplayControlSignalReceived += OnControlSignalReceived;
                            controlSignalsReceiver.DisplayControlSignalCleared += OnControlSignalCleared;
                        }

                        if (controlSignalsReceiver.TryGetDisplayControlSignalValue(data.LinkPropertyConfigurationSettings.ControlSignalType,
                            out DisplayControlSignalValue value))
                        {
                            data.ControlSignalValue = value;
                            if (data.ControlSignalValue != null)
                            {
                                if (data.LinkPropertyConfigurationSettings.SmoothAmount == null || IsControlSignalValueAbsolute(data))
                                {
                                    OnControlSignalValueChanged(events.Link, ref data, notify);
                                    // update coroutine isn't necessary since the link property calcs its own coroutine
                                    if (data.UpdateCoroutine != null)
                                    {
                                        if (helperBehaviour != null)
                                            helperBehaviour.StopCoroutine(data.UpdateCoroutine);
                                        data.UpdateCoroutine = null;
                                    }
                                }
                            }
                        }
                        else
                            data.ControlSignalValue = null;
                    }
                    else
                    {
                        // Nothing is registered and the link is idle, so it holds no value.
                        data.ControlSignalValue = null;
                    }
                }
            }


            // A link holding a control signal value is kept off its measurement set, so channel
            // events cannot overwrite the signal.
            if (string.IsNullOrEmpty(data.LinkPropertyConfigurationSettings.MeasurementId) == false)
            {
                measurementLinks.TryGetValue(data.LinkPropertyConfigurationSettings.MeasurementId, out var links);
                if (links != null)
                {
                    // Leaves the set when paused, unused or overridden by a signal; the last link
                    // for an id unsubscribes OnDataChannelUpdated from that channel.
                    if (data.IsUpdating == false || events.IsInUse == false || data.ControlSignalValue != null)
                    {
                        links.Remove(events.Link);
                        if (links.Count == 0)
                        {
                            links = null; // null the local var ref so that we don't accidentally use it later
                            measurementLinks.Remove(data.LinkPropertyConfigurationSettings.MeasurementId);
                            device.ScalarDataChannelEvents[data.LinkPropertyConfigurationSettings.MeasurementId].Updated -= OnDataChannelUpdated;
                        }
                    }
                    else
                    {
                        if (links.Add(events.Link))
                        {
                            // Unsmoothed links are pulled once on joining, so they show a value
                            // before the next channel event; smoothed ones get their first pull
                            // from the coroutine setup below.
                            if (data.LinkPropertyConfigurationSettings.SmoothAmount == null)
                            {
                                var channel = device.GetDataChannel(data.LinkPropertyConfigurationSettings.MeasurementId);
                                Update(events.Link, ref data, channel, notify);
                            }
                        }
                    }
                }
                else if (data.IsUpdating && events.IsInUse && data.ControlSignalValue == null)
                {
                    links = new HashSet<T> { events.Link };
                    measurementLinks.Add(data.LinkPropertyConfigurationSettings.MeasurementId, links);

                    device.ScalarDataChannelEvents[data.LinkPropertyConfigurationSettings.MeasurementId].Updated += OnDataChannelUpdated;

                    if (data.LinkPropertyConfigurationSettings.SmoothAmount == null)
                    {
                        var channel = device.GetDataChannel(data.LinkPropertyConfigurationSettings.MeasurementId);
                        Update(events.Link, ref data, channel, notify);
                    }
                }
            }
            else
            {
                if (data.LinkPropertyConfigurationSettings.ControlSignalType == null)
                {
                    // there's no way to know how to update a link property
                    return;
                }
            }

            // Smoothed measurement links and smoothed percentage-signal links are polled. If no
            // coroutine runs, the link is pulled once and one is started. Returning here keeps the
            // coroutine alive.
            if (data.IsUpdating && events.IsInUse)
            {
                if (data.LinkPropertyConfigurationSettings.SmoothAmount != null)
                {
                    if (data.ControlSignalValue == null || IsControlSignalValueAbsolute(data) == false)
                    {
                        if (data.UpdateCoroutine == null)
                        {
                            Update(events.Link, ref data, notify: notify);
                            // The enumerator is stored on data before it starts. The loop's first
                            // read of linkData comes after its initial wait, by which time the
                            // caller has written data back, so the loop finds the field set.
                            data.UpdateCoroutine = UpdateCoroutine(events.Link);
                            HelperBehaviour.StartCoroutine(data.UpdateCoroutine);
                        }
                        return;
                    }
                }
            }

            // No other case polls: any coroutine is stopped, and an active link holding a signal
            // value has it applied directly, since no coroutine will apply it.
            if (data.UpdateCoroutine != null)
            {
                if (helperBehaviour != null)
                    helperBehaviour.StopCoroutine(data.UpdateCoroutine);
                data.UpdateCoroutine = null;

                if (data.IsUpdating && events.IsInUse)
                {
                    if (data.ControlSignalValue != null)
                    {
                        OnControlSignalValueChanged(events.Link, ref data, notify);
                    }
                }
            }
        }


        /// <summary>
        /// When the provider's events lose all users, the helper host is destroyed; the
        /// HelperBehaviour getter recreates a host on demand.
        /// </summary>
        private void OnLinkPropertyProviderEventsUseStateChanged(ConcreteLinkPropertyProviderEvents<T> events)
        {
            if (events.IsInUse == false)
            {
                HelperBehaviour = null;
                return;
            }
        }


        /// <summary>
        /// Polling loop for smoothed links. It re-reads LinkData from linkData on each tick rather
        /// than keeping a stale struct copy. It ends when the link is gone or its UpdateCoroutine
        /// field has been cleared, and while the link is paused it only waits. Results reach
        /// listeners through the LinkProperty reference and its update event.
        /// </summary>
        IEnumerator UpdateCoroutine(T key)
        {
            // WaitForSeconds resumes on the first frame after the time elapses, so with 0.03 s
            // waits a running link is updated at most about 33 times per second.
            float updateInterval = 0.03f; // 30hz
            yield return new WaitForSeconds(updateInterval);
            while (true)
            {
                if (!linkData.TryGetValue(key, out var data))
                    yield break;
                if (data.UpdateCoroutine == null)
                {
                    Debug.LogError("data.UpdateCoroutine is null");
                    yield break;
                }

                if (data.IsUpdating == false)
                {
                    // since the filter reset function uses this coroutine, if the data is false,
                    // we should loop forever but at a low-ish frequency, hopefullyy not impacting performance meaningfully
                    // the while loop can't exit-- the only mechanism to kill it is the update coroutine variable
                    yield return new WaitForSeconds(updateInterval);
                }
                else
                {
                    Update(key, ref data);
                    yield return new WaitForSeconds(updateInterval);
                }
            }
        }


        /// <summary>
        /// Pull path: a held control signal value takes precedence; otherwise the link's
        /// measurement channel is read. A link with neither is left untouched.
        /// </summary>
        private void Update(T key, ref LinkData data, bool notify = true)
        {
            if (data.ControlSignalValue != null)
            {
                OnControlSignalValueChanged(key, ref data, notify);
                return;
            }

            if (string.IsNullOrEmpty(data.LinkPropertyConfigurationSettings.MeasurementId))
            {
                return;
            }

            var channel = device.GetDataChannel(data.LinkPropertyConfigurationSettings.MeasurementId);
            Update(key, ref data, channel, notify);
        }


        /// <summary>
        /// Copies display settings into the property. LinkData is passed by value, so only changes
        /// made through the LinkProperty reference take effect. The output configuration follows
        /// three cases: an absolute value, a percentage-style value, or no value.
        /// </summary>
        private static void InitializeLinkPropertyInstance(LinkData linkData)
        {
            linkData.LinkProperty.Label = linkData.LinkPropertyConfigurationSettings.LabelText;
            linkData.LinkProperty.ShortLabel = linkData.LinkPropertyConfigurationSettings.ShortLabelText;
            if (linkData.ControlSignalValue.HasValue)
            {
                if (IsControlSignalValueAbsolute(linkData))
                {
                    linkData.LinkProperty.RangedResultOutputRange = new Math.Range();
                    linkData.LinkProperty.SmoothAmount = null;
                    linkData.LinkProperty.ChangeMethod = LinkPropertyRangedResultChangeMethod.Linear;
                }
                else
                {
                    linkData.LinkProperty.RangedResultOutputRange = Math.Range.EnsurePositive(linkData.LinkPropertyConfigurationSettings.RangedResultOutputRange);
                    linkData.LinkProperty.SmoothAmount = linkData.LinkPropertyConfigurationSettings.SmoothAmount;
                    linkData.LinkProperty.ChangeMethod = linkData.LinkPropertyConfigurationSettings.ChangeMethod;
                }
            }
            else
            {
                linkData.LinkProperty.RangedResultOutputRange = linkData.LinkPropertyConfigurationSettings.RangedResultOutputRange;
                linkData.LinkProperty.SmoothAmount = linkData.LinkPropertyConfigurationSettings.SmoothAmount;
                linkData.LinkProperty.ChangeMethod = linkData.LinkPropertyConfigurationSettings.ChangeMethod;
            }
            // Defaults are copied so that the SetDefault call after each initialisation resets to
            // the configured values.
            linkData.LinkProperty.DefaultNonRangedResult = linkData.LinkPropertyConfigurationSettings.DefaultNonRangedResult;
            linkData.LinkProperty.DefaultRangedResult = linkData.LinkPropertyConfigurationSettings.DefaultRangedResult;
        }


        /// <summary>
        /// Applies a measurement channel reading. A missing channel, an unset value, an empty
        /// measurement id or an unknown measurement clears the result and its text, notifying if
        /// asked, instead of leaving a stale value; otherwise the property is created if needed and
        /// filled.
        /// </summary>
        private void Update(T key, ref LinkData data, IDataChannel ch, bool notify = true)
        {
            if (ch == null || ch.Value.IsSet == false || string.IsNullOrEmpty(data.LinkPropertyConfigurationSettings.MeasurementId))
            {
                if (data.LinkProperty != null)
                {
                    data.LinkProperty.NonRangedResult = null;
                    data.LinkProperty.Data = null;
                    if (notify)
                        linkPropertyProviderEvents[key].InvokeUpdate(data.LinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
                }
                return;
            }

            var measurement = measurementRegistry.FindMeasurement(data.LinkPropertyConfigurationSettings.MeasurementId);
            if (measurement == null)
            {
                if (data.LinkProperty != null)
                {
                    data.LinkProperty.NonRangedResult = null;
                    data.LinkProperty.Data = null;
                    if (notify)
                        linkPropertyProviderEvents[key].InvokeUpdate(data.LinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
                }
                return;
            }

            if (data.LinkProperty == null)
            {
                data.LinkProperty = new ConcreteLinkProperty();
                InitializeLinkPropertyInstance(data);
                data.LinkProperty.SetDefault();
            }

            // Data is the display text: the float's ToString, or the configured formatter's
            // output.
            if (data.LinkPropertyConfigurationSettings.DataFormatter == null)
            {
                data.LinkProperty.Data = ch.Value.Get(0.0f).ToString();
            }
            else
            {
                data.LinkProperty.Data = data.LinkPropertyConfigurationSettings.DataFormatter(ch.Value.Get(0.0f));
            }

            // Low and High follow the registry's range, swapped for reversed measurements: a
            // 10..50 range gives Low 10 and High 50, or Low 50 and High 10 when reversed. An empty
            // range leaves the previous bounds.
            if (measurement.Range.Type != Math.RangeType.Empty)
            {
                if (!measurement.ReverseRange)
                {
                    data.LinkProperty.Low = measurement.Range.Min;
                    data.LinkProperty.High = measurement.Range.Max;
                }
                else
                {
                    data.LinkProperty.Low = measurement.Range.Max;
                    data.LinkProperty.High = measurement.Range.Min;
                }
            }
            data.LinkProperty.NonRangedResult = ch.Value.Get(0.0f);
            if (notify)
                linkPropertyProviderEvents[key].InvokeUpdate(data.LinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
        }


        /// <summary>
        /// Applies the held control signal value. With no type or no value, it blanks the result as
        /// the measurement path does. Low and High come from the descriptor's ValueMin and
        /// ValueMax.
        /// </summary>
        private void OnControlSignalValueChanged(T key, ref LinkData data, bool notify = true)
        {
            if (data.LinkPropertyConfigurationSettings.ControlSignalType == null || data.ControlSignalValue == null)
            {
                if (data.LinkProperty != null)
                {
                    data.LinkProperty.NonRangedResult = null;
                    data.LinkProperty.Data = null;
                    if (notify)
                        linkPropertyProviderEvents[key].InvokeUpdate(data.LinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
                }
                return;
            }

            if (data.LinkProperty == null)
            {
                data.LinkProperty = new ConcreteLinkProperty();
                InitializeLinkPropertyInstance(data);
                data.LinkProperty.SetDefault();
            }

            // notes:
            // the link can be:
            //     ranged ( 0-1 ) && deviceRangeValue != Absolute, apply the computed value as a distance along the slider or whatever
            //     ranged && deviceRangeValue == Absolute, it isn't meaningful to show a "distance along the slider" so just the absolute
            //     not ranged, device range value absolute -> show the absolute value in the units
            //     not ranged, device range values percentage? -> ??? that can't be translated properly, maybe log a bad input range

            var signalValue = (DisplayControlSignalValue)data.ControlSignalValue;
            data.LinkProperty.Low = data.LinkPropertyConfigurationSettings.ControlSignalDescriptor.ValueMin;
            data.LinkProperty.High = data.LinkPropertyConfigurationSettings.ControlSignalDescriptor.ValueMax;
            // Percentage values become a 0..1 ranged result: 45 percent gives 0.45, and 150
            // percent clamps to 1. A non-percentage value on an absolute descriptor becomes the
            // non-ranged result; on a non-absolute descriptor it is taken as already 0..1 and
            // clamped, so 1.3 gives 1.
            if (data.LinkPropertyConfigurationSettings.ControlSignalDescriptor.IsAbsolute)
            {
                if (signalValue.IsPercent)
                    data.LinkProperty.RangedResult = Mathf.Clamp01(signalValue / 100.0f);
                else
                    data.LinkProperty.NonRangedResult = signalValue;
            }
            else
            {
                if (signalValue.IsPercent)
                    data.LinkProperty.RangedResult = Mathf.Clamp01(signalValue / 100.0f);
                else
                    data.LinkProperty.RangedResult = Mathf.Clamp01(signalValue);
            }
            // The text is built from NonRangedResult, not from RangedResult.
            data.LinkProperty.Data = data.LinkPropertyConfigurationSettings.DataFormatter == null ?
                data.LinkProperty.NonRangedResult.ToString() :
                data.LinkPropertyConfigurationSettings.DataFormatter((float)data.LinkProperty.NonRangedResult);
            if (notify)
                linkPropertyProviderEvents[key].InvokeUpdate(data.LinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
        }


        /// <summary>
        /// Nulls the non-ranged result of every created property and always notifies; properties
        /// never requested are skipped. Keys are copied first, so the loop does not enumerate
        /// linkData while listeners run.
        /// </summary>
        public void ClearLinkProperties()
        {
            foreach (var key in new List<T>(linkData.Keys))
            {
                var d = linkData[key];
                if (d.LinkProperty != null)
                {
                    d.LinkProperty.NonRangedResult = null;
                    linkPropertyProviderEvents[key].InvokeUpdate(d.LinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
                }
            }
        }


        /// <summary>
        /// Resets every created property to its defaults, notifying only when asked; subscriptions
        /// and coroutines are left as they are.
        /// </summary>
        public void SetLinkPropertiesToDefaultResults(bool notify)
        {
            foreach (var key in new List<T>(linkData.Keys))
            {
                var d = linkData[key];
                if (d.LinkProperty != null)
                {
                    d.LinkProperty.SetDefault();
                    if (notify)
                        linkPropertyProviderEvents[key].InvokeUpdate(d.LinkProperty, LinkPropertyUpdateFlags.Data | LinkPropertyUpdateFlags.Result);
                }
            }
        }


        /// <summary>
        /// Write-only switch: it sets the flag that later links start with, and applies it to every
        /// existing link through the IsLinkPropertyUpdating indexer, which reruns the update mode
        /// only for links whose flag changes.
        /// </summary>
        public bool LinkPropertiesUpdating
        {
            set
            {
                linkPropertiesUpdating = value;
                foreach (var key in new List<T>(linkData.Keys))
                    IsLinkPropertyUpdating[key] = value;
            }
        }

        
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public IsUpdating IsLinkPropertyUpdating
        {
            get
            {
                if (isUpdatingInstance == null)
                    isUpdatingInstance = new IsUpdating(this);
                return isUpdatingInstance;
            }
        }


        /// <summary>
        /// Indexer view over each link's updating flag. Unknown links log a warning; the getter
        /// then returns false and the setter does nothing.
        /// </summary>
        public class IsUpdating
        {
            public IsUpdating(ConcreteLocalLinkPropertyProvider<T> parent)
            {
                this.parent = parent;
            }


            public bool this[T link]
            {
                get
                {
                    if (!parent.linkData.TryGetValue(link, out var ld))
                    {
                        Debug.LogWarning("link not registered " + link);
                        return false;
                    }
                    return ld.IsUpdating;
                }

                set
                {
                    if (!parent.linkData.TryGetValue(link, out var ld))
                    {
                        Debug.LogWarning("link not registered " + link);
                        return;
                    }
                    // An unchanged flag returns early, so repeated writes do not re-register or
                    // restart anything.
                    if (ld.IsUpdating == value)
                    {
                        return;
                    }

                    ld.IsUpdating = value;
                    var events = parent.linkPropertyProviderEvents[link];
                    // Turning updating off takes the link out of its signal and measurement sets
                    // and stops its coroutine; turning it on registers the link again and may pull
                    // a value.
                    parent.SetLinkPropertyUpdateMode(events, ref ld);
                    parent.linkData[link] = ld;
                }
            }


            private ConcreteLocalLinkPropertyProvider<T> parent;
        }


        /// <summary>
        /// Value type: every read from linkData is a copy, so each method that changes one must
        /// store it back with linkData[link] = ld.
        /// </summary>
        protected struct LinkData
        {
            public ConcreteLinkProperty LinkProperty;
            public LinkPropertyConfigurationSettings LinkPropertyConfigurationSettings;
            public T Link;
            public bool IsUpdating;
            /// <summary>
            /// Non-null while a polling coroutine should run; clearing it makes the running loop
            /// exit on its next tick.
            /// </summary>
            public IEnumerator UpdateCoroutine;
            /// <summary>
            /// Non-null only while a signal value is held; while set, it overrides the measurement.
            /// </summary>
            public DisplayControlSignalValue? ControlSignalValue;
        }


#pragma warning disable CS0414
        private readonly IDevice device;
        private readonly IMeasurementRegistry measurementRegistry;
        private readonly IDictionary<T, LinkData> linkData =
            new Dictionary<T, LinkData>();
        /// <summary>
        /// Maps a measurement id to the links currently fed by that channel's update event; an
        /// entry exists only while its set is non-empty.
        /// </summary>
        private readonly IDictionary<string, HashSet<T>> measurementLinks =
            new Dictionary<string, HashSet<T>>();

        private readonly IDisplayControlSignalsReceiver controlSignalsReceiver;
        /// <summary>
        /// Maps a signal property name to its registered links; created lazily, with an entry
        /// removed once its set empties.
        /// </summary>
        private IDictionary<string, HashSet<T>> controlSignalLinks;

        /// <summary>
        /// Initial IsUpdating for links added later; changed through LinkPropertiesUpdating.
        /// </summary>
        private bool linkPropertiesUpdating = true;
        private MonoBehaviour helperBehaviour;

        protected readonly ConcreteLinkPropertyProviderEvents<T> linkPropertyProviderEvents =
            new ConcreteLinkPropertyProviderEvents<T>();
        private IsUpdating isUpdatingInstance;
    }
}
