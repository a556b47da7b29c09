using UnityEngine;

[AddComponentMenu("")]
public class ROF_FireRing_RingHalo : ROF_FireRing_Swirl
{
	const float				ORTHO_SIZE_BIAS	= 14.3f;
	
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
		projector.orthographicSize = ORTHO_SIZE_BIAS * (owner.ringRadius / 11.63f);

		// Ring Halo is a special case, it does not fade as the flame rings fade.  
		// Instead it goes away early to prevent a jarring look when the fuel is used up for the ring.
		float desiredValue = owner.ringDuration + 0.2f - 3.5f;
		if (liveTiming.duration != desiredValue)
		{
			liveTiming.duration = desiredValue;
			// The visibility curve is rescaled together with the duration so the fade keeps its
			// shape over the new length.
			liveTiming.ScaleVisibilityCurve(desiredValue);
		}
	}
}
