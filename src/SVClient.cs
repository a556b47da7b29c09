/*
 * Handles the client side of an XML command link to a local server. `ParseCmd` reads the command
 * name from each incoming element and turns it into state changes, UI navigation or events that
 * other components subscribe to. The session clock is kept on the client: it is created lazily and
 * driven by the Session* commands, which can also carry the server's elapsed time. Property
 * responses go through `propertyDictionary`, where a count of pending requests decides whether a
 * reply's value is kept. Many commands are handled only when the build is not an advanced-graphing
 * version, and every element is finally passed to the advanced-graphing session review parser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Xml;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Diagnostics;
using TeldeTix.Games;
using TeldeTix.Input;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Project;
using TeldeTix.Session;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Util;
using TeldeTix.SessionStatistics;
using Version = TeldeTix.Project.Version;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IServerDisplayManager, ISessionManager, ISessionStatisticProvider
{
    #region Members part 1

    /// <summary>
    /// Turned on by the `EmotionDetection` server command; `ParseCmd` has no command that turns it
    /// back off.
    /// </summary>
    public bool mEmotionDetection = false;

    public Nav.Section sectionToOpenAfterAuthentification = Nav.Section.MainMenu;

    private bool mDoZero = false; // this is toggled with "zero" command from server
    
    /// <summary>
    /// Cleared by the `SessionStop` command.
    /// </summary>
    private bool sessionRecording = false;
    private int sessionPauseRequestCount = 0;
    
    //LEX
    private bool userListChanged = false;
    /// <summary>
    /// Handshake flags for user data; `SetUser` fills `currentUserReturned` and `userFound`
    /// depending on whether the server named a current user.
    /// </summary>
    private bool userListReturned = false;
    private bool userDataRecvd = false;
    private bool currentUserReturned = false;
    private bool testListReturned = false;
    private bool testReturned = false;
    private bool sessionParsed = false;
    private bool userFound = false;
    /// <summary>
    /// Starts at -1 until a coach page is assigned.
    /// </summary>
    public int coachPage = -1;
    public bool coachPageReturned = false;
    public bool coachEndReturned = false;
    /// <summary>
    /// Display duration taken from the `DisplayText` command's time attribute, stored together with
    /// `suggestionType`.
    /// </summary>
    private float suggestionTime = 0f;
    private SuggestionType suggestionType = SuggestionType.OK;
    private bool suggestionIsReceived = false;
    private bool userProgressNotificationReceived = false;
    private uint processIDToAllowSetForegroundWindow = 0; //the process to allow to set foreground window to OUR window.
    private RequestResult<List<string>> userImportList;
    /// <summary>
    /// Set from the `RunMode` property response; `RunMode.SingleLevel` changes how `SetUser` is
    /// handled.
    /// </summary>
    private RunMode runMode = RunMode.Normal;
    /// <summary>
    /// Set by `SetBackgroundSoundType` by casting the received integer straight to the enum, so an
    /// undefined integer is stored as it is.
    /// </summary>
    private BackgroundSoundType backgroundSound = BackgroundSoundType.Off;
    private bool completedVideosAreRequested = false;
    /// <summary>
    /// Stays null until the `AdvancedGraphing` command assigns it or until `InstanceNumber` is read
    /// in a build that is not advanced graphing.
    /// </summary>
    private int? instanceNumber = null;

    #endregion Members part 1

    #region Cumulative time calculated by client

    private StopWatch sessionTimer = null;

    /// <summary>
    /// Lazily creates the session clock and pauses it right away, so it does not run until a
    /// `SessionStart` or `SessionResume` command arrives.
    /// </summary>
    private StopWatch SessionTimer
    {
        get
        {
            if (sessionTimer != null)
            {
                return sessionTimer;
            }

            sessionTimer = new StopWatch();
            sessionTimer.Pause();

            return sessionTimer;
        }
    }

    /// <summary>
    /// Elapsed session time as kept by the client clock; reading it creates the paused clock if it
    /// does not exist yet.
    /// </summary>
    public float SessionTime
    {
        get { return SessionTimer.Time; }
    }

    #endregion
    #region User prompt

    string requestedSessionFileName = null;

    bool userPromptRequestReceived = false;
    #endregion User prompt

    #region Members part 2
    bool clinicalVersionDeviceConfigurationSettingsApplied = false;
    /// <summary>
    /// Three nullable audio modes: the preference, the mode this client currently uses, and the
    /// last mode the server reported that the client accepted (null when the client overrode it).
    /// </summary>
    SessionAudioMode? sessionAudioModePreference = null;
    SessionAudioMode? currentSessionAudioMode = null;
    SessionAudioMode? serverSideSessionAudioMode = null;
    /// <summary>
    /// Backing value written by the Fahrenheit and Celsius commands; comparisons in `ParseCmd` go
    /// through the `CurrentTemperatureScale` property instead.
    /// </summary>
    TemperatureScale? currentTemperatureScale = null;
    float? skinConductanceUnits = null;
    SCLUnits? rawSCLUnits = null;
    /// <summary>
    /// Filled by the `SetGoNogoSessions` command, which stores an empty string when the value
    /// attribute is missing.
    /// </summary>
    RequestResult<string> goNogoSessionsRequest;

    #endregion Members part 2

    #region IBreathPacer Members

    #endregion IBreathPacer Members

    #region IClient implementation

    #region Members part 1

    SessionPlaybackCtx sessionPlayback;

    #endregion Members part 1

    /// <summary>
    /// Created together with the component and never replaced, because the field is readonly.
    /// </summary>
    public readonly AdvancedGraphing.SessionReview AdvancedGraphingSessionReview = new AdvancedGraphing.SessionReview();

    private bool isClinicalVersion = false;

    private bool isPioneerVersion = false;

    private bool? isPioneerPlusVersion = null;

    #region Members part 2

    bool adaptiveBehaviourAllowed;
    bool customBehaviourAllowed;

    #endregion Members part 2

    #endregion IClient implementation

    #region Members part 1

    private IEnumerator shutdownStageCoroutine = null;
    private bool shutdownDisabled = false;
    static int mainThreadId;
    #endregion Members part 1

    #region IDeviceManager Members

    private GenericDevice genericDevice = null;

    #endregion IDeviceManager Members

    #region IFeedbackClassRegistry Members

    private FeedbackClassImpl defaultFeedback = null;
    #endregion IFeedbackClassRegistry Members

    #region Members part 3

    private ConcreteDeviceScalarDataChannelEvents scalarDataChannelEvents;
    private ConcreteDeviceSpectralDataChannelEvents spectralDataChannelEvents;
    private IEnumerator onDeviceScalarOrSpectralDataChannelEventsUseStateChangedCoroutine;
    private bool mReceivingMeasurementData;
    private Dictionary<string, string> displayControlSignals;
    private FeedbackChannelHandleSet loadedFeedbackChannelSet;

    public const int NUM_JOYSTICK_AXES = 8;
    public const int MAXBUTTONS = 18;
    private float[] joystickAxis;
    private uint joystickButtons;
    private bool joystickConnected;
    private bool isJoystickInit;

    private bool isMeasurementRegistryReady;
    private bool aliveOnline;
    private int? currentDifficultyLevel;
    private string[] difficultyLevels;
    private int? standardDifficultyLevel;
    private ServerSession serverCurrentSession;
    private ServerSession serverPreviousSession;
    private long authQuery;
    private int authStage;

    /// <summary>
    /// Default address for `EstablishConnection`; this is the loopback address, so by default the
    /// server is expected on the same machine.
    /// </summary>
    public const string ServerIPString = "127.0.0.1";
    public const int ServerPort = 20204;
    private Socket m_Socket;
    public const int MaxPacketDataSize = 1450;

    #endregion Members part 3

    #region ISessionStatisticsProvider implementation
    /// <summary>
    /// Raised by the `HeartBeat` command with the value, the time in seconds, and the optional
    /// measurement id.
    /// </summary>
    public event HeartBeatEventDelegate HeartBeatEventHandler;
    public event UserSystemEventDelegate UserSystemEventHandler;
    #endregion ISessionStatisticsProvider implementation

    #region ISessionManager implementation
    public event NewSessionEventDelegate NewSessionEventHandler;
    public event EventHandler<FileSavedEventArgs> ScreenshotSavedEvent;
    public event OnSessionNotesEventDelegate OnSessionNotesEventHandler;
    /// <summary>
    /// Raised by `AddMarker`; its arguments are the time first and then the value, which is the
    /// reverse of the heartbeat event's order.
    /// </summary>
    public event MarkerAddEventDelegate MarkerAdd;
    /// <summary>
    /// Raised only when the `AdvancedGraphing` command actually changes the instance number.
    /// </summary>
    public event Action InstanceNumberAssign;

    /// <summary>
    /// Outside advanced graphing the number defaults to 1 the first time it is read. In advanced
    /// graphing it stays null until the server assigns one.
    /// </summary>
    public int? InstanceNumber
    {
        get
        {
            if (!instanceNumber.HasValue && !mAdvancedGraphing)
            {
                instanceNumber = 1;
            }

            return instanceNumber;
        }
    }

    /// <summary>
    /// Reads the configured version on each call and is true only for the two advanced-graphing
    /// versions.
    /// </summary>
    public bool mAdvancedGraphing
    {
        get
        {
            Version version = Config.CurrentVersion.Value;

            return version == Version.AdvancedGraphing || version == Version.AdvancedGraphingSoldeTo;
        }
    }

    /// <summary>
    /// Keeps one live instance. A later copy destroys both its component and its GameObject, then
    /// returns before it can overwrite `instance`.
    /// </summary>
    private void Awake()
    {
        if (instance != null)
        {
            Debug.Log("Destroying duplicate SVClient");
            Destroy(this);
            Destroy(gameObject);
            return;
        }

        instance = this;
    }

    /// <summary>
    /// If the connection attempt fails, the client shuts down immediately and the method returns
    /// false.
    /// </summary>
    public bool EstablishConnection(string serverIPString = ServerIPString, int serverPort = ServerPort)
    {
        if (DefaultEstablishConnection(serverIPString, serverPort))
        {
            return true;
        }

        ShutDownImmediate();
        return false;
    }

    /// <summary>
    /// Routes a labelled text value to every graph layout that currently exists. Ids other than
    /// `SessionTime` and `AverageHRV` are ignored.
    /// </summary>
    private void UpdateSessionAverageHRV(string id, string text)
    {
        if (id == "SessionTime")
        {
            if (GraphLayoutBase.instance != null)
            {
                GraphLayoutBase.instance.SessionTime = text;
            }

            if (GraphTrainingLayout.instance != null)
            {
                GraphTrainingLayout.instance.SessionTime = text;
            }
        }
        else if (id == "AverageHRV")
        {
            if (GraphLayoutBase.instance != null)
            {
                GraphLayoutBase.instance.HRVAverage = text;
            }

            if (GraphTrainingLayout.instance != null)
            {
                GraphTrainingLayout.instance.HRVAverage = text;
            }
        }
    }

    #region Parse utility
    /// <summary>
    /// Dispatches on the element's command attribute. Exactly one branch runs, and then the element
    /// is always also offered to the session review parser at the end.
    /// </summary>
    public void ParseCmd(ref XmlElement rootElement)
    {
        string cmd = rootElement.GetAttribute(RenviTor.ATT_CMD.ToString());

        //D.O.C.
        if (cmd == "SetSecondsPerBreath")
        {
            ActiveUser.instance.SetSecondsPerBreath(Convert.ToSingle(rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString())));
        }
            //Session Control
        else if (cmd == "SessionPause")
        {
            // Pausing first makes sure the clock is stopped even if no time attribute arrives.
            SessionTimer.Pause();

            XmlAttribute attr;
            int time;

            if ((attr = rootElement.Attributes[RenviTor.ATT_TIME.ToString()]) != null && !string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, out time))
            {
                // The clock restarts at the server's value divided by 1000 and is paused again, so
                // for example 90500 gives 90.5 shown while paused.
                SessionTimer.Start(time / 1000f);
                SessionTimer.Pause();
                Debug.Log("Session time: " + SessionTimer.Time);
            }

            StatusAlert.SetSessionStarted(true);
            StatusAlert.SetSessionPaused(true);
        }
        else if (cmd == "SessionStart")
        {
            // Resetting to zero first means that a start without a valid time attribute begins a
            // fresh count.
            SessionTimer.Start(0);
            XmlAttribute attr;
            int time;

            if ((attr = rootElement.Attributes[RenviTor.ATT_TIME.ToString()]) != null && !string.IsNullOrEmpty(attr.Value) && Int32.TryParse(attr.Value, out time))
            {
                // A valid time attribute resumes the count from the server's position; for example
                // 1200 continues from 1.2.
                SessionTimer.Start(time / 1000f);
                Debug.Log("Session time: " + SessionTimer.Time);
            }

            StatusAlert.SetSessionStarted(true);
            StatusAlert.SetSessionPaused(false);
        }
        else if (cmd == "SessionStop")
        {
            // The clock is reset to zero and left paused until the next start.
            SessionTimer.Start(0f);
            SessionTimer.Pause();

            // XML - make sure sessions don't continue
            sessionRecording = false;

            StatusAlert.SetSessionPaused(false);
            StatusAlert.SetSessionStarted(false);
        }
        else if (cmd == "SessionResume")
        {
            SessionTimer.Resume();
            StatusAlert.SetSessionStarted(true);
            StatusAlert.SetSessionPaused(false);
        }

        else if (cmd == "SetUser")
        {
            // Any earlier user's session directory is cleared before the new user is handled.
            userSessionsDirectoryPath = string.Empty;

            bool parseFeasible = true;


            // This is the normal path, outside advanced graphing and single-level mode.
            if (!mAdvancedGraphing && runMode != RunMode.SingleLevel)
            {
                Debug.Log("SetUser xml received.  Setting currentUserReturned = true");

                string currentUser = rootElement.GetAttribute(RenviTor.ATT_USERNAME.ToString());

                // no currently selected user, have to put up user selection page
                if (currentUser == "")
                {
                    Debug.Log("No current user selected, requesting user list");
                    userFound = false;
                }
                else
                {
                    Debug.Log("Current user found, requesting user data");
                    ActiveUser.instance.Name = currentUser;
                    currentUserReturned = true;
                    userFound = true;
                    SVRequestUserData(currentUser);

                    //Clear graph data in AG1WD
                    SessionReview.Clear();
                }

                // The user list is requested in this branch whether or not a current user was
                // named.
                RequestUserListFromServer();

                // clear any tests cached on the Flare machine
                TestData.psychTests.Clear();
                TestData.psychTest.Init();
            }
            else
            {
                string user = rootElement.GetAttribute(RenviTor.ATT_USERNAME.ToString());

                // In single-level mode the command is ignored when a user is already selected or
                // the name is empty, which keeps the first selection.
                if (runMode == RunMode.SingleLevel)
                {
                    if (ActiveUser.instance.GetIsUserSelected() || user == string.Empty)
                    {
                        parseFeasible = false;
                    }
                }

                if (parseFeasible)
                {
                    ActiveUser.instance.Name = user;
                    ActiveUser.instance.DataLoaded = false;
                    SVRequestUserData(user);
                }
            }

            // The default breath-hold settings of 0.1, 0.1 and total breath time are sent only
            // when the user change was accepted.
            if (parseFeasible)
            {
                // X - default breath hold parameters
                // max hold proportion
                SVSetBreathHoldInPercent(0.1f);

                // encouraged hold proportion over target
                SVSetBreathHoldOutPercent(0.1f);

                // turn on use of the total breath time
                SVSetUseTotalBreathTime(true);
            }
        }

        else if (cmd == "SetProperty")
        {
            if (rootElement.HasAttribute(RenviTor.ATT_TYPE.ToString()))
            {
                string responseType = rootElement.GetAttribute(RenviTor.ATT_TYPE.ToString());
                string val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());

                if (responseType != string.Empty)
                {
                    // In each entry, First is the number of requests still waiting for an answer
                    // and Second is the stored value.
                    Pair<int, RequestResult<string>> requestResult;

                    // These properties are pushed by the server unasked (PlayAudioFile: the display's
                    // answer to a file to play). They count as a fresh response with no outstanding
                    // requests, so their value is always stored.
                    if (responseType == "BVPAvailable"
                        || responseType == "SCLAvailable"
                        || responseType == "PlayAudioFile")
                    {
                        requestResult = new Pair<int, RequestResult<string>>();
                        requestResult.First = 0;
                    }
                    else if (propertyDictionary.TryGetValue(responseType, out requestResult))
                    {
                        // A known property's answer uses up one outstanding request.
                        requestResult.First -= 1;
                    }

                    // Example: two requests are outstanding (2). The first reply brings the count
                    // to 1 and only the count is kept; the second reply brings it to 0 and the
                    // value is stored. A count below zero is logged as an error and nothing is
                    // stored.
                    if (requestResult.First < 0)
                    {
                        Debug.LogError("INVALID PROPERTY RESPONSE COUNT");
                    }
                    else if (requestResult.First == 0)
                    {
                        requestResult.Second = val;
                        propertyDictionary[responseType] = requestResult;
                    }
                    else
                    {
                        propertyDictionary[responseType] = requestResult;
                    }

                    // The display answers a file to play with its duration in seconds.
                    if (responseType == "PlayAudioFile")
                    {
                        // The value is converted to a double with no check, so a value that is not
                        // a number throws here.
                        CustomAudio.AudioLength = Convert.ToDouble(val);
                    }

                    // An empty value selects `RunMode.Normal`; otherwise the unsigned integer is
                    // cast to the enum, so "2" becomes `(RunMode)2`.
                    if (responseType == "RunMode")
                    {
                        RunMode oldRunMode = RunMode.Normal;

                        if (val != string.Empty)
                        {
                            oldRunMode = (RunMode)uint.Parse(val);
                        }

                        SetRunMode(oldRunMode);

                        if (MainMenuLayout.instance != null)
                        {
                            //Do not remove; To fix UI bugs
                            MainMenuLayout.instance.SetNeedsLayout();
                        }
                    }
                }
            }
        }

            //Breath Control
        else if (cmd == "HeartBeat")
        {
            // When attributes are missing or cannot be parsed, the value stays 0 and the time
            // stays -1, so subscribers can tell that no time was sent.
            float valueAsFloat = 0f;

            float time = -1f;

            if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
            {
                float.TryParse(rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString()), out valueAsFloat);
            }

            long timeAsLong = 0;

            if (rootElement.HasAttribute(RenviTor.ATT_TIME.ToString())
                    && long.TryParse(rootElement.GetAttribute(RenviTor.ATT_TIME.ToString()), out timeAsLong))
            {
                // The time is divided by 1000, so 1500 becomes 1.5.
                time = timeAsLong / 1e3f;
            }

            XmlAttribute measurementId = rootElement.Attributes["MeasurementId"];

            HeartBeatEventHandler?.Invoke(valueAsFloat, time, measurementId?.Value);
        }
        else if (cmd == "AddMarker")
        {
            // Both attributes must be present, not empty and parseable; any failure logs a
            // specific error and the marker event is not raised.
            XmlAttribute valueAttr = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];

            if (valueAttr == null)
            {
                Debug.LogError("ATT_VALUE attribute not found!");
            }
            else
            {
                XmlAttribute timeAttr = rootElement.Attributes[RenviTor.ATT_TIME.ToString()];

                float value = 0f;

                long timestamp = 0L;

                if (timeAttr == null)
                {
                    Debug.LogError("ATT_TIME attribute not found!");
                }
                else if (string.IsNullOrEmpty(valueAttr.Value))
                {
                    Debug.LogError("ATT_VALUE attribute value not set!");
                }
                else if (string.IsNullOrEmpty(timeAttr.Value))
                {
                    Debug.LogError("ATT_TIME attribute value not set!");
                }
                else if (!float.TryParse(valueAttr.Value, out value))
                {
                    Debug.LogError("ATT_VALUE attribute is not valid and can not be parsed (" + valueAttr.Value + ")");
                }
                else if (!long.TryParse(timeAttr.Value, out timestamp))
                {
                    Debug.LogError("ATT_TIME attribute is not valid and can not be parsed (" + timeAttr.Value + ")");
                }
                else
                {
                    XmlAttribute measurementId = rootElement.Attributes["MeasurementId"];

                    // The timestamp is divided by 1000 as for heartbeats, so 2500 gives 2.5.
                    MarkerAdd?.Invoke(timestamp / 1e3f, value, measurementId?.Value);
                }
            }
        }

        else if (cmd == "AdvancedGraphing")
        {
            // The previous number is kept so a change can be detected. A missing or invalid
            // attribute resets the number to 1.
            var instanceNumberAttr = rootElement.Attributes["InstanceNumber"];
            var prev = instanceNumber;

            instanceNumber = 1;

            if (instanceNumberAttr != null && int.TryParse(instanceNumberAttr.Value, out var value))
            {
                instanceNumber = value;
            }

            DisableSounds();
            // Because `instanceNumber` is never null at this point, `.Value` is safe here. If
            // `prev` was null, the `HasValue` test short-circuits. Example: `prev` is 1 and the
            // attribute is "2", so the event fires; `prev` is 1 and the attribute is missing, so
            // it does not.
            if (InstanceNumberAssign != null &&
                (prev.HasValue != instanceNumber.HasValue || instanceNumber.Value != prev.Value))
            {
                InstanceNumberAssign();
            }
        }

        else if (cmd == "EmotionDetection")
        {
            mEmotionDetection = true;
        }

        #region Switch data rendering from Fahrenheit to Celsius, and vice versa via right-click on the HRV value

        else if (cmd == "UseFahrenheitScale")
        {
            // Acts only in advanced graphing and only when the scale really changes; subscribers
            // receive the previous scale.
            if (mAdvancedGraphing && CurrentTemperatureScale != TemperatureScale.Fahrenheit)
            {
                var previousTemperatureScale = CurrentTemperatureScale;

                currentTemperatureScale = TemperatureScale.Fahrenheit;

                CurrentTemperatureScaleChanged?.Invoke(previousTemperatureScale);
            }
        }
        else if (cmd == "UseCelsiusScale")
        {
            if (mAdvancedGraphing && CurrentTemperatureScale != TemperatureScale.Celsius)
            {
                var previousTemperatureScale = CurrentTemperatureScale;

                currentTemperatureScale = TemperatureScale.Celsius;

                CurrentTemperatureScaleChanged?.Invoke(previousTemperatureScale);
            }
        }

        #endregion Switch data rendering from Fahrenheit to Celsius, and vice versa via right-click on the HRV value

        #region Closing the open "Session Review" dialog window when the user navigates away

        else if (cmd == "CloseOpenSessionReviewDialog")
        {
            // Does nothing if no training layout is open.
            if (GraphTrainingLayout.instance != null)
            {
                GraphTrainingLayout.instance.CloseOpenSessionReviewDialog();
            }
        }

        #endregion Closing the open "Session Review" dialog window when the user navigates away

        else if (cmd == "SetSessionNotes")
        {
            // Notes are forwarded only when both attributes are present and a subscriber exists.
            XmlAttribute filename = rootElement.Attributes[RenviTor.ATT_FILENAME.ToString()];
            XmlAttribute notes = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
            if ((filename != null) && (notes != null)
                && OnSessionNotesEventHandler != null)
            {
                OnSessionNotesEventHandler(filename.Value, notes.Value);
            }
        }
        else if (cmd == "RestoreUserPreferredLayout")
        {
            AppWindowController.RestoreUserPreferredLayout();
            GraphTrainingLayout.RestoreUserPreferredGraphLayout();
        }
        else if (cmd == "SaveUserPreferredLayout")
        {
            // The window layout is always saved; the graph layout is saved only while a training
            // layout exists.
            AppWindowController.SaveUserPreferredLayout();

            if (GraphTrainingLayout.instance != null)
            {
                GraphTrainingLayout.instance.SaveCurrentGraphLayoutAsUserPreference();
            }
        }
        else if (!mAdvancedGraphing)
        {
            //LEX COACH
            if (cmd == RenviTor.VAL_COACH_SECTION.ToString())
            {
                if (!mAdvancedGraphing)
                {
                    Debug.Log("Setting Limbus section from server.");

                    string section = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());

                    // These two sections may name a training category and item to run, found
                    // through `FindCategory` and `FindItem`.
                    if (section == "GraphTrainingBVP" || section == "FeedbackCalibration")
                    {
                        Game.IRunnable gameRunnable = null;

                        var sessionCategory = rootElement.Attributes[RenviTor.ATT_SESSION_CATEGORY.ToString()];
                        var sessionSubCategory = rootElement.Attributes[RenviTor.ATT_SESSION_SUBCATEGORY.ToString()];

                        // Missing attributes or unknown category or item names leave
                        // `gameRunnable` null, so no game is opened.
                        if (sessionCategory != null && sessionSubCategory != null)
                        {
                            var category = FindCategory(sessionCategory.Value);
                            if (category != null)
                            {
                                var item = category.FindItem(sessionSubCategory.Value);
                                if (item != null)
                                {
                                    // An auto-pilot game is built against this manager. Its own
                                    // item is checked against the requested one both before and
                                    // after auto-pilot is switched on, and the game is run only
                                    // when they match; otherwise the requested item itself is run.
                                    var autoPilotGame = new DualDrive { TrainingCategoryManager = this };

                                    if (autoPilotGame.TrainingCategoryItem != item)
                                    {
                                        autoPilotGame.AutoPilotEnabled = true;
                                    }

                                    if (autoPilotGame.TrainingCategoryItem == item)
                                    {
                                        gameRunnable = autoPilotGame;
                                    }
                                    else
                                    {
                                        gameRunnable = (Game.TrainingCategoryItem)item;
                                    }
                                }
                            }

                        }
                        if (section == "GraphTrainingBVP")
                        {
                            if (gameRunnable != null)
                            {
                                // Catch the playfield we're about to open, to close it immediately if
                                // a sys hint is received.
                                ActiveUser.instance.NextAction = new ActiveUser.Action
                                {
                                    ToExecute = () =>
                                    {
                                        Game.Open(
                                                    new Game.Parameters<Game.IRunnable>
                                                    {
                                                        Data = gameRunnable,
                                                        SecondaryScreenAutoOpeningDisabled = false,
                                                        MicrophoneAudioPromptDisabled = false
                                                    } );
                                    }
                                };
                            }
                            else
                            {
                                // Cancel the above action in case the server didn't specify a class to start - otherwise
                                // the subsequent Feedback Calibration screen will be closed immediately.
                                ActiveUser.instance.NextAction = new ActiveUser.Action();
                            }
                            // The BVP calibration screen opens whether or not a game was found; a
                            // found game is queued to run as the next action.
                            GraphTrainingLayout.OpenFeedbackCalibrationScreen("BVP");
                        }
                        else if (gameRunnable != null)
                        {
                            // For `FeedbackCalibration`, the game is opened directly with
                            // calibration allowed.
                            Game.Open(
                                 new Game.Parameters<Game.IRunnable>
                                 {
                                     Data = gameRunnable,
                                     CalibrationAllowed = true
                                 }
                             );
                        }


                    }
                    else
                    {
                        bool directedByServer = false;
                        // For versions not listed here, directedByServer stays false, no coach page is set,
                        // and the server-directed state is not raised before the Coach section
                        // opens.
                        switch (Config.CurrentVersion.Value)
                        {
                            case Version.Alive:
                            case Version.AdvancedGraphing:
                            case Version.PPZ:
                            case Version.SoldeTo:
                            case Version.AdvancedGraphingSoldeTo:
                                {
                                    directedByServer = true;
                                    ActiveUser.instance.SetCoachPage(section);
                                }
                                break;
                            case Version.ZALRIRA:
                                {
                                    // The navigation bar takes the user's current difficulty
                                    // number, or 0 when it has none.
                                    MMHPIComponentFactory.MMHPIVerticalNavBar.DifficultyIndex = ActiveUser.instance.CurrentDifficultyLevel.Number ?? 0;
                                    directedByServer = true;
                                    ActiveUser.instance.SetCoachPage(section);
                                }
                                break;
                            case Version.Ease:
                                {
                                    // If the section names a playlist item, that item's numeric
                                    // value becomes the coach page. An unknown name or a failed
                                    // parse falls back to video page 10.
                                    bool fallBackToVideoPage = true;
                                    if (Enum.IsDefined(typeof(CoachVideoPlaylist.Item), section))
                                    {
                                        try
                                        {
                                            CoachVideoPlaylist.Item page = (CoachVideoPlaylist.Item)Enum.Parse(typeof(CoachVideoPlaylist.Item), section);
                                            ActiveUser.instance.SetCoachPage(Convert.ToInt32(page));
                                            fallBackToVideoPage = false;
                                        }
                                        catch (ArgumentException ex)
                                        {
                                            Debug.Log(ex.Message);
                                        }
                                    }
                                    if (fallBackToVideoPage)
                                    {
                                        ActiveUser.instance.SetCoachPage(10);
                                        ActiveUser.instance.CoachPageType = ActiveUser.CoachPageTypeEnum.Video;
                                    }
                                }
                                break;
                        }

                        // Going to the main menu marks the coach as completed (if it was not
                        // already) instead of opening the Coach section.
                        if (section == "MainMenu")
                        {
                            if (ActiveUser.instance.IsCompletedCoach() == false)
                            {
                                ActiveUser.instance.SetCompletedCoach(true);
                            }

                            Nav.instance.OpenSection(Nav.Section.MainMenu);
                        }
                        else
                        {
                            if (directedByServer)
                            {
                                ActiveUser.instance.SetDirectedByServer(true);
                            }
                            Nav.instance.OpenSection(Nav.Section.Coach);
                        }
                    }
                }
            }
            else if (cmd == "DisplayText")    //LEX COACH
            {
                // The text and time are read, and the type starts as OK so that a missing or
                // unrecognized value attribute leaves an OK suggestion.
                suggestionText = rootElement.GetAttribute(RenviTor.ATT_TEXT.ToString());
                suggestionTime = Convert.ToSingle(rootElement.GetAttribute(RenviTor.ATT_TIME.ToString()));
                suggestionType = SuggestionType.OK;

                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    try
                    {
                        suggestionType = (SuggestionType)Enum.Parse(typeof(SuggestionType), rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString()));
                    }

                    catch (ArgumentException ex9)
                    {
                        Debug.Log(ex9.Message);
                    }
                }

                SetSuggestionReceived(true);
            }
            else if (cmd == "DisplayEncouragementMessage")    //LEX COACH
            {
                // The server message is kept so that later progress notifications can rebuild the
                // same text.
                encouragementMessageFromServer = rootElement.GetAttribute(RenviTor.ATT_TEXT.ToString());

                // The format gives, for example, "Ann\n\nLevel 3 (Novice) - 120
                // points\n\nmessage".
                encouragementText = String.Format("{0}\n\nLevel {1} ({2}) - {3} points\n\n{4}", ActiveUser.instance.NameToDisplay, ActiveUser.instance.GetLevel(), ActiveUser.instance.GetRank(), ActiveUser.instance.GetPoints(), encouragementMessageFromServer);
            }
            else if (cmd == "NotifyOfUserProgress")    //LEX COACH
            {
                // Level is optional; when present, it updates the user and raises a progress
                // notification.
                if (rootElement.HasAttribute(RenviTor.ATT_LEVEL.ToString()))
                {
                    uint val = uint.Parse(rootElement.GetAttribute(RenviTor.ATT_LEVEL.ToString()));
                    ActiveUser.instance.SetLevel(val);
                    userProgressNotificationText = String.Format("Great Job!  Your stress control level is now {0}.  Your rank is {1}.", val, ActiveUser.instance.GetRank());

                    SetUserProgressNotificationReceived(true);
                }

                // Points are required and rebuild the encouragement text together with the last
                // server message.
                uint points = uint.Parse(rootElement.GetAttribute(RenviTor.ATT_POINTS.ToString()));

                ActiveUser.instance.SetPoints(points);

                encouragementText = String.Format("{0}\n\nLevel {1} ({2}) - {3} points\n\n{4}", ActiveUser.instance.NameToDisplay, ActiveUser.instance.GetLevel(), ActiveUser.instance.GetRank(), points, encouragementMessageFromServer);
            }
            else if (cmd == "Refresh")
            {
                Debug.Log("Refreshing level: " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

                // Refreshes only when the active scene is `MainMenu` and its navigation object
                // exists.
                if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "MainMenu" && MainMenuNav.instance != null)
                {
                    MainMenuNav.instance.RefreshCurrentPage();
                }
            }

            else if (cmd == "SetCoachSuggestionsEnabled")
            {
                // Any positive integer enables this setting, zero or a negative number disables
                // it, and a value that cannot be parsed leaves it unchanged.
                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    string val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
                    int intval = 0;

                    if (Int32.TryParse(val, out intval))
                    {
                        coachSuggestionsEnabled = (intval > 0);
                    }
                }
            }
            else if (cmd == "SetAlwaysUnlockMainMenu")
            {
                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    string val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
                    int intval = 0;

                    if (Int32.TryParse(val, out intval))
                    {
                        alwaysUnlockMainMenu = (intval > 0);
                    }
                }
            }
            else if (cmd == "AllowSetForegroundWindow")
            {
                // Resetting to 0 first means a missing or invalid value clears any earlier
                // permitted process id.
                processIDToAllowSetForegroundWindow = 0;

                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    string val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
                    uint intval = 0;

                    if (uint.TryParse(val, out intval))
                    {
                        processIDToAllowSetForegroundWindow = intval;
                    }
                }
            }
            else if (cmd == "LoadLevel")
            {
                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    // Stores the level name, then tries to open it at once.
                    singleLevelToLoad = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
                    TryOpenSingleLevel(false);
                }
            }

            else if (cmd == "SetAudioMode")
            {
                // Only the `Session` audio type is handled; any other type is ignored.
                XmlAttribute typeAttr = rootElement.Attributes[RenviTor.ATT_TYPE.ToString()];

                if ((typeAttr != null) && (typeAttr.Value == "Session"))
                {
                    XmlAttribute valueAttr = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];

                    // The server value is accepted only if the checks below keep it; otherwise the
                    // field stays null.
                    serverSideSessionAudioMode = null;

                    var modeParsed = false;

                    if ((valueAttr != null) && (!string.IsNullOrEmpty(valueAttr.Value)))
                    {
                        try
                        {
                            serverSideSessionAudioMode = (SessionAudioMode)Enum.Parse(typeof(SessionAudioMode), valueAttr.Value);

                            modeParsed = true;

                            // Builds that are not Pioneer only allow `NeverRecordAudio`; any other
                            // mode from the server is rejected and answered with
                            // `NeverRecordAudio`.
                            if (!IsPioneerVersion)
                            {
                                if (serverSideSessionAudioMode.Value != SessionAudioMode.NeverRecordAudio)
                                {
                                    serverSideSessionAudioMode = null;

                                    SendSessionAudioMode(SessionAudioMode.NeverRecordAudio);
                                }
                            }
                            else if ((currentSessionAudioMode != null) && (serverSideSessionAudioMode.Value != currentSessionAudioMode.Value))
                            {
                                serverSideSessionAudioMode = null;

                                SendSessionAudioMode(currentSessionAudioMode.Value);
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError(ex.Message);
                        }
                    }

                    // If the value was missing or not a valid name, the client sends its own
                    // choice: `NeverRecordAudio` in builds that are not Pioneer, otherwise its
                    // current mode or, if it has none, its preference.
                    if (!modeParsed)
                    {
                        if (!IsPioneerVersion)
                        {
                            SendSessionAudioMode(SessionAudioMode.NeverRecordAudio);
                        }
                        else if (currentSessionAudioMode == null)
                        {
                            SendSessionAudioMode(SessionAudioModePreference);
                        }
                        else
                        {
                            SendSessionAudioMode(currentSessionAudioMode.Value);
                        }
                    }
                }
            }

            else if (cmd == "SetBackgroundSoundType")
            {
                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    string val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
                    int intval = 0;

                    if (Int32.TryParse(val, out intval))
                    {
                        // The integer is cast straight to the enum with no range check.
                        backgroundSound = (BackgroundSoundType)intval;
                    }
                }
            }
            else if (cmd == "SetCOMPortTryingConnectTo")
            {
                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    string val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
                    // The starting value of 6 is replaced by `TryParse`, and the port is assigned
                    // only when parsing succeeds.
                    int intval = 6;

                    if (Int32.TryParse(val, out intval))
                    {
                        IFeelBluetoothConnectionDialog.CurCOMPortTryingToConnectTo = intval;
                    }
                }
            }
            else if (cmd == "SetConnectedCOMPort")
            {
                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    string val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());
                    int intval = 6;

                    if (Int32.TryParse(val, out intval))
                    {
                        IFeelBluetoothConnectionDialog.CurConnectedCOMPort = intval;
                    }
                }
            }
            else if ("SetGoNogoSessions" == cmd)
            {
                // A missing value attribute stores an empty string rather than leaving the earlier
                // result in place.
                if (rootElement.HasAttribute(RenviTor.ATT_VALUE.ToString()))
                {
                    var val = rootElement.GetAttribute(RenviTor.ATT_VALUE.ToString());

                    goNogoSessionsRequest = val;
                }
                else
                {
                    goNogoSessionsRequest = string.Empty;
                }
            }
        }
        // Runs for every command, including those already handled above.
        TryParseAdvancedGraphingSessionReviewCommand(rootElement);
    }
    #endregion SVClient parsing command from the server
    #region Client to server messages

    #region Graphing and training

    /// <summary>
    /// Sends a message to Flare to set the end time of the session review.
    /// </summary>
    /// <param name="endTime">The time in seconds.</param>
    private void SendAdvancedGraphingSessionReviewEndTime(float endTime)
    {
        // Seconds are sent as rounded milliseconds, so 12.3456 becomes 12346.
        string msg = string.Format("<{0} {1}='AdvancedGraphingSessionReview' {2}='SetEndTime' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_TIME, Mathf.RoundToInt(endTime * 1000f));

        Send(msg, true);
    }
    #endregion Graphing and training
    #endregion Client to server messages
    #endregion ISessionManager implementation
}
