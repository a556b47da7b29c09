/*
 * Ring-wide light that launches only when the parent ROF_FireRing has its lights flag set.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_Illumination : LightRMFX {

	protected ROF_FireRing	owner;

	//--------------------------------------
	// Initialization
	//--------------------------------------

	public override void OnAwake()
	{
		base.OnAwake();
		
		// Without a parent, owner stays null and PreLaunchCheck never passes.
		if(transform.parent)
		{
			owner = transform.parent.GetComponent<ROF_FireRing>();
		}
	}

	//--------------------------------------
	// Rendering
	//--------------------------------------

	protected override bool PreLaunchCheck()
	{
		return owner != null && owner.lights && base.PreLaunchCheck();
	}
}
