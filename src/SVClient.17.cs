using TeldeTix;
using TeldeTix.Misc;
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using TeldeTix.Activation;
using TeldeTix.Audio;
using TeldeTix.Biofeedback;
using TeldeTix.Alive.ConfigEditor;
using TeldeTix.Data;
using TeldeTix.Data.Storage;
using TeldeTix.Data.Storage.Buckets;
using TeldeTix.Data.Storage.Buckets.Unity;
using TeldeTix.ExceptionHandling;
using TeldeTix.Input;
using TeldeTix.Serialization;
using TeldeTix.Session;
using TeldeTix.SessionReview;
using TeldeTix.Session.RunModes;
using TeldeTix.SessionStatistics;
using TeldeTix.Simulation;
using TeldeTix.Util;
using TeldeTix.Platforms;
using TeldeTix.SessionPlayback;
using TeldeTix.Feedback;
using TeldeTix.ParadigmPlayer;
using AVProVideo;
using Booster;
using Booster.Unity;
using UnityEngine;
using TeldeTix.Alive.Auxiliaries;
using TeldeTix.Alive.Plugins;
using TeldeTix.Feedback.Background.Video;
using TeldeTix.Logger;
using TeldeTix.Meditation;
using TeldeTix.Modes.Overtest;
using TeldeTix.Scripting;
using TeldeTix.Sound;
using Src.TeldeTix.AssetBundle.Lib;
using TeldeTix.AdvancedGraphing.SessionReview.Statistics;
using TeldeTix.Alive;
using TeldeTix.Alive.Menu;
using TeldeTix.Alive.Plugins.Migration;
using TeldeTix.Alive.Plugins.ConfigPull;
using TeldeTix.Alive.Links;
using TeldeTix.Alive.Links.Actions;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Alive.Links.Media;
using TeldeTix.Alive.Links.Media.Pause;
using TeldeTix.Alive.Links.Research;
using TeldeTix.Alive.Links.Session;
using TeldeTix.Alive.Links.Util;
using TeldeTix.Alive.Operators;
using TeldeTix.Alive.Links.Security;
using TeldeTix.Alive.Links.Security.Loo;
using TeldeTix.Alive.Links.Blackout;
using TeldeTix.Alive.Plugins.Migration.Info;
using TeldeTix.AdvancedGraphing;
using TeldeTix.Alive.Auxiliaries.Ascii;
using TeldeTix.Alive.Links.Meditation;
using TeldeTix.Alive.Links.Media.Music;
using TeldeTix.Alive.Links.Sound;
using TeldeTix.AndroidUI;
using TeldeTix.Data.Signal;
using TeldeTix.EasterEggs;
using TeldeTix.Editor;
using TeldeTix.Emulation;
using TeldeTix.EventFactory;
using TeldeTix.FeatureFlags;
using TeldeTix.Fkit;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Micromeditation;
using TeldeTix.Modes.Musical.Coral;
using TeldeTix.NeuroVisualization;
using TeldeTix.Plugin;
using TeldeTix.SplashScreen;
using TeldeTix.Training.Challenges;
using TeldeTix.Validity;
using TeldeTix.Website;
using TeldeTix.Alive.SmartTags;
using HauntedHappyRobotPower;
using TeldeTix.Alive.Links.Assessment;
using TeldeTix.Alive.Links.Neofeedback;
using TeldeTix.Alive.Links.Session.StateMachine.Initialization;
using TeldeTix.FeatureFlags.AsapFlags;
using TeldeTix.Micromeditation.MediaLinks;
using TeldeTix.Micromeditation.Models;
using TeldeTix.Micromeditation.NarrationLinks;
using TeldeTix.Validity.Actions;
using TeldeTix.Validity.Variables;
using TeldeTix.Website.Assessment;
using TeldeTix.Alive.Data.Modules;
using TeldeTix.Alive.Links.Data;
using TeldeTix.Alive.Links.Neofeedback.Settings;
using TeldeTix.Alive.Plugins.Backup;
using TeldeTix.Alive.Plugins.Migration.Engines;
using TeldeTix.Alive.Plugins.SessionPlayback;
using TeldeTix.Alive.Plugins.Voyager.DataSources;
using TeldeTix.Alive.SessionModes;
using TeldeTix.Alive.Settings;
using TeldeTix.Alive.Voyager;
using TeldeTix.Alive.Voyager.ConfigurationUi;
using TeldeTix.Util.Level39Keys;
using TeldeTix.AssetBundle;
using TeldeTix.AssetBundle.Manifest;
using TeldeTix.AudioIntegrity;
using TeldeTix.Bizz;
using TeldeTix.Config;
using TeldeTix.Config.Legato;
using TeldeTix.Data.Buffering;
using TeldeTix.Data.Stream;
using TeldeTix.Data.Storage.Util;
using TeldeTix.Data.Storage.Util.Network;
using TeldeTix.Feedback.Background;
using TeldeTix.FourOFour;
using TeldeTix.EventFactory.Events;
using TeldeTix.EventFactory.Hardware;
using TeldeTix.Hardware;
using TeldeTix.Hardware.Contec;
using TeldeTix.Hardware.Contec.BvWrapper;
using TeldeTix.Hardware.Nonin;
using TeldeTix.Input.BlackBox;
using TeldeTix.Input.BlackBox.EEG;
using TeldeTix.Input.Event;
using TeldeTix.Logger.Logzilla;
using TeldeTix.Logger.Logzilla.ExceptionHandling;
using TeldeTix.Modes;
using TeldeTix.Modes.Musical;
using TeldeTix.Modes.Psychosis;
using TeldeTix.Network;
using TeldeTix.ParadigmPlayer.Entry;
using TeldeTix.ParadigmPlayer.Feedback.Filter;
using TeldeTix.ParadigmPlayer.Views.UI;
using TeldeTix.ParadigmPlayer.Views;
using TeldeTix.Race;
using TeldeTix.SessionPlayback.Pause;
using TeldeTix.SessionReview.GameTransition;
using TeldeTix.Simulation.Engines;
using TeldeTix.Token;
using TeldeTix.Token.Util;
using TeldeTix.Video;
using TeldeTix.Alive.Auxiliaries.Breathe;
using TeldeTix.Alive.LiveCut;
using TeldeTix.Alive.Plugins.ConfigPull.State;
using TeldeTix.Alive.Primer;
using TeldeTix.Alive.Remote;
using TeldeTix.Alive.Training;
using TeldeTix.Biofeedback.AutoWarm;
using TeldeTix.Biofeedback.Peripherals;
using TeldeTix.BreatheAndNeuroCoach.ResearchWidget;
using TeldeTix.BreatheAndNeuroCoach;
using TeldeTix.ColorSkin;
using TeldeTix.Data.Storage.ABPMerge;
using TeldeTix.Data.Storage.LegatoSync;
using TeldeTix.FeatureFlags.Conversion;
using TeldeTix.Feedback.Media;
using TeldeTix.FileDownload;
using TeldeTix.Synchronous;
using TeldeTix.Level39;
using TeldeTix.Level39.Broadcasting;
using TeldeTix.Pace;
using TeldeTix.Logger.Logzilla.HttpHandling;
using TeldeTix.ModeSelection.AllModes;
using TeldeTix.NEMessaging;
using TeldeTix.Paradigm;
using TeldeTix.Race.Model;
using TeldeTix.Sirens;
using TeldeTix.Training;
using TeldeTix.Training.Banner;
using TeldeTix.Training.Congrats;
using TeldeTix.Training.TrainingPrep;
using TeldeTix.Training.WellDone;
using TeldeTix.Video.UI;
using TeldeTix.Alive.Links.Blackout.RandomScheduler;
using TeldeTix.Alive.Plugins.Calibration;
using TeldeTix.Alive.Plugins.DailyInfo;
using TeldeTix.Alive.Plugins.SecuredSessions;
using TeldeTix.Alive.Voyager.ConfigurationUi.Items;
using TeldeTix.Alive.Voyager.ConfigurationUi.Items.EditableItems;
using TeldeTix.ColorSkin.CustomConfigs;
using TeldeTix.Feedback.Background.Tiles;
using TeldeTix.Input.IComo.Legato;
using TeldeTix.Level39.SessionRecorder;
using TeldeTix.Micromeditation.StateMachine;
using TeldeTix.Token.SessionPlayback;
using Booster.GenericExtensions;
using TeldeTix.Data.Storage.Util.Network.Util;
using TeldeTix.Feedback.LuckSystem;
using TeldeTix.Level39.Broadcasting.Outputs.File;
using TeldeTix.Level39.Broadcasting.Outputs.Graph;
using TeldeTix.Level39.Broadcasting.Outputs.Streaming;
using TeldeTix.Modes.Overtest.Entry.ManagedUi;
using TeldeTix.MultiSessionTraining.Chevron;
using TeldeTix.Racetrack.Generic.Settings;
using TeldeTix.ScheduledPrePostTests;
using TeldeTix.Sirens.Media;
using TeldeTix.Sirens.Program;
using TeldeTix.Training.BannerArts;
using TeldeTix.EventFactory.Replay;
using TeldeTix.FeatureFlags.Visuals;
using TeldeTix.Micromeditation.Settings;
using TeldeTix.Modes.GameStateMachine;
using TeldeTix.MultiSessionTraining;
using TeldeTix.Neosphere;
using TeldeTix.Racetrack.Generic;
using TeldeTix.Racetrack.Generic.Model;
using TeldeTix.Scripting.Messages;
using TeldeTix.Logger.Logzilla.SourceHolder;
using TeldeTix.Micromeditation.StateMachine.States;
using TeldeTix.Modes.GameStateMachine.States;
using TeldeTix.Token.SessionPlayback.Common;
using TeldeTix.Racetrack.Generic.SessionPlayback.Common;
using TeldeTix.Racetrack.Generic.UI.Model;
using TeldeTix.EventFactory.Playback.Model;
using TeldeTix.Micromeditation.SettingsUi;
using TeldeTix.Micromeditation.StateMachine.StateTransitions;
using TeldeTix.Racetrack;
using TeldeTix.Racetrack.Generic.SessionPlayback;
using TeldeTix.UnityHelper.HandlerChain;
using TeldeTix.Racetrack.ConfigStories;
using TeldeTix.Token.SessionPlayback.Common.Legacy;
using TeldeTix.Token.SessionPlayback.Tokens.Playbook;
using TeldeTix.Training.RotatingCloudDots;
using TeldeTix.Alive.Magnolia;
using TeldeTix.AssetBundle.Manifest.Craftwork;
using TeldeTix.Input.BlackBox.Commands;
using TeldeTix.Input.BlackBox.Commands.Camera;
using TeldeTix.Racetrack.Generic.SessionPlayback.Common.Factories;
using TeldeTix.Token.SessionPlayback.Tokens.Presentation;
using TeldeTix.Camera.ConfigurationUi.Chevron;
using TeldeTix.Micromeditation.ProgressTracking;
using TeldeTix.SymbioticIntelligence;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using TeldeTix.Alive.Magnolia.ConfigEditorMode;
using TeldeTix.Alive.Voyager.ConfigurationUi.Items.EditableItems.RadioButtons;
using TeldeTix.Input.IComo.Proteus;
using TeldeTix.Level39.Broadcasting.Outputs.Zeus;
using TeldeTix.Websphere;
using TeldeTix.Audio.Models;
using TeldeTix.Biofeedback.Peripherals.DeviceHealthMonitor;
using TeldeTix.Extensions;
using TeldeTix.Feedback.Background.Photon;
using TeldeTix.Feedback.Sharpening;
using TeldeTix.Level39.Broadcasting.Outputs.Firebase;
using TeldeTix.Level39.SessionRecorder.Utility;
using TeldeTix.Meditation.FocusLock;
using TeldeTix.Racetrack.Generic.Summary;
using TeldeTix.UnityHelper.LogSwitchboard;
using TeldeTix.Biofeedback.Legato;
using TeldeTix.Biofeedback.SensorSchema;
using TeldeTix.Micromeditation.MicromeditationSummary;
using TeldeTix.Extensions.FileSystem;
using TeldeTix.Feedback.Background.BackgroundPrimitives;
using TeldeTix.Feedback.Background.Tiles.Sources;
using TeldeTix.Meditation.PlasticityDereliction;
using ISessionPlaybackControl = TeldeTix.SessionPlayback.ISessionPlaybackControl;
using SessionInfo = TeldeTix.Session.SessionInfo;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IEnumerable<Measurement>, IEnumerable, IServerDisplayManager, ISessionManager {
    /// <summary>
    /// Ordinary is the first member, so it is the value an unassigned field of this type holds.
    /// Inserting a member ahead of it changes both that default and the underlying number of every
    /// later member.
    /// </summary>
    public enum NewSessionEventType {
        Ordinary,
        Multisession
    }

    /// <summary>
    /// Members have implicit values 0 to 4 in declaration order, and Normal is the default.
    /// Reordering or inserting members changes any value stored or compared as an integer.
    /// </summary>
    public enum RunMode {
        Normal,
        EnvironmentsChooser,
        MiniGamesChooser,
        Review,
        SingleLevel
    }

    /// <summary>
    /// Only the member name says whether a skin-conductance value is already converted or still
    /// raw. Code that mixes the two must check this setting rather than the size of the number.
    /// </summary>
    public enum SCLUnits {
        Microsiemens,
        RawUnitless
    }

    /// <summary>
    /// The values are given explicitly, so casts to and from int stay stable when members are
    /// reordered. Existing numbers must not be reused or changed. noneType = 0 is what an unset
    /// field of this type reads as.
    /// </summary>
    public enum SessionType {
        noneType = 0,
        Techniques = 1,
        Alive = 2,
        Games = 3,
        BaseLine = 4,
        SpoonBending = 5
    }

    /// <summary>
    /// Both parameters are strings, so swapping the file and notes arguments at a call site still
    /// compiles. Argument order has to be checked by hand.
    /// </summary>
    public delegate void OnSessionNotesEventDelegate(string sessionFile, string notes);

    /// <summary>
    /// All three arguments are strings in the order group, option, value. The compiler will not
    /// catch a call that passes them in a different order.
    /// </summary>
    public delegate void PublicConfigurationOptionReceivedDelegate(string groupName, string optionName, string optionValue);

    /// <summary>
    /// This is a value type, so every assignment or argument copies it. Changing a field on a copy
    /// does not affect the stored context, and it has to be written back explicitly.
    /// </summary>
    private struct SessionPlaybackCtx {
        public SessionPlaybackControlImpl controlInstance;

        /// <summary>
        /// This is kept apart from actualSessionFileName, so the two may differ. Code that needs
        /// the file really opened should read the actual name.
        /// </summary>
        public string requestedSessionFileName;

        public string actualSessionFileName;

        public string playbackDataFileName;

        /// <summary>
        /// This flag is carried with the context, so whether receivers are invoked is decided per
        /// playback request rather than globally.
        /// </summary>
        public bool invokeReceivers;

        public global::TeldeTix.AdvancedGraphing.SessionReview.GetSessionStartEndTime getSessionStartEndTime;
    }

    /// <summary>
    /// The two paths are both strings in the order session, then playback data. Swapping them
    /// compiles but points each receiver at the wrong file.
    /// </summary>
    public delegate void SessionPlaybackControlReceiverDelegate(string fullPathToSession,
        string fullPathToSessionPlaybackData, ISessionPlaybackControl playbackControl);

    /// <summary>
    /// The member selects the button set for a suggestion. NoButtons offers no way to answer, so
    /// any dismissal has to come from elsewhere.
    /// </summary>
    public enum SuggestionType {
        OK,
        YesNo,
        NoButtons
    }

    /// <summary>
    /// Fahrenheit is the first member, so it is the default of an unassigned field, not Celsius.
    /// </summary>
    public enum TemperatureScale {
        Fahrenheit,
        Celsius
    }

    /// <summary>
    /// The measurement is delivered together with the channel it came from, so a handler can tell
    /// sources apart without searching for the channel.
    /// </summary>
    public delegate void UrgentMeasurementDelegate(Measurement measurement, IDataChannel dataChannel);

    public delegate void UserSystemEventDelegate(string briefDescription, string detailedDescription);

    public static class Shutdown {
        /// <summary>
        /// None is 0 and the default, meaning shutdown has not begun. The later stages have
        /// increasing underlying values in declaration order, so any ordinal comparison depends on
        /// keeping this order.
        /// </summary>
        public enum Stage {
            None,
            Preparation,
            Action,
            Termination
        }
    }
}
