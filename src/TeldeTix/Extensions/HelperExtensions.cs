/*
 * Tests whether a struct equals its type's default value, through the type's Equals.
 */
using UnityEngine;

namespace TeldeTix.Extensions
{
    public static class HelperExtensions
    {
        public static bool IsDefault<T>(this T value) where T : struct
        {
            return value.Equals(default(T));
        }
    }
}
