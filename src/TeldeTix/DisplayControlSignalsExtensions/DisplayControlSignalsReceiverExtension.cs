/*
 * Reads a display control signal from a receiver and converts its value to V. The signal is named
 * through DynamicProperty.PropertyName, from either a type parameter T or a runtime System.Type.
 * The TryGet forms return the result of TryGetValueAs, with optionValue as its out value. The Get
 * forms pass defaultValue on to ValueAs instead.
 */
namespace TeldeTix.DisplayControlSignalsExtensions
{
    public static class DisplayControlSignalsReceiverExtension
    {
        public static bool TryGetDisplayControlSignalValue<T, V>(
            this IDisplayControlSignalsReceiver receiver, out V optionValue)
            where T : IStaticProperty<V>, new()
        {
            return receiver.GetDisplayControlSignal(DynamicProperty.PropertyName<T>())
                .TryGetValueAs<T, V>(out optionValue);
        }

        public static bool TryGetDisplayControlSignalValue<V>(
            this IDisplayControlSignalsReceiver receiver, System.Type type, out V optionValue)
        {
            // The same type is used both to name the signal and for the conversion.
            return receiver.GetDisplayControlSignal(DynamicProperty.PropertyName(type))
                .TryGetValueAs<V>(type, out optionValue);
        }

        public static V GetDisplayControlSignalValue<T, V>(this IDisplayControlSignalsReceiver receiver
            , V defaultValue = default(V))
            where T : IStaticProperty<V>, new()
        {
            return receiver.GetDisplayControlSignal(DynamicProperty.PropertyName<T>()).ValueAs<T, V>(defaultValue);
        }

        public static V GetDisplayControlSignalValue<V>(this IDisplayControlSignalsReceiver receiver,
            System.Type type, V defaultValue = default(V))
        {
            return receiver.GetDisplayControlSignal(DynamicProperty.PropertyName(type)).ValueAs<V>(type, defaultValue);
        }
    }
}
