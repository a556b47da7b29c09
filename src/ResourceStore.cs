/*
 * Each store adds itself to a shared static list on Awake and builds a path-to-asset lookup from
 * its serialized items. FindResource asks the stores in the order they registered and returns the
 * first match. OnDestroy takes the store back off the list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


/// <summary>
/// Place this script on the root of the prefab you're looking to instantiate.
/// </summary>

public class ResourceStore : MonoBehaviour
{
	[System.Serializable]
	public struct Item
	{
		public string Path;
		public Object Asset;
	}

	/// <summary>
	/// Shared by every store, so the order of this list decides which store wins when two hold the
	/// same path.
	/// </summary>
	private static readonly IList< ResourceStore > instances = new List< ResourceStore >();

	[ SerializeField ]
	private Item[] items;
	
	private IDictionary< string, Object > itemDictionary;

	private void Awake()
	{
		instances.Add( this );
		if ( items != null ) 
		{
			if ( itemDictionary == null )
				itemDictionary = new Dictionary< string, Object >();
			else
				itemDictionary.Clear();
			for ( int index = 0; index < items.Length; ++index )
				itemDictionary.Add( items[ index ].Path, items[ index ].Asset );
		}
		else if ( itemDictionary != null )
			itemDictionary.Clear();
	}
	
	private void OnDestroy()
	{
		for ( int index = 0; index < instances.Count; ++index )
			if ( instances[ index ] == this )
			{
				instances.RemoveAt( index );
				break;
			}
	}
	
	private T DoFindResource< T >( string path ) where T: class
	{
		if ( string.IsNullOrEmpty( path ) || itemDictionary == null )
			return null;
		Object o;
		if ( !itemDictionary.TryGetValue( path, out o ) )
			return null;
		// An asset of the wrong type gives null here, so FindResource moves on to the next store.
		return o as T;
	}

	/// <summary>
	/// Searches for the resource at the given path.
	/// </summary>
	public static T FindResource< T >( string path ) where T: class
	{
		for ( int index = 0; index < instances.Count; ++index )
		{
			T t = instances[ index ].DoFindResource< T >( path );
			if ( t != null )
				return t;
		}
		return null;
	}
}
