/*
 * Sets light intensity each update to fade level times original intensity times a flicker curve
 * sampled at elapsed time.
 */
using UnityEngine;

[AddComponentMenu("")]
public class FlickeringLightRMFX : LightRMFX
{
	public AnimationCurve flickerCurve;

	public override void OnUpdate()
	{
		float	flicker = this.flickerCurve.Evaluate(this.timing.elapsedTime);

		GetComponent<Light>().intensity =
			this.timing.fadeLevel * this.originalIntensity * flicker;
	}
}
