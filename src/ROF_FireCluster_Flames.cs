/*
 * Main flame particles of one fire cluster. They need Duration timing and a ROF_FireCluster
 * parent, and run from 2.5 s to 0.1 s before the ring ends.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireCluster_Flames : ParticleSystemRMFX {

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

		// liveTiming is set before base.OnAwake runs; on the wrong timing type the object is
		// destroyed and base setup is skipped.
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
			liveTiming.delay = 2.5f;
			// With the default ringDuration of 10.6 this gives 8.0 s, so the flames stop at 10.5
			// s. At the clamped minimum of 3.3 it is 0.7 s.
			liveTiming.duration = owner.ringDuration - 2.6f;
		}
	}
}
