/*
 * Exchanges XML with a server for session recording, session review playback, user management,
 * device and license status, and questionnaire results. Outgoing methods build one self-closing
 * XML element with string.Format, escape user-supplied names and text with SecurityElement.Escape,
 * and pass the string to Send. Incoming parse methods take a root element and update shared fields
 * such as userList, sessions, summaries, mStatus, mDevice and sessionPlayback, or push data into
 * ActiveUser, TestData, SessionReview and StatusAlert. GetUserListChanged and IsSessionParsed
 * clear their flag when they read it, so a polling caller sees each change once. Review playback
 * expects Begin before SetPauseRequestCount, Pause, Resume, SetCurrentTime and End.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.IO;
using UnityEngine;
using TeldeTix;
using TeldeTix.Input;
using TeldeTix.Session;
using TeldeTix.SessionStatistics;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Activation;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IDeviceManager, IBreathPacer, IFeedbackClassRegistry, IProductActivationManager, IFeedbackActivationManager, ISessionManager, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IKeyboardMonitor, IDisplayControlSignalsReceiver, ISessionStatisticProvider, IServerDisplayManager {
    /// <summary>
    /// Handles one review playback command element. It returns false when the element is not an
    /// AdvancedGraphingSessionReview element, has no command attribute or has an unknown command.
    /// It returns true for every known command, including ones it rejects and only logs, so true
    /// means the message was consumed rather than that it succeeded.
    /// </summary>
    private bool TryParseAdvancedGraphingSessionReviewCommand(XmlElement rootElement)
    {
        XmlAttribute typeAttr = rootElement.Attributes[RenviTor.ATT_TYPE.ToString()];
        if (typeAttr == null || typeAttr.Value != "AdvancedGraphingSessionReview")
            return false;

        // Past this point the element is known to be a review command, yet a missing command
        // attribute still returns false, the same as a non-matching type.
        XmlAttribute cmdAttr = rootElement.Attributes[RenviTor.ATT_CMD.ToString()];
        if (cmdAttr == null)
        {
            Debug.LogError("ATT_CMD attribute not found");
            return false;
        }

        string cmd = cmdAttr.Value;

        if (cmd == "Begin")
        {
            // A Begin with a missing or empty file name is logged and dropped, and the current
            // playback state is left as it was.
            XmlAttribute fileNameAttr = rootElement.Attributes[RenviTor.ATT_FILENAME.ToString()];
            if (fileNameAttr == null)
            {
                Debug.LogError("ATT_FILENAME attribute not found");
                return true;
            }
            if (String.IsNullOrEmpty(fileNameAttr.Value))
            {
                Debug.LogError("ATT_FILENAME attribute value is empty");
                return true;
            }
            string actualFileName;
            try
            {
                // Only the bare file name is compared against the request, so "C:\data\s1.xml" and
                // "s1.xml" match. Any exception from Path.GetFileName is logged and the Begin is
                // dropped.
                actualFileName = Path.GetFileName(fileNameAttr.Value);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                return true;
            }
            // When a review was requested through sessionPlayback, the server's file name must
            // match the requested one, ignoring case ("A.xml" matches "a.XML"). A mismatch is
            // logged and returns without creating a control.
            if (!String.IsNullOrEmpty(this.sessionPlayback.requestedSessionFileName))
            {
                string requestedFileName;
                try
                {
                    requestedFileName = Path.GetFileName(this.sessionPlayback.requestedSessionFileName);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    // If the stored request cannot be reduced to a file name, the raw string is
                    // compared instead, so a request that already holds a bare name still matches.
                    requestedFileName = this.sessionPlayback.requestedSessionFileName;
                }
                // A control still alive from an earlier Begin is disposed and its file names are
                // cleared before the name check. On a mismatch no playback is left active.
                if (this.sessionPlayback.controlInstance != null)
                {
                    Debug.LogError("Internal error 2: " + this.sessionPlayback.actualSessionFileName + ", " + fileNameAttr.Value + ", " + requestedFileName);
                    this.sessionPlayback.controlInstance.Dispose();
                    this.sessionPlayback.controlInstance = null;
                    this.sessionPlayback.actualSessionFileName = null;
                    this.sessionPlayback.playbackDataFileName = null;
                    if (!String.Equals(requestedFileName, actualFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.LogError("Expected session file name is " + requestedFileName + ", meanwhile the server sent " + actualFileName);
                        return true;
                    }
                }
                else if (!String.Equals(requestedFileName, actualFileName, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError("Expected session file name is " + requestedFileName + ", meanwhile the server sent " + actualFileName);
                    return true;
                }
            }
            else if (this.sessionPlayback.controlInstance != null)
            {
                // There is no pending request but an old control exists. It is disposed here, and
                // the field is overwritten by the new control below.
                Debug.LogError("Internal error 1: " + this.sessionPlayback.actualSessionFileName + ", " + fileNameAttr.Value);
                this.sessionPlayback.controlInstance.Dispose();
            }
            // The data file name comes from an attribute named after ATT_FILENAME with "2"
            // appended. If that attribute is missing or empty, it defaults to the session file
            // name plus ".pb", so "s1.xml" gives "s1.xml.pb".
            XmlAttribute playbackDataFileNameAttr = rootElement.Attributes[RenviTor.ATT_FILENAME.ToString() + "2"];
            if (playbackDataFileNameAttr != null)
            {
                if (!String.IsNullOrEmpty(playbackDataFileNameAttr.Value))
                    this.sessionPlayback.playbackDataFileName = playbackDataFileNameAttr.Value;
                else
                    this.sessionPlayback.playbackDataFileName = fileNameAttr.Value + ".pb";
            }
            else
            {
                this.sessionPlayback.playbackDataFileName = fileNameAttr.Value + ".pb";
            }
            // The request is consumed here. invokeReceivers arms a one-time notification that
            // fires on the first later command that finds the control ready.
            this.sessionPlayback.actualSessionFileName = fileNameAttr.Value;
            this.sessionPlayback.requestedSessionFileName = null;
            this.sessionPlayback.controlInstance = new SessionPlaybackControlImpl();
            this.sessionPlayback.invokeReceivers = true;
        }
        else if (cmd == "SetPauseRequestCount")
        {
            if (this.sessionPlayback.controlInstance == null)
            {
                Debug.LogError("Unexpected command SetPauseRequestCount: advanced graphing session review not started");
                return true;
            }
            // The pause counters are read from the whole attribute collection. They can make the
            // control ready, which allows the notification below.
            this.sessionPlayback.controlInstance.ParsePauseRequestCounters(rootElement.Attributes);
            // One-time notification per Begin. The flag is cleared first so it cannot fire again.
            // If a start/end callback is registered, it is called once with both file names and
            // then cleared. The start time becomes the playback position and the end time is sent
            // back to the server. Only then are OnSessionPlaybackControlSet and the receivers
            // invoked with the file names and control.
            if (this.sessionPlayback.controlInstance.IsReady && this.sessionPlayback.invokeReceivers)
            {
                this.sessionPlayback.invokeReceivers = false;
                if (this.sessionPlayback.getSessionStartEndTime != null)
                {
                    float sessionStart;
                    float sessionEnd;
                    this.sessionPlayback.getSessionStartEndTime(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, out sessionStart, out sessionEnd);
                    // The callback is dropped after one use, so a later notification does not
                    // reset the playback position to the session start.
                    this.sessionPlayback.getSessionStartEndTime = null;
                    this.sessionPlayback.controlInstance.PlaybackPosition = sessionStart;
                    this.SendAdvancedGraphingSessionReviewEndTime(sessionEnd);
                }
                this.OnSessionPlaybackControlSet();
                if (this.SessionPlaybackControlReceivers != null)
                    this.SessionPlaybackControlReceivers(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, this.sessionPlayback.controlInstance);
            }
        }
        else if (cmd == "Pause")
        {
            if (this.sessionPlayback.controlInstance == null)
            {
                Debug.LogError("Unexpected command Pause: advanced graphing session review not started");
                return true;
            }
            // Pause only flips the control's paused state. It can still trigger the pending
            // one-time notification if the control has become ready.
            this.sessionPlayback.controlInstance.IsPlaybackPaused = true;
            // This is the same one-time notification as for SetPauseRequestCount, so whichever
            // command first finds the control ready delivers it.
            if (this.sessionPlayback.controlInstance.IsReady && this.sessionPlayback.invokeReceivers)
            {
                this.sessionPlayback.invokeReceivers = false;
                if (this.sessionPlayback.getSessionStartEndTime != null)
                {
                    float sessionStart;
                    float sessionEnd;
                    this.sessionPlayback.getSessionStartEndTime(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, out sessionStart, out sessionEnd);
                    this.sessionPlayback.getSessionStartEndTime = null;
                    this.sessionPlayback.controlInstance.PlaybackPosition = sessionStart;
                    this.SendAdvancedGraphingSessionReviewEndTime(sessionEnd);
                }
                this.OnSessionPlaybackControlSet();
                if (this.SessionPlaybackControlReceivers != null)
                    this.SessionPlaybackControlReceivers(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, this.sessionPlayback.controlInstance);
            }
        }
        else if (cmd == "Resume")
        {
            if (this.sessionPlayback.controlInstance == null)
            {
                Debug.LogError("Unexpected command Resume: advanced graphing session review not started");
                return true;
            }
            this.sessionPlayback.controlInstance.IsPlaybackPaused = false;
            // This is the same one-time notification as for SetPauseRequestCount.
            if (this.sessionPlayback.controlInstance.IsReady && this.sessionPlayback.invokeReceivers)
            {
                this.sessionPlayback.invokeReceivers = false;
                if (this.sessionPlayback.getSessionStartEndTime != null)
                {
                    float sessionStart;
                    float sessionEnd;
                    this.sessionPlayback.getSessionStartEndTime(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, out sessionStart, out sessionEnd);
                    this.sessionPlayback.getSessionStartEndTime = null;
                    this.sessionPlayback.controlInstance.PlaybackPosition = sessionStart;
                    this.SendAdvancedGraphingSessionReviewEndTime(sessionEnd);
                }
                this.OnSessionPlaybackControlSet();
                if (this.SessionPlaybackControlReceivers != null)
                    this.SessionPlaybackControlReceivers(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, this.sessionPlayback.controlInstance);
            }
        }
        else if (cmd == "SetCurrentTime")
        {
            if (this.sessionPlayback.controlInstance == null)
            {
                Debug.LogError("Unexpected command SetCurrentTime: advanced graphing session review not started");
                return true;
            }
            XmlAttribute timeAttr = rootElement.Attributes[RenviTor.ATT_TIME.ToString()];
            if (timeAttr == null)
            {
                Debug.LogError("ATT_TIME attribute not found");
                return true;
            }
            if (String.IsNullOrEmpty(timeAttr.Value))
            {
                Debug.LogError("ATT_TIME attribute value is empty");
                return true;
            }
            int timeMillisec;
            // The time must be a whole number of milliseconds. Text such as "2.5" fails to parse
            // and the command is dropped.
            if (!Int32.TryParse(timeAttr.Value, out timeMillisec))
            {
                Debug.LogError("Error parsing ATT_TIME attribute value " + timeAttr.Value);
                return true;
            }
            // Milliseconds are converted to seconds, so "2500" becomes 2.5f.
            this.sessionPlayback.controlInstance.SetPlaybackPosition(timeMillisec / 1000.0f, false);
            // This is the same one-time notification as for SetPauseRequestCount.
            if (this.sessionPlayback.controlInstance.IsReady && this.sessionPlayback.invokeReceivers)
            {
                this.sessionPlayback.invokeReceivers = false;
                if (this.sessionPlayback.getSessionStartEndTime != null)
                {
                    float sessionStart;
                    float sessionEnd;
                    this.sessionPlayback.getSessionStartEndTime(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, out sessionStart, out sessionEnd);
                    this.sessionPlayback.getSessionStartEndTime = null;
                    this.sessionPlayback.controlInstance.PlaybackPosition = sessionStart;
                    this.SendAdvancedGraphingSessionReviewEndTime(sessionEnd);
                }
                this.OnSessionPlaybackControlSet();
                if (this.SessionPlaybackControlReceivers != null)
                    this.SessionPlaybackControlReceivers(this.sessionPlayback.actualSessionFileName, this.sessionPlayback.playbackDataFileName, this.sessionPlayback.controlInstance);
            }
        }
        else if (cmd == "End")
        {
            if (this.sessionPlayback.controlInstance == null)
            {
                Debug.LogError("Unexpected command End: advanced graphing session review not started");
                return true;
            }
            // End disposes the control and clears both file names. A new Begin is needed before
            // any other command is accepted.
            this.sessionPlayback.controlInstance.Dispose();
            this.sessionPlayback.controlInstance = null;
            this.sessionPlayback.actualSessionFileName = null;
            this.sessionPlayback.playbackDataFileName = null;
        }
        else if (cmd == "IgnoreStatus")
        {
            // IgnoreStatus drops any running control and replaces the whole playback context with
            // a fresh one, which also discards the pending request and callback.
            if (this.sessionPlayback.controlInstance != null)
            {
                Debug.LogError("Internal error 3");
                this.sessionPlayback.controlInstance.Dispose();
            }
            // The requested name is saved before the reset so receivers can be told which request
            // ended. They get it, or "" if there was none, together with an empty data file name
            // and a null control.
            string requestedSessionFileName = this.sessionPlayback.requestedSessionFileName;
            this.sessionPlayback = new SessionPlaybackCtx();
            this.OnSessionPlaybackControlSet();
            if (this.SessionPlaybackControlReceivers != null)
                this.SessionPlaybackControlReceivers(requestedSessionFileName ?? "", "", null);
        }
        else
        {
            // An unknown command returns false, the same as an element that is not a review
            // command.
            Debug.LogError("Unknown ATT_CMD attribute value: " + cmd);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The status must be a numeric attribute. GetAttribute yields "" for any missing attribute, so
    /// device, display and description are empty strings rather than null.
    /// </summary>
    public void ParseStatus(ref XmlElement rootElement) {
        string currStat = rootElement.GetAttribute(RenviTor.ATT_STATUS.ToString());
        string device = rootElement.GetAttribute(RenviTor.ATT_DEVICE.ToString());
        string display = rootElement.GetAttribute(RenviTor.ATT_DISPLAY.ToString());
        string description = rootElement.GetAttribute(RenviTor.ATT_DESCRIPTION.ToString());

        mStatus = System.Convert.ToInt16(currStat);

        // Status 10 goes only to UserSystemEventHandler. Any other status counts as a license
        // status when a display attribute is present, and as a device status otherwise.
        if (mStatus == 10) {
            if (UserSystemEventHandler != null) {
                UserSystemEventHandler(device, description);
            }
        } else if (!string.IsNullOrEmpty(display)) {
            // It is a license status
            StatusAlert.SetLicenseStatus(mStatus, display, description);
        } else {
            // It is a device status
            StatusAlert.SetDeviceStatus(mStatus, device, description);
        }

        // A status 10 that carries both a device and a description stops here, so it changes
        // neither the zeroing flag nor mDevice. A status 10 with either one empty falls through to
        // the steps below.
        if (System.Convert.ToInt16(currStat) == 10 && device != string.Empty && description != string.Empty) {
            Debug.Log("MessageBoxOK: " + device + " " + description);
            return;
        }

        if (mStatus == -2) {
            ServerData.Zero();
            ClearFeedbackLinkProperties();
        }
        
        // Status -1 or -2 zeroes ServerData, clears the feedback link properties and sets mDoZero.
        // Every other status clears mDoZero.
        if (mStatus == -1 || mStatus == -2) {
            ServerData.Zero();
            ClearFeedbackLinkProperties();
            mDoZero = true;
        } else {
            mDoZero = false;
        }
        
        // An empty device keeps the previous mDevice and TIME_SCALE. mDevice is later sent with
        // session and summary list requests.
        if (device != string.Empty) {
            mDevice = device;
            // TIME_SCALE is 10 only for this exact device name; any other device sets it back to
            // 1.
            if (mDevice == "Simulated Measurements") {
                TIME_SCALE = 10f;
            } else {
                TIME_SCALE = 1f;
            }
        }
    }

    /// <summary>
    /// Collects the username attribute of every child element and skips empty names.
    /// </summary>
    public void ParseUserList(ref XmlElement rootElement) {
        List<string> list = new List<string>();

        foreach (XmlNode childNode in rootElement.ChildNodes) {
            if (!string.IsNullOrEmpty(childNode.Attributes[RenviTor.ATT_USERNAME.ToString()].Value))
                list.Add(childNode.Attributes[RenviTor.ATT_USERNAME.ToString()].Value);
        }

        // A reply whose value attribute equals VAL_USERIMPORTLIST is an import list and is kept
        // apart from the main user list.
        bool fromImportListCommand = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()] != null && rootElement.Attributes[RenviTor.ATT_VALUE.ToString()].Value == RenviTor.VAL_USERIMPORTLIST.ToString();
        if (!fromImportListCommand) {
            // The main list is replaced rather than merged. Both flags are set so pollers of
            // GetUserListChanged and GetUserListReturned see the new data.
            userList.Clear();
            userList.AddRange(list);
            userListChanged = true;
            userListReturned = true;
            Debug.Log("ParseUserList completed");
            // Navigation order: a pending GP8 frequency choice wins over user selection. Neither
            // section is reopened if it is already current.
            if (MMPageChooseGP8Frequency.NeedSetGP8Frequency && Nav.instance.GetCurrentSection() != Nav.Section.ChooseGP8Frequency) {
                Nav.instance.OpenSection(Nav.Section.ChooseGP8Frequency);
            } else if (!ActiveUser.instance.GetIsUserSelected() && Nav.instance.GetCurrentSection() != Nav.Section.ChooseUser) {
                Nav.instance.OpenSection(Nav.Section.ChooseUser);
            }
        } else if (userImportList.IsPending && fromImportListCommand) {
            userImportList = (RequestResult<List<string>>)list;
        }
    }

    private void SetSessionParsed(bool parsed) {
        sessionParsed = parsed;
    }

    /// <summary>
    /// Returns true at most once per time the flag is set, because reading it also clears it.
    /// </summary>
    public bool IsSessionParsed() {
        if (sessionParsed) {
            SetSessionParsed(false);
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// The session list is rebuilt from scratch. Children with an empty file name are skipped, and
    /// each kept name is logged.
    /// </summary>
    public void ParseSessionList(ref XmlElement rootElement) {
        sessions.Clear();
        foreach (XmlNode childNode in rootElement.ChildNodes) {
            if (childNode.Attributes[RenviTor.ATT_FILENAME.ToString()].Value != string.Empty) {
                string name = childNode.Attributes[RenviTor.ATT_FILENAME.ToString()].Value;
                sessions.Add(name);
                Debug.Log("Session: " + name);
            }
        }
    }

    public void ParseSummaryList(ref XmlElement rootElement) {
        // summaries is emptied for every reply type, so a paced breathing reply leaves it empty.
        summaries.Clear();
        XmlNodeList childNodes = rootElement.ChildNodes;

        // A paced breathing series reply fills ActiveUser's breath session array instead of
        // summaries. If ActiveUser.instance is null, nothing else happens.
        if (rootElement.Attributes[RenviTor.ATT_TYPE.ToString()] != null && rootElement.Attributes[RenviTor.ATT_TYPE.ToString()].Value == RenviTor.VAL_PACED_BREATHING_SERIES.ToString()) {
            if (ActiveUser.instance != null) {
                if (ActiveUser.instance.breathSessionInfoArray == null) {
                    ActiveUser.instance.breathSessionInfoArray = new ArrayList();
                } else {
                    ActiveUser.instance.breathSessionInfoArray.Clear();
                }
                
                int nValidDataCount = 0;
                
                foreach (XmlNode childNode in childNodes) {
                    // Each child must carry all five attributes. The three extra averages must be
                    // numeric whenever HRVAverage and BreathTime are non-empty.
                    string hrvAvgString = childNode.Attributes["HRVAverage"].Value;
                    string hrvlfpabsAvgString = childNode.Attributes["HRVLFPABSAverage"].Value;
                    string hrRangeAvgString = childNode.Attributes["HRRangeAverage"].Value;
                    string hrLFHighestPeakAvgString = childNode.Attributes["HRLFHighestPeakAverage"].Value;
                    string breathtimeString = childNode.Attributes["BreathTime"].Value;
                
                    // Only rows with both an HRV average and a breath time are kept.
                    // Convert.ToSingle parses with the current culture.
                    if (hrvAvgString != "" && breathtimeString != "") {
                        ActiveUser.BreathSessionInfo breathInfo = new ActiveUser.BreathSessionInfo();
                        breathInfo.hrv = System.Convert.ToSingle(hrvAvgString);
                        breathInfo.hrlfpabs = System.Convert.ToSingle(hrvlfpabsAvgString);
                        breathInfo.hrrange = System.Convert.ToSingle(hrRangeAvgString);
                        breathInfo.hrhighestpeak = System.Convert.ToSingle(hrLFHighestPeakAvgString);
                        breathInfo.secondsPerBreath = System.Convert.ToSingle(breathtimeString);
                        ActiveUser.instance.breathSessionInfoArray.Add(breathInfo);
                        
                        ++nValidDataCount;
                    }
                }

                // With at least one kept row the received flag is set. With none,
                // OptimalBreathTime is set to 8.5f and the flag is left as it was.
                if (nValidDataCount > 0) {
                    ActiveUser.instance.isBreathSessonInfoRecevied = true;
                } else {
                    ActiveUser.instance.OptimalBreathTime = 8.5f;
                }
                return;
            }
        } else if (rootElement.Attributes[RenviTor.ATT_FILENAME.ToString()] != null) {
	        foreach (XmlNode childNode in childNodes) {
	            if (childNode.Attributes[RenviTor.ATT_FILENAME.ToString()].Value != string.Empty) {
	                string name = childNode.Attributes[RenviTor.ATT_FILENAME.ToString()].Value;
	                summaries.Add(name);
	            }
	        }
        }
    }

    /// <summary>
    /// Returns the same ArrayList that ParseSessionList clears and refills, so callers holding it
    /// see later updates.
    /// </summary>
    public ArrayList GetSessions() {
        return sessions;
    }

    private void SetUserDataReceived(bool _received) {
        userDataRecvd = _received;
    }
    /// <summary>
    /// One dictionary is reused for every child: it is cleared, filled with all of the child's
    /// attributes and passed to SessionReview.AddSummary. If AddSummary keeps the reference, its
    /// contents change with the next child. Attribute names are unique within an XML element, so
    /// Add cannot hit a duplicate key.
    /// </summary>
    private void ParseReviewData(XmlElement rootElem) {
        if(rootElem.HasChildNodes)
        {
            foreach(XmlNode node in rootElem.ChildNodes)
            {
                XmlAttributeCollection attributes = node.Attributes;
                reviewDataAttributeDisctionary.Clear();
                for(int i =0; i<attributes.Count; i++)
                {
                    XmlAttribute attr = attributes[i];
                    reviewDataAttributeDisctionary.Add(attr.Name, attr.Value);
                }
                SessionReview.AddSummary(reviewDataAttributeDisctionary);
            }
        }
    }

    /// <summary>
    /// Builds a questionnaire from the root's attributes. The age must be numeric, because a
    /// missing attribute yields "" and Convert.ToInt32 rejects it.
    /// </summary>
    private void ParseTest(ref XmlElement rootElem) {
        TestData.Questionnaire q = new TestData.Questionnaire();
        q.Init();
        q.userName = rootElem.GetAttribute(RenviTor.ATT_USERNAME.ToString());
        q.testName = rootElem.GetAttribute(RenviTor.ATT_TESTNAME.ToString());
        q.finishTime = rootElem.GetAttribute(RenviTor.ATT_TIME.ToString());
        string sex = rootElem.GetAttribute(RenviTor.ATT_SEX.ToString());
        if (sex.Length > 0)
            q.userSex = sex[0];
        q.userAge = System.Convert.ToInt32(rootElem.GetAttribute(RenviTor.ATT_AGE.ToString()));
        
        // Only this test name is stored. Any other test is parsed up to here and then ignored, and
        // SetTestReturned is not called for it.
        if (q.testName == "Stress and Performance: Self-Assessment")
        {
            // A "Totals" reply carries only the COG and SOM scores. Other replies also carry
            // twelve answers named Q1 to Q12, read in order.
            if (rootElem.GetAttribute(RenviTor.ATT_TYPE.ToString()) == "Totals") {
                q.COG = System.Convert.ToInt32(rootElem.GetAttribute("COG"));
                q.SOM = System.Convert.ToInt32(rootElem.GetAttribute("SOM"));
            } else {
                for (int i = 0; i < 12; i++)
                {
                    // i runs from 0 to 11, so the names are "Q1" to "Q12", and all twelve must be
                    // numeric.
                    string att = string.Format("Q{0}", i + 1);
                    q.data.Add(System.Convert.ToInt32(rootElem.GetAttribute(att)));
                }
                q.COG = System.Convert.ToInt32(rootElem.GetAttribute("COG"));
                q.SOM = System.Convert.ToInt32(rootElem.GetAttribute("SOM"));
            }
            
            TestData.psychTest = q;
            SetTestReturned(true);
        }
    }

    /// <summary>
    /// Rebuilds TestData.psychTests from a per-user list. Each child is a survey, and its children
    /// are dated COG/SOM results.
    /// </summary>
    private void ParseTestList(ref XmlElement rootElem) {
        TestData.Questionnaire q = new TestData.Questionnaire();
        q.Init();
        TestData.psychTests.Clear();
        
        q.userName = rootElem.GetAttribute(RenviTor.ATT_USERNAME.ToString());
        
        foreach (XmlNode userSurvey in rootElem.ChildNodes) {
            q.testName = userSurvey.Attributes[RenviTor.ATT_TESTNAME.ToString()].Value;
            ArrayList surveyHistory = new ArrayList();
            // Only the self-assessment survey is read. Each result node needs a time, a COG and a
            // SOM attribute.
            if (q.testName == "Stress and Performance: Self-Assessment") {
                foreach (XmlNode surveyGraph in userSurvey.ChildNodes) {
                    q.finishTime = surveyGraph.Attributes[RenviTor.ATT_TIME.ToString()].Value;
                    q.COG = System.Convert.ToInt32(surveyGraph.Attributes["COG"].Value);
                    q.SOM = System.Convert.ToInt32(surveyGraph.Attributes["SOM"].Value);
                    surveyHistory.Add(q);
                }
                
                TestData.psychTests.AddRange(surveyHistory);
            }
        }
        // Called even when no matching survey was found, so a waiting caller is released with an
        // empty list.
        SetTestListReturned(true);
    }


    public void SetVolume(double fVolume) {
    }

    // Session
    public void SVSessionStart() {
        // Starts the element with the configured display id. The session type and subtype set by
        // SVSetSessionType are added only when non-empty.
        string cmd = string.Format("<{0} {1}='{2}' ", RenviTor.TYPE_SESSION_START, RenviTor.ATT_DISPLAY, TeldeTix.Project.Config.Current.DisplayId);
        if (currentSessionType != string.Empty) {
            // With type "Games" and an empty subtype, only the type attribute is added. The
            // subtype is written only when the type is also present.
            cmd += string.Format("{0}='{1}' ", RenviTor.ATT_SESSION_TYPE, currentSessionType);
            if (currentSessionSubType != "")
                cmd += string.Format("{0}='{1}' ", RenviTor.ATT_SESSION_SUBTYPE, currentSessionSubType);
        }

        cmd += "/>";
        Send(cmd, true);
        // The recording flag is set as soon as the request is sent, not when the server confirms
        // it.
        sessionRecording = true;
        Debug.Log("SVSessionStart displayID: " + TeldeTix.Project.Config.Current.DisplayId);
    }

    public bool IsSessionRecording {
        get {
            return sessionRecording;
        }
    }

    /// <summary>
    /// Stopping also resets the pause count, so the next pause after a new start sends a pause
    /// command again.
    /// </summary>
    public void SVSessionStop() {
        string cmd = string.Format("<{0} />", RenviTor.TYPE_SESSION_STOP);
        Send(cmd, true);
        sessionRecording = false;
        sessionPauseRequestCount = 0;
        // Both session values are cleared to empty strings when recording ends.
        UpdateSessionAverageHRV("SessionTime", string.Empty);
        UpdateSessionAverageHRV("AverageHRV", string.Empty);
    }

    /// <summary>
    /// Identical to SVSessionStop except that the stop element carries a "Cancel" type.
    /// </summary>
    public void SVSessionCancelRecording() {
        string cmd = string.Format("<{0} {1}='Cancel' />", RenviTor.TYPE_SESSION_STOP, RenviTor.ATT_TYPE);
        Send(cmd, true);
        sessionRecording = false;
        sessionPauseRequestCount = 0;
        UpdateSessionAverageHRV("SessionTime", string.Empty);
        UpdateSessionAverageHRV("AverageHRV", string.Empty);
    }

    /// <summary>
    /// Pauses are reference-counted, and only the first of nested pauses sends a command. For
    /// example, two pauses and then one resume leave the count at 1 with the session still paused.
    /// </summary>
    public void SVSessionPause() {
        Debug.Log("SVSessionPause() sessionRecording: " + sessionRecording.ToString() + "; pauseRequestCount: " + sessionPauseRequestCount.ToString());
        if (sessionPauseRequestCount == 0) {
            string cmd = string.Format("<{0} />", RenviTor.TYPE_SESSION_PAUSE);
            Send(cmd, true);
        }
        ++sessionPauseRequestCount;
    }

    /// <summary>
    /// The resume is sent only when the count returns to zero, as a session start element with a
    /// "Resume" type.
    /// </summary>
    public void SVSessionResume() {
        Debug.Log("SVSessionResume() sessionRecording: " + sessionRecording.ToString() + "; pauseRequestCount: " + sessionPauseRequestCount.ToString());
        --sessionPauseRequestCount;
        if (sessionPauseRequestCount == 0) {
            string cmd = string.Format("<{0} {1}='Resume' />", RenviTor.TYPE_SESSION_START, RenviTor.ATT_TYPE);
            Send(cmd, true);
        } else if (sessionPauseRequestCount < 0) {
            Debug.LogError("INVALID SESSION RESUME CALL");
            sessionPauseRequestCount = 0;
        }
    }

    public void SVSetSessionRecordInterval(float interval) {
        // interval.ToString uses the current culture, so the decimal separator in the sent value
        // follows the machine's settings.
        string cmd = string.Format("<{0} {1}='Session' {2}='SetRecordInterval' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, interval.ToString());
        Send(cmd, true);
    }

    public void SVSessionComment(string cmnt, bool startSubsession = true) {
        // The comment text is escaped for XML. The type is "User" when startSubsession is true and
        // "System" otherwise.
        string cmd = string.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_SESSION_COMMENT, RenviTor.ATT_TEXT, SecurityElement.Escape(cmnt), RenviTor.ATT_TYPE, startSubsession ? "User" : "System");
        Send(cmd, true);
    }

    public void SVGetSessionList(string feedbackType) {
        RequestSessionListFromServer(feedbackType);
    }

    public void SVGetSessionXML(string filename) {
        RequestSessionFromServer(filename);
    }

    public void SVDeleteSession(string userName, string filename) {
        string cmd = string.Format("<{0} {1}='Session' {2}='Delete' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_USERNAME, SecurityElement.Escape(userName), RenviTor.ATT_FILENAME, SecurityElement.Escape(filename));
        Send(cmd, true);        
    }

    public void SVGetSummary(string feedbackType) {
        RequestSummaryListFromServer(feedbackType);
    }

    public void RequestSessionListFromServer(string feedbackType) {
	    // mDevice is the last non-empty device reported by ParseStatus. The feedback type is sent
	    // as given.
	    string cmd = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SESSIONLIST, RenviTor.ATT_DEVICE, mDevice, RenviTor.ATT_FEEDBACK, feedbackType);
        Send(cmd, true);
    }

    public void SVRequestUserData(string userName) {
        // The received flag is cleared before sending so a later reply can be detected. An empty
        // user name leaves the username attribute out.
        SetUserDataReceived(false);
        string cmd = string.Format("<{0} {1}='GetUserData' ", RenviTor.TYPE_REQ, RenviTor.ATT_REQ);
        if (userName != "") {
            cmd += string.Format("{0}='{1}' ", RenviTor.ATT_USERNAME, SecurityElement.Escape(userName));
        }

        cmd += "/>";

        Send(cmd, true);
    }

    /// <summary>
    /// Clears sessionParsed and records the name in this class's own requestedSessionFileName
    /// field, which is separate from sessionPlayback.requestedSessionFileName checked during review
    /// playback.
    /// </summary>
    public void RequestSessionFromServer(string filename) {
        SetSessionParsed(false);
        requestedSessionFileName = filename;
        string cmd = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_SESSION_OPEN, RenviTor.ATT_FILENAME, SecurityElement.Escape(filename));
        Send(cmd, true);
    }

    public void RequestSummaryListFromServer(string feedbackType) {
        string cmd = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_SUMMARYLIST, RenviTor.ATT_DEVICE, mDevice, RenviTor.ATT_FEEDBACK, feedbackType);
        Send(cmd, true);
    }

    public string GetSessionDirectory() {
        return mSessionDirectory;
    }

    // User
    public void RequestUserListFromServer() {
        // Clears the returned flag that ParseUserList sets again when a main user list arrives.
        userListReturned = false;

        string cmd = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_USERLIST);
        Send(cmd, true);
    }

    public void SVAddUser(string userName, string iconFilename) {
        // Adding a user clears userListReturned so callers wait for a fresh list. The icon file
        // name is sent as given.
        userListReturned = false;

        string cmd = string.Format("<{0} {1}='User' {2}='Add' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_USERNAME, SecurityElement.Escape(userName), RenviTor.ATT_ICON, iconFilename);
        Send(cmd, true);
    }

    public void SVSetUser(string userName) {
        // Clears the cached sessions directory path and remembers the user for GetLastUser.
        // ActiveUser is marked as not loaded after the request is sent.
        this.userSessionsDirectoryPath = String.Empty;

        mLastUser = userName;
        string cmd = string.Format("<{0} {1}='User' {2}='Set' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_USERNAME, SecurityElement.Escape(userName));
        Send(cmd, true);

        ActiveUser.instance.DataLoaded = false;
    }

    public void SVGetCurrentUser() {
        string cmd = string.Format("<{0} {1}='GetUser' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ);
        Send(cmd, true);
        // The flag is cleared after Send rather than before it.
        currentUserReturned = false;
    }

    public void SVRemoveUser(string userName) {
        // Removing a user also clears userListReturned so callers wait for a fresh list.
        userListReturned = false;
        string cmd = string.Format("<{0} {1}='User' {2}='Remove' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_USERNAME, SecurityElement.Escape(userName));
        Send(cmd, true);
    }

    public void SVResetUsageUser(string userName, string ignoreList) {
        // The ignore list is sent unchanged in the value attribute.
        string cmd = string.Format("<{0} {1}='User' {2}='ResetSessions' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_USERNAME, SecurityElement.Escape(userName), RenviTor.ATT_VALUE, ignoreList);
        Send(cmd, true);
    }

    public void SVGetUserList() {
        RequestUserListFromServer();
    }

    /// <summary>
    /// Returns true once per list replacement, because reading it clears the flag.
    /// </summary>
    public bool GetUserListChanged() {
        if (userListChanged) {
            userListChanged = false;
            return true;
        }
        return false;
    }

    public bool GetUserListReturned() {
        return userListReturned;
    }

    /// <summary>
    /// Returns the live list that ParseUserList replaces in place.
    /// </summary>
    public List<string> GUIGetUserList() {
        return userList;
    }

    public string GetLastUser() {
        return mLastUser;
    }

    public void SVSetSessionType(SessionType sType, string subType) {
        // noneType clears both values so SVSessionStart sends no type. Any other value uses its
        // enum name, so SessionType.Games gives "Games".
        if (sType == SessionType.noneType) {
            currentSessionType = string.Empty;
            currentSessionSubType = string.Empty;
        } else {
            currentSessionType = sType.ToString();
            currentSessionSubType = subType;
        }
    }

    public void SVSetSessionType(string sessionType, string sessionSubType) {
        // An empty sessionType clears only the subtype, and currentSessionType keeps its previous
        // value.
        if (sessionType != string.Empty) {
            currentSessionType = sessionType;
            currentSessionSubType = sessionSubType;
        } else {
            currentSessionSubType = string.Empty;
        }
    }

    public string GetCurrentSessionTypeName() {
        return currentSessionType;
    }

    public string GetSessionTypeName(SessionType nSessionType) {
        string sessionType = "";
        
        // Enum values not listed here, such as noneType, give an empty string.
        switch (nSessionType) {
        case SessionType.Techniques:
            sessionType = "Techniques";
            break;
        case SessionType.Alive:
            sessionType = "Alive";
            break;
        case SessionType.Games:
            sessionType = "Games";
            break;
        case SessionType.BaseLine:
            sessionType = "BaseLine";
            break;
        case SessionType.SpoonBending:
            sessionType = "SpoonBending";
            break;
        }
        return sessionType;
    }

    public string GetCurrentSessionSubTypeName() {
        return currentSessionSubType;
    }

    public void SVSetUserFlag(string name, string flag, int flagValue) {
        // The user name is escaped, while the flag name and integer value are written as given.
        string cmd = string.Format("<{0} {1}='User' {2}='SetFlag' {3}='{4}' {5}='{6}' {7}='{8}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_USERNAME, SecurityElement.Escape(name), RenviTor.ATT_TEXT, flag, RenviTor.ATT_VALUE, flagValue);
        Send(cmd, true);
    }
}
