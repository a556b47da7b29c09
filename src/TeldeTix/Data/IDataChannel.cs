/*
 * A live scalar channel: a timed value, an optional colour, and a nullable pause state.
 */
using UnityEngine;

namespace TeldeTix.Data
{
    public interface IDataChannel : ITemporal
    {
        bool IsActual { get; }
        bool? IsPaused { get; }

        DataChannelValue Value { get; }

        Color? Color { get; }
    }
}
