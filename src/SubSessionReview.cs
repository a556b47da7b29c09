/*
 * Defines the read-only view of a reviewed session: indexed sub-sessions, each holding named
 * measurements with a float for each statistic, plus a ResultSet that describes the answer to a
 * query. Every property has an empty private setter, so values change only when subclasses write
 * the protected fields. Lookup by index or ID, query creation through ProcessQuery, and stepping
 * through CanAdvance and Advance are all abstract, so derived classes define how they behave.
 */
using System.Collections.Generic;

public abstract class SubSessionReview {
	// Fields

	protected string sessionFileName = string.Empty;                 // what we """show""", and what is saved in the .sav file for further reference

	/// <summary>
	/// Subclasses keep this count of sub-sessions actually stored. SubSessionCount, by contrast,
	/// may include empty slots.
	/// </summary>
	protected int actualSubSessionCount;
	/// <summary>
	/// Assigning through the private setter does nothing; the value changes only through the field.
	/// </summary>
	public int ActualSubSessionCount { get { return (actualSubSessionCount); } private set { } }

	// Public Properties

	public string SessionFileName { get { return (sessionFileName); } private set { } }

	public abstract SubSession this[int index] { get; }

	public abstract int SubSessionCount { get; }
	public abstract ResultSet ProcessQuery(string subSessionName, string measurementID);



	// Public Methods

	public abstract bool Advance(ResultSet resultSet);
	public abstract bool CanAdvance(ResultSet resultSet);



	// Nested Types

	public abstract class SubSession {
		// Fields

		protected string name = string.Empty;
		protected string emotion = string.Empty;
		protected float startTime;
		protected float endTime;

		/// <summary>
		/// Inside SubSession, State means SubSession.State. Inside Measurement, State means the
		/// Measurement's own enum.
		/// </summary>
		protected State currentState;



		// Public Properties

		public string Name { get { return (name); } private set { } }

		public string Emotion { get { return (emotion); } private set { } }

		public float StartTime { get { return (startTime); } private set { } }
		public float EndTime { get { return (endTime); } private set { } }

		public State CurrentState { get { return (currentState); } private set { } }

		public abstract Measurement this[string measurementID] { get; }
		public abstract Measurement this[int index] { get; }
		public abstract int MeasurementCount { get; }

		public abstract bool ContainsMeasurement(string measurementID);
		public abstract int GetMeasurementIndex(string measurementID);



		// Nested Types

		public class Measurement {
			// Fields

			protected string name = string.Empty;
			protected Dictionary<Statistic, float> statistics = new Dictionary<Statistic, float>();
			protected State currentState;



			// Public Properties

			public string Name { get { return (name); } private set { } }

			public State CurrentState { get { return (currentState); } private set { } }

			/// <summary>
			/// Throws KeyNotFoundException for a statistic that is not stored. Use TryGetValue to
			/// test for one first.
			/// </summary>
			public float this[Statistic stat] {
				get { return (statistics[stat]); }
				private set { }
			}



            /// <summary>
            /// Returns false, and sets result to 0, when the statistic is absent.
            /// </summary>
            public bool TryGetValue(Statistic stat, out float result) {
			    return this.statistics.TryGetValue(stat, out result);
		    }

			// Nested Types
			public enum State {
				None,
				Pending,
				PendingExistent,
				NonExistent,
				Existent,
				Ready
			}

			public enum Statistic {
				Average,
				Max,
				Min,
				Start,
				End,
				Change,
				Count
			}
		}
				
				

		public enum State {
			None,
			PendingPartialCompletion,
			PartiallyComplete,
			PendingCompletion,
			Complete,
		}
	}

	public class ResultSet {
		// Fields

		protected bool ready;

		protected string subSessionName = string.Empty;

		protected string measurementID = string.Empty;

		/// <summary>
		/// Count serves as the starting value before any statistic has been chosen.
		/// </summary>
		protected SubSession.Measurement.Statistic statistic = SubSession.Measurement.Statistic.Count;
		protected float statisticValue;
		protected string subSessionEmotion = string.Empty;
		protected float subSessionStartTime;
		protected float subSessionEndTime;

		/// <summary>
		/// MutableResultSet exposes no setter for this field.
		/// </summary>
		protected int subSessionIndex;



		// Public Properties

		public bool Ready { get { return (ready); } private set { } }

		public string SubSessionName { get { return (subSessionName); } private set { } }

		public string MeasurementID { get { return (measurementID); } private set { } }

		public SubSession.Measurement.Statistic Statistic { get { return (statistic); } private set { } }

		public float StatisticValue { get { return (statisticValue); } private set { } }

		public string SubSessionEmotion { get { return (subSessionEmotion); } private set { } }

		public float SubSessionStartTime { get { return (subSessionStartTime); } private set { } }

		public float SubSessionEndTime { get { return (subSessionEndTime); } private set { } }

		public int SubSessionIndex { get { return (subSessionIndex); } private set { } }
	}
}
