/*
 * Holds two value types used as filter keys for session statistics. The first is a session type
 * with an optional subtype. The second pairs that filter with two feedback strings and a flag for
 * sessions with null feedback. The filter's constructors turn invalid input (an empty type, or a
 * subtype without a type) into an empty filter whose ToString reports an error, and they build the
 * string that ToString returns once. Both structs define value equality and hash codes from their
 * fields, so they work with == and != and as dictionary keys.
 */
using UnityEngine;
using System;

namespace TeldeTix.SessionStatistics
{
    public struct SessionTypeFilter : IEquatable<SessionTypeFilter>
    {
        public readonly string SessionType;
        public readonly string SessionSubtype;

        public SessionTypeFilter(string sessionType)
        {
            SessionType = sessionType;
            SessionSubtype = null;
            if (SessionType == null)
            {
                ToStringResult = "{}";
                return;
            }
            // An empty type is treated as invalid: the type is cleared so IsEmpty becomes true,
            // but ToString reports "{ ERROR }" instead of "{}".
            if (SessionType == string.Empty)
            {
                ToStringResult = "{ ERROR }";
                SessionType = null;
                return;
            }

            ToStringResult = string.Format("{{ session type: {0} }}", SessionType);
        }

        public SessionTypeFilter(string sessionType, string sessionSubtype)
        {
            SessionType = sessionType;
            SessionSubtype = sessionSubtype;
            if (SessionType == null)
            {
                // A subtype without a type is invalid, so the subtype is dropped and the filter
                // ends empty with an error string. For example, (null, "x") and ("", "x") both end
                // with both fields null.
                if (SessionSubtype != null)
                {
                    ToStringResult = "{ ERROR }";
                    SessionSubtype = null;
                    return;
                }
                ToStringResult = "{}";
                return;
            }
            if (SessionType == string.Empty)
            {
                ToStringResult = "{ ERROR }";
                SessionType = null;
                SessionSubtype = null;
                return;
            }

            if (SessionSubtype == null)
                ToStringResult = string.Format("{{ session type: {0} }}", SessionType);
            else
                ToStringResult = string.Format("{{ session type: {0}, session subtype: {1} }}", SessionType, SessionSubtype);
        }

        /// <summary>
        /// The constructors keep a subtype only when a type is present, so a constructed filter
        /// always satisfies exactly one of IsFull, IsPartial and IsEmpty.
        /// </summary>
        public bool IsFull => SessionSubtype != null;
        public bool IsPartial => SessionType != null && SessionSubtype == null;
        public bool IsEmpty => SessionType == null;


        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is SessionTypeFilter)) return false;

            var p = (SessionTypeFilter)obj;
            return this.Equals(p);
        }

        /// <summary>
        /// Compares only the two strings, by value. ToStringResult is ignored, so an error filter
        /// equals the empty filter even though their ToString results differ.
        /// </summary>
        public bool Equals(SessionTypeFilter p)
        {
            if (this.SessionType != p.SessionType) return false;
            if (this.SessionSubtype != p.SessionSubtype) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // XORs the hashes of the non-null parts; null parts add nothing, so the empty filter
            // hashes to 0.
            int hash = 0;
            if (this.SessionType != null)
                hash = hash ^ this.SessionType.GetHashCode();
            if (this.SessionSubtype != null)
                hash = hash ^ this.SessionSubtype.GetHashCode();

            return hash;
        }

        public static bool operator ==(SessionTypeFilter a, SessionTypeFilter b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(SessionTypeFilter a, SessionTypeFilter b)
        {
            return !a.Equals(b);
        }




        /// <summary>
        /// Set only by the constructors, so default(SessionTypeFilter) returns null from ToString.
        /// </summary>
        public readonly string ToStringResult;
        public override string ToString() => ToStringResult;
    }

    public struct SessionTypeFilteringParameters : IEquatable<SessionTypeFilteringParameters>
    {
        public SessionTypeFilter SessionTypeFilter { readonly get; set; }
        public bool IncludeSessionsWithNullFeedback { readonly get; set; }



        public string SessionFeedback { readonly get => sessionFeedback; set => sessionFeedback = value; }
        /// <summary>
        /// Falls back to SessionFeedback while its own value is null or empty, so assigning ""
        /// restores the fallback.
        /// </summary>
        public string StatisticFeedback { get => string.IsNullOrEmpty(statisticFeedback) ? SessionFeedback : statisticFeedback; set => statisticFeedback = value; }



        // PRIVATE ----------
        private string sessionFeedback;
        private string statisticFeedback;




        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (!(obj is SessionTypeFilteringParameters)) return false;

            var p = (SessionTypeFilteringParameters)obj;
            return this.Equals(p);
        }

        /// <summary>
        /// StatisticFeedback is compared through its getter, so an unset statistic feedback equals
        /// one set explicitly to the same text as SessionFeedback.
        /// </summary>
        public bool Equals(SessionTypeFilteringParameters p)
        {
            if (this.IncludeSessionsWithNullFeedback != p.IncludeSessionsWithNullFeedback) return false;
            if (this.SessionFeedback != p.SessionFeedback) return false;
            if (this.StatisticFeedback != p.StatisticFeedback) return false;
            if (!this.SessionTypeFilter.Equals(p.SessionTypeFilter)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // The null-feedback flag is ORed into the lowest bit of the filter hash before the
            // feedback string hashes are XORed in.
            int hash = this.SessionTypeFilter.GetHashCode() | (IncludeSessionsWithNullFeedback ? 1 : 0);
            if (this.SessionFeedback != null)
                hash = hash ^ this.SessionFeedback.GetHashCode();
            if (this.StatisticFeedback != null)
                hash = hash ^ this.StatisticFeedback.GetHashCode();

            return hash;
        }

        public static bool operator ==(SessionTypeFilteringParameters a, SessionTypeFilteringParameters b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(SessionTypeFilteringParameters a, SessionTypeFilteringParameters b)
        {
            return !a.Equals(b);
        }

    }
}
