/*
 * Recorded spectral channel: GetValue fills a caller-supplied Vector2 collection for one index,
 * outputs its timestamp, and returns an int.
 */
using System.Collections.Generic;
using TeldeTix.Data;
using UnityEngine;

namespace TeldeTix.SessionPlayback
{
    public interface ISpectralDataChannel
    {
        IndexRangeComplex GetIndexRangeComplex(float timeStamp);

        int NumValuesTotal { get; }

        int GetValue<T>(int index,
                        out float timeStamp,
                        T value) where T : ICollection<Vector2>;
    }
}
