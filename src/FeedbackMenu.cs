/*
 * Builds and drives a dropdown for choosing a biofeedback. The dropdown mixes two fixed entries
 * (no selection, any feedback) and caller-defined custom entries with one entry for each feedback
 * class that passes the activation, statistics, compatibility, difficulty and ignore filters. The
 * dropdown control is created lazily: every read of IsReady calls Rebuild while no control exists.
 * The setters for the registry, statistic provider, activation manager, grouping and filters call
 * Reset, which drops the control so the next access builds a new one. Entry state lives in
 * CustomItem records keyed by feedback name or custom id, so visibility and text given through
 * SetItem before the build are applied when the list is built. Render reports either a pick made
 * by the user or a selection change the menu made itself; when never-trained feedbacks are
 * ignored, the list waits until every requested statistic has completed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using TeldeTix;
using TeldeTix.Biofeedback;
using TeldeTix.Biofeedback.Extensions;
using TeldeTix.SessionStatistics;
using TeldeTix.Activation;

#pragma warning disable RCS1001
#pragma warning disable CC0091

/// <summary>
/// Holds its own dropdown control and all entry state; callers configure it through properties,
/// change entries through SetItem and SelectItem, and poll Render for selection changes.
/// </summary>
public class FeedbackMenu {
    // sparse members
    private DropdownListButton listControl;
    private IFeedbackClassRegistry feedbackClassRegistry;
    private ISessionStatisticProvider statisticProvider;
    private IFeedbackActivationManager activationManager;
    private bool ignoreNeverTrainedFeedbacks;
    /// <summary>
    /// Feedbacks that passed the filters in the last build, in registry order; FindFeedback and
    /// Contains search only this collection, so they find nothing before a build.
    /// </summary>
    private IList<FeedbackClass> feedbackClassCollection;
    /// <summary>
    /// Entries added through SetItem with a custom item, keyed by the caller's id object; Rebuild
    /// lists every one of them after the feedback entries, in dictionary enumeration order.
    /// </summary>
    private Dictionary<object, CustomItem> customItems;
    /// <summary>
    /// Entries for specific feedbacks keyed by feedback name; Rebuild keeps this dictionary across
    /// its own Reset so hidden flags and texts survive a rebuild, while public setters that call
    /// Reset discard it.
    /// </summary>
    private Dictionary<string, CustomItem> feedbackItems;
    /// <summary>
    /// Refers to one of the two fixed entries or to a value stored in feedbackItems or customItems;
    /// every selection test in this class compares by reference.
    /// </summary>
    private CustomItem selectedItem; // always assigned
    /// <summary>
    /// Kept as null instead of an empty set. Feedbacks named here are never listed, but an active
    /// one still adds its channel sensor types during a build.
    /// </summary>
    private HashSet<string> ignoredFeedbacks;
    /// <summary>
    /// Cached result of ItemCount, valid only while visibleItemCountNeedsCalculating is false.
    /// </summary>
    private int visibleItemCount;
    /// <summary>
    /// A selection change made by the menu itself, handed out once by the next Render that has no
    /// user pick; null when there is nothing to report.
    /// </summary>
    private Item? nextRenderResult;
    /// <summary>
    /// Per-channel union of sensor types gathered by WillShowFeedback during the last build,
    /// including some active feedbacks that were filtered out of the list; read by SensorAvailable
    /// and SensorsAvailable.
    /// </summary>
    private Dictionary<OneBasedFeedbackChannelNumber, ICollection<DeviceSensorType>> feedbackChannelSensorTypes;
    private bool showStatisticalFeedbacksOnly;
    private IDeviceManager deviceManager;
    /// <summary>
    /// Layout and behaviour values stored for the control; null means never set. Rebuild copies
    /// only the non-null ones onto a new control, except scrollable, which falls back to true, and
    /// background, which falls back to the enum default.
    /// </summary>
    private int? buttonFontSize;
    private int? dropdownListFontSize;
    private Vector2? position;
    private PushButton.BackgroundType? background;
    private Rect? frame;
    private bool? visible;
    private bool? enabled;
    private bool? dropdownListScrollable;
    private bool? acceptsUserInput;
    private bool? autoFitsByHeight;
    private bool? autoFitsByWidth;
    private bool? showDescriptions;
    /// <summary>
    /// Optional sequence of name groups; when set, Rebuild lists matching feedbacks group by group
    /// between separators and appends the unmatched ones afterwards.
    /// </summary>
    private IEnumerable<IEnumerable<string>> groupOrdering;
    /// <summary>
    /// At levels for which ActiveUser.IsCoherence is true, FeedbackCanBeSelected blocks four
    /// feedbacks, and their entries are listed but inactive.
    /// </summary>
    private ActiveUser.DifficultyLevel difficultyLevel;

    // utility members
    private readonly CustomItem anyFeedbackItem = new CustomItem() { data = Item.AnyFeedback.Hidden };
    private readonly CustomItem noSelectionItem = new CustomItem() { data = Item.NoSelection.Hidden };
    /// <summary>
    /// Marks the ItemCount cache stale; SetItem and Rebuild set it because either can change label
    /// visibility.
    /// </summary>
    private bool visibleItemCountNeedsCalculating = true;
    /// <summary>
    /// True leaves FeedbackFilterFlag.IncompatibleFeedbacks set in Rebuild, and with that flag
    /// WillShowFeedback returns before the device check, so those feedbacks stay listed.
    /// </summary>
    private bool ignoreIncompatibleFeedbacks = true;

    public FeedbackMenu() {
        // SelectedItem therefore has a value before any list exists: the hidden no-selection
        // entry.
        selectedItem = noSelectionItem;
    }

    /// <summary>
    /// Changes item in this feedback menu.
    /// </summary>
    /// <param name="item">Item to be changed.</param>
    public void SetItem(Item item) {
        // Every branch below may change label visibility, so the count is recalculated on the next
        // ItemCount read.
        visibleItemCountNeedsCalculating = true;

        // Fixed any-feedback entry: its data is replaced, keeping the previous text when the new
        // item carries none, and its label is updated only if a list has been built.
        if (item.type == Item.Type.AnyFeedback) {
            bool wasVisible = !anyFeedbackItem.data.hidden;
            anyFeedbackItem.data = item.text != null ? item : item.WithText(anyFeedbackItem.data.text);

            if (anyFeedbackItem.label != null) {
                anyFeedbackItem.label.Visible = !item.hidden;

                if (item.text != null) {
                    anyFeedbackItem.label.Text = item.text;
                }
            }

            bool isVisible = !anyFeedbackItem.data.hidden;

            // The selection moves only when the selected entry goes from visible to hidden. Here
            // the fallback order is the no-selection entry, then the first selectable feedback,
            // and with neither the no-selection entry is taken anyway.
            if (wasVisible != isVisible) {
                if (!isVisible && selectedItem == anyFeedbackItem) {
                    // Reading IsReady may build the list at this point, which gives the fixed
                    // entries their labels.
                    if (IsReady) {
                        if (!noSelectionItem.data.hidden) {
                            selectedItem = noSelectionItem;
                            listControl.Title = noSelectionItem.data.text;

                        } else {
                            CustomItem firstSelectableFeedbackItem = FirstSelectableFeedbackItem;

                            if (firstSelectableFeedbackItem == null) {
                                // Forces the no-selection label visible even though its data says
                                // hidden, so the title names an entry that is actually listed.
                                noSelectionItem.label.Visible = true;
                                selectedItem = noSelectionItem;
                                listControl.Title = noSelectionItem.data.text;

                            } else {
                                noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                                selectedItem = firstSelectableFeedbackItem;
                                listControl.Title = firstSelectableFeedbackItem.data.text;
                            }
                        }

                    } else {
                        // Without a list there are no labels to search for a selectable feedback,
                        // so the no-selection entry is taken even though it may be hidden.
                        selectedItem = noSelectionItem;
                    }

                    // Reported by the next Render with userAction false; returning here skips
                    // nothing else, since this branch has no further work.
                    nextRenderResult = selectedItem.data;
                    return;
                }
            }

        } else if (item.type == Item.Type.NoSelection) {
            bool wasVisible = !noSelectionItem.data.hidden;
            // Same replacement rule as for the any-feedback entry: a null text keeps the stored
            // text.
            noSelectionItem.data = item.text != null ? item : item.WithText(noSelectionItem.data.text);

            if (noSelectionItem.label != null) {
                noSelectionItem.label.Visible = !item.hidden;

                if (item.text != null) {
                    noSelectionItem.label.Text = item.text;
                }
            }

            bool isVisible = !noSelectionItem.data.hidden;

            if (wasVisible != isVisible) {
                // Unlike the other branches, nothing moves while no list exists; with a list the
                // any-feedback entry is preferred, then the first selectable feedback.
                if (!isVisible && IsReady && selectedItem == noSelectionItem) {
                    if (!anyFeedbackItem.data.hidden) {
                        // The no-selection label follows its new hidden flag, undoing any earlier
                        // forced show.
                        noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                        selectedItem = anyFeedbackItem;
                        listControl.Title = anyFeedbackItem.data.text;

                    } else {
                        CustomItem firstSelectableFeedbackItem = FirstSelectableFeedbackItem;

                        if (firstSelectableFeedbackItem == null) {
                            noSelectionItem.label.Visible = true;
                            selectedItem = noSelectionItem;
                            listControl.Title = noSelectionItem.data.text;
                        } else {
                            noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                            selectedItem = firstSelectableFeedbackItem;
                            listControl.Title = firstSelectableFeedbackItem.data.text;
                        }
                    }

                    nextRenderResult = selectedItem.data;
                    return;
                }
            }

        } else if (item.type == Item.Type.SpecificFeedback) {
            // A specific item may carry a name or a FeedbackClass; AsSpecificFeedback turns either
            // into the name used as the dictionary key, and a null or empty name makes the call do
            // nothing.
            string feedback = item.AsSpecificFeedback();

            if (!String.IsNullOrEmpty(feedback)) {
                // isVisible follows the new item. wasVisible starts equal to it, so a first-time
                // entry never moves the selection, and is replaced by the stored flag for a known
                // entry. Example: a stored visible entry updated with a hidden item gives
                // wasVisible true and isVisible false.
                bool wasVisible = !item.hidden;
                bool isVisible = wasVisible;
                CustomItem customItem;

                // A specific feedback added before the list is built lives only in feedbackItems
                // and gets no label here. The build gives it one if it is listed.
                if (feedbackItems == null) {
                    feedbackItems = new Dictionary<string, CustomItem>();
                    customItem = new CustomItem() { data = item };
                    feedbackItems.Add(feedback, customItem);

                } else if (!feedbackItems.TryGetValue(feedback, out customItem)) {
                    customItem = new CustomItem() { data = item };
                    feedbackItems.Add(feedback, customItem);

                } else {
                    wasVisible = !customItem.data.hidden;
                    // A null text keeps the stored text, which may be the display name set during
                    // a build.
                    customItem.data = item.text != null ? item : item.WithText(customItem.data.text);

                    if (customItem.label != null) {
                        customItem.label.Visible = !item.hidden;

                        if (item.text != null) {
                            customItem.label.Text = item.text;
                        }
                    }
                }

                if (wasVisible != isVisible) {
                    // Only the selected entry losing visibility matters; hiding any other entry
                    // leaves the selection alone.
                    if (!isVisible && selectedItem == customItem) {
                        if (IsReady) {
                            if (selectedItem == customItem) {
                                // Fallback order for a hidden specific feedback: no-selection,
                                // then any-feedback, then the first selectable feedback, then the
                                // forced-visible no-selection entry.
                                if (!noSelectionItem.data.hidden) {
                                    selectedItem = noSelectionItem;
                                    listControl.Title = noSelectionItem.data.text;

                                } else if (!anyFeedbackItem.data.hidden) {
                                    noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                                    selectedItem = anyFeedbackItem;
                                    listControl.Title = anyFeedbackItem.data.text;

                                } else {
                                    CustomItem firstSelectableFeedbackItem = FirstSelectableFeedbackItem;

                                    if (firstSelectableFeedbackItem == null) {
                                        noSelectionItem.label.Visible = true;
                                        selectedItem = noSelectionItem;
                                        listControl.Title = noSelectionItem.data.text;

                                    } else {
                                        noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                                        selectedItem = firstSelectableFeedbackItem;
                                        listControl.Title = firstSelectableFeedbackItem.data.text;
                                    }
                                }

                                nextRenderResult = selectedItem.data;
                                return;
                            }

                        } else {
                            // Without a list, the no-selection entry is taken unless only the
                            // any-feedback entry is visible. Example: both fixed entries hidden
                            // gives the no-selection entry.
                            if (!noSelectionItem.data.hidden || anyFeedbackItem.data.hidden) {
                                selectedItem = noSelectionItem;
                            } else {
                                selectedItem = anyFeedbackItem;
                            }

                            nextRenderResult = selectedItem.data;
                            return;
                        }
                    }
                }
            }

        } else if (item.type == Item.Type.Custom) {
            // Custom ids are matched by the object's own Equals and GetHashCode, as the dictionary
            // uses the default comparer for object keys.
            object customId = item.AsCustom<object>();

            if (customId != null) {
                bool wasVisible = !item.hidden;
                bool isVisible = wasVisible;
                CustomItem customItem;

                if (customItems == null) {
                    customItems = new Dictionary<object, CustomItem>();
                    customItem = new CustomItem() { data = item };
                    customItems.Add(customId, customItem);

                } else if (!customItems.TryGetValue(customId, out customItem)) {
                    customItem = new CustomItem() { data = item };
                    customItems.Add(customId, customItem);

                } else {
                    wasVisible = !customItem.data.hidden;
                    customItem.data = item.text != null ? item : item.WithText(customItem.data.text);

                    if (customItem.label != null) {
                        customItem.label.Visible = !item.hidden;

                        if (item.text != null) {
                            customItem.label.Text = item.text;
                        }
                    }
                }

                // Cached because reading IsReady may build the list, and that build already gives
                // this new entry a label.
                bool isReady = IsReady;

                // Unlike specific feedbacks, a custom entry added after the list exists is
                // appended to the end of the current list at once; a null text becomes an empty
                // label.
                if (customItem.label == null && isReady) {
                    customItem.label = listControl.AddItem(customItem.data.text ?? "", "", customItem);
                    customItem.label.Visible = !customItem.data.hidden;
                }

                // Same fallback rules as the specific-feedback branch, with and without a list.
                if (wasVisible != isVisible) {
                    if (!isVisible && selectedItem == customItem) {
                        if (isReady) {
                            if (!noSelectionItem.data.hidden) {
                                selectedItem = noSelectionItem;
                                listControl.Title = noSelectionItem.data.text;

                            } else if (!anyFeedbackItem.data.hidden) {
                                noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                                selectedItem = anyFeedbackItem;
                                listControl.Title = anyFeedbackItem.data.text;

                            } else {
                                CustomItem firstSelectableFeedbackItem = FirstSelectableFeedbackItem;

                                if (firstSelectableFeedbackItem == null) {
                                    noSelectionItem.label.Visible = true;
                                    selectedItem = noSelectionItem;
                                    listControl.Title = noSelectionItem.data.text;

                                } else {
                                    noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                                    selectedItem = firstSelectableFeedbackItem;
                                    listControl.Title = firstSelectableFeedbackItem.data.text;
                                }
                            }

                            nextRenderResult = selectedItem.data;
                            return;

                        } else {
                            if (!noSelectionItem.data.hidden || anyFeedbackItem.data.hidden) {
                                selectedItem = noSelectionItem;
                            } else {
                                selectedItem = anyFeedbackItem;
                            }

                            nextRenderResult = selectedItem.data;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks if given item can be selected in this feedback menu.
    /// </summary>
    /// <param name="item">Item to be checked.</param>
    public bool ItemCanBeSelected(Item item) {
        // The fixed entries are selectable exactly when their data is not hidden; no list is
        // needed.
        if (item.type == Item.Type.AnyFeedback) {
            return !anyFeedbackItem.data.hidden;

        } else if (item.type == Item.Type.NoSelection) {
            return !noSelectionItem.data.hidden;

        } else if (item.type == Item.Type.SpecificFeedback) {
            string feedback = item.AsSpecificFeedback();

            if (!String.IsNullOrEmpty(feedback)) {
                CustomItem customItem = null;

                if (feedbackItems != null) {
                    feedbackItems.TryGetValue(feedback, out customItem);
                }

                // A specific feedback must be stored, visible and allowed at the current
                // difficulty. Once a list exists, it must also have a label, meaning it passed the
                // filters in the last build.
                if (customItem != null && !customItem.data.hidden && FeedbackCanBeSelected(feedback, difficultyLevel)) {
                    return IsReady ? customItem.label != null : true;
                }
            }

        } else if (item.type == Item.Type.Custom) {
            object customId = item.AsCustom<object>();

            if (customId != null) {
                CustomItem customItem = null;

                if (customItems != null) {
                    customItems.TryGetValue(customId, out customItem);
                }

                // Custom entries only need to be stored and visible, since no filter applies to
                // them.
                if (customItem != null && !customItem.data.hidden) {
                    return true;
                }
            }
        }

        // Null names, null ids and entries never passed to SetItem are not selectable.
        return false;
    }

    /// <summary>
    /// Selects given item in this feedback menu.
    /// </summary>
    /// <param name="item">Item to be selected.</param>
    public void SelectItem(Item item) {
        // Stores the item first, so the dictionary lookups below find an entry. SetItem may itself
        // move the selection if this item hides the selected entry, and the branches below then
        // leave that result in place.
        SetItem(item);

        if (item.type == Item.Type.AnyFeedback) {
            if (!anyFeedbackItem.data.hidden) {
                selectedItem = anyFeedbackItem;
                // A direct selection cancels any change still waiting to be reported by Render.
                nextRenderResult = null;

                if (IsReady) {
                    // Restores the no-selection label to its own hidden flag, undoing a forced
                    // show made by an earlier fallback.
                    noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                    listControl.Title = anyFeedbackItem.data.text;
                }
            }

        } else if (item.type == Item.Type.NoSelection) {
            if (!noSelectionItem.data.hidden) {
                selectedItem = noSelectionItem;
                nextRenderResult = null;

                if (IsReady) {
                    listControl.Title = noSelectionItem.data.text;
                }
            }

        } else if (item.type == Item.Type.SpecificFeedback) {
            string feedback = item.AsSpecificFeedback();

            if (!String.IsNullOrEmpty(feedback)) {
                // SetItem has just added this key for any non-empty name, so the indexer finds it.
                CustomItem customItem = feedbackItems[feedback];

                if (!customItem.data.hidden && FeedbackCanBeSelected(feedback, difficultyLevel)) {
                    CustomItem previousItem = selectedItem;
                    Item? previousRenderResult = nextRenderResult;

                    selectedItem = customItem;
                    nextRenderResult = null;

                    // Once a list exists, an entry without a label was filtered out of the last
                    // build, so the previous selection and its pending result are put back.
                    if (IsReady && selectedItem == customItem) {
                        if (selectedItem.label != null) {
                            noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                            listControl.Title = selectedItem.data.text;
                        } else {
                            selectedItem = previousItem;
                            nextRenderResult = previousRenderResult;
                        }
                    }
                }
            }

        } else if (item.type == Item.Type.Custom) {
            object customId = item.AsCustom<object>();

            if (customId != null) {
                // SetItem has just stored this id, so the lookup finds it; a hidden custom item
                // leaves the selection unchanged.
                CustomItem customItem = customItems[customId];

                if (!customItem.data.hidden) {
                    selectedItem = customItem;
                    nextRenderResult = null;

                    if (IsReady) {
                        noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                        listControl.Title = customItem.data.text;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The names of the feedbacks to be ignored by the menu.
    /// </summary>
    public ICollection<string> IgnoredFeedbacks {
        // Returns the internal copy, or null when nothing is ignored.
        get => ignoredFeedbacks;
        set {
            // An empty collection is stored as null. The setter does not reset, so the new set
            // takes effect at the next build.
            if (value == null || value.Count == 0) {
                ignoredFeedbacks = null;
            } else {
                ignoredFeedbacks = new HashSet<string>(value);
            }
        }
    }

    /// <summary>
    /// Gets or sets the feedback class registry of the menu.
    /// </summary>
    /// <exception cref="NullReferenceException">Set: value is null.</exception>
    public IFeedbackClassRegistry FeedbackClassRegistry {
        get => feedbackClassRegistry;
        set {
            if (feedbackClassRegistry != value) {
                feedbackClassRegistry = value;

                // Reset discards the list and all stored entries. When never-trained feedbacks are
                // ignored, statistics are requested again for the new registry's feedbacks,
                // because Rebuild waits for those results.
                Reset();

                if (ignoreNeverTrainedFeedbacks) {
                    RequestStatistics();
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets the statistic provider of the menu.
    /// </summary>
    /// <exception cref="NullReferenceException">Set: value is null.</exception>
    public ISessionStatisticProvider StatisticProvider {
        get => statisticProvider;
        set {
            if (statisticProvider != value) {
                statisticProvider = value;

                // Same reset and statistics request as for the registry, since CollectFeedbacks
                // reads training data from this provider.
                Reset();

                if (ignoreNeverTrainedFeedbacks) {
                    RequestStatistics();
                }
            }
        }
    }

    /// <summary>
    /// Gets or sets the activation manager of the menu.
    /// </summary>
    public IFeedbackActivationManager ActivationManager {
        get => activationManager;
        set {
            if (activationManager != value) {
                activationManager = value;

                // Only a reset is needed here; the activation manager is consulted during the next
                // build.
                Reset();
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the menu should ignore never trained feedbacks.
    /// </summary>
    /// <remarks>Set to true after setting up the statistical provider and the feedback class registry.</remarks>
    /// <exception cref="NullReferenceException">Set to true: <see cref="StatisticProvider"/> or <see cref="feedbackClassRegistry"/> is unset.</exception>
    public bool IgnoreNeverTrainedFeedbacks {
        get => ignoreNeverTrainedFeedbacks;
        set {
            if (ignoreNeverTrainedFeedbacks != value) {
                ignoreNeverTrainedFeedbacks = value;

                // Turning the filter on requests statistics at once, and Rebuild then keeps
                // returning early until every request has completed.
                Reset();

                if (ignoreNeverTrainedFeedbacks) {
                    RequestStatistics();
                }
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether this menu has been initialized.
    /// </summary>
    public bool IsReady {
        get {
            if (listControl == null) {
                // Builds the list on demand. It stays false while the registry or activation
                // manager is missing, while statistics are pending, or when no feedback and no
                // custom entry qualifies, and each later read tries again.
                Rebuild();
            }

            return listControl != null;
        }
    }

    /// <summary>
    /// Reports whether a feedback recorded during the last build uses the sensor type on the given
    /// channel; false when no list could be built or the channel has no recorded types.
    /// </summary>
    public bool SensorAvailable(OneBasedFeedbackChannelNumber channelNumber, DeviceSensorType sensorType) {
        if (!IsReady) {
            return false;
        }

        if (feedbackChannelSensorTypes == null) {
            return false;
        }

        ICollection<DeviceSensorType> sensorTypeCollection;
        feedbackChannelSensorTypes.TryGetValue(channelNumber, out sensorTypeCollection);

        if (sensorTypeCollection == null) {
            return false;
        }

        return sensorTypeCollection.Contains(sensorType);
    }

    /// <summary>
    /// True only if every given type is recorded for the channel; an empty sequence gives true once
    /// the channel has an entry.
    /// </summary>
    public bool SensorsAvailable(OneBasedFeedbackChannelNumber channelNumber, IEnumerable<DeviceSensorType> sensorTypes) {
        if (!IsReady) {
            return false;
        }

        if (feedbackChannelSensorTypes == null) {
            return false;
        }

        ICollection<DeviceSensorType> sensorTypeCollection;
        feedbackChannelSensorTypes.TryGetValue(channelNumber, out sensorTypeCollection);

        if (sensorTypeCollection == null) {
            return false;
        }

        foreach (DeviceSensorType sensorType in sensorTypes) {
            if (!sensorTypeCollection.Contains(sensorType)) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the dropdown list.
    /// </summary>
    private void Rebuild() {
        // reset to prevent things like sensor types from accumulating
        Dictionary<string, CustomItem> keptFeedbackItems = feedbackItems;
        Dictionary<object, CustomItem> keptCustomItems = customItems;
        // Reset clears both dictionaries, so they are put back straight after, letting stored
        // texts and hidden flags carry into the new list.
        Reset();
        feedbackItems = keptFeedbackItems;
        customItems = keptCustomItems;

        // Each early return leaves listControl null, so IsReady stays false and the next access
        // retries the build.
        if (feedbackClassRegistry == null) {
            return;
        }

        if (activationManager == null) {
            return;
        }

        if (ignoreNeverTrainedFeedbacks) {
            if (statisticProvider == null) {
                return;
            }

            // Waits until every statistic requested by RequestStatistics has completed;
            // CollectFeedbacks reads those results.
            if (!AllStatisticResponsesReturned()) {
                return;
            }
        }
        
        // WillShowFeedback records sensor types only into a dictionary that is not null, so one
        // must exist before CollectFeedbacks runs.
        if (feedbackChannelSensorTypes == null) {
            feedbackChannelSensorTypes = new Dictionary<OneBasedFeedbackChannelNumber, ICollection<DeviceSensorType>>();
        } else {
            feedbackChannelSensorTypes.Clear();
        }

        // Starts with every bit set; a cleared bit filters that category out. Example: showing
        // statistical feedbacks only clears NonStatisticalFeedbacks, so WillShowFeedback drops
        // every feedback whose IsStatistical is false.
        FeedbackFilterFlag flags = FeedbackFilterFlag.AllFeedbacks;

        // Clearing IncompatibleFeedbacks makes WillShowFeedback run its device check.
        if (!ignoreIncompatibleFeedbacks) {
            flags &= ~FeedbackFilterFlag.IncompatibleFeedbacks;
        }

        if (showStatisticalFeedbacksOnly || ignoreNeverTrainedFeedbacks) {
            flags &= ~FeedbackFilterFlag.NonStatisticalFeedbacks;
        }

        feedbackClassCollection = CollectFeedbacks(
                feedbackClassRegistry,
                activationManager,
                deviceManager,
                statisticProvider,
                ignoreNeverTrainedFeedbacks,
                feedbackChannelSensorTypes,
                ignoredFeedbacks,
                flags
        );

        // With nothing to list, no control is created and IsReady stays false.
        if (feedbackClassCollection.Count == 0 && customItems == null) {
            return;
        }

        visibleItemCountNeedsCalculating = true;

        if (feedbackItems == null) {
            feedbackItems = new Dictionary<string, CustomItem>();
        }

        // Entries are added in a fixed order: no-selection, any-feedback, separator, feedbacks
        // (grouped or not), separator, custom entries.
        listControl = new DropdownListButton();

        noSelectionItem.label = listControl.AddItem(noSelectionItem.data.text, "", noSelectionItem);

        // The no-selection label is shown while it is selected even if its data is hidden, so the
        // title names a listed entry.
        if (selectedItem == noSelectionItem) {
            listControl.Title = noSelectionItem.data.text;
            noSelectionItem.label.Visible = true;
        } else {
            noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
        }

        anyFeedbackItem.label = listControl.AddItem(anyFeedbackItem.data.text, "", anyFeedbackItem);
        anyFeedbackItem.label.Visible = !anyFeedbackItem.data.hidden;

        if (selectedItem == anyFeedbackItem) {
            listControl.Title = anyFeedbackItem.data.text;
        }

        // Background falls back to the enum's default value when it was never set.
        listControl.Background = background.GetValueOrDefault();
        listControl.Icon = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaret");
        listControl.IconHover = TeldeTix.Resources.Load<Texture>("gui/MainMenu/MMCaretOver");

        listControl.AddSeparatorItem();

        // Starts true unless a specific feedback is selected; the loops set it when that feedback
        // is listed again. If it stays false, HandleInvalidItemSelection moves the selection.
        bool isFeedbackInList = selectedItem.data.type != Item.Type.SpecificFeedback;

        if (groupOrdering == null) {
            foreach (FeedbackClass feedback in feedbackClassCollection) {
                string name = GetFeedbackUserFriendlyName(feedback);
                CustomItem customItem;

                // New entries are created visible with the display name. Stored entries keep their
                // text and hidden flag, and receive the display name only when they had no text.
                if (!feedbackItems.TryGetValue(feedback.Name, out customItem)) {
                    customItem = new CustomItem() {
                        data = Item.SpecificFeedback(feedback.Name).Shown.WithText(name)
                    };

                    feedbackItems.Add(feedback.Name, customItem);

                } else {
                    if (customItem.data.text == null) {
                        customItem.data = customItem.data.WithText(name);
                    }

                    // Only a stored entry can be the selected one, since a new entry was created
                    // just above.
                    if (selectedItem == customItem) {
                        listControl.Title = customItem.data.text;
                        isFeedbackInList = true;
                    }
                }

                customItem.label = listControl.AddItem(customItem.data.text, feedback.Description, customItem);
                customItem.label.Visible = !customItem.data.hidden;

                // Entries blocked at the current difficulty stay listed but are inactive and
                // ignore input.
                if (!FeedbackCanBeSelected(feedback.Name, difficultyLevel)) {
                    customItem.label.Active = false;
                    customItem.label.AcceptsUserInput = false;
                }
            }
        } else {
            // Copied so that placed feedbacks can be removed; whatever remains after the groups is
            // listed at the end in registry order.
            List<FeedbackClass> restOfFeedbacks = new List<FeedbackClass>(feedbackClassCollection);

            // Each group is wrapped in separators. Example: groups [A, B] and [C] with feedbacks
            // C, B, D give B, then C, then D; A is skipped because it is not in the collection.
            foreach (IEnumerable<string> group in groupOrdering) {
                listControl.AddSeparatorItem();

                foreach (string feedbackName in group) {
                    // Linear search by name; only the first feedback with that name is taken, and
                    // removing it means a repeated name in a later group finds nothing.
                    for (int i = 0; i < restOfFeedbacks.Count; ++i) {
                        FeedbackClass feedback = restOfFeedbacks[i];

                        if (feedback.Name == feedbackName) {
                            string name = GetFeedbackUserFriendlyName(feedback);
                            CustomItem customItem;

                            if (!feedbackItems.TryGetValue(feedback.Name, out customItem)) {
                                customItem = new CustomItem() {
                                    data = Item.SpecificFeedback(feedback.Name).Shown.WithText(name)
                                };

                                feedbackItems.Add(feedback.Name, customItem);

                            } else {
                                if (customItem.data.text == null) {
                                    customItem.data = customItem.data.WithText(name);
                                }

                                if (selectedItem == customItem) {
                                    listControl.Title = customItem.data.text;
                                    isFeedbackInList = true;
                                }
                            }

                            customItem.label = listControl.AddItem(customItem.data.text, feedback.Description, customItem);
                            customItem.label.Visible = !customItem.data.hidden;

                            if (!FeedbackCanBeSelected(feedback.Name, difficultyLevel)) {
                                customItem.label.Active = false;
                                customItem.label.AcceptsUserInput = false;
                            }

                            restOfFeedbacks.RemoveAt(i);
                            break;
                        }
                    }

                    // Stops once every feedback has been placed, so later groups add no
                    // separators.
                    if (restOfFeedbacks.Count == 0) {
                        break;
                    }
                }

                listControl.AddSeparatorItem();

                if (restOfFeedbacks.Count == 0) {
                    break;
                }
            }

            // Feedbacks named in no group are appended in registry order after the last group.
            for (int i = 0; i < restOfFeedbacks.Count; ++i) {
                FeedbackClass feedback = restOfFeedbacks[i];
                string name = GetFeedbackUserFriendlyName(feedback);

                if (!feedbackItems.TryGetValue(feedback.Name, out CustomItem customItem)) {
                    customItem = new CustomItem {
                        data = Item.SpecificFeedback(feedback.Name).Shown.WithText(name)
                    };

                    feedbackItems.Add(feedback.Name, customItem);

                } else {
                    if (customItem.data.text == null) {
                        customItem.data = customItem.data.WithText(name);
                    }

                    if (selectedItem == customItem) {
                        listControl.Title = customItem.data.text;
                        isFeedbackInList = true;
                    }
                }

                customItem.label = listControl.AddItem(customItem.data.text, feedback.Description, customItem);
                customItem.label.Visible = !customItem.data.hidden;

                if (!FeedbackCanBeSelected(feedback.Name, difficultyLevel)) {
                    customItem.label.Active = false;
                    customItem.label.AcceptsUserInput = false;
                }
            }
        }

        listControl.AddSeparatorItem();

        if (customItems != null) {
            // Every stored custom entry is listed, whatever the filters; a null text becomes an
            // empty label and an empty title.
            List<CustomItem> customItemsList = new List<CustomItem>(customItems.Values);

            for (int i = 0; i < customItemsList.Count; ++i) {
                customItemsList[i].label = listControl.AddItem(customItemsList[i].data.text ?? "", "", customItemsList[i]);
                customItemsList[i].label.Visible = !customItemsList[i].data.hidden;

                if (selectedItem == customItemsList[i]) {
                    listControl.Title = customItemsList[i].data.text ?? "";
                }
            }
        }

        // The selected specific feedback did not pass the filters, so the selection falls back and
        // the change is queued for Render.
        if (!isFeedbackInList) {
            HandleInvalidItemSelection();
        }

        // Stored values are copied onto the new control; values never set leave the control's own
        // defaults, except scrollable, which defaults to true.
        listControl.DropdownListScrollable = dropdownListScrollable ?? true;

        if (buttonFontSize != null) {
            listControl.ButtonFontSize = buttonFontSize.GetValueOrDefault();
        }

        if (dropdownListFontSize != null) {
            listControl.DropdownListFontSize = dropdownListFontSize.GetValueOrDefault();
        }

        if (position != null) {
            listControl.Position = position.GetValueOrDefault();
        }

        if (frame != null) {
            listControl.Frame = frame.GetValueOrDefault();
        }

        if (visible != null) {
            listControl.Visible = visible.GetValueOrDefault();
        }

        if (enabled != null) {
            listControl.Enabled = enabled.GetValueOrDefault();
        }

        if (autoFitsByHeight != null) {
            listControl.AutoFitsByHeight = autoFitsByHeight.GetValueOrDefault();
        }

        if (autoFitsByWidth != null) {
            listControl.AutoFitsByWidth = autoFitsByWidth.GetValueOrDefault();
        }

        if (showDescriptions != null) {
            listControl.ShowDescriptions = showDescriptions.GetValueOrDefault();
        }
    }

    /// <summary>
    /// Moves the selection off an entry that is missing or unselectable: no-selection if visible,
    /// else any-feedback if visible, else the first selectable feedback, else the forced-visible
    /// no-selection entry. Uses listControl and the fixed labels, so it needs a built list; the
    /// choice is queued for the next Render.
    /// </summary>
    private void HandleInvalidItemSelection() {
        if (!noSelectionItem.data.hidden) {
            selectedItem = noSelectionItem;
            listControl.Title = noSelectionItem.data.text;

        } else if (!anyFeedbackItem.data.hidden) {
            noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
            selectedItem = anyFeedbackItem;
            listControl.Title = anyFeedbackItem.data.text;

        } else {
            var firstSelectableFeedbackItem = FirstSelectableFeedbackItem;

            if (firstSelectableFeedbackItem == null) {
                noSelectionItem.label.Visible = true;
                selectedItem = noSelectionItem;
                listControl.Title = noSelectionItem.data.text;

            } else {
                noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
                selectedItem = firstSelectableFeedbackItem;
                listControl.Title = firstSelectableFeedbackItem.data.text;
            }
        }

        nextRenderResult = selectedItem.data;
    }

    /// <summary>
    /// Draws the control and returns a result only when something changed; a user pick takes
    /// precedence over a queued change, and each queued change is returned once.
    /// </summary>
    public RenderResult? Render() {
        if (!IsReady) {
            return null;
        }

        // A pick counts only when the active item's payload is one of this menu's CustomItem
        // records.
        if (listControl.Render().AsActiveItem() is CustomItem item) {
            // Restores the no-selection label to its own hidden flag after any forced show,
            // because the user has now chosen a real entry.
            noSelectionItem.label.Visible = !noSelectionItem.data.hidden;
            selectedItem = item;
            nextRenderResult = null;
            listControl.Title = selectedItem.data.text ?? "";

            return new RenderResult() { userAction = true, selectedItem = selectedItem.data };

        } else if (nextRenderResult != null) {
            Item result = nextRenderResult.GetValueOrDefault();
            nextRenderResult = null;

            // Hands out the change the menu made itself and clears it, so it is reported once.
            return new RenderResult() { userAction = false, selectedItem = result };
        }

        // Null means no user pick and nothing queued, and also no built list.
        return null;
    }

    /// <summary>
    /// Checks the same feedbacks RequestStatistics asked about (statistical and trainable) with the
    /// same duration-total parameter; the first incomplete result makes the build wait.
    /// </summary>
    private bool AllStatisticResponsesReturned() {
        StatisticParameter statisticParameter = new StatisticParameter(StatisticType.Duration, StatisticMethod.Total);

        for (int i = 0; i < feedbackClassRegistry.FeedbackClassCount; ++i) {
            FeedbackClass feedback = feedbackClassRegistry.GetFeedbackClassAt(i);

            if (feedback.IsStatistical && FeedbackCanBeTrained(feedback)) {
                var requestResult = statisticProvider.GetStatistic(
                        new TrainingCategoryFilteringParameters { SessionFeedback = feedback.Name },
                        statisticParameter
                );

                if (!requestResult.IsComplete) {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Checks if given feedback will be shown by a feedback menu, configured with the given parameters.
    /// </summary>
    /// <param name="feedbackClassRegistry">The feedback class registry.</param>
    /// <param name="activationManager">The feedback activation manager.</param>
    /// <param name="feedback">The name of the feedback to be checked.</param>
    /// <param name="feedbackFilterFlags">The flags to be used as feedback filters.</param>
    /// <returns>
    /// True if given feedback will be shown by the menu, false otherwise.
    /// </returns>
    /// <seealso cref="FeedbackFilterFlag"/>
    public static bool WillShowFeedback(
            IFeedbackClassRegistry feedbackClassRegistry,
            IFeedbackActivationManager activationManager,
            IDeviceManager deviceManager,
            string feedback,
            FeedbackFilterFlag feedbackFilterFlags = FeedbackFilterFlag.AllFeedbacks
    ) {
        // Public check with no ignore list and no sensor recording; a null registry or a name the
        // registry does not know gives false.
        if (feedbackClassRegistry == null) {
            return false;
        }

        FeedbackClass feedbackClass = feedbackClassRegistry.FindFeedbackClass(feedback);

        if (feedbackClass == null) {
            return false;
        }

        return WillShowFeedback(activationManager, deviceManager, feedbackClass, null, null, feedbackFilterFlags);
    }

    /// <summary>
    /// Looks the name up in the registry; an unknown name gives false.
    /// </summary>
    public static bool FeedbackUsesSensor(IFeedbackClassRegistry feedbackClassRegistry, string feedback, DeviceSensorType sensorType) {
        FeedbackClass feedbackClass = feedbackClassRegistry.FindFeedbackClass(feedback);

        if (feedbackClass == null) {
            return false;
        }

        return FeedbackUsesSensor(feedbackClass, sensorType);
    }

    /// <summary>
    /// True as soon as any channel of the feedback lists the sensor type.
    /// </summary>
    public static bool FeedbackUsesSensor(FeedbackClass feedback, DeviceSensorType sensorType) {
        for (int i = 0; i < feedback.ChannelNumbers.Count; ++i) {
            if (feedback.ChannelSensorTypes(feedback.ChannelNumbers[i]).Contains(sensorType)) {
                return true;
            }
        }

        return false;
    }

    public bool IgnoreIncompatibleFeedbacks {
        get => ignoreIncompatibleFeedbacks;
        set {
            if (ignoreIncompatibleFeedbacks != value) {
                ignoreIncompatibleFeedbacks = value;

                // A reset is needed only when a device manager exists, since without one
                // WillShowFeedback skips the device check whatever the flag.
                if (deviceManager != null) {
                    Reset();
                }
            }
        }
    }

	public bool ShowStatisticalFeedbacksOnly {
		get => showStatisticalFeedbacksOnly;
		set {
			if (showStatisticalFeedbacksOnly != value) {
				showStatisticalFeedbacksOnly = value;

				// Rebuild clears the NonStatisticalFeedbacks flag when this is true.
				Reset();
			}
		}
	}
	
	public IDeviceManager DeviceManager {
		get => deviceManager;
		set {
			if (deviceManager != value) {
				deviceManager = value;

				// Changing the manager affects the listing only when the device check is on, that
				// is when incompatible feedbacks are not ignored.
				if (!ignoreIncompatibleFeedbacks) {
	                Reset();
                }
			}
		}
	}

    /// <summary>
    /// Merges each channel's sensor types into one set per channel; channels with no types add no
    /// key. Example: one feedback listing type X on channel 1 and another listing X and Y on
    /// channel 1 leave channel 1 mapped to {X, Y}.
    /// </summary>
    private static void AddFeedbackChannelSensorTypes(ref Dictionary<OneBasedFeedbackChannelNumber, ICollection<DeviceSensorType>> coll, FeedbackClass feedback) {
        for (int i = 0; i < feedback.ChannelNumbers.Count; ++i) {
            OneBasedFeedbackChannelNumber channelNumber = feedback.ChannelNumbers[i];
            var feedbackChannelSensorSet = feedback.ChannelSensorTypes(channelNumber);

            if (feedbackChannelSensorSet.Count != 0) {
                ICollection<DeviceSensorType> allSensorTypes = null;

                if (coll == null) {
                    coll = new Dictionary<OneBasedFeedbackChannelNumber, ICollection<DeviceSensorType>>();
                } else {
                    coll.TryGetValue(channelNumber, out allSensorTypes);
                }

                // Created on first use of a channel so later feedbacks add to the same set.
                if (allSensorTypes == null) {
                    allSensorTypes = new HashSet<DeviceSensorType>();
                    coll[channelNumber] = allSensorTypes;
                }

                foreach (var sensorType in feedbackChannelSensorSet) {
                    allSensorTypes.Add(sensorType);
                }
            }
        }
    }

    private static bool WillShowFeedback(
            IFeedbackActivationManager activationManager,
            IDeviceManager deviceManager,
            FeedbackClass feedback,
            Dictionary<OneBasedFeedbackChannelNumber, ICollection<DeviceSensorType>> feedbackChannelSensorTypes = null,
            ICollection<string> ignoredFeedbacks = null,
            FeedbackFilterFlag feedbackFilterFlags = FeedbackFilterFlag.AllFeedbacks
    ) {
        // Checks run in order: actual, activation manager present, ignore list and activity,
        // statistical and trainable filter, then the device check. Sensor types are also recorded
        // on some rejecting paths, so sensor queries see active feedbacks hidden by filters.
        if (!feedback.IsActual) {
            return false;
        }

        if (activationManager == null) {
            return false;
        }

        // An ignored feedback is never shown, but if it is active its sensor types are still
        // recorded.
        if (ignoredFeedbacks != null) {
            if (!ignoredFeedbacks.Contains(feedback.Name)) {
                if (!activationManager.IsFeedbackClassActive(feedback.Name)) {
                    return false;
                }
            } else {
                if (feedbackChannelSensorTypes != null && activationManager.IsFeedbackClassActive(feedback.Name)) {
                    AddFeedbackChannelSensorTypes(ref feedbackChannelSensorTypes, feedback);
                }

                return false;
            }
        } else {
            if (!activationManager.IsFeedbackClassActive(feedback.Name)) {
                return false;
            }
        }

        // Example: a non-statistical feedback with NonStatisticalFeedbacks cleared, or a feedback
        // named BVP or Respiration with any flags, is rejected here after its sensor types are
        // recorded.
        if ((!feedback.IsStatistical && (feedbackFilterFlags & FeedbackFilterFlag.NonStatisticalFeedbacks) == 0)
                || !FeedbackCanBeTrained(feedback)) {
            if (feedbackChannelSensorTypes != null) {
                AddFeedbackChannelSensorTypes(ref feedbackChannelSensorTypes, feedback);
            }

            return false;
        }
        
        // With IncompatibleFeedbacks set, or with no device manager, the device check is skipped
        // and the feedback is shown.
        if ((feedbackFilterFlags & FeedbackFilterFlag.IncompatibleFeedbacks) != 0 || deviceManager == null) {
            if (feedbackChannelSensorTypes != null) {
                AddFeedbackChannelSensorTypes(ref feedbackChannelSensorTypes, feedback);
            }

            return true;
        }

        // When the named device exists and the feedback uses an EMG sensor, it is hidden if the
        // heart-rate source option for either user reads the ECG electrode value; no sensor types
        // are recorded on this path.
        if (deviceManager.DeviceExists("GP8") && FeedbackUsesSensor(feedback, DeviceSensorType.EMG)) {
            var defaultGP8HROptions = new GP8HRSourceOptions(true, false);
            var defaultGP8User2HROptions = new GP8User2HRSourceOptions(true, false);

            bool isECGOptionSelected = defaultGP8HROptions.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes" ||
                                            defaultGP8User2HROptions.GetCurrentOptionValue(GP8HRSourceOptions.Options.GP8HRSource.ToString()) == "ECG - GP8 Electrodes";

            if (isECGOptionSelected) {
                return false;
            }
        }

        if (feedbackChannelSensorTypes != null) {
            AddFeedbackChannelSensorTypes(ref feedbackChannelSensorTypes, feedback);
        }

        return true;
    }

    /// <summary>
    /// Each bit names a category that is allowed; a cleared bit filters that category out, and
    /// AllFeedbacks sets every bit.
    /// </summary>
    [Flags]
    public enum FeedbackFilterFlag {
        IncompatibleFeedbacks = 1 << 0,
        NonStatisticalFeedbacks = 1 << 1,
        AllFeedbacks = ~0
    };

    private static IList<FeedbackClass> CollectFeedbacks(
            IFeedbackClassRegistry feedbackClassRegistry,
            IFeedbackActivationManager activationManager,
            IDeviceManager deviceManager,
            ISessionStatisticProvider statisticProvider,
            bool ignoreNeverTrainedFeedbacks,
            Dictionary<OneBasedFeedbackChannelNumber, ICollection<DeviceSensorType>> feedbackChannelSensorTypes = null,
            ICollection<string> ignoredFeedbacks = null,
            FeedbackFilterFlag feedbackFilterFlags = FeedbackFilterFlag.AllFeedbacks
    ) {
        List<FeedbackClass> feedbackCollection = new List<FeedbackClass>();

        // Without the never-trained filter, every registry feedback that WillShowFeedback accepts
        // is listed in registry order.
        if (!ignoreNeverTrainedFeedbacks) {
            for (int i = 0; i < feedbackClassRegistry.FeedbackClassCount; ++i) {
                FeedbackClass feedback = feedbackClassRegistry.GetFeedbackClassAt(i);

                if (WillShowFeedback(activationManager, deviceManager, feedback, feedbackChannelSensorTypes, ignoredFeedbacks, feedbackFilterFlags)) {
                    feedbackCollection.Add(feedback);
                }
            }

            return feedbackCollection;
        }

        // Otherwise a feedback needs a completed duration-total statistic with at least one sample
        // before the usual checks run.
        StatisticParameter statisticParameter = new StatisticParameter(StatisticType.Duration, StatisticMethod.Total);

        for (int i = 0; i < feedbackClassRegistry.FeedbackClassCount; ++i) {
            FeedbackClass feedback = feedbackClassRegistry.GetFeedbackClassAt(i);
            var requestResult = statisticProvider.GetStatistic(new TrainingCategoryFilteringParameters { SessionFeedback = feedback.Name }, statisticParameter);

            if (requestResult.IsComplete && ((Statistic) requestResult).Data.SampleCount > 0) {
                if (WillShowFeedback(activationManager, deviceManager, feedback, feedbackChannelSensorTypes, ignoredFeedbacks, feedbackFilterFlags)) {
                    feedbackCollection.Add(feedback);
                }
            }
        }

        // When no feedback has training data, the registry's default feedback is offered alone if
        // it passes the checks, so the menu is not left empty.
        if (feedbackCollection.Count == 0 && feedbackClassRegistry.DefaultFeedbackClass != null) {
            if (WillShowFeedback(activationManager, deviceManager, feedbackClassRegistry.DefaultFeedbackClass, feedbackChannelSensorTypes, ignoredFeedbacks, feedbackFilterFlags)) {
                feedbackCollection.Add(feedbackClassRegistry.DefaultFeedbackClass);
            }
        }

        return feedbackCollection;
    }

    /// <summary>
    /// Finds a given feedback.
    /// </summary>
    /// <param name="feedback">The feedback name.</param>
    /// <returns>
    /// A <see cref="FeedbackClass"/> if it was found in this menu, null otherwise.
    /// </returns>
    private FeedbackClass FindFeedback(string feedback) {
        // Searches only the feedbacks listed in the last build. A match blocked at the current
        // difficulty stops the search and gives null.
        if (feedbackClassCollection == null) {
            return null;
        }

        for (int i = 0; i < feedbackClassCollection.Count; ++i) {
            FeedbackClass feedbackFromCollection = feedbackClassCollection[i];

            if (feedbackFromCollection.Name == feedback) {
                if (!FeedbackCanBeSelected(feedback, difficultyLevel)) {
                    break;
                }
                return feedbackFromCollection;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds a given feedback.
    /// </summary>
    /// <param name="feedback">The <see cref="FeedbackClass"/> to find.</param>
    /// <returns>
    /// A <see cref="FeedbackClass"/> if it was found in this menu, null otherwise.
    /// </returns>
    private FeedbackClass FindFeedback(FeedbackClass feedback) {
        // Matches by reference or by name; the difficulty rule applies as in the name overload.
        if (feedbackClassCollection == null) {
            return null;
        }

        for (int i = 0; i < feedbackClassCollection.Count; ++i) {
            FeedbackClass feedbackFromCollection = feedbackClassCollection[i];

            if (feedbackFromCollection == feedback || feedbackFromCollection.Name == feedback.Name) {
                if (!FeedbackCanBeSelected(feedback.Name, difficultyLevel)) {
                    break;
                }
                return feedbackFromCollection;
            }
        }

        return null;
    }

    /// <summary>
    /// First stored feedback entry, in dictionary enumeration order, whose label exists and is
    /// visible and which is allowed at the current difficulty. It relies on labels, so it finds
    /// nothing before a build.
    /// </summary>
    private CustomItem FirstSelectableFeedbackItem {
        get {
            if (feedbackItems == null) {
                return null;
            }

            foreach (CustomItem customItem in feedbackItems.Values) {
                if (customItem.label != null && customItem.label.Visible && FeedbackCanBeSelected(customItem.data.AsSpecificFeedback(), difficultyLevel)) {
                    return customItem;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Checks if this menu contains the given feedback.
    /// </summary>
    /// <param name="feedback">Feedback name.</param>
    /// <returns>True if this menu contains the given feedback.</returns>
    public bool Contains(string feedback) {
        // Reading IsReady may build the list first; the answer covers listed feedbacks that are
        // allowed at the current difficulty.
        if (!IsReady) {
            return false;
        }

        return FindFeedback(feedback) != null;
    }

    public Vector2 GetSizeThatFits(Vector2 size) {
        if (!IsReady) {
            return Vector2.zero;
        }

        return listControl.GetSizeThatFits(size);
    }

    /// <summary>
    /// Layout properties share one pattern: read from the control when it exists, else the stored
    /// value, else a default. Writes go to the control if present and are always stored so a
    /// rebuild reapplies them. Reading IsReady in either accessor may build the list.
    /// </summary>
    public int ButtonFontSize {
        get {
            if (IsReady) {
                return listControl.ButtonFontSize;
            } else if (buttonFontSize != null) {
                return buttonFontSize.GetValueOrDefault();
            }

            return 0;
        }
        set {
            if (IsReady) {
                listControl.ButtonFontSize = value;
            }

            buttonFontSize = value;
        }
    }

    /// <summary>
    /// Read from the control only; zero before a build.
    /// </summary>
    public int ButtonBaseline {
        get {
            if (!IsReady) {
                return 0;
            }

            return listControl.Baseline;
        }
    }

    public int DropdownListFontSize {
        get {
            if (IsReady) {
                return listControl.DropdownListFontSize;
            }

            if (dropdownListFontSize != null) {
                return dropdownListFontSize.GetValueOrDefault();
            }

            return 0;
        }
        set {
            if (IsReady) {
                listControl.DropdownListFontSize = value;
            }

            dropdownListFontSize = value;
        }
    }

    public Vector2 Position {
        get {
            if (IsReady) {
                return listControl.Position;
            } else if (position != null) {
                return position.GetValueOrDefault();
            }

            return Vector2.zero;
        }
        set {
            if (IsReady) {
                listControl.Position = value;
            }

            position = value;
        }
    }

    public PushButton.BackgroundType Background {
        get {
            if (IsReady) {
                return listControl.Background;
            } else if (background != null) {
                return background.GetValueOrDefault();
            }

            // Black is returned only when nothing was set and no list exists; Rebuild itself uses
            // the enum default.
            return PushButton.BackgroundType.Black;
        }
        set {
            if (IsReady) {
                listControl.Background = value;
            }

            background = value;
        }
    }

    public Rect Bounds {
        get {
            if (!IsReady) {
                return new Rect();
            }

            return listControl.Bounds;
        }
    }

    public Rect Frame {
        get {
            if (IsReady) {
                return listControl.Frame;
            } else if (frame != null) {
                return frame.GetValueOrDefault();
            }

            return new Rect();
        }
        set {
            if (IsReady) {
                listControl.Frame = value;
            }

            frame = value;
        }
    }

    public bool Visible {
        get {
            if (IsReady) {
                return listControl.Visible;
            } else {
                // Before any value is set, Visible and both auto-fit flags read false, while
                // Enabled, scrollable, input and descriptions read true.
                return visible != null && visible.GetValueOrDefault();
            }
        }
        set {
            if (IsReady) {
                listControl.Visible = value;
            }

            visible = value;
        }
    }

    public bool Enabled {
        get {
            if (IsReady) {
                return listControl.Enabled;
            } else {
                return enabled == null || enabled.GetValueOrDefault();
            }
        }
        set {
            if (IsReady) {
                listControl.Enabled = value;
            }

            enabled = value;
        }
    }

    public bool DropdownListVisible {
        get {
            if (!IsReady) {
                return false;
            }

            return listControl.DropdownListVisible;
        }
    }

    public bool DropdownListScrollable {
        get {
            if (IsReady) {
                return listControl.DropdownListScrollable;
            } else {
                return dropdownListScrollable == null || dropdownListScrollable.GetValueOrDefault();
            }
        }
        set {
            if (IsReady) {
                listControl.DropdownListScrollable = value;
            }

            dropdownListScrollable = value;
        }
    }

    public bool AcceptsUserInput {
        get {
            if (IsReady) {
                return listControl.AcceptsUserInput;
            } else {
                return acceptsUserInput == null || acceptsUserInput.GetValueOrDefault();
            }
        }
        set {
            // With exactly one visible entry the control is kept non-interactive, matching
            // ItemCount; the value is still stored and ItemCount reapplies it once the count
            // differs from one.
            if (IsReady && ItemCount != 1) {
                listControl.AcceptsUserInput = value;
            }

            acceptsUserInput = value;
        }
    }

    public bool AutoFitsByHeight {
        get {
            if (IsReady) {
                return listControl.AutoFitsByHeight;
            } else {
                return autoFitsByHeight != null && autoFitsByHeight.GetValueOrDefault();
            }
        }
        set {
            if (IsReady) {
                listControl.AutoFitsByHeight = value;
            }

            autoFitsByHeight = value;
        }
    }

    public bool AutoFitsByWidth {
        get {
            if (IsReady) {
                return listControl.AutoFitsByWidth;
            } else {
                return autoFitsByWidth != null && autoFitsByWidth.GetValueOrDefault();
            }
        }
        set {
            if (IsReady) {
                listControl.AutoFitsByWidth = value;
            }

            autoFitsByWidth = value;
        }
    }

    /// <summary>
    /// Immutable value describing one menu entry; Shown, Hidden and WithText return modified
    /// copies. For specific feedbacks customId holds a name or a FeedbackClass, for custom entries
    /// the caller's id.
    /// </summary>
    public struct Item {
        public enum Type {
            NoSelection,
            AnyFeedback,
            SpecificFeedback,
            Custom
        };

        public readonly Type type;
        public readonly string text;
        private readonly object customId;
        public readonly bool hidden;

        /// <summary>
        /// Default texts for the fixed entries; these templates are visible, and the menu keeps
        /// hidden copies of them.
        /// </summary>
        public static readonly Item NoSelection = new Item(Type.NoSelection, "-", null, false);
        public static readonly Item AnyFeedback = new Item(Type.AnyFeedback, "Any feedback", null, false);

        private Item(Type type, string text, object customId, bool hidden) {
            this.type = type;
            this.text = text;
            this.customId = customId;
            this.hidden = hidden;
        }

        private Item(Item other, bool hidden) {
            type = other.type;
            text = other.text;
            customId = other.customId;
            this.hidden = hidden;
        }

        private Item(Item other, string text) {
            type = other.type;
            this.text = text;
            customId = other.customId;
            hidden = other.hidden;
        }

        /// <summary>
        /// Copies keep type, text and id; only the changed field differs.
        /// </summary>
        public Item Shown => new Item(this, false);

        public Item Hidden => new Item(this, true);

        public Item WithText(string text) => new Item(this, text);

        /// <summary>
        /// Text is null so that the build supplies the display name, while a stored text set later
        /// through SetItem takes precedence.
        /// </summary>
        public static Item SpecificFeedback(FeedbackClass feedback) => new Item(Type.SpecificFeedback, null, feedback, false);

        public static Item SpecificFeedback(string feedback) => new Item(Type.SpecificFeedback, null, feedback, false);

        public static Item Custom(object id) => new Item(Type.Custom, null, id, false);

        public string AsSpecificFeedback() {
            if (type != Type.SpecificFeedback) {
                return null;
            }

            if (customId is string name) {
                return name;
            }

            // Any non-string id is cast to FeedbackClass.
            return ((FeedbackClass) customId).Name;
        }

        /// <summary>
        /// Resolves against the feedbacks listed in the given menu, so it gives null before a build
        /// or when the feedback is blocked at the menu's difficulty.
        /// </summary>
        public FeedbackClass AsSpecificFeedback(FeedbackMenu menu) {
            if (type != Type.SpecificFeedback) {
                return null;
            }

            if (customId is string name) {
                return menu.FindFeedback(name);
            }

            return menu.FindFeedback((FeedbackClass) customId);
        }

        /// <summary>
        /// If this instance represents a custom item, returns the associated id.
        /// Otherwise, returns the default value of type T.
        /// </summary>
        /// <typeparam name="T">Id type.</typeparam>
        /// <returns>Associated id, or null if the item is not custom.</returns>
        public T AsCustom<T>() {
            // The cast fails at run time when the stored id is not a T; for items that are not
            // custom, T's default is returned.
            return type == Type.Custom ? (T) customId : default;
        }
    }

    /// <summary>
    /// userAction is true for a pick in the dropdown and false for a change the menu made itself;
    /// selectedItem is the entry's stored data.
    /// </summary>
    public struct RenderResult {
        public bool userAction;
        public Item selectedItem;
    }

    /// <summary>
    /// Mutable pairing of an entry's state with its label in the current control; label is null
    /// while the entry is not in the list.
    /// </summary>
    private class CustomItem {
        public Item data;
        public DropdownList.Item label;
    }

    /// <summary>
    /// Drops the control and every stored feedback and custom entry, so their hidden flags and
    /// texts are lost, while the fixed entries keep their data. selectedItem itself stays; only its
    /// label is cleared.
    /// </summary>
    private void Reset() {
        listControl = null;
        feedbackClassCollection = null;
        feedbackChannelSensorTypes = null;
        feedbackItems = null;
        customItems = null;
        selectedItem.label = null;
        noSelectionItem.label = null;
        anyFeedbackItem.label = null;
        visibleItemCount = 0;
        visibleItemCountNeedsCalculating = true;
        nextRenderResult = null;
    }

    /// <summary>
    /// Gets a value indicating whether this menu is empty, i.e. has no visible items.
    /// </summary>
    public bool IsEmpty => ItemCount == 0;

    /// <summary>
    /// Gets the item count of this menu.
    /// </summary>
    public int ItemCount {
        // Counts list items whose Visible is true, recalculated only after a change. With exactly
        // one visible item the dropdown is disabled and input turned off; otherwise a stored input
        // setting is reapplied.
        get {
            if (!IsReady) {
                return 0;
            }

            if (visibleItemCountNeedsCalculating) {
                visibleItemCountNeedsCalculating = false;

                visibleItemCount = 0;

                for (int i = 0; i < listControl.ListItemCount; ++i) {
                    if (listControl.GetListItemAt(i).Visible) {
                        visibleItemCount += 1;
                    }
                }

                if (visibleItemCount == 1) {
                    listControl.CanShowDropdownList = false;
                    listControl.AcceptsUserInput = false;
                } else if (acceptsUserInput != null) {
                    listControl.AcceptsUserInput = acceptsUserInput.GetValueOrDefault();
                }
            }

            return visibleItemCount;
        }
    }

    /// <summary>
    /// Gets the currently selected item.
    /// </summary>
    public Item SelectedItem => selectedItem.data;

    /// <summary>
    /// Two feedback names are treated as untrainable: no statistics are requested for them and
    /// WillShowFeedback never lists them.
    /// </summary>
    private static bool FeedbackCanBeTrained(FeedbackClass feedbackClass) {
        return feedbackClass.Name != "BVP" && feedbackClass.Name != "Respiration";
    }

    /// <summary>
    /// Requests statistics about the amount of training hours for all statistical feedbacks.
    /// The results of these requests will be queued and results will be compared in the next Rebuild call.
    /// </summary>
    private void RequestStatistics() {
        // One request per statistical, trainable feedback, using the same duration-total parameter
        // that AllStatisticResponsesReturned and CollectFeedbacks query.
        var statisticParameters = new StatisticParameter[] { new StatisticParameter(StatisticType.Duration, StatisticMethod.Total) };

        for (int i = 0; i < feedbackClassRegistry.FeedbackClassCount; ++i) {
            FeedbackClass feedback = feedbackClassRegistry.GetFeedbackClassAt(i);

            if (feedback.IsStatistical && FeedbackCanBeTrained(feedback)) {
                statisticProvider.RequestStatistics(new TrainingCategoryFilteringParameters { SessionFeedback = feedback.Name }, statisticParameters);
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this menu shows a description text for each feedback.
    /// </summary>
    public bool ShowDescriptions {
        get {
            if (IsReady) {
                return listControl.ShowDescriptions;
            } else {
                return showDescriptions == null || showDescriptions.GetValueOrDefault();
            }
        }
        set {
            if (IsReady) {
                listControl.ShowDescriptions = value;
            }

            showDescriptions = value;
        }
    }

    public IEnumerable<IEnumerable<string>> GroupOrdering {
        get => groupOrdering;
        set {
            // Compared by reference, so changing the contents of the same sequence does not
            // trigger a rebuild.
            if (groupOrdering != value) {
                groupOrdering = value;

                Reset();
            }
        }
    }

    private string GetFeedbackUserFriendlyName(FeedbackClass feedback) {
        // While the active user is using coherence, the same four names that FeedbackCanBeSelected
        // blocks get a suffix to their display name.
        if (ActiveUser.instance != null && ActiveUser.instance.IsUsingCoherence()) {
            if (feedback.Name == "Valence" || feedback.Name == "HRVAutoRanged" || feedback.Name == "HRVRaw" || feedback.Name == "HRHFOverOther") {
                return feedback.UserFriendlyName + " (requires smoothness)";
            }
        }

        // Only this feedback, when it has this exact display name, gets the abbreviation added;
        // every other name is returned as is.
        if (feedback.Name == "HRV" && feedback.UserFriendlyName == "Heart Rate Smoothness") {
            return "Heart Rate Smoothness (HRV)";
        }

        return feedback.UserFriendlyName;
    }

    public ActiveUser.DifficultyLevel DifficultyLevel {
        get => difficultyLevel;

        set {
            if (difficultyLevel != value) {
                difficultyLevel = value;

                // Before any entries exist there is nothing to update, and the new level applies
                // at the next build.
                if (feedbackItems == null) {
                    return;
                }

                List<CustomItem> feedbackItemsList = new List<CustomItem>(feedbackItems.Values);

                // Updates labels in place without rebuilding, enabling or disabling each listed
                // feedback, and moves the selection off a selected entry that has just become
                // blocked.
                for (int i = 0; i < feedbackItemsList.Count; ++i) {
                    if (feedbackItemsList[i].label != null) {
                        bool itemSelectable = FeedbackCanBeSelected(feedbackItemsList[i].data.AsSpecificFeedback(), difficultyLevel);
                        feedbackItemsList[i].label.Active = itemSelectable;
                        feedbackItemsList[i].label.AcceptsUserInput = itemSelectable;

                        if (!itemSelectable && selectedItem == feedbackItemsList[i]) {
                            HandleInvalidItemSelection();
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Check if the given feedback is incompatible with the current DifficultyLevel
    /// </summary>
    public static bool FeedbackCanBeSelected(string feedback, ActiveUser.DifficultyLevel difficultyLevel) {
        // At levels other than coherence every feedback is allowed. At coherence levels four names
        // are blocked; a null name is allowed. Example: Valence at a coherence level gives false,
        // while HRV gives true.
        if (!ActiveUser.IsCoherence(difficultyLevel)) {
            return true;
        }

        if (feedback == "Valence" || feedback == "HRVAutoRanged" || feedback == "HRVRaw" || feedback == "HRHFOverOther") {
            return false;
        }

        return true;
    }
}
