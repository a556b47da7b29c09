using UnityEngine;

/// <summary>
/// See MusicFeedback.cs for light documentation. Set up music sets in the inspector
/// </summary>
public class MusicSet : MonoBehaviour
{
    public string setName;
    public bool setAllowed = true;
    public bool setWasAllowed = true;

    /// <summary>
    /// Despite the comment, this is the position of the current song, moved by every Get method
    /// below.
    /// </summary>
    public int setIndex = -1;                   // Index of a particular song in the array

    public AudioClip[] audioClips;
    public string[] audioClipResources;         // Song titles that appear for single song selection
    public string[] audioClipNames;

    public bool loadFromResources;              // Load song files from resources folder, alternate method to loading audio clips

    /// <summary>
    /// Picks a random starting song so GetNextClip does not always begin at the same place.
    /// </summary>
    public void Start()                         // At the start, pick a random song
    {
        if( loadFromResources )
        {
            setIndex = Random.Range( 0, audioClipResources.Length );
        }
        else
        {
            setIndex = Random.Range( 0, audioClips.Length );
        }
    }

    private AudioClip currentAudioClip;         // To hold resources files

    private AudioClip GetAudioClipFromResource( int index )
    {
        // Loads by setIndex; the index parameter is not read, so callers set setIndex before
        // calling.
        currentAudioClip = (AudioClip)Resources.Load( audioClipResources[setIndex] );
        return currentAudioClip;
    }

    public AudioClip GetNextClip()              // Returns next song from the music list or array
    {
        // Incremented first, so the start value -1 yields clip 0; any out-of-range value wraps
        // back to 0.
        setIndex++;
        if( loadFromResources )
        {
            if( ( setIndex >= audioClipResources.Length ) || ( setIndex < 0 ) )
            {
                setIndex = 0;
            }
            Debug.Log( "returned audio clip resource: " + audioClipResources[setIndex] );
            return GetAudioClipFromResource( setIndex );
        }
        else
        {
            if( ( setIndex >= audioClips.Length ) || ( setIndex < 0 ) )
            {
                setIndex = 0;
            }
            Debug.Log( "returned audio clip: " + setIndex );
            return audioClips[setIndex];
        }
    }

    public AudioClip GetRandomClip()            // Returns a random clip
    {
        if( loadFromResources )
        {
            setIndex = Random.Range( 0, audioClipResources.Length );
            Debug.Log( "returned audio clip resource: " + audioClipResources[setIndex] );
            return GetAudioClipFromResource( setIndex );
        }
        setIndex = Random.Range( 0, audioClips.Length );
        Debug.Log( "returned audio clip: " + setIndex ); 
        return audioClips[setIndex];
    }

    public AudioClip GetClip( int clipIndex )   // Return a specific clip
    {
        if( loadFromResources )
        {
            // Not range-checked; an index past the end throws, including the clamped upper bound
            // from MusicFeedback.
            setIndex = clipIndex;
            Debug.Log( "returned audio clip resource: " + audioClipResources[setIndex] );
            return GetAudioClipFromResource( setIndex );
        }
        else
        {
            setIndex = clipIndex;
            Debug.Log( "returned audio clip: " + setIndex );
            return audioClips[setIndex];
        }
    }
}
