/*
 * Handles XML messages from the server and the client requests that answer them: difficulty level
 * lists, user data copied into ActiveUser, user flag commands, session lifecycle commands and the
 * socket authentication handshake. Display pauses and session pauses are tracked as slots in
 * displayPauseHandles and sessionPauseHandles, so that only the first holder sends Pause and only
 * the last release sends Resume. Session commands move one ServerSession from serverCurrentSession
 * to serverPreviousSession and raise the session events. ParseUserData finishes by calling
 * EndParseUserData, which reports the user data as received. The authentication reply is sent only
 * while authStage is 0, and sending it moves authStage to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using UnityEngine;

using Hashtable = System.Collections.Hashtable;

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
	, System.Collections.Generic.IEnumerable<TeldeTix.Biofeedback.Measurement>
	, TeldeTix.IServerDisplayManager
	, TeldeTix.Session.ISessionManager
{
    /// <summary>
    /// Sets currentDifficultyLevel from the value attribute. A missing or non-integer value clears
    /// it. Events fire only when the stored level actually changes: the general event always fires,
    /// then the current-user event if the username attribute is empty, or the named-user event if
    /// it holds a name. Example: with 2 stored, value "2" fires nothing, while "3" stores 3 and
    /// fires the events.
    /// </summary>
    private void ParseCurrentDifficultyLevel(XmlElement rootElement)
	{
		XmlAttribute userNameAttribute = rootElement.Attributes[RenviTor.ATT_USERNAME.ToString()];
		XmlAttribute valueAttribute = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
		if (valueAttribute == null)
        {
			if (currentDifficultyLevel != null)
			{
				currentDifficultyLevel = null;
				if (CurrentDifficultyLevelChanged != null)
				{
					CurrentDifficultyLevelChanged();
				}
				if (userNameAttribute != null)
                {
					if (string.IsNullOrEmpty(userNameAttribute.Value))
                    {
						if (CurrentUserCurrentDifficultyLevelChanged != null)
						{
							CurrentUserCurrentDifficultyLevelChanged();
						}
                    }
					else
                    {
						if (UserDifficultyLevelChanged != null)
						{
							UserDifficultyLevelChanged(userNameAttribute.Value);
						}
                    }
                }
			}
			return;
		}
		int s_value;
		// A value that is not an integer is handled exactly like a missing one, so "abc" clears a
		// stored level.
		if (!int.TryParse(valueAttribute.Value, out s_value))
        {
			if (currentDifficultyLevel != null)
			{
				currentDifficultyLevel = null;
				if (CurrentDifficultyLevelChanged != null)
				{
					CurrentDifficultyLevelChanged();
				}
				if (userNameAttribute != null)
                {
					if (string.IsNullOrEmpty(userNameAttribute.Value))
                    {
						if (CurrentUserCurrentDifficultyLevelChanged != null)
						{
							CurrentUserCurrentDifficultyLevelChanged();
						}
                    }
					else
                    {
						if (UserDifficultyLevelChanged != null)
						{
							UserDifficultyLevelChanged(userNameAttribute.Value);
						}
                    }
                }
			}
			return;
        }
		if (currentDifficultyLevel == null || currentDifficultyLevel != s_value)
		{
			currentDifficultyLevel = s_value;
			if (CurrentDifficultyLevelChanged != null)
			{
				CurrentDifficultyLevelChanged();
			}
			// With no username attribute, only the general CurrentDifficultyLevelChanged event
			// fires.
			if (userNameAttribute != null)
            {
				if (string.IsNullOrEmpty(userNameAttribute.Value))
                {
					if (CurrentUserCurrentDifficultyLevelChanged != null)
					{
						CurrentUserCurrentDifficultyLevelChanged();
					}
                }
				else
                {
					if (UserDifficultyLevelChanged != null)
					{
						UserDifficultyLevelChanged(userNameAttribute.Value);
					}
                }
            }
		}
	}

	public string[] DifficultyLevels
	{
		get { return difficultyLevels; }
	}

	public int? StandardDifficultyLevel
	{
		get { return standardDifficultyLevel; }
	}

	/// <summary>
	/// Both results are reset first, so an element without children leaves difficultyLevels null
	/// and no standard level. Level names are collected in document order from data children that
	/// have non-empty text, so indexes refer to this filtered list. The standard index is kept only
	/// if it is a non-negative integer below the level count. Example: value "2" with two named
	/// levels gives 2 &gt;= 2, so the standard level becomes null.
	/// </summary>
	private void ParseDifficultyLevels(XmlElement rootElement)
	{
		difficultyLevels = null;
		standardDifficultyLevel = null;
		if (!rootElement.HasChildNodes)
			return;

		XmlAttribute standardLevelAttribute = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
		int s_value;
		if (standardLevelAttribute != null && int.TryParse(standardLevelAttribute.Value, out s_value) && s_value >= 0)
        {
			standardDifficultyLevel = s_value;
        }

		XmlNodeList levelInfos = rootElement.ChildNodes;
		List<string> levels = new List<string>();

		foreach (XmlNode levelInfo in levelInfos)
        {
			// Skips any child whose name does not start with the data type marker, such as nodes
			// of other message types.
			if (levelInfo.Name[0] != RenviTor.TYPE_DATA)
				continue;
			XmlAttribute levelNameAttribute = levelInfo.Attributes[RenviTor.ATT_TEXT.ToString()];
			if (levelNameAttribute == null || string.IsNullOrEmpty(levelNameAttribute.Value))
				continue;
			levels.Add(levelNameAttribute.Value);
        }

		difficultyLevels = levels.ToArray();
		if (standardDifficultyLevel != null && standardDifficultyLevel.Value >= difficultyLevels.Length)
        {
			standardDifficultyLevel = null;
        }
	}

    private void ClearOtherLinkProperties()
	{
		ClearUtilLinkProperties();
	}

    /// <summary>
    /// Clears the generic, feedback and util link property groups in that order.
    /// </summary>
    private void ClearLinkProperties()
	{
		ClearGenericLinkProperties();
		ClearFeedbackLinkProperties();
		ClearOtherLinkProperties();
	}

    /// <summary>
    /// Each attribute is read in its own try block, so a missing or malformed one only logs and
    /// leaves the rest of the user data to load. XmlElement.GetAttribute returns an empty string
    /// for a missing attribute, which makes the Parse calls throw FormatException.
    /// </summary>
    private void EndParseUserData(XmlElement rootElement)
		{
			// Retrieve coach completion
			try
			{
				// CoachCompleted is sent as an integer, and any nonzero value means completed: "0"
				// gives false and "1" gives true.
				bool completed = Convert.ToBoolean(int.Parse(rootElement.GetAttribute("CoachCompleted")));
				Debug.Log("coach Completed: " + completed.ToString() );
				ActiveUser.instance.SetCompletedCoach(completed);
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			// Review and SingleLevel runs treat the coach as completed whatever the stored flag
			// says. This is why it runs after the stored value is applied.
			if (runMode == RunMode.Review ||
				runMode == RunMode.SingleLevel)
			{
				if (!ActiveUser.instance.IsCompletedCoach())
				{
					ActiveUser.instance.SetCompletedCoach(true);
				}
			}

			// Retreive most recently completed coach page
			try
			{
				int coachPage = int.Parse(rootElement.GetAttribute("CoachPageNum"));
				ActiveUser.instance.SetCoachPage(coachPage);
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			// Retreive Sex & Age
			try
			{
				// Convert.ToChar on a string requires exactly one character, so an empty or longer
				// Sex value is only logged.
				char sex = Convert.ToChar(rootElement.GetAttribute("Sex"));
				ActiveUser.instance.SetSex(sex);
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			try
			{
				int age = int.Parse(rootElement.GetAttribute("Age"));
				ActiveUser.instance.SetAge(age);
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			//Baseline recorded
			try
			{
				// Unlike CoachCompleted, BaseLine goes through Convert.ToBoolean on the text,
				// which accepts only "True" or "False" in any case; "1" throws and is logged.
				bool recorded = Convert.ToBoolean(rootElement.GetAttribute("BaseLine"));
				ActiveUser.instance.SetBaselineRecorded(recorded);
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			// Retrieve Level
			try
			{
				// uint.Parse rejects negative text such as "-1" with an exception, so Level and
				// Points are left unchanged in that case.
				uint level = uint.Parse(rootElement.GetAttribute("Level"));
				ActiveUser.instance.SetLevel( level );
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			// Retrieve Points
			try
			{
				uint points = uint.Parse(rootElement.GetAttribute("Points"));
				ActiveUser.instance.SetPoints( points );
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			// Retrieve GraphingScreens
			try
			{
				ActiveUser.instance.ParseGraphingScreens( rootElement.GetAttribute("GraphingScreen") );
			}
			catch (Exception e)
			{
				Debug.Log(e.Message);
			}

			ActiveUser.instance.SetProperties(ParseUserProperties(rootElement));

			// Psychological test data is reset for every user data load.
			TestData.psychTests.Clear();
			TestData.psychTest.Init();

			// userFound is cleared so the next-section and run-mode requests go out once per found
			// user. They are not sent in advanced graphing or single-level runs.
			if (userFound && !mAdvancedGraphing && runMode != RunMode.SingleLevel)
			{
                Debug.Log("Requesting user last Limbus location.");
				userFound = false;
				SVRequestNextSection();
				SVRequestRunMode();
			}

			if (mAdvancedGraphing)
			{
        Nav.instance.OpenSection(Nav.Section.GraphTraining);
			}
			else
			{
				TryOpenSingleLevel(true);
			}

			// Marked last, after every ActiveUser value above has been applied.
			SetUserDataReceived(true);
		}

    private void ForceUserPreferredFeedback(ref string userPreferredFeedback)
	{
	}

    /// <summary>
    /// Applies in order: breath time, the raw attribute map, user flags, difficulty level and
    /// preferred feedback. It then calls EndParseUserData for the remaining fields, and sets
    /// DataLoaded only after all of them.
    /// </summary>
    private void ParseUserData(XmlElement rootElement)
	    {
	      Debug.Log("Parsing User Data...");
	      XmlAttribute name = rootElement.Attributes["UserName"];

			//Optimal breath time
			float optimalTime;
			// A missing, unparsable, zero or negative value falls back to 7.5 seconds and also
			// pushes that time through SetBreathTime. For example, "0" yields 7.5.
			if (float.TryParse(rootElement.GetAttribute("OptimalSecondsPerBreath"), out optimalTime) && optimalTime > 0)
				{
				ActiveUser.instance.OptimalBreathTime = optimalTime;
			    }
				else
				{
				ActiveUser.instance.OptimalBreathTime = 7.5f;
				SetBreathTime(7.5f, true);
				}

			// Parse custom attributes
			XmlAttributeCollection attributes = rootElement.Attributes;

			if (attributes != null)
			    {
				Dictionary<string, string> s_attributes = null;

				// Every attribute is copied, including those parsed separately. XML forbids
				// duplicate attribute names within one element, so Add cannot meet a duplicate
				// key. With no attributes the map stays null and SetAttributes is not called.
				foreach (XmlAttribute attr in attributes)
				    {
						if (s_attributes == null)
					    {
							s_attributes = new Dictionary<string, string>();
					    }
						s_attributes.Add(attr.Name, attr.Value);
				    }

				if (s_attributes != null)
				    {
						ActiveUser.instance.SetAttributes(s_attributes);
				    }
			    }

	      try
	      {
	    	Debug.Log("Parsing User Flags" );
	        ActiveUser.instance.SetUserFlags(rootElement.GetAttribute("UserFlags"));
	      }
	      catch (Exception e)
	      {
	        Debug.Log(e.Message);
	      }

	      //load the user difficultyLevel
	      if (rootElement.HasAttribute("DifficultyLevel"))
	      {
	        int difficultyLevel = 0;
	        if (int.TryParse(rootElement.GetAttribute("DifficultyLevel"), out difficultyLevel))
	        {
	          ActiveUser.instance.CurrentDifficultyLevel = (ActiveUser.DifficultyLevel)difficultyLevel;
	        }
	      }

	      // Any level that fails IsValid, whether parsed now or kept from before, is replaced by
	      // Standard.
	      if (!ActiveUser.instance.CurrentDifficultyLevel.IsValid)
	        ActiveUser.instance.CurrentDifficultyLevel = ActiveUser.DifficultyLevel.Standard;

			XmlAttribute userPreferredFeedback = rootElement.Attributes["FeedbackType"];
			// A missing FeedbackType attribute is looked up as an empty name.
			string userPreferredFeedbackText = userPreferredFeedback != null ? userPreferredFeedback.Value : "";

			ForceUserPreferredFeedback(ref userPreferredFeedbackText);
			TeldeTix.FeedbackClass userPreferred = FindFeedbackClass(userPreferredFeedbackText);

			// The MainLobby role always ends with a usable feedback class: it falls back to
			// DefaultFeedbackClass and loads a channel set for it. Other roles only record the
			// name, or null when the class is unknown or inactive, and load nothing.
			if (CommonPackageConfig.ClientRole == ClientRole.MainLobby)
			{
				if (userPreferred == null || !IsFeedbackClassActive(userPreferred.Name))
				{
					userPreferred = DefaultFeedbackClass;
				}

				ActiveUser.instance.Feedback = userPreferred.Name;

				LoadFeedbackChannelSet(new TeldeTix.FeedbackChannelHandleSet(new TeldeTix.FeedbackChannelHandle(userPreferred.Name)));
			}
			else
			{
				if (userPreferred == null || !IsFeedbackClassActive(userPreferred.Name))
				{
					ActiveUser.instance.Feedback = null;
				}
				else
				{
					ActiveUser.instance.Feedback = userPreferred.Name;
				}
			}

			EndParseUserData(rootElement);

	      ActiveUser.instance.DataLoaded = true;

	      Debug.Log("User data parsed.");
	    }

    /// <summary>
    /// Returns false for messages that are not of type User or whose command is not SetFlag, so
    /// other parsers can try them. Once SetFlag is recognized it returns true even when required
    /// attributes are missing, which drops the message. Only an empty flag name is logged.
    /// </summary>
    private bool TryParseUserCommand(XmlElement rootElement)
	    {
	      XmlAttribute type = rootElement.Attributes[RenviTor.ATT_TYPE.ToString()];
	      if (type == null)
	        return false;

	      if (type.Value != "User")
	        return false;

	      XmlAttribute cmd = rootElement.Attributes[RenviTor.ATT_CMD.ToString()];
	      if (cmd == null)
	        return false;

	      if (cmd.Value == "SetFlag")
	      {
		XmlAttribute userNameAttribute = rootElement.Attributes[RenviTor.ATT_USERNAME.ToString()];
		if (userNameAttribute == null)
			return true;

		XmlAttribute flagAttribute = rootElement.Attributes[RenviTor.ATT_TEXT.ToString()];
		if (flagAttribute == null)
			return true;

		if (string.IsNullOrEmpty(flagAttribute.Value))
			{
				Debug.LogError("User flag name attribute not set");
			return true;
			}

		XmlAttribute valueAttribute = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
		if (valueAttribute == null)
			return true;

		ActiveUser.instance.ReceiveUserFlag(userNameAttribute.Value, flagAttribute.Value, valueAttribute.Value);
		return true;
	      }

			return false;
	    }

    /// <summary>
    /// Clearing the slot and setting Index to int.MinValue makes a second release fail the bounds
    /// check instead of freeing another holder's slot. Resume is sent only when no occupied slot
    /// remains. Example: with two holders, the first release sends nothing and the second sends
    /// Resume.
    /// </summary>
    private void ReleaseDisplayPause(SVClient.DisplayPause handle)
    {
		if (handle.Index < 0 || handle.Index >= displayPauseHandles.Count)
		{
			Debug.LogError("Attempt to release an already released handle!");
		return;
	}
		displayPauseHandles[handle.Index] = null;
		handle.Index = int.MinValue;

		for (int displayPauseHandlesIndex = 0; displayPauseHandlesIndex < displayPauseHandles.Count; displayPauseHandlesIndex++)
		{
			if (displayPauseHandles[displayPauseHandlesIndex] != null)
				return;
		}

		string msg = string.Format("<{0} {1}='Resume' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD);
		Send(msg, true);
    }

    /// <summary>
    /// Only the client's own display can be paused; other names return null. The scan reuses the
    /// last free slot it finds, otherwise the handle is appended. Pause is sent only if no other
    /// live handle existed. Example: [h, null] gives index 1, pending false and no message.
    /// </summary>
    public TeldeTix.IServerDisplayPause AcquireDisplayPause(string displayName)
    {
		if (displayName != CommonPackageConfig.OwnDisplayId)
		{
			Debug.LogError("Only self pausing is supported at the moment");
			return null;
	}

		int index = displayPauseHandles.Count;
		bool pending = true;
		for (int displayPauseHandlesIndex = 0; displayPauseHandlesIndex < displayPauseHandles.Count; displayPauseHandlesIndex++)
		{
			if (displayPauseHandles[displayPauseHandlesIndex] == null)
			{
				index = displayPauseHandlesIndex;
			}
			else
			{
				pending = false;
			}
		}
		var handle = new SVClient.DisplayPause();
		handle.Index = index;
		if (index == displayPauseHandles.Count)
		{
			displayPauseHandles.Add(handle);
		}
		else
		{
			displayPauseHandles[index] = handle;
		}

		if (pending)
		{
			string msg = string.Format("<{0} {1}='Pause' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD);
			Send(msg, true);
		}

		return handle;
	}

    /// <summary>
    /// Pauses are counted per pause type. Resume for a type is sent only when no other handle of
    /// that same type remains, and only while connected. A handle of a different type does not
    /// block it.
    /// </summary>
    private void ReleaseSessionPauseHandle(SVClient.SessionPauseHandle handle)
	    {
		if (handle.Index < 0 || handle.Index >= sessionPauseHandles.Count)
			{
			Debug.LogError("Attempt to release an already released handle!");
			return;
		    }

		sessionPauseHandles[handle.Index] = null;
		handle.Index = int.MinValue;

		for (int sessionPauseHandlesIndex = 0; sessionPauseHandlesIndex < sessionPauseHandles.Count; sessionPauseHandlesIndex++)
		   {
			var otherHandle = sessionPauseHandles[sessionPauseHandlesIndex];
			if (otherHandle != null && otherHandle.PauseType == handle.PauseType)
			       return;
		    }

			if (IsConnected())
			       {
			string msg = string.Format("<{0} {1}='Resume{2}' />", RenviTor.TYPE_SESSION_START, RenviTor.ATT_TYPE, handle.PauseType);
				Send(msg, true);
			       }
		}

    /// <summary>
    /// Releases the slot like ReleaseSessionPauseHandle, but the resume message carries
    /// Detached='yes' so the server can tell the two apart.
    /// </summary>
    private void DetachSessionPauseHandle(SVClient.SessionPauseHandle handle)
		{
		if (handle.Index < 0 || handle.Index >= sessionPauseHandles.Count)
		    {
			Debug.LogError("Attempt to detach an already released handle!");
			return;
		    }

		sessionPauseHandles[handle.Index] = null;
		handle.Index = int.MinValue;

		for (int sessionPauseHandlesIndex = 0; sessionPauseHandlesIndex < sessionPauseHandles.Count; sessionPauseHandlesIndex++)
		    {
			var otherHandle = sessionPauseHandles[sessionPauseHandlesIndex];
			if (otherHandle != null && otherHandle.PauseType == handle.PauseType)
			    return;
		    }

			if (IsConnected())
			    {
			string msg = string.Format("<{0} {1}='Resume{2}' Detached='yes' />", RenviTor.TYPE_SESSION_START, RenviTor.ATT_TYPE, handle.PauseType);
				Send(msg, true);
			    }
		}

    /// <summary>
    /// One scan looks for a free slot and for an existing handle of the same type, and stops once
    /// both are known. Example: [X, null] when acquiring X sees X at 0 and the free slot at 1, then
    /// stores the handle at 1 and sends nothing. [null, X] when acquiring Y stores at 0 and sends
    /// the pause message, because no Y was held.
    /// </summary>
    public TeldeTix.Session.ISessionPauseHandle AcquireCurrentSessionPauseHandle(TeldeTix.Session.SessionPauseType pauseType)
    {
		int index = sessionPauseHandles.Count;
		bool pending = true;

		for (int sessionPauseHandlesIndex = 0; sessionPauseHandlesIndex < sessionPauseHandles.Count; sessionPauseHandlesIndex++)
		{
			var handle = sessionPauseHandles[sessionPauseHandlesIndex];
			if (handle == null)
			{
				index = sessionPauseHandlesIndex;
				if (pending)
					continue;
				break;
			}
			if (handle.PauseType == pauseType)
			{
				pending = false;
				if (index != sessionPauseHandles.Count)
					break;
			}
		}

		var result = new SessionPauseHandle();
		result.Index = index;
		result.PauseType = pauseType;

		if (index == sessionPauseHandles.Count)
		{
			sessionPauseHandles.Add(result);
	}
		else
	{
			sessionPauseHandles[index] = result;
		}

		if (pending)
	{
			string msg = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_SESSION_PAUSE, RenviTor.ATT_TYPE, pauseType);
		Send(msg, true);
	}

		return result;
	}

    public TeldeTix.Session.ISession CurrentSession
	{
		get { return serverCurrentSession; }
	}

    public TeldeTix.Session.ISession PreviousSession
	{
		get { return serverPreviousSession; }
	}

	/// <summary>
	/// Raised with the session's status from before the change and a flag naming the part that
	/// changed.
	/// </summary>
	public event TeldeTix.Session.OnSessionStatusChanged SessionStatusChanged;

	public event TeldeTix.Session.OnSessionStarted SessionStarted;

	public event TeldeTix.Session.OnSessionStopped SessionStopped;

	public event TeldeTix.Session.OnSessionTypeSubtypeChanged SessionTypeSubtypeChanged;

	public event TeldeTix.Session.OnSessionPauseRequestCountChange SessionPauseRequestCountChange;

    /// <summary>
    /// Clears the SessionTime and AverageHRV values by passing empty strings. Both stop paths call
    /// it before raising SessionStopped.
    /// </summary>
    private void OnSessionStopped()
    {
		UpdateSessionAverageHRV("SessionTime", "");
		UpdateSessionAverageHRV("AverageHRV", "");
    }

    /// <summary>
    /// Returns true for every recognized command, even when it only logs because no session exists.
    /// It returns false for unknown commands, and for SetTypeSubtype or SetPauseRequestCount whose
    /// type is not Session. Across the commands, the session timer runs only while the session is
    /// recording and not paused.
    /// </summary>
    private bool TryParseSessionCommand(XmlElement rootElement)
	{
		string cmd = rootElement.GetAttribute(RenviTor.ATT_CMD.ToString());

		if (cmd == "SessionPause")
		{
			SVClient.ServerSession s_session = serverCurrentSession;
			if (s_session != null)
            {
				// A repeated pause is ignored, so listeners get no duplicate event.
				if (!s_session.IsPaused)
				{
					TeldeTix.Session.SessionStatus s_oldStatus = s_session.Status;
					s_session.IsPaused = true;
					s_session.Timer.Pause();
					if (SessionStatusChanged != null)
						SessionStatusChanged(this, s_session, s_oldStatus, TeldeTix.Session.SessionStatus.ChangeFlag.IsPaused);
				}
            }
			else
            {
				Debug.LogError("SessionPause command received meanwhile server session doesn't exist");
            }
		}
		else if (cmd == "SessionStart")
		{
			// A live session is finished as if stopped, without a file name, so the new session
			// does not overwrite it unseen.
			if (serverCurrentSession != null)
            {
				Debug.LogWarning("SessionStart command received meanwhile previous server session hasn't been stopped yet");

				var s_session = serverCurrentSession;
				s_session.IsRecording = false;
                s_session.Timer.Pause();
				OnSessionStopped();
				if (SessionStopped != null)
					SessionStopped(this, s_session);
				serverPreviousSession = s_session;

				serverCurrentSession = null;
            }

			var s_newSession = new SVClient.ServerSession();
			s_newSession.FileName = "";
			// The timer is started at zero and paused at once; it first runs on
			// SessionRecordingStart.
			s_newSession.Timer.Start(0);
			s_newSession.Timer.Pause();
			serverCurrentSession = s_newSession;
			XmlAttribute sessionTypeAttribute = rootElement.Attributes[RenviTor.ATT_SESSION_TYPE.ToString()];
			if (sessionTypeAttribute != null)
            {
				if (!string.IsNullOrEmpty(sessionTypeAttribute.Value))
                {
					XmlAttribute sessionSubtypeAttribute = rootElement.Attributes[RenviTor.ATT_SESSION_SUBTYPE.ToString()];
					// Type is stored only when a non-empty type comes together with a subtype
					// attribute; otherwise the new session has no type.
					if (sessionSubtypeAttribute != null)
					{
						s_newSession.Type = sessionTypeAttribute.Value;
						s_newSession.Subtype = sessionSubtypeAttribute.Value ?? string.Empty;
					}
					else
					{
						Debug.LogWarning("Session subtype attribute is missing while session type attribute is present");
					}
                }
				else
                {
					Debug.LogWarning("Session type attribute is null or empty!");
                }
            }
			if (SessionStarted != null)
				SessionStarted(this, s_newSession);
		}
		else if (cmd == "SessionRecordingStart")
		{
			var s_session = serverCurrentSession;
			if (s_session != null)
            {
				if (!s_session.IsRecording)
				{
					TeldeTix.Session.SessionStatus s_oldStatus = s_session.Status;
					s_session.IsRecording = true;
					// Recording that starts during a pause sets the flag but leaves the timer
					// paused until SessionResume.
					if (!s_session.IsPaused)
						s_session.Timer.Resume();
					if (SessionStatusChanged != null)
						SessionStatusChanged(this, s_session, s_oldStatus, TeldeTix.Session.SessionStatus.ChangeFlag.IsRecording);
				}
            }
			else
            {
					Debug.LogError("SessionRecordingStart command received meanwhile server session doesn't exist");
            }
		}
		else if (cmd == "SessionStop")
		{
			var s_session = serverCurrentSession;
			if (s_session != null)
            {
				s_session.IsRecording = false;
				s_session.Timer.Pause();
				// The file name is replaced only when the attribute is present; otherwise the
				// empty name from SessionStart stays.
				XmlAttribute fileNameAttr = rootElement.Attributes[RenviTor.ATT_FILENAME.ToString()];
				if (fileNameAttr != null)
					s_session.FileName = fileNameAttr.Value;
				OnSessionStopped();
				if (SessionStopped != null)
					SessionStopped(this, s_session);
				serverPreviousSession = s_session;
				serverCurrentSession = null;
            }
			else
            {
				Debug.LogWarning("SessionStop command received meanwhile server session doesn't exist");
            }
		}
		else if (cmd == "SessionResume")
		{
			var s_session = serverCurrentSession;
			if (s_session != null)
            {
				if (s_session.IsPaused)
				{
					TeldeTix.Session.SessionStatus s_oldStatus = s_session.Status;
					s_session.IsPaused = false;
					// Resuming a session that is not recording leaves the timer paused.
					if (s_session.IsRecording)
						s_session.Timer.Resume();
					if (SessionStatusChanged != null)
						SessionStatusChanged(this, s_session, s_oldStatus, TeldeTix.Session.SessionStatus.ChangeFlag.IsPaused);
				}
            }
			else
            {
					Debug.LogError("SessionResume command received meanwhile server session doesn't exist");
            }
		}
		else if (cmd == "SetTypeSubtype")
		{
			string type = rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString());
			if (type != "Session")
				return false;
			var s_session = serverCurrentSession;
			if (s_session != null)
            {
				string s_oldType = s_session.Type;
				string s_oldSubtype = s_session.Subtype;
				XmlAttribute sessionTypeAttribute = rootElement.Attributes[RenviTor.ATT_SESSION_TYPE.ToString()];
				XmlAttribute sessionSubtypeAttribute = rootElement.Attributes[RenviTor.ATT_SESSION_SUBTYPE.ToString()];
				// A non-empty type sets the type and subtype, keeping the old subtype if none is
				// sent, or using "" if it was null. An empty type clears both to null. A subtype
				// alone changes the subtype only when a type is set. Example: A/x plus subtype "y"
				// gives A/y and fires the event with A and x.
				if (sessionTypeAttribute != null)
                {
					if (!string.IsNullOrEmpty(sessionTypeAttribute.Value))
                    {
						s_session.Type = sessionTypeAttribute.Value;
						if (sessionSubtypeAttribute != null)
                        {
							s_session.Subtype = sessionSubtypeAttribute.Value ?? "";
                        }
						else if (s_session.Subtype == null)
                        {
							s_session.Subtype = "";
                        }
                    }
					else
                    {
						if (sessionSubtypeAttribute != null && !string.IsNullOrEmpty(sessionSubtypeAttribute.Value))
                        {
							Debug.LogWarning("Session subtype attribute is present and non-empty while session type attribute is empty");
                        }
						s_session.Type = null;
						s_session.Subtype = null;
                    }
                }
				else if (sessionSubtypeAttribute != null)
                {
					if (!string.IsNullOrEmpty(s_session.Type))
                    {
						s_session.Subtype = sessionSubtypeAttribute.Value ?? string.Empty;
                    }
					else
                    {
						Debug.LogWarning("Session subtype attribute is present while current session type is not set");
                    }
                }
				else
                {
					Debug.LogWarning("Session type and subtype attributes are missing!");
                }
				if (SessionTypeSubtypeChanged != null && (s_oldType != s_session.Type || s_oldSubtype != s_session.Subtype))
					SessionTypeSubtypeChanged(this, s_session, s_oldType, s_oldSubtype);
            }
			else
            {
				Debug.LogError("SetTypeSubtype command received meanwhile server session doesn't exist");
            }
		}
		else if (cmd == "SetPauseRequestCount")
		{
			string type = rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString());
			if (type != "Session")
				return false;
			var s_session = serverCurrentSession;
			if (s_session != null)
             {
				// Counts are keyed by pause type. Each entry is read, changed and stored back so
				// that the update is kept in the collection.
				var pauseRequestCount = s_session.PauseRequestCount;

				string[] pauseNames = System.Enum.GetNames(typeof(TeldeTix.Session.SessionPauseType));
				TeldeTix.Session.SessionPauseType[] pauseValues = (TeldeTix.Session.SessionPauseType[])System.Enum.GetValues(typeof(TeldeTix.Session.SessionPauseType));
				// Attributes are matched by the pause type's enum name. An empty value means zero,
				// a non-integer value is logged and skipped, and a missing attribute leaves that
				// entry untouched, including its oldValue.
				for (int pauseIndex = 0; pauseIndex < pauseNames.Length; pauseIndex++)
				{
					XmlAttribute pauseCountAttr = rootElement.Attributes[pauseNames[pauseIndex]];
					if (pauseCountAttr != null)
					{
						int pauseCount;
						if (string.IsNullOrEmpty(pauseCountAttr.Value))
						{
							var s_pauseRequestCount = pauseRequestCount[pauseValues[pauseIndex]];
							s_pauseRequestCount.oldValue = s_pauseRequestCount.currentValue;
							s_pauseRequestCount.currentValue = 0;
							pauseRequestCount[pauseValues[pauseIndex]] = s_pauseRequestCount;
						}
						else if (!int.TryParse(pauseCountAttr.Value, out pauseCount))
						{
							Debug.LogWarning("Session pause request count value " + pauseCountAttr.Value + " is not valid");
						}
						else
						{
							var s_pauseRequestCount = pauseRequestCount[pauseValues[pauseIndex]];
							s_pauseRequestCount.oldValue = s_pauseRequestCount.currentValue;
							s_pauseRequestCount.currentValue = pauseCount;
							pauseRequestCount[pauseValues[pauseIndex]] = s_pauseRequestCount;
						}
					}
				}

				// Raised once for each type whose current count differs from its old one, passing
				// the old count. Example: stored 1 and attribute "3" store old 1 and current 3,
				// then fire the event with 1.
				if (SessionPauseRequestCountChange != null)
                {
					for (int pauseIndex = 0; pauseIndex < pauseValues.Length; pauseIndex++)
					{
						var s_value = pauseRequestCount[pauseValues[pauseIndex]];
						if (s_value.currentValue != s_value.oldValue)
							SessionPauseRequestCountChange(this, s_session, pauseValues[pauseIndex], s_value.oldValue);
					}
                }
             }
			else
             {
				Debug.LogError("SetPauseRequestCount command received meanwhile server session doesn't exist");
             }
		}
		else
			return false;

		return true;
	}

    /// <summary>
    /// Splits a six-digit query into three two-digit groups and multiplies them with offsets 1, 2
    /// and 3. Example: 123456 gives 12, 34 and 56, then 13 * 36 * 59 = 27612.
    /// </summary>
    public static long CreateSocketAuthenticationResponse(long query)
	{
		long f1 = query / 10000;
		query -= f1 * 10000;
		long f2 = query / 100;
		query -= f2 * 100;
		long f3 = query;

		return (f1 + 1) * (f2 + 2) * (f3 + 3);
	}

    public static long CreateSocketAuthenticationQuery()
	{
		// GetInt32 excludes its upper bound, so each draw is 0 to 98. Raising values below 10 by
		// 10 gives 10 to 98, which keeps each group two digits and the query between 101010 and
		// 989898.
		long d1 = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 99);
		long d2 = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 99);
		long d3 = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 99);
		if (d1 < 10)
			d1 += 10;
		if (d2 < 10)
			d2 += 10;
		if (d3 < 10)
			d3 += 10;
		long query = d1 * 10000 + d2 * 100 + d3;
		if (query > 999999)
		{
			query = 239487;
		}
		return query;
	}

    public static bool VerifySocketAuthenticationResponse(long query, long response)
	{
		// Valid only when the response equals the value recomputed from the same query.
		return response == CreateSocketAuthenticationResponse(query);
	}

    /// <summary>
    /// Seed id IDLE switches the run mode to Review, whether or not a seed was parsed. For the Ease
    /// project version, a parsed seed is dropped so that the plain socket response is used.
    /// </summary>
    private void VerifySocketClientAuthQuerySeed(string seedId, string seedString, ref long? parsedSeed)
    {
		if (seedId == "IDLE")
		{
			runMode = RunMode.Review;
		}

		if (!parsedSeed.HasValue)
			return;

		if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.Ease)
	    {
			parsedSeed = null;
	    }
	    }

    /// <summary>
    /// Answers only the first query, while authStage is 0. A numeric seed selects the
    /// feature-verification response, and without one the plain response is used. A seed string
    /// that yields no usable seed is logged, because the server side will then fail to
    /// authenticate.
    /// </summary>
    private void ParseSocketClientAuthQuery(string valueString, string seedId, string seedString)
	    {
		if (authStage != 0)
		    {
			Debug.LogError("authStage is " + authStage.ToString());
			return;
		    }

		long? parsedSeed = null;

			long seed;
		    if (!string.IsNullOrEmpty(seedString) && long.TryParse(seedString, out seed))
		    {
				parsedSeed = seed;
		    }

			VerifySocketClientAuthQuerySeed(seedId, seedString, ref parsedSeed);

		    if (!parsedSeed.HasValue && !string.IsNullOrEmpty(seedString))
		    {
			Debug.LogError("Will not be able to authentificate on the server side due to a wrong seed!");
		    }

		// Parse received authentification query, create response
		long incomingAuthQuery = System.Convert.ToInt64(valueString, 10);
		long authResponse;
		if (parsedSeed.HasValue)
			authResponse = CreateFeatureVerificationResponse(incomingAuthQuery, parsedSeed.Value);
		else
			authResponse = CreateSocketAuthenticationResponse(incomingAuthQuery);

		// Create new authquery, create message & send
		authQuery = CreateSocketAuthenticationQuery();
		// Sends the client id as the type, with b as the response to the server's query, a as the
		// new query and c as the current process id.
		string s_authMsg = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' />",
													 RenviTor.TYPE_AUTH_RESP_CLIENT, RenviTor.ATT_TYPE, CommonPackageConfig.SocketClientId,
													'b', authResponse, 'a', authQuery,
													'c', System.Diagnostics.Process.GetCurrentProcess().Id);

		    Debug.Log("Connecting to TeldeTix Data Socket...");

		Send(s_authMsg, true);

		    // Moving to stage 1 makes any further query be rejected by the check at the top.
		    authStage = 1;
    	    }

    /// <summary>
    /// The query in attribute a must be present and non-empty. A missing seed id or seed attribute
    /// is passed as null, while a present one with a null value becomes an empty string.
    /// </summary>
    private void ParseSocketClientAuthQuery(XmlElement xmlElement)
	    {
		XmlAttribute queryAttr = xmlElement.Attributes["a"];
		if ( queryAttr == null )
		    {
			Debug.LogError("ATT_AUTH_QUERY attribute is missing");
			return;
		    }
		if ( string.IsNullOrEmpty(queryAttr.Value) )
		    {
			Debug.LogError("ATT_AUTH_QUERY attribute value is empty");
			return;
		    }

		XmlAttribute seedIdAttribute = xmlElement.Attributes[RenviTor.ATT_TEXT.ToString()];
		string seedId = seedIdAttribute != null ? seedIdAttribute.Value ?? "" : null;
		XmlAttribute seedAttr = xmlElement.Attributes[RenviTor.ATT_VALUE.ToString()];
		string seed = seedAttr != null ? seedAttr.Value ?? "" : null;
		ParseSocketClientAuthQuery(queryAttr.Value, seedId, seed);
	    }
}
