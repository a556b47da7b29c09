/*
 * Models a feedback channel in three ways: as a zero-based number, as a one-based number or as a
 * non-negative index into a class's channel list. FeedbackChannelNumberId is a tagged value that
 * can hold any of these and converts back to either numbering. Zero-based and one-based numbers
 * convert implicitly into each other by adding or subtracting 1. Public constructors log an error
 * for out-of-range input and store a sentinel with IsSet false, while the static Invalid fields
 * use a private constructor that skips the log. One-based numbers also rewrite measurement ID
 * strings that carry an "_D<number>" channel suffix.
 */
using System;
using UnityEngine;

namespace TeldeTix
{
    public struct ZeroBasedFeedbackChannelNumber : IEquatable<ZeroBasedFeedbackChannelNumber>,
            IComparable<ZeroBasedFeedbackChannelNumber>,IComparable<OneBasedFeedbackChannelNumber>
    {
        public readonly int Value;

        public readonly bool IsSet;

        public ZeroBasedFeedbackChannelNumber(int value) : this(value,true) {
        }

        /// <summary>
        /// Values below 0 are unset: e.g. -3 logs an error and stores int.MinValue with IsSet
        /// false, so all unset values compare equal to each other.
        /// </summary>
        private ZeroBasedFeedbackChannelNumber(int value,bool logError)
        {
            IsSet = value>=0;
            Value = IsSet ? value : int.MinValue;
            if (!IsSet & logError) {
                Debug.LogError("value "+value+" is out of range");
            }
        }

        /// <summary>
        /// True only for channel 0, the first channel in this numbering.
        /// </summary>
        public bool IsBase {
            get {
                return 0==Value;
            }
        }

        public bool Equals(ZeroBasedFeedbackChannelNumber other)
        {
            return Value==other.Value;
        }

        /// <summary>
        /// After the equality check, &gt;= acts as strictly greater, so only 1, 0 or -1 are
        /// returned; unset values sort before every set value because their Value is int.MinValue.
        /// </summary>
        public int CompareTo(ZeroBasedFeedbackChannelNumber other)
        {
            if (Value==other.Value) {
                return 0;
            }
            if (Value>=other.Value) {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// The one-based number is converted by subtracting 1 first, so one-based 3 compares equal
        /// to zero-based 2.
        /// </summary>
        public int CompareTo(OneBasedFeedbackChannelNumber other)
        {
            return CompareTo((ZeroBasedFeedbackChannelNumber)other);
        }

        public override bool Equals(object obj)
        {
            if (obj==null) {
                return false;
            }
            if (!(obj is ZeroBasedFeedbackChannelNumber)) {
                return false;
            }
            return Equals((ZeroBasedFeedbackChannelNumber)obj);
        }

        /// <summary>
        /// The hash is the stored number itself, which is consistent with Equals comparing only
        /// Value.
        /// </summary>
        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static bool operator ==(ZeroBasedFeedbackChannelNumber a,ZeroBasedFeedbackChannelNumber b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ZeroBasedFeedbackChannelNumber a,ZeroBasedFeedbackChannelNumber b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Adds 1, e.g. zero-based 0 becomes one-based 1; an unset value becomes int.MinValue + 1,
        /// which the one-based constructor rejects with a logged error, so the result is also
        /// unset.
        /// </summary>
        public static implicit operator OneBasedFeedbackChannelNumber(ZeroBasedFeedbackChannelNumber n)
        {
            return new OneBasedFeedbackChannelNumber(n.Value+1);
        }

        /// <summary>
        /// Built through the non-logging constructor, so static initialization writes nothing to
        /// the log.
        /// </summary>
        public static readonly ZeroBasedFeedbackChannelNumber Invalid =
            new ZeroBasedFeedbackChannelNumber(int.MinValue,false);
    }

    /// <summary>
    /// Position in a class's channel list (see FeedbackClass.ChannelNumberById). Like the
    /// zero-based number, it rejects negatives with a logged error and stores the int.MinValue
    /// sentinel, but it has no conversions or ordering.
    /// </summary>
    public struct FeedbackChannelNumberIndex : IEquatable<FeedbackChannelNumberIndex>
    {
        public readonly int Value;

        public readonly bool IsSet;

        public FeedbackChannelNumberIndex(int value) : this(value,true) {
        }

        private FeedbackChannelNumberIndex(int value,bool logError)
        {
            IsSet = value>=0;
            Value = IsSet ? value : int.MinValue;
            if (!IsSet & logError) {
                Debug.LogError("value "+value+" is out of range");
            }
        }

        public bool Equals(FeedbackChannelNumberIndex other)
        {
            return Value==other.Value;
        }

        public override bool Equals(object obj)
        {
            if (obj==null) {
                return false;
            }
            if (!(obj is FeedbackChannelNumberIndex)) {
                return false;
            }
            return Equals((FeedbackChannelNumberIndex)obj);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static bool operator ==(FeedbackChannelNumberIndex a,FeedbackChannelNumberIndex b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FeedbackChannelNumberIndex a,FeedbackChannelNumberIndex b)
        {
            return !a.Equals(b);
        }

        public static readonly FeedbackChannelNumberIndex Invalid =
            new FeedbackChannelNumberIndex(int.MinValue,false);
    }

    public struct OneBasedFeedbackChannelNumber :
            IEquatable<OneBasedFeedbackChannelNumber>,IComparable<OneBasedFeedbackChannelNumber>,
            IComparable<ZeroBasedFeedbackChannelNumber>
    {
        public readonly int Value;

        public readonly bool IsSet;

        public OneBasedFeedbackChannelNumber(int value) : this(value,true) {
        }

        /// <summary>
        /// One-based numbers must be at least 1, so 0 is rejected too. The sentinel is int.MinValue
        /// + 1, which the zero-based conversion turns into exactly the zero-based sentinel,
        /// int.MinValue, without overflow; the zero-based constructor still logs an error for it.
        /// </summary>
        private OneBasedFeedbackChannelNumber(int value,bool logError)
        {
            IsSet = value>0;
            Value = IsSet ? value : int.MinValue+1;
            if (!IsSet & logError) {
                Debug.LogError("value "+value+" is out of range");
            }
        }

        /// <summary>
        /// True only for channel 1, the channel that carries no suffix in measurement IDs.
        /// </summary>
        public bool IsBase {
            get {
                return 1==Value;
            }
        }

        public bool Equals(OneBasedFeedbackChannelNumber other)
        {
            return Value==other.Value;
        }

        public int CompareTo(OneBasedFeedbackChannelNumber other)
        {
            if (Value==other.Value) {
                return 0;
            }
            if (Value>=other.Value) {
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// The zero-based number is converted by adding 1 first, so zero-based 2 compares equal to
        /// one-based 3.
        /// </summary>
        public int CompareTo(ZeroBasedFeedbackChannelNumber other)
        {
            return CompareTo((OneBasedFeedbackChannelNumber)other);
        }

        public override bool Equals(object obj)
        {
            if (obj==null) {
                return false;
            }
            if (!(obj is OneBasedFeedbackChannelNumber)) {
                return false;
            }
            return Equals((OneBasedFeedbackChannelNumber)obj);
        }

        public override int GetHashCode()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static bool operator ==(OneBasedFeedbackChannelNumber a,OneBasedFeedbackChannelNumber b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(OneBasedFeedbackChannelNumber a,OneBasedFeedbackChannelNumber b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Subtracts 1, e.g. one-based 1 becomes zero-based 0.
        /// </summary>
        public static implicit operator ZeroBasedFeedbackChannelNumber(OneBasedFeedbackChannelNumber n)
        {
            return new ZeroBasedFeedbackChannelNumber(n.Value-1);
        }

        /// <summary>
        /// Rewrites measurementIdBase for this channel and reports in replacedChannelNumber which
        /// channel the input named; channel 1 uses no suffix and other channels use
        /// "_D&lt;number&gt;". With this = 3, "HR" gives "HR_D3" with replaced 1, and "HR_D2" gives
        /// "HR_D3" with replaced 2. With this = 1, "HR_D2" gives "HR".
        /// </summary>
        public string BuildMeasurementId(string measurementIdBase,
                out OneBasedFeedbackChannelNumber replacedChannelNumber)
        {
            // Stays Invalid when this number is unset or when the base ID is null or empty.
            replacedChannelNumber = OneBasedFeedbackChannelNumber.Invalid;
            // If the channel number is invalid return the base measurement ID.
            if (!IsSet) {
                return measurementIdBase;
            }
            // If the base measurement ID is null or empty return it as is.
            if (string.IsNullOrEmpty(measurementIdBase)) {
                return measurementIdBase;
            }
            // If the base measurement ID ends with a channel number suffix then use it:
            int channelSuffixDashIndex = measurementIdBase.LastIndexOf('_');
            int channelNumber;
            // The suffix counts only if the last '_' is followed by 'D' and at least one more
            // character that int.TryParse accepts. Inputs such as "A_Dx" or "A_B" fall through and
            // get a new suffix, e.g. "A_Dx" becomes "A_Dx_D3" for channel 3.
            if ((0<=channelSuffixDashIndex) && ((channelSuffixDashIndex+2)<measurementIdBase.Length) &&
                    ('D'==measurementIdBase[channelSuffixDashIndex+1]) &&
                    int.TryParse(measurementIdBase.Substring(channelSuffixDashIndex+2),out channelNumber)) {
                // A parsed 0 or negative number, as in "A_D0", logs an error here and leaves
                // replacedChannelNumber unset, yet the ID is still rewritten, e.g. to "A_D3" for
                // channel 3.
                replacedChannelNumber = new OneBasedFeedbackChannelNumber(channelNumber);
                if (IsBase) {
                    return measurementIdBase.Substring(0,channelSuffixDashIndex);
                }
                // Keeps the text up to and including "_D" and appends this channel's number.
                return measurementIdBase.Substring(0,channelSuffixDashIndex+2)+Value;
            }
            // If the base measurement ID does not end with a channel number suffix then add one and return it:
            replacedChannelNumber = new OneBasedFeedbackChannelNumber(1);
            // An ID with no suffix already names channel 1, so channel 1 returns it unchanged.
            if (IsBase) {
                return measurementIdBase;
            }
            return measurementIdBase+"_D"+Value;
        }

        /// <summary>
        /// Performs the same rewrite but discards which channel the input named.
        /// </summary>
        public string BuildMeasurementId(string measurementIdBase)
        {
            OneBasedFeedbackChannelNumber replacedChannelNumber;
            return BuildMeasurementId(measurementIdBase,out replacedChannelNumber);
        }

        public static readonly OneBasedFeedbackChannelNumber Invalid =
            new OneBasedFeedbackChannelNumber(int.MinValue+1,false);
    }

    /// <summary>
    /// Tagged channel id: ValueType says whether Value is an index, a zero-based number or a
    /// one-based number, and Invalid carries int.MinValue. Because the constructor is private,
    /// instances come only from the conversions and from Invalid.
    /// </summary>
    public struct FeedbackChannelNumberId : IEquatable<FeedbackChannelNumberId>
    {
        public readonly int Value;

        public readonly FeedbackChannelNumberIdValueType ValueType;

        public readonly string ToStringResult;

        private FeedbackChannelNumberId(int value,FeedbackChannelNumberIdValueType valueType)
        {
            ValueType = valueType;
            Value = value;
            ToStringResult = string.Format("{{ value type: {0}, value: {1} }}",ValueType,Value);
        }

        public bool IsValid {
            get {
                return FeedbackChannelNumberIdValueType.Invalid!=ValueType;
            }
        }

        public bool Equals(FeedbackChannelNumberId other)
        {
            // Index ids equal only other index ids with the same Value. Zero-based and one-based
            // ids also compare across types by converting the other side, e.g. zero-based 2 equals
            // one-based 3. Two Invalid ids are always equal.
            switch (ValueType) {
            case FeedbackChannelNumberIdValueType.Invalid:
                if (FeedbackChannelNumberIdValueType.Invalid==other.ValueType) {
                    return true;
                }
                break;
            case FeedbackChannelNumberIdValueType.ChannelNumberIndex:
                if (FeedbackChannelNumberIdValueType.ChannelNumberIndex==other.ValueType) {
                    return Value==other.Value;
                }
                break;
            case FeedbackChannelNumberIdValueType.ZeroBasedChannelNumber:
                if (FeedbackChannelNumberIdValueType.ZeroBasedChannelNumber==other.ValueType) {
                    return Value==other.Value;
                }
                if (FeedbackChannelNumberIdValueType.OneBasedChannelNumber==other.ValueType) {
                    return Value==((ZeroBasedFeedbackChannelNumber)FeedbackChannelNumber.OneBased(other.Value)).Value;
                }
                break;
            case FeedbackChannelNumberIdValueType.OneBasedChannelNumber:
                if (FeedbackChannelNumberIdValueType.OneBasedChannelNumber==other.ValueType) {
                    return Value==other.Value;
                }
                if (FeedbackChannelNumberIdValueType.ZeroBasedChannelNumber==other.ValueType) {
                    return Value==((OneBasedFeedbackChannelNumber)FeedbackChannelNumber.ZeroBased(other.Value)).Value;
                }
                break;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            if (obj==null) {
                return false;
            }
            if (!(obj is FeedbackChannelNumberId)) {
                return false;
            }
            return Equals((FeedbackChannelNumberId)obj);
        }

        public override int GetHashCode()
        {
            // Hashes one-based values as zero-based, so cross-type equal ids (zero-based 0,
            // one-based 1) hash alike.
            if (FeedbackChannelNumberIdValueType.OneBasedChannelNumber==ValueType) {
                return Value-1;
            }
            return Value;
        }

        public override string ToString()
        {
            return ToStringResult;
        }

        public static bool operator ==(FeedbackChannelNumberId a,FeedbackChannelNumberId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FeedbackChannelNumberId a,FeedbackChannelNumberId b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// In this and the next two conversions, unset inputs map to Invalid instead of keeping
        /// their sentinels, so IsValid reports them as invalid.
        /// </summary>
        public static implicit operator FeedbackChannelNumberId(OneBasedFeedbackChannelNumber n)
        {
            if (!n.IsSet) {
                return Invalid;
            }
            return new FeedbackChannelNumberId(n.Value,FeedbackChannelNumberIdValueType.OneBasedChannelNumber);
        }

        public static implicit operator FeedbackChannelNumberId(ZeroBasedFeedbackChannelNumber n)
        {
            if (!n.IsSet) {
                return Invalid;
            }
            return new FeedbackChannelNumberId(n.Value,FeedbackChannelNumberIdValueType.ZeroBasedChannelNumber);
        }

        public static implicit operator FeedbackChannelNumberId(FeedbackChannelNumberIndex index)
        {
            if (!index.IsSet) {
                return Invalid;
            }
            return new FeedbackChannelNumberId(index.Value,FeedbackChannelNumberIdValueType.ChannelNumberIndex);
        }

        /// <summary>
        /// A negative index logs an error in FeedbackChannelNumberIndex and yields Invalid.
        /// </summary>
        public static FeedbackChannelNumberId FromChannelNumberIndex(int index)
        {
            return (FeedbackChannelNumberId)new FeedbackChannelNumberIndex(index);
        }

        /// <summary>
        /// Only numbered ids convert: zero-based ids go through the implicit +1, e.g. zero-based 4
        /// gives one-based 5, while index ids and Invalid throw InvalidOperationException.
        /// </summary>
        public static explicit operator OneBasedFeedbackChannelNumber(FeedbackChannelNumberId id)
        {
            if (FeedbackChannelNumberIdValueType.OneBasedChannelNumber==id.ValueType) {
                return FeedbackChannelNumber.OneBased(id.Value);
            }
            if (FeedbackChannelNumberIdValueType.ZeroBasedChannelNumber==id.ValueType) {
                return FeedbackChannelNumber.ZeroBased(id.Value);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Mirror of the one-based conversion: one-based 5 gives zero-based 4, and index ids and
        /// Invalid also throw.
        /// </summary>
        public static explicit operator ZeroBasedFeedbackChannelNumber(FeedbackChannelNumberId id)
        {
            if (FeedbackChannelNumberIdValueType.OneBasedChannelNumber==id.ValueType) {
                return FeedbackChannelNumber.OneBased(id.Value);
            }
            if (FeedbackChannelNumberIdValueType.ZeroBasedChannelNumber==id.ValueType) {
                return FeedbackChannelNumber.ZeroBased(id.Value);
            }
            throw new InvalidOperationException();
        }

        public static readonly FeedbackChannelNumberId Invalid =
            new FeedbackChannelNumberId(int.MinValue,FeedbackChannelNumberIdValueType.Invalid);
    }

    /// <summary>
    /// Shorthand factories that go through the logging public constructors, so out-of-range values
    /// log an error.
    /// </summary>
    public static class FeedbackChannelNumber
    {
        public static ZeroBasedFeedbackChannelNumber ZeroBased(int value)
        {
            return new ZeroBasedFeedbackChannelNumber(value);
        }

        public static OneBasedFeedbackChannelNumber OneBased(int value)
        {
            return new OneBasedFeedbackChannelNumber(value);
        }
    }
} // namespace TeldeTix
