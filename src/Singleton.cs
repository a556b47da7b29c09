using System;
using UnityEngine;

/// <summary>
/// Instance of the class type T, using MonoBehaviour for better or for worse.
/// </summary>

public class Singleton< T >: MonoBehaviour where T: class
{
    private static bool createdOnce;
    private static Singleton< T > instance;
    
    public static readonly bool IsPerSceneSingleton;
    
	static Singleton()
	{
        // Attempts to detect the PerSceneSingleton attribute on the class.
        IsPerSceneSingleton = typeof( T ).GetCustomAttributes( typeof( PerSceneSingletonAttribute ), false ).Length > 0;
	}

    public static T Instance
    {
        get
        {
            if ( instance == null )
			{
                // A per-scene singleton is never created on demand, and once any instance was made
                // a destroyed one is not recreated, so this returns null.
                if ( createdOnce || IsPerSceneSingleton )
                    return null;
                GameObject go = new GameObject( typeof( T ).ToString() + " Object" );
				// The marker object survives scene loads; Awake has already run inside
				// AddComponent and set instance to the same component.
				DontDestroyOnLoad(go);
                instance = go.AddComponent( typeof( T ) ) as Singleton< T >;
                createdOnce = true;
            }
            return instance as T; 
        }
    }
    
    /// <summary>
    /// Notification function to be called when the singleton instance is created.
    /// </summary>
    public static event Action InstanceCreated;

    private string sceneName;
    
    private void Awake()
    {
        if ( instance == null )
		{
            instance = this;
            if ( !IsPerSceneSingleton )
                DontDestroyOnLoad(gameObject);
            else
                sceneName = Application.loadedLevelName;
		}
        else if ( instance != this )
		{
            // A per-scene duplicate from the same scene is removed; one from a newly loaded scene
            // takes over from the old.
            if ( !IsPerSceneSingleton || Application.loadedLevelName == instance.sceneName )
            {
                Debug.Log( "Destroying a duplicate " + typeof( T ).ToString() + " object" );
                Destroy( gameObject );
                return;
            }
            instance = this;
            sceneName = Application.loadedLevelName;
        }        
        OnAwake();

        // Raised after OnAwake so listeners see a ready instance; duplicates never raise it.
        if ( InstanceCreated != null )
            InstanceCreated();
    }

    private void OnDestroy()
    {
        OnPreDestroy();

		// Remove the instance, or the next Awake will not set itself as the instance!
        if ( instance == this )
            instance = null; 
    }
    
    protected virtual void OnAwake()
    {
        
    }
    
    protected virtual void OnPreDestroy()
    {
        
    }
    
	/// <summary>
	/// Is an actual singleton instance set?
	/// </summary>
	public static bool IsAlive
	{
      get
      {
          return instance != null;
      }
    }
}
