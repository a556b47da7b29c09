/*
 * Light of one fire cluster. It uses the same window as the main flames, 2.5 s after launch to 0.1
 * s before the ring ends, and launches only when the parent cluster's lights flag is set.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireCluster_Illumination : LightRMFX {

	protected ROF_FireCluster	owner;

	DurationTimingRMFX		liveTiming;

	//--------------------------------------
	// Initialization
	//--------------------------------------

	public override void OnAwake()
	{
		if(timing.timingType != EffectTimingRMFX.TimingType.Duration)
		{
			Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
			Destroy(gameObject);
			return;
		}
		liveTiming = timing as DurationTimingRMFX;	

		base.OnAwake();
		
		if(transform.parent)
		{
			owner = transform.parent.GetComponent<ROF_FireCluster>();
		}
	}

	//--------------------------------------
	// Rendering
	//--------------------------------------

	protected override bool PreLaunchCheck()
	{
		if(owner != null)
		{
			liveTiming.delay = 2.5f;
			// The timing is written even when lights are off and the check then fails.
			liveTiming.duration = owner.ringDuration - 2.6f;
		}
		return owner != null && owner.lights && base.PreLaunchCheck();
	}
}
