/*
 * Models one sound rule: a sound dropdown, the word in Text1, and three SentenceClause conditions
 * joined by and/or dropdowns. Layout flows all these components into wrapped lines through
 * MultilineLayoutContext. It numbers them in order so that OnCurrentLineEnd can route each ended
 * line's vertical adjustment to the owning clause. Render draws in the two RenderStage passes,
 * saves choices to PlayerPrefs and lays out again after edits, while Evaluate combines the clause
 * results. The sentence counts the measurement ids and sensor types its clauses use, subscribing
 * to data updates and asking the host to acquire sensors on first use. SoundOptions lists the
 * selectable sounds, and SentenceData holds the host's per-sentence audio state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;
using TeldeTix.Data;
using TeldeTix.Widgets.Primitives;
using TeldeTix.Diagnostics;
using UnityEngine;
using Color = UnityEngine.Color;
using TextSizeDetails = TeldeTix.Widgets.Primitives.TextSizeDetails;
using Resources = TeldeTix.Resources;

public sealed partial class MeditationBell
{
    private class Sentence
    {
        public const string Text1 = "plays";

        /// <summary>
        /// Size of the laid-out sentence and its line count, returned by Layout and passed on by
        /// Render when it laid out again.
        /// </summary>
        public struct LayoutResult
        {
            public Vector2 boundsSize;
            public int numLines;
        }

        /// <summary>
        /// Owning screen, used for sound selection, preview, sensor acquisition and sensor status.
        /// </summary>
        readonly MeditationBell host;
        readonly string prefNamePrefix;

        /// <summary>
        /// A full layout resets dropdown frames to availableWidth; RepositionOnly keeps the frames
        /// and only reflows the components, as after a title change.
        /// </summary>
        [Flags]
        enum LayoutFlags
        {
            None = 0,
            RepositionOnly = 1 << 0,
            /// <summary>
            /// -1 includes bits other than RepositionOnly, which is what the full-layout tests
            /// check for.
            /// </summary>
            All = -1
        }

        /// <summary>
        /// Joins a clause to the next one; in Evaluate, And groups bind tighter than Or.
        /// </summary>
        enum ClauseCombinationCondition
        {
            And,
            Or
        }

        // Child controls
        readonly DropdownListButton soundSelectionDropdown;
        
        /// <summary>
        /// Rects here are relative to the sentence origin; Render adds the screen position.
        /// </summary>
        Rect text1BoundingRect;
        Rect soundSelectionDropdownBoundingRect;

        /// <summary>
        /// Per measurement id, the number of clauses selecting it; each id with a nonzero count has
        /// exactly one Updated subscription.
        /// </summary>
        Dictionary<string, int> usedMeasurementIds;
        /// <summary>
        /// Per sensor type, the number of clauses using it. The host is asked to acquire a type
        /// when its count becomes 1 and to release it when the count drops to 0.
        /// </summary>
        Dictionary<DeviceSensorType, int> usedSensorTypes;

        /// <summary>
        /// A DefaultSettings entry marked as required or optional. Implicit conversions in both
        /// directions let the table mix plain DefaultSettings, which become required entries, with
        /// Optional ones.
        /// </summary>
        struct ClauseDefaultSettings
        {
            private readonly SentenceClause.DefaultSettings data;
            public readonly bool optional;

            private ClauseDefaultSettings(bool optional, SentenceClause.DefaultSettings data)
            {
                this.data = data;
                this.optional = optional;
            }

            public static implicit operator ClauseDefaultSettings(SentenceClause.DefaultSettings data)
            {
                return new ClauseDefaultSettings(false, data);
            }

            public static implicit operator SentenceClause.DefaultSettings(ClauseDefaultSettings cds)
            {
                return cds.data;
            }

            public static ClauseDefaultSettings Optional(SentenceClause.DefaultSettings data)
            {
                return new ClauseDefaultSettings(true, data);
            }
        }

        /// <summary>
        /// Candidate settings consumed in order by SetupClauses as clauses ask for defaults. A
        /// required entry whose menu item cannot be selected cancels all defaults; an optional one
        /// is skipped in favor of the next entry.
        /// </summary>
        static readonly ClauseDefaultSettings[] ClausesDefaultSettings = new ClauseDefaultSettings[]
            {
                new SentenceClause.DefaultSettings {feedbackMenuItem = FeedbackMenu.Item.SpecificFeedback("HRV"    ), thresholdCondition = SentenceClause.ThresholdCondition.Above, threshold = 0.5f},
                new SentenceClause.DefaultSettings {feedbackMenuItem = FeedbackMenu.Item.Custom("AVG_HR_PCT_DIFF_FROM_AVG"), thresholdCondition = SentenceClause.ThresholdCondition.Below, threshold = 0},
                ClauseDefaultSettings.Optional(new SentenceClause.DefaultSettings {feedbackMenuItem = FeedbackMenu.Item.Custom("SCL_PCT_DIFF_FROM_AVG"), thresholdCondition = SentenceClause.ThresholdCondition.Below, threshold = 0}),
                ClauseDefaultSettings.Optional(new SentenceClause.DefaultSettings {feedbackMenuItem = FeedbackMenu.Item.Custom("BVP_AMPLITUDE_PCT_DIFF_FROM_AVG"), thresholdCondition = SentenceClause.ThresholdCondition.Below, threshold = 0}),
            };

        /// <summary>
        /// Per clause: the clause itself, where its components fell in the last layout, and the
        /// and/or link to the next clause.
        /// </summary>
        struct SentenceClauseData
        {
            public SentenceClause instance;

            // Runtime data
            public int        firstComponentNumber;
            /// <summary>
            /// In the last layout the clause's components took running numbers from
            /// firstComponentNumber to firstComponentNumber plus componentCount minus 1.
            /// componentCount stays 0 while the clause is still being laid out.
            /// </summary>
            public int        componentCount;

            // Rendering data
            public ClauseCombinationCondition nextClauseCombinationCondition;
            /// <summary>
            /// Null for the last clause, which has no successor; elsewhere, a non-null dropdown is
            /// how the code tells that a clause has a next one.
            /// </summary>
            public DropdownListButton         nextClauseCombinationConditionDropdown;
            public Rect       nextClauseCombinationConditionDropdownBoundingRect;
        }

        /// <summary>
        /// Always three clauses.
        /// </summary>
        readonly SentenceClauseData[] clauses;

        LayoutFlags layoutFlags;
        /// <summary>
        /// Width that lines may not exceed; it is 0 until the host sets it in Layout.
        /// </summary>
        float availableWidth;

        /// <summary>
        /// The SoundOptions entry chosen; comparisons use Equals, which matches by option id.
        /// </summary>
        public object SelectedSound { get; private set; }

        public bool IsShown { get; private set; }

        /// <summary>
        /// A width that differs by more than float noise forces a full layout on the next Render.
        /// </summary>
        public float AvailableWidth
        {
            get
            {
                return availableWidth;
            }
            set
            {
                if (!Mathf.Approximately(availableWidth, value))
                {
                    availableWidth = value;
                    layoutFlags = LayoutFlags.All;
                }
            }
        }

        /// <summary>
        /// Receives the out value of the shorter constructor, which has no use for it.
        /// </summary>
        static bool clausesHaveNoSettings_;

        public Sentence(MeditationBell host, string prefNamePrefix, bool allowNoSound, bool allowDefaultSettings, bool storedRespirationRateIsBreathsPerMinute, SVClient.TemperatureScale storedTemperatureScale, float storedSCLMultiplier)
            : this(host, prefNamePrefix, allowNoSound, allowDefaultSettings, storedRespirationRateIsBreathsPerMinute, storedTemperatureScale, storedSCLMultiplier, out clausesHaveNoSettings_)
        {
        }

        /// <summary>
        /// Set through AcceptsUserInput by the host. When it is false, Render skips its own input
        /// arbitration and leaves the controls' flags as last set.
        /// </summary>
        private bool acceptUserInput = true;

        /// <summary>
        /// Picks the sound: No Sound when allowed, otherwise the catalog default, replaced by the
        /// stored choice when it is found and permitted. The dropdown lists the same permitted
        /// options; then the clauses are created and the registry events hooked, and Dispose
        /// unhooks them.
        /// </summary>
        public Sentence(MeditationBell host, string prefNamePrefix, bool allowNoSound, bool allowDefaultSettings, bool storedRespirationRateIsBreathsPerMinute, SVClient.TemperatureScale storedTemperatureScale, float storedSCLMultiplier, out bool clausesHaveNoSettings)
        {
            this.host = host;
            this.prefNamePrefix = prefNamePrefix;

            SelectedSound = allowNoSound ? SoundOptions.NoSound : host.soundOptions.DefaultSound;
            string lastSelectedSound = PlayerPrefs.GetString(prefNamePrefix + "SelectedSound", "");
            if (!string.IsNullOrEmpty(lastSelectedSound))
            {
                // The stored value is an option name; Find also accepts ids.
                object sound = host.soundOptions.Find(lastSelectedSound);
                if (sound != null)
                {
                    // A stored No Sound is ignored when the sentence may not be silent.
                    if (allowNoSound || !sound.Equals(SoundOptions.NoSound))
                        SelectedSound = sound;
                }
            }

            soundSelectionDropdown = new DropdownListButton();
            soundSelectionDropdown.Title = SelectedSound.ToString();

            soundSelectionDropdown.Background = PushButton.BackgroundType.Black;
            soundSelectionDropdown.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
            soundSelectionDropdown.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            soundSelectionDropdown.DropdownListScrollable = true;
            soundSelectionDropdown.AutoFitsByHeight = false;
            soundSelectionDropdown.AutoFitsByWidth = false;
            soundSelectionDropdown.ButtonFontSize = FontSize;
            soundSelectionDropdown.DropdownListFontSize = FontSize;
            foreach (object sound in host.soundOptions)
            {
                if (allowNoSound || !sound.Equals(SoundOptions.NoSound))
                {
                    soundSelectionDropdown.AddItem(sound.ToString(), sound);
                }
            }
            
            text1BoundingRect = new Rect();

            soundSelectionDropdownBoundingRect = new Rect();

            clauses = new SentenceClauseData[3];

            // Runs after the fields above are set, because registering sensor use can call back
            // into this sentence.
            SetupClauses(allowDefaultSettings, storedRespirationRateIsBreathsPerMinute, storedTemperatureScale, storedSCLMultiplier, out clausesHaveNoSettings);

            IsShown = true;
            availableWidth = 0;
            
            SVClient.instance.MeasurementsAdded += OnMeasurementsAdded;
            SVClient.instance.MeasurementsRemoved += OnMeasurementsRemoved;
            SVClient.instance.ExistingMeasurementsChanged += OnExistingMeasurementsChanged;
        }

        /// <summary>
        /// Moves one use from the previous measurement id to the current one. A count reaching 0
        /// removes the id and its Updated handler; a count reaching 1 adds the handler. Example:
        /// two clauses on id A give A a count of 2 with one handler; switching one clause to B
        /// leaves A at 1 and adds B with its own handler. Equal ids change nothing, and null or
        /// empty ids are not counted.
        /// </summary>
        void OnUsedMeasurementIdChange(string prevMeasurementId, string curMeasurementId)
        {
            if (prevMeasurementId == curMeasurementId) return;
            
            int useCount;

            if (!string.IsNullOrEmpty(prevMeasurementId) && usedMeasurementIds != null && usedMeasurementIds.TryGetValue(prevMeasurementId, out useCount))
            {
                --useCount;
                if (useCount == 0)
                {
                    usedMeasurementIds.Remove(prevMeasurementId);
                    SVClient.instance.GenericDevice.ScalarDataChannelEvents[prevMeasurementId].Updated -= OnScalarDataChannelUpdated;
                }
                else
                {
                    usedMeasurementIds[prevMeasurementId] = useCount;
                }
            }

            if (!string.IsNullOrEmpty(curMeasurementId))
            {
                useCount = 0;
                if (usedMeasurementIds == null || !usedMeasurementIds.TryGetValue(curMeasurementId, out useCount))
                {
                    useCount = 1;
                    if (usedMeasurementIds == null) usedMeasurementIds = new Dictionary<string, int>();
                    usedMeasurementIds.Add(curMeasurementId, useCount);
                }
                else
                {
                    ++useCount;
                    usedMeasurementIds[curMeasurementId] = useCount;
                }

                if (useCount == 1)
                {
                    SVClient.instance.GenericDevice.ScalarDataChannelEvents[curMeasurementId].Updated += OnScalarDataChannelUpdated;
                }
            }
        }

        /// <summary>
        /// Applies the difference between a clause's old and new sensor sets. Types only in the old
        /// set lose a use and are released at 0. Types only in the new set gain a use, are acquired
        /// at 1 and have their current status fetched for this sentence. Types in both sets are
        /// left alone.
        /// </summary>
        void OnUsedSensorTypesChange(TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> oldSensorTypes, TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> newSensorTypes)
        {
            // State mismatches are logged, not thrown, and leave the counts as they are.
            if (oldSensorTypes.Count != 0)
            {
                if (usedSensorTypes == null)
                {
                    Debug.LogError("Illegal state detected: (oldSensorTypes.Count != 0) && (usedSensorTypes == null) is true");
                }
                else if (usedSensorTypes.Count == 0)
                {
                    Debug.LogError("Illegal state detected: (oldSensorTypes.Count != 0) && (usedSensorTypes.Count == 0) is true");
                }
                else
                {
                    foreach (DeviceSensorType oldSensorType in oldSensorTypes)
                    {
                        if (!newSensorTypes.Contains(oldSensorType))
                        {
                            int useCount;
                            if (usedSensorTypes.TryGetValue(oldSensorType, out useCount))
                            {
                                --useCount;
                                if (useCount == 0)
                                {
                                    usedSensorTypes.Remove(oldSensorType);
                                    host.ReleaseSensor(oldSensorType);
                                }
                                else if (useCount > 0)
                                {
                                    usedSensorTypes[oldSensorType] = useCount;
                                }
                                else
                                {
                                    Debug.LogError("Illegal state detected: sensor type " + oldSensorType + " use count is not valid (" + useCount + ")");
                                }
                            }
                            else
                            {
                                Debug.LogError("Illegal state detected: sensor type " + oldSensorType + " misuse");
                            }
                        }
                    }
                }
            }

            foreach (DeviceSensorType newSensorType in newSensorTypes)
            {
                if (!oldSensorTypes.Contains(newSensorType))
                {
                    int useCount = 0;

                    if (usedSensorTypes == null || !usedSensorTypes.TryGetValue(newSensorType, out useCount))
                    {
                        useCount = 1;
                        if (usedSensorTypes == null) usedSensorTypes = new Dictionary<DeviceSensorType, int>();
                        usedSensorTypes.Add(newSensorType, useCount);
                    }
                    else if (useCount > 0)
                    {
                        ++useCount;
                        usedSensorTypes[newSensorType] = useCount;
                    }
                    else
                    {
                        Debug.LogError("Illegal state detected: sensor type " + newSensorType + " use count is not valid (" + useCount + ")");
                    }

                    if (useCount == 1)
                    {
                        host.AcquireSensor(newSensorType);
                    }

                    // Status is fetched even when another clause already held the type, so that
                    // the newly selecting clause, whose status table starts at Unknown, gets the
                    // real value.
                    host.GetDeviceSensorStatus(this, newSensorType);
                }
            }
        }

        /// <summary>
        /// Forwards to every clause; each ignores types it does not use and channels other than 1.
        /// </summary>
        public void SetDeviceSensorStatus(DeviceSensorType sensorType, OneBasedFeedbackChannelNumber channelNumber, DeviceSensorStatus sensorStatus)
        {
            for(int i = 0; i < clauses.Length; ++i)
            {
                clauses[i].instance.SetDeviceSensorStatus(sensorType, channelNumber, sensorStatus);
            }
        }

        /// <summary>
        /// Handler for Updated on every counted id. Each clause ignores ids it has not selected,
        /// and the results are not combined here: the host's Update evaluates the sentence.
        /// </summary>
        void OnScalarDataChannelUpdated(IDevice device, string measurementId, IDataChannel dataChannel, ScalarDataChannelUpdateFlag flags)
        {
            // Adding the Data flag with OR changes flags only when Data was missing, so updates
            // without data return here.
            if ((flags | ScalarDataChannelUpdateFlag.Data) != flags) return;

            for(int i = 0; i < clauses.Length; ++i)
            {
                clauses[i].instance.Evaluate(measurementId, dataChannel.Value);
            }
        }

        /// <summary>
        /// Registry changes are forwarded per id so that the matching clause can refresh its cached
        /// measurement, clamp and units text.
        /// </summary>
        void OnMeasurementsAdded(IMeasurementRegistry measurementRegistry, TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> addedMeasurements)
        {
            foreach (string addedMeasurementId in addedMeasurements.Keys)
            {
                for (int i = 0; i < clauses.Length; ++i)
                {
                    clauses[i].instance.OnMeasurementAdded(addedMeasurementId);
                }
            }
        }

        void OnMeasurementsRemoved(IMeasurementRegistry measurementRegistry, TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> removedMeasurements)
        {
            foreach (string removedMeasurementId in removedMeasurements.Keys)
            {
                for (int i = 0; i < clauses.Length; ++i)
                {
                    clauses[i].instance.OnMeasurementRemoved(removedMeasurementId);
                }
            }
        }

        void OnExistingMeasurementsChanged(IMeasurementRegistry measurementRegistry, TeldeTix.Collections.IReadOnlyDictionary<string, Measurement> changedMeasurements)
        {
            foreach (string changedMeasurementId in changedMeasurements.Keys)
            {
                for (int i = 0; i < clauses.Length; ++i)
                {
                    clauses[i].instance.OnExistingMeasurementChanged(changedMeasurementId);
                }
            }
        }

        public void SetTemperatureScale()
        {
            for(int i = 0; i < clauses.Length; ++i)
            {
                clauses[i].instance.SetTemperatureScale();
            }
        }

        public void SetBreathPacerUnits()
        {
            for (int i = 0; i < clauses.Length; ++i)
            {
                clauses[i].instance.SetBreathPacerUnits();
            }
        }

        public void SetSkinConductanceUnits()
        {
            for (int i = 0; i < clauses.Length; ++i)
            {
                clauses[i].instance.SetSkinConductanceUnits();
            }
        }
        
        /// <summary>
        /// Gives the clause the current value of its measurement from the generic device, or an
        /// empty value when no channel exists. No selection, or a null result, gives false. ref is
        /// needed so that the clause struct in the array records the value.
        /// </summary>
        bool Evaluate(ref SentenceClause clause)
        {
            string measurementId = clause.SelectedMeasurementId;
            if (string.IsNullOrEmpty(measurementId)) return false;
            IDataChannel dataChannel = SVClient.instance.GenericDevice.GetDataChannel(measurementId);
            return clause.Evaluate(measurementId, dataChannel != null ? dataChannel.Value : new DataChannelValue()) ?? false;
        }

        /// <summary>
        /// Creates the three clauses from their stored settings and decides whether defaults apply.
        /// Defaults are used only when allowed and no clause has a stored measurement. Each clause
        /// then takes the next selectable entry of ClausesDefaultSettings: optional entries are
        /// skipped, and a missing required one cancels defaults. With defaults, all links become
        /// And. Finally every clause except the last gets its link dropdown, and each clause's
        /// measurement and sensors are registered and evaluated.
        /// </summary>
        void SetupClauses(bool allowDefaultSettings, bool storedRespirationRateIsBreathsPerMinute, SVClient.TemperatureScale storedTemperatureScale, float storedSCLMultiplier, out bool clausesHaveNoSettings)
        {
            // Retrieve stored settings
            bool allowDefaultSettingsCopy = allowDefaultSettings;
            // Next unused entry of ClausesDefaultSettings; entries are handed to clauses in order,
            // so each entry goes to at most one clause.
            int cldsUsageCount = 0;
            // Index into ClausesDefaultSettings per clause, -1 for none. Only the first entry is
            // preset, and finding a default for one clause presets the next to -1, so a clause
            // that finds no default keeps -1. Example: with entries 0, 1 and 3 selectable but not
            // 2, the ids become 0, 1 and 3.
            int[] clausesDefaultSettingsIds = new int[clauses.Length];
            clausesDefaultSettingsIds[0] = -1;

            for (int sci = 0; sci < clauses.Length; ++sci)
            {
                SentenceClauseData scd = new SentenceClauseData();
                // Clause keys use the sentence prefix plus Clause1. to Clause3.
                scd.instance = new SentenceClause(prefNamePrefix + "Clause" + (sci + 1).ToString() + ".", storedRespirationRateIsBreathsPerMinute, storedTemperatureScale, storedSCLMultiplier);
                // Or unless a link was stored; an unparsable stored link is logged and ignored.
                scd.nextClauseCombinationCondition = ClauseCombinationCondition.Or;

                string storedClauseCombinationCondition = PlayerPrefs.GetString(prefNamePrefix + "ClauseCombinationCondition" + (sci + 1).ToString(), "");
                if (!string.IsNullOrEmpty(storedClauseCombinationCondition))
                {
                    try
                    {
                        scd.nextClauseCombinationCondition = (ClauseCombinationCondition) Enum.Parse(typeof (ClauseCombinationCondition), storedClauseCombinationCondition);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }

                // Stored now, so the second loop starts from every loaded clause.
                clauses[sci] = scd;

                if (allowDefaultSettingsCopy)
                {
                    if (string.IsNullOrEmpty(scd.instance.SelectedMeasurementId))
                    {
                        // This clause setting is not user-defined, we can apply defaults

                        while (cldsUsageCount < ClausesDefaultSettings.Length)
                        {
                            ClauseDefaultSettings clds = ClausesDefaultSettings[cldsUsageCount++];

                            if (scd.instance.FeedbackMenuHasItem(((SentenceClause.DefaultSettings) clds).feedbackMenuItem))
                            {
                                clausesDefaultSettingsIds[sci] = cldsUsageCount - 1;

                                if (sci < clauses.Length - 1)
                                {
                                    clausesDefaultSettingsIds[sci + 1] = -1;
                                }

                                break;
                            }
                            else if (!clds.optional)
                            {
                                // A required default that cannot be selected disables defaults for
                                // the whole sentence.
                                allowDefaultSettingsCopy = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // This clause setting is user-defined, meta sentence defaults become no longer applicable
                        allowDefaultSettingsCopy = false;
                    }
                }
            }

            if (allowDefaultSettingsCopy)
            {
                // We can use the default settings
                for(int sci = 0; sci < clauses.Length; ++sci)
                {
                    SentenceClauseData scd = clauses[sci];

                    if (clausesDefaultSettingsIds[sci] >= 0)
                    {
                        scd = new SentenceClauseData();
                        // Recreated with the default entry, which marks it UsingDefaultSettings;
                        // Render writes its settings to PlayerPrefs on the user's first edit.
                        scd.instance = new SentenceClause(prefNamePrefix + "Clause" + (sci + 1).ToString() + ".", storedRespirationRateIsBreathsPerMinute, storedTemperatureScale, storedSCLMultiplier, ClausesDefaultSettings[clausesDefaultSettingsIds[sci]]);
                    }

                    // Default links are And and are not written to PlayerPrefs.
                    scd.nextClauseCombinationCondition = ClauseCombinationCondition.And;

                    clauses[sci] = scd;
                }
            }

            // Out result: true when no clause has a measurement selected; the screen uses it to
            // allow defaults in its other sentence.
            clausesHaveNoSettings = true;

            for (int sci = 0; sci < clauses.Length; ++sci)
            {
                SentenceClauseData scd = clauses[sci];

                if(clausesHaveNoSettings && !string.IsNullOrEmpty(scd.instance.SelectedMeasurementId))
                {
                    clausesHaveNoSettings = false;
                }

                if (sci == clauses.Length - 1)
                {
                    // The slot is written before registering, because the callbacks triggered by
                    // registering can update the clause in the array, and writing the local copy
                    // later would overwrite those updates.
                    clauses[sci] = scd;
                    OnUsedMeasurementIdChange(null, scd.instance.SelectedMeasurementId);
                    OnUsedSensorTypesChange(ReadOnlyCollectionOf<DeviceSensorType>.Empty, scd.instance.UsedSensorTypes);
                    Evaluate(ref clauses[sci].instance);
                }
                else
                {
                    scd.nextClauseCombinationConditionDropdown = new DropdownListButton();
                    // The title is the link name in lower case, for example "and".
                    scd.nextClauseCombinationConditionDropdown.Title = scd.nextClauseCombinationCondition.ToString().ToLower();

                    scd.nextClauseCombinationConditionDropdown.Background = PushButton.BackgroundType.Black;
                    scd.nextClauseCombinationConditionDropdown.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
                    scd.nextClauseCombinationConditionDropdown.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
                    scd.nextClauseCombinationConditionDropdown.DropdownListScrollable = false;
                    scd.nextClauseCombinationConditionDropdown.AutoFitsByHeight = false;
                    scd.nextClauseCombinationConditionDropdown.AutoFitsByWidth = false;
                    scd.nextClauseCombinationConditionDropdown.ButtonFontSize = FontSize;
                    scd.nextClauseCombinationConditionDropdown.DropdownListFontSize = FontSize;
                    scd.nextClauseCombinationConditionDropdown.AddItem("and", ClauseCombinationCondition.And);
                    scd.nextClauseCombinationConditionDropdown.AddItem("or", ClauseCombinationCondition.Or);

                    clauses[sci] = scd;
                    OnUsedMeasurementIdChange(null, scd.instance.SelectedMeasurementId);
                    OnUsedSensorTypesChange(ReadOnlyCollectionOf<DeviceSensorType>.Empty, scd.instance.UsedSensorTypes);
                    Evaluate(ref clauses[sci].instance);
                }
            }
        }

        /// <summary>
        /// True while the sound list, a link list or a clause list of this sentence is open.
        /// </summary>
        public bool UserInputCaptured
        {
            get
            {
                if(!IsShown) return false;

                if(soundSelectionDropdown.DropdownListVisible) return true;

                for (int i = 0; i < clauses.Length; ++i)
                {
                    if(clauses[i].nextClauseCombinationConditionDropdown != null && clauses[i].nextClauseCombinationConditionDropdown.DropdownListVisible) return true;
                    if(clauses[i].instance.UserInputCaptured) return true;
                }
                return false;

            }
        }

        /// <summary>
        /// Pushes the flag to every control of the sentence; Render's own arbitration runs only
        /// while it is true.
        /// </summary>
        public bool AcceptsUserInput
        {
            set
            {
                acceptUserInput = value;

                soundSelectionDropdown.AcceptsUserInput = value;

                for (int i = 0; i < clauses.Length; ++i)
                {
                    if (clauses[i].nextClauseCombinationConditionDropdown != null) clauses[i].nextClauseCombinationConditionDropdown.AcceptsUserInput = value;
                    clauses[i].instance.AcceptsUserInput = value;
                }
            }
        }

        /// <summary>
        /// Flows components into lines: the sound dropdown as number 1, the Text1 label as 2, then
        /// the clauses. The last, unfinished line is closed here, and the half spacing added below
        /// it is removed so the bounds end at its bottom. Example: two 24 px lines give a half
        /// spacing of 3; the height grows to 27, then to 57, and the trim leaves 54.
        /// </summary>
        public LayoutResult Layout(GUISkin skin)
        {
            // Numbering starts at 1, and OnCurrentLineEnd relies on that.
            MultilineLayoutContext ctx = new MultilineLayoutContext { firstComponentInLine = 1, isSet = true };

            LayoutNextComponent(skin, ref ctx);
            LayoutNextComponent(skin, ref ctx);
            LayoutClauses(skin, ref ctx);

            if (ctx.numComponentsInLine != 0)
            {
                EndCurrentLine(OnCurrentLineEnd, ref ctx);
            }

            if (ctx.boundsSize.y != 0)
            {
                ctx.boundsSize.y -= ctx.lastLineSpacingHalf;
            }

            layoutFlags = LayoutFlags.None;

            ctx.isSet = false;

            return new LayoutResult { boundsSize = ctx.boundsSize, numLines = ctx.numLinesTotal };
        }

        /// <summary>
        /// Lays out the sentence's own component with the next running number. Number 1 is the
        /// sound dropdown, whose frame is reset only on a full layout; number 2 is Text1, with one
        /// space of left padding.
        /// </summary>
        void LayoutNextComponent(GUISkin skin, ref MultilineLayoutContext ctx)
        {
            TextSizeDetails wss = GetWhiteSpaceSize(skin.labelStyle.Internal);

            int compNum = ctx.firstComponentInLine + ctx.numComponentsInLine;

            if (compNum == 1)
            {
                if ((layoutFlags & ~LayoutFlags.RepositionOnly) != 0)
                {
                    soundSelectionDropdown.Frame = new Rect(0, 0, availableWidth, 0);
                }

                // Baseline minus Frame.y gives the baseline relative to the control's own top.
                soundSelectionDropdownBoundingRect = LayoutNextComponent(OnCurrentLineEnd, availableWidth, soundSelectionDropdown.Bounds.size, soundSelectionDropdown.Baseline - soundSelectionDropdown.Frame.y, 0, 0, skin, ref ctx);
            }
            else if (compNum == 2)
            {
                TextSizeDetails tsd = SimpleButton.CalcTextSize(skin.labelStyle.Internal, Text1);
                text1BoundingRect = LayoutNextComponent(OnCurrentLineEnd, availableWidth, tsd.contentSize, tsd.baseline, wss.contentSize.x, 0, skin, ref ctx);
            }
            else
            {
                Debug.LogError("component number " + compNum + " is out of range");
            }
        }

        /// <summary>
        /// The clauses place their components through layoutMethod, which forwards to the static
        /// LayoutNextComponent. An anonymous method cannot capture a ref parameter, so it works on
        /// ctxCopy, which is copied back into ctx at the end. Each clause's range of component
        /// numbers is recorded, and its link dropdown follows as the next component.
        /// </summary>
        void LayoutClauses(GUISkin skin, ref MultilineLayoutContext ctx)
        {
            MultilineLayoutContext ctxCopy = ctx;
            
            SentenceClause.LayoutMethod layoutMethod = delegate(Vector2 componentSize, float componentBaseline, float leftPadding, float rightPadding)
            {
                return LayoutNextComponent(OnCurrentLineEnd, availableWidth, componentSize, componentBaseline, leftPadding, rightPadding, skin, ref ctxCopy);
            };

            for (int i = 0; i < clauses.Length; ++i)
            {
                if (clauses[i].instance.IsShown)
                {
                    clauses[i].firstComponentNumber = ctxCopy.firstComponentInLine + ctxCopy.numComponentsInLine;
                    // Staying 0 during the clause's layout tells OnCurrentLineEnd that the
                    // clause's range is still open.
                    clauses[i].componentCount = 0;

                    // A width is passed only on a full layout, which tells the clause to reset its
                    // dropdown frames.
                    clauses[i].instance.Layout(layoutMethod, (layoutFlags & ~LayoutFlags.RepositionOnly) != 0 ? (float?) availableWidth : null, skin);

                    clauses[i].componentCount = ctxCopy.firstComponentInLine + ctxCopy.numComponentsInLine - clauses[i].firstComponentNumber;

                    if (clauses[i].nextClauseCombinationConditionDropdown != null)
                    {
                        if ((layoutFlags & ~LayoutFlags.RepositionOnly) != 0)
                        {
                            clauses[i].nextClauseCombinationConditionDropdown.Frame = new Rect(0, 0, availableWidth, 0);
                        }

                        clauses[i].nextClauseCombinationConditionDropdownBoundingRect = LayoutNextComponent(OnCurrentLineEnd, availableWidth, clauses[i].nextClauseCombinationConditionDropdown.Bounds.size, clauses[i].nextClauseCombinationConditionDropdown.Baseline - clauses[i].nextClauseCombinationConditionDropdown.Frame.y, 0, 0, skin, ref ctxCopy);
                    }
                }
            }

            ctx = ctxCopy;
            ctxCopy.isSet = false;
        }

        /// <summary>
        /// Adjusts vertical positions for the components of a line that just ended by subtracting
        /// currentLineRect.y, which moves the top of the line's tallest part to the line's top.
        /// Numbers 1 and 2 are this sentence's own. Higher numbers go to the owning clause, with
        /// firstComponentInLine rebased to the clause's own numbering, and the number just after a
        /// clause's range is its link dropdown. i persists, so later components resume the search
        /// at the current clause.
        /// </summary>
        void OnCurrentLineEnd(MultilineLayoutContext ctx)
        {
            MultilineLayoutContext ctxCopy = ctx;

            int i = 0;

            for (int compNum = ctx.firstComponentInLine; compNum < ctx.firstComponentInLine + ctx.numComponentsInLine; ++compNum)
            {
                if (compNum == 1)
                {
                    soundSelectionDropdownBoundingRect.y -= ctx.currentLineRect.y;
                }
                else if (compNum == 2)
                {
                    text1BoundingRect.y -= ctx.currentLineRect.y;
                }
                else if (compNum >= 3)
                {
                    for (; i < clauses.Length; ++i)
                    {
                        if (clauses[i].instance.IsShown)
                        {
                            if (compNum >= clauses[i].firstComponentNumber && ((clauses[i].componentCount == 0) || (compNum < clauses[i].firstComponentNumber + clauses[i].componentCount)))
                            {
                                // Example: a clause starting at 3 and a line starting at 3 give 1;
                                // a line starting at 1 gives -1, and the clause skips numbers
                                // below 1.
                                ctxCopy.firstComponentInLine = ctx.firstComponentInLine - clauses[i].firstComponentNumber + 1;
                                clauses[i].instance.OnCurrentLineEnd(ctxCopy);
                                if(clauses[i].componentCount == 0)
                                {
                                    // An open range (count 0, clause still laying out) claims the
                                    // rest of the line; otherwise the loop jumps to the clause's
                                    // last component.
                                    compNum = ctx.firstComponentInLine + ctx.numComponentsInLine - 1;
                                }
                                else
                                {
                                    compNum = clauses[i].firstComponentNumber + clauses[i].componentCount - 1;
                                }
                                break;
                            }

                            if (compNum == clauses[i].firstComponentNumber + clauses[i].componentCount)
                            {
                                if (clauses[i].nextClauseCombinationConditionDropdown != null)
                                {
                                    clauses[i].nextClauseCombinationConditionDropdownBoundingRect.y -= ctx.currentLineRect.y;
                                    ++i;
                                    break;
                                }
                            }
                        }
                    }

                    // Once every clause is handled, nothing on the line is left to route.
                    if (i == clauses.Length) break;
                }
            }
        }

        /// <summary>
        /// Closes the current line. It computes the line's half spacing and lets the callback shift
        /// the line's components. boundsSize then grows by the spacing above (not for the first
        /// line), the line height and the spacing below. The line state is cleared for the next
        /// component.
        /// </summary>
        static void EndCurrentLine(Action<MultilineLayoutContext> currentLineEndCallback, ref MultilineLayoutContext ctx)
        {
            const float verticalPaddingFactor = 1 / 8f;

            ctx.lastLineSpacingHalf = ctx.currentLineRect.height * verticalPaddingFactor;

            // For lines after the first, the shift includes the spacing above, so their components
            // land half a spacing below the previous line's bottom spacing.
            if (ctx.boundsSize.y != 0) ctx.currentLineRect.y -= ctx.lastLineSpacingHalf;

            currentLineEndCallback(ctx);

            ctx.firstComponentInLine += ctx.numComponentsInLine;

            if (ctx.boundsSize.y != 0) ctx.boundsSize.y += ctx.lastLineSpacingHalf;
            ctx.boundsSize.y += ctx.currentLineRect.height + ctx.lastLineSpacingHalf;
            if (ctx.boundsSize.x < ctx.currentLineRect.width) ctx.boundsSize.x = ctx.currentLineRect.width;
            ctx.commonBaseline = 0;
            ctx.currentLineRect.position = Vector2.zero;
            ctx.currentLineRect.size = Vector2.zero;
            ctx.numComponentsInLine = 0;
            ++ctx.numLinesTotal;
        }

        /// <summary>
        /// Places one component and returns its rect, whose y is final only after the line's end
        /// shift. A component that would push a non-empty line past availableWidth first ends that
        /// line. The first component of a line sets the line's baseline and size, and a component
        /// that alone fills the width ends its line at once. Later components sit after the current
        /// width plus left padding with baselines aligned, and the line rect grows to cover them.
        /// </summary>
        public static Rect LayoutNextComponent(Action<MultilineLayoutContext> currentLineEndCallback, float availableWidth, Vector2 componentSize, float componentBaseline, float leftPadding, float rightPadding, GUISkin skin, ref MultilineLayoutContext ctx)
        {
            Rect componentBoundingRect = new Rect();

            // Example: a 250 px line, a 60 px component with 5 px padding on each side and a 300
            // px width give 320, which is more than 300, so the component wraps.
            if (ctx.numComponentsInLine != 0 && ctx.currentLineRect.width + leftPadding + componentSize.x + rightPadding > availableWidth)
            {
                EndCurrentLine(currentLineEndCallback, ref ctx);
            }

            if (ctx.numComponentsInLine == 0)
            {
                ctx.numComponentsInLine = 1;

                ctx.commonBaseline = componentBaseline;

                ctx.currentLineRect.position = Vector2.zero;
                ctx.currentLineRect.size = componentSize;
                ctx.currentLineRect.width += leftPadding + rightPadding;

                ctx.lastLineSpacingHalf = 0;

                componentBoundingRect.x = leftPadding;
                componentBoundingRect.y = ctx.boundsSize.y;
                componentBoundingRect.size = componentSize;

                if (ctx.currentLineRect.width >= availableWidth)
                {
                    EndCurrentLine(currentLineEndCallback, ref ctx);
                }
            }
            else
            {
                componentBoundingRect.x = ctx.currentLineRect.width + leftPadding;
                // A component whose baseline lies 4 px farther below its top than the line's
                // common baseline gets y = -4; the line then grows upward to cover it.
                componentBoundingRect.y = ctx.commonBaseline - componentBaseline;
                componentBoundingRect.size = componentSize;

                ctx.currentLineRect.width += componentSize.x + leftPadding + rightPadding;
                if (ctx.currentLineRect.y > componentBoundingRect.y)
                {
                    ctx.currentLineRect.height += ctx.currentLineRect.y - componentBoundingRect.y;
                    ctx.currentLineRect.y = componentBoundingRect.y;
                }
                if (ctx.currentLineRect.yMax < componentBoundingRect.yMax)
                {
                    ctx.currentLineRect.height += componentBoundingRect.yMax - ctx.currentLineRect.yMax;
                }

                ++ctx.numComponentsInLine;

                // Moves the rect from line coordinates into sentence coordinates.
                componentBoundingRect.y += ctx.boundsSize.y;
            }

            return componentBoundingRect;
        }

        /// <summary>
        /// Draws the sentence in the given stage at pos. It lays out first if flagged, arbitrates
        /// input among its controls, handles sound selection and preview, and draws the label and
        /// the clauses. After any change it lays out again, returning a result whenever a layout
        /// ran so the host can update its sizes.
        /// </summary>
        public LayoutResult? Render(Vector2 pos, GUISkin skin, RenderStage renderStage)
        {
            if(!IsShown) return null;

            LayoutResult? res = null;

            if (layoutFlags != LayoutFlags.None)
            {
                res = Layout(skin);
            }

            if (acceptUserInput)
            {
                // While the sound list is open, all clause controls refuse input. Otherwise the
                // first clause with an open list, its own or its link's, keeps input and
                // everything else refuses it.
                bool dropdownListVisible = soundSelectionDropdown.DropdownListVisible;
                int userActiveClauseIndex = clauses.Length;
                
                for (int i = 0; i < clauses.Length; ++i)
                {
                    if (dropdownListVisible)
                    {
                        clauses[i].instance.AcceptsUserInput = false;
                        if(clauses[i].nextClauseCombinationConditionDropdown != null)
                            clauses[i].nextClauseCombinationConditionDropdown.AcceptsUserInput = false;
                        continue;
                    }

                    if (clauses[i].instance.UserInputCaptured)
                    {
                        userActiveClauseIndex = i;
                        break;
                    }

                    if(clauses[i].nextClauseCombinationConditionDropdown != null && clauses[i].nextClauseCombinationConditionDropdown.DropdownListVisible)
                    {
                        userActiveClauseIndex = i;
                        break; 
                    }
                }

                if(!dropdownListVisible)
                {
                    soundSelectionDropdown.AcceptsUserInput = userActiveClauseIndex == clauses.Length;

                    for (int i = 0; i < clauses.Length; ++i)
                    {
                        // Within the active clause only the control whose list is open keeps
                        // input: an open link list disables the clause's controls, and otherwise
                        // the link dropdown is disabled.
                        if (i == userActiveClauseIndex)
                        {
                            if (clauses[i].nextClauseCombinationConditionDropdown != null)
                            {
                                if(clauses[i].nextClauseCombinationConditionDropdown.DropdownListVisible)
                                {
                                    clauses[i].instance.AcceptsUserInput = false;
                                }
                                else
                                {
                                    clauses[i].nextClauseCombinationConditionDropdown.AcceptsUserInput = false;
                                }
                            }
                        }
                        else
                        {
                            clauses[i].instance.AcceptsUserInput = userActiveClauseIndex == clauses.Length;
                            if (clauses[i].nextClauseCombinationConditionDropdown != null) clauses[i].nextClauseCombinationConditionDropdown.AcceptsUserInput = userActiveClauseIndex == clauses.Length;
                        }
                    }
                }
            }

            // Closed, the dropdown is drawn in the main pass; open, in the post pass, so its list
            // covers the controls drawn earlier.
            if ((!soundSelectionDropdown.DropdownListVisible && renderStage == RenderStage.MainRender) || (soundSelectionDropdown.DropdownListVisible && renderStage == RenderStage.PostRender))
            {
                soundSelectionDropdown.Position = soundSelectionDropdownBoundingRect.position + pos;
                // Records whether the list was open before this render.
                bool listWasOpen = soundSelectionDropdown.DropdownListVisible;
                DropdownListButton.RenderResult res2 = soundSelectionDropdown.Render();

                object sel;
                if ((sel = res2.AsActiveItem()) != null)
                {
                    if (!SelectedSound.Equals(sel))
                    {
                        SelectedSound = sel;
                        string selStr = SelectedSound.ToString();
                        soundSelectionDropdown.Title = selStr;
                        // The option name is saved, and Find matches it on the next start.
                        PlayerPrefs.SetString(prefNamePrefix + "SelectedSound", selStr);
                        PlayerPrefs.Save();
                        // The new title may have another width, so the components are reflowed;
                        // the host then loads the new clip.
                        layoutFlags |= LayoutFlags.RepositionOnly;
                        host.SetSoundSelection(this);
                    }
                }

                // An entered item is previewed. Once the list was open and nothing is hovered any
                // more, the preview stops.
                if ((sel = res2.AsEnteredItem()) != null)
                {
                    host.PreviewSound(this, sel);
                }
                else if((sel = res2.AsHoveredItem()) == null && listWasOpen)
                {
                    host.PreviewSound(this, null);
                }
            }

            Rect r = text1BoundingRect;
            if (renderStage == RenderStage.MainRender)
            {
                r.position += pos;
                GUI.Label(r, Text1, skin.labelStyle.Internal);
            }

            for (int i = 0; i < clauses.Length; ++i)
            {
                // Measurement and sensors are captured before the clause draws, so that a change
                // during Render can be applied as a difference to the counts.
                string prevMeasurementId = clauses[i].instance.SelectedMeasurementId;
                TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> prevUsedSensorTypes = clauses[i].instance.UsedSensorTypes;

                if (clauses[i].instance.Render(pos, skin, renderStage))
                {
                    layoutFlags |= LayoutFlags.RepositionOnly;
                    string curMeasurementId = clauses[i].instance.SelectedMeasurementId;
                    OnUsedMeasurementIdChange(prevMeasurementId, curMeasurementId);
                    OnUsedSensorTypesChange(prevUsedSensorTypes, clauses[i].instance.UsedSensorTypes);
                    // A newly selected measurement is evaluated at once from its current channel
                    // value.
                    if (prevMeasurementId != curMeasurementId) Evaluate(ref clauses[i].instance);
                }

                if (clauses[i].nextClauseCombinationConditionDropdown != null)
                {
                    // Skips the link dropdown in the pass it does not belong to: open lists draw
                    // in the post pass and closed ones in the main pass.
                    if ((clauses[i].nextClauseCombinationConditionDropdown.DropdownListVisible && renderStage == RenderStage.MainRender) || (!clauses[i].nextClauseCombinationConditionDropdown.DropdownListVisible && renderStage == RenderStage.PostRender))
                    {
                        continue;
                    }

                    clauses[i].nextClauseCombinationConditionDropdown.Position = clauses[i].nextClauseCombinationConditionDropdownBoundingRect.position + pos;
                    object sel = clauses[i].nextClauseCombinationConditionDropdown.Render().AsActiveItem();

                    if(sel != null)
                    {
                        ClauseCombinationCondition selValue = (ClauseCombinationCondition) sel;
                        if(selValue != clauses[i].nextClauseCombinationCondition)
                        {
                            clauses[i].nextClauseCombinationCondition = selValue;
                            string selValueStr = selValue.ToString();
                            string indexStr = (i + 1).ToString();
                            clauses[i].nextClauseCombinationConditionDropdown.Title = selValueStr.ToLower();
                            // Saved under the clause's 1-based number, for example
                            // ClauseCombinationCondition1.
                            PlayerPrefs.SetString(prefNamePrefix + "ClauseCombinationCondition" + indexStr, selValueStr);
                            PlayerPrefs.Save();
                            layoutFlags |= LayoutFlags.RepositionOnly;
                        }
                    }
                }
            }

            // Runs after edits so that the next frame draws at the new positions; its result
            // replaces the earlier one.
            if (layoutFlags != LayoutFlags.None)
            {
                res = Layout(skin);
            }

            return res;
        }

        public void Show()
        {
            IsShown = true;
            soundSelectionDropdown.Visible = true;
            for (int i = 0; i < clauses.Length; ++i)
            {
                if(clauses[i].nextClauseCombinationConditionDropdown != null) clauses[i].nextClauseCombinationConditionDropdown.Visible = true;
                clauses[i].instance.Show();
            }
        }

        public void Hide()
        {
            IsShown = false;
            soundSelectionDropdown.Visible = false;
            for (int i = 0; i < clauses.Length; ++i)
            {
                if(clauses[i].nextClauseCombinationConditionDropdown != null) clauses[i].nextClauseCombinationConditionDropdown.Visible = false;
                clauses[i].instance.Hide();
            }
        }

        public void OnSmoothnessDifficultyLevelChanged(ActiveUser.DifficultyLevel newDifficultyLevel)
        {
            for (int i = 0; i < clauses.Length; ++i)
            {
                clauses[i].instance.OnSmoothnessDifficultyLevelChanged(newDifficultyLevel);
            }
        }

        /// <summary>
        /// Combines clause results from left to right, with And binding tighter than Or. A group of
        /// And-linked clauses holds when all its clauses that have a measurement hold, and the
        /// sentence is true as soon as a group holds. Clauses without a measurement are neutral.
        /// Examples for A and B or C: with A true and B false, C decides; with A false, B is
        /// skipped and C decides.
        /// </summary>
        public bool Evaluate()
        {
            bool lastEvalTrue = false;
            bool sentenceEvalTrue = false;

            for (int i = 0; i < clauses.Length; ++i)
            {
                // While lastEvalTrue is set, the current And group has already failed. Clauses are
                // skipped up to one linked onward by Or, and reaching the last clause while
                // skipping gives false.
                if(lastEvalTrue)
                {
                    if(clauses[i].nextClauseCombinationConditionDropdown != null)
                    {
                        if(clauses[i].nextClauseCombinationCondition == ClauseCombinationCondition.Or) lastEvalTrue = false;
                    }
                    else
                    {
                        return false;
                    }
                    continue;
                }
                
                bool evalTrue = clauses[i].instance.Evaluate();

                if(evalTrue)
                {
                    sentenceEvalTrue = true;
                    if(clauses[i].nextClauseCombinationConditionDropdown != null)
                    {
                        if(clauses[i].nextClauseCombinationCondition == ClauseCombinationCondition.Or) return true;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    // Only a clause with a measurement can make its group false.
                    if (!string.IsNullOrEmpty(clauses[i].instance.SelectedMeasurementId))
                    {
                        sentenceEvalTrue = false;
                    }
                    if(clauses[i].nextClauseCombinationConditionDropdown != null)
                    {
                        if(clauses[i].nextClauseCombinationCondition == ClauseCombinationCondition.And)
                        {
                            // A failing clause without a measurement does not skip the rest of its
                            // group.
                            lastEvalTrue = !string.IsNullOrEmpty(clauses[i].instance.SelectedMeasurementId);
                        }
                        else if(sentenceEvalTrue)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return sentenceEvalTrue;
                    }
                }
            }

            return sentenceEvalTrue;
        }

        /// <summary>
        /// Unhooks data and registry events when SVClient still exists. It then releases each
        /// sensor type this sentence counted once, matching the single AcquireSensor made when the
        /// type's count first reached 1.
        /// </summary>
        public void Dispose()
        {
            if(SVClient.instance != null)
            {
                if(usedMeasurementIds != null)
                {
                    foreach (string usedMeasurementId in usedMeasurementIds.Keys)
                    {
                        SVClient.instance.GenericDevice.ScalarDataChannelEvents[usedMeasurementId].Updated -= OnScalarDataChannelUpdated;
                    }

                    usedMeasurementIds = null;
                }

                SVClient.instance.MeasurementsAdded -= OnMeasurementsAdded;
                SVClient.instance.MeasurementsRemoved -= OnMeasurementsRemoved;
                SVClient.instance.ExistingMeasurementsChanged -= OnExistingMeasurementsChanged;
            }

            if(usedSensorTypes != null)
            {
                foreach (DeviceSensorType usedSensorType in usedSensorTypes.Keys)
                {
                    host.ReleaseSensor(usedSensorType);
                }

                usedSensorTypes = null;
            }
        }

        /// <summary>
        /// Resets every clause's running stopwatch and evaluates each clause again from its current
        /// channel value.
        /// </summary>
        public void Restart()
        {
            for (int i = 0; i < clauses.Length; ++i)
            {
                clauses[i].instance.Restart();
                Evaluate(ref clauses[i].instance);
            }
        }
    }

    #region SoundOptions
    /// <summary>
    /// Catalog of selectable sounds: NoSound first, then one Option per entry of Assets, numbered
    /// from 1. Options compare by id, and clips are loaded from Resources on first request.
    /// </summary>
    private sealed class SoundOptions : TeldeTix.Collections.IReadOnlyCollection<object>, IEnumerable<object>
    {
        /// <summary>
        /// id is Sound plus the 1-based asset index, or NoSound; name is the asset's name or Sound
        /// n. Find accepts either.
        /// </summary>
        private sealed class Option
        {
            public readonly string id;
            public readonly string name;

            public Option()
            {
                // No sound
                id = "NoSound";
                name = "No Sound";
            }
            
            public Option(int index, SoundAsset soundAsset)
            {
                this.soundAsset = soundAsset;
                string indexStr = (index + 1).ToString();
                id = "Sound" + indexStr;
                name = !string.IsNullOrEmpty(soundAsset.name) ? soundAsset.name : "Sound " + indexStr;
            }

            /// <summary>
            /// Cached clip, left at its default until first loaded.
            /// </summary>
            private AudioClip clip;
            private readonly SoundAsset soundAsset;

            public AudioClip Clip
            {
                get
                {
                    // NoSound has a default asset whose path is null, so it yields an empty
                    // AudioClip: null instance, delay 0, fade 0.
                    if(string.IsNullOrEmpty(soundAsset)) return new AudioClip();
                    
                    // A clip that fails to load leaves instance null, so loading is tried again on
                    // the next request.
                    if (clip.instance == null)
                    {
                        clip = new AudioClip(UnityEngine.Resources.Load<UnityEngine.AudioClip>(soundAsset), soundAsset.loopDelay, soundAsset.fadeoutTime);
                    }

                    return clip;
                }
            }

            public override string ToString()
            {
                return name;
            }

            /// <summary>
            /// Equality is by id only, so an option found again through Find equals the one taken
            /// from the dropdown.
            /// </summary>
            public override bool Equals(object other)
            {
                if (other == null) return false;
                Option option = other as Option;
                if (option == null) return false;
                if (!id.Equals(option.id)) return false;
                return true;
            }

            public override int GetHashCode()
            {
                return id.GetHashCode();
            }
        }

        /// <summary>
        /// Immutable asset description. The With methods return modified copies, and the implicit
        /// conversions let the table list bare path strings, which get loop delay 0 and a NaN fade
        /// time, meaning no fade.
        /// </summary>
        private struct SoundAsset
        {
            public readonly string name;
            private readonly string path;
            public readonly float loopDelay;
            public readonly float fadeoutTime;
            private SoundAsset(string path, string name, float loopDelay, float fadeoutTime)
            {
                this.name = name;
                this.path = path;
                this.loopDelay = loopDelay;
                this.fadeoutTime = fadeoutTime;
            }
            private SoundAsset(string path, float loopDelay, float fadeoutTime) : this(path, "", loopDelay, fadeoutTime) {}
            
            public SoundAsset(string path) : this(path, 0, float.NaN) {}

            public SoundAsset WithLoopDelay(float value) { return new SoundAsset(path, name   , value, fadeoutTime); }
            public SoundAsset WithName     (string name)  { return new SoundAsset(path, name   , loopDelay, fadeoutTime); }
            public SoundAsset WithFadeOutTime(float value){ return new SoundAsset(path, name   , loopDelay, value); }

            public static implicit operator string(SoundAsset sa)
            {
                return sa.path;
            }

            public static implicit operator SoundAsset(string path)
            {
                return new SoundAsset(path);
            }
        }

        /// <summary>
        /// Filled in the static constructor; the order fixes each option's id, for example Sound6
        /// for the sixth entry.
        /// </summary>
        private static readonly SoundAsset[] Assets;

        /// <summary>
        /// Clip plus playback timing: loopDelay is the silence between plays, where 0 loops without
        /// a gap, and fadeoutTime is the fade length, NaN for none. Conversion from a bare Unity
        /// clip uses 0 and NaN.
        /// </summary>
        public struct AudioClip
        {
            public readonly UnityEngine.AudioClip instance;
            public float loopDelay, fadeoutTime;
            public AudioClip(UnityEngine.AudioClip instance, float loopDelay, float fadeoutTime)
            {
                this.instance = instance;
                this.loopDelay = loopDelay;
                this.fadeoutTime = fadeoutTime;
            }
            public static implicit operator AudioClip(UnityEngine.AudioClip instance) {return new AudioClip(instance, 0.0f, float.NaN);}
            public static implicit operator UnityEngine.AudioClip(AudioClip ac) {return ac.instance;}
        }

        /// <summary>
        /// One shared instance, placed first in every SoundOptions list.
        /// </summary>
        public static readonly object NoSound;

        public object DefaultSound
        {
            // options[0] is NoSound, so this is the fifth entry of Assets.
            get { return options[5]; }
        }

        static SoundOptions()
        {
            Assets = new SoundAsset[]
                {
                    //Assets/Resources/sound/ding
                    "sound/ding/high",
                    "sound/ding/low",

                    //Assets/Resources/sound/pacer
                    "sound/pacer/flowing_pacer_in",
                    "sound/pacer/flowing_pacer_out",
                    "sound/pacer/gentle_pacer_in",
                    "sound/pacer/gentle_pacer_out",
                    //Assets/Resources/sound/meditation bell
                    "sound/meditation bell/700",
                    "sound/meditation bell/568",
                    new SoundAsset("sound/meditation bell/569").WithLoopDelay(0.5f),
                    "sound/meditation bell/574",
                    "sound/meditation bell/577",
                    "sound/meditation bell/571",
                    "sound/meditation bell/573",
                    new SoundAsset("sound/meditation bell/600").WithLoopDelay(1.0f),
                    new SoundAsset("sound/meditation bell/601").WithLoopDelay(1.0f),
                    new SoundAsset("sound/meditation bell/single_wave_crash").WithName("Single Wave Crashes"),
                    new SoundAsset("sound/meditation bell/birds").WithName("Birds").WithFadeOutTime(2.5f),
                    new SoundAsset("sound/meditation bell/forest_ambience").WithName("Forest Ambience").WithFadeOutTime(2.5f),
                    new SoundAsset("sound/meditation bell/waves_crashing").WithName("Waves Crashing").WithFadeOutTime(2.5f),
                    new SoundAsset("sound/meditation bell/river_shore_pan").WithName("River Shore Pan").WithFadeOutTime(2.5f),
                    new SoundAsset("sound/meditation bell/river_meditate").WithName("River Meditate").WithFadeOutTime(2.5f),
                };

            //No Sound Option
            NoSound = new Option();
        }
        /// <summary>
        /// Options in menu order; index 0 is NoSound.
        /// </summary>
        private readonly List<object> options = new List<object>();
        public SoundOptions()
        {
            options.Add(NoSound);
            for (int i = 0; i < Assets.Length; ++i)
            {
                Option o = new Option(i, Assets[i]);
                options.Add(o);
            }
        }

        /// <summary>
        /// Returns the option whose display name or id matches, or null when none does.
        /// </summary>
        public object Find(string optionId)
        {
            for (int i = 0; i < options.Count; ++i)
            {
                Option o = options[i] as Option;
                if (o.name == optionId || o.id == optionId) return o;
            }
            return null;
        }

        /// <summary>
        /// Any value that is not an Option, null included, gives a null clip with delay 0 and a NaN
        /// fade.
        /// </summary>
        public static AudioClip AudioClipByOption(object option)
        {
            Option o = option as Option;
            if (o != null)
            {
                return o.Clip;
            }
            return (UnityEngine.AudioClip) null;
        }

        public IEnumerator<object> GetEnumerator()
        {
            return options.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return options.GetEnumerator();
        }

        public int Count
        {
            get { return options.Count; }
        }

        public bool Contains(object item)
        {
            return options.Contains(item);
        }

        public object First
        {
            get { return NoSound; }
        }
    }

    /// <summary>
    /// Host-side state of one sentence. It is a struct stored in an array, so changes must go
    /// through the array element or a ref parameter.
    /// </summary>
    private struct SentenceData
    {
        public Sentence instance;
        /// <summary>
        /// The host's Layout sets the position; size and numLines come from the sentence's
        /// LayoutResult.
        /// </summary>
        public Rect boundingRect;
        public int numLines;

        public AudioSource audioSource;
        public float audioSourceLoopDelay;
        /// <summary>
        /// Null without a loop delay. It is paused at 0 while idle; after a play it counts up from
        /// minus clip length plus delay, and the clip may start again once it reaches 0.
        /// </summary>
        public StopWatch audioSourceLoopTimer;

        /// <summary>
        /// NaN when the clip has no fade-out.
        /// </summary>
        public float audioSourceFadeOutTime;
        /// <summary>
        /// Null unless the fade time is positive; paused at 0 while no fade runs.
        /// </summary>
        public StopWatch audioSourceFadeOutTimer;
    }

    #endregion
}
