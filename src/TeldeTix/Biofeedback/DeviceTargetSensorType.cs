/*
 * Wraps a sensor type name as a string so it can be converted to and from DeviceSensorType, string
 * and a nullable DeviceSensorType, compared, and used as a dictionary key. There are two sentinel
 * values: Any holds an empty string and Null holds no string at all. The string conversion maps
 * null or empty input to the Null form after logging an error. Equality is ordinal on Value in
 * every Equals overload, while ordering uses string.CompareTo, which is culture-sensitive, and
 * places a null Value first.
 */
using System;
using UnityEngine;

namespace TeldeTix.Biofeedback
{
    [Serializable]
    public struct DeviceTargetSensorType : IEquatable<DeviceTargetSensorType>, IEquatable<string>, IComparable<DeviceTargetSensorType>, IComparable<string>
    {
        /// <summary>
        /// Built through the private constructor rather than the string conversion, so the empty
        /// string is kept and Any stays distinct from Null.
        /// </summary>
        public static readonly DeviceTargetSensorType Any = new DeviceTargetSensorType("");
        /// <summary>
        /// default leaves Value null; Equals, CompareTo and GetHashCode each handle that case
        /// explicitly.
        /// </summary>
        public static readonly DeviceTargetSensorType Null = default(DeviceTargetSensorType);


        public readonly string Value;

        private DeviceTargetSensorType(string value)
        {
            Value = value;
        }

        // conversion from DeviceSensorType to DeviceTargetSensorType
        public static implicit operator DeviceTargetSensorType(DeviceSensorType sensorType)
        {
            return new DeviceTargetSensorType(sensorType.ToString());
        }

        public static implicit operator DeviceTargetSensorType(string sensorType)
        {
            if (string.IsNullOrEmpty(sensorType))
            {
                Debug.LogError("Sensor type must not be null nor empty");
                // Empty input is turned into null too, so converting "" this way yields Null, not
                // Any.
                sensorType = null;
            }

            return new DeviceTargetSensorType(sensorType);
        }

        // conversion from DeviceTargetSensorType to string
        public static implicit operator string(DeviceTargetSensorType targetSensorType)
        {
            return targetSensorType.Value;
        }

        // conversion from DeviceTargetSensorType to DeviceSensorType
        public static implicit operator DeviceSensorType? (DeviceTargetSensorType targetSensorType)
        {
            if (string.IsNullOrEmpty(targetSensorType.Value))
            {
                return null;
            }

            try
            {
                // Enum.Parse here is case-sensitive and throws on an unknown name; the catch turns
                // that into null, so an unmatched name and Null both convert to no value.
                DeviceSensorType sensorType = (DeviceSensorType) Enum.Parse(typeof(DeviceSensorType), targetSensorType.Value);
                return sensorType;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override string ToString()
        {
            return Value;
        }

        public override bool Equals(object other)
        {
            // A null Value equals a null reference, so Null.Equals(null) is true while
            // Any.Equals(null) is false.
            if (Value == null && other == null)
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            if (other is DeviceTargetSensorType)
            {
                DeviceTargetSensorType targetSensorType = (DeviceTargetSensorType) other;
                return Equals(targetSensorType);
            }

            if (other is string)
            {
                // Wraps through the private constructor, so an empty string compares equal to Any
                // without going through the logging conversion.
                return Equals(new DeviceTargetSensorType(other.ToString()));
            }

            return false;
        }

        // to avoid boxing DeviceTargetSensorType
        public bool Equals(DeviceTargetSensorType other)
        {
            // Catches both Values being null, and the same string instance, before the null check
            // below.
            if (ReferenceEquals(Value, other.Value))
            {
                return true;
            }

            if (Value == null)
            {
                return false;
            }

            return Value.Equals(other.Value);
        }

        public bool Equals(string other)
        {
            if (ReferenceEquals(Value, other))
            {
                return true;
            }

            if (Value == null)
            {
                return false;
            }

            return Value.Equals(other);
        }

        public int CompareTo(string other)
        {
            // Goes through the implicit string conversion, so a null or empty argument logs an
            // error and compares as Null; Any.CompareTo("") therefore returns 1.
            return CompareTo((DeviceTargetSensorType)other);
        }

        public int CompareTo(DeviceTargetSensorType other)
        {
            if (ReferenceEquals(Value, other.Value))
            {
                return 0;
            }

            if (Value == null)
            {
                return -1;
            }

            if (other.Value == null)
            {
                return 1;
            }

            return Value.CompareTo(other.Value);
        }

        public override int GetHashCode()
        {
            // Null hashes to 0, and equal Values give equal hashes, matching Equals.
            if (Value == null)
            {
                return 0;
            }

            return Value.GetHashCode();
        }


        public static bool operator ==(DeviceTargetSensorType a, string b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(DeviceTargetSensorType a, string b)
        {
            return !a.Equals(b);
        }
    }
}
