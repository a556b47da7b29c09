/*
 * Holds a Unity-serialized value together with an isSet flag, so an optional value can be stored;
 * the implicit conversion turns it into a nullable T, which is null when the flag is unset.
 */
using System;
using UnityEngine;

namespace TeldeTix
{
    public class EnumWrapperAttribute : PropertyAttribute
    {
    }

    [Serializable]
    public class EnumWrapper<T>
        where T : struct, IComparable, IConvertible, IFormattable
    {
        [SerializeField]
        protected bool isSet;

        [SerializeField]
        protected T value;

        public static implicit operator T? (EnumWrapper<T> e)
        {
            if (!e.isSet) {
                return null;
            }
            return e.value;
        }
    }
}
