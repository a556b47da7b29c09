/*
 * Provides the helper types that SVClient nests for session review, training categories, server
 * requests, session playback, subscriptions, devices and feedback classes. A sub-session review
 * marks measurements it lacks as pending, asks SVClient for them in runs of consecutive
 * sub-session indexes, and releases waiting result sets once the data is in. Request objects take
 * the server's reply as a string through their Data setter, parse it into a typed Result and set
 * Status. The playback control mirrors the server's playback with a local stopwatch, a pause flag
 * and per-type pause request counters read from XML attributes. Position changes are queued as
 * flags and raised only when FireEvents is called. Handles and config structs call back into
 * SVClient.instance, so that static must be set before they are used.
 */
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Xml;
using TeldeTix;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Collections;
using TeldeTix.Input;
using TeldeTix.Diagnostics;
using TeldeTix.Activation;
using TeldeTix.SessionPlayback;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Session;
using TeldeTix.SessionStatistics;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager, ISessionStatisticProvider, ILinkPropertyProvider<UtilLinkProperty>, IKeyboardMonitor, IProductActivationManager, IFeedbackActivationManager, IBreathPacer, IDeviceManager, IFeedbackClassRegistry, IDisplayControlSignalsReceiver, ILinkPropertyProvider<FeedbackLinkProperty>, ILinkPropertyProvider<GenericLinkProperty>, IMeasurementRegistry, IServerDisplayManager, ISessionManager
{
    #region Supplemental classes
    partial class AdvancedMutableSubSessionReview : MutableSubSessionReview
    {
        #region Nested types
        /// <summary>
        /// A result set that carries which measurement or sub-session it asks for and, through
        /// Flags, how the request is keyed; CanAdvance and CheckPendingResultSets pick their branch
        /// from Flags.
        /// </summary>
        public class AdvancedMutableResultSet : MutableResultSet
        {
            #region Auxiliary nested types
            /// <summary>
            /// Bits start at 1 &lt;&lt; 1, so BySubSessionName is 2 and ByMeasurement is 4; the
            /// value 1 is not a member, and Any, being 0, cannot be found by a bit test and is
            /// compared by equality.
            /// </summary>
            [Flags]
            public enum RequestFlags
            {
                Any = 0,

                BySubSessionName = 1 << 1,
                ByMeasurement = 1 << 2,

                /// <summary>
                /// All is 2 | 4 = 6. Because All also contains each single bit, the callers test it
                /// by equality before the single-bit tests; otherwise an All request would fall
                /// into the BySubSessionName branch.
                /// </summary>
                All = BySubSessionName | ByMeasurement
            }
            #endregion Auxiliary nested types

            #region Instance (Runtime)
            #region Instance methods
            public AdvancedMutableResultSet()
                : base()
            {
            }
            #endregion Instance methods

            #region Instance properties
            public int MeasurementIndex
            {
                get
                {
                    return this.measurementIndex;
                }
                set
                {
                    this.measurementIndex = value;
                }
            }

            public int SubSessionIndex
            {
                get
                {
                    return this.subSessionIndex;
                }
                set
                {
                    this.subSessionIndex = value;
                }
            }

            /// <summary>
            /// Read by CanAdvance and CheckPendingResultSets to choose between name-based and
            /// measurement-based handling.
            /// </summary>
            public RequestFlags Flags
            {
                get
                {
                    return this.requestFlags;
                }
                set
                {
                    this.requestFlags = value;
                }
            }

            public bool Initialized
            {
                get
                {
                    return this.initialized;
                }

                set
                {
                    this.initialized = value;
                }
            }
            #endregion Instance properties

            #region Instance fields
            protected int measurementIndex;

            protected RequestFlags requestFlags;

            protected bool initialized;
            #endregion Instance fields
            #endregion Instance
        }

        /// <summary>
        /// States of the whole review. CheckPendingResultSets treats Complete specially and
        /// releases every waiting result set at once; any other state makes it check each one
        /// separately.
        /// </summary>
        public enum State
        {
            None = 0,
            PendingPartialCompletion = 1,
            PartiallyComplete = 2,
            PendingCompletion = 3,
            Complete = 4
        }
        #endregion Nested types

        #region Instance (Runtime)
        #region Instance methods
        /// <summary>
        /// Returns true only for an AdvancedMutableResultSet that is Ready, has ByMeasurement set
        /// without being All, and has a positive stored count for its MeasurementID. Trace for
        /// Flags = ByMeasurement (4): it is neither 0 nor 6; 4 | 2 = 6 ≠ 4, so the name branch is
        /// skipped; 4 | 4 = 4, so the counter is checked. Every other case returns false.
        /// </summary>
        public override bool CanAdvance(ResultSet resultSet)
        {
            bool result = false;
            if (resultSet is AdvancedMutableResultSet)
            {
                AdvancedMutableResultSet resultSetTyped = resultSet as AdvancedMutableResultSet;
                if (resultSetTyped.Ready)
                {
                    if (resultSetTyped.Flags == AdvancedMutableResultSet.RequestFlags.Any)
                    {
                        Debug.LogError("NOT IMPLEMENTED!");
                    }
                    else if (resultSetTyped.Flags == AdvancedMutableResultSet.RequestFlags.All)
                    {
                        Debug.LogError("NOT IMPLEMENTED!");
                    }
                    else if ((resultSetTyped.Flags | AdvancedMutableResultSet.RequestFlags.BySubSessionName) == resultSetTyped.Flags)
                    {
                        Debug.LogError("NOT IMPLEMENTED!");
                    }
                    else if ((resultSetTyped.Flags | AdvancedMutableResultSet.RequestFlags.ByMeasurement) == resultSetTyped.Flags)
                    {
                        int storedMeasurementCount = 0;
                        // A missing ID leaves storedMeasurementCount at 0 and result false; a
                        // stored count of 0 also gives false.
                        if (this.measurementCounters.TryGetValue(resultSetTyped.MeasurementID, out storedMeasurementCount))
                        {
                            result = storedMeasurementCount > 0;
                        }
                    }
                }
            }
            else
            {
                // A result set of any other type is logged and yields false instead of throwing.
                Debug.LogError("The resultset object passed to this method is not of proper type!");
            }
            return result;
        }

        /// <summary>
        /// Moves pending result sets to Ready and drops them from the list. Under Complete every
        /// one is released. Otherwise a ByMeasurement request is released once every expected
        /// sub-session is present and no started sub-session still waits on its measurement.
        /// </summary>
        public void CheckPendingResultSets()
        {
            // The count is cached and then adjusted by hand as items are removed inside the second
            // loop.
            int pendingResultSetCount = this.pendingResultSets.Count;
            if (this.state == State.Complete)
            {
                for (int pendingResultSetIndex = 0; pendingResultSetIndex < pendingResultSetCount; ++pendingResultSetIndex)
                {
                    this.pendingResultSets[pendingResultSetIndex].Ready = true;
                }
                // Clearing after the loop is safe here because every entry was already marked
                // Ready.
                this.pendingResultSets.Clear();
            }
            else
            {
                for (int pendingResultSetIndex = 0; pendingResultSetIndex < pendingResultSetCount; ++pendingResultSetIndex)
                {
                    AdvancedMutableResultSet pendingResultSet = this.pendingResultSets[pendingResultSetIndex];
                    bool isReady = false;
                    if (pendingResultSet.Flags == AdvancedMutableResultSet.RequestFlags.All)
                    {
                        Debug.LogError("NOT IMPLEMENTED!");
                    }
                    else if ((pendingResultSet.Flags | AdvancedMutableResultSet.RequestFlags.BySubSessionName) == pendingResultSet.Flags)
                    {
                        Debug.LogError("NOT IMPLEMENTED!");
                    }
                    else if ((pendingResultSet.Flags | AdvancedMutableResultSet.RequestFlags.ByMeasurement) == pendingResultSet.Flags)
                    {
                        // Nothing is released while fewer sub-sessions have arrived than
                        // SubSessionCount expects. Once enough have arrived, the request starts
                        // out ready and is held back only by a started sub-session.
                        if (this.ActualSubSessionCount >= this.SubSessionCount)
                        {
                            isReady = true;
                            for (int subSessionIndex = 0; subSessionIndex < this.subSessions.Length; ++subSessionIndex)
                            {
                                MutableSubSessionReview.MutableSubSession subSession = this.subSessions[subSessionIndex];
                                // Sub-sessions still in None or PendingPartialCompletion are
                                // skipped. Only later states can hold the request back, through a
                                // measurement still Pending or PendingExistent.
                                if (subSession.CurrentState != SubSessionReview.SubSession.State.None && subSession.CurrentState != SubSessionReview.SubSession.State.PendingPartialCompletion)
                                {
                                    MutableSubSessionReview.MutableSubSession.MutableMeasurement tempMeasurement = subSession[pendingResultSet.MeasurementID] as MutableSubSessionReview.MutableSubSession.MutableMeasurement;
                                    if (tempMeasurement.CurrentState == SubSessionReview.SubSession.Measurement.State.PendingExistent ||
                                        tempMeasurement.CurrentState == SubSessionReview.SubSession.Measurement.State.Pending)
                                    {
                                        isReady = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // After RemoveAt the next entry moves into the current slot, so index and
                    // count are both decremented. Example: [A, B, C] with A ready at index 0
                    // becomes [B, C], count 2, index −1, and the loop's ++ checks B at index 0.
                    if (isReady)
                    {
                        pendingResultSet.Ready = true;
                        this.pendingResultSets.RemoveAt(pendingResultSetIndex);
                        pendingResultSetCount--;
                        pendingResultSetIndex--;
                    }
                }
            }
        }

        /// <summary>
        /// Scans sub-session slots in order and treats a slot as missing when it has no
        /// sub-session, lacks the measurement or has it in state None. Each missing slot gets
        /// placeholders marked Pending. Consecutive missing slots are sent as one request (start,
        /// count). Trace with five slots missing 1, 2 and 4: slot 3 closes the run, giving a
        /// request (1, 2); slot 4 is last, giving (4, 1). pendingCount is 3, so the method returns
        /// true.
        /// </summary>
        protected bool RequestMissingMeasurements(string measurementID)
        {
            int missingStartingIndex = -1;
            int missingEndingIndex = -1;
            int pendingCount = 0;

            for (int subSessionIndex = 0; subSessionIndex < this.subSessions.Length; ++subSessionIndex)
            {
                MutableSubSessionReview.MutableSubSession subSession = this.subSessions[subSessionIndex];

                MutableSubSessionReview.MutableSubSession.MutableMeasurement measurement = null;
                // Every present sub-session is looked up, so ones that are pending completion or
                // complete are only treated as missing when they lack the measurement.
                if (subSession != null)
                {
                    measurement = subSession[measurementID] as MutableSubSessionReview.MutableSubSession.MutableMeasurement;
                }

                if (subSession == null || measurement == null || measurement.CurrentState == SubSessionReview.SubSession.Measurement.State.None)
                {
                    if (subSession == null)
                    {
                        // A placeholder with an empty name is stored at the same index, so later
                        // scans and CheckPendingResultSets find a sub-session there.
                        subSession = new MutableSubSessionReview.MutableSubSession(string.Empty);
                        this.PutSubSession(subSessionIndex, subSession);
                    }

                    if (measurement == null)
                    {
                        measurement = new MutableSubSessionReview.MutableSubSession.MutableMeasurement(measurementID);
                        subSession.AddMeasurement(measurement);
                    }

                    // Pending marks the measurement as requested. A later CheckPendingResultSets
                    // pass waits on it in any sub-session already past PendingPartialCompletion.
                    measurement.CurrentState = SubSessionReview.SubSession.Measurement.State.Pending;

                    // Only a sub-session in None is moved to PendingPartialCompletion; one in a
                    // later state keeps its state.
                    if (subSession.CurrentState == SubSessionReview.SubSession.State.None)
                    {
                        subSession.CurrentState = SubSessionReview.SubSession.State.PendingPartialCompletion;
                    }

                    if (missingStartingIndex < 0)
                    {
                        missingStartingIndex = subSessionIndex;
                    }

                    // A missing last slot closes the run at once, because no later present slot
                    // remains to close it.
                    if (subSessionIndex + 1 >= this.subSessions.Length)
                    {
                        missingEndingIndex = subSessionIndex;
                    }
                }
                else if (missingStartingIndex >= 0)
                {
                    missingEndingIndex = subSessionIndex - 1;
                    if (missingEndingIndex < 0)
                    {
                        missingEndingIndex = 0;
                    }
                }

                // The request goes out as soon as a run is closed. Both indexes are then reset to
                // −1 so that a later missing slot starts a new run.
                if (missingStartingIndex >= 0 && missingEndingIndex >= 0)
                {
                    int missingCount = missingEndingIndex - missingStartingIndex + 1;
                    pendingCount += missingCount;
                    SVClient.instance.RequestSubSessionReviewDataByMeasurement(this.SessionFileName, measurementID, missingStartingIndex, missingCount);
                    missingStartingIndex = -1;
                    missingEndingIndex = -1;
                }
            }

            // pendingCount is the sum of all run lengths, so the method returns false when every
            // slot already had the measurement.
            return pendingCount > 0;
        }
        #endregion Instance methods
        #endregion Instance
    }

    /// <summary>
    /// A training category item with value equality over seven properties. Its `new` properties
    /// re-expose the base members with public setters.
    /// </summary>
    class TrainingCategoryItem : ITrainingCategoryItem
    {
        #region Instance (Runtime)
        #region Instance methods
        /// <summary>
        /// An argument of another type becomes null after the `as` cast, so the typed overload
        /// returns false for it.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            return this.Equals(obj as TrainingCategoryItem);
        }

        public override bool Equals(ITrainingCategoryItem tci)
        {
            if (tci == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, tci))
            {
                return true;
            }

            // Category is compared with its own Equals. When it is a TrainingCategory that means
            // Name and UserFriendlyName, so items under two distinct but equally named category
            // objects can be equal.
            return this.Category.Equals(tci.Category) &&
                this.Name.Equals(tci.Name) &&
                this.UserFriendlyName.Equals(tci.UserFriendlyName) &&
                this.DisplayName.Equals(tci.DisplayName) &&
                this.IsActive == tci.IsActive &&
                this.SessionType.Equals(tci.SessionType) &&
                this.SessionSubtype.Equals(tci.SessionSubtype);
        }

        public override int GetHashCode()
        {
            // XORs the same seven values that Equals compares, so equal items hash alike; IsActive
            // adds 1 or 0.
            return this.Category.GetHashCode() ^ this.Name.GetHashCode() ^ this.UserFriendlyName.GetHashCode() ^ this.DisplayName.GetHashCode() ^ (this.IsActive ? 1 : 0) ^ this.SessionType.GetHashCode() ^ this.SessionSubtype.GetHashCode();
        }

        public override string ToString()
        {
            #pragma warning disable IDE0003 // Remove this or Me qualification
            // Shows only the user-friendly names of the category and item.
            return "Training category item: { Category: " + this.Category.UserFriendlyName + ", Name: " + this.UserFriendlyName + "}";
            #pragma warning restore IDE0003 // Remove this or Me qualification
        }
        #endregion Instance methods

        #region Instance properties
        /// <summary>
        /// TrainingCategory.IsNewItem throws NotImplementedException while this is null and returns
        /// its value otherwise.
        /// </summary>
        public bool? IsNew
        {
            get;
            set;
        }

        /// <summary>
        /// Returned as is by TrainingCategory.GetProductFeatureRequiredByItem; it may be null.
        /// </summary>
        public string RequiredProductFeature
        {
            get;
            set;
        }

        /// <summary>
        /// This and the following `new` properties forward reads and writes to the base members, so
        /// a value set through this type is also seen through the base type.
        /// </summary>
        public new bool IsActive
        {
            get
            {
                return base.IsActive;
            }
            set
            {
                base.IsActive = value;
            }
        }

        public new string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        public new string UserFriendlyName
        {
            get
            {
                return base.UserFriendlyName;
            }
            set
            {
                base.UserFriendlyName = value;
            }
        }

        public new ITrainingCategory Category
        {
            get
            {
                return base.Category;
            }
            set
            {
                base.Category = value;
            }
        }

        public new string DisplayName
        {
            get
            {
                return base.DisplayName;
            }
            set
            {
                base.DisplayName = value;
            }
        }

        public new string SessionType
        {
            get
            {
                return base.SessionType;
            }
            set
            {
                base.SessionType = value;
            }
        }

        public new string SessionSubtype
        {
            get
            {
                return base.SessionSubtype;
            }
            set
            {
                base.SessionSubtype = value;
            }
        }

        public new bool IsRemoved
        {
            get
            {
                return base.IsRemoved;
            }
            set
            {
                base.IsRemoved = value;
            }
        }
        #endregion Instance properties
        #endregion Instance
    }

    /// <summary>
    /// An ordered list of items with unique names, plus one SeparatorItem that may be added any
    /// number of times and is counted separately. Equality uses only the names.
    /// </summary>
    class TrainingCategory : ITrainingCategory, IEquatable<ITrainingCategory>
    {
        #region Instance (Runtime)
        #region Instance constructors
        /// <summary>
        /// The separator's Category points back at this category. Every category's separator has
        /// the Name "-", which is why lookups exclude it by reference rather than by name.
        /// </summary>
        public TrainingCategory()
        {
            this.SeparatorItem = new TrainingCategoryItem()
            {
                Name = "-",
                UserFriendlyName = "SEPARATOR",
                IsActive = true,
                Category = this,
            };
        }
        #endregion Instance constructors

        #region Instance methods
        #region Basic method override(s)
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            return this.Equals(obj as TrainingCategory);
        }

        public bool Equals(ITrainingCategory tc)
        {
            if (tc == null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, tc))
            {
                return true;
            }

            // Only Name and UserFriendlyName take part, so the item list and CustomItemsAllowed do
            // not affect equality; GetHashCode uses the same two values.
            return this.Name.Equals(tc.Name) &&
                this.UserFriendlyName.Equals(tc.UserFriendlyName);
        }

        public override int GetHashCode()
        {
            return this.Name.GetHashCode() ^ this.UserFriendlyName.GetHashCode();
        }
        #endregion Basic method override(s)

        #region ITrainingCategory implementation
        /// <summary>
        /// An index outside 0..ItemCount−1 gives null instead of throwing. Separator slots return
        /// the shared SeparatorItem.
        /// </summary>
        public ITrainingCategoryItem GetItemAt(int index)
        {
            if (index < 0 || index >= this.itemList.Count)
            {
                return null;
            }
            else
            {
                return this.itemList[index];
            }
        }

        /// <summary>
        /// The count includes separator entries; SeparatorItemCount says how many of them there
        /// are.
        /// </summary>
        public int ItemCount
        {
            get
            {
                return this.itemList.Count;
            }
        }

        public int SeparatorItemCount
        {
            get
            {
                return this.separatorItemCount;
            }
        }

        /// <summary>
        /// A linear search that skips the separator by reference and compares names with ordinal
        /// ==. Because TryAddItem keeps names unique, at most one item can match.
        /// </summary>
        public ITrainingCategoryItem FindItem(string itemName)
        {
            foreach (var item in this.itemList)
            {
                if (!ReferenceEquals(item, this.SeparatorItem) && item.Name == itemName)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Membership is by reference, not Equals, so an equal but distinct item gives false. The
        /// separator always gives false, even after it has been added.
        /// </summary>
        public bool ItemExists(ITrainingCategoryItem item)
        {
            if (ReferenceEquals(item, this.SeparatorItem))
            {
                return false;
            }

            foreach (var itemInEntry in this.itemList)
            {
                if (ReferenceEquals(itemInEntry, item))
                {
                    return true;
                }
            }

            return false;
        }

        ITrainingCategoryItem ITrainingCategory.SeparatorItem
        {
            get
            {
                return this.SeparatorItem;
            }
        }
        #endregion ITrainingCategory implementation

        /// <summary>
        /// The separator skips the name check and can be added repeatedly, raising
        /// separatorItemCount each time. Any other item is rejected when its name is already
        /// present. Example: adding A, the separator, then the separator again gives ItemCount 3
        /// and SeparatorItemCount 2; adding another item named like A then returns false.
        /// </summary>
        public bool TryAddItem(TrainingCategoryItem newItem)
        {
            if (!ReferenceEquals(newItem, this.SeparatorItem))
            {
                if (this.FindItem(newItem.Name) != null)
                {
                    return false;
                }
            }

            this.itemList.Add(newItem);
            if (ReferenceEquals(newItem, this.SeparatorItem))
            {
                this.separatorItemCount++;
            }

            return true;
        }

        /// <summary>
        /// Hands the current list object to the caller and starts a fresh empty one, so later adds
        /// do not appear in the returned list. The separator count returns to 0.
        /// </summary>
        public List<TrainingCategoryItem> PopAllItems()
        {
            List<TrainingCategoryItem> result = this.itemList;
            this.itemList = new List<TrainingCategoryItem>();
            this.separatorItemCount = 0;

            return result;
        }

        /// <summary>
        /// Throws ArgumentException when no non-separator item has this name, including "-", since
        /// FindItem skips the separator.
        /// </summary>
        public bool IsNewItem(string itemName)
        {
            TrainingCategoryItem item = this.FindItem(itemName) as TrainingCategoryItem; 
            if (item == null)
            {
                throw new ArgumentException();
            }

            if (item.IsNew == null)
            {
                throw new NotImplementedException();
            }

            return item.IsNew.Value;
        }

        /// <summary>
        /// Uses the same lookup and exception as IsNewItem.
        /// </summary>
        public string GetProductFeatureRequiredByItem(string itemName)
        {
            var item = this.FindItem(itemName) as TrainingCategoryItem;
            if (item == null)
            {
                throw new ArgumentException();
            }

            return item.RequiredProductFeature;
        }
        #endregion Instance methods

        #region Instance properties
        public string Name
        {
            get;
            set;
        }

        public string UserFriendlyName
        {
            get;
            set;
        }

        public bool CustomItemsAllowed
        {
            get;
            set;
        }
        #endregion Instance properties

        #region Instance fields/constants
        /// <summary>
        /// One instance per category, shared by every separator slot in itemList.
        /// </summary>
        public readonly TrainingCategoryItem SeparatorItem;

        private int separatorItemCount = 0;

        private List<TrainingCategoryItem> itemList = new List<TrainingCategoryItem>();
        #endregion Instance fields/constants
        #endregion Instance
    }
    #region Requests
    /// <summary>
    /// Base for requests answered by the session server. The reply arrives as a string through the
    /// write-only Data property, and each subclass parses it and sets Result and Status through
    /// their protected setters.
    /// </summary>
    abstract class Request<TResult> : IRequest<TResult>, IPrivateRequest
    {
        #region Instance (Runtime)
        #region Instance properties
        public abstract string Data
        {
            set;
        }
        #endregion Instance properties

        #region Instance fields
        public RequestStatus Status
        {
            get;
            protected set;
        }

        public TResult Result
        {
            get;
            protected set;
        }
        #endregion Instance fields
        #endregion Instance
    }

    /// <summary>
    /// Stores the raw reply unchanged, null or empty included, and marks the request Complete.
    /// </summary>
    class RequestWithStringResult : Request<string>
    {
        #region Instance (Runtime)
        #region Instance properties
        public override string Data
        {
            set
            {
                this.Result = value;
                Status = RequestStatus.Complete;
            }
        }
        #endregion Instance properties
        #endregion Instance
    }

    class RequestWithBooleanResult : Request<bool>
    {
        #region Instance (Runtime)
        #region Instance properties
        public override string Data
        {
            // Parsing order: null or empty gives false; then bool.TryParse, which ignores case;
            // then an integer, true when greater than 0 ("2" gives true, "0" and "-1" give false);
            // then "ok" in any case gives true. Any other text sets Status to None and leaves
            // Result as it was.
            set
            {
                bool resultValue;
                if (string.IsNullOrEmpty(value))
                {
                    resultValue = false;
                }
                else if (!bool.TryParse(value, out resultValue))
                {
                    int intResult;
                    if (int.TryParse(value, out intResult))
                    {
                        resultValue = (intResult > 0);
                    }
                    else if (String.Compare(value, "ok", true) == 0)
                    {
                        resultValue = true;
                    }
                    else
                    {
                        // Can't decode the value provided by the session server - ignore
                        this.Status = RequestStatus.None;
                        return;
                    }
                }

                this.Result = resultValue;
                Status = RequestStatus.Complete;
            }
        }
        #endregion Instance properties
        #endregion Instance
    }

    /// <summary>
    /// A boolean request that also keeps the GameParameters it was created for.
    /// </summary>
    class OpenGameRequest : RequestWithBooleanResult
    {
        #region Static (Class)
        #region Static methods
        /// <summary>
        /// The object initializer may set Status because the protected setter is reachable from
        /// this derived class; the plain constructor leaves Status at its default.
        /// </summary>
        public static OpenGameRequest CreatePending(GameParameters gameParameters)
        {
            return new OpenGameRequest(gameParameters)
            {
                Status = RequestStatus.Pending
            };
        }
        #endregion Static methods
        #endregion Static

        #region Instance (Runtime)
        #region Instance constructors
        public OpenGameRequest(GameParameters gameParameters)
        {
            this.GameParameters = gameParameters;
        }
        #endregion Instance constructors
        #region Instance fields
        public readonly GameParameters GameParameters;
        #endregion Instance fields
        #endregion Instance
    }
    #endregion Requests

    /// <summary>
    /// A value type, so assigning it copies DisplayName and FileName, while Properties stays a
    /// reference to the same dictionary.
    /// </summary>
    public struct GameParameters
    {
        #region Instance (Runtime)
        #region Instance properties
        public string DisplayName
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public IDictionary<string, string> Properties
        {
            get;
            set;
        }
        #endregion Instance properties
        #endregion Instance
    }

    /// <summary>
    /// Every property reads live state on each access. ClientRole is MainLobby when
    /// SVClient.instance.mAdvancedGraphing is false and AuxiliaryDisplay when it is true; the two
    /// ids come from the current project config.
    /// </summary>
    struct CommonPackageConfigImpl : ICommonPackageConfig
    {
        #region Instance (Runtime)
        #region Instance properties
        public ClientRole ClientRole
        {
            get
            {
                if (!SVClient.instance.mAdvancedGraphing)
                {
                    return ClientRole.MainLobby;
                }
                else
                {
                    return ClientRole.AuxiliaryDisplay;
                }
            }
        }

        public string SocketClientId
        {
            get
            {
                return TeldeTix.Project.Config.Current.ClientId;
            }
        }

        public string OwnDisplayId
        {
            get
            {
                return TeldeTix.Project.Config.Current.DisplayId;
            }
        }
        #endregion Instance properties
        #endregion Instance
    }

    /// <summary>
    /// Close and Detach pass this handle to SVClient.instance, which does the actual release or
    /// detach.
    /// </summary>
    class SessionPlaybackPauseHandle : ISessionPlaybackPauseHandle
    {
        #region Instance (Runtime)
        #region Instance methods
        public void Close()
        {
            SVClient.instance.ReleaseSessionPlaybackPauseHandle(this);
        }

        public void Detach()
        {
            SVClient.instance.DetachSessionPlaybackPauseHandle(this);
        }
        #endregion Instance methods

        #region Instance properties
        public int Index
        {
            get;
            set;
        }

        public TeldeTix.SessionPlayback.SessionPlaybackPauseType PauseType
        {
            get;
            set;
        }
        #endregion Instance properties
        #endregion Instance
    }

    /// <summary>
    /// Mirrors the server's playback on the client. A stopwatch gives the position, a nullable flag
    /// the pause state, and a counter object the pause requests per type. Position changes are only
    /// flagged and are raised by FireEvents, while pause changes are raised at once. After Dispose,
    /// AcquirePauseHandle and SyncPlaybackPosition log an error and do nothing.
    /// </summary>
    class SessionPlaybackControlImpl : ISessionPlaybackControl
    {
        #region Nested types
        /// <summary>
        /// Keeps the previous and current count for each pause type. The dictionary is created only
        /// on the first write that is not all zeros.
        /// </summary>
        class SessionPlaybackPauseRequestCounter
           : ISessionPlaybackPauseRequestCounter
        {
            public struct Data
            {
                public int oldValue;
                public int currentValue;
            }

            public Data this[TeldeTix.SessionPlayback.SessionPlaybackPauseType pauseRequestType]
            {
                // Returns a zeroed Data when no dictionary exists yet or the type is absent, since
                // TryGetValue leaves the default on a miss.
                get
                {
                    if (this.impl == null)
                    {
                        return new Data();
                    }
                    Data result;
                    this.impl.TryGetValue(pauseRequestType, out result);
                    return result;
                }
                set
                {
                    if (this.impl == null)
                    {
                        // An all-zero write before any dictionary exists is dropped, because reads
                        // already return zero in that case.
                        if (value.oldValue == 0 && value.currentValue == 0)
                        {
                            return;
                        }
                        this.impl = new Dictionary<TeldeTix.SessionPlayback.SessionPlaybackPauseType, Data>();
                    }
                    this.impl[pauseRequestType] = value;
                }
            }

            /// <summary>
            /// The interface view exposes only currentValue and hides the previous count.
            /// </summary>
            int ISessionPlaybackPauseRequestCounter.this[SessionPlaybackPauseType pauseRequestType]
                => this[pauseRequestType].currentValue;

            IDictionary<TeldeTix.SessionPlayback.SessionPlaybackPauseType, Data> impl;
        }
        #endregion Nested types

        #region Instance (Runtime)
        #region Instance methods
        /// <summary>
        /// Returns null once disposed; otherwise the handle comes from SVClient.instance.
        /// </summary>
        public ISessionPlaybackPauseHandle AcquirePauseHandle(TeldeTix.SessionPlayback.SessionPlaybackPauseType pauseType)
        {
            if (this.disposed)
            {
                Debug.LogError("Error acquiring pause handle: object closed");
                return null;
            }

            return instance.AcquireSessionPlaybackPauseHandle(pauseType);
        }

        /// <summary>
        /// The first pass looks for an attribute named exactly after each pause type. An empty
        /// value sets the count to 0, an integer replaces it, and invalid text only logs a warning;
        /// each successful update first copies the current value into oldValue. Example: a count of
        /// 2 and X="3" give old 2 and current 3. The second pass then reports the change with old
        /// value 2. Repeating X="3" gives old 3 and current 3, so nothing is reported.
        /// </summary>
        public void ParsePauseRequestCounters(XmlAttributeCollection xmlAttributes)
        {
            var counter = this.PauseRequestCount;

            // GetNames and GetValues return the enum members in the same order, so index i pairs
            // each name with its value.
            string[] pauseRequestCountNames = Enum.GetNames(typeof(TeldeTix.SessionPlayback.SessionPlaybackPauseType));
            TeldeTix.SessionPlayback.SessionPlaybackPauseType[] pauseRequestCountTypes = (TeldeTix.SessionPlayback.SessionPlaybackPauseType[])Enum.GetValues(typeof(TeldeTix.SessionPlayback.SessionPlaybackPauseType));
            for (int i = 0; i < pauseRequestCountNames.Length; ++i)
            {
                var attr = xmlAttributes[pauseRequestCountNames[i]];
                if (attr != null)
                {
                    int newValue;
                    if (string.IsNullOrEmpty(attr.Value))
                    {
                        var data = counter[pauseRequestCountTypes[i]];
                        data.oldValue = data.currentValue;
                        data.currentValue = 0;
                        counter[pauseRequestCountTypes[i]] = data;
                    }
                    else if (!int.TryParse(attr.Value, out newValue))
                    {
                        Debug.LogWarning("Session playback pause request count value " + attr.Value + " is not valid");
                    }
                    else
                    {
                        var data = counter[pauseRequestCountTypes[i]];
                        data.oldValue = data.currentValue;
                        data.currentValue = newValue;
                        counter[pauseRequestCountTypes[i]] = data;
                    }

                }
            }

            // Events are raised only after every counter is updated, and only for types whose
            // attribute was present in this call.
            if (this.PauseRequestCountChanged != null)
            {
                for (int i = 0; i < pauseRequestCountTypes.Length; ++i)
                {
                    if (xmlAttributes[pauseRequestCountNames[i]] != null)
                    {
                        var data = counter[pauseRequestCountTypes[i]];
                        if (data.currentValue != data.oldValue)
                        {
                            this.PauseRequestCountChanged(this, pauseRequestCountTypes[i], data.oldValue);
                        }
                    }
                }
            }
        }
        #endregion Instance methods

        #region Instance properties
        /// <summary>
        /// Created on first access. IsReady reads the field, not this property, so it stays false
        /// until something such as ParsePauseRequestCounters has touched the counters.
        /// </summary>
        private SessionPlaybackPauseRequestCounter PauseRequestCount
        {
            get
            {
                if (this.pauseRequestCounter == null)
                {
                    this.pauseRequestCounter = new SessionPlaybackPauseRequestCounter();
                }
                return this.pauseRequestCounter;
            }
        }

        TeldeTix.SessionPlayback.ISessionPlaybackPauseRequestCounter ISessionPlaybackControl.PauseRequestCount
            => this.PauseRequestCount;

        /// <summary>
        /// Reads false while unset. Setting the same value again returns without side effects, but
        /// the first set always proceeds, even to false. The stopwatch is paused or resumed if it
        /// exists, and PauseStateChanged is raised at once.
        /// </summary>
        public bool IsPlaybackPaused
        {
            get
            {
                return this.isPaused.GetValueOrDefault(false);
            }
            set
            {
                if (this.isPaused.HasValue && this.isPaused.Value == value)
                {
                    return;
                }
                this.isPaused = value;

                if (this.playbackTimer != null)
                {
                    if (value)
                    {
                        this.playbackTimer.Pause();
                    }
                    else
                    {
                        this.playbackTimer.Resume();
                    }
                }

                if (this.PauseStateChanged != null)
                {
                    this.PauseStateChanged(this);
                }
            }
        }

        public void SyncPlaybackPosition()
        {
            if (this.disposed)
            {
                Debug.LogError("Error syncing playback position: object closed");
                return;
            }

            // Asks the server for the current review status of the advanced graphing session.
            string command = string.Format("<{0} {1}='AdvancedGraphingSessionReview' {2}='GetStatus' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD);
            instance.Send(command, true);
        }

        /// <summary>
        /// Returns NaN until the first SetPlaybackPosition creates the stopwatch.
        /// </summary>
        public float PlaybackPosition
        {
            get
            {
                if (this.playbackTimer == null)
                {
                    return float.NaN;
                }
                else
                {
                    return this.playbackTimer.Time;
                }
            }
            set
            {
                this.SetPlaybackPosition(value);
            }
        }

        /// <summary>
        /// Skips a position approximately equal to the current one. oldTime is read before the
        /// stopwatch is created, so the very first call sees NaN and never sends SetCurrentTime.
        /// The stopwatch restarts at the new value and stays paused unless IsPlaybackPaused was
        /// explicitly set to false.
        /// </summary>
        public void SetPlaybackPosition(float value, bool notifyServer = true)
        {
            if (this.playbackTimer != null && Mathf.Approximately(this.playbackTimer.Time, value))
            {
                return;
            }

            float oldTime = this.PlaybackPosition;
            if (this.playbackTimer == null)
            {
                this.playbackTimer = new StopWatch();
            }
            this.playbackTimer.Start(value);
            if (this.isPaused == null || this.isPaused.Value)
            {
                this.playbackTimer.Pause();
            }

            // The flag is set only if a handler is subscribed at this moment; FireEvents raises
            // the event later.
            if (this.PlaybackPositionChanged != null)
            {
                this.eventFlags |= EventFlag.PlaybackPositionChange;
            }

            if (notifyServer && !float.IsNaN(oldTime))
            {
                // The position is sent in whole milliseconds, read back from the restarted
                // stopwatch; 12.3456 s becomes 12346.
                string command = string.Format("<{0} {1}='AdvancedGraphingSessionReview' {2}='SetCurrentTime' {3}='{4}' />",
                    RenviTor.TYPE_CMD,
                    RenviTor.ATT_TYPE,
                    RenviTor.ATT_CMD,
                    RenviTor.ATT_TIME,
                    Mathf.RoundToInt(this.PlaybackPosition * 1000));
                instance.Send(command, false);
            }
        }
        #endregion Instance properties

        #region Instance fields
        /// <summary>
        /// Null until the first SetPlaybackPosition; until then PlaybackPosition is NaN and pause
        /// changes do not reach a timer.
        /// </summary>
        private StopWatch playbackTimer;

        /// <summary>
        /// Null means the pause state has not been set yet. SetPlaybackPosition treats it as paused
        /// and IsReady as not ready.
        /// </summary>
        private bool? isPaused;

        /// <summary>
        /// Collects pending event kinds between FireEvents calls.
        /// </summary>
        private EventFlag eventFlags;

        private SessionPlaybackPauseRequestCounter pauseRequestCounter;
        private bool disposed;
        #endregion Instance fields

        #region Instance events
        public event Action<ISessionPlaybackControl> PauseStateChanged;
        public event Action<ISessionPlaybackControl> PlaybackPositionChanged;
        public event SessionPlaybackPauseRequestCountChangeDelegate PauseRequestCountChanged;
        public event Action<ISessionPlaybackControl> Closed;
        #endregion Instance events
        #endregion Instance

        #region Static (Class)
        #region Instance methods
        /// <summary>
        /// Raises PlaybackPositionChanged at most once per call, however many positions were set
        /// since the last call, then clears every flag. Example: three SetPlaybackPosition calls
        /// followed by one FireEvents raise a single event.
        /// </summary>
        public void FireEvents()
        {
            if ((this.eventFlags & EventFlag.PlaybackPositionChange) != 0)
            {
                if (this.PlaybackPositionChanged != null)
                {
                    this.PlaybackPositionChanged(this);
                }
            }

            this.eventFlags = EventFlag.None;
        }
        #endregion Instance methods

        #region Static enums
        [Flags]
        enum EventFlag : uint
        {
            None = 0,

            PlaybackPositionChange = 1U << 0,

            /// <summary>
            /// All sets every bit of the uint, so it includes any future flag.
            /// </summary>
            All = uint.MaxValue
        }
        #endregion Static enums
        #endregion Static

        #region Instance (Runtime)
        #region Instance properties
        /// <summary>
        /// True only when a position, an explicit pause state and the counter object all exist.
        /// </summary>
        public bool IsReady
        {
            get
            {
                return this.playbackTimer != null && this.isPaused != null && this.pauseRequestCounter != null;
            }
        }
        #endregion Instance properties

        #region Instance methods
        /// <summary>
        /// A second call only logs a warning, so Closed is raised at most once. Event subscriptions
        /// and the stopwatch are left in place.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed)
            {
                Debug.LogWarning("Already disposed");
                return;
            }
            this.disposed = true;

            if (this.Closed != null)
            {
                this.Closed(this);
            }
        }
        #endregion Instance methods
        #endregion Instance
    }

    /// <summary>
    /// Pairs a key state with a frame number.
    /// </summary>
    struct KeyStatus
    {
        public KeyState State
        {
            get;
            set;
        }

        public int FrameNumber
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A new product starts with Pending status and an empty Description; the other properties keep
    /// their defaults.
    /// </summary>
    class Product : IProduct
    {
        public ProductStatus Status
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public long Query
        {
            get;
            set;
        }

        public bool IsSilent
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public Product()
        {
            this.Status = ProductStatus.Pending;
            this.Description = "";
        }
    }

    /// <summary>
    /// Shared by all handles for one feature. Equality and hashing use FeatureName only, so
    /// RefCount does not affect lookups keyed by this object.
    /// </summary>
    sealed class SubscriptionScopeHandlesSharedData
    {
        public readonly string FeatureName;
        public int RefCount = 0;

        public SubscriptionScopeHandlesSharedData(string featureName)
        {
            this.FeatureName = featureName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return this.Equals(obj as SubscriptionScopeHandlesSharedData);
        }

        public bool Equals(SubscriptionScopeHandlesSharedData other)
        {
            if (other == null)
            {
                return false;
            }
            return this.FeatureName.Equals(other.FeatureName);
        }

        public override int GetHashCode()
        {
            return this.FeatureName.GetHashCode();
        }
    }

    /// <summary>
    /// Holds the shared data until Release. Release clears the reference before notifying
    /// SVClient.instance, so a second Release only logs an error.
    /// </summary>
    sealed class ConcreteSubscriptionScopeHandle : ISubscriptionScopeHandle
    {
        public ConcreteSubscriptionScopeHandle(SubscriptionScopeHandlesSharedData sharedData)
        {
            this.sharedData = sharedData;
        }

        public void Release()
        {
            if (this.sharedData == null)
            {
                Debug.LogError("Attempt to release an already released handle!");
                return;
            }

            var sharedData = this.sharedData;
            this.sharedData = null;

            // If SVClient.instance is null, the handle still becomes released, but nothing is
            // notified.
            if (instance != null)
            {
                instance.ReleaseSubscriptionScopeHandle(sharedData);
            }
        }

        /// <summary>
        /// Valid only before Release, which sets sharedData to null.
        /// </summary>
        public string FeatureName
        {
            get
            {
                return this.sharedData.FeatureName;
            }
        }

        SubscriptionScopeHandlesSharedData sharedData;
    }

    /// <summary>
    /// Exposes setters over the base feedback class. ShortCharacteristic and Characteristic each
    /// fill the other while the other is null.
    /// </summary>
    class FeedbackClassImpl : FeedbackClass
    {
        public ProductStatus ProductStatus;

        public new bool IsActual
        {
            get
            {
                return base.IsActual;
            }
            set
            {
                base.IsActual = value;
            }
        }

        public new string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        public new string UserFriendlyName
        {
            set
            {
                base.UserFriendlyName = value;
            }
        }

        public new bool IsAutomatic
        {
            set
            {
                base.IsAutomatic = value;
            }
        }

        public new bool IsStatistical
        {
            set
            {
                base.IsStatistical = value;
            }
        }

        public new string ShortCharacteristic
        {
            // Example: setting ShortCharacteristic "A" while Characteristic is null sets both to
            // "A"; setting it later to "B" leaves Characteristic at "A".
            // ShortCharacteristicCapitalized is cleared on every such set.
            set
            {
                base.ShortCharacteristic = value;
                this.ShortCharacteristicCapitalized = null;
                if (base.Characteristic == null)
                {
                    base.Characteristic = value;
                }
            }
        }

        public new string Characteristic
        {
            // Fills ShortCharacteristic only while it is null, and then also clears
            // ShortCharacteristicCapitalized.
            set
            {
                base.Characteristic = value;
                if (base.ShortCharacteristic == null)
                {
                    base.ShortCharacteristic = value;
                    this.ShortCharacteristicCapitalized = null;
                }
            }
        }

        public new string PrimaryMeasurementID
        {
            set
            {
                base.PrimaryMeasurementID = value;
            }
        }

        public new string AbsoluteMeasurementID
        {
            set
            {
                base.AbsoluteMeasurementID = value;
            }
        }

        public new string Description
        {
            set
            {
                base.Description = value;
            }
        }

        /// <summary>
        /// Reads and writes go through the base class's GetChannelNumbers and SetChannelNumbers
        /// methods rather than a stored field.
        /// </summary>
        public new ReadOnlyArrayView<OneBasedFeedbackChannelNumber> ChannelNumbers
        {
            get
            {
                return this.GetChannelNumbers();
            }
            set
            {
                this.SetChannelNumbers(value);
            }
        }

        public new ReadOnlyDictionaryView<OneBasedFeedbackChannelNumber, TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType>> ChannelSensorTypes
        {
            get
            {
                return this.GetChannelSensorTypes();
            }
            set
            {
                this.SetChannelSensorTypes(value);
            }
        }
    }

    partial class Device : IDevice
    {
        #region Instance (Runtime)
        #region Instance constructors
        /// <summary>
        /// The sensor collection is created with a back-reference to this device.
        /// </summary>
        public Device(string name, string userFriendlyName)
        {
            this.name = name;
            this.userFriendlyName = userFriendlyName;
            this.sensors = new ConcreteDeviceSensors(this);
        }
        #endregion Instance constructors
        #region Instance methods
        /// <summary>
        /// Reads the stored entry, or the default on a miss, sets only the starting level, and
        /// stores the entry back under the same feedback key. A target level already stored is
        /// kept.
        /// </summary>
        public void UpdateStartingLevel(string feedback, float startingLevel)
        {
            this.feedbackData.TryGetValue(feedback, out FeedbackDataEntry entry);
            entry.StartingLevel = startingLevel;
            this.feedbackData[feedback] = entry;
        }

        /// <summary>
        /// Same read-change-store pattern as UpdateStartingLevel, so a starting level already
        /// stored is kept.
        /// </summary>
        public void UpdateTargetLevel(string feedback, float targetLevel)
        {
            this.feedbackData.TryGetValue(feedback, out FeedbackDataEntry entry);
            entry.TargetLevel = targetLevel;
            this.feedbackData[feedback] = entry;
        }
        #endregion Instance methods
        #region Instance properties
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public string UserFriendlyName
        {
            get
            {
                return this.userFriendlyName;
            }
        }

        /// <summary>
        /// Null is stored as "". Returns true only when the stored name actually changed.
        /// </summary>
        public bool SetUserFriendlyName(string newUserFriendlyName)
        {
            var userFriendlyName = newUserFriendlyName ?? "";
            if (this.userFriendlyName == userFriendlyName)
            {
                return false;
            }
            this.userFriendlyName = userFriendlyName;
            return true;
        }
        #endregion Instance properties
        #region Instance fields
        public bool ForceInternalError;

        private TeldeTix.Biofeedback.DeviceErrorKind lastErrorKind;

        private readonly ConcreteDeviceSensors sensors;

        private string name = string.Empty;

        private string userFriendlyName = string.Empty;

        private string lastErrorMessage = string.Empty;

        /// <summary>
        /// Keyed by feedback name and filled through UpdateStartingLevel and UpdateTargetLevel.
        /// </summary>
        private IDictionary<string, FeedbackDataEntry> feedbackData = new Dictionary<string, FeedbackDataEntry>();

        private readonly ConcreteStatusExtras statusExtras = new ConcreteStatusExtras();

        private Dictionary<string, string> configurationOptions = new Dictionary<string, string>();

        private string connectionString = "";

        private string firmwareVersion = "";
        #endregion Instance fields
        #endregion Instance
    }
    #endregion Supplemental classes
}
