using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using UnityEngine;
using TeldeTix.Biofeedback;
using TeldeTix.Activation;
using TeldeTix.Collections;
using TeldeTix.Data;
using TeldeTix.Extensions;
using TeldeTix.Input;
using TeldeTix;

#if UNITY_EDITOR
using UnityEditor;
#endif

public partial class SVClient : MonoBehaviour,
                                ITrainingCategoryManager,
                                TeldeTix.SessionStatistics.ISessionStatisticProvider,
                                TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty>,
                                IKeyboardMonitor,
                                IProductActivationManager,
                                IFeedbackActivationManager,
                                IBreathPacer,
                                IDeviceManager,
                                IFeedbackClassRegistry,
                                IDisplayControlSignalsReceiver,
                                TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Links.Enumeration.FeedbackLinkProperty>,
                                TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Links.Enumeration.GenericLinkProperty>,
                                IMeasurementRegistry,
                                IEnumerable<Measurement>,
                                IServerDisplayManager,
                                TeldeTix.Session.ISessionManager
{
	#region device config

	void InvokeOnDeviceConfigurationOptionSet(IDevice device, string optionName, string optionValue)
	{
		OnDeviceConfigurationOptionSet(device, optionName, optionValue);
	}

	void BeginDeviceConfigurationOptionsGroup(IDevice device)
    {
        StringBuilder req = new StringBuilder(string.Format("<{0} {1}='{2}' ",
	        RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "BeginDeviceConfigurationOptionsGroup"));
        if (device != this.genericDevice) {
	        req.Append(RenviTor.ATT_DEVICE);
			req.Append("='");
			req.Append(device.Name);
			req.Append("' ");
        }
        req.Append("/>");

		Send(req.ToString(), true);
    }

	void EndDeviceConfigurationOptionsGroup(IDevice device)
    {
        StringBuilder req = new StringBuilder(string.Format("<{0} {1}='{2}' ",
	        RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "EndDeviceConfigurationOptionsGroup"));
        if(device != this.genericDevice) {
	        req.Append(RenviTor.ATT_DEVICE);
			req.Append("='");
			req.Append(device.Name);
			req.Append("' ");
        }
        req.Append("/>");

		Send(req.ToString(), true);
    }

	void SendDeviceConfigurationOption(IDevice device, string optionName, string optionValue)
    {
        StringBuilder req = new StringBuilder(string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' ",
	        RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "SetDeviceConfigurationOption",
	        RenviTor.ATT_TYPE, optionName,
            RenviTor.ATT_VALUE, SecurityElement.Escape(optionValue)));
        if(device != this.genericDevice) {
	        req.Append(RenviTor.ATT_DEVICE);
			req.Append("='");
			req.Append(device.Name);
			req.Append("' ");
        }
        req.Append("/>");

		Send(req.ToString(), true);
    }

    void SendDeviceCommand(IDevice device, string commandName, IDictionary<string, string> commandArgs = null)
    {
        StringBuilder req = new StringBuilder("<DeviceCommand Name='");
		req.Append(commandName);
		req.Append("' Target='");
		req.Append(device.Name);
        req.Append('\'');

        if (commandArgs != null)
        {
            foreach (KeyValuePair<string, string> commandArg in commandArgs)
            {
                if (string.IsNullOrEmpty(commandArg.Key))
                    Debug.LogError("command argument name is null or empty");
                else
                {
                    req.Append(' ');
                    req.Append(commandArg.Key);
                    req.Append('_');
                    req.Append('=');
                    req.Append('\'');
                    req.Append(SecurityElement.Escape(commandArg.Value));
                    req.Append('\'');
                }
			}
        }

        req.Append(' ');
        req.Append('/');
        req.Append('>');

		Send(req.ToString(), true);
	}

	// public	

	public IDevice GenericDevice {
		get {
			if (this.genericDevice == null)
                this.genericDevice = new GenericDevice(this);
            return this.genericDevice;
		}
	}

	public int DeviceCount { get { return this.deviceList.Count; } }

	public bool DeviceExists(IDevice device)
	{
		foreach(var item in this.deviceList)
        {
			if (item == device) return true;
        }
        return false;
    }

	public IDevice FindDevice(string deviceName)
    {
        foreach (Device item in this.deviceList)
        {
            if (item.Name == deviceName)
				return item;
        }
        return null;
    }

	public IDevice GetDeviceAt(int index)
    {
        if (index < 0 || index >= this.deviceList.Count)
            return null;
        return this.deviceList[index];
	}

	#endregion

	#region Feedback and sensor List 

	// public

	public FeedbackClass DefaultFeedbackClass { get { return this.defaultFeedback; } }

	public int FeedbackClassCount { get { return this.feedbackList.Count; } }

	public bool HasFeedbackClass(FeedbackClass feedbackClass)
	{
		for (int i = 0; i < this.feedbackList.Count; i++)
			if (this.feedbackList[i] == feedbackClass) return true;
		return false;
	}

	public FeedbackClass FindFeedbackClass(string feedbackClassName)
	{
		if(feedbackClassName == null) return null;
		for (int i = 0; i < this.feedbackList.Count; i++)
		{
			if (this.feedbackList[i].Name == feedbackClassName) return this.feedbackList[i];
		}
		return null;
	}

	public FeedbackClass GetFeedbackClassAt(int index)
	{
		if(index < 0 || index >= this.feedbackList.Count) return null;
		return this.feedbackList[index];
	}

	public TeldeTix.Collections.IReadOnlyList<OneBasedFeedbackChannelNumber> AllFeedbackChannelNumbers => this.allFeedbackChannelNumbers;

	void InvalidateFeedbackList()
	{
		foreach(var item in this.feedbackList) item.IsActual = false;
	}

	void OnFeedbackClassRegistryUpdated()
	{
		this.ApplyClinicalVersionDeviceConfigurationSettings();
	}

	#endregion

	#region parse xml

	public event Action<TeldeTix.Collections.IReadOnlyDictionary<string, FeedbackClassChannelNumbersChange>> FeedbackClassChannelNumbersChanged;

	void ParseFeedbackTypes(XmlElement rootElement)
	{
		FeedbackChannelHandleSet oldLoadedFeedbackChannelSet = this.loadedFeedbackChannelSet;
		if(this.loadedFeedbackChannelSet != null && !this.loadedFeedbackChannelSet.IsNormalized) {
			oldLoadedFeedbackChannelSet = this.NormalizeFeedbackChannelSet(this.loadedFeedbackChannelSet);
			if(oldLoadedFeedbackChannelSet == null) {
				Debug.LogError("Error normalizing current feedback channel set");
			}
		}

		this.allFeedbackChannelNumbers = ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty;
		this.defaultFeedback = null;
		foreach(var item in this.feedbackList) item.IsActual = false;

		int index = 0;
		Dictionary<string, FeedbackClassChannelNumbersChange> feedbackClassesWithChangedChannelNumbers = null;
		if(rootElement.HasChildNodes) {
			foreach(XmlNode node in rootElement.ChildNodes) {
				if(node.Name[0] != RenviTor.TYPE_DATA || node.Attributes[RenviTor.ATT_TEXT.ToString()] == null ||
				   node.Attributes[RenviTor.ATT_VALUE.ToString()] == null) {
					continue;
				}
				string name = node.Attributes[RenviTor.ATT_VALUE.ToString()].Value;
				if(string.IsNullOrEmpty(name)) {
					continue;
				}

				FeedbackClassImpl feedbackClass = null;
				bool isExisting = false;
				foreach(var item in this.feedbackList) {
					if(item.Name == name) {
						feedbackClass = item;
						isExisting = true;
						break;
					}
				}
				if(feedbackClass != null) {
					if(feedbackClass.IsActual) {
						continue;
					}
				}
				else {
					feedbackClass = new FeedbackClassImpl { Name = name };
					this.feedbackList.Insert(index, feedbackClass);
				}
				++index;
				feedbackClass.IsActual = true;

				{
					string value = node.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
					feedbackClass.UserFriendlyName = value;
				}
				{
					XmlAttribute valueAttribute = node.Attributes[RenviTor.ATT_VALUE_2.ToString()];
					if(valueAttribute != null) {
						feedbackClass.ShortCharacteristic = valueAttribute.Value;
					}
				}
				{
					XmlAttribute descriptionAttribute = node.Attributes[RenviTor.ATT_DESCRIPTION.ToString()];
					if(descriptionAttribute != null) {
						feedbackClass.Characteristic = descriptionAttribute.Value;
					}
				}
				{
					XmlAttribute measurementIdAttribute = node.Attributes[RenviTor.ATT_TYPE.ToString()];
					if(measurementIdAttribute != null) {
						feedbackClass.PrimaryMeasurementID = measurementIdAttribute.Value;
					}
				}
				{
					XmlAttribute absoluteMeasurementIdAttribute = node.Attributes["AbsoluteMeasurementId"];
					if(absoluteMeasurementIdAttribute != null) {
						feedbackClass.AbsoluteMeasurementID = absoluteMeasurementIdAttribute.Value;
					}
				}
				{
					XmlAttribute descriptionAttribute = node.Attributes["Description"];
					if(descriptionAttribute != null) {
						feedbackClass.Description = descriptionAttribute.Value;
					}
				}
				{
					XmlAttribute isAutomaticAttribute = node.Attributes["IsAutomatic"];
					if(isAutomaticAttribute != null) {
						feedbackClass.IsAutomatic = string.Equals(isAutomaticAttribute.Value, "yes", StringComparison.OrdinalIgnoreCase);
					}
				}
				{
					XmlAttribute isStatisticalAttribute = node.Attributes["IsStatistical"];
					if(isStatisticalAttribute != null) {
						feedbackClass.IsStatistical = string.Equals(isStatisticalAttribute.Value, "yes", StringComparison.OrdinalIgnoreCase);
					}
				}
				{
					XmlAttribute productStatusQueryAttribute = node.Attributes["ProductStatusQuery"];
					XmlAttribute productStatusResponseAttribute = node.Attributes["ProductStatusResponse"];
					if((productStatusQueryAttribute != null) == (productStatusResponseAttribute != null)) {
						if(productStatusQueryAttribute != null) {
							if(string.IsNullOrEmpty(productStatusQueryAttribute.Value) ==
							   string.IsNullOrEmpty(productStatusResponseAttribute.Value)) {
								if(!string.IsNullOrEmpty(productStatusQueryAttribute.Value)) {
									feedbackClass.ProductStatus = ProductStatus.Pending;

									long queryValue;
									if(long.TryParse(productStatusQueryAttribute.Value, out queryValue)) {
										long responseValue;
										if(long.TryParse(productStatusResponseAttribute.Value, out responseValue)) {
											feedbackClass.ProductStatus = ProductStatus.NotRegistered;
											if(CreateFeatureVerificationResponse(queryValue, REGISTERED_FEATURE_SEED) == responseValue) {
												feedbackClass.ProductStatus = ProductStatus.Registered;
											}
											else if(CreateFeatureVerificationResponse(queryValue, TRIAL_FEATURE_SEED) == responseValue) {
												feedbackClass.ProductStatus = ProductStatus.Trial;
											}
											else if(CreateFeatureVerificationResponse(queryValue, UNUSED_TRIAL_FEATURE_SEED) == responseValue) {
												feedbackClass.ProductStatus = ProductStatus.UnusedTrial;
											}
										}
										else {
											Debug.LogError("Error parsing ProductStatusResponse attribute value " +
											               productStatusResponseAttribute.Value);
										}
									}
									else {
										Debug.LogError("Error parsing ProductStatusQuery attribute value " +
										               productStatusQueryAttribute.Value);
									}
								}
							}
							else if(!string.IsNullOrEmpty(productStatusQueryAttribute.Value)) {
								feedbackClass.ProductStatus = ProductStatus.Pending;
								Debug.LogError("ProductStatusQuery attribute is not empty whereas ProductStatusResponse attribute is empty");
							}
							else if(!string.IsNullOrEmpty(productStatusResponseAttribute.Value)) {
								feedbackClass.ProductStatus = ProductStatus.Pending;
								Debug.LogError("ProductStatusResponse attribute is not empty whereas ProductStatusQuery attribute is empty");
							}
						}
					}
					else if(productStatusQueryAttribute != null) {
						if(!string.IsNullOrEmpty(productStatusQueryAttribute.Value)) {
							feedbackClass.ProductStatus = ProductStatus.Pending;
						}
						Debug.LogError("ProductStatusQuery attribute is present whereas ProductStatusResponse attribute is missing");
					}
					else if(productStatusResponseAttribute != null) {
						if(!string.IsNullOrEmpty(productStatusResponseAttribute.Value)) {
							feedbackClass.ProductStatus = ProductStatus.Pending;
						}
						Debug.LogError("ProductStatusResponse attribute is present whereas ProductStatusQuery attribute is missing");
					}
				}
				{
					XmlAttribute channelNumbersAttribute = node.Attributes["ChannelNumbers"];
					if(channelNumbersAttribute != null) {
						ReadOnlyArrayView<OneBasedFeedbackChannelNumber> oldChannelNumbers =
							isExisting
								? feedbackClass.ChannelNumbers
								: ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty;

						string[] strings = channelNumbersAttribute.Value.Split(
							new []{','}, StringSplitOptions.RemoveEmptyEntries);
						if(strings.Length > 0) {
							var newChannelNumbers = new List<OneBasedFeedbackChannelNumber>(strings.Length);
							for(int i = 0; i < strings.Length; ++i) {
								int intValue;
								if(int.TryParse(strings[i], out intValue)) {
									OneBasedFeedbackChannelNumber channelNumber =
										FeedbackChannelNumber.OneBased(intValue);
									int insertionIndex = newChannelNumbers.BinarySearch(channelNumber);
									if(insertionIndex < 0) {
										insertionIndex = ~insertionIndex;
										newChannelNumbers.Insert(insertionIndex, channelNumber);
									}
									else {
										Debug.LogWarning("Channel number already exists " + channelNumber);
									}
								}
								else {
									Debug.LogError("Error parsing channel number " + strings[i] +
									               " for feedback " + feedbackClass.Name);
								}
							}
							feedbackClass.ChannelNumbers = new ReadOnlyArrayView<OneBasedFeedbackChannelNumber>(newChannelNumbers.ToArray());
						}
						else feedbackClass.ChannelNumbers = ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty;

						if(!feedbackClass.ChannelNumbers.Equals(oldChannelNumbers)) {
							if(feedbackClassesWithChangedChannelNumbers == null) {
								feedbackClassesWithChangedChannelNumbers = new Dictionary<string, FeedbackClassChannelNumbersChange>();
							}
							feedbackClassesWithChangedChannelNumbers.Add(feedbackClass.Name, new FeedbackClassChannelNumbersChange {
								OldNumbers = oldChannelNumbers,
								NewNumbers = feedbackClass.ChannelNumbers
							});
						}
					}

					{
						Dictionary<OneBasedFeedbackChannelNumber, TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType>>
						oldChannelSensorTypes = null;
						for(int i = 0; i < feedbackClass.ChannelNumbers.Count; ++i) {
							OneBasedFeedbackChannelNumber channelNumber = feedbackClass.ChannelNumbers[i];
							string attributeName = "Channel" + channelNumber + "SensorType";
							HashSet<DeviceSensorType> sensorTypes = null;
							for(int j = -1;; ++j) {
								string fullAttributeName = attributeName;
								if(j >= 0) {
									fullAttributeName += j;
								}

								XmlAttribute attribute = node.Attributes[fullAttributeName];

								if(attribute == null) {
									if(j < 0) {
										continue; // NOTE: try the first attribute without the index
									}
									break; // NOTE: break if there are no more attrinbutes with the index
								}

								if(!string.IsNullOrEmpty(attribute.Value)) {
									try {
										DeviceSensorType sensorType = (DeviceSensorType)Enum.Parse(typeof(DeviceSensorType), attribute.Value);
										if(sensorTypes == null) {
											sensorTypes = new HashSet<DeviceSensorType>();
										}
										sensorTypes.Add(sensorType);
									}
									catch(Exception e) {
										Debug.LogException(e);
									}
								}
							}

							if(sensorTypes != null) {
								if(oldChannelSensorTypes == null) {
									oldChannelSensorTypes = new Dictionary<OneBasedFeedbackChannelNumber, TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType>>();
								}
								oldChannelSensorTypes.Add(channelNumber, new ReadOnlyCollectionView<DeviceSensorType>(sensorTypes));
							}
						}
						if(oldChannelSensorTypes != null) {
							feedbackClass.ChannelSensorTypes = new ReadOnlyDictionaryView<OneBasedFeedbackChannelNumber, TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType>>(
								oldChannelSensorTypes);
						}
						else feedbackClass.ChannelSensorTypes = null;
					}
				}
				{
					XmlAttribute channelCountAttribute = node.Attributes["ChannelCount"];
					if(channelCountAttribute != null) {
						int channelCount = 0;
						if(int.TryParse(channelCountAttribute.Value, out channelCount)) {
							if(channelCount != feedbackClass.ChannelCount) {
								Debug.LogError("ChannelCount attribute value isn't equal to channel number" +
								               " count for feedback " + feedbackClass.Name +
								               " (expected " + feedbackClass.ChannelCount + ", got " + channelCount + ")");
							}
						}
						else {
							Debug.LogError("Error parsing channel count " + channelCountAttribute.Value +
							               " for feedback " + feedbackClass.Name);
						}
					}
				}
			}
			if(rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString())) {
				string defaultFeedbackName = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
				this.defaultFeedback = this.FindFeedbackClass(defaultFeedbackName) as FeedbackClassImpl;
				if(this.defaultFeedback == null) {
					Debug.LogError(defaultFeedbackName + " feedback is said to be default but is not declared");

					foreach(var item in this.feedbackList) {
						item.IsActual = false;
						if(item.ChannelCount != 0) {
							if(feedbackClassesWithChangedChannelNumbers == null) {
								feedbackClassesWithChangedChannelNumbers = new Dictionary<string, FeedbackClassChannelNumbersChange>();
							}
							FeedbackClassChannelNumbersChange previousChange;
							feedbackClassesWithChangedChannelNumbers[item.Name] = new FeedbackClassChannelNumbersChange {
								OldNumbers = feedbackClassesWithChangedChannelNumbers.TryGetValue(item.Name, out previousChange)
									? previousChange.OldNumbers
									: item.ChannelNumbers,
								NewNumbers = ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty
							};
						}
					}

					this.feedbackList.Clear();
				}
			}
		}

		var allChannelNumbersList = new List<OneBasedFeedbackChannelNumber>();
		for(int i = 0; i < this.feedbackList.Count; ++i) {
			FeedbackClassImpl feedbackClass = this.feedbackList[i];
			if(feedbackClass.IsActual) {
				for(int j = 0; j < feedbackClass.ChannelNumbers.Count; ++j) {
					int insertionIndex = allChannelNumbersList.BinarySearch(feedbackClass.ChannelNumbers[j]);
					if(insertionIndex < 0) {
						insertionIndex = ~insertionIndex;
						allChannelNumbersList.Insert(insertionIndex, feedbackClass.ChannelNumbers[j]);
					}
				}
			}
			else {
				this.feedbackList.RemoveAt(i--);
				if(feedbackClass.ChannelCount != 0) {
					if(feedbackClassesWithChangedChannelNumbers == null) {
						feedbackClassesWithChangedChannelNumbers = new Dictionary<string, FeedbackClassChannelNumbersChange>();
					}
					feedbackClassesWithChangedChannelNumbers.Add(feedbackClass.Name, new FeedbackClassChannelNumbersChange {
						OldNumbers = feedbackClass.ChannelNumbers,
						NewNumbers = ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty
					});
				}
			}
		}
		if(allChannelNumbersList.Count > 0) {
			this.allFeedbackChannelNumbers = new ReadOnlyArrayView<OneBasedFeedbackChannelNumber>(allChannelNumbersList.ToArray());
		}

		bool activeUserFeedbackValid = false;
		if(ActiveUser.instance.DataLoaded) {
			FeedbackClass activeUserFeedbackClass = this.FindFeedbackClass(ActiveUser.instance.Feedback);
            if(CommonPackageConfig.ClientRole == ClientRole.MainLobby) {
				if (activeUserFeedbackClass == null || !this.IsFeedbackClassActive(activeUserFeedbackClass.Name)) {
                    if (this.DefaultFeedbackClass != null) {
                        ActiveUser.instance.Feedback = this.DefaultFeedbackClass.Name;
                        this.LoadFeedbackChannelSet(new FeedbackChannelHandleSet(new FeedbackChannelHandle(ActiveUser.instance.Feedback)));
                        activeUserFeedbackValid = true;
                    }
                    else {
                        ActiveUser.instance.Feedback = null;
                    }
                }
            }
			else {
				if (activeUserFeedbackClass == null || !this.IsFeedbackClassActive(activeUserFeedbackClass.Name)) {
					ActiveUser.instance.Feedback = null;
				}
			}
		}

		if(!activeUserFeedbackValid && this.loadedFeedbackChannelSet != null && !this.loadedFeedbackChannelSet.IsNormalized) {
			FeedbackChannelHandleSet newFeedbackChannelSet =
				this.NormalizeFeedbackChannelSet(this.loadedFeedbackChannelSet);
			if(newFeedbackChannelSet != null) {
				if(!newFeedbackChannelSet.Equals(oldLoadedFeedbackChannelSet)) {
					this.ReloadFeedbackSet();
				}
			}
			else {
				Debug.LogError("Error normalizing current feedback channel set");
			}
		}

		this.DefaultCalibrate();
		this.OnFeedbackClassRegistryUpdated();

		if(feedbackClassesWithChangedChannelNumbers != null &&
		   FeedbackClassChannelNumbersChanged != null) {
			FeedbackClassChannelNumbersChanged(new ReadOnlyDictionaryView<string, FeedbackClassChannelNumbersChange>(
				feedbackClassesWithChangedChannelNumbers));
		}
	}

	void OnDeviceListReceived()
	{
		this.ApplyClinicalVersionDeviceConfigurationSettings();
	}

	void ParseDeviceList(XmlElement rootElement)
	{
		this.deviceList.Clear();
		foreach (XmlNode node in rootElement.ChildNodes) {
			if (node.Attributes[RenviTor.ATT_DEVICE.ToString()] != null)
			{
				string name = node.Attributes[RenviTor.ATT_DEVICE.ToString()].Value;
				if (!string.IsNullOrEmpty(name))
				{
					string description = string.Empty;
					if (node.Attributes[RenviTor.ATT_DESCRIPTION.ToString()] != null)
						description = node.Attributes[RenviTor.ATT_DESCRIPTION.ToString()].Value;
					Device device = new Device(name, description);

					bool connectionStringChanged = false;
					XmlAttribute connectionStringAttribute = node.Attributes[RenviTor.ATT_TEXT.ToString()];
					if(connectionStringAttribute != null && device.SetConnectionString(connectionStringAttribute.Value)) {
						connectionStringChanged = true;
					}

					XmlAttribute firmwareVersionAttribute = node.Attributes["FWVersion"];
					if(firmwareVersionAttribute != null && device.SetFirmwareVersion(firmwareVersionAttribute.Value)) {
						connectionStringChanged = true;
					}

					if(node.HasChildNodes) {
						Debug.Log("Parsing device configuration options");
						foreach(XmlNode option in node.ChildNodes) {
							XmlAttribute optionNameAttribute = option.Attributes[RenviTor.ATT_TYPE.ToString()];
							if(optionNameAttribute == null) {
								Debug.LogWarning("Option name attribute missing");
								continue;
							}
							if(string.IsNullOrEmpty(optionNameAttribute.Value)) {
								Debug.LogWarning("Option name attribute value is empty or null");
								continue;
							}

							XmlAttribute optionValueAttribute = option.Attributes[RenviTor.ATT_VALUE.ToString()];
							if(optionValueAttribute == null) {
								Debug.LogWarning("Option value attribute missing");
								continue;
							}

							device.ReceiveConfigurationOption(optionNameAttribute.Value, optionValueAttribute.Value);
						}
						Debug.Log("Done parsing device configuration options");
					}
					
					this.deviceList.Add(device);

					if(connectionStringChanged) {
						device.FireConnectionStringChangedEvent();
					}
				}
			}
		}

		this.DefaultCalibrate();
		this.OnDeviceListReceived();
	}

	void TryParseDeviceOptions(XmlElement rootElement)
	{
		if (rootElement.GetAttribute(RenviTor.ATT_CMD.ToString()) == "SetDeviceConfigurationOption") {
			string deviceName = rootElement.GetAttribute(RenviTor.ATT_DEVICE.ToString());
			string optionName = rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString());
			string optionValue = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());

			if (!string.IsNullOrEmpty(deviceName))
			{
				Device device = this.FindDevice(deviceName) as Device;
				if (device != null && !string.IsNullOrEmpty(optionName) && !string.IsNullOrEmpty(optionValue) &&
                    device.GetConfigurationOption(optionName) != null)
				{
					device.ReceiveConfigurationOption(optionName, optionValue);
				}
			}
		}
	}

	#endregion

	#region measurement

	void RequestMeasurementRegistry()
    {
		string req = string.Format("<{0} {1}='{2}' />",
			RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_MEASUREMENTLIST);
		Send(req, true);
	}

    #endregion

	#region behavioral data

	void OnDataChannelUpdated(IDevice device, string measurementId, IDataChannel dataChannel,
	                          ScalarDataChannelUpdateFlag flags)
	{
	}

	void OnSpectralDataChannelUpdated(IDevice device, string measurementId, ISpectralDataChannel dataChannel)
	{
	}

	public void RequestMeasurementData(bool req)
	{
		if (req) {
			this.DataChannelUpdated += this.OnDataChannelUpdated;
			this.SpectralDataChannelUpdated += this.OnSpectralDataChannelUpdated;
		}
		else {
			this.DataChannelUpdated -= this.OnDataChannelUpdated;
			this.SpectralDataChannelUpdated -= this.OnSpectralDataChannelUpdated;
		}
	}

	#endregion

	#region data channel events 

	ConcreteDeviceScalarDataChannelEvents ScalarDataChannelEvents {
		get {
			if(this.scalarDataChannelEvents != null) {
				return this.scalarDataChannelEvents;
			}

			this.scalarDataChannelEvents = new ConcreteDeviceScalarDataChannelEvents();
			this.scalarDataChannelEvents.UseStateChanged += this.OnUseStateChanged;

			return this.scalarDataChannelEvents;
		}
	}

	ConcreteDeviceSpectralDataChannelEvents SpectralDataChannelEvents {
		get {
			if(this.spectralDataChannelEvents != null) {
				return this.spectralDataChannelEvents;
			}

			this.spectralDataChannelEvents = new ConcreteDeviceSpectralDataChannelEvents();
			this.spectralDataChannelEvents.UseStateChanged += this.OnUseStateChanged;

			return this.spectralDataChannelEvents;
		}
	}

	void OnUseStateChanged(ConcreteDeviceScalarDataChannelEvents events)
	{
		if(this.onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine == null) {
			this.onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine = 
				this.OnDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutineFunction();
			this.StartCoroutine(this.onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine);
		}
	}

	#endregion
}
