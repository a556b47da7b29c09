/*
 * Handles server notifications, options saved in PlayerPrefs, training-category queries and
 * session statistic requests for SVClient. Outgoing commands are single XML elements passed to
 * Send. Attribute names come from RenviTor, and category or item names are escaped with
 * SecurityElement.Escape. Statistic requests use three caches, one for each kind of filtering
 * parameters. RequestStatistics marks entries pending before sending, and GetStatistic reports an
 * entry as pending until it holds complete data. ApplyClinicalVersionDeviceConfigurationSettings
 * only does its work once both devices and feedback classes are known.
 */
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.Text;

using TeldeTix;
using TeldeTix.Input;
using Type = System.Type;

using TeldeTix.SessionStatistics;
using TeldeTix.Alive;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Activation;
using TeldeTix.Biofeedback;
using TeldeTix.Session;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;


/// Sends and receives messages from the SVServer
public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IServerDisplayManager, ISessionManager
{
	#region -- Notifications --

	/// <summary>
	/// Inspects the root of the notification document and invokes an associated notification event handler
	/// </summary>
	private void ParseNotification (XmlElement rootElem)
	{
		// Dispatches on the type attribute. Any type other than the two handled here is ignored
		// without a log message.
		string type = rootElem.GetAttribute (RenviTor.ATT_TYPE.ToString ());
		// A screenshot notice is dropped entirely when no handler is subscribed, so a missing
		// filename is only reported when someone is listening.
		if (type == "Screenshot") {
			if (ScreenshotSavedEvent != null) {
				string filename = rootElem.GetAttribute (RenviTor.ATT_FILENAME.ToString ());
				if (!string.IsNullOrEmpty (filename)) {
					// When the notice carries no text, a generic caption is used, so handlers
					// always receive a non-empty message.
					string text = rootElem.GetAttribute (RenviTor.ATT_TEXT.ToString ());
					if (string.IsNullOrEmpty (text))
						text = "Image Saved";


					ScreenshotSavedEvent (this, new FileSavedEventArgs(filename, text));
				} else
					Debug.LogError ("Missing filename of the saved screenshot!");
			}
		} else if (type == "OpenFileError") {
			string status = rootElem.GetAttribute (RenviTor.ATT_STATUS.ToString ());
			string description = rootElem.GetAttribute (RenviTor.ATT_DESCRIPTION.ToString ());
			// XmlElement.GetAttribute returns an empty string, not null, for an absent attribute,
			// so this test passes for any element. A missing status or description appears as
			// blank text in the dialog.
			if (status != null && description != null)
				GUIUtilities.Instance.MessageBox (status, description, DialogWindow.Type.OK, GUIUtilities.DialogWindowModalityClass.Low, false);
		}
	}

	#endregion

	#region -- Options --

	/// <summary>
	/// Stored as an int with three meaningful values: 2 means on, while 1 and 0 both mean off. A
	/// read returns true only for values above 1.
	/// </summary>
	public bool AlwaysOpenSecondaryGraphScreenWithMatchingFeedback
	{
		get 
		{
			// Example: with no saved key, a read gives 2 (on) in the Pioneer version and 1 (off)
			// otherwise.
			int defaultValue = IsPioneerVersion ? 2 : 1;

			int value = PlayerPrefs.GetInt ("AlwaysOpenSecondaryGraphScreenWithMatchingFeedback", defaultValue);
			// In the Pioneer version a stored 0 is rewritten to 2 and saved, so this read can
			// itself change PlayerPrefs. A stored 1 is left alone, which is how "off" survives in
			// that version.
			if (value == 0 && IsPioneerVersion)
			{
				value = 2;
				PlayerPrefs.SetInt ("AlwaysOpenSecondaryGraphScreenWithMatchingFeedback", value);
				PlayerPrefs.Save ();
			}

			return value > 1;
		}

		set 
		{
			// Comparing through the getter means even a set that changes nothing can still persist
			// the Pioneer rewrite from 0 to 2.
			if (AlwaysOpenSecondaryGraphScreenWithMatchingFeedback == value)
				return;

			int newValue = 2;
			// In the Pioneer version "off" is written as 1, so the getter will not turn it back
			// on. In other versions "off" is 0.
			if (!value)
				newValue = IsPioneerVersion ? 1 : 0;

			PlayerPrefs.SetInt ("AlwaysOpenSecondaryGraphScreenWithMatchingFeedback", newValue);
			PlayerPrefs.Save ();
		}
	}

	public bool BrokenSkinConductanceSensorFix
	{
		get 
		{
			// Any positive stored value reads as true, and a missing key reads as false.
			int value = PlayerPrefs.GetInt ("BrokenSkinConductanceSensorFix", 0);
			if (value == 0)
			{
				// A missing or zero value is written back as 0 and saved, so the key exists after
				// the first read.
				PlayerPrefs.SetInt ("BrokenSkinConductanceSensorFix", 0);
				PlayerPrefs.Save ();
			}

			return value > 0;
		}
		set 
		{
			// An unchanged value returns early, so no device commands are sent.
			if (BrokenSkinConductanceSensorFix == value)
				return;

			int newValue = 0;
			if (value)
				newValue = 1;

			PlayerPrefs.SetInt ("BrokenSkinConductanceSensorFix", newValue);
			PlayerPrefs.Save ();

			// The new value is saved before devices are told, so it is kept even when no device is
			// present. Each change is pushed at once through the two methods below.
			if (value)
				SVGlobalDisableSCLChecking ();
			else
				SVGlobalEnableSCLChecking ();
		}
	}

	/// <summary>
	/// Sends one ApplyDeviceOption command carrying GlobalDisableSCLOption for each device reported
	/// by instance, addressed by device name. With zero devices nothing is sent.
	/// </summary>
	public void SVGlobalDisableSCLChecking ()
	{
		// In advanced graphing mode no command is sent, although the
		// BrokenSkinConductanceSensorFix setter has already saved the value.
		if (mAdvancedGraphing)
			return;

		// Devices are enumerated through instance rather than this object's own DeviceCount. When
		// instance is null nothing is sent.
		if (instance != null) {
			for (int i = 0; i < instance.DeviceCount; i++) {
				string cmd = string.Format (
					"<{0} {1}='ApplyDeviceOption' {2}='GlobalDisableSCLOption' {3}='{4}' />",
					RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, RenviTor.ATT_DEVICE, instance.GetDeviceAt (i).Name);

				Send (cmd, true);
			}
		}
	}

	/// <summary>
	/// Mirror of SVGlobalDisableSCLChecking that sends GlobalEnableSCLOption instead, with the same
	/// advanced-graphing and null guards.
	/// </summary>
	public void SVGlobalEnableSCLChecking ()
	{
		if (mAdvancedGraphing)
			return;

		if (instance != null) {
			for (int i = 0; i < instance.DeviceCount; i++) {
				string cmd = string.Format (
					"<{0} {1}='ApplyDeviceOption' {2}='GlobalEnableSCLOption' {3}='{4}' />",
					RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, RenviTor.ATT_DEVICE, instance.GetDeviceAt (i).Name);

				Send (cmd, true);
			}
		}
	}

	/// <summary>
	/// Loads the saved per-device options for the clinical version, at most once per client,
	/// guarded by the applied flag.
	/// </summary>
	private void ApplyClinicalVersionDeviceConfigurationSettings ()
	{
		if (mAdvancedGraphing || clinicalVersionDeviceConfigurationSettingsApplied)
			return;

		// Returning here leaves the applied flag unset, so a later call made after devices and
		// feedback classes are known will still do the work.
		if (DeviceCount == 0 ||  FeedbackClassCount == 0)
			return;

		if (IsClinicalVersion) {
			// Only these four device kinds trigger the disable command, and only when
			// BrokenSkinConductanceSensorFix is on. SVGlobalDisableSCLChecking then addresses
			// every device, not just the matching ones.
			if (DeviceExists ("WD") || DeviceExists ("GP8") || DeviceExists ("BioSignals") || DeviceExists ("CygnetCombiSensor")) {
				if (BrokenSkinConductanceSensorFix)
					SVGlobalDisableSCLChecking ();
			}
		}

		if (IsClinicalVersion) {
			// Each LoadSavedOption call pairs a fresh options object, built with false, with the
			// name of one saved option. Which options load depends on the device kind.
			if (DeviceExists ("HMD") || DeviceExists ("HM"))
				DeviceOptions.LoadSavedOption (new HMDOptions (false), HMDOptions.Options.IgnoredSensorErrors.ToString ());

			if (DeviceExists ("WD"))
				DeviceOptions.LoadSavedOption (new WDOptions (false), WDOptions.Options.IgnoredSensorErrors.ToString ());

			// BioSignals is fetched with FindDevice rather than checked with DeviceExists, because
			// its firmware version decides which further options load.
			IDevice device = FindDevice ("BioSignals");
			if (device != null) {
				var options = new BioSignalsOptions (false);

				DeviceOptions.LoadSavedOption (options, BioSignalsOptions.Options.IgnoredSensorErrors.ToString ());
				DeviceOptions.LoadSavedOption (options, BioSignalsOptions.Options.SkinConductanceUnits.ToString ());

				int firmwareVersion;
				// The firmware version is a string. If it is not a plain integer, only the first
				// two options load. Example: "1" adds nothing more, "2" adds RawGSRUnits, and "3"
				// or higher also adds both PPG LED options.
				if (int.TryParse (device.FirmwareVersion, out firmwareVersion))
				{
					if (firmwareVersion >= 2)
					{
						DeviceOptions.LoadSavedOption (options, BioSignalsOptions.Options.RawGSRUnits.ToString ());

						if (firmwareVersion >= 3)
						{
							DeviceOptions.LoadSavedOption (options, BioSignalsOptions.Options.PPGLEDPower.ToString ());
							DeviceOptions.LoadSavedOption (options, BioSignalsOptions.Options.PPGLEDEmitterType.ToString ());
						}
					}
				}
			}

			if (DeviceExists ("CygnetCombiSensor"))
				DeviceOptions.LoadSavedOption (new CygnetCombiSensorOptions (false), CygnetCombiSensorOptions.Options.IgnoredSensorErrors.ToString ());

			if (DeviceExists ("Iom2"))
				DeviceOptions.LoadSavedOption (new Iom2Options (false), Iom2Options.Options.IgnoredSensorErrors.ToString ());
		}

		// Set only after reaching the end, so later calls return at the top and the options are
		// not loaded twice.
		clinicalVersionDeviceConfigurationSettingsApplied = true;
	}

	#endregion


    #region -- Session Categories and Programs --

    /// <summary>
    /// An out-of-range index, whether negative or past the end, returns null instead of throwing.
    /// </summary>
    public ITrainingCategory GetCategoryAt (int index)
	{
		if (index < 0 || index >= trainingCategoryList.Count)
			return null;

		return trainingCategoryList [index];
	}

	public int CategoryCount
	{
		get { return trainingCategoryList.Count; }
	}

	/// <returns> The category, or null if no category exists with that name </returns>
	public ITrainingCategory FindCategory (string categoryName)
	{
		// Names are compared with case-sensitive string equality, and the first match wins.
		foreach (TrainingCategory category in trainingCategoryList)
		{
			if (category.Name == categoryName)
				return category;
		}

		return null;
	}

	public bool CategoryExists (ITrainingCategory category)
	{
		foreach (TrainingCategory cat in trainingCategoryList)
		{
			// Casting both sides to object forces a reference comparison. A different object with
			// the same name is not counted, so callers must pass category objects obtained from
			// this client.
			if ((object)cat == (object)category)
				return true;
		}

		return false;
	}

	public void RunItem (ITrainingCategoryItem item)
	{
		// Validation logs an error and returns rather than throwing, so an invalid item simply
		// starts nothing.
		if (!CategoryExists (item.Category))
		{
			Debug.LogError ("No such category " + item.Category.UserFriendlyName);
			return;
		}

		if (!item.Category.ItemExists (item))
		{
			Debug.LogError (item.UserFriendlyName + " does not belong to the " + item.Category.UserFriendlyName + " category");
			return;
		}

		// An item whose display is already running or still opening is not started again, so
		// repeated calls do not send duplicate Program commands.
		if (GetRunningDisplayInstanceCount (item.DisplayName) != 0 || HasDisplayOpening (item.DisplayName))
			return;

		// Category and item names are escaped because they are placed inside single-quoted XML
		// attributes.
		var cmd = string.Format(
			"<{0} {1}='Program' {2}='{3}' {4}='{5}' />",
			RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_SESSION_CATEGORY, SecurityElement.Escape (item.Category.Name), RenviTor.ATT_SESSION_SUBCATEGORY, SecurityElement.Escape (item.Name));

		Send(cmd, true);
	}

	/// <summary>
	/// The checks run in order, and the first rule that matches decides the result.
	/// </summary>
	public bool ItemSupportsFeedback (ITrainingCategoryItem item, string feedback)
	{
		if (!CategoryExists (item.Category))
		{
			Debug.LogError ("No such category " + item.Category.UserFriendlyName);
			return false;
		}

		if (!HasFeedbackClass (feedback))
		{
			Debug.LogError ("Invalid feedback");
			return false;
		}

		// The category's separator item is accepted for any valid feedback. This test comes before
		// the membership check, so the separator need not be in the item list.
		if ((object)item == (object)item.Category.SeparatorItem)
			return true;

		if (!item.Category.ItemExists (item))
		{
			Debug.LogError (item.UserFriendlyName + " does not belong to the " + item.Category.UserFriendlyName + " category");
			return false;
		}

		// Only "SCL" and "HRV" set this flag. Example: a MediaPlayer item with "SCL" returns true,
		// and with "EMGSum" returns false.
		bool feedbackNeedsEncoder = feedback == "SCL" || feedback == "HRV";

		if (item.Category.Name == "MediaPlayer")
			return feedbackNeedsEncoder;

		if (item.Category.Name == "ParticleEditor")
			return feedbackNeedsEncoder;

		if (item.Category.Name == "InnerTube")
			return feedbackNeedsEncoder;

		// HL2 in Games accepts only HRV. Other Games items fall through to true.
		if (item.Category.Name == "Games" && item.Name == "HL2")
			return feedback == "HRV";

		// JetSki accepts any feedback except EMGDiff and EMGSum.
		if (item.Category.Name == "JetSki")
			return (feedback != "EMGDiff") && (feedback != "EMGSum");

        if (item.Category.Name == "SpoonBending")
            return feedbackNeedsEncoder;

        // With a connected GP8, the three breathing workshops accept only HRV. Without a GP8 they
        // fall through to true, as do all unlisted categories.
        if (instance != null && instance.IsConnected () && instance.DeviceExists ("GP8") && item.Category.Name == "Workshops")
		{
			if (item.Name == "Breathing" || item.Name == "SlowBreathing" || item.Name == "OptimalBreathing")
				return feedback == "HRV";
		}

		return true;        
	}

	#endregion


	#region -- Session Statistics --

	/// <summary>
	/// Reads the cached entry for one parameter under these filters. Complete data becomes a
	/// Statistic, a pending entry stays pending, and anything else, including a parameter never
	/// requested, gives the default value.
	/// </summary>
	public RequestResult<Statistic> GetStatistic (TrainingCategoryFilteringParameters filteringParameters, StatisticParameter statisticParameter)
	{
		Dictionary<StatisticParameter, RequestResult<StatisticData>> statisticsDictionary;
		if (!sessionStatisticsByCategory.TryGetValue (filteringParameters, out statisticsDictionary))
		{
			// With no entry for these exact filters, a fallback is tried only when the category
			// filter is empty. Both other caches must then hold an entry keyed by the same session
			// and statistic feedback. Because of short-circuit evaluation, the dictionary used
			// comes from the category-complex cache, the last lookup made.
			if (!filteringParameters.TrainingCategoryFilter.IsEmpty ||
				!sessionStatisticsBySessionType.TryGetValue (new SessionTypeFilteringParameters
				{
					SessionFeedback = filteringParameters.SessionFeedback,
					StatisticFeedback = filteringParameters.StatisticFeedback
				}, out statisticsDictionary)
				||
				!sessionStatisticsByCategoryComplex.TryGetValue (new TrainingCategoryComplexFilteringParameters
				{
					SessionFeedback = filteringParameters.SessionFeedback,
					StatisticFeedback = filteringParameters.StatisticFeedback
				}, out statisticsDictionary))
				return default(RequestResult<Statistic>);
		}

		RequestResult<StatisticData> result = default(RequestResult<StatisticData>);
		// A parameter missing from the dictionary falls through to the default value.
		if (statisticsDictionary.TryGetValue (statisticParameter, out result))
		{
			// The completed data is unwrapped and paired with its parameter to build the returned
			// Statistic.
			if (result.IsComplete)
				return (RequestResult<Statistic>)new Statistic (statisticParameter, (StatisticData)result);

			if (result.IsPending)
				return RequestResult<Statistic>.CreatePending ();
		}

		return default(RequestResult<Statistic>);
	}

	/// <summary>
	/// Keyed by session type, with the same read logic as the category overload. The fallback needs
	/// an empty session type filter and ends with the dictionary from the category-complex cache.
	/// </summary>
	public RequestResult<Statistic> GetStatistic (SessionTypeFilteringParameters filteringParameters, StatisticParameter statisticParameter)
	{
		Dictionary<StatisticParameter, RequestResult<StatisticData>> statisticsDictionary;
		if (!sessionStatisticsBySessionType.TryGetValue (filteringParameters, out statisticsDictionary))
		{
			if (!filteringParameters.SessionTypeFilter.IsEmpty ||
				!sessionStatisticsByCategory.TryGetValue (new TrainingCategoryFilteringParameters
				{
					SessionFeedback = filteringParameters.SessionFeedback,
					StatisticFeedback = filteringParameters.StatisticFeedback
				}, out statisticsDictionary)
				||
				!sessionStatisticsByCategoryComplex.TryGetValue (new TrainingCategoryComplexFilteringParameters
				{
					SessionFeedback = filteringParameters.SessionFeedback,
					StatisticFeedback = filteringParameters.StatisticFeedback
				}, out statisticsDictionary))
				return default(RequestResult<Statistic>);
		}

		RequestResult<StatisticData> result = default(RequestResult<StatisticData>);
		if (statisticsDictionary.TryGetValue (statisticParameter, out result))
		{
			if (result.IsComplete)
				return (RequestResult<Statistic>)new Statistic (statisticParameter, (StatisticData)result);

			if (result.IsPending)
				return RequestResult<Statistic>.CreatePending ();
		}

		return default(RequestResult<Statistic>);
	}

	/// <summary>
	/// Here the fallback needs both the item list and the category list to be null, and an empty
	/// list does not qualify. The dictionary used is the one from the plain category cache, the
	/// last lookup.
	/// </summary>
	public RequestResult<Statistic> GetStatistic (TrainingCategoryComplexFilteringParameters filteringParameters, StatisticParameter statisticParameter)
	{
		Dictionary<StatisticParameter, RequestResult<StatisticData>> statisticsDictionary;
		if (!sessionStatisticsByCategoryComplex.TryGetValue (filteringParameters, out statisticsDictionary))
		{
			if (filteringParameters.TrainingCategoryItems != null ||
				filteringParameters.TrainingCategories != null ||
				!sessionStatisticsBySessionType.TryGetValue (new SessionTypeFilteringParameters
				{
					SessionFeedback = filteringParameters.SessionFeedback,
					StatisticFeedback = filteringParameters.StatisticFeedback
				}, out statisticsDictionary)
				||
				!sessionStatisticsByCategory.TryGetValue (new TrainingCategoryFilteringParameters
				{
					SessionFeedback = filteringParameters.SessionFeedback,
					StatisticFeedback = filteringParameters.StatisticFeedback
				}, out statisticsDictionary))
				return default(RequestResult<Statistic>);
		}

		RequestResult<StatisticData> result = default(RequestResult<StatisticData>);
		if (statisticsDictionary.TryGetValue (statisticParameter, out result))
		{
			if (result.IsComplete)
				return (RequestResult<Statistic>)new Statistic (statisticParameter, (StatisticData)result);

			if (result.IsPending)
				return RequestResult<Statistic>.CreatePending ();
		}

		return default(RequestResult<Statistic>);
	}

	/// <summary>
	/// Clears all three caches, including entries still marked pending. Afterwards GetStatistic
	/// returns the default value, and the next RequestStatistics call sends every parameter again.
	/// </summary>
	public void ResetSessionStatistics ()
	{
		sessionStatisticsByCategory.Clear ();
		sessionStatisticsBySessionType.Clear ();
		sessionStatisticsByCategoryComplex.Clear ();
	}

	/// <summary>
	/// Returns true for every input, so each requested parameter passes this check in all three
	/// RequestStatistics overloads.
	/// </summary>
	private bool CheckStatisticParameter (string statisticFeedback, StatisticParameter statisticParameter)
	{
		return true;
	}

	/// <summary>
	/// Validates the filters, marks each needed parameter pending in the cache entry for these
	/// filters, then sends one request listing only those parameters. Invalid input logs an error
	/// and sends nothing.
	/// </summary>
	public void RequestStatistics (TrainingCategoryFilteringParameters filteringParameters, StatisticParameter[] statisticParameters)
	{
		if (statisticParameters.Length == 0)
			return;

		if (filteringParameters.SessionFeedback != null && !HasFeedbackClass (filteringParameters.SessionFeedback))
		{
			Debug.LogError ("Invalid session feedback object");
			return;
		}

		if (filteringParameters.StatisticFeedback != null && !HasFeedbackClass (filteringParameters.StatisticFeedback))
		{
			Debug.LogError ("Invalid statistic feedback object");
			return;
		}

		// The category must be one of this client's own objects (a reference check), and a given
		// item must belong to that category.
		if (filteringParameters.TrainingCategoryFilter.TrainingCategory != null && !CategoryExists (filteringParameters.TrainingCategoryFilter.TrainingCategory))
		{
			Debug.LogError ("Invalid category object");
			return;
		}

		if (filteringParameters.TrainingCategoryFilter.TrainingCategoryItem != null && !filteringParameters.TrainingCategoryFilter.TrainingCategory.ItemExists (filteringParameters.TrainingCategoryFilter.TrainingCategoryItem))
		{
			Debug.LogError ("Invalid category item object");
			return;
		}

		Dictionary<StatisticParameter, RequestResult<StatisticData>> statisticsDictionary;
		List<StatisticParameter> pendingStatisticParameters = new List<StatisticParameter> (statisticParameters.Length);

		// On the first request for these filters, a new dictionary is cached and every parameter
		// is marked pending.
		if (!sessionStatisticsByCategory.TryGetValue (filteringParameters, out statisticsDictionary))
		{
			statisticsDictionary = new Dictionary<StatisticParameter, RequestResult<StatisticData>> ();
			sessionStatisticsByCategory.Add (filteringParameters, statisticsDictionary);

			for (int i = 0; i < statisticParameters.Length; i++)
			{
				if (CheckStatisticParameter (filteringParameters.StatisticFeedback, statisticParameters [i]))
				{
					statisticsDictionary [statisticParameters [i]] = RequestResult<StatisticData>.CreatePending ();
					pendingStatisticParameters.Add (statisticParameters [i]);
				}
			}
		} else
		{
			for (int i = 0; i < statisticParameters.Length; i++)
			{
				RequestResult<StatisticData> statisticData;
				// Parameters already pending are skipped, so no second request is in flight for
				// them, while complete or other entries are requested again. Example: asking for A
				// and B when A is pending and B is complete sends only B and resets B to pending.
				if (statisticsDictionary.TryGetValue (statisticParameters [i], out statisticData))
				{
					if (statisticData.IsPending)
						continue;
				} else if (!CheckStatisticParameter (filteringParameters.StatisticFeedback, statisticParameters [i]))
					continue;

				statisticsDictionary [statisticParameters [i]] = RequestResult<StatisticData>.CreatePending ();
				pendingStatisticParameters.Add (statisticParameters [i]);
			}
		}

		// If every parameter was already pending, nothing is sent.
		if (pendingStatisticParameters.Count == 0)
			return;

		statisticParameters = pendingStatisticParameters.ToArray ();

		// The request is one element: optional filter attributes, then child elements for the
		// parameters. Attributes for null filters are left out.
		StringBuilder statesRequestCGI = new StringBuilder ();
		statesRequestCGI.Append('<');
		statesRequestCGI.Append (RenviTor.TYPE_REQ_STAT);

		// Feedback names are written without escaping. Both were checked above to be registered
		// feedback classes.
		if (filteringParameters.SessionFeedback != null)
			statesRequestCGI.AppendFormat (" {0}='{1}'", RenviTor.ATT_FEEDBACK, filteringParameters.SessionFeedback);

		if (filteringParameters.StatisticFeedback != null)
			statesRequestCGI.AppendFormat (" StatisticFeedback='{0}'", filteringParameters.StatisticFeedback);

		if (filteringParameters.TrainingCategoryFilter.TrainingCategory != null)
			statesRequestCGI.AppendFormat (" {0}='{1}'", RenviTor.ATT_SESSION_CATEGORY, SecurityElement.Escape (filteringParameters.TrainingCategoryFilter.TrainingCategory.Name));

		if (filteringParameters.TrainingCategoryFilter.TrainingCategoryItem != null)
			statesRequestCGI.AppendFormat (" {0}='{1}'", RenviTor.ATT_SESSION_SUBCATEGORY, SecurityElement.Escape (filteringParameters.TrainingCategoryFilter.TrainingCategoryItem.Name));

		// Unlike the optional filters, this attribute is always written, as "yes" or "no".
		statesRequestCGI.Append (" IncludeNullFeedbackSessions='");
		statesRequestCGI.Append (filteringParameters.IncludeSessionsWithNullFeedback ? "yes" : "no");
		statesRequestCGI.Append ('\'');

		statesRequestCGI.Append('>');
		AppendStatisticParametersXML (statesRequestCGI, statisticParameters);

		statesRequestCGI.AppendFormat("</{0}>", RenviTor.TYPE_REQ_STAT);

		Send(statesRequestCGI.ToString(), false);
	}

	/// <summary>
	/// Session-type variant: the same caching, pending and send steps as the category overload,
	/// with session type and subtype attributes in place of category ones.
	/// </summary>
	public void RequestStatistics (SessionTypeFilteringParameters filteringParameters, StatisticParameter[] statisticParameters)
	{
		if (statisticParameters.Length == 0)
			return;

		if (filteringParameters.SessionFeedback != null && !HasFeedbackClass (filteringParameters.SessionFeedback))
		{
			Debug.LogError ("Invalid session feedback object");
			return;
		}

		if (filteringParameters.StatisticFeedback != null && !HasFeedbackClass (filteringParameters.StatisticFeedback))
		{
			Debug.LogError ("Invalid statistic feedback object");
			return;
		}

		// A null session type means no type filter, but an empty string is rejected.
		if (filteringParameters.SessionTypeFilter.SessionType != null && filteringParameters.SessionTypeFilter.SessionType == string.Empty)
		{
			Debug.LogError ("Session type is empty");
			return;
		}

		// A subtype is only meaningful under a type, so a subtype without a type is rejected.
		if (filteringParameters.SessionTypeFilter.SessionSubtype != null && filteringParameters.SessionTypeFilter.SessionType == null)
		{
			Debug.LogError ("Session type is missing");
			return;
		}

		Dictionary<StatisticParameter, RequestResult<StatisticData>> statisticsDictionary;
		List<StatisticParameter> pendingStatisticParameters = new List<StatisticParameter> (statisticParameters.Length);

		// Same rule as the category overload: create and mark all parameters on first use,
		// otherwise skip only those still pending.
		if (!sessionStatisticsBySessionType.TryGetValue (filteringParameters, out statisticsDictionary))
		{
			statisticsDictionary = new Dictionary<StatisticParameter, RequestResult<StatisticData>> ();
			sessionStatisticsBySessionType.Add (filteringParameters, statisticsDictionary);

			for (int i = 0; i < statisticParameters.Length; i++)
			{
				if (CheckStatisticParameter (filteringParameters.StatisticFeedback, statisticParameters [i]))
				{
					statisticsDictionary [statisticParameters [i]] = RequestResult<StatisticData>.CreatePending ();
					pendingStatisticParameters.Add (statisticParameters [i]);
				}
			}
		} else
		{
			for (int i = 0; i < statisticParameters.Length; i++)
			{
				RequestResult<StatisticData> statisticData;
				if (statisticsDictionary.TryGetValue (statisticParameters [i], out statisticData))
				{
					if (statisticData.IsPending)
						continue;
				} else if (!CheckStatisticParameter (filteringParameters.StatisticFeedback, statisticParameters [i]))
					continue;

				statisticsDictionary [statisticParameters [i]] = RequestResult<StatisticData>.CreatePending ();
				pendingStatisticParameters.Add (statisticParameters [i]);
			}
		}

		if (pendingStatisticParameters.Count == 0)
			return;

		statisticParameters = pendingStatisticParameters.ToArray ();

		StringBuilder statesRequestCGI = new StringBuilder ();
		statesRequestCGI.Append('<');
		statesRequestCGI.Append (RenviTor.TYPE_REQ_STAT);

		if (filteringParameters.SessionFeedback != null)
			statesRequestCGI.AppendFormat (" {0}='{1}'", RenviTor.ATT_FEEDBACK, filteringParameters.SessionFeedback);

		if (filteringParameters.StatisticFeedback != null)
			statesRequestCGI.AppendFormat (" StatisticFeedback='{0}'", filteringParameters.StatisticFeedback);

		// Type and subtype are escaped because they go inside single-quoted attributes.
		if (filteringParameters.SessionTypeFilter.SessionType != null)
			statesRequestCGI.AppendFormat (" {0}='{1}'", RenviTor.ATT_SESSION_TYPE, SecurityElement.Escape (filteringParameters.SessionTypeFilter.SessionType));

		if (filteringParameters.SessionTypeFilter.SessionSubtype != null)
			statesRequestCGI.AppendFormat (" {0}='{1}'", RenviTor.ATT_SESSION_SUBTYPE, SecurityElement.Escape (filteringParameters.SessionTypeFilter.SessionSubtype));

		statesRequestCGI.Append (" IncludeNullFeedbackSessions='");
		statesRequestCGI.Append (filteringParameters.IncludeSessionsWithNullFeedback ? "yes" : "no");
		statesRequestCGI.Append ('\'');

		statesRequestCGI.Append('>');
		AppendStatisticParametersXML (statesRequestCGI, statisticParameters);

		statesRequestCGI.AppendFormat("</{0}>", RenviTor.TYPE_REQ_STAT);

		Send(statesRequestCGI.ToString(), false);
	}

	/// <summary>
	/// Complex variant: the filter is a set of items and categories sent as child elements rather
	/// than attributes.
	/// </summary>
	public void RequestStatistics (TrainingCategoryComplexFilteringParameters filteringParameters, StatisticParameter[] statisticParameters)
	{
		if (statisticParameters.Length == 0)
			return;

		if (filteringParameters.SessionFeedback != null && !HasFeedbackClass (filteringParameters.SessionFeedback))
		{
			Debug.LogError ("Invalid session feedback object");
			return;
		}

		if (filteringParameters.StatisticFeedback != null && !HasFeedbackClass (filteringParameters.StatisticFeedback))
		{
			Debug.LogError ("Invalid statistic feedback object");
			return;
		}

		// Every item must be non-null, belong to one of this client's categories and be listed in
		// that category. The first failure aborts the whole request.
		if (filteringParameters.TrainingCategoryItems != null)
		{
			foreach (ITrainingCategoryItem item in filteringParameters.TrainingCategoryItems)
			{
				if (item == null)
				{
					Debug.LogError ("Category item is null");
					return;
				}

				if (!CategoryExists (item.Category))
				{
					Debug.LogError ("Invalid category object");
					return;
				}

				if (!item.Category.ItemExists (item))
				{
					Debug.LogError ("Invalid category item object");
					return;
				}
			}
		}

		// Every category must be non-null and be one of this client's own objects, or nothing is
		// sent.
		if (filteringParameters.TrainingCategories != null)
		{
			foreach (ITrainingCategory category in filteringParameters.TrainingCategories)
			{
				if (category == null)
				{
					Debug.LogError ("Category is null");
					return;
				}

				if (!CategoryExists (category))
				{
					Debug.LogError ("Invalid category object");
					return;
				}
			}
		}

		Dictionary<StatisticParameter, RequestResult<StatisticData>> statisticsDictionary;
		List<StatisticParameter> pendingStatisticParameters = new List<StatisticParameter> (statisticParameters.Length);

		// Same pending rule as the other overloads, applied to the category-complex cache.
		if (!sessionStatisticsByCategoryComplex.TryGetValue (filteringParameters, out statisticsDictionary))
		{
			statisticsDictionary = new Dictionary<StatisticParameter, RequestResult<StatisticData>> ();
			sessionStatisticsByCategoryComplex.Add (filteringParameters, statisticsDictionary);

			for (int i = 0; i < statisticParameters.Length; i++)
			{
				if (CheckStatisticParameter (filteringParameters.StatisticFeedback, statisticParameters [i]))
				{
					statisticsDictionary [statisticParameters [i]] = RequestResult<StatisticData>.CreatePending ();
					pendingStatisticParameters.Add (statisticParameters [i]);
				}
			}
		} else
		{
			for (int i = 0; i < statisticParameters.Length; i++)
			{
				RequestResult<StatisticData> statisticData;
				if (statisticsDictionary.TryGetValue (statisticParameters [i], out statisticData))
				{
					if (statisticData.IsPending)
						continue;
				} else if (!CheckStatisticParameter (filteringParameters.StatisticFeedback, statisticParameters [i]))
					continue;

				statisticsDictionary [statisticParameters [i]] = RequestResult<StatisticData>.CreatePending ();
				pendingStatisticParameters.Add (statisticParameters [i]);
			}
		}

		if (pendingStatisticParameters.Count == 0)
			return;

		statisticParameters = pendingStatisticParameters.ToArray ();

		StringBuilder statesRequestCGI = new StringBuilder ();
		statesRequestCGI.Append('<');
		statesRequestCGI.Append (RenviTor.TYPE_REQ_STAT);

		if (filteringParameters.SessionFeedback != null)
			statesRequestCGI.AppendFormat (" {0}='{1}'", RenviTor.ATT_FEEDBACK, filteringParameters.SessionFeedback);

		if (filteringParameters.StatisticFeedback != null)
			statesRequestCGI.AppendFormat (" StatisticFeedback='{0}'", filteringParameters.StatisticFeedback);

		statesRequestCGI.Append (" IncludeNullFeedbackSessions='");
		statesRequestCGI.Append (filteringParameters.IncludeSessionsWithNullFeedback ? "yes" : "no");
		statesRequestCGI.Append ('\'');

		statesRequestCGI.Append('>');

		// Items, then categories, then statistic parameters are written as children in that order.
		// A null list is passed to the helper unchanged.
		AppendTrainingCategoryComplexFilterXML (statesRequestCGI, filteringParameters.TrainingCategoryItems);
		AppendTrainingCategoryComplexFilterXML (statesRequestCGI, filteringParameters.TrainingCategories);
		AppendStatisticParametersXML (statesRequestCGI, statisticParameters);

		statesRequestCGI.AppendFormat("</{0}>", RenviTor.TYPE_REQ_STAT);

		Send(statesRequestCGI.ToString(), false);
	}

	#endregion
}
