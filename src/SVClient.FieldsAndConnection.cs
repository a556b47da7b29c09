using System;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using TeldeTix;
#if !SVI_ENTERPRISE && !SVI_EASE
using System.IO.Compression;
#endif
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using static Util;

using UnityEngine.Profiling;

// <summary>
// TeldeTix Data Socket Client

    public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, TeldeTix.SessionStatistics.ISessionStatisticProvider,
        TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty>, TeldeTix.Input.IKeyboardMonitor, 
        TeldeTix.Activation.IProductActivationManager, TeldeTix.Activation.IFeedbackActivationManager, IBreathPacer,
        TeldeTix.Biofeedback.IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, 
        TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Links.Enumeration.FeedbackLinkProperty>, 
        TeldeTix.Links.ILinkPropertyProvider<TeldeTix.Links.Enumeration.GenericLinkProperty>, TeldeTix.Biofeedback.IMeasurementRegistry, IServerDisplayManager, TeldeTix.Session.ISessionManager
    {
        public static SVClient instance = null;
        public static float TIME_SCALE = 1f;

        private static readonly long REGISTERED_FEATURE_SEED = 0;
        private static readonly long UNUSED_TRIAL_FEATURE_SEED = 1;
        private static readonly long TRIAL_FEATURE_SEED = 2;

        private static Shutdown.Stage shutdownStage = Shutdown.Stage.None;
        private static CallerId setConfigurationOptionCallerId = CallerId.None;

        private string mDevice = "Simulated Measurements";
        private int mStatus = -2;
        private ArrayList sessions = new ArrayList();
        private ArrayList summaries = new ArrayList();
        private string mSessionDirectory = "";
        private string mDatabaseDirectory = "";
        private string mLastUser = "";
        private string currentSessionType = string.Empty;
        private string currentSessionSubType = "";
        private List<string> userList = new List<string>();
        private string suggestionText = "";
        protected string encouragementText = "";
        protected string encouragementMessageFromServer = "";
        private string userProgressNotificationText = "";
        private bool coachSuggestionsEnabled = true;
        private bool alwaysUnlockMainMenu = true;
        private string userSessionsDirectoryPath = string.Empty;
        private string rootDataDirectoryPath = string.Empty;
        private string singleLevelToLoad = string.Empty;
        private Dictionary<string, string> reviewDataAttributeDisctionary = new Dictionary<string, string>();
        private List<KeyValuePair<object, string>> userPromptOptions = new List<KeyValuePair<object, string>>();
        private string promptText = string.Empty;
        private Dictionary<string, Pair<int, RequestResult<string>>> propertyDictionary = new Dictionary<string, Pair<int, RequestResult<string>>>();
        private List<AudioFileInfo> audioFileList = new List<AudioFileInfo>();
        private Dictionary<string, AdvancedMutableSubSessionReview> subSessionReviews = new Dictionary<string, AdvancedMutableSubSessionReview>();
        private ArrayList completedVideosArray = new ArrayList();
        private Dictionary<string, List<MutableSubSessionReview.MutableSubSession.MutableMeasurement>> currentSubsessionPendingMeasurements = new Dictionary<string, List<MutableSubSessionReview.MutableSubSession.MutableMeasurement>>();
        private List<TrainingCategory> trainingCategoryList = new List<TrainingCategory>();
        private readonly Dictionary<TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters, Dictionary<TeldeTix.SessionStatistics.StatisticParameter, RequestResult<TeldeTix.SessionStatistics.StatisticData>>> sessionStatisticsByCategory = new Dictionary<TeldeTix.SessionStatistics.TrainingCategoryFilteringParameters, Dictionary<TeldeTix.SessionStatistics.StatisticParameter, RequestResult<TeldeTix.SessionStatistics.StatisticData>>>();
        private readonly Dictionary<TeldeTix.SessionStatistics.SessionTypeFilteringParameters, Dictionary<TeldeTix.SessionStatistics.StatisticParameter, RequestResult<TeldeTix.SessionStatistics.StatisticData>>> sessionStatisticsBySessionType = new Dictionary<TeldeTix.SessionStatistics.SessionTypeFilteringParameters, Dictionary<TeldeTix.SessionStatistics.StatisticParameter, RequestResult<TeldeTix.SessionStatistics.StatisticData>>>();
        private readonly Dictionary<TeldeTix.SessionStatistics.TrainingCategoryComplexFilteringParameters, Dictionary<TeldeTix.SessionStatistics.StatisticParameter, RequestResult<TeldeTix.SessionStatistics.StatisticData>>> sessionStatisticsByCategoryComplex = new Dictionary<TeldeTix.SessionStatistics.TrainingCategoryComplexFilteringParameters, Dictionary<TeldeTix.SessionStatistics.StatisticParameter, RequestResult<TeldeTix.SessionStatistics.StatisticData>>>();
        private List<bool> requestIdSet = new List<bool>();
        private IDictionary<int, IPrivateRequest> requests = new Dictionary<int, IPrivateRequest>();
        private Dictionary<string, int> activeDisplays = new Dictionary<string, int>();
        private List<SessionPlaybackPauseHandle> sessionPlaybackPauseHandles = new List<SessionPlaybackPauseHandle>();
        private readonly Dictionary<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty, TeldeTix.Links.ConcreteLinkProperty> utilLinkData = new Dictionary<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty, TeldeTix.Links.ConcreteLinkProperty>();
        private readonly TeldeTix.Links.ConcreteLinkPropertyProviderEvents<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty> utilLinkPropertyProviderEvents = new TeldeTix.Links.ConcreteLinkPropertyProviderEvents<TeldeTix.Alive.Links.Enumeration.UtilLinkProperty>();
        private IDictionary<KeyCode, KeyStatus> keys = new Dictionary<KeyCode, KeyStatus>();
        private Dictionary<string, Product> products = new Dictionary<string, Product>();
        private readonly Dictionary<string, SubscriptionScopeHandlesSharedData> subscriptionScopeHandlesSharedData = new Dictionary<string, SubscriptionScopeHandlesSharedData>();
        private readonly Dictionary<string, Dictionary<string, string>> publicConfigurationOptions = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<Device> deviceList = new List<Device>();
        private readonly List<FeedbackClassImpl> feedbackList = new List<FeedbackClassImpl>();
        private TeldeTix.Collections.ReadOnlyArrayView<OneBasedFeedbackChannelNumber> allFeedbackChannelNumbers = TeldeTix.Collections.ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty;
        private readonly HashSet<string> individuallyRequestedMeasurements = new HashSet<string>();
        private Dictionary<string, DataChannel> dataChannels = new Dictionary<string, DataChannel>();
        private Dictionary<string, SpectralDataChannel> spectralDataChannels = new Dictionary<string, SpectralDataChannel>();
        private Dictionary<string, UrgentMeasurementEvent> urgentMeasurementSubscribers = new Dictionary<string, UrgentMeasurementEvent>();
        private readonly Dictionary<DeviceSensorHintsSharedData.CompositeKey, DeviceSensorHintsSharedData> deviceSensorHintsSharedData = new Dictionary<DeviceSensorHintsSharedData.CompositeKey, DeviceSensorHintsSharedData>();
        private Dictionary<TeldeTix.Links.Enumeration.FeedbackLinkProperty, TeldeTix.Links.ConcreteLinkProperty> feedbackLinkData = new Dictionary<TeldeTix.Links.Enumeration.FeedbackLinkProperty, TeldeTix.Links.ConcreteLinkProperty>();
        private TeldeTix.Links.ConcreteLinkPropertyProviderEvents<TeldeTix.Links.Enumeration.FeedbackLinkProperty> feedbackLinkPropertyProviderEvents = new TeldeTix.Links.ConcreteLinkPropertyProviderEvents<TeldeTix.Links.Enumeration.FeedbackLinkProperty>();
        private Dictionary<TeldeTix.Links.Enumeration.GenericLinkProperty, TeldeTix.Links.ConcreteLinkProperty> genericLinkData = new Dictionary<TeldeTix.Links.Enumeration.GenericLinkProperty, TeldeTix.Links.ConcreteLinkProperty>();
        private TeldeTix.Links.ConcreteLinkPropertyProviderEvents<TeldeTix.Links.Enumeration.GenericLinkProperty> genericLinkPropertyProviderEvents = new TeldeTix.Links.ConcreteLinkPropertyProviderEvents<TeldeTix.Links.Enumeration.GenericLinkProperty>();
        private List<KeyValuePair<int, ButtonsQueue>> joystickButtonsByFrame = new List<KeyValuePair<int, ButtonsQueue>>();
        private Dictionary<string, MeasurementImpl> measurementByIdMap = new Dictionary<string, MeasurementImpl>();
        private Dictionary<string, MeasurementImpl> measurementByXmlAttributeMap = new Dictionary<string, MeasurementImpl>();
        private XmlDocument m_XMLDataIn = new XmlDocument();
        private bool internetAccessEnabled = true;
        private List<DisplayPause> displayPauseHandles = new List<DisplayPause>();
        private List<SessionPauseHandle> sessionPauseHandles = new List<SessionPauseHandle>();

        public ClientRole Role
        {
            get { return CommonPackageConfig.ClientRole; }
        }

        private void VerifySocketServerAuthResponseSeed(string seedString, ref long? parsedSeed)
        {
            if (parsedSeed == null) return;

            if (TeldeTix.Project.Config.CurrentVersion.Value == TeldeTix.Project.Version.Ease)
            {
                parsedSeed = null;
                return;
            }
            
            if (parsedSeed.Value == UNUSED_TRIAL_FEATURE_SEED)
            {
                runMode = RunMode.SingleLevel;
            }
            else
            {
                parsedSeed = null;
                Debug.LogError("The server has provided an invalid seed for authentification!");
            }
        }

        private void OnSocketClientServerAuthenticationComplete(string parentDisplay)
        {
            Debug.Log("Verified");
            SVSetBackgroundSoundType((int)BackgroundSound, false);
            if (!mAdvancedGraphing)
            {
                SendCurrentTemperatureScaleSelection();
                switch(SessionPlaybackDataSavingEnabled)
                {
                    case true:
                        SendSessionPlaybackDataSavingEnabled();
                        break;
                    case false:
                        SendSessionPlaybackDataSavingDisabled();
                        break;
                }
            }

            if(sectionToOpenAfterAuthentification == Nav.Section.Unknown)
            {
                SVGetCurrentUser();
            }
            else
            {
                Nav.instance.OpenSection(sectionToOpenAfterAuthentification);
            }
                
            Debug.Log("Connected to TeldeTix Data Socket.");
        }

        public string ParentDisplay { get; private set; }

        private void ParseSocketServerAuthResponse(string valueString, string seedString, string parentDisplay)
        {
            if(authStage != 1)
            {
                Debug.LogError("authStage is " + authStage);
                return;
            }
            
            if(authQuery == 0)
            {
                Debug.LogError("authQuery is 0");
                return;
            }

            long? parsedSeed = null;

            long parsedSeedUntyped;
            if (!string.IsNullOrEmpty(seedString) && long.TryParse(seedString, out parsedSeedUntyped))
                parsedSeed = parsedSeedUntyped;

            VerifySocketServerAuthResponseSeed(seedString, ref parsedSeed);

            long parsedValue = Convert.ToInt64(valueString, 10);

            bool isAuthenticated = false;
            if (parsedSeed != null)
                isAuthenticated = CreateFeatureVerificationResponse(authQuery, parsedSeed.Value) == parsedValue;
            else
                isAuthenticated = VerifySocketAuthenticationResponse(authQuery, parsedValue);
            if(isAuthenticated)
            {
                authStage = 2;
                ParentDisplay = parentDisplay;
                OnSocketClientServerAuthenticationComplete(parentDisplay);
            }
            else
            {
                ShutDownImmediate();
            }
        }
        
        static readonly SVClient.CommonPackageConfigImpl CommonPackageConfig = new CommonPackageConfigImpl();

        private void ParseSocketServerAuthResponse(XmlElement xmlElement)
        {
            XmlAttribute valueAtt = xmlElement.Attributes[RenviTor.ATT_AUTH_RESPONSE.ToString()];

            if (valueAtt == null)
            {
                Debug.LogError("ATT_AUTH_RESPONSE attribute is missing");
                return;
            }
            if (string.IsNullOrEmpty(valueAtt.Value))
            {
                Debug.LogError("ATT_AUTH_RESPONSE attribute value is empty");
                return;
            }

            string seedString = xmlElement.Attributes[RenviTor.ATT_VALUE.ToString()]?.Value ?? "";

            string parentDisplay = xmlElement.Attributes["ParentDisplay"]?.Value ?? "";

            ParseSocketServerAuthResponse(valueAtt.Value, seedString, parentDisplay);
        }

        public bool IsAuth()
        {
            return IsConnected() && (authStage == 2);
        }
#region ********** REQUEST & RESPONSE *************

        [SerializeField, HideInInspector] private string sServer="127.0.0.1";

		////----- Connecting -----
        private bool DefaultEstablishConnection(string serverIPString = "127.0.0.1", int serverPort = 20204)
        {
            CloseConnection();
            
            m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_Socket.Blocking = true;
            try
            {
                // Establish the remote endpoint for the socket.
                IPAddress ipAddress = IPAddress.Parse(serverIPString);
                var remoteEP = new IPEndPoint(ipAddress, serverPort);

                // Connect the socket to the remote endpoint. Catch any errors.
                m_Socket.Connect(remoteEP);
                return true;
            }
            catch (SocketException se)
            {
                Debug.LogError(se.Message + ": " + se.NativeErrorCode);
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message + "  " + e.ToString());
            }

            m_Socket.Close();
            m_Socket = null;
            return false;
        }

		private void CloseConnection()
		{
            authStage = 0;
            authQuery = 0;
            if (m_Socket != null)
            {
                m_Socket.Close();
                m_Socket = null;
            }
		}

		public bool IsConnected()
		{
			return(m_Socket != null);
		}

		private void OnBeforeClose()
		{
			if (IsConnected() && sessionRecording && !mAdvancedGraphing && runMode != SVClient.RunMode.SingleLevel)
			{
				SVSessionStop();
			}
		}

		public void Close()
		{
			OnBeforeClose();
			CloseConnection();
		}
