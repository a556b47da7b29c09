using TeldeTix.SessionReview;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace TeldeTix.SessionPlayback
{
	public struct SessionMarker
	{
		/// <summary>
		/// NaN in either field marks a marker as invalid.
		/// </summary>
		public static readonly SessionMarker Invalid = new SessionMarker() { TimeStamp = float.NaN, Value = float.NaN };
		public float TimeStamp;
		public float Value;
		public bool IsValid => !float.IsNaN( TimeStamp ) && !float.IsNaN( Value );
	}

	public struct IndexRange
	{
		/// <summary>
		/// Start above End makes IsEmpty true; int.MinValue and int.MaxValue stand for an unbounded
		/// side.
		/// </summary>
		public static readonly IndexRange Empty = new IndexRange() { Start = int.MaxValue, End = Int32.MinValue };
		public int Start;
		public int End;
		public bool NoData;

		public bool IsEmpty => End < Start;
		public bool IsLeftUnbounded => Start == Int32.MinValue;
		public bool IsRightUnbounded => End == Int32.MaxValue;
		public bool IsBounded => IsLeftUnbounded == false && IsRightUnbounded == false;

		public static IndexRange LeftUnbounded( int end, bool noData = false ) => new IndexRange { Start = Int32.MinValue, End = end, NoData = noData };
		public static IndexRange RightUnbounded( int start, bool noData = false ) => new IndexRange { Start = start, End = Int32.MaxValue, NoData = noData };
	}

	public struct IndexRangeComplex
	{
		public static readonly IndexRangeComplex Empty = new IndexRangeComplex { Left = IndexRange.Empty, Center = IndexRange.Empty, Right = IndexRange.Empty };

		public IndexRange Left;
		public IndexRange Center;
		public IndexRange Right;

		public bool IsEmpty => Center.IsEmpty;
	}

	public static class Utils
	{
		class IndexRangeComparerImpl : IComparer<IndexRange>
		{
			/// <summary>
			/// Subtraction can overflow for ranges near int.MinValue or int.MaxValue; it is used
			/// only for sorted, bounded ranges from CollectIndexRanges.
			/// </summary>
			public int Compare( IndexRange x, IndexRange y ) => x.Start - y.Start;
		}

		public static readonly IComparer<IndexRange> IndexRangeComparer = new IndexRangeComparerImpl();
		/// <summary>
		/// Finds the sample(s) around timeStamp in the ascending timestamps (Center), and the runs
		/// from indexRanges that hold it, precede it and follow it. indexRanges must be sorted by
		/// Start and cover the samples.
		/// </summary>
		public static IndexRangeComplex GetIndexRangeComplex(
			float timeStamp,
			float[] allTimeStamps,
			IndexRange[] indexRanges )
		{
			IndexRangeComplex indices = IndexRangeComplex.Empty;
			if ( null == allTimeStamps || 0 == allTimeStamps.Length ) return indices;

			// Retrieve the position of this timestamp in the session.
			int i = Array.BinarySearch( allTimeStamps, timeStamp );

			// If a truly matching entry exists, this index will be >= 0
			if ( i >= 0 )
			{
				indices.Center.Start = i;
				indices.Center.End = i;
				if ( null != indexRanges && 0 != indexRanges.Length )
				{
					// Retrieve the range this one belongs to
					int i2 = Array.BinarySearch( indexRanges, indices.Center, IndexRangeComparer );
					if ( 0 == i2 )
					{
						// The 0th entry is the one this index belongs to
						indices.Center.NoData = indexRanges[ 0 ].NoData;

						// See if there exists an entry after it
						if ( indexRanges.Length > 1 )
							indices.Right = indexRanges[ 1 ];
					}
					else if ( i2 > 0 )
					{
						// The i2-th entry is the one this index belongs to
						indices.Center.NoData = indexRanges[ i2 ].NoData;

						// Copy the entry before it, will either exist or not
						indices.Left = indexRanges[ i2 - 1 ];

						// See if there exists an entry after it
						if ( i2 != indexRanges.Length - 1 )
							indices.Right = indexRanges[ i2 + 1 ];
					}
					else
					{
						// No exact entry was found, but we are interested in the previous entry anyway
						i2 = ~i2 - 1;

						// Make sure the index within bounds
						if ( i2 >= 0 && i2 < indexRanges.Length )
						{
							// The i2-th entry is the entry this index belongs to
							indices.Center.NoData = indexRanges[ i2 ].NoData;

							// Check if an entry before exists
							if ( i2 != 0 )
								indices.Left = indexRanges[ i2 - 1 ];

							// Check if an entry after exists
							if ( i2 != indexRanges.Length - 1 )
								indices.Right = indexRanges[ i2 + 1 ];
						}
						else
						{
							Debug.LogError( "Invalid index i2 " + i2 );
							indices = IndexRangeComplex.Empty;
						}
					}
				}
			}
			// This case implies the index is an approximation, so we must
			// attempt to find surrounding nodes that might be relevant
			else
			{
				// BinarySearch returns the complement of the next larger index; minus one gives
				// the sample just before, e.g. stamps 1,2,4 and time 3 give ~i = 2 so Center spans
				// 1..2.
				indices.Center.Start = ~i - 1;
				indices.Center.End = indices.Center.Start + 1;

				// Check if we ended up on the lower edge
				if ( indices.Center.Start < 0 )
				{
					indices.Center = IndexRange.LeftUnbounded( indices.Center.End );

					// Retrieve valid range
					if ( null != indexRanges && 0 != indexRanges.Length )
						indices.Right = indexRanges[ 0 ];
				}
				// Check if we ended up on the upper edge
				else if ( indices.Center.End >= allTimeStamps.Length )
				{
					indices.Center = IndexRange.RightUnbounded( indices.Center.Start );

					// Retrieve valid range
					if ( null != indexRanges && 0 != indexRanges.Length )
						indices.Left = indexRanges[ indexRanges.Length - 1 ];
				}
				// Another index somewhere in the range, only valid iff the range is valid
				// see if it is and retrieve actual data
				else if ( null != indexRanges && 0 != indexRanges.Length )
				{
					// Retrieve the range this one belongs to
					int irangeIndex = Array.BinarySearch( indexRanges, indices.Center, IndexRangeComparer );
					if ( irangeIndex < 0 )
					{
						// No exact entry was found, but we are interested in the previous entry anyway
						irangeIndex = ~irangeIndex - 1;
					}

					// Make sure the index is within bounds
					if ( irangeIndex >= 0 && irangeIndex < indexRanges.Length )
					{
						// Determine if this index is within the range
						if ( indices.Center.End <= indexRanges[ irangeIndex ].End )
						{
							indices.Center.NoData = indexRanges[ irangeIndex ].NoData;

							// Check if an entry before exists
							if ( irangeIndex != 0 )
								indices.Left = indexRanges[ irangeIndex - 1 ];

							// Check if an entry after exists
							if ( irangeIndex != indexRanges.Length - 1 )
								indices.Right = indexRanges[ irangeIndex + 1 ];
						}
						else
						{
							indices.Left = indexRanges[ irangeIndex ];

							// Check if an entry after exists
							if ( irangeIndex != indexRanges.Length - 1 )
								indices.Right = indexRanges[ irangeIndex + 1 ];
						}
					}
					else
					{
						Debug.LogError( "Invalid index i2 " + irangeIndex );
						indices = IndexRangeComplex.Empty;
					}
				}
			}

			return indices;
		}

		/// <summary>
		/// Same search as GetIndexRangeComplex without run lookup; an exact hit gives Start equal
		/// to End.
		/// </summary>
		public static IndexRange GetIndexRange( float timeStamp, float[] allTimeStamps )
		{
			IndexRange indices = IndexRange.Empty;
			if ( null == allTimeStamps || 0 == allTimeStamps.Length ) return indices;

			// Retrieve the position of this timestamp in the session.
			int i = Array.BinarySearch( allTimeStamps, timeStamp );

			// If a truly matching entry exists, this index will be >= 0
			if ( i >= 0 )
			{
				indices.Start = i;
				indices.End = i;
			}
			// This case implies the index is an approximation, so we must
			// attempt to find surrounding nodes that might be relevant
			else
			{
				indices.Start = ~i - 1;
				indices.End = indices.Start + 1;

				// Check if we ended up on the lower edge
				if ( indices.Start < 0 )
				{
					indices = IndexRange.LeftUnbounded( indices.End );
				}
				// Check if we ended up on the upper edge
				else if ( indices.End >= allTimeStamps.Length )
				{
					indices = IndexRange.RightUnbounded( indices.Start );
				}
			}

			return indices;
		}

		/// <summary>
		/// Extends the current run when noData matches; otherwise stores the run and starts a new
		/// one. Indices must arrive in ascending order with no gaps.
		/// </summary>
		public static void UpdateIndexRanges<T>( ref IndexRange currentIndexRange, ref T indexRanges, int valueNodeIndex, bool noData ) where T : class, ICollection<IndexRange>, new()
		{
			if ( currentIndexRange.IsEmpty )
			{
				currentIndexRange.Start = valueNodeIndex;
				currentIndexRange.End = valueNodeIndex;
				currentIndexRange.NoData = noData;
			}
			else if ( noData != currentIndexRange.NoData )
			{
				if ( null == indexRanges ) indexRanges = new T();
				indexRanges.Add( currentIndexRange );

				currentIndexRange.Start = valueNodeIndex;
				currentIndexRange.End = valueNodeIndex;
				currentIndexRange.NoData = noData;
			}
			else
			{
				currentIndexRange.End = valueNodeIndex;
			}
		}

		/// <summary>
		/// Groups consecutive values into runs of equal emptiness, e.g. full, full, empty gives
		/// 0..1 data and 2..2 NoData. Reuses and clears an existing collection.
		/// </summary>
		public static void CollectIndexRanges<V, T>( V[] values, Func<V, bool> isEmpty, ref T indexRanges ) where T : class, ICollection<IndexRange>, new()
		{
			if ( null != indexRanges )
				indexRanges.Clear();

			IndexRange currentIndexRange = IndexRange.Empty;

			for ( var i = 0; i < values.Length; i++ )
				UpdateIndexRanges( ref currentIndexRange, ref indexRanges, i, isEmpty( values[ i ] ) );

			// flush the current index block
			if ( !currentIndexRange.IsEmpty )
			{
				if ( null == indexRanges ) indexRanges = new T();
				indexRanges.Add( currentIndexRange );
			}
		}

		/// <summary>
		/// Picks the nearer value; a tie goes to value1.
		/// </summary>
		public static V StairStepInterpolate<V>( float currentTime, float value1TimeStamp, V value1, float value2TimeStamp, V value2 ) => ( currentTime - value1TimeStamp ) <= ( value2TimeStamp - currentTime ) ? value1 : value2;

		public delegate V InterpolationFunction<V>( float currentTime, float value1TimeStamp, V value1, float value2TimeStamp, V value2 );
		/// <summary>
		/// Value at timeStamp: before the first sample, the first value flagged as fallback; after
		/// the last, the last value; inside a NoData run, the next run's first value (fallback) or
		/// else the previous run's last; between two samples, interpolated or the non-empty one.
		/// values and allTimeStamps must be the same length.
		/// </summary>
		public static bool TryGetValue<V>(
			float timeStamp,
			V[] values,
			float[] allTimeStamps,
			IndexRange[] indexRanges,
			Func<V, bool> isEmpty,
			InterpolationFunction<V> interpolationFunction,
			out V outputValue,
			out bool fallbackValueReturned )
		{
			fallbackValueReturned = false;
			outputValue = default;

			if ( null == values || 0 == values.Length )
				return false;

			if ( null == allTimeStamps || 0 == allTimeStamps.Length )
				return false;

			if ( values.Length != allTimeStamps.Length )
				return false;

			IndexRangeComplex indices = GetIndexRangeComplex(
				 timeStamp,
				 allTimeStamps,
				 indexRanges );

			if ( indices.IsEmpty )
				return false;

			// Copy leftmost value, in case this timestamp is outside the timestamp range
			if ( indices.Center.IsLeftUnbounded )
			{
				fallbackValueReturned = true;
				outputValue = values[ indices.Center.End ];
			}
			// Copy rightmost value, in case this timestamp is outside the timestamp range
			else if ( indices.Center.IsRightUnbounded )
			{
				outputValue = values[ indices.Center.Start ];
			}
			else if ( indices.Center.NoData )
			{
				if ( false == indices.Right.IsEmpty )
				{
					fallbackValueReturned = true;
					outputValue = values[ indices.Right.Start ];
				}
				else if ( false == indices.Left.IsEmpty )
				{
					outputValue = values[ indices.Left.End ];
				}
				else
				{
					return false;
				}
			}
			else
			{
				// Exact timestamp hit: the sample is returned even if isEmpty would call it empty.
				if ( indices.Center.Start == indices.Center.End )
				{
					outputValue = values[ indices.Center.Start ];
				}
				else
				{
					// Values 1 & 2 are the closest data points of this pair of trends
					float value1TimeStamp = allTimeStamps[ indices.Center.Start ];
					V value1 = values[ indices.Center.Start ];
					float value2TimeStamp = allTimeStamps[ indices.Center.End ];
					V value2 = values[ indices.Center.End ];

					// Here let's check and see if either of these are bogus. Their contents
					// could have been marked as "No Data" in the backend training analysis
					bool value1IsEmpty = isEmpty( value1 );
					bool value2IsEmpty = isEmpty( value2 );

					// If neither is empty, interpolate between them
					if ( false == value1IsEmpty && false == value2IsEmpty )
					{
						// NOTE: We do not set fallbackValueReturned = true here because we
						// are generating a real value, albeit by interpolating two "real" values
						outputValue = ( null == interpolationFunction ? StairStepInterpolate : interpolationFunction )( timeStamp, value1TimeStamp, value1, value2TimeStamp, value2 );
					}
					// If only one is non empty, then use it as the value for interpolation
					else if ( false == value1IsEmpty )
					{
						outputValue = value1;
					}
					else
					{
						// Both empty also lands here and returns value2 as is.
						outputValue = value2;
					}
				}
			}

			return true;
		}
		
		public static bool TryGetValue<V>(
			float timeStamp,
			V[] values,
			float[] allTimeStamps,
			IndexRange[] indexRanges,
			Func<V, bool> isEmpty,
			out V outputValue,
			out bool fallbackValueReturned )
		=> TryGetValue( timeStamp, values, allTimeStamps, indexRanges, isEmpty, default, out outputValue, out fallbackValueReturned );
		
		public static bool TryGetValue<V>(
			float timeStamp,
			V[] values,
			float[] allTimeStamps,
			IndexRange[] indexRanges,
			Func<V, bool> isEmpty,
			InterpolationFunction<V> interpolationFunction,
			out V outputValue )
		=> TryGetValue( timeStamp, values, allTimeStamps, indexRanges, isEmpty, interpolationFunction, out outputValue, out _ );
		
		public static bool TryGetValue<V>(
			float timeStamp,
			V[] values,
			float[] allTimeStamps,
			IndexRange[] indexRanges,
			Func<V, bool> isEmpty,
			out V outputValue )
		=> TryGetValue( timeStamp, values, allTimeStamps, indexRanges, isEmpty, default, out outputValue, out _ );
	}
}
