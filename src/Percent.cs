/*
 * Tags a value as a percentage by wrapping it in Value<T>, which converts implicitly to and from
 * T, so a wrapped argument can be passed or read back without casts. Every equality, comparison,
 * formatting and IConvertible member forwards to the wrapped value, so a Value<T> behaves like its
 * T in sorting, hashing and conversion. The wrapper adds no scaling or range check, so 50 stays 50
 * and 150 is accepted as it is.
 */
using System;

public static class Percent
{
	// Wraps a value to mark it as a percentage -- simply call Percent.Make when passing parameters.
	public static Value<T> Make<T>(T value) where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		return new Value<T>(value);
	}

	// implicit casts from T to Value<T>
	// http://stackoverflow.com/questions/12810609/c-sharp-implicit-conversion-operators
	// numerous examples, e.g. https://msdn.microsoft.com/en-us/library/z5z9kes2.aspx
	public struct Value<T> : IComparable, IComparable<T>, IComparable<Value<T>>, IConvertible, IEquatable<T>, IEquatable<Value<T>>, IFormattable where T : struct, IComparable, IComparable<T>, IConvertible, IEquatable<T>, IFormattable
	{
		public T value;

		public Value(T value)
		{
			this.value = value;
		}

		public static implicit operator T(Value<T> other)
		{
			return other.value;
		}

		public static implicit operator Value<T>(T other)
		{
			return new Value<T>(other);
		}

		/// <summary>
		/// Treats a boxed Value&lt;T&gt; and a boxed raw T alike, so Make(5).Equals(5) and
		/// Make(5).Equals(Make(5)) are both true. Hash codes come from the wrapped value, which
		/// keeps hashing consistent with this equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is Value<T>)
			{
				return value.Equals(((Value<T>)obj).value);
			}
			return value.Equals(obj);
		}
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
		public override string ToString()
		{
			return value.ToString();
		}

		#region Interface Pass-Through

		/// <summary>
		/// Unwraps a boxed Value&lt;T&gt; first. Anything else, including a raw T or null, goes
		/// unchanged to T's own CompareTo.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj != null && obj is Value<T>)
			{
				return value.CompareTo(((Value<T>)obj).value);
			}
			return value.CompareTo(obj);
		}

		public int CompareTo(Value<T> other)
		{
			return value.CompareTo(other.value);
		}

		public int CompareTo(T other)
		{
			return value.CompareTo(other);
		}

		public bool Equals(T other)
		{
			return value.Equals(other);
		}

		public bool Equals(Value<T> other)
		{
			return value.Equals(other.value);
		}

		/// <summary>
		/// Reports the wrapped value's TypeCode rather than one for the wrapper.
		/// </summary>
		public TypeCode GetTypeCode()
		{
			return value.GetTypeCode();
		}

		public bool ToBoolean(IFormatProvider provider)
		{
			return value.ToBoolean(provider);
		}

		public byte ToByte(IFormatProvider provider)
		{
			return value.ToByte(provider);
		}

		public char ToChar(IFormatProvider provider)
		{
			return value.ToChar(provider);
		}

		public DateTime ToDateTime(IFormatProvider provider)
		{
			return value.ToDateTime(provider);
		}

		public decimal ToDecimal(IFormatProvider provider)
		{
			return value.ToDecimal(provider);
		}

		public double ToDouble(IFormatProvider provider)
		{
			return value.ToDouble(provider);
		}

		public short ToInt16(IFormatProvider provider)
		{
			return value.ToInt16(provider);
		}

		public int ToInt32(IFormatProvider provider)
		{
			return value.ToInt32(provider);
		}

		public long ToInt64(IFormatProvider provider)
		{
			return value.ToInt64(provider);
		}

		public sbyte ToSByte(IFormatProvider provider)
		{
			return value.ToSByte(provider);
		}

		public float ToSingle(IFormatProvider provider)
		{
			return value.ToSingle(provider);
		}

		public string ToString(IFormatProvider provider)
		{
			return value.ToString(provider);
		}

		public object ToType(Type conversionType, IFormatProvider provider)
		{
			return value.ToType(conversionType, provider);
		}

		public ushort ToUInt16(IFormatProvider provider)
		{
			return value.ToUInt16(provider);
		}

		public uint ToUInt32(IFormatProvider provider)
		{
			return value.ToUInt32(provider);
		}

		public ulong ToUInt64(IFormatProvider provider)
		{
			return value.ToUInt64(provider);
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			return value.ToString(format, formatProvider);
		}

		#endregion
	}
}
