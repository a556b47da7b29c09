using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace TeldeTix.SessionReview
{



	/// <summary>
	/// Trend set of a session or segment, looked up by trend id; null for an unknown id.
	/// </summary>
	public abstract class Trends : IEnumerable<SessionTrend>
	{
		public abstract SessionTrend? this[string trendId] { get; }
		public abstract int Count { get; }

		public abstract IEnumerator<SessionTrend> GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Simple class that compares SpectrumBars by Frequency
	/// Used to sort the spectrum bars 
	/// </summary>
	public class DefaultSpectrumBarComparer : IComparer<SpectrumBar>
	{
		/// <summary>
		/// Orders bars by ascending Frequency; equal frequencies compare as 0, so sorting keeps no
		/// particular order among them.
		/// </summary>
		public virtual int Compare( SpectrumBar x, SpectrumBar y )
		{
			if ( x.Frequency > y.Frequency )
				return 1;
			if ( x.Frequency < y.Frequency )
				return -1;
			return 0;
		}
	}

	/// <summary>
	/// Just a 32 bit float to look up a spectrum bar
	/// with a Frequency greater than this number
	/// </summary>
	public struct LowerBoundFrequency
	{
		public LowerBoundFrequency( float value )
		{
			Value = value;
		}

		/// <summary>
		/// Lets the wrapper be passed wherever a plain float frequency is expected.
		/// </summary>
		public static implicit operator float( LowerBoundFrequency freq ) => freq.Value;

		public readonly float Value;
	}

	public abstract class SpectrumBars : IEnumerable<SpectrumBar>
	{
		public abstract SpectrumBar this[ int barIndex ] { get; }
		/// <summary>
		/// Separate wrapper type keeps this lookup by frequency from colliding with the int index
		/// overload.
		/// </summary>
		public abstract SpectrumBar? this[ LowerBoundFrequency freq ] { get; }
		public abstract int Count { get; }

		public abstract IEnumerator<SpectrumBar> GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public abstract class SpectralMeasurementSegment
	{
		public abstract string ID { get; }
		public abstract string Name { get; }
		public abstract float StartTime { get; }
		public abstract float EndTime { get; }
		public abstract Trends Trends { get; }
	}

	public abstract class SpectralMeasurementSegments : IEnumerable<SpectralMeasurementSegment>
	{
		public abstract SpectralMeasurementSegment this[ int index ] { get; }
		public abstract int Count { get; }

		public abstract IEnumerator<SpectralMeasurementSegment> GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public abstract class SpectralMeasurement
	{
		public abstract string ID { get; }
		public abstract string Name { get; }
		public abstract Trends Trends { get; }
		public abstract SpectrumBars SpectrumBars { get; }
		public abstract SpectralMeasurementSegments SegmentsPerMarker { get; }
		public abstract SpectralMeasurementSegments OneMinuteSegments { get; }
		public abstract SpectralMeasurementSegments TwoMinuteSegments { get; }
	}

	public abstract class SpectralMeasurements : IEnumerable<SpectralMeasurement>
	{
		public abstract SpectralMeasurement this[ string measurementId ] { get; }
		public abstract int Count { get; }

		public abstract IEnumerator<SpectralMeasurement> GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// A struct of parameters that defines a session query.
	/// These parameters can augmented by a set of global parameters from
	/// the PersistentStorage player pref table
	/// 
	/// It can be use to query the database once an active user is set in
	/// the active subject state object
	/// </summary>
	public struct FilteringParameters : IEquatable<FilteringParameters>
	{
		string statisticFeedback;
		int? sessionCount;
		string sessionFeedback;
		TrainingCategoryFilter trainingCategoryFilter;
		int sessionStartIndex;
		bool includeSessionsWithNullFeedback;

		// Deep Copy Constructor
		public FilteringParameters( FilteringParameters other ) : this()
		{
			SessionFeedback = other.SessionFeedback;
			statisticFeedback = other.statisticFeedback;
			TrainingCategoryFilter = other.TrainingCategoryFilter;
			SessionStartIndex = other.SessionStartIndex;
			sessionCount = other.sessionCount;
			IncludeSessionsWithNullFeedback = other.IncludeSessionsWithNullFeedback;
		}

		/// <summary>
		/// This is used to filter which sessions will be included in the query
		/// </summary>
		public string SessionFeedback
		{
			readonly get => sessionFeedback;
			set => sessionFeedback = value;
		}

		/// <summary>
		/// This is used to determine which sessions are valid
		/// for use with the statistics engine within the query
		/// </summary>
		public string StatisticFeedback
		{
			// An empty or null statistic feedback falls back to SessionFeedback, so both compare
			// and hash by the effective value.
			get => string.IsNullOrEmpty( statisticFeedback ) ? SessionFeedback : statisticFeedback;
			set => statisticFeedback = value;
		}

		public TrainingCategoryFilter TrainingCategoryFilter
		{
			readonly get => trainingCategoryFilter;
			set => trainingCategoryFilter = value;
		}

		/// <summary>
		/// This defines the starting session index for the query.
		/// 
		/// SessionStartIndex = 0 means sessions are queried starting with the 
		/// first session (e.g. the first session index is zero)
		/// 
		/// SessionStartIndex = NumSessions - 1 means sessions will be queried starting
		/// with the last session.
		/// </summary>
		public int SessionStartIndex
		{
			readonly get => sessionStartIndex;
			set => sessionStartIndex = value;
		}

		/// <summary>
		/// This defines how many sessions for a query
		/// After querying N sessions for a user, filtering the data,
		/// and produce an output, you can query an extra N sessions and work with
		/// an output that is twice as large, for example.
		/// </summary>
		public int SessionCount
		{
			// No count set means unlimited, reported as int.MaxValue.
			get => sessionCount == null ? int.MaxValue : (int)sessionCount;
			set => sessionCount = value;
		}

		/// <summary>
		/// This defines whether sessions without any feedback
		/// are included in the query
		/// </summary>
		public bool IncludeSessionsWithNullFeedback
		{
			readonly get => includeSessionsWithNullFeedback;
			set => includeSessionsWithNullFeedback = value;
		}

		#region Equals
		public override bool Equals( object obj )
		{
			if ( obj == null )
				return false;

			if ( !( obj is FilteringParameters ) )
				return false;

			var other = ( FilteringParameters )obj;

			return Equals( other );
		}

		/// <summary>
		/// Compares effective property values, so an unset count equals an explicit int.MaxValue
		/// and an empty statistic feedback equals one copied from SessionFeedback.
		/// </summary>
		public bool Equals( FilteringParameters p ) =>
			IncludeSessionsWithNullFeedback == p.IncludeSessionsWithNullFeedback &&
			SessionFeedback == p.SessionFeedback &&
			StatisticFeedback == p.StatisticFeedback &&
			TrainingCategoryFilter.Equals( p.TrainingCategoryFilter ) &&
			SessionStartIndex == p.SessionStartIndex &&
			SessionCount == p.SessionCount;

		public override int GetHashCode()
		{
			// Built from the same effective values Equals uses, so equal parameters always hash
			// alike.
			var hashCode = ( ( SessionStartIndex ^ SessionCount ) | ( IncludeSessionsWithNullFeedback ? 1 : 0 ) );

			if ( SessionFeedback != null ) hashCode ^= SessionFeedback.GetHashCode();
			if ( StatisticFeedback != null ) hashCode ^= StatisticFeedback.GetHashCode();

			hashCode ^= TrainingCategoryFilter.GetHashCode();

			return hashCode;
		}

		public static bool operator ==( FilteringParameters a, FilteringParameters b ) => a.Equals( b );
		public static bool operator !=( FilteringParameters a, FilteringParameters b ) => !a.Equals( b );
		#endregion
	}
}
