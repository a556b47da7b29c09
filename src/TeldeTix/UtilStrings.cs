using UnityEngine;
using UnityEngine.SceneManagement;
using System;

#if UNITY_5_3 || UNITY_5_4 || UNITY_5_5 || UNITY_5_6 || UNITY_5_7 || UNITY_5_8 || UNITY_5_9 || UNITY_2017 || UNITY_2018 || UNITY_2019 || UNITY_2020
    using UnityEngine.SceneManagement;
#endif

namespace TeldeTix
{
    /// <summary>
    /// Static class containing string helper functions.
    /// </summary>
    public static class UtilStrings
    {
        #region String functions

        /// <summary>
        /// Returns input string after calling Trim() on it.  If null is passed, empty string is returned.
        /// </summary>
        public static string TrimSpace(string untrimmed)
        {
            if (string.IsNullOrEmpty(untrimmed))
                return String.Empty;

            return untrimmed.Trim();
        }
        
        /// <summary>
        /// Replaces ', ", and & chars with their escaped equivalents.
        /// </summary>
        public static string ReplaceUnsafeChars(string source)

        {
            source = source.Replace("&", "&amp;");
            source = source.Replace("'", "&apos;");
            source = source.Replace("\"", "&quot;");
            return source;
        }

        #endregion

    }
}
