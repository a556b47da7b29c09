using UnityEngine;
using System;

namespace TeldeTix.Input
{
	/// <summary>
	/// Integer screen position; conversions from vectors round each component to the nearest
	/// integer.
	/// </summary>
	public struct MousePosition : IEquatable<MousePosition>
	{
		public int X;
		public int Y;

		public static implicit operator MousePosition(Vector2 v)
		{
			var mousePos = new MousePosition();
			// Mathf.RoundToInt rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
			mousePos.X = Mathf.RoundToInt(v.x);
			mousePos.Y = Mathf.RoundToInt(v.y);
			return mousePos;
		}

		public static implicit operator Vector2(MousePosition mousePos)
		{
			var v = new Vector2();
			v.x = mousePos.X;
			v.y = mousePos.Y;
			return v;
		}

		/// <summary>
		/// The z component is dropped.
		/// </summary>
		public static implicit operator MousePosition(Vector3 v)
		{
			var mousePos = new MousePosition();
			mousePos.X = Mathf.RoundToInt(v.x);
			mousePos.Y = Mathf.RoundToInt(v.y);
			return mousePos;
		}

		/// <summary>
		/// Whether or not the mouse position is off screen.
		/// </summary>
		public bool IsOffScreen { get { return X < 0 || Y < 0 || X >= Screen.width || Y >= Screen.height; } }

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (!(obj is MousePosition))
			{
				return false;
			}

			// The is-check above guarantees this unboxing succeeds.
			var other = (MousePosition)obj; // Although not required, we could check the type for null before obj.GetType(), but only if an unassigned obj struct had to be checked for.
			return Equals(other);
		}

		public bool Equals(MousePosition other)
		{
			return X == other.X && Y == other.Y;
		}

		public override int GetHashCode()
		{
			// Positions with X and Y swapped share a hash, as do all positions with X equal to Y,
			// which hash to 0.
			return X ^ Y;
		}

		public static bool operator ==(MousePosition first, MousePosition second)
		{
			return first.Equals(second);
		}

		public static bool operator !=(MousePosition first, MousePosition second)
		{
			return !first.Equals(second);
		}
		public override string ToString()
		{
			return string.Format("{{x: {0}, y: {1}}}", X, Y);
		}

		/// <summary>
		/// Unity reports Y from the bottom of the screen.
		/// </summary>
		public static MousePosition Current { get { return global::UnityEngine.Input.mousePosition; } }
	}
}
