/*
 * Handles the client's side of three exchanges with the server: breath pacer commands, the staged
 * application shutdown, and public and device configuration options, along with the per-feedback
 * calibration commands. Each outgoing request is a single self-closing XML element built from
 * RenviTor names and handed to Send. Incoming elements go to the TryParse methods, which update
 * fields and raise change events, mostly only when a value actually changes. Shutdown is a static
 * state machine over shutdownStage (None, Preparation, Action, Termination) driven by Unity's
 * OnApplicationQuit: while the server is connected, quitting is cancelled, a two-frame coroutine
 * sends ConfirmShutdown, and the server's confirmation closes the connection and quits. Public
 * options are cached per group, with ungrouped options under the empty-string key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Xml;
using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Input;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Session;
using TeldeTix.SessionStatistics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>,
    IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry,
    IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry,
    IEnumerable<Measurement>, IEnumerable, IServerDisplayManager, ISessionManager
{
    private void TryParseBreathPacerCommand(XmlElement rootElement)
    {
        // Without the command attribute nothing else in the element can be interpreted, so the
        // message is dropped after logging.
        var attrCmd = rootElement.Attributes[RenviTor.ATT_CMD.ToString()];
        if (attrCmd == null)
        {
            Debug.LogError("Command attribute is missing");
            return;
        }

        if (attrCmd.Value == "SetAdaptivePacerEnabled")
        {
            // An enable request carrying an IsFake attribute is ignored entirely. Enabling
            // adaptive mode also switches custom mode off, and SetCustomBreathPacerEnabled does
            // the reverse, so at most one of the two permissions is granted by these commands.
            if (rootElement.Attributes["IsFake"] == null)
            {
                adaptiveBehaviourAllowed = true;
                customBehaviourAllowed = false;
                if (AdaptiveBehaviourAllowednessChanged != null)
                {
                    AdaptiveBehaviourAllowednessChanged(this);
                }
            }
        }
        else if (attrCmd.Value == "SetAdaptivePacerDisabled")
        {
            // Disabling leaves customBehaviourAllowed and CurrentBehaviour as they are; only
            // listeners of the allowedness change are told.
            adaptiveBehaviourAllowed = false;
            if (AdaptiveBehaviourAllowednessChanged != null)
            {
                AdaptiveBehaviourAllowednessChanged(this);
            }
        }
        else if (attrCmd.Value == "SetCanUseAdaptivePacer")
        {
            // As with enabling, a fake variant of this command is ignored and leaves
            // CurrentBehaviour untouched.
            if (rootElement.Attributes["IsFake"] != null)
            {
                return;
            }

            var attrValue = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
            if (attrValue == null)
            {
                Debug.LogError("Value attribute is missing");
                // On a missing, empty or non-integer value the behaviour becomes unknown: it is
                // cleared to null and announced, but only when a listener is attached and a
                // behaviour was set before.
                if (CurrentBehaviourChanged != null && CurrentBehaviour.HasValue)
                {
                    CurrentBehaviour = null;
                    CurrentBehaviourChanged(this);
                }

                return;
            }

            if (string.IsNullOrEmpty(attrValue.Value))
            {
                Debug.LogError("Value attribute is empty");
                if (CurrentBehaviourChanged != null && CurrentBehaviour.HasValue)
                {
                    CurrentBehaviour = null;
                    CurrentBehaviourChanged(this);
                }

                return;
            }

            int use;
            // Any integer is accepted; only zero versus non-zero matters below.
            if (!int.TryParse(attrValue.Value, out use))
            {
                Debug.LogError("Value attribute is invalid: " + attrValue.Value);
                if (CurrentBehaviourChanged != null && CurrentBehaviour.HasValue)
                {
                    CurrentBehaviour = null;
                    CurrentBehaviourChanged(this);
                }

                return;
            }

            var oldBehaviour = CurrentBehaviour;
            // A non-zero value always selects Adaptive; zero selects Custom when custom mode is
            // allowed, else Regular. For example "0" after SetCustomBreathPacerEnabled gives
            // Custom, "0" after SetCustomBreathPacerDisabled gives Regular, and "2" gives
            // Adaptive.
            if (use != 0)
            {
                CurrentBehaviour = BreathPacerBehaviour.Adaptive;
            }
            else if (customBehaviourAllowed)
            {
                CurrentBehaviour = BreathPacerBehaviour.Custom;
            }
            else
            {
                CurrentBehaviour = BreathPacerBehaviour.Regular;
            }

            // Listeners hear about the result only when it differs from the previous value, which
            // includes the first time a behaviour is set from null.
            if (CurrentBehaviourChanged != null && (oldBehaviour == null || oldBehaviour.Value != CurrentBehaviour.Value))
            {
                CurrentBehaviourChanged(this);
            }
        }
        else if (attrCmd.Value == "SetCustomBreathPacerEnabled")
        {
            // Mirror of SetAdaptivePacerEnabled: allowing custom mode revokes the adaptive
            // permission, and the allowedness event reports that adaptive change.
            customBehaviourAllowed = true;
            adaptiveBehaviourAllowed = false;
            if (AdaptiveBehaviourAllowednessChanged != null)
            {
                AdaptiveBehaviourAllowednessChanged(this);
            }
        }
        else if (attrCmd.Value == "SetCustomBreathPacerDisabled")
        {
            // No event is raised here; the flag only affects how a later SetCanUseAdaptivePacer
            // with value zero is mapped.
            customBehaviourAllowed = false;
        }
    }

    public void DecreaseBreathTime()
    {
        // The client sends no amount; the step size is left to the server.
        string commandXml = string.Format("<{0} {1}='BreathPacer' {2}='DecBreathTime' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD);
        Send(commandXml, true);
    }

    public void IncreaseBreathTime()
    {
        string commandXml = string.Format("<{0} {1}='BreathPacer' {2}='IncBreathTime' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD);
        Send(commandXml, true);
    }

    public void SetBreathTime(float val, bool save)
    {
        // val is written with its default string formatting, and save is encoded as 1 or 0 in the
        // second value attribute.
        string commandXml = string.Format("<{0} {1}='BreathPacer' {2}='SetBreathTime' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE,
            RenviTor.ATT_CMD, RenviTor.ATT_VALUE, val, RenviTor.ATT_VALUE_2, save ? 1 : 0);
        Send(commandXml, true);
    }

    public void PushCurrentBreathPacerMode()
    {
        // The client keeps no copy of the mode stack; PopPreviousBreathPacerMode below sends the
        // matching pop command.
        string commandXml = string.Format("<{0} {1}='BreathPacer' {2}='PushCurrentMode' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD);
        Send(commandXml, true);
    }

    public void PopPreviousBreathPacerMode()
    {
        string commandXml = string.Format("<{0} {1}='BreathPacer' {2}='PopPreviousMode' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD);
        Send(commandXml, true);
    }

    /// <summary>
    /// Advances the static shutdown state machine. It is called from OnApplicationQuit and ShutDown
    /// with true, and from the ShutdownStage and ShutdownDisabled accessors with
    /// InOnApplicationQuit, so those accessors can only change the stage during the quit callback.
    /// </summary>
    private static void CheckCurrentShutdownStage(bool inOnApplicationQuit)
    {
        if (!inOnApplicationQuit)
        {
            // this function should not change the shutdown states apart from OnApplicationQuit (see ShutDown)
            return;
        }

        // First quit attempt. Disconnected: jump straight to Termination and let Unity quit.
        // Connected and allowed: cancel this quit, enter Preparation and schedule the Action step
        // two frames later. Connected but disabled: cancel the quit and stay in None, so a later
        // attempt starts over.
        if (shutdownStage == Shutdown.Stage.None)
        {
            if (instance == null || !instance.IsConnected())
            {
                // shutdown preparation and action not needed
                shutdownStage = Shutdown.Stage.Termination;
            }
            else if (!instance.ShutdownDisabled)
            {
                // start shutdown preparation
                shutdownStage = Shutdown.Stage.Preparation;
                Application.CancelQuit();
                instance.SetShutdownStageAsync(Shutdown.Stage.Action);
            }
            else
            {
                Application.CancelQuit();
            }
        }
        else if (shutdownStage != Shutdown.Stage.Termination)
        {
            // A repeated quit while in Preparation or Action: a lost connection ends the handshake
            // and lets the quit through; otherwise the quit is cancelled again.
            if (instance == null || !instance.IsConnected())
            {
                // shutdown action not needed
                shutdownStage = Shutdown.Stage.Termination;
            }
            else
            {
                Application.CancelQuit();
                // Schedules the Action step when none is pending, e.g. after ShutDown set
                // Preparation directly and called Application.Quit, which lands here from
                // OnApplicationQuit.
                if (shutdownStage == Shutdown.Stage.Preparation && instance.shutdownStageCoroutine == null)
                {
                    instance.SetShutdownStageAsync(Shutdown.Stage.Action);
                }
            }
        }
    }

    /// <summary>
    /// Reading this property from within OnApplicationQuit may advance the stage as a side effect
    /// before it is returned.
    /// </summary>
    public static Shutdown.Stage ShutdownStage
    {
        get
        {
            CheckCurrentShutdownStage(InOnApplicationQuit);
            return shutdownStage;
        }
    }

    public bool ShutdownDisabled
    {
        get
        {
            return shutdownDisabled;
        }
        set
        {
            // Setting the same value does nothing. Turning the block on is refused once a shutdown
            // has started; turning it off is always accepted and re-runs the stage check, which
            // only acts if the setter runs inside OnApplicationQuit.
            if (shutdownDisabled == value)
            {
                return;
            }

            if (shutdownStage != Shutdown.Stage.None && value)
            {
                Debug.LogError("Cannot disable shutdown in progress");
                return;
            }

            shutdownDisabled = value;
            CheckCurrentShutdownStage(InOnApplicationQuit);
        }
    }

    private void Start()
    {
        // Recorded so ShutDownImmediate can tell whether it runs on the Unity main thread.
        mainThreadId = Thread.CurrentThread.ManagedThreadId;
    }

    public static void ShutDownImmediate()
    {
        // Calls from the main thread while OnApplicationQuit is on the stack are refused with an
        // error and change nothing; on other threads the short-circuit skips the stack inspection.
        if (mainThreadId == Thread.CurrentThread.ManagedThreadId && InOnApplicationQuit)
        {
            Debug.LogError("ShutDownImmediate must not be called in OnApplicationQuit");
            return;
        }

        // Skips the server handshake: the connection is closed, then Termination is set before
        // Application.Quit so the OnApplicationQuit that follows lets the quit proceed instead of
        // cancelling it.
        if (instance != null && instance.IsConnected())
        {
            instance.CloseConnection();
        }

        // Once Termination is reached, Application.Quit is not called again.
        if (shutdownStage != Shutdown.Stage.Termination)
        {
            shutdownStage = Shutdown.Stage.Termination;
            Application.Quit();
        }
    }

    /// <summary>
    /// The parameter shadows the static field, so the field is addressed as SVClient.shutdownStage
    /// throughout.
    /// </summary>
    private IEnumerator ShutdownStageCoroutine(Shutdown.Stage shutdownStage)
    {
        // postpone shutdown for 2 frames
        yield return null;
        yield return null;

        // Cleared before acting so CheckCurrentShutdownStage can schedule a new step on a later
        // quit attempt.
        shutdownStageCoroutine = null;
        // Connection lost while waiting: no handshake is possible, so the client quits directly.
        if (!IsConnected())
        {
            if (SVClient.shutdownStage != Shutdown.Stage.Termination)
            {
                SVClient.shutdownStage = Shutdown.Stage.Termination;
                Application.Quit();
            }
        }
        else if (SVClient.shutdownStage == Shutdown.Stage.Preparation && shutdownStage == Shutdown.Stage.Action)
        {
            // Only the move from Preparation to Action sends ConfirmShutdown; if the stage changed
            // during the two frames, nothing is sent. The server's reply is handled in
            // OnShutdownConfirmed.
            Send("<ConfirmShutdown />", true);
            SVClient.shutdownStage = shutdownStage;
        }
    }

    private void SetShutdownStageAsync(Shutdown.Stage shutdownStage)
    {
        // The enumerator is kept in shutdownStageCoroutine so CheckCurrentShutdownStage can see
        // that a step is already pending and not start a second one.
        shutdownStageCoroutine = ShutdownStageCoroutine(shutdownStage);
        StartCoroutine(shutdownStageCoroutine);
    }

    private void OnApplicationQuit()
    {
        // Passes true without the stack test, since this is the quit callback itself.
        CheckCurrentShutdownStage(true);
    }

    private void OnShutdownConfirmed()
    {
        Debug.Log("Shutdown confirmed by server");
        // A confirmation outside the Action stage is logged but still acted on.
        if (shutdownStage != Shutdown.Stage.Action)
        {
            Debug.LogError("Received shutdown confirmation from server during stage " + shutdownStage);
        }

        if (IsConnected())
        {
            CloseConnection();
        }

        // Termination is set before Application.Quit, so the OnApplicationQuit it triggers leaves
        // the quit alone.
        if (shutdownStage != Shutdown.Stage.Termination)
        {
            shutdownStage = Shutdown.Stage.Termination;
            Application.Quit();
        }
    }

    /// <summary>
    /// Requests a graceful exit. Outside the quit callback, while connected and in None, it sets
    /// Preparation and calls Application.Quit; OnApplicationQuit then finds Preparation, cancels
    /// the quit and schedules the confirm step. A call while already in Preparation or Action does
    /// nothing.
    /// </summary>
    public static void ShutDown()
    {
        if(InOnApplicationQuit)
        {
            // Shutdown state machine managed already by OnApplicationQuit() of SVClient
            // we don't call instance.CloseConnection() at this stage, so it is kept for the shutdown process to go on
            CheckCurrentShutdownStage(true);
        }
        else
        {
            // Without a connection there is nothing to confirm, so it jumps to Termination and
            // quits.
            if (instance == null || !instance.IsConnected())
            {
                if (shutdownStage != Shutdown.Stage.Termination)
                {
                    shutdownStage = Shutdown.Stage.Termination;
                    Application.Quit();
                }
            }
            else if (shutdownStage == Shutdown.Stage.None)
            {
                shutdownStage = Shutdown.Stage.Preparation;
                Application.Quit();
            }
        }
    }

    /// <summary>
    /// True only when the outermost frame of the current call stack is a method named
    /// OnApplicationQuit whose declaring type has MonoBehaviour among its base types, that is,
    /// inside Unity's quit callback on a MonoBehaviour subclass. From any other entry point, such
    /// as Update or a coroutine step, it returns false.
    /// </summary>
    public static bool InOnApplicationQuit
    {
        get
        {
            var stackTrace = new StackTrace();
            if (stackTrace.FrameCount == 0)
            {
                Debug.LogError("0 frames in stacktrace");
                return false;
            }

            // test last in stack
            var frameMethod = stackTrace.GetFrame(stackTrace.FrameCount - 1).GetMethod();

            // test immediate method name
            if (frameMethod.Name != "OnApplicationQuit")
            {
                return false;
            }

            // test base types of the declaring type
            var declaringType = frameMethod.DeclaringType;
            // The walk starts at the base of the declaring type, so a method declared on
            // MonoBehaviour itself would not match; the loop ends after object, whose base is
            // null.
            while (declaringType != null)
            {
                declaringType = declaringType.BaseType;
                if (declaringType != null && declaringType.Equals(typeof(MonoBehaviour)))
                {
                    // we are really within the 'messaging' context of Unity's MonoBehaviour class
                    return true;
                }
            }

            return false;
        }
    }

    private bool TryParseExitCommand(XmlElement rootElement)
    {
        // GetAttribute returns an empty string for a missing attribute, so elements without a
        // command fall through with false.
        if (rootElement.GetAttribute(RenviTor.ATT_CMD.ToString()) == "Exit")
        {
            // An Exit from the server skips the confirmation handshake entirely.
            ShutDownImmediate();
            return true;
        }
        else
        {
            return false;
        }
    }

    public void SendPublicConfigurationOption(string optionName, string optionValue)
    {
        // The public overloads always send without the Delayed flag; the delayed form is used only
        // by SendBackAllPublicConfigurationOptions.
        SendPublicConfigurationOption(null, optionName, optionValue, false);
    }

    public void SendPublicConfigurationOption(string groupName, string optionName, string optionValue)
    {
        SendPublicConfigurationOption(groupName, optionName, optionValue, false);
    }

    private void SendPublicConfigurationOption(string optionName, string optionValue, bool delayed)
    {
        SendPublicConfigurationOption(null, optionName, optionValue, delayed);
    }

    private void SendPublicConfigurationOption(string groupName, string optionName, string optionValue, bool delayed)
    {
        var stringBuilder = new StringBuilder();
        // The command is SetPublicConfigurationOption, with the option name in the type attribute
        // and the value in the value attribute, both inserted as given. For group "Audio", name
        // "Volume" and value "5", the element ends with Group='Audio' />.
        stringBuilder.AppendFormat("<{0} {1}='SetPublicConfigurationOption' {2}='{3}' {4}='{5}'", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE, optionName,
            RenviTor.ATT_VALUE, optionValue);
        if (delayed)
        {
            stringBuilder.Append(" Delayed='yes'");
        }

        // A null or empty group adds no Group attribute; ParsePublicConfigurationOption files such
        // options under the empty-string key.
        if (!string.IsNullOrEmpty(groupName))
        {
            stringBuilder.Append(" Group='");
            stringBuilder.Append(groupName);
            stringBuilder.Append('\'');
        }

        stringBuilder.Append(" />");
        Send(stringBuilder.ToString(), true);
    }

    /// <summary>
    /// Applies the options the client itself reacts to, then forwards every option, known or not,
    /// to PublicConfigurationOptionReceived.
    /// </summary>
    private void OnPublicConfigurationOptionReceived(string groupName, string optionName, string optionValue)
    {
        switch (optionName)
        {
            case "CustomMusicPlaylistEmpty":
            {
                var oldRequestResult = CustomMusicPlaylistEmpty;
                // A null or empty value means unknown (null); otherwise the value is true only for
                // "yes" in any letter case, so "YES" gives true, and "no" or "1" gives false.
                var newValue = string.IsNullOrEmpty(optionValue) ? (Nullable<bool>)null : (0 == string.Compare(optionValue, "yes", true));
                CustomMusicPlaylistEmpty = (RequestResult<Nullable<bool>>)newValue;
                // The playlist event fires when there was no earlier complete value or the new
                // value differs from it; nullable comparison makes null versus false a change.
                if (!oldRequestResult.HasPreviousCompleteValue || oldRequestResult.PreviousCompleteValue != newValue)
                {
                    if (CustomMusicPlaylistStatusUpdate != null)
                    {
                        CustomMusicPlaylistStatusUpdate();
                    }
                }
            }

            break;
        }

        if (PublicConfigurationOptionReceived != null)
        {
            PublicConfigurationOptionReceived(groupName, optionName, optionValue);
        }
    }

    /// <summary>
    /// Reads the cache filled by ParsePublicConfigurationOption; a null group means the ungrouped
    /// entry. Returns null for an empty name, an unknown group or an unknown option.
    /// </summary>
    public string GetPublicConfigurationOption(string groupName, string optionName)
    {
        if (string.IsNullOrEmpty(optionName))
        {
            Debug.LogError("Option name is null or empty");
            return null;
        }

        Dictionary<string, string> groupOptions;
        // TryGetValue leaves groupOptions null when the group was never received.
        publicConfigurationOptions.TryGetValue(groupName ?? "", out groupOptions);
        if (groupOptions != null)
        {
            string optionValue;
            groupOptions.TryGetValue(optionName, out optionValue);
            return optionValue;
        }
        else
        {
            return null;
        }
    }

    public string GetPublicConfigurationOption(string optionName)
    {
        return GetPublicConfigurationOption("", optionName);
    }

    private void ParsePublicConfigurationOption(XmlElement rootElement)
    {
        var attrType = rootElement.Attributes[RenviTor.ATT_TYPE.ToString()];
        if (attrType == null)
        {
            Debug.LogError("Missing type attribute");
            return;
        }

        var attrValue = rootElement.Attributes[RenviTor.ATT_VALUE.ToString()];
        if (attrValue == null)
        {
            Debug.LogError("Missing value attribute");
            return;
        }

        var attrGroup = rootElement.Attributes["Group"];
        // A missing Group attribute files the option under the empty-string key, matching how
        // GetPublicConfigurationOption treats a null group.
        var groupName = attrGroup != null ? attrGroup.Value ?? "" : "";
        Dictionary<string, string> groupOptions;
        // The existence flag is kept separately because a key may map to a null dictionary; then
        // the new dictionary replaces it through the indexer, since Add would throw on the
        // existing key.
        bool groupAlreadyExists = publicConfigurationOptions.TryGetValue(groupName, out groupOptions);
        if (!string.IsNullOrEmpty(attrType.Value))
        {
            bool newGroup = (groupOptions == null);
            if (newGroup)
            {
                groupOptions = new Dictionary<string, string>();
            }

            // A later value for the same name overwrites the earlier one.
            groupOptions[attrType.Value] = attrValue.Value;
            if (!groupAlreadyExists)
            {
                publicConfigurationOptions.Add(groupName, groupOptions);
            }
            else if (newGroup)
            {
                publicConfigurationOptions[groupName] = groupOptions;
            }
        }
        else
        {
            Debug.LogError("Public configuration option name is null or empty");
        }

        // Listeners are notified even when the name was empty and nothing was cached.
        OnPublicConfigurationOptionReceived(groupName, attrType.Value, attrValue.Value);
    }

    private bool TryParsePublicConfigurationOption(XmlElement rootElement)
    {
        var attrCmd = rootElement.Attributes[RenviTor.ATT_CMD.ToString()];
        // Only the two commands below are claimed; any other command returns false so the caller
        // can try other parsers.
        var cmd = attrCmd.Value;
        if (cmd == "SetPublicConfigurationOption")
        {
            ParsePublicConfigurationOption(rootElement);
            return true;
        }
        else if (cmd == "SendBackAllPublicConfigurationOptions")
        {
            // Answers with the ungrouped options only, because null is passed as the group.
            SendBackAllPublicConfigurationOptions(null);
            return true;
        }
        else
        {
            return false;
        }
    }

    private void SendBackAllPublicConfigurationOptions(string groupName)
    {
        Dictionary<string, string> options;

        // Nothing is sent when the cache is empty or the requested group was never received.
        int publicCount = publicConfigurationOptions.Count;
        if (publicCount > 0)
        {
            Dictionary<string, string> groupOptions;
            publicConfigurationOptions.TryGetValue(string.IsNullOrEmpty(groupName) ? "" : groupName, out groupOptions);
            if (groupOptions == null)
            {
                return;
            }

            // The group's options are copied so the loop below works on a snapshot rather than the
            // cached dictionary.
            options = new Dictionary<string, string>(publicCount);
            foreach (KeyValuePair<string, string> item in groupOptions)
            {
                options.Add(item.Key, item.Value);
            }
        }
        else
        {
            return;
        }

        // Looks one element ahead: each option is sent with Delayed='yes' unless it is the last
        // one, which goes without the flag. With options A, B and C, A and B are delayed and C is
        // sent plain; a single option is sent plain.
        using (var enumerator = options.GetEnumerator())
        {
            if (enumerator.MoveNext())
            {
                while (true)
                {
                    var pair = enumerator.Current;
                    if (!enumerator.MoveNext())
                    {
                        SendPublicConfigurationOption(groupName, pair.Key, pair.Value);
                        break;
                    }

                    SendPublicConfigurationOption(groupName, pair.Key, pair.Value, true);
                }
            }
        }
    }

    /// <summary>
    /// Pattern shared by the calibration commands below: the feedback class must exist and be
    /// active or an ArgumentException names it; the calibration mode is appended to the command
    /// name; the device attribute is added only for a device other than genericDevice.
    /// </summary>
    private void SendTargetLevel(IDevice device, string feedback, float targetLevel, CalibrationMode calibrationMode)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        // The {6} placeholder appends calibrationMode's enum name directly to SetTargetLevel, so
        // each mode yields its own command name.
        var builder = new StringBuilder(string.Format("<{0} {1}='SetTargetLevel{6}' {2}='{3}' {4}='{5}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback, RenviTor.ATT_VALUE, targetLevel, calibrationMode));
        // genericDevice is sent without a device attribute, so the command names no device.
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");
        // Sent with false, as are the level and lock-group commands; the two recalibrate-level
        // commands and Restart pass true.
        Send(builder.ToString(), false);
    }

    /// <summary>
    /// Same as SendTargetLevel for the starting level, using the SetStartingLevel command prefix.
    /// </summary>
    private void SendStartingLevel(IDevice device, string feedback, float startingLevel, CalibrationMode calibrationMode)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='SetStartingLevel{6}' {2}='{3}' {4}='{5}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback, RenviTor.ATT_VALUE, startingLevel, calibrationMode));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");
        Send(builder.ToString(), false);
    }

    /// <summary>
    /// Sends RecalibrateNow followed by the calibration mode name, with false passed to Send.
    /// </summary>
    private void Recalibrate(IDevice device, string feedback, CalibrationMode calibrationMode)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='RecalibrateNow{4}' {2}='{3}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE, feedback,
            calibrationMode));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), false);
    }

    /// <summary>
    /// Recalibrates only the target level; unlike Recalibrate it passes true to Send.
    /// </summary>
    private void RecalibrateTargetLevel(IDevice device, string feedback, CalibrationMode calibrationMode)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='RecalibrateTargetLevel{4}' {2}='{3}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback, calibrationMode));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), true);
    }

    /// <summary>
    /// Starting-level counterpart of RecalibrateTargetLevel, also sent with true.
    /// </summary>
    private void RecalibrateStartingLevel(IDevice device, string feedback, CalibrationMode calibrationMode)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='RecalibrateStartingLevel{4}' {2}='{3}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback, calibrationMode));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), true);
    }

    /// <summary>
    /// Adds the feedback class on the given device to the starting-level lock group; no calibration
    /// mode is involved.
    /// </summary>
    private void JoinStartingLevelLockGroup(IDevice device, string feedback)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='JoinStartingLevelLockGroup' {2}='{3}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");
        Send(builder.ToString(), false);
    }

    /// <summary>
    /// Target-level counterpart of JoinStartingLevelLockGroup.
    /// </summary>
    private void JoinTargetLevelLockGroup(IDevice device, string feedback)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='JoinTargetLevelLockGroup' {2}='{3}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), false);
    }

    /// <summary>
    /// Reverses JoinStartingLevelLockGroup for the same feedback and device.
    /// </summary>
    private void LeaveStartingLevelLockGroup(IDevice device, string feedback)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='LeaveStartingLevelLockGroup' {2}='{3}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), false);
    }

    /// <summary>
    /// Reverses JoinTargetLevelLockGroup for the same feedback and device.
    /// </summary>
    private void LeaveTargetLevelLockGroup(IDevice device, string feedback)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        var builder = new StringBuilder(string.Format("<{0} {1}='LeaveTargetLevelLockGroup' {2}='{3}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), false);
    }

    private void SetAutoCalibrate(IDevice device, string feedback, bool autoCalibrate)
    {
        if (!HasFeedbackClass(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not supported");
        }

        if (!IsFeedbackClassActive(feedback))
        {
            throw new ArgumentException(feedback + " feedback class is not active");
        }

        // The flag is encoded as "1" or "0" in the value attribute.
        var builder = new StringBuilder(string.Format("<{0} {1}='SetAutoCalibrate' {2}='{3}' {4}='{5}' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE,
            feedback, RenviTor.ATT_VALUE, autoCalibrate ? "1" : "0"));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), false);
    }

    /// <summary>
    /// Unlike the calibration commands, restarting needs no feedback class, so nothing is checked
    /// before sending.
    /// </summary>
    private void Restart(IDevice device)
    {
        var builder = new StringBuilder(string.Format("<{0} {1}='RestartDevice' ", RenviTor.TYPE_CMD, RenviTor.ATT_CMD));
        if (device != genericDevice)
        {
            builder.Append(RenviTor.ATT_DEVICE);
            builder.Append("='");
            builder.Append(device.Name);
            builder.Append("' ");
        }

        builder.Append("/>");

        Send(builder.ToString(), true);
    }

    /// <summary>
    /// Two BioSignals options are cached and announced on change; afterwards every option of every
    /// device is forwarded to DeviceConfigurationOptionValueChange.
    /// </summary>
    private void OnDeviceConfigurationOptionSet(IDevice device, string optionName, string optionValue)
    {
        if (device.Name == "BioSignals")
        {
            if (optionName == "SkinConductanceUnits")
            {
                float newValue;
                // A missing or unparsable value falls back to 0.1; float.TryParse uses the current
                // culture.
                if (string.IsNullOrEmpty(optionValue) || !float.TryParse(optionValue, out newValue))
                {
                    newValue = 0.1f;
                }

                // Mathf.Approximately keeps tiny float differences from raising the event; when
                // the field holds no value yet, any value counts as a change.
                if (!skinConductanceUnits.HasValue || !Mathf.Approximately(skinConductanceUnits.Value, newValue))
                {
                    skinConductanceUnits = newValue;
                    if (SkinConductanceUnitsChange != null)
                    {
                        SkinConductanceUnitsChange();
                    }
                }
            }
            else if (optionName == "RawSCLUnits")
            {
                // Defaults to RawUnitless for an empty value; Enum.Parse is case-sensitive here
                // and also accepts numeric strings, and a value it rejects is logged and leaves
                // RawUnitless.
                SCLUnits newValue = SCLUnits.RawUnitless;
                if (!string.IsNullOrEmpty(optionValue))
                {
                    try
                    {
                        newValue = (SCLUnits)(Enum.Parse(typeof(SCLUnits), optionValue));
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                if (!rawSCLUnits.HasValue || rawSCLUnits.Value != newValue)
                {
                    rawSCLUnits = newValue;
                    if (RawSCLUnitsChange != null)
                    {
                        RawSCLUnitsChange();
                    }
                }
            }
        }

        // Raised for every device and option, including the two handled above, after their own
        // events.
        if (DeviceConfigurationOptionValueChange != null)
        {
            DeviceConfigurationOptionValueChange(device, optionName, optionValue);
        }
    }
}
