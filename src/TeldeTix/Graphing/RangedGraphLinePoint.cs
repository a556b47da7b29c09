using UnityEngine;

namespace TeldeTix.Graphing
{
	/// <summary>
	/// Represents a point that is part of a graph line.
	/// The point will retain its original position in the point collection when drawn, but will pin its value to a new min-max range defined by a minimum of 0 and not exceeding something below 1.
	/// This is usable for dynamic range grid lines.
	/// </summary>
	public struct RangedGraphLinePoint
	{
		/// <summary>
		/// Position of the point within the line.
		/// </summary>
		public readonly Vector2 Coords;
		public readonly float PercentToOriginal;

		/// <summary>
		/// percentToOriginal scales the value into the new range; 1 means the value is kept as is.
		/// </summary>
		public RangedGraphLinePoint(Vector2 coords, float percentToOriginal)
		{
			Coords = coords;
			PercentToOriginal = percentToOriginal;
		}

		/// <summary>
		/// Convenience constructor for when the value is within the original range, so it doesn't need to be scaled down.
		/// </summary>
		public RangedGraphLinePoint(Vector2 coords)
		{
			Coords = coords;
			PercentToOriginal = 1.0f;
		}
	}
}
