/*
 * Immutable pair of float levels, starting and target. Equality is tolerance-based through
 * Mathf.Approximately, the hash is built from the integer parts of both levels, and the string
 * form is formatted once in the constructor.
 */
using System;
using UnityEngine;

namespace TeldeTix
{
    public struct FeedbackChannelCalibrationSettings : IEquatable<FeedbackChannelCalibrationSettings>
    {
        public readonly float StartingLevel;

        public readonly float TargetLevel;

        public readonly string ToStringResult;

        public FeedbackChannelCalibrationSettings(float startingLevel,float targetLevel)
        {
            StartingLevel = startingLevel;

            TargetLevel = targetLevel;

            // Formatted once here, so ToString only returns the stored string; the doubled braces
            // produce literal braces in the output.
            ToStringResult = string.Format("{{ starting level: {0}, target level: {1} }}",
                    StartingLevel,TargetLevel);
        }

        /// <summary>
        /// Integer hash of a float: the floor for magnitudes of 1 and above, otherwise 0, so nearby
        /// fractions share one hash. Example: 2.7 gives 2, 0.5 gives 0, -2.7 gives -2.
        /// </summary>
        public static int GetHashCode(float value)
        {
            int r = 0;
            if (value>=+0.0f) {
                r = Mathf.FloorToInt(value);
            } else {
                r = 0-Mathf.FloorToInt(-0.0f-value);
            }
            return r;
        }

        public override bool Equals(object obj)
        {
            if (obj==null) {
                return false;
            }
            if (!(obj is FeedbackChannelCalibrationSettings)) {
                return false;
            }
            return Equals((FeedbackChannelCalibrationSettings)obj);
        }

        public bool Equals(FeedbackChannelCalibrationSettings other)
        {
            // Two settings are equal when each level is approximately equal to its counterpart
            // under Mathf.Approximately, so tiny float differences from arithmetic do not break
            // equality.
            return Mathf.Approximately(StartingLevel,other.StartingLevel)&&
                Mathf.Approximately(TargetLevel,other.TargetLevel);
        }

        public override int GetHashCode()
        {
            // XORs the integer hashes of both levels; e.g. levels 2.7 and 3.1 give 2 ^ 3 = 1, and
            // levels with equal integer parts, such as 2.7 and 2.2, cancel to 0.
            return GetHashCode(StartingLevel)^GetHashCode(TargetLevel);
        }

        public static bool operator ==(FeedbackChannelCalibrationSettings a,FeedbackChannelCalibrationSettings b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FeedbackChannelCalibrationSettings a,FeedbackChannelCalibrationSettings b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return ToStringResult;
        }
    }
} // namespace TeldeTix
