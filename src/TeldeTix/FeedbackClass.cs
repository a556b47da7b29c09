/*
 * Describes a feedback class: its names, characteristic and description texts, measurement IDs,
 * flags, and its one-based channel numbers with the sensor types of each channel. Subclasses fill
 * everything through protected setters. Readers get empty strings in place of null text and empty
 * collections in place of missing data. ChannelNumberById turns any FeedbackChannelNumberId into a
 * one-based number, resolving indices against the channel list, and ChannelSensorTypes uses that
 * number as its dictionary key.
 */
using UnityEngine;

using TeldeTix.Biofeedback;
using TeldeTix.Collections;

namespace TeldeTix
{
    public class FeedbackClass
    {
        private string name;

        private string userFriendlyName;

        private string shortCharacteristic;
        private string shortCharacteristicCapitalized;

        private string characteristic;

        private string primaryMeasurementID;
        private string absoluteMeasurementID;

        private string description;

        private bool isActual;

        private bool isAutomatic;

        /// <summary>
        /// Unlike the other flags, which start false, this one starts true.
        /// </summary>
        private bool isStatistical = true;

        private ReadOnlyArrayView<OneBasedFeedbackChannelNumber> channelNumbers =
            ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty;

        private ReadOnlyDictionaryView<OneBasedFeedbackChannelNumber,IReadOnlyCollection<DeviceSensorType>>
            channelSensorTypes;

        public bool IsActual {
            get {
                return isActual;
            }

            protected set {
                isActual = value;
            }
        }

        public string Name {
            get {
                return name;
            }

            protected set {
                name = value;
            }
        }

        public string UserFriendlyName {
            get {
                return userFriendlyName;
            }

            protected set {
                userFriendlyName = value;
            }
        }

        public bool IsAutomatic {
            get {
                return isAutomatic;
            }

            protected set {
                isAutomatic = value;
            }
        }

        public bool IsStatistical {
            get {
                return isStatistical;
            }

            protected set {
                isStatistical = value;
            }
        }

        public string ShortCharacteristic {
            get {
                return shortCharacteristic ?? string.Empty;
            }
            protected set {
                shortCharacteristic = value;
            }
        }

        public string ShortCharacteristicCapitalized {
            get {
                // Computed on the first read while the cache is null and kept until the protected
                // setter replaces it; e.g. "heart rate" gives "Heart rate", and a null or empty
                // short characteristic gives an empty string.
                if (shortCharacteristicCapitalized==null) {
                    if (string.IsNullOrEmpty(shortCharacteristic)) {
                        shortCharacteristicCapitalized = string.Empty;
                    } else {
                        shortCharacteristicCapitalized = char.ToUpper(shortCharacteristic[0])+
                            shortCharacteristic.Remove(0,1);
                    }
                }
                return shortCharacteristicCapitalized;
            }
            protected set {
                shortCharacteristicCapitalized = value;
            }
        }

        public string Characteristic {
            get {
                return characteristic ?? string.Empty;
            }
            protected set {
                characteristic = value;
            }
        }

        public string PrimaryMeasurementID {
            get {
                return primaryMeasurementID ?? string.Empty;
            }
            protected set {
                primaryMeasurementID = value;
            }
        }

        public string AbsoluteMeasurementID {
            get {
                return absoluteMeasurementID ?? string.Empty;
            }
            protected set {
                absoluteMeasurementID = value;
            }
        }

        public string Description {
            get {
                return description ?? string.Empty;
            }
            protected set {
                description = value;
            }
        }

        /// <summary>
        /// Counts the entries in the channel list, so it is 0 until SetChannelNumbers supplies a
        /// list.
        /// </summary>
        public int ChannelCount {
            get {
                return ChannelNumbers.Count;
            }
        }

        public IReadOnlyList<OneBasedFeedbackChannelNumber> ChannelNumbers {
            get {
                return channelNumbers;
            }
        }

        /// <summary>
        /// A null map or a channel without an entry gives an empty collection rather than null.
        /// </summary>
        public IReadOnlyCollection<DeviceSensorType> ChannelSensorTypes(FeedbackChannelNumberId id)
        {
            if (channelSensorTypes==null) {
                return ReadOnlyCollectionView<DeviceSensorType>.Empty;
            }
            IReadOnlyCollection<DeviceSensorType> sensorTypes;
            channelSensorTypes.TryGetValue(ChannelNumberById(id),out sensorTypes);
            // When the lookup leaves sensorTypes null, the empty view is returned instead.
            return sensorTypes ?? ReadOnlyCollectionView<DeviceSensorType>.Empty;
        }

        protected void SetChannelSensorTypes(
                ReadOnlyDictionaryView<OneBasedFeedbackChannelNumber,IReadOnlyCollection<DeviceSensorType>>
                newChannelSensorTypes)
        {
            // Null is accepted here; ChannelSensorTypes and GetChannelSensorTypes substitute empty
            // views for it.
            channelSensorTypes = newChannelSensorTypes;
        }

        protected ReadOnlyDictionaryView<OneBasedFeedbackChannelNumber,IReadOnlyCollection<DeviceSensorType>>
            GetChannelSensorTypes()
        {
            return channelSensorTypes ??
                ReadOnlyDictionaryView<OneBasedFeedbackChannelNumber,IReadOnlyCollection<DeviceSensorType>>.Empty;
        }

        /// <summary>
        /// Index ids are looked up in channelNumbers, e.g. index 1 with channels [2, 5] gives 5 and
        /// index 2 gives Invalid. Numbered ids are converted without checking that the class has
        /// that channel, e.g. zero-based 0 gives one-based 1.
        /// </summary>
        public OneBasedFeedbackChannelNumber ChannelNumberById(FeedbackChannelNumberId id)
        {
            if (!id.IsValid) {
                return OneBasedFeedbackChannelNumber.Invalid;
            }
            switch (id.ValueType) {
            case FeedbackChannelNumberIdValueType.ChannelNumberIndex:
                // Valid index ids are never negative, so only the upper bound needs checking.
                if (id.Value >= channelNumbers.Count) {
                    return OneBasedFeedbackChannelNumber.Invalid;
                }
                return channelNumbers[id.Value];
            case FeedbackChannelNumberIdValueType.OneBasedChannelNumber:
                return FeedbackChannelNumber.OneBased(id.Value);
            case FeedbackChannelNumberIdValueType.ZeroBasedChannelNumber:
                return FeedbackChannelNumber.ZeroBased(id.Value);
            default:
                return OneBasedFeedbackChannelNumber.Invalid;
            }
        }

        protected void SetChannelNumbers(ReadOnlyArrayView<OneBasedFeedbackChannelNumber> newChannelNumbers)
        {
            // Null becomes the empty view, so ChannelNumbers and ChannelCount never see null.
            channelNumbers = newChannelNumbers ?? ReadOnlyArrayView<OneBasedFeedbackChannelNumber>.Empty;
        }

        protected ReadOnlyArrayView<OneBasedFeedbackChannelNumber> GetChannelNumbers()
        {
            return channelNumbers;
        }
    }
} // namespace TeldeTix
