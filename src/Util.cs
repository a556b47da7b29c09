/*
 * Small shared helpers: a two-value struct, and a list exposed through a read-only base and a
 * writable subclass over one backing list. It also holds a value wrapper that records whether it
 * was assigned, text formatting for Rect and Vector2, and a coroutine that waits in real time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class Util
{
	/// <summary>
	/// A Tuple with two objects.
	/// </summary>
	public struct Pair< T, U > 
	{
		public Pair( T _first, U _second ) 
		{
			first  = _first;
			second = _second;
		}
		
		private T first;
		public  T First 
		{ 
			get { return first; }
			set { first = value; }
		}

		private U second;
		public  U Second 
		{ 
			get { return second; }
			set { second = value; }
		}
		
		public override string ToString() 
		{
			// A null reference-type member makes this throw NullReferenceException.
			return "{first: " + first.ToString() + ", second: " + second.ToString() + "}";
		}
	}

	public class ImmutableList < T >
	{
		/// <summary>
		/// Protected so that MutableList writes the same backing list that the read-only indexer
		/// and Count read.
		/// </summary>
		protected List < T > managedList = new List < T >( );
		public T this [ int index ]{ get{ return managedList[ index ]; } private set{} }
		public int Count { get{ return managedList.Count; } private set{} }
	}
	
	public class MutableList < T > : ImmutableList< T >
	{
		/// <summary>
		/// Hides the base indexer with new, so code holding an ImmutableList reference still
		/// reaches only the getter.
		/// </summary>
		public new T this [ int index ]{ get{ return managedList[ index ]; } set{ managedList[ index ] = value; } }
		
		public void Clear()
		{
			managedList.Clear();
		}
		
		public void Add( T item )
		{
			managedList.Add( item );
		}
	}

	/// <summary>
	/// A value of type T which can be tested to determine whether a value has been set.
	/// </summary>
	public struct Value< T > where T : new()
	{
		private T value;
		
		private bool isSet;

		private bool isPending;
				
		/// <summary>
		/// Static, so one default is shared by every Value of the same T, and only UnSet copies it
		/// in.
		/// </summary>
		private static T defaultValue;

		public void UnSet()
		{
			isSet = false;
			value = defaultValue;
		}
		
		public bool IsPending
		{
			get
			{
				return isPending;
			}
			
			set
			{
				isPending = value;
			}
		}

		/// <summary>
		/// Is the value set to something?
		/// </summary>
		public bool IsSet()
		{
			return isSet;
		}
		
		public static implicit operator T( Value< T > param )
		{
			// Returns the stored field whether or not it is set: default(T) for a Value that was
			// never assigned, or DefaultValue after UnSet.
			return param.value;
		}
		
		public static implicit operator Value< T >( T param )
		{
			Value< T > result = new Value<T>(  );
			result.value = param;
			result.isSet = true;
			result.isPending = false;
			return result;
		}

		/// <summary>
		/// The default value to use when the structure is initialized.
		/// </summary>
		public static T DefaultValue
		{
			get { return defaultValue; }
			set { defaultValue = value; }
		}
	}

    public static string ToString(Rect rect, string fmt)
    {
        return "(left:" + rect.x.ToString(fmt) + ", top:" + rect.y.ToString(fmt) + ", width:" + rect.width.ToString(fmt) + ", height:" + rect.height.ToString(fmt) + ")";
    }

    public static string ToString(Vector2 vec, string fmt)
    {
        return "(" + vec.x.ToString(fmt) + ", " + vec.y.ToString(fmt) + ")";
    }

    public static IEnumerator WaitForRealSeconds(float time)
    {
        float start = Time.realtimeSinceStartup;
        // realtimeSinceStartup ignores Time.timeScale, so the wait keeps running while the game is
        // paused. With time 0 the loop body never runs and the coroutine ends at once.
        while (Time.realtimeSinceStartup < start + time)
        {
            yield return null;
        }
    }
}
