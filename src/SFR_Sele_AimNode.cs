using UnityEngine;

[AddComponentMenu("")]
public class SFR_Sele_AimNode : EffectNodeRMFX
{
	/// <summary>
	/// Removes the node once nothing beneath it is still playing.
	/// </summary>
	void LateUpdate()
	{
		// make the node face the camera, but level out the y-axis so that it stays on the ground...
		if(Camera.main != null)
		{
			Vector3		prev	= Camera.main.transform.position;
			prev.y				= transform.position.y;
			
			transform.LookAt(prev);
		}
		
		// NOTE: Without this line, the node would remain as a child of the spell and never die out...
		if(!HasActiveChildEffects())
		{
			Destroy(gameObject);
		}
	}
}
