/*
 * Tells the target's responder that this explosion began, then spawns a copy of a fallout effect
 * for each collider within the fallout radius that carries a responder component, aiming each copy
 * at that collider's object.
 */
using System;
using UnityEngine;

[AddComponentMenu( "" )]
public class FalloutExplosionRMFX : NamedEffectRMFX
{
	[Serializable]
	public class FOXP_Explosion
	{
		public LayerMask layerMask;
		public NamedEffectRMFX falloutEffect;
		public float probability = 1.0f;
		public float falloutRadius = 1.0f;
	}

	public FOXP_Explosion falloutExplosionParameters;

	override protected void Start()
	{
		base.Start();

		var target = ResolveExplosionTarget();
		if (target != null)
		{
			target.OnBeginEffect( effectName, effectTarget, gameObject );
		}

		DistributeFallout();
	}

	void DistributeFallout()
	{
		var parm = this.falloutExplosionParameters;

		foreach (var collider in Physics.OverlapSphere( this.transform.position,
			 parm.falloutRadius, ( int ) parm.layerMask ))
		{
			if (collider == null
				|| collider.gameObject.GetComponent<EffectResponderImplantRMFX>() == null)
			{
				continue;
			}

			// Instantiated without a position, so the copy keeps the prefab's own transform; only
			// its source and target are set.
			var falloutEffect = Instantiate( parm.falloutEffect );

			falloutEffect.effectSource = this.gameObject;
			falloutEffect.effectTarget = collider.gameObject;
		}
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

		if (responder.IsValidEffectResponder( effectName, effectTarget, gameObject ))
		{
			return responder;
		}

		// Falls back to the generic explosion name when the responder rejects this effect's own
		// name.
		if (responder.IsValidEffectResponder( "Generic Explosion", effectTarget, gameObject ))
		{
			return responder;
		}

		return null;
	}
}
