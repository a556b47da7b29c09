/*
 * Projected sweep marker for a selection group; it launches only when the SelectronGroupRMFX on
 * its parent has projectorZodiacs set.
 */
using UnityEngine;

[AddComponentMenu("")]
public class SELE_SweepZodiac : ZodiacProjectorRMFX {

	protected SelectronGroupRMFX owner;

	//--------------------------------------
	// Initialization
	//--------------------------------------

	public override void OnAwake()
	{
		base.OnAwake();
		
		// Unlike the fire cluster effects, this assumes a parent exists and reads it without
		// checking.
		owner = transform.parent.GetComponent<SelectronGroupRMFX>();
	}

	//--------------------------------------
	// Rendering
	//--------------------------------------

	protected override bool PreLaunchCheck()
	{
		return owner != null && owner.projectorZodiacs && base.PreLaunchCheck();
	}
}
