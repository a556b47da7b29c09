using UnityEngine;
using System.Collections;

[AddComponentMenu("")]
public class BarrageRMFX : NamedEffectRMFX
{
	[System.Serializable]
	public class RandomIntInterval
	{
		public int min;
		public int max;
	}
	[System.Serializable]
	public class RandomFloatInterval
	{
		public float min;
		public float max;
	}

	//	Save us from specializing on this just because one effect name uses it:
	public string instanceNamePrefix = "Barrage Item";

	//  PARAM: Spread of spawn times, in seconds
	public float duration = 0;

	public EffectGroupRMFX barrageEffect = null;
	public bool useBarrageEffectRotation = false;	//  'true' to spawn named effects with the prefab's rotation, 'false' to spawn with identity rotation
	public RandomIntInterval effectCountRange;
	public RandomFloatInterval radiusRange;

	//  RUNTIME STATE:
	private int spawnCount = 0;
	private int spawnIndex = 0;
	private bool effectIsNamedEffect = false;


	// ────────────────────────────────────────────────────────
	protected override void Start()
	{
		base.Start();

		//  IF VALID EFFECT TARGET IS RESPONDER-AWARE: REQUEST NOTIFICATION FOR RESPONDER INTERFACE
		EffectResponderImplantRMFX responder = ResolveTarget();
		if (responder != null)
		{
			responder.OnBeginEffect(this.effectName, effectTarget, this.gameObject);
		}

		//  WHY: We want all effect locations to be invariant after Barrage spawns everything.
		//  This considerably improves behavior of the spell effect in the event of user perspective changes:
		spawnCount = Random.Range(effectCountRange.min, effectCountRange.max);
		spawnIndex = 0;

		// Chosen once, so every spawn in this barrage uses the same routine.
		effectIsNamedEffect = (barrageEffect is NamedEffectRMFX);

		if (effectIsNamedEffect)
		{
			//  Schedule each spawn at a random delay within the duration.
			//
			//  >  The first spawn happens as soon as the coroutine can be scheduled.
			//
			for (int i = 0; i < spawnCount; i++)
			{
				//  Schedule spawn time for this particular item:

				float delay = Random.value * duration;
				StartCoroutine(Spawn_NamedEffect_Routine(delay));
			}
		}
		else
		{
			//  Schedule each spawn at a random delay within the duration.
			//
			//  >  The first spawn happens as soon as the coroutine can be scheduled.
			//
			for (int i = 0; i < spawnCount; i++)
			{
				//  Schedule spawn time for this particular item:

				float delay = Random.value * duration;
				StartCoroutine(Spawn_EffectGroup_Routine(delay));
			}

		}
	}

	// ────────────────────────────────────────────────────────
	protected override void LateUpdate()
	{
		//  Still have children to spawn...  Maintain effect until all children spawned
		if (spawnIndex >= spawnCount)
		{
			//  Yes,then, we can let self-cull happen in this inherited method.
			base.LateUpdate();
		}
	}

	// ────────────────────────────────────────────────────────
	//  METHOD OVERRIDEs:
	//		BarrageMoonRMFX...
	protected virtual void InitParameters(NamedEffectRMFX effectInstance)
	{
		//...Copy common parameters here, and have individual effects / children effects override this method
	}
	// ────────────────────────────────────────────────────────
	protected virtual void InitParameters(EffectGroupRMFX effectInstance)
	{
		//...Copy common parameters here, and have individual effects / children effects override this method
	}

	// ────────────────────────────────────────────────────────
	//  HELPER FUNCTIONS:
	private Vector3 ComputeSpawnLocation(Vector3 origin, float radMin, float radMax)
	{
		//----------------------------------------------
		// random circle formula. From a given origin offset radially by given amounts(uniformly random)
		//----------------------------------------------
		// first determine the random angle
		Quaternion addRot = Quaternion.AngleAxis(Random.Range(0.0f, 360.0f), Vector3.up);

		//determine the offset constraint to an empty point
		Vector3 offset = Random.Range(radMin, radMax) * Vector3.forward;

		return origin + (addRot * offset);
	}

	// ────────────────────────────────────────────────────────
	//	Delayed spawn of a plain effect group
	IEnumerator Spawn_EffectGroup_Routine(float delay)
	{
		//  RANDOMIZE SPAWNING IN SPREAD mANNER:
		yield return new WaitForSeconds(delay);

		Vector3 spawnLocation = ComputeSpawnLocation(transform.position, radiusRange.min, radiusRange.max);
		// The group index used in the name is the spawn order, not the scheduling order.
		EffectGroupRMFX effectInstance = Instantiate(barrageEffect, spawnLocation, Quaternion.identity) as EffectGroupRMFX;

		if (effectInstance != null)
		{
			// Plain groups share this barrage's root instead of becoming roots of their own.
			effectInstance.InitEffectGroupInstance(effectRoot, instanceNamePrefix + " " + spawnIndex.ToString(), false);

			//  Give each instance a random spin:
			effectInstance.transform.Rotate(Vector3.up, Random.value * 360.0f);

			// Call group-global callback stuff here
			InitParameters(effectInstance);
		}

		//  Count this spawn, for the BarrageRMFX.LateUpdate() check:
		spawnIndex++;
	}

	// ────────────────────────────────────────────────────────
	//	Delayed spawn of a named effect, aimed at this barrage's target
	IEnumerator Spawn_NamedEffect_Routine(float delay)
	{
		//  RANDOMIZE SPAWNING IN SPREAD mANNER:
		yield return new WaitForSeconds(delay);

		Vector3 spawnLocation = ComputeSpawnLocation(transform.position, radiusRange.min, radiusRange.max);

		Quaternion effectRotation = Quaternion.identity;
		if (useBarrageEffectRotation)
		{
			// This uses the prefab asset's own rotation, not this barrage's.
			effectRotation = barrageEffect.transform.rotation;
		}
		NamedEffectRMFX effectInstance = Instantiate(barrageEffect, spawnLocation, effectRotation) as NamedEffectRMFX;

		if (effectInstance != null)
		{
			//  Give each instance a unique name:
			effectInstance.name = (instanceNamePrefix + " " + spawnIndex.ToString());

			//  Spawned effects have no source, only this barrage's target:
			effectInstance.effectSource = null;

			// Every spawned effect is aimed at the barrage's target, which may be null.
			effectInstance.effectTarget = effectTarget;

			//  Give a random spin to the spell cast selection on landing...
			//  It looks bad if they all face the same way...
			effectInstance.transform.Rotate(Vector3.up, Random.value * 360.0f);

			// Call group-global callback stuff here
			InitParameters(effectInstance);
		}

		//  Count this spawn, for the BarrageRMFX.LateUpdate() check:
		spawnIndex++;
	}

	// ────────────────────────────────────────────────────────
	private EffectResponderImplantRMFX ResolveTarget()
	{
		if (effectTarget == null)
		{
			return null;
		}

		EffectResponderImplantRMFX results = effectTarget.GetComponent<EffectResponderImplantRMFX>();
		if (results == null)
		{
			return null;
		}

		//  Custom responder by this effect's name, or the default responder name:
		if (results.IsValidEffectResponder(effectName, effectTarget, gameObject))
		{
			return results;
		}

		// "Generic Explosion" is the fallback responder name when the effect's own name is
		// rejected.
		if (results.IsValidEffectResponder("Generic Explosion", effectTarget, gameObject))
		{
			return results;
		}

		return null;
	}
}
