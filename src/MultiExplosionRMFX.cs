/*
 * Fires a set of armed explosion effects, each on its own delay, at this object's position and
 * aimed at the same target, after telling the target's responder that the explosion began. A count
 * of pending explosions holds back the base class's late update until every armed one has spawned.
 */
using System;
using System.Collections;
using UnityEngine;

[AddComponentMenu( "" )]
public class MultiExplosionRMFX : NamedEffectRMFX
{
	[Serializable]
	public class MXP_Explosion
	{
		public string name;
		public float delay;
		public NamedEffectRMFX explosionEffect;
		public bool armed = true;
	}

	public MXP_Explosion[] explosionEffects;

	private int explosionCount;

	override protected void Start()
	{
		base.Start();

		var target = ResolveExplosionTarget();
		if (target != null)
		{
			target.OnBeginEffect( effectName, effectTarget, gameObject );
		}

		this.explosionCount = 0;
		for (int i = 0; i < this.explosionEffects.Length; ++i)
		{
			if (this.explosionEffects[i].armed)
			{
				++this.explosionCount;
				StartCoroutine( Explode_Routine( this.explosionEffects[i] ) );
			}
		}
	}

	override protected void LateUpdate()
	{
		if (this.explosionCount > 0)
		{
			return;
		}

		base.LateUpdate();
	}

	IEnumerator Explode_Routine( MXP_Explosion explosion )
	{
		yield return new WaitForSeconds( explosion.delay );

		var explosiveEffect = Instantiate( explosion.explosionEffect, this.transform.position, this.transform.rotation );
		if (explosiveEffect != null)
		{
			if (!string.IsNullOrEmpty( explosion.name ))
			{
				explosiveEffect.name = explosion.name;
			}
			// Spawned explosions get no source, only the shared target.
			explosiveEffect.effectSource = null;
			explosiveEffect.effectTarget = effectTarget;
		}

		// Decremented even when spawning gave null, so the count still reaches zero.
		--this.explosionCount;
	}

	EffectResponderImplantRMFX ResolveExplosionTarget()
	{
		if (effectTarget == null)
		{
			return null;
		}

		var responder = effectTarget.GetComponent<EffectResponderImplantRMFX>();
		if (responder == null)
		{
			return null;
		}

		if (responder.IsValidEffectResponder(effectName, effectTarget, gameObject))
		{
			return responder;
		}

		// Falls back to the generic explosion name when the responder rejects this effect's own
		// name.
		if (responder.IsValidEffectResponder("Generic Explosion", effectTarget, gameObject))
		{
			return responder;
		}

		return null;
	}
}
