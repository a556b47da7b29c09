public static class Absolute
{
	// Wraps a value to mark it as absolute -- simply call Absolute.Make when passing parameters.
	public static Value<T> Make<T>(T value) where T : struct
	{
		return new Value<T>(value);
	}

	// implicit casts from T to Value<T>
	// http://stackoverflow.com/questions/12810609/c-sharp-implicit-conversion-operators
	// numerous examples, e.g. https://msdn.microsoft.com/en-us/library/z5z9kes2.aspx
	public struct Value<T> where T : struct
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
		/// Equal to another wrapper with the same value, and also to a plain boxed T with that
		/// value.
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
	}
}
