using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The bitmask functions for enums.
/// </summary>
public struct EnumBitMask
{
	/// <summary>
	/// Has the given flag set.
	/// </summary>
	public static bool HasFlagSet<Enum>( int mask, string flagName ) where Enum : struct, IComparable, IConvertible, IFormattable
	{
		try
		{
			// A name that is not a member of the enum throws here and ends as false after logging.
			int flag = Convert.ToInt32( System.Enum.Parse( typeof( Enum ), flagName ) );
			// The enum has no flags assigned, so just add the powers of 2.
			if ( typeof(Enum).GetCustomAttributes( typeof(System.FlagsAttribute), false ).Length == 0 )
				flag = 1 << flag;
			// The flag counts as set only when every bit of it is already in the mask, so a
			// multi-bit flag needs all its bits and a zero flag is always set.
			return ( mask | flag ) == mask;
		}
		catch ( Exception e )
		{
			// Any parse or conversion failure is logged and reported as not set rather than
			// thrown.
			Debug.LogException( e );
		}

		return false;
	}

	/// <summary>
	/// Has the given flag set.
	/// </summary>
	public static bool HasFlagSet<Enum>( string[] mask, string flagName ) where Enum : struct, IComparable, IConvertible, IFormattable
	{
		if ( mask == null || mask.Length == 0 )
			return false;

		try
		{
			// Checked first so an unknown name logs and returns false even when the mask would
			// accept everything.
			System.Enum.Parse( typeof( Enum ), flagName );
		}
		catch ( Exception e )
		{
			Debug.LogException( e );
			return false;
		}

		// A single empty entry means no restriction, so every valid flag name counts as set.
		if ( mask.Length == 1 && string.IsNullOrEmpty( mask[ 0 ] ) )
			return true;

		// Matching is by exact, case-sensitive name, not by value.
		return Array.IndexOf( mask, flagName ) >= 0;
	}

	/// <summary>
	/// Has the given flag set.
	/// </summary>
	public static bool HasFlagSet<Enum>( int mask, Enum flag ) where Enum : struct, IComparable, IConvertible, IFormattable
	{
		try
		{
			int flagBit = Convert.ToInt32( flag );
			// The enum has no flags assigned, so just add the powers of 2.
			if ( typeof(Enum).GetCustomAttributes( typeof(System.FlagsAttribute), false ).Length == 0 )
				flagBit = 1 << flagBit;
			// For a plain enum, a member with value 2 is tested as bit 4; values of 32 or more
			// wrap the shift.
			return ( mask | flagBit ) == mask;
		}
		catch ( Exception e )
		{
			Debug.LogException( e );
		}

		return false;
	}

	/// <summary>
	/// Gets the Enum values for the given mask.
	/// </summary>
	public static int GetValues<Enum>( int mask, ICollection<Enum> values ) where Enum : struct, IComparable, IConvertible, IFormattable
	{
		Array ar;

		try
		{
			ar = System.Enum.GetValues( typeof( Enum ) );
		}
		catch ( Exception e )
		{
			Debug.LogException( e );
			return 0;
		}

		bool isFlags = typeof( Enum ).GetCustomAttributes( typeof( FlagsAttribute ), false ).Length > 0;
		Enum[] items = ( Enum[] ) ar;

		int count = 0;
		for ( int index = 0; index < ar.Length; ++index )
		{
			try
			{
				// A member that fails to convert is logged and skipped while the rest are still
				// counted.
				int val = Convert.ToInt32( ar.GetValue( index ) );
				// The enum has no flags assigned, so just add the powers of 2.
				if ( !isFlags )
					val = 1 << val;
				// A zero member always matches a flags enum, so it is counted for any mask.
				if ( ( mask | val ) == mask )
				{
					++count;
					if ( values != null )
						values.Add( items[ index ] );
				}
			}
			catch ( Exception e )
			{
				Debug.LogException(e);
			}
		}

		// Counts matches even when no collection is given, so callers can size or test without
		// collecting.
		return count;
	}

	/// <summary>
	/// Gets the Enum values for the given mask.
	/// </summary>
	public static int GetValues( Type enumType, int mask, ICollection<System.Enum> values )
	{
		Array ar;
		
		try
		{
			ar = Enum.GetValues( enumType );
		}
		catch ( Exception e )
		{
			Debug.LogException( e );
			return 0;
		}
		
		bool isFlags = enumType.GetCustomAttributes( typeof( FlagsAttribute ), false ).Length > 0;
		
		int count = 0;
		for ( int index = 0; index < ar.Length; ++index )
		{
			try
			{
				// Boxed values are added as-is, so the collection holds members of enumType.
				System.Enum val = (System.Enum) ar.GetValue( index );
				int val2 = Convert.ToInt32( val );
				// The enum has no flags assigned, so just add the powers of 2.
				if ( !isFlags )
					val2 = 1 << val2;
				if ( ( mask | val2 ) == mask )
				{
					++count;
					if ( values != null )
						values.Add( val );
				}
			}
			catch ( Exception e )
			{
				Debug.LogException(e);
			}
		}
		
		return count;
	}
}
