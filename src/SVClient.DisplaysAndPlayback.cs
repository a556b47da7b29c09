using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Input;
using TeldeTix.Links;
using System.Xml;
using TeldeTix.Project;
using TeldeTix.Biofeedback;
using System.Text;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using TeldeTix.SessionStatistics;
using TeldeTix.Session;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.Profiling;

using Alive2 = TeldeTix.Alive.Links.Enumeration;
using Alive = TeldeTix.Links;
using Debug = UnityEngine.Debug;
using Scon = TeldeTix.Links.Enumeration;
using TeldeTix.SessionPlayback;

/**
 * Class SvClient
 *
 * This class handles 2-way communication with the SV
 * server. It receives updates from the server which
 * provide stats data and sensor levels to be displayed
 * in the UI. In addition, it sends packets to the server
 * to notify it of game results such as goal completion.
 */
public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<Alive2.UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<Scon.FeedbackLinkProperty>, ILinkPropertyProvider<Scon.GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IServerDisplayManager, ISessionManager
{
	#region commands

	public void EnableSounds()
	{
		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "EnableSounds");
		Send(packet);
	}

	public void DisableSounds()
	{
		if (!IsConnected())
		{
			return;
		}

		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "DisableSounds");
		Send(packet);
	}

	#endregion commands

	#region running display management

	/// <summary>
	/// Hands out the lowest free request id, reusing slots freed by ReleaseRequestId. The ids
	/// follow list positions, so with slots [true, false, true] the next id is 1, and with all
	/// three in use it is 3, made by appending.
	/// </summary>
	private int AcquireRequestId()
	{
		var requestId = requestIdSet.Count;
		for (var index = 0; index < requestIdSet.Count; index++)
		{
			if (!requestIdSet[index])
			{
				requestId = index;
				requestIdSet[index] = true;
				break;
			}
		}

		// No free slot was found, so requestId still equals Count and a new in-use slot is
		// appended for it.
		if (requestId == requestIdSet.Count)
		{
			requestIdSet.Add(true);
		}

		return requestId;
	}

	/// <summary>
	/// Throws on an id outside the list, but freeing an id that is already free passes without
	/// error.
	/// </summary>
	private void ReleaseRequestId(int requestId)
	{
		if (requestId < 0 || requestId >= requestIdSet.Count)
		{
			throw new ArgumentException();
		}

		requestIdSet[requestId] = false;
	}

	/// <summary>
	/// Matches a server reply to a pending request by the numeric id in attribute "ab", the same
	/// key RunGame writes. A missing, empty, non-numeric or unregistered key is logged and the
	/// reply is dropped.
	/// </summary>
	private void ParseRequestResult(XmlElement rootElement)
	{
		Debug.Log("Parsing request result");
		var attKey = rootElement.Attributes["ab"];
		if (attKey == null)
		{
			Debug.LogError("Key attribute is missing");
			return;
		}

		if (string.IsNullOrEmpty(attKey.Value))
		{
			Debug.LogError("Key attribute value is empty");
			return;
		}

		int requestId;
		if (!int.TryParse(attKey.Value, out requestId))
		{
			Debug.LogError(string.Format("Key attribute value \"{0}\" is not valid", attKey.Value));
			return;
		}

		IPrivateRequest request;
		if (!requests.TryGetValue(requestId, out request))
		{
			Debug.LogError(string.Format("Key \"{0}\" is not registered", attKey.Value));
			return;
		}

		// The request is removed and its id freed before Data is set, so the id may be handed out
		// again at once. A missing value attribute sets Data to null.
		requests.Remove(requestId);
		ReleaseRequestId(requestId);
		var attValue = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
		request.Data = attValue == null ? null : attValue.Value;
	}

	/// <summary>
	/// Determines whether some instance of the display is scheduled to be launched by an existing pending request.
	/// </summary>
	public bool HasDisplayOpening(string displayName)
	{
		foreach (var request in requests.Values)
		{
			var gameRequest = request as OpenGameRequest;
			if (gameRequest != null && gameRequest.Status == RequestStatus.Pending && gameRequest.GameParameters.DisplayName == displayName)
			{
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Rebuilds the active display table from scratch on every list, so any display the server
	/// leaves out drops to a count of 0.
	/// </summary>
	private void ParseDisplayList(XmlElement rootElement)
	{
		activeDisplays.Clear();
		foreach (XmlNode element in rootElement.ChildNodes)
		{
			var attDisplay = element.Attributes[RenviTor.ATT_DISPLAY.ToString()];
			if (attDisplay != null && !string.IsNullOrEmpty(attDisplay.Value))
			{
				var instanceCount = 1;
				var attInstanceCount = element.Attributes["InstanceCount"];
				// When InstanceCount is absent the count defaults to 1. A present value is used
				// only if it parses to a positive integer; otherwise the display is skipped. A
				// display name listed twice makes Add throw.
				if (attInstanceCount == null || !string.IsNullOrEmpty(attInstanceCount.Value) && int.TryParse(attInstanceCount.Value, out instanceCount) && instanceCount > 0)
				{
					activeDisplays.Add(attDisplay.Value, instanceCount);
				}
			}
		}
	}

	/// <summary>
	/// Registers the request under a new id before sending, so the reply that carries the id in
	/// "ab" can find it. HasDisplayOpening also sees the request from this point on.
	/// </summary>
	public IRequest<bool> RunGame(GameParameters gameParameters)
	{
		var request = OpenGameRequest.CreatePending(gameParameters);
		var requestId = AcquireRequestId();
		requests.Add(requestId, request);
		var packetSb = new StringBuilder();
		packetSb.AppendFormat("<{0} {1}='{2}' {3}='{4}' {5}='{6}'", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, "Program", RenviTor.ATT_DISPLAY, SecurityElement.Escape(gameParameters.DisplayName), "ab", requestId);
		if (!string.IsNullOrEmpty(gameParameters.FileName))
		{
			packetSb.AppendFormat(" {0}='{1}'", RenviTor.ATT_FILENAME, SecurityElement.Escape(gameParameters.FileName));
		}
		// With properties the command is written with child data elements and a closing tag;
		// without them it is a self-closing element.
		if (gameParameters.Properties != null && gameParameters.Properties.Count > 0)
		{
			packetSb.Append('>');
			foreach (var property in gameParameters.Properties)
			{
				packetSb.AppendFormat("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_DATA, 'b', SecurityElement.Escape(property.Key), RenviTor.ATT_VALUE, SecurityElement.Escape(property.Value));
			}
			packetSb.AppendFormat("</{0}>", RenviTor.TYPE_CMD);
		}
		else
		{
			packetSb.Append(" />");
		}

		Send(packetSb.ToString());
		return request;
	}

	/// <summary>
	/// Gets the number of instances of the specified display that are currently running (as reported by the server).
	/// </summary>
	/// <param name="displayName">Name of the display.</param>
	/// <returns>The number of instances for the specified display.
	/// A return value of 0 means that there is no instance running.
	/// </returns>
	public int GetRunningDisplayInstanceCount(string displayName)
	{
		int instanceCount;
		return activeDisplays.TryGetValue(displayName, out instanceCount) ? instanceCount : 0;
	}

	#endregion

	#region user management

	/// <summary>
	/// Renames the specified user.
	/// </summary>
	/// <param name="existingUserName">The user's current username.</param>
	/// <param name="newUserName">The user's new username.</param>
	public void RenameUser(string existingUserName, string newUserName)
	{
		userListReturned = false;
		var command = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' NewUserName='{7}' />",
			RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, "User",
			RenviTor.ATT_CMD, "Rename",
			RenviTor.ATT_USERNAME, SecurityElement.Escape(existingUserName),
			SecurityElement.Escape(newUserName));
		Send(command);
	}

	/// <summary>
	/// Reads only the first list element whose type attribute is the property type, then stops even
	/// if that list is empty. Items missing either text or value are skipped, and when a name
	/// appears twice the later value wins.
	/// </summary>
	private static Dictionary<string, string> ParseUserProperties(XmlElement rootElement)
	{
		var result = new Dictionary<string, string>();

		if (rootElement.HasChildNodes)
		{
			foreach (XmlNode node in rootElement.ChildNodes)
			{
				// Takes the first character of the node name, so a node with an empty name would
				// throw here.
				if (node.Name[0] == RenviTor.TYPE_LIST && node.Attributes[RenviTor.ATT_TYPE.ToString()] != null
												   && node.Attributes[RenviTor.ATT_TYPE.ToString()].Value == RenviTor.VAL_PROPERTY.ToString())
				{
					if (!node.HasChildNodes)
					{
						break;
					}
					foreach (XmlNode node2 in node.ChildNodes)
					{
						if (node2.Attributes[RenviTor.ATT_TEXT.ToString()] != null && node2.Attributes[RenviTor.ATT_VALUE.ToString()] != null)
						{
							var propName = node2.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
							var propVal = node2.Attributes[RenviTor.ATT_VALUE.ToString()].Value;
							result[propName] = propVal;
						}
					}
					break;
				}
			}
		}

		return result;
	}

	/// <summary>
	/// To set the user value.
	/// </summary>
	/// <param name="user">Name of the user.</param>
	/// <param name="prop">The property.</param>
	/// <param name="val">The value.</param>
	public void SVSetUserDisplayProperty(string user, string prop, string val)
	{
		var cmd = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' {9}='{10}' />",
				RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "SetProperty",
				RenviTor.ATT_DISPLAY, Config.Current.DisplayId,
				RenviTor.ATT_TYPE, SecurityElement.Escape(prop),
				RenviTor.ATT_VALUE, SecurityElement.Escape(val),
				RenviTor.ATT_USERNAME, SecurityElement.Escape(user));
		Send(cmd);
	}
	#endregion user management

	#region device info

	/// <summary>
	/// Determines whether the server is connected and if the attached biosignals device is a Cygnet.
	/// </summary>
	/// <returns>
	/// <c>true</c> if current display is connected and the attached biosignals device is a Cygnet; otherwise, <c>false</c>.
	/// </returns>
	public bool IsCygnet()
	{
		return IsConnected() && IsDeviceNeuro();
	}

	/// <summary>
	/// Determines whether the currently attached biosignals device is a Cygnet.
	/// </summary>
	/// <returns>
	/// <c>true</c> if the attached biosignals device is a cygnet; otherwise, <c>false</c>.
	/// </returns>
	/// <remarks>
	/// This is a lot like <see cref="IsCygnet"/>, but it assumes that the build is targeted to Cygnet being attached (usually because a sample session is being opened).
	/// </remarks>
	public static bool IsCygnetVersion()
	{
		// With no instance this assumes a Cygnet. IsDeviceNeuro returns false, so with an instance
		// it always returns false.
		var cygnetVersion = true;
		if (instance != null)
		{
			cygnetVersion = instance.IsCygnet();
		}
		return cygnetVersion;
	}

	public bool IsDeviceNeuro()
	{
		return false;
	}

	public bool IsDeviceHR()
	{
		return true;
	}

	public bool IsDeviceFingerSensor()
	{
		return true;
	}


	/// <summary>
	/// Loaded lazily from PlayerPrefs and defaults to Fahrenheit. A stored value that fails to
	/// parse is logged and the default is kept.
	/// </summary>
	public TemperatureScale CurrentTemperatureScale
	{
		get
		{
			if (currentTemperatureScale == null)
			{
				currentTemperatureScale = TemperatureScale.Fahrenheit;

				var val = PlayerPrefs.GetString("TemperatureScale");
				if (!string.IsNullOrEmpty(val))
				{
					try
					{
						currentTemperatureScale = (TemperatureScale)(Enum.Parse(typeof(TemperatureScale), val));
					}
					catch (Exception e)
					{
						Debug.LogException(e);
					}
				}
			}
			return currentTemperatureScale.Value;
		}
		set
		{
			// don't proceed if the current temperature scale is already the desired value to set
			if (currentTemperatureScale != null && currentTemperatureScale.Value == value)
			{
				return;
			}

			// Reading the getter here loads the stored value if the field is still null, so the
			// change event receives the real previous scale and not null.
			var previousValue = CurrentTemperatureScale;
			currentTemperatureScale = value;
			PlayerPrefs.SetString("TemperatureScale", currentTemperatureScale.ToString());
			PlayerPrefs.Save();
			SendCurrentTemperatureScaleSelection();
			if (CurrentTemperatureScaleChanged != null)
			{
				CurrentTemperatureScaleChanged(previousValue);
			}
		}
	}

	private void SendCurrentTemperatureScaleSelection()
	{
		// Builds a command such as "UseFahrenheitScale" from the enum name.
		var packet = string.Format("<{0} {1}='{2}{3}{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "Use", CurrentTemperatureScale, "Scale");
		Send(packet);
	}

	public event CurrentTemperatureScaleChangedDelegate CurrentTemperatureScaleChanged;

	/// <summary>
	/// Presents activation dialogs to the client.
	/// </summary>
	/// <param name="action">The initial prompt to present to the user</param>
	public void OpenActivation(ActivationAction action)
	{
		var cmd = string.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "OpenActivation", RenviTor.ATT_TYPE, action.ToString());
		Send(cmd);
	}

	/// <summary>
	/// The global shared prefs are checked first. A value found only in local PlayerPrefs is copied
	/// into the global store, and the result is Standard unless IsPioneerVersion is set.
	/// </summary>
	public GraphColorSchemes.SchemeType GraphColorScheme
	{
		get
		{
			var result = GraphColorSchemes.SchemeType.Standard;
			var playerPrefsGlobal = SharedPlayerPrefsGlobal.Get("TeldeTix");
			var val = -1;
			if (playerPrefsGlobal.HasKey("GraphColorScheme"))
			{
				val = playerPrefsGlobal.GetInt("GraphColorScheme");
			}
			else if (PlayerPrefs.HasKey("GraphColorScheme"))
			{
				val = PlayerPrefs.GetInt("GraphColorScheme");
				playerPrefsGlobal.SetInt("GraphColorScheme", val);
				playerPrefsGlobal.Flush();
			}

			// Without a stored value, val stays -1, which fails the enum check, so for Pioneer it
			// is reset to Standard and saved.
			if (!Enum.IsDefined(typeof(GraphColorSchemes.SchemeType), val) && IsPioneerVersion)
			{
				// saved color scheme is corrupt, default to standard and save to player prefs
				val = (int)result;
				playerPrefsGlobal.SetInt("GraphColorScheme", val);
				playerPrefsGlobal.Flush();
			}

			if (IsPioneerVersion)
			{
				result = (GraphColorSchemes.SchemeType)val;
			}
			return result;
		}

		set
		{
			if (GraphColorScheme == value)
			{ // the current color scheme is already set to the value
				return;
			}
			// Non-Pioneer builds store -1, which the getter ignores.
			var val = IsPioneerVersion ? (int)value : -1;
			var playerPrefsGlobal = SharedPlayerPrefsGlobal.Get("TeldeTix");
			playerPrefsGlobal.SetInt("GraphColorScheme", val);
			playerPrefsGlobal.Flush();
		}
	}

	/// <summary>
	/// Only applies to Pioneer and it represents the value to use as the period, in seconds, to ignore from the start of a session.
	/// <para>The value will always be 0 for non-pioneer.</para>
	/// </summary>
	/// <value>
	/// The ignore first x seconds of session.
	/// </value>
	public float IgnoreFirstXSecondsOfSession
	{
		get
		{
			// Non-Pioneer builds always read 0 here, and setting the value stores 0 as well.
			return IsPioneerVersion ? PlayerPrefs.GetFloat("IgnoreFirstXSecondsOfSession", 0) : 0;
		}
		set
		{
			if (IgnoreFirstXSecondsOfSession == value)
			{ // the value is already set
				return;
			}
			var val = IsPioneerVersion ? value : 0;
			PlayerPrefs.SetFloat("IgnoreFirstXSecondsOfSession", val);
			PlayerPrefs.Save();
			SendIgnoreFirstXSecondsOfSession(val);
		}
	}

	public bool DetailedSessionReviewOnly
	{
		get { return PlayerPrefs.GetInt("DetailedSessionReviewOnly", 0) != 0; }

		set
		{
			PlayerPrefs.SetInt("DetailedSessionReviewOnly", value ? 1 : 0);
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// Sends the close SessionReview dialog command.
	/// </summary>
	public void SVSendCloseOpenSessionReviewDialog()
	{
		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "CloseOpenSessionReviewDialog");
		Send(packet);
	}
	
	/// <summary>
	/// Requests the session notes.
	/// </summary>
	/// <param name="sessionFileName">Name of the session file.</param>
	public void SVRequestSessionNotes(string sessionFileName)
	{
		var packet = string.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, "GetSessionNotes", RenviTor.ATT_FILENAME, SecurityElement.Escape(sessionFileName));
		Send(packet);
	}

	/// <summary>
	/// Escapes the XML special characters, including newlines.
	/// </summary>
	/// <param name="str">The string.</param>
	/// <returns></returns>
	public static string EscapeXMLSpecialCharacters(string str)
	{
		// SecurityElement.Escape leaves CR and LF as they are. Turning them into character
		// references keeps them from being flattened to spaces when an attribute value is parsed
		// as XML.
		return SecurityElement.Escape(str).Replace("\r", "&#13;").Replace("\n", "&#10;");
	}

	/// <summary>
	/// Sets/saves session notes.
	/// </summary>
	/// <param name="sessionFileName">Name of the session file.</param>
	/// <param name="notes">The notes.</param>
	public void SVSetSessionNotes(string sessionFileName, string notes)
	{
		var packet = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' />", RenviTor.TYPE_CMD,  RenviTor.ATT_TYPE, "Session", RenviTor.ATT_CMD, "SetNotes", RenviTor.ATT_FILENAME, SecurityElement.Escape(sessionFileName), RenviTor.ATT_TEXT, EscapeXMLSpecialCharacters(notes));
		Send(packet);
	}

	/// <summary>
	/// Sets the server tick rate.
	/// </summary>
	/// <value>
	/// The value of the server tick rate to set; send null to reset it to the stored user value.
	/// </value>
	public uint? ServerTickRate
	{
		set
		{
			// A null value sends an empty attribute, which asks the server to restore the stored
			// user tick rate.
			var packet = string.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "SetTickRate", RenviTor.ATT_VALUE, value != null ? value.ToString() : "");
			Send(packet);
		}
	}

	/// <summary>
	/// Artifacts and markers are built as inner XML strings and then escaped a second time so each
	/// travels as one attribute value. An empty or null list sends an empty attribute.
	/// </summary>
	public void SVEditSession(string sessionFileName, List<SVSession.ArtifactDataSection> artifacts,
        List<SVSession.SessionMarker> markers)
	{
	    bool hasArtifacts = artifacts != null && artifacts.Count > 0;
		string artifactsXml = string.Empty;
        if (hasArtifacts)
        {
            artifactsXml = "<DataArtifacts>";
            foreach (var artifact in artifacts)
            {
                artifactsXml += string.Format("<DataArtifact StartTime='{0}' EndTime='{1}' />", artifact.StartTime, artifact.EndTime);
            }
            artifactsXml += "</DataArtifacts>";
		}

        bool hasMarkers = markers != null && markers.Count > 0;
        string markersXml = string.Empty;
	    if (hasMarkers)
	    {
	        markersXml = "<Markers>";
	        foreach (var item in markers)
	        {
	            var marker = item;
	            // A Normal marker state is sent as an empty State, and IsSubSession is sent as "1"
	            // or "0".
	            markersXml += string.Format("<Marker Name='{0}' TimeStamp='{1}' OriginalTimeStamp='{2}' IsSubSession='{3}' State='{4}' />",
                    EscapeXMLSpecialCharacters(marker.Name), marker.TimeStamp, marker.OriginalTimeStamp, marker.IsSubsession ? "1" : "0",
                    marker.State == SVSession.SessionMarker.MarkerState.None ? String.Empty : marker.State.ToString());
	        }
	        markersXml += "</Markers>";
	    }

		var packet = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' {9}='{10}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, "Session", RenviTor.ATT_CMD, "EditSession", RenviTor.ATT_FILENAME, SecurityElement.Escape(sessionFileName), "Artifacts", EscapeXMLSpecialCharacters(artifactsXml), "Markers",  EscapeXMLSpecialCharacters(markersXml));
		Send(packet);
	}

	public void SaveGraphingScreenLayout()
	{
		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "SaveGraphingScreenLayout");
		Send(packet);
	}

	public void RestoreGraphingScreenLayout()
	{
		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "RestoreGraphingScreenLayout");
		Send(packet);
	}

	#endregion

	#region feedback activation

	public bool FeedbackClassAvailable(string feedback)
	{
		return HasFeedbackClass(feedback) && IsFeedbackClassActive(feedback);
	}

	#endregion

	#region Custom Music

	public RequestResult<bool?> CustomMusicPlaylistEmpty { get; private set; }

	public event Action CustomMusicPlaylistStatusUpdate;

	#endregion

	public event PublicConfigurationOptionReceivedDelegate PublicConfigurationOptionReceived;

	#region server display commands

	/// <summary>
	/// Sends a named display command with optional arguments to the server.
	/// </summary>
	/// <param name="commandName">Name of the command.</param>
	/// <param name="commandArgs">The command arguments.</param>
	public void ExecuteServerDisplayCommand(string commandName, IDictionary<string, string> commandArgs = null)
	{
		if (!IsConnected())
		{
			return;
		}

		if (string.IsNullOrEmpty(commandName))
		{
			Debug.LogError("commandName is null or empty");
			return;
		}

		// The command name and the argument keys are written unescaped; only the values are
		// escaped. Each key gets a trailing underscore, so "Level" goes out as Level_. An empty
		// key is logged and skipped.
		var packetSb = new StringBuilder("<DisplayCommand Name='");
		packetSb.Append(commandName);
		packetSb.Append('\'');
		if (commandArgs != null)
		{
			foreach (var commandArg in commandArgs)
			{
				if (string.IsNullOrEmpty(commandArg.Key))
				{
					Debug.LogError("command argument name is null or empty");
					continue;
				}

				packetSb.AppendFormat(" {0}_='{1}'", commandArg.Key, SecurityElement.Escape(commandArg.Value));
			}
		}
		packetSb.Append(" />");

		// Returns early when not connected, so these commands are dropped rather than sent later.
		Send(packetSb.ToString(), false);
	}

	public void EnableCustomMusic(string subfolder = null)
	{
		if (string.IsNullOrEmpty(subfolder))
		{
			ExecuteServerDisplayCommand("EnableCustomMusic");
			return;
		}

		ExecuteServerDisplayCommand("EnableCustomMusic", new Dictionary<string, string> { { "Subfolder", subfolder } });
	}

	public void DisableCustomMusic()
	{
		ExecuteServerDisplayCommand("DisableCustomMusic");
	}

	public void PlayNextCustomMusicPiece()
	{
		ExecuteServerDisplayCommand("PlayNextCustomMusicPiece");
	}

	public void SetCustomMusicVolume(float value)
	{
		// value.ToString() follows the current culture, so the decimal separator may be a comma.
		ExecuteServerDisplayCommand("SetCustomMusicVolume", new Dictionary<string, string> { { "Level", value.ToString() } });
	}

	public void SetupCustomMusicFolderStructure(params string[] subfolders)
	{
		SetupCustomMusicFolderStructure((IEnumerable<string>)subfolders);
	}

	/// <summary>
	/// Arguments are numbered by order, such as Subfolder0 and Subfolder1.
	/// </summary>
	public void SetupCustomMusicFolderStructure(IEnumerable<string> subfolders)
	{
		var commandArgs = new Dictionary<string, string>();
		var index = 0;
		foreach (var subfolder in subfolders)
		{
			commandArgs.Add("Subfolder" + index, subfolder);
			index++;
		}

		ExecuteServerDisplayCommand("SetupCustomMusicFolderStructure", commandArgs);
	}

	public void LogoutUser()
	{
		var packet = string.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, "User", RenviTor.ATT_CMD, "Logout");
		Send(packet);
	}

	public void CalibrateRespirationBelt()
	{
		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "CalibrateRespirationBelt");
		Send(packet);
	}

	#endregion

	public event Action SkinConductanceUnitsChange;

	#region SCL

	/// <summary>
	/// Gets a value representing how many Microsiemens comprise one configured SCL unit.
	/// </summary>
	/// <value>
	/// Floating point values between 0.1 and 10 inclusive or 1.0 if the connected display is not a clinical version (even if biosignals are attached).
	/// </value>
	public static float SkinConductanceUnits
	{
		// This applies only to clinical builds that are connected. A cached value wins; otherwise
		// the BioSignals option is used, and a missing or unparsable option gives 0.1. Any other
		// case gives 1.0.
		get
		{
			if (instance != null && instance.IsConnected() && instance.IsClinicalVersion)
			{
				if (instance.skinConductanceUnits != null) return instance.skinConductanceUnits.Value;
				var biosignals = instance.FindDevice("BioSignals");
				if (biosignals != null)
				{
					var val = biosignals.GetConfigurationOption("SkinConductanceUnits");
					float result;
					if (!string.IsNullOrEmpty(val) && float.TryParse(val, out result))
					{
						return result;
					}
					return 1 / 10.0f; // return default value
				}
			}
			return 1.0f;
		}
	}

	/// <summary>
	/// Gets the skin conductance value multiplier
	/// </summary>
	/// <remarks>This value will be the inverse of <see cref="SkinConductanceUnits"/>.</remarks>
	public static float SkinConductanceValueMultiplier
	{
		// With units of 0.1 the multiplier is 10.
		get { return 1.0f / SkinConductanceUnits; }
	}

	/// <summary>
	/// Gets a label for the unit of values from <see cref="SkinConductanceUnits"/> (i.e. uSiemens).
	/// </summary>
	public static string SkinConductanceUnitsLabel
	{
		get
		{
			var val = SkinConductanceUnits;
			if (Mathf.Approximately(val, 1))
			{
				return "uSiemens";
			}
			// For example, 0.1 produces "0.1 uSiemens".
			return val + " uSiemens";
		}
	}

	public event Action RawSCLUnitsChange;
	
	/// <summary>
	/// Gets value indicating the preference the user has set for using raw SCL units.
	/// </summary>
	/// <value>
	/// The raw SCL unit setting enumeration value indicating the user's preference.
	/// </value>
	/// <remarks>For connected builds that are not for Clinical displays, this value will always be <see cref="SCLUnits.Microsiemens"/>.</remarks>
	public static SCLUnits RawSCLUnits
	{
		// Returns RawUnitless when disconnected, Microsiemens for non-clinical builds or when
		// BioSignals is absent, and RawUnitless for an empty or unparsable option. Only a
		// successful parse is cached.
		get
		{
			if (instance == null || !instance.IsConnected())
			{ // we probably aren't running fresco; since we can't connect, we can only assume what we do about the device configuration
				return SCLUnits.RawUnitless;
			}

			if (!instance.IsClinicalVersion)
			{ 
				return SCLUnits.Microsiemens;
			}

			if (instance.rawSCLUnits != null) return instance.rawSCLUnits.Value;
			var biosignals = instance.FindDevice("BioSignals");
			if (biosignals == null)
			{
				return SCLUnits.Microsiemens;
			}

			var val = biosignals.GetConfigurationOption("RawSCLUnits");
			if (string.IsNullOrEmpty(val))
			{
				return SCLUnits.RawUnitless;
			}

			try
			{
				instance.rawSCLUnits = (SCLUnits)(Enum.Parse(typeof(SCLUnits), val));
				return instance.rawSCLUnits.Value;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return SCLUnits.RawUnitless;
		}
	}

	#endregion

	#region devices

	/// <summary>
	/// Determines whether the specified device is a bluetooth biosignals device.
	/// </summary>
	/// <param name="device">The device.</param>
	/// <returns>
	/// <c>true</c> if the specified device is a bluetooth biosignals device; otherwise, <c>false</c>.
	/// </returns>
	public static bool IsBluetoothDevice(IDevice device)
	{
		// Treated as bluetooth when the device is BioSignals and has no connection string.
		if (device == null)
		{
			return false;
		}

		if (device.Name != "BioSignals")
		{
			return false;
		}

		return string.IsNullOrEmpty(device.ConnectionString);
	}

	/// <summary>
	/// Determines whether the specified device is a BioSignals One device.
	/// </summary>
	/// <param name="device">The device.</param>
	/// <returns>
	/// <c>true</c> if the specified device is a BioSignals One device; otherwise, <c>false</c>.
	/// </returns>
	public static bool IsBioSignalsOneDevice(IDevice device)
	{
		if (device == null)
		{
			return false;
		}

		if (device.Name != "BioSignals" || string.IsNullOrEmpty(device.UserFriendlyName))
		{
			return false;
		}

		var name = device.UserFriendlyName;
		// Matches a name that ends in " One" or contains " One ", ignoring case.
		return name.EndsWith(" One", StringComparison.OrdinalIgnoreCase) || name.Contains(" One ", StringComparison.OrdinalIgnoreCase);
	}

	public event DeviceConfigurationOptionValueChangeDelegate DeviceConfigurationOptionValueChange;

	#endregion

	#region go/nogo

	/// <summary>
	/// Skips sending while a request is pending, so repeated calls do not queue duplicate requests.
	/// </summary>
	public void SVRequestGoNogoSessions()
	{
		if (!goNogoSessionsRequest.IsPending)
		{
			goNogoSessionsRequest = RequestResult<string>.CreatePending();
			var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, "GetGoNogoSessions");
			Send(packet);
		}
	}

	public RequestResult<string> SVGetGoNogoSessions()
	{
		if (!goNogoSessionsRequest.IsPending && !goNogoSessionsRequest.IsComplete)
		{ // we haven't yet attempted to request the list of sessions
		  // IF the client is connected, the request will begin (if not, then the request is likely already complete and doesn't need retried)
			SVRequestGoNogoSessions();
		}

		return goNogoSessionsRequest;
	}

	#endregion
	

	#region session playback

	/// <summary>
	/// Dispatched received events to all registered session playback control receivers.
	/// </summary>
	private void Update()
	{
		if (sessionPlayback.controlInstance != null)
		{
			sessionPlayback.controlInstance.FireEvents();
		}
	}

	/// <summary>
	/// Released slots are set to null rather than removed so the indices held by other handles stay
	/// valid. Index is set to int.MinValue so a second release of the same handle hits the range
	/// check and is only logged.
	/// </summary>
	private void ReleaseSessionPlaybackPauseHandle(SessionPlaybackPauseHandle handle)
	{
		if (handle.Index < 0 || handle.Index >= sessionPlaybackPauseHandles.Count)
		{
			Debug.LogError("Attempt to release an already released handle!");
			return;
		}

		sessionPlaybackPauseHandles[handle.Index] = null;
		handle.Index = int.MinValue;

		// The resume is sent only when no other live handle holds the same pause type; otherwise
		// the server keeps that pause in place.
		for (var i = 0; i < sessionPlaybackPauseHandles.Count; i++)
		{
			if (sessionPlaybackPauseHandles[i] != null && sessionPlaybackPauseHandles[i].PauseType == handle.PauseType)
			{
				// the server still has a pending pause request for the same pause type (there must be another displaying holding it)
				return;
			}
		}

		// When the client is not connected the slot is still freed, but no resume is sent.
		if (IsConnected())
		{
			// send the server a resume command
			var packet = string.Format("<{0}2 {1}='{2}{3}' />", RenviTor.TYPE_SESSION_START, RenviTor.ATT_TYPE, "Resume", handle.PauseType);
			Send(packet);
		}
	}

	/// <summary>
	/// Follows the same slot and last-holder rules as ReleaseSessionPlaybackPauseHandle, but the
	/// resume packet carries Detached='yes'.
	/// </summary>
	private void DetachSessionPlaybackPauseHandle(SessionPlaybackPauseHandle handle)
	{
		if (handle.Index < 0 || handle.Index >= sessionPlaybackPauseHandles.Count)
		{
			Debug.LogError("Attempt to detach an already released handle!");
			return;
		}

		sessionPlaybackPauseHandles[handle.Index] = null;
		handle.Index = int.MinValue;

		for (var i = 0; i < sessionPlaybackPauseHandles.Count; i++)
		{
			if (sessionPlaybackPauseHandles[i] != null && sessionPlaybackPauseHandles[i].PauseType == handle.PauseType)
			{
				// the server still has a pending pause request for the same pause type (there must be another displaying holding it)
				return;
			}
		}

		if (IsConnected())
		{
			// send the server a resume command
			var packet = string.Format("<{0}2 {1}='{2}{3}' Detached='yes' />", RenviTor.TYPE_SESSION_START, RenviTor.ATT_TYPE, "Resume", handle.PauseType);
			Send(packet);
		}
	}

	/// <summary>
	/// Shares pause handles per pause type: only the first live handle of a type sends a pause
	/// request to the server, and later ones just take a slot. The returned handle's Index is its
	/// slot in the list.
	/// </summary>
	private SessionPlaybackPauseHandle AcquireSessionPlaybackPauseHandle(SessionPlaybackPauseType pauseType)
	{
		var index = sessionPlaybackPauseHandles.Count;
		var typeRequiresPause = true;
		// Scans for the first free slot and for any live handle of the same type. With both found
		// the scan stops early; with a free slot but no match yet it keeps looking so a later
		// match still suppresses the request.
		for (var i = 0; i < sessionPlaybackPauseHandles.Count; i++)
		{
			if (sessionPlaybackPauseHandles[i] == null)
			{
				index = i;
				if (typeRequiresPause)
				{
					continue;
				}
				break;
			}

			if (sessionPlaybackPauseHandles[i].PauseType == pauseType)
			{
				typeRequiresPause = false;
				if (index != sessionPlaybackPauseHandles.Count)
				{
					break;
				}
			}
		}

		// A free slot is reused; otherwise the handle is appended, so Index stays equal to its
		// position in the list.
		var result = new SessionPlaybackPauseHandle() { Index = index, PauseType = pauseType };
		if (index == sessionPlaybackPauseHandles.Count)
		{
			sessionPlaybackPauseHandles.Add(result);
		}
		else
		{
			sessionPlaybackPauseHandles[index] = result;
		}

		if (typeRequiresPause)
		{
			// send the server a request
			var packet = string.Format("<{0}2 {1}='{2}' />", RenviTor.TYPE_SESSION_PAUSE, RenviTor.ATT_TYPE, pauseType);
			Send(packet);
		}

		return result;
	}

	public event SessionPlaybackControlReceiverDelegate SessionPlaybackControlReceivers;

	/// <summary>
	/// Instantiates an advanced graphing filter recalculation pipeline and initializes the attached session file.
	/// </summary>
	/// <param name="sessionFileName">Name of the session file.</param>
	/// <param name="getSessionStartEndTime">The callback that returns the session start/end time (or both times as 0 to allow start and end times to be loaded asynchronously).</param>
	/// <exception cref="System.ArgumentException">if sessionFileName is empty</exception>
	/// <exception cref="System.ArgumentNullException">if getSessionStartEndTime is null</exception>
	/// <exception cref="System.InvalidOperationException">if already initializing or initialized</exception>
	public void InitializeAdvancedGraphingSessionReview(string sessionFileName,
		AdvancedGraphing.SessionReview.GetSessionStartEndTime getSessionStartEndTime)
	{
		if (string.IsNullOrEmpty(sessionFileName))
		{
			throw new ArgumentException("sessionFileName must not be null or empty", "sessionFileName");
		}
		if (getSessionStartEndTime == null)
		{
			throw new ArgumentNullException("getSessionStartEndTime");
		}
		// A non-empty requested file name marks an init still in progress. It is cleared elsewhere
		// once the server answers.
		if (!string.IsNullOrEmpty(sessionPlayback.requestedSessionFileName))
		{ // already initializing (no re-entry)
			throw new System.InvalidOperationException("still initializing");
		}

		sessionPlayback.requestedSessionFileName = sessionFileName;
		sessionPlayback.invokeReceivers = false;
		sessionPlayback.getSessionStartEndTime = getSessionStartEndTime;

		var commandPacket = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, "AdvancedGraphingSessionReview", RenviTor.ATT_CMD, "Init", RenviTor.ATT_FILENAME, System.Security.SecurityElement.Escape(sessionFileName));
		Send(commandPacket);
	}

	/// <summary>
	/// Finalizes an initialized advanced graphing session review.
	/// </summary>
	/// <exception cref="System.InvalidOperationException">if still initializing</exception>
	public void FinalizeAdvancedGraphingSessionReview()
	{
		if (!string.IsNullOrEmpty(sessionPlayback.requestedSessionFileName))
		{ // already initializing (should finalize when complete, especially since server connection may have not been valid)
			throw new System.InvalidOperationException("still initializing");
		}

		if (sessionPlayback.controlInstance == null)
		{ // we aren't yet initialized

			// we might need to clear out the event handlers
			sessionPlayback = default(SessionPlaybackCtx);

		}
		else
		{
			sessionPlayback.getSessionStartEndTime = null;
			sessionPlayback.invokeReceivers = false;

			var distributedEventsCommandPacket = string.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, "AdvancedGraphingSessionReview", RenviTor.ATT_CMD, "Finalize");
			Send(distributedEventsCommandPacket);
		}
	}

	/// <summary>
	/// Gets the session playback control as reported by the server.
	/// </summary>
	/// <value>
	/// The session playback control.
	/// </value>
	/// <remarks>If <see cref="ISessionPlaybackControl.IsReady"/> is <c>false</c>, this value will be <c>null</c>.</remarks>
	public ISessionPlaybackControl SessionPlaybackControl
	{
		get
		{
			if (sessionPlayback.controlInstance == null || !sessionPlayback.controlInstance.IsReady)
			{
				return null;
			}
			return sessionPlayback.controlInstance;
		}
	}

	private void OnSessionPlaybackControlSet()
	{
		// Reopens the graph training section so it fetches the control that has just been set.
		if (mAdvancedGraphing && Application.loadedLevelName == "GraphTraining")
		{
			// if the graph training screen is opened before the control has been set, have it refetch
			Nav.instance.OpenSection(Nav.Section.GraphTraining);
		}
	}

	#endregion

	#region SessionPlaybackDataSaving

	private const string kSessionPlaybackDataSavingEnabled = "SessionPlaybackDataSavingEnabled";

	public static bool SessionPlaybackDataSavingEnabled
	{
		get
		{
			if (instance == null)
			{
				return false;
			}

			// When nothing is stored, data saving defaults to enabled on Pioneer builds and
			// disabled on others.
			var defaultVal = instance.IsPioneerVersion ? 1 : 0;
			return PlayerPrefs.GetInt(kSessionPlaybackDataSavingEnabled, defaultVal) != 0;
		}
	}

	/// <summary>
	/// Saves the preference and informs the server. Returns false only when there is no instance,
	/// in which case nothing is saved.
	/// </summary>
	public static bool TryEnableSessionPlaybackDataSaving()
	{
		if (instance == null)
		{
			return false;
		}

		PlayerPrefs.SetInt(kSessionPlaybackDataSavingEnabled, 1);
		PlayerPrefs.Save();
		instance.SendSessionPlaybackDataSavingEnabled();
		return true;
	}

	private void SendSessionPlaybackDataSavingEnabled()
	{
		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "EnableSessionPlaybackDataSaving");
		Send(packet);
	}

	private void SendSessionPlaybackDataSavingDisabled()
	{
		var packet = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "DisableSessionPlaybackDataSaving");
		Send(packet);
	}

	#endregion
}
