/*
 * A live spectral channel of BinCount bins, each an optional 2D point.
 */
using UnityEngine;

namespace TeldeTix.Data
{
    public interface ISpectralDataChannel : ITemporal
    {
        bool IsActual { get; }
        bool? IsPaused { get; }

        int BinCount { get; }

        Vector2? this[int binIndex] { get; }
    }
}
