/*
 * Identity token compared by reference: a value equals only its own copies made since its last
 * Advance, and None (holding null) equals only other default values.
 */
using System;

namespace TeldeTix
{
public struct CallerId : IEquatable<CallerId>
{
	public static readonly CallerId None = default(CallerId);

	private readonly object value;

	private CallerId(object value)
	{
		this.value = value;
	}

	/// <summary>
	/// Assigns a fresh object, so this value no longer equals any earlier copy, including the one
	/// it was copied from.
	/// </summary>
	public void Advance()
	{
		this = new CallerId(new object());
	}

	#region System.IEquatable<CallerId>
	public override bool Equals(object obj)
	{
		if(obj == null) { return false; }
		if(!(obj is CallerId)) { return false; }
		var other = (CallerId)obj;
		return Equals(other);
	}

	public bool Equals(CallerId other)
	{
		return object.ReferenceEquals(value, other.value);
	}

	public override int GetHashCode()
	{
		return value != null ? value.GetHashCode() : 0;
	}

	public static bool operator ==(CallerId a, CallerId b)
	{
		return a.Equals(b);
	}

	public static bool operator !=(CallerId a, CallerId b)
	{
		return !a.Equals(b);
	}
	#endregion
}
}
