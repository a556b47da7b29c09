/*
 * Plays an AudioSource whose volume follows the timing's fade level, starting muted and destroying
 * its object when deactivated.
 */
using UnityEngine;

[AddComponentMenu("ReadyMade FX/Tech Effects/AudioSource")]
public class AudioSourceRMFX : TechEffectRMFX
{
	protected float originalVolume = 1.0f;

	public override void OnAwake()
	{
		base.OnAwake();

		if (GetComponent<AudioSource>() != null)
		{
			// Kept so fade levels map onto the inspector volume; e.g. fade 0.5 on a volume of 0.8
			// plays at 0.4.
			this.originalVolume = GetComponent<AudioSource>().volume;

			GetComponent<AudioSource>().volume = 0.0f;
		}
	}

	override protected bool PreLaunchCheck()
	{
		return GetComponent<AudioSource>() != null;
	}

	public override void OnUpdate()
	{
		if (this.timing.fadeChanged)
		{
			// Written only on frames where the quantized fade level moved.
			GetComponent<AudioSource>().volume = this.timing.fadeLevel * this.originalVolume;
		}
	}

	public override void OnActivate()
	{
		GetComponent<AudioSource>().Play();
	}

	public override void OnDeactivate()
	{
		GetComponent<AudioSource>().volume = 0.0f;

		Destroy(this.gameObject);
	}
}
