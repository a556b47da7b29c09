/*
 * Burns characters crossing a fire ring's edge. Once a second it sphere-checks the ring radius and
 * launches a burn effect on each responder that entered or left the sphere since the previous
 * check. Radius, duration, caster and default burn prefab come from the ROF_FireRing on the parent
 * transform. Two hash sets hold the previous and current occupants and are swapped after each
 * check.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("")]
public class ROF_FireRing_MobBurner : TechEffectRMFX
{
	public NamedEffectRMFX			launchThisEffect;
	public LayerMask				layerMask;
	public GameObject				spellCaster;

	private ROF_FireRing			owner;
	private float					ringRadius;
	private DurationTimingRMFX		liveTiming;

	// runtime only, not serialized
	private HashSet<EffectResponderImplantRMFX> isInsideRing		= new HashSet<EffectResponderImplantRMFX>();
	private HashSet<EffectResponderImplantRMFX> wasInsideRing		= new HashSet<EffectResponderImplantRMFX>();
		
	//-- MonoBehaviour Functions -------------------------------------------------
	public override void OnAwake()
	{
		base.OnAwake();
 
		// Only Duration timing is accepted; the early return skips the cast, which would otherwise
		// leave liveTiming null.
		if(timing.timingType != EffectTimingRMFX.TimingType.Duration)
        {
            Debug.LogWarning(GetType().Name + ": Requires Duration effect-timing. => " + name);
			Destroy(gameObject);
            return;
		}
			
		liveTiming 			= timing as DurationTimingRMFX;
		owner				= transform.parent.GetComponent<ROF_FireRing>();
	}
	
	
	public override void OnStart()
	{
		if(layerMask == 0)
		{
			layerMask = RMFXCore.GetCharacterLayerMask();
		}
	}

	protected override bool PreLaunchCheck()
	{
		if(owner != null && base.PreLaunchCheck())
		{
			liveTiming.duration	= owner.ringDuration - 1.75f;	// end just as zodiac is fading out
			return true;
		}

		return false;
	}
	
	
	public override void OnActivate()
	{
		ringRadius		= owner.ringRadius;
		spellCaster		= owner.spellCaster;
		
		if(launchThisEffect == null)
		{
			launchThisEffect = owner.burnEffectPrefab;
		}
		
		// player is exception, to account for waving first check
		if(spellCaster != null)
		{
			// Tests the caster's layer bit against the mask, e.g. layer 8 gives 1<<8 = 256, which
			// must be set in layerMask.
			if(((1<<spellCaster.layer) & layerMask) != 0) 		// is affected layer?
			{
				EffectResponderImplantRMFX	playerImplant = spellCaster.GetComponent<EffectResponderImplantRMFX>();
							
				if(playerImplant != null)
				{
					if(playerImplant.characterCollider != null || spellCaster.GetComponent<Collider>() != null)
					{
						// Seeding the caster as already inside means a caster still inside at the
						// first check drops out of the symmetric difference instead of being set
						// on fire.
						wasInsideRing.Add(playerImplant);
					}
				}
			}
		}
		// The first check runs one second after activation, then every second until CancelInvoke
		// in OnPostroll.
		InvokeRepeating("CheckRingBarrier", 1.0f, 1.0f);
	}
	
	
	public override void OnPostroll()
	{
		CancelInvoke();
		Destroy(gameObject);
	}

	
	//-- Local Functions -----------------------------------------------------------
	void CheckRingBarrier()
	{
		Collider[]				hitColliders	= Physics.OverlapSphere(transform.position, ringRadius, layerMask);
		EffectResponderImplantRMFX		colliderImplant;
		
		isInsideRing.Clear();
			
		foreach(Collider hitCollider in hitColliders)
		{
			if(hitCollider == null)													continue;
			
			colliderImplant = getColliderImplant(hitCollider.gameObject);
			if(colliderImplant != null)
			{
				isInsideRing.Add(colliderImplant);
			}
		}
		// Leaves only responders present in exactly one set, e.g. was {A,B} and now {B,C} gives
		// {A,C}: A left and C entered, while B is not burned.
		wasInsideRing.SymmetricExceptWith(isInsideRing);
		
		foreach(EffectResponderImplantRMFX implant in wasInsideRing)
		{
			if(implant == null)														continue;

			SetOnFire(implant);
		}
			
		// swap hashsets
		HashSet<EffectResponderImplantRMFX> swap	= wasInsideRing;
		// wasInsideRing now holds this tick's occupants for the next comparison, and the old set
		// is reused and cleared at the next check.
		wasInsideRing 								= isInsideRing;
		isInsideRing 								= swap;
	}

	
	void SetOnFire(EffectResponderImplantRMFX burned_implant)
	{
		if(launchThisEffect == null)													return;
		
		// A responder already running an effect with this name is skipped, so crossing again does
		// not stack burns.
		if(burned_implant.GetActiveEffectCountByName(launchThisEffect.effectName) > 0)
		{
			Debug.Log(burned_implant.name + " is already on fire.");
			return;
		}
		
		if(burned_implant.IsValidEffectResponder(launchThisEffect.effectName, burned_implant.gameObject, gameObject))
		{
			NamedEffectRMFX	instance			= Object.Instantiate(launchThisEffect) as NamedEffectRMFX;
			instance.effectSource 				= spellCaster;
			instance.effectTarget 				= burned_implant.gameObject;
		}
	}
	
	
	EffectResponderImplantRMFX getColliderImplant(GameObject mob)
	{
		EffectResponderImplantRMFX			implant	= mob.GetComponent<EffectResponderImplantRMFX>();

		// try for an effect-implant proxy
		if(implant == null)
		{
			EffectResponderImplantProxyRMFX	proxy	= mob.GetComponent<EffectResponderImplantProxyRMFX>();
			
			if(proxy != null)
			{
				implant = proxy.effectResponderImplant;
			}
		}

		if(implant != null && implant.HasMatchingEffectResponder(launchThisEffect.effectName))
		{
			return implant;
		}
		
		return null;
	}
}
