/*
 * Declares the nested enums, delegates and one private struct of the partial class SVClient, which
 * also lists here every interface the class implements, including IEnumerable<Measurement>.
 * Nothing shown here uses these types; they only fix names, numeric values and callback signatures
 * for the other parts of the class.
 */
using TeldeTix;
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using TeldeTix.Activation;
using TeldeTix.Biofeedback;
using TeldeTix.Data;
using TeldeTix.Input;
using TeldeTix.Session;
using TeldeTix.SessionReview;
using TeldeTix.SessionStatistics;
using TeldeTix.SessionPlayback;
using UnityEngine;
using TeldeTix.Alive;
using TeldeTix.Alive.Links;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using static TeldeTix.AssetBundle;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using TeldeTix.Extensions;
using ISessionPlaybackControl = TeldeTix.SessionPlayback.ISessionPlaybackControl;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IServerDisplayManager, ISessionManager {
    /// <summary>
    /// Members carry no explicit values, so Ordinary is 0 and is the default of an unset field.
    /// </summary>
    public enum NewSessionEventType {
        Ordinary,
        Multisession
    }

    /// <summary>
    /// Implicit values follow declaration order (Normal is 0), so inserting or reordering members
    /// changes the number any stored or cast value maps to.
    /// </summary>
    public enum RunMode {
        Normal,
        EnvironmentsChooser,
        MiniGamesChooser,
        Review,
        SingleLevel
    }

    public enum SCLUnits {
        Microsiemens,
        RawUnitless
    }

    /// <summary>
    /// Values are written out, so casts to and from int stay fixed even if members are reordered;
    /// noneType is 0 and so is the default.
    /// </summary>
    public enum SessionType {
        noneType = 0,
        Techniques = 1,
        Alive = 2,
        Games = 3,
        BaseLine = 4,
        SpoonBending = 5
    }

    public delegate void OnSessionNotesEventDelegate(string sessionFile, string notes);

    public delegate void PublicConfigurationOptionReceivedDelegate(string groupName, string optionName, string optionValue);

    /// <summary>
    /// Being a struct, this context is copied on assignment and when passed by value, so a field
    /// set on a copy does not change the original.
    /// </summary>
    private struct SessionPlaybackCtx {
        public SessionPlaybackControlImpl controlInstance;

        public string requestedSessionFileName;

        public string actualSessionFileName;

        public string playbackDataFileName;

        public bool invokeReceivers;

        public AdvancedGraphing.SessionReview.GetSessionStartEndTime getSessionStartEndTime;
    }

    public delegate void SessionPlaybackControlReceiverDelegate(string fullPathToSession,
        string fullPathToSessionPlaybackData, ISessionPlaybackControl playbackControl);

    public enum SuggestionType {
        OK,
        YesNo,
        NoButtons,
        BreathFaster
    }

    public enum TemperatureScale {
        Fahrenheit,
        Celsius
    }

    public delegate void UrgentMeasurementDelegate(Measurement measurement, IDataChannel dataChannel);

    public delegate void UserSystemEventDelegate(string briefDescription, string detailedDescription);

    /// <summary>
    /// The static class holds no members of its own and only groups the Stage enum, whose default
    /// is None.
    /// </summary>
    public static class Shutdown {
        public enum Stage {
            None,
            Preparation,
            Action,
            Termination
        }
    }
}
