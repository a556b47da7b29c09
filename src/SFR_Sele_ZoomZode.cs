using UnityEngine;

[AddComponentMenu("")]
public class SFR_Sele_ZoomZode : SelectronZodiacProjectorRMFX
{
	public float			startOrthoSize			= 2.7f;		// 2.7 as zoomed out as it gets without missing terrain
	public float			endOrthoSize			= 1.8f;

	private DurationTimingRMFX		liveTiming;
	
	public override void OnAwake()
	{
		if(timing.timingType != EffectTimingRMFX.TimingType.Duration)
		{
			Destroy(gameObject);
			return;
		}

		liveTiming = timing as DurationTimingRMFX;

		base.OnAwake();
	}
	
	public override void OnUpdate()
	{
		base.OnUpdate();

		if(projector != null)
		{
			// Manually controlling the Zodiac projector orthographic size with linear interpolation because that is all this effect needs.
			projector.orthographicSize = Mathf.Lerp(startOrthoSize, endOrthoSize, liveTiming.elapsedTime / liveTiming.duration);
		}
	}
}
