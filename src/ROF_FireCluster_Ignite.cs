/*
 * Ignition sound for a fire cluster. It plays only for clusters with an odd groupIndex, with a
 * delay that grows with the index and a randomly lowered volume.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireCluster_Ignite : AudioSourceRMFX {

	protected ROF_FireCluster	owner;
	
	DurationTimingRMFX				liveTiming;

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
			// Even indices never launch, so at most half the clusters play this sound. For
			// groupIndex 3 the delay is 0.7 s.
			if((owner.groupIndex % 2) != 1)
			{
				return false;
			}
			else
				liveTiming.delay = 0.4f + 0.1f * owner.groupIndex;

		}
		
		// This runs on every check, including ones that then return false, and each time
		// multiplies the stored volume by a factor between 0.5 and 1.
		originalVolume *= UnityEngine.Random.Range(0.5f, 1.0f);
		return owner != null && base.PreLaunchCheck();
	}

}
