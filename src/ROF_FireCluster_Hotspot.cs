/*
 * Projected ground hotspot under one fire cluster. It requires Duration timing and launches only
 * when the parent cluster has projectorZodiacs set, staggering its start and length by the
 * cluster's groupIndex.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireCluster_Hotspot : ZodiacProjectorRMFX {

	protected ROF_FireCluster	owner;

	protected DurationTimingRMFX		liveTiming;

	//--------------------------------------
	// Stub for Version Merge Conflicts
	//--------------------------------------

	public override bool WaitForContinue()
	{
		// Passes straight through to the base behaviour.
		return base.WaitForContinue();
	}	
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
		if(owner != null && owner.projectorZodiacs)
		{
			// Timing is written before the launch decision is returned. For groupIndex 3 the delay
			// is 0.8 s and the duration is 2.0 - 0.3 + 0.48 = 2.18 s.
			liveTiming.delay = 0.5f + 0.1f * owner.groupIndex;
			liveTiming.duration = 2.0f - 0.1f * owner.groupIndex + 0.48f;
		}
		return owner != null && owner.projectorZodiacs && base.PreLaunchCheck();
	}
}
