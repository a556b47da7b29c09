/*
 * Drives a Light's intensity from the timing's fade level, scaled by the intensity authored on the
 * light.
 */
using UnityEngine;


[AddComponentMenu("ReadyMade FX/Tech Effects/Light")]
public class LightRMFX : TechEffectRMFX
{
	protected float originalIntensity = 1.0f;

	public override void OnAwake()
	{
		base.OnAwake();

		// The authored intensity is stored and the light zeroed at wake, so it stays dark until
		// fading starts. For example, intensity 2 at fade 0.5 gives 1.
		if (GetComponent<Light>() != null)
		{
			originalIntensity = GetComponent<Light>().intensity;
			GetComponent<Light>().intensity = 0.0f;
		}
	}

	protected override bool PreLaunchCheck()
	{
		return GetComponent<Light>() != null;
	}

	public override void OnUpdate()
	{
		if (timing.fadeChanged)
			GetComponent<Light>().intensity = timing.fadeLevel * originalIntensity;
	}

	public override void OnDeactivate()
	{
		GetComponent<Light>().intensity = 0.0f;

		Destroy(gameObject);
	}
}
