/*
 * Lookups and normalization over a feedback class registry. A channel handle names a feedback
 * class and a channel number id, which may be given as an index; normalization resolves such an
 * index through the class's ChannelNumberById into the channel number itself, so handles for the
 * same channel compare equal. The set normalizer builds on the single-handle one and copies a set
 * only when something has to change. The sensor-type collectors walk every active class's channels
 * and gather their sensor types into caller-supplied or newly created collections.
 */
#nullable enable

using System.Collections.Generic;
using TeldeTix.Biofeedback;

namespace TeldeTix.Extensions
{
    public static class FeedbackClassRegistryExtensions
    {
        public static bool HasFeedbackClass(this IFeedbackClassRegistry feedbackClassRegistry,
                                            string feedbackClassName)
        {
            return feedbackClassRegistry.FindFeedbackClass(feedbackClassName) != null;
        }

        /// <summary>
        /// Linear scan returning the first class whose user-friendly name matches exactly, by
        /// case-sensitive ordinal comparison; null when none does.
        /// </summary>
        public static FeedbackClass? TryFindFeedbackClassByUserFriendlyName(
                                        this IFeedbackClassRegistry feedbackClassRegistry,
                                        string feedbackClassUserFriendlyName)
        {
            for (int i = 0; i < feedbackClassRegistry.FeedbackClassCount; ++i)
            {
                FeedbackClass feedbackClass = feedbackClassRegistry.GetFeedbackClassAt(i);
                if (feedbackClass.UserFriendlyName == feedbackClassUserFriendlyName)
                {
                    return feedbackClass;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for an invalid handle or an unknown class. The base channel maps to the
        /// class's primary measurement id as is; any other channel gets "_D" and the channel
        /// number's string form appended.
        /// </summary>
        public static string? GetPrimaryMeasurementId(this IFeedbackClassRegistry feedbackClassRegistry,
                                 FeedbackChannelHandle feedbackChannel)
        {
            if (!feedbackChannel.IsValid)
            {
                return null;
            }

            var feedbackClass = feedbackClassRegistry.FindFeedbackClass(feedbackChannel.ClassName);
            if (feedbackClass == null)
            {
                return null;
            }

            OneBasedFeedbackChannelNumber simpleChannelNumber =
                feedbackClass.ChannelNumberById(feedbackChannel.ChannelNumberId);

            if (simpleChannelNumber.IsBase)
            {
                return feedbackClass.PrimaryMeasurementID;
            }
            else
            {
                return feedbackClass.PrimaryMeasurementID + "_D" + simpleChannelNumber;
            }
        }

        /// <summary>
        /// Compares two handles as channels rather than by value: identical handles match at once,
        /// and an invalid handle matches nothing else.
        /// </summary>
        public static bool SameFeedbackChannels(this IFeedbackClassRegistry feedbackClassRegistry,
                                                FeedbackChannelHandle firstChannel,
                                                FeedbackChannelHandle secondChannel)
        {
            if (firstChannel == secondChannel)
            {
                return true;
            }

            if (!firstChannel.IsValid || !secondChannel.IsValid)
            {
                return false;
            }

            // Once the handles are known to differ, two with the same id type, or with neither
            // given by index, name different channels; only a pair where exactly one side uses an
            // index can still match and goes on to the lookup.
            if (firstChannel.ChannelNumberId.ValueType == secondChannel.ChannelNumberId.ValueType ||
                (firstChannel.ChannelNumberId.ValueType != FeedbackChannelNumberIdValueType.ChannelNumberIndex &&
                 secondChannel.ChannelNumberId.ValueType != FeedbackChannelNumberIdValueType.ChannelNumberIndex))
            {
                return false;
            }

            if (firstChannel.ClassName != secondChannel.ClassName)
            {
                return false;
            }

            var feedbackClass = feedbackClassRegistry.FindFeedbackClass(firstChannel.ClassName);
            if (feedbackClass == null)
            {
                return false;
            }

            // Both sides are rebuilt with the id resolved through the class, so the index-style
            // one becomes a channel number and the two compare directly.
            var firstNormalized = new FeedbackChannelHandle(firstChannel,
                                    (FeedbackChannelNumberId) feedbackClass.ChannelNumberById(firstChannel.ChannelNumberId));

            var secondNormalized = new FeedbackChannelHandle(secondChannel,
                                     (FeedbackChannelNumberId) feedbackClass.ChannelNumberById(secondChannel.ChannelNumberId));

            return firstNormalized == secondNormalized;
        }

        /// <summary>
        /// Returns false for an invalid handle or an index whose class is missing, leaving channel
        /// untouched; handles not given by index are already normalized and come back unchanged
        /// with true.
        /// </summary>
        public static bool TryNormalizeFeedbackChannel(this IFeedbackClassRegistry feedbackClassRegistry,
                                                       ref FeedbackChannelHandle channel)
        {
            if (!channel.IsValid)
            {
                return false;
            }

            if (channel.ChannelNumberId.ValueType != FeedbackChannelNumberIdValueType.ChannelNumberIndex)
            {
                return true;
            }

            var feedbackClass = feedbackClassRegistry.FindFeedbackClass(channel.ClassName);
            if (feedbackClass == null)
            {
                return false;
            }

            channel = new FeedbackChannelHandle(channel,
                                 (FeedbackChannelNumberId) feedbackClass.ChannelNumberById(channel.ChannelNumberId));

            return true;
        }

        /// <summary>
        /// Returns the same instance when the set is null, already marked normalized, or needs no
        /// change, and null if any handle, primary and fallback included, can't be normalized.
        /// </summary>
        public static FeedbackChannelHandleSet? NormalizeFeedbackChannelSet(
                                            this IFeedbackClassRegistry feedbackClassRegistry,
                                            FeedbackChannelHandleSet channelSet)
        {
            if (channelSet == null || channelSet.IsNormalized)
            {
                return channelSet;
            }

            /* Normalize primary and fallback feedback channels if needed */

            FeedbackChannelHandle primaryNormalized = channelSet.PrimaryFeedbackChannelHandle;
            if (!TryNormalizeFeedbackChannel(feedbackClassRegistry, ref primaryNormalized))
            {
                return null;
            }

            FeedbackChannelHandle fallbackNormalized = channelSet.FallbackFeedbackChannelHandle;
            if (!TryNormalizeFeedbackChannel(feedbackClassRegistry, ref fallbackNormalized))
            {
                return null;
            }

            // Stays null until a change shows up, so the loop below knows whether handles must be
            // copied into a new set.
            FeedbackChannelHandleSet? normalizedSet = null;
            // A changed primary or fallback forces a copy from the start, so every handle in the
            // loop gets added to it.
            if (primaryNormalized != channelSet.PrimaryFeedbackChannelHandle ||
                fallbackNormalized != channelSet.FallbackFeedbackChannelHandle)
            {
                normalizedSet = new FeedbackChannelHandleSet(primaryNormalized, fallbackNormalized);
            }

            /* See if any feedback channel handle in the set needs normalization */

            foreach (FeedbackChannelHandle channel in channelSet)
            {
                FeedbackChannelHandle normalized = channel;
                if (normalized.ChannelNumberId.ValueType != FeedbackChannelNumberIdValueType.ChannelNumberIndex)
                {
                    /* Well, the channel handle is already normalized */
                    if (normalizedSet != null)
                    {
                        normalizedSet.Add(normalized);
                    }
                    continue;
                }

                // Every index-style handle leads to a copy, whether or not its normalized form
                // differs from it.
                if (!TryNormalizeFeedbackChannel(feedbackClassRegistry, ref normalized))
                {
                    return null;
                }

                if (normalizedSet == null)
                {
                    // When the first change turns up here, handles seen earlier in the loop were
                    // the already normalized ones that were skipped, so they are copied in first.
                    normalizedSet = new FeedbackChannelHandleSet(primaryNormalized, fallbackNormalized);
                    // This backfill relies on the set enumerating in the same order twice; it
                    // stops at the first index-style handle, which is the current one, since any
                    // earlier one would already have created the copy.
                    foreach (FeedbackChannelHandle earlier in channelSet)
                    {
                        if (earlier.ChannelNumberId.ValueType == FeedbackChannelNumberIdValueType.ChannelNumberIndex)
                        {
                            break;
                        }
                        normalizedSet.Add(earlier);
                    }
                }
                normalizedSet.Add(normalized);
            }

            return normalizedSet ?? channelSet;
        }

        /// <summary>
        /// Maps each sensor type found on the channels of active classes to the channel numbers
        /// that offer it. A caller's dictionary is cleared and reused; a null one is created only
        /// when the first sensor type turns up, so it stays null if none is found or the manager is
        /// null.
        /// </summary>
        public static void AllAvailableSensorTypes<T, V>(this IFeedbackClassRegistry feedbackClassRegistry,
                                   TeldeTix.Activation.IFeedbackActivationManager? feedbackActivationManager,
                                   ref T? sensorTypes)
            where T : class, IDictionary<DeviceSensorType, V>, new()
            where V : class, ICollection<OneBasedFeedbackChannelNumber>, new()
        {
            /* Clean up current sensor types collection if the caller passed in non-null reference */
            sensorTypes?.Clear();

            if (feedbackActivationManager == null)
            {
                return;
            }

            for (int feedbackClassIndex = 0; feedbackClassIndex < feedbackClassRegistry.FeedbackClassCount; ++feedbackClassIndex)
            {
                var feedbackClass = feedbackClassRegistry.GetFeedbackClassAt(feedbackClassIndex);

                if (!feedbackActivationManager.IsFeedbackClassActive(feedbackClass.Name))
                {
                    continue;
                }

                for (int chanNumIndex = 0; chanNumIndex < feedbackClass.ChannelNumbers.Count; ++chanNumIndex)
                {
                    var chanNum = feedbackClass.ChannelNumbers[chanNumIndex];

                    // Channels without sensor types are skipped, so they never cause the
                    // dictionary to be created.
                    var chanSensorTypes = feedbackClass.ChannelSensorTypes((FeedbackChannelNumberId) chanNum);
                    if (chanSensorTypes.Count == 0)
                    {
                        continue;
                    }

                    foreach (var sensorType in chanSensorTypes)
                    {
                        V? sensorTypeChannels = default;

                        // A freshly created dictionary is empty, so the lookup is skipped and a
                        // new V is made below.
                        if (sensorTypes == null)
                        {
                            sensorTypes = new T();
                        }
                        else
                        {
                            // TryGetValue leaves sensorTypeChannels null when the type is missing,
                            // which sends it to the creation step.
                            sensorTypes.TryGetValue(sensorType, out sensorTypeChannels);
                        }

                        if (sensorTypeChannels == null)
                        {
                            sensorTypeChannels = new V();
                            sensorTypes[sensorType] = sensorTypeChannels;
                        }

                        // Whether a channel number reached twice is kept twice depends on V: a set
                        // keeps one, a list keeps both.
                        sensorTypeChannels.Add(chanNum);
                    }
                }
            }
        }

        /// <summary>
        /// Flat form collecting only the sensor types, with the same clearing and lazy creation;
        /// duplicates across channels are kept or merged according to T.
        /// </summary>
        public static void AllAvailableSensorTypes<T>(this IFeedbackClassRegistry feedbackClassRegistry,
                                   TeldeTix.Activation.IFeedbackActivationManager? feedbackActivationManager,
                                   ref T? sensorTypes)
            where T : class, ICollection<DeviceSensorType>, new()
        {
            /* Clean up current sensor types collection if the caller passed in non-null reference */
            sensorTypes?.Clear();

            if (feedbackActivationManager == null)
            {
                return;
            }

            for (int feedbackClassIndex = 0; feedbackClassIndex < feedbackClassRegistry.FeedbackClassCount; ++feedbackClassIndex)
            {
                var feedbackClass = feedbackClassRegistry.GetFeedbackClassAt(feedbackClassIndex);

                if (!feedbackActivationManager.IsFeedbackClassActive(feedbackClass.Name))
                {
                    continue;
                }

                for (int chanNumIndex = 0; chanNumIndex < feedbackClass.ChannelNumbers.Count; ++chanNumIndex)
                {
                    var chanNum = feedbackClass.ChannelNumbers[chanNumIndex];

                    var chanSensorTypes = feedbackClass.ChannelSensorTypes((FeedbackChannelNumberId) chanNum);
                    if (chanSensorTypes.Count == 0)
                    {
                        continue;
                    }

                    foreach (var sensorType in chanSensorTypes)
                    {
                        if (sensorTypes == null)
                        {
                            sensorTypes = new T();
                        }
                        sensorTypes.Add(sensorType);
                    }
                }
            }
        }
    }
}
