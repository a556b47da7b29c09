/*
 * Tracks which biofeedback measurements are wanted, asks the server to stream them, and turns the
 * server's XML replies into device status, scalar values and spectra. Subscribing to the two
 * private update events, or putting measurements in use on the per-measurement event hubs, leads
 * to StartReceivingMeasurementData. That method sends either a request for every measurement or a
 * request naming specific ids. Incoming elements are handled by ParseMeasurementData,
 * ParseMeasurementStatus, ParseDeviceStatus and ParseCustomData, which fill the shared
 * dataChannels and spectralDataChannels dictionaries and raise the update callbacks. The
 * mReceivingMeasurementData, individuallyRequestedMeasurements and isMeasurementRegistryReady
 * fields are reset together whenever the stream is started or stopped.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

public partial class SVClient : MonoBehaviour
    , TeldeTix.ITrainingCategoryManager
    , TeldeTix.SessionStatistics.ISessionStatisticProvider
    , TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty>
    , TeldeTix.Input.IKeyboardMonitor
    , TeldeTix.Activation.IProductActivationManager
    , TeldeTix.Activation.IFeedbackActivationManager
    , TeldeTix.IBreathPacer
    , TeldeTix.Biofeedback.IDeviceManager
    , TeldeTix.IFeedbackClassRegistry
    , TeldeTix.IDisplayControlSignalsReceiver
    , TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Links.Enumeration.FeedbackLinkProperty>
    , TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Links.Enumeration.GenericLinkProperty>
    , TeldeTix.Biofeedback.IMeasurementRegistry
    , IEnumerable<TeldeTix.Biofeedback.Measurement>
    , TeldeTix.IServerDisplayManager
    , TeldeTix.Session.ISessionManager
{
    /// <summary>
    /// Coalesces use-state changes: the coroutine field stays non-null while a run is pending, so
    /// many changes in one frame lead to a single re-evaluation.
    /// </summary>
    void OnUseStateChanged(ConcreteDeviceSpectralDataChannelEvents events)
    {
        if (this.onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine == null)
        {
            this.onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine = this.OnDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutineFunction();
            this.StartCoroutine(this.onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine);
        }
    }

    IEnumerator OnDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutineFunction()
    {
        // Waiting one frame lets every change made in the current frame settle before the
        // requested set is compared with what is in use.
        yield return null;

        this.OnDeviceScalarOrSpectralDataChannelEventsUseStateChanged();

        // Clearing the field last lets the next use-state change schedule a new run.
        this.onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine = null;
    }

    /// <summary>
    /// Decides whether the server request must be redone so that the requested ids match the
    /// measurements now in use on the scalar and spectral event hubs. It never narrows anything
    /// down by itself; it only calls Start or Stop, which rebuild the whole request.
    /// </summary>
    void OnDeviceScalarOrSpectralDataChannelEventsUseStateChanged()
    {
        // While anyone subscribes to the general update events, the full measurement stream is
        // already requested, so per-id bookkeeping does not matter.
        if (this.dataChannelUpdated != null || this.spectralDataChannelUpdated != null)
        {
            return;
        }

        // With nothing in use, the stream is stopped only if specific ids had been asked for; if
        // the set is already empty there is nothing to cancel.
        if (this.ScalarDataChannelEvents.MeasurementsInUse.Count == 0 && this.SpectralDataChannelEvents.MeasurementsInUse.Count == 0)
        {
            if (this.individuallyRequestedMeasurements.Count != 0)
            {
                this.StopReceivingMeasurementData();
            }

            return;
        }

        // These loops check that the set is unchanged in both directions. An in-use id that was
        // never requested, or a requested id no longer in use, triggers a full re-request. For
        // example, requested {A}, scalar in use {A, B} makes B fail the Contains check, so the
        // method restarts.
        foreach (string measurementId in this.ScalarDataChannelEvents.MeasurementsInUse)
        {
            if (!this.individuallyRequestedMeasurements.Contains(measurementId))
            {
                this.StartReceivingMeasurementData();
                return;
            }
        }

        foreach (string measurementId in this.SpectralDataChannelEvents.MeasurementsInUse)
        {
            if (!this.individuallyRequestedMeasurements.Contains(measurementId))
            {
                this.StartReceivingMeasurementData();
                return;
            }
        }

        // Catches ids that were requested earlier but have since gone out of use on both hubs.
        foreach (string measurementId in this.individuallyRequestedMeasurements)
        {
            if (!this.ScalarDataChannelEvents.MeasurementsInUse.Contains(measurementId) && !this.SpectralDataChannelEvents.MeasurementsInUse.Contains(measurementId))
            {
                this.StartReceivingMeasurementData();
                return;
            }
        }
    }
    /// <summary>
    /// Starts or restarts the stream. Channels are cleared and the requested-id set is rebuilt from
    /// scratch, so callers may call it again at any time to replace the current request.
    /// </summary>
    void StartReceivingMeasurementData()
    {
        // The registry is marked not ready before anything else, so consumers wait for fresh
        // registry data after the new request.
        this.isMeasurementRegistryReady = false;

        this.ClearAllDataChannels();

        this.mReceivingMeasurementData = true;

        this.individuallyRequestedMeasurements.Clear();
        // General event subscribers get the request with no ids, which asks for every measurement,
        // and individuallyRequestedMeasurements stays empty.
        if (this.dataChannelUpdated != null || this.spectralDataChannelUpdated != null)
        {
            Send(string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_MEASUREMENTS), true);
        }
        else if (this.ScalarDataChannelEvents.MeasurementsInUse.Count > 0 || this.SpectralDataChannelEvents.MeasurementsInUse.Count > 0)
        {
            int i = 0;
            StringBuilder b = new StringBuilder();
            // Each attribute is named MeasurementId followed by a running index. For example,
            // scalar {A, B} with spectral {B} yields MeasurementId0='A' MeasurementId1='B', and B
            // is added only once.
            b.AppendFormat("<{0} {1}='{2}'", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_MEASUREMENTS);
            foreach (string measurementId in this.ScalarDataChannelEvents.MeasurementsInUse)
            {
                // Ids that are also spectral are skipped here because the spectral loop below adds
                // them, which keeps each id to one attribute.
                if (!this.SpectralDataChannelEvents.MeasurementsInUse.Contains(measurementId))
                {
                    b.Append(" MeasurementId");
                    b.Append(i);
                    b.Append('=');
                    b.Append('\'');
                    b.Append(measurementId);
                    b.Append('\'');
                    ++i;

                    this.individuallyRequestedMeasurements.Add(measurementId);
                }
            }
            foreach (string measurementId in this.SpectralDataChannelEvents.MeasurementsInUse)
            {
                b.Append(" MeasurementId");
                b.Append(i);
                b.Append('=');
                b.Append('\'');
                b.Append(measurementId);
                b.Append('\'');
                ++i;

                this.individuallyRequestedMeasurements.Add(measurementId);
            }
            b.Append(' ');
            b.Append('/');
            b.Append('>');

            Send(b.ToString(), true);
        }
        else
        {
            // Reached only when nothing at all is wanted. The receiving flag is rolled back so the
            // parse methods do not treat the client as streaming.
            this.mReceivingMeasurementData = false;
            Debug.LogError("No measurements to request");
        }
    }
    /// <summary>
    /// Resets the local stream state first and then tells the server to stop.
    /// </summary>
    void StopReceivingMeasurementData()
    {
        this.individuallyRequestedMeasurements.Clear();

        this.isMeasurementRegistryReady = false;

        this.ClearAllDataChannels();

        this.mReceivingMeasurementData = false;

        // The local reset above happens even when disconnected; only the stop request itself needs
        // a connection.
        if (!this.IsConnected())
        {
            return;
        }

        this.Send(string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_MEASUREMENTSSTOP), true);
    }

    /// <summary>
    /// Wraps the status parse and reacts only when the generic device's LastErrorKind actually
    /// changes.
    /// </summary>
    void ParseDeviceStatus(XmlElement rootElement)
    {
        TeldeTix.Biofeedback.DeviceErrorKind oldErrorKind = this.GenericDevice.LastErrorKind;
        this.DoParseDeviceStatus(rootElement);
        TeldeTix.Biofeedback.DeviceErrorKind newErrorKind = this.GenericDevice.LastErrorKind;
        if (oldErrorKind == newErrorKind) { return; }
        // Moving into a pausing error drops the link properties and skips the registry request.
        if (newErrorKind == TeldeTix.Biofeedback.DeviceErrorKind.PausingError)
        {
            this.ClearLinkProperties();
            return;
        }
        // Any other change of error kind while streaming asks for the measurement registry again.
        if (this.mReceivingMeasurementData)
        {
            this.RequestMeasurementRegistry();
        }
    }
    /// <summary>
    /// Applies one device status element to the matching device: its error kind, error message and
    /// free-form status extras.
    /// </summary>
    void DoParseDeviceStatus(XmlElement rootElement) {
        XmlAttribute displayAttr = rootElement.Attributes[RenviTor.ATT_DISPLAY.ToString()];
        // An element carrying a non-empty display attribute is not handled here and is left alone.
        if (displayAttr != null && !String.IsNullOrEmpty(displayAttr.Value)) {
            return;
        }

        XmlAttribute deviceAttr = rootElement.Attributes[RenviTor.ATT_DEVICE.ToString()];
        if (deviceAttr == null) {
            Debug.LogError(RenviTor.ATT_DEVICE.ToString() + " attribute is missing");
            return;
        }
        if (string.IsNullOrEmpty(deviceAttr.Value)) {
            Debug.LogError(RenviTor.ATT_DEVICE.ToString() + " attribute value is empty");
            return;
        }

        // The device is looked up by name through FindDevice first, then by matching
        // UserFriendlyName against every entry in deviceList.
        Device deviceImpl = this.FindDevice(deviceAttr.Value) as Device;
        if (deviceImpl == null) {
            foreach (Device item in deviceList) {
                if (item.UserFriendlyName == deviceAttr.Value) {
                    deviceImpl = item;
                    break;
                }
            }
        }

        if (deviceImpl == null) {
            // The comparison ignores case; that one name is dropped without a warning, while any
            // other unknown device is logged.
            if (String.Compare(deviceAttr.Value, "Alive Online", true) != 0) {
                Debug.LogWarning(deviceAttr.Value + " - no such the device exists");
            }
            return;
        }

        XmlAttribute statusAttr = rootElement.Attributes[RenviTor.ATT_STATUS.ToString()];
        // A missing or unparseable status code marks the device with ForceInternalError instead of
        // changing LastErrorKind.
        if (statusAttr == null) {
            Debug.LogError(RenviTor.ATT_STATUS.ToString() + " attribute is missing");
            deviceImpl.ForceInternalError = true;
            return;
        }

        // The -2 start value is always overwritten by TryParse, which writes 0 on failure, and
        // failure returns right after.
        int statusCode = -2;

        if (!Int32.TryParse(statusAttr.Value, out statusCode)) {
            Debug.LogError("Invalid device status code " + statusAttr.Value);
            deviceImpl.ForceInternalError = true;
            return;
        }

        // Status codes map as follows: 1 to None, -1 to PausingError and -4 to NonPausingError.
        // Code 10 returns before the message and extras are touched, so the device keeps its
        // previous state. Any other code sets ForceInternalError.
        if (statusCode == 1)
        {
            deviceImpl.LastErrorKind = TeldeTix.Biofeedback.DeviceErrorKind.None;
        }
        else if (statusCode == -1)
        {
            deviceImpl.LastErrorKind = TeldeTix.Biofeedback.DeviceErrorKind.PausingError;
        }
        else if (statusCode == -4)
        {
            deviceImpl.LastErrorKind = TeldeTix.Biofeedback.DeviceErrorKind.NonPausingError;
        }
        else if (statusCode == 10) {
            return;
        }
        else
        {
            Debug.LogWarning("Unknown device status code " + statusAttr.Value);
            deviceImpl.ForceInternalError = true;
            return;
        }

        XmlAttribute messageAttr = rootElement.Attributes[RenviTor.ATT_DESCRIPTION.ToString()];
        if (messageAttr != null) {
            deviceImpl.LastErrorMessage = messageAttr.Value;
        }
        else {
            // A missing description clears the previous message instead of keeping it.
            deviceImpl.LastErrorMessage = String.Empty;
        }

        // Parse extras
        IDictionary<string, string> updatedExtras = null;
        // The previous extra values are snapshotted by name before the reset. The snapshot is only
        // made when extras already exist, so on the first status no update callbacks are raised.
        if (deviceImpl.StatusExtras.Count > 0) {
            updatedExtras = new Dictionary<string, string>(deviceImpl.StatusExtras.Count);
            foreach (var extra in deviceImpl.StatusExtras) {
                updatedExtras.Add(extra.Name, extra.Value);
            }
        }

        deviceImpl.StatusExtras.Reset();

        foreach (XmlAttribute attr in rootElement.Attributes) {
            if (attr.Name == RenviTor.ATT_DEVICE.ToString() || attr.Name == RenviTor.ATT_STATUS.ToString() || attr.Name == RenviTor.ATT_DESCRIPTION.ToString()) {
                continue;
            }

            // Every attribute other than device, status and description is stored as an extra
            // under its own name.
            deviceImpl.StatusExtras[attr.Name].Value = attr.Value;

            if (updatedExtras != null) {
                string extraValue = null;
                updatedExtras.TryGetValue(attr.Name, out extraValue);

                // Extras whose value equals the snapshot are removed, so the snapshot ends up
                // holding only names that may have changed.
                if (attr.Value == extraValue) {
                    updatedExtras.Remove(attr.Name);
                }
            }
        }

        // ForceInternalError is cleared only after a recognised status has been applied in full.
        deviceImpl.ForceInternalError = false;

        if (updatedExtras != null) {
            // Each remaining name is compared against its current value once more, and
            // InvokeUpdate runs only for the ones that really differ. For example, a snapshot of
            // {Battery: 80} with a new attribute of Battery='75' fires one update for Battery.
            foreach (KeyValuePair<string, string> item in updatedExtras) {
                ConcreteDeviceStatusExtra extraObj = deviceImpl.StatusExtras[item.Key];
                if (extraObj.Value == item.Value) {
                    continue;
                }

                extraObj.InvokeUpdate(deviceImpl);
            }
        }
    }

    /// <summary>
    /// Returns null for ids that are not in measurementByIdMap. Otherwise it lazily creates and
    /// registers a channel marked IsActual, so later calls and ParseMeasurementData share the same
    /// instance.
    /// </summary>
    private TeldeTix.Data.IDataChannel GetDataChannel(string measurementId) {
        if (!this.measurementByIdMap.ContainsKey(measurementId)) { return null; }
        DataChannel dataChannel = null;
        if (!this.dataChannels.TryGetValue(measurementId, out dataChannel)) {
            dataChannel = new DataChannel();
            dataChannel.IsActual = true;
            dataChannel.MeasurementId = measurementId;
            this.dataChannels.Add(measurementId, dataChannel);
        }
        return dataChannel;
    }

    /// <summary>
    /// The spectral counterpart of GetDataChannel: it uses the same measurementByIdMap guard and
    /// the same lazy creation, but into spectralDataChannels.
    /// </summary>
    private TeldeTix.Data.ISpectralDataChannel GetSpectralDataChannel(string measurementId) {
        if (!this.measurementByIdMap.ContainsKey(measurementId)) { return null; }
        SpectralDataChannel dataChannel = null;
        if (!this.spectralDataChannels.TryGetValue(measurementId, out dataChannel)) {
            dataChannel = new SpectralDataChannel();
            dataChannel.IsActual = true;
            this.spectralDataChannels.Add(measurementId, dataChannel);
        }
        return dataChannel;
    }

    /// <summary>
    /// The backing delegate; being non-null means at least one general subscriber wants every
    /// measurement.
    /// </summary>
    private event TeldeTix.Biofeedback.DataChannelUpdatedDelegate dataChannelUpdated;
    private event TeldeTix.Biofeedback.DataChannelUpdatedDelegate DataChannelUpdated
    {
        add
        {
            // The first subscriber across both general events, scalar or spectral, switches the
            // stream to the request for all measurements.
            bool isFirstSubscriber = (this.dataChannelUpdated == null) && (this.spectralDataChannelUpdated == null);
            this.dataChannelUpdated += value;
            if (isFirstSubscriber)
            {
                this.StartReceivingMeasurementData();
            }
        }
        remove
        {
            // Removing from an empty event is ignored, so it cannot trigger a stop.
            if (this.dataChannelUpdated == null)
            {
                return;
            }
            this.dataChannelUpdated -= value;
            // When the last general subscriber leaves, the stream either stops or, if hubs still
            // have measurements in use, falls back to a per-id request. The requested-id set is
            // empty at that point, so any in-use id forces a restart.
            if ((this.dataChannelUpdated == null) && (this.spectralDataChannelUpdated == null))
            {
                if ((this.ScalarDataChannelEvents.MeasurementsInUse.Count == 0) && (this.SpectralDataChannelEvents.MeasurementsInUse.Count == 0))
                {
                    this.StopReceivingMeasurementData();                    
                }
                else
                {
                    this.OnDeviceScalarOrSpectralDataChannelEventsUseStateChanged();
                }
            }
        }
    }

    private event TeldeTix.Biofeedback.SpectralDataChannelUpdatedDelegate spectralDataChannelUpdated;
    private event TeldeTix.Biofeedback.SpectralDataChannelUpdatedDelegate SpectralDataChannelUpdated
    {
        add
        {
            // Mirrors the scalar accessor: both events share one first-subscriber and
            // last-subscriber rule, so either one alone keeps the full stream alive.
            bool isFirstSubscriber = (this.dataChannelUpdated == null) && (this.spectralDataChannelUpdated == null);
            this.spectralDataChannelUpdated += value;
            if (isFirstSubscriber)
            {
                this.StartReceivingMeasurementData();
            }
        }
        remove
        {
            if (this.spectralDataChannelUpdated == null)
            {
                return;
            }
            // The same fallback as in the scalar remove accessor applies once both general events
            // are empty.
            this.spectralDataChannelUpdated -= value;
            if ((this.dataChannelUpdated == null) && (this.spectralDataChannelUpdated == null))
            {
                if ((this.ScalarDataChannelEvents.MeasurementsInUse.Count == 0) && (this.SpectralDataChannelEvents.MeasurementsInUse.Count == 0))
                {
                    this.StopReceivingMeasurementData();                
                }
                else
                {
                    this.OnDeviceScalarOrSpectralDataChannelEventsUseStateChanged();
                }
            }
        }
    }

    /// <summary>
    /// Applies one measurement data element: optional own time, optional device time and an
    /// IsPaused flag, plus one attribute per measurement. Spectral attributes go to ParseSpectrum.
    /// Scalar attributes update their DataChannel and raise the general event and the
    /// per-measurement hub event with flags describing what changed.
    /// </summary>
    void ParseMeasurementData(XmlElement rootElement)
    {
        // The element is dropped only when the client is not streaming and the generic device is
        // in a pausing error at the same time.
        if (!this.mReceivingMeasurementData && (this.GenericDevice.LastErrorKind == TeldeTix.Biofeedback.DeviceErrorKind.PausingError))
        {
            return;
        }

        string timeAttrName = RenviTor.ATT_TIME.ToString();
        XmlAttribute timeAttr = rootElement.Attributes[timeAttrName];
        Nullable<float> time = null;
        if (timeAttr != null)
        {
            long tmp = 0;
            // A time that cannot be parsed becomes NaN rather than null, so it still counts as
            // present; a channel later stores it as null. A valid value is divided by 1000, so
            // '2500' becomes 2.5.
            if (!Int64.TryParse(timeAttr.Value, out tmp))
            {
                time = Single.NaN;
                Debug.LogError("Time attribute is not valid and can not be parsed ('" + timeAttr.Value + "')");
            }
            else
            {
                time = tmp / 1000f;
            }
        }

        string time2AttrName = RenviTor.ATT_TIME2.ToString();
        XmlAttribute time2Attr = rootElement.Attributes[time2AttrName];
        Nullable<float> time2 = null;
        if (time2Attr != null)
        {
            long tmp = 0;
            if (!Int64.TryParse(time2Attr.Value, out tmp))
            {
                time2 = Single.NaN;
                Debug.LogError("RenviTor.ATT_TIME2 attribute is not valid and can not be parsed ('" + time2Attr.Value + "')");
            }
            else
            {
                time2 = tmp / 1000f;
            }
        }

        // isPaused is only worked out when an own time is present. A missing IsPaused attribute
        // means not paused, a value above zero means paused, and an unparseable value leaves it
        // null. For example, '1' gives true, while '0' or '-3' give false.
        Nullable<bool> isPaused = null;
        if (time == null)
        {
            if (time2 != null)
            {
                // An element carrying only the device time pushes that time to every device in
                // deviceList.
                for (int i = 0; i < this.deviceList.Count; ++i)
                {
                    this.deviceList[i].Time = time2.Value;
                }
            }
        }
        else
        {
            XmlAttribute isPausedAttr = rootElement.Attributes["IsPaused"];
            if (isPausedAttr != null)
            {
                int tmp = 0;
                if (Int32.TryParse(isPausedAttr.Value, out tmp))
                {
                    isPaused = tmp > 0;
                }
                else
                {
                    Debug.LogError("IsPaused attribute is not valid and can not be parsed ('" + isPausedAttr.Value + "')");
                }
            }
            else
            {
                isPaused = false;
            }
        }

        foreach (XmlAttribute attr in rootElement.Attributes)
        {
            // The time and pause attributes are skipped; every other attribute must name a known
            // measurement or it is logged and ignored.
            if ((attr.Name == timeAttrName) || (attr.Name == time2AttrName) || (attr.Name == "IsPaused"))
            {
                continue;
            }

            MeasurementImpl measurement = null;
            if (!this.measurementByXmlAttributeMap.TryGetValue(attr.Name, out measurement))
            {
                Debug.LogError("Unknown XML attribute '" + attr.Name + "'");
                continue;
            }

            if (measurement.IsSpectral)
            {
                this.ParseSpectrum(measurement, attr.Value);
                continue;
            }
            DataChannel dataChannel = null;
            // The channel is created on first data in the same way as in GetDataChannel, so
            // ParseMeasurementStatus can find it later.
            if (!this.dataChannels.TryGetValue(measurement.Id, out dataChannel))
            {
                dataChannel = new DataChannel();
                dataChannel.IsActual = true;
                dataChannel.MeasurementId = measurement.Id;
                this.dataChannels.Add(measurement.Id, dataChannel);
            }
            // Flags are restarted for this element; each branch below adds the bits that describe
            // what it changed.
            dataChannel.UpdateFlags = TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.None;

            if (!string.IsNullOrEmpty(attr.Value))
            {
                // Only the text before the first '|' is read as the value, so '3.5|x' stores 3.5.
                string[] data = attr.Value.Split('|');
                if ((data != null) && (data.Length > 0))
                {
                    float value = 0;
                    if (Single.TryParse(data[0], out value))
                    {
                        TeldeTix.Data.DataChannelValue old = dataChannel.Value;
                        TeldeTix.Data.DataChannelValue @new = (TeldeTix.Data.DataChannelValue)value;
                        // The error flag set by ParseMeasurementStatus is carried over to the new
                        // value, so a value update does not clear the error state.
                        if (old.IsSet)
                        {
                            @new.IsError = old.IsError;
                        }

                        dataChannel.Value = @new;

                        dataChannel.UpdateFlags |= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.Data;
                    }
                    else
                    {
                        Debug.LogError("Can not parse '" + attr.Name + "' XML attribute with '" + attr.Value + "' value (ID '" + measurement.Id + "')");

                        dataChannel.Value = default(TeldeTix.Data.DataChannelValue);
                        dataChannel.Color = default(Nullable<Color>);

                        dataChannel.UpdateFlags |= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.Data;
                    }
                }
                else if (!isPaused.GetValueOrDefault(false))
                {
                    Debug.LogError("Can not parse '" + attr.Name + "' XML attribute with '" + attr.Value + "' value");

                    dataChannel.Value = default(TeldeTix.Data.DataChannelValue);
                    dataChannel.Color = default(Nullable<Color>);

                    dataChannel.UpdateFlags |= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.Data;
                }
            }
            else if (!isPaused.GetValueOrDefault(false))
            {
                Debug.Log("Empty XML attribute '" + attr.Name + "'");

                dataChannel.Value = default(TeldeTix.Data.DataChannelValue);
                dataChannel.Color = default(Nullable<Color>);

                dataChannel.UpdateFlags |= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.Data;
            }

            if (time != null)
            {
                // The PauseState flag is raised only when the pause state differs from what the
                // channel held; the state is stored either way.
                if (!object.Equals(dataChannel.IsPaused, isPaused))
                {
                    dataChannel.UpdateFlags |= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.PauseState;
                }
                dataChannel.IsPaused = isPaused;

                // A NaN time, meaning one that could not be parsed, is stored as null.
                dataChannel.OwnTime = (!float.IsNaN(time.Value) ? time : default(Nullable<float>));
            }

            if (time2 != null)
            {
                dataChannel.DeviceTime = (!float.IsNaN(time2.Value) ? time2 : default(Nullable<float>));
                dataChannel.UpdateFlags |= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.DeviceTime;
            }


            // When not paused, urgent subscribers for this id run first, and only for elements
            // that carry an own time. The general and hub events then receive the accumulated
            // flags.
            if (!isPaused.GetValueOrDefault(false))
            {
                UrgentMeasurementEvent urgentSubscriber;
                if (time != null && this.urgentMeasurementSubscribers.TryGetValue(measurement.Id, out urgentSubscriber) && !urgentSubscriber.IsEmpty)
                {
                    urgentSubscriber.Invoke(measurement, dataChannel);
                }

                if (dataChannel.UpdateFlags != TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.None)
                {
                    if (this.dataChannelUpdated != null)
                    {
                        this.dataChannelUpdated(this.GenericDevice, measurement.Id, dataChannel, dataChannel.UpdateFlags);
                    }
                    this.ScalarDataChannelEvents[measurement.Id].InvokeUpdate(this.GenericDevice, dataChannel, dataChannel.UpdateFlags);

                    // In an element with only a device time, the flags are kept non-None on
                    // purpose. The loop after the attribute loop then skips these channels, so
                    // they do not get a second DeviceTime event, and it resets them there.
                    if (time2 == null || time != null)
                    {
                        dataChannel.UpdateFlags = TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.None;
                    }
                }
            }
            else
            {
                // While paused, only a pause-state change is reported; data and device-time bits
                // are masked out.
                dataChannel.UpdateFlags &= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.PauseState;
                if (dataChannel.UpdateFlags != TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.None)
                {
                    if (this.dataChannelUpdated != null)
                    {
                        this.dataChannelUpdated(this.GenericDevice, measurement.Id, dataChannel, dataChannel.UpdateFlags);
                    }
                    this.ScalarDataChannelEvents[measurement.Id].InvokeUpdate(this.GenericDevice, dataChannel, dataChannel.UpdateFlags);
                    
                    dataChannel.UpdateFlags = TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.None;
                }
            }
        }

        // For elements that carry only a device time, every channel not already reported in this
        // element gets a DeviceTime-only update. All flags are then cleared, including those left
        // set above.
        if ((time2 != null) && (time == null))
        {
            foreach (DataChannel dataChannel in this.dataChannels.Values)
            {
                if (dataChannel.UpdateFlags == TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.None)
                {
                    dataChannel.DeviceTime = (!float.IsNaN(time2.Value) ? time2 : default(Nullable<float>));
                    dataChannel.UpdateFlags |= TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.DeviceTime;

                    if (this.dataChannelUpdated != null)
                    {
                        this.dataChannelUpdated(this.GenericDevice, dataChannel.MeasurementId, dataChannel, dataChannel.UpdateFlags);
                    }
                    this.ScalarDataChannelEvents[dataChannel.MeasurementId].InvokeUpdate(this.GenericDevice, dataChannel, dataChannel.UpdateFlags);
                }
                
                dataChannel.UpdateFlags = TeldeTix.Biofeedback.ScalarDataChannelUpdateFlag.None;
            }
        }

        return;
    }

    /// <summary>
    /// Sets or clears the error flag on existing scalar channel values. A negative number means an
    /// error, zero or above means none, and an empty or unparseable value leaves the flag null.
    /// </summary>
    void ParseMeasurementStatus(XmlElement rootElement)
    {
        // Uses the same gate as ParseMeasurementData.
        if (!this.mReceivingMeasurementData && (this.GenericDevice.LastErrorKind == TeldeTix.Biofeedback.DeviceErrorKind.PausingError))
        {
            return;
        }

        foreach (XmlAttribute attr in rootElement.Attributes)
        {
            MeasurementImpl measurement = null;
            if (!this.measurementByXmlAttributeMap.TryGetValue(attr.Name, out measurement))
            {
                Debug.LogError("Unknown XML attribute '" + attr.Name + "'");
                continue;
            }

            if (measurement.IsSpectral)
            {
                continue;
            }

            DataChannel dataChannel = null;
            // Status never creates channels; it only annotates a value that earlier data has
            // already set.
            if (!this.dataChannels.TryGetValue(measurement.Id, out dataChannel))
            {
                Debug.LogError("Data channel not found (ID '" + measurement.Id + "')");
                continue;
            }

            TeldeTix.Data.DataChannelValue channelValue = dataChannel.Value;
            if (!channelValue.IsSet)
            {
                Debug.LogError("Data channel value not set (ID '" + measurement.Id + "')");
                continue;
            }

            Nullable<bool> newError = null;
            if (!string.IsNullOrEmpty(attr.Value))
            {
                int tmp = 0;
                if (Int32.TryParse(attr.Value, out tmp))
                {
                    newError = (tmp < 0);                    
                }
                else
                {
                    Debug.LogError("Can not parse '" + attr.Name + "' XML attribute with '" + attr.Value + "' value (ID '" + measurement.Id + "')");
                }
            }
            else
            {
                Debug.Log("Empty XML attribute '" + attr.Name + "'");
            }

            // The value is read, changed and assigned back to the channel. No update event is
            // raised here; the flag shows up with the next data update, which carries it over.
            channelValue.IsError = newError;
            dataChannel.Value = channelValue;
        }
    }

    /// <summary>
    /// Rebuilds one spectrum from text of the form 'freq:power|freq:power|'. It fills the channel
    /// by index and always notifies both the general spectral event and the hub, even on empty or
    /// corrupted input. For example, '1.5:0.2|3:0.8|' yields entry 0 = (1.5, 0.2) and entry 1 = (3,
    /// 0.8).
    /// </summary>
    void ParseSpectrum(TeldeTix.Biofeedback.Measurement measurement, string data)
    {
        // Unlike the scalar path, spectra are dropped during any pausing error, whether or not the
        // client is streaming.
        if (this.GenericDevice.LastErrorKind == TeldeTix.Biofeedback.DeviceErrorKind.PausingError)
        {
            return;
        }

        SpectralDataChannel dataChannel = null;
        if (!this.spectralDataChannels.TryGetValue(measurement.Id, out dataChannel))
        {
            dataChannel = new SpectralDataChannel();
            dataChannel.IsActual = true;
            this.spectralDataChannels.Add(measurement.Id, dataChannel);
        }
        else
        {
            // An existing channel is cleared first, so a shorter spectrum does not leave stale
            // entries from the previous one.
            dataChannel.Clear();
        }

        if (string.IsNullOrEmpty(data))
        {
            Debug.Log("Empty spectral data");

            // An empty spectrum is still reported, so listeners see the cleared channel.
            if (this.spectralDataChannelUpdated != null)
            {
                this.spectralDataChannelUpdated(this.GenericDevice, measurement.Id, dataChannel);
            }
            this.SpectralDataChannelEvents[measurement.Id].InvokeUpdate(this.GenericDevice, dataChannel);

            return;
        }

        // Fixed 25-character buffers hold one number at a time. Once a field has reached 25
        // characters, the next character takes the corrupted-spectrum path.
        char[] freq = new char[25];
        char[] pow = new char[25];
        int freqLength = 0;
        int powLength = 0;
        int charIndex = 0;
        bool isFreq = false;
        int spectralDataChannelIndex = 0;
        for (int i = 0; i < data.Length; ++i)
        {
            if (charIndex >= freq.Length || charIndex >= pow.Length)
            {
                // On corruption the partially filled channel is cleared and reported as empty.
                Debug.LogError("Corrupted spectrum '" + data + "'");
                dataChannel.Clear();

                if (this.spectralDataChannelUpdated != null)
                {
                    this.spectralDataChannelUpdated(this.GenericDevice, measurement.Id, dataChannel);
                }
                this.SpectralDataChannelEvents[measurement.Id].InvokeUpdate(this.GenericDevice, dataChannel);

                return;
            }

            if (!isFreq)
            {
                // The colon ends the frequency text; the NUL written into the buffer is not read,
                // because parsing uses the tracked lengths.
                if (data[i] == ':')
                {
                    freq[charIndex] = (char)0;
                    charIndex = 0;
                    isFreq = true;
                }
                else
                {
                    freq[charIndex] = data[i];
                    ++charIndex;
                    ++freqLength;
                }
            }
            else
            {
                // A pair is stored only when '|' ends it, so any characters after the last '|' are
                // not stored.
                if (data[i] == '|')
                {
                    pow[charIndex] = (char)0;
                    charIndex = 0;
                    float freqVal, powVal;
                    // If either number fails to parse, the whole spectrum is discarded, not just
                    // the bad pair.
                    if (!float.TryParse(new string(freq, 0, freqLength), out freqVal) || !float.TryParse(new string(pow, 0, powLength), out powVal))
                    {
                        Debug.LogError("Corrupted spectrum '" + data + "'");
                        dataChannel.Clear();

                        if (this.spectralDataChannelUpdated != null)
                        {
                            this.spectralDataChannelUpdated(this.GenericDevice, measurement.Id, dataChannel);
                        }
                        this.SpectralDataChannelEvents[measurement.Id].InvokeUpdate(this.GenericDevice, dataChannel);

                        return;
                    }
                    dataChannel[spectralDataChannelIndex] = new UnityEngine.Vector2(freqVal, powVal);
                    
                    isFreq = false;
                    ++spectralDataChannelIndex;

                    freqLength = 0;
                    powLength = 0;
                }
                else
                {
                    pow[charIndex] = data[i];
                    ++charIndex;
                    ++powLength;
                }
            }
        }

        if (this.spectralDataChannelUpdated != null)
        {
            this.spectralDataChannelUpdated(this.GenericDevice, measurement.Id, dataChannel);
        }
        this.SpectralDataChannelEvents[measurement.Id].InvokeUpdate(this.GenericDevice, dataChannel);

        return;
    }

    /// <summary>
    /// Clears the contents of every scalar and spectral channel while keeping the channels
    /// registered under their ids.
    /// </summary>
    void ClearAllDataChannels()
    {
        List<string> keys = new List<string>(this.dataChannels.Keys);
        foreach (string key in keys)
        {
            this.dataChannels[key].Clear();
        }
        keys.Clear();
        keys.AddRange(this.spectralDataChannels.Keys);
        foreach (string key in keys)
        {
            this.spectralDataChannels[key].Clear();
        }
    }

    /// <summary>
    /// Applies default calibration. When IsPioneerVersion is set, it first renames the SCL feedback
    /// class. Only the MainLobby role then goes on to calibrate each active feedback class.
    /// </summary>
    void DefaultCalibrate()
    {
        if (this.IsPioneerVersion)
        {
            FeedbackClassImpl fc = (FeedbackClassImpl)this.FindFeedbackClass("SCL");
            if (fc != null)
            {
                fc.UserFriendlyName = "Skin Conductance Level - Manual";
            }
        }

        if (CommonPackageConfig.ClientRole != SVClient.ClientRole.MainLobby)
        {
            return;
        }

        for (int i = 0; i < this.FeedbackClassCount; ++i)
        {
            TeldeTix.FeedbackClass fc = this.GetFeedbackClassAt(i);
            if (!this.IsFeedbackClassActive(fc.Name))
            {
                continue;
            }

            // Automatic recalibration is switched off before each class gets its programmatic
            // settings.
            this.GenericDevice.DisableAutoRecalibrate(fc.Name);

            Nullable<TeldeTix.FeedbackChannelCalibrationSettings> calibrationSettings = null;
            // Four class names get fixed levels, whose two constructor values are read back as
            // StartingLevel and TargetLevel. Every other active class is recalibrated
            // programmatically instead.
            if (fc.Name == "HRRange") {
                calibrationSettings = new TeldeTix.FeedbackChannelCalibrationSettings(2, 15);
            }
            else if (fc.Name == "HRVRaw") {
                calibrationSettings = new TeldeTix.FeedbackChannelCalibrationSettings(0.3f, 0.75f);
            }
            else if (fc.Name == "HRHFOverOther") {
                calibrationSettings = new TeldeTix.FeedbackChannelCalibrationSettings(0.3f, 0.75f);
            }
            else if (fc.Name == "SCLStability") {
                calibrationSettings = new TeldeTix.FeedbackChannelCalibrationSettings(0, 1);
            }

            if (calibrationSettings == null)
            {
                this.GenericDevice.Recalibrate(fc.Name, TeldeTix.Biofeedback.CalibrationMode.Programmatic);
            }
            else
            {
                this.GenericDevice.SetStartingLevel(fc.Name, calibrationSettings.Value.StartingLevel, TeldeTix.Biofeedback.CalibrationMode.Programmatic);
                this.GenericDevice.SetTargetLevel(fc.Name, calibrationSettings.Value.TargetLevel, TeldeTix.Biofeedback.CalibrationMode.Programmatic);
            }
        }

        return;
    }

    /// <summary>
    /// Handles a custom element whose type ends in 'TargetStarting'; the prefix is the feedback
    /// class name, so 'HRRangeTargetStarting' gives 'HRRange'.
    /// </summary>
    void ParseCustomData(XmlElement rootElement)
    {
        if (rootElement.HasAttribute(RenviTor.ATT_TYPE.ToString()))
        {
            string type = rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString());
            if (type.EndsWith("TargetStarting"))
            {
                string className = type.Substring(0, type.Length - "TargetStarting".Length);
                if (!this.HasFeedbackClass(className))
                {
                    return;
                }

                string deviceName = rootElement.GetAttribute(RenviTor.ATT_DEVICE.ToString());
                // Unknown class names or devices are ignored without logging.
                Device deviceImpl = this.FindDevice(deviceName) as Device;
                if (deviceImpl != null)
                {
                    float value = 0;
                    // The value attribute updates the target level and the second value attribute
                    // updates the starting level. Each is parsed on its own, so one bad number
                    // does not block the other.
                    if (Single.TryParse(rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString()), out value))
                    {
                        deviceImpl.UpdateTargetLevel(className, value);
                    }
                    if (Single.TryParse(rootElement.GetAttribute(RenviTor.ATT_VALUE_2.ToString()), out value))
                    {
                        deviceImpl.UpdateStartingLevel(className, value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Registers a delegate that runs straight from ParseMeasurementData for one measurement id.
    /// The request naming that id is sent only when the id has no event yet; later subscribers just
    /// join the existing event.
    /// </summary>
    public void SubscribeToUrgentMeasurement(string measurementID, UrgentMeasurementDelegate d) 
    {
        UrgentMeasurementEvent e;
        if (!this.urgentMeasurementSubscribers.TryGetValue(measurementID, out e)) {
            e = new UrgentMeasurementEvent();
            
            string req = string.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_MEASUREMENTS, RenviTor.ATT_VALUE, measurementID);
            this.Send(req, true);
        }

        e.ManagedEvent += d;
        // Writing the event back stores a newly created one in the dictionary; for an existing id
        // it replaces the entry with the same object.
        this.urgentMeasurementSubscribers[measurementID] = e;
    }
}
