/*
 * Plays a particle system once after an optional delay, then waits until all its particles have
 * died before destroying the object. Emission is switched off at wake. OnContinue runs the base
 * start checks and starts the delay coroutine, which turns emission on, plays the system and hands
 * over to a per-frame polling coroutine.
 */
using UnityEngine;
using System.Collections;


[AddComponentMenu("ReadyMade FX/Tech Effects/ParticleSystem (oneshot)")]
public class ParticleSystemOneShotRMFX : TechEffectOneShotRMFX
{
	public float delay = 0.0f;

	protected bool autoDestroy = true;

	public override void OnAwake()
	{
		if (GetComponent<ParticleSystem>() == null)
		{
			Destroy(gameObject);
			return;
		}

		// A looping system would keep reporting alive, so the poll below would not end; only a
		// warning is logged here.
		if (GetComponent<ParticleSystem>().loop)
			Debug.LogWarning(GetType().Name + ": Oneshot ParticleSystem is configured to loop. => " + name);

		GetComponent<ParticleSystem>().enableEmission = false;
	}

	public override void OnContinue()
	{
		OnStartBase();

		StartCoroutine(Delay_Routine());
	}

	private IEnumerator Delay_Routine()
	{
		yield return new WaitForSeconds(delay);

		OnActivate();

		StartCoroutine(LoopUntilDone_Routine());
	}

	private IEnumerator LoopUntilDone_Routine()
	{
		// The do-while waits at least one frame after Play before the first IsAlive check.
		do
			yield return null;
		while (GetComponent<ParticleSystem>().IsAlive());

		if (autoDestroy)
			Destroy(gameObject);
	}

	public override void OnActivate()
	{
		GetComponent<ParticleSystem>().enableEmission = true;
		GetComponent<ParticleSystem>().Play();
	}

	/// <summary>
	/// An already-dead system is removed at once; otherwise looping is turned off so the system can
	/// run out.
	/// </summary>
	public override void OnInterruptEffect()
	{
		if (!GetComponent<ParticleSystem>().IsAlive())
		{
			Destroy(gameObject);
			return;
		}

		GetComponent<ParticleSystem>().enableEmission = true;
		GetComponent<ParticleSystem>().loop = false;
	}
}
