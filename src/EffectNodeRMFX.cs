using UnityEngine;

/// <summary>
/// Deletes the game object containing this component when child effects are dead
/// </summary>
[AddComponentMenu("WelsaLia FX/Misc/Effect Node")]
public class EffectNodeRMFX : MonoBehaviour
{
	/// <summary>
	/// Children that are inactive at Start are never expected to finish, so they are counted as
	/// already gone.
	/// </summary>
	int inactiveCount = 0;

	protected virtual void Start()
	{
		inactiveCount = 0;
		foreach( Transform child in transform ) {
			if( !child.gameObject.activeSelf ) {
				inactiveCount++;
			}
		}
	}
	
	void LateUpdate()
	{
		if( !HasActiveChildEffects() ) {
			// The node is destroyed once every child that was active at Start has been removed.
			Destroy( gameObject );
		}
	}
	
	protected bool HasActiveChildEffects()
	{
		return transform.childCount > inactiveCount;
	}
}
