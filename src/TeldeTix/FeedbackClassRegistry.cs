/*
 * Types for a registry of feedback classes. It offers a default class, lookup by name or index,
 * the list of one-based channel numbers and an event reporting channel number changes.
 */
using System;

namespace TeldeTix {
    /// <summary>
    /// Invalid is last, with value 3. The three valid interpretations keep 0 to 2.
    /// </summary>
    public enum FeedbackChannelNumberIdValueType {
        ChannelNumberIndex,
        ZeroBasedChannelNumber,
        OneBasedChannelNumber,
        Invalid,
    }

    /// <summary>
    /// Pairs the channel numbers before and after a change, both as read-only collections.
    /// </summary>
    public struct FeedbackClassChannelNumbersChange {
        public Collections.IReadOnlyCollection<OneBasedFeedbackChannelNumber> OldNumbers;
        public Collections.IReadOnlyCollection<OneBasedFeedbackChannelNumber> NewNumbers;
    }

    public interface IFeedbackClassRegistry {
        FeedbackClass DefaultFeedbackClass { get; }

        int FeedbackClassCount { get; }

        bool HasFeedbackClass(FeedbackClass feedbackClass);

        FeedbackClass FindFeedbackClass(string feedbackClassName);

        FeedbackClass GetFeedbackClassAt(int index);

        /// <summary>
        /// Raised with a dictionary keyed by string, each entry holding the old and new channel
        /// numbers for that key.
        /// </summary>
        event Action<Collections.IReadOnlyDictionary<string, FeedbackClassChannelNumbersChange>> FeedbackClassChannelNumbersChanged;

        Collections.IReadOnlyList<OneBasedFeedbackChannelNumber> AllFeedbackChannelNumbers { get; }
    }
}
