/*
 * Short burst of small flames at a fire cluster, staggered by the cluster's groupIndex.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireCluster_SmallFlames : ParticleSystemRMFX {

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

		// If the wrong timing type caused an early return above, base.OnAwake is skipped and no
		// owner is found.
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
		return owner != null && base.PreLaunchCheck();
	}

	protected override void InitParameters()
	{
		if(owner != null)
		{
			liveTiming.delay = 0.5f + 0.1f * owner.groupIndex;
			// For groupIndex 4 the delay is 0.9 s and the duration is 1.6 s, so every cluster's
			// burst ends at 2.5 s, just as the main flames begin.
			liveTiming.duration = 2.0f - 0.1f * owner.groupIndex;
		}
	}
}
