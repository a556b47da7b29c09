/*
 * Runs two sound rules over live biofeedback data and draws their editors. The constructor
 * restores the stored unit settings, builds the sentences and hooks client and user events. It
 * also unloads the active feedback set and creates one AudioSource per sentence, plus a preview
 * source, under the main camera. Each GUI frame the caller runs Render and then PostRender: closed
 * controls are drawn first and open dropdown lists last, and Layout reruns when flags or sentence
 * results ask for it. Update tracks system status and plays or stops each sentence's sound from
 * that sentence's evaluation. Sensor use is reference-counted across sentences, and Dispose
 * unhooks events, releases sensors and reloads the earlier feedback set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TeldeTix;
using Project = TeldeTix.Project;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using DeviceSensorConfigurationOptions = TeldeTix.Biofeedback.DeviceSensorConfigurationOptions;
using TeldeTix.Data;
using TeldeTix.Widgets.Primitives;
using TeldeTix.Collections;
using TeldeTix.Diagnostics;
using UnityEngine;
using TextSizeDetails = TeldeTix.Widgets.Primitives.TextSizeDetails;
using Color = UnityEngine.Color;
using Resources = TeldeTix.Resources;

public sealed partial class MeditationBell
{
    #region Data Types
    /// <summary>
    /// Pair of styles handed to every sentence and clause for measuring and drawing. labelStyle is
    /// built in the constructor; textFieldStyle is built on the first Layout call because it copies
    /// GUI.skin.textField.
    /// </summary>
    private struct GUISkin
    {
        public TeldeTix.UnityEngine.GUIStyle labelStyle;
        public TeldeTix.UnityEngine.GUIStyle textFieldStyle;
    }

    /// <summary>
    /// Running state for flowing components into wrapped lines. Sentence.LayoutNextComponent and
    /// EndCurrentLine update it, and LayoutClauses copies it into a local so that an anonymous
    /// method can write to it.
    /// </summary>
    private struct MultilineLayoutContext
    {
        public bool isSet;
        public Rect currentLineRect;
        /// <summary>
        /// Components are numbered from 1 in the order they are laid out across the whole sentence;
        /// this is the number of the first component on the current line.
        /// </summary>
        public int firstComponentInLine;
        public int numComponentsInLine;
        /// <summary>
        /// One eighth of the height of the line being ended. It is added above every line after the
        /// first and below every line, and Sentence.Layout trims the last one.
        /// </summary>
        public float lastLineSpacingHalf;
        /// <summary>
        /// Baseline of the first component on the line; each later component is offset by the
        /// difference of baselines so that all baselines line up.
        /// </summary>
        public float commonBaseline;
        /// <summary>
        /// Accumulated width and height of all lines ended so far.
        /// </summary>
        public Vector2 boundsSize;
        public int numLinesTotal;
    }
    #endregion

    /// <summary>
    /// Font size shared by every label, text field and dropdown on this screen.
    /// </summary>
    public const int FontSize = 15;

    #region Dropdown
    /// <summary>
    /// Always two entries. Index 0 is created with allowNoSound false; index 1 is created first,
    /// with allowNoSound true.
    /// </summary>
    MeditationBell.SentenceData[] sentences;

    MeditationBell.GUISkin guiSkin;

    /// <summary>
    /// Stays null when ActiveUser defines no difficulty levels, and every use checks for null.
    /// </summary>
    DropdownListButton difficultyLevelsDropdown;
    ActiveUser.DifficultyLevel selectedDifficultyLevel;
    
    /// <summary>
    /// Union of the dropdown and the shown sentences. It is built from the origin and then centered
    /// in frameRect.
    /// </summary>
    Rect contentBoundingRect;

    /// <summary>
    /// Type name, then generic device name, then a dot, so every PlayerPrefs key of this screen,
    /// its sentences and its clauses is kept per device.
    /// </summary>
    string prefNamePrefix;
    #endregion

    #region Sensors
    /// <summary>
    /// Per sensor type, how many sentences use it. Each Sentence calls AcquireSensor only when its
    /// own count for a type goes from 0 to 1, so this count tracks how many sentences use the type.
    /// </summary>
    Dictionary<DeviceSensorType, DeviceSensor>  deviceSensorsInUse;

    /// <summary>
    /// SensorWanted hint on channel 1 of the device returned by FindDevice, held only while the EMG
    /// type is acquired.
    /// </summary>
    IDeviceSensorHint emgWantedHint;

    // Device sensor data

    struct DeviceSensor
    {
        /// <summary>
        /// True after DeviceSensorConfigurationOptionChanged switched SensorErrorsEnabled from
        /// WhenApplicable to Always; OnSensorReleased then sets WhenApplicable again.
        /// </summary>
        public bool     sensorErrorsEnabledConfigurationOptionNeedsRestoring;
        /// <summary>
        /// Caller id returned by that SetConfigurationOption call, used to ignore the change event
        /// that this class caused itself.
        /// </summary>
        public CallerId callerId;
        /// <summary>
        /// Number of sentences using the sensor type; the entry is removed when the count reaches
        /// 0.
        /// </summary>
        public int      refCount;
    }
    #endregion

    #region Sound
    /// <summary>
    /// Owner of every AudioSource created here; it is parented to the main camera and destroyed in
    /// Dispose.
    /// </summary>
    GameObject     soundGO;
    /// <summary>
    /// Plays the option passed to PreviewSound. While it plays, sentence evaluation and playback
    /// are suspended.
    /// </summary>
    AudioSource    previewSoundAudioSource;
    #endregion

    #region Rendering
    Rect frameRect;

    /// <summary>
    /// Parts of the screen whose sizes must be recomputed. Layout tests only the
    /// DifficultyLevelsDropdown and Sentences bits, but any nonzero value makes Render or
    /// PostRender call Layout.
    /// </summary>
    [Flags]
    enum LayoutFlags
    {
        None = 0,
        DifficultyLevelsDropdown = 1 << 0,
        Sentences = 1 << 1,
        /// <summary>
        /// -1 sets every bit, including bits that Layout does not test.
        /// </summary>
        All = -1,
    }
    #endregion

    /// <summary>
    /// Copy of the feedback set that was loaded when this object was created; Dispose loads it
    /// back.
    /// </summary>
    FeedbackChannelHandleSet lastLoadedFeedbacks;
    /// <summary>
    /// Sound catalog shared by both sentences for their dropdown items and their default choice.
    /// </summary>
    readonly SoundOptions soundOptions;

    /// <summary>
    /// Starts as All so that the first Render lays everything out; Layout resets it to None.
    /// </summary>
    LayoutFlags layoutFlags;
    /// <summary>
    /// Last value of SystemStatus seen by Update, which acts only when the value differs. It starts
    /// at -2.
    /// </summary>
    int lastStatus;

    /// <summary>
    /// Order matters here. The difficulty dropdown sets selectedDifficultyLevel before the
    /// sentences use it. Stored units are read before they are overwritten with the current ones.
    /// Sentence 1 is built before sentence 0 because its result decides whether sentence 0 may use
    /// default clauses.
    /// </summary>
    public MeditationBell()
    {
        layoutFlags = LayoutFlags.All;

        lastStatus = -2;

        soundOptions = new SoundOptions();

        guiSkin.labelStyle = new TeldeTix.UnityEngine.GUIStyle();
        guiSkin.labelStyle.clipping = TextClipping.Overflow;
        guiSkin.labelStyle.normal.textColor = Color.black;
        guiSkin.labelStyle.hover.textColor = Color.black;
        guiSkin.labelStyle.alignment = TextAnchor.MiddleLeft;

        guiSkin.labelStyle.font = Calc.DefaultFontProvider.GetFont(FontSize);

        prefNamePrefix = GetType().FullName + SVClient.instance.GenericDevice.Name + ".";

        CreateDifficultyLevelsDropdown();

        // Units in which the saved clause thresholds were written during the last session. Clauses
        // compare them with the current units and convert their thresholds; the default is the
        // current setting, which means no conversion.
        bool storedRespirationRateIsBreathsPerMinute = PlayerPrefs.GetInt(prefNamePrefix + "BreathsPerMinute", ActiveUser.instance.IsBreathsPerMinute ? 1 : 0) != 0;

        // An empty string means no scale was stored.
        string tempScaleEnumStr = PlayerPrefs.GetString(prefNamePrefix + "TemperatureScale", "");
        SVClient.TemperatureScale storedTemperatureScale = SVClient.instance.CurrentTemperatureScale;
        bool rawSCL = SVClient.RawSCLUnits == SVClient.SCLUnits.RawUnitless;
        string storedSCLMultiplierStr = PlayerPrefs.GetString(prefNamePrefix + "SCLMultiplier", "");
        float storedSCLMultiplier;
        // NaN stands for no stored multiplier, and a string that fails to parse is treated the
        // same way. ValidateSCL then adopts the current multiplier without rescaling.
        if (string.IsNullOrEmpty(storedSCLMultiplierStr) || !float.TryParse(storedSCLMultiplierStr, out storedSCLMultiplier)) storedSCLMultiplier = float.NaN;

        // An unparsable stored name makes Enum.Parse throw; the exception is logged and the
        // current scale is kept.
        if (!string.IsNullOrEmpty(tempScaleEnumStr))
        {
            try
            {
                storedTemperatureScale = (SVClient.TemperatureScale) Enum.Parse(typeof (SVClient.TemperatureScale), tempScaleEnumStr);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        // The current units are stored now, so the thresholds converted below and the units
        // recorded for them agree when this screen opens next time.
        PlayerPrefs.SetInt   (prefNamePrefix + "BreathsPerMinute"  , ActiveUser.instance.IsBreathsPerMinute ? 1 : 0);
        PlayerPrefs.SetString(prefNamePrefix + "TemperatureScale"  , SVClient.instance.CurrentTemperatureScale.ToString());
        // Raw unitless mode keeps no multiplier, so the next session reads NaN.
        if(!rawSCL) PlayerPrefs.SetString(prefNamePrefix + "SCLMultiplier", SVClient.SkinConductanceValueMultiplier.ToString());
        else        PlayerPrefs.DeleteKey(prefNamePrefix + "SCLMultiplier");

        PlayerPrefs.Save();

        sentences = new SentenceData[2];

        bool clausesHaveNoSettings;
        // Sentence 1 accepts No Sound and never uses default clauses. Its out value is true when
        // none of its clauses has a measurement selected, and only then may sentence 0 fill its
        // empty clauses from ClausesDefaultSettings.
        sentences[1].instance = new Sentence(this, prefNamePrefix + "Sentence2.", true, false, storedRespirationRateIsBreathsPerMinute, storedTemperatureScale, storedSCLMultiplier, out clausesHaveNoSettings);
        sentences[0].instance = new Sentence(this, prefNamePrefix + "Sentence1.", false, clausesHaveNoSettings, storedRespirationRateIsBreathsPerMinute, storedTemperatureScale, storedSCLMultiplier);

        // Without a dropdown the level can be invalid, so sentences receive a level only when it
        // is valid.
        if (selectedDifficultyLevel.IsValid)
        {
            for (int i = 0; i < sentences.Length; ++i)
            {
                sentences[i].instance.OnSmoothnessDifficultyLevelChanged(selectedDifficultyLevel);
            }
        }

        // All five handlers are removed again in Dispose. RawSCLUnitsChange and
        // SkinConductanceUnitsChange share one handler.
        SVClient.instance.CurrentDifficultyLevelChanged += OnCurrentDifficultyLevelChanged;
        SVClient.instance.CurrentTemperatureScaleChanged += OnCurrentTemperatureScaleChanged;
        ActiveUser.instance.BreathPacerUnitsChange += OnBreathPacerUnitsChanged;
        SVClient.instance.SkinConductanceUnitsChange += OnSkinConductanceUnitsChange;
        SVClient.instance.RawSCLUnitsChange += OnSkinConductanceUnitsChange;

        // The set loaded at this point is copied before it is unloaded, and Dispose loads the copy
        // again. Null means nothing was loaded, so nothing is restored.
        FeedbackChannelHandleSet loadedFeedbacks = SVClient.instance.LoadedFeedbackChannelSet;
        if(loadedFeedbacks != null) lastLoadedFeedbacks = new FeedbackChannelHandleSet(loadedFeedbacks);
        SVClient.instance.UnloadCurrentFeedbackSet();

        soundGO = new GameObject("Meditation Bell Sounds");
        
        // playOnAwake is off, so sources play only when PreviewSound or EvaluateSentence starts
        // them.
        previewSoundAudioSource = soundGO.AddComponent<AudioSource>();
        previewSoundAudioSource.playOnAwake = false;

        // One AudioSource per sentence on the same GameObject, so both sentences can sound at
        // once. SetSoundSelection loads the chosen clip and sets up its timers.
        for (int i = 0; i < sentences.Length; ++i)
        {
            sentences[i].audioSource = soundGO.AddComponent<AudioSource>();
            sentences[i].audioSource.playOnAwake = false;
            SetSoundSelection(ref sentences[i]);
        }

        // The sound object follows the main camera, sitting at its origin.
        soundGO.transform.parent = Camera.main.transform;
        soundGO.transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Builds the difficulty dropdown once. It returns early when a dropdown exists or no levels
    /// are defined. The stored level name, defaulting to the user's current level, is cast to a
    /// level; an invalid result falls back to the user's current level, and the choice is sent to
    /// SVClient.
    /// </summary>
    void CreateDifficultyLevelsDropdown()
    {
        if (difficultyLevelsDropdown != null) return;
        if (ActiveUser.DifficultyLevel.Count == 0) return;

        // The level is obtained by casting its name string.
        selectedDifficultyLevel = (ActiveUser.DifficultyLevel) PlayerPrefs.GetString(prefNamePrefix + "SmoothnessDifficulty", ActiveUser.instance.CurrentDifficultyLevel.Name);
        if (!selectedDifficultyLevel.IsValid)
        {
            selectedDifficultyLevel = ActiveUser.instance.CurrentDifficultyLevel;
        }

        difficultyLevelsDropdown = new DropdownListButton();
        difficultyLevelsDropdown.Title = Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + selectedDifficultyLevel.Name;

        difficultyLevelsDropdown.Background = PushButton.BackgroundType.Black;
        difficultyLevelsDropdown.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
        difficultyLevelsDropdown.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
        difficultyLevelsDropdown.DropdownListScrollable = true;
        difficultyLevelsDropdown.ButtonFontSize = FontSize;
        difficultyLevelsDropdown.DropdownListFontSize = FontSize;
        difficultyLevelsDropdown.AutoFitsByWidth = false;
        difficultyLevelsDropdown.AutoFitsByHeight = false;
        foreach (ActiveUser.DifficultyLevel level in ActiveUser.DifficultyLevels)
        {
            // Item text and value are both the level name; PostRender casts the selected string
            // back to a level.
            difficultyLevelsDropdown.AddItem(level.Name, level.Name);
        }

        // The new title and items need measuring, so the next Layout resizes the dropdown frame.
        layoutFlags |= LayoutFlags.DifficultyLevelsDropdown;

        SVClient.instance.SVSetDifficultyLevel(selectedDifficultyLevel.Number.Value, false);
    }

    /// <summary>
    /// True while any dropdown list of this screen is open, including the lists inside sentences
    /// and clauses.
    /// </summary>
    public bool UserInputCaptured
    {
        get
        {
            if(difficultyLevelsDropdown != null && difficultyLevelsDropdown.DropdownListVisible) return true;
            for (int i = 0; i < sentences.Length; ++i)
            {
                if(sentences[i].instance.UserInputCaptured) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Two drawing passes per frame. Closed controls and labels are drawn in MainRender and open
    /// dropdown lists in PostRender, so the lists are drawn after, and over, everything from the
    /// first pass.
    /// </summary>
    enum RenderStage
    {
        MainRender,
        PostRender,
    }

    /// <summary>
    /// Stores the frame and forces a full layout of all parts against its width.
    /// </summary>
    public void Layout(Rect frameRect)
    {
        this.frameRect = frameRect;
        layoutFlags = LayoutFlags.All;
        Layout();
    }

    /// <summary>
    /// Draws the main pass. Before drawing, it decides which controls may take input so that only
    /// one open dropdown list reacts at a time.
    /// </summary>
    public void Render()
    {
        // GUI.enabled is forced on for drawing and restored at the end, so the caller's state is
        // unchanged.
        bool guiWasEnabled = GUI.enabled;
        GUI.enabled = true;

        if (layoutFlags != LayoutFlags.None)
        {
            Layout();
        }

        // While the difficulty list is open, every sentence refuses input. Otherwise the first
        // sentence with an open list keeps input, and the other sentences and the difficulty
        // dropdown refuse it; with no list open, everything accepts input. Example: an open list
        // in sentence 1 gives index 1, so sentence 0 and the dropdown get false.
        bool dropdownOpen = difficultyLevelsDropdown != null && difficultyLevelsDropdown.DropdownListVisible;
        // sentences.Length means that no sentence has an open list.
        int userActiveSentenceIndex = sentences.Length;

        for (int i = 0; i < sentences.Length; ++i)
        {
            if (dropdownOpen)
            {
                sentences[i].instance.AcceptsUserInput = false;
            }
            else if (sentences[i].instance.UserInputCaptured)
            {
                userActiveSentenceIndex = i;
                break;
            }
        }

        if (!dropdownOpen)
        {
            if (difficultyLevelsDropdown != null) difficultyLevelsDropdown.AcceptsUserInput = userActiveSentenceIndex == sentences.Length;
            for (int i = 0; i < sentences.Length; ++i)
            {
                if (i != userActiveSentenceIndex)
                {
                    sentences[i].instance.AcceptsUserInput = userActiveSentenceIndex == sentences.Length;
                }
            }
        }

        for (int i = 0; i < sentences.Length; ++i)
        {
            // A non-null result means the sentence laid itself out again during Render; its new
            // size and line count are stored for Layout.
            Sentence.LayoutResult? result = sentences[i].instance.Render(sentences[i].boundingRect.position, guiSkin, RenderStage.MainRender);
            if (result != null)
            {
                // Sets every bit except DifficultyLevelsDropdown and Sentences. The next Layout
                // then only repositions, using the sizes just stored, instead of measuring the
                // dropdown or the sentences again.
                layoutFlags |= ~(LayoutFlags.DifficultyLevelsDropdown | LayoutFlags.Sentences);
                sentences[i].boundingRect.size = result.Value.boundsSize;
                sentences[i].numLines = result.Value.numLines;
            }
        }

        GUI.enabled = guiWasEnabled;
    }

    /// <summary>
    /// Second pass. Sentences draw their open lists, then the difficulty dropdown is drawn and its
    /// selection handled. Layout runs at the end when anything changed, so the next frame draws at
    /// the new positions.
    /// </summary>
    public void PostRender()
    {
        bool guiWasEnabled = GUI.enabled;
        GUI.enabled = true;

        bool needsLayout = layoutFlags != LayoutFlags.None;

        for (int i = 0; i < sentences.Length; ++i)
        {
            Sentence.LayoutResult? result = sentences[i].instance.Render(sentences[i].boundingRect.position, guiSkin, RenderStage.PostRender);
            if(result != null)
            {
                // A sentence that laid itself out again may have changed size, so positions must
                // be recomputed even when no flag is set.
                needsLayout = true;
                sentences[i].boundingRect.size = result.Value.boundsSize;
                sentences[i].numLines = result.Value.numLines;
            }
        }

        // The difficulty dropdown is drawn only in this pass, whether closed or open.
        if(difficultyLevelsDropdown != null)
        {
            object sel = difficultyLevelsDropdown.Render().AsActiveItem();
            if (sel != null)
            {
                // Items carry the level name, so the string is cast back to a level; an invalid or
                // unchanged level is ignored.
                ActiveUser.DifficultyLevel selLevel = (ActiveUser.DifficultyLevel) (string) sel;
                if (selLevel.IsValid && selLevel != selectedDifficultyLevel)
                {
                    selectedDifficultyLevel = selLevel;
                    difficultyLevelsDropdown.Title = Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + selectedDifficultyLevel.Name;
                    // The choice is saved per device. selectedDifficultyLevel is updated before
                    // SVSetDifficultyLevel, so OnCurrentDifficultyLevelChanged, if that call
                    // raises it, finds the levels equal and returns.
                    PlayerPrefs.SetString(prefNamePrefix + "SmoothnessDifficulty", selectedDifficultyLevel.Name);
                    PlayerPrefs.Save();
                    for (int i = 0; i < sentences.Length; ++i)
                    {
                        sentences[i].instance.OnSmoothnessDifficultyLevelChanged(selectedDifficultyLevel);
                    }
                    // The title text changed, so the dropdown frame is measured again.
                    layoutFlags |= LayoutFlags.DifficultyLevelsDropdown;
                    SVClient.instance.SVSetDifficultyLevel(selectedDifficultyLevel.Number.Value, false);
                }
            }
        }

        if (needsLayout || layoutFlags != LayoutFlags.None)
        {
            Layout();
        }

        GUI.enabled = guiWasEnabled;
    }

    /// <summary>
    /// Status from StatusAlert with no ignore flags, where -4 is reported as 1. The value 1 is the
    /// only one for which sentences are evaluated and sounds played.
    /// </summary>
    static int SystemStatus
    {
        get
        {
            int status = StatusAlert.GetStatus(StatusAlert.StatusIgnoreFlags.None);
            if (status == -4)
            {
                status = 1;
            }
            return status;
        }
    }

    /// <summary>
    /// Per-frame sound driver. The preview is serviced first. When the status changes to 1, every
    /// clause stopwatch restarts; any other change silences both sentences and resets their timers
    /// to paused zero. Then, while the status is 1 and no preview plays, each sentence's evaluation
    /// drives its AudioSource.
    /// </summary>
    public void Update()
    {
        UpdatePreviewSound();

        int status = SystemStatus;

        if (status != lastStatus)
        {
            lastStatus = status;
            if (status == 1)
            {
                // Clause stopwatches are reset so that durations are counted from the moment the
                // status became 1.
                for (int i = 0; i < sentences.Length; ++i)
                {
                    sentences[i].instance.Restart();
                }
            }
            else
            {
                // Timers are reset by starting at 0 and pausing, which is the idle state
                // EvaluateSentence expects before the next play.
                for (int i = 0; i < sentences.Length; ++i)
                {
                    sentences[i].audioSource.Stop();
                    if (sentences[i].audioSourceLoopTimer != null)
                    {
                        sentences[i].audioSourceLoopTimer.Start(0.0f);
                        sentences[i].audioSourceLoopTimer.Pause();
                    }
                    if (sentences[i].audioSourceFadeOutTimer != null)
                    {
                        sentences[i].audioSourceFadeOutTimer.Start(0.0f);
                        sentences[i].audioSourceFadeOutTimer.Pause();
                    }
                }
            }
        }
        
        // No sentence sound is started while the preview plays.
        if (status == 1 && !playingPreviewSound)
        {
            for(int i = 0; i < sentences.Length; ++i)
            {
                EvaluateSentence(ref sentences[i]);
            }
        }
    }

    /// <summary>
    /// Finds the SentenceData slot holding this Sentence by reference and reconfigures its audio. A
    /// sentence calls it after its sound selection changed.
    /// </summary>
    void SetSoundSelection(Sentence sentence)
    {
        for (int i = 0; i < sentences.Length; ++i)
        {
            if (sentences[i].instance == sentence)
            {
                SetSoundSelection(ref sentences[i]);
                break;
            }
        }
    }

    /// <summary>
    /// Sends the current status of every channel of the generic device's sensor of this type to the
    /// sentence. It is called when a sentence starts using a sensor type.
    /// </summary>
    void GetDeviceSensorStatus(Sentence sentence, DeviceSensorType sensorType)
    {
        IDeviceSensor deviceSensor = SVClient.instance.GenericDevice.Sensor[sensorType];

        foreach (IDeviceSensorChannel channel in deviceSensor.Channel)
        {
            sentence.SetDeviceSensorStatus(sensorType, channel.Number, channel.Status);
        }
    }

    // Sound preview section

    float previewSoundAudioSourceLoopDelay;
    /// <summary>
    /// Replays the preview after clip length plus loop delay. It is null when the clip has no loop
    /// delay, in which case the source loops natively.
    /// </summary>
    StopWatch previewSoundAudioSourceLoopTimer;
    /// <summary>
    /// True from a non-null PreviewSound call until a null call stops the preview.
    /// </summary>
    bool playingPreviewSound;

    /// <summary>
    /// A non-null option stops both sentence sounds, resets their timers and starts looping the
    /// option's clip on the preview source. A null option ends a running preview and, when the
    /// status is 1, evaluates the sentences at once so their sounds resume without waiting for
    /// Update.
    /// </summary>
    void PreviewSound(Sentence sentence, object soundOption)
    {
        if(soundOption != null)
        {
            for (int i = 0; i < sentences.Length; ++i)
            {
                sentences[i].audioSource.Stop();
                if (sentences[i].audioSourceLoopTimer != null)
                {
                    sentences[i].audioSourceLoopTimer.Start(0.0f);
                    sentences[i].audioSourceLoopTimer.Pause();
                }
                if (sentences[i].audioSourceFadeOutTimer != null)
                {
                    sentences[i].audioSourceFadeOutTimer.Start(0.0f);
                    sentences[i].audioSourceFadeOutTimer.Pause();
                }
            }

            SoundOptions.AudioClip audioClip = SoundOptions.AudioClipByOption(soundOption);             
            previewSoundAudioSource.clip = audioClip.instance;
            previewSoundAudioSourceLoopDelay = audioClip.loopDelay;
            previewSoundAudioSource.loop = true;
            playingPreviewSound = true;

            // With a loop delay, native looping is off and a stopwatch counts up from minus the
            // clip length plus delay; UpdatePreviewSound replays the clip when it reaches 0.
            // Example: a 4 s clip with a 1 s delay starts the stopwatch at -5, so the clip
            // restarts every 5 s.
            if (previewSoundAudioSource.clip != null && previewSoundAudioSourceLoopDelay != 0)
            {
                if (previewSoundAudioSourceLoopTimer == null) previewSoundAudioSourceLoopTimer = new StopWatch();
                previewSoundAudioSourceLoopTimer.Start(-(previewSoundAudioSource.clip.length + previewSoundAudioSourceLoopDelay));
                previewSoundAudioSource.loop = false;
            }
            else
            {
                previewSoundAudioSourceLoopTimer = null;
            }

            previewSoundAudioSource.Play();
        }
        else if(playingPreviewSound)
        {
            // Reached only for a null option while a preview runs; a null option with no preview
            // running does nothing.
            playingPreviewSound = false;

            previewSoundAudioSource.Stop();
            previewSoundAudioSource.clip = null;
            previewSoundAudioSourceLoopTimer = null;

            if (SystemStatus == 1)
            {
                for (int i = 0; i < sentences.Length; ++i)
                {
                    EvaluateSentence(ref sentences[i]);
                }
            }
        }
    }

    /// <summary>
    /// Called every Update. It acts only after the preview clip has finished playing: when the loop
    /// stopwatch has reached 0, it restarts the stopwatch for the next cycle and replays the clip.
    /// </summary>
    void UpdatePreviewSound()
    {
        if(previewSoundAudioSource.clip == null) return;
        if(previewSoundAudioSource.isPlaying) return;
        
        if(previewSoundAudioSourceLoopTimer != null && previewSoundAudioSourceLoopTimer.Time >= 0)
        {
            previewSoundAudioSourceLoopTimer.Start(-(previewSoundAudioSource.clip.length + previewSoundAudioSourceLoopDelay));
            previewSoundAudioSource.Play();
        }
    }

    /// <summary>
    /// Loads the sentence's selected clip with its loop delay and fade-out time, stops current
    /// playback and prepares the timers. A loop timer exists only for a nonzero delay and a fade
    /// timer only for a positive fade time, both left paused at 0; a null clip clears both. The
    /// slot is passed by ref because SentenceData is a struct held in an array.
    /// </summary>
    void SetSoundSelection(ref SentenceData sd)
    {
        SoundOptions.AudioClip audioClip = SoundOptions.AudioClipByOption(sd.instance.SelectedSound);
        sd.audioSource.clip = audioClip.instance;
        sd.audioSource.Stop();
        sd.audioSource.loop = false;
        sd.audioSourceLoopDelay = audioClip.loopDelay;
        sd.audioSourceFadeOutTime = audioClip.fadeoutTime;

        if (sd.audioSource.clip != null)
        {
            if (sd.audioSourceLoopDelay != 0)
            {
                if (sd.audioSourceLoopTimer == null)
                {
                    sd.audioSourceLoopTimer = new StopWatch();
                }
                else
                {
                    sd.audioSourceLoopTimer.Start(0.0f);
                }
                sd.audioSourceLoopTimer.Pause();
            }
            else
            {
                sd.audioSourceLoopTimer = null;
            }

            // NaN means no fade-out, and EvaluateSentence then lets the clip finish its current
            // pass.
            if (!float.IsNaN(sd.audioSourceFadeOutTime) && sd.audioSourceFadeOutTime > 0.0f)
            {
                if (sd.audioSourceFadeOutTimer == null)
                {
                    sd.audioSourceFadeOutTimer = new StopWatch();
                }
                else
                {
                    sd.audioSourceFadeOutTimer.Start(0.0f);
                }
                sd.audioSourceFadeOutTimer.Pause();
            }
            else
            {
                sd.audioSourceFadeOutTimer = null;
            }
        }
        else
        {
            sd.audioSourceLoopTimer = null;
            sd.audioSourceFadeOutTimer = null;
        }

        // Evaluates at once so that the new clip starts right away when the sentence already
        // holds.
        if (SystemStatus == 1 && !playingPreviewSound)
        {
            EvaluateSentence(ref sd);
        }
    }

    /// <summary>
    /// Turns a sentence's truth into playback. When the source is idle and the sentence holds, the
    /// clip plays: once per loop cycle if there is a loop delay, otherwise looped. While playing, a
    /// false result stops it as the fade time dictates: NaN lets the current pass end, a positive
    /// time fades the volume out, and zero or less stops it at once. After a stop the loop timer
    /// starts at minus the delay, so the next play waits out that gap.
    /// </summary>
    static void EvaluateSentence(ref SentenceData sd)
    {
        // A null clip, as for No Sound, leaves nothing to play.
        if (sd.audioSource.clip == null) return;

        bool sentenceEvalTrue = sd.instance.Evaluate();

        if (!sd.audioSource.isPlaying)
        {
            // A fade that was still running when the clip ended is reset so it cannot affect the
            // next play.
            if (sd.audioSourceFadeOutTimer != null && !sd.audioSourceFadeOutTimer.IsPaused)
            {
                sd.audioSourceFadeOutTimer.Start(0.0f);
                sd.audioSourceFadeOutTimer.Pause();
            }

            if (sd.audioSourceLoopTimer != null)
            {
                if(sentenceEvalTrue)
                {
                    // The clip restarts only when the timer is idle or the previous
                    // clip-plus-delay cycle has elapsed. Example: a 3 s clip with a 0.5 s delay
                    // sets the timer to -3.5, so while the sentence holds the clip replays every
                    // 3.5 s.
                    if(sd.audioSourceLoopTimer.IsPaused || sd.audioSourceLoopTimer.Time >= 0)
                    {
                        sd.audioSourceLoopTimer.Start(-(sd.audioSource.clip.length + sd.audioSourceLoopDelay));
                        sd.audioSource.volume = 1;
                        sd.audioSource.Play();
                    }
                }
                else if(!sd.audioSourceLoopTimer.IsPaused && sd.audioSourceLoopTimer.Time >= 0)
                {
                    // When the sentence is false and a cycle has run out, the timer returns to
                    // idle so the next true result plays at once; a cycle still in progress keeps
                    // counting.
                    sd.audioSourceLoopTimer.Start(0);
                    sd.audioSourceLoopTimer.Pause();
                }
            }
            else if(sentenceEvalTrue)
            {
                // Without a loop delay the clip loops natively, and later calls clear loop when
                // the sentence turns false.
                sd.audioSource.loop = true;
                sd.audioSource.volume = 1;
                sd.audioSource.Play();
            }
        }
        else if(float.IsNaN(sd.audioSourceFadeOutTime))
        {
            // With no fade, looping follows the result, so on false the clip finishes its current
            // pass and stops. With a loop timer, each play is a single pass anyway.
            if(sd.audioSourceLoopTimer == null) sd.audioSource.loop = sentenceEvalTrue;
        }
        else if(sd.audioSourceFadeOutTime > 0)
        {
            if(sentenceEvalTrue)
            {
                // Becoming true again cancels a running fade and restores full volume.
                if(!sd.audioSourceFadeOutTimer.IsPaused)
                {
                    sd.audioSourceFadeOutTimer.Start(0);
                    sd.audioSourceFadeOutTimer.Pause();
                    sd.audioSource.volume = 1;
                }
                if(sd.audioSourceLoopTimer == null) sd.audioSource.loop = true;
            }
            else
            {
                if(sd.audioSourceLoopTimer == null) sd.audioSource.loop = false;

                if(sd.audioSourceFadeOutTimer.IsPaused)
                {
                    // The fade lasts the fade time but never runs past the clip's end. Example: a
                    // 2.5 s fade with 1 s of the clip left lasts 1 s; with nothing left, the clip
                    // is stopped at once.
                    float playbackTime = CurrentPlaybackTime(sd.audioSource);

                    float remainingTime = Mathf.Max(Mathf.Min(sd.audioSource.clip.length - playbackTime, sd.audioSourceFadeOutTime), 0);
                
                    if(remainingTime != 0)
                    {
                        // The fade stopwatch counts up from minus the fade length toward 0.
                        sd.audioSourceFadeOutTimer.Start(-remainingTime);
                    }
                    else
                    {
                        sd.audioSource.Stop();
                        if(sd.audioSourceLoopTimer != null) sd.audioSourceLoopTimer.Start(-sd.audioSourceLoopDelay);
                    }
                }
                else if(sd.audioSourceFadeOutTimer.Time >= 0)
                {
                    // The fade is finished: stop, reset the fade timer and start the gap before
                    // the next play.
                    sd.audioSource.Stop();
                    sd.audioSourceFadeOutTimer.Start(0);
                    sd.audioSourceFadeOutTimer.Pause();
                    if(sd.audioSourceLoopTimer != null) sd.audioSourceLoopTimer.Start(-sd.audioSourceLoopDelay);
                }
                else
                {
                    // Volume is Time divided by StartTime, both negative during the fade, and it
                    // shrinks as Time climbs toward 0; for example, -1.25 over -2.5 gives 0.5.
                    sd.audioSource.volume = sd.audioSourceFadeOutTimer.Time / sd.audioSourceFadeOutTimer.StartTime;
                }
            }
        }
        else if(!sentenceEvalTrue)
        {
            // A fade time of zero or less stops the clip as soon as the sentence is false.
            sd.audioSource.Stop();
            if(sd.audioSourceLoopTimer != null) sd.audioSourceLoopTimer.Start(-sd.audioSourceLoopDelay);
        }
    }

    /// <summary>
    /// Playback position in seconds from the sample position; for example, sample 22050 of 88200 in
    /// a 2 s clip gives 0.5 s. A clip reporting zero samples falls back to AudioSource.time, which
    /// avoids dividing by zero.
    /// </summary>
    static float CurrentPlaybackTime(AudioSource audioSource)
    {
        if(audioSource.clip.samples == 0) return audioSource.time;
        return ((float) audioSource.timeSamples / audioSource.clip.samples) * audioSource.clip.length;
    }

    /// <summary>
    /// Stacks the difficulty dropdown and the shown sentences vertically, then centers the stack in
    /// frameRect. Positions are first built relative to the origin and then shifted by the centered
    /// content position. Dropdown frames and sentence layouts are recomputed only when their flag
    /// is set; otherwise the sizes stored by Render or PostRender are reused.
    /// </summary>
    void Layout()
    {
        // Built on the first call only; every state shares the normal text color and the same
        // background texture.
        if (guiSkin.textFieldStyle == null)
        {
            guiSkin.textFieldStyle = new TeldeTix.UnityEngine.GUIStyle(GUI.skin.textField);
            guiSkin.textFieldStyle.clipping = TextClipping.Clip;
            guiSkin.textFieldStyle.alignment = TextAnchor.MiddleLeft;
            guiSkin.textFieldStyle.normal.textColor = UnityEngine.Color.black;
            guiSkin.textFieldStyle.focused.textColor = guiSkin.textFieldStyle.normal.textColor;
            guiSkin.textFieldStyle.hover.textColor = guiSkin.textFieldStyle.normal.textColor;
            guiSkin.textFieldStyle.active.textColor = guiSkin.textFieldStyle.normal.textColor;
            guiSkin.textFieldStyle.normal.background = Resources.Load<Texture2D>("gui/ColorSchemes/HighContrast/textField");
            guiSkin.textFieldStyle.focused.background = guiSkin.textFieldStyle.normal.background;
            guiSkin.textFieldStyle.active.background = guiSkin.textFieldStyle.normal.background;
            guiSkin.textFieldStyle.onActive.background = guiSkin.textFieldStyle.normal.background;
            guiSkin.textFieldStyle.onFocused.background = guiSkin.textFieldStyle.normal.background;
            guiSkin.textFieldStyle.onHover.background = guiSkin.textFieldStyle.normal.background;
            guiSkin.textFieldStyle.hover.background = guiSkin.textFieldStyle.normal.background;
            guiSkin.textFieldStyle.font = Calc.DefaultFontProvider.GetFont(FontSize);
        }

        contentBoundingRect.position = Vector2.zero;
        contentBoundingRect.size = Vector2.zero;
        
        // We use the same padding everywhere

        float verticalPaddingFactor = 1 / 3f;
        float verticalPadding = 0;

        // Layout dropdowns

        if (difficultyLevelsDropdown != null)
        {
            // The frame spans the full frame width with height 0; the dropdown reports its fitted
            // size through Bounds.
            if ((layoutFlags & LayoutFlags.DifficultyLevelsDropdown) != 0)
            {
                difficultyLevelsDropdown.Frame = new Rect(contentBoundingRect.x, contentBoundingRect.y, frameRect.width, 0);
            }

            Rect dropdownBoundingRect = difficultyLevelsDropdown.Bounds;
            if (contentBoundingRect.width < dropdownBoundingRect.width) contentBoundingRect.width = dropdownBoundingRect.width;
            
            verticalPadding = dropdownBoundingRect.height * verticalPaddingFactor;

            // Padding goes only between items, never above the first one.
            if (contentBoundingRect.height != 0) contentBoundingRect.height += verticalPadding;

            difficultyLevelsDropdown.Position = new Vector2(contentBoundingRect.x, contentBoundingRect.yMax);

            // Two paddings go below the dropdown; if no sentence follows, the final subtraction
            // removes one of them.
            contentBoundingRect.height += dropdownBoundingRect.height + verticalPadding * 2;
        }

        // Layout Sentences

        for (int i = 0; i < sentences.Length; ++i)
        {
            if (sentences[i].instance.IsShown)
            {
                // Sentences are laid out here only on a full layout, against the frame width;
                // otherwise the size and line count from their last Render are used.
                if ((layoutFlags & LayoutFlags.Sentences) != 0)
                {
                    sentences[i].instance.AvailableWidth = frameRect.width;

                    Sentence.LayoutResult result = sentences[i].instance.Layout(guiSkin);
                    sentences[i].boundingRect.size = result.boundsSize;
                    sentences[i].numLines = result.numLines;
                }

                if (sentences[i].numLines != 0)
                {
                    if (contentBoundingRect.width < sentences[i].boundingRect.width) contentBoundingRect.width = sentences[i].boundingRect.width;

                    // Padding is a third of the sentence's average line height; for example, 60 px
                    // over 2 lines gives 10 px.
                    verticalPadding = sentences[i].boundingRect.height / sentences[i].numLines * verticalPaddingFactor;
                    if (contentBoundingRect.height != 0) contentBoundingRect.height += verticalPadding;

                    sentences[i].boundingRect.position = new Vector2(contentBoundingRect.x, contentBoundingRect.yMax);

                    contentBoundingRect.height += sentences[i].boundingRect.height + verticalPadding;
                }
            }
        }

        // Removes the padding added after the last placed item.
        contentBoundingRect.height -= verticalPadding;

        // Center everything

        contentBoundingRect.center = frameRect.center;

        // The content rect was centered just above. Children were placed relative to the origin,
        // so each is shifted by the content position.
        if (difficultyLevelsDropdown != null)
        {
            Vector2 pos = difficultyLevelsDropdown.Position;
            pos += contentBoundingRect.position;
            difficultyLevelsDropdown.Position = pos;
        }

        for (int i = 0; i < sentences.Length; ++i)
        {
            if (sentences[i].instance.IsShown) sentences[i].boundingRect.position += contentBoundingRect.position;
        }

        layoutFlags = LayoutFlags.None;
    }

    /// <summary>
    /// Follows level changes made elsewhere through SVClient. If SVClient has no valid level, this
    /// screen's selected level is pushed back to it. Otherwise the screen adopts the new level,
    /// retitles the dropdown, passes the level to the sentences and schedules a dropdown relayout.
    /// </summary>
    void OnCurrentDifficultyLevelChanged()
    {
        if (difficultyLevelsDropdown == null) return;                    

        if (!SVClient.instance.CurrentDifficultyLevel.HasValue || !((ActiveUser.DifficultyLevel) SVClient.instance.CurrentDifficultyLevel.Value).IsValid)
        {
            SVClient.instance.SVSetDifficultyLevel(selectedDifficultyLevel.Number.Value, false);
            return;
        }

        ActiveUser.DifficultyLevel userDifficultyLevel = (ActiveUser.DifficultyLevel) SVClient.instance.CurrentDifficultyLevel.Value;

        // Equal levels, as after this screen's own SVSetDifficultyLevel calls, return early.
        if (selectedDifficultyLevel == userDifficultyLevel) return;

        selectedDifficultyLevel = userDifficultyLevel;

        difficultyLevelsDropdown.Title = Project.Config.Current.SmoothnessWordingCapitalized + " Difficulty: " + userDifficultyLevel.Name;

        for (int i = 0; i < sentences.Length; ++i)
        {
            sentences[i].instance.OnSmoothnessDifficultyLevelChanged(userDifficultyLevel);
        }

        layoutFlags |= LayoutFlags.DifficultyLevelsDropdown;
    }

    /// <summary>
    /// Records the new scale in PlayerPrefs and has every clause convert its threshold from the
    /// scale it holds to the new one.
    /// </summary>
    void OnCurrentTemperatureScaleChanged(SVClient.TemperatureScale oldTemperatureScale)
    {
        PlayerPrefs.SetString(prefNamePrefix + "TemperatureScale", SVClient.instance.CurrentTemperatureScale.ToString());
        PlayerPrefs.Save();
        for (int index = 0; index < sentences.Length; index++)
        {
            sentences[index].instance.SetTemperatureScale();
        }
    }

    /// <summary>
    /// Records the new breath units and has every clause convert its respiration threshold.
    /// </summary>
    void OnBreathPacerUnitsChanged()
    {
        PlayerPrefs.SetInt(prefNamePrefix + "BreathsPerMinute", ActiveUser.instance.IsBreathsPerMinute ? 1 : 0);
        PlayerPrefs.Save();
        for (int index = 0; index < sentences.Length; index++)
        {
            sentences[index].instance.SetBreathPacerUnits();
        }
    }

    /// <summary>
    /// Records the current multiplier, or deletes it in raw unitless mode, then has every clause
    /// rescale its skin conductance threshold.
    /// </summary>
    void OnSkinConductanceUnitsChange()
    {
        if(SVClient.RawSCLUnits != SVClient.SCLUnits.RawUnitless) PlayerPrefs.SetString(prefNamePrefix + "SCLMultiplier", SVClient.SkinConductanceValueMultiplier.ToString());
        else                                                      PlayerPrefs.DeleteKey(prefNamePrefix + "SCLMultiplier");
        
        PlayerPrefs.Save();
        
        for (int index = 0; index < sentences.Length; index++)
        {
            sentences[index].instance.SetSkinConductanceUnits();
        }
    }

    /// <summary>
    /// Teardown. Event unsubscription and the feedback set restore need SVClient and are skipped
    /// when it is gone. Sentences are disposed first, releasing their sensors through
    /// ReleaseSensor; any sensor still counted is then released directly, and finally the EMG hint
    /// and the sound GameObject are freed.
    /// </summary>
    public void Dispose()
    {
        if(SVClient.instance != null)
        {
            if(lastLoadedFeedbacks != null)
            {
                SVClient.instance.LoadFeedbackChannelSet(lastLoadedFeedbacks);
            }
            SVClient.instance.CurrentDifficultyLevelChanged -= OnCurrentDifficultyLevelChanged;
            SVClient.instance.CurrentTemperatureScaleChanged -= OnCurrentTemperatureScaleChanged;
            SVClient.instance.SkinConductanceUnitsChange -= OnSkinConductanceUnitsChange;
            SVClient.instance.RawSCLUnitsChange -= OnSkinConductanceUnitsChange;
        }
        ActiveUser.instance.BreathPacerUnitsChange -= OnBreathPacerUnitsChanged;

        lastLoadedFeedbacks = null;

        for (int i = 0; i < sentences.Length; ++i)
        {
            sentences[i].instance.Dispose();
        }

        if(deviceSensorsInUse != null)
        {
            foreach (var kvp in deviceSensorsInUse)
            {
                OnSensorReleased(kvp.Key, kvp.Value);
            }
            deviceSensorsInUse = null;
        }

        if (emgWantedHint != null)
        {
            emgWantedHint.Release();
            emgWantedHint = null;
        }

        if (soundGO != null)
        {
            UnityEngine.Object.Destroy(soundGO);
            soundGO = null;
        }
    }

    /// <summary>
    /// Handles the first use of a sensor type. For EMG it also takes a SensorWanted hint on channel
    /// 1 of the device returned by FindDevice. The sensor's current SensorErrorsEnabled value and
    /// every channel status are passed through the change handlers as if they had just changed,
    /// before subscribing, so sentences and the restore flag start from the present state.
    /// </summary>
    void OnSensorAcquired(DeviceSensorType sensorType)
    {
        Debug.Log("Acquiring sensor " + sensorType);

        if (sensorType == DeviceSensorType.EMG)
        {
            if (emgWantedHint == null)
            {
                IDevice gp8 = SVClient.instance.FindDevice("GP8");
                if (gp8 != null)
                {
                    emgWantedHint = gp8.Sensor[DeviceSensorType.EMG].Channel[FeedbackChannelNumber.OneBased(1)].AcquireHint(DeviceSensorHint.SensorWanted);
                }
            }
        }

        IDeviceSensor genericDeviceSensor = SVClient.instance.GenericDevice.Sensor[sensorType];

        DeviceSensorConfigurationOptions.SensorErrorsEnabled? sensorErrorsEnabledConfigurationOptionValue = genericDeviceSensor.GetConfigurationOptionValue<DeviceSensorConfigurationOptions.SensorErrorsEnabled>();
        if(sensorErrorsEnabledConfigurationOptionValue != null)
        {
            // CallerId.None keeps the handler from taking this call for its own change. The entry
            // that AcquireSensor added must already exist, because the handler ignores types that
            // are not in the table.
            DeviceSensorConfigurationOptionChanged(SVClient.instance.GenericDevice, genericDeviceSensor, default(DynamicProperty), DynamicProperty.From(sensorErrorsEnabledConfigurationOptionValue.Value), CallerId.None);
        }

        genericDeviceSensor.ConfigurationOptionChanged += DeviceSensorConfigurationOptionChanged;

        foreach(IDeviceSensorChannel channel in genericDeviceSensor.Channel)
        {
            // Unknown is given as the old status; sentences read the channel's current Status.
            DeviceSensorChannelStatusChanged(SVClient.instance.GenericDevice, genericDeviceSensor, channel, DeviceSensorStatus.Unknown);
        }

        genericDeviceSensor.StatusChanged += DeviceSensorChannelStatusChanged;
    }

    /// <summary>
    /// Counts one more sentence using the sensor type. The first use adds an entry with count 1 and
    /// then calls OnSensorAcquired, in that order because the handlers it triggers look the entry
    /// up. A stored count of 0 or less is logged and left unchanged.
    /// </summary>
    void AcquireSensor(DeviceSensorType sensorType)
    {
        DeviceSensor deviceSensor = default(DeviceSensor);

        if (deviceSensorsInUse == null || !deviceSensorsInUse.TryGetValue(sensorType, out deviceSensor))
        {
            deviceSensor.refCount = 1;
            if(deviceSensorsInUse == null) deviceSensorsInUse = new Dictionary<DeviceSensorType, DeviceSensor>();
            deviceSensorsInUse.Add(sensorType, deviceSensor);
        }
        else if (deviceSensor.refCount > 0)
        {
            ++deviceSensor.refCount;
            // The struct is written back because TryGetValue returned a copy.
            deviceSensorsInUse[sensorType] = deviceSensor;
        }
        else
        {
            Debug.LogError("Illegal state detected: sensor type " + sensorType + " use count is not valid (" + deviceSensor.refCount + ")");
        }

        if (deviceSensor.refCount == 1)
        {
            OnSensorAcquired(sensorType);
        }
    }

    /// <summary>
    /// Undoes OnSensorAcquired when a type loses its last user. The EMG hint is released, the
    /// handlers are unhooked, and SensorErrorsEnabled is set back to WhenApplicable if this screen
    /// had raised it. The configuration handler is removed before that reset, so the reset does not
    /// reach it.
    /// </summary>
    void OnSensorReleased(DeviceSensorType sensorType, DeviceSensor sensorData)
    {
        Debug.Log("Releasing sensor " + sensorType);

        if (sensorType == DeviceSensorType.EMG && emgWantedHint != null)
        {
            emgWantedHint.Release();
            emgWantedHint = null;
        }

        IDeviceSensor genericDeviceSensor = SVClient.instance.GenericDevice.Sensor[sensorType];

        genericDeviceSensor.ConfigurationOptionChanged -= DeviceSensorConfigurationOptionChanged;

        if(sensorData.sensorErrorsEnabledConfigurationOptionNeedsRestoring)
        {
            genericDeviceSensor.SetConfigurationOption(DeviceSensorConfigurationOptions.SensorErrorsEnabled.WhenApplicable);
        }

        genericDeviceSensor.StatusChanged -= DeviceSensorChannelStatusChanged;
    }

    /// <summary>
    /// Counts one sentence fewer. At 0 the entry is removed and OnSensorReleased receives the
    /// removed data, which carries the restore flag. Releases without a matching acquire are logged
    /// and ignored.
    /// </summary>
    void ReleaseSensor(DeviceSensorType sensorType)
    {
        if (deviceSensorsInUse == null)
        {
            Debug.LogError("Illegal state detected: usedSensorTypes is null");
            return;
        }

        if (deviceSensorsInUse.Count == 0)
        {
            Debug.LogError("Illegal state detected: usedSensorTypes is empty");
            return;
        }

        DeviceSensor deviceSensor;

        if (deviceSensorsInUse.TryGetValue(sensorType, out deviceSensor))
        {
            --deviceSensor.refCount;
            if (deviceSensor.refCount == 0)
            {
                deviceSensorsInUse.Remove(sensorType);
                OnSensorReleased(sensorType, deviceSensor);
            }
            else if (deviceSensor.refCount > 0)
            {
                deviceSensorsInUse[sensorType] = deviceSensor;
            }
            else
            {
                Debug.LogError("Illegal state detected: sensor type " + sensorType + " use count is not valid (" + deviceSensor.refCount + ")");
            }
        }
        else
        {
            Debug.LogError("Illegal state detected: sensor type " + sensorType + " is not used");
        }
    }

    /// <summary>
    /// Keeps SensorErrorsEnabled at Always while a sensor type is in use. Types not in use, and
    /// events carrying this screen's own caller id, are ignored. A new value of WhenApplicable is
    /// raised to Always and remembered for restoring; any other value clears the restore flag and
    /// is left in place. The struct is written back because TryGetValue returns a copy.
    /// </summary>
    void DeviceSensorConfigurationOptionChanged(IDevice device, IDeviceSensor deviceSensor, DynamicProperty oldConfigurationOption, DynamicProperty newConfigurationOption, CallerId callerId)
    {
        // A SensorType that converts to null is logged and skipped.
        DeviceSensorType? deviceSensorType = (DeviceSensorType?) deviceSensor.SensorType;
        if (deviceSensorType == null)
        {
            Debug.LogWarning("Unknown sensor type " + (string) deviceSensor.SensorType);
            return;
        }

        DeviceSensor deviceSensorStatus;
        if(!deviceSensorsInUse.TryGetValue(deviceSensorType.Value, out deviceSensorStatus)) return;
        
        if(callerId != CallerId.None && deviceSensorStatus.callerId == callerId) return;

        DeviceSensorConfigurationOptions.SensorErrorsEnabled? newConfigurationOptionValue = newConfigurationOption.ValueAs<DeviceSensorConfigurationOptions.SensorErrorsEnabled>();
        if (newConfigurationOptionValue != null)
        {
            if (newConfigurationOptionValue.Value == DeviceSensorConfigurationOptions.SensorErrorsEnabled.WhenApplicable)
            {
                deviceSensorStatus.callerId = deviceSensor.SetConfigurationOption(DeviceSensorConfigurationOptions.SensorErrorsEnabled.Always);
                deviceSensorStatus.sensorErrorsEnabledConfigurationOptionNeedsRestoring = true;
            }
            else
            {
                deviceSensorStatus.sensorErrorsEnabledConfigurationOptionNeedsRestoring = false;
            }

            deviceSensorsInUse[deviceSensorType.Value] = deviceSensorStatus;
        }
    }

    /// <summary>
    /// Forwards one channel's status to every sentence; each clause keeps it only for channel 1 of
    /// the types it uses.
    /// </summary>
    void DeviceSensorChannelStatusChanged(IDevice device, IDeviceSensor deviceSensor, IDeviceSensorChannel deviceSensorChannel, DeviceSensorStatus oldStatus)
    {
        DeviceSensorType? deviceSensorType = (DeviceSensorType?) deviceSensor.SensorType;
        if (deviceSensorType == null)
        {
            Debug.LogWarning("Unknown sensor type " + (string) deviceSensor.SensorType);
            return;
        }

        for (int index = 0; index < sentences.Length; index++)
        {
            // A slot is null while its sentence is still being constructed: acquiring sensors
            // during construction raises status updates before the constructor's result is stored
            // in sentences.
            if (sentences[index].instance != null)
            {
                sentences[index].instance.SetDeviceSensorStatus(deviceSensorType.Value, deviceSensorChannel.Number, deviceSensorChannel.Status);
            }
        }
    }

    // Data

    private static readonly IDictionary<string, ExtraMeasurement> ExtraMeasurements = new Dictionary<string, ExtraMeasurement>
    {
        { "AVG_HR_ABS_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "Average Heart Rate - Change", sensorTypes = ReadOnlyList.Make(DeviceSensorType.HeartRate), isAutomatic = false }},
        { "AVG_HR_PCT_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "Average Heart Rate - Change Auto", sensorTypes = ReadOnlyList.Make(DeviceSensorType.HeartRate), isAutomatic = true  }},
        { "SCL_ABS_DIFF_FROM_AVG"   , new ExtraMeasurement { userFriendlyName = "Skin Conductance - Change", sensorTypes = ReadOnlyList.Make(DeviceSensorType.SCL), isAutomatic = false }},
        { "SCL_PCT_DIFF_FROM_AVG"   , new ExtraMeasurement { userFriendlyName = "Skin Conductance - Change Auto", sensorTypes = ReadOnlyList.Make(DeviceSensorType.SCL), isAutomatic = true  }},
        { "BVP_AMPLITUDE_ABS_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "BVP Amplitude - Change", sensorTypes = ReadOnlyList.Make(DeviceSensorType.BVP), isAutomatic = false }},
        { "BVP_AMPLITUDE_PCT_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "BVP Amplitude - Change Auto", sensorTypes = ReadOnlyList.Make(DeviceSensorType.BVP), isAutomatic = true  }},
        { "TEMP_ABS_DIFF_FROM_AVG"  , new ExtraMeasurement { userFriendlyName = "Temperature - Change", sensorTypes = ReadOnlyList.Make(DeviceSensorType.Temperature), isAutomatic = false }},
        { "TEMP_PCT_DIFF_FROM_AVG"  , new ExtraMeasurement { userFriendlyName = "Temperature - Change Auto", sensorTypes = ReadOnlyList.Make(DeviceSensorType.Temperature), isAutomatic = true  }},
        { "EMG_AMPLITUDE_ABS_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "EMG - Change", sensorTypes = ReadOnlyList.Make(DeviceSensorType.EMG), isAutomatic = false }},
        { "EMG_AMPLITUDE_PCT_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "EMG - Change Auto", sensorTypes = ReadOnlyList.Make(DeviceSensorType.EMG), isAutomatic = true  }},
        { "CURRENT_RESPIRATION_RATE_ABS_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "Respiration Rate - Change", sensorTypes = ReadOnlyList.Make(DeviceSensorType.Respiration), isAutomatic = false }},
        { "CURRENT_RESPIRATION_RATE_PCT_DIFF_FROM_AVG", new ExtraMeasurement { userFriendlyName = "Respiration Rate - Change Auto", sensorTypes = ReadOnlyList.Make(DeviceSensorType.Respiration), isAutomatic = true  }},
    };

    /// <summary>
    /// Entry of ExtraMeasurements, keyed by measurement id. It holds the menu text, the sensor
    /// types needed on channel 1, and isAutomatic, which exempts thresholds from unit conversion
    /// and enables range clamping in SentenceClause. The PCT keys are the automatic ones.
    /// </summary>
    private struct ExtraMeasurement
    {
        public string userFriendlyName;
        public TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> sensorTypes;
        public bool isAutomatic;
    }

    // Utilities

    static TextSizeDetails GetWhiteSpaceSize(GUIStyle style)
    {
        // Width of one space: S2 is S1, a space and S1, so subtracting twice the width of S1
        // leaves the space. For example, S1 at 90 px and S2 at 185 px give 5 px. Height and
        // baseline come from measuring S2.
        Vector2 size1 = style.CalcSize(WhiteSpaceSizeFixDetails.G1);
        TextSizeDetails result = SimpleButton.CalcTextSize(style, WhiteSpaceSizeFixDetails.G2);
        result.contentSize.x -= size1.x * 2;

        return result;
    }

    // Data Conversion Helpers

    public static float FahrenheitToCelsius(float temperature)
    {
        // For example, 212 gives 100.
        return (temperature - 32) * 5 / 9;
    }

    public static float CelsiusToFahrenheit(float temperature)
    {
        // For example, 100 gives 212.
        return temperature * 9 / 5 + 32;
    }


    public static float SecondsPerBreathToBreathsPerMinute(float spb)
    {
        // Non-positive periods give 0. Otherwise the rate is 60 divided by the seconds, rounded to
        // the nearest half. For example, 7 s gives 8.571; doubled and raised by 0.5 that is 17.64,
        // floored to 17, so 8.5 breaths per minute.
        if(spb <= 0) return 0;
        spb = 60 / spb;
        spb = Mathf.Floor(2 * spb + 0.5f);
        spb /= 2;
        return spb;
    }

    public static float BreathsPerMinuteToSecondsPerBreath(float bpm)
    {
        // Non-positive rates give 0. Otherwise 60 divided by the rate is passed through
        // Calc.RoundTenths; for example, 7 per minute gives 8.571 before rounding.
        if(bpm <= 0) return 0;
        bpm = 60 / bpm;
        return Calc.RoundTenths(bpm);
    }


    /// <summary>
    /// Converts a stored respiration threshold into the user's current units when it was saved in
    /// the other unit, and updates the ref flag so that the same value is not converted twice.
    /// </summary>
    static float ValidateRespirationRate(ref bool storedRespirationRateIsBreathsPerMinute, float storedRespirationRate)
    {
        if (ActiveUser.instance.IsBreathsPerMinute == storedRespirationRateIsBreathsPerMinute) return storedRespirationRate;

        if (storedRespirationRateIsBreathsPerMinute)
        {
            storedRespirationRate = BreathsPerMinuteToSecondsPerBreath(storedRespirationRate);
        }
        else
        {
            storedRespirationRate = SecondsPerBreathToBreathsPerMinute(storedRespirationRate);
        }

        storedRespirationRateIsBreathsPerMinute = ActiveUser.instance.IsBreathsPerMinute;

        return storedRespirationRate;
    }

    /// <summary>
    /// Converts a stored temperature threshold into the current scale and updates the ref scale.
    /// For example, 30 saved in Celsius becomes 86 when the scale is now Fahrenheit.
    /// </summary>
    static float ValidateTemperature(ref SVClient.TemperatureScale storedTemperatureScale, float storedTemperature)
    {
        if (SVClient.instance.CurrentTemperatureScale == storedTemperatureScale) return storedTemperature;

        if (storedTemperatureScale == SVClient.TemperatureScale.Celsius)
        {
            storedTemperature = CelsiusToFahrenheit(storedTemperature);
        }
        else
        {
            storedTemperature = FahrenheitToCelsius(storedTemperature);
        }

        storedTemperatureScale = SVClient.instance.CurrentTemperatureScale;

        return storedTemperature;
    }

    /// <summary>
    /// Rescales a stored skin conductance threshold to the current multiplier. Raw unitless mode
    /// keeps the value and marks the multiplier NaN. An unknown (NaN) or zero stored multiplier is
    /// replaced by the current one without rescaling. Otherwise the value is divided by the old
    /// multiplier and times the new one; for example, 10 with old 1 and new 0.5 gives 5.
    /// </summary>
    static float ValidateSCL(ref float storedSCLMultiplier, float storedSCL)
    {
        if(SVClient.RawSCLUnits == SVClient.SCLUnits.RawUnitless)
        {
            storedSCLMultiplier = float.NaN;
            return storedSCL;
        }
        
        if(float.IsNaN(storedSCLMultiplier))
        {
            storedSCLMultiplier = SVClient.SkinConductanceValueMultiplier;
            return storedSCL;
        }
        
        if(Mathf.Approximately(SVClient.SkinConductanceValueMultiplier, storedSCLMultiplier))
        {
            return storedSCL;
        }

        if(storedSCLMultiplier == 0)
        {
            storedSCLMultiplier = SVClient.SkinConductanceValueMultiplier;
            return storedSCL;
        }

        storedSCL = (storedSCL / storedSCLMultiplier) * SVClient.SkinConductanceValueMultiplier;
        storedSCLMultiplier = SVClient.SkinConductanceValueMultiplier;

        return storedSCL;
    }
}
