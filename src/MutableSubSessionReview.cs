/*
 * Provides writable versions of the read-only review types: a review that holds a resizable array
 * of sub-sessions, sub-sessions that keep their measurements in a list sorted by name,
 * measurements whose statistics can be set, and a result set with public setters. The base types
 * expose getters with empty private setters, so these subclasses change values by writing the
 * protected fields directly. Sub-sessions are placed by index through PutSubSession, which grows
 * the array as needed and counts each slot the first time it is filled. Indexers return null for
 * an out-of-range index or an unknown ID instead of throwing.
 */
using System;
using System.Collections.Generic;

public abstract class MutableSubSessionReview : SubSessionReview {
	// Fields

	protected MutableSubSession[] subSessions;

	protected static readonly MutableSubSession nullSubSession = new MutableSubSession(string.Empty);



	// Public Properties

	public override SubSession this[int index] {
		get {
			SubSession result = null;
			// An index outside the array gives null, and so does a slot that PutSubSession has not
			// filled yet.
			if (index >= 0 && index < this.subSessions.Length) {
				result = this.subSessions[index];
			}
			return (result);
		}
	}

	public override int SubSessionCount {
		// This counts every array slot, filled or not. After a review is built with 5 slots and
		// two sub-sessions are put, this returns 5 while ActualSubSessionCount returns 2.
		get { return (this.subSessions.Length); }
	}

	public MutableSubSessionReview(string _sessionFileName, int subSessionCount) {
		this.sessionFileName = _sessionFileName;
		// All slots start as null, and actualSubSessionCount stays 0 until PutSubSession fills
		// them.
		this.subSessions = new MutableSubSession[subSessionCount];
	}

	public bool PutSubSession(int index, MutableSubSession subSession) {
		// The result is false only for a negative index; any index of zero or more succeeds.
		bool result = false;
		if (index >= 0) {
			if (index >= this.subSessions.Length) {                   // if needed, resize subsession array
				// The array grows to exactly index + 1. For example, a length of 3 and a put at
				// index 6 give a length of 7, with slots 3 to 5 left null.
				Array.Resize(ref this.subSessions, index + 1);
			}

			// Only a slot that was null adds to the count, so replacing an existing sub-session
			// does not count it twice.
			if (this.subSessions[index] == null) {                    // maintain actual-subsession-count
				++this.actualSubSessionCount;
			}

			this.subSessions[index] = subSession;
			result = true;
		}
		return (result);
	}



	// Nested Types

	public class MutableSubSession : SubSession {
		// Fields

		protected int completedMeasurementsCount;

		/// <summary>
		/// Because this is a SortedList, the positional indexer and GetMeasurementIndex follow the
		/// sort order of the keys, not the order in which measurements were added.
		/// </summary>
		protected SortedList<string, MutableMeasurement> measurementData = new SortedList<string, MutableMeasurement>();

		protected static readonly MutableMeasurement nullMeasurement = new MutableMeasurement(string.Empty);



		// Public Properties

		public int CompletedMeasurementsCount {
			get { return (this.completedMeasurementsCount); }
			set { this.completedMeasurementsCount = value; }
		}

		public string Emotion {
			get { return (this.emotion); }
			set { this.emotion = value; }
		}

		public float StartTime {
			get { return (this.startTime); }
			set { this.startTime = value; }
		}

		public float EndTime {
			get { return (this.endTime); }
			set { this.endTime = value; }
		}

		public State CurrentState {
			get { return (this.currentState); }
			set { this.currentState = value; }
		}

		public override Measurement this[string measurementID] {
			get {
				MutableMeasurement measurement;
				if (this.measurementData.TryGetValue(measurementID, out measurement) == false) {
					measurement = null;
				}
				return (measurement);
			}
		}

		public string Name {
			get { return (this.name); }
			set { this.name = value; }
		}

		public override int MeasurementCount {
			get { return (this.measurementData.Count); }
		}



		// Public Methods

		public MutableSubSession(string _name) {
			this.name = _name;
		}

		public override Measurement this[int index] {
			get {
				MutableMeasurement result = null;
				// Values is a view in key order, so position i here matches the index that
				// GetMeasurementIndex returns for the same key.
				IList<MutableMeasurement> values = this.measurementData.Values;
				if (index >= 0 && index < values.Count) {
					result = values[index];
				}
				return (result);
			}
		}

		public override int GetMeasurementIndex(string measurementID) {
			// IndexOfKey returns -1 when the ID is not present.
			return (this.measurementData.IndexOfKey(measurementID));
		}

		public void AddMeasurement(MutableMeasurement measurement) {
			// The first measurement added under a name wins. A later one with the same name is
			// dropped, not merged.
			if (this.measurementData.ContainsKey(measurement.Name) == false) {     // but if we already have it it's alright, well ignore it
				this.measurementData.Add(measurement.Name, measurement);
			}
		}

		public override bool ContainsMeasurement(string measurementID) {
			return (this.measurementData.ContainsKey(measurementID));
		}



		// Nested Types
		public class MutableMeasurement : Measurement {
			// Public Properties

			public MutableMeasurement(string _name) { this.name = _name; }

			public State CurrentState {
				get { return (this.currentState); }
				set { this.currentState = value; }
			}

			/// <summary>
			/// This indexer hides the base indexer with new, so statistics can be written through a
			/// MutableMeasurement reference. Through a base Measurement reference they are
			/// read-only. Reading a statistic that was never set throws KeyNotFoundException.
			/// </summary>
			public new float this[Statistic stat] {
				get { return (this.statistics[stat]); }
				set { this.statistics[stat] = value; }
			}



			// Public Methods

			public MutableMeasurement(MutableMeasurement other) {
				this.CopyFrom(other);
			}

			public void CopyFrom(MutableMeasurement other) {
				this.name = other.name;
				// A new dictionary is built here, so later changes to the statistics of either
				// measurement do not show up in the other.
				this.statistics = new Dictionary<Statistic, float>(other.statistics);
				this.currentState = other.currentState;
			}
		}
	}

	/// <summary>
	/// Adds setters for each field of the base result set. SubSessionIndex gets no setter here.
	/// </summary>
	public class MutableResultSet : ResultSet {
		// Public Properties

		public bool Ready {
			get { return (this.ready); }
			set { this.ready = value; }
		}

		public string SubSessionName {
			get { return (this.subSessionName); }
			set { this.subSessionName = value; }
		}

		public string MeasurementID {
			get { return (this.measurementID); }
			set { this.measurementID = value; }
		}

		public SubSession.Measurement.Statistic Statistic {
			get { return (this.statistic); }
			set { this.statistic = value; }
		}

		public float StatisticValue {
			get { return (this.statisticValue); }
			set { this.statisticValue = value; }
		}

		public string SubSessionEmotion {
			get { return (this.subSessionEmotion); }
			set { this.subSessionEmotion = value; }
		}

		public float SubSessionStartTime {
			get { return (this.subSessionStartTime); }
			set { this.subSessionStartTime = value; }
		}

		public float SubSessionEndTime {
			get { return (this.subSessionEndTime); }
			set { this.subSessionEndTime = value; }
		}
	}
}
