/*
 * Turns text messages from a socket server into client state, and sends outgoing text back over
 * the same socket. Parse is the entry point. It drops empty text, text that does not start with
 * '<', and anything arriving during shutdown. Short data and joystick messages take a fast path;
 * everything else is loaded as XML and dispatched on the first character of the root name. Most
 * roots then pass to ProcessXMLElement for a second dispatch, so some types get two handlers. Both
 * paths reuse the m_XMLDataIn document. ParseMeasurementRegistry rebuilds the measurement maps and
 * channel maps, raising its events only once the maps are consistent.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Xml;
using System.Timers;
using System.Text;
using System;
using static TeldeTix.Math;
using TeldeTix.Collections;
using TeldeTix.Input;
using TeldeTix.Biofeedback;
using TeldeTix.Links;
using Enumeration = TeldeTix.Links.Enumeration;
using Alive = TeldeTix.Alive;
using TeldeTix.SessionStatistics;
using TeldeTix.Activation;

public partial class SVClient : MonoBehaviour
	, TeldeTix.ITrainingCategoryManager
	, ILinkPropertyProvider<Alive.Links.Enumeration.UtilLinkProperty>
	, ISessionStatisticProvider
	, IKeyboardMonitor
	, IProductActivationManager
	, IFeedbackActivationManager
	, TeldeTix.IBreathPacer
	, IDeviceManager
	, TeldeTix.IFeedbackClassRegistry
	, TeldeTix.IDisplayControlSignalsReceiver
	, ILinkPropertyProvider<Enumeration.FeedbackLinkProperty>
	, ILinkPropertyProvider<Enumeration.GenericLinkProperty>
	, IMeasurementRegistry
	, IEnumerable<TeldeTix.Biofeedback.Measurement>
	, TeldeTix.IServerDisplayManager
	, TeldeTix.Session.ISessionManager
{
	////////////////////////////////////////////
	//////////// Parse Server Data  ////////////
	////////////////////////////////////////////

	private void ParseMeasurementRegistry(XmlElement rootElement)
	{
		Debug.Log("Parsing measurement registry");
		
		// These result maps stay null until needed. Each is created only while its event has
		// subscribers, so a refresh with no listeners allocates nothing.
		var addedMeasurements = (Dictionary<string, TeldeTix.Biofeedback.Measurement>)null;
		var populationChangedMeasurements = (Dictionary<string, TeldeTix.Biofeedback.Measurement>)null;
		var existingMeasurementsChangedMeasurements = (Dictionary<string, TeldeTix.Biofeedback.Measurement>)null;

		// Mark-and-sweep: every cached measurement is marked stale here. Each one re-marked at the
		// end of the loop survives, and the sweep after the loop removes the rest.
		foreach (var id in new List<string>(measurementByIdMap.Keys))
		{
			measurementByIdMap[id].IsActual = false;
		}

		// The XML-attribute map is rebuilt from scratch, so the duplicate check below only
		// compares entries within this one message.
		measurementByXmlAttributeMap.Clear();

		foreach (XmlNode child in rootElement.ChildNodes)
		{
			var idAttr = child.Attributes["ID"];

			if (idAttr == null)
			{
				Debug.LogError("ID attribute is missing");

				continue;
			}

			if (string.IsNullOrEmpty(idAttr.Value))
			{
				Debug.LogError("ID attribute value is empty");

				continue;
			}

			var measurement = (MeasurementImpl)null;
			// Because every flag was cleared above, a cached measurement that is already actual
			// must have been accepted earlier in this same message under the same ID.
			var cachedMeasurementExists = measurementByIdMap.TryGetValue(idAttr.Value, out measurement);
					
			if (cachedMeasurementExists)
			{
				if (measurement.IsActual)
				{
					Debug.LogError("'" + idAttr.Value + "' measurement already parsed and registered!");

					// Any continue before IsActual is set leaves a cached measurement unmarked, so
					// the sweep removes it. A new measurement is never registered. Fields assigned
					// before the skip stay on the object.
					continue;
				}
			}
			else
			{
				measurement = new MeasurementImpl() { Id = idAttr.Value };
			}

			var xmlAttribute = child.Attributes["XmlAttribute"];

			if (xmlAttribute == null)
			{
				Debug.LogError("XmlAttribute attribute is missing");

				continue;
			}

			if (string.IsNullOrEmpty(xmlAttribute.Value))
			{
				Debug.LogError("XmlAttribute attribute value is empty");

				continue;
			}

			if (measurementByXmlAttributeMap.ContainsKey(xmlAttribute.Value))
			{
				Debug.LogError("'" + idAttr.Value + "' measurement uses an XML attribute that is already in use by another measurement");

				continue;
			}

			measurement.XmlAttribute = xmlAttribute.Value;

			// Only differences in Units, ShortUnits, Range or SensorTypes set this flag. Name,
			// IsSpectral and ReverseRange are assigned without affecting it. Each check runs only
			// while the flag is still false, so the first difference is kept.
			var measurementChanged = false;

			var nameAttribute = child.Attributes["Name"];

			if (nameAttribute != null)
			{
				measurement.Name = nameAttribute.Value;
			}

			var unitsAttribute = child.Attributes["Units"];

			if (unitsAttribute != null)
			{
				if (!measurementChanged)
				{
					measurementChanged = measurement.Units != unitsAttribute.Value;
				}

				measurement.Units = unitsAttribute.Value;
			}

			var shortUnitsAttribute = child.Attributes["ShortUnits"];

			if (shortUnitsAttribute != null)
			{
				if (!measurementChanged)
				{
					measurementChanged = measurement.ShortUnits != shortUnitsAttribute.Value;
				}

				measurement.ShortUnits = shortUnitsAttribute.Value;
			}

			var isSpectralAttribute = child.Attributes["IsSpectral"];

			if (isSpectralAttribute != null)
			{
				var isSpectralIntValue = 0;

				// Any integer above zero means spectral; zero or negative means not. A non-integer
				// value skips the whole entry.
				if (!int.TryParse(isSpectralAttribute.Value, out isSpectralIntValue))
				{
					Debug.LogError("IsSpectral attribute value is not valid ('" + isSpectralAttribute.Value + "')");

					continue;
				}

				measurement.IsSpectral = isSpectralIntValue > 0;
			}

			var lowAttribute = child.Attributes["Low"];
			var highAttribute = child.Attributes["High"];

			// Low and High must come together. For example, Low="0" High="100" gives Range(0,
			// 100). Both are parsed with float.TryParse, which uses the current culture's number
			// format.
			if (lowAttribute != null || highAttribute != null)
			{
				if (lowAttribute == null || highAttribute == null)
				{
					Debug.LogError("Low and High attributes must be both either available or missing");

					continue;
				}

				if (string.IsNullOrEmpty(lowAttribute.Value))
				{
					Debug.LogError("Low attribute value is empty");

					continue;
				}

				if (string.IsNullOrEmpty(highAttribute.Value))
				{
					Debug.LogError("High attribute value is empty");

					continue;
				}

				var lowerBound = 0f;

				if (!float.TryParse(lowAttribute.Value, out lowerBound))
				{
					Debug.LogError("Low attribute value can not be parsed ('" + lowAttribute.Value + "')");

					continue;
				}

				var upperBound = 0f;

				if (!float.TryParse(highAttribute.Value, out upperBound))
				{
					Debug.LogError("High attribute value can not be parsed ('" + highAttribute.Value + "')");
					continue;
				}

				var range = new TeldeTix.Math.Range(lowerBound, upperBound);

				if (!measurementChanged)
				{
					measurementChanged = !measurement.Range.Equals(range);
				}

				measurement.Range = range;
			}

			var reverseRangeAttribute = child.Attributes["ReverseRange"];

			// Only exactly "yes" or "no" are accepted. A missing or empty attribute leaves the
			// previous ReverseRange value as it was.
			if (reverseRangeAttribute != null && !string.IsNullOrEmpty(reverseRangeAttribute.Value))
			{
				if (reverseRangeAttribute.Value == "yes")
				{
					measurement.ReverseRange = true;
				}
				else if (reverseRangeAttribute.Value == "no")
				{
					measurement.ReverseRange = false;
				}
				else
				{
					Debug.LogError("ReverseRange attribute value is not valid ('" + reverseRangeAttribute.Value + "')");

					continue;
				}
			}

			var sensorTypes = (HashSet<DeviceSensorType>)null;

			// Index -1 reads "SensorType", and its absence does not stop the loop. After that come
			// SensorType0, SensorType1 and so on, up to the first missing numbered one. For
			// example, SensorType="A" SensorType0="B" SensorType2="C" collects A and B, then stops
			// at SensorType1, so C is never read. Empty or unparsable values are skipped without
			// ending the loop.
			for (var index = -1; ; ++index)
			{
				var name = "SensorType";

				if (index >= 0)
				{
					name += index;
				}

				var sensorType = child.Attributes[name];

				if (sensorType == null)
				{
					if (index >= 0)
					{
						break;
					}

					continue;
				}

				if (!string.IsNullOrEmpty(sensorType.Value))
				{
					try
					{
						var sensorTypeValue = (DeviceSensorType)Enum.Parse(typeof(DeviceSensorType), sensorType.Value);

						if (sensorTypes == null)
						{
							sensorTypes = new HashSet<DeviceSensorType>();
						}

						sensorTypes.Add(sensorTypeValue);
					}
					catch (Exception exception)
					{
						Debug.LogException(exception);
					}
				}
			}

			// With no valid sensor type, the shared empty view is assigned. That counts as a
			// change only if the measurement had sensor types before.
			if (sensorTypes != null)
			{
				if (!measurementChanged)
				{
					measurementChanged = !sensorTypes.SetEquals(measurement.SensorTypes);
				}

				measurement.SensorTypes = new ReadOnlyCollectionView<DeviceSensorType>(sensorTypes);
			}
			else
			{
				if (!measurementChanged)
				{
					measurementChanged = measurement.SensorTypes.Count > 0;
				}

				measurement.SensorTypes = ReadOnlyCollectionView<DeviceSensorType>.Empty;
			}

			measurement.IsActual = true;

			// Changes are reported only for measurements that were cached before this message. New
			// ones go to the added and population maps instead.
			if (measurementChanged && cachedMeasurementExists && ExistingMeasurementsChanged != null)
			{
				if (existingMeasurementsChangedMeasurements == null)
				{
					existingMeasurementsChangedMeasurements = new Dictionary<string, TeldeTix.Biofeedback.Measurement>();
				}

				existingMeasurementsChangedMeasurements.Add(measurement.Id, measurement);
			}

			if (!cachedMeasurementExists)
			{
				if (MeasurementsAdded != null)
				{
					if (addedMeasurements == null)
					{
						addedMeasurements = new Dictionary<string, TeldeTix.Biofeedback.Measurement>();
					}

					addedMeasurements.Add(measurement.Id, measurement);
				}

				if (PopulationChanged != null)
				{
					if (populationChangedMeasurements == null)
					{
						populationChangedMeasurements = new Dictionary<string, TeldeTix.Biofeedback.Measurement>();
					}

					populationChangedMeasurements.Add(measurement.Id, measurement);
				}

				// A new measurement enters the ID map only after every validation step has passed.
				measurementByIdMap.Add(measurement.Id, measurement);
			}

			measurementByXmlAttributeMap.Add(measurement.XmlAttribute, measurement);
		}

		var removedMeasurements = (Dictionary<string, TeldeTix.Biofeedback.Measurement>)null;

		// The sweep iterates a copy of the keys because entries are removed from
		// measurementByIdMap inside the loop.
		foreach (var id in new List<string>(measurementByIdMap.Keys))
		{
			var measurement = measurementByIdMap[id];

			if (!measurement.IsActual)
			{
				measurementByIdMap.Remove(id);

				{
				    // The data channels with the same ID are marked not actual before removal, so
				    // code still holding a reference can tell the channel is stale.
				    var dataChannel = (DataChannel)null;
				    
				    if (dataChannels.TryGetValue(id, out dataChannel))
				    {
				        dataChannel.IsActual = false;

				        dataChannels.Remove(id);
				    }
				}
                
				{
                    var spectralDataChannel = (SpectralDataChannel)null;
                    
                    if (spectralDataChannels.TryGetValue(id, out spectralDataChannel))
                    {
                        spectralDataChannel.IsActual = false;

                        spectralDataChannels.Remove(id);
                    }
				}

				if (MeasurementsRemoved != null)
				{
					if (removedMeasurements == null)
					{
						removedMeasurements = new Dictionary<string, TeldeTix.Biofeedback.Measurement>();
					}

					removedMeasurements.Add(measurement.Id, measurement);
				}

				if (PopulationChanged != null)
				{
					if (populationChangedMeasurements == null)
					{
						populationChangedMeasurements = new Dictionary<string, TeldeTix.Biofeedback.Measurement>();
					}

					// A null value records a removal in the population map, which distinguishes it
					// from an addition, stored with the measurement itself.
					populationChangedMeasurements.Add(measurement.Id, null);
				}
			}
		}

		// The ready flag is set before any event fires, so handlers see a completed registry. The
		// events follow in a fixed order: added, removed, population changed, existing changed.
		isMeasurementRegistryReady = true;

		if (addedMeasurements != null && MeasurementsAdded != null)
		{
			MeasurementsAdded(this, new ReadOnlyDictionaryView<string, TeldeTix.Biofeedback.Measurement>(addedMeasurements));
		}

		if (removedMeasurements != null && MeasurementsRemoved != null)
		{
			MeasurementsRemoved(this, new ReadOnlyDictionaryView<string, TeldeTix.Biofeedback.Measurement>(removedMeasurements));
		}

		if (populationChangedMeasurements != null && PopulationChanged != null)
		{
			PopulationChanged(this, new ReadOnlyDictionaryView<string, TeldeTix.Biofeedback.Measurement>(populationChangedMeasurements));
		}

		if (existingMeasurementsChangedMeasurements != null && ExistingMeasurementsChanged != null)
		{
			ExistingMeasurementsChanged(this, new ReadOnlyDictionaryView<string, TeldeTix.Biofeedback.Measurement>(existingMeasurementsChangedMeasurements));
		}
	}

	private void ProcessXMLElement(XmlElement rootElement)
	{
		// The dispatch first compares full root names, then the root's first character against the
		// RenviTor type codes.
		char c = rootElement.Name[0];

		if (rootElement.Name == "cross-domain-policy")
		{
			return;
		}

		if (rootElement.Name == "aa")
		{
		    this.ParseRequestResult(rootElement);
		    
			return;
		}

		if (rootElement.Name == "CustomWorkshopCustomSettings")
		{
			Singleton<CustomWorkshops>.Instance.ParseCustomSettings(rootElement);
			return;
		}

		if (rootElement.Name == "CustomWorkshopPage")
		{
			Singleton<CustomWorkshops>.Instance.ParsePage(rootElement);

			return;
		}

		if (c == RenviTor.TYPE_STATUS)
		{
			ParseStatus(ref rootElement);

			return;
		}

		// Parse has already called ClearLinkProperties for this same type before reaching here, so
		// a reset message clears both sets of link properties and zeroes ServerData.
		if (c == RenviTor.TYPE_RESET_DATA)
		{
			ServerData.Zero();

			ClearFeedbackLinkProperties();

			return;
		}

		if (c == RenviTor.TYPE_USER_LIST)
		{
			ParseUserList(ref rootElement);

			return;
		}

		// A root with attributes and children starts a new session. Any root with children is
		// parsed into the session that is current. An empty root with neither attributes nor
		// children ends loading: it clears the requested file name and marks the session parsed.
		if (c == RenviTor.TYPE_SESSION)
		{
			var fileName = requestedSessionFileName;

			if (rootElement.HasAttributes && rootElement.HasChildNodes)
			{
				SVSession.currentSession = new SVSession();
			}

			if (rootElement.HasChildNodes)
			{
				if (SVSession.currentSession != null)
				{
					if (!string.IsNullOrEmpty(fileName) &&
						 !string.IsNullOrEmpty(userSessionsDirectoryPath)
						 )
					{
						try
						{
							// If Path.Combine throws, the session is parsed with a null file name
							// instead.
							fileName = System.IO.Path.Combine(userSessionsDirectoryPath, fileName);
						}
						catch (Exception exception)
						{
							fileName = null;

							Debug.LogException(exception);
						}
					}
					else
					{
						// An unset requested name or session directory also gives ParseXML a null
						// file name. The session directory is set to empty whenever its message
						// lacks the attribute.
						fileName = null;
					}

					SVSession.currentSession.ParseXML(rootElement, fileName);
				}
				else
				{
					Debug.LogError("SVSession.currentSession is null");
				}
			}
			else if (!rootElement.HasAttributes && SVSession.currentSession != null)
			{
				requestedSessionFileName = null;

				this.SetSessionParsed(true);
			}

			return;
		}

		if (c == RenviTor.TYPE_SESSION_LIST)
		{
			ParseSessionList(ref rootElement);

			return;
		}

		if (c == RenviTor.TYPE_CMD)
		{
			ParseCmd(ref rootElement);

			return;
		}

		if (c == RenviTor.TYPE_SESSION_COMMENT)
		{
			if (GraphTrainingLayout.instance != null)
			{
				var commentText = rootElement.GetAttribute(RenviTor.ATT_TEXT.ToString());

				GraphTrainingLayout.instance.AddComment(commentText);
			}

			return;
		}

		if (c == RenviTor.TYPE_DATABASE_DIRECTORY)
		{
			mDatabaseDirectory = rootElement.GetAttribute(RenviTor.ATT_DIRECTORY.ToString());
			Debug.Log(mDatabaseDirectory);

			return;
		}

		if (c == RenviTor.TYPE_SESSION_DIRECTORY)
		{
			userSessionsDirectoryPath = string.Empty;

			if (rootElement.HasAttribute(RenviTor.ATT_DIRECTORY.ToString()))
			{
				userSessionsDirectoryPath = rootElement.GetAttribute(RenviTor.ATT_DIRECTORY.ToString());
			}

			return;
		}

		if (c == RenviTor.TYPE_ROOT_DATA_DIRECTORY)
		{
			rootDataDirectoryPath = string.Empty;

			if (rootElement.HasAttribute(RenviTor.ATT_DIRECTORY.ToString()))
			{
				rootDataDirectoryPath = rootElement.GetAttribute(RenviTor.ATT_DIRECTORY.ToString());
			}

			return;
		}

		if (c == RenviTor.TYPE_SESSION_FILENAME)
		{
			if (rootElement.HasAttribute(RenviTor.ATT_FILENAME.ToString()))
			{
                var fileName = rootElement.GetAttribute(RenviTor.ATT_FILENAME.ToString());

				if (fileName != string.Empty)
				{
					NewSessionEventType type = NewSessionEventType.Ordinary;

					// Only the exact value "Multisession" selects the multisession type; anything
					// else stays Ordinary. An empty file name raises no event.
					if (rootElement.HasAttribute(RenviTor.ATT_TYPE.ToString()) &&
							rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString()) == "Multisession")
					{
						type = NewSessionEventType.Multisession;
					}

					if (NewSessionEventHandler != null)
					{
						NewSessionEventHandler(type, fileName);
					}
				}
			}

			return;
		}

		if (c == RenviTor.TYPE_SUMMARY_LIST)
		{
			ParseSummaryList(ref rootElement);

			return;
		}

		if (c == RenviTor.TYPE_SUMMARY_STAT)
		{
			ParseSessionStatistics(rootElement);

			return;
		}

		if (c == RenviTor.TYPE_COACH_PAGE)
		{
			ActiveUser.instance.SetCoachPage(rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString()));

			coachPageReturned = true;

			return;
		}

		if (c == RenviTor.TYPE_COACH_END)
		{
			// GetAttribute returns an empty string for a missing attribute, so only an explicit
			// "1" marks the coach as completed.
			if (rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString()) == "1")
			{
				ActiveUser.instance.SetCompletedCoach(true);
			}
			else
			{
				ActiveUser.instance.SetCompletedCoach(false);
			}

			SetCoachEndReturned(true);

			return;
		}

		if (c == RenviTor.TYPE_SREVIEW_DATA)
		{
			ParseReviewData(rootElement);

			return;
		}

		if (c == RenviTor.TYPE_TEST_LIST)
		{
			ParseTestList(ref rootElement);

			return;
		}

		if (c == RenviTor.TYPE_TEST)
		{
			ParseTest(ref rootElement);

			return;
		}

		// List types not matched here fall through without a handler. Feedback, device and
		// difficulty lists were already handled in Parse.
		if (c == RenviTor.TYPE_LIST)
		{
			if (rootElement.HasAttribute(RenviTor.ATT_TYPE.ToString()))
			{
                var type = rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString());

				if (type == RenviTor.VAL_CATEGORY.ToString() || type == RenviTor.VAL_CATEGORY_ITEM.ToString())
				{
					ParseTrainingCategories(rootElement);

					return;
				}

				if (type == RenviTor.VAL_PROMPT_USER.ToString())
				{
					ParseUserPrompt(rootElement);

					return;
				}

				if (type == RenviTor.VAL_PROPERTY.ToString())
				{
					ParseProperty(rootElement);

					return;
				}

				if (type == RenviTor.VAL_SUBSESSION_REVIEW_DATA.ToString())
				{
					ParseSubSessionReviewData(rootElement);

					return;
				}

				if (type == RenviTor.VAL_DISPLAY.ToString())
				{
					ParseDisplayList(rootElement);

					return;
				}
			}
		}
		else if (c == RenviTor.TYPE_GUI_SETTING)
		{
			foreach (XmlNode guiSettingChildNode in rootElement.ChildNodes)
			{
				if (guiSettingChildNode.Name == "a")
				{
					var idAttr = "";

					if (guiSettingChildNode.Attributes["I"] != null)
					{
						idAttr = guiSettingChildNode.Attributes["I"].Value;
					}

					if (idAttr != string.Empty && guiSettingChildNode.Attributes["E"] != null)
					{
					    string enabled = guiSettingChildNode.Attributes["E"].Value;
					    
					    if (!StatusAlert.GetSessionStarted() || StatusAlert.GetSessionPaused())
					    {
					        enabled = "";
					    }
					    
						UpdateSessionAverageHRV(idAttr, enabled);
					}
				}
			}
		}
		else if (c == RenviTor.TYPE_NOTIFICATION)
		{
			this.ParseNotification(rootElement);
			
			return;
		}
		else if (c == RenviTor.TYPE_KEYSTROKE)
		{
		    this.ParseKeystroke(rootElement);
		    
		    return;
		}
	}

	/// <summary>
	/// Adapter that returns the util link property parse result through a ref parameter.
	/// </summary>
	void ProcessLinkProperty(ref bool result, char attr, string attrValue, bool isLabel, bool canUpdateResults = true)
	{
		result = TryParseUtilLinkProperty(attr, attrValue, isLabel, canUpdateResults);
	}

	private void ProcessLegacyLinkProperties(XmlElement rootElement)
	{
		// Only one-character attribute names are read, and only while authenticated. Each
		// attribute writes a fixed slot of ServerData.linkProperty.
		if (!IsAuth() || rootElement == null)
		{
			return;
		}

		float num;

		foreach (XmlAttribute attr in rootElement.Attributes)
		{
			string name = attr.Name;

			if (name.Length == 1)
			{
				if (RenviTor.ATT_SECONDS_PER_BREATH == name[0])
				{
					// When mDoZero is set and HasPropValue reports a value, this attribute is
					// skipped. The value must parse and be positive. It is multiplied by 100
					// before RoundTenths, so "0.06" becomes 6. The user is updated only when
					// mDoZero is clear.
					if (!(mDoZero && ServerData.HasPropValue(ServerData.LinkProperty.SECONDS_PER_BREATH))
						 && (float.TryParse(attr.Value, out num) && num > 0))
					{
						float perBreath = Calc.RoundTenths(100f * num);

						ServerData.linkProperty[6] = perBreath;

						if (!mDoZero)
						{
							if (ActiveUser.instance != null)
							{
								ActiveUser.instance.SetSecondsPerBreath(perBreath);
							}
						}
					}
				}
				else if (RenviTor.ATT_ABS_HEART_RATE == name[0])
				{
					// The raw value is scaled by 300, so "0.25" stores 75 in slot 1.
					if (!(mDoZero && ServerData.HasPropValue(ServerData.LinkProperty.ABS_HEART_RATE)) && float.TryParse(attr.Value, out num))
					{
						ServerData.linkProperty[1] = num * 300;
					}
				}
				else if (!mDoZero)
				{
					if (RenviTor.ATT_BVP == name[0])
					{
						if (float.TryParse(attr.Value, out num))
						{
							ServerData.linkProperty[0] = num;
						}
					}
					else if (RenviTor.ATT_BREATH_PACER == name[0])
					{
						if (float.TryParse(attr.Value, out num))
						{
							ServerData.linkProperty[5] = num;
						}
					}
					else if (RenviTor.ATT_HEART_RATE == name[0])
					{
						if (float.TryParse(attr.Value, out num))
						{
							ServerData.linkProperty[3] = num;
						}
					}
					else if (RenviTor.ATT_HRV == name[0])
					{
						if (float.TryParse(attr.Value, out num))
						{
							ServerData.linkProperty[4] = num;
						}
					}
					else if (RenviTor.ATT_HEART_RATE_ERROR == name[0])
					{
						float num2 = 0f;

						if (float.TryParse(attr.Value, out num2))
						{
							ServerData.linkProperty[9] = num2;
						}
					}
					else if (RenviTor.ATT_METER_1 == name[0])
					{
						if (float.TryParse(attr.Value, out num))
						{
							ServerData.linkProperty[10] = num;
						}
					}
					else if (RenviTor.ATT_METER_2 == name[0])
					{
						float num3 = 0f;

						if (float.TryParse(attr.Value, out num3))
						{
							ServerData.linkProperty[11] = num3;
						}
					}
					else if (RenviTor.ATT_SCL == name[0])
					{
						if (float.TryParse(attr.Value, out num))
						{
							ServerData.linkProperty[12] = num;
						}
					}
				}
			}
		}
	}

	////////////////////////////////////////////
	//////////// Send message to ////////////
	////////////////////////////////////////////

	public void Send(string msgData, bool useDebugLog = true)
	{
		// Sending stops silently once shutdown has moved past Preparation.
		var stage = ShutdownStage;

		if (stage != Shutdown.Stage.None && stage != Shutdown.Stage.Preparation)
		{
			return;
		}

		// The message is sent as UTF-8. Errors are logged and swallowed, so callers cannot tell
		// that a send failed. Pass useDebugLog false to keep frequent messages out of the log.
		Byte[] outBuffer = Encoding.UTF8.GetBytes(msgData);
		try
		{
			m_Socket.Send(outBuffer, outBuffer.Length, SocketFlags.None);

			if (useDebugLog)
			{
				Debug.Log("Sent: " + msgData);
			}
		}
		catch (SocketException e)
		{
			Debug.Log(e.Message + "  " + e.NativeErrorCode.ToString());
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
	}

	////////////////////////////////////////////
	//////////// Main parse function ////////////
	////////////////////////////////////////////

	public void Parse(string dataC)
	{
		if (dataC == string.Empty)
		{
			return;
		}

		string newData = dataC;

		if (dataC[0] != '<')
		{
			return;
		}

		var stage = ShutdownStage;

		// During shutdown, only the exact string "<ShutdownConfirmed />" is acted on; every other
		// message is dropped.
		if (stage != Shutdown.Stage.None)
		{
			if (newData == "<ShutdownConfirmed />")
			{
				OnShutdownConfirmed();
			}

			return;
		}

		XmlElement rootElement = null;

		// Fast path for the one-character data root followed by a space or '/', such as "<X
		// a=.../>". Longer names starting with the same character fall through. This XML is loaded
		// without the text replacements applied further down.
		if ((newData.Length >= 3) && (newData[1] == RenviTor.TYPE_DATA))
		{
			if ((newData[2] == ' ') || (newData[2] == '/'))
			{
				try
				{
					m_XMLDataIn.LoadXml(newData);
					rootElement = m_XMLDataIn.DocumentElement;
				}
				catch (Exception e)
				{
					Debug.Log(e.Message + "  " + e);
					Debug.Log("XML: " + newData);
				}

				if (rootElement != null)
				{
					const bool isDataMessage = true;

					// Results may be updated unless the device's last error is a pausing error.
					this.ParseLinkProperties(rootElement, isDataMessage && this.GenericDevice.LastErrorKind != DeviceErrorKind.PausingError);
				}

				// Called even when loading failed, which is harmless because the method returns on
				// a null element.
				ProcessLegacyLinkProperties(rootElement);

				return;
			}
		}

		if ((newData.Length >= 3) && (newData[1] == RenviTor.TYPE_JOYSTICK_DATA))
		{
			if ((newData[2] == ' ') || (newData[2] == '/'))
			{
				// Joystick data is handled from the raw string, without loading XML.
				this.DefaultParseJoystickData(newData);

				return;
			}
		}

		// workaround a logger issue where '<0None>' sequence were somehow converted to '<None>' sequence
		newData = newData.Replace("0None", "_None");

		// These replacements normalize spaces in closing tags, turning "< /x>" or "</ x>" into
		// "</x>". They apply anywhere in the text, including attribute values.
		newData = newData.Replace("< /", "</");
		newData = newData.Replace("</ ", "</");

		try
		{
			m_XMLDataIn.LoadXml(newData);
			rootElement = m_XMLDataIn.DocumentElement;
		}
		catch (Exception e)
		{
			Debug.Log(e.Message + "  " + e);
			Debug.Log("XML: " + newData);

			return;
		}

		if (rootElement == null)
		{
			return;
		}

		char c = rootElement.Name[0];

		if (rootElement.Name == "cross-domain-policy")
		{
			return;
		}

		// Among roots starting with '_', only the two-character measurement-status name is handled
		// here. Others continue to ProcessXMLElement.
		if (c == '_')
		{
			if (rootElement.Name.Length == 2 && rootElement.Name[1] == RenviTor.TYPE_MEASUREMENT_DATA)
			{
				this.ParseMeasurementStatus(rootElement);
			}
		}
		else
		{
			if (c == RenviTor.TYPE_STATUS)
			{
				this.ParseDeviceStatus(rootElement);
			}
			else if (c == RenviTor.TYPE_MEASUREMENT_DATA)
			{
				this.ParseMeasurementData(rootElement);
			}
			else if (c == RenviTor.TYPE_RESET_DATA)
			{
				this.ClearLinkProperties();
			}
			else if (c == RenviTor.TYPE_MEASUREMENT_LIST)
			{
				this.ParseMeasurementRegistry(rootElement);
			}
			else if (c == RenviTor.TYPE_CMD)
			{
				this.ParseCommand(rootElement);
			}
			else if (c == RenviTor.TYPE_CUSTOM_DATA)
			{
				this.ParseCustomData(rootElement);
			}
			else if (c == RenviTor.TYPE_FEATURE_VERIF_RESPONSE)
			{
				this.ParseProductActivationResponse(rootElement);
			}
			else if (c == RenviTor.TYPE_LIST)
			{
				if (rootElement.HasAttribute(RenviTor.ATT_TYPE.ToString()))
				{
					var type = rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString());

					if (type == RenviTor.VAL_FEEDBACK.ToString())
					{
						this.ParseFeedbackTypes(rootElement);
					}
					else if (type == RenviTor.VAL_DEVICE.ToString())
					{
						this.ParseDeviceList(rootElement);
					}
					else if (type == RenviTor.VAL_DIFFICULTY_LEVEL.ToString())
					{
						this.ParseDifficultyLevels(rootElement);
					}
				}
			}
			else if (c == RenviTor.TYPE_FEEDBACK_MEASUREMENT)
			{
				this.ParseFeedbackCommand(rootElement);
			}
			else if (c == RenviTor.TYPE_DIFFICULTY_LEVEL)
			{
				this.ParseCurrentDifficultyLevel(rootElement);
			}
			else if (c == RenviTor.TYPE_USERDATA)
			{
				// User data and the two auth messages return early and never reach
				// ProcessXMLElement.
				ParseUserData(rootElement);

				return;
			}
			else if (c == RenviTor.TYPE_AUTH_REQ_CLIENT)
			{
				ParseSocketClientAuthQuery(rootElement);

				return;
			}
			else if (c == RenviTor.TYPE_AUTH_RESP_SERVER)
			{
				ParseSocketServerAuthResponse(rootElement);

				return;
			}
		}

		// Every other root is dispatched again by type. Status, reset, command and list messages
		// therefore get a handler both here and in ProcessXMLElement.
		this.ProcessXMLElement(rootElement);
	}

	private void ParseLinkProperties(XmlElement rootElement, bool canUpdateResults = true)
	{
		foreach (XmlAttribute attr in rootElement.Attributes)
		{
			var attrName = attr.Name;

			// Names have one or two characters. A two-character name starting with 'L' is the
			// label of the property named by its second character; for example, "LH" labels 'H'.
			// Any other two-character name uses only its first character.
			if (attrName.Length > 2)
			{
				Debug.LogError("Link property parsing error: too long attribute " + attrName);

				continue;
			}

			bool isLabel = false;
			var attrC = attrName[0];

			if (attrC == 'L' && attrName.Length == 2)
			{
				attrC = attrName[1];
				isLabel = true;
			}

			// The feedback parser runs only when the generic parser declines the attribute. The
			// util parser below runs on every attribute, and its result is discarded.
			if (!this.TryParseGenericLinkProperty(attrC, attr.Value, isLabel, canUpdateResults))
			{
				this.TryParseFeedbackLinkProperty(attrC, attr.Value, isLabel, canUpdateResults);
			}

			{
				var result = false;

				this.ProcessLinkProperty(ref result, attrC, attr.Value, isLabel, canUpdateResults);
			}
		}
	}

	public bool PolarSupported { get; private set; }

	public bool InternetAccessEnabled { get { return this.internetAccessEnabled; } }

	/// <summary>
	/// This is always false for the Pioneer version, whatever the server sent.
	/// </summary>
	public bool AliveOnline { get { return this.IsPioneerVersion ? false : this.aliveOnline; } private set { this.aliveOnline = value; } }

	public bool ExperimentalFeaturesUnlocked { get; private set; }

	private void ParseCommand(XmlElement rootElement)
	{
		// Every parser is tried on each command element, in this order. Each one checks for itself
		// whether it applies.
		TryParseExitCommand(rootElement);
		TryParseSessionCommand(rootElement);
		TryParseBreathPacerCommand(rootElement);
		TryParseDeviceOptions(rootElement);
		TryParsePublicConfigurationOption(rootElement);
		TryParseDeviceConnectionString(rootElement);
		TryParseDeviceSensorConfigurationOption(rootElement);
		TryParseDeviceSensorStatus(rootElement);
		TryParseUserCommand(rootElement);
		TryParseDisplayControlSignal(rootElement);


		// These flags are only ever switched on here, or off for internet access; nothing in this
		// method resets them. PioneerPlusVersion is written only while it has no value, so an
		// earlier value, even false, is kept.
		var command = rootElement.GetAttribute(RenviTor.ATT_CMD.ToString());

		if (command == "ClinicalVersion")
		{
			this.IsClinicalVersion = true;
		}
		else if (command == "PioneerVersion")
		{
			this.IsPioneerVersion = true;
		}
		else if (command == "PolarSupported")
		{
			this.PolarSupported = true;
		}
		else if (command == "AliveOnlineVersion")
		{
			this.AliveOnline = true;
		}
		else if (command == "DisableInternetAccess")
		{
			this.internetAccessEnabled = false;
		}
		else if (command == "UnlockExperimentalFeatures")
		{
			this.ExperimentalFeaturesUnlocked = true;
		}
		else if (command == "PioneerPlusVersion" && !this.isPioneerPlusVersion.HasValue)
		{
			this.isPioneerPlusVersion = true;
		}
	}

	public event Action CurrentDifficultyLevelChanged;

	public event Action CurrentUserCurrentDifficultyLevelChanged;

	public event Action<string> UserDifficultyLevelChanged;

	public int? CurrentDifficultyLevel { get { return this.currentDifficultyLevel; } }
}
