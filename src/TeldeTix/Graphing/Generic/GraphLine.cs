/*
 * Stores an ordered list of graph points and keeps their X/Y extents for the range getters. Adding
 * a point widens the extents at once. Removing or clearing only sets a dirty bit, and the next
 * range read rescans every point through ProcessCalcFlags.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace TeldeTix.Graphing.Generic
{
	public class GraphLine<TPoint> : IGraphLine<TPoint>, IGraphLine
		where TPoint : struct, IGraphLinePoint
	{
		/// <summary>
		/// Bits for cached values that must be recomputed before they are read; each bit is cleared
		/// after its rescan runs.
		/// </summary>
		[Flags]
		private enum CalcFlags
		{
			None = 0,
			AxisRanges = 1 << 0,

			All = AxisRanges,
		}

		private GraphLine<TPoint>.CalcFlags calcFlags = CalcFlags.None;

		private void ProcessCalcFlags()
		{
			if ((calcFlags & CalcFlags.AxisRanges) == CalcFlags.AxisRanges)
			{
				// Starting from opposite extremes lets the first point replace both bounds; an
				// empty list keeps these sentinels, which the getters never return because they
				// need two points.
				axisMin = new Vector2(float.MaxValue, float.MaxValue);
				axisMax = new Vector2(float.MinValue, float.MinValue);

				foreach (TPoint point in points)
				{
					if (point.X > axisMax.x)
					{
						axisMax.x = point.X;
					}
					if (point.X < axisMin.x)
					{
						axisMin.x = point.X;
					}
					if (point.Y > axisMax.y)
					{
						axisMax.y = point.Y;
					}
					if (point.Y < axisMin.y)
					{
						axisMin.y = point.Y;
					}
				}

				calcFlags &= ~CalcFlags.AxisRanges;
			}
		}

		private List<TPoint> points = new List<TPoint>();

		#region Axis ranges
		private Vector2 axisMin = new global::UnityEngine.Vector2(float.MaxValue, float.MaxValue);
		private Vector2 axisMax = new global::UnityEngine.Vector2(float.MinValue, float.MinValue);
		#endregion

		/// <summary>
		/// Only the previous point is compared, so a repeat of an earlier, non-adjacent point is
		/// still stored.
		/// </summary>
		public virtual bool TryAddPoint(TPoint point)
		{
			if (points.Count > 0)
			{
				// Check if point is equal to the last one and just skip if so. It seems this happens due to extreme zoom in or out conditions for the time axis.
				TPoint lastPoint = points[points.Count - 1];
				if (Mathf.Approximately(point.X, lastPoint.X) &&
					Mathf.Approximately(point.Y, lastPoint.Y))
				{
					return false;
				}
			}

			points.Add(point);

			#region Update axis range
			// While a rescan is pending, the rescan overwrites these updates, so they only matter
			// when the cached extents are current.
			if (point.X > axisMax.x)
			{
				axisMax.x = point.X;
			}
			if (point.X < axisMin.x)
			{
				axisMin.x = point.X;
			}
			if (point.Y > axisMax.y)
			{
				axisMax.y = point.Y;
			}
			if (point.Y < axisMin.y)
			{
				axisMin.y = point.Y;
			}
			#endregion

			return true;
		}

		public int PointCount { get { return points.Count; } }

		public bool IsEmpty { get { return points.Count < 2; } }

		public virtual TPoint? TryRemovePoint(int index)
		{
			if (index < 0 || index >= points.Count)
			{
				return null;
			}

			TPoint oldPoint = points[index];

			points.RemoveAt(index);

			#region Update axis range
			// With one or no points left the range getters return null, but a rescan is still
			// marked so points added later start from the remaining points' extents.
			if (points.Count > 1)
			{
				// An interior point cannot hold a bound, so only a point lying on a bound forces a
				// rescan. Example: with X values 1, 5, 9, removing 5 keeps the range 1..9, while
				// removing 9 marks a rescan that yields 5.
				if (oldPoint.X <= axisMin.x ||
					oldPoint.Y <= axisMin.y ||
					oldPoint.X >= axisMax.x ||
					oldPoint.Y >= axisMax.y)
				{
					calcFlags |= CalcFlags.AxisRanges;
				}
			}
			else
			{
				calcFlags |= CalcFlags.AxisRanges;
			}
			#endregion

			return oldPoint;
		}

		public TPoint? this[int index]
		{
			get 
			{
				if (index < 0 || index >= points.Count)
				{
					return null;
				}

				return points[index];
			}
		}
		Vector2? IGraphLine.this[int index]
		{
			get 
			{
				if (index < 0 || index >= points.Count)
				{
					return null;
				}
				var p = points[index];
				return new Vector2(p.X, p.Y);
			}
		}

		public float? MaxY
		{
			get
			{
				// Each range getter checks the count before ProcessCalcFlags, so a pending rescan
				// waits until at least two points exist.
				if (points.Count < 2)
				{
					return null;
				}

				ProcessCalcFlags();

				return axisMax.y;
			}
		}

		public float? MinY
		{
			get
			{
				if (points.Count < 2)
				{
					return null;
				}

				ProcessCalcFlags();

				return axisMin.y;
			}
		}

		public float? MaxX
		{
			get
			{
				if (points.Count < 2)
				{
					return null;
				}

				ProcessCalcFlags();

				return axisMax.x;
			}
		}

		public float? MinX
		{
			get
			{
				if (points.Count < 2)
				{
					return null;
				}

				ProcessCalcFlags();

				return axisMin.x;
			}
		}

		/// <summary>
		/// Clears all points.
		/// </summary>
		public virtual void Clear()
		{
			points.Clear();
			// The extents aren't reset here; they are rebuilt by the rescan on the next range
			// read.
			calcFlags |= CalcFlags.AxisRanges;
		}

		public IGraphLine Clone()
		{
			// The list is copied, so the clone and the original change independently, and a
			// pending-rescan bit carries over; the result is always a plain GraphLine, even when
			// called on a subclass.
			return new GraphLine<TPoint>()
			{
				points = new List<TPoint>(points),
				axisMin = this.axisMin,
				axisMax = this.axisMax,
				calcFlags = this.calcFlags
			};
		}
	}
}
