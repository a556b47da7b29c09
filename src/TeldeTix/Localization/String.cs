/*
 * Pairs a raw text key with its localized form, which is looked up once when the value is created
 * from a string. Equality, hashing and ToString use only the raw text, so two values with the same
 * key are equal even if their localized forms differ.
 */
using System;


namespace TeldeTix.Localization {

	public struct String : IEquatable<String>

	{
		
		public readonly string RawValue;

		public readonly string LocalizedValue;

		private String(string rawValue)
		{
			RawValue = rawValue;
			// Null and empty keys skip the lookup and are kept as they are.
			LocalizedValue = string.IsNullOrEmpty (rawValue) ? rawValue : LocalizationProvider.GetLocalizedValue (rawValue);
		}

		public static implicit operator String(string rawValue)
		{
			return new String (rawValue);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) {
				return false;
			}
			if (!(obj is String)) {
				return false;
			}
			String other = (String)obj;
			return Equals(other);
		}

		public bool Equals(String other)
		{
			if (other.RawValue == RawValue) {
				return true;
			}
			if (RawValue == null) {
				return false;
			}
			return RawValue.Equals (other.RawValue);
		}

		public override int GetHashCode()
		{
			if (RawValue == null) {
				return 0;
			}
			return RawValue.GetHashCode ();
		}

		public static bool operator == (String first, String second) {
			return first.Equals (second);
		}

		public static bool operator != (String first, String second) {
			return ! first.Equals (second);
		}

		public override string ToString()
		{
			if (RawValue != null) {
				return RawValue.ToString ();
			}
			// Reached only when RawValue is null, as in default(String); the result is then the
			// type name.
			return base.ToString();
		}
	}

}
