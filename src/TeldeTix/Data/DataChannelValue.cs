/*
 * A float reading that may be unset and may carry a tri-state error flag, with equality,
 * formatting and conversions that all respect the unset state. Only the constructor, and the
 * implicit float conversion that calls it, produce a set value; default(DataChannelValue) is
 * unset.
 */
#nullable enable

using System;
using UnityEngine;

namespace TeldeTix.Data
{
    public struct DataChannelValue : IEquatable<DataChannelValue>
    {
        public bool IsSet { get; private set; }

        public DataChannelValue(float data)
        {
            IsSet = true;
            this.isError = null;
            this.data = data;
        }

        bool? isError;
        float data;

        /// <summary>
        /// Both accessors throw on an unset value. Because this is a struct, setting IsError on a
        /// copy, such as one returned by a property, leaves the original unchanged.
        /// </summary>
        public bool? IsError
        {
            get
            {
                if (!IsSet) throw new InvalidOperationException("data channel value not set");
                return isError;
            }
            set
            {
                if (!IsSet) throw new InvalidOperationException("data channel value not set");
                isError = value;
            }
        }

        public float Get(float defaultValue = 0f)
        {
            return IsSet ? data : defaultValue;
        }

        public override bool Equals(object? other)
        {
            // A null object equals an unset value, so default(DataChannelValue).Equals(null) is
            // true.
            if (other == null) return !IsSet;
            if (!(other is DataChannelValue)) return false;
            return Equals((DataChannelValue)other);
        }

        /// <summary>
        /// Two unset values are equal. For set values the error flags count only when both are
        /// known, so true and null match, and the floats are compared with Mathf.Approximately.
        /// </summary>
        public bool Equals(DataChannelValue other)
        {
            if (IsSet != other.IsSet) return false;
            if (!IsSet) return true;
            return ( (!isError.HasValue || !other.isError.HasValue
                                        || isError.Value == other.isError.Value )
                     && Mathf.Approximately(data, other.data) );
        }

        public override int GetHashCode()
        {
            return IsSet ? data.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return IsSet ? data.ToString() : "";
        }

        #region Conversions

        public static implicit operator DataChannelValue(float data)
        {
            return new DataChannelValue(data);
        }

        /// <summary>
        /// Throws on unset; Get or the float? conversion avoid the exception.
        /// </summary>
        public static explicit operator float(DataChannelValue value)
        {
            if (!value.IsSet) throw new InvalidOperationException("data channel value not set");
            return value.data;
        }

        public static bool operator==(DataChannelValue a, DataChannelValue b) { return a.Equals(b); }
        public static bool operator!=(DataChannelValue a, DataChannelValue b) { return !a.Equals(b); }

        public static implicit operator float?(DataChannelValue value)
        {
            return value.IsSet ? new float?(value.data) : null;
        }

        #endregion
    }
}
