/*
 * Wraps another playback data provider and lets callers replace the data of individual scalar or
 * spectral measurement channels with arrays held in memory, one entry per playback timestamp,
 * while every other query passes through to the wrapped provider. Each measurement id gets one
 * wrapper channel, created the first time it is requested or overridden and then cached, so a
 * channel already handed out starts or stops serving override data as the override is set or
 * removed. Setting an override validates the bounds, copies and resizes the input, groups the
 * indices into runs with and without data, and stores the result on the cached wrapper. Range,
 * sensor-type and marker queries check the scalar override first, then the spectral one, then fall
 * back to the wrapped provider. The timestamp array is copied from the wrapped provider on first
 * use and shared by all wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldeTix.Data;
using TeldeTix.Biofeedback;
using TeldeTix.Collections;
using UnityEngine;

namespace TeldeTix.SessionPlayback
{
    public class SessionPlaybackDataProviderDecorator : ISessionPlaybackDataProvider
    {
        /// <summary>
        /// Source for every query that has no override; it is also asked for the channel each
        /// wrapper forwards to.
        /// </summary>
        private readonly ISessionPlaybackDataProvider playbackDataProvider;
        /// <summary>
        /// Filled once on the first read of TimeStampsInternal and never refreshed, so every
        /// wrapper and index lookup works against that snapshot.
        /// </summary>
        private float[] timeStampsInternal;
        /// <summary>
        /// One wrapper per measurement id, added by GetScalarDataChannel or by an override setter
        /// and never removed, so the same instance is returned on every later request.
        /// </summary>
        private readonly Dictionary<string, DelegatingScalarDataChannel> scalarDataChannels = new Dictionary<string, DelegatingScalarDataChannel>();
        private readonly Dictionary<string, DelegatingSpectralDataChannel> spectralDataChannels = new Dictionary<string, DelegatingSpectralDataChannel>();

        public SessionPlaybackDataProviderDecorator(ISessionPlaybackDataProvider playbackDataProvider)
        {
            this.playbackDataProvider = playbackDataProvider;
        }

        private SessionPlaybackDataProviderDecorator() { }

        /// <summary>
        /// Serves its own Values while an override is active (Values not null) and forwards to
        /// Delegatee otherwise; every member checks in that order and yields an empty result when
        /// both are null.
        /// </summary>
        private class DelegatingScalarDataChannel : IScalarDataChannel
        {
            /// <summary>
            /// Override values indexed like TimeStamps; null means no override is active.
            /// </summary>
            public DataChannelValue[] Values;
            /// <summary>
            /// Consecutive index runs that alternate between having data and not, built by
            /// UpdateIndexRanges when the override is set.
            /// </summary>
            public IndexRange[] IndexRanges;
            public ReadOnlyCollectionView<DeviceSensorType> SensorTypes = null;
            /// <summary>
            /// NaN marks that no override range is set; GetMeasurementRange only uses Low and High
            /// when both are non-NaN.
            /// </summary>
            public float Low = float.NaN;
            public float High = float.NaN;
            /// <summary>
            /// The decorator's shared timestamp snapshot, not a copy, so TimeStamps[i] is the time
            /// of Values[i].
            /// </summary>
            public readonly float[] TimeStamps;
            public readonly string MeasurementId;
            public readonly IScalarDataChannel Delegatee;

            public DelegatingScalarDataChannel(IScalarDataChannel delegatee, float[] timeStamps, string measurementId)
            {
                Delegatee = delegatee;
                TimeStamps = timeStamps;
                MeasurementId = measurementId;
            }
            public int NumValuesTotal
            {
                get
                {
                    if (Values != null) return Values.Length;
                    if (Delegatee != null) return Delegatee.NumValuesTotal;
                    return 0;
                }
            }

            public IndexRangeComplex GetIndexRangeComplex(float timeStamp)
            {
                // With an override, the lookup runs on the snapshot timestamps and the precomputed
                // runs instead of the wrapped channel.
                if (Values != null) return Utils.GetIndexRangeComplex(timeStamp, TimeStamps, IndexRanges);
                if (Delegatee != null) return Delegatee.GetIndexRangeComplex(timeStamp);
                return IndexRangeComplex.Empty;
            }

            public DataChannelValue GetValue(int index, out float timeStamp)
            {
                // Stays NaN on every failing path, so callers can tell a missing value from a real
                // one.
                timeStamp = float.NaN;
                if (Values != null)
                {
                    // Valid indices are 0 to Values.Length - 1; with 5 values, index 5 logs an
                    // error and returns the default value.
                    if (index < 0 || index >= Values.Length) { Debug.LogError("index " + index + " out of range"); return default; }
                    timeStamp = TimeStamps[index];
                    return Values[index];
                }
                if (Delegatee != null)
                {
                    return Delegatee.GetValue(index, out timeStamp);
                }
                return default;
            }
        }

        private class DelegatingSpectralDataChannel : ISpectralDataChannel
        {
            /// <summary>
            /// One spectrum at one timestamp: item holds amplitudes indexed like Frequencies, with
            /// NaN for missing bins, and numActualItems is the number of non-NaN entries; a null
            /// item means no data at that timestamp.
            /// </summary>
            public struct Value
            {
                public float[] item;
                public int numActualItems;
            }

            /// <summary>
            /// Shared by all rows; item[i] of every row is the amplitude at Frequencies[i].
            /// </summary>
            public float[] Frequencies;
            public Value[] Values;
            public IndexRange[] IndexRanges;
            public ReadOnlyCollectionView<DeviceSensorType> SensorTypes = null;
            public float Low = float.NaN;
            public float High = float.NaN;
            public readonly float[] TimeStamps;
            public readonly string MeasurementId;
            public readonly ISpectralDataChannel Delegatee;

            public DelegatingSpectralDataChannel(ISpectralDataChannel delegatee, float[] timeStamps, string measurementId)
            {
                Delegatee = delegatee;
                TimeStamps = timeStamps;
                MeasurementId = measurementId;
            }
            public int NumValuesTotal
            {
                get
                {
                    if (Values != null) return Values.Length;
                    if (Delegatee != null) return Delegatee.NumValuesTotal;
                    return 0;
                }
            }

            public IndexRangeComplex GetIndexRangeComplex(float timeStamp)
            {
                if (Values != null) return Utils.GetIndexRangeComplex(timeStamp, TimeStamps, IndexRanges);
                if (Delegatee != null) return Delegatee.GetIndexRangeComplex(timeStamp);
                return IndexRangeComplex.Empty;
            }

            /// <summary>
            /// Appends (frequency, amplitude) pairs for the non-NaN bins to the caller's collection
            /// without clearing it and returns how many were added. For example, frequencies {4, 8,
            /// 12} and a row {1, NaN, 3} add (4, 1) and (12, 3) and return 2.
            /// </summary>
            public int GetValue<T>(int index, out float timeStamp, T value) where T : ICollection<Vector2>
            {
                timeStamp = float.NaN;
                if (Values != null)
                {
                    if (index < 0 || index >= Values.Length) { Debug.LogError("index " + index + " out of range"); return 0; }
                    timeStamp = TimeStamps[index];

                    // With no collection, the precomputed count is returned and nothing is
                    // enumerated.
                    if (value == null) return Values[index].numActualItems;

                    // The collection may already hold items, so the result is the growth in its
                    // count rather than its total.
                    int oldCount = value.Count;
                    Value datum = Values[index];
                    if (datum.item != null)
                    {
                        for (int i = 0; i < datum.item.Length; ++i)
                        {
                            // Requires each row to be no longer than Frequencies.
                            if (!float.IsNaN(datum.item[i])) value.Add(new Vector2(Frequencies[i], datum.item[i]));
                        }
                    }

                    return value.Count - oldCount;
                }

                if (Delegatee != null)
                {
                    return Delegatee.GetValue(index, out timeStamp, value);
                }
                return 0;
            }
        }

        /// <summary>
        /// Lazily copies the wrapped provider's timestamps into an array on first access and
        /// returns that same array afterwards.
        /// </summary>
        private float[] TimeStampsInternal
        {
            get
            {
                if(timeStampsInternal == null)
                {
                    timeStampsInternal = playbackDataProvider.TimeStamps.ToArray();
                }
                return timeStampsInternal;
            }
        }

        /// <summary>
        /// NaN bounds throw, while a null array only logs and leaves any existing override
        /// unchanged. A non-empty array is brought to the timestamp count, and the stored array is
        /// always distinct from the caller's, so later writes by the caller do not reach the
        /// channel.
        /// </summary>
        public void SetScalarDataChannelOverride(string measurementId, DataChannelValue[] values, float low, float high, IEnumerable<DeviceSensorType> sensorTypes = null)
        {
            if (float.IsNaN(low)) throw new ArgumentException("low must not be NaN", nameof(low));
            if (float.IsNaN(high)) throw new ArgumentException("high must not be NaN", nameof(high));

            if (values == null)
            {
                Debug.LogError("values array is null");
                return;
            }

            // An empty array skips resizing and copying and becomes an override with zero values,
            // which hides the wrapped channel instead of falling back to it.
            if (values.Length != 0)
            {
                if (values.Length != TimeStampsInternal.Length)
                {
                    // Truncates or pads with default values; with 5 timestamps, 3 values become 5
                    // with the last two default. Resize allocates a new array, so the caller's
                    // array is not kept.
                    Array.Resize(ref values, TimeStampsInternal.Length);
                    Debug.LogError("values array size is not equal to the number of timestamps");
                }
                else
                {
                    // Lengths already match, so the array is only copied.
                    DataChannelValue[] oldValues = values;
                    values = new DataChannelValue[values.Length];
                    Array.Copy(oldValues, values, values.Length);
                }
            }

            // Sensor types are deduplicated into a set behind a read-only view; null keeps
            // whatever sensor types the channel already has.
            DoSetScalarDataChannelOverride(measurementId, values, low, high, sensorTypes != null ? new ReadOnlyCollectionView<DeviceSensorType>(new HashSet<DeviceSensorType>(sensorTypes)) : null);
        }

        /// <summary>
        /// Same rules as the array overload, but ToArray already produces a private array, so only
        /// a length mismatch needs handling.
        /// </summary>
        public void SetScalarDataChannelOverride(string measurementId, IEnumerable<DataChannelValue> values, float low, float high, IEnumerable<DeviceSensorType> sensorTypes = null)
        {
            if (float.IsNaN(low)) throw new ArgumentException("low must not be NaN", nameof(low));
            if (float.IsNaN(high)) throw new ArgumentException("high must not be NaN", nameof(high));

            if(values == null)
            {
                Debug.LogError("values is null");
                return;
            }

            DataChannelValue[] valuesArray = values.ToArray();
            if (valuesArray.Length != 0 &&
                valuesArray.Length != TimeStampsInternal.Length)
            {
                Array.Resize(ref valuesArray, TimeStampsInternal.Length);
                Debug.LogError("values array size is not equal to the number of timestamps");
            }

            DoSetScalarDataChannelOverride(measurementId, valuesArray, low, high, sensorTypes != null ? new ReadOnlyCollectionView<DeviceSensorType>(new HashSet<DeviceSensorType>(sensorTypes)) : null);
        }

        /// <summary>
        /// Run-length grouping of indices by their no-data flag, called once per index in ascending
        /// order. The run in progress lives in currentIndexRange and is only pushed into the list
        /// when a run with the other flag begins, so the caller must append the last run itself.
        /// The list is created only when a second run starts. For example, flags data, data, none,
        /// none, data give runs 0–1, 2–3 and 4–4.
        /// </summary>
        private static void UpdateIndexRanges(ref IndexRange currentIndexRange, ref List<IndexRange> indexRanges, int valueNodeIndex, bool noData)
        {
            // The first index opens the first run.
            if (currentIndexRange.IsEmpty)
            {
                currentIndexRange.Start = valueNodeIndex;
                currentIndexRange.End = valueNodeIndex;
                currentIndexRange.NoData = noData;
            }
            else if (noData != currentIndexRange.NoData)
            {
                // The finished run is flushed and a new one starts at this index with the new
                // flag.
                if (indexRanges == null) indexRanges = new List<IndexRange>();
                indexRanges.Add(currentIndexRange);
                currentIndexRange.Start = valueNodeIndex;
                currentIndexRange.End = valueNodeIndex;
                currentIndexRange.NoData = noData;
            }
            else
            {
                // Same flag: the current run grows by one index.
                currentIndexRange.End = valueNodeIndex;
            }
        }

        /// <summary>
        /// Computes the index runs for the new values, then gets or creates the wrapper and
        /// replaces its override fields.
        /// </summary>
        private void DoSetScalarDataChannelOverride(string measurementId, DataChannelValue[] values, float low, float high, ReadOnlyCollectionView<DeviceSensorType> sensorTypes)
        {
            List<IndexRange> indexRanges = null;
            IndexRange currentIndexRange = IndexRange.Empty;
            for (int i = 0; i < values.Length; ++i)
            {
                // An unset value counts as a no-data index.
                UpdateIndexRanges(ref currentIndexRange, ref indexRanges, i, !values[i].IsSet);
            }

            if (!scalarDataChannels.TryGetValue(measurementId, out DelegatingScalarDataChannel scalarDataChannel))
            {
                // Unlike GetScalarDataChannel, a wrapper is created even when the wrapped provider
                // has no channel for this id, so an override can add a measurement the provider
                // lacks; after removal that channel reports 0 values.
                scalarDataChannel = new DelegatingScalarDataChannel(playbackDataProvider.GetScalarDataChannel(measurementId), TimeStampsInternal, measurementId);
                scalarDataChannels.Add(measurementId, scalarDataChannel);
            }

            // Appends the run still in progress. A single run gives a one-element array; an empty
            // value array leaves both the list and the current run empty, so IndexRanges becomes
            // null.
            if (!currentIndexRange.IsEmpty)
            {
                if (indexRanges != null)
                {
                    indexRanges.Add(currentIndexRange);
                    scalarDataChannel.IndexRanges = indexRanges.ToArray();
                }
                else
                {
                    scalarDataChannel.IndexRanges = new [] { currentIndexRange };
                }
            }
            else
            {
                scalarDataChannel.IndexRanges = indexRanges?.ToArray();
            }
            scalarDataChannel.Values = values;
            scalarDataChannel.Low = low;
            scalarDataChannel.High = high;
            // Without new sensor types, the ones from an earlier override stay in place.
            if (sensorTypes != null) scalarDataChannel.SensorTypes = sensorTypes;
        }

        /// <summary>
        /// Validates the bounds and arrays, copies frequencies and every row, and stores one row
        /// per timestamp. Null or empty rows become no-data entries, and each non-NaN amplitude
        /// adds to the row's item count.
        /// </summary>
        public void SetSpectralDataChannelOverride(string measurementId, float[] frequencies, float[][] values, float low, float high, IEnumerable<DeviceSensorType> sensorTypes = null)
        {
            if (float.IsNaN(low)) throw new ArgumentException("low must not be NaN", nameof(low));
            if (float.IsNaN(high)) throw new ArgumentException("high must not be NaN", nameof(high));

            if (frequencies == null)
            {
                Debug.LogError("frequencies array is null");
                return;
            }
            if (values == null)
            {
                Debug.LogError("values array is null");
                return;
            }

            // An empty frequency array is rejected because no bin could be mapped to a frequency.
            if (frequencies.Length == 0)
            {
                Debug.LogError("frequencies array is empty");
                return;
            }

            {
                // A private copy, so the caller can reuse its frequency array.
                float[] oldFrequencies = frequencies;
                frequencies = new float[frequencies.Length];
                Array.Copy(oldFrequencies, frequencies, frequencies.Length);
            }

            // No rows gives a zero-length override, which hides the wrapped channel rather than
            // falling back to it.
            if (values.Length == 0)
            {
                DoSetSpectralDataChannelOverride(measurementId, frequencies, Array.Empty<DelegatingSpectralDataChannel.Value>(), low, high, sensorTypes != null ? new ReadOnlyCollectionView<DeviceSensorType>(new HashSet<DeviceSensorType>(sensorTypes)) : null);
                return;
            }

            if(values.Length != TimeStampsInternal.Length)
            {
                Debug.LogError("values array size is not equal to the number of timestamps");
                // NB. no "else" here so that we fall through to the general case even in the inequal case
            }

            // Always sized to the timestamp count. With 5 timestamps, 3 input rows leave rows 3
            // and 4 as defaults with a null item (no data), and 7 input rows drop rows 5 and 6.
            DelegatingSpectralDataChannel.Value[] delegatingValues = new DelegatingSpectralDataChannel.Value[TimeStampsInternal.Length];
            
            for (int i = 0; i < delegatingValues.Length; ++i)
            {
                // Input rows ran out before the timestamps did; the remaining entries keep their
                // default no-data state.
                if (i == values.Length) break;
                
                // keep NULLs as NULLs, fast path for empty arrays as well
                if (values[i] == null || values[i].Length == 0) continue;

                DelegatingSpectralDataChannel.Value newValue = new DelegatingSpectralDataChannel.Value();

                // The row is copied and its non-NaN entries counted; {0.2, NaN, 0.5} yields
                // numActualItems 2.
                newValue.item = new float[values[i].Length];
                for (int j = 0; j < newValue.item.Length; ++j)
                {
                    newValue.item[j] = values[i][j];
                    if (!float.IsNaN(newValue.item[j])) newValue.numActualItems++;
                }

                delegatingValues[i] = newValue;
            }

            DoSetSpectralDataChannelOverride(measurementId, frequencies, delegatingValues, low, high, sensorTypes != null ? new ReadOnlyCollectionView<DeviceSensorType>(new HashSet<DeviceSensorType>(sensorTypes)) : null);
        }

        /// <summary>
        /// Mirrors the scalar version, except that a timestamp counts as no data when its row is
        /// null. A non-null row made only of NaN still counts as data, with zero items.
        /// </summary>
        private void DoSetSpectralDataChannelOverride(string measurementId, float[] frequencies, DelegatingSpectralDataChannel.Value[] values, float low, float high, ReadOnlyCollectionView<DeviceSensorType> sensorTypes)
        {
            List<IndexRange> indexRanges = null;
            IndexRange currentIndexRange = IndexRange.Empty;
            for (int i = 0; i < values.Length; ++i)
            {
                UpdateIndexRanges(ref currentIndexRange, ref indexRanges, i, values[i].item == null);
            }

            if (!spectralDataChannels.TryGetValue(measurementId, out DelegatingSpectralDataChannel scalarDataChannel))
            {
                // As for scalars, the wrapper is created even when the wrapped provider has no
                // such channel.
                scalarDataChannel = new DelegatingSpectralDataChannel(playbackDataProvider.GetSpectralDataChannel(measurementId), TimeStampsInternal, measurementId);
                spectralDataChannels.Add(measurementId, scalarDataChannel);
            }

            if (!currentIndexRange.IsEmpty)
            {
                if (indexRanges != null)
                {
                    indexRanges.Add(currentIndexRange);
                    scalarDataChannel.IndexRanges = indexRanges.ToArray();
                }
                else
                {
                    scalarDataChannel.IndexRanges = new [] { currentIndexRange };
                }
            }
            else
            {
                scalarDataChannel.IndexRanges = indexRanges?.ToArray();
            }
            scalarDataChannel.Frequencies = frequencies;
            scalarDataChannel.Values = values;
            scalarDataChannel.Low = low;
            scalarDataChannel.High = high;
            if (sensorTypes != null) scalarDataChannel.SensorTypes = sensorTypes;
        }

        /// <summary>
        /// Clears the override but keeps the wrapper cached, so references already handed out fall
        /// back to the wrapped channel. NaN bounds make GetMeasurementRange skip it, and an unknown
        /// id does nothing.
        /// </summary>
        public void RemoveScalarDataChannelOverride(string measurementId)
        {
            scalarDataChannels.TryGetValue(measurementId, out DelegatingScalarDataChannel delegatingScalarDataChannel);
            if (delegatingScalarDataChannel == null) return;

            delegatingScalarDataChannel.IndexRanges = null;
            delegatingScalarDataChannel.Values = null;
            delegatingScalarDataChannel.Low = float.NaN;
            delegatingScalarDataChannel.High = float.NaN;
            delegatingScalarDataChannel.SensorTypes = null;
        }

        /// <summary>
        /// Same as the scalar removal, and it also drops the frequencies.
        /// </summary>
        public void RemoveSpectralDataChannelOverride(string measurementId)
        {
            spectralDataChannels.TryGetValue(measurementId, out DelegatingSpectralDataChannel delegatingScalarDataChannel);
            if (delegatingScalarDataChannel == null) return;

            delegatingScalarDataChannel.IndexRanges = null;
            delegatingScalarDataChannel.Frequencies = null;
            delegatingScalarDataChannel.Values = null;
            delegatingScalarDataChannel.Low = float.NaN;
            delegatingScalarDataChannel.High = float.NaN;
            delegatingScalarDataChannel.SensorTypes = null;
        }

        /// <summary>
        /// Reads the wrapped provider's list on each call, whereas the channels and GetIndexRange
        /// use the snapshot taken on first access.
        /// </summary>
        public TeldeTix.Collections.IReadOnlyList<float> TimeStamps => playbackDataProvider.TimeStamps;

        public TeldeTix.Collections.IReadOnlyList<SessionComment> Comments => playbackDataProvider.Comments;

        /// <summary>
        /// A cached wrapper is returned even when it only exists because of an override. When the
        /// provider has no channel and there is no override, null is returned and nothing is
        /// cached, so a later call asks the provider again.
        /// </summary>
        public IScalarDataChannel GetScalarDataChannel(string measurementId)
        {
            if(scalarDataChannels.TryGetValue(measurementId, out DelegatingScalarDataChannel delegatingScalarDataChannel))
            {
                return delegatingScalarDataChannel;
            }

            IScalarDataChannel delegatee = playbackDataProvider.GetScalarDataChannel(measurementId);
            if (delegatee == null)
            {
                return null;
            }
            delegatingScalarDataChannel = new DelegatingScalarDataChannel(delegatee, TimeStampsInternal, measurementId);
            scalarDataChannels.Add(measurementId, delegatingScalarDataChannel);
            return delegatingScalarDataChannel;
        }

        public ISpectralDataChannel GetSpectralDataChannel(string measurementId)
        {
            if (spectralDataChannels.TryGetValue(measurementId, out DelegatingSpectralDataChannel delegatingSpectralDataChannel))
            {
                return delegatingSpectralDataChannel;
            }

            ISpectralDataChannel delegatee = playbackDataProvider.GetSpectralDataChannel(measurementId);
            if (delegatee == null)
            {
                return null;
            }
            delegatingSpectralDataChannel = new DelegatingSpectralDataChannel(delegatee, TimeStampsInternal, measurementId);
            spectralDataChannels.Add(measurementId, delegatingSpectralDataChannel);
            return delegatingSpectralDataChannel;
        }

        /// <summary>
        /// The scalar override wins over the spectral one, and both win over the wrapped provider.
        /// Because the setters reject NaN bounds, an active override always supplies the range
        /// until it is removed.
        /// </summary>
        public Math.Range GetMeasurementRange(string measurementId)
        {
            scalarDataChannels.TryGetValue(measurementId, out DelegatingScalarDataChannel delegatingScalarDataChannel);
            if (delegatingScalarDataChannel != null && !float.IsNaN(delegatingScalarDataChannel.Low) && !float.IsNaN(delegatingScalarDataChannel.High)) return new Math.Range(delegatingScalarDataChannel.Low, delegatingScalarDataChannel.High);

            spectralDataChannels.TryGetValue(measurementId, out DelegatingSpectralDataChannel delegatingSpectralDataChannel);
            if (delegatingSpectralDataChannel != null && !float.IsNaN(delegatingSpectralDataChannel.Low) && !float.IsNaN(delegatingSpectralDataChannel.High)) return new Math.Range(delegatingSpectralDataChannel.Low, delegatingSpectralDataChannel.High);

            return playbackDataProvider.GetMeasurementRange(measurementId);
        }

        /// <summary>
        /// Same precedence as GetMeasurementRange; an override set without sensor types falls
        /// through to the provider.
        /// </summary>
        public TeldeTix.Collections.IReadOnlyCollection<DeviceSensorType> GetMeasurementSensorTypes(string measurementId)
        {
            scalarDataChannels.TryGetValue(measurementId, out DelegatingScalarDataChannel delegatingScalarDataChannel);
            if (delegatingScalarDataChannel != null && delegatingScalarDataChannel.SensorTypes != null) return delegatingScalarDataChannel.SensorTypes;

            spectralDataChannels.TryGetValue(measurementId, out DelegatingSpectralDataChannel delegatingSpectralDataChannel);
            if (delegatingSpectralDataChannel != null && delegatingSpectralDataChannel.SensorTypes != null) return delegatingSpectralDataChannel.SensorTypes;

            return playbackDataProvider.GetMeasurementSensorTypes(measurementId);
        }

        /// <summary>
        /// Any active override, even one with zero values, hides the wrapped provider's markers and
        /// returns an empty list, since those markers belong to the replaced data.
        /// </summary>
        public TeldeTix.Collections.IReadOnlyList<SessionMarker> GetMarkers(string measurementId)
        {
            scalarDataChannels.TryGetValue(measurementId, out DelegatingScalarDataChannel delegatingScalarDataChannel);
            if (delegatingScalarDataChannel != null && delegatingScalarDataChannel.Values != null ) return ReadOnlyArrayView<SessionMarker>.Empty;

            spectralDataChannels.TryGetValue(measurementId, out DelegatingSpectralDataChannel delegatingSpectralDataChannel);
            if (delegatingSpectralDataChannel != null && delegatingSpectralDataChannel.Values != null) return ReadOnlyArrayView<SessionMarker>.Empty;

            return playbackDataProvider.GetMarkers(measurementId);
        }

        /// <summary>
        /// Searches the timestamp snapshot, so it matches the indices used by override values.
        /// </summary>
        public IndexRange GetIndexRange(float timeStamp)
        {
            return Utils.GetIndexRange(timeStamp, TimeStampsInternal);
        }

        public TeldeTix.Collections.IReadOnlyCollection<string> AllMeasurements => playbackDataProvider.AllMeasurements;
    }
}
