/*
 * Spawns one object at this effect's pose, can push it once or keep pushing it, and removes it
 * after a lifetime. When the target has a valid responder, the effect is announced to it; with no
 * responder, the spawn is deferred to OnContinueEffect. FixedUpdate watches for the end of the
 * lifetime and reapplies force for the continuous force modes.
 */
using System;
using UnityEngine;

[AddComponentMenu("")]
public class BasicObjectSpawn : NamedEffectRMFX
{
	[Serializable]
	public class BOS_Parameters
	{
		/// <summary>
		/// Infinity means the spawn never expires.
		/// </summary>
		public float lifetime = Mathf.Infinity;

		public Vector3 forceVector = Vector3.zero;

		public ForceMode forceMode = ForceMode.VelocityChange;
	}

	public GameObject spawnThisObject;

	public BOS_Parameters spawnParameters;

	private GameObject liveSpawn;

	private float destroyTime = Mathf.Infinity;

	private bool nonZeroForce;

	private bool continuousForce;

	protected override void Start()
	{
		base.Start();
		// The spawn isn't parented here, so having no children must not end this effect.
		autoDestroyWhenChildless = false;
		EffectResponderImplantRMFX effectResponderImplantRMFX = ResolveSpawnTarget();
		if (effectResponderImplantRMFX != null)
		{
			effectResponderImplantRMFX.OnBeginEffect(effectName, effectTarget, base.gameObject);
		}
		else
		{
			// The zero delay still runs after Start returns, so nonZeroForce below is set before
			// OnContinueEffect reads it.
			Invoke("OnContinueEffect", 0f);
		}
		nonZeroForce = spawnParameters.forceVector.sqrMagnitude > 0f;
	}

	/// <summary>
	/// Starts the lifetime clock at spawn time. For example, a lifetime of 5 spawned at time 10
	/// expires when fixedTime reaches 15.
	/// </summary>
	public void OnContinueEffect()
	{
		destroyTime = Time.time + spawnParameters.lifetime;
		liveSpawn = UnityEngine.Object.Instantiate(spawnThisObject, base.transform.position, base.transform.rotation);
		if (!(liveSpawn != null))
		{
			return;
		}
		DeMaterializeImplantRMFX component = liveSpawn.GetComponent<DeMaterializeImplantRMFX>();
		if (component != null)
		{
			// Spawns that can materialize fade in instead of popping into view.
			component.Materialize();
		}
		if (nonZeroForce && liveSpawn.GetComponent<Rigidbody>() != null)
		{
			liveSpawn.GetComponent<Rigidbody>().AddForce(spawnParameters.forceVector, spawnParameters.forceMode);
			// Impulse and VelocityChange act once, here. Force and Acceleration act only while
			// applied, so FixedUpdate applies them again each physics step.
			if (spawnParameters.forceMode == ForceMode.Acceleration || spawnParameters.forceMode == ForceMode.Force)
			{
				continuousForce = true;
			}
		}
	}

	public void FixedUpdate()
	{
		// Until OnContinueEffect runs, destroyTime is infinite, so the effect waits for the spawn.
		if (Time.fixedTime >= destroyTime)
		{
			if (liveSpawn != null)
			{
				DeMaterializeImplantRMFX component = liveSpawn.GetComponent<DeMaterializeImplantRMFX>();
				if (component != null)
				{
					// Dematerialize takes over the spawn's removal. The reference is cleared so
					// that neither this effect nor anything else here destroys the spawn.
					component.Dematerialize();
					liveSpawn = null;
				}
				else
				{
					UnityEngine.Object.Destroy(liveSpawn);
				}
			}
			UnityEngine.Object.Destroy(base.gameObject);
		}
		else if (liveSpawn != null && continuousForce)
		{
			liveSpawn.GetComponent<Rigidbody>().AddForce(spawnParameters.forceVector, spawnParameters.forceMode);
		}
	}

	private static bool isContinuousForceMode(ForceMode forceMode)
	{
		return forceMode switch
		{
			ForceMode.Acceleration => true, 
			ForceMode.Force => true, 
			ForceMode.Impulse => false, 
			ForceMode.VelocityChange => false, 
			_ => false, 
		};
	}

	/// <summary>
	/// Returns the responder only if it accepts this effect, and first lets it adjust
	/// spawnParameters. Any other case returns null.
	/// </summary>
	private EffectResponderImplantRMFX ResolveSpawnTarget()
	{
		if (effectTarget == null)
		{
			return null;
		}
		EffectResponderImplantRMFX component = effectTarget.GetComponent<EffectResponderImplantRMFX>();
		if (component == null)
		{
			return null;
		}
		if (component.IsValidEffectResponder(effectName, effectTarget, base.gameObject))
		{
			component.ModifyEffectParameters(effectName, spawnParameters);
			return component;
		}
		return null;
	}
}
