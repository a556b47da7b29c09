/*
 * Typed helpers for device sensor configuration options: a static property type T supplies the
 * option's name and value conversion through DynamicProperty, so callers set and read options by
 * type instead of by string. Setters wrap the value and return the CallerId the sensor gives back;
 * getters look the option up by T's property name and convert what they find.
 */
#nullable enable

using UnityEngine;

namespace TeldeTix.Biofeedback.Extensions
{
    public static class DeviceSensorExtensions
    {
        public static CallerId SetConfigurationOption<T, V>(this IDeviceSensor deviceSensor, V optionValue)
            where T : IStaticProperty<V>, new()
        {
            return deviceSensor.SetConfigurationOption(DynamicProperty.From<T, V>(optionValue));
        }

        /// <summary>
        /// T is a value type meeting the constraints enums satisfy; DynamicProperty.From builds the
        /// option from the value alone.
        /// </summary>
        public static CallerId SetConfigurationOption<T>(this IDeviceSensor deviceSensor, T enumValue)
            where T : struct, System.IComparable, System.IFormattable, System.IConvertible
        {
            return deviceSensor.SetConfigurationOption(DynamicProperty.From(enumValue));
        }

        public static bool TryGetConfigurationOptionValue<T, V>(this IDeviceSensor deviceSensor,
                                                                out V optionValue)
            where T : IStaticProperty<V>, new()
        {
            return deviceSensor.GetConfigurationOption(DynamicProperty.PropertyName<T>()).
                                TryGetValueAs<T, V>(out optionValue);
        }

        public static V GetConfigurationOptionValue<T, V>(this IDeviceSensor deviceSensor, V defaultValue = default)
            where T : IStaticProperty<V>, new()
        {
            return deviceSensor.GetConfigurationOption(DynamicProperty.PropertyName<T>()).
                                ValueAs<T, V>(defaultValue);
        }

        /// <summary>
        /// The result is nullable, so callers must handle an option that yields no value.
        /// </summary>
        public static T? GetConfigurationOptionValue<T>(this IDeviceSensor deviceSensor)
            where T : struct, System.IComparable, System.IFormattable, System.IConvertible
        {
            return deviceSensor.GetConfigurationOption(DynamicProperty.PropertyName<T>()).ValueAs<T>();
        }
    }
}
