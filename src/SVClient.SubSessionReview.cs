/*
 * Builds XML request and command strings from RenviTor element and attribute names, passes them to
 * Send, and parses XML replies about sub-session review data. Reviews of stored sessions are
 * cached in subSessionReviews under their session file name: GetSubSessionReview creates an entry,
 * the RequestSubSessionReviewData overloads ask the server for data, and ParseSubSessionReviewData
 * fills sub-sessions, measurements and statistics into the cached entry while moving their state
 * counters forward. A reply without a session file name goes instead to
 * ParseCurrentSubSessionReviewData. That method serves the measurements that
 * RequestCurrentSubsessionMeasurement registered in currentSubsessionPendingMeasurements, copying
 * parsed values into each waiting object. The other members set or read server properties, send
 * settings commands only when a value changes, keep the background sound choice in PlayerPrefs,
 * and handle completed videos, single-level launch, user import and export, and screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Xml;

using static Util;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Session;
using TeldeTix.SessionStatistics;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Input;

using UnityEngine;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IServerDisplayManager, ISessionManager
{
	/// <summary>
	/// A null id sends nothing, so the server keeps whatever AudioFileId it had before. Otherwise
	/// the server receives the text that the object's ToString() returns.
	/// </summary>
	public void SVSetServerCurrentAudioFile( object audioFileId )
	{
		// Send the current audio file id - this will allow the executable to sync data with actual audio files
		// used during a sub-session.
		// Note the audioFileId argument's actual type is AudioFileDef - not including Ease in the package to avoid cross-referencing Ease.
		if (audioFileId != null)
		{
			this.SVSetServerProperty("AudioFileId", audioFileId.ToString());
		}
	}

	public void SVSetServerMinimalAudioVolume( float volume )
	{
		// The volume is formatted with float.ToString() under the current culture, and the server
		// receives that text as the MinimalAudioVolume property.
		this.SVSetServerProperty("MinimalAudioVolume", volume.ToString());
	}

	public void SVSetServerMaximalAudioVolume( float volume )
	{
		this.SVSetServerProperty("MaximalAudioVolume", volume.ToString());
	}

	/// <summary>
	/// Sends the measurement id exactly as given, as the AudioVolumeLink property, which links the
	/// server's audio volume to that measurement.
	/// </summary>
	public void SVSetServerAudioVolumeLinkedMeasurement( string measurementID )
	{
		this.SVSetServerProperty("AudioVolumeLink", measurementID);
	}

	public RequestResult<string> SVGetCurrentAudioFileId()
	{
		// Reads the same AudioFileId key that SVSetServerCurrentAudioFile writes, through
		// SVGetProperty.
		return this.SVGetProperty("AudioFileId");
	}

    public RequestResult<string> SVGetWorkingDirectory()
	{
		return this.SVGetProperty("WorkingDirectory");
	}

	public void SVSetDingSoundEnabled( bool isEnabled )
	{
		// Sends bool.ToString(), which gives "True" or "False". The coach-suggestion and main-menu
		// setters further down send "1" or "0" instead.
		this.SVSetServerProperty("DingSoundEnabled", isEnabled.ToString());
	}

	public void SVSetDingSoundLowerBound( int bound )
	{
		// The integer bound is sent as decimal text with int.ToString().
		this.SVSetServerProperty("DingSoundLowerBound", bound.ToString());
	}

    /// <summary>
    /// Returns null unless the summary is Ready and has a non-empty file name. The review is cached
    /// in subSessionReviews under that file name. A second call for the same file returns the
    /// cached object and ignores the SubSessionCount and session given then.
    /// ParseSubSessionReviewData only fills reviews found in this dictionary, so this call has to
    /// happen before the matching reply arrives.
    /// </summary>
    public SubSessionReview GetSubSessionReview(SessionReview.Summary summary, SVSession session)
    {
        AdvancedMutableSubSessionReview result = null;
        if (summary.CurrentState == SessionReview.Summary.State.Ready && summary.FileName != string.Empty)
        {
            if (!subSessionReviews.TryGetValue(summary.FileName, out result))
            {
                result = new AdvancedMutableSubSessionReview(summary.FileName, summary.SubSessionCount, session);
                subSessionReviews.Add(summary.FileName, result);
            }
        }
        return result;
    }

    public void ClearSubSessionReview()
    {
        // Replaces the dictionary rather than clearing it, so reviews already handed out keep
        // their data. Later replies for their files find no entry, and they are logged as unwanted
        // and dropped.
        this.subSessionReviews = new Dictionary<string, AdvancedMutableSubSessionReview>();
    }

    /// <summary>
    /// Each overload builds one self-closing TYPE_REQ element with the request set to
    /// VAL_SUBSESSION_REVIEW_DATA and sends it. The overloads differ only in which filters they
    /// add. This one names the stored session file, one sub-session through ATT_TEXT and one
    /// measurement through ATT_VALUE.
    /// </summary>
    void RequestSubSessionReviewData(string sessionFileName, string subSessionName, string measurementID)
    {
        string request = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SUBSESSION_REVIEW_DATA,
            RenviTor.ATT_FILENAME, sessionFileName,
            RenviTor.ATT_TEXT, subSessionName,
            RenviTor.ATT_VALUE, measurementID
        );
        Send(request);
    }
    /// <summary>
    /// Adds the start index on its own in the ATT_SEMICOLON_SEPARATED_VALUELIST attribute, so a
    /// start index of 3 is sent as '3'.
    /// </summary>
    void RequestSubSessionReviewData(string sessionFileName, string subSessionName, string measurementID, int startIndex)
    {
        string request = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' {9}='{10}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SUBSESSION_REVIEW_DATA,
            RenviTor.ATT_FILENAME, sessionFileName,
            RenviTor.ATT_TEXT, subSessionName,
            RenviTor.ATT_VALUE, measurementID,
            RenviTor.ATT_SEMICOLON_SEPARATED_VALUELIST, startIndex
        );
        Send(request);
    }
    /// <summary>
    /// Here the value list carries two numbers joined by a semicolon, so startIndex 2 and
    /// subSessionCount 5 are sent as '2;5'.
    /// </summary>
    void RequestSubSessionReviewData(string sessionFileName, string subSessionName, string measurementID, int startIndex, int subSessionCount)
    {
        string request = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' {9}='{10};{11}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SUBSESSION_REVIEW_DATA,
            RenviTor.ATT_FILENAME, sessionFileName,
            RenviTor.ATT_TEXT, subSessionName,
            RenviTor.ATT_VALUE, measurementID,
            RenviTor.ATT_SEMICOLON_SEPARATED_VALUELIST, startIndex, subSessionCount
        );
        Send(request);
    }
    /// <summary>
    /// Leaves out the sub-session name and the measurement id, and sends only the file name and the
    /// 'start;count' list, such as '0;4'.
    /// </summary>
    void RequestSubSessionReviewData(string sessionFileName, int startIndex, int subSessionCount)
    {
        string request = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6};{7}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SUBSESSION_REVIEW_DATA,
            RenviTor.ATT_FILENAME, sessionFileName,
            RenviTor.ATT_SEMICOLON_SEPARATED_VALUELIST, startIndex, subSessionCount
        );
        Send(request);
    }
    /// <summary>
    /// Like the previous overload, but filtered to one measurement id through ATT_VALUE, still
    /// without a sub-session name.
    /// </summary>
    void RequestSubSessionReviewDataByMeasurement(string sessionFileName, string measurementID, int startIndex, int subSessionCount)
    {
        string request = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8};{9}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SUBSESSION_REVIEW_DATA,
            RenviTor.ATT_FILENAME, sessionFileName,
            RenviTor.ATT_VALUE, measurementID,
            RenviTor.ATT_SEMICOLON_SEPARATED_VALUELIST, startIndex, subSessionCount
        );
        Send(request);
    }
    /// <summary>
    /// Sends no file name and an empty ';' list. Its only caller is
    /// RequestCurrentSubsessionMeasurement, and the values for that measurement name are matched in
    /// ParseCurrentSubSessionReviewData.
    /// </summary>
    void RequestCurrentSubSessionReviewData(string measurementID)
    {
        string request = string.Format("<{0} {1}='{2}' {3}='{4}' {5}=';' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SUBSESSION_REVIEW_DATA,
            RenviTor.ATT_VALUE, measurementID,
            RenviTor.ATT_SEMICOLON_SEPARATED_VALUELIST
        );
        Send(request);
    }


    /// <summary>
    /// Walks four levels: the root, then sub-session list elements, then measurement list elements,
    /// then statistic data elements. A non-empty file name selects a cached review. A missing or
    /// empty file name hands the whole root to ParseCurrentSubSessionReviewData instead. Nodes that
    /// fail any check are skipped without a log: wrong element kind, missing attribute or
    /// unparsable number.
    /// </summary>
    void ParseSubSessionReviewData(XmlElement rootElement)
    {
        if (rootElement.HasChildNodes)
        {
            
            // Attribute names are RenviTor constants turned into strings with ToString(), the same
            // keys that the request methods write.
            if (rootElement.HasAttribute(RenviTor.ATT_FILENAME.ToString()))
            {
                string sessionFileName = rootElement.GetAttribute(RenviTor.ATT_FILENAME.ToString());
                if (sessionFileName != string.Empty)
                {
                    AdvancedMutableSubSessionReview session;
                    // Only reviews made by GetSubSessionReview, and not dropped by
                    // ClearSubSessionReview since, receive data. Any other file name is logged as
                    // an error and ignored.
                    if (this.subSessionReviews.TryGetValue(sessionFileName, out session))
                    {
                        foreach (XmlNode subSessionNode in rootElement.ChildNodes)
                        {
                            // Children are sorted only by the first character of their name,
                            // compared with TYPE_LIST. Text and comment nodes, whose names begin
                            // with '#', are passed over.
                            if (subSessionNode.Name[0] == RenviTor.TYPE_LIST)
                            {
                                
                                if (subSessionNode.HasChildNodes)
                                {
                                    // A sub-session is taken only when its type is VAL_SUBSESSION
                                    // and the text, StartTime, EndTime and Index attributes are
                                    // all present. Its name comes from ATT_TEXT.
                                    if (subSessionNode.Attributes[RenviTor.ATT_TYPE.ToString()] != null &&
                                        subSessionNode.Attributes[RenviTor.ATT_TYPE.ToString()].Value == RenviTor.VAL_SUBSESSION.ToString() &&
                                        subSessionNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null &&
                                        subSessionNode.Attributes["StartTime"] != null &&
                                        subSessionNode.Attributes["EndTime"] != null &&
                                        subSessionNode.Attributes["Index"] != null)
                                    {
                                        
                                        string subSessionName = subSessionNode.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
                                        string subSessionStartTimeStr = subSessionNode.Attributes["StartTime"].Value;
                                        string subSessionEndTimeStr = subSessionNode.Attributes["EndTime"].Value;
                                        string subSessionIndexStr = subSessionNode.Attributes["Index"].Value;
                                        float subSessionStartTime = 0f;
                                        float subSessionEndTime = 0f;
                                        int subSessionIndex = 0;
                                        // If any one of the two times or the index fails to parse,
                                        // the whole sub-session node is skipped.
                                        if (float.TryParse(subSessionStartTimeStr, out subSessionStartTime) &&
                                            float.TryParse(subSessionEndTimeStr, out subSessionEndTime) &&
                                            int.TryParse(subSessionIndexStr, out subSessionIndex))
                                        {
                                            MutableSubSessionReview.MutableSubSession subSession;
                                            // The review's indexer returns null for an index not
                                            // filled yet. The first reply for an index creates the
                                            // sub-session, and later replies reuse it, so
                                            // measurements and counters add up across replies.
                                            if (session[subSessionIndex] == null)
                                            {
                                                subSession = new MutableSubSessionReview.MutableSubSession(subSessionName);
                                                session.PutSubSession(subSessionIndex, subSession);
                                            }
                                            else
                                            {
                                                subSession = session[subSessionIndex] as MutableSubSessionReview.MutableSubSession;
                                            }
                                            // Times and name are written only while the
                                            // sub-session is None or PendingPartialCompletion.
                                            // After it becomes PartiallyComplete or Complete, the
                                            // first values received are kept.
                                            if (subSession.CurrentState == SubSessionReview.SubSession.State.None ||
                                                subSession.CurrentState == SubSessionReview.SubSession.State.PendingPartialCompletion)
                                            {
                                                subSession.StartTime = subSessionStartTime;
                                                subSession.EndTime = subSessionEndTime;
                                                subSession.Name = subSessionName;
                                            }
                                            // Counts every measurement node in this reply that has
                                            // a non-empty name, whether or not it carries data.
                                            // The total is compared with
                                            // CompletedMeasurementsCount after the loop.
                                            int requiredMeasurementsCount = 0;
                                            foreach (XmlNode measurementNode in subSessionNode.ChildNodes)
                                            {
                                                if (measurementNode.Name[0] == RenviTor.TYPE_LIST &&
                                                    measurementNode.Attributes[RenviTor.ATT_TYPE.ToString()] != null &&
                                                    measurementNode.Attributes[RenviTor.ATT_TYPE.ToString()].Value == RenviTor.VAL_MEASUREMENT.ToString() &&
                                                    measurementNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null)
                                                {
                                                    string measurementName = measurementNode.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
                                                    if (measurementName != string.Empty)
                                                    {
                                                        // Only the measurement named exactly "WDSCL" is a
                                                        // candidate for the skin-conductance scaling further
                                                        // down.
                                                        bool isSCL = (measurementName == "WDSCL");
                                                        MutableSubSessionReview.MutableSubSession.MutableMeasurement measurement;
                                                        // A measurement seen for the first time is created
                                                        // as Existent. One already waiting as Pending
                                                        // becomes PendingExistent, so the check after the
                                                        // loop will not mark it NonExistent.
                                                        if (subSession[measurementName] == null)
                                                        {
                                                            measurement = new MutableSubSessionReview.MutableSubSession.MutableMeasurement(measurementName);
                                                            measurement.CurrentState = SubSessionReview.SubSession.Measurement.State.Existent;
                                                            subSession.AddMeasurement(measurement);
                                                        }
                                                        else
                                                        {
                                                            measurement = subSession[measurementName] as MutableSubSessionReview.MutableSubSession.MutableMeasurement;
                                                            if (measurement.CurrentState == SubSessionReview.SubSession.Measurement.State.Pending)
                                                            {
                                                                measurement.CurrentState = SubSessionReview.SubSession.Measurement.State.PendingExistent;
                                                            }
                                                        }
                                                        requiredMeasurementsCount++;
                                                        // Only a node with children counts as data. The
                                                        // first time a measurement becomes Ready, it raises
                                                        // the sub-session's completed count and the review's
                                                        // counter for that name. A measurement that is
                                                        // already Ready is not counted again when a repeated
                                                        // reply arrives.
                                                        if (measurementNode.HasChildNodes)
                                                        {
                                                            XmlNodeList measurementDataElements = measurementNode.ChildNodes;
                                                            if (measurement.CurrentState != SubSessionReview.SubSession.Measurement.State.Ready)
                                                            {
                                                                measurement.CurrentState = SubSessionReview.SubSession.Measurement.State.Ready;
                                                                subSession.CompletedMeasurementsCount++;
                                                                session.IncrementMeasurementCounter(measurementName);
                                                            }
                                                            foreach(XmlNode measurementStatisticNode in measurementDataElements)
                                                            {
                                                                // Each statistic is a TYPE_DATA element with its
                                                                // name in ATT_TEXT and its number in ATT_VALUE.
                                                                // Names that map to Statistic.Count are unknown, and
                                                                // they are dropped.
                                                                if (measurementStatisticNode.Name[0] == RenviTor.TYPE_DATA &&
                                                                    measurementStatisticNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null &&
                                                                    measurementStatisticNode.Attributes[RenviTor.ATT_VALUE.ToString()] != null)
                                                                {
                                                                    string statisticName = measurementStatisticNode.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
                                                                    string statisticValueStr = measurementStatisticNode.Attributes[RenviTor.ATT_VALUE.ToString()].Value;
                                                                    if (statisticName != string.Empty)
                                                                    {
                                                                        SubSessionReview.SubSession.Measurement.Statistic statistic = GetSubSessionMeasurementStatisticFromString(statisticName);
                                                                        if (statistic != SubSessionReview.SubSession.Measurement.Statistic.Count)
                                                                        {
                                                                            float statisticValue = 0f;
                                                                            if (float.TryParse(statisticValueStr, out statisticValue))
                                                                            {
                                                                                // A WDSCL value v is stored as v ×
                                                                                // SkinConductanceValueMultiplier unless the review
                                                                                // reports that this measurement uses arbitrary
                                                                                // units. Other measurements are stored unchanged.
                                                                                bool measurementUsesArbitraryUnits = session.MeasurementUsesArbitraryUnits(measurementName);
                                                                                if(isSCL && !measurementUsesArbitraryUnits)
                                                                                {
                                                                                    statisticValue *= SkinConductanceValueMultiplier;
                                                                                }
                                                                                measurement[statistic] = statisticValue;
                                                                            }
                                                                            else
                                                                            {
                                                                                // An unparsable value is stored as NaN with a
                                                                                // warning rather than left unset.
                                                                                Debug.LogWarning("Error parsing " + statistic.ToString() + " statistic. Invalid value " + statisticValueStr);
                                                                                measurement[statistic] = float.NaN;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // Change is filled in from End minus Start only when
                                                            // no Change statistic was received. For example,
                                                            // Start 4.0 and End 6.5 give a Change of 2.5.
                                                            // Because this runs after the WDSCL scaling, Change
                                                            // ends up in the same units as the other statistics.
                                                            float change = 0f;
                                                            if (!measurement.TryGetValue(SubSessionReview.SubSession.Measurement.Statistic.Change, out change))
                                                            {
                                                                // Older executables did not send a Change statistic
                                                                float startValue = 0f;
                                                                float endValue = 0f;
                                                                measurement.TryGetValue(SubSessionReview.SubSession.Measurement.Statistic.Start, out startValue);
                                                                measurement.TryGetValue(SubSessionReview.SubSession.Measurement.Statistic.End, out endValue);
                                                                measurement[SubSessionReview.SubSession.Measurement.Statistic.Change] = endValue - startValue;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // After the reply, any measurement of this sub-session
                                            // that is still Pending was not named by the server,
                                            // so it becomes NonExistent. Measurements that are
                                            // PendingExistent, Existent or Ready keep their state.
                                            for (int measurementIndex = 0; measurementIndex < subSession.MeasurementCount; measurementIndex++)
                                            {
                                                MutableSubSessionReview.MutableSubSession.MutableMeasurement measurement = subSession[measurementIndex] as MutableSubSessionReview.MutableSubSession.MutableMeasurement;
                                                if (measurement.CurrentState == SubSessionReview.SubSession.Measurement.State.Pending)
                                                {
                                                    measurement.CurrentState = SubSessionReview.SubSession.Measurement.State.NonExistent;
                                                }
                                            }
                                            // The sub-session is Complete once its
                                            // completed-measurement count reaches the number of
                                            // measurements named in this reply. For example, a
                                            // reply that names 3 measurements, only 2 of which
                                            // carry data, leaves it PartiallyComplete. The first
                                            // time it completes, the review's count goes up, and
                                            // the review becomes Complete when that count reaches
                                            // SubSessionCount.
                                            if (subSession.CompletedMeasurementsCount >= requiredMeasurementsCount)
                                            {
                                                if (subSession.CurrentState != SubSessionReview.SubSession.State.Complete)
                                                {
                                                    subSession.CurrentState = SubSessionReview.SubSession.State.Complete;
                                                    session.CompletedSubSessionsCount++;
                                                    if (session.CompletedSubSessionsCount >= session.SubSessionCount)
                                                    {
                                                        session.CurrentState = AdvancedMutableSubSessionReview.State.Complete;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                subSession.CurrentState = SubSessionReview.SubSession.State.PartiallyComplete;
                                            }
                                            // Runs once for each accepted sub-session node, after
                                            // all of that node's state changes are done.
                                            session.CheckPendingResultSets();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Debug.LogError("Unwanted sub session review data have arrived! Going to ignore them.");
                    }
                }
                else
                {
                    Debug.Log("Invalid session filename. Probably this XML contains subsession review data for the current session being recorded.");
                    // Any reply without a usable file name goes to the current-session parser,
                    // which matches data only against pending measurement requests.
                    ParseCurrentSubSessionReviewData(rootElement);
                }
            }
            else
            {
                Debug.Log("Missing session filename attribute. Probably this XML contains subsession review data for the current session being recorded.");
                ParseCurrentSubSessionReviewData(rootElement);
            }
        }
        else
        {
            Debug.LogError("The review XML document does not have child nodes!");
        }
    }
    /// <summary>
    /// Maps the statistic names used on the wire to the enum. Matching is exact and case-sensitive.
    /// Any other string, including null, returns Statistic.Count, which both parsers treat as
    /// unknown.
    /// </summary>
    public static SubSessionReview.SubSession.Measurement.Statistic GetSubSessionMeasurementStatisticFromString(string statistic)
    {
        SubSessionReview.SubSession.Measurement.Statistic result = SubSessionReview.SubSession.Measurement.Statistic.Count;
        switch(statistic)
        {
            case "Average" :
                result = SubSessionReview.SubSession.Measurement.Statistic.Average;
                break;
            case "Max":
                result = SubSessionReview.SubSession.Measurement.Statistic.Max;
                break;
            case "Min":
                result = SubSessionReview.SubSession.Measurement.Statistic.Min;
                break;
            case "Change":
                result = SubSessionReview.SubSession.Measurement.Statistic.Change;
                break;
            case "Start":
                result = SubSessionReview.SubSession.Measurement.Statistic.Start;
                break;
            case "End":
                result = SubSessionReview.SubSession.Measurement.Statistic.End;
                break;
        }
        return result;
    }

	public void SVExportMultisession()
	{
		// Sends a bare ExportMultisession command. Nothing here waits for a reply.
		string command = string.Format("<{0} {1}='ExportMultisession'  />",
			RenviTor.TYPE_CMD,
			RenviTor.ATT_CMD
			);
		Send(command);
	}

	/// <summary>
	/// Gets the property as bool.
	/// </summary>
	/// <returns>The property as bool.</returns>
	public RequestResult<bool> SVGetPropertyAsBool( string property )
	{
		// Looks up the cached entry for the property. If the property is unknown or its reply is
		// not complete yet, a freshly built default RequestResult<bool> is returned, and callers
		// check it with IsComplete.
		Pair<int, RequestResult<string>> pair;
		var false_result = new RequestResult<bool>();
		if (propertyDictionary.TryGetValue(property, out pair))
		{
			if (pair.Second.IsComplete)
			{
				string str = (string)pair.Second;
				bool result;
				// Text goes through bool.TryParse first, which accepts "True" or "false" in any
				// case. If that fails, any integer above 0 counts as true, so "1" gives true, "0"
				// or "-2" give false, and text that is neither gives false.
				if( !bool.TryParse(str, out result) )
				{
					// Try to parse as int instead. For AVProVideo, which requires all backend comms to contain only ints and no native Bool
					int int_result;
					result = int.TryParse(str, out int_result) && int_result > 0;
				}
				// The parsed bool becomes a completed result through RequestResult's explicit
				// conversion.
				return (RequestResult<bool>)result;
			}
		}
		return false_result;
	}

    public bool BVPAvailable
    {
        get
        {
            // True only when the BVPAvailable property has arrived and reads as true. The empty
            // private setter ignores any assignment.
            RequestResult<bool> bvpAv = SVGetPropertyAsBool("BVPAvailable");
            return bvpAv.IsComplete && (bool)bvpAv;
        }
        private set
        {
        }
    }

    public bool SCLAvailable
    {
        get
        {
            // Same rule for SCLAvailable: if the reply is missing or incomplete, the result is
            // false.
            RequestResult<bool> sclAv = SVGetPropertyAsBool("SCLAvailable");
            return sclAv.IsComplete && (bool)sclAv;
        }
        private set
        {
        }
    }

    public void SVRequestSuggestion()
    {
        // Sends a bare GetSuggestion command. Nothing here waits for a reply.
        string command = string.Format("<{0} {1}='GetSuggestion' />",
            RenviTor.TYPE_CMD,
            RenviTor.ATT_CMD
        );
        Send(command);
    }

    public bool CoachSuggestionsEnabled
    {
        get
        {
            return this.coachSuggestionsEnabled;
        }
        set
        {
            // The getter returns only the local copy. The setter sends SetCoachSuggestionsEnabled
            // with "1" or "0", and only when the value actually changes, so assigning the same
            // value twice sends one command.
            if (this.coachSuggestionsEnabled != value)
            {
                this.coachSuggestionsEnabled = value;
                string command = string.Format("<{0} {1}='SetCoachSuggestionsEnabled' {2}='{3}' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_CMD,
                    RenviTor.ATT_VALUE,
                    this.coachSuggestionsEnabled ? "1" : "0"
                );
                Send(command);
            }
        }
    }

    public bool AlwaysUnlockMainMenu
    {
        get
        {
            return this.alwaysUnlockMainMenu;
        }
        set
        {
            // Follows the same rule as CoachSuggestionsEnabled: the local field changes first, and
            // a command goes out only on a real change.
            if (this.alwaysUnlockMainMenu != value)
            {
                this.alwaysUnlockMainMenu = value;
                string command = string.Format("<{0} {1}='SetAlwaysUnlockMainMenu' {2}='{3}' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_CMD,
                    RenviTor.ATT_VALUE,
                    this.alwaysUnlockMainMenu ? "1" : "0"
                );
                Send(command);
            }
        }
    }

	public BackgroundSoundType BackgroundSound
	{
		get
		{
			// With no stored key, type 0 is returned. A stored value of 14 or more is replaced:
			// the setter writes Off, which also saves PlayerPrefs and sends a command to the
			// server. The getter itself then returns the value 0. For example, a stored 15 makes
			// this getter return (BackgroundSoundType)0.
			int soundType = 0;
			if (PlayerPrefs.HasKey("BackgroundSoundType"))
			{
				soundType = PlayerPrefs.GetInt("BackgroundSoundType", soundType);
				if (soundType >= 14)
				{
					soundType = 0;
					this.BackgroundSound = BackgroundSoundType.Off;
				}
			}
			backgroundSound = (BackgroundSoundType)soundType;
			return this.backgroundSound;
		}

		set
		{
			// Every assignment, even of the current value, saves to PlayerPrefs and asks the
			// server to switch to that sound and start playing it.
			int soundType = (int)value;
			PlayerPrefs.SetInt("BackgroundSoundType", soundType);
			PlayerPrefs.Save();
			this.SVSetBackgroundSoundType(soundType, true);
		}
	}

    void SVSetBackgroundSoundType(int value, bool startPlaying)
    {
        // Does nothing while mAdvancedGraphing is set. Otherwise it sends the type number, with
        // ATT_VALUE_2 set to "1" to start playback or "0" to not start it.
        if( !mAdvancedGraphing )
        {
            string command = string.Format("<{0} {1}='SetBackgroundSoundType' {2}='{3}' {4}='{5}'/>",
                RenviTor.TYPE_CMD,
                RenviTor.ATT_CMD,
                RenviTor.ATT_VALUE,
                value.ToString(),
                RenviTor.ATT_VALUE_2,
                startPlaying ? "1" : "0"
            );
            Send(command);
        }
    }

	public void SVStopBackgroundSound()
	{
		// Also suppressed while mAdvancedGraphing is set, so stopping and setting background sound
		// are both skipped in that mode.
		if( !mAdvancedGraphing )
		{
			string command = string.Format( "<{0} {1}='StopBackgroundSound' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD );
			Send( command );
		}
	}

	/// <summary>
	/// Gets the completed videos list.
	/// </summary>
	/// <returns>The completed videos list.</returns>
	public ArrayList GetCompletedVideosList()
	{
		// Returns the list instance itself, not a copy. ParseCompletedVideosList clears and
		// refills this same instance, so a caller holding it sees later replies.
		return completedVideosArray;
	}

	void ParseCompletedVideosList( XmlElement rootElement )
	{
		// Clearing first means that a reply with no valid children leaves the list empty. A child
		// becomes a VideoItem only when both its session type and subtype attributes are present
		// and non-empty.
		completedVideosArray.Clear();

		foreach( XmlNode subsession in rootElement.ChildNodes )
		{
			if (subsession.Attributes[RenviTor.ATT_SESSION_TYPE.ToString()] != null)
			{
				string category = subsession.Attributes[RenviTor.ATT_SESSION_TYPE.ToString()].Value;
                if (category != string.Empty) {
                    string subCategory = "";
                    if ( subsession.Attributes[RenviTor.ATT_SESSION_SUBTYPE.ToString()] != null) {
                        subCategory = subsession.Attributes[RenviTor.ATT_SESSION_SUBTYPE.ToString()].Value;
                        if (subCategory != string.Empty)
                        {
                            VideoItem item = new VideoItem();
                            item.SessionType = category;
                            item.SessionSubType = subCategory;
                            completedVideosArray.Add(item);
                        }
                    }
                }
			}
		}
	}

	/// <summary>
	/// Requests the completed videos.
	/// </summary>
	public void SVRequestCompletedVideos()
	{
		// Resets the flag that IsCompletedVideosRequested returns before asking for the Ease
		// display's CompletedVideos property.
		completedVideosAreRequested = false;

		string completedVideos = string.Format(
			"<{0} {1}='GetProperty' {2}='Ease' {3}='CompletedVideos'/>",
			RenviTor.TYPE_REQ,
			RenviTor.ATT_REQ,
			RenviTor.ATT_DISPLAY,
			RenviTor.ATT_VALUE
		);		

		Send(completedVideos);
	}

	public bool IsCompletedVideosRequested()
	{
		return completedVideosAreRequested;
	}

	public void SVStartVideo( string category, string subCategory )
	{
		// Runs first so that, when a process id is stored, that process is permitted by the
		// Windows foreground-window rules to bring its window to the front. Then a PlayVideo
		// command of type SRTS carries the category and subcategory.
		AllowSetForegroundWindow();

		string command = string.Format(
			"<{0} {1}='SRTS' {2}='PlayVideo' {3}='{4}' {5}='{6}'/>",
			RenviTor.TYPE_CMD, RenviTor.ATT_TYPE,
			RenviTor.ATT_CMD,
			RenviTor.ATT_SESSION_TYPE, category,
			RenviTor.ATT_SESSION_SUBTYPE, subCategory
		);

		Send( command );
	}

	public void AllowSetForegroundWindow()
	{
		// Skipped unless a positive process id is stored. The Win32 call returns 0 on failure, in
		// which case GetLastError is logged as well.
		if( processIDToAllowSetForegroundWindow > 0 )
		{
			Debug.Log("Allowing SetForegroundWindow for the process with ID of " + this.processIDToAllowSetForegroundWindow);
			int bResult = Win32.AllowSetForegroundWindow(this.processIDToAllowSetForegroundWindow);
			Debug.Log("Allowing SetForegroundWindow for the process with ID of " + this.processIDToAllowSetForegroundWindow + (bResult == 0 ? " failed" : " succeeded"));
			if (bResult == 0) {
				Debug.Log("Error code = " + Win32.GetLastError());
			}
		}
	}

	public bool IsSimulation
	{
		get
		{
			// True only when the device name is exactly "Simulated Measurements". The private
			// setter ignores any assignment.
			return this.mDevice == "Simulated Measurements";
		}

		private set
		{
		}
	}

	public string UserSessionsDirectoryPath
	{
		get
		{
			// Returns the stored path field. The private setter is empty and ignores any
			// assignment, as it does for RootDataDirectoryPath below.
			return this.userSessionsDirectoryPath;
		}

		private set
		{
		}
	}

	public string RootDataDirectoryPath
	{
		get
		{
			return rootDataDirectoryPath;
		}

		private set
		{
		}
	}

	void TryOpenSingleLevel(bool ignoreCurrentUser = false)
	{
		// Acts only in SingleLevel run mode while the "Connect" scene is loaded. Unless
		// ignoreCurrentUser is true, it also waits until a user is selected and that user's data
		// is loaded.
		if( this.runMode == RunMode.SingleLevel && Application.loadedLevelName == "Connect" )
		{
			if( ( ignoreCurrentUser || (ActiveUser.instance.GetIsUserSelected() && ActiveUser.instance.DataLoaded)) )
			{
				if( this.singleLevelToLoad != string.Empty )
				{
					// Only two level names are handled, SpoonBending and Breathing, and any other
					// name does nothing. Each one turns off audio recording, sets its own coach
					// page, marks the user as coming from the main menu and opens the single-level
					// coach section.
					if( this.singleLevelToLoad == "SpoonBending" )
					{
						CurrentSessionAudioMode = SessionAudioMode.NeverRecordAudio;

						ActiveUser.instance.SetCoachPage(23);

						ActiveUser.instance.SetDirectedFromMMenu(true);
						Nav.instance.OpenSection(Nav.Section.SingleLevelCoach);
					}
					else if (this.singleLevelToLoad == "Breathing")
					{
						CurrentSessionAudioMode = SessionAudioMode.NeverRecordAudio;

						ActiveUser.instance.SetCoachPage(20);

						ActiveUser.instance.SetDirectedFromMMenu(true);
						Nav.instance.OpenSection(Nav.Section.SingleLevelCoach);
					}
				}
			}
		}
	}

	void SVCompleteSingleLevel( string levelName )
	{
		// Reports a finished level to the server as a TYPE_STATUS element carrying
		// VAL_COMPLETE_LEVEL and the level name.
		string command = string.Format("<{0} {1}='{2}' {3}='{4}' />",
		                       RenviTor.TYPE_STATUS,
		                       RenviTor.ATT_STATUS,
		                       RenviTor.VAL_COMPLETE_LEVEL,
		                       RenviTor.ATT_VALUE,
		                       levelName
		                       );
		Send(command);
	}

	public void SVCompleteSingleLevel()
	{
		// The public form uses the level stored in singleLevelToLoad and sends nothing when that
		// is empty.
		if( this.singleLevelToLoad != string.Empty )
		{
			SVCompleteSingleLevel( this.singleLevelToLoad );
		}

	}

    public SubSessionReview.SubSession.Measurement RequestCurrentSubsessionMeasurement(string measurementID)
    {
        // Returns a Pending measurement at once, and it is filled later. Callers asking for the
        // same id while a request is outstanding share one server request. Only the first caller
        // for an id creates the list and sends RequestCurrentSubSessionReviewData, and later
        // callers are appended to the list. Once data arrives, the entry is removed, so the next
        // call sends a fresh request.
        MutableSubSessionReview.MutableSubSession.MutableMeasurement result = new MutableSubSessionReview.MutableSubSession.MutableMeasurement(measurementID);
        result.CurrentState = SubSessionReview.SubSession.Measurement.State.Pending;

        List<MutableSubSessionReview.MutableSubSession.MutableMeasurement> pendingMeasurements;
        if(currentSubsessionPendingMeasurements.TryGetValue(measurementID, out pendingMeasurements))
        {
            pendingMeasurements.Add(result);
        }
        else
        {
            pendingMeasurements = new List<MutableSubSessionReview.MutableSubSession.MutableMeasurement>();
            pendingMeasurements.Add(result);
            currentSubsessionPendingMeasurements.Add(measurementID, pendingMeasurements);
            RequestCurrentSubSessionReviewData(measurementID);
        }

        return result;
    }

    /// <summary>
    /// Uses the same XML shape as the stored-session parser, but nothing is cached per sub-session.
    /// The times and index are parsed only as a filter and are never stored. For each measurement
    /// with data and waiting callers, a new measurement is built and filled, then copied into every
    /// pending object.
    /// </summary>
    void ParseCurrentSubSessionReviewData(XmlElement rootElement)
    {
        if (rootElement.HasChildNodes)
        {
            foreach (XmlNode subSessionNode in rootElement.ChildNodes)
            {
                if (subSessionNode.Name[0] == RenviTor.TYPE_LIST)
                {
                    if (subSessionNode.HasChildNodes)
                    {
                        if (subSessionNode.Attributes[RenviTor.ATT_TYPE.ToString()] != null &&
                            subSessionNode.Attributes[RenviTor.ATT_TYPE.ToString()].Value == RenviTor.VAL_SUBSESSION.ToString() &&
                            subSessionNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null &&
                            subSessionNode.Attributes["StartTime"] != null &&
                            subSessionNode.Attributes["EndTime"] != null &&
                            subSessionNode.Attributes["Index"] != null)
                        {
                            string subSessionStartTimeStr = subSessionNode.Attributes["StartTime"].Value;
                            string subSessionEndTimeStr = subSessionNode.Attributes["EndTime"].Value;
                            string subSessionIndexStr = subSessionNode.Attributes["Index"].Value;
                            float subSessionStartTime = 0f;
                            float subSessionEndTime = 0f;
                            int subSessionIndex = 0;
                            if (float.TryParse(subSessionStartTimeStr, out subSessionStartTime) &&
                                float.TryParse(subSessionEndTimeStr, out subSessionEndTime) &&
                                int.TryParse(subSessionIndexStr, out subSessionIndex))
                            {
                                foreach (XmlNode measurementNode in subSessionNode.ChildNodes)
                                {
                                    if (measurementNode.Name[0] == RenviTor.TYPE_LIST &&
                                        measurementNode.Attributes[RenviTor.ATT_TYPE.ToString()] != null &&
                                        measurementNode.Attributes[RenviTor.ATT_TYPE.ToString()].Value == RenviTor.VAL_MEASUREMENT.ToString() &&
                                        measurementNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null)
                                    {
                                        string measurementName = measurementNode.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
                                        if (measurementName != string.Empty)
                                        {
                                            bool isSCL = (measurementName == "WDSCL");
                                            List<MutableSubSessionReview.MutableSubSession.MutableMeasurement> pendingMeasurementList;
                                            // A measurement that nobody waits for is ignored, and
                                            // so is one without child data. In the second case its
                                            // waiting callers stay Pending until a later reply
                                            // carries data for that name.
                                            if (this.currentSubsessionPendingMeasurements.TryGetValue(measurementName, out pendingMeasurementList) &&
                                                measurementNode.HasChildNodes)
                                            {
                                                MutableSubSessionReview.MutableSubSession.MutableMeasurement measurement = new MutableSubSessionReview.MutableSubSession.MutableMeasurement(measurementName);
                                                measurement.CurrentState = SubSessionReview.SubSession.Measurement.State.PendingExistent;
                                                foreach (XmlNode measurementStatisticNode in measurementNode.ChildNodes)
                                                {
                                                    if (measurementStatisticNode.Name[0] == RenviTor.TYPE_DATA &&
                                                        measurementStatisticNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null &&
                                                        measurementStatisticNode.Attributes[RenviTor.ATT_VALUE.ToString()] != null)
                                                    {
                                                        string statisticName = measurementStatisticNode.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
                                                        string statisticValueStr = measurementStatisticNode.Attributes[RenviTor.ATT_VALUE.ToString()].Value;
                                                        if (statisticName != string.Empty)
                                                        {
                                                            SubSessionReview.SubSession.Measurement.Statistic statistic = GetSubSessionMeasurementStatisticFromString(statisticName);
                                                            if (statistic != SubSessionReview.SubSession.Measurement.Statistic.Count)
                                                            {
                                                                float statisticValue = 0f;
                                                                if (float.TryParse(statisticValueStr, out statisticValue))
                                                                {
                                                                    // Unlike the stored-session parser, scaling here
                                                                    // depends on the global RawSCLUnits: WDSCL values
                                                                    // are multiplied only when it is Microsiemens.
                                                                    // Unparsable values are skipped without a warning
                                                                    // and without storing NaN.
                                                                    if (isSCL && SVClient.RawSCLUnits == SVClient.SCLUnits.Microsiemens)
                                                                    {
                                                                        statisticValue *= SkinConductanceValueMultiplier;
                                                                    }
                                                                    
                                                                    measurement[statistic] = statisticValue;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                float change = 0f;
                                                // Derives a missing Change from End minus Start, the
                                                // same way as for stored sessions.
                                                if (!measurement.TryGetValue(SubSessionReview.SubSession.Measurement.Statistic.Change, out change))
                                                {
                                                    // Older executables did not send a Change statistic
                                                    float startValue = 0f;
                                                    float endValue = 0f;
                                                    measurement.TryGetValue(SubSessionReview.SubSession.Measurement.Statistic.Start, out startValue);
                                                    measurement.TryGetValue(SubSessionReview.SubSession.Measurement.Statistic.End, out endValue);
                                                    measurement[SubSessionReview.SubSession.Measurement.Statistic.Change] = endValue - startValue;
                                                }
                                                measurement.CurrentState = SubSessionReview.SubSession.Measurement.State.Ready;
                                                for(int listIndex = 0; listIndex < pendingMeasurementList.Count; listIndex++)
                                                {
                                                    // CopyFrom gives each waiting caller the parsed
                                                    // values and the Ready state. Removing the entry
                                                    // afterwards means a duplicate measurement node
                                                    // later in the same reply finds no waiters.
                                                    pendingMeasurementList[listIndex].CopyFrom(measurement);
                                                }
                                                currentSubsessionPendingMeasurements.Remove(measurementName);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            Debug.LogError("The review XML document does not have child nodes!");
        }
    }

    public void RequestUserImportList()
    {
        // Allows only one request at a time: while userImportList is pending, repeated calls do
        // nothing. The field is replaced by a pending result before the request is sent.
        if (!userImportList.IsPending)
        {
            userImportList = RequestResult<List<string>>.CreatePending();

            Send(string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_USERIMPORTLIST));
        }
    }

    public RequestResult<string[]> GetUserImportList()
    {
        // Returns a default result until the list is complete. After that it returns a new array
        // built with List.ToArray, wrapped by RequestResult's conversion.
        RequestResult<string[]> result = new RequestResult<string[]>();
        if (userImportList.IsComplete)
        {
            result = (RequestResult<string[]>)((List<string>)userImportList).ToArray();
        }
        return (result);
    }

    public void SVExportUser(string userName)
    {
        if (!string.IsNullOrEmpty(userName))
        {
            // The user name is escaped with SecurityElement.Escape before it goes into the
            // attribute. A null or empty name only logs an error and sends nothing.
            string command = string.Format("<{0} {1}='Export' {2}='User' {3}='{4}' />",
                RenviTor.TYPE_CMD,
                RenviTor.ATT_CMD,
                RenviTor.ATT_TYPE,
                RenviTor.ATT_USERNAME,
                SecurityElement.Escape(userName)
                );
            Send(command);
        }
        else
        {
            Debug.LogError("Can not export user - missing username!");
        }
    }

    public void SVImportUser(string userName)
    {
        if (!string.IsNullOrEmpty(userName))
        {
            // Mirrors SVExportUser but with the Import command: the escaped name is sent, and a
            // missing name is logged.
            string command = string.Format("<{0} {1}='Import' {2}='User' {3}='{4}' />",
                RenviTor.TYPE_CMD,
                RenviTor.ATT_CMD,
                RenviTor.ATT_TYPE,
                RenviTor.ATT_USERNAME,
                SecurityElement.Escape(userName)
                );
            Send(command);
        }
        else
        {
            Debug.LogError("Can not import user - missing username!");
        }
    }

    public bool SVSaveScreenshot(byte[] screenshotData, string fileExt)
    {
        bool result = false;
        if (screenshotData != null)
        {
            // Encodes the bytes as Base64 with no line breaks. An empty array encodes to an empty
            // string, so both null and empty data return false and log an error.
            string screenshotDataStr = Convert.ToBase64String(screenshotData, Base64FormattingOptions.None);
            if (!String.IsNullOrEmpty(screenshotDataStr))
            {
                result = true;
                screenshotDataStr = string.Format("<{0} {1}='SaveScreenshot' {2}='{3}' {4}='{5}' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_CMD,
                    RenviTor.ATT_VALUE,
                    screenshotDataStr,
                    RenviTor.ATT_VALUE_2,
                    fileExt
                    );
                // Sends the Base64 text in ATT_VALUE and the file extension in ATT_VALUE_2,
                // passing false as Send's second argument, unlike the other calls here.
                Send(screenshotDataStr, false);
            }
        }
        if (!result)
        {
            Debug.LogError("Nothing to send - no screenshot data");
        }
        return (result);
    }
}
