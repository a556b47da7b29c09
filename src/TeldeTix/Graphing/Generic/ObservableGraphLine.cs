/*
 * Raises events after the base line accepts or removes a point; rejected duplicates, bad indices
 * and Clear raise nothing.
 */
using UnityEngine;

namespace TeldeTix.Graphing.Generic
{
	public class ObservableGraphLine<TPoint> : GraphLine<TPoint>, IObservableGraphLine<TPoint>
		where TPoint : struct, IGraphLinePoint
	{
		public event GraphLinePointRemovedDelegate<TPoint> PointRemoved;
		public event GraphLinePointAddedDelegate PointAdded;

		/// <summary>
		/// Backs the non-generic interface event, whose handlers get the removed point as a
		/// Vector2.
		/// </summary>
		private GraphLinePointRemovedDelegate pointRemoved;
		event GraphLinePointRemovedDelegate IObservableGraphLine.PointRemoved
		{
			add { this.pointRemoved += value; }
			remove { this.pointRemoved -= value; }
		}

		public override bool TryAddPoint(TPoint point)
		{
			if (base.TryAddPoint(point))
			{
				if (PointAdded != null)
				{
					PointAdded(this);
				}
				return true;
			}
			return false;
		}

		public override TPoint? TryRemovePoint(int index)
		{
			TPoint? removedPoint = base.TryRemovePoint(index);
			if (removedPoint.HasValue)
			{
				if (PointRemoved != null)
				{
					// The index passed is where the point sat before removal, and the typed event
					// fires before the Vector2 one.
					PointRemoved(this, index, removedPoint.Value);
				}

				if (pointRemoved != null)
				{
					pointRemoved(this, index, new Vector2(removedPoint.Value.X, removedPoint.Value.Y));
				}
			}
			return removedPoint;
		}
	}
}
