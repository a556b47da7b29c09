/*
 * Effect group type that RingOfFire instantiates and configures through SetParameters.
 */
using UnityEngine;

[AddComponentMenu("")]
public abstract class ROF_FireRingBase : EffectGroupRMFX {

	//--------------------------------------
	// Parameter Setters
	//--------------------------------------
	
	public abstract void SetParameters(RingOfFire.ROF_Parameters parameters);
}
