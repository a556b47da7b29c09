/*
 * Models one condition of a sentence: a measurement chosen from a feedback menu must stay above or
 * below a threshold for a duration in seconds. The constructor restores the selection, condition,
 * threshold and duration from PlayerPrefs or from DefaultSettings, converts a stored threshold
 * into the current units and clamps it. Evaluate compares the latest value of the measurement,
 * mapped into 0..1 for ranged graph axes, with the threshold, and turns true once the condition
 * has held without a break for the duration. An empty threshold is filled from a live reading once
 * every sensor used reports Connected_ReadingData. Layout reports eight or nine components through
 * the LayoutMethod callback, and OnCurrentLineEnd numbers them the same way.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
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
    /// <summary>
    /// Stored by value in Sentence's array and mutated in place there. Reference-typed members,
    /// such as the condition dropdown, stopwatch and status dictionary, are shared between copies;
    /// value fields are not.
    /// </summary>
    private struct SentenceClause
    {
        public enum ThresholdCondition
        {
            Below,
            Above
        }

        /// <summary>
        /// Words of the clause, placed between the controls in layout order.
        /// </summary>
        public const string Text1 = "if";
        public const string Text2 = "is";
        public const string Text4 = "for";
        public const string Text5 = "seconds";

        /// <summary>
        /// Places one component of the given size and baseline with left and right padding and
        /// returns its rect. Sentence supplies it so that clause components flow into the
        /// sentence's lines.
        /// </summary>
        public delegate Rect LayoutMethod(Vector2 componentSize, float componentBaseline, float leftPadding, float rightPadding);

        private Rect text1Rect;
        
        private FeedbackMenu feedbackSelectionDropdown;
        private Rect feedbackSelectionDropdownBoundingRect;
        
        private Rect text2Rect;

        private DropdownListButton thresholdConditionDropdown;
        private Rect thresholdConditionDropdownBoundingRect;
        private Rect thresholdInputFieldRect;

        private Rect durationInputFieldRect;

        private Rect text4Rect;

        private Rect text5Rect;

        private Rect thresholdUnitsTextRect;
        
        private string selectedMeasurementId;
        public string SelectedMeasurementId
        {
            get { return selectedMeasurementId; }
            private set { selectedMeasurementId = value; }
        }

        /// <summary>
        /// Sensor types the selected measurement needs on channel 1, from ToMeasurementId; empty
        /// when nothing is selected.
        /// </summary>
        private TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> usedSensorTypes;
        public TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> UsedSensorTypes { get { return usedSensorTypes; } }

        /// <summary>
        /// Latest status of channel 1 for each type in usedSensorTypes; entries start as Unknown,
        /// and the keys follow the selection.
        /// </summary>
        private readonly Dictionary<DeviceSensorType, DeviceSensorStatus> deviceSensorStatus;

        private ThresholdCondition thresholdCondition;

        /// <summary>
        /// Threshold text as typed, plus its parsed value. hasParsedValue false means the threshold
        /// is empty, and the next suitable reading then sets it.
        /// </summary>
        private NumericOnlyField threshold;
        /// <summary>
        /// Seconds the condition must hold; an empty field counts as 0.
        /// </summary>
        private NumericOnlyField duration;

        private bool isShown;
        public bool IsShown { get { return isShown; } private set { isShown = value; } }

        /// <summary>
        /// True while the clause runs on ClausesDefaultSettings. Converted or clamped thresholds
        /// are then not written to PlayerPrefs, and the first user edit writes the whole clause.
        /// </summary>
        private bool usingDefaultSettings;
        public bool UsingDefaultSettings { get { return usingDefaultSettings; } private set { usingDefaultSettings = value; } }

        bool acceptUserInput;

        private readonly string prefNamePrefix;

        public struct DefaultSettings
        {
            public FeedbackMenu.Item feedbackMenuItem;
            public ThresholdCondition thresholdCondition;
            public float threshold;
        }

        /// <summary>
        /// State of one numeric text field. name doubles as the GUI control name, and cursorPos is
        /// the caret after normalization.
        /// </summary>
        private struct NumericOnlyField
        {
            public string name;
            public string text;
            public float parsedValue;
            public bool hasParsedValue;
            public int cursorPos;
        }

        /// <summary>
        /// Latest value received for the selected measurement; it is unset until the first reading,
        /// which keeps Evaluate false.
        /// </summary>
        DataChannelValue lastInputMeasuremementValue;

        /// <summary>
        /// Paused while the condition does not hold; while running, it measures how long the
        /// condition has held.
        /// </summary>
        StopWatch stopWatch;

        /// <summary>
        /// Cache for SelectedMeasurement; setting it to null forces a new lookup.
        /// </summary>
        Measurement selectedMeasurement;
        /// <summary>
        /// Axis type from MultiUserGraphConfig; ranged axes make values be compared after mapping
        /// into 0..1.
        /// </summary>
        MultiLineGraph.Axis selectedMeasurementGraphLineYAxis;
        bool selectedMeasurementIsAutomatic;
        string thresholdUnits;
        /// <summary>
        /// Set by handlers outside Render and reported by the next Render, which makes the sentence
        /// reflow and re-register.
        /// </summary>
        bool changed;
        /// <summary>
        /// Units the current threshold is expressed in. ValidateStoredThreshold converts the
        /// threshold when the global setting differs and then updates these.
        /// </summary>
        bool respirationRateIsBreathsPerMinute;
        SVClient.TemperatureScale temperatureScale;
        float sclMultiplier;

        /// <summary>
        /// Restores state in a fixed order. Selection, condition, threshold and duration come from
        /// PlayerPrefs under prefNamePrefix unless defaultSettings is given. The menu is built next
        /// and the selection applied, which yields the measurement id and sensor types. Only then
        /// is the threshold converted to current units and clamped, since both depend on the
        /// measurement.
        /// </summary>
        public SentenceClause(string prefNamePrefix, bool storedRespirationRateIsBreathsPerMinute, SVClient.TemperatureScale storedTemperatureScale, float storedSCLMultiplier, DefaultSettings? defaultSettings = null)
            : this()
        {
            this.prefNamePrefix = prefNamePrefix;

            FeedbackMenu.Item lastSelectedFeedbackMenuItem = FeedbackMenu.Item.NoSelection;

            UsingDefaultSettings = defaultSettings != null;

            // A stored feedback wins over a stored extra measurement, which is accepted only when
            // ExtraMeasurements knows its id.
            if (defaultSettings == null)
            {
                string lastSelectedFeedback = PlayerPrefs.GetString(prefNamePrefix + "SelectedFeedback", "");

                if (!string.IsNullOrEmpty(lastSelectedFeedback))
                {
                    lastSelectedFeedbackMenuItem = FeedbackMenu.Item.SpecificFeedback(lastSelectedFeedback);
                }
                else
                {
                    string lastSelectedMeasurement = PlayerPrefs.GetString(prefNamePrefix + "SelectedMeasurement", "");

                    if (!string.IsNullOrEmpty(lastSelectedMeasurement) && ExtraMeasurements.ContainsKey(lastSelectedMeasurement))
                    {
                        lastSelectedFeedbackMenuItem = FeedbackMenu.Item.Custom(lastSelectedMeasurement);
                    }
                }
            }
            else
            {
                lastSelectedFeedbackMenuItem = defaultSettings.Value.feedbackMenuItem;
            }

            if (defaultSettings == null)
            {
                thresholdCondition = ThresholdCondition.Above;

                string thresholdConditionStr = PlayerPrefs.GetString(prefNamePrefix + "ThresholdCondition", "");

                if (!string.IsNullOrEmpty(thresholdConditionStr))
                {
                    try
                    {
                        // An unparsable stored condition is logged and Above is kept.
                        thresholdCondition = (ThresholdCondition) Enum.Parse(typeof (ThresholdCondition), thresholdConditionStr);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
            else
            {
                thresholdCondition = defaultSettings.Value.thresholdCondition;
            }

            threshold.name = prefNamePrefix + "Threshold";
            threshold.cursorPos = 0;

            if (defaultSettings == null)
            {
                threshold.text = PlayerPrefs.GetString(prefNamePrefix + "Threshold", "");
                threshold.parsedValue = 0;
                threshold.hasParsedValue = false;
                if (!string.IsNullOrEmpty(threshold.text))
                {
                    // An unparsable stored threshold is cleared.
                    threshold.hasParsedValue = float.TryParse(threshold.text, out threshold.parsedValue);
                    if (!threshold.hasParsedValue)
                    {
                        threshold.text = "";
                        threshold.parsedValue = 0;
                    }
                }
            }
            else
            {
                threshold.parsedValue = defaultSettings.Value.threshold;
                threshold.hasParsedValue = true;
                // Default thresholds are shown with two decimals, for example 0.5 as 0.50.
                threshold.text = threshold.parsedValue.ToString("F2");
            }

            duration.name      = prefNamePrefix + "Duration";
            duration.text = PlayerPrefs.GetString(prefNamePrefix + "Duration", "");
            duration.parsedValue = 0;
            duration.hasParsedValue = false;
            duration.cursorPos = 0;
            if (!string.IsNullOrEmpty(duration.text))
            {
                duration.hasParsedValue = float.TryParse(duration.text, out duration.parsedValue);
                // A negative or unparsable stored duration is cleared.
                if (!duration.hasParsedValue || duration.parsedValue < 0)
                {
                    duration.text = "";
                    duration.parsedValue = 0;
                }
            }

            feedbackSelectionDropdown = new FeedbackMenu();
            feedbackSelectionDropdown.AutoFitsByHeight = false;
            feedbackSelectionDropdown.AutoFitsByWidth = false;
            feedbackSelectionDropdown.ActivationManager = SVClient.instance;
            feedbackSelectionDropdown.FeedbackClassRegistry = SVClient.instance;
            feedbackSelectionDropdown.StatisticProvider = SVClient.instance;
            feedbackSelectionDropdown.DeviceManager = SVClient.instance;
            feedbackSelectionDropdown.IgnoreIncompatibleFeedbacks = false;
            feedbackSelectionDropdown.SetItem(FeedbackMenu.Item.NoSelection.Shown);
            feedbackSelectionDropdown.ShowDescriptions = false;
            feedbackSelectionDropdown.ButtonFontSize = FontSize;
            feedbackSelectionDropdown.DropdownListFontSize = FontSize;
            if(SVClient.instance.DeviceExists("GP8"))
            {
                feedbackSelectionDropdown.GroupOrdering = new string[][]{new[] {"HRV", "SCL", "SCLAuto"}, new[] {"Temp", "TempAuto", "EMG", "EMGAuto", "EMGAutoTensing", "EMGSum", "EMGDiff"}};
            }
            else
            {
                feedbackSelectionDropdown.GroupOrdering = new string[][]{new[] {"HRV", "SCL"}};
            }
            feedbackSelectionDropdown.IgnoredFeedbacks = new[] {"SpO2", "EMGCH2"};
            
            OneBasedFeedbackChannelNumber testFeedbackChn = new OneBasedFeedbackChannelNumber(1);
            // Extra measurements appear in the menu when their sensors are available on channel 1.
            // Heart rate ones also appear when BVP or ECG is available, since ToMeasurementId then
            // substitutes one of them.
            foreach (KeyValuePair<string, ExtraMeasurement> kvp in ExtraMeasurements)
            {
                ExtraMeasurement extraMeasurement = kvp.Value;

                if (!feedbackSelectionDropdown.SensorsAvailable(testFeedbackChn, extraMeasurement.sensorTypes) &&
                    (!extraMeasurement.sensorTypes.Contains(DeviceSensorType.HeartRate) || (!feedbackSelectionDropdown.SensorAvailable(testFeedbackChn, DeviceSensorType.BVP) && !feedbackSelectionDropdown.SensorAvailable(testFeedbackChn, DeviceSensorType.ECG)))) continue;
                
                feedbackSelectionDropdown.SetItem(FeedbackMenu.Item.Custom(kvp.Key).Shown.WithText(extraMeasurement.userFriendlyName));
            }

            // The item actually selected is read back, since it is the one that decides the
            // measurement.
            feedbackSelectionDropdown.SelectItem(lastSelectedFeedbackMenuItem);

            lastSelectedFeedbackMenuItem = feedbackSelectionDropdown.SelectedItem;
            SelectedMeasurementId = ToMeasurementId(feedbackSelectionDropdown, lastSelectedFeedbackMenuItem, out usedSensorTypes, out selectedMeasurementIsAutomatic);

            // A threshold without a measurement is dropped, and the clause no longer counts as
            // using defaults.
            if (string.IsNullOrEmpty(SelectedMeasurementId) && threshold.hasParsedValue)
            {
                threshold.text = "";
                threshold.parsedValue = 0;
                threshold.hasParsedValue = false;
                UsingDefaultSettings = false;
            }

            deviceSensorStatus = new Dictionary<DeviceSensorType, DeviceSensorStatus>();
            foreach (DeviceSensorType usedSensorType in usedSensorTypes)
            {
                deviceSensorStatus[usedSensorType] = DeviceSensorStatus.Unknown;
            }

            selectedMeasurement               = null;
            selectedMeasurementGraphLineYAxis = MultiLineGraph.Axis.Standard;

            thresholdConditionDropdown = new DropdownListButton();
            thresholdConditionDropdown.Title = thresholdCondition.ToString().ToLower();

            thresholdConditionDropdown.Background = PushButton.BackgroundType.Black;
            thresholdConditionDropdown.Icon = Resources.Load<Texture>("gui/MainMenu/MMCaret");
            thresholdConditionDropdown.IconHover = Resources.Load<Texture>("gui/MainMenu/MMCaretOver");
            thresholdConditionDropdown.DropdownListScrollable = false;
            thresholdConditionDropdown.AutoFitsByHeight = false;
            thresholdConditionDropdown.AutoFitsByWidth = false;
            thresholdConditionDropdown.ButtonFontSize = FontSize;
            thresholdConditionDropdown.DropdownListFontSize = FontSize;
            thresholdConditionDropdown.AddItem("above", ThresholdCondition.Above);
            thresholdConditionDropdown.AddItem("below", ThresholdCondition.Below);

            lastInputMeasuremementValue = new DataChannelValue();

            stopWatch = new StopWatch();
            // Created paused, because the condition has not held yet.
            stopWatch.Pause();

            IsShown = true;
            acceptUserInput = true;

            text1Rect = new Rect();
            text2Rect = new Rect();
            thresholdInputFieldRect = new Rect();
            durationInputFieldRect = new Rect();
            text4Rect = new Rect();
            feedbackSelectionDropdownBoundingRect = new Rect();
            thresholdConditionDropdownBoundingRect = new Rect();
            text5Rect = new Rect();
            thresholdUnits = "";
            thresholdUnitsTextRect = new Rect();

            changed = false;

            respirationRateIsBreathsPerMinute = storedRespirationRateIsBreathsPerMinute;
            temperatureScale = storedTemperatureScale;
            sclMultiplier = storedSCLMultiplier;

            // No evaluation during construction: the value is only converted, and saved unless
            // defaults are in use.
            ValidateStoredThreshold(false);

            SetSelectedMeasurementGraphLineYAxis();
            // Clamping depends on the axis, so the axis is set first.
            ConstrainThreshold();
            SetThresholdUnits();
        }

        /// <summary>
        /// True when the menu can select the item; SetupClauses uses this to choose defaults.
        /// </summary>
        public bool FeedbackMenuHasItem(FeedbackMenu.Item feedbackMenuItem)
        {
            return feedbackSelectionDropdown.ItemCanBeSelected(feedbackMenuItem);
        }

        /// <summary>
        /// Converts the threshold into the current units; the ref arguments update the units fields
        /// even when the value stays the same. A changed value is rewritten with two decimals and
        /// saved unless defaults are in use. With reevaluate, the stopwatch restarts, the clause is
        /// evaluated again and changed is set so the sentence reflows.
        /// </summary>
        private void ValidateStoredThreshold(bool reevaluate = true)
        {
            if (!threshold.hasParsedValue) return;

            float value = ValidateStoredThreshold(threshold.parsedValue, selectedMeasurementIsAutomatic, usedSensorTypes, ref respirationRateIsBreathsPerMinute, ref temperatureScale, ref sclMultiplier);

            if (!Mathf.Approximately(value, threshold.parsedValue))
            {
                threshold.parsedValue = value;
                threshold.text = threshold.parsedValue.ToString("F2");
                if(!UsingDefaultSettings)
                {
                    PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.text);
                    PlayerPrefs.Save();
                }

                if (reevaluate)
                {
                    changed = true;
                    Restart();
                    Evaluate();
                }
            }
        }

        /// <summary>
        /// Converts only non-automatic measurements that use exactly one sensor type, and only for
        /// temperature, respiration or skin conductance; any other value is returned as is.
        /// </summary>
        private static float ValidateStoredThreshold(float storedThreshold, bool selectedMeasurementIsAutomatic, TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> usedSensorTypes, ref bool storedRespirationRateIsBreathsPerMinute, ref SVClient.TemperatureScale storedTemperatureScale, ref float storedSCLMultiplier)
        {
            if(selectedMeasurementIsAutomatic) return storedThreshold;

            if (usedSensorTypes.Count != 1) return storedThreshold;

            if (usedSensorTypes.Contains(DeviceSensorType.Temperature))
            {
                return ValidateTemperature(ref storedTemperatureScale, storedThreshold);
            }
            if (usedSensorTypes.Contains(DeviceSensorType.Respiration))
            {
                return ValidateRespirationRate(ref storedRespirationRateIsBreathsPerMinute, storedThreshold);
            }
            if(usedSensorTypes.Contains(DeviceSensorType.SCL))
            {
                return ValidateSCL(ref storedSCLMultiplier, storedThreshold);
            }

            return storedThreshold;
        }

        /// <summary>
        /// Looks the measurement up by id when nothing is cached or the cached one is no longer
        /// IsActual; with no selection it is null.
        /// </summary>
        private Measurement SelectedMeasurement
        {
            get
            {
                if (selectedMeasurement == null || !selectedMeasurement.IsActual)
                {
                    if(string.IsNullOrEmpty(SelectedMeasurementId)) return null;
                    selectedMeasurement = SVClient.instance.GenericDevice.MeasurementRegistry.FindMeasurement(SelectedMeasurementId);
                }

                return selectedMeasurement;
            }
        }

        /// <summary>
        /// Standard unless MultiUserGraphConfig lists exactly one axis for the measurement; more
        /// than one is logged as ambiguous and Standard is kept.
        /// </summary>
        private void SetSelectedMeasurementGraphLineYAxis()
        {
            selectedMeasurementGraphLineYAxis = MultiLineGraph.Axis.Standard;

            if(string.IsNullOrEmpty(SelectedMeasurementId)) return;

            var graphLineYAxis = MultiUserGraphConfig.GetGraphLineYAxis(SelectedMeasurementId);
            if(graphLineYAxis.Count == 0) return;
            if(graphLineYAxis.Count > 1)
            {
                Debug.LogError("Y axis type is ambiguous");
                return;
            }

            using(var it = graphLineYAxis.GetEnumerator())
            {
                it.MoveNext();
                selectedMeasurementGraphLineYAxis = it.Current;
            }
        }

        /// <summary>
        /// Units text after the threshold field. Automatic measurements show their allowed range: 0
        /// to 1 on a non-standard axis, or the measurement's range when it is not empty. A single
        /// temperature sensor shows short units, and others show full units. Empty text drops the
        /// label from the layout.
        /// </summary>
        private void SetThresholdUnits()
        {
            thresholdUnits = "";

            Measurement measurement = SelectedMeasurement;
            if (measurement == null) return;

            if (selectedMeasurementIsAutomatic)
            {
                if (selectedMeasurementGraphLineYAxis != MultiLineGraph.Axis.Standard)
                {
                    thresholdUnits = "(min 0, max 1)";
                }
                else if (measurement.Range.Type != TeldeTix.Math.RangeType.Empty)
                {
                    thresholdUnits = string.Format("(min {0}, max {1})", measurement.Range.Min, measurement.Range.Max);
                }
                return;
            }

            if (usedSensorTypes.Count == 1 && usedSensorTypes.Contains(DeviceSensorType.Temperature))
            {
                thresholdUnits = measurement.ShortUnits ?? "";
                return;
            }

            thresholdUnits = measurement.Units ?? "";
        }

        /// <summary>
        /// Clamps only automatic measurements: on a non-standard axis to 0..1, so 1.4 becomes 1,
        /// and otherwise to the measurement's range when it is not empty. In the 0..1 case it
        /// returns true when the value was clamped; in the range case it passes on the result of
        /// Range.Constrain.
        /// </summary>
        private bool ConstrainInputMeasuremementValue(ref float value)
        {
            Measurement measurement = SelectedMeasurement;
            if (measurement == null) return false;

            if (selectedMeasurementIsAutomatic)
            {
                if (selectedMeasurementGraphLineYAxis != MultiLineGraph.Axis.Standard)
                {
                    if (value < 0)
                    {
                        value = 0;
                        return true;
                    }
                    if (value > 1)
                    {
                        value = 1;
                        return true;
                    }
                }
                else if (measurement.Range.Type != TeldeTix.Math.RangeType.Empty)
                {
                    return measurement.Range.Constrain(ref value);
                }
            }

            return false;
        }

        /// <summary>
        /// Clamps the threshold and rewrites its text with two decimals when clamped; an empty
        /// threshold is untouched.
        /// </summary>
        private bool ConstrainThreshold()
        {
            if(!threshold.hasParsedValue) return false;

            if (ConstrainInputMeasuremementValue(ref threshold.parsedValue))
            {
                threshold.text = threshold.parsedValue.ToString("F2");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves a menu item to a measurement id with its sensor types and automatic flag. A
        /// feedback gives its absolute measurement id, or its primary one when the absolute id is
        /// empty, plus its channel 1 sensor types. A custom item gives its own id and its
        /// ExtraMeasurements entry; when the listed sensors are not available, heart rate is
        /// swapped for ECG if available, else BVP. Other items give null with no sensors.
        /// </summary>
        private static string ToMeasurementId(FeedbackMenu feedbackMenu, FeedbackMenu.Item feedbackMenuItem, out TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> sensorTypes, out bool isAutomaticMeasurement)
        {
            sensorTypes = ReadOnlyCollectionOf<DeviceSensorType>.Empty;
            isAutomaticMeasurement = false;

            if(feedbackMenuItem.type == FeedbackMenu.Item.Type.SpecificFeedback)
            {
                FeedbackClass feedbackClass = feedbackMenuItem.AsSpecificFeedback(feedbackMenu);
                if (feedbackClass != null)
                {
                    sensorTypes = feedbackClass.ChannelSensorTypes(new OneBasedFeedbackChannelNumber(1));
                    isAutomaticMeasurement = feedbackClass.IsAutomatic;
                    if(string.IsNullOrEmpty(feedbackClass.AbsoluteMeasurementID)) return feedbackClass.PrimaryMeasurementID;
                    return feedbackClass.AbsoluteMeasurementID;
                }
            }
            else if (feedbackMenuItem.type == FeedbackMenu.Item.Type.Custom)
            {
                string measurementId = feedbackMenuItem.AsCustom<string>();
                ExtraMeasurement measurement;
                // An unknown id leaves the default entry, with no sensor types and not automatic,
                // but the id is still returned.
                ExtraMeasurements.TryGetValue(measurementId, out measurement);
                isAutomaticMeasurement = measurement.isAutomatic;

                if (measurement.sensorTypes != null)
                {
                    OneBasedFeedbackChannelNumber testFeedbackChn = new OneBasedFeedbackChannelNumber(1);

                    if (!feedbackMenu.SensorsAvailable(testFeedbackChn, measurement.sensorTypes))
                    {
                        if (measurement.sensorTypes.Contains(DeviceSensorType.HeartRate))
                        {
                            DeviceSensorType heartRateReplacement = feedbackMenu.SensorAvailable(testFeedbackChn, DeviceSensorType.ECG) ? DeviceSensorType.ECG : DeviceSensorType.BVP;
                            if (measurement.sensorTypes.Count == 1)
                            {
                                // Only the local copy changes; the ExtraMeasurements table keeps
                                // its heart rate entry.
                                measurement.sensorTypes = ReadOnlyList.Make(heartRateReplacement);
                            }
                            else
                            {
                                HashSet<DeviceSensorType> sensorTypesCopy = new HashSet<DeviceSensorType>(measurement.sensorTypes);
                                sensorTypesCopy.Remove(DeviceSensorType.HeartRate);
                                sensorTypesCopy.Add(heartRateReplacement);
                                measurement.sensorTypes = new ReadOnlyCollectionView<DeviceSensorType>(sensorTypesCopy);
                            }
                        }
                        else
                        {
                            Debug.LogError("Illegal state detected!");
                            measurement.sensorTypes = ReadOnlyCollectionOf<DeviceSensorType>.Empty;
                        }
                    }

                    sensorTypes = measurement.sensorTypes;
                }

                return measurementId;
            }

            return null;
        }

        private static string ToMeasurementId(FeedbackMenu feedbackMenu, FeedbackMenu.Item feedbackMenuItem)
        {
            TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> sensorTypes;
            bool isAutomaticMeasurement;
            return ToMeasurementId(feedbackMenu, feedbackMenuItem, out sensorTypes, out isAutomaticMeasurement);
        }

        /// <summary>
        /// A running stopwatch starts over from 0, so the duration is counted anew; a paused one
        /// stays paused.
        /// </summary>
        public void Restart()
        {
            if (!stopWatch.IsPaused)
            {
                stopWatch.Start(0.0f);
            }
        }
        
        /// <summary>
        /// Reports components to method in a fixed order that OnCurrentLineEnd numbers the same
        /// way: Text1, feedback menu, Text2, condition dropdown, threshold field, optional units
        /// label, Text4, duration field, Text5. Labels get a space of padding. Dropdown frames are
        /// reset only when availableWidth is given.
        /// </summary>
        public void Layout(LayoutMethod method, float? availableWidth, GUISkin skin)
        {
            TextSizeDetails wss = GetWhiteSpaceSize(skin.labelStyle.Internal);

            TextSizeDetails tsd = SimpleButton.CalcTextSize(skin.labelStyle.Internal, Text1);
            text1Rect = method(tsd.contentSize, tsd.baseline, wss.contentSize.x, wss.contentSize.x);

            if(availableWidth != null)
            {
                feedbackSelectionDropdown.Frame = new Rect(0, 0, availableWidth.Value, 0);
            }
            feedbackSelectionDropdownBoundingRect = method(feedbackSelectionDropdown.Bounds.size, feedbackSelectionDropdown.ButtonBaseline - feedbackSelectionDropdown.Frame.y, 0, 0);

            TextSizeDetails tsd2 = SimpleButton.CalcTextSize(skin.labelStyle.Internal, Text2);
            text2Rect = method(tsd2.contentSize, tsd2.baseline, wss.contentSize.x, wss.contentSize.x);

            if(availableWidth != null)
            {
                thresholdConditionDropdown.Frame = new Rect(0, 0, availableWidth.Value, 0);
            }
            thresholdConditionDropdownBoundingRect = method(thresholdConditionDropdown.Bounds.size, thresholdConditionDropdown.Baseline - thresholdConditionDropdown.Frame.y, 0, wss.contentSize.x);

            // Text fields are sized by sample strings in the text field style: 0000.00 for the
            // threshold and 0000.0 for the duration.
            TextSizeDetails tsd4 = SimpleButton.CalcTextSize(skin.textFieldStyle.Internal, "0000.00");
            thresholdInputFieldRect = method(tsd4.contentSize, tsd4.baseline, 0, 0);

            if (thresholdUnits.Length != 0)
            {
                TextSizeDetails tsd6 = SimpleButton.CalcTextSize(skin.labelStyle.Internal, thresholdUnits);
                thresholdUnitsTextRect = method(tsd6.contentSize, tsd6.baseline, wss.contentSize.x, 0);
            }

            TextSizeDetails tsd7 = SimpleButton.CalcTextSize(skin.labelStyle.Internal, Text4);
            text4Rect = method(tsd7.contentSize, tsd7.baseline, wss.contentSize.x, wss.contentSize.x);

            TextSizeDetails tsd8 = SimpleButton.CalcTextSize(skin.textFieldStyle.Internal, "0000.0");
            durationInputFieldRect = method(tsd8.contentSize, tsd8.baseline, 0, 0);

            TextSizeDetails tsd9 = SimpleButton.CalcTextSize(skin.labelStyle.Internal, Text5);
            text5Rect = method(tsd9.contentSize, tsd9.baseline, wss.contentSize.x, wss.contentSize.x);
        }


        private static string PostValidateNumericInput(string oldText, string newText, KeyCode keyCode, EventModifiers modifiers, int oldCursorPos, ref int newCursorPos)
        {
            if (modifiers != EventModifiers.None)
            {
                if (newText == oldText) return oldText;
                return ValidateNumericText(newText, true, ref newCursorPos);
            }

            const int k0 = (int) KeyCode.Alpha0;
            const int k9 = (int) KeyCode.Alpha9;
            int kc = (int) keyCode;
        
            if (kc >= k0 && kc <= k9)
            {
                int idx = kc - k0;
                newCursorPos = oldCursorPos;
                return PostValidateNumericInput(oldText, (char)((int)'0' + idx), ref newCursorPos);
            }

            if (keyCode == KeyCode.Period)
            {
                newCursorPos = oldCursorPos;
                return PostValidateNumericInput(oldText, '.', ref newCursorPos);
            }
            if (keyCode == KeyCode.Minus)
            {
                newCursorPos = oldCursorPos;
                return PostValidateNumericInput(oldText, '-', ref newCursorPos);
            }

            if (newText == oldText) return oldText;
            return ValidateNumericText(newText, true, ref newCursorPos);
        }

        /// <summary>
        /// Filters typed text to a number. Digits, a leading minus when allowed, and the first
        /// point are kept; anything else is dropped, moving the cursor back for each dropped
        /// character before it. Then a leading point gets a 0 in front unless it stands alone, a
        /// minus followed by a point and more text gets a 0 inserted, and a point ending the text
        /// after two or more characters gets a trailing 0. Example: 1a2.3.4 with cursor 7 becomes
        /// 12.34 with cursor 5.
        /// </summary>
        private static string ValidateNumericText(string text, bool allowNegativeSign, ref int cursorPos)
        {
            if (text.Length == 0) return text;

            StringBuilder szb = null;

            int dotIdx = -1;
            for (int i = 0; i < text.Length; ++i)
            {
                if (text[i] == '-')
                {
                    if (i == 0 && allowNegativeSign)
                    {
                    }
                    else
                    {
                        if (szb == null)
                        {
                            szb = new StringBuilder();
                            szb.Append(text, 0, i);
                        }
                        if (cursorPos > i) --cursorPos;
                        continue;
                    }
                }
                else if (text[i] == '.')
                {
                    if (dotIdx < 0)
                    {
                        // dotIdx is an index into the output, which differs from the input once
                        // characters have been dropped.
                        if (szb != null) dotIdx = szb.Length;
                        else             dotIdx = i;
                    }
                    else
                    {
                        if (szb == null)
                        {
                            szb = new StringBuilder();
                            szb.Append(text, 0, i);
                        }
                        if (cursorPos > i) --cursorPos;
                        continue;
                    }
                }
                else if (!char.IsDigit(text[i]))
                {
                    if (szb == null)
                    {
                        szb = new StringBuilder();
                        szb.Append(text, 0, i);
                    }
                    if (cursorPos > i) --cursorPos;
                    continue;
                }

                if(szb != null) szb.Append(text[i]);
            }

            if (dotIdx >= 0)
            {
                if (dotIdx == 0)
                {
                    if(szb == null)
                    {
                        // .5 becomes 0.5, while a lone point is kept.
                        if(text.Length != 1)
                        {
                            szb = new StringBuilder();
                            szb.Append('0');
                            szb.Append(text);
                            ++cursorPos;
                        }
                    }
                    else if (szb.Length != 1)
                    {
                        szb.Insert(0, '0');
                        ++cursorPos;
                    }
                }
                else if (dotIdx == 1)
                {
                    if(szb != null)
                    {
                        // -.5 becomes -0.5.
                        if(szb[0] == '-' && szb.Length > 2)
                        {
                            szb.Insert(1, '0');
                            if(cursorPos != 0) cursorPos++;
                        }
                    }
                    else
                    {
                        if(text[0] == '-')
                        {
                            if(text.Length > 2)
                            {
                                szb = new StringBuilder();
                                szb.Append('-');
                                szb.Append('0');
                                szb.Append(text, 1, text.Length - 1);
                                if(cursorPos != 0) cursorPos++;
                            }
                        }
                    }
                }
                else
                {
                    if (szb != null)
                    {
                        if (dotIdx == szb.Length - 1)
                        {
                            if (cursorPos == szb.Length)
                            {
                                ++cursorPos;
                            }
                            szb.Append('0');
                        }
                    }
                    else
                    {
                        // 12. becomes 12.0, and a cursor at the end moves past the added 0.
                        if (dotIdx == text.Length - 1)
                        {
                            szb = new StringBuilder(text);
                            szb.Append('0');
                            if (cursorPos == text.Length)
                            {
                                ++cursorPos;
                            }
                        }
                    }
                }
            }

            return szb != null ? szb.ToString() : text;
        }

        private static string PostValidateNumericInput(string oldText, char inputChar, ref int cursorPos)
        {
            if (inputChar == '-')
            {
                if (!(cursorPos == 0 && (oldText.Length == 0 || oldText[0] != '-')))
                {
                    // no-op
                    return oldText;
                }

                ++cursorPos;
                return "-" + oldText;
            }

            if (inputChar == '.')
            {
                if(oldText.Length != 0 && oldText[0] == '-' && cursorPos == 0)
                {
                    // no-op
                    return oldText;
                }

                int dotPos = oldText.IndexOf('.');
                if (dotPos >= 0)
                {
                    if(dotPos == 0 || oldText[dotPos - 1] == '-' || dotPos == oldText.Length - 1)
                    {
                        // no-op 
                        return oldText;
                    }
                    oldText = oldText.Substring(0, dotPos) + oldText.Substring(dotPos + 1);
                    if (cursorPos > dotPos) --cursorPos;
                }

                if (cursorPos == 0)
                {
                    if (oldText.Length != 0)
                    {
                        oldText = "0." + oldText;
                        cursorPos += 2;
                    }
                    else
                    {
                        oldText = ".";
                        ++cursorPos;
                    }
                }
                else if (cursorPos == oldText.Length)
                {
                    if (oldText[cursorPos - 1] == '-')
                    {
                        oldText += ".";
                        ++cursorPos;
                    }
                    else
                    {
                        oldText += ".0";
                        cursorPos += 2;
                    }
                }
                else
                {
                    if (oldText[cursorPos - 1] == '-')
                    {
                        oldText = oldText.Substring(0, cursorPos) + "0." + oldText.Substring(cursorPos);
                        cursorPos += 2;
                    }
                    else
                    {
                        oldText = oldText.Substring(0, cursorPos) + "." + oldText.Substring(cursorPos);
                        ++cursorPos;
                    }
                }

                return oldText;
            }

            if (char.IsDigit(inputChar))
            {
                if (oldText.Length != 0)
                {
                    if (cursorPos < oldText.Length)
                    {
                        if (oldText[cursorPos] == '-')
                        {
                            // no-op 
                            return oldText;
                        }
                    }
                }

                string whereText = "";
                string afterText = "";

                if (cursorPos == 0)
                {
                    afterText = oldText;
                }
                else if (cursorPos == oldText.Length)
                {
                    whereText = oldText;
                }
                else
                {
                    whereText = oldText.Substring(0, cursorPos);
                    afterText = oldText.Substring(cursorPos);
                }

                int dotPos = oldText.IndexOf('.');
                if (dotPos < 0)
                {
                    oldText = whereText + inputChar + afterText;
                    ++cursorPos;
                    return oldText;
                }

                if (cursorPos == dotPos)
                {
                    if (dotPos != oldText.Length - 1)
                    {
                        oldText = whereText + inputChar + afterText;
                    }
                    else
                    {
                        oldText = whereText + inputChar + afterText + '0';
                    }
                    ++cursorPos;
                }
                else if (cursorPos == dotPos + 1)
                {
                    if (dotPos == 0)
                    {
                        oldText = "0" + whereText + inputChar + afterText;
                        cursorPos += 2;
                    }
                    else if (dotPos == 1 && oldText[0] == '-')
                    {
                        oldText = "-0." + inputChar + afterText;
                        cursorPos += 2;
                    }
                    else
                    {
                        oldText = whereText + inputChar + afterText;
                        ++cursorPos;
                    }
                }
                else
                {
                    oldText = whereText + inputChar + afterText;
                    ++cursorPos;
                }
            }

            return oldText;
        }

        /// <summary>
        /// Draws a numeric text field and normalizes edits. When the text changed, the caret is
        /// read from the keyboard control's TextEditor, the text is filtered by
        /// ValidateNumericText, and both are written back to the editor. The parsed value then
        /// follows fixedFractionDigitCount: below 0 it is parsed as is, 0 truncates toward zero to
        /// an integer, and above 0 truncates toward zero to that many decimals and rewrites the
        /// text in that format, so 2.5 with 2 becomes 2.50. Returns true when the stored text
        /// changed.
        /// </summary>
        private static bool GUINumericOnlyTextField(Rect rect, GUIStyle style, int fixedFractionDigitCount, bool allowNegativeSign, ref NumericOnlyField data)
        {
            var selectionColorWas = GUI.skin.settings.cursorColor;
            // The caret is drawn in the text color during this call; the previous color is
            // restored on every return path.
            GUI.skin.settings.cursorColor = style.normal.textColor;
            GUI.SetNextControlName(data.name);
                
            string newText = GUI.TextField(rect, data.text, style);

            if(newText == data.text)
            {
                GUI.skin.settings.cursorColor = selectionColorWas;
                return false;
            }

            TextEditor textEditor = (TextEditor) GUIUtility.GetStateObject(typeof (TextEditor), GUIUtility.keyboardControl);
            data.cursorPos = textEditor.cursorIndex;

            string normalizedText = ValidateNumericText(newText, allowNegativeSign, ref data.cursorPos);

            textEditor.text = normalizedText;
            textEditor.cursorIndex = data.cursorPos;
            textEditor.selectIndex = data.cursorPos;

            // An edit that normalization undoes counts as no change.
            if(normalizedText == data.text)
            {
                GUI.skin.settings.cursorColor = selectionColorWas;
                return false;
            }

            data.text = normalizedText;

            float normalizedValue = 0;
            if(string.IsNullOrEmpty(data.text))
            {
                data.parsedValue = 0;
                data.hasParsedValue = false;
            }
            else if(fixedFractionDigitCount < 0)
            {
                if(float.TryParse(data.text, out normalizedValue))
                {
                    data.parsedValue = normalizedValue;
                    data.hasParsedValue = true;
                }
                else
                {
                    data.parsedValue = 0;
                    data.hasParsedValue = false;
                }
            }
            else if(fixedFractionDigitCount == 0)
            {
                if(float.TryParse(data.text, out normalizedValue))
                {
                    int normalizedValueInt = 0;
                    if(normalizedValue >= 0) normalizedValueInt = Mathf.FloorToInt(normalizedValue);
                    else                     normalizedValueInt = Mathf.CeilToInt(normalizedValue);
                
                    data.text = normalizedValueInt.ToString();
                    data.parsedValue = normalizedValueInt;
                    data.hasParsedValue = true;
                }
                else
                {
                    data.parsedValue = 0;
                    data.hasParsedValue = false;
                }
            }
            else if(fixedFractionDigitCount > 0)
            {
                if(float.TryParse(data.text, out normalizedValue))
                {
                    float fractionRoundingValue = Mathf.Pow(10, fixedFractionDigitCount);
                    data.text = normalizedValue.ToString("F" + fixedFractionDigitCount.ToString());
                    normalizedValue *= fractionRoundingValue;
                    if(normalizedValue >= 0) normalizedValue = Mathf.Floor(normalizedValue);
                    else                     normalizedValue = Mathf.Ceil(normalizedValue);
                    normalizedValue /= fractionRoundingValue;
                
                    data.parsedValue = normalizedValue;
                    data.hasParsedValue = true;
                }
                else
                {
                    data.parsedValue = 0;
                    data.hasParsedValue = false;
                }
            }

            GUI.skin.settings.cursorColor = selectionColorWas;

            return true;
        }

        /// <summary>
        /// Keeps only one of the two keys: a feedback id under SelectedFeedback or a custom
        /// measurement under SelectedMeasurement; no selection deletes both.
        /// </summary>
        private void SaveFeedbackMenuItemSelection(FeedbackMenu.Item selectedFeedbackMenuItem)
        {
            if (selectedFeedbackMenuItem.type == FeedbackMenu.Item.Type.NoSelection)
            {
                PlayerPrefs.DeleteKey(prefNamePrefix + "SelectedFeedback");
                PlayerPrefs.DeleteKey(prefNamePrefix + "SelectedMeasurement");
                PlayerPrefs.Save();
                return;
            }

            if (selectedFeedbackMenuItem.type == FeedbackMenu.Item.Type.SpecificFeedback)
            {
                PlayerPrefs.SetString(prefNamePrefix + "SelectedFeedback", selectedFeedbackMenuItem.AsSpecificFeedback());
                PlayerPrefs.DeleteKey(prefNamePrefix + "SelectedMeasurement");
                PlayerPrefs.Save();
            }
            else if (selectedFeedbackMenuItem.type == FeedbackMenu.Item.Type.Custom)
            {
                PlayerPrefs.DeleteKey(prefNamePrefix + "SelectedFeedback");
                PlayerPrefs.SetString(prefNamePrefix + "SelectedMeasurement", selectedFeedbackMenuItem.AsCustom<string>());
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Draws the clause in the given stage and returns true when anything changed, including
        /// changes flagged by handlers since the last call. Each dropdown draws in the main pass
        /// when closed and in the post pass when open; text fields and labels draw only in the main
        /// pass.
        /// </summary>
        public bool Render(Vector2 pos, GUISkin skin, RenderStage renderStage)
        {
            if(!IsShown) return false;

            if (acceptUserInput)
            {
                // Only one of the two dropdowns may take input while the other's list is open.
                if (feedbackSelectionDropdown.DropdownListVisible)
                {
                    thresholdConditionDropdown.AcceptsUserInput = false;
                }
                else if (thresholdConditionDropdown.DropdownListVisible)
                {
                    feedbackSelectionDropdown.AcceptsUserInput = false;
                }
                else
                {
                    feedbackSelectionDropdown.AcceptsUserInput = true;
                    thresholdConditionDropdown.AcceptsUserInput = true;
                }
            }

            // changed is consumed here, so each change is reported once.
            bool changedCopy = changed;
            changed = false;

            Rect r = text1Rect;
            if (renderStage == RenderStage.MainRender)
            {
                r.position += pos;
                GUI.Label(r, Text1, skin.labelStyle.Internal);
            }

            if ((!feedbackSelectionDropdown.DropdownListVisible && renderStage == RenderStage.MainRender) || (feedbackSelectionDropdown.DropdownListVisible && renderStage == RenderStage.PostRender))
            {
                feedbackSelectionDropdown.Position = feedbackSelectionDropdownBoundingRect.position + pos;

                FeedbackMenu.RenderResult? res = feedbackSelectionDropdown.Render();
                if (res != null)
                {
                    FeedbackMenu.Item selectedItem = res.Value.selectedItem;

                    changedCopy = true;
                    // A new selection replaces the measurement, sensors, status table, axis and
                    // units. It also clears the threshold so the next reading can fill it, and
                    // Evaluate then resets the stopwatch.
                    SelectedMeasurementId = ToMeasurementId(feedbackSelectionDropdown, selectedItem, out usedSensorTypes, out selectedMeasurementIsAutomatic);

                    // Keys are copied to a list so that entries can be removed while iterating.
                    List<DeviceSensorType> keyList = new List<DeviceSensorType>(deviceSensorStatus.Keys);
                    for (int i = 0; i < keyList.Count; ++i)
                    {
                        if (!usedSensorTypes.Contains(keyList[i]))
                        {
                            deviceSensorStatus.Remove(keyList[i]);
                        }
                    }
                    foreach (DeviceSensorType usedSensorType in usedSensorTypes)
                    {
                        if (!deviceSensorStatus.ContainsKey(usedSensorType))
                        {
                            deviceSensorStatus.Add(usedSensorType, DeviceSensorStatus.Unknown);
                        }
                    }

                    selectedMeasurement = null;
                    
                    SetSelectedMeasurementGraphLineYAxis();
                    SetThresholdUnits();

                    lastInputMeasuremementValue = new DataChannelValue();
                    threshold.text = "";
                    threshold.hasParsedValue = false;
                    threshold.parsedValue = 0;
                    Evaluate();

                    // Only a user choice is saved; a change reported without userAction leaves
                    // PlayerPrefs alone. Leaving default mode also saves the condition.
                    if (res.Value.userAction)
                    {
                        if(UsingDefaultSettings)
                        {
                            UsingDefaultSettings = false;
                            PlayerPrefs.SetString(prefNamePrefix + "ThresholdCondition", thresholdCondition.ToString());
                        }

                        PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.text);
                        PlayerPrefs.Save();
                        
                        SaveFeedbackMenuItemSelection(selectedItem);
                    }
                }
            }

            if (renderStage == RenderStage.MainRender)
            {
                r = text2Rect;
                r.position += pos;
                GUI.Label(r, Text2, skin.labelStyle.Internal);
            }

            if ((!thresholdConditionDropdown.DropdownListVisible && renderStage == RenderStage.MainRender) || (thresholdConditionDropdown.DropdownListVisible && renderStage == RenderStage.PostRender))
            {
                thresholdConditionDropdown.Position = thresholdConditionDropdownBoundingRect.position + pos;

                object sel = thresholdConditionDropdown.Render().AsActiveItem();

                if (sel != null)
                {
                    changedCopy = true;
                    thresholdCondition = (ThresholdCondition) sel;
                    string thresholdConditionStr = thresholdCondition.ToString();
                    thresholdConditionDropdown.Title = thresholdConditionStr.ToLower();

                    // Leaving default mode also saves the threshold and the menu selection, so the
                    // clause is stored complete.
                    if(UsingDefaultSettings)
                    {
                        UsingDefaultSettings = false;
                        PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.hasParsedValue ? threshold.text : "");
                        SaveFeedbackMenuItemSelection(feedbackSelectionDropdown.SelectedItem);
                    }

                    PlayerPrefs.SetString(prefNamePrefix + "ThresholdCondition", thresholdConditionStr);
                    PlayerPrefs.Save();
                    Restart();
                    Evaluate();
                }
            }

            if (renderStage == RenderStage.MainRender)
            {
                r = thresholdInputFieldRect;
                r.position += pos;

                Vector2? mousePositionInitial = null;
                // While this clause may not take input, or one of its lists is open, mouse events
                // are moved to (Screen.width, Screen.height) for the two text fields and restored
                // afterwards, so the fields see the click at that corner instead.
                if (Event.current.type != EventType.Used && Event.current.isMouse)
                {
                    if (!acceptUserInput || UserInputCaptured)
                    {
                        mousePositionInitial = Event.current.mousePosition;
                        Event.current.mousePosition = new UnityEngine.Vector2(Screen.width, Screen.height);
                    }
                }

                // The threshold allows a minus sign and keeps two decimals.
                if (GUINumericOnlyTextField(r, skin.textFieldStyle.Internal, 2, true, ref threshold))
                {
                    changedCopy = true;

                    ConstrainThreshold();

                    if(UsingDefaultSettings)
                    {
                        UsingDefaultSettings = false;
                        PlayerPrefs.SetString(prefNamePrefix + "ThresholdCondition", thresholdCondition.ToString());
                        SaveFeedbackMenuItemSelection(feedbackSelectionDropdown.SelectedItem);
                    }

                    PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.hasParsedValue ? threshold.text : "");
                    PlayerPrefs.Save();

                    // An emptied threshold is refilled at once from the last reading when all
                    // sensors are reading data.
                    if(string.IsNullOrEmpty(threshold.text))
                    {
                        SetThresholdValue(lastInputMeasuremementValue);
                    }

                    Restart();
                    Evaluate();
                }

                if(thresholdUnits.Length != 0)
                {
                    r = thresholdUnitsTextRect;
                    r.position += pos;
                    GUI.Label(r, thresholdUnits, skin.labelStyle.Internal);
                }

                r = text4Rect;
                r.position += pos;
                GUI.Label(r, Text4, skin.labelStyle.Internal);
                r = durationInputFieldRect;
                r.position += pos;
                // The duration keeps one decimal and allows no minus sign.
                if (GUINumericOnlyTextField(r, skin.textFieldStyle.Internal, 1, false, ref duration))
                {
                    changedCopy = true;
                    PlayerPrefs.SetString(prefNamePrefix + "Duration", duration.hasParsedValue ? duration.text : "");
                    PlayerPrefs.Save();
                    Restart();
                    Evaluate();
                }

                if(mousePositionInitial != null)
                {
                    UnityEngine.Event.current.mousePosition = mousePositionInitial.Value;
                }

                r = text5Rect;
                r.position += pos;
                GUI.Label(r, Text5, skin.labelStyle.Internal);
            }

            return changedCopy;
        }

        /// <summary>
        /// When the selected measurement appears, the cached lookup is dropped and the threshold
        /// re-clamped to its range; a clamped value is saved unless defaults are in use, and the
        /// clause restarts and evaluates again. The units text is then refreshed, and changed makes
        /// the next Render report it.
        /// </summary>
        public void OnMeasurementAdded(string measurementId)
        {
            if (string.IsNullOrEmpty(SelectedMeasurementId)) return;

            if (measurementId == SelectedMeasurementId)
            {
                changed = true;
                selectedMeasurement = null;
                if (ConstrainThreshold())
                {
                    if(!UsingDefaultSettings)
                    {
                        PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.text);
                        PlayerPrefs.Save();
                    }
                    Restart();
                    Evaluate();
                }
                SetThresholdUnits();
            }
        }

        /// <summary>
        /// Same handling when the selected measurement is removed.
        /// </summary>
        public void OnMeasurementRemoved(string measurementId)
        {
            if (string.IsNullOrEmpty(SelectedMeasurementId)) return;

            if (measurementId == SelectedMeasurementId)
            {
                changed = true;
                selectedMeasurement = null;
                if (ConstrainThreshold())
                {
                    if(!UsingDefaultSettings)
                    {
                        PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.text);
                        PlayerPrefs.Save();
                    }
                    Restart();
                    Evaluate();
                }
                SetThresholdUnits();
            }
        }

        /// <summary>
        /// Same handling when the selected measurement's registry entry changes.
        /// </summary>
        public void OnExistingMeasurementChanged(string measurementId)
        {
            if (string.IsNullOrEmpty(SelectedMeasurementId)) return;

            if (measurementId == SelectedMeasurementId)
            {
                changed = true;
                selectedMeasurement = null;
                if (ConstrainThreshold())
                {
                    if(!UsingDefaultSettings)
                    {
                        PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.text);
                        PlayerPrefs.Save();
                    }
                    Restart();
                    Evaluate();
                }
                SetThresholdUnits();
            }
        }

        /// <summary>
        /// A unit setting changed: convert the threshold and, if it changed, evaluate the clause
        /// again.
        /// </summary>
        public void SetTemperatureScale()
        {
            ValidateStoredThreshold();
        }

        public void SetSkinConductanceUnits()
        {
            ValidateStoredThreshold();
        }

        public void SetBreathPacerUnits()
        {
            ValidateStoredThreshold();
        }

        /// <summary>
        /// Turns a reading into the value compared with the threshold. An unset or error reading
        /// fails, and so does a missing measurement on a non-standard axis. The first component of
        /// the reading is used; ranged axes map it through the measurement range's InverseLerp, and
        /// reverse-ranged axes take 1 minus that.
        /// </summary>
        private bool PreprocessInputMeasurementValue(DataChannelValue inputValue, out float outputValue)
        {
            outputValue = float.NaN;

            Measurement measurement = SelectedMeasurement;

            if (!inputValue.IsSet || (inputValue.IsError ?? false) || (measurement == null && selectedMeasurementGraphLineYAxis != MultiLineGraph.Axis.Standard)) return false;

            float value = inputValue.Get(0);

            if (measurement != null)
            {
                if (selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.Ranged || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.RangedNoScale || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.RangedNoScaleAutorange)
                {
                    value = measurement.Range.InverseLerp(value);
                }
                else if (selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.ReverseRanged || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.ReverseRangedNoScale || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.ReverseRangedNoScaleAutorange)
                {
                    value = 1 - measurement.Range.InverseLerp(value);
                }
            }

            outputValue = value;

            return true;
        }

        /// <summary>
        /// Returns true once the condition has held for at least the duration. With no reading, an
        /// error reading, no threshold, or a missing measurement on a non-standard axis, the
        /// stopwatch is reset and the result is false. Above needs a value greater than the
        /// threshold and Below a smaller one; the first matching call starts the stopwatch, and a
        /// non-matching one resets it. Example: duration 3 gives true only after 3 s of evaluations
        /// all above the threshold.
        /// </summary>
        public bool Evaluate()
        {
            Measurement measurement = SelectedMeasurement;
            if (!lastInputMeasuremementValue.IsSet || (lastInputMeasuremementValue.IsError ?? false) || !threshold.hasParsedValue || (measurement == null && selectedMeasurementGraphLineYAxis != MultiLineGraph.Axis.Standard))
            {
                if (!stopWatch.IsPaused)
                {
                    stopWatch.Start(0.0f);
                    stopWatch.Pause();
                }

                return false;
            }

            float value = lastInputMeasuremementValue.Get(0);

            if (measurement != null)
            {
                if (selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.Ranged || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.RangedNoScale || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.RangedNoScaleAutorange)
                {
                    value = measurement.Range.InverseLerp(value);
                }
                else if (selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.ReverseRanged || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.ReverseRangedNoScale || selectedMeasurementGraphLineYAxis == MultiLineGraph.Axis.ReverseRangedNoScaleAutorange)
                {
                    value = 1 - measurement.Range.InverseLerp(value);
                }
            }

            if (thresholdCondition == ThresholdCondition.Above)
            {
                if (value > threshold.parsedValue)
                {
                    if (stopWatch.IsPaused)
                    {
                        stopWatch.Start(0.0f);
                    }

                    // Between the first crossing and the end of the duration the call falls
                    // through to false without resetting.
                    if (stopWatch.Time >= duration.parsedValue)
                    {
                        return true;
                    }
                }
                else
                {
                    if (!stopWatch.IsPaused)
                    {
                        stopWatch.Start(0.0f);
                        stopWatch.Pause();
                    }
                    return false;
                }
            }
            else if (thresholdCondition == ThresholdCondition.Below)
            {
                if (value < threshold.parsedValue)
                {
                    if (stopWatch.IsPaused)
                    {
                        stopWatch.Start(0.0f);
                    }

                    if (stopWatch.Time >= duration.parsedValue)
                    {
                        return true;
                    }
                }
                else
                {
                    if (!stopWatch.IsPaused)
                    {
                        stopWatch.Start(0.0f);
                        stopWatch.Pause();
                    }
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Stores the channel 1 status for a used type. With an empty threshold, a status change
        /// may allow filling it from the last reading, which then restarts and evaluates the
        /// clause.
        /// </summary>
        public void SetDeviceSensorStatus(DeviceSensorType sensorType, OneBasedFeedbackChannelNumber channelNumber, DeviceSensorStatus sensorStatus)
        {
            if (channelNumber.Value != 1) return;
            if (!deviceSensorStatus.ContainsKey(sensorType)) return;
            deviceSensorStatus[sensorType]  = sensorStatus;
            if (!string.IsNullOrEmpty(threshold.text)) return;
            if (SetThresholdValue(lastInputMeasuremementValue))
            {
                Restart();
                Evaluate();
            }
        }

        /// <summary>
        /// Entry point for data updates. It returns false with no selection and null for another
        /// measurement's id, so the caller can ignore that result. Otherwise the value is kept, an
        /// empty threshold is filled from it when possible, and the condition is evaluated.
        /// </summary>
        public bool? Evaluate(string measurementId, DataChannelValue value)
        {
            if (string.IsNullOrEmpty(SelectedMeasurementId)) return false;
            if (measurementId != SelectedMeasurementId) return null;
            lastInputMeasuremementValue = value;
            if (string.IsNullOrEmpty(threshold.text) && SetThresholdValue(value))
            {
                Restart();
            }
            return Evaluate();
        }

        /// <summary>
        /// Fills the threshold from a reading, but only when every used sensor reports
        /// Connected_ReadingData; a clause using no sensors passes that test. The value is
        /// preprocessed as in Evaluate, formatted with two decimals and saved to PlayerPrefs,
        /// whether or not defaults are in use.
        /// </summary>
        private bool SetThresholdValue(DataChannelValue value)
        {
            foreach (KeyValuePair<DeviceSensorType, DeviceSensorStatus> status in deviceSensorStatus)
            {
                if (status.Value != DeviceSensorStatus.Connected_ReadingData) return false;
            }

            float outputValue;
            if (PreprocessInputMeasurementValue(value, out outputValue))
            {
                threshold.hasParsedValue = true;
                threshold.parsedValue = outputValue;
                threshold.text = threshold.parsedValue.ToString("F2");
                PlayerPrefs.SetString(prefNamePrefix + "Threshold", threshold.text);
                PlayerPrefs.Save();
                return true;
            }

            return false;
        }

        public void OnSmoothnessDifficultyLevelChanged(ActiveUser.DifficultyLevel newDifficultyLevel)
        {
            // Update feedback menu data
            feedbackSelectionDropdown.DifficultyLevel = newDifficultyLevel;
        }

        /// <summary>
        /// True while either of the clause's dropdown lists is open.
        /// </summary>
        public bool UserInputCaptured
        {
            get
            {
                if(!IsShown) return false;

                return feedbackSelectionDropdown.DropdownListVisible || thresholdConditionDropdown.DropdownListVisible;
            }
        }

        public bool AcceptsUserInput
        {
            set
            {
                acceptUserInput = value;

                feedbackSelectionDropdown.AcceptsUserInput = value;
                thresholdConditionDropdown.AcceptsUserInput = value;
            }
        }

        /// <summary>
        /// Shifts the rects of this clause's components on an ended line, using the clause's own
        /// numbering from 1. Numbers below 1 belong to earlier components of the line and are
        /// skipped; numbers past Text5 belong to later ones and end the loop. The units label takes
        /// number 6 only when present and moves the rest up by one, so Text5 is 9 with units and 8
        /// without.
        /// </summary>
        public void OnCurrentLineEnd(MultilineLayoutContext ctx)
        {
            int thresholdUnitsCWVI = thresholdUnits.Length == 0 ? 0 : 1;

            for (int compNum = ctx.firstComponentInLine; compNum < ctx.firstComponentInLine + ctx.numComponentsInLine; ++compNum)
            {
                if (compNum < 1) continue;

                if (compNum == 1)
                {
                    text1Rect.y -= ctx.currentLineRect.y;
                }
                else if(compNum == 2)
                {
                    feedbackSelectionDropdownBoundingRect.y -= ctx.currentLineRect.y;
                }
                else if (compNum == 3)
                {
                    text2Rect.y -= ctx.currentLineRect.y;
                }
                else if(compNum == 4)
                {
                    thresholdConditionDropdownBoundingRect.y -= ctx.currentLineRect.y;
                }
                else if(compNum == 5)
                {
                    thresholdInputFieldRect.y -= ctx.currentLineRect.y;
                }
                else if(thresholdUnitsCWVI != 0 && compNum == 6)
                {
                    thresholdUnitsTextRect.y -= ctx.currentLineRect.y;
                }
                else if (compNum == 6 + thresholdUnitsCWVI)
                {
                    text4Rect.y -= ctx.currentLineRect.y;
                }
                else if (compNum == 7 + thresholdUnitsCWVI)
                {
                    durationInputFieldRect.y -= ctx.currentLineRect.y;
                }
                else if(compNum == 8 + thresholdUnitsCWVI)
                {
                    text5Rect.y -= ctx.currentLineRect.y;
                }
                else
                {
                    break;
                }
            }
        }

        public void Show()
        {
            IsShown = true;
            feedbackSelectionDropdown.Visible = true;
            thresholdConditionDropdown.Visible = true;
        }

        public void Hide()
        {
            IsShown = false;
            feedbackSelectionDropdown.Visible = false;
            thresholdConditionDropdown.Visible = false;
        }
    }
}
