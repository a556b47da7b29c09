/*
 * Identifies a feedback channel by a class name plus a FeedbackChannelNumberId, optionally with
 * calibration settings. The convenience constructors chain into the main one, which turns a null
 * name into an empty string, derives IsValid and formats the string once. Equality requires that
 * both handles have or both lack settings, that any settings are approximately equal, an ordinal
 * name match and channel-id equality. Channel-id equality treats zero-based and one-based numbers
 * for the same channel as equal. The hash XORs the same parts.
 */
using System;

namespace TeldeTix
{
    public struct FeedbackChannelHandle : IEquatable<FeedbackChannelHandle>
    {
        public readonly string ClassName;

        public readonly FeedbackChannelNumberId ChannelNumberId;

        public readonly bool IsValid;

        public readonly string ToStringResult;

        public readonly FeedbackChannelCalibrationSettings? CalibrationSettings;

        public FeedbackChannelHandle(string className,FeedbackChannelNumberId channelNumberId,
                FeedbackChannelCalibrationSettings? calibrationSettings)
        {
            ClassName = className ?? string.Empty;
            ChannelNumberId = channelNumberId;
            // Valid only with a valid id and a non-empty name; e.g. name "x" with
            // FeedbackChannelNumberId.Invalid gives false, and so does a null name with any id.
            IsValid = ChannelNumberId.IsValid&&!string.IsNullOrEmpty(ClassName);
            CalibrationSettings = calibrationSettings;
            if (!CalibrationSettings.HasValue) {
                ToStringResult = string.Format("{{ feedback class name: {0}, channel number id: {1} }}",
                        ClassName,ChannelNumberId);
            } else {
                ToStringResult = string.Format(
                        "{{ feedback class name: {0}, channel number id: {1}, calibration settings: {2} }}",
                        ClassName,ChannelNumberId,CalibrationSettings.Value);
            }
        }

        /// <summary>
        /// Without an explicit id, the channel is channel-list index 0, which
        /// FeedbackClass.ChannelNumberById resolves to the class's first channel number.
        /// </summary>
        public FeedbackChannelHandle(string className) :
            this(className,FeedbackChannelNumberId.FromChannelNumberIndex(0),null)
        {
        }

        public FeedbackChannelHandle(string className,FeedbackChannelNumberId channelNumberId) :
            this(className,channelNumberId,null)
        {
        }

        public FeedbackChannelHandle(string className,FeedbackChannelCalibrationSettings? calibrationSettings) :
            this(className,FeedbackChannelNumberId.FromChannelNumberIndex(0),calibrationSettings)
        {
        }

        /// <summary>
        /// Copies the name and calibration settings from another handle and replaces only the
        /// channel id.
        /// </summary>
        public FeedbackChannelHandle(FeedbackChannelHandle other,FeedbackChannelNumberId channelNumberId) :
            this(other.ClassName,channelNumberId,other.CalibrationSettings)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj==null) {
                return false;
            }
            if (!(obj is FeedbackChannelHandle)) {
                return false;
            }
            return Equals((FeedbackChannelHandle)obj);
        }

        public bool Equals(FeedbackChannelHandle other)
        {
            // A handle with calibration settings never equals one without them, even when name and
            // channel match.
            if (CalibrationSettings.HasValue!=other.CalibrationSettings.HasValue) {
                return false;
            }
            if (CalibrationSettings.HasValue) {
                if (!CalibrationSettings.Value.Equals(other.CalibrationSettings.Value)) {
                    return false;
                }
            }
            // The name comparison is ordinal and case-sensitive; FeedbackChannelNumberId equality
            // makes, e.g., zero-based 2 and one-based 3 match.
            return ((ClassName.Equals(other.ClassName))&&(ChannelNumberId==other.ChannelNumberId));
        }

        public override int GetHashCode()
        {
            int r = 0;
            if (CalibrationSettings.HasValue) {
                r = r^CalibrationSettings.Value.GetHashCode();
            }
            // XOR makes the result independent of the order of the parts; without calibration
            // settings the hash is just the name hash XOR the id hash.
            r = r^ClassName.GetHashCode();
            r = r^ChannelNumberId.GetHashCode();
            return r;
        }

        public static bool operator ==(FeedbackChannelHandle a,FeedbackChannelHandle b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FeedbackChannelHandle a,FeedbackChannelHandle b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return ToStringResult;
        }
    }
} // namespace TeldeTix
