/*
 * Supplies recorded session data for playback: per-measurement scalar and spectral channels,
 * markers, value ranges and sensor types, plus session-wide timestamps and comments. GetIndexRange
 * turns a timestamp into an IndexRange. Its lists and collections are the read-only types from
 * TeldeTix.Collections, not the System ones.
 */
using System;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;

namespace TeldeTix.SessionPlayback
{
    /// <summary>
    /// A comment text tied to a playback timestamp.
    /// </summary>
    public struct SessionComment
    {
        public float TimeStamp;
        public string Text;
    }

    public interface ISessionPlaybackDataProvider
    {
        IScalarDataChannel GetScalarDataChannel(string measurementId);
        /// <summary>
        /// Resolves to TeldeTix.SessionPlayback.ISpectralDataChannel, not TeldeTix.Data's live channel.
        /// </summary>
        ISpectralDataChannel GetSpectralDataChannel(string measurementId);

        IReadOnlyList<float> TimeStamps { get; }

        IReadOnlyList<SessionComment> Comments { get; }

        IReadOnlyList<SessionMarker> GetMarkers(string measurementId);

        IndexRange GetIndexRange(float timeStamp);

        /// <summary>
        /// Math here resolves through the TeldeTix namespaces, not System.Math.
        /// </summary>
        Math.Range GetMeasurementRange(string measurementId);

        IReadOnlyCollection<string> AllMeasurements { get; }

        IReadOnlyCollection<DeviceSensorType> GetMeasurementSensorTypes(string measurementId);
    }
}
