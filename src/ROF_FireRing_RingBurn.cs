/*
 * Sizes the ring-burn projector from the parent ring's radius and delays its start until just
 * before the ring's duration ends.
 */
using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_RingBurn : ROF_FireRing_Swirl
{
	const float				ORTHO_SIZE_BIAS	= 13.0f;
	
	DurationTimingRMFX		liveTiming;
	
	public override void OnAwake()
	{
		if(timing.timingType != EffectTimingRMFX.TimingType.Duration)
        {
            Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
			Destroy(gameObject);
            return;
		}
			
		liveTiming	= timing as DurationTimingRMFX;

		base.OnAwake();
		owner		= transform.parent.GetComponent<ROF_FireRing>();
	}
	
	
	protected override void InitParameters()
	{
		// Scales linearly with radius: 11.63 gives size 13, and 23.26 gives 26.
		projector.orthographicSize = ORTHO_SIZE_BIAS * (owner.ringRadius / 11.63f);

		// A 10.6 s ring starts this effect at 10.1 s.
		float desiredValue = owner.ringDuration - 0.5f;
		if (liveTiming.delay != desiredValue)
		{
			liveTiming.delay = desiredValue;
		}
	}
}