#endregion ********** REQUEST & RESPONSE *************

        //////-----RENVITORClient-----

        ////----- Write & Read -----

        byte[] lastReceivedBytes = new byte[1450];
        char[] lastReceivedChars = new char[1450];
        int lastNumBytesRead = 0;

        Decoder utf8Decoder = Encoding.UTF8.GetDecoder();

        private int Receive(char[] buffer)
        {
	        int numBytesRead = 0;
	        numBytesRead = m_Socket.Receive(lastReceivedBytes, lastReceivedBytes.Length, SocketFlags.None);
	        lastNumBytesRead = numBytesRead;
            return utf8Decoder.GetChars(lastReceivedBytes, 0, numBytesRead, buffer, 0);
        }
		
        XMLPacketAssembler xmlPacketAssembler = new XMLPacketAssembler();

        /// <summary>
        /// Try to read some text off the network, parse it, and append to the current XML packet.
        /// </summary>
        public bool ReceiveData(object locker = null)
        {
			try
			{
	            int numCharsRead = Receive(lastReceivedChars);
	            if (numCharsRead != 0)
				{					
                    xmlPacketAssembler.ProcessNullTerminated(lastReceivedChars, numCharsRead, locker);
				}
	            else if (lastNumBytesRead == 0)
	            {
	                return false;
	            }
			}
			catch (SocketException se)
			{
                Debug.LogException(se);

                if ((int)se.SocketErrorCode == 10060 || (int)se.SocketErrorCode == 10054 || (int)se.SocketErrorCode == 10053)
	            {
	                return false;
	            }
			}
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return true;
        }
        
        public int ParseIncomingXMLPackets(int maxNumPacketsToParse, object locker = null)
        {
            int numPacketsParsed;
            if (locker != null)
            {
                lock(locker)
                {
                    numPacketsParsed = DoParseIncomingXMLPackets(maxNumPacketsToParse);
                }
            }
            else
            {
                numPacketsParsed = DoParseIncomingXMLPackets(maxNumPacketsToParse);
            }
            return numPacketsParsed;
        }

        public int ParseIncomingXMLPackets(object locker = null)
        {
            int numPacketsParsed;
            if (locker != null)
            {
                lock(locker)
                {
                    numPacketsParsed = DoParseIncomingXMLPackets(int.MaxValue);
                }
            }
            else
            {
                numPacketsParsed = DoParseIncomingXMLPackets(int.MaxValue);
            }
            return numPacketsParsed;
        }

        private int DoParseIncomingXMLPackets(int maxNumPacketsToParse)
        {
            int numPacketsParsed = 0;
            if(xmlPacketAssembler.IsQuitPacketPosted)
            {
                ShutDownImmediate();
            }
            else if (maxNumPacketsToParse == int.MaxValue)
            {
                while(xmlPacketAssembler.HasMorePackets)
                {
                    Parse(xmlPacketAssembler.NextPacket);
                    numPacketsParsed++;
                }
            }
            else
            {
                while(maxNumPacketsToParse > 0 && xmlPacketAssembler.HasMorePackets)
                {
                    maxNumPacketsToParse--;
                    Parse(xmlPacketAssembler.NextPacket);
                    numPacketsParsed++;
                }
            }
            return numPacketsParsed;
        }

        public void XMLPostQuitPacket(object locker = null)
        {
            if (locker != null)
            {
                lock(locker)
                {
                    xmlPacketAssembler.PostQuitPacket();
                }
            }
            else
            {
                xmlPacketAssembler.PostQuitPacket();
            }
        }

        public struct AudioFileInfo
        {
            private object id;
            private string userFriendlyName;

            public AudioFileInfo(object _id, string _userFriendlyName)
            {
                id = _id;
                userFriendlyName = _userFriendlyName;
            }

            public object ID
            {
                get { return id; }
                set { id = value; }
            }

            public string UserFriendlyName
            {
                get { return userFriendlyName; }
                set { userFriendlyName = value; }
            }
        }

        public struct VideoItem
        {
            private string sessionType;
            private string sessionSubType;

            public VideoItem(string sess, string sessSub)
            {
                sessionType = sess;
                sessionSubType = sessSub;
            }

            public string SessionType
            {
                get { return sessionType; }
                set { sessionType = value; }
            }

            public string SessionSubType
            {
                get { return sessionSubType; }
                set { sessionSubType = value; }
            }
        }

        public class FileSavedEventArgs : EventArgs
        {
            protected string fileName = string.Empty;
            protected string message = string.Empty;

            public FileSavedEventArgs(string fileName, string message)
            {
                if (fileName != null)
                    this.fileName = fileName;
                if (message != null)
                    this.message = message;
            }

            public FileSavedEventArgs(string fileName) : this(fileName, null)
            {
            }

            public string FileName
            {
                get { return fileName; }
            }

            public string Message
            {
                get { return message; }
            }
        }

        private partial class AdvancedMutableSubSessionReview : MutableSubSessionReview
        {
            private const int statisticCount = 6;

            private HashSet<string> measurementsWithArbitraryUnits;
            protected State state;
            protected int completedSubSessionsCount;
            protected List<AdvancedMutableResultSet> pendingResultSets = new List<AdvancedMutableResultSet>();
            protected Dictionary<string, int> measurementCounters = new Dictionary<string, int>();

            public AdvancedMutableSubSessionReview(string _sessionFileName, int _subSessionCount, SVSession session)
                : base(_sessionFileName, _subSessionCount)
            {
                if (session == null) return;

                IList<SVSession.ScalarMeasurement> measurements = session.GetMeasurements();
                if (measurements == null) return;

                for (int i = 0; i < measurements.Count; i++)
                {
                    SVSession.ScalarMeasurement measurement = measurements[i];
                    if (!measurement.ArbitraryUnits) continue;

                    if (measurementsWithArbitraryUnits == null)
                        measurementsWithArbitraryUnits = new HashSet<string>();
                    measurementsWithArbitraryUnits.Add(measurement.ID);
                }
            }

            public State CurrentState
            {
                get { return state; }
                set { state = value; }
            }

            public int CompletedSubSessionsCount
            {
                get { return completedSubSessionsCount; }
                set { completedSubSessionsCount = value; }
            }

            public bool MeasurementUsesArbitraryUnits(string measurementId)
            {
                if (measurementsWithArbitraryUnits == null)
                    return false;
                return measurementsWithArbitraryUnits.Contains(measurementId);
            }

            public void IncrementMeasurementCounter(string measurementID)
            {
                int count = 0;
                measurementCounters.TryGetValue(measurementID, out count);
                measurementCounters[measurementID] = count + 1;
            }

            public override SubSessionReview.ResultSet ProcessQuery(string subSessionName, string measurementID)
            {
                var resultSet = new AdvancedMutableResultSet();
                if (subSessionName != string.Empty)
                    resultSet.Flags |= AdvancedMutableResultSet.RequestFlags.BySubSessionName;
                if (measurementID != string.Empty)
                    resultSet.Flags |= AdvancedMutableResultSet.RequestFlags.ByMeasurement;
                resultSet.SubSessionName = subSessionName;
                resultSet.MeasurementID = measurementID;

                if (state == State.Complete)
                {
                    resultSet.Ready = true;
                }
                else if (state == State.None || state == State.PartiallyComplete || state == State.PendingPartialCompletion)
                {
                    AdvancedMutableResultSet.RequestFlags flags = resultSet.Flags;
                    if (flags == AdvancedMutableResultSet.RequestFlags.Any)
                    {
                        if (state == State.None)
                        {
                            if (subSessions.Length != 0)
                            {
                                state = State.PendingCompletion;
                                SVClient.instance.RequestSubSessionReviewData(SessionFileName, string.Empty, string.Empty);
                            }
                            else
                            {
                                resultSet.Ready = true;
                            }
                        }
                        else
                        {
                            Debug.LogError("NOT IMPLEMENTED!");
                        }
                    }
                    else if (flags == AdvancedMutableResultSet.RequestFlags.All)
                    {
                        Debug.LogError("NOT IMPLEMENTED!");
                    }
                    else if ((flags & AdvancedMutableResultSet.RequestFlags.BySubSessionName) == AdvancedMutableResultSet.RequestFlags.BySubSessionName)
                    {
                        Debug.LogError("NOT IMPLEMENTED!");
                    }
                    else if ((flags & AdvancedMutableResultSet.RequestFlags.ByMeasurement) == AdvancedMutableResultSet.RequestFlags.ByMeasurement)
                    {
                        if (state == State.None)
                            state = State.PendingPartialCompletion;
                        if (!RequestMissingMeasurements(measurementID))
                            resultSet.Ready = true;
                    }
                }

                if (!resultSet.Ready)
                    pendingResultSets.Add(resultSet);
                return resultSet;
            }

            public override bool Advance(SubSessionReview.ResultSet resultSet)
            {
                bool advanced = false;
                var advancedResultSet = resultSet as AdvancedMutableResultSet;
                if (advancedResultSet == null || !advancedResultSet.Ready)
                    return advanced;

                AdvancedMutableResultSet.RequestFlags flags = advancedResultSet.Flags;
                if (flags == AdvancedMutableResultSet.RequestFlags.Any)
                {
                    if (advancedResultSet.Initialized)
                    {
                        advanced = true;
                        advancedResultSet.Statistic++;
                        if ((int)advancedResultSet.Statistic >= statisticCount)
                        {
                            advancedResultSet.Statistic = SubSessionReview.SubSession.Measurement.Statistic.Average;
                            advancedResultSet.MeasurementIndex++;
                            SubSessionReview.SubSession subSession = base[advancedResultSet.SubSessionIndex];
                            if (advancedResultSet.MeasurementIndex >= subSession.MeasurementCount)
                            {
                                advancedResultSet.MeasurementIndex = 0;
                                advancedResultSet.SubSessionIndex++;
                                if (advancedResultSet.SubSessionIndex >= actualSubSessionCount)
                                    advanced = false;
                            }
                        }
                    }
                    else if (actualSubSessionCount > 0 && advancedResultSet.SubSessionIndex < actualSubSessionCount && base[0].MeasurementCount > 0)
                    {
                        advancedResultSet.Statistic = SubSessionReview.SubSession.Measurement.Statistic.Average;
                        advancedResultSet.Initialized = true;
                        advanced = true;
                    }

                    if (advanced)
                    {
                        SubSessionReview.SubSession subSession = base[advancedResultSet.SubSessionIndex];
                        advancedResultSet.SubSessionName = subSession.Name;
                        advancedResultSet.SubSessionEmotion = subSession.Emotion;
                        advancedResultSet.SubSessionStartTime = subSession.StartTime;
                        advancedResultSet.SubSessionEndTime = subSession.EndTime;
                        advancedResultSet.MeasurementID = subSession[advancedResultSet.MeasurementIndex].Name;
                        float value = 0f;
                        subSession[advancedResultSet.MeasurementIndex].TryGetValue(advancedResultSet.Statistic, out value);
                        advancedResultSet.StatisticValue = value;
                    }
                }
                else if (flags == AdvancedMutableResultSet.RequestFlags.All)
                {
                    Debug.LogError("NOT IMPLEMENTED!");
                }
                else if ((flags & AdvancedMutableResultSet.RequestFlags.BySubSessionName) == AdvancedMutableResultSet.RequestFlags.BySubSessionName)
                {
                    Debug.LogError("NOT IMPLEMENTED!");
                }
                else if ((flags & AdvancedMutableResultSet.RequestFlags.ByMeasurement) == AdvancedMutableResultSet.RequestFlags.ByMeasurement)
                {
                    if (advancedResultSet.Initialized)
                    {
                        advanced = true;
                        advancedResultSet.Statistic++;
                        if ((int)advancedResultSet.Statistic >= statisticCount)
                        {
                            advancedResultSet.Statistic = SubSessionReview.SubSession.Measurement.Statistic.Average;
                            advancedResultSet.SubSessionIndex++;
                            if (advancedResultSet.SubSessionIndex >= base.SubSessionCount)
                            {
                                advanced = false;
                            }
                            else
                            {
                                SubSessionReview.SubSession subSession = base[advancedResultSet.SubSessionIndex];
                                advancedResultSet.MeasurementIndex = subSession.GetMeasurementIndex(advancedResultSet.MeasurementID);
                            }
                        }
                    }
                    else if (actualSubSessionCount > 0 && advancedResultSet.SubSessionIndex < actualSubSessionCount)
                    {
                        SubSessionReview.SubSession firstSubSession = base[0];
                        if (firstSubSession.MeasurementCount > 0)
                        {
                            advancedResultSet.MeasurementIndex = firstSubSession.GetMeasurementIndex(advancedResultSet.MeasurementID);
                            advancedResultSet.Statistic = SubSessionReview.SubSession.Measurement.Statistic.Average;
                            advancedResultSet.Initialized = true;
                            advanced = true;
                        }
                    }

                    if (advanced)
                    {
                        SubSessionReview.SubSession subSession = base[advancedResultSet.SubSessionIndex];
                        advancedResultSet.SubSessionName = subSession.Name;
                        advancedResultSet.SubSessionEmotion = subSession.Emotion;
                        advancedResultSet.SubSessionStartTime = subSession.StartTime;
                        advancedResultSet.SubSessionEndTime = subSession.EndTime;
                        float value = 0f;
                        if (advancedResultSet.MeasurementIndex >= 0)
                            subSession[advancedResultSet.MeasurementIndex].TryGetValue(advancedResultSet.Statistic, out value);
                        advancedResultSet.StatisticValue = value;
                    }
                }

                return advanced;
            }
        }
    }
