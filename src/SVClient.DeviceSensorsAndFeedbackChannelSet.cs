/*
 * Handles one part of a client's XML message exchange with a server: device connection details,
 * sensor configuration and status, sensor hints, display control signals and feedback channel
 * sets. Each TryParse method returns at once unless the root element's command attribute names its
 * own command; it then checks the required attributes, looks up the target device and passes the
 * values on to device or sensor objects. Outgoing requests are built as XML strings and handed to
 * Send. Sensor hints are reference counted in a shared dictionary, and the loaded feedback channel
 * set is kept as state that later loads compare against.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using TeldeTix.Activation;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Extensions;
using TeldeTix.Input;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Session;
using TeldeTix.SessionStatistics;
using UnityEngine;
using Debug = UnityEngine.Debug;


using TeldeTix;
    public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor
        , ISessionManager, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IServerDisplayManager
    {

        #region Generic device

        /// <summary>
        /// Each measurement ID has its own event, and the delegate is removed from it. Only when no
        /// handlers remain is the entry dropped and a stop request sent. With two subscribers to
        /// the same ID, the first unsubscribe sends nothing and the second sends the stop. An ID
        /// with no entry is ignored.
        /// </summary>
        public void UnsubscribeToUrgentMeasurement(string measurementID, UrgentMeasurementDelegate d)
        {
            UrgentMeasurementEvent e;
            if (urgentMeasurementSubscribers.TryGetValue(measurementID, out e))
            {
                e.ManagedEvent -= d;
                if (e.IsEmpty)
                {
                    urgentMeasurementSubscribers.Remove(measurementID);
                    // Builds a self-closing element carrying the request type, the
                    // measurements-stop value and the measurement ID.
                    string url = string.Format("<{0} {1}='{2}' {3}='{4}' />",
                        RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_MEASUREMENTSSTOP, RenviTor.ATT_VALUE, measurementID);
                    Send(url, true);
                }
            }
        }

        #endregion

        #region Device and feedback class registry


        /// <summary>
        /// A null result from the lookup is what marks the device or class as absent.
        /// </summary>
        private bool DeviceExists(string deviceName)
        {
            return FindDevice(deviceName) != null;
        }

        private bool HasFeedbackClass(string feedbackClassName)
        {
            return FindFeedbackClass(feedbackClassName) != null;
        }

        #endregion

        #region Device connection

        /// <summary>
        /// Handles a connection-string message for a named device. The device and text attributes
        /// are required. The firmware version and description attributes are optional. The changed
        /// event fires at most once per message, and only if at least one setter reports a change.
        /// </summary>
        private void TryParseDeviceConnectionString(XmlElement rootElement)
        {
            if (rootElement.GetAttribute(RenviTor.ATT_CMD.ToString()) != "SetDeviceConnectionString")
            {
                return;
            }

            XmlAttribute deviceNameAtt = rootElement.Attributes[RenviTor.ATT_DEVICE.ToString()];
            if (deviceNameAtt == null)
            {
                Debug.LogError("TryParseDeviceConnectionString: ATT_DEVICE attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(deviceNameAtt.Value))
            {
                Debug.LogError("TryParseDeviceConnectionString: ATT_DEVICE attribute is empty!");
                return;
            }
            // The lookup result is cast to Device, so a result that is not a Device is treated the
            // same as no device found.
            Device targetDevice = FindDevice(deviceNameAtt.Value) as Device;
            if (targetDevice == null)
            {
                Debug.LogError("TryParseDeviceConnectionString: device " + deviceNameAtt.Value + " not found!");
                return;
            }

            XmlAttribute textAtt = rootElement.Attributes[RenviTor.ATT_TEXT.ToString()];
            if (textAtt == null)
            {
                Debug.LogError("TryParseDeviceConnectionString: ATT_TEXT attribute not found!");
                return;
            }
            // The setters' results are combined into one flag so that listeners get a single
            // notification even when several properties change in one message.
            bool devicePropsChanged = false;
            if (targetDevice.SetConnectionString(textAtt.Value))
            {
                devicePropsChanged = true;
            }
            XmlAttribute firmwareVersionAtt = rootElement.Attributes["FWVersion"];
            // A missing FWVersion attribute is passed on as an empty string rather than skipped,
            // so the setter still runs. A missing description, by contrast, leaves the name
            // untouched.
            if (targetDevice.SetFirmwareVersion(firmwareVersionAtt != null ? firmwareVersionAtt.Value : ""))
            {
                devicePropsChanged = true;
            }

            XmlAttribute userFriendlyNameAtt = rootElement.Attributes[RenviTor.ATT_DESCRIPTION.ToString()];
            if (userFriendlyNameAtt != null)
            {
                if (targetDevice.SetUserFriendlyName(userFriendlyNameAtt.Value))
                {
                    devicePropsChanged = true;
                }
            }
            if (devicePropsChanged)
            {
                targetDevice.FireConnectionStringChangedEvent();
            }
        }

        /// <summary>
        /// Sends one configuration option for one sensor type of a device. If the sensor type is
        /// Null, an error is logged and nothing is sent.
        /// </summary>
        private void SendDeviceSensorConfigurationOption(IDevice device,
            DeviceTargetSensorType deviceTargetSensorType,
            DynamicProperty configurationOption)
        {
            if (deviceTargetSensorType == DeviceTargetSensorType.Null)
            {
                Debug.LogError("deviceTargetSensorType is not set");
                return;
            }

            // The option value is passed through SecurityElement.Escape, so quotes, ampersands and
            // angle brackets in it cannot end the single-quoted attribute early.
            StringBuilder url =
                new StringBuilder(
                    string.Format("<{0} {1}='SetDeviceSensorConfigurationOption' SensorType='{2}' OptionName='{3}' OptionValue='{4}' ",
                        RenviTor.TYPE_CMD,
                        RenviTor.ATT_CMD,
                        deviceTargetSensorType,
                        configurationOption.Name,
                        SecurityElement.Escape(configurationOption.Value)));

            // For the generic device the device attribute is left out entirely. The request then
            // targets it by the attribute's absence.
            if (device != genericDevice)
            {
                url.Append(RenviTor.ATT_DEVICE);
                url.Append("='");
                url.Append(device.Name);
                url.Append("' ");
            }

            url.Append("/>");

            Send(url.ToString(), true);
        }

        /// <summary>
        /// Applies a configuration option from the server to a device's sensor. The device,
        /// SensorType and OptionName attributes must be present and non-empty. OptionValue must be
        /// present but may be empty.
        /// </summary>
        private void TryParseDeviceSensorConfigurationOption(XmlElement rootElement)
        {
            if (rootElement.GetAttribute(RenviTor.ATT_CMD.ToString()) != "SetDeviceSensorConfigurationOption")
            {
                return;
            }

            XmlAttribute deviceNameAtt = rootElement.Attributes[RenviTor.ATT_DEVICE.ToString()];
            if (deviceNameAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: ATT_DEVICE attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(deviceNameAtt.Value))
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: ATT_DEVICE attribute is empty!");
                return;
            }
            Device targetDevice = FindDevice(deviceNameAtt.Value) as Device;
            if (targetDevice == null)
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: device " + deviceNameAtt.Value + " not found!");
                return;
            }

            XmlAttribute sensorTypeAtt = rootElement.Attributes["SensorType"];
            if (sensorTypeAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: SensorType attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(sensorTypeAtt.Value))
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: SensorType attribute is empty!");
                return;
            }

            XmlAttribute optionNameAtt = rootElement.Attributes["OptionName"];
            if (optionNameAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: OptionName attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(optionNameAtt.Value))
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: OptionName attribute is empty!");
                return;
            }

            XmlAttribute optionValueAtt = rootElement.Attributes["OptionValue"];
            if (optionValueAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorConfigurationOption: OptionValue attribute not found!");
                return;
            }

            // Casting a string to DeviceTargetSensorType needs an explicit conversion defined on
            // that type. Its result indexes the device's sensor collection.
            targetDevice.Sensor[(DeviceTargetSensorType) sensorTypeAtt.Value]
                .ReceiveConfigurationOption(
                    new DynamicProperty(optionNameAtt.Value, optionValueAtt.Value));
        }

        /// <summary>
        /// Sets the status of one channel of a device sensor. Unlike the configuration message, the
        /// sensor type is read from the type attribute here. Channel must parse as an int. A value
        /// that fails to parse logs an error and changes nothing.
        /// </summary>
        private void TryParseDeviceSensorStatus(XmlElement rootElement)
        {
            if (rootElement.GetAttribute(RenviTor.ATT_CMD.ToString()) != "SetDeviceSensorStatus")
            {
                return;
            }

            XmlAttribute deviceNameAtt = rootElement.Attributes[RenviTor.ATT_DEVICE.ToString()];
            if (deviceNameAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorStatus: ATT_DEVICE attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(deviceNameAtt.Value))
            {
                Debug.LogError("TryParseDeviceSensorStatus: ATT_DEVICE attribute is empty!");
                return;
            }
            Device targetDevice = FindDevice(deviceNameAtt.Value) as Device;
            if (targetDevice == null)
            {
                Debug.LogError("TryParseDeviceSensorStatus: device " + deviceNameAtt.Value + " not found!");
                return;
            }

            XmlAttribute sensorTypeAtt = rootElement.Attributes[RenviTor.ATT_TYPE.ToString()];
            if (sensorTypeAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorStatus: ATT_TYPE attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(sensorTypeAtt.Value))
            {
                Debug.LogError("TryParseDeviceSensorStatus: ATT_TYPE attribute is empty!");
                return;
            }

            XmlAttribute channelAtt = rootElement.Attributes["Channel"];
            if (channelAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorStatus: Channel attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(channelAtt.Value))
            {
                Debug.LogError("TryParseDeviceSensorStatus: Channel attribute is empty!");
                return;
            }
            int channelNumber;
            if (!int.TryParse(channelAtt.Value, out channelNumber))
            {
                Debug.LogError("TryParseDeviceSensorStatus: Error parsing Channel attribute value " + channelAtt.Value + "!");
                return;
            }

            XmlAttribute valueAtt = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
            if (valueAtt == null)
            {
                Debug.LogError("TryParseDeviceSensorStatus: ATT_VALUE attribute not found!");
                return;
            }

            // An empty value attribute is accepted and means Unknown. Only a non-empty value is
            // parsed.
            DeviceSensorStatus deviceSensorStatus = DeviceSensorStatus.Unknown;
            if (!string.IsNullOrEmpty(valueAtt.Value))
            {
                try
                {
                    // Enum.Parse is case-sensitive and throws for names that are not in the enum.
                    // It also accepts numeric strings. Any exception is logged and the status is
                    // not applied.
                    deviceSensorStatus =
                        (DeviceSensorStatus) Enum.Parse(typeof (DeviceSensorStatus), valueAtt.Value);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    return;
                }
            }

            // The channel number from the message is treated as one-based. For example,
            // Channel='1' goes through FeedbackChannelNumber.OneBased(1).
            targetDevice.Sensor[(DeviceTargetSensorType) sensorTypeAtt.Value]
                .SetStatus(FeedbackChannelNumber.OneBased(channelNumber), deviceSensorStatus);
        }

        #endregion

        #region Device sensor hints

        /// <summary>
        /// Drops one reference to a shared hint record. The record must be the very instance stored
        /// under its key, so objects not handed out by AcquireDeviceSensorHint are rejected with an
        /// error. A count already at or below zero is forced back to 0 and logged.
        /// </summary>
        private void ReleaseDeviceSensorHint(DeviceSensorHintsSharedData sharedData)
        {
            DeviceSensorHintsSharedData localSharedData;
            if (!deviceSensorHintsSharedData.TryGetValue(sharedData.Key, out localSharedData))
            {
                Debug.LogError("DeviceSensorHintsSharedData object for key " + sharedData.Key +
                               " not found.");
            }
            else
            {
                if (!ReferenceEquals(sharedData, localSharedData))
                {
                    Debug.LogError("DeviceSensorHintsSharedData object for key " + sharedData.Key +
                                   " is of unknown origin.");
                }
                else
                {
                    if (sharedData.RefCount <= 0)
                    {
                        sharedData.RefCount = 0;
                        Debug.LogError("DeviceSensorHintsSharedData object for key " +
                                       sharedData.Key + " is not greater than 0.");
                    }
                    else
                    {
                        // The entry stays in the dictionary even at 0. A later acquire of the same
                        // key finds it, raises the count back to 1 and sends the acquire request
                        // again.
                        sharedData.RefCount--;
                        if (sharedData.RefCount == 0)
                        {
                            // The release request is only sent while connected. When disconnected,
                            // the count still drops and no request is ever sent for it.
                            if (IsConnected())
                            {
                                StringBuilder url = new StringBuilder(
                                    string.Format(
                                        "<{0} {1}='ReleaseDeviceSensorHint' SensorType='{2}' HintType='{3}' ChannelNumber='{4}' ",
                                        RenviTor.TYPE_CMD, RenviTor.ATT_CMD,
                                        sharedData.Key.SensorType, sharedData.Key.HintType,
                                        sharedData.Key.ChannelNumber));
                                // A null device name marks the generic device, as set in
                                // AcquireDeviceSensorHint, so no device attribute is added. Any
                                // other name, including an empty one, is written out.
                                if (sharedData.Key.DeviceName != null)
                                {
                                    url.Append(RenviTor.ATT_DEVICE);
                                    url.Append("='");
                                    url.Append(sharedData.Key.DeviceName);
                                    url.Append("' ");
                                }
                                url.Append("/>");
                                Send(url.ToString(), true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reference counts hints per combination of device, hint type, sensor type and channel.
        /// Only the acquire that raises the count to 1 sends a request. For example, two acquires
        /// on the same key send one request and leave the count at 2. Two matching releases then
        /// send one release when the count reaches 0. Each call returns a new
        /// ConcreteDeviceSensorHint around the same shared record.
        /// </summary>
        private IDeviceSensorHint AcquireDeviceSensorHint(IDevice device, DeviceSensorHint hintType,
            DeviceTargetSensorType sensorType, OneBasedFeedbackChannelNumber channelNumber)
        {
            string deviceName;
            // The generic device is keyed by a null name, and a device with a null name by an
            // empty string, so these two never share a record.
            if (device == genericDevice)
            {
                deviceName = null;
            }
            else
            {
                deviceName = device.Name ?? "";
            }

            DeviceSensorHintsSharedData localSharedData;
            DeviceSensorHintsSharedData.CompositeKey key =
                new DeviceSensorHintsSharedData.CompositeKey(deviceName, hintType, sensorType, channelNumber);
            if (!deviceSensorHintsSharedData.TryGetValue(key, out localSharedData))
            {
                localSharedData = new DeviceSensorHintsSharedData(key);
                deviceSensorHintsSharedData.Add(key, localSharedData);
            }
            localSharedData.RefCount++;
            if (localSharedData.RefCount == 1)
            {
                StringBuilder url =
                    new StringBuilder(
                        string.Format(
                            "<{0} {1}='AcquireDeviceSensorHint' SensorType='{2}' HintType='{3}' ChannelNumber='{4}' ",
                            RenviTor.TYPE_CMD, RenviTor.ATT_CMD, key.SensorType, key.HintType, key.ChannelNumber));
                if (device != genericDevice)
                {
                    url.Append(RenviTor.ATT_DEVICE);
                    url.Append("='");
                    url.Append(device.Name);
                    url.Append("' ");
                }

                url.Append("/>");
                Send(url.ToString(), true);
            }

            return new ConcreteDeviceSensorHint(localSharedData);
        }

        #endregion

        #region Display control signals

        /// <summary>
        /// Raised when a signal is stored with a new non-empty value.
        /// </summary>
        public event DisplayControlSignalReceivedDelegate DisplayControlSignalReceived;

        /// <summary>
        /// Raised with the signal name when a stored signal is set to an empty value and removed.
        /// </summary>
        public event DisplayControlSignalClearedDelegate DisplayControlSignalCleared;

        /// <summary>
        /// Keeps the latest non-empty value of each named signal, where an empty value means clear.
        /// The cases work like this: a new non-empty value is stored and raises Received; a repeat
        /// of the stored value does nothing; an empty value for a stored signal removes it and
        /// raises Cleared; an empty value for an unknown signal is ignored. For example, A='1'
        /// raises Received, A='1' again does nothing, A='' raises Cleared, and A='' again does
        /// nothing.
        /// </summary>
        private void TryParseDisplayControlSignal(XmlElement rootElement)
        {
            if (rootElement.GetAttribute(RenviTor.ATT_CMD.ToString()) != "ControlSignal")
            {
                return;
            }

            XmlAttribute signalNameAtt = rootElement.Attributes["SignalName"];
            if (signalNameAtt == null)
            {
                Debug.LogError("TryParseDisplayControlSignal: SignalName attribute not found!");
                return;
            }
            if (string.IsNullOrEmpty(signalNameAtt.Value))
            {
                Debug.LogError("TryParseDisplayControlSignal: SignalName attribute is empty!");
                return;
            }

            XmlAttribute signalValueAtt = rootElement.Attributes["SignalValue"];
            if (signalValueAtt == null)
            {
                Debug.LogError("TryParseDisplayControlSignal: SignalValue attribute not found!");
                return;
            }

            DynamicProperty dp = new DynamicProperty(signalNameAtt.Value, signalValueAtt.Value);

            // The dictionary is created only when the first non-empty signal arrives. An empty
            // value before that point has nothing to clear and is dropped.
            if (displayControlSignals == null)
            {
                if (dp.Value.Length == 0)
                {
                    return;
                }

                displayControlSignals = new Dictionary<string, string>();
                displayControlSignals.Add(dp.Name, dp.Value);
                if (DisplayControlSignalReceived != null)
                {
                    DisplayControlSignalReceived(dp);
                }
            }
            else
            {
                string value;
                if (displayControlSignals.TryGetValue(dp.Name, out value))
                {
                    if (dp.Value != value)
                    {
                        if (dp.Value.Length != 0)
                        {
                            displayControlSignals[dp.Name] = dp.Value;
                            if (DisplayControlSignalReceived != null)
                            {
                                DisplayControlSignalReceived(dp);
                            }
                        }
                        else
                        {
                            displayControlSignals.Remove(dp.Name);
                            if (DisplayControlSignalCleared != null)
                            {
                                DisplayControlSignalCleared(dp.Name);
                            }
                        }
                    }
                }
                else
                {
                    if (dp.Value.Length != 0)
                    {
                        displayControlSignals.Add(dp.Name, dp.Value);
                        if (DisplayControlSignalReceived != null)
                        {
                            DisplayControlSignalReceived(dp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored value as a name/value pair. If no signal by that name is stored,
        /// including before any signal has arrived, it returns a DynamicProperty built with the
        /// parameterless constructor.
        /// </summary>
        public DynamicProperty GetDisplayControlSignal(string signalName)
        {
            if (displayControlSignals == null)
            {
                return new DynamicProperty();
            }

            string value;
            if (!displayControlSignals.TryGetValue(signalName, out value))
            {
                return new DynamicProperty();
            }

            return new DynamicProperty(signalName, value);
        }

        #endregion

        #region Feedback channel set

        /// <summary>
        /// Raised at the end of every LoadFeedbackChannelSet call that passes validation, even when
        /// no request was sent.
        /// </summary>
        public event Action NewFeedbackChannelSetLoaded;

        public FeedbackChannelHandleSet LoadedFeedbackChannelSet
        {
            get { return loadedFeedbackChannelSet; }
        }

        /// <summary>
        /// Clears local state before sending an empty, self-closing feedback measurement element.
        /// NewFeedbackChannelSetLoaded is not raised here.
        /// </summary>
        public void UnloadCurrentFeedbackSet()
        {
            Debug.Log("Unloading the current feedback channel set");
            loadedFeedbackChannelSet = null;
            StringBuilder requestBuilder = new StringBuilder();
            requestBuilder.Append('<');
            requestBuilder.Append(RenviTor.TYPE_FEEDBACK_MEASUREMENT);
            requestBuilder.Append(' ');
            requestBuilder.Append('/');
            requestBuilder.Append('>');
            Send(requestBuilder.ToString(), true);
        }

        /// <summary>
        /// Validates the candidate set, sends it to the server only if it differs from the loaded
        /// set after normalization, then stores it, applies any calibration settings and raises
        /// NewFeedbackChannelSetLoaded. Any invalid handle, unknown or inactive class, or channel
        /// outside the class's channel numbers logs an error and returns before any state changes.
        /// </summary>
        public void LoadFeedbackChannelSet(FeedbackChannelHandleSet feedbackChannelSet)
        {
            Debug.Log("Loading a new feedback channel set");

            // A set equal to the loaded one is skipped entirely. No request is sent, no
            // calibration is applied and no event is raised.
            if ((loadedFeedbackChannelSet != null) && loadedFeedbackChannelSet.Equals(feedbackChannelSet))
            {
                Debug.Log("Skip loading of this feedback channel set as it is already loaded");
                return;
            }

            foreach (FeedbackChannelHandle feedbackChannelHandle in feedbackChannelSet)
            {
                if (!feedbackChannelHandle.IsValid)
                {
                    Debug.LogError("Feedback channel handle " + feedbackChannelHandle + " is not valid");
                    return;
                }
                FeedbackClass feedbackClass = FindFeedbackClass(feedbackChannelHandle.ClassName);
                if (feedbackClass == null)
                {
                    Debug.LogError(feedbackChannelHandle.ClassName + " - no such a feedback class exists");
                    return;
                }
                if (!IsFeedbackClassActive(feedbackChannelHandle.ClassName))
                {
                    Debug.LogError("Feedback class " + feedbackChannelHandle.ClassName + " is not active");
                    return;
                }
                if (!feedbackClass.ChannelNumbers.Contains(feedbackClass.ChannelNumberById(feedbackChannelHandle.ChannelNumberId)))
                {
                    Debug.LogError(feedbackChannelHandle + " - invalid channel number");
                    return;
                }
            }

            // Comparing the normalized forms of the new and old sets avoids resending a set that
            // differs from the loaded one only in ways normalization removes. If the candidate
            // cannot be normalized, the result is null, so nothing is sent, but the set is still
            // stored below.
            FeedbackChannelHandleSet feedbackChannelSetNew = this.NormalizeFeedbackChannelSet(feedbackChannelSet);
            if (feedbackChannelSetNew != null)
            {
                if (loadedFeedbackChannelSet != null)
                {
                    FeedbackChannelHandleSet feedbackChannelSetOld = this.NormalizeFeedbackChannelSet(loadedFeedbackChannelSet);
                    if (feedbackChannelSetOld != null)
                    {
                        if (feedbackChannelSetOld.Equals(feedbackChannelSetNew))
                        {
                            feedbackChannelSetNew = null;
                        }
                    }
                    else
                    {
                        Debug.LogError("Error normalizing loaded feedback channel set");
                    }
                }
            }
            else
            {
                Debug.LogError("Error normalizing feedback channel set candidate");
            }
            if (feedbackChannelSetNew != null)
            {
                // The primary and fallback handles go into attributes of the outer element. Every
                // other handle becomes a child data element.
                FeedbackChannelHandle primaryFeedbackChannelHandle = feedbackChannelSetNew.PrimaryFeedbackChannelHandle;
                FeedbackChannelHandle fallbackFeedbackChannelHandle = feedbackChannelSetNew.FallbackFeedbackChannelHandle;

                StringBuilder requestBuilder = new StringBuilder();
                // Channel IDs are converted to ZeroBasedFeedbackChannelNumber before being written
                // to the request.
                requestBuilder.AppendFormat("<{0} {1}='{2}' PrimaryFeedbackChannel='{3}' FallbackFeedbackClass='{4}' FallbackFeedbackChannel='{5}'",
                    RenviTor.TYPE_FEEDBACK_MEASUREMENT, RenviTor.ATT_VALUE_2, primaryFeedbackChannelHandle.ClassName, (ZeroBasedFeedbackChannelNumber) primaryFeedbackChannelHandle.ChannelNumberId,
                    fallbackFeedbackChannelHandle.ClassName, (ZeroBasedFeedbackChannelNumber) fallbackFeedbackChannelHandle.ChannelNumberId);
                // n counts the extra channels. The first one closes the opening tag with '>' so
                // that children can follow. For example, primary, fallback and two more handles
                // give an element with two data children and a closing tag. Primary and fallback
                // alone give a self-closing element.
                int n = 0;
                foreach (FeedbackChannelHandle feedbackChannelHandle in feedbackChannelSetNew)
                {
                    if ((feedbackChannelHandle != primaryFeedbackChannelHandle) && (feedbackChannelHandle != fallbackFeedbackChannelHandle))
                    {
                        if (n == 0)
                        {
                            requestBuilder.Append('>');
                        }
                        requestBuilder.AppendFormat("<{0} {1}='{2}' Channel='{3}' />",
                            RenviTor.TYPE_DATA, RenviTor.ATT_VALUE, feedbackChannelHandle.ClassName, (ZeroBasedFeedbackChannelNumber) feedbackChannelHandle.ChannelNumberId);
                        ++n;
                    }
                }
                if (n == 0)
                {
                    requestBuilder.Append(" />");
                }
                else
                {
                    requestBuilder.AppendFormat("</{0}>", RenviTor.TYPE_FEEDBACK_MEASUREMENT);
                }
                Send(requestBuilder.ToString(), true);
            }
            else
            {
                Debug.Log("Skip sending new feedback channel set");
            }

            // The caller's set is stored as given, not its normalized form. This is also done when
            // the send was skipped, so the check at the top compares against what callers passed
            // in.
            loadedFeedbackChannelSet = feedbackChannelSet;
            foreach (FeedbackChannelHandle feedbackChannelHandle in loadedFeedbackChannelSet)
            {
                FeedbackChannelHandle localFeedbackChannelHandle = feedbackChannelHandle;
                // For each handle with calibration settings, the generic device stops
                // auto-recalibrating that class and takes the starting and target levels
                // programmatically. Handles without settings leave the class's calibration as it
                // was.
                if (localFeedbackChannelHandle.CalibrationSettings.HasValue)
                {
                    GenericDevice.DisableAutoRecalibrate(localFeedbackChannelHandle.ClassName);
                    GenericDevice.SetStartingLevel(localFeedbackChannelHandle.ClassName, localFeedbackChannelHandle.CalibrationSettings.Value.StartingLevel, CalibrationMode.Programmatic);
                    GenericDevice.SetTargetLevel(localFeedbackChannelHandle.ClassName, localFeedbackChannelHandle.CalibrationSettings.Value.TargetLevel, CalibrationMode.Programmatic);
                }

            }

            if (NewFeedbackChannelSetLoaded != null)
            {
                NewFeedbackChannelSetLoaded();
            }
        }

        /// <summary>
        /// The field is cleared before calling LoadFeedbackChannelSet so that the early equality
        /// check and the normalized comparison against the old set cannot skip the send. The same
        /// set is therefore always resent. If the set now fails validation, the field stays null.
        /// </summary>
        private void ReloadFeedbackSet()
        {
            if (loadedFeedbackChannelSet != null)
            {
                Debug.Log("Reloading the current feedback set");
                FeedbackChannelHandleSet feedbackChannelSet = loadedFeedbackChannelSet;
                loadedFeedbackChannelSet = null;
                LoadFeedbackChannelSet(feedbackChannelSet);
            }
            else
            {
                Debug.Log("Nothing to reload");
            }
        }
        #endregion
    }
